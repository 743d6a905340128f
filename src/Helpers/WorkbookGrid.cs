using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX.Helpers;

/// <summary>
/// Shared part of the workbook grids: one MatrixRow per grid row, two frozen columns (label and
/// unit), then one column per item key, whose header is the key (the item's Data[0]).
/// </summary>
public abstract class WorkbookGridBase : DataGrid, IDisposable
{
    protected const int FrozenCount = 2;
    private double _firstWidth;
    private double _secondWidth;
    private bool _secondForAll;
    private ScrollViewer? _scrollHost;

    protected WorkbookGridBase()
    {
        AutoGenerateColumns = false;
        CanUserAddRows = false;
        CanUserDeleteRows = false;
        CanUserSortColumns = false;
        CanUserReorderColumns = false;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        SelectionUnit = DataGridSelectionUnit.Cell;
        SelectionMode = DataGridSelectionMode.Extended;
        // Callers scroll by row index times 20 pixels, so rows are 20 high and scrolling is by pixel.
        RowHeight = 20;
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        FrozenColumnCount = FrozenCount;
        EnableRowVirtualization = true;
        EnableColumnVirtualization = true;
    }

    /// <summary>The rows last handed to SetData; a view model's live list, so rows added later show.</summary>
    public IList<MatrixRow> Rows { get; private set; } = new List<MatrixRow>();

    /// <summary>The grid's own scroll viewer; the template is applied first when it is not yet.</summary>
    public ScrollViewer ScrollHost
    {
        get
        {
            if (_scrollHost == null)
            {
                ApplyTemplate();
                _scrollHost = GetTemplateChild("DG_ScrollViewer") as ScrollViewer ?? FindChild<ScrollViewer>(this);
            }
            return _scrollHost;
        }
    }

    /// <summary>Item keys in column order, the frozen columns left out.</summary>
    public IEnumerable<string> GetItemKeys() =>
        Columns.OrderBy(c => c.DisplayIndex).Skip(FrozenCount).Select(c => c.Header as string)
            .Where(k => k != null).ToList();

    /// <summary>Re-reads one item column: each row raises its indexer change.</summary>
    public void RefreshColumn(string key)
    {
        foreach (var row in Rows)
            row.NotifyCellChanged(key);
    }

    public void RefreshAll()
    {
        foreach (var row in Rows)
            row.NotifyCellChanged("");
    }

    protected void SetRowsAndColumns(IList<MatrixRow> rows, IEnumerable<string> keys, Func<string, DataGridColumn> itemColumn)
    {
        Rows = rows ?? new List<MatrixRow>();
        BuildColumns(keys, itemColumn);
        ItemsSource = Rows;
    }

    protected void BuildColumns(IEnumerable<string> keys, Func<string, DataGridColumn> itemColumn)
    {
        Columns.Clear();
        Columns.Add(new DataGridTextColumn
        {
            Header = "Item",
            Binding = new Binding(nameof(MatrixRow.Label)) { Mode = BindingMode.OneWay },
            IsReadOnly = true
        });
        Columns.Add(new DataGridTextColumn
        {
            Header = "Unit",
            Binding = new Binding(nameof(MatrixRow.Unit)) { Mode = BindingMode.OneWay },
            IsReadOnly = true
        });
        foreach (var key in (keys ?? []).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase))
            Columns.Add(itemColumn(key));
        ApplyWidths();
    }

    /// <summary>
    /// The first width goes to the label column; the second to the unit column, or, when
    /// secondForAll is set, as a minimum to every column after the label. 0 or less leaves the
    /// column sized to its cells.
    /// </summary>
    protected void SetWidths(double first, double second, bool secondForAll)
    {
        _firstWidth = first;
        _secondWidth = second;
        _secondForAll = secondForAll;
        ApplyWidths();
    }

    private void ApplyWidths()
    {
        for (var i = 0; i < Columns.Count; i++)
        {
            var column = Columns[i];
            if (i == 0)
            {
                if (_firstWidth > 0) { column.MinWidth = _firstWidth; column.Width = new DataGridLength(_firstWidth); }
            }
            else if (i == 1 && !_secondForAll)
            {
                column.Width = _secondWidth > 0 ? new DataGridLength(_secondWidth) : DataGridLength.SizeToCells;
            }
            else if (_secondForAll && _secondWidth > 0)
            {
                column.MinWidth = _secondWidth;
            }
        }
    }

    protected static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null)
            return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T hit)
                return hit;
            if (FindChild<T>(child) is T deeper)
                return deeper;
        }
        return null;
    }

    public virtual void Dispose()
    {
        ItemsSource = null;
        Columns.Clear();
        Rows = new List<MatrixRow>();
        _scrollHost = null;
    }
}

