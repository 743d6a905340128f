/*
 * Moves existing flowsheet shapes, drops new palette shapes and decides which items a CAD-style
 * rubber-band selection picks. During a drag, FlowSheet_DragOver validates the drag data, draws
 * the preview and stores isDropAllowed and lastPreviewPosition. FlowSheet_Drop reads those two
 * values, then either hands an existing shape to CommitExistingShapeMove or builds a new
 * DrawingItem from the palette. Both move commits write new coordinates into the item's Data
 * slots, rebuild the UI, rebind connector endpoints through RebindCurrentMoveEndpoints and reroute
 * pipes, restoring the backup if rerouting fails. The selection helpers turn grids, framework
 * elements and connector paths into rectangles or point lists and test them in window or crossing
 * mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Xml;
using Fluent;
using OBLELIX.Models;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX;

public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
{

    /// <summary>
    /// Static palette-click state, shared across instances; a completed drop resets both fields
    /// together with clickedUserShapeId and the override cursor.
    /// </summary>
    public static bool isPaletteClickMode;
    public static string clickedShapeType;
    #region --- Shape drop into Flowsheet ---
    /// <summary>
    /// Shows the drop preview and decides whether a drop is allowed. Both "Shape" and "Icon" must
    /// be present. Both an existing shape and a palette item give Move, the effect both drags allow
    /// (an effect the drag does not allow is never dropped). A shape from another sheet, an
    /// unresolvable definition or an overlap disables the drop. The position recorded here is the
    /// one Drop later uses.
    /// </summary>
    private void FlowSheet_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Every DragOver leaves e.Handled true, so the default drag handling never runs on the
        // flowsheet.
        LogAutoCaller();

        // Applied only to the palette preview, which sits 20 units right and below the computed
        // preview position.
        const double previewOffset = 20.0;

        // Drags without both "Shape" and "Icon" fall through to the else branch, which hides the
        // preview and refuses the drop.
        if (e.Data.GetDataPresent("Shape") && e.Data.GetDataPresent("Icon"))
        {
            bool isFromExisting = e.Data.GetDataPresent("FromExisting");
            e.Effects = DragDropEffects.Move;

            string shapeType = e.Data.GetData("Shape") as string;
            // Present only for drags that start from a shape already on the canvas; palette drags
            // leave it null.
            UIElement originalElement = e.Data.GetDataPresent("OriginalElement")
                                        ? e.Data.GetData("OriginalElement") as UIElement
                                        : null;
            string userShapeId = e.Data.GetDataPresent("UserShapeId")
                                 ? e.Data.GetData("UserShapeId") as string
                                 : null;
            // When the drag data carries no user shape id, the id is read from the dragged item so
            // a user shape resolves to the same definition as the placed one.
            if (string.IsNullOrWhiteSpace(userShapeId)
                && originalElement is Grid draggedGridForSourceId
                && draggedGridForSourceId.Tag is DrawingItem draggedItemForSourceId)
            {
                TryGetDrawingItemUserShapeId(draggedItemForSourceId, out userShapeId);
            }

            // A shape tagged with another sheet id (compared ignoring case) is refused, which
            // keeps moves within the active sheet that CommitExistingShapeMove requires.
            if (isFromExisting && originalElement is Grid draggedGrid && draggedGrid.Tag is DrawingItem item
                && !string.Equals(item.SheetId, _activeFlowSheetId, StringComparison.OrdinalIgnoreCase))
            {
                // All three refusal paths set isDropAllowed to false, because Drop checks only
                // that flag and not the drag effect.
                e.Effects = DragDropEffects.None;
                isDropAllowed = false;
                PreviewImage.Visibility = Visibility.Hidden;
                e.Handled = true;
                return;
            }
            // Resolution needs a built-in shape type or a project user shape; without one there is
            // nothing to size or draw, so the drop is refused.
            if (!TryResolveShapeDefinition(shapeType, userShapeId, out ShapeDefinition sdAutoShape, out ProjectUserShape pusAutoPreview))
            {
                e.Effects = DragDropEffects.None;
                isDropAllowed = false;
                PreviewImage.Visibility = Visibility.Hidden;
                e.Handled = true;
                return;
            }
            // GeneratePreviewInfo gives the snapped top-left for the cursor and whether that spot
            // overlaps another item; the second value is discarded.
            var (previewPosition, _, overlaps) = GeneratePreviewInfo(shapeType, e.GetPosition(FlowSheet), originalElement, userShapeId: userShapeId);
            Grid originalDraggedGrid = null;
            if (isFromExisting && originalElement is Grid draggedGridForPreview && draggedGridForPreview.Tag is DrawingItem draggedItemForPreview)
            {
                // Looks up the grid now on the canvas that carries the very same DrawingItem
                // instance (reference equality on Tag), so the preview copies its current size and
                // transform.
                originalDraggedGrid = FlowSheet.Children.OfType<Grid>().FirstOrDefault(g => g.Tag == draggedItemForPreview);
            }

            // Connector text boxes stay disabled for the whole drag. Drop, its early-exit paths
            // and DragLeave re-enable them.
            foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = false;
            // Cleared first so a rotation copied during an earlier existing-shape drag does not
            // remain on a palette preview.
            PreviewImage.RenderTransform = null;
            if (originalDraggedGrid != null)
            {
                // The preview clone is built once per shape key and reused on later DragOver
                // events. Drop and DragLeave clear it so the next drag builds a fresh clone.
                string cacheKey = userShapeId ?? shapeType;
                // The clone is rebuilt only when the shape key changes or after Drop or DragLeave
                // has cleared the cache, so repeated DragOver events avoid a XAML round trip.
                if (cachedPreviewShapeId != cacheKey || cachedPreviewViewbox == null)
                {
                    var templateViewbox = originalDraggedGrid.Children.OfType<Viewbox>().FirstOrDefault();
                    if (templateViewbox != null)
                    {
                        // Saving to XAML and loading it back yields an independent copy; a WPF
                        // element can have only one parent, and the template viewbox must stay in
                        // the dragged grid.
                        using (var stringReader = new StringReader(XamlWriter.Save(templateViewbox)))
                        using (var xmlReader = XmlReader.Create(stringReader))
                        {
                            cachedPreviewViewbox = (Viewbox)XamlReader.Load(xmlReader);
                            cachedPreviewShapeId = cacheKey;
                        }
                    }
                }

                PreviewImage.Width = originalDraggedGrid.Width;
                PreviewImage.Height = originalDraggedGrid.Height;
                PreviewImage.Child = cachedPreviewViewbox;

                // Copying the transform keeps the preview's rotation or flip the same as the shape
                // without sharing the original's transform object.
                PreviewImage.RenderTransform = originalDraggedGrid.RenderTransform?.Clone();
                PreviewImage.RenderTransformOrigin = originalDraggedGrid.RenderTransformOrigin;

                PreviewImage.Visibility = Visibility.Visible;

                if (originalDraggedGrid.Tag is DrawingItem draggedItem)
                {
                    // Slot 114 holds the offset from top-left to center as "x,y". Shape grids sit
                    // on the canvas at top-left plus this offset, as CommitGroupMove relies on
                    // when it subtracts it back, so the preview lines up with where the shape
                    // would land.
                    string[] centerTokens = draggedItem.Data[114].Split(',');
                    double originalCenterX = double.Parse(centerTokens[0]);
                    double originalCenterY = double.Parse(centerTokens[1]);

                    // 5000 keeps the preview above the flowsheet children that use lower
                    // z-indexes.
                    Panel.SetZIndex(PreviewImage, 5000);
                    double targetCenterX = previewPosition.X + originalCenterX;
                    double targetCenterY = previewPosition.Y + originalCenterY;
                    Canvas.SetLeft(PreviewImage, targetCenterX);
                    Canvas.SetTop(PreviewImage, targetCenterY);
                }
            }
            else
            if (TryLoadShapePreviewViewbox(sdAutoShape, pusAutoPreview, out Viewbox previewViewboxFromAuto, out _))
            {
                // Palette path: the loaded viewbox is forced to the definition size, and its child
                // is measured and arranged immediately so it has a layout before it first renders
                // inside PreviewImage.
                if (previewViewboxFromAuto != null)
                {
                    previewViewboxFromAuto.Width = sdAutoShape.Width;
                    previewViewboxFromAuto.Height = sdAutoShape.Height;

                    if (previewViewboxFromAuto.Child is FrameworkElement previewChild)
                    {
                        previewChild.Width = sdAutoShape.Width;
                        previewChild.Height = sdAutoShape.Height;
                        previewChild.Measure(new Size(sdAutoShape.Width, sdAutoShape.Height));
                        previewChild.Arrange(new Rect(0, 0, sdAutoShape.Width, sdAutoShape.Height));
                    }

                    PreviewImage.Width = sdAutoShape.Width;
                    PreviewImage.Height = sdAutoShape.Height;
                    PreviewImage.Child = previewViewboxFromAuto;
                    PreviewImage.Visibility = Visibility.Visible;
                    Canvas.SetLeft(PreviewImage, previewPosition.X + previewOffset);
                    Canvas.SetTop(PreviewImage, previewPosition.Y + previewOffset);
                }
            }
            // Shown even when no preview content was loaded in either branch; the empty
            // PreviewImage then stays invisible in practice.
            PreviewImage.Visibility = Visibility.Visible;
            // An overlapping position is never stored in lastPreviewPosition, and the false flag
            // stops Drop before that field is read.
            if (overlaps)
            {
                e.Effects = DragDropEffects.None;
                isDropAllowed = false;
            }
            else
            {
                isDropAllowed = true;
                lastPreviewPosition = previewPosition;
            }
        }
        else
        {
            e.Effects = DragDropEffects.None;
            // Passing null removes the selection adorner.
            UpdatePreviewBox(null); // Clear selection adorner
            PreviewImage.Visibility = Visibility.Hidden;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Reconnects each connector on the active sheet to the port ellipses of its start and end
    /// shapes after those shapes' grids were rebuilt. For the start (d = 0), the connector's slot
    /// 391 names the owning shape, and the port must be an ellipse named "elliN" with N in 1..20
    /// whose owner's slot N+2 equals "o" plus the connector id. For example, "elli3" is checked
    /// against Data[5]. The end works the same way with slot 392 and the "i" prefix. A binding
    /// changes only on exactly one match; zero or several matches leave the old ellipse in place.
    /// </summary>
    private void RebindCurrentMoveEndpoints()
    {
        // Only ellipses whose Tag is their own parent grid count as ports, which filters out other
        // ellipses inside a shape.
        var flowsheetShapeEllipses = FlowSheet.Children
            .OfType<Grid>()
            .Where(g => g.Tag is DrawingItem item && item.SheetId == _activeFlowSheetId)
            .SelectMany(g => g.Children.OfType<Ellipse>()
                .Where(e => e.Tag == g)
                .Select(e => (Owner: g.Tag as DrawingItem, Ellipse: e)))
            .ToArray();

        foreach (DrawingItem conn in AllItems.Where(i => i.SheetId == _activeFlowSheetId && IsConnectorItem(i)))
        {
            for (int d = 0; d < 2; d++)
            {
                string tag = conn.Data[d == 0 ? 391 : 392];
                string reference = (d == 0 ? "o" : "i") + conn.Data[2];
                var matches = flowsheetShapeEllipses
                    .Where(p => p.Owner.Data[2] == tag
                                && p.Ellipse.Name.StartsWith("elli", StringComparison.OrdinalIgnoreCase)
                                && int.TryParse(p.Ellipse.Name.Substring(4), out int idx)
                                && idx >= 1 && idx <= 20
                                && p.Owner.Data.Count > idx + 2
                                && p.Owner.Data[idx + 2] == reference)
                    .ToArray();
                if (matches.Length == 1)
                {
                    if (d == 0) conn.StartConnector = matches[0].Ellipse;
                    else conn.EndConnector = matches[0].Ellipse;
                }
            }
        }
    }

    /// <summary>
    /// Moves one shape to target (its new top-left) as a single undoable step. It throws if the
    /// shape cannot be moved on the active sheet. It returns false after rolling back when pipes
    /// cannot be rerouted, and true on success. Any exception restores the backup and is rethrown.
    /// The finally block rebinds endpoints and forces a layout, so connectors point at the ellipses
    /// that exist after either outcome.
    /// </summary>
    private bool CommitExistingShapeMove(Grid originalGrid, Point target, bool showWarning)
    {
        DrawingItem item = originalGrid.Tag as DrawingItem;
        if (item == null || item.SheetId != _activeFlowSheetId || !TryResolveShapeDefinition(item, out ShapeDefinition sd, out _))
        {
            throw new InvalidOperationException("The shape cannot be moved in the active sheet.");
        }

        // newTopLeftX/Y receive the values in slot 101 before it is overwritten, so target minus
        // them is the move delta.
        string[] oldTopLeftTokens = item.Data[101].Split(',');
        string[] centerTokens = item.Data[114].Split(',');
        double newTopLeftX = double.Parse(oldTopLeftTokens[0]);
        double newTopLeftY = double.Parse(oldTopLeftTokens[1]);
        double centerX = double.Parse(centerTokens[0]);
        double centerY = double.Parse(centerTokens[1]);

        // The backup is taken before any change so that RestoreBackup can undo both the data edits
        // and the rebuilt UI.
        BackUpBeforeDraw(item.Data[2]);

        try
        {
            // The grid is removed from the canvas and from the obstacle map before the data
            // changes, so the rebuild and routing do not see the shape at its old place.
            FlowSheet.Children.Remove(originalGrid);
            UnmarkShapeAsObstacle(originalGrid);
            item.Data[101] = $"{target.X:F2},{target.Y:F2}";
            item.Data[111] = $"{target.X + centerX:F2},{target.Y + centerY:F2}";
            // Slots 23..42 hold up to 20 connector points as "x,y" in invariant culture; each one
            // moves by the same delta. Example: old top-left 100,50, target 130,70, point 120,60
            // becomes "150.00,80.00". Blank or malformed slots are left untouched.
            for (int i = 23; i <= 42; i++)
            {
                if (!string.IsNullOrWhiteSpace(item.Data[i]))
                {
                    string[] connectorTokens = item.Data[i].Split(',');
                    if (connectorTokens.Length == 2
                        && double.TryParse(connectorTokens[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double connectorX)
                        && double.TryParse(connectorTokens[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double connectorY))
                    {
                        item.Data[i] = FormattableString.Invariant($"{connectorX + target.X - newTopLeftX:F2},{connectorY + target.Y - newTopLeftY:F2}");
                    }
                }
            }
            // Passing false rebuilds the UI for an existing item rather than adding a new one to
            // the item list.
            Grid box = AddOrUpdateShapeUI(item, sd, false);
            selectedElement = box;

            DelShapeLabel(item.Data[2]);
            AddShapeLabel(item.Data[2], false);

            RefreshPressureDataGrid(item.Data[2]);
            RefreshDataGrid(item.Data[2], false, true);
            // The rebinding must come before rerouting so that UpdateLinesAfterShapeMove works
            // from the ellipses of the new grid.
            RebindCurrentMoveEndpoints();

            bool rerouted = UpdateLinesAfterShapeMove(item.Data[2]);
            if (!rerouted)
            {
                RestoreBackup();
                if (showWarning)
                    MessageBox.Show("After moving the block, the pipe path could not be found. The block has been restored to its original position.",
                                    "Rerouting Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            Helpers.WinHelper.MarkDirty("Shape moved");
            UpdatePreviewBox(box);
            return true;
        }
        catch
        {
            RestoreBackup();
            throw;
        }
        finally
        {
            RebindCurrentMoveEndpoints();
            FlowSheet.UpdateLayout();
        }
    }

    /// <summary>
    /// Commits a group drag whose grids have already been moved on the canvas. Each item's Data is
    /// updated from the grid's current canvas position, then rerouting runs once for all rebuilt
    /// grids. On rerouting failure or any exception the whole group is rolled back with
    /// RestoreGroupBackup; on success the annotation geometry is saved and the group selection is
    /// cancelled.
    /// </summary>
    private bool CommitGroupMove(bool showWarning)
    {
        try
        {
            var updatedConnectorAnchors = new List<Grid>();
            foreach (Grid grid in groupedGrids)
            {
                if (grid.Tag is DrawingItem item)
                {
                    string[] centerTokens = item.Data[114].Split(',');
                    double w = double.Parse(centerTokens[0]);
                    double h = double.Parse(centerTokens[1]);

                    // The canvas position includes the slot-114 center offset, so subtracting it
                    // gives the top-left. Example: Canvas left 230, offset 30 gives newLeft 200;
                    // with an old left of 180 the delta is 20, and a connector point at x 190
                    // moves to 210.
                    double newLeft = Canvas.GetLeft(grid) - w;
                    double newTop = Canvas.GetTop(grid) - h;

                    string[] oldTopLeftTokens = item.Data[101].Split(',');
                    double oldLeft = double.Parse(oldTopLeftTokens[0]);
                    double oldTop = double.Parse(oldTopLeftTokens[1]);
                    double deltaX = newLeft - oldLeft;
                    double deltaY = newTop - oldTop;

                    item.Data[101] = $"{newLeft:F2},{newTop:F2}";
                    item.Data[111] = $"{newLeft + w:F2},{newTop + h:F2}";
                    for (int i = 23; i <= 42; i++)
                    {
                        // Unlike the single-shape move, this checks the slot index against
                        // Data.Count before reading.
                        if (i < item.Data.Count && !string.IsNullOrWhiteSpace(item.Data[i]))
                        {
                            string[] connectorTokens = item.Data[i].Split(',');
                            if (connectorTokens.Length == 2
                                && double.TryParse(connectorTokens[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double connectorX)
                                && double.TryParse(connectorTokens[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double connectorY))
                            {
                                item.Data[i] = FormattableString.Invariant($"{connectorX + deltaX:F2},{connectorY + deltaY:F2}");
                            }
                        }
                    }

                    FlowSheet.Children.Remove(grid);

                    Helpers.WinHelper.MarkDirty("Group Items Moved");

                    // Anchors and shapes are rebuilt by different routines; each rebuilt grid is
                    // collected so rerouting can use it as a connector endpoint.
                    if (IsAnchorItem(item))
                    {
                        Grid newAnchor = AddOrUpdateAnchorUI(item, false);
                        if (newAnchor != null) updatedConnectorAnchors.Add(newAnchor);
                    }
                    else
                    {
                        if (TryResolveShapeDefinition(item, out ShapeDefinition sd, out _))
                        {
                            Grid newGrid = AddOrUpdateShapeUI(item, sd, false);
                            DelShapeLabel(item.Data[2]);
                            AddShapeLabel(item.Data[2], false);
                            RefreshPressureDataGrid(item.Data[2]);
                            RefreshDataGrid(item.Data[2], false, true);
                            updatedConnectorAnchors.Add(newGrid);
                        }
                    }
                }
            }

            // Endpoints are rebound before rerouting because the old ellipses were removed along
            // with their grids.
            RebindCurrentMoveEndpoints();
            bool rerouted = RerouteConnectorsAfterGroupMove(updatedConnectorAnchors);
            if (!rerouted)
            {
                if (showWarning)
                    MessageBox.Show("Connection failed. Rolling back all changes.", "Rerouting Failed",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                RestoreGroupBackup();
                return false;
            }

            // Annotations run only after rerouting succeeds. "line01" annotations save the
            // geometry of their main line; all other types save their border geometry.
            foreach (Grid anno in groupedAnnotations)
            {
                DrawingItem annoObj = GetAnnoItemFromGrid(anno);
                string annoType = annoObj?.Data.ElementAtOrDefault(1) ?? "";
                if (annoType == "line01")
                {
                    Line mainLine = GetMainAnnoLine(anno);
                    if (mainLine != null) SaveLineAnnoGeometry(anno, mainLine);
                }
                else
                {
                    SaveBorderAnnoGeometry(anno);
                }
            }

            Helpers.WinHelper.MarkDirty("Group annotations moved");
            Mouse.OverrideCursor = null;
            CancelGroupSelection();
            return true;
        }
        catch
        {
            RestoreGroupBackup();
            throw;
        }
        finally
        {
            RebindCurrentMoveEndpoints();
            FlowSheet.UpdateLayout();
        }
    }
    /// <summary>
    /// Completes a drag using the isDropAllowed flag and the lastPreviewPosition stored by the last
    /// DragOver. Every path re-enables connector text boxes and clears the cached preview clone,
    /// matching what DragLeave does.
    /// </summary>
    private void FlowSheet_Drop(object sender, System.Windows.DragEventArgs e)
    {
        LogAutoCaller();

        UpdatePreviewBox(null);
        PreviewImage.Visibility = Visibility.Hidden;
        // A refused drop only restores the UI; no item data changes.
        if (!isDropAllowed)
        {
            foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = true;
            cachedPreviewViewbox = null;
            cachedPreviewShapeId = null;
            e.Handled = true;
            return;
        }

        DrawingItem newItem = null;
        Grid originalItem = null;
        // Drags carrying "OriginalElement" always end here. The move is committed only for a grid
        // whose item belongs to the active sheet (ignoring case); other cases make no change.
        if (e.Data.GetDataPresent("OriginalElement"))
        {
            Grid movedGrid = e.Data.GetData("OriginalElement") as Grid;
            if (movedGrid != null)
            {
                DrawingItem movedItem = movedGrid.Tag as DrawingItem;
                if (movedItem != null && string.Equals(movedItem.SheetId, _activeFlowSheetId, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The bool result is ignored because a failed reroute has already restored
                        // the shape and shown the warning. An exception still passes through after
                        // the finally block has reset the drag state.
                        CommitExistingShapeMove(movedGrid, lastPreviewPosition, showWarning: true);
                    }
                    finally
                    {
                        foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = true;

                        isPaletteClickMode = false;
                        clickedShapeType = null;
                        clickedUserShapeId = null;
                        Mouse.OverrideCursor = null;
                        PreviewImage.Visibility = Visibility.Hidden;

                        cachedPreviewViewbox = null;
                        cachedPreviewShapeId = null;
                    }
                }
            }
            e.Handled = true;
            return;
        }
        if (e.Data.GetDataPresent("Shape"))
        {
            string shapeType = e.Data.GetData("Shape") as string;
            string userShapeId = e.Data.GetDataPresent("UserShapeId")
                                 ? e.Data.GetData("UserShapeId") as string
                                 : null;
            // Repeats the DragOver check because the definition is needed to create and size the
            // new item.
            if (!TryResolveShapeDefinition(shapeType, userShapeId, out ShapeDefinition sd, out _))
            {
                foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = true;
                e.Handled = true;
                cachedPreviewViewbox = null;
                cachedPreviewShapeId = null;
                return;
            }

            if (newItem == null) //shape from Process equipment palette, brand new shape
            {
                // The item is created at the previewed position and gets the user shape id, so a
                // later resolve finds the same user shape.
                newItem = DrawingItem.CreateNew(shapeType, sd, lastPreviewPosition, AllItems);
                SetDrawingItemUserShapeId(newItem, userShapeId);
            }

            // Top-left and center are rewritten in invariant culture. Example: position 200,100
            // with slot 114 "40,25" stores "200.00,100.00" in slot 101 and "240.00,125.00" in slot
            // 111.
            newItem.Data[101] = FormattableString.Invariant($"{lastPreviewPosition.X:F2},{lastPreviewPosition.Y:F2}");
            string[] centerTokens = newItem.Data[114].Split(',');
            double halfwidth = double.Parse(centerTokens[0], System.Globalization.CultureInfo.InvariantCulture);
            double halfheight = double.Parse(centerTokens[1], System.Globalization.CultureInfo.InvariantCulture);
            newItem.Data[111] = FormattableString.Invariant($"{lastPreviewPosition.X + halfwidth:F2},{lastPreviewPosition.Y + halfheight:F2}");

            bool addNew = (originalItem == null);
            Grid box = AddOrUpdateShapeUI(newItem, sd, addNew);

            // Adding an item changes the set that the connector direction and run-button checks
            // work on, so both are recomputed.
            if (addNew)
            {
                calc.SelectConnectorCalculationDirection(AllItems, null);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            }

            Helpers.WinHelper.MarkDirty("Shape new added or moved");
            selectedElement = box;

            // The label is removed before it is added again, so the shape never has two labels.
            DelShapeLabel(newItem.Data[2]);
            AddShapeLabel(newItem.Data[2], false);
            RefreshPressureDataGrid(newItem.Data[2]);
            RefreshDataGrid(newItem.Data[2], false, true);

            // Add/Update the preview so that it appears at the new location
            Dispatcher.BeginInvoke(
                new Action(() => UpdatePreviewBox(selectedElement)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // clear the palet-click mode
            isPaletteClickMode = false;
            clickedShapeType = null;
            clickedUserShapeId = null;
            Mouse.OverrideCursor = null;
            PreviewImage.Visibility = Visibility.Hidden;

        }

        foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = true;
        e.Handled = true;
        cachedPreviewViewbox = null;
        cachedPreviewShapeId = null;
    }
    #endregion
    /// <summary>
    /// Undoes everything DragOver set up when the cursor leaves the flowsheet: preview, adorner,
    /// disabled text boxes and the cached clone.
    /// </summary>
    private void FlowSheet_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        LogAutoCaller();

        UpdatePreviewBox(null); // Clear selection adorner
        PreviewImage.Visibility = Visibility.Hidden;
        foreach (var connector in FlowSheet.Children.OfType<TextBox>()) connector.IsEnabled = true;
        cachedPreviewViewbox = null;
        cachedPreviewShapeId = null;
        e.Handled = true;
    }


    #region --- Multi CAD Selection On FlowSheet ---
    /// <summary>
    /// Returns bounds from the item's stored top-left in slot 101 and the element's actual size.
    /// Unparsable slot values or non-grid elements keep a top-left of 0,0. Note that the parse here
    /// uses the current culture.
    /// </summary>
    Rect GetBounds(UIElement element)
    {
        double left = 0;
        double top = 0;
        double width = (element as FrameworkElement)?.ActualWidth ?? 0;
        double height = (element as FrameworkElement)?.ActualHeight ?? 0;

        if (element is Grid grid)
        {
            if (grid.Tag is DrawingItem item)
            {
                string[] topLeftTokens = item.Data[101]?.Split(',');
                if (topLeftTokens != null && topLeftTokens.Length == 2
                    && double.TryParse(topLeftTokens[0], out double l) && double.TryParse(topLeftTokens[1], out double t))
                {
                    left = l;
                    top = t;
                }
                // For non-anchor items whose slot 106 starts with "V" (ignoring case), width and
                // height are swapped, so the bounds follow the item's orientation rather than the
                // unrotated layout size.
                if (!IsAnchorItem(item) && item.Data.Count > 106
                    && !string.IsNullOrWhiteSpace(item.Data[106])
                    && item.Data[106].StartsWith("V", StringComparison.OrdinalIgnoreCase))
                {
                    (width, height) = (height, width);
                }
            }
        }
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// A connector is any item whose first slot starts with "CON", ignoring case; null data or an
    /// empty first slot means it is not one.
    /// </summary>
    private bool IsConnectorItem(DrawingItem item)
    {
        return item?.Data != null && item.Data.Count > 0
            && !string.IsNullOrWhiteSpace(item.Data[0])
            && item.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the rectangle saved in the item: top-left from slot 101 and size from slot 115, with
    /// 20 units of padding added for non-anchors. Example: 100,40 and 60,30 give the rect
    /// (120,60,60,30). Otherwise it uses the canvas position (NaN becomes 0) and the explicit or
    /// actual size. Any non-positive size yields Rect.Empty, which the selection test treats as not
    /// selected.
    /// </summary>
    private Rect GetCadSelectionRectFromGrid(Grid g)
    {
        if (g.Tag is DrawingItem item)
        {
            if (item.Data?.Count > 115
                && TryParseConnectorPathPoint(item.Data[101], out Point savedTopLeft)
                && TryParseConnectorPathPoint(item.Data[115], out Point savedWH)
                && savedWH.X > 0 && savedWH.Y > 0)
            {
                double padding = IsAnchorItem(item) ? 0.0 : 20.0;
                return new Rect(savedTopLeft.X + padding, savedTopLeft.Y + padding, savedWH.X, savedWH.Y);
            }
        }

        double left = Canvas.GetLeft(g);
        double top = Canvas.GetTop(g);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        double width = !double.IsNaN(g.Width) && g.Width > 0 ? g.Width : g.ActualWidth;
        double height = !double.IsNaN(g.Height) && g.Height > 0 ? g.Height : g.ActualHeight;
        if (!(width > 0 && height > 0))
            return Rect.Empty;

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Same fallback as for grids: canvas position with NaN read as 0, explicit size when positive,
    /// otherwise actual size, and Rect.Empty when nothing is measurable.
    /// </summary>
    private Rect GetCadSelectionRectFromFramework(FrameworkElement fe)
    {
        double left = Canvas.GetLeft(fe);
        double top = Canvas.GetTop(fe);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        double width = !double.IsNaN(fe.Width) && fe.Width > 0 ? fe.Width : fe.ActualWidth;
        double height = !double.IsNaN(fe.Height) && fe.Height > 0 ? fe.Height : fe.ActualHeight;
        if (!(width > 0 && height > 0))
            return Rect.Empty;

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Window mode selects only items whose four corners all lie inside; Rect.Contains counts
    /// edges, so touching the frame still counts. Crossing mode selects anything that intersects
    /// the frame. An empty rectangle on either side never selects.
    /// </summary>
    private bool IsRectSelectedByCad(Rect selectionRect, Rect itemRect, bool isCrossingSelection)
    {
        if (selectionRect.IsEmpty || itemRect.IsEmpty)
            return false;

        if (!isCrossingSelection)
        {
            return selectionRect.Contains(itemRect.TopLeft)
                && selectionRect.Contains(itemRect.TopRight)
                && selectionRect.Contains(itemRect.BottomLeft)
                && selectionRect.Contains(itemRect.BottomRight);
        }

        return selectionRect.IntersectsWith(itemRect);
    }

    private bool IsGridSelectedByCadSelection(Grid g, Rect selectionRect, bool isCrossingSelection)
    {
        // Grids whose item does not pass IsConnectorParentItem are never picked here, whatever
        // their bounds.
        var item = g.Tag as DrawingItem;
        if (item == null || !IsConnectorParentItem(item))
            return false;

        return IsRectSelectedByCad(selectionRect, GetCadSelectionRectFromGrid(g), isCrossingSelection);
    }

    private bool IsFrameworkSelectedByCadSelection(FrameworkElement fe, Rect selectionRect, bool isCrossingSelection)
    {
        return IsRectSelectedByCad(selectionRect, GetCadSelectionRectFromFramework(fe), isCrossingSelection);
    }

    private bool IsConnectorSelectedByCadSelection(DrawingItem conn, Rect selectionRect, bool isCrossingSelection)
    {
        // The path is a polyline; fewer than two points cannot form a segment and is never
        // selected.
        List<Point> connectorPoints = GetConnectorPathPoints(conn);

        if (connectorPoints.Count < 2)
            return false;

        // Because a rectangle is convex, every vertex being inside means every segment between
        // them is inside too, so checking points is enough.
        if (!isCrossingSelection)
        {
            // CAD Default (Left to Right): All points of the line MUST be inside the selection frame.
            return connectorPoints.All(selectionRect.Contains);
        }
        else
        {
            // CAD Crossing (Right to Left): If ANY part of the line touches the selection frame, it is selected.
            for (int i = 0; i < connectorPoints.Count - 1; i++)
            {
                // Stops at the first segment that hits the frame; a path whose vertices all lie
                // outside can still be selected when a segment passes through the frame.
                if (IsSegmentHitRect(connectorPoints[i], connectorPoints[i + 1], selectionRect))
                    return true;
            }
            return false;
        }
    }
    #endregion
}
