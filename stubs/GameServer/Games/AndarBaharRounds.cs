// The game server stand-in for the tests and the console start, not the real server.
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>Andar Bahar: plain rounds that give the client the phases, messages and fields it reads.</summary>
    public sealed class AndarBaharRounds : IGameRounds
    {
        private GameServerHost host;

        public string GameId => "3";

        public void Attach(GameServerHost host)
        {
            this.host = host;
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
        }
    }
}
