/*
 * Plays Andar Bahar from its scene against an in-process GameServerHost and checks what the player
 * sees and what the server records. The tests move the server's rounds forward by hand with
 * EndPhase and fix each outcome with SetNextResult. They then read scene text, sprites, audio and
 * balances to check betting, confirmation, the timer, the deal, payout and history. Each test
 * joins through Join, which seeds the balance and waits for the betting prompt. PlayRound and
 * WinRound chain the bet, confirm, deal and result steps, and Dealt, CardId, History and Amounts
 * turn scene objects into values that can be compared.
 */
using System;
using System.Linq;
using GameServer;
using RalraVik.Host;
using RalraVik.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>Andar Bahar (game "3") played from its scene against the server stand-in, which the tests drive through its phases.</summary>
    public class AndarBaharTests : IDisposable
    {
        private const string Scene = "andar-bahar-sc";
        private const string StartPrompt = "Please Bet to Start Game. Minimum bet=5.";
        private const string Accepted = "Your Bet Has Been Accepted";
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own host
        /// and its own rounds object.
        /// </summary>
        private readonly GameServerHost server = GameServerHost.Start(0);
        private readonly AndarBaharRounds rounds;

        public AndarBaharTests()
        {
            // The game registered under key "3" is cast so tests can call EndPhase and
            // SetNextResult on it; the cast throws if another game type sits under that key.
            rounds = (AndarBaharRounds)server.Games["3"];
        }

        public void Dispose()
        {
            // Clears the player's static scene state, so the next test's Play.Start begins from
            // nothing, then shuts down this test's host.
            UnityPlayer.Reset();
            server.Dispose();
        }

        [Fact]
        public void JoinShowsBettingRoundBalanceAndTimer()
        {
            Driver driver = Join("ab-join", 750);
            Assert.Equal("750.00", Driver.TextOf("ScoreText"));
            // The timer text stays empty until the first countdown value arrives, so the test
            // waits for it before checking its shape.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("TimerText") != string.Empty, 5f));
            // One minute digit and two second digits, e.g. "0:17".
            Assert.Matches(@"^0:\d\d$", Driver.TextOf("TimerText"));
            Assert.Single(server.Players("3"));
        }

        [Fact]
        public void PickedChipGlowsAndIsTheStake()
        {
            Driver driver = Join("ab-chip");
            driver.Tap("Chip_100");
            // Only the picked chip's glow is on; the glow for the 10 chip is off once 100 is
            // chosen.
            Assert.True(Driver.Find("Chip_100_SelectionGlow").GetComponent<SpriteRenderer>().enabled);
            Assert.False(Driver.Find("Chip_10_SelectionGlow").GetComponent<SpriteRenderer>().enabled);

            driver.Tap("BetButton_2");
            // The total updates at once, while the landed marker's "Amount" text appears later, so
            // it is polled.
            Assert.Equal("100", Driver.TextOf("TotalBetText"));
            Assert.True(driver.WaitUntil(() => Amounts().SequenceEqual(new[] { "100" }), 5f));
        }

        [Fact]
        public void BetOnSpotAndHoldToRepeat()
        {
            Driver driver = Join("ab-bet");
            driver.Tap("BetButton_0");
            // With no chip tapped the stake is 10, and the shown balance drops from 1000 to 990
            // before any server confirmation.
            Assert.Equal("10", Driver.TextOf("TotalBetText"));
            Assert.Equal("990.00", Driver.TextOf("ScoreText"));

            driver.Hold("BetButton_5", 1f);
            double total = double.Parse(Driver.TextOf("TotalBetText"));
            // Holding repeats the bet, so the total depends on repeat timing; the range allows for
            // that.
            Assert.InRange(total, 30, 130);
            // The second marker holds everything but the first 10, e.g. a total of 70 leaves a
            // marker reading "60".
            Assert.True(driver.WaitUntil(() => Amounts().Length == 2 && Amounts().Contains((total - 10).ToString()), 5f));
        }

        [Fact]
        public void UndoRemovesLastSpotAndClearRemovesAll()
        {
            Driver driver = Join("ab-undo");
            driver.Tap("BetButton_0");
            driver.Tap("BetButton_3");
            driver.Tap("BetButton_3");
            Assert.Equal("30", Driver.TextOf("TotalBetText"));

            // Undo takes back the whole last spot: both 10s on BetButton_3 go, leaving 10 of the
            // 30.
            driver.Tap("CancelSpecificBet");
            Assert.Equal("10", Driver.TextOf("TotalBetText"));
            Assert.Equal("990.00", Driver.TextOf("ScoreText"));
            Assert.True(driver.WaitUntil(() => Amounts().SequenceEqual(new[] { "10" }), 5f));

            driver.Tap("BetButton_7");
            // Clearing returns every chip to the balance and brings the start prompt back.
            driver.Tap("CancelBetButton");
            Assert.Equal("0", Driver.TextOf("TotalBetText"));
            Assert.Equal("1000.00", Driver.TextOf("ScoreText"));
            Assert.Equal(StartPrompt, Driver.TextOf("GameMsg"));
            Assert.Empty(Amounts());
        }

        [Fact]
        public void BetOkPlacesTheBet()
        {
            Driver driver = Join("ab-ok");
            driver.Tap("BetButton_1");
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            // The server debits only after acceptance: 1000 − 10 = 990.
            Assert.Equal(990, server.Balance("ab-ok"));
            Assert.Equal("990.00", Driver.TextOf("ScoreText"));

            // A confirmed bet takes no more chips.
            driver.Tap("BetButton_1");
            Assert.Equal("10", Driver.TextOf("TotalBetText"));
        }

        [Fact]
        public void BetIsConfirmedByItselfNearTheDeadline()
        {
            Driver driver = Join("ab-auto");
            driver.Tap("BetButton_0");
            // The test expects the client to confirm an unconfirmed bet by itself after
            // EndPhase(16.5), without BetOk being tapped.
            rounds.EndPhase(16.5);
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            Assert.Equal(990, server.Balance("ab-auto"));
        }

        [Fact]
        public void TimerAndRingCountDownAndBetsCloseInTheLastSeconds()
        {
            Driver driver = Join("ab-timer");
            // The shared mesh is kept by reference, so the later vertex count reads the ring as it
            // is redrawn.
            Mesh ring = Driver.Find("Quad").GetComponent<MeshFilter>().sharedMesh;
            int fullRing = ring.vertexCount;
            string shown = Driver.TextOf("TimerText");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("TimerText") != shown, 3f));

            rounds.EndPhase(14);
            // After EndPhase(14) either 0:14 or 0:13 is accepted, which leaves one tick of slack.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("TimerText") == "0:13" || Driver.TextOf("TimerText") == "0:14", 5f));
            // Near 14 s the ring has between 80 and 100 vertices, fewer than the more than 100 it
            // had at the start.
            Assert.InRange(ring.vertexCount, 80, 100);
            Assert.Contains(Driver.Find("TimerTickAudio").GetComponent<AudioSource>().Played, clip => clip.name == "AB_Timer");
            Assert.True(fullRing > 100);
            Assert.Equal("Bet Time Over.", Driver.TextOf("GameMsg"));
            driver.Tap("BetButton_0");
            // Once bets close, a tap adds nothing and the available preview balance stays 1000.
            Assert.Equal("0", Driver.TextOf("TotalBetText"));
            Assert.Equal(1000, BalanceService.Instance.AvailablePreviewBalance);

            // Red from 10 s, and the dealer waits while the slot shuffle runs for the last 5.
            rounds.EndPhase(4.5);
            Assert.True(driver.WaitUntil(() => Driver.Find("Character").activeSelf, 5f));
            Assert.True(Driver.Find("SlotMotion").activeSelf);
            // A green component under 0.5 is how the test detects red text.
            Assert.True(Driver.Find("TimerText").GetComponent<TextMesh>().color.g < 0.5f);
        }

        [Fact]
        public void DealStopsOnTheMatchingCardAndShowsTheWin()
        {
            Driver driver = Join("ab-deal");
            PlayRound(driver, "BetButton_1", 17, "bahar");
            // The dealt cards are recorded before the result so they can be compared after it.
            int bahar = Dealt("BaharDealtCard"), andar = Dealt("AndarDealtCard");
            Assert.Equal("AB_Card_17", Driver.Find("MainCard").GetComponent<SpriteRenderer>().sprite.name);

            rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg").StartsWith("Congratulations!!! You Win."), 10f));
            // 10 on spot 1 pays 20.00 when Bahar wins.
            Assert.Equal("20.00", Driver.TextOf("WiningPointText"));
            // The cards dealt stay on the table through the result.
            Assert.Equal(bahar, Dealt("BaharDealtCard"));
            Assert.Equal(andar, Dealt("AndarDealtCard"));
        }

        [Fact]
        public void TakeCountsTheWinIntoTheBalance()
        {
            Driver driver = Join("ab-take");
            WinRound(driver);
            driver.Tap("TakeButton");
            // The win text passing through 19.00 shows it counts down into the balance rather than
            // jumping to 0.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WiningPointText") == "19.00", 5f), "no count-up");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == "Press PreBetOK button or Make Bet.", 10f));
            Assert.Equal("1010.00", Driver.TextOf("ScoreText"));
            Assert.Equal("0", Driver.TextOf("WiningPointText"));
            Assert.Equal(1010, server.Balance("ab-take"));
            // After Take, the server balance and the client's authoritative balance both reach
            // 1000 + 10 = 1010.
            Assert.Equal(1010, BalanceService.Instance.AuthoritativeBalance);
        }

        [Fact]
        public void PreviousBetIsOfferedAfterTakeAndPlacedAgain()
        {
            Driver driver = Join("ab-prev");
            WinRound(driver);
            driver.Tap("TakeButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == "Press PreBetOK button or Make Bet.", 10f));
            Assert.Equal("Bet Ok", Driver.TextOf("BetOkBtnTxt"));

            rounds.EndPhase();
            // After a Take, the next phase relabels Bet Ok as Prev Bet.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("BetOkBtnTxt") == "Prev Bet", 10f));
            driver.Tap("BetOkButton");
            // Prev Bet replays the last 10 stake, and the button reverts to Bet Ok so a second tap
            // confirms it.
            Assert.Equal("10", Driver.TextOf("TotalBetText"));
            Assert.Equal("Bet Ok", Driver.TextOf("BetOkBtnTxt"));
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            // 1010 after the win, minus the replayed 10.
            Assert.Equal(1000, server.Balance("ab-prev"));
        }

        [Fact]
        public void LastFiveCardsShowTheNewestOnTheRight()
        {
            // Five rounds are finished before joining, three EndPhase calls each, so the player
            // sees a full history at once.
            int[] cards = { 0, 14, 28, 42, 5, 19 };
            foreach (int card in cards.Take(5))
            {
                rounds.SetNextResult(card, "andar");
                for (int phase = 0; phase < 3; phase++) rounds.EndPhase();
            }
            Driver driver = Join("ab-history");
            Assert.Equal(new[] { 0, 14, 28, 42, 5 }, History());

            rounds.SetNextResult(cards[5], "andar");
            rounds.EndPhase();
            rounds.EndPhase();
            // After the sixth round, the oldest card 0 drops off the left and 19 joins on the
            // right.
            Assert.True(driver.WaitUntil(() => History().SequenceEqual(new[] { 14, 28, 42, 5, 19 }), 15f));
        }

        [Fact]
        public void BetPastTheBalanceIsRefusedWithItsReason()
        {
            Driver driver = Join("ab-poor", 30);
            driver.Tap("Chip_25");
            driver.Tap("BetButton_0");
            // With a balance of 30, the first 25 leaves 5, so the second 25 is refused on the
            // client and the total stays 25.
            driver.Tap("BetButton_0");
            Assert.Equal("Insufficient balance", Driver.TextOf("GameMsg"));
            Assert.Equal("25", Driver.TextOf("TotalBetText"));
            Assert.Equal("5.00", Driver.TextOf("ScoreText"));
        }

        [Fact]
        public void ExitLeavesToTheLobby()
        {
            Driver driver = Join("ab-exit");
            driver.Tap("ExitButton");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 5f));
            // Leaving also removes the player from the server's list for game "3".
            Assert.True(driver.WaitUntil(() => server.Players("3").Count == 0, 5f));
        }

        [Fact]
        public void LostRoundOffersNoTakeAndKeepsTheStakeDebited()
        {
            Driver driver = Join("ab-lose");
            // Spot 0 with a Bahar result loses.
            PlayRound(driver, "BetButton_0", 30, "bahar");
            rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == StartPrompt, 10f));
            Assert.Equal("0", Driver.TextOf("WiningPointText"));
            Assert.False(Driver.Find("TakeButtonRenderer").GetComponent<SpriteRenderer>().enabled);
            driver.Tap("TakeButton");
            // Waiting lets any Take request reach the server, so the unchanged 990 shows no credit
            // was made.
            driver.Wait(0.5f);
            Assert.Equal(990, server.Balance("ab-lose"));
            Assert.Equal("990.00", Driver.TextOf("ScoreText"));

            // The next round starts with an empty table.
            rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("TotalBetText") == "0", 10f));
            Assert.Empty(Amounts());
            Assert.Equal("Bet Ok", Driver.TextOf("BetOkBtnTxt"));
        }

        [Fact]
        public void ServerRefusalShowsItsReasonAndLetsTheBetBeConfirmedAgain()
        {
            Driver driver = Join("ab-refused");
            driver.Tap("Chip_50");
            driver.Tap("BetButton_4");
            // The server balance is lowered after the local bet, so the client allows the bet but
            // the server refuses it.
            server.SetBalance("ab-refused", 20);
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == "Insufficient balance", 10f));
            Assert.Equal(20, server.Balance("ab-refused"));
            // The refused bet stays on the table, ready to be confirmed again.
            Assert.Equal("50", Driver.TextOf("TotalBetText"));

            server.SetBalance("ab-refused", 500);
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            // 500 − 50 = 450 once the balance is enough.
            Assert.Equal(450, server.Balance("ab-refused"));
        }

        [Fact]
        public void BetsWaitUntilTheTakeCountUpEnds()
        {
            Driver driver = Join("ab-carry");
            WinRound(driver);
            rounds.EndPhase();
            // EndPhase after WinRound opens the next betting round with the win still untaken.
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == "Congratulations!!! You Win. Press Take.", 10f));

            // Take during the next betting round, then bet at once, while the win still counts in.
            driver.Tap("TakeButton");
            // This tap comes while the win is still counting in, and it is dropped: the total
            // stays 0.
            driver.Tap("BetButton_2");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == "Press PreBetOK button or Make Bet.", 10f));
            Assert.Equal("1010.00", Driver.TextOf("ScoreText"));
            Assert.Equal("0", Driver.TextOf("TotalBetText"));
            Assert.Equal(1010, BalanceService.Instance.AvailablePreviewBalance);

            driver.Tap("BetButton_2");
            Assert.Equal("10", Driver.TextOf("TotalBetText"));
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            // 1010 after Take, minus the 10 confirmed.
            Assert.Equal(1000, server.Balance("ab-carry"));
        }

        /// <summary>Joins with the balance given and waits for the betting state.</summary>
        private Driver Join(string token, double balance = 1000)
        {
            // The server balance is set before the scene starts, so the balance shown on joining
            // matches it.
            server.SetBalance(token, balance);
            Driver driver = Play.Start(Scene, server, token);
            Play.UntilSignedIn(driver);
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == StartPrompt, 15f), "no betting state");
            return driver;
        }

        /// <summary>Bets 10 on the spot, confirms, and deals the result given to the end of its deal.</summary>
        private void PlayRound(Driver driver, string spot, int card, string side)
        {
            // The result is fixed before betting, so the deal that follows uses it.
            rounds.SetNextResult(card, side);
            driver.Tap(spot);
            driver.Tap("BetOkButton");
            Assert.True(driver.WaitUntil(() => Driver.TextOf("GameMsg") == Accepted, 10f));
            rounds.EndPhase();
            string winner = side == "bahar" ? "BaharDealtCard" : "AndarDealtCard";
            // Only rank is compared, card % 13, e.g. 17 % 13 = 4. The deal counts as finished once
            // the dealer Character is hidden.
            Assert.True(driver.WaitUntil(() => Dealt(winner) % 13 == card % 13 && !Driver.Find("Character").activeSelf, 15f), "no deal");
        }

        /// <summary>Bets 10 on Bahar and wins it (20 to take).</summary>
        private void WinRound(Driver driver)
        {
            // Card 4 on Bahar with spot 1 gives the 20 to take.
            PlayRound(driver, "BetButton_1", 4, "bahar");
            rounds.EndPhase();
            Assert.True(driver.WaitUntil(() => Driver.TextOf("WiningPointText") == "20.00" && Driver.Find("TakeButtonRenderer").GetComponent<SpriteRenderer>().enabled, 10f));
        }

        /// <summary>The card shown by a dealt card object, or -1.</summary>
        private static int Dealt(string name)
        {
            GameObject card = Driver.Find(name);
            // Returns -1 for a missing or hidden card, so the waits in PlayRound keep polling.
            return card != null && card.activeSelf ? CardId(card.GetComponent<SpriteRenderer>().sprite) : -1;
        }

        private static int CardId(Sprite sprite)
        {
            string name = sprite != null ? sprite.name : string.Empty;
            int cut = name.LastIndexOf('_');
            // Reads the number after the last underscore, e.g. "AB_Card_17" gives 17; a null
            // sprite, a name with no underscore or a non-numeric suffix gives -1.
            return cut >= 0 && int.TryParse(name.Substring(cut + 1), out int id) ? id : -1;
        }

        /// <summary>The cards shown in the history slots, left to right.</summary>
        private static int[] History()
        {
            // Hidden slots are included in the search and then filtered out, and sorting by local
            // x gives left-to-right order.
            return Driver.Find("Last5Cards").GetComponentsInChildren<SpriteRenderer>(true)
                .Where(r => r.gameObject.activeSelf).OrderBy(r => r.transform.localPosition.x)
                .Select(r => CardId(r.sprite)).ToArray();
        }

        /// <summary>The amounts on the landed bet markers.</summary>
        private static string[] Amounts()
        {
            // Every text keyed "Amount" counts, one for each marker on the table.
            return Driver.Texts().Where(t => t.Key == "Amount").Select(t => t.Value).ToArray();
        }
    }
}
