/*
 * Edits pipe classes and their size and schedule rows. These are stored as comma-separated
 * "class,size,schedule,roughness" text rows inside the drawing item whose Data[1] is "piss01",
 * starting at index 1001, in blocks of 100 rows with one block per class. ClassGrid lists the
 * distinct classes, and selecting one loads its rows into PipeGrid. Grid edits are checked in the
 * committing handlers and written back through SavePipeData or SavePipeDataList. They are then
 * pushed into the "prli" and "prnn" items that use the class, which are recalculated and
 * refreshed. Finally the error check and the Run button state are updated.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using static OBLELIX.Helpers.WinHelper;
using static OBLELIX.Models.AppSettings;
using static OBLELIX.Models.LineCalculation;

namespace OBLELIX
{
    public partial class PipeClassWindow : Window
    {
        /// <summary>
        /// Shared drawing items passed in by the caller. The "piss01" item holds the class table,
        /// and items whose Data[1] starts with "prli" or "prnn" carry class, size, schedule and
        /// roughness fields that this window rewrites in place.
        /// </summary>
        List<DrawingItem> _allItems;

        /// <summary>
        /// Placeholder that ClearPipeClassData writes into the class, size and check fields of pipe
        /// items whose class or size row was deleted.
        /// </summary>
        const string EMPTY_VALUE = "<empty>";

        /// <summary>
        /// Rebuilt from PipeNPSList on every read and ordered by NpsSortKey. This order drives
        /// SortByNominalSize, the size picked by PipeGridAddRow_Click and the list in
        /// FilteredSizes.
        /// </summary>
        public List<string> AvailableSizes => PipeNPSList.Select(j => j.NPS).OrderBy(NpsSortKey).ToList();

        /// <summary>
        /// Class whose rows are currently in PipeGrid. It is set by ClassGrid_SelectionChanged and
        /// cleared on empty selection or class deletion, and GetSelectedPipeClassEntry only returns
        /// it while it is still in PipeClassEntries.
        /// </summary>
        private PipeClassEntry _activePipeClassEntry;

        /// <summary>
        /// ClassGrid rows. LoadPipeClass and the add and clone handlers add at most one entry per
        /// class name.
        /// </summary>
        public ObservableCollection<PipeClassEntry> PipeClassEntries { get; set; } = new();
        /// <summary>
        /// PipeGrid rows, holding only the active class. LoadPipeDataForClass replaces the whole
        /// set, and SavePipeData writes it back to that class's block.
        /// </summary>
        public ObservableCollection<PipeDataEntry> PipeDataEntries { get; set; } = new();

        public PipeClassWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            InitializePipeSettingGrids();
            DataContext = this;
            _allItems = allItems;
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 403);
            LoadPipeClass();
            // LoadPipeClass selects nothing, so once the window is loaded the first class is
            // selected. ClassGrid_SelectionChanged then loads that class's pipe rows.
            this.Loaded += (s, e) => { if (PipeClassEntries.Count > 0) SelectClassCell(PipeClassEntries[0]); };
        }

        /// <summary>
        /// Scans every row from 1001 to the end of the piss01 data, not only block starts. It keeps
        /// the first occurrence of each class name, with roughness taken from the fourth field.
        /// Example: rows "CS,1,40,0.045" and "CS,2,40,0.05" yield a single entry CS with roughness
        /// 0.045. Rows with fewer than four fields are ignored. With no piss01 item the method
        /// returns before clearing, so the collection is left as it was.
        /// </summary>
        private void LoadPipeClass()
        {
            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null) return;

            PipeClassEntries.Clear();
            for (int i = 1001; i < psData.Data.Count; i++)
            {
                string row = psData.Data[i];
                if (string.IsNullOrWhiteSpace(row)) continue;
                var parts = row.Split(',');
                if (parts.Length >= 4)
                {
                    var pipeClass = parts[0].Trim();
                    var roughness = parts[3].Trim();
                    if (!PipeClassEntries.Any(c => c.PipeClass == pipeClass))
                        PipeClassEntries.Add(new PipeClassEntry { PipeClass = pipeClass, Roughness = roughness });
                }
            }
        }

        /// <summary>
        /// The header text changes even if piss01 is missing, in which case the previous rows stay
        /// loaded. Matching is exact and case-sensitive on the trimmed first field, and rows keep
        /// storage order. Rows with fewer than four fields are skipped.
        /// </summary>
        private void LoadPipeDataForClass(PipeClassEntry selected)
        {
            CurrentPipeClassText.Text = "Pipe Data  [" + selected.PipeClass + "]";

            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null) return;

            PipeDataEntries.Clear();
            for (int i = 1001; i < psData.Data.Count; i++)
            {
                string row = psData.Data[i];
                if (string.IsNullOrWhiteSpace(row)) continue;
                var parts = row.Split(',');
                if (parts.Length >= 4 && parts[0].Trim() == selected.PipeClass)
                {
                    PipeDataEntries.Add(new PipeDataEntry
                    {
                        PipeClass = parts[0].Trim(),
                        Size = parts[1].Trim(),
                        Schedule = parts[2].Trim(),
                        Roughness = parts[3].Trim()
                    });
                }
            }

            // The collection has just been rebuilt, so the grid is redrawn explicitly.
            PipeGrid.RefreshAll();
        }

        /// <summary>
        /// Both grids allow disjoint selection, which lets the delete handlers remove several
        /// classes or pipe rows in one action.
        /// </summary>
        void InitializePipeSettingGrids()
        {
            ClassGrid.AllowDisjointSelection = true;
            PipeGrid.AllowDisjointSelection = true;

            ClassGrid.SetData(PipeClassEntries, new ShapeWinGridColumn[]
            {
                new ShapeWinGridColumn
                {
                    Header = "Class Name",
                    PropertyName = "PipeClass",
                    Width = 140,
                    UseEmptyMarker = false,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Right
                },
                new ShapeWinGridColumn
                {
                    Header = "Roughness [mm]",
                    PropertyName = "Roughness",
                    Width = 120,
                    UseEmptyMarker = false,
                    FontWeight = FontWeights.Bold
                }
            });

            // Schedule choices come from AvailableSchedules. PipeDataEntry rebuilds that list
            // whenever its Size changes, so changing a row's size changes the schedules offered in
            // the same row.
            PipeGrid.SetData(PipeDataEntries, new ShapeWinGridColumn[]
            {
                new ShapeWinGridColumn
                {
                    // The size drop-down is built per row from FilteredSizes, which omits sizes
                    // already held by other rows. PipeGrid_CellEditCommitting also rejects values
                    // outside that list, so edited sizes stay unique within the loaded class.
                    Header = "Nominal Size [inch]",
                    PropertyName = "Size",
                    Width = 120,
                    UseEmptyMarker = false,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSourceGetter = row => ((PipeDataEntry)row).FilteredSizes,
                    FontWeight = FontWeights.Bold
                },
                new ShapeWinGridColumn
                {
                    Header = "Schedule No.",
                    PropertyName = "Schedule",
                    Width = 95,
                    UseEmptyMarker = false,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSourceGetter = row => ((PipeDataEntry)row).AvailableSchedules,
                    FontWeight = FontWeights.Bold
                }
            });

            // The committing handlers validate input and may cancel or normalise NewValue.
            // PipeGrid's committed handler then propagates the accepted change, while ClassGrid
            // does all its propagation inside its committing handler.
            ClassGrid.CellEditCommitting += ClassGrid_CellEditCommitting;
            ClassGrid.SelectionChanged += ClassGrid_SelectionChanged;
            PipeGrid.CellEditCommitting += PipeGrid_CellEditCommitting;
            PipeGrid.CellEditCommitted += PipeGrid_CellEditCommitted;
            AlignGridContent(ClassGrid);
            AlignGridContent(PipeGrid);
        }

        /// <summary>
        /// Acts only when the grid's Content is a ScrollViewer; otherwise it returns without
        /// change. It strips the viewer's padding and border and aligns both the viewer's content
        /// and the inner element to the top-left.
        /// </summary>
        private static void AlignGridContent(ShapeWinGrid grid)
        {
            if (grid.Content is not ScrollViewer viewer)
                return;

            viewer.Padding = new Thickness(0);
            viewer.BorderThickness = new Thickness(0);
            viewer.HorizontalContentAlignment = HorizontalAlignment.Left;
            viewer.VerticalContentAlignment = VerticalAlignment.Top;

            if (viewer.Content is FrameworkElement content)
            {
                content.HorizontalAlignment = HorizontalAlignment.Left;
                content.VerticalAlignment = VerticalAlignment.Top;
            }
        }

        /// <summary>
        /// Validates a PipeGrid cell. Rows that are not PipeDataEntry are cancelled. A null value
        /// counts as empty, and a trimmed value equal to the old one passes untouched. Column 0 is
        /// checked against FilteredSizes and any other column against AvailableSchedules. Example:
        /// picking size "2" while another row already holds "2" is cancelled, because FilteredSizes
        /// leaves it out. During a bulk edit the rejection is silent; otherwise a warning is shown.
        /// </summary>
        private void PipeGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Row is not PipeDataEntry) { e.Cancel = true; return; }
            string value = (e.NewValue ?? "").Trim();
            if (value == (string)e.OldValue) return;
            IEnumerable<string> validValues = e.ColumnIndex == 0
                ? ((PipeDataEntry)e.Row).FilteredSizes
                : ((PipeDataEntry)e.Row).AvailableSchedules;
            // On success NewValue is replaced with the trimmed text, so stray spaces never reach
            // storage.
            if (!validValues.Contains(value))
            {
                e.Cancel = true;
                if (!e.IsBulkEdit)
                    MessageBox.Show("Please select a value from the list.", "Pipe Setting", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
                e.NewValue = value;
        }

        /// <summary>
        /// Runs only for accepted values. It passes the old and new text to
        /// ApplyPipeChangeToPrliPrnnAndRefresh, which saves the class block and updates the pipe
        /// items that use the edited row.
        /// </summary>
        private void PipeGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Row is PipeDataEntry pipe && e.OldValue != e.NewValue)
            {
                ApplyPipeChangeToPrliPrnnAndRefresh(pipe, e.ColumnIndex, (string)e.OldValue, (string)e.NewValue);
            }
        }

        /// <summary>
        /// Both grids are disposed before the base close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ClassGrid.Dispose();
            PipeGrid.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Returns null when no class is active or the active entry has since been removed from
        /// PipeClassEntries. Every caller checks for null before using the result.
        /// </summary>
        private PipeClassEntry GetSelectedPipeClassEntry()
        {
            if (_activePipeClassEntry != null && PipeClassEntries.Contains(_activePipeClassEntry))
                return _activePipeClassEntry;
            return null;
        }

        /// <summary>
        /// Selects column 0 of the entry's row. Callers use this to make a new, cloned or first
        /// class current in ClassGrid.
        /// </summary>
        private void SelectClassCell(PipeClassEntry entry)
        {
            ClassGrid.SelectCell(PipeClassEntries.IndexOf(entry), 0);
        }

        /// <summary>
        /// Handles ClassGrid edits. Column 0 renames a class in the pipe items, the piss01 block
        /// and the loaded rows. Column 1 changes roughness in the same places and recalculates the
        /// pipe items. An unchanged value returns before anything is touched. Otherwise, after
        /// either branch, and also when the row is not a PipeClassEntry, the document is marked
        /// dirty and errors and the Run button state are refreshed.
        /// </summary>
        private void ClassGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.NewValue == e.OldValue) return;
            e.NewValue = e.NewValue.Trim();

            var lineCalc = new LineCalculation();
            object row = e.Row;
            PipeClassEntry currentEntry = row as PipeClassEntry;

            if (currentEntry != null)
            {
                if (e.ColumnIndex == 0)
                {
                    string newText = e.NewValue.Trim();
                    string oldText = currentEntry.PipeClass;
                    // The duplicate check ignores case and skips the row being edited. So "cs" is
                    // rejected while another class is "CS", but changing only the case of the
                    // edited class itself is allowed.
                    bool duplicate = PipeClassEntries
                        .Where(entry => entry != currentEntry)
                        .Any(entry => string.Equals(entry.PipeClass, newText, StringComparison.OrdinalIgnoreCase));

                    if (string.IsNullOrWhiteSpace(newText) || duplicate)
                    {
                        MessageBox.Show(
                            string.IsNullOrWhiteSpace(newText) ? "Class name cannot be empty." : $"Pipe Class already exists: '{newText}'.",
                            "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        e.Cancel = true;
                        return;
                    }
                    // Renames Data[10] of each "prli" item whose trimmed value equals the old
                    // name. Items with 10 or fewer fields are skipped so that index 10 is in
                    // range. Each renamed item is refreshed in the active workbook view, if one
                    // exists.
                    int prliCount = 0;
                    foreach (var childItem in _allItems)
                    {
                        if (childItem.Data.Count <= 10) continue;
                        if (childItem.Data[1]?.StartsWith("prli") != true) continue;
                        if (childItem.Data[10]?.Trim() == oldText)
                        {
                            childItem.Data[10] = newText;
                            prliCount++;
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(childItem.Data[2]);
                        }
                    }
                    // The summary message appears only when at least one item was renamed.
                    if (prliCount > 0)
                        MessageBox.Show($"Class name \"{oldText}\" has been updated to \"{newText}\" for all {prliCount} Pipe (Newtonian) items.", "Class Name Updated", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Same rename for "prnn" items, with its own count and message.
                    int prnnCount = 0;
                    foreach (var childItem in _allItems)
                    {
                        if (childItem.Data.Count <= 10) continue;
                        if (childItem.Data[1]?.StartsWith("prnn") != true) continue;
                        if (childItem.Data[10]?.Trim() == oldText)
                        {
                            childItem.Data[10] = newText;
                            prnnCount++;
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(childItem.Data[2]);
                        }
                    }
                    if (prnnCount > 0)
                        MessageBox.Show($"Class name \"{oldText}\" has been updated to \"{newText}\" for all {prnnCount} Pipe (Non-newtonian) items.", "Class Name Updated", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Rewrites only the first block whose first row names the old class. In that
                    // block each row with the old name gets the new name plus the entry's current
                    // roughness, and a three-field row gains a fourth field. Example: "CS,1/2,40"
                    // renamed to "CS2" with roughness 0.045 becomes "CS2,1/2,40,0.045". Block
                    // starts run from 1001 to 4901.
                    var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
                    if (psData != null)
                    {
                        for (int i = 1001; i < 5000; i += 100)
                        {
                            string block = psData.Data[i];
                            if (string.IsNullOrWhiteSpace(block)) continue;

                            string[] parts = block.Split(',');
                            if (parts.Length >= 1 && parts[0].Trim() == oldText)
                            {
                                for (int j = 0; j < 100; j++)
                                {
                                    int idx = i + j;
                                    if (idx >= psData.Data.Count) break;

                                    string cell = psData.Data[idx];
                                    if (string.IsNullOrWhiteSpace(cell)) continue;

                                    string[] cells = cell.Split(',');
                                    if (cells.Length >= 1 && cells[0].Trim() == oldText)
                                    {
                                        cells[0] = newText;
                                        if (cells.Length >= 4)
                                            cells[3] = currentEntry.Roughness;
                                        else if (cells.Length == 3)
                                            cells = new[] { cells[0], cells[1], cells[2], currentEntry.Roughness };

                                        psData.Data[idx] = string.Join(",", cells);
                                    }
                                }
                                // Stops after the first matching block, so no other block is
                                // rewritten.
                                break;
                            }
                        }
                    }

                    // Loaded rows are renamed too, because SavePipeData selects rows from
                    // PipeDataEntries by class name and would otherwise find none under the new
                    // name.
                    foreach (var pipeEntry in PipeDataEntries)
                    {
                        if (pipeEntry.PipeClass == oldText)
                            pipeEntry.PipeClass = newText;
                    }

                    // The header is refreshed only when the renamed class is the one shown in
                    // PipeGrid.
                    currentEntry.PipeClass = newText;
                    if (ReferenceEquals(_activePipeClassEntry, currentEntry))
                        CurrentPipeClassText.Text = "Pipe Data  [" + newText + "]";
                }
                else if (e.ColumnIndex == 1)
                {
                    string newText = e.NewValue.Trim();
                    // Any text that double.TryParse accepts passes the check, but the trimmed text
                    // as typed is what gets stored, not the parsed number.
                    if (!double.TryParse(newText, out double roughness)) { MessageBox.Show("Roughness must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning); e.Cancel = true; return; }
                    // Updates the first block whose first row names the class, in the same way as
                    // the rename branch. The entry and the loaded rows receive the new roughness
                    // only when piss01 exists, while the pipe-item loops below run either way.
                    var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
                    if (psData != null)
                    {
                        for (int i = 1001; i < 5000; i += 100)
                        {
                            string block = psData.Data[i];
                            if (string.IsNullOrWhiteSpace(block)) continue;

                            string[] parts = block.Split(',');
                            if (parts.Length >= 1 && parts[0].Trim() == currentEntry.PipeClass)
                            {
                                for (int j = 0; j < 100; j++)
                                {
                                    int idx = i + j;
                                    if (idx >= psData.Data.Count) break;

                                    string cell = psData.Data[idx];
                                    if (string.IsNullOrWhiteSpace(cell)) continue;

                                    string[] cells = cell.Split(',');
                                    if (cells.Length >= 1 && cells[0].Trim() == currentEntry.PipeClass)
                                    {
                                        if (cells.Length >= 4)
                                            cells[3] = newText;
                                        else if (cells.Length == 3)
                                            cells = new[] { cells[0], cells[1], cells[2], newText };

                                        psData.Data[idx] = string.Join(",", cells);
                                    }
                                }
                                break;
                            }
                        }

                        currentEntry.Roughness = newText;
                        foreach (var pipeEntry in PipeDataEntries)
                        {
                            if (pipeEntry.PipeClass == currentEntry.PipeClass)
                                pipeEntry.Roughness = newText;
                        }
                    }

                    // Pipe items need more than CAL_RESULT_COUNT fields. Each "prli" item whose
                    // trimmed class matches exactly gets the new roughness. prliApplyUnitChange
                    // then runs on it before the workbook view refresh.
                    foreach (var item in _allItems)
                    {
                        if (item.Data.Count <= CAL_RESULT_COUNT) continue;

                        if (item.Data[1]?.StartsWith("prli") != true) continue;
                        if (item.Data[(int)prli.PipeClass]?.Trim() != currentEntry.PipeClass) continue;
                        item.Data[(int)prli.PipeRoughness] = newText;
                        lineCalc.prliApplyUnitChange(item);
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
                    }
                    // Same roughness update for "prnn" items, with prnnApplyUnitChange as the
                    // recalculation step.
                    foreach (var item in _allItems)
                    {
                        if (item.Data.Count <= CAL_RESULT_COUNT) continue;

                        if (item.Data[1]?.StartsWith("prnn") != true) continue;
                        if (item.Data[(int)prli.PipeClass]?.Trim() != currentEntry.PipeClass) continue;
                        item.Data[(int)prli.PipeRoughness] = newText;
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
                        lineCalc.prnnApplyUnitChange(item);
                    }
                }
            }
            // Marking dirty, the error check and the Run button update all run here, after the
            // edit's effects on storage and items.
            WinHelper.MarkDirty("PipeClassGrid Changed");
            lineCalc.CheckAllErrorsAndRefreshOpenWindows(_allItems);
            LineCalculation.UpdateRunButtonEnabledStatus(_allItems);
        }

        /// <summary>
        /// Adds a class named "New ClassN", using the lowest free N from 1, with roughness 0.04572
        /// and a single row of size 1/8 and schedule STD. Pending edits in both grids are committed
        /// first, so open cells are applied before storage changes.
        /// </summary>
        void ClassGridAddRow_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();

            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null)
            {
                MessageBox.Show("Not found piss01 data", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            bool hasStorage = false;
            // A block counts as free only if all 100 of its rows are blank. This check tries block
            // starts 1001 to 4801, and SavePipeDataList then searches again and writes into the
            // first free block it finds.
            for (int i = 1001; i < 5000 - 100; i += 100)
            {
                bool allEmpty = true;
                for (int j = 0; j < 100; j++)
                {
                    if (!string.IsNullOrWhiteSpace(psData.Data[i + j])) { allEmpty = false; break; }
                }
                if (allEmpty) { hasStorage = true; break; }
            }
            if (!hasStorage)
            {
                MessageBox.Show("Not enough storage space to add a new Pipe Class.", "Storage Space", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string baseNewName = "New Class";
            string newClassName = null;
            int index = 1;

            // Example: with "New Class1" and "New Class2" present, the loop returns "New Class3".
            // The comparison is case-sensitive.
            while (true)
            {
                newClassName = $"{baseNewName}{index}";
                if (!PipeClassEntries.Any(entry => entry.PipeClass == newClassName))
                    break;
                index++;
            }

            var classEntry = new PipeClassEntry
            {
                PipeClass = newClassName,
                Roughness = "0.04572"
            };
            var dataEntry = new PipeDataEntry
            {
                PipeClass = newClassName,
                Size = "1/8",
                Schedule = "STD",
                Roughness = "0.04572"
            };

            // 畫面上新增
            PipeClassEntries.Add(classEntry);
            // The block is written before SelectClassCell, so the rows that LoadPipeDataForClass
            // reads for the new class already exist.
            SavePipeDataList(newClassName, new List<PipeDataEntry> { dataEntry });
            SelectClassCell(classEntry);
            WinHelper.MarkDirty("PipeClassGrid new Added");
        }

        /// <summary>
        /// Clones the active class under a name from GetNextCopyClassName, copying each stored row
        /// with only the class name replaced. It stops with a message when no class is active,
        /// piss01 is missing, no block is free, or the source has no rows.
        /// </summary>
        void ClassGridCloneRow_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();
            var srcEntry = GetSelectedPipeClassEntry();

            if (srcEntry == null)
            {
                MessageBox.Show("Please select a Pipe Class to copy first.", "Select Pipe Class", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null)
            {
                MessageBox.Show("Unable to find the piss01 data.", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool hasStorage = false;
            for (int i = 1001; i < 5000 - 100; i += 100)
            {
                bool allEmpty = true;
                for (int j = 0; j < 100; j++)
                {
                    if (!string.IsNullOrWhiteSpace(psData.Data[i + j])) { allEmpty = false; break; }
                }
                if (allEmpty) { hasStorage = true; break; }
            }
            if (!hasStorage)
            {
                MessageBox.Show("Not enough storage space to copy the Pipe Class.", "Storage Space", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string sourceClassName = srcEntry.PipeClass.Trim();
            string newClassName = GetNextCopyClassName(sourceClassName);

            var sourcePipeList = new List<PipeDataEntry>();

            // Source rows are gathered from every row after 1000, not from a single block. Each
            // row needs only three fields; a missing roughness falls back to the class entry's
            // value.
            for (int i = 1001; i < psData.Data.Count; i++)
            {
                string row = psData.Data[i];
                if (string.IsNullOrWhiteSpace(row)) continue;

                var parts = row.Split(',');
                if (parts.Length >= 3 && parts[0].Trim() == srcEntry.PipeClass)
                {
                    sourcePipeList.Add(new PipeDataEntry
                    {
                        PipeClass = srcEntry.PipeClass,
                        Size = parts[1].Trim(),
                        Schedule = parts[2].Trim(),
                        Roughness = parts.Length >= 4 ? parts[3].Trim() : srcEntry.Roughness
                    });
                }
            }

            if (sourcePipeList.Count == 0)
            {
                MessageBox.Show($"There is no Pipe Data to copy for '{srcEntry.PipeClass}'.", "Pipe Data Copy", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // New row objects are built, so the source list and its class name stay untouched.
            var copiedList = sourcePipeList.Select(r => new PipeDataEntry
            {
                PipeClass = newClassName,
                Size = r.Size,
                Schedule = r.Schedule,
                Roughness = r.Roughness
            }).ToList();

            // Rows are saved before the entry is added and selected, so the reload triggered by
            // the selection sees them.
            SavePipeDataList(newClassName, copiedList);

            var newClassEntry = new PipeClassEntry
            {
                PipeClass = newClassName,
                Roughness = srcEntry.Roughness
            };
            PipeClassEntries.Add(newClassEntry);
            SelectClassCell(newClassEntry);
            WinHelper.MarkDirty("PipeClassGrid copied Added");
        }

        /// <summary>
        /// Writes a class's rows into storage. The target is the first block whose first row names
        /// the class, or else the first all-blank block. The block's 100 rows are blanked, the list
        /// is sorted with SortByNominalSize, and up to 100 rows are written. Because the free-block
        /// search reads up to index 5000, piss01 data must extend that far. An empty name, a
        /// missing piss01 item or an empty list each shows a message and writes nothing.
        /// </summary>
        void SavePipeDataList(string pipeClassName, List<PipeDataEntry> pipeList)
        {
            // 檢查輸入與狀態
            if (string.IsNullOrWhiteSpace(pipeClassName))
            {
                MessageBox.Show("No Pipe Class name to save.", "Pipe Class Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null)
            {
                MessageBox.Show("Not enough storage space.", "Storage Space", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (pipeList == null || pipeList.Count == 0)
            {
                MessageBox.Show("There is no new available Size.", "Pipe Size", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 找該 Pipe Class 的起始索引
            int targetIndex = -1;
            // The class match is exact and case-sensitive on the trimmed first field of each
            // block's first row.
            for (int i = 1001; i < 5000; i += 100)
            {
                string block = psData.Data[i];
                if (string.IsNullOrWhiteSpace(block)) continue;

                string[] parts = block.Split(',');
                if (parts.Length >= 1 && parts[0].Trim() == pipeClassName)
                {
                    targetIndex = i;
                    break;
                }
            }

            // 找空行
            if (targetIndex == -1)
            {
                // Reached only when the class has no block yet, as for a new or cloned class.
                for (int i = 1001; i < 5000; i += 100)
                {
                    bool allEmpty = true;
                    for (int j = 0; j < 100; j++)
                    {
                        if (!string.IsNullOrWhiteSpace(psData.Data[i + j]))
                        {
                            allEmpty = false;
                            break;
                        }
                    }
                    if (allEmpty)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            // When neither an existing nor a free block is found, nothing is cleared or written.
            if (targetIndex == -1)
            {
                MessageBox.Show("Not enough storage space.", "Storage Space", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 清空該區塊
            for (int i = targetIndex; i < targetIndex + 100; i++)
                psData.Data[i] = "";

            // 依照 NPS 排序後再寫回
            pipeList = SortByNominalSize(pipeList);

            // Rows past the hundredth are not written, because one block holds 100 rows.
            for (int i = 0; i < pipeList.Count && i < 100; i++)
            {
                psData.Data[targetIndex + i] = $"{pipeList[i].PipeClass},{pipeList[i].Size},{pipeList[i].Schedule},{pipeList[i].Roughness}";
            }

            WinHelper.MarkDirty("PipeDataGrid Changed");
        }

        /// <summary>
        /// Builds the clone name. A trailing "-number" is incremented and any other name gets "-1",
        /// and the number keeps rising while the result clashes, ignoring case, with an existing
        /// class. Examples: "PVC-3" gives "PVC-4"; "CS" gives "CS-1". An empty or null source
        /// returns "New-1" without any clash check. A digit run too large for int makes int.Parse
        /// throw.
        /// </summary>
        string GetNextCopyClassName(string srcName)
        {
            srcName = (srcName ?? "").Trim();
            if (srcName.Length == 0) return "New-1";

            string baseName;
            int nextIndex;

            // 尾碼 -數字 (如 New-3 或 New-10)
            var matchDash = Regex.Match(srcName, @"^(.*?)-(\d+)$");
            // The lazy group ends at the last dash before the trailing digits, so "A-B-2" yields
            // base "A-B" and next index 3.
            if (matchDash.Success)
            {
                baseName = matchDash.Groups[1].Value.Trim(); // 取得 New
                nextIndex = int.Parse(matchDash.Groups[2].Value) + 1; // 數字 + 1
            }
            else
            {
                // 完全沒尾碼 (如 New)，從 -1 開始算
                baseName = srcName;
                nextIndex = 1;
            }
            // Example: source "PVC-3" with "PVC-4" and "pvc-5" already present tries 4, then 5,
            // and returns "PVC-6".
            while (PipeClassEntries.Any(c =>
                string.Equals(c.PipeClass, $"{baseName}-{nextIndex}", StringComparison.OrdinalIgnoreCase)))
            {
                nextIndex++;
            }
            return $"{baseName}-{nextIndex}";
        }

        /// <summary>
        /// Saves the loaded rows of one class. It takes rows from PipeDataEntries whose class name
        /// matches exactly, sorts them, and warns without writing when there are none. It then
        /// blanks and rewrites the class's existing block, or the first all-blank block.
        /// </summary>
        void SavePipeData(string pipeClassName)
        {
            // 檢查輸入與狀態
            if (string.IsNullOrWhiteSpace(pipeClassName))
            {
                MessageBox.Show("No Pipe Class name to save.", "Pipe Class Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null)
            {
                MessageBox.Show("Unable to find the piss01 data.", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 蒐集該 Pipe Class 的 Pipe Data
            var pipeList = PipeDataEntries.Where(p => p.PipeClass == pipeClassName).ToList();

            pipeList = SortByNominalSize(pipeList);

            if (!pipeList.Any())
            {
                MessageBox.Show($"There is no Pipe Data for '{pipeClassName}'.", "Pipe Data Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 找該 Pipe Class 的起始索引
            int targetIndex = -1;
            // The block search is the same as in SavePipeDataList: the first block whose trimmed
            // first field equals the class name.
            for (int i = 1001; i < 5000; i += 100)
            {
                string block = psData.Data[i];
                if (string.IsNullOrWhiteSpace(block)) continue;

                string[] parts = block.Split(',');
                if (parts.Length >= 1 && parts[0].Trim() == pipeClassName)
                {
                    targetIndex = i;
                    break;
                }
            }

            // 找空行
            if (targetIndex == -1)
            {
                for (int i = 1001; i < 5000; i += 100)
                {
                    bool allEmpty = true;
                    for (int j = 0; j < 100; j++)
                    {
                        if (!string.IsNullOrWhiteSpace(psData.Data[i + j]))
                        {
                            allEmpty = false;
                            break;
                        }
                    }
                    if (allEmpty)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            // 清空該區塊
            for (int i = targetIndex; i < targetIndex + 100; i++)
                psData.Data[i] = "";

            // At most 100 rows are written; any further rows are dropped.
            for (int i = 0; i < pipeList.Count && i < 100; i++)
            {
                psData.Data[targetIndex + i] = $"{pipeList[i].PipeClass},{pipeList[i].Size},{pipeList[i].Schedule},{pipeList[i].Roughness}";
            }
            WinHelper.MarkDirty("PipeDataGrid Changed");
        }

        /// <summary>
        /// Orders rows by the position of their trimmed size in AvailableSizes, ignoring case, then
        /// by schedule ignoring case. Sizes not in the list go last. Example: with AvailableSizes
        /// "1/8", "1/4", "1/2", rows sized "1/2", "XX", "1/8" come out as "1/8", "1/2", "XX".
        /// AvailableSizes must be distinct after trimming, ignoring case, or ToDictionary throws.
        /// </summary>
        List<PipeDataEntry> SortByNominalSize(IEnumerable<PipeDataEntry> list)
        {
            var orderMap = AvailableSizes
                .Select((nps, idx) => new { nps = (nps ?? "").Trim(), idx })
                .ToDictionary(x => x.nps, x => x.idx, StringComparer.OrdinalIgnoreCase);

            return list
                .OrderBy(p => { string s = (p?.Size ?? "").Trim(); return orderMap.TryGetValue(s, out var i) ? i : int.MaxValue; })
                .ThenBy(p => (p?.Schedule ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds a row to the active class using the first size, in AvailableSizes order, that no
        /// loaded row uses. Sizes 1/8 and 1/4 get schedule "STD" and any other size gets "150". The
        /// size check runs before the class check, so with no active class the method returns
        /// silently. The new row is selected and the whole class block is re-saved.
        /// </summary>
        void PipeGridAddRow_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();

            var usedSizes = PipeDataEntries.Select(p => p.Size).ToHashSet();
            string newSize = AvailableSizes.FirstOrDefault(s => !usedSizes.Contains(s));
            if (string.IsNullOrEmpty(newSize))
            {
                MessageBox.Show("There is no new available Size.", "Pipe Data Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var currentPipeClass = GetSelectedPipeClassEntry();
            if (currentPipeClass == null)
                return;

            var newEntry = new PipeDataEntry
            {
                PipeClass = currentPipeClass.PipeClass,
                Roughness = currentPipeClass.Roughness,
                Size = newSize,
                Schedule = newSize == "1/8" || newSize == "1/4" ? "STD" : "150"
            };
            PipeDataEntries.Add(newEntry);
            PipeGrid.SelectCell(PipeDataEntries.IndexOf(newEntry), 0);
            SavePipeData(currentPipeClass.PipeClass);
        }

        /// <summary>
        /// Saves the class block, then updates every "prli" and "prnn" item of the class that used
        /// the size before the edit. Each such item gets the row's current size and schedule and an
        /// inside diameter from LookupInsideDiameter, and is then recalculated and refreshed.
        /// Example: size "2" changed to "3" with schedule "40" moves all items sized "2" to size
        /// "3", schedule "40" and the diameter for ("3", "40").
        /// </summary>
        private void ApplyPipeChangeToPrliPrnnAndRefresh(PipeDataEntry entry, int colIndex, string oldValue, string newValue)
        {
            PipeGrid.CommitPendingEdit();
            var lineCalc = new LineCalculation();
            var currentPipeClass = GetSelectedPipeClassEntry();

            if (currentPipeClass != null)
                SavePipeData(currentPipeClass.PipeClass);

            // For a schedule edit oldValue is a schedule, so the size to match is the row's own
            // unchanged size.
            string oldSize = (colIndex == 0) ? oldValue : entry.Size;
            string newSize = entry.Size;
            string newSchedule = entry.Schedule;

            // Items must have more than CAL_RESULT_COUNT fields. Class and size are compared
            // exactly on trimmed values.
            var prliItems = _allItems
                .Where(x => x.Data.Count > CAL_RESULT_COUNT
                            && x.Data[1]?.StartsWith("prli") == true
                            && x.Data[(int)prli.PipeClass]?.Trim() == entry.PipeClass
                            && x.Data[(int)prli.PipeNominalSize]?.Trim() == oldSize)
                .ToList();
            foreach (var item in prliItems)
            {
                item.Data[(int)prli.PipeNominalSize] = newSize;
                item.Data[(int)prli.PipeSchedule] = newSchedule;
                item.Data[(int)prli.PipeInsideDiameter] = LookupInsideDiameter(newSize, newSchedule);
                lineCalc.prliApplyUnitChange(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            var prnnItems = _allItems
                .Where(x => x.Data.Count > CAL_RESULT_COUNT &&
                             x.Data[1]?.StartsWith("prnn") == true
                            && x.Data[(int)prnn.PipeClass]?.Trim() == entry.PipeClass
                            && x.Data[(int)prnn.PipeNominalSize]?.Trim() == oldSize)
                .ToList();
            foreach (var item in prnnItems)
            {
                item.Data[(int)prnn.PipeNominalSize] = newSize;
                item.Data[(int)prnn.PipeSchedule] = newSchedule;
                item.Data[(int)prli.PipeInsideDiameter] = LookupInsideDiameter(newSize, newSchedule);
                lineCalc.prnnApplyUnitChange(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            // Errors and the Run button state are refreshed once, after all items are updated.
            lineCalc.CheckAllErrorsAndRefreshOpenWindows(_allItems);
            LineCalculation.UpdateRunButtonEnabledStatus(_allItems);
        }

        /// <summary>
        /// Clears an item's pipe fields. After EnsureDataIndex(item, CAL_RESULT_COUNT - 1), class,
        /// nominal size and both check fields are set to "&lt;empty&gt;", and schedule, both inside
        /// diameters, the inside diameter and roughness are blanked. A null item or null Data is
        /// ignored.
        /// </summary>
        static void ClearPipeClassData(DrawingItem item)
        {
            if (item?.Data == null) return;

            EnsureDataIndex(item, CAL_RESULT_COUNT - 1);
            item.Data[(int)prli.PipeClass] = EMPTY_VALUE;
            item.Data[(int)prli.PipeNominalSize] = EMPTY_VALUE;
            item.Data[(int)prli.PipeSchedule] = "";
            item.Data[(int)prli.PipeInsideDiameter1] = "";
            item.Data[(int)prli.PipeInsideDiameter2] = "";
            item.Data[(int)prli.MaterialCheck] = EMPTY_VALUE;
            item.Data[(int)prli.AuthenticCheck] = EMPTY_VALUE;
            item.Data[(int)prli.PipeInsideDiameter] = "";
            item.Data[(int)prli.PipeRoughness] = "";
        }

        /// <summary>
        /// Deletes the selected classes after confirmation, keeping at least one. Every block whose
        /// first row names a deleted class is blanked. Pipe items using those classes are cleared
        /// and refreshed, the entries are removed and PipeGrid is emptied. Errors and the Run
        /// button are then updated, and the first remaining class is selected.
        /// </summary>
        void ClassGridDelRow_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();
            var selectedRows = GetSelectedPipeClassEntries();

            if (selectedRows.Count == 0)
                return;

            if (PipeClassEntries.Count - selectedRows.Count < 1)
            {
                MessageBox.Show("At least one Pipe Class must remain.", "Deletion Restricted", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string message = selectedRows.Count == 1
                ? $"Delete Pipe Class '{selectedRows[0].PipeClass}'?\n" +
                  $"All pipe data entered for '{selectedRows[0].PipeClass}' will also be deleted."
                : $"Delete {selectedRows.Count} selected Pipe Classes?\n" +
                  "All pipe data entered for these Pipe Classes will also be deleted.";

            if (MessageBox.Show(message, "Confirm Class Deletion",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var psData = _allItems.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "piss01");
            if (psData == null)
            {
                MessageBox.Show("Unable to find the piss01 data.", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The name set ignores case, so block and item matches below ignore case too.
            var deletedClassNames = selectedRows
                .Select(r => r.PipeClass)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Unlike rename and roughness edits, every matching block is blanked, not just the
            // first.
            for (int i = 1001; i < 5000; i += 100)
            {
                string block = psData.Data[i];
                if (string.IsNullOrWhiteSpace(block)) continue;

                var parts = block.Split(',');
                if (parts.Length == 0) continue;

                if (deletedClassNames.Contains(parts[0].Trim()))
                {
                    for (int j = 0; j < 100; j++)
                    {
                        int idx = i + j;
                        if (idx >= psData.Data.Count) break;
                        psData.Data[idx] = "";
                    }
                }
            }

            // Items need more than 10 fields. The class field is compared untrimmed against the
            // case-insensitive name set.
            var affected = _allItems
                .Where(x => x.Data.Count > 10 && x.Data[1].StartsWith("prli"))
                .Where(x => deletedClassNames.Contains(x.Data[(int)prli.PipeClass]));
            foreach (var item in affected)
            {
                ClearPipeClassData(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            affected = _allItems
                .Where(x => x.Data.Count > 10 && x.Data[1].StartsWith("prnn"))
                .Where(x => deletedClassNames.Contains(x.Data[(int)prnn.PipeClass]));
            foreach (var item in affected)
            {
                ClearPipeClassData(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            foreach (var entry in selectedRows)
                PipeClassEntries.Remove(entry);

            // Clearing the active class before reselecting makes ClassGrid_SelectionChanged load
            // the first class's rows instead of returning early.
            PipeDataEntries.Clear();
            _activePipeClassEntry = null;
            ClassGrid.RefreshAll();
            PipeGrid.RefreshAll();
            WinHelper.MarkDirty("PipeClassGrid Deleted");

            var calc = new LineCalculation();
            calc.CheckAllErrorsAndRefreshOpenWindows(_allItems);
            LineCalculation.UpdateRunButtonEnabledStatus(_allItems);

            if (PipeClassEntries.Count > 0)
                SelectClassCell(PipeClassEntries[0]);
        }

        /// <summary>
        /// Any pending PipeGrid edit is committed first, so it is saved under the class that was
        /// active. With nothing selected the grid and header are reset. If the active class is
        /// still among the selected rows, as when a row is added to a disjoint selection, nothing
        /// reloads. Otherwise the current row becomes active, falling back to the first selected
        /// row.
        /// </summary>
        private void ClassGrid_SelectionChanged(object sender, EventArgs e)
        {
            PipeGrid.CommitPendingEdit();
            var selectedRows = GetSelectedPipeClassEntries();
            if (selectedRows.Count == 0)
            {
                _activePipeClassEntry = null;
                PipeDataEntries.Clear();
                CurrentPipeClassText.Text = "Pipe Data";
                return;
            }

            if (_activePipeClassEntry != null && selectedRows.Contains(_activePipeClassEntry))
                return;

            int idx = ClassGrid.CurrentRowIndex;
            _activePipeClassEntry = idx >= 0 && idx < PipeClassEntries.Count
                ? PipeClassEntries[idx]
                : selectedRows[0];

            LoadPipeDataForClass(_activePipeClassEntry);
        }

        /// <summary>
        /// Deletes the selected pipe rows after confirmation, keeping at least one. Pipe items
        /// whose class and size match a deleted row, ignoring case, are cleared and refreshed, and
        /// errors are rechecked. The rows are then removed and the class block is rewritten from
        /// what remains.
        /// </summary>
        void PipeGridDelRow_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();
            var selectedRows = PipeGrid.GetSelectedRowIndices()
                .Where(i => i < PipeDataEntries.Count)
                .Select(i => PipeDataEntries[i])
                .ToList();
            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Please select one or more rows to delete.", "Select Row", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (PipeDataEntries.Count - selectedRows.Count < 1)
            {
                MessageBox.Show("At least one pipe data row must remain.", "Deletion Restricted", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string message;
            if (selectedRows.Count == 1)
            {
                var selectedRow = selectedRows[0];
                message = $"Delete the pipe data for Class '{selectedRow.PipeClass}' and Size '{selectedRow.Size}'?\n" +
                          "This information will be removed from all pipe shapes that use it.";
            }
            else
            {
                message = $"Delete {selectedRows.Count} selected pipe data rows?\n" +
                          "This information will be removed from all pipe shapes that use them.";
            }

            if (MessageBox.Show(message, "Confirm Pipe Data Deletion",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Items need more than 11 fields. Class and size are compared untrimmed, ignoring
            // case.
            var affected1 = _allItems
                .Where(x => x.Data.Count > 11 && x.Data[1].StartsWith("prli"))
                .Where(x => selectedRows.Any(r =>
                    string.Equals(r.PipeClass, x.Data[(int)prli.PipeClass], StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Size, x.Data[(int)prli.PipeNominalSize], StringComparison.OrdinalIgnoreCase)));
            foreach (var item in affected1)
            {
                ClearPipeClassData(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            var affected2 = _allItems
                .Where(x => x.Data.Count > 11 && x.Data[1].StartsWith("prnn"))
                .Where(x => selectedRows.Any(r =>
                    string.Equals(r.PipeClass, x.Data[(int)prnn.PipeClass], StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Size, x.Data[(int)prnn.PipeNominalSize], StringComparison.OrdinalIgnoreCase)));
            foreach (var item in affected2)
            {
                ClearPipeClassData(item);
                PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[2]);
            }

            var calc = new LineCalculation();
            calc.CheckAllErrorsAndRefreshOpenWindows(_allItems);
            LineCalculation.UpdateRunButtonEnabledStatus(_allItems);

            // Rows are removed before SavePipeData, which rebuilds the block from the rows left in
            // PipeDataEntries.
            foreach (var row in selectedRows)
                PipeDataEntries.Remove(row);

            PipeGrid.RefreshAll();
            // The first remaining row is selected, so PipeGrid keeps a current cell after
            // deletion.
            if (PipeDataEntries.Count > 0)
            {
                var firstEntry = PipeDataEntries[0];
                PipeGrid.SelectCell(PipeDataEntries.IndexOf(firstEntry), 0);
            }

            var currentPipeClass = GetSelectedPipeClassEntry();
            if (currentPipeClass != null)
                SavePipeData(currentPipeClass.PipeClass);
        }

        private void PipeSettingWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moves keyboard focus to MainTabControl whenever this mouse handler fires.
            Keyboard.Focus(MainTabControl);
        }

        List<PipeClassEntry> GetSelectedPipeClassEntries()
        {
            // Selected indices at or beyond the row count are dropped; the result follows the
            // order given by GetSelectedRowIndices.
            return ClassGrid.GetSelectedRowIndices()
                .Where(i => i < PipeClassEntries.Count)
                .Select(i => PipeClassEntries[i])
                .ToList();
        }

        void ViewPipeDataTable_Click(object sender, RoutedEventArgs e)
        {
            ClassGrid.CommitPendingEdit();
            PipeGrid.CommitPendingEdit();
            // Opens ScheduleWindow modally with PipeNPSList. When it closes, each loaded row
            // rebuilds its schedule list from PipeNPSList and the grid is redrawn, so schedule
            // changes made in the dialog appear.
            WinHelper.ShowDialogWithShake(new ScheduleWindow(PipeNPSList, _allItems) { Owner = this });
            foreach (var entry in PipeDataEntries)
                entry.RefreshAvailableSchedules();
            PipeGrid.RefreshAll();
        }

        /// <summary>
        /// Plain ClassGrid row with no change notification.
        /// </summary>
        public class PipeClassEntry
        {
            public string PipeClass { get; set; }
            public string Roughness { get; set; }
        }

        /// <summary>
        /// PipeGrid row. Size, Schedule, Roughness and AvailableSchedules raise PropertyChanged;
        /// PipeClass does not.
        /// </summary>
        public class PipeDataEntry : INotifyPropertyChanged
        {
            public string PipeClass { get; set; }

            /// <summary>
            /// Starts empty until Size is set or RefreshAvailableSchedules runs.
            /// </summary>
            private ObservableCollection<string> _availableSchedules = new();

            private string _size;
            private string _schedule;
            private string _roughness;

            public string Roughness
            {
                get => _roughness;
                set
                {
                    if (_roughness != value)
                    {
                        _roughness = value;
                        OnPropertyChanged(nameof(Roughness));
                    }
                }
            }
            /// <summary>
            /// A new size rebuilds AvailableSchedules from the InsideDiameter keys of the
            /// PipeNPSList entry whose NPS equals it exactly. An unknown size gives an empty list.
            /// Schedule is not reset, so it may hold a value missing from the new list.
            /// </summary>
            public string Size
            {
                get => _size;
                set
                {
                    if (_size != value)
                    {
                        _size = value;
                        OnPropertyChanged(nameof(Size));

                        // 當 Size 改變時，重新設定 Schedule 候選
                        var insideLoopPipeNPSList = AppSettings.PipeNPSList.FirstOrDefault(j => j.NPS == _size);
                        var schedules = insideLoopPipeNPSList?.InsideDiameter.Keys.ToList();
                        AvailableSchedules = new ObservableCollection<string>(schedules ?? new List<string>());
                    }
                }
            }
            public string Schedule
            {
                get => _schedule;
                set
                {
                    if (_schedule != value)
                    {
                        _schedule = value;
                        OnPropertyChanged(nameof(Schedule));
                    }
                }
            }

            /// <summary>
            /// Sizes of the first open PipeClassWindow, or an empty list when none is open.
            /// </summary>
            public List<string> Sizes =>
                Application.Current.Windows.OfType<PipeClassWindow>()
                                            .FirstOrDefault()?.AvailableSizes
                                            ?? new List<string>();
            public ObservableCollection<string> AvailableSchedules
            {
                get => _availableSchedules;
                set
                {
                    _availableSchedules = value;
                    OnPropertyChanged(nameof(AvailableSchedules));
                }
            }

            /// <summary>
            /// Sizes of the first open PipeClassWindow that no other loaded row uses; blank sizes
            /// are ignored and the row keeps its own size. Example: with rows "1/8" and "1/4", the
            /// 1/8 row's list includes 1/8 but not 1/4. With no window open the list is empty.
            /// </summary>
            public List<string> FilteredSizes
            {
                get
                {
                    var win = Application.Current.Windows.OfType<PipeClassWindow>().FirstOrDefault();

                    if (win == null)
                        return new List<string>();

                    var usedSizes = win.PipeDataEntries
                                       .Where(entry => !ReferenceEquals(entry, this))
                                       .Where(entry => !string.IsNullOrWhiteSpace(entry.Size))
                                       .Select(entry => entry.Size)
                                       .ToHashSet();
                    return win.AvailableSizes
                              .Where(size => !usedSizes.Contains(size))
                              .ToList();
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            /// <summary>
            /// Does the same rebuild as the Size setter but trims the size first. It lets rows pick
            /// up changes made to PipeNPSList without changing their size.
            /// </summary>
            public void RefreshAvailableSchedules()
            {
                string size = (_size ?? "").Trim();
                var item = AppSettings.PipeNPSList.FirstOrDefault(j => j.NPS == size);
                var schedules = item?.InsideDiameter.Keys.ToList();
                AvailableSchedules = new ObservableCollection<string>(schedules ?? new List<string>());
            }
        }
    } //class
}
