// Stand-in for Fluent.ToggleButton: a WPF System.Windows.Controls.Primitives.ToggleButton with the ribbon's Header and icon properties; the theme shows the header as its content.
using System.Windows;

namespace Fluent
{
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(ToggleButton));
        public static readonly DependencyProperty IconProperty = RibbonControlProperties.IconProperty.AddOwner(typeof(ToggleButton));
        public static readonly DependencyProperty SmallIconProperty = RibbonControlProperties.SmallIconProperty.AddOwner(typeof(ToggleButton));
        public static readonly DependencyProperty LargeIconProperty = RibbonControlProperties.LargeIconProperty.AddOwner(typeof(ToggleButton));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public object SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public object LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }
}
