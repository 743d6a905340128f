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
    }

    public class IntCollection : List<int>
    {
        public IntCollection() { }
        public IntCollection(IEnumerable<int> items) : base(items) { }
    }

    public abstract class Geometry3D
    {
        public Vector3Collection Positions { get; set; }

        /// <summary>Three position indices per triangle of a mesh, two per segment of a line list.</summary>
        public IntCollection Indices { get; set; }
    }

    public class MeshGeometry3D : Geometry3D
    {
        public Vector2Collection TextureCoordinates { get; set; }
    }

    public class LineGeometry3D : Geometry3D
    {
    }

    /// <summary>One text placed in 3D.</summary>
    public class TextInfo
    {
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

    /// <summary>A single text that always faces the camera.</summary>
    public class BillboardSingleText3D : Geometry3D
    {
        public TextInfo TextInfo { get; set; }

        public float FontSize { get; set; } = 12;

        public string FontFamily { get; set; } = "Arial";
    }
}
