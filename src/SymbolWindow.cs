/*
 * Builds the visuals for symbol elements on the SymbolWindow design canvas and keeps line
 * primitives and their end markers in step with per-host state. An element comes either from a
 * built-in primitive kind or from a loaded component. A drag onto SymbolCanvas carries a source
 * key, and the drop handler passes it to TryPlaceSymbolElement, which creates the visual and its
 * natural size, wraps it in a host Grid, then positions and selects it. Per-host settings live in
 * _componentTransformStates, keyed by host; the marker and stroke combo handlers write into that
 * state and then call UpdatePrimitiveVisual, which lays out the line, its padding canvas and its
 * markers again. While _isUpdatingStrokeSettingUi is set, those handlers return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// Returns a visual for a primitive kind: a TextBlock for Text, a padded Canvas holding a
        /// Line for Line, and for every other kind a Shape whose point coordinates are scaled by
        /// Stretch.Fill, so only their proportions matter. Only the Line branch reads the size
        /// argument; the other visuals take their size from whatever host lays them out.
        /// </summary>
        private static FrameworkElement CreatePrimitiveVisual(SymbolElementKind kind, Size size)
        {
            if (kind == SymbolElementKind.Text)
            {
                // The TextBlock uses the outline colour as its foreground and stretches across the
                // width with centred text, so the placeholder sits in the middle of the host;
                // there is no wrapping or trimming.
                return new TextBlock
                {
                    Text = "Text",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 14.0,
                    FontWeight = FontWeights.Normal,
                    FontStyle = FontStyles.Normal,
                    TextDecorations = null,
                    Foreground = new SolidColorBrush(OriginalOutlineColor),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.None,
                    IsHitTestVisible = true
                };
            }

            // Both endpoints are offset by this amount inside a canvas that is enlarged by twice
            // the amount; UpdatePrimitiveVisual later replaces it with padding derived from stroke
            // thickness and markers.
            const double rasterPadding = 1.5;
            Shape shape;

            if (kind == SymbolElementKind.Line)
            {
                shape = new System.Windows.Shapes.Line
                {
                    Stroke = new SolidColorBrush(OriginalOutlineColor),
                    StrokeThickness = 1.0,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    SnapsToDevicePixels = false,
                    IsHitTestVisible = true
                };

                // Unspecified edge mode keeps anti-aliasing on, and together with
                // SnapsToDevicePixels set to false the thin diagonal stroke is not snapped to
                // whole pixels.
                RenderOptions.SetEdgeMode(shape, EdgeMode.Unspecified);

                // The canvas is larger than the requested size by 2 × 1.5 on each axis; for the 40
                // × 40 natural size it is 43 × 43.
                var lineVisual = new Canvas
                {
                    Width = size.Width + rasterPadding * 2.0,
                    Height = size.Height + rasterPadding * 2.0,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    ClipToBounds = false,
                    IsHitTestVisible = true
                };

                // The line runs corner to corner inside the padding; for a 40 × 40 size it goes
                // from (1.5, 1.5) to (41.5, 41.5).
                var line = (System.Windows.Shapes.Line)shape;
                line.X1 = rasterPadding;
                line.Y1 = rasterPadding;
                line.X2 = rasterPadding + size.Width;
                line.Y2 = rasterPadding + size.Height;
                lineVisual.Children.Add(shape);
                return lineVisual;
            }

            // Kinds not named in the switch fall back to a Rectangle. The open paths, Arc and
            // Wave, get round caps; the closed polygons and paths only get round joins.
            shape = kind switch
            {
                SymbolElementKind.Ellipse => new Ellipse(),
                SymbolElementKind.Triangle => new Polygon
                {
                    Points = new PointCollection { new Point(50, 0), new Point(100, 100), new Point(0, 100) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Diamond => new Polygon
                {
                    Points = new PointCollection { new Point(50, 0), new Point(100, 50), new Point(50, 100), new Point(0, 50) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Pentagon => new Polygon
                {
                    Points = new PointCollection { new Point(50, 0), new Point(100, 38.2), new Point(80.9, 100), new Point(19.1, 100), new Point(0, 38.2) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.FanBlade => new Path
                {
                    Data = Geometry.Parse("M 70,5 L 400,50 L 70,95 C 45.15,95 25,74.85 25,50 C 25,25.15 45.15,5 70,5 Z"),
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Venturi => new Path
                {
                    Data = Geometry.Parse("M 0,0 L 100,0 L 76,85 L 66,150 L 66,250 L 76,315 L 100,400 L 0,400 L 24,315 L 34,250 L 34,150 L 24,85 Z"),
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Hexagon => new Polygon
                {
                    Points = new PointCollection { new Point(25, 0), new Point(75, 0), new Point(100, 50), new Point(75, 100), new Point(25, 100), new Point(0, 50) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Trapezoid => new Polygon
                {
                    Points = new PointCollection { new Point(25, 0), new Point(75, 0), new Point(100, 100), new Point(0, 100) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.EccentricTrapezoid => new Polygon
                {
                    Points = new PointCollection { new Point(0, 0), new Point(50, 0), new Point(100, 100), new Point(0, 100) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.CutCornerPentagon => new Polygon
                {
                    Points = new PointCollection { new Point(0, 0), new Point(50, 0), new Point(100, 50), new Point(100, 100), new Point(0, 100) },
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Semicircle => new Path
                {
                    Data = Geometry.Parse("M 0,100 A 50,50 0 0 1 100,100 L 0,100 Z"),
                    Stretch = Stretch.Fill,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Arc => new Path
                {
                    Data = Geometry.Parse("M 0,50 A 50,50 0 0 1 100,50"),
                    Stretch = Stretch.Fill,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                },
                SymbolElementKind.Wave => new Path
                {
                    Data = Geometry.Parse("M 0,50 C 12.5,10 37.5,10 50,50 C 62.5,90 87.5,90 100,50"),
                    Stretch = Stretch.Fill,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                },
                _ => new Rectangle()
            };

            // These settings follow the switch, so every kind other than Text and Line starts with
            // the same 1.0 outline in the outline colour, no fill, and stretches to fill its host.
            shape.Stroke = new SolidColorBrush(OriginalOutlineColor);
            shape.StrokeThickness = 1.0;
            shape.Fill = null;
            shape.HorizontalAlignment = HorizontalAlignment.Stretch;
            shape.VerticalAlignment = VerticalAlignment.Stretch;
            shape.IsHitTestVisible = true;

            // Only kinds accepted by IsFillablePrimitiveKind get the negative margin; the others
            // keep their layout bounds unchanged.
            if (IsFillablePrimitiveKind(kind))
            {
                AlignPrimitiveStrokeToLogicalBounds(shape);
            }

            return shape;
        }

        /// <summary>
        /// With Stretch.Fill the stroke is drawn inside the shape's layout bounds. A negative
        /// margin of half the stroke widens the shape by that amount on each side, so the centre
        /// line of the stroke falls on the original bounds. Example: thickness 4 gives a margin of
        /// -2 all round. A negative thickness counts as 0, which gives no margin.
        /// </summary>
        private static void AlignPrimitiveStrokeToLogicalBounds(Shape shape)
        {
            // Keep the stroke on the logical bounds by insetting half the stroke width.
            var inset = Math.Max(0.0, shape.StrokeThickness) / 2.0;
            // This runs again on every thickness change, through ApplyComponentStrokeSettings and
            // UpdatePrimitiveVisual, so the margin always matches the current stroke.
            shape.Margin = new Thickness(-inset);
        }

        /// <summary>
        /// Gives the default placement size for each kind. CreateSymbolElementVisual returns it to
        /// the caller, which uses it to build and position the host.
        /// </summary>
        private static Size GetPrimitiveNaturalSize(SymbolElementKind kind)
        {
            if (kind == SymbolElementKind.Text)
            {
                return new Size(80, 30);
            }

            if (kind == SymbolElementKind.FanBlade)
            {
                return new Size(80, 20);
            }

            if (kind == SymbolElementKind.Venturi)
            {
                return new Size(20, 80);
            }

            if (kind == SymbolElementKind.Hexagon)
            {
                // The width follows from a fixed height of 40: 40 × 2 / √3 ≈ 46.19, giving about
                // 46.19 × 40.
                var height = 40.0;
                return new Size(height * 2.0 / Math.Sqrt(3.0), height);
            }

            if (kind == SymbolElementKind.Pentagon)
            {
                // The width is 40 × 1.051462224 ≈ 42.06, so this shape is slightly wider than it
                // is tall.
                var height = 40.0;
                return new Size(height * 1.051462224, height);
            }

            // Kinds accepted by IsHalfFunctionPrimitiveKind are twice as wide as tall; any kind
            // not matched above falls through to 40 × 40.
            if (IsHalfFunctionPrimitiveKind(kind))
                return new Size(40, 20);

            return new Size(40, 40);
        }

        /// <summary>
        /// Resolves a source key to a visual. Primitive keys are built in memory and never set an
        /// error; any other key is loaded through LoadComponentXaml. When that returns null,
        /// naturalSize is default (0 × 0) and error holds whatever the loader reported, which may
        /// still be null.
        /// </summary>
        private static FrameworkElement? CreateSymbolElementVisual(string sourceKey, out Size naturalSize, out string? error)
        {
            error = null;

            if (TryGetPrimitiveKind(sourceKey, out var primitiveKind))
            {
                naturalSize = GetPrimitiveNaturalSize(primitiveKind);
                return CreatePrimitiveVisual(primitiveKind, naturalSize);
            }

            var component = LoadComponentXaml(sourceKey, out error);
            naturalSize = component == null ? default : GetComponentNaturalSize(component);
            return component;
        }

        /// <summary>
        /// Fits an existing primitive to the current host state. The method leaves three kinds of
        /// host alone: hosts whose Tag is not a primitive key, text hosts, and hosts with no Shape.
        /// Fillable kinds only get their stroke margin recomputed; a Line gets its canvas resized,
        /// its endpoints moved and its markers rebuilt.
        /// </summary>
        private void UpdatePrimitiveVisual(Grid host)
        {
            if (host.Tag is not string sourceKey || !TryGetPrimitiveKind(sourceKey, out var kind))
                return;

            var visualContainer = GetComponentVisualContainer(host);
            if (visualContainer == null || kind == SymbolElementKind.Text)
                return;

            var shape = GetVisualDescendants(visualContainer).OfType<Shape>().FirstOrDefault();
            if (shape == null) return;

            if (IsFillablePrimitiveKind(kind))
            {
                AlignPrimitiveStrokeToLogicalBounds(shape);
                return;
            }

            if (kind != SymbolElementKind.Line || shape is not System.Windows.Shapes.Line line)
                return;

            var width = visualContainer.Width;
            var height = visualContainer.Height;
            // The thickness is clamped to at least 0.1, so the padding and marker size stay
            // positive even for a zero stroke.
            var strokeThickness = Math.Max(0.1, line.StrokeThickness);
            // A host with no state entry leaves lineState null; it then gets the plain padding and
            // no marker update.
            _componentTransformStates.TryGetValue(host, out var lineState);
            var lineMarkerSize = strokeThickness * LineMarkerSizeFactor;
            // The padding grows to make room for markers only when either end has a code other
            // than 'N'. Example: at thickness 2, no markers gives 2 / 2 + 2 = 3; with markers the
            // padding is the larger of 3 and the marker size plus 2.
            var rasterPadding = lineState != null && (lineState.LineStartMarker != 'N' || lineState.LineEndMarker != 'N')
                ? Math.Max(strokeThickness / 2.0 + 2.0, lineMarkerSize + 2.0)
                : strokeThickness / 2.0 + 2.0;

            // A host held at the minimum line size on one axis is drawn as a straight stroke along
            // the other axis. The 0.0001 tolerance absorbs floating-point rounding. A host that
            // fits neither test gets a diagonal.
            var isHorizontalStroke = height <= MinimumLineComponentSize + 0.0001 && width > height;
            var isVerticalStroke = width <= MinimumLineComponentSize + 0.0001 && height > width;

            // If the line's parent is not a Canvas, the method stops before changing any layout.
            if (VisualTreeHelper.GetParent(line) is not Canvas surface)
                return;

            // The canvas grows by the padding on each side and stays centred in the host; with
            // ClipToBounds false, markers that reach past the canvas are still drawn.
            surface.Width = width + rasterPadding * 2.0;
            surface.Height = height + rasterPadding * 2.0;
            surface.HorizontalAlignment = HorizontalAlignment.Center;
            surface.VerticalAlignment = VerticalAlignment.Center;
            surface.ClipToBounds = false;

            if (isHorizontalStroke)
            {
                // The line runs through the vertical middle. Example: width 100, height 2 and
                // padding 3 give a line from (3, 4) to (103, 4).
                var y = rasterPadding + height / 2.0;
                line.X1 = rasterPadding;
                line.Y1 = y;
                line.X2 = rasterPadding + width;
                line.Y2 = y;
            }
            else if (isVerticalStroke)
            {
                // A vertical stroke mirrors the horizontal case, running through the horizontal
                // middle.
                var x = rasterPadding + width / 2.0;
                line.X1 = x;
                line.Y1 = rasterPadding;
                line.X2 = x;
                line.Y2 = rasterPadding + height;
            }
            else
            {
                // The diagonal runs corner to corner, as in the first layout, but with the
                // recomputed padding.
                line.X1 = rasterPadding;
                line.Y1 = rasterPadding;
                line.X2 = rasterPadding + width;
                line.Y2 = rasterPadding + height;
            }

            // Markers are rebuilt after the endpoints move because their positions come from the
            // line's current coordinates.
            if (lineState != null)
                UpdateLineMarkers(surface, line, lineState.LineStartMarker, lineState.LineEndMarker);
        }

        /// <summary>
        /// Builds one marker Path at a line endpoint. It returns null for 'N', for an unrecognised
        /// code, or for a line shorter than 0.0001, whose direction can't be computed. Markers are
        /// filled with the line's stroke brush, or black when there is none, and have no stroke of
        /// their own. The Tag records the end and the code, e.g. "LineMarkerEnd:A", and
        /// GetSavedLineMarkerCode later parses it.
        /// </summary>
        private static Shape? CreateLineMarkerShape(System.Windows.Shapes.Line line, double size, char code, bool isStart)
        {
            if (code == 'N') return null;

            var dx = line.X2 - line.X1;
            var dy = line.Y2 - line.Y1;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.0001) return null;

            // This is the unit direction of the line. outwardX and outwardY point from the chosen
            // endpoint toward the other end: the line direction at the start and its reverse at
            // the end.
            var ux = dx / length;
            var uy = dy / length;
            var center = new Point(isStart ? line.X1 : line.X2, isStart ? line.Y1 : line.Y2);
            var outwardX = isStart ? ux : -ux;
            var outwardY = isStart ? uy : -uy;
            var brush = line.Stroke ?? Brushes.Black;
            var markerTag = isStart ? "LineMarkerStart" : "LineMarkerEnd";

            // 'C' is a filled circle of radius size centred on the endpoint.
            if (code == 'C')
            {
                return new Path
                {
                    Data = new EllipseGeometry(center, size, size),
                    Fill = brush,
                    StrokeThickness = 0.0,
                    Tag = markerTag + ":C",
                    IsHitTestVisible = true
                };
            }

            // 'R' is a filled square of side 2 × size centred on the endpoint, so it is as wide as
            // the circle.
            if (code == 'R')
            {
                var square = size * 2.0;
                return new Path
                {
                    Data = new RectangleGeometry(new Rect(center.X - square / 2.0, center.Y - square / 2.0, square, square)),
                    Fill = brush,
                    StrokeThickness = 0.0,
                    Tag = markerTag + ":R",
                    IsHitTestVisible = true
                };
            }

            // 'A' is a triangle with its apex on the endpoint and its base arrowLength back along
            // the line, halfWidth to each side, so the head points away from the line. Example:
            // size 3 gives arrowLength max(12, 8) = 12 and a base 6 wide. A tiny size still gets
            // length 8 and a base 4 wide.
            if (code == 'A')
            {
                var arrowLength = Math.Max(size * 4.0, 8.0);
                var halfWidth = Math.Max(size, 2.0);
                var tip = new Point(center.X + outwardX * arrowLength, center.Y + outwardY * arrowLength);
                // Rotating the direction by 90° gives the normal that spreads the two base corners
                // apart.
                var normalX = -outwardY;
                var normalY = outwardX;
                var figure = new PathFigure
                {
                    StartPoint = center,
                    IsClosed = true,
                    IsFilled = true
                };
                figure.Segments.Add(new LineSegment(new Point(tip.X + normalX * halfWidth, tip.Y + normalY * halfWidth), true));
                figure.Segments.Add(new LineSegment(new Point(tip.X - normalX * halfWidth, tip.Y - normalY * halfWidth), true));
                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                return new Path
                {
                    Data = geometry,
                    Fill = brush,
                    StrokeThickness = 0.0,
                    Tag = markerTag + ":A",
                    IsHitTestVisible = true
                };
            }

            return null;
        }

        /// <summary>
        /// Replaces the markers on the surface. Every Shape whose string Tag starts with
        /// "LineMarker" is removed first, so repeated calls never stack markers. ToList copies the
        /// matches before removal because the children collection can't change while it is being
        /// enumerated. The marker size is thickness × LineMarkerSizeFactor, clamped to at least 1.
        /// </summary>
        internal static void UpdateLineMarkers(Panel surface, System.Windows.Shapes.Line line, char startCode, char endCode)
        {
            foreach (var existingMarker in surface.Children.OfType<Shape>().Where(shape =>
                shape.Tag is string tag && tag.StartsWith("LineMarker", StringComparison.Ordinal)).ToList())
            {
                surface.Children.Remove(existingMarker);
            }

            var markerSize = Math.Max(1.0, line.StrokeThickness * LineMarkerSizeFactor);
            var startMarker = CreateLineMarkerShape(line, markerSize, startCode, isStart: true);
            var endMarker = CreateLineMarkerShape(line, markerSize, endCode, isStart: false);

            if (startMarker != null) surface.Children.Add(startMarker);
            if (endMarker != null) surface.Children.Add(endMarker);
        }

        /// <summary>
        /// Reads a marker code back from the visuals under a host. It finds the first Shape whose
        /// Tag starts with the prefix plus ':' and returns the upper-cased character after the last
        /// ':'. It returns 'N' when there is no such shape or the tag ends in ':'. Example:
        /// "LineMarkerStart:a" gives 'A'.
        /// </summary>
        private static char GetSavedLineMarkerCode(Grid host, string prefix)
        {
            var marker = GetVisualDescendants(host).OfType<Shape>().FirstOrDefault(shape =>
                shape.Tag is string tag && tag.StartsWith(prefix + ":", StringComparison.Ordinal));
            if (marker?.Tag is not string tagValue) return 'N';

            var separatorIndex = tagValue.LastIndexOf(':');
            if (separatorIndex < 0 || separatorIndex >= tagValue.Length - 1) return 'N';
            return char.ToUpperInvariant(tagValue[separatorIndex + 1]);
        }

        /// <summary>
        /// Writes the chosen marker into the selected line host's state and redraws the line. Only
        /// the first character of the item's Tag is used, upper-cased. Events from any combo other
        /// than the two marker boxes are ignored, and selections made while the update flag is set
        /// don't mark the symbol dirty.
        /// </summary>
        private void LineMarkerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingStrokeSettingUi || _selectedComponentHost == null || !IsLineHost(_selectedComponentHost)) return;
            if (!_componentTransformStates.TryGetValue(_selectedComponentHost, out var state)) return;
            if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem selectedItem || selectedItem.Tag is not string tag || string.IsNullOrWhiteSpace(tag)) return;

            var code = char.ToUpperInvariant(tag[0]);
            if (ReferenceEquals(combo, LineStartMarkerComboBox)) state.LineStartMarker = code;
            else if (ReferenceEquals(combo, LineEndMarkerComboBox)) state.LineEndMarker = code;
            else return;

            UpdatePrimitiveVisual(_selectedComponentHost);
            MarkSymbolDirty();
        }

        /// <summary>
        /// Selects the first item whose Tag's first character, upper-cased, equals code; items
        /// without a string Tag are skipped. If nothing matches, the first item is selected. Only
        /// the item side is upper-cased, so code must already be upper-case to match.
        /// </summary>
        internal static void SelectLineMarkerComboItem(ComboBox combo, char code)
        {
            foreach (var item in combo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is not string tag || tag.Length == 0) continue;
                if (char.ToUpperInvariant(tag[0]) != code) continue;
                combo.SelectedItem = item;
                return;
            }

            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Accepts only ComponentDragFormat data while DesignSurfaceBorder is visible, and keeps
        /// the drop preview following the pointer in SymbolCanvas coordinates. Any other drag
        /// clears the preview and shows no drop effect.
        /// </summary>
        private void SymbolCanvas_DragOver(object sender, DragEventArgs e)
        {
            var canDrop = DesignSurfaceBorder.Visibility == Visibility.Visible && e.Data.GetDataPresent(ComponentDragFormat);
            e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;

            if (canDrop && e.Data.GetData(ComponentDragFormat) is string sourceKey && !string.IsNullOrWhiteSpace(sourceKey))
                UpdateComponentDropPreview(sourceKey, e.GetPosition(SymbolCanvas));
            else
                RemoveComponentDropPreview();

            e.Handled = true;
        }

        /// <summary>
        /// Removes the preview when the pointer leaves the canvas, so it doesn't stay where the
        /// pointer exited.
        /// </summary>
        private void SymbolCanvas_DragLeave(object sender, DragEventArgs e)
        {
            RemoveComponentDropPreview();
            e.Handled = true;
        }

        /// <summary>
        /// Repeats the DragOver checks and clears the preview when they fail, then hands off
        /// placement. The effect reported back is Copy only when an element was actually placed.
        /// </summary>
        private void SymbolCanvas_Drop(object sender, DragEventArgs e)
        {
            if (DesignSurfaceBorder.Visibility != Visibility.Visible ||
                !e.Data.GetDataPresent(ComponentDragFormat) ||
                e.Data.GetData(ComponentDragFormat) is not string sourceKey ||
                string.IsNullOrWhiteSpace(sourceKey))
            {
                RemoveComponentDropPreview();
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var placed = TryPlaceSymbolElement(sourceKey, e.GetPosition(SymbolCanvas));
            e.Effects = placed ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Creates the visual and wraps it in a host through CreateComponentHost. It positions the
        /// host from the mouse point and natural size, adds it to SymbolCanvas, and applies the
        /// colour mapping and the primitive fit. Finally it selects the host and marks the symbol
        /// dirty. If loading fails, the preview is removed before the error box opens and nothing
        /// is added.
        /// </summary>
        private bool TryPlaceSymbolElement(string componentPath, Point mousePoint)
        {
            var component = CreateSymbolElementVisual(componentPath, out var naturalSize, out var error);
            if (component == null)
            {
                RemoveComponentDropPreview();
                MessageBox.Show(this, error ?? "The symbol element could not be loaded.", "Element Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var host = CreateComponentHost(componentPath, component, naturalSize, false);
            var placementPoint = GetComponentPlacementPosition(mousePoint, naturalSize);
            Canvas.SetLeft(host, placementPoint.X);
            Canvas.SetTop(host, placementPoint.Y);
            SymbolCanvas.Children.Add(host);
            ApplyComponentColorMapping(host);
            UpdatePrimitiveVisual(host);
            RemoveComponentDropPreview();
            SelectComponent(host);
            MarkSymbolDirty();
            return true;
        }

        /// <summary>
        /// Applies the stored thickness and dash style to a primitive host's outline shapes;
        /// component hosts and hosts without state are skipped. UpdatePrimitiveVisual runs
        /// afterwards because both the margin for fillable kinds and the line padding are computed
        /// from the thickness just set.
        /// </summary>
        private void ApplyComponentStrokeSettings(Grid host)
        {
            if (!_componentTransformStates.TryGetValue(host, out var state))
                return;

            if (host.Tag is not string sourceKey || !IsPrimitiveSource(sourceKey))
                return;

            foreach (var shape in GetOutlineShapes(host))
            {
                shape.StrokeThickness = state.StrokeThickness;
                StrokeStyleHelper.ApplyDashStyle(shape, state.StrokeStyle);
            }

            UpdatePrimitiveVisual(host);
        }

        /// <summary>
        /// Copies the thickness and style combo selections into the selected primitive host's state
        /// and applies them again. If a box has no selection, or one of the wrong type, that field
        /// keeps its value, so changing one box leaves the other setting alone.
        /// </summary>
        private void StrokeSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingStrokeSettingUi || _selectedComponentHost == null)
                return;

            if (_selectedComponentHost.Tag is not string sourceKey || !IsPrimitiveSource(sourceKey))
                return;

            if (!_componentTransformStates.TryGetValue(_selectedComponentHost, out var state))
                return;

            if (StrokeThicknessComboBox.SelectedItem is double thickness)
                state.StrokeThickness = thickness;

            if (StrokeStyleComboBox.SelectedItem is string strokeStyle)
                state.StrokeStyle = strokeStyle;

            ApplyComponentStrokeSettings(_selectedComponentHost);
            MarkSymbolDirty();
        }
    }
}
