// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// A small socket.io (Engine.IO v4, WebSocket transport only) and HTTP server on 127.0.0.1:
    /// sessions, game registration, command routing to <see cref="IGameRounds"/> modules, and the
    /// wallet. Start it in-process with <see cref="Start(int)"/>; dispose it to stop.
    /// </summary>
    public sealed class GameServerHost : IDisposable
    {
        /// <summary>The console start's port when none is set.</summary>
        public const int DefaultPort = 5080;
        /// <summary>A new account's balance when none is set.</summary>
        public const double DefaultStartBalance = 1000;

        private readonly object gate = new object();
        private readonly List<GameConnection> connections = new List<GameConnection>();
        // Which connection holds each account's session: a newer authentication replaces it.
        private readonly Dictionary<string, GameConnection> sessions = new Dictionary<string, GameConnection>(StringComparer.Ordinal);
        private readonly Dictionary<string, IGameRounds> games = new Dictionary<string, IGameRounds>(StringComparer.Ordinal);
        private WebApplication app;
        private bool stopping;

        private GameServerHost(double startBalance)
        {
            Wallet = new Wallet(startBalance);
        }

        /// <summary>The accounts and balances.</summary>
        public Wallet Wallet { get; }

        /// <summary>The port it listens on (the real one when started with port 0).</summary>
        public int Port { get; private set; }

        /// <summary>"http://127.0.0.1:PORT"; the socket.io client connects to this.</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

        /// <summary>The game modules by game id.</summary>
        public IReadOnlyDictionary<string, IGameRounds> Games => games;

        /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0: any free port) with the default balance and <see cref="GameModules.CreateAll"/>.</summary>
        public static GameServerHost Start(int port)
        {
            return Start(port, DefaultStartBalance, GameModules.CreateAll());
        }

        /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0: any free port) with the given starting balance and games.</summary>
        public static GameServerHost Start(int port, double startBalance, IEnumerable<IGameRounds> gameModules)
        {
            var host = new GameServerHost(startBalance);
            foreach (var game in gameModules ?? Enumerable.Empty<IGameRounds>()) host.games.Add(game.GameId, game);

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                // The host reads no command line or appsettings: its settings are the arguments here.
                Args = Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(5));
            var app = builder.Build();
            app.UseWebSockets();
            // The route matches "/socket.io/" too: routing ignores a trailing slash.
            app.Map("/socket.io", (RequestDelegate)host.AcceptSocketAsync);
            app.MapGet("/user/wallet", (RequestDelegate)host.GetWalletAsync);
            foreach (var game in host.games.Values)
            {
                game.Attach(host);
                game.MapEndpoints(app);
            }
            // Open WebSockets would hold the shutdown until its timeout, so they are cut first.
            app.Lifetime.ApplicationStopping.Register(host.AbortAll);
            try
            {
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // A port in use fails here; the half-built host is released so a retry can bind.
                foreach (var game in host.games.Values) Guard(game, "Stop", game.Stop);
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw;
            }

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            host.Port = new Uri(addresses.Addresses.First()).Port;
            host.app = app;
            return host;
        }

        /// <summary>The account's balance (a new account gets the starting balance).</summary>
        public double Balance(string token) => Wallet.Balance(token);

        /// <summary>Sets the account's balance.</summary>
        public void SetBalance(string token, double balance) => Wallet.SetBalance(token, balance);

        /// <summary>Suspends the account: its next authentication gets 403 ACCOUNT_SUSPENDED.</summary>
        public void Suspend(string token) => Wallet.Suspend(token);

        /// <summary>The open connections registered for <paramref name="gameId"/>, as a snapshot.</summary>
        public IReadOnlyList<GameConnection> Players(string gameId)
        {
            lock (gate) return connections.Where(c => c.GameId == gameId).ToList();
        }

        /// <summary>Emits the event to every connection registered for <paramref name="gameId"/>.</summary>
        public void Broadcast(string gameId, string eventName, JObject data)
        {
            foreach (var player in Players(gameId)) player.Emit(eventName, data);
        }

        /// <summary>The token of an "Authorization: Bearer T" header, or null.</summary>
        public static string BearerToken(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            const string prefix = "Bearer ";
            if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var token = header.Substring(prefix.Length).Trim();
            return token.Length == 0 ? null : token;
        }

        /// <summary>Writes a JSON response; for the modules' endpoints too.</summary>
        public static Task WriteJsonAsync(HttpContext context, int status, JObject body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(body.ToString(Formatting.None), Encoding.UTF8);
        }

        /// <summary>Blocks until the process is asked to stop (Ctrl+C, SIGTERM) or <see cref="Stop"/> is called.</summary>
        public void WaitForShutdown()
        {
            var current = app;
            if (current != null) current.Lifetime.ApplicationStopping.WaitHandle.WaitOne();
        }

        /// <summary>Stops the games and the server, closing every connection.</summary>
        public void Stop()
        {
            WebApplication current;
            lock (gate)
            {
                current = app;
                app = null;
            }
            if (current == null) return;
            foreach (var game in games.Values) Guard(game, "Stop", game.Stop);
            current.StopAsync().GetAwaiter().GetResult();
            current.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>Same as <see cref="Stop"/>.</summary>
        public void Dispose() => Stop();

        private void AbortAll()
        {
            List<GameConnection> open;
            lock (gate)
            {
                stopping = true;
                open = connections.ToList();
            }
            foreach (var connection in open) connection.Abort();
        }

        private async Task AcceptSocketAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                // Only the WebSocket transport exists here; this is Engine.IO's answer to an unknown transport.
                await WriteJsonAsync(context, 400, new JObject { ["code"] = 0, ["message"] = "Transport unknown" });
                return;
            }
            using (var socket = await context.WebSockets.AcceptWebSocketAsync())
            {
                var connection = new GameConnection(this, socket);
                bool stopped;
                lock (gate)
                {
                    connections.Add(connection);
                    stopped = stopping;
                }
                if (stopped) connection.Abort();
                await connection.RunAsync();
            }
        }

        private async Task GetWalletAsync(HttpContext context)
        {
            var token = BearerToken(context.Request);
            if (token == null)
            {
                await WriteJsonAsync(context, 401, new JObject { ["status"] = 401, ["message"] = "Unauthorized" });
                return;
            }
            if (Wallet.IsSuspended(token))
            {
                await WriteJsonAsync(context, 403, Failure(403, "ACCOUNT_SUSPENDED", "Account suspended"));
                return;
            }
            var balance = Wallet.Balance(token);
            await WriteJsonAsync(context, 200, new JObject
            {
                ["status"] = 200,
                ["balance"] = balance,
                ["data"] = new JObject { ["balance"] = balance, ["playerId"] = token }
            });
        }

        /// <summary>The socket is gone: forget the connection and end its session.</summary>
        internal void Disconnected(GameConnection connection)
        {
            lock (gate) connections.Remove(connection);
            EndSession(connection);
        }

        /// <summary>Ends the connection's session and game registration, if any.</summary>
        internal void EndSession(GameConnection connection)
        {
            string game;
            lock (gate) EndSession(connection, out game);
            NotifyLeft(connection, game);
        }

        /// <summary>Routes one client event; called on the connection's receive loop.</summary>
        internal void OnEvent(GameConnection connection, string name, JObject data)
        {
            data = data ?? new JObject();
            switch (name)
            {
                case "session:authenticate": Authenticate(connection, data); break;
                case "game:register": Register(connection, data); break;
                case "game:deregister": Deregister(connection, data); break;
                case "game:command": Command(connection, data); break;
            }
        }

        private void Authenticate(GameConnection connection, JObject data)
        {
            var token = Text(data["accessToken"]);
            JObject failure = null;
            if (string.IsNullOrEmpty(token)) failure = Failure(401, "AUTH_REQUIRED", "Access token required");
            else if (Wallet.IsSuspended(token)) failure = Failure(403, "ACCOUNT_SUSPENDED", "Account suspended");

            string leftGame, replacedGame = null;
            GameConnection replaced = null;
            var sessionId = Guid.NewGuid().ToString("N");
            lock (gate)
            {
                // Every authentication starts a new session, so registrations of the old one end;
                // the client registers again after it is authenticated.
                EndSession(connection, out leftGame);
                if (failure == null)
                {
                    if (sessions.TryGetValue(token, out replaced)) EndSession(replaced, out replacedGame);
                    sessions[token] = connection;
                    connection.Token = token;
                    connection.SessionId = sessionId;
                    connection.DeviceId = Text(data["deviceId"]);
                }
            }

            connection.Emit("session:authenticated", failure ?? new JObject
            {
                ["status"] = 200,
                ["data"] = new JObject { ["sessionId"] = sessionId }
            });
            if (replaced != null)
            {
                replaced.Emit("session:revoked", new JObject
                {
                    ["code"] = "SESSION_REPLACED",
                    ["replacementSessionId"] = sessionId,
                    ["message"] = "Signed in elsewhere"
                });
            }
            NotifyLeft(connection, leftGame);
            NotifyLeft(replaced, replacedGame);
        }

        private void Register(GameConnection connection, JObject data)
        {
            var gameId = Text(data["gameId"]);
            string previous = null;
            JObject failure = null;
            lock (gate)
            {
                if (!connection.IsAuthenticated) failure = Failure(401, "AUTH_REQUIRED", "Authentication required");
                else if (string.IsNullOrEmpty(gameId)) failure = Failure(400, "GAME_ID_REQUIRED", "gameId required");
                else
                {
                    previous = connection.GameId;
                    connection.GameId = gameId;
                }
            }
            if (failure != null)
            {
                failure["gameId"] = gameId;
                connection.Emit("game:register:ack", failure);
                return;
            }
            connection.Emit("game:register:ack", Success(gameId));
            if (previous == gameId) return;
            NotifyLeft(connection, previous);
            if (games.TryGetValue(gameId, out var game)) Guard(game, "Joined", () => game.Joined(connection));
        }

        private void Deregister(GameConnection connection, JObject data)
        {
            var gameId = Text(data["gameId"]);
            string left = null;
            lock (gate)
            {
                if (connection.GameId != null && (string.IsNullOrEmpty(gameId) || connection.GameId == gameId))
                {
                    left = connection.GameId;
                    connection.GameId = null;
                }
            }
            // Acknowledged even when nothing was registered: the client only waits for the answer.
            connection.Emit("game:deregister:ack", Success(gameId ?? left));
            NotifyLeft(connection, left);
        }

        private void Command(GameConnection connection, JObject data)
        {
            var gameId = Text(data["gameId"]);
            var requestId = Text(data["requestId"]);
            var payload = data["payload"] as JObject ?? new JObject();
            bool authenticated;
            string current;
            lock (gate)
            {
                authenticated = connection.IsAuthenticated;
                current = connection.GameId;
            }

            JObject failure = null;
            IGameRounds game = null;
            if (!authenticated) failure = Failure(401, "AUTH_REQUIRED", "Authentication required");
            else if (string.IsNullOrEmpty(gameId) || current != gameId) failure = Failure(409, "GAME_NOT_REGISTERED", "Game not registered");
            else if (!games.TryGetValue(gameId, out game)) failure = Failure(404, "GAME_NOT_FOUND", "Game not registered: no such game on this server");
            if (failure == null)
            {
                try
                {
                    game.Handle(connection, Text(payload["command"]), payload, requestId);
                    return;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("GameServer: " + gameId + " command failed: " + e);
                    failure = Failure(500, "COMMAND_FAILED", e.Message);
                }
            }
            failure["gameId"] = gameId;
            failure["requestId"] = requestId;
            connection.Emit("game:command:ack", failure);
        }

        /// <summary>Drops the connection's session; the caller holds the lock.</summary>
        private void EndSession(GameConnection connection, out string game)
        {
            game = connection.GameId;
            if (connection.Token != null && sessions.TryGetValue(connection.Token, out var holder) && holder == connection)
            {
                sessions.Remove(connection.Token);
            }
            connection.Token = null;
            connection.SessionId = null;
            connection.GameId = null;
        }

        private void NotifyLeft(GameConnection connection, string gameId)
        {
            if (connection != null && gameId != null && games.TryGetValue(gameId, out var game))
            {
                Guard(game, "Left", () => game.Left(connection));
            }
        }

        private static void Guard(IGameRounds game, string what, Action call)
        {
            // A failing module must not take the connection's receive loop down with it.
            try { call(); }
            catch (Exception e) { Console.Error.WriteLine("GameServer: " + game.GameId + " " + what + " failed: " + e); }
        }

        private static JObject Success(string gameId)
        {
            return new JObject { ["status"] = 200, ["gameId"] = gameId, ["data"] = new JObject { ["gameId"] = gameId } };
        }

        private static JObject Failure(int status, string code, string message)
        {
            return new JObject { ["status"] = status, ["code"] = code, ["message"] = message };
        }

        /// <summary>A JSON string or number as text (game ids arrive as either); null otherwise.</summary>
        private static string Text(JToken token)
        {
            var value = token as JValue;
            if (value == null || value.Value == null) return null;
            return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }
    }
}
