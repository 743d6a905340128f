// Stand-in for Fluent.ContextMenu: a plain WPF ContextMenu.
namespace Fluent
{
    public class ContextMenu : System.Windows.Controls.ContextMenu
    {
    }
}
