/*
 * Draws the result and hover tables on the flowsheet canvas, and adds, moves and removes the
 * overlays placed there. FlowsheetTableVisual paints a whole bordered table in OnRender from
 * widths and heights fixed in its constructor. CreateCell builds one Grid cell for hover tables
 * from a shared FluentTextStyle. The MainWindow helpers find canvas children by their string Tag,
 * compared without regard to case, so pressure tables and the legend are found and removed by tag
 * rather than by reference. AddLegendGrid first deletes any existing legend, so calling it again
 * replaces the legend rather than adding a second one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Text style shared by the cells of one hover table (CreateHoverTableVisual).
    /// </summary>
    internal struct FluentTextStyle
    {
        public FontFamily fontFamily;
        public double fontSize;
        public FontWeight fontWeight;
        public FontStyle fontStyle;
        public bool isUnderline;
        public Brush foreground;
    }

    /// <summary>
    /// The drawn result table of a flowsheet item: a header row with the item name, then one row
    /// per variable with its label (basic rows), value and unit (advanced rows) columns.
    /// </summary>
    internal sealed class FlowsheetTableVisual : FrameworkElement
    {
        private readonly string _title;
        /// <summary>
        /// A null ValueBrush means the value cell gets no background fill.
        /// </summary>
        private readonly List<(string Attribute, string Value, string Unit, Brush ValueBrush)> _rows;
        private readonly bool _showLabels, _showUnits;
        private readonly double _labelWidth, _valueWidth, _unitWidth, _headerHeight, _rowHeight, _fontSize;
        private readonly Typeface _typeface;
        private readonly bool _underline;
        private readonly Brush _foreground;

        public FlowsheetTableVisual(string title, List<(string Attribute, string Value, string Unit, Brush ValueBrush)> rows,
            bool showLabels, bool showUnits, double labelWidth, double valueWidth, double unitWidth,
            double headerHeight, double rowHeight, FontFamily fontFamily, double fontSize, FontWeight fontWeight,
            FontStyle fontStyle, bool underline, Brush foreground)
        {
            _title = title ?? "";
            _rows = rows ?? new();
            _showLabels = showLabels;
            _showUnits = showUnits;
            // A hidden column gets width 0, so later x offsets and the total width skip it.
            // Example: label 80, value 60 and unit 40 with units hidden give a width of 140.
            _labelWidth = showLabels ? labelWidth : 0;
            _valueWidth = valueWidth;
            _unitWidth = showUnits ? unitWidth : 0;
            _headerHeight = headerHeight;
            _rowHeight = rowHeight;
            _fontSize = fontSize;
            _typeface = new Typeface(fontFamily, fontStyle, fontWeight, FontStretches.Normal);
            _underline = underline;
            _foreground = foreground ?? Brushes.Black;
            // The size is fixed here from the column widths and row count. Example: header 20 plus
            // three rows of 18 gives a height of 74.
            Width = _labelWidth + _valueWidth + _unitWidth;
            Height = _headerHeight + _rows.Count * _rowHeight;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = _labelWidth + _valueWidth + _unitWidth;
            // One pen draws the outline, the row separators and the column dividers.
            var pen = new Pen(_foreground, 1);
            // FormattedText needs the pixels-per-dip of this visual to scale glyphs for the
            // current display.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // The white fill is drawn first, so every later line and text lies on top of it.
            dc.DrawRectangle(Brushes.White, pen, new Rect(0, 0, width, Height));
            DrawText(dc, _title, new Rect(0, 0, width, _headerHeight), TextAlignment.Center, true, dpi);

            double y = _headerHeight;
            foreach (var row in _rows)
            {
                // The line at the top of each row separates it from the header or from the row
                // above.
                dc.DrawLine(pen, new Point(0, y), new Point(width, y));
                double x = 0;
                if (_showLabels)
                {
                    DrawText(dc, row.Attribute, new Rect(x, y, _labelWidth, _rowHeight), TextAlignment.Left, false, dpi);
                    x += _labelWidth;
                }
                // The fill is drawn before the value text so it does not cover the text.
                if (row.ValueBrush != null)
                    dc.DrawRectangle(row.ValueBrush, null, new Rect(x, y, _valueWidth, _rowHeight));
                DrawText(dc, row.Value, new Rect(x, y, _valueWidth, _rowHeight), TextAlignment.Right, false, dpi);
                x += _valueWidth;
                if (_showUnits)
                    DrawText(dc, row.Unit, new Rect(x, y, _unitWidth, _rowHeight), TextAlignment.Left, false, dpi);
                y += _rowHeight;
            }

            // The dividers start at the bottom of the header, so the title row spans the full
            // width undivided.
            if (_showLabels) dc.DrawLine(pen, new Point(_labelWidth, _headerHeight), new Point(_labelWidth, Height));
            // With labels hidden, _labelWidth is 0, so this divider sits at the right edge of the
            // value column.
            if (_showUnits) dc.DrawLine(pen, new Point(_labelWidth + _valueWidth, _headerHeight), new Point(_labelWidth + _valueWidth, Height));
        }

        private void DrawText(DrawingContext dc, string text, Rect cell, TextAlignment alignment, bool bold, double pixelsPerDip)
        {
            // Bold text uses the same family, style and stretch with only the weight changed.
            var typeface = bold ? new Typeface(_typeface.FontFamily, _typeface.Style, FontWeights.Bold, _typeface.Stretch) : _typeface;
            // The 4 removes 2 units of padding on each side. The Max keeps the width at least 1
            // for cells narrower than 4. Overlong text is cut to one line ending in an ellipsis.
            var formatted = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, _fontSize, _foreground, pixelsPerDip)
            {
                TextAlignment = alignment,
                MaxTextWidth = Math.Max(1, cell.Width - 4),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            if (_underline) formatted.SetTextDecorations(TextDecorations.Underline);
            // The text is centred vertically. Example: a row 18 high with text 14 high draws at
            // cell.Y + 2.
            dc.DrawText(formatted, new Point(cell.X + 2, cell.Y + (cell.Height - formatted.Height) / 2));
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// The item whose data a table shows: an off-page continuation segment (PSED) shows its
        /// master pipe; null when that master is missing.
        /// </summary>
        private DrawingItem GetTableContentOwner(DrawingItem item)
        {
            // A null item gives null.
            if (item == null) return null;
            return OffPageConnectionCore.IsPsed(item) ? OffPageConnectionCore.GetMasterForPsed(AllItems, item) : item;
        }

        private static UIElement CreateCell(string text, int row, int column, Brush background, TextAlignment alignment,
            bool bold, int columnSpan, ref FluentTextStyle style)
        {
            // A bold cell overrides the weight in the style. All other text settings come from the
            // style.
            var textBlock = new TextBlock
            {
                Text = text ?? "",
                TextAlignment = alignment,
                FontFamily = style.fontFamily,
                FontSize = style.fontSize,
                FontWeight = bold ? FontWeights.Bold : style.fontWeight,
                FontStyle = style.fontStyle,
                Foreground = style.foreground,
                TextDecorations = style.isUnderline ? TextDecorations.Underline : null
            };
            // The border takes the text colour, so the grid lines match the text.
            var cell = new Border
            {
                Background = background,
                BorderBrush = style.foreground,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 1, 4, 1),
                Child = textBlock
            };
            // These attached values take effect only once the caller adds the cell to a Grid.
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            Grid.SetColumnSpan(cell, columnSpan);
            return cell;
        }

        // Name labels are shown unless the item's slot 409 says "hide".
        private static bool IsNameLabelVisible(DrawingItem item) =>
            !string.Equals(item?.Data?.ElementAtOrDefault(409)?.Trim(), "hide", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The label is shown only when settings slot 700 is "visible", in any case. Missing
        /// settings give false.
        /// </summary>
        private static bool IsPressureLabelVisible() =>
            string.Equals(AppSettings.GlobalProjectData.UserSetItem?.Data?.ElementAtOrDefault(700), "visible", StringComparison.OrdinalIgnoreCase);

        private void DelPressureDataGrid(string tag)
        {
            string pressureTag = GetPressureTableTag(tag);
            // ToList takes a copy first, because removing from Children while enumerating it would
            // throw. Every element with the tag is removed.
            foreach (var element in FlowSheet.Children.OfType<FrameworkElement>()
                         .Where(e => string.Equals(e.Tag as string, pressureTag, StringComparison.OrdinalIgnoreCase)).ToList())
                FlowSheet.Children.Remove(element);
        }

        /// <summary>
        /// A result table placed over the item's pressure table is moved just below it.
        /// </summary>
        private void MoveDataGridBelowPressureLabelIfNeeded(string tag, ref double left, ref double top)
        {
            string pressureTag = GetPressureTableTag(tag);
            // Only the first element with the pressure tag is checked.
            var pressure = FlowSheet.Children.OfType<FrameworkElement>()
                .FirstOrDefault(e => string.Equals(e.Tag as string, pressureTag, StringComparison.OrdinalIgnoreCase));
            if (pressure == null) return;
            var bounds = new Rect(Canvas.GetLeft(pressure), Canvas.GetTop(pressure), pressure.ActualWidth, pressure.ActualHeight);
            // Only the table's top-left point is tested. When it falls inside the pressure table,
            // the table is moved down with a gap of 4.
            if (bounds.Contains(new Point(left, top)))
                top = bounds.Bottom + 4;
        }

        // Ctrl+wheel over a table zooms the canvas as it does over the sheet.
        private void RaiseProcessMouseWheel(MouseWheelEventArgs args) => Window_PreviewMouseWheel(MainScrollViewer, args);

        /// <summary>
        /// The legend of the pipe colour rule (settings slot 320) at the top left of the sheet,
        /// tagged "LegendGrid"; for a rule with a range it shows the min and max colours and values.
        /// Hidden while settings slot 419 is "hide".
        /// </summary>
        private void AddLegendGrid(bool useSavedPosition)
        {
            // Deleting first means the hide setting and a missing settings item both leave no
            // legend on the canvas.
            DelLegend();
            var settings = AppSettings.GlobalProjectData.UserSetItem?.Data;
            if (settings == null || string.Equals(settings.ElementAtOrDefault(419), "hide", StringComparison.OrdinalIgnoreCase))
                return;

            string rule = settings.ElementAtOrDefault(320) ?? "";
            var panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(new TextBlock { Text = rule, FontWeight = FontWeights.Bold });
            // The rule name is lower-cased and trimmed so that it matches the keys of
            // PropertyIndexMap.
            string key = rule.ToLower().Trim();
            // The range slot must split into at least four comma-separated parts. Parts 0 and 1
            // are shown as the value range, and parts 2 and 3 give the end colours. Example:
            // "0,100,Blue,Red" draws a bar from blue to red labelled "0 – 100".
            if (PropertyIndexMap.TryGetValue(key, out var indexes) &&
                settings.ElementAtOrDefault(indexes.Hot)?.Split(',') is { Length: >= 4 } range)
            {
                // An angle of 0 runs the gradient from left to right. Colour text that cannot be
                // parsed falls back to blue or red.
                var bar = new LinearGradientBrush(ColorFromText(range[2], Colors.Blue), ColorFromText(range[3], Colors.Red), 0);
                panel.Children.Add(new Border { Height = 10, Width = 120, Margin = new Thickness(0, 4, 0, 2), Background = bar });
                panel.Children.Add(new TextBlock { Text = range[0] + " – " + range[1] });
            }

            var legend = new Border
            {
                Tag = "LegendGrid",
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = panel,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(legend, 20);
            Canvas.SetTop(legend, 20);
            // The high z-index keeps the legend above siblings that have a lower z-index.
            Panel.SetZIndex(legend, 8002);
            FlowSheet.Children.Add(legend);
        }

        private static Color ColorFromText(string text, Color fallback)
        {
            // Only FormatException falls back. Any other exception from the conversion propagates
            // to the caller.
            try { return (Color)ColorConverter.ConvertFromString(text); }
            catch (FormatException) { return fallback; }
        }

        private void DelLegend()
        {
            // As in DelPressureDataGrid, the matches are copied before removal so the collection
            // is not changed while it is being enumerated.
            foreach (var legend in FlowSheet.Children.OfType<FrameworkElement>()
                         .Where(e => string.Equals(e.Tag as string, "LegendGrid", StringComparison.OrdinalIgnoreCase)).ToList())
                FlowSheet.Children.Remove(legend);
        }
    }
}
