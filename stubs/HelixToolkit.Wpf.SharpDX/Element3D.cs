// Stand-in for HelixToolkit.Wpf.SharpDX's scene elements (models, lights): hold what the code sets, draw nothing.
using System.Windows;
using System.Windows.Media.Media3D;
using SharpDX.Direct3D11;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace HelixToolkit.Wpf.SharpDX
{
    /// <summary>Base of every scene element; WPF gives it Name and Tag.</summary>
    public abstract class Element3D : FrameworkContentElement
    {
        /// <summary>
        /// This is a plain property here, but the real Element3D.Transform is a dependency
        /// property, so only the real one accepts XAML bindings, styles and animation.
        /// </summary>
        public Transform3D Transform { get; set; } = Transform3D.Identity;

        public bool IsHitTestVisible { get; set; } = true;
    }

    public abstract class GeometryModel3D : Element3D
    {
        public Geometry3D Geometry { get; set; }

        public CullMode CullMode { get; set; } = CullMode.None;

        public int DepthBias { get; set; }

        public bool IsTransparent { get; set; }
    }

    public abstract class MaterialGeometryModel3D : GeometryModel3D
    {
        public Material Material { get; set; }
    }

    public class MeshGeometryModel3D : MaterialGeometryModel3D
    {
    }

    public class LineGeometryModel3D : GeometryModel3D
    {
        public WpfColor Color { get; set; } = WpfColors.Black;

        public double Thickness { get; set; } = 1.0;
    }

    public class BillboardTextModel3D : GeometryModel3D
    {
    }

    public abstract class Light3D : Element3D
    {
        public WpfColor Color { get; set; } = WpfColors.Gray;
    }

    public class AmbientLight3D : Light3D
    {
    }

    public class DirectionalLight3D : Light3D
    {
        public Vector3D Direction { get; set; } = new Vector3D(0, 0, -1);
    }
}
