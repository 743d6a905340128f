/*
 * Works out, for an item's inlet, outlet and pressure-drop values, which are fixed and which one
 * is derived. It does this through string markers kept at fixed positions in the item's Data list,
 * where "<empty>" means unset. The same decision runs twice: first over connected lines not
 * flagged "tube" (slots 1090–1100), then over tube-flagged lines (slots 1190–1200).
 * CanInputPressureDrop later reads those lock slots to decide whether a pressure drop may be
 * typed. The other methods use the module prefix in Data[1] to pick per-module error checks and
 * calculations, and the error checks end with OPCC and open-window refreshes.
 */
using System.Windows;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// Sorts the connected lines into outlet and inlet candidates and marks single connections
        /// in the item's slots. It records an error code and warns when more than one line
        /// converges on a side. Otherwise it picks the locks and the equation from which slots are
        /// filled. The non-tube pass can return early, which skips the tube pass for that call. The
        /// tube pass always runs to the end.
        /// </summary>
        public void SelectHexrCalculationDirection(DrawingItem shp, List<DrawingItem> outletPrlinns, 
                                                   List<DrawingItem> inletPrlinns)
        {
            MainWin.LogAutoCaller ();
            // Outlets test their side flag at 383 and inlets at 384. The comparison ignores case,
            // so a line whose flag is "Tube" or "TUBE" is dropped here and picked up by the tube
            // pass below.
            var outletPrllnsS1 = outletPrlinns.Where(x => !string.Equals(x.Data[383], "tube", StringComparison.OrdinalIgnoreCase)).ToList();
            // Only outlet lines whose direction in Data[6] is "Reverse" count, and only inlet
            // lines marked "Forward". Lines with any other direction are ignored by both passes.
            var outletPrllns = outletPrllnsS1.Where(x => string.Equals(x.Data[6], "Reverse", StringComparison.OrdinalIgnoreCase)).ToList();
            
            var inletPrllnsS2 = inletPrlinns.Where(x => !string.Equals(x.Data[384], "tube", StringComparison.OrdinalIgnoreCase)).ToList();
            var inletPrllns = inletPrllnsS2.Where(x => string.Equals(x.Data[6], "Forward", StringComparison.OrdinalIgnoreCase)).ToList();
            
            // A count of exactly one marks the slot, but nothing here resets it. A marker written
            // by an earlier call stays in place if the count later falls to zero.
            if (outletPrllns.Count == 1)
            {
                shp.Data[1099] = "OUTLET";
            }
            if (inletPrllns.Count == 1)
            {
                shp.Data[1098] = "INLET";
            }
            // The outlet check comes before the inlet check. With two outlets and two inlets, only
            // S112 is recorded and only the downstream warning is shown.
            if (outletPrllns.Count > 1)     
            {
                // The code is compared before it is written, so the warning appears only when the
                // error code changes. Repeated calls with the same fault stay silent until slot
                // 1090 holds something else.
                if (shp.Data[1090] != "S112") //S112 = wrg upstr struc
                {
                    shp.Data[1090] = "S112";
                    MessageBox.Show("The downstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                    "Wrong upstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    // If the main window is not a MainWindow, this returns before leaving connect
                    // mode. Either way the method ends without running the tube pass.
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
                // This return also skips the tube-side pass, so a non-tube convergence fault
                // leaves slots 1190–1200 untouched for this call.
                return;
            }
            else if (inletPrllns.Count > 1)  
            {
                if (shp.Data[1090] != "S111") //S111 = wrg upstr struc
                {
                    shp.Data[1090] = "S111";
                    MessageBox.Show("The upstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                    "Wrong upstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
                return;
            }
            else if (outletPrllns.Count >= 1 && inletPrllns.Count >= 1
                && shp.Data[1100] == "PRESSDROP_ENTERED")
            {
                // This branch is reached only when each count is at most one. It therefore fires
                // for exactly one outlet, one inlet and a pressure drop entered in 1100, which
                // leaves all three values fixed at once.
                if (shp.Data[1090] != "S113") //S113 = wrg upstr struc
                {
                    shp.Data[1090] = "S113";
                    MessageBox.Show("The upstream or downstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or downstream or not specified pressure drop.",
                                    "Wrong upstream & downstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
                return;
            }
            else
            {
                // First-lock step, only for items whose Data[0] starts with "SHP" and whose two
                // lock slots are both unset. When exactly one of 1098, 1099 and 1100 is set, it
                // records which one. For example, 1098 "INLET" with the others "<empty>" gives
                // 1096 "LOCK_IN". Once 1096 is filled, later calls skip this step.
                if (shp.Data[0].StartsWith("SHP") &&
                    shp.Data[1096] == "<empty>" && shp.Data[1097] == "<empty>")
                {
                    if (shp.Data[1098] == "INLET" && shp.Data[1099] == "<empty>" &&
                        shp.Data[1100] == "<empty>")
                    {
                        shp.Data[1096] = "LOCK_IN"; 
                    }
                    else if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "<empty>" &&
                             shp.Data[1100] == "<empty>")
                    {
                        shp.Data[1096] = "LOCK_OUT";
                    }
                    else if (shp.Data[1100] == "PRESSDROP" && shp.Data[1098] == "<empty>" &&
                             shp.Data[1099] == "<empty>")
                    {
                        shp.Data[1096] = "LOCK_PD";
                    }
                }
                // Equation step: two filled slots, plain or "_ENTERED", pick the formula in 1095
                // and the lock in 1097, and fill the third slot with its plain marker. The first
                // match wins and the inlet/outlet pairs are tested first. So when both are set,
                // pressure drop is derived whatever 1100 holds. A filled 1097 makes later calls
                // skip this step.
                if (shp.Data[0].StartsWith("SHP") && shp.Data[1097] == "<empty>")
                {
                    if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "INLET_ENTERED")
                    {
                        // Each of the four locks written by these pressure-drop branches is one
                        // that CanInputPressureDrop treats as forbidding a typed pressure drop.
                        shp.Data[1095] = "PD=IN-OUT";
                        shp.Data[1097] = "LOCK_OUT_PD";
                        shp.Data[1100] = "PRESSDROP";
                    }
                    else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1098] == "INLET")
                    {
                        shp.Data[1095] = "PD=IN-OUT";
                        shp.Data[1097] = "LOCK_IN_PD";
                        shp.Data[1100] = "PRESSDROP";
                    }
                    else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1098] == "INLET_ENTERED")
                    {
                        shp.Data[1095] = "PD=IN-OUT";
                        shp.Data[1097] = "LOCK_PD";
                        shp.Data[1100] = "PRESSDROP";
                    }
                    else if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "INLET")
                    {
                        shp.Data[1095] = "PD=IN-OUT";
                        shp.Data[1097] = "LOCK_ALL";
                        shp.Data[1100] = "PRESSDROP";
                    }
                    else if (shp.Data[1099] == "OUTLET" && shp.Data[1100] == "PRESSDROP_ENTERED")
                    {
                        // This family derives the inlet. For example, 1099 "OUTLET" with 1100
                        // "PRESSDROP_ENTERED" gives 1095 "IN=OUT+PD", 1097 "LOCK_IN_OUT" and 1098
                        // "INLET".
                        shp.Data[1095] = "IN=OUT+PD";
                        shp.Data[1097] = "LOCK_IN_OUT";
                        shp.Data[1098] = "INLET";
                    }
                    else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1100] == "PRESSDROP")
                    {
                        shp.Data[1095] = "IN=OUT+PD";
                        shp.Data[1097] = "LOCK_IN_PD";
                        shp.Data[1098] = "INLET";
                    }
                    else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1100] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1095] = "IN=OUT+PD";
                        shp.Data[1097] = "LOCK_IN";
                        shp.Data[1098] = "INLET";
                    }
                    else if (shp.Data[1099] == "OUTLET" && shp.Data[1100] == "PRESSDROP")
                    {
                        shp.Data[1095] = "IN=OUT+PD";
                        shp.Data[1097] = "LOCK_ALL";
                        shp.Data[1098] = "INLET";
                    }
                    else if (shp.Data[1098] == "INLET" && shp.Data[1100] == "PRESSDROP_ENTERED")
                    {
                        // This family derives the outlet. The lock in 1097 depends on which of the
                        // inlet and pressure-drop markers carry the "_ENTERED" suffix. Both plain
                        // markers give "LOCK_ALL".
                        shp.Data[1095] = "OUT=IN-PD";
                        shp.Data[1097] = "LOCK_IN_OUT";
                        shp.Data[1099] = "OUTLET";
                    }
                    else if (shp.Data[1098] == "INLET_ENTERED" && shp.Data[1100] == "PRESSDROP")
                    {
                        shp.Data[1095] = "OUT=IN-PD";
                        shp.Data[1097] = "LOCK_IN_OUT";
                        shp.Data[1099] = "OUTLET";
                    }
                    else if (shp.Data[1098] == "INLET_ENTERED" && shp.Data[1100] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1095] = "OUT=IN-PD";
                        shp.Data[1097] = "LOCK_OUT";
                        shp.Data[1099] = "OUTLET";
                    }
                    else if (shp.Data[1098] == "INLET" && shp.Data[1100] == "PRESSDROP")
                    {
                        shp.Data[1095] = "OUT=IN-PD";
                        shp.Data[1097] = "LOCK_ALL";
                        shp.Data[1099] = "OUTLET";
                    }
                }
            }

            /*For Tube Side Calculations*/
            var outletPrllnsS11 = outletPrlinns.Where(x => string.Equals(x.Data[383], "tube", StringComparison.OrdinalIgnoreCase)).ToList();
            // The tube pass repeats the steps above with the side filter inverted, keeping only
            // lines flagged "tube", and with every slot shifted by 100. For example, the outlet
            // marker goes to 1199 instead of 1099, and the error code goes to 1190.
            var outletPrllnsS12 = outletPrllnsS11.Where(x => string.Equals(x.Data[6], "Reverse", StringComparison.OrdinalIgnoreCase)).ToList();

            var inletPrllnsS21 = inletPrlinns.Where(x => string.Equals(x.Data[384], "tube", StringComparison.OrdinalIgnoreCase)).ToList();/*For Tube Side Calculations*/
            var inletPrllnsS22 = inletPrllnsS21.Where(x => string.Equals(x.Data[6], "Forward", StringComparison.OrdinalIgnoreCase)).ToList();

            // As in the non-tube pass, single connections set markers here and nothing clears
            // them.
            if (outletPrllnsS12.Count == 1)
            {
                shp.Data[1199] = "OUTLET";
            }
            if (inletPrllnsS22.Count == 1)
            {
                shp.Data[1198] = "INLET";
            }
            // These error branches have no return of their own. The if/else chain is the last
            // statement, so the method ends after the warning either way.
            if (outletPrllnsS12.Count > 1)    
            {
                // Slot 1190 keeps a tube-side error code separate from the non-tube one in 1090.
                // The same code can therefore be warned about once for each side.
                if (shp.Data[1190] != "S112") //S112 = wrg upstr struc
                {
                    shp.Data[1190] = "S112";
                    MessageBox.Show("The downstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                    "Wrong upstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
            }
            else if (inletPrllnsS22.Count > 1) 
            {
                if (shp.Data[1190] != "S111") //S111 = wrg upstr struc
                {
                    shp.Data[1190] = "S111";
                    MessageBox.Show("The upstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                    "Wrong upstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
            }
            else if (outletPrllnsS12.Count >= 1 && inletPrllnsS22.Count >= 1
                && shp.Data[1200] == "PRESSDROP_ENTERED")
            {
                // Fires for exactly one tube outlet, one tube inlet and a tube pressure drop
                // entered in 1200.
                if (shp.Data[1190] != "S113") //S113 = wrg upstr struc
                {
                    shp.Data[1190] = "S113";
                    MessageBox.Show("The upstream or downstream connection of the item " + shp.Data[2] +
                                    " is structurally non-convergent. " +
                                    "This issue can be resolved either by inserting a dummy valve in the upstream or downstream or not specified pressure drop.",
                                    "Wrong upstream & downstream structure or specified pressure condition",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    MainWindow win = Application.Current.MainWindow as MainWindow;
                    if (win == null)
                        return;
                    win.ExitCtrlConnectMode();
                }
            }
            else
            {
                // Tube-side first lock, written to 1196. It is read by the tubeSide branch of
                // CanInputPressureDrop.
                if (shp.Data[0].StartsWith("SHP") &&
                    shp.Data[1196] == "<empty>" && shp.Data[1197] == "<empty>")
                {
                    if (shp.Data[1198] == "INLET" && shp.Data[1199] == "<empty>" &&
                        shp.Data[1200] == "<empty>")
                    {
                        shp.Data[1196] = "LOCK_IN"; 
                    }
                    else if (shp.Data[1199] == "OUTLET" && shp.Data[1198] == "<empty>" &&
                             shp.Data[1200] == "<empty>")
                    {
                        shp.Data[1196] = "LOCK_OUT";
                    }
                    else if (shp.Data[1200] == "PRESSDROP" && shp.Data[1198] == "<empty>" &&
                             shp.Data[1199] == "<empty>")
                    {
                        shp.Data[1196] = "LOCK_PD";
                    }
                }
                // Tube-side equation step, writing the formula to 1195 and the lock to 1197. The
                // branch order matches the non-tube step, so inlet/outlet pairs again take
                // precedence.
                if (shp.Data[0].StartsWith("SHP") && shp.Data[1197] == "<empty>")
                {
                    if (shp.Data[1199] == "OUTLET" && shp.Data[1198] == "INLET_ENTERED")
                    {
                        shp.Data[1195] = "PD=IN-OUT";
                        shp.Data[1197] = "LOCK_OUT_PD";
                        shp.Data[1200] = "PRESSDROP";
                    }
                    else if (shp.Data[1199] == "OUTLET_ENTERED" && shp.Data[1198] == "INLET")
                    {
                        shp.Data[1195] = "PD=IN-OUT";
                        shp.Data[1197] = "LOCK_IN_PD";
                        shp.Data[1200] = "PRESSDROP";
                    }
                    else if (shp.Data[1199] == "OUTLET_ENTERED" && shp.Data[1198] == "INLET_ENTERED")
                    {
                        shp.Data[1195] = "PD=IN-OUT";
                        shp.Data[1197] = "LOCK_PD";
                        shp.Data[1200] = "PRESSDROP";
                    }
                    else if (shp.Data[1199] == "OUTLET" && shp.Data[1198] == "INLET")
                    {
                        shp.Data[1195] = "PD=IN-OUT";
                        shp.Data[1197] = "LOCK_ALL";
                        shp.Data[1200] = "PRESSDROP";
                    }
                    else if (shp.Data[1199] == "OUTLET" && shp.Data[1200] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1195] = "IN=OUT+PD";
                        shp.Data[1197] = "LOCK_IN_OUT";
                        shp.Data[1198] = "INLET";
                    }
                    else if (shp.Data[1199] == "OUTLET_ENTERED" && shp.Data[1200] == "PRESSDROP")
                    {
                        shp.Data[1195] = "IN=OUT+PD";
                        shp.Data[1197] = "LOCK_IN_PD";
                        shp.Data[1198] = "INLET";
                    }
                    else if (shp.Data[1199] == "OUTLET_ENTERED" && shp.Data[1200] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1195] = "IN=OUT+PD";
                        shp.Data[1197] = "LOCK_IN";
                        shp.Data[1198] = "INLET";
                    }
                    else if (shp.Data[1199] == "OUTLET" && shp.Data[1200] == "PRESSDROP")
                    {
                        shp.Data[1195] = "IN=OUT+PD";
                        shp.Data[1197] = "LOCK_ALL";
                        shp.Data[1198] = "INLET";
                    }
                    else if (shp.Data[1198] == "INLET" && shp.Data[1200] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1195] = "OUT=IN-PD";
                        shp.Data[1197] = "LOCK_IN_OUT";
                        shp.Data[1199] = "OUTLET";
                    }
                    else if (shp.Data[1198] == "INLET_ENTERED" && shp.Data[1200] == "PRESSDROP")
                    {
                        shp.Data[1195] = "OUT=IN-PD";
                        shp.Data[1197] = "LOCK_IN_OUT";
                        shp.Data[1199] = "OUTLET";
                    }
                    else if (shp.Data[1198] == "INLET_ENTERED" && shp.Data[1200] == "PRESSDROP_ENTERED")
                    {
                        shp.Data[1195] = "OUT=IN-PD";
                        shp.Data[1197] = "LOCK_OUT";
                        shp.Data[1199] = "OUTLET";
                    }
                    else if (shp.Data[1198] == "INLET" && shp.Data[1200] == "PRESSDROP")
                    {
                        shp.Data[1195] = "OUT=IN-PD";
                        shp.Data[1197] = "LOCK_ALL";
                        shp.Data[1199] = "OUTLET";
                    }
                }
            }
        }


        /// <summary>
        /// Runs each item through the error check of its module, chosen by the first four
        /// characters of Data[1]. It then refreshes OPCC errors and the open item windows. Prefixes
        /// not listed, and strings shorter than four characters that match no case, get no per-item
        /// check but still take part in the refreshes.
        /// </summary>
        public void CheckAllErrorsAndRefreshOpenWindows(List<DrawingItem> itemsToCheck, DrawingItem skipItem = null, List<DrawingItem> opccAllItems = null)
        {
            // Without an explicit full list, OPCC is refreshed against the same items that were
            // checked.
            List<DrawingItem> opccItemsToUpdate = opccAllItems ?? itemsToCheck;

            foreach (var item in itemsToCheck)
            {
                // For example, "pump12" gives "pump" and "cvlv" stays "cvlv". The switch compares
                // exactly, so case must match.
                string key4 = item.Data[1].Length >= 4 ? item.Data[1].Substring(0, 4) : item.Data[1];

                switch (key4)
                {
                    case "batl":
                        batlWindow.CheckBatlErrors(item);
                        break;

                    case "flow":
                        flowWindow.CheckFlowErrors(item);
                        break;

                    case "chek":
                        chekWindow.CheckChekErrors(item);
                        break;

                    case "stra":
                        straWindow.CheckStraErrors(item);
                        break;

                    case "hets":
                        hetsWindow.CheckHetsErrors(item);
                        break;

                    case "bran":
                        branWindow.CheckBranErrors(item);
                        break;

                    case "redu":
                        reduWindow.CheckReduErrors(item);
                        break;

                    case "pump":
                        pumpWindow.CheckPumpErrors(item);
                        break;

                    case "comp":
                        compWindow.CheckCompErrors(item);
                        break;

                    case "prli":
                        prliWindow.CheckPrliErrors(item);
                        break;

                    case "prnn":
                        prnnWindow.CheckPrnnErrors(item);
                        break;

                    case "vdru":
                        vdruWindow.CheckVdruErrors(item);
                        break;

                    case "tank":
                        tankWindow.CheckTankErrors(item);
                        break;

                    case "colu":
                        coluWindow.CheckColuErrors(item);
                        break;

                    case "hdru":
                        hdruWindow.CheckHdruErrors(item);
                        break;

                    case "cvlv":
                        cvlvWindow.CheckCvlvErrors(item);
                        break;

                    case "mvlv":
                        mvlvWindow.CheckMvlvErrors(item);
                        break;

                    case "hexr":
                        hexrWindow.CheckHexrErrors(item);
                        break;
                }
            }

            // OPCC is global, so refresh it against the full item set, not only the changed subset.
            opccWindow.RefreshAllOpccErrors(opccItemsToUpdate);

            // Forwards skipItem, which the ExceptCurrentItem overload sets to the current item and
            // the other callers leave null.
            RefreshAllOpenItemWindows(skipItem);
        }

        /// <summary>
        /// Limits the per-item checks to what CollectAffectedItems returns for the current item.
        /// The full list is still handed on for the OPCC refresh.
        /// </summary>
        public void CheckAllErrorsAndRefreshOpenWindowsLocal(List<DrawingItem> allItems, DrawingItem currentItem)
        {
            var affectedItems = CollectAffectedItems(allItems, currentItem);
            CheckAllErrorsAndRefreshOpenWindows(affectedItems, null, allItems);
        }

        /// <summary>
        /// Merges the affected sets of several current items so that each affected item is checked
        /// once. Null inputs, or no affected items, return before any check or refresh is done.
        /// </summary>
        public void CheckAllErrorsAndRefreshOpenWindowsLocal(List<DrawingItem> allItems, IEnumerable<DrawingItem> currentItems)
        {
            if (allItems == null || currentItems == null)
                return;

            // Union affected sets across all current items (dedupe by stable key)
            var byKey = new Dictionary<string, DrawingItem>(StringComparer.Ordinal);

            // Items with null or empty Data are skipped because their key slot cannot be read.
            foreach (var cur in currentItems.Where(x => x?.Data != null && x.Data.Count > 0))
            {
                var affected = CollectAffectedItems(allItems, cur);
                foreach (var a in affected)
                {
                    if (a?.Data == null || a.Data.Count == 0) continue;

                    // Data[0] is the preferred key. When it is blank, Data[2] is used if present.
                    // Otherwise a new Guid is used, which never matches, so such items are never
                    // merged.
                    string key = a.Data[0];
                    if (string.IsNullOrWhiteSpace(key))
                        key = a.Data.Count > 2 ? a.Data[2] : Guid.NewGuid().ToString();

                    // The first item seen for a key is kept and later duplicates are dropped.
                    if (!byKey.ContainsKey(key))
                        byKey.Add(key, a);
                }
            }

            if (byKey.Count == 0)
                return;

            CheckAllErrorsAndRefreshOpenWindows(byKey.Values.ToList(), null, allItems);
        }

        /// <summary>
        /// Same narrowing as the single-item Local overload, but the current item is passed as
        /// skipItem for the window refresh.
        /// </summary>
        public void CheckAllErrorsAndRefreshOpenWindowsLocalExceptCurrentItem(List<DrawingItem> allItems, DrawingItem currentItem)
        {
            var affectedItems = CollectAffectedItems(allItems, currentItem);
            CheckAllErrorsAndRefreshOpenWindows(affectedItems, currentItem, allItems);
        }

        /// <summary>
        /// Reads a slot without throwing. A null item or Data list, a negative or too-large index,
        /// or a null entry all give "". Values are trimmed, so " pump " comes back as "pump".
        /// </summary>
        public static string SafeGet(DrawingItem item, int index)
        {
            if (item?.Data == null)
                return "";

            if (index < 0 || index >= item.Data.Count)
                return "";

            return item.Data[index]?.Trim() ?? "";
        }

        /// <summary>
        /// Treats null, whitespace and the "&lt;empty&gt;" marker in any letter case as empty. So
        /// "&lt;EMPTY&gt;" and "   " both return true.
        /// </summary>
        public static bool IsEmptyValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pads Data with "&lt;empty&gt;" until the index is valid. For example, 1100 entries
        /// padded to index 1209 gains 110 entries. A negative index or null Data adds nothing.
        /// </summary>
        public static void EnsureDataIndex(DrawingItem item, int index)
        {
            if (item?.Data == null)
                return;

            while (item.Data.Count <= index)
                item.Data.Add("<empty>");
        }

        /// <summary>
        /// Says whether a pressure drop may be typed for this item. It returns false when the
        /// current locks already derive or fix the pressure drop, or when a module-specific setting
        /// rules it out.
        /// </summary>
        public static bool CanInputPressureDrop(DrawingItem item, bool tubeSide = false)
        {
            // Items with fewer than two entries return false before any padding, since Data[1]
            // holds the module prefix.
            if (item?.Data == null || item.Data.Count <= 1)
                return false;

            // Padding to 1209 lets every slot read below be indexed without a range check. It also
            // changes the item's Data list in place.
            EnsureDataIndex(item, 1209);

            var module = item.Data[1];

            // Tube side applies only to modules starting with "hexr", and reads the tube locks
            // 1196/1197 and flag 1209.
            if (tubeSide)
            {
                if (!module.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
                    return false;

                string firstLock2 = item.Data[1196];
                string equationLock2 = item.Data[1197];
                string value = item.Data[1209];

                // The first-lock test ignores case, but the equation-lock tests below compare
                // exactly.
                if (string.Equals(firstLock2, "LOCK_PD", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (equationLock2 == "LOCK_ALL" ||
                    equationLock2 == "LOCK_OUT_PD" ||
                    equationLock2 == "LOCK_PD" ||
                    equationLock2 == "LOCK_IN_PD")
                    return false;

                if (string.Equals(value, "True", StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }

            // These four modules never accept a typed pressure drop on the non-tube side, whatever
            // their locks hold.
            if (module.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("tank", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("colu", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
                return false;

            string firstLock1 = item.Data[1096];
            string equationLock1 = item.Data[1097];
            string calcSelection = item.Data[1109];

            if (string.Equals(firstLock1, "LOCK_PD", StringComparison.OrdinalIgnoreCase))
                return false;

            if (equationLock1 == "LOCK_ALL" ||
                equationLock1 == "LOCK_OUT_PD" ||
                equationLock1 == "LOCK_PD" ||
                equationLock1 == "LOCK_IN_PD")
                return false;

            // For these modules, a "True" in 1109 blocks the input. Other modules do not read the
            // value at all.
            if (module.StartsWith("flow", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("stra", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("chek", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("hets", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(calcSelection, "True", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // For pump and comp, 1109 holds a mode instead. "Head" or "Curve" in any case blocks
            // the input.
            if (module.StartsWith("pump", StringComparison.OrdinalIgnoreCase) ||
                module.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(calcSelection, "Head", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(calcSelection, "Curve", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the first calculation of the item's module. The prefix is matched by
        /// case-insensitive StartsWith on the trimmed Data[1], so "HEXR 3" runs the hexr
        /// calculation. A prefix that matches none of the listed modules leaves the item unchanged.
        /// </summary>
        public static void Calculations1(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 1)
                return;

           // Despite its name, key4 holds the whole trimmed value, not just four characters.
           // StartsWith does the prefix test.
           var key4 = SafeGet(item, 1);
            if (key4.StartsWith("batl", StringComparison.OrdinalIgnoreCase))
            {
                 batlWindow.batlCalculations1 (item);
                 return;
            }
            if (key4.StartsWith("bran", StringComparison.OrdinalIgnoreCase))
            {
                 branWindow.branCalculations1(item);
                 return;
            }
            if (key4.StartsWith("redu", StringComparison.OrdinalIgnoreCase))
            {
                 reduWindow.reduCalculations1(item);
                 return;
            }
            if (key4.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase))
            {
                 cvlvWindow.cvlvCalculations1(item);
                 return;
            }
            if (key4.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase))
            {
                 mvlvWindow.mvlvCalculations1(item);
                 return;
            }
            if (key4.StartsWith("pump", StringComparison.OrdinalIgnoreCase))
            {
                 pumpWindow.pumpCalculations1(item);
                 return;
            } 
            if (key4.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                 compWindow.compCalculations1(item);
                 return;
            }
            if (key4.StartsWith("flow", StringComparison.OrdinalIgnoreCase))
            {
                 flowWindow.flowCalculations1(item);
                 return;
            }
            if (key4.StartsWith("stra", StringComparison.OrdinalIgnoreCase))
            {
                 straWindow.straCalculations1(item);
                 return;
            }
            if (key4.StartsWith("chek", StringComparison.OrdinalIgnoreCase))
            {
                 chekWindow.chekCalculations1(item);
                 return;
            }
            if (key4.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
            {
                 hetsWindow.hetsCalculations1(item);
                 return;
            }
            if (key4.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                 hexrWindow.hexrCalculations1(item);
                 return;
            }
            if (key4.StartsWith("vdru", StringComparison.OrdinalIgnoreCase))
            {
                 vdruWindow.vdruCalculations1(item);
                 return;
            }
            if (key4.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
            {
                 tankWindow.tankCalculations1(item);
                 return;
            }
            if (key4.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
            {
                 coluWindow.coluCalculations1(item);
                 return;
            }
            if (key4.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
            {
                 hdruWindow.hdruCalculations1(item);
                 return;
            }
        }
    }
}
