// Stand-in for Fluent.TextBox: a WPF TextBox with the ribbon's Header; the theme shows the header beside the text.
using System.Windows;

namespace Fluent
{
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(TextBox));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    }
}
