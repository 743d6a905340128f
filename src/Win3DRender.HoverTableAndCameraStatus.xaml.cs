/*
 * Adds hover tables, hit testing, camera panning and projection switching, status text and window
 * teardown to the 3D render window. A mouse move goes through UpdateHoverTable3D, which maps the
 * mesh under the cursor to a DrawingItem by matching the mesh Tag to the item's Data[2]. It then
 * waits 350 ms on a shared timer before asking the main window for table content. The pending
 * item, the shown item and the last hover point carry state from the move to the timer tick. The
 * camera helpers work on whichever perspective or orthographic camera is active, convert one into
 * the other while keeping the visible height, and show positions scaled by the Length unit factor.
 * OnClosed sets the closing flag first so hit tests stop, then removes labels and disposes the
 * controllers, viewports and effects manager in turn.
 */
using HelixToolkit.Wpf.SharpDX;
using Markdig.Extensions.Tables;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using Vector3 = SharpDX.Vector3;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using DiffuseMaterial = HelixToolkit.Wpf.SharpDX.DiffuseMaterial;
using static OBLELIX.Helpers.Shape3DRenderer;
using static OBLELIX.Helpers.Viewport3DCommonHelper;
using Color = System.Windows.Media.Color;


namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Resolves a click to an item using only the first hit that has a model. Unlike
        /// GetHover3DItem, it does not trim the tag, does not strip a liquid suffix, does not skip
        /// helper meshes other than Ground and ObstacleMap, and compares those two tags
        /// case-sensitively. It returns null when nothing is hit or no item's Data[2] matches.
        /// </summary>
        private DrawingItem GetClicked3DItem(System.Windows.Point pos)
        {
            var hits = view1.FindHits(pos);
            var mesh = hits?.FirstOrDefault(h => h.ModelHit != null)?.ModelHit as MeshGeometryModel3D;
            if (mesh == null) return null;

            string tag = mesh.Tag?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(tag)) return null;
            if (tag == "Ground" || tag == "ObstacleMap") return null;

            return AllItems
                .FirstOrDefault(x => x != null && x.Data != null && x.Data.Count > 2 &&
                                     string.Equals(x.Data[2], tag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every condition must hold before FindHits is called. The window and viewport must be
        /// loaded, visible and non-zero in size, and the camera, render host and render context
        /// must all exist. Otherwise the viewport's hit test can run while it is only partly built
        /// or already torn down.
        /// </summary>
        private bool CanFindHits3D()
        {
            // 종료/초기화 시점에는 HitTest를 막습니다.
            return _initial3DLoadCompleted
                && !_is3DClosing
                && base.IsLoaded
                && view1 != null
                && view1.IsLoaded
                && view1.IsVisible
                && view1.ActualWidth > 0
                && view1.ActualHeight > 0
                && view1.Camera != null
                && view1.RenderHost != null
                && view1.RenderContext != null;
        }

        /// <summary>
        /// Walks the hits in the order FindHits returns them. Each hit's mesh Tag is trimmed, and
        /// helper geometry (ground, obstacle map, grid, drop preview, move gizmo, local axes) is
        /// skipped. The first tag that resolves to an item wins, and hits whose tag matches no item
        /// are passed over rather than ending the search.
        /// </summary>
        private DrawingItem GetHover3DItem(System.Windows.Point pos)
        {
            if (!CanFindHits3D()) return null;

            try
            {
                var hits = view1.FindHits(pos);
                if (hits == null) return null;

                foreach (var hit in hits)
                {
                    if (!(hit.ModelHit is MeshGeometryModel3D mesh)) continue;

                    string tag = (mesh.Tag?.ToString() ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(tag)) continue;
                    if (string.Equals(tag, "Ground", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(tag, "ObstacleMap", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(tag, "MAIN_GRID", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(tag, DropPreviewTag, StringComparison.OrdinalIgnoreCase)) continue;
                    if (tag.StartsWith(MoveGizmoTagPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (tag.Contains(LocalCoordinateTagSuffix, StringComparison.OrdinalIgnoreCase)) continue;

                    // A/W/T 유체 3D는 Tag가 "5_liquid"처럼 만들어지므로 "_liquid" 제거
                    string itemTag = tag.EndsWith("_liquid", StringComparison.OrdinalIgnoreCase)
            ? tag.Substring(0, tag.Length - "_liquid".Length)
            : tag;

                    // The item is found by a case-insensitive match of its Data[2] against the
                    // tag; entries whose Data has two or fewer elements can never match.
                    var item = AllItems.FirstOrDefault(x =>
                        x != null
                        && x.Data != null
                        && x.Data.Count > 2
                        && string.Equals(x.Data[2], itemTag, StringComparison.OrdinalIgnoreCase));

                    if (item != null)
                    {
                        // An item whose type (Data[1]) starts with "wayp" and that has more than
                        // 91 entries is redirected. Its Data[91] is matched against the Data[0] of
                        // a connector-style pipe, so the hover shows that pipe. If no such pipe
                        // exists, the item itself is returned.
                        if (item.Data.Count > 91 && item.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
                        {
                            string parentPipeId = item.Data[91]?.Trim() ?? "";
                            var parentPipe = AllItems.FirstOrDefault(x =>
                                x != null && x.Data != null && x.Data.Count > 2 &&
                                string.Equals(x.Data[0]?.Trim(), parentPipeId, StringComparison.OrdinalIgnoreCase) &&
                                IsConnectorStylePipe(x.Data[1]));

                            return parentPipe ?? item;
                        }
                        return item;
                    }
                }
            }
            catch (NullReferenceException)
            {
                // Viewport3DX 내부 HitTest 타이밍 문제. 이 프레임은 조용히 넘깁니다.
            }
            catch (ObjectDisposedException)
            {
                // 닫히는 중 HitTest가 호출된 경우 조용히 넘깁니다.
            }


            // Reached when no hit resolves to an item or when one of the caught exceptions ends
            // the search, so callers treat both as "nothing under the cursor".
            return null;
        }

        /// <summary>
        /// Two items count as the same when they are one object or when their Data[0] values match
        /// case-insensitively. Null items, or items with null or empty Data, are never equal to a
        /// different object, so comparing against a cleared field returns false.
        /// </summary>
        private static bool IsSameHover3DItem(DrawingItem left, DrawingItem right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left?.Data == null || right?.Data == null || left.Data.Count == 0 || right.Data.Count == 0) return false;

            return string.Equals(left.Data[0], right.Data[0], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is checked both on every mouse move and again when the delay timer fires. A drag,
        /// button press or menu that starts during the 350 ms wait therefore still cancels the
        /// table.
        /// </summary>
        private bool IsHoverTable3DSuppressed()
        {
            // 선택 모드가 아니거나 다른 모드, 드래그, 마우스 버튼, Ctrl 키, 컨텍스트 메뉴가 활성화된 경우
            // 새 3D 표와 표시 대기를 모두 비표시합니다.
            return !_isSelectMode
                || _isPanMode
                || _isReferenceImageEditMode
                || IsMoveModeActive
                || _isMoveModeDirectDragging
                || _isMoveGizmoDragging
                || _isBoxSelectPending
                || _isBoxSelecting
                || _dropPreviewModel != null
                || Mouse.LeftButton == MouseButtonState.Pressed
                || Mouse.RightButton == MouseButtonState.Pressed
                || Mouse.MiddleButton == MouseButtonState.Pressed
                || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                || (view1.ContextMenu?.IsOpen ?? false);
        }

        /// <summary>
        /// Builds the popup and timer once. The early return needs both fields to be set, so later
        /// calls reuse the same instances and handler.
        /// </summary>
        private void EnsureHoverTable3DInfrastructure()
        {
            if (_hoverTable3DPopup != null && _hoverTable3DTimer != null) return;

            // The popup opens at the mouse point, offset 14 px right and down. Hit testing is off
            // so the popup does not take mouse events away from the viewport under it.
            _hoverTable3DPopup = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.MousePoint,
                PlacementTarget = view1,
                HorizontalOffset = 14,
                VerticalOffset = 14,
                IsHitTestVisible = false
            };

            _hoverTable3DTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            // The timer works as a one-shot: it stops itself first, then re-resolves the item at
            // the last recorded point. The table is shown only if nothing suppresses it, the
            // cursor is still over the same item, and that item is still in AllItems.
            _hoverTable3DTimer.Tick += (_, _) =>
            {
                _hoverTable3DTimer.Stop();

                var candidate = _pendingHover3DItem;
                var current = GetHover3DItem(_lastHover3DPoint);
                if (candidate == null || IsHoverTable3DSuppressed() || !IsSameHover3DItem(candidate, current) || !AllItems.Contains(candidate))
                {
                    HideHoverTable3D();
                    return;
                }

                // The table content comes from the main window. If there is no main window, or it
                // returns no content, the table is hidden instead of opening an empty popup.
                var content = (System.Windows.Application.Current.MainWindow as MainWindow)?.CreateHoverTableForItem(candidate);
                if (content == null)
                {
                    HideHoverTable3D();
                    return;
                }

                _hoverTable3DPopup.Child = content;
                _hoverTable3DPopup.IsOpen = true;
                // Moving the item from pending to shown makes later moves over the same item
                // return early in UpdateHoverTable3D, so the popup stays open without being
                // rebuilt.
                _shownHover3DItem = candidate;
                _pendingHover3DItem = null;
            };
        }

        /// <summary>
        /// Records the cursor point for the timer tick, then hides, keeps or restarts the delayed
        /// table based on what is under the cursor.
        /// </summary>
        private void UpdateHoverTable3D(System.Windows.Point pos)
        {
            _lastHover3DPoint = pos;

            if (IsHoverTable3DSuppressed())
            {
                HideHoverTable3D();
                return;
            }

            var item = GetHover3DItem(pos);
            if (item == null)
            {
                HideHoverTable3D();
                return;
            }

            // If the item is already shown or already waiting, the method returns without touching
            // the timer. Restarting it on every pixel of movement would keep pushing the 350 ms
            // delay back, and the table would never appear while the cursor moves within one item.
            if (IsSameHover3DItem(item, _shownHover3DItem) || IsSameHover3DItem(item, _pendingHover3DItem))
                return;

            EnsureHoverTable3DInfrastructure();
            // A new item closes any open table first. Restarting the timer then gives the new
            // candidate a full delay before it is shown.
            _hoverTable3DPopup.IsOpen = false;
            _hoverTable3DPopup.Child = null;
            _shownHover3DItem = null;
            _pendingHover3DItem = item;
            _hoverTable3DTimer.Stop();
            _hoverTable3DTimer.Start();
        }

        /// <summary>
        /// Clears both the pending and shown items so the next hover starts fresh. It can run
        /// before EnsureHoverTable3DInfrastructure has been called, because the timer call is
        /// null-conditional and a null popup returns early.
        /// </summary>
        private void HideHoverTable3D()
        {
            _hoverTable3DTimer?.Stop();
            _pendingHover3DItem = null;
            _shownHover3DItem = null;

            if (_hoverTable3DPopup == null) return;
            _hoverTable3DPopup.IsOpen = false;
            _hoverTable3DPopup.Child = null;
        }

        private void View1_MouseLeaveForHoverTable(object sender, MouseEventArgs e)
        {
            HideHoverTable3D();
            // In palette placement mode the drop preview follows the cursor, so it is removed when
            // the mouse leaves the viewport.
            if (_is3DPalettePlacementMode)
                Remove3DDropPreview();
        }

        private void View1_PreviewMouseWheelForHoverTable(object sender, MouseWheelEventArgs e)
        {
            // Wheel zoom moves the scene under the cursor, so an open or pending table would point
            // at the wrong item.
            HideHoverTable3D();
        }

        /// <summary>
        /// The pan step is 8% of the look distance (perspective) or of the view width
        /// (orthographic), with a floor of 0.5. A look length of 20 gives 1.6, while a length of 5
        /// gives 0.4, which is raised to 0.5.
        /// </summary>
        private double GetPanStep()
        {
            if (view1.Camera is PerspectiveCamera perspectiveCamera)
                return Math.Max(perspectiveCamera.LookDirection.Length * 0.08, 0.5);

            if (view1.Camera is OrthographicCamera orthographicCamera)
                return Math.Max(orthographicCamera.Width * 0.08, 0.5);

            return 1.0;
        }

        /// <summary>
        /// Moves the camera in its own screen plane. The right vector is look × up, and the offset
        /// is (right·xFactor + up·yFactor)·step. Only Position changes; LookDirection stays a
        /// relative vector, so the view slides sideways instead of turning.
        /// </summary>
        private void MoveCameraByScreen(double xFactor, double yFactor)
        {
            Vector3D lookDirection;
            Vector3D upDirection;
            Point3D position;

            if (view1.Camera is PerspectiveCamera perspectiveCamera)
            {
                lookDirection = perspectiveCamera.LookDirection;
                upDirection = perspectiveCamera.UpDirection;
                position = perspectiveCamera.Position;
            }
            else if (view1.Camera is OrthographicCamera orthographicCamera)
            {
                lookDirection = orthographicCamera.LookDirection;
                upDirection = orthographicCamera.UpDirection;
                position = orthographicCamera.Position;
            }
            else
            {
                return;
            }

            // Normalizing both vectors before the cross product keeps the offset length equal to
            // step times the factors, whatever the camera's zoom distance.
            lookDirection.Normalize();
            upDirection.Normalize();

            var rightDirection = Vector3D.CrossProduct(lookDirection, upDirection);
            rightDirection.Normalize();

            var step = GetPanStep();
            var move = (rightDirection * xFactor + upDirection * yFactor) * step;
            var newPosition = new Point3D(
                position.X + move.X,
                position.Y + move.Y,
                position.Z + move.Z);

            // The camera type is checked again because the new position has to be assigned through
            // the concrete camera type.
            if (view1.Camera is PerspectiveCamera perspectiveCameraToSet)
                perspectiveCameraToSet.Position = newPosition;
            else if (view1.Camera is OrthographicCamera orthographicCameraToSet)
                orthographicCameraToSet.Position = newPosition;

            view1.InvalidateRender();
        }

        /// <summary>
        /// Returns while the window is not loaded, and while _updatingFarPlaneUi is set, so slider
        /// values set from code do not write back into the settings.
        /// </summary>
        private void FarPlaneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this.IsLoaded || view1 == null) return;
            if (_updatingFarPlaneUi) return;

            // The slider is in display units. Dividing by the Length factor gives meters; a factor
            // of 1000 turns a slider value of 5000 into 5 stored meters. A zero factor is replaced
            // by 1 to avoid dividing by zero.
            double length = UnitSettingWindow.GetA("Length");
            if (length == 0) length = 1;
            double farPlaneValue = e.NewValue;          // 현재 거리단위 값
            _farPlaneDistanceMeters = farPlaneValue / length;          // 내부 저장은 미터

            var u = AppSettings.GlobalProjectData.UserSetItem;

            // 표시용 521 저장
            u.Data[FarPlaneDisplayIndex] = farPlaneValue.ToString();

            // 계산용 621 저장
            u.Data[FarPlaneMeterIndex] = _farPlaneDistanceMeters.ToString();

            // The camera far plane is applied after both settings entries are written, and the
            // label then shows the whole-number display value followed by the unit text from
            // Data[1005].
            ApplyFarPlaneToCamera();

            if (FarPlaneValueText != null)
            {
                FarPlaneValueText.Text = $"{farPlaneValue:0} {AppSettings.GlobalProjectData.UserSetItem.Data[1005]}";
            }

            WinHelper.MarkDirty("FarPlane changed");
            view1.InvalidateRender();
        }

        /// <summary>
        /// Shows the camera position, the Helix pivot and the distance between them, each
        /// multiplied by the Length factor. This reverses the division done for the far plane
        /// slider.
        /// </summary>
        private void UpdateCameraPositionText()
        {
            // 단위 문자열
            string unit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];

            if (CameraPosText == null || view1?.Camera == null) return;

            Point3D pos;

            if (view1.Camera is PerspectiveCamera persp)
                pos = persp.Position;
            else if (view1.Camera is OrthographicCamera ortho)
                pos = ortho.Position;
            else
                return;

            CameraPosText.Text =
        $"Camera: X={pos.X * UnitSettingWindow.GetA("Length"):0.00}  Y={pos.Y * UnitSettingWindow.GetA("Length"):0.00}  Z={pos.Z * UnitSettingWindow.GetA("Length"):0.00} {unit}";

            if (PivotPosText != null || CamPivotDistText != null)
            {
                if (TryGetActualHelixPivot(view1, out var pivot))
                {
                    if (PivotPosText != null)
                    {
                        PivotPosText.Text =
                            $"Pivot: X={pivot.X * UnitSettingWindow.GetA("Length"):0.00}  Y={pivot.Y * UnitSettingWindow.GetA("Length"):0.00}  Z={pivot.Z * UnitSettingWindow.GetA("Length"):0.00} {unit}";
                    }

                    // Straight-line distance in meters before scaling: a camera at (3,4,0) and a
                    // pivot at the origin give 5.
                    double dist = Math.Sqrt(
                        Math.Pow(pos.X - pivot.X, 2) +
                        Math.Pow(pos.Y - pivot.Y, 2) +
                        Math.Pow(pos.Z - pivot.Z, 2));

                    if (CamPivotDistText != null)
                    {
                        CamPivotDistText.Text = $"Distance: {dist * UnitSettingWindow.GetA("Length"):0.00} {unit}";
                    }
                }
                else
                {
                    // When the pivot cannot be read, both labels show placeholder text instead of
                    // keeping stale numbers.
                    if (PivotPosText != null)
                        PivotPosText.Text = "Pivot: (not available)";

                    if (CamPivotDistText != null)
                        CamPivotDistText.Text = "Distance: (not available)";
                }
            }
        }

        /// <summary>
        /// The reference image modes exclude one another through else-if, so at most one of their
        /// labels appears. Move, snap and paused-pipe labels are added on top, and all labels are
        /// joined with a bar separator.
        /// </summary>
        private void UpdateModeStatusOverlay()
        {
            if (ModeStatusOverlay == null || ModeStatusText == null) return;

            var labels = new List<string>();

            if (_isReferenceImageLocating)
            {
                labels.Add("PLOT PLAN LOCATION : SELECT REFERENCE POINT");
            }
            else if (_isReferenceImageCalibrating)
            {
                labels.Add(_referenceImageCalibrationPoint1 == null
                    ? "PLOT PLAN CALIBRATION : SELECT FIRST POINT"
                    : "PLOT PLAN CALIBRATION : SELECT SECOND POINT");
            }
            else if (_isReferenceImageEditMode)
            {
                labels.Add("PLOT PLAN UNDERLAY ADJUST : TOP PLAN");
            }

            if (IsMoveModeActive)
            {
                string face = string.IsNullOrWhiteSpace(_moveModePlaneFace) ? "Top" : _moveModePlaneFace;
                labels.Add($"MOVE MODE : {face.ToUpperInvariant()} PLAN");
            }

            // The snap label is left out while calibrating or locating. When the grid size is
            // blank or "<empty>", it falls back to the numeric snap size formatted invariantly
            // with up to three decimals (2 shows as "2", 0.25 as "0.25"). Trim drops the trailing
            // space when the unit is empty.
            if (IsSnapModeActive && !_isReferenceImageCalibrating && !_isReferenceImageLocating)
            {
                string gridSize = viewModel?.GridSize;
                if (string.IsNullOrWhiteSpace(gridSize) || gridSize == "<empty>")
                {
                    gridSize = GetMoveSnapGridSize().ToString("0.###", CultureInfo.InvariantCulture);
                }

                string gridUnit = viewModel?.GridUnit ?? "";
                labels.Add($"SNAP : GRID SIZE {gridSize} {gridUnit}".Trim());
            }

            if (viewModel?.IsPipeUpdatePaused ?? false)
                labels.Add("PIPE RENDERING : PAUSED");

            // With no labels the overlay is collapsed, so it takes no layout space.
            if (labels.Count == 0)
            {
                ModeStatusText.Text = "";
                ModeStatusOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ModeStatusText.Text = string.Join("   |   ", labels);
                ModeStatusOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The underlay counts as shown only when the data exists, is marked visible, holds image
        /// text and has a positive width and depth. A zero-sized image therefore never replaces the
        /// ground.
        /// </summary>
        private bool ShouldShowPlotPlanUnderlay()
        {
            return _referenceImageData != null
                && _referenceImageData.Visible
                && !string.IsNullOrWhiteSpace(_referenceImageData.ImageBase64)
                && _referenceImageData.Width3D > 0
                && _referenceImageData.Depth3D > 0;
        }

        private void RefreshGroundForPlotPlanUnderlay()
        {
            // 3D Ground Mesh를 즉시 다시 만듭니다.
            if (view1 == null) return;

            // Ground와 plot outline label은 Tag로 다시 찾아 제거합니다.
            // 생성 시 할당된 instance 참조에만 의존하지 않기 때문에 Clear→Add 이후에도 누적되지 않습니다.
            foreach (var old in view1.Items
                .Where(x =>
                {
                    string elementTag = x.Tag?.ToString() ?? "";
                    return string.Equals(elementTag, "Ground", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(elementTag, "__3D_PLOT_OUTLINE__", StringComparison.OrdinalIgnoreCase);
                })
                .ToList())
            {
                // 재질에 DiffuseMap이 있는 경우 참조를 해제합니다.
                if (old is MeshGeometryModel3D oldMesh)
                {
                    // Setting DiffuseMap to null releases the texture reference before the mesh
                    // leaves the scene. It runs on the ToList snapshot, because removing items
                    // while enumerating view1.Items would break the enumeration.
                    if (oldMesh.Material is PhongMaterial oldPhong) oldPhong.DiffuseMap = null;
                    else if (oldMesh.Material is DiffuseMaterial oldDiffuse) oldDiffuse.DiffuseMap = null;
                }

                view1.Items.Remove(old);
            }

            bool enabled = ShouldShowPlotPlanUnderlay();
            // The ground is rebuilt with the third argument false when the underlay is enabled.
            // The plot outline is added only in that case, at the reference image's 3D height.
            AddGroundPaved(view1, AllItems, !enabled);

            if (enabled)
                AddPlotOutline(view1, ReferenceImage3DY);
        }

        /// <summary>
        /// In reference image edit mode a switch to perspective is refused, and the projection
        /// controller only re-reads the current camera. The view width and height are clamped to at
        /// least 1 so the aspect ratio never divides by zero before layout.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (_isReferenceImageEditMode && !toOrthographic)
            {
                _projectionModeController?.RefreshFromCamera();
                return;
            }

            if (view1?.Camera == null) return;

            var oldCam = view1.Camera;

            double w =
            System.Math.Max(1.0, view1.ActualWidth);

            double h = Math.Max(1.0, view1.ActualHeight);
            double aspect = w / h;

            if (oldCam is PerspectiveCamera pc && toOrthographic)
            {
                // The orthographic width is set so the plane at the look distance keeps its
                // visible height. With distance 10 and a 45° field of view, the height is
                // 2·10·tan(22.5°) ≈ 8.28, and at aspect 1.5 the width is about 12.43.
                double dist = pc.LookDirection.Length;
                double vFov = pc.FieldOfView * Math.PI / 180.0;

                // 투시 카메라가 바라보는 중심 면의 세로 높이
                double worldH = 2.0 * dist * Math.Tan(vFov * 0.5);

                // Ortho Width는 "가로 폭"이므로 화면 비율 보정
                double orthoW = worldH * aspect;

                view1.Camera = new OrthographicCamera
                {
                    Position = pc.Position,
                    LookDirection = pc.LookDirection,
                    UpDirection = pc.UpDirection,
                    Width = Math.Max(orthoW, 0.1),
                    NearPlaneDistance = pc.NearPlaneDistance,
                    FarPlaneDistance = pc.FarPlaneDistance
                };
            }
            else if (oldCam is OrthographicCamera oc && !toOrthographic)
            {
                // 직교 카메라는 Target이 없으니 LookDirection 길이를 거리로 사용
                double dist = Math.Max(oc.LookDirection.Length, 1e-6);

                // Ortho Width(가로 폭)를 현재 화면 비율로 세로 높이 복원
                double worldH = oc.Width / aspect;

                double vFovRad = 2.0 * Math.Atan((worldH * 0.5) / dist);
                double vFovDeg = vFovRad * 180.0 / Math.PI;

                view1.Camera = new PerspectiveCamera
                {
                    Position = oc.Position,
                    LookDirection = oc.LookDirection,
                    UpDirection = oc.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, vFovDeg)),
                    NearPlaneDistance = oc.NearPlaneDistance,
                    FarPlaneDistance = oc.FarPlaneDistance
                };
            }

            // Field-of-view changes through the viewport are turned off after the swap. The view
            // cube and the position labels are refreshed because the camera object has been
            // replaced.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();

            _viewCubeController?.UpdateOrientation();
            UpdateCameraPositionText();
        }

        /// <summary>
        /// Setting _is3DClosing and clearing _initial3DLoadCompleted first makes CanFindHits3D
        /// fail, so hover hit tests that fire during teardown stop before anything is disposed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _is3DClosing = true;
            SelectedItemGridW.Dispose();
            _selectedGridPendingEdits.Clear();
            _initial3DLoadCompleted = false;
            HideHoverTable3D();

            ClearAll3DNameLabels();

            // Win3D가 닫힐 때 name/tag 라벨도 함께 정리합니다.
            foreach (var item in AllItems.Where(x => x?.Data != null && x.Data.Count > 2))
            {
                // Each item's labels are removed by tag: "t", "l" and "n" each followed by the
                // item's Data[2]. Items with a blank Data[2] are skipped because they have no
                // labels to match.
                string nodeName = item.Data[2] ?? "";
                if (string.IsNullOrWhiteSpace(nodeName)) continue;
                OBLELIX.Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + nodeName);
                OBLELIX.Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + nodeName);
                OBLELIX.Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + nodeName);
            }

            // The static Active reference is cleared only if it still points at this window, so
            // another window registered later is left in place.
            if (ReferenceEquals(Win3DRender.Active, this))
                Win3DRender.Active = null;

            // 카메라 위치 표시 타이머가 닫힌 창 객체를 붙잡지 않도록 정지합니다.
            _cameraPosTimer.Stop();

            // 3D View Cube와 직교/투시 전환 상태를 먼저 분리
            _viewCubeController?.Dispose();
            // The controllers are disposed before their viewports so they do not act on a disposed
            // viewport. Each later cleanup block has its own try, so a failure in one still lets
            // the rest run.
            _projectionModeController?.Dispose();

            // === 잠재적 참조 해제 ===
            try
            {
                // ViewCube는 별도 Viewport3DX라서 따로 닫아줍니다.
                ViewCubeView.Items.Clear();
                ViewCubeView.Dispose();
            }
            catch (Exception)
            {
                // 닫히는 중 생길 수 있는 예외는 앱 종료를 방해하지 않도록 무시합니다.
            }

            try
            {
                // Plot Plan Underlay의 Bitmap/Texture 핸들을 먼저 해제합니다.
                RemoveReferenceImageVisualOnly();

                // 메인 Items 컬렉션만 정리 (AllItems는 그대로 유지)
                view1.Items.Clear();
                // Only the viewport's Items are cleared; AllItems keeps the project data after the
                // window closes.
                view1.Dispose();
            }
            catch (Exception)
            {
                // 닫히는 중 생길 수 있는 예외는 앱 종료를 방해하지 않도록 무시합니다.
            }

            try
            {
                // The effects manager is removed from the window resources before it is disposed,
                // so no resource lookup can return the disposed instance. base.OnClosed runs last,
                // after all cleanup.
                if (base.Resources.Contains("effectsManager"))
                    base.Resources.Remove("effectsManager");

                _windowEffectsManager?.Dispose();
                _windowEffectsManager = null;
            }
            catch (Exception)
            {
                // 닫히는 중 생길 수 있는 예외는 앱 종료를 방해하지 않도록 무시합니다.
            }


            base.OnClosed(e);
        }

        /// <summary>
        /// Returns the surface point of the first hit that has a model, with no tag filtering, so
        /// ground and helper meshes count. On a miss it returns false and leaves worldPoint at
        /// Vector3.Zero.
        /// </summary>
        private bool TryGetHitWorldPoint(System.Windows.Point pos, out Vector3 worldPoint)
        {
            worldPoint = Vector3.Zero;

            var hits = view1.FindHits(pos);
            if (hits == null || hits.Count == 0)
                return false;

            var hit = hits.FirstOrDefault(h => h.ModelHit != null);
            if (hit == null)
                return false;

            worldPoint = hit.PointHit;
            return true;
        }
    }
}
