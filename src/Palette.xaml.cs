/*
 * Shows a tabbed palette of equipment symbols and lets the user either click a tile to start click
 * placement on the main window or drag it there. The constructor loads the shape catalog, and
 * BuildPalette fills one tab per group with catalog tiles and the main window's project user
 * shapes. Each tile's Tag holds the key that the mouse handlers use to look the shape up again. A
 * left press arms a drag candidate, and a later move past the threshold starts DoDragDrop. The
 * drag is wrapped in the main window's pass-through begin and end calls. The palette also shares
 * the main window's static click-mode fields and sets its connect-mode and fluid-model flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.IO;
using System.Xml;
using OBLELIX.Models;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class Palette : Window
    {
        /// <summary>
        /// The tile is 80 square with 4 of padding on each side, which leaves 72 inside, so the 68
        /// icon fits centred with a small margin.
        /// </summary>
        private const double PaletteItemSize = 80;
        private const double PaletteIconSize = 68;
        /// <summary>
        /// This is a floor only: the system drag distances are used instead when they are larger.
        /// </summary>
        private const double PaletteDragThreshold = 8;
        /// <summary>
        /// Holds the tile armed by the last left press, or null when no drag is pending; only a
        /// move over this same element can start a drag.
        /// </summary>
        private FrameworkElement? _paletteDragSource;
        private Point _paletteDragStart;
        /// <summary>
        /// Keyed by symbol name; the keys are matched against group prefixes and stored in catalog
        /// tiles' Tag so Shape_MouseMove can find the ImagePath again.
        /// </summary>
        private readonly Dictionary<string, ShapeDefinition> _shapeDict;

        // Maps each PaletteTabControl tab header name to the symbol-name prefixes it displays.
        private static readonly (string Label, string[] Prefixes)[] PaletteGroups = new (string, string[])[]
        {
            ("Battery Limit", new[] { "batl" }),
            ("Off-Page Connector", new[] { "opcc" }),
            ("Pump", new[] { "pump" }),
            ("Branch", new[] { "bran" }),
            ("Vertical Drum", new[] { "vdru" }),
            ("Horizontal Drum", new[] { "hdru" }),
            ("Column", new[] { "colu" }),
            ("Compressor", new[] { "comp" }),
            ("Heater", new[] { "hets" }),
            ("Heat Exchanger", new[] { "hexr" }),
            ("Tank", new[] { "tank" }),
            ("Instrument", new[] { "cvlv", "flow" }),
            ("Pipe Bulk", new[] { "mvlv", "chek", "stra", "redu" }),
        };

        /// <summary>
        /// Clearing the candidate means the next mouse move starts no drag until a tile is pressed
        /// again.
        /// </summary>
        private void ResetPaletteDragCandidate()
        {
            _paletteDragSource = null;
        }

        /// <summary>
        /// The start point is taken relative to this window, the same reference TryBeginPaletteDrag
        /// uses, so the distances compare like with like.
        /// </summary>
        private void ArmPaletteDrag(FrameworkElement element, MouseButtonEventArgs e)
        {
            _paletteDragSource = element;
            _paletteDragStart = e.GetPosition(this);
        }

        /// <summary>
        /// Returns true at most once per armed press, and only when the pointer has moved at least
        /// the threshold on either axis. With a start of (100,100), a threshold of 8 and a move to
        /// (105,109), dx is 5 but dy is 9, so the drag begins.
        /// </summary>
        private bool TryBeginPaletteDrag(FrameworkElement element, MouseEventArgs e)
        {
            // A released button ends the press, so a stale candidate cannot start a drag on a
            // later plain hover.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ResetPaletteDragCandidate();
                return false;
            }

            // A move over a different tile, or while MainWindow.isPaletteClickMode is false,
            // returns false without clearing the candidate.
            if (!ReferenceEquals(_paletteDragSource, element) || !MainWindow.isPaletteClickMode)
            {
                return false;
            }

            var currentPoint = e.GetPosition(this);
            var dragThresholdX = Math.Max(PaletteDragThreshold, SystemParameters.MinimumHorizontalDragDistance);
            var dragThresholdY = Math.Max(PaletteDragThreshold, SystemParameters.MinimumVerticalDragDistance);

            // Both offsets must stay below their thresholds for the gesture to remain a click;
            // exceeding either one is enough to drag.
            if (Math.Abs(currentPoint.X - _paletteDragStart.X) < dragThresholdX &&
                Math.Abs(currentPoint.Y - _paletteDragStart.Y) < dragThresholdY)
            {
                return false;
            }

            // Cleared before returning true so later moves in the same press do not start a second
            // drag.
            ResetPaletteDragCandidate();
            return true;
        }

        public Palette()
        {
            InitializeComponent();
            // Preview events tunnel before the tile's bubbling MouseLeftButtonDown, so every press
            // first clears the candidate and then the tile handler re-arms it; any release clears
            // it.
            PreviewMouseDown += (_, _) => ResetPaletteDragCandidate();
            PreviewMouseUp += (_, _) => ResetPaletteDragCandidate();

            // Must run before BuildPalette, which reads _shapeDict.
            _shapeDict = ShapeDefinition.LoadFromJson("Data/shapes.json");
            BuildPalette();

            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow!, this, 401);
            WinHelper.HookSaveForGlobalWindow(this, 401);
        }

        /// <summary>
        /// Rebuilds every tab, catalog tiles included, not only the user shapes; the selected tab
        /// survives through BuildPalette's saved index.
        /// </summary>
        public void RefreshUserShapes()
        {
            BuildPalette();
        }

        /// <summary>
        /// Tabs follow PaletteGroups order. Within a tab, catalog shapes come first sorted by key,
        /// then user shapes sorted by DisplayName. Load failures from all tiles are collected and
        /// reported in one warning.
        /// </summary>
        private void BuildPalette()
        {
            // Read before Clear, because removing the items discards the current selection.
            int savedTab = PaletteTabControl.SelectedIndex;
            PaletteTabControl.Items.Clear();

            var loadErrors = new List<string>();

            foreach (var group in PaletteGroups)
            {
                var wrapPanel = new WrapPanel
                {
                    Width = 253,
                    MinHeight = 348,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Orientation = Orientation.Horizontal
                };

                // A catalog key joins a group when it starts with any of the group's prefixes,
                // ignoring case, so "PUMP01" lands in Pump. A key matching several groups appears
                // in each, and one matching none appears nowhere.
                foreach (var kvp in _shapeDict
                    .Where(x => group.Prefixes.Any(prefix =>
                        x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                {
                    var shapeBorder = CreateShapeButton(kvp.Key, kvp.Value, loadErrors);
                    wrapPanel.Children.Add(shapeBorder);
                }

                // When the application's main window is not a MainWindow, the tabs hold catalog
                // shapes only.
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    // Unlike catalog keys, a user shape needs BaseType to equal a prefix exactly,
                    // ignoring case: "chek" lands in Pipe Bulk, but "chek2" matches no tab.
                    foreach (var shape in mainWindow.ProjectUserShapes.Values
                        .Where(shape => group.Prefixes.Any(prefix =>
                            string.Equals(shape.BaseType, prefix, StringComparison.OrdinalIgnoreCase)))
                        .OrderBy(shape => shape.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ToList())
                    {
                        wrapPanel.Children.Add(CreateUserShapeButton(shape, loadErrors));
                    }
                }

                var item = new TabItem
                {
                    Header = group.Label,
                    Content = wrapPanel
                };
                PaletteTabControl.Items.Add(item);
            }

            // Restores the saved tab when it is still in range, otherwise the first. On the first
            // build savedTab is -1, so 0 is chosen.
            if (PaletteTabControl.Items.Count > 0)
            {
                PaletteTabControl.SelectedIndex = savedTab >= 0 && savedTab < PaletteTabControl.Items.Count
                    ? savedTab
                    : 0;
            }

            // Lists at most 12 errors. With 15, the first 12 lines appear followed by "... and 3
            // more". Each rebuild reports its failures again.
            if (loadErrors.Count > 0)
            {
                var preview = string.Join(Environment.NewLine, loadErrors.Take(12));
                if (loadErrors.Count > 12)
                {
                    preview += $"{Environment.NewLine}... and {loadErrors.Count - 12} more";
                }

                MessageBox.Show(
                    "Some palette shapes could not be loaded." + Environment.NewLine + Environment.NewLine + preview,
                    "Palette Load Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The tile's Tag carries the catalog key that the click and move handlers read back; a
        /// shape that fails to load still gets a clickable tile.
        /// </summary>
        private Border CreateShapeButton(string shapeType, ShapeDefinition shapeDef, List<string> loadErrors)
        {
            var border = new Border
            {
                Width = PaletteItemSize,
                Height = PaletteItemSize,
                Margin = new Thickness(3, 3, 0, 0),
                Padding = new Thickness(4),
                Style = FindResource("PaletteShapeBoxHoverStyle") as Style,
                Tag = shapeType,
                ToolTip = shapeType
            };

            // The handlers sit on the border, and the icon is made hit-test invisible below, so
            // the sender is always this border with its Tag.
            border.MouseLeftButtonDown += Shape_MouseClick;
            border.MouseMove += Shape_MouseMove;

            Viewbox? viewbox = LoadShapeViewbox(shapeDef, out string loadError);
            if (viewbox != null)
            {
                viewbox.Width = PaletteIconSize;
                viewbox.Height = PaletteIconSize;
                viewbox.HorizontalAlignment = HorizontalAlignment.Center;
                viewbox.VerticalAlignment = VerticalAlignment.Center;
                viewbox.Stretch = Stretch.Uniform;
                viewbox.StretchDirection = StretchDirection.Both;
                viewbox.IsHitTestVisible = false;

                border.Child = viewbox;
            }
            else
            {
                // Fallback: red "!" for shapes with empty/missing data
                var fallback = new TextBlock
                {
                    Text = "!",
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.IndianRed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                border.Child = fallback;
                // Replaces the plain tooltip so hovering the "!" tile shows why its icon failed.
                border.ToolTip = $"{shapeType}{Environment.NewLine}{loadError}";
                loadErrors.Add($"{shapeType}: {loadError}");
            }

            return border;
        }

        /// <summary>
        /// Stores only SymbolId in Tag, so the handlers resolve the user shape through the main
        /// window at click time; a shape removed since the build is then ignored.
        /// </summary>
        private Border CreateUserShapeButton(ProjectUserShape userShape, List<string> loadErrors)
        {
            var border = new Border
            {
                Width = PaletteItemSize,
                Height = PaletteItemSize,
                Margin = new Thickness(3, 3, 0, 0),
                Padding = new Thickness(4),
                Style = FindResource("PaletteShapeBoxHoverStyle") as Style,
                Tag = userShape.SymbolId,
                ToolTip = userShape.DisplayName + "\n" + userShape.SymbolId
            };

            // Despite its name this is a Grid, so the icon and the badge share one cell; the badge
            // is added last and therefore draws on top at the bottom right.
            var stack = new Grid();
            Viewbox? viewbox = LoadUserShapeViewbox(userShape, out string loadError);
            if (viewbox != null)
            {
                viewbox.Width = PaletteIconSize;
                viewbox.Height = PaletteIconSize;
                viewbox.HorizontalAlignment = HorizontalAlignment.Center;
                viewbox.VerticalAlignment = VerticalAlignment.Center;
                viewbox.Stretch = Stretch.Uniform;
                viewbox.StretchDirection = StretchDirection.Both;
                viewbox.IsHitTestVisible = false;
                stack.Children.Add(viewbox);
            }
            else
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "!",
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.IndianRed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                border.ToolTip = userShape.DisplayName + "\n" + loadError;
                loadErrors.Add(userShape.DisplayName + ": " + loadError);
            }

            stack.Children.Add(new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 1, 1),
                CornerRadius = new CornerRadius(9),
                Background = Brushes.SteelBlue,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock
                {
                    Text = "U",
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            border.Child = stack;

            border.MouseLeftButtonDown += UserShape_MouseClick;
            border.MouseMove += UserShape_MouseMove;
            return border;
        }

        /// <summary>
        /// Returns null with a message in error instead of throwing, so one bad cached shape cannot
        /// stop BuildPalette.
        /// </summary>
        private static Viewbox? LoadUserShapeViewbox(ProjectUserShape userShape, out string error)
        {
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(userShape.XamlText))
                {
                    error = "The cached XAML is empty.";
                    return null;
                }

                // Swaps the two StaticResource references for a fixed grey colour so the markup
                // parses without those resources in scope. The pattern tolerates spacing and case,
                // so "{StaticResource  mainbrush }" matches too; any other resource reference is
                // left as is.
                var patchedXaml = System.Text.RegularExpressions.Regex.Replace(
                    userShape.XamlText,
                    @"\{StaticResource\s+MainColor\s*\}",
                    "#FF808080",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                patchedXaml = System.Text.RegularExpressions.Regex.Replace(
                    patchedXaml,
                    @"\{StaticResource\s+MainBrush\s*\}",
                    "#FF808080",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // The restrictive reader limits which types the markup may create. Any other root
                // type, or a parse failure caught below, yields null.
                if (XamlReader.Parse(patchedXaml, useRestrictiveXamlReader: true) is not Viewbox viewbox)
                {
                    error = "The cached root element is not a Viewbox.";
                    return null;
                }

                return viewbox;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        private static Viewbox? LoadShapeViewbox(ShapeDefinition shapeDef, out string error)
        {
            error = "";
            try
            {
                var resourcePath = shapeDef.ImagePath.TrimStart('/');
                var uri = new Uri($"pack://application:,,,/{resourcePath}", UriKind.Absolute);
                var streamInfo = Application.GetResourceStream(uri);
                if (streamInfo == null)
                {
                    error = $"Resource not found: {shapeDef.ImagePath}";
                    return null;
                }

                // The resource is read fully into a string and parsed through an XmlReader. All
                // four readers are disposed before returning. Unlike user shapes, no resource
                // placeholders are patched here.
                using (var stream = streamInfo.Stream)
                using (var reader = new StreamReader(stream))
                using (var stringReader = new StringReader(reader.ReadToEnd()))
                using (var xmlReader = XmlReader.Create(stringReader))
                {
                    if (XamlReader.Load(xmlReader) is not Viewbox viewBox)
                    {
                        error = $"The root element is not a Viewbox: {shapeDef.ImagePath}";
                        return null;
                    }
                    return viewBox;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Arms the drag and starts click placement only when the symbol id still resolves to a
        /// user shape, passing both its ShapeType and SymbolId.
        /// </summary>
        private void UserShape_MouseClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string symbolId } &&
                Application.Current.MainWindow is MainWindow window &&
                window.TryGetProjectUserShape(symbolId, out var userShape) &&
                userShape != null)
            {
                ArmPaletteDrag((FrameworkElement)sender, e);
                window.BeginShapeClickPlacement(userShape.ShapeType, userShape.SymbolId);
            }
        }

        /// <summary>
        /// Mirrors Shape_MouseMove, but the drag data also carries UserShapeId so the drop target
        /// can tell which user shape was dropped.
        /// </summary>
        private void UserShape_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (sender is FrameworkElement element &&
                element.Tag is string symbolId &&
                Application.Current.MainWindow is MainWindow window &&
                window.TryGetProjectUserShape(symbolId, out var userShape) &&
                userShape != null)
            {
                if (!TryBeginPaletteDrag(element, e))
                {
                    return;
                }

                // Turns click placement into drag placement: the static click-mode fields and the
                // cursor override are cleared before the drag begins.
                MainWindow.isPaletteClickMode = false;
                MainWindow.clickedShapeType = null;
                MainWindow.clickedUserShapeId = null;
                Mouse.OverrideCursor = null;

                // DoDragDrop blocks until the drop or cancel, and the finally block ensures the
                // matching end call runs even if the drag throws.
                window.BeginPalettePlacementPassThrough();
                var data = new DataObject();
                // The format names "Shape", "Icon" and "UserShapeId" must match what the drop
                // target reads.
                data.SetData("Shape", userShape.ShapeType);
                data.SetData("Icon", userShape.ImagePath);
                data.SetData("UserShapeId", userShape.SymbolId);
                try
                {
                    // Use Move for a ghost-drag style interaction instead of copy.
                    DragDrop.DoDragDrop(element, data, DragDropEffects.Move);
                }
                finally
                {
                    window.EndPalettePlacementPassThrough();
                }
            }
        }

        /// <summary>
        /// Catalog shapes start click placement with a null user-shape id, which distinguishes them
        /// from user shapes.
        /// </summary>
        private void Shape_MouseClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.Tag is not string shapeType ||
                Application.Current.MainWindow is not MainWindow window)
            {
                return;
            }

            ArmPaletteDrag(element, e);
            window.BeginShapeClickPlacement(shapeType, null);
        }

        private void Shape_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            // A key no longer in _shapeDict ends the move quietly, since its ImagePath is needed
            // for the drag data.
            if (sender is not FrameworkElement element ||
                element.Tag is not string shapeType ||
                !_shapeDict.TryGetValue(shapeType, out var shapeDef))
            {
                return;
            }

            if (Application.Current.MainWindow is not MainWindow window)
            {
                return;
            }

            if (!TryBeginPaletteDrag(element, e))
            {
                return;
            }

            MainWindow.isPaletteClickMode = false;
            MainWindow.clickedShapeType = null;
            MainWindow.clickedUserShapeId = null;
            Mouse.OverrideCursor = null;

            window.BeginPalettePlacementPassThrough();
            var data = new DataObject();
            data.SetData("Shape", shapeType);
            data.SetData("Icon", shapeDef.ImagePath);
            try
            {
                // Use Move for a ghost-drag style interaction instead of copy.
                DragDrop.DoDragDrop(element, data, DragDropEffects.Move);
            }
            finally
            {
                window.EndPalettePlacementPassThrough();
            }
        }

        /// <summary>
        /// Only a user toggle reaches here; SetConnectToggle detaches this handler while it syncs
        /// the state.
        /// </summary>
        private void StartConnect_Checked(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow window)
                window.EnterConnectMode(true);
        }

        private void StartConnect_Unchecked(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow window)
                window.ExitCtrlConnectMode();
        }

        /// <summary>
        /// Updates the toggle button state without firing the
        /// Checked/Unchecked handlers.
        /// </summary>
        public void SetConnectToggle(bool isOn)
        {
            // Both handlers are re-attached after the assignment; if either is skipped, the toggle
            // stops reacting to user clicks.
            StartConnectToggle.Checked -= StartConnect_Checked;
            StartConnectToggle.Unchecked -= StartConnect_Unchecked;
            StartConnectToggle.IsChecked = isOn;
            StartConnectToggle.Checked += StartConnect_Checked;
            StartConnectToggle.Unchecked += StartConnect_Unchecked;
        }

        /// <summary>
        /// Ignores all keys when the main window is not a MainWindow.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Application.Current.MainWindow is not MainWindow mainWindow) return;

            if (e.Key == Key.Escape)
            {
                // Escape = cancel ALL palette placement states immediately.
                ResetPaletteDragCandidate();

                // Exit ctrl-mode
                mainWindow.ExitCtrlConnectMode();

                // Called even when no drag is active, so Escape also ends any pass-through left
                // running.
                mainWindow.EndPalettePlacementPassThrough();
                // The preview is hidden and the click-mode fields are reset only when click
                // placement was actually active.
                if (MainWindow.isPaletteClickMode)
                {
                    mainWindow.PreviewBox.Visibility = Visibility.Hidden;
                    mainWindow.PreviewImage.Visibility = Visibility.Hidden;
                    MainWindow.isPaletteClickMode = false;
                    MainWindow.clickedShapeType = null;
                    MainWindow.clickedUserShapeId = null;
                    Mouse.OverrideCursor = null;
                }

                e.Handled = true;
            }
            else if (e.Key == Key.F4)
            {
                // F4 closes only the palette window and marks the key handled.
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The radio buttons share the static flag on MainWindow; checking this one sets the
        /// Newtonian model.
        /// </summary>
        private void Newtonian_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow.IsNonNewtonian = false;
        }

        private void Nonnewtonian_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow.IsNonNewtonian = true;
        }
    }
}
