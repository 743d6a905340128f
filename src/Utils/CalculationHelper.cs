/*
 * Converts loosely typed cell values into numbers and flags, and evaluates pipe-flow correlations:
 * flow-pattern maps that return a regime label, Reynolds numbers and friction factors, pressure
 * drops, and fitting loss coefficients. Most methods are independent pure functions that take
 * already computed densities, velocities and diameters and return a number or a label, using "Out
 * of Range" or 0.0 as the result for inputs outside a correlation or for a phase that does not
 * apply. Duk_dp, N_re_tp and Inp_Density share one fixed-point loop for an iterated fraction and
 * write a marker into the connector item's Data slot 215 when that loop hits its 500-pass cap. The
 * string formatters and GetNormalizedDifference support printing and comparing iterated results.
 */
using System;
using System.Globalization;

namespace OBLELIX.Utils
{
    /// <summary>
    /// Stateless: every member is static and the class holds no fields, so calls can be made in any
    /// order.
    /// </summary>
    public static class CalculationHelper
    {

        /// <summary>
        /// Convert.ToString gives an empty string for null, and the ?? fallback keeps the result
        /// non-null for any object whose ToString yields null.
        /// </summary>
        public static string ToStringCustom(object value)
        {
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 for null, for text that does not parse and for cell text containing INDEX( or
        /// MATCH( formula fragments, so callers cannot tell a missing value from a real zero.
        /// </summary>
        public static double ToDouble(object input)
        {
            if (input == null) return 0;
            // A boxed double is returned as is, skipping formatting and parsing.
            if (input is double d) return d;

            // Other numeric types such as int or decimal go through their string form, which
            // double.TryParse reads with the current culture.
            var s = input.ToString().Trim();

            // Excel 방어 처리
            if (s.Contains("INDEX(") || s.Contains("MATCH("))
                return 0;

            // Example: " 12.5 " trims to "12.5" and gives 12.5, while "abc" gives 0.
            return double.TryParse(s, out var value) ? value : 0;
        }
        /// <summary>
        /// True when a cell should count as empty: null, whitespace, a formula fragment or any text
        /// that is not a number. So "0" counts as filled while "n/a" counts as blank.
        /// </summary>
        public static bool ToBlank(object input)
        {
            if (input == null) return true;

            var s = input.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s)) return true;

            // Excel 힌트가 있으면 빈 셀 취급
            if (s.Contains("INDEX(") || s.Contains("MATCH("))
                return true;

            // 숫자가 아닌 문자열이면 빈 셀 취급
            return !double.TryParse(s, out _);
        }

