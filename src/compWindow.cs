/*
 * compCalculations2 recomputes one component's stored values in its Data slots from the
 * connections on either side of it, then records whether its pressures have settled. It takes a
 * snapshot of the inlet, outlet and drop values, runs the Curve or Head helper that 1109 selects,
 * and fills in the pressure value that the relation in 1095 leaves open. Next it finds the front
 * and back connections whose slots 382 and 381 hold this component's slot 2, copies their stream
 * values, and computes a pressure ratio, specific work and power. Finally it compares the new
 * pressures with the snapshot, writes a status code to 1091 and the largest difference to 1092,
 * and asks the main window to print the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class compWindow
    {
        /// <summary>
        /// The method returns early if no front or back connection is found, if the phase is not
        /// recognised or if the front density is not positive; in those cases 1091 and 1092 keep
        /// their previous values and nothing is printed.
        /// </summary>
        public static void compCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            double prevIn, prevOut;
            // The snapshot is taken before any recalculation, so the comparison at the end
            // measures only the change made by this pass; text that does not parse, including
            // "<empty>", becomes NaN.
            prevIn = double.TryParse(shp.Data[2104], out var parsedIn) ? parsedIn : double.NaN;
            prevOut = double.TryParse(shp.Data[2105], out var parsedOut) ? parsedOut : double.NaN;
            var prevDrop = double.TryParse(shp.Data[2106], out var parsedDrop) ? parsedDrop : double.NaN;
            
            // The helpers run before the pressure relation below, and the PD=IN-OUT branch does
            // not write 2106 in Curve or Head mode.
            if (shp.Data[1109] == "Curve")
                CurveCalculations2(shp, allItems);
            if (shp.Data[1109] == "Head")
                DiffPressCalculation2(shp, allItems);

            // Determine pressure drop
            if (shp.Data[1095] == "PD=IN-OUT" 
                && shp.Data[2104] != "<empty>"
                && shp.Data[2105] != "<empty>")
            {
                // PD=IN-OUT gives 2106 = 2105 - 2104 (3 and 8 give 5), IN=OUT+PD gives 2104 = 2105
                // - 2106, and OUT=IN-PD gives 2105 = 2104 + 2106; double.Parse throws on any
                // non-numeric text other than "<empty>".
                if (shp.Data[1109] != "Head" && 
                    shp.Data[1109] != "Curve")
                    shp.Data[2106] = (double.Parse(shp.Data[2105]) - double.Parse(shp.Data[2104])).ToString();
            }
            else if (shp.Data[1095] == "IN=OUT+PD" 
                     && shp.Data[2105] != "<empty>"
                     && shp.Data[2106] != "<empty>")
                shp.Data[2104] = (double.Parse(shp.Data[2105]) - double.Parse(shp.Data[2106])).ToString();
            else if (shp.Data[1095] == "OUT=IN-PD" 
                     && shp.Data[2104] != "<empty>"
                     && shp.Data[2106] != "<empty>")
                shp.Data[2105] = (double.Parse(shp.Data[2104]) + double.Parse(shp.Data[2106])).ToString();
            
            // Connections in front of and behind the component
            var connFront = allItems.FirstOrDefault(conn =>
                conn?.Data != null &&
                conn.Data.Count > 382 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[382] == shp.Data[2]
            );
            // The front connection is the first CON item of type prli or prnn whose slot 382
            // matches this component's slot 2; the Count check keeps that index in range.
            if (connFront == null)
                return;
                    
            // The back connection is matched on slot 381 in the same way; if it is missing,
            // nothing is copied.
            var connBack = allItems.FirstOrDefault(conn =>
                conn?.Data != null &&
                conn.Data.Count > 381 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[381] == shp.Data[2]
            );
            if (connBack == null)
                return;
                    
            // The phase of the front connection selects the values used below
            var phase = connFront?.Data[110];
            // Slot 1128 is a percentage added to the flow at 222; for example, 10 turns 1000 into
            // 1100.
            double packingFactor = CalculationHelper.ToDouble(shp.Data[1128]);
            
            double flowRateVolActualFront, flowRateVolActualFrontWFactor;
            double densityFront;
            // The phase chooses which front slots supply density and flow: 127 and 125 for LIQUID,
            // 152 and 140 for VAPOR, and 331 and 336 for 2PH.
            if (phase == "LIQUID")
            {
                densityFront = CalculationHelper.ToDouble(connFront.Data[127]);
                flowRateVolActualFront = CalculationHelper.ToDouble(connFront.Data[125]);
            }
            else if (phase == "VAPOR")
            {
                densityFront = CalculationHelper.ToDouble(connFront.Data[152]);
                flowRateVolActualFront = densityFront <= 0
                    ? 0
                    : CalculationHelper.ToDouble(connFront.Data[140]);
            }
            else if (phase == "2PH")
            {
                densityFront = CalculationHelper.ToDouble(connFront.Data[331]);
                flowRateVolActualFront = densityFront <= 0
                    ? 0
                    : CalculationHelper.ToDouble(connFront.Data[336]);
            }
            else
                return;
            
            // A density that is zero or negative stops the method here, before any slots are
            // written.
            if (densityFront <= 0)
                return;

            flowRateVolActualFrontWFactor = flowRateVolActualFront
                                            + flowRateVolActualFront * packingFactor / 100; // Factor: %
            
            // Raw strings are copied from the connections: front values go to the 213x and 214x
            // slots, back values to the 215x and 216x slots; compCalculations3 later converts them
            // for display.
            shp.Data[2131] = connFront.Data[114];
            shp.Data[2151] = connBack.Data[113];
            shp.Data[2133] = connFront.Data[125];
            shp.Data[2152] = connBack.Data[125];
            shp.Data[2135] = connFront.Data[112];
            shp.Data[2154] = connBack.Data[112];
            shp.Data[2136] = connFront.Data[127];
            shp.Data[2155] = connBack.Data[127];
            shp.Data[2140] = connFront.Data[128];
            shp.Data[2159] = connBack.Data[128];
            // Slot 2142 gets the flow chosen for the phase, which is not always the front
            // connection's slot 125.
            shp.Data[2142] = flowRateVolActualFront.ToString();
            if (shp.Data[1109] != "Curve")
            {
                // For example, a flow of 7200 with a density of 1000 gives 7200 / 3600000 = 0.002;
                // in Curve mode this method leaves 2143 and 2144 unchanged.
                shp.Data[2143] = 
                    densityFront > 0 ? (flowRateVolActualFront / (densityFront * 3600)).ToString(CultureInfo.InvariantCulture) : "-";
                shp.Data[2144] = 
                    densityFront > 0 ? (flowRateVolActualFrontWFactor / (densityFront * 3600)).ToString(CultureInfo.InvariantCulture) : "-";
            }

            // Only a front connection of type prli supplies these five values; a prnn connection
            // sets them to "<empty>".
            if (connFront != null && connFront.Data[1].StartsWith("prli"))
            {
                shp.Data[2134] = connFront.Data[140];
                shp.Data[2137] = connFront.Data[152];
                shp.Data[2138] = connFront.Data[143];
                shp.Data[2139] = connFront.Data[144];
                shp.Data[2141] = connFront.Data[145];
            }
            else
            {
                shp.Data[2134] = "<empty>";
                shp.Data[2137] = "<empty>";
                shp.Data[2138] = "<empty>";
                shp.Data[2139] = "<empty>";
                shp.Data[2141] = "<empty>";
            }

            // The back connection is handled the same way for its three values.
            if (connBack != null && connBack.Data[1].StartsWith("prli"))
            {
                shp.Data[2153] = connBack.Data[140];
                shp.Data[2156] = connBack.Data[148];
                shp.Data[2160] = connBack.Data[145];
            }
            else
            {
                shp.Data[2153] = "<empty>";
                shp.Data[2156] = "<empty>";
                shp.Data[2160] = "<empty>";
            }

            // Specific work is computed here only outside Curve and Head mode; 2108 is reset to
            // "-" first, so it stays "-" whenever a condition below fails.
            if (shp.Data[1109] != "Curve"
                && shp.Data[1109] != "Head")
            {
                shp.Data[2108] = "-";
                if (double.TryParse(shp.Data[2104], out var normIn) &&
                    double.TryParse(shp.Data[2105], out var normOut))
                {
                    // The same constant is added to both pressures before the ratio; for example,
                    // 1 and 3 give 4.03323 / 2.03323, or about 1.984.
                    double abs_pIn = normIn + 1.03323;
                    double abs_pOut = normOut + 1.03323;

                    if (abs_pIn > 0 && abs_pOut > 0)
                    {
                        double press_ratio = abs_pOut / abs_pIn;
                        // Work is computed only when the outlet is above the inlet, that is, when
                        // the ratio is greater than 1.
                        if (press_ratio > 1)
                        {
                            if (phase == "LIQUID")
                            {
                                // For example, an inlet of 1, an outlet of 3 and a density of 1000
                                // give 196133 / 9806.65 = 20 for 2108; slot 1126 is not written on
                                // this path.
                                double energyWb = (normOut - normIn) * 98066.5;
                                if (densityFront > 0)
                                {
                                    double specificWork = energyWb / (densityFront * 9.80665);
                                    shp.Data[2108] = specificWork.ToString(CultureInfo.InvariantCulture);
                                    shp.Data[1127] = press_ratio.ToString(CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                // For VAPOR and 2PH, the capacities, temperatures and molecular
                                // weight come from slots 144, 112 and 143; a molecular weight of 0
                                // skips TryCalcW, so 2108 stays "-".
                                double normalizedCapacity = CalculationHelper.ToDouble(connFront?.Data[144]);
                                double normalizedCapacity2 = CalculationHelper.ToDouble(connBack?.Data[144]);
                                double inletTemp = CalculationHelper.ToDouble(connFront?.Data[112]) + 273.15;
                                double outletTemp = CalculationHelper.ToDouble(connBack?.Data[112]) + 273.15;
                                double molecularWeight = CalculationHelper.ToDouble(connFront?.Data[143]);
                                double specificGasConstant = molecularWeight == 0
                                    ? 0
                                    : 8314.462618 / molecularWeight;
                        
                                // Slots 2108, 1126 and 1127 are written only when TryCalcW returns
                                // true.
                                if (specificGasConstant != 0 &&
                                    TryCalcW(
                                        press_ratio,
                                        normalizedCapacity,
                                        inletTemp,
                                        normalizedCapacity2,
                                        outletTemp,
                                        specificGasConstant,
                                        out var specific_work_enthalpy,
                                        out var specific_work_entropy,
                                        out var usedConvWork))
                                {
                                    var specificWorkAvailable = specific_work_enthalpy / 9.80665;

                                    // For 2PH the work is scaled by front slot 146 divided by slot
                                    // 334; when slot 334 is not positive the factor is 0, so 2108
                                    // becomes "0" and the power step below shows "-".
                                    if (phase == "2PH")
                                    {
                                        double ai = CalculationHelper.ToDouble(connFront.Data[146]);
                                        double KValue = CalculationHelper.ToDouble(connFront.Data[334]);
                                        
                                        double nonIdealFactor = KValue > 0
                                            ? ai / KValue
                                            : 0;
                                        specificWorkAvailable *= nonIdealFactor;
                                    }

                                    shp.Data[2108] = specificWorkAvailable.ToString(
                                        CultureInfo.InvariantCulture);
                                    shp.Data[1126] =
                                        specific_work_entropy.ToString(
                                            CultureInfo.InvariantCulture);
                                    shp.Data[1127] =
                                        press_ratio.ToString(
                                            CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                }
            }
            
            // In Curve mode the values come from the 22xx slots, and 2125 takes the value just
            // copied into 2120, which came from 2202.
            if (shp.Data[1109] == "Curve")
            {
                shp.Data[2120] = shp.Data[2202];
                shp.Data[2121] = shp.Data[2204];
                shp.Data[2122] = shp.Data[2203];
                shp.Data[2125] = shp.Data[2120];
            }
            else if (CalculationHelper.ToDouble(shp.Data[2108]) > 0
                     && flowRateVolActualFrontWFactor > 0)
            {
                // For example, a 2108 of 20 with a flow of 1100 after the factor gives 22000 /
                // 367097.84, or about 0.0599.
                shp.Data[2122] =
                    (CalculationHelper.ToDouble(shp.Data[2108])
                     * flowRateVolActualFrontWFactor / 367097.8366720542)
                    .ToString();

                // Slot 2122 is divided by 2124 taken as a percentage (0.06 with 75 gives 0.08);
                // whether this runs depends on 1124, not on 2124.
                shp.Data[2121] = shp.Data[1124] == "<empty>"
                    ? "-"
                    : (CalculationHelper.ToDouble(shp.Data[2122]) /
                       (CalculationHelper.ToDouble(shp.Data[2124]) / 100)).ToString();
                shp.Data[2125] = shp.Data[1124] == "<empty>"
                    ? "-"
                    : CalculationHelper.ToDouble(shp.Data[2124]).ToString();
            }
            else
            {
                // Without a positive work value and a positive flow, all three power slots are
                // marked "-".
                shp.Data[2122] = "-";
                shp.Data[2121] = "-";
                shp.Data[2125] = "-";
            }
            

            // Store data for convergence status calculations
            double dpInSet, dpOutSet, dpDrop;
            // The values are parsed again after this pass, in the same way as the snapshot, so
            // both sides of the comparison treat text alike.
            dpInSet     = double.TryParse(shp.Data[2104], out var tmpV) ? tmpV : double.NaN;
            dpOutSet    = double.TryParse(shp.Data[2105], out tmpV) ? tmpV : double.NaN;
            dpDrop      = double.TryParse(shp.Data[2106], out tmpV) ? tmpV : double.NaN;
            
            double diffIn  = CalculationHelper.GetNormalizedDifference(dpInSet,  prevIn);
            double diffOut = CalculationHelper.GetNormalizedDifference(dpOutSet, prevOut);
            double diffDrop = CalculationHelper.GetNormalizedDifference(dpDrop, prevDrop);
            
            // The tolerance comes from slot 52 of the user settings; 0.001 is used when that slot
            // does not parse.
            double precision = double.TryParse(
                AppSettings.GlobalProjectData.UserSetItem.Data[52], out double p) ? p : 0.001;
            // Any comparison with NaN is false, so a NaN difference counts as not yet settled.
            bool allSame = diffIn < precision && diffOut < precision && diffDrop < precision;
            
            shp.Data[1091] = allSame ? "compC101" : "compX101";
            // Math.Max returns NaN if any argument is NaN, so 1092 can hold "NaN".
            shp.Data[1092] = Math.Max(Math.Max(diffIn, diffOut), diffDrop).ToString();
            
            // A settled result with a negative drop is downgraded to the warning code compW101.
            if (allSame && double.TryParse(shp.Data[2106], out var dpDropVal) && dpDropVal < 0)
                shp.Data[1091] = "compW101";	// Pressure drop must be non-negative
            
            // This check runs last, so for LIQUID and 2PH it replaces every earlier code, whether
            // or not the values have settled.
            if (phase == "LIQUID" || phase == "2PH")
                shp.Data[1091] = "compW102";

            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }
    }
}
