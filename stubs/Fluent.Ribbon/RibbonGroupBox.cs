// Stand-in for Fluent.RibbonGroupBox: a headed items control holding a group of ribbon controls.
using System.Windows.Controls;

namespace Fluent
{
    public class RibbonGroupBox : HeaderedItemsControl
    {
    }
}
