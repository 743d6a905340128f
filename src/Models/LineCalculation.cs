/*
 * Works out the hydraulic results of one connector item: it reads inputs from numbered slots of
 * the item's Data list and writes each result back as a string, so later steps find earlier
 * results by slot number. The work runs in this order: margined rates and phase; fitting K values;
 * flows, velocities and densities; Reynolds numbers and friction factors; two-phase groups; and
 * two-K fitting terms, summed into one K and turned into an equivalent length. Total length,
 * pressure drops, outlet pressures and summary slots follow. The phase in slot 110, set first,
 * decides which branches fill and which are left as an empty string or "-". Most steps read slots
 * written above them, so moving a line can make it read a stale or blank value.
 */
using System;
using static OBLELIX.Utils.CalculationHelper;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// Entry point for one item. Every calculation below writes into connectorItem.Data in
        /// place and the method returns nothing, so callers read the results from the same list
        /// afterwards.
        /// </summary>
        public void prliCalculations2(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem, "prliCalculations2");

            // Holds the elbow equivalent length that is added to the fitting length in slot 121.
            // It is 364 only when slot 315 enables it, and 0 otherwise.
            double totalElbowEquivalentLength;

            #region 11~25
            {
                // Slot 363 is the straight length used downstream. When 316 is "false" in any
                // letter case it is 118 as a number; otherwise it is 362, with the "<empty>"
                // marker passed through unchanged. Slots 121, 262 and 263 are blanked when 363
                // reads as zero.
                connectorItem.Data[363] = string.Equals(connectorItem.Data[316], "false", StringComparison.OrdinalIgnoreCase)
                ? ToDouble(connectorItem.Data[118]).ToString()
                : (connectorItem.Data[362] == "<empty>" ? "<empty>" : ToDouble(connectorItem.Data[362]).ToString());

                // Must run first: it writes the margined rates 130 and 146 and the phase in 110,
                // which nearly every branch below tests.
                prliRatesAndPhase(connectorItem);
                // Copies 256, 257, 259 and 260 into 302, 303, 307 and 308 as numbers. These are
                // the sizes passed to ReducerK and EnlargerK and used in the ratio terms below.
                connectorItem.Data[302] = ToDouble(connectorItem.Data[256]).ToString();
                connectorItem.Data[303] = ToDouble(connectorItem.Data[257]).ToString();
                connectorItem.Data[307] = ToDouble(connectorItem.Data[259]).ToString();
                connectorItem.Data[308] = ToDouble(connectorItem.Data[260]).ToString();
                // Slot 220 is 122 divided by 0.0254, the metres-per-inch factor, so a 122 of 0.1
                // gives about 3.937. It is left blank when 122 is zero, and it must be set before
                // the slots from 304 through 313 read it.
                connectorItem.Data[220] = ToDouble(connectorItem.Data[122]) == 0 ? "" : (ToDouble(connectorItem.Data[122]) / 0.0254).ToString();
                // 304 is ReducerK of the sizes 220, 302 and 303, multiplied by 258 as a count.
                // When 258 is zero the slot is blank rather than zero.
                connectorItem.Data[304] = ToDouble(connectorItem.Data[258]) != 0
                    ? (ReducerK(ToDouble(connectorItem.Data[220]), ToDouble(connectorItem.Data[302]), ToDouble(connectorItem.Data[303])) * ToDouble(connectorItem.Data[258])).ToString()
                    : "";

                // 305 adds a second reducer term from the size ratio r = 302 / 220: (1 − r⁴) / r⁴
                // times 258. For r = 0.5, r⁴ = 0.0625, so the term is 0.9375 / 0.0625 = 15 per
                // unit of 258.
                connectorItem.Data[305] = ToDouble(connectorItem.Data[258]) != 0
                    ? ((1 - Math.Pow(ToDouble(connectorItem.Data[302]) / ToDouble(connectorItem.Data[220]), 4)) / Math.Pow(ToDouble(connectorItem.Data[302]) / ToDouble(connectorItem.Data[220]), 4) * ToDouble(connectorItem.Data[258])).ToString()
                    : "";

                // 309 mirrors 304 for the enlarger: EnlargerK of 220, 307 and 308, scaled by 261
                // and blank when 261 is zero.
                connectorItem.Data[309] = ToDouble(connectorItem.Data[261]) != 0
                    ? (EnlargerK(ToDouble(connectorItem.Data[220]), ToDouble(connectorItem.Data[307]), ToDouble(connectorItem.Data[308])) * ToDouble(connectorItem.Data[261])).ToString()
                    : "";
                
                // 310 is −(1 − (220 / 307)⁴) times 261, which is negative when 0 < 220 < 307 and
                // 261 is positive. For 220 / 307 = 0.5 it is −0.9375 per unit of 261.
                connectorItem.Data[310] = ToDouble(connectorItem.Data[261]) != 0
                    ? (-(1 - Math.Pow(ToDouble(connectorItem.Data[220]) / ToDouble(connectorItem.Data[307]), 4)) * ToDouble(connectorItem.Data[261])).ToString()
                    : "";

                // Flow Rate
                connectorItem.Data[131] = IsPhase(connectorItem.Data[110], "LIQUID") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[130]) / ToDouble(connectorItem.Data[127])).ToString()
                    : "";
                // 131 above is the margined rate 130 divided by 127; 132 later divides it by 3600
                // and by the area π·122²/4. 137 is 120 × 127 / 10000 for LIQUID only, so 120 = 10
                // with 127 = 1000 gives 1. 2PH uses its own form in 178.
                connectorItem.Data[137] = ToStringCustom(connectorItem.Data[110]) == "LIQUID"
                    ? (ToDouble(connectorItem.Data[120]) * ToDouble(connectorItem.Data[127]) / 1000 / 10).ToString()
                    : "";
                // 148 takes 142 directly when it is nonzero. Otherwise it evaluates the ideal-gas
                // form: 113 plus 1.033 as an absolute pressure, scaled by 0.980665 × 100000 into
                // pascals, times 143, then divided by 144, by 112 plus 273.15 as kelvin, and by
                // the gas constant 8314.4626. The slot is blank for LIQUID and for an empty phase.
                connectorItem.Data[148] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[142]) != 0
                        ? ToDouble(connectorItem.Data[142]).ToString()
                        : (0.980665 * (ToDouble(connectorItem.Data[113]) + 1.033) * 100000 * ToDouble(connectorItem.Data[143]) / ToDouble(connectorItem.Data[144]) / (ToDouble(connectorItem.Data[112]) + 273.15) / 8314.4626).ToString())
                    : "";
                // For 2PH only, 161 copies the margined rate 146 as text; Dp_acc reads it later.
                connectorItem.Data[161] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? connectorItem.Data[146].ToString() : "";
                
                // 306 and 311 total the reducer pair (304 + 305) and the enlarger pair (309 +
                // 310). Both feed the overall K sum in 312.
                connectorItem.Data[306] = (ToDouble(connectorItem.Data[304]) + ToDouble(connectorItem.Data[305])).ToString();
                connectorItem.Data[311] = (ToDouble(connectorItem.Data[309]) + ToDouble(connectorItem.Data[310])).ToString();

                // Velocity
                connectorItem.Data[132] = IsPhase(connectorItem.Data[110], "LIQUID") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[131]) / 3600 / (Math.PI * Math.Pow(ToDouble(connectorItem.Data[122]), 2) / 4)).ToString()
                    : "";
                // 147 divides 146 by the density 148 and by 3600. 149 later divides it by the pipe
                // area π·122²/4 to give the vapour-side velocity used throughout the two-phase
                // correlations.
                connectorItem.Data[147] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[146]) / ToDouble(connectorItem.Data[148]) / 3600).ToString()
                    : "";
                // 157 is the vapour counterpart of 137, 120 × 148 / 10000, and is filled for VAPOR
                // only. 155 subtracts it from the inlet pressure.
                connectorItem.Data[157] = ToStringCustom(connectorItem.Data[110]) == "VAPOR"
                    ? (ToDouble(connectorItem.Data[120]) * ToDouble(connectorItem.Data[148]) / 1000 / 10).ToString()
                    : "";
                // 172 is total mass over total volume: (130 + 146) / (130/127 + 146/148). With 130
                // = 1000, 127 = 1000, 146 = 10 and 148 = 10 the two volumes are 1 and 1, giving
                // 1010 / 2 = 505.
                connectorItem.Data[172] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? ((ToDouble(connectorItem.Data[130]) + ToDouble(connectorItem.Data[146])) / (ToDouble(connectorItem.Data[130]) / ToDouble(connectorItem.Data[127]) + ToDouble(connectorItem.Data[146]) / ToDouble(connectorItem.Data[148]))).ToString()
                    : "";
                // 173 weights 128 and 145 by volume fractions built from the same two volumes as
                // 172. With equal volumes it is the plain average of 128 and 145.
                connectorItem.Data[173] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? ((ToDouble(connectorItem.Data[128]) * (ToDouble(connectorItem.Data[130]) / ToDouble(connectorItem.Data[127])) / (ToDouble(connectorItem.Data[130]) / ToDouble(connectorItem.Data[127]) + ToDouble(connectorItem.Data[146]) / ToDouble(connectorItem.Data[148]))) + (ToDouble(connectorItem.Data[145]) * (ToDouble(connectorItem.Data[146]) / ToDouble(connectorItem.Data[148])) / (ToDouble(connectorItem.Data[130]) / ToDouble(connectorItem.Data[127]) + ToDouble(connectorItem.Data[146]) / ToDouble(connectorItem.Data[148])))).ToString()
                    : "";

                // 180 and 181 are computed only for 2PH under the Dukler method in 159. Both
                // helpers, Inp_Density and N_re_tp, receive the same seven inputs plus the item
                // itself.
                connectorItem.Data[180] = ToStringCustom(connectorItem.Data[110]) == "2PH" && ToStringCustom(connectorItem.Data[159]) == "Dukler"
                    ? (Inp_Density(ToDouble(connectorItem.Data[130]), ToDouble(connectorItem.Data[146]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[128]), ToDouble(connectorItem.Data[145]), ToDouble(connectorItem.Data[122]), connectorItem)).ToString()
                    : "";
                connectorItem.Data[181] = ToStringCustom(connectorItem.Data[110]) == "2PH" && ToStringCustom(connectorItem.Data[159]) == "Dukler"
                    ? (N_re_tp(ToDouble(connectorItem.Data[130]), ToDouble(connectorItem.Data[146]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[128]), ToDouble(connectorItem.Data[145]), ToDouble(connectorItem.Data[122]), connectorItem)).ToString()
                    : "";
                
                // Reynold
                connectorItem.Data[133] = connectorItem.Data[20] != "<empty>"
                    ? Reynold(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[132]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[128])).ToString()
                    : "-";
                // 133 above is Reynold of the phase, 122, 132, 127 and 128, and becomes "-" when
                // slot 20 holds "<empty>". 149 is 147 over the area π·122²/4: a 147 of 0.01 in a
                // 122 of 0.1 (area about 0.007854) gives about 1.27.
                connectorItem.Data[149] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[147]) / (Math.PI * Math.Pow(ToDouble(connectorItem.Data[122]), 2) / 4)).ToString()
                    : "";
                // 174 is the mixture counterpart of 149: the total rate 130 + 146, divided by the
                // mixture density 172, by 3600 and by the area. 172 must therefore be set first.
                connectorItem.Data[174] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? ((ToDouble(connectorItem.Data[130]) + ToDouble(connectorItem.Data[146])) / ToDouble(connectorItem.Data[172]) / 3600 / (Math.PI * Math.Pow(ToDouble(connectorItem.Data[122]), 2) / 4)).ToString()
                    : "";
                // 178 and 184 are the 2PH static terms in the 137 pattern, using 172 and 180
                // respectively. 186 uses 178 for the Homogeneous method and 184 for Dukler.
                connectorItem.Data[178] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToDouble(connectorItem.Data[120]) * ToDouble(connectorItem.Data[172]) / 1000 / 10).ToString()
                    : "";
                connectorItem.Data[184] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToDouble(connectorItem.Data[120]) * ToDouble(connectorItem.Data[180]) / 1000 / 10).ToString()
                    : "";

                // Fr 계산
                connectorItem.Data[182] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (Lffactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[181]))).ToString()
                    : "";
                // 182 above, for 2PH, is Lffactor of 123, 122 and the Dukler Reynolds number 181.
                // 134 is the same function applied to 133 for the item's phase, with the same slot
                // 20 gate as 133, so the two become "-" together.
                connectorItem.Data[134] = connectorItem.Data[20] != "<empty>"
                    ? (Lffactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[133]))).ToString()
                    : "-";
                // 150 and 151 are gated on slot 35 not being "<empty>", the counterpart of the
                // slot 20 gate, and fall back to "-".
                connectorItem.Data[150] = connectorItem.Data[35] != "<empty>"
                    ? (Vreynold(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[145]))).ToString()
                    : "-";
                // 163, 165 and 166 are filled whenever the unmargined rate 140 is not an empty
                // string, whatever the phase, since the check is on 140 and not on 110.
                connectorItem.Data[163] = connectorItem.Data[140] != ""
                    ? Cfactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[132]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[128]), ToDouble(connectorItem.Data[145]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122])).ToString()
                    : "";
                // MachNo takes slot 113 where Cfactor takes 128, 145, 123 and 122. Its result,
                // 165, is passed to Mdp_tot for the HTFS method.
                connectorItem.Data[165] = connectorItem.Data[140] != ""
                    ? MachNo(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[132]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[113])).ToString()
                    : "";
                // 166 is the ratio used by 167 = 1 / (1 + 166 × 132 / 149). With 166 = 1, 132 = 2
                // and 149 = 6 that gives 1 / (1 + 1/3) = 0.75.
                connectorItem.Data[166] = connectorItem.Data[140] != ""
                    ? Sratio(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[132]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[128]), ToDouble(connectorItem.Data[145]), ToDouble(connectorItem.Data[162])).ToString()
                    : "";
                // 151 calls Vreynold again with the same arguments as 150 instead of reading slot
                // 150, so it does not rely on 150 holding a number. Voutpres in 156 repeats the
                // same nesting.
                connectorItem.Data[151] = connectorItem.Data[35] != "<empty>"
                    ? (Vffactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122]), Vreynold(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[145])))).ToString()
                    : "-";
                
                // alpha 2Ph계산
                connectorItem.Data[167] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (1 / (1 + ToDouble(connectorItem.Data[166]) * ToDouble(connectorItem.Data[132]) / ToDouble(connectorItem.Data[149]))).ToString()
                    : "";

                // HTFS 계산
                connectorItem.Data[188] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToDouble(connectorItem.Data[133]) >= 1800
                        ? (ToDouble(connectorItem.Data[132]) * Math.Pow(ToDouble(connectorItem.Data[128]) * 0.001 / (Math.Pow(ToDouble(connectorItem.Data[122]), 5) * Math.Pow(9.806, 4) * ToDouble(connectorItem.Data[127])), 1.0 / 7) * Math.Pow(ToDouble(connectorItem.Data[148]) / (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148])), 4.0 / 7)).ToString()
                        : (ToDouble(connectorItem.Data[149]) * ToDouble(connectorItem.Data[128]) * 0.001 / (Math.Pow(ToDouble(connectorItem.Data[122]), 2) * 9.806 * (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148])))).ToString())
                    : "";
                // 188 above switches form at 133 = 1800. At or above it, it uses a power law on
                // 132 with exponents 1/7 and 4/7; below it, a ratio led by 149. 0.001 scales 128,
                // and 9.806 serves as g throughout. 189 is 149 × √(148 / (g · 122 · (127 − 148))),
                // which needs 127 greater than 148 to stay real.
                connectorItem.Data[189] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[149]) * Math.Sqrt(ToDouble(connectorItem.Data[148]) / (9.806 * ToDouble(connectorItem.Data[122]) * (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148]))))).ToString() : "";
                // 204 copies 189 as a number so DuklerH can read it from its own slot.
                connectorItem.Data[204] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[189])).ToString() : "";
                // 206 scales 189 by √133: with 189 = 0.5 and 133 = 10000 it is 50.
                connectorItem.Data[206] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[189]) * Math.Sqrt(ToDouble(connectorItem.Data[133]))).ToString() : "";
                
                // Homogeneous 계산
                connectorItem.Data[190] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (Simpson(ToDouble(connectorItem.Data[188]), ToDouble(connectorItem.Data[189]), ToDouble(connectorItem.Data[133]))).ToString() : "";
                // 190 above is Simpson of 188, 189 and 133, so all three must be set first. 191 is
                // (149 + 132)² / (g · 122): a summed velocity of 8 with 122 = 0.1 gives 64 /
                // 0.9806 ≈ 65.3.
                connectorItem.Data[191] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (Math.Pow(ToDouble(connectorItem.Data[149]) + ToDouble(connectorItem.Data[132]), 2) / (9.806 * ToDouble(connectorItem.Data[122]))).ToString() : "";
                // 192 is the share of 149 in the summed velocity, so 149 = 6 with 132 = 2 gives
                // 0.75. 198 below repeats the same expression for DuklerV.
                connectorItem.Data[192] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[149]) / (ToDouble(connectorItem.Data[149]) + ToDouble(connectorItem.Data[132]))).ToString() : "";
                // 195 and 201 share the denominator (g · (127 − 148) · 129 × 0.001)^0.25. They
                // differ only in taking √127 or √148 as the density factor.
                connectorItem.Data[195] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[149]) * Math.Sqrt(ToDouble(connectorItem.Data[127])) / Math.Pow(9.806 * (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148])) * (ToDouble(connectorItem.Data[129]) * 0.001), 0.25)).ToString() : "";
                // 196 is 132 over 149. As a double division, a zero 149 yields infinity, or NaN
                // when 132 is also zero.
                connectorItem.Data[196] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[132]) / ToDouble(connectorItem.Data[149])).ToString() : "";
                // 197 is the summed velocity over √(g · 122), the square root of the 191 form.
                connectorItem.Data[197] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? ((ToDouble(connectorItem.Data[149]) + ToDouble(connectorItem.Data[132])) / Math.Sqrt(9.806 * ToDouble(connectorItem.Data[122]))).ToString() : "";
                connectorItem.Data[198] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[149]) / (ToDouble(connectorItem.Data[149]) + ToDouble(connectorItem.Data[132]))).ToString() : "";
                // 199 is 127 × (149 + 132) × 122 / (128 × 0.001), a Reynolds-style group on the
                // summed velocity.
                connectorItem.Data[199] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[127]) * (ToDouble(connectorItem.Data[149]) + ToDouble(connectorItem.Data[132])) * ToDouble(connectorItem.Data[122]) / (ToDouble(connectorItem.Data[128]) * 0.001)).ToString() : "";
                connectorItem.Data[201] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[149]) * Math.Sqrt(ToDouble(connectorItem.Data[148])) / Math.Pow(9.806 * (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148])) * (ToDouble(connectorItem.Data[129]) * 0.001), 0.25)).ToString() : "";
                // Griffith reads 191 and 192, so it must come after both.
                connectorItem.Data[193] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? Griffith(ToDouble(connectorItem.Data[191]), ToDouble(connectorItem.Data[192])).ToString() : "";
                
                // Baker 계산
                connectorItem.Data[208] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (2.1 * (ToDouble(connectorItem.Data[127]) * ToDouble(connectorItem.Data[132]) / ToDouble(connectorItem.Data[148]) / ToDouble(connectorItem.Data[149])) * Math.Sqrt(ToDouble(connectorItem.Data[148]) * ToDouble(connectorItem.Data[127])) / Math.Pow(ToDouble(connectorItem.Data[127]), 2.0 / 3) * (Math.Pow(ToDouble(connectorItem.Data[128]) * 0.001, 1.0 / 3) / (ToDouble(connectorItem.Data[129]) * 0.001))).ToString() : "";
                // 208 above multiplies 2.1 by several density and velocity ratios. 209 is 25500 ×
                // 148 × 149 / √(127 × 148). Baker reads both in 210, so both must come before it.
                connectorItem.Data[209] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (25500 * ToDouble(connectorItem.Data[148]) * ToDouble(connectorItem.Data[149]) / Math.Sqrt(ToDouble(connectorItem.Data[127]) * ToDouble(connectorItem.Data[148]))).ToString() : "";
                // 175 is the mixture Reynolds number, Reynold on 174, 172 and 173, so those three
                // must be set above. 176 then passes it to Lffactor.
                connectorItem.Data[175] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? Reynold(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[174]), ToDouble(connectorItem.Data[172]), ToDouble(connectorItem.Data[173])).ToString() : "";
                connectorItem.Data[210] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? Baker(ToDouble(connectorItem.Data[208]), ToDouble(connectorItem.Data[209])).ToString() : "";

                connectorItem.Data[176] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (Lffactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[175]))).ToString() : "";

                // 219 picks the Reynolds number for the fitting coefficients: 133 for LIQUID, 150
                // for VAPOR, and for any other phase 181 under Dukler or 175 otherwise.
                connectorItem.Data[219] = IsPhase(connectorItem.Data[110], "LIQUID") ? ToDouble(connectorItem.Data[133]).ToString() :  IsPhase(connectorItem.Data[110], "VAPOR") ? ToDouble(connectorItem.Data[150]).ToString() : IsPhase(connectorItem.Data[159], "Dukler") ? ToDouble(connectorItem.Data[181]).ToString() : ToDouble(connectorItem.Data[175]).ToString();
                // 167, set above, weights the two densities: 164 = 148 × 167 + 127 × (1 − 167).
                // With 167 = 0.75, 148 = 10 and 127 = 1000 that is 7.5 + 250 = 257.5.
                connectorItem.Data[164] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[148]) * ToDouble(connectorItem.Data[167]) + ToDouble(connectorItem.Data[127]) * (1 - ToDouble(connectorItem.Data[167]))).ToString() : "";
                // 170 is 164 × 120 × 9.8 divided by 98066.5, the number of pascals in one kg/cm².
                // With 164 = 1000 and 120 = 10 it gives 98000 / 98066.5 ≈ 0.999.
                connectorItem.Data[170] = ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[164]) * ToDouble(connectorItem.Data[120]) * 9.8 / 98066.5).ToString() : "";

                // 221 picks the friction factor by the same phase and method rule as 219: 134,
                // 151, 182 or 176.
                connectorItem.Data[221] = IsPhase(connectorItem.Data[110], "LIQUID") ? ToDouble(connectorItem.Data[134]).ToString() :  IsPhase(connectorItem.Data[110], "VAPOR") ? ToDouble(connectorItem.Data[151]).ToString() : IsPhase(connectorItem.Data[159], "Dukler") ? ToDouble(connectorItem.Data[182]).ToString() : ToDouble(connectorItem.Data[176]).ToString();

                // Correlation Correction Factor 구하기
                connectorItem.Data[269] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[223]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[223])).ToString() : "";
                // Like 269 above, each slot from 270 to 300 is a two-K term, (K1 / Re + K∞ × (1 +
                // 1 / D)) times a count slot. Re comes from 219 and D, in inches, from 220; the
                // constants change per slot. For K1 = 800, K∞ = 0.25, Re = 100000 and D = 3.937 it
                // is 0.008 + 0.25 × 1.254 ≈ 0.3215 per unit of 224. When IsNaN holds for any of
                // the three inputs, the slot is blank.
                connectorItem.Data[270] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[224]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[224])).ToString() : "";
                connectorItem.Data[271] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[225]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[225])).ToString() : "";
                connectorItem.Data[272] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[226]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.2 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[226])).ToString() : "";
                connectorItem.Data[273] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[227]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[227])).ToString() : "";
                connectorItem.Data[274] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[228]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[228])).ToString() : "";
                connectorItem.Data[275] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[229]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.2 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[229])).ToString() : "";
                connectorItem.Data[276] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[230]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.15 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[230])).ToString() : "";
                connectorItem.Data[277] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[231]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.6 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[231])).ToString() : "";
                connectorItem.Data[278] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[232]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.35 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[232])).ToString() : "";
                connectorItem.Data[279] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[233]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.5 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[233])).ToString() : "";
                connectorItem.Data[280] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[234]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.3 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[234])).ToString() : "";
                connectorItem.Data[281] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[235]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.7 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[235])).ToString() : "";
                connectorItem.Data[282] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[236]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[236])).ToString() : "";
                connectorItem.Data[283] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[237]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.8 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[237])).ToString() : "";
                connectorItem.Data[284] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[238]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 1 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[238])).ToString() : "";
                connectorItem.Data[285] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[239]) ? ((200 / ToDouble(connectorItem.Data[219]) + 0.1 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[239])).ToString() : "";
                connectorItem.Data[286] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[240]) ? ((150 / ToDouble(connectorItem.Data[219]) + 0.05 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[240])).ToString() : "";
                connectorItem.Data[287] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[241]) ? ((100 / ToDouble(connectorItem.Data[219]) + 0 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[241])).ToString() : "";
                connectorItem.Data[288] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[242]) ? ((300 / ToDouble(connectorItem.Data[219]) + 0.1 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[242])).ToString() : "";
                connectorItem.Data[289] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[243]) ? ((500 / ToDouble(connectorItem.Data[219]) + 0.15 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[243])).ToString() : "";
                connectorItem.Data[290] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[244]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[244])).ToString() : "";
                connectorItem.Data[291] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[245]) ? ((1500 / ToDouble(connectorItem.Data[219]) + 4 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[245])).ToString() : "";
                connectorItem.Data[292] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[246]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[246])).ToString() : "";
                connectorItem.Data[293] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[247]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[247])).ToString() : "";
                connectorItem.Data[294] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[248]) ? ((800 / ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[248])).ToString() : "";
                connectorItem.Data[295] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[249]) ? ((2000 / ToDouble(connectorItem.Data[219]) + 10 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[249])).ToString() : "";
                connectorItem.Data[296] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[250]) ? ((1500 / ToDouble(connectorItem.Data[219]) + 1.5 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[250])).ToString() : "";
                connectorItem.Data[297] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[251]) ? ((1000 / ToDouble(connectorItem.Data[219]) + 0.5 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[251])).ToString() : "";
                connectorItem.Data[298] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[252]) ? ((160 / ToDouble(connectorItem.Data[219]) + 1.5 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[252])).ToString() : "";
                connectorItem.Data[299] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[253]) ? ((160 / ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[253])).ToString() : "";
                connectorItem.Data[300] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[254]) ? ((160 / ToDouble(connectorItem.Data[219]) + 1.23 * (1 + 1 / ToDouble(connectorItem.Data[220]))) * ToDouble(connectorItem.Data[254])).ToString() : "";
                // 301 has both coefficients zero and checks only 219 and 255, so with a nonzero
                // 219 it contributes 0. 312 below adds every slot from 269 to 301, plus the
                // reducer and enlarger totals 306 and 311, into one K.
                connectorItem.Data[301] = !IsNaN(connectorItem.Data[219]) && !IsNaN(connectorItem.Data[255]) ? ((0 / ToDouble(connectorItem.Data[219]) + 0) * ToDouble(connectorItem.Data[255])).ToString() : "";

                // Radiau 마찰계수 구하기
                connectorItem.Data[312] = (ToDouble(connectorItem.Data[269]) + ToDouble(connectorItem.Data[270]) + ToDouble(connectorItem.Data[271]) + ToDouble(connectorItem.Data[272]) + ToDouble(connectorItem.Data[273]) + ToDouble(connectorItem.Data[274]) + ToDouble(connectorItem.Data[275]) + ToDouble(connectorItem.Data[276]) + ToDouble(connectorItem.Data[277]) + ToDouble(connectorItem.Data[278]) + ToDouble(connectorItem.Data[279]) + ToDouble(connectorItem.Data[280]) + ToDouble(connectorItem.Data[281]) + ToDouble(connectorItem.Data[282]) + ToDouble(connectorItem.Data[283]) + ToDouble(connectorItem.Data[284]) + ToDouble(connectorItem.Data[285]) + ToDouble(connectorItem.Data[286]) + ToDouble(connectorItem.Data[287]) + ToDouble(connectorItem.Data[288]) + ToDouble(connectorItem.Data[289]) + ToDouble(connectorItem.Data[290]) + ToDouble(connectorItem.Data[291]) + ToDouble(connectorItem.Data[292]) + ToDouble(connectorItem.Data[293]) + ToDouble(connectorItem.Data[294]) + ToDouble(connectorItem.Data[295]) + ToDouble(connectorItem.Data[296]) + ToDouble(connectorItem.Data[297]) + ToDouble(connectorItem.Data[298]) + ToDouble(connectorItem.Data[299]) + ToDouble(connectorItem.Data[300]) + ToDouble(connectorItem.Data[301]) + ToDouble(connectorItem.Data[306]) + ToDouble(connectorItem.Data[311])).ToString();
                
                // Radiau Friction 계산
                connectorItem.Data[313] = !IsNaN(connectorItem.Data[312]) && !IsNaN(connectorItem.Data[220]) && !IsNaN(connectorItem.Data[221]) && ToDouble(connectorItem.Data[221]) != 0 ? (ToDouble(connectorItem.Data[312]) * ((ToDouble(connectorItem.Data[220]) / 12 * 0.3048) / ToDouble(connectorItem.Data[221]))).ToString() : "";

                // 313 above turns the summed K into an equivalent length K · D / f, with D as 220
                // / 12 × 0.3048 metres and f from 221. K = 5, 220 = 3.937 (0.1 m) and f = 0.02
                // give 25. UpdateModeledElbowEquivalentLength364 runs here, before slot 364 is
                // read.
                UpdateModeledElbowEquivalentLength364(connectorItem);

                // The Count check keeps index 315 from being read on a shorter list. The flag is
                // on only for "true" in any letter case.
                bool isModeledElbowInclusionEnabled = connectorItem.Data.Count > 315 && 
                                                      string.Equals(connectorItem.Data[315], "true", StringComparison.OrdinalIgnoreCase);
                
                // 121 below is blank when 363 is zero. When 119 is "Fitting" it adds 313, this
                // elbow length and 363; otherwise 119 is read as a number in 363 × (1 + (0.347 ×
                // √(122 × 39.37008) + 0.216) × 119). With 122 = 0.1 (3.937 inches) the bracket is
                // about 0.905, so 119 = 2 gives 363 × 2.81.
                totalElbowEquivalentLength = isModeledElbowInclusionEnabled
                    ? ToDouble(connectorItem.Data[364])
                    : 0;

                // from elbow 계산
                connectorItem.Data[121] = ToDouble(connectorItem.Data[363]) == 0
                    ? ""
                    : (ToStringCustom(connectorItem.Data[119]) == "Fitting"
                        ? (ToDouble(connectorItem.Data[313]) + totalElbowEquivalentLength + ToDouble(connectorItem.Data[363])).ToString()
                        : (ToDouble(connectorItem.Data[363]) * (1 + (0.347 * Math.Sqrt(ToDouble(connectorItem.Data[122]) * 39.37008) + 0.216) * ToDouble(connectorItem.Data[119]))).ToString());

                // Pressure 관련 계산
                // Darcy drop ρ·f·(L/D)·v²/2 in Pa, divided by 1e5 and 0.980665 to give kg/cm². For
                // example, ρ = 1000, f = 0.02, L/D = 500, v = 2 gives 20000 Pa ≈ 0.204 kg/cm².
                connectorItem.Data[136] = IsPhase(connectorItem.Data[110], "LIQUID") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[127]) * ToDouble(connectorItem.Data[134]) * ToDouble(connectorItem.Data[121]) / ToDouble(connectorItem.Data[122]) * Math.Pow(ToDouble(connectorItem.Data[132]), 2) / 2 / 100000 / 0.980665).ToString()
                    : "";
                // 135 is the inlet 113 less the friction drop 136 and the static term 137. 136
                // depends on the total length 121, so 121 must be set before these lines.
                connectorItem.Data[135] = IsPhase(connectorItem.Data[110], "LIQUID") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[113]) - ToDouble(connectorItem.Data[136]) - ToDouble(connectorItem.Data[137])).ToString()
                    : "";
                // 138 is the liquid drop per 100 units of 121: 0.2 over 50 gives 0.4.
                connectorItem.Data[138] = ToStringCustom(connectorItem.Data[110]) == "LIQUID"
                    ? (ToDouble(connectorItem.Data[136]) * 100 / ToDouble(connectorItem.Data[121])).ToString()
                    : "";
                // 156 is the vapour drop, found as 113 minus the outlet pressure from Voutpres.
                // Voutpres receives the length 121, the size 122 and a friction factor recomputed
                // through Vffactor and Vreynold.
                connectorItem.Data[156] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[113]) - Voutpres(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[113]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[121]), ToDouble(connectorItem.Data[122]), Vffactor(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[123]), ToDouble(connectorItem.Data[122]), Vreynold(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[145]))))).ToString()
                    : "";
                // 155 is the vapour outlet pressure: 113 less the drop 156 and the static term
                // 157.
                connectorItem.Data[155] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[113]) - ToDouble(connectorItem.Data[156]) - ToDouble(connectorItem.Data[157])).ToString()
                    : "";
                // 152 rescales 148 by the ratio of absolute pressures (155 + 1.033) / (113 +
                // 1.033), so it needs 155 first. An inlet of 9 and an outlet of 4 give a factor of
                // 5.033 / 10.033 ≈ 0.502 on density.
                connectorItem.Data[152] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[148]) / (ToDouble(connectorItem.Data[113]) + 1.033) * (ToDouble(connectorItem.Data[155]) + 1.033)).ToString()
                    : "";
                // 153 rescales 149 by the inverse ratio; with the same pressures it grows by about
                // 1.993, so density times velocity stays unchanged.
                connectorItem.Data[153] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (ToDouble(connectorItem.Data[149]) * (ToDouble(connectorItem.Data[113]) + 1.033) / (ToDouble(connectorItem.Data[155]) + 1.033)).ToString()
                    : "";
                // 154 divides whichever of 153 and 149 is larger by √(1.372931 × (155 + 1.033) ×
                // 100000 / 152).
                connectorItem.Data[154] = IsPhase(connectorItem.Data[110], "VAPOR") || IsPhase(connectorItem.Data[110], "2PH")
                    ? (Math.Max(ToDouble(connectorItem.Data[153]), ToDouble(connectorItem.Data[149])) / Math.Sqrt(1.372931 * (ToDouble(connectorItem.Data[155]) + 1.033) * 100000 / ToDouble(connectorItem.Data[152]))).ToString()
                    : "";
                // 158 is the vapour drop per 100 units of 121 and is filled for VAPOR only.
                connectorItem.Data[158] = ToStringCustom(connectorItem.Data[110]) == "VAPOR"
                    ? (ToDouble(connectorItem.Data[156]) / ToDouble(connectorItem.Data[121]) * 100).ToString()
                    : "";
                
                // Dp acc 계산 - Homogenous, HTFS, Dukler
                connectorItem.Data[168] = connectorItem.Data[35] != null
                    ? Dp_acc(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[132]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[149]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[169]), ToDouble(connectorItem.Data[170]), ToDouble(connectorItem.Data[113]), ToDouble(connectorItem.Data[161])).ToString()
                    : "";
                // 168 and 169 are gated on slot 35 not being null, unlike the "<empty>" test used
                // for 150 and 151. 169 passes 136, 156 and 163 to Mphdp, so it must follow those.
                connectorItem.Data[169] = connectorItem.Data[35] != null
                    ? Mphdp(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[136]), ToDouble(connectorItem.Data[156]), ToDouble(connectorItem.Data[163])).ToString()
                    : "";
                // 177 repeats the Darcy form of 136, using the mixture density 172, the friction
                // factor 176 and the velocity 174.
                connectorItem.Data[177] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToDouble(connectorItem.Data[172]) * ToDouble(connectorItem.Data[176]) * ToDouble(connectorItem.Data[121]) / ToDouble(connectorItem.Data[122]) * Math.Pow(ToDouble(connectorItem.Data[174]), 2) / 2 / 100000 / 0.980665).ToString()
                    : "";
                // 183 calls Duk_dp for 2PH under Dukler, passing the Dukler friction factor 182
                // and the length 121.
                connectorItem.Data[183] = ToStringCustom(connectorItem.Data[110]) == "2PH" && ToStringCustom(connectorItem.Data[159]) == "Dukler"
                    ? (Duk_dp(ToDouble(connectorItem.Data[130]), ToDouble(connectorItem.Data[146]), ToDouble(connectorItem.Data[127]), ToDouble(connectorItem.Data[148]), ToDouble(connectorItem.Data[128]), ToDouble(connectorItem.Data[145]), ToDouble(connectorItem.Data[122]), ToDouble(connectorItem.Data[182]), ToDouble(connectorItem.Data[121]), connectorItem)).ToString()
                    : "";

                // 186 is the 2PH total drop chosen by the method in 159: Mdp_tot for HTFS, 177 +
                // 178 for Homogeneous, 183 + 184 for Dukler, and 0 for any other method. 185
                // subtracts it from 113.
                connectorItem.Data[186] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? ((ToStringCustom(connectorItem.Data[159]) == "HTFS" ? Mdp_tot(ToStringCustom(connectorItem.Data[110]), ToDouble(connectorItem.Data[169]), ToDouble(connectorItem.Data[170]), ToDouble(connectorItem.Data[168]), ToDouble(connectorItem.Data[165])) :
                                 ToStringCustom(connectorItem.Data[159]) == "Homogeneous" ? ToDouble(connectorItem.Data[177]) + ToDouble(connectorItem.Data[178]) :
                                 ToStringCustom(connectorItem.Data[159]) == "Dukler" ? ToDouble(connectorItem.Data[183]) + ToDouble(connectorItem.Data[184]) : 0)).ToString()
                    : "";
                connectorItem.Data[185] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToDouble(connectorItem.Data[113]) - ToDouble(connectorItem.Data[186])).ToString()
                    : "";
                // 200 and 203 hold the same value, √(136 / 156); DuklerV reads 200 and DuklerH
                // reads 203.
                connectorItem.Data[200] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (Math.Sqrt(ToDouble(connectorItem.Data[136]) / ToDouble(connectorItem.Data[156]))).ToString()
                    : "";
                // DuklerV reads slots 195 through 201, all of which are set above.
                connectorItem.Data[194] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (DuklerV(ToDouble(connectorItem.Data[195]), ToDouble(connectorItem.Data[196]), ToDouble(connectorItem.Data[197]), ToDouble(connectorItem.Data[198]), ToDouble(connectorItem.Data[199]), ToDouble(connectorItem.Data[200]), ToDouble(connectorItem.Data[201]))).ToString()
                    : "";
                connectorItem.Data[203] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (Math.Sqrt(ToDouble(connectorItem.Data[136]) / ToDouble(connectorItem.Data[156]))).ToString()
                    : "";
                // 205 is √(136 × 0.9806 × 100000 / 9.806 / (127 − 148)), so it needs 136 set and
                // 127 above 148.
                connectorItem.Data[205] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (Math.Sqrt(ToDouble(connectorItem.Data[136]) * 0.9806 * 100000 / 9.806 / (ToDouble(connectorItem.Data[127]) - ToDouble(connectorItem.Data[148])))).ToString()
                    : "";
                // DuklerH reads 203 through 206; 204 and 206 come from 189, set earlier.
                connectorItem.Data[207] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (DuklerH(ToDouble(connectorItem.Data[203]), ToDouble(connectorItem.Data[204]), ToDouble(connectorItem.Data[205]), ToDouble(connectorItem.Data[206]))).ToString()
                    : "";

                // SAVE 계산
                connectorItem.Data[262] = ToDouble(connectorItem.Data[363]) == 0 ? "" : ToDouble(connectorItem.Data[312]).ToString();
                // 262 and 263 save 312 and 313 only when 363 is nonzero, matching the blank rule
                // for 121.
                connectorItem.Data[263] = ToDouble(connectorItem.Data[363]) == 0 ? "" : ToDouble(connectorItem.Data[313]).ToString();

                // Only items whose slot 6 is "Forward" get an outlet value in 114; other items
                // keep whatever 114 held. The phase is compared exactly, and a phase that matches
                // none of the three strings writes the literal error text instead of a number.
                if (connectorItem.Data[6] == "Forward")
                {
                    connectorItem.Data[114] = (
                        connectorItem.Data[110].ToString() == "LIQUID" ? ToDouble(connectorItem.Data[135]).ToString() :
                        connectorItem.Data[110].ToString() == "VAPOR" ? ToDouble(connectorItem.Data[155]).ToString() :
                        connectorItem.Data[110].ToString() == "2PH" ? ToDouble(connectorItem.Data[185]).ToString() :
                        "Phase 지정 오류"
                    );
                }

                // 107 to 109 copy slots 2, 3 and 4 through ToStringCustom.
                connectorItem.Data[107] = ToStringCustom(connectorItem.Data[2]).ToString();
                connectorItem.Data[108] = ToStringCustom(connectorItem.Data[3] == "" ? "" : connectorItem.Data[3]).ToString();
                connectorItem.Data[109] = ToStringCustom(connectorItem.Data[4] == "" ? "" : connectorItem.Data[4]).ToString();
                // 331, 332 and 333 report, for the method in 159, these slots: HTFS gives 164, 169
                // and 170; Homogeneous gives 172, 177 and 178; Dukler gives 180, 183 and 184. Any
                // other method writes "-".
                connectorItem.Data[331] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToStringCustom(connectorItem.Data[159]) == "HTFS" ? ToDouble(connectorItem.Data[164]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Homogeneous" ? ToDouble(connectorItem.Data[172]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Dukler" ? ToDouble(connectorItem.Data[180]).ToString() : "-").ToString()
                    : "";
                connectorItem.Data[332] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToStringCustom(connectorItem.Data[159]) == "HTFS" ? ToDouble(connectorItem.Data[169]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Homogeneous" ? ToDouble(connectorItem.Data[177]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Dukler" ? ToDouble(connectorItem.Data[183]).ToString() : "-").ToString()
                    : "";
                connectorItem.Data[333] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToStringCustom(connectorItem.Data[159]) == "HTFS" ? ToDouble(connectorItem.Data[170]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Homogeneous" ? ToDouble(connectorItem.Data[178]).ToString() :
                       ToStringCustom(connectorItem.Data[159]) == "Dukler" ? ToDouble(connectorItem.Data[184]).ToString() : "-").ToString()
                    : "";
                // 335 turns the chosen friction drop into a value per 100 units of 121: 169, 177
                // or 183 divided by 121 and multiplied by 100, or "-" for any other method.
                connectorItem.Data[335] = ToStringCustom(connectorItem.Data[110]) == "2PH"
                    ? (ToStringCustom(connectorItem.Data[159]) == "HTFS" ? (ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[169]) / ToDouble(connectorItem.Data[121]) * 100).ToString() : "") :
                       ToStringCustom(connectorItem.Data[159]) == "Homogeneous" ? (ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[177]) / ToDouble(connectorItem.Data[121]) * 100).ToString() : "") :
                       ToStringCustom(connectorItem.Data[159]) == "Dukler" ? (ToStringCustom(connectorItem.Data[110]) == "2PH" ? (ToDouble(connectorItem.Data[183]) / ToDouble(connectorItem.Data[121]) * 100).ToString() : "") : "-").ToString()
                    : "";
                // 334 and 336 are the summed margined and unmargined rates, written for every
                // phase.
                connectorItem.Data[334] = (ToDouble(connectorItem.Data[130]) + ToDouble(connectorItem.Data[146])).ToString();
                connectorItem.Data[336] = (ToDouble(connectorItem.Data[125]) + ToDouble(connectorItem.Data[140])).ToString();
            }
            #endregion
        }

        /// <summary>
        /// Margined rates (130, 146) and the phase (110) they give. The Run gives every pipe these
        /// before its first round too, as a Head/Curve pump or compressor reads its suction pipe's
        /// phase before that pipe has a pressure.
        /// </summary>
        private void prliRatesAndPhase(DrawingItem connectorItem)
        {
            // 130 is 125 raised by the percentage in 126, so 1000 with 10 gives 1100. A zero 125
            // leaves it blank; 146 follows the same rule with 140 and 141.
            connectorItem.Data[130] = ToDouble(connectorItem.Data[125]) == 0 ? "" : (ToDouble(connectorItem.Data[125]) * (1 + ToDouble(connectorItem.Data[126]) / 100)).ToString();
            // The phase depends only on which margined rates are nonzero: both give 2PH, only 130
            // gives LIQUID, only 146 gives VAPOR, and neither gives an empty string.
            connectorItem.Data[146] = ToDouble(connectorItem.Data[140]) == 0 ? "" : (ToDouble(connectorItem.Data[140]) * (1 + ToDouble(connectorItem.Data[141]) / 100)).ToString();
            // Phase 계산
            connectorItem.Data[110] = ToDouble(connectorItem.Data[130]) != 0
                ? (ToDouble(connectorItem.Data[146]) != 0 ? "2PH" : "LIQUID")
                : (ToDouble(connectorItem.Data[146]) != 0 ? "VAPOR" : "");
        }
    }
}
