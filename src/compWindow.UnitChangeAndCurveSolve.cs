/*
 * Converts a drawing item's stored base values into display units and solves an operating point
 * from cubic head and efficiency curves. compApplyUnitChange rewrites many display slots in
 * item.Data, each from a source slot 1000 higher, scaled by a UnitSettingWindow.GetA factor. It
 * then asks any open compWindow tagged with the same item to reload its curves. CurveCalculations2
 * finds the inlet and outlet connections, turns mass rate into volume flow, and reads head from
 * the curve. TrySolvePressureRatioFromHead then finds the pressure ratio that yields that head by
 * bracketing and bisecting over TryCalcW's polytropic head formula. The results go back into
 * item.Data.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Text.Json;
using static OBLELIX.MainWindow;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class compWindow : Window
    {
        /// <summary>
        /// Each target slot is filled from the slot 1000 above it times a unit factor, for example
        /// Data[1997] into Data[0997]. The marker "&lt;empty&gt;" passes through unchanged, so a
        /// blank field stays blank and is never parsed. If GetA("Length") returns 1000 and
        /// Data[1997] is "2.5", Data[0997] becomes "2500".
        /// </summary>
        public static void compApplyUnitChange(DrawingItem item)
        {
            item.Data[0997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[0998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();

            item.Data[0981] = item.Data[1981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[0982] = item.Data[1982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[0983] = item.Data[1983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();

            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // Pressure slots are formatted with ToCleanDoubleString15 rather than plain ToString.
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa"));

            item.Data[1107] = item.Data[2107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2107]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // These two power slots use "-" as their blank marker instead of "<empty>".
            item.Data[1121] = item.Data[2121] == "-" ? "-" : (CalculationHelper.ToDouble(item.Data[2121]) * UnitSettingWindow.GetA("Power")).ToString();
            item.Data[1122] = item.Data[2122] == "-" ? "-" : (CalculationHelper.ToDouble(item.Data[2122]) * UnitSettingWindow.GetA("Power")).ToString();

            // Data[2201] is the head that CurveCalculations2 writes, so it is scaled with the
            // Elevation factor.
            item.Data[1201] = item.Data[2201] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2201]) * UnitSettingWindow.GetA("Elevation")).ToString();
            // Data[2202] is the efficiency from CurveCalculations2, a percentage, so it is copied
            // with no unit factor.
            item.Data[1202] = item.Data[2202] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[2202]).ToString();
            // Data[2203] and Data[2204] are the gas power and shaft power from CurveCalculations2.
            item.Data[1203] = item.Data[2203] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2203]) * UnitSettingWindow.GetA("Power")).ToString();
            item.Data[1204] = item.Data[2204] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2204]) * UnitSettingWindow.GetA("Power")).ToString();

            item.Data[1210] = item.Data[2210] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2210]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1211] = item.Data[2211] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2211]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1212] = item.Data[2212] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2212]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1213] = item.Data[2213] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2213]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1214] = item.Data[2214] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2214]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1215] = item.Data[2215] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2215]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1216] = item.Data[2216] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2216]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1217] = item.Data[2217] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2217]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1218] = item.Data[2218] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2218]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1219] = item.Data[2219] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2219]) * UnitSettingWindow.GetA("GVflow")).ToString();

            item.Data[1220] = item.Data[2220] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2220]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1221] = item.Data[2221] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2221]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1222] = item.Data[2222] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2222]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1223] = item.Data[2223] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2223]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1224] = item.Data[2224] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2224]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1225] = item.Data[2225] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2225]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1226] = item.Data[2226] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2226]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1227] = item.Data[2227] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2227]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1228] = item.Data[2228] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2228]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1229] = item.Data[2229] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2229]) * UnitSettingWindow.GetA("Elevation")).ToString();


            item.Data[1240] = item.Data[2240] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2240]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1241] = item.Data[2241] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2241]) * UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[1242] = item.Data[2242] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2242]) * UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1243] = item.Data[2243] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2243]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // Four runs of 20 consecutive slots are converted with the Level factor. For i =
            // 0..19, for example, Data[1843..1862] go into Data[0843..0862].
            for (int i = 0; i < 20; i++)
            {
                item.Data[0843 + i] = item.Data[1843 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[0883 + i] = item.Data[1883 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1883 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[0923 + i] = item.Data[1923 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1923 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                // Data[1013 + i] is also written by nozzleHeightInput, and this line overwrites
                // any such value from Data[2013 + i].
                item.Data[1013 + i] = item.Data[2013 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Level")).ToString();
            }

            // Application.Current.Windows is read inside Dispatcher.Invoke so that the lookup runs
            // on the UI thread. Tag is an object, so == matches only the window holding this exact
            // item instance. If no window matches, nothing is refreshed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 선택된 item에 연결된 창을 찾기
                var pipeWindow = Application.Current.Windows
                    .OfType<compWindow>()
                    .FirstOrDefault(w => w.Tag == item);

                // 연결된 창이 있으면 UI 새로고침
                pipeWindow?.LoadCurveDataFromCurrentItem();
            });
        }

        /// <summary>
        /// Fills the 20 nozzle height slots Data[1013..1032] from GetFixedNozzleHeight, passing
        /// Data[0943 + i] with null turned into "".
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 20; i++)
            {
                // GetFixedNozzleHeight is given a 1-based field number, so index 0 is field 1.
                int fieldNumber = i + 1;
                // A null result leaves the existing height slot untouched.
                string fixedHeight = GetFixedNozzleHeight(item, item.Data[0943 + i] ?? "", fieldNumber, isHeight2: false);
                if (fixedHeight != null)
                    item.Data[1013 + i] = fixedHeight;
            }
        }


        /// <summary>
        /// Solves for whichever pressure is unknown, suction or discharge, and then fills in head,
        /// flows, polytropic exponent, ratio, pressure rise, efficiency and powers. Every failed
        /// check returns silently. Slots written before that point keep their new values, and later
        /// slots keep their old ones.
        /// </summary>
        public static void CurveCalculations2(DrawingItem item, List<DrawingItem> allItems)
        {
            if (item == null || allItems == null)
                return;

            // The inlet is the first connection whose Data[0] starts with "CON", whose type starts
            // with "prli" or "prnn", and whose Data[382] equals this item's Data[2]. The Count >
            // 382 test keeps that index in range.
            var inletStream = allItems.FirstOrDefault(conn =>
                conn?.Data != null && conn.Data.Count > 382 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[382] == item.Data[2]);

            if (inletStream == null) return;

            // The outlet is found the same way, but matches on Data[381].
            var outletStream = allItems.FirstOrDefault(conn =>
                conn?.Data != null && conn.Data.Count > 381 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[381] == item.Data[2]);

            if (outletStream == null) return;

            // The phase string decides which density and mass rate slots are read below. Any value
            // other than the three listed stops the method.
            string phase_i = inletStream?.Data[0110];  // "LIQUID", "VAPOR", "2PH"

            // head curve coefficients
            double ee = double.TryParse(item.Data[1197], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double e) ? e : 0;
            double ge = double.TryParse(item.Data[1198], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double g) ? g : 0;
            double ie = double.TryParse(item.Data[1199], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double i) ? i : 0;
            double ke = double.TryParse(item.Data[1200], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double k) ? k : 0;

            // efficiency curve coefficients
            double me = double.TryParse(item.Data[1193], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double m) ? m : 0;
            double oe = double.TryParse(item.Data[1194], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double o) ? o : 0;
            double qe = double.TryParse(item.Data[1195], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double q) ? q : 0;
            double se = double.TryParse(item.Data[1196], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 0;

            // Compressibility and temperature are taken from both ends, while molecular weight
            // comes from the inlet only.
            double Z1 = CalculationHelper.ToDouble(inletStream.Data[144]);
            double T1C = CalculationHelper.ToDouble(inletStream.Data[112]);
            double Z2 = CalculationHelper.ToDouble(outletStream.Data[144]);
            double T2C = CalculationHelper.ToDouble(outletStream.Data[112]);
            double MW = CalculationHelper.ToDouble(inletStream.Data[143]);
            // Rejecting a zero or NaN molecular weight prevents a division by zero in R_spec.
            if (double.IsNaN(MW) || MW <= 0) return;

            // Kelvin
            double T1K = T1C + 273.15;
            double T2K = T2C + 273.15;
            // This gives the specific gas constant in J/(kg·K). For example, MW = 28 gives about
            // 296.9.
            double R_spec = 8314.462618 / MW;  // J/(kg·K)

            // 흡입압력 또는 토출압력 입력 여부
            bool hasSuction = double.TryParse(inletStream.Data[114], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double P1g);
            bool hasDischarge = double.TryParse(outletStream.Data[113], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double P2g);

            if (!hasSuction && !hasDischarge) return;

            double massNormal, massRated, Qnormal_m3s, Qrated_m3s;
            // The margin is a percentage applied on top of the normal mass rate. For example, 1000
            // kg/h with a margin of 10 gives 1100 kg/h.
            double margin = CalculationHelper.ToDouble(item.Data[1128]);
            double rho;
            if (phase_i == "LIQUID")
            {
                rho = CalculationHelper.ToDouble(inletStream.Data[127]);
                massNormal = CalculationHelper.ToDouble(inletStream.Data[125]);
            }
            else if (phase_i == "VAPOR")
            {
                rho = CalculationHelper.ToDouble(inletStream.Data[152]);
                massNormal = CalculationHelper.ToDouble(inletStream.Data[140]);
            }
            else if (phase_i == "2PH")
            {
                rho = CalculationHelper.ToDouble(inletStream.Data[331]);
                massNormal = CalculationHelper.ToDouble(inletStream.Data[336]);
            }
            else
            {
                return;
            }
            // Only the suction-known branch needs the stream density; the discharge-known branch
            // works it out from MW, Z and T, so an unknown density stops only the former.
            if (rho <= 0 && hasSuction) return;

            // A mass rate in kg/h becomes m³/s after dividing by 3600 and by density. Both
            // branches below may replace these first values.
            massRated = massNormal + massNormal * margin / 100.0;
            Qnormal_m3s = massNormal / (rho * 3600);
            Qrated_m3s = massRated / (rho * 3600);

            // When the mass rate is not usable, the flow from the stream density is kept instead
            // of being recomputed from gas-law density.
            bool massOk = !double.IsNaN(massRated) && !double.IsInfinity(massRated) && massRated > 0;

            UnitSettingWindow.GetA("GVflow");

            double P1a = double.NaN;
            double P2a = double.NaN;
            double head_E = double.NaN;
            double ratio = double.NaN;
            double n = double.NaN;
            double deltaP, efficiency, gasPower, shaftPower;

            if (hasSuction)
            {
                // 흡입압력 기준: head로부터 토출압력 계산
                P1a = P1g + 1.03323;
                if (massOk)
                {
                    // Real-gas density ρ = P·MW / (Z·R·T), with P converted to Pa at 98066.5 per
                    // unit. Math.Max keeps the divisor non-zero. For example, P1a = 1.03323, MW =
                    // 28, Z = 1 and T = 293.15 K give 101325·28 / (8314.46·293.15), about 1.164
                    // kg/m³.
                    double rhoCalc = P1a * 98066.5 * MW / (Math.Max(Z1, 1e-12) * 8314.462618 * Math.Max(T1K, 1e-12));
                    if (!double.IsNaN(rhoCalc) && rhoCalc > 0)
                    {
                        rho = rhoCalc;
                        Qrated_m3s = massRated / 3600.0 / rhoCalc;
                    }
                }

                if (double.IsNaN(Qrated_m3s) || Qrated_m3s <= 0) return;

                // Head is read from the curve at the rated flow and stored in base units before
                // the solver runs. A solver failure therefore still leaves this head in place.
                head_E = ee * Math.Pow(Qrated_m3s, 3.0) + ge * Math.Pow(Qrated_m3s, 2.0) + ie * Qrated_m3s + ke;
                item.Data[2201] = head_E.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (!TrySolvePressureRatioFromHead(head_E, Z1, T1K, Z2, T2K, R_spec, out double rSolved, out double nSolved))
                    return;

                ratio = rSolved;
                n = nSolved;
                // For example, P1a = 2.0 with ratio 1.5 gives P2a = 3.0 and P2g = 1.96677.
                P2a = P1a * ratio;
                P2g = P2a - 1.03323;
            }
            else
            {
                // 토출압력 기준: 흡입압력 반복 계산
                P2a = P2g + 1.03323;
                // The starting guess assumes a ratio of 1.2. The floor of 1.033231 keeps the gauge
                // suction pressure above zero.
                P1a = Math.Max(P2a / 1.2, 1.033231);
                // This is a fixed-point iteration: suction pressure sets density, density sets
                // flow, flow sets head, head sets ratio, and the ratio gives a new suction
                // pressure of P2a / ratio. It stops when the relative change falls below 1e-10.
                // After 60 rounds the last estimate is used with no failure signal.
                for (int iter = 0; iter < 60; iter++)
                {
                    double rhoCalc = P1a * 98066.5 * MW / (Math.Max(Z1, 1e-12) * 8314.462618 * Math.Max(T1K, 1e-12));
                    if (double.IsNaN(rhoCalc) || double.IsInfinity(rhoCalc) || rhoCalc <= 0) return;

                    rho = rhoCalc;
                    if (massOk)
                        Qrated_m3s = massRated / 3600.0 / rhoCalc;

                    if (double.IsNaN(Qrated_m3s) || double.IsInfinity(Qrated_m3s) || Qrated_m3s <= 0) return;

                    head_E = ee * Math.Pow(Qrated_m3s, 3.0) + ge * Math.Pow(Qrated_m3s, 2.0) + ie * Qrated_m3s + ke;

                    if (!TrySolvePressureRatioFromHead(head_E, Z1, T1K, Z2, T2K, R_spec, out double rSolved, out double nSolved))
                        return;

                    ratio = rSolved;
                    n = nSolved;
                    double P1aNew = P2a / Math.Max(ratio, 1e-12);
                    double relChange = Math.Abs(P1aNew - P1a) / Math.Max(P1a, 1e-12);
                    P1a = P1aNew;
                    if (relChange < 1e-10) break;
                }

                P1g = P1a - 1.03323;
                // In this branch head is stored only after the loop, so it matches the final
                // suction pressure.
                item.Data[2201] = head_E.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Both flows are recomputed with the final density. That is the gas-law value whenever
            // a branch replaced it, and the stream density otherwise.
            Qnormal_m3s = massNormal / 3600.0 / rho;
            Qrated_m3s = massRated / 3600.0 / rho;
            item.Data[2143] = Qnormal_m3s.ToString(System.Globalization.CultureInfo.InvariantCulture);
            item.Data[2144] = Qrated_m3s.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The exponent and ratio are written only when finite, so a non-finite result keeps
            // the previous slot text.
            if (!double.IsNaN(n) && !double.IsInfinity(n))
                item.Data[1126] = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!double.IsNaN(ratio) && !double.IsInfinity(ratio))
                item.Data[1127] = ratio.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Data[2108] mirrors the head, and Data[1108] holds it scaled by the Elevation factor.
            item.Data[2108] = item.Data[2201];
            item.Data[1108] = (CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Elevation")).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The gauge difference equals the absolute difference, because both pressures carry
            // the same 1.03323 offset.
            deltaP = P2g - P1g;
            item.Data[2106] = deltaP.ToString(System.Globalization.CultureInfo.InvariantCulture);

            efficiency = me * Math.Pow(Qrated_m3s, 3.0) + oe * Math.Pow(Qrated_m3s, 2.0) + qe * Qrated_m3s + se;
            // An efficiency that is non-positive or not finite would give a negative or infinite
            // shaft power. Instead the three result slots are set to "<empty>", which
            // compApplyUnitChange then passes through.
            if (efficiency <= 0 || double.IsNaN(efficiency) || double.IsInfinity(efficiency))
            {
                item.Data[2202] = "<empty>";
                item.Data[2203] = "<empty>";
                item.Data[2204] = "<empty>";
                return;
            }

            // This is ρ·g·Q·H in watts, computed through Q in m³/h and divided by 3.6e6, which
            // comes out in kW. For example, ρ = 1.164, Q = 1 m³/s and H = 1000 m give about 11.42
            // kW, and at 80 % efficiency the shaft power is about 14.27 kW.
            gasPower = rho * 9.80665 * Qrated_m3s * 3600.0 * head_E / 3.6e6;
            shaftPower = gasPower / (efficiency / 100.0);

            item.Data[2202] = efficiency.ToString(System.Globalization.CultureInfo.InvariantCulture);
            item.Data[2203] = gasPower.ToString(System.Globalization.CultureInfo.InvariantCulture);
            item.Data[2204] = shaftPower.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Finds the ratio r where f(r) = W(r)/g − headTarget_m changes sign. The lower end stays
        /// at 1.0001 while the upper end doubles 2, 4, …, 1024. Once the upper end would pass 1024,
        /// the method returns false. Inside a bracket, up to 80 bisection steps run.
        /// </summary>
        public static bool TrySolvePressureRatioFromHead(double headTarget_m, double Z1, double T1K, double Z2, double T2K_Fixed, double Rspec, out double r, out double n)
        {
            r = double.NaN;
            n = double.NaN;

            // 입력 검사
            if (headTarget_m <= 0) return false;
            if (Z1 <= 0 || Z2 <= 0) return false;
            if (T1K <= 0 || T2K_Fixed <= 0) return false;
            if (Rspec <= 0) return false;

            // r≈1에서 head≈0 : head>0이면 r>1 구간 bracket 탐색필요
            double rLo = 1.0001;
            double rHi = 2.0; // start

            // fLo is computed once and reused across all the upper-bound trials.
            if (!TryCalcW(rLo, Z1, T1K, Z2, T2K_Fixed, Rspec, out double Wlo, out _, out var whyLo)) return false;
            double fLo = (Wlo / 9.80665) - headTarget_m;

            // rHi를 늘려가며 구간 탐색
            for (int iter = 0; iter < 60; iter++)
            {
                if (!TryCalcW(rHi, Z1, T1K, Z2, T2K_Fixed, Rspec, out double Whi, out _, out var whyHi))
                    return false;

                double fHi = (Whi / 9.80665) - headTarget_m;

                // root!
                if (fLo == 0.0)
                {
                    r = rLo;
                    if (!TryCalcW(rLo, Z1, T1K, Z2, T2K_Fixed, Rspec, out _, out n, out _)) return false;
                    return true;
                }

                // bracket find
                if (fLo * fHi < 0)
                {
                    // bisection
                    for (int i = 0; i < 80; i++)
                    {
                        double rMid = 0.5 * (rLo + rHi);
                        if (!TryCalcW(rMid, Z1, T1K, Z2, T2K_Fixed, Rspec, out double Wm, out double nMid, out _))
                            return false;

                        double fMid = (Wm / 9.80665) - headTarget_m;

                        // The tolerance is relative for heads above 1 m and absolute (1e-6 m)
                        // below that.
                        if (Math.Abs(fMid) < 1e-6 * Math.Max(1.0, headTarget_m))
                        {
                            r = rMid;
                            n = nMid;
                            return true;
                        }

                        // Only fLo's sign is compared, so fHi does not need updating when the
                        // upper end moves.
                        if (fLo * fMid < 0)
                        {
                            rHi = rMid;
                        }
                        else
                        {
                            rLo = rMid;
                            fLo = fMid;
                        }
                    }

                    // stop search
                    r = 0.5 * (rLo + rHi);
                    if (!TryCalcW(r, Z1, T1K, Z2, T2K_Fixed, Rspec, out _, out var nFinal, out _)) return false;
                    n = nFinal;
                    return true;
                }

                // increase rHi
                rHi = rHi * 2.0;

                // rHi too large stop
                if (rHi > 1024) return false;
            }

            return false;
        }


        // r로부터 W(head), n 계산
        private static bool TryCalcW(double r, double Z1, double T1K, double Z2, double T2K_Fixed, double Rspec, out double Wcalc, out double n, out string reason)
        {
            // Computes the polytropic head W per unit mass in J/kg for ratio r, together with the
            // exponent n, and gives a text reason when the inputs are rejected. Callers here
            // ignore the reason.
            Wcalc = double.NaN;
            n = double.NaN;
            reason = "";

            // r<=1 이면 압축 아님
            if (r <= 1.0) { reason = "r <= 1.0"; return false; }
            if (Z1 <= 0 || Z2 <= 0) { reason = "Z invalid"; return false; }
            if (T1K <= 0 || T2K_Fixed <= 0) { reason = "T invalid"; return false; }
            if (Rspec <= 0) { reason = "Rspec <= 0"; return false; }

            // K = (Z1*T1)/(Z2*T2)
            double K = (Z1 * T1K) / (Z2 * T2K_Fixed);
            if (K <= 0 || double.IsNaN(K) || double.IsInfinity(K))
            { reason = $"K invalid (K={K})"; return false; }

            // ln
            double ln_r = Math.Log(r);
            if (double.IsNaN(ln_r) || double.IsInfinity(ln_r))
            { reason = $"ln(r) invalid (r={r}, ln_r={ln_r})"; return false; }

            // ln(r·K) is zero when r·K = 1, for example r = 1.25 with K = 0.8, which would make n
            // infinite.
            double denom = Math.Log(r * K);
            if (double.IsNaN(denom) || double.IsInfinity(denom))
            { reason = $"ln(r*K) invalid (r={r}, K={K}, denom={denom})"; return false; }

            // reject : denom close to 0 -> n = ln(r) / ln(r*K) , denom≈0 n∞ occur
            if (Math.Abs(denom) <= 1e-12)
            { reason = $"denom too small (ln(r*K)~0). r={r}, K={K}, r*K={r * K}"; return false; }

            // n 계산
            n = ln_r / denom;
            if (double.IsNaN(n) || double.IsInfinity(n))
            { reason = $"n invalid (n={n})"; return false; }

            // n≈1에서 n/(n-1) 발산 -- 극한식 사용
            const double epsN = 1e-8;
            // When K = 1, n is exactly 1 and n/(n−1) diverges. The limit of the formula is
            // Z1·R·T1·ln r. For example, Z1 = 1, R = 296.9, T1 = 293.15 and r = 2 give about
            // 60,330 J/kg, which is about 6,150 m of head.
            if (Math.Abs(n - 1.0) < epsN)
            {
                Wcalc = Z1 * Rspec * T1K * ln_r;
                if (double.IsNaN(Wcalc) || double.IsInfinity(Wcalc))
                { reason = $"Wcalc invalid at n~1 limit (Wcalc={Wcalc})"; return false; }
                reason = "OK (n~1 limit)";
                return true;
            }

            // exponent = (n-1)/n
            double exponent = (n - 1.0) / n;

            // Algebraically r^((n−1)/n) equals 1/K, so term = Z2·T2/(Z1·T1) − 1. In the example
            // with K = 0.8, term = 0.25 and W = 3.106·Z1·R·T1·0.25.
            double rp = Math.Pow(r, exponent);
            double term = rp - 1.0;

            Wcalc = (n / (n - 1.0)) * Z1 * Rspec * T1K * term;

            if (double.IsNaN(Wcalc) || double.IsInfinity(Wcalc))
            { reason = $"Wcalc invalid (Wcalc={Wcalc}, n={n}, term={term}, r={r}, K={K})"; return false; }

            // 비정상적으로 큰 값 차단
            if (Math.Abs(Wcalc) > 1e20)
            { reason = $"Wcalc too large (Wcalc={Wcalc})"; return false; }

            reason = "OK";
            return true;
        }
    }
}
