/*
 * Drives the component side of the symbol editor: the stroke, line-marker and text property
 * panels, selection, host creation, rotation and flip, the drop preview, deletion and colour
 * mapping. SelectComponent stores the host in _selectedComponentHost and refreshes every panel.
 * The Update*Ui methods write control values while a per-panel flag is raised. The text handlers
 * return while their flag is up, and otherwise write user edits into the selected TextBlock or its
 * ComponentTransformState before calling MarkSymbolDirty. Every non-preview host gets a
 * ComponentTransformState in _componentTransformStates, keyed by the host, which the transform and
 * colour methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        private void UpdateStrokeSettingUi()
        {
            // The flag is raised before any control is written and is reset in the finally block,
            // so code that checks it can tell these writes apart from user edits, even if an
            // exception is thrown.
            _isUpdatingStrokeSettingUi = true;
            try
            {
                ComponentTransformState state = null;
                // Preview hosts are never registered in _componentTransformStates, so hasState is
                // false for them and both panels stay hidden.
                bool hasState = _selectedComponentHost != null && _componentTransformStates.TryGetValue(_selectedComponentHost, out state);
                bool isText = IsTextHost(_selectedComponentHost);
                // A host counts as primitive only when its Tag holds a path that IsPrimitiveSource
                // accepts. Preview hosts have a null Tag, so they never count.
                bool isPrimitive = hasState && _selectedComponentHost?.Tag is string pathTag && IsPrimitiveSource(pathTag);
                bool isLine = hasState && _selectedComponentHost != null && IsLineHost(_selectedComponentHost);
                // Text primitives get the text panel instead of the stroke panel.
                bool showStroke = hasState && isPrimitive && !isText;

                StrokeSettingPanel.Visibility = showStroke ? Visibility.Visible : Visibility.Collapsed;
                // Marker panel visibility depends only on isLine and hasState, not on showStroke.
                LineMarkerSettingPanel.Visibility = isLine ? Visibility.Visible : Visibility.Collapsed;
                // All four selections are cleared on this early exit so values from the previously
                // selected host do not linger.
                if (!showStroke || state == null || _selectedComponentHost == null)
                {
                    StrokeThicknessComboBox.SelectedItem = null;
                    StrokeStyleComboBox.SelectedItem = null;
                    LineStartMarkerComboBox.SelectedItem = null;
                    LineEndMarkerComboBox.SelectedItem = null;
                    return;
                }

                if (isLine)
                {
                    SelectLineMarkerComboItem(LineStartMarkerComboBox, state.LineStartMarker);
                    SelectLineMarkerComboItem(LineEndMarkerComboBox, state.LineEndMarker);
                }
                else
                {
                    LineStartMarkerComboBox.SelectedItem = null;
                    LineEndMarkerComboBox.SelectedItem = null;
                }

                // A primitive with no outline shapes keeps the stroke panel visible but disabled,
                // with both combo boxes blank.
                bool hasOutline = GetOutlineShapes(_selectedComponentHost).Count > 0;
                StrokeSettingPanel.IsEnabled = hasOutline;
                StrokeThicknessComboBox.IsEnabled = hasOutline;
                StrokeStyleComboBox.IsEnabled = hasOutline;
                if (!hasOutline)
                {
                    StrokeThicknessComboBox.SelectedItem = null;
                    StrokeStyleComboBox.SelectedItem = null;
                    return;
                }

                // The items are doubles, so matching uses NearlyEqual rather than ==. For example,
                // a stored 1.5 selects the 1.5 item, while a thickness that no item matches leaves
                // the box blank.
                StrokeThicknessComboBox.SelectedItem = StrokeThicknessComboBox.Items
                    .Cast<object>()
                    .FirstOrDefault(item => item is double value && NearlyEqual(value, state.StrokeThickness));
                // The style is assigned by value, so it only shows as selected when an equal item
                // exists in the list.
                StrokeStyleComboBox.SelectedItem = state.StrokeStyle;
            }
            finally
            {
                _isUpdatingStrokeSettingUi = false;
            }
        }

        private static bool HasUnderline(TextBlock textBlock)
        {
            TextDecorationCollection decorations = textBlock.TextDecorations;
            // A null collection reads as no underline. Any decoration at the Underline location
            // counts, even if other decorations are also present.
            return decorations != null && decorations.Any(decoration =>
                decoration.Location == TextDecorationLocation.Underline);
        }

        private void UpdateTextSettingUi()
        {
            // Returning here stops a nested refresh started by a handler that runs while controls
            // are being written.
            if (_isUpdatingTextSettingUi)
                return;

            _isUpdatingTextSettingUi = true;
            try
            {
                bool isText = IsTextHost(_selectedComponentHost);
                TextSettingsPanel.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
                ComponentTransformState state = null;
                TextBlock textBlock = isText ? GetComponentTextBlock(_selectedComponentHost) : null;
                // Blank values are shown unless there is a text block and a registered state for
                // the selected host.
                if (textBlock == null || _selectedComponentHost == null || !_componentTransformStates.TryGetValue(_selectedComponentHost, out state))
                {
                    TextContentTextBox.Text = "";
                    TextFontFamilyComboBox.SelectedItem = null;
                    TextFontSizeTextBox.Text = "";
                    TextBoldToggleButton.IsChecked = false;
                    TextItalicToggleButton.IsChecked = false;
                    TextUnderlineToggleButton.IsChecked = false;
                    TextAlignmentComboBox.SelectedItem = null;
                    TextMainColorCheckBox.IsChecked = false;
                    return;
                }

                TextContentTextBox.Text = textBlock.Text;
                // Fonts are matched by Source, ignoring case. A font that is not in the list
                // leaves the selection null.
                FontFamily wantFont = TextFontFamilyComboBox.Items.OfType<FontFamily>()
                    .FirstOrDefault(font => string.Equals(font.Source, textBlock.FontFamily.Source, StringComparison.CurrentCultureIgnoreCase));
                TextFontFamilyComboBox.SelectedItem = wantFont;
                // Two decimal places at most in the current culture. For example, 12.345 shows as
                // "12.35" and 12 shows as "12".
                TextFontSizeTextBox.Text = textBlock.FontSize.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                // Bold is shown for OpenType weight 700 or more. SemiBold (600) reads as not bold,
                // and Black (900) reads as bold.
                TextBoldToggleButton.IsChecked = textBlock.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
                TextItalicToggleButton.IsChecked = textBlock.FontStyle == FontStyles.Italic;
                TextUnderlineToggleButton.IsChecked = HasUnderline(textBlock);
                // The alignment enum is selected by its name, such as "Left", so the combo box
                // items must be those strings.
                TextAlignmentComboBox.SelectedItem = textBlock.TextAlignment.ToString();
                TextMainColorCheckBox.IsChecked = state.TextFollowsMainColor;
            }
            finally
            {
                _isUpdatingTextSettingUi = false;
            }
        }

        private void TextContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingTextSettingUi)
                return;
            TextBlock textBlock = GetComponentTextBlock(_selectedComponentHost);
            if (textBlock == null)
                return;
            // The text is applied on every keystroke, not when focus is lost.
            textBlock.Text = TextContentTextBox.Text;
            MarkSymbolDirty();
        }

        private void TextFontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingTextSettingUi)
                return;
            TextBlock textBlock = GetComponentTextBlock(_selectedComponentHost);
            if (textBlock == null || !(TextFontFamilyComboBox.SelectedItem is FontFamily font))
                return;
            textBlock.FontFamily = font;
            MarkSymbolDirty();
        }

        // 現在のカルチャで解析できなければインバリアントカルチャでも試す。
        private static bool TryParseTextFontSize(string text, out double value)
        {
            // Without AllowThousands, "10.5" fails in a culture that uses a comma for decimals,
            // then succeeds through the invariant-culture retry.
            bool parsed = double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value);
            if (!parsed)
                parsed = double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
            // Only finite sizes from 1 to 200 inclusive are accepted, so 0.5 and 250 are both
            // rejected.
            return parsed && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 1 && value <= 200;
        }

        private void TextFontSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingTextSettingUi)
                return;
            TextBlock textBlock = GetComponentTextBlock(_selectedComponentHost);
            if (textBlock == null || !TryParseTextFontSize(TextFontSizeTextBox.Text, out double fontSize))
                return;
            // Retyping an equal size, such as "12" to "12.0", does not mark the symbol dirty.
            if (NearlyEqual(textBlock.FontSize, fontSize))
                return;
            textBlock.FontSize = fontSize;
            MarkSymbolDirty();
        }

        // フォーカス喪失時に入力値が不正なら現在の値へ戻す。
        private void TextFontSizeTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Valid sizes are applied as they are typed, so the TextBlock already holds the last
            // accepted size, and the refresh writes it back into the box.
            if (!TryParseTextFontSize(TextFontSizeTextBox.Text, out _))
                UpdateTextSettingUi();
        }

        private void TextStyleButton_Click(object sender, RoutedEventArgs e)
        {
            // Bold / Italic / Underline の3ボタンを共有し、いずれのクリックでも3種を再適用する。
            if (_isUpdatingTextSettingUi)
                return;
            TextBlock textBlock = GetComponentTextBlock(_selectedComponentHost);
            if (textBlock == null)
                return;
            // Any weight other than Bold becomes Normal. A Black weight therefore turns into Bold
            // whenever any of the three buttons is clicked.
            textBlock.FontWeight = TextBoldToggleButton.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            textBlock.FontStyle = TextItalicToggleButton.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
            // Turning underline on or off replaces the whole decoration collection, which drops
            // any other decorations.
            textBlock.TextDecorations = TextUnderlineToggleButton.IsChecked == true ? TextDecorations.Underline : null;
            MarkSymbolDirty();
        }

        private void TextAlignmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingTextSettingUi)
                return;
            TextBlock textBlock = GetComponentTextBlock(_selectedComponentHost);
            if (textBlock == null)
                return;
            // Selections that are not strings, or that do not parse as a TextAlignment name, are
            // ignored.
            if (!(TextAlignmentComboBox.SelectedItem is string alignment) || !Enum.TryParse(alignment, out TextAlignment alignmentValue))
                return;
            textBlock.TextAlignment = alignmentValue;
            MarkSymbolDirty();
        }

        // テキストの Foreground はチェックボックスの状態に従う単一の切替
        private void TextMainColorCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingTextSettingUi || _selectedComponentHost == null || !IsTextHost(_selectedComponentHost))
                return;
            if (!_componentTransformStates.TryGetValue(_selectedComponentHost, out ComponentTransformState state))
                return;
            // The state is updated before the mapping runs, because ApplyComponentColorMapping
            // reads TextFollowsMainColor to choose the foreground.
            state.TextFollowsMainColor = TextMainColorCheckBox.IsChecked == true;
            ApplyComponentColorMapping(_selectedComponentHost);
            MarkSymbolDirty();
        }

        private void SelectComponent(Grid componentHost)
        {
            // Reselecting the same host, or null when nothing is selected, only refreshes the
            // chrome and the panels. It does not clear the selection or recreate the chrome.
            if (_selectedComponentHost == componentHost)
            {
                ComponentCommandPanel.IsEnabled = componentHost != null;
                UpdateComponentSelectionChrome();
                UpdateComponentColorMappingUi();
                UpdateStrokeSettingUi();
                UpdateComponentSizeUi();
                UpdateTextSettingUi();
                return;
            }

            // Clearing first removes the old chrome and resets any drag state. The panels are then
            // refreshed again below, once the new host is stored.
            ClearComponentSelection();
            if (componentHost == null)
                return;

            // The host must be stored before the Update calls, because each of them reads
            // _selectedComponentHost.
            _selectedComponentHost = componentHost;
            ComponentCommandPanel.IsEnabled = true;
            EnsureComponentSelectionChrome();
            UpdateComponentSelectionChrome();
            UpdateComponentColorMappingUi();
            UpdateStrokeSettingUi();
            UpdateComponentSizeUi();
            UpdateTextSettingUi();
        }

        private Grid CreateComponentHost(string componentPath, FrameworkElement component, Size size, bool isPreview)
        {
            bool isPrimitive = TryGetPrimitiveKind(componentPath, out SymbolElementKind kind);
            // Primitives are used as they are. Other components are wrapped in a stretching
            // Viewbox so they fill the host.
            FrameworkElement visual = isPrimitive ? component : PrepareComponentForCanvas(component);

            // A transparent background makes the whole rectangle clickable for non-primitive
            // components, whose visuals are not hit-testable. Primitives keep a null background,
            // so only their shapes take clicks. Tag carries the path that later classifies the
            // host.
            Grid host = new Grid
            {
                Width = size.Width,
                Height = size.Height,
                Background = isPrimitive ? null : Brushes.Transparent,
                Tag = isPreview ? null : componentPath,
                ToolTip = isPreview ? null : System.IO.Path.GetFileNameWithoutExtension(componentPath),
                Opacity = isPreview ? 0.45 : 1,
                IsHitTestVisible = !isPreview,
                Focusable = !isPreview
            };

            // This inner Grid is the container that GetComponentVisualContainer returns and that
            // the rotation and flip are applied to. Clipping is turned on only for text
            // primitives.
            Grid transformBox = new Grid
            {
                Width = size.Width,
                Height = size.Height,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = !isPreview && isPrimitive,
                ClipToBounds = isPrimitive && kind == SymbolElementKind.Text
            };
            // The visual is added before the container so the container is the host's first Grid
            // child.
            transformBox.Children.Add(visual);
            host.Children.Add(transformBox);

            Panel.SetZIndex(host, isPreview ? ComponentPreviewZIndex : GetNextComponentZIndex());

            if (!isPreview)
            {
                bool fillable = isPrimitive && IsFillablePrimitiveKind(kind);
                // Every real host starts with outline, fill and text following the original
                // colours, except the fill accent, which follows the main colour for non-primitive
                // components and fillable primitives.
                _componentTransformStates[host] = new ComponentTransformState
                {
                    OutlineFollowsMainColor = false,
                    FillEnabled = false,
                    FillAccentFollowsMainColor = !isPrimitive || fillable,
                    TextFollowsMainColor = false
                };
                host.PreviewMouseLeftButtonDown += ComponentHost_PreviewMouseLeftButtonDown;
                host.Cursor = Cursors.SizeAll;
            }

            return host;
        }

        private static Grid GetComponentVisualContainer(Grid host)
        {
            // Returns the first Grid child, which is the container that CreateComponentHost adds,
            // or null if there is none.
            return host.Children.OfType<Grid>().FirstOrDefault();
        }

        private bool IsComponentQuarterTurn(Grid host)
        {
            // The state's Rotation gives a quarter turn when it is not a multiple of 180. For
            // example, 90 and 270 count, while 0 and 180 do not. A host with no state is never
            // treated as a quarter turn.
            return _componentTransformStates.TryGetValue(host, out ComponentTransformState state) &&
                state.Rotation % 180 != 0;
        }

        private void UpdateComponentVisualContainerSize(Grid host)
        {
            Grid visualContainer = GetComponentVisualContainer(host);
            if (visualContainer == null)
                return;

            // A quarter turn under LayoutTransform swaps the laid-out size. So a 40×20 host gets a
            // 20×40 container, which occupies 40×20 once it is rotated.
            if (IsComponentQuarterTurn(host))
            {
                visualContainer.Width = host.Height;
                visualContainer.Height = host.Width;
            }
            else
            {
                visualContainer.Width = host.Width;
                visualContainer.Height = host.Height;
            }
        }

        private void ApplyComponentTransform(Grid host)
        {
            if (!_componentTransformStates.TryGetValue(host, out ComponentTransformState state))
                return;

            Grid visualContainer = GetComponentVisualContainer(host);
            if (visualContainer == null)
                return;

            TransformGroup transformGroup = new TransformGroup();
            // The rotation is added before the flip, so the flip applies along the axes of the
            // already rotated visual.
            transformGroup.Children.Add(new RotateTransform(state.Rotation));
            transformGroup.Children.Add(new ScaleTransform(state.FlipHorizontal ? -1 : 1, state.FlipVertical ? -1 : 1));
            // Using LayoutTransform lets layout account for the rotated bounds. RenderTransform is
            // reset so no earlier render transform stacks on top.
            visualContainer.RenderTransform = Transform.Identity;
            visualContainer.LayoutTransform = transformGroup;
        }

        private static FrameworkElement PrepareComponentForCanvas(FrameworkElement component)
        {
            if (component is Viewbox existingViewbox)
            {
                // NaN restores automatic sizing, so an existing Viewbox stretches to its host.
                // Stretch.Fill allows the aspect ratio to change to match the host.
                existingViewbox.Width = double.NaN;
                existingViewbox.Height = double.NaN;
                existingViewbox.HorizontalAlignment = HorizontalAlignment.Stretch;
                existingViewbox.VerticalAlignment = VerticalAlignment.Stretch;
                existingViewbox.Stretch = Stretch.Fill;
                existingViewbox.StretchDirection = StretchDirection.Both;
                existingViewbox.IsHitTestVisible = false;
                return existingViewbox;
            }

            Viewbox viewbox = new Viewbox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.Fill,
                StretchDirection = StretchDirection.Both,
                IsHitTestVisible = false
            };
            viewbox.Child = component;
            return viewbox;
        }

        private Point GetComponentPlacementPosition(Point mousePoint, Size size)
        {
            // The component is centred on the mouse. For example, a point of (100,50) with a 40×20
            // size gives (80,40) before any clamping or snapping.
            double displayLeft = mousePoint.X - size.Width / 2.0;
            double displayTop = mousePoint.Y - size.Height / 2.0;
            if (!IsSnapEnabled)
                return ClampComponentPosition(displayLeft, displayTop, size.Width, size.Height);

            return GetSnappedComponentPosition(displayLeft, displayTop, size.Width, size.Height);
        }

        private Point ClampComponentPosition(double left, double top, double width, double height)
        {
            // With a canvas 200 wide and a component 40 wide, maxLeft is 160, so a left of -5
            // becomes 0 and 180 becomes 160. A component wider than the canvas is pinned to 0.
            double maxLeft = Math.Max(0, SymbolCanvas.Width - width);
            double maxTop = Math.Max(0, SymbolCanvas.Height - height);
            return new Point(Math.Max(0, Math.Min(left, maxLeft)), Math.Max(0, Math.Min(top, maxTop)));
        }

        private void UpdateComponentDropPreview(string componentPath, Point mousePoint)
        {
            // The preview is rebuilt only when none exists or the path changes, ignoring case.
            // Otherwise the existing preview is just moved.
            if (_componentDropPreviewHost == null || !string.Equals(_componentDropPreviewPath, componentPath, StringComparison.OrdinalIgnoreCase))
            {
                RemoveComponentDropPreview();
                FrameworkElement component = CreateSymbolElementVisual(componentPath, out Size size, out _);
                // The old preview has already been removed, so if no visual can be built, no
                // preview is shown.
                if (component == null)
                    return;

                _componentDropPreviewHost = CreateComponentHost(componentPath, component, size, true);
                _componentDropPreviewPath = componentPath;
                SymbolCanvas.Children.Add(_componentDropPreviewHost);
                // The primitive visual is updated after the host joins the canvas.
                UpdatePrimitiveVisual(_componentDropPreviewHost);
            }

            // The placement uses the preview host's own size, so clamping and snapping match what
            // a real drop would use.
            Point displayPoint = GetComponentPlacementPosition(mousePoint,
                new Size(_componentDropPreviewHost.Width, _componentDropPreviewHost.Height));
            Canvas.SetLeft(_componentDropPreviewHost, displayPoint.X);
            Canvas.SetTop(_componentDropPreviewHost, displayPoint.Y);
        }

        private void RemoveComponentDropPreview()
        {
            if (_componentDropPreviewHost != null)
                SymbolCanvas.Children.Remove(_componentDropPreviewHost);

            _componentDropPreviewHost = null;
            _componentDropPreviewPath = null;
        }

        private void ComponentHost_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while ellipse placement is active or a component path is armed,
            // so those modes keep the click for themselves.
            if (_isEllipPlacementMode || !(sender is Grid componentHost))
                return;

            if (!string.IsNullOrWhiteSpace(_armedComponentPath))
                return;

            SelectComponent(componentHost);
            Keyboard.Focus(componentHost);
            _isMovingComponent = true;
            _componentMoveThresholdPassed = false;
            // The start point is recorded in canvas coordinates and the grab offset in host
            // coordinates. _componentMoveThresholdPassed starts false for each new press.
            _componentMoveMouseStart = e.GetPosition(SymbolCanvas);
            _componentMoveOffset = e.GetPosition(componentHost);

            CaptureComponentMoveGeometry(componentHost);

            // The mouse is captured to the canvas rather than the host, so the canvas keeps
            // receiving moves when the pointer leaves the host. Marking the event handled stops it
            // from travelling further.
            Mouse.Capture(SymbolCanvas);
            e.Handled = true;
        }

        private void ClearComponentSelection()
        {
            _selectedComponentHost = null;
            // The move, line-resize and geometry flags are reset so a drag in progress does not
            // carry on without a selection.
            _isMovingComponent = false;
            _isResizingLine = false;
            _componentMoveThresholdPassed = false;
            _lineMoveGeometryCaptured = false;
            if (_componentSelectionBorder != null)
                SymbolCanvas.Children.Remove(_componentSelectionBorder);
            if (_componentResizeHandle != null)
                SymbolCanvas.Children.Remove(_componentResizeHandle);

            _componentSelectionBorder = null;
            _componentResizeHandle = null;
            ComponentCommandPanel.IsEnabled = false;
            UpdateComponentColorMappingUi();
            UpdateStrokeSettingUi();
            UpdateComponentSizeUi();
            UpdateTextSettingUi();
        }

        private void DeleteSelectedComponent()
        {
            if (_selectedComponentHost == null)
                return;

            Grid oldHost = _selectedComponentHost;
            // Capture is released before the host goes away, so a drag in progress does not leave
            // the canvas capturing the mouse.
            if (Mouse.Captured == SymbolCanvas)
                Mouse.Capture(null);

            ClearComponentSelection();
            SymbolCanvas.Children.Remove(oldHost);
            // The state entry is removed along with the host so the dictionary does not keep a
            // reference to the deleted host.
            _componentTransformStates.Remove(oldHost);
            MarkSymbolDirty();
        }

        private static bool IsSolidBrushColor(Brush brush, Color color)
        {
            // Only solid brushes can match. Gradients and null always give false.
            return brush is SolidColorBrush solidBrush && solidBrush.Color == color;
        }

        private static bool IsAccentTargetColor(Color color)
        {
            // The preview main colour also counts as an accent, so a shape already switched to the
            // main colour is found again and can be switched back.
            return color == OriginalAccentColor || color == PreviewMainColor;
        }

        private static bool HasOutlineColorTarget(Grid host)
        {
            return GetVisualDescendants(host)
                .OfType<Shape>()
                .Any(shape => IsOutlineTargetBrush(shape.Stroke));
        }

        private static bool HasFillAccentColorTarget(Grid host)
        {
            foreach (Shape shape in GetVisualDescendants(host).OfType<Shape>())
            {
                // A fill counts if it is a solid accent colour or if any of its gradient stops is
                // one.
                if (shape.Fill is SolidColorBrush solidBrush && IsAccentTargetColor(solidBrush.Color))
                    return true;

                if (shape.Fill is GradientBrush gradientBrush &&
                    gradientBrush.GradientStops.Any(stop => IsAccentTargetColor(stop.Color)))
                    return true;
            }

            return false;
        }

        private static Brush ApplyAccentColorToBrush(Brush brush, Color targetColor)
        {
            // A new brush is returned rather than changing the existing one, which may be shared.
            if (brush is SolidColorBrush solidBrush && IsAccentTargetColor(solidBrush.Color))
                return new SolidColorBrush(targetColor);

            if (brush is GradientBrush gradientBrush &&
                gradientBrush.GradientStops.Any(stop => IsAccentTargetColor(stop.Color)))
            {
                // The gradient is cloned before its stops are recoloured, so the original brush is
                // left unchanged.
                GradientBrush cloned = gradientBrush.Clone();
                foreach (GradientStop gradientStop in cloned.GradientStops)
                {
                    if (IsAccentTargetColor(gradientStop.Color))
                        gradientStop.Color = targetColor;
                }

                return cloned;
            }

            // The same instance is returned when nothing matched, which lets the caller skip
            // reassigning the brush by comparing references.
            return brush;
        }

        private void ApplyComponentColorMapping(Grid host)
        {
            if (!_componentTransformStates.TryGetValue(host, out ComponentTransformState state))
                return;

            SymbolElementKind kind = SymbolElementKind.XamlComponent;
            // Kind stays XamlComponent when the Tag is not a primitive path.
            bool isPrimitive = host.Tag is string path && TryGetPrimitiveKind(path, out kind);

            if (isPrimitive && kind == SymbolElementKind.Text)
            {
                TextBlock textBlock = GetComponentTextBlock(host);
                if (textBlock != null)
                {
                    // Text uses the main colour or the original outline colour. Its fill and
                    // outline settings are not used.
                    textBlock.Foreground = state.TextFollowsMainColor
                        ? new SolidColorBrush(PreviewMainColor)
                        : new SolidColorBrush(OriginalOutlineColor);
                }
                return;
            }

            Color targetAccent = state.FillAccentFollowsMainColor ? PreviewMainColor : OriginalAccentColor;
            List<Shape> shapes = GetVisualDescendants(host).OfType<Shape>().ToList();

            if (isPrimitive)
            {
                Color targetOutline = state.OutlineFollowsMainColor ? PreviewMainColor : OriginalOutlineColor;

                foreach (Shape shape in shapes)
                {
                    // Only strokes that IsOutlineTargetBrush accepts are recoloured. Any other
                    // stroke is left as drawn.
                    if (IsOutlineTargetBrush(shape.Stroke))
                        shape.Stroke = new SolidColorBrush(targetOutline);
                }

                if (IsFillablePrimitiveKind(kind))
                {
                    // Only the first shape receives the fill. It is cleared to null when
                    // FillEnabled is false.
                    Shape fillTarget = shapes.FirstOrDefault();
                    if (fillTarget != null)
                        fillTarget.Fill = state.FillEnabled ? new SolidColorBrush(targetAccent) : null;
                }

                if (kind == SymbolElementKind.Line)
                    UpdatePrimitiveVisual(host);
            }
            else
            {
                foreach (Shape shape in shapes)
                {
                    // Non-primitive components only have their fills remapped. Their strokes are
                    // not changed.
                    Brush mappedBrush = ApplyAccentColorToBrush(shape.Fill, targetAccent);
                    if (!ReferenceEquals(mappedBrush, shape.Fill))
                        shape.Fill = mappedBrush;
                }
            }
        }
    }
}
