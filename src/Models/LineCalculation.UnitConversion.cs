/*
 * Moves a connector item's values between internal columns and display columns of its string list
 * Data, using the unit factors from UnitSettingWindow. prliApplyUnitChange and prliCalculations3
 * turn internal values into display ones: each value is multiplied by GetA for its unit
 * (temperature also adds GetB), and a blank becomes "<empty>" or "-". prliCalculations1 and
 * prnnCalculations1 do the reverse for user-entered columns, subtracting GetB and dividing by
 * GetA. For most columns the internal index is the display index plus 105. The JSON route payload
 * gets its own Length conversion, always starting from its internal column so that a later unit
 * change starts from the same stored values.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// Copies calculated results from internal columns into display columns; each value is
        /// multiplied by its unit factor, and a blank source gives "-" instead. Columns that only
        /// apply to two-phase flow depend on the phase text in Data[5], so that must be written
        /// first.
        /// </summary>
        public void prliCalculations3(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            // Data[5] comes first because every "2PH" test below reads it. An "<empty>" phase
            // turns into "-", which never equals "2PH", so all two-phase columns then take their
            // fallback.
            connectorItem.Data[5] = connectorItem.Data[110]=="<empty>" ? "-" : Utils.CalculationHelper.ToStringCustom(connectorItem.Data[110]);
            // Display value = internal value × GetA(unit); for example, internal 2 with a Presg
            // factor of 10 gives "20". Columns 5, 8 and 9 test for the literal "<empty>", while
            // most later columns use ToBlank.
            connectorItem.Data[8] = connectorItem.Data[113] == "<empty>" ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[113]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[9] = connectorItem.Data[114] == "<empty>" ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[114]) * UnitSettingWindow.GetA("Presg")).ToString();

            // These three use an offset of 10 (362→352, and so on), not the 105 used by most
            // columns.
            connectorItem.Data[352] = Utils.CalculationHelper.ToBlank(connectorItem.Data[362]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[362]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[353] = Utils.CalculationHelper.ToBlank(connectorItem.Data[363]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[363]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[354] = Utils.CalculationHelper.ToBlank(connectorItem.Data[364]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[364]) * UnitSettingWindow.GetA("Length")).ToString();


            // Column 15 is scaled by the Elevation factor, and 16 by Length, even though both are
            // distances.
            connectorItem.Data[15] = Utils.CalculationHelper.ToBlank(connectorItem.Data[120]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[120]) * UnitSettingWindow.GetA("Elevation")).ToString();
            connectorItem.Data[16] = Utils.CalculationHelper.ToBlank(connectorItem.Data[121]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[121]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[17] = Utils.CalculationHelper.ToBlank(connectorItem.Data[122]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[122]) * UnitSettingWindow.GetA("Diameter")).ToString();

            // prliApplyUnitChange also writes column 351 from 361, with the same formula and the
            // same "-" fallback.
            connectorItem.Data[351] = Utils.CalculationHelper.ToBlank(connectorItem.Data[361]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[361]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[18] = Utils.CalculationHelper.ToBlank(connectorItem.Data[123]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[123]) * UnitSettingWindow.GetA("Wall")).ToString();


            connectorItem.Data[25] = Utils.CalculationHelper.ToBlank(connectorItem.Data[130]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[130]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[26] = Utils.CalculationHelper.ToBlank(connectorItem.Data[131]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[131]) * UnitSettingWindow.GetA("LVflow")).ToString();
            connectorItem.Data[27] = Utils.CalculationHelper.ToBlank(connectorItem.Data[132]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[132]) * UnitSettingWindow.GetA("Velocity")).ToString();
            connectorItem.Data[28] = Utils.CalculationHelper.ToBlank(connectorItem.Data[133]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[133])).ToString();
            connectorItem.Data[29] = Utils.CalculationHelper.ToBlank(connectorItem.Data[133]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[134])).ToString();
            connectorItem.Data[30] = Utils.CalculationHelper.ToBlank(connectorItem.Data[135]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[135]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[31] = Utils.CalculationHelper.ToBlank(connectorItem.Data[136]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[136]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[32] = Utils.CalculationHelper.ToBlank(connectorItem.Data[137]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[137]) * UnitSettingWindow.GetA("Presa")).ToString();
            // Gradient columns scale by the pressure factor divided by the length factor. For
            // example, internal 2 with Presa 3 and Length 0.5 gives 2 × 3 / 0.5 = 12.
            connectorItem.Data[33] = Utils.CalculationHelper.ToBlank(connectorItem.Data[138]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[138]) * UnitSettingWindow.GetA("Presa") / UnitSettingWindow.GetA("Length")).ToString();

            connectorItem.Data[41] = Utils.CalculationHelper.ToBlank(connectorItem.Data[146]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[146]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[42] = Utils.CalculationHelper.ToBlank(connectorItem.Data[147]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[147]) * UnitSettingWindow.GetA("GVflow")).ToString();
            connectorItem.Data[43] = Utils.CalculationHelper.ToBlank(connectorItem.Data[148]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[148]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[44] = Utils.CalculationHelper.ToBlank(connectorItem.Data[149]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[149]) * UnitSettingWindow.GetA("Velocity")).ToString();
            // Columns 45, 46 and 49 are not tested for their own source. Their blank test reads
            // display column 35, which prliApplyUnitChange writes from 140, so they take whatever
            // Data[35] holds when this method runs.
            connectorItem.Data[45] = connectorItem.Data[35] == "<empty>" ? "-" : Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[150]));
            connectorItem.Data[46] = connectorItem.Data[35] == "<empty>" ? "-" : Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[151]));
            connectorItem.Data[47] = Utils.CalculationHelper.ToBlank(connectorItem.Data[152]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[152]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[48] = Utils.CalculationHelper.ToBlank(connectorItem.Data[153]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[153]) * UnitSettingWindow.GetA("Velocity")).ToString();
            connectorItem.Data[49] = connectorItem.Data[35] == "<empty>" ? "-" : Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[154]));
            connectorItem.Data[50] = Utils.CalculationHelper.ToBlank(connectorItem.Data[155]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[155]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[51] = Utils.CalculationHelper.ToBlank(connectorItem.Data[156]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[156]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[52] = Utils.CalculationHelper.ToBlank(connectorItem.Data[157]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[157]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[53] = Utils.CalculationHelper.ToBlank(connectorItem.Data[158]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[158]) * UnitSettingWindow.GetA("Presa") / UnitSettingWindow.GetA("Length")).ToString();

            // Column 56 copies column 41, which was already converted above, so this line must
            // stay after that assignment. When the phase is not two-phase, ToStringCustom gets ""
            // instead.
            connectorItem.Data[56] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]=="2PH" ? connectorItem.Data[41] : "");
            connectorItem.Data[58] = Utils.CalculationHelper.ToBlank(connectorItem.Data[163]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[163]).ToString();
            connectorItem.Data[59] = Utils.CalculationHelper.ToBlank(connectorItem.Data[164]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[164]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[60] = Utils.CalculationHelper.ToBlank(connectorItem.Data[165]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[165]).ToString();
            connectorItem.Data[61] = Utils.CalculationHelper.ToBlank(connectorItem.Data[166]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[166]).ToString();
            connectorItem.Data[62] = Utils.CalculationHelper.ToBlank(connectorItem.Data[167]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[167]).ToString();
            connectorItem.Data[63] = Utils.CalculationHelper.ToBlank(connectorItem.Data[168]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[168]).ToString();
            connectorItem.Data[64] = Utils.CalculationHelper.ToBlank(connectorItem.Data[169]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[169]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[65] = Utils.CalculationHelper.ToBlank(connectorItem.Data[170]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[170]) * UnitSettingWindow.GetA("Presa")).ToString();

            // Column 66 is never written by this method; the blocks from 67 to 81 follow the same
            // pattern as above, again with gaps at 74 and 82.
            connectorItem.Data[67] = Utils.CalculationHelper.ToBlank(connectorItem.Data[172]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[172]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[68] = Utils.CalculationHelper.ToBlank(connectorItem.Data[173]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[173]).ToString();
            connectorItem.Data[69] = Utils.CalculationHelper.ToBlank(connectorItem.Data[174]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[174]) * UnitSettingWindow.GetA("Velocity")).ToString();
            connectorItem.Data[70] = Utils.CalculationHelper.ToBlank(connectorItem.Data[175]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[175]).ToString();
            connectorItem.Data[71] = Utils.CalculationHelper.ToBlank(connectorItem.Data[176]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[176]).ToString();
            connectorItem.Data[72] = Utils.CalculationHelper.ToBlank(connectorItem.Data[177]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[177]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[73] = Utils.CalculationHelper.ToBlank(connectorItem.Data[178]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[178]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[75] = Utils.CalculationHelper.ToBlank(connectorItem.Data[180]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[180]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[76] = Utils.CalculationHelper.ToBlank(connectorItem.Data[181]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[181]).ToString();
            connectorItem.Data[77] = Utils.CalculationHelper.ToBlank(connectorItem.Data[182]) ? "-" : Utils.CalculationHelper.ToDouble(connectorItem.Data[182]).ToString();
            connectorItem.Data[78] = Utils.CalculationHelper.ToBlank(connectorItem.Data[183]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[183]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[79] = Utils.CalculationHelper.ToBlank(connectorItem.Data[184]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[184]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[80] = Utils.CalculationHelper.ToBlank(connectorItem.Data[185]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[185]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[81] = Utils.CalculationHelper.ToBlank(connectorItem.Data[186]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[186]) * UnitSettingWindow.GetA("Presa")).ToString();

            // Two-phase results: when Data[5] is not "2PH", numeric columns become "" and the text
            // columns (85, 88, 89, 102, 105) become "-". Here Data[5] goes through ToStringCustom
            // before the comparison.
            connectorItem.Data[83] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5])=="2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[188]).ToString() : "";
            connectorItem.Data[84] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[189]).ToString() : "";
            // Text results are not parsed; they only pass through ToStringCustom twice.
            connectorItem.Data[85] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToStringCustom(Utils.CalculationHelper.ToStringCustom(connectorItem.Data[190])) : "-";
            connectorItem.Data[86] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[191]).ToString() : "";
            connectorItem.Data[87] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[192]).ToString() : "";
            connectorItem.Data[88] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToStringCustom(Utils.CalculationHelper.ToStringCustom(connectorItem.Data[193])) : "-";
            connectorItem.Data[89] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToStringCustom(Utils.CalculationHelper.ToStringCustom(connectorItem.Data[194])) : "-";
            connectorItem.Data[90] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[195]).ToString() : "";

            connectorItem.Data[91] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[196]).ToString() : "";
            connectorItem.Data[92] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[197]).ToString() : "";
            connectorItem.Data[93] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[198]).ToString() : "";
            connectorItem.Data[94] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[199]).ToString() : "";
            connectorItem.Data[95] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[200]).ToString() : "";
            connectorItem.Data[96] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[201]).ToString() : "";
            connectorItem.Data[98] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[203]).ToString() : "";
            connectorItem.Data[99] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[204]).ToString() : "";
            connectorItem.Data[100] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[205]).ToString() : "";
            connectorItem.Data[101] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[206]).ToString() : "";
            connectorItem.Data[102] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToStringCustom(Utils.CalculationHelper.ToStringCustom(connectorItem.Data[207])) : "-";
            connectorItem.Data[103] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[208]).ToString() : "";
            connectorItem.Data[104] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToDouble(connectorItem.Data[209]).ToString() : "";
            connectorItem.Data[105] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? Utils.CalculationHelper.ToStringCustom(Utils.CalculationHelper.ToStringCustom(connectorItem.Data[210])) : "-";

            // Two-phase results that carry a unit use "-" as the fallback, not "", when the phase
            // is not two-phase.
            connectorItem.Data[321] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[331]) * UnitSettingWindow.GetA("Density")).ToString() : "-";
            connectorItem.Data[322] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[332]) * UnitSettingWindow.GetA("Presa")).ToString() : "-";
            connectorItem.Data[323] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[333]) * UnitSettingWindow.GetA("Presa")).ToString() : "-";
            connectorItem.Data[324] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[334]) * UnitSettingWindow.GetA("Mflow")).ToString() : "-";
            connectorItem.Data[326] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[336]) * UnitSettingWindow.GetA("Mflow")).ToString() : "-";

            // Columns 341 and 342 hold the same products as 324 and 326, but they are written for
            // every phase, with no "2PH" test and no blank test.
            connectorItem.Data[341] = (Utils.CalculationHelper.ToDouble(connectorItem.Data[334]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[342] = (Utils.CalculationHelper.ToDouble(connectorItem.Data[336]) * UnitSettingWindow.GetA("Mflow")).ToString();

            // Column 325 uses the same pressure-per-length scaling as 33 and 53, with the
            // two-phase test and the "-" fallback.
            connectorItem.Data[325] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[5]) == "2PH" ? (Utils.CalculationHelper.ToDouble(connectorItem.Data[335]) * UnitSettingWindow.GetA("Presa") / UnitSettingWindow.GetA("Length")).ToString() : "-";
        }
        /// <summary>
        /// Rebuilds the user-entered display columns from their internal values after the unit
        /// settings change, then converts the route payload. Most blank sources here give
        /// "&lt;empty&gt;", so prliCalculations1 can map them back, but columns 351, 17 and 18 give
        /// "-".
        /// </summary>
        public void prliApplyUnitChange(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);

            // Temperature is affine, display = internal × A + B. For example, internal 100 with A
            // = 1.8 and B = 32 gives 212. prliCalculations1 undoes this as (display − B) / A.
            connectorItem.Data[7] = connectorItem.Data[112] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[112]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            connectorItem.Data[13] = connectorItem.Data[118] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[118]) * UnitSettingWindow.GetA("Length")).ToString();
            // These three use ToBlank and give "-", like prliCalculations3; the lines around them
            // test for the literal "<empty>" and give "<empty>".
            connectorItem.Data[351] = Utils.CalculationHelper.ToBlank(connectorItem.Data[361]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[361]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[17] = Utils.CalculationHelper.ToBlank(connectorItem.Data[122]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[122]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[18] = Utils.CalculationHelper.ToBlank(connectorItem.Data[123]) ? "-" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[123]) * UnitSettingWindow.GetA("Wall")).ToString();
            connectorItem.Data[20] = connectorItem.Data[125] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[125]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[22] = connectorItem.Data[127] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[127]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[23] = connectorItem.Data[128] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[128]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            // Column 24 uses ToBlank as its test but gives "<empty>", which prliCalculations1 and
            // prnnCalculations1 test for with ToBlank again.
            connectorItem.Data[24] = Utils.CalculationHelper.ToBlank(connectorItem.Data[129]) ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[129]) * UnitSettingWindow.GetA("Surface")).ToString();
            // Column 35 is read by prliCalculations3 as the blank test for columns 45, 46 and 49,
            // so its contents affect those columns.
            connectorItem.Data[35] = connectorItem.Data[140] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[140]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[37] = connectorItem.Data[142] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[142]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[40] = connectorItem.Data[145] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[145]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            // The route payload is converted last, with the same Length factor used for column 13
            // above.
            PrliRouteMetaApplyUnitChange(connectorItem);
        }

        // Rescales the route payload (read from column 519, written to column 509)
        // for the current length unit. Only the Length and Elevation fields are touched.
        private void PrliRouteMetaApplyUnitChange(DrawingItem item)
        {
            // Pads Data with "" until index 519 exists, so that both 509 and 519 can be read and
            // written. For example, a list of 400 entries gains 120. Data must be a list that can
            // grow.
            while (item.Data.Count <= 519) { item.Data.Add(""); }

            // A null entry is read as "", so the blank test below covers null as well as
            // whitespace.
            string raw = item.Data[519]?.Trim() ?? "";

            // Whitespace, "<empty>" and an empty JSON array all count as no route; the display
            // column is set to "<empty>" and no parsing is done.
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>" || raw == "[]")
            {
                item.Data[509] = "<empty>";
                return;
            }

            // The route payload is multiplied by this factor, like the columns set in the other
            // methods are multiplied by GetA. For example, with a factor of 1000 a stored Length
            // of 2.5 becomes 2500.
            double lengthFactor = UnitSettingWindow.GetA("Length");

            // Guard against invalid/zero factors
            if (Math.Abs(lengthFactor) < 1e-12) lengthFactor = 1.0;

            // The try covers both parsing and conversion. Any exception leaves "<empty>" in 509
            // and does not reach the caller.
            try
            {
                // Input that is valid JSON but not an object, such as a non-empty array or a plain
                // number, parses without error but gives null here.
                var node = JsonNode.Parse(raw) as JsonObject;
                if (node == null)
                {
                    item.Data[509] = "<empty>";
                    return;
                }

                // The local function captures node and lengthFactor, and changes the point objects
                // inside node in place.
                void ConvertPoint(string pointName)
                {
                    // A point that is missing, or is not a JSON object, is left as it is.
                    if (!(node[pointName] is JsonObject pt)) return;

                    // Convert ONLY known numeric fields (Length/Elevation). Angle stays untouched.
                    if (pt["Length"] is JsonValue lv && lv.TryGetValue<double>(out double lenVal) && lenVal.ToString().Length > 0)
                        pt["Length"] = lenVal * lengthFactor;

                    // Elevation is scaled by the Length factor too, not by the Elevation factor
                    // used for column 15. For example, −3 with a factor of 0.5 becomes −1.5.
                    // Values that do not read as a double stay unchanged.
                    if (pt["Elevation"] is JsonValue ev && ev.TryGetValue<double>(out double elVal) && elVal.ToString().Length > 0)
                        pt["Elevation"] = elVal * lengthFactor;
                }

                // Only these two keys are visited; every other property of the payload is kept as
                // parsed.
                ConvertPoint("startPoint");
                ConvertPoint("endPoint");

                // Written in compact form to 509. Column 519 is never changed, so each call scales
                // the stored payload afresh; running it again after another unit change does not
                // multiply factors on top of each other.
                item.Data[509] = node.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            }
            catch
            {
                // Corrupted JSON falls back to "no payload".
                item.Data[509] = "<empty>";
            }
        }
        /// <summary>
        /// The prli counterpart of prnnCalculations1: user-entered display columns go back to their
        /// internal columns (105 above), divided by the factors prliApplyUnitChange multiplies by.
        /// Pressure (8) and elevation (15) are results of the run here, not inputs.
        /// </summary>
        public void prliCalculations1(DrawingItem connectorItem)
        {
            // Unlike prnnCalculations1, columns 113 and 120 are not read back here.
            MainWin.LogAutoCaller(connectorItem);
            // Inverse of the temperature conversion: display 212 with A = 1.8 and B = 32 gives
            // (212 − 32) / 1.8 = 100.
            if (connectorItem.Data[7] == "<empty>") { connectorItem.Data[112] = "<empty>"; } else { connectorItem.Data[112] = Convert.ToString((Utils.CalculationHelper.ToDouble(connectorItem.Data[7]) - UnitSettingWindow.GetB("Temp")) / UnitSettingWindow.GetA("Temp")); }

            // Columns 115, 117 and 119 are text copies through ToStringCustom. Column 116 is
            // copied as it is, so a null in 11 stays null.
            connectorItem.Data[115] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[10]);
            connectorItem.Data[116] = connectorItem.Data[11];
            connectorItem.Data[117] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[12]);
            if (connectorItem.Data[13] == "<empty>") { connectorItem.Data[118] = "<empty>"; } else { connectorItem.Data[118] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[13]) / UnitSettingWindow.GetA("Length")); }
            connectorItem.Data[119] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[14]);

            // Liquid side.
            connectorItem.Data[125] = ToInternal(connectorItem.Data[20], "Mflow");
            connectorItem.Data[126] = ToInternal(connectorItem.Data[21], null);
            connectorItem.Data[127] = ToInternal(connectorItem.Data[22], "Density");
            connectorItem.Data[128] = ToInternal(connectorItem.Data[23], "Viscosity");
            // ToBlank is used here, so any blank display value, not just "<empty>", becomes
            // "<empty>" internally.
            if (Utils.CalculationHelper.ToBlank(connectorItem.Data[24])) { connectorItem.Data[129] = "<empty>"; } else { connectorItem.Data[129] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[24]) / UnitSettingWindow.GetA("Surface")); }

            // Vapor side: 38 and 39 (molecular weight, compressibility) carry no unit.
            connectorItem.Data[140] = ToInternal(connectorItem.Data[35], "Mflow");
            connectorItem.Data[141] = ToInternal(connectorItem.Data[36], null);
            connectorItem.Data[142] = ToInternal(connectorItem.Data[37], "Density");
            connectorItem.Data[143] = ToInternal(connectorItem.Data[38], null);
            connectorItem.Data[144] = ToInternal(connectorItem.Data[39], null);
            connectorItem.Data[145] = ToInternal(connectorItem.Data[40], "Viscosity");

            // Two-phase method (Dukler, HTFS, Homogeneous), read by prliCalculations2 from 159.
            connectorItem.Data[159] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[54]);

            // Same three cases as prnnCalculations1: "<empty>" is kept, null becomes "", anything
            // else is divided by the unit factor (none when unit is null).
            static string ToInternal(string value, string unit)
            {
                if (value == "<empty>") return "<empty>";
                // Null gives "", not "<empty>", so these two blanks stay distinct in the internal
                // column.
                if (value == null) return "";
                // Double division does not throw, so a zero factor from GetA gives Infinity or NaN
                // text instead of an exception.
                return Convert.ToString(Utils.CalculationHelper.ToDouble(value) / (unit == null ? 1.0 : UnitSettingWindow.GetA(unit)));
            }
        }
        /// <summary>
        /// Converts user-entered display columns back to internal ones for the prnn case, including
        /// pressure and elevation. It writes only the columns shown: there is no viscosity, vapour
        /// mass flow or vapour density, and no column 144.
        /// </summary>
        public void prnnCalculations1(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            // Same inverse temperature formula as prliCalculations1: for example, 212 gives 100
            // when A = 1.8 and B = 32.
            if (connectorItem.Data[7] == "<empty>") { connectorItem.Data[112] = "<empty>"; } else { connectorItem.Data[112] = Convert.ToString((Utils.CalculationHelper.ToDouble(connectorItem.Data[7]) - UnitSettingWindow.GetB("Temp")) / UnitSettingWindow.GetA("Temp")); }

            // Pressure tests for "-", the blank shown by prliCalculations3, and stores "<empty>"
            // internally. Any other text is divided by the Presg factor.
            connectorItem.Data[113] = (connectorItem.Data[8] == "-") ? "<empty>" : (Utils.CalculationHelper.ToDouble(connectorItem.Data[8]) / UnitSettingWindow.GetA("Presg")).ToString();

            connectorItem.Data[115] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[10]);
            connectorItem.Data[116] = connectorItem.Data[11];
            connectorItem.Data[117] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[12]);

            // Length inverse: a display value divided by the factor; "<empty>" is kept as it is.
            if (connectorItem.Data[13] == "<empty>") { connectorItem.Data[118] = "<empty>"; } else { connectorItem.Data[118] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[13]) / UnitSettingWindow.GetA("Length")); }

            connectorItem.Data[119] = Utils.CalculationHelper.ToStringCustom(connectorItem.Data[14]);

            // Elevation uses its own factor, matching the multiplication in prliCalculations3 that
            // produces column 15.
            if (connectorItem.Data[15] == "<empty>") { connectorItem.Data[120] = "<empty>"; } else { connectorItem.Data[120] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[15]) / UnitSettingWindow.GetA("Elevation")); }

            // The three cases, in this order: "<empty>" is kept, null becomes "", and anything
            // else is divided by the mass-flow factor.
            if (connectorItem.Data[20] == "<empty>") { connectorItem.Data[125] = "<empty>"; } else if (connectorItem.Data[20] == null) { connectorItem.Data[125] = ""; } else { connectorItem.Data[125] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[20]) / UnitSettingWindow.GetA("Mflow")); }

            if (connectorItem.Data[21] == null)
            {
                connectorItem.Data[126] = "";
            }
            else
            {
                connectorItem.Data[126] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[21]));
            }

            if (connectorItem.Data[22] == "<empty>") { connectorItem.Data[127] = "<empty>"; } else if (connectorItem.Data[22] == null) { connectorItem.Data[127] = ""; } else { connectorItem.Data[127] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[22]) / UnitSettingWindow.GetA("Density")); }
            // Surface uses ToBlank, so any blank display value becomes "<empty>" before the
            // division.
            if (Utils.CalculationHelper.ToBlank(connectorItem.Data[24])) { connectorItem.Data[129] = "<empty>"; } else { connectorItem.Data[129] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[24]) / UnitSettingWindow.GetA("Surface")); }

            if (connectorItem.Data[36] == "<empty>") { connectorItem.Data[141] = "<empty>"; } else if (connectorItem.Data[36] == null) { connectorItem.Data[141] = ""; } else { connectorItem.Data[141] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[36])); }

            if (connectorItem.Data[38] == "<empty>") { connectorItem.Data[143] = "<empty>"; } else if (connectorItem.Data[38] == null) { connectorItem.Data[143] = ""; } else { connectorItem.Data[143] = Convert.ToString(Utils.CalculationHelper.ToDouble(connectorItem.Data[38])); }
        }
    }
}
