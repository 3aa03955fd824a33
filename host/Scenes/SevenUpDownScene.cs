namespace RalraVik.Host
{
    /// <summary>The scene of Seven Up Down (game "1"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class SevenUpDownScene
    {
        public const string Name = "seven-up-down-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
