// Stand-in for Fluent.RadioButton: a WPF RadioButton with the ribbon's Header; its header shows as its content.
using System.Windows;

namespace Fluent
{
    public class RadioButton : System.Windows.Controls.RadioButton
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(RadioButton),
            new FrameworkPropertyMetadata(null, RibbonControlProperties.OnHeaderChanged));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    }
}
