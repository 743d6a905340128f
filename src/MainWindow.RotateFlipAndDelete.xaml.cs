/*
 * Handles flowsheet editor commands: the right-click menu on a flowsheet tab header, rotating and
 * flipping the current selection, the find, symbol editor and snap commands, and deleting blocks,
 * connectors and continuation segments (PSED). Each delete method first checks the item's SheetId,
 * and if it belongs to a sheet other than the current one, it runs itself again inside
 * RunWithFlowSheetContext so that FlowSheet, AllItems and the selection fields refer to that
 * sheet. Block and connector deletes remove the canvas elements, the model item, labels, data
 * grids and anchors. They clear the selection if it pointed at the item, close a window tagged
 * with the same name, mark the project dirty, and refresh line calculation, workbooks, the palette
 * and 3D views. When an off-page pair or a master link has a related PSED, they pass it to
 * DeletePsedWithoutConfirmation.
 */
using Fluent;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Model;
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using Markdig;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Path = System.IO.Path;
using Polygon = System.Windows.Shapes.Polygon;
using Polyline = System.Windows.Shapes.Polyline;
using RibbonTooltip = Fluent.RibbonTooltip;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using Vector3 = SharpDX.Vector3;

namespace OBLELIX;

public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
{
    /// <summary>
    /// The header Grid's Tag carries the sheet id. A missing Tag, a blank id or an unknown sheet
    /// returns without setting Handled, so the click continues to route normally. A new menu is
    /// built on every right-click.
    /// </summary>
    private void FlowSheetTabHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid headerRoot)
        {
            return;
        }

        // The Tag may be null or not a string, so ToString with an empty fallback lets one blank
        // check cover both cases.
        var sheetId = headerRoot.Tag?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(sheetId))
        {
            return;
        }

        if (!TryGetFlowSheetContext(sheetId, out _))
        {
            return;
        }

        // The Rename and Delete click handlers get only the menu item as sender, so they read the
        // target sheet and header from these fields.
        _flowSheetContextMenuSheetId = sheetId;
        _flowSheetContextMenuHeaderRoot = headerRoot;
        // The right-clicked sheet is activated before the menu opens.
        ActivateFlowSheetContext(sheetId, true, false);

        var menu = new Fluent.ContextMenu
        {
            PlacementTarget = headerRoot,
        };

        var renameMenu = new Fluent.MenuItem { Header = "Rename" };
        renameMenu.Click += FlowSheetTabRenameMenu_Click;
        var tabColorMenu = new Fluent.MenuItem { Header = "Tab Color" };
        // Unlike Rename and Delete, the color commands capture sheetId and headerRoot in their
        // lambdas instead of reading the fields.
        tabColorMenu.Click += (_, _) => PickFlowSheetTabColor(sheetId, headerRoot);
        var resetTabColorMenu = new Fluent.MenuItem { Header = "Reset Tab Color" };
        resetTabColorMenu.Click += (_, _) =>
        {
            // The sheet is looked up again by id, ignoring case, when the command runs. If it no
            // longer exists, nothing changes.
            var context = _flowSheets.FirstOrDefault((FlowSheetInfo x) => string.Equals(x.Id, sheetId, StringComparison.OrdinalIgnoreCase));
            if (context is null)
            {
                return;
            }

            // TabColor is cleared to an empty string, and then the header is restyled from that
            // cleared value.
            context.TabColor = "";
            ApplyFlowSheetTabColor(headerRoot);
            WinHelper.MarkDirty("Flowsheet tab color reset");
        };
        var deleteMenu = new Fluent.MenuItem { Header = "Delete" };
        deleteMenu.Click += FlowSheetTabDeleteMenu_Click;
        deleteMenu.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Delete.svg", 16);

        menu.Items.Add(renameMenu);
        menu.Items.Add(tabColorMenu);
        menu.Items.Add(resetTabColorMenu);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(deleteMenu);
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
        // Marking the preview event handled stops the right-click from reaching the header and any
        // other handlers after the menu has opened.
        e.Handled = true;
    }

    public event PropertyChangedEventHandler PropertyChanged;


    /// <summary>
    /// A selected annotation takes priority and is rotated on its own. Otherwise the selected
    /// block, label and data grid are each rotated, so one click can turn several items. The
    /// message appears only when none of them is set.
    /// </summary>
    private void RotateRight_Click(object sender, RoutedEventArgs e)
    {
        var anyAction = false;
        var anno = GetCurrentSelectedAnnoGrid();
        if (anno != null)
        {
            RotateAnnotation(anno, 90);
            return;
        }
        if (selectedElement is Grid grid)
        {
            RotateRightGrid(grid);
            anyAction = true;
        }
        if (selectedLabel != null)
        {
            RotateLabel(selectedLabel, 90);
            anyAction = true;
        }
        if (selectedDataGrid != null)
        {
            RotateDataGrid(selectedDataGrid, 90);
            anyAction = true;
        }
        if (!anyAction)
        {
            MessageBox.Show("Not selected block, label, table, or annotation to rotate.", "Select Item", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Same order as RotateRight_Click, but turning by -90 degrees.
    /// </summary>
    private void RotateLeft_Click(object sender, RoutedEventArgs e)
    {
        var anyAction = false;
        var anno = GetCurrentSelectedAnnoGrid();
        if (anno != null)
        {
            RotateAnnotation(anno, -90);
            return;
        }
        if (selectedElement is Grid grid)
        {
            RotateLeftGrid(grid);
            anyAction = true;
        }
        if (selectedLabel != null)
        {
            RotateLabel(selectedLabel, -90);
            anyAction = true;
        }
        if (selectedDataGrid != null)
        {
            RotateDataGrid(selectedDataGrid, -90);
            anyAction = true;
        }
        if (!anyAction)
        {
            MessageBox.Show("Not selected block, label, table, or annotation to rotate.", "Select Item", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Only a block (a Grid selection) can be flipped; labels, tables and annotations are not
    /// handled here.
    /// </summary>
    private void FlipHori_Click(object sender, RoutedEventArgs e)
    {
        if (selectedElement is Grid grid)
        {
            FlipXGrid(grid);
        }
        else
        {
            MessageBox.Show("Not selected block to flip.", "Select Block", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void FlipVert_Click(object sender, RoutedEventArgs e)
    {
        if (selectedElement is Grid grid)
        {
            FlipYGrid(grid);
        }
        else
        {
            MessageBox.Show("Not selected block to flip.", "Select Block", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void Finder_Click(object sender, RoutedEventArgs e)
    {
        // Only allow one findWindow instance
        if (_findWin == null || !_findWin.IsLoaded)
        {
            // The window gets AllItems so it can search the current items. Being owned and topmost
            // keeps it above the main window.
            _findWin = new findWindow(AllItems)
            {
                Owner = this,
                Topmost = true
            };
            // Handle locate events from the find window (to zoom & highlight on Flowsheet)
            _findWin.LocateByNameRequested += this.LocateByNameonFlowsheet;
            // When no 3D view is active, Win3DRender.Active is null and the 3D locate request is
            // dropped.
            _findWin.LocateByNameRequested3D += s => Win3DRender.Active?.LocateByNameon3DView(s);
            // Clean up reference when closed
            _findWin.Closed += (s, ev) => _findWin = null;
            _findWin.Show();
        }
        else
        {
            // If already open, bring to front and focus
            if (_findWin.WindowState == WindowState.Minimized)
                _findWin.WindowState = WindowState.Normal;
            // Topmost is set again before Activate and Focus so that a window left open comes back
            // in front.
            _findWin.Topmost = true;
            _findWin.Activate();
            _findWin.Focus();
        }
    }
    private void SymbolEditor_Click(object sender, RoutedEventArgs e)
    {
        var symw = new SymbolWindow(AllItems) { Owner = this };
        // The symbol editor opens as a modal dialog, so this handler waits until it closes.
        WinHelper.ShowDialogWithShake(symw);
    }
    /// <summary>
    /// A toggle button reports its own checked state, while a plain button flips the current value.
    /// Any other sender leaves SnapEnabled as it is but still writes it back.
    /// </summary>
    private void SnapMode_Click(object sender, RoutedEventArgs e)
    {
        LogAutoCaller();
        if (sender is Fluent.ToggleButton toggleButton)
        {
            SnapEnabled = toggleButton.IsChecked == true;
        }
        else if (sender is Fluent.Button)
        {
            SnapEnabled = !SnapEnabled;
        }
        // The flag is saved as the string "true" or "false" in the user settings data, so it is
        // kept with the project settings.
        AppSettings.GlobalProjectData.UserSetItem.Data[2101] = SnapEnabled ? "true" : "false";
    }

    /// <summary>
    /// Returns true only when the block was removed. It returns false if Data has three entries or
    /// fewer, for anchors, for types without the "SHP" prefix, for a blank tag in Data[2], when no
    /// matching Grid is on the canvas, or when the user declines.
    /// </summary>
    public bool DeleteSelectedShape(DrawingItem item, bool showConfirmation = true)
    {
        if (item?.Data is null || item.Data.Count <= 2)
        {
            return false;
        }

        // For an item on another sheet, the same call is repeated inside that sheet's context. Its
        // result comes back through the captured deleted flag.
        if (TryGetFlowSheetContext(item.SheetId, out var context) &&
            !ReferenceEquals(CurrentFlowSheetContext, context))
        {
            var deleted = false;
            RunWithFlowSheetContext(context, () => deleted = DeleteSelectedShape(item, showConfirmation));
            return deleted;
        }

        if (IsAnchorItem(item))
        {
            return false;
        }

        if (!item.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var tagName = item.Data[2] ?? "";
        if (string.IsNullOrWhiteSpace(tagName))
        {
            return false;
        }

        // The canvas Grid is matched either by reference to this item, or by a DrawingItem Tag
        // with the same tag name, ignoring case. For example, tags "p-101" and "P-101" match.
        var box = FlowSheet.Children
            .OfType<Grid>()
            .FirstOrDefault(g =>
                ReferenceEquals(g.Tag, item) ||
                (g.Tag is DrawingItem gd && gd.Data != null && gd.Data.Count > 2 &&
                 string.Equals(gd.Data[2], tagName, StringComparison.OrdinalIgnoreCase)));

        if (box is null)
        {
            return false;
        }

        if (showConfirmation)
        {
            var itemType = IsAnchorItem(item) ? "anchor" : "block";
            var result = MessageBox.Show(
                $"Are you sure you want to delete {itemType} '{item.Data[2]}'?",
                $"Confirm {itemType} Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return false;
            }
        }
        // This is captured before the Grid leaves FlowSheet.Children, since the selection is
        // cleared later based on it.
        bool wasSelected = ReferenceEquals(selectedElement, box);

        // An off-page connection is unpaired by changing its partner to null. When that fails,
        // silent mode throws so batch callers see the error, while interactive mode shows it and
        // aborts before anything is removed. A PSED reported as changed by the unpairing is
        // deleted as well.
        if (OffPageConnectionCore.IsOpc(item))
        {
            if (!OffPageConnectionCore.TryChangePair(AllItems, item, null, out var changedPsed, out var error))
            {
                if (!showConfirmation)
                {
                    throw new InvalidOperationException(error);
                }
                MessageBox.Show(error, "OPC Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (changedPsed is not null)
            {
                DeletePsedWithoutConfirmation(changedPsed);
            }
        }

        // This runs while the item is still in AllItems and its Grid is still on the canvas.
        CreateAnchorsForDeletedParent(item);

        // The Grid and the model item are removed before the OPC topology refresh and obstacle
        // update, so both see the sheet without this block.
        FlowSheet.Children.Remove(box);
        AllItems.Remove(item);
        RefreshOpcTopologyState();
        UnmarkShapeAsObstacle(box);
        DelShapeLabel(tagName);
        DelDataGrid(tagName);
        DelPressureDataGrid(tagName);
        if (wasSelected)
        {
            selectedElement = null;
            selectedConnector = null;
            selectedLabel = null;
            selectedDataGrid = null;
            UpdatePreviewBox();
        }
        // Only the first open window whose Tag item has the same tag name is closed. This
        // comparison is exact and case-sensitive.
        foreach (var window in Application.Current.Windows)
        {
            if (window is Window win && win.Tag is DrawingItem tagItem && tagItem.Data[2] == item.Data[2])
            {
                win.Close();
                break;
            }
        }
        WinHelper.MarkDirty("Delete Shape Item");
        // Calculation direction and the Run button state are recomputed over the remaining items.
        LineCalculation lc = new();
        lc.SelectConnectorCalculationDirection(AllItems);
        LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
        EquipmentWorkbookView.Active?.EquipmentworkRefreshFromData();
        InstrumentWorkbookView.Active?.InstrumentworkRefreshFromData();
		RefreshLeftPalette();
        // The 3D shape, saved filter presets and collision markers are all cleaned up by tag name.
        Win3DRender.RemoveShape3DGlobal(item.Data[2]);
        Win3DFilter.RemoveTagFromSavedFilterPresets(item.Data[2]);
        Win3DRender.RefreshItemsThatHadCollisionWithRelatedTargetTag(AllItems, item.Data[2]);
		return true;
    }

    /// <summary>
    /// Same entry checks as DeleteSelectedShape, but requiring the "CON" type prefix and Data[2] as
    /// the connector name. A PSED takes a shorter path with lighter refreshes.
    /// </summary>
    public bool DeleteSelectedConnector(DrawingItem item, bool showConfirmation = true)
    {
        if (item?.Data is null || item.Data.Count <= 2)
        {
            return false;
        }

        if (TryGetFlowSheetContext(item.SheetId, out var context) &&
            !ReferenceEquals(CurrentFlowSheetContext, context))
        {
            var deleted = false;
            RunWithFlowSheetContext(context, () => deleted = DeleteSelectedConnector(item, showConfirmation));
            return deleted;
        }

        if (!item.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var connName = item.Data[2] ?? "";
        if (string.IsNullOrWhiteSpace(connName))
        {
            return false;
        }

        var isPsed = OffPageConnectionCore.IsPsed(item);
        var deleteKindText = isPsed ? "continuation segment" : "pipe";

        if (showConfirmation)
        {
            var result = MessageBox.Show(
                $"Are you sure you want to delete {deleteKindText} '{connName}'?",
                $"Confirm {deleteKindText} Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // For a PSED, DeletePsedWithoutConfirmation does the removal. This branch only adds the
        // topology refresh, dirty mark, calculation refresh and palette refresh; it does not
        // refresh workbooks or close windows.
        if (isPsed)
        {
            DeletePsedWithoutConfirmation(item);
            RefreshOpcTopologyState();
            WinHelper.MarkDirty("Delete PSED Connector");
            LineCalculation lcPsed = new();
            lcPsed.SelectConnectorCalculationDirection(AllItems);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            RefreshLeftPalette();
            return true;
        }

        // Link deletion:
        // - root/main link: delete matching PSED too
        var connItem = item;
        // Deleting a master link also deletes its matching PSED first.
        var relatedPsed = OffPageConnectionCore.GetPsedForMaster(AllItems, connItem);
        if (relatedPsed is not null)
        {
            DeletePsedWithoutConfirmation(relatedPsed);
        }

        // Checked before the canvas elements are removed, since it compares the selected element's
        // Tag with this item.
        var wasSelected = selectedConnector is FrameworkElement fe && fe.Tag is DrawingItem fd && ReferenceEquals(fd, connItem);
        // The line is a Polyline tagged with the item, plus Polygons tagged "LINE:" and the name
        // (for example "LINE:P-101"). They are copied into a list first because Children is
        // changed in the loop.
        var toRemove = FlowSheet.Children
            .OfType<UIElement>()
            .Where(child => (child is Polyline pl && ReferenceEquals(pl.Tag, connItem)) || (child is Polygon pg && pg.Tag is string pTag && pTag == $"LINE:{connName}"))
            .ToList();

        foreach (var el in toRemove)
        {
            FlowSheet.Children.Remove(el);
        }

        // Attached anchors are collected before parent references to the connector are cleared,
        // then each one is removed.
        var connectedAnchors = FindAnchorsConnectedToConnector(connName);
        RemoveConnectorRefFromAllParents(connName);
        foreach (var anchor in connectedAnchors)
        {
            RemoveAnchorOnly(anchor);
        }

        AllItems.Remove(connItem);
        UnmarkConnectorAsObstacle(connName);
        RefreshOpcTopologyState();
        if (wasSelected)
        {
            selectedConnector = null;
            selectedElement = null;
            selectedLabel = null;
            selectedDataGrid = null;
            UpdatePreviewBox();
        }
        DelConnectionLabel(connName);
        DelDataGrid(connName);
        foreach (var window in Application.Current.Windows)
        {
            if (window is Window win && win.Tag is DrawingItem tagItem && tagItem.Data is not null && tagItem.Data.Count > 2 &&
                string.Equals(tagItem.Data[2], connName, StringComparison.OrdinalIgnoreCase))
            {
                win.Close();
                break;
            }
        }
        WinHelper.MarkDirty("Delete Connector Item");
        LineCalculation lc = new();
        lc.SelectConnectorCalculationDirection(AllItems);
        LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
        // The Data[1] prefix chooses which pipe workbook list drops the entry keyed by Data[0].
        // Other prefixes update no workbook.
        if (connItem.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase))
        {
            PipeWorkbookView.Active?.PipeworkRefreshPrli_RemoveOne(connItem.Data[0]);
        }
        else if (connItem.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
        {
            PipeWorkbookView.Active?.PipeworkRefreshPrnn_RemoveOne(connItem.Data[0]);
        }
		RefreshLeftPalette();
        // Besides the 3D connector, filter presets and collision markers, saved route locks also
        // drop this name.
        Win3DRender.RemoveConnector3DGlobal(connName);
        Win3DFilter.RemoveTagFromSavedFilterPresets(connName);
        Win3DRouteLock.RemoveTagFromSavedRouteLocks(connName);
        Win3DRender.RefreshItemsThatHadCollisionWithRelatedTargetTag(AllItems, connName);
		return true;
    }

    /// <summary>
    /// Has no effect for items that are not PSEDs or have a blank name. It shows no prompt and does
    /// not mark the project dirty; its callers do that.
    /// </summary>
    public void DeletePsedWithoutConfirmation(DrawingItem item)
    {
        if (!OffPageConnectionCore.IsPsed(item))
        {
            return;
        }

        if (TryGetFlowSheetContext(item.SheetId, out var context) &&
            !ReferenceEquals(CurrentFlowSheetContext, context))
        {
            RunWithFlowSheetContext(context, () => DeletePsedWithoutConfirmation(item));
            return;
        }

        var connName = item.Data.Count > 2 ? item.Data[2] ?? "" : "";
        if (string.IsNullOrWhiteSpace(connName))
        {
            return;
        }

        // The master is read before the relation is cleared, so it is still known for the 3D
        // refresh at the end.
        var masterForRefresh = OffPageConnectionCore.GetMasterForPsed(AllItems, item);
        OffPageConnectionCore.ClearPsedRelationBeforeDelete(AllItems, item);

        var connectedAnchors = FindAnchorsConnectedToConnector(connName);
        RemoveConnectorPath(connName);
        RemoveConnectorRefFromAllParents(connName);
        foreach (var anchor in connectedAnchors)
        {
            RemoveAnchorOnly(anchor);
        }

        AllItems.Remove(item);
        // Grouped connectors are dropped by reference or by Id, ignoring case, so a separate
        // instance with the same Id is removed too.
        groupedConnectors.RemoveAll(connector =>
            ReferenceEquals(connector, item) ||
            string.Equals(connector.Id, item.Id, StringComparison.OrdinalIgnoreCase));

        // The connector, label and data grid selection is cleared here, but selectedElement is
        // left as it is.
        if (selectedConnector is FrameworkElement fe &&
            fe.Tag is DrawingItem fd &&
            (ReferenceEquals(fd, item) || string.Equals(fd.Id, item.Id, StringComparison.OrdinalIgnoreCase)))
        {
            selectedConnector = null;
            selectedLabel = null;
            selectedDataGrid = null;
            UpdatePreviewBox();
        }

        // Runs after the PSED has left AllItems, so roles are reset against the remaining items.
        OffPageConnectionCore.ResetUnusedOpcRoles(AllItems);

        if (masterForRefresh is not null)
        {
            // The master link's 3D view is redrawn without the deleted segment.
            Win3DRender.RefreshConnector3D(AllItems, masterForRefresh, true, true, false);
        }
    }
}
