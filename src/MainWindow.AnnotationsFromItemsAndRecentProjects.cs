/*
 * Turns each annotation's DrawingItem.Data string list into WPF elements on AnnotationSheet: a
 * shape with a text box, a picture with a frame, or a line with an invisible wider hit line. Each
 * builder reads fields by fixed index (0 id, 1 type, 5 position or start, 6 angle, 7 z-order, 27
 * size or end point, 22–24 and 28 line settings) and writes the z-order it settled on back into
 * index 7. It then attaches the shared drag and right-click handlers. Right-click selection, the
 * author field's commit path and the recent-projects list, kept in order and capped, share the
 * window's selection fields and user settings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using OBLELIX.Models;


namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a rotated Grid holding an Ellipse for type "circ01", otherwise a Rectangle, with
        /// a read-only TextBox stacked over it. Missing or unparsable fields fall back to the
        /// literals shown.
        /// </summary>
        private void AddBorderAnnoFromItem(DrawingItem item)
        {
            // 0: ANN_XXX
            string annoId = item.Data[0];
            string annoType = item.Data.ElementAtOrDefault(1) ?? "";
            // Index 6 is the rotation in degrees; with RenderTransformOrigin (0.5, 0.5) the grid
            // turns about its own centre, so its Canvas position stays unchanged.
            double annoAngle = double.TryParse(item.Data.ElementAtOrDefault(6), out double aa) ? aa : 0;
            var borderGrid = new Grid
            {
                Tag = annoId,
                RenderTransform = new System.Windows.Media.RotateTransform(annoAngle),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            };


            var (topLeftX, topLeftY) = ParsePointString(
                item.Data.ElementAtOrDefault(5),
                defaultX: 0,
                defaultY: 0
            );
            var (annotationWidth, annotationHeight) = ParsePointString(
                item.Data.ElementAtOrDefault(27),
                defaultX: 0,
                defaultY: 0
            );
            // Zero or negative sizes from index 27 fall back to 80 × 40, so the annotation never
            // collapses into something too small to click.
            if (annotationWidth <= 0)
            {
                annotationWidth = 80;
            }
            if (annotationHeight <= 0)
            {
                annotationHeight = 40;
            }

            borderGrid.Width = annotationWidth;
            borderGrid.Height = annotationHeight;

            string textValue = item.Data.ElementAtOrDefault(11) ?? "";
            string fontFamily = item.Data.ElementAtOrDefault(12) ?? "Segoe UI";
            double fontSize = double.TryParse(item.Data.ElementAtOrDefault(13), out var fs) ? fs : 12;
            // The transparency fields (14, 28, 32) are percentages that become opacities at the
            // 1.0 - t / 100 step below; 25 gives 0.75 and 0 gives full opacity.
            double fontTrans = double.TryParse(item.Data.ElementAtOrDefault(14), out var ft) ? ft : 0;
            bool fontBold = string.Equals(item.Data.ElementAtOrDefault(15), "true", StringComparison.OrdinalIgnoreCase);
            bool fontUnder = string.Equals(item.Data.ElementAtOrDefault(16), "true", StringComparison.OrdinalIgnoreCase);
            bool fontItalic = string.Equals(item.Data.ElementAtOrDefault(17), "true", StringComparison.OrdinalIgnoreCase);
            string fontColor = item.Data.ElementAtOrDefault(18) ?? "#FF000000";
            string padding = item.Data.ElementAtOrDefault(20) ?? "0,0,0,0";
            string lineWidth = item.Data.ElementAtOrDefault(22) ?? "1";
            string lineStyle = item.Data.ElementAtOrDefault(23) ?? "Solid";
            string lineColor = item.Data.ElementAtOrDefault(24) ?? "#FF000000";
            double lineTrans = double.TryParse(item.Data.ElementAtOrDefault(28), out var lt) ? lt : 0;
            string fillColor = item.Data.ElementAtOrDefault(31) ?? "#00FFFFFF";
            double fillTrans = double.TryParse(item.Data.ElementAtOrDefault(32), out var ftb) ? ftb : 0;

            Color fontColorWithAlpha;
            // ColorConverter throws on text it cannot parse as a colour, so each colour has a
            // catch that falls back to black, or to transparent for the fill.
            try
            {
                fontColorWithAlpha =
                    (Color)ColorConverter.ConvertFromString(fontColor);
            }
            catch
            {
                fontColorWithAlpha = System.Windows.Media.Colors.Black;
            }

            Color lineColorWithAlpha;
            try
            {
                lineColorWithAlpha =
                    (Color)ColorConverter.ConvertFromString(lineColor);
            }
            catch
            {
                lineColorWithAlpha = System.Windows.Media.Colors.Black;
            }

            Color fillColorWithAlpha;
            try
            {
                fillColorWithAlpha = (Color)ColorConverter.ConvertFromString(fillColor);
            }
            catch
            {
                fillColorWithAlpha = System.Windows.Media.Colors.Transparent;
            }

            double lineWidthVal = double.TryParse(lineWidth, out var lw) ? lw : 1.0;
            double fontAlpha = 1.0 - fontTrans / 100.0;
            double lineAlpha = 1.0 - lineTrans / 100.0;
            double fillAlpha = 1.0 - fillTrans / 100.0;

            var borderShape = annoType == "circ01"
                ? (Shape)new Ellipse()
                : new Rectangle();
            // The brush Opacity scales the colour's own alpha, so "#80FF0000" with 50 %
            // transparency draws at about a quarter opacity.
            borderShape.Fill = new SolidColorBrush(fillColorWithAlpha) { Opacity = fillAlpha };
            borderShape.Stroke = new SolidColorBrush(lineColorWithAlpha) { Opacity = lineAlpha };
            borderShape.StrokeThickness = lineWidthVal;
            borderShape.StrokeDashArray = GetLineDashArray(lineStyle);

            // The box is read-only, and only type "text01" lets it receive the mouse. For other
            // types, clicks pass through to the shape and the grid behind it.
            var textBox = new TextBox
            {
                Text = textValue,
                FontFamily = new System.Windows.Media.FontFamily(fontFamily),
                FontSize = fontSize,
                FontWeight = fontBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                FontStyle = fontItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                TextDecorations = fontUnder ? System.Windows.TextDecorations.Underline : null,
                Foreground = new SolidColorBrush(fontColorWithAlpha) { Opacity = fontAlpha },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = ThicknessFromString(padding),
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                IsReadOnly = true,
                IsHitTestVisible = annoType == "text01"
            };
            // Padding from index 20, not Margin, is what insets the text; the margin is kept at
            // zero so the box fills the grid exactly.
            textBox.Margin = new Thickness(0);

            // Index 19 holds "vertical,horizontal", e.g. "Center,Right". A single value sets only
            // the vertical part, and any unknown word maps to Top or Left.
            string alignedValue = item.Data.ElementAtOrDefault(19) ?? "";
            var alignedParts = alignedValue.Split(',');
            string vAlign = "Top";
            string hAlign = "Left";
            if (!string.IsNullOrWhiteSpace(alignedValue) && alignedParts.Length != 0)
            {
                vAlign = alignedParts[0].Trim();
                if (alignedParts.Length > 1)
                {
                    hAlign = alignedParts[1].Trim();
                }
            }
            textBox.VerticalContentAlignment = vAlign switch
            {
                "Center" => VerticalAlignment.Center,
                "Bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };
            textBox.TextAlignment = hAlign switch
            {
                "Center" => TextAlignment.Center,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Left
            };

            // The shape goes in first so the text box draws above it. The hit-behavior update runs
            // once both children are in the grid.
            borderGrid.Children.Add(borderShape);
            borderGrid.Children.Add(textBox);
            UpdateAnnotationBorderHitBehavior(borderGrid);
            AnnotationSheet.Children.Add(borderGrid);
            // Index 5 is the grid's top-left corner in canvas coordinates, applied before the
            // rotation.
            Canvas.SetLeft(borderGrid, topLeftX);
            Canvas.SetTop(borderGrid, topLeftY);

            int annoZIndex;
            // A missing or non-integer z-order at index 7 takes the next free value. Writing it
            // back keeps the stacking stable the next time the data is used, but the assignment
            // needs Data to hold at least eight entries already.
            if (!int.TryParse(item.Data.ElementAtOrDefault(7), out annoZIndex))
            {
                annoZIndex = GetNextAnnoZIndex();
            }
            item.Data[7] = annoZIndex.ToString();
            Panel.SetZIndex(borderGrid, annoZIndex);

            // Preview (tunnelling) events reach the grid before the inner text box, so dragging
            // works even over text that accepts the mouse.
            borderGrid.PreviewMouseLeftButtonDown += AnnoBorder_MouseLeftButtonDown;
            borderGrid.PreviewMouseMove += AnnoBorder_MouseMove;
            borderGrid.PreviewMouseLeftButtonUp += AnnoBorder_MouseLeftButtonUp;
            // Passing true registers for events already marked handled, so the right-click still
            // reaches AnnoGrid_MouseRightButtonDown when a child such as the TextBox has handled
            // it.
            borderGrid.AddHandler(Grid.MouseRightButtonDownEvent,new MouseButtonEventHandler(AnnoGrid_MouseRightButtonDown),true);
        }

        /// <summary>
        /// Builds a picture annotation: a rotated grid with a stretched Image and a
        /// transparent-filled Rectangle frame drawn over it.
        /// </summary>
        private void AddImageAnnoFromItem(DrawingItem item)
        {
            // 0: ANN_XXX
            string annoId = item.Data[0];
            // Unlike the other fields, index 11 (the picture's path, which the save embeds and
            // rewrites) is read with a plain indexer, so the data must have at least 12 entries.
            string imageValue = item.Data[11] ?? "";
            double annoAngle = double.TryParse(item.Data.ElementAtOrDefault(6), out var aa) ? aa : 0;
            var (topLeftX, topLeftY) = ParsePointString(
                item.Data.ElementAtOrDefault(5),
                defaultX: 0,
                defaultY: 0
            );
            // Unlike the shape annotation, sizes here get 200 × 150 as defaults in the parse call
            // and have no later check against zero or negative values.
            var (annotationWidth, annotationHeight) = ParsePointString(
                item.Data.ElementAtOrDefault(27),
                defaultX: 200,
                defaultY: 150
            );

            string lineWidth = item.Data.ElementAtOrDefault(22) ?? "1";
            string lineStyle = item.Data.ElementAtOrDefault(23) ?? "Solid";
            string lineColor = item.Data.ElementAtOrDefault(24) ?? "#FF000000";
            double lineTrans = double.TryParse(item.Data.ElementAtOrDefault(28), out var lt) ? lt : 0;
            // Index 32 is the fill transparency for shapes but the picture's transparency here; it
            // sets the Image's Opacity.
            double imageTrans = double.TryParse(item.Data.ElementAtOrDefault(32), out var it) ? it : 0;

            Color lineColorWithAlpha;
            try
            {
                lineColorWithAlpha =
                    (Color)ColorConverter.ConvertFromString(lineColor);
            }
            catch
            {
                lineColorWithAlpha = System.Windows.Media.Colors.Black;
            }

            double lineWidthVal = double.TryParse(lineWidth, out var lw) ? lw : 1.0;
            double lineAlpha = 1.0 - lineTrans / 100.0;
            double imageOpacity = 1.0 - imageTrans / 100.0;

            // The Transparent background, unlike a null one, makes the whole grid area
            // hit-testable, so the picture can be dragged from any point with the SizeAll cursor.
            var imageGrid = new Grid
            {
                Tag = annoId,
                Width = annotationWidth,
                Height = annotationHeight,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                RenderTransform = new System.Windows.Media.RotateTransform(annoAngle),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };

            // IsHitTestVisible is false so mouse input goes to the grid and its preview handlers,
            // not to the Image.
            var imageControl = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                Opacity = imageOpacity,
                IsHitTestVisible = false
            };

            // If the bitmap cannot be loaded, the Image keeps no Source and only the frame is
            // visible.
            var imgSrc = LoadAnnotationImageBitmap(imageValue);
            if (imgSrc != null)
            {
                imageControl.Source = imgSrc;
            }

            var border = new System.Windows.Shapes.Rectangle
            {
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = new System.Windows.Media.SolidColorBrush(lineColorWithAlpha) { Opacity = lineAlpha },
                StrokeThickness = lineWidthVal
            };
            // The dash arrays are in multiples of the stroke thickness; any style not listed,
            // including "Solid", gives a continuous line.
            border.StrokeDashArray = lineStyle switch
            {
                "Dot" => new System.Windows.Media.DoubleCollection { 1, 2 },
                "Dash" => new System.Windows.Media.DoubleCollection { 4, 2 },
                "DashDot" => new System.Windows.Media.DoubleCollection { 4, 2, 1, 2 },
                "DashDotDot" => new System.Windows.Media.DoubleCollection { 6, 2, 1, 2, 1, 2 },
                _ => null
            };

            imageGrid.Children.Add(imageControl);
            imageGrid.Children.Add(border);

            AnnotationSheet.Children.Add(imageGrid);
            Canvas.SetLeft(imageGrid, topLeftX);
            Canvas.SetTop(imageGrid, topLeftY);

            int imageZIndex;
            if (!int.TryParse(item.Data.ElementAtOrDefault(7), out imageZIndex))
            {
                imageZIndex = GetNextAnnoZIndex();
            }
            item.Data[7] = imageZIndex.ToString();
            Panel.SetZIndex(imageGrid, imageZIndex);

            imageGrid.PreviewMouseLeftButtonDown += AnnoBorder_MouseLeftButtonDown;
            imageGrid.PreviewMouseMove += AnnoBorder_MouseMove;
            imageGrid.PreviewMouseLeftButtonUp += AnnoBorder_MouseLeftButtonUp;
            imageGrid.AddHandler(UIElement.MouseRightButtonDownEvent, new MouseButtonEventHandler(AnnoGrid_MouseRightButtonDown), true);
        }

        /// <summary>
        /// Builds a line annotation from start point index 5 and end point index 27. The grid is
        /// sized around the segment with padding for the stroke, the hit line and arrowheads.
        /// </summary>
        private void AddLineAnnoFromItem(DrawingItem item)
        {
            // 0: ANN_XXX
            string annoId = item.Data[0];
            var (startX, startY) = ParsePointString(
                item.Data.ElementAtOrDefault(5),
                defaultX: 0,
                defaultY: 0
            );
            var (endX, endY) = ParsePointString(
                item.Data.ElementAtOrDefault(27),
                defaultX: 0,
                defaultY: 0
            );

            var lineGrid = new Grid
            {
                Tag = annoId
            };

            // 23: <line_style>
            // 24: <line_color>
            // 22: <line_width>
            // 28: <line_trans>
            string lineWidth = item.Data.ElementAtOrDefault(22) ?? "1";
            string lineStyle = item.Data.ElementAtOrDefault(23) ?? "Solid";
            string lineColor = item.Data.ElementAtOrDefault(24) ?? "#FF000000";
            double lineTrans = double.TryParse(item.Data.ElementAtOrDefault(28), out var lt) ? lt : 0;

            Color lineColorWithAlpha;
            try
            {
                lineColorWithAlpha =
                    (Color)ColorConverter.ConvertFromString(lineColor);
            }
            catch
            {
                lineColorWithAlpha = System.Windows.Media.Colors.Black;
            }

            double lineWidthVal = double.TryParse(lineWidth, out var lw) ? lw : 1.0;
            double lineAlpha = 1.0 - lineTrans / 100.0;

            // Rounded caps and joins, together with no pixel snapping and the unspecified edge
            // mode below, keep the line antialiased at any angle.
            var mainLine = new System.Windows.Shapes.Line
            {
                Stroke = new SolidColorBrush(lineColorWithAlpha) { Opacity = lineAlpha },
                StrokeThickness = lineWidthVal,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                SnapsToDevicePixels = false
            };
            System.Windows.Media.RenderOptions.SetEdgeMode(mainLine, System.Windows.Media.EdgeMode.Unspecified);
            var mainDashArray = GetLineDashArray(lineStyle);
            mainLine.StrokeDashArray = mainDashArray;

            // A transparent copy of the line, 12 units thicker, widens the clickable area around
            // thin lines; a transparent brush still takes hits.
            var hitLine = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 0,
                Y2 = 0,
                Stroke = System.Windows.Media.Brushes.Transparent,
                StrokeThickness = lineWidthVal + 12.0,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                SnapsToDevicePixels = false,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };

            lineGrid.Children.Add(mainLine);
            lineGrid.Children.Add(hitLine);

            // The grid is placed at the segment's bounding box minus a margin of three pads. With
            // width 2 the pad is (2 + 14) / 2 = 8, so 24 is added on every side. Start (100,50)
            // and end (40,90) give a 108 × 88 grid at (16,26).
            double left = Math.Min(startX, endX);
            double top = Math.Min(startY, endY);
            double dx = endX - startX;
            double dy = endY - startY;
            double dxAbs = Math.Abs(dx);
            double dyAbs = Math.Abs(dy);
            double arrowPad = (lineWidthVal + (lineWidthVal + 12.0)) / 2.0;
            // Math.Max(…, 1.0) keeps a perfectly horizontal or vertical line from producing a
            // zero-width or zero-height grid.
            double gridWidth = Math.Max(dxAbs, 1.0) + arrowPad * 6.0;
            double gridHeight = Math.Max(dyAbs, 1.0) + arrowPad * 6.0;
            double gridLeft = left - arrowPad * 3.0;
            double gridTop = top - arrowPad * 3.0;

            lineGrid.Width = gridWidth;
            lineGrid.Height = gridHeight;

            Canvas.SetLeft(lineGrid, gridLeft);
            Canvas.SetTop(lineGrid, gridTop);

            // Endpoints become grid-local: in the example above the line runs from (84,24) to
            // (24,64). The hit line copies them so both strokes coincide.
            mainLine.X1 = startX - gridLeft;
            mainLine.Y1 = startY - gridTop;
            mainLine.X2 = endX - gridLeft;
            mainLine.Y2 = endY - gridTop;
            hitLine.X1 = mainLine.X1;
            hitLine.Y1 = mainLine.Y1;
            hitLine.X2 = mainLine.X2;
            hitLine.Y2 = mainLine.Y2;

            AnnotationSheet.Children.Add(lineGrid);

            int annoZIndex;
            if (!int.TryParse(item.Data.ElementAtOrDefault(7), out annoZIndex))
            {
                annoZIndex = GetNextAnnoZIndex();
            }
            item.Data[7] = annoZIndex.ToString();
            Panel.SetZIndex(lineGrid, annoZIndex);

            // Arrows are updated once the line has its final local coordinates and z-order, and
            // the bounds are recalculated after that.
            UpdateLineArrows(lineGrid, mainLine);

            RecalcLineAnnoBounds(lineGrid, mainLine);

            // Left clicks are taken on the two line shapes rather than the grid, so the empty
            // corners of the padded grid do not start a line drag.
            mainLine.MouseLeftButtonDown += AnnoLine_MouseLeftButtonDown;
            hitLine.MouseLeftButtonDown += AnnoLine_MouseLeftButtonDown;

            lineGrid.AddHandler(Grid.MouseRightButtonDownEvent,
                new MouseButtonEventHandler(AnnoGrid_MouseRightButtonDown),
                true);
        }

		/// <summary>
		/// Right-click on any annotation grid whose Tag starts with "ANN_". A member of a group of
		/// two or more items opens the group menu; otherwise the current selection is replaced by
		/// this annotation and its own menu opens.
		/// </summary>
		private void AnnoGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Grid border)
                return;

            if (border.Tag is not string id || !id.StartsWith("ANN_"))
                return;

            bool hasAnyGroup = groupedGrids.Count > 0
                || groupedConnectors.Count > 0
                || groupedAnnotations.Count > 0;
            bool isGroupedAnno = hasAnyGroup && groupedAnnotations.Contains(border);
            // Counts all three group collections together, so one grouped annotation plus one
            // grouped connector still counts as a multi-selection.
            bool isMultiSelection = (groupedGrids.Count + groupedConnectors.Count + groupedAnnotations.Count) > 1;

            if (isGroupedAnno && isMultiSelection)
            {
                HideLineHandles();
                HideBorderResizeHandle();
                UpdatePreviewBox(null);
                ShowGroupContextMenu(border);
                e.Handled = true;
                return;
            }

            // A right-click outside the active group dissolves that group before the single
            // selection is set.
            if (hasAnyGroup)
            {
                CancelGroupSelection();
            }

            // Every selection field is cleared before the new one is set, so only one kind of
            // element is left selected.
            _selectedBorderAnno = null;
            _selectedLineItemAnno = null;
            _selectedLineGridAnno = null;
            _selectedLineMainAnno = null;
            UpdatePreviewBox(null);
            HideBorderResizeHandle();
            selectedElement = null;
            selectedConnector = null;
            selectedDataGrid = null;
            HideLineHandles();

            // The type is looked up from the item list by id, not from the visual. If no item
            // matches, the type is empty and the annotation is treated as a border.
            var item = AllItems?.FirstOrDefault(x => x.Data != null && x.Data.Count > 1 && x.Data[0] == id);
            string annoType = item?.Data.ElementAtOrDefault(1) ?? "";

            if (annoType == "line01")
            {
                // A line annotation gets endpoint handles and line selection. The other types get
                // border selection and a preview, where 3 is passed to AnnoBorderShowPreview.
                var lineMain = GetMainAnnoLine(border);
                _selectedLineMainAnno = lineMain;
                if (lineMain != null)
                {
                    ShowLineHandles(lineMain);
                    HandleLineSelected(border, lineMain);
                }
            }
            else
            {
                HandleBorderSelected(border);
                _selectedBorderAnno = border;
                AnnoBorderShowPreview(border, 3);
            }

            ShowAnnotationContextMenu(border, id);
            // Marking the event handled stops it from reaching the sheet or window under the
            // annotation.
            e.Handled = true;
        }
        /// <summary>
        /// Enter pushes the padding box's binding to its source at once, for bindings that would
        /// otherwise update only on focus loss, then moves focus on. Key.Return and Key.Enter are
        /// the same key value.
        /// </summary>
        private void AnnotationPaddingBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            if (sender is TextBox tb)
            {
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            // The key is swallowed even when the sender is not a TextBox, so a Return never
            // reaches other handlers.
            e.Handled = true;
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Only the box named "AuthorBox" is handled. Its trimmed text is compared with the stored
        /// author at index 3, and SaveMinorData runs only when they differ, so the document is not
        /// marked changed without a real edit.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (currentAnnotationItem == null) return;

            string newVal = tb.Text?.Trim() ?? "";
            string oldVal = "";
            if (tb.Name == "AuthorBox")
            {
                oldVal = currentAnnotationItem.Data[3] ?? "";
            }
            else
            {
                return;
            }

            if (newVal == oldVal) return;

            // SaveMinorData takes its value from the Author property, not from this box's text.
            SaveMinorData();
            return;
        }
        /// <summary>
        /// Writes the trimmed Author into index 3 of the current annotation, then marks the
        /// document as changed with a message that includes the annotation id from index 0.
        /// </summary>
        private void SaveMinorData()
        {
            if (currentAnnotationItem == null) return;

            LogAutoCaller(currentAnnotationItem, "SaveMinorData");

            // 3: <author>
            currentAnnotationItem.Data[3] = Author?.Trim() ?? "";
            OBLELIX.Helpers.WinHelper.MarkDirty("Annotation author changed (" + currentAnnotationItem.Data[0] + ")");
        }

        /// <summary>
        /// Rebuilds the recent list from settings: blank entries are dropped, paths normalized,
        /// case-insensitive duplicates removed and the list capped. For example, "C:\a.prj" and
        /// "c:\A.prj" collapse to the first one seen.
        /// </summary>
        private void LoadRecentProjects()
        {
            RecentProjects.Clear();

            var recentPaths = _userSettings.RecentProjectPaths;
            foreach (var path in (recentPaths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeRecentProjectPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxRecentProjectCount))
            {
                RecentProjects.Add(new RecentProjectItem(path));
            }

            // The cleaned list is written back to the settings without saving immediately, before
            // the backup projects are loaded.
            SyncRecentProjectsToSettings(saveImmediately: false);
            LoadBackupProjects();
        }

        /// <summary>
        /// Moves or inserts a project path at the top of the recent list, trims the oldest entries
        /// beyond MaxRecentProjectCount, and saves the settings immediately.
        /// </summary>
        private void AddRecentProject(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            string normalizedPath = NormalizeRecentProjectPath(filePath);
            // The match uses the normalized path and ignores case, so reopening a project moves
            // its entry to the front instead of adding a second one.
            var existing = RecentProjects.FirstOrDefault(item =>
                string.Equals(item.FilePath, normalizedPath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                RecentProjects.Remove(existing);
            }

            RecentProjects.Insert(0, new RecentProjectItem(normalizedPath));
            while (RecentProjects.Count > MaxRecentProjectCount)
            {
                RecentProjects.RemoveAt(RecentProjects.Count - 1);
            }

            SyncRecentProjectsToSettings(saveImmediately: true);
        }
    }
}
