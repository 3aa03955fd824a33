// The game server stand-in for the tests and the console start, not the real server.
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// One game's rounds on the server. A module is handed to <see cref="GameServerHost.Start(int, double, System.Collections.Generic.IEnumerable{IGameRounds})"/>
    /// (the console start and <see cref="GameServerHost.Start(int)"/> take those from <see cref="GameModules.CreateAll"/>).
    /// Handle, Joined and Left are called from the connections' receive loops, one call at a
    /// time per connection but concurrently across connections, and the module's own timers run
    /// beside them: a module locks its own state.
    /// </summary>
    public interface IGameRounds
    {
        /// <summary>The game id the client registers with, e.g. "1".</summary>
        string GameId { get; }

        /// <summary>
        /// Called once when the host starts, before it listens. Keep the host to reach
        /// <see cref="GameServerHost.Wallet"/>, <see cref="GameServerHost.Players"/> and
        /// <see cref="GameServerHost.Broadcast"/>, and start the round timer here.
        /// </summary>
        void Attach(GameServerHost host);

        /// <summary>
        /// A <c>game:command</c> from a connection registered for this game. The module answers
        /// with <see cref="GameConnection.CommandAck"/> or any other event.
        /// </summary>
        void Handle(GameConnection connection, string command, JObject payload, string requestId);

        /// <summary>A connection registered for this game (after its <c>game:register:ack</c> is queued).</summary>
        void Joined(GameConnection connection) { }

        /// <summary>A connection left this game: deregistered, switched game, lost its session or disconnected.</summary>
        void Left(GameConnection connection) { }

        /// <summary>Maps this game's HTTP endpoints; called once before the host listens.</summary>
        void MapEndpoints(IEndpointRouteBuilder endpoints) { }

        /// <summary>Called when the host stops: stop the round timer here.</summary>
        void Stop() { }
    }
}
