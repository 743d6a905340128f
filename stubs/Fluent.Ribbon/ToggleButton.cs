// Stand-in for Fluent.ToggleButton: a WPF ToggleButton with the ribbon's Header, SmallIcon and LargeIcon; its header shows as its content.
using System.Windows;

namespace Fluent
{
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        /// <summary>
        /// The header is copied into Content only in this stub; the real Fluent.ToggleButton leaves
        /// Content alone and its template draws the header.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(ToggleButton),
            new FrameworkPropertyMetadata(null, RibbonControlProperties.OnHeaderChanged));
        public static readonly DependencyProperty SmallIconProperty = RibbonControlProperties.SmallIconProperty.AddOwner(typeof(ToggleButton));
        public static readonly DependencyProperty LargeIconProperty = RibbonControlProperties.LargeIconProperty.AddOwner(typeof(ToggleButton));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public object LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }
}
