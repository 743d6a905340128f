// Stand-in for AvalonDock's LayoutContent: a titled piece of content in a pane that can be activated and closed.
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty(nameof(Content))]
    public abstract class LayoutContent : LayoutElement
    {
        private string _title;
        private object _content;
        private bool _isActive;
        private bool _isSelected;

        public event EventHandler IsActiveChanged;

        public string ContentId { get; set; }
        public bool CanClose { get; set; } = true;
        /// <summary>
        /// CanFloat is only stored, since nothing here floats content, unlike AvalonDock.
        /// </summary>
        public bool CanFloat { get; set; } = true;

        public string Title
        {
            get => _title;
            set { _title = value; RaisePropertyChanged(nameof(Title)); }
        }

        public object Content
        {
            get => _content;
            set { _content = value; RaisePropertyChanged(nameof(Content)); }
        }

        /// <summary>Activating content also selects it in its pane; the docking manager follows.</summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                if (value) IsSelected = true;
                RaisePropertyChanged(nameof(IsActive));
                Root?.Manager?.OnContentActivated(this, value);
                IsActiveChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
                if (value && Parent is LayoutDocumentPane pane)
                    foreach (var other in pane.Children)
                        if (other != this) other.IsSelected = false;
                Root?.Manager?.OnContentSelected(this, value);
            }
        }

        /// <summary>Closes the content: through its docking manager when it has one, else directly.</summary>
        public void Close()
        {
            // No Closing or Closed event is raised on the content, unlike AvalonDock's
            // LayoutContent, whose Closing handlers can cancel the close.
            var manager = Root?.Manager;
            if (manager != null) manager.CloseContent(this);
            else CloseInternal();
        }

        internal void CloseInternal()
        {
            IsActive = false;
            if (Parent is LayoutDocumentPane pane) pane.Children.Remove(this);
        }
    }
}
