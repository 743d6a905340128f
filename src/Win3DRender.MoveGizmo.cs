/*
 * Draws and manages a three-axis move gizmo for 3D shapes, applies the resulting moves to shape
 * data, and keeps a manual Location panel in step. Show methods clear any old gizmo, then record
 * the owner and target items and draw coloured axis arrows and labels. Commit methods add a
 * storage-unit delta to each target's coordinate entries, derive the display-unit values from
 * them, and refresh the 3D model, open windows, workbook, grid and palette. The panel shows values
 * as storage value times the unit factor and divides typed values by the same factor.
 * ClearMoveGizmo wipes the owner and target state, so callers copy what they need before calling
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
namespace OBLELIX
{
    public partial class Win3DRender
    {
        // =========================================================
        // Move 3D
        // =========================================================
        private void AddLocalCylindricalWireMesh(
            string axisTag,
            Vector3 origin,
            Vector3 rDir,
            Vector3 hDir,
            Vector3 aDir,
            float radius,
            float height,
            System.Windows.Media.Color color)
        {
            // Builds a wireframe cylinder. Its base circle lies in the plane spanned by rDir and
            // aDir around origin, and a copy is raised by height along hDir. Returns without
            // drawing when there is no viewport or when radius or height is zero or negative.
            if (view1 == null) return;
            if (radius <= 0 || height <= 0) return;

            // Normalizing lets callers pass unscaled direction vectors, so radius and height alone
            // set the size.
            rDir = Vector3.Normalize(rDir);
            hDir = Vector3.Normalize(hDir);
            aDir = Vector3.Normalize(aDir);

            // 72 segments give 5 degrees per chord (2π/72), which looks smooth at gizmo scale.
            int segments = 72;

            var lb = new LineBuilder();

            for (int i = 0; i < segments; i++)
            {
                // a1 and a2 are the chord endpoints. For i = 71, a2 is exactly 2π, which closes
                // the ring back onto the first point.
                float a1 = (float)(2f * Math.PI * i / segments);
                float a2 = (float)(2f * Math.PI * (i + 1) / segments);

                // cos on rDir plus sin on aDir sweeps the circle. At a = 0 the point is origin +
                // rDir*radius, and at a = π/2 it is origin + aDir*radius.
                Vector3 p1 = origin + rDir * ((float)Math.Cos(a1) * radius) + aDir * ((float)Math.Sin(a1) * radius);
                Vector3 p2 = origin + rDir * ((float)Math.Cos(a2) * radius) + aDir * ((float)Math.Sin(a2) * radius);

                // The top ring is the bottom point shifted by height along hDir, so both rings
                // share the same angular positions.
                Vector3 p1h = p1 + hDir * height;
                Vector3 p2h = p2 + hDir * height;

                lb.AddLine(p1, p2);
                lb.AddLine(p1h, p2h);
            }

            // Four vertical edges at 0, 90, 180 and 270 degrees join the rings. With the 72 base
            // and 72 top chords that makes 148 line segments.
            for (int i = 0; i < 4; i++)
            {
                float a = (float)(2f * Math.PI * i / 4.0);

                Vector3 pb = origin + rDir * ((float)Math.Cos(a) * radius) + aDir * ((float)Math.Sin(a) * radius);
                Vector3 pt = pb + hDir * height;

                lb.AddLine(pb, pt);
            }

            // The large negative DepthBias pulls the lines toward the camera so they stay visible
            // on coincident surfaces. Turning off hit testing keeps the wireframe from catching
            // picks.
            var line = new HelixToolkit.Wpf.SharpDX.LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(false),
                Color = color,
                Thickness = 1.0,
                DepthBias = -90000,
                Tag = axisTag,
                IsHitTestVisible = false
            };

            view1.Items.Add(line);
            // Tracking the line in _localCoordinateModels lets it be removed along with the other
            // local-coordinate models.
            _localCoordinateModels.Add(line);
        }

        /// <summary>
        /// Returns the storage-to-display factor: the Elevation factor for Y and the Length factor
        /// for every other axis.
        /// </summary>
        private double GetMoveGizmoDisplayFactor(string axis)
        {
            double factor = UnitSettingWindow.GetA(axis == "Y" ? "Elevation" : "Length");
            // A near-zero factor is replaced by 1. The conversions below divide by this value, so
            // a zero factor would otherwise yield infinities.
            if (Math.Abs(factor) < 0.000000001) return 1.0;
            return factor;
        }

        /// <summary>
        /// 하단 좌표 입력창 단위 문자열.
        /// </summary>
        private string GetMoveGizmoUnitText(string axis)
        {
            // Index 1005 holds the length unit label and 1016 the elevation one, used for Y. A
            // shorter list returns "" rather than throwing, so the unit captions go blank.
            int slot = axis == "Y" ? 1016 : 1005;
            // If the settings list has no entry at the slot, an empty caption is returned instead
            // of throwing. A null entry also becomes empty.
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= slot) return "";
            return AppSettings.GlobalProjectData.UserSetItem.Data[slot] ?? "";
        }

        /// <summary>
        /// Rewrites all six unit captions. X and Z share the length label and Y uses the elevation
        /// label. When the panel is open, it also re-renders the box values with the current
        /// factors.
        /// </summary>
        private void RefreshMoveGizmoUnits()
        {
            string unitLength = GetMoveGizmoUnitText("X");

            MoveGizmoManualUnitTextdX.Text = unitLength;
            MoveGizmoManualUnitTextdY.Text = GetMoveGizmoUnitText("Y");
            MoveGizmoManualUnitTextdZ.Text = unitLength;
            MoveGizmoManualUnitTextX.Text = unitLength;
            MoveGizmoManualUnitTextY.Text = GetMoveGizmoUnitText("Y");
            MoveGizmoManualUnitTextZ.Text = unitLength;

            if (MoveGizmoManualPanel.Visibility == Visibility.Visible)
            {
                // While either kind of drag is running, the boxes show the running delta.
                // Otherwise they fall back to a zero delta, which is the item's current location.
                if (_isMoveGizmoDragging
                    || _isMoveModeDirectDragging)
                {
                    UpdateMoveGizmoManualInputBoxes(_moveGizmoCurrentDelta);
                }
                else
                {
                    ResetMoveGizmoManualInputBoxes();
                }
            }
        }
        // =========================================================
        // Move Gizmo
        // =========================================================

        /// <summary>
        /// Move Gizmo 전체 제거.
        /// </summary>
        private void ClearMoveGizmo()
        {
            // Removes every gizmo line, label and guide from the viewport and resets the owner,
            // target, selected-axis and hit-segment state.
            if (view1 == null) return;

            // A running drag is ended first, so no drag continues against models that are about to
            // vanish.
            if (_isMoveGizmoDragging)
                EndMoveGizmoDrag(false);

            ClearMoveGizmoGuide();

            // ToList takes a snapshot, so view1.Items can be changed while looping.
            foreach (var model in _moveGizmoModels.ToList())
                view1.Items.Remove(model);

            foreach (var text in _moveGizmoTextModels.ToList())
                view1.Items.Remove(text);

            // A second sweep by tag prefix also removes gizmo elements that sit in the viewport
            // but are not in the tracking lists.
            var tagged = view1.Items
                .OfType<Element3D>()
                .Where(x =>
                {
                    string tag = x.Tag == null ? "" : x.Tag.ToString();
                    return tag.StartsWith(MoveGizmoTagPrefix, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            foreach (var item in tagged)
                view1.Items.Remove(item);

            _moveGizmoModels.Clear();
            _moveGizmoTextModels.Clear();
            _moveGizmoTargetItems.Clear();
       
            // After this point _moveGizmoOwnerItem is null. Callers that still need the owner or
            // the delta must read them before calling ClearMoveGizmo.
            _moveGizmoOwnerItem = null;
            _selectedMoveGizmoAxis = "";
            _moveGizmoHitSegments.Clear();
           
            view1.InvalidateRender();
        }

        /// <summary>
        /// Removes the guide models in two passes: the tracked list, then any element whose tag
        /// starts with "MOVE_GIZMO_GUIDE_". The tag match ignores case.
        /// </summary>
        private void ClearMoveGizmoGuide()
        {
            if (view1 == null) return;

            foreach (var guide in _moveGizmoGuideModels.ToList())
                view1.Items.Remove(guide);

            var tagged = view1.Items
                .OfType<Element3D>()
                .Where(x =>
                {
                    string tag = x.Tag == null ? "" : x.Tag.ToString();
                    return tag.StartsWith("MOVE_GIZMO_GUIDE_", StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            foreach (var item in tagged)
                view1.Items.Remove(item);

            _moveGizmoGuideModels.Clear();
            view1.InvalidateRender();
        }

        /// <summary>
        /// 선택된 도형 중심에 XYZ Move Gizmo 표시.
        /// </summary>
        private void ShowMoveGizmoForItem(DrawingItem item)
        {
            // Shows the gizmo on a single shape. Items without a Data entry at index 2 and
            // non-shape items are rejected before any state changes.
            if (view1 == null) return;
            if (item == null || item.Data == null || item.Data.Count <= 2) return;
            if (!IsShapeItem(item)) return;

            // Clearing the gizmo also empties the target list and the owner, so they are set again
            // right after.
            ClearLocalCoordinateSystem();
            ClearMoveGizmo();

            _moveGizmoOwnerItem = item;
            _moveGizmoTargetItems.Clear();
            _moveGizmoTargetItems.Add(item);
            _selectedMoveGizmoAxis = "";          
            // If the position lookup fails or the name is blank, the owner and target are already
            // recorded but nothing is drawn.
            if (!TryGetShapeDataPosition3D(item, out Vector3 center)) return;

            string name = item.Data[2] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return;

            // The axis length follows camera distance, not shape size. The hit radius is set equal
            // to it.
            float axisLength = GetMoveGizmoAxisLengthByCamera(center);
            float hitRadius = axisLength;
            // Tags have the form axis prefix + Data[2] + MoveGizmoTagSuffix. Every tag keeps the
            // gizmo's text prefixes, so the prefix sweep in ClearMoveGizmo can find it.
            string tagBase = name + MoveGizmoTagSuffix;

            // Axes that IsMoveGizmoAxisAllowed rejects get neither an arrow nor a label.
            bool allowX = IsMoveGizmoAxisAllowed("X");
            bool allowY = IsMoveGizmoAxisAllowed("Y");
            bool allowZ = IsMoveGizmoAxisAllowed("Z");

            if (allowX) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_X:" + tagBase, center, SharpDX.Vector3.UnitX, axisLength, System.Windows.Media.Color.FromRgb(245, 70, 60), hitRadius);
            if (allowY) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_Y:" + tagBase, center, SharpDX.Vector3.UnitY, axisLength, System.Windows.Media.Color.FromRgb(35, 190, 85), hitRadius);
            if (allowZ) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_Z:" + tagBase, center, SharpDX.Vector3.UnitZ, axisLength, System.Windows.Media.Color.FromRgb(45, 130, 245), hitRadius);

            // 라벨 위치: 화살표 끝 + 화살표 길이의 12%.
            float labelGap = Math.Max(axisLength * 0.12f, 0.15f);
            // Labels sit just past each arrow tip. For an axis length of 4 the gap is 0.48, so the
            // X label lands at center + (4.48, 0, 0).
            if (allowX) AddMoveGizmoText("MOVE_GIZMO_X_TEXT:" + tagBase, "X", center + SharpDX.Vector3.UnitX * (axisLength + labelGap), new SharpDX.Color4(1.0f, 0.25f, 0.20f, 1.0f));
            if (allowY) AddMoveGizmoText("MOVE_GIZMO_Y_TEXT:" + tagBase, "Y", center + SharpDX.Vector3.UnitY * (axisLength + labelGap), new SharpDX.Color4(0.25f, 1.0f, 0.35f, 1.0f));
            if (allowZ) AddMoveGizmoText("MOVE_GIZMO_Z_TEXT:" + tagBase, "Z", center + SharpDX.Vector3.UnitZ * (axisLength + labelGap), new SharpDX.Color4(0.25f, 0.55f, 1.0f, 1.0f));

            // Gizmo는 별도 OverlayMove3D 오버레이를 추가하지 않는다. 선/글자 모두 실제 Viewport3DX 좌표계에서 렌더링한다.
            view1.InvalidateRender();
        }

        /// <summary>
        /// 카메라 거리 기반 Move Gizmo 길이 계산.
        /// 도형/전체 직경과 무관하게 화면에서 적당한 크기를 유지한다.
        /// </summary>
        private float GetMoveGizmoAxisLengthByCamera(Vector3 center)
        {
            // Sizes the gizmo from the camera. Perspective uses 4% of the distance from the camera
            // to the centre, orthographic uses 8% of the view width, and any other camera type
            // gets 3.0.
            double length = 3.0;

            if (view1?.Camera is PerspectiveCamera pc)
            {
                var centerPoint = new System.Windows.Media.Media3D.Point3D(center.X, center.Y, center.Z);
                double distance = (centerPoint - pc.Position).Length;
                // For example, a distance of 100 gives 4.0, while a distance of 20 gives 0.8,
                // which the lower clamp raises to 1.5.
                length = distance * 0.04;
            }
            else if (view1?.Camera is OrthographicCamera oc)
            {
                length = oc.Width * 0.08;
            }

            // The clamp holds the result to 1.5–12. An orthographic width of 200 gives 16, which
            // is cut to 12.
            if (length < 1.5) length = 1.5;
            if (length > 12.0) length = 12.0;

            return (float)length;
        }

        /// <summary>
        /// 여러 도형 선택 시 기준 도형(anchorItem) 중심에 Gizmo를 표시하고,
        /// 드래그 이동 시 선택된 모든 3D 도형을 같은 delta만큼 이동한다.
        /// </summary>
        private void ShowMoveGizmoForGroupUsingAnchor(DrawingItem anchorItem, List<DrawingItem> targetItems)
        {
            // Places the gizmo at the anchor and records all unique 3D shapes as move targets.
            // Unlike the single-item version, the anchor itself is not checked for being a shape.
            if (view1 == null) return;
            if (anchorItem == null || anchorItem.Data == null || anchorItem.Data.Count <= 2) return;

            List<DrawingItem> targets = GetUnique3DShapeItems(targetItems);
            // If no shape targets remain, the method returns before clearing, so any existing
            // gizmo stays on screen.
            if (targets.Count == 0) return;

            ClearLocalCoordinateSystem();
            ClearMoveGizmo();

            _moveGizmoOwnerItem = anchorItem;
            _moveGizmoTargetItems.Clear();
            _moveGizmoTargetItems.AddRange(targets);
            _selectedMoveGizmoAxis = "";

            // The target list is filled before the position check. A failed lookup therefore
            // leaves the targets recorded but draws no gizmo.
            if (!TryGetShapeDataPosition3D(anchorItem, out Vector3 center)) return;

            string name = anchorItem.Data[2] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return;

            float axisLength = GetMoveGizmoAxisLengthByCamera(center);
            float hitRadius = axisLength;
            string tagBase = name + MoveGizmoTagSuffix;

            bool allowX = IsMoveGizmoAxisAllowed("X");
            bool allowY = IsMoveGizmoAxisAllowed("Y");
            bool allowZ = IsMoveGizmoAxisAllowed("Z");

            if (allowX) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_X:" + tagBase, center, SharpDX.Vector3.UnitX, axisLength, System.Windows.Media.Color.FromRgb(245, 70, 60), hitRadius);
            if (allowY) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_Y:" + tagBase, center, SharpDX.Vector3.UnitY, axisLength, System.Windows.Media.Color.FromRgb(35, 190, 85), hitRadius);
            if (allowZ) AddMoveGizmoAxisLineArrow("MOVE_GIZMO_Z:" + tagBase, center, SharpDX.Vector3.UnitZ, axisLength, System.Windows.Media.Color.FromRgb(45, 130, 245), hitRadius);

            // 라벨 위치: 화살표 끝 + 화살표 길이의 12%.
            float labelGap = Math.Max(axisLength * 0.12f, 0.15f);
            if (allowX) AddMoveGizmoText("MOVE_GIZMO_X_TEXT:" + tagBase, "X", center + SharpDX.Vector3.UnitX * (axisLength + labelGap), new SharpDX.Color4(1.0f, 0.25f, 0.20f, 1.0f));
            if (allowY) AddMoveGizmoText("MOVE_GIZMO_Y_TEXT:" + tagBase, "Y", center + SharpDX.Vector3.UnitY * (axisLength + labelGap), new SharpDX.Color4(0.25f, 1.0f, 0.35f, 1.0f));
            if (allowZ) AddMoveGizmoText("MOVE_GIZMO_Z_TEXT:" + tagBase, "Z", center + SharpDX.Vector3.UnitZ * (axisLength + labelGap), new SharpDX.Color4(0.25f, 0.55f, 1.0f, 1.0f));

            // Gizmo는 별도 OverlayMove3D 오버레이를 추가하지 않는다. 선/글자 모두 실제 Viewport3DX 좌표계에서 렌더링한다.
            view1.InvalidateRender();
        }        /// <summary>
        /// Gizmo 드래그 종료 후 최종 데이터 반영.
        /// 단일 도형 또는 여러 도형 그룹 이동 모두 이 함수로 처리한다.
        /// _moveGizmoTargetItems를 기준으로 Shape만 수집해서 같은 delta로 이동한다.
        /// 이동 후 3D 모델, 리스트, 좌표 그리드, 화면 강제 갱신까지 같이 처리한다.
        /// </summary>
        private void CommitMoveGizmoDrag()
        {
            // Without a viewport the drag is ended without committing.
            if (view1 == null)
            {
                EndMoveGizmoDrag(false);
                return;
            }

            // The target list is copied now because ClearMoveGizmo later empties
            // _moveGizmoTargetItems. If the copy holds no shapes, it falls back to the owner when
            // the owner is a shape.
            List<DrawingItem> movedShapeTargets = GetUnique3DShapeItems(_moveGizmoTargetItems);

            if (movedShapeTargets.Count == 0 && IsShapeItem(_moveGizmoOwnerItem))
                movedShapeTargets.Add(_moveGizmoOwnerItem);

            // selectableTargets decides what gets reselected afterwards. It comes from the 3D
            // group selection, or from the moved shapes if that is empty.
            List<DrawingItem> selectableTargets = GetUnique3DSelectableItems(_selected3DGroupItems);

            if (selectableTargets.Count == 0)
                selectableTargets.AddRange(movedShapeTargets);

            // The owner and delta are read before EndMoveGizmoDrag and ClearMoveGizmo run, since
            // ClearMoveGizmo sets the owner to null.
            DrawingItem ownerBeforeClear = _moveGizmoOwnerItem;
            Vector3 finalDelta = _moveGizmoCurrentDelta;

            if (movedShapeTargets.Count == 0)
            {
                EndMoveGizmoDrag(false);
                return;
            }

            // The threshold is on the squared length, so a move shorter than 0.001 counts as a
            // plain click.
            if (finalDelta.LengthSquared() < 0.000001f)
            {
                // 클릭만 했고 실제 드래그가 없으면 기존 Gizmo를 그대로 유지한다.
                EndMoveGizmoDrag(false);
                return;
            }

            // The drag is ended before ClearMoveGizmo. That way ClearMoveGizmo does not see a live
            // drag and end it a second time.
            EndMoveGizmoDrag(false);

            // 기존 Gizmo는 모두 지우고 최종 delta 한 번만 반영한다.
            ClearMoveGizmo();

            // The final delta is applied once for all targets. The undo/dirty reason names a group
            // move only when more than one shape moved.
            CommitMoveGizmoDeltaToItems(
                movedShapeTargets,
                finalDelta,
                movedShapeTargets.Count > 1 ? "Move 3D Shape Group" : "Move 3D Shape");

            // 이동 후에도 선택된 그룹이 유지되도록 그룹 재적용. 같은 도형 그룹에 Move Gizmo를 유지하기 위해 그룹 재적용입니다.
            if (selectableTargets.Count > 1)
                Apply3DGroupSelection(selectableTargets, ownerBeforeClear);
            else if (ownerBeforeClear != null)
                Select3DItem(ownerBeforeClear);

            ResetMoveGizmoManualInputBoxes();
            view1.InvalidateRender();
        }

        /// <summary>
        /// 여러 도형을 같은 delta로 이동하는 공통 커밋 함수.
        /// 각 도형 Data[1997/2001/1998]에 delta를 합친 뒤 실제 Data[998] 등 단위 반영값을 갱신한다.
        /// </summary>
        private void CommitMoveGizmoDeltaToItems(
            List<DrawingItem> items,
            Vector3 delta,
            string dirtyReason)
        {
            // Adds one delta to every unique 3D shape in items and then runs the full refresh
            // chain. Duplicates are dropped first, so no shape is moved twice.
            List<DrawingItem> targets = GetUnique3DShapeItems(items);
            if (targets.Count == 0) return;

            foreach (var target in targets)
                ApplyMoveGizmoDeltaToShapeData(target, delta);

            // The dirty mark is set once for the whole batch, after all data changes and before
            // the refreshes.
            WinHelper.MarkDirty(dirtyReason);

            // TWP/Pit은 path 기반 원본 도형이므로 ground/pit 영향 확인
            if (targets.Any(x => GetItemTypeKey(x) == "pits"))
                RebuildGroundPavedOnly();

            // Every shape's data is updated before any model is rebuilt, so each RefreshShape3D
            // call sees the final positions.
            foreach (var target in targets)
                RefreshShape3D(AllItems, target, true, true);

            foreach (var target in targets)
            {
                RefreshOpenItemWindow(target);
                WorkbookUpdateByType(GetItemTypeKey(target), target);
            }

            // Only the currently selected item drives the grid and error UI, whether or not it was
            // among the moved targets.
            if (_selectedItem != null && _selectedItem.Data != null && _selectedItem.Data.Count > 0)
            {
                RefreshSelectedGridByItem(_selectedItem.Data[0]);
                ShowRenderingErrorUI(_selectedItem);
            }

            RefreshLeftPalette();

            // Pipe colours are recomputed only when settings entry 320, trimmed, equals "Rendering
            // Status" (case ignored).
            if (string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[320]?.Trim(), "Rendering Status", StringComparison.OrdinalIgnoreCase))
                MainWindow.PipeColorUpdateAsColorOption();

            // The error check is scheduled with the single item when one shape moved and with the
            // whole list otherwise.
            if (targets.Count == 1)
                CheckErrorUpdateRunButtonScheduled(targets[0]);
            else
                CheckErrorUpdateRunButtonScheduled(targets);
        }
        /// <summary>
        /// Moves only _moveGizmoOwnerItem by delta and refreshes it. Items without Data index 2 and
        /// deltas shorter than 0.001 are ignored.
        /// </summary>
        private void CommitMoveGizmoDelta(SharpDX.Vector3 delta, string dirtyReason)
        {
            if (view1 == null) return;

            // The owner is copied into a local because ClearMoveGizmo below sets
            // _moveGizmoOwnerItem to null.
            DrawingItem item = _moveGizmoOwnerItem;

            if (item == null || item.Data == null || item.Data.Count <= 2)
                return;

            // 조그만 클릭 흔들림은 무시
            if (delta.LengthSquared() < 0.000001f)
                return;

            // 실제 이동이 발생하는 순간 Gizmo는 잠시 제거하고 결과 반영.
            ClearMoveGizmo();

            // The gizmo is not redrawn here. The manual panel is reopened only when the moved item
            // is the selected one, which also sets the owner again.
            ApplyMoveGizmoDeltaToShapeData(item, delta);
            WinHelper.MarkDirty(dirtyReason);

            // TWP는 path 기반 Element이므로 실제 원본 도형도 변경됨을 의미
            if (GetItemTypeKey(item) == "pits")
                RebuildGroundPavedOnly();

            RefreshShape3D(AllItems, item, true, true);
            RefreshOpenItemWindow(item);
            WorkbookUpdateByType(GetItemTypeKey(item), item);
            RefreshSelectedGridByItem(item.Data[0]);
            ShowRenderingErrorUI(item);
            RefreshLeftPalette();

            if (string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[320]?.Trim(), "Rendering Status", StringComparison.OrdinalIgnoreCase))
                MainWindow.PipeColorUpdateAsColorOption();

            if (ReferenceEquals(_selectedItem, item))
                ShowMoveGizmoManualPanel(item);

            CheckErrorUpdateRunButtonScheduled(item);
            view1.InvalidateRender();
        }

        /// <summary>
        /// Opens the Location panel for a shape, makes it the gizmo owner, sets the title from
        /// Data[2], and shows zero deltas with the current location.
        /// </summary>
        private void ShowMoveGizmoManualPanel(DrawingItem item)
        {
            if (item == null || item.Data == null || item.Data.Count <= 2)
                return;

            if (!IsShapeItem(item))
                return;

            _moveGizmoOwnerItem = item;

            string tagName = item.Data[2] ?? "";

            MoveGizmoManualTitle.Text = string.IsNullOrWhiteSpace(tagName)
                ? "Location"
                : "Location : " + tagName;

            // Z uses the length label, the same as X, because GetMoveGizmoUnitText treats every
            // axis except Y alike.
            MoveGizmoManualUnitTextdX.Text = GetMoveGizmoUnitText("X");
            MoveGizmoManualUnitTextdY.Text = GetMoveGizmoUnitText("Y");
            MoveGizmoManualUnitTextdZ.Text = GetMoveGizmoUnitText("Z");
            MoveGizmoManualUnitTextX.Text = GetMoveGizmoUnitText("X");
            MoveGizmoManualUnitTextY.Text = GetMoveGizmoUnitText("Y");
            MoveGizmoManualUnitTextZ.Text = GetMoveGizmoUnitText("Z");

            ResetMoveGizmoManualInputBoxes();

            MoveGizmoManualPanel.Visibility = Visibility.Visible;
        }

        private void HideMoveGizmoManualPanel()
        {
            MoveGizmoManualPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// X, Y, Z Location 입력 박스를 현재 도형 위치로 되돌린다.
        /// </summary>
        private void ResetMoveGizmoManualInputBoxes()
        {
            // Clearing the flag means the next Enter reads the dX/dY/dZ boxes unless a position
            // box has focus.
            _moveGizmoLastEditedPositionBox = false;
            UpdateMoveGizmoManualInputBoxes(Vector3.Zero);
        }

        /// <summary>
        /// Writes the delta and the absolute location into the boxes in display units with three
        /// decimals. For example, delta.X = 0.25 with a length factor of 1000 shows "250.000".
        /// </summary>
        private void UpdateMoveGizmoManualInputBoxes(Vector3 delta)
        {
            // dX/dY/dZ는 이번 드래그/입력으로 변한 이동량이다.
            MoveGizmoDxBox.Text = (delta.X * GetMoveGizmoDisplayFactor("X")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);
            MoveGizmoDyBox.Text = (delta.Y * GetMoveGizmoDisplayFactor("Y")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);
            MoveGizmoDzBox.Text = (delta.Z * GetMoveGizmoDisplayFactor("Z")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);

            // X/Y/Z는 이동 시작점 + 이동량 = 대상 도형의 절대 Location이다.
            Vector3 location = GetMoveGizmoManualBasePosition() + delta;

            MoveGizmoXBox.Text = (location.X * GetMoveGizmoDisplayFactor("X")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);
            MoveGizmoYBox.Text = (location.Y * GetMoveGizmoDisplayFactor("Y")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);
            MoveGizmoZBox.Text = (location.Z * GetMoveGizmoDisplayFactor("Z")).ToString("0.000",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the storage-unit origin that deltas are measured from. During a drag it is the
        /// position where the drag started, so start plus the running delta gives the live
        /// location. Otherwise it is the owner's stored position, or zero.
        /// </summary>
        private Vector3 GetMoveGizmoManualBasePosition()
        {
            if (_isMoveGizmoDragging)
                return _moveGizmoDragStartOrigin;

            if (_isMoveModeDirectDragging)
                return _moveModeDirectStartOrigin;

            Vector3 p;
            if (_moveGizmoOwnerItem != null && TryGetShapeDataPosition3D(_moveGizmoOwnerItem, out p))
                return p;

            return Vector3.Zero;
        }

        /// <summary>
        /// X/Y/Z Location 입력 박스의 화면 단위 값을 저장 단위 delta로 변환한다.
        /// </summary>
        private bool TryBuildDeltaFromMoveGizmoPositionBoxes(out Vector3 delta, bool showWarning)
        {
            // Turns the typed absolute X/Y/Z into a delta from the base position. Blank boxes
            // parse as 0, so a blank box means location 0 on that axis, not "unchanged".
            delta = Vector3.Zero;

            double x, y, z;
            if (!TryParseMoveGizmoDisplayValue(MoveGizmoXBox.Text, out x) ||
                !TryParseMoveGizmoDisplayValue(MoveGizmoYBox.Text, out y) ||
                !TryParseMoveGizmoDisplayValue(MoveGizmoZBox.Text, out z))
            {
                if (showWarning)
                {
                    MessageBox.Show(this,
                        "Input only figure for X, Y, Z.",
                        "Move", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            Vector3 targetLocation = GetMoveGizmoManualBasePosition();

            double factorX = GetMoveGizmoDisplayFactor("X");
            double factorY = GetMoveGizmoDisplayFactor("Y");
            double factorZ = GetMoveGizmoDisplayFactor("Z");

            // Worked case: base X = 10, length factor 1000, typed X = 12000. Then 12000 / 1000 =
            // 12, and the delta X is 2.
            Vector3 inputLocation = new Vector3(
                (float)(x / factorX),
                (float)(y / factorY),
                (float)(z / factorZ));

            delta = inputLocation - targetLocation;
            return true;
        }

        private bool IsMoveGizmoPositionBox(TextBox box)
        {
            return ReferenceEquals(box, MoveGizmoXBox)
                || ReferenceEquals(box, MoveGizmoYBox)
                || ReferenceEquals(box, MoveGizmoZBox);
        }

        /// <summary>
        /// Runs when Enter is pressed in the panel. Position boxes take priority when one has focus
        /// or was edited last. Their values are converted into dX/dY/dZ text, and those three boxes
        /// are then parsed as the single source for the move.
        /// </summary>
        private void ApplyMoveGizmoManualInput()
        {
            if (_moveGizmoOwnerItem == null || _moveGizmoOwnerItem.Data == null)
                return;

            TextBox focusedBox = Keyboard.FocusedElement as TextBox;
            bool usePositionBoxes = (focusedBox != null && IsMoveGizmoPositionBox(focusedBox))
                || _moveGizmoLastEditedPositionBox;

            if (usePositionBoxes)
            {
                Vector3 inputDelta;
                // On a parse failure a warning is shown and nothing moves.
                if (!TryBuildDeltaFromMoveGizmoPositionBoxes(out inputDelta, true))
                    return;

                // X/Y/Z 입력값이 우선한다. 입력된 절대 위치를 delta로 환산해
                // dX/dY/dZ 박스에도 즉시 반영한다.
                UpdateMoveGizmoManualInputBoxes(inputDelta);
            }

            // The position path's delta reaches this point through the three-decimal text in the
            // boxes, so it is rounded to 0.001 display units.
            double dx, dy, dz;
            if (!TryParseMoveGizmoDisplayValue(MoveGizmoDxBox.Text, out dx) ||
                !TryParseMoveGizmoDisplayValue(MoveGizmoDyBox.Text, out dy) ||
                !TryParseMoveGizmoDisplayValue(MoveGizmoDzBox.Text, out dz))
            {
                MessageBox.Show(this,
                    "Input only fugure for dX, dY, dZ.",
                    "Move", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The delta boxes are normalized to invariant three-decimal text, and blank boxes
            // become "0.000".
            FormatMoveGizmoDeltaBox(MoveGizmoDxBox);
            FormatMoveGizmoDeltaBox(MoveGizmoDyBox);
            FormatMoveGizmoDeltaBox(MoveGizmoDzBox);

            // The display values are divided by the unit factors to get storage units. In the
            // example above, 2000 / 1000 gives 2.
            Vector3 delta2 = new Vector3(
                (float)(dx / GetMoveGizmoDisplayFactor("X")),
                (float)(dy / GetMoveGizmoDisplayFactor("Y")),
                (float)(dz / GetMoveGizmoDisplayFactor("Z")));

            List<DrawingItem> selectableTargets = GetUnique3DSelectableItems(_selected3DGroupItems);
            List<DrawingItem> shapeTargets = GetUnique3DShapeItems(selectableTargets);
            DrawingItem ownerBeforeApply = _moveGizmoOwnerItem;

            // A selection of more than one item moves every shape in it and then reapplies the
            // group selection. Otherwise only the gizmo owner moves.
            if (selectableTargets.Count > 1)
            {
                CommitMoveGizmoDeltaToItems(
                    shapeTargets,
                    delta2,
                    shapeTargets.Count > 1 ? "Move 3D Shape Group" : "Move 3D Shape");
                Apply3DGroupSelection(selectableTargets, ownerBeforeApply);
            }
            else
            {
                CommitMoveGizmoDelta(delta2, "Move 3D Shape");
            }
        }

        /// <summary>
        /// Enter applies the typed move and Escape restores the current location. Both keys are
        /// marked handled so they do not reach other handlers.
        /// </summary>
        private void MoveGizmoManualPanel_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ApplyMoveGizmoManualInput();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ResetMoveGizmoManualInputBoxes();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Parses one box value. Blank or null input counts as 0 and succeeds.
        /// </summary>
        private bool TryParseMoveGizmoDisplayValue(string raw, out double value)
        {
            value = 0;
            raw = raw?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(raw))
                return true;

            // The current culture is tried first, then invariant. In a comma-decimal culture "1.5"
            // fails the first parse and the invariant one reads it as 1.5.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;

            if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Rewrites a box in invariant "0.000" form when it parses and leaves text that does not
        /// parse untouched.
        /// </summary>
        private void FormatMoveGizmoDeltaBox(TextBox box)
        {
            if (box == null) return;

            double value;
            if (TryParseMoveGizmoDisplayValue(box.Text, out value))
            {
                box.Text = value.ToString("0.000",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Adds the delta to the stored coordinates: X into entry 1997, Y into 2001 and Z into
        /// 1998. The display values are then rebuilt from those entries.
        /// </summary>
        private void ApplyMoveGizmoDeltaToShapeData(DrawingItem item, SharpDX.Vector3 delta)
        {
            // 저장용 원본 좌표(1997 / 2001 / 1998)
            AddDataDouble(item, 1997, delta.X);
            // AddDataDouble pads Data past index 2001, so the direct index reads in
            // shapeApplyUnitChange that follow stay within the list.
            AddDataDouble(item, 2001, delta.Y);
            AddDataDouble(item, 1998, delta.Z);

            // 화면/리포트/입력 단위 반영값(997 / 1001 / 998)
            shapeApplyUnitChange(item);
        }

        /// <summary>
        /// Derives each display entry from its stored entry. The "&lt;empty&gt;" marker passes
        /// through unchanged, and other values are multiplied by the unit factor and written with
        /// the default ToString.
        /// </summary>
        private void shapeApplyUnitChange(DrawingItem item)
        {
            // Code order: 1997 becomes 997 using Length, 1998 becomes 998 using Length, and 2001
            // becomes 1001 using Elevation. Entry 2001 carries the Y delta, which matches Y using
            // the elevation factor in GetMoveGizmoDisplayFactor.
            if (item == null || item.Data == null) return;

            // X -> 997
            item.Data[997] = item.Data[1997] == "<empty>"
                ? "<empty>"
                : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1997])
                   * UnitSettingWindow.GetA("Length")).ToString();

            // Y -> 998
            item.Data[998] = item.Data[1998] == "<empty>"
                ? "<empty>"
                : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[1998])
                   * UnitSettingWindow.GetA("Length")).ToString();


            // Z -> 1001
            item.Data[1001] = item.Data[2001] == "<empty>"
                ? "<empty>"
                : (OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[2001])
                   * UnitSettingWindow.GetA("Elevation")).ToString();

            
        }

        /// <summary>
        /// Adds delta to the numeric value stored at one index of item.Data. The list is padded
        /// with "&lt;empty&gt;" first when it is too short.
        /// </summary>
        private void AddDataDouble(DrawingItem item, int index, double delta)
        {
            if (item == null || item.Data == null) return;

            while (item.Data.Count <= index)
                item.Data.Add("<empty>");

            double value = OBLELIX.Utils.CalculationHelper.ToDouble(item.Data[index]) + delta;
            // The "0.####" format keeps at most four decimals, so 1.23456 is stored as "1.2346".
            // Rounding happens on every move and can build up over repeated moves.
            item.Data[index] = value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
        
    }
}
