/*
 * Sorts Andar Bahar scene object names for input handling. IsInteractive matches known button
 * prefixes or substrings, ignoring case. BetIndexFromName uses TryTrailingNumber to get the bet
 * slot from a BetButton_ name.
 */
using System;

namespace RalraVik.Games.AndarBahar.Runtime
{
    internal static class AndarBaharInputMap
    {
        public static bool IsInteractive(string objectName)
        {
            return objectName.StartsWith("Chip_", StringComparison.OrdinalIgnoreCase) ||
                   objectName.StartsWith("BetButton_", StringComparison.OrdinalIgnoreCase) ||
                   objectName.IndexOf("BetOkButton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("CancelBetButton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("CancelSpecificBet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("TakeButton", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("ExitButton", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static int BetIndexFromName(string objectName)
        {
            // Returns -1 when the prefix is missing or there are no digits, so "BetButton_3" gives
            // 3 and "BetButton_" gives -1.
            return objectName.StartsWith("BetButton_", StringComparison.OrdinalIgnoreCase)
                   && TryTrailingNumber(objectName, out var number)
                ? number
                : -1;
        }

        public static bool TryTrailingNumber(string value, out int number)
        {
            number = 0;
            // Skips trailing non-digits first, so "Bet12x" still yields 12; an empty or digit-free
            // string returns false with number 0.
            var end = value.Length - 1;
            while (end >= 0 && !char.IsDigit(value[end]))
                end--;
            if (end < 0)
                return false;

            var start = end;
            while (start > 0 && char.IsDigit(value[start - 1]))
                start--;
            // A digit run too long for int makes TryParse fail instead of overflowing.
            return int.TryParse(value.Substring(start, end - start + 1), out number);
        }
    }
}
