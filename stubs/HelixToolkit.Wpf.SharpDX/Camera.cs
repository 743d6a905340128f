// Stand-in for HelixToolkit.Wpf.SharpDX's cameras: hold what the code sets and compute their view and projection matrices.
using System.Windows.Media.Media3D;
using global::SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    public abstract class Camera
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 5);

        public Vector3D LookDirection { get; set; } = new Vector3D(0, 0, -5);

        public Vector3D UpDirection { get; set; } = new Vector3D(0, 1, 0);

        public double NearPlaneDistance { get; set; } = 0.001;

        public double FarPlaneDistance { get; set; } = 1000;

        /// <summary>Right-handed view matrix looking from Position along LookDirection.</summary>
        public Matrix CreateViewMatrix()
        {
            var eye = new Vector3((float)Position.X, (float)Position.Y, (float)Position.Z);
            var target = eye + new Vector3((float)LookDirection.X, (float)LookDirection.Y, (float)LookDirection.Z);
            var up = new Vector3((float)UpDirection.X, (float)UpDirection.Y, (float)UpDirection.Z);
            return Matrix.LookAtRH(eye, target, up);
        }

        public abstract Matrix CreateProjectionMatrix(double aspectRatio);
    }

    /// <summary>Base of the perspective and orthographic cameras.</summary>
    public abstract class ProjectionCamera : Camera
    {
    }

    public class PerspectiveCamera : ProjectionCamera
    {
        /// <summary>Field of view in degrees.</summary>
        public double FieldOfView { get; set; } = 45;

        public override Matrix CreateProjectionMatrix(double aspectRatio)
        {
            return Matrix.PerspectiveFovRH((float)(FieldOfView * Math.PI / 180.0), (float)aspectRatio,
                (float)NearPlaneDistance, (float)FarPlaneDistance);
        }
    }

    public class OrthographicCamera : ProjectionCamera
    {
        /// <summary>Width of the view volume in world units.</summary>
        public double Width { get; set; } = 10;

        public override Matrix CreateProjectionMatrix(double aspectRatio)
        {
            return Matrix.OrthoRH((float)Width, (float)(Width / aspectRatio),
                (float)NearPlaneDistance, (float)FarPlaneDistance);
        }
    }
}
