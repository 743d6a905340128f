/*
 * Converts a pipe connector's stored values into display units, rescales its 3D route coordinates,
 * derives the elevation difference between its two end items, iterates one pressure for reverse
 * flow, and solves a friction-type equation numerically. All state lives in each DrawingItem's
 * string list `Data`, addressed by fixed indices. Base values sit around 110–149 and 361–364, and
 * their unit-converted display copies sit around 5–44 and 351–354. GetElevation writes Data[120]
 * and then refreshes the report slots through the Calculations3 methods, so the elevation must be
 * set before the report values are read. PressureCalculationAsDirection reruns the Calculations2
 * methods until Data[113] settles, then records a status code in Data[212].
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using OBLELIX.Utils;
using OBLELIX.Helpers;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        #region Profile 3 (Report) - Calculation
        public void prnnCalculations3(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            connectorItem.Data[5] = connectorItem.Data[110] == "<empty>" ? "-" : CalculationHelper.ToStringCustom(connectorItem.Data[110]).ToString();
            connectorItem.Data[8] = connectorItem.Data[113] == "<empty>" ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[113]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[9] = connectorItem.Data[114] == "<empty>" ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[114]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[352] = CalculationHelper.ToBlank(connectorItem.Data[362]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[362]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[353] = CalculationHelper.ToBlank(connectorItem.Data[363]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[363]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[354] = CalculationHelper.ToBlank(connectorItem.Data[364]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[364]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[15] = CalculationHelper.ToBlank(connectorItem.Data[120]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[120]) * UnitSettingWindow.GetA("Elevation")).ToString();
            connectorItem.Data[16] = CalculationHelper.ToBlank(connectorItem.Data[121]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[121]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[17] = CalculationHelper.ToBlank(connectorItem.Data[122]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[122]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[351] = CalculationHelper.ToBlank(connectorItem.Data[361]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[361]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[18] = CalculationHelper.ToBlank(connectorItem.Data[123]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[123]) * UnitSettingWindow.GetA("Wall")).ToString();
            connectorItem.Data[23] = CalculationHelper.ToBlank(connectorItem.Data[128]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[128]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            connectorItem.Data[25] = CalculationHelper.ToBlank(connectorItem.Data[130]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[130]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[26] = CalculationHelper.ToBlank(connectorItem.Data[131]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[131]) * UnitSettingWindow.GetA("LVflow")).ToString();
            connectorItem.Data[27] = CalculationHelper.ToBlank(connectorItem.Data[132]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[132]) * UnitSettingWindow.GetA("Velocity")).ToString();
            connectorItem.Data[28] = CalculationHelper.ToBlank(connectorItem.Data[133]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[133]).ToString();
            connectorItem.Data[29] = CalculationHelper.ToBlank(connectorItem.Data[134]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[134]).ToString();
            connectorItem.Data[30] = CalculationHelper.ToBlank(connectorItem.Data[135]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[135]) * UnitSettingWindow.GetA("Presg")).ToString();
            connectorItem.Data[31] = CalculationHelper.ToBlank(connectorItem.Data[136]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[136]) * UnitSettingWindow.GetA("Presa")).ToString();
            connectorItem.Data[32] = CalculationHelper.ToBlank(connectorItem.Data[137]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[137]) * UnitSettingWindow.GetA("Presa")).ToString();
            // Data[33] is a pressure per length, so the pressure factor is divided by the length
            // factor. With factors 10 and 2, a base value of 0.5 becomes 2.5.
            connectorItem.Data[33] = CalculationHelper.ToBlank(connectorItem.Data[138]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[138]) * UnitSettingWindow.GetA("Presa") / UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[35] = CalculationHelper.ToBlank(connectorItem.Data[140]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[140]).ToString();
            connectorItem.Data[37] = connectorItem.Data[142] == "<empty>" ? "-" : connectorItem.Data[142];
            connectorItem.Data[39] = CalculationHelper.ToBlank(connectorItem.Data[144]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[144]).ToString();
            connectorItem.Data[40] = CalculationHelper.ToBlank(connectorItem.Data[145]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[145]).ToString();
            connectorItem.Data[41] = CalculationHelper.ToBlank(connectorItem.Data[146]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[146]).ToString();
            connectorItem.Data[42] = CalculationHelper.ToBlank(connectorItem.Data[147]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[147]).ToString();
            connectorItem.Data[43] = CalculationHelper.ToBlank(connectorItem.Data[148]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[148]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            connectorItem.Data[44] = CalculationHelper.ToBlank(connectorItem.Data[149]) ? "-" : CalculationHelper.ToDouble(connectorItem.Data[149]).ToString();
        }
        #endregion

        #region Profile X (Unit Change)
        /// <summary>
        /// Recomputes input-side display slots after a unit switch. Temperature is the only affine
        /// conversion: value times GetA plus GetB, so a factor of 1.8 and an offset of 32 turn 100
        /// into 212. Slots 7, 13, 20, 22 and 24 fall back to "&lt;empty&gt;" rather than "-",
        /// keeping them in input form. The route metadata is rescaled last.
        /// </summary>
        public void prnnApplyUnitChange(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            connectorItem.Data[7] = connectorItem.Data[112] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(connectorItem.Data[112]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            connectorItem.Data[13] = connectorItem.Data[118] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(connectorItem.Data[118]) * UnitSettingWindow.GetA("Length")).ToString();
            connectorItem.Data[351] = CalculationHelper.ToBlank(connectorItem.Data[361]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[361]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[17] = CalculationHelper.ToBlank(connectorItem.Data[122]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[122]) * UnitSettingWindow.GetA("Diameter")).ToString();
            connectorItem.Data[18] = CalculationHelper.ToBlank(connectorItem.Data[123]) ? "-" : (CalculationHelper.ToDouble(connectorItem.Data[123]) * UnitSettingWindow.GetA("Wall")).ToString();
            connectorItem.Data[20] = connectorItem.Data[125] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(connectorItem.Data[125]) * UnitSettingWindow.GetA("Mflow")).ToString();
            connectorItem.Data[22] = connectorItem.Data[127] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(connectorItem.Data[127]) * UnitSettingWindow.GetA("Density")).ToString();
            connectorItem.Data[24] = CalculationHelper.ToBlank(connectorItem.Data[129]) ? "<empty>" : (CalculationHelper.ToDouble(connectorItem.Data[129]) * UnitSettingWindow.GetA("Surface")).ToString();
            PrnnRouteMetaApplyUnitChange(connectorItem);
        }

        /// <summary>Route 3D: convert startPoint / endPoint of the route metadata to Length units.</summary>
        private void PrnnRouteMetaApplyUnitChange(DrawingItem item)
        {
            while (item.Data.Count <= 519) item.Data.Add("");
            // The padding loop above guarantees that index 519 exists, so the reads and writes of
            // 519 and 509 stay in range. The source JSON stays in Data[519] and only the scaled
            // copy goes to Data[509], so repeated unit changes never compound the factor.
            string raw = item.Data[519]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>" || raw == "[]")
            {
                item.Data[509] = "<empty>";
                return;
            }

            double lf = UnitSettingWindow.GetA("Length");
            // Never apply a length factor of 0.
            if (Math.Abs(lf) < 1e-12)
                lf = 1.0;

            try
            {
                // A JSON array or scalar parses without error but is not a JsonObject, so it is
                // stored as "<empty>", the same as blank input.
                JsonObject? root = JsonNode.Parse(raw) as JsonObject;
                if (root == null)
                {
                    item.Data[509] = "<empty>";
                    return;
                }

                // The local function ScaleEnd can be called before its declaration. Only the
                // lower-case startPoint and endPoint keys are scaled; every other property passes
                // through unchanged into the output.
                ScaleEnd("startPoint");
                ScaleEnd("endPoint");

                void ScaleEnd(string key)
                {
                    if (root[key] is not JsonObject ep)
                        return;
                    // Rounding to 15 digits, the most Math.Round accepts, trims binary noise from
                    // the multiplication; x=2.5 with a factor of 3.28084 becomes 8.2021. A
                    // coordinate that is not a number makes GetValue throw, which the outer catch
                    // turns into "<empty>".
                    if (ep["x"] != null) ep["x"] = Math.Round(ep["x"]!.GetValue<double>() * lf, 15);
                    if (ep["y"] != null) ep["y"] = Math.Round(ep["y"]!.GetValue<double>() * lf, 15);
                    if (ep["z"] != null) ep["z"] = Math.Round(ep["z"]!.GetValue<double>() * lf, 15);
                }

                // Serialized compactly, so the slot holds a single-line string.
                item.Data[509] = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            }
            catch
            {
                // Metadata is not valid route JSON — replace with empty
                item.Data[509] = "<empty>";
            }
        }
        #endregion

        // SOLVE DM E QUATION
        // ==================
        public static double SolveDmEquation(double n, double Re)
        {
            // f^(-0.5) = 4.0/n^0.75 * log10(y^(1-n) * Re / 2) - 0.4/n^1.2

            double F(double y)
            {
                // Returns the residual of the equation in the comment above, so a root y gives
                // F(y)=0. NaN marks a y where the square root or the logarithm is undefined, and
                // every caller skips or stops on NaN.
                if (y <= 0.0)
                    return double.NaN;
                double arg = Math.Pow(y, 1.0 - n) * Re / 2.0;
                if (arg <= 0.0)
                    return double.NaN;
                double rhs = 4.0 / Math.Pow(n, 0.75) * Math.Log10(arg)
                    - 0.4 / Math.Pow(n, 1.2);
                return 1.0 / Math.Sqrt(y) - rhs;
            }

            // Non-positive n or Re make the powers or the logarithm meaningless, so NaN is
            // returned before any search.
            if (n <= 0.0 || Re <= 0.0)
                return double.NaN;

            // --- Global search: forward logarithmic scan, then bisection ---
            double loF = 1e-8, hiF = 10.0;
            // vlF stays NaN unless the scan finds a bracket, and that decides between bisection
            // and the Newton fallback.
            double vlF = double.NaN;
            double flF = double.NaN;
            {
                double xPrev = loF;
                double fPrev = F(xPrev);
                const int nProbe = 80;
                if (!double.IsNaN(fPrev))
                {
                    for (int i = 1; i <= nProbe; i++)
                    {
                        double t = (double)i / nProbe;
                        // Samples are geometric from 1e-8 to 10, so 80 steps cover nine decades
                        // and each sample is about 1.296 times the last. A sign change between
                        // consecutive valid samples brackets a root, and hiF shrinks to its right
                        // end. For n=1 and Re=1e5, F(1e-8)≈10000−18.4>0 and F(10)≈0.316−18.4<0, so
                        // a bracket is found.
                        double x = loF * Math.Pow(hiF / loF, t);
                        double fx = F(x);
                        if (double.IsNaN(fx))
                            continue;
                        if (fPrev * fx < 0.0)
                        {
                            vlF = xPrev;
                            hiF = x;
                            flF = fPrev;
                            break;
                        }
                        xPrev = x;
                        fPrev = fx;
                    }
                }
            }

            if (!double.IsNaN(vlF))
            {
                // flF holds the residual at the left end, so each step needs one new evaluation.
                // The loop stops when the relative width falls below 1e-8 or |F| falls below
                // 1e-10. For n=1 and Re=1e5 it reaches y≈0.00295, where 1/sqrt(y)≈18.4. After 80
                // halvings or a NaN midpoint, the current midpoint is returned.
                for (int it = 0; it < 80; it++)
                {
                    double vmF = 0.5 * (vlF + hiF);
                    double fmF = F(vmF);
                    if (double.IsNaN(fmF))
                        break;
                    if (Math.Abs(hiF - vlF) / vmF < 1e-8 || Math.Abs(fmF) < 1e-10)
                        return vmF;
                    if (flF * fmF < 0) hiF = vmF;
                    else { vlF = vmF; flF = fmF; }
                }
                return 0.5 * (vlF + hiF);
            }

            // --- Fallback after global search: Newton from initial guess ---
            double y2 = 0.005;
            // Newton's method starting at y=0.005 runs only when no bracket was found. The
            // derivative is a central difference with step 1e-4·y, relative to y so it scales with
            // the magnitude. A NaN, a near-zero slope, or a non-positive or infinite step ends the
            // iteration.
            for (int k = 0; k < 50; k++)
            {
                double val = F(y2);
                if (double.IsNaN(val)) break;
                const double dh = 1e-4;
                double f2 = F(y2 + dh * y2);
                double f1 = F(y2 - dh * y2);
                if (double.IsNaN(f2) || double.IsNaN(f1)) break;
                double dFdY = (f2 - f1) / (2.0 * dh * y2);
                if (Math.Abs(dFdY) < 1e-12) break;
                double yNewton = y2 - val / dFdY;
                if (yNewton <= 0 || double.IsNaN(yNewton) || double.IsInfinity(yNewton))
                    break;
                if (Math.Abs(yNewton - y2) / y2 < 1e-8)
                    return yNewton;
                y2 = yNewton;
            }

            // NaN here means neither method produced a root, so callers must check for it.
            return double.NaN;
        }

        // Data column (3..22) of the shape that holds the pipe's connector tag, also via the off-page partner.
        private static int FindHydraulicConnectorSlot(List<DrawingItem> allItems, DrawingItem pipe, DrawingItem shape)
        {
            // Connector entries are a one-letter "i" or "o" prefix followed by the tag, compared
            // case-insensitively. For a pipe tag "P-12", an entry "iP-12" or "OP-12" in Data[7]
            // returns 7. The first match wins, the upper bound is clamped to Count−1, and null
            // data, a blank tag or no match gives -1.
            int FindSlot(DrawingItem targetShape, string connectorTag)
            {
                if (targetShape?.Data == null || string.IsNullOrWhiteSpace(connectorTag))
                    return -1;
                int last = Math.Min(22, targetShape.Data.Count - 1);
                for (int i = 3; i <= last; i++)
                {
                    string s = targetShape.Data[i]?.Trim() ?? "";
                    if (s.Length <= 1) continue;
                    if (!s.StartsWith("i", StringComparison.OrdinalIgnoreCase) &&
                        !s.StartsWith("o", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(s.Substring(1), connectorTag, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                return -1;
            }

            int slot = FindSlot(shape, pipe.Data[2]);
            if (slot >= 3) return slot;
            // When the pipe's own tag is not found, the partner from GetPsedForMaster is tried
            // against the same shape. A pipe that reaches the equipment through an off-page
            // connection can still resolve its slot.
            DrawingItem? psed = OffPageConnectionCore.GetPsedForMaster(allItems, pipe);
            if (psed == null) return -1;
            return FindSlot(shape, psed.Data[2]);
        }

        public void GetElevation(List<DrawingItem> allItems, DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            if (connectorItem?.Data == null) return;
            while (connectorItem.Data.Count <= 519) connectorItem.Data.Add("");
            // Keep Data[120] when valid 3D route metadata is present.
            if (HasValid3DRouteElevation(connectorItem)) return;

            // Data[382] and Data[381] hold the tags of the two end items, matched against each
            // item's Data[2], and the first match wins. Items with 382 or fewer entries are never
            // matched.
            DrawingItem? drawingItem1 = allItems.FirstOrDefault(item => item.Data.Count > 382 && item.Data.Count > 2 && item.Data[2] == connectorItem.Data[382]);
            DrawingItem? drawingItem2 = allItems.FirstOrDefault(item => item.Data.Count > 381 && item.Data.Count > 2 && item.Data[2] == connectorItem.Data[381]);

            // When either end is missing, Data[120] and the report slots are left as they were.
            if (drawingItem1 == null || drawingItem2 == null) return;

            double equipmentElevation1 = 0;
            double equipmentElevation2 = 0;

            double sourceElevation;

            // Items whose type in Data[1] starts with vdru, hdru, colu or tank add a connector
            // height to their base elevation Data[2001]. The height is read from Data[slot+2010],
            // or Data[slot+2050] for tanks whose Data[994] starts with "Rectangular". Slot 5 reads
            // Data[2015] or Data[2055]. A height that is missing or unparsable counts as 0, and so
            // does a base of "<empty>".
            if ((drawingItem1.Data[1].StartsWith("vdru") || drawingItem1.Data[1].StartsWith("hdru") || drawingItem1.Data[1].StartsWith("colu") || drawingItem1.Data[1].StartsWith("tank")))
            {
                int UnitC = 2010;
                if (drawingItem1.Data[1].StartsWith("tank") && drawingItem1.Data[994].StartsWith("Rectangular")) UnitC = 2050;

                int nSlot = FindHydraulicConnectorSlot(allItems, connectorItem, drawingItem1);
                double cHeight = nSlot >= 3 && nSlot + UnitC < drawingItem1.Data.Count
                    && double.TryParse(drawingItem1.Data[nSlot + UnitC], out double ch) ? ch : 0.0;

                equipmentElevation1 = drawingItem1.Data[2001] == "<empty>" ? 0.0 + cHeight : CalculationHelper.ToDouble(drawingItem1.Data[2001]) + cHeight;
            }
            else
            {
                equipmentElevation1 = drawingItem1.Data[2001] == "<empty>" ? 0.0 : CalculationHelper.ToDouble(drawingItem1.Data[2001]);
            }

            // Target 
            if ((drawingItem2.Data[1].StartsWith("vdru") || drawingItem2.Data[1].StartsWith("hdru") || drawingItem2.Data[1].StartsWith("colu") || drawingItem2.Data[1].StartsWith("tank")))
            {
                // The target end follows the same rule, looked up with the same connector tags.
                int UnitC = 2010;
                if (drawingItem2.Data[1].StartsWith("tank") && drawingItem2.Data[994].StartsWith("Rectangular")) UnitC = 2050;

                int nSlot = FindHydraulicConnectorSlot(allItems, connectorItem, drawingItem2);
                double cHeight = nSlot >= 3 && nSlot + UnitC < drawingItem2.Data.Count
                    && double.TryParse(drawingItem2.Data[nSlot + UnitC], out double ch) ? ch : 0.0;

                equipmentElevation2 = drawingItem2.Data[2001] == "<empty>" ? 0.0 + cHeight : CalculationHelper.ToDouble(drawingItem2.Data[2001]) + cHeight;
            }
            else
            {
                equipmentElevation2 = drawingItem2.Data[2001] == "<empty>" ? 0.0 : CalculationHelper.ToDouble(drawingItem2.Data[2001]);
            }
            // Difference between the source connector and target connector
            sourceElevation = equipmentElevation1 - equipmentElevation2;

            // A positive result means the first end sits higher. A base of 10 plus a height of 2
            // against a target base of 3 gives 9. The value is written in the invariant culture so
            // HasValidElevation120 parses it on its first attempt.
            connectorItem.Data[120] = sourceElevation.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Refreshes the report slots so that Data[15] reflects the new Data[120].
            if (connectorItem.Data[1].StartsWith("prli")) prliCalculations3(connectorItem);
            if (connectorItem.Data[1].StartsWith("prnn")) prnnCalculations3(connectorItem);
        }

        /// <summary>
        /// Returns true only for a finite number. The invariant culture is tried first and then the
        /// current culture, so "12.5" passes, and so does a comma-decimal value under a comma
        /// culture. The placeholders "&lt;empty&gt;" and "-" are rejected before parsing.
        /// </summary>
        private static bool HasValidElevation120(DrawingItem connectorItem)
        {
            if (connectorItem == null || connectorItem.Data == null || connectorItem.Data.Count <= 120) return false;
            string value = connectorItem.Data[120]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (value == "<empty>" || value == "-") return false;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double elevation)
                && !double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out elevation))
                return false;
            return !double.IsNaN(elevation) && !double.IsInfinity(elevation);
        }

        /// <summary>True only if 3D metadata has a valid route with endpoints (y = elevation).</summary>
        private static bool HasValid3DRouteElevation(DrawingItem connectorItem)
        {
            // Both conditions are required: a numeric Data[120], and route JSON in Data[519] whose
            // startPoint and endPoint each carry a numeric y. Property names are accepted in camel
            // or Pascal case.
            if (!HasValidElevation120(connectorItem)) return false;
            if (connectorItem.Data.Count <= 519) return false;
            string routeJson = connectorItem.Data[519]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(routeJson) || routeJson == "<empty>") return false;

            try
            {
                using JsonDocument document = JsonDocument.Parse(routeJson);
                JsonElement root = document.RootElement;
                if (!TryGetJsonProperty(root, "startPoint", "StartPoint", out JsonElement start)) return false;
                if (!TryGetJsonProperty(root, "endPoint", "EndPoint", out JsonElement end)) return false;
                if (!TryGetJsonProperty(start, "y", "Y", out JsonElement sy)) return false;
                if (!TryGetJsonProperty(end, "y", "Y", out JsonElement ey)) return false;
                // GetDouble throws when y is not a JSON number. The catch turns that, malformed
                // JSON, or a non-object root (where TryGetProperty throws) into false.
                _ = sy.GetDouble();
                _ = ey.GetDouble();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first name wins when both are present, and value is reset to default when neither is
        /// found.
        /// </summary>
        private static bool TryGetJsonProperty(JsonElement element, string name1, string name2, out JsonElement value)
        {
            if (element.TryGetProperty(name1, out value)) return true;
            if (element.TryGetProperty(name2, out value)) return true;
            value = default;
            return false;
        }

        public void PressureCalculationAsDirection(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem);
            var lineCalculation = new LineCalculation();
            bool isConverged = false;
            // "Reverse" recomputes Data[113] from Data[114] by fixed-point iteration, and
            // "Forward" runs a single pass. Any other value leaves isConverged false and Data[213]
            // untouched, which yields an X101 status.
            if (connectorItem.Data[6] == "Reverse")
            {
                if (string.IsNullOrEmpty(connectorItem.Data[6])) connectorItem.Data[6] = "Reverse";
                // Seeding Data[113] with Data[114] gives the first Calculations2 pass a starting
                // value before any loss is known.
                connectorItem.Data[113] = connectorItem.Data[114];
                if (connectorItem.Data[1].StartsWith("prli")) prliCalculations2(connectorItem);
                if (connectorItem.Data[1].StartsWith("prnn")) prnnCalculations2(connectorItem);

                double NewTemp1 = -99999;
                double option = 0.00000001;
                int solvelimit = 100;
                int solvecount = 0;
                // The loop runs at most 100 passes; if all of them run without meeting the test,
                // isConverged stays false.
                while (solvecount++ < solvelimit)
                {
                    if (connectorItem.Data[1].StartsWith("prli")) prliCalculations2(connectorItem);
                    if (connectorItem.Data[1].StartsWith("prnn")) prnnCalculations2(connectorItem);

                    // The loss is chosen by the phase in Data[110]. LIQUID sums Data[136] and
                    // [137], VAPOR sums [156] and [157], 2PH uses [186], and any other phase
                    // contributes 0. Data[113] then becomes Data[114] plus the loss and feeds the
                    // next Calculations2 pass.
                    var loss = connectorItem.Data[110] == "LIQUID" ? CalculationHelper.ToDouble(connectorItem.Data[136]) + CalculationHelper.ToDouble(connectorItem.Data[137]) :
                               connectorItem.Data[110] == "VAPOR" ? CalculationHelper.ToDouble(connectorItem.Data[156]) + CalculationHelper.ToDouble(connectorItem.Data[157]) :
                               connectorItem.Data[110] == "2PH" ? CalculationHelper.ToDouble(connectorItem.Data[186]) :
                               0;
                    var NewTemp2 = CalculationHelper.ToDouble(connectorItem.Data[114]) + loss;
                    connectorItem.Data[113] = NewTemp2.ToString();
                    double NewTemp3 = NewTemp2;
                    // Data[213] keeps the relative change, while the test adds 1e-8 to the
                    // denominator so a zero pressure cannot divide by zero. Starting NewTemp1 at
                    // -99999 keeps the first pass from converging. Successive values 5.2000001 and
                    // 5.2 differ by about 1.9e-8 relative, so another pass runs.
                    connectorItem.Data[213] = (Math.Abs(NewTemp3 - NewTemp1) / NewTemp3).ToString();
                    if (Math.Abs(NewTemp3 - NewTemp1) / (Math.Abs(NewTemp3) + option) < option)
                    {
                        isConverged = true;
                        break;
                    }
                    NewTemp1 = NewTemp3;
                }
            }
            else if (connectorItem.Data[6] == "Forward")
            {
                if (connectorItem.Data[1].StartsWith("prli")) prliCalculations2(connectorItem);
                if (connectorItem.Data[1].StartsWith("prnn")) prnnCalculations2(connectorItem);
                isConverged = true;
                connectorItem.Data[213] = "0";
            }

            // Later lines override earlier ones, so the order sets priority. The negative-pressure
            // check beats the Data[215] check, which beats convergence. Data[215] values
            // "density", "dp" and "tp" set prliX111 for either line type.
            if (connectorItem.Data[1].StartsWith("prli")) connectorItem.Data[212] = isConverged ? "prliC101" : "prliX101";
            if (connectorItem.Data[1].StartsWith("prnn")) connectorItem.Data[212] = isConverged ? "prnnC101" : "prnnX101";
            if (connectorItem.Data[215] == "density" || connectorItem.Data[215] == "dp" || connectorItem.Data[215] == "tp") connectorItem.Data[212] = "prliX111";
            // The check fires when either Data[113] or Data[114] plus 1.033227 is below zero,
            // parsed in the current culture. An unparsable value does not trigger it.
            if ((double.TryParse(connectorItem.Data[113], out double v113) && (v113 + 1.033227) < 0) || (double.TryParse(connectorItem.Data[114], out double v114) && (v114 + 1.033227) < 0)) connectorItem.Data[212] = "prliX102";

            // The message is printed only after Data[212] holds its final code.
            MainWin.PrintConvergenceMessage(connectorItem);
        }
    }
}