        /// <summary>
        /// True for null, unparseable text or a parsed NaN. A double NaN formats as text that
        /// parses back to NaN in the same culture, so it reaches the final check.
        /// </summary>
        public static bool IsNaN(object input)
        {
            if (input == null) return true;

            var s = input.ToString();
            if (!double.TryParse(s, out var d)) return true;

            return double.IsNaN(d);
        }
        /// <summary>
        /// Case-insensitive substring test, so keyword "ph" matches "2PH". A null phase gives
        /// false, and keyword must be non-null.
        /// </summary>
        public static bool IsPhase(object phase, string keyword)
        {
            return phase != null && phase.ToString().ToUpper().Contains(keyword.ToUpper());
        }
        /// <summary>
        /// Only the exact, case-sensitive phase "2PH" is evaluated; any other phase gives 0.0.
        /// </summary>
        public static double MachNo(string phase, double dns, double vel, double vdns, double vvel, double Pup)
        {
            if (phase != "2PH") return 0.0;

            // den sums dns·vel and vdns·vvel, and x is the share of that total carried by the
            // vdns·vvel pair.
            var den = dns * vel + vdns * vvel;
            var x = vdns * vvel / den;
            // Pup goes through the same (Pup + 1.033)·0.9806·100000 scaling that Voutpres uses to
            // turn gauge kgf/cm2 into absolute Pa.
            return den * Math.Sqrt(x / (0.9806 * (Pup + 1.033) * 100000.0) / vdns);
        }
        /// <summary>
        /// Maps the pairs (X1,Y1), (X2,Y2) and (X3,Y3) to a regime label by testing them against
        /// fitted boundary curves in a fixed order: Bubble first, then Annular, then Churn or Slug.
        /// </summary>
        public static string DuklerV(double X1, double Y1, double X2, double Y2, double Nre, double X3, double Y3)
        {
            // 범위 검사 (조건 만족 시 바로 반환)
            if (X1 < 0.1 || X1 > 1000 || X2 < 1 || X2 > 10000 ||
                X3 < 0.01 || X3 > 10000 || Y1 < 0.001 || Y1 > 3 ||
                Y2 < 0.5 || Y2 > 1 || Y3 < 0.001 || Y3 > 100)
                return "Out of Range";

            // 주요 계산식
            double Kb1 = (-39.641092 + 86.51634 * X1) / (1 + 37.025076 * X1 + 0.0056879213 * Math.Pow(X1, 2.0));
            // Kb1 and Kb3 are rational fits in X1 and X3 that give the Bubble limit for Y1 and the
            // Annular limit for Y3.
            double Kb3 = (2.8769549 + 2.355139 * X3) / (1 + 1.1088333 * X3 + 0.071263903 * Math.Pow(X3, 2.0));
            // Ka1·Ka2 is the Churn/Slug limit for Y2. Ka1 tends to 1 as X2 grows, and Ka2 slowly
            // falls below 1 for X2 above 1.
            double Ka1 = Math.Pow(1.1419021, (1.0 / X2));
            double Ka2 = Math.Pow(X2, -0.021251719);

            // 플로우 패턴 결정
            if (Y1 >= Kb1)
                return "Bubble";

            // Reached only when Y1 is below Kb1, so Bubble takes precedence over Annular when both
            // limits are met.
            if (Y3 >= Kb3)
                return "Annular";

            // At X2 up to 40 the Churn/Slug boundary is the Ka1·Ka2 curve; above that it is the
            // fixed value 0.87.
            if (X2 <= 40)
            {
                // Example: X2 = 10 gives Ka1 ≈ 1.0134 and Ka2 ≈ 0.9522, a limit near 0.965, so Y2
                // = 0.97 is Churn and Y2 = 0.9 is Slug.
                return (Y2 >= Ka1 * Ka2) ? "Churn" : "Slug";
            }

            // In this branch Y2 exactly 0.87 is Slug because the comparison is strict.
            return (Y2 > 0.87) ? "Churn" : "Slug";
        }
        /// <summary>
        /// Xk decides Wavy against Stratified; Fr against Kc3 first splits the upper and lower regions of the map.
        /// </summary>
        public static string DuklerH(double Xp, double Fr, double Xt, double Xk)
        {
            // Only Xp and Fr are range-checked; Xt and Xk are compared against the curves without
            // bounds.
            if (Xp < 0.01 || Xp > 10000 || Fr < 0.01 || Fr > 10)
                return "Out of Range";

            // 주요 계산식
            double Kc3 = (1.891467 - 211.73276 * Xp) /
                         (1 - 131.37372 * Xp - 812.95579 * Math.Pow(Xp, 2));

            // Kc4 to Kc6 are the secondary limits: Kc4 for Xt in the upper region, and Kc5 and Kc6
            // for Xk in the lower region with Xp up to 0.7 and above 0.7.
            double Kc4 = Math.Pow(0.75679841 + 0.024397058 * Xp, -0.44151562601065686);

            double Kc5 = (-0.058458003 + 156.00719 * Xp) /
                         (1 + 26.602285 * Xp - 2.7906771 * Math.Pow(Xp, 2));

            double Kc6 = 17.841484 * Math.Pow(Xp + 3.7974713, -0.72478316);

            // 플로우 패턴 결정
            if (Fr >= Kc3)
            {
                // In the upper region, Xp up to 0.7 is Annular regardless of Xt.
                if (Xp <= 0.7)
                    return "Annular";

                return (Xt >= Kc4) ? "Bubble" : "Slug";
            }
            else
            {
                // Example: Xp = 0.5 gives Kc3 ≈ 0.388 and Kc5 ≈ 5.73, so Fr = 0.2 is in the lower
                // region, where Xk = 6 is Wavy and Xk = 5 is Stratified.
                if (Xp <= 0.7)
                    return (Xk >= Kc5) ? "Wavy" : "Stratified";

                return (Xk >= Kc6) ? "Wavy" : "Stratified";
            }
        }
        /// <summary>
        /// Sums three pressure-drop terms given in the same unit and divides by 1 − TphMa². The
        /// scaling by 0.9806·100000 and the division by 98060 cancel, so the result is (Tdpf + Tdpg
        /// + Tdpa) / (1 − TphMa²) in the input unit. TphMa of ±1 gives an infinite result.
        /// </summary>
        public static double Mdp_tot(string phase, double Tdpf, double Tdpg, double Tdpa, double TphMa)
        {
            var total = (0.9806 * Tdpf * 100000.0) + (0.9806 * Tdpg * 100000.0) + (0.9806 * Tdpa * 100000.0);
            // Example: terms 0.1, 0.05 and 0.02 with TphMa 0.5 give 0.17 / 0.75 ≈ 0.2267.
            return total / (1.0 - Math.Pow(TphMa, 2)) / 98060.0;
        }
        /// <summary>
        /// Labels Annular or Intermit from Xd and Fr. Nre at 1800 selects which set of limits
        /// applies.
        /// </summary>
        public static string Simpson(double Xd, double Fr, double Nre)
        {
            // 범위 검사
            if (Xd < 1.0E-05 || Xd > 1 || Fr < 0.1 || Fr > 10)
                return "Out of Range";

            // 주요 계산식
            double Z5 = 0.413 * Math.Pow(Xd, -0.074);
            // Z7 and Z8 are powers of ten that rise and fall with Xd, while Z5 and Z9 are power
            // laws in Xd.
            double Z7 = Math.Pow(10, 7.2805 * Xd);
            double Z8 = Math.Pow(10, -0.9342 * Xd);
            double Z9 = 0.3806 * Math.Pow(Xd, -0.5009);

            // 플로우 패턴 결정
            if (Nre <= 1800)
            {
                // The range check admits Xd from 1e-5, so values between 1e-5 and 0.000014 use the
                // fixed Fr > 1 limit instead of Z5.
                if (Xd >= 0.000014)
                {
                    return (Fr >= Z5) ? "Annular" : "Intermit";
                }
                else
                {
                    return (Fr > 1) ? "Annular" : "Intermit";
                }
            }
            else
            {
                // Above Nre 1800 the limit is chosen piecewise by Xd: Z7 up to 0.01, a flat 1.24
                // up to 0.03, Z8 up to 0.13 and Z9 beyond. Example: Xd = 0.01 gives Z7 ≈ 1.183, so
                // Fr = 1.2 is Annular.
                if (Xd <= 0.01)
                    return (Fr >= Z7) ? "Annular" : "Intermit";

                if (Xd > 0.01 && Xd <= 0.03)
                    return (Fr >= 1.24) ? "Annular" : "Intermit";

                if (Xd > 0.03 && Xd <= 0.13)
                    return (Fr >= Z8) ? "Annular" : "Intermit";

                // Example: Xd = 0.5 gives Z9 ≈ 0.3806·1.4152 ≈ 0.539, so Fr = 0.6 is Annular and
                // Fr = 0.5 is Intermit.
                return (Fr >= Z9) ? "Annular" : "Intermit";
            }
        }
        /// <summary>
        /// Returns Bubble, Slug or Annular Mist for x in [0, 400] and y in [0, 1]. x splits the map
        /// at 0.24 and 80.
        /// </summary>
        public static string Griffith(double x,
                               double y)

