// Stand-in for AvalonDock's LayoutDocumentPane: a pane holding documents (shown as tabs by the docking manager).
namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutDocumentPane : LayoutGroup<LayoutContent>
    {
    }
}
