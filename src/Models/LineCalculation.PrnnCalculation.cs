using OBLELIX.Utils;
using System;
using System.Runtime.CompilerServices;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// The method returns nothing; every result lands in connectorItem.Data. Moving a statement
        /// above the one that writes a slot it reads makes it use that slot's previous contents,
        /// such as 121 before the length step or 132 before the velocity step.
        /// </summary>
        public void prnnCalculations2(DrawingItem connectorItem)
        {
            MainWin.LogAutoCaller(connectorItem, "prnnCalculations2");

            // The "false" test ignores case, so "FALSE" also picks slot 118. Any other value,
            // including an empty string, takes slot 362 instead. There the literal "<empty>" is
            // passed through unchanged, not parsed.
            if (string.Equals(connectorItem.Data[316], "false", StringComparison.OrdinalIgnoreCase))
            {
                connectorItem.Data[363] = CalculationHelper.ToDouble(connectorItem.Data[118]).ToString();
            }
            else
            {
                connectorItem.Data[363] = connectorItem.Data[362] == "<empty>"
                    ? "<empty>"
                    : CalculationHelper.ToDouble(connectorItem.Data[362]).ToString();
            }

            // This runs first so that the margined rate (130) and the phase (110) are current
            // before every phase test and rate division below.
            prnnRatesAndPhase(connectorItem);
            // Slots 302, 303, 307 and 308 are rewritten from 256, 257, 259 and 260 as
            // parsed-then-stringified numbers. This gives the reducer and enlarger terms below a
            // consistent numeric text.
            connectorItem.Data[302] = CalculationHelper.ToDouble(connectorItem.Data[256]).ToString();
            connectorItem.Data[303] = CalculationHelper.ToDouble(connectorItem.Data[257]).ToString();
            connectorItem.Data[307] = CalculationHelper.ToDouble(connectorItem.Data[259]).ToString();
            connectorItem.Data[308] = CalculationHelper.ToDouble(connectorItem.Data[260]).ToString();
            // Slot 220 is slot 122 divided by 0.0254, so 0.1016 gives 4. A zero in 122 leaves 220
            // blank instead of writing 0.
            connectorItem.Data[220] = CalculationHelper.ToDouble(connectorItem.Data[122]) != 0 ? (CalculationHelper.ToDouble(connectorItem.Data[122]) / 0.0254).ToString() : "";
            // The reducer term is written only when the count in slot 258 is non-zero. It is
            // ReducerK of slots 220, 302 and 303, multiplied by that count.
            connectorItem.Data[304] = CalculationHelper.ToDouble(connectorItem.Data[258]) == 0
                ? ""
                : (CalculationHelper.ReducerK(CalculationHelper.ToDouble(connectorItem.Data[220]), CalculationHelper.ToDouble(connectorItem.Data[302]), CalculationHelper.ToDouble(connectorItem.Data[303])) * CalculationHelper.ToDouble(connectorItem.Data[258])).ToString();
            // With r = slot 302 / slot 220, this is (1 − r⁴) / r⁴ × count. For r = 0.5, r⁴ =
            // 0.0625 and (0.9375 / 0.0625) = 15 per unit of count.
            connectorItem.Data[305] = CalculationHelper.ToDouble(connectorItem.Data[258]) == 0
                ? ""
                : ((1 - Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[302]) / CalculationHelper.ToDouble(connectorItem.Data[220]), 4)) / Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[302]) / CalculationHelper.ToDouble(connectorItem.Data[220]), 4) * CalculationHelper.ToDouble(connectorItem.Data[258])).ToString();
            // The enlarger term is written only when the count in slot 261 is non-zero. It is
            // EnlargerK of slots 220, 307 and 308, multiplied by that count.
            connectorItem.Data[309] = CalculationHelper.ToDouble(connectorItem.Data[261]) == 0
                ? ""
                : (CalculationHelper.EnlargerK(CalculationHelper.ToDouble(connectorItem.Data[220]), CalculationHelper.ToDouble(connectorItem.Data[307]), CalculationHelper.ToDouble(connectorItem.Data[308])) * CalculationHelper.ToDouble(connectorItem.Data[261])).ToString();
            // With s = slot 220 / slot 307, this is −(1 − s⁴) × count. For s = 0.5 that is −0.9375
            // per unit of count.
            connectorItem.Data[310] = CalculationHelper.ToDouble(connectorItem.Data[261]) == 0
                ? ""
                : ((-(1 - Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[220]) / CalculationHelper.ToDouble(connectorItem.Data[307]), 4))) * CalculationHelper.ToDouble(connectorItem.Data[261])).ToString();
            // Slot 131 is the margined rate divided by slot 127, and only for phases matching
            // LIQUID or 2PH. Otherwise it is blank.
            connectorItem.Data[131] = CalculationHelper.IsPhase(connectorItem.Data[110], "LIQUID") || CalculationHelper.IsPhase(connectorItem.Data[110], "2PH") ? (CalculationHelper.ToDouble(connectorItem.Data[130]) / CalculationHelper.ToDouble(connectorItem.Data[127])).ToString() : "";
            // This uses exact equality on ToStringCustom, not IsPhase, so only the phase text
            // "LIQUID" gives slot 120 × slot 127 / 10000.
            connectorItem.Data[137] = CalculationHelper.ToStringCustom(connectorItem.Data[110]) == "LIQUID" ? (CalculationHelper.ToDouble(connectorItem.Data[120]) * CalculationHelper.ToDouble(connectorItem.Data[127]) / 1000 / 10).ToString() : "";
            connectorItem.Data[306] = (CalculationHelper.ToDouble(connectorItem.Data[304]) + CalculationHelper.ToDouble(connectorItem.Data[305])).ToString();
            connectorItem.Data[311] = (CalculationHelper.ToDouble(connectorItem.Data[309]) + CalculationHelper.ToDouble(connectorItem.Data[310])).ToString();
            // Slot 132 divides slot 131 by 3600 and by the circle area π·D²/4, with D from slot
            // 122. For 131 = 36 and D = 0.1 the area is 0.007854, giving about 1.273.
            connectorItem.Data[132] = CalculationHelper.IsPhase(connectorItem.Data[110], "LIQUID") || CalculationHelper.IsPhase(connectorItem.Data[110], "2PH") ? (CalculationHelper.ToDouble(connectorItem.Data[131]) / 3600 / (Math.PI * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[122]), 2) / 4)).ToString() : "";
            // The shear-rate term is (3n+1)/(4n) · 8V/D, with n from slot 141, V from slot 132 and
            // D from slot 122. For n = 1, V = 1.273 and D = 0.1 this is about 101.8.
            connectorItem.Data[140] = ((3 * CalculationHelper.ToDouble(connectorItem.Data[141]) + 1) / (4 * CalculationHelper.ToDouble(connectorItem.Data[141])) * 8 * CalculationHelper.ToDouble(connectorItem.Data[132]) / CalculationHelper.ToDouble(connectorItem.Data[122])).ToString();
            // Apparent viscosity from the power-law model, K·γ^(n−1)·1000. It is written before
            // the Reynolds step below, which reads Data[128].
            connectorItem.Data[128] = (CalculationHelper.ToDouble(connectorItem.Data[143]) * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[140]), CalculationHelper.ToDouble(connectorItem.Data[141]) - 1) * 1000).ToString();
            // When slot 20 is exactly "<empty>", slot 133 gets the marker "-". Otherwise it gets
            // Reynold's result from the phase, slot 122, velocity 132, slot 127 and viscosity 128.
            connectorItem.Data[133] = connectorItem.Data[20] == "<empty>" ? "-" : CalculationHelper.Reynold(CalculationHelper.ToStringCustom(connectorItem.Data[110]), CalculationHelper.ToDouble(connectorItem.Data[122]), CalculationHelper.ToDouble(connectorItem.Data[132]), CalculationHelper.ToDouble(connectorItem.Data[127]), CalculationHelper.ToDouble(connectorItem.Data[128])).ToString();
            // Slot 134 uses the same "<empty>" marker rule. It passes slot 133 into Lffactor, so
            // it must follow the Reynolds step.
            connectorItem.Data[134] = connectorItem.Data[20] == "<empty>" ? "-" : CalculationHelper.Lffactor(CalculationHelper.ToStringCustom(connectorItem.Data[110]), CalculationHelper.ToDouble(connectorItem.Data[123]), CalculationHelper.ToDouble(connectorItem.Data[122]), CalculationHelper.ToDouble(connectorItem.Data[133])).ToString();
            // Slot 219 picks which Reynolds value feeds the fitting terms. LIQUID takes 133, VAPOR
            // takes 150, and any other phase takes 181 when slot 159 matches "Dukler", else 175.
            connectorItem.Data[219] = CalculationHelper.IsPhase(connectorItem.Data[110], "LIQUID") ? CalculationHelper.ToDouble(connectorItem.Data[133]).ToString() :
                                     (CalculationHelper.IsPhase(connectorItem.Data[110], "VAPOR") ? CalculationHelper.ToDouble(connectorItem.Data[150]) :
                                     CalculationHelper.IsPhase(connectorItem.Data[159], "Dukler") ? CalculationHelper.ToDouble(connectorItem.Data[181]) :
                                     CalculationHelper.ToDouble(connectorItem.Data[175])).ToString();
            // Slot 221 picks the friction factor by the same phase order. LIQUID takes 134, VAPOR
            // takes 151, and otherwise it takes 182 for "Dukler" in slot 159, else 176.
            connectorItem.Data[221] = CalculationHelper.IsPhase(connectorItem.Data[110], "LIQUID") ? CalculationHelper.ToDouble(connectorItem.Data[134]).ToString() :
                                     (CalculationHelper.IsPhase(connectorItem.Data[110], "VAPOR") ? CalculationHelper.ToDouble(connectorItem.Data[151]) :
                                     CalculationHelper.IsPhase(connectorItem.Data[159], "Dukler") ? CalculationHelper.ToDouble(connectorItem.Data[182]) :
                                     CalculationHelper.ToDouble(connectorItem.Data[176])).ToString();


            // Each row from here to slot 300 has the two-K form (K1 / Re + K∞ · (1 + 1/D)) ×
            // count. Re comes from slot 219, D from slot 220, and the count from its own slot
            // 223–254. If any input is NaN the row is blank. For Re = 10000, D = 4, K1 = 800, K∞ =
            // 0.4 and count 2: (0.08 + 0.5) × 2 = 1.16.
            connectorItem.Data[269] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[223]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[223])).ToString();
            connectorItem.Data[270] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[224]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[224])).ToString();
            connectorItem.Data[271] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[225]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[225])).ToString();
            connectorItem.Data[272] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[226]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.2 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[226])).ToString();
            connectorItem.Data[273] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[227]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[227])).ToString();
            connectorItem.Data[274] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[228]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[228])).ToString();
            connectorItem.Data[275] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[229]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.2 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[229])).ToString();
            connectorItem.Data[276] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[230]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.15 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[230])).ToString();
            connectorItem.Data[277] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[231]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.6 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[231])).ToString();
            connectorItem.Data[278] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[232]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.35 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[232])).ToString();
            connectorItem.Data[279] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[233]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.5 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[233])).ToString();
            connectorItem.Data[280] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[234]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.3 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[234])).ToString();
            connectorItem.Data[281] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[235]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.7 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[235])).ToString();
            connectorItem.Data[282] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[236]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.4 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[236])).ToString();
            connectorItem.Data[283] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[237]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.8 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[237])).ToString();
            connectorItem.Data[284] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[238]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 1 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[238])).ToString();
            connectorItem.Data[285] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[239]) ? "" : ((200 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.1 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[239])).ToString();
            connectorItem.Data[286] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[240]) ? "" : ((150 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.05 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[240])).ToString();
            // Here K∞ is 0, so only the 100 / Re term, times the count in slot 241, remains.
            connectorItem.Data[287] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[241]) ? "" : ((100 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[241])).ToString();
            connectorItem.Data[288] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[242]) ? "" : ((300 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.1 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[242])).ToString();
            connectorItem.Data[289] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[243]) ? "" : ((500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.15 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[243])).ToString();
            connectorItem.Data[290] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[244]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[244])).ToString();
            connectorItem.Data[291] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[245]) ? "" : ((1500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 4 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[245])).ToString();
            connectorItem.Data[292] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[246]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[246])).ToString();
            connectorItem.Data[293] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[247]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[247])).ToString();
            connectorItem.Data[294] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[248]) ? "" : ((800 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.25 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[248])).ToString();
            connectorItem.Data[295] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[249]) ? "" : ((2000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 10 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[249])).ToString();
            connectorItem.Data[296] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[250]) ? "" : ((1500 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 1.5 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[250])).ToString();
            connectorItem.Data[297] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[251]) ? "" : ((1000 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0.5 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[251])).ToString();
            connectorItem.Data[298] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[252]) ? "" : ((160 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 1.5 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[252])).ToString();
            connectorItem.Data[299] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[253]) ? "" : ((160 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 2 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[253])).ToString();
            connectorItem.Data[300] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[254]) ? "" : ((160 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 1.23 * (1 + 1 / CalculationHelper.ToDouble(connectorItem.Data[220]))) * CalculationHelper.ToDouble(connectorItem.Data[254])).ToString();
            // This row's expression does not use slot 220, so only slots 219 and 255 are checked
            // for NaN.
            connectorItem.Data[301] = CalculationHelper.IsNaN(connectorItem.Data[219]) || CalculationHelper.IsNaN(connectorItem.Data[255]) ? "" : ((0 / CalculationHelper.ToDouble(connectorItem.Data[219]) + 0) * CalculationHelper.ToDouble(connectorItem.Data[255])).ToString();
            connectorItem.Data[312] = (CalculationHelper.ToDouble(connectorItem.Data[269]) + CalculationHelper.ToDouble(connectorItem.Data[270]) + CalculationHelper.ToDouble(connectorItem.Data[271]) + CalculationHelper.ToDouble(connectorItem.Data[272]) + CalculationHelper.ToDouble(connectorItem.Data[273]) + CalculationHelper.ToDouble(connectorItem.Data[274]) + CalculationHelper.ToDouble(connectorItem.Data[275]) + CalculationHelper.ToDouble(connectorItem.Data[276]) + CalculationHelper.ToDouble(connectorItem.Data[277]) + CalculationHelper.ToDouble(connectorItem.Data[278]) + CalculationHelper.ToDouble(connectorItem.Data[279]) + CalculationHelper.ToDouble(connectorItem.Data[280]) + CalculationHelper.ToDouble(connectorItem.Data[281]) + CalculationHelper.ToDouble(connectorItem.Data[282]) + CalculationHelper.ToDouble(connectorItem.Data[283]) + CalculationHelper.ToDouble(connectorItem.Data[284]) + CalculationHelper.ToDouble(connectorItem.Data[285]) + CalculationHelper.ToDouble(connectorItem.Data[286]) + CalculationHelper.ToDouble(connectorItem.Data[287]) + CalculationHelper.ToDouble(connectorItem.Data[288]) + CalculationHelper.ToDouble(connectorItem.Data[289]) + CalculationHelper.ToDouble(connectorItem.Data[290]) + CalculationHelper.ToDouble(connectorItem.Data[291]) + CalculationHelper.ToDouble(connectorItem.Data[292]) + CalculationHelper.ToDouble(connectorItem.Data[293]) + CalculationHelper.ToDouble(connectorItem.Data[294]) +
                CalculationHelper.ToDouble(connectorItem.Data[295]) + CalculationHelper.ToDouble(connectorItem.Data[296]) + CalculationHelper.ToDouble(connectorItem.Data[297]) + CalculationHelper.ToDouble(connectorItem.Data[298]) + CalculationHelper.ToDouble(connectorItem.Data[299]) + CalculationHelper.ToDouble(connectorItem.Data[300]) + CalculationHelper.ToDouble(connectorItem.Data[301]) + CalculationHelper.ToDouble(connectorItem.Data[306]) + CalculationHelper.ToDouble(connectorItem.Data[311])).ToString();
            // The equivalent length is total K × (D / 12 × 0.3048) / f, with D from slot 220 and f
            // from slot 221. It is blank when f is zero or an input is NaN. For K = 1.16, D = 4
            // and f = 0.02: 1.16 × 0.1016 / 0.02 ≈ 5.89.
            connectorItem.Data[313] = CalculationHelper.IsNaN(connectorItem.Data[312]) || CalculationHelper.IsNaN(connectorItem.Data[220]) || CalculationHelper.IsNaN(connectorItem.Data[221]) || CalculationHelper.ToDouble(connectorItem.Data[221]) == 0 ? "" : (CalculationHelper.ToDouble(connectorItem.Data[312]) * (CalculationHelper.ToDouble(connectorItem.Data[220]) / 12 * 0.3048) / CalculationHelper.ToDouble(connectorItem.Data[221])).ToString();
            // This call sits between the write of slot 313 and the read of slot 364 just below.
            UpdateModeledElbowEquivalentLength364(connectorItem);

            double addcalEquivalentLengthOfElbow;
            // The Count check keeps the read of slot 315 in range. The elbow length from slot 364
            // is added only when slot 315 is "true", in any letter case.
            if (connectorItem.Data.Count > 315 && string.Equals(connectorItem.Data[315], "true", StringComparison.OrdinalIgnoreCase))
            {
                addcalEquivalentLengthOfElbow = CalculationHelper.ToDouble(connectorItem.Data[364]);
            }
            else
            {
                addcalEquivalentLengthOfElbow = 0;
            }

            // Slot 121 is blank when slot 363 is zero. When slot 119 reads "Fitting", the length
            // is 313 + elbow + 363. Otherwise slot 119 is parsed as a number, giving 363 × (1 +
            // (0.347·√(D·39.37008) + 0.216) × 119). For 363 = 100, D = 0.1 and 119 = 0.1 this is
            // about 109.05.
            connectorItem.Data[121] = CalculationHelper.ToDouble(connectorItem.Data[363]) != 0 ? (CalculationHelper.ToStringCustom(connectorItem.Data[119]) == "Fitting"
                ? (CalculationHelper.ToDouble(connectorItem.Data[313]) + addcalEquivalentLengthOfElbow + CalculationHelper.ToDouble(connectorItem.Data[363])).ToString()
                : (CalculationHelper.ToDouble(connectorItem.Data[363]) * (1 + ((0.347 * Math.Sqrt(CalculationHelper.ToDouble(connectorItem.Data[122]) * 39.37008) + 0.216) * CalculationHelper.ToDouble(connectorItem.Data[119])))).ToString()) : "";
            // Slot 144 is K · ((3n+1)/(4n))ⁿ, with K from slot 143 and n from slot 141. When n = 1
            // the factor is 1 and slot 144 equals K.
            connectorItem.Data[144] = (CalculationHelper.ToDouble(connectorItem.Data[143]) * Math.Pow((3 * CalculationHelper.ToDouble(connectorItem.Data[141]) + 1) / (4 * CalculationHelper.ToDouble(connectorItem.Data[141])), CalculationHelper.ToDouble(connectorItem.Data[141]))).ToString();
            // The Reynolds number is Dⁿ · V^(2−n) · slot 127 / slot 144 / 8^(n−1). With n = 1 it
            // reduces to D · V · slot 127 / K.
            connectorItem.Data[145] = (Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[122]), CalculationHelper.ToDouble(connectorItem.Data[141])) * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[132]), 2 - CalculationHelper.ToDouble(connectorItem.Data[141])) * CalculationHelper.ToDouble(connectorItem.Data[127]) / CalculationHelper.ToDouble(connectorItem.Data[144]) / Math.Pow(8, CalculationHelper.ToDouble(connectorItem.Data[141]) - 1)).ToString();
            // Slot 146 is the laminar friction factor, 16 / Re. A zero Reynolds number gives an
            // infinite value, not an error.
            connectorItem.Data[146] = (16 / CalculationHelper.ToDouble(connectorItem.Data[145])).ToString();
            // Slot 147 comes from SolveDmEquation, using n from slot 141 and the Reynolds number
            // from slot 145.
            connectorItem.Data[147] = SolveDmEquation(CalculationHelper.ToDouble(connectorItem.Data[141]), CalculationHelper.ToDouble(connectorItem.Data[145])).ToString();
            // This follows the viscosity formula of slot 128, but uses slot 144 in place of slot
            // 143.
            connectorItem.Data[148] = (CalculationHelper.ToDouble(connectorItem.Data[144]) * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[140]), CalculationHelper.ToDouble(connectorItem.Data[141]) - 1) * 1000).ToString();
            // Only values strictly above 2100 count as Turbulent. Exactly 2100, or a NaN that
            // fails the comparison, gives "Laminar".
            connectorItem.Data[142] = CalculationHelper.ToDouble(connectorItem.Data[145]) > 2100 ? "Turbulent" : "Laminar";
            // The loss is 4f · slot 127 · L / D · V² / 2, divided by 10⁵ and multiplied by
            // 1.019716. Here f is slot 146 when laminar, else slot 147, and L is slot 121, so the
            // length step above must run first.
            connectorItem.Data[136] = (connectorItem.Data[142] == "Laminar" ? 4 * CalculationHelper.ToDouble(connectorItem.Data[146]) * CalculationHelper.ToDouble(connectorItem.Data[127]) * CalculationHelper.ToDouble(connectorItem.Data[121]) / CalculationHelper.ToDouble(connectorItem.Data[122]) * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[132]), 2) / 2 / Math.Pow(10, 5) * 1.019716 : 4 * CalculationHelper.ToDouble(connectorItem.Data[147]) * CalculationHelper.ToDouble(connectorItem.Data[127]) * CalculationHelper.ToDouble(connectorItem.Data[121]) / CalculationHelper.ToDouble(connectorItem.Data[122]) * Math.Pow(CalculationHelper.ToDouble(connectorItem.Data[132]), 2) / 2 / Math.Pow(10, 5) * 1.019716).ToString();
            // Slot 135 subtracts both losses, 136 and 137, from the value in slot 113. It is blank
            // unless the phase matches LIQUID or 2PH.
            connectorItem.Data[135] = CalculationHelper.IsPhase(connectorItem.Data[110], "LIQUID") || CalculationHelper.IsPhase(connectorItem.Data[110], "2PH") ? (CalculationHelper.ToDouble(connectorItem.Data[113]) - CalculationHelper.ToDouble(connectorItem.Data[136]) - CalculationHelper.ToDouble(connectorItem.Data[137])).ToString() : "";
            // Slot 138 is the loss per length times 100. The exact "LIQUID" comparison here
            // matches the one for slot 137.
            connectorItem.Data[138] = CalculationHelper.ToStringCustom(connectorItem.Data[110]) == "LIQUID" ? (CalculationHelper.ToDouble(connectorItem.Data[136]) * 100 / CalculationHelper.ToDouble(connectorItem.Data[121])).ToString() : "";
            // Slots 262 and 263 echo the total K and the equivalent length only when the base
            // length in slot 363 is non-zero. Otherwise they are blank.
            connectorItem.Data[262] = CalculationHelper.ToDouble(connectorItem.Data[363]) != 0 ? CalculationHelper.ToDouble(connectorItem.Data[312]).ToString() : "";
            connectorItem.Data[263] = CalculationHelper.ToDouble(connectorItem.Data[363]) != 0 ? CalculationHelper.ToDouble(connectorItem.Data[313]).ToString() : "";
            // Only the exact text "Forward" in slot 6 updates slot 114. For any other direction,
            // slot 114 keeps whatever it held before.
            if (connectorItem.Data[6] == "Forward")
            {
                // These are exact string tests on slot 110: LIQUID takes 135, VAPOR takes 155, and
                // 2PH takes 185. Any other phase, including "Error" from prnnRatesAndPhase, stores
                // the fixed message string instead of a number.
                connectorItem.Data[114] = connectorItem.Data[110].ToString() == "LIQUID" ? CalculationHelper.ToDouble(connectorItem.Data[135]).ToString() :
                                    connectorItem.Data[110].ToString() == "VAPOR" ? CalculationHelper.ToDouble(connectorItem.Data[155]).ToString() :
                                    connectorItem.Data[110].ToString() == "2PH" ? CalculationHelper.ToDouble(connectorItem.Data[185]).ToString() :
                                    "Phase 지정 오류";
            }
            // Slots 107–109 carry slots 2–4 through ToStringCustom.
            connectorItem.Data[107] = CalculationHelper.ToStringCustom(connectorItem.Data[2]).ToString();
            connectorItem.Data[108] = CalculationHelper.ToStringCustom(connectorItem.Data[3] == "" ? "" : connectorItem.Data[3]).ToString();
            connectorItem.Data[109] = CalculationHelper.ToStringCustom(connectorItem.Data[4] == "" ? "" : connectorItem.Data[4]).ToString();
            // Slot 149 holds the friction factor that slot 136 used. The chosen string is copied
            // without being parsed again.
            connectorItem.Data[149] = connectorItem.Data[142] == "Laminar" ? connectorItem.Data[146] : connectorItem.Data[147];
        }

        /// <summary>
        /// Margined rate (130) and the phase (110) it gives; the Run gives every pipe these before
        /// its first round too, as prliRatesAndPhase does for prli.
        /// </summary>
        private void prnnRatesAndPhase(DrawingItem connectorItem)
        {
            // The margined rate is slot 125 × (1 + slot 126 / 100); for example, 100 with a 10
            // margin gives 110. A zero in slot 125 leaves slot 130 blank, and the phase test below
            // then parses that blank.
            connectorItem.Data[130] = CalculationHelper.ToDouble(connectorItem.Data[125]) != 0 ? (CalculationHelper.ToDouble(connectorItem.Data[125]) * (1 + CalculationHelper.ToDouble(connectorItem.Data[126]) / 100)).ToString() : "";
            // The phase is set to "LIQUID" whenever the design flow is non-zero, otherwise to
            // "Error". The branches of prnnCalculations2 key off this value.
            connectorItem.Data[110] = CalculationHelper.ToDouble(connectorItem.Data[130]) != 0 ? "LIQUID" : "Error";
        }
    }
}
