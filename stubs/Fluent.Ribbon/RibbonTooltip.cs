// Stand-in for Fluent.RibbonTooltip: a plain WPF ToolTip.
namespace Fluent
{
    public class RibbonTooltip : System.Windows.Controls.ToolTip
    {
    }
}
