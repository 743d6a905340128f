// Stand-in for AvalonDock's LayoutRoot: the top of a docking manager's layout, holding the root panel.
using System.Collections.Generic;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : LayoutElement, ILayoutContainer, ILayoutRoot
    {
        private LayoutPanel _rootPanel;

        public LayoutPanel RootPanel
        {
            get => _rootPanel;
            set
            {
                if (_rootPanel != null) _rootPanel.Parent = null;
                _rootPanel = value;
                if (_rootPanel != null) _rootPanel.Parent = this;
                RaisePropertyChanged(nameof(RootPanel));
                Manager?.OnLayoutChanged();
            }
        }

        public DockingManager Manager { get; internal set; }

        public IEnumerable<ILayoutElement> Children
        {
            // Yields only RootPanel, whereas AvalonDock's root also lists its side, floating and
            // hidden containers.
            get { if (_rootPanel != null) yield return _rootPanel; }
        }
    }
}
