using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace OBLELIX
{
    /// <summary>
    /// Shell members of the main window: the bound ribbon properties over the backing fields of
    /// MainWindow.4, the backup store paths and file constants, and the per-sheet view state.
    /// </summary>
    public partial class MainWindow
    {
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Work deferred until the window is shown: the saved user settings (quick access toolbar,
        /// recent projects and backups) and the AI status panel, switched ON as the AI toggle does
        /// when the last connection left its resume flag.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _userSettings = UserSettingsStore.Load();
            LoadQuickAccessToolbar();
            HookQuickAccessItemOrderTracking();
            LoadRecentProjects();
            WireAiCommandCenter();
            if (PesMcpSettings.ResumeEnabled)
                SetAiControlMode("ON");
        }

        public enum TableVariableProfile { Table, QuickView }

        private static double MeasureTableTextWidth(string text, Typeface typeface, double fontSize, double pixelsPerDip) =>
            new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace;

        private static double MeasureTableTextHeight(string text, Typeface typeface, double fontSize, double pixelsPerDip) =>
            new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip).Height;

        // Developer mode only: once a second the developer window shows the project counters.
        private void UpdateDeveloperWindow(object sender, EventArgs e) =>
            _shapeInfoWin?.AppendStatus($"{DateTime.Now:HH:mm:ss}  items {AllItems.Count} · sheets {_flowSheets.Count} · dirty {WinHelper.IsDirty}");

        public void RefreshLeftPalette() => LeftPalette?.RebuildFromAllItems();

        public void UpdateLeftPaletteStatusIconFor2DWin(DrawingItem item) => LeftPalette?.UpdateStatusIcon(item);

        /// <summary>Fluid model chosen on the palette: non-Newtonian pipes are drawn as prnn01.</summary>
        public static bool IsNonNewtonian;

        /// <summary>
        /// Reads a saved "x, y" pair (positions and sizes of annotations); anything else gives the
        /// defaults.
        /// </summary>
        private static (double X, double Y) ParsePointString(string text, double defaultX, double defaultY)
        {
            string[] parts = (text ?? "").Split(',');
            if (parts.Length == 2 && double.TryParse(parts[0].Trim(), out double x) && double.TryParse(parts[1].Trim(), out double y))
                return (x, y);
            return (defaultX, defaultY);
        }

        #region Selection and annotation mode
        // Drag state of Shape_MouseDown: the pressed shape, its icon and the press points, and the
        // handlers attached to the grid until the drag starts or the button is released.
        private string shapeType;
        private string iconPath;
        private Point startPoint;
        private Point startCanvasPoint;
        private MouseEventHandler mouseMoveHandler;
        private MouseButtonEventHandler mouseUpHandler;
        private MouseEventHandler lostCaptureHandler;

        private void HandleShapeSelected(Grid grid)
        {
            if (grid?.Tag is DrawingItem item)
                LogAutoCaller(item, nameof(HandleShapeSelected));
        }

        private void HideLineHandles()
        {
            if (_lineHandleStart != null) _lineHandleStart.Visibility = Visibility.Collapsed;
            if (_lineHandleEnd != null) _lineHandleEnd.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Leaves every annotation drawing mode, drops an unfinished preview and the annotation
        /// selection, and lets clicks on empty parts of the annotation layer fall through again.
        /// </summary>
        private void EndAnnotationMode()
        {
            _annotationMode = false;
            _annotationTextMode = false;
            _annotationBorderMode = false;
            _annotationCircleMode = false;
            _annotationLineMode = false;
            _isDrawingBorder = false;
            _isDrawingLine = false;
            if (_tempAnnoBorder != null)
            {
                AnnotationSheet.Children.Remove(_tempAnnoBorder);
                _tempAnnoBorder = null;
            }
            if (_tempAnnoLineGrid != null)
            {
                AnnotationSheet.Children.Remove(_tempAnnoLineGrid);
                _tempAnnoLineGrid = null;
            }
            _selectedBorderAnno = null;
            currentAnnotationItem = null;
            HideBorderResizeHandle();
            HideLineHandles();
            AnnotationSheet.Background = null;
            AnnotationSheet.ClearValue(CursorProperty);
        }
        #endregion

        #region AI tool results
        // A refused AI workbook request; nothing was changed.
        private static object Err(string message) => new { status = "workbook_rejected", applied = false, message };

        // Coordinates and sizes go back to the AI rounded to two decimals.
        private static double AiNumber(double value) => Math.Round(value, 2);

        private static object AiRectData(Rect rect) =>
            new { x = AiNumber(rect.X), y = AiNumber(rect.Y), width = AiNumber(rect.Width), height = AiNumber(rect.Height) };

        /// <summary>
        /// The part of the active flowsheet visible in its scroll viewer, in canvas coordinates.
        /// </summary>
        private Rect AiVisiblePlacementArea() =>
            new(MainScrollViewer.HorizontalOffset / currentZoom, MainScrollViewer.VerticalOffset / currentZoom,
                MainScrollViewer.ViewportWidth / currentZoom, MainScrollViewer.ViewportHeight / currentZoom);
        #endregion

        #region Palette placement
        /// <summary>
        /// A click on a palette symbol arms click placement: the next click on the flowsheet
        /// places that shape (a user symbol when an id is given).
        /// </summary>
        internal void BeginShapeClickPlacement(string shapeType, string userShapeId)
        {
            isPaletteClickMode = true;
            clickedShapeType = shapeType;
            clickedUserShapeId = userShapeId;
            BeginPalettePlacementPassThrough();
            Mouse.OverrideCursor = Cursors.Cross;
        }

        // While a palette shape is dragged or placed, the annotation layer lets the mouse through
        // to the flowsheet under it.
        internal void BeginPalettePlacementPassThrough()
        {
            _isPalettePlacementPassThrough = true;
            AnnotationSheet.IsHitTestVisible = false;
        }

        internal void EndPalettePlacementPassThrough()
        {
            _isPalettePlacementPassThrough = false;
            if (!isConnecting)
                AnnotationSheet.IsHitTestVisible = true;
        }
        #endregion

        #region Project user symbols
        internal IReadOnlyDictionary<string, ProjectUserShape> ProjectUserShapes => _projectUserShapes;

        internal bool TryGetProjectUserShape(string symbolId, out ProjectUserShape userShape) =>
            _projectUserShapes.TryGetValue(symbolId ?? "", out userShape);

        private void ClearProjectUserShapes() => _projectUserShapes.Clear();

        private void ReplaceProjectUserShapes(IEnumerable<ProjectUserShape> userShapes)
        {
            _projectUserShapes.Clear();
            foreach (ProjectUserShape userShape in userShapes ?? Enumerable.Empty<ProjectUserShape>())
                _projectUserShapes[userShape.SymbolId] = userShape;
            RefreshOpenPaletteUserShapes();
        }

        internal void RegisterOrUpdateProjectUserShape(ProjectUserShape userShape)
        {
            _projectUserShapes[userShape.SymbolId] = userShape;
            WinHelper.MarkDirty("User symbol saved (" + userShape.SymbolId + ")");
            RefreshOpenPaletteUserShapes();
            RedrawProjectUserShapeInstances(new[] { userShape.SymbolId });
        }

        internal bool RemoveProjectUserShape(string symbolId)
        {
            if (!_projectUserShapes.Remove(symbolId ?? "")) return false;
            WinHelper.MarkDirty("User symbol deleted (" + symbolId + ")");
            RefreshOpenPaletteUserShapes();
            return true;
        }

        // An open palette window lists the project's user symbols, so it is rebuilt when they change.
        private static void RefreshOpenPaletteUserShapes() =>
            System.Windows.Application.Current?.Windows.OfType<Palette>().FirstOrDefault()?.RefreshUserShapes();

        internal int CountProjectUserShapeUsages(string symbolId) =>
            AllItems.Count(item => TryGetDrawingItemUserShapeId(item, out string id) &&
                                   string.Equals(id, symbolId, StringComparison.OrdinalIgnoreCase));

        // The user symbol of a shape is kept in Data[USER_SHAPE_ID_DATA_INDEX]; blank means none.
        private static bool TryGetDrawingItemUserShapeId(DrawingItem item, out string userShapeId)
        {
            userShapeId = item?.Data?.ElementAtOrDefault(USER_SHAPE_ID_DATA_INDEX)?.Trim() ?? "";
            return userShapeId.Length > 0;
        }

        private static void SetDrawingItemUserShapeId(DrawingItem item, string userShapeId)
        {
            while (item.Data.Count <= USER_SHAPE_ID_DATA_INDEX) item.Data.Add(null);
            item.Data[USER_SHAPE_ID_DATA_INDEX] = userShapeId ?? "";
        }
        #endregion

        #region Find
        /// <summary>
        /// The find window's "locate": the item named by the tag (Data[2]) is shown on its own
        /// sheet, selected and scrolled to the middle of the view.
        /// </summary>
        private void LocateByNameonFlowsheet(string name)
        {
            DrawingItem item = AllItems.FirstOrDefault(i => string.Equals(i.Data.ElementAtOrDefault(2), name, StringComparison.OrdinalIgnoreCase)
                                                            && IsFlowSheetVisualItem(i));
            if (item == null) return;
            if (!string.IsNullOrWhiteSpace(item.SheetId) && item.SheetId != _activeFlowSheetId)
                ActivateFlowSheetContext(item.SheetId, activateDocument: true, focusCanvas: false);

            Point target;
            if (FlowSheet.Children.OfType<Grid>().FirstOrDefault(g => ReferenceEquals(g.Tag, item)) is Grid grid)
            {
                selectedElement = grid;
                UpdatePreviewBox(grid);
                target = new Point(Canvas.GetLeft(grid) + grid.ActualWidth / 2, Canvas.GetTop(grid) + grid.ActualHeight / 2);
            }
            else
            {
                List<Point> points = GetConnectorPathPoints(item);
                if (points.Count == 0) return;
                selectedConnector = FlowSheet.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(p => ReferenceEquals(p.Tag, item));
                UpdatePreviewBox(selectedConnector);
                target = points[points.Count / 2];
            }
            MainScrollViewer.ScrollToHorizontalOffset(Math.Max(0, target.X * currentZoom - MainScrollViewer.ViewportWidth / 2));
            MainScrollViewer.ScrollToVerticalOffset(Math.Max(0, target.Y * currentZoom - MainScrollViewer.ViewportHeight / 2));
            Activate();
        }
        #endregion

        #region Workbook tabs
        /// <summary>
        /// A workbook opens once as a document next to the flowsheets; opening it again brings
        /// the existing tab to the front. The await lets the view load before the caller uses it.
        /// </summary>
        private async Task OpenWorkbookTabAsync(string contentId, string title, Func<object> createView)
        {
            var document = DocumentsHost.Children.OfType<Xceed.Wpf.AvalonDock.Layout.LayoutDocument>()
                .FirstOrDefault(d => d.ContentId == contentId);
            if (document == null)
            {
                document = new Xceed.Wpf.AvalonDock.Layout.LayoutDocument { ContentId = contentId, Title = title, Content = createView() };
                DocumentsHost.Children.Add(document);
            }
            document.IsActive = true;
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private Task OpenPipebookTabAsync() => OpenWorkbookTabAsync("PipeWorkbook", "Pipe List", () => new PipeWorkbookView(AllItems));
        private Task OpenEquipmentbookTabAsync() => OpenWorkbookTabAsync("EquipmentWorkbook", "Equipment List", () => new EquipmentWorkbookView(AllItems));
        private Task OpenHMBbookTabAsync() => OpenWorkbookTabAsync("HMBWorkbook", "HMB", () => new HMBbookView());
        private Task OpenInstrumentbookTabAsync() => OpenWorkbookTabAsync("InstrumentWorkbook", "Instrument List", () => new InstrumentWorkbookView(AllItems));
        #endregion

        #region Flowsheet tabs and options
        internal void OpenProjectOptions(ProjectOptionSection section, Window owner)
        {
            var options = new Win_Options(this, section) { Owner = owner };
            WinHelper.ShowDialogWithShake(options);
        }

        private void FlowSheetTabRenameMenu_Click(object sender, RoutedEventArgs e) => RenameFlowSheet(_flowSheetContextMenuSheetId);
        private void FlowSheetTabDeleteMenu_Click(object sender, RoutedEventArgs e) => DeleteFlowSheet(_flowSheetContextMenuSheetId);

        private void RemoveFlowSheetDocument(Xceed.Wpf.AvalonDock.Layout.LayoutDocument document)
        {
            if (document != null) DocumentsHost.Children.Remove(document);
        }

        // Tab titles follow the sheet names; tab colours are applied when a header loads.
        private void RefreshFlowSheetTabs()
        {
            foreach (FlowSheetInfo sheet in _flowSheets)
                if (TryGetFlowSheetContext(sheet.Id, out FlowSheetDocumentContext context) && context.Document != null)
                    context.Document.Title = sheet.Name;
        }

        /// <summary>
        /// Drops every half-done interaction (connecting, panning, moving, selections) so that it
        /// does not carry over to another sheet or project.
        /// </summary>
        private void ResetFlowSheetInteractionState()
        {
            if (isConnecting) ExitCtrlConnectMode();
            isPanning = false;
            _tempPanByMiddle = false;
            isGroupMoving = false;
            groupStartPoint = null;
            selectedElement = null;
            selectedConnector = null;
            selectedLabel = null;
            selectedDataGrid = null;
            Mouse.Capture(null);
            CancelGroupSelection();
        }
        #endregion

        #region Annotation ribbon properties
        /// <summary>
        /// The padding and transparency boxes have no handler of their own: a changed value is
        /// pushed onto the targeted annotations here, unless a selection is being loaded.
        /// </summary>
        private void SetAnnoField(ref double field, double value, string mode, [CallerMemberName] string propertyName = null)
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(propertyName);
            ApplyCurrentAnnoPropertiesToTargets(mode, "Annotation " + propertyName + " changed");
        }

        public FontFamily SelectedFontFamilyAnno { get => _selectedFontFamilyAnno; set => SetField(ref _selectedFontFamilyAnno, value); }
        public double SelectedFontSizeAnno { get => _selectedFontSizeAnno; set => SetField(ref _selectedFontSizeAnno, value); }
        public Color SelectedFontColorAnno { get => _selectedFontColorAnno; set => SetField(ref _selectedFontColorAnno, value); }
        public Color SelectedLineColorAnno { get => _selectedLineColorAnno; set => SetField(ref _selectedLineColorAnno, value); }
        public Color SelectedFillColorAnno { get => _selectedFillColorAnno; set => SetField(ref _selectedFillColorAnno, value); }
        public double SelectedLineThickness { get => _selectedLineThickness; set => SetField(ref _selectedLineThickness, value); }
        public string SelectedLineStyle { get => _selectedLineStyle; set => SetField(ref _selectedLineStyle, value); }
        public double AnnoPaddingLeft { get => _annoPaddingLeft; set => SetAnnoField(ref _annoPaddingLeft, value, "padding"); }
        public double AnnoPaddingTop { get => _annoPaddingTop; set => SetAnnoField(ref _annoPaddingTop, value, "padding"); }
        public double AnnoPaddingRight { get => _annoPaddingRight; set => SetAnnoField(ref _annoPaddingRight, value, "padding"); }
        public double AnnoPaddingBottom { get => _annoPaddingBottom; set => SetAnnoField(ref _annoPaddingBottom, value, "padding"); }
        public bool IsBoldAnno { get => _isBoldAnno; set => SetField(ref _isBoldAnno, value); }
        public bool IsItalicAnno { get => _isItalicAnno; set => SetField(ref _isItalicAnno, value); }
        public bool IsUnderlineAnno { get => _isUnderlineAnno; set => SetField(ref _isUnderlineAnno, value); }
        public bool IsVertTopAnno { get => _isVertTopAnno; set => SetField(ref _isVertTopAnno, value); }
        public bool IsVertCenterAnno { get => _isVertCenterAnno; set => SetField(ref _isVertCenterAnno, value); }
        public bool IsVertBottomAnno { get => _isVertBottomAnno; set => SetField(ref _isVertBottomAnno, value); }
        public bool IsHoriLeftAnno { get => _isHoriLeftAnno; set => SetField(ref _isHoriLeftAnno, value); }
        public bool IsHoriCenterAnno { get => _isHoriCenterAnno; set => SetField(ref _isHoriCenterAnno, value); }
        public bool IsHoriRightAnno { get => _isHoriRightAnno; set => SetField(ref _isHoriRightAnno, value); }
        public double TextTransparency { get => _textTransparency; set => SetAnnoField(ref _textTransparency, value, "text"); }
        public double LineTransparency { get => _lineTransparency; set => SetAnnoField(ref _lineTransparency, value, "line"); }
        public double FillTransparency { get => _fillTransparency; set => SetAnnoField(ref _fillTransparency, value, "fill"); }
        public string Author { get => _author; set => SetField(ref _author, value); }
        public string SelectedPipeColorOption { get => _selectedPipeColorOption; set => SetField(ref _selectedPipeColorOption, value); }

        /// <summary>
        /// Pushes the current annotation ribbon values of one group ("text", "line", "fill" or
        /// "padding") onto every targeted annotation; any other mode applies all groups.
        /// </summary>
        private void ApplyCurrentAnnoPropertiesToTargets(string mode, string reason)
        {
            if (_suppressFontEvents) return;
            bool changed = false;
            foreach (Grid grid in GetTargetAnnotationGrids())
            {
                DrawingItem item = GetAnnoItemFromGrid(grid);
                if (item == null) continue;
                string type = item.Data.ElementAtOrDefault(1) ?? "";
                bool all = mode != "text" && mode != "line" && mode != "fill" && mode != "padding";
                if (all || mode == "text") ApplyAnnoTextOnlyToGrid(grid, item, type);
                if (all || mode == "line") ApplyAnnoLineOnlyToGrid(grid, item, type);
                if (all || mode == "fill") ApplyAnnoFillOnlyToGrid(grid, item, type);
                if (all || mode == "padding") ApplyAnnoPaddingOnlyToGrid(grid, item, type);
                changed = true;
            }
            if (changed) WinHelper.MarkDirty(reason);
        }
        #endregion

        #region Format colour palette
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) yield return match;
                foreach (T descendant in FindVisualChildren<T>(child)) yield return descendant;
            }
        }

        private static Brush TryParseBrushOrDefault(string value, string fallback, BrushConverter converter)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(value) && converter.ConvertFromString(value) is Brush brush)
                    return brush;
            }
            catch (FormatException)
            {
            }
            return (Brush)converter.ConvertFromString(fallback);
        }

        private void SetAnnoColorButtonNormal(Fluent.Button button)
        {
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = (Brush)Application.Current.FindResource("ColorSwatchNormalBorderBrush");
            button.ApplyTemplate();
            if (button.Template?.FindName("OuterBorder", button) is Border outerBorder)
                outerBorder.ClearValue(Border.BackgroundProperty);
        }

        /// <summary>
        /// The first eight swatches of the format tab share settings slots 189..196 with the
        /// annotation rows (see ApplyAnnoColorPalette); the other eight keep their fixed colours.
        /// </summary>
        private void ApplyColorPalette()
        {
            if (AppSettings.GlobalProjectData.UserSetItem?.Data is not { } d) return;
            var bc = new BrushConverter();
            var buttons = new[] { BtnColor01, BtnColor02, BtnColor03, BtnColor04, BtnColor05, BtnColor06, BtnColor07, BtnColor08 };
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].Background = TryParseBrushOrDefault(d.ElementAtOrDefault(189 + i), "#FF000000", bc);
        }

        internal void RefreshFormatColorPalette()
        {
            ApplyColorPalette();
            ApplyAnnoColorPalette();
        }
        #endregion

        #region Project file and backup constants
        // "PES" followed by a zero byte; LoadFromPath rejects a file whose first four bytes differ.
        private static readonly byte[] PES_MAGIC = { 0x50, 0x45, 0x53, 0x00 };
        private static readonly JsonSerializerOptions PesJsonOptions = new() { WriteIndented = true };
        private static readonly JsonSerializerOptions BackupJsonOptions = new() { WriteIndented = true };
        private static string BackupDirectory => AppSettings.Paths.BackupDirectory;
        private static string BackupIndexPath => Path.Combine(BackupDirectory, "index.json");
        private const string BackupMutexName = "PHASER_ES_BackupStore";
        #endregion

        #region Flowsheet view state
        private static void SaveFlowSheetViewState(FlowSheetDocumentContext context)
        {
            if (context == null) return;
            context.Info.Zoom = context.CurrentZoom;
            context.Info.HorizontalOffset = context.View.MainScrollViewer.HorizontalOffset;
            context.Info.VerticalOffset = context.View.MainScrollViewer.VerticalOffset;
        }

        private void SaveActiveFlowSheetViewState() => SaveFlowSheetViewState(_activeFlowSheetContext);

        private void SaveAllFlowSheetViewStates()
        {
            foreach (FlowSheetDocumentContext context in _flowSheetContexts.Values)
                SaveFlowSheetViewState(context);
        }

        /// <summary>
        /// Puts back the saved zoom of a sheet at once and its scroll offsets after layout, when
        /// the scroll viewer knows its extent.
        /// </summary>
        private void RestoreFlowSheetViewState(FlowSheetDocumentContext context)
        {
            if (context == null) return;
            double zoom = Math.Clamp(context.Info.Zoom <= 0 ? 1 : context.Info.Zoom, MinZoom, MaxZoom);
            context.CurrentZoom = zoom;
            context.PreviousZoom = zoom;
            context.View.OverallSheet.LayoutTransform = new ScaleTransform(zoom, zoom);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                context.View.MainScrollViewer.ScrollToHorizontalOffset(context.Info.HorizontalOffset);
                context.View.MainScrollViewer.ScrollToVerticalOffset(context.Info.VerticalOffset);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RestoreActiveFlowSheetViewState() => RestoreFlowSheetViewState(_activeFlowSheetContext);

        /// <summary>
        /// Redraws every sheet inside its own context; the OPC link info is synced first when asked,
        /// so continuation labels show the current sheet names.
        /// </summary>
        private void RefreshAllFlowSheetDocuments(bool rebuild3DObstacleCache = false, bool syncOpcWidths = false)
        {
            if (syncOpcWidths) SyncOpcSheetLinkInfo();
            RunOnAllFlowSheetContexts(() => RefreshFlowSheet(rebuild3DObstacleCache));
        }
        #endregion
    }
}
