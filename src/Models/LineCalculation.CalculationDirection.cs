/*
 * Works out a flow direction for each process-line connector, and the inlet, outlet and
 * pressure-drop roles of the shapes it joins, by alternating two passes until nothing more can be
 * inferred. SelectConnectorCalculationDirection collects connectors and shapes, indexes connectors
 * by source tag (Data[381]) and target tag (Data[382]), clears earlier results, then loops. In
 * each loop SelectShapeCalculationDirection derives shape roles from connectors already marked in
 * Data[6], and the connector pass marks more connectors from those roles. All state lives as
 * strings in each item's Data list: "<empty>" means unset, and values ending in "_ENTERED" survive
 * a reset. The two Local overloads narrow a run to the items CollectAffectedItems returns, passing
 * the full list on for the final error check.
 */
using OBLELIX.Helpers;
using System.Windows;

using OffPageConnectionCore = OBLELIX.Helpers.OffPageConnectionCore;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// Runs the whole calculation over allItems, which may be the full model or a subset chosen
        /// by the Local overloads; opccAllItems is used only by the closing error check. Results
        /// are written in place: each connector's Data[6] ends as "Forward", "Reverse" or
        /// "&lt;empty&gt;".
        /// </summary>
        public void SelectConnectorCalculationDirection(
            List<DrawingItem> allItems,
            List<DrawingItem> opccAllItems = null)
        {
            MainWin.LogAutoCaller();

            // Only connectors whose Data[1] starts with "prli" or "prnn" take part; the ordinal
            // prefix tests are case-sensitive, and other connectors keep their Data[6] untouched
            // by the reset below.
            var conList = allItems
                .Where(x => x.Data[0].StartsWith("CON", StringComparison.Ordinal) &&
                            (x.Data[1].StartsWith("prli", StringComparison.Ordinal) ||
                             x.Data[1].StartsWith("prnn", StringComparison.Ordinal)))
                .ToList();

            // Off-page connection shapes are left out, so a connector ending on one finds no entry
            // in shpByTag and can be marked only from its other end.
            var shpList = allItems
                .Where(x => x.Data[0].StartsWith("SHP", StringComparison.Ordinal) &&
                            !OffPageConnectionCore.IsOpc(x))
                .ToList();

            // Build adjacency maps using StringComparer.OrdinalIgnoreCase for safety with short keys.
            // Data[381] = sourceShapeTag (upstream shape), Data[382] = targetShapeTag (downstream shape).
            var outgoingByShapeTag = conList
                .Where(x => x.Data.Count > 381 && !string.IsNullOrWhiteSpace(x.Data[381]) && !string.Equals(x.Data[381], "<empty>", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Data[381])
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Mirror of the map above, keyed by the downstream shape; a connector with both tags
            // set appears once in each map.
            var incomingByShapeTag = conList
                .Where(x => x.Data.Count > 382 && !string.IsNullOrWhiteSpace(x.Data[382]) && !string.Equals(x.Data[382], "<empty>", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Data[382])
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Shape tags in Data[2] must be unique ignoring case, because ToDictionary throws on a
            // duplicate key.
            var shpByTag = shpList.ToDictionary(x => x.Data[2], x => x, StringComparer.OrdinalIgnoreCase);

            // A claim counts whether it was derived in this run or entered by the user, so both
            // spellings can mark connectors.
            static bool IsInletClaim(string v) => v is "INLET" or "INLET_ENTERED";
            static bool IsOutletClaim(string v) => v is "OUTLET" or "OUTLET_ENTERED";

            // Reset every piece of per-shape direction state so that stale values from a
            // previous calc don't survive.
            static void ResetShapeCalcState(DrawingItem shp)
            {
                // vdru, hdru, colu and tank shapes keep Data[1095] and Data[1096] here and have
                // 1101/1102 cleared below; every other shape is the other way round.
                if (!StartsWithAny(shp.Data[1], ["vdru", "hdru", "colu", "tank"]))
                {
                    shp.Data[1095] = "<empty>";
                    shp.Data[1096] = "<empty>";
                }
                shp.Data[1097] = "<empty>";
                // User-entered markers survive while derived ones are dropped to be worked out
                // again; for example "INLET_ENTERED" stays, but "INLET" becomes "<empty>".
                shp.Data[1098] = shp.Data[1098] == "INLET_ENTERED" ? "INLET_ENTERED" : "<empty>";
                shp.Data[1099] = shp.Data[1099] == "OUTLET_ENTERED" ? "OUTLET_ENTERED" : "<empty>";
                shp.Data[1100] = shp.Data[1100] == "PRESSDROP_ENTERED" ? "PRESSDROP_ENTERED" : "<empty>";
                // Clearing the error code in Data[1090] lets a structural warning be shown again
                // in this run.
                shp.Data[1090] = "<empty>";
                if (StartsWithAny(shp.Data[1], ["vdru", "hdru", "colu", "tank"]))
                {
                    shp.Data[1101] = "<empty>";
                    shp.Data[1102] = "<empty>";
                }
                // hexr shapes carry a second set of the same fields at 1190 and 1195–1200, which
                // the connector pass reads for a "tube" end; it is reset by the same rules.
                if (shp.Data[1].StartsWith("hexr", StringComparison.Ordinal))
                {
                    shp.Data[1195] = "<empty>";
                    shp.Data[1196] = "<empty>";
                    shp.Data[1197] = "<empty>";
                    shp.Data[1198] = shp.Data[1198] == "INLET_ENTERED" ? "INLET_ENTERED" : "<empty>";
                    shp.Data[1199] = shp.Data[1199] == "OUTLET_ENTERED" ? "OUTLET_ENTERED" : "<empty>";
                    shp.Data[1200] = shp.Data[1200] == "PRESSDROP_ENTERED" ? "PRESSDROP_ENTERED" : "<empty>";
                    shp.Data[1190] = "<empty>";
                }
            }

            // Reset for every streamline — works for both the full (PCA) and subset (VerifyModel) paths.
            foreach (var con in conList)
                con.Data[6] = "<empty>";
            // Both resets must finish before the first shape pass, which reads connector Data[6]
            // and the shape role fields.
            foreach (var shp in shpList)
                ResetShapeCalcState(shp);

            // Detect backward direction streamlines and iterate until stable.
            SelectShapeCalculationDirection(shpList, outgoingByShapeTag, incomingByShapeTag);

            // prevUnknown starts at -1 so the first pass can never match it. maxIter allows five
            // passes more than there are connectors, e.g. 12 passes for 7 connectors.
            var prevUnknown = -1;
            var maxIter = conList.Count + 5;
            while (maxIter-- > 0)
            {
                var unknownCount = conList.Count(x => x.Data[6] == "<empty>");
                // Stops once every connector is marked or the last pass marked none.
                if (unknownCount == 0 || unknownCount == prevUnknown) break;
                prevUnknown = unknownCount;
                var changed = false;
                foreach (var con in conList)
                {
                    if (con.Data[6] != "<empty>") continue;
                    var sourceTag = con.Data[381];
                    var targetTag = con.Data[382];
                    var sourceConnector = con.Data[383];
                    var targetConnector = con.Data[384];

                    // A target shape that claims an inlet makes the connector "Reverse". A target
                    // connector named "tube" (any case) reads the hexr tube-side field 1198
                    // instead of 1098.
                    if (shpByTag.TryGetValue(targetTag, out var targetShape))
                    {
                        if (!string.Equals(targetConnector, "tube", StringComparison.OrdinalIgnoreCase))
                        {
                            if (IsInletClaim(targetShape.Data[1098]))
                            { con.Data[6] = "Reverse"; changed = true; }
                        }
                        else if (IsInletClaim(targetShape.Data[1198]))
                        { con.Data[6] = "Reverse"; changed = true; }
                    }
                    // Tried only when the target check left the connector unmarked, so a target
                    // inlet claim wins over a source outlet claim; a source outlet claim gives
                    // "Forward".
                    if (con.Data[6] == "<empty>" && shpByTag.TryGetValue(sourceTag, out var sourceShape))
                    {
                        if (!string.Equals(sourceConnector, "tube", StringComparison.OrdinalIgnoreCase))
                        {
                            if (IsOutletClaim(sourceShape.Data[1099]))
                            { con.Data[6] = "Forward"; changed = true; }
                        }
                        else if (IsOutletClaim(sourceShape.Data[1199]))
                        { con.Data[6] = "Forward"; changed = true; }
                    }
                }
                // Newly marked connectors can give shapes new roles, which then mark further
                // connectors, so the shape pass reruns before the next loop. For A→B→C, where A
                // has an entered outlet and B an entered pressure drop: A→B becomes Forward, then
                // B gets INLET and then OUTLET, and the next pass marks B→C Forward.
                if (!changed) break;
                SelectShapeCalculationDirection(shpList, outgoingByShapeTag, incomingByShapeTag);
            }

            // Local function declared after its use; it matches prefixes ordinally and
            // case-sensitively.
            static bool StartsWithAny(string s, string[] prefixes)
            {
                foreach (var p in prefixes)
                    if (s.StartsWith(p, StringComparison.Ordinal)) return true;
                return false;
            }

            // Runs once after the loop, on allItems, whatever the loop's exit reason.
            CheckAllErrorsAndRefreshOpenWindows(allItems, null, opccAllItems);
            RefreshPressureLabelsForItems(allItems);
        }

        /// <summary>
        /// Performs direction and pressure-command calculation for only the line that contains
        /// <paramref name="currentItem"/>, instead of the whole model.
        /// </summary>
        public void SelectConnectorCalculationDirectionLocal(
            List<DrawingItem> allItems,
            DrawingItem currentItem)
        {
            // The affected subset becomes the working list, and allItems is passed as opccAllItems
            // so the error check can still see the rest of the model.
            var affectedItems = CollectAffectedItems(allItems, currentItem);
            SelectConnectorCalculationDirection(affectedItems, allItems);
        }

        public void SelectConnectorCalculationDirectionLocal(
            List<DrawingItem> allItems,
            IEnumerable<DrawingItem> currentItems)
        {
            // Null inputs do nothing. Groups from several sources can overlap, so items are merged
            // by Data[0], ignoring case, keeping the first item seen for each key.
            if (allItems == null || currentItems == null) return;
            var uniqueGroups = new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in currentItems.Where(x => x?.Data != null && x.Data.Count > 0))
            {
                foreach (var item in CollectAffectedItems(allItems, source))
                {
                    if (item?.Data == null || item.Data.Count == 0) continue;
                    var key = item.Data[0];
                    // With a blank Data[0] the key falls back to Data[2], or to a fresh GUID when
                    // Data has two entries or fewer, so such an item is always kept.
                    if (string.IsNullOrWhiteSpace(key)) key = item.Data.Count > 2 ? item.Data[2] : Guid.NewGuid().ToString();
                    if (!uniqueGroups.ContainsKey(key)) uniqueGroups.Add(key, item);
                }
            }
            // When no source yields usable items the main method is not called, so no reset, error
            // check or label refresh runs.
            if (uniqueGroups.Count == 0) return;
            SelectConnectorCalculationDirection(uniqueGroups.Values.ToList(), allItems);
        }

        /// <summary>
        /// Derives each shape's roles from the connectors already marked around it and reports
        /// structural conflicts. A "Reverse" connector leaving the shape counts as locked
        /// downstream, and a "Forward" connector entering it counts as locked upstream.
        /// </summary>
        private void SelectShapeCalculationDirection(
            List<DrawingItem> shpList,
            Dictionary<string, List<DrawingItem>> outgoingByShapeTag,
            Dictionary<string, List<DrawingItem>> incomingByShapeTag)
        {
            MainWin.LogAutoCaller();
            foreach (var shp in shpList)
            {
                var tag = shp.Data[2];
                // A shape with no connectors on a side gets s_empty, so its count on that side is
                // zero.
                var outgoing = outgoingByShapeTag.TryGetValue(tag, out var o) ? o : s_empty;
                var incoming = incomingByShapeTag.TryGetValue(tag, out var inn) ? inn : s_empty;

                // hexr shapes are handled wholly by SelectHexrCalculationDirection and skip every
                // check below.
                if (shp.Data[1].StartsWith("hexr", StringComparison.Ordinal))
                {
                    SelectHexrCalculationDirection(shp, outgoing, incoming);
                    continue;
                }

                var downstreamLocked = outgoing.Where(x => string.Equals(x.Data[6], "Reverse", StringComparison.OrdinalIgnoreCase)).ToList();
                var upstreamLocked = incoming.Where(x => string.Equals(x.Data[6], "Forward", StringComparison.OrdinalIgnoreCase)).ToList();

                // Exactly one locked connector sets the role, and vessel-type shapes also record
                // that connector's own tag (its Data[2]) in 1101 or 1102. When both sides have
                // one, the upstream block runs last, so 1101 holds the upstream tag and 1102 is
                // cleared.
                if (downstreamLocked.Count == 1)
                {
                    shp.Data[1099] = "OUTLET";
                    if (StartsWithAny(shp.Data[1], ["vdru", "hdru", "colu", "tank"]))
                    {
                        shp.Data[1101] = "<empty>";
                        shp.Data[1102] = downstreamLocked[0].Data[2];
                    }
                }
                if (upstreamLocked.Count == 1)
                {
                    shp.Data[1098] = "INLET";
                    if (StartsWithAny(shp.Data[1], ["vdru", "hdru", "colu", "tank"]))
                    {
                        shp.Data[1101] = upstreamLocked[0].Data[2];
                        shp.Data[1102] = "<empty>";
                    }
                }

                // More than one locked connector on a side is a conflict. The code goes into
                // Data[1090], and the dialog shows only when that code changes, so repeated shape
                // passes in one run warn once per shape. The downstream check wins when both sides
                // exceed one.
                if (downstreamLocked.Count > 1)
                {
                    if (shp.Data[1090] != "S112")
                    {
                        shp.Data[1090] = "S112";
                        _ = MessageBox.Show("The downstream connection of the item " + shp.Data[2] +
                                        " is structurally non-convergent. This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                        "Wrong upstream structure or specified pressure condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                        (Application.Current.MainWindow as MainWindow)?.ExitCtrlConnectMode();
                    }
                }
                else if (upstreamLocked.Count > 1)
                {
                    if (shp.Data[1090] != "S111")
                    {
                        shp.Data[1090] = "S111";
                        _ = MessageBox.Show("The upstream connection of the item " + shp.Data[2] +
                                        " is structurally non-convergent. This issue can be resolved either by inserting a dummy valve in the upstream or by modifying the connection structure.",
                                        "Wrong upstream structure or specified pressure condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                        (Application.Current.MainWindow as MainWindow)?.ExitCtrlConnectMode();
                    }
                }
                else
                {
                    // From here each side has at most one locked connector, so ">= 1" below means
                    // exactly one.
                    var isValveAction = StartsWithAny(shp.Data[1], ["vdru", "hdru", "colu", "tank"]);

                    // A vessel locked on both sides with no value in Data[1108] is flagged S113,
                    // and continue skips the role derivation below.
                    if (isValveAction && upstreamLocked.Count >= 1 && downstreamLocked.Count >= 1 && IsEmpty(shp.Data[1108]))
                    {
                        if (shp.Data[1090] != "S113")
                        {
                            shp.Data[1090] = "S113";
                            _ = MessageBox.Show("The upstream or downstream connection of the item " + shp.Data[2] +
                                            " is structurally non-convergent. This issue can be resolved either by inserting a dummy valve in the upstream or downstream.",
                                            "Wrong upstream & downstream structure or specified pressure condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                            (Application.Current.MainWindow as MainWindow)?.ExitCtrlConnectMode();
                        }
                        continue;
                    }
                    else if (isValveAction && (upstreamLocked.Count >= 1 || downstreamLocked.Count >= 1) && !IsEmpty(shp.Data[1108]))
                    {
                        if (shp.Data[1090] != "S113")
                        {
                            shp.Data[1090] = "S113";
                            _ = MessageBox.Show("The upstream or downstream connection of the item " + shp.Data[2] +
                                            " is structurally non-convergent. This issue can be resolved either by inserting a dummy valve in the upstream or downstream or not specified operating pressure.",
                                            "Wrong upstream & downstream structure or specified pressure condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                            (Application.Current.MainWindow as MainWindow)?.ExitCtrlConnectMode();
                        }
                        continue;
                    }
                    else if (!isValveAction && upstreamLocked.Count >= 1 && downstreamLocked.Count >= 1 && shp.Data[1100] == "PRESSDROP_ENTERED")
                    {
                        if (shp.Data[1090] != "S113")
                        {
                            shp.Data[1090] = "S113";
                            _ = MessageBox.Show("The upstream or downstream connection of the item " + shp.Data[2] +
                                            " is structurally non-convergent. This issue can be resolved either by inserting a dummy valve in the upstream or downstream or not specified pressure drop.",
                                            "Wrong upstream & downstream structure or specified pressure condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                            (Application.Current.MainWindow as MainWindow)?.ExitCtrlConnectMode();
                        }
                        continue;
                    }

                    // Records which single role was derived, but only while no lock is stored and
                    // the other two roles are unset; e.g. "INLET" with outlet and pressure drop
                    // both "<empty>" gives "LOCK_IN".
                    if (!isValveAction && shp.Data[1096] == "<empty>" && shp.Data[1097] == "<empty>")
                    {
                        if (shp.Data[1098] == "INLET" && shp.Data[1099] == "<empty>" && shp.Data[1100] == "<empty>")
                            shp.Data[1096] = "LOCK_IN";
                        else if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "<empty>" && shp.Data[1100] == "<empty>")
                            shp.Data[1096] = "LOCK_OUT";
                        else if (shp.Data[1100] == "PRESSDROP" && shp.Data[1098] == "<empty>" && shp.Data[1099] == "<empty>")
                            shp.Data[1096] = "LOCK_PD";
                    }

                    // For vessels, an entered Data[1107] fixes both inlet and outlet. Otherwise
                    // one derived side implies the other, and Data[1097] becomes "LOCK_OPER".
                    if (isValveAction)
                    {
                        if (shp.Data[1107] == "OPER_ENTERED")
                        {
                            shp.Data[1098] = "INLET";
                            shp.Data[1099] = "OUTLET";
                            shp.Data[1101] = "<empty>";
                            shp.Data[1102] = "<empty>";
                        }
                        else if (shp.Data[1098] == "INLET" && shp.Data[1107] == "<empty>")
                        { shp.Data[1097] = "LOCK_OPER"; shp.Data[1099] = "OUTLET"; }
                        else if (shp.Data[1099] == "OUTLET" && shp.Data[1107] == "<empty>")
                        { shp.Data[1097] = "LOCK_OPER"; shp.Data[1098] = "INLET"; }
                    }
                    else if (shp.Data[1097] == "<empty>")
                    {
                        // For other shapes, any two known values among inlet, outlet and pressure
                        // drop give the third. The first four cases set PRESSDROP, the next four
                        // INLET and the last four OUTLET, each storing a formula name in
                        // Data[1095] and a lock code in Data[1097]. For example, "OUTLET_ENTERED"
                        // with "INLET" gives "PD=IN-OUT" and "LOCK_IN_PD". Once Data[1097] is set
                        // this block is skipped until the next reset.
                        if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "INLET_ENTERED")
                        { shp.Data[1095] = "PD=IN-OUT"; shp.Data[1097] = "LOCK_OUT_PD"; shp.Data[1100] = "PRESSDROP"; }
                        else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1098] == "INLET")
                        { shp.Data[1095] = "PD=IN-OUT"; shp.Data[1097] = "LOCK_IN_PD"; shp.Data[1100] = "PRESSDROP"; }
                        else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1098] == "INLET_ENTERED")
                        { shp.Data[1095] = "PD=IN-OUT"; shp.Data[1097] = "LOCK_PD"; shp.Data[1100] = "PRESSDROP"; }
                        else if (shp.Data[1099] == "OUTLET" && shp.Data[1098] == "INLET")
                        { shp.Data[1095] = "PD=IN-OUT"; shp.Data[1097] = "LOCK_ALL"; shp.Data[1100] = "PRESSDROP"; }
                        else if (shp.Data[1099] == "OUTLET" && shp.Data[1100] == "PRESSDROP_ENTERED")
                        { shp.Data[1095] = "IN=OUT+PD"; shp.Data[1097] = "LOCK_IN_OUT"; shp.Data[1098] = "INLET"; }
                        else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1100] == "PRESSDROP")
                        { shp.Data[1095] = "IN=OUT+PD"; shp.Data[1097] = "LOCK_IN_PD"; shp.Data[1098] = "INLET"; }
                        else if (shp.Data[1099] == "OUTLET_ENTERED" && shp.Data[1100] == "PRESSDROP_ENTERED")
                        { shp.Data[1095] = "IN=OUT+PD"; shp.Data[1097] = "LOCK_IN"; shp.Data[1098] = "INLET"; }
                        else if (shp.Data[1099] == "OUTLET" && shp.Data[1100] == "PRESSDROP")
                        { shp.Data[1095] = "IN=OUT+PD"; shp.Data[1097] = "LOCK_ALL"; shp.Data[1098] = "INLET"; }
                        else if (shp.Data[1098] == "INLET" && shp.Data[1100] == "PRESSDROP_ENTERED")
                        { shp.Data[1095] = "OUT=IN-PD"; shp.Data[1097] = "LOCK_IN_OUT"; shp.Data[1099] = "OUTLET"; }
                        else if (shp.Data[1098] == "INLET_ENTERED" && shp.Data[1100] == "PRESSDROP")
                        { shp.Data[1095] = "OUT=IN-PD"; shp.Data[1097] = "LOCK_IN_OUT"; shp.Data[1099] = "OUTLET"; }
                        else if (shp.Data[1098] == "INLET_ENTERED" && shp.Data[1100] == "PRESSDROP_ENTERED")
                        { shp.Data[1095] = "OUT=IN-PD"; shp.Data[1097] = "LOCK_OUT"; shp.Data[1099] = "OUTLET"; }
                        else if (shp.Data[1098] == "INLET" && shp.Data[1100] == "PRESSDROP")
                        { shp.Data[1095] = "OUT=IN-PD"; shp.Data[1097] = "LOCK_ALL"; shp.Data[1099] = "OUTLET"; }
                    }
                }
            }

            // Treats null, blank or "<empty>" as unset.
            static bool IsEmpty(string val) => string.IsNullOrWhiteSpace(val) || val == "<empty>";

            // Same ordinal, case-sensitive prefix test as the one in
            // SelectConnectorCalculationDirection, declared locally here.
            static bool StartsWithAny(string k, string[] prefixes)
            {
                foreach (var p in prefixes)
                    if (k.StartsWith(p, StringComparison.Ordinal))
                        return true;
                return false;
            }
        }
    }
}
