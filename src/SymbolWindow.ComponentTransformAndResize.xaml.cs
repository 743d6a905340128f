/*
 * Handles the component selected on the symbol canvas: its colour-mapping checkboxes, rotation,
 * flips, z-order, the orange selection border and resize handle, and three resize paths (line,
 * primitive and XAML component). It also holds the 20-unit grid snapping helpers, loading of
 * component XAML resources, and entry into ellip placement mode. The code shares
 * _selectedComponentHost and its ComponentTransformState, read from _componentTransformStates,
 * along with drag fields that DragStarted fills before DragDelta reads them. Most edits follow the
 * same order: change the state or the size, apply the transform or visual, refresh the chrome and
 * size UI, then call MarkSymbolDirty.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace OBLELIX
{
    /// <summary>
    /// 預覽／編輯用的 Symbol 編輯器視窗。
    /// </summary>
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// Copies the selected host's ComponentTransformState into the three checkboxes.
        /// _isUpdatingColorMappingUi makes ColorMappingCheckBox_Changed ignore the
        /// Checked/Unchecked events raised by these programmatic IsChecked writes, and the finally
        /// block clears it even if an update throws.
        /// </summary>
        private void UpdateComponentColorMappingUi()
        {
            _isUpdatingColorMappingUi = true;
            try
            {
                ComponentTransformState? state = null;
                // A selection counts only when the host also has a state entry; a selected host
                // without one is treated like no selection.
                bool hasSelection = _selectedComponentHost != null && _componentTransformStates.TryGetValue(_selectedComponentHost, out state);

                // Text hosts hide the whole panel. With no selection the panel stays visible but
                // disabled.
                bool showTextColorMapping = hasSelection && _selectedComponentHost != null && IsTextHost(_selectedComponentHost);
                ColorMappingPanel.Visibility = showTextColorMapping ? Visibility.Collapsed : Visibility.Visible;
                ColorMappingPanel.IsEnabled = hasSelection;

                // With nothing usable selected, all three boxes are shown unchecked and disabled,
                // which gives the panel a neutral look; the state null check also satisfies
                // nullable analysis.
                if (!hasSelection || _selectedComponentHost == null || state == null)
                {
                    OutlineMainColorCheckBox.Visibility = Visibility.Visible;
                    EnableFillCheckBox.Visibility = Visibility.Visible;
                    FillAccentMainColorCheckBox.Visibility = Visibility.Visible;
                    OutlineMainColorCheckBox.IsChecked = false;
                    EnableFillCheckBox.IsChecked = false;
                    FillAccentMainColorCheckBox.IsChecked = false;
                    OutlineMainColorCheckBox.IsEnabled = false;
                    EnableFillCheckBox.IsEnabled = false;
                    FillAccentMainColorCheckBox.IsEnabled = false;
                    return;
                }

                // The XamlComponent default matters only when Tag is not a primitive source
                // string; in that case hasPrimitiveKind is false and the kind is ignored.
                SymbolElementKind primitiveKind = SymbolElementKind.XamlComponent;
                var hasPrimitiveKind = _selectedComponentHost.Tag is string primitiveSource &&
                                       TryGetPrimitiveKind(primitiveSource, out primitiveKind);
                var canFillPrimitive = hasPrimitiveKind && IsFillablePrimitiveKind(primitiveKind);
                var canMapStrokeColor = hasPrimitiveKind && HasOutlineColorTarget(_selectedComponentHost);
                // Accent mapping is offered for fillable primitives, or for non-primitive
                // components that expose a fill-accent target. A primitive that cannot be filled
                // never gets it.
                var canMapGradientAccent = canFillPrimitive || (!hasPrimitiveKind && HasFillAccentColorTarget(_selectedComponentHost));

                // The outline box is shown only for primitives and the fill box only for fillable
                // primitives; the accent box stays visible and is merely disabled when not
                // applicable.
                OutlineMainColorCheckBox.Visibility = hasPrimitiveKind ? Visibility.Visible : Visibility.Collapsed;
                EnableFillCheckBox.Visibility = canFillPrimitive ? Visibility.Visible : Visibility.Collapsed;
                FillAccentMainColorCheckBox.Visibility = Visibility.Visible;

                OutlineMainColorCheckBox.IsEnabled = canMapStrokeColor;
                OutlineMainColorCheckBox.IsChecked = canMapStrokeColor && state.OutlineFollowsMainColor;
                EnableFillCheckBox.IsEnabled = canFillPrimitive;
                EnableFillCheckBox.IsChecked = canFillPrimitive && state.FillEnabled;
                // For a fillable primitive, the accent box can be edited only while fill is
                // enabled. Its IsChecked still reflects the stored flag, so the user can see the
                // saved choice while it is disabled.
                FillAccentMainColorCheckBox.IsEnabled = canMapGradientAccent && (!canFillPrimitive || state.FillEnabled);
                FillAccentMainColorCheckBox.IsChecked = canMapGradientAccent && state.FillAccentFollowsMainColor;
            }
            finally
            {
                _isUpdatingColorMappingUi = false;
            }
        }


        /// <summary>
        /// Moves the selected host within the list from GetOrderedComponentHosts, then
        /// NormalizeComponentZIndices rewrites the z-indices from the new list order. Nothing
        /// changes when there is no selection, the host is not in the list, or it is already at the
        /// target.
        /// </summary>
        private void ChangeSelectedComponentLayer(ComponentLayerAction action)
        {
            if (_selectedComponentHost == null)
            {
                return;
            }

            var hosts = GetOrderedComponentHosts();
            var currentIndex = hosts.IndexOf(_selectedComponentHost);
            if (currentIndex < 0)
            {
                return;
            }

            // Example with 4 hosts and the current index 1: SendBackward gives 0, BringForward
            // gives 2, BringToFront gives 3. An unknown action keeps the index, which triggers the
            // early return.
            var targetIndex = action switch
            {
                ComponentLayerAction.SendToBack => 0,
                ComponentLayerAction.SendBackward => Math.Max(0, currentIndex - 1),
                ComponentLayerAction.BringForward => Math.Min(hosts.Count - 1, currentIndex + 1),
                ComponentLayerAction.BringToFront => hosts.Count - 1,
                _ => currentIndex
            };

            if (targetIndex == currentIndex)
            {
                return;
            }

            var host = _selectedComponentHost;
            // Insert uses an index into the list after the removal. For [a,b,c,d] with b moved
            // forward, removing b gives [a,c,d], and inserting at 2 gives [a,c,b,d]. For
            // BringToFront, index Count-1 appends at the end.
            hosts.RemoveAt(currentIndex);
            hosts.Insert(targetIndex, host);
            NormalizeComponentZIndices(hosts);
            MarkSymbolDirty();
        }

        /// <summary>
        /// Shared handler for all three colour-mapping checkboxes. It does nothing while the UI is
        /// being filled programmatically or when no host with a state is selected.
        /// </summary>
        private void ColorMappingCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingColorMappingUi || _selectedComponentHost == null)
            {
                return;
            }

            if (!_componentTransformStates.TryGetValue(_selectedComponentHost, out var state))
            {
                return;
            }

            SymbolElementKind primitiveKind = SymbolElementKind.XamlComponent;
            var hasPrimitiveKind = _selectedComponentHost.Tag is string primitiveSource &&
                                   TryGetPrimitiveKind(primitiveSource, out primitiveKind);
            var canFillPrimitive = hasPrimitiveKind && IsFillablePrimitiveKind(primitiveKind);

            // The outline flag is written only for primitives and the fill flag only for fillable
            // primitives, so a hidden or disabled box never overwrites those stored values. The
            // accent flag is always written.
            if (hasPrimitiveKind)
            {
                state.OutlineFollowsMainColor = OutlineMainColorCheckBox.IsChecked == true;
            }

            state.FillAccentFollowsMainColor = FillAccentMainColorCheckBox.IsChecked == true;
            if (canFillPrimitive)
            {
                state.FillEnabled = EnableFillCheckBox.IsChecked == true;
            }

            ApplyComponentColorMapping(_selectedComponentHost);
            // The UI is re-read after applying because a change to FillEnabled decides whether the
            // accent box is enabled.
            UpdateComponentColorMappingUi();
            MarkSymbolDirty();
        }

        private void RotateLeftButton_Click(object sender, RoutedEventArgs e)
        {
            // Negative deltas are normalised to 0–359 inside RotateSelectedComponent.
            RotateSelectedComponent(-90);
        }

        private void RotateRightButton_Click(object sender, RoutedEventArgs e)
        {
            RotateSelectedComponent(90);
        }

        /// <summary>
        /// A flip only toggles a state flag and reapplies the transform; unlike rotation, it leaves
        /// the host size and position unchanged.
        /// </summary>
        private void FlipHorizontalButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedComponentHost == null || !_componentTransformStates.TryGetValue(_selectedComponentHost, out var state))
            {
                return;
            }

            state.FlipHorizontal = !state.FlipHorizontal;
            ApplyComponentTransform(_selectedComponentHost);
            MarkSymbolDirty();
        }

        private void FlipVerticalButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedComponentHost == null || !_componentTransformStates.TryGetValue(_selectedComponentHost, out var state))
            {
                return;
            }

            state.FlipVertical = !state.FlipVertical;
            ApplyComponentTransform(_selectedComponentHost);
            MarkSymbolDirty();
        }

        private void SendToBackButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeSelectedComponentLayer(ComponentLayerAction.SendToBack);
        }

        private void SendBackwardButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeSelectedComponentLayer(ComponentLayerAction.SendBackward);
        }

        private void BringForwardButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeSelectedComponentLayer(ComponentLayerAction.BringForward);
        }

        private void BringToFrontButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeSelectedComponentLayer(ComponentLayerAction.BringToFront);
        }

        /// <summary>
        /// A quarter turn swaps the host's layout width and height while keeping its centre. The
        /// turn is refused when the swapped size would not fit the canvas, with a 0.0001 tolerance
        /// for floating-point noise.
        /// </summary>
        private void RotateSelectedComponent(int deltaAngle)
        {
            if (_selectedComponentHost == null || !_componentTransformStates.TryGetValue(_selectedComponentHost, out var state))
            {
                return;
            }

            var host = _selectedComponentHost;
            var oldWidth = host.Width;
            var oldHeight = host.Height;
            var newWidth = oldHeight;
            var newHeight = oldWidth;
            // Example: a 200x100 host on a canvas 150 high would become 100x200 after turning, so
            // the message is shown and nothing changes.
            if (newWidth > SymbolCanvas.Width + 0.0001 || newHeight > SymbolCanvas.Height + 0.0001)
            {
                MessageBox.Show(this,
                    "The rotated element would not fit inside the canvas. Resize it smaller first.",
                    "Rotate Element",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Canvas.GetLeft/GetTop return NaN when the attached property was never set, so 0 is
            // used in that case.
            var left = Canvas.GetLeft(host);
            var top = Canvas.GetTop(host);
            if (double.IsNaN(left))
            {
                left = 0d;
            }

            if (double.IsNaN(top))
            {
                top = 0d;
            }

            // The centre is taken before resizing so the element turns about its own centre
            // instead of its top-left corner.
            var oldCenter = new Point(left + oldWidth / 2d, top + oldHeight / 2d);

            // C# % keeps the sign of the dividend: 0 - 90 gives -90 % 360 = -90, which the next
            // step turns into 270, and 270 + 90 gives 360 % 360 = 0.
            state.Rotation = (state.Rotation + deltaAngle) % 360;
            if (state.Rotation < 0)
            {
                state.Rotation += 360;
            }

            host.Width = newWidth;
            host.Height = newHeight;
            UpdateComponentVisualContainerSize(host);

            // Example: left 10, top 20, 100x40 has its centre at (60,40). The new 40x100 box would
            // start at (40,-10), and the clamp then pulls it back inside the canvas.
            var clamped = ClampComponentPosition(oldCenter.X - newWidth / 2d, oldCenter.Y - newHeight / 2d, newWidth, newHeight);
            Canvas.SetLeft(host, clamped.X);
            Canvas.SetTop(host, clamped.Y);

            // The transform is applied after the size and position change, so the chrome and size
            // UI read the final layout.
            ApplyComponentTransform(host);
            UpdateComponentSelectionChrome();
            UpdateComponentSizeUi();
            MarkSymbolDirty();
        }

        /// <summary>
        /// Builds the selection chrome once and adds it to SymbolCanvas; later calls return at
        /// once. The border does not take hit tests, so clicks pass through to the components, and
        /// z-indices 9500 and 9600 keep the handle above the border and both above normal content.
        /// </summary>
        private void EnsureComponentSelectionChrome()
        {
            if (_componentSelectionBorder != null)
            {
                return;
            }

            _componentSelectionBorder = new Rectangle
            {
                Stroke = Brushes.Orange,
                StrokeThickness = 1,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(_componentSelectionBorder, 9500);
            SymbolCanvas.Children.Add(_componentSelectionBorder);

            _componentResizeHandle = new Thumb
            {
                Width = 6,
                Height = 6,
                Background = Brushes.Orange,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Template = CreateOrangeResizeHandleTemplate(),
                Cursor = Cursors.SizeNWSE,
                Focusable = false
            };
            // DragStarted records the grab offset and line anchor, DragDelta resizes using them,
            // and DragCompleted clears line mode.
            _componentResizeHandle.DragStarted += ComponentResizeHandle_DragStarted;
            _componentResizeHandle.DragDelta += ResizeHandle_DragDelta;
            _componentResizeHandle.DragCompleted += ComponentResizeHandle_DragCompleted;
            Panel.SetZIndex(_componentResizeHandle, 9600);
            SymbolCanvas.Children.Add(_componentResizeHandle);
        }

        private void ComponentResizeHandle_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Line mode is cleared so the next drag decides again whether the host is a line.
            _isResizingLine = false;
            UpdateComponentSelectionChrome();
        }

        /// <summary>
        /// Records the offset between the cursor and the point the handle stands for. DragDelta
        /// subtracts this offset so the grabbed spot stays under the cursor instead of the corner
        /// jumping to it.
        /// </summary>
        private void ComponentResizeHandle_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (_selectedComponentHost == null)
            {
                _componentResizeMouseOffset = new Vector(0, 0);
                _isResizingLine = false;
                return;
            }

            var host = _selectedComponentHost;
            // For lines, the handle is the moving endpoint and the anchor is the fixed end;
            // ResizeLineHost measures from the stored anchor.
            if (IsLineHost(host) && TryGetLineResizePoints(host, out var lineHandlePoint, out var anchorPoint))
            {
                _isResizingLine = true;
                _componentResizeMouseOffset = Mouse.GetPosition(SymbolCanvas) - lineHandlePoint;
                _lineResizeAnchorPoint = anchorPoint;
                return;
            }

            _isResizingLine = false;
            var left = Canvas.GetLeft(host);
            var top = Canvas.GetTop(host);

            if (double.IsNaN(left))
            {
                left = 0d;
            }

            if (double.IsNaN(top))
            {
                top = 0d;
            }

            // Other hosts are resized from the bottom-right corner of their layout box. Example:
            // left 40, top 20, size 100x60 gives (140,80), and a mouse at (143,82) gives an offset
            // of (3,2).
            var handlePoint = new Point(left + host.Width, top + host.Height);
            var currentMousePos = Mouse.GetPosition(SymbolCanvas);
            _componentResizeMouseOffset = currentMousePos - handlePoint;
        }

        /// <summary>
        /// Places the border and the 6x6 handle around the selected host, using canvas points
        /// translated from the host so that rotation and flips are followed. It returns early until
        /// EnsureComponentSelectionChrome has created both.
        /// </summary>
        private void UpdateComponentSelectionChrome()
        {
            if (_selectedComponentHost == null || _componentSelectionBorder == null || _componentResizeHandle == null)
            {
                return;
            }

            var host = _selectedComponentHost;
            // Forces layout so ActualWidth/ActualHeight and TranslatePoint reflect size or
            // position changes made earlier in the same handler.
            host.UpdateLayout();

            var hostWidth = host.ActualWidth > 0 ? host.ActualWidth : host.Width;
            var hostHeight = host.ActualHeight > 0 ? host.ActualHeight : host.Height;
            var center = host.TranslatePoint(new Point(hostWidth / 2d, hostHeight / 2d), SymbolCanvas);

            // The border is 1 unit larger on each side and centred on the host. Example: a 100x50
            // host centred at (90,45) gets a 102x52 border at (39,19).
            var selectionWidth = hostWidth + 2;
            var selectionHeight = hostHeight + 2;
            Canvas.SetLeft(_componentSelectionBorder, center.X - selectionWidth / 2d);
            Canvas.SetTop(_componentSelectionBorder, center.Y - selectionHeight / 2d);
            _componentSelectionBorder.Width = selectionWidth;
            _componentSelectionBorder.Height = selectionHeight;

            // For lines, the handle is centred on the moving endpoint (-3 is half its size). The
            // cursor follows the direction from the anchor: horizontal gives WE, vertical gives
            // NS, and for diagonals opposite signs of dx and dy give NESW while equal signs give
            // NWSE.
            if (IsLineHost(host) && TryGetLineResizePoints(host, out var handlePoint, out var anchorPoint))
            {
                Canvas.SetLeft(_componentResizeHandle, handlePoint.X - 3d);
                Canvas.SetTop(_componentResizeHandle, handlePoint.Y - 3d);
                var deltaX = handlePoint.X - anchorPoint.X;
                var deltaY = handlePoint.Y - anchorPoint.Y;
                if (Math.Abs(deltaY) < 0.0001)
                {
                    _componentResizeHandle.Cursor = Cursors.SizeWE;
                    return;
                }

                if (Math.Abs(deltaX) < 0.0001)
                {
                    _componentResizeHandle.Cursor = Cursors.SizeNS;
                    return;
                }

                _componentResizeHandle.Cursor = deltaX * deltaY < 0d ? Cursors.SizeNESW : Cursors.SizeNWSE;
                return;
            }

            // The point (w+1, h+1) in host coordinates is the border's outer corner; translating
            // it lets the handle follow the host's transform.
            var handlePointGeneral = host.TranslatePoint(new Point(hostWidth + 1d, hostHeight + 1d), SymbolCanvas);
            Canvas.SetLeft(_componentResizeHandle, handlePointGeneral.X - 3d);
            Canvas.SetTop(_componentResizeHandle, handlePointGeneral.Y - 3d);
            _componentResizeHandle.Cursor = Cursors.SizeNWSE;
        }

        /// <summary>
        /// Chooses a resize path. The line path is used only when DragStarted found line points and
        /// the host is still a line. Primitives grow by the Thumb's incremental changes, and XAML
        /// components follow the absolute mouse position minus the grab offset.
        /// </summary>
        private void ResizeHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (_selectedComponentHost == null || sender is not Thumb)
            {
                return;
            }

            var host = _selectedComponentHost;
            var left = Canvas.GetLeft(host);
            var top = Canvas.GetTop(host);

            if (double.IsNaN(left))
            {
                left = 0d;
            }

            if (double.IsNaN(top))
            {
                top = 0d;
            }

            if (_isResizingLine && IsLineHost(host))
            {
                ResizeLineHost(host);
            }
            else if (host.Tag is string primitiveSource && IsPrimitiveSource(primitiveSource))
            {
                ResizePrimitiveHost(host, left, top, e.HorizontalChange, e.VerticalChange);
            }
            else
            {
                ResizeXamlComponentHost(host, left, top);
            }

            UpdateComponentSelectionChrome();
            UpdateComponentSizeUi();
            MarkSymbolDirty();
        }

        /// <summary>
        /// Returns delta unchanged when its size reaches the minimum; otherwise it returns plus or
        /// minus minimum. The sign comes from delta, or for zero, from whether there is room after
        /// the anchor. The sign is then flipped if the end would leave 0..maximum. Example: anchor
        /// 95, maximum 100, minimum 10, delta 3 gives direction +1, but 105 &gt; 100, so the result
        /// is -10.
        /// </summary>
        private static double EnsureLineResizeDelta(double delta, double anchor, double maximum, double minimum)
        {
            if (Math.Abs(delta) >= minimum)
            {
                return delta;
            }

            var direction = delta < 0d ? -1d : delta > 0d ? 1d : (anchor + minimum <= maximum ? 1d : -1d);

            if (direction > 0 && anchor + minimum > maximum)
            {
                direction = -1d;
            }

            if (direction < 0 && anchor - minimum < 0)
            {
                direction = 1d;
            }

            return direction * minimum;
        }

        /// <summary>
        /// Moves the line's free end to the cursor (grab offset removed, snapped, clamped to the
        /// canvas) and rebuilds the host's bounding box from the anchor. A nearly flat drag becomes
        /// a horizontal line, a nearly upright one becomes vertical, and anything else a diagonal.
        /// </summary>
        private void ResizeLineHost(Grid host)
        {
            var snappedPoint = Mouse.GetPosition(SymbolCanvas) - _componentResizeMouseOffset;
            if (IsSnapEnabled)
            {
                snappedPoint = new Point(SnapToCell(snappedPoint.X), SnapToCell(snappedPoint.Y));
            }

            snappedPoint.X = Math.Max(0d, Math.Min(snappedPoint.X, SymbolCanvas.Width));
            snappedPoint.Y = Math.Max(0d, Math.Min(snappedPoint.Y, SymbolCanvas.Height));

            var minimumSize = MinimumLineComponentSize;
            var deltaX = snappedPoint.X - _lineResizeAnchorPoint.X;
            var deltaY = snappedPoint.Y - _lineResizeAnchorPoint.Y;
            // A row of near-equal Y values is tested first, so a drag small in both axes is
            // treated as horizontal. Example: anchor (100,100) and a point (160, 100+d) with d
            // below the minimum m gives a box at left 100, top 100-m/2, width 60, height m.
            var horizontalOrientation = Math.Abs(deltaY) < minimumSize;
            var verticalOrientation = !horizontalOrientation && Math.Abs(deltaX) < minimumSize;
            double left;
            double top;
            double width;
            double height;

            if (horizontalOrientation)
            {
                deltaX = EnsureLineResizeDelta(deltaX, _lineResizeAnchorPoint.X, SymbolCanvas.Width, minimumSize);
                // The free end is projected onto the anchor's row, dropping small vertical drift;
                // the box keeps height m centred on that row so the line stays grabbable.
                snappedPoint = new Point(_lineResizeAnchorPoint.X + deltaX, _lineResizeAnchorPoint.Y);
                left = Math.Min(_lineResizeAnchorPoint.X, snappedPoint.X);
                top = _lineResizeAnchorPoint.Y - minimumSize / 2d;
                width = Math.Abs(deltaX);
                height = minimumSize;
            }
            else if (verticalOrientation)
            {
                // Same as the horizontal case with the axes swapped: the free end is put on the
                // anchor's column, and the box has width m centred on it.
                deltaY = EnsureLineResizeDelta(deltaY, _lineResizeAnchorPoint.Y, SymbolCanvas.Height, minimumSize);
                snappedPoint = new Point(_lineResizeAnchorPoint.X, _lineResizeAnchorPoint.Y + deltaY);
                left = _lineResizeAnchorPoint.X - minimumSize / 2d;
                top = Math.Min(_lineResizeAnchorPoint.Y, snappedPoint.Y);
                width = minimumSize;
                height = Math.Abs(deltaY);
            }
            else
            {
                // Each axis is forced to at least the minimum so a diagonal never collapses into a
                // box thinner than the handle can grab.
                deltaX = EnsureLineResizeDelta(deltaX, _lineResizeAnchorPoint.X, SymbolCanvas.Width, minimumSize);
                deltaY = EnsureLineResizeDelta(deltaY, _lineResizeAnchorPoint.Y, SymbolCanvas.Height, minimumSize);
                snappedPoint = new Point(_lineResizeAnchorPoint.X + deltaX, _lineResizeAnchorPoint.Y + deltaY);
                left = Math.Min(_lineResizeAnchorPoint.X, snappedPoint.X);
                top = Math.Min(_lineResizeAnchorPoint.Y, snappedPoint.Y);
                width = Math.Abs(deltaX);
                height = Math.Abs(deltaY);
            }

            host.Width = width;
            host.Height = height;
            Canvas.SetLeft(host, left);
            Canvas.SetTop(host, top);
            UpdateComponentVisualContainerSize(host);
            // The signs of the deltas say on which side of the anchor the free end lies, letting
            // the visual draw the line between the correct corners.
            SetLineHandleCorner(host, deltaX > 0, deltaY > 0);
            UpdatePrimitiveVisual(host);
        }

        /// <summary>
        /// Grows the primitive by the Thumb's incremental change. Lines have a floor of
        /// MinimumLineComponentSize and other primitives a floor of 2. With snap on, non-line sizes
        /// are rounded to the 20 grid with 20 as the smallest.
        /// </summary>
        private void ResizePrimitiveHost(Grid host, double left, double top, double horizontalChange, double verticalChange)
        {
            var isLinePrimitive = host.Tag is string primitiveSource
                                  && TryGetPrimitiveKind(primitiveSource, out var primitiveKind)
                                  && primitiveKind == SymbolElementKind.Line;
            var minimumSize = isLinePrimitive ? MinimumLineComponentSize : 2d;
            var requestedMinimumSize = IsSnapEnabled && !isLinePrimitive ? 20d : 2d;
            var requestedWidth = Math.Max(requestedMinimumSize, host.Width + horizontalChange);
            var requestedHeight = Math.Max(requestedMinimumSize, host.Height + verticalChange);

            if (IsSnapEnabled)
            {
                // Example: width 100 plus a change of 13 gives 113, and 113/20 = 5.65 rounds to 6,
                // so the width becomes 120.
                requestedWidth = isLinePrimitive
                    ? Math.Max(MinimumLineComponentSize, SnapToCell(requestedWidth))
                    : Math.Max(20d, SnapToCell(requestedWidth));
                requestedHeight = isLinePrimitive
                    ? Math.Max(MinimumLineComponentSize, SnapToCell(requestedHeight))
                    : Math.Max(20d, SnapToCell(requestedHeight));
            }

            // The size is capped by the space right of and below the host's top-left. The outer
            // Math.Max lets minimumSize win even where less space remains. Example: left 300 on a
            // 400 canvas turns 120 into 100.
            host.Width = Math.Max(minimumSize, Math.Min(requestedWidth, SymbolCanvas.Width - left));
            host.Height = Math.Max(minimumSize, Math.Min(requestedHeight, SymbolCanvas.Height - top));
            UpdateComponentVisualContainerSize(host);
            UpdatePrimitiveVisual(host);
        }

        /// <summary>
        /// Sets the size so the bottom-right corner follows the cursor minus the grab offset stored
        /// at DragStarted. The size is clamped to the canvas, snapped, then clamped again, because
        /// snapping can round past the edge.
        /// </summary>
        private void ResizeXamlComponentHost(Grid host, double left, double top)
        {
            var mousePos = Mouse.GetPosition(SymbolCanvas);
            var adjustedMousePos = new Point(
                mousePos.X - _componentResizeMouseOffset.X,
                mousePos.Y - _componentResizeMouseOffset.Y);

            var newWidth = adjustedMousePos.X - left;
            var newHeight = adjustedMousePos.Y - top;

            var minimumSize = IsSnapEnabled ? 20d : 2d;
            // The caps are at least minimumSize so the Min/Max pair cannot invert when the host
            // starts near the right or bottom edge.
            var maxWidth = Math.Max(minimumSize, SymbolCanvas.Width - left);
            var maxHeight = Math.Max(minimumSize, SymbolCanvas.Height - top);

            newWidth = Math.Max(minimumSize, Math.Min(newWidth, maxWidth));
            newHeight = Math.Max(minimumSize, Math.Min(newHeight, maxHeight));

            if (IsSnapEnabled)
            {
                // Example: left 0 on a 390-wide canvas with a cursor at 395 is clamped to 390.
                // 390/20 = 19.5 rounds half-to-even to 20, giving 400, and the next lines cap it
                // at 390 again.
                newWidth = Math.Max(minimumSize, SnapToCell(newWidth));
                newHeight = Math.Max(minimumSize, SnapToCell(newHeight));
                newWidth = Math.Min(newWidth, maxWidth);
                newHeight = Math.Min(newHeight, maxHeight);
            }

            host.Width = newWidth;
            host.Height = newHeight;
            UpdateComponentVisualContainerSize(host);
        }

        /// <summary>
        /// Replaces the default Thumb visuals with a plain orange Border with no border line, so
        /// the handle is a solid 6x6 square.
        /// </summary>
        private static ControlTemplate CreateOrangeResizeHandleTemplate()
        {
            var template = new ControlTemplate(typeof(Thumb));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Orange);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Change events raised before the window has loaded are ignored. Turning snap on drops the
        /// current selection; turning it off leaves the selection as it is.
        /// </summary>
        private void SnapCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            if (SnapCheckBox.IsChecked == true && _selectedComponentHost != null)
            {
                ClearComponentSelection();
            }
        }

        /// <summary>
        /// Finds a component's size one dimension at a time. It uses its explicit Width/Height
        /// first, then for a Viewbox the child's explicit size, then the size measured with
        /// unlimited space, and finally 40. Example: a Viewbox with no size whose child is 64x32
        /// gives 64x32.
        /// </summary>
        private static Size GetComponentNaturalSize(FrameworkElement component)
        {
            var width = GetDefinedLength(component.Width);
            var height = GetDefinedLength(component.Height);

            if (component is Viewbox viewbox && viewbox.Child is FrameworkElement viewboxChild)
            {
                if (width <= 0)
                {
                    width = GetDefinedLength(viewboxChild.Width);
                }

                if (height <= 0)
                {
                    height = GetDefinedLength(viewboxChild.Height);
                }
            }

            // Measure fills DesiredSize. Infinite space lets the component report its
            // unconstrained size, not one limited by a parent.
            component.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            if (width <= 0)
            {
                width = component.DesiredSize.Width;
            }

            if (height <= 0)
            {
                height = component.DesiredSize.Height;
            }

            if (width <= 0)
            {
                width = 40;
            }

            if (height <= 0)
            {
                height = 40;
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Maps NaN (Auto), infinity and non-positive values to 0, which the callers read as "not
        /// defined".
        /// </summary>
        private static double GetDefinedLength(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0 ? 0 : value;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 20. Math.Round rounds halves to even by default: 47
        /// gives 40 and 51 gives 60, but 30 gives 40 and 50 also gives 40.
        /// </summary>
        private static double SnapToCell(double value)
        {
            return Math.Round(value / 20d) * 20d;
        }

        /// <summary>
        /// Snaps either the start edge or the end edge, whichever needs the smaller move, with ties
        /// going to the start. Example: position 47, size 30: the start snaps to 40 (a move of 7)
        /// and the end 77 snaps to 80, giving 50 (a move of 3), so 50 is returned.
        /// </summary>
        private static double SnapPositionByEdges(double position, double size)
        {
            var snappedStart = SnapToCell(position);
            var snappedEnd = SnapToCell(position + size) - size;
            return Math.Abs(position - snappedStart) <= Math.Abs(position - snappedEnd)
                ? snappedStart
                : snappedEnd;
        }

        private Point GetSnappedComponentPosition(double left, double top, double width, double height)
        {
            left = SnapPositionByEdges(left, width);
            top = SnapPositionByEdges(top, height);
            // Clamping runs after snapping so the box stays on the canvas, which can leave it off
            // the grid at an edge.
            return ClampComponentPosition(left, top, width, height);
        }

        /// <summary>
        /// Loads a component from an application pack resource and parses it with XamlReader after
        /// replacing its MainColor/MainBrush StaticResource references. Failures never throw: a
        /// missing resource, a root that is not a FrameworkElement, or any exception returns null
        /// with error set.
        /// </summary>
        private static FrameworkElement? LoadComponentXaml(string componentPath, out string? error)
        {
            error = null;

            try
            {
                // Leading slashes are trimmed so "/x.xaml" and "x.xaml" give the same pack URI.
                var stream = Application.GetResourceStream(new Uri("pack://application:,,,/" + componentPath.TrimStart('/'), UriKind.Absolute));
                if (stream == null)
                {
                    error = "Resource not found: " + componentPath;
                    return null;
                }

                using var reader = new StreamReader(stream.Stream);
                var xaml = reader.ReadToEnd();
                // Replace commonly used component MainColor and MainBrush references with a stable default for the dialog preview.
                xaml = Regex.Replace(xaml, "\\{StaticResource\\s+MainColor\\s*\\}", PreviewMainColorHex, RegexOptions.IgnoreCase);
                xaml = Regex.Replace(xaml, "\\{StaticResource\\s+MainBrush\\s*\\}", PreviewMainColorHex, RegexOptions.IgnoreCase);
                using var stringReader = new StringReader(xaml);
                using var xmlReader = XmlReader.Create(stringReader);
                // The as cast makes a root that is not a FrameworkElement come back as null,
                // reported below, instead of throwing.
                var root = XamlReader.Load(xmlReader) as FrameworkElement;
                if (root == null)
                {
                    error = "The root element is not a FrameworkElement: " + componentPath;
                    return null;
                }

                return root;
            }
            catch (Exception exc)
            {
                error = exc.Message;
                return null;
            }
        }

        private void EllipButton_Click(object sender, RoutedEventArgs e)
        {
            BeginEllipPlacement(EllipPlacementKind.General);
        }

        private void ShellEllipButton_Click(object sender, RoutedEventArgs e)
        {
            BeginEllipPlacement(EllipPlacementKind.Shell);
        }

        private void TubeEllipButton_Click(object sender, RoutedEventArgs e)
        {
            BeginEllipPlacement(EllipPlacementKind.Tube);
        }

        /// <summary>
        /// Starts placement mode for one ellip kind. It needs a visible design surface and room for
        /// another ellip of that kind. Pressing the active kind's button again cancels placement,
        /// while another kind cancels the current placement and starts the new one.
        /// </summary>
        private void BeginEllipPlacement(EllipPlacementKind placementKind)
        {
            if (DesignSurfaceBorder.Visibility != Visibility.Visible)
            {
                MessageBox.Show(this, "Create a symbol canvas first.", "Ellip", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!CanAddEllip(placementKind))
            {
                MessageBox.Show(this, GetEllipLimitMessage(placementKind), "Ellip", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_isEllipPlacementMode)
            {
                if (_activeEllipPlacementKind == placementKind)
                {
                    CancelEllipPlacement();
                    return;
                }

                CancelEllipPlacement();
            }

            _activeEllipPlacementKind = placementKind;
            _isEllipPlacementMode = true;
            // The last canvas point is cleared so the preview does not appear at a position from
            // an earlier placement.
            _currentEllipCanvasPoint = null;
            HighlightActiveEllipButton();
            // Mouse.OverrideCursor overrides the cursor for the whole application until it is
            // reset.
            Mouse.OverrideCursor = Cursors.Cross;
            EnsureEllipPreview();
        }
    }
}