        {

            // 1) 범위 검사
            if (x < 0 || x > 400 || y < 0 || y > 1)

                return "Out of Range";



            // 2) 필요한 계산식

            double t1 = 0.06903 * Math.Pow(x, -0.650874);

            // t2 is a falling straight line and t3 a cubic; both apply only for x above 0.24 and
            // up to 80.
            double t2 = -0.00037612839 * x + 0.20009027081;

            double t3 = -0.0000034677 * Math.Pow(x, 3)
                        + 0.0003366929 * x * x
                        - 0.0173144767 * x
                        + 1.1758057232;



            // 3) 조건별 결과 반환 (VBA의 ElseIf 순서 유지)

            if (x <= 0.24)

            {

                // t1 is a power law with a negative exponent, so x = 0 makes t1 infinite and every
                // y there counts as Bubble.
                return (y <= t1) ? "Bubble" : "Slug";

            }

            if (x <= 80)

            {

                // Example: x = 10 gives t2 ≈ 0.1963 and t3 ≈ 1.0329, so y = 0.15 is Bubble, and
                // every admitted y above t2 is Slug, because y cannot exceed 1.
                if (y <= t2)

                    return "Bubble";

                if (y <= t3)

                    return "Slug";

                // Reached only when y exceeds t3, which within the admitted y range needs t3 below
                // 1.
                return "Annular Mist";

            }

            // Every x above 80 is Annular Mist regardless of y.
            return "Annular Mist";

        }


        /// <summary>
        /// Two-phase frictional pressure drop. The method converts the inputs, iterates a fraction
        /// Val_Fun to a fixed point, and then combines it with the liquid volume share into the
        /// density and correction factors of a friction-loss formula. connectorItem must be
        /// non-null and its Data must accept index 215, because a loop that hits its cap writes
        /// "dp" there.
        /// </summary>
        public static double Duk_dp(                    double wtLiqM, double wtVapM, double denLiqM,

                    double denVapM, double visLiq, double visVap,

                    double diaM, double ffDuk, double lengM, Models.DrawingItem connectorItem)

        {

            // Dividing by 0.3048 turns metre inputs into feet, for both length and diameter.
            double Length = lengM / 0.3048;

            // Mass rates and densities are scaled by 2.2054 and 0.0624 into the units the
            // correlation constants below are fitted for.
            double wtLiq = wtLiqM * 2.2054;

            double wtVap = wtVapM * 2.2054;

            double wtTot = wtLiq + wtVap;



            double denLiq = denLiqM * 0.0624;

            double denVap = denVapM * 0.0624;



            double Dia = diaM / 0.3048;

            double Area = Dia * Dia * Math.PI / 4;



            // liqVol and vapVol are volumetric flows, each a mass rate over its density divided by
            // 3600.
            double liqVol = wtLiq / denLiq / 3600;

            double vapVol = wtVap / denVap / 3600;

            // Xvol is the vapour volume share and Xvol1 the liquid share. Xvol1 of 0 makes the
            // division by Xvol1^(1/4) infinite and Math.Log(Xvol1) negative infinity.
            double Xvol = vapVol / (vapVol + liqVol);

            double Xvol1 = 1 - Xvol;



            // WT is the vapour mass fraction. It enters the loop as 1/WT − 1, so WT = 0 makes that
            // term infinite and drives Val_Fun to 0.
            double WT = wtVap / (wtLiq + wtVap);



            double Vel = (vapVol + liqVol) / Area;

            // ReNo1 is Vel²/(g·Dia) with g taken as 32.174, and it enters the iterated ReNo to the
            // 1/8 power.
            double ReNo1 = Vel * Vel / 32.174 / Dia;

            double Out_MAS = wtTot / Area;



            // Val_Fun starts at 0.5 and is the only value carried from one pass to the next.
            int Iter_Max = 500;

            int iter = 0;

            double Val_Fun = 0.5;

            double Val_Fun_old = 0;

            double ReNo = 0;



            do

            {

                Val_Fun_old = Val_Fun;

                // ReNo blends the viscosities using the current estimate, weighting visVap by
                // Val_Fun and visLiq by the rest, so each pass feeds the last estimate back in.
                ReNo = Math.Pow(Dia * Out_MAS

                               / (2.42 * (Val_Fun_old * visVap

                               + (1 - Val_Fun_old) * visLiq)),

                               1.0 / 6.0)

                     * Math.Pow(ReNo1, 1.0 / 8.0)

                     / Math.Pow(Xvol1, 1.0 / 4.0);



                // The new Val_Fun is a polynomial in ReNo, cubic below 10 and quadratic from 10
                // up, divided by 1 + (1/WT − 1)·denVap/denLiq. The loop stops when two passes
                // differ by less than 1e-11 or after 500 passes.
                Val_Fun = (ReNo < 10.0

                    ? -0.16367 + 0.31037 * ReNo - 0.03525 * ReNo * ReNo + 0.001366 * Math.Pow(ReNo, 3)

                    : 0.75545 + 0.003585 * ReNo - 0.00001436 * ReNo * ReNo)

                    / ((1 / WT - 1) * (denVap / denLiq) + 1);



                iter++;

            } while (Math.Abs(Val_Fun_old - Val_Fun) >= 0.00000000001 && iter < Iter_Max);



            // When the cap is reached, slot 215 is set to "dp"; the calculation continues with the
            // last Val_Fun either way.
            if (iter >= Iter_Max)

                connectorItem.Data[215] = "dp";



            double Den1 = Val_Fun;

            double Den2 = Math.Log(Xvol1);

            // Den3 is a correction built from ln(Xvol1) through a quartic ratio. For Xvol1 = 1 (no
            // vapour) Den2 is 0 and Den3 is exactly 1.
            double Den3 = 1 - Den2 / (1.281 + 0.478 * Den2 + 0.444 * Den2 * Den2

                                      + 0.094 * Math.Pow(Den2, 3)

                                      + 0.00843 * Math.Pow(Den2, 4));



            // Den4 is the mixture density from the volume shares. Den5 weighs each phase's squared
            // share against the iterated fraction and becomes infinite when Val_Fun reaches 0 or
            // 1.
            double Den4 = denLiq * Xvol1 + denVap * (1 - Xvol1);

            double Den5 = denLiq / Den4 * (Xvol1 * Xvol1 / (1 - Den1))

                        + denVap / Den4 * (Math.Pow(1 - Xvol1, 2) / Den1);



            // ffDuk enters the final formula as a quarter of the value passed in.
            double Val_ff = ffDuk / 4;

            // Out_MAS/3600 is the mass flux used in 2·G²·f·L form, and the trailing constants
            // convert the result into its output unit. Length, Den5 and Den3 scale it linearly, so
            // doubling the length doubles the drop.
            return 2 * Math.Pow(Out_MAS / 3600, 2) * Val_ff * Length * Den5 * Den3

                   / (32.2 * Dia * Den4 * 144) / 14.223;

        }
        /// <summary>
        /// Repeats Duk_dp's setup and fixed-point loop, then returns a two-phase Reynolds number
        /// 4·W·Den5/(π·D·μ) built from the total mass rate, Den5 and a volume-weighted viscosity.
        /// If the loop hits its cap, "tp" is written to connectorItem.Data[215].
        /// </summary>
        public static double N_re_tp(  double wtLiqM,

                    double wtVapM,

                    double denLiqM,

                    double denVapM,

                    double visLiq,

                    double visVap,

                    double diaM,

                    Models.DrawingItem connectorItem)

