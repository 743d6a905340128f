// Stand-in for HelixToolkit.Wpf.SharpDX's MeshBuilder: really builds the triangles of the primitives the code adds.
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    [Flags]
    public enum BoxFaces
    {
        PositiveZ = 0x1,
        NegativeZ = 0x2,
        NegativeY = 0x4,
        PositiveY = 0x8,
        PositiveX = 0x10,
        NegativeX = 0x20,
        All = PositiveZ | NegativeZ | NegativeY | PositiveY | PositiveX | NegativeX
    }

    public class MeshBuilder
    {
        private readonly Vector3Collection _positions = new Vector3Collection();
        private readonly IntCollection _triangleIndices = new IntCollection();

        /// <summary>Adds the quad p0-p1-p2-p3 as the triangles p0-p1-p2 and p2-p3-p0.</summary>
        public void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            int i0 = _positions.Count;
            _positions.AddRange(new[] { p0, p1, p2, p3 });
            _triangleIndices.AddRange(new[] { i0, i0 + 1, i0 + 2, i0 + 2, i0 + 3, i0 });
        }

        /// <summary>
        /// Adds a box around center with edges xLength along x, yLength along y and zLength along
        /// x × y; only the faces named in faces are added, each facing outward.
        /// </summary>
        public void AddBox(Vector3 center, Vector3 x, Vector3 y, double xLength, double yLength, double zLength, BoxFaces faces = BoxFaces.All)
        {
            x = Vector3.Normalize(x);
            y = Vector3.Normalize(y);
            var z = Vector3.Normalize(Vector3.Cross(x, y));
            var hx = x * (float)(xLength / 2);
            var hy = y * (float)(yLength / 2);
            var hz = z * (float)(zLength / 2);
            // Each face: its centre offset and two half edges u, v with u × v pointing outward.
            void Face(BoxFaces face, Vector3 offset, Vector3 u, Vector3 v)
            {
                if ((faces & face) == 0) return;
                var c = center + offset;
                AddQuad(c - u - v, c + u - v, c + u + v, c - u + v);
            }
            Face(BoxFaces.PositiveX, hx, hy, hz);
            Face(BoxFaces.NegativeX, -hx, hz, hy);
            Face(BoxFaces.PositiveY, hy, hz, hx);
            Face(BoxFaces.NegativeY, -hy, hx, hz);
            Face(BoxFaces.PositiveZ, hz, hx, hy);
            Face(BoxFaces.NegativeZ, -hz, hy, hx);
        }

        /// <summary>Adds a capped cylinder of the given diameter from p1 to p2, with thetaDiv sides.</summary>
        public void AddCylinder(Vector3 p1, Vector3 p2, double diameter, int thetaDiv = 32)
        {
            var axis = p2 - p1;
            if (axis.LengthSquared() <= 0 || thetaDiv < 3) return;
            axis.Normalize();
            var u = Vector3.Normalize(Vector3.Cross(axis, Math.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
            var v = Vector3.Cross(axis, u);
            float r = (float)(diameter / 2);

            // Rim points: index start + 2i at p1, start + 2i + 1 at p2; then the two end centres.
            int start = _positions.Count;
            for (int i = 0; i < thetaDiv; i++)
            {
                double t = 2 * Math.PI * i / thetaDiv;
                var offset = (u * (float)Math.Cos(t) + v * (float)Math.Sin(t)) * r;
                _positions.Add(p1 + offset);
                _positions.Add(p2 + offset);
            }
            int c1 = _positions.Count, c2 = c1 + 1;
            _positions.Add(p1);
            _positions.Add(p2);

            for (int i = 0; i < thetaDiv; i++)
            {
                int a = start + 2 * i, b = a + 1;
                int c = start + 2 * ((i + 1) % thetaDiv), d = c + 1;
                _triangleIndices.AddRange(new[] { a, c, b, b, c, d });
                _triangleIndices.AddRange(new[] { c1, c, a });
                _triangleIndices.AddRange(new[] { c2, b, d });
            }
        }

        public MeshGeometry3D ToMeshGeometry3D()
        {
            return new MeshGeometry3D
            {
                Positions = new Vector3Collection(_positions),
                Indices = new IntCollection(_triangleIndices)
            };
        }
    }
}
