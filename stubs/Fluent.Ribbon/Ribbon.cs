// Stand-in for Fluent.Ribbon: a TabControl holding the ribbon tabs, with the backstage menu and quick access items.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Fluent
{
    public class Ribbon : TabControl
    {
        public static readonly DependencyProperty MenuProperty =
            DependencyProperty.Register(nameof(Menu), typeof(UIElement), typeof(Ribbon),
                new PropertyMetadata(null, OnMenuChanged));

        public Ribbon()
        {
            // Quick access items are logical children, so their ElementName bindings find the window's names.
            QuickAccessItems.CollectionChanged += OnQuickAccessItemsChanged;
        }

        public UIElement Menu
        {
            get => (UIElement)GetValue(MenuProperty);
            set => SetValue(MenuProperty, value);
        }

        public ObservableCollection<QuickAccessMenuItem> QuickAccessItems { get; } = new ObservableCollection<QuickAccessMenuItem>();

        private static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ribbon = (Ribbon)d;
            if (e.OldValue != null) ribbon.RemoveLogicalChild(e.OldValue);
            if (e.NewValue != null) ribbon.AddLogicalChild(e.NewValue);
        }

        private void OnQuickAccessItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (var item in e.OldItems) RemoveLogicalChild(item);
            if (e.NewItems != null)
                foreach (var item in e.NewItems) AddLogicalChild(item);
        }
    }
}
