namespace RalraVik.Host
{
    /// <summary>The scene of No Hold: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class NoHoldScene
    {
        public const string Name = "no-hold-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
