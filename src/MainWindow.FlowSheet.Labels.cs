using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Helpers;
using OBLELIX.Models;
using static OBLELIX.Models.AppSettings;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    /// <summary>
    /// Pipe name labels, equipment pressure tables and the selection handles of line annotations.
    /// A pipe label keeps the slots of an equipment label: 401 position, 402 rotation, 403..408
    /// font, size, bold, italic, underline and colour (first taken from project slots 301..306),
    /// 409 visibility.
    /// </summary>
    public partial class MainWindow
    {
        #region Pipe name labels
        /// <summary>
        /// Draws the editable name label of a pipe. Without a saved position (or when not asked to
        /// use it) the label goes above the middle of the pipe's longest segment, and that place
        /// is saved.
        /// </summary>
        private void AddConnectionLabel(string connName, bool useSavedPosition = false)
        {
            DrawingItem item = AllItems.FirstOrDefault(i =>
                IsDrawable2DConnector(i) && string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            if (RunOnItemOwnerFlowSheet(item, () => AddConnectionLabel(connName, useSavedPosition)))
                return;

            DelConnectionLabel(connName);
            if (!IsItemOnActiveFlowSheet(item))
                return;

            while (item.Data.Count <= 409)
                item.Data.Add(null);
            for (int i = 0; i < 6; i++)
                item.Data[403 + i] ??= GlobalProjectData.UserSetItem.Data.ElementAtOrDefault(301 + i);

            double left = 0, top = 0, angle = 0;
            string[] saved = item.Data[401]?.Split(',');
            bool restored = useSavedPosition && saved is { Length: 2 } &&
                            double.TryParse(saved[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
                            double.TryParse(saved[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top);
            if (restored)
            {
                _ = double.TryParse(item.Data[402], out angle);
            }
            else
            {
                List<Point> points = GetConnectorPathPoints(item);
                if (points.Count < 2)
                    return;

                int longest = Enumerable.Range(0, points.Count - 1).OrderByDescending(i => (points[i + 1] - points[i]).Length).First();
                Point middle = points[longest] + (points[longest + 1] - points[longest]) / 2;
                left = middle.X + 4;
                top = middle.Y - 22;
                item.Data[401] = FormattableString.Invariant($"{left:F2},{top:F2}");
                item.Data[402] = "0";
            }

            if (!IsNameLabelVisible(item))
                return;

            Brush foreground = Brushes.Black;
            try
            {
                if (!string.IsNullOrWhiteSpace(item.Data[408]))
                    foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Data[408]));
            }
            catch (FormatException)
            {
            }

            var label = new TextBox
            {
                Text = connName,
                FontFamily = new FontFamily(item.Data[403] ?? "Segoe UI"),
                FontSize = double.TryParse(item.Data[404], out double size) ? size : 12,
                FontWeight = string.Equals(item.Data[405], "true", StringComparison.OrdinalIgnoreCase) ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = string.Equals(item.Data[406], "true", StringComparison.OrdinalIgnoreCase) ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = string.Equals(item.Data[407], "true", StringComparison.OrdinalIgnoreCase) ? TextDecorations.Underline : null,
                Foreground = foreground,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Padding = new Thickness(2),
                Tag = connName,
                RenderTransform = new RotateTransform(angle),
                RenderTransformOrigin = new Point(0.5, 0.5),
                CaretBrush = Brushes.Black
            };

            // Enter renames the pipe, Escape puts the name back; either way the edit ends.
            bool skipLostFocus = false;
            label.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Escape)
                    return;
                skipLostFocus = true;
                if (e.Key == Key.Enter)
                    ApplyConnectionLabelEdit(label);
                else
                    label.Text = label.Tag?.ToString();
                FlowSheet.Focus();
                Keyboard.ClearFocus();
                e.Handled = true;
            };
            label.LostKeyboardFocus += (s, e) =>
            {
                if (skipLostFocus)
                    skipLostFocus = false;
                else
                    ApplyConnectionLabelEdit(label);
            };

            Panel.SetZIndex(label, 8011);
            FlowSheet.Children.Add(label);
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);
            label.PreviewMouseLeftButtonDown += Label_MouseLeftButtonDown;
            label.PreviewMouseMove += Label_MouseMove;
            label.PreviewMouseLeftButtonUp += Label_MouseLeftButtonUp;
        }

        private void ApplyConnectionLabelEdit(TextBox label)
        {
            string oldName = label.Tag?.ToString();
            string newName = (label.Text ?? "").Trim();
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;

            if (!DrawingItem.NameUpdateConnector(AllItems, oldName, newName))
                label.Text = oldName;
        }

        /// <summary>
        /// Removes the label of a pipe (the text box tagged with its name). The delete paths call
        /// this once the pipe has left AllItems, so the drawn lines of a pipe of that name that is
        /// no longer in AllItems are removed with it.
        /// </summary>
        private void DelConnectionLabel(string connName)
        {
            foreach (FrameworkElement element in FlowSheet.Children.OfType<FrameworkElement>()
                         .Where(e => (e is TextBox && string.Equals(e.Tag?.ToString(), connName, StringComparison.Ordinal)) ||
                                     (e is Shape && e.Tag is DrawingItem d && !AllItems.Contains(d) &&
                                      string.Equals(d.Data.ElementAtOrDefault(2), connName, StringComparison.OrdinalIgnoreCase)))
                         .ToList())
            {
                FlowSheet.Children.Remove(element);
            }
        }
        #endregion

        #region Pressure tables
        /// <summary>
        /// The small pressure table beside an equipment item, shown while the pressure tables are
        /// switched on (project slot 700): inlet, outlet and drop for items with a pressure drop
        /// (shell and tube side for exchangers), the operating pressure for vessels. Values and
        /// units come from the table catalogue of the item type; the style is the item's table
        /// style (413..418).
        /// </summary>
        private void RefreshPressureDataGrid(string tag)
        {
            DrawingItem item = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == tag);
            if (item == null)
                return;

            if (RunOnItemOwnerFlowSheet(item, () => RefreshPressureDataGrid(tag)))
                return;

            DelPressureDataGrid(tag);
            if (!IsItemOnActiveFlowSheet(item) || !IsPressureLabelVisible() || !IsPressureTableTarget(item))
                return;

            string type = item.Data[1] ?? "";
            (string Name, int Slot)[] rows = IsOPType(type)
                ? new[] { ("P op", 1108) }
                : IsDPType2(type)
                    ? new[] { ("Shell P in", 1101), ("Shell P out", 1102), ("Shell dP", 1103), ("Tube P in", 1201), ("Tube P out", 1202), ("Tube dP", 1203) }
                    : new[] { ("P in", 1101), ("P out", 1102), ("dP", 1103) };

            string typeKey = GetTableTypeKey(item);
            var variables = rows.Select(row =>
            {
                var (value, unit) = GetFormattedTableValue(item, typeKey, row.Slot);
                return (row.Name, value, unit, (Brush)null);
            }).ToList();

            List<string> style = item.Data;
            string Style(int slot, int projectSlot) => style.ElementAtOrDefault(slot) ?? GlobalProjectData.UserSetItem.Data.ElementAtOrDefault(projectSlot);
            double fontSize = double.TryParse(Style(414, 312), out double fs) ? fs : 12;
            Brush foreground = Brushes.Black;
            try
            {
                if (!string.IsNullOrWhiteSpace(Style(418, 316)))
                    foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Style(418, 316)));
            }
            catch (FormatException)
            {
            }

            var table = new Border
            {
                Tag = GetPressureTableTag(tag),
                Child = new FlowsheetTableVisual(tag, variables, true, true, fontSize * 6, fontSize * 6, fontSize * 4,
                    fontSize * 1.8, fontSize * 1.6, new FontFamily(Style(413, 311) ?? "Segoe UI"), fontSize,
                    string.Equals(Style(415, 313), "true", StringComparison.OrdinalIgnoreCase) ? FontWeights.Bold : FontWeights.Normal,
                    string.Equals(Style(416, 314), "true", StringComparison.OrdinalIgnoreCase) ? FontStyles.Italic : FontStyles.Normal,
                    string.Equals(Style(417, 315), "true", StringComparison.OrdinalIgnoreCase), foreground),
                IsHitTestVisible = false
            };

            // Beside the right edge of the block: position in slot 101, size in slot 115.
            double left = 0, top = 0, width = 0;
            string[] position = item.Data.ElementAtOrDefault(101)?.Split(',');
            string[] blockSize = item.Data.ElementAtOrDefault(115)?.Split(',');
            if (position is { Length: 2 })
            {
                double.TryParse(position[0], out left);
                double.TryParse(position[1], out top);
            }
            if (blockSize is { Length: 2 })
                double.TryParse(blockSize[0], out width);

            Canvas.SetLeft(table, left + width + 44);
            Canvas.SetTop(table, top + 20);
            Panel.SetZIndex(table, 8000);
            FlowSheet.Children.Add(table);
        }
        #endregion

        #region Line annotation handles
        /// <summary>
        /// A selected line annotation: it becomes the current annotation and the ribbon shows its
        /// line style, thickness, colour, transparency and end styles.
        /// </summary>
        private void HandleLineSelected(Grid lineGrid, Line mainLine)
        {
            if (lineGrid?.Tag is not string id)
                return;

            DrawingItem item = AllItems.FirstOrDefault(i => i.Data.Count > 28 && i.Data[0] == id);
            if (item == null)
                return;

            _selectedLineGridAnno = lineGrid;
            _selectedLineMainAnno = mainLine;
            _selectedLineItemAnno = item;
            currentAnnotationItem = item;
            Author = item.Data[3] ?? "";

            _suppressFontEvents = true;
            SelectedLineStyle = item.Data[23] ?? "Solid";
            SelectedLineThickness = double.TryParse(item.Data[22], out double thickness) ? thickness : 1;
            try
            {
                SelectedLineColorAnno = string.IsNullOrWhiteSpace(item.Data[24]) ? Colors.Black : (Color)ColorConverter.ConvertFromString(item.Data[24]);
            }
            catch (FormatException)
            {
                SelectedLineColorAnno = Colors.Black;
            }
            LineTransparency = double.TryParse(item.Data[28], out double transparency) ? transparency : 0;
            SymbolWindow.SelectLineMarkerComboItem(LeftArrowStyleCombo, LineArrowCodes(item)[0]);
            SymbolWindow.SelectLineMarkerComboItem(RightArrowStyleCombo, LineArrowCodes(item)[1]);
            _suppressFontEvents = false;
            SyncAnnoColorHighlight("line");
        }

        /// <summary>
        /// Puts the two end handles of a line annotation on its ends; dragging a handle moves that
        /// end, and the new ends are saved in slots 5 and 27 when it is released.
        /// </summary>
        private void ShowLineHandles(Line mainLine)
        {
            if (mainLine?.Parent is not Grid lineGrid)
                return;

            Ellipse Handle(ref Ellipse field, bool isStart)
            {
                if (field == null)
                {
                    var handle = new Ellipse
                    {
                        Width = 10,
                        Height = 10,
                        Fill = Brushes.White,
                        Stroke = Brushes.DodgerBlue,
                        StrokeThickness = 1.5,
                        Cursor = Cursors.Cross
                    };
                    handle.MouseLeftButtonDown += (s, e) => { handle.CaptureMouse(); e.Handled = true; };
                    handle.MouseMove += (s, e) => MoveLineHandle(handle, isStart, e);
                    handle.MouseLeftButtonUp += (s, e) => EndLineHandleDrag(handle, e);
                    field = handle;
                }

                if (field.Parent != AnnotationSheet)
                {
                    (field.Parent as Panel)?.Children.Remove(field);
                    AnnotationSheet.Children.Add(field);
                }

                Panel.SetZIndex(field, int.MaxValue);
                field.Visibility = Visibility.Visible;
                return field;
            }

            Handle(ref _lineHandleStart, true);
            Handle(ref _lineHandleEnd, false);
            UpdateHandlePositions(mainLine);
        }

        // The two end handles go back onto the ends of the line.
        private void UpdateHandlePositions(Line mainLine)
        {
            if (mainLine?.Parent is not Grid lineGrid)
                return;

            lineGrid.UpdateLayout();
            Point start = lineGrid.TranslatePoint(new Point(mainLine.X1, mainLine.Y1), AnnotationSheet);
            Point end = lineGrid.TranslatePoint(new Point(mainLine.X2, mainLine.Y2), AnnotationSheet);
            foreach (var (handle, point) in new[] { (_lineHandleStart, start), (_lineHandleEnd, end) })
            {
                if (handle == null)
                    continue;
                Canvas.SetLeft(handle, point.X - handle.Width / 2);
                Canvas.SetTop(handle, point.Y - handle.Height / 2);
            }
        }

        private void MoveLineHandle(Ellipse handle, bool isStart, MouseEventArgs e)
        {
            if (!handle.IsMouseCaptured || _selectedLineGridAnno == null || _selectedLineMainAnno == null)
                return;

            Point onGrid = AnnotationSheet.TranslatePoint(ClampToCanvas(e.GetPosition(AnnotationSheet)), _selectedLineGridAnno);
            if (isStart)
            {
                _selectedLineMainAnno.X1 = onGrid.X;
                _selectedLineMainAnno.Y1 = onGrid.Y;
            }
            else
            {
                _selectedLineMainAnno.X2 = onGrid.X;
                _selectedLineMainAnno.Y2 = onGrid.Y;
            }

            UpdateLineArrows(_selectedLineGridAnno, _selectedLineMainAnno);
            Canvas.SetLeft(handle, e.GetPosition(AnnotationSheet).X - handle.Width / 2);
            Canvas.SetTop(handle, e.GetPosition(AnnotationSheet).Y - handle.Height / 2);
        }

        private void EndLineHandleDrag(Ellipse handle, MouseButtonEventArgs e)
        {
            if (!handle.IsMouseCaptured)
                return;

            handle.ReleaseMouseCapture();
            Grid lineGrid = _selectedLineGridAnno;
            Line mainLine = _selectedLineMainAnno;
            if (lineGrid == null || mainLine == null)
                return;

            RecalcLineAnnoBounds(lineGrid, mainLine);
            if (lineGrid.Tag is string id && AllItems.FirstOrDefault(i => i.Data.Count > 27 && i.Data[0] == id) is DrawingItem item)
            {
                Point start = lineGrid.TranslatePoint(new Point(mainLine.X1, mainLine.Y1), AnnotationSheet);
                Point end = lineGrid.TranslatePoint(new Point(mainLine.X2, mainLine.Y2), AnnotationSheet);
                item.Data[5] = $"{Math.Round(start.X)}, {Math.Round(start.Y)}";
                item.Data[27] = $"{Math.Round(end.X)}, {Math.Round(end.Y)}";
                WinHelper.MarkDirty("Annotation line end moved (" + id + ")");
            }

            UpdateHandlePositions(mainLine);
            e.Handled = true;
        }

        // The ribbon's current line look is put on the selected line annotation.
        private void ApplyCurrentLineVisualToUI()
        {
            if (_selectedLineGridAnno != null && _selectedLineMainAnno != null)
                ApplyCurrentLineVisualToGrid(_selectedLineGridAnno, _selectedLineMainAnno);
        }

        /// <summary>
        /// Keeps the other lines of a line annotation (the wide transparent hit line) on the main
        /// line, and draws the heads its item keeps in slot 25: the start's and the end's marker
        /// code, as the line preset's "NN" (none, none), drawn and sized from the line width by
        /// the symbol editor's line marker code.
        /// </summary>
        private void UpdateLineArrows(Grid lineGrid, Line mainLine)
        {
            if (lineGrid == null || mainLine == null)
                return;

            foreach (Line line in lineGrid.Children.OfType<Line>().Where(l => !ReferenceEquals(l, mainLine)))
            {
                line.X1 = mainLine.X1;
                line.Y1 = mainLine.Y1;
                line.X2 = mainLine.X2;
                line.Y2 = mainLine.Y2;
            }

            string codes = LineArrowCodes(AllItems.FirstOrDefault(i => i.Data.Count > 25 && Equals(i.Data[0], lineGrid.Tag)));
            SymbolWindow.UpdateLineMarkers(lineGrid, mainLine, codes[0], codes[1]);
        }

        // Slot 25 of a line annotation, padded with 'N' (no head) to a code for each end.
        private static string LineArrowCodes(DrawingItem item) => (item?.Data[25] ?? "") + "NN";

        /// <summary>
        /// Fits the line annotation's grid around its line again, with the same margin
        /// AddLineAnnoFromItem gives it, without moving the line on the sheet.
        /// </summary>
        private void RecalcLineAnnoBounds(Grid lineGrid, Line mainLine)
        {
            if (lineGrid == null || mainLine == null)
                return;

            double gridLeft = Canvas.GetLeft(lineGrid), gridTop = Canvas.GetTop(lineGrid);
            if (double.IsNaN(gridLeft)) gridLeft = 0;
            if (double.IsNaN(gridTop)) gridTop = 0;
            double startX = gridLeft + mainLine.X1, startY = gridTop + mainLine.Y1;
            double endX = gridLeft + mainLine.X2, endY = gridTop + mainLine.Y2;

            double arrowPad = (mainLine.StrokeThickness + (mainLine.StrokeThickness + 12.0)) / 2.0;
            double newLeft = Math.Min(startX, endX) - arrowPad * 3.0;
            double newTop = Math.Min(startY, endY) - arrowPad * 3.0;
            lineGrid.Width = Math.Max(Math.Abs(endX - startX), 1.0) + arrowPad * 6.0;
            lineGrid.Height = Math.Max(Math.Abs(endY - startY), 1.0) + arrowPad * 6.0;
            Canvas.SetLeft(lineGrid, newLeft);
            Canvas.SetTop(lineGrid, newTop);

            mainLine.X1 = startX - newLeft;
            mainLine.Y1 = startY - newTop;
            mainLine.X2 = endX - newLeft;
            mainLine.Y2 = endY - newTop;
            UpdateLineArrows(lineGrid, mainLine);
        }
        #endregion
    }
}
