/*
 * Builds the column-per-item workbook grids for items whose type tag in Data[1] starts with
 * "batl", "bran" or "redu", and reacts to edits made in them. Each family has three grids (W1, W2,
 * R1). AddRows methods fill each grid's view model with one row per data index. LockRows methods
 * reuse one cached WorkbookGridDataHelper per grid to clear and then set read-only cells.
 * Focus-loss handlers validate a typed value, commit it, rerun the family calculation and refresh
 * dependent views. Edit-ending handlers vet renames and combo changes. The handlers read the
 * _editRow, _editHeader and _oldValue fields and expect them to describe the cell currently being
 * edited.
 */
using System;
using System.IO.Packaging;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using SharpVectors.Converters.Wpf.BaseClasses;
using OBLELIX.Helpers;
using OBLELIX.Models;
using HelixToolkit.Wpf;

namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl, IDisposable
    {
        #region BATL GRID

        /// <summary>
        /// Rows appear in the grid in the order added here, so the W2 layout is set by the call
        /// order rather than by data index. Clearing first means a repeated call rebuilds the rows
        /// instead of appending duplicates.
        /// </summary>
        void BatlGridW2AddRows()
        {
            batlW2VM.Rows.Clear();

            batlW2VM.AddRow("batl", 2, AllItems);
            batlW2VM.AddRow("batl", 997, AllItems);
            batlW2VM.AddRow("batl", 998, AllItems);
            batlW2VM.AddRow("batl", 1001, AllItems);
            batlW2VM.AddRow("batl", 999, AllItems);
            batlW2VM.AddRow("batl", 1000, AllItems);

            // The collection initializer on ComboSource adds "Horizontal" and "Vertical" to the
            // row's existing list rather than replacing it. The row is then added to Rows directly
            // instead of through AddRow so these combo settings are kept.
            var orientationRow = new MatrixRow("batl", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            batlW2VM.Rows.Add(orientationRow);

            batlW2VM.AddRow("batl", 996, AllItems);

            var directionRow = new MatrixRow("batl", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };
            batlW2VM.Rows.Add(directionRow);

            batlW2VM.AddRow("batl", 123, AllItems);
        }

        /// <summary>
        /// Fills the R1 grid with the name row (2) and rows 1104 to 1106, again clearing first so
        /// the rows are not duplicated.
        /// </summary>
        void BatlGridR1AddRows()
        {
            batlR1VM.Rows.Clear();

            batlR1VM.AddRow("batl", 2, AllItems);
            batlR1VM.AddRow("batl", 1104, AllItems);
            batlR1VM.AddRow("batl", 1105, AllItems);
            batlR1VM.AddRow("batl", 1106, AllItems);
        }

        /// <summary>
        /// Marks the inlet (1101), outlet (1102) and pressure-drop (1103) cells of each batl item
        /// read-only, based on the two lock codes stored on that item. Earlier locks are cleared
        /// first, so the result reflects only the current codes.
        /// </summary>
        void BatlWorkGridW1LockRows()
        {
            // The helper is created on the first call and reused afterwards. It keeps the
            // batlW1VM.Rows collection it was given, and AddRows only clears and refills that same
            // collection, so the helper stays attached to it.
            if (_batlHelperW1 == null)
            {
                _batlHelperW1 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkBatlGridW1,
                    batlW1VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            // ---------------------------------------------
            // 3) Reset RO for this grid
            // ---------------------------------------------
            _batlHelperW1?.ResetRO();

            // ---------------------------------------------
            // 4) Apply custom locks (RO for specific col)
            // ---------------------------------------------
            var batlItems = AllItems.Where(x => x.Data[1].StartsWith("batl")).ToList();
            // Every item whose Data[1] starts with "batl" is processed, and each one's cells are
            // located by its Data[2] value through SetRO_ByName.
            foreach (var batlItem in batlItems)
            {
                string name = batlItem.Data[2];
                string firstLock = batlItem.Data[1096];
                string equationLock = batlItem.Data[1097];

                int IndexInlet = 1101;
                int IndexOutlet = 1102;
                int IndexPressDrop = 1103;

                // The Data[1096] code locks at most one cell. The Data[1097] code below is checked
                // independently, so the two add up. For example, firstLock "LOCK_IN" together with
                // equationLock "LOCK_OUT_PD" locks all three cells. When both codes are "<empty>",
                // neither chain matches and nothing is locked.
                if (firstLock == "<empty>" && equationLock == "<empty>") { }
                else if (firstLock == "LOCK_IN") { _batlHelperW1.SetRO_ByName(name, IndexInlet); }
                else if (firstLock == "LOCK_OUT") { _batlHelperW1.SetRO_ByName(name, IndexOutlet); }
                else if (firstLock == "LOCK_PD") { _batlHelperW1.SetRO_ByName(name, IndexPressDrop); }

                // Data[1097] selects a combination of cells to lock; "LOCK_ALL" locks inlet,
                // outlet and pressure drop. A value not listed here, including "<empty>", adds no
                // lock.
                if (equationLock == "LOCK_ALL")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexInlet);
                    _batlHelperW1.SetRO_ByName(name, IndexOutlet);
                    _batlHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexOutlet);
                    _batlHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexInlet);
                    _batlHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexInlet);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _batlHelperW1.SetRO_ByName(name, IndexInlet);
                    _batlHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
            }
        }

        /// <summary>
        /// In the W2 grid only row 2 is locked, for every batl item, so an item's name can be
        /// changed only in the W1 grid.
        /// </summary>
        void BatlWorkGridW2LockRows()
        {
            // Create local cached instance (attached per grid)
            if (_batlHelperW2 == null)
            {
                _batlHelperW2 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkBatlGridW2,
                    batlW2VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            _batlHelperW2?.ResetRO();

            // The same "batl" prefix filter as in the W1 lock pass, so both grids lock the same
            // set of items.
            var batlItems = AllItems.Where(x => x.Data[1].StartsWith("batl")).ToList();
            foreach (var batlItem in batlItems)
            {
                string name = batlItem.Data[2];
                _batlHelperW2.SetRO_ByName(name, 2);
            }
        }

        /// <summary>
        /// Runs when an editor text box in a batl grid loses focus. Row 201 text is stored as
        /// typed. Any other value must be a number or blank, and blank is stored as the
        /// "&lt;empty&gt;" marker. After the cell and row are committed, the handler runs the
        /// calculations and refreshes the views that depend on the edited row.
        /// </summary>
        void WorkBatlGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only text-box editors are handled. Combo rows such as 995 and 993 are handled
            // instead in WorkBatlGridW2_CellEditEnding.
            if (!(e.OriginalSource is TextBox tb))
                return;

            // Without an active edit row and column header there is no cell to validate. Row 2,
            // the name row, is returned from next because WorkBatlGridW1_CellEditEnding validates
            // renames.
            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            // Equipment ID name
            if (_editRow.DataIndex == 2)
                return;

            // The event is marked handled before the item lookup, so it counts as handled even
            // when no item matches the header.
            e.Handled = true;

            // oldValue is the row's current text for this column, trimmed, and "" when the row
            // returns null.
            string oldValue = (_editRow[_editHeader])?.Trim() ?? "";
            string newValue = (tb.Text ?? "").Trim();

            // The edited column's header is matched case-insensitively against each item's
            // Data[0]. If no item matches, nothing is validated or committed.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // Used only in the 1101 to 1103 branch, for the connector direction calculation.
            LineCalculation calculation = new LineCalculation();

            // -----------------------------
            // 201 = Name editing (non-numeric allowed)
            // -----------------------------
            if (_editRow.DataIndex == 201)
            {
                // Row 201 accepts any text. Its only processing is trimming, so "  P-101 " is
                // stored as "P-101".
                tb.Text = newValue;

                // Commit the edit properly (OnCellEditEnding runs once)
                var grid0 = (System.Windows.Controls.DataGrid)sender;
                // Committing the cell and then the row ends the edit so the grid's edit-ending
                // logic runs only once. Row 201 then rechecks errors, refreshes the selected grid
                // in the 3D window and marks the document changed.
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                CheckErrorUpdateRunButtonScheduled(item);

                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty();
                return;
            }

            // -----------------------------
            // Normalize empty => "<empty>"
            // -----------------------------
            if (newValue.Length == 0 ||
                string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                // A blank entry or any casing of "<empty>" is stored as the exact marker
                // "<empty>", for example "  " or "<EMPTY>". That marker is what the IsEmpty checks
                // and the lock codes compare against.
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }
            else
            {
                // -----------------------------
                // Must be numeric (allow blank/empty)
                // -----------------------------
                if (!double.TryParse(newValue, out _))
                {
                    // double.TryParse uses the current culture's number format. For example,
                    // "12.5" passes under a culture that uses a dot as the decimal separator,
                    // while "abc" shows this warning.
                    MessageBox.Show(
                        $"The input value '{newValue}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // The row is set back to the _oldValue field and the text box to the value
                    // read from the row at entry. UpdateTarget then refreshes the box from its
                    // binding. Returning here means no commit, calculation or dirty marking
                    // happens for rejected input.
                    _editRow[_editHeader] = _oldValue;
                    tb.Text = oldValue;
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return;
                }
            }

            // -----------------------------
            // IN / OUT / PD rows => pressure calcs
            // -----------------------------
            if (_editRow.DataIndex == 1101 || _editRow.DataIndex == 1102 || _editRow.DataIndex == 1103)
            {
                // Rows 1101 to 1103 hold inlet, outlet and pressure drop. After the commit,
                // item.Data[1098] to [1100] are set from them. For example, inlet "10", outlet
                // "<empty>" and drop "2" give "INLET_ENTERED", "<empty>" and "PRESSDROP_ENTERED".
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                // Commit the edit properly (OnCellEditEnding runs once)
                var grid0 = (System.Windows.Controls.DataGrid)sender;
                // Both commits come before the status flags are read from item.Data, so the flags
                // see whatever the commit stored.
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                // keep your existing status updates
                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmpty(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";

                // The order is: batl calculation for this item, then connector direction over all
                // items, then run-button state. After that the lock grids of the pipe, equipment
                // and instrument workbooks are refreshed, and each is skipped when its Active
                // instance is null.
                batlWindow.batlCalculations1(item);
                calculation.SelectConnectorCalculationDirectionLocal(AllItems, item);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else
            {
                // Normal numeric input so just commit the edit (OnCellEditEnding runs once)
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                // Other numeric rows skip the pressure status flags. They recalculate this item,
                // recheck errors and then rebuild its 3D shape.
                var grid0 = (System.Windows.Controls.DataGrid)sender;
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                // non-1101/1102/1103 inputs
                batlWindow.batlCalculations1(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item);
            }

            WinHelper.MarkDirty();

            // Treats null, whitespace and the exact "<empty>" marker as empty. Being static, it
            // cannot capture the handler's locals or instance state.
            static bool IsEmpty(string value)
                => string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// Only committed edits of row 2 (the name row) are checked. Cancelled edits and other rows
        /// fall through unchanged.
        /// </summary>
        void WorkBatlGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // Reads _editRow without a null check, so it relies on _editRow having been set when
            // the edit began.
            if (_editRow.DataIndex != 2)
                return;

            var grid = (DataGrid)sender;
            var tb = e.EditingElement as TextBox;

            string newValue = tb?.Text?.Trim() ?? "";

            // A rename is rejected if it is blank, the "<empty>" marker, or refused by
            // DrawingItem.NameUpdateShape. For example, renaming "A" to "" is refused before
            // NameUpdateShape is ever called, because the || operator stops at the first true
            // test. When a rename is accepted, the commit goes ahead with no further work here.
            if (string.IsNullOrWhiteSpace(newValue) ||
                newValue == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newValue))
            {
                // Cancel the commit so DataGrid doesn't "think" it changed
                e.Cancel = true;

                // Restore TextBox back to old content immediately
                tb.Text = _oldValue;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                // Also exit edit mode so it doesn't keep the bad text visible
                ((DataGrid)sender).CancelEdit();
                // Cancels both the cell and the row edit so the grid leaves edit mode with the old
                // text rather than leaving a pending row edit.
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
                return;
            }
        }

        /// <summary>
        /// Used for the W2 grid, where the orientation (995) and direction (993) combo rows change
        /// the item's geometry.
        /// </summary>
        void WorkBatlGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only handle row edits from your MatrixRow grids
            if (!(e.Row.Item is MatrixRow rowItem))
                return;

            // Column 0 is ED (header null), so only process header != null columns
            if (!(e.Column?.Header is string header))
                return;

            // The item is found through _editHeader, not through the header of the column passed
            // in the event args. The header test above only filters out columns without a string
            // header, such as the first column.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // Only the two combo rows lead to a refresh. Other W2 rows are refreshed by
            // WorkBatlGridW_LostFocus.
            if (_editRow.DataIndex != 995 && _editRow.DataIndex != 993)
                return;

            CheckErrorUpdateRunButtonScheduled(item);
            Win3DRender.RefreshShape3D(AllItems, item);
            WinHelper.MarkDirty();
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example when the tab is shown again, so
        /// BuildBatlGrids runs on each load.
        /// </summary>
        void BatlTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildBatlGrids();
        }

        #endregion

        #region BRAN GRID Inputs

        /// <summary>
        /// Passes the W1 grid, its view model and the full item list to
        /// WorkbookGridSupport.Initialize. The "bran" prefix is the same one the bran lock methods
        /// use to filter items.
        /// </summary>
        void BranGridW1Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkBranGridW1,
                branW1VM,
                AllItems,
                tabPrefix: "bran");
        }

        void BranGridW2Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkBranGridW2,
                branW2VM,
                AllItems,
                tabPrefix: "bran"
            );
        }

        void BranGridR1Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkBranGridR1,
                branR1VM,
                AllItems,
                tabPrefix: "bran");
        }

        /// <summary>
        /// The bran W1 rows are the name (2), row 201, and the inlet, outlet and pressure-drop rows
        /// 1101 to 1103. These are the rows that WorkBranGridW_LostFocus and BranWorkGridW1LockRows
        /// act on.
        /// </summary>
        void BranGridW1AddRows()
        {
            branW1VM.Rows.Clear();

            branW1VM.AddRow("bran", 2, AllItems);
            branW1VM.AddRow("bran", 201, AllItems);
            branW1VM.AddRow("bran", 1101, AllItems);
            branW1VM.AddRow("bran", 1102, AllItems);
            branW1VM.AddRow("bran", 1103, AllItems);
        }

        /// <summary>
        /// Same row layout as batl W2, except that no direction (993) row is added. This is why
        /// WorkBranGridW2_CellEditEnding reacts only to row 995.
        /// </summary>
        void BranGridW2AddRows()
        {
            branW2VM.Rows.Clear();

            branW2VM.AddRow("bran", 2, AllItems);
            branW2VM.AddRow("bran", 997, AllItems);
            branW2VM.AddRow("bran", 998, AllItems);
            branW2VM.AddRow("bran", 1001, AllItems);
            branW2VM.AddRow("bran", 999, AllItems);
            branW2VM.AddRow("bran", 1000, AllItems);

            // Adds "Horizontal" and "Vertical" to the row's existing combo list before the row is
            // added to Rows directly.
            var orientationRow = new MatrixRow("bran", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            branW2VM.Rows.Add(orientationRow);

            branW2VM.AddRow("bran", 996, AllItems);
            branW2VM.AddRow("bran", 123, AllItems);
        }

        /// <summary>
        /// Fills the bran R1 grid with the name row and rows 1104 to 1106, clearing it first.
        /// </summary>
        void BranGridR1AddRows()
        {
            branR1VM.Rows.Clear();

            branR1VM.AddRow("bran", 2, AllItems);
            branR1VM.AddRow("bran", 1104, AllItems);
            branR1VM.AddRow("bran", 1105, AllItems);
            branR1VM.AddRow("bran", 1106, AllItems);
        }

        /// <summary>
        /// Locks the bran inlet, outlet and pressure-drop cells in the same way as
        /// BatlWorkGridW1LockRows, reading each item's codes from Data[1096] and Data[1097].
        /// </summary>
        void BranWorkGridW1LockRows()
        {
            if (_branHelperW1 == null)
            {
                _branHelperW1 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkBranGridW1,
                    branW1VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            // ---------------------------------------------
            // 3) Reset RO for this grid
            // ---------------------------------------------
            _branHelperW1?.ResetRO();

            // ---------------------------------------------
            // 4) Apply custom locks (RO for specific col)
            // ---------------------------------------------
            var branItems = AllItems.Where(x => x.Data[1].StartsWith("bran")).ToList();
            foreach (var branItem in branItems)
            {
                string name = branItem.Data[2];
                string firstLock = branItem.Data[1096];
                string equationLock = branItem.Data[1097];

                int IndexInlet = 1101;
                int IndexOutlet = 1102;
                int IndexPressDrop = 1103;

                // The two lock codes add up. For example, firstLock "LOCK_PD" with equationLock
                // "LOCK_IN" makes both the inlet and the pressure-drop cells read-only.
                if (firstLock == "<empty>" && equationLock == "<empty>") { }
                else if (firstLock == "LOCK_IN") { _branHelperW1.SetRO_ByName(name, IndexInlet); }
                else if (firstLock == "LOCK_OUT") { _branHelperW1.SetRO_ByName(name, IndexOutlet); }
                else if (firstLock == "LOCK_PD") { _branHelperW1.SetRO_ByName(name, IndexPressDrop); }

                if (equationLock == "LOCK_ALL")
                {
                    _branHelperW1.SetRO_ByName(name, IndexInlet);
                    _branHelperW1.SetRO_ByName(name, IndexOutlet);
                    _branHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _branHelperW1.SetRO_ByName(name, IndexOutlet);
                    _branHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _branHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _branHelperW1.SetRO_ByName(name, IndexInlet);
                    _branHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _branHelperW1.SetRO_ByName(name, IndexInlet);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _branHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _branHelperW1.SetRO_ByName(name, IndexInlet);
                    _branHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
            }
        }

        /// <summary>
        /// Locks row 2 for each bran item in W2, so renames happen only through the W1 grid and
        /// WorkBranGridW1_CellEditEnding.
        /// </summary>
        void BranWorkGridW2LockRows()
        {
            // Create local cached instance (attached per grid)
            if (_branHelperW2 == null)
            {
                _branHelperW2 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkBranGridW2,
                    branW2VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            _branHelperW2?.ResetRO();

            var branItems = AllItems.Where(x => x.Data[1].StartsWith("bran")).ToList();
            foreach (var branItem in branItems)
            {
                string name = branItem.Data[2];
                // The second argument is the row's data index, here the name row.
                _branHelperW2.SetRO_ByName(name, 2);
            }
        }

        /// <summary>
        /// Handles focus loss the same way as the batl handler, but runs
        /// branWindow.branCalculations1 instead. Row 2 is left to WorkBranGridW1_CellEditEnding,
        /// and row 201 is stored without the numeric check.
        /// </summary>
        void WorkBranGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // A local function here rather than a static one. It treats null, whitespace and the
            // exact "<empty>" marker as empty.
            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";
            if (!(e.OriginalSource is TextBox tb))
                return;

            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            // Equipment ID name
            if (_editRow.DataIndex == 2)
                return;

            e.Handled = true;

            string oldValue = (_editRow[_editHeader])?.Trim() ?? "";
            string newValue = (tb.Text ?? "").Trim();

            // The column header is matched case-insensitively against Data[0]. If no item matches,
            // the handler returns after the event has already been marked handled.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            LineCalculation calculation = new LineCalculation();

            // -----------------------------
            // 201 = Name editing (non-numeric allowed)
            // -----------------------------
            if (_editRow.DataIndex == 201)
            {
                tb.Text = newValue;

                // Commit the edit properly (OnCellEditEnding runs once)
                var grid0 = (System.Windows.Controls.DataGrid)sender;
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                CheckErrorUpdateRunButtonScheduled(item);

                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty();
                return;
            }

            // -----------------------------
            // Normalize empty => "<empty>"
            // -----------------------------
            if (newValue.Length == 0 ||
                string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }
            else
            {
                // -----------------------------
                // Must be numeric (allow blank/empty)
                // -----------------------------
                if (!double.TryParse(newValue, out _))
                {
                    MessageBox.Show(
                        $"The input value '{newValue}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Rejected text restores the row from the _oldValue field and the box from the
                    // row value read at entry. The handler returns without committing, calculating
                    // or marking the document changed.
                    _editRow[_editHeader] = _oldValue;
                    tb.Text = oldValue;
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return;
                }
            }

            // -----------------------------
            // IN / OUT / PD rows => pressure calcs
            // -----------------------------
            if (_editRow.DataIndex == 1101 || _editRow.DataIndex == 1102 || _editRow.DataIndex == 1103)
            {
                // The edited text, or "<empty>" for a blank entry, is placed in the box before the
                // cell and row commits.
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                // Commit the edit properly (OnCellEditEnding runs once)
                var grid0 = (System.Windows.Controls.DataGrid)sender;
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                // keep your existing status updates
                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmpty(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";

                // Calculation and refresh run in the same order as in the batl handler: the item's
                // bran calculation, then connector direction, then run-button state, then the
                // lock-grid refresh in the pipe, equipment and instrument workbooks.
                branWindow.branCalculations1(item);
                calculation.SelectConnectorCalculationDirectionLocal(AllItems, item);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else
            {
                // Normal numeric input so just commit the edit (OnCellEditEnding runs once)
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                var grid0 = (System.Windows.Controls.DataGrid)sender;
                grid0.CommitEdit(DataGridEditingUnit.Cell, true);
                grid0.CommitEdit(DataGridEditingUnit.Row, true);

                // non-1101/1102/1103 inputs
                branWindow.branCalculations1(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item);
            }

            WinHelper.MarkDirty();
        }

        /// <summary>
        /// Checks only committed edits of the bran name row. A blank name, the "&lt;empty&gt;"
        /// marker, or a refusal from DrawingItem.NameUpdateShape cancels the commit and restores
        /// _oldValue in the editor.
        /// </summary>
        void WorkBranGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (_editRow.DataIndex != 2)
                return;

            var grid = (DataGrid)sender;
            var tb = e.EditingElement as TextBox;

            string newValue = tb?.Text?.Trim() ?? "";

            // The || operator tests left to right, so NameUpdateShape is called only for a name
            // that is not blank and not the "<empty>" marker.
            if (string.IsNullOrWhiteSpace(newValue) ||
                newValue == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newValue))
            {
                // Cancel the commit so DataGrid doesn't "think" it changed
                e.Cancel = true;

                // Restore TextBox back to old content immediately
                tb.Text = _oldValue;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                // Also exit edit mode so it doesn't keep the bad text visible
                ((DataGrid)sender).CancelEdit();
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
                return;
            }
        }

        /// <summary>
        /// Bran W2 has no direction row, so only the orientation combo (995) leads to the error
        /// recheck, the 3D shape rebuild and dirty marking.
        /// </summary>
        void WorkBranGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only handle row edits from your MatrixRow grids
            if (!(e.Row.Item is MatrixRow rowItem))
                return;

            // Column 0 is ED (header null), so only process header != null columns
            if (!(e.Column?.Header is string header))
                return;

            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // Any other row returns here after the item lookup, with no side effects.
            if (_editRow.DataIndex != 995)
                return;

            CheckErrorUpdateRunButtonScheduled(item);
            Win3DRender.RefreshShape3D(AllItems, item);
            WinHelper.MarkDirty();
        }

        /// <summary>
        /// Rebuilds the bran grids on each Loaded event of the tab.
        /// </summary>
        void BranTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildBranGrids();
        }

        #endregion

        #region REDU GRID Inputs

        /// <summary>
        /// Uses the same initialization as the bran grids, with the "redu" prefix that the redu
        /// lock methods also filter on.
        /// </summary>
        void ReduGridW1Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkReduGridW1,
                reduW1VM,
                AllItems,
                tabPrefix: "redu");
        }

        void ReduGridW2Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkReduGridW2,
                reduW2VM,
                AllItems,
                tabPrefix: "redu"
            );
        }

        void ReduGridR1Initial()
        {
            WorkbookGridSupport.Initialize(
                WorkReduGridR1,
                reduR1VM,
                AllItems,
                tabPrefix: "redu");
        }

        /// <summary>
        /// The redu W1 rows match bran W1: name, row 201, and the pressure rows 1101 to 1103.
        /// </summary>
        void ReduGridW1AddRows()
        {
            reduW1VM.Rows.Clear();

            reduW1VM.AddRow("redu", 2, AllItems);
            reduW1VM.AddRow("redu", 201, AllItems);
            reduW1VM.AddRow("redu", 1101, AllItems);
            reduW1VM.AddRow("redu", 1102, AllItems);
            reduW1VM.AddRow("redu", 1103, AllItems);
        }

        /// <summary>
        /// Redu W2 has three combo rows: orientation (995), type (991) and direction (993). It also
        /// adds row 994 and leaves out row 999, which the batl and bran W2 grids include.
        /// </summary>
        void ReduGridW2AddRows()
        {
            reduW2VM.Rows.Clear();

            reduW2VM.AddRow("redu", 2, AllItems);
            reduW2VM.AddRow("redu", 997, AllItems);
            reduW2VM.AddRow("redu", 998, AllItems);
            reduW2VM.AddRow("redu", 1001, AllItems);
            reduW2VM.AddRow("redu", 1000, AllItems);

            var orientationRow = new MatrixRow("redu", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            reduW2VM.Rows.Add(orientationRow);

            reduW2VM.AddRow("redu", 996, AllItems);

            // Adds "Concentric" and "Eccentric" to the existing combo list, and the row is added
            // to Rows directly so the combo settings are kept.
            var typeRow = new MatrixRow("redu", 991, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Concentric", "Eccentric" }
            };
            reduW2VM.Rows.Add(typeRow);

            var directionRow = new MatrixRow("redu", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };
            reduW2VM.Rows.Add(directionRow);

            reduW2VM.AddRow("redu", 994, AllItems);
            reduW2VM.AddRow("redu", 123, AllItems);
        }

        /// <summary>
        /// Fills the redu R1 grid with the name row and rows 1104 to 1106, clearing it first.
        /// </summary>
        void ReduGridR1AddRows()
        {
            reduR1VM.Rows.Clear();

            reduR1VM.AddRow("redu", 2, AllItems);
            reduR1VM.AddRow("redu", 1104, AllItems);
            reduR1VM.AddRow("redu", 1105, AllItems);
            reduR1VM.AddRow("redu", 1106, AllItems);
        }

        /// <summary>
        /// Locks the redu inlet, outlet and pressure-drop cells from Data[1096] and Data[1097],
        /// using the same rules as the batl and bran W1 lock passes.
        /// </summary>
        void ReduWorkGridW1LockRows()
        {
            if (_reduHelperW1 == null)
            {
                _reduHelperW1 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkReduGridW1,
                    reduW1VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            // ---------------------------------------------
            // 3) Reset RO for this grid
            // ---------------------------------------------
            _reduHelperW1?.ResetRO();

            // ---------------------------------------------
            // 4) Apply custom locks (RO for specific col)
            // ---------------------------------------------
            var reduItems = AllItems.Where(x => x.Data[1].StartsWith("redu")).ToList();
            foreach (var reduItem in reduItems)
            {
                string name = reduItem.Data[2];
                string firstLock = reduItem.Data[1096];
                string equationLock = reduItem.Data[1097];

                int IndexInlet = 1101;
                int IndexOutlet = 1102;
                int IndexPressDrop = 1103;

                // The first chain locks at most one cell, and the Data[1097] chain below adds its
                // own. A code that is not recognized adds nothing.
                if (firstLock == "<empty>" && equationLock == "<empty>") { }
                else if (firstLock == "LOCK_IN") { _reduHelperW1.SetRO_ByName(name, IndexInlet); }
                else if (firstLock == "LOCK_OUT") { _reduHelperW1.SetRO_ByName(name, IndexOutlet); }
                else if (firstLock == "LOCK_PD") { _reduHelperW1.SetRO_ByName(name, IndexPressDrop); }

                if (equationLock == "LOCK_ALL")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexInlet);
                    _reduHelperW1.SetRO_ByName(name, IndexOutlet);
                    _reduHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexOutlet);
                    _reduHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexInlet);
                    _reduHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexInlet);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexOutlet);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _reduHelperW1.SetRO_ByName(name, IndexInlet);
                    _reduHelperW1.SetRO_ByName(name, IndexPressDrop);
                }
            }
        }

        /// <summary>
        /// Creates the W2 helper on the first call and reuses it later. Earlier locks are reset
        /// before row 2 is locked again.
        /// </summary>
        void ReduWorkGridW2LockRows()
        {
            // Create local cached instance (attached per grid)
            if (_reduHelperW2 == null)
            {
                _reduHelperW2 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkReduGridW2,
                    reduW2VM.Rows,
                    null,
                    null,
                    AllItems)
                    ;
            }

            _reduHelperW2?.ResetRO();

            var reduItems = AllItems.Where(x => x.Data[1].StartsWith("redu")).ToList();
            foreach (var reduItem in reduItems)
            {
                string name = reduItem.Data[2];
                // Locks the name row for each redu item in W2, whichever lock codes that item
                // carries.
                _reduHelperW2.SetRO_ByName(name, 2);
            }
        }
        #endregion
    }
}
