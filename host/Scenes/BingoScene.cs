namespace RalraVik.Host
{
    /// <summary>The scene of Bingo: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class BingoScene
    {
        public const string Name = "bingo-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
