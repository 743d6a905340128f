// Stand-in for AvalonDock's DockingManager: holds a layout and shows its documents as tabs (one tab per content,
// with a close button where the content can close); activation and closing follow the layout.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Control
    {
        /// <summary>
        /// Every LayoutContent under the layout, whatever pane or panel holds it, becomes a tab of
        /// this one TabControl. AvalonDock instead lays out each pane separately, with splitters
        /// between them.
        /// </summary>
        private readonly TabControl _tabControl = new TabControl();
        private readonly Dictionary<LayoutContent, TabItem> _tabs = new Dictionary<LayoutContent, TabItem>();
        private LayoutRoot _layout;
        private bool _syncing;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public DockingManager()
        {
            AddLogicalChild(_tabControl);
            AddVisualChild(_tabControl);
            _tabControl.SelectionChanged += OnTabSelectionChanged;
        }

        public static readonly DependencyProperty DocumentHeaderTemplateProperty =
            DependencyProperty.Register(nameof(DocumentHeaderTemplate), typeof(DataTemplate), typeof(DockingManager));

        /// <summary>Template of a document's tab header; its data is the document (Title, ContentId...).</summary>
        public DataTemplate DocumentHeaderTemplate
        {
            get => (DataTemplate)GetValue(DocumentHeaderTemplateProperty);
            set => SetValue(DocumentHeaderTemplateProperty, value);
        }

        /// <summary>
        /// This is a plain CLR property here, unlike AvalonDock, where Layout is a dependency
        /// property that can be bound or styled.
        /// </summary>
        public LayoutRoot Layout
        {
            get => _layout;
            set
            {
                if (_layout != null) _layout.Manager = null;
                _layout = value;
                if (_layout != null) _layout.Manager = this;
                OnLayoutChanged();
            }
        }

        protected override System.Collections.IEnumerator LogicalChildren => new[] { _tabControl }.GetEnumerator();

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _tabControl;

        protected override Size MeasureOverride(Size constraint)
        {
            _tabControl.Measure(constraint);
            return _tabControl.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _tabControl.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>Brings the tabs in line with the contents of the layout, in layout order.</summary>
        internal void OnLayoutChanged()
        {
            var contents = _layout?.Descendents().OfType<LayoutContent>().ToList() ?? new List<LayoutContent>();
            _syncing = true;
            try
            {
                foreach (var gone in _tabs.Keys.Except(contents).ToList())
                {
                    var tab = _tabs[gone];
                    _tabControl.Items.Remove(tab);
                    tab.Content = null;
                    gone.PropertyChanged -= OnContentPropertyChanged;
                    _tabs.Remove(gone);
                }
                for (int i = 0; i < contents.Count; i++)
                {
                    if (!_tabs.TryGetValue(contents[i], out var tab))
                    {
                        tab = CreateTab(contents[i]);
                        _tabs.Add(contents[i], tab);
                    }
                    int at = _tabControl.Items.IndexOf(tab);
                    if (at == i) continue;
                    if (at >= 0) _tabControl.Items.RemoveAt(at);
                    _tabControl.Items.Insert(i, tab);
                }
                var selected = contents.FirstOrDefault(c => c.IsActive) ?? contents.FirstOrDefault(c => c.IsSelected);
                if (selected != null) _tabControl.SelectedItem = _tabs[selected];
            }
            finally { _syncing = false; }
        }

        internal void OnContentActivated(LayoutContent content, bool isActive)
        {
            if (!isActive) return;
            foreach (var other in _tabs.Keys.Where(c => c != content && c.IsActive).ToList())
                other.IsActive = false;
            SelectTab(content);
        }

        internal void OnContentSelected(LayoutContent content, bool isSelected)
        {
            if (isSelected) SelectTab(content);
        }

        /// <summary>Closes content as the tab's close button does, then raises DocumentClosed for a document.</summary>
        internal void CloseContent(LayoutContent content)
        {
            // No DocumentClosing event is raised first, so a close cannot be cancelled, unlike in
            // AvalonDock's DockingManager.
            content.CloseInternal();
            if (content is LayoutDocument document) DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(document));
        }

        private void SelectTab(LayoutContent content)
        {
            if (!_tabs.TryGetValue(content, out var tab) || _tabControl.SelectedItem == tab) return;
            _syncing = true;
            try { _tabControl.SelectedItem = tab; }
            finally { _syncing = false; }
        }

        private TabItem CreateTab(LayoutContent content)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            if (DocumentHeaderTemplate != null)
            {
                header.Children.Add(new ContentPresenter { Content = content, ContentTemplate = DocumentHeaderTemplate });
            }
            else
            {
                var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                title.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayoutContent.Title)) { Source = content });
                header.Children.Add(title);
            }
            // CanClose and DocumentHeaderTemplate are read only once, when the tab is made, so
            // later changes leave existing tabs as they were. AvalonDock's tab headers follow such
            // changes.
            if (content.CanClose)
            {
                var close = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                close.Click += (_, e) => { e.Handled = true; content.Close(); };
                header.Children.Add(close);
            }
            content.PropertyChanged += OnContentPropertyChanged;
            return new TabItem { Header = header, Content = content.Content, Tag = content };
        }

        private void OnContentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LayoutContent.Content) && _tabs.TryGetValue((LayoutContent)sender, out var tab))
                tab.Content = ((LayoutContent)sender).Content;
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing || e.OriginalSource != _tabControl) return;
            if (_tabControl.SelectedItem is TabItem { Tag: LayoutContent content }) content.IsActive = true;
        }
    }

    public class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(LayoutDocument document) { Document = document; }

        public LayoutDocument Document { get; }
    }
}
