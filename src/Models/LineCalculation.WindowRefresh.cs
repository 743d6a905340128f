/*
 * Keeps a drawing item's pressure-entry flags in step with the pressure values stored in its Data
 * list, runs the line calculation, and pushes the current data into open WPF windows and
 * pressure-lock grids. The item type is the string in Data[1], matched by case-insensitive prefix;
 * that prefix decides which flag slots are written and which workbook grid is refreshed. Open
 * windows are found through Application.Current.Windows and tied to items by their Tag, then
 * RefreshItemWindow sends each one to its class's own refresh method. No state is kept here:
 * everything lives in the item's Data list and in the windows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX.Models
{
    internal partial class LineCalculation
    {
        /// <summary>
        /// Each flag slot is written from whether its paired value slot is empty. For most types,
        /// 1098, 1099 and 1100 mirror 1101, 1102 and 1103. For example, if Data[1101] holds "5" and
        /// Data[1102] is empty, 1098 becomes "INLET_ENTERED" and 1099 becomes "&lt;empty&gt;".
        /// Calculations1 runs for every item that passes the guard, including types that match no
        /// branch.
        /// </summary>
        public static void UpdateW1PressureFlagsAndRunCalculation(DrawingItem item)
        {
            // At least two entries are needed so that Data[1] exists. Items that fail this check
            // return early and get no calculation either.
            if (item == null || item.Data == null || item.Data.Count <= 1) return;

            // 1209 is the highest index read or written below; it is the cold-stream switch of the
            // hexr branch.
            EnsureDataIndex(item, 1209);
            // Only the start of the type string is compared, so "BATL-07" and "batl" take the same
            // branch. The prefixes tested here do not overlap, so the branch order does not change
            // the result.
            string type = item.Data[1];

            if (type.StartsWith("batl", StringComparison.OrdinalIgnoreCase))
            {
                // "<empty>" marks a value slot with nothing in it, and the *_ENTERED text marks
                // one that holds a value. Each flag is rewritten on every call, so clearing a
                // value resets its flag.
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";  // INLET_PRESSURE
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";  // OUTLET_PRESSURE
                item.Data[1100] = IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED"; // PRESSURE_DROP
            }
            else if (type.StartsWith("bran", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";  // INLET_PRESSURE
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED"; // OUTLET_PRESSURE
                item.Data[1100] = IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED"; // PRESSURE_DROP
            }
            else if (type.StartsWith("redu", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";  // INLET_PRESSURE
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";  // OUTLET_PRESSURE
                item.Data[1100] = IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED"; // PRESSURE_DROP
            }
            else if (type.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("pump", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                // For pumps, the pressure-drop flag stays "<empty>" only when both 1109 and 1103
                // are empty. A value in either slot marks it entered; for example, 1103 empty and
                // 1109 "3" gives "PRESSDROP_ENTERED".
                item.Data[1100] = IsEmptyValue(item.Data[1109]) && IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1109]) && IsEmptyValue(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("flow", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                // Here 1109 is compared to the text "false", not tested for emptiness. The flag is
                // "<empty>" only when 1103 is empty and 1109 equals "false" ignoring case. With
                // 1103 empty and 1109 empty or "true", the result is "PRESSDROP_ENTERED".
                item.Data[1100] = IsEmptyValue(item.Data[1103]) &&
                                  string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("stra", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) &&
                                  string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("chek", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) &&
                                  string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) &&
                                  string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                // HOT STREAM
                item.Data[1098] = IsEmptyValue(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                // The hot stream uses the same slots and rules as the single-stream types above.
                item.Data[1099] = IsEmptyValue(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmptyValue(item.Data[1103]) &&
                                  string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";

                // COLD STREAM
                item.Data[1198] = IsEmptyValue(item.Data[1201]) ? "<empty>" : "INLET_ENTERED";
                // The cold stream repeats the hot-stream layout 100 slots higher: flags 1198–1200
                // come from values 1201–1203, and 1209 is the "false" switch.
                item.Data[1199] = IsEmptyValue(item.Data[1202]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1200] = IsEmptyValue(item.Data[1203]) &&
                                  string.Equals(item.Data[1209], "false", StringComparison.OrdinalIgnoreCase)
                    ? "<empty>" : "PRESSDROP_ENTERED";
            }
            else if (type.StartsWith("vdru", StringComparison.OrdinalIgnoreCase))
            {
                // Vessel-style types have one flag, 1107, which mirrors the operating pressure in
                // 1108; slots 1098–1100 are left as they are.
                item.Data[1107] = IsEmptyValue(item.Data[1108]) ? "<empty>" : "OPER_ENTERED"; // OPERATINGPRESS
            }
            else if (type.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1107] = IsEmptyValue(item.Data[1108]) ? "<empty>" : "OPER_ENTERED";
            }
            else if (type.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1107] = IsEmptyValue(item.Data[1108]) ? "<empty>" : "OPER_ENTERED";
            }
            else if (type.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
            {
                item.Data[1107] = IsEmptyValue(item.Data[1108]) ? "<empty>" : "OPER_ENTERED";
            }

            // Runs after the flags are set, so the calculation sees the updated flag slots.
            Calculations1(item);
        }

        /// <summary>
        /// Routes the type to exactly one of three workbook views, or to none. When a view's Active
        /// is null, the call is skipped. The grouping differs from the windows: cvlv and flow go to
        /// the instrument grid, while pump and comp go to the equipment grid.
        /// </summary>
        public static void RefreshPressureLockGridByCurrentItemType(DrawingItem item)
        {
            if (item == null || item.Data == null || item.Data.Count <= 1) return;
            string t = SafeGet(item, 1);

            if (t.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("flow", StringComparison.OrdinalIgnoreCase))
            {
                // Each group returns after its refresh, so one type never refreshes two grids.
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridByType(t);
                return;
            }
            if (t.StartsWith("hets", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("tank", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("colu", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("hdru", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("pump", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridByType(t);
                return;
            }
            if (t.StartsWith("batl", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("bran", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("redu", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("chek", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("stra", StringComparison.OrdinalIgnoreCase))
            {
                PipeWorkbookView.Active?.PipeworkRefreshLockPressGridByType(t);
                return;
            }
            // All other types: no dedicated grid — safely ignore.
        }

        /// <summary>
        /// Refreshes all three grids without reference to any item; each view whose Active is null
        /// is skipped independently.
        /// </summary>
        public static void RefreshAllPressureLockGrids()
        {
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
        }

        /// <summary>
        /// A window matches only when its Tag is this very object instance; a separate item holding
        /// equal data does not match. Every window bound to the instance is refreshed, not just the
        /// first one found.
        /// </summary>
        public static void RefreshOpenWindowByItem(DrawingItem targetItem)
        {
            if (targetItem == null || targetItem.Data == null) return;

            // In WPF, Application.Current.Windows must be read on the UI thread, so these refresh
            // methods are meant to run there.
            foreach (Window win in Application.Current.Windows)
            {
                DrawingItem winItem = win.Tag as DrawingItem;
                if (winItem == null || !ReferenceEquals(winItem, targetItem))
                    continue;

                RefreshItemWindow(win, targetItem);
            }
        }

        /// <summary>
        /// skipItem excludes windows bound to that exact instance; leaving it null refreshes every
        /// window that carries a DrawingItem tag.
        /// </summary>
        public static void RefreshAllOpenItemWindows(DrawingItem skipItem = null)
        {
            foreach (Window win in Application.Current.Windows)
            {
                DrawingItem winItem = win.Tag as DrawingItem;
                if (winItem == null)
                    continue;

                // Reference comparison again: an equal but distinct item is not skipped.
                if (skipItem != null && ReferenceEquals(winItem, skipItem))
                    continue;

                RefreshItemWindow(win, winItem);
            }
        }

        /// <summary>
        /// Checks window classes in turn; the first match calls that class's refresh with the item
        /// and returns. A window of any other class is left untouched without error. prli, prnn and
        /// opcc windows are refreshed here, although those types get no flags in
        /// UpdateW1PressureFlagsAndRunCalculation.
        /// </summary>
        private static void RefreshItemWindow(Window window, DrawingItem item)
        {
            if (window is prliWindow prliw) { prliw.prliRefreshFromData(item); return; }
            if (window is prnnWindow prnnw) { prnnw.prnnRefreshFromData(item); return; }
            if (window is batlWindow batlw) { batlw.batlRefreshFromData(item); return; }
            if (window is flowWindow flowW) { flowW.flowRefreshFromData(item); return; }
            if (window is chekWindow chekW) { chekW.chekRefreshFromData(item); return; }
            if (window is straWindow straW) { straW.straRefreshFromData(item); return; }
            if (window is hetsWindow hetsW) { hetsW.hetsRefreshFromData(item); return; }
            if (window is vdruWindow vdruW) { vdruW.vdruRefreshFromData(item); return; }
            if (window is tankWindow tankW) { tankW.tankRefreshFromData(item); return; }
            if (window is coluWindow coluW) { coluW.coluRefreshFromData(item); return; }
            if (window is hdruWindow hdruW) { hdruW.hdruRefreshFromData(item); return; }
            if (window is cvlvWindow cvlvW) { cvlvW.cvlvRefreshFromData(item); return; }
            if (window is mvlvWindow mvlvW) { mvlvW.mvlvRefreshFromData(item); return; }
            if (window is branWindow branW) { branW.branRefreshFromData(item); return; }
            if (window is reduWindow reduW) { reduW.reduRefreshFromData(item); return; }
            if (window is pumpWindow pumpW) { pumpW.pumpRefreshFromData(item); return; }
            if (window is compWindow compW) { compW.compRefreshFromData(item); return; }
            if (window is hexrWindow hexrW) { hexrW.hexrRefreshFromData(item); return; }
            if (window is opccWindow opccW) { opccW.opccRefreshFromData(item); return; }
        }

        public static void RefreshOpenWindowsByType(string typePrefix)
        {
            // A null, empty or blank prefix returns early, because an empty prefix would match
            // every item.
            if (string.IsNullOrWhiteSpace(typePrefix)) return;

            foreach (Window win in Application.Current.Windows)
            {
                DrawingItem winItem = win.Tag as DrawingItem;
                // Items with fewer than two Data entries are skipped so that Data[1] can be read
                // safely.
                if (winItem == null || winItem.Data == null || winItem.Data.Count <= 1)
                    continue;

                // The prefix need not be four letters: "hex" matches hexr items, and "c" matches
                // cvlv, chek, colu and comp windows alike.
                if (!winItem.Data[1].StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                RefreshItemWindow(win, winItem);
            }
        }

    }
}
