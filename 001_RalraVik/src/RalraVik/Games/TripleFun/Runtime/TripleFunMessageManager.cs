/*
 * Holds the player-facing status texts and picks which one to show for a reserve failure or a
 * round phase.
 */
namespace RalraVik.Games.TripleFun.Runtime
{
    internal static class TripleFunMessageManager
    {
        public const string BetPrompt = "Please Bet to Start Game. Minimum bet=5";
        public const string BetTimeOver = "Bet Time Over.";
        public const string AmusementOnly = "FOR AMUSEMENT ONLY NO CASH VALUE.";
        public const string LoadingBalance = "Loading balance…";
        public const string InsufficientBalance = "Bet amount exceeds available balance.";
        public const string BetAccepted = "Your Bet Has Been Accepted";
        public const string BetsLocked = "Your Bets are currently Locked";

        public static string ReserveFailure(string reason)
        {
            // A null, empty or whitespace reason falls back to the balance message.
            return string.IsNullOrWhiteSpace(reason) ? InsufficientBalance : reason;
        }

        public static string Status(string phase, int countdownSecond)
        {
            if (phase == "spinning") { return AmusementOnly; }
            // Betting with 10 or fewer seconds left shows BetTimeOver; any other phase or time
            // shows the bet prompt.
            return phase == "betting" && countdownSecond <= 10 ? BetTimeOver : BetPrompt;
        }
    }
}
