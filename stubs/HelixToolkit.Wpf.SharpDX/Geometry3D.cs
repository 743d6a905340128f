// Stand-in for HelixToolkit.Wpf.SharpDX's geometry classes and their collections: hold the vertices the code or the builders give them.
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    public class Vector3Collection : List<Vector3>
    {
        public Vector3Collection() { }
        public Vector3Collection(IEnumerable<Vector3> items) : base(items) { }
    }

    public class Vector2Collection : List<Vector2>
    {
        public Vector2Collection() { }
        public Vector2Collection(IEnumerable<Vector2> items) : base(items) { }
    }

    public class IntCollection : List<int>
    {
        public IntCollection() { }
        public IntCollection(IEnumerable<int> items) : base(items) { }
    }

    public abstract class Geometry3D
    {
        public Vector3Collection Positions { get; set; }

        public IntCollection Indices { get; set; }

        /// <summary>Axis-aligned box around the positions; an empty box when there are none.</summary>
        public BoundingBox Bound => Positions == null || Positions.Count == 0
            ? new BoundingBox()
            : BoundingBox.FromPoints(Positions.ToArray());
    }

    public class MeshGeometry3D : Geometry3D
    {
        public Vector3Collection Normals { get; set; }

        public Vector2Collection TextureCoordinates { get; set; }

        /// <summary>Three indices per triangle (the same list as Indices).</summary>
        public IntCollection TriangleIndices
        {
            get => Indices;
            set => Indices = value;
        }
    }

    /// <summary>Line list: Indices hold two position indices per segment.</summary>
    public class LineGeometry3D : Geometry3D
    {
    }

    /// <summary>One text placed in 3D.</summary>
    public class TextInfo
    {
        public TextInfo() { }

        public TextInfo(string text, Vector3 origin)
        {
            Text = text;
            Origin = origin;
        }

        public string Text { get; set; }

        public Vector3 Origin { get; set; }

        public Color4 Foreground { get; set; } = Color.Black;

        public float Scale { get; set; } = 1f;
    }

    public abstract class BillboardBase : Geometry3D
    {
        public float FontSize { get; set; } = 12;

        public string FontFamily { get; set; } = "Arial";
    }

    /// <summary>A single billboard text; its position is the text's origin.</summary>
    public class BillboardSingleText3D : BillboardBase
    {
        private TextInfo _textInfo;

        public TextInfo TextInfo
        {
            get => _textInfo;
            set
            {
                _textInfo = value;
                Positions = value == null ? null : new Vector3Collection { value.Origin };
            }
        }
    }
}
