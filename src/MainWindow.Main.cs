/*
 * Sizes the three stacked canvases (OverallSheet, FlowSheet, AnnotationSheet) from the project
 * settings and paints the flow sheet background. It also rebuilds the obstacle grid, the optional
 * grid lines and the outer border on FlowSheet. Zoom is a LayoutTransform on OverallSheet driven
 * by Ctrl+wheel, and the scroll offsets are recomputed from the ratio of new to old zoom;
 * Shift+wheel scrolls sideways and a held middle button pans for as long as it is down. Pressing
 * on a shape grid either starts a group move, which backs up the moved shapes and their connectors
 * and frees their obstacle cells, or arms a drag that hands the grid to drag-and-drop once the
 * pointer passes the system drag distance. Indexes 101 to 105 of UserSetItem.Data supply the
 * background color, grid flag, grid color, width and height, and the sizing methods parse them
 * again on every call.
 */
using Fluent;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;
using ListBox = System.Windows.Controls.ListBox;
using Binding = System.Windows.Data.Binding;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using RowDefinition = System.Windows.Controls.RowDefinition;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Point = System.Windows.Point;
using WinPath = System.IO.Path;
using WinBrushes = System.Windows.Media.Brushes;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        #region Drawing Sheet Methods
        /// <summary>
        /// Gives all three canvases the same width and height so the layers line up. It then
        /// rebuilds the routing grid at 20 units per cell. For example, a 1600 by 1200 sheet gives
        /// GRID_WIDTH 80 and GRID_HEIGHT 60. double.Parse throws a FormatException if the stored
        /// size is not a number.
        /// </summary>
        public void ApplyCanvasSettings()
        {
            LogAutoCaller();
            OverallSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            OverallSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105
            FlowSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            FlowSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105
            AnnotationSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            AnnotationSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105
            double width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);
            double height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);
            // Convert hex string to Brush 
            var bc = new BrushConverter();
            FlowSheet.Background = (Brush)bc.ConvertFromString(AppSettings.GlobalProjectData.UserSetItem.Data[101]); // e.g., "#F5F5F5"
            // The casts truncate, so a width of 1610 still gives 80 cells and the last 10 units
            // get no cell of their own.
            GRID_WIDTH = (int)(width / 20);
            GRID_HEIGHT = (int)(height / 20);
            // The map is sized one larger in each direction so that index GRID_WIDTH and index
            // GRID_HEIGHT, the right and bottom edges, stay in range. Creating a new array drops
            // every obstacle marked before, so shapes must be marked again after this call.
            shapeObstacleMap = new bool[GRID_WIDTH + 1, GRID_HEIGHT + 1];
            // Only the text "true", in any letter case, turns the grid on; any other text counts
            // as off.
            bool isGridOn = string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[102], "true", StringComparison.OrdinalIgnoreCase);
            // Keeps the ribbon toggle in step with the stored setting, so the button shows the
            // grid state after a project load.
            ShowGridButton.IsChecked = isGridOn;
            if (isGridOn)
            {
                // DrawGridLines removes its earlier lines itself, so calling this again does not
                // stack duplicate grids.
                DrawGridLines();
            }
        }

        /// <summary>
        /// Draws a 2-unit dark gray frame around the sheet bounds, with each edge as a separate
        /// Line tagged "OuterBorder". The old frame is found by that tag and removed first, so
        /// repeated calls after a size change leave exactly one frame at the new size.
        /// </summary>
        public void DrawOuterBorderLine()
        {
            LogAutoCaller();
            // The matches are copied with ToList before any removal, because removing from
            // Children while enumerating it would throw.
            var lines = FlowSheet.Children.OfType<Line>()
                 .Where(l => l.Tag?.ToString() == "OuterBorder").ToList();
            foreach (var line in lines)
            {
                FlowSheet.Children.Remove(line);
            }

            double width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);
            double height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);

            // Use a standard gray color because gridBrush might be white
            var brush = Brushes.DarkGray;

            var thickness = 2;

            // Each line runs from 0 to the full width or height. Because a WPF stroke is centered
            // on its geometry, half of the 2-unit thickness lies outside the canvas edge.
            var top = new Line { X1 = 0, Y1 = 0, X2 = width, Y2 = 0, Stroke = brush, StrokeThickness = thickness, Tag = "OuterBorder" };
            var bottom = new Line { X1 = 0, Y1 = height, X2 = width, Y2 = height, Stroke = brush, StrokeThickness = thickness, Tag = "OuterBorder" };
            var left = new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = height, Stroke = brush, StrokeThickness = thickness, Tag = "OuterBorder" };
            var right = new Line { X1 = width, Y1 = 0, X2 = width, Y2 = height, Stroke = brush, StrokeThickness = thickness, Tag = "OuterBorder" };


            // A ZIndex of -1 keeps the frame behind shapes that keep the default ZIndex of 0.
            Panel.SetZIndex(top, -1);
            Panel.SetZIndex(bottom, -1);
            Panel.SetZIndex(left, -1);
            Panel.SetZIndex(right, -1);

            FlowSheet.Children.Add(top);
            FlowSheet.Children.Add(bottom);
            FlowSheet.Children.Add(left);
            FlowSheet.Children.Add(right);

        }

        /// <summary>
        /// Draws lines every gridSize units from 0 to the sheet size inclusive. For example, a
        /// width of 1600 with gridSize 20 gives 81 vertical lines at 0, 20 and so on up to 1600.
        /// gridSize must be positive or the loops never end.
        /// </summary>
        private void DrawGridLines()
        {
            // Truncating to int means a stored width of 1600.7 gives lines only up to 1600.
            int width = (int)(double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]));
            int height = (int)(double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]));

            // Remove old lines if needed
            foreach (var line in gridLines)
            {
                // Only lines kept in gridLines are removed, so the border and shapes on the same
                // canvas are left in place.
                FlowSheet.Children.Remove(line);
            }
            // The list is cleared after removal so it lists exactly what is on the canvas once the
            // new lines are added.
            gridLines.Clear();

            // Convert hex string to Brush 
            var brushConverter = new BrushConverter();
            var gridBrush = (Brush)brushConverter.ConvertFromString(AppSettings.GlobalProjectData.UserSetItem.Data[103]); // e.g., "#1E90FF"

            // Vertical lines
            for (int x = 0; x <= width; x += gridSize)
            {
                // IsHitTestVisible is false, so clicks on a grid line pass through to the canvas
                // and shapes below it.
                Line line = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(line, -1);
                FlowSheet.Children.Add(line);
                gridLines.Add(line);
            }

            // Horizontal lines
            for (int y = 0; y <= height; y += gridSize)
            {
                Line line = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(line, -1);
                FlowSheet.Children.Add(line);
                gridLines.Add(line);
            }
        }

        /// <summary>
        /// Uses a LayoutTransform rather than a RenderTransform so that layout, and therefore the
        /// scroll viewer extent, sees the scaled size. The canvas sizes are reapplied from settings
        /// each time, so a changed sheet size takes effect on the next zoom.
        /// </summary>
        private void ApplyZoom(bool fromMouseWheel = false)
        {
            var scaleTransform = new ScaleTransform(currentZoom, currentZoom);
            OverallSheet.LayoutTransform = scaleTransform;
            OverallSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            OverallSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105
            FlowSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            FlowSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105
            AnnotationSheet.Width = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);//104
            AnnotationSheet.Height = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);//105

            // Adjust scroll position to center zoom
            if (MainScrollViewer == null)
            {
                // Returns before previousZoom is updated, so the ratio used on the next call spans
                // every zoom change made while the scroll viewer was missing.
                return;
            }
            // The ratio of new to old zoom. Multiplying an unscaled-space offset by it gives the
            // same point in the new scaled space.
            double zoomFactor = currentZoom / previousZoom;
            previousZoom = currentZoom;

            // Despite the mouseX and mouseY names, the wheel path keeps the viewport center fixed,
            // not the pointer. For example, with offset 100 and a viewport 800 wide the center is
            // at 500; zooming from 1.0 to 1.1 moves it to 550, so the new offset is 550 - 400 =
            // 150.
            if (fromMouseWheel)
            {
                double mouseX = MainScrollViewer.HorizontalOffset + MainScrollViewer.ViewportWidth / 2;
                double mouseY = MainScrollViewer.VerticalOffset + MainScrollViewer.ViewportHeight / 2;

                double offsetX = mouseX * zoomFactor - MainScrollViewer.ViewportWidth / 2;
                double offsetY = mouseY * zoomFactor - MainScrollViewer.ViewportHeight / 2;

                // Clamp offsets to the scrollable extent
                double maxOffsetX = FlowSheet.Width * currentZoom - MainScrollViewer.ViewportWidth;
                // When the scaled sheet is smaller than the viewport, the maximum is negative and
                // the Math.Max below turns the offset into 0.
                double maxOffsetY = FlowSheet.Height * currentZoom - MainScrollViewer.ViewportHeight;

                MainScrollViewer.ScrollToHorizontalOffset(Math.Max(0, Math.Min(offsetX, maxOffsetX)));
                MainScrollViewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(offsetY, maxOffsetY)));
            }
            else
            {
                // Outside the wheel path the scaled sheet is centered in the viewport. Centering
                // falls back to offset 0 when the sheet fits inside the viewport.
                double centeredX = (FlowSheet.Width * currentZoom - MainScrollViewer.ViewportWidth) / 2;
                double centeredY = (FlowSheet.Height * currentZoom - MainScrollViewer.ViewportHeight) / 2;

                MainScrollViewer.ScrollToHorizontalOffset(Math.Max(0, centeredX));
                MainScrollViewer.ScrollToVerticalOffset(Math.Max(0, centeredY));
            }
        }

        /// <summary>
        /// Ctrl+wheel zooms and Shift+wheel scrolls horizontally. Both checks are independent, so
        /// with Ctrl and Shift held together one notch zooms and also scrolls. Setting Handled
        /// keeps the scroll viewer from also scrolling vertically.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                e.Handled = true;
                if (e.Delta > 0)
                {
                    if (currentZoom < MaxZoom)
                    {
                        // The step grows with the zoom level, so zooming speeds up as the view
                        // gets larger. At 1.0 one notch in adds 0.10, giving 1.10, while one notch
                        // out removes 0.05, giving 0.95, so in and out notches do not cancel each
                        // other.
                        double zoomStep = 0.02 + (currentZoom * 0.08);
                        // Zoom is capped at MaxZoom and floored at MinZoom.
                        currentZoom = Math.Min(MaxZoom, currentZoom + zoomStep);
                    }
                }
                else if (e.Delta < 0)
                {
                    if (currentZoom > MinZoom)
                    {
                        double zoomStep = 0.02 + (currentZoom * 0.03);
                        currentZoom = Math.Max(MinZoom, currentZoom - zoomStep);
                    }
                }
                // This runs even when the zoom is already at a limit and unchanged; zoomFactor is
                // then 1 and only the offset is clamped again.
                ApplyZoom(fromMouseWheel: true);

            }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                e.Handled = true;
                double scrollLines = SystemParameters.WheelScrollLines;
                double scrollAmount = 16;
                // e.Delta is 120 per notch, so with WheelScrollLines at 3 one notch moves 3 * 16 =
                // 48 units. A positive delta, wheel turned away from the user, scrolls to the
                // left.
                double delta = (e.Delta / 120.0) * scrollLines * scrollAmount;
                MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset - delta);
            }

        }

        /// <summary>
        /// Ends a temporary middle-button pan or a left-button drag in pan mode.
        /// </summary>
        private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // While a middle pan is active, releasing any other button is ignored, so a stray left
            // release cannot end the pan.
            if (_tempPanByMiddle)
            {
                if (e.ChangedButton != MouseButton.Middle) return;

                // exit mid-drag pan
                _tempPanByMiddle = false;
                if (FlowSheet.IsMouseCaptured) FlowSheet.ReleaseMouseCapture();

                // restore prior behavior and cursor
                isPanning = _wasPanningBeforeMiddle;
                // Restores the pan mode that was active before the middle press, including its
                // open-hand cursor, or clears the override when pan mode was off.
                Mouse.OverrideCursor = isPanning ? Cursors.Hand : null;
                return;
            }
            // In pan mode the left button drags the view. Releasing it frees FlowSheet and shows
            // the open hand again while pan mode stays on.
            if (isPanning && e.ChangedButton == MouseButton.Left)
            {
                if (FlowSheet.IsMouseCaptured)
                    FlowSheet.ReleaseMouseCapture();

                // ✅ Restore to open hand after releasing left button
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// During a group move, the right or side buttons abort it through
        /// CancelGroupMoveAndRestore and the event stops there. A middle press otherwise switches
        /// panning on until the middle button comes up.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (isGroupMoving)
            {
                if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.XButton1 || e.ChangedButton == MouseButton.XButton2)
                {
                    CancelGroupMoveAndRestore();
                    e.Handled = true;
                    return;
                }
            }
            // Start mid-drag pan on middle-down
            if (e.ChangedButton != MouseButton.Middle) return;

            // Remember previous state so we can revert on middle-up
            _tempPanByMiddle = true;
            // Saved so that Window_PreviewMouseUp can return to the same mode, whether pan mode
            // was on or off before.
            _wasPanningBeforeMiddle = isPanning;

            isPanning = true;
            scrollViewer = MainScrollViewer;
            // The start point is taken relative to the scroll viewer rather than the sheet, so it
            // is unaffected by the zoom transform on the canvases.
            panStart = e.GetPosition(scrollViewer);

            // FlowSheet captures the mouse so the middle-up still arrives when the pointer leaves
            // the sheet mid-pan.
            FlowSheet.CaptureMouse();
            Mouse.OverrideCursor = Cursors.Hand;

            // Marking the event handled keeps the middle press from reaching shapes or controls
            // underneath.
            e.Handled = true;
        }

        private void OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Let WPF use default "no-drop" cursors when rejecting the drop
            e.UseDefaultCursors = true;
            // Handled stops any other feedback handler from replacing the default cursors chosen
            // here.
            e.Handled = true;
        }

        private void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Check if the drag operation was cancelled or completed
            if (e.Action == DragAction.Cancel || e.Action == DragAction.Drop)
            {
                // Hide the preview box when the drag operation ends
                UpdatePreviewBox(null);
                // UpdatePreviewBox(null) clears the box, and the preview image is collapsed so it
                // takes no layout space.
                PreviewImage.Visibility = Visibility.Collapsed;
            }
        }

        private void FlowSheet_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Hide the preview box when the drag operation ends
            if (e.Action == DragAction.Cancel || e.Action == DragAction.Drop)
            {
                // Does the same cleanup as OnQueryContinueDrag when the drag is raised on
                // FlowSheet, so the preview goes away whichever element reports the end.
                UpdatePreviewBox(null);
                PreviewImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Static handler shared by every shape grid; it reaches the window through
        /// Application.Current.MainWindow, and the cast throws if that window is not a MainWindow.
        /// The checks run in order: a paste preview swallows the click, then connecting mode, then
        /// Ellipse clicks, then group, anchor and single-shape handling.
        /// </summary>
        public static void Shape_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var main = (MainWindow)Application.Current.MainWindow;
            main.LogAutoCaller();
            main.HideHoverTable();
            if (main.isPastePreviewing)
            {
                e.Handled = true;
                return;
            }
            // Check if the event originates from an Ellipse
            if (main.isConnecting)
            {
                // In connecting mode, Ellipse clicks return unhandled so they keep routing to the
                // Ellipse handlers, while any other click on the shape is swallowed.
                if (e.OriginalSource is Ellipse)
                {
                    // Ignore the Ellipse click
                    return;
                }
                // Mark the event as handled to prevent it from being processed further
                e.Handled = true;
                return;
            }
            if (e.OriginalSource is Ellipse)
            {
                // Outside connecting mode an Ellipse click also returns before the selection
                // changes.
                return;
            }
            if (sender is Grid grid)
            {
                var thisitem = grid.Tag as DrawingItem;
                bool isAnchor = thisitem != null && IsAnchorItem(thisitem);

                // If this shape is part of a grouped selection, begin a group move on click (no drag required)
                if (main.groupedGrids.Contains(grid) && main.groupedGrids.Count + main.groupedAnnotations.Count > 1)
                {
                    // A click on a member of a selection of two or more items, counting grids and
                    // annotations, moves the whole group at once. A selection holding only this
                    // grid falls through to single selection.
                    main.StartGroupMove(e.GetPosition(main.FlowSheet), captureMouse: true);
                    e.Handled = true;
                    return;
                }
                // If there IS a current selection and this shape is NOT part of it, clear it
                bool hasExistingSelection = !main.isPastePreviewing && (main.groupedGrids.Count > 0 || main.groupedAnnotations.Count > 0);
                bool isInSelection = hasExistingSelection && main.groupedGrids.Contains(grid);
                // A left click outside the current selection clears it. A right click keeps the
                // group but still makes this grid the selected element.
                if (hasExistingSelection && !isInSelection && e.ChangedButton == MouseButton.Left)
                {
                    main.CancelGroupSelection();
                }
                // Single selection behavior
                main.selectedElement = grid;
                main.HandleShapeSelected(grid);
                main.UpdatePreviewBox(main.selectedElement);
                main.selectedConnector = null;
                main.selectedLabel = null;
                main.selectedDataGrid = null;
                main.EndAnnotationMode();

                // Anchor: enter group-move mode with only this anchor
                if (isAnchor && e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                {
                    // All group collections are emptied and only this anchor is added, so anchors
                    // always move through the group-move path and never through drag-and-drop. A
                    // double click skips this block.
                    main.groupedGrids.Clear();
                    main.groupedConnectors.Clear();
                    main.groupedAnnotations.Clear();
                    main.groupAnnoOriginalPositions.Clear();

                    // Select only this anchor grid and move it
                    main.groupedGrids.Add(grid);
                    main.StartGroupMove(e.GetPosition(main.FlowSheet), captureMouse: true);
                    e.Handled = true;
                    return;
                }
                // Existing single-shape flow below
                var tag = grid.Tag as DrawingItem;
                if (tag != null)
                {
                    // Data[101] holds "x,y". lastPreviewPosition is updated only when both parts
                    // parse, and otherwise keeps its previous value.
                    var parts = tag.Data[101]?.Split(',');
                    if (parts?.Length == 2 &&
                        double.TryParse(parts[0], out double oldX) &&
                        double.TryParse(parts[1], out double oldY))
                    {
                        main.lastPreviewPosition = new Point(oldX, oldY);
                    }
                }

                var viewbox = grid.Children.OfType<Viewbox>().FirstOrDefault();
                // Anchors take their type from Data[1]; other shapes take it from their Viewbox
                // tag. In both cases iconPath ends up equal to shapeType.
                main.shapeType = isAnchor ? thisitem.Data[1] : viewbox?.Tag?.ToString();
                main.iconPath = isAnchor ? main.shapeType : viewbox?.Tag?.ToString();

                // A double click returns here before capture is taken, leaving the double-click to
                // other handlers.
                if (e.ClickCount == 2) return;
                if (!isAnchor && (string.IsNullOrEmpty(main.shapeType) || string.IsNullOrEmpty(main.iconPath))) return;

                // startPoint is relative to the window, for the drag-distance test.
                // startCanvasPoint and dragOffset are relative to FlowSheet, and dragOffset is
                // where the pointer sits inside the grid.
                main.startPoint = e.GetPosition(null);
                main.startCanvasPoint = e.GetPosition(main.FlowSheet);
                main.dragOffset = new Point(main.startCanvasPoint.X - Canvas.GetLeft(grid), main.startCanvasPoint.Y - Canvas.GetTop(grid));

                // The three fields are reset and then assigned new lambdas. Each lambda reads
                // these fields when it unhooks, so it removes the instances assigned in this call.
                main.mouseMoveHandler = null;
                main.mouseUpHandler = null;
                main.lostCaptureHandler = null;

                // The drag starts only after the pointer moves at least the system horizontal drag
                // distance, measured as a straight-line length in any direction.
                main.mouseMoveHandler = (s, ev) =>
                {
                    Point current = ev.GetPosition(null);
                    if ((main.startPoint - current).Length < SystemParameters.MinimumHorizontalDragDistance)
                        return;

                    // Capture is released and the handlers are removed before DoDragDrop, because
                    // the drag runs its own loop.
                    grid.ReleaseMouseCapture();
                    grid.PreviewMouseMove -= main.mouseMoveHandler;
                    grid.PreviewMouseLeftButtonUp -= main.mouseUpHandler;

                    var data = new DataObject();
                    // "FromExisting" marks the drag as starting from an existing shape on the
                    // sheet; "OriginalElement" is the grid that FlowSheet_Drop moves.
                    data.SetData("Shape", main.shapeType);
                    data.SetData("Icon", main.iconPath);
                    data.SetData("FromExisting", true);
                    data.SetData("OriginalElement", grid);

                    // DoDragDrop blocks until the drop or cancel, so the preview image is hidden
                    // only after the drag has finished.
                    DragDrop.DoDragDrop(main.OverallSheet, data, DragDropEffects.Move);
                    main.PreviewImage.Visibility = Visibility.Hidden;
                };

                // A release before the drag distance is reached is a plain click. It frees the
                // grid and unhooks the handlers without starting a drag.
                main.mouseUpHandler = (s, ev) =>
                {
                    grid.ReleaseMouseCapture();
                    grid.PreviewMouseMove -= main.mouseMoveHandler;
                    grid.PreviewMouseLeftButtonUp -= main.mouseUpHandler;
                };

                // If capture is lost some other way, the move and up handlers are still unhooked
                // so no later drag starts by itself.
                main.lostCaptureHandler = (s, ev) =>
                {
                    grid.PreviewMouseMove -= main.mouseMoveHandler;
                    grid.PreviewMouseLeftButtonUp -= main.mouseUpHandler;
                };

                // Capturing the grid keeps move and up events coming even when the pointer leaves
                // it. Handled stops the press from routing further up.
                grid.CaptureMouse();
                grid.PreviewMouseMove += main.mouseMoveHandler;
                grid.PreviewMouseLeftButtonUp += main.mouseUpHandler;
                grid.LostMouseCapture += main.lostCaptureHandler;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Puts the window into group-move mode from startPos. It records each grouped grid's
        /// position from Data[101] and each annotation's canvas position. It also saves copies of
        /// the shapes and of the connectors they name into backupShapes and backupAllConnectors, so
        /// a cancel can restore them.
        /// </summary>
        private void StartGroupMove(Point startPos, bool captureMouse = true)
        {
            isGroupMoving = true;
            isDropAllowed = true;
            Mouse.OverrideCursor = null;
            groupMoveStart = startPos;
            groupOriginalPositions.Clear();
            // The backups are cleared first, so they always describe only the move starting now.
            backupShapes.Clear();
            backupAllConnectors.Clear();
            groupAnnoOriginalPositions.Clear();
            foreach (var grid in groupedGrids)
            {
                var tag = grid.Tag as DrawingItem;
                if (tag != null)
                {
                    // Unlike Shape_MouseDown, this uses no null check, so a null Data[101] throws
                    // here.
                    var parts = tag.Data[101].Split(',');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], out double oldX) &&
                        double.TryParse(parts[1], out double oldY))
                    {
                        groupOriginalPositions[grid] = new Point(oldX, oldY);
                    }
                    // Free this shape's cells in the obstacle map while it is being moved
                    UnmarkShapeAsObstacle(grid);

                    // Backup this shape (deep copy data)
                    var shapeCopy = new DrawingItem
                    {
                        Id = tag.Id,
                        SheetId = tag.SheetId,
                        OpcPairId = tag.OpcPairId,
                        ConnectedOpcId = tag.ConnectedOpcId,
                        MasterConnectorId = tag.MasterConnectorId,
                        PsedConnectorId = tag.PsedConnectorId,
                        ContinuationSide = tag.ContinuationSide,
                        OpcRole = tag.OpcRole,
                        Data = new List<string>(tag.Data),
                        StartConnector = tag.StartConnector,
                        EndConnector = tag.EndConnector,
                    };
                    // Data is copied into a new list, so later edits to the live item's list do
                    // not change the backup. The other members are assigned as they are.
                    backupShapes.Add(shapeCopy);

                    // The connection-name entries are read from index 3 onward: 2 of them for
                    // items that IsOpc accepts, otherwise 20. For example, a non-OPC shape yields
                    // indexes 3 to 22.
                    int shapeDataCount = OffPageConnectionCore.IsOpc(tag) ? 4 : 22;
                    // Keeps entries that start with "o" or "i" in any case and are longer than one
                    // character, then drops that first letter. So "oC12" and "iC12" both become
                    // "C12", and Distinct keeps one of them.
                    var connectNameList = tag.Data
                        .Skip(3)  // Skip fixed indexes
                        .Take(shapeDataCount - 2)
                        .Where(s => !string.IsNullOrWhiteSpace(s) &&
                                    s.Length > 1 &&
                                    (s.StartsWith("o", StringComparison.OrdinalIgnoreCase) || s.StartsWith("i", StringComparison.OrdinalIgnoreCase)))
                        .Select(s => s.Substring(1))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (var connName in connectNameList)
                    {
                        // The lookup compares Data[2] with exact case and accepts only items whose
                        // Data[0] starts with "CON". A name with no match is skipped.
                        var conn = AllItems.FirstOrDefault(i => i.Data[2] == connName && i.Data[0].StartsWith("CON"));
                        if (conn != null)
                        {
                            // A connector shared by two moved shapes is backed up only once,
                            // matched by its Data[2] name.
                            bool alreadyAdded = backupAllConnectors.Any(b => b.Data[2] == conn.Data[2]);
                            if (!alreadyAdded)
                            {
                                var connCopy = new DrawingItem
                                {
                                    Id = conn.Id,
                                    SheetId = conn.SheetId,
                                    OpcPairId = conn.OpcPairId,
                                    ConnectedOpcId = conn.ConnectedOpcId,
                                    MasterConnectorId = conn.MasterConnectorId,
                                    PsedConnectorId = conn.PsedConnectorId,
                                    ContinuationSide = conn.ContinuationSide,
                                    OpcRole = conn.OpcRole,
                                    Data = new List<string>(conn.Data),
                                    StartConnector = conn.StartConnector,
                                    EndConnector = conn.EndConnector,
                                };
                                backupAllConnectors.Add(connCopy);
                            }
                        }
                    }
                }
            }

            //record the initial positions of annotations
            foreach (var anno in groupedAnnotations)
            {
                double left = Canvas.GetLeft(anno);
                double top = Canvas.GetTop(anno);
                // Annotations are recorded by their canvas Left and Top, not by a stored data
                // field as shapes are.
                groupAnnoOriginalPositions[anno] = new Point(left, top);
            }
            // Shape_MouseDown and the anchor path pass true, so FlowSheet receives every move and
            // release for the rest of the group move.
            if (captureMouse)
                FlowSheet.CaptureMouse();
        }
        #endregion
    }
}
