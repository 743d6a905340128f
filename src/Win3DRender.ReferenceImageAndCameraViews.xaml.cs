/*
 * Lets the user lay an imported plot-plan image flat on the ground of the 3D view, then move it or
 * resize it uniformly with the mouse, and stores it in the project as Base64 data. The file also
 * holds a project flag that pauses pipe updates and loads, saves and captures named camera views.
 * A left click goes through HandleReferenceImageLeftButtonDown and TryGetReferenceImageEditHit to
 * BeginReferenceImageEditDrag, which snapshots the start state. Each move runs
 * UpdateReferenceImageEditDrag, which rewrites _referenceImageData and rebuilds the visuals.
 * CommitReferenceImageEditDrag saves the result, and CancelReferenceImageEditDrag restores the
 * snapshot. The _referenceImageEdit* start fields, the two drag flags, _referenceImageModel and
 * _referenceImageTextureStream are the shared state that ties these steps together.
 */
#pragma warning disable CA1416

using HelixToolkit.Wpf.SharpDX;
using OxyPlot;
using OBLELIX.Helpers;
using OBLELIX.Models;
using static OBLELIX.Models.AppSettings;
using SharpDX;
using SharpDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using static OBLELIX.Win3DRender;
using static OBLELIX.Win3DRender.OptionViewModel;
using Color = SharpDX.Color;
using Media3D = System.Windows.Media.Media3D;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3 = SharpDX.Vector3;
using MeshGeometry3D = HelixToolkit.Wpf.SharpDX.MeshGeometry3D;
using DiffuseMaterial = HelixToolkit.Wpf.SharpDX.DiffuseMaterial;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;

