/*
 * Plays Seven Up Down (game "1") end to end by driving a client scene against an in-process game
 * server and checking both the client's texts and buttons and the server's balances. Each test
 * calls Join, which sets the account balance, starts the scene, waits for the first state and then
 * uses NewBettingRound to push the server through intermission into a fresh betting phase. The
 * tests then ask the server for chosen cards with SetNextCards and move it one phase at a time
 * with EndPhase, waiting on the client after each step. Dispose resets the Unity player and
 * disposes the server after every test.
 */
using System;
using System.Globalization;
using GameServer;
using RalraVik.Games.SevenUpDownCards;
using RalraVik.Host;
using RalraVik.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Seven Up Down (game "1") played from the start against the server stand-in, which the tests drive through its phases.</summary>
    public class SevenUpDownTests : IDisposable
    {
        private const string Scene = "seven-up-down-sc";
        /// <summary>
        /// Prompts are compared exactly against game-status-txt, so any change to the client's
        /// wording fails these tests.
        /// </summary>
        private const string BettingPrompt = "Please Bet to Start Game. Minimum Bet = 5 and Maximum Bet = 1000";
        private const string PendingWinPrompt = "Please take your winning amount.";
        private const string LossPrompt = "You lost Try again - Please wait... Round is in progress";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server, and
        /// Dispose tears it down.
        /// </summary>
        private readonly GameServerHost server = GameServerHost.Start(0);

        /// <summary>
        /// The cast throws if game "1" is not registered as SevenUpDownRounds.
        /// </summary>
        private SevenUpDownRounds Rounds => (SevenUpDownRounds)server.Games["1"];

        public void Dispose()
        {
            // The player is reset before the server goes, so the next test starts without the
            // scenes and objects this one loaded.
            UnityPlayer.Reset();
            server.Dispose();
        }

        [Fact]
        public void JoiningFromTheLobbyHidesTheConnectingOverlayOnceTheFirstStateComes()
        {
            // This test alone reaches the game the way the lobby does: it signs in at the login
            // scene, then loads the game scene by hand.
            Driver driver = Play.Start("01_Login", server, "jo");
            Play.UntilSignedIn(driver);
            SceneManager.LoadScene(Scene);
            // A single step lets the scene start. No state has come yet, so the overlay still
            // reads as connecting.
            driver.Step();
            Assert.True(Driver.Find("connection-overlay").activeSelf);
            Assert.Equal("Connecting... please wait.", Driver.TextOf("connection-overlay-text"));

            // Joined is true once the overlay is hidden or shows the intermission countdown; 20 s
            // allows for the first connect.
            Assert.True(driver.WaitUntil(Joined, 20f), "still connecting");
            Assert.Single(server.Players("1"));
            Assert.NotEqual("Connecting...", Driver.TextOf("game-status-txt"));
            // No balance was set for "jo", so this figure is whatever the server starts an account
            // with, shown with two decimals.
            Assert.Equal("1000.00", Driver.TextOf("score-txt"));
        }

        [Fact]
        public void ChipsShowTheWagerAndTheBalancePreview()
        {
            Driver driver = Join("chip");
            driver.Tap("bet_50");
            driver.Tap("bet_5");
            // Chips add up: 50 + 5 = 55. The score is a preview of 1000 − 55 = 945.00, before
            // anything is sent.
            Assert.Equal("55", Driver.TextOf("bet-amt-txt"));
            Assert.Equal("945.00", Driver.TextOf("score-txt"));
            Assert.Equal("Choose 7 Up, Take or 7 Down", Driver.TextOf("game-status-txt"));
        }

        [Fact]
        public void CancelClearsTheWager()
        {
            Driver driver = Join("cato");
            driver.Tap("bet_100");
            driver.Tap("cancel-wager-btn");
            Assert.Equal("0", Driver.TextOf("bet-amt-txt"));
            Assert.Equal("1000.00", Driver.TextOf("score-txt"));
            Assert.Equal(BettingPrompt, Driver.TextOf("game-status-txt"));
            // With no wager left, the cancel button is hidden again.
            Assert.False(Driver.Find("cancel-wager-btn").activeSelf);
        }

        [Theory]
        [InlineData("up-wager-zoomed-btn", "Your Bet on '7Up' has been accepted.")]
        [InlineData("down-wager-zoomed-btn", "Your Bet on '7Down' has been accepted.")]
        [InlineData("take-wager-btn", "Your Bet has been accepted.")]
        public void EachBetIsAccepted(string button, string accepted)
        {
            Driver driver = Join("bea");
            Bet(driver, "bet_100", button, accepted);
            Assert.Equal("100", Driver.TextOf("bet-amt-txt"));
            Assert.Equal("900.00", Driver.TextOf("score-txt"));
            // The server has already taken the stake once the bet is accepted: 1000 − 100 = 900.
            Assert.Equal(900, server.Balance("bea"));
        }

        [Fact]
        public void ARoundShowsTheCardsTheTimerAndTheStatus()
        {
            Driver driver = Join("rita");
            // The sprites must be configured before any card is drawn, so that sprite identity
            // shows which face a slot holds.
            Sprite[] faces = ConfigureCards(out Sprite back);
            // The timer is parsed as a whole number of seconds; right after betting opens it must
            // read between 4 and 20.
            Assert.InRange(Timer(), 4, 20);
            Bet(driver, "bet_50", "up-wager-zoomed-btn", "Your Bet on '7Up' has been accepted.");

            // The nine of hearts: 7 Up wins, and the card shows in the hand and the history.
            Rounds.SetNextCards(9);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Card("card-back-0") == faces[21] && Driver.TextOf("game-status-txt") == PendingWinPrompt, 15f));
            Assert.Equal(faces[21], Card("active-card-0"));
            // A 50 stake on 7 Up shows a pending win of 100.
            Assert.Equal("100", Driver.TextOf("winner-txt"));
            Assert.InRange(Timer(), 4, 15);

            // The win left pending is paid when the drawing ends; the intermission counts down.
            Rounds.EndPhase();
            // The second EndPhase ends the drawing, which pays the pending win: 1000 − 50 + 100 =
            // 1050.00.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == "FOR AMUSEMENT ONLY NO CASH VALUE" && Driver.TextOf("score-txt") == "1050.00", 15f));
            Assert.StartsWith("Next round starts in 00:0", Driver.TextOf("connection-overlay-text"));

            Rounds.EndPhase();
            // The third EndPhase opens betting. The hand's card back returns, while active-card-0
            // still holds the last card as history.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == BettingPrompt && Card("card-back-0") == back, 15f));
            Assert.False(Driver.Find("connection-overlay").activeSelf);
            Assert.Equal(faces[21], Card("active-card-0"));
        }

        [Fact]
        public void GamblingAWinShowsTheCardAndTheNewAmount()
        {
            Driver driver = Join("gus");
            Sprite[] faces = ConfigureCards(out _);
            Bet(driver, "bet_50", "up-wager-zoomed-btn", "Your Bet on '7Up' has been accepted.");
            // Three cards are queued: 9 for the hand, then 10 and 12 for the two gambles.
            Rounds.SetNextCards(9, 10, 12);
            Rounds.EndPhase();
            // The up button becoming interactable means the win may now be gambled.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("winner-txt") == "100" && Interactable("up-wager-zoomed-btn"), 15f));

            // Up on the ten doubles the win; down on the queen loses it.
            driver.Tap("up-wager-zoomed-btn");
            // Up on 10 after 9 wins and doubles 100 to 200; the new card goes to the second slot.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("winner-txt") == "200" && Card("card-back-1") == faces[22] && Interactable("down-wager-zoomed-btn"), 15f));
            Assert.Equal(PendingWinPrompt, Driver.TextOf("game-status-txt"));
            driver.Tap("down-wager-zoomed-btn");
            // Down on 12 after 10 loses. The win drops to 0 and only the original stake leaves the
            // account: 1000 − 50 = 950.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == LossPrompt && Card("card-back-2") == faces[24], 15f));
            Assert.Equal("0", Driver.TextOf("winner-txt"));
            Assert.False(Interactable("take-wager-btn"));
            Assert.Equal(950, server.Balance("gus"));
        }

        [Fact]
        public void TakingAWinRaisesTheBalance()
        {
            Driver driver = Join("tina");
            Bet(driver, "bet_50", "down-wager-zoomed-btn", "Your Bet on '7Down' has been accepted.");
            // A 3 is below seven, so the 7 Down bet wins.
            Rounds.SetNextCards(3);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("winner-txt") == "100" && Interactable("take-wager-btn"), 15f));
            // While the win is pending, the score shows only the stake taken off: 1000 − 50.
            Assert.Equal("950.00", Driver.TextOf("score-txt"));

            driver.Tap("take-wager-btn");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == "Amount added to balance", 15f));
            Assert.Equal("1050.00", Driver.TextOf("score-txt"));
            Assert.Equal("0", Driver.TextOf("winner-txt"));
            Assert.Equal(1050, server.Balance("tina"));
            // Taking the win updates the server, the score text and the client's global balance
            // alike: 950 + 100 = 1050.
            Assert.Equal(1050, RalraVikGlobals.Balance);
        }

        [Fact]
        public void TheAcceptedBetsBalanceReadsTheSameInACommaCulture()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // The default thread culture is set as well as the current one, so threads started
            // later also format with commas.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Driver driver = Join("komma", 1000.5);
                Bet(driver, "bet_50", "up-wager-zoomed-btn", "Your Bet on '7Up' has been accepted.");
                // With 1000.5 − 50, the score reads 950.50 with a point, not a comma, even under
                // de-DE.
                Assert.Equal("950.50", Driver.TextOf("score-txt"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
                // Setting it to null drops the process-wide default again, so later tests use the
                // system culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void AChipPastTheBalanceIsRefused()
        {
            Driver driver = Join("pat", 60);
            driver.Tap("bet_50");
            // With 60, a second 50 chip would go past the 10 left in the preview, so bet_50 turns
            // non-interactable.
            Assert.False(Interactable("bet_50"));
            driver.Tap("bet_50");
            Assert.Equal("50", Driver.TextOf("bet-amt-txt"));
            Assert.Equal("10.00", Driver.TextOf("score-txt"));
            // A 5 chip still fits in the 10 left, giving 55.
            driver.Tap("bet_5");
            Assert.Equal("55", Driver.TextOf("bet-amt-txt"));
        }

        [Fact]
        public void TheCloseButtonLeavesForTheLobby()
        {
            Driver driver = Join("cleo");
            driver.Tap("close-btn");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby" && server.Players("1").Count == 0, 10f));
            // Leaving clears the session's current game, and the server drops the player from game
            // "1".
            Assert.Equal(string.Empty, RalraVikSocketSession.Instance.CurrentGameId);
        }

        [Fact]
        public void ABetTheServerRefusesFreesTheWagerAndTheButtons()
        {
            Driver driver = Join("rex", 100);
            driver.Tap("bet_100");
            // The account was spent elsewhere since the wallet last refreshed.
            server.SetBalance("rex", 20);
            driver.Tap("up-wager-zoomed-btn");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == "Insufficient balance", 15f));
            Assert.True(Interactable("up-wager-zoomed-btn"));
            // After the refusal, the wager is freed and the preview shows the 100 the client knew
            // of. The server keeps its 20 untouched.
            Assert.Equal(100, BalanceService.Instance.AvailablePreviewBalance);
            Assert.Equal(20, server.Balance("rex"));
        }

        [Fact]
        public void ALostHandOffersNothingToTake()
        {
            Driver driver = Join("lou");
            Bet(driver, "bet_50", "up-wager-zoomed-btn", "Your Bet on '7Up' has been accepted.");
            // A seven is neither up nor down.
            Rounds.SetNextCards(7);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == LossPrompt, 15f));
            Assert.Equal("0", Driver.TextOf("winner-txt"));
            // After a loss, no take or gamble button can be pressed, zoomed or not.
            Assert.False(Interactable("take-wager-btn") || Interactable("up-wager-btn") || Interactable("up-wager-zoomed-btn"));
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == "FOR AMUSEMENT ONLY NO CASH VALUE", 15f));
            // Only the stake is lost: 1000 − 50.
            Assert.Equal(950, server.Balance("lou"));
        }

        [Fact]
        public void TheCombinationWinsOnASeven()
        {
            Driver driver = Join("cora");
            // A Take bet is the combination bet, which wins on a seven that loses both 7 Up and 7
            // Down.
            Bet(driver, "bet_50", "take-wager-btn", "Your Bet has been accepted.");
            Rounds.SetNextCards(7);
            Rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("winner-txt") == "100" && Driver.TextOf("game-status-txt") == PendingWinPrompt, 15f));
        }

        /// <summary>Starts in the game with the balance, then waits for the first state and a fresh betting phase.</summary>
        private Driver Join(string token, double balance = 1000)
        {
            // The balance must be set before the scene starts, so the first state the client
            // receives already carries it.
            server.SetBalance(token, balance);
            Driver driver = Play.Start(Scene, server, token);
            Assert.True(driver.WaitUntil(Joined, 20f), "still connecting");
            NewBettingRound(driver);
            return driver;
        }

        /// <summary>Ends the server's phases into an intermission, then starts betting, and waits until the client lets chips be picked.</summary>
        private void NewBettingRound(Driver driver)
        {
            while (Rounds.Phase != "intermission") Rounds.EndPhase();
            // The loop above ends phases until the server reaches intermission, ending none if it
            // is already there. The client must show the countdown before the next phase ends.
            Assert.True(driver.WaitUntil(() => Driver.Find("connection-overlay").activeSelf && Driver.TextOf("connection-overlay-text").StartsWith("Next round", StringComparison.Ordinal), 15f));
            // This one EndPhase moves from intermission to betting.
            Rounds.EndPhase();
            // Betting is open for the client once the overlay is hidden and even the smallest chip
            // can be tapped.
            Assert.True(driver.WaitUntil(() => !Driver.Find("connection-overlay").activeSelf && Interactable("bet_5"), 15f), "no betting");
        }

        private static void Bet(Driver driver, string chip, string button, string accepted)
        {
            driver.Tap(chip);
            driver.Tap(button);
            // The chip and the bet button are tapped back to back; only the exact accepted text
            // ends the wait.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("game-status-txt") == accepted, 15f), "bet not accepted");
        }

        /// <summary>The first state has come: the connecting overlay is gone, or shows the intermission instead.</summary>
        private static bool Joined()
        {
            return !Driver.Find("connection-overlay").activeSelf || Driver.TextOf("connection-overlay-text").StartsWith("Next round", StringComparison.Ordinal);
        }

        /// <summary>Hands the controller blank card sprites, as the scene's art would, so a shown card can be told apart.</summary>
        private static Sprite[] ConfigureCards(out Sprite back)
        {
            var faces = new Sprite[52];
            // Every call to Blank makes a new sprite, so every face and the back are distinct
            // objects that the asserts can tell apart.
            for (int i = 0; i < faces.Length; i++) faces[i] = Blank();
            back = Blank();
            // The controller takes the back, another blank sprite and the 52 faces; every
            // remaining asset is passed as null.
            UnityEngine.Object.FindFirstObjectByType<SudCardGameController>().ConfigureVisualAssets(back, Blank(), faces,
                null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            return faces;
        }

        private static Sprite Blank() { return Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)); }
        private static Sprite Card(string name) { return Driver.Find(name).GetComponent<Image>().sprite; }
        /// <summary>
        /// A button that is hidden anywhere up its hierarchy counts as not interactable, even when
        /// its Button is enabled.
        /// </summary>
        private static bool Interactable(string name) { GameObject go = Driver.Find(name); return go.activeInHierarchy && go.GetComponent<Button>().interactable; }
        /// <summary>
        /// The timer text is parsed with the current culture and must be plain digits, or int.Parse
        /// throws.
        /// </summary>
        private static int Timer() { return int.Parse(Driver.TextOf("timer-txt")); }
    }
}
