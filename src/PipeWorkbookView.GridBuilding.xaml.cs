/*
 * Handles edits made in the pipe workbook grids, builds each item type's grid set the first time
 * it is needed, and tears all of it down when the docked document closes. An edit looks up the
 * item by key in AllItems, sets marker values in Data slots 1098–1100, can apply a pipe catalog
 * class or size choice, runs that type's calculation, and then refreshes connector flow or the
 * error check, the workbook, the 3D view and the main grid. Each Build*Grids method initializes
 * its grids, adds rows, defers row locking to Loaded priority, and attaches a sync object.
 * ReleaseWorkbookResources sets _workbookResourcesReleased first, so dispatcher callbacks that are
 * still queued return without touching grids that have been disposed. The column helpers keep view
 * model column names and grid columns in the order that WorkbookGridSupport.OrderNames gives.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using Xceed.Wpf.AvalonDock;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using static OBLELIX.Helpers.WorkbookGridSupport;

namespace OBLELIX
{
    public partial class PipeWorkbookView
    {
        /// <summary>
        /// Applies one cell edit to the item whose Data[0] matches itemKey, ignoring case. A null
        /// editedRow gives dataIndex -1, which matches none of the special rows, so only the
        /// calculation and the general refreshes run. Pass calculationAlreadyDone to skip the
        /// per-type calculation while still running the marker updates and refreshes.
        /// </summary>
        private void ProcessLightweightWorkbookEdit(WorkbookGrid grid, string itemKey, MatrixRow? editedRow, bool calculationAlreadyDone = false)
        {
            // An unknown key returns before anything is refreshed or marked dirty.
            var item = AllItems.FirstOrDefault(i => StringComparer.OrdinalIgnoreCase.Equals(i.Data[0], itemKey));
            if (item == null) return;

            bool IsEmptyAt(int index) => LineCalculation.IsEmptyValue(item.Data[index]);

            var dataIndex = editedRow?.DataIndex ?? -1;
            // A null type becomes "", which matches no prefix, so no calculation runs for it and
            // it still gets the general 3D shape refresh further down.
            var type = item.Data[1]?.ToLowerInvariant() ?? "";
            // Edits to rows 1101–1103, or to row 1109 on chek/stra items, change the markers that
            // connector direction depends on, so these edits need the wider connector refresh
            // below.
            var pressDropActionRow = dataIndex is 1101 or 1102 or 1103;
            var gasCounterGenericAction = dataIndex == 1109 &&
                (type.StartsWith("chek") || type.StartsWith("stra"));
            var requiresConnectorFlowRefresh = pressDropActionRow || gasCounterGenericAction;
            // Only the W2 grids of prli and prnn carry the class (10) and size (11) rows that the
            // catalog lookup uses.
            if ((ReferenceEquals(grid, WorkPrliGridW2) || ReferenceEquals(grid, WorkPrnnGridW2)) &&
                dataIndex is 10 or 11)
            {
                ApplyLightweightPipeCatalogSelection(grid, itemKey, dataIndex, item);
            }
            var lineCalculation = new LineCalculation();

            if (pressDropActionRow)
            {
                // Each marker mirrors whether its input slot is filled. For example, with 1101
                // filled, 1102 empty, 1103 empty and 1109 "True", the markers become
                // INLET_ENTERED, <empty> and PRESSDROP_ENTERED.
                item.Data[1098] = IsEmptyAt(1101)
                    ? "<empty>"
                    : "INLET_ENTERED";
                item.Data[1099] = IsEmptyAt(1102)
                    ? "<empty>"
                    : "OUTLET_ENTERED";
                // The Count check covers items whose Data list does not reach slot 1109. The
                // comparison ignores case, so "true" also counts.
                var gasCounter = item.Data.Count > 1109 &&
                    string.Equals(item.Data[1109], "True", StringComparison.OrdinalIgnoreCase);
                item.Data[1100] = IsEmptyAt(1103) && !gasCounter
                    ? "<empty>"
                    : "PRESSDROP_ENTERED";
            }
            if (gasCounterGenericAction)
            {
                // Editing 1109 directly sets marker 1100 from the flag alone and ignores whether
                // 1103 is filled.
                item.Data[1100] = string.Equals(item.Data[1109], "True", StringComparison.OrdinalIgnoreCase)
                    ? "PRESSDROP_ENTERED"
                    : "<empty>";
            }

            if (!calculationAlreadyDone)
            {
                // prli and prnn calculate through LineCalculation. The other types call their own
                // window objects.
                if (type.StartsWith("prli"))
                {
                    // The unit change and the 3D size refresh follow the calculation only on the
                    // W2 grid. On other prli grids, only an edit to row 123 repaints the material
                    // colour.
                    lineCalculation.prliCalculations1(item);
                    if (ReferenceEquals(grid, WorkPrliGridW2)) lineCalculation.prliApplyUnitChange(item);
                    if (ReferenceEquals(grid, WorkPrliGridW2))
                        Win3DRender.RefreshPipeSizeChange3D(AllItems, item);
                    else if (dataIndex == 123)
                        Win3DRender.Active?.ApplyMaterialOnlyColorForItem(item);
                }
                else if (type.StartsWith("prnn"))
                {
                    lineCalculation.prnnCalculations1(item);
                    if (ReferenceEquals(grid, WorkPrnnGridW2)) lineCalculation.prnnApplyUnitChange(item);
                    if (ReferenceEquals(grid, WorkPrnnGridW2))
                        Win3DRender.RefreshPipeSizeChange3D(AllItems, item);
                }
                else if (type.StartsWith("batl")) batlWindow.batlCalculations1(item);
                else if (type.StartsWith("bran")) branWindow.branCalculations1(item);
                else if (type.StartsWith("redu")) reduWindow.reduCalculations1(item);
                else if (type.StartsWith("mvlv")) mvlvWindow.mvlvCalculations1(item);
                else if (type.StartsWith("chek")) chekWindow.chekCalculations1(item);
                else if (type.StartsWith("stra")) straWindow.straCalculations1(item);
            }

            // The connector direction is recomputed across AllItems. After that the run button
            // state and the lock/press grids in the pipe, equipment and instrument views are
            // refreshed, because any of them may show values that depend on it.
            if (requiresConnectorFlowRefresh)
            {
                lineCalculation.SelectConnectorCalculationDirectionLocal(AllItems, item);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else CheckErrorUpdateRunButtonScheduled(item);

            PipeworkRefreshByItem(item.Data[0]);
            // prli and prnn are excluded here because their 3D update goes through
            // RefreshPipeSizeChange3D above.
            if (!type.StartsWith("prli") && !type.StartsWith("prnn"))
                Win3DRender.RefreshShape3D(AllItems, item, true, true);
            Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
            // The main window grid is refreshed by the item's Data[2] value, not by its key.
            if (Application.Current.MainWindow is MainWindow mw)
                mw.RefreshDataGrid(item.Data[2], true, true);
            // Every edit that reaches this point marks the document dirty, including edits where
            // the calculation was skipped.
            WinHelper.MarkDirty("LightweightWorkbookGrid_Edit");
        }

        /// <summary>
        /// Syncs the size dropdown with the chosen pipe class and copies the matching catalog
        /// entry's data onto the item. Any grid other than prli W2 falls back to the prnn W2 view
        /// model.
        /// </summary>
        private void ApplyLightweightPipeCatalogSelection(WorkbookGrid grid, string itemKey, int dataIndex, DrawingItem item)
        {
            var vm = ReferenceEquals(grid, WorkPrliGridW2) ? prliW2VM : prnnW2VM;
            var pipeClassRow = vm.Rows.FirstOrDefault(r => r.DataIndex == 10);
            var sizeRow = vm.Rows.FirstOrDefault(r => r.DataIndex == 11);
            // If either the class row or the size row is missing, nothing is applied.
            if (pipeClassRow == null || sizeRow == null) return;

            // The catalog is loaded with AllItems before PipeTotalDataEntries is queried.
            PipeCatalogHelper.Load(AllItems);
            var selectedClass = pipeClassRow[itemKey]?.Trim() ?? "";
            // Class matching is exact and case-sensitive. Sizes are de-duplicated and sorted by
            // NpsSortKey, and the dropdown source is replaced on every call.
            var availableSizes = PipeCatalogHelper.PipeTotalDataEntries
                .Where(p => p.Class == selectedClass)
                .Select(p => p.Size)
                .Distinct()
                .OrderBy(AppSettings.NpsSortKey)
                .ToList();
            sizeRow.ComboSource = availableSizes;

            var selectedSize = sizeRow[itemKey]?.Trim() ?? "";
            // The size is cleared only when the class changes. For example, switching to a class
            // that lacks the current size writes "<empty>" to the size cell, and the method then
            // returns at the blank-size check. A size edit that is not in the list stays in place,
            // finds no catalog entry, and returns.
            if (dataIndex == 10 && !availableSizes.Contains(selectedSize))
            {
                sizeRow[itemKey] = "<empty>";
                selectedSize = "";
            }
            if (string.IsNullOrWhiteSpace(selectedClass) || string.IsNullOrWhiteSpace(selectedSize)) return;

            // The first catalog entry with both the class and the size supplies size, schedule and
            // roughness. The schedule the item gets is then copied back into row 12 so the grid
            // shows it.
            var selected = PipeCatalogHelper.PipeTotalDataEntries
                .FirstOrDefault(p => p.Class == selectedClass && p.Size == selectedSize);
            if (selected == null) return;
            PipeCatalogHelper.ApplyPipeCatalogDataToItem(item, selected.Size, selected.Schedule, selected.Roughness);
            var scheduleRow = vm.Rows.FirstOrDefault(r => r.DataIndex == 12);
            if (scheduleRow != null) scheduleRow[itemKey] = item.Data[12];
        }

        /// <summary>
        /// The flag is set before any work, so a second call, including one made during the build,
        /// returns right away. Every grid is initialized before any rows are added. Row locking
        /// waits for Loaded priority so it runs after layout, and it is skipped if the workbook was
        /// released first. The result grid R1 is never locked.
        /// </summary>
        private void BuildPrliGrids()
        {
            if (_prliBuilt) return;
            _prliBuilt = true;
            PrliGridW1Initial(); PrliGridW2Initial(); PrliGridW3Initial(); PrliGridR1Initial();
            PrliGridW1AddRows(); PrliGridW2AddRows(); PrliGridW3AddRows(); PrliGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                PrliWorkGridW1LockRows(); PrliWorkGridW2LockRows(); PrliWorkGridW3LockRows();
            }), DispatcherPriority.Loaded);
            _prliSync.Attach(Dispatcher, WorkPrliGridW1, WorkPrliGridW2, WorkPrliGridW3, WorkPrliGridR1);
            ScheduleWorkbookGridDiagnostics("PRLI", WorkPrliGridW1, WorkPrliGridW2, WorkPrliGridW3);
            ScheduleResultGridDiagnostics("PRLI", WorkPrliGridR1);
        }

        /// <summary>
        /// Same sequence as the prli build, over the prnn grids.
        /// </summary>
        private void BuildPrnnGrids()
        {
            if (_prnnBuilt) return;
            _prnnBuilt = true;
            PrnnGridW1Initial(); PrnnGridW2Initial(); PrnnGridW3Initial(); PrnnGridR1Initial();
            PrnnGridW1AddRows(); PrnnGridW2AddRows(); PrnnGridW3AddRows(); PrnnGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                PrnnWorkGridW1LockRows(); PrnnWorkGridW2LockRows(); PrnnWorkGridW3LockRows();
            }), DispatcherPriority.Loaded);
            _prnnSync.Attach(Dispatcher, WorkPrnnGridW1, WorkPrnnGridW2, WorkPrnnGridW3, WorkPrnnGridR1);
            ScheduleWorkbookGridDiagnostics("PRNN", WorkPrnnGridW1, WorkPrnnGridW2, WorkPrnnGridW3);
            ScheduleResultGridDiagnostics("PRNN", WorkPrnnGridR1);
        }


        /// <summary>
        /// Same sequence with two workbook grids plus the result grid. Bran, redu, chek and stra
        /// follow it too, and mvlv uses three workbook grids like prli.
        /// </summary>
        private void BuildBatlGrids()
        {
            if (_batlBuilt) return;
            _batlBuilt = true;
            BatlGridW1Initial(); BatlGridW2Initial(); BatlGridR1Initial();
            BatlGridW1AddRows(); BatlGridW2AddRows(); BatlGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                BatlWorkGridW1LockRows(); BatlWorkGridW2LockRows();
            }), DispatcherPriority.Loaded);
            _batlSync.Attach(Dispatcher, WorkBatlGridW1, WorkBatlGridW2, WorkBatlGridR1);
            ScheduleWorkbookGridDiagnostics("BATL", WorkBatlGridW1, WorkBatlGridW2);
            ScheduleResultGridDiagnostics("BATL", WorkBatlGridR1);
        }

        private void BuildBranGrids()
        {
            if (_branBuilt) return;
            _branBuilt = true;
            BranGridW1Initial(); BranGridW2Initial(); BranGridR1Initial();
            BranGridW1AddRows(); BranGridW2AddRows(); BranGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                BranWorkGridW1LockRows(); BranWorkGridW2LockRows();
            }), DispatcherPriority.Loaded);
            _branSync.Attach(Dispatcher, WorkBranGridW1, WorkBranGridW2, WorkBranGridR1);
            ScheduleWorkbookGridDiagnostics("BRAN", WorkBranGridW1, WorkBranGridW2);
            ScheduleResultGridDiagnostics("BRAN", WorkBranGridR1);
        }

        private void BuildReduGrids()
        {
            if (_reduBuilt) return;
            _reduBuilt = true;
            ReduGridW1Initial(); ReduGridW2Initial(); ReduGridR1Initial();
            ReduGridW1AddRows(); ReduGridW2AddRows(); ReduGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                ReduWorkGridW1LockRows(); ReduWorkGridW2LockRows();
            }), DispatcherPriority.Loaded);
            _reduSync.Attach(Dispatcher, WorkReduGridW1, WorkReduGridW2, WorkReduGridR1);
            ScheduleWorkbookGridDiagnostics("REDU", WorkReduGridW1, WorkReduGridW2);
            ScheduleResultGridDiagnostics("REDU", WorkReduGridR1);
        }

        private void BuildMvlvGrids()
        {
            if (_mvlvBuilt) return;
            _mvlvBuilt = true;
            MvlvGridW1Initial(); MvlvGridW2Initial(); MvlvGridW3Initial(); MvlvGridR1Initial();
            MvlvGridW1AddRows(); MvlvGridW2AddRows(); MvlvGridW3AddRows(); MvlvGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                MvlvWorkGridW1LockRows(); MvlvWorkGridW2LockRows(); MvlvWorkGridW3LockRows();
            }), DispatcherPriority.Loaded);
            _mvlvSync.Attach(Dispatcher, WorkMvlvGridW1, WorkMvlvGridW2, WorkMvlvGridW3, WorkMvlvGridR1);
            ScheduleWorkbookGridDiagnostics("MVLV", WorkMvlvGridW1, WorkMvlvGridW2, WorkMvlvGridW3);
            ScheduleResultGridDiagnostics("MVLV", WorkMvlvGridR1);
        }

        private void BuildChekGrids()
        {
            if (_chekBuilt) return;
            _chekBuilt = true;
            ChekGridW1Initial(); ChekGridW2Initial(); ChekGridR1Initial();
            ChekGridW1AddRows(); ChekGridW2AddRows(); ChekGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                ChekWorkGridW1LockRows(); ChekWorkGridW2LockRows();
            }), DispatcherPriority.Loaded);
            _chekSync.Attach(Dispatcher, WorkChekGridW1, WorkChekGridW2, WorkChekGridR1);
            ScheduleWorkbookGridDiagnostics("CHEK", WorkChekGridW1, WorkChekGridW2);
            ScheduleResultGridDiagnostics("CHEK", WorkChekGridR1);
        }

        private void BuildStraGrids()
        {
            if (_straBuilt) return;
            _straBuilt = true;
            StraGridW1Initial(); StraGridW2Initial(); StraGridR1Initial();
            StraGridW1AddRows(); StraGridW2AddRows(); StraGridR1AddRows();
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                StraWorkGridW1LockRows(); StraWorkGridW2LockRows();
            }), DispatcherPriority.Loaded);
            _straSync.Attach(Dispatcher, WorkStraGridW1, WorkStraGridW2, WorkStraGridR1);
            ScheduleWorkbookGridDiagnostics("STRA", WorkStraGridW1, WorkStraGridW2);
            ScheduleResultGridDiagnostics("STRA", WorkStraGridR1);
        }

        /// <summary>
        /// Queues a callback at ApplicationIdle priority that returns immediately if the workbook
        /// was released before it ran.
        /// </summary>
        private void ScheduleWorkbookGridDiagnostics(string typeName, params WorkbookGrid[] grids)
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                using var diagnostic = Process.GetCurrentProcess();
            }), DispatcherPriority.ApplicationIdle);
        }

        private void ScheduleResultGridDiagnostics(string typeName, WorkBookGridResult grid)
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased) return;
                using var diagnostic = Process.GetCurrentProcess();
            }), DispatcherPriority.ApplicationIdle);
        }

        // --------------------------------------------------------
        //  AvalonDock: attach ONCE via DockingManager.DocumentClosed
        // --------------------------------------------------------
        private void AttachDocClosedOnceViaManager()
        {
            // Returns if the hook is already attached. The DockingManager reference is cached
            // after it is first found.
            if (_unhookDocumentClosed != null) return;

            if (_dmRef == null)
                _dmRef = FindParent<DockingManager>(this);

            // If there is no DockingManager ancestor yet, for example before the view is placed in
            // the visual tree, no hook is stored, so a later call can try again.
            if (_dmRef == null)
                return;

            // The returned delegate removes the hook and is called at the end of
            // ReleaseWorkbookResources.
            _unhookDocumentClosed = WinHelper.HookAvalonDockDocumentClosed(_dmRef, this, ReleaseWorkbookResources);
        }

        /// <summary>
        /// Runs the teardown once; later calls see the flag and return. Setting the flag first
        /// makes any queued row-lock or idle callbacks return early. Active is cleared only if it
        /// still points at this view.
        /// </summary>
        private void ReleaseWorkbookResources()
        {
            if (_workbookResourcesReleased) return;
            _workbookResourcesReleased = true;
            if (ReferenceEquals(Active, this)) Active = null;

            // Cancels and disposes the calculation token source, and exceptions from either call
            // are swallowed so teardown goes on.
            try { _calcCts?.Cancel(); _calcCts?.Dispose(); } catch { }
            _calcCts = null;
            // Sync objects and per-grid helpers are detached before the grids they were attached
            // to are disposed.
            _prliSync.Detach(); _prnnSync.Detach(); _batlSync.Detach(); _branSync.Detach();
            _reduSync.Detach(); _mvlvSync.Detach(); _chekSync.Detach(); _straSync.Detach();
            _prliHelperW1?.Detach(); _prliHelperW2?.Detach(); _prliHelperW3?.Detach();
            _prnnHelperW1?.Detach(); _prnnHelperW2?.Detach(); _prnnHelperW3?.Detach();
            _batlHelperW1?.Detach(); _batlHelperW2?.Detach();
            _branHelperW1?.Detach(); _branHelperW2?.Detach();
            _reduHelperW1?.Detach(); _reduHelperW2?.Detach();
            _mvlvHelperW1?.Detach(); _mvlvHelperW2?.Detach(); _mvlvHelperW3?.Detach();
            _chekHelperW1?.Detach(); _chekHelperW2?.Detach();
            _straHelperW1?.Detach(); _straHelperW2?.Detach();
            DetachLightweightWorkbookGridEvents();

            // Grids are disposed, then every view model is cleared, and then the helper references
            // are dropped.
            foreach (var grid in GetAllWorkbookGrids()) grid.Dispose();
            foreach (var grid in GetAllResultGrids()) grid.Dispose();
            foreach (var vm in new[] { prliW1VM, prliW2VM, prliW3VM, prliR1VM,
                prnnW1VM, prnnW2VM, prnnW3VM, prnnR1VM,
                batlW1VM, batlW2VM, batlR1VM,
                branW1VM, branW2VM, branR1VM,
                reduW1VM, reduW2VM, reduR1VM,
                mvlvW1VM, mvlvW2VM, mvlvW3VM, mvlvR1VM,
                chekW1VM, chekW2VM, chekR1VM,
                straW1VM, straW2VM, straR1VM })
                vm.Clear();
            _prliHelperW1 = _prliHelperW2 = _prliHelperW3 = null;
            _prnnHelperW1 = _prnnHelperW2 = _prnnHelperW3 = null;
            _batlHelperW1 = _batlHelperW2 = null;
            _branHelperW1 = _branHelperW2 = null;
            _reduHelperW1 = _reduHelperW2 = null;
            _mvlvHelperW1 = _mvlvHelperW2 = _mvlvHelperW3 = null;
            _chekHelperW1 = _chekHelperW2 = null;
            _straHelperW1 = _straHelperW2 = null;
            // AllItems is swapped for a new empty list, and DataContext is cleared to drop
            // bindings.
            AllItems = new List<DrawingItem>();
            DataContext = null;
            // The DocumentClosed hook is removed last, and the cached manager reference is dropped
            // with it.
            _unhookDocumentClosed?.Invoke();
            _unhookDocumentClosed = null;
            _dmRef = null;
        }

        /// <summary>
        /// Dispose and the DocumentClosed hook share the same one-time teardown.
        /// </summary>
        public void Dispose() => ReleaseWorkbookResources();

        /// <summary>
        /// Holds the 19 workbook grids across all eight types. The result grids are listed
        /// separately because they have a different type.
        /// </summary>
        private WorkbookGrid[] GetAllWorkbookGrids() =>
            new[] { WorkPrliGridW1, WorkPrliGridW2, WorkPrliGridW3, WorkPrnnGridW1, WorkPrnnGridW2, WorkPrnnGridW3,
                    WorkBatlGridW1, WorkBatlGridW2, WorkBranGridW1, WorkBranGridW2, WorkReduGridW1, WorkReduGridW2,
                    WorkMvlvGridW1, WorkMvlvGridW2, WorkMvlvGridW3, WorkChekGridW1, WorkChekGridW2, WorkStraGridW1, WorkStraGridW2 };

        private WorkBookGridResult[] GetAllResultGrids() =>
            new[] { WorkPrliGridR1, WorkPrnnGridR1, WorkBatlGridR1, WorkBranGridR1, WorkReduGridR1,
                    WorkMvlvGridR1, WorkChekGridR1, WorkStraGridR1 };

        public static void ClearActive() => Active = null;

        // --------------------------------------------------------
        //  Tree find
        // --------------------------------------------------------
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? p = child;
            while (p != null)
            {
                p = VisualTreeHelper.GetParent(p);
                if (p is T t) return t;
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first, checking each child before its descendants, and returns the first
        /// match or null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                if (FindVisualChild<T>(child) is T found) return found;
            }
            return null;
        }

        // --------------------------------------------------------
        //  Insert/Remove columns (common)
        // --------------------------------------------------------

        private List<string> GetWorkbookOrderedNames(IEnumerable<string> names) =>
            WorkbookGridSupport.OrderNames(names, AllItems);

        private void InitializeResultGrid(WorkBookGridResult grid, MatrixViewModel vm, string typePrefix) =>
            WorkbookGridSupport.Initialize(grid, vm, AllItems, typePrefix);

        /// <summary>
        /// Adds a column for the item at the position it holds in the ordered name list. A blank
        /// id, or one already present (ignoring case), is a no-op.
        /// </summary>
        private void InsertColumn(WorkbookGrid grid, MatrixViewModel vm, string prliId, Func<string, DataGridColumn> factory)
        {
            if (string.IsNullOrWhiteSpace(prliId)) return;
            if (vm.ColumnNames.Any(x => string.Equals(x, prliId, StringComparison.OrdinalIgnoreCase)))
                return;

            var allNames = vm.ColumnNames.Concat(new[] { prliId }).Distinct(StringComparer.OrdinalIgnoreCase);
            // The new id is ordered together with the existing names. If it is missing from the
            // result, it goes to the end.
            var ordered = GetWorkbookOrderedNames(allNames);
            var newIndex = ordered.FindIndex(x => string.Equals(x, prliId, StringComparison.OrdinalIgnoreCase));
            if (newIndex < 0) newIndex = ordered.Count;

            // Keep the two frozen columns in front, then insert by ItemType/Name order.
            var desiredIndex = 2 + newIndex;
            if (desiredIndex < 2) desiredIndex = 2;
            // The index is clamped to the column count. For example, an ordered list [A, B, new]
            // gives newIndex 2 and desiredIndex 4, which becomes 3 on a grid with only 3 columns,
            // so the column is appended.
            if (desiredIndex > grid.Columns.Count) desiredIndex = grid.Columns.Count;

            // ColumnNames gets the id at the end. Only the grid column is placed in order.
            vm.ColumnNames.Add(prliId);
            grid.Columns.Insert(desiredIndex, factory(prliId));
        }

        /// <summary>
        /// The name and the column are removed independently, so each is removed even if the other
        /// is missing. Columns match only when their Header is a string equal to the id, ignoring
        /// case.
        /// </summary>
        private void RemoveColumn(WorkbookGrid grid, MatrixViewModel vm, string prliId)
        {
            if (string.IsNullOrWhiteSpace(prliId)) return;
            var name = vm.ColumnNames.FirstOrDefault(x =>
                           string.Equals(x, prliId, StringComparison.OrdinalIgnoreCase));
            if (name != null) vm.ColumnNames.Remove(name);

            var col = grid.Columns.FirstOrDefault(c =>
                          string.Equals(c.Header as string, prliId, StringComparison.OrdinalIgnoreCase));
            if (col != null) grid.Columns.Remove(col);
        }

        /// <summary>
        /// Rather than inserting one column, the result grid rebuilds its columns from the full
        /// ordered name list. A duplicate id only triggers that rebuild.
        /// </summary>
        private void InsertResultColumn(WorkBookGridResult grid, MatrixViewModel vm, string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return;
            if (!vm.ColumnNames.Any(x => string.Equals(x, itemId, StringComparison.OrdinalIgnoreCase)))
                vm.ColumnNames.Add(itemId);
            grid.SetColumns(GetWorkbookOrderedNames(vm.ColumnNames));
        }

        /// <summary>
        /// Even if the id is not found, the result grid still rebuilds its columns from the current
        /// names.
        /// </summary>
        private void RemoveResultColumn(WorkBookGridResult grid, MatrixViewModel vm, string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return;
            var hit = vm.ColumnNames.FirstOrDefault(x =>
                          string.Equals(x, itemId, StringComparison.OrdinalIgnoreCase));
            if (hit != null) vm.ColumnNames.Remove(hit);
            grid.SetColumns(GetWorkbookOrderedNames(vm.ColumnNames));
        }
    }
}
