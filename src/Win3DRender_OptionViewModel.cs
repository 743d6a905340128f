/*
 * A nested view model that exposes the window's option flags and grid settings as bindable
 * properties and raises PropertyChanged through OnPropertyChanged when they are set. The flags and
 * ColorMode skip notification when the value does not change, while the grid string properties
 * notify on every assignment.
 */
using System.ComponentModel;

namespace OBLELIX
{
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        public partial class OptionViewModel : INotifyPropertyChanged
        {
            private bool _isPipeUpdatePaused;
            private bool _isGridMode;
            private bool _isMoveMode;
            private bool _isSnapMode;
            private string _gridX;
            private string _gridY;
            private string _gridZ;
            private string _gridWidth;
            private string _gridLength;
            private string _gridHeight;
            private string _gridSize;
            private string _gridUnit;

            /// <summary>
            /// The equality guard means assigning the current value raises nothing, which prevents
            /// redundant rebinds and loops between bound controls.
            /// </summary>
            public bool IsPipeUpdatePaused
            {
                get => _isPipeUpdatePaused;
                set
                {
                    if (_isPipeUpdatePaused == value)
                        return;

                    _isPipeUpdatePaused = value;
                    OnPropertyChanged(nameof(IsPipeUpdatePaused));
                }
            }

            /// <summary>
            /// The string comparison is ordinal, so only an exact match suppresses the
            /// notification, and a change of case still counts as a change.
            /// </summary>
            public string ColorMode
            {
                get => _colormode;
                set
                {
                    if (_colormode == value)
                        return;

                    _colormode = value;
                    OnPropertyChanged(nameof(ColorMode));
                }
            }

            /// <summary>
            /// Each mode flag is independent. Nothing here turns one off when another is turned on.
            /// </summary>
            public bool IsGridMode
            {
                get => _isGridMode;
                set
                {
                    if (_isGridMode == value)
                        return;

                    _isGridMode = value;
                    OnPropertyChanged(nameof(IsGridMode));
                }
            }

            public bool IsMoveMode
            {
                get => _isMoveMode;
                set
                {
                    if (_isMoveMode == value)
                        return;

                    _isMoveMode = value;
                    OnPropertyChanged(nameof(IsMoveMode));
                }
            }

            public bool IsSnapMode
            {
                get => _isSnapMode;
                set
                {
                    if (_isSnapMode == value)
                        return;

                    _isSnapMode = value;
                    OnPropertyChanged(nameof(IsSnapMode));
                }
            }

            /// <summary>
            /// There is no equality check here, so every assignment raises PropertyChanged, even
            /// one that repeats the current value.
            /// </summary>
            public string GridX
            {
                get => _gridX;
                set
                {
                    _gridX = value;
                    OnPropertyChanged(nameof(GridX));
                }
            }

            public string GridZ
            {
                get => _gridY;
                set
                {
                    _gridY = value;
                    OnPropertyChanged(nameof(GridZ));
                }
            }

            public string GridY
            {
                get => _gridZ;
                set
                {
                    _gridZ = value;
                    OnPropertyChanged(nameof(GridY));
                }
            }

            /// <summary>
            /// Like GridX, this notifies on every assignment.
            /// </summary>
            public string GridWidth
            {
                get => _gridWidth;
                set
                {
                    _gridWidth = value;
                    OnPropertyChanged(nameof(GridWidth));
                }
            }
        }
    }
}
