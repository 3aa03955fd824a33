using UnityEngine;
using UnityEngine.UI;

namespace RalraVik.Host
{
    /// <summary>The scene of Seven Up Down (game "1"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class SevenUpDownScene
    {
        public const string Name = "seven-up-down-sc";

        /// <summary>
        /// The controller is not placed here: its installer adds it to "Main" when the scene loads.
        /// The connecting popup covers the middle of the screen, so everything tapped sits above or
        /// below it.
        /// </summary>
        public static void Build()
        {
            SceneKit.Basics();
            new GameObject("Main");
            Transform canvas = SceneKit.Canvas();

            SceneKit.Label("bet-amt-txt", canvas, -700, -250);
            SceneKit.Label("winner-txt", canvas, 0, -250);
            SceneKit.Label("score-txt", canvas, 700, -250);
            SceneKit.Label("game-status-txt", canvas, 0, 480);
            SceneKit.Label("timer-txt", canvas, -850, 480);
            Image timerArt = SceneKit.Ui("timer-art", canvas, -850, 380, typeof(Image)).GetComponent<Image>();
            Image timerGlow = SceneKit.Ui("timer-glow", canvas, -850, 380, typeof(Image)).GetComponent<Image>();
            timerArt.raycastTarget = timerGlow.raycastTarget = false;

            // The history row above the hand row. The code orders each row right to left by the
            // anchors, so card i sits at the i-th anchor from the right.
            for (int i = 0; i < 10; i++)
            {
                Card("active-card-" + i, canvas, i, 400);
                Card("card-back-" + i, canvas, i, 250);
            }

            // Chips and the cancel button below the popup.
            int[] chips = { 1, 5, 50, 100, 500, 1000 };
            for (int i = 0; i < chips.Length; i++) SceneKit.Button("bet_" + chips[i], canvas, -750 + 150 * i, -160);
            Button cancel = SceneKit.Button("cancel-wager-btn", canvas, 750, -160);
            SceneKit.Label("cancel-wager-txt", cancel.transform, 0, 0);

            // The zoomed row slides up from below its home; its buttons stay clear of the take button.
            Transform zoomed = SceneKit.Ui("zoomed-bets-btn-container", canvas, 0, -330).transform;
            SceneKit.Button("down-wager-zoomed-btn", zoomed, -500, 0);
            SceneKit.Button("up-wager-zoomed-btn", zoomed, 500, 0);
            Transform wagers = SceneKit.Ui("wager-btn-container", canvas, 0, -450).transform;
            SceneKit.Button("down-wager-btn", wagers, -300, 0);
            SceneKit.Button("take-wager-btn", wagers, 0, 0);
            SceneKit.Button("up-wager-btn", wagers, 300, 0);
            SceneKit.Button("close-btn", canvas, 880, 480);

            Transform overlay = SceneKit.Ui("connection-overlay", canvas, 0, 0).transform;
            SceneKit.Ui("connection-popup", overlay, 0, 25, typeof(Image));
            SceneKit.Ui("connection-loader", overlay, -515, 25, typeof(RawImage)).GetComponent<RawImage>().raycastTarget = false;
            SceneKit.Label("connection-overlay-text", overlay, 35, 35);
        }

        private static void Card(string name, Transform canvas, int index, float y)
        {
            var rect = (RectTransform)SceneKit.Ui(name, canvas, 450 - 100 * index, y, typeof(Image)).transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.95f - 0.09f * index, 0.5f);
            rect.GetComponent<Image>().raycastTarget = false;
        }
    }
}
