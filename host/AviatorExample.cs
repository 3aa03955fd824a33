using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RalraVik.Host
{
    /// <summary>
    /// The start's "example aviator": nothing in the code runs an Aviator round, so this plays one the way a
    /// round's controller would call the views, in the aviator-sc scene, and prints what they show at each step.
    /// </summary>
    public static class AviatorExample
    {
        /// <summary>
        /// Five rows, one for each Top Row read below; each win is stake times cash-out multiplier,
        /// as 50 × 2.5 = 125, and the third row lost with both at zero.
        /// </summary>
        private const string Players =
            "{\"topPlayers\":[" +
            "{\"playerId\":\"1042\",\"amount\":50,\"winAmount\":125,\"cashoutMultiplier\":2.5}," +
            "{\"playerId\":\"2210\",\"amount\":20,\"winAmount\":36,\"cashoutMultiplier\":1.8}," +
            "{\"playerId\":\"3307\",\"amount\":100,\"winAmount\":0,\"cashoutMultiplier\":0}," +
            "{\"playerId\":\"\",\"amount\":10,\"winAmount\":15.7,\"cashoutMultiplier\":1.57}," +
            "{\"playerId\":\"5120\",\"amount\":30,\"winAmount\":42,\"cashoutMultiplier\":1.4}]}";

        public static void Run(Driver driver)
        {
            // Loading only when elsewhere keeps a running scene from being rebuilt; the wait lets
            // the load finish before the objects below are looked up.
            if (SceneManager.GetActiveScene().name != AviatorScene.Name)
            {
                SceneManager.LoadScene(AviatorScene.Name);
                driver.Wait(0.1f);
            }
            var view = Driver.Find("Aviator View").GetComponent<AviatorReconstructedView>();
            var timer = Driver.Find("Countdown").GetComponent<AviatorTimerController>();
            var plane = Driver.Find("Plane").GetComponent<PlaneAnimator>();
            var history = Driver.Find("History").GetComponent<AviTopHistoryManager>();
            var drawer = Driver.Find("players-tab").GetComponent<AviatorPlayerDrawer>();

            view.SetBalance(1000);
            Print("balance", "score");

            // The betting phase: the countdown runs while the player sets the stake.
            bool ended = false;
            // Subscribed before the countdown starts, so the flag cannot miss its finish.
            timer.CountdownFinished += () => ended = true;
            view.ShowCountdown(3f);
            timer.SetSeconds(3f);
            view.SetPlaceBetAvailable(true);
            Print("countdown", "TimerText", "status-txt");
            for (int i = 0; i < 3; i++) driver.Tap("increment-button");
            Print("stake up x3", "bet-amount-txt");
            driver.Tap("decrement-button");
            Print("stake down", "bet-amount-txt");
            while (!driver.WaitUntil(() => ended, 1f)) Print("countdown", "TimerText");
            Print("countdown ended", "TimerText");
            // 998 is 1000 less a stake of 2; the example sets the balance by hand at each step.
            view.SetBalance(998);
            view.SetPlaceBetAvailable(false);
            view.SetCashOutAvailable(true);
            Print("bet placed", "score");

            // The flight: the multiplier climbs; the player cashes out on the way; then the plane flies away.
            view.ShowFlight(1f);
            plane.BeginFreshFlight();
            Show("flight", "Countdown " + Active("Countdown") + ", plane shown " + Driver.Find("Plane").GetComponent<Image>().enabled);
            foreach (float m in new[] { 1.00f, 1.23f, 1.57f, 2.04f, 2.46f })
            {
                view.SetMultiplier(m);
                plane.SetMultiplier(m);
                Print("flight", "multiplier-info-txt");
                // The cash-out falls on the third step, 1.57; a tolerance compare keeps it apart
                // from float rounding.
                if (Math.Abs(m - 1.57f) < 0.001f)
                {
                    view.SetCashOutAvailable(false);
                    // Win 2 × 1.57 = 3.14, so the balance becomes 998 + 3.14 = 1001.14, and the
                    // same 3.14 is the winner set later.
                    view.ShowCashout(m, 2 * m);
                    view.SetBalance(998 + 2 * m);
                    driver.Wait(0.3f);
                    Print("cash-out popup", "status-txt", "score");
                }
                driver.Wait(0.5f);
            }
            view.ShowRoundOver(2.46f);
            plane.Crash();
            Print("crash", "multiplier-info-txt", "flew-away-txt");
            driver.Wait(1.2f);
            Show("crash", "plane shown " + Driver.Find("Plane").GetComponent<Image>().enabled);
            // The status line returns to the minimum-bet text once the cash-out popup is gone;
            // five seconds is the limit.
            driver.WaitUntil(() => Driver.TextOf("status-txt") == "Minimum Bet is 10", 5f);
            Print("popup gone", "status-txt");

            view.SetWinner(3.14);
            // Four results against six slots, so the print also shows the empty ones.
            history.SetHistory(new[] { "1.12x", "3.40x", "1.00x", "2.46x" });
            Show("winner and history", "winner: " + Driver.TextOf("winner") + ", history: " +
                string.Join(" ", Enumerable.Range(1, 6).Select(i => "[" + Driver.TextOf("history_" + i) + "]")));

            // The top players: the drawer fills its table from a payload; its tab slides it open and shut.
            drawer.ApplyPayload(Players);
            for (int row = 1; row <= 5; row++)
                Show("top players", string.Join(" | ", Enumerable.Range(0, 5).Select(c => Driver.Find("Top Row " + row).transform.Find("Value " + c).GetComponent<TMPro.TMP_Text>().text)));
            Show("drawer", Drawer());
            driver.Tap("players-tab");
            driver.Wait(0.5f);
            Show("drawer after tap", Drawer());
            driver.Tap("players-tab");
            driver.Wait(0.5f);
            Show("drawer after tap", Drawer());
        }

        private static string Drawer()
        {
            var panel = (RectTransform)Driver.Find("Aviator Top Players Panel").transform;
            // Whole units in the invariant culture, so the position reads the same in any locale.
            return "panel x " + panel.anchoredPosition.x.ToString("0", CultureInfo.InvariantCulture) + ", arrow " + Driver.TextOf("players-tab-arrow");
        }

        private static string Active(string name) { return Driver.Find(name).activeInHierarchy ? "shown" : "hidden"; }

        private static void Print(string step, params string[] names)
        {
            // A missing text prints empty, and newlines become slashes so each step stays on one
            // line.
            Show(step, string.Join(", ", names.Select(n => n + ": " + (Driver.TextOf(n) ?? string.Empty).Replace("\n", " / "))));
        }

        private static void Show(string step, string what) { Console.WriteLine(step.PadRight(20) + what); }
    }
}
