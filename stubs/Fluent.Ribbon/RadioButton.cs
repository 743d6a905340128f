// Stand-in for Fluent.RadioButton: a WPF System.Windows.Controls.RadioButton with the ribbon's Header and icon properties; the theme shows the header as its content.
using System.Windows;

namespace Fluent
{
    public class RadioButton : System.Windows.Controls.RadioButton
    {
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(RadioButton));
        public static readonly DependencyProperty IconProperty = RibbonControlProperties.IconProperty.AddOwner(typeof(RadioButton));
        public static readonly DependencyProperty SmallIconProperty = RibbonControlProperties.SmallIconProperty.AddOwner(typeof(RadioButton));
        public static readonly DependencyProperty LargeIconProperty = RibbonControlProperties.LargeIconProperty.AddOwner(typeof(RadioButton));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public object SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public object LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }
}
