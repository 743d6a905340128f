// Stand-in for the HelixToolkit namespaces that the code names in using directives but takes no type from:
// one type of the real package each, so that the directives resolve. They hold nothing.
namespace HelixToolkit.Wpf.SharpDX.Model
{
    public abstract class MaterialCore { }
}

namespace HelixToolkit.Wpf.SharpDX.Model.Scene
{
    public abstract class SceneNode { }
}

namespace HelixToolkit.Wpf.SharpDX.Elements2D
{
    public abstract class Element2D { }
}

namespace HelixToolkit.Wpf.SharpDX.Shaders
{
    public class ShaderDescription { }
}

namespace HelixToolkit.Wpf.SharpDX.Core
{
    public abstract class RenderCore { }
}

namespace HelixToolkit.SharpDX.Core
{
    public class ViewportCore { }
}

namespace HelixToolkit.SharpDX.Core.Model
{
    public class PhongMaterialCore { }
}
