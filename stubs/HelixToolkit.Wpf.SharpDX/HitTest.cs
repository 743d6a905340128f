// Stand-in for HelixToolkit.Wpf.SharpDX's hit testing: casts the camera ray through a screen point against the mesh models' triangles.
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using SharpDX;
using WpfPoint = System.Windows.Point;
using Matrix = SharpDX.Matrix;

namespace HelixToolkit.Wpf.SharpDX
{
    public class HitTestResult
    {
        /// <summary>The element that was hit.</summary>
        public object ModelHit { get; set; }

        /// <summary>The hit point in world coordinates.</summary>
        public Vector3 PointHit { get; set; }

        /// <summary>Distance from the ray origin to the hit point.</summary>
        public double Distance { get; set; }
    }

    public static class ViewportExtensions
    {
        /// <summary>
        /// Hits of the hit-testable mesh models under the screen point, nearest first
        /// (one hit per model: its nearest triangle).
        /// </summary>
        public static IList<HitTestResult> FindHits(this Viewport3DX viewport, WpfPoint position)
        {
            var hits = new List<HitTestResult>();
            double w = viewport.ActualWidth, h = viewport.ActualHeight;
            if (viewport.Camera == null || w <= 0 || h <= 0) return hits;

            var viewProjection = viewport.Camera.CreateViewMatrix() * viewport.Camera.CreateProjectionMatrix(w / h);
            var ray = Ray.GetPickRay((int)position.X, (int)position.Y, new ViewportF(0, 0, (float)w, (float)h), viewProjection);
            foreach (var element in viewport.Items) HitTest(element, ray, hits);
            return hits.OrderBy(hit => hit.Distance).ToList();
        }

        /// <summary>
        /// The viewport's picture at its size: nothing is rendered, so it holds only the
        /// background colour.
        /// </summary>
        public static BitmapSource RenderBitmap(this Viewport3DX viewport)
        {
            int w = Math.Max(1, (int)Math.Ceiling(viewport.ActualWidth));
            int h = Math.Max(1, (int)Math.Ceiling(viewport.ActualHeight));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawRectangle(new SolidColorBrush(viewport.BackgroundColor), null, new System.Windows.Rect(0, 0, w, h));
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        private static void HitTest(Element3D element, Ray ray, List<HitTestResult> hits)
        {
            if (!element.IsHitTestVisible) return;
            var world = ToMatrix(element.Transform);
            if (!(element is MeshGeometryModel3D model) || !(model.Geometry is MeshGeometry3D mesh)
                || mesh.Positions == null || mesh.Indices == null) return;

            HitTestResult nearest = null;
            for (int i = 0; i + 2 < mesh.Indices.Count; i += 3)
            {
                var p0 = Vector3.TransformCoordinate(mesh.Positions[mesh.Indices[i]], world);
                var p1 = Vector3.TransformCoordinate(mesh.Positions[mesh.Indices[i + 1]], world);
                var p2 = Vector3.TransformCoordinate(mesh.Positions[mesh.Indices[i + 2]], world);
                if (!ray.Intersects(ref p0, ref p1, ref p2, out Vector3 point)) continue;
                double distance = Vector3.Distance(ray.Position, point);
                if (nearest == null || distance < nearest.Distance)
                    nearest = new HitTestResult { ModelHit = model, PointHit = point, Distance = distance };
            }
            if (nearest != null) hits.Add(nearest);
        }

        private static Matrix ToMatrix(Transform3D transform)
        {
            if (transform == null) return Matrix.Identity;
            var m = transform.Value;
            return new Matrix(
                (float)m.M11, (float)m.M12, (float)m.M13, (float)m.M14,
                (float)m.M21, (float)m.M22, (float)m.M23, (float)m.M24,
                (float)m.M31, (float)m.M32, (float)m.M33, (float)m.M34,
                (float)m.OffsetX, (float)m.OffsetY, (float)m.OffsetZ, (float)m.M44);
        }
    }
}
