using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using Color4 = SharpDX.Color4;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using ProjectionCamera = HelixToolkit.Wpf.SharpDX.ProjectionCamera;
using DxVector3 = SharpDX.Vector3;

namespace OBLELIX.Helpers;

/// <summary>
/// Pieces shared by the 3D view and the 3D previews of the equipment windows: the pivot the
/// camera orbits, the small view cube beside the viewport, and the perspective/orthographic
/// toggle. Y is up; the South face looks along -Z, West along +X (as the face views do).
/// </summary>
public static class Viewport3DCommonHelper
{
    /// <summary>
    /// The point the camera orbits: the camera's target, its position plus its look direction.
    /// False when the viewport has no projection camera.
    /// </summary>
    public static bool TryGetActualHelixPivot(Viewport3DX view, out Point3D pivot)
    {
        if (view?.Camera is ProjectionCamera camera)
        {
            pivot = camera.Position + camera.LookDirection;
            return true;
        }
        pivot = default;
        return false;
    }

    /// <summary>
    /// A cube drawn in its own small viewport that turns with the main camera. A click on a face
    /// applies that face view; a drag orbits the main camera around the pivot.
    /// </summary>
    public sealed class ViewCubeController : IDisposable
    {
        private static readonly (string Face, Vector3D Normal, Color4 Color)[] Faces =
        [
            ("South", new Vector3D(0, 0, 1), new Color4(0.55f, 0.70f, 0.90f, 1f)),
            ("North", new Vector3D(0, 0, -1), new Color4(0.45f, 0.60f, 0.80f, 1f)),
            ("East", new Vector3D(1, 0, 0), new Color4(0.90f, 0.60f, 0.55f, 1f)),
            ("West", new Vector3D(-1, 0, 0), new Color4(0.80f, 0.50f, 0.45f, 1f)),
            ("Top", new Vector3D(0, 1, 0), new Color4(0.60f, 0.85f, 0.60f, 1f)),
            ("Bottom", new Vector3D(0, -1, 0), new Color4(0.50f, 0.75f, 0.50f, 1f)),
        ];

        private const double DragThreshold = 3;
        private const double DegreesPerPixel = 0.5;
        private readonly Viewport3DX _view;
        private readonly Viewport3DX _cubeView;
        private readonly Action<string> _applyFace;
        private readonly Func<Point3D?> _getPivot;
        private readonly Action? _changed;
        private readonly List<MeshGeometryModel3D> _faces = [];
        private Point? _down;
        private Point _last;
        private bool _dragging;

        public ViewCubeController(Viewport3DX view, Viewport3DX cubeView, Action<string> applyFace,
            Func<Point3D?> getPivot, Action? changed = null)
        {
            _view = view;
            _cubeView = cubeView;
            _applyFace = applyFace;
            _getPivot = getPivot;
            _changed = changed;
        }

        public void Initialize()
        {
            if (_cubeView == null)
                return;
            foreach (var (face, normal, color) in Faces)
            {
                var builder = new MeshBuilder();
                var corners = FaceCorners(normal);
                builder.AddQuad(corners[0], corners[1], corners[2], corners[3]);
                var model = new MeshGeometryModel3D
                {
                    Geometry = builder.ToMeshGeometry3D(),
                    Material = new PhongMaterial { DiffuseColor = color },
                    Tag = face
                };
                _faces.Add(model);
                _cubeView.Items.Add(model);
            }
            _cubeView.MouseLeftButtonDown += CubeMouseDown;
            _cubeView.MouseMove += CubeMouseMove;
            _cubeView.MouseLeftButtonUp += CubeMouseUp;
            UpdateOrientation();
        }

        /// <summary>Turns the cube's camera to look the way the main camera looks.</summary>
        public void UpdateOrientation()
        {
            if (_view?.Camera is not ProjectionCamera main || _cubeView?.Camera is not ProjectionCamera cube)
                return;
            var look = main.LookDirection;
            if (look.Length < 1e-9)
                return;
            look.Normalize();
            look *= 4;
            cube.LookDirection = look;
            cube.UpDirection = main.UpDirection;
            cube.Position = new Point3D(-look.X, -look.Y, -look.Z);
            _cubeView.InvalidateRender();
        }

        /// <summary>Corners of the unit cube's face with this outward normal, counter-clockwise seen from outside.</summary>
        private static DxVector3[] FaceCorners(Vector3D n)
        {
            var normal = new DxVector3((float)n.X, (float)n.Y, (float)n.Z) * 0.5f;
            var u = Math.Abs(n.Y) > 0.5 ? DxVector3.UnitX : DxVector3.UnitY;
            var v = DxVector3.Cross(new DxVector3((float)n.X, (float)n.Y, (float)n.Z), u) * 0.5f;
            u *= 0.5f;
            return [normal - u - v, normal + u - v, normal + u + v, normal - u + v];
        }

        private void CubeMouseDown(object sender, MouseButtonEventArgs e)
        {
            _down = _last = e.GetPosition(_cubeView);
            _dragging = false;
            _cubeView.CaptureMouse();
            e.Handled = true;
        }

