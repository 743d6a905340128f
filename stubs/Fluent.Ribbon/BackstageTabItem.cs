// Stand-in for Fluent.BackstageTabItem: a plain WPF TabItem of the backstage.
using System.Windows.Controls;

namespace Fluent
{
    public class BackstageTabItem : TabItem
    {
    }
}
