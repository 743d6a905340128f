// Stand-in for the header and icon properties that Fluent.Ribbon's controls share (Header, Icon, SmallIcon, LargeIcon).
using System.Windows;

namespace Fluent
{
    public static class RibbonControlProperties
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.RegisterAttached("Header", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached("Icon", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty SmallIconProperty =
            DependencyProperty.RegisterAttached("SmallIcon", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty LargeIconProperty =
            DependencyProperty.RegisterAttached("LargeIcon", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static object GetHeader(DependencyObject d) => d.GetValue(HeaderProperty);
        public static void SetHeader(DependencyObject d, object value) => d.SetValue(HeaderProperty, value);
        public static object GetIcon(DependencyObject d) => d.GetValue(IconProperty);
        public static void SetIcon(DependencyObject d, object value) => d.SetValue(IconProperty, value);
        public static object GetSmallIcon(DependencyObject d) => d.GetValue(SmallIconProperty);
        public static void SetSmallIcon(DependencyObject d, object value) => d.SetValue(SmallIconProperty, value);
        public static object GetLargeIcon(DependencyObject d) => d.GetValue(LargeIconProperty);
        public static void SetLargeIcon(DependencyObject d, object value) => d.SetValue(LargeIconProperty, value);
    }
}