        private void CubeMouseMove(object sender, MouseEventArgs e)
        {
            if (_down == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            var position = e.GetPosition(_cubeView);
            if (!_dragging && (position - _down.Value).Length < DragThreshold)
                return;
            _dragging = true;
            Orbit(position - _last);
            _last = position;
            e.Handled = true;
        }

        private void CubeMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_down == null)
                return;
            var wasDrag = _dragging;
            _down = null;
            _dragging = false;
            _cubeView.ReleaseMouseCapture();
            e.Handled = true;
            if (wasDrag)
                return;

            var hit = _cubeView.FindHits(e.GetPosition(_cubeView))?
                .Select(h => h.ModelHit).OfType<MeshGeometryModel3D>()
                .FirstOrDefault(m => _faces.Contains(m));
            if (hit?.Tag is string face)
            {
                _applyFace(face);
                UpdateOrientation();
                _changed?.Invoke();
            }
        }

        /// <summary>Turns the main camera around the pivot: across the up axis for x, across the camera's right for y.</summary>
        private void Orbit(Vector delta)
        {
            if (_view?.Camera is not ProjectionCamera camera)
                return;
            var pivot = _getPivot?.Invoke() ?? camera.Position + camera.LookDirection;
            var up = camera.UpDirection;
            var right = Vector3D.CrossProduct(camera.LookDirection, up);
            if (up.Length < 1e-9 || right.Length < 1e-9)
                return;
            var rotation = new Matrix3D();
            rotation.RotateAt(new Quaternion(up, -delta.X * DegreesPerPixel), pivot);
            rotation.RotateAt(new Quaternion(right, -delta.Y * DegreesPerPixel), pivot);
            camera.Position = rotation.Transform(camera.Position);
            camera.LookDirection = rotation.Transform(camera.LookDirection);
            camera.UpDirection = rotation.Transform(camera.UpDirection);
            _view.InvalidateRender();
            UpdateOrientation();
            _changed?.Invoke();
        }

        public void Dispose()
        {
            if (_cubeView == null)
                return;
            _cubeView.MouseLeftButtonDown -= CubeMouseDown;
            _cubeView.MouseMove -= CubeMouseMove;
            _cubeView.MouseLeftButtonUp -= CubeMouseUp;
            foreach (var face in _faces)
                _cubeView.Items.Remove(face);
            _faces.Clear();
        }
    }

    /// <summary>
    /// The perspective and orthographic buttons of a viewport: a click switches the camera while
    /// keeping its place, reports the new mode, and the buttons always show the camera's mode.
    /// </summary>
    public sealed class ProjectionModeController : IDisposable
    {
        private readonly Viewport3DX _view;
        private readonly ButtonBase? _perspective;
        private readonly ButtonBase? _orthographic;
        private readonly Func<string> _getFace;
        private readonly Action<string> _applyFace;
        private readonly Action<bool>? _modeChanged;
        private readonly Action<bool> _switchProjection;

        public ProjectionModeController(Viewport3DX view, ButtonBase? perspective, ButtonBase? orthographic,
            Func<string> getFace, Action<string> applyFace, Action<bool>? modeChanged, Action<bool> switchProjection)
        {
            _view = view;
            _perspective = perspective;
            _orthographic = orthographic;
            _getFace = getFace;
            _applyFace = applyFace;
            _modeChanged = modeChanged;
            _switchProjection = switchProjection;
        }

        /// <summary>Puts the camera in the stored mode, framing the current face view once when it had to switch.</summary>
        public void Initialize(bool orthographic)
        {
            if (_perspective != null) _perspective.Click += PerspectiveClick;
            if (_orthographic != null) _orthographic.Click += OrthographicClick;
            if (IsOrthographic != orthographic)
            {
                _switchProjection(orthographic);
                var face = _getFace?.Invoke();
                if (!string.IsNullOrEmpty(face))
                    _applyFace?.Invoke(face);
            }
            RefreshFromCamera();
        }

        private bool IsOrthographic => _view?.Camera is OrthographicCamera;

        public void RefreshFromCamera()
        {
            var orthographic = IsOrthographic;
            if (_perspective is ToggleButton perspective) perspective.IsChecked = !orthographic;
            if (_orthographic is ToggleButton ortho) ortho.IsChecked = orthographic;
        }

        private void PerspectiveClick(object sender, RoutedEventArgs e) => Switch(false);

        private void OrthographicClick(object sender, RoutedEventArgs e) => Switch(true);

        private void Switch(bool orthographic)
        {
            if (IsOrthographic != orthographic)
            {
                _switchProjection(orthographic);
                _modeChanged?.Invoke(orthographic);
            }
            RefreshFromCamera();
        }

        public void Dispose()
        {
            if (_perspective != null) _perspective.Click -= PerspectiveClick;
            if (_orthographic != null) _orthographic.Click -= OrthographicClick;
        }
    }
}
