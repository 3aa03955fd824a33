using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalraVik.Host
{
    /// <summary>The scene of Bingo: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class BingoScene
    {
        public const string Name = "bingo-sc";

        public static void Build()
        {
            SceneKit.Basics();
            Sprite blank = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));

            // The card; Bingo lays the number layer over it and the handler marks its cells.
            SceneKit.World("nbingoBg", 0, 1.2f, null, typeof(SpriteRenderer)).transform.localScale = new Vector3(0.5f, 0.5f, 1);

            Transform texts = SceneKit.World("Texts", 0, 0).transform;
            SceneKit.World("ScoreText", -6, 4.5f, texts, typeof(TextMesh));
            SceneKit.World("MessageText", 0, 4.5f, texts, typeof(TextMesh));
            SceneKit.World("WinnerText", 6, 4.5f, texts, typeof(TextMesh));
            SceneKit.World("BonusText", 6, 3.8f, texts, typeof(TextMesh));

            // Six bet slots, each tapped through its own collider, with its stake, win and chip marker.
            SceneKit.World("Slots", 0, 0);
            Transform betButtons = SceneKit.World("BetButtons", 0, 0).transform;
            for (int i = 0; i < 6; i++)
            {
                float x = -5 + 2 * i;
                GameObject button = SceneKit.World("BetButton" + (i + 1), x, -2.5f, betButtons, typeof(SpriteRenderer), typeof(BoxCollider));
                button.GetComponent<BoxCollider>().size = new Vector3(1.5f, 1, 1);
                SceneKit.World("BetMarker" + (i + 1), x, -2.5f, button.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = blank;
                SceneKit.World("BetText" + (i + 1), x, -3.4f, texts, typeof(TextMesh));
                SceneKit.World("IndiWinText" + (i + 1), x, -4.1f, texts, typeof(TextMesh));
            }

            // The result reels: five numbers and the multiplier.
            Transform finalSlots = SceneKit.World("FinalSlots", 0, 0).transform;
            for (int i = 0; i < 6; i++)
            {
                SceneKit.World("finalNumber" + (i + 1), -5 + 2 * i, -1.2f, finalSlots, typeof(TextMesh));
            }

            // Bingo routes a tap by the word in the hit object's name; the glows take no taps.
            Transform gameButtons = SceneKit.World("GameButtons", 0, 0).transform;
            string[] actions = { "Start", "Take", "Small", "Big" };
            string[] glows = { "startglow", "takeglow", "smallglow", "bigGlow" };
            for (int i = 0; i < actions.Length; i++)
            {
                float y = 1.5f - 1.5f * i;
                SceneKit.World(actions[i] + "Button", 7.5f, y, gameButtons, typeof(SpriteRenderer), typeof(BoxCollider));
                SceneKit.World(glows[i], 7.5f, y, gameButtons, typeof(SpriteRenderer));
            }
            SceneKit.World("ExitButton", -8, 4.5f, null, typeof(SpriteRenderer), typeof(BoxCollider));

            // Clear has no word Bingo's click loop knows: a UI button calls it, as the scene wires it.
            Transform canvas = SceneKit.Canvas();
            Button clear = SceneKit.Button("ClearButton", canvas, -800, -480);

            GameObject titleOne = SceneKit.World("Title1", 0, 4);
            GameObject titleTwo = SceneKit.World("Title2", 0, 4);
            SceneKit.SetField(SceneKit.World("Title", 0, 4, null, typeof(BingoTitleAnimation)).GetComponent<BingoTitleAnimation>(),
                "titleSprites", new List<GameObject> { titleOne, titleTwo });

            // Last, so its Awake finds every object above.
            Bingo bingo = SceneKit.World("Bingo", 0, 0, null, typeof(Bingo)).GetComponent<Bingo>();
            clear.onClick.AddListener(bingo.ClearBets);
        }
    }
}
