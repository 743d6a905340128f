/*
 * Hosts the main window's flow sheets as documents in an AvalonDock pane and points the window's
 * drawing state at whichever sheet is current. Each sheet has a FlowSheetInfo in _flowSheets and a
 * FlowSheetDocumentContext in _flowSheetContexts, keyed by sheet Id, which holds its view, its
 * LayoutDocument and its per-sheet routing and zoom state. Properties such as FlowSheet, gridLines
 * and currentZoom forward to CurrentFlowSheetContext, so RunWithFlowSheetContext can make the same
 * code run against another sheet for a while. A "+" document sits after the sheet documents and
 * sends activation back to the active sheet. _suppressFlowSheetActivation silences the activation
 * handlers while documents are removed in bulk. Backstage tab presses are swallowed and turned
 * into the matching command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Models;
using Xceed.Wpf.AvalonDock.Layout;

namespace OBLELIX
{
    public partial class MainWindow : Fluent.RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Each backstage handler marks the press handled in the preview phase, so the normal
        /// mouse-down handling of the tab does not run, and then gives the command to
        /// RunBackstageAction together with the sender.
        /// </summary>
        private void TabNewAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The click handler is called directly with a fresh RoutedEventArgs, so it sees no
            // source from this press.
            RunBackstageAction(sender, () => New_Click(sender, new RoutedEventArgs()));
        }

        private void TabSaveAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () => Save_Click(sender, new RoutedEventArgs()));
        }

        private void TabSaveAsAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () => SaveAs_Click(sender, new RoutedEventArgs()));
        }

        private void TabSetReportAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () => SetReport_Click(sender, new RoutedEventArgs()));
        }

        private void TabPrintAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () => Print_Click(sender, new RoutedEventArgs()));
        }

        private void TabOptionAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () =>
            {
                    OpenProjectOptions(ProjectOptionSection.Flowsheet, this);
            });
        }

        private void TabAboutAction_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RunBackstageAction(sender, () => About_Click(sender, new RoutedEventArgs()));
        }

        /// <summary>
        /// FlowSheet resolves through CurrentFlowSheetContext, so focus goes to the canvas of the
        /// sheet that is current at the time of the call.
        /// </summary>
        private void CloseBackstageAndFocusFlowSheet()
        {
            if (MainBackstage?.IsOpen == true)
            {
                MainBackstage.IsOpen = false;
            }

            FlowSheet.Visibility = Visibility.Visible;  // ⭐ 強制恢復顯示
            // Clearing focus first drops any focus left in the backstage before the canvas takes
            // it.
            Keyboard.ClearFocus();
            FlowSheet.Focus();
            Keyboard.Focus(FlowSheet);
        }

        /// <summary>
        /// Closes owned windows and the docked workbook documents, then clears each workbook view's
        /// active reference; every step has its own catch, so one failure does not stop the rest.
        /// </summary>
        private void CloseAllChildWindows()
        {
            // The comparer ignores case, so a ContentId such as "pipeworkbook" also matches.
            var workbookIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "PipeWorkbook",
                "InstrumentWorkbook",
                "EquipmentWorkbook",
                "HMBWorkbook"
            };

            // ToArray takes a snapshot, so the loop does not enumerate the collection while
            // windows close.
            foreach (var window in OwnedWindows.Cast<Window>().ToArray())
            {
                try { window.Close(); }
                catch { }
            }

            // ToList collects the matching documents before any is closed, because closing
            // detaches them from the layout tree being walked.
            foreach (var doc in GetAllDockDocuments()
                .Where(d => d.ContentId is not null && workbookIds.Contains(d.ContentId))
                .ToList())
            {
                // The content is taken before Close, so it can still be disposed and cleared from
                // the document if Close throws.
                var content = doc.Content;

                try
                {
                    (content as IDisposable)?.Dispose();
                    doc.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The finally block clears Content whether or not Dispose and Close succeeded.
                    doc.Content = null;
                    content = null;
                }
            }

            try { PipeWorkbookView.ClearActive(); }
            catch { }

            try { EquipmentWorkbookView.ClearActive(); }
            catch { }

            try { InstrumentWorkbookView.ClearActive(); }
            catch { }

            try { HMBbookView.ClearActive(); }
            catch { }
        }

        /// <summary>
        /// Walks every descendant of the host's layout root, so it finds documents anywhere under
        /// that root, not only in DocumentsHost; with no host or root it yields nothing.
        /// </summary>
        private IEnumerable<LayoutDocument> GetAllDockDocuments()
        {
            return DocumentsHost?.Root is LayoutElement root
                ? root.Descendents().OfType<LayoutDocument>()
                : Enumerable.Empty<LayoutDocument>();
        }




        /// <summary>
        /// The "+" document has an empty Grid, cannot be closed or floated, and is placed after the
        /// sheets. If it becomes active, its handler deactivates it and reactivates the active
        /// sheet's document, so it never stays selected; sheets are added by the preview mouse
        /// handler instead.
        /// </summary>
        private void EnsureAddFlowSheetDocument()
        {
            // When the field is set but the document is no longer in DocumentsHost, a new one is
            // built and added.
            if (_addFlowSheetDocument is not null && DocumentsHost.Children.Contains(_addFlowSheetDocument))
            {
                return;
            }

            _addFlowSheetDocument = new LayoutDocument
            {
                ContentId = AddFlowSheetDocumentId,
                Title = "+",
                CanClose = false,
                CanFloat = false,
                Content = new Grid()
            };
            DocumentsHost.Children.Add(_addFlowSheetDocument);
            // The handler reads the field rather than a local, so it acts on whichever plus
            // document the field holds.
            _addFlowSheetDocument.IsActiveChanged += (_, __) =>
            {
                if (_suppressFlowSheetActivation)
                {
                    return;
                }

                var plusDocument = _addFlowSheetDocument;
                if (plusDocument?.IsActive != true)
                {
                    return;
                }

                plusDocument.IsActive = false;
                // Activation returns to the sheet named by _activeFlowSheetId only while that
                // sheet's document still has a parent; otherwise no document is activated.
                if (!_suppressFlowSheetActivation &&
                    !string.IsNullOrWhiteSpace(_activeFlowSheetId) &&
                    TryGetFlowSheetContext(_activeFlowSheetId!, out var activeContext))
                {
                    var document = activeContext!.Document;
                    if (document?.Parent is null)
                    {
                        return;
                    }

                    document.IsActive = true;
                }
            };
        }

        /// <summary>
        /// A left press on the plus tab adds a sheet with the next generated name and is marked
        /// handled so the press itself does not select the tab.
        /// </summary>
        private void AddFlowSheetTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AddFlowSheet(GetNextFlowSheetName());
            e.Handled = true;
        }

        /// <summary>
        /// The right press is swallowed so the plus tab gets no right-click handling.
        /// </summary>
        private void AddFlowSheetTab_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        public IReadOnlyList<FlowSheetInfo> FlowSheets => _flowSheets;

        /// <summary>
        /// The OPC link info is always synced against the sheet list. Tables and windows are
        /// refreshed only when refreshTables is true. Each open opccWindow is refreshed from the
        /// item in AllItems that has the same Id, ignoring case, not from its tagged instance.
        /// Windows whose item has gone are left as they are.
        /// </summary>
        public void SyncOpcSheetLinkInfo(bool refreshTables = false)
        {
            Helpers.OffPageConnectionCore.SyncOpcSheetLinkInfo(AllItems, _flowSheets);
            if (!refreshTables)
            {
                return;
            }

            RefreshShownDataGrids("opcc");
            foreach (var window in System.Windows.Application.Current.Windows.OfType<opccWindow>())
            {
                if (window.Tag is not DrawingItem taggedItem)
                {
                    continue;
                }

                var currentItem = AllItems.FirstOrDefault(item => string.Equals(item.Id, taggedItem.Id, StringComparison.OrdinalIgnoreCase));
                if (currentItem is not null)
                {
                    window.opccRefreshFromData(currentItem);
                }
            }
        }

        /// <summary>
        /// Roles are normalized before the links are synced and errors are recomputed, so the sync
        /// sees the new roles. Here only the grids depend on refreshTables; open windows are always
        /// refreshed.
        /// </summary>
        public void RefreshOpcTopologyState(bool refreshTables = true)
        {
            Helpers.OffPageConnectionCore.NormalizeOpcRolesAfterTopologyChange(AllItems);
            Helpers.OffPageConnectionCore.SyncOpcSheetLinkInfo(AllItems, _flowSheets);
            opccWindow.RefreshAllOpccErrors(AllItems);

            if (refreshTables)
            {
                RefreshShownDataGrids("opcc");
            }

            foreach (var window in System.Windows.Application.Current.Windows.OfType<opccWindow>())
            {
                if (window.Tag is not DrawingItem taggedItem)
                {
                    continue;
                }

                var currentItem = AllItems.FirstOrDefault(item =>
                    string.Equals(item.Id, taggedItem.Id, StringComparison.OrdinalIgnoreCase));
                if (currentItem is not null)
                {
                    window.opccRefreshFromData(currentItem);
                }
            }
        }

        public string ActiveFlowSheetId => _activeFlowSheetId;

        /// <summary>
        /// Lazily yields views in _flowSheets order and skips sheets that have no context.
        /// </summary>
        internal IEnumerable<FlowSheetView> GetFlowSheetViews()
        {
            return _flowSheets
                .Where(x => _flowSheetContexts.ContainsKey(x.Id))
                .Select(x => _flowSheetContexts[x.Id].View);
        }

        internal List<ReportFlowSheetSource> GetReportFlowSheetSources()
        {
            // The order data is updated before the list is read, and the result is built in sheet
            // order.
            UpdateFlowSheetOrderData(false);

            return _flowSheets
                .Where(sheet => _flowSheetContexts.ContainsKey(sheet.Id))
                .Select(sheet =>
                {
                    var view = _flowSheetContexts[sheet.Id].View;
                    return new ReportFlowSheetSource(
                        sheet.Id,
                        sheet.Name,
                        view.FlowSheet,
                        view.AnnotationSheet);
                })
                .ToList();
        }

        /// <summary>
        /// A temporary context set by RunWithFlowSheetContext wins, then the active one, then the
        /// bootstrap one; every forwarding property below follows this order.
        /// </summary>
        private FlowSheetDocumentContext CurrentFlowSheetContext =>
            _temporaryFlowSheetContext ?? _activeFlowSheetContext ?? _bootstrapFlowSheetContext;

        private FlowSheetInfo ActiveFlowSheet => _activeFlowSheetContext?.Info;

        internal ScrollViewer MainScrollViewer => CurrentFlowSheetContext.View.MainScrollViewer;
        public Canvas OverallSheet => CurrentFlowSheetContext.View.OverallSheet;
        public Canvas FlowSheet => CurrentFlowSheetContext.View.FlowSheet;
        public Canvas AnnotationSheet => CurrentFlowSheetContext.View.AnnotationSheet;
        public Viewbox PreviewImage => CurrentFlowSheetContext.View.PreviewImage;
        public Rectangle PreviewBox => CurrentFlowSheetContext.View.PreviewBox;

        /// <summary>
        /// These members forward to the current context; the setters write into it, so a value set
        /// during a temporary run stays with that sheet.
        /// </summary>
        private List<UIElement> gridLines => CurrentFlowSheetContext.GridLines;
        private bool[,] shapeObstacleMap
        {
            get => CurrentFlowSheetContext.ShapeObstacleMap;
            set => CurrentFlowSheetContext.ShapeObstacleMap = value;
        }
        private Dictionary<string, HashSet<(int x1, int y1, int x2, int y2)>> _connSegmentsByName => CurrentFlowSheetContext.ConnectorSegmentsByName;
        private Dictionary<string, HashSet<(int x, int y)>> _connCornersByName => CurrentFlowSheetContext.ConnectorCornersByName;
        private HashSet<(int x1, int y1, int x2, int y2)> _connSegmentsAll => CurrentFlowSheetContext.ConnectorSegmentsAll;
        private HashSet<(int x, int y)> _connCornersAll => CurrentFlowSheetContext.ConnectorCornersAll;
        private List<Rectangle> obstacleRects => CurrentFlowSheetContext.ObstacleRects;
        private double currentZoom
        {
            get => CurrentFlowSheetContext.CurrentZoom;
            set => CurrentFlowSheetContext.CurrentZoom = value;
        }
        private double previousZoom
        {
            get => CurrentFlowSheetContext.PreviousZoom;
            set => CurrentFlowSheetContext.PreviousZoom = value;
        }
        /// <summary>
        /// Gives "SHEET_" plus the first 8 hex digits of a new GUID in upper case, e.g.
        /// SHEET_3F2A9C1B.
        /// </summary>
        private static string CreateFlowSheetId() =>
            "SHEET_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

        /// <summary>
        /// Only items whose first Data entry starts with SHP, CON, ANC or ANN_, ignoring case,
        /// count as drawn on a sheet; "con_12" qualifies, while null Data, empty Data or a null
        /// first entry give false.
        /// </summary>
        private static bool IsFlowSheetVisualItem(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count == 0)
            {
                return false;
            }

            var type = item.Data[0] ?? "";
            return type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                   type.StartsWith("CON", StringComparison.OrdinalIgnoreCase) ||
                   type.StartsWith("ANC", StringComparison.OrdinalIgnoreCase) ||
                   type.StartsWith("ANN_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares with the current context, so during a temporary run it tests against that
        /// sheet, not the active one.
        /// </summary>
        private bool IsItemOnActiveFlowSheet(DrawingItem item) =>
            item != null && string.Equals(item.SheetId, CurrentFlowSheetContext.Info.Id, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses _activeFlowSheetId rather than the current context, so a temporary context does not
        /// change where new items go; non-visual items keep their SheetId.
        /// </summary>
        private void AssignItemToActiveFlowSheet(DrawingItem item)
        {
            if (item == null || !IsFlowSheetVisualItem(item))
            {
                return;
            }

            item.SheetId = _activeFlowSheetId;
        }

        private bool TryGetFlowSheetContext(string sheetId, out FlowSheetDocumentContext context)
        {
            // Blank ids return false without a lookup, which also keeps a null key away from the
            // dictionary.
            if (!string.IsNullOrWhiteSpace(sheetId) &&
                _flowSheetContexts.TryGetValue(sheetId, out context))
            {
                return true;
            }

            context = null;
            return false;
        }

        /// <summary>
        /// Returns true only if the action ran on another sheet. False means the action did not
        /// run, either because the item's sheet is unknown or because it is already current.
        /// </summary>
        private bool RunOnItemOwnerFlowSheet(DrawingItem item, Action action)
        {
            if (item is null || !TryGetFlowSheetContext(item.SheetId, out var context))
            {
                return false;
            }

            if (ReferenceEquals(CurrentFlowSheetContext, context))
            {
                return false;
            }

            RunWithFlowSheetContext(context, action);
            return true;
        }

        /// <summary>
        /// The previous temporary context is restored in finally, so nested calls unwind in order
        /// and an exception in the action leaves no swap behind.
        /// </summary>
        private void RunWithFlowSheetContext(FlowSheetDocumentContext context, Action action)
        {
            var previousContext = _temporaryFlowSheetContext;
            try
            {
                _temporaryFlowSheetContext = context;
                action();
            }
            finally
            {
                _temporaryFlowSheetContext = previousContext;
            }
        }

        /// <summary>
        /// Runs the action once per sheet in _flowSheets order; each run sees a different
        /// CurrentFlowSheetContext, and sheets without a context are skipped.
        /// </summary>
        private void RunOnAllFlowSheetContexts(Action action)
        {
            foreach (var sheet in _flowSheets)
            {
                if (_flowSheetContexts.TryGetValue(sheet.Id, out var context))
                {
                    RunWithFlowSheetContext(context, action);
                }
            }
        }

        /// <summary>
        /// A palette drag carries both Shape and Icon data and no FromExisting marker, so dragging
        /// an existing item is not one.
        /// </summary>
        private static bool IsPaletteShapeDrag(IDataObject data)
        {
            return data is not null &&
                   data.GetDataPresent("Shape") &&
                   data.GetDataPresent("Icon") &&
                   !data.GetDataPresent("FromExisting");
        }

        /// <summary>
        /// Makes the sheet under a palette drag active without focusing its canvas, so a drop onto
        /// an inactive sheet lands there.
        /// </summary>
        private void ActivateFlowSheetForPaletteDrag(FlowSheetDocumentContext context, DragEventArgs e)
        {
            if (!IsPaletteShapeDrag(e.Data))
            {
                return;
            }

            if (!ReferenceEquals(_activeFlowSheetContext, context))
            {
                ActivateFlowSheetContext(context.Info.Id, activateDocument: true, focusCanvas: false);
            }

            HookFlowSheetHostWindow(context);
        }

        /// <summary>
        /// In palette click mode with a shape chosen, hovering over another sheet makes it active;
        /// mouse moves are forwarded only for the active sheet, so moves over other sheets are
        /// ignored.
        /// </summary>
        private void FlowSheetHoverMouseMove(FlowSheetDocumentContext context, object sender, MouseEventArgs e)
        {
            if (isPaletteClickMode &&
                !string.IsNullOrWhiteSpace(clickedShapeType) &&
                !ReferenceEquals(_activeFlowSheetContext, context))
            {
                ActivateFlowSheetContext(context.Info.Id, activateDocument: true, focusCanvas: false);
            }

            if (ReferenceEquals(_activeFlowSheetContext, context))
            {
                FlowSheet_MouseMove(sender, e);
            }
        }

        // Reset the workspace to a single default flow sheet.
        private void InitializeDefaultFlowSheets()
        {
            // The new context is set as active before its document is activated, so that
            // document's IsActiveChanged handler finds it active and does not call
            // SwitchFlowSheet.
            ClearFlowSheetDocuments();
            _flowSheets.Clear();

            var sheet = new FlowSheetInfo
            {
                Id = CreateFlowSheetId(),
                Name = "Flowsheet 1",
                Zoom = 1.0
            };
            _flowSheets.Add(sheet);

            var context = CreateFlowSheetDocument(sheet);
            _activeFlowSheetContext = context;
            _activeFlowSheetId = sheet.Id;
            EnsureAddFlowSheetDocument();
            context.Document.IsActive = true;
            RefreshFlowSheetTabs();
            UpdateFlowSheetOrderData(false);
        }

        private void ClearFlowSheetDocuments()
        {
            // The flag stops the document and plus-tab handlers from switching sheets while
            // documents are removed, and finally resets it even if a removal throws.
            _suppressFlowSheetActivation = true;
            try
            {
                foreach (var context in _flowSheetContexts.Values.ToList())
                {
                    UnhookFlowSheetHostWindow(context);
                    RemoveFlowSheetDocument(context.Document);
                }
            }
            finally
            {
                _suppressFlowSheetActivation = false;
            }

            // Once the documents are gone, every active reference is cleared; the active id
            // becomes "" rather than null.
            _temporaryFlowSheetContext = null;
            _activeFlowSheetContext = null;
            _activeFlowSheetId = "";
            _flowSheetContexts.Clear();
        }

        /// <summary>
        /// The document's ContentId is the sheet Id and its content is the sheet's view.
        /// Dictionary.Add throws if a context with that Id already exists, and this happens before
        /// the document joins the host.
        /// </summary>
        private FlowSheetDocumentContext CreateFlowSheetDocument(FlowSheetInfo sheet)
        {
            var context = new FlowSheetDocumentContext(sheet);
            var document = new LayoutDocument
            {
                Title = sheet.Name,
                ContentId = sheet.Id,
                CanClose = false,
                Content = context.View
            };
            context.Document = document;
            // A click on the sheet's tab makes it the active sheet, as a press inside it does;
            // activations that the code makes itself find the sheet already active.
            document.IsActiveChanged += (_, __) =>
            {
                if (document.IsActive && !_suppressFlowSheetActivation && !ReferenceEquals(_activeFlowSheetContext, context))
                {
                    SwitchFlowSheet(sheet.Id);
                }
            };
            _flowSheetContexts.Add(sheet.Id, context);
            WireFlowSheetView(context);

            if (_addFlowSheetDocument is not null && DocumentsHost.Children.Contains(_addFlowSheetDocument))
            {
                // Example: with children [Sheet1, +], IndexOf gives 1, so the new document goes in
                // at 1 and the children become [Sheet1, Sheet2, +].
                var insertIndex = DocumentsHost.Children.IndexOf(_addFlowSheetDocument);
                DocumentsHost.Children.Insert(insertIndex, document);
            }
            else
            {
                DocumentsHost.Children.Add(document);
            }
            return context;
        }

        /// <summary>
        /// Attaches the view's input and drag handlers so that any interaction makes the sheet
        /// active before the shared window handlers run.
        /// </summary>
        private void WireFlowSheetView(FlowSheetDocumentContext context)
        {
            var view = context.View;
            view.FlowSheet.FocusVisualStyle = null;
            view.MainScrollViewer.FocusVisualStyle = null;

            // Queued at Loaded priority, so the host window is hooked after the view has finished
            // loading.
            view.Loaded += (_, __) => Dispatcher.BeginInvoke(new Action(() => HookFlowSheetHostWindow(context)), System.Windows.Threading.DispatcherPriority.Loaded);

            // Registered with handledEventsToo, so key events reach these handlers even after an
            // inner control has handled them.
            view.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, e) => FlowSheetView_PreviewKeyDown(context, e)), true);
            view.AddHandler(Keyboard.PreviewKeyUpEvent, new KeyEventHandler((_, e) => FlowSheetView_PreviewKeyUp(context, e)), true);

            // Any press inside the view makes its sheet active. The canvas takes keyboard focus
            // only if the press did not start in a text box, password box or combo box, so those
            // controls keep focus while editing.
            view.PreviewMouseDown += (_, e) =>
            {
                ActivateFlowSheetContext(context.Info.Id, activateDocument: true, focusCanvas: false);
                HookFlowSheetHostWindow(context);
                if (!IsTextInputSource(e.OriginalSource as DependencyObject))
                {
                    view.FlowSheet.Focusable = true;
                    view.FlowSheet.Focus();
                    Keyboard.Focus(view.FlowSheet);
                }
            };
            // This handler is added before Window_PreviewMouseWheel, so the sheet is already
            // active when zoom or scroll handling runs.
            view.MainScrollViewer.PreviewMouseWheel += (_, __) =>
            {
                ActivateFlowSheetContext(context.Info.Id, activateDocument: true, focusCanvas: false);
                HookFlowSheetHostWindow(context);
            };

            view.MainScrollViewer.PreviewMouseWheel += Window_PreviewMouseWheel;
            view.MainScrollViewer.PreviewMouseUp += Window_PreviewMouseUp;
            view.MainScrollViewer.PreviewMouseDown += Window_PreviewMouseDown;
            // WPF raises the drag events below only over an element that allows drops; the
            // sheet's canvases inherit this.
            view.MainScrollViewer.AllowDrop = true;
            // handledEventsToo lets a drag still activate the sheet when an inner element has
            // handled the drag event.
            view.MainScrollViewer.AddHandler(DragDrop.DragEnterEvent, new DragEventHandler((sender, e) => ActivateFlowSheetForPaletteDrag(context, e)), true);
            view.MainScrollViewer.AddHandler(DragDrop.DragOverEvent, new DragEventHandler((sender, e) => { ActivateFlowSheetForPaletteDrag(context, e); FlowSheet_DragOver(sender, e); }), true);
            view.MainScrollViewer.DragLeave += FlowSheet_DragLeave;
            view.MainScrollViewer.AddHandler(DragDrop.DropEvent, new DragEventHandler((sender, e) => { ActivateFlowSheetForPaletteDrag(context, e); FlowSheet_Drop(sender, e); }), true);
            view.MainScrollViewer.MouseUp += FlowSheet_MouseUp;
            view.MainScrollViewer.QueryContinueDrag += FlowSheet_QueryContinueDrag;
            view.FlowSheet.MouseDown += FlowSheet_MouseDown;
            // Also registered with handledEventsToo, so hover activation works even when children
            // handle the move.
            view.FlowSheet.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler((sender, e) => FlowSheetHoverMouseMove(context, sender, e)), true);
            view.FlowSheet.QueryContinueDrag += FlowSheet_QueryContinueDrag;
            view.AnnotationSheet.MouseLeftButtonDown += AnnotationLayer_MouseLeftButtonDown;
        }

        /// <summary>
        /// Climbs visual parents for visuals and logical parents for other elements, such as a Run
        /// inside a TextBox, and returns true at the first matching ancestor.
        /// </summary>
        private static bool IsTextInputSource(DependencyObject source)
        {
            DependencyObject current = source;
            while (current is not null)
            {
                if (current is TextBoxBase ||
                    current is PasswordBox ||
                    current is ComboBox)
                {
                    return true;
                }

                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        // Apply the flow sheet tab color when a header is loaded.
        private void FlowSheetTabHeader_Loaded(object sender, RoutedEventArgs e)
        {
            // Only Grid senders get the tab color; anything else is ignored.
            if (sender is not Grid header)
            {
                return;
            }

            ApplyFlowSheetTabColor(header);
        }
    }
}
