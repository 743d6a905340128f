// Stand-in for AvalonDock's LayoutElement: the base of every layout element, with its parent and root.
using System.ComponentModel;
using System.Windows;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutElement : DependencyObject, ILayoutElement, INotifyPropertyChanged
    {
        private ILayoutContainer _parent;

        public event PropertyChangedEventHandler PropertyChanged;

        public ILayoutContainer Parent
        {
            get => _parent;
            // Raises both changes on every set, even when the parent is unchanged; AvalonDock
            // raises them only when the parent changes.
            set { _parent = value; RaisePropertyChanged(nameof(Parent)); RaisePropertyChanged(nameof(Root)); }
        }

        public ILayoutRoot Root
        {
            get
            {
                ILayoutElement element = this;
                while (element != null && element is not ILayoutRoot) element = element.Parent;
                return element as ILayoutRoot;
            }
        }

        protected void RaisePropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
