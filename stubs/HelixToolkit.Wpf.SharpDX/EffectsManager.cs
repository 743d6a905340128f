// Stand-in for HelixToolkit.Wpf.SharpDX's effects managers: hold no device or shaders.
namespace HelixToolkit.Wpf.SharpDX
{
    public class EffectsManager : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DefaultEffectsManager : EffectsManager
    {
    }
}
