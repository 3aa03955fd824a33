/*
 * Holds the fixed Andar Bahar status texts and picks among them. A failed reserve falls back to
 * the balance message when no reason is given. Result and betting-start states choose between the
 * win texts and the start prompt.
 */
namespace RalraVik.Games.AndarBahar.Runtime
{
    internal static class AndarBaharMessageManager
    {
        public const string BetTimeOver = "Bet Time Over.";
        public const string BetPrompt = "Press PreBetOK button or Make Bet.";
        public const string StartBetPrompt = "Please Bet to Start Game. Minimum bet=5.";
        public const string BetAccepted = "Your Bet Has Been Accepted";
        public const string Demo = "This is a Demo game.";
        public const string CalculatingResult = "Calculating result...";
        public const string CommandFailed = "Command failed";
        public const string InsufficientBalance = "Bet amount exceeds available balance.";
        public const string WinnerTakePrompt = "Congratulations!!! You Win. Press Take.";
        public const string Winner = "Congratulations!!! You Win.";
        public const string BetsLocked = "Your Bets are currently Locked";
        /// <summary>
        /// A null, empty or whitespace reason yields InsufficientBalance.
        /// </summary>
        public static string ReserveFailure(string reason) =>
            string.IsNullOrWhiteSpace(reason) ? InsufficientBalance : reason;

        /// <summary>
        /// A loss shows the start prompt, since there is no separate losing message.
        /// </summary>
        public static string Result(bool playerWon) =>
            playerWon ? Winner : StartBetPrompt;

        public static string BettingStart(bool takeAvailable) =>
            takeAvailable ? WinnerTakePrompt : StartBetPrompt;
    }
}
