// Stand-in for Fluent.CheckBox: a WPF CheckBox with the ribbon's Header; its header shows as its content.
using System.Windows;

namespace Fluent
{
    public class CheckBox : System.Windows.Controls.CheckBox
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(CheckBox),
            new FrameworkPropertyMetadata(null, RibbonControlProperties.OnHeaderChanged));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    }
}
