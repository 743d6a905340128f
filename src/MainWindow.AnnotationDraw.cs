/*
 * Pressing the left button on the bare annotation sheet starts drawing a new annotation. In line
 * mode, the press puts a preview Line on the sheet and captures the mouse. The move handler
 * stretches the preview, and the release removes it; if the drag is long enough, the release
 * stores a line record built by CreateAnnotationItem. For text, circle or rectangle, the press
 * adds the record at once, finds its Grid by id, shrinks it to zero size and passes the drag to
 * the border handlers. The press and the handlers share state through the drawing flags, the start
 * points and the temporary elements, and every point passes through ClampToCanvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Drawing a new annotation on the annotation layer: a press in text, rectangle or circle
    /// mode creates the record with the current ribbon style and drags out its box (finished by
    /// AnnotationSheet_Border_MouseLeftButtonUp); in line mode the press starts a line that the
    /// release completes.
    /// </summary>
    public partial class MainWindow
    {
        private void AnnotationLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press whose original source is the sheet itself starts drawing, so a press on
            // an existing annotation's element falls through.
            if (!_annotationMode || e.OriginalSource != AnnotationSheet) return;
            Point start = ClampToCanvas(e.GetPosition(AnnotationSheet));

            if (_annotationLineMode)
            {
                _isDrawingLine = true;
                _lineStartPt = start;
                // The preview begins with zero length at the press point. Hit testing is off so
                // the preview is never the target of mouse events.
                _tempAnnoLine = new Line
                {
                    X1 = start.X, Y1 = start.Y, X2 = start.X, Y2 = start.Y,
                    Stroke = new SolidColorBrush(SelectedLineColorAnno),
                    StrokeThickness = SelectedLineThickness,
                    IsHitTestVisible = false
                };
                AnnotationSheet.Children.Add(_tempAnnoLine);
                // Capture keeps move and release events going to the sheet even when the pointer
                // leaves it, so the release handler still runs and unsubscribes.
                AnnotationSheet.CaptureMouse();
                AnnotationSheet.MouseMove += AnnotationSheet_Line_MouseMove;
                AnnotationSheet.MouseLeftButtonUp += AnnotationSheet_Line_MouseLeftButtonUp;
                e.Handled = true;
                return;
            }

            // If several mode flags are set, text wins over circle and circle over rectangle. With
            // no flag set the press is ignored.
            string type = _annotationTextMode ? "text01" : _annotationCircleMode ? "circ01" : _annotationBorderMode ? "rect01" : null;
            if (type == null) return;

            DrawingItem item = CreateAnnotationItem(type, start);
            item.Data[27] = "1, 1";
            AllItems.Add(item);
            AddBorderAnnoFromItem(item);
            // The Grid that AddBorderAnnoFromItem put on the sheet is found through its Tag, which
            // is the id. If it is not found, the record stays in AllItems and no drag starts.
            _tempAnnoBorder = AnnotationSheet.Children.OfType<Grid>().FirstOrDefault(g => Equals(g.Tag, item.Data[0]));
            if (_tempAnnoBorder == null) return;
            // Zero size lets the box grow from the start point as the drag goes on.
            _tempAnnoBorder.Width = 0;
            _tempAnnoBorder.Height = 0;
            _borderStartPt = start;
            _isDrawingBorder = true;
            AnnotationSheet.CaptureMouse();
            AnnotationSheet.MouseMove += AnnotationSheet_Border_MouseMove;
            AnnotationSheet.MouseLeftButtonUp += AnnotationSheet_Border_MouseLeftButtonUp;
            e.Handled = true;
        }

        private void AnnotationSheet_Line_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawingLine || _tempAnnoLine == null) return;
            Point end = ClampToCanvas(e.GetPosition(AnnotationSheet));
            _tempAnnoLine.X2 = end.X;
            _tempAnnoLine.Y2 = end.Y;
        }

        // A release closer than 5 px to the start counts as a click and draws nothing.
        private void AnnotationSheet_Line_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawingLine) return;
            _isDrawingLine = false;
            AnnotationSheet.ReleaseMouseCapture();
            AnnotationSheet.MouseMove -= AnnotationSheet_Line_MouseMove;
            AnnotationSheet.MouseLeftButtonUp -= AnnotationSheet_Line_MouseLeftButtonUp;
            if (_tempAnnoLine != null)
            {
                // The preview is removed on every release; the stored line is drawn separately by
                // AddLineAnnoFromItem.
                AnnotationSheet.Children.Remove(_tempAnnoLine);
                _tempAnnoLine = null;
            }

            Point end = ClampToCanvas(e.GetPosition(AnnotationSheet));
            // Example: start (10, 10) and end (13, 14) give a length of 5, so a line is made; an
            // end of (13, 13) gives about 4.24, so nothing is made.
            if ((end - _lineStartPt).Length >= 5)
            {
                DrawingItem item = CreateAnnotationItem("line01", _lineStartPt);
                // The end point is rounded, so (120.6, 40.2) is stored as "121, 40".
                item.Data[27] = $"{Math.Round(end.X)}, {Math.Round(end.Y)}";
                AllItems.Add(item);
                AddLineAnnoFromItem(item);
                WinHelper.MarkDirty("Annotation line created");
            }
            // Annotation mode ends after every release, including a short click.
            EndAnnotationMode();
            e.Handled = true;
        }

        /// <summary>
        /// A new annotation record (ANN_ id, slot 1 type) on the active sheet, styled from the
        /// current annotation ribbon values; slot 5 holds its first point.
        /// </summary>
        private DrawingItem CreateAnnotationItem(string type, Point start)
        {
            // The id is "ANN_" followed by the first 8 hex digits of a GUID with no hyphens. It is
            // not checked against existing items.
            string id = "ANN_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // There are 500 null slots so that fixed indexes can be assigned directly; any slot
            // not set below stays null.
            var item = new DrawingItem { Id = id, Data = new List<string>(new string[500]), SheetId = _activeFlowSheetId };
            // Center is checked before Bottom and Right, and Top/Left is used when no flag is set.
            string vertical = IsVertCenterAnno ? "Center" : IsVertBottomAnno ? "Bottom" : "Top";
            string horizontal = IsHoriCenterAnno ? "Center" : IsHoriRightAnno ? "Right" : "Left";
            item.Data[0] = id;
            item.Data[1] = type;
            item.Data[3] = Author ?? "";
            item.Data[5] = $"{Math.Round(start.X)}, {Math.Round(start.Y)}";
            item.Data[6] = "0";
            item.Data[7] = GetNextAnnoZIndex().ToString();
            item.Data[11] = "";
            item.Data[12] = SelectedFontFamilyAnno?.Source ?? "Segoe UI";
            item.Data[13] = SelectedFontSizeAnno.ToString();
            item.Data[14] = TextTransparency.ToString("F0");
            item.Data[15] = IsBoldAnno ? "true" : "false";
            item.Data[16] = IsUnderlineAnno ? "true" : "false";
            item.Data[17] = IsItalicAnno ? "true" : "false";
            item.Data[18] = SelectedFontColorAnno.ToString();
            item.Data[19] = vertical + "," + horizontal;
            // Padding is stored in the order left, top, right, bottom, each value formatted by
            // FormatAnnoPadding.
            item.Data[20] = string.Join(",", new[] { AnnoPaddingLeft, AnnoPaddingTop, AnnoPaddingRight, AnnoPaddingBottom }.Select(FormatAnnoPadding));
            item.Data[22] = SelectedLineThickness.ToString("F0");
            item.Data[23] = SelectedLineStyle;
            item.Data[24] = SelectedLineColorAnno.ToString();
            item.Data[28] = LineTransparency.ToString("F0");
            item.Data[31] = SelectedFillColorAnno.ToString();
            item.Data[32] = FillTransparency.ToString("F0");
            return item;
        }

        private Point ClampToCanvas(Point point)
        {
            // The explicit Width is used when it is positive. An unset Width is NaN, and NaN > 0
            // is false, so ActualWidth is used then.
            double width = AnnotationSheet.Width > 0 ? AnnotationSheet.Width : AnnotationSheet.ActualWidth;
            double height = AnnotationSheet.Height > 0 ? AnnotationSheet.Height : AnnotationSheet.ActualHeight;
            // Math.Max keeps the upper bound at zero or more, as Math.Clamp needs. Example: on an
            // 800×600 sheet, (-5, 900) becomes (0, 600).
            return new Point(Math.Clamp(point.X, 0, Math.Max(0, width)), Math.Clamp(point.Y, 0, Math.Max(0, height)));
        }

        /// <summary>
        /// The preview box framed around an annotation, padded and turned with it.
        /// </summary>
        private void ShowRotatedPreviewBox(Grid border, double pad)
        {
            // The pad is added on every side, so a 100×40 annotation with pad 4 gives a 108×48 box
            // moved 4 px left and up.
            PreviewBox.Width = border.ActualWidth + pad * 2;
            PreviewBox.Height = border.ActualHeight + pad * 2;
            Canvas.SetLeft(PreviewBox, Canvas.GetLeft(border) - pad);
            Canvas.SetTop(PreviewBox, Canvas.GetTop(border) - pad);
            PreviewBox.RenderTransformOrigin = new Point(0.5, 0.5);
            // Only the angle of a RotateTransform is copied, and the box turns about its own
            // centre; any other transform leaves the box unrotated.
            PreviewBox.RenderTransform = border.RenderTransform is RotateTransform rotate ? new RotateTransform(rotate.Angle) : Transform.Identity;
            PreviewBox.Visibility = Visibility.Visible;
        }

        // The colour swatch highlighted for one annotation colour group goes back to normal.
        private void ClearAnnoHighlight(string mode)
        {
            // The mode is matched without regard to case; null or any other value changes nothing.
            switch (mode?.ToLowerInvariant())
            {
                case "text":
                    if (_selectedColorButtonAnnoText != null) SetAnnoColorButtonNormal(_selectedColorButtonAnnoText);
                    _selectedColorButtonAnnoText = null;
                    break;
                case "line":
                    if (_selectedColorButtonAnnoLine != null) SetAnnoColorButtonNormal(_selectedColorButtonAnnoLine);
                    _selectedColorButtonAnnoLine = null;
                    break;
                case "fill":
                    if (_selectedColorButtonAnnoFill != null) SetAnnoColorButtonNormal(_selectedColorButtonAnnoFill);
                    _selectedColorButtonAnnoFill = null;
                    break;
            }
        }

        /// <summary>
        /// Stores a line annotation's end points in sheet coordinates: slot 5 the start, slot 27
        /// the end.
        /// </summary>
        private void SaveLineAnnoGeometry(Grid grid, Line mainLine)
        {
            if (grid?.Tag is not string id) return;
            // Count > 27 makes sure slot 27 can be written below.
            var item = AllItems.FirstOrDefault(i => i.Data.Count > 27 && i.Data[0] == id);
            if (item == null) return;
            // TranslatePoint maps the line's grid-local points into sheet coordinates, so the
            // grid's placement and transform are included.
            Point p1 = grid.TranslatePoint(new Point(mainLine.X1, mainLine.Y1), AnnotationSheet);
            Point p2 = grid.TranslatePoint(new Point(mainLine.X2, mainLine.Y2), AnnotationSheet);
            item.Data[5] = $"{Math.Round(p1.X)}, {Math.Round(p1.Y)}";
            item.Data[27] = $"{Math.Round(p2.X)}, {Math.Round(p2.Y)}";
        }
    }
}
