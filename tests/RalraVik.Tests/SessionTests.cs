/*
 * Tests of the socket session and the wallet against this test's own server. They cover sign-in
 * with a saved token and the balance the wallet reads. They check that a game gets only its own
 * messages and is removed from the server when its scene closes. They also check the return to the
 * lobby, that signing in elsewhere or a suspended account sends the player back to login, and how
 * wallet holds are reserved, refused, committed and released.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GameServer;
using Newtonsoft.Json.Linq;
using RalraVik.Host;
using RalraVik.Networking;
using SocketIO;
using SocketIOClient;
using SocketIOClient.Common;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RalraVik.Tests
{
    public class SessionTests : IDisposable
    {
        private readonly GameServerHost server = GameServerHost.Start(0);

        public void Dispose()
        {
            UnityPlayer.Reset();
            server.Dispose();
        }

        [Fact]
        public void SessionAuthenticatesWithSavedTokenAndRefreshesWallet()
        {
            server.SetBalance("alice", 250);
            Driver driver = Play.Start("02_MainLobby", server, "alice");
            Play.UntilSignedIn(driver);
            // The balance set on the server reaches both the wallet and the globals, and the
            // player id is the token.
            Assert.Equal(250, BalanceService.Instance.AuthoritativeBalance);
            Assert.Equal(250, RalraVikGlobals.Balance);
            Assert.Equal("alice", RalraVikGlobals.ServerPlayerId);
        }

        [Fact]
        public void EmptyTokenDoesNotAuthenticate()
        {
            // An empty token still connects, but it never becomes authenticated.
            Driver driver = Play.Start("02_MainLobby", server, string.Empty);
            driver.Wait(2f);
            Assert.True(RalraVikSocketSession.Instance.IsConnected);
            Assert.False(RalraVikSocketSession.Instance.IsAuthenticated);
        }

        [Fact]
        public void GameGetsOnlyItsOwnMessagesAndDeregistersWhenItsSceneIsLeft()
        {
            Driver driver = Play.Start("02_MainLobby", server, "bob");
            Play.UntilSignedIn(driver);
            var session = RalraVikSocketSession.Instance;
            var received = new List<string>();
            // The handler records the "tag" of each game:state message that reaches game "1".
            session.Subscribe("1", "game:state", e => received.Add(JObject.Parse(e.data.ToString())["tag"].ToString()));
            session.RegisterGame("1");
            Assert.True(driver.WaitUntil(() => session.IsGameRegistered && server.Players("1").Count == 1, 10f));

            // Both messages go to game "1"'s player, but only the one with gameId "1" should pass.
            // The 0.3-second wait gives any wrongly delivered message time to arrive.
            server.Players("1")[0].Emit("game:state", new JObject { ["gameId"] = "3", ["tag"] = "other" });
            server.Players("1")[0].Emit("game:state", new JObject { ["gameId"] = "1", ["tag"] = "mine" });
            Assert.True(driver.WaitUntil(() => received.Count > 0, 5f));
            driver.Wait(0.3f);
            Assert.Equal(new[] { "mine" }, received);

            SceneManager.LoadScene("01_Login");
            // Loading another scene removes the game from the server and clears the registration.
            Assert.True(driver.WaitUntil(() => server.Players("1").Count == 0, 5f));
            Assert.False(session.IsGameRegistered);
        }

        [Fact]
        public void LeaveToLobbyLoadsTheLobby()
        {
            Driver driver = Play.Start("01_Login", server, "carol");
            Play.UntilSignedIn(driver);
            RalraVikSocketSession.Instance.RegisterGame("1");
            RalraVikSocketSession.Instance.LeaveToLobby();
            // The lobby must load within 2 seconds, and the current game id is cleared.
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "02_MainLobby", 2f));
            Assert.Equal(string.Empty, RalraVikSocketSession.Instance.CurrentGameId);
        }

        [Fact]
        public async Task SignInElsewhereRevokesSessionAndReturnsToLogin()
        {
            Driver driver = Play.Start("02_MainLobby", server, "dave");
            Play.UntilSignedIn(driver);

            using var other = new SocketIOClient.SocketIO(new Uri(server.BaseUrl), new SocketIOOptions { Transport = TransportProtocol.WebSocket, EIO = EngineIO.V4 });
            await other.ConnectAsync();
            // A second client signs in with the same token, and that takes the first session away.
            await other.EmitAsync("session:authenticate", new object[] { JsonDocument.Parse("{\"protocolVersion\":2,\"accessToken\":\"dave\"}").RootElement });

            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "01_Login", 10f));
            // The saved token is removed, and a flag is set to show the logout message on the
            // login screen.
            Assert.False(PlayerPrefs.HasKey("auth_token"));
            Assert.Equal(1, PlayerPrefs.GetInt("ShowLogoutMessage"));
            driver.Wait(1f);
            Assert.False(RalraVikSocketSession.Instance.IsAuthenticated);
        }

        [Fact]
        public void SuspendedAccountReturnsToLogin()
        {
            server.Suspend("erin");
            Driver driver = Play.Start("02_MainLobby", server, "erin");
            Assert.True(driver.WaitUntil(() => SceneManager.GetActiveScene().name == "01_Login", 10f));
            // A suspended account is sent back to login, and the token is cleared.
            Assert.Equal(string.Empty, RalraVikGlobals.AuthToken);
        }

        [Fact]
        public void WalletReservesRefusesPastBalanceCommitsAndReleases()
        {
            server.SetBalance("frank", 100);
            Driver driver = Play.Start("02_MainLobby", server, "frank");
            Play.UntilSignedIn(driver);
            var wallet = BalanceService.Instance;

            // From 100, holding 60 leaves 40 available.
            Assert.True(wallet.TryReserve("1", "wager", 60, out _));
            Assert.Equal(40, wallet.AvailablePreviewBalance);
            // A new hold with the same game and key replaces the old one rather than adding to it.
            // 80 fits within 100, where 60 + 80 would not.
            Assert.True(wallet.TryReserve("1", "wager", 80, out _));
            // 30 more would make 110 and is refused with a reason. 20 fits exactly and leaves 0.
            Assert.False(wallet.TryReserve("3", "round", 30, out string reason));
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.True(wallet.TryReserve("3", "round", 20, out _));
            Assert.Equal(0, wallet.AvailablePreviewBalance);

            long revision = wallet.Revision;
            // Committing the 80 takes it from the balance, 100 - 80 = 20, and changes the balance
            // revision.
            wallet.CommitReservation("1", "wager");
            Assert.Equal(20, wallet.AuthoritativeBalance);
            Assert.NotEqual(revision, RalraVikGlobals.BalanceRevision);
            wallet.ReleaseGameReservations("3");
            // Releasing game "3"'s hold frees its 20.
            Assert.Equal(20, wallet.AvailablePreviewBalance);
            // A commit with an amount from the server sets the balance to that amount, 55.
            wallet.CommitReservation("3", "round", 55d, BalanceWriteSource.Server);
            Assert.Equal(55, wallet.AuthoritativeBalance);
        }
    }
}
