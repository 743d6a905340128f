// Stand-in for Fluent.MenuItem: a plain WPF MenuItem (Header, Icon, Click come from it).
namespace Fluent
{
    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }
}
