/*
 * Renders a list as a grid whose first column holds a checkbox and whose other columns show text,
 * drawing every cell directly instead of creating a control per cell. A fixed header surface sits
 * above a ScrollViewer whose content is a body surface sized to the full grid, and the header is
 * shifted by the horizontal offset to stay aligned. Selection, hover and keyboard focus are kept
 * as row objects or indices plus a column index where 0 is the checkbox column and c + 1 is
 * _columns[c]. Check state is read and written only through the delegates passed to SetData, so
 * checkboxes stay unchecked and inert until SetData has run. Mouse input from both surfaces is
 * routed back to MouseDownAt and MouseMoveAt on the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX.Helpers;

public sealed class CheckListGrid : UserControl, IDisposable
{
    /// <summary>
    /// Tri-state header checkbox value; null draws the filled square, and any change repaints only
    /// the header.
    /// </summary>
    public static readonly DependencyProperty HeaderCheckStateProperty =
        DependencyProperty.Register(nameof(HeaderCheckState), typeof(bool?), typeof(CheckListGrid),
            new FrameworkPropertyMetadata(false, (d, e) => ((CheckListGrid)d)._header?.InvalidateVisual()));

    private const double RowHeight = 20;
    private const double HeaderHeight = 24;
    private const double CheckWidth = 40;
    private readonly ScrollViewer _scroll;
    private readonly GridRowScroll _rowScroll;
    private readonly ListSurface _body;
    private readonly ListSurface _header;
    private readonly List<object> _rows = [];
    private readonly List<ShapeWinGridColumn> _columns = [];
    /// <summary>
    /// Selection is keyed by row object, not row index, so a selected cell stays with its row after
    /// sorting; the column part uses 0 for the checkbox column.
    /// </summary>
    private readonly HashSet<(object row, int column)> _selected = [];
    private Func<object, bool>? _getCheck;
    private Action<object, bool>? _setCheck;
    /// <summary>
    /// Row indices into _rows in the current sorted order; -1 means none.
    /// </summary>
    private int _active = -1, _anchor = -1, _hover = -1;
    /// <summary>
    /// _sortColumn indexes _columns directly, while the other three use the shifted numbering where
    /// 0 is the checkbox column.
    /// </summary>
    private int _sortColumn = -1, _activeColumn = -1, _anchorColumn = -1, _hoverColumn = -1;
    private bool _sortDescending, _dragSelecting, _disposed;
    /// <summary>
    /// Index into _columns of the column being dragged wider, or -1; _resizeStart and _resizeWidth
    /// hold the pointer x and width when the drag began.
    /// </summary>
    private int _resizeColumn = -1;
    private double _resizeStart, _resizeWidth;
    private Brush _background = Brushes.White, _headerBrush = Brushes.WhiteSmoke, _foreground = Brushes.Black;
    private Brush _selectedBrush = Brushes.LightBlue, _hoverBrush = Brushes.WhiteSmoke;
    private Pen _line = new(Brushes.LightGray, 1);
    private Pen _checkBorder = new(Brushes.Blue, 1), _checkMark = new(Brushes.Blue, 2);

    public event EventHandler? HeaderCheckClicked;

    public bool? HeaderCheckState
    {
        get => GetValue(HeaderCheckStateProperty) as bool?;
        set => SetValue(HeaderCheckStateProperty, value);
    }

    public CheckListGrid()
    {
        // Focus is required for the PreviewKeyDown navigation and the Copy command to reach this
        // control.
        Focusable = true;
        FocusVisualStyle = null;
        FontSize = 12;
        SnapsToDevicePixels = UseLayoutRounding = true;
        _body = new(this, false);
        _header = new(this, header: true) { Height = HeaderHeight, ClipToBounds = true };
        _body.HorizontalAlignment = HorizontalAlignment.Left;
        _body.VerticalAlignment = VerticalAlignment.Top;
        _scroll = new() { Content = _body, CanContentScroll = false, Padding = new(0), Margin = new(0), BorderThickness = new(0), HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _scroll.ScrollChanged += ScrollChanged;
        _rowScroll = new(this, _scroll, () => RowHeight, UpdateExtent);
        Grid grid = new();
        grid.RowDefinitions.Add(new() { Height = new(HeaderHeight) });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grid.Children.Add(_header);
        Grid.SetRow(_scroll, 1);
        grid.Children.Add(_scroll);
        Content = grid;
        Loaded += GridLoaded;
        PreviewKeyDown += GridKeyDown;
        // Copy is enabled only while at least one cell is selected.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (_, _) => CopyCells(), (_, e) => e.CanExecute = _selected.Count > 0));
    }

    public void SetData(IEnumerable rows, IEnumerable<ShapeWinGridColumn> columns, Func<object, bool> getIsChecked, Action<object, bool> setIsChecked)
    {
        // Columns and check delegates are replaced before SetRows so the first sort and paint use
        // the new set.
        _columns.Clear(); _columns.AddRange(columns); _getCheck = getIsChecked; _setCheck = setIsChecked;
        SetRows(rows);
    }

    public void SetRows(IEnumerable rows)
    {
        // Handlers are removed from the old rows first so they no longer repaint this grid after
        // being replaced.
        UnsubscribeRows();
        _rows.Clear();
        foreach (object row in rows) _rows.Add(row);
        foreach (INotifyPropertyChanged row in _rows.OfType<INotifyPropertyChanged>()) row.PropertyChanged += RowChanged;
        // Selection and positions are cleared because they refer to the old rows; the previous
        // sort column is reapplied only if it still exists among the current columns.
        _selected.Clear();
        _active = _anchor = _hover = -1; _activeColumn = _anchorColumn = _hoverColumn = -1;
        ApplySort();
        UpdateExtent();
        _scroll.ScrollToVerticalOffset(0);
    }

    private void UnsubscribeRows()
    {
        foreach (INotifyPropertyChanged row in _rows.OfType<INotifyPropertyChanged>()) row.PropertyChanged -= RowChanged;
    }

    /// <summary>
    /// Any property change on any row repaints the whole body, since the grid does not know which
    /// cells the property feeds.
    /// </summary>
    private void RowChanged(object? sender, PropertyChangedEventArgs e) => _body.InvalidateVisual();

    /// <summary>
    /// Checkbox column plus every data column; for widths 100 and 60 this is 40 + 160 = 200.
    /// </summary>
    private double TotalWidth => CheckWidth + _columns.Sum(c => c.Width);
    private void UpdateExtent()
    {
        _body.Width = TotalWidth;
        // The body surface is given the full content size so the ScrollViewer can scroll it; 50
        // rows give a row total of 1000.
        _body.Height = GridRowScroll.ExtentHeight(_scroll, _rows.Count * RowHeight, RowHeight);
        _body.InvalidateVisual(); _header.InvalidateVisual();
    }

    /// <summary>
    /// Theme brushes are looked up once when loaded; each missing key falls back to the same
    /// default used by the field initialisers.
    /// </summary>
    private void GridLoaded(object sender, RoutedEventArgs e)
    {
        Brush B(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        _background = B("WinContentBackgroundBrush", Brushes.White);
        _headerBrush = B("DataGridBackgroundBrush", Brushes.WhiteSmoke);
        _foreground = Brushes.Black;
        _selectedBrush = B("DataGridSelectedBackgroundBrush", Brushes.LightBlue);
        _hoverBrush = B("DataGridHoverBackgroundBrush", Brushes.WhiteSmoke);
        _line = new(B("DataGridGridLineBrush", Brushes.LightGray), 1);
        _checkBorder = new(B("WinContentEditTextBrush", Brushes.Blue), 1);
        _checkMark = new(_checkBorder.Brush, 2);
        // Pens are frozen since they are reused for every cell drawn.
        foreach (Pen pen in new[] { _line, _checkBorder, _checkMark }) if (pen.CanFreeze) pen.Freeze();
        Background = _background;
        BorderBrush = B("DataGridBorderBrush", Brushes.Gray);
        BorderThickness = new(1);
        UpdateExtent();
    }

    private void ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Scrolling moves content under a still pointer, so hover and tooltip are cleared rather
        // than left on the wrong cell.
        _hover = _hoverColumn = -1; _body.ToolTip = null; _body.InvalidateVisual(); _header.InvalidateVisual();
    }

    /// <summary>
    /// Each cell draws only its right and bottom lines, so neighbouring cells share one grid line.
    /// Text is padded 4 to the left, limited to one line with an ellipsis at width minus 8 (at
    /// least 1), centred vertically and clipped to the cell.
    /// </summary>
    private void DrawCell(DrawingContext dc, Rect rect, string text, Brush background)
    {
        dc.DrawRectangle(background, null, rect);
        dc.DrawLine(_line, new(rect.Right, rect.Top), new(rect.Right, rect.Bottom));
        dc.DrawLine(_line, new(rect.Left, rect.Bottom), new(rect.Right, rect.Bottom));
        if (string.IsNullOrEmpty(text)) return;
        FormattedText formatted = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), FontSize,
            _foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, rect.Width - 8), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        dc.PushClip(new RectangleGeometry(rect));
        dc.DrawText(formatted, new(rect.Left + 4, rect.Top + Math.Max(0, (rect.Height - formatted.Height) / 2)));
        dc.Pop();
    }

    /// <summary>
    /// A 13 by 13 box; x 13.5 centres it in the 40 wide column (13.5 + 6.5 = 20), and a 20 high row
    /// puts its top at y + 3.5.
    /// </summary>
    private static Rect CheckRect(double y, double height) => new(13.5, y + (height - 13) / 2, 13, 13);
    private void DrawCheck(DrawingContext dc, Rect box, bool? value)
    {
        dc.DrawRectangle(_background, _checkBorder, box);
        // The indeterminate square is inset 3 and its edges are rounded to device pixels and
        // pinned with guidelines so it draws sharp at any DPI.
        if (value == null)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double left = Math.Round((box.Left + 3) * dpi.DpiScaleX) / dpi.DpiScaleX;
            double top = Math.Round((box.Top + 3) * dpi.DpiScaleY) / dpi.DpiScaleY;
            double right = Math.Round((box.Right - 3) * dpi.DpiScaleX) / dpi.DpiScaleX;
            double bottom = Math.Round((box.Bottom - 3) * dpi.DpiScaleY) / dpi.DpiScaleY;
            GuidelineSet guidelines = new();
            guidelines.GuidelinesX.Add(left); guidelines.GuidelinesX.Add(right);
            guidelines.GuidelinesY.Add(top); guidelines.GuidelinesY.Add(bottom);
            dc.PushGuidelineSet(guidelines);
            dc.DrawRectangle(_checkMark.Brush, null, new(left, top, right - left, bottom - top));
            dc.Pop();
        }
        else if (value == true)
        {
            // True draws a tick from two strokes meeting near the lower left; false leaves the box
            // empty.
            dc.DrawLine(_checkMark, new(box.Left + 2, box.Top + 7), new(box.Left + 5, box.Bottom - 2));
            dc.DrawLine(_checkMark, new(box.Left + 5, box.Bottom - 2), new(box.Right - 2, box.Top + 2));
        }
    }

    private void Render(DrawingContext dc, bool header)
    {
        if (header)
        {
            dc.DrawRectangle(_headerBrush, null, new Rect(0, 0, _header.ActualWidth, HeaderHeight));
            // The header is clipped to the body's viewport width and shifted left by the
            // horizontal offset so its columns line up with the scrolled body.
            dc.PushClip(new RectangleGeometry(new(0, 0, Math.Max(0, _scroll.ViewportWidth), HeaderHeight)));
            dc.PushTransform(new TranslateTransform(-_scroll.HorizontalOffset, 0));
            DrawCell(dc, new(0, 0, CheckWidth, HeaderHeight), "", _headerBrush);
            DrawCheck(dc, CheckRect(0, HeaderHeight), HeaderCheckState);
            double x = CheckWidth;
            for (int c = 0; c < _columns.Count; c++)
            {
                string mark = c == _sortColumn ? (_sortDescending ? " ▼" : " ▲") : "";
                DrawCell(dc, new(x, 0, _columns[c].Width, HeaderHeight), _columns[c].Header + mark, _headerBrush); x += _columns[c].Width;
            }
            // Two pops undo the clip and the transform pushed above.
            dc.Pop(); dc.Pop(); return;
        }
        // The body surface is as large as the whole grid, so the visible part is the viewport
        // rectangle at the scroll offsets in surface coordinates.
        Rect viewport = new(_scroll.HorizontalOffset, _scroll.VerticalOffset, Math.Max(0, _scroll.ViewportWidth), Math.Max(0, _scroll.ViewportHeight));
        dc.PushClip(new RectangleGeometry(viewport)); dc.DrawRectangle(_background, null, viewport);
        // Only visible rows are drawn; with offset 95 and viewport height 100, first is 4 and last
        // is Ceiling(195 / 20) = 10, capped at the last row.
        int first = Math.Max(0, (int)(_scroll.VerticalOffset / RowHeight));
        int last = Math.Min(_rows.Count - 1, (int)Math.Ceiling((_scroll.VerticalOffset + _scroll.ViewportHeight) / RowHeight));
        for (int r = first; r <= last; r++)
        {
            double y = r * RowHeight; double x = CheckWidth;
            DrawCell(dc, new(0, y, CheckWidth, RowHeight), "", CellBackground(r, 0));
            DrawCheck(dc, CheckRect(y, RowHeight), _getCheck?.Invoke(_rows[r]) ?? false);
            for (int c = 0; c < _columns.Count; c++)
            {
                ShapeWinGridColumn column = _columns[c];
                DrawCell(dc, new(x, y, column.Width, RowHeight), column.GetValue(_rows[r]), CellBackground(r, c + 1));
                x += column.Width;
            }
        }
        dc.Pop();
    }

    private void ApplySort()
    {
        if (_sortColumn < 0 || _sortColumn >= _columns.Count) return;
        // The active row is remembered by object so its new index can be found after the reorder.
        object? active = _active >= 0 && _active < _rows.Count ? _rows[_active] : null;
        ShapeWinGridColumn column = _columns[_sortColumn];
        // Rows are ordered by each column's displayed text, ignoring case in the current culture,
        // so "10" sorts before "9".
        var rows = _sortDescending ? _rows.OrderByDescending(column.GetValue, StringComparer.CurrentCultureIgnoreCase).ToList() : _rows.OrderBy(column.GetValue, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The anchor is reset to the active cell so a later Shift selection extends from where
        // focus ended up.
        _rows.Clear(); _rows.AddRange(rows); _active = active == null ? -1 : _rows.IndexOf(active); _anchor = _active; _anchorColumn = _activeColumn;
        _body.InvalidateVisual(); _header.InvalidateVisual();
    }

    private void SelectCell(int row, int column, bool extend, bool toggle)
    {
        // Column may equal _columns.Count because column 0 is the checkbox column.
        if (row < 0 || row >= _rows.Count || column < 0 || column > _columns.Count) return;
        // Shift replaces the selection with the rectangle between anchor and target in the current
        // row order; the anchor does not move.
        if (extend && _anchor >= 0 && _anchorColumn >= 0)
        {
            _selected.Clear();
            for (int r = Math.Min(_anchor, row); r <= Math.Max(_anchor, row); r++)
                for (int c = Math.Min(_anchorColumn, column); c <= Math.Max(_anchorColumn, column); c++) _selected.Add((_rows[r], c));
        }
        else
        {
            // A plain selection clears and adds one cell; with toggle, a selected cell is removed
            // and an unselected one added.
            if (!toggle) _selected.Clear(); if (!toggle || !_selected.Remove((_rows[row], column))) _selected.Add((_rows[row], column));
            _anchor = row; _anchorColumn = column;
        }
        _active = row; _activeColumn = column; _body.InvalidateVisual();
    }

    /// <summary>
    /// Selection colour wins over hover colour.
    /// </summary>
    private Brush CellBackground(int row, int column) => _selected.Contains((_rows[row], column)) ? _selectedBrush : row == _hover && column == _hoverColumn ? _hoverBrush : _background;
    /// <summary>
    /// Returns 0 for the checkbox column, c + 1 for data column c, or -1 outside; with widths 100
    /// and 60, x 30 gives 0, x 120 gives 1, x 150 gives 2 and x 200 gives -1.
    /// </summary>
    private int HitColumn(double x)
    {
        if (x < 0 || x >= TotalWidth) return -1;
        if (x < CheckWidth) return 0;
        double left = CheckWidth;
        for (int c = 0; c < _columns.Count; c++) { left += _columns[c].Width; if (x < left) return c + 1; }
        return -1;
    }

    private void BringCellIntoView()
    {
        if (_active < 0 || _activeColumn < 0) return;
        double it = _active * RowHeight;
        // Scrolls only as far as needed: up to the row top if it is above the viewport, or so its
        // bottom touches the viewport bottom if it is below.
        if (it < _scroll.VerticalOffset) _scroll.ScrollToVerticalOffset(it); else if (it + RowHeight > _scroll.VerticalOffset + _scroll.ViewportHeight) _scroll.ScrollToVerticalOffset(it + RowHeight - _scroll.ViewportHeight);
        // Left edge of the active cell, the checkbox width plus the widths of the data columns
        // before it.
        double left = _activeColumn == 0 ? 0 : CheckWidth + _columns.Take(_activeColumn - 1).Sum(c => c.Width);
        double width = _activeColumn == 0 ? CheckWidth : _columns[_activeColumn - 1].Width;
        if (left < _scroll.HorizontalOffset) _scroll.ScrollToHorizontalOffset(left); else if (left + width > _scroll.HorizontalOffset + _scroll.ViewportWidth) _scroll.ScrollToHorizontalOffset(left + width - _scroll.ViewportWidth);
    }

    private void CopyCells()
    {
        // The copied block spans from the lowest to the highest selected column, so gaps in a
        // ragged selection become empty fields.
        if (_selected.Count == 0) return; int first = _selected.Min(cell => cell.column), last = _selected.Max(cell => cell.column);
        HashSet<object> rowSet = _selected.Select(cell => cell.row).ToHashSet();
        // Rows come out in display order, one line each with tab-separated fields; the checkbox
        // column is written as True or False.
        var lines = _rows.Where(rowSet.Contains).Select(row => string.Join("\t", Enumerable.Range(first, last - first + 1).Select(c => _selected.Contains((row, c)) ? (c == 0 ? (_getCheck?.Invoke(row) ?? false).ToString() : _columns[c - 1].GetValue(row)) : "")));
        // Any clipboard exception is ignored, so a failed copy does nothing visible.
        try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); } catch { }
    }

    /// <summary>
    /// Handled in the preview phase so arrow and page keys act here before the ScrollViewer scrolls
    /// with them.
    /// </summary>
    private void GridKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl && e.Key == Key.C) { CopyCells(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.A)
        {
            // Select all includes the checkbox column of every row.
            _selected.Clear(); foreach (var r in _rows) for (int c = 0; c <= _columns.Count; c++) _selected.Add((r, c));
            if (_rows.Count > 0) { _active = _anchor = 0; _activeColumn = _anchorColumn = 0; }
            _body.InvalidateVisual(); e.Handled = true; return;
        }
        if (_rows.Count == 0) return;
        // Space flips the check only when the focused cell is in the checkbox column.
        if (e.Key == Key.Space && _active >= 0 && _activeColumn == 0) { _setCheck?.Invoke(_rows[_active], !(_getCheck?.Invoke(_rows[_active]) ?? false)); e.Handled = true; return; }
        // With no active cell, movement starts from the top left; a page is the number of whole
        // rows in the viewport, at least 1.
        int row = Math.Max(0, _active), column = Math.Max(0, _activeColumn), page = Math.Max(1, (int)(_scroll.ViewportHeight / RowHeight));
        switch (e.Key)
        {
            case Key.Up: row = Math.Max(0, row - 1); break;
            case Key.Down: row = Math.Min(_rows.Count - 1, row + 1); break;
            case Key.Left: column = Math.Max(0, column - 1); break;
            case Key.Right: column = Math.Min(_columns.Count, column + 1); break;
            case Key.Home: column = 0; if (ctrl) row = 0; break;
            case Key.End: column = _columns.Count; if (ctrl) row = _rows.Count - 1; break;
            case Key.PageUp: row = Math.Max(0, row - page); break;
            case Key.PageDown: row = Math.Min(_rows.Count - 1, row + page); break;
            // Other keys are left unhandled so they continue to other handlers.
            default: return;
        }
        SelectCell(row, column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0, false);
        BringCellIntoView(); e.Handled = true;
    }

    private void MouseDownAt(ListSurface surface, MouseButtonEventArgs e)
    {
        Focus(); Keyboard.Focus(this); Point point = e.GetPosition(surface);
        if (surface.IsHeader)
        {
            point.X += _scroll.HorizontalOffset;
            double left = CheckWidth;
            for (int c = 0; c < _columns.Count; c++)
            {
                left += _columns[c].Width;
                // A press within 4 of a column's right edge starts a resize, which takes
                // precedence over sorting or the header checkbox.
                if (Math.Abs(point.X - left) <= 4)
                {
                    // The start x is measured against the whole control, which does not move as
                    // the header scrolls while dragging.
                    _resizeColumn = c; _resizeStart = e.GetPosition(this).X; _resizeWidth = _columns[c].Width;
                    surface.CaptureMouse(); e.Handled = true; return;
                }
            }
            if (CheckRect(0, HeaderHeight).Contains(point) && _rows.Count > 0)
            {
                // The header checkbox becomes true from false or null and false from true;
                // SetCurrentValue keeps any binding on the property.
                SetCurrentValue(HeaderCheckStateProperty, HeaderCheckState != true); HeaderCheckClicked?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                double checkLeft = CheckWidth;
                for (int c = 0; c < _columns.Count; c++)
                {
                    if (point.X >= checkLeft && point.X < checkLeft + _columns[c].Width)
                    { _sortDescending = _sortColumn == c && !_sortDescending; _sortColumn = c; ApplySort(); break; }
                    checkLeft += _columns[c].Width;
                }
            }
            e.Handled = true; return;
        }
        // The body surface spans the whole grid, so the point needs no scroll adjustment.
        int row = (int)(point.Y / RowHeight);
        int column = HitColumn(point.X);
        if (point.Y >= 0 && row < _rows.Count && column >= 0)
        {
            // A click inside a checkbox flips the check without changing the selection.
            if (CheckRect(row * RowHeight, RowHeight).Contains(point))
                _setCheck?.Invoke(_rows[row], !(_getCheck?.Invoke(_rows[row]) ?? false));
            else
            {
                bool toggle = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                SelectCell(row, column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0, toggle);
                // Mouse capture keeps drag selection working when the pointer leaves the surface;
                // Ctrl clicks do not start a drag.
                if (!toggle) { _dragSelecting = true; surface.CaptureMouse(); }
            }
        }
        e.Handled = true;
    }

    private void MouseMoveAt(ListSurface surface, MouseEventArgs e)
    {
        Point point = e.GetPosition(surface);
        if (surface.IsHeader)
        {
            // A resized column can not shrink below 40.
            if (_resizeColumn >= 0) { _columns[_resizeColumn].Width = Math.Max(CheckWidth, _resizeWidth + e.GetPosition(this).X - _resizeStart); UpdateExtent(); }
            double left = CheckWidth; bool edge = false;
            foreach (var column in _columns) { left += column.Width; edge |= Math.Abs(point.X + _scroll.HorizontalOffset - left) <= 4; }
            surface.Cursor = edge || _resizeColumn >= 0 ? Cursors.SizeWE : Cursors.Arrow;
            return;
        }
        int hovered = (int)(point.Y / RowHeight);
        if (_dragSelecting && e.LeftButton == MouseButtonState.Pressed && _rows.Count > 0)
        {
            // The pointer is clamped to the grid so dragging past an edge still selects the
            // nearest row and column; TotalWidth minus .001 keeps HitColumn from returning -1 at
            // the right edge.
            SelectCell(Math.Clamp((int)(point.Y / RowHeight), 0, _rows.Count - 1), HitColumn(Math.Clamp(point.X, 0, TotalWidth - .001)), true, false); BringCellIntoView();
        }
        _hoverColumn = HitColumn(point.X);
        _hover = point.Y >= 0 && hovered < _rows.Count && _hoverColumn >= 0 ? hovered : -1;
        surface.ToolTip = null;
        if (_hover >= 0)
        {
            double left = CheckWidth;
            foreach (var column in _columns)
            {
                // The tooltip shows a data cell's full text, which may be cut off with an ellipsis
                // in the cell; the checkbox column gets none.
                if (point.X >= left && point.X < left + column.Width) { surface.ToolTip = column.GetValue(_rows[_hover]); break; }
                left += column.Width;
            }
        }
        _body.InvalidateVisual();
    }

    public void Dispose()
    {
        _rowScroll.Dispose();
        // Later calls skip the cleanup below, which unhooks rows and handlers, drops the delegates
        // and removes the content.
        if (_disposed) return;
        _disposed = true;
        UnsubscribeRows(); _rows.Clear(); _selected.Clear(); _getCheck = null; _setCheck = null;
        _scroll.ScrollChanged -= ScrollChanged; Loaded -= GridLoaded; PreviewKeyDown -= GridKeyDown;
        HeaderCheckClicked = null; Content = null;
    }

    /// <summary>
    /// Drawing surface used for both the header and the body; it forwards input and rendering to
    /// the owning grid, with IsHeader telling them apart.
    /// </summary>
    private sealed class ListSurface : FrameworkElement
    {
        private readonly CheckListGrid _owner;
        public bool IsHeader { get; }
        public ListSurface(CheckListGrid owner, bool header)
        {
            _owner = owner; IsHeader = header; SnapsToDevicePixels = UseLayoutRounding = true;
            MouseLeftButtonDown += (_, e) => owner.MouseDownAt(this, e);
            MouseMove += (_, e) => owner.MouseMoveAt(this, e);
            // Releasing the button ends any drag selection or resize, and so does losing capture
            // below.
            MouseLeftButtonUp += (_, e) => { owner._dragSelecting = false; owner._resizeColumn = -1; ReleaseMouseCapture(); e.Handled = true; };
            LostMouseCapture += (_, _) => { owner._dragSelecting = false; owner._resizeColumn = -1; };
            MouseLeave += (_, _) => { owner._hover = owner._hoverColumn = -1; ToolTip = null; owner._body.InvalidateVisual(); };
        }
        protected override void OnRender(DrawingContext drawingContext) => _owner.Render(drawingContext, IsHeader);
    }
}
