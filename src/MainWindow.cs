/*
 * Holds the editor window's interaction state (connector drawing, annotation editing, panning,
 * clipboard, backups, loading) and the entry points the AI side uses to paste into the HMB
 * workbook. BeginAiDocumentRun and NotifyAiDocumentChanged both go through ResetAiHmbLayouts,
 * which drops the window's own workbook layout and has each open HMBbookView forget its paste
 * layout, so a layout issued earlier cannot be used once a new run starts or the document changes.
 * NotifyAiDocumentChanged also issues a fresh revision id, exposed through AiDocumentRevision.
 * ExecuteAiHmbPasteAsync opens or reuses the HMBWorkbook tab and hands the two HMB tools to that
 * view, rechecking cancellation and AI mode around the awaited tab opening. Small static helpers
 * read pipe data slots, treat placeholder text as an empty reference, map port ellipse names to
 * data indices, and sort items into those the AI may use as pipe or connection shapes.
 */
using OxyPlot.Axes;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Shapes;
using OBLELIX.Helpers;
using ControlzEx.Standard;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Layout;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using Path = System.IO.Path;
using PlotView = OxyPlot.Wpf.PlotView;
using PLOTaxis = OxyPlot.Axes.Axis;
using PlotColor = OxyPlot.OxyColor;
using PlotPoint = OxyPlot.DataPoint;

namespace OBLELIX
{
    public partial class MainWindow : Fluent.RibbonWindow, INotifyPropertyChanged
    {
        private bool _aiPipeOwnsMode;

        // Large AI workbooks can exceed WPF's older 1,000,000-pixel RenderSize area limit.
        // Keep a generous editable canvas while making the preview diagonal its outer bound.
        private const double AiWorkspaceMaxDimension = 20000.0;
        /// <summary>
        /// This AI workspace lower bound of 0.25 sits above the general MinZoom of 0.1, so the AI
        /// workspace cannot be zoomed out as far as the general zoom bounds allow.
        /// </summary>
        private const double AiWorkspaceMinZoom = 0.25;

        /// One A4 auto-layout column. Rows advance by the page-preview diagonal;
        /// columns only advance after the page height is filled, matching the
        /// 4th-generation HMB Layout Page Preview behavior.
        private sealed class AiWorkbookLayout
        {
            /// <summary>
            /// Field initializers run before the constructor body, so Revision's empty default is
            /// always overwritten by the constructor argument, while SheetName and the placement
            /// counters below keep their defaults until set elsewhere.
            /// </summary>
            public string Revision = "";
            public string SheetName = "";
            public double NextX;
            public double NextY;
            public double RowHeight;
            public int Rows;
            public int ColumnWidth = 1;
            public int CurrentColumn;
            public int PlacedCount;

            // The workbook paste layout issued by get_workbook_paste_layout (MainWindow.AiWorkbook.xaml.cs):
            // a paste must come back with this id, on this view and grid, for these items.
            public AiWorkbookLayout(string id, string revision, string workbook, string kind, string section,
                object view, WorkbookGrid grid, string[] itemIds, int[] rowIndices, string signature)
            {
                // The arrays are stored by reference, not copied, so later changes by the caller
                // to itemIds or rowIndices also show up in this layout.
                Id = id;
                Revision = revision;
                Workbook = workbook;
                Kind = kind;
                Section = section;
                View = view;
                Grid = grid;
                ItemIds = itemIds;
                RowIndices = rowIndices;
                Signature = signature;
            }

            /// <summary>
            /// The constructor assigns every one of these fields, so their empty defaults are
            /// always replaced, and replaced with null if the caller passes null.
            /// </summary>
            public string Id = "";
            public string Workbook = "";
            public string Kind = "";
            public string Section = "";
            public object View;
            public WorkbookGrid Grid;
            public string[] ItemIds = System.Array.Empty<string>();
            public int[] RowIndices = System.Array.Empty<int>();
            public string Signature = "";
        }
        /// <summary>
        /// Set to null by ResetAiHmbLayouts, so starting a new AI run or calling
        /// NotifyAiDocumentChanged discards any layout held here.
        /// </summary>
        private AiWorkbookLayout _aiWorkbookLayout;

