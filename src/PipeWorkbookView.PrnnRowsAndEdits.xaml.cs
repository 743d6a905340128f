/*
 * Builds and edits the prnn pipe workbook grids: W2 holds the hydraulic inputs, W3 holds rows
 * 223–261 and R1 holds the result rows. Each grid column stands for one drawing item, matched
 * case-insensitively on its Data[0]. Helpers created once per grid lock the name row and the
 * catalog-derived rows read-only for every prnn item. Edit handlers rely on _editRow, _editHeader
 * and _oldValue describing the cell being edited. They validate the value, commit the cell and
 * then the row, recalculate through LineCalculation, refresh the 3D view and mark the project
 * dirty. The batl W1, W2 and R1 grids get their setup and W1 fixed rows here too.
 */
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl, IDisposable
    {
        // PIPE REMARK: builds fixed W2 prnn rows with pipe class/size combos at 10/11, Criteria Type at 216, check rows at 315/316 and fitting combo at 14.
        private void PrnnGridW2AddRows()
        {
            // Clearing first lets the method run again without duplicating rows. The order of the
            // Add and AddRow calls below is the top-to-bottom order of the grid.
            prnnW2VM.Rows.Clear();
            prnnW2VM.AddRow("prnn", 2, AllItems);
            // The class combo offers each distinct catalog class once, in default string order.
            var r10 = new MatrixRow("prnn", 10, AllItems)
            {
                UseCombo = true,
                ComboSource = PipeCatalogHelper.PipeTotalDataEntries.Select(p => p.Class).Distinct().OrderBy(x => x).ToList()
            };
            prnnW2VM.Rows.Add(r10);
            // At first the size combo lists every catalog size across all classes, ordered by
            // AppSettings.NpsSortKey. WorkPrnnGridW2_CellEditEnding narrows it to the sizes of the
            // chosen class.
            var r11 = new MatrixRow("prnn", 11, AllItems)
            {
                UseCombo = true,
                ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                    .Select(p => p.Size)
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList()
            };
            prnnW2VM.Rows.Add(r11);
            var r216 = new MatrixRow("prnn", 216, AllItems)
            {
                UseCombo = true
            };
            // RefreshWorkPrnnCriteriaTypeRows makes the same call, so the Criteria Type list can
            // be rebuilt later without rebuilding the rows.
            WinHelper.ApplyPipeTypeComboSource(r216);
            prnnW2VM.Rows.Add(r216);
            prnnW2VM.AddRow("prnn", 13, AllItems);
            prnnW2VM.AddRow("prnn", 352, AllItems);
            // Check rows 316 and 315 are shown in that order. Their edits go through
            // WorkPrnnGridW2_CheckClicked, and WorkPrnnGridW2_CellEditEnding skips them.
            var r316 = new MatrixRow("prnn", 316, AllItems)
            {
                UseCheck = true
            };
            prnnW2VM.Rows.Add(r316);
            var r315 = new MatrixRow("prnn", 315, AllItems)
            {
                UseCheck = true
            };
            prnnW2VM.Rows.Add(r315);
            // The braces after ComboSource form a collection initializer. It calls Add on the list
            // the MatrixRow already holds instead of assigning a new list. "Fitting" comes first,
            // followed by the fixed numeric choices.
            var r14 = new MatrixRow("prnn", 14, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Fitting", "0", "0.25", "0.5", "1", "2", "4" }
            };
            prnnW2VM.Rows.Add(r14);
            // Row 12 receives the catalog Schedule when class and size match in
            // WorkPrnnGridW2_CellEditEnding. PrnnWorkGridW2LockRows marks it read-only.
            prnnW2VM.AddRow("prnn", 12, AllItems);
            prnnW2VM.AddRow("prnn", 17, AllItems);
            prnnW2VM.AddRow("prnn", 18, AllItems);
            prnnW2VM.AddRow("prnn", 353, AllItems);
            prnnW2VM.AddRow("prnn", 15, AllItems);
            prnnW2VM.AddRow("prnn", 501, AllItems);
        }

        // PIPE REMARK: fills W3 prnn rows.
        private void PrnnGridW3AddRows()
        {
            // W3 holds the name row followed by the contiguous plain rows 223 through 261.
            prnnW3VM.Rows.Clear();
            prnnW3VM.AddRow("prnn", 2, AllItems);
            prnnW3VM.AddRow("prnn", 223, AllItems);
            prnnW3VM.AddRow("prnn", 224, AllItems);
            prnnW3VM.AddRow("prnn", 225, AllItems);
            prnnW3VM.AddRow("prnn", 226, AllItems);
            prnnW3VM.AddRow("prnn", 227, AllItems);
            prnnW3VM.AddRow("prnn", 228, AllItems);
            prnnW3VM.AddRow("prnn", 229, AllItems);
            prnnW3VM.AddRow("prnn", 230, AllItems);
            prnnW3VM.AddRow("prnn", 231, AllItems);
            prnnW3VM.AddRow("prnn", 232, AllItems);
            prnnW3VM.AddRow("prnn", 233, AllItems);
            prnnW3VM.AddRow("prnn", 234, AllItems);
            prnnW3VM.AddRow("prnn", 235, AllItems);
            prnnW3VM.AddRow("prnn", 236, AllItems);
            prnnW3VM.AddRow("prnn", 237, AllItems);
            prnnW3VM.AddRow("prnn", 238, AllItems);
            prnnW3VM.AddRow("prnn", 239, AllItems);
            prnnW3VM.AddRow("prnn", 240, AllItems);
            prnnW3VM.AddRow("prnn", 241, AllItems);
            prnnW3VM.AddRow("prnn", 242, AllItems);
            prnnW3VM.AddRow("prnn", 243, AllItems);
            prnnW3VM.AddRow("prnn", 244, AllItems);
            prnnW3VM.AddRow("prnn", 245, AllItems);
            prnnW3VM.AddRow("prnn", 246, AllItems);
            prnnW3VM.AddRow("prnn", 247, AllItems);
            prnnW3VM.AddRow("prnn", 248, AllItems);
            prnnW3VM.AddRow("prnn", 249, AllItems);
            prnnW3VM.AddRow("prnn", 250, AllItems);
            prnnW3VM.AddRow("prnn", 251, AllItems);
            prnnW3VM.AddRow("prnn", 252, AllItems);
            prnnW3VM.AddRow("prnn", 253, AllItems);
            prnnW3VM.AddRow("prnn", 254, AllItems);
            prnnW3VM.AddRow("prnn", 255, AllItems);
            prnnW3VM.AddRow("prnn", 256, AllItems);
            prnnW3VM.AddRow("prnn", 257, AllItems);
            prnnW3VM.AddRow("prnn", 258, AllItems);
            prnnW3VM.AddRow("prnn", 259, AllItems);
            prnnW3VM.AddRow("prnn", 260, AllItems);
            prnnW3VM.AddRow("prnn", 261, AllItems);
        }

        // PIPE REMARK: fills R1 prnn result rows.
        private void PrnnGridR1AddRows()
        {
            // R1 row order follows these calls, not the row numbers: 5 comes after 9 and 44 before
            // 43.
            prnnR1VM.Rows.Clear();
            prnnR1VM.AddRow("prnn", 2, AllItems);
            prnnR1VM.AddRow("prnn", 7, AllItems);
            prnnR1VM.AddRow("prnn", 8, AllItems);
            prnnR1VM.AddRow("prnn", 9, AllItems);
            prnnR1VM.AddRow("prnn", 5, AllItems);
            prnnR1VM.AddRow("prnn", 13, AllItems);
            prnnR1VM.AddRow("prnn", 352, AllItems);
            prnnR1VM.AddRow("prnn", 353, AllItems);
            prnnR1VM.AddRow("prnn", 16, AllItems);
            prnnR1VM.AddRow("prnn", 20, AllItems);
            prnnR1VM.AddRow("prnn", 25, AllItems);
            prnnR1VM.AddRow("prnn", 26, AllItems);
            prnnR1VM.AddRow("prnn", 22, AllItems);
            prnnR1VM.AddRow("prnn", 23, AllItems);
            prnnR1VM.AddRow("prnn", 24, AllItems);
            prnnR1VM.AddRow("prnn", 27, AllItems);
            prnnR1VM.AddRow("prnn", 28, AllItems);
            prnnR1VM.AddRow("prnn", 29, AllItems);
            prnnR1VM.AddRow("prnn", 31, AllItems);
            prnnR1VM.AddRow("prnn", 32, AllItems);
            prnnR1VM.AddRow("prnn", 33, AllItems);
            prnnR1VM.AddRow("prnn", 35, AllItems);
            prnnR1VM.AddRow("prnn", 36, AllItems);
            prnnR1VM.AddRow("prnn", 37, AllItems);
            prnnR1VM.AddRow("prnn", 38, AllItems);
            prnnR1VM.AddRow("prnn", 39, AllItems);
            prnnR1VM.AddRow("prnn", 40, AllItems);
            prnnR1VM.AddRow("prnn", 44, AllItems);
            prnnR1VM.AddRow("prnn", 43, AllItems);
        }

        // PIPE REMARK: creates the prnn W1 grid helper.
        private void PrnnWorkGridW1LockRows()
        {
            // The W1 helper is created only once and reused afterwards. Unlike W2 and W3, no rows
            // are marked read-only here.
            if (_prnnHelperW1 == null)
            {
                _prnnHelperW1 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrnnGridW1, prnnW1VM.Rows, null, null, AllItems);
            }
        }

        // PIPE REMARK: creates/adds items and marks RO names for prnn W2 lock rows.
        private void PrnnWorkGridW2LockRows()
        {
            // Created on the first call. Later calls only reset and reapply the read-only marks.
            if (_prnnHelperW2 == null)
            {
                _prnnHelperW2 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrnnGridW2, prnnW2VM.Rows, null, null, AllItems);
            }
            // Read-only marks are reset before the loop reapplies them for each current prnn item.
            _prnnHelperW2?.ResetRO();

            // Each item whose Data[1] starts with "prnn" names its column by Data[2]. In that
            // column the name row, schedule row 12 and rows 17, 18, 352, 353, 15 and 16 are
            // locked.
            foreach (var drawings in AllItems.Where(x => x.Data[1].StartsWith("prnn")))
            {
                var colName = drawings.Data[2];
                _prnnHelperW2.SetRO_ByName(colName, 2);
                _prnnHelperW2.SetRO_ByName(colName, 12);
                _prnnHelperW2.SetRO_ByName(colName, 17);
                _prnnHelperW2.SetRO_ByName(colName, 18);
                _prnnHelperW2.SetRO_ByName(colName, 352);
                _prnnHelperW2.SetRO_ByName(colName, 353);
                _prnnHelperW2.SetRO_ByName(colName, 15);
                _prnnHelperW2.SetRO_ByName(colName, 16);
            }
        }


        // PIPE REMARK: applies constant W3 RO locks.
        private void PrnnWorkGridW3LockRows()
        {
            // As in W2, the helper is built once; after that the marks are reset and reapplied on
            // every call.
            if (_prnnHelperW3 == null)
            {
                _prnnHelperW3 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrnnGridW3, prnnW3VM.Rows, null, null, AllItems);
            }
            _prnnHelperW3?.ResetRO();

            foreach (var drawings in AllItems.Where(x => x.Data[1].StartsWith("prnn")))
            {
                var colName = drawings.Data[2];
                _prnnHelperW3.SetRO_ByName(colName, 2); // PIPE REMARK: lock the name row in W3.
            }
        }

        // PIPE REMARK: Matrix input post-validation; edit reset, validation, recalculation, refresh, and dirty marking.
        private void WorkPrnnGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Treats blank text or the exact text "<empty>" as empty. The branch further down
            // compares "<empty>" without regard to case.
            static bool IsEmpty(string v)
                => string.IsNullOrWhiteSpace(v) || v == "<empty>";

            // PIPE REMARK: only consider real TextBox edits (no combo/check IsChecked edits here).
            if (e.OriginalSource is not TextBox tb) return;

            // PIPE REMARK: require an actual edit context.
            if (_editRow == null || string.IsNullOrEmpty(_editHeader)) return;

            // PIPE REMARK: do not allow tag/name editing from this grid.
            if (_editRow.DataIndex == 2) return; // RO row

            // Marking the routed event handled keeps this edit from being processed again by
            // handlers further up the tree.
            e.Handled = true;

            // The bound cell value, trimmed. It is put back into the TextBox when the new text
            // fails to parse as a number.
            var oldVal = (_editRow[_editHeader] ?? "").Trim();
            var newVal = (tb.Text ?? "").Trim();

            // The column header being edited is matched case-insensitively against Data[0]. When
            // no item matches, the method returns after these local helpers are declared.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            // PIPE REMARK: shows an input warning.
            void Warn(string m) =>
                MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            // PIPE REMARK: rows that require strict positive and not-0 validation.
            bool UsePositiveNot0(int idx) =>
                !(idx is 3 or 7 or 21 or 36);

            // PIPE REMARK: design margin rows are percent values and must stay above -100.
            bool UseDesignMarginLimit(int idx) =>
                idx is 21 or 36;

            // Supplies the field name used in warnings. Any row without an entry shows "Value".
            string Label(int idx) => idx switch
            {
                3 => "Stream No in Heat and Material Balance",
                7 => "Temperature",
                20 => "Liquid Flow Rate",
                21 => "Liquid Flow Rate Design Margin",
                22 => "Liquid Density",
                23 => "Liquid Viscosity",
                24 => "Liquid Surface Tension",
                35 => "Vapor Flow Rate",
                36 => "Vapor Flow Rate Design Margin",
                38 => "Vapor Molecular Weight",
                39 => "Vapor Compressibility",
                40 => "Vapor Viscosity",
                _ => "Value"
            };
            if (item == null) return;

            // This handler must be attached to a DataGrid, because the sender is cast directly.
            var dg = (DataGrid)sender;
            // Row 4 is committed as typed, with no number check and no recalculation. It still
            // updates the error state, the 3D selection grid and the dirty flag.
            if (_editRow.DataIndex == 4)
            {
                tb.Text = newVal;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty("WorkPrnnGridW_LostFocus");
                return;
            }
            else if (_editRow.DataIndex == 3) // stream no
            {
                // Stream number text is kept as typed, with no number check. This path skips both
                // recalculation and the 3D refresh.
                tb.Text = newVal;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                WinHelper.MarkDirty("WorkPrnnGridW_LostFocus");
                return;
            }
            else if (newVal.Length == 0 ||
              string.Equals(newVal, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                // Empty input is stored as "<empty>" and does not return here. It falls through to
                // the row 123 check or to the final commit-and-recalculate block.
                _editRow[_editHeader] = "<empty>";
                tb.Text = "<empty>";
            }
            else
            {
                
                // double.TryParse uses the current culture, so the accepted decimal separator
                // follows the system settings.
                if (!double.TryParse(newVal, out _))
                {
                    MessageBox.Show(
                        $"The input value '{newVal}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // The row gets _oldValue back and the TextBox gets the trimmed oldVal.
                    // UpdateTarget then reloads the TextBox from its binding so the display
                    // matches the row.
                    _editRow[_editHeader] = _oldValue;
                    tb.Text = oldVal;
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return;
                }
                // Every row except 3, 7, 21 and 36 goes through this helper, and its returned text
                // replaces newVal. getOldValue yields "<empty>" when _oldValue is blank. Warn is
                // passed so messages show as "Input Error".
                if (UsePositiveNot0(_editRow.DataIndex))
                {
                    newVal = TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(
                        text: newVal,
                        index: _editRow.DataIndex,
                        label: Label(_editRow.DataIndex),
                        getOldValue: _ => string.IsNullOrWhiteSpace(_oldValue) ? "<empty>" : _oldValue,
                        warn: Warn
                    );
                }
                else if (UseDesignMarginLimit(_editRow.DataIndex) &&
                         !string.IsNullOrWhiteSpace(newVal) &&
                         newVal != "<empty>")
                {
                    // For design margin rows 21 and 36, "-100" or "-150" is warned about and
                    // replaced by _oldValue, or by "<empty>" if that is blank. "-99.5" passes.
                    // Temperature, row 7, gets no range check beyond the number parse.
                    if (double.TryParse(newVal, out double designMarginValue) && designMarginValue <= -100)
                    {
                        Warn($"{Label(_editRow.DataIndex)} must be greater than -100.");
                        newVal = string.IsNullOrWhiteSpace(_oldValue) ? "<empty>" : _oldValue;
                    }
                }
                // PIPE REMARK: normalize final output text and commit.
                tb.Text = IsEmpty(newVal) ? "<empty>" : newVal;
                // The cell commit and then the row commit push the text into the bound row before
                // prnnCalculations1 reads the item.
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                // Every numeric input returns at the end of this block. The code below therefore
                // runs only for empty input.
                LineCalculation calc = new LineCalculation();
                calc.prnnCalculations1(item); // PIPE REMARK: recalculate this pipe line after its hydraulic inputs/units change.
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty("WorkPrnnGridW_LostFocus");
                return;
            }

            // Emptying row 123 commits and then only reapplies the item's material color in 3D. It
            // does not recalculate.
            if (_editRow.DataIndex == 123)
            {
                tb.Text = IsEmpty(newVal) ? "<empty>" : newVal;
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                Win3DRender.Active?.ApplyMaterialOnlyColorForItem(item);
                WinHelper.MarkDirty("WorkPrnnGridW_LostFocus");
                return;
            }

            {
                // Emptying any other row commits "<empty>" and runs the same recalculation and
                // refresh as a numeric edit.
                tb.Text = IsEmpty(newVal) ? "<empty>" : newVal;

                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                LineCalculation calc = new LineCalculation();
                calc.prnnCalculations1(item); // PIPE REMARK: recalculate this pipe line.
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty("WorkPrnnGridW_LostFocus");
            }
        }

        // PIPE REMARK: Name edit validation/cancel and connector rename.
        private void WorkPrnnGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            // PIPE REMARK: only handle committed edits.
            if (e.EditAction != DataGridEditAction.Commit) return;
            // Only name-row edits are checked here. Every other row's commit passes through
            // untouched.
            if (_editRow.DataIndex != 2) return;  // PIPE REMARK: Name/tag header edit.

            // PIPE REMARK: revert empty or rejected names.
            var grid = (DataGrid)sender;
            // EditingElement is the TextBox hosting the edit, and its trimmed text is the proposed
            // name.
            var tb = e.EditingElement as TextBox;
            var newName = tb?.Text?.Trim() ?? "";

            // The rename is rejected when the name is blank or "<empty>", or when
            // DrawingItem.NameUpdateConnector returns false for the change from _oldValue. An
            // accepted rename falls through and the commit goes ahead.
            if (string.IsNullOrWhiteSpace(newName) ||
                newName == "<empty>" ||
                !DrawingItem.NameUpdateConnector(AllItems, _oldValue, newName))
            {
                // Setting Cancel stops the commit. The TextBox is refilled with _oldValue and the
                // cell and row edits are cancelled.
                e.Cancel = true;
                tb.Text = _oldValue;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                ((DataGrid)sender).CancelEdit();
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
                return;
            }
           
        }

        // PIPE REMARK: prnn W2 class/size/type logic; updates catalog Schedule, inside diameter and Roughness, then applies units, 3D refresh, grid rowset, and dirty marking.
        private void WorkPrnnGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits count. Cancelled edits leave item data and the catalog lookups
            // alone.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (e.Row.Item is not MatrixRow row) return;
            object headerObj = e.Column?.Header;
            string colName = headerObj as string;
            // The column header must be a string, because it is the item name used for the lookup
            // below.
            if (colName == null) return;

            // These early returns test _editRow rather than the row passed in the event args.
            if (_editRow.DataIndex == 13 || _editRow.DataIndex == 501) return;

            // PIPE REMARK: check rows are handled by the checkbox click.
            if (row.UseCheck || row.DataIndex == 315 || row.DataIndex == 316) return;

            // item may be null. Class and size changes still update the size combo, but catalog
            // values are written only for a matching item.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));

            // PIPE REMARK: Criteria Type combo.
            if (row.DataIndex == 216)
            {
                // A Criteria Type change refreshes the error state, pipework and 3D selection,
                // then returns. It skips the unit recalculation further down.
                if (item != null)
                {
                    CheckErrorUpdateRunButtonScheduled(item);
                    PipeworkRefreshByItem(item.Data[0]);
                    Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                }

                WinHelper.MarkDirty("WorkPrnnGridW2_LineTypeChanged");
                return;
            }

            // Rows 10 and 11 together pick one catalog entry. Any W2 row not handled above goes
            // straight to the recalculation at the end.
            if (row.DataIndex == 10 || row.DataIndex == 11)
            {
                if (row.DataIndex == 10)
                {
                    // CellEditEnding fires before the binding is updated, so the combo's
                    // SelectedItem holds the new class. Without a selection, the row's stored
                    // value is used.
                    var cb = e.EditingElement as ComboBox;
                    string newClass = (cb?.SelectedItem as string) ?? row[colName];

                    // Reloads the catalog from AllItems before filtering, so the size list
                    // reflects the current data.
                    PipeCatalogHelper.Load(AllItems, true);

                    // Picking class A lists only the distinct sizes that appear under class A,
                    // sorted by NpsSortKey.
                    var sizes = PipeCatalogHelper.PipeTotalDataEntries
                        .Where(p => p.Class == (newClass ?? "").Trim())
                        .Select(p => p.Size)
                        .Distinct()
                        .OrderBy(AppSettings.NpsSortKey)
                        .ToList();

                    // First requires a size row in W2, which PrnnGridW2AddRows always adds.
                    var sizeRowW2 = prnnW2VM.Rows.First(r => r.DataIndex == 11);
                    sizeRowW2.ComboSource = sizes;

                    var currentSize = sizeRowW2[colName]?.Trim();
                    // A size the new class does not offer is cleared to "<empty>", so a stale
                    // class and size pair is not kept.
                    if (!sizes.Contains(currentSize))
                        sizeRowW2[colName] = "<empty>";
                }

                var classRowW2 = prnnW2VM.Rows.First(r => r.DataIndex == 10);
                var sizeRow = prnnW2VM.Rows.First(r => r.DataIndex == 11);

                // For the row being edited, the value comes from the combo, which is not yet
                // committed. The other row's value comes from the grid.
                string selectedClass = row.DataIndex == 10
     ? ((e.EditingElement as ComboBox)?.SelectedItem as string) ?? classRowW2[colName]
     : classRowW2[colName];

                string selectedSize = row.DataIndex == 11
                    ? ((e.EditingElement as ComboBox)?.SelectedItem as string) ?? sizeRow[colName]
                    : sizeRow[colName];

                // PIPE REMARK: trim spaces before comparing strings
                selectedClass = selectedClass?.Trim() ?? "";
                selectedSize = selectedSize?.Trim() ?? "";

                // The catalog lookup runs only when both class and size are non-blank after
                // trimming.
                if (!string.IsNullOrWhiteSpace(selectedClass) &&
                    !string.IsNullOrWhiteSpace(selectedSize))
                {
                    PipeCatalogHelper.Load(AllItems, true);

                    var match = PipeCatalogHelper.PipeTotalDataEntries
                        .FirstOrDefault(p => p.Class == selectedClass && p.Size == selectedSize);

                    var currentItem = AllItems.FirstOrDefault(x =>
                    string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));

                    // A match writes Schedule into Data[12] and the visible row 12. It writes the
                    // inside diameter from LookupInsideDiameter into Data[122], or "" when that
                    // returns null, and Roughness into Data[123].
                    if (match != null && currentItem != null)
                    {
                        currentItem.Data[12] = match.Schedule;
                        prnnW2VM.Rows.First(r => r.DataIndex == 12)[colName] = match.Schedule;

                        string nominalId = AppSettings.LookupInsideDiameter(match.Size, match.Schedule);
                        currentItem.Data[122] = nominalId ?? "";
                        currentItem.Data[123] = match.Roughness;
                    }
                }
            }

            // Every W2 edit that was not returned earlier ends here, including row 14 and the
            // class and size rows.
            if (item != null)
            {
                LineCalculation calc = new LineCalculation();
                var mainWindow = Application.Current.MainWindow as MainWindow;

                // Applies the unit change to the item, then refreshes the error state, the 3D pipe
                // size and the 3D selection grid.
                calc.prnnApplyUnitChange(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshPipeSizeChange3D(AllItems, item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                // The main window grid is refreshed using the item's Data[2] value.
                mainWindow.RefreshDataGrid(item.Data[2], true, true);
            }

            WinHelper.MarkDirty("WorkPrnnGridW2_CellEditEnding");
        }

        // PIPE REMARK: checkbox commit for prnn W2 rows 315 and 316; refreshes pipework, 3D selection, and dirty marking.
        private void WorkPrnnGridW2_CheckClicked(object sender, RoutedEventArgs e)
        {

            // Only clicks that start on a CheckBox are handled.
            if (e.OriginalSource is not CheckBox cb) return;
            var dg = (DataGrid)sender;

            // GRID REMARK: prefer column header directly from the clicked cell, same-style as combo cells.
            var cell = FindParent<DataGridCell>(cb);
            // The column comes from the clicked cell when one is found, otherwise from the grid's
            // current column.
            string colName = cell?.Column?.Header as string ?? dg.CurrentColumn?.Header as string;

            if (string.IsNullOrWhiteSpace(colName)) return;

            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));

            if (item == null) return;

            // GRID REMARK: force-write source so refresh and 3D apply see current checkbox state.
            cb.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
            // The commits run after the binding source has already been written above, so they
            // carry the new checked state.
            dg.CommitEdit(DataGridEditingUnit.Cell, true);
            dg.CommitEdit(DataGridEditingUnit.Row, true);
            CheckErrorUpdateRunButtonScheduled(item);
            // Refreshes pipework for the item so the changed check state is reflected.
            PipeworkRefreshByItem(item.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);

            WinHelper.MarkDirty("WorkPrNNGridW2_CheckClicked");
        }


        // PIPE REMARK: builds the prnn grids when the tab loads.
        private void PrnnTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Builds the prnn grids each time the tab raises Loaded.
            BuildPrnnGrids();
        }

        // PIPE REMARK: refreshes the Criteria Type combo row of prnn W2.
        public void RefreshWorkPrnnCriteriaTypeRows()
        {
            // Nothing is refreshed until the prnn grids are built, because row 216 would not exist
            // yet.
            if (!_prnnBuilt) return;
            var row216 = prnnW2VM.Rows.FirstOrDefault(r => r.DataIndex == 216);
            if (row216 != null)
            {
                WinHelper.ApplyPipeTypeComboSource(row216);
                // Signals each column's cell in row 216 so every cell re-reads the rebuilt
                // Criteria Type list.
                foreach (var c in prnnW2VM.ColumnNames)
                    row216.NotifyCellChanged(c);
            }
            // Refreshes the W2 item view after the combo source and cell notifications.
            WorkPrnnGridW2.Items.Refresh();
        }

        /// <summary>
        /// After project save: refresh Criteria Type rows and the result grids of both pipe workbooks.
        /// </summary>
        public void RefreshWorkPipeCriteriaAfterSave()
        {
            // Refreshes the Criteria Type rows of both the prli and prnn workbooks. Each result
            // grid is refreshed only if its workbook has been built.
            RefreshWorkPrliCriteriaTypeRows();
            RefreshWorkPrnnCriteriaTypeRows();
            if (_prliBuilt)
                WorkPrliGridR1.RefreshAll();
            if (_prnnBuilt)
                WorkPrnnGridR1.RefreshAll();
        }



        // PIPE REMARK: initialize W1 batl grid.
        private void BatlGridW1Initial()
        {
            // Sets up the batl W1 grid with its view model, the shared AllItems and the "batl"
            // key.
            WorkbookGridSupport.Initialize(WorkBatlGridW1, batlW1VM, AllItems, "batl");
        }

        // PIPE REMARK: initialize W2 batl grid.
        private void BatlGridW2Initial()
        {
            // Same setup as W1, applied to the batl W2 grid and its view model.
            WorkbookGridSupport.Initialize(WorkBatlGridW2, batlW2VM, AllItems, "batl");
        }

        // PIPE REMARK: initialize R1 batl grid.
        private void BatlGridR1Initial()
        {
            // Same setup, applied to the batl R1 result grid and its view model.
            WorkbookGridSupport.Initialize(WorkBatlGridR1, batlR1VM, AllItems, "batl");
        }

        // PIPE REMARK: add W1 batl fixed rows.
        private void BatlGridW1AddRows()
        {
            // Clears and rebuilds the batl W1 rows: the name row, row 201 and rows 1101 to 1103,
            // in that order.
            batlW1VM.Rows.Clear();
            batlW1VM.AddRow("batl", 2, AllItems);
            batlW1VM.AddRow("batl", 201, AllItems);
            batlW1VM.AddRow("batl", 1101, AllItems);
            batlW1VM.AddRow("batl", 1102, AllItems);
            batlW1VM.AddRow("batl", 1103, AllItems);
        }

    }
}
