/*
 * Builds and drives the on-screen move gizmo for the 3D view. Each axis arrow is registered twice
 * for picking: as screen-space segments for a distance test and as a nearly invisible cylinder for
 * ray hits. A click on an axis selects it and draws a guide line. Dragging then projects the mouse
 * motion onto that axis's on-screen direction, turns the pixels into world units, and previews the
 * move by wrapping each target's saved Transform in a translation. Ending the drag either keeps
 * the preview or restores the saved transforms. Drag state lives in shared fields, so the order
 * is: select an axis, begin the drag, update it, then end it.
 */
using HelixToolkit.Wpf.SharpDX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using OBLELIX.Models;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Draws one axis as a line with a two-stroke arrowhead, tagged with axisTag. The same tag
        /// goes on the screen hit segments and on the hit cylinder, so all three picking paths
        /// resolve to the same axis. Every model it creates is tracked in _moveGizmoModels, which
        /// lets the drag preview move it along with the shape.
        /// </summary>
        private void AddMoveGizmoAxisLineArrow(string axisTag, SharpDX.Vector3 origin, SharpDX.Vector3 dir, float length, System.Windows.Media.Color color, float headBasisLength)
        {
            if (view1 == null)
            {
                return;
            }
            // dir is normalized here, so the caller's length alone sets how far the shaft reaches.
            dir = SharpDX.Vector3.Normalize(dir);
            SharpDX.Vector3 start = origin;
            SharpDX.Vector3 end = origin + dir * length;
            // The head is sized from headBasisLength, with a floor of 0.05. For example, a basis
            // of 10 gives headBack 1.2 and headSize 0.5, so each barb starts 1.2 back from the tip
            // and 0.5 off to the side.
            float baseLength = Math.Max(headBasisLength, 0.05f);
            float headBack = baseLength * 0.12f;
            float headSize = baseLength * 0.05f;
            SharpDX.Vector3 side;
            // The camera-facing side is used when move mode is active. Otherwise the fallback
            // below crosses the axis with world Y, or with world Z when the axis is nearly
            // parallel to Y, since that cross product would be near zero.
            if (!TryGetMoveModeVisibleArrowSide(dir, out side))
            {
                side = SharpDX.Vector3.Cross(dir, SharpDX.Vector3.UnitY);
                if (side.LengthSquared() < 0.0001f)
                {
                    side = SharpDX.Vector3.Cross(dir, SharpDX.Vector3.UnitZ);
                }
                side = SharpDX.Vector3.Normalize(side);
            }
            // The two barb ends mirror each other across the shaft, one at +side and one at -side.
            SharpDX.Vector3 head1 = end - dir * headBack + side * headSize;
            SharpDX.Vector3 head2 = end - dir * headBack - side * headSize;
            var builder = new HelixToolkit.Wpf.SharpDX.LineBuilder();
            builder.AddLine(start, end);
            builder.AddLine(end, head1);
            builder.AddLine(end, head2);
            // These segments feed GetHitMoveGizmoTagByScreenDistance, so the head can be picked as
            // well as the shaft.
            RegisterMoveGizmoAxisHitSegments(axisTag, start, end, head1, head2);
            // The strongly negative DepthBias keeps the arrow drawn over the shapes it sits
            // inside.
            var lineModel = new HelixToolkit.Wpf.SharpDX.LineGeometryModel3D
            {
                Geometry = builder.ToLineGeometry3D(false),
                Color = color,
                Thickness = 4,
                DepthBias = -100000,
                Tag = axisTag,
                IsHitTestVisible = true
            };
            view1.Items.Add(lineModel);
            _moveGizmoModels.Add(lineModel);
            // The hit cylinder gets the raw headBasisLength, not the clamped baseLength, and it
            // spans only start to end, not the head.
            AddMoveGizmoAxisHitCylinder(axisTag, start, end, headBasisLength);
        }
        /// <summary>
        /// Stores three segments per arrow: the shaft and both barbs. An empty tag is skipped,
        /// because such a segment could never be reported as a hit.
        /// </summary>
        private void RegisterMoveGizmoAxisHitSegments(string axisTag, SharpDX.Vector3 start, SharpDX.Vector3 end, SharpDX.Vector3 head1, SharpDX.Vector3 head2)
        {
            if (string.IsNullOrWhiteSpace(axisTag))
            {
                return;
            }
            _moveGizmoHitSegments.Add(new MoveGizmoHitSegment { Tag = axisTag, Start = start, End = end });
            _moveGizmoHitSegments.Add(new MoveGizmoHitSegment { Tag = axisTag, Start = end, End = head1 });
            _moveGizmoHitSegments.Add(new MoveGizmoHitSegment { Tag = axisTag, Start = end, End = head2 });
        }
        /// <summary>
        /// Returns the tag of the segment whose projected 2D line lies closest to the mouse, or ""
        /// when none is within MoveGizmoScreenHitTolerance pixels.
        /// </summary>
        private string GetHitMoveGizmoTagByScreenDistance(Point mousePos)
        {
            string bestTag = "";
            // Starting bestDistance at the tolerance means only segments at or inside it can win.
            double bestDistance = MoveGizmoScreenHitTolerance;
            foreach (var seg in _moveGizmoHitSegments)
            {
                if (string.IsNullOrWhiteSpace(seg.Tag))
                {
                    continue;
                }
                // A segment is skipped when either end fails to project, for example when it lies
                // behind a perspective camera or the viewport has no size yet.
                if (!TryProjectMoveGizmoPoint(seg.Start, out Point p1))
                {
                    continue;
                }
                if (!TryProjectMoveGizmoPoint(seg.End, out Point p2))
                {
                    continue;
                }
                double d = DistancePointToSegment(mousePos, p1, p2);
                // Because the test is <=, a later segment at exactly the same distance replaces an
                // earlier one.
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    bestTag = seg.Tag;
                }
            }
            return bestTag;
        }

        /// <summary>
        /// 以螢幕座標計算「點到線段」最短距離
        /// <para>主要給 gizmo 軸線命中判定使用：滑鼠不必真正撞到圓柱，只要靠近線段就可判定。</para>
        /// </summary>
        private static double DistancePointToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // A degenerate segment, shorter than about 0.001 px, is treated as the point a.
            if (lenSq < 1e-6)
            {
                double px = p.X - a.X;
                double py = p.Y - a.Y;
                return Math.Sqrt(px * px + py * py);
            }
            // t is the position of p's projection along a→b as a fraction of its length. With
            // a=(0,0), b=(10,0) and p=(5,3), t=0.5 and the distance is 3.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            // Clamping t to 0..1 measures to the nearest endpoint when the projection falls
            // outside the segment. p=(15,4) gives t=1.5, clamped to 1, so the distance is to
            // (10,0): √41 ≈ 6.4.
            t = Math.Max(0, Math.Min(1, t));
            var px2 = a.X + dx * t;
            var py2 = a.Y + dy * t;
            double ex = p.X - px2;
            double ey = p.Y - py2;
            return Math.Sqrt(ex * ex + ey * ey);
        }
        /// <summary>
        /// Returns a unit vector perpendicular to both the camera's look direction and the axis, so
        /// the barbs spread across the screen plane. It fails when not in move mode, when the
        /// camera is of another type, or when the axis points along the line of sight.
        /// </summary>
        private bool TryGetMoveModeVisibleArrowSide(SharpDX.Vector3 dir, out SharpDX.Vector3 side)
        {
            side = SharpDX.Vector3.Zero;
            if (!IsMoveModeActive) return false;
            if (view1?.Camera == null) return false;
            if (dir.LengthSquared() < 0.0001f) return false;

            Vector3D look;
            if (view1.Camera is OrthographicCamera oc)
            {
                look = oc.LookDirection;
            }
            else if (view1.Camera is PerspectiveCamera pc)
            {
                look = pc.LookDirection;
            }
            else
            {
                return false;
            }

            if (look.Length < 0.0001) return false;
            look.Normalize();
            var viewDir = new SharpDX.Vector3((float)look.X, (float)look.Y, (float)look.Z);
            dir = SharpDX.Vector3.Normalize(dir);

            // 讓箭頭加長側，永遠「面向相機」，避免相機轉動後變成邊線看不到。
            side = SharpDX.Vector3.Cross(viewDir, dir);
            // A near-zero cross product means the axis is almost parallel to the view direction,
            // so no side vector in the screen plane exists and the caller falls back.
            if (side.LengthSquared() < 0.0001f) return false;
            side = SharpDX.Vector3.Normalize(side);
            return true;
        }
        private void AddMoveGizmoAxisHitCylinder(string axisTag, SharpDX.Vector3 start, SharpDX.Vector3 end, float headBasisLength)
        {
            if (view1 == null) return;
            var len = (end - start).Length();
            // A zero-length shaft gets no cylinder, though its line segments are still registered.
            if (len <= 0.0001f) return;

            // 這是「可被滑鼠/射線判定」的軸線幾何體（比純線條更容易點到）
            float r = Math.Max(headBasisLength * 0.08f, 0.25f);
            // The radius is 8% of headBasisLength with a floor of 0.25. A basis of 10 gives 0.8,
            // and a basis of 2 gives 0.25. The alpha of 0.01 keeps it effectively invisible while
            // it still takes ray hits.
            var mb = new HelixToolkit.Wpf.SharpDX.MeshBuilder();
            mb.AddCylinder(start, end, r, 24);
            var hitModel = new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D
            {
                Geometry = mb.ToMeshGeometry3D(),
                Material = new HelixToolkit.Wpf.SharpDX.PhongMaterial
                {
                    DiffuseColor = new SharpDX.Color4(1f, 1f, 0f, 0.01f),
                    AmbientColor = new SharpDX.Color4(1f, 1f, 0f, 0.01f)
                },
                IsTransparent = true,
                IsHitTestVisible = true,
                Tag = axisTag,
                DepthBias = -100001
            };
            view1.Items.Add(hitModel);
            _moveGizmoModels.Add(hitModel);
        }
        /// <summary>
        /// Adds a billboard label at position. It is not hit-testable and is tracked in
        /// _moveGizmoTextModels, so the drag preview still moves it.
        /// </summary>
        private void AddMoveGizmoText(string axisTag, string label, SharpDX.Vector3 position, SharpDX.Color4 color)
        {
            if (view1 == null || string.IsNullOrWhiteSpace(label)) return;
            var ti = new HelixToolkit.Wpf.SharpDX.TextInfo(label, position);
            ti.Foreground = color;
            ti.Scale = 1.0f;
            var geo = new HelixToolkit.Wpf.SharpDX.BillboardSingleText3D
            {
                TextInfo = ti,
                FontSize = 22,
                FontFamily = "Segoe UI"
            };
            var model = new HelixToolkit.Wpf.SharpDX.BillboardTextModel3D
            {
                Geometry = geo,
                DepthBias = -100000,
                Tag = axisTag,
                IsHitTestVisible = false
            };
            view1.Items.Add(model);
            _moveGizmoTextModels.Add(model);
        }
        /// <summary>
        /// Ray-picks the first hit element that has a non-empty tag outside the gizmo prefix, in
        /// the order FindHits returns them. It returns "" when nothing qualifies.
        /// </summary>
        private string GetHit3DModelTag(Point pos) {
            var hits = ViewportExtensions.FindHits(view1, pos);
            if (hits == null) return "";
            foreach (var h in hits) {
                var el = h.ModelHit as Element3D;
                if (el == null) continue;
                var tag = el.Tag?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(tag)) continue;
                if (tag.StartsWith(MoveGizmoTagPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                return tag;
            }
            return "";
        }
        /// <summary>
        /// The screen-distance test runs first. The ray pass only runs when no segment was within
        /// tolerance.
        /// </summary>
        private string GetHitMoveGizmoTag(Point pos) {
            // 先走螢幕座標判定：移動模式線比較細，給它更寬的容差，避免「看得到箭頭卻點不到」。
            var byDistance = GetHitMoveGizmoTagByScreenDistance(pos);
            if (!string.IsNullOrWhiteSpace(byDistance))
            {
                return byDistance;
            }

            // The ray fallback accepts only gizmo-prefixed tags. Labels (_TEXT) are skipped, and
            // so are guide lines, even if their tag passes the prefix test.
            var hits = ViewportExtensions.FindHits(view1, pos);
            if (hits == null) return "";
            foreach (var h in hits) {
                var el = h.ModelHit as Element3D;
                if (el == null) continue;
                var tag = el.Tag?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(tag)) continue;
                if (!tag.StartsWith(MoveGizmoTagPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (tag.Contains("_TEXT", StringComparison.OrdinalIgnoreCase)) continue;
                if (tag.StartsWith("MOVE_GIZMO_GUIDE_", StringComparison.OrdinalIgnoreCase)) continue;
                return tag;
            }
            return "";
        }
        /// <summary>
        /// 〈處理 MouseDown 時命中的 Gizmo 軸線 Tag〉
        /// <para>過濾文字標籤、過濾不允許的軸、設定 _selectedMoveGizmoAxis 並槽發參考線顯示。</para>
        /// </summary>
        /// <param name="tag">命中的 Element3D Tag（可能為空或非 Gizmo）</param>
        /// <returns>
        /// false → 呼叫端需繼續走原本物件拾取邏輯；
        /// true  → 已處理 Gizmo，呼叫端應 return。
        /// </returns>
        private bool TryHandleMoveGizmoAxisClick(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return false;
            if (!tag.StartsWith(MoveGizmoTagPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // A label hit reports the click as handled without selecting an axis, so a click on a
            // label does not fall through to object picking.
            if (tag.Contains("_TEXT", StringComparison.OrdinalIgnoreCase)) return true;
            string axis = "";
            if (tag.StartsWith("MOVE_GIZMO_X:", StringComparison.OrdinalIgnoreCase)) axis = "X";
            else if (tag.StartsWith("MOVE_GIZMO_Y:", StringComparison.OrdinalIgnoreCase)) axis = "Y";
            else if (tag.StartsWith("MOVE_GIZMO_Z:", StringComparison.OrdinalIgnoreCase)) axis = "Z";
            else return false;
            // An axis that IsMoveGizmoAxisAllowed rejects returns false, so the caller goes on
            // with normal picking.
            if (!IsMoveGizmoAxisAllowed(axis)) return false;
            _selectedMoveGizmoAxis = axis;
            ShowMoveGizmoGuideLine(axis); // 選中 Gizmo 軸線，設定該軸線為移動方向後，顯示該軸線參考線。
            return true;
        }


        /// <summary>
        /// 〈在指定軸線方向建立移動模式用圖形到場景〉
        /// </summary>
        private void ShowMoveGizmoGuideLine(string axis)
        {
            // Draws a thin, non-pickable line through the owner's position along the chosen axis.
            // An unknown axis string falls back to X.
            if (view1 == null) return;
            if (_moveGizmoOwnerItem == null) { return; }
            if (!TryGetShapeDataPosition3D(_moveGizmoOwnerItem, out var center)) { return; }
            // The previous guide is cleared first, so only one guide is shown at a time.
            ClearMoveGizmoGuide();
            var ext = 1.5f;
            if (TryGetShapeBounds3D(_moveGizmoOwnerItem, out var b))
            {
                ext = (float)Math.Max(Math.Max(b.ExtX, b.ExtY), b.ExtZ);
            }
            // The half-length is four times the largest bounds extent, at least 5. An extent of 2
            // gives a half-length of 8, so the line is 16 long. Without bounds, the default of 1.5
            // gives 6.
            var len = Math.Max(ext * 4f, 5f);
            var dir = axis switch
            {
                "X" => SharpDX.Vector3.UnitX,
                "Y" => SharpDX.Vector3.UnitY,
                "Z" => SharpDX.Vector3.UnitZ,
                _ => SharpDX.Vector3.UnitX
            };
            var lb = new LineBuilder();
            // The line is centered on the shape position, so it extends equally both ways.
            lb.AddLine(center - dir * len, center + dir * len);
            var guide = new LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(false),
                Color = System.Windows.Media.Color.FromRgb(150, 180, 200),
                Thickness = 1,
                DepthBias = -100000,
                Tag = "MOVE_GIZMO_GUIDE_" + axis,
                IsHitTestVisible = false
            };
            view1.Items.Add(guide);
            _moveGizmoGuideModels.Add(guide);
            view1.InvalidateRender();
        }
        private bool TryGetShapeDataPosition3D(DrawingItem item, out SharpDX.Vector3 center)
        {
            center = SharpDX.Vector3.Zero;
            if (item?.Data == null) return false;
            // Returns true whenever Data is non-null, even if entries are missing. The result
            // swaps Y and Z, so data (1, 2, 3) becomes render (1, 3, 2).
            double x = Utils.CalculationHelper.ToDouble(item.Data.Count > (int)PhaserShapeCodes.PosX ? item.Data[(int)PhaserShapeCodes.PosX] : null);
            double y = Utils.CalculationHelper.ToDouble(item.Data.Count > (int)PhaserShapeCodes.PosY ? item.Data[(int)PhaserShapeCodes.PosY] : null);
            double z = Utils.CalculationHelper.ToDouble(item.Data.Count > (int)PhaserShapeCodes.PosZ ? item.Data[(int)PhaserShapeCodes.PosZ] : null);
            // 3D 渲染座標軸:X=X,Y=Z,Z=Y
            center = new SharpDX.Vector3((float)x, (float)z, (float)y);
            return true;
        }
        /// <summary>
        /// 〈開始移動模式用圖形用滑鼠拖曳〉
        /// <para>記錄起始滑鼠座標，並預計算滑鼠移動與場景移動等價縮放比率。</para>
        /// </summary>
        /// <param name="startMouse">取得起始滑鼠座標</param>
        private void BeginMoveGizmoDrag(Point startMouse)
        {
            // Each early return leaves _isMoveGizmoDragging false, so UpdateMoveGizmoDrag does
            // nothing until a drag starts successfully.
            if (view1 == null) { return; }
            if (_moveGizmoOwnerItem == null) { return; }
            if (string.IsNullOrWhiteSpace(_selectedMoveGizmoAxis)) { return; }
            // The mouse start point is kept as the fixed reference. Every update measures from it,
            // not from the previous mouse position.
            _moveGizmoDragStartMouse = startMouse;
            _moveGizmoCurrentDelta = SharpDX.Vector3.Zero;
            // The axis vector is in render coordinates, so dragging "Y" moves along render Y,
            // which is where data PosZ is placed.
            _moveGizmoDragAxisDir = _selectedMoveGizmoAxis switch
            {
                "X" => SharpDX.Vector3.UnitX,
                "Y" => SharpDX.Vector3.UnitY,
                "Z" => SharpDX.Vector3.UnitZ,
                _ => SharpDX.Vector3.Zero
            };
            if (_moveGizmoDragAxisDir.LengthSquared() < 0.0001f)
            {
                return;
            }
            // The original transforms are cached before the owner's position is read. A failed
            // position read therefore returns with the cache already filled but the drag not
            // started.
            CacheMoveGizmoPreviewTargets();
            if (!TryGetShapeDataPosition3D(_moveGizmoOwnerItem, out _moveGizmoDragStartOrigin))
            {
                return;
            }
            if (!TryPrepareMoveGizmoDragScale(
                _moveGizmoDragStartOrigin,
                _moveGizmoDragAxisDir,
                out _moveGizmoDragScreenDir,
                out _moveGizmoPixelsPerWorldUnit))
            {
                // Fallback when the axis cannot be projected: Y maps to screen up, Z to screen
                // left and X to screen right, at a fixed 50 pixels per world unit.
                _moveGizmoDragScreenDir = _selectedMoveGizmoAxis switch
                {
                    "Y" => new Vector(0, -1),
                    "Z" => new Vector(-1, 0),
                    _ => new Vector(1, 0)
                };
                _moveGizmoPixelsPerWorldUnit = 50.0;
            }
            // Mouse capture keeps move events coming to view1 even when the pointer leaves it
            // during the drag.
            _isMoveGizmoDragging = true;
            UpdateMoveGizmoManualInputBoxes(SharpDX.Vector3.Zero);
            view1.CaptureMouse();
            view1.Cursor = Cursors.SizeWE;
        }
        /// <summary>
        /// 〈移動模式用圖形，用滑鼠拖曳時，移動圖形〉
        /// <para>以起始點螢幕軸向投影長度換算場景移動量，再轉成模型 Transform（不直接改 PosX/PosY/PosZ）。</para>
        /// </summary>
        /// <param name="currentMouse">取得目前滑鼠 moving 座標</param>
        private void UpdateMoveGizmoDrag(Point currentMouse)
        {
            // Recomputes the whole delta from the start point on every call, then reapplies it on
            // top of the cached originals, so deltas do not pile up.
            if (!_isMoveGizmoDragging) { return; }
            if (_moveGizmoDragAxisDir.LengthSquared() < 0.0001f) { return; }

            // The mouse displacement is projected onto the axis's unit screen direction. With
            // screenDir (1,0) and 50 px per unit, moving 100 px right and 30 px down gives 100 px,
            // which is 2 units along the axis.
            var deltaX = currentMouse.X - _moveGizmoDragStartMouse.X;
            var deltaY = currentMouse.Y - _moveGizmoDragStartMouse.Y;
            var signedPixelMove = deltaX * _moveGizmoDragScreenDir.X + deltaY * _moveGizmoDragScreenDir.Y;
            // 顯示值必須等於場景值變化：以起始位置畫出來的軸向，量測拖曳後體素原點沿該軸實際移動的距離。
            var units = (float)(signedPixelMove / _moveGizmoPixelsPerWorldUnit);

            _moveGizmoCurrentDelta = _moveGizmoDragAxisDir * units;
            // When snap mode is on, the raw delta is replaced by its snapped value before both the
            // preview and the input boxes use it.
            if (IsSnapModeActive)
            {
                _moveGizmoCurrentDelta = SnapMoveGizmoAxisDelta(_moveGizmoCurrentDelta);
            }

            ApplyMoveGizmoPreviewDelta(_moveGizmoCurrentDelta);
            UpdateMoveGizmoManualInputBoxes(_moveGizmoCurrentDelta);
            view1.InvalidateRender();
        }
        /// <summary>
        /// Measures how the axis looks on screen at origin. It projects origin and a point
        /// sampleLength along the axis, then takes the pixel gap's direction and its length divided
        /// by sampleLength. For example, 25 px over a sample of 0.5 gives 50 px per unit.
        /// </summary>
        private bool TryPrepareMoveGizmoDragScale(
            SharpDX.Vector3 origin,
            SharpDX.Vector3 axis,
            out Vector screenDir,
            out double pixelsPerWorldUnit)
        {
            screenDir = new Vector(1, 0);
            pixelsPerWorldUnit = 50.0;
            if (view1 == null) return false;
            if (axis.LengthSquared() < 0.0001f) return false;

            var axisNormalized = SharpDX.Vector3.Normalize(axis);
            // The sample length grows with orthographic width or camera distance, so the projected
            // gap stays at a measurable pixel size.
            var sampleLength = GetMoveGizmoProjectionSampleLength(origin);
            if (sampleLength <= 0.0001) return false;

            if (!TryProjectMoveGizmoPoint(origin, out var startPoint)) return false;
            if (!TryProjectMoveGizmoPoint(origin + axisNormalized * (float)sampleLength, out var endPoint)) return false;
            var projected = endPoint - startPoint;
            var projectedLength = projected.Length;
            // An axis pointing almost straight at the camera projects to under 0.001 px, so the
            // caller uses its fixed fallback instead.
            if (projectedLength < 0.001) return false;

            screenDir = projected;
            screenDir.Normalize();
            pixelsPerWorldUnit = projectedLength / sampleLength;
            return pixelsPerWorldUnit > 0.0001;
        }
        /// <summary>
        /// Returns the world length used as the projection sample. For an orthographic camera it is
        /// the view width times MoveGizmoWorldPerPixel, for a perspective camera it is the distance
        /// to origin times that factor, and both have a floor of 0.1.
        /// </summary>
        private double GetMoveGizmoProjectionSampleLength(SharpDX.Vector3 origin)
        {
            if (view1?.Camera is OrthographicCamera oc)
            {
                return Math.Max(oc.Width * MoveGizmoWorldPerPixel, 0.1);
            }
            if (view1?.Camera is PerspectiveCamera pc)
            {
                var p = new Point3D(origin.X, origin.Y, origin.Z);
                return Math.Max((p - pc.Position).Length * MoveGizmoWorldPerPixel, 0.1);
            }
            // Other camera types get 1.0, but TryProjectMoveGizmoPoint fails for them, so the
            // preparation falls back anyway.
            return 1.0;
        }
        /// <summary>
        /// 將 3D 世界點投影成 Viewport2D 螢幕座標（y 朝下）
        /// <para>相機是 HelixToolkit orthographic+perspective 時，不依賴 repo 內的 Camera.cs。</para>
        /// </summary>
        private bool TryProjectMoveGizmoPoint(SharpDX.Vector3 world, out Point screen)
        {
            // Projects by hand, using the camera basis and the viewport size. Screen X grows to
            // the right and screen Y grows downward, with the center of the view at (width/2,
            // height/2).
            screen = new Point(0, 0);
            if (view1?.Camera == null) return false;
            // A viewport that has not been laid out yet (1 px or less) cannot give a scale, so
            // projection fails.
            if (view1.ActualWidth <= 1 || view1.ActualHeight <= 1) return false;

            var viewportWidth = view1.ActualWidth;
            var viewportHeight = view1.ActualHeight;
            var aspect = viewportWidth / viewportHeight;

            Point3D camPos;
            Vector3D camLook;
            Vector3D camUp;
            double fov = 20;
            double orthoWidth = 1.0;
            var isPerspective = false;

            if (view1.Camera is PerspectiveCamera pc)
            {
                camPos = pc.Position;
                camLook = pc.LookDirection;
                camUp = pc.UpDirection;
                fov = pc.FieldOfView;
                isPerspective = true;
            }
            else if (view1.Camera is OrthographicCamera oc)
            {
                camPos = oc.Position;
                camLook = oc.LookDirection;
                camUp = oc.UpDirection;
                orthoWidth = oc.Width;
            }
            else
            {
                return false;
            }

            if (camLook.Length < 0.0001 || camUp.Length < 0.0001) return false;
            camLook.Normalize();
            camUp.Normalize();

            // Crossing look with up gives screen right. Up is then rebuilt from right and look, so
            // the basis stays orthogonal even if the camera's UpDirection is tilted toward the
            // look direction.
            var right = Vector3D.CrossProduct(camLook, camUp);
            if (right.Length < 0.0001) return false;
            right.Normalize();
            camUp = Vector3D.CrossProduct(right, camLook);
            if (camUp.Length < 0.0001) return false;
            camUp.Normalize();

            var p = new Point3D(world.X, world.Y, world.Z);
            var rel = p - camPos;
            var x = Vector3D.DotProduct(rel, right);
            var y = Vector3D.DotProduct(rel, camUp);
            if (isPerspective)
            {
                var z = Vector3D.DotProduct(rel, camLook);
                // Points at or behind the camera plane cannot be projected in perspective.
                if (z <= 0.0001) return false;
                var tanHalfFov = Math.Tan(fov * Math.PI / 180.0 * 0.5);
                // The horizontal half-angle is atan(tan(half fov) × aspect), and the next line
                // takes its tangent again. With fov 90 and aspect 2, tanHalfFov is 1 and x is
                // divided by z × 2.
                var tanHalfFovX = 2.0 * Math.Atan(Math.Tan(fov * Math.PI / 180.0 * 0.5) * aspect) * 0.5;
                var nx = x / (z * Math.Tan(tanHalfFovX));
                var ny = y / (z * tanHalfFov);
                screen = new Point(
                    (nx + 1.0) * viewportWidth * 0.5,
                    (1.0 - ny) * viewportHeight * 0.5);
                return true;
            }

            if (orthoWidth <= 0.0001) return false;
            // In orthographic mode the view width maps onto the viewport width. An 800 px viewport
            // showing 40 units gives 20 px per unit.
            var worldToPixel = viewportWidth / orthoWidth;
            screen = new Point(
                viewportWidth * 0.5 + x * worldToPixel,
                viewportHeight * 0.5 - y * worldToPixel);
            return true;
        }
        /// <summary>
        /// 〈結束移動模式下的圖形用滑鼠拖曳〉
        /// <para>釋放滑鼠捕捉與清除拖曳暫存；keepPreview=false 時還原變換。</para>
        /// </summary>
        /// <param name="keepPreview">false 時還原預覽前的變換</param>

        private void EndMoveGizmoDrag(bool keepPreview)
        {
            if (view1 == null) { return; }
            // keepPreview=true leaves the translated transforms on the models. Clearing the cache
            // afterwards means a later restore does nothing.
            _isMoveGizmoDragging = false;
            if (!keepPreview)
            {
                RestoreMoveGizmoPreviewTargets();
            }
            _moveGizmoOriginalTransforms.Clear();
            _moveGizmoCurrentDelta = SharpDX.Vector3.Zero;
            view1.ReleaseMouseCapture();
            view1.Cursor = Cursors.Arrow;
            view1.InvalidateRender();
        }
        /// <summary>
        /// 〈記錄移動模式預覽圖形的原始 Transform〉
        /// </summary>
        private void CacheMoveGizmoPreviewTargets()
        {
            // Saves each target's current Transform, storing Identity for null, so preview and
            // restore always rebuild from the state before the drag.
            _moveGizmoOriginalTransforms.Clear();
            foreach (var target in GetMoveGizmoPreviewTargets())
            {
                _moveGizmoOriginalTransforms[target] = target.Transform ?? Transform3D.Identity;
            }
        }
        /// <summary>
        /// Collects the elements tagged with each target item's tag, or with that tag plus
        /// "_liquid", compared case-insensitively. The gizmo's own arrows, labels and guides are
        /// added to them.
        /// </summary>
        private List<Element3D> GetMoveGizmoPreviewTargets()
        {
            var result = new List<Element3D>();
            if (view1 == null) return result;
            var targetItems = GetUnique3DShapeItems(_moveGizmoTargetItems);
            // With no usable target items, the gizmo owner alone is moved.
            if (targetItems.Count == 0 && IsShapeItem(_moveGizmoOwnerItem)) targetItems.Add(_moveGizmoOwnerItem);

            foreach (var item in targetItems)
            {
                var ownerTag = Get3DItemTag(item);
                var liquidTag = ownerTag + "_liquid";
                if (!string.IsNullOrWhiteSpace(ownerTag))
                {
                    result.AddRange(view1.Items
                        .OfType<Element3D>()
                        .Where(x =>
                        {
                            var tag = x.Tag?.ToString() ?? "";
                            return string.Equals(tag, ownerTag, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(tag, liquidTag, StringComparison.OrdinalIgnoreCase);
                        }));
                }
            }

            // Gizmo 本身也要跟著主圖一起位移，否則箭頭會停在原地。
            result.AddRange(_moveGizmoModels);
            result.AddRange(_moveGizmoTextModels);
            result.AddRange(_moveGizmoGuideModels);
            // Distinct lists each element only once, even when it matched through more than one
            // route.
            return result.Distinct().ToList();
        }
        /// <summary>
        /// 〈套用移動預覽〉
        /// </summary>
        /// <param name="delta">將上一個的 Transform 與移動偏移量合併成新的 GroupTransform3D，再設為 Model 的 Transform。需要使用原始 Transform，一個新的 GroupTransform3D，子項目由原始 Transform 與一個新的 TranslateTransform3D 組成。</param>
        private void ApplyMoveGizmoPreviewDelta(SharpDX.Vector3 delta)
        {
            // Each element gets a new group: its saved transform first, then the translation. The
            // delta therefore shifts the already-transformed model in world space.
            foreach (var kv in _moveGizmoOriginalTransforms)
            {
                var translate = new Transform3DGroup();
                translate.Children.Add(kv.Value ?? Transform3D.Identity);
                translate.Children.Add(new TranslateTransform3D(delta.X, delta.Y, delta.Z));
                kv.Key.Transform = translate;
            }
        }
        /// <summary>
        /// 〈復原移動模式的預覽〉
        /// </summary>
        private void RestoreMoveGizmoPreviewTargets()
        {
            // Puts back the saved transforms without clearing the cache. EndMoveGizmoDrag clears
            // it.
            foreach (var kv in _moveGizmoOriginalTransforms)
            {
                kv.Key.Transform = kv.Value ?? Transform3D.Identity;
            }
        }
        /// <summary>
        /// 〈移動模式，套用目前用滑鼠位移量改變圖形位置座標〉
        /// </summary>
        private void MoveGizmoManualApply_Click(object sender, RoutedEventArgs e) => ApplyMoveGizmoManualInput();
        /// <summary>
        /// 〈移動模式，重置成 0 回到最初圖形〉
        /// </summary>
        private void MoveGizmoManualReset_Click(object sender, RoutedEventArgs e) => ResetMoveGizmoManualInputBoxes();
        /// <summary>
        /// 〈移動模式下圖形位移偏移量輸入區離開〉
        /// </summary>
        private void MoveGizmoDeltaBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving a delta box clears the flag that marks a position box as the last one
            // edited.
            _moveGizmoLastEditedPositionBox = false;
            if (sender is System.Windows.Controls.TextBox tb)
            {
                FormatMoveGizmoDeltaBox(tb);
            }
        }
        /// <summary>
        /// 〈移動模式下圖形位移最終位置輸入區離開〉
        /// </summary>
        private void MoveGizmoPositionBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                FormatMoveGizmoDeltaBox(tb);
            }
            // The position the user typed is turned back into a delta. When that works, the flag
            // is set and all boxes are refreshed from that delta.
            if (TryBuildDeltaFromMoveGizmoPositionBoxes(out var delta, false))
            {
                _moveGizmoLastEditedPositionBox = true;
                UpdateMoveGizmoManualInputBoxes(delta);
            }
        }
        /// <summary>
        /// Removes the drop preview from the 3D view when a drag leaves the drop area.
        /// </summary>
        private void View3DDropArea_DragLeave(object sender, DragEventArgs e)
        {
            Remove3DDropPreview();
        }
    }
}
