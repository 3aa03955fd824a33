namespace RalraVik.Host
{
    /// <summary>The scene of Triple Fun (game "6"): the objects its code looks up by name or taps, and its controller.</summary>
    internal static class TripleFunScene
    {
        public const string Name = "triple-fun-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
