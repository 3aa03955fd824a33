/*
 * Reads a bet index from names that start with case-sensitive "betNumber_" by parsing the text
 * after the last underscore, so "betNumber_7" gives 7 and a non-numeric suffix returns false.
 */
using System;

namespace RalraVik.Games.FunTarget.Runtime
{
    internal static class FunTargetInputMap
    {
        public static bool TryGetBetIndex(string objectName, out int index)
        {
            index = 0;
            if (!objectName.StartsWith("betNumber_", StringComparison.Ordinal))
                return false;

            var suffixStart = objectName.LastIndexOf('_');
            var suffix = suffixStart >= 0 ? objectName.Substring(suffixStart + 1) : objectName;
            return int.TryParse(suffix, out index);
        }
    }
}
