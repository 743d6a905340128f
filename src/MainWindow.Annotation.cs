/*
 * Draws, resizes, selects and sets up hit-testing for annotation Grids on AnnotationSheet. A draw
 * gesture sizes _tempAnnoBorder from _borderStartPt on each sheet MouseMove; on release, a drag
 * under 5 px is discarded and a larger one is wired for dragging, saved and selected once a
 * dispatcher pass has run. A resize starts on the handle's mouse-down, which records the start
 * size and the element's rotated axes and attaches sheet handlers; moves project the pointer onto
 * those axes, and release saves and detaches. Selection reads the item's Data fields from AllItems
 * into the toolbar properties while _suppressFontEvents is raised, and the helpers find child
 * shapes and add a wide invisible hit band.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using OBLELIX.Models;
using Point = System.Windows.Point;
using Shape = System.Windows.Shapes.Shape;
using Path = System.IO.Path;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Acts on _selectedBorderAnno rather than sender; it does nothing while isGroupMoving is
        /// set, and otherwise persists the geometry reached by the drag and marks the document
        /// dirty.
        /// </summary>
        private void AnnoBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LogAutoCaller();
            if (isGroupMoving)
                return;

            if (_selectedBorderAnno != null)
            {
                _selectedBorderAnno.ReleaseMouseCapture();
                SaveBorderAnnoGeometry(_selectedBorderAnno);
                Helpers.WinHelper.MarkDirty("Annotation border moved");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs only while one of the three annotation modes is on, a draw is in progress and a
        /// temporary Grid exists, so stray sheet moves leave everything unchanged.
        /// </summary>
        private void AnnotationSheet_Border_MouseMove(object sender, MouseEventArgs e)
        {
            if ((!_annotationBorderMode && !_annotationTextMode && !_annotationCircleMode)
                || !_isDrawingBorder || _tempAnnoBorder == null)
                return;

            var pos = e.GetPosition(AnnotationSheet);
            var posClamped = ClampToCanvas(pos);

            double x0 = _borderStartPt.X;
            double y0 = _borderStartPt.Y;
            double x1 = posClamped.X;
            double y1 = posClamped.Y;

            // Min and Abs let the drag go in any direction; for a start of (100,80) and a pointer
            // at (40,120) this gives left 40, top 80, width 60, height 40.
            double left = Math.Min(x0, x1);
            double top = Math.Min(y0, y1);
            double w = Math.Abs(x1 - x0);
            double h = Math.Abs(y1 - y0);

            _tempAnnoBorder.Width = w;
            _tempAnnoBorder.Height = h;
            Canvas.SetLeft(_tempAnnoBorder, left);
            Canvas.SetTop(_tempAnnoBorder, top);
        }

        // -------------------- MOUSE UP (finish drawing + save created annotation) --------------------
        private void AnnotationSheet_Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // guard
            if ((!_annotationBorderMode && !_annotationTextMode && !_annotationCircleMode) || !_isDrawingBorder)
                return;

            // The flag is cleared first so that the MouseMove guard stops resizing the shape once
            // the gesture has ended.
            _isDrawingBorder = false;
            AnnotationSheet.ReleaseMouseCapture();

            Grid createdAnnotation = null;

            if (_tempAnnoBorder != null)
            {
                // A drag under 5 px on either side counts as a click: the Grid leaves the sheet
                // and any AllItems entry whose Data[0] equals its Tag is removed, so no record is
                // left for an invisible annotation.
                if (_tempAnnoBorder.Width < 5 || _tempAnnoBorder.Height < 5)
                {
                    AnnotationSheet.Children.Remove(_tempAnnoBorder);

                    var tagName = _tempAnnoBorder.Tag as string;
                    if (tagName != null)
                    {
                        var itemToRemove = AllItems.FirstOrDefault(i => i.Data[0] == tagName);
                        if (itemToRemove != null)
                            AllItems.Remove(itemToRemove);
                    }
                }
                else
                {
                    // Each handler is removed before it is added so that it is attached once, even
                    // if it was already present.
                    _tempAnnoBorder.PreviewMouseLeftButtonDown -= AnnoBorder_MouseLeftButtonDown;
                    _tempAnnoBorder.PreviewMouseLeftButtonDown += AnnoBorder_MouseLeftButtonDown;

                    _tempAnnoBorder.PreviewMouseMove -= AnnoBorder_MouseMove;
                    _tempAnnoBorder.PreviewMouseMove += AnnoBorder_MouseMove;

                    _tempAnnoBorder.PreviewMouseLeftButtonUp -= AnnoBorder_MouseLeftButtonUp;
                    _tempAnnoBorder.PreviewMouseLeftButtonUp += AnnoBorder_MouseLeftButtonUp;

                    SaveBorderAnnoGeometry(_tempAnnoBorder);
                    Helpers.WinHelper.MarkDirty("Annotation border created");

                    createdAnnotation = _tempAnnoBorder;
                }

                // Cleared in both branches so the next draw gesture starts without a leftover
                // shape.
                _tempAnnoBorder = null;
            }

            // These sheet handlers only serve a single draw gesture; once they are detached, later
            // sheet moves and releases no longer reach them.
            AnnotationSheet.MouseMove -= AnnotationSheet_Border_MouseMove;
            AnnotationSheet.MouseLeftButtonUp -= AnnotationSheet_Border_MouseLeftButtonUp;

            EndAnnotationMode();

            // Defer selection by one dispatcher pass so the selection and preview
            // for the new annotation are established after the mode has ended.
            if (createdAnnotation != null)
            {
                // Copied to a local for the closure; the Contains check skips selection if the
                // Grid left the sheet before the deferred call runs, and nulling the line fields
                // leaves the border as the only selection.
                var border = createdAnnotation;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (AnnotationSheet.Children.Contains(border))
                    {
                        _selectedBorderAnno = border;
                        _selectedLineItemAnno = null;
                        _selectedLineGridAnno = null;
                        _selectedLineMainAnno = null;
                        HandleBorderSelected(border);
                        AnnoBorderShowPreview(border, pad: 3);
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            e.Handled = true;
        }

        // -------------------- Resize handle mouse-down --------------------
        private void BorderResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The handle always resizes the currently selected annotation, so with nothing
            // selected the click is ignored and not handled.
            if (_selectedBorderAnno == null)
                return;

            _isResizingBorder = true;
            _resizingBorder = _selectedBorderAnno;

            // Capture starting size
            _resizeStartWidth = (_resizingBorder.Width > 0) ? _resizingBorder.Width : _resizingBorder.ActualWidth;
            // An unset Width or Height is NaN, and NaN > 0 is false, so the rendered
            // ActualWidth/ActualHeight is used as the start size instead.
            _resizeStartHeight = (_resizingBorder.Height > 0) ? _resizingBorder.Height : _resizingBorder.ActualHeight;
            _resizeStartMousePos = ClampToCanvas(e.GetPosition(AnnotationSheet));

            // Layout is brought up to date before TranslatePoint so the axes below reflect the
            // element's current size and transform.
            _resizingBorder.UpdateLayout();
            AnnotationSheet.UpdateLayout();

            string tagName = _resizingBorder.Tag?.ToString() ?? "";
            // Only image items (Data[1] "imag01") keep their proportions; a 200x100 image gives a
            // ratio of 2.0, and a zero or negative ratio falls back to 1.0.
            var annoItem = AllItems.FirstOrDefault(i => i.Data.Count > 27 && i.Data[0] == tagName);
            string annoType = annoItem?.Data.ElementAtOrDefault(1) ?? "";
            _resizeKeepAspect = annoType == "imag01";
            _resizeAspectRatio = _resizeStartHeight > 0
                ? (_resizeStartWidth / _resizeStartHeight)
                : 1.0;
            if (_resizeAspectRatio <= 0) _resizeAspectRatio = 1.0;

            // Capture the element's own coordinate frame relative to the sheet.
            // This keeps the resize path stable even when the annotation uses rotation.
            Point resizeAnchorSheet = _resizingBorder.TranslatePoint(new Point(0, 0), AnnotationSheet);
            Point resizeAxisXPoint = _resizingBorder.TranslatePoint(new Point(1, 0), AnnotationSheet);
            Point resizeAxisYPoint = _resizingBorder.TranslatePoint(new Point(0, 1), AnnotationSheet);
            _resizeAnchorSheet = resizeAnchorSheet;
            // Mapping the local points (0,0), (1,0) and (0,1) to the sheet and subtracting gives
            // the element's x and y directions; with a 90° rotation the x axis becomes (0,1).
            _resizeAxisX = resizeAxisXPoint - resizeAnchorSheet;
            _resizeAxisY = resizeAxisYPoint - resizeAnchorSheet;

            // Normalising to unit length makes the later dot products pure pixel distances;
            // zero-length axes are left as they are because normalising them would produce NaN.
            if (_resizeAxisX.Length > 0) _resizeAxisX.Normalize();
            if (_resizeAxisY.Length > 0) _resizeAxisY.Normalize();

            // Attach mouse move handlers to the sheet
            AnnotationSheet.MouseMove -= AnnotationSheet_BorderResize_MouseMove;
            AnnotationSheet.MouseMove += AnnotationSheet_BorderResize_MouseMove;

            AnnotationSheet.MouseLeftButtonUp -= AnnotationSheet_BorderResize_MouseLeftButtonUp;
            AnnotationSheet.MouseLeftButtonUp += AnnotationSheet_BorderResize_MouseLeftButtonUp;

            // The sheet captures the mouse so moves and the release still arrive when the pointer
            // leaves the small handle.
            AnnotationSheet.CaptureMouse();

            e.Handled = true;
        }

        // -------------------- Resizing logic (supports rotated borders) --------------------
        // Image annotations (imag01) keep their aspect ratio.
        // Shift or the snap toggle snaps sizes to 20 px steps.
        private void AnnotationSheet_BorderResize_MouseMove(object sender, MouseEventArgs e)
        {
            // Runs only between the handle's mouse-down and the sheet's release, when
            // _resizingBorder is set.
            if (!_isResizingBorder || _resizingBorder == null)
                return;

            Point mousePosAbs = ClampToCanvas(e.GetPosition(AnnotationSheet));
            Vector delta = mousePosAbs - _resizeStartMousePos;

            // Project mouse delta onto border axes (handles rotation)
            double dx = Vector.Multiply(delta, _resizeAxisX);
            // Vector.Multiply of two vectors is their dot product; with the x axis at (0,1),
            // moving the pointer 30 px down yields dx = 30, so the width grows along the rotated
            // edge.
            double dy = Vector.Multiply(delta, _resizeAxisY);

            // Movement under half a pixel on both axes is ignored, which avoids relayout for
            // jitter.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5)
                return;

            double newWidth = Math.Max(1, _resizeStartWidth + dx);
            double newHeight = Math.Max(1, _resizeStartHeight + dy);

            double finalW, finalH;
            bool proportional = true;

            // Aspect case: for a 200x100 base and a drag of dx=50, dy=10, ratioW=1.25 and
            // ratioH=1.1, so width dominates and the result is 250x125.
            if (_resizeKeepAspect)
            {
                double baseW = Math.Max(1, _resizeStartWidth);
                double baseH = Math.Max(1, _resizeStartHeight);

                // Ratio applied to each axis
                double ratioW = newWidth / baseW;
                double ratioH = newHeight / baseH;

                // Choose dominant ratio (whichever deviates most from 1.0)
                // Pull either side and the other follows
                proportional = Math.Abs(ratioW - 1.0) >= Math.Abs(ratioH - 1.0);
                double ratio = proportional ? ratioW : ratioH;

                const double minSize = 10;
                const double snap = 20.0;

                // Clamp ratio so neither side goes below minSize
                double minRatio = Math.Max(minSize / baseW, minSize / baseH);
                ratio = Math.Max(minRatio, ratio);

                // Shift key OR SnapEnabled (toolbox button) → snap to multiples of 20
                bool doSnap = Keyboard.IsKeyDown(Key.LeftShift)
                              || Keyboard.IsKeyDown(Key.RightShift)
                              || SnapEnabled;

                // Only the dominant side is snapped, and the ratio is rebuilt from it so the other
                // side follows proportionally; the floor is applied again because snapping can
                // push the ratio back under minRatio.
                if (doSnap)
                {
                    // Snap using the dominant axis size
                    if (proportional)
                        ratio = (Math.Max(minSize, Snap(baseW * ratio, snap))) / baseW;
                    else
                        ratio = (Math.Max(minSize, Snap(baseH * ratio, snap))) / baseH;
                    ratio = Math.Max(minRatio, ratio);
                }

                finalW = baseW * ratio;
                finalH = baseH * ratio;
            }
            else
            {
                // Without aspect locking each side is clamped to at least 10 px and snapped on its
                // own.
                finalW = Math.Max(10, newWidth);
                finalH = Math.Max(10, newHeight);

                const double snap = 20.0;
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || SnapEnabled)
                {
                    finalW = Math.Max(10, Snap(finalW, snap));
                    finalH = Math.Max(10, Snap(finalH, snap));
                }
            }

            // Capture the current top-left anchor before changing size.
            // Then resize and convert that same physical anchor into a
            // translation that we apply through the existing Left/Top of the item.
            Point anchorBefore = _resizingBorder.TranslatePoint(new Point(0, 0), AnnotationSheet);

            _resizingBorder.Width = finalW;
            _resizingBorder.Height = finalH;

            _resizingBorder.UpdateLayout();
            AnnotationSheet.UpdateLayout();

            // If the element's transform depends on its size, such as a rotation about its centre,
            // resizing moves its transformed origin; shifting Canvas Left/Top by the measured
            // drift keeps the visible top-left corner in place.
            Point anchorAfter = _resizingBorder.TranslatePoint(new Point(0, 0), AnnotationSheet);
            Vector shift = anchorBefore - anchorAfter;

            double left = Canvas.GetLeft(_resizingBorder);
            double top = Canvas.GetTop(_resizingBorder);

            Canvas.SetLeft(_resizingBorder, left + shift.X);
            Canvas.SetTop(_resizingBorder, top + shift.Y);

            // Update preview
            AnnoBorderShowPreview(_resizingBorder, pad: 3);
        }

        // -------------------- Finish resizing --------------------
        private void AnnotationSheet_BorderResize_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores releases that don't end a resize started by the handle.
            if (!_isResizingBorder || _resizingBorder == null)
                return;

            _isResizingBorder = false;
            AnnotationSheet.ReleaseMouseCapture();

            // Save final geometry
            SaveBorderAnnoGeometry(_resizingBorder);
            Helpers.WinHelper.MarkDirty("Annotation border resized");

            // Resize state is reset so the next handle press starts from new values.
            _resizingBorder = null;
            _resizeKeepAspect = false;
            _resizeAspectRatio = 1.0;

            // Detach handlers from the sheet
            AnnotationSheet.MouseMove -= AnnotationSheet_BorderResize_MouseMove;
            AnnotationSheet.MouseLeftButtonUp -= AnnotationSheet_BorderResize_MouseLeftButtonUp;

            e.Handled = true;
        }

        // -------------------- Preview --------------------
        // Adjusts live preview for rotated border
        private void AnnoBorderShowPreview(Grid border, double pad = 3)
        {
            // The preview and handle live on PreviewBox's parent Canvas; without that Canvas
            // nothing is shown.
            if (border == null) return;

            var root = PreviewBox?.Parent as Canvas;
            if (root == null) return;

            border.UpdateLayout();

            ShowRotatedPreviewBox(border, pad);

            // A single handle is created on first use and moved between parents as needed, so each
            // selection reuses the same element.
            if (_borderResizeHandle == null)
                _borderResizeHandle = CreateBorderResizeHandle();

            if (_borderResizeHandle.Parent != root)
            {
                if (_borderResizeHandle.Parent is Panel oldParent)
                    oldParent.Children.Remove(_borderResizeHandle);
                root.Children.Add(_borderResizeHandle);
            }

            // The bottom-right corner plus pad is mapped from the border's own frame, so the
            // handle follows rotation; a 100x50 border with pad 3 maps local point (103,53).
            Point bottomRightMatched = border.TranslatePoint(
                new Point(border.ActualWidth + pad, border.ActualHeight + pad),
                root
            );

            Canvas.SetLeft(_borderResizeHandle, bottomRightMatched.X - _borderResizeHandle.Width / 2);
            Canvas.SetTop(_borderResizeHandle, bottomRightMatched.Y - _borderResizeHandle.Height / 2);

            _borderResizeHandle.Visibility = Visibility.Visible;
            // The largest ZIndex keeps the handle above every other child of the preview Canvas.
            Panel.SetZIndex(_borderResizeHandle, int.MaxValue);
        }

        // -------------------- SELECTION -> populate UI from saved DrawingItem --------------------
        private void HandleBorderSelected(Grid border)
        {
            // Needs a string Tag and an item with more than 48 Data entries, which makes every
            // fixed index read below valid.
            if (!(border.Tag is string tagName)) return;

            var item = AllItems.FirstOrDefault(i => i.Data.Count > 48 && i.Data[0] == tagName);
            if (item == null) return;

            currentAnnotationItem = item;

            // Reflect author
            Author = item.Data[3] ?? "";

            string annoType = item.Data.ElementAtOrDefault(1) ?? "";
            // The suppression flag is raised while properties are set and lowered on both return
            // paths before the colour highlights are synced.
            _suppressFontEvents = true;

            // Image items load only stroke style, thickness, colour and the two transparencies;
            // text, fill and layout are reset to fixed defaults.
            if (annoType == "imag01")
            {
                // Image annotation: reset font, fill and layout to defaults,
                // load only the border stroke from the saved item.
                SelectedFontFamilyAnno = new FontFamily("Segoe UI");
                SelectedFontSizeAnno = 12;
                IsBoldAnno = false;
                IsItalicAnno = false;
                IsUnderlineAnno = false;

                SelectedLineStyle = item.Data[23] ?? "Solid";
                SelectedLineThickness = double.TryParse(item.Data[22], out double imgT) ? imgT : 1;
                // ConvertFromString throws on text it cannot parse, and the catch falls back to
                // black.
                try { SelectedLineColorAnno = string.IsNullOrWhiteSpace(item.Data[24]) ? Colors.Black : (Color)ColorConverter.ConvertFromString(item.Data[24]); }
                catch { SelectedLineColorAnno = Colors.Black; }
                LineTransparency = double.TryParse(item.Data[28], out double imgStrokeOp) ? imgStrokeOp : 0;
                FillTransparency = double.TryParse(item.Data[32], out double imgFillOp) ? imgFillOp : 0;

                SelectedFontColorAnno = Colors.Black;
                SelectedFillColorAnno = Colors.Transparent;
                TextTransparency = 100;

                IsVertTopAnno = true;
                IsVertCenterAnno = false;
                IsVertBottomAnno = false;
                IsHoriLeftAnno = true;
                IsHoriCenterAnno = false;
                IsHoriRightAnno = false;

                AnnoPaddingLeft = 0;
                AnnoPaddingTop = 0;
                AnnoPaddingRight = 0;
                AnnoPaddingBottom = 0;

                _suppressFontEvents = false;
                ClearAnnoHighlight("text");
                ClearAnnoHighlight("fill");
                SetAnnoNoColorButtonNormal(AnnoFillNoFillButton);
                SyncAnnoColorHighlight("line");
                return;
            }

            // Font
            SelectedFontFamilyAnno = !string.IsNullOrWhiteSpace(item.Data[12]) ? new FontFamily(item.Data[12]) : new FontFamily("Segoe UI");
            SelectedFontSizeAnno = double.TryParse(item.Data[13], out double fs) ? fs : 12;
            IsBoldAnno = item.Data[15]?.ToLower() == "true";
            IsItalicAnno = item.Data[17]?.ToLower() == "true";
            IsUnderlineAnno = item.Data[16]?.ToLower() == "true";

            // Border
            SelectedLineStyle = item.Data[23] ?? "Solid";
            SelectedLineThickness = double.TryParse(item.Data[22], out double t) ? t : 1;

            // Colors
            try
            {
                SelectedFontColorAnno = string.IsNullOrWhiteSpace(item.Data[18]) ? Colors.Black : (Color)ColorConverter.ConvertFromString(item.Data[18]);
                SelectedLineColorAnno = string.IsNullOrWhiteSpace(item.Data[24]) ? Colors.Black : (Color)ColorConverter.ConvertFromString(item.Data[24]);
                SelectedFillColorAnno = string.IsNullOrWhiteSpace(item.Data[31]) ? Colors.White : (Color)ColorConverter.ConvertFromString(item.Data[31]);
            }
            catch
            {
                SelectedFontColorAnno = Colors.Black;
                SelectedLineColorAnno = Colors.Black;
                SelectedFillColorAnno = Colors.White;
            }

            // Transparency
            TextTransparency = double.TryParse(item.Data[14], out double tt) ? tt : 0;
            LineTransparency = double.TryParse(item.Data[28], out double lt) ? lt : 0;
            FillTransparency = double.TryParse(item.Data[32], out double ft) ? ft : 0;

            // Padding
            var pad = ThicknessFromString(item.Data.ElementAtOrDefault(20) ?? "");
            AnnoPaddingLeft = pad.Left;
            AnnoPaddingTop = pad.Top;
            AnnoPaddingRight = pad.Right;
            AnnoPaddingBottom = pad.Bottom;

            // Alignment
            var alignText = item.Data[19]; // vertAlign,horizAlign
            // Data[19] holds "vert,horiz", e.g. "Center,Right" sets IsVertCenterAnno and
            // IsHoriRightAnno; an unknown value such as "Middle" leaves all three vertical flags
            // false.
            string vert = "Top", horiz = "Left";
            if (!string.IsNullOrWhiteSpace(alignText))
            {
                var parts = alignText.Split(',');
                if (parts.Length > 0) vert = parts[0].Trim();
                if (parts.Length > 1) horiz = parts[1].Trim();
            }

            IsVertTopAnno = vert == "Top" || string.IsNullOrWhiteSpace(vert);
            IsVertCenterAnno = vert == "Center";
            IsVertBottomAnno = vert == "Bottom";

            IsHoriLeftAnno = horiz == "Left" || string.IsNullOrWhiteSpace(horiz);
            IsHoriCenterAnno = horiz == "Center";
            IsHoriRightAnno = horiz == "Right";

            _suppressFontEvents = false;
            SyncAnnoColorHighlight("text");   // restore yellow on loaded colors
            SyncAnnoColorHighlight("line");
            SyncAnnoColorHighlight("fill");
        }

        /// <summary>Returns the inner TextBox child of a standard annotation Grid.</summary>
        private TextBox GetAnnoTextBox(Grid g) =>
            g.Children.OfType<TextBox>().FirstOrDefault();

        /// <summary>Returns true when the brush paints something visible.</summary>
        private static bool IsAnnotationBrushVisible(Brush brush)
        {
            // A brush with opacity at or below 0.0001, or a solid brush with zero alpha, paints
            // nothing; any other brush type counts as visible without further checks.
            if (brush == null || brush.Opacity <= 0.0001)
                return false;

            if (brush is SolidColorBrush solid)
                return solid.Color.A > 0;

            return true;
        }

        /// <summary>Returns the FIRST child Shape that acts as the border outline.
        /// For ellipse (circle annotation) returns Ellipse; for everything else Rectangle.</summary>
        private Shape GetAnnoOutlineShape(Grid g) =>
            g.Children.OfType<Shape>()
              .FirstOrDefault(s => (s is Rectangle || s is Ellipse)
                                  && !Equals(s.Tag, AnnotationHitOutlineTag)
                                  && !Equals(s.Tag, "SelectionBorder"));

        /// <summary>
        /// Finds the invisible hit band that UpdateAnnotationBorderHitBehavior adds, found by its
        /// tag.
        /// </summary>
        private Shape GetAnnoHitOutlineShape(Grid g) =>
            g.Children.OfType<Shape>()
              .FirstOrDefault(s => Equals(s.Tag, AnnotationHitOutlineTag));

        /// <summary>
        /// WPF draws a shape's stroke inside its bounds, so a negative margin of half the stroke
        /// centres the stroke on the Grid edge; a stroke of 4 gives a margin of -2.
        /// </summary>
        private static void AlignAnnotationOutlineToLogicalBounds(Shape outline)
        {
            double expansion = Math.Max(0, outline.StrokeThickness) / 2.0;
            outline.Margin = new Thickness(-expansion);
        }

        /// <summary>
        /// Applies only to rect01, text01 and circ01 items; any other type, or a Grid without an
        /// outline, is left as it is.
        /// </summary>
        private void UpdateAnnotationBorderHitBehavior(Grid grid)
        {
            string annoType = GetAnnoItemFromGrid(grid)?.Data.ElementAtOrDefault(1) ?? "";
            if (annoType != "rect01" && annoType != "text01" && annoType != "circ01")
                return;

            var outline = GetAnnoOutlineShape(grid);
            if (outline == null)
                return;

            AlignAnnotationOutlineToLogicalBounds(outline);

            // Text boxes are hit-testable only for text annotations.
            var textBox = GetAnnoTextBox(grid);
            if (textBox != null)
            {
                // Only text annotations take clicks in their TextBox; in other types clicks pass
                // through to the shapes beneath.
                textBox.IsHitTestVisible = (annoType == "text01");
                textBox.Cursor = Cursors.SizeAll;
            }

            // For text01 the outline is always hit-testable so borders
            // remain selectable even before any text is typed.
            // For rect01/circ01 hit-test depends on whether the fill is visible.
            outline.IsHitTestVisible = (annoType == "text01")
                                       || IsAnnotationBrushVisible(outline.Fill);
            outline.Cursor = Cursors.SizeAll;

            // The hit band is created once and reused; its settings are applied again on each call
            // so its width follows the current stroke.
            var hitOutline = GetAnnoHitOutlineShape(grid);
            if (hitOutline == null)
            {
                hitOutline = outline is Ellipse ? (Shape)new Ellipse() : new Rectangle();
                hitOutline.Tag = AnnotationHitOutlineTag;
                hitOutline.Fill = null;
                // A Transparent stroke still takes hits while a null fill does not, so only a band
                // around the edge catches clicks and an unfilled rectangle or circle can be
                // grabbed by its border.
                hitOutline.Stroke = Brushes.Transparent;
                hitOutline.IsHitTestVisible = true;
                hitOutline.SnapsToDevicePixels = false;
                grid.Children.Add(hitOutline);
            }

            hitOutline.Fill = null;
            hitOutline.Stroke = Brushes.Transparent;
            hitOutline.Margin = new Thickness(-3);
            // For a stroke of 2 the band is max(8, 9) = 9 px wide, and the -3 margin pushes it
            // outward past the visible outline.
            hitOutline.StrokeThickness = Math.Max(8, outline.StrokeThickness + 3 + 4);
            hitOutline.IsHitTestVisible = true;
            hitOutline.Cursor = Cursors.SizeAll;
        }

        /// <summary>Returns the first Image child of a standard annotation Grid.</summary>
        private Image GetAnnoImage(Grid g) =>
            g.Children.OfType<Image>().FirstOrDefault();
    }
}