        {

            // Same conversions as Duk_dp: rates and densities are scaled by 2.2054 and 0.0624, and
            // the metre diameter is converted to feet via 0.3048.
            double wtLiq = wtLiqM * 2.2054;

            double wtVap = wtVapM * 2.2054;

            double wtTot = wtLiq + wtVap;



            double denLiq = denLiqM * 0.0624;

            double denVap = denVapM * 0.0624;



            double Dia = diaM / 0.3048;

            double Area = Dia * Dia * Math.PI / 4;



            double liqVol = wtLiq / denLiq / 3600;

            double vapVol = wtVap / denVap / 3600;

            double Xvol = vapVol / (vapVol + liqVol);

            double Xvol1 = 1 - Xvol;



            double WT = wtVap / (wtLiq + wtVap);



            double Vel = (vapVol + liqVol) / Area;

            double ReNo1 = Vel * Vel / 32.2 / Dia;

            double Out_MAS = wtTot / Area;



            int Iter_Max = 500;

            int iter = 0;

            double Val_Fun = 0.5;

            double Val_Fun_old = 0;

            double ReNo = 0;



            do

            {

                Val_Fun_old = Val_Fun;

                // Same update as in Duk_dp: the viscosities are blended by the current estimate,
                // and the polynomial switches at ReNo 10.
                ReNo = Math.Pow(Dia * Out_MAS

                       / (2.42 * (Val_Fun_old * visVap

                       + (1 - Val_Fun_old) * visLiq)),

                       1.0 / 6.0)

             * Math.Pow(ReNo1, 1.0 / 8.0)

             / Math.Pow(Xvol1, 1.0 / 4.0);



                Val_Fun = (ReNo < 10.0

                    ? -0.16367 + 0.31037 * ReNo

                      - 0.03525 * ReNo * ReNo

                      + 0.001366 * Math.Pow(ReNo, 3)

                    : 0.75545 + 0.003585 * ReNo

                      - 0.00001436 * ReNo * ReNo)

                    / ((1 / WT - 1) * (denVap / denLiq) + 1);



                iter++;

            } while (Math.Abs(Val_Fun_old - Val_Fun) >= 0.00000000001

                  && iter < Iter_Max);



            if (iter >= Iter_Max)

            {

                // N_re_tp, Duk_dp and Inp_Density all write to slot 215, so on a shared item the
                // last one to hit its cap decides the marker.
                connectorItem.Data[215] = "tp";

            }



            double Den1 = Val_Fun;

            double Den2 = Math.Log(Xvol1);



            double Den4 = denLiq * Xvol1 + denVap * (1 - Xvol1);

            // Den11 blends the viscosities by the liquid volume share Xvol1, not by the iterated
            // fraction, and carries the same 2.42 factor as the loop.
            double Den11 = (visLiq * Xvol1

                          + visVap * (1 - Xvol1)) * 2.42;



            double Den5 = denLiq / Den4 * (Xvol1 * Xvol1 / (1 - Den1))

                        + denVap / Den4 * (Math.Pow(1 - Xvol1, 2) / Den1);



            // With Den5 and Den11 held fixed, doubling wtTot doubles the result and doubling Dia
            // halves it.
            double ReNo1_0 = 4 * wtTot * Den5 / (Math.PI * Dia * Den11);

            return ReNo1_0;

        }
        /// <summary>
        /// Runs the same fixed-point loop and returns the mixture density denVap·f + denLiq·(1 −
        /// f), where f is the iterated fraction. Dividing by 0.0624 undoes the input scaling, so
        /// the result is in the unit of denLiqM and denVapM. If the loop hits its cap, "density" is
        /// written to slot 215.
        /// </summary>
        public static double Inp_Density(   double wtLiqM,

                            double wtVapM,

                            double denLiqM,

                            double denVapM,

                            double visLiq,

                            double visVap,

                            double diaM,

                            Models.DrawingItem connectorItem)

