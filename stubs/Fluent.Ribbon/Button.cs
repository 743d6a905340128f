// Stand-in for Fluent.Button: a WPF System.Windows.Controls.Button with the ribbon's Header and icon properties; the theme shows the header as its content.
using System.Windows;

namespace Fluent
{
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(Button));
        public static readonly DependencyProperty IconProperty = RibbonControlProperties.IconProperty.AddOwner(typeof(Button));
        public static readonly DependencyProperty SmallIconProperty = RibbonControlProperties.SmallIconProperty.AddOwner(typeof(Button));
        public static readonly DependencyProperty LargeIconProperty = RibbonControlProperties.LargeIconProperty.AddOwner(typeof(Button));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public object SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public object LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }
}
