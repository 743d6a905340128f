/*
 * Shows the project's user symbols of one base type as preview tiles and loads a clicked symbol
 * into the design canvas. A click asks before discarding unsaved edits. Loading rebuilds each
 * saved component from its XAML and reads its rotation, flip, colour-following, fill, stroke and
 * line-marker settings back from the parsed visuals. It then places the connector markers.
 * Deleting is refused while the flowsheet still uses the symbol. The project's shapes come from
 * the application's MainWindow. The _isLoadingUserSymbol, _isSymbolDirty and _currentSymbolId
 * fields tie these steps together: while loading is in progress, edits are not marked as unsaved
 * changes.
 */
using Fluent;
using Microsoft.Win32;
using OBLELIX.Controls;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OBLELIX.Helpers;
using OBLELIX.Models;
using RibbonTabItem = Fluent.RibbonTabItem;

namespace OBLELIX;

public partial class SymbolWindow
{
    /// <summary>
    /// Handles edits to the name box: the text becomes the current display name, the canvas title
    /// is refreshed and the symbol is marked as having unsaved changes.
    /// </summary>
    private void CurrentSymbolNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes made while _isUpdatingSymbolNameUi is set, while a symbol is being loaded,
        // or while no symbol is open are ignored, so only real edits to an open symbol rename it.
        if (_isUpdatingSymbolNameUi || _isLoadingUserSymbol || string.IsNullOrWhiteSpace(_currentSymbolId))
            return;

