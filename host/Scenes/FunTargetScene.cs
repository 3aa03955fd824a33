namespace RalraVik.Host
{
    /// <summary>The scene of Fun Target (game "8"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class FunTargetScene
    {
        public const string Name = "fun-target-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