        private bool _aiActivityScrollPending;
        private const int AiActivityLogLimit = 300;
        
        public bool isConnecting = false;
        private Point connStart;
        private Line tempConn;
        private const double ConnectAutoScrollEdge = 40;
        private const double ConnectAutoScrollStep = 24;
        private bool _connectSticky = false;
        private Ellipse _anchorDragTargetEllipse = null;
        private Grid _anchorDragTargetGrid = null;
        private bool _isPalettePlacementPassThrough;

        private bool _isReconnecting = false;
        private DrawingItem _reconnectItem = null;
        private string _reconnectName = null;              // 付け替えるリンク名
        private FrameworkElement _reconnectFrame = null;   // 付け替え時にフレーム座標を預かる

        // ?? モード保持用フラグ
        private bool isLabelSelectMode = false;
        private bool isAnnotationSelectMode = false;
        private bool isTableSelectMode = false;
        private Point? groupStartPoint = null;
        private bool isGroupMoving = false;
        private Point groupMoveStart;

        private Ellipse _hoverConnDot;               // カーソル下の端点を示す黄色●

        private Ellipse selectedConnectorPoint1 = null;
        private Ellipse selectedConnectorPoint2 = null;

        private Ellipse tempHoverConnector = null;

        private UIElement selectedElement = null;
        public UIElement selectedConnector = null;

        // プレビュー用ビューボックスとキャッシュキー
        private Viewbox cachedPreviewViewbox = null;
        private string cachedPreviewShapeId = null;
        DrawingItem backupShape = null;
        private Line tempLineH; // 水平線
        private Line tempLineV; // 垂直線
        private Grid activeGridWithVisibleConnector = null; // 最後にコネクター縁取りを表示したグリッド

        /// <summary>
        /// Being a public const, this value is compiled into any code that reads it, so changing it
        /// needs every referencing assembly rebuilt.
        /// </summary>
        public const int CELL_SIZE = 20;
        private int GRID_WIDTH;
        private int GRID_HEIGHT;

        private Ellipse startConnector; // 始点コネクター
        private Ellipse goalConnector;  // 終点コネクター

        private bool isObstacleVisible = false; // 通常AABB障害物の表示状態（false:非表示, true:表示）
        private bool isAabbObstacleVisible = false; // AABB障害物の表示状態（false:非表示, true:表示）

        Dictionary<string, ShapeDefinition> shapeDict = new();                  // 図形定義のdictionary


        private Point lastPreviewPosition;

        const double ZoomStep = 0.05;
        const double MaxZoom = 4.0;
        const double MinZoom = 0.1;

        Point dragOffset;

        private bool isPanning = false;

        // 中ボタン一時パン用
        private bool _tempPanByMiddle = false;
        private bool _wasPanningBeforeMiddle = false;

        private Point panStart;
        private ScrollViewer scrollViewer;

        // プレビュー中心位置（グリッド）を保存しておく：単一要素プレビュー用
        private Point? _lastPreviewStartGrid = null;
        private Point? _lastPreviewEndGrid = null;

        private bool _isLoadingQuickAccessToolbar = false;
        private bool _aiShutdownFinished = false;
        private bool _aiShutdownPending = false;

        // ——グループプレビュー注釈の識別 & 保存——
        private const string GroupAnnotationPreviewTag = "__GroupedAnnotationPreview";

        private DeveloperWindow _shapeInfoWin;

        private bool _isAiMode = false;
        private Win_AiSettings _aiController;
        /// Guards AI connection toggles while a connect/disable task is underway.
        private bool _aiConnectionChanging = false;
        /// True only when the active AI connection can run commands.
        private bool _isMcpConnected = false;
        /// Suppresses reentrant ribbon/backstage gate updates while a phase is being applied.
        private bool _isMcpPending = false;
        /// Presentation flag requested by the active terminal AI while PES is read-only.
        private bool _aiInputControlVisible = false;
        /// True only after confirming the overlay is on the monitor where PES is displayed.
        private bool _aiDesktopControlActive = false;
        private const string AiPesOnlyLabel = "AI working in PES";
        private const string AiDesktopLabel = "AI has mouse & keyboard control";
        private const string AiCancelHint = "Ctrl+Alt+F10 to cancel";
        /// Reusable brush so animating a DropShadowEffect does not allocate one brush per frame.
        private LinearGradientBrush _aiTitleBrush;


