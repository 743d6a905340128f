/*
 * Keeps the workbook's DataGrids in step with AllItems as items are added, removed or edited. The
 * prli and prnn insert and remove methods first update each MatrixRow's value map in the W1, W2,
 * W3 and R1 view models, then add or drop the matching column. Afterwards they queue the row-lock
 * routines on the dispatcher. The full refresh methods rebuild each grid family by calling its
 * Initial method and then its AddRows method, and they set the *Built flags that gate the
 * incremental and lock methods. Queued work checks _workbookResourcesReleased so that it does
 * nothing once the view has released its resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fluent;
using ControlzEx.Theming;
using Xceed.Wpf.AvalonDock.Layout;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl
    {
        // เติมเฉพาะรายการใหม่: คอลัมน์ ID ของ prli (W1, W2, หรือ W3) + แถว W1 / W2 / R1
        public void PipeworkRefreshPrli_InsertOne(string prliId)
        {
            // Nothing happens until a full refresh has built the prli grids; before that there are
            // no rows or columns to extend.
            if (!_prliBuilt)
                return;
            // The item is matched on Data[0] without regard to case, and the first match wins. An
            // id that is not in AllItems leaves every grid untouched.
            var drw = AllItems.FirstOrDefault(x => string.Equals(x.Data[0], prliId, StringComparison.OrdinalIgnoreCase));
            if (drw == null)
                return;

            // Each row's map is updated before any column is inserted, so the new column finds a
            // value in every row as soon as it binds.
            foreach (var row in prliW1VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prliW2VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prliW3VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prliR1VM.Rows)
                row.Map_AddOrUpdateItem(drw);

            // TryFindResource gives null for a missing key, so a missing style leaves that column
            // without it rather than throwing.
            var showStyle = TryFindResource("DataGridBlueShowStyle") as Style;
            var editStyle = TryFindResource("DataGridBlueInputStyle") as Style;
            var comboEditStyle = TryFindResource("BasicComboBoxStyle") as Style;
            var editCheckStyle = TryFindResource("DataGridCheckInputStyle") as Style;

            // The factory lambda gets the column key and uses it as both header and binding key.
            // W1 and W3 get plain indexed value columns.
            InsertColumn(WorkPrliGridW1, prliW1VM, prliId, key => DataGridColumnFactory.MakeIndexedValueColumn(key, key, showStyle, editStyle));
            // W2 uses the combo/check column variant so that rows flagged UseCombo or UseCheck
            // edit through a combo box or a check box.
            InsertColumn(WorkPrliGridW2, prliW2VM, prliId, key => DataGridColumnFactory.MakeIndexedValueComboCheckColumn(key, key, showStyle, editStyle, comboEditStyle, editCheckStyle));
            InsertColumn(WorkPrliGridW3, prliW3VM, prliId, key => DataGridColumnFactory.MakeIndexedValueColumn(key, key, showStyle, editStyle));

            // The result grid gets its column through a separate helper and takes no styles.
            InsertResultColumn(WorkPrliGridR1, prliR1VM, prliId);

            // Locking runs at Loaded priority, after the new columns have been laid out. The view
            // may have released its resources between queueing and running, so the flag is checked
            // first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                PrliWorkGridW1LockRows();
                PrliWorkGridW2LockRows();
                PrliWorkGridW3LockRows();
                // A second pass at ApplicationIdle priority re-applies read-only visuals on W2 and
                // W3 after the lock pass and the rendering that follows it. A helper that was
                // never created is skipped.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _prliHelperW2?.ApplyReadOnlyVisualsNow();
                    _prliHelperW3?.ApplyReadOnlyVisualsNow();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ──ลบวา Column ใน Grid───
        public void PipeworkRefreshPrli_RemoveOne(string prliId)
        {
            // Removal is also skipped until the grids exist.
            if (!_prliBuilt)
                return;
            // Map entries are dropped from every row of all four view models before the columns
            // go, matching the insert order in reverse.
            foreach (var vm in prliW1VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prliW2VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prliW3VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prliR1VM.Rows)
                vm.Map_RemoveItem(prliId);

            // No lock pass is queued after removal; the remaining columns keep the read-only state
            // they already had.
            RemoveColumn(WorkPrliGridW1, prliW1VM, prliId);
            RemoveColumn(WorkPrliGridW2, prliW2VM, prliId);
            RemoveColumn(WorkPrliGridW3, prliW3VM, prliId);
            RemoveResultColumn(WorkPrliGridR1, prliR1VM, prliId);
        }

        /// <summary>
        /// This mirrors the prli insert for the prnn grids, gated by _prnnBuilt. The parameter
        /// keeps the prliId name but holds the prnn item's id.
        /// </summary>
        public void PipeworkRefreshPrnn_InsertOne(string prliId)
        {
            if (!_prnnBuilt)
                return;
            // The lookup is the same case-insensitive first match on Data[0]; an unknown id
            // returns without changes.
            var drw = AllItems.FirstOrDefault(x => string.Equals(x.Data[0], prliId, StringComparison.OrdinalIgnoreCase));
            if (drw == null)
                return;

            foreach (var row in prnnW1VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prnnW2VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prnnW3VM.Rows)
                row.Map_AddOrUpdateItem(drw);
            foreach (var row in prnnR1VM.Rows)
                row.Map_AddOrUpdateItem(drw);

            var showStyle = TryFindResource("DataGridBlueShowStyle") as Style;
            var editStyle = TryFindResource("DataGridBlueInputStyle") as Style;
            var comboEditStyle = TryFindResource("BasicComboBoxStyle") as Style;
            var editCheckStyle = TryFindResource("DataGridCheckInputStyle") as Style;

            // Column kinds match the prli grids: value columns for W1 and W3, and the combo/check
            // variant for W2.
            InsertColumn(WorkPrnnGridW1, prnnW1VM, prliId,
                key => DataGridColumnFactory.MakeIndexedValueColumn(key, key, showStyle, editStyle));
            InsertColumn(WorkPrnnGridW2, prnnW2VM, prliId,
                key => DataGridColumnFactory.MakeIndexedValueComboCheckColumn(key, key, showStyle, editStyle, comboEditStyle, editCheckStyle));
            InsertColumn(WorkPrnnGridW3, prnnW3VM, prliId,
                key => DataGridColumnFactory.MakeIndexedValueColumn(key, key, showStyle, editStyle));

            InsertResultColumn(WorkPrnnGridR1, prnnR1VM, prliId);
            // Only the Loaded-priority lock pass is queued here; unlike the prli path, no
            // idle-priority visual pass follows it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                PrnnWorkGridW1LockRows();
                PrnnWorkGridW2LockRows();
                PrnnWorkGridW3LockRows();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// This mirrors the prli removal for the prnn grids: rows first, then the W columns, then
        /// the result column.
        /// </summary>
        public void PipeworkRefreshPrnn_RemoveOne(string prliId)
        {
            if (!_prnnBuilt)
                return;
            foreach (var vm in prnnW1VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prnnW2VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prnnW3VM.Rows)
                vm.Map_RemoveItem(prliId);
            foreach (var vm in prnnR1VM.Rows)
                vm.Map_RemoveItem(prliId);

            RemoveColumn(WorkPrnnGridW1, prnnW1VM, prliId);
            RemoveColumn(WorkPrnnGridW2, prnnW2VM, prliId);
            RemoveColumn(WorkPrnnGridW3, prnnW3VM, prliId);
            RemoveResultColumn(WorkPrnnGridR1, prnnR1VM, prliId);
        }

        /// <summary>
        /// Rebuilds every grid family except prli and prnn, and leaves their built flags and
        /// contents as they are.
        /// </summary>
        public void PipeworkRefreshFromDataExceptPrliPrnn()
        {
            // The flags are set before any rebuild, so the incremental and lock methods treat
            // these families as available from here on.
            _batlBuilt = _branBuilt = _reduBuilt = _mvlvBuilt = _chekBuilt = _straBuilt = true;
            // Within each family Initial comes before AddRows, because each AddRows method clears
            // the rows and refills the view model the grid was just initialized with.
            BatlGridW1Initial(); BatlGridW2Initial(); BatlGridR1Initial();
            BatlGridW1AddRows(); BatlGridW2AddRows(); BatlGridR1AddRows();

            BranGridW1Initial(); BranGridW2Initial(); BranGridR1Initial();
            BranGridW1AddRows(); BranGridW2AddRows(); BranGridR1AddRows();

            ReduGridW1Initial(); ReduGridW2Initial(); ReduGridR1Initial();
            ReduGridW1AddRows(); ReduGridW2AddRows(); ReduGridR1AddRows();

            // The mvlv family has a third work grid, so it takes one more Initial and AddRows pair
            // and one more lock call below.
            MvlvGridW1Initial(); MvlvGridW2Initial(); MvlvGridW3Initial(); MvlvGridR1Initial();
            MvlvGridW1AddRows(); MvlvGridW2AddRows(); MvlvGridW3AddRows(); MvlvGridR1AddRows();

            ChekGridW1Initial(); ChekGridW2Initial(); ChekGridR1Initial();
            ChekGridW1AddRows(); ChekGridW2AddRows(); ChekGridR1AddRows();

            StraGridW1Initial(); StraGridW2Initial(); StraGridR1Initial();
            StraGridW1AddRows(); StraGridW2AddRows(); StraGridR1AddRows();
            // The locks wait for Loaded priority so that the rebuilt rows exist as containers
            // before read-only state is applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                BatlWorkGridW1LockRows();
                BatlWorkGridW2LockRows();
                BranWorkGridW1LockRows();
                BranWorkGridW2LockRows();
                ReduWorkGridW1LockRows();
                ReduWorkGridW2LockRows();
                MvlvWorkGridW1LockRows();
                MvlvWorkGridW2LockRows();
                MvlvWorkGridW3LockRows();
                ChekWorkGridW1LockRows();
                ChekWorkGridW2LockRows();
                StraWorkGridW1LockRows();
                StraWorkGridW2LockRows();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Full rebuild of all eight grid families, including prli and prnn, after all built flags
        /// have been set.
        /// </summary>
        public void PipeworkRefreshFromData()
        {
            _prliBuilt = _prnnBuilt = _batlBuilt = _branBuilt = _reduBuilt = _mvlvBuilt = _chekBuilt = _straBuilt = true;
            PrliGridW1Initial(); PrliGridW2Initial(); PrliGridW3Initial(); PrliGridR1Initial();
            PrliGridW1AddRows(); PrliGridW2AddRows(); PrliGridW3AddRows(); PrliGridR1AddRows();

            PrnnGridW1Initial(); PrnnGridW2Initial(); PrnnGridW3Initial(); PrnnGridR1Initial();
            PrnnGridW1AddRows(); PrnnGridW2AddRows(); PrnnGridW3AddRows(); PrnnGridR1AddRows();

            BatlGridW1Initial(); BatlGridW2Initial(); BatlGridR1Initial();
            BatlGridW1AddRows(); BatlGridW2AddRows(); BatlGridR1AddRows();

            BranGridW1Initial(); BranGridW2Initial(); BranGridR1Initial();
            BranGridW1AddRows(); BranGridW2AddRows(); BranGridR1AddRows();

            ReduGridW1Initial(); ReduGridW2Initial(); ReduGridR1Initial();
            ReduGridW1AddRows(); ReduGridW2AddRows(); ReduGridR1AddRows();

            MvlvGridW1Initial(); MvlvGridW2Initial(); MvlvGridW3Initial(); MvlvGridR1Initial();
            MvlvGridW1AddRows(); MvlvGridW2AddRows(); MvlvGridW3AddRows(); MvlvGridR1AddRows();

            ChekGridW1Initial(); ChekGridW2Initial(); ChekGridR1Initial();
            ChekGridW1AddRows(); ChekGridW2AddRows(); ChekGridR1AddRows();

            StraGridW1Initial(); StraGridW2Initial(); StraGridR1Initial();
            StraGridW1AddRows(); StraGridW2AddRows(); StraGridR1AddRows();
            // The queued lock pass covers every W grid of every family; R1 grids take no lock
            // call.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                PrliWorkGridW1LockRows();
                PrliWorkGridW2LockRows();
                PrliWorkGridW3LockRows();
                PrnnWorkGridW1LockRows();
                PrnnWorkGridW2LockRows();
                PrnnWorkGridW3LockRows();
                BatlWorkGridW1LockRows();
                BatlWorkGridW2LockRows();
                BranWorkGridW1LockRows();
                BranWorkGridW2LockRows();
                ReduWorkGridW1LockRows();
                ReduWorkGridW2LockRows();
                MvlvWorkGridW1LockRows();
                MvlvWorkGridW2LockRows();
                MvlvWorkGridW3LockRows();
                ChekWorkGridW1LockRows();
                ChekWorkGridW2LockRows();
                StraWorkGridW1LockRows();
                StraWorkGridW2LockRows();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // เรียก Read Only Lock Pressure W1 ทั้งหมด
        public void PipeworkRefreshLockPressGridAll()
        {
            // batl
            if (_batlBuilt && _batlHelperW1 != null)
            {
                // Items are picked by a case-sensitive prefix test on Data[1], and Data[2] serves
                // as the name the helper uses to find the column.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("batl")))
                {
                    var Item = drw.Data[2];
                    // Clearing these three read-only entries first means the lock routine that
                    // follows recomputes them from the current data, rather than keeping a lock
                    // set earlier.
                    _batlHelperW1.UnsetRO_ByName(Item, 1101);
                    _batlHelperW1.UnsetRO_ByName(Item, 1102);
                    _batlHelperW1.UnsetRO_ByName(Item, 1103);
                }
                // The lock routine runs once per family after all of its items are cleared, not
                // once per item.
                BatlWorkGridW1LockRows();
            }
            // bran

            if (_branBuilt && _branHelperW1 != null)
            {
                // The bran family repeats the same steps: clear the three entries for each bran
                // item, then lock again.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("bran")))
                {
                    var Item = drw.Data[2];
                    _branHelperW1.UnsetRO_ByName(Item, 1101);
                    _branHelperW1.UnsetRO_ByName(Item, 1102);
                    _branHelperW1.UnsetRO_ByName(Item, 1103);
                }
                BranWorkGridW1LockRows();
            }
            // redu
            if (_reduBuilt && _reduHelperW1 != null)
            {
                // The redu family follows the same clear-then-lock sequence.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("redu")))
                {
                    var Item = drw.Data[2];
                    _reduHelperW1.UnsetRO_ByName(Item, 1101);
                    _reduHelperW1.UnsetRO_ByName(Item, 1102);
                    _reduHelperW1.UnsetRO_ByName(Item, 1103);
                }
                ReduWorkGridW1LockRows();
            }
            // mvlv
            if (_mvlvBuilt && _mvlvHelperW1 != null)
            {
                // The mvlv family follows the same sequence, limited to its W1 helper.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
                {
                    var Item = drw.Data[2];
                    _mvlvHelperW1.UnsetRO_ByName(Item, 1101);
                    _mvlvHelperW1.UnsetRO_ByName(Item, 1102);
                    _mvlvHelperW1.UnsetRO_ByName(Item, 1103);
                }
                MvlvWorkGridW1LockRows();
            }
            // chek
            if (_chekBuilt && _chekHelperW1 != null)
            {
                // chek items have a fourth entry, 1109, cleared along with the other three.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("chek")))
                {
                    var Item = drw.Data[2];
                    _chekHelperW1.UnsetRO_ByName(Item, 1101);
                    _chekHelperW1.UnsetRO_ByName(Item, 1102);
                    _chekHelperW1.UnsetRO_ByName(Item, 1103);
                    _chekHelperW1.UnsetRO_ByName(Item, 1109);
                }
                ChekWorkGridW1LockRows();
            }
            // stra
            if (_straBuilt && _straHelperW1 != null)
            {
                // stra items also clear 1109 in addition to the three shared entries.
                foreach (var drw in AllItems.Where(x => x.Data[1].StartsWith("stra")))
                {
                    var Item = drw.Data[2];
                    _straHelperW1.UnsetRO_ByName(Item, 1101);
                    _straHelperW1.UnsetRO_ByName(Item, 1102);
                    _straHelperW1.UnsetRO_ByName(Item, 1103);
                    _straHelperW1.UnsetRO_ByName(Item, 1109);
                }
                StraWorkGridW1LockRows();
            }
        }

        // Read Only Lock Pressure Grid W1
        public void PipeworkRefreshLockPressGridByType(string typePrefix)
        {
            // A null, empty or blank prefix does nothing.
            if (string.IsNullOrWhiteSpace(typePrefix))
                return;
            // The test ignores case and the first matching family wins, so "CHEK-7" runs only the
            // chek lock. Nothing is cleared first, so locks already set stay in place; an unbuilt
            // family or an unknown prefix does nothing.
            if (typePrefix.StartsWith("batl", StringComparison.OrdinalIgnoreCase) && _batlBuilt && _batlHelperW1 != null)
            {
                BatlWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("bran", StringComparison.OrdinalIgnoreCase) && _branBuilt && _branHelperW1 != null)
            {
                BranWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("redu", StringComparison.OrdinalIgnoreCase) && _reduBuilt && _reduHelperW1 != null)
            {
                ReduWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase) && _mvlvBuilt && _mvlvHelperW1 != null)
            {
                MvlvWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("chek", StringComparison.OrdinalIgnoreCase) && _chekBuilt && _chekHelperW1 != null)
            {
                ChekWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("stra", StringComparison.OrdinalIgnoreCase) && _straBuilt && _straHelperW1 != null)
            {
                StraWorkGridW1LockRows();
                return;
            }
        }

        // เรียก Refresh การแสดงผลของ Grid ต่าง ๆ ที่ Item ชื่อนี้ โชว์อยู่
        public void PipeworkRefreshByItem(string itemName)
        {
            // prli
            RefreshColumnForGrid(WorkPrliGridW1, prliW1VM.Rows, itemName);
            // For each W grid, the rows raise change notifications for the item's key and then the
            // grid refreshes that column.
            RefreshColumnForGrid(WorkPrliGridW2, prliW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkPrliGridW3, prliW3VM.Rows, itemName);
            // The R1 grids only have their column refreshed; no row notifications are raised for
            // them.
            WorkPrliGridR1.RefreshColumn(itemName);

            // prnn
            RefreshColumnForGrid(WorkPrnnGridW1, prnnW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkPrnnGridW2, prnnW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkPrnnGridW3, prnnW3VM.Rows, itemName);
            WorkPrnnGridR1.RefreshColumn(itemName);

            // batl
            RefreshColumnForGrid(WorkBatlGridW1, batlW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkBatlGridW2, batlW2VM.Rows, itemName);

            // batl, bran, redu, chek and stra each have two W grids and one R1 grid; mvlv,
            // refreshed last, has three W grids.
            WorkBatlGridR1.RefreshColumn(itemName);

            // bran
            RefreshColumnForGrid(WorkBranGridW1, branW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkBranGridW2, branW2VM.Rows, itemName);

            WorkBranGridR1.RefreshColumn(itemName);

            // redu
            RefreshColumnForGrid(WorkReduGridW1, reduW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkReduGridW2, reduW2VM.Rows, itemName);

            WorkReduGridR1.RefreshColumn(itemName);

            // chek
            RefreshColumnForGrid(WorkChekGridW1, chekW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkChekGridW2, chekW2VM.Rows, itemName);

            WorkChekGridR1.RefreshColumn(itemName);

            // stra
            RefreshColumnForGrid(WorkStraGridW1, straW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkStraGridW2, straW2VM.Rows, itemName);

            WorkStraGridR1.RefreshColumn(itemName);


            // mvlv
            RefreshColumnForGrid(WorkMvlvGridW1, mvlvW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkMvlvGridW2, mvlvW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkMvlvGridW3, mvlvW3VM.Rows, itemName);

            WorkMvlvGridR1.RefreshColumn(itemName);

        }


        // สำหรับ กรณี Edit Pipe เปลี่ยน แค่ ค่า W2
        public void workRefreshPrliGridW2()
        {
            // BuildPrliGrids is called before anything in W2 is touched.
            BuildPrliGrids();
            // Pending edits are committed, the cell and then the row, so that typed values reach
            // the row objects before those rows are cleared and rebuilt. Otherwise an open edit
            // would be lost or written to a discarded row.
            WorkPrliGridW2.CommitEdit(DataGridEditingUnit.Cell, true);
            WorkPrliGridW2.CommitEdit(DataGridEditingUnit.Row, true);
            // Only W2 is rebuilt and locked again; W1, W3 and R1 keep their current rows.
            PrliGridW2Initial();
            PrliGridW2AddRows();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                PrliWorkGridW2LockRows();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public void workRefreshPrnnGridW2()
        {
            // This is the same commit-then-rebuild sequence for the prnn W2 grid.
            BuildPrnnGrids();
            WorkPrnnGridW2.CommitEdit(DataGridEditingUnit.Cell, true);
            WorkPrnnGridW2.CommitEdit(DataGridEditingUnit.Row, true);
            PrnnGridW2Initial();
            PrnnGridW2AddRows();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_workbookResourcesReleased)
                    return;
                PrnnWorkGridW2LockRows();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Sends row change notifications and then refreshes the grid column for one key. A null
        /// rows collection returns before the grid is refreshed.
        /// </summary>
        private static void RefreshColumnForGrid(WorkbookGrid grid, IEnumerable<MatrixRow> rows, string key)
        {
            if (rows == null) return;
            foreach (var row in rows)
                row.NotifyCellChanged(key);
            grid.RefreshColumn(key);
        }

        //======================================================================
        //======================================================================
        //======================================================================


        // Pipe Attribute Grid Initial
        private void PrliGridW1Initial() => WorkbookGridSupport.Initialize(WorkPrliGridW1, prliW1VM, AllItems, "prli");
        /// <summary>
        /// Each grid is initialized from its own view model, with the full AllItems list and the
        /// "prli" type filter.
        /// </summary>
        private void PrliGridW2Initial() => WorkbookGridSupport.Initialize(WorkPrliGridW2, prliW2VM, AllItems, "prli");
        private void PrliGridW3Initial() => WorkbookGridSupport.Initialize(WorkPrliGridW3, prliW3VM, AllItems, "prli");
        private void PrliGridR1Initial() => WorkbookGridSupport.Initialize(WorkPrliGridR1, prliR1VM, AllItems, "prli");

        // Pipe Attribute Grid Add Rows
        private void PrliGridW1AddRows()
        {
            // Clearing first lets repeated refreshes rebuild the row set without duplicates. The
            // order of the AddRow calls sets the on-screen order, which is why 4 comes before 3.
            prliW1VM.Rows.Clear();
            prliW1VM.AddRow("prli", 2, AllItems);
            prliW1VM.AddRow("prli", 4, AllItems);
            prliW1VM.AddRow("prli", 3, AllItems);
            prliW1VM.AddRow("prli", 7, AllItems);
            prliW1VM.AddRow("prli", 20, AllItems);
            prliW1VM.AddRow("prli", 21, AllItems);
            prliW1VM.AddRow("prli", 22, AllItems);
            prliW1VM.AddRow("prli", 23, AllItems);
            prliW1VM.AddRow("prli", 24, AllItems);
            prliW1VM.AddRow("prli", 35, AllItems);
            prliW1VM.AddRow("prli", 36, AllItems);
            prliW1VM.AddRow("prli", 38, AllItems);
            prliW1VM.AddRow("prli", 39, AllItems);

            prliW1VM.AddRow("prli", 40, AllItems);
        }
        private void PrliGridW2AddRows()
        {
            prliW2VM.Rows.Clear();
            prliW2VM.AddRow("prli", 2, AllItems);
            // The class choices are the distinct Class values from the catalog, sorted by the
            // default string order. They are rebuilt from the catalog on every call.
            var ClassCombo = new MatrixRow("prli", 10, AllItems)
            {
                UseCombo = true,
                ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                .Select(p => p.Class)
                .Distinct()
                .OrderBy(x => x)
                .ToList()
            };
            prliW2VM.Rows.Add(ClassCombo);

            // Sizes are sorted by AppSettings.NpsSortKey rather than as plain text.
            var SizeCombo = new MatrixRow("prli", 11, AllItems)
            {
                UseCombo = true,
                ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                .Select(p => p.Size)
                .Distinct()
                .OrderBy(AppSettings.NpsSortKey)
                .ToList()
            };
            prliW2VM.Rows.Add(SizeCombo);

            // The type row's choices come from WinHelper instead of an inline list.
            var TypeCombo = new MatrixRow("prli", 216, AllItems) { UseCombo = true };
            WinHelper.ApplyPipeTypeComboSource(TypeCombo);
            prliW2VM.Rows.Add(TypeCombo);

            prliW2VM.AddRow("prli", 13, AllItems);

            prliW2VM.AddRow("prli", 352, AllItems);

            // These two rows are edited as check boxes through the W2 combo/check columns.
            var Veloinlet = new MatrixRow("prli", 316, AllItems) { UseCheck = true };
            prliW2VM.Rows.Add(Veloinlet);

            var Velo = new MatrixRow("prli", 315, AllItems) { UseCheck = true };
            prliW2VM.Rows.Add(Velo);

            // This collection initializer adds the fixed choices to the ComboSource list the row
            // already holds; it does not assign a new list.
            var Schedule = new MatrixRow("prli", 14, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Fitting", "0", "0.25", "0.5", "1", "2", "4" }
            };
            prliW2VM.Rows.Add(Schedule);

            prliW2VM.AddRow("prli", 12, AllItems);
            prliW2VM.AddRow("prli", 17, AllItems);
            prliW2VM.AddRow("prli", 18, AllItems);
            prliW2VM.AddRow("prli", 353, AllItems);
            prliW2VM.AddRow("prli", 15, AllItems);
            // This pressure row offers a fixed set of three choices and is filled the same way as
            // the schedule row.
            var Pres = new MatrixRow("prli", 54, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Dukler", "HTFS", "Homogeneous" }
            };
            prliW2VM.Rows.Add(Pres);

            // The last row added is the bottom row of the W2 grid.
            prliW2VM.AddRow("prli", 501, AllItems);
        }

    } // end class



} //end namespace
