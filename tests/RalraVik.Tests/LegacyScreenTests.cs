/*
 * Tests for the No Hold and Super Golden Wheel scenes. The tests check that the wallet's balance
 * shows in ScoreText and that the other amount labels show zero. They also check that Escape or a
 * tap on the scene's exit control goes back to the lobby, while taps elsewhere or on a hidden exit
 * leave the scene in place. Each test instance has its own server, stopped by Dispose.
 */
using System;
using GameServer;
using RalraVik.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>The No Hold and Super Golden Wheel screens: their labels on entry and the way back to the lobby.</summary>
    public class LegacyScreenTests : IDisposable
    {
        private readonly GameServerHost server = GameServerHost.Start(0);

        public void Dispose()
        {
            UnityPlayer.Reset();
            server.Dispose();
        }

        [Theory]
        [InlineData("no-hold-sc", new[] { "BetText" })]
        [InlineData("super-golden-wheel-sc", new[] { "WinnerText", "DupBonusText", "Bet1", "Bet2", "Bet3", "Bet4", "Bet5", "Bet6", "Bet7", "Bet8" })]
        public void BalanceShowsInScoreTextAndTheOtherAmountsShowZero(string scene, string[] zeroLabels)
        {
            // 250.5 shows as "250.50", and each listed label shows "0.00".
            server.SetBalance("gina", 250.5);
            Driver driver = Play.Start("02_MainLobby", server, "gina");
            Play.UntilSignedIn(driver);

            // The scene is loaded after sign-in in the lobby, so the wallet already has its
            // balance when the scene opens.
            SceneManager.LoadScene(scene);
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == scene && Driver.TextOf("ScoreText") == "250.50", 10f),
                "ScoreText shows " + Driver.TextOf("ScoreText"));
            foreach (string label in zeroLabels) Assert.Equal("0.00", Driver.TextOf(label));
        }

        [Theory]
        [InlineData("no-hold-sc", "ExitButton")]
        [InlineData("super-golden-wheel-sc", "CloseButton")]
        public void EscapeOrATapOnTheExitReturnsToTheLobby(string scene, string exit)
        {
            // This start has no server, so the tests of exits need no sign-in.
            Driver driver = Play.Start(scene);
            driver.Key(KeyCode.Escape);
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 10f));

            SceneManager.LoadScene(scene);
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == scene, 10f));
            // A short wait after loading, before the tap on the exit.
            driver.Wait(0.2f);
            driver.Tap(exit);
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 10f));
        }

        [Theory]
        [InlineData("no-hold-sc", "ExitButton")]
        [InlineData("super-golden-wheel-sc", "CloseButton")]
        public void TapsOffTheExitOrOnAHiddenExitStayOnTheScreen(string scene, string exit)
        {
            Driver driver = Play.Start(scene);
            driver.Wait(0.2f);
            // A tap on ScoreText, or on an exit that is inactive, must not leave the scene.
            driver.Tap("ScoreText");
            Driver.Find(exit).SetActive(false);
            driver.Tap(exit);
            driver.Wait(0.5f);
            Assert.Equal(scene, SceneManager.GetActiveScene().name);

            Driver.Find(exit).SetActive(true);
            driver.Tap(exit);
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 10f));
        }
    }
}