        private bool _aiPlacementTracking;
        private string _aiPlacementCreatedId;

        //------------------------------------------------------------------------
        // アノテーションシェイプ
        //------------------------------------------------------------------------
        private bool _annotationMode = false;
        private DrawingItem currentAnnotationItem;
        private bool SnapEnabled;

        private Fluent.Button _selectedColorButtonAnnoText;
        private Fluent.Button _selectedColorButtonAnnoLine;
        private Fluent.Button _selectedColorButtonAnnoFill;

        private bool _isBoldAnno;
        private bool _isItalicAnno;
        private bool _isUnderlineAnno;

        private bool _isUpdatingAnnoAlign = false;

        private bool _isVertTopAnno;
        private bool _isVertCenterAnno;
        private bool _isVertBottomAnno;

        private bool _isHoriLeftAnno;
        private bool _isHoriCenterAnno;
        private bool _isHoriRightAnno;
        private bool _isContextMenuShowing = false;

        private double _textTransparency;
        private double _lineTransparency;
        private double _fillTransparency;

        private string _author;

        private bool _annotationTextMode = false;
        private bool _annotationBorderMode = false;
        private Point borderAnnoMouseOffset;
        private Grid _selectedBorderAnno = null;  // 今ドラッグ中のボーダー（枠）
        private bool _isDrawingBorder = false;     // 枠ドラッグ中フラグ
        private Grid _tempAnnoBorder;              // ドラッグ中のプレビュー枠
        private Point _borderStartPt;              // 枠ドラッグ開始位置

        private TextBox editingBorderAnnoTextBox = null;
        private string editingBorderAnnoOriginalText = null;

        private Point _resizeAnchorSheet;
        private Vector _resizeAxisX, _resizeAxisY;
        private bool _annotationCircleMode = false;
        private bool _annotationLineMode = false;

        private bool _isDrawingLine;
        private Line _tempAnnoLine;
        private Grid _tempAnnoLineGrid;
        private Point _lineStartPt;

        private Ellipse _lineHandleStart;
        private Ellipse _lineHandleEnd;
        private bool _isDraggingHandle;
        private Ellipse _draggingHandle;
        private bool _draggingStart;
        private bool _isMovingLine;
        private Point _lineMoveOffset;
        private DrawingItem _selectedLineItemAnno;
        private Grid _selectedLineGridAnno;
        private Line _selectedLineMainAnno;

        private Rectangle _borderResizeHandle;
        private bool _isResizingBorder = false;
        private Grid _resizingBorder = null;
        private Point _resizeStartMousePos;
        private double _resizeStartWidth, _resizeStartHeight;
        private bool _resizeKeepAspect;

        private const string AnnotationHitOutlineTag = "__AnnotationHitOutline";

        public static string clickedUserShapeId;
        private const int MaxRecentProjectCount = 20;
        private const int MaxBackupCount = 1000;
        // 制限: .bak と .tsv の「合計容量」上限（例: 1GB）
        private const long MaxTotalBackupBytes = 1_073_741_824L;

        private string _currentFilePath = null;
        private string _recoveredSuggestedFileName = null;
        private bool _handlingBackstage = false;
        private bool _inBackstageAction = false;
        private FlowSheetDocumentContext _activeFlowSheetContext;
        private FlowSheetDocumentContext _temporaryFlowSheetContext;
        private bool _suppressFlowSheetActivation;
        private bool _skipFlowSheetTabRenameLostFocus;
        private Grid _flowSheetContextMenuHeaderRoot;
        private const string AddFlowSheetDocumentId = "ADD_FLOWSHEET_DOCUMENT";
        private LayoutDocument _addFlowSheetDocument;
        private TextBox selectedLabel;
        private Point labelMouseOffset;
        private FrameworkElement selectedDataGrid;
        private Point datagridMouseOffset;
        private bool skipNextLostKeyboardFocus = false;
        private bool _suppressFontEvents = false;
        private bool _suppressStyleEvent = false;

