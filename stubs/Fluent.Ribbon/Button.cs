// Stand-in for Fluent.Button: a WPF Button with the ribbon's Header, SmallIcon and LargeIcon; its header shows as its content.
using System.Windows;

namespace Fluent
{
    public class Button : System.Windows.Controls.Button
    {
        /// <summary>
        /// The header is copied into Content only in this stub; the real Fluent.Button leaves
        /// Content alone and its template draws the header.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = RibbonControlProperties.HeaderProperty.AddOwner(typeof(Button),
            new FrameworkPropertyMetadata(null, RibbonControlProperties.OnHeaderChanged));
        public static readonly DependencyProperty SmallIconProperty = RibbonControlProperties.SmallIconProperty.AddOwner(typeof(Button));
        public static readonly DependencyProperty LargeIconProperty = RibbonControlProperties.LargeIconProperty.AddOwner(typeof(Button));

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object SmallIcon { get => GetValue(SmallIconProperty); set => SetValue(SmallIconProperty, value); }
        public object LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }
}
