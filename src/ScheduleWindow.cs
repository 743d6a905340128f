/*
 * Edits a table of pipe inside-diameter values, with one row per NPS and one column per schedule,
 * built from the caller's list of PipeInsideDiameterEntry and shown in ScheduleGrid. The
 * constructor pivots the list into _dt. Each structural edit first commits any pending cell edit,
 * then changes _dt and calls ApplyFilter, which sets the view's row filter and rebinds the grid.
 * Save rewrites the shared source list in place from _dt, then writes the values back into index
 * 122 of every prli/prnn drawing item and refreshes the items that changed. Fixed schedule names,
 * and NPS or schedule values already used by the piss01 item or by pipe items, block renames and
 * deletions.
 */
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using static OBLELIX.Models.AppSettings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX
{
    public partial class ScheduleWindow : Window
    {
        // Default/base schedule names; fixed columns are protected from rename/delete (whole system is case-insensitive)
        private static readonly HashSet<string> _fixedScheduleHeaders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "NPS",
                "150","300","600","900","5S","10S","40S","80S","10","20","30","40","60","80","100","120","140","160","STD","XS","XXS","ANSI"
            };

        /// <summary>
        /// A blank name counts as fixed, so a blank selection or blank input is always refused. The
        /// name is trimmed before the case-insensitive lookup, so " std " matches "STD".
        /// </summary>
        private static bool IsFixedColumn(string colName)
        {
            if (string.IsNullOrWhiteSpace(colName)) return true;
            return _fixedScheduleHeaders.Contains(colName.Trim());
        }

        /// <summary>
        /// _view is _dt.DefaultView, so the NPS filter only hides rows. Save reads _dt.Rows
        /// directly, so rows hidden by the filter are still saved.
        /// </summary>
        private DataView _view;
        private DataTable _dt;
        /// <summary>
        /// This is the caller's list, not a copy. Save clears and refills it in place, so the
        /// caller sees the edited entries through the same reference.
        /// </summary>
        private readonly List<PipeInsideDiameterEntry> _source;
        private readonly List<DrawingItem> _allItems;

        private string _npsFilter = "";
        private string _schFilter = "";
        /// <summary>
        /// Holds the rows in the order the grid shows them after filtering. Grid row indexes in
        /// GetSelectedNps and SelectNpsRow refer to this list, not to _dt.Rows.
        /// </summary>
        private List<DataRowView> _visibleRows = new List<DataRowView>();

        public ScheduleWindow(List<PipeInsideDiameterEntry> source,
                              List<DrawingItem> allItems)
        {
            InitializeComponent();
            _source = source;
            _allItems = allItems ?? new List<DrawingItem>();
            // The order matters: the table must exist before its view is taken, and the edit
            // handler is hooked before ApplyFilter binds the first data.
            _dt = BuildPivotTable(source);
            _view = _dt.DefaultView;
            InitializeScheduleGrid();
            ApplyFilter();
        }

        private void RebindGrid()
        {
            if (_view == null || _dt == null) return;
            // The snapshot is taken after RowFilter is set, so it holds only the rows that pass
            // the NPS filter.
            _visibleRows = _view.Cast<DataRowView>().ToList();

            // NPS is left out of the data columns because it becomes the row header through the
            // third argument of SetData. The schedule filter keeps any column whose name contains
            // the filter text, ignoring case. For example, "s" keeps 5S, 10S, STD, XS and XXS.
            var columns = _dt.Columns.Cast<DataColumn>()
                .Where(c => !string.Equals(c.ColumnName, "NPS", StringComparison.OrdinalIgnoreCase))
                .Where(c => string.IsNullOrWhiteSpace(_schFilter) ||
                            c.ColumnName.IndexOf(_schFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(c => new ShapeWinGridColumn
                {
                    Header = c.ColumnName,
                    PropertyName = c.ColumnName,
                    Width = 80,
                    FontWeight = FontWeights.Bold,
                    UseEmptyMarker = false,
                    TextAlignment = TextAlignment.Right,
                    ValueGetter = row => ToCellText(((DataRowView)row).Row[c.ColumnName]),
                    ValueSetter = (row, value) => ((DataRowView)row).Row[c.ColumnName] =
                        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value
                })
                .ToList();

            // The row header for each row is its NPS text, and the grid corner is labelled "NPS"
            // to match.
            ScheduleGrid.SetData(_visibleRows, columns, row => ToCellText(((DataRowView)row).Row["NPS"]));
        }

        private void InitializeScheduleGrid()
        {
            ScheduleGrid.CornerText = "NPS";
            ScheduleGrid.CellEditCommitting += ScheduleGrid_CellEditCommitting;
        }

        /// <summary>
        /// Every caller returns early when this is false, so no column, row, filter or save change
        /// ever runs while a cell edit is still pending.
        /// </summary>
        private bool CommitScheduleEdit() => ScheduleGrid.CommitPendingEdit();

        private void ScheduleGrid_CellEditCommitting(object? sender, ShapeWinGridCellEditEventArgs e)
        {
            // Blank input becomes "", which the column's ValueSetter stores as DBNull. Save then
            // skips that cell, so clearing a cell removes that schedule for that NPS.
            string text = (e.NewValue ?? "").Trim();
            if (text.Length == 0)
            {
                e.NewValue = "";
                return;
            }

            // Only finite values above zero pass. "0", "-3", "NaN" and text all reach the cancel
            // branch below.
            if (TryParseScheduleDouble(text, out double value) &&
                double.IsFinite(value) &&
                value > 0)
            {
                // The accepted value is stored as current-culture text, matching BuildPivotTable
                // and ToCellText. For example, "2.5" typed under a comma-decimal culture parses as
                // 2.5 and is stored as "2,5". Save parses it back with TryParseScheduleDouble.
                e.NewValue = value.ToString(CultureInfo.CurrentCulture);
                return;
            }

            // Cancelling leaves the cell's old value in place, and the message shows the rejected
            // text.
            e.Cancel = true;
            MessageBox.Show(
                "Only positive numeric values or blank cells are allowed.\n" +
                "Value: '" + text + "'",
                "Schedule Input",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The handler is unhooked before the grid is disposed, and both happen before the base
            // close logic runs.
            ScheduleGrid.CellEditCommitting -= ScheduleGrid_CellEditCommitting;
            ScheduleGrid.Dispose();
            base.OnClosed(e);
        }

        private void AddColumn_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            if (!TryPrompt("Add Column", "New schedule name:", "New", out var inputName))
                return;

            string name = (inputName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return;

            // Fixed names are refused, ignoring case, so a user column can never take the place of
            // a protected one.
            if (IsFixedColumn(name))
            {
                MessageBox.Show("You cannot add a default Schedule name (e.g., NPS, 150, STD, ANSI).",
                                "Schedule Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ColumnExists compares names ignoring case, so "Custom" is refused when "CUSTOM"
            // already exists.
            if (ColumnExists(name))
            {
                MessageBox.Show("Schedule name already exists: '" + name + "'",
                                "Schedule Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // New columns are string-typed like every other column, and they start blank in every
            // existing row.
            _dt.Columns.Add(name, typeof(string));
            foreach (DataRow r in _dt.Rows) r[name] = DBNull.Value;
            // The new column appears only if its name passes the current schedule filter.
            ApplyFilter();
        }

        private void RenameSelectedColumn_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            string oldName = GetSelectedColumnName();
            if (string.IsNullOrWhiteSpace(oldName))
            {
                MessageBox.Show("Please select a cell first.", "Schedule Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            oldName = oldName.Trim();

            // The checks run in a set order: selection, fixed name, use in the piss01 settings,
            // then the prompt. This way the user is never asked for a new name that would be
            // refused anyway.
            if (IsFixedColumn(oldName))
            {
                MessageBox.Show("Default schedule cannot be renamed.", "Schedule Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If used in Pipe Setting, it cannot be renamed
            if (IsScheduleUsedInPiss01(oldName, out int usedCount, out string sample))
            {
                MessageBox.Show(
                    $"The Schedule '{oldName}' is currently in use in Pipe Setting (piss01), so it cannot be renamed.\n" +
                    $"Usage count: {usedCount}\nExample: {sample}\n\n" +
                    $"Please change the Schedule in Pipe Setting first, then try again.",
                    "Rename Column", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryPrompt("Rename Column", "Rename '" + oldName + "' to:", oldName, out var inputNewName))
                return;

            string newName = (inputNewName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(newName)) return;
            // A change in case alone, such as "abc" to "ABC", counts as the same name and is
            // ignored. Without this check, ColumnExists below would find the column itself and
            // report a duplicate.
            if (IsSameName(oldName, newName)) return;

            if (IsFixedColumn(newName))
            {
                MessageBox.Show("You cannot rename it to a default schedule name.", "Schedule Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ColumnExists(newName))
            {
                MessageBox.Show("Schedule name already exists: '" + newName + "'", "Schedule Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var col = _dt.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, oldName, StringComparison.OrdinalIgnoreCase));
            if (col == null) return;

            // Only the column name changes; every cell value stays under the new name. The grid
            // picks up the new header and property name through ApplyFilter.
            col.ColumnName = newName;
            ApplyFilter();
        }

        /// <summary>
        /// The column comes from the grid's current cell. Deleting it drops that schedule's values
        /// for every NPS row once Save runs.
        /// </summary>
        private void DeleteSelectedColumn_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            // Column of the currently selected cell
            string colName = GetSelectedColumnName();
            if (string.IsNullOrWhiteSpace(colName))
            {
                MessageBox.Show("Please select a schedule cell first.", "Schedule Delete",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (IsFixedColumn(colName))
            {
                MessageBox.Show("Default schedule cannot be deleted.", "Schedule Delete",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Used in Pipe Setting → It is not allowed to delete
            if (IsScheduleUsedInPiss01(colName, out int usedCount, out string sample))
            {
                MessageBox.Show(
                    $"❌ The Schedule '{colName}' is currently in use in Pipe Setting, so it cannot be deleted.\n" +
                    $"Usage count: {usedCount}\nExample: {sample}\n\n" +
                    $"Please change the Schedule to a different value in Pipe Setting first, then try again.",
                    "Schedule Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Deletion needs an explicit Yes; any other answer leaves the table unchanged.
            if (MessageBox.Show("Schedule Delete '" + colName + "' ?", "Schedule Delete",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var column = _dt.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => string.Equals(c.ColumnName, colName, StringComparison.OrdinalIgnoreCase));

            if (column == null) return;

            _dt.Columns.Remove(column);
            ApplyFilter();
        }

        private void AddNps_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            if (!TryPrompt("Add NPS", "New NPS:", "", out var inputNps))
                return;

            string nps = (inputNps ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nps)) return;

            // The text must parse as a plain positive number. A fraction such as "1/2" fails here,
            // so every NPS added through this path is stored in decimal form.
            if (!TryParsePositiveNpsNumber(nps, out var npsNumber))
            {
                MessageBox.Show(
                    "Only positive numeric NPS values are allowed.\n" +
                    "Value: '" + nps + "'",
                    "Add NPS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // For example, "2.50" parses as 2.5 and is stored as "2.5", so equal numbers always
            // give the same text.
            string normalizedNps = NormalizeNpsNumber(npsNumber);

            // NpsExists matches by value as well as text, so adding "0.5" is refused when a row
            // "1/2" exists, and the message shows the stored "1/2".
            if (NpsExists(normalizedNps, out var existingNps))
            {
                MessageBox.Show(
                    "NPS already exists: '" + existingNps + "'",
                    "Add NPS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            DataRow newRow = _dt.NewRow();
            newRow["NPS"] = normalizedNps;

            // Every schedule column starts blank for the new row.
            foreach (DataColumn col in _dt.Columns)
            {
                if (!string.Equals(col.ColumnName, "NPS", StringComparison.OrdinalIgnoreCase))
                {
                    newRow[col.ColumnName] = DBNull.Value;
                }
            }

            // This keeps the rows in ascending inch order. For example, with rows 1/2, 1 and 2, a
            // new "1.5" gets index 2 and is inserted before "2". An index of -1, or one equal to
            // the row count, appends the row instead.
            int insertIndex = GetNpsInsertIndex(normalizedNps);
            if (insertIndex >= 0 && insertIndex < _dt.Rows.Count)
                _dt.Rows.InsertAt(newRow, insertIndex);
            else
                _dt.Rows.Add(newRow);

            // The grid is rebound first because SelectNpsRow searches the fresh _visibleRows. If
            // the NPS filter hides the new row, nothing is selected.
            ApplyFilter();

            SelectNpsRow(normalizedNps);
        }

        private void DeleteSelectedNps_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            string nps = GetSelectedNps();
            if (string.IsNullOrWhiteSpace(nps))
            {
                MessageBox.Show("Please select an NPS row first.", "Delete NPS",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            nps = nps.Trim();

            // Deletion is refused while the piss01 settings or any prli/prnn item still uses this
            // NPS, compared by value, so "0.5" blocks deleting "1/2".
            if (IsNpsUsedInPiss01(nps, out int usedCount, out string sample))
            {
                MessageBox.Show(
                    $"The NPS '{nps}' is currently in use in Pipe Setting, so it cannot be deleted.\n" +
                    $"Usage count: {usedCount}\nExample: {sample}\n\n" +
                    $"Please change the NPS in Pipe Setting first, then try again.",
                    "Delete NPS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (IsNpsUsedInPipeItems(nps, out int pipeUsedCount, out string pipeSample))
            {
                MessageBox.Show(
                    $"The NPS '{nps}' is currently used by pipe items, so it cannot be deleted.\n" +
                    $"Usage count: {pipeUsedCount}\nExample: {pipeSample}\n\n" +
                    $"Please change the pipe NPS first, then try again.",
                    "Delete NPS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete NPS '{nps}' ?", "Delete NPS",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The row is looked up in _dt itself, not in the filtered view, using the same
            // text-or-value match.
            var row = _dt.Rows.Cast<DataRow>()
                .FirstOrDefault(r => IsSameNps(r["NPS"]?.ToString() ?? "", nps));

            if (row == null) return;

            _dt.Rows.Remove(row);
            ApplyFilter();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_dt == null || !CommitScheduleEdit()) return;

            // 1) Restore schedule DataTable (NPS x ColumnName) -> existing source(List<PipeInsideDiameterEntry>)
            var scheduleNames = _dt.Columns.Cast<DataColumn>()
                .Select(c => c.ColumnName)
                .Where(c => !string.Equals(c, "NPS", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The shared list is cleared and refilled rather than replaced, so other holders of
            // the same list see the new entries.
            _source.Clear();

            foreach (DataRow row in _dt.Rows)
            {
                string nps = (row["NPS"]?.ToString() ?? "").Trim();
                // Rows with a blank NPS are dropped. A row whose cells are all blank is still
                // saved, with an empty dictionary.
                if (string.IsNullOrWhiteSpace(nps)) continue;

                var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (var sch in scheduleNames)
                {
                    var v = row[sch];
                    if (v == null || v == DBNull.Value) continue;

                    if (TryParseScheduleDouble(v.ToString() ?? "", out double value) && double.IsFinite(value) && value > 0)
                        d[sch] = value;
                }

                _source.Add(new PipeInsideDiameterEntry
                {
                    NPS = nps,
                    InsideDiameter = d
                });
            }

            // 2) Re-apply OD to every pipe item from the updated table
            Dictionary<string, PipeInsideDiameterEntry> npsIndex = _source
                .Where(x => !string.IsNullOrWhiteSpace(x?.NPS))
                .GroupBy(x => x.NPS, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var changedItems = new List<DrawingItem>();
            var changedModeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var calc = new LineCalculation();

            foreach (var item in _allItems)
            {
                if (item == null || item.Data == null) continue;
                // Only items with more than 122 fields are handled, since index 122 is read and
                // written below.
                if (item.Data.Count <= 122) continue;

                var type = (item.Data[1] ?? "").Trim();
                bool isLine = type.StartsWith("prli", StringComparison.OrdinalIgnoreCase);
                bool isNoneLine = type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
                if (!isLine && !isNoneLine) continue;

                string shapeNumber = (item.Data[0] ?? "").Trim();
                // The old OD (index 122) and Areasize (index 17) are captured before the rewrite,
                // so the change test below can compare before and after.
                string oldOd = item.Data[122] ?? "";
                string oldAreaSize = item.Data.Count > 17 ? item.Data[17] ?? "" : "";
                string modeKey = (item.Data[11] ?? "").Trim(); // NPS
                string schedule = (item.Data[12] ?? "").Trim(); // Schedule

                // If NPS or Schedule is empty, keep OD blank
                if (string.IsNullOrWhiteSpace(modeKey) || string.IsNullOrWhiteSpace(schedule))
                {
                    item.Data[122] = "";
                }
                else if (npsIndex.TryGetValue(modeKey, out var row) &&
                    row.InsideDiameter != null &&
                    row.InsideDiameter.TryGetValue(schedule, out var od))
                {
                    // The OD is written in invariant culture, unlike the table cells, which use
                    // the current culture.
                    item.Data[122] = od.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    item.Data[122] = "";
                }

                // The calculation that matches the item's type recomputes the item's derived
                // fields from the new OD, which can change index 17 too.
                if (isLine) calc.prliApplyUnitChange(item);
                else        calc.prnnApplyUnitChange(item);

                string newOd = item.Data[122] ?? "";
                string newAreaSize = item.Data.Count > 17 ? item.Data[17] ?? "" : "";

                // Count as a schedule change only when OD or Areasize changes. (Recalculated due to unit change)
                bool odChanged       = !string.Equals(oldOd,       newOd,       StringComparison.Ordinal);
                bool areaSizeChanged = !string.Equals(oldAreaSize, newAreaSize, StringComparison.Ordinal);

                // Items whose OD and Areasize text both come out unchanged are not refreshed, so a
                // save without real changes triggers no recalculation.
                if ((odChanged || areaSizeChanged))
                {
                    if (!string.IsNullOrWhiteSpace(shapeNumber))
                        changedModeKeys.Add(shapeNumber);
                    changedItems.Add(item);
                }
            }

            // Refresh each changed pipe once regardless of duplicate OD/Areasize edits.
            foreach (var item in changedItems.Distinct())
            {
                // Error checks and open-window refreshes run only for changed items, after every
                // item has its new OD. The pipe workbook view is refreshed by the item's index 0
                // key only when an active view exists.
                calc.CheckAllErrorsAndRefreshOpenWindowsLocal(_allItems, item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[0]);
            }

            MessageBox.Show("Pipe Schedule Table saved", "Pipe Schedule Save", MessageBoxButton.OK, MessageBoxImage.Information);
            // The project is marked dirty only after the table, source list and items have all
            // been updated.
            Helpers.WinHelper.MarkDirty("Pipe Schedule Save_Click");
        }

        private bool TryParsePositiveNpsNumber(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text)) return false;

            text = text.Trim();

            // Invariant culture is tried first, without thousands separators, so "2.5" reads as
            // 2.5 in any culture. The current culture is the fallback, so "2,5" reads as 2.5 under
            // a comma-decimal culture.
            if (!double.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return false;

            return double.IsFinite(value) && value > 0;
        }

        /// <summary>
        /// Keeps at most ten decimals and drops trailing zeros. For example, 3.0 becomes "3" and
        /// 0.750 becomes "0.75".
        /// </summary>
        private static string NormalizeNpsNumber(double value) =>
            value.ToString("0.##########", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the stored spelling of the matching row, so the warning shows what is actually
        /// in the table.
        /// </summary>
        private bool NpsExists(string nps, out string existing)
        {
            existing = "";
            if (_dt == null) return false;

            foreach (DataRow row in _dt.Rows)
            {
                string current = (row["NPS"]?.ToString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(current)) continue;

                if (string.Equals(current, nps, StringComparison.OrdinalIgnoreCase))
                {
                    existing = current;
                    return true;
                }

                // Two NPS values count as equal when their inch values differ by less than 1e-7.
                // For example, "3/4" and "0.75" match.
                if (TryParseNpsToInch(current, out var a) &&
                    TryParseNpsToInch(nps, out var b) &&
                    Math.Abs(a - b) < 0.0000001)
                {
                    existing = current;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The text is compared first, ignoring case. Values that fail TryParseNpsToInch can only
        /// match by text.
        /// </summary>
        private bool IsSameNps(string a, string b)
        {
            a = (a ?? "").Trim();
            b = (b ?? "").Trim();

            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                return true;

            if (TryParseNpsToInch(a, out var aVal) &&
                TryParseNpsToInch(b, out var bVal) &&
                Math.Abs(aVal - bVal) < 0.0000001)
                return true;

            return false;
        }

        private bool ColumnExists(string name)
        {
            if (_dt == null) return false;
            return _dt.Columns.Cast<DataColumn>()
                .Any(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsSameName(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the first item whose type field is exactly "piss01" (case-sensitive) and that has
        /// more than 1001 fields. From index 1001 on, each non-blank cell is read as
        /// comma-separated fields, and the third field holds the schedule. Every match is counted;
        /// only the first becomes the sample. For example, the cell "3, 2, STD" counts when the
        /// schedule is "std".
        /// </summary>
        private bool IsScheduleUsedInPiss01(string schedule, out int usedCount, out string sample)
        {
            usedCount = 0;
            sample = "";

            if (string.IsNullOrWhiteSpace(schedule)) return false;

            var piss = _allItems.FirstOrDefault(x => x.Data.Count > 1001 && x.Data[1] == "piss01");
            if (piss == null) return false;

            for (int i = 1001; i < piss.Data.Count; i++)
            {
                var cell = piss.Data[i];
                if (string.IsNullOrWhiteSpace(cell)) continue;

                var t = cell.Split(',');
                // Cells with fewer than three fields are skipped, because they have no schedule
                // field.
                if (t.Length < 3) continue;

                var s = t[2].Trim();
                if (string.Equals(s, schedule.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    usedCount++;
                    if (sample.Length == 0)
                    {
                        var no = t[0].Trim();
                        var np = t[1].Trim();
                        sample = $"{no}, {np}, {s}";
                    }
                }
            }

            return usedCount > 0;
        }

        private string? GetSelectedColumnName()
        {
            // The column index refers to the filtered grid columns, so the name comes from the
            // grid column's PropertyName, which equals the DataTable column name. The result is
            // null when no cell is selected.
            int col = ScheduleGrid.CurrentColumnIndex;
            return col >= 0 && col < ScheduleGrid.ColumnCount ? ScheduleGrid.Columns[col].PropertyName : null;
        }

        private string? GetSelectedNps()
        {
            // The row index refers to _visibleRows (the filtered order), not to _dt.Rows.
            int row = ScheduleGrid.CurrentRowIndex;
            return row >= 0 && row < _visibleRows.Count
                ? ToCellText(_visibleRows[row].Row["NPS"])
                : null;
        }

        /// <summary>
        /// Scans the same piss01 rows as IsScheduleUsedInPiss01, but matches the second field
        /// against the NPS with IsSameNps.
        /// </summary>
        private bool IsNpsUsedInPiss01(string nps, out int usedCount, out string sample)
        {
            usedCount = 0;
            sample = "";

            if (string.IsNullOrWhiteSpace(nps))
                return false;

            var piss = _allItems.FirstOrDefault(x => x.Data.Count > 1001 && x.Data[1] == "piss01");
            if (piss == null) return false;

            for (int i = 1001; i < piss.Data.Count; i++)
            {
                var cell = piss.Data[i];
                if (string.IsNullOrWhiteSpace(cell)) continue;

                var t = cell.Split(',');
                if (t.Length < 3) continue;

                var no = t[0].Trim();
                var np = t[1].Trim();
                var sch = t[2].Trim();

                if (IsSameNps(np, nps))
                {
                    usedCount++;
                    if (sample.Length == 0)
                        sample = $"{no}, {np}, {sch}";
                }
            }

            return usedCount > 0;
        }

        private bool IsNpsUsedInPipeItems(string nps, out int usedCount, out string sample)
        {
            usedCount = 0;
            sample = "";

            if (string.IsNullOrWhiteSpace(nps))
                return false;

            foreach (var item in _allItems)
            {
                if (item == null || item.Data == null) continue;
                // Index 11 is read below, so items with 12 or fewer fields are skipped.
                if (item.Data.Count <= 12) continue;

                var type = (item.Data[1] ?? "").Trim();
                bool isLine = type.StartsWith("prli", StringComparison.OrdinalIgnoreCase);
                bool isNoneLine = type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
                if (!isLine && !isNoneLine) continue;

                string itemNps = (item.Data[11] ?? "").Trim();

                if (IsSameNps(itemNps, nps))
                {
                    usedCount++;
                    if (sample.Length == 0)
                    {
                        // The sample shows index 2 of the first matching item, or blank when that
                        // index does not exist.
                        string shapeNumber = item.Data.Count > 2 ? item.Data[2] ?? "" : "";
                        sample = $"{shapeNumber}, NPS={itemNps}";
                    }
                }
            }

            return usedCount > 0;
        }

        /// <summary>
        /// Returns the index of the first row whose NPS value is greater than the new one. Rows
        /// whose NPS cannot be parsed are skipped, and equal values go after the existing row. For
        /// example, with rows 1/2, 3/4 and 1, a new "0.6" gets index 1. When no row is greater, the
        /// row count is returned and the row is appended.
        /// </summary>
        private int GetNpsInsertIndex(string newNps)
        {
            if (_dt == null) return -1;
            if (!TryParseNpsToInch(newNps, out var newVal)) return -1;

            for (int i = 0; i < _dt.Rows.Count; i++)
            {
                string current = (_dt.Rows[i]["NPS"]?.ToString() ?? "").Trim();
                if (!TryParseNpsToInch(current, out var curVal))
                    continue;

                if (newVal < curVal)
                    return i;
            }

            return _dt.Rows.Count;
        }

        private void SelectNpsRow(string nps)
        {
            // Selects the first visible cell of the matching row. When the row is filtered out,
            // nothing happens.
            int rowIndex = _visibleRows.FindIndex(r =>
                IsSameNps(ToCellText(r.Row["NPS"]), nps));

            if (rowIndex >= 0)
                ScheduleGrid.SelectCell(rowIndex, 0);
        }

        /// <summary>
        /// Null and DBNull both show as "", so blank cells read the same whatever their storage.
        /// </summary>
        private static string ToCellText(object? value) =>
            value == null || value == DBNull.Value
                ? ""
                : Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";

        /// <summary>
        /// Uses the same invariant-first, current-culture-fallback order as
        /// TryParsePositiveNpsNumber, but allows zero and negative results; callers check those.
        /// </summary>
        private static bool TryParseScheduleDouble(string text, out double value) =>
            double.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ||
            double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);

        private void NpsFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _npsFilter = (NpsFilterBox.Text ?? "").Trim();
            ApplyFilter();
        }

        private void SchFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _schFilter = (SchFilterBox.Text ?? "").Trim();
            ApplyFilter();
        }

        /// <summary>
        /// If the pending edit cannot be committed, the new filter text is kept but the view is
        /// left unchanged until the next call.
        /// </summary>
        private void ApplyFilter()
        {
            if (_view == null || !CommitScheduleEdit()) return;

            // Converting NPS to string lets LIKE match anywhere in the text. For example, "1/"
            // keeps "1/2" and "11/2".
            _view.RowFilter = string.IsNullOrWhiteSpace(_npsFilter)
                ? ""
                : "Convert([NPS], 'System.String') LIKE '%" + EscapeLike(_npsFilter) + "%'";
            RebindGrid();
        }

        private static string EscapeLike(string s)
        {
            // The wildcard characters and "[" are wrapped in brackets so they match literally, and
            // single quotes are doubled to stay inside the string literal. For example, 1' becomes
            // 1''.
            return s.Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]").Replace("'", "''");
        }

        private static DataTable BuildPivotTable(List<PipeInsideDiameterEntry> source)
        {
            var dt = new DataTable();
            dt.Columns.Add("NPS", typeof(string));

            // The columns are the case-insensitive union of every entry's schedule keys, ordered
            // by ScheduleSortKey. NPS is always the first column.
            var schedules = source
                .Where(x => x?.InsideDiameter != null)
                .SelectMany(x => x.InsideDiameter.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ScheduleSortKey)
                .ToList();

            foreach (var sch in schedules)
                dt.Columns.Add(sch, typeof(string));

            // Rows are sorted by inch value, with unparsable NPS values placed last, then by text.
            // Entries with the same NPS each get their own row.
            var rows = source
                .Select(e => new { Entry = e, NpsInch = TryParseNpsToInch(e.NPS, out var inch) ? inch : double.NaN })
                .OrderBy(x => double.IsNaN(x.NpsInch) ? 1 : 0)
                .ThenBy(x => x.NpsInch)
                .ThenBy(x => x.Entry.NPS, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var x in rows)
            {
                DataRow newRow = dt.NewRow();
                newRow["NPS"] = x.Entry.NPS;

                if (x.Entry.InsideDiameter != null)
                {
                    foreach (var p in x.Entry.InsideDiameter)
                    {
                        if (dt.Columns.Contains(p.Key))
                            newRow[p.Key] = p.Value.ToString(CultureInfo.CurrentCulture);
                    }
                }

                dt.Rows.Add(newRow);
            }

            return dt;
        }

        /// <summary>
        /// Sorts plain numbers first (group 0), then numbers with an S suffix (group 1), then STD,
        /// XS and XXS in that order, then any other name by text. For example, 160, 40, 10S, 5S, XS
        /// and ANSI sort as 40, 160, 5S, 10S, XS, ANSI.
        /// </summary>
        private static (int Group, double Number, string Text) ScheduleSortKey(string sch)
        {
            sch = (sch ?? "").Trim().ToUpperInvariant();

            if (double.TryParse(sch, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                return (0, n, sch);

            var m = System.Text.RegularExpressions.Regex.Match(sch, @"^(\d+(?:\.\d+)?)S$");
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var ns))
                return (1, ns, sch);

            double special = sch switch
            {
                "STD" => 1000,
                "XS" => 1001,
                "XXS" => 1002,
                _ => 2000
            };

            return (2, special, sch);
        }

        private static bool TryParseNpsToInch(string nps, out double inch)
        {
            inch = double.NaN;
            if (string.IsNullOrWhiteSpace(nps)) return false;

            // Inch marks are removed first, so 1/2" parses the same as 1/2.
            string s = nps.Trim().Replace("\"", "");

            // A mixed number such as "1 1/2" gives 1 + 1/2 = 1.5. It must be tried before the
            // plain fraction, which needs the whole text to match.
            var mixed = System.Text.RegularExpressions.Regex.Match(s, @"^(\d+)\s+(\d+)\s*/\s*(\d+)$");
            if (mixed.Success)
            {
                double a = double.Parse(mixed.Groups[1].Value, CultureInfo.InvariantCulture);
                double b = double.Parse(mixed.Groups[2].Value, CultureInfo.InvariantCulture);
                double c = double.Parse(mixed.Groups[3].Value, CultureInfo.InvariantCulture);
                inch = a + (b / c);
                return true;
            }

            var frac = System.Text.RegularExpressions.Regex.Match(s, @"^(\d+)\s*/\s*(\d+)$");
            if (frac.Success)
            {
                double a = double.Parse(frac.Groups[1].Value, CultureInfo.InvariantCulture);
                double b = double.Parse(frac.Groups[2].Value, CultureInfo.InvariantCulture);
                inch = a / b;
                return true;
            }

            // Anything else must parse as an invariant-culture number, so "2.5" works but "2,5"
            // does not.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
            {
                inch = num;
                return true;
            }

            return false;
        }

        private bool TryPrompt(string title, string message, string defaultValue, out string value)
        {
            // The prompt is owned by this window. A false return means the dialog was not
            // confirmed, and callers then ignore the returned text.
            var win = new PromptWindow(title, message, defaultValue) { Owner = this };
            bool? result = WinHelper.ShowDialogWithShake(win);
            value = win.ResultText ?? "";
            return result == true;
        }
    }
}
