// Stand-in for Fluent.QuickAccessMenuItem: a checkable menu item of the ribbon's quick access toolbar.
namespace Fluent
{
    public class QuickAccessMenuItem : MenuItem
    {
        public QuickAccessMenuItem()
        {
            IsCheckable = true;
        }
    }
}
