using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RalraVik.Host
{
    /// <summary>
    /// The scene of the Aviator screen: the objects its views and components look up by name or bind.
    /// Nothing in the code runs an Aviator round, so no controller sits here; AviatorExample drives the views.
    /// </summary>
    internal static class AviatorScene
    {
        public const string Name = "aviator-sc";

        public static void Build()
        {
            SceneKit.Basics();
            Transform canvas = SceneKit.Canvas();
            SceneKit.Ui("background-large", canvas, 0, 0, typeof(ArcGuiWidget));
            SceneKit.Ui("Aviator Title", canvas, -700, 470, typeof(Image), typeof(PcmAviatorTitleAnimator)).GetComponent<Image>().raycastTarget = false;

            GameObject history = SceneKit.Ui("History", canvas, 0, 470, typeof(AviTopHistoryManager));
            for (int i = 0; i < 6; i++) Text("history_" + (i + 1), history.transform, -500 + 200 * i, 0);

            GameObject countdown = SceneKit.Ui("Countdown", canvas, 0, 77);
            SceneKit.Ui("timer-bg", countdown.transform, 0, 0, typeof(ArcGuiWidget));
            SceneKit.Ui("loader-fill", countdown.transform, 0, 0, typeof(ArcGuiWidget), typeof(AviatorLoaderSlider));
            SceneKit.Label("TimerText", countdown.transform, 0, 0);
            countdown.AddComponent<AviatorTimerController>();

            GameObject flight = SceneKit.Ui("Flight", canvas, 0, 77);
            TMP_Text multiplier = Text("multiplier-info-txt", flight.transform, 0, 0);
            Image plane = SceneKit.Ui("Plane", flight.transform, 300, 55, typeof(Image), typeof(PlaneAnimator)).GetComponent<Image>();
            plane.raycastTarget = false;

            // The status text's parent is the box the cash-out popup moves and resizes.
            GameObject statusBox = SceneKit.Ui("status-box", canvas, 0, 380, typeof(Image));
            statusBox.GetComponent<Image>().raycastTarget = false;
            TMP_Text status = Text("status-txt", statusBox.transform, 0, 0);
            TMP_Text score = Text("score", SceneKit.Ui("score-box", canvas, 700, 470).transform, 0, 0);
            TMP_Text winner = Text("winner", SceneKit.Ui("winner-box", canvas, 700, 380).transform, 0, 0);

            Transform left = SceneKit.Ui("Left Betting Panel", canvas, -450, -380).transform;
            TMP_Text leftAmount = SceneKit.Label("bet-amount-txt", SceneKit.Ui("bet-amount-box", left, 0, 60, typeof(ArcGuiWidget)).transform, 0, 0);
            Button decrement = SceneKit.Button("decrement-button", left, -140, 60);
            decrement.gameObject.AddComponent<ArcButton>();
            Button increment = SceneKit.Button("increment-button", left, 140, 60);
            increment.gameObject.AddComponent<ArcButton>();
            Button leftBet = BetButton("place-bet-btn", left);
            Button leftCashOut = BetButton("cash-out-btn", left);
            leftCashOut.gameObject.SetActive(false);

            Transform right = SceneKit.Ui("Right Betting Panel", canvas, 450, -380).transform;
            TMP_Text rightAmount = SceneKit.Label("bet-amount-txt", SceneKit.Ui("bet-amount-box_1", right, 0, 60, typeof(ArcGuiWidget)).transform, 0, 0);
            Button rightBet = BetButton("place-bet-btn", right);
            Button rightCashOut = BetButton("cash-out-btn", right);
            rightCashOut.gameObject.SetActive(false);

            // The drawer's open position is the panel's authored spot at the screen's left edge; closed, it sits
            // its width further left. The tab is the panel's sibling, as the drawer looks the panel up there.
            Transform drawerRoot = SceneKit.Ui("Players Drawer", canvas, -960, 0).transform;
            GameObject panelObject = SceneKit.Ui("Aviator Top Players Panel", drawerRoot, 0, 0, typeof(Image));
            var panel = (RectTransform)panelObject.transform;
            panel.pivot = new Vector2(0f, 0.5f);
            panel.sizeDelta = new Vector2(300f, 400f);
            SceneKit.Ui("Top Title Plate", panel, 150, 180, typeof(Image));
            SceneKit.Button("Drawer Close", panel, 280, 180);
            for (int row = 1; row <= 5; row++)
            {
                GameObject rowObject = SceneKit.Ui("Top Row " + row, panel, 150, 170 - 50 * row, typeof(Image));
                for (int column = 0; column < 5; column++) SceneKit.Label("Value " + column, rowObject.transform, -120 + 60 * column, 0);
            }
            GameObject tab = SceneKit.Ui("players-tab", drawerRoot, 20, 0, typeof(Image));
            ((RectTransform)tab.transform).sizeDelta = new Vector2(40f, 80f);
            SceneKit.Label("players-tab-arrow", tab.transform, 0, 0);
            tab.AddComponent<AviatorPlayerDrawer>();

            // The view's inspector fields are set before its Awake, as a loaded scene has them.
            GameObject viewObject = SceneKit.Ui("Aviator View", canvas, 0, 0);
            viewObject.SetActive(false);
            var view = viewObject.AddComponent<AviatorReconstructedView>();
            SceneKit.SetField(view, "countdownGroup", countdown);
            SceneKit.SetField(view, "flightGroup", flight);
            SceneKit.SetField(view, "multiplierText", multiplier);
            SceneKit.SetField(view, "statusText", status);
            SceneKit.SetField(view, "planeImage", plane);
            SceneKit.SetField(view, "scoreText", score);
            SceneKit.SetField(view, "winnerText", winner);
            SceneKit.SetField(view, "placeBetButtons", new[] { leftBet, rightBet });
            SceneKit.SetField(view, "cashOutButtons", new[] { leftCashOut, rightCashOut });
            SceneKit.SetField(view, "betAmountLabels", new[] { leftAmount, rightAmount });
            viewObject.SetActive(true);
            // The stake buttons' OnClick, wired in the scene: the view has the calls but binds no listeners.
            increment.onClick.AddListener(view.IncreaseBet);
            decrement.onClick.AddListener(view.DecreaseBet);
        }

        /// <summary>A label that ArcTextMeshPro fills with its placeholder.</summary>
        private static TMP_Text Text(string name, Transform parent, float x, float y)
        {
            TMP_Text text = SceneKit.Label(name, parent, x, y);
            text.gameObject.AddComponent<ArcTextMeshPro>();
            return text;
        }

        /// <summary>A place-bet or cash-out button with its label.</summary>
        private static Button BetButton(string name, Transform panel)
        {
            Button button = SceneKit.Button(name, panel, 0, -60);
            button.gameObject.AddComponent<AviatorButton>();
            Text("btn-label", button.transform, 0, 0);
            return button;
        }
    }
}
