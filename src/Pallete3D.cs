/*
 * Builds a palette window of 3D shape entries loaded from XAML resources, and turns mouse gestures
 * on those entries into either a drag-and-drop that carries the shape type or a click that starts
 * placement in the active 3D scene. The constructor fills two panels through BuildPalette,
 * CreatePaletteItem and LoadXamlViewbox, and each entry keeps its shape type in Tag and gets three
 * preview mouse handlers. The down, move and up handlers share the pressed item, the press point
 * and the drag flag, and ResetPaletteMouseState clears them when a gesture ends or Escape is
 * pressed. An icon that fails to load shows a "!" marker with the error in its tooltip, and the
 * window still opens.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Xml;
using OBLELIX.Helpers;

namespace OBLELIX
{
    /// <summary>
    /// 3D model palette window.
    /// This window only provides draggable shape-source entries.
    /// The actual 3D objects are still managed by Win3DRender.
    /// </summary>
    public partial class Pallete3D : Window
    {
        /// <summary>
        /// ShapeType is the key handed to the scene or drop target, and XamlPath is a path inside
        /// the application's pack resources.
        /// </summary>
        private static readonly (string ShapeType, string XamlPath)[] StructureShapes =
        {
            ("pits01", "Image/pits01.xaml"),
            ("floo01", "Image/floo01.xaml"),
            ("rack01", "Image/rack01.xaml")
        };

        private static readonly (string ShapeType, string XamlPath)[] VehicleShapes =
        {
            ("tlor01", "Image/tlor01.xaml")
        };

        private const double PaletteItemSize = 80;
        private const double PaletteIconSize = 60;

        /// <summary>
        /// Set on press and null when no gesture is in progress; the move handler ignores events
        /// while it is null, and the up handler acts only when it equals the sender.
        /// </summary>
        private FrameworkElement _pressedPaletteItem;
        private Point _paletteMouseDownPoint;
        /// <summary>
        /// Becomes true once DoDragDrop starts, so later moves are ignored and a release is not
        /// treated as a click.
        /// </summary>
        private bool _paletteDragStarted;

        public Pallete3D()
        {
            InitializeComponent();

            BuildPalette(StructurePanel, StructureShapes);
            BuildPalette(VehiclePanel, VehicleShapes);
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, WinHelper.SaveKey.WinPos3DPalette);
            WinHelper.HookSaveForGlobalWindow(this, WinHelper.SaveKey.WinPos3DPalette);
        }

        private void BuildPalette(Panel panel, (string ShapeType, string XamlPath)[] shapes)
        {
            // Clearing first makes a repeated call replace the entries instead of appending to
            // them.
            panel.Children.Clear();

            foreach (var shape in shapes)
            {
                Border item = CreatePaletteItem(shape.ShapeType, shape.XamlPath);
                panel.Children.Add(item);
            }
        }

        private Border CreatePaletteItem(string shapeType, string xamlPath)
        {
           var  border= new Border
            {
                Width = PaletteItemSize,
                Height = PaletteItemSize,
                Margin = new Thickness(3, 3, 0, 0),
                Padding = new Thickness(4),
                Style = FindResource("PaletteShapeBoxHoverStyle") as Style,
                Tag = shapeType,
                ToolTip = shapeType
            };

            var viewbox = LoadXamlViewbox(xamlPath, out string error);

            if (viewbox != null)
            {
                viewbox.Width = PaletteIconSize;
                viewbox.Height = PaletteIconSize;
                viewbox.HorizontalAlignment = HorizontalAlignment.Center;
                viewbox.VerticalAlignment = VerticalAlignment.Center;
                viewbox.Stretch = Stretch.Uniform;
                viewbox.StretchDirection = StretchDirection.Both;

                /*
                 * Palette display only.
                 */
                viewbox.IsHitTestVisible = false;

                border.Child = viewbox;
            }
            else
            {
                border.Child = new TextBlock
                {
                    Text = "!",
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.IndianRed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // On failure the tooltip shows the shape type and the load error on two lines.
                border.ToolTip = shapeType + Environment.NewLine + error;
            }

            border.PreviewMouseLeftButtonDown += Shape_MouseLeftButtonDown;
            border.PreviewMouseMove += Shape_MouseMove;
            border.PreviewMouseLeftButtonUp += Shape_MouseLeftButtonUp;

            return border;
        }

        private static Viewbox? LoadXamlViewbox(string xamlPath, out string? error)
        {
            error = null;

            try
            {
                string cleanPath = xamlPath.TrimStart('/');
                Uri resourceUri = new("pack://application:,,,/" + cleanPath, UriKind.Absolute);

                // A null result and any exception thrown below both end as an error message with a
                // null return.
                StreamResourceInfo resource = Application.GetResourceStream(resourceUri);

                if (resource == null)
                {
                    error = "Resource not found: " + xamlPath;
                    return null;
                }

                using Stream stream = resource.Stream;
                using StreamReader reader = new(stream);

                string xaml = reader.ReadToEnd();

                using StringReader stringReader = new(xaml);
                using XmlReader xmlReader = XmlReader.Create(stringReader);

                object loaded = XamlReader.Load(xmlReader);

                // Only a Viewbox root is accepted; any other root element is reported as an error.
                if (loaded is Viewbox viewbox)
                {
                    return viewbox;
                }

                error = "The root element is not a Viewbox: " + xamlPath;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        private void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            if (element.Tag is not string shapeType || string.IsNullOrWhiteSpace(shapeType))
                return;

            // The press point is stored in window coordinates, and capturing the mouse keeps move
            // and up events coming to this border even after the pointer leaves it.
            _pressedPaletteItem = element;
            _paletteMouseDownPoint = e.GetPosition(this);
            _paletteDragStarted = false;

            element.CaptureMouse();
            e.Handled = true;
        }

        private void Shape_MouseMove(object sender, MouseEventArgs e)
        {
            if (_pressedPaletteItem == null)
            {
                return;
            }

            // If the button has already been released, no drag can begin.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (_paletteDragStarted)
                return;

            Point currentPoint = e.GetPosition(this);

            double dx = Math.Abs(currentPoint.X - _paletteMouseDownPoint.X);
            double dy = Math.Abs(currentPoint.Y - _paletteMouseDownPoint.Y);

            // A drag begins only when either axis reaches its system threshold; with both
            // thresholds at 4, a move of 3 right and 2 down stays a press, while a move of 5 in
            // either direction starts the drag.
            if (dx < SystemParameters.MinimumHorizontalDragDistance &&
                dy < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            FrameworkElement element = _pressedPaletteItem;

            if (element.Tag is not string shapeType || string.IsNullOrWhiteSpace(shapeType))
            {
                ResetPaletteMouseState();
                return;
            }

            _paletteDragStarted = true;
            // Capture is released before DoDragDrop, which handles the mouse itself until the drop
            // ends.
            element.ReleaseMouseCapture();

            try
            {
                DataObject data = new DataObject();
                // Drop targets must ask for the "Shape3D" format to get the shape type string.
                data.SetData("Shape3D", shapeType);

                DragDrop.DoDragDrop(
                    element,
                    data,
                    DragDropEffects.Copy
                );
            }
            finally
            {
                // DoDragDrop returns only when the drop finishes or is cancelled, so the state is
                // cleared whether it succeeded or threw.
                ResetPaletteMouseState();
            }
        }

        private void Shape_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            // Releases without a matching press are ignored, including after a finished drag has
            // already cleared the state.
            if (_pressedPaletteItem != element)
                return;

            element.ReleaseMouseCapture();

            // The flag is read before the reset, which sets it back to false.
            bool wasDrag = _paletteDragStarted;
            ResetPaletteMouseState();

            /*
             * Drag and drop.
             * Since WPF already handled the drop, do not process this as a click.
             */
            if (wasDrag)
            {
                e.Handled = true;
                return;
            }

            /*
             * Click mode.
             * Enter 3D placement mode.
             * Do NOT close this palette window.
             */
            if (element.Tag is not string shapeType || string.IsNullOrWhiteSpace(shapeType))
                return;

            // With no active 3D view, the user gets a message and nothing is placed.
            Win3DRender? scene = Win3DRender.Active;

            if (scene == null)
            {
                MessageBox.Show(
                    "Please open the 3D View first.",
                    "3D Model Palette",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                e.Handled = true;
                return;
            }

            // Placement continues in the scene while this palette stays open.
            scene.Begin3DPalettePlacement(shapeType);
            e.Handled = true;
        }

        private void ResetPaletteMouseState()
        {
            // Capture is released only if the item still holds it, as after a press that never
            // became a drag.
            if (_pressedPaletteItem?.IsMouseCaptured == true)
            {
                _pressedPaletteItem.ReleaseMouseCapture();
            }

            _pressedPaletteItem = null;
            _paletteDragStarted = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Escape cancels placement in the active scene, if there is one, and drops any pending
            // press on a palette item.
            Win3DRender.Active?.Cancel3DPalettePlacement();
            ResetPaletteMouseState();

            e.Handled = true;
        }
    }
}
