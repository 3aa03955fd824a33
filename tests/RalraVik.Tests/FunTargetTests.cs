/*
 * Tests that drive the Fun Target scene, game "8", against this test's own game server host, and
 * check what the screen shows. Each test changes the server's round through Rounds. It can set the
 * next result, set the phase lengths or end the current phase. It then waits for the labels,
 * sprites and balances that the client shows in answer. Join, Bet, Confirm and Draw run in that
 * order through a round: sign in and wait for betting, stake coins on numbers, send the bet, then
 * make the server draw and wait for the result.
 */
using System;
using System.Globalization;
using System.Linq;
using GameServer;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Fun Target (game "8") played from its scene against the server stand-in's rounds.</summary>
    public class FunTargetTests : IDisposable
    {
        private const string Scene = "fun-target-sc";
        private const string BetPrompt = "Please Bet to Start Game. Minimum bet=5.";
        private const string Accepted = "Your Bet Has Been Accepted";
        private const string Spinning = "FOR AMUSEMENT ONLY NO REAL CASH VALUE.";
        private const string Won = "Congratulations!!! You Win.";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test has its own server,
        /// and Dispose stops it.
        /// </summary>
        private readonly GameServerHost server = GameServerHost.Start(0);

        public void Dispose()
        {
            UnityPlayer.Reset();
            server.Dispose();
        }

        /// <summary>
        /// The cast throws if the server's game "8" is not a FunTargetRounds.
        /// </summary>
        private FunTargetRounds Rounds => (FunTargetRounds)server.Games["8"];

        private static string Message() => Driver.TextOf("FunTargetMessage");

        /// <summary>The seconds GameTimeText shows ("0 : 25"), or -1 before it shows any.</summary>
        private static int Seconds()
        {
            string text = Driver.TextOf("GameTimeText") ?? string.Empty;
            int colon = text.LastIndexOf(':');
            // For "0 : 25" the last colon is at index 2 and " 25" trims to 25. NumberStyles.None
            // takes digits only, so text with no colon, a null label or a sign gives -1.
            return colon >= 0 && int.TryParse(text.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int s) ? s : -1;
        }

        /// <summary>
        /// A renderer with no sprite gives null, so a comparison with a sprite name fails instead
        /// of throwing.
        /// </summary>
        private static string SpriteOf(string name) => Driver.Find(name).GetComponent<SpriteRenderer>().sprite?.name;

        /// <summary>Starts the scene for the account and waits until its bets are open.</summary>
        private Driver Join(string token, double balance = 1000)
        {
            // The balance is set before the scene starts, so the wallet reads it when the player
            // signs in.
            server.SetBalance(token, balance);
            Driver driver = Play.Start(Scene, server, token);
            Play.UntilSignedIn(driver);
            // Waits up to 15 seconds for one player in game "8", the bet prompt and more than 10
            // seconds shown. Bets lock at ten, so the caller always joins with betting still open.
            Assert.True(driver.WaitUntil(() => server.Players("8").Count == 1 && Seconds() > 10 && Message() == BetPrompt, 15f), "not joined");
            return driver;
        }

        private static void Bet(Driver driver, int coin, params int[] numbers)
        {
            driver.Tap("Coin_" + coin);
            // The coin tapped first sets the stake, and each tap on a number adds one stake, so a
            // repeated number adds up.
            foreach (int n in numbers) driver.Tap("betNumber_" + n);
        }

        private static void Confirm(Driver driver)
        {
            driver.Tap("betOkButton");
            // The call returns only after the client shows the accepted message. A later check on
            // the server's balance therefore sees the stake already taken.
            Assert.True(driver.WaitUntil(() => Message() == Accepted, 10f), "bet not accepted: " + Message());
        }

        /// <summary>Ends betting on the drawn number and waits for the wheel to stop on it (the spin runs its length).</summary>
        private void Draw(Driver driver, int number, string message)
        {
            // The result must be set before EndPhase, so the round ends on that number. The first
            // wait sees the spin start. The second wait allows 20 seconds for the spin to finish
            // and the message to match: Won on a hit, or the bet prompt again on a miss.
            Rounds.SetNextResult(number);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Message() == Spinning, 10f), "no spin");
            Assert.True(driver.WaitUntil(() => Rounds.Phase == "result" && Message() == message, 20f), "no result: " + Message());
        }

        [Fact]
        public void JoinShowsTheServersRoundAndFollowsItOverTheSocket()
        {
            Driver driver = Join("ft-join", 750);
            // A balance of 750 shows with two decimals. The history joins the server's last ten
            // results with two spaces.
            Assert.Equal("750.00", Driver.TextOf("ScoreText"));
            Assert.InRange(Seconds(), 11, 30);
            Assert.Equal(string.Join("  ", Rounds.Last10), Driver.TextOf("HistoryValues"));
            Assert.Equal("Bet Ok", Driver.TextOf("BetOkBtnTxt"));

            // Ending the betting phase starts the spin on the client.
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Message() == Spinning, 10f));
        }

        [Fact]
        public void PickingACoinHighlightsItAndStakesItsValue()
        {
            Driver driver = Join("ft-coin");
            driver.Tap("Coin_50");
            Assert.True(Driver.Find("CoinsHeigh_50").GetComponent<SpriteRenderer>().enabled);
            Assert.False(Driver.Find("CoinsHeigh_1").GetComponent<SpriteRenderer>().enabled);
            driver.Tap("betNumber_2");
            Assert.Equal("50", Driver.TextOf("BetText_2"));
            // The stake comes off the shown balance at once, 1000 - 50 = 950, before any bet is
            // sent.
            Assert.Equal("950.00", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void BetsOnNumbersAddUpAndHoldingOneRepeatsIt()
        {
            Driver driver = Join("ft-bets");
            // A coin of 5 on 0, 9 and 9 gives 5 on 0, 10 on 9 and 15 in all.
            Bet(driver, 5, 0, 9, 9);
            Assert.Equal("5", Driver.TextOf("BetText_0"));
            Assert.Equal("10", Driver.TextOf("BetText_9"));
            Assert.Equal("15", Driver.TextOf("TotalBetAmountText"));
            Assert.Equal("TargetSelected", SpriteOf("betNumber_9"));
            Assert.Equal("TargetNormal", SpriteOf("betNumber_1"));

            driver.Tap("Coin_1");
            // Holding number 4 for 1.5 seconds repeats the 1 coin, at least four times. The total
            // is 15 plus that held amount.
            driver.Hold("betNumber_4", 1.5f);
            int held = int.Parse(Driver.TextOf("BetText_4"), CultureInfo.InvariantCulture);
            Assert.True(held >= 4, "holding gave " + held);
            Assert.Equal((15 + held).ToString(CultureInfo.InvariantCulture), Driver.TextOf("TotalBetAmountText"));
        }

        [Fact]
        public void CancelTakesOffTheLastNumbersStakeAndClearTakesOffAll()
        {
            Driver driver = Join("ft-cancel");
            // With 10 on 2, 2 and 5 the total is 30. Cancel removes the 10 on 5, the last number,
            // and leaves 20 on 2.
            Bet(driver, 10, 2, 2, 5);
            driver.Tap("CancelSpecificBet");
            Assert.Equal(string.Empty, Driver.TextOf("BetText_5"));
            Assert.Equal("20", Driver.TextOf("BetText_2"));
            Assert.Equal("20", Driver.TextOf("TotalBetAmountText"));
            Assert.Equal("Last bet cancelled", Message());

            driver.Tap("CancelBetButton");
            Assert.Equal(string.Empty, Driver.TextOf("BetText_2"));
            Assert.Equal("0", Driver.TextOf("TotalBetAmountText"));
            Assert.Equal("Bets cleared", Message());
            // Nothing was sent, so clearing gives back the whole 1000.
            Assert.Equal(1000, BalanceService.Instance.AvailablePreviewBalance);
        }

        [Fact]
        public void BetOkSendsTheBetAndTheServerTakesTheStake()
        {
            Driver driver = Join("ft-ok");
            Bet(driver, 10, 3, 7);
            Confirm(driver);
            // 10 on 3 and on 7 takes 20 from 1000 on the server.
            Assert.Equal(980, server.Balance("ft-ok"));
            Assert.Equal("980.00", Driver.TextOf("ScoreText"));

            // Once the bet is accepted, taps on numbers no longer stake.
            driver.Tap("betNumber_1");
            Assert.Equal(string.Empty, Driver.TextOf("BetText_1"));
        }

        [Fact]
        public void AnUnsentBetIsSentByItselfFromFifteenSecondsLeft()
        {
            // A 25-second betting round is started before joining, so the player is in while more
            // than 15 seconds remain.
            Rounds.BettingSeconds = 25;
            Rounds.StartBetting();
            Driver driver = Join("ft-auto");
            Bet(driver, 5, 6);
            Assert.True(Seconds() > 15, "joined too late to see the automatic confirm");
            driver.Wait(0.5f);
            // The bet is not yet sent, so the server's balance is still 1000.
            Assert.Equal(1000, server.Balance("ft-auto"));

            Assert.True(driver.WaitUntil(() => Message() == Accepted, 20f));
            // The client sends the bet by itself between 15 and 10 seconds left, and 5 comes off.
            Assert.InRange(Seconds(), 10, 15);
            Assert.Equal(995, server.Balance("ft-auto"));
        }

        [Fact]
        public void TheTimerCountsDownBlinksFromFifteenAndLocksBetsAtTen()
        {
            // A 19-second round lets the test see the count from above 15 down to the lock.
            Rounds.BettingSeconds = 19;
            Rounds.StartBetting();
            Driver driver = Join("ft-timer");
            int first = Seconds();
            Assert.InRange(first, 11, 19);
            driver.Wait(2f);
            // After 2 seconds the timer has fallen by 1 to 3 seconds, to allow for timing slack.
            Assert.InRange(Seconds(), first - 3, first - 1);

            var glow = Driver.Find("GameTimeBg").GetComponent<SpriteRenderer>();
            Assert.True(driver.WaitUntil(() => Seconds() <= 15 && glow.enabled, 10f), "no glow from 15");
            // The glow must turn off within 2 seconds after it turns on, which shows that it
            // blinks rather than stays lit.
            Assert.True(driver.WaitUntil(() => !glow.enabled, 2f), "the glow does not blink");

            Assert.True(driver.WaitUntil(() => Seconds() <= 9, 10f));
            Assert.False(glow.enabled);
            Assert.Equal("Bet Time Over.", Message());
            Bet(driver, 10, 4);
            // After the lock, the glow is off and a new stake is ignored.
            Assert.Equal(string.Empty, Driver.TextOf("BetText_4"));
        }

        [Fact]
        public void TheWheelSpinsAndStopsOnTheDrawnNumberShowingTheWin()
        {
            Driver driver = Join("ft-wheel");
            Bet(driver, 10, 3);
            Confirm(driver);
            // The second argument is the ball face that is later expected on GK_Logo as Ball_2.
            Rounds.SetNextResult(3, 2);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Message() == Spinning, 10f));
            Transform wheel = Driver.Find("WheelClockWise").transform;
            float before = wheel.localEulerAngles.z;
            driver.Wait(0.3f);
            // The wheel's angle changes within 0.3 seconds, which shows that it is turning. The
            // animated logo shows while it turns.
            Assert.NotEqual(before, wheel.localEulerAngles.z);
            Assert.True(Driver.Find("GK_AnimatedLogo").activeSelf);

            Assert.True(driver.WaitUntil(() => Message() == Won, 20f), Message());
            // For result 3 the wheel stops at -252, seven 36-degree steps. DeltaAngle wraps the
            // angle, and the match is checked to one decimal place.
            Assert.Equal(0f, Mathf.DeltaAngle(wheel.localEulerAngles.z, -36f * 7), 1);
            Assert.Equal("Ball_2", SpriteOf("GK_Logo"));
            Assert.False(Driver.Find("GK_AnimatedLogo").activeSelf);
            // A 10 stake on the drawn number shows a win of 90, and the stake stays on the number.
            Assert.Equal("90", Driver.TextOf("WinnerAmountText"));
            Assert.Equal("10", Driver.TextOf("BetText_3"));
            Assert.True(driver.WaitUntil(() => SpriteOf("betNumber_3") == "TargetSelected", 3f));
            // The winning number switches between the selected and the normal sprite.
            Assert.True(driver.WaitUntil(() => SpriteOf("betNumber_3") == "TargetNormal", 2f), "the winning number does not blink");
        }

        [Fact]
        public void TakingTheWinCountsItIntoTheBalance()
        {
            Driver driver = Join("ft-take");
            Bet(driver, 10, 3);
            Confirm(driver);
            Draw(driver, 3, Won);

            driver.Tap("TakeButton");
            // Taking the win gives 1000 - 10 + 90 = 1080. The server's pending payout then drops
            // to 0, and the board is cleared.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "1080.00" && Driver.TextOf("WinnerAmountText") == "0", 10f), Driver.TextOf("ScoreText"));
            Assert.Equal(1080, server.Balance("ft-take"));
            Assert.Equal(0, Rounds.PendingPayout("ft-take"));
            Assert.Equal(string.Empty, Driver.TextOf("BetText_3"));
        }

        [Fact]
        public void PrevBetPutsBackTheLastConfirmedBetInTheNextRound()
        {
            Driver driver = Join("ft-prev");
            // 10 on 1, 1 and 8 stakes 30. A draw of 5 misses, so the screen goes back to the
            // prompt with the bets cleared.
            Bet(driver, 10, 1, 1, 8);
            Confirm(driver);
            Draw(driver, 5, BetPrompt);
            Assert.Equal(string.Empty, Driver.TextOf("BetText_1"));

            // Ending the result phase opens the next round, and the OK button then offers the last
            // bet that was sent.
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("BetOkBtnTxt") == "Prev Bet", 10f), "no Prev Bet");
            driver.Tap("betOkButton");
            Assert.Equal("20", Driver.TextOf("BetText_1"));
            Assert.Equal("10", Driver.TextOf("BetText_8"));
            Assert.Equal("30", Driver.TextOf("TotalBetAmountText"));
            Confirm(driver);
            // Two rounds of 30 each: 1000 - 30 - 30 = 940.
            Assert.Equal(940, server.Balance("ft-prev"));
        }

        [Fact]
        public void TheLastTenResultsTakeTheNewNumberOnlyOnceTheWheelStops()
        {
            Driver driver = Join("ft-history");
            string before = Driver.TextOf("HistoryValues");
            Rounds.SetNextResult(7);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Message() == Spinning, 10f));
            driver.Wait(1f);
            // A second into the spin, the history has not changed yet.
            Assert.Equal(before, Driver.TextOf("HistoryValues"));

            Assert.True(driver.WaitUntil(() => Driver.TextOf("HistoryValues") != before, 20f));
            // Splitting on single spaces with RemoveEmptyEntries undoes the two-space join. The
            // oldest result drops off and 7 is added at the end.
            string expected = string.Join("  ", before.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Append("7"));
            Assert.Equal(expected, Driver.TextOf("HistoryValues"));
            Assert.Equal(string.Join("  ", Rounds.Last10), Driver.TextOf("HistoryValues"));
        }

        [Fact]
        public void ABetPastTheBalanceIsRefusedWithItsReason()
        {
            Driver driver = Join("ft-poor", 25);
            // With a balance of 25, three 10 stakes on 4 would make 30, so the third is refused
            // and 20 stays.
            Bet(driver, 10, 4, 4, 4);
            Assert.Equal("20", Driver.TextOf("BetText_4"));
            Assert.Equal("20", Driver.TextOf("TotalBetAmountText"));
            Assert.Equal("Insufficient balance", Message());
            Assert.True(driver.WaitUntil(() => Message() == BetPrompt, 5f), "the reason never gives way");

            Confirm(driver);
            // Sending the 20 leaves 5 on the server.
            Assert.Equal(5, server.Balance("ft-poor"));
        }

        [Fact]
        public void ExitLeavesTheGameForTheLobby()
        {
            Driver driver = Join("ft-exit");
            driver.Tap("ExitButton");
            // Leaving also takes the player off the server's game "8" list.
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby" && server.Players("8").Count == 0, 10f));
        }

        [Fact]
        public void AWinNotTakenWaitsAcrossLeavingAndBlocksBettingUntilTaken()
        {
            // The win of 90 on 6 is not taken before leaving. While the player is away, EndPhase
            // moves the server's round on.
            Driver driver = Join("ft-later");
            Bet(driver, 10, 6);
            Confirm(driver);
            Draw(driver, 6, Won);
            driver.Tap("ExitButton");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 10f));
            Rounds.EndPhase();

            SceneManager.LoadScene(Scene);
            // Back in the scene, the waiting win and its 10 stake on 6 show again in an open
            // betting round.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WinnerAmountText") == "90" && Rounds.Phase == "betting" && Seconds() > 10, 15f), "the win is not shown again");
            Assert.Equal("10", Driver.TextOf("BetText_6"));
            Bet(driver, 10, 5);
            // While the win waits, new stakes are refused.
            Assert.Equal(string.Empty, Driver.TextOf("BetText_5"));

            driver.Tap("TakeButton");
            // Taking the win gives 1000 - 10 + 90 = 1080 and frees betting.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "1080.00", 10f));
            Bet(driver, 10, 5);
            Assert.Equal("10", Driver.TextOf("BetText_5"));
        }

        [Fact]
        public void JoiningDuringTheResultShowsTheServersBallFaceAndNumber()
        {
            // A 60-second result phase with two EndPhase calls, from betting to the spin and then
            // to the result, makes the client join while the server shows result 7.
            Rounds.ResultSeconds = 60;
            Rounds.SetNextResult(7, 0);
            Rounds.EndPhase();
            Rounds.EndPhase();
            server.SetBalance("ft-late", 1000);
            Driver driver = Play.Start(Scene, server, "ft-late");
            // Read in the frame the first state lands, before a later state's last result repaints the ball.
            Assert.True(driver.WaitUntil(() => Seconds() >= 0, 15f));
            Assert.Equal("Ball_0", SpriteOf("GK_Logo"));
            Assert.EndsWith("7", Driver.TextOf("HistoryValues"), StringComparison.Ordinal);
            // For 7 the wheel rests at -108, three 36-degree steps. No win is shown for a player
            // who had no bet.
            Assert.Equal(0f, Mathf.DeltaAngle(Driver.Find("WheelClockWise").transform.localEulerAngles.z, -36f * 3), 1);
            Assert.Equal("0", Driver.TextOf("WinnerAmountText"));
        }
    }
}
