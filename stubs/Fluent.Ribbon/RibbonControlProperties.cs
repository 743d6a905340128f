// Stand-in for the header and icon properties that Fluent.Ribbon's controls share (Header, SmallIcon, LargeIcon).
using System.Windows;

namespace Fluent
{
    public static class RibbonControlProperties
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.RegisterAttached("Header", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty SmallIconProperty =
            DependencyProperty.RegisterAttached("SmallIcon", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        public static readonly DependencyProperty LargeIconProperty =
            DependencyProperty.RegisterAttached("LargeIcon", typeof(object), typeof(RibbonControlProperties), new PropertyMetadata(null));

        /// <summary>Shows a header as the control's content, unless other content was set.</summary>
        internal static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is System.Windows.Controls.ContentControl control && (control.Content == null || Equals(control.Content, e.OldValue)))
                control.Content = e.NewValue;
        }
    }
}
