using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RalraVik.Tests
{
    /// <summary>Starts the program as the console start does, in a fresh player, at the named scene.</summary>
    internal static class Play
    {
        public static Driver Start(string scene)
        {
            UnityPlayer.Reset();
            Debug.Echo = false;
            Scenes.Install();
            SceneManager.Load(scene);
            var driver = new Driver();
            driver.Step();
            return driver;
        }
    }
}
