// The game server stand-in for the tests and the console start, not the real server.
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>Seven Up Down: plain rounds that give the client the phases, messages and fields it reads.</summary>
    public sealed class SevenUpDownRounds : IGameRounds
    {
        private GameServerHost host;

        public string GameId => "1";

        public void Attach(GameServerHost host)
        {
            this.host = host;
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
        }
    }
}
