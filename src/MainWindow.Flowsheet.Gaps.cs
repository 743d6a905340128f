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
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace OBLELIX
{
    /// <summary>
    /// Flowsheet members that the shell files and the flowsheet files call about equally:
    /// connector drawing, rerouting after a shape moves, and the copy buffers shared by Copy and
    /// Cut.
    /// </summary>
    public partial class MainWindow
    {
        #region Connector drawing
        /// <summary>
        /// Draws a connector from its stored path points as four paths tagged with the item, in the
        /// order ChangePipeColor reads them: the liner under the pipe, the pipe line, the wide
        /// transparent hit area that takes the mouse, and the flow path with its arrowhead at the
        /// end. The start and end marks are small dots on the two ends. Earlier visuals of the
        /// same connector are removed first, so it can be called again after every change.
        /// </summary>
        private void DrawConnectorPath(string connName)
        {
            DrawingItem item = AllItems.FirstOrDefault(i =>
                IsDrawable2DConnector(i) && string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            // A connector of another sheet is drawn on that sheet's canvas.
            if (RunOnItemOwnerFlowSheet(item, () => DrawConnectorPath(connName)))
                return;

            foreach (var old in FlowSheet.Children.OfType<Shape>()
                         .Where(s => s.Tag is DrawingItem d && IsDrawable2DConnector(d) &&
                                     string.Equals(d.Data[2], connName, StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                FlowSheet.Children.Remove(old);
            }

            List<Point> points = GetConnectorPathPoints(item);
            if (points.Count < 2)
                return;

            PathGeometry RouteGeometry()
            {
                var figure = new PathFigure { StartPoint = points[0], IsClosed = false };
                figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                return geometry;
            }

            double thickness = _selectedConnectorThickness > 0 ? _selectedConnectorThickness : 2;
            DoubleCollection dash = _selectedConnectorStyle == "Solid" ? null : GetLineDashArray(_selectedConnectorStyle);

            var liner = new Path
            {
                Data = RouteGeometry(),
                Stroke = Brushes.White,
                StrokeThickness = thickness,
                IsHitTestVisible = false,
                Tag = item
            };
            var pipeLine = new Path
            {
                Data = RouteGeometry(),
                Stroke = Brushes.Black,
                StrokeThickness = thickness,
                StrokeDashArray = dash,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                Tag = item
            };
            var hitArea = new Path
            {
                Data = RouteGeometry(),
                Stroke = Brushes.Transparent,
                StrokeThickness = thickness + 10,
                Cursor = Cursors.Hand,
                Tag = item
            };

            // The arrowhead closes the flow path at its last segment, pointing in the flow direction.
            PathGeometry arrowGeometry = RouteGeometry();
            Vector direction = points[^1] - points[^2];
            if (direction.Length > 0)
            {
                direction.Normalize();
                var normal = new Vector(-direction.Y, direction.X);
                Point tip = points[^1];
                Point back = tip - direction * 8;
                var head = new PathFigure { StartPoint = back + normal * 4, IsClosed = false };
                head.Segments.Add(new PolyLineSegment(new[] { tip, back - normal * 4 }, true));
                arrowGeometry.Figures.Add(head);
            }
            var arrow = new Path
            {
                Data = arrowGeometry,
                Stroke = Brushes.Black,
                StrokeThickness = thickness,
                StrokeDashArray = dash,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                Tag = item
            };

            Ellipse Mark(Point center)
            {
                var mark = new Ellipse { Width = thickness + 4, Height = thickness + 4, Fill = Brushes.Black, IsHitTestVisible = false, Tag = item };
                Canvas.SetLeft(mark, center.X - mark.Width / 2);
                Canvas.SetTop(mark, center.Y - mark.Height / 2);
                return mark;
            }
            Ellipse startMark = Mark(points[0]);
            Ellipse endMark = Mark(points[^1]);

            hitArea.MouseLeftButtonDown += ConnectorPath_MouseLeftButtonDown;
            hitArea.MouseRightButtonDown += (s, e) => ShowConnectorContextMenu(hitArea, item, e);

            int z = 7000;
            foreach (Shape visual in new Shape[] { liner, pipeLine, hitArea, arrow, startMark, endMark })
            {
                Panel.SetZIndex(visual, visual == hitArea ? z + 1 : z);
                FlowSheet.Children.Add(visual);
            }

            item.UiPath = pipeLine;
            item.UiArrowPath = arrow;
            item.UiStartMark = startMark;
            item.UiEndMark = endMark;

            ChangePipeColor(connName);
        }

        /// <summary>
        /// A click on a connector selects it; a double click opens the window of its pipe, or of
        /// the master pipe for a continuation segment.
        /// </summary>
        private async void ConnectorPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Path path || path.Tag is not DrawingItem item || isConnecting || isPastePreviewing)
                return;

            CancelGroupSelection();
            selectedElement = null;
            selectedConnector = path;
            UpdatePreviewBox(path);
            e.Handled = true;

            if (e.ClickCount != 2)
                return;

            DrawingItem owner = GetConnectorWindowOwner(item);
            foreach (Window w in Application.Current.Windows)
            {
                if (ReferenceEquals(w.Tag, owner))
                {
                    if (w.WindowState == WindowState.Minimized)
                        w.WindowState = WindowState.Normal;
                    w.Topmost = true;
                    await System.Threading.Tasks.Task.Delay(100);
                    w.Topmost = false;
                    w.Activate();
                    return;
                }
            }

            string itemType = owner.Data[1].Length >= 4 ? owner.Data[1].Substring(0, 4) : "";
            Window win = itemType switch
            {
                "prli" => new prliWindow(owner, AllItems),
                "prnn" => new prnnWindow(owner, AllItems),
                _ => null
            };
            if (win == null)
                return;

            win.Owner = this;
            win.Tag = owner;
            WinHelper.SetWindowOpenPosition(this, win, owner, 420);
            win.Show();
        }

        /// <summary>
        /// Reroutes every connector attached to the moved shape from its current ports. Returns
        /// false as soon as one connector finds no route; the caller then restores its backup.
        /// </summary>
        private bool UpdateLinesAfterShapeMove(string shapeName)
        {
            DrawingItem shape = AllItems.FirstOrDefault(i =>
                !IsDrawable2DConnector(i) && string.Equals(i.Data.ElementAtOrDefault(2), shapeName, StringComparison.OrdinalIgnoreCase));
            if (shape == null)
                return true;

            // A connector names its two ends in slots 391 (start) and 392 (end).
            List<DrawingItem> connectors = AllItems
                .Where(i => IsDrawable2DConnector(i) && i.Data.Count > 392 &&
                            (string.Equals(i.Data[391], shapeName, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(i.Data[392], shapeName, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var movedNames = connectors.Select(c => c.Data[2]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingItem conn in connectors)
            {
                string connName = conn.Data[2];
                if (!TryGetEndpointFromConnectorParents(connName, 'o', out Point startPt) ||
                    !TryGetEndpointFromConnectorParents(connName, 'i', out Point endPt))
                {
                    continue;
                }

                UnmarkConnectorAsObstacle(connName);
                if (!DrawReroutingPath(connName, startPt, endPt, movedNames))
                    return false;
                MarkConnectorAsObstacle(conn);
            }

            return true;
        }
        #endregion

        #region Copy buffers and selection
        /// <summary>
        /// Way points are "3DA" items of type "wayp..." whose Data[91] is the id of their pipe.
        /// </summary>
        private void CopyWayPointsOfSelectedConnectors(List<DrawingItem> selectedConnectorItems)
        {
            var pipeIds = selectedConnectorItems
                .Where(c => !string.IsNullOrWhiteSpace(c?.Id))
                .Select(c => c.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (DrawingItem wayPoint in AllItems.Where(x =>
                         x?.Data != null && x.Data.Count > 92 &&
                         (x.Data[0] ?? "").StartsWith("3DA", StringComparison.OrdinalIgnoreCase) &&
                         (x.Data[1] ?? "").StartsWith("wayp", StringComparison.OrdinalIgnoreCase) &&
                         pipeIds.Contains(x.Data[91] ?? "")).ToList())
            {
                copiedWayPoints.Add(CloneDrawingItemState(wayPoint));
            }
        }

        /// <summary>
        /// A copied off-page connector starts unpaired: its pair, partner, master and continuation
        /// links and its role are dropped (the copy policy sets them again for pairs copied whole), and the sheet link fields show "&lt;empty&gt;".
        /// </summary>
        private static void ResetCopiedOpc(DrawingItem opc)
        {
            if (opc == null)
                return;

            opc.OpcPairId = "";
            opc.ConnectedOpcId = "";
            opc.MasterConnectorId = "";
            opc.PsedConnectorId = "";
            opc.OpcRole = "";
            OffPageConnectionCore.ClearOpcSheetLinkInfo(opc);
        }
        #endregion
    }
}
