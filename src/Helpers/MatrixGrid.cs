/*
 * Draws an editable spreadsheet-style matrix with custom rendering. Four MatrixSurface elements
 * (corner, column header, row header, body) forward mouse input and rendering to the owner's
 * Paint. Paint reads the shared scroll values, column offsets and selection fields and draws only
 * the visible rows. Input handlers update the current cell, the anchor and end corners or a
 * separate cell set, then invalidate the surfaces. One TextBox on a canvas over the body is the
 * only editor, and it is moved whenever the view scrolls or resizes. Most actions first call
 * CommitPendingEdit, so a pending edit is either committed through the edit events or blocks the
 * action.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System;

namespace OBLELIX.Helpers;

/// <summary>
/// Matrix grid that reproduces the DevExpress matrix editor surface:
/// frozen top/left header areas, dynamic columns and one reusable, precisely positioned editor.
/// </summary>
public sealed class MatrixGrid : UserControl, IDisposable
{
    // Dynamic schema and materialized rows
    private readonly List<ShapeWinGridColumn> _columns = [];
    /// <summary>
    /// Row objects exactly as SetData supplied them; every row index in the selection, hover and
    /// edit fields indexes this list, and cell text comes from each column's GetValue on these
    /// objects.
    /// </summary>
    private readonly List<object> _rows = [];
    /// <summary>
    /// _columnOffsets[i] is the left edge of column i in content coordinates, the sum of the widths
    /// before it: widths 60, 40, 50 give offsets 0, 60, 100 and a _totalWidth of 150. It is rebuilt
    /// only in SetData.
    /// </summary>
    private readonly List<double> _columnOffsets = [];

    private readonly Grid _layout;
    private readonly Grid _bodyHost;
    /// <summary>
    /// Canvas stacked over _body inside _bodyHost that holds the single editor TextBox, placed in
    /// body-relative coordinates by PositionEditor. With no Background, its empty area is not
    /// hit-testable, so clicks outside the editor reach _body.
    /// </summary>
    private readonly Canvas _editorLayer;
    private readonly MatrixSurface _corner;
    private readonly MatrixSurface _columnHeader;
    private readonly MatrixSurface _rowHeader;
    private readonly MatrixSurface _body;
    private readonly ScrollBar _horizontal;
    private readonly ScrollBar _vertical;
    /// <summary>
    /// Supplies row header text for both painting and copying; it is null before SetData and after
    /// Dispose, and row headers then render empty.
    /// </summary>
    private Func<object, string>? _rowHeaderGetter;
    private TextBox? _editor;
    /// <summary>
    /// Cell the open editor belongs to, kept apart from the current cell; both are -1 whenever
    /// _editor is null.
    /// </summary>
    private int _editRow = -1;
    private int _editColumn = -1;
    /// <summary>
    /// When non-null, this Ctrl+click set is the whole selection: IsSelected, header highlighting
    /// and SelectedCells ignore the anchor/end rectangle.
    /// </summary>
    private HashSet<(int Row, int Column)>? _separateSelection;
    /// <summary>
    /// Current cell; -1 means none. Editing, paste origin and keyboard movement all start from
    /// here.
    /// </summary>
    private int _row = -1;
    private int _column = -1;
    /// <summary>
    /// Anchor is the fixed corner of the rectangular selection and end is the moving corner;
    /// Shift+click, drag and Shift+arrow move only the end.
    /// </summary>
    private int _anchorRow = -1;
    private int _anchorColumn = -1;
    private int _endRow = -1;
    private int _endColumn = -1;
    /// <summary>
    /// True from a body mouse-down until button release or capture loss; SurfaceMove extends the
    /// selection only while it is set.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Re-entrancy guard: a CommitPendingEdit call made while a commit is already running returns
    /// false instead of committing twice.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Set while this code assigns scrollbar values itself, so ScrollValueChanged skips its commit
    /// and re-snap for those changes.
    /// </summary>
    private bool _updatingScroll;
    private bool _disposed;
    private double _totalWidth;
    private int _hoverRow = -1;
    private int _hoverColumn = -1;
    /// <summary>
    /// Set by clicks on the corner or a header; Copy then adds row header text in front of each
    /// line and/or a line of column headers. Select and SetData clear them.
    /// </summary>
    private bool _copyRowHeaders;
    private bool _copyColumnHeaders;
    // Cached brushes/pens: resolved once on Loaded/theme change, never per paint pass.
    private Brush _headerBrush   = Brushes.LightGray;
    private Brush _contentBrush  = Brushes.White;
    private Brush _headerHighlightBrush = Brushes.LightYellow;
    private Brush _textBrush     = Brushes.Black;
    private Brush _editBrush     = Brushes.Blue;
    private Brush _selectionBrush = Brushes.LightBlue;
    private Brush _hoverBrush    = Brushes.WhiteSmoke;
    /// <summary>
    /// All grid lines are one unit wide and drawn at half-unit positions such as width - 0.5, so
    /// each line covers a single pixel row or column.
    /// </summary>
    private Pen   _linePen       = new Pen(Brushes.LightGray, 1);

    /// <summary>DevExpress-like fixed row height.</summary>
    public double RowHeight { get; set; } = 22;
    /// <summary>DevExpress-like fixed top-header height.</summary>
    public double HeaderHeight { get; set; } = 22;
    /// <summary>Width of the frozen row-header area.</summary>
    public double RowHeaderWidth { get; set; } = 80;
    /// <summary>Text placed in the frozen upper-left header (for example the shape id).</summary>
    public string CornerText { get; set; } = "";

    public int CurrentRowIndex => _row;
    public int CurrentColumnIndex => _column;
    public int ColumnCount => _columns.Count;
    public int RowCount => _rows.Count;
    public IReadOnlyList<ShapeWinGridColumn> Columns => _columns;

    public event EventHandler<ShapeWinGridCellEditEventArgs>? CellEditCommitting;
    public event EventHandler<ShapeWinGridCellEditEventArgs>? CellEditCommitted;
    public event EventHandler<ShapeWinGridBulkEditEventArgs>? BulkEditCompleted;
    public event EventHandler? SelectionChanged;

    public MatrixGrid()
    {
        // Focus is needed so arrows, F2, Delete and Ctrl shortcuts reach the Preview key handlers;
        // SurfaceDown calls Focus() on each click.
        Focusable = true;
        FocusVisualStyle = null;
        FontSize = 12;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        // Three-by-three layout: rows are header, content and horizontal scrollbar; columns are
        // row header, content and vertical scrollbar. The sizes set here use property defaults,
        // and RefreshAll later rewrites the header height and row-header width from the current
        // properties.
        _layout = new Grid();
        _layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HeaderHeight) });
        _layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RowHeaderWidth) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Size to its (small) content instead of stretching to the parent window.
        HorizontalAlignment = HorizontalAlignment.Left;

        _corner = new MatrixSurface(this, SurfaceKind.Corner);
        _columnHeader = new MatrixSurface(this, SurfaceKind.ColumnHeader);
        _rowHeader = new MatrixSurface(this, SurfaceKind.RowHeader);
        _body = new MatrixSurface(this, SurfaceKind.Body);
        _editorLayer = new Canvas { ClipToBounds = true, IsHitTestVisible = true };
        // The editor is a body child but outside _body, so _body clipping cannot touch it.
        // Clipping the host restores rectangular body bounds while keeping editor hit-testing.
        _bodyHost = new Grid { ClipToBounds = true };
        _bodyHost.Children.Add(_body);
        _bodyHost.Children.Add(_editorLayer);
        // The scrollbars stand alone rather than inside a ScrollViewer; their Value is the content
        // offset that Paint, RowAt, ColumnAt and PositionEditor subtract directly.
        _horizontal = new ScrollBar { Orientation = Orientation.Horizontal, Height = SystemParameters.HorizontalScrollBarHeight };
        _vertical = new ScrollBar { Orientation = Orientation.Vertical, Width = SystemParameters.VerticalScrollBarWidth };

        AddPart(_corner, 0, 0);
        AddPart(_columnHeader, 0, 1);
        AddPart(_rowHeader, 1, 0);
        AddPart(_bodyHost, 1, 1);
        AddPart(_horizontal, 2, 1);
        AddPart(_vertical, 1, 2);
        Content = _layout;

        _bodyHost.SizeChanged += BodySizeChanged;
        _horizontal.ValueChanged += ScrollValueChanged;
        _vertical.ValueChanged += ScrollValueChanged;
        Loaded += GridLoaded;
        PreviewKeyDown += GridKeyDown;
        PreviewTextInput += GridTextInput;
        PreviewMouseWheel += GridMouseWheel;
        // Lets the standard Copy and Paste commands, for example from a menu, reach the grid;
        // CanExecute follows HasSelection. Ctrl+C and Ctrl+V keys are also handled directly in
        // GridKeyDown.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
            (_, e) => { Copy(); e.Handled = true; },
            (_, e) => { e.CanExecute = HasSelection; e.Handled = true; }));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,
            (_, e) => { Paste(); e.Handled = true; },
            (_, e) => { e.CanExecute = HasSelection; e.Handled = true; }));
    }

    private void AddPart(UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        _layout.Children.Add(element);
    }

    /// <summary>Resolve application brushes at load time, not in the drawing loop.</summary>
    private void GridLoaded(object sender, RoutedEventArgs e)
    {
        // TryFindResource looks through the element tree and application resources; a missing key
        // or a resource that is not a Brush yields the fallback.
        Brush BrushFor(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        _headerBrush = BrushFor("DataGridBackgroundBrush", Brushes.WhiteSmoke);
        _headerHighlightBrush = BrushFor("DataGridHeaderBackgroundBrush", Brushes.LightYellow);
        _contentBrush = BrushFor("WinContentBackgroundBrush", Brushes.White);
        _textBrush = BrushFor("BasicForegroundBrush", Brushes.Black);
        _editBrush = BrushFor("WinContentEditTextBrush", Brushes.Blue);
        _selectionBrush = BrushFor("DataGridSelectedBackgroundBrush", Brushes.LightBlue);
        _hoverBrush = BrushFor("DataGridHoverBackgroundBrush", Brushes.WhiteSmoke);
        _linePen = new Pen(BrushFor("DataGridGridLineBrush", Brushes.LightGray), 1);
        // A frozen pen cannot be changed afterwards and can be shared across render passes without
        // change tracking.
        if (_linePen.CanFreeze) _linePen.Freeze();
        BorderBrush = BrushFor("DataGridBorderBrush", Brushes.Gray);
        BorderThickness = new Thickness(1);
        Background = _contentBrush;
        // Repaints and re-measures so the newly resolved brushes and border take effect.
        RefreshAll();
    }

    public void SetData(IEnumerable rows, IEnumerable<ShapeWinGridColumn> columns, Func<object, string> rowHeaderGetter)
    {
        // If the open edit is cancelled or rejected, the new data is refused and the old rows,
        // columns and selection stay.
        if (!CommitPendingEdit()) return;
        _copyRowHeaders = _copyColumnHeaders = false;
        _rows.Clear();
        // Rows are copied into the internal list, so later changes to the source collection show
        // only after another SetData call.
        _rows.AddRange(rows.Cast<object>());
        _columns.Clear();
        // Keep only drawable columns, in the order they were supplied.
        _columns.AddRange(columns.Where(c => double.IsFinite(c.Width) && c.Width > 0));
        _rowHeaderGetter = rowHeaderGetter;
        _columnOffsets.Clear();
        _totalWidth = 0;
        // Offsets are accumulated in the same pass that totals the width, so they line up with the
        // filtered column list.
        foreach (var column in _columns)
        {
            _columnOffsets.Add(_totalWidth);
            _totalWidth += column.Width;
        }
        // Selection and hover indices refer to the previous rows and columns, so all of them are
        // reset to -1.
        _row = _column = _anchorRow = _anchorColumn = _endRow = _endColumn = -1;
        _separateSelection = null;
        _hoverRow = _hoverColumn = -1;
        // Scrolls to the top-left; zero lies in any range, so the not yet recomputed maximums do
        // not matter here.
        SetOffsets(0, 0);
        RefreshAll();
    }

    public void RefreshAll()
    {
        // NaN, infinite, zero or negative sizes are replaced by defaults, because RowHeight is a
        // divisor in RowAt and Paint.
        RowHeight = double.IsFinite(RowHeight) && RowHeight > 0 ? RowHeight : 22;
        HeaderHeight = double.IsFinite(HeaderHeight) && HeaderHeight > 0 ? HeaderHeight : 22;
        RowHeaderWidth = double.IsFinite(RowHeaderWidth) && RowHeaderWidth > 0 ? RowHeaderWidth : 80;
        _layout.RowDefinitions[0].Height = new GridLength(HeaderHeight);
        _layout.ColumnDefinitions[0].Width = new GridLength(RowHeaderWidth);
        // Ranges are recomputed before invalidating, so the next paint reads re-snapped scroll
        // values.
        UpdateScrollRange();
        InvalidateParts();
        InvalidateMeasure();
    }

    /// <summary>
    /// A new body size changes the viewport, so scroll ranges, editor position and painting all
    /// have to follow.
    /// </summary>
    private void BodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateScrollRange();
        PositionEditor();
        InvalidateParts();
    }

    private void UpdateScrollRange()
    {
        _updatingScroll = true;
        try
        {
            // Content wider than the viewport scrolls by the difference: 150 of content in a
            // 100-wide body gives a maximum of 50, which brings the last column's right edge to
            // the viewport edge.
            _horizontal.Maximum = Math.Max(0, _totalWidth - _bodyHost.ActualWidth);
            // Row maximum is row-aligned and matches wheel input: multiples of RowHeight, ending with the last full row.
            _vertical.Maximum = GridRowScroll.MaximumOffset(
                _rows.Count * RowHeight, _bodyHost.ActualHeight, RowHeight);
            // The existing offset is re-snapped against the new maximum, so shrinking the content
            // or enlarging the viewport pulls it back into range.
            _vertical.Value = GridRowScroll.Snap(_vertical.Value, _vertical.Maximum, RowHeight);
            _horizontal.ViewportSize = Math.Max(0, _bodyHost.ActualWidth);
            _vertical.ViewportSize = Math.Max(0, _bodyHost.ActualHeight);
            _horizontal.SmallChange = 80;
            _horizontal.LargeChange = Math.Max(80, _bodyHost.ActualWidth);
            _vertical.SmallChange = RowHeight;
            // A page is as many whole rows as fit, never less than one: a 100-high body with
            // RowHeight 22 fits floor(4.54) = 4 rows, so 88.
            _vertical.LargeChange = Math.Max(RowHeight, Math.Floor(_bodyHost.ActualHeight / RowHeight) * RowHeight);
            // A bar with nothing to scroll is disabled rather than hidden, so the layout keeps its
            // size.
            _horizontal.IsEnabled = _horizontal.Maximum > 0;
            _vertical.IsEnabled = _vertical.Maximum > 0;
        }
        finally
        {
            _updatingScroll = false;
        }
    }

    /// <summary>
    /// Code-driven scrolling from the keyboard, wheel, drag and EnsureVisible goes through here;
    /// the guard keeps ScrollValueChanged from committing or snapping a second time.
    /// </summary>
    private void SetOffsets(double x, double y)
    {
        _updatingScroll = true;
        try
        {
            _horizontal.Value = Math.Clamp(x, 0, _horizontal.Maximum);
            // The sign of the requested move is passed along: +1 for a move down, -1 for up, 0 for
            // none.
            _vertical.Value = GridRowScroll.Snap(
                y, _vertical.Maximum, RowHeight, Math.Sign(y - _vertical.Value));
        }
        finally
        {
            _updatingScroll = false;
        }
        // The editor is moved with the content so it stays over its cell.
        PositionEditor();
        InvalidateParts();
    }

    /// <summary>
    /// Handles user-driven scrollbar changes such as thumb drags, arrow buttons and track clicks.
    /// </summary>
    private void ScrollValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingScroll)
            return;
        if (!CommitPendingEdit())
        {
            // Cancel pointless movement while an uncommitted editor remains active.
            _updatingScroll = true;
            // The old value is restored under the guard so the revert does not re-enter this
            // handler.
            try { ((ScrollBar)sender).Value = e.OldValue; }
            finally { _updatingScroll = false; }
        }
        // A user move of the vertical bar is re-snapped with the direction taken from the old
        // value, so a thumb drag does not stop partway through a row.
        if (sender == _vertical)
        {
            _updatingScroll = true;
            try
            {
                _vertical.Value = GridRowScroll.Snap(
                    _vertical.Value, _vertical.Maximum, RowHeight, Math.Sign(_vertical.Value - e.OldValue));
            }
            finally
            {
                _updatingScroll = false;
            }
        }
        PositionEditor();
        InvalidateParts();
    }

    /// <summary>
    /// Row-only mouse-wheel stepping. Normal wheel detents move whole rows.
    /// </summary>
    private void GridMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Keep the wheel on the grid: never let an ancestor scroll viewer move.
        e.Handled = true;
        if (!CommitPendingEdit())
            return;
        // The remainder field is passed by reference so a partial wheel delta is kept for the next
        // event; a zero step count leaves the view unchanged.
        int steps = GridRowScroll.WheelSteps(ref _wheelRemainder, e.Delta);
        if (steps == 0)
            return;
        // Steps are subtracted from the vertical offset, so positive counts move toward the top;
        // the horizontal offset is kept.
        SetOffsets(_horizontal.Value,
            _vertical.Value - steps * GridRowScroll.WheelDistance(RowHeight, _vertical.ViewportSize));
    }

    /// <summary>Unread wheel fraction, carried between events.</summary>
    private int _wheelRemainder;

    /// <summary>
    /// All four surfaces are invalidated because selection and scroll changes affect the headers as
    /// well as the body.
    /// </summary>
    private void InvalidateParts()
    {
        _corner.InvalidateVisual();
        _columnHeader.InvalidateVisual();
        _rowHeader.InvalidateVisual();
        _body.InvalidateVisual();
    }

    /// <summary>
    /// Needs a current cell and non-empty data; after a row-header click with no columns, _column
    /// is -1 and this stays false.
    /// </summary>
    private bool HasSelection => _row >= 0 && _column >= 0 && _rows.Count > 0 && _columns.Count > 0;

    /// <summary>
    /// The rectangle is normalized with min/max, so drag direction does not matter: anchor (5,3)
    /// and end (2,1) select rows 2–5 and columns 1–3.
    /// </summary>
    private bool IsSelected(int r, int c)
    {
        if (!HasSelection) return false;
        if (_separateSelection != null) return _separateSelection.Contains((r, c));
        return r >= Math.Min(_anchorRow, _endRow) && r <= Math.Max(_anchorRow, _endRow) &&
               c >= Math.Min(_anchorColumn, _endColumn) && c <= Math.Max(_anchorColumn, _endColumn);
    }

    /// <summary>Programmatic equivalent of clicking a body cell.</summary>
    public void SelectCell(int row, int column = 0)
    {
        // A pending edit is committed first; an out-of-range row is ignored without any change.
        if (!CommitPendingEdit() || row < 0 || row >= _rows.Count) return;
        // Without columns only the row index is recorded; HasSelection stays false, so nothing is
        // highlighted and SelectionChanged is not raised.
        if (_columns.Count == 0) { _row = row; _column = -1; InvalidateParts(); return; }
        // The column is clamped, so SelectCell(3, 99) with five columns selects column 4.
        Select(row, Math.Clamp(column, 0, _columns.Count - 1), false);
        EnsureVisible();
    }

    /// <summary>
    /// With extend and an existing selection the anchor stays put and only the end and current cell
    /// move; otherwise all three move to the cell. Any Ctrl set and the header-copy flags are
    /// dropped.
    /// </summary>
    private void Select(int row, int column, bool extend)
    {
        _copyRowHeaders = _copyColumnHeaders = false;
        if (!extend || !HasSelection) { _anchorRow = row; _anchorColumn = column; }
        _row = _endRow = row;
        _column = _endColumn = column;
        _separateSelection = null;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateParts();
    }

    /// <summary>
    /// Select raises SelectionChanged before the end corner is widened below.
    /// </summary>
    private void SelectAllCells()
    {
        if (_rows.Count == 0 || _columns.Count == 0) return;
        Select(0, 0, false);
        _endRow = _rows.Count - 1; _endColumn = _columns.Count - 1;
        InvalidateParts();
    }

    /// <summary>
    /// Scrolls only as far as needed to show the current cell: with a 100-high body, RowHeight 22
    /// and offset 0, row 5 spans 110–132, so y becomes 32 and SetOffsets then snaps it.
    /// </summary>
    private void EnsureVisible()
    {
        if (!HasSelection) return;
        double x = _horizontal.Value, y = _vertical.Value;
        double left = _columnOffsets[_column], right = left + _columns[_column].Width;
        double top = _row * RowHeight, bottom = top + RowHeight;
        // The left edge is tested first, so a column wider than the viewport is shown from its
        // left edge.
        if (left < x) x = left; else if (right > x + _bodyHost.ActualWidth) x = right - _bodyHost.ActualWidth;
        if (top < y) y = top; else if (bottom > y + _bodyHost.ActualHeight) y = bottom - _bodyHost.ActualHeight;
        SetOffsets(x, y);
    }

    /// <summary>
    /// Linear search in content coordinates; a point left of the first column or past _totalWidth
    /// gives -1. With offsets 0, 60, 100 and scroll 30, x = 40 maps to 70, which is column 1.
    /// </summary>
    private int ColumnAt(double x)
    {
        x += _horizontal.Value;
        for (int i = 0; i < _columns.Count; i++)
            if (x >= _columnOffsets[i] && x < _columnOffsets[i] + _columns[i].Width) return i;
        return -1;
    }
    private int RowAt(double y)
    {
        // With RowHeight 22, scroll 44 and y = 10, floor(54 / 22) = 2; a negative result or one
        // past the last row gives -1.
        int row = (int)Math.Floor((y + _vertical.Value) / RowHeight);
        return row < 0 || row >= _rows.Count ? -1 : row;
    }

    /// <summary>
    /// Handles left clicks for all four surfaces; the surface kind decides whether a cell, a row, a
    /// column or everything is selected.
    /// </summary>
    private void SurfaceDown(MatrixSurface surface, MouseButtonEventArgs e)
    {
        // If the open edit cannot be committed, the click is swallowed and the selection does not
        // change.
        if (!CommitPendingEdit()) { e.Handled = true; return; }
        Focus();
        var p = e.GetPosition(surface);
        // Both indices are computed for every surface; the column header scrolls horizontally with
        // the body and the row header vertically, so header points map onto the same columns or
        // rows.
        int row = RowAt(p.Y), column = ColumnAt(p.X);
        if (surface.Kind == SurfaceKind.Corner) SelectAllCells();
        else if (surface.Kind == SurfaceKind.ColumnHeader && column >= 0 && _rows.Count > 0)
        {
            // A column-header click selects the whole column, from the first row to the last.
            Select(0, column, false); _endRow = _rows.Count - 1;
        }
        else if (surface.Kind == SurfaceKind.RowHeader && row >= 0)
        {
            // A row-header click selects the whole row; without columns only the row index is
            // recorded.
            if (_columns.Count > 0) { Select(row, 0, false); _endColumn = _columns.Count - 1; }
            else { _row = row; _column = -1; }
        }
        else if (surface.Kind == SurfaceKind.Body && row >= 0 && column >= 0)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Separate selection builds an arbitrary set of cells instead of an anchored rectangle.
                _separateSelection ??= SelectedCells().ToHashSet();
                // The set starts from the current selection; HashSet.Add returns false for a cell
                // already present, so a second Ctrl+click on a cell removes it.
                if (!_separateSelection.Add((row, column))) _separateSelection.Remove((row, column));
                _row = row;
                _column = column;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Select(row, column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                // A double click opens the editor; a single click starts a drag selection and
                // captures the mouse so moves outside the surface still arrive.
                if (e.ClickCount == 2) BeginEdit();
                else { _dragging = true; surface.CaptureMouse(); }
            }
        }
        // Set only for corner clicks or header clicks that hit a row or column, so a body click,
        // including Ctrl+click, clears both copy flags.
        _copyRowHeaders = HasSelection && (surface.Kind == SurfaceKind.Corner || (surface.Kind == SurfaceKind.RowHeader && row >= 0));
        _copyColumnHeaders = HasSelection && (surface.Kind == SurfaceKind.Corner || (surface.Kind == SurfaceKind.ColumnHeader && column >= 0));
        InvalidateParts(); e.Handled = true;
    }

    /// <summary>
    /// Only the body reacts to moves: drag selection first, then hover tracking.
    /// </summary>
    private void SurfaceMove(MatrixSurface surface, MouseEventArgs e)
    {
        if (surface.Kind != SurfaceKind.Body) return;
        var p = e.GetPosition(surface);
        if (_dragging && e.LeftButton == MouseButtonState.Pressed)
        {
            double x = _horizontal.Value, y = _vertical.Value;
            // While dragging outside the body, each move event scrolls one row or 80 units toward
            // the pointer, so holding the pointer past the edge keeps scrolling.
            if (p.Y < 0) y -= RowHeight; else if (p.Y >= surface.ActualHeight) y += RowHeight;
            if (p.X < 0) x -= 80; else if (p.X >= surface.ActualWidth) x += 80;
            SetOffsets(x, y);
            // The point is clamped inside the surface, so the cell at the edge nearest the pointer
            // becomes the selection end.
            int row = RowAt(Math.Clamp(p.Y, 0, Math.Max(0, surface.ActualHeight - 1)));
            int column = ColumnAt(Math.Clamp(p.X, 0, Math.Max(0, surface.ActualWidth - 1)));
            // extend is true, so the anchor from the mouse-down stays fixed.
            if (row >= 0 && column >= 0) Select(row, column, true);
        }
        int nextRow = RowAt(p.Y), nextColumn = ColumnAt(p.X);
        // The body is repainted only when the hovered cell changes, not on every move.
        if (_hoverRow != nextRow || _hoverColumn != nextColumn)
        {
            _hoverRow = nextRow;
            _hoverColumn = nextColumn;
            _body.InvalidateVisual();
            // The tooltip shows the full value of the hovered cell, which helps when drawn text is
            // trimmed; it is left off while editing or dragging.
            surface.ToolTip = _editor == null && !_dragging && nextRow >= 0 && nextColumn >= 0
                ? _columns[nextColumn].GetValue(_rows[nextRow]) : null;
        }
    }

    /// <summary>
    /// Desired width covers the row header, all columns, the vertical scrollbar, border and
    /// padding: RowHeaderWidth 80, columns totaling 150, a 17-wide scrollbar and 1-wide borders
    /// give 249.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double desiredWidth = RowHeaderWidth + _totalWidth + _vertical.Width +
            BorderThickness.Left + BorderThickness.Right + Padding.Left + Padding.Right;
        // Never demand more than the available space (a window offers infinite width to a
        // window-root grid); otherwise its natural width would stretch the host window.
        double width = double.IsInfinity(availableSize.Width) ? desiredWidth : Math.Min(desiredWidth, availableSize.Width);
        // Children are measured at the chosen width, and only the height is taken from the base
        // measurement.
        var s = base.MeasureOverride(new Size(width, availableSize.Height));
        return new Size(width, s.Height);
    }

    /// <summary>
    /// Does nothing without a selection, on a read-only column or with an editor already open.
    /// Typed text replaces the value with the caret at its end; with null, the current value is
    /// shown fully selected.
    /// </summary>
    private void BeginEdit(string? initialText = null)
    {
        if (!HasSelection || _columns[_column].IsReadOnly || _editor != null) return;
        _body.ToolTip = null;
        // The target cell is fixed here, so later selection changes do not redirect the commit.
        _editRow = _row; _editColumn = _column;
        _editor = new TextBox
        {
            Text = initialText ?? _columns[_column].GetValue(_rows[_row]),
            FontFamily = FontFamily, FontSize = FontSize,
            FontWeight = _columns[_column].FontWeight,
            Foreground = _editBrush,
            Background = _contentBrush,
            BorderBrush = _editBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3, 0, 3, 0),
            TextAlignment = _columns[_column].TextAlignment,
            VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null,
            AcceptsReturn = false,
            AcceptsTab = false
        };
        // Both handlers are removed again in RemoveEditor.
        _editor.PreviewKeyDown += EditorKeyDown;
        _editor.LostKeyboardFocus += EditorLostFocus;
        // The editor is added to the canvas before it is positioned and focused, since it must be
        // in the visual tree to receive focus.
        _editorLayer.Children.Add(_editor);
        PositionEditor();
        _editor.Focus();
        if (initialText == null) _editor.SelectAll(); else _editor.CaretIndex = _editor.Text.Length;
    }

    /// <summary>
    /// Content position minus scroll offsets: column offset 100 with scroll 30 gives left 70, and
    /// row 3 with RowHeight 22 and scroll 22 gives top 44. Values can fall outside the body, where
    /// _bodyHost clipping hides the editor.
    /// </summary>
    private void PositionEditor()
    {
        if (_editor == null) return;
        Canvas.SetLeft(_editor, _columnOffsets[_editColumn] - _horizontal.Value);
        Canvas.SetTop(_editor, _editRow * RowHeight - _vertical.Value);
        _editor.Width = _columns[_editColumn].Width;
        _editor.Height = RowHeight;
    }

    /// <summary>
    /// Returns true when no editor is open or its text was committed; false leaves the editor open,
    /// and callers abort their action.
    /// </summary>
    public bool CommitPendingEdit()
    {
        if (_editor == null) return true;
        if (_committing) return false;
        _committing = true;
        try
        {
            // On cancel or rejection the editor stays open with its text.
            if (!CommitValue(_editRow, _editColumn, _editor.Text, false)) return false;
            RemoveEditor();
            return true;
        }
        finally
        {
            _committing = false;
        }
    }

    /// <summary>
    /// Read-only columns report success without a change. Order: CellEditCommitting, whose handlers
    /// may set Cancel or change NewValue, then SetValue, then CellEditCommitted and a repaint. bulk
    /// marks paste and delete calls.
    /// </summary>
    private bool CommitValue(int r, int c, string text, bool bulk)
    {
        if (_columns[c].IsReadOnly) return true;
        var column = _columns[c];
        // The old value is read through GetValue before anything changes, so handlers see both
        // values.
        var args = new ShapeWinGridCellEditEventArgs(_rows[r], r, c, column, column.GetValue(_rows[r]), text, bulk);
        CellEditCommitting?.Invoke(this, args);
        if (args.Cancel) return false;
        // If SetValue reports false, the call fails and CellEditCommitted is not raised.
        if (!column.SetValue(_rows[r], args.NewValue)) return false;
        CellEditCommitted?.Invoke(this, args);
        _body.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Handlers are detached before removal, so focus loss during removal does not queue another
    /// commit. Called without a commit, the typed text is discarded.
    /// </summary>
    private void RemoveEditor()
    {
        if (_editor == null) return;
        _editor.PreviewKeyDown -= EditorKeyDown;
        _editor.LostKeyboardFocus -= EditorLostFocus;
        _editorLayer.Children.Remove(_editor);
        _editor = null;
        _editRow = _editColumn = -1;
    }

    /// <summary>
    /// The check is deferred to Background priority so it runs after focus has settled; if focus
    /// has come back into the editor, nothing is committed.
    /// </summary>
    private void EditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var editor = _editor;
        Dispatcher.BeginInvoke(() =>
        {   // Ignore late events for an editor replaced or disposed since this dispatch was queued.
            if (!_disposed && ReferenceEquals(_editor, editor) && editor is { IsKeyboardFocusWithin: false } && !_committing)
                CommitPendingEdit();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        // Escape removes the editor without CommitValue, so the cell keeps its old value; focus
        // returns to the grid so keys keep working.
        if (e.Key == Key.Escape) { RemoveEditor(); Focus(); e.Handled = true; }
        else if (e.Key == Key.Tab || e.Key == Key.Enter)
        {
            e.Handled = true;
            // If the commit fails, the editor stays and the selection does not move.
            if (!CommitPendingEdit()) return;
            Focus(); Move(e.Key, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }
    }

    /// <summary>
    /// Computes the target cell, clamps it to the data, selects it and scrolls it into view.
    /// </summary>
    private void Move(Key key, bool reverse)
    {
        if (!HasSelection)
            return;
        int r = _row, c = _column;
        // Tab wraps by visual row, just like the DevExpress grid editor.
        if (key == Key.Tab)
        {
            c += reverse ? -1 : 1;
            // With four columns, Tab at (2,3) goes to (3,0) and Shift+Tab at (2,0) goes to (1,3);
            // Tab on the last cell moves past the end, and the clamp lands on column 0 of the last
            // row.
            if (c >= _columns.Count) { c = 0; r++; }
            else if (c < 0) { c = _columns.Count - 1; r--; }
        }
        // Enter advances by visual row and remains in the same visual column.
        else if (key == Key.Enter) r += reverse ? -1 : 1;
        else if (key == Key.Down) r++;
        else if (key == Key.Up) r--;
        else if (key == Key.Left) c--;
        else if (key == Key.Right) c++;
        // Shift with arrow keys extends the selection; with Tab/Enter it only reverses direction.
        Select(Math.Clamp(r, 0, _rows.Count - 1), Math.Clamp(c, 0, _columns.Count - 1),
            reverse && key != Key.Enter && key != Key.Tab);
        EnsureVisible();
    }

    /// <summary>
    /// The Preview handler also sees keys aimed at the editor; while the editor has focus it
    /// returns early and leaves them to EditorKeyDown.
    /// </summary>
    private void GridKeyDown(object sender, KeyEventArgs e)
    {
        if (_editor != null && _editor.IsKeyboardFocusWithin) return;
        bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Escape is handled before the commit so an editor that lost focus can still be discarded.
        if (e.Key == Key.Escape) { RemoveEditor(); Focus(); e.Handled = true; return; }
        if (!CommitPendingEdit()) return;
        if (control && e.Key == Key.A) SelectAllCells();
        else if (control && e.Key == Key.C) Copy();
        else if (control && e.Key == Key.V) Paste();
        else if (e.Key == Key.Delete) DeleteCells();
        else if (e.Key == Key.F2) BeginEdit();
        else if (e.Key == Key.Tab || e.Key == Key.Enter || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) Move(e.Key, shift);
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Typing a character on a selected cell opens the editor with that text; Ctrl and Alt
    /// combinations are left alone.
    /// </summary>
    private void GridTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_editor != null || string.IsNullOrEmpty(e.Text) || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;
        BeginEdit(e.Text);
        // Marked handled only if an editor actually opened, so on read-only columns the text input
        // keeps routing.
        if (_editor != null) e.Handled = true;
    }

    /// <summary>
    /// A header is highlighted if any selected cell lies in that row or column.
    /// </summary>
    private bool IsRowHeaderSelected(int row) => HasSelection && (_separateSelection != null
        ? _separateSelection.Any(cell => cell.Row == row) : row >= Math.Min(_anchorRow, _endRow) && row <= Math.Max(_anchorRow, _endRow));
    private bool IsColumnHeaderSelected(int column) => HasSelection && (_separateSelection != null
        ? _separateSelection.Any(cell => cell.Column == column) : column >= Math.Min(_anchorColumn, _endColumn) && column <= Math.Max(_anchorColumn, _endColumn));

    /// <summary>
    /// Yields cells row by row: a Ctrl set sorted by row and column, or the rectangle by nested
    /// loops. Enumeration is lazy, so callers take a snapshot with ToHashSet or ToArray.
    /// </summary>
    private IEnumerable<(int Row, int Column)> SelectedCells()
    {
        if (!HasSelection) yield break;
        if (_separateSelection != null) foreach (var cell in _separateSelection.OrderBy(c => c.Row).ThenBy(c => c.Column)) yield return cell;
        else for (int r = Math.Min(_anchorRow, _endRow); r <= Math.Max(_anchorRow, _endRow); r++)
            for (int c = Math.Min(_anchorColumn, _endColumn); c <= Math.Max(_anchorColumn, _endColumn); c++) yield return (r, c);
    }

    /// <summary>
    /// Writes the bounding box of the selection as tab-separated lines; unselected cells inside the
    /// box give empty fields, so cells (0,0) and (1,2) copy as two lines of three fields.
    /// </summary>
    private void Copy()
    {
        var cells = SelectedCells().ToHashSet();
        if (cells.Count == 0) return;
        int r1 = cells.Min(p => p.Row), r2 = cells.Max(p => p.Row);
        int c1 = cells.Min(p => p.Column), c2 = cells.Max(p => p.Column);
        var lines = new List<string>();
        if (_copyColumnHeaders)
        {
            var header = new List<string>();
            if (_copyRowHeaders) header.Add(CornerText);
            // Header texts cover the same column range as the data lines, with CornerText first
            // when row headers are copied.
            for (int c = c1; c <= c2; c++) header.Add(_columns[c].Header);
            lines.Add(string.Join("\t", header));
        }
        for (int r = r1; r <= r2; r++)
        {
            var fields = new List<string>();
            if (_copyRowHeaders) fields.Add(_rowHeaderGetter?.Invoke(_rows[r]) ?? "");
            for (int c = c1; c <= c2; c++) fields.Add(cells.Contains((r, c)) ? _columns[c].GetValue(_rows[r]) : "");
            lines.Add(string.Join("\t", fields));
        }
        // Clipboard access can throw ExternalException, for example while another process holds
        // the clipboard; the copy is then dropped without notice.
        try { System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines)); }
        catch (ExternalException) { }
    }

    /// <summary>
    /// Pastes from the current cell, not the selection's top-left: "1\t2\n3" at (4,1) writes 1 to
    /// (4,1), 2 to (4,2) and 3 to (5,1). Fields past the last row or column are dropped.
    /// </summary>
    private void Paste()
    {
        if (!CommitPendingEdit() || !HasSelection) return;
        string text;
        try { text = System.Windows.Clipboard.GetText(); }
        catch (ExternalException) { return; }
        if (text.Length == 0) return;
        var changed = new HashSet<(int Row, int Column)>();
        // CRLF and lone CR become LF, and trailing line breaks are trimmed so copied text does not
        // paste an extra empty row.
        var rows = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        bool aborted = false;
        for (int i = 0; i < rows.Length && _row + i < _rows.Count && !aborted; i++)
        {
            var fields = rows[i].Split('\t');
            for (int j = 0; j < fields.Length && _column + j < _columns.Count; j++)
            {
                int r = _row + i, c = _column + j;
                // Read-only cells are skipped but still take their position in the pasted block.
                if (_columns[c].IsReadOnly) continue;
                // The first rejected cell stops the whole paste; cells already written keep their
                // new values, and only those are reported in BulkEditCompleted.
                if (!CommitValue(r, c, fields[j], true)) { aborted = true; break; }
                changed.Add((r, c));
            }
        }
        if (changed.Count > 0) BulkEditCompleted?.Invoke(this, new ShapeWinGridBulkEditEventArgs(changed));
    }
    /// <summary>
    /// Clears the selected cells by committing an empty string to each one through the normal edit
    /// events; read-only cells are skipped and the first rejection stops the rest.
    /// </summary>
    private void DeleteCells()
    {
        var changed = new HashSet<(int Row, int Column)>();
        foreach (var p in SelectedCells().ToArray())
        {
            if (_columns[p.Column].IsReadOnly) continue;
            if (!CommitValue(p.Row, p.Column, "", true)) break;
            changed.Add(p);
        }
        if (changed.Count > 0) BulkEditCompleted?.Invoke(this, new ShapeWinGridBulkEditEventArgs(changed));
    }

    /// <summary>
    /// Called from each surface's OnRender; each kind draws its own part, using only rows inside
    /// the viewport.
    /// </summary>
    private void Paint(MatrixSurface surface, DrawingContext dc)
    {
        var kind = surface.Kind;
        double width = surface.ActualWidth, height = surface.ActualHeight;
        // Cached brushes; resolved once on Loaded, never touched in this hot path.
        dc.DrawRectangle(kind == SurfaceKind.Body ? _contentBrush : _headerBrush, null, new Rect(0, 0, width, height));
        // One-dip header and row separators, matching the DevExpress grid's visual style.
        var pen = _linePen;
        if (kind == SurfaceKind.Corner)
        {
            DrawLabel(dc, CornerText, new Rect(0, 0, width, height), _textBrush, FontWeights.Normal, TextAlignment.Left);
            dc.DrawLine(pen, new Point(width - 0.5, 0), new Point(width - 0.5, height));
            dc.DrawLine(pen, new Point(0, height - 0.5), new Point(width, height - 0.5));
            return;
        }
        // Scroll 30, height 100 and RowHeight 22 give rows floor(30/22) = 1 through floor(130/22)
        // = 5, capped at the last row; partly visible rows are drawn and clipping trims them.
        int firstVisualRow = Math.Max(0, (int)Math.Floor(_vertical.Value / RowHeight));
        int lastVisualRow = Math.Min(_rows.Count - 1, (int)Math.Floor((_vertical.Value + height) / RowHeight));
        if (kind == SurfaceKind.RowHeader)
        {
            for (int visualRow = firstVisualRow; visualRow <= lastVisualRow; visualRow++)
            {
                // Rows are drawn at content y minus scroll, the same mapping the body uses, so
                // header and body rows line up.
                var rowRect = new Rect(0, visualRow * RowHeight - _vertical.Value, width, RowHeight);
                if (IsRowHeaderSelected(visualRow)) dc.DrawRectangle(_headerHighlightBrush, null, rowRect);
                DrawLabel(dc, _rowHeaderGetter?.Invoke(_rows[visualRow]) ?? "",
                    rowRect, _textBrush, FontWeights.Normal, TextAlignment.Center);
                dc.DrawLine(pen, new Point(0, rowRect.Bottom - 0.5), new Point(width, rowRect.Bottom - 0.5));
            }
            dc.DrawLine(pen, new Point(width - 0.5, 0), new Point(width - 0.5, height));
            return;
        }
        // Body and column headers share horizontal offsets; headers stop at _totalWidth like the body.
        for (int columnIndex = 0; columnIndex < _columns.Count; columnIndex++)
        {
            double x = _columnOffsets[columnIndex] - _horizontal.Value;
            double columnWidth = _columns[columnIndex].Width;
            // Columns entirely left or right of the surface are skipped.
            if (x + columnWidth <= 0 || x >= width) continue;
            var column = _columns[columnIndex];
            double columnRightEdge;
            if (kind == SurfaceKind.ColumnHeader)
            {
                var headerRect = new Rect(x, 0, columnWidth, height);
                if (IsColumnHeaderSelected(columnIndex)) dc.DrawRectangle(_headerHighlightBrush, null, headerRect);
                DrawLabel(dc, column.Header, headerRect, _textBrush, FontWeights.Normal, column.HeaderTextAlignment);
                // In the header, the column separator runs the full header height.
                columnRightEdge = height;
            }
            else
            {
                for (int visualRow = firstVisualRow; visualRow <= lastVisualRow; visualRow++)
                {
                    var cellRect = new Rect(x, visualRow * RowHeight - _vertical.Value, columnWidth, RowHeight);
                    // Selection takes precedence over hover, and hover over the plain background.
                    Brush background = IsSelected(visualRow, columnIndex) ? _selectionBrush
                        : (visualRow == _hoverRow && columnIndex == _hoverColumn ? _hoverBrush : _contentBrush);
                    dc.DrawRectangle(background, null, cellRect);
                    // Editable cells use the edit brush and the column's font weight; read-only
                    // cells use normal text.
                    DrawLabel(dc, column.GetValue(_rows[visualRow]), cellRect,
                        column.IsReadOnly ? _textBrush : _editBrush,
                        column.IsReadOnly ? FontWeights.Normal : column.FontWeight, column.TextAlignment);
                    dc.DrawLine(pen, new Point(x, cellRect.Bottom - 0.5), new Point(x + columnWidth, cellRect.Bottom - 0.5));
                }
                // Column separators stop at the last populated row, matching XtraGrid's empty-space behavior.
                columnRightEdge = Math.Min(height, Math.Max(0, _rows.Count * RowHeight - _vertical.Value));
            }
            // Each column's right separator, drawn half a unit inside its edge.
            dc.DrawLine(pen, new Point(x + columnWidth - 0.5, 0), new Point(x + columnWidth - 0.5, columnRightEdge));
        }
        // The header's bottom line spans the full surface width.
        if (kind == SurfaceKind.ColumnHeader) dc.DrawLine(pen, new Point(0, height - 0.5), new Point(width, height - 0.5));
    }

    /// <summary>
    /// Text gets 4 units of padding on each side, so cells 8 or fewer units wide draw nothing; it
    /// is trimmed with an ellipsis, centered vertically and clipped to the cell.
    /// </summary>
    private void DrawLabel(DrawingContext dc, string text, Rect rect,
        Brush brush, FontWeight weight, TextAlignment alignment)
    {
        if (string.IsNullOrEmpty(text) || rect.Width <= 8) return;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle, weight, FontStretch), FontSize, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = rect.Width - 8, MaxTextHeight = Math.Max(1, rect.Height), Trimming = TextTrimming.CharacterEllipsis, TextAlignment = alignment };
        // The clip is pushed and popped around each label so text cannot spill into neighbouring
        // cells.
        dc.PushClip(new RectangleGeometry(rect));
        dc.DrawText(formatted, new Point(rect.X + 4, rect.Y + Math.Max(0, (rect.Height - formatted.Height) / 2)));
        dc.Pop();
    }

    /// <summary>Release editor state, pointer capture, event handlers and scrollbar subscriptions.</summary>
    public void Dispose()
    {
        // A second call does nothing; the flag also stops queued lost-focus commits.
        if (_disposed) return;
        _disposed = true;
        RemoveEditor();
        // Any surface still holding mouse capture from a drag releases it.
        foreach (var surface in new[] { _corner, _columnHeader, _rowHeader, _body })
            if (surface.IsMouseCaptured) surface.ReleaseMouseCapture();
        Loaded -= GridLoaded;
        PreviewKeyDown -= GridKeyDown;
        PreviewTextInput -= GridTextInput;
        PreviewMouseWheel -= GridMouseWheel;
        _bodyHost.SizeChanged -= BodySizeChanged;
        _horizontal.ValueChanged -= ScrollValueChanged;
        _vertical.ValueChanged -= ScrollValueChanged;
        // Data and the row header getter are dropped, so a later paint shows no cells.
        _rows.Clear();
        _columns.Clear();
        _rowHeaderGetter = null;
    }

    /// <summary>
    /// Selects which part Paint draws and how SurfaceDown interprets a click.
    /// </summary>
    private enum SurfaceKind { Corner, ColumnHeader, RowHeader, Body }

    /// <summary>
    /// Thin element that forwards mouse input and rendering to the owner; its only state is its
    /// kind.
    /// </summary>
    private sealed class MatrixSurface : FrameworkElement
    {
        private readonly MatrixGrid _owner;
        public SurfaceKind Kind { get; }
        public MatrixSurface(MatrixGrid owner, SurfaceKind kind)
        {
            _owner = owner;
            Kind = kind;
            ClipToBounds = true;
            MouseLeftButtonDown += (_, e) => owner.SurfaceDown(this, e);
            MouseMove += (_, e) => owner.SurfaceMove(this, e);
            // Releasing the button on the surface ends any drag and frees the capture.
            MouseLeftButtonUp += (_, _) => { owner._dragging = false; if (IsMouseCaptured) ReleaseMouseCapture(); };
            // Losing capture for any reason also ends the drag, so SurfaceMove stops extending the
            // selection.
            LostMouseCapture += (_, _) => owner._dragging = false;
            MouseLeave += (_, _) =>
            {
                ToolTip = null;       // never keep a stale value-preview tooltip around
                if (Kind == SurfaceKind.Body)
                {
                    // Clearing hover on exit keeps a stale hover highlight from being painted.
                    owner._hoverRow = owner._hoverColumn = -1;
                    InvalidateVisual();
                }
            };
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // WPF calls OnRender after each InvalidateVisual; all drawing goes through the owner's
            // shared state.
            _owner.Paint(this, dc);
        }
    }
}
