/*
 * Runs the editable matrix grids for reducer, "mvlv" and "chek" items. Each grid's columns are
 * items from the shared AllItems list, and its rows are Data indices added by the AddRows methods
 * after WorkbookGridSupport.Initialize. Edits reach LostFocus and CellEditEnding handlers, which
 * find the edited item by matching the column header against Data[0]. They then check the text,
 * commit the grid, run that item's calculation, and refresh run-button state, lock grids and the
 * 3D view. The LockRows methods rebuild read-only cells from each item's lock fields. All handlers
 * read the shared _editRow, _editHeader and _oldValue fields for the cell being edited.
 */
using Microsoft.Win32;
using OxyPlot.Axes;
using OxyPlot;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Data;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl, IDisposable
    {
        #region Work 탭

        /// <summary>
        /// Finishes an edit in the reducer work grid when the cell's text box loses focus. The name
        /// row is left to WorkReduGridW1_CellEditEnding. The tag row (201) is committed without a
        /// number check. Every other row becomes "&lt;empty&gt;" or must pass double.TryParse
        /// before it is committed. After the commit, pressure rows 1101–1103 also rewrite their
        /// entered-flags and refresh lock grids in all three workbook views, while other rows
        /// rebuild the 3D shape instead.
        /// </summary>
        private void WorkReduGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Treats blank, whitespace-only and the exact text "<empty>" as no value; this
            // comparison is case-sensitive, unlike the blank check before the number test.
            bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value) || value == "<empty>";
            }

            // LostFocus is a bubbling routed event, so only focus leaving a TextBox editor is
            // handled here; focus leaving any other element returns at once.
            if (e.OriginalSource is not TextBox tb)
                return;

            // Without a current row and column header there is no item to update, so the event is
            // left unhandled.
            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            // The name row (2) is validated and renamed in WorkReduGridW1_CellEditEnding, so it is
            // not processed twice.
            if (_editRow.DataIndex == 2) // NAME
                return;

            // Marking the event handled stops it from bubbling further once this handler takes
            // over the edit.
            e.Handled = true;

            // Snapshot of the row's value, used only to put the text box back if the new text
            // fails the number check.
            string oldValue = (_editRow[_editHeader] ?? "").Trim();
            string newValue = (tb.Text ?? "").Trim();

            // 각 탭은 하나만 갖고온다.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));
            // The header is compared case-insensitively with each item's Data[0], and only the
            // first match is used; with no match nothing is committed or calculated.
            if (item == null)
                return;

            // Used only by the pressure-row branch below to choose connector direction.
            LineCalculation lineCalculation = new LineCalculation();

            // TagNumber
            if (_editRow.DataIndex == 201)
            {
                // Tag row (201): the trimmed text is stored as typed, with no number check, no
                // "<empty>" substitution and no calculation; only error state, the 3D window's
                // selected grid and the dirty flag are refreshed.
                tb.Text = newValue;  // DataGrid 에 보이는 텍스트박스도 갱신
                var dg = (DataGrid)sender;
                // The cell is committed before the row, and both happen before any follow-up work
                // reads the item.
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0] /* TagNumber */ );
                WinHelper.MarkDirty("WorkReduGridW_LostFocus");
                return;
            }

            // Blank input or any casing of "<empty>" is stored as the literal "<empty>" marker and
            // skips the number check, so clearing a cell is always accepted.
            if (string.IsNullOrWhiteSpace(newValue) || string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }
            else
            {
                // Any other value must parse as a double in the current culture: "12.5" passes,
                // while "12.5a" fails and triggers the rollback below.
                if (!double.TryParse(newValue, out _))
                {
                    MessageBox.Show(
                    $"The input value '{newValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                    // The row is restored from the _oldValue field, while the text box gets the
                    // local snapshot taken at the start of this handler.
                    _editRow[_editHeader] = _oldValue;     // VM도 원복
                    tb.Text = oldValue;                  // 화면 즉시 표시
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget(); // 바인딩 동기화
                    return;                              // 커밋/계산/리피엔트/3D 전부 스킵
                }
            }

            // Editing pressure rows 1101, 1102 or 1103 also updates the entered-flags, connector
            // direction, the run button and the lock grids of all three workbook views.
            if (_editRow.DataIndex == 1101 || _editRow.DataIndex == 1102 || _editRow.DataIndex == 1103)
            {
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;
                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                // Each flag in Data[1098..1100] records whether its value in Data[1101..1103] is
                // filled, as read after the commits above. For example, with Data[1101] = "3.5",
                // Data[1102] = "" and Data[1103] = "<empty>", the flags become "INLET_ENTERED",
                // "<empty>" and "<empty>".
                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmpty(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";

                // The item's own calculation runs after the flags are written and before connector
                // direction is chosen across AllItems.
                reduWindow.reduCalculations1(item);

                // Connector direction is chosen before run-button status is recomputed over all
                // items, so that status is computed after the direction is updated.
                lineCalculation.SelectConnectorCalculationDirectionLocal(AllItems, item);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                // Each view is refreshed through its Active instance; the ?. calls skip any view
                // whose Active is null.
                PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            }
            else
            {
                // Any other numeric row is committed, recalculated, rechecked for errors and
                // rebuilt in 3D; lock grids are not refreshed on this path.
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;
                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                reduWindow.reduCalculations1(item);

                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item, true, true);
            }

            // Reached by both calculation paths; the tag path marks dirty itself, and the rollback
            // path returns without marking.
            WinHelper.MarkDirty("WorkReduGridW_LostFocus");
        }

        // #201 Name
        private void WorkReduGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Checks renames in the name row (2) when a cell edit is committed; cancelled edits
            // and every other row return here.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (_editRow.DataIndex != 2)
                return;

            var dg = (DataGrid)sender;

            // 편집 중인 셀의 텍스트 박스
            var tb = e.EditingElement as TextBox;
            string newValue = tb?.Text?.Trim() ?? "";

            // Rejects blank or "<empty>" names. Because || short-circuits,
            // DrawingItem.NameUpdateShape is asked to rename from _oldValue to the new text only
            // when the text is non-empty, and a false result also rejects the edit.
            if (string.IsNullOrWhiteSpace(newValue) || newValue == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newValue))
            {
                // On rejection the event is cancelled and the text box is reset to _oldValue
                // before the grid's cell and row edits are cancelled.
                e.Cancel = true;                      // DataGrid 편집 취소

                tb.Text = _oldValue;                 // 바로 눈에 보이도록 텍스트 되돌림
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                ((DataGrid)sender).CancelEdit();
                dg.CancelEdit(DataGridEditingUnit.Cell);
                dg.CancelEdit(DataGridEditingUnit.Row);
            }
        }

        /// <summary>
        /// Refreshes error state and the 3D shape after an edit in the reducer W2 grid, only for
        /// rows 995, 991 and 993. It runs for committed and cancelled edits alike, because
        /// EditAction is not read.
        /// </summary>
        private void WorkReduGridW2_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Only MatrixRow rows whose column header is a plain string are handled.
            if (e.Row.Item is not MatrixRow)
                return;
            if (e.Column?.Header is not string)
                return;

            // Uses the same header-to-Data[0] lookup as the LostFocus handlers; with no matching
            // item nothing is refreshed.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            // 3D 모양이 바뀔 가능성이 있는 세 개의 행만 반영
            if (_editRow.DataIndex != 995 &&   // Direction(W2)
                _editRow.DataIndex != 991 &&   // Diameter(W2)
                _editRow.DataIndex != 993)      // Flipped(W2)
                return;

            // Error checking is scheduled before the 3D rebuild, and the workbook is then marked
            // dirty.
            CheckErrorUpdateRunButtonScheduled(item);

            Win3DRender.RefreshShape3D(AllItems, item, true, true);
            WinHelper.MarkDirty("WorkReduGridW2_CellEditEnding");
        }

        #endregion

        #region Reducers 탭

        /// <summary>
        /// In WPF, Loaded can fire more than once for TabControl content, so BuildReduGrids may run
        /// again each time the tab is reloaded.
        /// </summary>
        private void ReduTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildReduGrids();   // TabItem이 실제로 그려진 “후”에 실행
        }

        private void MvlvGridW1Initial()
        {
            // Binds the mvlv W1 grid to its view model over AllItems with the "mvlv" prefix; the
            // W2, W3 and R1 versions differ only in grid and view model.
            WorkbookGridSupport.Initialize(WorkMvlvGridW1, mvlvW1VM, AllItems, tabPrefix: "mvlv");
        }

        private void MvlvGridW2Initial()
        {
            WorkbookGridSupport.Initialize(WorkMvlvGridW2, mvlvW2VM, AllItems, tabPrefix: "mvlv");
        }

        private void MvlvGridW3Initial()
        {
            WorkbookGridSupport.Initialize(WorkMvlvGridW3, mvlvW3VM, AllItems, tabPrefix: "mvlv");
        }

        private void MvlvGridR1Initial()
        {
            WorkbookGridSupport.Initialize(WorkMvlvGridR1, mvlvR1VM, AllItems, tabPrefix: "mvlv");
        }

        private void MvlvGridW1AddRows()
        {
            // Rows are cleared first, so repeat calls replace the rows rather than add duplicates.
            // Rows show in the order added: name (2), tag (201), then pressures 1101–1103, which
            // WorkMvlvGridW_LostFocus treats specially.
            mvlvW1VM.Rows.Clear();

            mvlvW1VM.AddRow("mvlv", 2, AllItems);
            mvlvW1VM.AddRow("mvlv", 201, AllItems);

            mvlvW1VM.AddRow("mvlv", 1101, AllItems);
            mvlvW1VM.AddRow("mvlv", 1102, AllItems);
            mvlvW1VM.AddRow("mvlv", 1103, AllItems);
        }

        private void MvlvGridW2AddRows()
        {
            mvlvW2VM.Rows.Clear();

            mvlvW2VM.AddRow("mvlv", 2, AllItems);
            // Rows 1113 and 1112 are built by hand so they show a fixed drop-down list from
            // ComboSource instead of a free-text box.
            var isOptionRow = new MatrixRow("mvlv", 1113, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Universal Gas", "Equation E" }
            };

            mvlvW2VM.Rows.Add(isOptionRow);

            var isPressureDefaultRow = new MatrixRow("mvlv", 1112, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Linear", "Equal" }
            };
            mvlvW2VM.Rows.Add(isPressureDefaultRow);

            // The remaining W2 rows are plain text cells, added after the two drop-downs.
            mvlvW2VM.AddRow("mvlv", 1108, AllItems);
            mvlvW2VM.AddRow("mvlv", 1114, AllItems);
            mvlvW2VM.AddRow("mvlv", 1109, AllItems);
            mvlvW2VM.AddRow("mvlv", 1110, AllItems);
            mvlvW2VM.AddRow("mvlv", 1111, AllItems);
            mvlvW2VM.AddRow("mvlv", 1107, AllItems);
        }

        private void MvlvGridW3AddRows()
        {
            mvlvW3VM.Rows.Clear();

            mvlvW3VM.AddRow("mvlv", 2, AllItems);

            mvlvW3VM.AddRow("mvlv", 997, AllItems);
            mvlvW3VM.AddRow("mvlv", 998, AllItems);
            mvlvW3VM.AddRow("mvlv", 1001, AllItems);
            mvlvW3VM.AddRow("mvlv", 999, AllItems);
            mvlvW3VM.AddRow("mvlv", 1000, AllItems);

            // Row 995 offers "Horizontal" or "Vertical", and row 993 below offers "Normal" or
            // "Flipped"; edits to either row are among those that trigger a 3D refresh in
            // WorkMvlvGridW2_CellEditEnding.
            var isOrientationRow = new MatrixRow("mvlv", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            mvlvW3VM.Rows.Add(isOrientationRow);

            mvlvW3VM.AddRow("mvlv", 996, AllItems);
            var isOrientationFormatRow = new MatrixRow("mvlv", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };
            mvlvW3VM.Rows.Add(isOrientationFormatRow);

            mvlvW3VM.AddRow("mvlv", 994, AllItems);
            mvlvW3VM.AddRow("mvlv", 123, AllItems);
        }

        private void MvlvGridR1AddRows()
        {
            // The R1 grid holds the name row plus rows 1104–1106 and 1121–1125, all as plain text
            // cells.
            mvlvR1VM.Rows.Clear();

            mvlvR1VM.AddRow("mvlv", 2, AllItems);
            mvlvR1VM.AddRow("mvlv", 1104, AllItems);
            mvlvR1VM.AddRow("mvlv", 1105, AllItems);
            mvlvR1VM.AddRow("mvlv", 1106, AllItems);
            mvlvR1VM.AddRow("mvlv", 1121, AllItems);
            mvlvR1VM.AddRow("mvlv", 1122, AllItems);
            mvlvR1VM.AddRow("mvlv", 1123, AllItems);
            mvlvR1VM.AddRow("mvlv", 1124, AllItems);
            mvlvR1VM.AddRow("mvlv", 1125, AllItems);
        }


        private void MvlvWorkGridW1LockRows()
        {
            // Rebuilds read-only cells in the mvlv W1 grid from each mvlv item's lock fields. The
            // helper is created on the first call and then reused. ResetRO runs before any new
            // marks are set, so each call starts over rather than adding to earlier marks.
            if (_mvlvHelperW1 == null)
                _mvlvHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkMvlvGridW1, mvlvW1VM.Rows, null, null, AllItems);

            _mvlvHelperW1?.ResetRO();

            // Items are picked by the "mvlv" prefix of Data[1]. Each cell is then addressed by the
            // item's name in Data[2] and the row's Data index.
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
            {
                // 키
                var tag = item.Data[2];

                var firstLock = item.Data[1096];
                var equationLock = item.Data[1097];

                int mvlv_row_Open = 1101;
                int mvlv_row_Close = 1102;
                int mvlv_row_Valid = 1103;

                // Data[1096] can lock one row, and Data[1097] can lock one to three. The two
                // switches add up: firstLock "LOCK_IN" with equationLock "LOCK_OUT_PD" makes rows
                // 1101, 1102 and 1103 all read-only. A value that matches no case locks nothing.
                switch (firstLock)
                {
                    case "LOCK_IN": _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Open); break;
                    case "LOCK_OUT": _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Close); break;
                    case "LOCK_PD": _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Valid); break;
                }

                // "LOCK_ALL" locks all three pressure rows, and each paired code locks the two
                // rows it names; for example, "LOCK_IN_PD" locks 1101 and 1103.
                switch (equationLock)
                {
                    case "LOCK_ALL":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Open);
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Close);
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Valid);
                        break;
                    case "LOCK_OUT_PD":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Close);
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Valid);
                        break;
                    case "LOCK_PD":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Valid);
                        break;
                    case "LOCK_IN_OUT":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Open);
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Close);
                        break;
                    case "LOCK_IN":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Open);
                        break;
                    case "LOCK_OUT":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Close);
                        break;
                    case "LOCK_IN_PD":
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Open);
                        _mvlvHelperW1.SetRO_ByName(tag, mvlv_row_Valid);
                        break;
                }
            }
        }

        private void MvlvWorkGridW2LockRows()
        {
            // Locks only the name row (2) in W2 for every mvlv item. Names stay editable in the W1
            // grid, where WorkMvlvGridW1_CellEditEnding checks them.
            if (_mvlvHelperW2 == null)
                _mvlvHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkMvlvGridW2, mvlvW2VM.Rows, null, null, AllItems);

            _mvlvHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
            {
                // 키
                var tag = item.Data[2];

                _mvlvHelperW2.SetRO_ByName(tag, 2);
            }
        }

        private void MvlvWorkGridW3LockRows()
        {
            // Follows the same rule as W2: the name row is read-only in W3 for every mvlv item.
            if (_mvlvHelperW3 == null)
                _mvlvHelperW3 = new WorkbookGridDataHelper<MatrixRow>(WorkMvlvGridW3, mvlvW3VM.Rows, null, null, AllItems);

            _mvlvHelperW3?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
            {
                // 키
                var tag = item.Data[2];

                _mvlvHelperW3.SetRO_ByName(tag, 2);
            }
        }

        private void WorkMvlvGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Follows WorkReduGridW_LostFocus step for step, but calculates through
            // mvlvWindow.mvlvCalculations1. The tag row skips the number check, other rows must be
            // blank or numeric, and pressure rows 1101–1103 also refresh entered-flags, connector
            // direction, the run button and lock grids.
            bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value) || value == "<empty>";
            }

            if (e.OriginalSource is not TextBox tb)
                return;

            if (_editRow == null || string.IsNullOrEmpty(_editHeader))
                return;

            if (_editRow.DataIndex == 2) // NAME
                return;

            e.Handled = true;

            string oldValue = (_editRow[_editHeader] ?? "").Trim();
            string newValue = (tb.Text ?? "").Trim();

            // 각 탭은 하나만 갖고온다.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            LineCalculation lineCalculation = new LineCalculation();

            // TagNumber
            if (_editRow.DataIndex == 201)
            {
                tb.Text = newValue;  // DataGrid 에 보이는 텍스트박스도 갱신
                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0] /* TagNumber */ );
                WinHelper.MarkDirty("WorkMvlvGridW_LostFocus");
                return;
            }

            // Blank or any-case "<empty>" input is stored as "<empty>" and accepted without
            // parsing.
            if (string.IsNullOrWhiteSpace(newValue) || string.Equals(newValue, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }
            else
            {
                // A value such as "abc" shows a warning, restores the row from _oldValue and the
                // text box from the local snapshot, then returns.
                if (!double.TryParse(newValue, out _))
                {
                    MessageBox.Show(
                    $"The input value '{newValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                    _editRow[_editHeader] = _oldValue;     // VM도 원복
                    tb.Text = oldValue;                  // 화면 즉시 표시
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget(); // 바인딩 동기화
                    return;                              // 커밋/계산/리피엔트/3D 전부 스킵
                }
            }

            if (_editRow.DataIndex == 1101 || _editRow.DataIndex == 1102 || _editRow.DataIndex == 1103)
            {
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;
                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                // All three flags are recomputed, not just the edited one. For example, clearing
                // Data[1102] sets Data[1099] back to "<empty>", while the other two flags keep
                // their state.
                item.Data[1098] = IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
                item.Data[1099] = IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
                item.Data[1100] = IsEmpty(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";

                // Recalculation runs after the flags are written and before connector direction
                // and the run button are updated.
                mvlvWindow.mvlvCalculations1(item);

                lineCalculation.SelectConnectorCalculationDirectionLocal(AllItems, item);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            }
            else
            {
                // For non-pressure rows: commit, recalculate, schedule the error check, then
                // rebuild the 3D shape.
                tb.Text = IsEmpty(newValue) ? "<empty>" : newValue;
                var dg = (DataGrid)sender;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                mvlvWindow.mvlvCalculations1(item);

                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshShape3D(AllItems, item, true, true);
            }

            WinHelper.MarkDirty("WorkMvlvGridW_LostFocus");
        }

        // #201 Name
        private void WorkMvlvGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Checks names the same way as the reducer grid: a committed name-row edit that is
            // blank, "<empty>", or refused by DrawingItem.NameUpdateShape is rolled back to
            // _oldValue.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (_editRow.DataIndex != 2)
                return;

            var dg = (DataGrid)sender;

            // 편집 중인 셀의 텍스트 박스
            var tb = e.EditingElement as TextBox;
            string newValue = tb?.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(newValue) || newValue == "<empty>" ||
                !DrawingItem.NameUpdateShape(AllItems, _oldValue, newValue))
            {
                e.Cancel = true;                      // DataGrid 편집 취소

                tb.Text = _oldValue;                 // 바로 눈에 보이도록 텍스트 되돌림
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                ((DataGrid)sender).CancelEdit();
                dg.CancelEdit(DataGridEditingUnit.Cell);
                dg.CancelEdit(DataGridEditingUnit.Row);
            }
        }

        /// <summary>
        /// Works like the reducer W2 handler but watches rows 995, 993, 1112, 1113, 1117 and 1118.
        /// Edits to any other row return without a refresh.
        /// </summary>
        private void WorkMvlvGridW2_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not MatrixRow)
                return;
            if (e.Column?.Header is not string)
                return;

            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            if (_editRow.DataIndex != 995 &&   // Direction(W2)
                _editRow.DataIndex != 993 &&   // Flipped(W2)
                _editRow.DataIndex != 1112 &&
                _editRow.DataIndex != 1113 &&
                _editRow.DataIndex != 1117 &&
                _editRow.DataIndex != 1118)
                return;

            CheckErrorUpdateRunButtonScheduled(item);

            Win3DRender.RefreshShape3D(AllItems, item, true, true);
            WinHelper.MarkDirty("WorkMvlvGridW2_CellEditEnding");
        }

        #endregion

        #region Multi-Vessel Isentropic 탭

        private void MvlvTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Builds the mvlv grids on Loaded, as ReduTab_Loaded does for the reducer grids; it
            // may also run again whenever Loaded fires again.
            BuildMvlvGrids();   // TabItem이 실제로 그려진 “후”에 실행
        }

        #region Multi-Vessel Isentropic 탭 기능 2차 그리드

        private void ChekGridW1Initial()
        {
            // Binds the chek W1 grid with the "chek" prefix; W2 and R1 follow the same pattern.
            WorkbookGridSupport.Initialize(WorkChekGridW1, chekW1VM, AllItems, tabPrefix: "chek");
        }

        private void ChekGridW2Initial()
        {
            WorkbookGridSupport.Initialize(WorkChekGridW2, chekW2VM, AllItems, tabPrefix: "chek");
        }
        // ------------------------ R1 (읽기 전용 프리뷰) ------------------------

        private void ChekGridR1Initial()
        {
            WorkbookGridSupport.Initialize(WorkChekGridR1, chekR1VM, AllItems, tabPrefix: "chek");
        }

        private void ChekGridW1AddRows()
        {
            // Rows are added in this order: name, tag, pressures 1101–1103, row 1109 as a check
            // box, then rows 1107, 1114 and 1115.
            chekW1VM.Rows.Clear();

            chekW1VM.AddRow("chek", 2, AllItems);
            chekW1VM.AddRow("chek", 201, AllItems);
            chekW1VM.AddRow("chek", 1101, AllItems);
            chekW1VM.AddRow("chek", 1102, AllItems);
            chekW1VM.AddRow("chek", 1103, AllItems);
            // UseCheck shows row 1109 as a check box. ChekWorkGridW1LockRows reads the same index
            // as the cracked flag and compares it with the string "True".
            var chekCrackedRow = new MatrixRow("chek", 1109, AllItems)
            {
                UseCheck = true
            };

            chekW1VM.Rows.Add(chekCrackedRow);

            chekW1VM.AddRow("chek", 1107, AllItems);
            chekW1VM.AddRow("chek", 1114, AllItems);
            chekW1VM.AddRow("chek", 1115, AllItems);
        }

        //----------------------------------------------------------
        private void ChekGridW2AddRows()
        {
            // Same layout as the mvlv W3 grid: the name, rows 997–1001, the orientation drop-down
            // 995, row 996, the format drop-down 993, then rows 994 and 123.
            chekW2VM.Rows.Clear();

            chekW2VM.AddRow("chek", 2, AllItems);
            chekW2VM.AddRow("chek", 997, AllItems);
            chekW2VM.AddRow("chek", 998, AllItems);
            chekW2VM.AddRow("chek", 1001, AllItems);
            chekW2VM.AddRow("chek", 999, AllItems);
            chekW2VM.AddRow("chek", 1000, AllItems);

            var chekOrientationRow = new MatrixRow("chek", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };

            chekW2VM.Rows.Add(chekOrientationRow);

            chekW2VM.AddRow("chek", 996, AllItems);

            var chekOrientationFormatRow = new MatrixRow("chek", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };

            chekW2VM.Rows.Add(chekOrientationFormatRow);

            chekW2VM.AddRow("chek", 994, AllItems);
            chekW2VM.AddRow("chek", 123, AllItems);
        }

        // ------------------------ R1 (읽기 전용 프리뷰) ------------------------

        private void ChekGridR1AddRows()
        {
            // Holds the name row plus rows 1104–1106 only.
            chekR1VM.Rows.Clear();

            chekR1VM.AddRow("chek", 2, AllItems);
            chekR1VM.AddRow("chek", 1104, AllItems);
            chekR1VM.AddRow("chek", 1105, AllItems);
            chekR1VM.AddRow("chek", 1106, AllItems);
        }

        private void ChekWorkGridW1LockRows()
        {
            // Applies the same lock rules as MvlvWorkGridW1LockRows, to chek items, plus two extra
            // rules based on the cracked flag (Data[1109]) and the pressure mode (Data[1100]).
            if (_chekHelperW1 == null)
                _chekHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkChekGridW1, chekW1VM.Rows, null, null, AllItems);

            _chekHelperW1?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("chek")))
            {
                // 키
                var tag = item.Data[2];

                // 연결
                var firstLock = item.Data[1096];
                var equationLock = item.Data[1097];
                var cracked = item.Data[1109];
                var pressCalc = item.Data[1100];

                int chek_row_Open = 1101;
                int chek_row_Close = 1102;
                int chek_row_Valid = 1103;
                int chek_row_Cracked = 1109;

                switch (firstLock)
                {
                    case "LOCK_IN": _chekHelperW1.SetRO_ByName(tag, chek_row_Open); break;
                    case "LOCK_OUT": _chekHelperW1.SetRO_ByName(tag, chek_row_Close); break;
                    case "LOCK_PD": _chekHelperW1.SetRO_ByName(tag, chek_row_Valid); break;
                }

                switch (equationLock)
                {
                    case "LOCK_ALL":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Open);
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Close);
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Valid);
                        break;
                    case "LOCK_OUT_PD":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Close);
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Valid);
                        break;
                    case "LOCK_PD":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Valid);
                        break;
                    case "LOCK_IN_OUT":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Open);
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Close);
                        break;
                    case "LOCK_IN":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Open);
                        break;
                    case "LOCK_OUT":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Close);
                        break;
                    case "LOCK_IN_PD":
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Open);
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Valid);
                        break;
                }

                // 균열 설정
                if (cracked == "True")
                {
                    // When cracked is exactly "True", row 1103 is locked whatever the lock codes
                    // say.
                    _chekHelperW1.SetRO_ByName(tag, chek_row_Valid);
                }

                // Data[1100] is "PRESSDROP_ENTERED" when the LostFocus handlers above found
                // Data[1103] filled. In that mode, or in "PRESSDROP", an item that is not cracked
                // gets its check-box row 1109 locked. For example, "PRESSDROP_ENTERED" with
                // cracked "False" makes row 1109 read-only, while cracked "True" locks row 1103
                // and leaves row 1109 editable.
                if (pressCalc == "PRESSDROP" || pressCalc == "PRESSDROP_ENTERED")
                {
                    // 차압 선탁
                    if (cracked != "True")
                        _chekHelperW1.SetRO_ByName(tag, chek_row_Cracked);
                }
            }
        }

        private void ChekWorkGridW2LockRows()
        {
            // Locks only the name row (2) in the chek W2 grid, for every chek item.
            if (_chekHelperW2 == null)
                _chekHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkChekGridW2, chekW2VM.Rows, null, null, AllItems);

            _chekHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("chek")))
            {
                // 키
                var tag = item.Data[2];

                _chekHelperW2.SetRO_ByName(tag, 2);
            }
        }

        #endregion

        #endregion

    }
}