        {

            double wtLiq = wtLiqM * 2.2054;

            double wtVap = wtVapM * 2.2054;

            double denLiq = denLiqM * 0.0624;

            double denVap = denVapM * 0.0624;



            double Dia = diaM / 0.3048;

            double Area = Dia * Dia * Math.PI / 4;



            double liqVol = wtLiq / denLiq / 3600;

            double vapVol = wtVap / denVap / 3600;

            double Xvol = vapVol / (vapVol + liqVol);

            double Xvol1 = 1 - Xvol;

            double WT = wtVap / (wtLiq + wtVap);



            double Vel = (vapVol + liqVol) / Area;

            double ReNo1 = Vel * Vel / 32.2 / Dia;

            double Out_MAS = (wtLiq + wtVap) / Area;



            int Iter_Max = 500;

            int iter = 0;

            double Val_Fun = 0.5;

            double Val_Fun_old = 0;

            double ReNo = 0;



            do

            {

                Val_Fun_old = Val_Fun;

                ReNo = Math.Pow(Dia * Out_MAS

                    / (2.42 * (Val_Fun_old * visVap

                               + (1 - Val_Fun_old) * visLiq)),

                    1.0 / 6.0)

                    * Math.Pow(ReNo1, 1.0 / 8.0)

                    / Math.Pow(Xvol1, 1.0 / 4.0);



                Val_Fun = (ReNo < 10.0

                    ? -0.16367 + 0.31037 * ReNo

                    - 0.03525 * ReNo * ReNo

                    + 0.001366 * Math.Pow(ReNo, 3)

                    : 0.75545 + 0.003585 * ReNo

                    - 0.00001436 * ReNo * ReNo)

                    / ((1 / WT - 1) * (denVap / denLiq) + 1);



                iter++;

            } while (Math.Abs(Val_Fun_old - Val_Fun) >= 0.00000000001

                     && iter < Iter_Max);



            if (iter >= Iter_Max)

            {

                connectorItem.Data[215] = "density";

            }



            double Out_Den1 = Val_Fun;

            // Example: f = 0.2 with denLiqM 800 and denVapM 10 gives 10·0.2 + 800·0.8 = 642, since
            // the 0.0624 scaling cancels.
            return (denVap * Out_Den1 + denLiq * (1 - Out_Den1)) / 0.0624;

        }
        /// <summary>
        /// Only the exact, case-sensitive phases LIQUID and 2PH are evaluated; other phases give
        /// 0.0.
        /// </summary>
        public static double Reynold(string phase, double dia, double vel, double dns, double vis)
        {
            if (phase != "LIQUID" && phase != "2PH") return 0.0;

            // vis is divided by 1000 before use. Example: vel 2, dns 1000, dia 0.1 and vis 1 give
            // 2·1000·0.1/0.001 = 200000.
            return vel * dns * dia / (vis / 1000.0);
        }
        /// <summary>
        /// Friction factor for LIQUID or 2PH, matched case-insensitively here, unlike Reynold. It
        /// uses 64/Re up to Re 4000; above that it uses an explicit start refined by Colebrook
        /// iteration. A blank phase, any NaN, a non-positive diameter or Reynolds number, and any
        /// other phase give 0.0.
        /// </summary>
        public static double Lffactor(
      string phase,
      double roughness,
      double dia,
      double reynold)
        {
            // 간단한 유효성 검사
            if (string.IsNullOrWhiteSpace(phase))
                return 0.0;
            if (double.IsNaN(roughness) || double.IsNaN(dia) || double.IsNaN(reynold))
                return 0.0;
            if (dia <= 0 || reynold <= 0)
                return 0.0;

            // The laminar branch below gives 0.032 for Re 2000, and still 64/Re = 0.016 at Re
            // 4000.
            if (!phase.Equals("LIQUID", StringComparison.OrdinalIgnoreCase) &&
                !phase.Equals("2PH", StringComparison.OrdinalIgnoreCase))
                return 0.0;

            // 층류 (Re <= 4000) → f = 64/Re
            if (reynold <= 4000.0)
                return 64.0 / reynold;

            // The outer try turns any exception from the turbulent branch into 0.0.
            try
            {
                // 난류 → Colebrook 근사식
                double e_d = roughness / (3.7 * dia) / 1000.0;
                double term = 5.02 / reynold;
                double ffactorNew;
                try
                {
                    // The start nests three Log10 calls around e_d. Math.Log10 returns NaN instead
                    // of throwing on a negative argument, so the NaN check, not the catch, is what
                    // usually substitutes 0.02.
                    ffactorNew = Math.Pow(
                        1 / (-2 * Math.Log10(e_d - term *
                            Math.Log10(e_d - term *
                            Math.Log10(e_d + 14.0 / reynold)))), 2);

                    // NaN검사
                    if (double.IsNaN(ffactorNew) || ffactorNew <= 0)
                        ffactorNew = 0.02;
                }
                catch
                {
                    ffactorNew = 0.02;
                }

                // 반복계산 (최대 500회 수렴 시도)
                double ffactorOld = ffactorNew;
                double diff = 1.0;
                // Each pass applies 1/√f = −2·log10(ε/(3.7D) + 2.51/(Re·√f)) with roughness
                // divided by 1000. At least six passes run before a change below 1e-10 can stop
                // the loop.
                for (int i = 0; i < 500; i++)
                {
                    ffactorOld = ffactorNew;
                    double denom = (roughness / 1000.0) / (3.7 * dia) + 2.51 / (reynold * Math.Sqrt(ffactorOld));

                    // When the Log10 argument is not positive, the break returns the estimate from
                    // the previous pass.
                    if (denom <= 0)
                        break;  // 수렴 중단

                    ffactorNew = Math.Pow(1 / (-2 * Math.Log10(denom)), 2);
                    diff = Math.Abs(ffactorNew - ffactorOld);

                    if (i >= 5 && diff < 1E-10)
                        break;
                }

                // Example: Re = 1e5 with roughness 0 settles near 0.018.
                return ffactorNew;
            }
            catch
            {
                return 0.0;
            }
        }
        /// <summary>
        /// Same formula as Reynold, but it accepts the exact phases VAPOR or 2PH.
        /// </summary>
        public static double Vreynold(string phase, double dia, double vel, double dns, double vis)
        {
            if (phase != "VAPOR" && phase != "2PH") return 0.0;

            return vel * dns * dia / (vis / 1000.0);
        }

