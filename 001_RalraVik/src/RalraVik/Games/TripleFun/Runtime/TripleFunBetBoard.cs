using System.Collections.Generic;
using RalraVik.Games.Runtime;

namespace RalraVik.Games.TripleFun.Runtime
{
    /// <summary>
    /// The amounts on the board by bet index (single below 1000, double 1000 + nn, triple
    /// 2000 + nnn): the round total and the next amount a chip puts on one bet.
    /// </summary>
    internal static class TripleFunBetBoard
    {
        /// <summary>The sum of the positive amounts on the board.</summary>
        public static double Total(Dictionary<int, double> bets)
        {
            return BetTicket.Total(bets);
        }

        /// <summary>
        /// The amount the bet at <paramref name="index"/> would hold with one more chip. A chip that
        /// would take it past <paramref name="limit"/> is refused rather than cut down, because the
        /// caller reserves the round total plus the whole chip.
        /// </summary>
        public static bool TryGetNext(Dictionary<int, double> bets, int index, double chip, double limit, out double next)
        {
            double current;
            bets.TryGetValue(index, out current);
            next = current + chip;
            return chip > 0d && next <= limit;
        }

        /// <summary>Puts the amount on the bet at <paramref name="index"/>, replacing what it held.</summary>
        public static void Apply(Dictionary<int, double> bets, int index, double value)
        {
            bets[index] = value;
        }
    }
}
