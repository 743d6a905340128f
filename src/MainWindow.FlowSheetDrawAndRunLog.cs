/*
 * Draws flow sheet items onto the canvas and writes simulation output to the run log text box.
 * RefreshFlowSheet rebuilds one sheet from scratch: it clears the canvas, restores toggle states
 * from project settings, and resets the shape obstacle map and connector caches. It then draws
 * shapes and anchors in one pass and connectors in a second pass. DrawPathAsPoints depends on that
 * obstacle map to reroute the stretch of a connector between two selected markers. The hover dot
 * field is shared by ShowNearestConnectorPoint, which creates and moves it, and
 * HideConnectorPoints, which hides it. CancelGroupSelection undoes group moves and removes every
 * item of an active paste preview.
 */
using Fluent;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OBLELIX.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Vector = System.Windows.Vector;
using Win3DRender = OBLELIX.Win3DRender;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a value onto a two-colour gradient. The mode key in Data[320] is looked up in
        /// PropertyIndexMap, and the Hot index of the match names an entry of the form
        /// "min,max,colorMin,colorMax". For example, with "0,5,Blue,Red" and a value of 2.5, the
        /// ratio is 0.5, so R = 0 + 255 * 0.5 = 127.5, which the byte cast truncates to 127; B also
        /// becomes 127 and G stays 0.
        /// </summary>
        private Color PropertyValueToColor(double value)
        {
            string key = AppSettings.GlobalProjectData.UserSetItem.Data[320]?.ToLower()?.Trim();

            // Default gradient: blue (0) to red (10)
            double minVal = 0, maxVal = 10;
            Color colorMin = Colors.Blue;
            Color colorMax = Colors.Red;

            // Check if the current key is one of the pressure-coloring modes.
            // If so, read min/max values and color settings from UserSetItem.
            if (PropertyIndexMap.TryGetValue(key, out var indexes))
            {
                int propertyIndex = indexes.Hot; // Min/max/color settings entry
                string data = AppSettings.GlobalProjectData.UserSetItem.Data[propertyIndex];

                // A blank entry leaves the built-in range 0 to 10 and the blue-to-red colours in
                // place.
                if (!string.IsNullOrWhiteSpace(data))
                {
                    string[] metadata = data.Split(',');

                    // An entry with fewer than four comma-separated fields is ignored as a whole,
                    // not applied partly.
                    if (metadata.Length >= 4)
                    {
                        // Read min/max threshold values and color settings from string
                        double.TryParse(metadata[0], out minVal);
                        // A field that fails to parse sets its out variable to 0 rather than
                        // keeping the default, so "x,5,..." gives a range of 0 to 5.
                        double.TryParse(metadata[1], out maxVal);

                        // A colour string the converter cannot read throws, and the exception is
                        // swallowed, so that end of the gradient keeps its default colour.
                        try { colorMin = (Color)ColorConverter.ConvertFromString(metadata[2]); } catch { }
                        try { colorMax = (Color)ColorConverter.ConvertFromString(metadata[3]); } catch { }
                    }
                }
            }

            // If max value <= min value, forcibly increase max value to prevent divide by zero (div/0)
            if (maxVal <= minVal) maxVal = minVal + 1;

            // Clamp the current pressure value (value) to the minVal ~ maxVal range
            value = Math.Max(minVal, Math.Min(maxVal, value));

            // Calculate the ratio (0.0 ~ 1.0) of how close the current value is to the maximum
            double ratio = (value - minVal) / (maxVal - minVal);

            // Perform linear interpolation of the two colors based on the calculated ratio
            byte cr = (byte)(colorMin.R + (colorMax.R - colorMin.R) * ratio);
            // The byte casts truncate toward zero, and because the ratio stays in 0 to 1 each
            // channel stays between the two end colours.
            byte cg = (byte)(colorMin.G + (colorMax.G - colorMin.G) * ratio);
            byte cb = (byte)(colorMin.B + (colorMax.B - colorMin.B) * ratio);

            return Color.FromRgb(cr, cg, cb);
        }

        /// <summary>
        /// Finds the point on the connector polyline closest to the mouse. Each segment is tested
        /// by projecting the mouse onto it, and the projection with the smallest squared distance
        /// wins. For example, with a segment from (0,0) to (100,0) and the mouse at (30,40), t =
        /// 3000 / 10000 = 0.3, so the projection is (30,0) at a squared distance of 1600.
        /// </summary>
        private void ShowNearestConnectorPoint(DrawingItem item, Point mousePos)
        {
            var cornerPoints = GetConnectorPathPoints(item);
            if (cornerPoints.Count < 2) return;

            Point nearestPoint = cornerPoints[0];
            double minDist = double.MaxValue;

            for (int i = 0; i < cornerPoints.Count - 1; i++)
            {
                Point p1 = cornerPoints[i], p2 = cornerPoints[i + 1];
                Vector v = p2 - p1;
                double lenSq = v.X * v.X + v.Y * v.Y;
                // A segment of near-zero length (squared length below 1e-6) uses t = 0, so its
                // first point stands in for it and no division by zero occurs.
                double t = lenSq < 1e-6 ? 0 : ((mousePos.X - p1.X) * v.X + (mousePos.Y - p1.Y) * v.Y) / lenSq;
                // Clamping t to 0..1 keeps the projection on the segment instead of on its
                // infinite extension.
                t = Math.Max(0, Math.Min(1, t));

                Point proj = new Point(p1.X + v.X * t, p1.Y + v.Y * t);
                double dx = proj.X - mousePos.X, dy = proj.Y - mousePos.Y;
                double d = dx * dx + dy * dy;

                if (d < minDist) { minDist = d; nearestPoint = proj; }
            }

            // Snap to grid (20 pixels based)
            double snappedX = Math.Round(nearestPoint.X / 20.0) * 20.0;
            // Math.Round rounds halves to even, so 30 / 20 = 1.5 snaps to 2 (40 px), while 50 / 20
            // = 2.5 also snaps to 2 (40 px).
            double snappedY = Math.Round(nearestPoint.Y / 20.0) * 20.0;

            // The dot is created once and added to the canvas, then reused. It cannot be
            // hit-tested, so it never takes mouse events away from the connector beneath it.
            if (_hoverConnDot == null)
            {
                _hoverConnDot = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.Orange,
                    Stroke = Brushes.Black,
                    StrokeThickness = 0,
                    IsHitTestVisible = false,
                    Visibility = Visibility.Collapsed
                };
                Panel.SetZIndex(_hoverConnDot, 9000);
                FlowSheet.Children.Add(_hoverConnDot);
            }

            // The Tag records which connector the dot belongs to; HideConnectorPoints hides the
            // dot only when it was shown for the same item.
            _hoverConnDot.Tag = item;
            // Subtracting 5 centres the 10 px ellipse on the snapped grid point.
            Canvas.SetLeft(_hoverConnDot, snappedX - 5);
            Canvas.SetTop(_hoverConnDot, snappedY - 5);
            _hoverConnDot.Visibility = Visibility.Visible;
        }

        #region Draw Shape, Connector in the mainWindow By Name

        // Draws the shape with the given tag name.
        // If already drawn, updates it; otherwise, draws it newly.
        public void DrawShapeByName(string tagName)
        {
            // Looks up the first item whose Data[2] equals the tag name, so a duplicate name
            // redraws only the first match.
            LogAutoCaller(tagName);

            var item = AllItems.FirstOrDefault(i => i.Data[2] == tagName);
            if (item == null) return;
            // When the owner-sheet check returns true the call is treated as handled, and nothing
            // else runs here.
            if (RunOnItemOwnerFlowSheet(item, () => DrawShapeByName(tagName))) return;
            if (!IsItemOnActiveFlowSheet(item)) return;

            // Skip connector entries.
            if (item.Data[0].StartsWith("CON")) return;

            // Anchors have their own UI path and never go through the shape-grid removal below.
            if (IsAnchorItem(item))
            {
                AddOrUpdateAnchorUI(item, isNew: false);
                return;
            }

            // Remove the existing shape if it's present
            var existing = FlowSheet.Children
                .OfType<Grid>()
                .FirstOrDefault(g => g.Tag == item);

            // The old grid is removed and its obstacle cells are cleared before the redraw, so the
            // item's previous footprint no longer blocks routing.
            if (existing != null)
            {
                FlowSheet.Children.Remove(existing);
                UnmarkShapeAsObstacle(existing);
            }

            // Get the stored position in Data[101]
            var posTokens = item.Data[101]?.Split(',');
            // A redraw happens only when Data[101] holds exactly two numbers and a shape
            // definition resolves. Otherwise the old grid stays removed and nothing replaces it.
            if (posTokens != null && posTokens.Length == 2 &&
                double.TryParse(posTokens[0], out double pos0) &&
                double.TryParse(posTokens[1], out double pos1))
            {
                if (TryResolveShapeDefinition(item, out ShapeDefinition resolvedShapeDef, out _))
                {
                    AddOrUpdateShapeUI(item, resolvedShapeDef, isNew: false);
                }
            }
        }

        // Function to redraw the grid (20 px unit)
        public void RefreshFlowSheet(bool rebuild3DObstacleCache = false)
        {
            // With more than one flow sheet context and no temporary context, all sheet documents
            // are refreshed instead, and this single-sheet rebuild is skipped.
            if (_temporaryFlowSheetContext == null && _flowSheetContexts.Count > 1)
            {
                RefreshAllFlowSheetDocuments(rebuild3DObstacleCache);
                return;
            }

            LogAutoCaller();
            
            // Clearing the children also removes the preview image and any hover dot; the preview
            // image is added back below.
            FlowSheet.Children.Clear();
            RefreshFlowSheetTabs();
            LoadProjectOptionsFromSettings();

            // Initializes the PR-LI table toggle state.
            ShowPrliTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[703] == "visible";
            ShowPrnnTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[718] == "visible";
            ShowBatlTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[733] == "visible";
            ShowPumpTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[748] == "visible";
            ShowBranTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[763] == "visible";
            ShowVdruTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[778] == "visible";
            ShowHdruTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[793] == "visible";
            ShowColuTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[808] == "visible";
            ShowCompTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[823] == "visible";
            ShowHetsTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[838] == "visible";
            ShowHexrTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[853] == "visible";
            ShowTankTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[868] == "visible";
            ShowCvlvTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[883] == "visible";
            ShowFlowTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[898] == "visible";
            ShowMvlvTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[913] == "visible";
            ShowChekTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[928] == "visible";
            ShowStraTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[943] == "visible";
            ShowReduTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[958] == "visible";
            ShowOpccTableButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[973] == "visible";

            // Button initialization (pressure labeling visibility).
            ShowPressureLabelButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[700] == "visible";
            // The legend is shown unless its entry is exactly "hide", so an empty or missing value
            // still shows it.
            ShowLegendButton.IsChecked = AppSettings.GlobalProjectData.UserSetItem.Data[419] != "hide";

            // The flag is raised only while SelectedPipeColorOption is assigned from settings. The
            // finally block clears it even if the setter throws.
            _isLoadingPipeColorOption = true;
            try
            {
                SelectedPipeColorOption = AppSettings.GlobalProjectData.UserSetItem.Data[320];
            }
            finally
            {
                _isLoadingPipeColorOption = false;
            }
            ShowParameterRange();
            ApplyCanvasSettings();
            DrawOuterBorderLine(); // Draw the final border

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            StopButton.IsEnabled = false;

            FlowSheet.Children.Add(PreviewImage);

            // Initialize the shape’s obstacle map.
            shapeObstacleMap = new bool[GRID_WIDTH + 1, GRID_HEIGHT + 1];
            _connSegmentsAll.Clear();
            _connCornersAll.Clear();
            _connSegmentsByName.Clear();
            _connCornersByName.Clear();
            AppSettings.Configure3DRoutingGridFromProject(force: false);

            // Grid lines are drawn only when Data[102] is exactly "true"; any other value unchecks
            // the button.
            if (AppSettings.GlobalProjectData.UserSetItem.Data[102] == "true")
            {
                ShowGridButton.IsChecked = true;
                DrawGridLines();
            }
            else ShowGridButton.IsChecked = false;

            if (AppSettings.GlobalProjectData.UserSetItem.Data[2101] == "true")
            {
                AnnotationSnapButton.IsChecked = true;
                SnapEnabled = true;
            }
            else
            {
                AnnotationSnapButton.IsChecked = false;
                SnapEnabled = false;
            }

            // Shapes and anchors are drawn in this first pass. Connectors come in the second loop
            // over the same items, after every shape is already on the canvas.
            foreach (var item in AllItems.Where(IsItemOnActiveFlowSheet))
            {
                // Data[0] holds the item's type prefix; SHP items are shapes and CON items are
                // connectors.
                if (!string.IsNullOrEmpty(item.Data[0]) && item.Data[0].StartsWith("SHP"))
                {
                    DrawShapeByName(item.Data[2]);
                    AddShapeLabel(item.Data[2], true);
                    RefreshDataGrid(item.Data[2], true);
                    RefreshPressureDataGrid(item.Data[2]);
                }
                else if (IsAnchorItem(item))
                {
                    AddOrUpdateAnchorUI(item, isNew: false);
                }
            }
            foreach (var item in AllItems.Where(IsItemOnActiveFlowSheet))
            {
                if (!string.IsNullOrEmpty(item.Data[0]) && item.Data[0].StartsWith("CON"))
                {
                    DrawConnectorPath(item.Data[2]);
                    // Each connector is marked as an obstacle right after it is drawn, so the
                    // cells it occupies are recorded in the routing state.
                    MarkConnectorAsObstacle(item);
                    AddConnectionLabel(item.Data[2], true);
                    RefreshDataGrid(item.Data[2], true); // Update connector label values
                }
            }
            RebuildAllAnnotationsFromData();
            AddLegendGrid(true);
            // The 3D obstacle cache is rebuilt only when the caller asks for it.
            if (rebuild3DObstacleCache)
                Rebuild3DObstacleCacheAfterFileOpen();
            UnitSettingWindow.LoadUnits();
        }


        /// <summary>
        /// Puts grouped shapes, annotations and connectors back, then empties every group
        /// collection. If a paste preview is active, each previewed item is removed from AllItems,
        /// the canvases, the labels, the obstacle map and the 3D scene before the paste transaction
        /// is rolled back.
        /// </summary>
        private void CancelGroupSelection()
        {
            LogAutoCaller();
            UpdatePreviewBox(null);
            RestoreGroupedShapes();
            RestoreGroupedAnnotations();
            RestoreGroupedConnectors();
            groupedGrids.Clear();
            groupedConnectors.Clear();
            groupedAnnotations.Clear();
            groupAnnoOriginalPositions.Clear();

            // Restore/Delete grids that were being pasted.
            if (isPastePreviewing)
            {
                foreach (var grid in previewPasteGrids)
                {
                    if (grid.Tag is DrawingItem item)
                    {
                        AllItems.Remove(item);
                        FlowSheet.Children.Remove(grid);
                        DelShapeLabel(item.Data[2]);
                        UnmarkShapeAsObstacle(grid);
                        Win3DRender.RemoveShape3DGlobal(item.Data[2]);
                    }
                }

                // Connector lines are collected with ToList before removal, because removing
                // canvas children while enumerating them would invalidate the enumeration.
                foreach (var conn in previewPasteConnectors)
                {
                    DelConnectionLabel(conn.Data[2]);
                    foreach (var child in FlowSheet.Children
                        .OfType<FrameworkElement>()
                        .Where(fe => fe.Tag == conn && (fe is Line || fe is Polyline)).ToList())
                        FlowSheet.Children.Remove(child);
                    AllItems.Remove(conn);
                    UnmarkConnectorAsObstacle(conn.Data[2]);
                    Win3DRender.RemoveConnector3DGlobal(conn.Data[2]);
                }
                foreach (var wp in previewPasteWayPoints)
                {
                    AllItems.Remove(wp);
                    // A waypoint with no name in Data[2] is only taken out of AllItems; the 3D and
                    // filter cleanup needs that name.
                    if (wp.Data.Count > 2 && !string.IsNullOrWhiteSpace(wp.Data[2]))
                    {
                        Win3DRender.RemoveShape3DGlobal(wp.Data[2]);
                        Win3DFilter.RemoveTagFromSavedFilterPresets(wp.Data[2]);
                    }
                }
                foreach (var grid in previewPasteAnnoGrids)
                {
                    if (grid.Tag is DrawingItem annoItem)
                    {
                        AllItems.Remove(annoItem);
                    }
                    // Annotation grids live on AnnotationSheet, not FlowSheet, so they are removed
                    // from there and only if present.
                    if (AnnotationSheet.Children.Contains(grid))
                    {
                        AnnotationSheet.Children.Remove(grid);
                    }
                }

                previewPasteGrids.Clear();
                previewPasteConnectors.Clear();
                previewPasteWayPoints.Clear();
                previewPasteAnnoGrids.Clear();
                previewPasteAnnotations.Clear();
                groupOriginalPositions.Clear();
                // The paste collections are emptied and the preview flags are reset, so a second
                // cancel finds no paste preview to undo.
                RollbackPasteUserShapeTransaction();
                isPastePreviewing = false;
                _pasteRequiresUnitConversion = false;
            }

            Mouse.OverrideCursor = null;
        }



        /// <summary>
        /// Hides the hover dot only when it was shown for this connector and is not the marker held
        /// as the first selected point, so a picked point stays visible.
        /// </summary>
        private void HideConnectorPoints(DrawingItem item)
        {
            // Hide the marker previously shown only when hovering over the connector
            if (_hoverConnDot != null && Equals(_hoverConnDot.Tag, item) && _hoverConnDot != selectedConnectorPoint1)
            {
                _hoverConnDot.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reroutes the part of a connector between two selected markers and keeps the stored path
        /// before and after them. The selected intermediate points are joined leg by leg with A*,
        /// and every kept or newly routed cell counts as an obstacle for later legs.
        /// </summary>
        private void DrawPathAsPoints(string connName)
        {
            // Without an obstacle map, which RefreshFlowSheet creates, no routing is possible and
            // the method does nothing.
            if (shapeObstacleMap == null)
            {
                return;
            }
            DrawingItem item = AllItems.FirstOrDefault(i => i.Data[0].StartsWith("CON") && i.Data[2] == connName);
            if (item == null || selectedConnectorPoint1 == null || selectedConnectorPoint2 == null) return;

            var oldPoints = GetConnectorPathPoints(item); // OLD corner points (full path)

            // Start/End points (based on grid size 20px)
            Point pt1 = new Point(Canvas.GetLeft(selectedConnectorPoint1) + 5, Canvas.GetTop(selectedConnectorPoint1) + 5);
            Point pt2 = new Point(Canvas.GetLeft(selectedConnectorPoint2) + 5, Canvas.GetTop(selectedConnectorPoint2) + 5);

            // A stored corner matches a marker when it lies exactly (5,5) beyond the marker's
            // centre. The comparison uses exact double equality, and if either marker has no match
            // nothing changes.
            int srcIdx = oldPoints.FindIndex(p => (p - new Vector(5, 5)) == pt1);
            int dstIdx = oldPoints.FindIndex(p => (p - new Vector(5, 5)) == pt2);
            if (srcIdx == -1 || dstIdx == -1) return;
            // If the markers were picked against the path direction, the endpoints and the
            // intermediate points are swapped and reversed, so the new section runs in stored path
            // order.
            bool normalOrder = srcIdx <= dstIdx;

            Point firstEndPoint = normalOrder ? pt1 : pt2;
            Point secondEndPoint = normalOrder ? pt2 : pt1;

            int segStart = Math.Min(srcIdx, dstIdx);
            int segEnd = Math.Max(srcIdx, dstIdx);

            // For example, with six stored points, a source at index 1 and a destination at index
            // 4, the head keeps points 0 to 1 and the tail keeps points 4 to 5.
            var headPoints = oldPoints.Take(segStart + 1).ToList();
            var tailPoints = oldPoints.Skip(segEnd).ToList();
            var newMidPoints = new List<Point>(selectedConnectorPoints);
            if (!normalOrder) newMidPoints.Reverse();

            // Both directions of every segment are stored, so a lookup of a segment matches
            // whichever way it was walked. The start/end set passed to the pathfinder starts
            // empty.
            var allObstacles = new HashSet<(int gx, int gy)>();
            var existingSegments = new HashSet<(int x1, int y1, int x2, int y2)>();
            var addedStartEnd = new HashSet<(int gx, int gy)>();

            // Converts canvas points to grid cells by dividing by 20 and rounding, then records
            // those cells and the segments between them.
            void MarkRouteAsObstacle(List<Point> route)
            {
                if (route == null) return;

                foreach (var p in route)
                {
                    int rx = (int)Math.Round(p.X / 20.0);
                    int ry = (int)Math.Round(p.Y / 20.0);
                    allObstacles.Add((rx, ry));
                }

                for (int i = 0; i < route.Count - 1; i++)
                {
                    var r1 = route[i];
                    var r2 = route[i + 1];
                    var gp1 = (gx: (int)Math.Round(r1.X / 20.0), gy: (int)Math.Round(r1.Y / 20.0));
                    var gp2 = (gx: (int)Math.Round(r2.X / 20.0), gy: (int)Math.Round(r2.Y / 20.0));
                    existingSegments.Add((gp1.gx, gp1.gy, gp2.gx, gp2.gy));
                    existingSegments.Add((gp2.gx, gp2.gy, gp1.gx, gp1.gy));
                }
            }

            // The kept head and tail are blocked, so the rerouted section cannot run over them.
            MarkRouteAsObstacle(headPoints);
            MarkRouteAsObstacle(tailPoints);

            var pathPoints = new List<Point>(){ firstEndPoint };
            pathPoints.AddRange(newMidPoints);
            pathPoints.Add(secondEndPoint);
            var newGridPath = new List<Point>();

            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                Point startCanvas = pathPoints[i];
                Point endCanvas = pathPoints[i + 1];

                Point startGridCenter = new Point(Math.Round(startCanvas.X / 20.0), Math.Round(startCanvas.Y / 20.0));
                Point endGridCenter = new Point(Math.Round(endCanvas.X / 20.0), Math.Round(endCanvas.Y / 20.0));

                // Two consecutive points in the same cell need no routing; the cell is only
                // recorded as used.
                if (startGridCenter == endGridCenter)
                {
                    allObstacles.Add(((int)startGridCenter.X, (int)startGridCenter.Y));
                    continue;
                }

                // Each leg works on a clone, so the shared shape obstacle map is never modified.
                // Obstacle cells outside the map bounds are skipped.
                var localMap = (bool[,])shapeObstacleMap.Clone();
                foreach (var obs in allObstacles)
                {
                    if (obs.gx >= 0 && obs.gy >= 0 && obs.gx < localMap.GetLength(0) && obs.gy < localMap.GetLength(1))
                        localMap[obs.gx, obs.gy] = true;
                }
                // The leg's own start and end cells are unblocked, because earlier marking may
                // have made them obstacles and the pathfinder must be able to reach them.
                localMap[(int)startGridCenter.X, (int)startGridCenter.Y] = false;
                localMap[(int)endGridCenter.X, (int)endGridCenter.Y] = false;

                var localSegmentPath = AStarPathfinder.FindPath(startGridCenter, endGridCenter, localMap, existingSegments, 20, addedStartEnd);
                // On failure the stored path is left unchanged, and the selected markers remain in
                // place.
                if (localSegmentPath == null || (localSegmentPath.Count < 2 && startGridCenter != endGridCenter))
                {
                    MessageBox.Show("pathfinding failed. ", "Pathfinding Fail", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Every returned point is shifted back by 10 px on both axes into the coordinates
                // used by the stored path.
                var localSegmentCanvasPath = localSegmentPath
                    .Select(p => new Point(p.X - 10, p.Y - 10))
                    .ToList();

                // The leg's cells and segments are added to the shared sets, so later legs avoid
                // the ones already routed.
                foreach (var pt in localSegmentCanvasPath)
                {
                    int gx = (int)Math.Round(pt.X / 20.0);
                    int gy = (int)Math.Round(pt.Y / 20.0);
                    allObstacles.Add((gx, gy));
                }
                for (int j = 0; j < localSegmentCanvasPath.Count - 1; j++)
                {
                    var p1 = localSegmentCanvasPath[j];
                    var p2 = localSegmentCanvasPath[j + 1];
                    var gp1 = (gx: (int)Math.Round(p1.X / 20.0), gy: (int)Math.Round(p1.Y / 20.0));
                    var gp2 = (gx: (int)Math.Round(p2.X / 20.0), gy: (int)Math.Round(p2.Y / 20.0));
                    existingSegments.Add((gp1.gx, gp1.gy, gp2.gx, gp2.gy));
                    existingSegments.Add((gp2.gx, gp2.gy, gp1.gx, gp1.gy));
                }
                // Every leg after the first skips its first point, its start, so the joint shared
                // with the previous leg is not added twice.
                var localPartPath = (i == 0) ? localSegmentCanvasPath : localSegmentCanvasPath.Skip(1).ToList();
                newGridPath.AddRange(localPartPath);
            }

            var combinedPath = new List<Point>();
            combinedPath.AddRange(headPoints);
            combinedPath.AddRange(newGridPath);
            combinedPath.AddRange(tailPoints);
            // The combined path replaces the stored one and is redrawn. The selection state and
            // the fixed-point preview markers are then cleared for the next edit.
            SetConnectorPathPoints(item, combinedPath);
            DrawConnectorPath(connName);

            selectedConnectorPoint1 = null;
            selectedConnectorPoint2 = null;
            selectedConnector = null;
            selectedConnectorPoints.Clear();

            foreach (var fixedPoint in previewFixedConnectors)
            {
                FlowSheet.Children.Remove(fixedPoint);
            }
            previewFixedConnectors.Clear();
        }



        /// <summary>
        /// Scrolling after each append keeps the newest run output in view.
        /// </summary>
        private void AppendRunLog(string text)
        {
            MainErrorWindowTextBox.AppendText(text + Environment.NewLine);
            MainErrorWindowTextBox.ScrollToEnd();
        }

        private void AppendRunHeader(string title, DateTime time)
        {
            // The timestamp uses a custom format with millisecond precision, so runs started in
            // the same second can still be told apart.
            AppendRunLog($"===== {title} : {time:yyyy-MM-dd HH:mm:ss.fff} =====");
        }

        /// <summary>
        /// A blank line before the banner separates each iteration's output from the one before it.
        /// </summary>
        public void PrintIterationHeader(int iteration)
        {
            MainErrorWindowTextBox.AppendText(Environment.NewLine);
            MainErrorWindowTextBox.AppendText($"----- Iteration {iteration} -----{Environment.NewLine}");
            MainErrorWindowTextBox.ScrollToEnd();
        }

        /// <summary>
        /// The error code and tolerance sit at Data[212] and Data[213] for connectors, and at
        /// Data[1091] and Data[1092] for shapes. Any other type prints an undefined-code line and
        /// returns.
        /// </summary>
        public void PrintConvergenceMessage(DrawingItem item)
        {
            LogAutoCaller();
            string itemName = item.Data[2];
            string itemType = item.Data[0];

            // Determine which data field holds the error code, based on item type
            string errorCode = "";
            string errorTolerance = "";
            if (itemType.StartsWith("CON"))
            {
                errorCode = item.Data[212];
                errorTolerance = item.Data[213];
            }
            else if (itemType.StartsWith("SHP"))
            {
                errorCode = item.Data[1091];
                errorTolerance = item.Data[1092];
            }
            else
            {
                MainErrorWindowTextBox.AppendText("[Unknown]  " + itemName + " - Error Code is not defined." + "\n");
                return;
            }

            // Look up the error description in the dictionary
            if (AppSettings.ErrorMessages.TryGetValue(errorCode, out var description))
            {
                // Only the text before the first comma of the stored description is printed. For
                // example, "Converged, detail" prints as "Converged".
                string descriptionText = description.Split(',')[0].Trim();

                if (itemType.StartsWith("CON"))
                    MainErrorWindowTextBox.AppendText($"{itemName} : {descriptionText}, Tol:{errorTolerance}" + "\n");
                else
                    MainErrorWindowTextBox.AppendText($"{itemName} : {descriptionText}, Tol:{errorTolerance}" + "\n");
            }
            else
            {
                // An unknown code is still reported, with the raw code and tolerance, so no item
                // is silently left out of the log.
                MainErrorWindowTextBox.AppendText($"{itemName} : Code{errorCode}'s description is not defined, Tol:{errorTolerance} " + "\n");
            }
        }

        /// <summary>
        /// Copies inclusive index ranges from one list to another. The destination is padded with
        /// empty strings as needed, and indexes past the end of the source are written as empty
        /// strings. For example, with a source of 3 entries, a destination of 1 entry and the range
        /// (1,4), the destination grows to 5 entries: entries 1 and 2 are copied and entries 3 and
        /// 4 become empty.
        /// </summary>
        private static void CopyRanges(IList<string> src, IList<string> dst, params (int Start, int End)[] ranges)
        {
            if (src == null || dst == null || ranges == null) return;
            foreach (var (Start, End) in ranges)
            {
                // A range with a negative start or an end before its start is skipped, and the
                // remaining ranges are still copied.
                if (Start < 0 || End < Start) continue;

                for (int i = Start; i <= End; i++)
                {
                    while (dst.Count <= i) dst.Add(string.Empty);
                    string value = i < src.Count ? src[i] : string.Empty;
                    dst[i] = value;
                }
            }
        }

        #endregion
    }
}
