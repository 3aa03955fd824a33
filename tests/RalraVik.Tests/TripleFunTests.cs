/*
 * Plays Triple Fun (game "6") by tapping named objects in its scene while the tests move the
 * server's rounds on early. Join sets the balance, starts the scene and stores the driver in a
 * field that every helper relies on, so Join must come first. Spin, Reveal and NextRound each call
 * EndPhase once and wait for the client to show the matching phase. EndPhase with a number leaves
 * that many seconds of the current phase, as the 12.5 s timer and the spin cut to 3 s show. Bets
 * are checked on the server through BetsOf, by tier and number.
 */
using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Triple Fun (game "6") played from its scene against the server stand-in, whose phases the tests end early.</summary>
    public class TripleFunTests : IDisposable
    {
        private const string Scene = "triple-fun-sc";
        private const string Prompt = "Please Bet to Start Game. Minimum bet=5";
        /// <summary>
        /// The spinning status ends in a period, and the comparison is exact.
        /// </summary>
        private const string Spinning = "FOR AMUSEMENT ONLY NO CASH VALUE.";
        private const string Accepted = "Your Bet Has Been Accepted";
        private readonly GameServerHost server = GameServerHost.Start(0);
        /// <summary>
        /// Null until Join runs; every helper below that taps or waits uses it.
        /// </summary>
        private Driver driver;

        private TripleFunRounds Rounds => (TripleFunRounds)server.Games["6"];

        public void Dispose()
        {
            UnityPlayer.Reset();
            server.Dispose();
        }

        /// <summary>Starts the scene signed in with the balance, and waits for the round's state.</summary>
        private void Join(string token, double balance = 1000)
        {
            server.SetBalance(token, balance);
            driver = Play.Start(Scene, server, token);
            Play.UntilSignedIn(driver);
            // The round state has come once the server lists exactly one player and the timer is
            // no longer 00:00.
            Assert.True(driver.WaitUntil(() => server.Players("6").Count == 1 && Text("TimerText") != "00:00", 15f), "no round state");
        }

        private static string Text(string name) => Driver.TextOf(name);

        private void Until(Func<bool> condition, string what) => Assert.True(driver.WaitUntil(condition, 15f), what);

        private void Tap(params string[] names)
        {
            // Taps go in order with no wait between them.
            foreach (string name in names) driver.Tap(name);
        }

        /// <summary>Taps empty space, which lets go of a focused board.</summary>
        private void Unfocus() => driver.Tap("MessageText");

        /// <summary>Taps again while the tap has not done its work, as a player taps a button that is not ready yet.</summary>
        private void TapUntil(string name, Func<bool> done)
        {
            // The condition taps and then waits 0.3 s whenever the work is not done yet, so taps
            // repeat until it is done or 15 s pass.
            Assert.True(driver.WaitUntil(() => { if (!done()) { driver.Tap(name); driver.Wait(0.3f); } return done(); }, 15f), name + " did nothing");
        }

        private void Confirm()
        {
            Tap("betOkButton");
            Until(() => Text("MessageText") == Accepted, "bet not accepted");
        }

        private void Spin()
        {
            Rounds.EndPhase();
            Until(() => Text("MessageText") == Spinning, "no spin");
        }

        private void Reveal(string triple)
        {
            // The result is compared as three digits, so 7 reads "007".
            Rounds.EndPhase();
            Until(() => Driver.Find("WinNumberDisplay").activeSelf && Text("WinNumberDisplay") == triple, "no result " + triple);
        }

        private void NextRound()
        {
            Rounds.EndPhase();
            Until(() => Text("TimerText") != "00:00", "no new round");
        }

        /// <summary>
        /// A marker that is active but empty counts as not shown, as does a hidden one.
        /// </summary>
        private static bool Shown(string marker) => Driver.Find(marker).activeSelf && Text(marker) != string.Empty;

        /// <summary>
        /// BetsOf gives null when the player has no confirmed bet, and then Numbers is null too.
        /// Otherwise each bet in the tier carries its "number".
        /// </summary>
        private int[] Numbers(string token, string tier) => Rounds.BetsOf(token)?[tier].Select(b => (int)b["number"]).ToArray();

        [Fact]
        public void JoinShowsTheRoundAndTheWallet()
        {
            Join("tf-join", 750);
            Assert.Equal("750.00", Text("ScoreText"));
            Assert.Equal("0", Text("CurrentBetValue"));
            Assert.Equal(Prompt, Text("MessageText"));
            // The regex accepts 00:10 to 00:30.
            Assert.Matches("^00:([12][0-9]|30)$", Text("TimerText"));
            // The triple board starts in hundreds section 0, so cell 00 reads "000".
            Assert.Equal("000", Text("TripleBoardText_00"));
        }

        [Fact]
        public void PickedChipIsRaisedAndSetsTheAmount()
        {
            Join("tf-chip");
            Tap("Coin_100");
            // The picked chip is scaled to 1.12 while the others stay at 1, and the glow moves to
            // the picked chip's x position.
            Assert.Equal(1.12f, Driver.Find("Coin_100").transform.localScale.x, 3);
            Assert.Equal(1f, Driver.Find("Coin_10").transform.localScale.x, 3);
            Assert.Equal(Driver.Find("Coin_100").transform.position.x, Driver.Find("CoinGlow").transform.position.x, 3);
            Tap("SingleBetChart_4");
            Assert.Equal("100", Text("SingleChartBet_4"));
            Assert.Equal("900.00", Text("ScoreText"));
        }

        [Fact]
        public void BetsOnSingleDoubleTripleAndGroupsReachTheServer()
        {
            Join("tf-bets");
            Tap("SingleBetChart_3");
            Unfocus();
            Tap("DoubleBoard_42", "DoubleBetSetRow_4");
            Unfocus();
            Tap("TripleBoard_07", "TripleBetSetColumn_5");
            Assert.Equal("20", Text("DoubleBoardBet_42"));
            Assert.Equal("10", Text("DoubleBoardBet_47"));
            Assert.Equal("10", Text("TripleBoardBet_95"));
            Assert.False(Shown("TripleBoardBet_96"));
            // The default chip is 10. Single 3 takes 10. Double 42 plus row 4 (40–49) takes 110,
            // with 42 holding 20. Triple 07 plus column 5 (05, 15, …, 95) takes 110. The total is
            // 230, leaving 770.
            Assert.Equal("230", Text("CurrentBetValue"));
            Assert.Equal("770.00", Text("ScoreText"));

            Confirm();
            Assert.Equal(new[] { 3 }, Numbers("tf-bets", "single"));
            // Cell 42 carries two chips but is sent once, so the double tier lists each of 40–49 a
            // single time.
            Assert.Equal(Enumerable.Range(40, 10).ToArray(), Numbers("tf-bets", "double"));
            Assert.Equal(new[] { 5, 7, 15, 25, 35, 45, 55, 65, 75, 85, 95 }, Numbers("tf-bets", "triple"));
            Assert.Equal(770, server.Balance("tf-bets"));
        }

        [Fact]
        public void HundredsSectionRelabelsTheTripleBoardAndKeepsEachSectionsBets()
        {
            Join("tf-section");
            Tap("TripleBoardHundred_5");
            Assert.Equal("507", Text("TripleBoardText_07"));
            Assert.True(Driver.Find("TripleBoardHundred_5").GetComponentInChildren<SpriteRenderer>(true).enabled);
            // Bets are kept per hundreds section: 507 holds 10, and after switching to section 3
            // the same cell, now 307, shows none.
            Tap("TripleBoard_07", "TripleBoardHundred_3");
            Assert.Equal("307", Text("TripleBoardText_07"));
            Assert.False(Shown("TripleBoardBet_07"));
            Tap("TripleBoard_07", "TripleBoard_07", "TripleBoardHundred_5");
            Assert.Equal("10", Text("TripleBoardBet_07"));
            Tap("TripleBoardHundred_3");
            Assert.Equal("20", Text("TripleBoardBet_07"));

            Confirm();
            // Both sections' bets reach the server, as 307 and 507.
            Assert.Equal(new[] { 307, 507 }, Numbers("tf-section", "triple"));
        }

        [Fact]
        public void CancelTakesOffTheLastBetAndClearTakesOffAll()
        {
            Join("tf-cancel");
            Tap("SingleBetChart_1", "SingleBetChart_2");
            Assert.Equal("980.00", Text("ScoreText"));
            // The specific cancel removes only the last bet placed (number 2) and refunds its 10.
            Tap("CancelSpecificBetButton");
            Assert.False(Shown("SingleChartBet_2"));
            Assert.True(Shown("SingleChartBet_1"));
            Assert.Equal("10", Text("CurrentBetValue"));
            Assert.Equal("990.00", Text("ScoreText"));
            Tap("CancelBetButton");
            Assert.False(Shown("SingleChartBet_1"));
            Assert.Equal("0", Text("CurrentBetValue"));
            Assert.Equal("1000.00", Text("ScoreText"));
            // With nothing left on the board, the cancel button hides itself.
            Assert.False(Driver.Find("CancelBetButton").activeSelf);
        }

        [Fact]
        public void ConfirmSendsTheBetAndLocksTheBoard()
        {
            Join("tf-confirm");
            Tap("SingleBetChart_6");
            Confirm();
            Assert.Equal(new[] { 6 }, Numbers("tf-confirm", "single"));
            Assert.Equal(990, server.Balance("tf-confirm"));
            Assert.Equal("990.00", Text("ScoreText"));
            Tap("SingleBetChart_7");
            // After confirming, the board is locked, so a new tap places nothing and the cancel
            // button stays hidden.
            Assert.False(Shown("SingleChartBet_7"));
            Assert.False(Driver.Find("CancelBetButton").activeSelf);
        }

        [Fact]
        public void BetOnTheBoardIsConfirmedByItselfBeforeTheLock()
        {
            Join("tf-auto");
            Tap("SingleBetChart_6");
            // With 14 s left to bet, the client confirms the unconfirmed board bet by itself
            // before betting locks; the test polls the server until the bet arrives.
            Rounds.EndPhase(14);
            Until(() => Rounds.BetsOf("tf-auto") != null, "not confirmed by itself");
            Until(() => Text("MessageText") == Accepted, "no accepted message");
            Assert.Equal(990, server.Balance("tf-auto"));
        }

        [Fact]
        public void WheelZoomOffKeepsTheWheelInViewAndOnZoomsIt()
        {
            Join("tf-zoom");
            // Zoom on is the starting mode, so its collider is off until zoom off is chosen.
            Assert.False(Driver.Find("WheelZoomOnButton").GetComponent<Collider>().enabled);
            Tap("WheelZoomOffButton");
            Assert.True(Driver.Find("WheelZoomOnButton").GetComponent<Collider>().enabled);
            Tap("DoubleBoard_11");
            driver.Wait(0.5f);
            // With zoom off, tapping the double board leaves the wheel visible.
            Assert.True(Driver.Find("Weels").activeSelf);

            Tap("WheelZoomOnButton", "DoubleBoard_12");
            // With zoom on again, tapping the double board hides the wheel behind the zoomed
            // board.
            Until(() => !Driver.Find("Weels").activeSelf, "double board not zoomed over the wheel");
            Confirm();
            Spin();
            Assert.True(Driver.Find("Weels").GetComponent<Animation>().IsPlaying("WeelSetZoomAnimation"));
        }

        [Fact]
        public void TimerCountsDownAndStatusFollowsThePhase()
        {
            Join("tf-timer");
            // With 12.5 s left the timer soon reads 00:12, and the betting prompt is still shown.
            Rounds.EndPhase(12.5);
            Until(() => Text("TimerText") == "00:12", "timer not at 12 s");
            Assert.Equal(Prompt, Text("MessageText"));
            // The timer flashes pink in the last seconds before the lock.
            Until(() => Driver.Find("TimerBg").GetComponent<SpriteRenderer>().sprite.rect.width == 183, "timer not flashing");
            // The rest of betting runs out by itself here. Then Spin ends the lock, and the next
            // EndPhase brings the result and the prompt back.
            Until(() => Text("MessageText") == "Bet Time Over.", "no time-over status");
            Spin();
            Rounds.EndPhase();
            Until(() => Text("MessageText") == Prompt, "no prompt at the result");
            NextRound();
            Assert.Matches("^00:([12][0-9]|30)$", Text("TimerText"));
        }

        [Fact]
        public void WheelsLandOnTheResultAndWinningCellsLightRoundAfterRound()
        {
            Join("tf-result");
            // Two rounds in a row check that the wheels land correctly from wherever the previous
            // round left them.
            foreach (int result in new[] { 347, 582 })
            {
                Rounds.SetNextResult(result);
                Spin();
                Assert.False(Driver.Find("WinNumberDisplay").activeSelf);
                // The spin is cut to 3 s and runs out, so the wheels come to rest.
                Rounds.EndPhase(3);
                Until(() => Driver.Find("WinNumberDisplay").activeSelf && Text("WinNumberDisplay") == result.ToString(), "no result");
                // The three digit displays run units, tens, hundreds: 347 gives "7", "4" and "3".
                Assert.Equal(new[] { result % 10, result / 10 % 10, result / 100 }.Select(d => d.ToString()), new[] { Text("WinNumberDisplay_1"), Text("WinNumberDisplay_2"), Text("WinNumberDisplay_3") });
                // The triple board shows the winning hundreds.
                Assert.Equal(result.ToString(), Text("TripleBoardText_" + (result % 100).ToString("00")));
                // For 347 the lit cells are SingleBetChart_7, DoubleBoard_47 and TripleBoard_47.
                foreach (string cell in new[] { "SingleBetChart_" + result % 10, "DoubleBoard_" + (result % 100).ToString("00"), "TripleBoard_" + (result % 100).ToString("00") })
                {
                    // Without a highlight child the ?. chain yields null, which is not true, so
                    // the wait goes on instead of throwing.
                    Until(() => Driver.Find(cell).transform.Find("WinningCellHighlight")?.GetComponent<SpriteRenderer>().enabled == true, cell + " not lit");
                }
                // Inner wheel clockwise to the units, middle anticlockwise to the tens, outer clockwise to the hundreds.
                AssertAngle(-(result % 10) * 36, "Wheel-1");
                // Each digit is 36°: for 347 the wheels rest at −252°, 144° and −108°.
                AssertAngle(result / 10 % 10 * 36, "Wheel-2");
                AssertAngle(-(result / 100) * 36, "Wheel-3");
                NextRound();
            }
        }

        private static void AssertAngle(float expected, string wheel)
        {
            float angle = Driver.Find(wheel).transform.localEulerAngles.z;
            // The difference is folded into −180..180 before comparing. Example: angle 108 against
            // −252 gives 360; 0 + 540 = 540; 540 % 360 = 180; 180 − 180 = 0. The 540 keeps C#'s
            // signed % result positive.
            float off = Mathf.Abs(((angle - expected) % 360 + 540) % 360 - 180);
            Assert.True(off < 5, wheel + " at " + angle + ", not " + expected);
        }

        [Fact]
        public void WinIsShownApartFromTheScoreAndTakenIntoIt()
        {
            Join("tf-win");
            Tap("SingleBetChart_7");
            Confirm();
            Rounds.SetNextResult(347);
            Spin();
            Reveal("347");
            // The wallet holds the win from the settlement; SCORE shows it without the win until TAKE.
            Assert.Equal(1080, server.Balance("tf-win"));
            Assert.Equal("90.00", Text("WinScoreText"));
            Assert.Equal("990.00", Text("ScoreText"));
            // TAKE may ignore taps until the client is ready, so it is tapped until the win shows
            // 0.
            TapUntil("TakeButton", () => Text("WinScoreText") == "0");
            Until(() => Text("ScoreText") == "1080.00", "win not in the score");
            Assert.Equal(1080, server.Balance("tf-win"));
        }

        [Fact]
        public void PreviousBetIsOfferedAfterALossAndRepeated()
        {
            Join("tf-repeat");
            Tap("SingleBetChart_1", "SingleBetChart_2");
            Confirm();
            // Result 0 misses singles 1 and 2, so both are lost.
            Rounds.SetNextResult(0);
            Spin();
            Reveal("000");
            NextRound();
            // After the lost round, the confirm button offers the previous bet, which shows in its
            // sprite name.
            Until(() => Driver.Find("betOkButton").GetComponent<SpriteRenderer>().sprite.name.StartsWith("TripleFunPreviousBet"), "no previous bet offer");
            // Taps wait for the result's zoom-out, which this quick round has not finished.
            TapUntil("betOkButton", () => Text("CurrentBetValue") == "20");
            Assert.True(Shown("SingleChartBet_1") && Shown("SingleChartBet_2"));
            Assert.Equal("20", Text("CurrentBetValue"));
            // The repeated bet costs another 20: 980 − 20 = 960.
            Assert.Equal("960.00", Text("ScoreText"));
            Confirm();
            Assert.Equal(new[] { 1, 2 }, Numbers("tf-repeat", "single"));
            Assert.Equal(960, server.Balance("tf-repeat"));
        }

        [Fact]
        public void LastFiveResultsShowNewestLast()
        {
            Join("tf-history");
            int[] results = { 111, 222, 333, 444, 505, 678 };
            foreach (int result in results)
            {
                Rounds.SetNextResult(result);
                Spin();
                Reveal(result.ToString());
                NextRound();
            }
            // Six rounds keep only the last five, so 111 drops out. Singles show units, doubles
            // show two zero-padded digits (505 gives "05"), and triples show all three digits.
            Assert.Equal(new[] { "2", "3", "4", "5", "8" }, Enumerable.Range(1, 5).Select(i => Text("SingleLastFive_" + i)));
            Assert.Equal(new[] { "22", "33", "44", "05", "78" }, Enumerable.Range(1, 5).Select(i => Text("DoubleLastFive_" + i)));
            Assert.Equal(new[] { "222", "333", "444", "505", "678" }, Enumerable.Range(1, 5).Select(i => Text("TripleLastFive_" + i)));
        }

        [Fact]
        public void BetPastTheBalanceIsRefused()
        {
            Join("tf-broke", 30);
            Tap("SingleBetChart_1", "SingleBetChart_1", "SingleBetChart_1", "SingleBetChart_1");
            // Three taps of 10 use up the 30. The fourth is refused, the score stays 0.00 and the
            // status reads "Insufficient balance".
            Assert.Equal("30", Text("SingleChartBet_1"));
            Assert.Equal("0.00", Text("ScoreText"));
            Assert.Equal("Insufficient balance", Text("MessageText"));
            Tap("Coin_50", "SingleBetChart_2");
            Assert.False(Shown("SingleChartBet_2"));
            // A 50 chip on another cell is refused too, so the total stays 30.
            Assert.Equal("30", Text("CurrentBetValue"));
        }

        [Fact]
        public void ExitLeavesForTheLobby()
        {
            Join("tf-exit");
            Tap("ExitButton");
            Until(() => SceneManager.GetActiveScene().name == "02_MainLobby", "not in the lobby");
            // The scene change and the server dropping the player are awaited separately; the
            // second may come later.
            Until(() => server.Players("6").Count == 0, "still registered");
        }

        [Fact]
        public void OneMarkerTakesChipsUpToTheLimitOnly()
        {
            Join("tf-limit", 20000);
            Tap("Coin_1000", "SingleBetChart_5", "Coin_5000", "SingleBetChart_5");
            // One marker takes at most 5000 here: 1000 + 5000 = 6000 is refused, so 1000 stays.
            Assert.Equal("1000", Text("SingleChartBet_5"));
            Tap("Coin_1000", "SingleBetChart_5", "SingleBetChart_5", "SingleBetChart_5", "SingleBetChart_5", "SingleBetChart_5");
            // Taps of 1000 add up to 5000; the fifth tap would reach 6000 and is refused. The
            // score shows 20000 − 5000.
            Assert.Equal("5000", Text("SingleChartBet_5"));
            Assert.Equal("15000.00", Text("ScoreText"));
        }

        [Fact]
        public void BetTheServerRefusesIsNotTakenAndCanBeConfirmedAgain()
        {
            Join("tf-refused");
            Tap("Coin_100", "SingleBetChart_8");
            // The wallet was spent elsewhere since the client last heard of it.
            server.SetBalance("tf-refused", 50);
            Tap("betOkButton");
            driver.Wait(1f);
            // After the server refuses, no bet is recorded and the server balance stays at 50.
            Assert.Null(Rounds.BetsOf("tf-refused"));
            Assert.Equal(50, server.Balance("tf-refused"));
            // The refused bet stays on the board, so the cancel button is still offered.
            Assert.True(Driver.Find("CancelBetButton").activeSelf);

            server.SetBalance("tf-refused", 500);
            Confirm();
            // Confirming again with 500 goes through: 500 − 100 = 400.
            Assert.Equal(400, server.Balance("tf-refused"));
        }

        [Fact]
        public void UntakenWinComesBackAfterLeavingAndBlocksBetsUntilTaken()
        {
            Join("tf-pending");
            Tap("SingleBetChart_7");
            Confirm();
            Rounds.SetNextResult(7);
            Spin();
            Reveal("007");
            Tap("ExitButton");
            Until(() => SceneManager.GetActiveScene().name == "02_MainLobby", "not in the lobby");
            // The round moves on while the player is away, so the pending win must survive a round
            // change.
            NextRoundOnServer();

            SceneManager.LoadScene(Scene);
            // On return the untaken 90 is restored beside a score of 990, while the server already
            // holds 1080.
            Until(() => Text("WinScoreText") == "90.00", "pending win not restored");
            Assert.Equal(1080, server.Balance("tf-pending"));
            Assert.Equal("990.00", Text("ScoreText"));
            Tap("SingleBetChart_3");
            // Until the win is taken, a tap on the board places no bet.
            Assert.False(Shown("SingleChartBet_3"));
            TapUntil("TakeButton", () => Text("WinScoreText") == "0");
            Until(() => Text("ScoreText") == "1080.00", "win not in the score");
            Tap("SingleBetChart_3");
            Assert.Equal("10", Text("SingleChartBet_3"));
        }

        private void NextRoundOnServer()
        {
            Rounds.EndPhase();
            // A single EndPhase from the result phase must land in betting; otherwise the assert
            // fails.
            Assert.Equal("betting", Rounds.Phase);
        }
    }
}
