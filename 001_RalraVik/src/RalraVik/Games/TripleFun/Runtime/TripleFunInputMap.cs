/*
 * Turns a board cell's object name into a bet index, using the same numbering as the marker
 * presenter.
 */
using System;

namespace RalraVik.Games.TripleFun.Runtime
{
    internal static class TripleFunInputMap
    {
        /// <summary>
        /// Singles must be under 10; doubles must be under 100 and get 1000 added. Triples need
        /// exactly two digits: with selectedHundreds 300, TripleBoard_47 gives 2347 while
        /// TripleBoard_7 is rejected. The index can be set even when false is returned.
        /// </summary>
        public static bool TryGetBetIndex(string name, int selectedHundreds, out int index)
        {
            index = 0;
            int value;
            if (!TryTrailingNumber(name, out value))
            {
                return false;
            }

            if (name.StartsWith("SingleBetChart_", StringComparison.Ordinal)) { index = value; return value < 10; }
            if (name.StartsWith("DoubleBoard_", StringComparison.Ordinal)) { index = 1000 + value; return value < 100; }
            if (!name.StartsWith("TripleBoard_", StringComparison.Ordinal)) { return false; }
            string suffix = name.Substring("TripleBoard_".Length);
            if (suffix.Length != 2 || value >= 100) { return false; }
            index = 2000 + selectedHundreds + value;
            return true;
        }

        private static bool TryTrailingNumber(string value, out int number)
        {
            // Parses the text after the last underscore, or the whole string if there is none.
            int separator = value.LastIndexOf('_');
            return int.TryParse(separator >= 0 ? value.Substring(separator + 1) : value, out number);
        }
    }
}
