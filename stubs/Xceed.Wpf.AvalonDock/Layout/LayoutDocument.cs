// Stand-in for AvalonDock's LayoutDocument: a document of a document pane.
namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutDocument : LayoutContent
    {
    }
}
