// Stand-in for Fluent.Backstage: the ribbon's file menu; the theme shows a "File" toggle that opens its content over the window.
using System.Windows;
using System.Windows.Controls;

namespace Fluent
{
    public class Backstage : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Backstage),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    }
}