/// <summary>
/// Editable workbook grid. Edits pass CellEditBeginning, CellEditCommitting (which may change or
/// cancel the value) and CellEditCommitted; a paste or delete over several cells raises the cell
/// events with IsBulkEdit set and then one BulkEditCompleted with the changed item keys.
/// </summary>
public class WorkbookGrid : WorkbookGridBase
{
    private Func<MatrixRow, string, string>? _read;
    private Action<MatrixRow, string, string>? _write;
    private string _editOld = "";
    private bool _editing;
    private (MatrixRow Row, string Key, string Value)? _checkDown;

    public event EventHandler<WorkbookGridCellEditEventArgs>? CellEditBeginning;
    public event EventHandler<WorkbookGridCellEditEventArgs>? CellEditCommitting;
    public event EventHandler<WorkbookGridCellEditEventArgs>? CellEditCommitted;
    public event EventHandler<WorkBookGridBulkEditEventArgs>? BulkEditCompleted;

    public WorkbookGrid()
    {
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,
            (_, e) => { PasteClipboard(); e.Handled = true; },
            (_, e) => { e.CanExecute = !IsReadOnly && !_editing; e.Handled = true; }));
        // A check box in view mode writes its row at once, without an edit; its click is turned
        // into a commit here so the committing checks and the committed handlers still run.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(CheckMouseDown), true);
        AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(CheckClicked), true);
    }

    private void CheckMouseDown(object sender, MouseButtonEventArgs e)
    {
        _checkDown = null;
        if (!_editing && FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) != null &&
            FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject) is DataGridCell cell &&
            TryGetCell(cell.DataContext, cell.Column, out var row, out var key))
            _checkDown = (row, key, ReadCell(row, key));
    }

    private void CheckClicked(object sender, RoutedEventArgs e)
    {
        if (_editing || _checkDown is not var (row, key, old) || e.OriginalSource is not CheckBox box ||
            FindAncestor<DataGridCell>(box) is not DataGridCell cell || cell.DataContext != row ||
            !TryGetCell(cell.DataContext, cell.Column, out _, out var clickedKey) || clickedKey != key)
            return;
        _checkDown = null;
        if (!CanWrite(row, key))
        {
            WriteCell(row, key, old);
            return;
        }
        CommitCell(row, key, old, ReadCell(row, key), false);
    }

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null && element is not T)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    /// <summary>Binds rows whose cells are read and written through the rows' indexers.</summary>
    public void SetData(IList<MatrixRow> rows, IEnumerable<string> itemKeys)
    {
        _read = null;
        _write = null;
        var showStyle = TryFindResource("DataGridBlueShowStyle") as Style;
        var editStyle = TryFindResource("DataGridBlueInputStyle") as Style;
        var comboStyle = TryFindResource("BasicComboBoxStyle") as Style;
        var checkStyle = TryFindResource("DataGridCheckInputStyle") as Style;
        // The combo/check column shows plain text for rows that use neither, so it serves every row.
        SetRowsAndColumns(rows, itemKeys, key =>
            DataGridColumnFactory.MakeIndexedValueComboCheckColumn(key, key, showStyle!, editStyle!, comboStyle, checkStyle));
    }

    /// <summary>Binds rows whose cells are read and written by the caller's delegates.</summary>
    public void SetExternalData(IList<MatrixRow> rows, IEnumerable<string> itemKeys,
        Func<MatrixRow, string, string> read, Action<MatrixRow, string, string> write)
    {
        _read = read;
        _write = write;
        SetRowsAndColumns(rows, itemKeys, key =>
        {
            // The row's indexer binding is there only so NotifyCellChanged re-runs the reader.
            var binding = new MultiBinding { Converter = new ExternalCellConverter(read, key), Mode = BindingMode.OneWay };
            binding.Bindings.Add(new Binding("."));
            binding.Bindings.Add(new Binding($"[{key}]") { Mode = BindingMode.OneWay });
            return new DataGridTextColumn { Header = key, Binding = binding, Width = new DataGridLength(80) };
        });
    }

    public void ConfigureWidths(double minFirstColumnWidth, double minOtherColumnsWidth) =>
        SetWidths(minFirstColumnWidth, minOtherColumnsWidth, secondForAll: true);

    public string ReadAiWorkbookCell(int rowIndex, string itemKey) =>
        rowIndex >= 0 && rowIndex < Rows.Count ? ReadCell(Rows[rowIndex], itemKey) ?? "" : "";

    /// <summary>Commits an open cell and row edit; false when the grid stays in edit mode.</summary>
    public bool FinishAiPendingEdit() =>
        CommitEdit(DataGridEditingUnit.Cell, true) && CommitEdit(DataGridEditingUnit.Row, true) && !_editing;

    /// <summary>The row key is the row's data index as text.</summary>
    public bool IsReadOnlyCell(string rowKey, string itemKey) =>
        FindRow(rowKey) is not MatrixRow row || !CanWrite(row, itemKey);

    /// <summary>The values a combo or check row accepts, with the text shown for each item.</summary>
    public IReadOnlyList<WorkbookPasteChoice> GetPasteChoices(string rowKey, string[] itemKeys)
    {
        if (FindRow(rowKey) is not MatrixRow row)
            return [];
        IEnumerable<string> values = row.UseCheck ? [bool.TrueString, bool.FalseString]
            : row.UseCombo ? row.ComboSource ?? [] : [];
        return values.Select(value =>
        {
            var display = row.UseCombo && row.ComboValueToDisplay.TryGetValue(value, out var shown) ? shown : value;
            var cells = itemKeys.ToDictionary(k => k, _ => new WorkbookPasteCell(display));
            return new WorkbookPasteChoice(value, cells);
        }).ToList();
    }

    /// <summary>
    /// Size choices (row 11) follow the pipe class each item holds in row 10, so they depend on
    /// the class path once that item has a class.
    /// </summary>
    public bool IsClassPasteDependentChoice(string rowKey, string itemKey, string display) =>
        FindRow(rowKey) is MatrixRow { DataIndex: 11, UseCombo: true } row &&
        !string.IsNullOrWhiteSpace(row.GetItemData(itemKey, 10)) &&
        row.GetItemData(itemKey, 10) != "<empty>";

    /// <summary>
    /// Writes a block of values from startRow down, one column per item key, as one bulk edit. Each
    /// cell goes through the same committing checks as a typed value; read-only or rejected cells
    /// keep their value. Returns per-cell results and the block as it now reads.
    /// </summary>
    public object PasteAiWorkbookTsv(int startRow, string[] itemKeys, string[][] block, Action checkReady)
    {
        checkReady();
        var results = new List<object>();
        var changed = new List<string>();
        var rejected = 0;
        for (var r = 0; r < block.Length && startRow + r < Rows.Count; r++)
        {
            var row = Rows[startRow + r];
            for (var c = 0; c < block[r].Length && c < itemKeys.Length; c++)
            {
                var key = itemKeys[c];
                var outcome = CanWrite(row, key) ? CommitCell(row, key, ReadCell(row, key), block[r][c], true) : false;
                if (outcome == true)
                    changed.Add(key);
                else if (outcome == false)
                    rejected++;
                results.Add(new
                {
                    row_index = startRow + r,
                    item_id = key,
                    requested = block[r][c],
                    actual = ReadCell(row, key),
                    status = outcome == true ? "written" : outcome == null ? "unchanged" : "rejected"
                });
            }
        }
        RaiseBulkCompleted(changed);
        var actualTsv = string.Join("\n", Enumerable.Range(0, Math.Min(block.Length, Math.Max(0, Rows.Count - startRow)))
            .Select(r => string.Join("\t", itemKeys.Select(k => ReadCell(Rows[startRow + r], k)))));
        return new { status = rejected == 0 ? "workbook_pasted" : "workbook_paste_partial", committed_cells = changed.Count, cell_results = results, actual_tsv = actualTsv };
    }

    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
        base.OnBeginningEdit(e);
        if (e.Cancel || !TryGetCell(e.Row.Item, e.Column, out var row, out var key))
            return;
        if (!CanWrite(row, key))
        {
            e.Cancel = true;
            return;
        }
        _editOld = ReadCell(row, key);
        var args = new WorkbookGridCellEditEventArgs(row, key, _editOld, _editOld, false);
        CellEditBeginning?.Invoke(this, args);
        e.Cancel = args.Cancel;
        _editing = !e.Cancel;
    }

    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        base.OnCellEditEnding(e);
        if (e.Cancel)
            return;
        _editing = false;
        if (e.EditAction != DataGridEditAction.Commit || !TryGetCell(e.Row.Item, e.Column, out var row, out var key))
            return;
        // A text box writes on commit; combo and check editors have already written their value.
        var box = e.EditingElement as TextBox ?? FindChild<TextBox>(e.EditingElement);
        var value = box?.Text ?? ReadCell(row, key);
        var outcome = CommitCell(row, key, _editOld, value, false);
        // The text box's own binding writes once more after this; it is given the value now stored.
        if (box != null)
            box.Text = outcome == false ? _editOld : ReadCell(row, key);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (!e.Handled && e.Key == Key.Delete && !_editing && !IsReadOnly)
        {
            BulkWrite(SelectedCells.Select(c => (c.Item, c.Column, "")).ToList());
            e.Handled = true;
        }
    }

    private void PasteClipboard()
    {
        if (!Clipboard.ContainsText() || CurrentCell.Column == null)
            return;
        var lines = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var startRow = Items.IndexOf(CurrentCell.Item);
        var columns = Columns.OrderBy(c => c.DisplayIndex).ToList();
        var startColumn = columns.IndexOf(CurrentCell.Column);
        if (startRow < 0 || startColumn < 0)
            return;
        var cells = new List<(object, DataGridColumn, string)>();
        for (var r = 0; r < lines.Length && startRow + r < Items.Count; r++)
        {
            var values = lines[r].Split('\t');
            for (var c = 0; c < values.Length && startColumn + c < columns.Count; c++)
                cells.Add((Items[startRow + r], columns[startColumn + c], values[c]));
        }
        BulkWrite(cells);
    }

    private void BulkWrite(IList<(object Item, DataGridColumn Column, string Value)> cells)
    {
        if (cells.Count == 0)
            return;
        var changed = new List<string>();
        foreach (var (item, column, value) in cells)
            if (TryGetCell(item, column, out var row, out var key) && CanWrite(row, key) &&
                CommitCell(row, key, ReadCell(row, key), value, true) == true)
                changed.Add(key);
        RaiseBulkCompleted(changed);
    }

    private void RaiseBulkCompleted(List<string> changedKeys) =>
        BulkEditCompleted?.Invoke(this, new WorkBookGridBulkEditEventArgs(
            changedKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList()));

    /// <summary>Null when nothing changed, false when the committing handlers cancelled.</summary>
    private bool? CommitCell(MatrixRow row, string key, string oldValue, string value, bool bulk)
    {
        // Blank or whitespace input is stored as the "<empty>" marker, as ShapeWinGrid does.
        value = string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
        var args = new WorkbookGridCellEditEventArgs(row, key, oldValue, value, bulk);
        CellEditCommitting?.Invoke(this, args);
        if (args.Cancel)
        {
            if (ReadCell(row, key) != oldValue)
                WriteCell(row, key, oldValue);
            return false;
        }
        if (args.NewValue == oldValue && ReadCell(row, key) == oldValue)
            return null;
        WriteCell(row, key, args.NewValue);
        CellEditCommitted?.Invoke(this, new WorkbookGridCellEditEventArgs(row, key, oldValue, args.NewValue, bulk));
        return true;
    }

    private bool CanWrite(MatrixRow row, string key) =>
        !IsReadOnly && !row.IsReadOnlyFor(key) && (_write != null || !row.IsVirtualReadOnly) &&
        GetItemKeys().Contains(key, StringComparer.OrdinalIgnoreCase);

    private string ReadCell(MatrixRow row, string key) => _read != null ? _read(row, key) ?? "" : row[key] ?? "";

    private void WriteCell(MatrixRow row, string key, string value)
    {
        if (_write == null)
        {
            row[key] = value;
            return;
        }
        _write(row, key, value);
        row.NotifyCellChanged(key);
    }

    private MatrixRow? FindRow(string rowKey) =>
        Rows.FirstOrDefault(r => r.DataIndex.ToString(CultureInfo.InvariantCulture) == rowKey);

    private bool TryGetCell(object item, DataGridColumn column, out MatrixRow row, out string key)
    {
        row = item as MatrixRow;
        key = column?.Header as string;
        return row != null && key != null && Columns.IndexOf(column) >= FrozenCount;
    }

    private sealed class ExternalCellConverter(Func<MatrixRow, string, string> read, string key) : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values.Length > 0 && values[0] is MatrixRow row ? read(row, key) ?? "" : "";

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

/// <summary>One value a combo or check row accepts, with the text each item shows for it.</summary>
public sealed record WorkbookPasteChoice(string Label, IReadOnlyDictionary<string, WorkbookPasteCell> Cells);

public sealed record WorkbookPasteCell(string Display);

/// <summary>Read-only result grid of a workbook: values are formatted by each row's quantity.</summary>
public class WorkBookGridResult : WorkbookGridBase
{
    private Func<string, DataGridColumn> ResultColumn => key =>
        DataGridColumnFactory.MakeIndexedFormattedValueColumn(key, key, null, null);

    public WorkBookGridResult()
    {
        IsReadOnly = true;
    }

    public void SetData(IList<MatrixRow> rows, params IEnumerable<string> itemKeys) =>
        SetRowsAndColumns(rows, itemKeys, ResultColumn);

    /// <summary>Rebuilds the item columns in the given order, keeping the rows.</summary>
    public void SetColumns(IEnumerable<string> itemKeys) => BuildColumns(itemKeys, ResultColumn);

    public void ConfigureWidths(double labelWidth, double unitWidth = 0) =>
        SetWidths(labelWidth, unitWidth, secondForAll: false);
}
