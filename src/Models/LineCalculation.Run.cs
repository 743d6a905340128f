/*
 * Runs one full pressure calculation over the drawing. It clears computed pressures, lets each
 * equipment type do its first-stage calculation and sets pipe elevations. It then repeats a round
 * that carries pressure through each pipe and the items at its two ends, until pipe pressures stop
 * changing and shape states settle, or a round limit is reached. All values are strings in each
 * item's Data list, so the stages pass results to each other only through those slots. Calls to
 * the item calculation classes and the UI go through synchronous Dispatcher.Invoke, so each call
 * finishes before the next step reads the slots. A cancelled token makes Run return at its next
 * check and skips every later step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using OBLELIX.Helpers;
using OBLELIX.ViewModels;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        // Set by the main window when it is created; the calculations log through it.
        public static MainWindow MainWin;
        /// <summary>
        /// Assigned from the token argument at the start of each Run; the checks inside Run read
        /// the argument itself.
        /// </summary>
        private CancellationToken _token;
        // Pressure pair (Data[113], Data[114]) of one pipe, kept before and after a round.
        private sealed record lm<T1, T2>(T1 Val113, T2 Val114);

        /// <summary>
        /// Expects allItems to hold every drawing item, shapes and pipes alike: pipes are picked
        /// out of it, and inlet and outlet items are looked up in it by their Data[2] name. Items
        /// are changed in place and nothing is returned.
        /// </summary>
        public void Run(List<DrawingItem> allItems, CancellationToken token)
        {
            // MainWin is a static field that is dereferenced here without a null check, so it must
            // be assigned before Run is first called or this line throws NullReferenceException.
            MainWin.LogAutoCaller();
            // Called before any Data slot is overwritten, with a fixed message string.
            WinHelper.MarkDirty("Shape new added from palette");
            _token = token;
            // Get the drawing items relevant to the app.
            var prliItems = allItems.Where(OffPageConnectionCore.IsPhysicalPipe).ToList();

            // ✅ Save the current time (Manual refresh time)
            AppSettings.GlobalProjectData.UserSetItem.Data[57] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // オン計算：フレーム毎の｢必要配管長」設定（必要配管長でスロットが空いていたらオフ、必要配管長が存在していたらオンで設定）
            Connector3DRenderer.UpdateRequiredPipeLengthsForRun(allItems);

            //**************************************
            // Perform initialization.
            //**************************************
            foreach (var prlinn in prliItems)
            {
                // Every pipe starts a run with both pressures undetermined. The convergence check
                // counts "<empty>" as not settled, so a pipe that no round ever reaches keeps
                // forcing new rounds until the round limit.
                prlinn.Data[113] = "<empty>"; // At the time of update, initialise with <empty>.
                prlinn.Data[114] = "<empty>"; // At the time of update, initialise with <empty>.

                // Slots 212 and 215 are cleared to an empty string instead of "<empty>", so they
                // start blank rather than marked undetermined.
                prlinn.Data[212] = "";   // At the time of update, initialise with an empty string.
                prlinn.Data[215] = "";   // At the time of update, initialise with an empty string.

                // The kind of pipe is chosen by the prefix of Data[1]. A prefix matching neither
                // "prli" nor "prnn" gets only the slot resets in this loop.
                if (prlinn.Data[1].StartsWith("prli"))
                {
                    // The first-stage pipe calculation runs after the pressure slots are reset, so
                    // it never sees pressures left over from an earlier run.
                    prliCalculations1(prlinn); // Calculations performed on PRLI only.
                    prliRatesAndPhase(prlinn); // Rates and phase before the first round: Head/Curve pumps and compressors read them.
                }

                if (prlinn.Data[1].StartsWith("prnn"))
                {
                    // Mirrors the prli branch for prnn pipes, with the same order: first-stage
                    // calculation, then rates and phase.
                    prnnCalculations1(prlinn); // Calculations performed on PRNN only.
                    prnnRatesAndPhase(prlinn); // Rates and phase before the first round: Head/Curve pumps and compressors read them.
                }

                // These resets come after the first-stage calculations, so anything those
                // calculations wrote to slots 148 and 152 is replaced by "<empty>" here.
                prlinn.Data[148] = "<empty>"; // Default 0 → <empty>
                prlinn.Data[152] = "<empty>"; // Default 0 → <empty>
            }

            // Shapes are items whose Data[0] starts with "SHP"; pipes from the list above are not
            // revisited here unless they also carry that marker.
            foreach (var SHP in allItems.Where(x => x.Data[0].StartsWith("SHP")))
            {
                // Returning here leaves the pipes already reset while the shapes are half done.
                // The finish timestamp in slot 58 and the view refresh are also skipped.
                if (token.IsCancellationRequested) {  return; }
                // For every shape other than the four vessel types, the computed inlet, outlet and
                // pressure-drop slots are cleared unless the matching flag slot says the user
                // entered that value. An entered value survives into the calculation; a computed
                // one is rebuilt from "<empty>".
                if (!SHP.Data[1].StartsWith("vdru") & !SHP.Data[1].StartsWith("colu") & !SHP.Data[1].StartsWith("hdru") & !SHP.Data[1].StartsWith("tank"))
                {
                    if(SHP.Data[1098] != "INLET_ENTERED")     { SHP.Data[1101] = "<empty>"; }
                    if(SHP.Data[1099] != "OUTLET_ENTERED")    { SHP.Data[1102] = "<empty>"; }
                    if(SHP.Data[1100] != "PRESSDROP_ENTERED") { SHP.Data[1103] = "<empty>"; }
                }
                // A hexr shape has a second set of the same three entered-value flags and results,
                // 1198–1203 beside 1098–1103. Both sets are cleared here under the same rule.
                if (SHP.Data[1].StartsWith("hexr"))
                {
                    if(SHP.Data[1198] != "INLET_ENTERED")     { SHP.Data[1201] = "<empty>"; }
                    if(SHP.Data[1199] != "OUTLET_ENTERED")    { SHP.Data[1202] = "<empty>"; }
                    if(SHP.Data[1200] != "PRESSDROP_ENTERED") { SHP.Data[1203] = "<empty>"; }
                }
                // Vessel types keep only one operating value, slot 1109, which is cleared unless
                // slot 1107 marks it as entered.
                if (SHP.Data[1].StartsWith("vdru") || SHP.Data[1].StartsWith("colu") || SHP.Data[1].StartsWith("hdru") || SHP.Data[1].StartsWith("tank"))
                {
                    if(SHP.Data[1107] != "OPER_ENTERED") { SHP.Data[1109] = "<empty>"; }
                } 
                // First-stage shape calculations run on the UI thread through a synchronous
                // Invoke, one call per shape. The prefixes are checked with separate ifs, so a
                // Data[1] matching more than one prefix would run each matching calculation.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (SHP.Data[1].StartsWith("batl")) { batlWindow.batlCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("flow")) { flowWindow.flowCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("chek")) { chekWindow.chekCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("stra")) { straWindow.straCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("hets")) { hetsWindow.hetsCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("bran")) { branWindow.branCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("redu")) { reduWindow.reduCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("pump")) { pumpWindow.pumpCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("comp")) { compWindow.compCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("vdru")) { vdruWindow.vdruCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("tank")) { tankWindow.tankCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("colu")) { coluWindow.coluCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("hdru")) { hdruWindow.hdruCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("cvlv")) { cvlvWindow.cvlvCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("mvlv")) { mvlvWindow.mvlvCalculations1(SHP); }
                    if (SHP.Data[1].StartsWith("hexr")) { hexrWindow.hexrCalculations1(SHP); }
                });

            }

            //**************************************
            // Determine elevation.
            //**************************************
            foreach (var prlinn in prliItems)
            {
                // Elevation is set for pipes only, once per run and before any round, so each
                // round reads the same elevation values.
                GetElevation(allItems, prlinn); // Determine elevation at the time of calculation.
            }

            //**************************************
            // Solve the network calculations.
            //**************************************
            var pipeItemsCount = int.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[51]);
            // The threshold plays two roles in the rounds: it is the limit on relative pressure
            // change, and it is added to the denominator of that change. double.Parse throws when
            // slot 52 is not a number, and likewise int.Parse for slot 51 just above.
            var threshold = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[52]);
            // Counts the completed rounds. After the loop it holds the number of rounds run, which
            // is written to the uass01 shape.
            var currentIteration = 0;
            var isThresholdExceeded = true;

            // Slot 51 caps the number of rounds. If it is 0 or negative the body never runs, no
            // pressure is propagated, and 0 is reported as the round count.
            while (currentIteration < pipeItemsCount)
            {
                // Cancellation is checked once per round here and again for each pipe below. A
                // return at either point skips the final calculations and refreshes.
                if (token.IsCancellationRequested) { return; }
                currentIteration++;

                // ① Reset the flag before the calculation.
                isThresholdExceeded = false;

                // ② Print the iteration header.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Invoked synchronously, so the header is printed before any of this round's
                    // pipe output.
                    MainWin?.PrintIterationHeader(currentIteration);
                });

                // ③ Before the calculation, store the pressure values in a dictionary (a) by each row's ID.
                var dictPressurePre = prliItems.ToDictionary(
                    x => x.Data[2],
                    x => new lm<string, string>(x.Data[113], x.Data[114]) // Value113, Value114
                );
                
                // ④ Propagate the pressures along each pipe according to its direction.
                foreach (var prlinn in prliItems)
                {
                    // A return mid-round leaves some pipes holding this round's pressures and
                    // others the previous round's.
                    if (token.IsCancellationRequested) { return; }
                    
                    // Only the exact strings "Reverse" and "Forward" are acted on. A null or other
                    // direction skips the pipe, its pressures stay "<empty>", and the convergence
                    // check then forces rounds up to the limit.
                    string direction = prlinn.Data[6]?.Trim();

                    string InShapeName = prlinn.Data[381]?.Trim();
                    string OutShapeName = prlinn.Data[382]?.Trim();
                    // Slots 381 and 382 hold the Data[2] names of the items at the pipe's inlet
                    // and outlet ends. A pipe missing either name is skipped for this round.
                    if (string.IsNullOrWhiteSpace(InShapeName) || string.IsNullOrWhiteSpace(OutShapeName)) continue;

                    // Candidates must have a Data list long enough for the slots used later, so
                    // shorter items are never matched. If several items share the name, the first
                    // in allItems is used.
                    var InletItem = allItems.FirstOrDefault(x => x.Data.Count > 1101 && x.Data[2] == InShapeName);
                    var OutletItem = allItems.FirstOrDefault(x => x.Data.Count > 1102 && x.Data[2] == OutShapeName);
                    if (InletItem == null || OutletItem == null) continue;


                    // In a reverse-flow pipe the known pressure comes from the outlet item. It is
                    // carried back through the pipe to give the inlet pressure, which is then
                    // written into the inlet item.
                    if (direction == "Reverse")
                    {
                        // The outlet item is recalculated first, so the outlet pressure read next
                        // reflects the pressures other pipes wrote to it earlier in this round.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (OutletItem.Data[1].StartsWith("batl")) { batlWindow.batlCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("flow")) { flowWindow.flowCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("chek")) { chekWindow.chekCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("stra")) { straWindow.straCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hets")) { hetsWindow.hetsCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("bran")) { branWindow.branCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("redu")) { reduWindow.reduCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("cvlv")) { cvlvWindow.cvlvCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("mvlv")) { mvlvWindow.mvlvCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hexr")) { hexrWindow.hexrCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("pump")) { pumpWindow.pumpCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("comp")) { compWindow.compCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("vdru")) { vdruWindow.vdruCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("tank")) { tankWindow.tankCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("colu")) { coluWindow.coluCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hdru")) { hdruWindow.hdruCalculations2(OutletItem, allItems); }
                        });

                        string OutP;
                        // The vessel types hold one pressure per connector, at slot number + 2130,
                        // so the pipe's connector slot on the vessel must be found first.
                        if (OutletItem.Data[1].StartsWith("vdru") || OutletItem.Data[1].StartsWith("hdru") || OutletItem.Data[1].StartsWith("colu") || OutletItem.Data[1].StartsWith("tank"))
                        {
                            int slotNo = FindHydraulicConnectorSlot(allItems, prlinn, OutletItem); // Determine the connector slot.
                            // Example: a connector slot of 3 reads Data[2133]. A slot number below
                            // 3, or one whose index would be past the end of Data, gives an empty
                            // string, which fails the parse below.
                            OutP = (slotNo >= 3 && (slotNo + 2130) < OutletItem.Data.Count) ? (OutletItem.Data[slotNo + 2130]?.Trim() ?? "") : ""; // Get the output pressure.
                        }
                        else if (OutletItem.Data[1].StartsWith("hexr") && string.Equals(prlinn.Data[384], "tube", StringComparison.OrdinalIgnoreCase))	// hexrの場合はチューブの出口圧を使用
                        {
                            // Pipe slot 384 names the outlet-side connector, compared here
                            // case-insensitively. A tube-side hexr connection reads the tube
                            // pressure at 2204 instead of the general 2104.
                            OutP = OutletItem.Data[2204]?.Trim(); // Exit pressure when direction is reverse.
                        }
                        else
                        {
                            // Every other item type, including a hexr connected on its non-tube
                            // side, exposes its pressure toward this pipe at slot 2104.
                            OutP = OutletItem.Data[2104]?.Trim(); // Exit pressure when direction is reverse.
                        }

                        // ---------------------------------------------
                        // UI 
                        // ---------------------------------------------
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The pipe's outlet pressure is replaced only when the read value
                            // parses as a number. Otherwise slot 114 keeps its old value and 113
                            // is not recalculated, so "<empty>" values survive into the check.
                            if (double.TryParse(OutP, out double v))
                            {
                                prlinn.Data[114] = OutP; // Set the outlet pressure of the PRLI.
                                // Works out the other end's pressure, slot 113 here, from the one
                                // just set, according to the pipe's direction.
                                PressureCalculationAsDirection(prlinn); // Calculate according to the direction.
                            }
                        });

                        // Read after the Invoke returns, so it holds the pressure just calculated,
                        // or the old value if the outlet pressure did not parse.
                        var InP = prlinn.Data[113]; // Inlet pressure of the PRLI after the calculation.

                        if (InletItem.Data[1].StartsWith("vdru") || InletItem.Data[1].StartsWith("hdru") || InletItem.Data[1].StartsWith("colu") || InletItem.Data[1].StartsWith("tank"))
                        {
                            int slotNo = FindHydraulicConnectorSlot(allItems, prlinn, InletItem); // Determine the connector slot.
                            if (slotNo >= 3 && (slotNo + 2130) < InletItem.Data.Count)
                            {
                                // Writes into the vessel's own connector slot for this pipe, so
                                // other connectors of the same vessel are untouched.
                                InletItem.Data[slotNo + 2130] = InP; // Set the input pressure.
                            }
                        }
                        else if (InletItem.Data[1].StartsWith("hexr") && string.Equals(prlinn.Data[383], "tube", StringComparison.OrdinalIgnoreCase))	// hexrの場合はチューブの入口圧を設定
                        {
                            // The inlet side uses pipe slot 383 and the tube-inlet slot 2205,
                            // paired with the 384/2204 outlet case above.
                            InletItem.Data[2205] = InP; // Set the input pressure.
                        }
                        else
                        {
                            // Reached for every non-vessel item that is not a tube-side hexr. This
                            // also writes into a hexr connected on its non-tube side.
                            InletItem.Data[2105] = InP; // Set the input pressure.
                        }

                        // ---------------------------------------------
                        // UI 
                        // ---------------------------------------------
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The inlet item is recalculated with its new pressure. Later pipes in
                            // prliItems that touch this item read the result in the same round, so
                            // the order of prliItems affects how fast pressures spread.
                            if (InletItem.Data[1].StartsWith("batl")) { batlWindow.batlCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("flow")) { flowWindow.flowCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("chek")) { chekWindow.chekCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("stra")) { straWindow.straCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hets")) { hetsWindow.hetsCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("bran")) { branWindow.branCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("redu")) { reduWindow.reduCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("cvlv")) { cvlvWindow.cvlvCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("mvlv")) { mvlvWindow.mvlvCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hexr")) { hexrWindow.hexrCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("pump")) { pumpWindow.pumpCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("comp")) { compWindow.compCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("vdru")) { vdruWindow.vdruCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("tank")) { tankWindow.tankCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("colu")) { coluWindow.coluCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hdru")) { hdruWindow.hdruCalculations2(InletItem, allItems); }
                        });

                    }

                    // A separate if rather than else-if, but the two direction strings cannot both
                    // match, so each pipe runs at most one branch per round.
                    if (direction == "Forward")
                    {
                        // An extra cancellation check inside the forward branch, so a request is
                        // seen before this pipe's shape calculations start.
                        if (token.IsCancellationRequested) { return; }

                        // The forward branch mirrors the reverse one: recalculate the inlet item,
                        // read its pressure, carry it through the pipe, write the outlet pressure,
                        // then recalculate the outlet item.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (InletItem.Data[1].StartsWith("batl")) { batlWindow.batlCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("flow")) { flowWindow.flowCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("chek")) { chekWindow.chekCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("stra")) { straWindow.straCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hets")) { hetsWindow.hetsCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("bran")) { branWindow.branCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("redu")) { reduWindow.reduCalculations2(InletItem); }
                            if (InletItem.Data[1].StartsWith("cvlv")) { cvlvWindow.cvlvCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("mvlv")) { mvlvWindow.mvlvCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hexr")) { hexrWindow.hexrCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("pump")) { pumpWindow.pumpCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("comp")) { compWindow.compCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("vdru")) { vdruWindow.vdruCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("tank")) { tankWindow.tankCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("colu")) { coluWindow.coluCalculations2(InletItem, allItems); }
                            if (InletItem.Data[1].StartsWith("hdru")) { hdruWindow.hdruCalculations2(InletItem, allItems); }
                        });

                        string InP;
                        if (InletItem.Data[1].StartsWith("vdru") || InletItem.Data[1].StartsWith("hdru") || InletItem.Data[1].StartsWith("colu") || InletItem.Data[1].StartsWith("tank"))
                        {
                            int slotNo = FindHydraulicConnectorSlot(allItems, prlinn, InletItem); // Determine the connector slot.
                            InP = (slotNo >= 3 && (slotNo + 2130) < InletItem.Data.Count) ? (InletItem.Data[slotNo + 2130]?.Trim() ?? "") : ""; // Get the input pressure.
                        }
                        else if (InletItem.Data[1].StartsWith("hexr") && prlinn.Data[383] == "tube")
                        {
                            InP = InletItem.Data[2205]?.Trim(); // Get the input pressure.
                        }
                        else
                        {
                            InP = InletItem.Data[2105]?.Trim();
                        }

                        // ---------------------------------------------
                        // UI 
                        // ---------------------------------------------                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Same guard as in the reverse branch: a value that does not parse
                            // leaves slot 113 and the recalculated 114 unchanged.
                            if (double.TryParse(InP, out double v))
                            {
                                prlinn.Data[113] = InP; // Set the inlet pressure of the PRLI.
                                PressureCalculationAsDirection(prlinn); // Calculate according to the direction.
                            }
                        });

                        // Read after the synchronous Invoke, so it is the outlet pressure just
                        // calculated, or the old value when the inlet pressure did not parse.
                        var OutP = prlinn.Data[114]; // Outlet pressure of the PRLI after the calculation.

                        if (OutletItem.Data[1].StartsWith("vdru") || OutletItem.Data[1].StartsWith("hdru") || OutletItem.Data[1].StartsWith("colu") || OutletItem.Data[1].StartsWith("tank"))
                        {
                            int slotNo = FindHydraulicConnectorSlot(allItems, prlinn, OutletItem); // Determine the connector slot.
                            if (slotNo >= 3 && (slotNo + 2130) < OutletItem.Data.Count)
                            {
                                // Example: a connector slot of 4 writes to Data[2134]. A slot
                                // below 3 or an index past the end of Data writes nothing.
                                OutletItem.Data[slotNo + 2130] = OutP; // Exit pressure when direction is Forward.
                            }
                        }
                        else if (OutletItem.Data[1].StartsWith("hexr") && prlinn.Data[384] == "tube")	// hexrの場合はチューブの出口圧を使用
                        {
                            // The same exact-match "tube" test as in the forward read above, here
                            // on the outlet-side pipe slot 384.
                            OutletItem.Data[2204] = OutP; // Exit pressure when direction is Forward.
                        }
                        else
                        {
                            OutletItem.Data[2104] = OutP;
                        }

                        // ---------------------------------------------
                        // UI 
                        // ---------------------------------------------                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The outlet item is recalculated last, so items further downstream
                            // can read its updated pressure when their own pipes are processed
                            // later in this round.
                            if (OutletItem.Data[1].StartsWith("batl")) { batlWindow.batlCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("flow")) { flowWindow.flowCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("chek")) { chekWindow.chekCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("stra")) { straWindow.straCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hets")) { hetsWindow.hetsCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("bran")) { branWindow.branCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("redu")) { reduWindow.reduCalculations2(OutletItem); }
                            if (OutletItem.Data[1].StartsWith("cvlv")) { cvlvWindow.cvlvCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("mvlv")) { mvlvWindow.mvlvCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hexr")) { hexrWindow.hexrCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("pump")) { pumpWindow.pumpCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("comp")) { compWindow.compCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("vdru")) { vdruWindow.vdruCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("tank")) { tankWindow.tankCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("colu")) { coluWindow.coluCalculations2(OutletItem, allItems); }
                            if (OutletItem.Data[1].StartsWith("hdru")) { hdruWindow.hdruCalculations2(OutletItem, allItems); }
                        });
                    }
                }

                // ⑤ After all calculations, store the final pressure values in a dictionary (b) by each row's ID.
                var dictPressurePost = prliItems.ToDictionary(
                    x => x.Data[2],
                    x => new lm<string, string>(x.Data[113], x.Data[114])
                );
                // ⑥ Compare the pre-calculation and post-calculation pressure values and take the difference.
                // ⑦ If the difference is greater than the threshold… the next round is still needed, so `isThresholdExceeded = true;`
                isThresholdExceeded = false;
                // Both snapshots were built from the same prliItems list, so they hold the same
                // keys. Duplicate Data[2] values make ToDictionary throw before this point. With
                // no pipes this loop does nothing and the round loop ends after one round.
                foreach (var key in dictPressurePre.Keys)
                {
                    // Holds the pipe's pressures from before this round's propagation, taken at
                    // step ③.
                    var preVal = dictPressurePre[key];  // (string Value113, string Value114)
                    // Holds the same pipe's pressures after every pipe in the round has been
                    // processed.
                    var postVal = dictPressurePost[key];

                    // If the value is empty or "<empty>", the value is not determined, and we force another round
                    if (IsEmpty(postVal.Val113) || IsEmpty(postVal.Val114))
                    {
                        // One undetermined pipe is enough to require another round, so the
                        // remaining pipes are not examined.
                        isThresholdExceeded = true;
                        break;
                    }
                    
                    // Compare the valid values using Value113 and Value114, respectively.
                    if (!IsEmpty(preVal.Val113) && !IsEmpty(postVal.Val113))
                    {
                        // Because it is string type, convert it to double type for comparison
                        double.TryParse(preVal.Val113, out double pre113);
                        // TryParse leaves the value at 0 when the text does not parse, so a
                        // non-numeric pressure is compared as 0.
                        double.TryParse(postVal.Val113, out double post113);
                        // Relative change, with the threshold added so a post value of 0 does not
                        // divide by zero. Example: threshold 0.001, pre 100, post 100.5 gives 0.5
                        // / 100.501 ≈ 0.004975, which is above 0.001, so another round runs.
                        var diff113 = Math.Abs((pre113 - post113) / (post113 + threshold));
                        // Uses the same threshold as the tolerance; a change exactly equal to it
                        // counts as converged.
                        if (diff113 > threshold)
                        {
                            isThresholdExceeded = true;
                            break;
                        }
                    }
                    // If Val114 has a valid value
                    if (!IsEmpty(preVal.Val114) && !IsEmpty(postVal.Val114))
                    {
                        // The same relative test is applied to slot 114. Both slot 113 and slot
                        // 114 of each pipe must fall within the threshold.
                        double.TryParse(preVal.Val114, out double pre114);
                        double.TryParse(postVal.Val114, out double post114);
                        // Example: pre 50, post 50.01, threshold 0.001 gives 0.01 / 50.011 ≈
                        // 0.0002, which is within the threshold.
                        var diff114 = Math.Abs((pre114 - post114) / (post114 + threshold));
                        if (diff114 > threshold)
                        {
                            isThresholdExceeded = true;
                            break;
                        }
                    }
                    
                    // Run one more iteration unless every non-opcc SHP state ends with C101 or W101.
                    if (!isThresholdExceeded)
                    {
                        // Evaluated inside the per-pipe loop, so while pressures hold it is
                        // rechecked for each key in turn. Shapes with Data lists too short to have
                        // slot 1091 are left out. An empty set of shapes counts as settled.
                        bool holdersSettled = allItems
                            .Where(x => x.Data.Count > 1091 &&
                                        x.Data[0].StartsWith("SHP") &&
                                        !x.Data[1].StartsWith("opcc", StringComparison.OrdinalIgnoreCase))
                            .All(x =>
                            {
                                // A null state becomes an empty string, which ends with neither
                                // suffix and so keeps the shape unsettled.
                                string oper = x.Data[1091]?.Trim() ?? "";
                                return oper.EndsWith("C101", StringComparison.Ordinal) ||
                                       oper.EndsWith("W101", StringComparison.Ordinal);
                            });
                        // Shape states that have not settled count like a pressure change above
                        // the threshold and force another round, up to the slot-51 limit.
                        if (!holdersSettled)
                        {
                            isThresholdExceeded = true;
                            break;
                        }
                    }
                }

                // ⑧ If isThresholdExceeded is false, terminate the iterative calculation here.
                if (!isThresholdExceeded) { break; }
            }

            // ⑨ Display the actual number of iterations in the `uass01` shape.
            var uass01Item = allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "uass01");
            // Without a uass01 shape the round count is not written anywhere.
            if (uass01Item != null)
            {
                // Array expansion processing: Expand if the data.Count is insufficient
                while (uass01Item.Data.Count <= 56)
                {
                    // Pads the list with empty strings until index 56 exists, so the write below
                    // cannot go out of range.
                    uass01Item.Data.Add("");
                }

                // Holds the rounds actually run. It equals the slot-51 limit when the loop stopped
                // without converging.
                uass01Item.Data[56] = currentIteration.ToString(); // Set the total number of iterations
            }

            // Perform calculations for prli/prnn.
            foreach (var item in prliItems)
            {
                // Final pipe calculations run whether the rounds converged or hit the limit, and
                // this loop has no cancellation check.
                string className = item.Data[1];

                if (className.StartsWith("prli"))
                {
                    prliCalculations3(item);
                }
                if (className.StartsWith("prnn"))
                {
                    prnnCalculations3(item);
                }                
            }

            //**************************************
            // Perform output of the calculation results.
            //**************************************
            // Based on the prli/prnn values, do the final calculation on the target item.
            foreach (var SHP in allItems.Where(x => x.Data[0].StartsWith("SHP")))
            {
                // The last cancellation point. After it, Run always finishes the final
                // calculations, the timestamp and the refresh.
                if (token.IsCancellationRequested) { return; }
                string className = SHP.Data[1];
                // An else-if chain, so each shape runs at most one final calculation: the first
                // prefix that matches. These calls are not wrapped in Dispatcher.Invoke, unlike
                // the earlier stages.
                if (className.StartsWith("batl")) { batlWindow.batlCalculations3(SHP); }
                else if (className.StartsWith("flow")) { flowWindow.flowCalculations3(SHP); }
                else if (className.StartsWith("chek")) { chekWindow.chekCalculations3(SHP); }
                else if (className.StartsWith("stra")) { straWindow.straCalculations3(SHP); }
                else if (className.StartsWith("hets")) { hetsWindow.hetsCalculations3(SHP); }
                else if (className.StartsWith("bran")) { branWindow.branCalculations3(SHP); }
                else if (className.StartsWith("redu")) { reduWindow.reduCalculations3(SHP); }
                else if (className.StartsWith("pump")) { pumpWindow.pumpCalculations3(SHP); }
                else if (className.StartsWith("comp")) { compWindow.compCalculations3(SHP); }
                else if (className.StartsWith("vdru")) { vdruWindow.vdruCalculations3(SHP); }
                else if (className.StartsWith("tank")) { tankWindow.tankCalculations3(SHP); }
                else if (className.StartsWith("colu")) { coluWindow.coluCalculations3(SHP); }
                else if (className.StartsWith("hdru")) { hdruWindow.hdruCalculations3(SHP); }
                else if (className.StartsWith("cvlv")) { cvlvWindow.cvlvCalculations3(SHP); }
                else if (className.StartsWith("mvlv")) { mvlvWindow.mvlvCalculations3(SHP); }
                else if (className.StartsWith("hexr")) { hexrWindow.hexrCalculations3(SHP); }
            }

            // Written only when the run was not cancelled, so slot 58 later than slot 57 marks a
            // completed calculation.
            AppSettings.GlobalProjectData.UserSetItem.Data[58] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Every refresh runs in one synchronous Invoke at Background priority, so Run does not
            // return until all views are updated.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Matched by a case-sensitive "opcc" prefix, while the grid refresh below matches
                // prefixes case-insensitively.
                foreach (var itemOPCC in allItems.Where(x => x.Data[1].StartsWith("opcc")))
                {
                    // A state of opccR101, in any letter case, becomes opccC101 after a completed
                    // run. Other states are left as they are.
                    if (string.Equals(itemOPCC.Data[1091], "opccR101", StringComparison.OrdinalIgnoreCase))
                    {
                        itemOPCC.Data[1091] = "opccC101";
                    }
                    // Applies the opcc item's state, including one just changed, for every opcc
                    // item.
                    opccWindow.ApplyOpccState(itemOPCC);
                }

                // All opened item popups mirror the same Data slots as the app grid;
                // push the calculation results here after the pressure loop completes.
                RefreshAllOpenItemWindows();
                // The workbook views are refreshed only when one is active; the null-conditional
                // call skips them otherwise.
                PipeWorkbookView.Active?.PipeworkRefreshFromData();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshFromData();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshFromData();

                // Refresh prli
                foreach (var itemPRLI in allItems.Where(x => x.Data[1].StartsWith("prli")))
                {
                    // Each of the per-type loops from here pushes the item's final Data slots into
                    // that type's state, one type at a time.
                    prliWindow.ApplyPrliState(itemPRLI);
                }
                // Refresh prnn
                foreach (var itemPRNN in allItems.Where(x => x.Data[1].StartsWith("prnn")))
                {
                    prnnWindow.ApplyPrnnState(itemPRNN);
                }
                // Refresh batl
                foreach (var itemBATL in allItems.Where(x => x.Data[1].StartsWith("batl")))
                {
                    batlWindow.ApplyBatlState(itemBATL);
                }
                // Refresh flow
                foreach (var itemFLOW in allItems.Where(x => x.Data[1].StartsWith("flow")))
                {
                    flowWindow.ApplyFlowState(itemFLOW);
                }
                // Refresh chek
                foreach (var itemCHEK in allItems.Where(x => x.Data[1].StartsWith("chek")))
                {
                    chekWindow.ApplyChekState(itemCHEK);
                }
                //Refresh stra
                foreach (var itemSTRA in allItems.Where(x => x.Data[1].StartsWith("stra")))
                {
                    straWindow.ApplyStraState(itemSTRA);
                }
                // Refresh hets
                foreach (var itemHETS in allItems.Where(x => x.Data[1].StartsWith("hets")))
                {
                    hetsWindow.ApplyHetsState(itemHETS);
                }
                // Refresh bran
                foreach (var itemBRAN in allItems.Where(x => x.Data[1].StartsWith("bran")))
                {
                    branWindow.ApplyBranState(itemBRAN);
                }
                // Refresh redu
                foreach (var itemREDU in allItems.Where(x => x.Data[1].StartsWith("redu")))
                {                   
                    reduWindow.ApplyReduState(itemREDU);
                }
                // Refresh pump
                foreach (var itemPUMP in allItems.Where(x => x.Data[1].StartsWith("pump")))
                {
                    pumpWindow.ApplyPumpState(itemPUMP);
                }
                // Refresh comp
                foreach (var itemCOMP in allItems.Where(x => x.Data[1].StartsWith("comp")))
                {
                    compWindow.ApplyCompState(itemCOMP);
                }
                // Refresh vdru
                foreach (var itemVDRU in allItems.Where(x => x.Data[1].StartsWith("vdru")))
                {
                    vdruWindow.ApplyVdruState(itemVDRU);
                }
                // Refresh tank
                foreach (var itemTANK in allItems.Where(x => x.Data[1].StartsWith("tank")))
                {
                    tankWindow.ApplyTankState(itemTANK);
                }
                // Refresh colu
                foreach (var itemCOLU in allItems.Where(x => x.Data[1].StartsWith("colu")))
                {
                    coluWindow.ApplyColuState(itemCOLU);
                }
                // Refresh hdru
                foreach (var itemHDRU in allItems.Where(x => x.Data[1].StartsWith("hdru")))
                {
                    hdruWindow.ApplyHdruState(itemHDRU);
                }
                // Refresh cvlv
                foreach (var itemCVLV in allItems.Where(x => x.Data[1].StartsWith("cvlv")))
                {
                    cvlvWindow.ApplyCvlvState(itemCVLV);
                }
                // Refresh mvlv
                foreach (var itemMVLV in allItems.Where(x => x.Data[1].StartsWith("mvlv")))
                {
                    mvlvWindow.ApplyMvlvState(itemMVLV);
                }
                // Refresh hexr
                foreach (var itemHEXR in allItems.Where(x => x.Data[1].StartsWith("hexr")))
                {
                    hexrWindow.ApplyHexrState(itemHEXR);
                }

                // After the pressure calculation, refresh the data grid rows of item types set to visible.
                var showHideItemPrefixes = new (string Prefix, int SlotIndex)[]
                {
                    ("prli", 703), ("prnn", 718), ("batl", 733), ("pump", 748),
                    ("bran", 763), ("vdru", 778), ("hdru", 793), ("colu", 808),
                    ("comp", 823), ("hets", 838), ("hexr", 853), ("tank", 868),
                    ("cvlv", 883), ("flow", 898), ("mvlv", 913), ("chek", 928),
                    ("stra", 943), ("redu", 958), ("opcc", 973)
                };
                // The grid refresh runs only when the application's main window is a MainWindow;
                // otherwise it is skipped while the rest of the refresh still runs.
                if (Application.Current.MainWindow is MainWindow mainWin)
                {
                    foreach (var SHP in allItems)
                    {
                        // Items with an empty type marker in Data[0] are skipped here.
                        if (!string.IsNullOrEmpty(SHP.Data[0]) && SHP.Data.Count >= 2)
                        {
                            foreach (var entry in showHideItemPrefixes)
                            {
                                // Prefixes are matched case-insensitively against Data[1], and the
                                // first match decides which visibility slot is used.
                                if (SHP.Data[1].StartsWith(entry.Prefix, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Reads the visibility slot for this item type in the project
                                    // settings. A missing slot or any value other than "visible"
                                    // leaves the row unrefreshed.
                                    if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > entry.SlotIndex &&
                                        AppSettings.GlobalProjectData.UserSetItem.Data[entry.SlotIndex] == "visible")
                                    {
                                        // The row is found by the item's Data[2] name, the same
                                        // name pipes use in slots 381 and 382.
                                        mainWin.RefreshDataGrid(SHP.Data[2], true, true);
                                    }
                                    // Stops at the first matching prefix, so each item is
                                    // refreshed at most once.
                                    break;
                                }
                            }
                        }

                    }
                }

                // Refresh the 3D view from the updated data.
                Win3DRender.Active?.Render3DRefreshFromData();

                // Determine again whether it can run
                UpdateRunButtonEnabledStatus(allItems);

                // After the calculation, refresh the pressure tables of the main window.
                (Application.Current.MainWindow as MainWindow)?.RefreshAllPressureDataGrids();
            }, System.Windows.Threading.DispatcherPriority.Background);


            // Internal helper: determine whether Value is empty or "<empty>"
            bool IsEmpty(string val)
            {
                // Whitespace-only text counts as empty along with null, "" and "<empty>", so any
                // of these marks a pressure as not yet determined.
                return string.IsNullOrWhiteSpace(val) || val == "<empty>";
            }
        }
    }
}
