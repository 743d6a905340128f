/*
 * Turns mouse and keyboard input in the 3D view into selection, box selection, context menus,
 * deletion and move-mode dragging of shape items. A left press in move mode either toggles group
 * membership (Ctrl), starts a box select, selects a connector, or selects a shape and starts a
 * direct drag. The drag start stores the anchor's data position, two plane axes and their screen
 * direction and pixel scale. Each mouse move converts the screen offset from the start point into
 * an absolute world delta, snaps it if needed and applies it as a preview. The commit restores the
 * preview, writes the delta to all target shapes and rebuilds the selection. Group selection lives
 * in _selected3DGroupItems and is keyed by the tag at Data[2], compared without regard to case.
 */
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using OBLELIX.ViewModels;
using SharpDX;
using SharpVectors.Converters;
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Thread = System.Threading.Thread;

namespace OBLELIX
{
    public partial class Win3DRender
        : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Returns true when it consumed the press and set Handled, or false to pass the click on
        /// to the older move-mode logic. The checks run in a fixed order: gizmo pin hit, Ctrl
        /// toggle, empty space, connector, non-shape, grouped shape, and finally a new single
        /// shape.
        /// </summary>
        private bool TryHandleMoveModeLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsMoveModeActive)
            {
                return false;
            }

            if (!_isSelectMode)
            {
                return false;
            }

            System.Windows.Point currentMouse = e.GetPosition(view1);

            // 기존 Move Access Pin 클릭은 Helix HitTest가 아니라 OverlayCanvas 사각형 기반이므로
            // 기존 Move Mode 로직을 그대로 통과시킨다.
            if (!string.IsNullOrWhiteSpace(GetHitMoveGizmoTag(currentMouse)))
            {
                return false;
            }

            // A null result means empty space, which the branch below turns into a box select.
            DrawingItem clickedItem = GetClicked3DItem(currentMouse);

            // Ctrl + Data Set 계열 아이템은 그룹 Add/Remove로 처리
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                Is3DGroupSelectableItem(clickedItem))
            {
                Toggle3DGroupSelection(clickedItem);
                e.Handled = true;
                return true;
            }

            // 빈 공간 클릭은 기존 SAP Box Select 시작과 동일
            if (clickedItem == null)
            {
                BeginBoxSelect(
                    e.GetPosition(view1),
                    e.GetPosition(OverlayCanvas));

                e.Handled = true;
                return true;
            }

            // Connector 아이템은 그룹 선택 상태를 유지하거나 단일 선택
            if (IsConnectorItem(clickedItem))
            {
                // A count of one is treated as a single selection, so a connector only keeps the
                // group when at least two items are selected and one shares its tag. No drag
                // starts for connectors in either case.
                if (_selected3DGroupItems.Count > 1 && IsItemInSelected3DGroup(clickedItem))
                {
                    ShowSelectedItemGrid(clickedItem);
                    _selected3DTag = Get3DItemTag(clickedItem);

                    HighlightSelectedTags(
                        GetUnique3DSelectableItems(_selected3DGroupItems)
                            .Select(Get3DItemTag));

                    // Move Mode에서는 기존 Move Gizmo / Plan 입력창 숨김
                    ClearMoveGizmo();
                    HideMoveGizmoManualPanel();
                    RefreshSelectionAppearance();
                }
                else
                {
                    Select3DItem(clickedItem);
                }

                e.Handled = true;
                return true;
            }

            // Items that are neither shapes nor connectors are passed back to the caller's
            // move-mode handling.
            if (!IsShapeItem(clickedItem))
            {
                return false;
            }

            // SHP 그룹 선택 상태 안의 SHP 아이템을 클릭하면 그룹 단위 Gizmo 이동
            // Move Plane에서는 MouseWorldDelta 절대 이동이 아니라
            // "시작점 + MouseScreenDelta"를 현재 평면 축에 투영해 이동한다.
            if (_selected3DGroupItems.Count > 1 && IsItemInSelected3DGroup(clickedItem))
            {
                ShowSelectedItemGrid(clickedItem);
                RefreshSelectionAppearance();
                _selected3DTag = Get3DItemTag(clickedItem);

                // Only shapes, with duplicate tags removed, are moved. The highlight below also
                // includes connectors, so connected items stay visibly selected but do not move.
                List<DrawingItem> targets = GetUnique3DShapeItems(_selected3DGroupItems);

                HighlightSelectedTags(
                    GetUnique3DSelectableItems(_selected3DGroupItems)
                        .Select(Get3DItemTag));

                ClearLocalCoordinateSystem();
                ShowMoveGizmoForGroupUsingAnchor(clickedItem, targets);
                ShowMoveGizmoManualPanelForGroup(clickedItem);

                // BeginMoveModeDirectDrag rebuilds the same group target list from
                // _selected3DGroupItems, so this call decides what is actually previewed and
                // committed.
                BeginMoveModeDirectDrag(currentMouse, clickedItem);
                e.Handled = true;
                return true;
            }

            // 새 아이템 선택 시 기존 그룹 선택 상태 제거 후 단일 선택
            Select3DItem(clickedItem);
            // Select3DItem has already reset the group to this single item, so the gizmo and panel
            // are shown for one shape only.
            ClearLocalCoordinateSystem();
            ShowMoveGizmoForItem(clickedItem);
            ShowMoveGizmoManualPanel(clickedItem);
            BeginMoveModeDirectDrag(currentMouse, clickedItem);
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Sets up the state that UpdateMoveModeDirectDrag reads and CommitMoveModeDirectDrag
        /// consumes. _isMoveModeDirectDragging becomes true only after every step succeeds. On an
        /// early return the owner item and target list are already set, but mouse moves are ignored
        /// and the mouse is not captured.
        /// </summary>
        private void BeginMoveModeDirectDrag(System.Windows.Point startMouse, DrawingItem item)
        {
            if (!IsShapeItem(item))
            {
                return;
            }

            _moveModeDirectItem = item;
            _moveModeDirectStartMouse = startMouse;

            // Move Mode 자체 Preview 대상 저장
            _moveGizmoOwnerItem = item;
            // Cleared first so items from an earlier drag are not carried into this preview or
            // commit.
            _moveGizmoTargetItems.Clear();

            if (_selected3DGroupItems.Count > 1 &&
                IsItemInSelected3DGroup(item))
            {
                _moveGizmoTargetItems.AddRange(
                    GetUnique3DShapeItems(_selected3DGroupItems));
            }
            else
            {
                _moveGizmoTargetItems.Add(item);
            }

            // Starts at zero, so a click without movement commits nothing.
            _moveGizmoCurrentDelta = Vector3.Zero;

            // 드래그 시작 위치에 최종 이동 Delta 벡터를 더하는 방식이다.
            // 따라서 원점은 항상 Preview 적용 전 원본 좌표로 유지한다.
            if (!TryGetShapeDataPosition3D(item, out _moveModeDirectStartOrigin))
            {
                return;
            }

            // The current plane face picks two world axes. The mouse offset is split between these
            // two axes only.
            GetMoveModePlaneAxes(_moveModePlaneFace, out _moveModePlaneAxisA, out _moveModePlaneAxisB);

            // For each axis this yields its on-screen direction and how many pixels one world unit
            // spans at the origin. Both axes must project, or the offset cannot be split and the
            // drag is abandoned.
            bool okA = TryPrepareMoveGizmoDragScale(
                _moveModeDirectStartOrigin,
                _moveModePlaneAxisA,
                out _moveModeScreenDirA,
                out _moveModePixelsPerWorldA);

            bool okB = TryPrepareMoveGizmoDragScale(
                _moveModeDirectStartOrigin,
                _moveModePlaneAxisB,
                out _moveModeScreenDirB,
                out _moveModePixelsPerWorldB);

            if (!okA || !okB)
            {
                return;
            }

            // Caches the original transforms before the flag is set. The preview can then be
            // undone when EndMoveModeDirectDrag restores and clears them.
            CacheMoveGizmoPreviewTargets();

            _isMoveModeDirectDragging = true;
            UpdateMoveGizmoManualInputBoxes(Vector3.Zero);

            // Capture keeps move and release events coming to view1 when the pointer leaves it.
            // EndMoveModeDirectDrag releases it.
            view1.CaptureMouse();
            view1.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        // 현재 Move Plane의 object-space 2개 축
        private void GetMoveModePlaneAxes(string face, out Vector3 axisA, out Vector3 axisB)
        {
            // After normalisation, South/North give X and Y, East/West give Z and Y, and
            // Top/Bottom give X and Z. Any face name not listed falls to the X/Z case.
            face = NormalizeMovePlanFace(face);

            switch (face)
            {
                case "South":
                case "North":
                    axisA = Vector3.UnitX;
                    axisB = Vector3.UnitY;
                    break;

                case "East":
                case "West":
                    axisA = Vector3.UnitZ;
                    axisB = Vector3.UnitY;
                    break;

                case "Top":
                case "Bottom":
                default:
                    axisA = Vector3.UnitX;
                    axisB = Vector3.UnitZ;
                    break;
            }
        }

        // Move Mode에서는 현재 Move Plane에 포함된 축만 Gizmo 핸들로 사용한다.
        private bool IsMoveGizmoAxisAllowed(string axis)
        {
            // Outside move mode every axis is allowed. In move mode, for example, face "East"
            // yields Z and Y, so "X" returns false and its handle is not offered.
            if (!IsMoveModeActive)
            {
                return true;
            }

            GetMoveModePlaneAxes(
                _moveModePlaneFace,
                out Vector3 axisA,
                out Vector3 axisB);

            return IsSameMoveGizmoAxis(axisA, axis)
                || IsSameMoveGizmoAxis(axisB, axis);
        }

        // Move Mode에서 선택 축과 같은 Move Plane 안의 다른 축을 화살표 측면 방향으로 구한다.
        private bool TryGetMoveModeArrowSide(string axis, out Vector3 side)
        {
            // Side stays zero on every false return, so callers get no direction to draw.
            side = Vector3.Zero;

            if (!IsMoveModeActive)
            {
                return false;
            }

            GetMoveModePlaneAxes(
                _moveModePlaneFace,
                out Vector3 axisA,
                out Vector3 axisB);

            // Axis names other than X, Y and Z map to zero and are rejected by the length check
            // below.
            Vector3 selectedAxis = axis switch
            {
                "X" => Vector3.UnitX,
                "Y" => Vector3.UnitY,
                "Z" => Vector3.UnitZ,
                _ => Vector3.Zero
            };

            if (selectedAxis.LengthSquared() < 0.0001f)
            {
                return false;
            }

            // Example: face "Top" gives X and Z, so axis "X" matches A and side becomes Z. Axis
            // "Y" matches neither and the method returns false.
            if (IsParallelMoveGizmoAxis(axisA, selectedAxis))
            {
                side = axisB;
            }
            else if (IsParallelMoveGizmoAxis(axisB, selectedAxis))
            {
                side = axisA;
            }
            else
            {
                return false;
            }

            // 선택 축에 수직인 성분만 남겨 항상 평면 내부로 표시한다.
            side = side - selectedAxis * Vector3.Dot(side, selectedAxis);

            if (side.LengthSquared() < 0.0001f)
            {
                return false;
            }

            side = Vector3.Normalize(side);
            return true;
        }

        /// <summary>
        /// Counts vectors as parallel when the absolute cosine between them exceeds 0.99, which is
        /// within about 8.1 degrees in either direction. A near-zero vector is never parallel to
        /// anything.
        /// </summary>
        private bool IsParallelMoveGizmoAxis(Vector3 a, Vector3 b)
        {
            if (a.LengthSquared() < 0.0001f ||
                b.LengthSquared() < 0.0001f)
            {
                return false;
            }

            a = Vector3.Normalize(a);
            b = Vector3.Normalize(b);

            return Math.Abs(Vector3.Dot(a, b)) > 0.99f;
        }

        // 거의 같은 축인지 비교
        private bool IsSameMoveGizmoAxis(Vector3 dir, string axis)
        {
            // Only the named component is tested, so a diagonal such as (0.7, 0.7, 0) would match
            // both "X" and "Y".
            return axis switch
            {
                "X" => Math.Abs(dir.X) > 0.5f,
                "Y" => Math.Abs(dir.Y) > 0.5f,
                "Z" => Math.Abs(dir.Z) > 0.5f,
                _ => false
            };
        }

        /// <summary>
        /// The delta is always absolute from the drag start, not summed per event. That keeps the
        /// preview from drifting when events are skipped.
        /// </summary>
        private void UpdateMoveModeDirectDrag(System.Windows.Point currentMouse)
        {
            if (!_isMoveModeDirectDragging)
            {
                return;
            }

            double dx = currentMouse.X - _moveModeDirectStartMouse.X;
            double dy = currentMouse.Y - _moveModeDirectStartMouse.Y;
            double movePx = Math.Sqrt(dx * dx + dy * dy);

            Vector3 delta = Vector3.Zero;

            // A 3-pixel dead zone keeps the delta at zero, so a click with a small jitter commits
            // nothing.
            if (movePx >= 3.0)
            {
                // Each axis gets the dot product of the mouse offset with that axis' screen
                // direction. Example: if axis A's screen direction is (1, 0) at 50 pixels per
                // world unit, dragging dx = 100, dy = 0 gives projectedA = 100 and deltaA = 2
                // world units.
                double projectedA =
                    dx * _moveModeScreenDirA.X +
                    dy * _moveModeScreenDirA.Y;

                double projectedB =
                    dx * _moveModeScreenDirB.X +
                    dy * _moveModeScreenDirB.Y;

                // The floor of 0.0001 pixels per unit avoids a division by zero when an axis is
                // nearly edge-on to the camera.
                float deltaA =
                    (float)(projectedA / Math.Max(_moveModePixelsPerWorldA, 0.0001));

                float deltaB =
                    (float)(projectedB / Math.Max(_moveModePixelsPerWorldB, 0.0001));

                delta =
                    _moveModePlaneAxisA * deltaA +
                    _moveModePlaneAxisB * deltaB;

                // Snapping is applied to the whole absolute delta, so the anchor lands on grid
                // positions rather than stepping by grid units.
                if (IsSnapModeActive)
                {
                    delta = SnapMoveModePlaneDelta(delta);
                }
            }

            _moveGizmoCurrentDelta = delta;

            // The preview, input boxes and redraw all use the same delta, so what the user sees
            // matches what the commit will write.
            ApplyMoveGizmoPreviewDelta(_moveGizmoCurrentDelta);
            UpdateMoveGizmoManualInputBoxes(_moveGizmoCurrentDelta);
            view1.InvalidateRender();
        }

        // Move Mode Plane 드래그 Snap은 현재 Move Plane의 2개 축에만 적용한다.
        // 따라서 Plane 축에 대응되는 world 좌표가 저장된 Snap Grid 간격에 맞도록 보정한다.
        private Vector3 SnapMoveModePlaneDelta(Vector3 delta)
        {
            // Rounds the absolute position (start plus delta) to the nearest grid multiple on the
            // plane's coordinates and keeps the third coordinate at its start value. It then
            // returns the difference from the start. Example: with grid 0.5, start X 1.2 and delta
            // X 0.4, the candidate 1.6 rounds to 1.5, so the returned X delta is 0.3.
            double grid = GetMoveSnapGridSize();
            Vector3 candidateOrigin = _moveModeDirectStartOrigin + delta;
            Vector3 snappedOrigin = _moveModeDirectStartOrigin;

            bool snapX =
                Math.Abs(_moveModePlaneAxisA.X) > 0.5f ||
                Math.Abs(_moveModePlaneAxisB.X) > 0.5f;

            bool snapY =
                Math.Abs(_moveModePlaneAxisA.Y) > 0.5f ||
                Math.Abs(_moveModePlaneAxisB.Y) > 0.5f;

            bool snapZ =
                Math.Abs(_moveModePlaneAxisA.Z) > 0.5f ||
                Math.Abs(_moveModePlaneAxisB.Z) > 0.5f;

            // Math.Round defaults to rounding halves to even, so a candidate exactly halfway
            // between two grid lines goes to the even multiple.
            snappedOrigin.X = snapX
                ? (float)(Math.Round(candidateOrigin.X / grid) * grid)
                : _moveModeDirectStartOrigin.X;

            snappedOrigin.Y = snapY
                ? (float)(Math.Round(candidateOrigin.Y / grid) * grid)
                : _moveModeDirectStartOrigin.Y;

            snappedOrigin.Z = snapZ
                ? (float)(Math.Round(candidateOrigin.Z / grid) * grid)
                : _moveModeDirectStartOrigin.Z;

            return snappedOrigin - _moveModeDirectStartOrigin;
        }

        // Gizmo 축 드래그에서 선택한 축 방향의 delta만 보정
        private Vector3 SnapMoveGizmoAxisDelta(Vector3 delta)
        {
            // Uses the same absolute rounding, but only on coordinates where the dragged axis
            // direction has a component above 0.5. Example: direction (0, 1, 0), grid 1, start Y
            // 0.3, delta Y 2.4 gives candidate 2.7, rounded to 3, returning 2.7 on Y and zero on X
            // and Z.
            double grid = GetMoveSnapGridSize();
            Vector3 candidateOrigin = _moveGizmoDragStartOrigin + delta;
            Vector3 snappedOrigin = _moveGizmoDragStartOrigin;

            bool snapX = Math.Abs(_moveGizmoDragAxisDir.X) > 0.5f;
            bool snapY = Math.Abs(_moveGizmoDragAxisDir.Y) > 0.5f;
            bool snapZ = Math.Abs(_moveGizmoDragAxisDir.Z) > 0.5f;

            snappedOrigin.X = snapX
                ? (float)(Math.Round(candidateOrigin.X / grid) * grid)
                : _moveGizmoDragStartOrigin.X;

            snappedOrigin.Y = snapY
                ? (float)(Math.Round(candidateOrigin.Y / grid) * grid)
                : _moveGizmoDragStartOrigin.Y;

            snappedOrigin.Z = snapZ
                ? (float)(Math.Round(candidateOrigin.Z / grid) * grid)
                : _moveGizmoDragStartOrigin.Z;

            return snappedOrigin - _moveGizmoDragStartOrigin;
        }

        /// <summary>
        /// Tries index 614 first, then index 514 divided by the length unit factor, and otherwise
        /// uses 1.0. A value of 0.0001 or less at either index falls through to the next choice.
        /// </summary>
        private double GetMoveSnapGridSize()
        {
            // Without user settings or their data list, the grid is 1.0.
            var userSet = AppSettings.GlobalProjectData.UserSetItem;
            if (userSet?.Data != null)
            {
                // Data[614] : 저장된 Snap Grid
                if (userSet.Data.Count > 614)
                {
                    double snapGridM =
                        CalculationHelper.ToDouble(userSet.Data[614]);

                    if (snapGridM > 0.0001)
                    {
                        return snapGridM;
                    }
                }

                // Data[514] : 화면 표시 단위 기준 Snap Grid
                if (userSet.Data.Count > 514)
                {
                    double snapGridDisplay =
                        CalculationHelper.ToDouble(userSet.Data[514]);

                    // Example: a factor of 1000 and a stored display value of 500 give a grid of
                    // 0.5.
                    double unitA = UnitSettingWindow.GetA("Length");

                    // A zero factor is replaced by 1 so the division below cannot fail, and the
                    // display value is then used as it is.
                    if (Math.Abs(unitA) < 1e-9)
                    {
                        unitA = 1.0;
                    }

                    double snapGridM = snapGridDisplay / unitA;

                    if (snapGridM > 0.0001)
                    {
                        return snapGridM;
                    }
                }
            }

            // 기본값 1
            return 1.0;
        }

        /// <summary>
        /// Called when a direct drag ends with a commit. It turns the previewed delta into a real,
        /// recorded move of every target shape.
        /// </summary>
        private void CommitMoveModeDirectDrag()
        {
            // Falls back to the anchor alone when the target list holds no shapes.
            List<DrawingItem> targets = GetUnique3DShapeItems(_moveGizmoTargetItems);

            if (targets.Count == 0 && IsShapeItem(_moveModeDirectItem))
            {
                targets.Add(_moveModeDirectItem);
            }

            // The selection may include connectors as well as the moved shapes, so the connected
            // items can be reselected after the move.
            List<DrawingItem> selectionTargets = GetUnique3DSelectableItems(_selected3DGroupItems);

            if (selectionTargets.Count == 0)
            {
                selectionTargets.AddRange(targets);
            }

            // The anchor and delta are copied here because EndMoveModeDirectDrag clears
            // _moveModeDirectItem and _moveGizmoCurrentDelta.
            DrawingItem anchorItem = _moveModeDirectItem;
            Vector3 commitDelta = _moveGizmoCurrentDelta;
            // A squared length of 0.000001 means a movement under about 0.001 world units is
            // treated as none.
            bool hasDelta = commitDelta.LengthSquared() >= 0.000001f;

            // Preview 대상 제거
            EndMoveModeDirectDrag(keepPreview: false);

            // 이동량이 거의 없으면 Undo 기록/데이터 갱신을 하지 않고 선택 상태만 유지
            if (!hasDelta)
            {
                return;
            }

            ClearMoveGizmo();

            // The action label depends on how many shapes move, so single and group moves are
            // recorded under different names.
            CommitMoveGizmoDeltaToItems(
                targets,
                commitDelta,
                targets.Count > 1
                    ? "Move Mode 3D Shape Group"
                    : "Move Mode 3D Shape");

            // 이동 후 SHP와 연결된 Connect 아이템까지 함께 선택 상태 유지.
            if (anchorItem != null && IsShapeItem(anchorItem))
            {
                // Several selection targets rebuild the group around the anchor. A single target
                // goes through Select3DItem, which in move mode shows the gizmo again.
                if (selectionTargets.Count > 1)
                {
                    Apply3DGroupSelection(selectionTargets, anchorItem);
                }
                else
                {
                    Select3DItem(anchorItem);
                }
            }

            // commit 이후에는 다음 Move 입력을 기본 0 Delta부터 시작한다.
            ResetMoveGizmoManualInputBoxes();
            view1.InvalidateRender();
        }


        /// <summary>
        /// Always clears the drag flag, the cached original transforms, the delta and the anchor
        /// item, and releases capture. keepPreview true leaves the preview transforms in place. The
        /// target list is left alone because BeginMoveModeDirectDrag clears it at the next drag.
        /// </summary>
        private void EndMoveModeDirectDrag(bool keepPreview)
        {
            _isMoveModeDirectDragging = false;

            if (!keepPreview)
            {
                RestoreMoveGizmoPreviewTargets();
            }

            _moveGizmoOriginalTransforms.Clear();
            _moveGizmoCurrentDelta = Vector3.Zero;
            _moveModeDirectItem = null;

            view1.ReleaseMouseCapture();
            // The cursor goes back to the hand in pan mode and to the arrow otherwise.
            view1.Cursor = _isPanMode
                ? System.Windows.Input.Cursors.Hand
                : System.Windows.Input.Cursors.Arrow;

            view1.InvalidateRender();
        }

        /// <summary>
        /// Records the item and world point under the pointer for the button-up handler, which
        /// opens the menu. Pan mode and non-select mode return without setting Handled, so the
        /// press keeps its default handling.
        /// </summary>
        private void View1_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reference image editing consumes the press and clears any pending item so no menu
            // opens.
            if (_isReferenceImageEditMode)
            {
                _rightClicked3DItem = null;
                _rightClicked3DWorldPoint = null;
                e.Handled = true;
                return;
            }

            // 우클릭 작업 전 기존 H-Beam Table Hover 창 숨김
            HideHoverTable3D();

            if (_isPanMode)
            {
                return;
            }

            if (!_isSelectMode)
            {
                return;
            }

            System.Windows.Point viewPoint = e.GetPosition(view1);

            Vector3 rightClickedWorld;

            // The world point is null when the ray hits no geometry. The menu still opens for a
            // found item without a point.
            _rightClicked3DWorldPoint =
                TryGetHitWorldPoint(viewPoint, out rightClickedWorld)
                    ? rightClickedWorld
                    : (Vector3?)null;

            DrawingItem rightClickedItem = GetClicked3DItem(viewPoint);

            _rightClicked3DItem = rightClickedItem;

            if (rightClickedItem == null)
            {
                e.Handled = true;
                return;
            }

            // An item outside the current group replaces the selection. An item inside a group
            // keeps it, so the group menu is offered.
            if (!IsItemInSelected3DGroup(rightClickedItem))
            {
                Select3DItem(rightClickedItem);
            }

            e.Handled = true;
        }

        private void View1_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isReferenceImageEditMode)
            {
                _rightClicked3DItem = null;
                _rightClicked3DWorldPoint = null;

                e.Handled = true;
                return;
            }

            if (_isPanMode)
            {
                return;
            }

            if (!_isSelectMode)
            {
                return;
            }

            // The pending fields are read and then cleared, so a later release without a matching
            // press cannot reopen a stale menu.
            DrawingItem clickedItem = _rightClicked3DItem;
            Vector3? clickedWorldPoint = _rightClicked3DWorldPoint;

            _rightClicked3DItem = null;
            _rightClicked3DWorldPoint = null;

            if (clickedItem == null)
            {
                e.Handled = true;
                return;
            }

            e.Handled = true;

            // The menu opens at ContextIdle priority, after the current mouse release has been
            // fully processed.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    Show3DItemContextMenu(clickedItem, clickedWorldPoint);
                }),
                DispatcherPriority.ContextIdle);
        }
        /// <summary>
        /// Closes any open menu first. It then builds the group menu when the item is in a
        /// multi-item group, or the single-item menu with the world point otherwise. A null menu
        /// means nothing is shown.
        /// </summary>
        private void Show3DItemContextMenu(
            DrawingItem item,
            Vector3? rightClickWorldPoint)
        {
            if (view1.ContextMenu != null)
            {
                view1.ContextMenu.IsOpen = false;
            }

            Fluent.ContextMenu contextMenu =
                IsItemInSelected3DGroup(item)
                    ? Build3DGroupContextMenu(item)
                    : Build3DContextMenu(item, rightClickWorldPoint);

            if (contextMenu == null)
            {
                return;
            }

            view1.ContextMenu = contextMenu;
            contextMenu.PlacementTarget = view1;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            // Only clears view1.ContextMenu if it still holds this menu, so a newer menu set in
            // the meantime is kept. Focus then returns to view1.
            contextMenu.Closed += (_, __) =>
            {
                if (view1.ContextMenu == contextMenu)
                {
                    view1.ContextMenu = null;
                }

                view1.Focus();
            };

            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// The steps after ShowSelectedItemGrid work from _selectedItem as it stands, not from
        /// clickedItem. Passing null, as Toggle3DGroupSelection does, reaches the clearing branch
        /// when _selectedItem ends up null.
        /// </summary>
        private void Select3DItem(DrawingItem clickedItem)
        {
            ShowSelectedItemGrid(clickedItem);

            // The group is always reset. A single shape or connector becomes a one-element group,
            // which IsItemInSelected3DGroup does not treat as a group.
            _selected3DGroupItems.Clear();

            if (_selectedItem == null)
            {
                _selected3DTag = "";
                ClearMoveGizmo();
                ClearSelectionHighlight();
                HideMoveGizmoManualPanel();
                RefreshSelectionAppearance();
                return;
            }

            _selected3DTag = _selectedItem.Data[2] ?? "";
            HighlightSelectedTag(_selected3DTag);

            if (Is3DGroupSelectableItem(_selectedItem))
            {
                _selected3DGroupItems.Add(_selectedItem);
            }

            // A shape always gets the manual input panel but gets the move gizmo only in move
            // mode. Any other item hides both.
            if (IsShapeItem(_selectedItem))
            {
                ShowMoveGizmoManualPanel(_selectedItem);

                // Move Mode에서는 Local Axis 대신 단일 SHP Move Gizmo를 즉시 표시
                if (IsMoveModeActive)
                {
                    ClearLocalCoordinateSystem();
                    ShowMoveGizmoForItem(_selectedItem);
                }
            }
            else
            {
                ClearMoveGizmo();
                HideMoveGizmoManualPanel();
            }

            RefreshSelectionAppearance();
        }

        /// <summary>
        /// Checks run in a fixed order. Reference image editing swallows every key, and Esc there
        /// cancels locating, then calibration, then leaves the mode. Placement Esc, text or grid
        /// focus, active drags, Ctrl+A and plain Delete follow.
        /// </summary>
        private void Win3DRender_PreviewKeyDown(
            object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            if (_isReferenceImageEditMode)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    if (_isReferenceImageLocating)
                    {
                        CancelReferenceImageLocate();
                    }
                    else if (_isReferenceImageCalibrating)
                    {
                        CancelReferenceImageCalibration();
                    }
                    else
                    {
                        ExitReferenceImageEditMode();
                    }
                }

                e.Handled = true;
                return;
            }

            // 3D 팔레트 배치 모드에서는 Esc로 배치를 취소한다.
            if (e.Key == System.Windows.Input.Key.Escape &&
                _is3DPalettePlacementMode)
            {
                Cancel3DPalettePlacement();
                e.Handled = true;
                return;
            }

            // TextBox / ComboBox / DataGrid 안에서 입력 중이면 단축키는 편집 데이터로 보낸다.
            if (Is3DTextOrGridInputFocused(e.OriginalSource))
            {
                return;
            }

            // 드래그 중에는 단축키를 처리하지 않는다.
            if (_isMoveGizmoDragging)
            {
                return;
            }

            if (_isMoveModeDirectDragging)
            {
                return;
            }

            // Ctrl+A = 현재 3DWindow 화면에 보이는 아이템 전체 선택
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                e.Key == System.Windows.Input.Key.A)
            {
                SelectAllVisible3DItems();
                e.Handled = true;
                return;
            }

            // Delete = 3D Window에서 개별 아이템 또는 선택된 그룹 삭제
            if (e.Key == System.Windows.Input.Key.Delete &&
                Keyboard.Modifiers == ModifierKeys.None)
            {
                // Handled is set only when something was actually deleted, so an unsupported item
                // lets Delete pass on.
                if (DeleteSelected3DItemByKey())
                {
                    e.Handled = true;
                }

                return;
            }
        }

        /// <summary>
        /// A multi-item group is deleted as a group. Otherwise the target is _selectedItem, or the
        /// first item in AllItems whose tag matches _selected3DTag without regard to case. The type
        /// prefix in Data[0] picks the deletion path, and any other type returns false.
        /// </summary>
        private bool DeleteSelected3DItemByKey()
        {
            if (_selected3DGroupItems.Count > 1)
            {
                return DeleteSelected3DGroupFrom3DWindow();
            }

            DrawingItem item = _selectedItem;

            if (item == null && !string.IsNullOrWhiteSpace(_selected3DTag))
            {
                item = AllItems.FirstOrDefault(x =>
                    x?.Data != null &&
                    x.Data.Count > 2 &&
                    string.Equals(
                        x.Data[2],
                        _selected3DTag,
                        StringComparison.OrdinalIgnoreCase));
            }

            if (item == null)
            {
                return false;
            }

            string type = GetData(item, 0);

            // SHP / 3DA는 복제된 3D Shape이므로 3D Window 전용 삭제
            if (type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                type.StartsWith("3DA", StringComparison.OrdinalIgnoreCase))
            {
                return DeleteSelectedShapeFrom3DWindow(item, showConfirmation: true);
            }

            // CON만 Data Set 도면에서 완전 삭제
            if (type.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                // The connector deletion runs on the main window. If the application's main window
                // is not a MainWindow, nothing is deleted.
                MainWindow ownerWindow =
                    System.Windows.Application.Current.MainWindow
                        as MainWindow;

                if (ownerWindow == null)
                {
                    return false;
                }

                if (!ownerWindow.DeleteSelectedConnector(
                        item,
                        showConfirmation: true))
                {
                    return false;
                }

                // After a successful connector delete, the local selection, highlight, panel and
                // palette are cleared and refreshed here.
                ShowSelectedItemGrid(null);
                _selectedItem = null;
                _selected3DTag = "";
                _selected3DGroupItems.Clear();

                HideMoveGizmoManualPanel();
                ClearSelectionHighlight();
                RefreshLeftPalette();
                view1.InvalidateRender();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the key came from inside a TextBox, ComboBox, WorkbookGrid or
        /// DataGrid, so typing there never triggers 3D shortcuts. A source that is not a
        /// DependencyObject returns false.
        /// </summary>
        private bool Is3DTextOrGridInputFocused(object originalSource)
        {
            DependencyObject source =
                originalSource as DependencyObject;

            if (source == null)
            {
                return false;
            }

            if (FindParent<System.Windows.Controls.TextBox>(source) != null)
            {
                return true;
            }

            if (FindParent<System.Windows.Controls.ComboBox>(source) != null)
            {
                return true;
            }

            if (source is WorkbookGrid ||
                FindParent<WorkbookGrid>(source) != null ||
                FindParent<System.Windows.Controls.DataGrid>(source) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs at least two group entries. Membership is a case-insensitive tag match, not
        /// reference identity, so a different instance with the same tag counts as a member.
        /// </summary>
        private bool IsItemInSelected3DGroup(DrawingItem item)
        {
            if (!Is3DGroupSelectableItem(item))
            {
                return false;
            }

            if (_selected3DGroupItems.Count <= 1)
            {
                return false;
            }

            string tag = Get3DItemTag(item);

            return _selected3DGroupItems.Any(x =>
                string.Equals(
                    Get3DItemTag(x),
                    tag,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns "" for a null item, null data, fewer than three entries or a null tag.
        /// </summary>
        private string Get3DItemTag(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
            {
                return "";
            }

            return item.Data[2] ?? "";
        }

        private static bool Is3DGroupSelectableItem(DrawingItem item)
        {
            return IsShapeItem(item) || IsConnectorItem(item);
        }

        /// <summary>
        /// Keeps only shapes and connectors with a non-blank tag. Duplicates by tag are removed
        /// without regard to case, keeping the first in order. Example: tags "A1", "a1", "B2" yield
        /// the "A1" and "B2" items.
        /// </summary>
        private List<DrawingItem> GetUnique3DSelectableItems(
            IEnumerable<DrawingItem> items)
        {
            if (items == null)
            {
                return new List<DrawingItem>();
            }

            return items
                .Where(Is3DGroupSelectableItem)
                .Where(x => !string.IsNullOrWhiteSpace(Get3DItemTag(x)))
                .GroupBy(
                    Get3DItemTag,
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Unlike GetUnique3DSelectableItems, blank tags are not filtered out, so all blank-tag
        /// shapes collapse into one entry.
        /// </summary>
        private List<DrawingItem> GetUnique3DShapeItems(
            IEnumerable<DrawingItem> items)
        {
            return items
                .Where(x => IsShapeItem(x))
                .GroupBy(
                    x => Get3DItemTag(x),
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Removes the first group entry sharing the clicked item's tag, or adds the item if none
        /// does. An empty group clears the selection through Select3DItem(null). Otherwise a copy
        /// of the list is applied with no anchor.
        /// </summary>
        private void Toggle3DGroupSelection(DrawingItem clickedItem)
        {
            if (!Is3DGroupSelectableItem(clickedItem))
            {
                return;
            }

            string tag = Get3DItemTag(clickedItem);

            DrawingItem existing = _selected3DGroupItems.FirstOrDefault(
                x => string.Equals(
                    Get3DItemTag(x),
                    tag,
                    StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                _selected3DGroupItems.Remove(existing);
            }
            else
            {
                _selected3DGroupItems.Add(clickedItem);
            }

            if (_selected3DGroupItems.Count == 0)
            {
                Select3DItem(null);
                return;
            }

            Apply3DGroupSelection(
                _selected3DGroupItems.ToList(),
                null);
        }

        /// <summary>
        /// Arms a pending box select without showing a rectangle. UpdateBoxSelect shows it only
        /// after the pointer travels far enough. The view1 point measures distance and the
        /// OverlayCanvas point positions the rectangle.
        /// </summary>
        private void BeginBoxSelect(System.Windows.Point startView, System.Windows.Point startOverlay)
        {
            _isBoxSelectPending = true;
            _isBoxSelecting = false;

            _boxSelectStartView = startView;
            _boxSelectStartOverlay = startOverlay;

            BoxSelectRect.Width = 0;
            BoxSelectRect.Height = 0;
            BoxSelectRect.Visibility = Visibility.Collapsed;

            view1.CaptureMouse();
        }

        /// <summary>
        /// A 6-pixel threshold in view1 coordinates separates a click from a box drag. Once
        /// crossed, box selection stays on even if the pointer returns near the start.
        /// </summary>
        private void UpdateBoxSelect(System.Windows.Point currentView, System.Windows.Point currentOverlay)
        {
            double dx = currentView.X - _boxSelectStartView.X;
            double dy = currentView.Y - _boxSelectStartView.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);

            if (!_isBoxSelecting && distance < 6)
            {
                return;
            }

            _isBoxSelecting = true;
            BoxSelectRect.Visibility = Visibility.Visible;

            // Min and Abs let the box grow in any direction. Example: start (100, 50) and current
            // (40, 80) give left 40, top 50, width 60 and height 30.
            double left = Math.Min(_boxSelectStartOverlay.X, currentOverlay.X);
            double top = Math.Min(_boxSelectStartOverlay.Y, currentOverlay.Y);
            double width = Math.Abs(currentOverlay.X - _boxSelectStartOverlay.X);
            double height = Math.Abs(currentOverlay.Y - _boxSelectStartOverlay.Y);

            Canvas.SetLeft(BoxSelectRect, left);
            Canvas.SetTop(BoxSelectRect, top);
            BoxSelectRect.Width = width;
            BoxSelectRect.Height = height;
        }
    }
}
