/*
 * Shows a spreadsheet-like developer view over each item's Data string list. Each item is a column
 * keyed by its 1-based position, and each row is an index into Data. A single set of 5000 row
 * objects is split between two grids: rows 0–2 go to TagTable as a frozen header, and the rest go
 * to InfoTable after a row-number filter. Both grids read and write cells through
 * ReadDeveloperValue and WriteDeveloperValue, and columns are filtered by a substring match on
 * Data[2]. The two grids scroll horizontally together, edits mark the document dirty through
 * WinHelper, and the public Append methods let any thread write log or status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class DeveloperWindow : Window
    {
        /// <summary>
        /// The caller's list, held directly rather than copied. Update takes a fresh snapshot from
        /// it.
        /// </summary>
        readonly List<DrawingItem> AllItems;
        /// <summary>
        /// A snapshot of AllItems taken at each load. Column key "n" maps to _displayItems[n-1], so
        /// keys stay stable until the next load.
        /// </summary>
        List<DrawingItem> _displayItems = new();
        bool _syncingScroll;
        /// <summary>
        /// Built once. Each row's label is its Data index as text, and its values come only from
        /// the read and write delegates.
        /// </summary>
        readonly List<MatrixRow> _allRows = new();
        List<MatrixRow> _visibleRows = new();
        string _itemNameFilter = "";
        string _dataNumberFilter = "";
        /// <summary>
        /// Set when the window closes, so late or queued filter refreshes do nothing after the
        /// grids are disposed.
        /// </summary>
        bool _closed;
        /// <summary>
        /// Merges several refresh requests made before the dispatcher runs into a single refresh.
        /// </summary>
        bool _filterRefreshQueued;

        public DeveloperWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            AllItems = allItems ?? new List<DrawingItem>();
            // Both grids share the same handlers, and the handlers do not check which grid raised
            // the event.
            TagTable.CellEditCommitted += DeveloperGrid_CellEditCommitted;
            InfoTable.CellEditCommitted += DeveloperGrid_CellEditCommitted;
            TagTable.BulkEditCompleted += DeveloperGrid_BulkEditCompleted;
            InfoTable.BulkEditCompleted += DeveloperGrid_BulkEditCompleted;
            TagTable.ScrollHost.ScrollChanged += GridScrollChanged;
            InfoTable.ScrollHost.ScrollChanged += GridScrollChanged;
            Closed += DeveloperWindow_Closed;
            LoadAllDataToGrid(AllItems);
        }

        void LoadAllDataToGrid(List<DrawingItem> allItems) // 2. 모든 데이터 Grid에 적용
        {
            // Any open cell edit is committed first, so its value is written to the old snapshot
            // before _displayItems is replaced.
            TagTable.CommitEdit(DataGridEditingUnit.Cell, true);
            InfoTable.CommitEdit(DataGridEditingUnit.Cell, true);
            _displayItems = allItems.ToList();
            // Rows are created only on the first load; later loads reuse them and only re-snapshot
            // the items.
            if (_allRows.Count == 0)
            {
                var emptyData = new List<DrawingItem>();
                for (var row = 0; row < 5000; row++)
                    _allRows.Add(new MatrixRow(row.ToString(), "", "", emptyData, _ => ""));
            }

            ApplyGridFilters();
        }

        void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            LoadAllDataToGrid(AllItems);
        }

        DrawingItem ResolveItem(string key)
        {
            // Key "1" gives _displayItems[0]. A key of "0", a non-numeric key or a key past the
            // count gives null, which reads as "" and makes writes do nothing.
            return int.TryParse(key, out var index) && index > 0 && index <= _displayItems.Count
                ? _displayItems[index - 1]
                : null;
        }

        string ReadDeveloperValue(MatrixRow row, string key)
        {
            var item = ResolveItem(key);
            var index = int.Parse(row.Label);
            // Indices beyond the list, and null entries, read as "". For example, row "5" of an
            // item with three entries shows "".
            return item?.Data != null && index < item.Data.Count ? item.Data[index] ?? "" : "";
        }

        void WriteDeveloperValue(MatrixRow row, string key, string value)
        {
            var item = ResolveItem(key);
            if (item?.Data == null) return;
            var index = int.Parse(row.Label);
            while (item.Data.Count <= index) item.Data.Add("");
            item.Data[index] = value;
            // Row 0 is copied into Id, keeping Id equal to Data[0].
            if (index == 0) item.Id = value;
        }

        void ApplyGridFilters()
        {
            if (_closed || TagTable == null || InfoTable == null || _allRows.Count == 0) return;
            TagTable.CommitEdit(DataGridEditingUnit.Cell, true);
            InfoTable.CommitEdit(DataGridEditingUnit.Cell, true);
            // The horizontal offset is captured before rebinding, so the user's scroll position
            // survives the column rebuild.
            var horizontalOffset = InfoTable.ScrollHost.HorizontalOffset;
            // A column is kept when the filter is blank, or when its item has more than two Data
            // entries and Data[2] contains the filter, ignoring case. For example, "pump" keeps an
            // item whose Data[2] is "Feed Pump". Keys keep their original positions, so hidden
            // columns do not shift them.
            var displayKeys = Enumerable.Range(0, _displayItems.Count)
                .Where(i => string.IsNullOrWhiteSpace(_itemNameFilter) || _displayItems[i]?.Data is { Count: > 2 } data
                    && (data[2] ?? "").IndexOf(_itemNameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(i => (i + 1).ToString()).ToArray();

            // The row filter is a plain substring match on the label. For example, "12" matches
            // rows 12, 120, 312 and 1200.
            _visibleRows = _allRows.Skip(3).Where(row =>
                string.IsNullOrWhiteSpace(_dataNumberFilter) || row.Label.Contains(_dataNumberFilter)).ToList();
            TagTable.SetExternalData(_allRows.Take(3).ToList(), displayKeys,
                ReadDeveloperValue, WriteDeveloperValue);
            InfoTable.SetExternalData(_visibleRows, displayKeys, ReadDeveloperValue, WriteDeveloperValue);
            TagTable.ConfigureWidths(70, 0);
            InfoTable.ConfigureWidths(70, 0);
            TagTable.ScrollHost.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            InfoTable.ScrollHost.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            // TagTable's scrollbar is hidden because it follows InfoTable through
            // GridScrollChanged and the offsets set below.
            TagTable.ScrollHost.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            InfoTable.ScrollHost.ScrollToHorizontalOffset(horizontalOffset);
            TagTable.ScrollHost.ScrollToHorizontalOffset(horizontalOffset);
        }

        void GridScrollChanged(object sender, ScrollChangedEventArgs e) // 4. Header 동기화
        {
            // The flag stops the mirrored scroll from bouncing back as a new event. Vertical-only
            // changes are ignored, so each grid scrolls vertically on its own.
            if (_syncingScroll || e.HorizontalChange == 0) return;

            _syncingScroll = true;
            try
            {
                if (sender == InfoTable.ScrollHost)
                    TagTable.ScrollHost.ScrollToHorizontalOffset(e.HorizontalOffset);
                else
                    InfoTable.ScrollHost.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
            finally
            {
                _syncingScroll = false;
            }
        }

        void ItemNameFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _itemNameFilter = (ItemNameFilterBox.Text ?? "").Trim();
            ApplyGridFilters();
        }

        void DataNumberBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _dataNumberFilter = (DataNumberBox.Text ?? "").Trim();
            ApplyGridFilters();
        }

        void DeveloperGrid_CellEditCommitted(object sender, WorkbookGridCellEditEventArgs e)
        {
            // Row 2 is the only row the name filter reads, so only edits there can change which
            // columns are visible. The refresh is deferred rather than run during the commit.
            if (e.Row.Label == "2" && !string.IsNullOrWhiteSpace(_itemNameFilter)) QueueFilterRefresh();
            // Bulk edits are not marked here; they are marked once in BulkEditCompleted instead.
            if (!e.IsBulkEdit) WinHelper.MarkDirty("DeveloperWindow Grid Edited");
        }

        void DeveloperGrid_BulkEditCompleted(object sender, WorkBookGridBulkEditEventArgs e)
        {
            // The document is marked dirty only when the paste or delete touched at least one
            // item.
            if (e.ItemKeys.Count > 0) WinHelper.MarkDirty("DeveloperWindow Grid Paste/Delete");
        }

        void QueueFilterRefresh()
        {
            if (_filterRefreshQueued) return;
            _filterRefreshQueued = true;
            // Keep the committed editor visible until the DataGrid finishes its own
            // TextBox.Text/current-cell callbacks. Rebinding synchronously here can
            // re-enter DataGrid staggered code after its current item is detached.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _filterRefreshQueued = false;
                // The window may close before this queued callback runs.
                if (!_closed) ApplyGridFilters();
            }));
        }

        void ScrollToRow(int targetIndex) // 고정 행 GoTo용
        {
            TagTable.CommitEdit(DataGridEditingUnit.Cell, true);
            InfoTable.CommitEdit(DataGridEditingUnit.Cell, true);
            // Rows 0–2 live in TagTable, so targets below 3 only focus that grid.
            if (targetIndex < 3)
            {
                TagTable.Focus();
                return;
            }

            // Finds the first visible row whose label is at least the target. If none is found,
            // the last visible row is used; if there are no visible rows, nothing happens.
            var visibleIndex = _visibleRows.FindIndex(row => int.Parse(row.Label) >= targetIndex);
            if (visibleIndex < 0) visibleIndex = _visibleRows.Count - 1;
            if (visibleIndex < 0) return;
            // Assumes a row height of 20. With no filter, target 1000 is visible index 997 because
            // rows start at 3, giving an offset of 19940.
            InfoTable.ScrollHost.ScrollToVerticalOffset(visibleIndex * 20);
            InfoTable.Focus();
        }

        private void DeveloperWindow_Closed(object sender, EventArgs e)
        {
            // Set first so that callbacks queued earlier see the window as closed. Handlers are
            // detached before the grids are disposed.
            _closed = true;
            TagTable.ScrollHost.ScrollChanged -= GridScrollChanged;
            InfoTable.ScrollHost.ScrollChanged -= GridScrollChanged;
            TagTable.CellEditCommitted -= DeveloperGrid_CellEditCommitted;
            InfoTable.CellEditCommitted -= DeveloperGrid_CellEditCommitted;
            TagTable.BulkEditCompleted -= DeveloperGrid_BulkEditCompleted;
            InfoTable.BulkEditCompleted -= DeveloperGrid_BulkEditCompleted;
            TagTable.Dispose();
            InfoTable.Dispose();
            Closed -= DeveloperWindow_Closed;
        }
        void BtnGo0000_Click(object sender, RoutedEventArgs e) => ScrollToRow(0);
        void BtnGo1000_Click(object sender, RoutedEventArgs e) => ScrollToRow(1_000);
        void BtnGo2000_Click(object sender, RoutedEventArgs e) => ScrollToRow(2_000);
        void BtnGo3000_Click(object sender, RoutedEventArgs e) => ScrollToRow(3_000);
        void BtnGo4000_Click(object sender, RoutedEventArgs e) => ScrollToRow(4_000);

        void ShowFlowsheetObstacle_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ShowFlowsheetObstacle();
        }

        void ShowAabbObstacle_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ShowAabbObstacle();
        }

        void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            CallerLogBox.Clear();
            CallerLogBox.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] 🧹 로그 초기화됨\n");

            DirtyLogBox.Clear();
            DirtyLogBox.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] 🧹 로그 초기화됨\n");
            // Clearing the logs also resets the dirty state through WinHelper.
            WinHelper.MarkClean("ClearLogButton_Click");
        }

        public void AppendCallerLog(string text)
        {
            // Calls from other threads are marshalled with Invoke, which blocks the caller until
            // the UI thread has appended the text.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AppendCallerLog(text));
                return;
            }

            CallerLogBox.AppendText(text + Environment.NewLine);
            CallerLogBox.ScrollToEnd();
        }

        public void AppendDirtyLog(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AppendDirtyLog(text));
                return;
            }

            DirtyLogBox.AppendText(text + Environment.NewLine);
            DirtyLogBox.ScrollToEnd();
        }

        public void AppendStatus(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AppendStatus(text));
                return;
            }

            // Replaces the previous status text instead of adding to it.
            StatusBlock.Text = text;
        }
    }
}
