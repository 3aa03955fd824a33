/*
 * Supplies the FunTarget status texts. Current picks one by a fixed priority: a running result
 * animation first, then the countdown, a last win, and finally the betting and acceptance state.
 */
namespace RalraVik.Games.FunTarget.Runtime
{
    internal static class FunTargetMessageManager
    {
        public const string BetPrompt = "Please Bet to Start Game. Minimum bet=5.";
        public const string BetTimeOver = "Bet Time Over.";
        public const string AmusementOnly = "FOR AMUSEMENT ONLY NO REAL CASH VALUE.";
        public const string BetAccepted = "Your Bet Has Been Accepted";
        public const string Win = "Congratulations!!! You Win.";
        public const string LoadingBalance = "Loading balance…";
        public const string Connecting = "Connecting...";
        public const string ConfirmingBet = "Confirming bet...";
        public const string InsufficientBalance = "Bet amount exceeds available balance.";
        public const string BetsLocked = "Your Bets are currently Locked";
        public static string ReserveFailure(string reason) =>
            string.IsNullOrWhiteSpace(reason) ? InsufficientBalance : reason;

        public static string Current(bool resultAnimationActive, int displayedSeconds, bool playerWonLastResult,
            bool bettingOpen, bool betAccepted)
        {
            if (resultAnimationActive)
                return AmusementOnly;
            // Only seconds 1 to 10 count as time over, so 5 gives BetTimeOver even after a win,
            // while 0 or 15 falls through to the later checks.
            if (displayedSeconds > 0 && displayedSeconds <= 10)
                return BetTimeOver;
            if (playerWonLastResult)
                return Win;
            if (!bettingOpen)
                return BetPrompt;
            // While betting is open, the prompt gives way to the accepted message only once a bet
            // has been accepted.
            return betAccepted ? BetAccepted : BetPrompt;
        }
    }
}
