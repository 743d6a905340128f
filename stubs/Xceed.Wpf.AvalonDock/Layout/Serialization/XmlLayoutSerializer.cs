// Stand-in for AvalonDock's XmlLayoutSerializer (Layout.Serialization namespace): the code only names the namespace; it holds its manager.
namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class XmlLayoutSerializer
    {
        public XmlLayoutSerializer(DockingManager manager) { Manager = manager; }

        public DockingManager Manager { get; }
    }
}