        private bool isDraggingGroupedLabels = false;
        private bool isDraggingGroupedDataGrids = false;
        private Point groupDragStartMouse;

        private Popup _hoverTablePopup;
        private System.Windows.Threading.DispatcherTimer _hoverTableTimer;
        private DrawingItem _pendingHoverTableItem;
        private FrameworkElement _pendingHoverTableTarget;
        private const double DragBand = 4;

        private findWindow _findWin;

        private Fluent.Button _selectedColorButton = null;

        private bool _isBold;
        private bool _isItalic;
        private bool _isUnderline;
        private bool _isLoadingPipeColorOption = false;
        private string _maximumParameter = "";
        private string _minimumParameter = "";
        private bool _cutMode = false;
        private bool _isFinalizingPaste = false;
        private bool _cutUsesOpcPolicy = false;
        private bool isPastePreviewing = false;
        private const string PesFlowsheetClipboardFormat = "OBLELIX_FLOWSHEET_CLIPBOARD";
        private bool _pasteRequiresUnitConversion = false;
        private const int PesClipboardSchemaVersion = 5;
        private const int PesClipboardMinimumSupportedVersion = 4;
        private CancellationTokenSource _runCts;
        private const int PesUnitStartIndex = 1001;
        private const int PesUnitEndIndex = 1018;
        private bool _isShapeLabelBold, _isShapeLabelItalic, _isShapeLabelUnderline;
        private bool _isConnectorLabelBold, _isConnectorLabelItalic, _isConnectorLabelUnderline;
        private bool _isDataGridBold, _isDataGridItalic, _isDataGridUnderline;

        private bool _isPipeRenderingPausedOption = false;

        public const int USER_SHAPE_ID_DATA_INDEX = 100;
        private List<ProjectUserShape> _pasteUserShapeRegistryBackup = null;

        private Thread _loadingThread;
        private Dispatcher _loadingDispatcher;
        private Window _loadingPopup;
        private CancellationTokenSource _loadingCts;

        /// <summary>
        /// Clearing the layouts at the start of a run keeps a paste from an earlier run from
        /// matching a layout issued before it.
        /// </summary>
        internal void BeginAiDocumentRun()
        {
            ResetAiHmbLayouts();
        }

        /// <summary>
        /// The window-level layout is cleared before the DocumentsHost check, so it is dropped even
        /// when no document host exists yet.
        /// </summary>
        private void ResetAiHmbLayouts()
        {
            _aiWorkbookLayout = null;
            if (DocumentsHost == null) return;
            // Only documents whose content is an HMBbookView are reset; other tabs are skipped,
            // and an empty host simply loops zero times.
            foreach (var document in DocumentsHost.Children.OfType<LayoutDocument>())
                if (document.Content is HMBbookView books) books.ResetAiPasteLayoutForNewRun();
        }

        /// <summary>
        /// Returns whatever the HMBbookView method returns, boxed as object; every failure surfaces
        /// as an exception rather than a null result.
        /// </summary>
        internal async Task<object> ExecuteAiHmbPasteAsync(
            string tool,
            System.Text.Json.JsonElement args,
            System.Threading.CancellationToken token,
            Action checkReady)
        {
            // VerifyAccess throws if called off the window's dispatcher thread, because the method
            // touches WPF documents and views directly.
            Dispatcher.VerifyAccess();
            token.ThrowIfCancellationRequested();
            if (!_isAiMode || !IsEnabled)
                throw new InvalidOperationException("PES is not ready for HMB editing.");

            // Reuse the same HMB workbook view as the toolbar instead of adding
            // a second workbook/page-setup path specific to AI import.
            await OpenHMBbookTabAsync();
            // Checked again after the await because opening the tab yields to the dispatcher,
            // during which the run can be cancelled or AI mode and IsEnabled can change.
            token.ThrowIfCancellationRequested();
            if (!_isAiMode || !IsEnabled)
                throw new InvalidOperationException("PES is no longer ready for HMB editing.");

            // The workbook tab is found by its ContentId "HMBWorkbook"; if opening did not produce
            // that document or its content is not an HMBbookView, the call fails here.
            var document = DocumentsHost.Children
                .OfType<LayoutDocument>()
                .FirstOrDefault(d => d.ContentId == "HMBWorkbook");
            if (document?.Content is not HMBbookView view)
                throw new InvalidOperationException("HMBWorkbook is unavailable.");

            // The caller's readiness check runs after the view is found but before the tab is
            // activated, so an exception from it leaves the active tab unchanged.
            checkReady();
            document.IsActive = true;
            // The tab is already active when the tool name is examined, so an unknown tool name
            // still switches to the workbook before throwing.
            return tool switch
            {
                "get_hmb_paste_layout" => view.GetAiPasteLayout(args),
                "paste_hmb_tsv" => view.PasteAiHmb(args),
                _ => throw new InvalidOperationException("Unknown HMB tool.")
            };
        }