        _currentDisplayName = CurrentSymbolNameTextBox.Text;
        UpdateCanvasTitle();
        MarkSymbolDirty();
    }

    /// <summary>
    /// Flags unsaved changes and refreshes the command UI. It does nothing while
    /// LoadUserSymbolIntoEditor runs, because that method sets _isLoadingUserSymbol, so restoring
    /// controls during a load never counts as an edit.
    /// </summary>
    private void MarkSymbolDirty()
    {
        if (_isLoadingUserSymbol)
            return;

        _isSymbolDirty = true;
        UpdateSymbolCommandUi();
    }

    /// <summary>
    /// Returns true when nothing is unsaved or the user answers Yes, and false on any other answer.
    /// Callers stop their action on false, so the current edits stay in place.
    /// </summary>
    private bool ConfirmDiscardCurrentSymbolChanges()
    {
        if (!_isSymbolDirty)
            return true;

        var result = MessageBox.Show(
            this,
            "The current symbol has unsaved changes.\n\n" +
            "Do you want to discard the changes and continue?",
            "Unsaved Symbol Changes",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Binds the type list and preselects the first SymbolTypes entry whose Code matches, ignoring
    /// case, the BaseType of at least one project shape. For example, with options A and B and
    /// project shapes only of base type "b", B is chosen. It falls back to SymbolTypes[0], so
    /// SymbolTypes must not be empty.
    /// </summary>
    private void InitializeCurrentSymbolUi()
    {
        CurrentSymbolTypeComboBox.ItemsSource = SymbolTypes;

        var defaultOption = SymbolTypes[0];

        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            defaultOption =
                SymbolTypes.FirstOrDefault(option =>
                    mainWindow.ProjectUserShapes.Values.Any(shape =>
                        string.Equals(shape.BaseType, option.Code, StringComparison.OrdinalIgnoreCase))) ?? SymbolTypes[0];
        }

        CurrentSymbolTypeComboBox.SelectedItem = defaultOption;
    }

    /// <summary>
    /// Rebuilds the tiles for the newly chosen type and passes the open symbol's id, so its tile
    /// stays highlighted if it belongs to that type.
    /// </summary>
    private void CurrentSymbolTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshCurrentSymbols(_currentSymbolId);
    }

    /// <summary>
    /// Clears the tile panel first, so the panel is left empty when no type is selected or the main
    /// window is not a MainWindow. It then keeps only the shapes whose BaseType equals the selected
    /// Code, ignoring case, and orders them by display name, also ignoring case.
    /// </summary>
    private void RefreshCurrentSymbols(string? highlightedSymbolId = null)
    {
        CurrentSymbol.Children.Clear();

        if (CurrentSymbolTypeComboBox.SelectedItem is not SymbolTypeOption selectedType)
            return;

        if (Application.Current.MainWindow is not MainWindow mainWindow)
            return;

        var shapes =
            mainWindow.ProjectUserShapes.Values
                .Where(shape => string.Equals(
                    shape.BaseType,
                    selectedType.Code,
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(shape => shape.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

        // An empty filtered list shows a placeholder label in place of tiles.
        if (shapes.Count == 0)
        {
            var emptyLabel = new TextBlock
            {
                Text = "No user symbols.",
                Width = 160,
                Margin = new Thickness(5, 12, 5, 5),
                Foreground = Brushes.DimGray,
                TextAlignment = TextAlignment.Center
            };
            CurrentSymbol.Children.Add(emptyLabel);
            return;
        }

        foreach (var shape in shapes)
        {
            // A tile is highlighted when its SymbolId equals highlightedSymbolId ignoring case, so
            // calling with no argument normally highlights nothing.
            var highlighted = string.Equals(
                shape.SymbolId,
                highlightedSymbolId,
                StringComparison.OrdinalIgnoreCase);

            CurrentSymbol.Children.Add(CreateCurrentSymbolItem(shape, highlighted));
        }
    }

    /// <summary>
    /// Builds one clickable tile: a Border whose Tag holds the SymbolId, which the click handler
    /// reads back. Inside is a two-row grid: the preview fills the star-sized row and the name
    /// takes the auto-sized row. A highlighted tile gets a 2-pixel steel-blue border; every other
    /// tile gets a 1-pixel grey one.
    /// </summary>
    private Border CreateCurrentSymbolItem(ProjectUserShape userShape, bool highlighted)
    {
        var container = new Border
        {
            Width = CurrentSymbolItemWidth,
            Height = CurrentSymbolItemHeight,
            Margin = new Thickness(2),
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(3),
            BorderBrush = highlighted ? Brushes.SteelBlue : Brushes.LightGray,
            BorderThickness = new Thickness(highlighted ? 2 : 1),
            Background = Brushes.White,
            Tag = userShape.SymbolId,
            Cursor = Cursors.Hand,
            ToolTip = userShape.DisplayName + "\n" + userShape.SymbolId
        };

        var grid = new Grid();

        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star)
        });

        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        // The preview is parsed from the shape's cached XAML. On failure it returns null and the
        // reason arrives in previewError.
        var visualElement = LoadCurrentUserShapeViewbox(userShape, out var previewError);

        FrameworkElement previewElement;

        if (visualElement != null)
        {
            visualElement.Width = CurrentSymbolPreviewSize;
            visualElement.Height = CurrentSymbolPreviewSize;
            visualElement.Stretch = Stretch.Uniform;
            visualElement.StretchDirection = StretchDirection.Both;
            visualElement.HorizontalAlignment = HorizontalAlignment.Center;
            visualElement.VerticalAlignment = VerticalAlignment.Center;
            // The preview never becomes the hit-test target, so a click on it lands on the tile's
            // Border, whose white background makes the whole tile clickable.
            visualElement.IsHitTestVisible = false;
            previewElement = visualElement;
        }
        else
        {
            // When the preview cannot be built, a red "!" stands in, and hovering over it shows
            // the parse error.
            previewElement = new TextBlock
            {
                Text = "!",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.IndianRed,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = previewError
            };
        }

        Grid.SetRow(previewElement, 0);
        grid.Children.Add(previewElement);

        // The name wraps and is cut with an ellipsis once it outgrows the auto-sized row; its
        // tooltip still shows the full name.
        var nameText = new TextBlock
        {
            Text = userShape.DisplayName,
            Margin = new Thickness(1, 2, 1, 2),
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = userShape.DisplayName
        };

        Grid.SetRow(nameText, 1);
        grid.Children.Add(nameText);
        container.PreviewMouseLeftButtonDown += CurrentSymbolItem_PreviewMouseLeftButtonDown;
        container.Child = grid;

        return container;
    }

    /// <summary>
    /// Opens the clicked tile's symbol. Once the sender and main window checks pass, every path
    /// marks the event handled, including a declined prompt, a missing shape or a load error.
    /// </summary>
    private void CurrentSymbolItem_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        // Only tiles built by CreateCurrentSymbolItem carry a string Tag; anything else is
        // ignored.
        if (sender is not FrameworkElement element ||
            element.Tag is not string symbolId)
            return;

        if (Application.Current.MainWindow is not MainWindow mainWindow)
            return;

        // Clicking the symbol that is already open skips the discard prompt and the reload, and
        // only redraws the tiles.
        if (string.Equals(
            _currentSymbolId,
            symbolId,
            StringComparison.OrdinalIgnoreCase))
        {
            RefreshCurrentSymbols(_currentSymbolId);
            e.Handled = true;
            return;
        }

        // Declining the prompt leaves the editor and its unsaved edits untouched.
        if (!ConfirmDiscardCurrentSymbolChanges())
        {
            e.Handled = true;
            return;
        }

        if (!mainWindow.TryGetProjectUserShape(symbolId, out var userShape) ||
            userShape is null)
        {
            MessageBox.Show(
                this,
                "The selected user symbol could not be found.",
                "Open User Symbol",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Rebuilding from the project's current shapes drops the tile of a symbol that no
            // longer exists.
            RefreshCurrentSymbols(_currentSymbolId);
            e.Handled = true;
            return;
        }

        // LoadUserSymbolIntoEditor can throw after it has already emptied the editor, when a
        // component's XAML fails to load. In that case this dialog appears over a cleared canvas
        // and the previous symbol is not restored.
        try
        {
            LoadUserSymbolIntoEditor(userShape);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The user symbol could not be opened.\n\n" +
                exception.Message,
                "Open User Symbol Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Parses one saved component's XAML and never throws. Empty text, a root that is not a
    /// FrameworkElement, or any parse exception all return null, with the reason in error.
    /// </summary>
    private static FrameworkElement? LoadSavedComponentVisual(string xamlText, out string? error)
    {
        error = null;

        try
        {
            if (string.IsNullOrWhiteSpace(xamlText))
            {
                error = "The saved component XAML is empty.";
                return null;
            }

            // MainColor and MainBrush resource references are replaced by the preview colour text
            // before parsing. The patterns ignore case and extra spaces, so "{staticresource
            // MainBrush }" matches too.
            var previewXaml = Regex.Replace(
                xamlText,
                @"\{StaticResource\s+MainColor\s*\}",
                PreviewMainColorHex,
                RegexOptions.IgnoreCase);
            previewXaml = Regex.Replace(
                previewXaml,
                @"\{StaticResource\s+MainBrush\s*\}",
                PreviewMainColorHex,
                RegexOptions.IgnoreCase);

            // The restrictive reader limits which types the markup may create.
            if (XamlReader.Parse(previewXaml, useRestrictiveXamlReader: true) is not FrameworkElement visual)
            {
                error = "The saved component root is not a FrameworkElement.";
                return null;
            }

            return visual;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Copies rotation and flip from a saved transform into state. Groups are walked recursively,
    /// so a later transform of the same kind overwrites an earlier one. The angle is rounded and
    /// brought into 0–359: -90 becomes 270, 450 becomes 90, and 359.6 rounds to 360 and becomes 0.
    /// </summary>
    private static void ReadSavedTransform(Transform transform, ComponentTransformState state)
    {
        if (transform is null || transform == Transform.Identity)
            return;

        if (transform is TransformGroup group)
        {
            foreach (var child in group.Children)
                ReadSavedTransform(child, state);

            return;
        }

        if (transform is RotateTransform rotate)
        {
            var angle = (int)Math.Round(rotate.Angle) % 360;

            if (angle < 0)
                angle += 360;

            state.Rotation = angle;
            return;
        }

        // A negative scale on an axis means a flip on that axis. Any ScaleTransform sets both
        // flags, including setting them to false.
        if (transform is ScaleTransform scale)
        {
            state.FlipHorizontal = scale.ScaleX < 0;
            state.FlipVertical = scale.ScaleY < 0;
        }
    }

    /// <summary>
    /// A null brush counts as no fill. A solid brush counts as visible when its alpha is above 0.
    /// Any other brush is judged only by its Opacity, so a gradient whose stops are all transparent
    /// still counts as visible.
    /// </summary>
    private static bool IsVisibleFillBrush(Brush? brush)
    {
        if (brush is null)
            return false;

        if (brush is SolidColorBrush solid)
            return solid.Color.A > 0;

        return brush.Opacity > 0;
    }

    /// <summary>
    /// Compares colours exactly, alpha included. For a gradient, one matching stop is enough. Null
    /// and every other brush type return false.
    /// </summary>
    private static bool BrushContainsColor(Brush? brush, Color color)
    {
        if (brush is SolidColorBrush solid)
            return solid.Color == color;

        if (brush is GradientBrush gradient)
            return gradient.GradientStops.Any(stop => stop.Color == color);

        return false;
    }

    /// <summary>
    /// Wraps a loaded component visual in a draggable host Grid sized at least 1×1, tagged with its
    /// ComponentPath and given its saved z-index. It then rebuilds the component's
    /// ComponentTransformState from the visual itself and registers that state under the host, so
    /// the editor's other handlers see the same settings the component was saved with.
    /// </summary>
    private Grid CreateRestoredComponentHost(
        ProjectUserShapeComponent savedComponent,
        FrameworkElement loadedVisual)
    {
        var isPrimitive =
            TryGetPrimitiveKind(savedComponent.ComponentPath, out var primitiveKind);

        var fillablePrimitive =
            isPrimitive && IsFillablePrimitiveKind(primitiveKind);

        var hasTextElement = isPrimitive && primitiveKind == SymbolElementKind.Text;

        Grid visualHost;

        // A Grid root is reused as the inner host, which keeps its saved LayoutTransform. Any
        // other root is wrapped in a new Grid that has no transform.
        if (loadedVisual is Grid existingHost)
        {
            visualHost = existingHost;
        }
        else
        {
            visualHost = new Grid
            {
                Width = savedComponent.Width,
                Height = savedComponent.Height,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            visualHost.Children.Add(loadedVisual);
        }

        // Primitives take hits on their drawn content and leave the host background null. Other
        // components get no hits on the content and use a Transparent host background, so clicks
        // anywhere in their bounds reach the host.
        visualHost.IsHitTestVisible = isPrimitive;

        var host = new Grid
        {
            Width = Math.Max(1, savedComponent.Width),
            Height = Math.Max(1, savedComponent.Height),
            Background = isPrimitive
                ? null
                : Brushes.Transparent,
            Tag = savedComponent.ComponentPath,
            ToolTip = IsPrimitiveSource(savedComponent.ComponentPath)
                ? savedComponent.ComponentPath
                : System.IO.Path.GetFileNameWithoutExtension(savedComponent.ComponentPath),
            Cursor = Cursors.SizeAll,
            Focusable = true
        };

        host.Children.Add(visualHost);
        host.PreviewMouseLeftButtonDown += ComponentHost_PreviewMouseLeftButtonDown;

        Panel.SetZIndex(host, savedComponent.ZIndex);

        var state = new ComponentTransformState();
        // Rotation and flip come from the inner host's LayoutTransform. For a wrapped, non-Grid
        // visual this transform is unset, so the state keeps its defaults.
        ReadSavedTransform(visualHost.LayoutTransform, state);

        // Only text primitives are clipped to their inner host's bounds.
        visualHost.ClipToBounds = hasTextElement;

        if (hasTextElement)
        {
            var restoredTextBlock = GetComponentTextBlock(host);

            if (restoredTextBlock is not null)
            {
                // A text foreground that is a solid brush in the preview main colour is taken to
                // mean the text follows the main colour.
                state.TextFollowsMainColor =
                    IsSolidBrushColor(
                        restoredTextBlock.Foreground,
                        PreviewMainColor);
            }
        }

        // The shapes are collected once, in visual-tree order, and reused by every check below, so
        // "first" means the first shape found in that walk.
        var shapes = GetVisualDescendants(host).OfType<Shape>().ToList();

        state.OutlineFollowsMainColor =
            isPrimitive &&
            shapes.Any(shape => IsSolidBrushColor(shape.Stroke, PreviewMainColor));

        // For fillable primitives, only the first shape decides. Fill is enabled when its fill is
        // visible. The fill follows the main colour unless that fill contains the original accent
        // colour; the same holds when no shape exists at all.
        if (fillablePrimitive)
        {
            var fillTarget =
                shapes.FirstOrDefault();

            state.FillEnabled =
                fillTarget is not null &&
                IsVisibleFillBrush(fillTarget.Fill);

            if (fillTarget is not null &&
                BrushContainsColor(
                    fillTarget.Fill,
                    OriginalAccentColor))
            {
                state.FillAccentFollowsMainColor = false;
            }
            else
            {
                state.FillAccentFollowsMainColor = true;
            }
        }
        else
        {
            // For other components, the fill follows the main colour when any shape is filled with
            // the preview main colour or no shape uses the accent. For example, one accent-filled
            // shape and no main-colour fill gives false, and no fills at all gives true.
            var hasMainColorFill =
                shapes.Any(shape =>
                    BrushContainsColor(
                        shape.Fill,
                        PreviewMainColor));

            var hasOriginalAccentFill =
                shapes.Any(shape =>
                    BrushContainsColor(
                        shape.Fill,
                        OriginalAccentColor));

            state.FillAccentFollowsMainColor =
                hasMainColorFill ||
                !hasOriginalAccentFill;
        }

        if (isPrimitive)
        {
            // Stroke thickness and dash style come from the first shape whose stroke passes
            // IsOutlineTargetBrush. If no such shape exists, the state keeps its defaults.
            var originalOutline = shapes.FirstOrDefault(
                shape =>
                    shape.Stroke is not null &&
                    IsOutlineTargetBrush(shape.Stroke));

            if (originalOutline is not null)
            {
                state.StrokeThickness =
                    originalOutline.StrokeThickness;

                state.StrokeStyle =
                    StrokeStyleHelper.GetStyle(originalOutline.StrokeDashArray);
            }

            if (primitiveKind == SymbolElementKind.Line)
            {
                // Line end markers are read back by these fixed names from the restored visual.
                state.LineStartMarker =
                    GetSavedLineMarkerCode(host, "LineMarkerStart");

                state.LineEndMarker =
                    GetSavedLineMarkerCode(host, "LineMarkerEnd");
            }
        }

        // The indexer overwrites any earlier state for the same host.
        _componentTransformStates[host] = state;

        if (isPrimitive &&
            primitiveKind == SymbolElementKind.Line)
        {
            // Lines are redrawn from the state that was just restored.
            UpdatePrimitiveVisual(host);
        }

        return host;
    }

    /// <summary>
    /// Puts a saved connection point back on the canvas as an ellipse and records its position and
    /// placement order by name. Connectors without a name are skipped. The colour depends on
    /// whether the placement kind is Tube.
    /// </summary>
    private void AddRestoredConnector(ProjectUserShapeConnector connector)
    {
        if (string.IsNullOrWhiteSpace(connector.Name))
            return;

        var markerPosition =
            new Point(connector.X, connector.Y);

        // The ellipse's top-left corner is offset 25 units up and left of the saved point: 20 here
        // and 5 in SetLeft and SetTop. A point at (100, 40) gets left 75 and top 15.
        var topLeft =
            new Point(
                markerPosition.X - 20,
                markerPosition.Y - 20);

        _ellipPositions[connector.Name] = markerPosition;
        _ellipPlacementOrder.Add(connector.Name);

        var placementKind =
            GetEllipPlacementKind(connector.Name);

        var ellipse = new Ellipse
        {
            Name = connector.Name,
            Width = EllipDiameter,
            Height = EllipDiameter,
            Fill =
                placementKind == EllipPlacementKind.Tube
                    ? new SolidColorBrush(
                        Color.FromRgb(0xF3, 0x9C, 0x12))
                    : new SolidColorBrush(
                        Color.FromRgb(0x3B, 0x9B, 0xE5)),
            Stroke = Brushes.White,
            StrokeThickness = 1,
            IsHitTestVisible = true,
            Cursor = Cursors.SizeAll,
            Tag = connector.Name,
            ToolTip = GetPlacedEllipToolTip(placementKind, markerPosition)
        };
        ellipse.PreviewMouseLeftButtonDown += PlacedEllip_PreviewMouseLeftButtonDown;

        Canvas.SetLeft(ellipse, topLeft.X - 5);
        Canvas.SetTop(ellipse, topLeft.Y - 5);
        // A z-index of 9000 draws the marker above any sibling with a lower z-index, such as
        // components saved with smaller ZIndex values.
        Panel.SetZIndex(ellipse, 9000);

        SymbolCanvas.Children.Add(ellipse);
    }

    /// <summary>
    /// Replaces the whole editor content with the given symbol. The steps are: clear the editor,
    /// size the canvas, add the components, add the connectors, then refresh the UI.
    /// _isLoadingUserSymbol stays set throughout, which stops MarkSymbolDirty and the name-box
    /// handler from reacting. The finally block resets it even when a component fails to load and
    /// the method throws.
    /// </summary>
    private void LoadUserSymbolIntoEditor(ProjectUserShape userShape)
    {
        _isLoadingUserSymbol = true;

        try
        {
            CancelEllipPlacement();
            RemoveComponentDropPreview();
            ClearComponentSelection();
            SymbolCanvas.Children.Clear();
            _componentTransformStates.Clear();
            _ellipPositions.Clear();
            _ellipPlacementOrder.Clear();

            var design =
                userShape.Design ?? new ProjectUserShapeDesign();

            _currentSymbolId = userShape.SymbolId;
            _currentSymbolType = userShape.BaseType;
            _currentDisplayName = userShape.DisplayName;

            // Uses the saved grid size when it is positive. Otherwise it derives the size from
            // 20-unit cells, with a minimum of 1. A width of 130 gives 6.5, which Math.Round turns
            // into 6; a width of 0 gives 1.
            _lastGridColumns =
                design.GridColumns > 0
                    ? design.GridColumns
                    : Math.Max(1, (int)Math.Round(userShape.Width / 20d));

            _lastGridRows =
                design.GridRows > 0
                    ? design.GridRows
                    : Math.Max(1, (int)Math.Round(userShape.Height / 20d));

            // A non-positive saved size falls back to the cell count multiplied by
            // MaximumEllipCount.
            var canvasWidth =
                userShape.Width > 0
                    ? userShape.Width
                    : _lastGridColumns * MaximumEllipCount;

            var canvasHeight =
                userShape.Height > 0
                    ? userShape.Height
                    : _lastGridRows * MaximumEllipCount;

            SymbolCanvas.Width = canvasWidth;
            SymbolCanvas.Height = canvasHeight;
            SymbolCanvas.Background = CreateGridBackground(20);

            // The border grows by its own thickness, so the canvas inside keeps its full size. For
            // example, 200 plus 1 on each side gives 202.
            DesignSurfaceBorder.Width =
                canvasWidth +
                DesignSurfaceBorder.BorderThickness.Left +
                DesignSurfaceBorder.BorderThickness.Right;

            DesignSurfaceBorder.Height =
                canvasHeight +
                DesignSurfaceBorder.BorderThickness.Top +
                DesignSurfaceBorder.BorderThickness.Bottom;

            DesignSurfaceBorder.Visibility = Visibility.Visible;

            // Components are added in ascending ZIndex. OrderBy is stable, so components with
            // equal values keep their saved order.
            foreach (var savedComponent in
                     design.Components.OrderBy(component => component.ZIndex))
            {
                var visual =
                    LoadSavedComponentVisual(
                        savedComponent.XamlText,
                        out var loadError);

                // One unreadable component aborts the whole load. The editor is cleared, the tiles
                // lose their highlight, and the exception names the component's InstanceId and the
                // parse error.
                if (visual is null)
                {
                    ClearEditorAfterSymbolDelete();
                    RefreshCurrentSymbols();
                    throw new InvalidOperationException(
                        savedComponent.InstanceId + ": " + loadError);
                }

                var host =
                    CreateRestoredComponentHost(savedComponent, visual);

                Canvas.SetLeft(host, savedComponent.X);
                Canvas.SetTop(host, savedComponent.Y);
                SymbolCanvas.Children.Add(host);
            }

            // Connectors are added in name order, ignoring case, so the placement order follows
            // the names rather than the saved order.
            foreach (var connector in
                     userShape.Connectors.OrderBy(
                         connector => connector.Name,
                         StringComparer.OrdinalIgnoreCase))
            {
                AddRestoredConnector(connector);
            }

            LockConnectionPointEditing();

            CanvasTitleText.Text =
                $"Canvas — {userShape.DisplayName} ({_lastGridColumns} × {_lastGridRows} cells)";

            SelectCurrentSymbolType(userShape.BaseType);
            RefreshCurrentSymbols(userShape.SymbolId);
            // The original geometry is captured only after every component and connector has been
            // placed.
            CaptureOriginalFixedGeometry();
            // The dirty flag is cleared after all restoration, so a freshly loaded symbol starts
            // with no unsaved changes.
            _isSymbolDirty = false;
            UpdateConnectionPointUi();
            UpdateComponentColorMappingUi();
            UpdateStrokeSettingUi();
            UpdateSymbolCommandUi();
        }
        finally
        {
            _isLoadingUserSymbol = false;
        }
    }

    /// <summary>
    /// Clears only the editor state after its saved user symbol was removed
    /// from the current project.
    /// </summary>
    private void ClearEditorAfterSymbolDelete()
    {
        CancelEllipPlacement();
        RemoveComponentDropPreview();
        ClearComponentSelection();

        SymbolCanvas.Children.Clear();
        _componentTransformStates.Clear();
        _ellipPositions.Clear();
        _ellipPlacementOrder.Clear();

        // With the id set to null, the name-box handler and DeleteSymbolButton_Click return early
        // until another symbol is loaded. This method does not rebuild the tile list, so callers
        // do that afterwards.
        _currentSymbolId = null;
        _currentSymbolType = null;
        _currentDisplayName = null;
        _isSymbolDirty = false;

        ClearOriginalFixedGeometry();

        DesignSurfaceBorder.Visibility = Visibility.Collapsed;

        CanvasTitleText.Text =
            "Select a user symbol or create a new one.";

        UpdateConnectionPointUi();
        UpdateComponentColorMappingUi();
        UpdateStrokeSettingUi();
        UpdateSymbolCommandUi();
    }

    /// <summary>
    /// Deletes the open symbol from the project. It returns without a change when no symbol is
    /// open, when the shape is missing, when flowsheet items still use it, when the user does not
    /// confirm, or when removal fails. On success it clears the editor, rebuilds the tiles and
    /// reports the deletion.
    /// </summary>
    private void DeleteSymbolButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentSymbolId))
            return;

        if (Application.Current.MainWindow is not MainWindow mainWindow)
            return;

        if (!mainWindow.TryGetProjectUserShape(
                _currentSymbolId,
                out var userShape) ||
            userShape is null)
        {
            MessageBox.Show(
                this,
                "The selected user symbol could not be found.",
                "Delete User Symbol",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var usageCount =
            mainWindow.CountProjectUserShapeUsages(userShape.SymbolId);

        if (usageCount > 0)
        {
            // The count picks the noun: 1 gives "item" and 3 gives "items".
            var itemText =
                usageCount == 1
                    ? "item"
                    : "items";

            MessageBox.Show(
                this,
                $"This symbol is currently used by {usageCount} {itemText} on the flowsheet.\n\n" +
                $"Remove those items before deleting the symbol.",
                "Symbol In Use",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The confirmation defaults to No, so pressing Enter does not delete.
        var confirmation =
            MessageBox.Show(
                this,
                $"Delete \"{userShape.DisplayName}\"?\n\n" +
                "This user symbol will be permanently removed from the current project.",
                "Delete User Symbol",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
            return;

        var deleted =
            mainWindow.RemoveProjectUserShape(userShape.SymbolId);

        if (!deleted)
        {
            MessageBox.Show(
                this,
                "The user symbol could not be deleted.",
                "Delete User Symbol",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // The name is taken from the looked-up shape, because ClearEditorAfterSymbolDelete sets
        // _currentDisplayName to null.
        var deletedDisplayName = userShape.DisplayName;

        ClearEditorAfterSymbolDelete();
        RefreshCurrentSymbols();

        MessageBox.Show(
            this,
            $"\"{deletedDisplayName}\" was deleted.",
            "Delete User Symbol",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Builds a tile preview from the shape's cached XAML, using the same colour substitution and
    /// restrictive parsing as LoadSavedComponentVisual. The root here must be a Viewbox. It never
    /// throws: empty text, any other root type or a parse error return null, with the reason in
    /// error.
    /// </summary>
    private static Viewbox? LoadCurrentUserShapeViewbox(
        ProjectUserShape userShape,
        out string? error)
    {
        error = null;

        try
        {
            if (string.IsNullOrWhiteSpace(userShape.XamlText))
            {
                error = "The cached XAML is empty.";
                return null;
            }

            var previewXaml = Regex.Replace(
                userShape.XamlText,
                @"\{StaticResource\s+MainColor\s*\}",
                PreviewMainColorHex,
                RegexOptions.IgnoreCase);
            previewXaml = Regex.Replace(
                previewXaml,
                @"\{StaticResource\s+MainBrush\s*\}",
                PreviewMainColorHex,
                RegexOptions.IgnoreCase);

            if (XamlReader.Parse(previewXaml, useRestrictiveXamlReader: true) is not Viewbox viewbox)
            {
                error = "The cached root element is not a Viewbox.";
                return null;
            }

            return viewbox;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }
}
