using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of Super Golden Wheel: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class SuperGoldenWheelScene
    {
        public const string Name = "super-golden-wheel-sc";

        public static void Build()
        {
            SceneKit.Basics();
            SceneKit.World("ScoreText", -4f, 4f, null, typeof(TextMesh));
            SceneKit.World("WinnerText", 0f, 4f, null, typeof(TextMesh));
            SceneKit.World("DupBonusText", 4f, 4f, null, typeof(TextMesh));
            for (int i = 1; i <= 8; i++) SceneKit.World("Bet" + i, -7f + 2f * (i - 1), -3f, null, typeof(TextMesh));
            // A 2D collider here, a 3D one in No Hold: the controller takes either.
            SceneKit.World("CloseButton", 8f, 4.4f, null, typeof(SpriteRenderer), typeof(BoxCollider2D));
            SceneKit.World("SuperGoldenWheel", 0f, 0f, null, typeof(SuperGoldenWheel));
        }
    }
}
