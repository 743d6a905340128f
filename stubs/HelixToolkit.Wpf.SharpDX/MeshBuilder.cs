// Stand-in for HelixToolkit.Wpf.SharpDX's MeshBuilder: really builds the triangles of the primitives the code adds.
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    [Flags]
    public enum BoxFaces
    {
        PositiveZ = 0x1,
        Top = PositiveZ,
        NegativeZ = 0x2,
        Bottom = NegativeZ,
        NegativeY = 0x4,
        Left = NegativeY,
        PositiveY = 0x8,
        Right = PositiveY,
        PositiveX = 0x10,
        Front = PositiveX,
        NegativeX = 0x20,
        Back = NegativeX,
        All = PositiveZ | NegativeZ | NegativeY | PositiveY | PositiveX | NegativeX
    }

    public class MeshBuilder
    {
        private readonly Vector3Collection _positions = new Vector3Collection();
        private readonly Vector3Collection _normals = new Vector3Collection();
        private readonly Vector2Collection _textureCoordinates = new Vector2Collection();
        private readonly IntCollection _triangleIndices = new IntCollection();

        /// <summary>Adds the quad p0-p1-p2-p3 (counter-clockwise seen from its front) as two triangles.</summary>
        public void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            var normal = Vector3.Normalize(Vector3.Cross(p1 - p0, p3 - p0));
            int i0 = _positions.Count;
            _positions.AddRange(new[] { p0, p1, p2, p3 });
            _normals.AddRange(new[] { normal, normal, normal, normal });
            _textureCoordinates.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            _triangleIndices.AddRange(new[] { i0, i0 + 1, i0 + 2, i0 + 2, i0 + 3, i0 });
        }

        /// <summary>
        /// Adds a box around center with edges xLength along x, yLength along y and zLength along
        /// x × y; only the faces named in faces are added.
        /// </summary>
        public void AddBox(Vector3 center, Vector3 x, Vector3 y, double xLength, double yLength, double zLength, BoxFaces faces = BoxFaces.All)
        {
            x = Vector3.Normalize(x);
            y = Vector3.Normalize(y);
            var z = Vector3.Normalize(Vector3.Cross(x, y));
            var hx = x * (float)(xLength / 2);
            var hy = y * (float)(yLength / 2);
            var hz = z * (float)(zLength / 2);
            // Each face: its centre offset and two half edges chosen so that (u × v) points outward.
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
            var u = Vector3.Cross(axis, Math.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX);
            u.Normalize();
            var v = Vector3.Cross(axis, u);
            float r = (float)(diameter / 2);

            int side = _positions.Count;
            for (int i = 0; i <= thetaDiv; i++)
            {
                double t = 2 * Math.PI * i / thetaDiv;
                var n = u * (float)Math.Cos(t) + v * (float)Math.Sin(t);
                foreach (var (p, tv) in new[] { (p1, 0f), (p2, 1f) })
                {
                    _positions.Add(p + n * r);
                    _normals.Add(n);
                    _textureCoordinates.Add(new Vector2((float)i / thetaDiv, tv));
                }
            }
            for (int i = 0; i < thetaDiv; i++)
            {
                int a = side + 2 * i, b = a + 1, c = a + 2, d = a + 3;
                _triangleIndices.AddRange(new[] { a, c, b, b, c, d });
            }

            // End caps: a fan around each end point, facing away from the cylinder.
            foreach (var (p, n) in new[] { (p1, -axis), (p2, axis) })
            {
                int centre = _positions.Count;
                _positions.Add(p);
                _normals.Add(n);
                _textureCoordinates.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i < thetaDiv; i++)
                {
                    double t = 2 * Math.PI * i / thetaDiv;
                    float cos = (float)Math.Cos(t), sin = (float)Math.Sin(t);
                    _positions.Add(p + (u * cos + v * sin) * r);
                    _normals.Add(n);
                    _textureCoordinates.Add(new Vector2(0.5f + 0.5f * cos, 0.5f + 0.5f * sin));
                }
                for (int i = 0; i < thetaDiv; i++)
                {
                    int a = centre + 1 + i, b = centre + 1 + (i + 1) % thetaDiv;
                    if (n == axis) _triangleIndices.AddRange(new[] { centre, a, b });
                    else _triangleIndices.AddRange(new[] { centre, b, a });
                }
            }
        }

        public MeshGeometry3D ToMeshGeometry3D()
        {
            return new MeshGeometry3D
            {
                Positions = new Vector3Collection(_positions),
                Normals = new Vector3Collection(_normals),
                TextureCoordinates = new Vector2Collection(_textureCoordinates),
                TriangleIndices = new IntCollection(_triangleIndices)
            };
        }
    }
}
