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

        /// <summary>A click on the item also clicks its target, as the toolbar's copy of the target does.</summary>
        protected override void OnClick()
        {
            base.OnClick();
            Target?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }
}
