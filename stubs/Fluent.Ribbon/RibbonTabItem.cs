// Stand-in for Fluent.RibbonTabItem: a TabItem whose content is a row of group boxes.
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel _groupsHost = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = _groupsHost;
        }

        public UIElementCollection Groups => _groupsHost.Children;
    }
}
