/*
 * Plays Bingo end to end against an in-process game server. Each test sets a wallet balance, signs
 * in at the lobby and opens the Bingo scene, then taps scene objects and reads their texts. Before
 * each Start, PlayRound tells the server's Bingo rounds which five numbers and multiplier to draw.
 * Outcomes are therefore fixed: slot 1 holds 1-15, slot 2 holds 16-30 and so on, and each drawn
 * number pays its slot's stake once, times the multiplier. Reenter reloads the lobby and then
 * Bingo, which is how the restore of a pending round is exercised.
 */
using System;
using System.Linq;
using GameServer;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Bingo from the start: the player enters from the lobby, taps the scene's objects and reads its texts.</summary>
    public class BingoTests : IDisposable
    {
        /// <summary>
        /// The message shown after a winning round, when BIG, SMALL and TAKE are open.
        /// </summary>
        private const string Win = "Choose BIG, SMALL, or TAKE.";
        /// <summary>
        /// The message shown after a losing round.
        /// </summary>
        private const string Loss = "Game over. Press Bet or Start.";
        /// <summary>
        /// The message shown once a restore finds no pending win.
        /// </summary>
        private const string Ready = "YOUR MINIMUM BET IS 5";
        private const string Scene = "bingo-sc";

        private readonly GameServerHost server = GameServerHost.Start(0);
        private readonly BingoRounds rounds;

        public BingoTests()
        {
            // The server keys its games by id, and Bingo is game "2". The cast lets tests script
            // its next draws.
            rounds = (BingoRounds)server.Games["2"];
        }

        public void Dispose()
        {
            // The player is reset before the server it talks to is disposed.
            UnityPlayer.Reset();
            server.Dispose();
        }

        /// <summary>
        /// Every refusal, result and restore in these tests is read from this one text.
        /// </summary>
        private static string Message => Driver.TextOf("MessageText");

        /// <summary>Signs in at the lobby, then opens Bingo and waits for its restore to finish.</summary>
        private Driver Enter(string token, double balance)
        {
            // The balance is set before sign-in, so the wallet the scene reads already holds it.
            server.SetBalance(token, balance);
            Driver driver = Play.Start("02_MainLobby", server, token);
            Play.UntilSignedIn(driver);
            return Reenter(driver);
        }

        /// <summary>Opens Bingo from the lobby and waits for its restore to finish.</summary>
        private static Driver Reenter(Driver driver)
        {
            // Bingo is reached from the lobby each time. Waiting until the lobby is the active
            // scene ensures the Bingo load that follows is a fresh one.
            SceneManager.LoadScene("02_MainLobby");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 5f));
            SceneManager.LoadScene(Scene);
            // Restore is done once the message is neither empty nor a "Restoring" line. The
            // assert's text names the failure.
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == Scene && !string.IsNullOrEmpty(Message) && !Message.StartsWith("Restoring"), 15f), "not restored");
            return driver;
        }

        /// <summary>Taps the slots and Start with the next draw set, and waits for the whole reveal.</summary>
        private void PlayRound(Driver driver, int[] numbers, int multiplier, params string[] taps)
        {
            // Set before any tap, so the round that the Start tap opens draws exactly these
            // numbers with this multiplier.
            rounds.SetNextRound(numbers, multiplier);
            foreach (string tap in taps) driver.Tap(tap);
            // With no taps given, Start is pressed on whatever stakes the slots already hold.
            driver.Tap("StartButton");
            // The buttons unlock a moment after the result shows, as their glows do.
            Assert.True(driver.WaitUntil(() => (Message == Win && Driver.Find("takeglow").activeSelf) || (Message == Loss && Driver.Find("startglow").activeSelf), 20f), "no result: " + Message);
        }

        [Fact]
        public void EnterShowsBalanceAndRestoresPendingWinWithItsRound()
        {
            Driver driver = Enter("amy", 500);
            Assert.Equal("500", Driver.TextOf("ScoreText"));
            Assert.Equal(Ready, Message);
            // A fresh entry still shows the recovered card numbers, but the final slots stay
            // hidden.
            Assert.NotNull(GameObject.Find("RecoveredCardNumbers"));
            Assert.False(Driver.Find("FinalSlots").activeSelf);

            // Slot 1 holds 2 and slot 6 holds 3. Draw 4 hits slot 1 and 90 hits slot 6, so the win
            // is 2 + 3 = 5 at multiplier 1, and the balance is 500 - 5 = 495.
            PlayRound(driver, new[] { 4, 70, 33, 90, 61 }, 1, "BetButton1", "BetButton1", "BetButton6", "BetButton6", "BetButton6");
            Reenter(driver);

            // Re-entering mid-win restores the pending win together with its draw, its stakes and
            // the TAKE glow.
            Assert.Equal("Previous win waiting. Press TAKE to collect, or choose BIG/SMALL.", Message);
            Assert.Equal("5", Driver.TextOf("WinnerText"));
            Assert.Equal("495", Driver.TextOf("ScoreText"));
            // The sixth final slot names the multiplier, and 1 shows as "Normal".
            Assert.Equal(new[] { "4", "70", "33", "90", "61", "Normal" }, Enumerable.Range(1, 6).Select(i => Driver.TextOf("finalNumber" + i)));
            Assert.Equal("2", Driver.TextOf("BetText1"));
            Assert.Equal("3", Driver.TextOf("BetText6"));
            Assert.NotNull(GameObject.Find("WinningCell90"));
            Assert.True(Driver.Find("takeglow").activeSelf);
        }

        [Fact]
        public void TappedSlotsShowTheirStakesAndTheBalancePreview()
        {
            Driver driver = Enter("ben", 1000);
            // Each tap adds 1 to its slot. The balance preview drops by the same amount before any
            // server call.
            driver.Tap("BetButton1");
            driver.Tap("BetButton1");
            driver.Tap("BetButton4");

            Assert.Equal("2", Driver.TextOf("BetText1"));
            Assert.Equal("1", Driver.TextOf("BetText4"));
            Assert.Equal("0", Driver.TextOf("BetText2"));
            Assert.Equal("997", Driver.TextOf("ScoreText"));
            Assert.Equal("Added bet to slot 4.", Message);
            // Only slots holding a stake show their marker.
            Assert.True(Driver.Find("BetMarker1").activeSelf);
            Assert.False(Driver.Find("BetMarker2").activeSelf);
            Assert.Equal(997, BalanceService.Instance.AvailablePreviewBalance);
        }

        [Fact]
        public void StartShowsTheFiveNumbersTheMultiplierAndTheWin()
        {
            Driver driver = Enter("cat", 1000);
            // Slot 1 holds 1-15 and slot 2 16-30: 3 pays 2, 20 and 16 pay 3 each, all doubled.
            PlayRound(driver, new[] { 3, 20, 47, 88, 16 }, 2, "BetButton1", "BetButton1", "BetButton2", "BetButton2", "BetButton2");

            Assert.Equal(Win, Message);
            // Multiplier 2 shows as "Double".
            Assert.Equal(new[] { "3", "20", "47", "88", "16", "Double" }, Enumerable.Range(1, 6).Select(i => Driver.TextOf("finalNumber" + i)));
            Assert.Equal("16", Driver.TextOf("WinnerText"));
            // The 5 staked is debited at Start. The 16 win is not in the balance until TAKE.
            Assert.Equal("995", Driver.TextOf("ScoreText"));
            Assert.Equal(995, server.Balance("cat"));
            Assert.NotNull(GameObject.Find("NumberHighlight47"));
        }

        [Fact]
        public void DoubleUpOnSmallAndBigDoublesOrLosesTheWin()
        {
            Driver driver = Enter("dan", 1000);
            // Stake 5 on slot 1. Draws 1 and 2 both hit, giving 5 + 5 = 10.
            PlayRound(driver, new[] { 1, 2, 40, 50, 60 }, 1, "BetButton1", "BetButton1", "BetButton1", "BetButton1", "BetButton1");
            Assert.Equal("10", Driver.TextOf("WinnerText"));

            // Fixes the double-up number the next BIG or SMALL choice is judged against.
            rounds.SetNextDoubleUp(10);
            // SMALL on 10 wins and doubles 10 to 20.
            driver.Tap("SmallButton");
            Assert.True(driver.WaitUntil(() => Message == "Double number: 10 | Win: 20", 10f), Message);
            rounds.SetNextDoubleUp(80);
            // BIG on 80 doubles again, to 40.
            driver.Tap("BigButton");
            Assert.True(driver.WaitUntil(() => Message == "Double number: 80 | Win: 40", 10f), Message);
            Assert.Equal("40", Driver.TextOf("WinnerText"));

            // 45 is the last small number, so big loses on it and the round ends.
            rounds.SetNextDoubleUp(45);
            driver.Tap("BigButton");
            Assert.True(driver.WaitUntil(() => Message == "Double number: 45 | Win: 0", 10f), Message);
            Assert.Equal("0", Driver.TextOf("WinnerText"));
            driver.Tap("TakeButton");
            // Once the win is lost there is nothing to take.
            Assert.Equal("Nothing to take.", Message);
            // The lost win never reaches the wallet, so only the 5 stake has left it.
            Assert.Equal(995, server.Balance("dan"));
        }

        [Fact]
        public void TakeAddsTheWinToTheBalance()
        {
            Driver driver = Enter("eve", 1000);
            // Slot 1 holds 3 with three hits (5, 6, 7), which is 9. Slot 6 holds 2 with two hits
            // (80, 81), which is 4. So 13 times 2 gives 26.
            PlayRound(driver, new[] { 5, 6, 7, 80, 81 }, 2, "BetButton1", "BetButton1", "BetButton1", "BetButton6", "BetButton6");
            Assert.Equal("26", Driver.TextOf("WinnerText"));

            driver.Tap("TakeButton");
            Assert.True(driver.WaitUntil(() => Message == "Amount added to point.", 10f), Message);
            // 1000 - 5 stake + 26 win = 1021. Taking also zeroes the win and hides the final
            // slots.
            Assert.Equal("1021", Driver.TextOf("ScoreText"));
            Assert.Equal("0", Driver.TextOf("WinnerText"));
            Assert.Equal(1021, server.Balance("eve"));
            Assert.False(Driver.Find("FinalSlots").activeSelf);
        }

        [Fact]
        public void TakeWhoseReplyLacksTheBalanceStillEndsTheRound()
        {
            Driver driver = Enter("fay", 1000);
            PlayRound(driver, new[] { 5, 6, 7, 80, 81 }, 2, "BetButton1", "BetButton1", "BetButton1", "BetButton6", "BetButton6");
            // The server's next TAKE reply leaves out the balance.
            rounds.OmitNextTakeBalance();

            driver.Tap("TakeButton");
            Assert.True(driver.WaitUntil(() => Message == "Balance response did not include a balance.", 10f), Message);
            // The message reports the missing field, yet the shown balance still reaches 1021.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("ScoreText") == "1021", 10f), Driver.TextOf("ScoreText"));
            // A new stake is accepted, so the round counts as ended.
            driver.Tap("BetButton2");
            Assert.Equal("Added bet to slot 2.", Message);
        }

        [Fact]
        public void StartAgainRepeatsTheSameStakes()
        {
            Driver driver = Enter("fay", 1000);
            PlayRound(driver, new[] { 20, 35, 50, 65, 80 }, 1, "BetButton1", "BetButton1", "BetButton1", "BetButton1", "BetButton1");
            Assert.Equal(Loss, Message);

            // No taps: Start alone repeats the last round's stakes, here 5 on slot 1 again.
            PlayRound(driver, new[] { 21, 36, 51, 66, 81 }, 1);
            Assert.Equal(Loss, Message);
            Assert.Equal("5", Driver.TextOf("BetText1"));
            Assert.Equal("21", Driver.TextOf("finalNumber1"));
            // Two losing rounds of 5 each leave 1000 - 10.
            Assert.Equal(990, server.Balance("fay"));
            Assert.Equal("990", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void ClearTakesTheStakesOffAndFreesTheBalance()
        {
            Driver driver = Enter("gus", 1000);
            driver.Tap("BetButton2");
            driver.Tap("BetButton3");
            driver.Tap("ClearButton");

            Assert.Equal("Bets cleared.", Message);
            Assert.All(Enumerable.Range(1, 6), i => Assert.Equal("0", Driver.TextOf("BetText" + i)));
            Assert.Equal("1000", Driver.TextOf("ScoreText"));
            // Clearing gives the previewed stakes back to the preview balance.
            Assert.Equal(1000, BalanceService.Instance.AvailablePreviewBalance);
        }

        [Fact]
        public void StartUnderFiveAndChoicesWithoutAWinAreRefused()
        {
            Driver driver = Enter("hal", 1000);
            // Four taps give a stake of 4, under the minimum of 5.
            for (int i = 0; i < 4; i++) driver.Tap("BetButton5");
            driver.Tap("StartButton");
            Assert.Equal("Please place at least one bet.", Message);
            driver.Tap("SmallButton");
            Assert.Equal("Nothing to double.", Message);
            driver.Tap("TakeButton");
            Assert.Equal("Nothing to take.", Message);

            // A second passes so any late server call would show. The stakes stay and the wallet
            // is untouched.
            driver.Wait(1f);
            Assert.Equal("4", Driver.TextOf("BetText5"));
            Assert.Equal(1000, server.Balance("hal"));
        }

        [Fact]
        public void ExitLeavesToTheLobbyAndFreesTheStakes()
        {
            Driver driver = Enter("ivy", 1000);
            driver.Tap("BetButton1");
            driver.Tap("ExitButton");

            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 5f));
            // Leaving returns the unplaced stake to the preview balance.
            Assert.Equal(1000, BalanceService.Instance.AvailablePreviewBalance);
        }

        [Fact]
        public void LostBetReplyIsRetriedWithTheSameRoundAndChargedOnce()
        {
            Driver driver = Enter("jim", 1000);
            // The next bet reply from the server fails with this status code.
            rounds.FailNextBetReply(502);
            // One chip on each of slots 1-5, and each draw hits one of them once, so the win is 5.
            PlayRound(driver, new[] { 1, 17, 33, 49, 65 }, 1, "BetButton1", "BetButton2", "BetButton3", "BetButton4", "BetButton5");

            Assert.Equal(Win, Message);
            Assert.Equal("1", Driver.TextOf("finalNumber1"));
            Assert.Equal("5", Driver.TextOf("WinnerText"));
            // 995 shows the retried bet was charged only once.
            Assert.Equal(995, server.Balance("jim"));
            Assert.Equal("995", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void StakesPastTheBalanceAreRefusedOnTapAndByTheServer()
        {
            Driver driver = Enter("kim", 6);
            // Seven taps on a balance of 6: the seventh is refused on the tap itself.
            for (int i = 0; i < 7; i++) driver.Tap("BetButton1");
            Assert.Equal("6", Driver.TextOf("BetText1"));
            Assert.Equal("Insufficient balance", Message);

            // Spent elsewhere since the wallet was read: the server refuses, and the stake is freed.
            server.SetBalance("kim", 3);
            driver.Tap("StartButton");
            Assert.True(driver.WaitUntil(() => Message == "Bet failed: Insufficient balance", 10f), Message);
            // The refused stake is freed, and the preview returns to the 6 last read.
            Assert.Equal(6, BalanceService.Instance.AvailablePreviewBalance);

            server.SetBalance("kim", 6);
            // No taps: Start repeats the stake of 6, which loses and empties the wallet.
            PlayRound(driver, new[] { 20, 35, 50, 65, 80 }, 1);
            Assert.Equal(0, server.Balance("kim"));
        }

        [Fact]
        public void FirstTapAfterARestoredRoundStartsNewStakes()
        {
            Driver driver = Enter("lou", 1000);
            PlayRound(driver, new[] { 20, 35, 50, 65, 80 }, 1, "BetButton1", "BetButton1", "BetButton1", "BetButton1", "BetButton1");
            // The round lost with no pending win, so re-entry shows Ready while still displaying
            // the old stakes and draw.
            Reenter(driver);
            Assert.Equal(Ready, Message);
            Assert.Equal("5", Driver.TextOf("BetText1"));
            Assert.Equal("20", Driver.TextOf("finalNumber1"));

            // The first tap replaces the restored stakes instead of adding to them, so slot 1
            // drops to 0 and 995 - 1 = 994.
            driver.Tap("BetButton2");
            Assert.Equal("0", Driver.TextOf("BetText1"));
            Assert.Equal("1", Driver.TextOf("BetText2"));
            Assert.Equal("994", Driver.TextOf("ScoreText"));
        }
    }
}
