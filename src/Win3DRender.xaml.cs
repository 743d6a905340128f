/*
 * Shows the project's drawing items in a Helix SharpDX viewport inside a window, and carries the
 * state for selection, box select, panning, move modes, a reference image, hover tables and name
 * labels. The constructor reads indexed strings from the project's user settings into an option
 * view model, keeps some grid values in range, attaches mouse and key handlers, builds the view
 * cube and projection controllers, and starts a camera timer. Rendering waits for the Loaded
 * event. The Loaded handler runs only once: it fits the camera, then RestoreAllAsync draws the
 * grid, the shapes, the pipes, the colors and the labels, in that order, and shows progress as it
 * goes.
 */
using HelixToolkit.Wpf.SharpDX;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.Viewport3DCommonHelper;
using OBLELIX.Models;
using OBLELIX.Utils;
using OBLELIX.ViewModels;
using SharpDX;
using SharpDX.Mathematics;
using Color = System.Windows.Media.Color;

using Color4 = SharpDX.Color4;
using Media3D = HelixToolkit.Wpf.SharpDX;
using Media3DTransform = System.Windows.Media.Media3D.Transform3D;
using MeshGeometry3D = HelixToolkit.Wpf.SharpDX.MeshGeometry3D;
using Rectangle = System.Windows.Shapes.Rectangle;

using WpfPoint = System.Windows.Point;
using WpfPoint3D = System.Windows.Media.Media3D.Point3D;
using WpfPoint4D = System.Windows.Media.Media3D.Point4D;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfVector = System.Windows.Vector;
using WpfVector3D = System.Windows.Media.Media3D.Vector3D;
using SdxBox = SharpDX.BoundingBox;
using WpfVisParent = System.Windows.Media.Visual;



namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        public List<DrawingItem> AllItems;
        private OptionViewModel viewModel;
        private readonly MatrixViewModel selecteditemresultsR1VM = new MatrixViewModel();
        /// <summary>
        /// Keys are compared without regard to case, so two keys that differ only in letter case
        /// share one set of indices.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _selectedGridPendingEdits = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<DrawingItem> _selected3DGroupItems = new List<DrawingItem>();
        private readonly PhaserColorPicker _selectionColorPicker = new PhaserColorPicker();
        private bool _isSelectMode = true;
        private string _selected3DTag = "";
        private readonly List<Element3D> _localCoordinateModels = new List<Element3D>();
        private readonly List<BillboardTextModel3D> _localCoordinateTextModels = new List<BillboardTextModel3D>();
        private CancellationTokenSource _rebuildCts;
        private bool _initial3DLoadStarted;
        private DrawingItem _rightClicked3DItem;
        private Vector3? _rightClicked3DWorldPoint;
        private bool _initial3DLoadCompleted;
        private bool _is3DClosing;
        private DrawingItem _selectedItem;
        private bool _selectedGridInputEventsHooked;
        private int _selectedGridEditDepth;
        /// <summary>
        /// Suffix used in the tags of the local coordinate models and text models listed just
        /// above.
        /// </summary>
        private const string LocalCoordinateTagSuffix = "_local_coordinate";
        private bool _updatingFarPlaneUi;
        private bool _isBoxSelectPending;
        private bool _isBoxSelecting;
        private WpfPoint _boxSelectStartView;
        private WpfPoint _boxSelectStartOverlay;
        /// <summary>
        /// Pixel distance the pointer must travel before a pending box select turns into a real box
        /// select.
        /// </summary>
        private const double BoxSelectMinDrag = 6.0;
        private const int FarPlaneDisplayIndex = 521;
        private const int FarPlaneMeterIndex = 621;
        private const double DefaultFarPlaneMeters = 1000.0;
        private const int SavedCameraViewsDataIndex = 256;
        /// <summary>
        /// Starts at the same 1000 meters as DefaultFarPlaneMeters.
        /// </summary>
        private double _farPlaneDistanceMeters = 1000.0;
        /// <summary>
        /// Ticks on the UI thread, because it is a DispatcherTimer. The constructor sets its
        /// interval and tick handler.
        /// </summary>
        private readonly DispatcherTimer _cameraPosTimer = new DispatcherTimer();
        /// <summary>
        /// ObservableCollection, so the saved-view combo box bound to it updates itself when views
        /// are added or removed.
        /// </summary>
        private readonly ObservableCollection<SavedCameraView> _savedCameraViews = new ObservableCollection<SavedCameraView>();
        private bool _updatingSavedCameraViewSelection;
        private ViewCubeController _viewCubeController;
        private IDisposable _windowEffectsManager;
        private ProjectionModeController _projectionModeController;
        private string _currentViewFace = "South";
        private MeshGeometryModel3D _dropPreviewModel;

        private string _dropPreviewShapeType = "";

        private const string DropPreviewTag = "__3D_DROP_PREVIEW__";

        private bool _is3DPalettePlacementMode;

        private string _3DPalettePlacementShapeType = "";
        private const int ReferenceImage3DDataIndex = 257;
        private const string ReferenceImage3DTag = "__3D_REFERENCE_IMAGE__";
        private const float ReferenceImage3DY = 0.012f;

        private MeshGeometryModel3D _referenceImageModel;
        private MemoryStream _referenceImageTextureStream;
        private ReferenceImage3DData _referenceImageData;

        private const string ReferenceImageBorderTag = "__3D_REFERENCE_IMAGE_BORDER__";
        private const string ReferenceImageHandleTagPrefix = "__3D_REFERENCE_IMAGE_HANDLE__:";
        private const float ReferenceImageEditVisualY = 0.018f;

        private LineGeometryModel3D _referenceImageBorderModel;
        /// <summary>
        /// One handle mesh for each resize corner. A corner can appear only once as a key.
        /// </summary>
        private readonly Dictionary<ReferenceImageResizeCorner, MeshGeometryModel3D> _referenceImageHandleModels
                    = new Dictionary<ReferenceImageResizeCorner, MeshGeometryModel3D>();

        private bool _isReferenceImageEditMode;
        private bool _isReferenceImageDragging;
        private bool _isReferenceImageResizing;

        private WpfPoint _referenceImageEditStartMouse;
        private double _referenceImageEditStartX;
        private double _referenceImageEditStartZ;
        private double _referenceImageEditStartWidth;
        private double _referenceImageEditStartDepth;

        private Vector3 _referenceImageResizeFixedCorner = Vector3.Zero;
        private Vector3 _referenceImageResizeStartCorner = Vector3.Zero;

        /// <summary>
        /// Screen direction and pixels-per-world-unit for the two ground axes, used while the
        /// reference image is being dragged or resized. They start as the plain screen axes at one
        /// pixel per unit.
        /// </summary>
        private WpfVector _referenceImageScreenDirX = new WpfVector(1, 0);
        private WpfVector _referenceImageScreenDirZ = new WpfVector(0, 1);
        private double _referenceImagePixelsPerWorldX = 1.0;
        private double _referenceImagePixelsPerWorldZ = 1.0;

        private const string ReferenceImageCalibrationTag = "__3D_REFERENCE_IMAGE_CALIBRATION__";
        private const float ReferenceImageCalibrationVisualY = 0.026f;

        private const string ReferenceImageLocateTag = "__3D_REFERENCE_IMAGE_LOCATE__";

        private bool _isReferenceImageLocating;

        private Vector3? _referenceImageLocatePoint;

        private LineGeometryModel3D _referenceImageLocateModel;

        private bool _isReferenceImageCalibrating;
        private Vector3? _referenceImageCalibrationPoint1;
        private Vector3? _referenceImageCalibrationPoint2;
        private LineGeometryModel3D _referenceImageCalibrationModel;

        private Popup _hoverTable3DPopup;

        private DispatcherTimer _hoverTable3DTimer;

        private DrawingItem _pendingHover3DItem;
        private DrawingItem _shownHover3DItem;
        private WpfPoint _lastHover3DPoint;

        private const string NameLabel3DTagPrefix = "__3D_NAME_LABEL__:";

        /// <summary>
        /// Labels are keyed by tag, without regard to case, so tags that differ only in case share
        /// one label entry.
        /// </summary>
        private readonly Dictionary<string, NameLabel3DEntry> _nameLabels3D = new Dictionary<string, NameLabel3DEntry>(StringComparer.OrdinalIgnoreCase);

        private bool _nameLabel3DRenderingHooked;
        private bool _updatingSelectionAppearance;
        private int _selectedGridBuildVersion;
        private CancellationTokenSource _calcCts;
        private string _selectionTransparencyDisplayedText = "";
        private string _finderLocatedTag;
        private string _moveModePlaneFace = "Top";
        private bool _isMoveModeDirectDragging;
        private DrawingItem _moveModeDirectItem;
        private WpfPoint _moveModeDirectStartMouse;
        private Vector3 _moveModeDirectStartOrigin = Vector3.Zero;
        private Vector3 _moveModePlaneAxisA = Vector3.UnitX;
        private Vector3 _moveModePlaneAxisB = Vector3.UnitZ;
        private WpfVector _moveModeScreenDirA = new WpfVector(1, 0);
        private WpfVector _moveModeScreenDirB = new WpfVector(0, 1);
        /// <summary>
        /// Scale used to turn mouse pixels into world distance during a direct move drag. It starts
        /// at 50 pixels per unit on each plane axis.
        /// </summary>
        private double _moveModePixelsPerWorldA = 50.0;
        private double _moveModePixelsPerWorldB = 50.0;
        private const double MoveModeDirectMinDrag = 3.0;
        private const double MoveModeSnapFallbackSize = 1.0;

        private bool _isPanMode = false;
        private bool _isPanning = false;
        private WpfPoint _panStart;
        private readonly Dictionary<MeshGeometryModel3D, Media3D.Material> _originalMaterials = new Dictionary<MeshGeometryModel3D, Media3D.Material>();
        private readonly Dictionary<MeshGeometryModel3D, bool> _originalTransparentStates = new Dictionary<MeshGeometryModel3D, bool>();
        /// <summary>
        /// Color4 components are red, green, blue and alpha. The highlight is an amber color whose
        /// diffuse alpha is 0.10 and emissive alpha is 0.35, with no specular light, so a
        /// highlighted mesh glows faintly and stays see-through.
        /// </summary>
        private readonly Media3D.PhongMaterial _highlightMaterial = new Media3D.PhongMaterial
        {
            DiffuseColor = new Color4(1.0f, 0.78f, 0.0f, 0.10f),
            EmissiveColor = new Color4(1.0f, 0.78f, 0.0f, 0.35f),
            SpecularColor = new Color4(0, 0, 0, 0),
            SpecularShininess = 1f
        };


        private const string MoveGizmoTagPrefix = "MOVE_GIZMO_";
        private const string MoveGizmoTagSuffix = "_move_gizmo";
        /// <summary>
        /// Pixel distance from a gizmo axis segment on screen within which a click still counts as
        /// hitting that axis.
        /// </summary>
        private const double MoveGizmoScreenHitTolerance = 14.0;


        private readonly List<Element3D> _moveGizmoModels = new List<Element3D>();
        private readonly List<Media3D.BillboardTextModel3D> _moveGizmoTextModels = new List<Media3D.BillboardTextModel3D>();

        private readonly List<MoveGizmoHitSegment> _moveGizmoHitSegments = new List<MoveGizmoHitSegment>();
        private readonly List<Element3D> _moveGizmoGuideModels = new List<Element3D>();

        private DrawingItem _moveGizmoOwnerItem;
        private string _selectedMoveGizmoAxis = "";

        private Vector3 _moveGizmoDragAxisDir = Vector3.Zero;
        private Vector3 _moveGizmoCurrentDelta = Vector3.Zero;

        private readonly Dictionary<Element3D, Media3DTransform> _moveGizmoOriginalTransforms = new Dictionary<Element3D, Media3DTransform>();
        private readonly List<DrawingItem> _moveGizmoTargetItems = new List<DrawingItem>();

        private Vector3 _moveGizmoDragStartOrigin = Vector3.Zero;
        private WpfVector _moveGizmoDragScreenDir = new WpfVector(1, 0);
        private double _moveGizmoPixelsPerWorldUnit = 50.0;
        private bool _isMoveGizmoDragging;

        private WpfPoint _moveGizmoDragStartMouse;

        private bool _moveGizmoLastEditedPositionBox;
        /// <summary>
        /// Fixed world distance per mouse pixel, 0.02. Dragging 100 pixels moves 2 world units.
        /// </summary>
        private const double MoveGizmoWorldPerPixel = 0.02;

        public Win3DRender(List<DrawingItem> AllItems)
        {
            // Must run first, because the named elements and the window resources used below exist
            // only after the XAML is loaded.
            InitializeComponent();
            // The cast uses "as", so the field is null when the resource is missing or does not
            // implement IDisposable.
            _windowEffectsManager = Resources["effectsManager"] as IDisposable;
            this.AllItems = AllItems;
            // The source is bound before LoadSavedCameraViews fills the collection, so the combo
            // box shows the loaded views through change notifications.
            SavedCameraViewComboBox.ItemsSource = _savedCameraViews;
            LoadSavedCameraViews();
            UpdateSavedCameraViewButtons();
            // At 50 ms the camera text and the view cube orientation refresh about 20 times a
            // second while the timer runs.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);

            _cameraPosTimer.Tick += (_, __) =>
            {
                UpdateCameraPositionText();
                _viewCubeController?.UpdateOrientation();
            };
            // The callback given to the input-binding helper sets the static Active property to
            // this window.
            Win3DRender _this = this;
            WinHelper.SetGlobalWindowOpenPosition(System.Windows.Application.Current.MainWindow, this, 407);
            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1, () =>
            {
                Active = _this;
            });

            // Each of these three checks caps one stored value at another. If index 501 parses to
            // 50 and 511 to 80, then 511 gets 501's raw string. A value that will not parse counts
            // as 0, so a missing 501 with a positive 511 also copies across.
            if (SafeGetDouble(501, 0) < SafeGetDouble(511, 0))
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[511] = AppSettings.GlobalProjectData.UserSetItem.Data[501];
            }
            if (SafeGetDouble(502, 0) < SafeGetDouble(512, 0))
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[512] = AppSettings.GlobalProjectData.UserSetItem.Data[502];
            }
            if (SafeGetDouble(500, 0) < SafeGetDouble(513, 0))
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[513] = AppSettings.GlobalProjectData.UserSetItem.Data[500];
            }

            Win3DRender win3DRender = this;
            // IsGridMode and IsPipeUpdatePaused become true only when the stored text equals
            // "true", ignoring case. Grid fields show "-" when the stored value is missing. The
            // palette gets the same item list as the window and a fixed list of shape codes.
            viewModel = new OptionViewModel
            {
                ColorMode = AppSettings.GlobalProjectData.UserSetItem.Data[262],
                IsGridMode = string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[266], "True", System.StringComparison.OrdinalIgnoreCase),
                IsPipeUpdatePaused = string.Equals(SafeGet(252, "false"), "true", System.StringComparison.OrdinalIgnoreCase),
                GridWidth = SafeGet(511, "-"),
                GridDepth = SafeGet(512, "-"),
                GridHeight = SafeGet(513, "-"),
                GridSize = SafeGet(514, "-"),
                GridX = SafeGet(515, "-"),
                GridZ = SafeGet(516, "-"),
                GridY = SafeGet(517, "-"),
                GridUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005],
                LeftPalette = new LeftPaletteViewModel(
                    AllItems,
                    new[]
                    {
                        "batl", "pump", "comp", "prli", "prnn", "vdru", "tank",
                        "cvlv", "mvlv", "hexr", "bran", "redu", "flow", "stra",
                        "chek", "hets", "hdru", "colu", "pits", "floo" , "tlor" , "rack"
                    },
                    533, 439
                )
            };
            // The DataContext is set before the PropertyChanged handler is attached. The handler
            // reacts only to IsPipeUpdatePaused, which refreshes the mode overlay.
            win3DRender.DataContext = viewModel;
            viewModel.PropertyChanged += OptionViewModel_PropertyChanged;
            UpdateModeStatusOverlay();
            EnsureFarPlaneData();
            LoadReferenceImageDataFromProject();
            view1.MouseLeftButtonDown += View1_MouseLeftButtonDown;
            view1.PreviewMouseRightButtonDown += View1_PreviewMouseRightButtonDown;
            view1.PreviewMouseRightButtonUp += View1_PreviewMouseRightButtonUp;
            view1.MouseMove += View1_MouseMove;
            view1.MouseLeftButtonUp += View1_MouseLeftButtonUp;
            // Leaving the viewport goes through the same handler as releasing the left button, so
            // a drag in progress is also ended when the pointer exits.
            view1.MouseLeave += View1_MouseLeftButtonUp;
            view1.MouseLeave += View1_MouseLeaveForHoverTable;
            view1.PreviewMouseWheel += View1_PreviewMouseWheelForHoverTable;
            // The viewport must be focusable to receive keyboard focus.
            view1.Focusable = true;

            // PreviewKeyDown tunnels, so the window sees key presses before any focused child
            // control does.
            this.PreviewKeyDown += Win3DRender_PreviewKeyDown;

            // The callbacks turn a clicked cube face into ApplyFaceView and supply the current
            // Helix pivot, or null when none can be found. They also refresh the camera text.
            _viewCubeController = new ViewCubeController(view1, ViewCubeView, face =>
            {
                ApplyFaceView(face);
            }, () =>
            {
                return Viewport3DCommonHelper.TryGetActualHelixPivot(view1, out var pivot) ? pivot : (Point3D?)null;
            }, () =>
            {
                UpdateCameraPositionText();
            });
            _viewCubeController.Initialize();

            // The controller reads the current face and reapplies face views. Its third callback
            // stores the ortho choice in index 268 as "true" or "false" and marks the project as
            // changed. Its last callback switches projection while keeping the camera.
            _projectionModeController = new ProjectionModeController(
                view1,
                BtnPerspectiveView,
                BtnOrthographicView,
                () => _currentViewFace,
                face => ApplyFaceView(face),
                isOrtho =>
                {
                    AppSettings.GlobalProjectData.UserSetItem.Data[268] = isOrtho ? "true" : "false";
                    WinHelper.MarkDirty("ProjectionModeController_Click");
                },
                isOrtho => SwitchProjectionKeepCamera(isOrtho));
            // Starts in orthographic mode only when index 268 holds "true", ignoring case.
            _projectionModeController.Initialize(
                string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[268], "true", System.StringComparison.OrdinalIgnoreCase));

            PipeCatalogHelper.Load(AllItems, showMessage: false);
            // All 3D content is built from the Loaded handler, after the viewport is part of the
            // visual tree.
            Loaded += Win3DRender_Loaded;
            if (!_cameraPosTimer.IsEnabled)
            {
                _cameraPosTimer.Start();
            }

            WinHelper.HookSaveForGlobalWindow(this, 407);
        }

        /// <summary>
        /// An async void event handler. Its try block catches every exception from the fit and the
        /// restore and shows it in a message box, so a failed load does not crash the window.
        /// </summary>
        private async void Win3DRender_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once in WPF. The flag is set before the first await, so a
            // repeat raise during loading is ignored too. After a failure the flag stays set and
            // nothing retries. Only a full success sets _initial3DLoadCompleted.
            if (_initial3DLoadStarted) return;
            _initial3DLoadStarted = true;

            try
            {
                _currentViewFace = "South";
                // The camera is fitted to the South face before any items are drawn, so loading
                // progress is shown from a known view.
                ZoomFitSingleShape3D("South", 1.30);

                await RestoreAllAsync(AllItems);

                // Runs after the restore so the projection buttons match the camera as it is after
                // loading.
                _projectionModeController?.RefreshFromCamera();

                RefreshFarPlaneUiFromData();
                _initial3DLoadCompleted = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "3D view loading failed.\n\n" + ex.Message,
                    "3D Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public static Win3DRender Active { get; private set; }
        private void OptionViewModel_PropertyChanged(
    object sender,
    System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OptionViewModel.IsPipeUpdatePaused))
            {
                UpdateModeStatusOverlay();
            }
        }

        public async Task RestoreAllAsync(List<DrawingItem> allItems)
        {
            // Shapes keep their list order. Connectors go from largest to smallest parsed
            // diameter, then by tag text as a tie-break, with a missing tag counting as "".
            var shapes = allItems.Where(IsShapeItem).ToList();
            var connectors = allItems
            .Where(IsConnectorItem)
            .OrderByDescending(GetPipeSortDiameterForProgress)
            .ThenBy(item => item.Data.Count > 2 ? item.Data[2] : "")
            .ToList();

            // The total matches the StepTask calls made below: one for the grid, one for each
            // shape, one for each pipe, one for the status check and one for colors. With 3 shapes
            // and 5 pipes that is 11.
            int steps =
                1 +
                shapes.Count +
                connectors.Count +
                1 +
                1;

            // "using var" disposes the tracker when the method ends, including when it ends with
            // an exception.
            using var prog = new AppProgressTracker(
                this,
                steps,
                "Loading 3D View",
                "Loading 3D model...");

            prog.ReportTask("Preparing 3D routing grid...");

            // Cached shape bounds are cleared before the routing grid is set up and the shapes are
            // rerendered, so nothing is measured from stale geometry.
            Helpers.Shape3DRenderer.ShapeBoundsManager.InvalidateAll();
            AppSettings.Configure3DRoutingGridFromProject(force: true);
            RefreshGroundForPlotPlanUnderlay();
            RenderReferenceImage3D();

            // A null setting fails the comparison through "?.", so no grid is drawn. Each size or
            // position that will not parse becomes 0.
            if (AppSettings.GlobalProjectData.UserSetItem.Data[266]?.ToLower() == "true")
            {
                float gridWidth = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[611], out var w) ? w : 0f;
                float gridDepth = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[612], out var d) ? d : 0f;
                float gridHeight = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[613], out var h) ? h : 0f;
                float gridSize = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[614], out var sz) ? sz : 0f;
                float posX = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[615], out var px) ? px : 0f;
                float posZ = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[616], out var pz) ? pz : 0f;
                float posY = float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[617], out var py) ? py : 0f;

                // Arguments go in the order X, Z, Y position, then width, height, depth. This
                // differs from the order they were read in above.
                Helpers.Shape3DRenderer.RenderFull3DGrid(
                    view1,
                    posX, posZ, posY,
                    gridWidth, gridHeight, gridDepth,
                    gridSize,
                    "MAIN_GRID");
            }

            prog.StepTask("Prepared 3D routing grid.");
            // Yields after each step so the progress display can repaint between pieces of work.
            await prog.YieldUI();

            int shapeNo = 0;

            foreach (var shape in shapes)
            {
                shapeNo++;

                string shapeTag =
                shape.Data.Count > 2
                        ? shape.Data[2]
                        : "";

                prog.ReportTask($"Rendering shape {shapeNo}/{shapes.Count}: {shapeTag}");

                RerenderShape3D(shape);

                prog.StepTask($"Rendered shape: {shapeTag}");
                await prog.YieldUI();
            }

            int conNo = 0;

            foreach (var con in connectors)
            {
                conNo++;

                string pipeTag =
                    con.Data.Count > 2
                        ? con.Data[2]
                        : "";

                // Visibility follows the current tag filter at load time. A hidden pipe is laid
                // out (route and obstacle) but not drawn, as hidden shapes are.
                bool pipeVisible =
                    IsTagVisibleInCurrentFilter(pipeTag);

                prog.ReportTask(
                    $"Restoring pipe {conNo}/{connectors.Count}: {pipeTag}");

                // The pipe is first rebuilt from its saved path only. A hidden pipe gets a null
                // viewport here, so it still takes part in layout but draws nothing.
                bool pipeRendered =
                    Connector3DRenderer.RenderPipeFromSavedPathOnly(
                        pipeVisible ? view1 : null,
                        allItems,
                        con,
                        pipeVisible,
                        ignoreCrash: false);

                // When the saved path cannot be used, RenderPipe is called instead. It always gets
                // the viewport, together with the visibility flag.
                if (!pipeRendered)
                {
                    Connector3DRenderer.RenderPipe(
                        view1,
                        allItems,
                        con,
                        pipeVisible);
                }

                prog.StepTask($"Restored pipe: {pipeTag}");
                await prog.YieldUI();
            }
            prog.StepTask("Checked rendering status.");
            await prog.YieldUI();
            prog.ReportTask("Applying colors...");
            // Colors and name labels come after every shape and pipe exists, so one pass covers
            // all of the geometry.
            ApplyMaterialOnlyColors();
            RefreshAll3DNameLabels();
            prog.StepTask("Applied colors.");
            await prog.YieldUI();
        }

        /// <summary>
        /// Returns 0 when the item or its data is null, when the list has no index 122, or when
        /// that entry is blank or "&lt;empty&gt;". The text is parsed first with the invariant
        /// culture, then with the current culture. "150.5" parses at once. "150,5" fails the
        /// invariant pass, because NumberStyles.Float does not allow group separators, and then
        /// gives 150.5 under a culture that uses a comma for decimals. Text that will not parse
        /// becomes 0, so those pipes sort after every pipe with a positive diameter.
        /// </summary>
        private static double GetPipeSortDiameterForProgress(DrawingItem item)
        {
            if (item == null || item.Data == null)
                return 0;

            if (item.Data.Count <= 122)
                return 0;

            string text = item.Data[122]?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(text) || text == "<empty>")
                return 0;

            if (double.TryParse(
                    text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double value))
            {
                return value;
            }

            if (double.TryParse(
                    text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out value))
            {
                return value;
            }

            return 0;
        }
    }
}
