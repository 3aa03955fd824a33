/*
 * Plays Fun Roulette, game "7", against an in-process game server. The test owns the server's
 * round clock through a FunRouletteRounds set to 60 s betting, 2 s spin and 2 s result. Each test
 * joins with a balance, waits for the ready message, picks chips and taps slot markers found
 * through the controller's own index-to-target table. It then moves phases by hand with EndPhase,
 * EndPhaseIn, SetNextResult and HoldResult/RevealResult. Checks read the scene's texts, sprites
 * and transforms as well as the server's recorded bets, balances and pending wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Fun Roulette (game "7") played from the start: its scene, its controller and the server's rounds.</summary>
    public class FunRouletteTests : IDisposable
    {
        private const string Scene = "fun-roulette-sc";
        private const string Ready = "Please Bet to Start Game. Minimum Bet=5";
        private const string Accepted = "Your Bet Has Been Accepted.";
        private const string Spinning = "FOR AMUSEMENT ONLY NO CASH VALUE";
        /// <summary>
        /// With 60 s of betting, a new round's clock first reads "0 : 59", which NextRound and Join
        /// wait for. The 2 s spin is what Spin's clock check relies on.
        /// </summary>
        private readonly FunRouletteRounds rounds = new FunRouletteRounds { BettingSeconds = 60, SpinSeconds = 2, ResultSeconds = 2 };
        private readonly GameServerHost server;

        public FunRouletteTests()
        {
            // The rounds object is handed to the server, so the phases it is told to end are the
            // ones the scene sees.
            server = GameServerHost.Start(0, 1000, new IGameRounds[] { rounds });
        }

        public void Dispose()
        {
            UnityPlayer.Reset();
            server.Dispose();
        }

        private Driver Join(string token, double balance = 1000)
        {
            server.SetBalance(token, balance);
            Driver driver = Play.Start(Scene, server, token);
            Play.UntilSignedIn(driver);
            // Joining is complete only once the ready message shows. The assert reports whatever
            // message was there instead.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMeg") == Ready, 15f), Driver.TextOf("GameMeg"));
            return driver;
        }

        /// <summary>The marker of the slot whose target the controller's own table gives.</summary>
        private static string Slot(string target)
        {
            // Scans indices 0 to 158 for the first whose target string matches. First throws if no
            // index has that target.
            int index = Enumerable.Range(0, 159).First(i => FunRoulette.RouletteTargetForIndex(i) == target);
            return "BetTextBg_" + index;
        }

        /// <summary>The stake the slot's label shows, or null while the label is hidden.</summary>
        private static string Stake(string slot)
        {
            // Passing true finds the label even while it is inactive.
            TextMesh label = Driver.Find(slot).GetComponentInChildren<TextMesh>(true);
            // A hidden label means the slot holds no stake, and that is reported as null.
            return label.gameObject.activeInHierarchy ? label.text : null;
        }

        private void Bet(Driver driver, string chip, params string[] targets)
        {
            // The chip is chosen once, and each following slot tap stakes that chip.
            driver.Tap("Coin_" + chip);
            foreach (string target in targets) driver.Tap(Slot(target));
        }

        private void Confirm(Driver driver)
        {
            driver.Tap("BetOkButton");
            // Confirmation is done only when the accepted message shows.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMeg") == Accepted, 10f), Driver.TextOf("GameMeg"));
        }

        /// <summary>Plays the round out: its spin, its result, and the next round's betting.</summary>
        private void NextRound(Driver driver)
        {
            // Still betting means the spin has not begun. Spin ends betting and waits for the spin
            // to show.
            if (rounds.Phase == "betting") Spin(driver);
            string round = rounds.RoundId;
            // The do-while ends at least one phase and keeps going until the server opens a new
            // round id, which passes through spin and result.
            do rounds.EndPhase(); while (rounds.RoundId == round);
            // The spin's clock never shows 59, so that shows the next round's betting.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameTime") == "0 : 59", 10f), Driver.TextOf("GameTime"));
        }

        /// <summary>The seconds the round clock shows ("0 : N").</summary>
        private static int ClockSeconds()
        {
            // Substring(4) skips the "0 : " prefix, so "0 : 13" gives 13.
            return int.Parse(Driver.TextOf("GameTime").Substring(4));
        }

        private void Spin(Driver driver)
        {
            rounds.EndPhase();
            // The clock shows the 2 s spin once a frame has run since.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMeg") == Spinning && ClockSeconds() <= 2, 5f), Driver.TextOf("GameMeg"));
        }

        [Fact]
        public void AWinnerThatComesMidSpinKeepsTheWheelOnItsTurn()
        {
            Driver driver = Join("mid");
            float start = Driver.Find("WheelAntiClock").transform.localEulerAngles.z;
            // The result is held back, so the spin starts without a winner.
            rounds.HoldResult();
            Spin(driver);
            driver.Wait(1f);
            // The winner arrives a second into the spin.
            rounds.RevealResult();
            Assert.True(driver.WaitUntil(() => rounds.Phase == "result", 5f));
            // The wheel is read after the result phase has shown for half a second. DeltaAngle
            // below compares it across the 0/360 wrap.
            driver.Wait(0.5f);

            // Four whole turns bring the wheel back to where the spin began.
            Assert.InRange(Mathf.DeltaAngle(start, Driver.Find("WheelAntiClock").transform.localEulerAngles.z), -1f, 1f);
        }

        [Fact]
        public void JoinShowsTheRoundTheBalanceAndTheTimer()
        {
            Driver driver = Play.Start(Scene, server, "ann");
            var messages = new List<string>();
            // Records each change of the message, so a failure shows the whole sequence.
            Assert.True(driver.WaitUntil(() =>
            {
                string message = Driver.TextOf("GameMeg");
                if (messages.LastOrDefault() != message) messages.Add(message);
                return message == Ready;
            }, 15f), string.Join(" / ", messages));
            // Waiting for its registration, it asks for no state, so no session error shows.
            Assert.Equal(new[] { "Connecting to Roulette...", Ready }, messages.Where(m => m != "Loading round...").Distinct());
            // A join shows the 1000.00 wallet and the first second of betting.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "1000.00" && Driver.TextOf("GameTime") == "0 : 59", 10f));
            Assert.Equal("Wheel Zoom: ON", Driver.TextOf("BtnNameTxt"));
            // The server lists exactly one player in game "7".
            Assert.Single(server.Players("7"));
        }

        [Fact]
        public void ChosenChipIsStakedAndGlows()
        {
            Driver driver = Join("ben");
            Bet(driver, "50", "straight:17");
            // The glow is moved onto the chosen chip.
            Assert.Equal(Driver.Find("Coin_50").transform.position, Driver.Find("CoinGlow").transform.position);
            Assert.Equal("50", Stake(Slot("straight:17")));
            Assert.Equal("50", Driver.TextOf("TotalBetValue"));
            // The 50 staked comes off the shown balance before any confirm.
            Assert.Equal("950.00", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void EachKindOfSlotIsStakedAndReachesTheServerAsItsTarget()
        {
            Driver driver = Join("cat");
            // One target of every slot kind, including 0 and 37 as straights and a split across
            // them.
            string[] targets =
            {
                "straight:17", "straight:0", "straight:37", "split:0-37", "split:1-4", "split:2-3", "corner:1-2-4-5",
                "street:4-5-6", "sixline:7-8-9-10-11-12", "trio:0-1-2", "column:1", "dozen:2", "red", "even", "high"
            };
            Bet(driver, "5", targets);
            foreach (string target in targets) Assert.Equal("5", Stake(Slot(target)));
            // Fifteen slots at 5 each give 75.
            Assert.Equal("75", Driver.TextOf("TotalBetValue"));
            Confirm(driver);
            // Compared after sorting, so only the set of targets matters and not the order they
            // were sent in.
            Assert.Equal(targets.OrderBy(t => t), rounds.BetsOf("cat").Keys.OrderBy(t => t));
            Assert.All(rounds.BetsOf("cat").Values, amount => Assert.Equal(5, amount));
        }

        [Fact]
        public void HoldingASlotRepeatsTheChip()
        {
            Driver driver = Join("dan");
            driver.Tap("Coin_5");
            // Holding keeps adding the chip while the press lasts.
            driver.Hold(Slot("split:8-9"), 1.6f);
            int stake = int.Parse(Stake(Slot("split:8-9")));
            // The exact count depends on frame timing, so only a floor of three chips and whole
            // chips of 5 are checked.
            Assert.True(stake >= 15 && stake % 5 == 0, "stake " + stake);
            Assert.Equal(stake.ToString(), Driver.TextOf("TotalBetValue"));
        }

        [Fact]
        public void UndoRemovesTheLastSlotAndClearRemovesAll()
        {
            Driver driver = Join("eve");
            // Tapping dozen:1 twice stacks it to 20.
            Bet(driver, "10", "straight:5", "dozen:1", "dozen:1");
            Assert.Equal("20", Stake(Slot("dozen:1")));
            // Undo removes the whole last slot, both taps on dozen:1, and leaves straight:5 at 10.
            driver.Tap("CancelSpecificBetButton");
            Assert.Null(Stake(Slot("dozen:1")));
            Assert.Equal("10", Stake(Slot("straight:5")));
            Assert.Equal("10", Driver.TextOf("TotalBetValue"));
            // 1000 - 10 still staked = 990.00.
            Assert.Equal("990.00", Driver.TextOf("ScoreText"));

            Bet(driver, "10", "black");
            driver.Tap("CancelBetButton");
            Assert.Equal("Bets cleared", Driver.TextOf("GameMeg"));
            Assert.Null(Stake(Slot("straight:5")));
            Assert.Null(Stake(Slot("black")));
            Assert.Equal("0", Driver.TextOf("TotalBetValue"));
            // BETOK with no stakes sends nothing, as the empty server record shows.
            driver.Tap("BetOkButton");
            driver.Wait(0.5f);
            Assert.Empty(rounds.BetsOf("eve"));
        }

        [Fact]
        public void ConfirmDebitsTheWalletAndClosesBetting()
        {
            Driver driver = Join("fay");
            Bet(driver, "10", "red");
            Confirm(driver);
            Assert.Equal(990, server.Balance("fay"));
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "990.00", 5f));
            // After a confirm, betting is closed for this round, and new taps are refused with
            // "Bet Time Over".
            driver.Tap(Slot("odd"));
            Assert.Equal("Bet Time Over", Driver.TextOf("GameMeg"));
            Assert.Null(Stake(Slot("odd")));
            driver.Tap("BetOkButton");
            driver.Wait(0.5f);
            // The server holds only the one confirmed bet, so the second BETOK did not send it
            // again.
            Assert.Equal(new Dictionary<string, double> { ["red"] = 10 }, rounds.BetsOf("fay"));
        }

        [Fact]
        public void BetIsConfirmedByItselfWhenTheClockShows15()
        {
            Driver driver = Join("gus");
            Bet(driver, "5", "odd");
            // The phase now ends in 14 s, so the clock is already under 15. The controller then
            // confirms the pending stake without a tap.
            rounds.EndPhaseIn(14);
            Assert.True(driver.WaitUntil(() => rounds.BetsOf("gus").Count == 1, 10f));
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMeg") == Accepted, 5f));
            // The 5 staked was debited by the automatic confirm.
            Assert.Equal(995, server.Balance("gus"));
        }

        [Fact]
        public void WheelZoomButtonTurnsTheZoomedSpinOffAndOn()
        {
            Driver driver = Join("hal");
            var chart = Driver.Find("BetButtonChart").GetComponent<Animation>();
            var zoom = Driver.Find("RouletteCamera").GetComponent<Animation>();
            GameObject overlay = Driver.Find("BetScreenBg");
            Bet(driver, "1", "straight:3");
            // Staking plays the chart's zoom-in while zoom is on.
            Assert.True(chart.IsPlaying("BetButtonsZoomIn"));
            driver.Tap("WheelZoomButton");
            Assert.Equal("Wheel Zoom: OFF", Driver.TextOf("BtnNameTxt"));
            // Turning zoom off plays the chart's zoom-out at once.
            Assert.True(chart.IsPlaying("BetButtonsZoomOut"));
            Spin(driver);
            // With zoom off, a spin does not show the bet-screen overlay.
            Assert.False(overlay.activeSelf);

            NextRound(driver);
            driver.Tap("WheelZoomButton");
            Assert.Equal("Wheel Zoom: ON", Driver.TextOf("BtnNameTxt"));
            Spin(driver);
            Assert.True(overlay.activeSelf);
            // With zoom on, the spin shows the overlay and zooms the camera in. Once the camera
            // zooms back out, the overlay is hidden.
            Assert.True(zoom.IsPlaying("CameraZoomIn"));
            Assert.True(driver.WaitUntil(() => zoom.IsPlaying("CameraZoomOut"), 10f));
            Assert.False(overlay.activeSelf);
        }

        [Fact]
        public void TimerSpinAndWinningNumberAreShown()
        {
            Driver driver = Join("ida");
            rounds.SetNextResult(23);
            // 13.5 s left makes the clock read "0 : 13" for the glow check.
            rounds.EndPhaseIn(13.5);
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameTime") == "0 : 13", 5f), Driver.TextOf("GameTime"));
            var timerGlow = Driver.Find("TimerGlow").GetComponent<SpriteRenderer>();
            var glowStates = new HashSet<bool>();
            // Add returns true only for a state not yet seen, so this holds on the frame the glow
            // shows its second state. That proves it blinks.
            Assert.True(driver.WaitUntil(() => glowStates.Add(timerGlow.enabled) && glowStates.Count == 2, 3f));

            Spin(driver);
            Transform wheel = Driver.Find("WheelAntiClock").transform, ball = Driver.Find("BallClockWise").transform;
            // The wheel's audio has played at least once by the time the spin shows.
            Assert.NotEmpty(wheel.GetComponent<AudioSource>().Played);
            float turned = wheel.localEulerAngles.z;
            Assert.True(driver.WaitUntil(() => wheel.localEulerAngles.z != turned, 3f));

            var cell = Driver.Find("BetGlowImage_23").GetComponent<SpriteRenderer>();
            var cellStates = new HashSet<bool>();
            // The winning number's cell glow also takes both states, so it blinks.
            Assert.True(driver.WaitUntil(() => cellStates.Add(cell.enabled) && cellStates.Count == 2, 8f));
            // Tile 5 holds the newest result, and 23 shows in red.
            Assert.Equal("<color=#FF2424>23</color>", Driver.TextOf("LastFiveData 5"));
            // The ball's angle should differ from the wheel's angle plus the pocket's offset by a
            // whole number of turns.
            float off = wheel.localEulerAngles.z + FunRoulette.PhysicalPocketAngle(23) - ball.localEulerAngles.z;
            // This maps any angle into [-180, 180). For example, 720 becomes 0 and -0.005 stays
            // -0.005, so only a near-zero gap passes.
            Assert.True(Math.Abs(((off % 360f) + 540f) % 360f - 180f) < 0.01f, "ball off its pocket by " + off);
        }

        [Fact]
        public void WinIsShownAndTaken()
        {
            Driver driver = Join("jon");
            Bet(driver, "10", "straight:17");
            Confirm(driver);
            rounds.SetNextResult(17);
            Spin(driver);
            rounds.EndPhase();
            // A straight of 10 on the winning 17 shows 360.00.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WinValue") == "360.00", 10f), Driver.TextOf("WinValue") + " " + Driver.TextOf("GameMeg"));
            Assert.Equal("Congratulations!!! You Win.", Driver.TextOf("GameMeg"));
            Assert.True(driver.WaitUntil(() => Driver.Find("TakeButton").GetComponent<SpriteRenderer>().enabled, 2f));
            // While a win waits to be taken, tapping a slot is refused.
            driver.Tap(Slot("red"));
            Assert.Equal("Please collect pending win amount", Driver.TextOf("GameMeg"));

            driver.Tap("TakeButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WinValue") == "0", 10f));
            // 1000 - 10 staked + 360 = 1350.00, and the server's wallet agrees.
            Assert.Equal("1350.00", Driver.TextOf("ScoreText"));
            Assert.Equal(1350, server.Balance("jon"));
            Assert.Equal("You can either make Bet or Press BETOK Button.", Driver.TextOf("GameMeg"));
            Assert.False(Driver.Find("TakeButton").GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void PreviousBetIsRepeated()
        {
            Driver driver = Join("kim");
            Bet(driver, "10", "red", "street:1-2-3");
            Confirm(driver);
            // 35 is in neither staked target, so the round pays nothing.
            rounds.SetNextResult(35);
            NextRound(driver);
            // After a confirmed round, the BETOK button offers the previous bet, and the slots
            // start empty.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("BetOkBtnTxt") == "Prev Bet", 5f));
            Assert.Null(Stake(Slot("red")));
            driver.Tap("BetOkButton");
            Assert.Equal("Previous bet restored", Driver.TextOf("GameMeg"));
            Assert.Equal("10", Stake(Slot("street:1-2-3")));
            // Both earlier slots are restored at 10 each.
            Assert.Equal("20", Driver.TextOf("TotalBetValue"));
            Confirm(driver);
            Assert.Equal(new Dictionary<string, double> { ["red"] = 10, ["street:1-2-3"] = 10 }, rounds.BetsOf("kim"));
            // 1000 - 20 in the first round - 20 repeated = 960.
            Assert.Equal(960, server.Balance("kim"));
        }

        [Fact]
        public void LastFiveNumbersShowInTheirColours()
        {
            Driver driver = Join("lea");
            foreach (int number in new[] { 0, 37, 12, 11 })
            {
                rounds.SetNextResult(number);
                NextRound(driver);
            }
            string[] tiles = Enumerable.Range(1, 5).Select(t => Driver.TextOf("LastFiveData " + t)).ToArray();
            // The four results fill tiles 2-5 oldest first. 37 shows as "00". 0 and 37 are green,
            // 12 is red and 11 is white.
            Assert.Equal(new[] { "00", "<color=#18D936>0</color>", "<color=#18D936>00</color>", "<color=#FF2424>12</color>", "<color=#FFFFFF>11</color>" }, tiles);
        }

        [Fact]
        public void SlotPast5000AndBetPastTheBalanceAreRefused()
        {
            Driver driver = Join("max", 6000);
            // The second 5000 chip on straight:17 would make 10000, past the 5000 limit per slot,
            // so only the first is staked.
            Bet(driver, "5000", "straight:17", "straight:17");
            Assert.Equal("Position maximum is 5000", Driver.TextOf("GameMeg"));
            Assert.Equal("5000", Stake(Slot("straight:17")));
            driver.Tap(Slot("black"));
            // Another 5000 on black is past the 1000 left in the shown balance, so it is refused.
            Assert.Equal("Insufficient balance", Driver.TextOf("GameMeg"));
            Assert.Null(Stake(Slot("black")));
            Assert.Equal("5000", Driver.TextOf("TotalBetValue"));
            Assert.Equal("1000.00", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void ExitLeavesToTheLobbyAndFreesTheUnconfirmedStake()
        {
            Driver driver = Join("ned");
            Bet(driver, "100", "low");
            driver.Tap("ExitButton");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 5f));
            // Leaving takes the player off the server's list for game "7".
            Assert.True(driver.WaitUntil(() => server.Players("7").Count == 0, 5f));
            // The unconfirmed 100 goes back to the preview balance.
            Assert.Equal(1000, BalanceService.Instance.AvailablePreviewBalance);
        }

        [Fact]
        public void UnconfirmedStakeIsFreedWhenItsRoundEnds()
        {
            // One chip is under the minimum, so the bet is never confirmed.
            Driver driver = Join("olu");
            Bet(driver, "1", "straight:9");
            // The stake comes off the shown balance at once.
            Assert.Equal("999.00", Driver.TextOf("ScoreText"));
            NextRound(driver);
            // When the round ends unconfirmed, the stake goes back to the balance and the slot
            // label is hidden.
            Assert.Equal("1000.00", Driver.TextOf("ScoreText"));
            Assert.Null(Stake(Slot("straight:9")));
            Assert.Equal(1000, server.Balance("olu"));
        }

        [Fact]
        public void BetTheServerRefusesKeepsTheBetsOpenWithItsMessage()
        {
            Driver driver = Join("pia");
            Bet(driver, "10", "column:3");
            // The wallet is lowered after staking 10, so the server refuses the confirm.
            server.SetBalance("pia", 5);
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMeg") == "Insufficient balance", 10f), Driver.TextOf("GameMeg"));
            // A refused confirm records nothing, and betting stays open for a retry.
            Assert.Empty(rounds.BetsOf("pia"));
            server.SetBalance("pia", 1000);
            Confirm(driver);
            Assert.Equal(new Dictionary<string, double> { ["column:3"] = 10 }, rounds.BetsOf("pia"));
        }

        [Fact]
        public void WinNotTakenWaitsForThePlayerWhoComesBack()
        {
            Driver driver = Join("quy");
            // A split of 10 on 20-23 pays 180.00 when 23 wins.
            Bet(driver, "10", "split:20-23");
            Confirm(driver);
            rounds.SetNextResult(23);
            NextRound(driver);
            driver.Tap("ExitButton");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 5f));

            // The scene is loaded straight from the lobby, and the server's pending win is
            // restored into it.
            SceneManager.LoadScene(Scene);
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WinValue") == "180.00", 15f), Driver.TextOf("WinValue"));
            Assert.Equal("Congratulations!!! You Win.", Driver.TextOf("GameMeg"));
            driver.Tap("TakeButton");
            // 1000 - 10 staked + 180 = 1170.00.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "1170.00", 10f), Driver.TextOf("ScoreText"));
            // Taking the win clears the server's pending record for the player.
            Assert.Equal(0, rounds.PendingWinOf("quy"));
        }
    }
}
