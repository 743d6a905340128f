/*
 * Converts a pump item's stored values into the display unit system and writes them back into the
 * same item. Each quantity is read from a slot 1000 above its target in item.Data (2104 feeds
 * 1104, 1843 feeds 843). It is multiplied by the factor UnitSettingWindow.GetA returns for that
 * quantity's category key, turned back into a string and stored, with temperatures also adding
 * GetB's offset. The marker strings "<empty>" and "-" pass through unconverted, and some results
 * are forced to "-" when fields they depend on are missing. pumpApplyUnitChange then asks any open
 * pumpWindow bound to the same item to reload its curve data on the UI thread.
 */
using OBLELIX.Models;
using OBLELIX.Utils;
using System.Collections.Generic; // List<string> 사용
using System.Linq; // FirstOrDefault 사용

namespace OBLELIX
{
    public partial class pumpWindow
    {
        // 펌프 계산 명령
        public static void pumpCalculations3(DrawingItem item)
        {
            // 입, 출력 연산
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString(); // Inlet Gauge Pressure
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString(); // Inlet Abs Pressure
            // 1106 is scaled with the "Presa" key while 1104 and 1105 above use "Presg"; the key
            // alone decides which factor a field gets.
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString(); // Sat Pressure
            item.Data[1108] = item.Data[2108] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Eye Elevation
            // 1110 is written here from 2110, but the gates of 1116 to 1118 below test the source
            // slot 2110, not this converted copy.
            item.Data[1110] = item.Data[2110] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2110]) * UnitSettingWindow.GetA("Elevation")).ToString(); // NPSH avail

            // 2111 matters beyond this line: the developed-pressure results 1116 and 1118 become
            // "-" when it is "<empty>".
            item.Data[1111] = item.Data[2111] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2111]) * UnitSettingWindow.GetA("Presg")).ToString(); // Outet Gauge Pressure
            // 1112 must be written before 1114, since the shutoff-head rule reads this freshly
            // converted slot; it holds "<empty>" whenever 2112 did.
            item.Data[1112] = item.Data[2112] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2112]) * UnitSettingWindow.GetA("Presa")).ToString(); // Shutoff Pressure
            item.Data[1113] = item.Data[2113] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2113]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Eye Elevation
            // Shutoff head uses "-" as its missing marker, not "<empty>". It becomes "-" when the
            // converted shutoff pressure is "<empty>" or its own source is "-". Example: 2112 =
            // "<empty>" makes 1112 "<empty>" above, so 1114 is "-" even if 2114 holds a number.
            item.Data[1114] = item.Data[1112] == "<empty>" || item.Data[2114] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Elevation")).ToString();  // Shutoff Head
            item.Data[1115] = item.Data[2115] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("Elevation")).ToString();   // Tatal Developed Head
            // Total developed pressure needs both 2111 and 2110 to be present. If either is
            // "<empty>", or 2116 is already "-", the stored value is "-".
            item.Data[1116] = (item.Data[2111] == "<empty>" || item.Data[2110] == "<empty>" || item.Data[2116] == "-") ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2116]) * UnitSettingWindow.GetA("Presg")).ToString(); // Total Developed Pressure
            // The gate tests 2123 in place of 2111, together with 2110, and like the line above it
            // reads source slots, not the converted ones.
            item.Data[1117] = (item.Data[2123] == "<empty>" || item.Data[2110] == "<empty>" || item.Data[2117] == "-") ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2117]) * UnitSettingWindow.GetA("Presg")).ToString(); // Diff Outlet Pressure
            // This shares the 2111/2110 gate of 1116, so both fields turn to "-" together when
            // either source is "<empty>".
            item.Data[1118] = (item.Data[2111] == "<empty>" || item.Data[2110] == "<empty>" || item.Data[2118] == "-") ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2118]) * UnitSettingWindow.GetA("Presg")).ToString(); // % Rated Developed Pressure
            // The value comes from 2119, but the condition tests 2117 and 2118. This field is
            // therefore "-" whenever either of those sources is "-".
            item.Data[1119] = (item.Data[2117] == "-" || item.Data[2118] == "-") ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2119]) * UnitSettingWindow.GetA("Presg")).ToString(); // % Rated Diff Outlet Pressure
            item.Data[1120] = item.Data[2120] == "-" ? "-" : OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2120]).ToString(); // Pump Efficiency
            // The ternary is inverted compared with its neighbours. A number is stored only when
            // slot 1109 is "Curve" or slot 1124 holds something other than "<empty>", and 2121 is
            // not "-". 1109 and 1124 are read from the 1000 range and are not written in this
            // method, so they must already be set when it is called.
            item.Data[1121] = ((item.Data[1109] == "Curve" || item.Data[1124] != "<empty>") && item.Data[2121] != "-") ? (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2121]) * UnitSettingWindow.GetA("Power")).ToString() : "-";  // Calculate Absorbed Power
            item.Data[1122] = item.Data[2122] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2122]) * UnitSettingWindow.GetA("Power")).ToString();  // Driver Power
            item.Data[1123] = item.Data[2123] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2123]) * UnitSettingWindow.GetA("Presg")).ToString();  // Differencial Power
            // MTBF, like efficiency, is only re-formatted, with "-" as its missing marker.
            item.Data[1125] = item.Data[2125] == "-" ? "-" : OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2125]).ToString();  // MTBF
            item.Data[1131] = item.Data[2131] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2131]) * UnitSettingWindow.GetA("Presg")).ToString(); // MDMT 
            // The mass-flow fields 1133, 1134, 1142, 1152 and 1153 all use the "Mflow" factor.
            item.Data[1133] = item.Data[2133] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2133]) * UnitSettingWindow.GetA("Mflow")).ToString(); // Inlet Mass Flow
            item.Data[1134] = item.Data[2134] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2134]) * UnitSettingWindow.GetA("Mflow")).ToString(); // Outlet Mass Flow               
            // Temperature is an affine conversion: value * GetA("Temp") + GetB("Temp"). Example:
            // source "10" with A = 2 and B = 5 stores "25". An "<empty>" source skips both terms.
            item.Data[1135] = item.Data[2135] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2135]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString(); // Inlet Temperature
            item.Data[1136] = item.Data[2136] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2136]) * UnitSettingWindow.GetA("Density")).ToString(); // Inlet Density
            item.Data[1137] = item.Data[2137] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2137]) * UnitSettingWindow.GetA("Density")).ToString(); // Outlet Density
            // Compressibility values get no factor, so they are only parsed and re-formatted.
            item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2138]).ToString();   // Inlet Compressibility
            item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2139]).ToString();   // Outlet Compressibility
            // Viscosity slots 1140, 1141, 1159 and 1160 share the "Viscosity" factor.
            item.Data[1140] = item.Data[2140] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2140]) * UnitSettingWindow.GetA("Viscosity")).ToString(); // Inlet Dynamic Viscosity
            item.Data[1141] = item.Data[2141] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2141]) * UnitSettingWindow.GetA("Viscosity")).ToString(); // Outlet Dynamic Viscosity
            item.Data[1142] = item.Data[2142] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2142]) * UnitSettingWindow.GetA("Mflow")).ToString(); // MDFR
            // Volumetric flows use the "LVflow" key, the same key that covers the flow block 1210
            // to 1219 further down.
            item.Data[1143] = item.Data[2143] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2143]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Inlet Volumetric Flow
            item.Data[1144] = item.Data[2144] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2144]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Outlet Volumetric Flow
            item.Data[1151] = item.Data[2151] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2151]) * UnitSettingWindow.GetA("Presg")).ToString(); // MAOP 
            item.Data[1152] = item.Data[2152] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2152]) * UnitSettingWindow.GetA("Mflow")).ToString(); // Mass flow selected speed
            item.Data[1153] = item.Data[2153] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2153]) * UnitSettingWindow.GetA("Mflow")).ToString(); // Mass flow selected speed
            // Process temperature repeats the affine rule of 1135, including the GetB offset.
            item.Data[1154] = item.Data[2154] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2154]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString(); // Process Temperature
            item.Data[1155] = item.Data[2155] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2155]) * UnitSettingWindow.GetA("Density")).ToString(); // Process Density
            item.Data[1156] = item.Data[2156] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2156]) * UnitSettingWindow.GetA("Density")).ToString(); // Pump Density
            item.Data[1159] = item.Data[2159] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2159]) * UnitSettingWindow.GetA("Viscosity")).ToString(); // Process Dynamic Viscosity
            item.Data[1160] = item.Data[2160] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2160]) * UnitSettingWindow.GetA("Viscosity")).ToString(); // Pump Dynamic Viscosity

            // The block 1201 to 1229 follows the plain "<empty>" rule; 1202 is the only slot in it
            // without a unit factor.
            item.Data[1201] = item.Data[2201] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2201]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Head Differencial
            item.Data[1202] = item.Data[2202] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2202])).ToString(); // Efficiency Differencial
            item.Data[1203] = item.Data[2203] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2203]) * UnitSettingWindow.GetA("Power")).ToString(); // Power Differencial
            item.Data[1204] = item.Data[2204] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2204]) * UnitSettingWindow.GetA("Power")).ToString(); // Driver power Differencial
            // Flow block 1210 to 1219 scales by "LVflow".
            item.Data[1210] = item.Data[2210] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2210]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Normal Infow
            item.Data[1211] = item.Data[2211] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2211]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Minimun Infow
            item.Data[1212] = item.Data[2212] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2212]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Design Infow
            item.Data[1213] = item.Data[2213] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2213]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Rated Flow
            item.Data[1214] = item.Data[2214] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2214]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Minimum Flow
            item.Data[1215] = item.Data[2215] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2215]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Maximum Flow
            item.Data[1216] = item.Data[2216] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2216]) * UnitSettingWindow.GetA("LVflow")).ToString(); // min stable flow
            item.Data[1217] = item.Data[2217] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2217]) * UnitSettingWindow.GetA("LVflow")).ToString(); // max stable flow
            item.Data[1218] = item.Data[2218] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2218]) * UnitSettingWindow.GetA("LVflow")).ToString(); // oper device flow
            item.Data[1219] = item.Data[2219] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2219]) * UnitSettingWindow.GetA("LVflow")).ToString(); // max speed flow
            // Head block 1220 to 1229 scales by "Elevation"; the same assignments reappear
            // unchanged in pumpApplyUnitChange.
            item.Data[1220] = item.Data[2220] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2220]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Normal Propated Head
            item.Data[1221] = item.Data[2221] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2221]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Minimun Propated Head
            item.Data[1222] = item.Data[2222] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2222]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Design Propated Head
            item.Data[1223] = item.Data[2223] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2223]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Other Propated Head
            item.Data[1224] = item.Data[2224] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2224]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Rated Propated Head
            item.Data[1225] = item.Data[2225] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2225]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Maximun Propated Head
            item.Data[1226] = item.Data[2226] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2226]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Zero Propated Head
            item.Data[1227] = item.Data[2227] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2227]) * UnitSettingWindow.GetA("Elevation")).ToString(); // NPSH Propated Head
            item.Data[1228] = item.Data[2228] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2228]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Shutoff Propated Head
            // Unlike pumpApplyUnitChange, this method ends without asking an open window to
            // reload.
            item.Data[1229] = item.Data[2229] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2229]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Eye Elevation Propated Head
        }

        /// <summary>
        /// Recomputes a wider set of display values than pumpCalculations3, including slots it
        /// never writes (843 to 862, 991 to 1001, 1101 to 1103, 1107, 1240 to 1243). It then
        /// reloads curve data in any open window bound to the item. Several fields shared with
        /// pumpCalculations3 use simpler gates here: 1114, 1116 and 1121 test only their own source
        /// for "-".
        /// </summary>
        public static void pumpApplyUnitChange(DrawingItem item)
        {
            // Twenty consecutive level slots are converted: i runs 0 to 19, so targets 843 to 862
            // read sources 1843 to 1862, all with the "Level" factor. Example: i = 5 reads 1848
            // and writes 848.
            for (int i = 0; i < 20; i++)
            {
                item.Data[843 + i] = item.Data[1843 + i] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")).ToString(); // eVOL 개방레벨
            }

            // Slots 991, 992 and 1001 are scaled with the "Elevation" key and keep the 1000-offset
            // rule, so 991 reads 1991.
            item.Data[991] = item.Data[1991] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1991]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Mixer Temp Switch Point
            item.Data[992] = item.Data[1992] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1992]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Hot Return Temp
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Differencial Offtake
            // Distances use the "Length" factor and the two outside diameters below use "Size".
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString(); // Inlet Distance
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString(); // Outlet Distance
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Size")).ToString(); // Inlet Outside D
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString(); // Outlet Outside D

            // These three pressures test the target slot itself for "<empty>" rather than the
            // source. Once 1101 holds "<empty>" it keeps it; otherwise it is recomputed from 2101.
            // Their text comes from CalculationHelper.ToCleanDoubleString15 rather than
            // double.ToString.
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg")); // Suction Pressure
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg")); // Inlet Gauge Pressure
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa")); // Inlet Abs Pressure
            // 1107 is converted only here, never in pumpCalculations3.
            item.Data[1107] = item.Data[2107] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2107]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Tatal Developed Head
            item.Data[1110] = item.Data[2110] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2110]) * UnitSettingWindow.GetA("Elevation")).ToString(); // NPSH avail
            // 1111, 1112, 1117 to 1119 and 1123 are formatted through ToCleanDoubleString15,
            // whereas the head and power values keep plain ToString.
            item.Data[1111] = item.Data[2111] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2111]) * UnitSettingWindow.GetA("Presg")); // Outlet Gauge Pressure
            item.Data[1112] = item.Data[2112] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2112]) * UnitSettingWindow.GetA("Presa")); // Shutoff Pressure
            item.Data[1113] = item.Data[2113] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2113]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Eye Elevation
            // Here 1114 depends only on its own source. With 2112 "<empty>" but 2114 numeric, this
            // method stores a number where pumpCalculations3 stores "-".
            item.Data[1114] = item.Data[2114] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Shutoff Head
            item.Data[1115] = item.Data[2115] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Tatal Developed Head
            // 1116 drops the 2111/2110 gate used in pumpCalculations3 and tests only 2116 for "-".
            item.Data[1116] = item.Data[2116] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2116]) * UnitSettingWindow.GetA("Presg")).ToString(); // Total Developed Pressure
            item.Data[1117] = item.Data[2117] == "-" ? "-" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2117]) * UnitSettingWindow.GetA("Presg")); // Diff Outlet Pressure
            item.Data[1118] = item.Data[2118] == "-" ? "-" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2118]) * UnitSettingWindow.GetA("Presg")); // % Rated Developed Pressure
            item.Data[1119] = item.Data[2119] == "-" ? "-" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2119]) * UnitSettingWindow.GetA("Presg")); // % Rated Diff Outlet Pressure
            // Absorbed power is converted whenever 2121 is not "-", without the check on 1109 and
            // 1124 that pumpCalculations3 applies.
            item.Data[1121] = item.Data[2121] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2121]) * UnitSettingWindow.GetA("Power")).ToString();  // Calculate Absorbed Power
            item.Data[1122] = item.Data[2122] == "-" ? "-" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2122]) * UnitSettingWindow.GetA("Power")).ToString();  // Driver Power
            item.Data[1123] = item.Data[2123] == "<empty>" ? "<empty>" : OBLELIX.Utils.CalculationHelper.ToCleanDoubleString15(OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2123]) * UnitSettingWindow.GetA("Presg")); // Differencial Power
            // The 1201 to 1229 block repeats pumpCalculations3 exactly, so either method leaves
            // these slots in the same state.
            item.Data[1201] = item.Data[2201] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2201]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Head Differencial
            item.Data[1202] = item.Data[2202] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2202])).ToString(); // Efficiency Differencial
            item.Data[1203] = item.Data[2203] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2203]) * UnitSettingWindow.GetA("Power")).ToString(); // Power Differencial
            item.Data[1204] = item.Data[2204] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2204]) * UnitSettingWindow.GetA("Power")).ToString(); // Driver power Differencial
            item.Data[1210] = item.Data[2210] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2210]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Normal Infow
            item.Data[1211] = item.Data[2211] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2211]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Minimun Infow
            item.Data[1212] = item.Data[2212] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2212]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Design Infow
            item.Data[1213] = item.Data[2213] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2213]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Rated Flow
            item.Data[1214] = item.Data[2214] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2214]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Minimum Flow
            item.Data[1215] = item.Data[2215] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2215]) * UnitSettingWindow.GetA("LVflow")).ToString(); // Maximum Flow
            item.Data[1216] = item.Data[2216] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2216]) * UnitSettingWindow.GetA("LVflow")).ToString(); // min stable flow
            item.Data[1217] = item.Data[2217] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2217]) * UnitSettingWindow.GetA("LVflow")).ToString(); // max stable flow
            item.Data[1218] = item.Data[2218] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2218]) * UnitSettingWindow.GetA("LVflow")).ToString(); // oper device flow
            item.Data[1219] = item.Data[2219] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2219]) * UnitSettingWindow.GetA("LVflow")).ToString(); // max speed flow
            item.Data[1220] = item.Data[2220] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2220]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Normal Propated Head
            item.Data[1221] = item.Data[2221] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2221]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Minimun Propated Head
            item.Data[1222] = item.Data[2222] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2222]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Design Propated Head
            item.Data[1223] = item.Data[2223] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2223]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Other Propated Head
            item.Data[1224] = item.Data[2224] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2224]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Rated Propated Head
            item.Data[1225] = item.Data[2225] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2225]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Maximun Propated Head
            item.Data[1226] = item.Data[2226] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2226]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Zero Propated Head
            item.Data[1227] = item.Data[2227] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2227]) * UnitSettingWindow.GetA("Elevation")).ToString(); // NPSH Propated Head
            item.Data[1228] = item.Data[2228] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2228]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Shutoff Propated Head
            item.Data[1229] = item.Data[2229] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2229]) * UnitSettingWindow.GetA("Elevation")).ToString(); // Eye Elevation Propated Head

            // The two capacities use "LVflow" and the two setpoints "Elevation"; these four slots
            // are converted only by this method.
            item.Data[1240] = item.Data[2240] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2240]) * UnitSettingWindow.GetA("LVflow")).ToString(); // DPV1 capacity
            item.Data[1241] = item.Data[2241] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2241]) * UnitSettingWindow.GetA("LVflow")).ToString(); // DPV2 capacity
            item.Data[1242] = item.Data[2242] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2242]) * UnitSettingWindow.GetA("Elevation")).ToString(); // DPV1 Setpoint
            item.Data[1243] = item.Data[2243] == "<empty>" ? "<empty>" : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2243]) * UnitSettingWindow.GetA("Elevation")).ToString(); // DPV2 Setpoint

            // Dispatcher.Invoke runs the window lookup on the UI thread and blocks the caller
            // until it finishes, because WPF windows belong to that thread. This lets the method
            // be called from a background thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Windows are matched by Tag. Comparing object with == is by reference, so only a
                // window whose Tag is this very DrawingItem instance matches, and FirstOrDefault
                // takes the first if several do.
                var pmpWindow = System.Windows.Application.Current.Windows
                .OfType<pumpWindow>()
                .FirstOrDefault(w => w.Tag == item);

                // With no matching window open, the converted values stay in the item and nothing
                // is reloaded.
                if (pmpWindow != null)
                {
                    // The reload runs after every slot above is written, so
                    // LoadCurveDataFromCurrentItem reads the values after conversion, not before.
                    pmpWindow.LoadCurveDataFromCurrentItem();
                }
            });
        }
    }
}
