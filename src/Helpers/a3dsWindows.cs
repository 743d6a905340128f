/*
 * Converts a fixed set of numeric fields on a DrawingItem between the value as entered and a copy
 * stored 1000 slots higher, for five item kinds, and provides blank-value tests. Each
 * Calculations1 method reads slot k and writes slot k + 1000 as the value divided by a factor from
 * UnitSettingWindow.GetA, while the matching ApplyUnitChange method reads k + 1000 and writes k
 * multiplied by the current factor. Calling Calculations1 before a factor changes and
 * ApplyUnitChange after it re-expresses every field in the new factor. The text "<empty>" is
 * carried through unchanged in both directions. pits, floo and tlor cover the same seven fields;
 * rack covers more and wayp fewer.
 */
using OBLELIX.Models;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Holds no state of its own: every method reads and writes only the passed item's Data entries
    /// and the factors returned by UnitSettingWindow.GetA at the time of the call.
    /// </summary>
    public static class a3dsWindows
    {
        public static void pitsCalculations1(DrawingItem item)
        {
            // The text is rebuilt from the computed number, so the entered formatting is not kept
            // even when the factor is 1.
            item.Data[1805] = item.Data[805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[805]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            // 1001 is scaled by the "Elevation" factor, 997/998 by "Length", and the rest by
            // "Size"; ApplyUnitChange must use the same key for each pair or the round trip
            // drifts.
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Reverses pitsCalculations1 with the factors in force now. Continuing the example, if
        /// GetA("Size") has changed to 1, 805 becomes "0.25"; if it is still 1000, 805 returns to
        /// "250". If it runs before pitsCalculations1 has filled the upper slots, it writes from
        /// whatever those slots already hold.
        /// </summary>
        public static void pitsApplyUnitChange(DrawingItem item)
        {
            // Multiplication here mirrors the division in pitsCalculations1 line for line, so a
            // field added to one method needs the same key and slot pair in the other.
            item.Data[805] = item.Data[1805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1805]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Same fields, keys and "&lt;empty&gt;" handling as pitsCalculations1, applied to the floo
        /// item kind.
        /// </summary>
        public static void flooCalculations1(DrawingItem item)
        {
            item.Data[1805] = item.Data[805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[805]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Inverse of flooCalculations1, multiplying each stored copy by the current factor; see
        /// pitsApplyUnitChange for the round trip.
        /// </summary>
        public static void flooApplyUnitChange(DrawingItem item)
        {
            item.Data[805] = item.Data[1805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1805]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Same fields, keys and "&lt;empty&gt;" handling as pitsCalculations1, applied to the tlor
        /// item kind.
        /// </summary>
        public static void tlorCalculations1(DrawingItem item)
        {
            item.Data[1805] = item.Data[805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[805]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Inverse of tlorCalculations1, multiplying each stored copy by the current factor.
        /// </summary>
        public static void tlorApplyUnitChange(DrawingItem item)
        {
            item.Data[805] = item.Data[1805] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1805]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Differs from the pits set: 805 is not converted, 984, 986 and 987 are added under
        /// "Size", and ten further fields are handled in the loop below.
        /// </summary>
        public static void rackCalculations1(DrawingItem item)
        {
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1984] = item.Data[984] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[984]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1986] = item.Data[986] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[986]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1987] = item.Data[987] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[987]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
            // Converts the ten consecutive fields 1013–1022 into 2013–2022 under the "Elevation"
            // factor. For example, i = 3 reads 1016 and writes 2016.
            for (int i = 0; i < 10; i++)
            {
                item.Data[2013 + i] = item.Data[1013 + i] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Elevation")).ToString();
            }
        }

        /// <summary>
        /// Inverse of rackCalculations1 over the same fields, including the ten-field loop, so both
        /// methods must keep the same loop bound.
        /// </summary>
        public static void rackApplyUnitChange(DrawingItem item)
        {
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[984] = item.Data[1984] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1984]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[986] = item.Data[1986] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1986]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[987] = item.Data[1987] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1987]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
            // Restores 1013–1022 from 2013–2022; i runs from 0 to 9, matching the bound in
            // rackCalculations1.
            for (int i = 0; i < 10; i++)
            {
                item.Data[1013 + i] = item.Data[2013 + i] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Elevation")).ToString();
            }
        }

        /// <summary>
        /// Converts only 997, 998 and 1001 for the wayp kind; no "Size" fields are involved.
        /// </summary>
        public static void waypCalculations1(DrawingItem item)
        {
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// Inverse of waypCalculations1, restoring 997, 998 and 1001 with the current factors.
        /// </summary>
        public static void waypApplyUnitChange(DrawingItem item)
        {
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
        }

        /// <summary>
        /// True for null, "", whitespace-only text or the literal "&lt;empty&gt;". This is a wider
        /// test than the exact "&lt;empty&gt;" comparison used by the conversion methods above.
        /// </summary>
        internal static bool enr(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// Same test as enr: null, blank or "&lt;empty&gt;" all count as empty.
        /// </summary>
        internal static bool ens(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// Same test as enr: null, blank or "&lt;empty&gt;" all count as empty.
        /// </summary>
        internal static bool ent(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// Same test as enr: null, blank or "&lt;empty&gt;" all count as empty.
        /// </summary>
        internal static bool enu(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }
    }
}
