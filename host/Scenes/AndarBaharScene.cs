namespace RalraVik.Host
{
    /// <summary>The scene of Andar Bahar (game "3"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class AndarBaharScene
    {
        public const string Name = "andar-bahar-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
