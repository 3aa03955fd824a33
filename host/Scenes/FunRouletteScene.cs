using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of Fun Roulette (game "7"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class FunRouletteScene
    {
        public const string Name = "fun-roulette-sc";

        /// <summary>World x of board column c (numbers 3c+1 to 3c+3); columns are one unit wide.</summary>
        private static float Column(float c) { return -5.5f + c; }

        /// <summary>World y of board row r (row 0 holds 1, 4, 7 …); rows are one unit high.</summary>
        private static float Row(float r) { return r; }

        public static void Build()
        {
            SceneKit.Basics();
            Sprite(SceneKit.World("RouleteBg", 0, 0), 16, 9);
            Sprite(SceneKit.World("BetScreenBg", 0, 0), 16, 9);

            // The wheel and its ball, the legacy spinner with its sound, the logo and the zoom camera.
            GameObject wheel = SceneKit.World("WheelAntiClock", -7.6f, 4f);
            Sprite(wheel, 1.5f, 1.5f);
            var wheelSound = wheel.AddComponent<AudioSource>();
            wheelSound.clip = AudioClip.Create("RouletteWheelSpin", 44100 * 6, 1, 44100, false);
            wheel.AddComponent<SpinWheelWithoutPlugin>().wheelsound = wheelSound;
            Sprite(SceneKit.World("BallClockWise", -7.6f, 4f), 0.2f, 0.2f);
            Sprite(SceneKit.World("DiamondLogo", -6f, 4f), 0.5f, 0.5f);
            SceneKit.World("DiamondAnimation", -6f, 4f, null, typeof(Animator));
            GameObject zoomCamera = SceneKit.World("RouletteCamera", 0, 0, null, typeof(Camera));
            Clips(zoomCamera.AddComponent<Animation>(), "CameraZoomIn", "CameraZoomOut");
            GameObject chart = SceneKit.World("BetButtonChart", 0, 0);
            Clips(chart.AddComponent<Animation>(), "BetButtonsZoomIn", "BetButtonsZoomOut");
            Transform board = chart.transform;

            // The 36 numbered cells in 12 columns of 3, and 0 and 00 beside the first column.
            for (int n = 1; n <= 36; n++) Sprite(SceneKit.World("BetGlowImage_" + n, Column((n - 1) / 3), Row((n - 1) % 3), board), 1, 1);
            Sprite(SceneKit.World("BetGlowImage_0", -6.75f, 0.25f, board), 1, 1.5f);
            Sprite(SceneKit.World("BetGlowImage_37", -6.75f, 1.75f, board), 1, 1.5f);

            // Bet markers: each at the place where a tap picks its slot (on a cell, a line between
            // cells, a corner, the board's edge, or the outside fields off the board), with the glow that is
            // only switched off.
            for (int i = 0; i < 159; i++)
            {
                Vector3 at = MarkerPlace(i, out Vector2 size);
                GameObject marker = SceneKit.World("BetTextBg_" + i, at.x, at.y, board, typeof(RouletteBetButtonDetails), typeof(RoulettePointerTarget));
                Sprite(marker, 0.4f, 0.4f);
                marker.AddComponent<BoxCollider2D>().size = size;
                Label("BetAmount", 0, 0, marker.transform);
                Sprite(SceneKit.World("BetButtonGlow_" + i, at.x, at.y, board), 0.4f, 0.4f);
                if (i >= 147) Sprite(SceneKit.World("BetGlowImage_" + i, at.x, at.y, board), size.x, size.y);
            }

            // Chips, the glow that follows the chosen one, and the buttons.
            int[] chips = { 1, 5, 10, 50, 100, 500, 1000, 5000 };
            for (int c = 0; c < chips.Length; c++) Button("Coin_" + chips[c], -5.25f + 1.5f * c, -3.4f);
            Sprite(SceneKit.World("CoinGlow", -5.25f, -3.4f), 1.3f, 0.8f);
            Label("BetOkBtnTxt", 0, 0, Button("BetOkButton", -4.5f, 4.3f).transform);
            Sprite(SceneKit.World("BetOkGlow", -4.5f, 4.3f), 1.6f, 0.7f);
            Button("CancelBetButton", -2.5f, 4.3f);
            Button("CancelSpecificBetButton", -0.5f, 4.3f);
            Label("BtnNameTxt", 0, 0, Button("WheelZoomButton", 1.5f, 4.3f).transform);
            // Take is hit-tested through its 3D collider's bounds.
            GameObject take = SceneKit.World("TakeButton", 3.5f, 4.3f, null, typeof(RoulettePointerTarget));
            Sprite(take, 1.6f, 0.7f);
            take.AddComponent<BoxCollider>().size = new Vector3(1.6f, 0.7f, 1f);
            Button("ExitButton", 7.8f, 4.3f);

            // The texts it writes, and the timer's glow.
            Label("GameMeg", 0, 3.4f);
            Label("TotalBetValue", -4.5f, 3.4f);
            Label("ScoreText", 4.5f, 3.4f);
            Label("WinValue", 6.5f, 3.4f);
            Label("GameTime", 7.8f, 3.4f);
            Sprite(SceneKit.World("TimerGlow", 7.8f, 3.4f), 1, 0.6f);
            for (int t = 1; t <= 5; t++) Label("LastFiveData " + t, -5f + 1.2f * t, -4.5f);

            // The controller sits on the board camera, which it projects the pointer through.
            Camera.main.gameObject.AddComponent<FunRoulette>();
        }

        /// <summary>Where slot i lies and its collider's size: the place the controller's own hit test gives that slot.</summary>
        private static Vector3 MarkerPlace(int i, out Vector2 size)
        {
            size = new Vector2(0.3f, 0.3f);
            if (i == 0) return new Vector3(-6.75f, 1f);
            if (i == 1) return new Vector3(-6.75f, 0.25f);
            if (i == 2) return new Vector3(-6.75f, 1.75f);
            if (i <= 146)
            {
                int row = (i - 3) / 6, type = (i - 3) % 6, triple = row / 2;
                if (row == 23)
                {
                    // Columns, basket and trios: off the board, by the 0 and past the last column.
                    float[] y = { Row(0), -0.85f, Row(1), 2f, Row(2), 0f };
                    float[] x = { 7.4f, -6.75f, 7.4f, -6.1f, 7.4f, -6.1f };
                    return new Vector3(x[type], y[type]);
                }
                if ((row & 1) == 0)
                {
                    // Straights on their cells, splits just short of the line to the next row, and the
                    // street below the board's edge.
                    if (type == 5) { size = new Vector2(0.6f, 0.3f); return new Vector3(Column(triple), -0.85f); }
                    if ((type & 1) == 0) size = new Vector2(0.8f, 0.8f);
                    return new Vector3(Column(triple), Row(type / 2f) - (type & 1) * 0.05f);
                }
                // Between two columns: splits just short of the line, corners on the cell corners, and
                // the six-line on the board's edge.
                float between = Column(triple) + 0.5f;
                if (type == 5) return new Vector3(between, Row(-0.5f));
                return (type & 1) == 0 ? new Vector3(between - 0.05f, Row(type / 2)) : new Vector3(between, Row(type / 2 + 0.5f));
            }
            if (i <= 149) { size = new Vector2(0.8f, 0.8f); return new Vector3(6.5f, Row(i - 147)); }
            if (i <= 152) { size = new Vector2(3.8f, 0.6f); return new Vector3(Column(1.5f + 4 * (i - 150)), -1.6f); }
            size = new Vector2(1.8f, 0.6f);
            return new Vector3(-5f + 2f * (i - 153), -2.4f);
        }

        /// <summary>A blank sprite of the given world size on the object.</summary>
        private static void Sprite(GameObject go, float width, float height)
        {
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = UnityEngine.Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2 * width, 2 * height), new Vector2(0.5f, 0.5f), 2f);
        }

        /// <summary>A world button: its sprite, its 2D collider and the click router the controller switches off.</summary>
        private static GameObject Button(string name, float x, float y)
        {
            GameObject go = SceneKit.World(name, x, y, null, typeof(RoulettePointerTarget));
            Sprite(go, 1.6f, 0.7f);
            go.AddComponent<BoxCollider2D>().size = new Vector2(1.6f, 0.7f);
            return go;
        }

        /// <summary>A 3D text that takes no taps.</summary>
        private static void Label(string name, float x, float y, Transform parent = null)
        {
            GameObject go = SceneKit.World(name, x, y, parent, typeof(MeshRenderer), typeof(TextMesh));
            if (parent != null) go.transform.localPosition = Vector3.zero;
        }

        private static void Clips(Animation animation, params string[] names)
        {
            foreach (string clip in names) animation.AddClip(new AnimationClip { name = clip }, clip);
        }
    }
}
