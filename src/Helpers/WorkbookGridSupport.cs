/*
 * Supports editable workbook grids. Event-argument types carry the details of single-cell and bulk
 * edits. A data helper records read-only cells per row and pushes those flags into MatrixRow
 * instances. Static helpers set up grid columns, resize a grid from a drag thumb and validate
 * edited values. A scroll group keeps the horizontal offsets of several grids aligned. An edit
 * session hooks grid edit events, sends each commit through ValidateEdit, and batches bulk commits
 * by item key. It then hands them to Process, which matches the key against Data[0] of the shared
 * DrawingItem list to rerun calculations and refresh views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// Handlers may set Cancel to reject the edit, and may rewrite NewValue to normalise it;
/// ValidateEdit always writes back the trimmed value.
/// </summary>
public sealed class WorkbookGridCellEditEventArgs : EventArgs
{
    public MatrixRow Row { get; }
    public string ItemKey { get; }
    public string OldValue { get; }
    public string NewValue { get; set; }
    public bool IsBulkEdit { get; }
    public bool Cancel { get; set; }

    public WorkbookGridCellEditEventArgs(
        MatrixRow row,
        string itemKey,
        string oldValue,
        string newValue,
        bool isBulkEdit)
    {
        Row = row;
        ItemKey = itemKey;
        OldValue = oldValue;
        NewValue = newValue;
        IsBulkEdit = isBulkEdit;
    }
}

public sealed class ShapeWinGridCellEditEventArgs : EventArgs
{
    public object Row { get; }
    public int RowIndex { get; }
    public int ColumnIndex { get; }
    public ShapeWinGridColumn Column { get; }
    public string OldValue { get; }
    public string NewValue { get; set; }
    public bool IsBulkEdit { get; }
    public bool Cancel { get; set; }

    public ShapeWinGridCellEditEventArgs(
        object row,
        int rowIndex,
        int columnIndex,
        ShapeWinGridColumn column,
        string oldValue,
        string newValue,
        bool isBulkEdit)
    {
        Row = row;
        RowIndex = rowIndex;
        ColumnIndex = columnIndex;
        Column = column;
        OldValue = oldValue;
        NewValue = newValue;
        IsBulkEdit = isBulkEdit;
    }
}

public sealed class ShapeWinGridBulkEditEventArgs : EventArgs
{
    public IReadOnlyCollection<(int RowIndex, int ColumnIndex)> Cells { get; }

    public ShapeWinGridBulkEditEventArgs(IReadOnlyCollection<(int RowIndex, int ColumnIndex)> cells)
    {
        Cells = cells;
    }
}

public sealed class WorkBookGridBulkEditEventArgs : EventArgs
{
    public IReadOnlyCollection<string> ItemKeys { get; }

    public WorkBookGridBulkEditEventArgs(IReadOnlyCollection<string> itemKeys)
    {
        ItemKeys = itemKeys;
    }
}

/// <summary>
/// Records which cells are read-only so the flags set on MatrixRow instances can be undone later;
/// rows of other types are ignored.
/// </summary>
public sealed class WorkbookGridDataHelper<T> where T : class, IGridEditableRow
{
    private readonly WorkbookGrid _grid;
    private readonly IList<T> _rows;
    /// <summary>
    /// Maps a row index to the item keys (case-insensitive) that were made read-only in that row; a
    /// row with no flags has no entry.
    /// </summary>
    private readonly Dictionary<int, HashSet<string>> _readOnly = new();

    public WorkbookGridDataHelper(
        WorkbookGrid grid,
        IList<T> rows,
        DrawingItem currentItem,
        Dictionary<(int, int), int> cellToDataIndex,
        List<DrawingItem> allItems)
    {
        _grid = grid;
        _rows = rows;
    }

    public bool IsBulkPasting => false;

    public void Detach()
    {
    }

    public void ReplaceCellToDataIndex(Dictionary<(int, int), int> newMap)
    {
    }

    public void ApplyReadOnlyVisualsNow()
    {
        _grid.RefreshAll();
    }

    public void ResetRO()
    {
        // Iterates a snapshot of the map; entries whose index is out of range or whose row is not
        // a MatrixRow are not touched, but they are still dropped by the Clear below.
        foreach (var pair in _readOnly.ToList())
        {
            if (pair.Key >= 0 && pair.Key < _rows.Count &&
                _rows[pair.Key] is MatrixRow row)
            {
                foreach (var key in pair.Value)
                    row.SetReadOnlyFor(key, false);
            }
        }

        _readOnly.Clear();
        _grid.RefreshAll();
    }

    /// <summary>
    /// Resolves the row by its DataIndex and the column by the name shown in the name row; if
    /// either is not found, SetReadOnly returns without changing anything.
    /// </summary>
    public void SetRO_ByName(string shapeNameByData2, int addressKey)
    {
        var rowIndex = FindRowIndex(addressKey);
        var key = FindItemKey(shapeNameByData2);
        SetReadOnly(rowIndex, key, true);
    }

    public void UnsetRO_ByName(string shapeNameByData2, int addressKey)
    {
        var rowIndex = FindRowIndex(addressKey);
        var key = FindItemKey(shapeNameByData2);
        SetReadOnly(rowIndex, key, false);
    }

    /// <summary>
    /// Linear scan that returns the first row whose DataIndex equals addressKey, or -1 when no
    /// MatrixRow matches.
    /// </summary>
    private int FindRowIndex(int addressKey)
    {
        for (var i = 0; i < _rows.Count; i++)
            if (_rows[i] is MatrixRow row && row.DataIndex == addressKey)
                return i;

        return -1;
    }

    private string FindItemKey(string shapeNameByData2)
    {
        // The row with DataIndex 2 holds each column's name. The first key whose cell matches
        // case-insensitively wins; for example, a name row with "A1" = "Pump1" and the argument
        // "pump1" gives "A1". The result is "" when there is no name row or no match.
        var nameSlot = FindRowIndex(2);
        if (nameSlot < 0 || !(_rows[nameSlot] is MatrixRow row))
            return "";

        foreach (var key in _grid.GetItemKeys())
            if (string.Equals(row[key], shapeNameByData2, StringComparison.OrdinalIgnoreCase))
                return key;

        return "";
    }

    private void SetReadOnly(int rowIndex, string key, bool value)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count ||
            string.IsNullOrWhiteSpace(key) || !(_rows[rowIndex] is MatrixRow row))
            return;

        // Creates the set for this row on first use, with case-insensitive keys to match the
        // comparer used for item keys elsewhere.
        if (!_readOnly.TryGetValue(rowIndex, out var columns))
        {
            columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _readOnly[rowIndex] = columns;
        }

        if (value)
        {
            columns.Add(key);
        }
        else
        {
            columns.Remove(key);
            // Drops empty sets, so the map only holds rows that still have at least one read-only
            // column.
            if (columns.Count == 0)
                _readOnly.Remove(rowIndex);
        }

        // The row flag is set even when the map already held the same state, and only the affected
        // column is redrawn.
        row.SetReadOnlyFor(key, value);
        _grid.RefreshColumn(key);
    }
}

public static class WorkbookGridSupport
{
    /// <summary>
    /// Builds a label for each key from Data[2] of items that have at least three Data entries; for
    /// duplicate keys the first item wins. Keys with no label sort as "" and so come first, and
    /// OrderBy is stable, so ties keep the input order. For example, with k1→"B" and k2→"A", the
    /// names [k1, k2, k3] become [k3, k2, k1].
    /// </summary>
    public static List<string> OrderNames(IEnumerable<string> names, List<DrawingItem> items)
    {
        var labels = items
            .Where(x => x?.Data != null && x.Data.Count > 2)
            .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Data[2], StringComparer.OrdinalIgnoreCase);

        return names
            .OrderBy(key => labels.TryGetValue(key, out var label) ? label : "", StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The order matters: catalog defaults are loaded before the view model builds its columns, and
    /// the grid then receives the rows with the column names ordered by label.
    /// </summary>
    public static void Initialize(
        WorkbookGrid grid,
        MatrixViewModel vm,
        List<DrawingItem> items,
        string tabPrefix)
    {
        GridCatalogDefaults.EnsureLoaded();
        vm.SetColumns(items, tabPrefix);
        grid.SetData(vm.Rows, OrderNames(vm.ColumnNames, items));
    }

    public static void Initialize(
        WorkBookGridResult grid,
        MatrixViewModel vm,
        List<DrawingItem> items,
        string tabPrefix)
    {
        GridCatalogDefaults.EnsureLoaded();
        vm.SetColumns(items, tabPrefix);
        grid.SetData(vm.Rows, OrderNames(vm.ColumnNames, items));
    }

    /// <summary>
    /// Does nothing for elements that are neither grid type.
    /// </summary>
    public static void RefreshColumn(FrameworkElement grid, string key)
    {
        if (grid is WorkbookGrid workbook)
            workbook.RefreshColumn(key);
        else if (grid is WorkBookGridResult result)
            result.RefreshColumn(key);
    }

    /// <summary>
    /// Expects the Thumb's parent to be a Panel. Taking the children up to the thumb's index and
    /// then LastOrDefault picks the nearest workbook grid placed before the thumb.
    /// </summary>
    public static void ResizeGrid(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb ||
            System.Windows.Media.VisualTreeHelper.GetParent(thumb) is not Panel grid)
        {
            return;
        }

        // The bar resizes the workbook grid standing above it.
        var workbook = grid.Children
            .OfType<FrameworkElement>()
            .Take(grid.Children.IndexOf(thumb))
            .LastOrDefault(x => x is WorkbookGrid or WorkBookGridResult);

        if (workbook is null)
            return;

        // A NaN Height means the grid is auto-sized, so the drag starts from ActualHeight. For
        // example, ActualHeight 200 with a +50 drag and MaxHeight 220 gives 220.
        var current = double.IsNaN(workbook.Height) ? workbook.ActualHeight : workbook.Height;
        var next = current + e.VerticalChange;
        workbook.Height = Math.Clamp(next, workbook.MinHeight, workbook.MaxHeight);
        e.Handled = true;
    }

    /// <summary>
    /// Name-row edits (DataIndex 2) reject blank or "&lt;empty&gt;" input. When the name actually
    /// changes, the rename is delegated to DrawingItem, and the edit is cancelled if that call
    /// returns false.
    /// </summary>
    public static void ValidateEdit(
        WorkbookGridCellEditEventArgs e,
        List<DrawingItem> items,
        bool connector = false)
    {
        var value = e.NewValue?.Trim() ?? "";

        if (e.Row.DataIndex == 2)
        {
            e.Cancel = string.IsNullOrWhiteSpace(value) ||
                string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase);

            // The comparison is ordinal, so a case-only change such as "pump1" to "Pump1" still
            // goes through the rename.
            if (!e.Cancel && !string.Equals(e.OldValue, value, StringComparison.Ordinal))
            {
                e.Cancel = !(connector
                    ? DrawingItem.NameUpdateConnector(items, e.OldValue, value)
                    : DrawingItem.NameUpdateShape(items, e.OldValue, value));
            }
        }
        else
        {
            var addr = e.Row.DataIndex;
            // Rows 3, 4 and 201, combo rows and checkbox rows accept any text; every other row
            // only accepts blank, "<empty>" or text that double.TryParse accepts under the current
            // culture.
            var skip =
                addr is 3 or 4 or 201 ||
                e.Row.UseCombo || e.Row.UseCheck;


            if (!skip
                && !string.IsNullOrWhiteSpace(value)
                && !string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase)
                && !double.TryParse(value, out _))
            {
                e.Cancel = true;

                // The message box appears only for single edits, so a bulk edit with many bad
                // cells cancels them without any prompts.
                if (!e.IsBulkEdit)
                    MessageBox.Show(
                        $"The input value '{value}' is not a number. Restoring the previous value.",
                        "Invalid Input",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
            }
        }

        // The trimmed value is stored even when the edit is cancelled.
        e.NewValue = value;
    }
}

/// <summary>
/// Keeps the horizontal scroll offset the same across the ScrollHost of several grids.
/// </summary>
public sealed class WorkbookGridHorizontalScrollSyncGroup
{
    private readonly List<ScrollViewer> _scrollViewers = [];
    private System.Windows.Threading.DispatcherOperation? _pending;
    private bool _syncing;

    /// <summary>
    /// Clears any earlier attachment first. The lookup of each ScrollHost is deferred to
    /// Loaded-priority dispatcher work; elements of other types and duplicate viewers are skipped.
    /// </summary>
    public void Attach(System.Windows.Threading.Dispatcher dispatcher, params FrameworkElement[] elements)
    {
        Detach();

        _pending = dispatcher.BeginInvoke(new Action(() =>
        {
            _pending = null;

            foreach (var element in elements)
            {
                var scrollViewer = element is WorkbookGrid workbook
                    ? workbook.ScrollHost
                    : element is WorkBookGridResult result
                        ? result.ScrollHost
                        : null;

                if (scrollViewer is not null && !_scrollViewers.Contains(scrollViewer))
                {
                    scrollViewer.ScrollChanged += OnScrollChanged;
                    _scrollViewers.Add(scrollViewer);
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void Detach()
    {
        // Aborting the pending operation stops a hookup that has not run yet from attaching after
        // Detach.
        _pending?.Abort();
        _pending = null;

        foreach (var scrollViewer in _scrollViewers)
            scrollViewer.ScrollChanged -= OnScrollChanged;

        _scrollViewers.Clear();
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores vertical-only changes, and uses _syncing to block re-entry while the loop below
        // moves the other viewers.
        if (_syncing ||
            e.HorizontalChange == 0 ||
            sender is not ScrollViewer source)
        {
            return;
        }

        try
        {
            _syncing = true;
            foreach (var scrollViewer in _scrollViewers)
                if (!ReferenceEquals(scrollViewer, source))
                    scrollViewer.ScrollToHorizontalOffset(source.HorizontalOffset);
        }
        finally
        {
            _syncing = false;
        }
    }
}

/// <summary>
/// Subscribes to every given grid for its lifetime. It validates commits, collects bulk commits
/// until the bulk edit completes, then recalculates the affected items and refreshes the open
/// views.
/// </summary>
public sealed class WorkbookGridEditSession : IDisposable
{
    private List<DrawingItem> _items;
    private readonly WorkbookGrid[] _grids;
    private Action<string>? _refresh;
    /// <summary>
    /// Item key → DataIndex values changed during the current bulk edit; Committed fills it and
    /// BulkCompleted drains it.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _bulkChanges =
        new(StringComparer.OrdinalIgnoreCase);

    public WorkbookGridEditSession(
        List<DrawingItem> items,
        WorkbookGrid[] grids,
        Action<string> refresh)
    {
        _items = items;
        _grids = grids;
        _refresh = refresh;

        foreach (var grid in grids)
        {
            grid.CellEditCommitting += Validate;
            grid.CellEditCommitted += Committed;
            grid.BulkEditCompleted += BulkCompleted;
        }
    }

    /// <summary>
    /// No connector flag is passed, so name edits always go through NameUpdateShape.
    /// </summary>
    private void Validate(object? sender, WorkbookGridCellEditEventArgs e)
        => WorkbookGridSupport.ValidateEdit(e, _items);

    private void Committed(object? sender, WorkbookGridCellEditEventArgs e)
    {
        // Bulk commits are only recorded here; processing waits for BulkEditCompleted so each item
        // is recalculated once.
        if (e.IsBulkEdit)
        {
            if (!_bulkChanges.TryGetValue(e.ItemKey, out var rows))
                _bulkChanges[e.ItemKey] = rows = [];

            rows.Add(e.Row.DataIndex);
            return;
        }

        Process(new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase)
        {
            [e.ItemKey] = [e.Row.DataIndex]
        });
    }

    private void BulkCompleted(object? sender, WorkBookGridBulkEditEventArgs e)
    {
        // Copies the batch before clearing it, so Process works on a snapshot and any commits
        // during processing start a new batch.
        var changes = new Dictionary<string, HashSet<int>>(_bulkChanges, StringComparer.OrdinalIgnoreCase);
        _bulkChanges.Clear();
        Process(changes);
    }

    
    private void Process(Dictionary<string, HashSet<int>> changes)
    {
        // Only items with at least two Data entries whose Data[0] is an edited key are processed;
        // with none, nothing is refreshed or marked dirty.
        var changed = _items.Where(x =>
            x?.Data != null &&
            x.Data.Count > 1 &&
            changes.ContainsKey(x.Data[0])).ToList();

        if (changed.Count == 0)
            return;

        var connectors = new List<DrawingItem>();
        var calc = new LineCalculation();

        foreach (var item in changed)
        {
            var columns = changes[item.Data[0]];
            var itemName = item.Data[1];

            // Item types are matched by the case-insensitive prefix of Data[1], combined with
            // which columns were edited.
            var pressureChanged =
                columns.Contains(1109) &&
                (itemName.StartsWith("pump", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("comp", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("hets", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("flow", StringComparison.OrdinalIgnoreCase));

            var pressureItem =
                columns.Contains(1108) &&
                (itemName.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("tank", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("colu", StringComparison.OrdinalIgnoreCase) ||
                 itemName.StartsWith("hdru", StringComparison.OrdinalIgnoreCase));

            var confirmed =
                itemName.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                columns.Contains(1209);

            // This path takes precedence. Such items run UpdateW1PressureFlagsAndRunCalculation,
            // join the connector list, and skip the writes to 1100/1200 and the per-type
            // calculation. For example, a "tank" item with column 1108 edited takes this path.
            var directFlags =
                pressureItem ||
                columns.Any(a => a is >= 1101 and <= 1103) ||
                (itemName.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                 columns.Any(a => a is >= 1201 and <= 1203));

            if (directFlags)
            {
                LineCalculation.UpdateW1PressureFlagsAndRunCalculation(item);
                connectors.Add(item);
                continue;
            }

            if (pressureChanged)
            {
                // For pump and comp items, any non-blank value other than "<empty>" enables the
                // flag, while the other types need the text "True". For example, "12.5" enables it
                // on a pump but not on a flow item.
                var enabled =
                    (itemName.StartsWith("pump", StringComparison.OrdinalIgnoreCase) ||
                     itemName.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
                        ? !string.IsNullOrWhiteSpace(item.Data[1109]) && item.Data[1109] != "<empty>"
                        : string.Equals(item.Data[1109], bool.TrueString, StringComparison.OrdinalIgnoreCase);

                item.Data[1100] = enabled
                    ? "PRESSDROP_ENTERED"
                    : "<empty>";
            }

            if (confirmed)
            {
                item.Data[1200] = string.Equals(
                    item.Data[1209],
                    bool.TrueString,
                    StringComparison.OrdinalIgnoreCase)
                        ? "PRESSDROP_ENTERED"
                        : "<empty>";
            }

            // This runs for every changed item that did not take the direct-flags path, whether or
            // not a pressure column changed.
            RunCalculation(item);

            if (pressureChanged || confirmed)
                connectors.Add(item);
        }

        // Connector direction and the pressure-lock grids are recomputed only when at least one
        // item touched pressure settings.
        if (connectors.Count > 0)
        {
            calc.SelectConnectorCalculationDirectionLocal(_items, connectors);
            LineCalculation.RefreshAllPressureLockGrids();
            LineCalculation.UpdateRunButtonEnabledStatus(_items);
        }

        // The error check covers all changed items, including those that skipped the connector
        // step.
        calc.CheckAllErrorsAndRefreshOpenWindowsLocal(_items, changed);

        foreach (var item in changed)
        {
            _refresh?.Invoke(item.Data[0]);
            LineCalculation.RefreshOpenWindowByItem(item);

            // The 3D shape is redrawn only when column 123, or a column from 971 through 1011
            // inclusive, was edited.
            if (changes[item.Data[0]].Any(a => a == 123 || (a is >= 971 and not > 1011)))
                Win3DRender.RefreshShape3D(_items, item, true, true);

            Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);

            if (System.Windows.Application.Current.MainWindow is MainWindow main)
                main.RefreshDataGrid(item.Data[2], true, true);
        }

        // The dirty mark is set once per Process call, not once per item.
        WinHelper.MarkDirty("LightweightWorkbookGrid_Edit");
    }

    /// <summary>
    /// Dispatches on the lowercased Data[1] prefix; the first match wins, and names with none of
    /// these prefixes run no calculation.
    /// </summary>
    private static void RunCalculation(DrawingItem item)
    {
        var name = item.Data[1].ToLowerInvariant();

        if (name.StartsWith("hets")) hetsWindow.hetsCalculations1(item);
        else if (name.StartsWith("hexr")) hexrWindow.hexrCalculations1(item);
        else if (name.StartsWith("vdru")) vdruWindow.vdruCalculations1(item);
        else if (name.StartsWith("tank")) tankWindow.tankCalculations1(item);
        else if (name.StartsWith("colu")) coluWindow.coluCalculations1(item);
        else if (name.StartsWith("hdru")) hdruWindow.hdruCalculations1(item);
        else if (name.StartsWith("pump")) pumpWindow.pumpCalculations1(item);
        else if (name.StartsWith("comp")) compWindow.compCalculations1(item);
        else if (name.StartsWith("cvlv")) cvlvWindow.cvlvCalculations1(item);
        else if (name.StartsWith("flow")) flowWindow.flowCalculations1(item);
    }

    /// <summary>
    /// Unhooks the same three handlers that the constructor added, discards any unfinished bulk
    /// batch, and empties the item list so a late call finds nothing to process.
    /// </summary>
    public void Dispose()
    {
        foreach (var grid in _grids)
        {
            grid.CellEditCommitting -= Validate;
            grid.CellEditCommitted -= Committed;
            grid.BulkEditCompleted -= BulkCompleted;
        }

        _bulkChanges.Clear();
        _refresh = null;
        _items = [];
    }
}
