using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of Triple Fun (game "6"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class TripleFunScene
    {
        public const string Name = "triple-fun-sc";

        private const float Cell = 0.45f;
        private const float BoardTop = 2.4f;

        public static void Build()
        {
            SceneKit.Basics();

            // The wheel set: three wheels, the centre logos and the arrow. Its zoom clips only need names here.
            GameObject wheels = SceneKit.World("Weels", 0, 1.2f, null, typeof(Animation));
            AddClips(wheels, "WeelSetZoomAnimation", "WeelSetZoomOutAnimation");
            for (int i = 1; i <= 3; i++) SceneKit.World("Wheel-" + i, 0, 1.2f, wheels.transform, typeof(SpriteRenderer));
            SceneKit.World("WinGlow", 0, 1.2f, wheels.transform);
            SceneKit.World("LogoOnWeelStop", 0, 1.2f, wheels.transform, typeof(Animator));
            SceneKit.World("Logo1", 0, 1.2f, wheels.transform);
            SceneKit.World("LogoAnimated", 0, 1.2f, wheels.transform, typeof(Animator));
            SceneKit.World("WeelArrow", 0, 2.6f, null, typeof(SpriteRenderer));

            // The controller moves these to its own local positions every frame, so they sit under a
            // root scaled to bring those positions onto the screen.
            GameObject side = SceneKit.World("SideControls", 0, 0);
            side.transform.localScale = Vector3.one * 0.37f;
            Tappable("CancelBetButton", 0, 0, 1.2f, 1.2f, side.transform);
            Tappable("CancelSpecificBetButton", 0, 0, 1.2f, 1.2f, side.transform);
            GameObject timer = SceneKit.World("TimerBg", 0, 0, side.transform, typeof(SpriteRenderer));
            timer.GetComponent<SpriteRenderer>().sprite = Placeholder();
            Text("TimerText", 0, 0, timer.transform);

            SingleBoard();
            GridBoard("DoubleBetChart", "DoubleBoard_", "DoubleBoardBet_", "DoubleBoardText_", "DoubleBetSet", -7.3f, -2.75f);
            GameObject triple = GridBoard("TripleBetChart", "TripleBoard_", "TripleBoardBet_", "TripleBoardText_", "TripleBetSet", 3.25f, 2.75f);
            for (int h = 0; h <= 9; h++)
            {
                // A tab's first sprite below it is its "selected" image.
                GameObject tab = SceneKit.World("TripleBoardHundred_" + h, 3.25f + h * Cell, BoardTop + 0.55f, triple.transform, typeof(BoxCollider));
                tab.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.2f);
                SceneKit.World("Selected", tab.transform.position.x, tab.transform.position.y, tab.transform, typeof(SpriteRenderer));
            }

            int[] chips = { 1, 5, 10, 50, 100, 500, 1000, 5000 };
            GameObject coins = SceneKit.World("Coins", 0, 0);
            for (int i = 0; i < chips.Length; i++) Tappable("Coin_" + chips[i], -3.5f + i, -4.2f, 0.5f, 0.5f, coins.transform);
            SceneKit.World("CoinGlow", 0, -4.2f, coins.transform);

            Text("BetOkButtonName", 6.4f, -4.2f, Tappable("betOkButton", 6.4f, -4.2f, 1.2f, 0.5f).transform);
            Text("takeButtonName", 7.9f, -4.2f, Tappable("TakeButton", 7.9f, -4.2f, 1f, 0.5f).transform);
            Text("ZoomOnText", -0.6f, 4.3f, Tappable("WheelZoomOnButton", -0.6f, 4.3f, 1f, 0.5f).transform).text = "ZOOM ON";
            Text("ZoomOffText", 0.6f, 4.3f, Tappable("WheelZoomOffButton", 0.6f, 4.3f, 1f, 0.5f).transform).text = "ZOOM OFF";
            Tappable("ExitButton", -8.2f, 4.6f, 0.6f, 0.6f);

            foreach (string name in new[] { "ScoreText", "CurrentBetValue", "WinScoreText", "MessageText", "WinNumberDisplay", "WinNumberDisplay_1", "WinNumberDisplay_2", "WinNumberDisplay_3" })
            {
                Text(name, 0, -0.8f, null);
            }
            foreach (string tier in new[] { "Single", "Double", "Triple" })
            {
                for (int i = 1; i <= 5; i++) Text(tier + "LastFive_" + i, 0, 3.7f, null);
            }

            GameObject controller = new GameObject("TripleFun");
            controller.SetActive(false);
            var game = controller.AddComponent<TripleFun>();
            SceneKit.SetField(game, "blueBetBackground", Placeholder());
            SceneKit.SetField(game, "redBetBackground", Placeholder());
            // The action buttons' frames are cut from this atlas; blank, at the size the cuts need.
            SceneKit.SetField(game, "tripleFunAtlas", new Texture2D(918, 301));
            controller.SetActive(true);
        }

        /// <summary>The single board: one row of ten cells.</summary>
        private static void SingleBoard()
        {
            GameObject board = SceneKit.World("SingleBetChart", 0, 0, null, typeof(Animation));
            AddClips(board, "SingleBetChartZoomIn", "SingleBetChartZoomOut");
            for (int n = 0; n <= 9; n++)
            {
                GameObject cell = Tappable("SingleBetChart_" + n, -2.025f + n * Cell, -3f, 0.4f, 0.4f, board.transform);
                Marker("SingleChartBet_" + n, cell);
                Text("SingleBoardText_" + n, cell.transform.position.x, cell.transform.position.y, cell.transform).text = n.ToString();
            }
        }

        /// <summary>A 10 x 10 board of cells with a row control beside each row and a column control under each column.</summary>
        private static GameObject GridBoard(string root, string cellPrefix, string markerPrefix, string textPrefix, string setPrefix, float left, float rowControlX)
        {
            GameObject board = SceneKit.World(root, 0, 0, null, typeof(Animation));
            AddClips(board, root + "ZoomIn", root + "ZoomOut");
            for (int n = 0; n <= 99; n++)
            {
                string nn = n.ToString("00");
                GameObject cell = Tappable(cellPrefix + nn, left + n % 10 * Cell, BoardTop - n / 10 * Cell, 0.4f, 0.4f, board.transform);
                Marker(markerPrefix + nn, cell);
                Text(textPrefix + nn, cell.transform.position.x, cell.transform.position.y, cell.transform).text = nn;
            }
            for (int g = 0; g <= 9; g++)
            {
                // A group's sprite is its flash highlight, off until tapped.
                Tappable(setPrefix + "Row_" + g, rowControlX, BoardTop - g * Cell, 0.4f, 0.4f, board.transform).GetComponent<SpriteRenderer>().enabled = false;
                Tappable(setPrefix + "Column_" + g, left + g * Cell, BoardTop - 10 * Cell, 0.4f, 0.4f, board.transform).GetComponent<SpriteRenderer>().enabled = false;
            }
            return board;
        }

        /// <summary>A world object with its sprite and a box collider of the given size, so a tap lands on it alone.</summary>
        private static GameObject Tappable(string name, float x, float y, float width, float height, Transform parent = null)
        {
            GameObject go = SceneKit.World(name, x, y, parent, typeof(SpriteRenderer), typeof(BoxCollider));
            go.GetComponent<BoxCollider>().size = new Vector3(width, height, 0.2f);
            return go;
        }

        /// <summary>A cell's amount marker, hidden until a bet is on it.</summary>
        private static void Marker(string name, GameObject cell)
        {
            Text(name, cell.transform.position.x, cell.transform.position.y, cell.transform).gameObject.SetActive(false);
        }

        private static TextMesh Text(string name, float x, float y, Transform parent)
        {
            return SceneKit.World(name, x, y, parent, typeof(TextMesh)).GetComponent<TextMesh>();
        }

        private static void AddClips(GameObject go, params string[] clips)
        {
            Animation animation = go.GetComponent<Animation>();
            foreach (string clip in clips) animation.AddClip(new AnimationClip { name = clip }, clip);
        }

        private static Sprite Placeholder()
        {
            return Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        }
    }
}