namespace OBLELIX
{
    /// <summary>
    /// Interaction logic for Win3DRender.xaml
    /// </summary>
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Hit-tests the viewport and returns true when a resize handle or the image is under the
        /// point. A handle sets corner, and the image body sets imageHit. When nothing relevant is
        /// hit it returns false and leaves both outputs cleared.
        /// </summary>
        private bool TryGetReferenceImageEditHit(System.Windows.Point position, out ReferenceImageResizeCorner? corner, out bool imageHit)
        {
            // The outputs are cleared first so that every early return reports "no corner, no
            // image".
            corner = null;
            imageHit = false;

            if (view1 == null)
            {
                return false;
            }

            var hits = view1.FindHits(position);

            if (hits == null)
            {
                return false;
            }

            // The first pass searches only for handles, so a handle wins even when the image body
            // appears earlier in the hit list.
            foreach (var hit in hits)
            {
                if (hit.ModelHit is Element3D element)
                {
                    string tag = element.Tag?.ToString() ?? "";

                    // A handle tag is the prefix followed by an enum name, parsed
                    // case-insensitively. A tag with the prefix but an unknown suffix is skipped
                    // rather than treated as a handle.
                    if (tag.StartsWith(ReferenceImageHandleTagPrefix, StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse(tag.Substring(ReferenceImageHandleTagPrefix.Length), true, out ReferenceImageResizeCorner parsedCorner))
                    {
                        corner = parsedCorner;
                        return true;
                    }
                }
            }

            // The second pass runs only when no handle was found, and accepts the image body
            // itself.
            foreach (var hit in hits)
            {
                if (hit.ModelHit is Element3D element)
                {
                    string tag = element.Tag?.ToString() ?? "";

                    if (string.Equals(tag, ReferenceImage3DTag, StringComparison.OrdinalIgnoreCase))
                    {
                        imageHit = true;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Computes the on-screen direction and the pixels per world unit of the world X and Z axes
        /// at the image centre. It stores them in fields that GetReferenceImageEditWorldDelta reads
        /// during the drag.
        /// </summary>
        private bool PrepareReferenceImageEditScreenAxes()
        {
            if (_referenceImageData == null)
            {
                return false;
            }

            // The centre lies at the image's fixed ground height. For example, PositionX 10 with
            // Width3D 40 gives a centre X of 30.
            Vector3 imageCenter = new Vector3(
                (float)(_referenceImageData.PositionX + _referenceImageData.Width3D * 0.5),
                ReferenceImage3DY,
                (float)(_referenceImageData.PositionZ + _referenceImageData.Depth3D * 0.5));

            bool preparedX = TryPrepareMoveGizmoDragScale(imageCenter, Vector3.UnitX, out _referenceImageScreenDirX, out _referenceImagePixelsPerWorldX);
            bool preparedZ = TryPrepareMoveGizmoDragScale(imageCenter, Vector3.UnitZ, out _referenceImageScreenDirZ, out _referenceImagePixelsPerWorldZ);

            // Uses the non-short-circuit & so both axes are always computed. The method fails if
            // either axis fails.
            return preparedX & preparedZ;
        }
        /// <summary>
        /// Starts a move when corner is null, or a resize when a corner is given. It returns
        /// without capturing the mouse if there is no image or the screen axes cannot be prepared.
        /// </summary>
        private void BeginReferenceImageEditDrag(
            System.Windows.Point mousePosition,
            ReferenceImageResizeCorner? corner)
        {
            if (_referenceImageData == null)
            {
                return;
            }

            if (!PrepareReferenceImageEditScreenAxes())
            {
                return;
            }

            // These start values are the baseline for every later delta. Cancel also uses them to
            // restore the image, and Commit uses them for its change test.
            _referenceImageEditStartMouse = mousePosition;

            _referenceImageEditStartX = _referenceImageData.PositionX;
            _referenceImageEditStartZ = _referenceImageData.PositionZ;
            _referenceImageEditStartWidth = _referenceImageData.Width3D;
            _referenceImageEditStartDepth = _referenceImageData.Depth3D;

            // Exactly one of the two mode flags is set; the update and commit logic depend on
            // this.
            _isReferenceImageDragging = !corner.HasValue;
            _isReferenceImageResizing = corner.HasValue;

            // For a resize, the grabbed corner and the diagonally opposite fixed corner are
            // stored. For example, position (0,0) with size 40 x 20 and MaxXMinZ gives a start
            // corner at (40,0) and a fixed corner at (0,20) in X/Z.
            if (corner.HasValue)
            {
                float startMinX = (float)_referenceImageEditStartX;
                float startMinZ = (float)_referenceImageEditStartZ;
                float startMaxX = startMinX + (float)_referenceImageEditStartWidth;
                float startMaxZ = startMinZ + (float)_referenceImageEditStartDepth;

                switch (corner.Value)
                {
                    case ReferenceImageResizeCorner.MinXMinZ:
                        _referenceImageResizeStartCorner = new Vector3(startMinX, ReferenceImage3DY, startMinZ);
                        _referenceImageResizeFixedCorner = new Vector3(startMaxX, ReferenceImage3DY, startMaxZ);
                        break;

                    case ReferenceImageResizeCorner.MaxXMinZ:
                        _referenceImageResizeStartCorner = new Vector3(startMaxX, ReferenceImage3DY, startMinZ);
                        _referenceImageResizeFixedCorner = new Vector3(startMinX, ReferenceImage3DY, startMaxZ);
                        break;

                    case ReferenceImageResizeCorner.MinXMaxZ:
                        _referenceImageResizeStartCorner = new Vector3(startMinX, ReferenceImage3DY, startMaxZ);
                        _referenceImageResizeFixedCorner = new Vector3(startMaxX, ReferenceImage3DY, startMinZ);
                        break;

                    // The default branch covers MaxXMaxZ, so the fixed corner is the minimum
                    // corner.
                    default:
                        _referenceImageResizeStartCorner = new Vector3(startMaxX, ReferenceImage3DY, startMaxZ);
                        _referenceImageResizeFixedCorner = new Vector3(startMinX, ReferenceImage3DY, startMinZ);
                        break;
                }
            }

            // Capturing the mouse keeps move and button-up events arriving while the cursor is
            // outside the viewport.
            view1.CaptureMouse();

            view1.Cursor = !corner.HasValue
                ? Cursors.SizeAll
                : GetReferenceImageResizeCursor(corner.Value);
        }
        /// <summary>
        /// Turns the mouse movement since the drag began into a world X/Z offset. The screen delta
        /// is projected, as a dot product, onto each axis's screen direction, then divided by that
        /// axis's pixels per world unit. For example, a direction of (1,0) at 5 pixels per unit
        /// with a 50-pixel move right gives 10 world units in X.
        /// </summary>
        private Vector3 GetReferenceImageEditWorldDelta(System.Windows.Point currentMouse)
        {
            double screenDeltaX = currentMouse.X - _referenceImageEditStartMouse.X;
            double screenDeltaY = currentMouse.Y - _referenceImageEditStartMouse.Y;

            double worldDeltaX =
                screenDeltaX * _referenceImageScreenDirX.X +
                screenDeltaY * _referenceImageScreenDirX.Y;

            double worldDeltaZ =
                screenDeltaX * _referenceImageScreenDirZ.X +
                screenDeltaY * _referenceImageScreenDirZ.Y;

            // The 0.0001 floor prevents division by zero when an axis is seen almost edge-on.
            float gridDeltaX = (float)(worldDeltaX / Math.Max(_referenceImagePixelsPerWorldX, 0.0001));
            float gridDeltaZ = (float)(worldDeltaZ / Math.Max(_referenceImagePixelsPerWorldZ, 0.0001));

            return new Vector3(gridDeltaX, 0f, gridDeltaZ);
        }
        /// <summary>
        /// Applies the current mouse position to the image, always measured from the drag start
        /// rather than step by step, so snapping and rounding never accumulate.
        /// </summary>
        private void UpdateReferenceImageEditDrag(System.Windows.Point currentMouse)
        {
            if (_referenceImageData == null)
            {
                return;
            }

            Vector3 delta = GetReferenceImageEditWorldDelta(currentMouse);

            if (_isReferenceImageDragging)
            {
                double newX = _referenceImageEditStartX + delta.X;
                double newZ = _referenceImageEditStartZ + delta.Z;

                // With snap active, each coordinate is rounded to the nearest multiple of the
                // grid. For example, grid 5 and newX 12.4 give Round(2.48) = 2, so newX becomes
                // 10. Math.Round's default rounds 2.5 to 2.
                if (IsSnapModeActive)
                {
                    double gridSize = GetMoveSnapGridSize();
                    newX = Math.Round(newX / gridSize) * gridSize;
                    newZ = Math.Round(newZ / gridSize) * gridSize;
                }

                _referenceImageData.PositionX = newX;
                _referenceImageData.PositionZ = newZ;
            }
            else if (_isReferenceImageResizing)
            {
                // Projecting the dragged diagonal onto the original diagonal gives one scale
                // factor, which keeps the aspect ratio. With start (40,0), fixed (0,20) and a
                // delta of +10 in X, the original diagonal is (40,-20) with squared length 2000,
                // and the dot product is 2400, so the scale is 1.2.
                Vector3 originalDiagonal = _referenceImageResizeStartCorner - _referenceImageResizeFixedCorner;
                Vector3 dragDiagonal = (_referenceImageResizeStartCorner + delta) - _referenceImageResizeFixedCorner;

                float originalDiagonalLengthSquared =
                    originalDiagonal.LengthSquared();

                // A zero-size image has no diagonal to scale along, so the method returns before
                // rebuilding anything.
                if (originalDiagonalLengthSquared <= 0.000001f)
                {
                    return;
                }

                float uniformScale =
                    Vector3.Dot(dragDiagonal, originalDiagonal) /
                    originalDiagonalLengthSquared;

                // The larger starting side may not shrink below max(1% of itself, 0.05). A side of
                // 40 gives a minimum scale of 0.01, and a side of 2 gives 0.025. Dragging past the
                // fixed corner would give a negative scale, so the clamp also stops the image from
                // flipping.
                double startSize =
                    Math.Max(_referenceImageEditStartWidth, _referenceImageEditStartDepth);

                float minUniformScale =
                    (float)(Math.Max(startSize * 0.01, 0.05) / Math.Max(startSize, 0.000001));

                uniformScale = Math.Max(uniformScale, minUniformScale);

                Vector3 scaledPoint =
                    _referenceImageResizeFixedCorner +
                    originalDiagonal * uniformScale;

                // Min and Abs turn the fixed corner and the scaled corner back into a
                // minimum-corner position and positive sizes. Continuing the example: the scaled
                // point is (48,-4), so the position becomes (0,-4) and the size 48 x 24.
                _referenceImageData.PositionX =
                    Math.Min(_referenceImageResizeFixedCorner.X, scaledPoint.X);

                _referenceImageData.PositionZ =
                    Math.Min(_referenceImageResizeFixedCorner.Z, scaledPoint.Z);

                _referenceImageData.Width3D =
                    Math.Abs(scaledPoint.X - _referenceImageResizeFixedCorner.X);

                _referenceImageData.Depth3D =
                    Math.Abs(scaledPoint.Z - _referenceImageResizeFixedCorner.Z);
            }

            // The mesh and the edit visuals are rebuilt from the updated data on every mouse move.
            UpdateReferenceImageModelGeometry();
            UpdateReferenceImageEditVisuals();

            view1.InvalidateRender();
        }
        /// <summary>
        /// Ends a drag. If the image data was cleared meanwhile, this falls back to a cancel.
        /// </summary>
        private void CommitReferenceImageEditDrag()
        {
            if (_referenceImageData == null)
            {
                CancelReferenceImageEditDrag();
                return;
            }

            // Each of the four values is compared with a 1e-6 tolerance. A click without movement
            // therefore neither saves nor marks the project dirty.
            bool changed =
                Math.Abs(_referenceImageData.PositionX - _referenceImageEditStartX) > 0.000001 ||
                Math.Abs(_referenceImageData.PositionZ - _referenceImageEditStartZ) > 0.000001 ||
                Math.Abs(_referenceImageData.Width3D - _referenceImageEditStartWidth) > 0.000001 ||
                Math.Abs(_referenceImageData.Depth3D - _referenceImageEditStartDepth) > 0.000001;

            _isReferenceImageDragging = false;
            _isReferenceImageResizing = false;

            view1.ReleaseMouseCapture();
            view1.Cursor = Cursors.Arrow;

            if (changed)
            {
                SaveReferenceImageDataToProject();
                WinHelper.MarkDirty("3D Reference Image position or size changed");
            }

            UpdateReferenceImageEditVisuals();
            view1.InvalidateRender();
        }
        /// <summary>
        /// Aborts a drag. The snapshot is restored only while a drag is active, since the start
        /// fields may be stale otherwise. It tolerates a null view1.
        /// </summary>
        private void CancelReferenceImageEditDrag()
        {
            if (_referenceImageData != null &&
                (_isReferenceImageDragging || _isReferenceImageResizing))
            {
                _referenceImageData.PositionX = _referenceImageEditStartX;
                _referenceImageData.PositionZ = _referenceImageEditStartZ;
                _referenceImageData.Width3D = _referenceImageEditStartWidth;
                _referenceImageData.Depth3D = _referenceImageEditStartDepth;

                UpdateReferenceImageModelGeometry();
            }

            _isReferenceImageDragging = false;
            _isReferenceImageResizing = false;

            view1?.ReleaseMouseCapture();

            if (view1 != null)
            {
                view1.Cursor = Cursors.Arrow;
            }

            UpdateReferenceImageEditVisuals();
            view1?.InvalidateRender();
        }
        /// <summary>
        /// MinXMinZ and MaxXMaxZ lie on one diagonal and get the NW-SE cursor; the other two
        /// corners get NE-SW.
        /// </summary>
        private Cursor GetReferenceImageResizeCursor(ReferenceImageResizeCorner corner)
        {
            switch (corner)
            {
                case ReferenceImageResizeCorner.MinXMinZ:
                case ReferenceImageResizeCorner.MaxXMaxZ:
                    return Cursors.SizeNWSE;

                default:
                    return Cursors.SizeNESW;
            }
        }
        /// <summary>
        /// Hover feedback applies only in edit mode while no drag is running, so it never overrides
        /// the cursor chosen for an active drag.
        /// </summary>
        private void UpdateReferenceImageEditCursor(System.Windows.Point mousePosition)
        {
            if (!_isReferenceImageEditMode ||
                _isReferenceImageDragging ||
                _isReferenceImageResizing)
            {
                return;
            }

            if (TryGetReferenceImageEditHit(mousePosition, out ReferenceImageResizeCorner? corner, out bool imageHit))
            {
                if (corner.HasValue)
                {
                    view1.Cursor = GetReferenceImageResizeCursor(corner.Value);
                }
                else if (imageHit)
                {
                    view1.Cursor = Cursors.SizeAll;
                }
                else
                {
                    view1.Cursor = Cursors.Arrow;
                }
            }
            else
            {
                view1.Cursor = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Precedence is locate mode first, then calibration mode, then handle or image editing.
        /// </summary>
        private void HandleReferenceImageLeftButtonDown(MouseButtonEventArgs e)
        {
            var mousePosition = e.GetPosition(view1);

            if (_isReferenceImageLocating)
            {
                HandleReferenceImageLocateClick(mousePosition);
                e.Handled = true;
                return;
            }

            if (_isReferenceImageCalibrating)
            {
                HandleReferenceImageCalibrationClick(mousePosition);
                e.Handled = true;
                return;
            }

            if (TryGetReferenceImageEditHit(mousePosition, out ReferenceImageResizeCorner? corner, out bool imageHit))
            {
                if (corner.HasValue)
                {
                    BeginReferenceImageEditDrag(mousePosition, corner.Value);
                }
                else if (imageHit)
                {
                    BeginReferenceImageEditDrag(mousePosition, null);
                }
            }

            // The event is marked handled even when nothing was hit, so the click does not reach
            // later handlers.
            e.Handled = true;
        }
        /// <summary>
        /// Leaves edit mode, then asks for an image file. The file is read fully, only the first
        /// frame's pixel size is decoded, and the bytes are kept as Base64 so the project carries
        /// the image itself. _referenceImageData is replaced only after every check passes, so any
        /// failure leaves the previous image in place and shows the error in a message box.
        /// </summary>
        private void ReferenceImageAddOrReplace_Click(object sender, RoutedEventArgs e)
        {
            if (_isReferenceImageEditMode)
            {
                ExitReferenceImageEditMode();
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Plot Plan Image",
                Filter =
                    "Image Files|*.png;*.jpg;*.jpeg;*.bmp|" +
                    "PNG Files|*.png|" +
                    "JPEG Files|*.jpg;*.jpeg|" +
                    "Bitmap Files|*.bmp",
                CheckFileExists = true,
                Multiselect = false
            };

            bool? result = dialog.ShowDialog(this);

            if (result != true)
            {
                return;
            }

            try
            {
                byte[] imageBytes = File.ReadAllBytes(dialog.FileName);

                int pixelWidth;
                int pixelHeight;

                // OnLoad decodes while the stream is still open, so the frame sizes can be read
                // before the stream is disposed.
                using (MemoryStream memoryStream = new MemoryStream(imageBytes, writable: false))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(
                        memoryStream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    if (decoder.Frames.Count == 0)
                    {
                        throw new InvalidDataException("The selected file does not contain a readable image frame.");
                    }

                    pixelWidth = decoder.Frames[0].PixelWidth;
                    pixelHeight = decoder.Frames[0].PixelHeight;
                }

                if (pixelWidth <= 0 || pixelHeight <= 0)
                {
                    throw new InvalidDataException("The selected image has an invalid size.");
                }

                // A value of zero or less here is treated as not set, as the error message states,
                // and stops the import.
                double plotWidth = SafeGetDouble(601, 0);
                double plotDepth = SafeGetDouble(602, 0);

                if (plotWidth <= 0 || plotDepth <= 0)
                {
                    throw new InvalidOperationException("Plot Width or Plot Depth is not set.");
                }

                // The longer image side is matched to the longer plot side. For a 200 x 100 plot
                // and a 4000 x 2000 pixel image, the scale is 200/4000 = 0.05, giving 200 x 100
                // world units. A 1000 x 2000 image would get 0.1 and become 100 x 200.
                double uniformPixelScale =
                    Math.Max(plotWidth, plotDepth) /
                    Math.Max(pixelWidth, pixelHeight);

                _referenceImageData = new ReferenceImage3DData
                {
                    FileName = Path.GetFileName(dialog.FileName),
                    ImageBase64 = Convert.ToBase64String(imageBytes),

                    PixelWidth = pixelWidth,
                    PixelHeight = pixelHeight,

                    Width3D = pixelWidth * uniformPixelScale,
                    Depth3D = pixelHeight * uniformPixelScale,

                    PositionX = 0,
                    PositionZ = 0,

                    Opacity = 1.0,
                    Visible = true
                };

                SaveReferenceImageDataToProject();

                RefreshGroundForPlotPlanUnderlay();
                RenderReferenceImage3D();
                RefreshReferenceImageUi();

                WinHelper.MarkDirty("3D Reference Image added or replaced");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The reference image could not be loaded.\n\n" + ex.Message,
                    "Reference Image",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, with No as the default. It then removes the visuals before
        /// clearing the data, and saves the now-empty state to the project.
        /// </summary>
        private void ReferenceImageRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_referenceImageData == null)
            {
                return;
            }

            string fileName = string.IsNullOrWhiteSpace(_referenceImageData.FileName)
                ? "the imported plot plan"
                : _referenceImageData.FileName;

            var result = MessageBox.Show(
                "Are you sure you want to remove the plot plan underlay?\n\n" + fileName,
                "Remove Plot Plan Underlay",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            if (_isReferenceImageEditMode)
            {
                ExitReferenceImageEditMode();
            }

            RemoveReferenceImageVisualOnly();

            _referenceImageData = null;

            SaveReferenceImageDataToProject();

            RefreshGroundForPlotPlanUnderlay();
            RefreshReferenceImageUi();

            WinHelper.MarkDirty("3D Plot Plan Underlay removed");
            view1?.InvalidateRender();
        }
        /// <summary>
        /// Rebuilds the image model from scratch. The old visual is always removed first, so
        /// calling this while the image is hidden or invalid simply clears it.
        /// </summary>
        private void RenderReferenceImage3D()
        {
            RemoveReferenceImageVisualOnly();

            if (view1 == null ||
                _referenceImageData == null ||
                !_referenceImageData.Visible)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_referenceImageData.ImageBase64) ||
                _referenceImageData.Width3D <= 0 ||
                _referenceImageData.Depth3D <= 0)
            {
                return;
            }

            try
            {
                byte[] imageBytes = Convert.FromBase64String(_referenceImageData.ImageBase64);

                float minX = (float)_referenceImageData.PositionX;
                float minZ = (float)_referenceImageData.PositionZ;

                float maxX = minX + (float)_referenceImageData.Width3D;
                float maxZ = minZ + (float)_referenceImageData.Depth3D;

                var meshBuilder = new MeshBuilder();

                // A single quad at the image's fixed height spans the minimum to the maximum
                // corner in X and Z.
                meshBuilder.AddQuad(
                    new Vector3(minX, ReferenceImage3DY, minZ),
                    new Vector3(minX, ReferenceImage3DY, maxZ),
                    new Vector3(maxX, ReferenceImage3DY, maxZ),
                    new Vector3(maxX, ReferenceImage3DY, minZ));

                MeshGeometry3D meshGeometry = meshBuilder.ToMeshGeometry3D();

                Vector2Collection textureCoordinates = new Vector2Collection();

                float widthForTexture = Math.Max(maxX - minX, 0.000001f);
                float depthForTexture = Math.Max(maxZ - minZ, 0.000001f);

                // Texture coordinates come from each vertex's X/Z position, so U runs 0 to 1
                // across the width and V across the depth whatever vertex order the builder uses.
                foreach (Vector3 position in meshGeometry.Positions)
                {
                    float texU = (position.X - minX) / widthForTexture;
                    float texV = (position.Z - minZ) / depthForTexture;

                    textureCoordinates.Add(new Vector2(texU, texV));
                }

                meshGeometry.TextureCoordinates = textureCoordinates;

                // The stream is kept in a field for the life of the model and disposed in
                // RemoveReferenceImageVisualOnly.
                _referenceImageTextureStream = new MemoryStream(imageBytes, writable: false);
                _referenceImageTextureStream.Position = 0;

                // Opacity is clamped to 0..1, and anything below 0.999 is drawn as transparent.
                float opacity = (float)Math.Clamp(_referenceImageData.Opacity, 0.0, 1.0);

                DiffuseMaterial material = new DiffuseMaterial
                {
                    DiffuseColor = new Color4(1f, 1f, 1f, opacity),
                    DiffuseMap = new TextureModel(_referenceImageTextureStream, false),
                    EnableUnLit = true
                };

                // The model is hit-testable only in edit mode, so it does not catch clicks
                // otherwise. Culling is off so the image also shows from below.
                _referenceImageModel = new MeshGeometryModel3D
                {
                    Geometry = meshGeometry,
                    Material = material,

                    IsTransparent = opacity < 0.999f,
                    IsHitTestVisible = _isReferenceImageEditMode,

                    CullMode = CullMode.None,
                    Tag = ReferenceImage3DTag
                };

                view1.Items.Add(_referenceImageModel);

                if (_isReferenceImageEditMode)
                {
                    UpdateReferenceImageEditVisuals();
                }

                view1.InvalidateRender();
            }
            catch (Exception)
            {
                RemoveReferenceImageVisualOnly();
            }
        }

        /// <summary>
        /// Removes the edit, calibration and locate visuals, the tracked model, and any other
        /// viewport item that carries the image tag.
        /// </summary>
        private void RemoveReferenceImageVisualOnly()
        {
            RemoveReferenceImageEditVisuals();
            RemoveReferenceImageCalibrationVisuals();
            RemoveReferenceImageLocateVisual();

            if (view1 != null)
            {
                if (_referenceImageModel != null)
                {
                    view1.Items.Remove(_referenceImageModel);
                }

                foreach (var item in view1.Items.Where(x => string.Equals(x.Tag?.ToString(), ReferenceImage3DTag, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    view1.Items.Remove(item);
                }
            }

            // The diffuse map is detached before the model reference is dropped and its stream
            // disposed.
            if (_referenceImageModel?.Material is DiffuseMaterial diffuseMaterial)
            {
                diffuseMaterial.DiffuseMap = null;
            }
            else if (_referenceImageModel?.Material is PhongMaterial phongMaterial)
            {
                phongMaterial.DiffuseMap = null;
            }

            _referenceImageModel = null;

            _referenceImageTextureStream?.Dispose();
            _referenceImageTextureStream = null;
        }

        /// <summary>
        /// Refreshes the ground and then re-adds the image in that order, and requests a redraw.
        /// </summary>
        private void RebuildGroundPavedOnly()
        {
            if (view1 == null)
            {
                return;
            }

            RefreshGroundForPlotPlanUnderlay();
            RenderReferenceImage3D();

            view1.InvalidateRender();
        }


        /// <summary>
        /// True only when the user data list has an entry at index 252 and that entry is "true",
        /// ignoring case. A missing or short list counts as not paused.
        /// </summary>
        public static bool IsPipeUpdatePaused
        {
            get
            {
                return GlobalProjectData.UserSetItem?.Data != null &&
                       GlobalProjectData.UserSetItem.Data.Count > 252 &&
                       string.Equals(GlobalProjectData.UserSetItem.Data[252], "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A forced update is never skipped; otherwise updates are skipped exactly while the pause
        /// flag is set.
        /// </summary>
        private static bool ShouldSkipPipeUpdate(string pipeTag = "", bool forcePipeUpdate = false)
        {
            if (forcePipeUpdate)
            {
                return false;
            }

            if (!IsPipeUpdatePaused)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The view model flag is always updated, but the project data is written and marked dirty
        /// only when the stored value differs. A missing entry compares as "false" through
        /// SafeGet's default.
        /// </summary>
        internal void SetPipeUpdatePaused(bool paused, string dirtyReason)
        {
            viewModel.IsPipeUpdatePaused = paused;

            string newValue = paused ? "true" : "false";

            if (string.Equals(SafeGet(252, "false"), newValue, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            GlobalProjectData.UserSetItem.Data[252] = newValue;
            WinHelper.MarkDirty(dirtyReason);
        }

        /// <summary>
        /// Pads the user data list with empty strings until the saved-views index is valid.
        /// </summary>
        private void EnsureSavedCameraViewsDataIndex()
        {
            while (GlobalProjectData.UserSetItem.Data.Count <= SavedCameraViewsDataIndex)
            {
                GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Rebuilds _savedCameraViews from the JSON held in the user data. An empty entry or
        /// "&lt;empty&gt;" yields an empty list.
        /// </summary>
        private void LoadSavedCameraViews()
        {
            EnsureSavedCameraViewsDataIndex();

            _savedCameraViews.Clear();

            string rawText = GlobalProjectData.UserSetItem.Data[SavedCameraViewsDataIndex]?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(rawText) ||
                string.Equals(rawText, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                var loadedViews = JsonSerializer.Deserialize<List<SavedCameraView>>(rawText);

                if (loadedViews == null)
                {
                    return;
                }

                // Null entries, names that are blank after trimming, and case-insensitive
                // duplicate names are skipped, so the first occurrence of a name wins.
                foreach (var savedView in loadedViews)
                {
                    if (savedView == null)
                    {
                        continue;
                    }

                    savedView.Name = savedView.Name?.Trim() ?? "";

                    if (string.IsNullOrWhiteSpace(savedView.Name))
                    {
                        continue;
                    }

                    if (_savedCameraViews.Any(x => string.Equals(x.Name, savedView.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Projection is normalised to exactly "Orthographic" or "Perspective"; any
                    // other value becomes Perspective.
                    savedView.Projection = string.Equals(savedView.Projection, "Orthographic", StringComparison.OrdinalIgnoreCase)
                        ? "Orthographic"
                        : "Perspective";

                    _savedCameraViews.Add(savedView);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overwrites the saved-views entry with the whole current list as JSON. It does not mark
        /// the project dirty itself.
        /// </summary>
        private void SaveSavedCameraViews()
        {
            EnsureSavedCameraViewsDataIndex();

            GlobalProjectData.UserSetItem.Data[SavedCameraViewsDataIndex] =
                JsonSerializer.Serialize(_savedCameraViews.ToList());
        }

        /// <summary>
        /// Snapshots the current camera under a trimmed name. It returns null when there is no
        /// camera or the camera is neither perspective nor orthographic.
        /// </summary>
        private SavedCameraView CaptureCurrentCameraView(string name)
        {
            if (view1?.Camera == null)
            {
                return null;
            }

            var savedView = new SavedCameraView
            {
                Name = name.Trim()
            };

            if (view1.Camera is PerspectiveCamera perspectiveCamera)
            {
                savedView.Projection = "Perspective";

                savedView.PositionX = perspectiveCamera.Position.X;
                savedView.PositionY = perspectiveCamera.Position.Y;
                savedView.PositionZ = perspectiveCamera.Position.Z;

                savedView.LookX = perspectiveCamera.LookDirection.X;
                savedView.LookY = perspectiveCamera.LookDirection.Y;
                savedView.LookZ = perspectiveCamera.LookDirection.Z;

                savedView.UpX = perspectiveCamera.UpDirection.X;
                savedView.UpY = perspectiveCamera.UpDirection.Y;
                savedView.UpZ = perspectiveCamera.UpDirection.Z;

                // Only the field of view is stored for perspective, and only the width for
                // orthographic; the other field keeps its default.
                savedView.FieldOfView = perspectiveCamera.FieldOfView;
                savedView.NearPlaneDistance = perspectiveCamera.NearPlaneDistance;
            }
            else if (view1.Camera is OrthographicCamera orthographicCamera)
            {
                savedView.Projection = "Orthographic";

                savedView.PositionX = orthographicCamera.Position.X;
                savedView.PositionY = orthographicCamera.Position.Y;
                savedView.PositionZ = orthographicCamera.Position.Z;

                savedView.LookX = orthographicCamera.LookDirection.X;
                savedView.LookY = orthographicCamera.LookDirection.Y;
                savedView.LookZ = orthographicCamera.LookDirection.Z;

                savedView.UpX = orthographicCamera.UpDirection.X;
                savedView.UpY = orthographicCamera.UpDirection.Y;
                savedView.UpZ = orthographicCamera.UpDirection.Z;

                savedView.OrthographicWidth = orthographicCamera.Width;
                savedView.NearPlaneDistance = orthographicCamera.NearPlaneDistance;
            }
            else
            {
                return null;
            }

            // The rotation pivot is optional. HasPivot records whether the pivot fields hold a
            // real value.
            if (Viewport3DCommonHelper.TryGetActualHelixPivot(view1, out Point3D actualPivotPoint))
            {
                savedView.HasPivot = true;
                savedView.PivotX = actualPivotPoint.X;
                savedView.PivotY = actualPivotPoint.Y;
                savedView.PivotZ = actualPivotPoint.Z;
            }

            return savedView;
        }
    }
}
