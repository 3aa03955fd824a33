using UnityEngine;

namespace RalraVik.Host
{
    /// <summary>The scene of No Hold: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class NoHoldScene
    {
        public const string Name = "no-hold-sc";

        public static void Build()
        {
            SceneKit.Basics();
            SceneKit.World("ScoreText", -4f, 4f, null, typeof(TextMesh));
            SceneKit.World("BetText", 0f, 4f, null, typeof(TextMesh));
            // The controller takes any collider named "exit" or "close" as the way back to the lobby.
            SceneKit.World("ExitButton", 8f, 4.4f, null, typeof(SpriteRenderer), typeof(BoxCollider));
            SceneKit.World("NoHold", 0f, 0f, null, typeof(NoHoldScript));
        }
    }
}
