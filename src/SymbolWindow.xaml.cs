/*
 * Edits one symbol on a grid canvas where each cell is 20 units. The constructor attaches
 * drag-and-drop handlers to SymbolCanvas and mouse handlers to SymbolCanvasInteractionHost, and
 * the Loaded handler fills and syncs the setting controls once. For an existing symbol,
 * CaptureOriginalFixedGeometry snapshots the canvas size and the named connection-point (ellip)
 * positions, and HasFixedGeometryChanged compares against that snapshot. The result decides
 * whether Save is allowed or Save As is required, both in UpdateSymbolCommandUi and when the
 * window closes with unsaved changes. Several _isUpdating… flags are raised while text boxes are
 * rewritten in code so the update methods do not re-enter themselves.
 */
#nullable enable

using Microsoft.Win32;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// Minimum and maximum user-entered grid dimensions.
        /// These values are grid counts entered by the user, not pixel dimensions.
        /// </summary>
        private const int MinimumGridCount = 1;
        /// <summary>
        /// These bounds are quoted in the invalid-size message of ApplyCanvasSizeButton_Click;
        /// because one cell is 20 units, 50 cells correspond to a 1000-unit canvas side.
        /// </summary>
        private const int MaximumGridCount = 50;

        /// <summary>
        /// Keyed by ellip name with a case-insensitive comparer, so "P1" and "p1" refer to the same
        /// entry. TryValidateSymbolBoundary and HasFixedGeometryChanged read this dictionary.
        /// </summary>
        private readonly Dictionary<string, Point> _ellipPositions =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _ellipPlacementOrder = [];
        /// <summary>
        /// Snapshot filled by CaptureOriginalFixedGeometry and emptied by
        /// ClearOriginalFixedGeometry. It uses the same case-insensitive comparer so that name
        /// lookups in HasFixedGeometryChanged match the live dictionary.
        /// </summary>
        private readonly Dictionary<string, Point> _originalEllipPositions =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Exposes the live dictionary rather than a copy, so callers see later moves but cannot
        /// add or remove entries through this interface.
        /// </summary>
        public IReadOnlyDictionary<string, Point> EllipPositions => _ellipPositions;

        /// <summary>
        /// Last successfully applied canvas size in grid cells.
        /// </summary>
        private int _lastGridColumns = 4;
        /// <summary>
        /// Starts at 4 × 8 cells (80 × 160 units). ApplyCanvasSizeButton_Click replaces both values
        /// when a new size is applied, and UpdateCanvasTitle shows them.
        /// </summary>
        private int _lastGridRows = 8;

        // Used by the Symbol Component Palette to drag existing XAML components or primitive shapes.
        // Primitive shapes are serialized as a synthetic source: primitive:Kind.
        private const string ComponentDragFormat = "SymbolComponentPath";
        private const int MaximumEllipCount = 20;
        private const double EllipDiameter = 10.0;
        private const double EllipSnapTolerance = 5.0;

        private const double LineMarkerSizeFactor = 2.5;

        // Current symbol preview item size.
        private const double CurrentSymbolItemWidth = 165;
        private const double CurrentSymbolItemHeight = 158;

        private const double CurrentSymbolPreviewSize = 118;

        // The same RenderTransform may be applied to every primitive Rectangle or Path
        // inside one Symbol Schema component Grid. The original geometry is a snapshot
        // of that component before any persisted transform is applied.
        private sealed partial class ComponentTransformState
        {
            public RectangleGeometry? OriginalRectangleGeometry { get; set; }
            public PathGeometry? OriginalPathGeometry { get; set; }
            public EllipseGeometry? OriginalEllipseGeometry { get; set; }
        }
        /// <summary>
        /// Holds one snapshot per component host, looked up by the Grid instance itself.
        /// </summary>
        private readonly Dictionary<Grid, ComponentTransformState> _componentTransformStates = new();
        private const double ComponentPreviewSize = 56;

        private Point? _componentDragStartPoint;
        private FrameworkElement? _componentDragSource;
        private string? _armedComponentPath;
        private Grid? _componentDropPreviewHost;
        private string? _componentDropPreviewPath;
        private Grid? _selectedComponentHost;
        private Rectangle? _componentSelectionBorder;
        private Thumb? _componentResizeHandle;
        private const double ResizeHandleSize = 6;
        private Vector _componentResizeMouseOffset;
        private bool _isMovingComponent;
        private bool _componentMoveThresholdPassed;
        private Point _componentMoveMouseStart;
        private Point _componentMoveOffset;
        private Point _componentMoveOriginalPosition;
        private bool _lineMoveGeometryCaptured;
        private Point _lineMoveOriginalStart;
        private Point _lineMoveOriginalEnd;
        private bool _isResizingLine;
        private Point _lineResizeAnchorPoint;

        // Fixed symbol-schema outline and accent colors used by palette drawings.
        private const double ComponentSelectionPadding = 1;
        private const double MinimumFreeComponentSize = 2;
        private const string PrimitiveSourcePrefix = "primitive:";
        /// <summary>
        /// Base Z-order for placed components; the drop preview uses a much higher index so it is
        /// drawn above them.
        /// </summary>
        private const int ComponentZIndexBase = 100;
        private const int ComponentPreviewZIndex = 8500;
        private const string OriginalOutlineColorHex = "#000000"; // Black
        private const string OriginalAccentColorHex = "#808080";  // Gray
        private const string PreviewMainColorHex = "#204C8C";        // Blue
        private bool _isUpdatingColorMappingUi;
        #region "Ellip Setting"
        private bool _isEllipPlacementMode;
        private EllipPlacementKind _activeEllipPlacementKind;
        private Ellipse? _ellipPreview;
        private Point? _currentEllipCanvasPoint;
        private Popup? _ellipPlacementHintPopup;
        private TextBlock? _ellipPlacementHintText;
        private Ellipse? _movingEllip;
        private string? _movingEllipName;
        private Point _movingEllipOriginalCanvasPoint;
        private Point? _movingEllipTargetCanvasPoint;
        #endregion "Ellip Setting"
        #region "Symbol Sava / Load"
        private string? _currentSymbolType;
        private string? _currentSymbolId;
        private string? _currentDisplayName;
        private bool _isSymbolDirty;
        private bool _isLoadingUserSymbol;
        private bool _isUpdatingSymbolNameUi;
        private bool _isUpdatingTextSettingUi;
        private bool _isUpdatingCanvasSizeUi;
        private bool _isUpdatingComponentSizeUi;

        private bool _hasOriginalFixedGeometry;
        private double _originalCanvasWidth;
        private double _originalCanvasHeight;

        private bool _isUpdatingStrokeSettingUi;
        #endregion
        #region "Line Setting"
        /// <summary>
        /// Line components share the free-component minimum, so both branches in
        /// TryApplyPrimitiveComponentSize enforce 2 units, which is 0.1 cells.
        /// </summary>
        private static double MinimumLineComponentSize => MinimumFreeComponentSize;
        /// <summary>
        /// IsChecked is a bool?, so comparing with true treats both false and null as snapping off.
        /// </summary>
        private bool IsSnapEnabled => SnapCheckBox.IsChecked == true;
        #endregion


        /// <summary>
        /// ConvertFromString returns object, so the result is cast to Color; the hex constants
        /// above are the values passed here.
        /// </summary>
        private static System.Windows.Media.Color ParseHexColor(string hex) =>
            (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Drag-and-drop events are attached to SymbolCanvas itself, while mouse events go to
        /// SymbolCanvasInteractionHost. The Loaded handler detaches itself, so initialization runs
        /// only once.
        /// </summary>
        public SymbolWindow(List<DrawingItem> AllItems)
        {
            InitializeComponent();

            // WPF raises DragOver, DragLeave and Drop on the canvas only when AllowDrop is true.
            SymbolCanvas.AllowDrop = true;
            SymbolCanvas.DragOver += SymbolCanvas_DragOver;
            SymbolCanvas.DragLeave += SymbolCanvas_DragLeave;
            SymbolCanvas.Drop += SymbolCanvas_Drop;

            SymbolCanvasInteractionHost.MouseMove += SymbolCanvas_MouseMove;
            SymbolCanvasInteractionHost.MouseLeftButtonDown += SymbolCanvas_MouseLeftButtonDown;
            SymbolCanvasInteractionHost.MouseLeftButtonUp += SymbolCanvas_MouseLeftButtonUp;
            SymbolCanvasInteractionHost.MouseRightButtonDown += SymbolCanvas_MouseRightButtonDown;
            SymbolCanvasInteractionHost.MouseLeave += SymbolCanvas_MouseLeave;

            PreviewKeyDown += SymbolWindow_PreviewKeyDown;
            Loaded += SymbolWindow_Loaded;
            Closing += SymbolWindow_Closing;
            Closed += SymbolWindow_Closed;
        }

        /// <summary>
        /// Mouse.OverrideCursor is application-wide, so it is cleared here to keep a placement
        /// cursor from outliving the window. Capture is released only when the canvas holds it.
        /// </summary>
        private void SymbolWindow_Closed(object? sender, EventArgs e)
        {
            Mouse.OverrideCursor = null;
            HideEllipPlacementHint();

            if (Mouse.Captured == SymbolCanvas)
            {
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Returns at once when nothing is dirty. Otherwise it asks Yes/No/Cancel: Cancel keeps the
        /// window open, No closes and discards the changes, and Yes runs the matching save handler.
        /// The window stays open if that save leaves the symbol dirty.
        /// </summary>
        private void SymbolWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!_isSymbolDirty)
            {
                return;
            }

            // Save As is needed only for an already stored symbol whose size or connection points
            // moved. A new symbol, with no id, always uses the plain Save path.
            bool requiresSaveAs = !string.IsNullOrWhiteSpace(_currentSymbolId) && HasFixedGeometryChanged();
            string action = requiresSaveAs ? "save it as a new symbol" : "save";

            MessageBoxResult result = MessageBox.Show(
                this,
                $"The current symbol has unsaved changes.\n\nDo you want to {action} before closing?",
                "Unsaved Symbol Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.No)
            {
                return;
            }

            if (requiresSaveAs)
            {
                // The button handlers are called directly with a fresh RoutedEventArgs, so the
                // same code runs as for a click.
                SaveAsSymbolButton_Click(this, new RoutedEventArgs());
            }
            else
            {
                SaveSymbolButton_Click(this, new RoutedEventArgs());
            }

            // Saving failed or was cancelled: keep the window open.
            if (_isSymbolDirty)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The Initialize… calls fill the font, alignment and stroke choices before the Update…
        /// calls select values in them. UpdateSymbolCommandUi runs last so it sees the final UI
        /// state.
        /// </summary>
        private void SymbolWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= SymbolWindow_Loaded;

            ComponentCommandPanel.IsEnabled = false;
            InitializeStrokeSettingControls();
            InitializeTextSettingControls();
            LoadComponentPalette();
            InitializeCurrentSymbolUi();
            UpdateComponentColorMappingUi();
            UpdateStrokeSettingUi();
            UpdateComponentSizeUi();
            UpdateTextSettingUi();
            UpdateSymbolCommandUi();
        }

        private void InitializeTextSettingControls()
        {
            // Fonts are sorted by family name, ignoring case, in the current culture.
            TextFontFamilyComboBox.ItemsSource = Fonts.SystemFontFamilies
                .OrderBy(font => font.Source, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            TextAlignmentComboBox.ItemsSource = new[] { "Left", "Center", "Right" };
        }

        /// <summary>
        /// Example: a new symbol with a valid boundary can always use Save. An existing symbol
        /// enables Save only when it is dirty and its fixed geometry is unchanged. Save As needs
        /// only a visible, non-empty surface and a valid boundary. The status line shows the
        /// boundary error first, then the Save As hint, and otherwise collapses.
        /// </summary>
        private void UpdateSymbolCommandUi()
        {
            bool hasDesignSurface = DesignSurfaceBorder.Visibility == Visibility.Visible
                && SymbolCanvas.Width > 0
                && SymbolCanvas.Height > 0;
            bool isExistingSymbol = !string.IsNullOrWhiteSpace(_currentSymbolId);
            // Initialized because the || short-circuit skips TryValidateSymbolBoundary when there
            // is no design surface, so its out value is never assigned then.
            string boundaryMessage = "";
            bool isBoundaryValid = !hasDesignSurface || TryValidateSymbolBoundary(out boundaryMessage);
            bool requiresSaveAs = isExistingSymbol && HasFixedGeometryChanged();

            DeleteSymbolButton.IsEnabled = isExistingSymbol;
            SymbolNamePanel.Visibility = isExistingSymbol ? Visibility.Visible : Visibility.Collapsed;
            CurrentSymbolNameTextBox.IsEnabled = isExistingSymbol;
            CanvasSizePanel.Visibility = hasDesignSurface ? Visibility.Visible : Visibility.Collapsed;

            SaveSymbolButton.IsEnabled = hasDesignSurface && isBoundaryValid
                && (!isExistingSymbol || (_isSymbolDirty && !requiresSaveAs));
            SaveAsSymbolButton.IsEnabled = hasDesignSurface && isBoundaryValid;

            if (!isBoundaryValid)
            {
                SaveStatusText.Text = boundaryMessage;
                SaveStatusText.Foreground = Brushes.IndianRed;
                SaveStatusText.Visibility = Visibility.Visible;
            }
            else if (requiresSaveAs)
            {
                SaveStatusText.Text = "The symbol size or connection-point geometry has changed. Use Save As to create a new symbol.";
                SaveStatusText.Foreground = Brushes.DarkOrange;
                SaveStatusText.Visibility = Visibility.Visible;
            }
            else
            {
                SaveStatusText.Text = "";
                SaveStatusText.Visibility = Visibility.Collapsed;
            }

            // The flag is cleared in finally even if the assignment throws. The text is written
            // only when it differs, so a display name the user is already seeing is not rewritten.
            _isUpdatingSymbolNameUi = true;
            try
            {
                string displayName = isExistingSymbol ? _currentDisplayName ?? "" : "";
                if (!string.Equals(CurrentSymbolNameTextBox.Text, displayName, StringComparison.Ordinal))
                {
                    CurrentSymbolNameTextBox.Text = displayName;
                }
            }
            finally
            {
                _isUpdatingSymbolNameUi = false;
            }

            UpdateCanvasSizeUi();
        }

        /// <summary>
        /// Converts canvas units back to cells with Math.Round, which rounds halves to even, and a
        /// floor of 1. Examples: a width of 80 gives "4", 90 (4.5) gives "4", and 110 (5.5) gives
        /// "6". The early return when the surface is hidden still clears the flag through finally.
        /// </summary>
        private void UpdateCanvasSizeUi()
        {
            if (_isUpdatingCanvasSizeUi)
            {
                return;
            }

            _isUpdatingCanvasSizeUi = true;
            try
            {
                if (DesignSurfaceBorder.Visibility != Visibility.Visible)
                {
                    return;
                }

                string columns = Math.Max(1, (int)Math.Round(SymbolCanvas.Width / 20.0))
                    .ToString(CultureInfo.InvariantCulture);
                string rows = Math.Max(1, (int)Math.Round(SymbolCanvas.Height / 20.0))
                    .ToString(CultureInfo.InvariantCulture);

                if (!string.Equals(CanvasWidthTextBox.Text, columns, StringComparison.Ordinal))
                {
                    CanvasWidthTextBox.Text = columns;
                }

                if (!string.Equals(CanvasHeightTextBox.Text, rows, StringComparison.Ordinal))
                {
                    CanvasHeightTextBox.Text = rows;
                }
            }
            finally
            {
                _isUpdatingCanvasSizeUi = false;
            }
        }

        /// <summary>
        /// Returns true with an empty message when the surface is hidden. Otherwise it stops at the
        /// first component outside the canvas and at the first ellip off the edge, then picks one
        /// of three messages. All comparisons allow a 1e-6 tolerance.
        /// </summary>
        private bool TryValidateSymbolBoundary(out string message)
        {
            const double tolerance = 1e-6;
            message = "";

            if (DesignSurfaceBorder.Visibility != Visibility.Visible)
            {
                return true;
            }

            double canvasWidth = SymbolCanvas.Width;
            double canvasHeight = SymbolCanvas.Height;
            bool hasComponentOutside = false;
            bool hasEllipOffBoundary = false;

            foreach (Grid host in GetPlacedComponentHosts())
            {
                // A line host is judged by its two endpoints, not by its host rectangle. If the
                // endpoints cannot be read, the host falls through to the rectangle test below.
                if (IsLineHost(host) && TryGetLinePointsOnCanvas(host, out Point start, out Point end))
                {
                    bool lineInside =
                        start.X >= -tolerance && start.Y >= -tolerance &&
                        start.X <= canvasWidth + tolerance && start.Y <= canvasHeight + tolerance &&
                        end.X >= -tolerance && end.Y >= -tolerance &&
                        end.X <= canvasWidth + tolerance && end.Y <= canvasHeight + tolerance;

                    if (lineInside)
                    {
                        continue;
                    }

                    hasComponentOutside = true;
                    break;
                }

                // An unset Canvas.Left or Canvas.Top reads as NaN and is treated as 0. Example: on
                // an 80-wide canvas, a host at left 70 with width 20 reaches 90, so it counts as
                // outside.
                double left = Canvas.GetLeft(host);
                double top = Canvas.GetTop(host);
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;

                if (left < -tolerance || top < -tolerance ||
                    left + host.Width > canvasWidth + tolerance ||
                    top + host.Height > canvasHeight + tolerance)
                {
                    hasComponentOutside = true;
                    break;
                }
            }

            // Each stored position is shifted by 20 on both axes and must then lie inside the
            // canvas and on one of its four edges. Example on 80 × 160: (60, 20) becomes (40, 0),
            // which is on the top edge and passes; (60, 60) becomes (40, 40), which is inside but
            // not on an edge and fails.
            foreach (var (_, position) in _ellipPositions)
            {
                double x = position.X - 20;
                double y = position.Y - 20;

                bool isInside = x >= -tolerance && y >= -tolerance &&
                    x <= canvasWidth + tolerance && y <= canvasHeight + tolerance;
                bool isOnBoundary = NearlyEqual(x, 0) || NearlyEqual(x, canvasWidth) ||
                    NearlyEqual(y, 0) || NearlyEqual(y, canvasHeight);

                if (!isInside || !isOnBoundary)
                {
                    hasEllipOffBoundary = true;
                    break;
                }
            }

            if (!hasComponentOutside && !hasEllipOffBoundary)
            {
                return true;
            }

            // When both checks fail, a single combined message replaces the two specific ones.
            if (hasComponentOutside && hasEllipOffBoundary)
            {
                message = "Some components or connection points are outside the valid symbol boundary. Move or resize them within the boundary before saving.";
            }
            else if (hasComponentOutside)
            {
                message = "One or more components extend beyond the symbol boundary. Move or resize them inside the canvas before saving.";
            }
            else
            {
                message = "All connection points must be placed on the symbol boundary. Move them to the boundary before saving.";
            }

            return false;
        }

        /// <summary>
        /// Returns false when no snapshot exists, as for a new symbol, so such a symbol never
        /// requires Save As. It then compares the canvas size, the number of ellips, each original
        /// name and each position.
        /// </summary>
        private bool HasFixedGeometryChanged()
        {
            if (!_hasOriginalFixedGeometry)
            {
                return false;
            }

            if (!NearlyEqual(SymbolCanvas.Width, _originalCanvasWidth) ||
                !NearlyEqual(SymbolCanvas.Height, _originalCanvasHeight))
            {
                return true;
            }

            // Compares counts first to catch added or removed ellips. With equal counts, a missing
            // name means one ellip was replaced by a different name.
            if (_ellipPositions.Count != _originalEllipPositions.Count)
            {
                return true;
            }

            foreach (var (name, originalPosition) in _originalEllipPositions)
            {
                if (!_ellipPositions.TryGetValue(name, out Point currentPosition))
                {
                    return true;
                }

                if (!NearlyEqual(originalPosition.X, currentPosition.X) ||
                    !NearlyEqual(originalPosition.Y, currentPosition.Y))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Point is a struct, so the stored positions are copies; later moves in _ellipPositions do
        /// not change the snapshot.
        /// </summary>
        private void CaptureOriginalFixedGeometry()
        {
            _originalCanvasWidth = SymbolCanvas.Width;
            _originalCanvasHeight = SymbolCanvas.Height;
            _originalEllipPositions.Clear();

            foreach (var (name, position) in _ellipPositions)
            {
                _originalEllipPositions[name] = position;
            }

            _hasOriginalFixedGeometry = true;
        }

        private void ClearOriginalFixedGeometry()
        {
            _hasOriginalFixedGeometry = false;
            _originalCanvasWidth = 0;
            _originalCanvasHeight = 0;
            _originalEllipPositions.Clear();
        }

        /// <summary>
        /// The title uses the display name, or else the Display text of the entry whose Code
        /// matches the symbol type, ignoring case, or else "User Symbol". Example: "Canvas — Relay
        /// (4 × 8 cells)".
        /// </summary>
        private void UpdateCanvasTitle()
        {
            string title = string.IsNullOrWhiteSpace(_currentDisplayName)
                ? SymbolTypes.FirstOrDefault(option =>
                      string.Equals(option.Code, _currentSymbolType, StringComparison.OrdinalIgnoreCase))?.Display
                  ?? "User Symbol"
                : _currentDisplayName;

            CanvasTitleText.Text = $"Canvas — {title} ({_lastGridColumns} × {_lastGridRows} cells)";
        }

        /// <summary>
        /// Invalid input shows a warning and restores the text boxes from the real canvas size. If
        /// the size is unchanged, it only resyncs the text, so no dirty mark is set.
        /// </summary>
        private void ApplyCanvasSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (DesignSurfaceBorder.Visibility != Visibility.Visible)
            {
                return;
            }

            if (!TryParseGridCount(CanvasWidthTextBox.Text, out int columns) ||
                !TryParseGridCount(CanvasHeightTextBox.Text, out int rows))
            {
                MessageBox.Show(
                    this,
                    $"Width and Height must be whole numbers between {MinimumGridCount} and {MaximumGridCount}.",
                    "Invalid Canvas Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                UpdateCanvasSizeUi();
                return;
            }

            // Cells become canvas units at 20 per cell; 4 × 8 cells give an 80 × 160 canvas.
            double width = columns * 20.0;
            double height = rows * 20.0;

            if (NearlyEqual(SymbolCanvas.Width, width) && NearlyEqual(SymbolCanvas.Height, height))
            {
                UpdateCanvasSizeUi();
                return;
            }

            // Any ellip placement or move in progress is abandoned before the canvas size changes.
            CancelEllipPlacement();
            CancelMovingEllip(true);

            _lastGridColumns = columns;
            _lastGridRows = rows;

            SymbolCanvas.Width = width;
            SymbolCanvas.Height = height;
            SymbolCanvas.Background = CreateGridBackground(20);

            // The border thickness is added on each side so the area inside the border stays
            // exactly the canvas size.
            DesignSurfaceBorder.Width = width + DesignSurfaceBorder.BorderThickness.Left + DesignSurfaceBorder.BorderThickness.Right;
            DesignSurfaceBorder.Height = height + DesignSurfaceBorder.BorderThickness.Top + DesignSurfaceBorder.BorderThickness.Bottom;

            UpdateComponentSelectionChrome();
            UpdateCanvasTitle();
            MarkSymbolDirty();
        }

        /// <summary>
        /// Shows the selected host's size in cells with up to three decimals in the current
        /// culture; for example, a width of 30 shows as "1.5". Both boxes are cleared and the apply
        /// button is disabled when nothing is selected.
        /// </summary>
        private void UpdateComponentSizeUi()
        {
            if (_isUpdatingComponentSizeUi)
            {
                return;
            }

            _isUpdatingComponentSizeUi = true;
            try
            {
                bool hasSelection = _selectedComponentHost != null;
                ApplyComponentSizeButton.IsEnabled = hasSelection;

                if (!hasSelection)
                {
                    ComponentWidthTextBox.Text = "";
                    ComponentHeightTextBox.Text = "";
                    return;
                }

                // The null-forgiving operator is safe here because hasSelection was checked just
                // above.
                ComponentWidthTextBox.Text = (_selectedComponentHost!.Width / 20.0).ToString("0.###", CultureInfo.CurrentCulture);
                ComponentHeightTextBox.Text = (_selectedComponentHost.Height / 20.0).ToString("0.###", CultureInfo.CurrentCulture);
            }
            finally
            {
                _isUpdatingComponentSizeUi = false;
            }
        }

        /// <summary>
        /// Pressing Enter in either size box applies both values, and the key is marked handled.
        /// </summary>
        private void ComponentSizeTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            ApplyComponentSizeButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture. NumberStyles.Float allows
        /// no group separators, so under a comma-decimal culture "1.5" fails the first parse and
        /// then reads as 1.5 invariantly. NaN, infinity, zero and negative values are rejected.
        /// </summary>
        private static bool TryParseComponentSize(string text, out double value)
        {
            bool parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            if (!parsed)
            {
                parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            return parsed && !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }

        /// <summary>
        /// Both boxes must parse before anything changes. A host whose Tag is a primitive source
        /// string is resized as a primitive, and any other host is resized as a XAML component. On
        /// failure, the text boxes are reset to the current size.
        /// </summary>
        private void ApplyComponentSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedComponentHost == null)
            {
                return;
            }

            if (!TryParseComponentSize(ComponentWidthTextBox.Text, out double widthCells) ||
                !TryParseComponentSize(ComponentHeightTextBox.Text, out double heightCells))
            {
                MessageBox.Show(
                    this,
                    "Width and Height must be positive numeric values.",
                    "Invalid Component Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                UpdateComponentSizeUi();
                return;
            }

            Grid host = _selectedComponentHost;
            double left = Canvas.GetLeft(host);
            double top = Canvas.GetTop(host);
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            // Example: 1.5 × 2 cells becomes 30 × 40 units.
            double requestedWidth = widthCells * 20.0;
            double requestedHeight = heightCells * 20.0;

            bool applied = host.Tag is string source && IsPrimitiveSource(source)
                ? TryApplyPrimitiveComponentSize(host, left, top, requestedWidth, requestedHeight)
                : TryApplyXamlComponentSize(host, left, top, requestedWidth, requestedHeight);

            if (!applied)
            {
                UpdateComponentSizeUi();
                return;
            }

            UpdateComponentSelectionChrome();
            UpdateComponentSizeUi();
            MarkSymbolDirty();
        }

        /// <summary>
        /// The host keeps its position and grows or shrinks only to the right and down, so the size
        /// must fit between its left/top and the canvas edge. Example: on an 80-wide canvas, a host
        /// at left 60 has 20 units free, so a 1.5-cell (30-unit) width is rejected. When the size
        /// is accepted, the primitive visual is rebuilt for the new size.
        /// </summary>
        private bool TryApplyPrimitiveComponentSize(Grid host, double left, double top, double requestedWidth, double requestedHeight)
        {
            double minimumSize = IsLineHost(host) ? MinimumLineComponentSize : MinimumFreeComponentSize;

            if (requestedWidth < minimumSize || requestedHeight < minimumSize)
            {
                MessageBox.Show(
                    this,
                    $"Width and Height must be at least {minimumSize / 20.0:0.###} cells.",
                    "Invalid Component Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            double availableWidth = SymbolCanvas.Width - left;
            double availableHeight = SymbolCanvas.Height - top;

            // The 1e-6 slack lets an exact fit pass even when floating-point rounding pushes it
            // slightly over.
            if (requestedWidth > availableWidth + 1e-6 || requestedHeight > availableHeight + 1e-6)
            {
                MessageBox.Show(
                    this,
                    "The entered size does not fit inside the canvas at the component's current position.\n\nMove the component or enter a smaller size.",
                    "Component Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            host.Width = requestedWidth;
            host.Height = requestedHeight;
            UpdateComponentVisualContainerSize(host);
            UpdatePrimitiveVisual(host);
            return true;
        }

        /// <summary>
        /// Follows the same minimum and fit rules as the primitive path, but only resizes the
        /// visual container and does not rebuild any geometry.
        /// </summary>
        private bool TryApplyXamlComponentSize(Grid host, double left, double top, double requestedWidth, double requestedHeight)
        {
            if (requestedWidth < MinimumFreeComponentSize || requestedHeight < MinimumFreeComponentSize)
            {
                MessageBox.Show(
                    this,
                    $"Width and Height must be at least {MinimumFreeComponentSize / 20.0:0.###} cells.",
                    "Invalid Component Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            double availableWidth = SymbolCanvas.Width - left;
            double availableHeight = SymbolCanvas.Height - top;

            if (requestedWidth > availableWidth + 1e-6 || requestedHeight > availableHeight + 1e-6)
            {
                MessageBox.Show(
                    this,
                    "The entered size does not fit inside the canvas at the component's current position.\n\nMove the component or enter a smaller size.",
                    "Component Size",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            host.Width = requestedWidth;
            host.Height = requestedHeight;
            UpdateComponentVisualContainerSize(host);
            return true;
        }
    }


}
