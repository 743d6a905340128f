// Stand-in for AvalonDock's LayoutGroup<T>: a layout element holding an ordered collection of children.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty(nameof(Children))]
    public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : class, ILayoutElement
    {
        protected LayoutGroup()
        {
            Children.CollectionChanged += OnChildrenCollectionChanged;
        }

        public ObservableCollection<T> Children { get; } = new ObservableCollection<T>();

        IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;

        private void OnChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (LayoutElement child in e.OldItems)
                    if (child.Parent == this && !Children.Contains(child as T)) child.Parent = null;
            // A new child stays in its old group's Children here, whereas AvalonDock first removes
            // it from its previous parent.
            if (e.NewItems != null)
                foreach (LayoutElement child in e.NewItems)
                    child.Parent = this;
            Root?.Manager?.OnLayoutChanged();
        }
    }
}
