/*
 * Places, rotates and flips flowsheet shapes, and handles the window's keyboard shortcuts.
 * GeneratePreviewInfo turns a mouse position into a snapped, sheet-clamped top-left and reports
 * whether the shape body would overlap another non-connector grid. The rotate and flip methods
 * follow one sequence: back up the item, update its rotation or mirror field, remove its grid,
 * recompute the channel points in Data[23..42] around the old position, advance the state in
 * Data[106] through StateTransitionTable, then rebuild the grid and reroute pipes. If rerouting
 * fails they restore the backup. MainWindow_KeyDown sends function keys, Delete and Ctrl shortcuts
 * to these and other handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Helpers;
using OBLELIX.Models;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using static OBLELIX.Models.DrawingItem;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the snapped top-left of the outer box, the shape body rectangle inside it, and a
        /// collision flag. Anchor items get no margin; others get 20 on every side. When an
        /// existing grid is moved, its size comes from its Data[115] "w,h", or else from the grid's
        /// own size. New shapes take their size from the resolved shape definition. If no
        /// definition resolves, it returns an empty rect flagged as colliding.
        /// </summary>
        private (Point topLeft, Rect bounds, bool collision) GeneratePreviewInfo(string shapeType, Point mousePos, UIElement originalElement = null, List<Grid> ignoreList = null, string? userShapeId = null)
        {
            bool isAnchor = (originalElement as Grid)?.Tag is DrawingItem di && IsAnchorItem(di);
            double extra = isAnchor ? 0 : 20;
            // With no element being moved there is no grab point, so the stored drag offset is
            // reset to zero.
            if (originalElement == null) dragOffset = new Point(0, 0);
            double mouseX = mousePos.X;
            double mouseY = mousePos.Y;
            // Group moves and paste previews use the mouse position as is; only other drags
            // subtract dragOffset.
            if (!(isGroupMoving || isPastePreviewing))
            {
                mouseX -= dragOffset.X;
                mouseY -= dragOffset.Y;
            }
            double w = 0, h = 0;
            // _shapeDefinitions 중에서 shapeType에 맞는 ShapeDefinition 찾기
            if (originalElement is Grid grid && grid.Tag is DrawingItem di2)
            {
                // Data[115] is read only if the list is long enough. If it is missing or
                // malformed, the grid's explicit Width/Height is used instead, or
                // ActualWidth/ActualHeight when those are NaN or not positive.
                var placedSizeStr = di2.Data.Count > 115 ? di2.Data[115] : null;
                var parts = placedSizeStr?.Split(',');
                if (parts != null && parts.Length == 2 &&
                    double.TryParse(parts[0], out double pw) &&
                    double.TryParse(parts[1], out double ph))
                {
                    w = pw;
                    h = ph;
                }
                else
                {
                    w = (double.IsNaN(grid.Width) || grid.Width <= 0) ? grid.ActualWidth : grid.Width;
                    h = (double.IsNaN(grid.Height) || grid.Height <= 0) ? grid.ActualHeight : grid.Height;
                }
            }
            else
            {
                if (!TryResolveShapeDefinition(shapeType, userShapeId, out var sampleDef, out _))
                    return (new Point(0, 0), new Rect(), true);
                w = sampleDef.Width;
                h = sampleDef.Height;
            }
            // A zero or negative size is forced to 10, so the clamp and the intersection test
            // still work on a non-empty box.
            if (w <= 0) w = 10;
            if (h <= 0) h = 10;
            double gx, gy;
            if (isAnchor)
            {
                // Anchors are snapped by their centre through SnapAnchorTopLeftByCenter instead of
                // plain rounding of the top-left.
                var snapped = SnapAnchorTopLeftByCenter(mouseX, mouseY, w, h);
                gx = snapped.X;
                gy = snapped.Y;
            }
            else
            {
                // Other shapes snap to the nearest grid multiple. With gridSize 10, a mouse X of
                // 37 rounds to 40 and 34 rounds to 30.
                gx = Math.Round(mouseX / gridSize) * gridSize;
                gy = Math.Round(mouseY / gridSize) * gridSize;
            }



            // Clamping uses the margin-inclusive size, so the whole outer box stays within the
            // limits read from UserSetItem.Data[104] and [105]. For example, an X limit of 1000, w
            // 100 and margin 20 give a largest gx of 860.
            var totalW = w + extra * 2;
            var totalH = h + extra * 2;

            gx = Math.Max(0, Math.Min(gx, double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]) - totalW));
            gy = Math.Max(0, Math.Min(gy, double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]) - totalH));

            // The tested rectangle is the shape body, offset inward by the margin, not the outer
            // box.
            Rect previewRect = new Rect(gx + extra, gy + extra, w, h);
            // The element being moved, connector grids and anything in ignoreList are skipped. A
            // single intersection with any remaining grid's bounds sets the collision flag.
            bool collision = FlowSheet.Children.OfType<Grid>()
                          .Where(g => g != originalElement && (g.Tag as DrawingItem is { } di && !IsConnectorItem(di)))
                          .Where(g => ignoreList == null || !ignoreList.Contains(g))
                          .Any(g => previewRect.IntersectsWith(GetBounds(g)));
            return (new Point(gx, gy), previewRect, collision);
        }
        /// <summary>
        /// Turns an item 90 degrees clockwise in its data and rebuilds its grid. It returns with no
        /// change if the grid's Tag is not a DrawingItem.
        /// </summary>
        private void RotateRightGrid(Grid grid)
        {
            var item = grid.Tag as DrawingItem;
            if (item == null) return;
            // The backup is taken before any field changes, so RestoreBackup can undo the whole
            // rotation when rerouting fails.
            BackUpBeforeDraw(item.Data[2]);
            double oldX = 0, oldY = 0;
            // Data[101] holds the old top-left as "x,y". Any part that does not parse ends up 0.
            var pointStr = item.Data[101]?.Split(',');
            if (pointStr != null && pointStr.Length == 2)
            {
                if (double.TryParse(pointStr[0], out oldX) && double.TryParse(pointStr[1], out oldY)) { }
            }
            double margin = 20;
            double rotation = 0;
            var rotationStr = item.Data[102];
            if (rotationStr != null && double.TryParse(rotationStr, out double rotval))
                rotation = rotval;
            // Data[102] advances by 90, or by 270 when the Data[103] flag is "true". For example,
            // 300 becomes 30 unmirrored and 210 mirrored.
            if (item.Data[103]?.ToLower() != "true")
                item.Data[102] = ((rotation + 90) % 360).ToString("F0");
            else
                item.Data[102] = ((rotation + 270) % 360).ToString("F0");
            var shapeName = item.Data[1];
            if (!TryResolveShapeDefinition(item, out var shapeDef, out var userShape)) return;
            // Both Data[105] and Data[115] must hold "w,h" here, because double.Parse throws on
            // anything else.
            var size_ = item.Data[105].Split(',');
            double oldW = double.Parse(size_[0]);
            double oldH = double.Parse(size_[1]);

            var placedSize = item.Data[115].Split(',');
            double newW = double.Parse(placedSize[0]);
            double newH = double.Parse(placedSize[1]);
            // Only the first grid tagged with this item is removed and unmarked as an obstacle;
            // AddOrUpdateShapeUI creates its replacement later.
            foreach (var child in FlowSheet.Children.OfType<Grid>().ToList())
            {
                if (child.Tag == item)
                {
                    FlowSheet.Children.Remove(child);
                    UnmarkShapeAsObstacle(child);
                    break;
                }
            }
            // Up to 20 channel points in Data[23..42] are turned about the body origin (oldX+20,
            // oldY+20): a relative (dx, dy) becomes (newH - dy, dx). With newH 40, a point at dx
            // 10, dy 0 moves to dx 40, dy 10. Blank or unparseable entries are skipped, and valid
            // points are written back packed from Data[23].
            int pointStart = 23;
            int nextIdx = 0;
            for (int i = 0; i < 20; i++)
            {
                var ptStr = item.Data[pointStart + i];
                if (string.IsNullOrWhiteSpace(ptStr)) continue;
                var pair = ptStr.Split(',');
                if (pair.Length == 2 &&
                    double.TryParse(pair[0], out double px) &&
                    double.TryParse(pair[1], out double py))
                {
                    double dx = px - oldX - margin;
                    double dy = py - oldY - margin;
                    double ndy = newH - dy;
                    double ndx = (dx);
                    double newX = oldX + ndy + margin;
                    double newY = oldY + ndx + margin;
                    // ndx, ndy는 회전된 상대 좌표
                    // newW, newH는 회전 후 크기
                    item.Data[pointStart + nextIdx] = $"{newX:F2},{newY:F2}";
                    nextIdx++;
                }
            }
            // Data[106] is the orientation state, and the RotateR90 entry for it gives the next
            // state. If no entry exists, an error is shown and the method returns.
            if (DrawingItem.StateTransitionTable.TryGetValue(item.Data[106], out var shapeTable) &&
                shapeTable.TryGetValue(DrawingItem.ActionType.RotateR90, out var nextState))
            {
                item.Data[106] = nextState;
            }
            else
            {
                MessageBox.Show($"No Rotate90 transition found in the state transition table: {item.Data[106]} → Rotate90", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // States starting with "V" get a swapped placed size and a shift of half the
            // width-height difference in Data[111] and Data[114]. For example, oldW 80 and oldH 40
            // shift X by -20 and Y by +20 and store "40.00,80.00" in Data[115]. Other states get
            // the unshifted origin, a zero offset and the original size.
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                var offX = oldX - (oldW - oldH) / 2;
                var offY = oldY + (oldW - oldH) / 2;
                item.Data[111] = $"{offX:F2},{offY:F2}";
                item.Data[114] = $"{-(oldW - oldH) / 2:F2},{(oldW - oldH) / 2:F2}";
                item.Data[115] = $"{oldH:F2},{oldW:F2}";
            }
            else
            {
                item.Data[111] = $"{oldX}, {oldY}";
                item.Data[114] = $"{0}, {0}";
                item.Data[115] = $"{oldW:F2},{oldH:F2}";

            }
            // The definition is resolved again after the state change. Then the grid, the label
            // and the pressure data grid are rebuilt or refreshed for the item's name in Data[2].
            if (TryResolveShapeDefinition(item, out var newshapeDef, out userShape))
            {
                var newGrid = AddOrUpdateShapeUI(item, newshapeDef, false);
                DelShapeLabel(item.Data[2]);
                AddShapeLabel(item.Data[2], false);
                RefreshPressureDataGrid(item.Data[2]);
                selectedElement = newGrid;
                // If connected pipes cannot be rerouted, the backup from the start is restored and
                // the selection cleared. Otherwise the preview box follows the new grid and the
                // document is marked dirty.
                if (!UpdateLinesAfterShapeMove(item.Data[2]))
                {
                    MessageBox.Show("After rotating the block, the pipe path could not be found. The block will be restored to its original position.", "Rerouting Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RestoreBackup();
                    selectedElement = null;
                    return;
                }
                UpdatePreviewBox(selectedElement);
                WinHelper.MarkDirty("Shape Rotating");
            }
        }

        /// <summary>
        /// Counter-clockwise counterpart of RotateRightGrid. It uses the RotateL90 transition and
        /// maps points from (dx, dy) to (dy, newW - dx) around the body origin. Backup, grid
        /// removal, the size swap for "V" states and rollback on failed rerouting work the same way
        /// as in the clockwise path.
        /// </summary>
        private void RotateLeftGrid(Grid grid)
        {
            var item = grid.Tag as DrawingItem;
            if (item == null) return;
            BackUpBeforeDraw(item.Data[2]);
            double oldX = 0, oldY = 0;
            var pointStr = item.Data[101]?.Split(',');
            if (pointStr != null && pointStr.Length == 2)
            {
                if (double.TryParse(pointStr[0], out oldX) && double.TryParse(pointStr[1], out oldY)) { }
            }
            double margin = 20;
            double rotation = 0;
            var rotationStr = item.Data[102];
            if (rotationStr != null && double.TryParse(rotationStr, out double rotval))
                rotation = rotval;
            // Data[102] advances by 270, or by 90 when Data[103] is "true". For example, 0 becomes
            // 270 unmirrored and 90 mirrored.
            if (item.Data[103]?.ToLower() != "true")
                item.Data[102] = ((rotation + 270) % 360).ToString("F0");
            else
                item.Data[102] = ((rotation + 90) % 360).ToString("F0");
            var shapeName = item.Data[1];
            if (!TryResolveShapeDefinition(item, out var shapeDef, out var userShape)) return;
            var size_ = item.Data[105].Split(',');
            double oldW = double.Parse(size_[0]);
            double oldH = double.Parse(size_[1]);

            var placedSize = item.Data[115].Split(',');
            double newW = double.Parse(placedSize[0]);
            double newH = double.Parse(placedSize[1]);
            foreach (var child in FlowSheet.Children.OfType<Grid>().ToList())
            {
                if (child.Tag == item)
                {
                    FlowSheet.Children.Remove(child);
                    UnmarkShapeAsObstacle(child);
                    break;
                }
            }
            int pointStart = 23;
            int nextIdx = 0;
            for (int i = 0; i < 20; i++)
            {
                var ptStr = item.Data[pointStart + i];
                if (string.IsNullOrWhiteSpace(ptStr)) continue;
                var pair = ptStr.Split(',');
                if (pair.Length == 2 &&
                    double.TryParse(pair[0], out double px) &&
                    double.TryParse(pair[1], out double py))
                {
                    double dx = px - oldX - margin;
                    double dy = py - oldY - margin;
                    // With newW 80, a point at dx 10, dy 0 moves to dx 0, dy 70.
                    double ndy = (dy);
                    double ndx = newW - dx;
                    double newX = oldX + ndy + margin;
                    double newY = oldY + ndx + margin;
                    // ndx, ndy는 회전된 상대 좌표
                    // newW, newH는 회전 후 크기
                    item.Data[pointStart + nextIdx] = $"{newX:F2},{newY:F2}";
                    nextIdx++;
                }
            }
            if (DrawingItem.StateTransitionTable.TryGetValue(item.Data[106], out var shapeTable) &&
                shapeTable.TryGetValue(DrawingItem.ActionType.RotateL90, out var nextState))
            {
                item.Data[106] = nextState;
            }
            else
            {
                MessageBox.Show($"No Rotate90 transition found in the state transition table: {item.Data[106]} → Rotate -90", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                var offX = oldX - (oldW - oldH) / 2;
                var offY = oldY + (oldW - oldH) / 2;
                item.Data[111] = $"{offX:F2},{offY:F2}";
                item.Data[114] = $"{-(oldW - oldH) / 2:F2},{(oldW - oldH) / 2:F2}";
                item.Data[115] = $"{oldH:F2},{oldW:F2}";
            }
            else
            {
                item.Data[111] = $"{oldX}, {oldY}";
                item.Data[114] = $"{0}, {0}";
                item.Data[115] = $"{oldW:F2},{oldH:F2}";

            }
            if (TryResolveShapeDefinition(item, out var newshapeDef, out userShape))
            {
                var newGrid = AddOrUpdateShapeUI(item, newshapeDef, false);
                DelShapeLabel(item.Data[2]);
                AddShapeLabel(item.Data[2], false);
                RefreshPressureDataGrid(item.Data[2]);
                selectedElement = newGrid;
                if (!UpdateLinesAfterShapeMove(item.Data[2]))
                {
                    MessageBox.Show("After rotating the block, the pipe path could not be found. The block will be restored to its original position.", "Rerouting Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RestoreBackup();
                    selectedElement = null;
                    return;
                }
                UpdatePreviewBox(selectedElement);
                WinHelper.MarkDirty("Shape Rotating");
            }
        }

        /// <summary>
        /// Mirrors an item horizontally. It toggles the Data[103] flag, reflects channel point X
        /// values about the body's vertical centre line, and advances the state with FlipX. It then
        /// rebuilds and reroutes like the rotate methods, restoring the backup on failure.
        /// </summary>
        private void FlipXGrid(Grid grid)
        {
            var item = grid.Tag as DrawingItem;
            if (item == null) return;
            BackUpBeforeDraw(item.Data[2]);
            double oldX = 0, oldY = 0;
            var pointStr = item.Data[101]?.Split(',');
            if (pointStr != null && pointStr.Length == 2)
            {
                if (double.TryParse(pointStr[0], out oldX) && double.TryParse(pointStr[1], out oldY)) { }
            }
            double margin = 20;
            int pointStart = 23;
            int pointCount = 0;
            // Mirror 플래그 토글
            bool cur = item.Data[103]?.ToLower() == "true";
            cur = !cur;
            item.Data[103] = cur.ToString().ToLower();
            // shape 크기 파싱
            double newW = 0;
            double newH = 0;
            // The width comes from Data[105]. If it cannot be parsed, newW is 0 and the axis falls
            // on the body's left edge.
            var sizeStr = item.Data[105];
            if (sizeStr != null)
            {
                var parts = sizeStr.Split(',');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], out newW) &&
                    double.TryParse(parts[1], out newH)) { }
            }

            // Grid 삭제
            foreach (var child in FlowSheet.Children.OfType<Grid>().ToList())
            {
                if (child.Tag == item)
                {
                    FlowSheet.Children.Remove(child);
                    UnmarkShapeAsObstacle(child);
                    break;
                }
            }
            // This checks the state before the FlipX transition. For states starting with "V", the
            // height value from Data[105] is taken as the horizontal extent.
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                newW = newH;
            }
            // 채널 포인트 X만 반전 (패턴 맞추기)
            double flipBaseX = oldX + margin + newW / 2.0;
            for (int i = 0; i < 20; i++)
            {
                var ptStr = item.Data[pointStart + i];
                if (string.IsNullOrWhiteSpace(ptStr)) continue;
                var pair = ptStr.Split(',');
                if (pair.Length == 2 &&
                    double.TryParse(pair[0], out double px) &&
                    double.TryParse(pair[1], out double py))
                {
                    double newX = 2 * flipBaseX - px;
                    double newY = py;
                    item.Data[pointStart + pointCount] = $"{newX:F2},{newY:F2}";
                    pointCount++;
                }
            }
            var oldState = item.Data[106];
            // If no FlipX entry exists for the old state, an error is shown and the method
            // returns.
            if (DrawingItem.StateTransitionTable.TryGetValue(oldState, out var shapeTable) &&
               shapeTable.TryGetValue(DrawingItem.ActionType.FlipX, out var nextState))
            {
                item.Data[106] = nextState;
            }
            else
            {
                MessageBox.Show($"No FlipX transition found in the state transition table: {oldState} → FlipX", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (TryResolveShapeDefinition(item, out var shapeDef, out var userShape))
            {
                var newGrid = AddOrUpdateShapeUI(item, shapeDef, false);
                DelShapeLabel(item.Data[2]);
                AddShapeLabel(item.Data[2], false);
                RefreshPressureDataGrid(item.Data[2]);
                selectedElement = newGrid;
                if (!UpdateLinesAfterShapeMove(item.Data[2]))
                {
                    MessageBox.Show("After flip the block, the pipe path could not be found. The block will be restored to its original position.", "Rerouting Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RestoreBackup();
                    selectedElement = null;
                    return;
                }
                UpdatePreviewBox(newGrid);
                WinHelper.MarkDirty("Shape FlipX");
            }
        }

        /// <summary>
        /// Vertical counterpart of FlipXGrid. It toggles Data[104], treats the width as the height
        /// for "V" states, and uses the FlipY transition.
        /// </summary>
        private void FlipYGrid(Grid grid)
        {
            var item = grid.Tag as DrawingItem;
            if (item == null) return;
            BackUpBeforeDraw(item.Data[2]);
            double oldX = 0, oldY = 0;
            var pointStr = item.Data[101]?.Split(',');
            if (pointStr != null && pointStr.Length == 2)
            {
                if (double.TryParse(pointStr[0], out oldX) && double.TryParse(pointStr[1], out oldY)) { }
            }
            double margin = 20;
            int pointStart = 23;
            int pointCount = 0;

            // Mirror 플래그 토글
            bool cur = item.Data[104]?.ToLower() == "true";
            cur = !cur;
            item.Data[104] = cur.ToString().ToLower();
            // shape 크기 파싱
            double newW = 0;
            double newH = 0;
            var sizeStr = item.Data[105];
            if (sizeStr != null)
            {
                var parts = sizeStr.Split(',');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], out newW) &&
                    double.TryParse(parts[1], out newH)) { }
            }

            // Grid 삭제
            foreach (var child in FlowSheet.Children.OfType<Grid>().ToList())
            {
                if (child.Tag == item)
                {
                    FlowSheet.Children.Remove(child);
                    UnmarkShapeAsObstacle(child);
                    break;
                }
            }
            if (!string.IsNullOrEmpty(item.Data[106]) && item.Data[106].StartsWith("V"))
            {
                newH = newW;
            }
            // 채널 포인트 Y만 반전 (패턴 맞추기)
            double flipBaseY = oldY + margin + newH / 2.0;
            for (int i = 0; i < 20; i++)
            {
                var ptStr = item.Data[pointStart + i];
                if (string.IsNullOrWhiteSpace(ptStr)) continue;
                var pair = ptStr.Split(',');
                if (pair.Length == 2 &&
                    double.TryParse(pair[0], out double px) &&
                    double.TryParse(pair[1], out double py))
                {
                    double newX = px;
                    double newY = 2 * flipBaseY - py;
                    item.Data[pointStart + pointCount] = $"{newX:F2},{newY:F2}";
                    pointCount++;
                }
            }
            var oldState = item.Data[106];
            if (DrawingItem.StateTransitionTable.TryGetValue(oldState, out var shapeTable) &&
                shapeTable.TryGetValue(DrawingItem.ActionType.FlipY, out var nextState))
            {
                item.Data[106] = nextState;
            }
            else
            {
                MessageBox.Show($"No FlipY transition found in the state transition table: {oldState} → FlipY", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (TryResolveShapeDefinition(item, out var shapeDef, out var userShape))
            {
                var newGrid = AddOrUpdateShapeUI(item, shapeDef, false);
                DelShapeLabel(item.Data[2]);
                AddShapeLabel(item.Data[2], false);
                RefreshPressureDataGrid(item.Data[2]);
                selectedElement = newGrid;
                if (!UpdateLinesAfterShapeMove(item.Data[2]))
                {
                    MessageBox.Show("After flip the block, the pipe path could not be found. The block will be restored to its original position.", "Rerouting Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RestoreBackup();
                    selectedElement = null;
                    return;
                }
                UpdatePreviewBox(newGrid);
                WinHelper.MarkDirty("Shape FlipY");
            }
        }

        /// <summary>
        /// Handles window-level shortcuts. The blocks are tested in sequence and several do not
        /// return. One Delete press can therefore remove a group, a selected shape and a selected
        /// connector before an annotation branch returns.
        /// </summary>
        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F4：컬러 팔레트 토글
            if (e.Key == Key.F4)
            {
                // 이미 떠 있는 Palette 창 찾기
                var palette = System.Windows.Application.Current.Windows.OfType<Palette>().FirstOrDefault();
                // F4 toggles the palette: an open Palette window is closed, otherwise a new one
                // owned by this window is shown.
                if (palette != null)
                {
                    palette.Close();
                }
                else
                {
                    new Palette { Owner = this }.Show();
                }
                e.Handled = true;
            }
            // Dev-only AI log viewer (F10). Repeated key events are ignored.
            if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                // WPF reports F10 as Key.System with SystemKey F10, so both forms are checked.
                // Outside developer mode, or with any modifier held, the event is left unhandled.
                // Otherwise it is marked handled even for auto-repeats, which open nothing.
                if (!AppSettings.DeveloperMode) return;
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                e.Handled = true;
                if (e.IsRepeat) return;
                Win_AiLogViewer.ShowViewer(this);
                return;
            }
            // F12: shapeInfo 토글 (열려 있지 않으면 새로 열기)
            if (e.Key == Key.F12)
            {
                // _shapeInfoWin is set to null in its Closed handler, so the next F12 opens a
                // fresh window. While it is loaded, F12 only activates it. Unlike F4, this branch
                // does not set Handled.
                if (!AppSettings.DeveloperMode) return;
                if (_shapeInfoWin == null || !_shapeInfoWin.IsLoaded)
                {
                    _shapeInfoWin = new DeveloperWindow(AllItems) { Owner = this };
                    _shapeInfoWin.Closed += (_, __) => { _shapeInfoWin = null; };
                    _shapeInfoWin.Show();
                }
                else
                {
                    // 이미 떠 있으면 앞으로 가져오기
                    _shapeInfoWin.Activate();
                    _shapeInfoWin.Focus();
                }
            }
            if (e.Key == Key.Delete)
            {
                if (groupedGrids.Count > 0 || groupedConnectors.Count > 0 || groupedAnnotations.Count > 0)
                {
                    DeleteGroupedItems();
                }
                // Anchor items are not deleted by this key. Other shapes and connectors are
                // deleted with a confirmation prompt.
                if (selectedElement is Grid selectedItem &&
                    selectedItem.Tag is DrawingItem connectorItem &&
                    !IsAnchorItem(connectorItem))
                {
                    DeleteSelectedShape(connectorItem, showConfirmation: true);
                }
                if (selectedConnector is FrameworkElement fe &&
                                fe.Tag is DrawingItem item)
                {
                    DeleteSelectedConnector(item, showConfirmation: true);
                }
                // Annotation borders and line grids carry their id as a string Tag. A blank id
                // skips deletion, but the key is still consumed and the handler returns.
                if (_selectedBorderAnno != null)
                {
                    // Tag가 곧 annoId
                    var id = _selectedBorderAnno.Tag as string;
                    if (!string.IsNullOrWhiteSpace(id))
                        DeleteAnnotation(id);
                    e.Handled = true;
                    return;
                }
                if (_selectedLineGridAnno != null)
                {
                    // id 꺼내기
                    var id = _selectedLineGridAnno.Tag as string;
                    if (!string.IsNullOrWhiteSpace(id))
                        DeleteAnnotation(id);
                    e.Handled = true;
                    return;
                }
            }
            // 복사: Ctrl+C
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                CopySelectedShapes();
            }
            // 붙여넣기: Ctrl+V
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V)
            {
                PasteCopiedItems();
                e.Handled = true;
            }
            // 잘라내기: Ctrl+X
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.X)
            {
                CutSelectedShapes();
            }
            // 모든 도형과 연결선 선택: Ctrl+A
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
            {
                SelectAllGroupedItems();
                e.Handled = true;
                return;
            }
            // Pressing either Ctrl key enters connect mode, unless a connection is already in
            // progress or a connector route is being edited.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (!isConnecting && !IsConnectorRouteEditMode()) EnterConnectMode();
            }
        }
    }
}
