/*
 * Handles connector and shape bookkeeping on the flow sheet canvas: removing a connector's
 * visuals, showing connection ellipses on hover, the two-click start/goal connection sequence, and
 * snapping a dragged anchor onto a nearby ellipse. The routing obstacle state is kept in two
 * forms: a boolean cell grid (shapeObstacleMap, 20-unit cells) for shapes, and per-connector-name
 * segment and corner sets mirrored into shared union sets. startConnector and goalConnector carry
 * state between clicks. The anchor-drag target fields are set by UpdateAnchorDragTargetEllipse and
 * reset by ClearAnchorDragTargetEllipses. After a file is opened, the 3D obstacle cache is rebuilt
 * with shapes first and then pipes in descending diameter order.
 */
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Removes every canvas child tied to connName. It matches shapes whose DrawingItem tag is
        /// a drawable 2D connector with Data[2] equal to the name ignoring case, or elements of the
        /// listed types whose Name equals connName exactly. Because &amp;&amp; binds tighter than
        /// ||, each alternative is tested on its own.
        /// </summary>
        private void RemoveConnectorPath(string connName)
        {

            // コネクタ名に対応する全要素を削除
            foreach (var line in FlowSheet.Children.OfType<UIElement>()
                .Where(e => e is Shape s && s.Tag is DrawingItem d && IsDrawable2DConnector(d) && string.Equals(d.Data[2], connName, StringComparison.OrdinalIgnoreCase) || // paths and end marks DrawConnectorPath tags with the pipe
                            e is Line ln && (string)ln.GetValue(FrameworkElement.NameProperty) == connName || // Line
                            e is Ellipse ellipse && (string)ellipse.GetValue(FrameworkElement.NameProperty) == connName || // Ellipse
                            e is Polygon polygon && (string)polygon.GetValue(FrameworkElement.NameProperty) == connName || // Polygon
                            e is System.Windows.Shapes.Path path && (string)path.GetValue(FrameworkElement.NameProperty) == connName || // Path
                            e is Rectangle rectangle && (string)rectangle.GetValue(FrameworkElement.NameProperty) == connName || // Rectangle
                            e is TextBlock textBlock && (string)textBlock.GetValue(FrameworkElement.NameProperty) == connName || // TextBlock
                            e is Border border && (string)border.GetValue(FrameworkElement.NameProperty) == connName || // Border
                            e is Grid grid && (string)grid.GetValue(FrameworkElement.NameProperty) == connName || // Grid
                            e is Viewport3D viewport3D && (string)viewport3D.GetValue(FrameworkElement.NameProperty) == connName // Viewport3D
                            )
                .ToList())
            {
                // The matches are copied to a list first, because removing from Children while
                // enumerating it would throw.
                FlowSheet.Children.Remove(line);
            }

            // Drops this connector's segment and corner keys so later routing no longer avoids it,
            // then removes its label and data grid.
            UnmarkConnectorAsObstacle(connName);
            DelConnectionLabel(connName);
            DelDataGrid(connName, true);

        }


        /// <summary>
        /// Depth-first search in visual child order. It returns obj itself when it is a
        /// ScrollViewer, otherwise the first one found below it, or null when the subtree has none.
        /// </summary>
        private ScrollViewer? FindScrollViewer(DependencyObject obj)
        {
            if (obj is ScrollViewer sv)
                return sv;

            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }


        // 描いてあるフローシートの図形の上にカーソルが乗ったときのイベント
        public void Shape_MouseEnter(object sender, MouseEventArgs e)
        {

            // Works on the application's main window instance, and does nothing if that window is
            // not a MainWindow.
            if (System.Windows.Application.Current.MainWindow is not MainWindow mainWindow) return;
            // Only Grid shapes whose Tag holds a DrawingItem react to hover.
            if (sender is not Grid g || g.Tag is not DrawingItem item) return;

            // コネクタ編集モードでは表テーブルとコネクタ枠を出さない
            if (mainWindow.IsConnectorRouteEditMode())
            {
                mainWindow.HideHoverTable();
                mainWindow.HideAllShapeConnectorEllipsesOnly();
                return;
            }

            // 表テーブル表示
            if (mainWindow.isConnecting == false)
            {
                // Outside connecting mode, hovering shows the data table only and leaves the
                // ellipses as they are.
                mainWindow.StartHoverTable(item, g);
                return;
            }

            // 表テーブル非表示
            mainWindow.HideHoverTable();

            // =================================================================================================================
            // この図形内のコネクタ枠の Ellipse の表示切替（結線元の図形自身には出さない）
            // =================================================================================================================
            bool isStart = mainWindow.startConnector == null;
            // True when the already chosen start ellipse sits in this grid, so the source shape
            // shows no ellipses and cannot be connected to itself.
            bool hoverIsOtgAsSource = mainWindow.startConnector?.Parent == g;
            bool isAnyEllipseVisible = false;
            foreach (Ellipse ellipse in g.Children.OfType<Ellipse>())
            {
                // isStart lets CanUseOpcEllipse judge the ellipse as a start or a goal, depending
                // on whether a start has been picked yet.
                bool show = !hoverIsOtgAsSource &&
                    Helpers.OffPageConnectionCore.CanUseOpcEllipse(item, ellipse.Name, isStart);
                ellipse.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                if (show)
                    isAnyEllipseVisible = true;
            }
            // Records the grid only when at least one of its ellipses was made visible; otherwise
            // clears it to null.
            mainWindow.activeGridWithVisibleConnector = isAnyEllipseVisible ? g : null;
        }


        // 描いてあるフローシート上の図形のコネクタのイベント
        private void ShapeConnector_MouseLeftButtonDown(object sender, MouseButtonEventArgs ev)
        {

            // 結線モード以外・コネクタ編集モードでは何もしない
            if (!isConnecting || IsConnectorRouteEditMode()) return;

            // Each connection ellipse stores its owning Grid in Tag, and that Grid's Tag holds the
            // DrawingItem.
            if (sender is not Ellipse elli || elli.Tag is not Grid grid) return;

            if (grid.Tag is not DrawingItem item)
            {
                // The click is still marked handled so it does not bubble to the canvas, even
                // though it is ignored.
                ev.Handled = true;
                return;
            }

            // 使用できないコネクタ枠は結線に使わない
            bool isStart = startConnector == null;
            if (!OffPageConnectionCore.CanUseOpcEllipse(item, elli.Name, isStart))
            {
                ev.Handled = true;
                return;
            }

            // Two-click sequence: the first click stores the start ellipse and attaches the
            // preview handler. The second stores the goal, finalizes the preview, removes the
            // temporary lines, detaches the handler, and resets both fields, so the next click
            // starts a new connection.
            if (startConnector == null)
            {
                // =======================================================================
                // 配線起点モードへ
                // =======================================================================
                startConnector = elli;
                FlowSheet.MouseMove += FlowSheet_DrawPreviewPath;
            }
            else if (goalConnector == null)
            {
                // =======================================================================
                // 配線終点モードへ
                // =======================================================================
                goalConnector = elli;

                // 終点の中心座標でプレビューを確定
                Point finalpoint = goalConnector.TranslatePoint(new Point(goalConnector.Width / 2, goalConnector.Height / 2), FlowSheet);
                // The final preview is drawn to the goal's centre before the temporary preview
                // lines are removed.
                DrawPreviewPath(finalpoint, isFinal: true);

                // プレビュー線のクリア
                foreach (var line in previewPathLines)
                {
                    FlowSheet.Children.Remove(line);
                }
                previewPathLines.Clear();

                // Detaching here stops the preview handler from running on later mouse moves once
                // both ends are chosen.
                FlowSheet.MouseMove -= FlowSheet_DrawPreviewPath;

                // マウスキャプチャが残っていたら解除
                if (FlowSheet.IsMouseCaptured)
                {
                    FlowSheet.ReleaseMouseCapture();
                }

                startConnector = null;
                goalConnector = null;

            }

            // Marked handled in both branches so the canvas does not also process this click.
            ev.Handled = true;
        }


        /// <summary>
        /// Uses the declared Width and Height to find the centre, then translates it into FlowSheet
        /// coordinates.
        /// </summary>
        private Point GetEllipseCenterOnFlowSheet(Ellipse elli)
        {
            return elli.TranslatePoint(new Point(elli.Width / 2, elli.Height / 2), FlowSheet);
        }

        /// <summary>
        /// Hides every ellipse in every top-level Grid and restores the default blue fill, undoing
        /// the orange highlight, then forgets the current target.
        /// </summary>
        private void ClearAnchorDragTargetEllipses()
        {
            foreach (Grid g in FlowSheet.Children.OfType<Grid>())
            {
                foreach (Ellipse el in g.Children.OfType<Ellipse>())
                {
                    el.Visibility = Visibility.Hidden;
                    el.Fill = (Brush)new BrushConverter().ConvertFromString("#3B9BE5")!;
                }
            }
            _anchorDragTargetEllipse = null!;
            _anchorDragTargetGrid = null!;
        }

        /// <summary>
        /// Shows the allowed ellipses of the shape under the mouse and picks the closest one within
        /// the attract radius as the drop target. It returns true only when a target was chosen.
        /// </summary>
        private bool UpdateAnchorDragTargetEllipse(Point mousePt, Grid movingAnchorGrid)
        {
            // The target is reset on each call, so nothing stale remains when no ellipse is in
            // range.
            _anchorDragTargetEllipse = null!;
            _anchorDragTargetGrid = null!;

            if (movingAnchorGrid.Tag is not DrawingItem movingAnchorItem) return false;
            // Anchor Data[3] encodes role plus connector name: for example, "oX1" is an output
            // anchor of connector X1 and "iX1" an input anchor.
            string? data3 = movingAnchorItem.Data.ElementAtOrDefault(3) ?? "";
            bool movingIsOutput = data3.StartsWith("o", StringComparison.OrdinalIgnoreCase);
            bool movingIsInput = data3.StartsWith("i", StringComparison.OrdinalIgnoreCase);
            if (!movingIsOutput && !movingIsInput) return false;

            string movingConnName = data3.Length > 1 ? data3.Substring(1) : "";
            // 移動中のアンカーがつながるコネクタ本体
            DrawingItem? movingConn = AllItems.FirstOrDefault(item =>
                item?.Data != null && item.Data.Count > 2 &&
                item.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Data[2], movingConnName, StringComparison.OrdinalIgnoreCase));
            // Without a connector item whose Data[2] matches the name, no target can be validated.
            if (movingConn == null) return false;

            // The radius never drops below 12 and grows when zoomed out. At zoom 1 it is 12, at
            // 0.5 it is 24, and at 2 it is max(12, 6) = 12.
            double attractRadius = Math.Max(12.0, 12.0 / currentZoom);
            double bestDist = double.MaxValue;

            foreach (Grid g in FlowSheet.Children.OfType<Grid>())
            {
                if (ReferenceEquals(g, movingAnchorGrid)) continue;
                // Other anchors and untagged grids are never targets, and the anchor being dragged
                // is skipped above.
                if (g.Tag is not DrawingItem target || IsAnchorItem(target)) continue;

                // Bounds come from the Canvas position and the rendered size, so a shape's
                // ellipses are considered only while the mouse is over that shape.
                Rect itemRect = new Rect(
                    Canvas.GetLeft(g), Canvas.GetTop(g),
                    g.ActualWidth, g.ActualHeight);
                bool mouseInside = itemRect.Contains(mousePt);

                foreach (Ellipse ell in g.Children.OfType<Ellipse>())
                {
                    bool allowed = true;

                    // オフページコネクタは使用可能な枠・対になるコネクタとの整合を確認
                    if (OffPageConnectionCore.IsOpc(target))
                    {
                        // An output anchor is checked as a start end and an input anchor as a goal
                        // end.
                        bool canUse = OffPageConnectionCore.CanUseOpcEllipse(target, ell.Name, movingIsOutput);
                        bool roleMatch;
                        // An output anchor may land only on an OPCR whose pair id equals that of a
                        // PSED connector that has a master. An input anchor may land only from a
                        // physical pipe onto a non-OPCR.
                        if (movingIsOutput)
                        {
                            roleMatch = OffPageConnectionCore.IsPsed(movingConn) &&
                                        OffPageConnectionCore.IsOpcr(target) &&
                                        !string.IsNullOrWhiteSpace(movingConn.OpcPairId) &&
                                        string.Equals(movingConn.OpcPairId, target.OpcPairId, StringComparison.OrdinalIgnoreCase) &&
                                        OffPageConnectionCore.GetMasterForPsed(AllItems, movingConn) != null;
                        }
                        else
                        {
                            roleMatch = OffPageConnectionCore.IsPhysicalPipe(movingConn) &&
                                        !OffPageConnectionCore.IsOpcr(target);
                        }
                        DrawingItem? visualConn = OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, target);
                        // If the OPC already has a visual connector, only that same connector may
                        // attach to it.
                        bool sameConn = visualConn == null || ReferenceEquals(visualConn, movingConn);
                        allowed = canUse && roleMatch && sameConn;
                    }

                    // For non-OPC shapes, every ellipse is shown while the mouse is inside the
                    // shape.
                    ell.Visibility = mouseInside && allowed ? Visibility.Visible : Visibility.Hidden;
                    ell.Fill = (Brush)new BrushConverter().ConvertFromString("#3B9BE5")!;

                    if (!mouseInside || !allowed) continue;

                    // 吸着半径内で最も近いエリプスを候補にする
                    Point elliPt = GetEllipseCenterOnFlowSheet(ell);
                    double dist = (mousePt - elliPt).Length;
                    // The comparison is strict, so on equal distances the ellipse found first
                    // stays the target.
                    if (dist < attractRadius && dist < bestDist)
                    {
                        bestDist = dist;
                        _anchorDragTargetEllipse = ell;
                        _anchorDragTargetGrid = g;
                    }
                }
            }

            if (_anchorDragTargetEllipse is null) return false;

            // The chosen ellipse is shown in orange to mark it as the snap target.
            _anchorDragTargetEllipse.Visibility = Visibility.Visible;
            _anchorDragTargetEllipse.Fill = Brushes.Orange;
            return true;
        }


        /// <summary>
        /// Marks the cells covered by the shape in shapeObstacleMap, using 20-unit cells, so
        /// connector routing goes around it.
        /// </summary>
        public void MarkShapeAsObstacle(Grid grid)
        {
            if (grid.Tag is not DrawingItem item)
                return;

            double spacing = 20.0;

            // Data[101] = 位置（左上座標 x,y）
            double marginX = 0, marginY = 0;
            // Data[101] holds "x,y". If x fails to parse, TryParse leaves it 0 and y is not read,
            // so the origin falls back to 0,0.
            string[]? pos = item.Data[101]?.Split(',');
            if (pos != null && pos.Length == 2 && pos[0] != null && pos[1] != null &&
                double.TryParse(pos[0], NumberStyles.Float, CultureInfo.InvariantCulture, out marginX))
            {
                double.TryParse(pos[1], NumberStyles.Float, CultureInfo.InvariantCulture, out marginY);
            }

            // Data[105] = 幅,高さ
            double w = 0, h = 0;
            // Data[105] holds "width,height". Missing or malformed sizes leave 0, so the box is
            // only the padding.
            string? size = item.Data[105];
            if (size != null)
            {
                string[] wh = size.Split(',');
                if (wh.Length == 2 && double.TryParse(wh[0], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                    double.TryParse(wh[1], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
            }

            // 余白として周囲に1マス分ずつ広げる
            double boxWidth = w + 2 * spacing;
            // Padding adds two cells to each dimension, but the origin is not moved, so the box
            // extends right and down from the position.
            double boxHeight = h + 2 * spacing;

            // Data[106] が "V" で始まる場合は縦向きとして幅と高さを入れ替える
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                // Applied after the padding; the swap gives the same box either way because both
                // sides got equal padding.
                double tmp = boxHeight;
                boxHeight = boxWidth;
                boxWidth = tmp;
            }

            // グリッド座標に変換（外周1マスは障害物にしない）
            int gridX1 = (int)(marginX / spacing) + 1;
            int gridY1 = (int)(marginY / spacing) + 1;
            // Example: position 100,60 and size 80,40 give a 120×80 box. gridX1 = 5+1 = 6, gridY1
            // = 3+1 = 4, gridX2 = 11−1 = 10, gridY2 = 7−1 = 6, so cells 6..10 by 4..6 are marked.
            int gridX2 = (int)((marginX + boxWidth) / spacing) - 1;
            int gridY2 = (int)((marginY + boxHeight) / spacing) - 1;

            // The first dimension is indexed by x and the second by y.
            int rows = shapeObstacleMap.GetLength(0);
            int cols = shapeObstacleMap.GetLength(1);

            // 範囲内のセルを障害物としてマーク
            for (int gx = gridX1; gx <= gridX2; gx++)
            {
                for (int gy = gridY1; gy <= gridY2; gy++)
                {
                    // Cells outside the map are skipped, so shapes partly off the grid are clipped
                    // rather than failing.
                    if (gx >= 0 && gx < rows && gy >= 0 && gy < cols)
                    {
                        shapeObstacleMap[gx, gy] = true;
                    }
                }
            }

        }


        /// <summary>
        /// Clears the shape's cells and any obstacle rectangles drawn in them, using the same
        /// position, size and orientation rules as MarkShapeAsObstacle.
        /// </summary>
        public void UnmarkShapeAsObstacle(Grid grid)
        {
            if (grid.Tag is not DrawingItem item)
                return;

            double spacing = 20.0;

            // Data[101] = 位置（左上座標 x,y）
            double marginX = 0, marginY = 0;
            string[]? pos = item.Data[101]?.Split(',');
            if (pos != null && pos.Length == 2 && pos[0] != null && pos[1] != null &&
                double.TryParse(pos[0], NumberStyles.Float, CultureInfo.InvariantCulture, out marginX))
            {
                double.TryParse(pos[1], NumberStyles.Float, CultureInfo.InvariantCulture, out marginY);
            }

            // Data[105] = 幅,高さ
            double w = 0, h = 0;
            string? size = item.Data[105];
            if (size != null)
            {
                string[] wh = size.Split(',');
                if (wh.Length == 2 && double.TryParse(wh[0], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                    double.TryParse(wh[1], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
            }

            double boxWidth = w + 2 * spacing;
            double boxHeight = h + 2 * spacing;

            // Data[106] が "V" で始まる場合は縦向きとして幅と高さを入れ替える
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                double tmp = boxHeight;
                boxHeight = boxWidth;
                boxWidth = tmp;
            }

            // グリッド座標に変換（外周も含めてクリア）
            int gridX1 = (int)(marginX / spacing);
            // No inset here: the same example clears cells 5..11 by 3..7, one ring wider than what
            // was marked. Any cell in range is cleared no matter which shape marked it.
            int gridY1 = (int)(marginY / spacing);
            int gridX2 = (int)((marginX + boxWidth) / spacing);
            int gridY2 = (int)((marginY + boxHeight) / spacing);

            int rows = shapeObstacleMap.GetLength(0);
            int cols = shapeObstacleMap.GetLength(1);

            // シェイプ範囲内のセルをクリア
            for (int gx = gridX1; gx <= gridX2; gx++)
            {
                for (int gy = gridY1; gy <= gridY2; gy++)
                {
                    if (gx < 0 || gx >= rows || gy < 0 || gy >= cols)
                        continue;

                    shapeObstacleMap[gx, gy] = false;

                    // 塗り潰しタグの矩形も削除
                    string tag = $"obs_{gx}_{gy}";
                    var rect = FlowSheet.Children
                        .OfType<Rectangle>()
                        .FirstOrDefault(r => r.Tag as string == tag);

                    if (rect != null)
                        FlowSheet.Children.Remove(rect);
                }
            }
        }


        /// <summary>
        /// Rebuilds this connector's segment and corner keys from its current path points,
        /// replacing any earlier entry for the same name.
        /// </summary>
        public void MarkConnectorAsObstacle(DrawingItem connItem)
        {
            if (connItem?.Data == null) return;
            // This prefix check is case-sensitive, unlike the other CON checks in this partial.
            if (!connItem.Data[0].StartsWith("CON")) return;

            string connName = connItem.Data[2];
            if (string.IsNullOrWhiteSpace(connName)) return;

            // 既に登録済みなら一度削除してから再登録（パス再計算後の更新）
            UnmarkConnectorAsObstacle(connName);

            // The sets are built first and are stored only after the path proves long enough.
            var newSegs = new HashSet<(int, int, int, int)>();
            var newCorners = new HashSet<(int, int)>();

            List<Point> path = GetConnectorPathPoints(connItem);
            // By this point the old entry is already gone, so a path with fewer than two points
            // leaves the connector with no obstacle keys.
            if (path.Count < 2) return;

            // 各セグメントを両方向のキーで障害物登録
            for (int i = 0; i < path.Count - 1; i++)
            {
                var p1 = path[i];
                var p2 = path[i + 1];
                // Points map to cells by truncating /20. A segment from 45,10 to 45,90 becomes
                // (2,0,2,4), and its reverse (2,4,2,0) is also stored so lookups match either
                // direction of travel.
                int x1 = (int)(p1.X / 20.0);
                int y1 = (int)(p1.Y / 20.0);
                int x2 = (int)(p2.X / 20.0);
                int y2 = (int)(p2.Y / 20.0);
                newSegs.Add((x1, y1, x2, y2));
                newSegs.Add((x2, y2, x1, y1));
            }

            // コーナー（折れ点）の登録：前後の移動量が変わる頂点
            for (int i = 1; i < path.Count - 1; i++)
            {
                var prev = path[i - 1];
                var curr = path[i];
                var next = path[i + 1];

                // A vertex counts as a corner when the step into it differs from the step out. For
                // 0,0 → 40,0 → 40,60 the steps are (40,0) and (0,60), giving corner cell (2,0).
                // Collinear points with unequal spacing also count.
                if (next.X - curr.X != curr.X - prev.X || next.Y - curr.Y != curr.Y - prev.Y)
                {
                    int cx = (int)(curr.X / 20.0);
                    int cy = (int)(curr.Y / 20.0);
                    newCorners.Add((cx, cy));
                }
            }

            // 辞書と集合に反映
            _connSegmentsByName[connName] = newSegs;
            _connCornersByName[connName] = newCorners;
            // The union sets hold each key once, so a key shared by two connectors is removed from
            // the union when either one is unmarked.
            foreach (var key in newSegs) _connSegmentsAll.Add(key);
            foreach (var key in newCorners) _connCornersAll.Add(key);
        }

        /// <summary>
        /// Takes this name's keys out of the union sets, then drops its dictionary entries. Unknown
        /// or blank names do nothing.
        /// </summary>
        public void UnmarkConnectorAsObstacle(string connName)
        {
            if (string.IsNullOrWhiteSpace(connName)) return;

            if (_connSegmentsByName.TryGetValue(connName, out var segs))
            {
                foreach (var key in segs)
                    _connSegmentsAll.Remove(key);
                _connSegmentsByName.Remove(connName);
            }

            if (_connCornersByName.TryGetValue(connName, out var corners))
            {
                foreach (var key in corners)
                    _connCornersAll.Remove(key);
                _connCornersByName.Remove(connName);
            }
        }



        /// <summary>
        /// Rebuilds the 3D obstacle cache from the loaded items. The cache is invalidated and the
        /// routing grid set up first, then every SHP shape is registered, then the prli/prnn pipes.
        /// </summary>
        private void Rebuild3DObstacleCacheAfterFileOpen()
        {
            Shape3DRenderer.ObstacleManager.InvalidateAll();
            AppSettings.Configure3DRoutingGridFromProject(false);

            foreach (DrawingItem? shpItem in AllItems
                         .Where(x => x?.Data != null && x.Data.Count > 2 &&
                                     x.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                // Each shape's geometry and obstacle are registered in the 3D cache.
                Shape3DRenderer.RenderShapeGeometryAndObstacle(null, null, shpItem!, AllItems, false, false);
            }

            foreach (DrawingItem? conn in AllItems
                         .Where(x => x?.Data != null && x.Data.Count > 2 &&
                                     x.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                                     (x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                                      x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)))
                         .OrderByDescending(GetPipeSortDiameterFor3DCache)
                         .ThenBy(x => x.Data[2])
                         .ToList())
            {
                // Pipes are registered largest diameter first, with ties ordered by connector
                // name, so registration order does not depend on list order.
                Connector3DRenderer.RegisterPipeObstacleFromSavedPathOnly(AllItems, conn!, false);
            }
        }

        /// <summary>
        /// Reads the pipe diameter from Data[122] for sorting. It returns 0 when the data is
        /// missing or short, the value is blank or "&lt;empty&gt;", or it cannot be parsed.
        /// </summary>
        private static double GetPipeSortDiameterFor3DCache(DrawingItem? item)
        {
            if (item?.Data == null || item.Data.Count <= 122)
            {
                return 0;
            }

            string diameter = item.Data[122]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(diameter) || diameter == "<empty>")
            {
                return 0;
            }

            // Invariant culture is tried first. "1,5" fails there because Float does not allow
            // thousands separators, and then parses as 1.5 under a current culture that uses a
            // decimal comma.
            if (double.TryParse(diameter,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value))
            {
                return value;
            }

            return double.TryParse(diameter,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value)
                ? value
                : 0;
        }


    }
}
