/*
 * Fills each display slot 1xxx of an item's Data with the value from its stored slot 2xxx, which
 * is 1000 higher. Each number is multiplied by a factor from UnitSettingWindow.GetA for its
 * quantity key; temperatures also get the offset from GetB. The placeholder strings "<empty>" and
 * "-" are carried over unchanged, so a missing value stays marked as missing. The stored slots it
 * reads include those that compCalculations2 in this class writes, so the displayed values follow
 * that method's latest results.
 */
using System.Windows;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class compWindow
    {
        public static void compCalculations3(DrawingItem item)
        {
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
            // Slot 2108 uses "-" rather than "<empty>" as its placeholder, the same text
            // compCalculations2 writes there before it tries to compute a value.
            item.Data[1108] = item.Data[2108] == "-" ? "-" :
                (CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1131] = item.Data[2131] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2131]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1133] = item.Data[2133] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2133]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1134] = item.Data[2134] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2134]) * UnitSettingWindow.GetA("Mflow")).ToString();
            // Temperature is the one quantity converted as stored * A + B rather than by a factor
            // alone; for example, 20 with A = 1.8 and B = 32 shows as 68.
            item.Data[1135] = item.Data[2135] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2135]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            item.Data[1136] = item.Data[2136] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2136]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1137] = item.Data[2137] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2137]) * UnitSettingWindow.GetA("Density")).ToString();
            // Slots 1138 and 1139 get no factor, so the number only goes through a parse and a
            // ToString round trip, which can change its text format but not its value.
            item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2138]).ToString();
            item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2139]).ToString();
            // Both viscosity slots use the same key, as do the paired density slots above, so
            // changing one unit setting changes both displayed values.
            item.Data[1140] = item.Data[2140] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2140]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1141] = item.Data[2141] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2141]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1142] = item.Data[2142] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2142]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1143] = item.Data[2143] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2143]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1144] = item.Data[2144] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2144]) * UnitSettingWindow.GetA("GVflow")).ToString();
            // The 115x and 116x slots hold the values compCalculations2 copies from the back
            // connection, converted with the same keys as their front counterparts in 113x and
            // 114x.
            item.Data[1151] = item.Data[2151] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2151]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1152] = item.Data[2152] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2152]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1153] = item.Data[2153] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2153]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1154] = item.Data[2154] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2154]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            item.Data[1155] = item.Data[2155] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2155]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1156] = item.Data[2156] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2156]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1159] = item.Data[2159] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2159]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1160] = item.Data[2160] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2160]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            // Like 1138 and 1139, slot 1120 is only reformatted, with no factor applied.
            item.Data[1120] = item.Data[2120] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2120]).ToString();
            // Because && binds tighter than ||, this shows "-" either when 2121 is "-" or when
            // 1109 is not "Curve" and 1124 is "<empty>"; in that second case it shows "-" even if
            // 2121 holds a number.
            item.Data[1121] = (item.Data[1109] != "Curve" &&
                               item.Data[1124] == "<empty>") ||
                              item.Data[2121] == "-" ? "-" :
                (CalculationHelper.ToDouble(item.Data[2121]) * UnitSettingWindow.GetA("Power")).ToString();
            // Slot 2122 uses "-" as its placeholder, matching the "-" that compCalculations2
            // writes when it cannot compute a power.
            item.Data[1122] = item.Data[2122] == "-" ? "-" :
                (CalculationHelper.ToDouble(item.Data[2122]) * UnitSettingWindow.GetA("Power")).ToString();
            item.Data[1123] = item.Data[2123] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2123]) * UnitSettingWindow.GetA("Presg")).ToString();
            // Both placeholders map to "-" here, so an "<empty>" in 2125 is shown as "-", not
            // passed through.
            item.Data[1125] = item.Data[2125] == "<empty>" ||
                              item.Data[2125] == "-" ? "-" :
                CalculationHelper.ToDouble(item.Data[2125]).ToString();
          
            // The 12xx block converts a second group of stored slots in the same way; 1202 is only
            // reformatted, while 1201 uses the Elevation factor.
            item.Data[1201] = item.Data[2201] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2201]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1202] = item.Data[2202] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2202]).ToString();
            // Slots 2203 and 2204 both use the Power factor; in Curve mode compCalculations2
            // copies them into 2122 and 2121, which are converted above.
            item.Data[1203] = item.Data[2203] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2203]) * UnitSettingWindow.GetA("Power")).ToString();
            item.Data[1204] = item.Data[2204] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2204]) * UnitSettingWindow.GetA("Power")).ToString();
            // Slots 1210 through 1219 all use the GVflow factor, so each shows a stored number
            // scaled the same way.
            item.Data[1210] = item.Data[2210] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2210]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1211] = item.Data[2211] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2211]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1212] = item.Data[2212] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2212]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1213] = item.Data[2213] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2213]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1214] = item.Data[2214] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2214]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1215] = item.Data[2215] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2215]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1216] = item.Data[2216] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2216]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1217] = item.Data[2217] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2217]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1218] = item.Data[2218] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2218]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1219] = item.Data[2219] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2219]) * UnitSettingWindow.GetA("GVflow")).ToString();
            // Slots 1220 through 1229 all use the Elevation factor, the same key as 1108 and 1201.
            item.Data[1220] = item.Data[2220] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2220]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1221] = item.Data[2221] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2221]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1222] = item.Data[2222] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2222]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1223] = item.Data[2223] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2223]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1224] = item.Data[2224] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2224]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1225] = item.Data[2225] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2225]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1226] = item.Data[2226] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2226]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1227] = item.Data[2227] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2227]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1228] = item.Data[2228] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2228]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1229] = item.Data[2229] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2229]) * UnitSettingWindow.GetA("Elevation")).ToString();
        }
    }
}
