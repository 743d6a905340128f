/*
 * Manages connector geometry and the anchor items that stand in for a lost connector end on a flow
 * sheet. It scrolls the view while a connection is dragged near an edge, and reroutes a connector
 * on a 20-unit grid through AStarPathfinder. Path points are stored as text in Data slot 1001 of a
 * DrawingItem. An anchor exists both as a record in AllItems and as a small Grid on FlowSheet
 * whose Tag is that record, so creating, refreshing and deleting anchors must keep the two in
 * step. Parent items keep port roles in Data slots 3–22, with each port's endpoint at slot 23 +
 * (port − 3), and connectors keep their link information in slots 381–394.
 */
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

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Moves each axis by at most one ConnectAutoScrollStep per call, and only while a
        /// connection drag is active and the pointer is within ConnectAutoScrollEdge of a viewport
        /// edge, so continuous scrolling needs repeated calls.
        /// </summary>
        private void AutoScrollWhileConnecting()
        {
            if (!isConnecting || startConnector == null || MainScrollViewer == null) return;

            Point mousePos = Mouse.GetPosition(MainScrollViewer);
            double dx = 0;
            double dy = 0;

            // The left or top test is checked first, so a viewport narrower than two edge widths
            // always scrolls toward the start.
            if (mousePos.X <= ConnectAutoScrollEdge)
                dx = -ConnectAutoScrollStep;
            else if (mousePos.X >= MainScrollViewer.ViewportWidth - ConnectAutoScrollEdge)
                dx = ConnectAutoScrollStep;

            if (mousePos.Y <= ConnectAutoScrollEdge)
                dy = -ConnectAutoScrollStep;
            else if (mousePos.Y >= MainScrollViewer.ViewportHeight - ConnectAutoScrollEdge)
                dy = ConnectAutoScrollStep;

            if (dx == 0 && dy == 0) return;

            // The largest offset is the zoomed sheet size minus the viewport, floored at 0 so a
            // sheet that fits gives no scrolling. For example, a sheet 2000 wide at zoom 0.5 in an
            // 800-wide viewport gives maxX 200, so an offset of 190 moved by a step of 20 clamps
            // to 200.
            double maxX = Math.Max(0, FlowSheet.Width * currentZoom - MainScrollViewer.ViewportWidth);
            double maxY = Math.Max(0, FlowSheet.Height * currentZoom - MainScrollViewer.ViewportHeight);
            double newX = Math.Max(0, Math.Min(MainScrollViewer.HorizontalOffset + dx, maxX));
            double newY = Math.Max(0, Math.Min(MainScrollViewer.VerticalOffset + dy, maxY));

            MainScrollViewer.ScrollToHorizontalOffset(newX);
            MainScrollViewer.ScrollToVerticalOffset(newY);
        }

        /// <summary>
        /// Returns false and changes nothing when there is no obstacle map, no path of two or more
        /// points, or no connector with this name. On success it stores the path, redraws the
        /// connector, rebuilds its label, refreshes its grid row and marks the document dirty.
        /// </summary>
        private bool DrawReroutingPath(string connName, Point startPt, Point endPt, HashSet<string> excludeConnNames)
        {
            LogAutoCaller();
            if (shapeObstacleMap == null) return false;

            // Canvas points become 20-unit cell indices by rounding, so (105, 48) gives cell (5,
            // 2). Math.Round rounds halves to even, so X = 50 (2.5) gives 2 and X = 70 (3.5) gives
            // 4.
            Point startGt = new Point((int)Math.Round(startPt.X / 20), (int)Math.Round(startPt.Y / 20));
            Point endGt = new Point((int)Math.Round(endPt.X / 20), (int)Math.Round(endPt.Y / 20));

            // Works on a clone so that clearing the two endpoint cells leaves the shared map
            // untouched; the search can then start and end on cells a shape occupies.
            bool[,] tempMap = (bool[,])shapeObstacleMap.Clone();
            tempMap[(int)startGt.X, (int)startGt.Y] = false;
            tempMap[(int)endGt.X, (int)endGt.Y] = false;

            // Starts from the segments and corners of every connector and removes those of the
            // connectors in excludeConnNames, so the named connectors' own geometry is left out of
            // what the path finder receives.
            var excludedSegments = new HashSet<ValueTuple<int, int, int, int>>(_connSegmentsAll);
            var excludedCorners = new HashSet<ValueTuple<int, int>>(_connCornersAll);
            foreach (string excludedConnName in excludeConnNames)
            {
                if (_connSegmentsByName.TryGetValue(excludedConnName, out var segments))
                    foreach (var segment in segments)
                        excludedSegments.Remove(segment);
                if (_connCornersByName.TryGetValue(excludedConnName, out var corners))
                    foreach (var corner in corners)
                        excludedCorners.Remove(corner);
            }

            List<Point> gridPoints = AStarPathfinder.FindPath(startGt, endGt, tempMap, excludedSegments, 20, excludedCorners);
            if (gridPoints == null || gridPoints.Count < 2) return false;

            // Grid points are shifted by −10 on both axes before storing, so (100, 60) is saved as
            // (90, 50).
            List<Point> localPoints = gridPoints.Select(p => new Point(p.X - 10, p.Y - 10)).ToList();

            // Matches the name against Data[2] ignoring case, and the first drawable 2D connector
            // found wins.
            DrawingItem connRef = AllItems.FirstOrDefault(i => IsDrawable2DConnector(i) && string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));
            if (connRef == null) return false;
            SetConnectorPathPoints(connRef, localPoints);

            DrawConnectorPath(connName);
            // The label is deleted before it is added again so that it is rebuilt for the new
            // path.
            DelConnectionLabel(connName);
            AddConnectionLabel(connName);
            RefreshDataGrid(connName);
            WinHelper.MarkDirty("Connector rerouting");
            return true;
        }

        /// <summary>
        /// Produces "x,y|x,y" with up to three decimals in the invariant culture, so the comma
        /// stays a separator in any locale. For example, (10.5, 20) and (30.1234, 40) give
        /// "10.5,20|30.123,40", and a null input gives "".
        /// </summary>
        private string SerializeConnectorPathPoints(IEnumerable<Point> points)
        {
            if (points == null) return "";
            return string.Join("|",
                points.Select(p =>
                    p.X.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                    p.Y.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Accepts exactly one "x,y" pair. Blank input, a wrong comma count or a number that does
        /// not parse returns false with point left at (0,0).
        /// </summary>
        private bool TryParseConnectorPathPoint(string raw, out Point point)
        {
            point = default(Point);
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var xy = raw.Split(',');
            if (xy.Length != 2) return false;

            // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
            // whitespace, but not thousands separators.
            if (!double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                return false;
            if (!double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return false;

            point = new Point(x, y);
            return true;
        }

        /// <summary>
        /// Returns an empty list when the item has no slot 1001 or that slot is blank. Malformed
        /// pairs are skipped silently, so "1,2|bad|3,4" yields two points.
        /// </summary>
        private List<Point> GetConnectorPathPoints(DrawingItem item)
        {
            var result = new List<Point>();
            if (item?.Data == null || item.Data.Count <= 1001) return result;

            string raw = item.Data[1001];
            if (string.IsNullOrWhiteSpace(raw)) return result;

            foreach (string part in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
                if (TryParseConnectorPathPoint(part.Trim(), out Point p))
                    result.Add(p);

            return result;
        }

        /// <summary>
        /// Never grows Data, so an item whose list is too short keeps no path and the call has no
        /// effect.
        /// </summary>
        private void SetConnectorPathPoints(DrawingItem item, IEnumerable<Point> points)
        {
            if (item?.Data == null || item.Data.Count <= 1001) return;
            item.Data[1001] = SerializeConnectorPathPoints(points);
        }

        /// <summary>
        /// Tests the Id prefix in Data[0]; anchors made by CreateAnchorItem have Ids starting with
        /// "ANC_", so they match.
        /// </summary>
        public static bool IsAnchorItem(DrawingItem item)
        {
            return item?.Data != null && item.Data.Count > 0 && !string.IsNullOrWhiteSpace(item.Data[0])
                                      && item.Data[0].StartsWith("ANC", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsAnchorItem, this matches the tag in Data[2] (such as "ANC-100") and scans all
        /// items on each call.
        /// </summary>
        private bool IsAnchorName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return AllItems.Any(i => IsAnchorItem(i) && string.Equals(i.Data[2], name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both shapes (SHP) and anchors (ANC) count as parents whose port slots can hold connector
        /// roles.
        /// </summary>
        private bool IsConnectorParentItem(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count == 0) return false;
            string name = item.Data[0] ?? "";
            return name.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("ANC", StringComparison.OrdinalIgnoreCase);
        }

        private string GetNextAnchorTag()
        {
            // Tags are found by a linear probe that starts at 100 and takes
            // the first "ANC-n" not yet used as a name by any item. The cost grows with the number
            // of existing anchors.
            int next = 100;
            while (AllItems.Any(i => i?.Data != null && i.Data.Count > 2 && string.Equals(i.Data[2], $"ANC-{next}", StringComparison.OrdinalIgnoreCase)))
                next++;
            return $"ANC-{next}";
        }

        /// <summary>
        /// Builds the record only; AddOrUpdateAnchorUI adds it to AllItems and to the canvas. Data
        /// has 500 slots, so slot 1001 is never available for path points.
        /// </summary>
        private DrawingItem CreateAnchorItem(string connName, bool isStart, Point anchorPoint)
        {
            var anchor = new DrawingItem { Id = "ANC_" + Guid.NewGuid().ToString("N").Substring(0, 8), Data = new List<string>(new string[500]), SheetId = _activeFlowSheetId };

            string tag = GetNextAnchorTag();
            double size = 10;
            // The 10-unit box is centred on the point, so a point at (200, 140) gives a top-left
            // of (195, 135).
            double x = anchorPoint.X - size / 2;
            double y = anchorPoint.Y - size / 2;

            anchor.Data[0] = anchor.Id;
            anchor.Data[1] = "anch01";
            anchor.Data[2] = tag;
            // Slot 3 takes the same "o"/"i" + connector-name role form that parent ports use, with
            // slot 23 as its endpoint, so TryGetEndpointFromConnectorParents finds anchors as
            // well.
            anchor.Data[3] = (isStart ? "o" : "i") + connName;

            // Slot 23 holds the centre; slots 101 and 111 hold the top-left, slots 105 and 115
            // hold the size, and slot 114 is zeroed.
            anchor.Data[23] = FormattableString.Invariant($"{anchorPoint.X:F2},{anchorPoint.Y:F2}");
            anchor.Data[101] = $"{x:F2},{y:F2}";
            anchor.Data[105] = $"{size:F2},{size:F2}";
            anchor.Data[111] = $"{x:F2},{y:F2}";
            anchor.Data[114] = "0,0";
            anchor.Data[115] = $"{size:F2},{size:F2}";
            anchor.Data[409] = "hide";
            anchor.Data[419] = "hide";

            return anchor;
        }

        /// <summary>
        /// First removes any Grid already tagged with this item, so repeated calls replace the
        /// visual instead of duplicating it. If slot 23 does not parse, it returns null after that
        /// removal, which leaves the anchor with no visual.
        /// </summary>
        private Grid AddOrUpdateAnchorUI(DrawingItem item, bool isNew)
        {
            if (item == null) return null;

            if (isNew && string.IsNullOrWhiteSpace(item.SheetId))
                AssignItemToActiveFlowSheet(item);

            foreach (var g in FlowSheet.Children.OfType<Grid>().Where(g => ReferenceEquals(g.Tag, item)).ToList())
                FlowSheet.Children.Remove(g);

            if (!TryParseConnectorPathPoint(item.Data[23], out Point anchorPoint)) return null;

            double size = 10;
            double x = anchorPoint.X - size / 2;
            double y = anchorPoint.Y - size / 2;

            // The layout slots are recomputed from the centre in slot 23 so they stay consistent
            // with it after the anchor moves.
            item.Data[101] = $"{x:F2},{y:F2}";
            item.Data[105] = $"{size:F2},{size:F2}";
            item.Data[111] = $"{x:F2},{y:F2}";
            item.Data[114] = "0,0";
            item.Data[115] = $"{size:F2},{size:F2}";

            var grid = new Grid
            {
                Width = size,
                Height = size,
                Background = Brushes.Transparent,
                Tag = item,
                ToolTip = item.Data[2]
            };

            var body = new Border
            {
                Width = size,
                Height = size,
                Background = Brushes.DimGray,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(size / 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0),
                Tag = item,
                ToolTip = "Need to connect"
            };
            // The tooltip shows the tag only while the pointer is over the body and reverts to the
            // prompt on leave.
            body.MouseEnter += (s, e) => body.ToolTip = item.Data[2];
            body.MouseLeave += (s, e) => body.ToolTip = "Need to connect";
            grid.Children.Add(body);

            Canvas.SetLeft(grid, x);
            Canvas.SetTop(grid, y);
            Panel.SetZIndex(grid, 6000);

            // Left presses go through the shared Shape_MouseDown handler, so anchors are picked
            // like shapes. Right-button events are marked handled so they do not bubble further.
            grid.PreviewMouseLeftButtonDown += Shape_MouseDown;
            grid.MouseEnter += Shape_MouseEnter;
            grid.MouseRightButtonDown += (s, e) => { e.Handled = true; };
            grid.MouseRightButtonUp += (s, e) => { e.Handled = true; };

            FlowSheet.Children.Add(grid);

            // The Contains check stops a second call with isNew from adding the record twice.
            if (isNew && !AllItems.Contains(item))
                AllItems.Add(item);

            return grid;
        }

        /// <summary>
        /// Snaps the centre, not the corner, to the nearest multiple of 20. For example, a top-left
        /// of (193, 127) with size 10 has centre (198, 132), which snaps to (200, 140) and returns
        /// (195, 135).
        /// </summary>
        private Point SnapAnchorTopLeftByCenter(double targetX, double targetY, double width, double height)
        {
            double cx = targetX + width / 2.0;
            double cy = targetY + height / 2.0;

            double snappedCx = Math.Round(cx / 20) * 20;
            double snappedCy = Math.Round(cy / 20) * 20;

            return new Point(snappedCx - (width / 2.0), snappedCy - (height / 2.0));
        }

        /// <summary>
        /// For each port role on the parent, creates an anchor at that connector end, repoints the
        /// connector's link slots to the anchor and shows the anchor. Connectors named in
        /// skipConnNames are left untouched, and the new anchors are returned.
        /// </summary>
        private List<DrawingItem> CreateAnchorsForDeletedParent(DrawingItem parentItem, HashSet<string> skipConnNames = null)
        {
            var newAnchors = new List<DrawingItem>();
            if (parentItem?.Data == null) return newAnchors;

            // Off-page connection items are scanned on ports 3–4 only; other items are scanned on
            // ports 3–22.
            int lastIndex = OBLELIX.Helpers.OffPageConnectionCore.IsOpc(parentItem)
                ? 4
                : 22;

            for (int port = 3; port <= lastIndex; port++)
            {
                string role = parentItem.Data[port];
                if (string.IsNullOrWhiteSpace(role)) continue;
                if (!role.StartsWith("o", StringComparison.OrdinalIgnoreCase) &&
                    !role.StartsWith("i", StringComparison.OrdinalIgnoreCase))
                    continue;

                bool isSource = role.StartsWith("o", StringComparison.OrdinalIgnoreCase);
                // A role of "oCON-5" means the parent is the source end of the connector "CON-5".
                string connName = role.Substring(1);
                if (string.IsNullOrWhiteSpace(connName)) continue;
                if (skipConnNames != null && skipConnNames.Contains(connName)) continue;

                var conn = AllItems.FirstOrDefault(i =>
                    i.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));
                if (conn == null) continue;

                // Port p pairs with endpoint slot 23 + (p − 3), so port 3 reads slot 23 and port
                // 22 reads slot 42. If that slot does not parse, the end of the stored path is
                // used, and a path with fewer than two points skips the port.
                string rawParentEnd = parentItem.Data[23 + (port - 3)];
                if (!TryParseConnectorPathPoint(rawParentEnd, out Point endpoint))
                {
                    var pts = GetConnectorPathPoints(conn);
                    if (pts.Count < 2) continue;
                    endpoint = isSource ? pts.First() : pts.Last();
                }

                var newAnchor = CreateAnchorItem(connName, isSource, endpoint);
                bool isPsed = OBLELIX.Helpers.OffPageConnectionCore.IsPsed(conn);
                // The source end writes slots 391 and 393, and the target end writes slots 392 and
                // 394.
                if (isSource)
                {
                    conn.Data[391] = newAnchor.Data[2];
                    conn.Data[393] = "<empty>";
                }
                else
                {
                    conn.Data[392] = newAnchor.Data[2];
                    conn.Data[394] = "<empty>";
                }

                // IsPsed connectors have slots 381–384 cleared and their remote endpoint set
                // through the off-page helper; other connectors mirror the anchor tag into slot
                // 381 or 382.
                if (isPsed)
                {
                    conn.Data[381] = "<empty>";
                    conn.Data[382] = "<empty>";
                    conn.Data[383] = "<empty>";
                    conn.Data[384] = "<empty>";
                    OBLELIX.Helpers.OffPageConnectionCore.TrySetMasterRemoteEndpointForPsed(
                        AllItems, conn, newAnchor.Data[2], "<empty>");
                }
                else if (isSource)
                {
                    conn.Data[381] = newAnchor.Data[2];
                    conn.Data[383] = "<empty>";
                }
                else
                {
                    conn.Data[382] = newAnchor.Data[2];
                    conn.Data[384] = "<empty>";
                }

                newAnchors.Add(newAnchor);
                AddOrUpdateAnchorUI(newAnchor, isNew: true);
            }

            return newAnchors;
        }

        /// <summary>
        /// Removes the anchor's visual, its entries in the grouped and paste-preview lists, and its
        /// record. An unknown name does nothing.
        /// </summary>
        private void DeleteAnchorByName(string anchorName)
        {
            if (string.IsNullOrWhiteSpace(anchorName)) return;
            var anchor = AllItems.FirstOrDefault(i => IsAnchorItem(i) && string.Equals(i.Data[2], anchorName, StringComparison.OrdinalIgnoreCase));
            if (anchor == null) return;

            foreach (var g in FlowSheet.Children.OfType<Grid>().Where(g => ReferenceEquals(g.Tag, anchor)).ToList())
                FlowSheet.Children.Remove(g);

            groupedGrids.RemoveAll(g => ReferenceEquals(g.Tag, anchor));
            previewPasteGrids.RemoveAll(g => ReferenceEquals(g.Tag, anchor));
            AllItems.Remove(anchor);
        }

        /// <summary>
        /// Deletes anchors named in slot 391 or 392 before reconnection that the new connector no
        /// longer names. For example, an old source of ANC-100 replaced by a shape name removes
        /// ANC-100. Names that are not anchors are filtered out by IsAnchorName while the old
        /// anchors still exist.
        /// </summary>
        private void RemoveUnusedAnchorsAfterReconnection(string connName, List<string> oldData, DrawingItem newConn)
        {
            if (string.IsNullOrWhiteSpace(connName) || oldData == null || newConn?.Data == null) return;

            string oldSourceAnchor = oldData.Count > 391 ? oldData[391] : "";
            string oldTargetAnchor = oldData.Count > 392 ? oldData[392] : "";
            string newSourceAnchor = newConn.Data.Count > 391 ? newConn.Data[391] : "";
            string newTargetAnchor = newConn.Data.Count > 392 ? newConn.Data[392] : "";

            var oldAnchors = new[] { oldSourceAnchor, oldTargetAnchor }
                .Where(IsAnchorName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var keepAnchors = new[] { newSourceAnchor, newTargetAnchor }
                .Where(IsAnchorName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (string anchorName in oldAnchors)
            {
                if (!keepAnchors.Contains(anchorName))
                    DeleteAnchorByName(anchorName);
            }
        }

        /// <summary>
        /// Returns the parse result of the first SHP or ANC port whose role is prefix + connName,
        /// so a matching port with an unreadable endpoint ends the search with false.
        /// </summary>
        private bool TryGetEndpointFromConnectorParents(string connName, char prefix, out Point pt)
        {
            pt = default(Point);
            string roleToken = prefix + connName;

            foreach (var item in AllItems)
            {
                if (item == null || !IsConnectorParentItem(item)) continue;

                for (int port = 3; port <= 22; port++)
                {
                    // Ports whose endpoint slot lies beyond the item's Data are skipped.
                    if (item.Data.Count <= (23 + port - 3)) continue;
                    if (!string.Equals(item.Data[port], roleToken, StringComparison.OrdinalIgnoreCase)) continue;
                    return TryParseConnectorPathPoint(item.Data[23 + port - 3], out pt);
                }
            }

            return false;
        }

        /// <summary>
        /// Touches only the canvas and AllItems; group and paste-preview lists are left as they
        /// are.
        /// </summary>
        private void RemoveAnchorItemOnly(DrawingItem anchorItem)
        {
            foreach (var g in FlowSheet.Children.OfType<Grid>().Where(g => ReferenceEquals(g.Tag, anchorItem)).ToList())
                FlowSheet.Children.Remove(g);
            AllItems.Remove(anchorItem);
        }

        /// <summary>
        /// Parents whose type in Data[1] does not start with "hexr" get "&lt;empty&gt;". On hexr
        /// parents, ellipses named "elli3" or "elli4" give "tube", and any other name, such as
        /// "elli7" or one whose number does not parse, gives "shell".
        /// </summary>
        private void SetHexrSideInfoForConnectorEnd(DrawingItem conn, DrawingItem parent, Ellipse elli, bool isStart)
        {
            int infoIndex = isStart ? 383 : 384;
            int psInfoIndex = isStart ? 393 : 394;
            string side;

            if (!parent.Data[1].StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                side = "<empty>";
            }
            else
            {
                int connectorIndex;
                bool isHexrConnector = ((elli.Name ?? "").StartsWith("elli", StringComparison.OrdinalIgnoreCase))
                    && int.TryParse(elli.Name.Substring(4), out connectorIndex)
                    && (connectorIndex == 3 || connectorIndex == 4);

                side = isHexrConnector ? "tube" : "shell";
            }

            // Slot 393 or 394 always receives the side, while slot 383 or 384 receives "<empty>"
            // for IsPsed connectors.
            conn.Data[psInfoIndex] = side;
            conn.Data[infoIndex] = OBLELIX.Helpers.OffPageConnectionCore.IsPsed(conn) ? "<empty>" : side;
        }
    }
}
