using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLELIX.Models
{
    /// <summary>
    /// The quantities whose display unit the project chooses, and the lookup of their factors in
    /// the units table (Data/unitset.json: quantity → unit → { "A": factor, "B": offset }).
    /// Values are stored in the base unit of each quantity (the unit whose A is 1 and B is 0)
    /// and shown as stored × A + B.
    /// </summary>
    public static class UnitTable
    {
        /// <summary>
        /// Slot of the chosen unit in the project settings item (1001..1018), the quantity key
        /// used by UnitSettingWindow.GetA/GetB, and the label shown in the unit dialog.
        /// </summary>
        public static readonly IReadOnlyList<(int Slot, string Kind, string Label)> Quantities = new[]
        {
            (1001, "Temp", "Temperature"),
            (1002, "Presa", "Pressure (abs) / Pressure Drop"),
            (1003, "Presg", "Pressure (gauge)"),
            (1004, "Mflow", "Mass Flow Rate"),
            (1005, "Length", "Length"),
            (1006, "Density", "Density"),
            (1007, "Velocity", "Velocity"),
            (1008, "Area", "Area"),
            (1009, "Power", "Power"),
            (1010, "LVflow", "Volume Flow Rate (liquid)"),
            (1011, "GVflow", "Volume Flow Rate (gas)"),
            (1012, "Viscosity", "Viscosity"),
            (1013, "Surface", "Surface Tension"),
            (1014, "Wall", "Wall Roughness"),
            (1015, "Diameter", "Pipe Inside Diameter"),
            (1016, "Elevation", "Elevation"),
            (1017, "Level", "Level"),
            (1018, "Size", "Size"),
        };

        /// <summary>
        /// Factor and offset of <paramref name="unit"/> for the quantity; the unit name is matched
        /// exactly first, then ignoring case. An unknown quantity or unit gives (1, 0), the base
        /// unit.
        /// </summary>
        public static (double A, double B) Factor(Dictionary<string, Dictionary<string, Dictionary<string, double>>> table, string kind, string unit)
        {
            if (table == null || kind == null || unit == null || !table.TryGetValue(kind, out var units))
                return (1.0, 0.0);
            unit = unit.Trim();
            if (!units.TryGetValue(unit, out var f))
                f = units.FirstOrDefault(u => string.Equals(u.Key, unit, StringComparison.OrdinalIgnoreCase)).Value;
            if (f == null || !f.TryGetValue("A", out double a) || a == 0)
                return (1.0, 0.0);
            return (a, f.TryGetValue("B", out double b) ? b : 0.0);
        }
    }
}
