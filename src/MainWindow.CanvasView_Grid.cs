/*
 * Handles the flowsheet canvas commands in MainWindow: fitting and stepping the zoom, toggling pan
 * mode and the grid, and opening the settings, palette, 3D and workbook windows. Zoom and pan
 * share the currentZoom and scrollViewer fields, and the grid toggle shares the gridLines list.
 * Pasting merges copied user-shape definitions into the project's shape registry. When that merge
 * changes the registry, it keeps a backup, so the caller must end it with either a commit or a
 * rollback. A loading popup runs on its own STA thread, and the UI thread closes it by marshalling
 * the close onto that thread's dispatcher.
 */
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using static OBLELIX.MainWindow;
using Line = System.Windows.Shapes.Line;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow
    {
        // =====================================================
        // Zoom to fit
        // =====================================================
        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // get ScrollViewer
            scrollViewer = MainScrollViewer;
            // The shared scrollViewer field is overwritten here, so later zoom and pan code works
            // with the main scroll viewer.
            if (scrollViewer == null) return;



            // EDGE is subtracted from both viewport dimensions only when computing the fit ratio,
            // so the fitted content leaves that margin free.
            const double EDGE = ConnectAutoScrollEdge;

            // 1) Compute bounds of canvas content
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            // Bounds are in unscaled canvas units and only count Grid children tagged with a
            // DrawingItem, so background rectangles, grid lines and other elements do not widen
            // the fitted area.
            foreach (UIElement child in FlowSheet.Children)
            {
                if (child is not Grid grid) continue; // skip background rect
                if (grid.Tag is not DrawingItem) continue;

                double left = Canvas.GetLeft(grid);
                double top = Canvas.GetTop(grid);
                double width = grid.Width;
                double height = grid.Height;

                minX = Math.Min(minX, left);
                minY = Math.Min(minY, top);
                maxX = Math.Max(maxX, left + width);
                maxY = Math.Max(maxY, top + height);
            }

            double contentWidth, contentHeight;

            // If no drawing item was found, the sentinels are untouched and the fit falls back to
            // the project's width and height settings at Data[104] and Data[105], anchored at the
            // origin; double.Parse throws if those strings are not numeric.
            if (minX == double.MaxValue || maxX == double.MinValue)
            {
                //fit default size
                contentWidth = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[104]);
                contentHeight = double.Parse(AppSettings.GlobalProjectData.UserSetItem.Data[105]);
                minX = 0;
                minY = 0;
            }
            else
            {
                contentWidth = maxX - minX;
                contentHeight = maxY - minY;
            }







            // 2) Compute zoom ratio to fit viewport
            double viewportWidth = scrollViewer.ViewportWidth - EDGE;
            double viewportHeight = scrollViewer.ViewportHeight - EDGE;
            // A collapsed or tiny viewport leaves the zoom unchanged rather than producing a zero
            // or negative ratio.
            if (viewportWidth <= 0 || viewportHeight <= 0) return; // avoid divide-by-zero





            // For example, an 800×600 usable viewport and 400×600 content give zoomX 2 and zoomY
            // 1, so fitZoom is 1 and height is the limiting side; zero-width content gives an
            // infinite ratio, which Min and the clamp below discard.
            double zoomX = viewportWidth / contentWidth;
            double zoomY = viewportHeight / contentHeight;
            double fitZoom = Math.Min(zoomX, zoomY);

            // clamp zoom to reasonable limits
            fitZoom = Math.Max(MinZoom, Math.Min(MaxZoom, fitZoom));
            // The clamped value becomes the shared currentZoom that ApplyZoom and the zoom buttons
            // read.
            currentZoom = fitZoom;

            // 3) Apply zoom using your existing method
            ApplyZoom(false);


            // Top-left corner of the content after scaling.
            double zoomMouseX = minX * currentZoom;
            double zoomMouseY = minY * currentZoom;


            // 4) Center content in the viewport
            double offsetX = zoomMouseX - (scrollViewer.ViewportWidth - contentWidth * currentZoom) / 2;
            double offsetY = zoomMouseY - (scrollViewer.ViewportHeight - contentHeight * currentZoom) / 2;

            scrollViewer.ScrollToHorizontalOffset(offsetX);
            scrollViewer.ScrollToVerticalOffset(offsetY);
        }


        // =====================================================
        // Zoom in
        // =====================================================
        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The step grows with the zoom. At 1.0 the delta is 0.02 + 0.08 = 0.10, giving 1.10,
            // and the result is capped at MaxZoom.
            if (currentZoom < MaxZoom)
            {
                double baseStep = 0.02;              // minimum step
                double scaleFactor = 0.08;            // how much of current zoom to add
                double delta = baseStep + currentZoom * scaleFactor;
                currentZoom = Math.Min(MaxZoom, currentZoom + delta);
                ApplyZoom(true);
            }
        }

        // =====================================================
        // Zoom out
        // =====================================================
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // The proportional factor is smaller than for zoom in, so the steps are not symmetric.
            // From 1.10 the delta is 0.02 + 0.033 = 0.053, giving 1.047 rather than 1.0; the
            // result is floored at MinZoom.
            if (currentZoom > MinZoom)
            {
                double baseStep = 0.02;              // minimum step
                double scaleFactor = 0.03;            // how much of current zoom to subtract
                double delta = baseStep + currentZoom * scaleFactor;
                currentZoom = Math.Max(MinZoom, currentZoom - delta);
                ApplyZoom(true);
            }
        }

        // =====================================================
        // Pan
        // =====================================================
        private void Pan_Click(object sender, RoutedEventArgs e)
        {

            // The new state comes from the sender's checked state; for any other sender the
            // current pan mode is flipped.
            bool isActive = sender switch
            {
                ToggleButton tb => tb.IsChecked == true,
                Fluent.MenuItem mi => mi.IsChecked,
                _ => !isPanning,
            };

            isPanning = isActive;


            if (isPanning)
            {
                // Refreshes the shared scrollViewer from the canvas so the pan mouse handlers
                // scroll the right viewer.
                scrollViewer = FindScrollViewer(FlowSheet);
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                // Releasing capture ends any drag in progress, and clearing the override restores
                // normal cursors.
                FlowSheet.ReleaseMouseCapture();
                Mouse.OverrideCursor = null;
            }

            // Keeps the ribbon toggle in step when the command came from a menu item.
            if (PanButton != null)
                PanButton.IsChecked = isPanning;
        }

        // =====================================================
        // Show grid
        // =====================================================
        private void ShowGrid_Click(object sender, RoutedEventArgs e)
        {


            // Any other sender hides the grid.
            bool isVisible = sender switch
            {
                ToggleButton tb => tb.IsChecked == true,
                Fluent.MenuItem mi => mi.IsChecked,
                _ => false,
            };

            // Persisted as the lowercase string "true" or "false" in the user settings.
            AppSettings.GlobalProjectData.UserSetItem.Data[102] = isVisible.ToString().ToLower();



            // Remove or add grid lines
            RunOnAllFlowSheetContexts(() =>
            {
                foreach (UIElement line in gridLines)
                    FlowSheet.Children.Remove(line);
                gridLines.Clear();
                if (isVisible) DrawGridLines();
            });


            // Keep both toggles in sync
            if (ShowGridButton != null)
                ShowGridButton.IsChecked = isVisible;

            // Mark as dirty so reopened project also saves this setting
            WinHelper.MarkDirty("Show Grid Click");


        }

        private void FlowsheetSizeSet_Click(object sender, RoutedEventArgs e)
        {
            // Shares the dialog-opening path with other callers, which can pass a different owner
            // window.
            OpenFlowsheetSizeSettings(this);
        }

        /// <summary>
        /// Opens the Settings dialog with the Flowsheet tab selected.
        /// </summary>
        internal void OpenFlowsheetSizeSettings(Window owner)
        {
            // The Flowsheet tab is selected before the modal dialog is shown.
            var winSettings = new settingsWindow(AllItems) { Owner = owner };
            winSettings.SelectFlowsheetTab();
            WinHelper.ShowDialogWithShake(winSettings);
        }

        /// <summary>
        /// Returns the furthest right and bottom edges of the content, at least 50 px, divided by
        /// 20 and rounded up, with each side capped at 1000. For example, a right edge of 1234
        /// gives ceil(61.7) = 62, and an empty canvas gives ceil(2.5) = 3.
        /// </summary>
        private (int X, int Y) GetMinimumCanvasSizeFromContent()
        {
            double minWidth = 50;
            double minHeight = 50;

            foreach (UIElement child in FlowSheet.Children)
            {
                // Skip elements whose ZIndex < 0 (e.g., background layers)
                if (Panel.GetZIndex(child) < 0)
                    continue;

                if (child is not FrameworkElement fe)
                    continue;

                // Read Canvas coordinates
                double left = Canvas.GetLeft(fe);
                double top = Canvas.GetTop(fe);

                // Elements with no Canvas position are measured from 0.
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;

                // Rendered sizes are used, so elements not yet laid out contribute only their
                // position.
                double width = double.IsNaN(fe.ActualWidth) ? 0 : fe.ActualWidth;
                double height = double.IsNaN(fe.ActualHeight) ? 0 : fe.ActualHeight;

                double right = left + width;
                double bottom = top + height;

                // Expand bounds
                minWidth = Math.Max(minWidth, right);
                minHeight = Math.Max(minHeight, bottom);
            }

            minWidth = Math.Ceiling(minWidth / 20);
            minHeight = Math.Ceiling(minHeight / 20);

            // The 1000 cap applies after the division, so it is in the same 20-px units.
            minWidth = Math.Min(minWidth, 1000);
            minHeight = Math.Min(minHeight, 1000);

            return ((int)minWidth, (int)minHeight);
        }

        // Modeless single-instance palette
        private void ModelPalette_Click(object sender, RoutedEventArgs e)
        {
            // Only one palette is allowed: an existing one is restored from minimized and brought
            // forward instead of a second being created.
            var existing = Application.Current.Windows.OfType<Palette>().FirstOrDefault();
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                existing.Focus();
                return;
            }

            // Shown modeless, with this window as owner so the palette stays above it.
            var cw = new Palette { Owner = this };
            cw.Show();
        }

        private async void PipeWorkBook_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while PipeWorkbookView.Active is set, so a second pipe workbook tab is
            // not opened.
            if (PipeWorkbookView.Active != null) return;
            await OpenPipebookTabAsync();


        }


        private async void EquipmentWorkBook_Click(object sender, RoutedEventArgs e)
        {
            // Same single-tab guard as the pipe workbook, using EquipmentWorkbookView.Active.
            if (EquipmentWorkbookView.Active != null) return;
            await OpenEquipmentbookTabAsync();
        }

        private async void InstrumentWorkBook_Click(object sender, RoutedEventArgs e)
        {
            // Same single-tab guard, using InstrumentWorkbookView.Active.
            if (InstrumentWorkbookView.Active != null) return;
            await OpenInstrumentbookTabAsync();
        }

        private async void HMB_Click(object sender, RoutedEventArgs e)
        {
            // Same single-tab guard, using HMBbookView.Active.
            if (HMBbookView.Active != null) return;
            await OpenHMBbookTabAsync();
        }

        private void PlotSetting_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same modal settings dialog, with the Plot tab selected.
            var winSettings = new settingsWindow(AllItems) { Owner = this };
            winSettings.SelectPlotTab();
            WinHelper.ShowDialogWithShake(winSettings);
        }

        // Modeless single-instance 3D model
        private void PlotPlan3D_Click(object sender, RoutedEventArgs e)
        {
            // An existing 3D window may be hidden rather than closed, so it is also shown again
            // before it is activated.
            var existing = Application.Current.Windows.OfType<Win3DRender>().FirstOrDefault();
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                if (!existing.IsVisible)
                    existing.Show();
                existing.Activate();
                existing.Focus();
                return;
            }

            var win = new Win3DRender(AllItems) { Owner = this };
            win.Show();

        }


        /// <summary>
        /// Two definitions match when their base type is equal (case-insensitive), their width and
        /// height are within 1e-6, and they have the same connector names at positions within 1e-6;
        /// a null connector list counts as empty.
        /// </summary>
        private static bool HasSameImmutableUserShapeGeometry(ProjectUserShape existing, ProjectUserShape incoming)
        {
            if (!string.Equals(existing.BaseType, incoming.BaseType, StringComparison.OrdinalIgnoreCase))
                return false;

            if (Math.Abs(existing.Width - incoming.Width) > 1e-6 ||
                Math.Abs(existing.Height - incoming.Height) > 1e-6)
                return false;

            // Both lists are sorted by name so an index-by-index comparison ignores their original
            // order.
            var existingConnectors = (existing.Connectors ?? new List<ProjectUserShapeConnector>())
                .OrderBy(connector => connector.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var incomingConnectors = (incoming.Connectors ?? new List<ProjectUserShapeConnector>())
                .OrderBy(connector => connector.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (existingConnectors.Count != incomingConnectors.Count)
                return false;

            for (int i = 0; i < existingConnectors.Count; i++)
            {
                var existingConnector = existingConnectors[i];
                var incomingConnector = incomingConnectors[i];

                if (!string.Equals(existingConnector.Name, incomingConnector.Name, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (Math.Abs(existingConnector.X - incomingConnector.X) > 1e-6 ||
                    Math.Abs(existingConnector.Y - incomingConnector.Y) > 1e-6)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds "USR_" plus the first 8 hex digits of a GUID in uppercase. Add both checks and
        /// reserves the ID, so later calls with the same set cannot reuse it.
        /// </summary>
        private static string CreatePasteUserShapeId(ISet<string> usedIds)
        {
            string newId;

            do
            {
                newId = "USR_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            }
            while (!usedIds.Add(newId));

            return newId;
        }

        /// <summary>
        /// Merges the user-shape definitions referenced by pasted items into the project registry.
        /// It returns false when the user cancels or a conflict cannot be honoured, and throws
        /// InvalidDataException when the copied package is inconsistent.
        /// </summary>
        private bool TryApplyClipboardUserShapes(
             PesFlowsheetClipboardData? clipboardData,
             IReadOnlyCollection<DrawingItem> restoredShapeItems)
        {
            // Collects the distinct symbol IDs the pasted items reference, trimmed and compared
            // case-insensitively; items whose Data is too short are skipped.
            var restoredIds = restoredShapeItems
                .Where(item => item?.Data != null && item.Data.Count > USER_SHAPE_ID_DATA_INDEX)
                .Select(item => item.Data[USER_SHAPE_ID_DATA_INDEX]?.Trim() ?? "")
                .Where(symbolId => !string.IsNullOrWhiteSpace(symbolId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no referenced user shapes there is nothing to merge, and the registry is left
            // as it is.
            if (restoredIds.Count == 0)
                return true;

            var packageShapes = new Dictionary<string, ProjectUserShape>(StringComparer.OrdinalIgnoreCase);

            // Indexes every definition in the package. A repeated symbol ID throws before anything
            // is changed.
            foreach (var packageShape in clipboardData.UserShapes ?? new List<PesClipboardUserShape>())
            {
                var shape = RestorePesClipboardUserShape(packageShape);

                if (!packageShapes.TryAdd(shape.SymbolId, shape))
                {
                    throw new InvalidDataException(
                        $"The copied data contains a duplicate user symbol ID: {shape.SymbolId}");
                }
            }

            // Each referenced ID must have a definition in the package, or the paste is rejected.
            foreach (var restoredId in restoredIds)
            {
                if (!packageShapes.ContainsKey(restoredId))
                {
                    throw new InvalidDataException(
                        $"The copied data does not contain the definition of user symbol '{restoredId}'.");
                }
            }

            var conflicts = new List<UserShapeConflictInfo>();

            // A conflict exists only when the ID is already in the project and its contents
            // differ; new IDs and identical definitions never reach the dialog.
            foreach (var restoredId in restoredIds)
            {
                var incomingShape = packageShapes[restoredId];

                if (!_projectUserShapes.TryGetValue(restoredId, out var existingShape))
                    continue;

                if (!AreProjectUserShapeContentsEqual(existingShape, incomingShape))
                    conflicts.Add(new UserShapeConflictInfo(existingShape, incomingShape));
            }

            var decisions = new Dictionary<string, UserShapeConflictAction>(StringComparer.OrdinalIgnoreCase);

            if (conflicts.Count > 0)
            {
                var conflictWindow = new Win_UserShapeConflict(conflicts) { Owner = this };
                var accepted = WinHelper.ShowDialogWithShake(conflictWindow);

                // Cancelling the dialog returns false before the registry is touched.
                if (accepted != true)
                    return false;

                foreach (var decision in conflictWindow.Decisions)
                    decisions[decision.Key] = decision.Value;
            }

            // Validates all decisions before any change: a conflict kept under its existing ID
            // needs identical fixed geometry, otherwise a warning is shown and the paste is
            // aborted.
            foreach (var conflict in conflicts)
            {
                if (!decisions.TryGetValue(conflict.Incoming.SymbolId, out var action))
                    continue;

                if (action == UserShapeConflictAction.ImportAsNew)
                    continue;

                if (!HasSameImmutableUserShapeGeometry(conflict.Existing, conflict.Incoming))
                {
                    MessageBox.Show(
                        this,
                        $"The user symbol '{conflict.Incoming.DisplayName}' has different fixed " +
                        "geometry from the symbol already stored in this project.\n\n" +
                        "Only 'Import as New' can be used for this conflict.",
                        "User Symbol Conflict",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }
            }

            // Works on cloned copies, so the live registry stays unchanged until
            // ReplaceProjectUserShapes is called.
            var mergedShapes = _projectUserShapes.Values
                .Select(shape => CloneProjectUserShape(shape, null))
                .ToDictionary(shape => shape.SymbolId, StringComparer.OrdinalIgnoreCase);

            // Seeded with every current ID so generated IDs cannot collide with existing shapes.
            var usedIds = new HashSet<string>(
                mergedShapes.Keys,
                StringComparer.OrdinalIgnoreCase);

            var symbolIdRemap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var replacedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var registryChanged = false;

            foreach (var restoredId in restoredIds)
            {
                var incomingShape = packageShapes[restoredId];

                // An ID unknown to the project is added as a clone of the incoming definition.
                if (!mergedShapes.TryGetValue(restoredId, out var existingShape))
                {
                    mergedShapes[restoredId] = CloneProjectUserShape(incomingShape, null);
                    usedIds.Add(restoredId);
                    registryChanged = true;
                    continue;
                }

                if (AreProjectUserShapeContentsEqual(existingShape, incomingShape))
                    continue;

                // An ID with no recorded decision defaults to replacing the existing definition.
                var action = decisions.TryGetValue(restoredId, out var conflictAction)
                    ? conflictAction
                    : UserShapeConflictAction.ReplaceExisting;

                if (action == UserShapeConflictAction.UseExisting)
                    continue;

                // Import as New stores the incoming shape under a fresh ID and records the remap,
                // so the pasted items can be retargeted below.
                if (action == UserShapeConflictAction.ImportAsNew)
                {
                    var newId = CreatePasteUserShapeId(usedIds);
                    mergedShapes[newId] = CloneProjectUserShape(incomingShape, newId);
                    symbolIdRemap[restoredId] = newId;
                    registryChanged = true;
                    continue;
                }

                // A replacement keeps the ID and is recorded so that instances already on the
                // canvas are redrawn with the new definition.
                mergedShapes[restoredId] = CloneProjectUserShape(incomingShape, restoredId);
                replacedIds.Add(restoredId);
                registryChanged = true;
            }

            // Only a real change opens the transaction: the previous registry is cloned for
            // rollback and the replaced IDs are kept so a rollback can redraw them.
            if (registryChanged)
            {
                _pasteUserShapeRegistryBackup = _projectUserShapes.Values
                    .Select(shape => CloneProjectUserShape(shape, null))
                    .ToList();

                _pasteReplacedUserShapeIds.Clear();
                _pasteReplacedUserShapeIds.UnionWith(replacedIds);

                ReplaceProjectUserShapes(mergedShapes.Values);
                RedrawProjectUserShapeInstances(replacedIds);
            }

            // Points pasted items at their new IDs; the lookup uses the trimmed ID, so the stored
            // value is normalised only for remapped items.
            foreach (var item in restoredShapeItems)
            {
                if (item?.Data == null || item.Data.Count <= USER_SHAPE_ID_DATA_INDEX)
                    continue;

                var oldId = item.Data[USER_SHAPE_ID_DATA_INDEX]?.Trim() ?? "";

                if (symbolIdRemap.TryGetValue(oldId, out var newId))
                    item.Data[USER_SHAPE_ID_DATA_INDEX] = newId;
            }

            return true;
        }






        /// <summary>
        /// Clears the selection and preview, then redraws every item whose symbol ID is in the set,
        /// passing Data[2] to DrawShapeByName. Blank IDs are dropped, and an empty set does
        /// nothing.
        /// </summary>
        private void RedrawProjectUserShapeInstances(IEnumerable<string> symbolIds)
        {
            var ids = symbolIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (ids.Count == 0)
                return;

            selectedElement = null;
            UpdatePreviewBox(null);

            // Loops over a list snapshot of the matching items rather than over AllItems itself.
            foreach (var item in AllItems
                .Where(item =>
                    item.Data.Count > USER_SHAPE_ID_DATA_INDEX &&
                    ids.Contains(item.Data[USER_SHAPE_ID_DATA_INDEX]))
                .ToList())
            {
                DrawShapeByName(item.Data[2]);
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open. Otherwise it restores the backed-up registry,
        /// which also drops shapes added or imported by the paste.
        /// </summary>
        private void RollbackPasteUserShapeTransaction()
        {
            if (_pasteUserShapeRegistryBackup == null)
                return;

            var backup = _pasteUserShapeRegistryBackup
                .Select(shape => CloneProjectUserShape(shape, null))
                .ToList();
            var replacedIds = _pasteReplacedUserShapeIds
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The transaction fields are cleared before the restore, so a second rollback or a
            // later commit is a no-op.
            _pasteUserShapeRegistryBackup = null;
            _pasteReplacedUserShapeIds.Clear();

            ReplaceProjectUserShapes(backup);
            // Items using replaced IDs are redrawn so they show their original definitions again.
            RedrawProjectUserShapeInstances(replacedIds);
        }


        /// <summary>
        /// Dropping the backup ends the transaction, so a later rollback does nothing.
        /// </summary>
        private void CommitPasteUserShapeTransaction()
        {
            _pasteUserShapeRegistryBackup = null;
            _pasteReplacedUserShapeIds.Clear();
        }


        // ---------------- Loading Popup (responsive) ----------------

        /// <summary>
        /// Shows a lightweight always-on-top loading window only if the work takes longer than delayMs.
        /// Runs on its own STA thread so it stays responsive while WinExec blocks the main thread.
        /// </summary>
        private void StartLoadingPopupDelayed(
            int delayMs,
            string title = "Loading…",
            string message = "Please wait…",
            int forceCloseMs = 30000)
        {
            // If a previous popup is still around, make sure it is closed first.
            CloseLoadingPopup();

            // The token is copied into a local so the thread keeps it after CloseLoadingPopup
            // nulls the field.
            _loadingCts = new CancellationTokenSource();
            var token = _loadingCts.Token;

            // WaitOne returns true when cancellation arrives before delayMs. In that case the
            // thread exits without ever creating a window, so fast work shows no popup.
            _loadingThread = new Thread(() =>
            {
                // Wait up to delayMs; if canceled, exit thread
                if (token.WaitHandle.WaitOne(delayMs))
                    return;

                // Stored so the UI thread can marshal the close onto this thread, which owns the
                // popup.
                _loadingDispatcher = Dispatcher.CurrentDispatcher;

                _loadingPopup = new LoadingPopupWindow(title, message);

                // IMPORTANT:
                // If the user closes the popup window by itself, close the dispatcher loop too.
                _loadingPopup.Closed += (_, __) =>
                {
                    try { Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
                    catch { }
                };

                _loadingPopup.Show();

                // Force-close protection: if WinExec hangs longer than forceCloseMs, close popup automatically.
                var timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(forceCloseMs)
                };
                timer.Tick += (_, __) =>
                {
                    timer.Stop();
                    try { _loadingPopup?.Close(); } catch { }
                };
                timer.Start();

                // Keep this thread responsive until popup is closed
                Dispatcher.Run();
            });

            // As a background thread it will not keep the process alive, and WPF windows need an
            // STA thread.
            _loadingThread.IsBackground = true;
            _loadingThread.SetApartmentState(ApartmentState.STA);
            _loadingThread.Start();
        }

        /// <summary>
        /// Closes the loading popup (if it was shown) and stops its background thread/dispatcher.
        /// Safe to call multiple times.
        /// </summary>
        private void CloseLoadingPopup()
        {
            // Cancelling first stops a thread that is still in its delay before any popup appears.
            try { _loadingCts?.Cancel(); } catch { }

            // The fields are read into locals and then cleared, so repeated calls are no-ops and a
            // new popup can be started right away.
            var disp = _loadingDispatcher;
            var popup = _loadingPopup;

            _loadingCts = null;
            _loadingPopup = null;
            _loadingDispatcher = null;
            _loadingThread = null;

            // With no dispatcher or popup recorded yet there is nothing to close.
            if (disp == null || popup == null)
                return;

            try
            {
                // The popup can only be closed on its own thread, so Close is posted there at Send
                // priority.
                disp.BeginInvoke(new Action(() =>
                {
                    try { popup.Close(); } catch { }
                }), DispatcherPriority.Send);
            }
            catch
            {
                // If dispatcher already shut down, ignore.
            }
        }
    }


}