        internal string AiDocumentRevision => _aiDocumentRevision;
        /// <summary>
        /// A null or whitespace path yields "Untitled PES document"; otherwise only the file name
        /// is kept, so a path ending in plant.pes becomes "plant.pes".
        /// </summary>
        internal string AiDocumentName => string.IsNullOrWhiteSpace(_currentFilePath)
            ? "Untitled PES document"
            : Path.GetFileName(_currentFilePath);
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; each call produces a new id, so any
        /// revision recorded earlier no longer matches.
        /// </summary>
        private void NotifyAiDocumentChanged()
        {
            _aiDocumentRevision = Guid.NewGuid().ToString("N");
            ResetAiHmbLayouts();
        }

        /// <summary>
        /// ElementAtOrDefault gives null for an index past the end or below zero, and a null slot
        /// also maps to "", so callers always receive a string.
        /// </summary>
        private static string PipeData(DrawingItem item, int index) => item.Data.ElementAtOrDefault(index) ?? "";
        /// <summary>
        /// Null, blank, "-" and "&lt;empty&gt;" in any letter case all count as empty after
        /// trimming; for example " - " trims to "-" and returns true.
        /// </summary>
        private static bool EmptyPipeRef(string value)
        {
            var v = value?.Trim() ?? "";
            return v.Length == 0 || v == "-" || string.Equals(v, "<empty>", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Maps a port named elli1 to elli20 onto data indices 3 to 22 by adding 2; for example
        /// "elli7" gives 9, while "elli21", "elli" or "ellipse" fail the parse or range check and
        /// give -1.
        /// </summary>
        private static int PipePortIndex(Ellipse port)
        {
            // StartsWith guarantees at least four characters, so Substring(4) cannot go out of
            // range; int.TryParse with default styles also accepts a leading sign or surrounding
            // whitespace, such as "elli+5", which gives 7.
            if (port.Name.StartsWith("elli", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(port.Name.Substring(4), out var n) && n >= 1 && n <= 20)
                return n + 2;
            return -1;
        }
        /// <summary>
        /// Connectors, anchors and off-page connections are excluded, leaving ordinary shapes that
        /// a pipe may attach to.
        /// </summary>
        private bool SupportedAiPipeShape(DrawingItem item) =>
            !IsConnectorItem(item) && !IsAnchorItem(item) && !OffPageConnectionCore.IsOpc(item);
        /// <summary>
        /// Same set as SupportedAiPipeShape with off-page connections added back, so an OPC can be
        /// a connection end even though it is not a pipe shape.
        /// </summary>
        private bool SupportedAiConnectionShape(DrawingItem item) =>
            SupportedAiPipeShape(item) || OffPageConnectionCore.IsOpc(item);
        /// <summary>
        /// True when OffPageConnectionCore reports the item as either a physical pipe or a PSED
        /// item, the two kinds the AI treats as pipe connectors.
        /// </summary>
        private static bool IsAiPipeConnector(DrawingItem item) =>
            OffPageConnectionCore.IsPhysicalPipe(item) || OffPageConnectionCore.IsPsed(item);
    }
}
