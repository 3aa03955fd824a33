namespace RalraVik.Host
{
    /// <summary>The scene of Super Golden Wheel: the objects its code looks up by name or taps, and its controller.</summary>
    internal static class SuperGoldenWheelScene
    {
        public const string Name = "super-golden-wheel-sc";

        public static void Build()
        {
            SceneKit.Basics();
        }
    }
}
