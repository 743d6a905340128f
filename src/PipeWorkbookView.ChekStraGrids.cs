/*
 * Handles editing in the "chek" and "stra" workbook grids, where each column is one drawing item
 * matched case-insensitively by its Data[0] against the column header and each row is a fixed
 * DataIndex. The lost-focus handlers check numeric input, turn blank input into the "<empty>"
 * marker, commit the cell and row, and then recalculate the item and refresh dependent views. The
 * checkbox handlers recompute the pressure-drop flag from row 1109, and the cell-edit-ending
 * handlers either rename an item (row 2) or redraw it after a combo change. The AddRows methods
 * fill the view models, and the LockRows methods mark cells read-only from each item's lock flags.
 * The handlers expect _editRow, _editHeader and _oldValue to already describe the cell being
 * edited.
 */
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl, IDisposable
    {
        /// <summary>
        /// Runs when focus leaves any element inside the chek W grid. It takes the edited text,
        /// decides between the title path, the inlet/outlet/pressure-drop path and the plain
        /// numeric path, and each of those paths commits the grid edit before recalculating.
        /// </summary>
        private void WorkChekGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only a TextBox losing focus is handled, so checkboxes and combos in the same grid
            // pass through untouched.
            if (e.OriginalSource is not TextBox tb)
                return;

            // Without both the row and the column header there is no item to update.
            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            // Row 2 holds the item name, which is validated and renamed in the CellEditEnding
            // handler instead.
            if (_editRow.DataIndex == 2)
                return;

            // Marking the event handled stops it from bubbling to containers that might also react
            // to the focus change.
            e.Handled = true;

            // This is the row's current text for this column, trimmed, with null turned into "".
            // It is what the TextBox shows again after a failed parse.
            string oldValue = _editRow[_editHeader]?.Trim() ?? "";
            string newValue = (tb.Text ?? "").Trim();

            // Only the first item whose Data[0] equals the header, ignoring case, is updated.
            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // The instance is only used in the inlet/outlet/pressure-drop branch.
            LineCalculation parameters = new LineCalculation();

            // =========================
            // TITLE
            // =========================
            if (_editRow.DataIndex == 201)
            {
                // The title row takes any text, blank included, with no number check.
                tb.Text = newValue;

                var dg = (DataGrid)sender;
                // Committing the cell and then the row pushes the text into the bound MatrixRow
                // before the error check and the 3D grid refresh read it.
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);

                WinHelper.MarkDirty("WorkChekGridW_LostFocus");
                return;
            }

            // =========================
            // VALIDATE NUMBER
            // =========================
            if (!string.IsNullOrWhiteSpace(newValue) &&
                !string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                // The parse follows the current culture. For example, "12.5" passes here, while
                // "abc" shows the warning and restores the old value.
                if (!double.TryParse(newValue, out _))
                {
                    MessageBox.Show(
                        $"The input value '{newValue}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // The row is reset from _oldValue and the box from oldValue. UpdateTarget then
                    // re-reads the binding so the box shows what the row now holds.
                    _editRow[_editHeader] = _oldValue;
                    tb.Text = oldValue;

                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return;
                }
            }
            else
            {
                // Blank input, or "<empty>" in any letter case, is stored as the exact marker
                // "<empty>". For example, "  " and "<EMPTY>" both become "<empty>".
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }

            // =========================
            // INLET / OUTLET / PRESSDROP
            // =========================
            if (_editRow.DataIndex == 1101 ||
                _editRow.DataIndex == 1102 ||
                _editRow.DataIndex == 1103)
            {
                // The code labels rows 1101–1103 inlet, outlet and pressure drop. Their status
                // flags live in 1098–1100, and changing them can change which values are locked
                // across every workbook.
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                // The flags are computed from item.Data after both commits. For example, inlet "5"
                // sets 1098 to "INLET_ENTERED", and a blank or "<empty>" inlet resets it to
                // "<empty>".
                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";

                // The flag drops to "<empty>" only when 1103 is empty and 1109 is exactly "False".
                // For example, a blank 1103 with 1109 "True" still gives "PRESSDROP_ENTERED".
                item.Data[1100] =
                    (IsEmpty(item.Data[1103]) && item.Data[1109] == "False")
                    ? "<empty>"
                    : "PRESSDROP_ENTERED";

                // The order here is: recalculate this item, resolve calculation direction over all
                // items, update the run button, then refresh the lock/press grids in all three
                // workbook views.
                chekWindow.chekCalculations1(item);
                parameters.SelectConnectorCalculationDirectionLocal(AllItems, item);

                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else
            {
                // Other numeric rows only recalculate this item, re-check errors and redraw its 3D
                // shape.
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                chekWindow.chekCalculations1(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item, true, true);
            }

            // This is reached by both numeric branches. The title branch marks dirty itself, and a
            // failed parse returns without marking.
            WinHelper.MarkDirty("WorkChekGridW_LostFocus");

            // The check is case-sensitive, unlike the validation test above, and treats whitespace
            // and the exact marker "<empty>" as empty.
            bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }
        
        /// <summary>
        /// Handles checkbox clicks in chek W1. The checkbox state is pushed to its row first, and
        /// only the row 1109 checkbox then changes the item's pressure-drop flag and triggers a
        /// recalculation.
        /// </summary>
        private void WorkChekGridW1_CheckClicked(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not CheckBox cb)
                return;

            if (cb.DataContext is not MatrixRow row)
                return;

            // Both parents are found by walking up the visual tree from the checkbox. If no
            // DataGrid ancestor is found, the sender is used as the grid.
            var cell = FindParent<DataGridCell>(cb);
            var dg = FindParent<DataGrid>(cb) ?? (DataGrid)sender;

            if (cell == null || dg == null)
                return;

            // The header may be plain text or a TextBlock, and either form gives the item name
            // used for matching.
            string header =
                cell.Column.Header as string
                ?? (cell.Column.Header as TextBlock)?.Text
                ?? "";

            if (string.IsNullOrWhiteSpace(header))
                return;

            // The IsChecked value is written to the bound row before item.Data[1109] is read
            // below. Without this step the old checkbox state would be used.
            cb.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();

            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], header, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // Any other checkbox row has already been written to its source by this point but
            // causes no recalculation.
            if (row.DataIndex != 1109)
                return;

            // For example, "True" gives "PRESSDROP_ENTERED", while "False", blank or "<empty>"
            // give "<empty>".
            item.Data[1100] =
                IsFalse(item.Data[1109])
                ? "<empty>"
                : "PRESSDROP_ENTERED";

            WinHelper.MarkDirty("WorkChekGridW1_CheckClicked");

            LineCalculation parameters = new LineCalculation();
            // The same recalculation and refresh order is used as for inlet, outlet and
            // pressure-drop edits.
            parameters.SelectConnectorCalculationDirectionLocal(AllItems, item);

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // This helper treats blank, "<empty>" and the exact string "False" as unchecked.
            bool IsFalse(string v) =>
                string.IsNullOrWhiteSpace(v) || v == "<empty>" || v == "False";
        }
        
        /// <summary>
        /// Handles committing the name row (2) in chek W1. The rename is accepted only when
        /// DrawingItem.NameUpdateShape, given the old and new names, returns true. Otherwise the
        /// edit is cancelled and the old name is shown again.
        /// </summary>
        private void WorkChekGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits need no rename.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (_editRow.DataIndex != 2)
                return;

            var dg = (DataGrid)sender;
            // The edited text is read from the TextBox inside the cell's content, because the
            // binding has not been written yet at this point.
            var tb = FindVisualChild<TextBox>(e.Column.GetCellContent(e.Row));

            string newVal = tb?.Text?.Trim() ?? "";

            // The rename is rejected for blank text, the "<empty>" marker, or a false result from
            // NameUpdateShape. For example, clearing a name "P1" leaves the cell showing "P1".
            if (string.IsNullOrWhiteSpace(newVal) ||
                newVal == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newVal))
            {
                // Setting e.Cancel keeps the grid in edit mode, and the CancelEdit calls then roll
                // back the cell and the row.
                e.Cancel = true;

                tb.Text = _oldValue;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                ((DataGrid)sender).CancelEdit();
                dg.CancelEdit(DataGridEditingUnit.Cell);
                dg.CancelEdit(DataGridEditingUnit.Row);
            }
        }

        /// <summary>
        /// Handles edit ending in chek W2. Only the combo rows 995 and 993 trigger an error
        /// re-check and a 3D redraw.
        /// </summary>
        private void WorkChekGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not MatrixRow)
                return;

            if (e.Column?.Header is not string)
                return;

            // The item is found from _editHeader, not from e.Column.Header. The two guards above
            // only check the row and header types.
            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            if (_editRow.DataIndex != 995 && _editRow.DataIndex != 993)
                return;

            CheckErrorUpdateRunButtonScheduled(item);
            Win3DRender.RefreshShape3D(AllItems, item, true, true);
            WinHelper.MarkDirty("WorkChekGridW2_CellEditEnding");
        }

        /// <summary>
        /// The chek grids are built when their tab loads.
        /// </summary>
        private void ChekTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildChekGrids();
        }

        /// <summary>
        /// The three stra grids share one initialisation routine and differ only in the grid and
        /// view model passed.
        /// </summary>
        private void StraGridW1Initial() => WorkbookGridSupport.Initialize(WorkStraGridW1, straW1VM, AllItems, "stra");

        private void StraGridW2Initial() => WorkbookGridSupport.Initialize(WorkStraGridW2, straW2VM, AllItems, "stra");

        private void StraGridR1Initial() => WorkbookGridSupport.Initialize(WorkStraGridR1, straR1VM, AllItems, "stra");

        /// <summary>
        /// Rows appear in the order they are added, and clearing first keeps repeated builds from
        /// duplicating rows.
        /// </summary>
        private void StraGridW1AddRows()
        {
            straW1VM.Rows.Clear();
            straW1VM.AddRow("stra", 2, AllItems);
            straW1VM.AddRow("stra", 201, AllItems);
            straW1VM.AddRow("stra", 1101, AllItems);
            straW1VM.AddRow("stra", 1102, AllItems);
            straW1VM.AddRow("stra", 1103, AllItems);
            // Row 1109 shows as a checkbox, so its clicks go to WorkStraGridW1_CheckClicked rather
            // than the lost-focus text path.
            var chk = new MatrixRow("stra", 1109, AllItems)
            {
                UseCheck = true,
            };
            straW1VM.Rows.Add(chk);
            straW1VM.AddRow("stra", 1107, AllItems);
            straW1VM.AddRow("stra", 1114, AllItems);
            straW1VM.AddRow("stra", 1115, AllItems);
        }

        /// <summary>
        /// Builds stra W2, where 995, 991 and 993 are combo rows. Their changes are handled in
        /// WorkStraGridW2_CellEditEnding.
        /// </summary>
        private void StraGridW2AddRows()
        {
            straW2VM.Rows.Clear();
            straW2VM.AddRow("stra", 2, AllItems);
            straW2VM.AddRow("stra", 997, AllItems);
            straW2VM.AddRow("stra", 998, AllItems);
            straW2VM.AddRow("stra", 1001, AllItems);
            straW2VM.AddRow("stra", 999, AllItems);
            straW2VM.AddRow("stra", 1000, AllItems);
            // Row 995 offers "Horizontal" and "Vertical".
            var box1 = new MatrixRow("stra", 995, AllItems)
            {
                UseCombo = true,
                ComboSource =
                {
                    "Horizontal",
                    "Vertical",
                }
            };
            straW2VM.Rows.Add(box1);
            straW2VM.AddRow("stra", 996, AllItems);

            // Row 991 offers seven choices.
            var box2 = new MatrixRow("stra", 991, AllItems)
            {
                UseCombo = true,
                ComboSource =
                {
                    "Y-Strainer",
                    "Basket",
                    "User1",
                    "User2",
                    "User3",
                    "User4",
                    "User5",
                }
            };
            straW2VM.Rows.Add(box2);
            // Row 993 offers "Normal" and "Flipped".
            var box5 = new MatrixRow("stra", 993, AllItems)
            {
                UseCombo = true,
                ComboSource =
                {
                    "Normal",
                    "Flipped",
                }
            };
            straW2VM.Rows.Add(box5);

            straW2VM.AddRow("stra", 994, AllItems);
            straW2VM.AddRow("stra", 123, AllItems);
        }

        /// <summary>
        /// Builds stra R1 with the name row followed by rows 1104–1106.
        /// </summary>
        private void StraGridR1AddRows()
        {
            straR1VM.Rows.Clear();
            straR1VM.AddRow("stra", 2, AllItems);
            straR1VM.AddRow("stra", 1104, AllItems);
            straR1VM.AddRow("stra", 1105, AllItems);
            straR1VM.AddRow("stra", 1106, AllItems);
        }

        /// <summary>
        /// Creates the W1 helper once, clears every read-only mark, then locks cells for each stra
        /// item. The locks from Data[1096], Data[1097] and the pressure-drop checkbox add together,
        /// and none of them unlocks a cell.
        /// </summary>
        private void StraWorkGridW1LockRows()
        {
            _straHelperW1 ??= new WorkbookGridDataHelper<MatrixRow>(
                WorkStraGridW1,
                straW1VM.Rows,
                null,
                null,
                AllItems
            );

            _straHelperW1?.ResetRO();

            // Matching is on Data[1] starting with "stra". Cells are found by the item's Data[2]
            // name.
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("stra")))
            {
                string matchName = item.Data[2];
                string firstLock = item.Data[1096];
                string equationLock = item.Data[1097];
                string pressCheck = item.Data[1109];
                string pressCalc = item.Data[1100];

                const int IN_ROW = 1101;
                const int OUT_ROW = 1102;
                const int PD_ROW = 1103;
                const int CHECK_PD_ROW = 1109;

                // Only LOCK_IN, LOCK_OUT and LOCK_PD act in Data[1096]. Other values lock nothing
                // here.
                switch (firstLock)
                {
                    case "LOCK_IN":
                        _straHelperW1.SetRO_ByName(matchName, IN_ROW);
                        break;

                    case "LOCK_OUT":
                        _straHelperW1.SetRO_ByName(matchName, OUT_ROW);
                        break;

                    case "LOCK_PD":
                        _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                        break;
                }

                // This adds to the first lock. For example, Data[1096] "LOCK_IN" with Data[1097]
                // "LOCK_OUT_PD" makes all three rows read-only.
                switch (equationLock)
                {
                    case "LOCK_ALL":
                        _straHelperW1.SetRO_ByName(matchName, IN_ROW);
                        _straHelperW1.SetRO_ByName(matchName, OUT_ROW);
                        _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                        break;

                    case "LOCK_OUT_PD":
                        _straHelperW1.SetRO_ByName(matchName, OUT_ROW);
                        _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                        break;

                    case "LOCK_PD":
                        _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                        break;

                    case "LOCK_IN_OUT":
                        _straHelperW1.SetRO_ByName(matchName, IN_ROW);
                        _straHelperW1.SetRO_ByName(matchName, OUT_ROW);
                        break;

                    case "LOCK_IN":
                        _straHelperW1.SetRO_ByName(matchName, IN_ROW);
                        break;

                    case "LOCK_OUT":
                        _straHelperW1.SetRO_ByName(matchName, OUT_ROW);
                        break;

                    case "LOCK_IN_PD":
                        _straHelperW1.SetRO_ByName(matchName, IN_ROW);
                        _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                        break;
                }

                // A checked pressure-drop box makes the pressure-drop row read-only.
                if (pressCheck == "True")
                {
                    _straHelperW1.SetRO_ByName(matchName, PD_ROW);
                }

                // When the box is not "True" but 1100 is "PRESSDROP" or "PRESSDROP_ENTERED", the
                // checkbox row itself is locked. For example, "False" with "PRESSDROP_ENTERED"
                // locks row 1109, while "False" with "<empty>" leaves it editable.
                if (pressCheck != "True")
                {
                    if (pressCalc == "PRESSDROP" ||
                        pressCalc == "PRESSDROP_ENTERED")
                    {
                        _straHelperW1.SetRO_ByName(matchName, CHECK_PD_ROW);
                    }
                }
            }
        }

        /// <summary>
        /// In stra W2 the only lock is the name row (2) of each stra item, so names can be edited
        /// only in W1.
        /// </summary>
        private void StraWorkGridW2LockRows()
        {
            _straHelperW2 ??= new WorkbookGridDataHelper<MatrixRow>(
                WorkStraGridW2,
                straW2VM.Rows,
                null,
                null,
                AllItems
            );

            _straHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("stra")))
            {
                string matchName = item.Data[2];

                _straHelperW2.SetRO_ByName(matchName, 2);
            }
        }

        /// <summary>
        /// Follows the same steps as the chek lost-focus handler, with straWindow.straCalculations1
        /// as the per-item recalculation.
        /// </summary>
        private void WorkStraGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not TextBox tb)
                return;

            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            if (_editRow.DataIndex == 2)
                return;

            e.Handled = true;

            string oldValue = _editRow[_editHeader]?.Trim() ?? "";
            string newValue = (tb.Text ?? "").Trim();

            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            LineCalculation parameters = new LineCalculation();

            // =========================
            // TITLE
            // =========================
            if (_editRow.DataIndex == 201)
            {
                tb.Text = newValue;

                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);

                WinHelper.MarkDirty("WorkStraGridW_LostFocus");
                return;
            }

            // =========================
            // VALIDATE NUMBER
            // =========================
            if (!string.IsNullOrWhiteSpace(newValue) &&
                !string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                if (!double.TryParse(newValue, out _))
                {
                    MessageBox.Show(
                        $"The input value '{newValue}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    _editRow[_editHeader] = _oldValue;
                    tb.Text = oldValue;

                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return;
                }
            }
            else
            {
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }

            // =========================
            // INLET / OUTLET / PRESSDROP
            // =========================
            if (_editRow.DataIndex == 1101 ||
                _editRow.DataIndex == 1102 ||
                _editRow.DataIndex == 1103)
            {
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";

                item.Data[1100] =
                    (IsEmpty(item.Data[1103]) && item.Data[1109] == "False")
                    ? "<empty>"
                    : "PRESSDROP_ENTERED";

                // The item is recalculated first so the calculation direction is resolved from
                // fresh values.
                straWindow.straCalculations1(item);
                parameters.SelectConnectorCalculationDirectionLocal(AllItems, item);

                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else
            {
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;

                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                straWindow.straCalculations1(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item, true, true);
            }

            WinHelper.MarkDirty("WorkStraGridW_LostFocus");

            bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// Behaves the same as the chek checkbox handler: the state is pushed to its row first, and
        /// only row 1109 updates Data[1100] and triggers a recalculation.
        /// </summary>
        private void WorkStraGridW1_CheckClicked(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not CheckBox cb)
                return;

            if (cb.DataContext is not MatrixRow row)
                return;

            var cell = FindParent<DataGridCell>(cb);
            var dg = FindParent<DataGrid>(cb) ?? (DataGrid)sender;

            if (cell == null || dg == null)
                return;

            string header =
                cell.Column.Header as string
                ?? (cell.Column.Header as TextBlock)?.Text
                ?? "";

            if (string.IsNullOrWhiteSpace(header))
                return;

            cb.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();

            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], header, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            if (row.DataIndex != 1109)
                return;

            item.Data[1100] =
                IsFalse(item.Data[1109])
                ? "<empty>"
                : "PRESSDROP_ENTERED";

            WinHelper.MarkDirty("WorkStraGridW1_CheckClicked");

            LineCalculation parameters = new LineCalculation();
            parameters.SelectConnectorCalculationDirectionLocal(AllItems, item);

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            bool IsFalse(string v) =>
                string.IsNullOrWhiteSpace(v) || v == "<empty>" || v == "False";
        }
        
        /// <summary>
        /// Handles committing the stra W1 name row, accepting the rename only when NameUpdateShape
        /// returns true.
        /// </summary>
        private void WorkStraGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (_editRow.DataIndex != 2)
                return;

            var dg = (DataGrid)sender;
            var tb = FindVisualChild<TextBox>(e.Column.GetCellContent(e.Row));

            string newVal = tb?.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(newVal) ||
                newVal == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newVal))
            {
                e.Cancel = true;

                tb.Text = _oldValue;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                ((DataGrid)sender).CancelEdit();
                dg.CancelEdit(DataGridEditingUnit.Cell);
                dg.CancelEdit(DataGridEditingUnit.Row);
            }
        }

        /// <summary>
        /// Unlike the chek W2 handler, this one also reacts to row 991, the seven-choice combo.
        /// </summary>
        private void WorkStraGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not MatrixRow)
                return;

            if (e.Column?.Header is not string)
                return;

            DrawingItem item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            if (_editRow.DataIndex != 991 && _editRow.DataIndex != 995 && _editRow.DataIndex != 993)
                return;

            CheckErrorUpdateRunButtonScheduled(item);
            Win3DRender.RefreshShape3D(AllItems, item, true, true);
            WinHelper.MarkDirty("WorkStraGridW2_CellEditEnding");
        }

        /// <summary>
        /// The stra grids are built when their tab loads.
        /// </summary>
        private void StraTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildStraGrids();
        }

        /// <summary>
        /// Makes a read-only, 80-wide column bound to each row's Unit. The style is set only when
        /// one is given, so a null keeps the column's default element style.
        /// </summary>
        private static DataGridTextColumn MakeUnitColumn(Style readStyle)
        {
            var column = new DataGridTextColumn
            {
                Header = "Unit",
                Binding = new Binding("Unit"),
                IsReadOnly = true,
                Width = 80
            };

            if (readStyle != null)
                column.ElementStyle = readStyle;

            return column;
        }
    }
}
