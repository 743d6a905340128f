// Stand-in for AvalonDock's layout interfaces: an element knows its container and root; a container lists its children.
using System.Collections.Generic;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }
        ILayoutRoot Root { get; }
    }

    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }
    }

    public interface ILayoutRoot
    {
        DockingManager Manager { get; }
    }
}
