/*
 * Lets the user edit a plot plan underlay lying flat on the ground of the 3D view. A two-click
 * calibration rescales it from a known real distance, an edit mode draws its border and corner
 * handles, and a fixed top-down orthographic camera frames it. The underlay's placement lives in
 * _referenceImageData, with PositionX/PositionZ as the minimum corner and Width3D/Depth3D as its
 * extent; the textured quad, border, handles and outline are all rebuilt from that record.
 * Calibration runs as a click sequence: HandleReferenceImageCalibrationClick stores point 1, then
 * point 2, asks for the real distance, and ApplyReferenceImageCalibration rescales around point 1
 * and saves. Overlay models are created lazily, added to view1.Items, and nulled when removed so
 * the next update re-creates them.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX
{
    public partial class Win3DRender
    {
        /// <summary>
        /// Redraws the calibration overlay as one line model: a plus-shaped pin at each picked
        /// point and, once both points exist, a segment joining them. The geometry is rebuilt on
        /// every call, so pin size follows the current zoom.
        /// </summary>
        private void UpdateReferenceImageCalibrationVisuals()
        {
            // Outside calibration, before point 1 is picked, or without a view, the overlay is
            // removed rather than drawn.
            if (!_isReferenceImageCalibrating || !_referenceImageCalibrationPoint1.HasValue || view1 == null)
            {
                RemoveReferenceImageCalibrationVisuals();
                return;
            }

            // The model is created once and reused; RemoveReferenceImageCalibrationVisuals nulls
            // this field, so the next update adds a fresh model to view1.Items.
            if (_referenceImageCalibrationModel == null)
            {
                _referenceImageCalibrationModel = new LineGeometryModel3D
                {
                    Color = Colors.Orange,
                    Thickness = 2.5,
                    DepthBias = -100002,
                    IsHitTestVisible = false,
                    Tag = ReferenceImageCalibrationTag
                };
                view1.Items.Add(_referenceImageCalibrationModel);
            }

            // Pin half-length follows the orthographic view width so pins keep a similar on-screen
            // size. A width of 10 gives 0.08; a width of 1 gives 0.008, which is raised to the
            // 0.015 floor. Perspective cameras use a fixed 0.03.
            float pinHalf = view1.Camera is OrthographicCamera orthographic
                ? (float)Math.Max(orthographic.Width * 0.008, 0.015)
                : 0.03f;
            var builder = new LineBuilder();
            void AddPin(Vector3 p)
            {
                // The picked point keeps its X and Z but takes the overlay height, so every pin
                // sits on the same plane whatever Y the pick returned.
                var center = new Vector3(p.X, ReferenceImageCalibrationVisualY, p.Z);
                builder.AddLine(
                    center - Vector3.UnitX * pinHalf,
                    center + Vector3.UnitX * pinHalf);
                builder.AddLine(
                    center - Vector3.UnitZ * pinHalf,
                    center + Vector3.UnitZ * pinHalf);
            }

            AddPin(_referenceImageCalibrationPoint1.Value);
            if (_referenceImageCalibrationPoint2.HasValue)
            {
                AddPin(_referenceImageCalibrationPoint2.Value);
                // The connecting segment shows the distance being measured and is flattened onto
                // the overlay height the same way as the pins.
                builder.AddLine(
                    new Vector3(_referenceImageCalibrationPoint1.Value.X, ReferenceImageCalibrationVisualY, _referenceImageCalibrationPoint1.Value.Z),
                    new Vector3(_referenceImageCalibrationPoint2.Value.X, ReferenceImageCalibrationVisualY, _referenceImageCalibrationPoint2.Value.Z));
            }

            _referenceImageCalibrationModel.Geometry = builder.ToLineGeometry3D();
            view1.InvalidateRender();
        }

        /// <summary>
        /// Can be called repeatedly; when there is no model it only resets the field.
        /// </summary>
        private void RemoveReferenceImageCalibrationVisuals()
        {
            if (view1 != null && _referenceImageCalibrationModel != null)
            {
                view1.Items.Remove(_referenceImageCalibrationModel);
            }
            _referenceImageCalibrationModel = null;
        }

        /// <summary>
        /// Handles one click of the calibration sequence. The first accepted click sets point 1.
        /// The second sets point 2, measures the distance and asks the user for the real one.
        /// </summary>
        private void HandleReferenceImageCalibrationClick(System.Windows.Point mousePosition)
        {
            if (!_isReferenceImageCalibrating || _referenceImageData == null)
            {
                return;
            }

            // Clicks for which TryGetReferenceImagePoint yields no point are ignored, and the
            // current points stay as they are.
            if (!TryGetReferenceImagePoint(mousePosition, out Vector3 point))
            {
                return;
            }

            if (!_referenceImageCalibrationPoint1.HasValue)
            {
                _referenceImageCalibrationPoint1 = point;
                // Clearing point 2 keeps an earlier second point from being drawn together with
                // the new first one.
                _referenceImageCalibrationPoint2 = null;
                UpdateReferenceImageCalibrationVisuals();
                UpdateModeStatusOverlay();
                return;
            }

            _referenceImageCalibrationPoint2 = point;
            UpdateReferenceImageCalibrationVisuals();

            // Distance is measured in the ground plane from X and Z only, ignoring height. Points
            // at (0,0) and (3,4) give 5.
            double dx = _referenceImageCalibrationPoint2.Value.X - _referenceImageCalibrationPoint1.Value.X;
            double dz = _referenceImageCalibrationPoint2.Value.Z - _referenceImageCalibrationPoint1.Value.Z;
            double measuredMeters = Math.Sqrt((dx * dx) + (dz * dz));
            // A near-zero distance would make the later scale division blow up. Only point 2 is
            // discarded, so the user keeps point 1 and picks the second point again.
            if (measuredMeters <= 1e-6)
            {
                MessageBox.Show(
                    "The two calibration points are too close together.\nPlease select the second point again.",
                    "Plot Plan Calibration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                _referenceImageCalibrationPoint2 = null;
                UpdateReferenceImageCalibrationVisuals();
                return;
            }

            // Cancelling the dialog abandons the whole calibration, not just the second point.
            if (!TryShowReferenceImageCalibrationDialog(measuredMeters, out double actualMeters))
            {
                CancelReferenceImageCalibration();
                return;
            }

            ApplyReferenceImageCalibration(measuredMeters, actualMeters);
        }

        /// <summary>
        /// Shows a modal dialog built in code that displays the measured distance in the user's
        /// length unit and offers a box for the actual distance. Returns false on cancel. On OK,
        /// actualMeters holds the entered value converted back to meters.
        /// </summary>
        private bool TryShowReferenceImageCalibrationDialog(double measuredMeters, out double actualMeters)
        {
            actualMeters = 0;
            // unitFactor converts meters to the display unit. A non-finite or non-positive factor
            // falls back to 1, so the division done on OK never uses zero.
            double unitFactor = UnitSettingWindow.GetA("Length");
            if (!double.IsFinite(unitFactor) || unitFactor <= 0)
            {
                unitFactor = 1.0;
            }

            double measuredDisplay = measuredMeters * unitFactor;
            // The unit label text comes from the project's user setting at index 1005 when the
            // list is long enough; otherwise it is blank.
            string unit = AppSettings.GlobalProjectData.UserSetItem.Data.Count > 1005
                ? AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? ""
                : "";

            // The box starts with the measured value, so accepting it unchanged gives a scale of
            // about 1, differing only by the three-decimal rounding.
            var actualBox = new TextBox
            {
                Text = measuredDisplay.ToString("0.###", CultureInfo.InvariantCulture),
                Width = 110,
                Height = 24,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Style = TryFindResource("TextBoxBlueInputStyle") as Style
            };

            var panel = new StackPanel { Margin = new Thickness(15) };
            var measuredRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
            measuredRow.Children.Add(new TextBlock { Text = "Measured distance", Width = 130, VerticalAlignment = VerticalAlignment.Center });
            measuredRow.Children.Add(new TextBlock
            {
                Text = measuredDisplay.ToString("0.###", CultureInfo.InvariantCulture),
                Width = 110,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
            measuredRow.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            var actualRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
            actualRow.Children.Add(new TextBlock { Text = "Actual distance", Width = 130, VerticalAlignment = VerticalAlignment.Center });
            actualRow.Children.Add(actualBox);
            actualRow.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            panel.Children.Add(measuredRow);
            panel.Children.Add(actualRow);

            var okButton = new Button { Content = "OK", Width = 80, Height = 24, Margin = new Thickness(5), IsDefault = true };
            var cancelButton = new Button { Content = "Cancel", Width = 80, Height = 24, Margin = new Thickness(5), IsCancel = true };
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);

            var dialog = new Window
            {
                Title = "Plot Plan Calibration",
                Width = 360,
                Height = 180,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Content = panel
            };

            // Set only by a valid OK click, captured by the handler below, and read after the
            // dialog closes.
            double acceptedMeters = 0;
            okButton.Click += (_, _) =>
            {
                string text = actualBox.Text?.Trim() ?? "";
                // The && binds before the ||, so the text is rejected only when both parses fail,
                // or when the value is infinite, NaN, zero or negative. Invariant culture is tried
                // first, so "2.5" always parses. NumberStyles.Float allows no thousands separator,
                // so "2,5" fails there and can still succeed under a culture whose decimal
                // separator is a comma. A rejected entry keeps the dialog open.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double actualDisplay) &&
                    !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out actualDisplay) ||
                    !double.IsFinite(actualDisplay) || actualDisplay <= 0)
                {
                    MessageBox.Show("Actual distance must be a positive number.", "Invalid Calibration Distance", MessageBoxButton.OK, MessageBoxImage.Warning);
                    actualBox.Focus();
                    actualBox.SelectAll();
                    return;
                }

                // Converts back to meters: with a factor of 1000, an entry of 5000 gives 5.
                // Setting DialogResult closes the dialog.
                acceptedMeters = actualDisplay / unitFactor;
                dialog.DialogResult = true;
            };
            // Focusing and selecting the text on load lets the user type over the prefilled value
            // at once.
            dialog.Loaded += (_, _) =>
            {
                actualBox.Focus();
                actualBox.SelectAll();
            };

            // Any result other than true, including null, counts as not accepted.
            bool accepted = WinHelper.ShowDialogWithShake(dialog) == true;
            if (!accepted)
            {
                return false;
            }

            actualMeters = acceptedMeters;
            return true;
        }

        /// <summary>
        /// Rescales the underlay by actual/measured while keeping calibration point 1 on the same
        /// spot of the image. It then saves, marks the project as changed, and leaves calibration
        /// while staying in edit mode.
        /// </summary>
        private void ApplyReferenceImageCalibration(double measuredMeters, double actualMeters)
        {
            // Invalid input cancels the calibration instead of applying a partial change.
            if (_referenceImageData == null || !_referenceImageCalibrationPoint1.HasValue ||
                measuredMeters <= 1e-6 || actualMeters <= 0)
            {
                CancelReferenceImageCalibration();
                return;
            }

            double scale = actualMeters / measuredMeters;
            if (!double.IsFinite(scale) || scale <= 0)
            {
                CancelReferenceImageCalibration();
                return;
            }

            double oldX = _referenceImageData.PositionX;
            double oldZ = _referenceImageData.PositionZ;
            double oldWidth = _referenceImageData.Width3D;
            double oldDepth = _referenceImageData.Depth3D;
            // A zero or negative size would make the anchor fractions below divide by zero.
            if (oldWidth <= 0 || oldDepth <= 0)
            {
                CancelReferenceImageCalibration();
                return;
            }

            Vector3 anchor = _referenceImageCalibrationPoint1.Value;
            // anchorU and anchorV give point 1's fractional position within the image. Example:
            // PositionX 0, Width3D 10 and anchor X 4 give U 0.4. With scale 2 the width becomes 20
            // and PositionX becomes 4 - 0.4 * 20 = -4, so point 1 stays 40% across the image.
            double anchorU = (anchor.X - oldX) / oldWidth;
            double anchorV = (anchor.Z - oldZ) / oldDepth;
            double newWidth = oldWidth * scale;
            double newDepth = oldDepth * scale;

            // Width and depth are scaled by the same factor, so the image keeps its aspect ratio.
            _referenceImageData.Width3D = newWidth;
            _referenceImageData.Depth3D = newDepth;
            _referenceImageData.PositionX = anchor.X - (anchorU * newWidth);
            _referenceImageData.PositionZ = anchor.Z - (anchorV * newDepth);

            UpdateReferenceImageModelGeometry();
            SaveReferenceImageDataToProject();
            WinHelper.MarkDirty("3D Plot Plan Underlay calibrated");
            // The calibration flag must be cleared before UpdateReferenceImageEditVisuals runs.
            // Otherwise that method would draw the calibration overlay again instead of the border
            // and handles.
            _isReferenceImageCalibrating = false;
            _referenceImageCalibrationPoint1 = null;
            _referenceImageCalibrationPoint2 = null;
            RemoveReferenceImageCalibrationVisuals();
            // The top view is reapplied so the camera reframes the resized image.
            ApplyReferenceImageTopView();
            UpdateReferenceImageEditVisuals();
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1.Cursor = Cursors.Arrow;
            view1.InvalidateRender();
            view1.Focus();
        }

        /// <summary>
        /// Switches the view into underlay editing and does nothing without underlay data. Palette
        /// placement, drags, move mode, box selection and the current selection are all discarded
        /// first, so no other tool holds the mouse or a gizmo during editing.
        /// </summary>
        private void EnterReferenceImageEditMode()
        {
            if (_referenceImageData == null)
            {
                return;
            }

            Cancel3DPalettePlacement();
            HideHoverTable3D();
            if (_isMoveModeDirectDragging)
            {
                // keepPreview: false discards the drag in progress instead of committing a partial move.
                EndMoveModeDirectDrag(keepPreview: false);
            }

            if (_isMoveGizmoDragging)
            {
                // The gizmo drag is discarded the same way as the direct drag.
                EndMoveGizmoDrag(keepPreview: false);
            }

            if (viewModel != null && viewModel.IsMoveMode)
            {
                viewModel.IsMoveMode = false;
                MoveModeCheckBox.IsChecked = false;
                UpdateMovePlanToggleButtons("");
            }

            // Box selection may be mid-gesture, so both flags are reset and the mouse capture is
            // released.
            _isBoxSelectPending = false;
            _isBoxSelecting = false;
            BoxSelectRect.Visibility = Visibility.Collapsed;
            view1.ReleaseMouseCapture();
            ShowSelectedItemGrid(null);
            _selectedItem = null;
            _selected3DTag = "";
            _selected3DGroupItems.Clear();
            ClearMoveGizmo();
            ClearSelectionHighlight();
            ClearLocalCoordinateSystem();
            HideMoveGizmoManualPanel();
            RefreshSelectionAppearance();

            // Select mode is forced on, and the pan, select, move and projection controls are
            // disabled. ExitReferenceImageEditMode re-enables them.
            _isPanMode = false;
            _isPanning = false;
            _isSelectMode = true;
            BtnPan.IsChecked = false;
            BtnSelect.IsChecked = true;
            _isReferenceImageEditMode = true;
            BtnPan.IsEnabled = false;
            BtnSelect.IsEnabled = false;
            MoveModeCheckBox.IsEnabled = false;
            BtnPerspectiveView.IsEnabled = false;
            BtnOrthographicView.IsEnabled = false;
            ApplyReferenceImageTopView();
            // The underlay model may not exist yet. It is rendered first so it can be made
            // hit-testable for picking while editing.
            if (_referenceImageModel == null)
            {
                RenderReferenceImage3D();
            }
            if (_referenceImageModel != null)
            {
                _referenceImageModel.IsHitTestVisible = true;
            }
            UpdateReferenceImageEditVisuals();
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1.IsRotationEnabled = false;
            view1.Cursor = Cursors.Arrow;
            view1.Focus();
        }

        /// <summary>
        /// Leaves edit mode together with any calibration or locate step inside it. It drops an
        /// unfinished drag, removes all overlays and turns off hit testing on the underlay. It
        /// returns at once when edit mode is not active.
        /// </summary>
        private void ExitReferenceImageEditMode()
        {
            if (!_isReferenceImageEditMode)
            {
                return;
            }

            CancelReferenceImageEditDrag();
            _isReferenceImageCalibrating = false;
            _referenceImageCalibrationPoint1 = null;
            _referenceImageCalibrationPoint2 = null;
            RemoveReferenceImageCalibrationVisuals();
            _isReferenceImageLocating = false;
            _referenceImageLocatePoint = null;
            RemoveReferenceImageLocateVisual();
            _isReferenceImageEditMode = false;
            if (_referenceImageModel != null)
            {
                _referenceImageModel.IsHitTestVisible = false;
            }
            RemoveReferenceImageEditVisuals();
            BtnPan.IsEnabled = true;
            BtnSelect.IsEnabled = true;
            MoveModeCheckBox.IsEnabled = true;
            SnapModeCheckBox.IsEnabled = true;
            BtnPerspectiveView.IsEnabled = true;
            BtnOrthographicView.IsEnabled = true;
            // Rotation and cursor follow the current pan mode, which entering edit mode switched
            // off.
            view1.IsRotationEnabled = !_isPanMode;
            view1.Cursor = _isPanMode ? Cursors.Hand : Cursors.Arrow;
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1.InvalidateRender();
            view1.Focus();
        }

        /// <summary>
        /// Points an orthographic camera straight down at the underlay's center, sized to fit the
        /// whole image with a 15% margin. It also locks rotation and field-of-view changes.
        /// </summary>
        private void ApplyReferenceImageTopView()
        {
            if (view1 == null || _referenceImageData == null)
            {
                return;
            }

            // Sizes are floored at 0.1, so a degenerate image still yields a usable camera.
            double imageWidth = Math.Max(_referenceImageData.Width3D, 0.1);
            double imageDepth = Math.Max(_referenceImageData.Depth3D, 0.1);
            double centerX = _referenceImageData.PositionX + (imageWidth * 0.5);
            double centerZ = _referenceImageData.PositionZ + (imageDepth * 0.5);
            double viewportWidth = Math.Max(view1.ActualWidth, 1);
            double viewportHeight = Math.Max(view1.ActualHeight, 1);
            double aspect = viewportWidth / viewportHeight;
            // The orthographic Width is the horizontal extent, so the image depth is converted
            // using the viewport aspect. Example: a 20 by 10 image in an 800 by 600 view gives an
            // aspect of 1.333 and a width of max(20, 13.3) * 1.15 = 23.
            double orthoWidth = Math.Max(imageWidth, imageDepth * aspect) * 1.15;
            // The camera height is twice the larger side, at least 10. For a 20 by 10 image the
            // camera sits 40 above the ground, and the far plane becomes at least four times that
            // height.
            double heightAboveGround = Math.Max(Math.Max(imageWidth, imageDepth) * 2.0, 10.0);

            // UpDirection (0,0,-1) puts negative Z at the top of the screen.
            view1.Camera = new OrthographicCamera
            {
                Position = new System.Windows.Media.Media3D.Point3D(
                    centerX,
                    0.012f + heightAboveGround,
                    centerZ),
                LookDirection = new System.Windows.Media.Media3D.Vector3D(0, -heightAboveGround, 0),
                UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 0, -1),
                Width = Math.Max(orthoWidth, 0.1),
                NearPlaneDistance = 0.01,
                FarPlaneDistance = Math.Max(_farPlaneDistanceMeters, heightAboveGround * 4.0)
            };
            _currentViewFace = "Top";
            AppSettings.GlobalProjectData.UserSetItem.Data[268] = "true";
            view1.IsChangeFieldOfViewEnabled = false;
            view1.ZoomAroundMouseDownPoint = true;
            view1.IsRotationEnabled = false;
            // The controllers are refreshed from the new camera so the projection controls and the
            // view cube match the top view.
            _projectionModeController?.RefreshFromCamera();
            _viewCubeController?.UpdateOrientation();
            UpdateCameraPositionText();
            view1.InvalidateRender();
        }

        /// <summary>
        /// Rebuilds the underlay quad from the stored position and size. Texture coordinates run
        /// from 0 to 1 across X and Z, so the image stretches to fill the quad.
        /// </summary>
        private void UpdateReferenceImageModelGeometry()
        {
            if (_referenceImageData == null || _referenceImageModel == null)
            {
                return;
            }

            float x0 = (float)_referenceImageData.PositionX;
            float z0 = (float)_referenceImageData.PositionZ;
            float x1 = x0 + (float)_referenceImageData.Width3D;
            float z1 = z0 + (float)_referenceImageData.Depth3D;
            var builder = new MeshBuilder();
            builder.AddQuad(
                new Vector3(x0, ReferenceImage3DY, z0),
                new Vector3(x0, ReferenceImage3DY, z1),
                new Vector3(x1, ReferenceImage3DY, z1),
                new Vector3(x1, ReferenceImage3DY, z0));

            var geometry = builder.ToMeshGeometry3D();
            var uvs = new Vector2Collection();
            // The 1e-6 floor keeps the UV division finite for a zero-size image.
            float width = Math.Max(x1 - x0, 1e-6f);
            float depth = Math.Max(z1 - z0, 1e-6f);
            foreach (Vector3 position in geometry.Positions)
            {
                // u is 0 at minimum X and 1 at maximum X, and v works the same way along Z, so
                // each quad corner gets the matching image corner.
                float u = (position.X - x0) / width;
                float v = (position.Z - z0) / depth;
                uvs.Add(new Vector2(u, v));
            }
            geometry.TextureCoordinates = uvs;
            _referenceImageModel.Geometry = geometry;
            // Hit testing follows edit mode, so the underlay can be picked only while editing.
            _referenceImageModel.IsHitTestVisible = _isReferenceImageEditMode;
        }

        /// <summary>
        /// Creates the border line model and one handle box per ReferenceImageResizeCorner value,
        /// and adds them to the view. Only missing models are created, so repeated calls add
        /// nothing. Their geometry is set later by UpdateReferenceImageEditVisuals.
        /// </summary>
        private void EnsureReferenceImageEditVisuals()
        {
            if (view1 == null)
            {
                return;
            }

            if (_referenceImageBorderModel == null)
            {
                _referenceImageBorderModel = new LineGeometryModel3D
                {
                    Color = Colors.Orange,
                    Thickness = 2.0,
                    DepthBias = -100000,
                    IsHitTestVisible = false,
                    Tag = ReferenceImageBorderTag
                };
                view1.Items.Add(_referenceImageBorderModel);
            }

            foreach (ReferenceImageResizeCorner corner in Enum.GetValues(typeof(ReferenceImageResizeCorner)))
            {
                if (!_referenceImageHandleModels.ContainsKey(corner))
                {
                    // Handles are hit-testable, unlit and tagged with the prefix plus the corner
                    // name. Culling is off so the boxes render from any side.
                    var model = new MeshGeometryModel3D
                    {
                        Material = new DiffuseMaterial
                        {
                            DiffuseColor = new Color4(1f, 0.6470588f, 0f, 1f),
                            EnableUnLit = true
                        },
                        IsTransparent = false,
                        IsHitTestVisible = true,
                        CullMode = SharpDX.Direct3D11.CullMode.None,
                        DepthBias = -100001,
                        Tag = ReferenceImageHandleTagPrefix + corner
                    };
                    _referenceImageHandleModels[corner] = model;
                    view1.Items.Add(model);
                }
            }
        }

        /// <summary>
        /// Refreshes the edit overlays for the current sub-mode. Locating and calibration each
        /// replace the border and handles with their own overlay, with locating checked first.
        /// Otherwise the border and the four corner handles are drawn around the image.
        /// </summary>
        private void UpdateReferenceImageEditVisuals()
        {
            if (!_isReferenceImageEditMode || _referenceImageData == null || view1 == null)
            {
                RemoveReferenceImageEditVisuals();
                return;
            }

            if (_isReferenceImageLocating)
            {
                RemoveReferenceImageEditVisuals();
                UpdateReferenceImageLocateVisual();
                return;
            }

            if (_isReferenceImageCalibrating)
            {
                RemoveReferenceImageEditVisuals();
                UpdateReferenceImageCalibrationVisuals();
                return;
            }

            EnsureReferenceImageEditVisuals();

            float x0 = (float)_referenceImageData.PositionX;
            float z0 = (float)_referenceImageData.PositionZ;
            float x1 = x0 + (float)_referenceImageData.Width3D;
            float z1 = z0 + (float)_referenceImageData.Depth3D;
            var borderBuilder = new LineBuilder();
            var p00 = new Vector3(x0, ReferenceImageEditVisualY, z0);
            var p01 = new Vector3(x0, ReferenceImageEditVisualY, z1);
            var p11 = new Vector3(x1, ReferenceImageEditVisualY, z1);
            var p10 = new Vector3(x1, ReferenceImageEditVisualY, z0);
            borderBuilder.AddLine(p00, p01);
            borderBuilder.AddLine(p01, p11);
            borderBuilder.AddLine(p11, p10);
            borderBuilder.AddLine(p10, p00);
            _referenceImageBorderModel.Geometry = borderBuilder.ToLineGeometry3D();

            // Handle size follows zoom. In orthographic view it is 1.5% of the view width, never
            // below MoveGizmoWorldPerPixel; in perspective view it scales with the image's larger
            // side instead. Example: an orthographic width of 20 gives handles 0.3 across.
            float screenScale;
            if (view1.Camera is OrthographicCamera orthographicCamera)
            {
                screenScale = (float)Math.Max(orthographicCamera.Width * 0.015, MoveGizmoWorldPerPixel);
            }
            else
            {
                screenScale = (float)Math.Max(
                    Math.Max(_referenceImageData.Width3D, _referenceImageData.Depth3D) * MoveGizmoWorldPerPixel,
                    MoveGizmoWorldPerPixel);
            }

            // Handle height is 18% of the footprint with a 0.006 floor; a 0.3 footprint gives
            // 0.054. The box center is raised by half that height so the box rests on the overlay
            // plane.
            float handleSize = Math.Max(screenScale * 0.18f, 0.006f);
            var corners = new System.Collections.Generic.Dictionary<ReferenceImageResizeCorner, Vector3>
            {
                [ReferenceImageResizeCorner.MinXMinZ] = new Vector3(x0, ReferenceImageEditVisualY, z0),
                [ReferenceImageResizeCorner.MaxXMinZ] = new Vector3(x1, ReferenceImageEditVisualY, z0),
                [ReferenceImageResizeCorner.MinXMaxZ] = new Vector3(x0, ReferenceImageEditVisualY, z1),
                [ReferenceImageResizeCorner.MaxXMaxZ] = new Vector3(x1, ReferenceImageEditVisualY, z1)
            };

            // Each existing handle model gets fresh geometry. The lookup expects every key to be
            // one of the four corners listed above.
            foreach (var kvp in _referenceImageHandleModels)
            {
                Vector3 center = corners[kvp.Key];
                var mb = new MeshBuilder();
                mb.AddBox(
                    new Vector3(center.X, ReferenceImageEditVisualY + (handleSize * 0.5f), center.Z),
                    Vector3.UnitX,
                    Vector3.UnitY,
                    screenScale,
                    handleSize,
                    screenScale,
                    HelixToolkit.Wpf.SharpDX.BoxFaces.PositiveX | HelixToolkit.Wpf.SharpDX.BoxFaces.NegativeX |
                    HelixToolkit.Wpf.SharpDX.BoxFaces.PositiveZ | HelixToolkit.Wpf.SharpDX.BoxFaces.NegativeZ |
                    HelixToolkit.Wpf.SharpDX.BoxFaces.PositiveY | HelixToolkit.Wpf.SharpDX.BoxFaces.NegativeY);
                kvp.Value.Geometry = mb.ToMeshGeometry3D();
            }

            view1.InvalidateRender();
        }

        /// <summary>
        /// Detaches the border and handles from the view and forgets them; the next
        /// EnsureReferenceImageEditVisuals call re-creates them.
        /// </summary>
        private void RemoveReferenceImageEditVisuals()
        {
            if (view1 != null)
            {
                if (_referenceImageBorderModel != null)
                {
                    view1.Items.Remove(_referenceImageBorderModel);
                }

                foreach (var model in _referenceImageHandleModels.Values.ToList())
                {
                    view1.Items.Remove(model);
                }
            }

            _referenceImageBorderModel = null;
            _referenceImageHandleModels.Clear();
        }

        /// <summary>
        /// Outline of the plot plan underlay's footprint at height y, tagged so the ground refresh
        /// finds and removes it again.
        /// </summary>
        private void AddPlotOutline(Viewport3DX view, float y)
        {
            // Nothing is drawn unless there is an underlay with a positive size.
            if (view == null || _referenceImageData == null ||
                _referenceImageData.Width3D <= 0 || _referenceImageData.Depth3D <= 0)
                return;

            float minX = (float)_referenceImageData.PositionX;
            float minZ = (float)_referenceImageData.PositionZ;
            float maxX = minX + (float)_referenceImageData.Width3D;
            float maxZ = minZ + (float)_referenceImageData.Depth3D;

            var lb = new LineBuilder();
            lb.AddLine(new Vector3(minX, y, minZ), new Vector3(maxX, y, minZ));
            lb.AddLine(new Vector3(maxX, y, minZ), new Vector3(maxX, y, maxZ));
            lb.AddLine(new Vector3(maxX, y, maxZ), new Vector3(minX, y, maxZ));
            lb.AddLine(new Vector3(minX, y, maxZ), new Vector3(minX, y, minZ));

            // The outline is not hit-testable, so clicks pass through it to whatever lies beneath.
            view.Items.Add(new LineGeometryModel3D
            {
                Geometry = lb.ToLineGeometry3D(false),
                Color = System.Windows.Media.Color.FromRgb(90, 90, 90),
                Thickness = 1.5,
                Tag = "__3D_PLOT_OUTLINE__",
                IsHitTestVisible = false
            });
        }
    }
}
