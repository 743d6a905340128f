// Stand-in for Fluent.BackstageTabControl: a TabControl with its tabs down the left side.
using System.Windows.Controls;

namespace Fluent
{
    public class BackstageTabControl : TabControl
    {
        public BackstageTabControl()
        {
            TabStripPlacement = Dock.Left;
        }
    }
}
