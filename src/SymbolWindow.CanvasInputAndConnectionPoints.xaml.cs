/*
 * Handles mouse and keyboard input on the symbol design canvas: placing connection points
 * ("ellips") on the canvas boundary, dragging placed points, moving the selected component, and
 * placing an armed component, plus the buttons and counters for connection points. The handlers
 * share mode state (_isEllipPlacementMode, _armedComponentPath, _movingEllip, _isMovingComponent),
 * and each handler checks these in a fixed priority order, so only one mode reacts to an event.
 * Placed points are stored by name in _ellipPositions, shifted by 20 from canvas coordinates, and
 * _ellipPlacementOrder records the order in which they were added so they can be removed
 * last-first. For the "hexr" type, points are split into a Shell side (elli01, elli02) and a Tube
 * side (elli03, elli04), and limits, colours and tooltips follow that split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// Returns 2 for types in ExactTwoEllipTypes, 4 for "hexr" (two per side), and
        /// MaximumEllipCount for any other type; a null type is looked up as an empty string.
        /// </summary>
        private int GetMaximumEllipCountForCurrentType()
        {
            if (ExactTwoEllipTypes.Contains(_currentSymbolType ?? string.Empty))
            {
                return 2;
            }

            if (string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            return MaximumEllipCount;
        }

        /// <summary>
        /// For "hexr" the limit is per side and is counted by fixed names, so the General kind is
        /// never allowed there; other types allow only General, and only while the total is below
        /// the type's cap. Example: with a cap of 2 and one point placed, 1 &lt; 2, so one more may
        /// be added.
        /// </summary>
        private bool CanAddEllip(EllipPlacementKind placementKind)
        {
            if (string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                return placementKind switch
                {
                    EllipPlacementKind.Shell => GetShellEllipCount() < 2,
                    EllipPlacementKind.Tube => GetTubeEllipCount() < 2,
                    _ => false,
                };
            }

            return placementKind == EllipPlacementKind.General &&
                _ellipPositions.Count < GetMaximumEllipCountForCurrentType();
        }

        /// <summary>
        /// Builds the text shown when CanAddEllip refuses; for "hexr" any kind other than Shell
        /// reports the Tube side.
        /// </summary>
        private string GetEllipLimitMessage(EllipPlacementKind placementKind)
        {
            if (string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                return placementKind == EllipPlacementKind.Shell
                    ? "Shell Side already has 2 connection points."
                    : "Tube Side already has 2 connection points.";
            }

            int maximum = GetMaximumEllipCountForCurrentType();
            return $"A maximum of {maximum} connection points can be placed.";
        }

        /// <summary>
        /// Shell points are recognised only by the names elli01 and elli02, so the result is 0 to 2
        /// whatever their positions.
        /// </summary>
        private int GetShellEllipCount()
        {
            int count = 0;
            if (_ellipPositions.ContainsKey("elli01"))
            {
                count++;
            }

            if (_ellipPositions.ContainsKey("elli02"))
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Tube points are recognised only by the names elli03 and elli04, mirroring
        /// GetShellEllipCount.
        /// </summary>
        private int GetTubeEllipCount()
        {
            int count = 0;
            if (_ellipPositions.ContainsKey("elli03"))
            {
                count++;
            }

            if (_ellipPositions.ContainsKey("elli04"))
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Clears all three buttons first so only one stays tinted; any kind other than Shell or
        /// Tube tints the general button.
        /// </summary>
        private void HighlightActiveEllipButton()
        {
            ClearEllipButtonHighlights();

            Button activeButton = _activeEllipPlacementKind switch
            {
                EllipPlacementKind.Shell => ShellEllipButton,
                EllipPlacementKind.Tube => TubeEllipButton,
                _ => EllipButton,
            };

            activeButton.Background = new SolidColorBrush(Color.FromRgb(214, 239, 255));
        }

        /// <summary>
        /// ClearValue removes the local brush, so each button falls back to its styled background.
        /// </summary>
        private void ClearEllipButtonHighlights()
        {
            EllipButton.ClearValue(Button.BackgroundProperty);
            ShellEllipButton.ClearValue(Button.BackgroundProperty);
            TubeEllipButton.ClearValue(Button.BackgroundProperty);
        }

        /// <summary>
        /// The colour comes from the active placement mode when the point is placed: Tube points
        /// are orange, and Shell and General points are blue.
        /// </summary>
        private Brush GetPlacedEllipBrush()
        {
            return _activeEllipPlacementKind == EllipPlacementKind.Tube
                ? new SolidColorBrush(Color.FromRgb(243, 156, 18))
                : new SolidColorBrush(Color.FromRgb(59, 155, 229));
        }

        /// <summary>
        /// Uses the active placement kind, so it fits only while placing; after a drag, the static
        /// overload is called with the kind derived from the point's name.
        /// </summary>
        private string GetPlacedEllipToolTip(Point savePoint)
        {
            return GetPlacedEllipToolTip(_activeEllipPlacementKind, savePoint);
        }

        /// <summary>
        /// Shows the saved position (canvas point plus 20), rounded to whole numbers; a point at
        /// canvas (0, 40) reads "(20, 60)".
        /// </summary>
        private static string GetPlacedEllipToolTip(EllipPlacementKind placementKind, Point savePoint)
        {
            string label = placementKind switch
            {
                EllipPlacementKind.Shell => "Shell Side",
                EllipPlacementKind.Tube => "Tube Side",
                _ => "Connection Point",
            };

            return $"{label}: ({savePoint.X:0}, {savePoint.Y:0})";
        }

        /// <summary>
        /// Serves four exclusive states in priority order: dragging a placed point, moving the
        /// selected component, previewing an armed component, then ellip placement mode. Each
        /// earlier branch returns, so later branches never run on the same move.
        /// </summary>
        private void SymbolCanvas_MouseMove(object sender, MouseEventArgs e)
        {

            // The drag continues only while the left button is held. The target must be a boundary
            // grid point not used by another point, and the dragged point's own entry is excluded
            // from that check.
            if (_movingEllip != null && e.LeftButton == MouseButtonState.Pressed)
            {
                Point mousePoint = e.GetPosition(SymbolCanvas);

                if (TryGetNearestOuterGridPoint(mousePoint, out Point outerGridPoint) &&
                    !IsEllipPointAlreadyUsed(outerGridPoint, _movingEllipName))
                {
                    // The recorded target is what SymbolCanvas_MouseLeftButtonUp commits; moving
                    // the shape here is only visual feedback.
                    _movingEllipTargetCanvasPoint = outerGridPoint;
                    MovePlacedEllip(_movingEllip, outerGridPoint);
                    _movingEllip.Opacity = 1.0;
                }
                else
                {
                    // An invalid target clears the pending drop, so releasing the button returns
                    // the point to its original position, and the point is dimmed as feedback.
                    _movingEllipTargetCanvasPoint = null;
                    _movingEllip.Opacity = 0.55;
                }

                return;
            }
            if (_isMovingComponent &&
                _selectedComponentHost != null &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentMousePoint = e.GetPosition(SymbolCanvas);
                Vector mouseDelta = currentMousePoint - _componentMoveMouseStart;

                // Movement of less than one unit on both axes is ignored, so a plain click on a
                // component neither moves it nor marks the symbol dirty. Once passed, the flag
                // stays set until the button is released.
                if (!_componentMoveThresholdPassed &&
                    (Math.Abs(mouseDelta.X) >= 1 || Math.Abs(mouseDelta.Y) >= 1))
                {
                    _componentMoveThresholdPassed = true;
                }

                if (_componentMoveThresholdPassed)
                {
                    Point movedPoint;

                    // Line hosts take their position from the raw mouse delta. Other hosts
                    // subtract the grab offset so they keep the same position relative to the
                    // cursor, then snap or clamp to the canvas.
                    if (IsLineHost(_selectedComponentHost))
                    {
                        movedPoint = GetLineHostMovePosition(mouseDelta, IsSnapEnabled);
                    }
                    else
                    {
                        double rawLeft = currentMousePoint.X - _componentMoveOffset.X;
                        double rawTop = currentMousePoint.Y - _componentMoveOffset.Y;

                        movedPoint = IsSnapEnabled
                            ? GetSnappedComponentPosition(
                                rawLeft,
                                rawTop,
                                _selectedComponentHost.Width,
                                _selectedComponentHost.Height)
                            : ClampComponentPosition(
                                rawLeft,
                                rawTop,
                                _selectedComponentHost.Width,
                                _selectedComponentHost.Height);
                    }

                    Canvas.SetLeft(_selectedComponentHost, movedPoint.X);
                    Canvas.SetTop(_selectedComponentHost, movedPoint.Y);
                    // Refreshes the selection chrome on every step so it follows the moved host.
                    UpdateComponentSelectionChrome();
                }

                return;
            }

            // While a component is armed, mouse movement only drives its drop preview.
            if (!string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                UpdateComponentDropPreview(
                    _armedComponentPath,
                    e.GetPosition(SymbolCanvas));
                return;
            }

            if (!_isEllipPlacementMode)
            {
                return;
            }

            // The preview ellipse is created on the first move in placement mode and removed again
            // by CancelEllipPlacement.
            EnsureEllipPreview();

            Point canvasMousePoint = e.GetPosition(SymbolCanvas);
            // The hint popup is placed relative to MainTabControl, so it needs the mouse position
            // in that control's coordinates rather than the canvas's.
            Point tabMousePoint = e.GetPosition(MainTabControl);

            if (TryGetNearestOuterGridPoint(canvasMousePoint, out Point gridPoint))
            {
                bool isAlreadyUsed = IsEllipPointAlreadyUsed(gridPoint);

                // An occupied grid point clears the pending click target, so a click there does
                // nothing, while the preview still snaps to it in red.
                _currentEllipCanvasPoint = isAlreadyUsed ? null : gridPoint;

                MoveEllipPreview(gridPoint);

                _ellipPreview!.Fill = isAlreadyUsed
                    ? System.Windows.Media.Brushes.OrangeRed
                    : System.Windows.Media.Brushes.LimeGreen;

                _ellipPreview!.Opacity = isAlreadyUsed ? 0.75 : 0.90;

                UpdateEllipPlacementHint(
                    tabMousePoint,
                    isAlreadyUsed
                        ? "This connection point is already in use."
                        : "Click to place the connection point.",
                    isAlreadyUsed
                        ? System.Windows.Media.Brushes.IndianRed
                        : System.Windows.Media.Brushes.SeaGreen);
            }
            else
            {
                // Away from the boundary, the preview follows the cursor clamped inside the canvas
                // and is shown grey, and no click target remains.
                _currentEllipCanvasPoint = null;

                Point clampedPoint = new Point(
                    Math.Max(0, Math.Min(canvasMousePoint.X, SymbolCanvas.Width)),
                    Math.Max(0, Math.Min(canvasMousePoint.Y, SymbolCanvas.Height)));

                MoveEllipPreview(clampedPoint);

                _ellipPreview!.Fill = System.Windows.Media.Brushes.Gray;
                _ellipPreview.Opacity = 0.45;

                UpdateEllipPlacementHint(
                    tabMousePoint,
                    "Connection points can only be placed on the symbol boundary.",
                    System.Windows.Media.Brushes.DimGray);
            }

            _ellipPreview!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Derives the side of an existing point from its name: for "hexr", elli01 and elli02 are
        /// Shell and any other name is Tube; every other type gets General.
        /// </summary>
        private EllipPlacementKind GetEllipPlacementKind(string ellipName)
        {
            if (!string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                return EllipPlacementKind.General;
            }

            return string.Equals(ellipName, "elli01", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ellipName, "elli02", StringComparison.OrdinalIgnoreCase)
                    ? EllipPlacementKind.Shell
                    : EllipPlacementKind.Tube;
        }

        /// <summary>
        /// Outside placement mode, clicks beyond the canvas bounds are ignored. Placement mode
        /// still takes them, because boundary points match within 5 units and can be clicked from
        /// just outside the edge.
        /// </summary>
        private void SymbolCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point clickPoint = e.GetPosition(SymbolCanvas);
            bool pointIsInsideCanvas =
                clickPoint.X >= 0 &&
                clickPoint.Y >= 0 &&
                clickPoint.X <= SymbolCanvas.Width &&
                clickPoint.Y <= SymbolCanvas.Height;

            if (!pointIsInsideCanvas && !_isEllipPlacementMode)
            {
                return;
            }

            // An armed component takes precedence. The component is disarmed only when
            // TryPlaceSymbolElement reports success, so a failed drop leaves it armed for another
            // click.
            if (!string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                e.Handled = true;
                string path = _armedComponentPath;

                bool didPlace = TryPlaceSymbolElement(path, clickPoint);
                if (didPlace)
                {
                    CancelComponentPlacement();
                }
                return;
            }

            // Outside placement mode, a click on the bare canvas (not on a child element) clears
            // the component selection.
            if (!_isEllipPlacementMode)
            {
                if (e.OriginalSource == SymbolCanvas)
                {
                    ClearComponentSelection();
                }

                return;
            }

            e.Handled = true;

            // The target is set only by the last mouse move onto a free boundary point, so any
            // other click is swallowed without effect.
            if (_currentEllipCanvasPoint == null)
            {
                return;
            }

            // When the limit is already reached, the user is told and placement mode ends.
            if (!CanAddEllip(_activeEllipPlacementKind))
            {
                System.Windows.MessageBox.Show(
                    this,
                    GetEllipLimitMessage(_activeEllipPlacementKind),
                    "Ellip",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                CancelEllipPlacement();
                return;
            }

            Point gridPoint = _currentEllipCanvasPoint.Value;

            // Checks occupancy again at click time, using the same rule as the mouse move that set
            // the target.
            if (IsEllipPointAlreadyUsed(gridPoint))
            {
                return;
            }

            // CanAddEllip has just confirmed room for the active kind before a name is chosen;
            // GetNextEllipName throws if no name is free.
            string ellipName = GetNextEllipName();

            // Saved positions are canvas points shifted by 20 on both axes, and every comparison
            // and tooltip applies the same shift; boundary point (0, 40) is saved as (20, 60).
            Point savePoint = new Point(gridPoint.X + 20, gridPoint.Y + 20);
            _ellipPositions[ellipName] = savePoint;
            // The order list is what RemoveLastEllipButton_Click pops from, so points are removed
            // newest first.
            _ellipPlacementOrder.Add(ellipName);

            // The Tag holds the name, which the drag handler and the remove-last lookup use to
            // find this shape; the tooltip shows the saved position.
            Ellipse placedEllip = new Ellipse
            {
                Name = ellipName,
                Width = EllipDiameter,
                Height = EllipDiameter,

                Fill = GetPlacedEllipBrush(),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1,

                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll,

                Tag = ellipName,
                ToolTip = GetPlacedEllipToolTip(savePoint)
            };

            // The preview handler sets Handled, so the canvas's bubbling left-button-down handler
            // does not also treat the press as a placement or deselect click.
            placedEllip.PreviewMouseLeftButtonDown += PlacedEllip_PreviewMouseLeftButtonDown;

            // The shape is offset by 5 from the grid point; PlacedEllip_PreviewMouseLeftButtonDown
            // adds the 5 back to recover the grid point.
            Canvas.SetLeft(placedEllip, gridPoint.X - 5);
            Canvas.SetTop(placedEllip, gridPoint.Y - 5);
            // Z-index 9000 draws placed points above children with lower z-index and below the
            // placement preview at 10000.
            Panel.SetZIndex(placedEllip, 9000);

            SymbolCanvas.Children.Add(placedEllip);

            _currentEllipCanvasPoint = null;
            UpdateConnectionPointUi();
            MarkSymbolDirty();

            // Placement mode ends on its own once the active kind reaches its limit; otherwise it
            // stays on for further clicks.
            if (!CanAddEllip(_activeEllipPlacementKind))
            {
                CancelEllipPlacement();
            }
        }
        /// <summary>
        /// Disarms the component, removes its drop preview, and restores the normal cursor.
        /// </summary>
        private void CancelComponentPlacement()
        {
            _armedComponentPath = null;
            RemoveComponentDropPreview();
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Starts dragging an existing point, but only when neither placement mode nor an armed
        /// component is active; in those modes the press is left to the placement logic.
        /// </summary>
        private void PlacedEllip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isEllipPlacementMode || !string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                return;
            }

            if (e.ChangedButton != MouseButton.Left ||
                sender is not Ellipse ellipse ||
                ellipse.Tag is not string ellipName)
            {
                return;
            }

            ClearComponentSelection();

            double left = Canvas.GetLeft(ellipse);
            double top = Canvas.GetTop(ellipse);

            // Canvas.GetLeft and GetTop return NaN when no position was set, which is treated as
            // 0.
            if (double.IsNaN(left))
            {
                left = 0;
            }

            if (double.IsNaN(top))
            {
                top = 0;
            }

            _movingEllip = ellipse;
            _movingEllipName = ellipName;

            // Adds back the 5 offset to get the grid point. The target starts at the original
            // point, so a click without movement commits the same position and changes nothing.
            _movingEllipOriginalCanvasPoint = new Point(left + 5, top + 5);
            _movingEllipTargetCanvasPoint = _movingEllipOriginalCanvasPoint;

            ellipse.Opacity = 0.75;

            // Capturing the mouse on the canvas keeps move and button-up events coming even when
            // the cursor leaves it, so the drag ends in SymbolCanvas_MouseLeftButtonUp or on
            // Escape.
            System.Windows.Input.Mouse.Capture(SymbolCanvas);
            e.Handled = true;
        }

        /// <summary>
        /// Places the shape 5 left of and above the grid point, matching the offset used when it
        /// was created.
        /// </summary>
        private static void MovePlacedEllip(Ellipse ellipse, Point canvasPoint)
        {
            Canvas.SetLeft(ellipse, canvasPoint.X - 5);
            Canvas.SetTop(ellipse, canvasPoint.Y - 5);
        }

        /// <summary>
        /// Clears all drag state and full opacity is restored. With restoreOriginalPosition, the
        /// shape returns to where the drag began. Capture is released only if the canvas holds it.
        /// </summary>
        private void CancelMovingEllip(bool restoreOriginalPosition)
        {
            if (_movingEllip != null)
            {
                if (restoreOriginalPosition)
                {
                    MovePlacedEllip(_movingEllip, _movingEllipOriginalCanvasPoint);
                }

                _movingEllip.Opacity = 1.0;
            }

            _movingEllip = null;
            _movingEllipName = null;
            _movingEllipTargetCanvasPoint = null;

            if (System.Windows.Input.Mouse.Captured == SymbolCanvas)
            {
                System.Windows.Input.Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Commits a drag by storing the new saved point and refreshing the tooltip. The symbol is
        /// marked dirty only when the stored value changed. If the last move was invalid, the
        /// target is null, nothing is stored, and the shape snaps back.
        /// </summary>
        private void SymbolCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_movingEllip != null)
            {
                bool changed = false;

                if (_movingEllipTargetCanvasPoint.HasValue &&
                    !string.IsNullOrWhiteSpace(_movingEllipName))
                {
                    Point gridPoint = _movingEllipTargetCanvasPoint.Value;
                    Point savePoint = new Point(gridPoint.X + 20, gridPoint.Y + 20);

                    // A name missing from _ellipPositions also counts as a change.
                    if (!_ellipPositions.TryGetValue(_movingEllipName, out Point oldPoint) ||
                        !NearlyEqual(oldPoint.X, savePoint.X) ||
                        !NearlyEqual(oldPoint.Y, savePoint.Y))
                    {
                        changed = true;
                    }

                    _ellipPositions[_movingEllipName] = savePoint;

                    MovePlacedEllip(_movingEllip, gridPoint);
                    EllipPlacementKind movedKind = GetEllipPlacementKind(_movingEllipName);
                    _movingEllip.ToolTip = GetPlacedEllipToolTip(movedKind, savePoint);
                }

                // A remaining target means the drop was committed, so the original position is
                // restored only when no target is left.
                CancelMovingEllip(restoreOriginalPosition: !_movingEllipTargetCanvasPoint.HasValue);
                if (changed)
                {
                    MarkSymbolDirty();
                }
                e.Handled = true;
                return;
            }
            // Ending a component move clears its flags, including the captured line geometry,
            // releases capture, and marks the symbol dirty only if the move threshold was passed.
            if (!_isMovingComponent)
            {
                return;
            }

            bool didMove = _componentMoveThresholdPassed;

            _isMovingComponent = false;
            _componentMoveThresholdPassed = false;
            _lineMoveGeometryCaptured = false;

            if (System.Windows.Input.Mouse.Captured == SymbolCanvas)
            {
                System.Windows.Input.Mouse.Capture(null);
            }

            if (didMove)
            {
                MarkSymbolDirty();
            }

            e.Handled = true;
        }

        /// <summary>
        /// A right click cancels an armed component first and otherwise leaves placement mode; in
        /// any other state it is not handled here.
        /// </summary>
        private void SymbolCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                e.Handled = true;
                CancelComponentPlacement();
                return;
            }
            if (!_isEllipPlacementMode)
            {
                return;
            }

            e.Handled = true;
            CancelEllipPlacement();
        }

        /// <summary>
        /// Leaving the canvas hides the preview and the hint and drops the click target, but
        /// placement mode stays on and the preview returns on the next move. An armed component
        /// loses its preview but stays armed.
        /// </summary>
        private void SymbolCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                RemoveComponentDropPreview();
            }
            if (_ellipPreview != null)
            {
                _ellipPreview.Visibility = Visibility.Collapsed;
            }

            HideEllipPlacementHint();
            _currentEllipCanvasPoint = null;
        }

        /// <summary>
        /// Delete removes the selected component unless focus is in a text box or combo box, where
        /// the key edits text. Escape cancels the innermost active state in order: a drag
        /// (restoring the point), placement mode, an armed component, and otherwise the selection.
        /// </summary>
        private void SymbolWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                IInputElement? focusedElement = System.Windows.Input.Keyboard.FocusedElement;

                bool typingTextBox =
                    focusedElement is TextBoxBase ||
                    focusedElement is ComboBox ||
                    focusedElement is ComboBoxItem;

                if (typingTextBox)
                {
                    return;
                }

                if (_selectedComponentHost != null)
                {
                    DeleteSelectedComponent();
                    e.Handled = true;
                }

                return;
            }
            if (e.Key != System.Windows.Input.Key.Escape)
            {
                return;
            }

            if (_movingEllip != null)
            {
                CancelMovingEllip(restoreOriginalPosition: true);
            }
            else if (_isEllipPlacementMode)
            {
                CancelEllipPlacement();
            }
            else if (!string.IsNullOrWhiteSpace(_armedComponentPath))
            {
                CancelComponentPlacement();
            }
            else
            {
                ClearComponentSelection();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Built once and reused until CancelEllipPlacement removes it. Hit testing is off, so the
        /// preview never takes clicks meant for the canvas or for points beneath it.
        /// </summary>
        private void EnsureEllipPreview()
        {
            if (_ellipPreview != null)
            {
                return;
            }

            _ellipPreview = new Ellipse
            {
                Width = EllipDiameter,
                Height = EllipDiameter,
                Fill = System.Windows.Media.Brushes.Gray,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1,
                Opacity = 0.45,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            Panel.SetZIndex(_ellipPreview, 10000);
            SymbolCanvas.Children.Add(_ellipPreview);
        }

        /// <summary>
        /// The popup and its text block are built once and then only opened and closed; it ignores
        /// hit testing so it cannot intercept the mouse.
        /// </summary>
        private void EnsureEllipPlacementHint()
        {
            if (_ellipPlacementHintPopup != null)
            {
                return;
            }

            _ellipPlacementHintText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 260
            };

            _ellipPlacementHintPopup = new Popup
            {
                PlacementTarget = MainTabControl,
                Placement = PlacementMode.RelativePoint,
                AllowsTransparency = true,
                StaysOpen = true,
                IsHitTestVisible = false,
                Child = new Border
                {
                    Padding = new Thickness(8, 5, 8, 5),
                    CornerRadius = new CornerRadius(4),
                    Background = System.Windows.Media.Brushes.DimGray,
                    Child = _ellipPlacementHintText
                }
            };
        }

        /// <summary>
        /// The position is in MainTabControl coordinates, and the 14-unit offset puts the hint
        /// below and to the right of the cursor. The Border background is replaced on each call to
        /// show the state.
        /// </summary>
        private void UpdateEllipPlacementHint(
            Point position,
            string text,
            System.Windows.Media.Brush background)
        {
            EnsureEllipPlacementHint();

            _ellipPlacementHintText!.Text = text;

            if (_ellipPlacementHintPopup!.Child is Border border)
            {
                border.Background = background;
            }

            _ellipPlacementHintPopup.HorizontalOffset = position.X + 14;
            _ellipPlacementHintPopup.VerticalOffset = position.Y + 14;
            _ellipPlacementHintPopup.IsOpen = true;
        }

        private void HideEllipPlacementHint()
        {
            if (_ellipPlacementHintPopup != null)
            {
                _ellipPlacementHintPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Does nothing before EnsureEllipPreview has created the preview; the 5 offset matches the
        /// placed shapes.
        /// </summary>
        private void MoveEllipPreview(Point point)
        {
            if (_ellipPreview == null)
            {
                return;
            }

            Canvas.SetLeft(_ellipPreview, point.X - 5);
            Canvas.SetTop(_ellipPreview, point.Y - 5);
        }

        /// <summary>
        /// Snaps the mouse to the 20-unit grid and clamps the result to the canvas. The result is
        /// accepted only on an outer edge and within 5 units of the cursor. Example: mouse (2, 41)
        /// snaps to (0, 40), lies on the left edge, and is 2.24 away, so it is accepted; mouse (3,
        /// 47) also snaps to (0, 40) but is 7.6 away, so it is rejected.
        /// </summary>
        private bool TryGetNearestOuterGridPoint(Point mousePoint, out Point gridPoint)
        {
            gridPoint = default;

            const double gridSize = 20;

            double snappedX = Math.Round(mousePoint.X / gridSize) * gridSize;
            double snappedY = Math.Round(mousePoint.Y / gridSize) * gridSize;

            // Clamping pulls snapped values past the edge back onto it, so points beyond the
            // canvas still register on the boundary lines.
            snappedX = Math.Max(0, Math.Min(snappedX, SymbolCanvas.Width));
            snappedY = Math.Max(0, Math.Min(snappedY, SymbolCanvas.Height));

            bool isOuterVerticalLine =
                NearlyEqual(snappedX, 0) || NearlyEqual(snappedX, SymbolCanvas.Width);

            bool isOuterHorizontalLine =
                NearlyEqual(snappedY, 0) || NearlyEqual(snappedY, SymbolCanvas.Height);

            if (!isOuterVerticalLine && !isOuterHorizontalLine)
            {
                return false;
            }

            double distanceX = mousePoint.X - snappedX;
            double distanceY = mousePoint.Y - snappedY;
            double distance = Math.Sqrt(distanceX * distanceX + distanceY * distanceY);

            if (distance > 5)
            {
                return false;
            }

            gridPoint = new Point(snappedX, snappedY);
            return true;
        }

        /// <summary>
        /// Compares in saved coordinates (canvas point plus 20). excludedEllipName lets a dragged
        /// point ignore its own entry, and null excludes nothing.
        /// </summary>
        private bool IsEllipPointAlreadyUsed(Point canvasPoint, string? excludedEllipName = null)
        {
            Point savePoint = new Point(
                canvasPoint.X + 20,
                canvasPoint.Y + 20);

            return _ellipPositions.Any(pair =>
                !string.Equals(pair.Key, excludedEllipName, StringComparison.OrdinalIgnoreCase) &&
                NearlyEqual(pair.Value.X, savePoint.X) &&
                NearlyEqual(pair.Value.Y, savePoint.Y));
        }

        /// <summary>
        /// For "hexr", returns the first free name on the active side, and throws when that side is
        /// full or the kind is General. Other types take the first free name from elli01 up to the
        /// cap, so removed names are reused: with elli01 and elli03 stored, the next name is
        /// elli02.
        /// </summary>
        private string GetNextEllipName()
        {
            if (string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                string[] candidates = _activeEllipPlacementKind switch
                {
                    EllipPlacementKind.Shell => new[] { "elli01", "elli02" },
                    EllipPlacementKind.Tube => new[] { "elli03", "elli04" },
                    _ => Array.Empty<string>(),
                };

                foreach (string candidate in candidates)
                {
                    if (!_ellipPositions.ContainsKey(candidate))
                    {
                        return candidate;
                    }
                }

                throw new InvalidOperationException(
                    "No available Heat Exchanger connection point remains.");
            }

            int maximumEllipCount = GetMaximumEllipCountForCurrentType();

            for (int index = 1; index <= maximumEllipCount; index++)
            {
                string ellipName = $"elli{index:00}";

                if (!_ellipPositions.ContainsKey(ellipName))
                {
                    return ellipName;
                }
            }

            throw new InvalidOperationException("No available Ellip name remains.");
        }

        /// <summary>
        /// Uses a tolerance of 1e-6, so grid coordinates built by division and rounding compare
        /// equal despite floating-point error.
        /// </summary>
        private static bool NearlyEqual(double first, double second)
        {
            return Math.Abs(first - second) < 0.000001;
        }

        /// <summary>
        /// Leaves placement mode, removes the preview so the next placement builds a fresh one,
        /// hides the hint, clears the button tints, and restores the cursor; it can be called when
        /// placement mode is already off.
        /// </summary>
        private void CancelEllipPlacement()
        {
            _isEllipPlacementMode = false;
            _currentEllipCanvasPoint = null;

            if (_ellipPreview != null)
            {
                SymbolCanvas.Children.Remove(_ellipPreview);
                _ellipPreview = null;
            }

            HideEllipPlacementHint();
            ClearEllipButtonHighlights();
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Leaves placement mode first, then removes the newest point from the order list, from the
        /// position map, and from the canvas. The shape is found by its Tag, ignoring case. An
        /// empty list changes nothing.
        /// </summary>
        private void RemoveLastEllipButton_Click(object sender, RoutedEventArgs e)
        {
            CancelEllipPlacement();

            if (_ellipPlacementOrder.Count == 0)
            {
                return;
            }

            string ellipName =
                _ellipPlacementOrder[^1];

            _ellipPlacementOrder.RemoveAt(
                _ellipPlacementOrder.Count - 1);

            _ellipPositions.Remove(ellipName);

            Ellipse? placedEllip =
                SymbolCanvas.Children
                    .OfType<Ellipse>()
                    .FirstOrDefault(item =>
                        string.Equals(
                            item.Tag as string,
                            ellipName,
                            StringComparison.OrdinalIgnoreCase));

            if (placedEllip != null)
            {
                SymbolCanvas.Children.Remove(placedEllip);
            }

            UpdateConnectionPointUi();
            MarkSymbolDirty();
        }

        /// <summary>
        /// Shows either the general panel or the "hexr" panel, and only while the design surface is
        /// visible. Add and remove buttons are disabled once a symbol id exists, when the surface
        /// is hidden, or at the limit. Types in VariableEllipTypes also show a minimum of 2.
        /// </summary>
        private void UpdateConnectionPointUi()
        {
            bool designSurfaceVisible =
                DesignSurfaceBorder.Visibility == Visibility.Visible;

            bool connectionPointsLocked =
                !string.IsNullOrWhiteSpace(_currentSymbolId);

            bool isHeatExchanger =
                string.Equals(
                    _currentSymbolType,
                    "hexr",
                    StringComparison.OrdinalIgnoreCase);

            GeneralEllipPanel.Visibility =
                designSurfaceVisible && !isHeatExchanger
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            HexrEllipPanel.Visibility =
                designSurfaceVisible && isHeatExchanger
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            if (isHeatExchanger)
            {
                int shellCount = GetShellEllipCount();
                int tubeCount = GetTubeEllipCount();

                ShellEllipCountText.Text = $"Shell: {shellCount} / 2";
                TubeEllipCountText.Text = $"Tube: {tubeCount} / 2";

                ShellEllipButton.IsEnabled =
                    designSurfaceVisible &&
                    !connectionPointsLocked &&
                    shellCount < 2;

                TubeEllipButton.IsEnabled =
                    designSurfaceVisible &&
                    !connectionPointsLocked &&
                    tubeCount < 2;
            }
            else
            {
                int maximumEllipCount =
                    GetMaximumEllipCountForCurrentType();

                string minimumText =
                    VariableEllipTypes.Contains(_currentSymbolType ?? string.Empty)
                        ? "  (minimum 2)"
                        : string.Empty;

                EllipCountText.Text =
                    $"Placed: {_ellipPositions.Count} / {maximumEllipCount}{minimumText}";

                EllipButton.IsEnabled =
                    designSurfaceVisible &&
                    !connectionPointsLocked &&
                    _ellipPositions.Count < maximumEllipCount;
            }

            RemoveLastEllipButton.IsEnabled =
                designSurfaceVisible &&
                !connectionPointsLocked &&
                _ellipPlacementOrder.Count > 0;
        }
    }
}
