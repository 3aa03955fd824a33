namespace RalraVik.Host
{
    /// <summary>The scene of Fun Roulette (game "7"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class FunRouletteScene
    {
        public const string Name = "fun-roulette-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
