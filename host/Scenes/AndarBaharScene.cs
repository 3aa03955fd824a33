using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of Andar Bahar (game "3"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class AndarBaharScene
    {
        public const string Name = "andar-bahar-sc";

        private static readonly int[] Chips = { 10, 25, 50, 100, 500, 1000, 5000, 10000 };

        public static void Build()
        {
            SceneKit.Basics();

            // The table's texts are 3D texts; the amounts under the spots are cloned onto the chips.
            Text("GameMsg", 0, -1f);
            Text("ScoreText", -7f, 4.5f);
            Text("TotalBetText", -7f, 4f);
            Text("WiningPointText", 7f, 4f);
            GameObject timer = SceneKit.World("Timer", 7f, 3f);
            SceneKit.World("Quad", 7f, 3f, timer.transform, typeof(MeshFilter), typeof(MeshRenderer));
            Text("TimerText", 7f, 4.5f).AddComponent<MeshRenderer>();

            // The dealer, the slot shuffle and the cards; the centre card's sprite is the card atlas.
            Sprite("SlotMotion", 0, 4.5f).AddComponent<Animation>();
            Sprite("Character", 0, 4.5f);
            Sprite("CharacterWithCard", 0, 4.5f);
            Sprite("AnimatedCard", 0, 4.5f);
            Sprite("MainCard", 0, 3.5f);
            Sprite("CardGlow", 0, 3.5f);

            // The spots: Andar and Bahar, the thirteen ranks, then suits, colours and ranges.
            for (int i = 0; i < 24; i++)
            {
                float x = i < 2 ? (i == 0 ? -3f : 3f) : i < 15 ? -7.2f + (i - 2) * 1.2f : -6f + (i - 15) * 1.5f;
                float y = i < 2 ? 3.5f : i < 15 ? 1.5f : 0f;
                GameObject spot = Tappable("BetButton_" + i, x, y);
                SceneKit.World("BetText_" + i, x, y - 0.3f, spot.transform, typeof(TextMesh));
            }
            for (int i = 0; i < Chips.Length; i++)
            {
                Tappable("Chip_" + Chips[i], -5.25f + i * 1.5f, -2f);
            }

            GameObject last5 = SceneKit.World("Last5Cards", 0, -3f);
            for (int i = 0; i < 5; i++)
            {
                Sprite("HistoryCard_" + i, -2f + i, -3f, last5.transform);
            }

            GameObject betOk = Tappable("BetOkButton", -4f, -4f);
            Sprite("BetOkButtonIconGlow", -4f, -4f, betOk.transform);
            Text("BetOkBtnTxt", -4f, -4f, betOk.transform).GetComponent<TextMesh>().text = "Bet Ok";
            Tappable("CancelBetButton", -2f, -4f);
            Tappable("CancelSpecificBet", 0, -4f);
            GameObject take = Tappable("TakeButton", 2f, -4f);
            Sprite("TakeButtonRenderer", 2f, -4f, take.transform);
            Tappable("ExitButton", 6f, -4f);

            SceneKit.World("AndarBahar", 0, 0, null, typeof(AndarBaharScript));
        }

        private static GameObject Text(string name, float x, float y, Transform parent = null)
        {
            return SceneKit.World(name, x, y, parent, typeof(TextMesh));
        }

        /// <summary>A drawn object with a blank placeholder sprite.</summary>
        private static GameObject Sprite(string name, float x, float y, Transform parent = null)
        {
            GameObject go = SceneKit.World(name, x, y, parent, typeof(SpriteRenderer));
            go.GetComponent<SpriteRenderer>().sprite = UnityEngine.Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            return go;
        }

        /// <summary>A drawn object that takes taps through its own collider box.</summary>
        private static GameObject Tappable(string name, float x, float y)
        {
            GameObject go = Sprite(name, x, y);
            go.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            return go;
        }
    }
}
