using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of Fun Target (game "8"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class FunTargetScene
    {
        public const string Name = "fun-target-sc";

        /// <summary>The chip values on the coin rack.</summary>
        private static readonly int[] Coins = { 1, 5, 10, 50, 100, 500 };

        public static void Build()
        {
            SceneKit.Basics();

            // The board: ten targets in two rows, each with its stake label.
            for (int i = 0; i < 10; i++)
            {
                GameObject target = Tappable("betNumber_" + i, -6f + (i % 5) * 1.6f, i < 5 ? 1.5f : -0.5f, 1.2f);
                Label("BetText_" + i, target.transform.position.x, target.transform.position.y - 0.4f, target.transform);
            }

            // The coin rack, each coin with its selection highlight.
            for (int i = 0; i < Coins.Length; i++)
            {
                GameObject coin = Tappable("Coin_" + Coins[i], -6f + i * 1.2f, -3.5f, 0.9f);
                SceneKit.World("CoinsHeigh_" + Coins[i], coin.transform.position.x, coin.transform.position.y, coin.transform, typeof(SpriteRenderer))
                    .GetComponent<SpriteRenderer>().sprite = Blank("CoinGlow");
            }

            GameObject betOk = Tappable("betOkButton", 5f, -3.5f, 1.2f);
            Label("BetOkBtnTxt", 5f, -3.5f, betOk.transform);
            Tappable("TakeButton", 7f, -3.5f, 1.2f);
            Tappable("CancelSpecificBet", 3f, -3.5f, 1.2f);
            Tappable("CancelBetButton", 3f, -2f, 1.2f);
            Tappable("ExitButton", 8f, 4.5f, 0.8f);

            // The wheel and its centre: the ball face, the emblem shown while it spins, and the arrow.
            var wheel = SceneKit.World("WheelClockWise", 4.5f, 1f, null, typeof(SpriteRenderer));
            wheel.GetComponent<SpriteRenderer>().sprite = Blank("Wheel");
            SceneKit.World("GK_Logo", 4.5f, 1f, null, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = Blank("Logo");
            var animatedLogo = SceneKit.World("GK_AnimatedLogo", 4.5f, 1f, null, typeof(SpriteRenderer), typeof(Animator));
            animatedLogo.SetActive(false);
            var arrow = SceneKit.World("WiningNumberDisplayArrow", 4.5f, 3.5f, null, typeof(SpriteRenderer), typeof(Animation));
            Sprite pointerOff = Blank("PointerOff");
            arrow.GetComponent<SpriteRenderer>().sprite = pointerOff;

            // The labels of the top bar.
            SceneKit.World("GameTimeBg", 0f, 4f, null, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = Blank("TimerBg");
            Label("GameTimeText", 0f, 4f);
            Label("ScoreText", -6f, 4f);
            Label("TotalBetAmountText", -3f, 4f);
            Label("WinnerAmountText", 3f, 4f);
            Label("FunTargetMessage", 0f, 3f);
            Label("HistoryValues", 0f, -4.6f);

            // Made inactive so that its serialized fields are set before it wakes, as a loaded scene has them.
            var game = new GameObject("FunTargetScript");
            game.SetActive(false);
            var controller = game.AddComponent<FunTargetScript>();
            SceneKit.SetField(controller, "ballResultSprites", new[] { Blank("Ball_0"), Blank("Ball_1"), Blank("Ball_2"), Blank("Ball_3") });
            SceneKit.SetField(controller, "normalBetTargetSprite", Blank("TargetNormal"));
            SceneKit.SetField(controller, "selectedBetTargetSprite", Blank("TargetSelected"));
            SceneKit.SetField(controller, "pointerOffSprite", pointerOff);
            game.SetActive(true);
        }

        /// <summary>A sprite object with a box collider of the given size, so a tap lands on it alone.</summary>
        private static GameObject Tappable(string name, float x, float y, float size)
        {
            GameObject go = SceneKit.World(name, x, y, null, typeof(SpriteRenderer), typeof(BoxCollider2D));
            go.GetComponent<SpriteRenderer>().sprite = Blank(name);
            go.GetComponent<BoxCollider2D>().size = new Vector2(size, size);
            return go;
        }

        private static void Label(string name, float x, float y, Transform parent = null)
        {
            SceneKit.World(name, x, y, parent, typeof(TextMesh));
        }

        /// <summary>A blank placeholder sprite standing in for the art, named so a look at it tells which it is.</summary>
        private static Sprite Blank(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
