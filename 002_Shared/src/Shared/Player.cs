/*
 * A plain data holder for a player; the balance is kept as text and must be parsed before any
 * arithmetic.
 */
namespace Shared
{
    public class Player
    {
        public string playerId;
        public string profilePic;
        public string balance;
        public string gameId;
    }
}
