/*
 * Builds the editor's two palettes, basic shapes and XAML components found in the assembly's
 * resources, and wires each button for click-to-arm placement or drag-and-drop. Every palette
 * button carries a source key in its Tag: a primitive key made of PrimitiveSourcePrefix plus a
 * kind name, or a resource path under components/. The click and drag handlers read that key back.
 * The line helpers derive a line's two visible endpoints from its host bounds and its rotation and
 * flip state in _componentTransformStates. A move must call CaptureComponentMoveGeometry first, so
 * that GetLineHostMovePosition can snap and clamp relative to the captured originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class SymbolWindow
    {
        /// <summary>
        /// Returns a new list of every shape under the host whose stroke is a solid brush in either
        /// the original outline colour or the preview main colour. Shapes with no stroke are
        /// skipped.
        /// </summary>
        private static List<Shape> GetOutlineShapes(Grid host)
        {
            return GetVisualDescendants(host)
                .OfType<Shape>()
                .Where(shape => shape.Stroke is not null && IsOutlineTargetBrush(shape.Stroke))
                .ToList();
        }

        private static bool IsOutlineTargetBrush(Brush brush)
        {
            return IsSolidBrushColor(brush, OriginalOutlineColor) ||
                   IsSolidBrushColor(brush, PreviewMainColor);
        }

        /// <summary>
        /// Binds the stroke thickness and style combo boxes to the option lists in
        /// StrokeStyleHelper.
        /// </summary>
        private void InitializeStrokeSettingControls()
        {
            StrokeThicknessComboBox.ItemsSource = StrokeStyleHelper.ThicknessOptions;
            StrokeStyleComboBox.ItemsSource = StrokeStyleHelper.StyleOptions;
        }

        /// <summary>
        /// Clears both panels before adding items, so calling this again rebuilds the palettes
        /// instead of appending duplicates.
        /// </summary>
        private void LoadComponentPalette()
        {
            BasicShapePalettePanel.Children.Clear();
            ComponentPalettePanel.Children.Clear();

            // This array sets the order of the basic-shape buttons. XamlComponent is absent, so it
            // never appears as a primitive button.
            SymbolElementKind[] primitiveOrder =
            {
                SymbolElementKind.Line,
                SymbolElementKind.Rectangle,
                SymbolElementKind.Ellipse,
                SymbolElementKind.Triangle,
                SymbolElementKind.Diamond,
                SymbolElementKind.Pentagon,
                SymbolElementKind.Hexagon,
                SymbolElementKind.Trapezoid,
                SymbolElementKind.EccentricTrapezoid,
                SymbolElementKind.CutCornerPentagon,
                SymbolElementKind.FanBlade,
                SymbolElementKind.Venturi,
                SymbolElementKind.Semicircle,
                SymbolElementKind.Arc,
                SymbolElementKind.Wave,
                SymbolElementKind.Text
            };

            foreach (SymbolElementKind kind in primitiveOrder)
                BasicShapePalettePanel.Children.Add(CreatePrimitivePaletteItem(kind));

            List<string> components = FindComponentXamlResources();
            foreach (string componentPath in components)
                ComponentPalettePanel.Children.Add(CreateComponentPaletteItem(componentPath));

            // When no component resources are found, the panel shows a hint instead of staying
            // empty.
            if (components.Count == 0)
            {
                ComponentPalettePanel.Children.Add(new TextBlock
                {
                    Text = "No XAML components were found.\n\nAdd files to the Components folder and set:\nBuild Action = Resource",
                    Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.DimGray
                });
            }
        }

        /// <summary>
        /// Builds a 52 by 52 button whose preview fits a 44-wide box. Hexagon height is 44·√3/2 ≈
        /// 38.1, and Semicircle, Arc, Wave and Text use 44 by 22. The Tag holds the primitive
        /// source key that the click and drag handlers read.
        /// </summary>
        private Button CreatePrimitivePaletteItem(SymbolElementKind kind)
        {
            string sourceKey = GetPrimitiveSourceKey(kind);
            Size previewSize = kind switch
            {
                SymbolElementKind.FanBlade => new Size(44, 18),
                SymbolElementKind.Venturi => new Size(18, 44),
                SymbolElementKind.Hexagon => new Size(44, 44 * Math.Sqrt(3) / 2),
                SymbolElementKind.Pentagon => new Size(44, 41.84648672646941),
                SymbolElementKind.Semicircle or SymbolElementKind.Arc or SymbolElementKind.Wave or SymbolElementKind.Text => new Size(44, 44 * 0.5),
                _ => new Size(44, 44)
            };

            FrameworkElement visual = CreatePrimitiveVisual(kind, previewSize);
            // Focusable is false, so pressing a palette button leaves keyboard focus where it was.
            Button button = new()
            {
                Width = 52,
                Height = 52,
                Margin = new Thickness(2),
                Padding = new Thickness(4),
                Style = TryFindResource("BasicButtonStyle") as Style,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = false,
                ToolTip = kind.ToString(),
                Tag = sourceKey
            };

            // Hit testing is off on the preview grid, so pointer hits land on the button itself
            // and not on shapes inside it.
            Grid content = new()
            {
                Width = previewSize.Width,
                Height = previewSize.Height,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            content.Children.Add(visual);
            button.Content = content;

            AttachPaletteItemEvents(button);
            return button;
        }

        /// <summary>
        /// Lists embedded resources from the assembly's "&lt;name&gt;.g.resources" table whose key
        /// starts with components/ and ends with .xaml. Both tests ignore case. An empty list comes
        /// back when that table is absent.
        /// </summary>
        private static List<string> FindComponentXamlResources()
        {
            List<string> paths = new();

            Assembly assembly = Assembly.GetExecutingAssembly();
            string generatedResourceName = assembly.GetName().Name + ".g.resources";

            using Stream? stream = assembly.GetManifestResourceStream(generatedResourceName);
            if (stream is null)
                return paths;

            using ResourceReader reader = new(stream);

            foreach (System.Collections.DictionaryEntry entry in reader)
            {
                if (entry.Key is not string key)
                    continue;

                // Backslashes become forward slashes, so "components\pump.xaml" passes the same
                // prefix test as "components/pump.xaml".
                string normalized = key.Replace('\\', '/');

                if (normalized.StartsWith("components/", StringComparison.OrdinalIgnoreCase) &&
                    normalized.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(normalized);
                }
            }
            // Duplicates collapse case-insensitively before sorting. For example,
            // "components/Valve.xaml" and "components/valve.xaml" yield a single button.
            return paths.Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
        }

        /// <summary>
        /// The tooltip is the bare file name, so "components/pump.xaml" shows "pump". The full path
        /// goes into Tag for placement and dragging.
        /// </summary>
        private Button CreateComponentPaletteItem(string componentPath)
        {
            string displayName = System.IO.Path.GetFileNameWithoutExtension(componentPath);

            Button button = new()
            {
                Width = 80,
                Height = 70,
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                Style = TryFindResource("BasicButtonStyle") as Style,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = false,
                ToolTip = displayName,
                Tag = componentPath
            };

            // A null result means loading failed. failureMessage then becomes the tooltip of the
            // "!" placeholder below.
            FrameworkElement? component = LoadComponentXaml(componentPath, out string? failureMessage);

            FrameworkElement content;

            if (component is not null)
            {
                // A Viewbox root is resized and reused, not wrapped in a second Viewbox. Either
                // way the preview is scaled uniformly into a ComponentPreviewSize square and
                // ignores hit testing.
                if (component is Viewbox viewbox)
                {
                    viewbox.Width = ComponentPreviewSize;
                    viewbox.Height = ComponentPreviewSize;
                    viewbox.Stretch = Stretch.Uniform;
                    viewbox.StretchDirection = StretchDirection.Both;
                    viewbox.HorizontalAlignment = HorizontalAlignment.Center;
                    viewbox.VerticalAlignment = VerticalAlignment.Center;
                    viewbox.IsHitTestVisible = false;
                    content = viewbox;
                }
                else
                {
                    Viewbox wrapped = new()
                    {
                        Width = ComponentPreviewSize,
                        Height = ComponentPreviewSize,
                        Stretch = Stretch.Uniform,
                        StretchDirection = StretchDirection.Both,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                        Child = component
                    };

                    content = wrapped;
                }
            }
            else
            {
                content = new TextBlock
                {
                    Text = "!",
                    Width = ComponentPreviewSize,
                    Height = ComponentPreviewSize,
                    FontSize = 28,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.IndianRed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    ToolTip = failureMessage
                };
            }

            button.Content = content;

            AttachPaletteItemEvents(button);
            return button;
        }

        /// <summary>
        /// Primitive and component buttons share these four handlers, so both kinds can be armed by
        /// a click or dragged.
        /// </summary>
        private void AttachPaletteItemEvents(Button button)
        {
            button.PreviewMouseLeftButtonDown += ComponentPaletteItem_PreviewMouseLeftButtonDown;
            button.PreviewMouseMove += ComponentPaletteItem_PreviewMouseMove;
            button.PreviewMouseLeftButtonUp += ComponentPaletteItem_PreviewMouseLeftButtonUp;
            button.Click += ComponentPaletteItem_Click;
        }

        /// <summary>
        /// Arms placement of the clicked item's source key. Items with an empty Tag are ignored,
        /// and so are clicks while the design surface is not visible.
        /// </summary>
        private void ComponentPaletteItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.Tag is not string componentPath ||
                string.IsNullOrWhiteSpace(componentPath))
            {
                return;
            }

            if (DesignSurfaceBorder.Visibility != Visibility.Visible)
                return;

            // Any pending ellipse placement, drop preview and selection are cleared before arming,
            // so only one placement is ever pending.
            CancelEllipPlacement();
            RemoveComponentDropPreview();
            ClearComponentSelection();

            // The key is stored in _armedComponentPath, and the cursor turns into a crosshair to
            // show that placement is armed.
            _armedComponentPath = componentPath;
            Mouse.OverrideCursor = Cursors.Cross;
        }

        /// <summary>
        /// Records the pressed button and the press point in window coordinates. The move handler
        /// compares later positions against this point to decide whether a drag has started.
        /// </summary>
        private void ComponentPaletteItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (sender is not FrameworkElement element)
                return;

            _componentDragSource = element;

            _componentDragStartPoint = e.GetPosition(this);     
        }

        /// <summary>
        /// Releasing the button drops the pending drag, so a later move without a press cannot
        /// start one.
        /// </summary>
        private void ComponentPaletteItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _componentDragSource = null;
            _componentDragStartPoint = null;
        }

        /// <summary>
        /// Starts a copy drag only once the pointer has moved past the system drag threshold on at
        /// least one axis. For example, with a 4-pixel threshold, a move of 3 across and 2 down
        /// returns early.
        /// </summary>
        private void ComponentPaletteItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed ||
                _componentDragSource is null ||
                _componentDragStartPoint is null)
            {
                return;
            }

            Vector delta = e.GetPosition(this) - _componentDragStartPoint.Value;

            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (_componentDragSource.Tag is not string componentPath ||
                string.IsNullOrWhiteSpace(componentPath))
            {
                return;
            }

            // The source is copied to a local and the fields are cleared before DoDragDrop. That
            // call blocks until the drop ends, and moves that arrive meanwhile find no drag state,
            // so no second drag can start.
            FrameworkElement dragSource = _componentDragSource;

            _componentDragSource = null;
            _componentDragStartPoint = null;

            DataObject data = new();
            // The drag payload is just the source key, stored under ComponentDragFormat.
            data.SetData(ComponentDragFormat, componentPath);

            DragDrop.DoDragDrop(dragSource, data, DragDropEffects.Copy);
        }

        /// <summary>
        /// Builds a primitive key from the enum name, for example PrimitiveSourcePrefix +
        /// "Rectangle". TryGetPrimitiveKind reverses this.
        /// </summary>
        private static string GetPrimitiveSourceKey(SymbolElementKind kind)
        {
            return PrimitiveSourcePrefix + kind;
        }

        /// <summary>
        /// Parses a primitive key. Both the prefix and the kind name are matched
        /// case-insensitively, and XamlComponent is rejected even when it appears after the prefix.
        /// On the early return, kind stays XamlComponent.
        /// </summary>
        private static bool TryGetPrimitiveKind(string sourceKey, out SymbolElementKind kind)
        {
            kind = SymbolElementKind.XamlComponent;

            if (string.IsNullOrWhiteSpace(sourceKey) ||
                !sourceKey.StartsWith(PrimitiveSourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string kindName = sourceKey[PrimitiveSourcePrefix.Length..];

            return Enum.TryParse(kindName, ignoreCase: true, out kind) &&
                   kind != SymbolElementKind.XamlComponent;
        }

        /// <summary>
        /// A null host yields false because of the null-conditional Tag access.
        /// </summary>
        private static bool IsTextHost(Grid host)
        {
            return host?.Tag is string sourceKey &&
                   TryGetPrimitiveKind(sourceKey, out SymbolElementKind kind) &&
                   kind == SymbolElementKind.Text;
        }

        /// <summary>
        /// Returns the first TextBlock in visual-descendant order, and only for hosts whose key
        /// names the Text primitive. Any other host gets null.
        /// </summary>
        private static TextBlock? GetComponentTextBlock(Grid host)
        {
            if (host is null || !IsTextHost(host))
                return null;

            return GetVisualDescendants(host)
                .OfType<TextBlock>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Unlike IsTextHost, this reads host.Tag directly, so it requires a non-null host.
        /// </summary>
        private static bool IsLineHost(Grid host)
        {
            return host.Tag is string sourceKey &&
                   TryGetPrimitiveKind(sourceKey, out SymbolElementKind kind) &&
                   kind == SymbolElementKind.Line;
        }

        /// <summary>
        /// Computes the line's endpoints in canvas coordinates from the host's set Width and
        /// Height. It fails for non-line hosts, for hosts that are not direct children of
        /// SymbolCanvas, and for hosts without transform state. An unset Canvas.Left or Canvas.Top
        /// reads as NaN and is treated as 0.
        /// </summary>
        private bool TryGetLinePointsOnCanvas(Grid host, out Point start, out Point end)
        {
            start = default;
            end = default;

            if (!IsLineHost(host) ||
                !SymbolCanvas.Children.Contains(host) ||
                !TryGetLineHandleCorner(host, out bool endsTopRight, out bool endsBottomRight))
            {
                return false;
            }

            double left = Canvas.GetLeft(host);
            double top = Canvas.GetTop(host);

            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            double width = host.Width;
            double height = host.Height;
            double right = left + width;
            double bottom = top + height;
            double centerX = left + width / 2.0;
            double centerY = top + height / 2.0;
            // A host no taller than MinimumLineComponentSize (plus a small tolerance) and wider
            // than it is tall is a horizontal line through its vertical centre. For example, with
            // left 10, width 100 and the first corner flag true, end.X is 110 and start.X is 10.
            bool horizontalThinLine = height <= MinimumLineComponentSize + 0.0001 &&
                                      width > height;
            bool verticalThinLine = width <= MinimumLineComponentSize + 0.0001 &&
                                    height > width;
            if (horizontalThinLine)
            {
                end = new Point(endsTopRight ? right : left, centerY);
                start = new Point(endsTopRight ? left : right, centerY);
            }
            else if (verticalThinLine)
            {
                end = new Point(centerX, endsBottomRight ? bottom : top);
                start = new Point(centerX, endsBottomRight ? top : bottom);
            }
            else
            {
                // Otherwise the line is a diagonal. The end sits at the corner chosen by the two
                // flags and the start at the opposite corner.
                end = new Point(
                    endsTopRight ? right : left,
                    endsBottomRight ? bottom : top);
                start = new Point(
                    endsTopRight ? left : right,
                    endsBottomRight ? top : bottom);
            }

            return true;
        }

        /// <summary>
        /// Snapshots the host's top-left corner and, for lines, its endpoints. The endpoints are
        /// captured only when TryGetLinePointsOnCanvas succeeds. Otherwise
        /// _lineMoveGeometryCaptured is false and moves use a plain offset.
        /// </summary>
        private void CaptureComponentMoveGeometry(Grid host)
        {
            double left = Canvas.GetLeft(host);
            double top = Canvas.GetTop(host);

            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            _componentMoveOriginalPosition = new Point(left, top);

            _lineMoveGeometryCaptured =
                IsLineHost(host) &&
                TryGetLinePointsOnCanvas(
                    host,
                    out _lineMoveOriginalStart,
                    out _lineMoveOriginalEnd);
        }

        /// <summary>
        /// Returns the new top-left corner for a moved host. Every adjustment is applied to the
        /// movement vector, so both endpoints and the corner shift by the same amount.
        /// </summary>
        private Point GetLineHostMovePosition(Vector movement, bool snapEnabled)
        {
            if (!_lineMoveGeometryCaptured)
                return _componentMoveOriginalPosition + movement;

            Vector adjustedMovement = movement;

            // Snap the line's actual visual endpoints, not its upper corner.
            if (snapEnabled)
            {
                // Only the start point is snapped, and the correction is added to the whole
                // movement. For example, if the start moves to (17,12) and SnapToCell gives
                // (20,10), the movement grows by (3,-2).
                Point desiredStart = _lineMoveOriginalStart + adjustedMovement;

                Point snappedStart = new(
                    SnapToCell(desiredStart.X),
                    SnapToCell(desiredStart.Y));

                adjustedMovement += snappedStart - desiredStart;
            }

            Point actualStart = _lineMoveOriginalStart + adjustedMovement;
            Point actualEnd = _lineMoveOriginalEnd + adjustedMovement;

            double minX = Math.Min(actualStart.X, actualEnd.X);
            double maxX = Math.Max(actualStart.X, actualEnd.X);
            double minY = Math.Min(actualStart.Y, actualEnd.Y);
            double maxY = Math.Max(actualStart.Y, actualEnd.Y);

            // Keep the entire line visually on the surface.
            if (minX < 0)
                adjustedMovement.X -= minX;
            else if (maxX > SymbolCanvas.Width)
                adjustedMovement.X -= maxX - SymbolCanvas.Width;

            if (minY < 0)
                adjustedMovement.Y -= minY;
            else if (maxY > SymbolCanvas.Height)
                adjustedMovement.Y -= maxY - SymbolCanvas.Height;

            return _componentMoveOriginalPosition + adjustedMovement;
        }
        /// <summary>
        /// The start point is the fixed anchor and the end point is the handle being dragged. Both
        /// come from TryGetLinePointsOnCanvas.
        /// </summary>
        private bool TryGetLineResizePoints(
            Grid host,
            out Point handlePoint,
            out Point anchorPoint)
        {
            handlePoint = default;
            anchorPoint = default;

            if (!IsLineHost(host) ||
                !TryGetLinePointsOnCanvas(host, out Point start, out Point end))
            {
                return false;
            }

            anchorPoint = start;
            handlePoint = end;

            return true;
        }

        // 0 = default bottom-right, 90 = bottom-left,
        // 180 = top-left, 270 = top-right.
        private static (bool TopRight, bool BottomRight) GetRotatedLineEndCorner(int rotation)
        {
            // Folds any angle into 0–359, so -90 becomes ((-90 % 360) + 360) % 360 = 270. Angles
            // that are not exact multiples of 90 fall to the default case.
            rotation = ((rotation % 360) + 360) % 360;

            return rotation switch
            {
                90 => (TopRight: false, BottomRight: true),
                180 => (TopRight: false, BottomRight: false),
                270 => (TopRight: true, BottomRight: false),
                _ => (TopRight: true, BottomRight: true)
            };
        }

        /// <summary>
        /// Each flip inverts one axis of the rotated corner. For example, rotation 90 gives (false,
        /// true), and a horizontal flip turns that into (true, true). Both outputs stay true when
        /// the host is not a line or has no state.
        /// </summary>
        private bool TryGetLineHandleCorner(
            Grid host,
            out bool onRight,
            out bool onBottom)
        {
            onRight = true;
            onBottom = true;

            if (!IsLineHost(host) ||
                !_componentTransformStates.TryGetValue(
                    host,
                    out ComponentTransformState state))
            {
                return false;
            }

            (bool topRight, bool bottomRight) =
                GetRotatedLineEndCorner(state.Rotation);

            onRight = state.FlipHorizontal ? !topRight : topRight;
            onBottom = state.FlipVertical ? !bottomRight : bottomRight;

            return true;
        }

        /// <summary>
        /// Inverse of TryGetLineHandleCorner: keeps the rotation and sets each flip so that the
        /// resulting corner matches the request. For example, at rotation 180 (false, false),
        /// asking for right and bottom sets both flips to true. A host without state is left
        /// unchanged.
        /// </summary>
        private void SetLineHandleCorner(Grid host, bool onRight, bool onBottom)
        {
            if (!_componentTransformStates.TryGetValue(
                    host,
                    out ComponentTransformState state))
            {
                return;
            }

            (bool topRight, bool bottomRight) =
                GetRotatedLineEndCorner(state.Rotation);

            state.FlipHorizontal = onRight != topRight;
            state.FlipVertical = onBottom != bottomRight;

            ApplyComponentTransform(host);
        }

        /// <summary>
        /// True for any prefixed key that names a kind other than XamlComponent.
        /// </summary>
        private static bool IsPrimitiveSource(string sourceKey)
        {
            return TryGetPrimitiveKind(sourceKey, out _);
        }

        /// <summary>
        /// Line, Arc, Wave and Text are not in this list, so they return false.
        /// </summary>
        private static bool IsFillablePrimitiveKind(SymbolElementKind kind)
        {
            return kind is SymbolElementKind.Rectangle
                or SymbolElementKind.Ellipse
                or SymbolElementKind.Triangle
                or SymbolElementKind.Diamond
                or SymbolElementKind.Pentagon
                or SymbolElementKind.Hexagon
                or SymbolElementKind.Trapezoid
                or SymbolElementKind.EccentricTrapezoid
                or SymbolElementKind.CutCornerPentagon
                or SymbolElementKind.FanBlade
                or SymbolElementKind.Venturi
                or SymbolElementKind.Semicircle;
        }

        // Kinds drawn at half their width in height (2:1), as the palette previews them.
        private static bool IsHalfFunctionPrimitiveKind(SymbolElementKind kind)
        {
            // Text also previews at 44 by 22 in the palette but is not included here.
            return kind is SymbolElementKind.Semicircle
                or SymbolElementKind.Arc
                or SymbolElementKind.Wave;
        }
    }
}
