using GameServer;
using RalraVik.Host;
using RalraVik.Networking;
using Xunit;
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

        /// <summary>Starts against the server with the saved token, in real time, as the console start runs.</summary>
        public static Driver Start(string scene, GameServerHost server, string token)
        {
            UnityPlayer.Reset();
            Debug.Echo = false;
            Scenes.Install();
            Startup.Configure(server.BaseUrl, token);
            SceneManager.Load(scene);
            var driver = new Driver { RealTime = true };
            driver.Step();
            return driver;
        }

        /// <summary>Waits until the socket session is authenticated and the wallet has its balance.</summary>
        public static void UntilSignedIn(Driver driver)
        {
            Assert.True(driver.WaitUntil(() => RalraVikSocketSession.Instance != null && RalraVikSocketSession.Instance.IsAuthenticated &&
                                               BalanceService.Instance != null && BalanceService.Instance.IsReady, 15f), "not signed in");
        }
    }
}
