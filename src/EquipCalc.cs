using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    /// <summary>
    /// Calculation steps shared by the column, horizontal drum, reducer and flow element windows.
    /// They follow the sibling windows: a display value at N has its base-unit twin at N+1000,
    /// "&lt;empty&gt;" passes through unconverted, and the status codes go to Data[1091]
    /// prefixed with the kind ("coluC101", "reduE101", ...).
    /// </summary>
    internal static class EquipCalc
    {
        public static bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

        /// <summary>
        /// Whether the line run locked the pressure at <paramref name="index"/>, read as the check
        /// valve and vertical drum windows read it: the single lock in 1096 (LOCK_IN, LOCK_OUT,
        /// LOCK_PD), overridden by the multi lock in 1097 when there is one (LOCK_ALL, LOCK_IN_OUT,
        /// LOCK_OUT_PD, ...); in KV mode (1109 "True") the drop is locked; a vessel's operating
        /// pressure (1108) is locked by LOCK_OPER in 1097.
        /// </summary>
        public static bool IsPressureLocked(DrawingItem item, int index)
        {
            string Get(int i) => item.Data.Count > i ? item.Data[i] ?? "" : "";
            if (index == 1108) return Get(1097) == "LOCK_OPER";
            if (index == 1103 && Get(1109) == "True") return true;
            string code = Get(1097).StartsWith("LOCK_") ? Get(1097) : Get(1096);
            string part = index == 1101 ? "IN" : index == 1102 ? "OUT" : "PD";
            return code == "LOCK_ALL" || code.Split('_').Skip(1).Contains(part);
        }

        /// <summary>Display value at <paramref name="from"/> divided by the unit factor into <paramref name="to"/>.</summary>
        public static void ToBase(DrawingItem item, int from, int to, string quantity) =>
            item.Data[to] = item.Data[from] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[from]) / UnitSettingWindow.GetA(quantity)).ToString();

        /// <summary>Base value at <paramref name="from"/> multiplied by the unit factor into <paramref name="to"/>.</summary>
        public static void ToDisplay(DrawingItem item, int from, int to, string quantity) =>
            item.Data[to] = item.Data[from] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[from]) * UnitSettingWindow.GetA(quantity)).ToString();

        /// <summary>An entered pressure: kept "&lt;empty&gt;" when blank, else rebuilt from its base copy with 15 clean digits.</summary>
        public static void EnteredToDisplay(DrawingItem item, int baseIndex, int index, string quantity) =>
            item.Data[index] = item.Data[index] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[baseIndex]) * UnitSettingWindow.GetA(quantity));

        // ------------------------------------------------------------ in-line items (redu, flow)

        /// <summary>Plot, spool and elevation into base units; inlet, outlet and drop into 2101..2103 and the working copies 2104..2106.</summary>
        public static void InlineCalculations1(DrawingItem item)
        {
            ToBase(item, 997, 1997, "Length");
            ToBase(item, 998, 1998, "Length");
            ToBase(item, 999, 1999, "Diameter");
            ToBase(item, 1000, 2000, "Size");
            ToBase(item, 1001, 2001, "Elevation");
            ToBase(item, 1101, 2101, "Presg");
            ToBase(item, 1102, 2102, "Presg");
            ToBase(item, 1103, 2103, "Presa");
            ToBase(item, 1101, 2104, "Presg");
            ToBase(item, 1102, 2105, "Presg");
            ToBase(item, 1103, 2106, "Presa");
        }

        public static void InlineCalculations3(DrawingItem item)
        {
            ToDisplay(item, 2104, 1104, "Presg");
            ToDisplay(item, 2105, 1105, "Presg");
            ToDisplay(item, 2106, 1106, "Presa");
        }

        public static void InlineApplyUnitChange(DrawingItem item)
        {
            ToDisplay(item, 1997, 997, "Length");
            ToDisplay(item, 1998, 998, "Length");
            ToDisplay(item, 1999, 999, "Diameter");
            ToDisplay(item, 2000, 1000, "Size");
            ToDisplay(item, 2001, 1001, "Elevation");
            EnteredToDisplay(item, 2101, 1101, "Presg");
            EnteredToDisplay(item, 2102, 1102, "Presg");
            EnteredToDisplay(item, 2103, 1103, "Presa");
        }

        /// <summary>Base pressures 2104..2106 as numbers (NaN when not numeric), read before and after a step.</summary>
        public static (double In, double Out, double Drop) ReadPressures(DrawingItem shp) =>
            (double.TryParse(shp.Data[2104], out var a) ? a : double.NaN,
             double.TryParse(shp.Data[2105], out var b) ? b : double.NaN,
             double.TryParse(shp.Data[2106], out var c) ? c : double.NaN);

        /// <summary>Solves the one pressure that the relation in 1095 leaves open from the other two.</summary>
        public static void SolvePressureRelation(DrawingItem shp)
        {
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
                shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
            else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
                shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
            else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
                shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
        }

        /// <summary>
        /// Compares the pressures with those before the step: converged (C101) when every
        /// normalized change is under the project threshold (setting 52, else 0.001), a negative
        /// converged drop is a warning (W101), otherwise X101. The largest change goes to 1092.
        /// </summary>
        public static void FinishConvergence(DrawingItem shp, string kind, (double In, double Out, double Drop) before)
        {
            var after = ReadPressures(shp);
            double x1 = CalculationHelper.GetNormalizedDifference(after.In, before.In);
            double x2 = CalculationHelper.GetNormalizedDifference(after.Out, before.Out);
            double x3 = CalculationHelper.GetNormalizedDifference(after.Drop, before.Drop);
            double threshold = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var th) ? th : 0.001;
            bool converged = x1 < threshold && x2 < threshold && x3 < threshold;
            shp.Data[1091] = converged ? kind + "C101" : kind + "X101";
            shp.Data[1092] = Math.Max(Math.Max(x1, x2), x3).ToString();
            if (converged && after.Drop < 0)
                shp.Data[1091] = kind + "W101";
            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>The line entering the item (its 382 names the item) and the one leaving it (381).</summary>
        public static (DrawingItem In, DrawingItem Out) FindLines(DrawingItem shp, IEnumerable<DrawingItem> allItems)
        {
            bool IsLine(DrawingItem c) => c?.Data != null && c.Data.Count > 382 && c.Data[0].StartsWith("CON") &&
                                          (c.Data[1].StartsWith("prli") || c.Data[1].StartsWith("prnn"));
            return (allItems.FirstOrDefault(c => IsLine(c) && c.Data[382] == shp.Data[2]),
                    allItems.FirstOrDefault(c => IsLine(c) && c.Data[381] == shp.Data[2]));
        }

        /// <summary>Stream values of the inlet and outlet lines into the item's base slots 2131..2160.</summary>
        public static void CopyStreams(DrawingItem shp, DrawingItem inConn, DrawingItem outConn)
        {
            shp.Data[2131] = inConn.Data[114];
            shp.Data[2151] = outConn.Data[113];
            shp.Data[2133] = inConn.Data[130];
            shp.Data[2152] = outConn.Data[130];
            shp.Data[2135] = inConn.Data[112];
            shp.Data[2154] = outConn.Data[112];
            shp.Data[2136] = inConn.Data[127];
            shp.Data[2155] = outConn.Data[127];
            shp.Data[2140] = inConn.Data[128];
            shp.Data[2159] = outConn.Data[128];
            shp.Data[2142] = inConn.Data[334];
            // The vapour values exist only on a Newtonian line; for a node, Data[2134] and the other
            // fields keep their previous values.
            if (outConn.Data[1].StartsWith("prli"))
            {
                shp.Data[2134] = inConn.Data[146];
                shp.Data[2137] = inConn.Data[152];
                shp.Data[2138] = inConn.Data[143];
                shp.Data[2139] = inConn.Data[144];
                shp.Data[2141] = inConn.Data[145];
                shp.Data[2153] = outConn.Data[146];
                shp.Data[2156] = outConn.Data[148];
                shp.Data[2160] = outConn.Data[145];
            }
        }

        /// <summary>The copied stream values back into display units (1131..1160).</summary>
        public static void StreamsToDisplay(DrawingItem item)
        {
            ToDisplay(item, 2131, 1131, "Presg");
            ToDisplay(item, 2133, 1133, "Mflow");
            ToDisplay(item, 2134, 1134, "Mflow");
            TempToDisplay(item, 2135, 1135);
            ToDisplay(item, 2136, 1136, "Density");
            ToDisplay(item, 2137, 1137, "Density");
            // Molecular weight and Cp/Cv have no unit.
            item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[2138]).ToString();
            item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[2139]).ToString();
            ToDisplay(item, 2140, 1140, "Viscosity");
            ToDisplay(item, 2141, 1141, "Viscosity");
            ToDisplay(item, 2142, 1142, "Mflow");
            ToDisplay(item, 2151, 1151, "Presg");
            ToDisplay(item, 2152, 1152, "Mflow");
            ToDisplay(item, 2153, 1153, "Mflow");
            TempToDisplay(item, 2154, 1154);
            ToDisplay(item, 2155, 1155, "Density");
            ToDisplay(item, 2156, 1156, "Density");
            ToDisplay(item, 2159, 1159, "Viscosity");
            ToDisplay(item, 2160, 1160, "Viscosity");
        }

        private static void TempToDisplay(DrawingItem item, int from, int to) =>
            item.Data[to] = item.Data[from] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[from]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();

        /// <summary>
        /// The shared part of the error checks: N101 without both an inlet and an outlet among the
        /// connection slots 3..22 ("i..." / "o..."), the code suffix that 1090 holds.
        /// </summary>
        public static List<string> StartErrorCheck(DrawingItem item, string kind)
        {
            while (item.Data.Count <= 1091)
                item.Data.Add("");
            item.Data[1091] = "";
            var codes = new List<string>();
            var directions = Enumerable.Range(3, 20)
                .Select(i => item.Data[i]?.Trim() ?? "")
                .Where(s => !IsEmpty(s))
                .Select(s => char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')
                .ToList();
            if (directions.Count == 0 || directions.All(c => c == 'i') || directions.All(c => c == 'o'))
                codes.Add(kind + "N101");
            if (!IsEmpty(item.Data[1090]))
                codes.Add(kind + item.Data[1090]);
            return codes;
        }

        /// <summary>Stores the codes (R101 when none) and applies the state.</summary>
        public static void EndErrorCheck(DrawingItem item, string kind, List<string> codes)
        {
            if (codes.Count == 0)
                codes.Add(kind + "R101");
            item.Data[1091] = string.Join(",", codes);
            ApplyShapeState(item);
        }

        /// <summary>Field 4 of the first code's message is the shape's drawing state (122); the shape is then redrawn.</summary>
        public static void ApplyShapeState(DrawingItem item)
        {
            if (item == null) return;
            string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length == 0) return;
            if (AppSettings.ErrorMessages.TryGetValue(codes[0], out string message))
            {
                string[] parts = message.Split(',');
                if (parts.Length >= 4)
                    item.Data[122] = parts[3].Trim();
            }
            (Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
        }

        // ------------------------------------------------------------ vessels (colu, hdru)

        /// <summary>
        /// Vessel inputs into base units: plot, size and elevation, operating pressure 1108, the
        /// nozzle blocks of the kind (Level), nozzle heights 1013.., nozzle drops 1113.. and the
        /// nine liquid levels HHHH..LLLL (1003..1011). The kind's nozzle allocations start at
        /// <paramref name="allocationIndex"/>.
        /// </summary>
        public static void VesselCalculations1(DrawingItem item, int[] nozzleBlocks, int allocationIndex)
        {
            ToBase(item, 997, 1997, "Length");
            ToBase(item, 998, 1998, "Length");
            ToBase(item, 999, 1999, "Size");
            ToBase(item, 1000, 2000, "Size");
            ToBase(item, 1001, 2001, "Elevation");
            ToBase(item, 1108, 2108, "Presg");
            NozzleHeightInput(item, allocationIndex);
            for (int i = 0; i < 20; i++)
            {
                foreach (int b in nozzleBlocks)
                    ToBase(item, b + i, b + 1000 + i, "Level");
                ToBase(item, 1013 + i, 2013 + i, "Level");
                ToBase(item, 1113 + i, 2113 + i, "Presa");
            }
            for (int i = 0; i < 9; i++)
                ToBase(item, 1003 + i, 2003 + i, "Level");
        }

        public static void VesselCalculations3(DrawingItem item)
        {
            item.Data[1111] = CalculationHelper.ToBlank(item.Data[2111]) ? "-" : (CalculationHelper.ToDouble(item.Data[2111]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1112] = CalculationHelper.ToBlank(item.Data[2112]) ? "-" : (CalculationHelper.ToDouble(item.Data[2112]) * UnitSettingWindow.GetA("Density")).ToString();
            ToDisplay(item, 2109, 1109, "Presg");
        }

        public static void VesselApplyUnitChange(DrawingItem item, int[] nozzleBlocks)
        {
            ToDisplay(item, 1997, 997, "Length");
            ToDisplay(item, 1998, 998, "Length");
            ToDisplay(item, 1999, 999, "Size");
            ToDisplay(item, 2000, 1000, "Size");
            ToDisplay(item, 2001, 1001, "Elevation");
            item.Data[1108] = item.Data[2108] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Presg"));
            for (int i = 0; i < 20; i++)
            {
                foreach (int b in nozzleBlocks)
                    ToDisplay(item, b + 1000 + i, b + i, "Level");
                ToDisplay(item, 2013 + i, 1013 + i, "Level");
                ToDisplay(item, 2113 + i, 1113 + i, "Presa");
            }
            for (int i = 0; i < 9; i++)
                ToDisplay(item, 2003 + i, 1003 + i, "Level");
        }

        /// <summary>
        /// One step of the vessel: densities of the entering streams, operating pressure 2109 and
        /// the nozzle pressures 2133..2152. Converged when 2109 changed less than the threshold.
        /// <paramref name="topIndex"/> is the base slot of the vessel's vertical extent (the
        /// column's height 2000, the horizontal drum's diameter 1999).
        /// </summary>
        public static void VesselCalculations2(DrawingItem shp, List<DrawingItem> allItems, string kind, int topIndex)
        {
            double before = double.TryParse(shp.Data[2109], out var p1) ? p1 : double.NaN;
            GetDensity(shp, allItems);
            GetOperatingPressure(shp, allItems, topIndex);
            GetNozzlePressure(shp, topIndex);
            double after = double.TryParse(shp.Data[2109], out var p2) ? p2 : double.NaN;
            double diff = CalculationHelper.GetNormalizedDifference(after, before);
            double limit = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var l) ? l : 0.001;
            shp.Data[1091] = diff < limit ? kind + "C101" : kind + "X101";
            shp.Data[1092] = diff.ToString();
            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>Vessel errors: N101/1090 as for every shape, E101 while neither inlet nor outlet pressure source is set.</summary>
        public static void CheckVesselErrors(DrawingItem item, string kind)
        {
            if (item == null) return;
            var codes = StartErrorCheck(item, kind);
            if (IsEmpty(item.Data[1098]?.Trim()) | IsEmpty(item.Data[1099]?.Trim()))
                codes.Add(kind + "E101");
            EndErrorCheck(item, kind, codes);
        }

        /// <summary>A Top or Bottom nozzle (allocation at allocationIndex+i) takes its height from its drawn flange.</summary>
        private static void NozzleHeightInput(DrawingItem item, int allocationIndex)
        {
            for (int i = 0; i < 20; i++)
            {
                string allocation = item.Data[allocationIndex + i] ?? "";
                if (!allocation.Equals("Top", StringComparison.OrdinalIgnoreCase) && !allocation.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                    continue;
                double? flangeY = Shape3DRenderer.GetNozzleFlangeY(item, i + 1);
                if (flangeY.HasValue)
                    item.Data[1013 + i] = ((flangeY.Value - CalculationHelper.ToDouble(item.Data[2001])) * UnitSettingWindow.GetA("Level")).ToString("G6");
            }
        }

        /// <summary>Flow-weighted liquid (2112) and gas (2111) densities of the entering lines, each physical line once.</summary>
        private static void GetDensity(DrawingItem shp, List<DrawingItem> allItems)
        {
            double wSum = 0, wRho = 0, gSum = 0, gRho = 0;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 3; i <= 22; i++)
            {
                string val = shp.Data[i] ?? "";
                if (!val.StartsWith("i", StringComparison.OrdinalIgnoreCase)) continue;
                DrawingItem physical = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, val);
                if (physical?.Data == null || physical.Data.Count <= 152 || !visited.Add(physical.Id)) continue;
                if (double.TryParse(physical.Data[130], out double w) && double.TryParse(physical.Data[127], out double rho) && w > 0)
                {
                    wSum += w;
                    wRho += w * rho;
                }
                if (double.TryParse(physical.Data[146], out double qg) && double.TryParse(physical.Data[152], out double rhoG) && qg > 0)
                {
                    gSum += qg;
                    gRho += qg * rhoG;
                }
            }
            shp.Data[2111] = gSum > 0 ? (gRho / gSum).ToString() : "<empty>";
            shp.Data[2112] = wSum > 0 ? (wRho / wSum).ToString() : "<empty>";
        }

        private static readonly Dictionary<string, int> LevelSlots = new()
        {
            ["HHHH"] = 2003, ["HHH"] = 2004, ["HH"] = 2005, ["H"] = 2006, ["N"] = 2007,
            ["L"] = 2008, ["LL"] = 2009, ["LLL"] = 2010, ["LLLL"] = 2011
        };

        /// <summary>
        /// The entered operating pressure (2108), else the pressure carried back from the line
        /// named in 1101 (inlet) or 1102 (outlet) through the gas and liquid columns between its
        /// nozzle and the vessel top.
        /// </summary>
        private static void GetOperatingPressure(DrawingItem shp, List<DrawingItem> allItems, int topIndex)
        {
            // Each nozzle's liquid level (2033+i) is the height of the level it is set to (1033+i).
            for (int i = 0; i < 20; i++)
                if (LevelSlots.TryGetValue(shp.Data[1033 + i]?.Trim() ?? "", out int source))
                    shp.Data[2033 + i] = shp.Data[source];

            if (!IsEmpty(shp.Data[1108]))
            {
                shp.Data[2109] = shp.Data[2108];
                return;
            }
            shp.Data[2109] = "<empty>";
            foreach (var (slotName, pressureIndex, sign) in new[] { (1101, 114, -1.0), (1102, 113, 1.0) })
            {
                if (IsEmpty(shp.Data[slotName])) continue;
                DrawingItem pipe = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, shp.Data[slotName]);
                int slot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shp, allItems, pipe);
                if (pipe?.Data == null || pipe.Data.Count <= 114 || slot < 3 || !double.TryParse(pipe.Data[pressureIndex], out double pipeP))
                {
                    shp.Data[2109] = "<empty>";
                    return;
                }
                double nozV = D(shp, slot + 2010), nozB = D(shp, slot + 2110), level = D(shp, slot + 2030);
                double gas = D(shp, 2111), liquid = D(shp, 2112), top = D(shp, topIndex), bottom = D(shp, 2001);
                double? flange = FlangeElevation(shp, 2510 + slot);
                double hv = flange.HasValue ? bottom - flange.Value : -nozV;
                // Below the level the column above the nozzle is gas down to the level and liquid
                // below it; above the level it is gas only (density × height / 10000).
                double p = nozV <= level
                    ? pipeP + sign * nozB - gas * (top - level) / 10000 - liquid * (level + hv) / 10000
                    : pipeP + sign * nozB - gas * (top + hv) / 10000;
                shp.Data[2109] = p.ToString();
            }
        }

        /// <summary>Pressure at each connected nozzle: operating pressure, its own drop (added at an inlet, taken at an outlet) and the static head.</summary>
        private static void GetNozzlePressure(DrawingItem shp, int topIndex)
        {
            double gas = D(shp, 2111), liquid = D(shp, 2112), top = D(shp, topIndex), oper = D(shp, 2109), bottom = D(shp, 2001);
            for (int i = 0; i < 20; i++)
            {
                double nozV = D(shp, 2013 + i), nozP = D(shp, 2113 + i), level = D(shp, 2033 + i);
                double? flange = FlangeElevation(shp, 2513 + i);
                double hv = flange.HasValue ? bottom - flange.Value : -nozV;
                string conn = shp.Data[3 + i] ?? "";
                double sign = conn.StartsWith("i") ? 1 : conn.StartsWith("o") ? -1 : 0;
                double p = sign == 0 ? 0
                    : nozV <= level
                        ? oper + sign * nozP + gas * (top - level) / 10000 + liquid * (level + hv) / 10000
                        : oper + sign * nozP + gas * (top + hv) / 10000;
                shp.Data[2133 + i] = p.ToString();
            }
        }

        private static double D(DrawingItem shp, int index) =>
            index < shp.Data.Count && double.TryParse(shp.Data[index], out var v) ? v : 0;

        private static double? FlangeElevation(DrawingItem shp, int index)
        {
            if (shp?.Data == null || shp.Data.Count <= index) return null;
            var pos = Connector3DRenderer.ParseFlangePosition(shp.Data[index]);
            return pos.HasValue && float.IsFinite(pos.Value.Y) ? pos.Value.Y : null;
        }
    }
}