        /// <summary>
        /// Vapour counterpart of Lffactor, with a laminar limit of 2300 and a fixed start of 0.02.
        /// It returns the estimate whose change between passes was smallest, which need not be the
        /// last one.
        /// </summary>
        public static double Vffactor(
        string phase,
        double roughness,
        double dia,
        double reynold)
        {
            // 기본 유효성 검사
            if (string.IsNullOrWhiteSpace(phase)) return 0.0;
            if (double.IsNaN(roughness) || double.IsNaN(dia) || double.IsNaN(reynold)) return 0.0;
            if (dia <= 0 || reynold <= 0) return 0.0;

            if (!phase.Equals("VAPOR", StringComparison.OrdinalIgnoreCase) &&
                !phase.Equals("2PH", StringComparison.OrdinalIgnoreCase))
                return 0.0;

            // 층류 → f = 64/Re
            if (reynold <= 2300)
                return 64.0 / reynold;

            try
            {
                // Colebrook–White 초기값
                double ff_old = 0.02;
                double ffactorNew = ff_old;

                // 반복계산 파라미터
                double diff = 1.0;
                int iter = 0;
                int maxIter = 500;
                int convergeStart = 10;
                // best_ff tracks the estimate with the smallest change; at a change of exactly
                // zero, a later pass replaces an earlier one.
                double best_ff = ff_old, bestDiff = double.MaxValue;
                int bestIter = 0;

                while (iter < maxIter)
                {
                    double old_ff = ff_old;

                    // Colebrook–White 식
                    double denom = (roughness / 1000.0) / (3.7 * dia) + 2.51 / (reynold * Math.Sqrt(old_ff));
                    // Unlike Lffactor, a non-positive Log10 argument returns 0.0 instead of
                    // keeping the previous estimate.
                    if (denom <= 0) return 0.0; // 수렴 불가 시 중단

                    ffactorNew = Math.Pow(1 / (-2 * Math.Log10(denom)), 2);
                    diff = Math.Abs(ffactorNew - old_ff);
                    // 차이가 가장 작은 값을 보관
                    if (diff < bestDiff || (diff == 0 && iter > bestIter))
                    {
                        best_ff = ffactorNew;
                        bestDiff = diff;
                        bestIter = iter;
                    }

                    ff_old = ffactorNew;
                    // At least ten passes run; after that a change below 1e-10 stops the loop, and
                    // otherwise it ends after 500 passes.
                    iter++;

                    // 수렴 조건
                    if (iter >= convergeStart && diff < 1E-10)
                        break;
                }

                // If the changes stop shrinking, this is the pass with the smallest change rather
                // than the final one.
                return best_ff;
            }
            catch (Exception)
            {
                return 0.0; // 오류 시 0 반환
            }
        }
        /// <summary>
        /// Solves for the outlet pressure with Newton steps on the residual pout² − pin1² +
        /// 2·pin1·(f·L/D + 2·ln(pin1/pout))·ρ·v²/2. It starts from pout = pin1 and returns the
        /// result in the gauge unit of pin. Only the exact phases VAPOR and 2PH are evaluated.
        /// </summary>
        public static double Voutpres(string phase, double pin, double dns, double vel, double elength, double dia, double ffactor)
        {
            if (phase != "VAPOR" && phase != "2PH") return 0.0;

            var pin1 = (0.9806 * (pin + 1.033)) * 100000; // kgf/cm2.G -> Pa.A
            // At pout = pin1 the residual is pin1·f·L/D·ρ·v², so the first step lowers pout
            // whenever tmp is positive.
            var pout = pin1;
            var oldout = 0.0;
            var temp_j = 1;


            double tmp;
            do
            {
                // oldout stays 0 on the first pass, so the stopping test cannot end the loop
                // before a second step.
                if (temp_j >= 2)
                    oldout = pout;

                temp_j++;


                // Derivative of the residual with respect to pout; if it reaches 0, or choking
                // makes the residual unsolvable, the loop can yield NaN or stop unconverged
                // after 500 passes.
                tmp = 2 * pout - (2 * pin1 * dns * vel * vel / pout);

                pout -= (pout * pout - pin1 * pin1 +
                        2.0 * pin1 *
                        (ffactor * elength / dia + 2 * Math.Log(pin1 / pout)) *
                        dns * vel * vel / 2.0) / tmp;

            } while (Math.Abs(pout - oldout) / pout >= 0.0000000001 && temp_j <= 500);

            // Converts absolute Pa back to gauge kgf/cm2. Example: ffactor 0 leaves the residual
            // at zero, so pout stays at pin1 and the method returns pin unchanged.
            return pout / 100000.0 / 0.9806 - 1.033;
        }
        /// <summary>
        /// Cfactor 계산 함수 (Excel VBA SH182 고마찰 계산 로직 정밀 복원)
        /// </summary>
        public static double Cfactor(
        string phase,
        double dns,               // 액체 밀도 (F462)
        double vel,               // 액체 속도 (F462*C462/B462)
        double vdns,              // 기체 밀도 (F463)
        double vvel,              // 기체 속도 (F463*C463/B463)
        double vis,               // 액체 점도 (F462)
        double vvis,              // 기체 점도 (F463)
        double roughness,         // 배관 조도 (F464)
        double dia)              // 배관 내경 (F463)
        {
            // Only 2PH, matched case-insensitively, is evaluated; other phases give 0.0.
            if (!string.Equals(phase, "2PH", StringComparison.OrdinalIgnoreCase))
                return 0.0;

            // 질량 유속 계산 (SH182 N178)
            double geo = dns * vel + vdns * vvel;

            // 중간 계산값들 (C183~C197)
            double c185 = vdns * vvel / geo;                               // 기체 질량분율
            // c187 floors c186 at 0.00316, where log10 is about −2.5, so the (2.5 + c189)² term of
            // c190 is near 0 and c190 ≈ 2 + 32/(1 + 0.005664·c188^0.8).
            double c186 = vdns / dns * Math.Pow(vis / vvis, 0.2);          // 상대 밀도비
            double c187 = c186 < 0.00316 ? 0.00316 : c186;                 // 최소값 보정
            // c188 equals geo from 300 up and rises again below 300. For example, geo 100 gives
            // 300 + 200²/40 = 1300.
            double c188 = geo >= 300 ? geo : 300 + Math.Pow(Math.Abs(300 - geo), 2.0) / 40.0;
            double c189 = Math.Log10(c187);
            double c190 = 2 + 32 * Math.Pow(1 - 0.16 * Math.Pow(2.5 + c189, 2.0), 3.0) /
                          (1 + 0.005664 * Math.Pow(c188, 0.8));           // Case 1
            // c195 = √r + 1/√r is at least 2, reaching 2 when the two densities are equal.
            double c195 = Math.Sqrt((vdns / dns)) + Math.Sqrt(dns / vdns); // Case 2
            double c196 = Math.Pow(dns / vdns, 0.125) /
                          Math.Sqrt(c185 + (1 - c185) * (vdns / dns));    // Case 3

            // 최대값 선정 (VBA의 Max 조건식 로직 구현)
            double cc199;
            // Example: c190 = 5 and c195 = 3 pick 5 at the first test. c190 = 2, c195 = 4 and c196
            // = 6 fail the first two tests and match the third, which picks 4. Only when no listed
            // ordering holds, as with ties, is the largest taken.
            if (c190 > c195) cc199 = c190;
            else if (c195 > c190 && c190 > c196) cc199 = c190;
            else if (c196 > c195 && c195 > c190) cc199 = c195;
            else if (c195 > c196 && c196 > c190) cc199 = c196;
            else cc199 = Math.Max(c190, Math.Max(c195, c196));

            // 조도항 반영 (SH182 C198, C199)
            double c198 = 1 + Math.Pow(10, (-200 * roughness / dia / 1000));

            // 최종 결과 (원본 VBA: E461 = cc199 * c198 / 2)
            return cc199 * c198 / 2.0;
        }
        /// <summary>
        /// Only 2PH, matched case-insensitively, is evaluated. The result is 10^x, where x combines
        /// the log of the density-viscosity group, the log of the combined mass flux and the log of
        /// vvel/vel; it is rounded to 12 decimals.
        /// </summary>
        public static double Sratio(string phase, double dns, double vel, double vdns, double vvel, double vis, double vvis, double angle)
        {
            if (!string.Equals(phase, "2PH", StringComparison.OrdinalIgnoreCase)) return 0.0;

            var lden = dns * vel + vdns * vvel;
            var alog = Math.Log10((vdns / dns) * Math.Pow(vis / vvis, 0.2));

            // The angle in degrees selects one of two fits: 0 to 90 inclusive uses the first, and
            // any other angle, including negative ones, uses the second. Angle 0 gives 1.667 in
            // both.
            var t_angle = (angle >= 0 && angle <= 90)
                ? 1.667 - 0.00206 * angle + 0.247 * Math.Sin(2 * angle * Math.PI / 180.0)
                : 1.667 + 0.00652 * angle + 0.772 * Math.Sin(2 * angle * Math.PI / 180.0);

            var a1 = Math.Log10(lden);
            var blog = Math.Log10(vvel / vel);
            var x = -1 * t_angle * alog / (a1 + 0.7563) * (1 + 0.1292 * alog * (1 - 0.3792 * blog) * (alog + 4.007) * (1 + 0.1377 * a1));

            return Math.Round(Math.Pow(10.0, x), 12);
        }
        /// <summary>
        /// Only the exact phase 2PH is evaluated. density is the combined mass flux and c20 the
        /// vdns·vvel share of it. The result is proportional to wout/3600 per pipe area relative to
        /// that flux minus c20, so it is zero when the two match.
        /// </summary>
        public static double Dp_acc(string phase, double ldns, double lvel, double vdns, double vvel, double dia, double tdpf, double tdpg, double pin, double wout)
        {
            if (phase != "2PH") return 0.0;

            var density = ldns * lvel + vdns * vvel;
            var c20 = vdns * vvel / density;

            return Math.Pow(density, 2) / ldns * (ldns / vdns - 1) * (wout / 3600.0 / (Math.PI * Math.Pow(dia, 2) / 4.0) / density - c20) / 98060.0;
        }
        /// <summary>
        /// Only the exact phase 2PH is evaluated. The result is ldp + vdp + cfactor·√(ldp·vdp),
        /// because the 98060 scaling cancels. Example: 0.04, 0.01 and cfactor 20 give 0.04 + 0.01 +
        /// 20·0.02 = 0.45.
        /// </summary>
        public static double Mphdp(string phase, double ldp, double vdp, double cfactor)
        {
            if (phase != "2PH") return 0.0;

            var b4 = 0.9806 * ldp * 100000.0;
            var b5 = 0.9806 * vdp * 100000.0;

            return (b4 + b5 + cfactor * Math.Sqrt(b4 * b5)) / 98060.0;
        }
        /// <summary>
        /// Log-scales X1 in [0.1, 10000] and Y1 in [100, 100000] onto the unit square, then picks a
        /// vertical band of TMP1. Each band has its own ordered list of limit polynomials from NA
        /// to NG, and the first limit at or above TMP2 names the regime.
        /// </summary>
        public static string Baker(double X1, double Y1)
        {
            // 범위 검증
            if (X1 < 0.1 || X1 > 10000.0 || Y1 < 100.0 || Y1 > 100000.0)
                return "Out of Range";

            // 로그 변환 비율
            double TMP1 = (Math.Log10(X1) - Math.Log10(0.1)) /
                          (Math.Log10(10000.0) - Math.Log10(0.1));

            // Example: X1 = 10 gives TMP1 = (1 − (−1))/(4 − (−1)) = 0.4, and Y1 = 1000 gives TMP2
            // = (3 − 2)/(5 − 2) ≈ 0.333.
            double TMP2 = (Math.Log10(Y1) - Math.Log10(100.0)) /
                          (Math.Log10(100000.0) - Math.Log10(100.0));

            // 다항 곡선 계산
            double NA = 0.19015 * Math.Pow(TMP1, 3) - 0.38395 * TMP1 * TMP1 - 0.91636 * TMP1 + 0.94269;
            double NB = 0.41754 * Math.Pow(TMP1, 3) - 0.99032 * TMP1 * TMP1 + 0.04973 * TMP1 + 0.61096;
            double NC = -3.59472 * Math.Pow(TMP1, 3) + 5.82745 * TMP1 * TMP1 - 3.13262 * TMP1 + 1.37817;
            double ND = 7.9972 * Math.Pow(TMP1, 3) - 7.0625 * TMP1 * TMP1 + 1.35609 * TMP1 + 0.65341;
            double NE = -0.36 * TMP1 + 0.535;
            double NF = -133.333 * TMP1 * TMP1 + 173 * TMP1 - 55.10667;
            double NG = -9.18737 * Math.Pow(TMP1, 3) + 23.70631 * TMP1 * TMP1 - 21.75870 * TMP1 + 7.33735;


            if (TMP1 <= 0.294142932210028)
            {
                if (TMP2 <= NB) return "Stratified";
                if (TMP2 <= NA) return "Wave";
                if (TMP2 <= NC) return "Annular";
                return "Dispersed";
            }
            else if (TMP1 <= 0.448315796039707)
            {
                // For the example point, TMP1 = 0.4 falls in this band, where NB ≈ 0.499, so TMP2
                // ≈ 0.333 is Stratified.
                if (TMP2 <= NB) return "Stratified";
                if (TMP2 <= NA) return "Wave";
                if (TMP2 <= ND) return "Slug";
                if (TMP2 <= NC) return "Annular";
                return "Dispersed";
            }
            else if (TMP1 <= 0.571278202693418)
            {
                // From this band on, NB is no longer tested and NA becomes the Stratified limit.
                if (TMP2 <= NA) return "Stratified";
                if (TMP2 <= ND) return "Slug";
                if (TMP2 <= NC) return "Annular";
                return "Dispersed";
            }
            else if (TMP1 <= 0.609274283833812)
            {
                if (TMP2 <= NA) return "Stratified";
                if (TMP2 <= NE) return "Plug";
                if (TMP2 <= ND) return "Slug";
                if (TMP2 <= NC) return "Annular";
                return "Dispersed";
            }
            else if (TMP1 <= 0.637634634557965)
            {
                if (TMP2 <= NA) return "Stratified";
                if (TMP2 <= NE) return "Plug";
                if (TMP2 <= ND) return "Slug";
                if (TMP2 <= NG) return "Annular";
                if (TMP2 <= NF) return "Bubble or Froth";
                return "Dispersed";
            }
            else if (TMP1 <= 0.943008707285949)
            {
                if (TMP2 <= NA) return "Stratified";
                if (TMP2 <= NE) return "Plug";
                if (TMP2 <= NG) return "Slug";
                return "Bubble or Froth";
            }
            else
            {
                // Beyond TMP1 ≈ 0.943, only NG separates Plug from Bubble or Froth.
                if (TMP2 <= NG) return "Plug";
                return "Bubble or Froth";
            }
        }
        /// <summary>
        /// Uses half the included angle theta in degrees and r = dia2/dia1: a sine law up to 45
        /// degrees and a square root of the sine above, both times (1 − r²)/r⁴.
        /// </summary>
        public static double ReducerK(double dia1, double dia2, double theta)
        {
            var theta1 = theta * Math.PI / 180.0 / 2.0;
            var ratio = dia2 / dia1;

            // Example: theta 30 and r 0.5 give 0.8·sin 15°·0.75/0.0625 ≈ 2.485.
            return theta <= 45
                ? 0.8 * Math.Sin(theta1) * (1.0 - Math.Pow(ratio, 2)) / Math.Pow(ratio, 4)
                : 0.5 * Math.Sqrt(Math.Sin(theta1)) * (1.0 - Math.Pow(ratio, 2)) / Math.Pow(ratio, 4);
        }
        /// <summary>
        /// Uses r = dia1/dia2 and (1 − r²)². Above 45 degrees the angle drops out of the result.
        /// </summary>
        public static double EnlargerK(double dia1, double dia2, double theta)
        {
            var theta1 = theta * Math.PI / 180.0 / 2.0;
            var ratio = dia1 / dia2;

            // Example: r 0.5 at any angle above 45 degrees gives 0.75² = 0.5625.
            return theta <= 45
                ? 2.6 * Math.Sin(theta1) * Math.Pow(1.0 - Math.Pow(ratio, 2), 2)
                : Math.Pow(1.0 - Math.Pow(ratio, 2), 2);
        }
        /// <summary>
        /// NaN and infinities become an empty string. Magnitudes below 1e-15, including −0.0,
        /// become 0 so they print as "0". The invariant culture makes the decimal separator a
        /// period.
        /// </summary>
        public static string ToCleanDoubleString15(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "";

            if (Math.Abs(value) < 1e-15)
                value = 0;

            // Rounding to 15 decimals before G15 removes trailing float noise. For example, 0.1 +
            // 0.2 prints as "0.3".
            value = Math.Round(value, 15, MidpointRounding.AwayFromZero);
            return value.ToString("G15", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Same steps as ToCleanDoubleString15, using 14 digits and a 1e-14 threshold.
        /// </summary>
        public static string ToCleanDoubleString14(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "";

            if (Math.Abs(value) < 1e-14)
                value = 0;

            value = Math.Round(value, 14, MidpointRounding.AwayFromZero);
            return value.ToString("G14", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Relative change, with the absolute change used when both magnitudes are at or below 1.
        /// Example: 1000 against 990 gives 10/1000 = 0.01, and 0.5 against 0.4 gives 0.1/1 = 0.1.
        /// Non-finite input gives positive infinity, so a threshold test treats it as not
        /// converged.
        /// </summary>
        public static double GetNormalizedDifference(double currentValue, double previousValue)
        {
            if (!double.IsFinite(currentValue) || !double.IsFinite(previousValue))
                return double.PositiveInfinity;

            double denominator = Math.Max(1.0, Math.Max(Math.Abs(currentValue), Math.Abs(previousValue)));
            return Math.Abs(currentValue - previousValue) / denominator;
        }

        /// <summary>
        /// Groups an iteration count with a previous value, a new value and their difference; the
        /// struct has no behaviour of its own.
        /// </summary>
        public struct IterationResult
        {
            public int Iter;
            public double PreviousF;
            public double NewF;
            public double Diff;
        }
    }
}
