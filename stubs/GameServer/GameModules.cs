// The game server stand-in for the tests and the console start, not the real server.
using System.Collections.Generic;

namespace GameServer
{
    /// <summary>The games the server runs by default: each game adds its module here.</summary>
    public static class GameModules
    {
        /// <summary>New instances of every game module, one per host, so hosts share no round state.</summary>
        public static List<IGameRounds> CreateAll()
        {
            return new List<IGameRounds>
            {
                new SevenUpDownRounds(),
                new AndarBaharRounds(),
                new TripleFunRounds(),
                new FunRouletteRounds(),
                new FunTargetRounds(),
                new BingoRounds(),
            };
        }
    }
}
