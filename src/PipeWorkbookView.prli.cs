/*
 * Drives the prli workbook grids: it fills fixed row lists for W3 and R1, lazily creates helpers
 * that mark rows read-only, and handles edits by validating them, committing them, recalculating
 * the matching item and refreshing the 3D view. Each grid column stands for one item, found by
 * matching the column header to the item's first data field, and rows are told apart by DataIndex.
 * The text-edit handlers read the shared fields _editRow, _editHeader and _oldValue, which this
 * file never sets. Most edit paths end by marking the workbook dirty.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl
    {
        /// <summary>
        /// Rebuilds W3 with the name row (index 2) followed by the contiguous indices 223 through
        /// 261; clearing first keeps repeated calls from duplicating rows.
        /// </summary>
        private void PrliGridW3AddRows()
        {
            prliW3VM.Rows.Clear();
            prliW3VM.AddRow("prli", 2, AllItems);
            prliW3VM.AddRow("prli", 223, AllItems);
            prliW3VM.AddRow("prli", 224, AllItems);
            prliW3VM.AddRow("prli", 225, AllItems);
            prliW3VM.AddRow("prli", 226, AllItems);
            prliW3VM.AddRow("prli", 227, AllItems);
            prliW3VM.AddRow("prli", 228, AllItems);
            prliW3VM.AddRow("prli", 229, AllItems);
            prliW3VM.AddRow("prli", 230, AllItems);
            prliW3VM.AddRow("prli", 231, AllItems);
            prliW3VM.AddRow("prli", 232, AllItems);
            prliW3VM.AddRow("prli", 233, AllItems);
            prliW3VM.AddRow("prli", 234, AllItems);
            prliW3VM.AddRow("prli", 235, AllItems);
            prliW3VM.AddRow("prli", 236, AllItems);
            prliW3VM.AddRow("prli", 237, AllItems);
            prliW3VM.AddRow("prli", 238, AllItems);
            prliW3VM.AddRow("prli", 239, AllItems);
            prliW3VM.AddRow("prli", 240, AllItems);
            prliW3VM.AddRow("prli", 241, AllItems);
            prliW3VM.AddRow("prli", 242, AllItems);
            prliW3VM.AddRow("prli", 243, AllItems);
            prliW3VM.AddRow("prli", 244, AllItems);
            prliW3VM.AddRow("prli", 245, AllItems);
            prliW3VM.AddRow("prli", 246, AllItems);
            prliW3VM.AddRow("prli", 247, AllItems);
            prliW3VM.AddRow("prli", 248, AllItems);
            prliW3VM.AddRow("prli", 249, AllItems);
            prliW3VM.AddRow("prli", 250, AllItems);
            prliW3VM.AddRow("prli", 251, AllItems);
            prliW3VM.AddRow("prli", 252, AllItems);
            prliW3VM.AddRow("prli", 253, AllItems);
            prliW3VM.AddRow("prli", 254, AllItems);
            prliW3VM.AddRow("prli", 255, AllItems);
            prliW3VM.AddRow("prli", 256, AllItems);
            prliW3VM.AddRow("prli", 257, AllItems);
            prliW3VM.AddRow("prli", 258, AllItems);
            prliW3VM.AddRow("prli", 259, AllItems);
            prliW3VM.AddRow("prli", 260, AllItems);
            prliW3VM.AddRow("prli", 261, AllItems);
        }
        /// <summary>
        /// Row order follows call order, not index value: for example 352 and 353 sit between 13
        /// and 16, so reordering these calls reorders the R1 grid.
        /// </summary>
        private void PrliGridR1AddRows()
        {
            prliR1VM.Rows.Clear();
            prliR1VM.AddRow("prli", 2, AllItems);
            prliR1VM.AddRow("prli", 7, AllItems);
            prliR1VM.AddRow("prli", 8, AllItems);
            prliR1VM.AddRow("prli", 9, AllItems);
            prliR1VM.AddRow("prli", 5, AllItems);
            prliR1VM.AddRow("prli", 13, AllItems);
            prliR1VM.AddRow("prli", 352, AllItems);
            prliR1VM.AddRow("prli", 353, AllItems);
            prliR1VM.AddRow("prli", 16, AllItems);
            prliR1VM.AddRow("prli", 15, AllItems);
            prliR1VM.AddRow("prli", 342, AllItems);
            prliR1VM.AddRow("prli", 341, AllItems);
            prliR1VM.AddRow("prli", 20, AllItems);
            prliR1VM.AddRow("prli", 25, AllItems);
            prliR1VM.AddRow("prli", 26, AllItems);
            prliR1VM.AddRow("prli", 22, AllItems);
            prliR1VM.AddRow("prli", 23, AllItems);
            prliR1VM.AddRow("prli", 24, AllItems);
            prliR1VM.AddRow("prli", 27, AllItems);
            prliR1VM.AddRow("prli", 28, AllItems);
            prliR1VM.AddRow("prli", 29, AllItems);
            prliR1VM.AddRow("prli", 31, AllItems);
            prliR1VM.AddRow("prli", 32, AllItems);
            prliR1VM.AddRow("prli", 33, AllItems);
            prliR1VM.AddRow("prli", 35, AllItems);
            prliR1VM.AddRow("prli", 41, AllItems);
            prliR1VM.AddRow("prli", 42, AllItems);
            prliR1VM.AddRow("prli", 43, AllItems);
            prliR1VM.AddRow("prli", 38, AllItems);
            prliR1VM.AddRow("prli", 39, AllItems);
            prliR1VM.AddRow("prli", 40, AllItems);
            prliR1VM.AddRow("prli", 44, AllItems);
            prliR1VM.AddRow("prli", 45, AllItems);
            prliR1VM.AddRow("prli", 46, AllItems);
            prliR1VM.AddRow("prli", 47, AllItems);
            prliR1VM.AddRow("prli", 48, AllItems);
            prliR1VM.AddRow("prli", 49, AllItems);
            prliR1VM.AddRow("prli", 51, AllItems);
            prliR1VM.AddRow("prli", 52, AllItems);
            prliR1VM.AddRow("prli", 53, AllItems);
            prliR1VM.AddRow("prli", 326, AllItems);
            prliR1VM.AddRow("prli", 321, AllItems);
            prliR1VM.AddRow("prli", 322, AllItems);
            prliR1VM.AddRow("prli", 323, AllItems);
            prliR1VM.AddRow("prli", 325, AllItems);
            prliR1VM.AddRow("prli", 69, AllItems);
            prliR1VM.AddRow("prli", 85, AllItems);
            prliR1VM.AddRow("prli", 88, AllItems);
            prliR1VM.AddRow("prli", 89, AllItems);
            prliR1VM.AddRow("prli", 102, AllItems);
            prliR1VM.AddRow("prli", 105, AllItems);
        }
        private void PrliWorkGridW1LockRows()
        {
            // Creates the W1 helper once and reuses it afterwards; unlike W2 and W3, it marks no
            // rows read-only.
            if (_prliHelperW1 == null)
            {
                _prliHelperW1 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrliGridW1,
                    prliW1VM.Rows,
                  currentItem: null,        // PRST/pP/pT aren’t relevant here
                  cellToDataIndex: null,
                  AllItems
                );
            };
        }
        private void PrliWorkGridW2LockRows()
        {
            if (_prliHelperW2 == null)
            {
                _prliHelperW2 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrliGridW2,
                    prliW2VM.Rows,
                  currentItem: null,        // PRST/pP/pT aren’t relevant here
                  cellToDataIndex: null,
                  AllItems
                );
            };

            // ResetRO runs on every call, including when the helper already existed, before the
            // per-item locks below are applied.
            _prliHelperW2?.ResetRO();
            // Only items whose second data field starts with "prli" are locked, and each one's
            // third data field is the name passed to SetRO_ByName.
            var prliItemswprli2 = AllItems.Where(x => x.Data[1].StartsWith("prli"));
            foreach (var item in prliItemswprli2)
            {
                var label = item.Data[2];
                _prliHelperW2.SetRO_ByName(label, 2); // Name
                _prliHelperW2.SetRO_ByName(label, 12); // Roughness
                // Eight rows (2, 12, 17, 18, 352, 353, 15 and 16) are locked for every such item;
                // adding an index here makes that row read-only in W2.
                _prliHelperW2.SetRO_ByName(label, 17);
                _prliHelperW2.SetRO_ByName(label, 18);
                _prliHelperW2.SetRO_ByName(label, 352);
                _prliHelperW2.SetRO_ByName(label, 353);
                _prliHelperW2.SetRO_ByName(label, 15);
                _prliHelperW2.SetRO_ByName(label, 16);
            };
        }
        private void PrliWorkGridW3LockRows()
        {
            if (_prliHelperW3 == null)
            {
                _prliHelperW3 = new WorkbookGridDataHelper<MatrixRow>(
                    WorkPrliGridW3,
                    prliW3VM.Rows,
                  currentItem: null,        // PRST/pP/pT aren’t relevant here
                  cellToDataIndex: null,
                  AllItems
                );
            };
            // W3 locks only the name row, so its other rows stay editable.
            _prliHelperW3?.ResetRO();
            var prliItemswprli3 = AllItems.Where(x => x.Data[1].StartsWith("prli"));
            foreach (var item in prliItemswprli3)
            {
                var label = item.Data[2];
                _prliHelperW3.SetRO_ByName(label, 2); // Name
            };
        }
        /// <summary>
        /// Validates text edits in the prli work grids when the editing TextBox loses focus; the
        /// row index decides which rule applies and which refreshes follow.
        /// </summary>
        private void WorkPrliGridW_LostFocus(object sender, RoutedEventArgs e)
        {
            // Treats blank text and the literal "<empty>" marker alike, so both end up displayed
            // as "<empty>".
            static bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";


            // Only TextBox edits with a known row and column are processed; the name row (index 2)
            // is left to WorkPrliGridW1_CellEditEnding, which checks renames.
            if (e.OriginalSource is not TextBox edit) return;
            if (_editRow == null || string.IsNullOrEmpty(_editHeader)) return;
            if (_editRow.DataIndex == 2) return;
            // Marking the routed event handled, only after the guards pass, stops it from being
            // handled again as it bubbles to parent elements.
            e.Handled = true;

            var header = _editHeader;
            // The row's cell still holds the pre-edit value here, so it serves as the text
            // restored into the editor when parsing fails.
            var oldVal = _editRow[header]?.Trim() ?? "";
            var newVal = (edit.Text ?? "").Trim();

            // The column header is matched case-insensitively against each item's first data field
            // to find the item this column represents.
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], _editHeader, StringComparison.OrdinalIgnoreCase));

            void Warn(string m) => System.Windows.MessageBox.Show(m, "Input Error",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);

            // Numeric rows other than 3, 7, 21 and 36 must be positive and non-zero. Row 3 returns
            // before this is used, and row 7 (Temperature) accepts any number, including zero and
            // negatives.
            static bool UsePositiveNot0(int idx)
                => idx is not (3 or 7 or 21 or 36);

            // Design margins (21 and 36) only have to stay above -100: -99.5 passes, while -100 or
            // -150 is rejected and the old value is restored.
            static bool UseDesignMarginLimit(int idx)
                => idx is 21 or 36;

            // Readable row names used in warnings; indices not listed fall back to "Value".
            static string Label(int idx) => idx switch
            {
                3 => "Stream No in HMB",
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
            // With no item behind this column, the method returns with the event handled but
            // nothing committed or recalculated.
            if (item == null) return;
            var calc = new LineCalculation();
            var grid = (DataGrid)sender;
            // Row 4 is committed as typed, only trimmed, with no numeric check. Committing the
            // cell and then the row pushes the text into the bound row before the error check and
            // 3D refresh run.
            if (_editRow.DataIndex == 4)
            {
                edit.Text = newVal;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty("WorkPrliGridW_LostFocus");
                return;
            }
            // Row 3 is committed the same way but without the 3D refresh.
            if (_editRow.DataIndex == 3)
            {
                edit.Text = newVal;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                CheckErrorUpdateRunButtonScheduled(item);
                WinHelper.MarkDirty("WorkPrliGridW_LostFocus");
                return;
            }
            // Blank input is normalised to "<empty>" in the row and the editor and then falls
            // through to the later steps; non-blank input is handled entirely in the else branch
            // and returns from there.
            if (newVal.Length == 0 || string.Equals(newVal, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                _editRow[_editHeader] = "<empty>";
                edit.Text = "<empty>";
            }
            else
            {
                // double.TryParse uses the current culture, so the accepted decimal separator
                // follows regional settings. A non-number is reverted, and nothing is committed or
                // recalculated.
                if (!double.TryParse(newVal, out _))
                {
                    System.Windows.MessageBox.Show(
                        $"The input value '{newVal}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    _editRow[_editHeader] = _oldValue;
                    edit.Text = oldVal;
                    // UpdateTarget re-reads the bound value so the editor shows what the row now
                    // holds.
                    edit.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    return; // stop before doing any more processing
                }
                if (UsePositiveNot0(_editRow.DataIndex))
                {
                    // The helper's result replaces newVal; its fallback supplies the previous
                    // value, or "<empty>" when there was none.
                    newVal = TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(
                        text: newVal,
                        index: _editRow.DataIndex,
                        label: Label(_editRow.DataIndex),
                        getOldValue: i => string.IsNullOrWhiteSpace(_oldValue) ? "<empty>" : _oldValue,
                        warn: Warn
                    );
                }
                else if (UseDesignMarginLimit(_editRow.DataIndex))
                {
                    // Blank and non-numeric text is skipped here; for example -100 meets the
                    // condition and is replaced, while -20 passes unchanged.
                    if (!string.IsNullOrWhiteSpace(newVal)
                        && newVal != "<empty>"
                        && double.TryParse(newVal, out var designMarginPercent)
                        && designMarginPercent <= -100)
                    {
                        Warn(Label(_editRow.DataIndex) + " must be greater than -100.");
                        newVal = string.IsNullOrWhiteSpace(_oldValue) ? "<empty>" : _oldValue;
                    }
                }

                // The possibly corrected text goes back into the editor before the commit, so the
                // corrected value rather than the typed one reaches the row.
                edit.Text = IsEmpty(newVal) ? "<empty>" : newVal;
                // Commit the edit now
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);

                // Calculation comes before the error check and 3D refresh, so both run against the
                // item as prliCalculations1 leaves it.
                calc.prliCalculations1(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                WinHelper.MarkDirty("WorkPrlilGridW_LostFocus");
                return;
            }
            if (_editRow.DataIndex == 123)
            {
                edit.Text = IsEmpty(newVal) ? "<empty>" : newVal;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Win3DRender.Active?.ApplyMaterialOnlyColorForItem(item);
                WinHelper.MarkDirty("WorkPrliGridW_LostFocus");
                return;
            }
            // Only blank input reaches this point; it is committed as "<empty>" and triggers the
            // same recalculation and refreshes as a numeric edit.
            edit.Text = IsEmpty(newVal) ? "<empty>" : newVal;
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            calc.prliCalculations1(item);
            CheckErrorUpdateRunButtonScheduled(item);
            Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
            WinHelper.MarkDirty("WorkPrliGridW_LostFocus");
        }
        /// <summary>
        /// Guards renames in W1: a commit on the name row is cancelled when the new name is blank,
        /// is "&lt;empty&gt;", or is rejected by DrawingItem.NameUpdateConnector, which gets all
        /// items along with the old and new names.
        /// </summary>
        private void WorkPrliGridW1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits need no check, and rows other than the name row are left to other
            // handlers.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (_editRow.DataIndex != 2) return; // only guard the Name row
            var grid = (DataGrid)sender;

            var edit = e.EditingElement as TextBox;
            var newName = edit?.Text?.Trim() ?? "";

            // Validate name (empty or collision => cancel)
            if (string.IsNullOrWhiteSpace(newName)
                || newName == "<empty>"
                || !DrawingItem.NameUpdateConnector(AllItems, _oldValue, newName))
            {
                e.Cancel = true;                          // keep the editor open

                // The editor text is put back to the old name and refreshed from its binding
                // before the edit is cancelled.
                edit.Text = _oldValue;
                edit.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

                ((DataGrid)sender).CancelEdit();
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
                return;
            }
        }
        /// <summary>
        /// Handles W2 commits that need more than a plain value change: the line type row, the pipe
        /// class and size rows, and the unit-change recalculation that follows most edits.
        /// </summary>
        private void WorkPrliGridW2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The edited column must have a string header, because that header names the item the
            // column belongs to.
            if (e.Row.Item is not MatrixRow row) return;
            if (e.Column?.Header is not string colName) return;

            // Rows 13 and 501, checkbox rows (UseCheck) and rows 315 and 316 are left untouched by
            // this handler.
            if (_editRow.DataIndex == 13 || _editRow.DataIndex == 501) return;
            if (row.UseCheck || row.DataIndex == 315 || row.DataIndex == 316) return;
            var item = AllItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));
            // A row 216 change only triggers refreshes and skips the unit-change recalculation
            // below; the dirty mark is set even when no item matches.
            if (row.DataIndex == 216)
            {
                if (item != null)
                {
                    CheckErrorUpdateRunButtonScheduled(item);
                    PipeworkRefreshByItem(item.Data[0]);
                    Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                }
                WinHelper.MarkDirty("WorkPrliGridW2_LineTypeChanged");
                return;
            }
            // Class (10) and size (11) are kept consistent with the pipe catalog. While an edit is
            // ending the row cell is not yet updated, so the edited row's value is taken from its
            // combo.
            if (row.DataIndex == 10 || row.DataIndex == 11)
            {
                if (row.DataIndex == 10)
                {
                    var newClass = (e.EditingElement as ComboBox)?.SelectedItem as string ?? row[colName];
                    PipeCatalogHelper.Load(AllItems, ignoreSingleQuotes: true);

                    // Builds the size list for the new class: distinct sizes of catalog entries
                    // whose class equals the trimmed selection, sorted with
                    // AppSettings.NpsSortKey.
                    var classes = PipeCatalogHelper.PipeTotalDataEntries
                        .Where(p => p.Class == (newClass ?? "").Trim())
                        .Select(p => p.Size)
                        .Distinct()
                        .OrderBy(AppSettings.NpsSortKey)
                        .ToList();

                    // First throws if W2 has no row 11, and row 10 is fetched the same way below,
                    // so both rows must exist in prliW2VM before class or size edits arrive.
                    var sizeRow = prliW2VM.Rows.First(r => r.DataIndex == 11);
                    sizeRow.ComboSource = classes;

                    // if current size isn't in new class, reset it
                    var curSize = sizeRow[colName]?.Trim();
                    // A size the new class does not offer is reset to "<empty>" in that column.
                    if (!classes.Contains(curSize))
                        sizeRow[colName] = "<empty>";
                }
                var classRow = prliW2VM.Rows.First(r => r.DataIndex == 10);
                var sizeRow2 = prliW2VM.Rows.First(r => r.DataIndex == 11);

                // Whichever of the two rows is being edited is read from its combo and the other
                // from its cell; both are then trimmed, with null becoming an empty string.
                string selectedClass = row.DataIndex == 10 ? ((e.EditingElement as ComboBox)?.SelectedItem as string ?? classRow[colName]) : classRow[colName];
                string selectedSize = row.DataIndex == 11 ? ((e.EditingElement as ComboBox)?.SelectedItem as string ?? sizeRow2[colName]) : sizeRow2[colName];

                selectedClass = selectedClass?.Trim() ?? "";
                selectedSize = selectedSize?.Trim() ?? "";

                // With both class and size set, the catalog entry with that exact class and size
                // supplies size, schedule and roughness to the item. The roughness row (12) is
                // then updated so the grid shows the new value at once.
                if (!string.IsNullOrWhiteSpace(selectedClass) && !string.IsNullOrWhiteSpace(selectedSize))
                {
                    PipeCatalogHelper.Load(AllItems, ignoreSingleQuotes: true);
                    var match = PipeCatalogHelper.PipeTotalDataEntries
                        .FirstOrDefault(p => p.Class == selectedClass && p.Size == selectedSize);

                    var item1 = AllItems.FirstOrDefault(x => string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));

                    if (match != null && item1 != null)
                    {
                        PipeCatalogHelper.ApplyPipeCatalogDataToItem(item1, match.Size, match.Schedule, match.Roughness);
                        // Refresh displayed Roughness cell
                        var roughnessRow = prliW2VM.Rows.First(r => r.DataIndex == 12);
                        roughnessRow[colName] = item1.Data[12];
                    }
                }
            }
            // Every edit reaching here with a matching item, class and size changes included,
            // applies unit changes to the item, rechecks errors, redraws the pipe size in 3D and
            // refreshes the main window grid by the item's third data field.
            if (item != null)
            {
                var calc = new LineCalculation();
                var mainW = Application.Current.MainWindow as MainWindow;
                calc.prliApplyUnitChange(item);
                CheckErrorUpdateRunButtonScheduled(item);
                Win3DRender.RefreshPipeSizeChange3D(AllItems, item);
                Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                mainW!.RefreshDataGrid(item.Data[2], true, true);
            }
            WinHelper.MarkDirty("WorkPrliGridW2_CellEditEnding");
        }
        /// <summary>
        /// Handles checkbox clicks in the prli grids: the checkbox state is pushed to its binding
        /// and committed before the refreshes run.
        /// </summary>
        private void WorkPrliGridW2_CheckClicked(object? sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not CheckBox cb) return;

            var grid = (DataGrid)sender;

            // Resolve column name from the clicked cell first (so R1/W3 don't depend on current/last-hover column)
            var cell = FindParent<DataGridCell>(cb);
            // The clicked cell's column is used first, with the grid's current column as a
            // fallback when no cell ancestor is found; a click that yields no column name does
            // nothing.
            var colName = (cell?.Column?.Header as string) ?? (grid.CurrentColumn?.Header as string);
            if (string.IsNullOrWhiteSpace(colName)) return;

            var item = AllItems.FirstOrDefault(x => string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            // Force binding to update right now (common when switching between grids)
            cb.GetBindingExpression(ToggleButton.IsCheckedProperty)
              ?.UpdateSource();

            // Commit so it definitely propagates
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            // The refresh order matches the row 216 path of WorkPrliGridW2_CellEditEnding: error
            // check, pipework refresh, then 3D grid refresh, with no unit recalculation.
            CheckErrorUpdateRunButtonScheduled(item);
            PipeworkRefreshByItem(item.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);

            WinHelper.MarkDirty("WorkPrliGridW2_CheckClicked");
        }

        /// <summary>
        /// Grid construction waits for the tab's Loaded event.
        /// </summary>
        private void PrliTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildPrliGrids();
        }
        /// <summary>
        /// Re-applies the pipe type choices to the criteria Type row (216) so each column's combo
        /// offers the current list; it does nothing until _prliBuilt is set.
        /// </summary>
        public void RefreshWorkPrliCriteriaTypeRows()
        {
            if (!_prliBuilt) return;

            // The criteria Type row lives on the work grid W2 (prliW2VM).
            var typeRow = prliW2VM.Rows.FirstOrDefault(r => r.DataIndex == 216);
            if (typeRow != null)
            {
                WinHelper.ApplyPipeTypeComboSource(typeRow);
                // Notifying each column's cell makes its binding re-read the row value, and
                // Items.Refresh then redraws the whole grid.
                foreach (var header in prliW2VM.ColumnNames)
                    typeRow.NotifyCellChanged(header);
            }

            WorkPrliGridW2.Items.Refresh();
        }
    }
}
