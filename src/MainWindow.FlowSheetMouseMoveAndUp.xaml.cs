/*
 * Handles live mouse feedback and the drop or selection that follows on the flow sheet canvas.
 * MouseMove either repositions a dragged group or a paste preview and returns early, or runs
 * several independent updates in the same event: panning, hiding connector dots, the palette shape
 * preview, the rubber-band rectangle and the temporary connector-drawing dot. MouseUp finishes
 * those states: it commits or cancels a paste, drops, reconnects or rolls back a group move, then
 * turns a rubber-band rectangle into exactly one kind of selection (labels, annotations, tables,
 * or shapes with connectors) and opens the context menu on a right click. The two handlers share
 * state: isDropAllowed is computed during moves and read on release, and groupMoveStart with the
 * original-position dictionaries must be filled before a move or paste starts.
 */
using Fluent;
using Markdig;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Group move and paste preview each return before the later branches, so panning, hover,
        /// palette and rubber-band updates run only when neither is active. The later branches are
        /// not exclusive and can all run in one event.
        /// </summary>
        private void FlowSheet_MouseMove(object sender, MouseEventArgs e)
        {
            // Serves as both the annotation snap step and the margin that keeps the palette
            // preview away from the sheet edges.
            double offset = 20;

            // ── Group move / paste preview ────────────────────────────────────────
            // Uses a POSITION-BASED approach (not incremental deltas).
            // groupMoveStart is the cursor position at drag/paste start;
            // groupOriginalPositions stores the shape's starting top-left.
            if (isGroupMoving)
            {
                Point cur = e.GetPosition(FlowSheet);
                // Each frame recomputes from the start positions rather than adding small deltas,
                // so rounding from snapping cannot build up. Example: a start at (100,100) and a
                // cursor at (130,90) give a delta of (30,-10), so a shape that started at (200,40)
                // targets (230,30).
                Vector cursorDelta = cur - groupMoveStart; // total cursor movement since start

                // One colliding shape blocks the drop for the whole group.
                bool isAnyConnectionCollision = false;

                for (int gi = 0; gi < groupedGrids.Count; gi++)
                {
                    var g = groupedGrids[gi];
                    // Grids with no recorded start position are left where they are.
                    if (!groupOriginalPositions.TryGetValue(g, out Point origPos)) continue;
                    if (!(g.Tag is DrawingItem draggedItem)) continue;
                    string shapeName = draggedItem.Data[1];

                    // Target position = original position + total cursor delta.
                    double targetLeft = origPos.X + cursorDelta.X;
                    double targetTop = origPos.Y + cursorDelta.Y;
                    Point loc = new Point(targetLeft, targetTop);

                    // The proposed top-left replaces loc, so the collision flag and the final
                    // position come from the same adjusted point rather than the raw cursor
                    // offset.
                    var result = GeneratePreviewInfo(shapeName, loc, g, groupedGrids);
                    loc = result.topLeft;
                    bool isColliding = result.collision;

                    // Single anchor drag hovering over a connector → snap anchor onto it.
                    if (groupedGrids.Count == 1 && IsAnchorItem(draggedItem)
                        && UpdateAnchorDragTargetEllipse(cur, g) && _anchorDragTargetEllipse != null)
                    {
                        // The anchor is centred on the target ellipse. For example, a centre of
                        // (200,140) with a 20×20 anchor puts its corner at (190,130).
                        Point ellipseTopLeft = GetEllipseCenterOnFlowSheet(_anchorDragTargetEllipse);
                        // A Width of NaN (auto-sized) or zero or less falls back to the laid-out
                        // ActualWidth, so centring still works for auto-sized grids.
                        double snapW = double.IsNaN(g.Width) || g.Width <= 0 ? g.ActualWidth : g.Width;
                        double snapH = double.IsNaN(g.Height) || g.Height <= 0 ? g.ActualHeight : g.Height;
                        Canvas.SetLeft(g, ellipseTopLeft.X - snapW / 2d);
                        Canvas.SetTop(g, ellipseTopLeft.Y - snapH / 2d);
                        g.Opacity = 0.5;
                        // A snapped anchor never counts as colliding, so a preview collision at
                        // the raw position cannot block this drop.
                        isColliding = false; // Valid to drop here
                    }
                    else
                    {
                        // Normal drag: preview at raw cursor-tracked position.
                        string[] offsetData = draggedItem.Data[114]
                                                          .Split(',');
                        // Data[114] must be exactly two comma-separated numbers. If parsing fails,
                        // the grid is not moved this frame but is still dimmed.
                        if (offsetData != null && offsetData.Length == 2
                            && offsetData[0] is { } xs && offsetData[1] is { } ys
                            && double.TryParse(xs, out double preX)
                            && double.TryParse(ys, out double preY))
                        {
                            Canvas.SetLeft(g, loc.X + preX);
                            Canvas.SetTop(g, loc.Y + preY);
                        }
                        // Half opacity marks the grid as a preview until MouseUp restores or rolls
                        // it back.
                        g.Opacity = 0.5;
                    }
                    // The flag only turns on, so any single collision makes the whole group
                    // invalid.
                    if (isColliding) isAnyConnectionCollision = true;
                }

                // ── Annotation group: update positions ────────────────────────────
                foreach (var ann in groupedAnnotations)
                {
                    // Only annotations captured at drag start move with the group.
                    if (!groupAnnoOriginalPositions.TryGetValue(ann, out Point annOrigPos)) continue;

                    // Auto or zero sizes fall back to the rendered size. The clamp below needs a
                    // real extent to keep the box inside the area.
                    double annW = double.IsNaN(ann.Width) || ann.Width == 0 ? ann.RenderSize.Width : ann.Width;
                    double annH = double.IsNaN(ann.Height) || ann.Height == 0 ? ann.RenderSize.Height : ann.Height;
                    double targetLeft = annOrigPos.X + cursorDelta.X;
                    double targetTop = annOrigPos.Y + cursorDelta.Y;

                    // Snap the annotation so that its main cursor line lands on the grid
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)|| SnapEnabled)
                    {
                        var mainLine = GetMainAnnoLine(ann);
                        if (mainLine != null)
                        {
                            // Absolute position of the snapped vertex
                            double lineAbsX = targetLeft + mainLine.X1;
                            double lineAbsY = targetTop + mainLine.Y1;
                            // Snapping applies to the line's first vertex, not the box corner. For
                            // example, with targetLeft 103 and X1 7, the vertex sits at 110; if
                            // Snap returns 120, targetLeft becomes 113.
                            double snappedLineX = Snap(lineAbsX, offset);
                            double snappedLineY = Snap(lineAbsY, offset);
                            // Write targetLeft/Top so the snapped vertex (not the box corner) sits on the grid
                            targetLeft = snappedLineX - mainLine.X1;
                            targetTop = snappedLineY - mainLine.Y1;
                        }
                        else
                        {
                            // No cursor line: snap the annotation body to grid
                            targetLeft = Snap(targetLeft, offset);
                            // Holding either Shift key forces snapping even when SnapEnabled is
                            // off.
                            targetTop = Snap(targetTop, offset);
                        }
                    }

                    // Clamp within drawing area
                    double maxX = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]) - annW;
                    double maxY = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]) - annH;
                    // Example: with Data[104] at 2000 and a 150-wide annotation, maxX is 1850, so
                    // a target of 1900 becomes 1850 and -10 becomes 0. If the annotation is wider
                    // than the area, maxX is negative and the outer Max pins it to 0.
                    targetLeft = Math.Max(0, Math.Min(targetLeft, maxX));
                    targetTop = Math.Max(0, Math.Min(targetTop, maxY));

                    Canvas.SetLeft(ann, targetLeft);
                    Canvas.SetTop(ann, targetTop);
                }

                // Highlights are redrawn each frame so they follow the moved annotations.
                if (groupedAnnotations.Count > 0)
                    HighlightGroupedAnnotations();

                // MouseUp reads this flag to choose between committing and restoring the backup.
                // The No cursor shows the blocked state while dragging.
                isDropAllowed = !isAnyConnectionCollision;
                Mouse.OverrideCursor = isDropAllowed ? null : Cursors.No;
                // Skips panning, hover, palette and rubber-band handling while a group is being
                // dragged.
                return;
            }

            // ── Paste preview (same positional approach as group move) ────────────
            if (isPastePreviewing)
            {
                Point cur = e.GetPosition(FlowSheet);
                // Paste preview uses the same anchor point and position dictionaries as group
                // move, so both must be seeded before previewing starts.
                Vector cursorDelta = cur - groupMoveStart;

                bool isAnyConnectionCollision = false;

                for (int pi = 0; pi < previewPasteGrids.Count; pi++)
                {
                    var g = previewPasteGrids[pi];
                    if (!groupOriginalPositions.TryGetValue(g, out Point origPos)) continue;
                    if (!(g.Tag is DrawingItem item)) continue;

                    double targetLeft = origPos.X + cursorDelta.X;
                    double targetTop = origPos.Y + cursorDelta.Y;
                    string shapeName = item.Data[1];

                    Point loc = new Point(targetLeft, targetTop);
                    var result = GeneratePreviewInfo(shapeName, loc, g, previewPasteGrids);
                    loc = result.topLeft;
                    bool isColliding = result.collision;
                    // Unlike group move, paste has no anchor snapping, and every pasted shape
                    // follows the same offset rule.
                    string[] offsetData = item.Data[114].Split(',');
                    if (offsetData != null && offsetData.Length == 2
                        && offsetData[0] is { } xs && offsetData[1] is { } ys
                        && double.TryParse(xs, out double preX) && double.TryParse(ys, out double preY))
                    {
                        Canvas.SetLeft(g, loc.X + preX);
                        Canvas.SetTop(g, loc.Y + preY);
                    }
                    g.Opacity = 0.5;
                    if (isColliding) isAnyConnectionCollision = true;
                }

                // ── Paste annotation preview ───────────────────────────────────────
                foreach (var ann in previewPasteAnnoGrids)
                {
                    if (!groupAnnoOriginalPositions.TryGetValue(ann, out Point annOrigPos)) continue;
                    double annW = double.IsNaN(ann.Width) || ann.Width == 0 ? ann.RenderSize.Width : ann.Width;
                    double annH = double.IsNaN(ann.Height) || ann.Height == 0 ? ann.RenderSize.Height : ann.Height;
                    double tl = annOrigPos.X + cursorDelta.X;
                    double tt = annOrigPos.Y + cursorDelta.Y;
                    // Pasted annotations are clamped to the drawing area but never grid-snapped.
                    double mX = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]) - annW;
                    double mY = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]) - annH;
                    tl = Math.Max(0, Math.Min(tl, mX));
                    tt = Math.Max(0, Math.Min(tt, mY));
                    Canvas.SetLeft(ann, tl);
                    Canvas.SetTop(ann, tt);
                }

                // Only shape collisions decide the paste drop; annotations never block it.
                isDropAllowed = !isAnyConnectionCollision;
                Mouse.OverrideCursor = isDropAllowed ? null : Cursors.No;

                return;
            }

            // ── Panning ───────────────────────────────────────────────────────────
            if (isPanning && FlowSheet.IsMouseCaptured)
            {
                if (scrollViewer == null) return;
                Point curV = e.GetPosition(scrollViewer);
                // The sign is reversed so content follows the cursor. Dragging 30 pixels right
                // gives dH = -30, which scrolls left by 30.
                double dH = panStart.X - curV.X;
                double dV = panStart.Y - curV.Y;
                // Sub-pixel jitter under half a pixel on both axes is ignored, and panStart stays
                // put so small moves can add up.
                if (Math.Abs(dH) < 0.5 && Math.Abs(dV) < 0.5) return;
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + dH);
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + dV);
                // Resetting the start makes each event scroll by the movement since the previous
                // one.
                panStart = curV;
            }

            // ── Connector hover visibility ────────────────────────────────────────
            if (activeGridWithVisibleConnector != null)
            {
                Point mp = e.GetPosition(FlowSheet);
                // A grid removed from the sheet is dropped before measuring, because
                // TransformToAncestor throws when the element is no longer a descendant of
                // FlowSheet.
                if (!FlowSheet.Children.Contains(activeGridWithVisibleConnector))
                {
                    activeGridWithVisibleConnector = null; return;
                }
                Rect gRect = activeGridWithVisibleConnector
                    .TransformToAncestor(FlowSheet)
                    .TransformBounds(new Rect(0, 0,
                        activeGridWithVisibleConnector.ActualWidth,
                        activeGridWithVisibleConnector.ActualHeight));
                // Once the cursor leaves the grid's bounds, its connector dots are hidden and it
                // stops being tracked.
                if (!gRect.Contains(mp))
                {
                    foreach (var c in activeGridWithVisibleConnector.Children.OfType<Ellipse>())
                        c.Visibility = Visibility.Collapsed;
                    var img = activeGridWithVisibleConnector.Children.OfType<Image>().FirstOrDefault();
                    // Lets the image take clicks again now that the dots are hidden.
                    if (img != null) img.IsHitTestVisible = true;
                    activeGridWithVisibleConnector = null;
                }
            }

            // ── Palette click preview ─────────────────────────────────────────────
            if (isPaletteClickMode && clickedShapeType != null)
            {
                PreviewImage.RenderTransform = null;
                // Disables canvas text boxes while placing a shape, presumably so they do not take
                // the click that places it.
                foreach (var comp in FlowSheet.Children.OfType<TextBox>())
                    comp.IsEnabled = false;
                // If the shape type cannot be resolved, the preview and cursor are left unchanged.
                if (!TryResolveShapeDefinition(clickedShapeType, clickedUserShapeId,
                        out ShapeDefinition? sd, out ProjectUserShape? puShape))
                    return;

                Point cp = e.GetPosition(FlowSheet);
                // Rounds to the nearest multiple of gridSize. Math.Round uses banker's rounding by
                // default, so an exact midpoint goes to the even multiple.
                double gx = Math.Round(cp.X / gridSize) * gridSize;
                double gy = Math.Round(cp.Y / gridSize) * gridSize;
                Point shapeOrigin = new Point(gx, gy);
                // The collision check uses the raw cursor point, not the grid-rounded origin, and
                // passes no existing grid or group.
                var previewResult = GeneratePreviewInfo(clickedShapeType, cp, null, null, clickedUserShapeId);
                bool isColliding = previewResult.collision;

                if (TryLoadShapePreviewViewbox(sd!, puShape, out Viewbox? vb, out string? _)
                    && vb != null)
                {
                    vb.Width = sd!.Width; vb.Height = sd.Height;
                    if (vb.Child is FrameworkElement child)
                    {
                        child.Width = sd.Width;
                        child.Height = sd.Height;
                        // Forces layout at the definition's size so the preview has correct
                        // dimensions before it is shown.
                        child.Measure(new Size(sd.Width, sd.Height));
                        child.Arrange(new Rect(0, 0, sd.Width, sd.Height));
                    }
                    PreviewImage.Width = sd.Width; PreviewImage.Height = sd.Height;
                    PreviewImage.Child = vb;
                    PreviewImage.Visibility = Visibility.Visible;
                    // Raises the preview above shapes on the sheet.
                    Panel.SetZIndex(PreviewImage, 5000);
                    // Keeps the preview one offset inside the right edge. For example, area 2000,
                    // width 100 and offset 20 give a limit of 1880, so an origin of 1900 (plus
                    // offset, 1920) is shown at 1880.
                    Canvas.SetLeft(PreviewImage, Math.Max(0, Math.Min(
                        shapeOrigin.X + offset,
                        double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]) - PreviewImage.Width - offset)));
                    Canvas.SetTop(PreviewImage, Math.Max(0, Math.Min(
                        shapeOrigin.Y + offset,
                        double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]) - PreviewImage.Height - offset)));
                }
                // The preview still shows on a collision. Only the cursor signals that placing
                // there is blocked.
                Mouse.OverrideCursor = isColliding ? Cursors.No : Cursors.Cross;
            }

            // ── Drag select ───────────────────────────────────────────────────────
            if (groupStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                // Starting a rubber-band drag clears single selections and annotation mode on
                // every move.
                selectedElement = null;
                selectedConnector = null;
                EndAnnotationMode();
                Point end = e.GetPosition(FlowSheet);
                // Both corners are clamped to the sheet, so the box never extends past it.
                double cEX = Math.Max(0, Math.Min(end.X, FlowSheet.ActualWidth));
                double cEY = Math.Max(0, Math.Min(end.Y, FlowSheet.ActualHeight));
                double cSX = Math.Max(0, Math.Min(groupStartPoint.Value.X, FlowSheet.ActualWidth));
                double cSY = Math.Max(0, Math.Min(groupStartPoint.Value.Y, FlowSheet.ActualHeight));
                // Example: a start of (300,100) and an end of (120,260) give a box at (120,100) of
                // size 180×160, whatever the drag direction.
                Canvas.SetLeft(PreviewBox, Math.Min(cEX, cSX));
                Canvas.SetTop(PreviewBox, Math.Min(cEY, cSY));
                PreviewBox.Width = Math.Abs(cEX - cSX);
                PreviewBox.Height = Math.Abs(cEY - cSY);
                if (PreviewBox.Visibility != Visibility.Visible)
                    PreviewBox.Visibility = Visibility.Visible;
            }

            // ── Drawing connector ─────────────────────────────────────────────────
            if (selectedConnectorPoint1 != null && selectedConnectorPoint2 == null)
            {
                Point cp = e.GetPosition(FlowSheet);
                // Snaps to a fixed 20-unit step. Example: 37 becomes 1.85, rounds to 2, giving 40;
                // the dot's corner at 35 centres it on 40.
                double gx = Math.Round(cp.X / 20d) * 20d;
                double gy = Math.Round(cp.Y / 20d) * 20d;
                if (tempHoverConnector == null)
                {
                    // The dot is created once and then only moved. It is not hit-testable, so it
                    // never takes the click that picks the second point.
                    tempHoverConnector = new Ellipse
                    {
                        Width = 10,
                        Height = 10,
                        Fill = Brushes.Red,
                        Stroke = Brushes.Black,
                        StrokeThickness = 0,
                        Opacity = 0.7,
                        IsHitTestVisible = false
                    };
                    // Draws the dot above everything else on the sheet, including the palette
                    // preview.
                    Panel.SetZIndex(tempHoverConnector, 9000);
                    FlowSheet.Children.Add(tempHoverConnector);
                }
                Canvas.SetLeft(tempHoverConnector, gx - 5);
                Canvas.SetTop(tempHoverConnector, gy - 5);
            }
            else if (tempHoverConnector != null)
            {
                // The dot is removed as soon as the connector has both points or drawing is
                // abandoned.
                FlowSheet.Children.Remove(tempHoverConnector);
                tempHoverConnector = null;
            }
        }

        /// <summary>
        /// Release order matters: a paste is resolved first, then a group drop. Rubber-band
        /// selection follows, and right-click menu handling comes last.
        /// </summary>
        private void FlowSheet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LogAutoCaller(null, "FlowSheet_MouseUp");
            if (isPastePreviewing)
            {
                // A blocked paste discards the preview grids instead of placing them.
                if (!isDropAllowed)
                {
                    CancelGroupSelection();
                    return;
                }

                // Just restore opacity; positions are already set by MouseMove
                foreach (var g in previewPasteGrids)
                    g.Opacity = 1.0;

                // Positions already set during MouseMove are kept, so no final snap happens here.
                FinalizePaste();
                return;
            }

            // ── Group move drop ───────────────────────────────────────────────────
            if (isGroupMoving)
            {
                // Other buttons are swallowed and the drag stays active, so a stray right click
                // cannot drop the group.
                if (e.ChangedButton != MouseButton.Left)
                {
                    e.Handled = true;
                    return;
                }

                // The move state and mouse capture end before any branch, so even a rollback or a
                // failed commit leaves no drag running.
                isGroupMoving = false;
                FlowSheet.ReleaseMouseCapture();


                // Single anchor reconnection: if single anchor and target ellipse tracked, reconnect
                if (groupedGrids.Count == 1 && groupedGrids[0].Tag is DrawingItem singleAnchorItem
                    && IsAnchorItem(singleAnchorItem) && _anchorDragTargetEllipse != null)
                {
                    // Cleanup and cancelling the selection run whether or not reconnection
                    // succeeds. The backup is restored only after the warning is shown.
                    bool ok = ReconnectAnchorToEllipse(singleAnchorItem, _anchorDragTargetEllipse);

                    ClearAnchorDragTargetEllipses();
                    Mouse.OverrideCursor = null;
                    CancelGroupSelection();

                    if (!ok)
                    {
                        System.Windows.MessageBox.Show("Reconnection failed. Rolling back.", "Reconnection Failed",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        RestoreGroupBackup();
                    }
                    return;
                }

                // A drop flagged as colliding during the last move puts every shape back from the
                // backup.
                if (!isDropAllowed)
                {
                    RestoreGroupBackup();
                    Mouse.OverrideCursor = null;
                    return;
                }
                // A failed commit returns before the preview image is hidden or any rubber-band
                // selection is processed.
                if (!CommitGroupMove(showWarning: true)) return;
            }


            // Hides the palette preview on any release that reaches here.
            PreviewImage.Visibility = Visibility.Collapsed;

            if (groupStartPoint.HasValue)
            {
                Point start = groupStartPoint.Value;
                Point end = e.GetPosition(FlowSheet);
                double x1 = Math.Max(0, Math.Min(start.X, FlowSheet.ActualWidth));
                double y1 = Math.Max(0, Math.Min(start.Y, FlowSheet.ActualHeight));
                double x2 = Math.Max(0, Math.Min(end.X, FlowSheet.ActualWidth));
                double y2 = Math.Max(0, Math.Min(end.Y, FlowSheet.ActualHeight));
                // A right-to-left drag sets the crossing flag, which each selection predicate
                // below receives.
                bool isCrossingSelection = x2 < x1;
                Rect groupRect = new Rect(Math.Min(x1, x2), Math.Min(y1, y2),
                                          Math.Abs(x2 - x1), Math.Abs(y2 - y1));

                UpdatePreviewBox();

                // Labels: separate selection pass
                if (isLabelSelectMode)
                {
                    ClearGroupedLabels();
                    // Only text boxes whose Tag is a non-blank string can be selected as labels.
                    groupedLabels = FlowSheet.Children.OfType<TextBox>()
                        .Where(l =>
                        {
                            if (!(l.Tag is string ln) || string.IsNullOrWhiteSpace(ln)) return false;
                            return IsLabelSelectedByRect(l, groupRect, isCrossingSelection);
                        })
                        .ToList();
                    HighlightGroupedLabels();
                    selectedElement = null; selectedConnector = null;
                    selectedLabel = null; selectedDataGrid = null;
                    groupedGrids.Clear(); groupedConnectors.Clear();
                    groupedAnnotations.Clear();
                    groupStartPoint = null;
                    // Each mode returns after clearing the other groups, so a rectangle produces
                    // only one kind of selection.
                    Mouse.Capture(null);
                    e.Handled = true;
                    return;
                }

                // Annotation: separate selection pass
                if (isAnnotationSelectMode)
                {
                    // Annotations are searched on AnnotationSheet, not FlowSheet.
                    groupedAnnotations = AnnotationSheet.Children.OfType<Grid>()
                        .Where(a => IsAnnotationSelectedByCadSelection(a, groupRect,
                                                                       isCrossingSelection))
                        .ToList();
                    groupedGrids.Clear();
                    groupedConnectors.Clear();
                    ClearGroupedLabels();
                    selectedElement = null; selectedConnector = null;
                    selectedLabel = null; selectedDataGrid = null;
                    HighlightGroupedAnnotations();
                    groupStartPoint = null;
                    Mouse.Capture(null);
                    e.Handled = true;
                    return;
                }

                // Table (data grid / text box) select
                if (isTableSelectMode)
                {
                    ClearGroupedDataGrids();
                    // Only elements recognised as result tables are candidates, then filtered by
                    // the rectangle.
                    groupedDataGrids = FlowSheet.Children
                        .OfType<FrameworkElement>()
                        .Where(o => IsResultTableElement(o))
                        .Where(p => IsDataGridSelectedByRect(p, groupRect, isCrossingSelection))
                        .ToList();
                    HighlightGroupedDataGrids();
                    selectedElement = null; selectedConnector = null;
                    selectedLabel = null; selectedDataGrid = null;
                    groupedGrids.Clear(); groupedConnectors.Clear();
                    groupedAnnotations.Clear(); ClearGroupedLabels();
                    groupStartPoint = null;
                    Mouse.Capture(null);
                    e.Handled = true;
                    return;
                }

                // Normal shapes + connectors
                groupedGrids = FlowSheet.Children.OfType<Grid>()
                    .Where(g => IsGridSelectedByCadSelection(g, groupRect,
                                                              isCrossingSelection))
                    .ToList();
                // In normal mode shapes and annotations are selected together, with connectors
                // added in two passes below.
                groupedAnnotations = AnnotationSheet.Children.OfType<Grid>()
                    .Where(a => IsAnnotationSelectedByCadSelection(a, groupRect,
                                                                   isCrossingSelection))
                    .ToList();
                // Connectors are rebuilt from scratch for each rectangle.
                groupedConnectors.Clear();

                // Case-insensitive Data[2] values of the selected shapes, used to find connectors
                // whose ends point at them.
                var selectedNames = new HashSet<string>(
                    groupedGrids.Where(g => g.Tag is DrawingItem it && !string.IsNullOrWhiteSpace(it.Data[2]))
                                          .Select(g => ((DrawingItem)g.Tag!).Data[2]),
                    StringComparer.OrdinalIgnoreCase);

                // First pass: connectors whose Data[391] and Data[392] both name selected shapes.
                // The Count > 392 check keeps shorter items from throwing on those indexes.
                foreach (var conn in AllItems
                    .Where(IsConnectorItem)
                    .Where(it => it.Data.Count > 392
                         && selectedNames.Contains(it.Data[391])
                         && selectedNames.Contains(it.Data[392])).ToList())
                {
                    // Duplicates are skipped by comparing Data[2] case-insensitively, so a
                    // connector found by both passes appears once.
                    if (!groupedConnectors.Any(c => string.Equals(c.Data[2], conn.Data[2], StringComparison.OrdinalIgnoreCase)))
                        groupedConnectors.Add(conn);
                }
                // This second pass adds connectors on the visible sheet that the rectangle selects, whatever
                // their ends are attached to.
                foreach (var conn in AllItems
                    .Where(IsConnectorItem)
                    .Where(IsItemOnActiveFlowSheet)
                    .Where(conn => IsConnectorSelectedByCadSelection(conn, groupRect,
                                                                     isCrossingSelection)).ToList())
                {
                    if (!groupedConnectors.Any(c => string.Equals(c.Data[2], conn.Data[2], StringComparison.OrdinalIgnoreCase)))
                        groupedConnectors.Add(conn);
                }

                // When crossing-selecting, also include parent connectors of any anchors
                // in the selection. This ensures anchors don't lose their parents.
                if (isCrossingSelection)
                    AddAnchorParentsOfGroupedConnectors();

                // Highlights are refreshed after all three groups are final.
                HighlightGroupedShapes();
                HighlightGroupedAnnotations();
                HighlightGroupedConnectors();
                groupStartPoint = null;
                Mouse.Capture(null);
            }

            // Grid, Path, Viewbox and Label all derive from FrameworkElement, so the menu opens
            // only when the sheet itself or a source that is not a FrameworkElement receives the
            // click.
            if (e.OriginalSource == FlowSheet
                || (!(e.OriginalSource is Grid)
                    && !(e.OriginalSource is Path)
                    && !(e.OriginalSource is Viewbox)
                    && !(e.OriginalSource is FrameworkElement)
                    && !(e.OriginalSource is Label)))
            {
                // A right click clears single selections and annotation mode before showing the
                // sheet menu, and marks the event handled.
                if (e.ChangedButton == MouseButton.Right)
                {
                    UpdatePreviewBox();
                    selectedElement = null;
                    selectedConnector = null;
                    selectedDataGrid = null;
                    EndAnnotationMode();
                    FlowSheetContextMenu();
                    e.Handled = true;
                }
            }
        }



    }
}
