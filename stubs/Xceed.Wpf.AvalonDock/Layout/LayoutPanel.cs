// Stand-in for AvalonDock's LayoutPanel: a group of panes (and nested panels) of the layout.
namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
    }
}
