using OBLELIX.Models;
using System;

namespace OBLELIX.Helpers
    {
    /// <summary>
    /// Resolves display precision from the [Format] rows of the project user settings.
    /// </summary>
    public static class PrecisionLookup
        {
        /// <summary>
        /// Returns the display precision (decimal digits) for <paramref name="quantity"/> per the
        /// [Format] section. Returns 0 for an empty quantity and 2 when no matching row is found.
        ///
        /// This does not cache: the linear scan over the [Format] rows is cheap and is hit only
        /// when a cell is rendered or read.
        /// </summary>
        public static int GetPrecisionByQuantity(string quantity)
            {
            if (string.IsNullOrWhiteSpace(quantity))
                return 0;

            var rows = AppSettings.GlobalProjectData.UserSetItem?.Data;
            if (rows is null)
                return 2;

            // Only rows 1101 to 1200 inclusive are scanned, and the scan stops early if the list
            // is shorter. The first row whose name matches wins, so later duplicates are ignored.
            for (int i = 1101; i <= 1200 && i < rows.Count; i++)
                {
                var line = rows[i];
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var parts = line.Split(',');
                if (parts.Length < 2) continue;

                if (!string.Equals(parts[0].Trim(), quantity, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A matching row whose digit count does not parse is skipped and the scan goes on.
                // If no match parses, the result is the default 2.
                if (int.TryParse(parts[1].Trim(), out int digits))
                    return digits;
                }

            return 2;
            }
        }
    }
