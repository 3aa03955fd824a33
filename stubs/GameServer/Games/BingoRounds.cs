// The game server stand-in for the tests and the console start, not the real server.
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>Bingo (HTTP only): plain rounds that give the client the phases, messages and fields it reads.</summary>
    public sealed class BingoRounds : IGameRounds
    {
        private GameServerHost host;

        public string GameId => "2";

        public void Attach(GameServerHost host)
        {
            this.host = host;
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
        }
    }
}
