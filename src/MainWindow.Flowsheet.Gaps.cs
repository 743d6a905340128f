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

            // The pipe keeps its own line thickness and style in slots 421 and 423.
            double thickness = double.TryParse(item.Data.ElementAtOrDefault(421), out double t) && t > 0 ? t : _selectedConnectorThickness;
            string style = string.IsNullOrWhiteSpace(item.Data.ElementAtOrDefault(423)) ? _selectedConnectorStyle : item.Data[423];
            DoubleCollection dash = GetLineDashArray(style);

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
        private void ConnectorPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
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

            OpenConnectorWindow(item);
        }

        // Opens the window of a pipe, or of the master pipe for a continuation segment; one
        // already open is brought forward.
        private async void OpenConnectorWindow(DrawingItem item)
        {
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
        private bool UpdateLinesAfterShapeMove(string shapeName) =>
            RerouteConnectorsOf(new[] { shapeName });

        /// <summary>
        /// After a group move, the connectors of every moved block or anchor are routed again
        /// from their current ports; false when one of them finds no route.
        /// </summary>
        private bool RerouteConnectorsAfterGroupMove(IEnumerable<Grid> movedGrids) =>
            RerouteConnectorsOf(movedGrids
                .Select(g => (g?.Tag as DrawingItem)?.Data?.ElementAtOrDefault(2))
                .Where(name => !string.IsNullOrWhiteSpace(name)));

        private bool RerouteConnectorsOf(IEnumerable<string> shapeNames)
        {
            var names = shapeNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A connector names its two ends in slots 391 (start) and 392 (end).
            List<DrawingItem> connectors = AllItems
                .Where(i => IsDrawable2DConnector(i) && i.Data.Count > 392 &&
                            (names.Contains(i.Data[391] ?? "") || names.Contains(i.Data[392] ?? "")))
                .ToList();

            // The connectors being rerouted may cross each other's old routes.
            var movedNames = connectors.Select(c => c.Data[2]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingItem conn in connectors)
            {
                if (!RerouteConnector(conn, movedNames))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Routes one connector again between the ports its ends name; the connectors in
        /// excludeConnNames do not block it. False when no route is found: the connector is then
        /// no longer registered as an obstacle.
        /// </summary>
        private bool RerouteConnector(DrawingItem conn, HashSet<string> excludeConnNames)
        {
            string connName = conn.Data[2];
            if (!TryGetEndpointFromConnectorParents(connName, 'o', out Point startPt) ||
                !TryGetEndpointFromConnectorParents(connName, 'i', out Point endPt))
            {
                return true;
            }

            UnmarkConnectorAsObstacle(connName);
            if (!DrawReroutingPath(connName, startPt, endPt, excludeConnNames))
                return false;
            MarkConnectorAsObstacle(conn);
            return true;
        }

        // The pipe end at its start (port token "o") or end ("i") parent.
        private bool TryResolvePipePathPoint(DrawingItem pipe, bool start, out Point point)
        {
            point = default;
            return pipe?.Data != null && pipe.Data.Count > 2 &&
                   TryGetEndpointFromConnectorParents(pipe.Data[2], start ? 'o' : 'i', out point);
        }

        /// <summary>
        /// Writes a new or reconnected pipe into the ports of its two blocks: the start port takes
        /// "o" and the end port "i" followed by the pipe tag. Earlier references to the pipe are
        /// cleared first, so a reconnected pipe leaves its old port.
        /// </summary>
        private void UpdateShapeDataWithLine(DrawingItem connector)
        {
            if (connector?.Data == null || connector.Data.Count <= 2)
                return;

            string connName = connector.Data[2];
            RemoveConnectorRefFromAllParents(connName);

            foreach (var (end, prefix) in new[] { (connector.StartConnector, "o"), (connector.EndConnector, "i") })
            {
                if (end is not Ellipse port || GetShapeFromConnectorEllipse(port) is not DrawingItem owner)
                    continue;

                int index = PipePortIndex(port);
                if (index >= 3 && index < owner.Data.Count)
                    owner.Data[index] = prefix + connName;
            }
        }

        /// <summary>
        /// Joins the pipe end held by an anchor to a block port: the port takes the pipe's end
        /// token, the pipe names the block at that end, the anchor goes and the pipe is routed
        /// again (to lockedPortPoint when given). When the port is taken or no route is found,
        /// everything is put back and false is returned; a message is shown unless silent.
        /// </summary>
        private bool ReconnectAnchorToEllipse(DrawingItem anchor, Ellipse targetEllipse, bool silent = false, Point? lockedPortPoint = null)
        {
            string token = anchor?.Data?.ElementAtOrDefault(3) ?? "";
            DrawingItem target = GetShapeFromConnectorEllipse(targetEllipse);
            int port = targetEllipse == null ? -1 : PipePortIndex(targetEllipse);
            if (token.Length < 2 || target == null || ReferenceEquals(target, anchor) || port < 3 || port >= target.Data.Count)
                return false;

            bool isStart = token[0] == 'o' || token[0] == 'O';
            string connName = token.Substring(1);
            DrawingItem conn = AllItems.FirstOrDefault(i =>
                IsDrawable2DConnector(i) && string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));

            string refusal = conn == null ? "The pipe of this anchor was not found."
                : !string.IsNullOrWhiteSpace(target.Data[port]) && target.Data[port] != "<empty>" ? "The connection point is already in use."
                : !OffPageConnectionCore.CanUseOpcEllipse(target, targetEllipse.Name, isStart) ? "This connection point cannot be used for this pipe end."
                : null;
            if (refusal != null)
            {
                if (!silent)
                    MessageBox.Show(refusal, "Reconnection", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            List<string> connBackup = conn.Data.ToList();
            string portBackup = target.Data[port];
            FrameworkElement endBackup = isStart ? conn.StartConnector : conn.EndConnector;

            target.Data[port] = token;
            conn.Data[isStart ? 391 : 392] = target.Data[2];
            if (isStart) conn.StartConnector = targetEllipse; else conn.EndConnector = targetEllipse;
            SetHexrSideInfoForConnectorEnd(conn, target, targetEllipse, isStart);
            RemoveAnchorItemOnly(anchor);

            UnmarkConnectorAsObstacle(connName);
            bool routed = TryGetEndpointFromConnectorParents(connName, 'o', out Point startPt) &
                          TryGetEndpointFromConnectorParents(connName, 'i', out Point endPt);
            if (lockedPortPoint is Point locked)
            {
                if (isStart) startPt = locked; else endPt = locked;
            }
            routed = routed && DrawReroutingPath(connName, startPt, endPt, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { connName });

            if (!routed)
            {
                conn.Data.Clear();
                conn.Data.AddRange(connBackup);
                target.Data[port] = portBackup;
                if (isStart) conn.StartConnector = endBackup; else conn.EndConnector = endBackup;
                AllItems.Add(anchor);
                AddOrUpdateAnchorUI(anchor, false);
                MarkConnectorAsObstacle(conn);
                if (!silent)
                    MessageBox.Show("The pipe path could not be found. The anchor is kept.", "Reconnection",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            MarkConnectorAsObstacle(conn);
            RefreshOpcTopologyState();
            RefreshConnector3DFrom2DChange(conn);
            WinHelper.MarkDirty("Anchor reconnected");
            return true;
        }
        #endregion

        #region Copy buffers and selection
        /// <summary>
        /// A continuation segment (PSED) is copied only together with its master pipe; copied
        /// alone it would point at a pipe the paste does not have.
        /// </summary>
        private List<DrawingItem> FilterOpcConnectorsForCopy(List<Grid> shapeTargets, List<DrawingItem> selectedConnectorItems)
        {
            var selectedIds = selectedConnectorItems.Where(c => c != null).Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return selectedConnectorItems
                .Where(c => c != null && (!OffPageConnectionCore.IsPsed(c) ||
                                          OffPageConnectionCore.GetMasterForPsed(AllItems, c) is DrawingItem master && selectedIds.Contains(master.Id)))
                .ToList();
        }

        // The end of the master pipe that touches the sender; the stored side when neither does.
        private static string ResolveMasterContinuationSide(DrawingItem masterPipe, DrawingItem sender) =>
            OffPageConnectionCore.TryGetConnectedSide(masterPipe, sender, out string side) ? side : masterPipe?.ContinuationSide ?? "";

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
