// Stand-in for Fluent.QuickAccessMenuItem: a checkable menu item of the ribbon's quick access toolbar, naming the control it stands for.
using System.Windows;
using System.Windows.Controls;

namespace Fluent
{
    public class QuickAccessMenuItem : MenuItem
    {
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register(nameof(Target), typeof(Control), typeof(QuickAccessMenuItem), new PropertyMetadata(null));

        public QuickAccessMenuItem()
        {
            IsCheckable = true;
        }

        public Control Target
        {
            get => (Control)GetValue(TargetProperty);
            set => SetValue(TargetProperty, value);
        }
    }
}
