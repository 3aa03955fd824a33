namespace RalraVik.Host
{
    /// <summary>The scene of the Aviator screen: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class AviatorScene
    {
        public const string Name = "aviator-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
