/*
 * Draws a spreadsheet-like grid of rows and columns by hand. One element paints every body cell
 * inside a scroll viewer, and a separate header element paints the column headers, shifting itself
 * by the body's horizontal scroll offset. A canvas above the body hosts a single text or combo
 * editor and a hover drop-down button. Rows come from any IList and columns from
 * ShapeWinGridColumn objects that read and write each cell as a string; change notifications from
 * the list and its rows trigger repaints. Selection is an anchor/active rectangle, optionally
 * replaced by a set of single cells, with row -1 meaning the header row. Editing, paste and delete
 * all write through one commit routine that raises cancellable events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Controls;

namespace OBLELIX.Helpers;

/// <summary>
/// Hosts the whole grid. Its nested header and table surfaces call back into its private members
/// for hit testing, selection and painting, so the layout math lives only in this class.
/// </summary>
public sealed class ShapeWinGrid : UserControl, IDisposable
{
    /// <summary>
    /// Default sizes in device-independent pixels. ComboButtonWidth is also the width of the header
    /// sort button and the text padding reserved at the right of cells that show a button.
    /// </summary>
    private const double DefaultRowHeight = 20;
    private const double DefaultHeaderHeight = 40;
    private const double DefaultRowHeaderWidth = 20;
    private const double ComboButtonWidth = 18;
    /// <summary>
    /// Holds only the columns accepted by SetColumns. Every column index elsewhere indexes this
    /// list, hidden columns included, so hiding a column never shifts the indices.
    /// </summary>
    private readonly List<ShapeWinGridColumn> _columns = [];
    /// <summary>
    /// Indices into _columns. Hidden columns keep their place but contribute zero width, and they
    /// count as read-only, so they are never edited.
    /// </summary>
    private readonly HashSet<int> _hiddenColumns = [];
    private readonly Grid _contentHost;
    private readonly TableSurface _surface;
    private readonly HeaderSurface _headerSurface;
    private readonly RowDefinition _headerRow;
    private readonly Canvas _editorLayer;
    private readonly ScrollViewer _scrollViewer;
    private readonly GridRowScroll _rowScroll;
    private readonly Button _comboHoverButton;
    /// <summary>
    /// Starts as an empty array so Count and indexing work before SetRows. SetRows also replaces a
    /// null argument with an empty array.
    /// </summary>
    private System.Collections.IList _rows = Array.Empty<object>();
    private INotifyCollectionChanged? _observableRows;
    private System.ComponentModel.IBindingList? _tableBindingList;
    /// <summary>
    /// Rows whose PropertyChanged handler is attached. The set prevents attaching the same handler
    /// twice when a collection change makes the code re-scan the list.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _subscribedRows = [];
    /// <summary>
    /// Per-cell read-only overrides keyed by row and column position, not by row object.
    /// SetColumns, SetRows and ResetCellReadOnly drop them all.
    /// </summary>
    private readonly Dictionary<(int Row, int Column), bool> _cellReadOnly = new();
    /// <summary>
    /// At most one editor exists at a time. _editingRow and _editingColumn give its cell and are -1
    /// while no editor is open.
    /// </summary>
    private FrameworkElement? _activeEditor;
    private int _editingRow = -1;
    private int _editingColumn = -1;
    /// <summary>
    /// Set while CommitEditor runs. Both CommitEditor and Editor_LostKeyboardFocus return early
    /// while it is set.
    /// </summary>
    private bool _committingEditor;
    private bool _disposed;
    private int _sortedColumn = -1;
    /// <summary>
    /// The selection rectangle. The anchor is where a selection started; the active cell moves with
    /// keys and drags. Row -1 means the column header row, and all four values at -1 mean nothing
    /// is selected.
    /// </summary>
    private int _anchorRow = -1;
    private int _anchorColumn = -1;
    private int _activeRow = -1;
    private int _activeColumn = -1;
    /// <summary>
    /// The cell under the mouse, used for the hover background and to place the combo drop-down
    /// button. Both values are -1 when the mouse is over no cell.
    /// </summary>
    private int _hoverRow = -1;
    private int _hoverColumn = -1;
    /// <summary>
    /// Fallback brushes used until ApplyTheme replaces them with resources found at load time.
    /// </summary>
    private Brush _backgroundBrush = Brushes.WhiteSmoke;
    private Brush _contentBackgroundBrush = Brushes.White;
    private Brush _readOnlyBackgroundBrush = Brushes.WhiteSmoke;
    private Brush _headerBackgroundBrush = Brushes.Gainsboro;
    private Brush _gridLineBrush = Brushes.LightGray;
    private Brush _borderBrush = Brushes.Gray;
    private Brush _foregroundBrush = Brushes.Black;
    private Brush _editForegroundBrush = Brushes.Blue;
    private Brush _selectedBackgroundBrush = Brushes.LightBlue;
    private Brush _hoverBackgroundBrush = Brushes.LightGray;
    private Brush _propertyHighlightBrush = Brushes.LightYellow;
    /// <summary>
    /// Pens are rebuilt from the resolved brushes in ApplyTheme and frozen there.
    /// </summary>
    private Pen _gridPen = new Pen(Brushes.LightGray, 1);
    private Pen _borderPen = new Pen(Brushes.Gray, 1);

    /// <summary>
    /// When true, column 0 of every row in the selection's row range gets the highlight brush, even
    /// when column 0 itself is not selected.
    /// </summary>
    public bool HighlightSelectedRowProperty { get; set; } = false;


public double RowHeight { get; set; } = DefaultRowHeight;
public double HeaderHeight { get; set; } = DefaultHeaderHeight;
public double RowHeaderWidth { get; set; } = DefaultRowHeaderWidth;
public bool ShowColumnHeaders { get; set; } = true;
    /// <summary>
    /// When not null, this set overrides the rectangle: IsSelected only checks membership, and
    /// GetSelection reports the set's bounding box.
    /// </summary>
    private HashSet<(int Row, int Column)>? _disjointSelection;
    public bool AllowDisjointSelection { get; set; } = false;
    private bool _allowSorting;
    /// <summary>
    /// Changing the flag at once shows or hides the hover sort button and repaints the headers,
    /// because both depend on it.
    /// </summary>
    public bool AllowSorting
    {
        get => _allowSorting;
        set
        {
            // Returns early when the value is unchanged, which avoids a needless header refresh.
            if (_allowSorting == value) return;
            _allowSorting = value;
            _headerSurface?.RefreshSortButton();
            _headerSurface?.InvalidateVisual();
        }
    }
    private bool _sortDescending;
    /// <summary>
    /// Only records which column shows the sort arrow; no rows are reordered here. An index outside
    /// the column list clears the indicator, for example -1 or an index equal to ColumnCount.
    /// </summary>
    public void SetSortIndicator(int columnIndex, bool descending = false)
    {
        _sortedColumn = columnIndex >= 0 && columnIndex < _columns.Count ? columnIndex : -1;
        _sortDescending = descending;
        _headerSurface.RefreshSortButton();
        _headerSurface.InvalidateVisual();
    }
    /// <summary>
    /// Active cell indices. Both are -1 when nothing is selected; the row is also -1 while the
    /// header row is active.
    /// </summary>
    public int CurrentRowIndex => _activeRow;
    public int CurrentColumnIndex => _activeColumn;
    public void CommitPendingEdit() => CommitEditor();
    public void ClearSelectedCells() => ClearSelection();
    /// <summary>
    /// A row counts as selected when any of its cells is selected, tested cell by cell, so the cost
    /// is rows times columns. Header row -1 is never returned.
    /// </summary>
    public int[] GetSelectedRowIndices() => Enumerable.Range(0, _rows.Count).Where(r => Enumerable.Range(0, _columns.Count).Any(c => IsSelected(r, c))).ToArray();
    /// <summary>
    /// Replaces any selection with a single cell. SetSelection ignores invalid or hidden positions,
    /// so the scroll goes to whatever active cell exists afterwards, if any.
    /// </summary>
    public void SelectCell(int row, int column = 0)
    {
        SetSelection(row, column, false);
        if (HasSelection) ScrollCellIntoView(_activeRow, _activeColumn);
    }
    /// <summary>
    /// Selects rows by marking one cell per row in the first visible column. Out-of-range indices
    /// are dropped and duplicates removed, then rows are sorted. For indices {5, 2, 2, 99} with 10
    /// rows and column 0 visible, rows 2 and 5 are selected at column 0, and row 2 is scrolled into
    /// view.
    /// </summary>
    public void SelectRows(IEnumerable<int> indices)
    {
        var rows = indices.Where(r => r >= 0 && r < _rows.Count).Distinct().OrderBy(r => r).ToArray();
        // FirstOrDefault with a default of -1 yields -1 when there are no columns or all of them
        // are hidden.
        var column = Enumerable.Range(0, _columns.Count).FirstOrDefault(IsColumnVisible, -1);
        if (rows.Length == 0 || column < 0) { ClearSelection(); return; }
        // SetSelection clears _disjointSelection, so it must run before the set is assigned. It
        // also makes the first row both anchor and active.
        SetSelection(rows[0], column, false);
        _disjointSelection = rows.Select(r => (r, column)).ToHashSet();
        ScrollCellIntoView(rows[0], column);
        _surface.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Handles Ctrl+click toggling. The first toggle turns the current rectangle into explicit
    /// cells so they stay selected; then the clicked cell is added or removed. Removing the last
    /// cell clears the selection.
    /// </summary>
    private void ToggleSelectedCell(int row, int column)
    {
        // A selection whose anchor or active row is the header row is cleared first, so header
        // cells are not carried into the set.
        if (HasSelection && (_anchorRow < 0 || _activeRow < 0))
            ClearSelection();
        if (_disjointSelection is null)
        {
            _disjointSelection = [];
            if (HasSelection)
            {
                GetSelection(out var minR, out var maxR, out var minC, out var maxC);
                // Hidden columns inside the rectangle are skipped, so the set lists only visible
                // cells.
                for (int r2 = minR; r2 <= maxR; r2++)
                    for (int c2 = minC; c2 <= maxC; c2++)
                        if (IsColumnVisible(c2)) _disjointSelection.Add((r2, c2));
            }
        }
        // HashSet.Add returns false for a cell that is already present, which turns this into a
        // toggle.
        if (!_disjointSelection.Add((row, column)))
            _disjointSelection.Remove((row, column));
        if (_disjointSelection.Count == 0) { ClearSelection(); return; }
        // The toggled cell becomes both anchor and active, so a later Shift-click or arrow key
        // starts from it. SetSelection then discards the disjoint set.
        _anchorRow = _activeRow = row;
        _anchorColumn = _activeColumn = column;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _surface.InvalidateVisual();
        _headerSurface.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// CellEditBeginning can cancel opening an editor. Its old and new values are both the cell's
    /// current text.
    /// </summary>
    public event EventHandler<ShapeWinGridCellEditEventArgs>? CellEditBeginning;
    public event EventHandler? SelectionChanged;
    public event Action<int>? ColumnHeaderClicked;
    private bool _dragSelecting;
    public bool CopyColumnHeaders { get; set; }
    /// <summary>
    /// CellEditCommitting can cancel a write or change NewValue before the column stores it.
    /// CellEditCommitted follows only a successful write.
    /// </summary>
    public event EventHandler<ShapeWinGridCellEditEventArgs>? CellEditCommitting;
    public event EventHandler<ShapeWinGridCellEditEventArgs>? CellEditCommitted;
    /// <summary>
    /// Raised once after a paste or delete with the set of cells that were actually written, and
    /// only when that set is not empty.
    /// </summary>
    public event EventHandler<ShapeWinGridBulkEditEventArgs>? BulkEditCompleted;
    public bool ShowRowHeaders { get; set; }
    public ScrollViewer BodyScrollViewer => _scrollViewer;
    public int RowCount => _rows.Count;
    public int ColumnCount => _columns.Count;
    public IReadOnlyList<ShapeWinGridColumn> Columns => _columns;

    /// <summary>
    /// Builds a two-row layout: the header surface in the top row, sized by _headerRow, and the
    /// scroll viewer in the bottom row. The viewer's content stacks the editor canvas over the
    /// table surface. CanContentScroll is false so the viewer scrolls in pixels, which matches the
    /// pixel offsets ScrollCellIntoView compares against.
    /// </summary>
    public ShapeWinGrid()
    {
        // Focusable so the grid itself receives keys for navigation and typing when no editor is
        // open.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        FontSize = 12;
        FontWeight = FontWeights.Normal;

        _surface = new TableSurface(this);
        _headerSurface = new HeaderSurface(this);
        _headerRow = new RowDefinition { Height = new GridLength(HeaderHeight) };
        _editorLayer = new Canvas { Background = null };
        // The combo hover button never takes focus, so clicking it does not pull focus from the
        // grid before the editor opens.
        _comboHoverButton = new Button { Width = ComboButtonWidth, Height = RowHeight, Content = "▼", Padding = new Thickness(0), Visibility = Visibility.Collapsed, Focusable = false };
        _comboHoverButton.Click += ComboHoverButton_Click;
        _comboHoverButton.MouseLeave += ComboHoverButton_MouseLeave;

        _contentHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _contentHost.Children.Add(_surface);
        _contentHost.Children.Add(_editorLayer);
        // The hover combo button sits on the editor canvas, over the painted cell, so it scrolls
        // with the body.
        _editorLayer.Children.Add(_comboHoverButton);

        _scrollViewer = new ScrollViewer
        {
            Content = _contentHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            CanContentScroll = false
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(_headerRow);
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(_headerSurface);
        Grid.SetRow(_scrollViewer, 1);
        grid.Children.Add(_scrollViewer);
        _scrollViewer.ScrollChanged += OnBodyScrollChanged;
        // GridRowScroll gets the row height as a getter and UpdateExtent as a callback, so it
        // reads the current RowHeight when it needs it rather than a copied value.
        _rowScroll = new GridRowScroll(this, _scrollViewer, () => RowHeight, UpdateExtent);
        Content = grid;

        // Copy and Paste are enabled only while a selection exists. OnPreviewKeyDown also handles
        // Ctrl+C and Ctrl+V directly.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (_, _) => CopySelection(), (_, e) => e.CanExecute = HasSelection));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (_, _) => PasteSelection(), (_, e) => e.CanExecute = HasSelection));
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewTextInput += OnPreviewTextInput;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Replaces all columns. Entries that are null, have zero or negative width, or lack a property
    /// name are skipped, so indices refer to the accepted columns only. The hidden set, read-only
    /// overrides, sort indicator and selection are reset because they are all index-based.
    /// </summary>
    public void SetColumns(IEnumerable<ShapeWinGridColumn> columns)
    {
        // Commits any open edit while the old columns still exist.
        CommitEditor();
        _hiddenColumns.Clear();
        _columns.Clear();
        _sortedColumn = -1;
        if (columns is not null)
            foreach (var column in columns)
                if (column is not null && column.Width > 0 && !string.IsNullOrWhiteSpace(column.PropertyName)) _columns.Add(column);
        _cellReadOnly.Clear();
        ClearSelection();
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Does nothing for an out-of-range index or when the state already matches. Otherwise it
    /// commits any edit and clears the selection, because either could refer to the column that
    /// changes.
    /// </summary>
    public void SetColumnVisible(int columnIndex, bool visible)
    {
        if (columnIndex < 0 || columnIndex >= _columns.Count || IsColumnVisible(columnIndex) == visible) return;
        CommitEditor();
        if (visible) _hiddenColumns.Remove(columnIndex); else _hiddenColumns.Add(columnIndex);
        ClearSelection();
        _hoverRow = _hoverColumn = -1;
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    public bool IsColumnVisible(int columnIndex) => columnIndex >= 0 && columnIndex < _columns.Count && !_hiddenColumns.Contains(columnIndex);
    private double VisibleColumnWidth(int columnIndex) => IsColumnVisible(columnIndex) ? _columns[columnIndex].Width : 0;

    /// <summary>
    /// Steps from columnIndex in the given direction (+1 or -1) to the nearest visible column, or
    /// returns columnIndex unchanged at the edge. With columns 0 to 3 and column 2 hidden,
    /// NextVisibleColumn(1, 1) returns 3, and NextVisibleColumn(3, 1) also returns 3.
    /// </summary>
    private int NextVisibleColumn(int columnIndex, int direction)
    {
        for (int c = columnIndex + direction; c >= 0 && c < _columns.Count; c += direction)
            if (IsColumnVisible(c)) return c;
        return columnIndex;
    }

    /// <summary>
    /// Order matters: the editor commits against the old list, handlers detach from the old list
    /// before _rows changes, and only then are they attached to the new one.
    /// </summary>
    public void SetRows(System.Collections.IList rows)
    {
        CommitEditor();
        UnsubscribeRows();
        _rows = rows ?? Array.Empty<object>();
        SubscribeRows();
        _cellReadOnly.Clear();
        ClearSelection();
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Columns are set before rows, so the row pass sees the final column list.
    /// </summary>
    public void SetData(System.Collections.IList rows, params IEnumerable<ShapeWinGridColumn> columns)
    {
        SetColumns(columns);
        SetRows(rows);
    }

    /// <summary>
    /// A null header becomes an empty string. The tooltip may be null, and then the header shows
    /// none.
    /// </summary>
    public void SetColumnHeader(int columnIndex, string header, string? toolTip = null)
    {
        if (columnIndex < 0 || columnIndex >= _columns.Count) return;
        _columns[columnIndex].Header = header ?? "";
        _columns[columnIndex].ToolTip = toolTip;
        _surface.InvalidateVisual();
        _headerSurface.InvalidateVisual();
    }

    /// <summary>
    /// Negative rows are ignored, but rows past the current count are accepted, so an override can
    /// be stored before its row exists. Making the cell being edited read-only discards the editor
    /// without committing.
    /// </summary>
    public void SetCellReadOnly(int rowIndex, int columnIndex, bool value)
    {
        if (rowIndex < 0 || columnIndex < 0 || columnIndex >= _columns.Count) return;
        if (value) _cellReadOnly[(rowIndex, columnIndex)] = true; else _cellReadOnly.Remove((rowIndex, columnIndex));
        if (_editingRow == rowIndex && _editingColumn == columnIndex && value) CancelEditor();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// A cell is read-only when its column index is invalid, the column is hidden or marked
    /// read-only, or an override exists. Row bounds are not checked here.
    /// </summary>
    public bool IsCellReadOnly(int rowIndex, int columnIndex) => columnIndex < 0 || columnIndex >= _columns.Count || !IsColumnVisible(columnIndex) || _columns[columnIndex].IsReadOnly || _cellReadOnly.ContainsKey((rowIndex, columnIndex));

    public void ResetCellReadOnly()
    {
        _cellReadOnly.Clear();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Repaints the whole body; the indices are not used.
    /// </summary>
    public void RefreshCell(int rowIndex, int columnIndex) => _surface.InvalidateVisual();
    /// <summary>
    /// Also recomputes the extent. This is needed after changes to the row-height, header or
    /// visibility properties, which neither resize nor repaint on their own.
    /// </summary>
    public void RefreshAll()
    {
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Detaches every handler this control attached, discards any open editor without committing,
    /// and removes the content.
    /// </summary>
    public void Dispose()
    {
        _rowScroll.Dispose();
        if (_disposed) return;
        _disposed = true;
        CancelEditor();
        UnsubscribeRows();
        _comboHoverButton.Click -= ComboHoverButton_Click;
        _comboHoverButton.MouseLeave -= ComboHoverButton_MouseLeave;
        PreviewKeyDown -= OnPreviewKeyDown;
        PreviewTextInput -= OnPreviewTextInput;
        Loaded -= OnLoaded;
        _scrollViewer.ScrollChanged -= OnBodyScrollChanged;
        _headerSurface.CloseToolTip();
        Content = null;
    }

    /// <summary>
    /// Theme brushes are resolved once the control is loaded, when resource lookup can reach its
    /// ancestors. A later theme change is only picked up if Loaded fires again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyTheme();
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Several fields share a key: the background, read-only background and header background all
    /// come from DataGridBackgroundBrush. The highlight used by HighlightSelectedRowProperty comes
    /// from DataGridHeaderBackgroundBrush.
    /// </summary>
    private void ApplyTheme()
    {
        _backgroundBrush = ResolveBrush("DataGridBackgroundBrush", Brushes.WhiteSmoke);
        _contentBackgroundBrush = ResolveBrush("WinContentBackgroundBrush", Brushes.White);
        _readOnlyBackgroundBrush = ResolveBrush("DataGridBackgroundBrush", Brushes.WhiteSmoke);
        _headerBackgroundBrush = ResolveBrush("DataGridBackgroundBrush", Brushes.WhiteSmoke);
        _gridLineBrush = ResolveBrush("DataGridGridLineBrush", Brushes.LightGray);
        _borderBrush = ResolveBrush("DataGridBorderBrush", Brushes.Gray);
        _foregroundBrush = ResolveBrush("BasicForegroundBrush", Brushes.Black);
        _editForegroundBrush = ResolveBrush("WinContentEditTextBrush", Brushes.Blue);
        _selectedBackgroundBrush = ResolveBrush("DataGridSelectedBackgroundBrush", Brushes.LightBlue);
        _hoverBackgroundBrush = ResolveBrush("DataGridHoverBackgroundBrush", Brushes.LightGray);
        _propertyHighlightBrush = ResolveBrush("DataGridHeaderBackgroundBrush", Brushes.LightYellow);
        _gridPen = new Pen(_gridLineBrush, 1);
        _borderPen = new Pen(_borderBrush, 1);
        // Frozen pens can be reused on every render without change tracking.
        if (_gridPen.CanFreeze) _gridPen.Freeze();
        if (_borderPen.CanFreeze) _borderPen.Freeze();
        Background = _contentBackgroundBrush;
        _scrollViewer.Background = _contentBackgroundBrush;
        if (Application.Current?.TryFindResource("GridComboHoverButtonStyle") is Style s) _comboHoverButton.Style = s;
    }

    /// <summary>
    /// Searches the control's own resource chain first, then the application resources, then uses
    /// the fallback. A resource under the key that is not a Brush counts as missing.
    /// </summary>
    private Brush ResolveBrush(string key, Brush fallback)
        => TryFindResource(key) as Brush ?? Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Attaches PropertyChanged to each row that supports it, plus list-level handlers when the
    /// list implements INotifyCollectionChanged or IBindingList. A list that implements both gets
    /// both handlers.
    /// </summary>
    private void SubscribeRows()
    {
        foreach (var row in _rows)
            if (row is INotifyPropertyChanged notifier && _subscribedRows.Add(notifier))
                notifier.PropertyChanged += Row_PropertyChanged;
        _observableRows = _rows as INotifyCollectionChanged;
        if (_observableRows is not null)
            _observableRows.CollectionChanged += Rows_CollectionChanged;
        _tableBindingList = _rows as System.ComponentModel.IBindingList;
        if (_tableBindingList is not null)
            _tableBindingList.ListChanged += Rows_ListChanged;
    }

    /// <summary>
    /// Detaches everything SubscribeRows and Rows_CollectionChanged attached, so the old list and
    /// its rows hold no handler references to this control.
    /// </summary>
    private void UnsubscribeRows()
    {
        if (_tableBindingList is not null)
        {
            _tableBindingList.ListChanged -= Rows_ListChanged;
            _tableBindingList = null;
        }
        if (_observableRows is not null)
        {
            _observableRows.CollectionChanged -= Rows_CollectionChanged;
            _observableRows = null;
        }
        foreach (var row in _subscribedRows)
            row.PropertyChanged -= Row_PropertyChanged;
        _subscribedRows.Clear();
    }

    /// <summary>
    /// An ItemChanged event only needs a repaint. Any other binding-list change, such as an add,
    /// delete, move or reset, is handled as a full collection reset.
    /// </summary>
    private void Rows_ListChanged(object? sender, ListChangedEventArgs e)
    {
        if (e.ListChangedType == ListChangedType.ItemChanged)
        {
            _surface.InvalidateVisual();
            return;
        }
        Rows_CollectionChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Ignores the event details and re-syncs: it detaches from rows no longer in the list,
    /// attaches to new ones, and drops selection that points past the end. The Contains scan inside
    /// the loop makes this quadratic in the row count.
    /// </summary>
    private void Rows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var row in _subscribedRows.ToList())
            if (!_rows.Cast<object>().Contains(row))
            {
                row.PropertyChanged -= Row_PropertyChanged;
                _subscribedRows.Remove(row);
            }
        foreach (var row in _rows)
            if (row is INotifyPropertyChanged notifier && _subscribedRows.Add(notifier))
                notifier.PropertyChanged += Row_PropertyChanged;
        // Only a rectangle that reaches past the end is cleared. If rows were removed in front of
        // it, the same indices now mark other rows, and read-only overrides also stay by index.
        if (_activeRow >= _rows.Count || _anchorRow >= _rows.Count) ClearSelection();
        // Disjoint cells past the new end are removed one by one, leaving the rest in place.
        _disjointSelection?.RemoveWhere(cell => cell.Row >= _rows.Count);
        UpdateExtent();
        _surface.InvalidateVisual();
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e) => _surface.InvalidateVisual();
    /// <summary>
    /// Always 0: the column headers are painted by the separate header surface, not inside the
    /// body.
    /// </summary>
    private double HeaderOffset => 0;
    private double RowHeaderOffset => ShowRowHeaders ? RowHeaderWidth : 0;
    /// <summary>
    /// Sum of the visible widths; hidden columns add 0 through VisibleColumnWidth.
    /// </summary>
    private double TotalColumnWidth => Enumerable.Range(0, _columns.Count).Sum(VisibleColumnWidth);

    /// <summary>
    /// Sizes the header row and the three body layers from the current settings. The width is at
    /// least 1 so the surface never collapses. For three visible columns of 80 and row headers of
    /// 20, the width is 260.
    /// </summary>
    private void UpdateExtent()
    {
        _headerRow.Height = new GridLength(ShowColumnHeaders ? HeaderHeight : 0);
        _headerSurface.Visibility = ShowColumnHeaders ? Visibility.Visible : Visibility.Collapsed;
        _headerSurface.RefreshSortButton();
        _headerSurface.InvalidateVisual();
        var width = Math.Max(1, RowHeaderOffset + TotalColumnWidth);
        // The raw row total passed in is rows times RowHeight, for example 2000 for 100 rows of
        // 20; GridRowScroll.ExtentHeight turns it into the final height.
        var height = GridRowScroll.ExtentHeight(_scrollViewer, _rows.Count * RowHeight, RowHeight);
        _surface.Width = width;
        _surface.Height = height;
        _contentHost.Width = width;
        _contentHost.Height = height;
        _editorLayer.Width = width;
        _editorLayer.Height = height;
    }

    /// <summary>
    /// Returns a cell rectangle in body coordinates. Its x is the row header width plus the widths
    /// of the visible columns to the left. With row headers of 20 and columns of 80, 60 and 100
    /// where column 1 is hidden, column 2 starts at x 100, and row 3 starts at y 60. A hidden
    /// column yields a zero-width rectangle.
    /// </summary>
    private Rect GetCellRect(int rowIndex, int columnIndex)
    {
        double x = RowHeaderOffset;
        for (int i = 0; i < columnIndex; i++) x += VisibleColumnWidth(i);
        return new Rect(x, HeaderOffset + rowIndex * RowHeight, VisibleColumnWidth(columnIndex), RowHeight);
    }

    /// <summary>
    /// Inverse of GetCellRect. The row is y divided by RowHeight and truncated, so y 45 gives row 2
    /// at height 20. The column is found by subtracting visible widths until x falls inside one.
    /// Points left of the data, below the last row or right of the last column return false.
    /// </summary>
    private bool HitTestCell(Point point, out int rowIndex, out int columnIndex)
    {
        rowIndex = columnIndex = -1;
        if (point.Y < HeaderOffset || point.X < RowHeaderOffset) return false;
        rowIndex = (int)((point.Y - HeaderOffset) / RowHeight);
        if (rowIndex < 0 || rowIndex >= _rows.Count) return false;
        double x = point.X - RowHeaderOffset;
        for (int i = 0; i < _columns.Count; i++)
            if (IsColumnVisible(i))
            {
                if (x < _columns[i].Width) { columnIndex = i; return true; }
                x -= _columns[i].Width;
            }
        return false;
    }

    /// <summary>
    /// Header hit test in unscrolled content coordinates. Callers must add the horizontal scroll
    /// offset first, as TryGetColumn does.
    /// </summary>
    private bool HitTestColumnHeader(Point point, out int columnIndex)
    {
        columnIndex = -1;
        if (!ShowColumnHeaders || point.Y < 0 || point.Y >= HeaderHeight || point.X < RowHeaderOffset) return false;
        double x = point.X - RowHeaderOffset;
        for (int i = 0; i < _columns.Count; i++)
            if (IsColumnVisible(i))
            {
                if (x >= 0 && x < _columns[i].Width) { columnIndex = i; return true; }
                x -= _columns[i].Width;
            }
        return false;
    }

    /// <summary>
    /// Resolves a drag position to a cell in either area. Over the header it returns the column
    /// with row -1. Elsewhere only points inside the body viewport count, so dragging outside the
    /// viewport leaves the selection as it was.
    /// </summary>
    private bool TryGetSelectionCell(MouseEventArgs e, out int row, out int column)
    {
        row = -1;
        column = -1;
        var headerPoint = e.GetPosition(_headerSurface);
        if (ShowColumnHeaders && headerPoint.Y >= 0 && headerPoint.Y < HeaderHeight)
            return _headerSurface.TryGetColumn(headerPoint, out column);
        var point = e.GetPosition(_scrollViewer);
        if (point.X < 0 || point.X >= _scrollViewer.ViewportWidth || point.Y < 0 || point.Y >= _scrollViewer.ViewportHeight) return false;
        return HitTestCell(e.GetPosition(_surface), out row, out column);
    }

    /// <summary>
    /// Opens an editor over the cell after committing any earlier one. Read-only is checked again
    /// after CellEditBeginning, because handlers may mark the cell read-only or cancel.
    /// </summary>
    private void BeginEdit(int rowIndex, int columnIndex, bool selectAll)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count || columnIndex < 0 || columnIndex >= _columns.Count || IsCellReadOnly(rowIndex, columnIndex)) return;
        CommitEditor();
        var row = _rows[rowIndex];
        var column = _columns[columnIndex];
        // GetValue yields the displayed string. The same string is the editor's starting value and
        // its Tag.
        var before = column.GetValue(row);
        var args = new ShapeWinGridCellEditEventArgs(row, rowIndex, columnIndex, column, before, before, false);
        CellEditBeginning?.Invoke(this, args);
        if (args.Cancel || IsCellReadOnly(rowIndex, columnIndex)) return;

        var rect = GetCellRect(rowIndex, columnIndex);
        _comboHoverButton.Visibility = Visibility.Collapsed;
        // Combo editors are not editable, so the value can only come from the items source.
        // Setting SelectedItem to the current text selects something only when the source contains
        // an equal item.
        if (column.EditorType == ShapeWinGridType.ComboBox)
        {
            var combo = new ComboBox
            {
                ItemsSource = column.GetItemsSource(row),
                SelectedItem = before,
                Text = before,
                IsEditable = false,
                IsDropDownOpen = false,
                FontSize = FontSize,
                Background = _contentBackgroundBrush,
                Tag = before
            };
            // A style from the application resources replaces the local look. Without it, the
            // column's font weight, alignment and edit colour are applied directly.
            if (Application.Current.TryFindResource("DataGridComboBoxStyle") is Style comboStyle)
                combo.Style = comboStyle;
            else
            {
                combo.Foreground = _editForegroundBrush;
                combo.FontWeight = column.FontWeight;
                combo.HorizontalContentAlignment = column.TextAlignment == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                combo.VerticalContentAlignment = VerticalAlignment.Center;

            }
            // Columns with ComboButtonOnLeft set local values for alignment, weight and colours,
            // which override the style's setters even when the style was applied.
            if (column.ComboButtonOnLeft)
            {
                combo.HorizontalContentAlignment = HorizontalAlignment.Left;
                combo.FontWeight = column.FontWeight;
                combo.Foreground = _editForegroundBrush;
                combo.Background = _contentBackgroundBrush;
            }


            // A combo commits when its drop-down closes, whichever way it closes.
            combo.DropDownClosed += Combo_DropDownClosed;
            combo.PreviewKeyDown += Editor_PreviewKeyDown;
            _activeEditor = combo;
        }
        else
        {
            // The "<empty>" marker shown for empty values is cleared, so the box starts empty.
            var text = new TextBox
            {
                Text = before == "<empty>" ? "" : before,
                FontSize = FontSize,
                FontWeight = column.FontWeight,
                Foreground = _editForegroundBrush,
                CaretBrush = _editForegroundBrush,
                Background = _contentBackgroundBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                HorizontalContentAlignment = column.TextAlignment == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = before
            };
            text.PreviewKeyDown += Editor_PreviewKeyDown;
            // Losing focus commits later on the dispatcher, so clicking elsewhere keeps the typed
            // value.
            text.LostKeyboardFocus += Editor_LostKeyboardFocus;
            _activeEditor = text;
        }

        _editingRow = rowIndex;
        _editingColumn = columnIndex;
        // The editor is placed at the cell rectangle in body coordinates. The canvas scrolls with
        // the body, so no scroll offset is applied.
        Canvas.SetLeft(_activeEditor, rect.Left);
        Canvas.SetTop(_activeEditor, rect.Top);
        _activeEditor.Width = Math.Max(1, rect.Width);
        _activeEditor.Height = Math.Max(1, rect.Height);
        _editorLayer.Children.Add(_activeEditor);
        _activeEditor.Focus();
        Keyboard.Focus(_activeEditor);
        if (_activeEditor is ComboBox comboEditor)
        {
            // Opening the drop-down is deferred to Loaded priority, after layout has placed the
            // combo. The reference check skips it if the editor was replaced or removed in
            // between.
            Dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(_activeEditor, comboEditor)) return;
                comboEditor.Focus();
                Keyboard.Focus(comboEditor);
                comboEditor.IsDropDownOpen = true;
            }, DispatcherPriority.Loaded);
        }
        else if (_activeEditor is TextBox textEditor && selectAll) textEditor.SelectAll();
    }

    /// <summary>
    /// Reads the editor's text, removes the editor, then writes the value, so nothing during the
    /// write can find an open editor. With moveDown, used for Enter in a text box, the selection
    /// moves down one row only if the write succeeded and a next row exists. Focus returns to the
    /// grid either way.
    /// </summary>
    private void CommitEditor(bool moveDown = false)
    {
        if (_activeEditor is null || _committingEditor) return;
        _committingEditor = true;
        var row = _editingRow;
        var column = _editingColumn;
        // A combo yields the selected item's text or else its Text; a text box yields its Text;
        // both default to an empty string.
        var value = _activeEditor is ComboBox combo ? combo.SelectedItem?.ToString() ?? combo.Text ?? "" : _activeEditor is TextBox text ? text.Text ?? "" : "";
        RemoveEditor();
        // Indices are checked again because the rows or columns may have changed while the editor
        // was open.
        bool committed = row >= 0 && row < _rows.Count && column >= 0 && column < _columns.Count && CommitValue(row, column, value, false);
        _committingEditor = false;
        if (moveDown)
        {
            if (committed && row + 1 < _rows.Count) { SetSelection(row + 1, column); ScrollCellIntoView(row + 1, column); }
            Focus();
            Keyboard.Focus(this);
        }
    }

    /// <summary>
    /// Discards the editor without writing and returns focus to the grid, so key navigation
    /// continues.
    /// </summary>
    private void CancelEditor()
    {
        if (_activeEditor is null) return;
        RemoveEditor();
        _surface.InvalidateVisual();
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Shows the drop-down button at the right edge of a hovered, editable combo cell, narrowed
    /// when the cell is thinner than the button; otherwise hides it. The indices go into Tag for
    /// the click handler. For a cell spanning x 100 to 180, the button spans 162 to 180.
    /// </summary>
    private void UpdateComboHoverButton(int rowIndex, int columnIndex)
    {
        if (_activeEditor is not null || rowIndex < 0 || rowIndex >= _rows.Count || columnIndex < 0 || columnIndex >= _columns.Count || _columns[columnIndex].EditorType != ShapeWinGridType.ComboBox || IsCellReadOnly(rowIndex, columnIndex))
        {
            _comboHoverButton.Visibility = Visibility.Collapsed;
            return;
        }
        var rect = GetCellRect(rowIndex, columnIndex);
        _comboHoverButton.Tag = (rowIndex, columnIndex);
        _comboHoverButton.Width = Math.Min(ComboButtonWidth, rect.Width);
        _comboHoverButton.Height = rect.Height;
        Canvas.SetLeft(_comboHoverButton, rect.Right - _comboHoverButton.Width);
        Canvas.SetTop(_comboHoverButton, rect.Top);
        _comboHoverButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Tag holds the (row, column) pair stored at hover time. If the pattern does not match,
    /// nothing happens.
    /// </summary>
    private void ComboHoverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_comboHoverButton.Tag is not (int row, int column)) return;
        SetSelection(row, column);
        BeginEdit(row, column, false);
        e.Handled = true;
    }

    /// <summary>
    /// Moving from the button back onto the surface keeps the hover; leaving both clears it.
    /// </summary>
    private void ComboHoverButton_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_surface.IsMouseOver) return;
        _hoverRow = _hoverColumn = -1;
        _comboHoverButton.Visibility = Visibility.Collapsed;
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Detaches the handlers BeginEdit attached before removing the control, so a focus loss or
    /// drop-down close on the detached editor cannot commit again.
    /// </summary>
    private void RemoveEditor()
    {
        if (_activeEditor is ComboBox combo)
        {
            combo.DropDownClosed -= Combo_DropDownClosed;
            combo.PreviewKeyDown -= Editor_PreviewKeyDown;
        }
        else if (_activeEditor is TextBox text)
        {
            text.PreviewKeyDown -= Editor_PreviewKeyDown;
            text.LostKeyboardFocus -= Editor_LostKeyboardFocus;
        }
        if (_activeEditor is not null) _editorLayer.Children.Remove(_activeEditor);
        _activeEditor = null;
        _editingRow = _editingColumn = -1;
    }

    /// <summary>
    /// The shared write path for editing, paste and delete. It returns whether the value was
    /// stored. SetValue returning false counts as a failed write and suppresses CellEditCommitted.
    /// </summary>
    private bool CommitValue(int rowIndex, int columnIndex, string value, bool isBulkEdit)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count || columnIndex < 0 || columnIndex >= _columns.Count || IsCellReadOnly(rowIndex, columnIndex))
            return false;
        var row = _rows[rowIndex];
        var column = _columns[columnIndex];
        var before = column.GetValue(row);
        // For columns using the empty marker, an empty or whitespace value is stored as "<empty>",
        // so deleting such a cell writes the marker rather than an empty string.
        var after = column.UseEmptyMarker && string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
        var args = new ShapeWinGridCellEditEventArgs(row, rowIndex, columnIndex, column, before, after, isBulkEdit);
        CellEditCommitting?.Invoke(this, args);
        if (args.Cancel) return false;
        if (!column.SetValue(row, args.NewValue)) return false;
        CellEditCommitted?.Invoke(this, args);
        _surface.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Focus returns to the grid so the arrow keys work again after an item is picked.
    /// </summary>
    private void Combo_DropDownClosed(object? sender, EventArgs e)
    {
        CommitEditor();
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Skipped during a commit. Otherwise the commit is deferred to Input priority, so the focus
    /// change finishes before the editor is removed.
    /// </summary>
    private void Editor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_committingEditor) return;
        Dispatcher.BeginInvoke(() => CommitEditor(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Escape cancels either editor. Enter commits and moves down only for text boxes, leaving
    /// Enter to the combo box itself.
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; CancelEditor(); }
        else if (e.Key == Key.Enter && sender is TextBox) { e.Handled = true; CommitEditor(true); }
    }

    /// <summary>
    /// Grid-level keys, ignored while an editor is open so typing goes to it. Arrow keys move the
    /// active cell and Shift extends from the anchor. Up from row 0 reaches header row -1 when
    /// headers are shown. Left and right skip hidden columns.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_activeEditor is not null) return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.C) { CopySelection(); e.Handled = true; return; }
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.V) { PasteSelection(); e.Handled = true; return; }
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.A) { SelectAll(); e.Handled = true; return; }
        if (!HasSelection) return;
        if (e.Key == Key.F2 || e.Key == Key.Enter) { BeginEdit(_activeRow, _activeColumn, true); e.Handled = true; return; }
        if (e.Key == Key.Delete) { DeleteSelection(); e.Handled = true; return; }
        int row = _activeRow, column = _activeColumn;
        if (e.Key == Key.Up) row--;
        else if (e.Key == Key.Down) row++;
        else if (e.Key == Key.Left) column = NextVisibleColumn(column, -1);
        else if (e.Key == Key.Right) column = NextVisibleColumn(column, 1);
        else return;
        // Keeps the row between -1 (or 0 without headers) and the last row. On an empty list the
        // upper bound is 0, which SetSelection then rejects.
        row = Math.Clamp(row, ShowColumnHeaders ? -1 : 0, Math.Max(0, _rows.Count - 1));
        column = Math.Clamp(column, 0, Math.Max(0, _columns.Count - 1));
        SetSelection(row, column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        ScrollCellIntoView(row, column);
        e.Handled = true;
    }

    /// <summary>
    /// Typing a printable character over a selected, editable text cell opens the editor and
    /// replaces the cell text with that character, with the caret at the end. The header row and
    /// combo columns are excluded, and Ctrl or Alt combinations are left to commands.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_activeEditor is not null || !HasSelection || string.IsNullOrEmpty(e.Text) || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
            return;
        if (_activeRow < 0 || _activeColumn < 0 || IsCellReadOnly(_activeRow, _activeColumn) || _columns[_activeColumn].EditorType != ShapeWinGridType.Text)
            return;
        BeginEdit(_activeRow, _activeColumn, false);
        // CellEditBeginning may have cancelled the edit; then no text box exists and the character
        // is not consumed.
        if (_activeEditor is TextBox text)
        {
            text.Text = e.Text;
            text.CaretIndex = text.Text.Length;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Pastes tab-separated clipboard text from the active cell down rows and across visible
    /// columns; lines or cells past the grid edge are dropped. For lines "a\tb" and "c" pasted at
    /// row 4, column 1, with columns 1 and 3 visible, cells (4,1), (4,3) and (5,1) are written.
    /// </summary>
    private void PasteSelection()
    {
        // The active row must be a body row; with the header row active, nothing is pasted.
        if (!HasSelection || _activeRow < 0) return;
        string text;
        // Clipboard access can throw when another process holds the clipboard; the paste is then
        // abandoned.
        try { text = Clipboard.GetText(TextDataFormat.UnicodeText); } catch { return; }
        if (string.IsNullOrEmpty(text)) return;
        // Line endings are normalised to \n and trailing empty lines are trimmed, so a final
        // newline does not paste a blank row.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        var changed = new HashSet<(int Row, int Column)>();
        // Target columns are the visible columns from the active column rightwards; hidden ones
        // are skipped, not filled.
        var columnIndices = Enumerable.Range(_activeColumn, _columns.Count - _activeColumn).Where(IsColumnVisible).ToArray();
        for (int r = 0; r < lines.Length && _activeRow + r < _rows.Count; r++)
        {
            var cells = lines[r].Split('\t');
            for (int c = 0; c < cells.Length && c < columnIndices.Length; c++)
            {
                int rowIndex = _activeRow + r, columnIndex = columnIndices[c];
                if (CommitValue(rowIndex, columnIndex, cells[c], true)) changed.Add((rowIndex, columnIndex));
            }
        }
        if (changed.Count > 0) BulkEditCompleted?.Invoke(this, new ShapeWinGridBulkEditEventArgs(changed));
    }

    /// <summary>
    /// Writes an empty value to each selected cell in the bounding box. Read-only cells fail in
    /// CommitValue and are left out of the reported set.
    /// </summary>
    private void DeleteSelection()
    {
        if (!HasSelection) return;
        GetSelection(out var minRow, out var maxRow, out var minColumn, out var maxColumn);
        var changed = new HashSet<(int, int)>();
        // Starting at row 0 or later skips the header row when it is part of the selection.
        for (int row = Math.Max(0, minRow); row <= maxRow; row++)
            for (int column = minColumn; column <= maxColumn; column++)
                if (IsSelected(row, column) && CommitValue(row, column, "", true)) changed.Add((row, column));
        if (changed.Count > 0) BulkEditCompleted?.Invoke(this, new ShapeWinGridBulkEditEventArgs(changed));
    }

    /// <summary>
    /// Copies the selection's bounding box over visible columns as tab-separated lines. Unselected
    /// cells inside the box, which occur with disjoint selections, copy as empty fields so the
    /// columns stay aligned.
    /// </summary>
    private void CopySelection()
    {
        if (!HasSelection) return;
        GetSelection(out var minRow, out var maxRow, out var minColumn, out var maxColumn);
        var columns = Enumerable.Range(minColumn, maxColumn - minColumn + 1).Where(IsColumnVisible).ToArray();
        var lines = new List<string>();
        // A header line is added when the header row is in the selection or CopyColumnHeaders is
        // set.
        if (minRow == -1 || CopyColumnHeaders)
            lines.Add(string.Join("\t", columns.Select(c => _columns[c].Header)));
        for (int row = Math.Max(0, minRow); row <= maxRow; row++)
            lines.Add(string.Join("\t", columns.Select(c => IsSelected(row, c) ? _columns[c].GetValue(_rows[row]) : "")));
        // Clipboard errors are swallowed, and the copy then has no effect.
        try { Clipboard.SetText(string.Join(Environment.NewLine, lines), TextDataFormat.UnicodeText); } catch { }
    }

    /// <summary>
    /// Only the right and bottom edges are drawn per cell. Neighbouring cells and the outer border
    /// supply the left and top lines.
    /// </summary>
    private void DrawCellLines(DrawingContext dc, Rect rect)
    {
        dc.DrawLine(_gridPen, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom));
        dc.DrawLine(_gridPen, new Point(rect.Left, rect.Bottom), new Point(rect.Right, rect.Bottom));
    }

    /// <summary>
    /// Selects the rectangle from row 0 of the first visible column to the last row of the last
    /// visible column. Hidden columns in between fall inside the rectangle but are never drawn,
    /// copied or written.
    /// </summary>
    private void SelectAll()
    {
        if (_rows.Count == 0 || _columns.Count == 0) return;
        var visible = Enumerable.Range(0, _columns.Count).Where(IsColumnVisible).ToArray();
        if (visible.Length == 0) return;
        _disjointSelection = null;
        _anchorRow = 0;
        _anchorColumn = visible[0];
        _activeRow = _rows.Count - 1;
        _activeColumn = visible[^1];
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _surface.InvalidateVisual();
        _headerSurface.InvalidateVisual();
    }

    /// <summary>
    /// -1 is a valid row (the header row) but not a valid column, so the cleared state with -1
    /// everywhere reads as no selection.
    /// </summary>
    private bool HasSelection => _anchorRow >= -1 && _anchorColumn >= 0 && _activeRow >= -1 && _activeColumn >= 0;
    private void ClearSelection()
    {
        _disjointSelection = null;
        _anchorRow = _anchorColumn = _activeRow = _activeColumn = -1;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _comboHoverButton.Visibility = Visibility.Collapsed;
        _surface.InvalidateVisual();
        _headerSurface.InvalidateVisual();
    }
    /// <summary>
    /// Moves the active cell and, unless extending an existing selection, the anchor too. Invalid
    /// rows, the header row when headers are hidden, and hidden or out-of-range columns are
    /// ignored. Any disjoint selection is dropped.
    /// </summary>
    private void SetSelection(int row, int column, bool extend = false)
    {
        if (row < -1 || (row == -1 && !ShowColumnHeaders) || row >= _rows.Count || column < 0 || column >= _columns.Count) return;
        if (!IsColumnVisible(column)) return;
        _disjointSelection = null;
        if (!extend || !HasSelection) { _anchorRow = row; _anchorColumn = column; }
        _activeRow = row;
        _activeColumn = column;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _surface.InvalidateVisual();
        _headerSurface.InvalidateVisual();
    }
    /// <summary>
    /// Returns the selection's bounding box, from the disjoint set or from the anchor and active
    /// cells. With anchor (5,3) and active (2,1), this yields rows 2 to 5 and columns 1 to 3.
    /// Callers check HasSelection first, since the cleared state gives -1 for every bound.
    /// </summary>
    private void GetSelection(out int minRow, out int maxRow, out int minColumn, out int maxColumn)
    {
        if (_disjointSelection?.Count > 0)
        {
            minRow = _disjointSelection.Min(c => c.Row);
            maxRow = _disjointSelection.Max(c => c.Row);
            minColumn = _disjointSelection.Min(c => c.Column);
            maxColumn = _disjointSelection.Max(c => c.Column);
            return;
        }
        minRow = Math.Min(_anchorRow, _activeRow); 
        maxRow = Math.Max(_anchorRow, _activeRow);
        minColumn = Math.Min(_anchorColumn, _activeColumn); 
        maxColumn = Math.Max(_anchorColumn, _activeColumn);
    }
    /// <summary>
    /// The disjoint set takes precedence; otherwise this is a point-in-rectangle test. Row -1
    /// matches whenever the rectangle reaches the header row, which is how the header surface
    /// highlights selected header cells.
    /// </summary>
    private bool IsSelected(int row, int column) { if (!HasSelection) return false; if (_disjointSelection is not null) return _disjointSelection.Contains((row, column)); GetSelection(out var minRow, out var maxRow, out var minColumn, out var maxColumn); return row >= minRow && row <= maxRow && column >= minColumn && column <= maxColumn; }

    /// <summary>
    /// Scrolls only as far as needed: to the left or top edge when the cell lies before the
    /// viewport, to the right or bottom edge when it lies past it. For a cell spanning 300 to 380
    /// in a 200-wide viewport at offset 0, the offset becomes 180.
    /// </summary>
    private void ScrollCellIntoView(int row, int column)
    {
        var rect = GetCellRect(Math.Max(0, row), column);
        if (rect.Left < _scrollViewer.HorizontalOffset) _scrollViewer.ScrollToHorizontalOffset(rect.Left);
        else if (rect.Right > _scrollViewer.HorizontalOffset + _scrollViewer.ViewportWidth) _scrollViewer.ScrollToHorizontalOffset(rect.Right - _scrollViewer.ViewportWidth);
        // Header row -1 scrolls only horizontally, using row 0 to build the rectangle.
        if (row < 0) return;
        if (rect.Top < _scrollViewer.VerticalOffset) _scrollViewer.ScrollToVerticalOffset(rect.Top);
        else if (rect.Bottom > _scrollViewer.VerticalOffset + _scrollViewer.ViewportHeight) _scrollViewer.ScrollToVerticalOffset(rect.Bottom - _scrollViewer.ViewportHeight);
    }

    /// <summary>
    /// Repaints the whole body on every invalidation: the background, optional row numbers, and
    /// each visible cell's background, lines and text, then the outer border. Background priority,
    /// from lowest to highest: column or read-only brush, per-row getter, row highlight in column
    /// 0, hover, selection.
    /// </summary>
    private void Render(DrawingContext dc)
    {
        var width = RowHeaderOffset + TotalColumnWidth;
        var height = HeaderOffset + _rows.Count * RowHeight;
        dc.DrawRectangle(_backgroundBrush, null, new Rect(0, 0, width, height));

        for (int row = 0; row < _rows.Count; row++)
        {
            if (ShowRowHeaders)
            {
                var header = new Rect(0, HeaderOffset + row * RowHeight, RowHeaderWidth, RowHeight);
                dc.DrawRectangle(_headerBackgroundBrush, null, header);
                DrawCellLines(dc, header);
                DrawText(dc, (row + 1).ToString(CultureInfo.CurrentCulture), header, TextAlignment.Center, _foregroundBrush, FontWeights.Normal);
            }

            for (int column = 0; column < _columns.Count; column++)
            {
                if (!IsColumnVisible(column)) continue;
                var rect = GetCellRect(row, column);
                var readOnly = IsCellReadOnly(row, column);

                // Read-only columns use the read-only brush and ignore Background. Cells made
                // read-only by an override keep the column brush; only their text style changes.
                var background = !_columns[column].IsReadOnly ? _columns[column].Background ?? _contentBackgroundBrush : _readOnlyBackgroundBrush;
                // The getter wins whenever it returns a brush for this row object.
                background = _columns[column].BackgroundGetter?.Invoke(_rows[row]) ?? background;

                if (HighlightSelectedRowProperty && column == 0 && HasSelection)
                {
                    GetSelection(out var minRow, out var maxRow, out var minColumn, out var maxColumn);
                    if (row >= minRow && row <= maxRow)
                        background = _propertyHighlightBrush;
                }
                if (row == _hoverRow && column == _hoverColumn)
                    background = _hoverBackgroundBrush;
                if (IsSelected(row, column))
                    background = _selectedBackgroundBrush;
                dc.DrawRectangle(background, null, rect);
                DrawCellLines(dc, rect);
                // A column Foreground wins. Otherwise read-only cells use the normal foreground
                // and editable cells use the edit colour.
                var foreground = _columns[column].Foreground ?? (readOnly ? _foregroundBrush : _editForegroundBrush);
                var fontWeight = !readOnly ? _columns[column].FontWeight : _columns[column].ReadOnlyFontWeight ?? FontWeights.Normal;
                // Room for the drop-down button is reserved only when the button is actually shown
                // over this cell and the text is not left-aligned.
                var showInputToggle = _columns[column].EditorType == ShapeWinGridType.ComboBox && !readOnly && row == _hoverRow && column == _hoverColumn && _comboHoverButton.Visibility == Visibility.Visible;
                DrawText(dc, _columns[column].GetValue(_rows[row]), rect, _columns[column].TextAlignment, foreground, fontWeight, showInputToggle && _columns[column].TextAlignment != TextAlignment.Left ? ComboButtonWidth : 0);
            }
        }

        // Border lines sit on half-pixel coordinates so 1-pixel pens cover whole pixels. The top
        // line is drawn here only when the header surface, which draws it otherwise, is hidden.
        if (width > 1 && height > 1)
        {
            if (!ShowColumnHeaders)
                dc.DrawLine(_borderPen, new Point(.5, .5), new Point(width - .5, .5));
            dc.DrawLine(_borderPen, new Point(.5, 0), new Point(.5, height - .5));dc.DrawLine(_borderPen, new Point(width - .5, 0), new Point(width - .5, height - .5));
            dc.DrawLine(_borderPen, new Point(.5, height - .5), new Point(width - .5, height - .5));
        }
    }

    /// <summary>
    /// Draws text inset 4 pixels from the left, trimmed with an ellipsis to the cell width minus 8
    /// and any padding, and centred vertically. For an 80-wide cell with 18 right padding, the text
    /// may be up to 54 wide.
    /// </summary>
    private void DrawText(DrawingContext dc, string? text, Rect rect, TextAlignment alignment, Brush brush, FontWeight fontWeight, double rightPadding = 0, double leftPadding = 0)
    {
        var formatted = new FormattedText(text ?? "", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, fontWeight, FontStretch), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, rect.Width - 8 - rightPadding - leftPadding),
            MaxTextHeight = Math.Max(1, rect.Height),
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment
        };
        dc.DrawText(formatted, new Point(rect.Left + 4 + leftPadding, rect.Top + Math.Max(0, (rect.Height - formatted.Height) / 2)));
    }

    /// <summary>
    /// ScrollChanged bubbles, so events from nested scroll viewers, such as the one inside a text
    /// box, are ignored. On a real scroll the header repaints at the new horizontal offset, and the
    /// hover is dropped because the cell under the mouse has changed.
    /// </summary>
    private void OnBodyScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, _scrollViewer)) return;
        _headerSurface.InvalidateVisual();
        _headerSurface.CloseToolTip();
        _headerSurface.RefreshSortButton();
        _hoverRow = _hoverColumn = -1;
        _comboHoverButton.Visibility = Visibility.Collapsed;
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// The header band sits above the scroll viewer, not inside it, so it offsets itself by the
    /// body's horizontal scroll when painting and hit testing. It also shows a hover sort button
    /// and per-column tooltips, and starts drag selection from a header cell.
    /// </summary>
    private sealed class HeaderSurface : Grid
    {
        private readonly ShapeWinGrid _owner;
        private readonly ToolTip _tip;
        private readonly Canvas _buttonLayer;
        private readonly Button _sortButton;
        private readonly Image _sortIcon;
        private Brush? _sortIconBrush;
        private DrawingImage[]? _sortIcons;
        /// <summary>
        /// The column the sort button currently sits on, or -1 while it is hidden; the click
        /// handler reads it.
        /// </summary>
        private int _buttonColumn = -1;

        public HeaderSurface(ShapeWinGrid owner)
        {
            _tip = new ToolTip();
            _buttonLayer = new Canvas { ClipToBounds = true };
            _sortIcon = new Image { Width = 8, Height = 10, Stretch = Stretch.None, IsHitTestVisible = false };
            _owner = owner;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            Focusable = false;
            _sortButton = new Button
            {
                Width = ComboButtonWidth,
                Padding = new Thickness(0),
                Content = _sortIcon,
                Focusable = false,
                Visibility = Visibility.Collapsed,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _buttonLayer.Children.Add(_sortButton);
            Children.Add(_buttonLayer);
            // The click only reports the column through ColumnHeaderClicked. Any reordering
            // happens wherever that event is handled, and SetSortIndicator updates the arrow.
            _sortButton.Click += (_, e) =>
            {
                var column = _buttonColumn;
                if (!_owner.AllowSorting || !_owner.IsColumnVisible(column)) return;
                _owner.CommitEditor();
                _owner.Focus();
                Keyboard.Focus(_owner);
                CloseToolTip();
                _owner.ColumnHeaderClicked?.Invoke(column);
                RefreshSortButton();
                InvalidateVisual();
                e.Handled = true;
            };
            Loaded += (_, _) =>
            {
                if (_owner.TryFindResource("GridComboHoverButtonStyle") is Style s) _sortButton.Style = s;
                RefreshSortButton();
            };
            SizeChanged += (_, _) => RefreshSortButton();
            MouseEnter += (_, _) =>
            {
                RefreshSortButton();
                InvalidateVisual();
            };
            ToolTip = _tip;
            // Suppresses the tooltip over the sort button or over columns without tooltip text;
            // otherwise shows the hovered column's text.
            ToolTipOpening += (_, e) =>
            {
                if (_sortButton.IsMouseOver) return;
                if (!TryGetColumn(Mouse.GetPosition(this), out var column) || string.IsNullOrWhiteSpace(_owner._columns[column].ToolTip))
                {
                    e.Handled = true;
                    return;
                }
                _tip.Content = _owner._columns[column].ToolTip;
            };
            // Closes an open tooltip when the hovered column's text changes, so the next one opens
            // fresh, then updates the button and the hover painting.
            MouseMove += (_, e) =>
            {
                var toolTip = TryGetColumn(e.GetPosition(this), out var column) ? _owner._columns[column].ToolTip : null;
                if (!Equals(_tip.Content, toolTip)) CloseToolTip();
                _tip.Content = toolTip;
                RefreshSortButton();
                InvalidateVisual();
                // Only perform drag-selection when this surface is the active drag owner
                if (_owner._dragSelecting
                    && IsMouseCaptured
                    && e.LeftButton == MouseButtonState.Pressed
                    && _owner.TryGetSelectionCell(e, out int sr, out int sc))
                    _owner.SetSelection(sr, sc, true);
            };
            MouseLeave += (_, _) =>
            {
                CloseToolTip();
                RefreshSortButton();
                InvalidateVisual();
            };
            // Ends a drag that started on the header; without capture, the release belongs to
            // another element and is ignored.
            MouseLeftButtonUp += (_, e) =>
            {
                if (!IsMouseCaptured) return;
                _owner._dragSelecting = false;
                ReleaseMouseCapture();
                RefreshSortButton();
                e.Handled = true;
            };
            // Any loss of capture ends the drag, even without a button release.
            LostMouseCapture += (_, _) =>
            {
                _owner._dragSelecting = false;
                RefreshSortButton();
            };

            // Clicking a header cell selects that column's header cell as row -1, with Shift
            // extending, then captures the mouse so a drag can extend across headers or down into
            // the body.
            MouseLeftButtonDown += (_, e) =>
            {
                if (!TryGetColumn(e.GetPosition(this), out var column)) return;
                _owner.CommitEditor();
                _owner.Focus();
                Keyboard.Focus(_owner);
                _owner.SetSelection(-1, column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                CloseToolTip();
                // _dragSelecting reflects whether the capture succeeded.
                _owner._dragSelecting = CaptureMouse();
                RefreshSortButton();
                e.Handled = true;
            };
        }

        /// <summary>
        /// Builds three 8 by 10 icons on first use, and again whenever the foreground brush object
        /// changes after a theme update. The transparent rectangle keeps every icon the same size.
        /// Index 0 is used for unsorted columns, 1 for ascending and 2 for descending.
        /// </summary>
        private DrawingImage GetSortIcon(int column)
        {
            if (_sortIcons is null || !ReferenceEquals(_sortIconBrush, _owner._foregroundBrush))
            {
                _sortIconBrush = _owner._foregroundBrush;
                string[] paths = ["M 0,4 L 4,0 L 8,4 Z M 0,6 L 4,10 L 8,6 Z", "M 0,7 L 4,3 L 8,7 Z", "M 0,3 L 4,7 L 8,3 Z"];
                _sortIcons = paths.Select(path =>
                {
                    var drawing = new DrawingGroup();
                    drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 8, 10))));
                    drawing.Children.Add(new GeometryDrawing(_sortIconBrush, null, Geometry.Parse(path)));
                    return new DrawingImage(drawing);
                }).ToArray();
            }
            return _sortIcons[column == _owner._sortedColumn ? (_owner._sortDescending ? 2 : 1) : 0];
        }

        /// <summary>
        /// Places the sort button at the right end of the hovered header cell in viewport
        /// coordinates. It is hidden when sorting is off, headers are hidden, the mouse is
        /// elsewhere, a drag is running, or the cell's right end is outside the viewport. For a
        /// column spanning 100 to 180, scrolled 50 right, the button spans 112 to 130.
        /// </summary>
        public void RefreshSortButton()
        {
            if (!_owner.AllowSorting || !_owner.ShowColumnHeaders || !IsMouseOver || _owner._dragSelecting || !TryGetColumn(Mouse.GetPosition(this), out var column))
            {
                _sortButton.Visibility = Visibility.Collapsed;
                _buttonColumn = -1;
                return;
            }
            double left = _owner.RowHeaderOffset - _owner._scrollViewer.HorizontalOffset;
            for (int c = 0; c < column; c++) left += _owner.VisibleColumnWidth(c);
            double right = left + _owner.VisibleColumnWidth(column);
            double width = Math.Min(ComboButtonWidth, _owner.VisibleColumnWidth(column));
            // Clips the button layer to the part of the header above the body's viewport.
            _buttonLayer.Clip = new RectangleGeometry(new Rect(0, 0, ViewportWidth, Math.Max(0, _owner.HeaderHeight)));
            if (right <= 0 || right - width >= ViewportWidth)
            {
                _sortButton.Visibility = Visibility.Collapsed;
                _buttonColumn = -1;
                return;
            }
            _buttonColumn = column;
            _sortIcon.Source = GetSortIcon(column);
            // The tooltip names the next action: only a column already sorted ascending offers
            // descending.
            _sortButton.ToolTip = column == _owner._sortedColumn && !_owner._sortDescending ? "Sort descending" : "Sort ascending";
            _sortButton.Width = width;
            _sortButton.Height = Math.Max(0, _owner.HeaderHeight);
            Canvas.SetLeft(_sortButton, right - width);
            Canvas.SetTop(_sortButton, 0);
            _sortButton.Visibility = Visibility.Visible;
        }

        public void CloseToolTip() => _tip.IsOpen = false;
        /// <summary>
        /// The usable header width is capped at the body viewport's width, so the headers line up
        /// with the visible body.
        /// </summary>
        private double ViewportWidth => Math.Max(0, Math.Min(ActualWidth, _owner._scrollViewer.ViewportWidth));
        /// <summary>
        /// Converts a viewport point to content coordinates by adding the scroll offset before hit
        /// testing.
        /// </summary>
        public bool TryGetColumn(Point point, out int column)
        {
            column = -1;
            if (point.X < 0 || point.X >= ViewportWidth) return false;
            return _owner.HitTestColumnHeader(new Point(point.X + _owner._scrollViewer.HorizontalOffset, point.Y), out column);
        }

        /// <summary>
        /// Paints the headers in content coordinates under a translation by the negative scroll
        /// offset, clipped to the viewport width. Each PushClip and PushTransform is matched by a
        /// Pop at the end.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double width = _owner.RowHeaderOffset + _owner.TotalColumnWidth;
            double height = _owner.HeaderHeight;
            // The hovered column is found before the early return, while the mouse position is
            // still known.
            int hoverColumn = IsMouseOver && TryGetColumn(Mouse.GetPosition(this), out var hovered) ? hovered : -1;
            if (!_owner.ShowColumnHeaders || width <= 0 || height <= 0 || ViewportWidth <= 0) return;
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, ViewportWidth, height)));
            dc.PushTransform(new TranslateTransform(-_owner._scrollViewer.HorizontalOffset, 0));
            dc.DrawRectangle(_owner._headerBackgroundBrush, null, new Rect(0, 0, width, height));
            double x = _owner.RowHeaderOffset;
            if (x > 0)
                dc.DrawLine(_owner._gridPen, new Point(x, 0), new Point(x, height));
            for (int c = 0; c < _owner._columns.Count; c++)
            {
                if (!_owner.IsColumnVisible(c)) continue;
                var column = _owner._columns[c];
                var rect = new Rect(x, 0, column.Width, height);
                // Selected beats hover, which beats the plain header background.
                var background = _owner.IsSelected(-1, c) ? _owner._selectedBackgroundBrush : c == hoverColumn ? _owner._hoverBackgroundBrush : _owner._headerBackgroundBrush;
                dc.DrawRectangle(background, null, rect);
                dc.DrawLine(_owner._gridPen, new Point(rect.Right, 0), new Point(rect.Right, height));
                // Header text always reserves the button width while sorting is allowed, so titles
                // do not shift when the button appears.
                _owner.DrawText(dc, column.Header, rect, column.HeaderTextAlignment, _owner._foregroundBrush, FontWeights.Normal, _owner.AllowSorting ? ComboButtonWidth : 0);
                // The static arrow for the sorted column is drawn only when the hover button is
                // not covering the same spot.
                if (_owner.AllowSorting && c == _owner._sortedColumn && !(_buttonColumn == c && _sortButton.Visibility == Visibility.Visible))
                {
                    // The icon area is the rightmost button-width slice, narrowed for columns
                    // thinner than the button, with the 8 by 10 icon centred inside it.
                    var iconArea = new Rect(Math.Max(rect.Left, rect.Right - ComboButtonWidth), rect.Top, Math.Min(ComboButtonWidth, rect.Width), rect.Height);
                    dc.PushClip(new RectangleGeometry(iconArea));
                    dc.DrawImage(GetSortIcon(c), new Rect(iconArea.Left + (iconArea.Width - 8) / 2, iconArea.Top + (iconArea.Height - 10) / 2, 8, 10));
                    dc.Pop();
                }
                x += column.Width;
            }
            dc.DrawLine(_owner._gridPen, new Point(0, height - .5), new Point(width, height - .5));
            if (width > 1 && height > 1)
            {
                dc.DrawLine(_owner._borderPen, new Point(.5, .5), new Point(width - .5, .5));
                dc.DrawLine(_owner._borderPen, new Point(.5, .5), new Point(.5, height));
                dc.DrawLine(_owner._borderPen, new Point(width - .5, .5), new Point(width - .5, height));
            }
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// The body element. It paints every cell through the owner's Render and turns mouse input into
    /// selection, hover and edit actions.
    /// </summary>
    private sealed class TableSurface : FrameworkElement
    {
        private readonly ShapeWinGrid _owner;
        public TableSurface(ShapeWinGrid owner)
        {
            _owner = owner;
            Focusable = false;
            ClipToBounds = true;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseMove += OnMouseMove;
            // Any loss of capture ends drag selection.
            LostMouseCapture += (_, _) => _owner._dragSelecting = false;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            MouseLeave += (_, _) =>
            {
                // Hover clearing is deferred so that, when the mouse moves onto the combo button
                // lying over the surface, the button already reports IsMouseOver and the hover
                // stays.
                _owner.Dispatcher.BeginInvoke(() =>
                {
                    if (_owner._comboHoverButton.IsMouseOver) return;
                    ClearCellHover();
                }, DispatcherPriority.Input);
            };
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            _owner.Render(drawingContext);
        }

        /// <summary>
        /// Commits any open edit first, even when the click misses every cell. Ctrl+click toggles a
        /// cell when disjoint selection is allowed. Otherwise the click selects, or extends with
        /// Shift, starts a drag, and a double click opens the editor with its text selected.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _owner.CommitEditor();
            _owner.Focus();
            Keyboard.Focus(_owner);
            if (!_owner.HitTestCell(e.GetPosition(this), out var row, out var column)) return;
            if (_owner.AllowDisjointSelection && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                _owner.ToggleSelectedCell(row, column);
                e.Handled = true;
                return;
            }
            var extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            _owner.SetSelection(row, column, extend);
            _owner._dragSelecting = true;
            CaptureMouse();
            if (e.ClickCount >= 2) _owner.BeginEdit(row, column, true);
            e.Handled = true;
        }

        /// <summary>
        /// Drag selection uses TryGetSelectionCell, so dragging up into the headers extends to row
        /// -1. Hover tracking uses body hit testing only and repaints only when the hovered cell
        /// changes.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var point = e.GetPosition(this);
            if (_owner._dragSelecting
                && IsMouseCaptured
                && e.LeftButton == MouseButtonState.Pressed
                && _owner.TryGetSelectionCell(e, out int dr, out int dc))
                _owner.SetSelection(dr, dc, true);
            if (_owner.HitTestCell(point, out var row, out var column))
            {
                if (_owner._hoverRow != row || _owner._hoverColumn != column)
                {
                    _owner._hoverRow = row;
                    _owner._hoverColumn = column;
                    _owner.UpdateComboHoverButton(row, column);
                    InvalidateVisual();
                }
            }
            else ClearCellHover();
        }

        /// <summary>
        /// Returns early when nothing is hovered, which avoids repeated repaints while the mouse
        /// moves outside the cells.
        /// </summary>
        private void ClearCellHover()
        {
            if (_owner._hoverRow == -1 && _owner._hoverColumn == -1 && _owner._comboHoverButton.Visibility == Visibility.Collapsed)
                return;
            _owner._hoverRow = -1;
            _owner._hoverColumn = -1;
            _owner._comboHoverButton.Visibility = Visibility.Collapsed;
            InvalidateVisual();
        }

        /// <summary>
        /// Ends the drag and releases capture; the selection stays where the drag left it.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _owner._dragSelecting = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }
    }
}
