/*
 * Drives the Aviator screen's views in the aviator-sc scene directly, calling the same methods a
 * round's controller would and reading the scene's texts, images and positions back. xUnit builds
 * a fresh instance for each test. The field initializers therefore start the scene anew every
 * time, and Dispose resets the player afterwards. The helpers only read scene objects by name and
 * do not change them.
 */
using System;
using RalraVik.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>The Aviator screen's views in the aviator-sc scene, called as a round's controller would call them.</summary>
    public class AviatorViewTests : IDisposable
    {
        /// <summary>
        /// The status text at rest. The cash-out test also expects the popup to hand back to this
        /// text, not to the status set while the popup was showing.
        /// </summary>
        private const string MinimumBet = "Minimum Bet is 10";

        private readonly Driver driver = Play.Start("aviator-sc");
        /// <summary>
        /// Field initializers run in textual order, so the scene is already started by the line
        /// above when this lookup runs.
        /// </summary>
        private readonly AviatorReconstructedView view = Driver.Find("Aviator View").GetComponent<AviatorReconstructedView>();

        /// <summary>
        /// Runs after every test, so the next test's field initializers start from a reset player.
        /// </summary>
        public void Dispose() { UnityPlayer.Reset(); }

        /// <summary>
        /// Unity's activeInHierarchy is true only when the object and all of its parents are
        /// active.
        /// </summary>
        private static bool Shown(string name) { return Driver.Find(name).activeInHierarchy; }

        /// <summary>
        /// In these tests the drawer sits at -308 when shut and at 0 when fully open.
        /// </summary>
        private static float PanelX { get { return ((RectTransform)Driver.Find("Aviator Top Players Panel").transform).anchoredPosition.x; } }

        /// <summary>
        /// Rows are "Top Row 1" to "Top Row 5". Columns run rank, player, amount, win and
        /// multiplier, from 0 to 4, as the drawer test reads them.
        /// </summary>
        private static string Cell(int row, int column)
        {
            return Driver.Find("Top Row " + row).transform.Find("Value " + column).GetComponent<TMP_Text>().text;
        }

        [Fact]
        public void TitleAnimatesFromItsSheet()
        {
            Image title = Driver.Find("Aviator Title").GetComponent<Image>();
            Assert.Equal("AviatorTitle_0", title.sprite.name);
            driver.Wait(0.5f);
            // Only a change of frame within half a second is checked, not which frame is showing.
            Assert.NotEqual("AviatorTitle_0", title.sprite.name);
        }

        [Fact]
        public void CountdownShowsItsSecondsAndEnds()
        {
            var timer = Driver.Find("Countdown").GetComponent<AviatorTimerController>();
            int finished = 0;
            // Counts raises of the event, so the test can check that it fires exactly once.
            timer.CountdownFinished += () => finished++;
            Assert.False(Shown("Countdown"));

            view.ShowCountdown(3f);
            timer.SetSeconds(3f);
            Assert.True(Shown("Countdown"));
            Assert.True(Shown("Countdown Playfield Shade"));
            // Seconds show as two zero-padded digits, so 3 reads "03".
            Assert.Equal("03", Driver.TextOf("TimerText"));
            driver.Wait(1.1f);
            Assert.Equal("02", Driver.TextOf("TimerText"));
            Assert.True(driver.WaitUntil(() => finished > 0, 10f));
            Assert.Equal("00", Driver.TextOf("TimerText"));
            driver.Wait(0.5f);
            // Half a second after the first raise the count is still 1, so reaching zero does not
            // raise the event again.
            Assert.Equal(1, finished);

            // Moving to flight hides both the countdown and its playfield shade.
            view.ShowFlight(1f);
            Assert.False(Shown("Countdown"));
            Assert.False(Shown("Countdown Playfield Shade"));
            Assert.True(Shown("Flight"));
        }

        [Fact]
        public void ServerSecondsResyncOnlyPastAOneAndAQuarterSecondDrift()
        {
            var timer = Driver.Find("Countdown").GetComponent<AviatorTimerController>();
            view.ShowCountdown(10f);
            timer.SyncAuthoritativeSeconds(10f);
            Assert.Equal("10", Driver.TextOf("TimerText"));
            // 10 to 9 is a 1 s gap, under the drift the test name allows, so the shown seconds
            // stay at "10".
            timer.SyncAuthoritativeSeconds(9f);
            Assert.Equal("10", Driver.TextOf("TimerText"));
            // 10 to 4 is a 6 s gap, so the shown seconds jump to the server's value.
            timer.SyncAuthoritativeSeconds(4f);
            Assert.Equal("04", Driver.TextOf("TimerText"));
        }

        [Fact]
        public void MultiplierShowsTwoDecimalsAndTheCrashShowsItFlewAway()
        {
            var plane = Driver.Find("Plane").GetComponent<PlaneAnimator>();
            view.ShowFlight(1f);
            plane.BeginFreshFlight();
            view.SetMultiplier(1.234f);
            // Shown with two decimals: 1.234 becomes "1.23x".
            Assert.Equal("1.23x", Driver.TextOf("multiplier-info-txt"));
            // A value under 1 is shown as "1.00x".
            view.SetMultiplier(0.5f);
            Assert.Equal("1.00x", Driver.TextOf("multiplier-info-txt"));
            Assert.False(Shown("flew-away-txt"));

            // A crash right after take-off waits until the plane has been seen, then it flies off and hides.
            view.ShowRoundOver(2.46f);
            plane.Crash();
            Assert.Equal("2.46x", Driver.TextOf("multiplier-info-txt"));
            Assert.True(Shown("flew-away-txt"));
            Assert.Equal("FLEW AWAY!", Driver.TextOf("flew-away-txt"));
            driver.Wait(0.3f);
            Assert.True(plane.IsPresentingFlight);
            Assert.True(driver.WaitUntil(() => !Driver.Find("Plane").GetComponent<Image>().enabled, 10f));

            view.ShowCountdown(5f);
            Assert.False(Shown("flew-away-txt"));
            // The next countdown hides the crash text and turns the multiplier text white again.
            Assert.Equal(Color.white, Driver.Find("multiplier-info-txt").GetComponent<TMP_Text>().color);
        }

        [Fact]
        public void CashOutPopupShowsTheMultiplierAndTheWinThenGoes()
        {
            var box = (RectTransform)Driver.Find("status-box").transform;
            // The box's resting position, checked again once the popup has gone.
            Vector2 home = box.anchoredPosition;
            Assert.Equal(MinimumBet, Driver.TextOf("status-txt"));

            view.ShowCashout(1.57, 15.7);
            // A status set while the popup shows does not replace the popup text.
            view.SetStatus("Place your bet");
            driver.Wait(0.5f);
            string popup = Driver.TextOf("status-txt");
            Assert.Contains("You have exited at 1.57x", popup);
            // The win shows with two decimals: 15.7 becomes "15.70".
            Assert.Contains("You Win 15.70", popup);
            Assert.NotEqual(home, box.anchoredPosition);

            // The popup ends on its own and the text returns to the minimum-bet line, not to
            // "Place your bet".
            Assert.True(driver.WaitUntil(() => Driver.TextOf("status-txt") == MinimumBet, 10f));
            Assert.Equal(home, box.anchoredPosition);
            Assert.Equal(Vector3.one, box.localScale);
        }

        [Fact]
        public void StakeStepsUpAndDownAndNotBelowZero()
        {
            Assert.Equal("0.00", Driver.TextOf("bet-amount-txt"));
            // Each tap steps the stake by 1.00, so two taps give "2.00".
            driver.Tap("increment-button");
            driver.Tap("increment-button");
            Assert.Equal("2.00", Driver.TextOf("bet-amount-txt"));
            // The right betting panel's first text mirrors the stake.
            Assert.Equal("2.00", Driver.Find("Right Betting Panel").GetComponentInChildren<TMP_Text>().text);
            driver.Tap("decrement-button");
            Assert.Equal("1.00", Driver.TextOf("bet-amount-txt"));
            driver.Tap("decrement-button");
            // Three decrements from 2.00 stop at 0.00 instead of going to -1.00.
            driver.Tap("decrement-button");
            Assert.Equal("0.00", Driver.TextOf("bet-amount-txt"));
        }

        [Fact]
        public void DrawerFillsFiveRowsFromAPayloadAndItsTabSlidesItOpenAndShut()
        {
            // The payload holds six players, but only five rows are filled. The fourth entry has
            // an empty id, and several entries leave out their win and multiplier.
            Driver.Find("players-tab").GetComponent<AviatorPlayerDrawer>().ApplyPayload(
                "{\"topPlayers\":[{\"playerId\":\"1042\",\"amount\":50,\"winAmount\":125,\"cashoutMultiplier\":2.5}," +
                "{\"playerId\":\"2\",\"amount\":1},{\"playerId\":\"3\",\"amount\":1},{\"playerId\":\"\",\"amount\":10,\"winAmount\":0}," +
                "{\"playerId\":\"5\",\"amount\":1},{\"playerId\":\"6\",\"amount\":1}]}");
            Assert.Equal(new[] { "1", "1042", "50.00", "125.00", "2.50x" }, new[] { Cell(1, 0), Cell(1, 1), Cell(1, 2), Cell(1, 3), Cell(1, 4) });
            // An empty id shows as "Player", and a missing cashout multiplier shows as "-". Ranks
            // come from the row position.
            Assert.Equal(new[] { "4", "Player", "10.00", "0.00", "-" }, new[] { Cell(4, 0), Cell(4, 1), Cell(4, 2), Cell(4, 3), Cell(4, 4) });
            // The fifth row shows id "5". The sixth entry has no row.
            Assert.Equal("5", Cell(5, 1));

            Assert.Equal(-308f, PanelX);
            // The arrow shows "›" while the drawer is shut and "‹" while it is open.
            Assert.Equal("›", Driver.TextOf("players-tab-arrow"));
            driver.Tap("players-tab");
            Assert.True(driver.WaitUntil(() => PanelX == 0f, 10f));
            Assert.Equal("‹", Driver.TextOf("players-tab-arrow"));
            driver.Tap("players-tab");
            Assert.True(driver.WaitUntil(() => PanelX == -308f, 10f));
            Assert.Equal("›", Driver.TextOf("players-tab-arrow"));
        }

        [Fact]
        public void PlayersListFillsTheTableWhenTopPlayersIsEmptyAndBlanksTheRest()
        {
            var drawer = Driver.Find("players-tab").GetComponent<AviatorPlayerDrawer>();
            drawer.ApplyPayload("{\"topPlayers\":[{\"playerId\":\"1\"},{\"playerId\":\"2\"},{\"playerId\":\"3\"}]}");
            // With an empty topPlayers list, the players list fills the table. Rows left over from
            // the three-row payload are blanked, rank included.
            drawer.ApplyPayload("{\"topPlayers\":[],\"players\":[{\"playerId\":\"77\",\"amount\":5}]}");
            Assert.Equal("77", Cell(1, 1));
            Assert.Equal(string.Empty, Cell(2, 1));
            Assert.Equal(string.Empty, Cell(3, 0));
            // A payload that does not parse leaves the table as it was.
            drawer.ApplyPayload("not json");
            Assert.Equal("77", Cell(1, 1));
        }

        [Fact]
        public void DrawerShutMidSlideStillOpensFullyNextTime()
        {
            // The second click lands while the drawer slides open (the tab slides from under a pointer, so it is called).
            driver.Tap("players-tab");
            // One tap starts the slide, and the panel is read while it sits strictly between shut
            // and open.
            Assert.True(PanelX > -308f && PanelX < 0f);
            Driver.Find("players-tab").GetComponent<AviatorPlayerDrawer>().ToggleDrawer();
            Assert.True(driver.WaitUntil(() => PanelX == -308f, 10f));
            driver.Tap("players-tab");
            driver.Wait(1f);
            // After a shut that lands mid-slide, the next open still reaches 0 within a second.
            Assert.Equal(0f, PanelX);
        }

        [Fact]
        public void HistoryShowsTheNewestValuesRightAlignedAndClearsStaleSlots()
        {
            var history = Driver.Find("History").GetComponent<AviTopHistoryManager>();
            // Eight values for six slots: the newest six fill history_1 to history_6, so "3" lands
            // in history_1 and "8" in history_6.
            history.SetHistory(new[] { "1", "2", "3", "4", "5", "6", "7", "8" });
            Assert.Equal("3", Driver.TextOf("history_1"));
            Assert.Equal("8", Driver.TextOf("history_6"));
            // A single value goes to the rightmost slot, and the slots it no longer reaches are
            // emptied.
            history.SetHistory(new[] { "9.99x" });
            Assert.Equal(string.Empty, Driver.TextOf("history_5"));
            Assert.Equal("9.99x", Driver.TextOf("history_6"));
        }
    }
}
