/*
 * Holds the main window's state fields and constructor, plus the AI activity transcript shown in a
 * rich text box. AppendAiActivity can be called from any thread: it moves itself to the UI thread,
 * builds one formatted paragraph, trims old paragraphs and posts a single deferred scroll. The
 * scroll handler and the clear button maintain the follow-tail flag that both the append and the
 * deferred scroll read. The constructor wires events, loads settings and shape definitions, and
 * clears the dirty flag once the application is idle. Closing cancels the first close so the AI
 * controller can shut down asynchronously, then posts Close again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using model3dprj = OBLELIX.Models;
using Window = System.Windows.Window;

namespace OBLELIX
{
    public partial class MainWindow : Fluent.RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// A new value is generated for each window instance, formatted as 32 hex digits without
        /// hyphens; the other AI identifiers start empty.
        /// </summary>
        private string _aiDocumentRevision = Guid.NewGuid().ToString("N");
        private string _aiOpcStateId = "";
        private string _aiOpcFingerprint = "";
        private string _aiOpcRevision = "";
        private string _aiWorkspaceSignature = "";
        private string _aiWorkspaceId = "";

        /// <summary>
        /// Starts true so new entries are tailed until the user scrolls away; ScrollChanged
        /// rewrites it and the clear button resets it to true.
        /// </summary>
        private bool _aiActivityFollowTail = true;
        /// <summary>
        /// Values are nullable, so a category key can be cached with no image.
        /// </summary>
        private readonly Dictionary<string, ImageSource?> _aiActivityIcons = new();

        /// <summary>
        /// Appends one categorized entry to the AI activity log. Any exception is swallowed, so a
        /// logging failure never reaches the caller.
        /// </summary>
        internal void AppendAiActivity(string category, string message)
        {
            try
            {
                // BeginInvoke does not block the calling thread. Once dispatcher shutdown has
                // started the entry is dropped, so messages logged during teardown are lost.
                if (!Dispatcher.CheckAccess())
                {
                    if (!Dispatcher.HasShutdownStarted)
                        Dispatcher.BeginInvoke(() => AppendAiActivity(category, message));
                    return;
                }

                // The named element is null until InitializeComponent has assigned it.
                if (AiActivityLogBox is null)
                    return;

                // The four conversation categories keep their line breaks, normalized to \n. All
                // other categories are flattened to one line and capped at 500 characters: a
                // 600-character message becomes its first 497 characters plus "...".
                var conversationMessage = category == "Question" || category == "Answer" ||
                                          category == "Decision" || category == "DecisionResult";
                var displayMessage = conversationMessage
                    ? (message ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
                    : (message ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                if (!conversationMessage && displayMessage.Length > 500)
                    displayMessage = displayMessage[..497] + "...";
                // The message colour is used for the timestamp and actor header. The category
                // colour is used for both the category name and the body text. Unlisted categories
                // fall through to the default arms.
                var messageHex = category switch
                {
                    "Answer" => "#204C8C",
                    "Request" or "Question" or "DecisionResult" => "#000000",
                    _ => "#3B9BE5"
                };
                var categoryHex = category switch
                {
                    "Answer" => "#204C8C",
                    "Question" or "DecisionResult" => "#000000",
                    "Decision" or "Action" or "Response" or "Result" or "Control" => "#3B9BE5",
                    "Warning" => "#FFCC00",
                    "Error" => "#FF6565",
                    _ => "#000000"
                };
                // Freezing makes the brushes read-only, so WPF does not track them for changes.
                var messageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(messageHex));
                var categoryBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(categoryHex));
                messageBrush.Freeze();
                categoryBrush.Freeze();

                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                // A Question is labelled as coming from the AI and an Answer from the user. Any
                // category not listed here, Warning and Error included, gets "[PES]".
                var actor = category == "Question" ? "[AI]" :
                            category == "Answer" ? "[User]" :
                            category == "DecisionResult" ? "[AI→PES]" :
                            category == "Request" ? "[ChatGPT→PES]" :
                            category == "Response" ? "[PES→ChatGPT]" : "[PES]";
                var icon = GetAiActivityIcon(category);
                if (icon is not null)
                {
                    // The icon ignores hit testing and focus, so clicks and text selection in the
                    // log pass through it.
                    var image = new Image
                    {
                        Source = icon,
                        Width = 18,
                        Height = 18,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(0, 0, 6, 0),
                        IsHitTestVisible = false,
                        Focusable = false,
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    paragraph.Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
                }
                // The timestamp uses local time with seconds.
                paragraph.Inlines.Add(new Run($"{DateTime.Now:HH:mm:ss}  {actor}") { Foreground = messageBrush, FontWeight = FontWeights.Bold });
                paragraph.Inlines.Add(new Run($" {category}") { Foreground = categoryBrush, FontWeight = FontWeights.Bold });
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new Run(displayMessage) { Foreground = categoryBrush, FontWeight = FontWeights.Normal });

                var blocks = AiActivityLogBox.Document.Blocks;
                // BeginChange/EndChange group the add and any trims into one change unit. The
                // finally block closes that unit even if an operation throws.
                AiActivityLogBox.BeginChange();
                try
                {
                    blocks.Add(paragraph);
                    // Oldest paragraphs are removed until the count is within the limit. For
                    // example, with a limit of 500, adding a 501st paragraph removes exactly one
                    // from the top.
                    while (blocks.Count > AiActivityLogLimit)
                        blocks.Remove(blocks.FirstBlock);
                }
                finally
                {
                    AiActivityLogBox.EndChange();
                }
                // Auto-follow only while the reader remains at the tail. An
                // empty selection prevents mouse-driven scrolling and text
                // highlighting from fighting each other in a busy transcript.
                if (_aiActivityFollowTail && !_aiActivityScrollPending)
                {
                    // Setting the flag before posting means appends arriving before the callback
                    // runs do not post again. Loaded priority runs after layout, so ScrollToEnd
                    // sees the new extent.
                    _aiActivityScrollPending = true;
                    // The deferred tail update coalesces many rapid log
                    // entries into one scroll.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                    {
                        _aiActivityScrollPending = false;
                        // Both conditions are checked again because the user may have scrolled or
                        // selected text after the callback was posted.
                        if (_aiActivityFollowTail && AiActivityLogBox.Selection.IsEmpty)
                            AiActivityLogBox.ScrollToEnd();
                    });
                }
            }
            catch (Exception)
            {
                // Diagnostic evidence must never affect application shutdown or
                // ordinary drawing behavior.
            }
        }

        /// <summary>
        /// Example: extent 1000, viewport 400 and offset 598 leave 2 units below the view, so
        /// following resumes. At offset 590 the remaining 10 units turn following off.
        /// </summary>
        private void AiActivityScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignore geometry changes caused by appending/clearing entries. A
            // real user scroll changes the offset while the extent and viewport
            // remain stable; that state becomes the sole source of auto-follow.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
                _aiActivityFollowTail = e.ExtentHeight - e.ViewportHeight - e.VerticalOffset <= 2;
        }

        /// <summary>
        /// Clears the stored entries and the visible paragraphs, then re-enables tailing so the
        /// next entry is followed.
        /// </summary>
        private void ClearAiActivityLog_Click(object sender, RoutedEventArgs e)
        {
            // The entries are cleared under the lock that appends use, so the next append, which
            // rebuilds the document from them, does not bring the cleared lines back.
            lock (_aiLogLock)
            {
                _aiLogEntries.Clear();
                AiActivityLogBox.Document.Blocks.Clear();
            }
            _aiActivityFollowTail = true;
        }

        /// <summary>
        /// True only when the chat control exists and reports busy; a null control counts as not
        /// busy.
        /// </summary>
        internal bool IsApiChatBusy => AiApiChat?.IsBusy == true;
        /// <summary>
        /// Blocked while shutting down, while the connection is changing, or when the controller
        /// says so. A null controller does not block.
        /// </summary>
        internal bool CanStartApiChat => !_aiShutdownPending && !_aiConnectionChanging && _aiController?.BlocksApiChat != true;



        /// <summary>
        /// Assigned once in the constructor; the private setter keeps outside code from replacing
        /// it.
        /// </summary>
        public LeftPaletteViewModel LeftPalette { get; private set; }
        bool isDropAllowed = true;
        public List<DrawingItem> AllItems = new List<DrawingItem>();              // Entire UI items

        private readonly HashSet<string> _reconnectObstacle = new HashSet<string>(); // Reconnection　遠回り防止用
        List<TextBox> groupedLabels = new List<TextBox>();
        List<FrameworkElement> groupedDataGrids = new List<FrameworkElement>();
        List<Grid> groupedGrids = new List<Grid>();
        public List<DrawingItem> groupedConnectors = new List<DrawingItem>();
        List<Grid> groupedAnnotations = new List<Grid>();
        Dictionary<Grid, Point> groupOriginalPositions = new Dictionary<Grid, Point>();
        Dictionary<Grid, Point> groupAnnoOriginalPositions = new Dictionary<Grid, Point>();
        Dictionary<TextBox, Point> groupedLabelStartPositions = new Dictionary<TextBox, Point>();
        Dictionary<FrameworkElement, Point> groupedDataGridStartPositions = new Dictionary<FrameworkElement, Point>();
        List<DrawingItem> backupShapes = new List<DrawingItem>();
        List<DrawingItem> backupAllConnectors = new List<DrawingItem>();
        List<Point> selectedConnectorPoints = new List<Point>();
        List<Ellipse> previewFixedConnectors = new List<Ellipse>();
        List<DrawingItem> backupConnectors = new List<DrawingItem>();
        List<UIElement> previewPathLines = new List<UIElement>();
        int gridSize = 20;
        /// <summary>
        /// Created for every window, but started only in developer mode, where it ticks once per
        /// second.
        /// </summary>
        DispatcherTimer statusTimer = new DispatcherTimer();
        #region 基本プロパティ

        public string Id { get; set; } = "";
        /// <summary>
        /// Pre-filled with 50 null entries, so Count starts at 50 and indices 0 to 49 can be
        /// assigned directly without Add.
        /// </summary>
        public List<string> Data { get; set; } = new List<string>(new string[50]);
        private OBLELIX.Models.PhaserUserSettings _userSettings = new OBLELIX.Models.PhaserUserSettings();
        /// <summary>
        /// Tracks brushes whose gradient stops are animated. The Closed handler in the constructor
        /// stops those animations and empties this map.
        /// </summary>
        private readonly Dictionary<System.Windows.Controls.Border, System.Windows.Media.LinearGradientBrush> _aiAnimatedBrushes = new();

        /// <summary>
        /// Public option lists like this one become bindable because the constructor sets
        /// DataContext to the window itself.
        /// </summary>
        public ObservableCollection<double> LineThickness { get; } =
            new ObservableCollection<double> { 1, 2, 3, 4, 5, 6, 8, 10, 14, 18, 20, 24, 30, 40 };
        double _selectedLineThickness = 2;

        public ObservableCollection<string> LineStyle { get; } =
            new ObservableCollection<string> { "Solid", "Dash", "Dot", "DashDot", "DashDotDot" };
        string _selectedLineStyle = "Solid";

        public ObservableCollection<RecentProjectItem> RecentProjects { get; } = new();
        public ObservableCollection<BackupProjectItem> BackupProjects { get; } = new();
        /// <summary>
        /// Text shown until backup information replaces it.
        /// </summary>
        private string _backupSummary = "No backups";


        public ObservableCollection<double> FontSizesAnno { get; } =
            new ObservableCollection<double> { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 52, 68, 82, 100, 118, 138, 160, 200, 260, 300 };
        FontFamily _selectedFontFamilyAnno = new FontFamily("Segoe UI");
        double _selectedFontSizeAnno = 12;
        Color _selectedFontColorAnno = Colors.Black;
        Color _selectedLineColorAnno = Colors.Black;
        Color _selectedFillColorAnno = Colors.Black;
        double _annoPaddingLeft = 5;
        double _annoPaddingTop = 5;
        double _annoPaddingRight = 5;
        double _annoPaddingBottom = 5;

      

        private readonly OBLELIX.Controls.PhaserColorPicker _phaserColorPicker = new OBLELIX.Controls.PhaserColorPicker();

        double _resizeAspectRatio = 1;
        #endregion

        #region 状態プロパティ
        // ------------------------------------------------------
        // Properties for Embedded Image
        // ------------------------------------------------------
        private readonly Dictionary<string, byte[]> _embeddedAnnoImages =
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        private readonly List<OBLELIX.Models.FlowSheetInfo> _flowSheets =
    new List<OBLELIX.Models.FlowSheetInfo>();

        /// <summary>
        /// Sheet contexts are keyed by sheet Id, ignoring case.
        /// </summary>
        private readonly Dictionary<string, FlowSheetDocumentContext> _flowSheetContexts =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A standalone context with the fixed Id "__BOOTSTRAP__" and zoom 1. It is not stored in
        /// the sheet list or the context map.
        /// </summary>
        private readonly FlowSheetDocumentContext _bootstrapFlowSheetContext =
            new(new OBLELIX.Models.FlowSheetInfo { Id = "__BOOTSTRAP__", Name = "Bootstrap", Zoom = 1 });
        private string _activeFlowSheetId = "";
        private string _flowSheetContextMenuSheetId = "";
        private string _lastFlowSheetOrderSignature = "";
        #endregion

        #region Font
        // フォント

        public ObservableCollection<double> FontSizes { get; } =
            new ObservableCollection<double> { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48 };

        FontFamily _selectedFontFamily = new FontFamily("Segoe UI");
        double _selectedFontSize = 12;
        Color _selectedFontColor = Colors.Black;
        #endregion


        #region Pipe Color
        // パイプカラー
        double _selectedConnectorThickness = 2;
        string _selectedConnectorStyle = "Solid";
        public ObservableCollection<string> PipeColorOption { get; } =
            new ObservableCollection<string>
            {
                // Run and Rendering
                "Run Status",
                "Rendering Status",
                // User Defined
                "User Defined",
                // Temperature and Pressure
                "Temperature", "Pressure",
                // Liquid
                "Liquid Mass Flow Rate", "Liquid Mass Flow Rate rated", "Liquid Volume Flow Rate", "Liquid Viscosity", "Liquid Density", "Liquid Surface Tension", "Liquid Velocity", "Liquid Reynolds No", "Liquid Friction Factor", "Liquid Pressure Drop by Friction", "Liquid Pressure Drop by Gravity", "Liquid DP by Friction / 100 Length",
                //Vapor
                "Vapor Mass Flow Rate", "Vapor Mass Flow Rate rated", "Vapor Volume Flow Rate Inlet", "Vapor Viscosity", "Vapor Molecular Weight", "Vapor Density", "Vapor Velocity", "Vapor Reynolds No", "Vapor Friction Factor", "Vapor Mach Number", "Vapor Pressure Drop by Friction", "Vapor Pressure Drop by Gravity", "Vapor DP by Friction / 100 Length",
                //Properties for Two Phase Flow
                "Two Phase Density", "Two Phase Pressure Drop by Friction", "Two Phase Pressure Drop by Gravity", "Two Phase Flow Rate", "Two Phase DP by Friction / 100 Length"
            };
        /// <summary>
        /// The default matches the first entry of PipeColorOption.
        /// </summary>
        string _selectedPipeColorOption = "Run Status";

        bool _isGradientMode = true;
        /// <summary>
        /// Gradient end colours default to red for the maximum and blue for the minimum.
        /// </summary>
        private string? _maximumParameterColor = "#FF0000";
        private string? _minimumParameterColor = "#0000FF";
        #endregion
        
        #region Copy-Paste Handling
        // コピー用とペースト用
        List<DrawingItem> copiedShapes = new List<DrawingItem>();
        List<ShapeDefinition> copiedShapeDefs = new List<ShapeDefinition>();
        List<DrawingItem> copiedConnectors = new List<DrawingItem>();
        List<DrawingItem> copiedWayPoints = new List<DrawingItem>();
        List<DrawingItem> copiedAnnotations = new List<DrawingItem>();
        /// <summary>
        /// Public, unlike the other copy buffers.
        /// </summary>
        public Dictionary<string, string> copiedNameMap = new Dictionary<string, string>();
        #endregion

        #region ASPEN Cut handling

        // Shapes and anchors created while previewing a paste become a transaction
        // only when the user confirms the paste.
        readonly List<DrawingItem> _cutCreatedAnchors = new();
        readonly List<DrawingItem> _cutBackupShapes = new();
        readonly List<ShapeDefinition> _cutBackupShapeDefs = new();
        readonly List<DrawingItem> _cutBackupConnectors = new();
        readonly List<DrawingItem> _cutBackupWayPoints = new();
        readonly List<DrawingItem> _cutBackupAnnotations = new();
        // conn.Id -> Source.Id, Source.name, Source.type,
        //            Target.Id, Target.name, Target.type, lable,
        //            parent shape Id values that reference the connector
        readonly Dictionary<string,
            (string SourceId, string SourceName, string SourceType,
             string TargetId, string TargetName, string TargetType, string Lable,
             string ReferencingParentShapeIds)> _cutDetachedConnBackup = new();

        // parent shape Id -> tag index and connector Id references backed up by a cut
        readonly Dictionary<string, List<(int TagIndex, string ConnectorId)>> _cutParentShapeRefBackup = new();
        // OPC cut plans active for the current cut
        readonly List<OpcCutPlan> _activeOpcCutPlans = new();
        // conn.Id -> connector relation recorded for a copy/cut
        readonly Dictionary<string, DrawingItem> _cutOpcRelationBackup = new(StringComparer.OrdinalIgnoreCase);

        // live preview records for shapes/connectors that appear while the
        // paste confirmation is still pending
        List<Grid> previewPasteGrids = new();
        List<Grid> previewPasteAnnoGrids = new();
        List<DrawingItem> previewPasteConnectors = new();
        List<DrawingItem> previewPasteWayPoints = new();
        List<DrawingItem> previewPasteAnnotations = new();
        // user shape ids replaced during a paste
        readonly HashSet<string> _pasteReplacedUserShapeIds = new(StringComparer.OrdinalIgnoreCase);
        #endregion

        private readonly OBLELIX.Models.LineCalculation calc = new OBLELIX.Models.LineCalculation();

        // Canvas color settings
        Color _selectedBackgroundColor = Colors.White;
        Color _selectedGridColor = Colors.LightGray;

        // Shape Label Style
        FontFamily _selectedShapeLabelFont = new FontFamily("Segoe UI");
        double _selectedShapeLabelSize = 12;
        Color _selectedShapeLabelColor = Colors.Black;

        // Shape Style
        Color _selectedShapeColor = Colors.LightGray;

        // Connector Label Style
        FontFamily _selectedConnectorLabelFont = new FontFamily("Segoe UI");
        double _selectedConnectorLabelSize = 12;
        Color _selectedConnectorLabelColor = Colors.Black;

        // Connector Style
        public IReadOnlyList<double> ConnectorThicknessOption { get; } =
            OBLELIX.Helpers.StrokeStyleHelper.ThicknessOptions;
        /// <summary>
        /// Both connector option lists come from StrokeStyleHelper rather than being defined here.
        /// </summary>
        public IReadOnlyList<string> ConnectorStyleOption { get; } =
            OBLELIX.Helpers.StrokeStyleHelper.StyleOptions;
        Color _selectedConnectorColorOption = Colors.Black;

        // Datagrid style
        FontFamily _selectedDataGridFont = new FontFamily("Segoe UI");
        double _selectedDataGridSize = 12;
        Color _selectedDataGridColor = Colors.Black;

        // Tag naming
        // Tag prefix options come from DrawingItem.TagPrefixDefinitions.
        public ObservableCollection<TagPrefixOption> TagPrefixOptions { get; } =
            new ObservableCollection<TagPrefixOption>(
                DrawingItem.TagPrefixDefinitions.Select(x =>
                    new TagPrefixOption(x.Key, x.DisplayName, x.DefaultPrefix)));

        /// <summary>
        /// Project user shapes are looked up by key, ignoring case.
        /// </summary>
        private readonly Dictionary<string, ProjectUserShape> _projectUserShapes =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// InitializeComponent must run first, because the following steps touch named elements
        /// such as AiStatusPanel and the sheets.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Passing null to BeginAnimation removes each stop's offset animation, so no animation
            // clocks outlive the window.
            Closed += (_, _) =>
            {
                foreach (var brush in _aiAnimatedBrushes.Values)
                {
                    foreach (var stop in brush.GradientStops)
                        stop.BeginAnimation(GradientStop.OffsetProperty, null);
                }
                _aiAnimatedBrushes.Clear();
            };
            AiStatusPanel.Visibility = Visibility.Visible;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            NewCreated();
            if (AppSettings.DeveloperMode)
            {
                statusTimer.Interval = TimeSpan.FromSeconds(1);
                statusTimer.Tick += UpdateDeveloperWindow;
                statusTimer.Start();
            }
            LeftPalette = new LeftPaletteViewModel(AllItems,
                new[] { "batl", "opcc", "pump", "comp", "prli", "prnn", "vdru", "tank", "cvlv", "mvlv", "hexr", "bran", "redu", "flow", "stra", "chek", "hets", "hdru", "colu" },
                212, 1091);
            UnitSettingWindow.LoadUnits();
            // Static back-references let these helpers reach this window instance.
            LineCalculation.MainWin = this;
            WinHelper.MainWin = this;
            AppSettings.LoadErrorMessages();
            AppSettings.LoadErrorMessages3D();
            ApplyCanvasSettings();
            DrawOuterBorderLine();
            // Each sheet starts with an unscaled ScaleTransform in place.
            OverallSheet.RenderTransform = new ScaleTransform(1, 1);
            FlowSheet.RenderTransform = new ScaleTransform(1, 1);
            AnnotationSheet.RenderTransform = new ScaleTransform(1, 1);
            shapeDict = ShapeDefinition.LoadFromJson("Data/shapes.json");
            DragDrop.AddGiveFeedbackHandler(this, OnGiveFeedback);
            DragDrop.AddQueryContinueDragHandler(this, OnQueryContinueDrag);
            // Setting DataContext to the window exposes its public properties to XAML bindings.
            DataContext = this;
            KeyDown += MainWindow_KeyDown;
            KeyUp += MainWindow_KeyUp;
            // The window-level KeyDown and KeyUp handlers receive keys only while focus is inside
            // the window, so the window takes focus itself.
            Focusable = true;
            Focus();
            // Posted at ApplicationIdle so it runs after startup work finishes, discarding any
            // dirty mark that construction and loading set.
            Dispatcher.BeginInvoke(new Action(() => WinHelper.IsDirty = false), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The toolbar and user settings are saved on every Closing call, so twice when an AI
        /// controller is present. Without a controller, or after shutdown has finished, the close
        /// proceeds normally.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            SaveQuickAccessToolbar();
            UserSettingsStore.Save(_userSettings);
            if (_aiShutdownFinished || _aiController is null)
                return;

            // The first close is cancelled so the window stays open while the controller shuts
            // down.
            e.Cancel = true;
            // A repeated close request during shutdown is also cancelled and otherwise ignored.
            if (_aiShutdownPending)
                return;

            _aiShutdownPending = true;
            try
            {
                await _aiController.ShutdownMcpControllerAsync();
            }
            finally
            {
                // This runs even if the shutdown task faults, so the controller is dropped and the
                // window still closes.
                _aiController = null;
                _aiShutdownFinished = true;
                // Close is posted instead of called directly, so the second Closing event runs
                // outside this handler. That event then sees the finished flag and lets the window
                // close.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
    }
}
