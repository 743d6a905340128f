/*
 * Edits one heat-exchanger drawing item in a WPF window. Every field lives in the item's Data
 * string list at a fixed index; it is shown through PressDropViewModel, the two nozzle grids, or
 * check and combo boxes, and the LostFocus, click and grid-commit handlers write it back. Each
 * save goes through hexrCalculations1, which scales entered values by the UnitSettingWindow
 * factors into mirror slots about 1000 positions higher; the public static solve, report,
 * unit-change and error-check methods work on those mirror slots. After a save the window reruns
 * geometry and error checks, then reloads through hexrRefreshFromData, which rebuilds the view
 * model, nozzle rows, row/column-to-index maps, box locks and status panels, while the shared
 * static SkipNozzleRefresh flag keeps nozzle rows alive during a recompute. A HelixToolkit
 * viewport draws the item in 3D with a view cube, face buttons and a projection switch that keeps
 * the camera framing.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


namespace OBLELIX
{
    public partial class hexrWindow : Window
    {
        /// <summary>
        /// The item being edited. Every field in the window is read from and written to its Data
        /// list by position, and hexrRefreshFromData may replace it with the item it is given.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// The full list of drawing items. It is used to rename, to find connected stream items, to
        /// rebuild 3D shapes and to run line calculations that span several items.
        /// </summary>
        private List<DrawingItem> AllItems;

        /// <summary>
        /// Set by the Enter and Escape branches of NameBox_KeyDown just before Keyboard.ClearFocus,
        /// which raises LostKeyboardFocus straight away. The LostKeyboardFocus handler consumes and
        /// clears the flag, so a key press that already handled the name does not run the rename
        /// path a second time.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;
        /// <summary>
        /// True only while RefreshTypeComboBoxFromItem pushes stored values into the two
        /// service-type combo boxes. CriteriaComboBox_SelectionChanged checks it, so those
        /// programmatic selections are not saved back as if the user had picked them.
        /// </summary>
        private bool _isLoadingServiceTypeComboBox = false;

        // ViewModel instance (will be initialized in constructor)
        private PressDropViewModel viewModel;

        public ObservableCollection<vdruWindow.PressResultsRow> PressResultsRows { get; set; }
        /// <summary>
        /// Rows for the inlet nozzle grid, one per connection slot 3 to 12 whose text starts with
        /// "i". RefreshNozzleRows appends to it, and hexrRefreshFromData clears it before a
        /// rebuild.
        /// </summary>
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        /// <summary>
        /// The outlet counterpart, filled from connection slots whose text starts with "o".
        /// </summary>
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }
        /// <summary>
        /// Static, so shared by every open hexrWindow. While it is true, hexrRefreshFromData keeps
        /// the current nozzle rows and maps and only reapplies the height locks. DropDownClosed_Box
        /// and CompleteNozzleGridEdit raise it around their recompute sequences.
        /// </summary>
        public static bool SkipNozzleRefresh = false;

        /// <summary>
        /// Keys 0, 1 and 2 paired with the shell inlet, outlet and drop slots that
        /// RefreshViewModelFromData also loads into the view model.
        /// </summary>
        private static readonly Dictionary<int, int> pressdropMap = new Dictionary<int, int>
{
    { 0, 1101 }, // Inlet
    { 1, 1102 }, // Outlet
    { 2, 1103 }  // Drop
};

        /// <summary>
        /// Backs the results grid built by GridResultsR1Initial and filled by GridResultsR1AddRows.
        /// </summary>
        private readonly MatrixViewModel hexrresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel hexrresultsR2VM = new MatrixViewModel();

        /// <summary>
        /// Maps a (grid row, grid column) pair to the Data index that cell came from.
        /// RefreshNozzleRows fills it for each inlet row, and NozzleGrid_CellEditCommitted uses it
        /// to write edits back. Column 0 holds the connection slot j from which the nozzle number
        /// is derived. Example: if the first inlet sits in slot 5, entry (0, 0) is 5 and (0, 6) is
        /// 1015.
        /// </summary>
        private readonly Dictionary<(int RowIndex, int ColumnIndex), int> inletNozzleMap = new();
        /// <summary>
        /// Same layout for the outlet grid. Both maps are cleared together with their row
        /// collections.
        /// </summary>
        private readonly Dictionary<(int RowIndex, int ColumnIndex), int> outletNozzleMap = new();

        /// <summary>
        /// Choices for the four allocation combo columns, attached as ItemsSource in
        /// CreateNozzleColumns. InputGrid_CellEditCommitting rejects any value outside the column's
        /// list, and only "Top" or "Bottom" make GetFixedNozzleHeight return a computed height.
        /// </summary>
        public static readonly List<string> AllocationOptions1 = new() { "Top", "Bottom", "Front", "Back", "Right", "Left" };
        public static readonly List<string> AllocationOptions2 = new() { "Right", "Left" };
        public static readonly List<string> AllocationOptions3 = new() { "Top", "Bottom" };
        public static readonly List<string> AllocationOptions4 = new() { "Top", "Middle", "Bottom" };

        /// <summary>
        /// Both controllers come from WinHelper.CreateViewCubeAndProjection in the constructor and
        /// are later handed to HookDispose3DResources together with the viewport.
        /// </summary>
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        /// <summary>
        /// Last face picked with the face buttons or the view cube. The cube reads it through a
        /// lambda given in the constructor, and it starts as "South".
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms, as set in the constructor, to keep the view cube orientation in step
        /// with the main camera.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new();

        // CONSTRUCTOR

        public hexrWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            // Must run first: every later step touches controls it creates, such as NameBox, the
            // nozzle grids and view1.
            InitializeComponent();

            currentItem = item;
            this.AllItems = AllItems;
            // Tag holds the edited item, so hexrRefreshFromData can pick out open hexrWindow
            // instances by a DrawingItem tag.
            this.Tag = item;
            Title = DrawingItem.GetWindowTitle(item);

            // Hooked to the tunnelling PreviewKeyDown, so the window sees Escape before child
            // controls do and can close, unless a TextBox has focus.
            this.PreviewKeyDown += Window_PreviewKeyDown;

            WinHelper.HookSaveForItemWindow(this, currentItem, debounceMs: 120);

            // Fifty milliseconds gives twenty orientation updates a second. The null-conditional
            // call keeps early ticks harmless before the controllers are assigned further down.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1, activateExistingWindow: null);

            // Initialize ViewModel with default values
            viewModel = new PressDropViewModel();
            // Loaded before DataContext is assigned, so the first binding pass already sees stored
            // values. SafeGet inside it also pads Data and turns blank slots into "-".
            RefreshViewModelFromData(currentItem);
            this.DataContext = viewModel; // Для ComboBox привязки

            // Both collections must exist before InitializeNozzleGrids, which passes them to the
            // grids' SetData.
            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();

            // Order matters: the grids get their columns and edit handlers first.
            // RefreshNozzleRows then fills rows and index maps and ends by calling
            // ApplyNozzleHeightRO, which needs grid, rows and maps in place together.
            InitializeNozzleGrids();
            RefreshNozzleRows();

            // Columns are built from AllItems before the rows are added to them.
            GridResultsR1Initial();
            GridResultsR1AddRows();

            // Two result grids list the connected streams whose type begins with "prli" and with
            // "prnn" respectively.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);

            // Column visibility and the pressure box locks depend on the type, orientation and
            // lock slots, all loaded above.
            UpdateNozzleColumnVisibility();
            TextBoxLockState();

            // ShowHexrErrorUI and ApplyHexrState look codes up in AppSettings.ErrorMessages, so
            // the messages are loaded before the status panels are drawn.
            AppSettings.LoadErrorMessages();
            ShowHexrErrorUI(currentItem);
            ShowHexrRenderingErrorUI(currentItem);

            (_viewCubeController, _projectionModeController) = WinHelper.CreateViewCubeAndProjection(
                view1, ViewCubeView,
                BtnPerspectiveView, BtnOrthographicView,
                () => _currentViewFace,
                face => ApplyFaceView(face),
                () => currentItem,
                orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera,
                "ProjectionModeController_Click");

            // Passes the viewport, view cube, both controllers, the overlay and the timer so
            // WinHelper can release them together with the window; the effects manager is given by
            // field name.
            WinHelper.HookDispose3DResources(this, view1, ViewCubeView, _viewCubeController, _projectionModeController, OverlayCanvas, _cameraPosTimer, effectsManagerFieldName: "effectsManager");
        }

        // EVENT HANDLER METHODS

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the name through NameUpdate, and Escape restores the stored name from
            // Data[2]. Both then drop focus and mark the key handled. The skip flag is set before
            // Keyboard.ClearFocus because clearing focus raises LostKeyboardFocus at once.
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Commits a name that was typed and then left by clicking or tabbing away. Text is trimmed
        /// before the comparison, so " E-1 " against a stored "E-1" counts as unchanged and
        /// NameUpdate is not called. The comparison is ordinal, so a change of letter case alone
        /// does count as a change.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            string newName = NameBox.Text?.Trim() ?? "";
            string oldName = currentItem.Data[2];

            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;

            NameUpdate();
        }
        /// <summary>
        /// Passes the old and new names with the full item list to DrawingItem.NameUpdateShape.
        /// When it reports failure, the box is set back to the old name so the display matches
        /// Data[2].
        /// </summary>
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string oldName = currentItem.Data[2];

            bool success = DrawingItem.NameUpdateShape(AllItems, oldName, newName);

            if (!success)
            {
                NameBox.Text = oldName;
                return;
            }

            return;
        }

        /// <summary>
        /// Locks or unlocks one height cell of one nozzle row after an allocation combo changes.
        /// The pairs are fixed: ComboValue1 drives column 6 (Value2), ComboValue4 drives column 7
        /// (Value3), and ComboValue3 drives column 9 (Value5). A height from GetFixedNozzleHeight
        /// is written to the row and, through the grid map, to the matching Data slot. Any other
        /// property name, or a row index out of range, changes nothing.
        /// </summary>
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            if (rowIndex < 0)
                return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count)
                    return;

                var row = InletNozzleRows[rowIndex];

                // Column 0 of the map holds the connection slot. GetNozzleNumberFromMap turns slot
                // j into nozzle j - 2, or -1 when the row has no entry, and -1 leads to a null
                // height.
                int nozzleNumber = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);

                if (changedPropertyName == "ComboValue1")
                {
                    string? fixedHeight = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", nozzleNumber);

                    if (fixedHeight != null)
                    {
                        // Row and Data are both updated, so the grid shows the computed value
                        // without a rebuild and the next hexrCalculations1 reads the same number.
                        row.Value2 = fixedHeight;

                        if (inletNozzleMap.TryGetValue((rowIndex, 6), out int colIndex))
                            currentItem.Data[colIndex] = fixedHeight;

                        // A computed height is locked. When the allocation is anything other than
                        // Top or Bottom, the cell is made editable again.
                        HexrInletNozzleGrid.SetCellReadOnly(rowIndex, 6, true);
                    }
                    else
                    {
                        HexrInletNozzleGrid.SetCellReadOnly(rowIndex, 6, false);
                    }

                    return;
                }

                if (changedPropertyName == "ComboValue4")
                {
                    string? fixedHeight = GetFixedNozzleHeight(currentItem, row.ComboValue4 ?? "", nozzleNumber, isHeight2: true);

                    if (fixedHeight != null)
                    {
                        row.Value3 = fixedHeight;

                        if (inletNozzleMap.TryGetValue((rowIndex, 7), out int colIndex))
                            currentItem.Data[colIndex] = fixedHeight;

                        HexrInletNozzleGrid.SetCellReadOnly(rowIndex, 7, true);
                    }
                    else
                    {
                        HexrInletNozzleGrid.SetCellReadOnly(rowIndex, 7, false);
                    }

                    return;
                }

                if (changedPropertyName == "ComboValue3")
                {
                    string? fixedHeight = GetFixedNozzleHeight(currentItem, row.ComboValue3 ?? "", nozzleNumber, isHeight2: true);

                    if (fixedHeight != null)
                    {
                        row.Value5 = fixedHeight;

                        if (inletNozzleMap.TryGetValue((rowIndex, 9), out int colIndex))
                            currentItem.Data[colIndex] = fixedHeight;
                    }

                    HexrInletNozzleGrid.SetCellReadOnly(rowIndex, 9, true);
                }

                return;
            }

            // Outlet rows follow the same three branches against OutletNozzleRows, outletNozzleMap
            // and HexrOutletNozzleGrid.
            if (rowIndex >= OutletNozzleRows.Count)
                return;

            var outletRow = OutletNozzleRows[rowIndex];

            int outletNozzleNumber = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);

            if (changedPropertyName == "ComboValue1")
            {
                string? fixedHeight = GetFixedNozzleHeight(currentItem, outletRow.ComboValue1 ?? "", outletNozzleNumber);

                if (fixedHeight != null)
                {
                    outletRow.Value2 = fixedHeight;

                    if (outletNozzleMap.TryGetValue((rowIndex, 6), out int colIndex))
                        currentItem.Data[colIndex] = fixedHeight;

                    HexrOutletNozzleGrid.SetCellReadOnly(rowIndex, 6, true);
                }
                else
                {
                    HexrOutletNozzleGrid.SetCellReadOnly(rowIndex, 6, false);
                }

                return;
            }

            if (changedPropertyName == "ComboValue4")
            {
                string? fixedHeight = GetFixedNozzleHeight(currentItem, outletRow.ComboValue4 ?? "", outletNozzleNumber, isHeight2: true);

                if (fixedHeight != null)
                {
                    outletRow.Value3 = fixedHeight;

                    if (outletNozzleMap.TryGetValue((rowIndex, 7), out int colIndex))
                        currentItem.Data[colIndex] = fixedHeight;

                    HexrOutletNozzleGrid.SetCellReadOnly(rowIndex, 7, true);
                }
                else
                {
                    HexrOutletNozzleGrid.SetCellReadOnly(rowIndex, 7, false);
                }

                return;
            }

            if (changedPropertyName == "ComboValue3")
            {
                string? fixedHeight = GetFixedNozzleHeight(currentItem, outletRow.ComboValue3 ?? "", outletNozzleNumber, isHeight2: true);

                if (fixedHeight != null)
                {
                    outletRow.Value5 = fixedHeight;

                    if (outletNozzleMap.TryGetValue((rowIndex, 9), out int colIndex))
                        currentItem.Data[colIndex] = fixedHeight;
                }

                HexrOutletNozzleGrid.SetCellReadOnly(rowIndex, 9, true);
            }
        }

        /// <summary>
        /// Re-evaluates all three allocation-driven height cells for every row of both grids. It
        /// runs after each geometry recompute, because locked heights are read from the rendered
        /// shape and may have moved.
        /// </summary>
        private void ApplyNozzleHeightRO()
        {
            for (int rowIndex = 0; rowIndex < InletNozzleRows.Count; rowIndex++)
            {
                ApplyNozzleHeightRO(isInlet: true, rowIndex, "ComboValue1");
                ApplyNozzleHeightRO(isInlet: true, rowIndex, "ComboValue3");
                ApplyNozzleHeightRO(isInlet: true, rowIndex, "ComboValue4");
            }

            for (int rowIndex = 0; rowIndex < OutletNozzleRows.Count; rowIndex++)
            {
                ApplyNozzleHeightRO(isInlet: false, rowIndex, "ComboValue1");
                ApplyNozzleHeightRO(isInlet: false, rowIndex, "ComboValue3");
                ApplyNozzleHeightRO(isInlet: false, rowIndex, "ComboValue4");
            }
        }

        /// <summary>
        /// Returns a height only for the allocations "Top" and "Bottom", compared without regard to
        /// case. "Front", "Middle", "-" or an empty string give null, which callers treat as a
        /// free-entry height.
        /// </summary>
        private static string? GetFixedNozzleHeight(DrawingItem item, string allocation, int nozzleNumber, bool isHeight2 = false)
        {
            bool isTopOrBottom =
                string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);

            if (!isTopOrBottom)
                return null;

            string? calculatedHeight = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);

            if (calculatedHeight != null)
                return calculatedHeight;

            return null;
        }

        /// <summary>
        /// Measures the nozzle's flange position against the item's reference elevation. The flange
        /// Y comes from Shape3DRenderer, and Data[2001] is the elevation that hexrCalculations1
        /// scaled from Data[1001]. Their difference is multiplied by the Level factor and formatted
        /// to six significant digits. Example: flange 3.5, reference 1.0 and factor 1000 give
        /// "2500". A missing Data list, a nozzle number outside 1 to 10, or a missing flange gives
        /// null.
        /// </summary>
        private static string? GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            if (item?.Data == null)
                return null;

            if (nozzleNumber < 1 || nozzleNumber > 10)
                return null;

            double? localY = Helpers.Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);

            if (!localY.HasValue)
                return null;

            double referY = CalculationHelper.ToDouble(item.Data[2001]);

            double heightFromBottom = localY.Value - referY;

            return (heightFromBottom * UnitSettingWindow.GetA("Level")).ToString("G6");
        }

        private static int GetNozzleNumberFromMap(Dictionary<(int RowIndex, int ColumnIndex), int> map, int rowIndex)
        {
            if (!map.TryGetValue((rowIndex, 0), out int dataIndex))
                return -1;

            // Slots 3 to 12 map to nozzles 1 to 10. For example, a row built from slot 7 is nozzle
            // 5, and any slot outside the range gives -1.
            int number = dataIndex - 2;

            if (number < 1 || number > 10)
                return -1;

            return number;
        }

        /// <summary>
        /// Reads a Data slot with side effects. The list is padded with empty strings up to the
        /// index, and a blank or whitespace slot is overwritten with the default before it is
        /// returned. Example: with 500 entries, SafeGet(1101) grows the list to 1102 entries, then
        /// stores and returns "-". Loading the window therefore fills empty slots of the item.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            return string.IsNullOrWhiteSpace(currentItem.Data[index])
                ? (currentItem.Data[index] = defaultIfEmpty)
                : currentItem.Data[index];
        }

        /// <summary>
        /// Stores the type held by the view model into Data[994] and redraws the nozzle column set
        /// that matches it.
        /// </summary>
        private void SelectionChanged_TypeBox(object sender, SelectionChangedEventArgs e)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem.Data[2], "SelectionChanged_TypeBox");

            if (viewModel == null || currentItem == null) return;

            currentItem.Data[994] = viewModel.SelectedType;

            UpdateNozzleColumnVisibility();

            WinHelper.MarkDirty("SelectionChanged_TypeBox (" + currentItem.Data[2] + ")");
        }
        /// <summary>
        /// Same pattern for orientation, stored in Data[995]. Vertical and horizontal layouts show
        /// different nozzle columns.
        /// </summary>
        private void SelectionChanged_VertHoriBox(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null) return;

            currentItem.Data[995] = viewModel.SelectedOrientation;

            UpdateNozzleColumnVisibility();

            WinHelper.MarkDirty("SelectionChanged_VertHoriBox (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Recomputes the item when a drop-down closes. hexrCalculations1 runs before and again
        /// after the 3D refresh, so the nozzle heights it reads from the rendered shape come from
        /// the rebuilt geometry. The height locks, error checks and the equipment workbook row
        /// follow.
        /// </summary>
        private void DropDownClosed_Box(object sender, EventArgs e)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem.Data[2], "DropDownClosed_Box");

            // While the flag is up, any hexrRefreshFromData reached during the sequence keeps the
            // nozzle rows instead of clearing and rebuilding them. It is lowered again before the
            // change is marked dirty.
            SkipNozzleRefresh = true;

            LineCalculation lc = new LineCalculation();

            hexrCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            hexrCalculations1(currentItem);
            ApplyNozzleHeightRO();
            lc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            SkipNozzleRefresh = false;

            WinHelper.MarkDirty("DropDownClosed_Box (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Sends keyboard focus to the tab control on any click, so an edited text box loses focus
        /// and its LostFocus save runs. The walk up the visual tree detects clicks inside view1. In
        /// that case focus is handed to the viewport at Input priority, once the current mouse
        /// event has been processed.
        /// </summary>
        private void hexrWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var hit = e.OriginalSource as DependencyObject;
            if (hit == null) return;

            Keyboard.Focus(MainTabControl);

            var current = hit;
            bool hitViewport = false;
            while (current != null)
            {
                if (current == view1) { hitViewport = true; break; }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            if (hitViewport)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// Escape closes the window, except while a TextBox is focused. In that case the key is
        /// left to the box's own handler, for example the NameBox reset.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            if (Keyboard.FocusedElement is TextBox) return;

            e.Handled = true;
            this.Close();
        }

        /// <summary>
        /// Chooses nozzle columns from the type (Data[994]) and orientation (Data[995]); Kettle
        /// uses the horizontal shell-and-tube set whatever its orientation. Resulting sets:
        /// horizontal shell and tube or Kettle shows 1, 6, 10, 13; vertical shell and tube shows 4,
        /// 5, 7, 15; horizontal plate shows 2, 8, 12; vertical plate shows 3, 9, 11, 14. Column 16
        /// is always shown and column 0 is never changed, so an unknown type such as "-" leaves
        /// only those two.
        /// </summary>
        private void UpdateNozzleColumnVisibility()
        {
            var type = currentItem.Data[994];
            var orientation = currentItem.Data[995];

            bool isST = string.Equals(type, "Shell and Tube", StringComparison.OrdinalIgnoreCase);
            bool isKettle = string.Equals(type, "Kettle", StringComparison.OrdinalIgnoreCase);
            bool isPlate = string.Equals(type, "Plate", StringComparison.OrdinalIgnoreCase);

            bool isVertical = string.Equals(orientation, "Vertical", StringComparison.OrdinalIgnoreCase);

            bool showStDefault = (isST && !isVertical) || isKettle;
            bool showStVertical = isST && isVertical;
            bool showPlateDefault = isPlate && !isVertical;
            bool showPlateVertical = isPlate && isVertical;

            SetColumnVisibility(HexrInletNozzleGrid, 1, showStDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 2, showPlateDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 3, showPlateVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 4, showStVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 5, showStVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 6, showStDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 7, showStVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 8, showPlateDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 9, showPlateVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 10, showStDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 11, showPlateVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 12, showPlateDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 13, showStDefault);
            SetColumnVisibility(HexrInletNozzleGrid, 14, showPlateVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 15, showStVertical);
            SetColumnVisibility(HexrInletNozzleGrid, 16, true);

            // The outlet grid applies the same table, so both grids show matching columns.
            SetColumnVisibility(HexrOutletNozzleGrid, 1, showStDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 2, showPlateDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 3, showPlateVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 4, showStVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 5, showStVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 6, showStDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 7, showStVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 8, showPlateDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 9, showPlateVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 10, showStDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 11, showPlateVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 12, showPlateDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 13, showStDefault);
            SetColumnVisibility(HexrOutletNozzleGrid, 14, showPlateVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 15, showStVertical);
            SetColumnVisibility(HexrOutletNozzleGrid, 16, true);
        }

        private static void SetColumnVisibility(ShapeWinGrid grid, int index, bool visible) => grid.SetColumnVisible(index, visible);

        //------------------------

        public static void hexrCalculations1(DrawingItem item)
        {
            // Scales each entered value into a mirror slot by dividing by the UnitSettingWindow
            // factor for its quantity, and passes the "<empty>" marker through unchanged. Example:
            // Data[971] = "500" with a Size factor of 1000 gives Data[1971] = "0.5". Most targets
            // sit 1000 positions above their source.
            item.Data[1971] = item.Data[971] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[971]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1972] = item.Data[972] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[972]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1991] = item.Data[991] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[991]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1992] = item.Data[992] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[992]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
            // Shell pressures land twice, in 2101–2103 and again in 2104–2106. The second set is
            // the working copy that hexrCalculations2 solves and hexrCalculations3 reports, so
            // each call here resets it from the entered values.
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            // The KV value is copied without scaling, and only when the KV flag Data[1109] is
            // exactly "True"; otherwise Data[2107] keeps its previous content.
            if (item.Data[1109] == "True") { item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1107])).ToString(); }
            item.Data[2114] = item.Data[1114] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1114]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2115] = item.Data[1115] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1115]) / UnitSettingWindow.GetA("LVflow")).ToString();
            // The tube side repeats the shell pattern one hundred slots higher: 1201–1215 feed
            // 2201–2215, with 2204–2206 as the tube working copy.
            item.Data[2201] = item.Data[1201] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1201]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2202] = item.Data[1202] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1202]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2203] = item.Data[1203] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1203]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2204] = item.Data[1201] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1201]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2205] = item.Data[1202] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1202]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2206] = item.Data[1203] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1203]) / UnitSettingWindow.GetA("Presa")).ToString();
            if (item.Data[1209] == "True") { item.Data[2207] = item.Data[1207] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1207])).ToString(); }
            item.Data[2214] = item.Data[1214] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1214]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2215] = item.Data[1215] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1215]) / UnitSettingWindow.GetA("LVflow")).ToString();

            // Must run before the loop below. It writes computed heights into display slots 1013+,
            // 1023+ and 1063+, which the loop then converts into 2013+, 2023+ and 2063+.
            nozzleHeightInput(item);

            // Each pass converts one entry of eleven nozzle attribute blocks with the Level
            // factor. i runs 0 to 3, so entries start to start+3 of each block are covered, for
            // example 823–826 into 1823–1826.
            for (int i = 0; i < 4; i++)
            {
                item.Data[1823 + i] = item.Data[823 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[823 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1843 + i] = item.Data[843 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1873 + i] = item.Data[873 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[873 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1893 + i] = item.Data[893 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[893 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1923 + i] = item.Data[923 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[923 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1933 + i] = item.Data[933 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[933 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1953 + i] = item.Data[953 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[953 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2013 + i] = item.Data[1013 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2023 + i] = item.Data[1023 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1023 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2053 + i] = item.Data[1053 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1053 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2063 + i] = item.Data[1063 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1063 + i]) / UnitSettingWindow.GetA("Level")).ToString();
            }
        }
        /// <summary>
        /// Solves the working pressures of each connected side and records whether they settled.
        /// The targets are the working values on entry. Each used side then applies its rule from
        /// Data[1095] (shell) or Data[1195] (tube), and the values afterwards are compared with the
        /// targets. Data[1091] becomes hexrC101 when every used side moved less than the tolerance,
        /// hexrX101 otherwise, or hexrW101 when it settled with a negative drop. Data[1092] holds
        /// the largest change.
        /// </summary>
        public static void hexrCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            if (!GetHexrConnectionState(shp, out bool shellUsed, out bool tubeUsed))
            {
                shp.Data[1091] = "hexrN101";
                shp.Data[1092] = "<empty>";
                return;
            }

            // Slots that do not parse, such as "<empty>", become NaN and are passed as they are
            // into GetNormalizedDifference.
            double targetIn101 = double.TryParse(shp.Data[2104], out var in101) ? in101 : double.NaN;
            double targetOut101 = double.TryParse(shp.Data[2105], out var out101) ? out101 : double.NaN;
            double targetDP101 = double.TryParse(shp.Data[2106], out var dp101) ? dp101 : double.NaN;

            double targetIn102 = double.TryParse(shp.Data[2204], out var in102) ? in102 : double.NaN;
            double targetOut102 = double.TryParse(shp.Data[2205], out var out102) ? out102 : double.NaN;
            double targetDP102 = double.TryParse(shp.Data[2206], out var dp102) ? dp102 : double.NaN;

            if (shellUsed)
            {
                // In KV mode the drop is computed from the connected stream flow first, so the
                // rule below works with that drop.
                if (shp.Data[1109] == "True")
                {
                    DiffPressCalculation2Shell(shp, allItems);
                }

                // Only the first rule whose two inputs are present applies. Example: "PD=IN-OUT"
                // with inlet 5 and outlet 3 sets the drop to 2. "IN=OUT+PD" with outlet 3 and drop
                // 2 sets the inlet to 5. If neither input pair is present, nothing changes.
                if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
                {
                    // With KV mode on, the drop already came from DiffPressCalculation2Shell, so
                    // this rule leaves it as computed.
                    if (shp.Data[1109] != "True")
                        shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
                }
                else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
                {
                    shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
                }
                else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
                {
                    shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
                }
            }

            // The tube side uses the same rules with its own KV flag Data[1209] and rule slot
            // Data[1195].
            if (tubeUsed)
            {
                if (shp.Data[1209] == "True")
                {
                    DiffPressCalculation2Tube(shp, allItems);
                }

                if (shp.Data[1195] == "PD=IN-OUT" && shp.Data[2204] != "<empty>" && shp.Data[2205] != "<empty>")
                {
                    if (shp.Data[1209] != "True")
                        shp.Data[2206] = (double.Parse(shp.Data[2204]) - double.Parse(shp.Data[2205])).ToString();
                }
                else if (shp.Data[1195] == "IN=OUT+PD" && shp.Data[2205] != "<empty>" && shp.Data[2206] != "<empty>")
                {
                    shp.Data[2204] = (double.Parse(shp.Data[2205]) + double.Parse(shp.Data[2206])).ToString();
                }
                else if (shp.Data[1195] == "OUT=IN-PD" && shp.Data[2204] != "<empty>" && shp.Data[2206] != "<empty>")
                {
                    shp.Data[2205] = (double.Parse(shp.Data[2204]) - double.Parse(shp.Data[2206])).ToString();
                }
            }

            // Values after solving, compared one by one with the targets captured on entry.
            double actualIn101 = double.TryParse(shp.Data[2104], out var actIn101) ? actIn101 : double.NaN;
            double actualOut101 = double.TryParse(shp.Data[2105], out var actOut101) ? actOut101 : double.NaN;
            double actualDP101 = double.TryParse(shp.Data[2106], out var actDP101) ? actDP101 : double.NaN;

            double diffIn101 = CalculationHelper.GetNormalizedDifference(actualIn101, targetIn101);
            double diffOut101 = CalculationHelper.GetNormalizedDifference(actualOut101, targetOut101);
            double diffDP101 = CalculationHelper.GetNormalizedDifference(actualDP101, targetDP101);

            // Tolerance comes from the project setting Data[52], falling back to 0.001 when that
            // text does not parse.
            double convergence1 = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var cc1) ? cc1 : 0.001;

            // An unused side is forced to zero difference, so it neither blocks convergence nor
            // raises the reported maximum.
            if (!shellUsed)
            {
                diffDP101 = diffOut101 = diffIn101 = 0;
            }

            // Convergence needs all three differences strictly below the tolerance; a difference
            // equal to it fails.
            bool step1OK = !shellUsed || (diffIn101 < convergence1 && diffOut101 < convergence1 && diffDP101 < convergence1);

            double actualIn102 = double.TryParse(shp.Data[2204], out var actIn102) ? actIn102 : double.NaN;
            double actualOut102 = double.TryParse(shp.Data[2205], out var actOut102) ? actOut102 : double.NaN;
            double actualDP102 = double.TryParse(shp.Data[2206], out var actDP102) ? actDP102 : double.NaN;

            double diffIn102 = CalculationHelper.GetNormalizedDifference(actualIn102, targetIn102);
            double diffOut102 = CalculationHelper.GetNormalizedDifference(actualOut102, targetOut102);
            double diffDP102 = CalculationHelper.GetNormalizedDifference(actualDP102, targetDP102);

            double convergence2 = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var cc2) ? cc2 : 0.001;

            if (!tubeUsed)
            {
                diffDP102 = diffOut102 = diffIn102 = 0;
            }

            bool step2OK = !tubeUsed || (diffIn102 < convergence2 && diffOut102 < convergence2 && diffDP102 < convergence2);

            shp.Data[1091] = (step1OK && step2OK) ? "hexrC101" : "hexrX101";
            // The maximum over all six differences, including zeros for an unused side, is stored
            // as the convergence measure.
            shp.Data[1092] = MaxOf(new double[] { diffIn101, diffOut101, diffDP101, diffIn102, diffOut102, diffDP102 }).ToString();

            if (step1OK && step2OK)
            {
                // After convergence, a negative working drop on any used side turns the status
                // into the warning code instead.
                if ((shellUsed && double.TryParse(shp.Data[2106], out var dp101v) && dp101v < 0) ||
                    (tubeUsed && double.TryParse(shp.Data[2206], out var dp102v) && dp102v < 0))
                {
                    shp.Data[1091] = "hexrW101";
                }
            }

            (System.Windows.Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        private static T MaxOf<T>(T[] values) where T : IComparable<T> => values.Max();

        /// <summary>
        /// Converts the solved working pressures back for display by multiplying with the same
        /// factors hexrCalculations1 divided by. Slots 1104–1106 and 1204–1206 are what the results
        /// grid rows show.
        /// </summary>
        public static void hexrCalculations3(DrawingItem item)
        {
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[1204] = item.Data[2204] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2204]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1205] = item.Data[2205] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2205]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1206] = item.Data[2206] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2206]) * UnitSettingWindow.GetA("Presa")).ToString();
        }
        /// <summary>
        /// Inverse of hexrCalculations1. Each scaled mirror value is multiplied by the current
        /// factor back into its display slot, so after a unit change the same stored quantity
        /// appears in the new units. Example: Data[1971] = "0.5" with a Size factor of 1000 gives
        /// Data[971] = "500". Pressure, reference and flow slots are formatted through
        /// ToCleanDoubleString15 instead of ToString.
        /// </summary>
        public static void hexrApplyUnitChange(DrawingItem item)
        {
            item.Data[971] = item.Data[1971] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1971]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[972] = item.Data[1972] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1972]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[991] = item.Data[1991] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1991]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[992] = item.Data[1992] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1992]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
            // Entered pressures are rebuilt from the scaled copies 2101–2103, not from the working
            // copies 2104–2106 that hexrCalculations2 changes.
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1114] = item.Data[2114] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1115] = item.Data[2115] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("LVflow")));
            item.Data[1201] = item.Data[1201] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2201]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1202] = item.Data[1202] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2202]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1203] = item.Data[1203] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2203]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1214] = item.Data[2214] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2214]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1215] = item.Data[2215] == "<empty>" ? "<empty>" : (CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2215]) * UnitSettingWindow.GetA("LVflow")));

            // The same four-entry nozzle blocks as in hexrCalculations1, converted with the Level
            // factor in the opposite direction.
            for (int i = 0; i < 4; i++)
            {
                item.Data[823 + i] = item.Data[1823 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1823 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[843 + i] = item.Data[1843 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[873 + i] = item.Data[1873 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1873 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[893 + i] = item.Data[1893 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1893 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[923 + i] = item.Data[1923 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1923 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[933 + i] = item.Data[1933 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1933 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[953 + i] = item.Data[1953 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1953 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1013 + i] = item.Data[2013 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1023 + i] = item.Data[2023 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2023 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1053 + i] = item.Data[2053 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2053 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1063 + i] = item.Data[2063 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2063 + i]) * UnitSettingWindow.GetA("Level")).ToString();
            }
        }

        /// <summary>
        /// Applies the Top/Bottom height rule directly to Data for nozzles 1 to 10, with no grid
        /// needed. For slot j = 3 + i, the allocation slots 943+i, 1943+i and 863+i are the sources
        /// RefreshNozzleRows uses for ComboValue1, ComboValue4 and ComboValue3. The targets 1013+i,
        /// 1023+i and 1063+i are the Value2, Value3 and Value5 slots. A null height leaves the
        /// stored value untouched.
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 10; i++)
            {
                int nozzleNumber = i + 1;

                string? calculated1 = GetFixedNozzleHeight(item, item.Data[943 + i] ?? "", nozzleNumber, isHeight2: false);

                string? calculated8_2 = GetFixedNozzleHeight(item, item.Data[1943 + i] ?? "", nozzleNumber, isHeight2: true);

                string? calculated7 = GetFixedNozzleHeight(item, item.Data[863 + i] ?? "", nozzleNumber, isHeight2: true);

                if (calculated1 != null)
                    item.Data[1013 + i] = calculated1;

                if (calculated8_2 != null)
                    item.Data[1023 + i] = calculated8_2;

                if (calculated7 != null)
                    item.Data[1063 + i] = calculated7;
            }
        }

        /// <summary>
        /// Computes the shell working drop from KV. The stream is the first item whose Data[0]
        /// starts with "CON", whose Data[1] starts with "prli" or "prnn", whose Data[382] equals
        /// this item's name, and whose Data[384] reads "shell" in any case. The values at 131 and
        /// 147 are summed, divided by KV, squared and divided by 98.0665. Example: 10 + 0 with KV 5
        /// gives 4 / 98.0665 ≈ 0.0408, stored in Data[2106].
        /// </summary>
        public static void DiffPressCalculation2Shell(DrawingItem item, List<DrawingItem> allItems)
        {
            double kv = CalculationHelper.ToDouble(item.Data[1107]);
            // A KV of zero or below leaves the working drop as it was.
            if (kv <= 0) return;

            DrawingItem shp = allItems.FirstOrDefault(conn =>
            {
                if (conn.Data[0].StartsWith("CON"))
                {
                    if (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn"))
                    {
                        if (conn.Data.Count > 382 && conn.Data[382] == item.Data[2])
                        {
                            return string.Equals(conn.Data[384], "shell", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                return false;
            });
            // No matching stream, or one whose list is too short to hold slot 147, also leaves the
            // drop unchanged.
            if (shp == null || shp.Data.Count <= 147) return;

            double liquidVolumeFlow = CalculationHelper.ToDouble(shp.Data[131]);
            double vaporVolumeFlow = CalculationHelper.ToDouble(shp.Data[147]);
            double pdt = Math.Pow(((liquidVolumeFlow + vaporVolumeFlow) / kv), 2) / 98.0665;

            item.Data[2106] = pdt.ToString();
        }
        /// <summary>
        /// Tube counterpart: KV comes from Data[1207], the stream's Data[384] must read "tube", and
        /// the result goes to Data[2206].
        /// </summary>
        public static void DiffPressCalculation2Tube(DrawingItem item, List<DrawingItem> allItems)
        {
            double kv = CalculationHelper.ToDouble(item.Data[1207]);
            if (kv <= 0) return;

            DrawingItem shp = allItems.FirstOrDefault(conn =>
            {
                if (conn.Data[0].StartsWith("CON"))
                {
                    if (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn"))
                    {
                        if (conn.Data.Count > 382 && conn.Data[382] == item.Data[2])
                        {
                            return string.Equals(conn.Data[384], "tube", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                return false;
            });
            if (shp == null || shp.Data.Count <= 147) return;

            double liquidVolumeFlow = CalculationHelper.ToDouble(shp.Data[131]);
            double vaporVolumeFlow = CalculationHelper.ToDouble(shp.Data[147]);
            double pdt = Math.Pow(((liquidVolumeFlow + vaporVolumeFlow) / kv), 2) / 98.0665;

            item.Data[2206] = pdt.ToString();
        }

        //------------------------

        public void hexrRefreshFromData(DrawingItem item)
        {
            // Reloads the whole window from an item and may switch currentItem to it. The steps
            // run in this order: view model, nozzle rows, results grids, column visibility, box
            // locks in every open exchanger window, run button, error panels, and finally the 3D
            // shape.
            if (item == null || item.Data == null)
                return;

            this.currentItem = item;

            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], "hexrRefreshFromData");

            RefreshViewModelFromData(item);

            // While a recompute holds the flag, the existing rows and maps stay and only the
            // locked heights are re-evaluated.
            if (SkipNozzleRefresh)
            {
                ApplyNozzleHeightRO();
            }
            else
            {
                // Rows and maps are cleared together. RefreshNozzleRows only appends rows and
                // writes map keys from row 0, so without clearing, old rows would stay listed and
                // map entries for rows beyond the new count would remain.
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();

                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();

                RefreshNozzleRows();
            }

            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);

            UpdateNozzleColumnVisibility();

            // Updates the box locks in every open hexrWindow; each window applies the lock slots
            // of its own currentItem.
            foreach (Window win in Application.Current.Windows)
            {
                if (win is hexrWindow hw && hw.Tag is DrawingItem)
                {
                    hw.TextBoxLockState();
                }
            }

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            AppSettings.LoadErrorMessages();
            ShowHexrErrorUI(item);
            ShowHexrRenderingErrorUI(item);

            // Rendering last lets the shape reflect every slot changed above.
            RerenderSigleShape3D(item);
        }

        /// <summary>
        /// Builds grid rows from connection slots 3 to 12 in two passes. First, each slot whose
        /// text starts with a lowercase "i" becomes an inlet row; then each slot starting with "o"
        /// becomes an outlet row, each keeping slot order. Every row field is read at a fixed
        /// offset from its slot, and the same offsets are recorded per grid column in the map.
        /// Example: Data[5] = "iFEED" gives inlet row 0 with ComboValue1 from Data[945] and map
        /// entry (0, 1) = 945.
        /// </summary>
        private void RefreshNozzleRows()
        {
            int iRow = 0;
            for (int j = 3; j <= 12; j++)
            {
                // SafeGet writes "-" into an empty slot, and "-" matches neither prefix, so
                // unconnected slots produce no row.
                string val = SafeGet(j);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("i"))
                {
                    InletNozzleRows.Add(new InletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(j + 940),
                        ComboValue2 = SafeGet(j + 880),
                        ComboValue3 = SafeGet(j + 860),
                        ComboValue4 = SafeGet(j + 1940),
                        Value1 = SafeGet(j + 900),
                        Value2 = SafeGet(j + 1010),
                        Value3 = SafeGet(j + 1020),
                        Value4 = SafeGet(j + 1050),
                        Value5 = SafeGet(j + 1060),
                        Value6 = SafeGet(j + 920),
                        Value7 = SafeGet(j + 930),
                        Value8 = SafeGet(j + 950),
                        Value9 = SafeGet(j + 870),
                        Value10 = SafeGet(j + 890),
                        Value11 = SafeGet(j + 820),
                        Value12 = SafeGet(j + 840),
                    });

                    inletNozzleMap[(iRow, 0)] = j;
                    inletNozzleMap[(iRow, 1)] = j + 940;
                    inletNozzleMap[(iRow, 2)] = j + 880;
                    inletNozzleMap[(iRow, 3)] = j + 860;
                    inletNozzleMap[(iRow, 4)] = j + 1940;
                    inletNozzleMap[(iRow, 5)] = j + 900;
                    inletNozzleMap[(iRow, 6)] = j + 1010;
                    inletNozzleMap[(iRow, 7)] = j + 1020;
                    inletNozzleMap[(iRow, 8)] = j + 1050;
                    inletNozzleMap[(iRow, 9)] = j + 1060;
                    inletNozzleMap[(iRow, 10)] = j + 920;
                    inletNozzleMap[(iRow, 11)] = j + 930;
                    inletNozzleMap[(iRow, 12)] = j + 950;
                    inletNozzleMap[(iRow, 13)] = j + 870;
                    inletNozzleMap[(iRow, 14)] = j + 890;
                    inletNozzleMap[(iRow, 15)] = j + 820;
                    inletNozzleMap[(iRow, 16)] = j + 840;

                    iRow++;
                }
            }

            int oRow = 0;
            for (int j = 3; j <= 12; j++)
            {
                string val = SafeGet(j);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("o"))
                {
                    OutletNozzleRows.Add(new OutletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(j + 940),
                        ComboValue2 = SafeGet(j + 880),
                        ComboValue3 = SafeGet(j + 860),
                        ComboValue4 = SafeGet(j + 1940),
                        Value1 = SafeGet(j + 900),
                        Value2 = SafeGet(j + 1010),
                        Value3 = SafeGet(j + 1020),
                        Value4 = SafeGet(j + 1050),
                        Value5 = SafeGet(j + 1060),
                        Value6 = SafeGet(j + 920),
                        Value7 = SafeGet(j + 930),
                        Value8 = SafeGet(j + 950),
                        Value9 = SafeGet(j + 870),
                        Value10 = SafeGet(j + 890),
                        Value11 = SafeGet(j + 820),
                        Value12 = SafeGet(j + 840),
                    });

                    outletNozzleMap[(oRow, 0)] = j;
                    outletNozzleMap[(oRow, 1)] = j + 940;
                    outletNozzleMap[(oRow, 2)] = j + 880;
                    outletNozzleMap[(oRow, 3)] = j + 860;
                    outletNozzleMap[(oRow, 4)] = j + 1940;
                    outletNozzleMap[(oRow, 5)] = j + 900;
                    outletNozzleMap[(oRow, 6)] = j + 1010;
                    outletNozzleMap[(oRow, 7)] = j + 1020;
                    outletNozzleMap[(oRow, 8)] = j + 1050;
                    outletNozzleMap[(oRow, 9)] = j + 1060;
                    outletNozzleMap[(oRow, 10)] = j + 920;
                    outletNozzleMap[(oRow, 11)] = j + 930;
                    outletNozzleMap[(oRow, 12)] = j + 950;
                    outletNozzleMap[(oRow, 13)] = j + 870;
                    outletNozzleMap[(oRow, 14)] = j + 890;
                    outletNozzleMap[(oRow, 15)] = j + 820;
                    outletNozzleMap[(oRow, 16)] = j + 840;

                    oRow++;
                }
            }

            // Headers are set again on every rebuild so the length unit label from project setting
            // Data[1017] follows unit changes; CreateNozzleColumns sets them only once, when the
            // grids are created.
            HexrInletNozzleGrid.SetColumnHeader(0, "Stream Name");
            HexrInletNozzleGrid.SetColumnHeader(1, "Allocation");
            HexrInletNozzleGrid.SetColumnHeader(2, "Allocation");
            HexrInletNozzleGrid.SetColumnHeader(3, "Allocation");
            HexrInletNozzleGrid.SetColumnHeader(4, "Allocation");
            HexrInletNozzleGrid.SetColumnHeader(5, "Angle \n[º]");
            HexrInletNozzleGrid.SetColumnHeader(6, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(7, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(8, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(9, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(10, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(11, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(12, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(13, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(14, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(15, "Nozzle\nRadial\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrInletNozzleGrid.SetColumnHeader(16, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");

            HexrInletNozzleGrid.SetRows(InletNozzleRows);

            HexrOutletNozzleGrid.SetColumnHeader(0, "Stream Name");
            HexrOutletNozzleGrid.SetColumnHeader(1, "Allocation");
            HexrOutletNozzleGrid.SetColumnHeader(2, "Allocation");
            HexrOutletNozzleGrid.SetColumnHeader(3, "Allocation");
            HexrOutletNozzleGrid.SetColumnHeader(4, "Allocation");
            HexrOutletNozzleGrid.SetColumnHeader(5, "Angle \n[º]");
            HexrOutletNozzleGrid.SetColumnHeader(6, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(7, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(8, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(9, "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(10, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(11, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(12, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(13, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(14, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(15, "Nozzle\nRadial\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            HexrOutletNozzleGrid.SetColumnHeader(16, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");

            HexrOutletNozzleGrid.SetRows(OutletNozzleRows);

            // Runs only once rows, maps and headers are in place, since it looks cells up by row
            // and column.
            ApplyNozzleHeightRO();

            // Update column visibility after nozzle rows are refreshed
            UpdateNozzleColumnVisibility();
        }
        /// <summary>
        /// Fills the name box, check boxes and view model from the item. Text fields are read
        /// through SafeGet with "-" for blanks. Unit labels come from the project settings list,
        /// while the KV unit and rotation unit are fixed strings.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (item == null || item.Data == null)
                return;

            // Update NameBox directly
            NameBox.Text = item.Data[2];

            // Initialize ViewModel if null (defensive programming)
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            // Update ViewModel from currentItem to ensure display is correct

            viewModel.Service = SafeGet(201, "-");
            viewModel.Note = SafeGet(202, "-");
            viewModel.Memo = SafeGet(203, "-");
            // markDirtyIfChanged is false here, so loading the window never counts as a user
            // change.
            RefreshTypeComboBoxFromItem(item, markDirtyIfChanged: false);
            // The exclusion flags are stored as "true"/"false" and read without regard to case,
            // defaulting to "false" when blank.
            ExcludeDesignCriteriaCheckBoxShell.IsChecked = string.Equals(
                SafeGet(1989, "false"),
                "true",
                StringComparison.OrdinalIgnoreCase);
            ExcludeDesignCriteriaCheckBoxTube.IsChecked = string.Equals(
                SafeGet(1990, "false"),
                "true",
                StringComparison.OrdinalIgnoreCase);

            // Load pressure data
            viewModel.InletPressureShell = SafeGet(1101, "-");
            viewModel.OutletPressureShell = SafeGet(1102, "-");
            viewModel.PressureDropShell = SafeGet(1103, "-");
            viewModel.InletPressureTube = SafeGet(1201, "-");
            viewModel.OutletPressureTube = SafeGet(1202, "-");
            viewModel.PressureDropTube = SafeGet(1203, "-");
            // Unit labels are read directly from the project settings, not through SafeGet, so
            // they are neither padded nor defaulted.
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.VolumeFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];

            // Load other pressure data

            viewModel.ShellReferPressureDrop = SafeGet(1114, "-");
            viewModel.ShellReferFlow = SafeGet(1115, "-");
            viewModel.ShellKVValue = SafeGet(1107, "-");
            viewModel.TubeReferPressureDrop = SafeGet(1214, "-");
            viewModel.TubeReferFlow = SafeGet(1215, "-");
            viewModel.TubeKVValue = SafeGet(1207, "-");

            // Load geometry data

            viewModel.RearDiameter = SafeGet(971, "-");
            viewModel.TransitionLength = SafeGet(972, "-");
            viewModel.PlateDepth = SafeGet(981, "-");
            viewModel.PlateWidth = SafeGet(982, "-");
            viewModel.PlateHeight = SafeGet(983, "-");
            viewModel.FrontLength = SafeGet(991, "-");
            viewModel.RearLength = SafeGet(992, "-");
            viewModel.SelectedType = SafeGet(994, "-");
            viewModel.SelectedOrientation = SafeGet(995, "-");
            viewModel.Rotation = SafeGet(996, "-");
            viewModel.PlotX = SafeGet(997, "-");
            viewModel.PlotY = SafeGet(998, "-");
            viewModel.Diameter = SafeGet(999, "-");
            viewModel.Length = SafeGet(1000, "-");
            viewModel.Elevation = SafeGet(1001, "-");
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.KVUnit = "m3/hr·√kPa";
            viewModel.RotationUnit = "º";
            // KV mode reads Data[1109] without regard to case, with "False" as the default; the
            // same flag decides whether the KV box is editable.
            viewModel.ShellIsKVMode = string.Equals(SafeGet(1109, "False"), "True", StringComparison.OrdinalIgnoreCase);
            ApplyKVBoxState(ShellKVBox, viewModel.ShellIsKVMode);

            viewModel.TubeIsKVMode = string.Equals(SafeGet(1209, "False"), "True", StringComparison.OrdinalIgnoreCase);
            ApplyKVBoxState(TubeKVBox, viewModel.TubeIsKVMode);
        }

        /// <summary>
        /// The loading flag silences CriteriaComboBox_SelectionChanged during the sync. The finally
        /// block clears it even when a sync call throws; otherwise the combos would stop saving.
        /// </summary>
        private void RefreshTypeComboBoxFromItem(DrawingItem item, bool markDirtyIfChanged)
        {
            _isLoadingServiceTypeComboBox = true;
            try
            {
                WinHelper.SyncHexrTypeComboBoxFromData(
                    item,
                    ShellServiceTypeComboBox,
                    1993,
                    markDirtyIfChanged,
                    "Hexr Shell TypeComboBox Sync (" + item?.Data?[2] + ")");

                WinHelper.SyncHexrTypeComboBoxFromData(
                    item,
                    TubeServiceTypeComboBox,
                    1994,
                    markDirtyIfChanged,
                    "Hexr Tube TypeComboBox Sync (" + item?.Data?[2] + ")");
            }
            finally
            {
                _isLoadingServiceTypeComboBox = false;
            }
        }
        /// <summary>
        /// In KV mode the KV box is editable with the blue input style; otherwise it is read-only,
        /// disabled and styled as read-only.
        /// </summary>
        private void ApplyKVBoxState(TextBox box, bool isKVMode)
        {
            box.IsReadOnly = !isKVMode;
            box.IsEnabled = isKVMode;
            box.Style = (Style)FindResource(isKVMode ? "TextBoxBlueInputStyle" : "TextBoxReadOnlyStyle");
        }

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e) => TextBoxHelper.HandleMouseDown(sender, e);
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TextBoxHelper.HandleSelectAll(sender);


        /// <summary>
        /// Enter moves focus to the next control, which raises LostFocus on this box and so saves
        /// its value.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                (sender as Control)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        /// <summary>
        /// Saves pressures only when the trimmed text differs from the slot that box was loaded
        /// from. Example: a box still showing the "-" that SafeGet stored matches its slot, so
        /// nothing is saved. For a control name not listed, the previous value is "", so any
        /// non-empty text saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is Control control)
            {
                string current = (control as TextBox)?.Text?.Trim() ?? "";
                string previous = "";
                switch (control.Name)
                {
                    case "InletPressureShellBox":
                        previous = currentItem.Data[1101];
                        break;
                    case "OutletPressureShellBox":
                        previous = currentItem.Data[1102];
                        break;
                    case "PressureDropShellBox":
                        previous = currentItem.Data[1103];
                        break;
                    case "InletPressureTubeBox":
                        previous = currentItem.Data[1201];
                        break;
                    case "OutletPressureTubeBox":
                        previous = currentItem.Data[1202];
                        break;
                    case "PressureDropTubeBox":
                        previous = currentItem.Data[1203];
                        break;
                    default:
                        break;
                }

                if (current == (previous ?? ""))
                    return;
            }

            SavePressuresData();
        }


        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                (sender as Control)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        /// <summary>
        /// Same unchanged-value test for the geometry, location and KV-related boxes, leading to
        /// SaveOtherData.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is Control control)
            {
                string current = (control as TextBox)?.Text?.Trim() ?? "";
                string previous = "";
                switch (control.Name)
                {
                    case "FrontLengthBox":
                        previous = currentItem.Data[991];
                        break;
                    case "RearLengthBox":
                        previous = currentItem.Data[992];
                        break;
                    case "STRotationBox":
                        previous = currentItem.Data[996];
                        break;
                    case "PlotXBox":
                        previous = currentItem.Data[997];
                        break;
                    case "PlotYBox":
                        previous = currentItem.Data[998];
                        break;
                    case "ElevationBox":
                        previous = currentItem.Data[1001];
                        break;
                    case "SpoolDiameterBox":
                        previous = currentItem.Data[999];
                        break;
                    case "SpoolLengthBox":
                        previous = currentItem.Data[1000];
                        break;
                    case "ShellKVBox":
                        previous = currentItem.Data[1107];
                        break;
                    case "ShellReferPressureDropBox":
                        previous = currentItem.Data[1114];
                        break;
                    case "ShellReferFlowBox":
                        previous = currentItem.Data[1115];
                        break;
                    case "TubeKVBox":
                        previous = currentItem.Data[1207];
                        break;
                    case "TubeReferPressureDropBox":
                        previous = currentItem.Data[1214];
                        break;
                    case "TubeReferFlowBox":
                        previous = currentItem.Data[1215];
                        break;
                    default:
                        break;
                }

                if (current == (previous ?? ""))
                    return;
            }

            SaveOtherData();
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                (sender as Control)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        /// <summary>
        /// Same unchanged-value test for the service, note and memo boxes, leading to
        /// SaveMinorData.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is Control control)
            {
                string current = (control as TextBox)?.Text?.Trim() ?? "";
                string previous = "";
                switch (control.Name)
                {
                    case "ServiceBox":
                        previous = currentItem.Data[201];
                        break;
                    case "NoteBox":
                        previous = currentItem.Data[202];
                        break;
                    case "MemoBox":
                        previous = currentItem.Data[203];
                        break;
                    default:
                        break;
                }

                if (current == (previous ?? ""))
                    return;
            }

            SaveMinorData();
        }

        /// <summary>
        /// Saves a service type chosen by the user. Programmatic selections during a sync are
        /// ignored, and only the shell combo (Data[1993]) or the tube combo (Data[1994]) is
        /// accepted. When WinHelper.SaveHexrTypeFromComboBox reports no save, nothing else happens.
        /// Otherwise both normalized types are copied into the view model, and the workbook and
        /// main grid rows are refreshed.
        /// </summary>
        private void CriteriaComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this._isLoadingServiceTypeComboBox)
                return;

            if (currentItem?.Data == null)
                return;

            if (!(sender is ComboBox comboBox))
                return;

            int targetIndex;
            if (comboBox == ShellServiceTypeComboBox)
            {
                targetIndex = 1993;
            }
            else if (comboBox == TubeServiceTypeComboBox)
            {
                targetIndex = 1994;
            }
            else
            {
                return;
            }

            if (!WinHelper.SaveHexrTypeFromComboBox(
                currentItem,
                comboBox,
                targetIndex,
                "HexrCriteriaComboBox_SelectionChanged (" + currentItem.Data[2] + ")"))
                return;

            viewModel.HexrShellServiceType = WinHelper.NormalizeCriteriaType(currentItem.Data[1993]);
            viewModel.HexrTubeServiceType = WinHelper.NormalizeCriteriaType(currentItem.Data[1994]);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            (Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        /// <summary>
        /// Re-syncs both combos from Data just before the list opens, marking the project dirty if
        /// a stored value had to be adjusted.
        /// </summary>
        private void CriteriaComboBox_DropDownOpened(object sender, EventArgs e)
        {
            RefreshTypeComboBoxFromItem(currentItem, markDirtyIfChanged: true);
        }

        /// <summary>
        /// Refreshes the workbook row and main grid whenever the list closes, even when no new
        /// choice was saved.
        /// </summary>
        private void CriteriaComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (currentItem?.Data == null)
                return;

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            (Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        /// <summary>
        /// Stores the shell exclusion as lowercase "true" or "false", the form
        /// RefreshViewModelFromData reads back.
        /// </summary>
        private void ExcludeDesignCriteriaCheckBoxShell_Click(object sender, RoutedEventArgs e)
        {
            if (currentItem?.Data == null)
                return;

            currentItem.Data[1989] = ExcludeDesignCriteriaCheckBoxShell.IsChecked == true
                ? "true"
                : "false";

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            WinHelper.MarkDirty(
                "Heat Exchanger Shell Design Criteria exclusion changed (" +
                currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Tube counterpart, stored in Data[1990].
        /// </summary>
        private void ExcludeDesignCriteriaCheckBoxTube_Click(object sender, RoutedEventArgs e)
        {
            if (currentItem?.Data == null)
                return;

            currentItem.Data[1990] = ExcludeDesignCriteriaCheckBoxTube.IsChecked == true
                ? "true"
                : "false";

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            WinHelper.MarkDirty(
                "Heat Exchanger Tube Design Criteria exclusion changed (" +
                currentItem.Data[2] + ")");
        }


        private static void ShowInputError(string m)
        {
            MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Validates, stores and recomputes the six shell and tube pressure fields. Each value goes
        /// through NumericOrEmpty with its slot index and a SafeGet reader for that slot. The
        /// results are then written to Data, the entry flags updated, units converted, and
        /// calculation direction chosen across connected items. Finally, lock grids in the open
        /// workbooks are refreshed and the window reloads from the recomputed data.
        /// </summary>
        private void SavePressuresData()
        {
            void Warn(string m) =>
                MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            string V(string value, int idx, string label)
                => Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2), Warn);

            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem, "SavePressuresData");

            viewModel.InletPressureShell = V(viewModel.InletPressureShell, 1101, "InletPressure");
            viewModel.OutletPressureShell = V(viewModel.OutletPressureShell, 1102, "OutletPressure");
            viewModel.PressureDropShell = V(viewModel.PressureDropShell, 1103, "PressureDrop");
            viewModel.InletPressureTube = V(viewModel.InletPressureTube, 1201, "InletPressure");
            viewModel.OutletPressureTube = V(viewModel.OutletPressureTube, 1202, "OutletPressure");
            viewModel.PressureDropTube = V(viewModel.PressureDropTube, 1203, "PressureDrop");

            // Save to currentItem (binding mode is default, so need to save manually)
            currentItem.Data[1101] = viewModel.InletPressureShell;
            currentItem.Data[1102] = viewModel.OutletPressureShell;
            currentItem.Data[1103] = viewModel.PressureDropShell;
            currentItem.Data[1201] = viewModel.InletPressureTube;
            currentItem.Data[1202] = viewModel.OutletPressureTube;
            currentItem.Data[1203] = viewModel.PressureDropTube;

            // Entry flags are refreshed from the values just written, before the conversion and
            // the line calculation run.
            SavePressuresStatus(currentItem);
            hexrCalculations1(currentItem);
            LineCalculation lc = new();
            lc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);


            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // Reloading refreshes the view model, nozzle rows, locks and status panels from the
            // updated slots.
            hexrRefreshFromData(currentItem);

            WinHelper.MarkDirty("SavePressuresData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Writes one entry flag per pressure: "&lt;empty&gt;" when the value is blank or
        /// "&lt;empty&gt;", otherwise INLET_ENTERED, OUTLET_ENTERED or PRESSDROP_ENTERED. Shell
        /// flags go to 1098–1100 and tube flags to 1198–1200.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            // The drop flag is empty only when the drop is blank and the KV flag reads "false" in
            // any case; with KV on, the drop counts as entered. Example: Data[1103] = "<empty>"
            // with Data[1109] = "True" gives PRESSDROP_ENTERED.
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1103]) && string.Equals(currentItem.Data[1109], "false", StringComparison.OrdinalIgnoreCase)
                ? "<empty>"
                : "PRESSDROP_ENTERED";

            currentItem.Data[1198] = IsEmpty(currentItem.Data[1201]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1199] = IsEmpty(currentItem.Data[1202]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1200] = IsEmpty(currentItem.Data[1203]) && string.Equals(currentItem.Data[1209], "false", StringComparison.OrdinalIgnoreCase)
                ? "<empty>"
                : "PRESSDROP_ENTERED";
        }

        /// <summary>
        /// Validates and stores geometry, location and KV inputs, then recomputes. Sizes, lengths,
        /// rotation, KV and reference values must be positive numbers or empty. Elevation may be
        /// any number or empty. Plot X and Y must fall between 0 and the limits in project settings
        /// Data[501] and Data[502].
        /// </summary>
        private void SaveOtherData()
        {
            string V1(string value, int idx, string label)
                => TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2), ShowInputError);

            string V2(string value, int idx, string label)
                => TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(value, idx, label, id2 => SafeGet(id2), ShowInputError);

            string V3(string v, int idx, string label, double min, double max)
                => TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, id => SafeGet(id), min, max, ShowInputError);

            var owner = System.Windows.Application.Current.MainWindow as MainWindow;

            owner.LogAutoCaller(currentItem, "SaveOtherData");

            var unit1 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            var unit2 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.RearDiameter = V2(viewModel.RearDiameter, 971, "Rear Diameter");
            viewModel.TransitionLength = V2(viewModel.TransitionLength, 972, "Transition Length");
            viewModel.PlateDepth = V2(viewModel.PlateDepth, 981, "Plate Depth");
            viewModel.PlateWidth = V2(viewModel.PlateWidth, 982, "Plate Width");
            viewModel.PlateHeight = V2(viewModel.PlateHeight, 983, "Plate Height");
            viewModel.FrontLength = V2(viewModel.FrontLength, 991, "Front Length");
            viewModel.RearLength = V2(viewModel.RearLength, 992, "Rear Length");
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");
            // Plot X is checked against the first project limit and plot Y, below, against the
            // second, both starting at 0.
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, unit1);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, unit2);
            viewModel.Diameter = V2(viewModel.Diameter, 999, "Diameter");
            viewModel.Length = V2(viewModel.Length, 1000, "Length");
            viewModel.Elevation = V1(viewModel.Elevation, 1001, "Elevation");
            viewModel.ShellKVValue = V2(viewModel.ShellKVValue, 1107, "KV Value");
            viewModel.ShellReferPressureDrop = V2(viewModel.ShellReferPressureDrop, 1114, "Reference Pressure Drop");
            viewModel.ShellReferFlow = V2(viewModel.ShellReferFlow, 1115, "Reference Flow");
            viewModel.TubeKVValue = V2(viewModel.TubeKVValue, 1207, "KV Value");
            viewModel.TubeReferPressureDrop = V2(viewModel.TubeReferPressureDrop, 1214, "Reference Pressure Drop");
            viewModel.TubeReferFlow = V2(viewModel.TubeReferFlow, 1215, "Reference Flow");

            // Save to currentItem (binding mode is default, so need to save manually)
            currentItem.Data[971] = viewModel.RearDiameter;
            currentItem.Data[972] = viewModel.TransitionLength;
            currentItem.Data[981] = viewModel.PlateDepth;
            currentItem.Data[982] = viewModel.PlateWidth;
            currentItem.Data[983] = viewModel.PlateHeight;
            currentItem.Data[991] = viewModel.FrontLength;
            currentItem.Data[992] = viewModel.RearLength;
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.Diameter;
            currentItem.Data[1000] = viewModel.Length;
            currentItem.Data[1001] = viewModel.Elevation;
            currentItem.Data[1107] = viewModel.ShellKVValue;
            currentItem.Data[1114] = viewModel.ShellReferPressureDrop;
            currentItem.Data[1115] = viewModel.ShellReferFlow;
            currentItem.Data[1207] = viewModel.TubeKVValue;
            currentItem.Data[1214] = viewModel.TubeReferPressureDrop;
            currentItem.Data[1215] = viewModel.TubeReferFlow;

            // As in DropDownClosed_Box, hexrCalculations1 runs before and after the 3D refresh, so
            // heights read from the shape use the rebuilt geometry.
            LineCalculation lc = new();

            hexrCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            hexrCalculations1(currentItem);
            lc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);

            owner.RefreshDataGrid(currentItem.Data[2], true, true);

            WinHelper.MarkDirty("SaveOtherData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Stores the three free-text fields without validation or recalculation, then refreshes
        /// the workbook row, the 3D selection grid and the main grid row.
        /// </summary>
        private void SaveMinorData()
        {
            var owner = System.Windows.Application.Current.MainWindow as MainWindow;

            owner.LogAutoCaller(currentItem, "SaveMinorData");

            var unit1 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            var unit2 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // Save to currentItem (binding mode is default, so need to save manually)
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            owner.RefreshDataGrid(currentItem.Data[2], true, true);

            WinHelper.MarkDirty("SaveMinorData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Sets the editable state of the three pressure boxes per side and of the two KV check
        /// boxes. For the shell, both lock slots being "&lt;empty&gt;" unlocks all three boxes. The
        /// single lock in Data[1096] is applied next and the group lock in Data[1097] last, so for
        /// any box the group lock names, the group lock wins.
        /// </summary>
        private void TextBoxLockState()
        {
            void LockShell(TextBox tbshell)
            {
                tbshell.IsReadOnly = true;
                tbshell.IsEnabled = false;
                tbshell.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            void UnlockShell(TextBox tbshell)
            {
                tbshell.IsReadOnly = false;
                tbshell.IsEnabled = true;
                tbshell.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            void LockTube(TextBox tbtube)
            {
                tbtube.IsReadOnly = true;
                tbtube.IsEnabled = false;
                tbtube.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            void UnlockTube(TextBox tbtube)
            {
                tbtube.IsReadOnly = false;
                tbtube.IsEnabled = true;
                tbtube.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            string GetLockState() => currentItem.Data[1096];
            string GetLockPressGroupState() => currentItem.Data[1097];
            // When a lock slot holds a value no case names, such as "-", and the other is not
            // "<empty>", the boxes keep whatever state they had before.
            if (GetLockState() == "<empty>" && GetLockPressGroupState() == "<empty>")
            {
                UnlockShell(InletPressureShellBox);
                UnlockShell(OutletPressureShellBox);
                UnlockShell(PressureDropShellBox);
            }
            switch (GetLockState())
            {
                case "LOCK_IN": LockShell(InletPressureShellBox); UnlockShell(OutletPressureShellBox); UnlockShell(PressureDropShellBox); break;
                case "LOCK_OUT": LockShell(OutletPressureShellBox); UnlockShell(InletPressureShellBox); UnlockShell(PressureDropShellBox); break;
                case "LOCK_PD": LockShell(PressureDropShellBox); UnlockShell(InletPressureShellBox); UnlockShell(OutletPressureShellBox); break;
            }
            switch (GetLockPressGroupState())
            {
                case "LOCK_ALL":
                    LockShell(InletPressureShellBox);
                    LockShell(OutletPressureShellBox);
                    LockShell(PressureDropShellBox);
                    break;

                case "LOCK_OUT_PD":
                    UnlockShell(InletPressureShellBox);
                    LockShell(OutletPressureShellBox);
                    LockShell(PressureDropShellBox);
                    break;

                case "LOCK_PD":
                    UnlockShell(InletPressureShellBox);
                    UnlockShell(OutletPressureShellBox);
                    LockShell(PressureDropShellBox);
                    break;

                case "LOCK_IN_OUT":
                    LockShell(InletPressureShellBox);
                    LockShell(OutletPressureShellBox);
                    UnlockShell(PressureDropShellBox);
                    break;

                case "LOCK_IN":
                    LockShell(InletPressureShellBox);
                    UnlockShell(OutletPressureShellBox);
                    UnlockShell(PressureDropShellBox);
                    break;

                case "LOCK_OUT":
                    UnlockShell(InletPressureShellBox);
                    LockShell(OutletPressureShellBox);
                    UnlockShell(PressureDropShellBox);
                    break;

                case "LOCK_IN_PD":
                    LockShell(InletPressureShellBox);
                    UnlockShell(OutletPressureShellBox);
                    LockShell(PressureDropShellBox);
                    break;
            }
            // In KV mode the drop is computed, so its box is locked whatever the lock slots say.
            if (currentItem.Data[1109] == "True") { LockShell(PressureDropShellBox); }

            // Net effect of the three checks: the KV check box is disabled only when KV mode is
            // off and the drop flag reads PRESSDROP or PRESSDROP_ENTERED. A typed drop therefore
            // has to be cleared before KV mode can be turned on; in every other case the box is
            // enabled.
            if (currentItem.Data[1109] != "True")
            {
                if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
                {
                    ShellKVCheckBox.IsEnabled = false;
                }
            }

            if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
            {
                if (currentItem.Data[1109] == "True")
                {
                    ShellKVCheckBox.IsEnabled = true;
                }
            }

            if (!(currentItem.Data[1100] == "PRESSDROP") &&
                !(currentItem.Data[1100] == "PRESSDROP_ENTERED") &&
                currentItem.Data[1109] != "True")
            {
                ShellKVCheckBox.IsEnabled = true;
            }

            // The tube side repeats the same rules with Data[1196], Data[1197], Data[1209] and
            // Data[1200].
            string GetLockTubeState() => currentItem.Data[1196];
            string GetLockTubePressGroupState() => currentItem.Data[1197];
            if (GetLockTubeState() == "<empty>" && GetLockTubePressGroupState() == "<empty>")
            {
                UnlockTube(InletPressureTubeBox);
                UnlockTube(OutletPressureTubeBox);
                UnlockTube(PressureDropTubeBox);
            }
            switch (GetLockTubeState())
            {
                case "LOCK_IN": LockTube(InletPressureTubeBox); UnlockTube(OutletPressureTubeBox); UnlockTube(PressureDropTubeBox); break;
                case "LOCK_OUT": LockTube(OutletPressureTubeBox); UnlockTube(InletPressureTubeBox); UnlockTube(PressureDropTubeBox); break;
                case "LOCK_PD": LockTube(PressureDropTubeBox); UnlockTube(InletPressureTubeBox); UnlockTube(OutletPressureTubeBox); break;
            }
            switch (GetLockTubePressGroupState())
            {
                case "LOCK_ALL":
                    LockTube(InletPressureTubeBox);
                    LockTube(OutletPressureTubeBox);
                    LockTube(PressureDropTubeBox);
                    break;

                case "LOCK_OUT_PD":
                    UnlockTube(InletPressureTubeBox);
                    LockTube(OutletPressureTubeBox);
                    LockTube(PressureDropTubeBox);
                    break;

                case "LOCK_PD":
                    UnlockTube(InletPressureTubeBox);
                    UnlockTube(OutletPressureTubeBox);
                    LockTube(PressureDropTubeBox);
                    break;

                case "LOCK_IN_OUT":
                    LockTube(InletPressureTubeBox);
                    LockTube(OutletPressureTubeBox);
                    UnlockTube(PressureDropTubeBox);
                    break;

                case "LOCK_IN":
                    LockTube(InletPressureTubeBox);
                    UnlockTube(OutletPressureTubeBox);
                    UnlockTube(PressureDropTubeBox);
                    break;

                case "LOCK_OUT":
                    UnlockTube(InletPressureTubeBox);
                    LockTube(OutletPressureTubeBox);
                    UnlockTube(PressureDropTubeBox);
                    break;

                case "LOCK_IN_PD":
                    LockTube(InletPressureTubeBox);
                    UnlockTube(OutletPressureTubeBox);
                    LockTube(PressureDropTubeBox);
                    break;
            }
            if (currentItem.Data[1209] == "True") { LockTube(PressureDropTubeBox); }

            if (currentItem.Data[1209] != "True")
            {
                if (currentItem.Data[1200] == "PRESSDROP" || currentItem.Data[1200] == "PRESSDROP_ENTERED")
                {
                    TubeKVCheckBox.IsEnabled = false;
                }
            }

            if (currentItem.Data[1200] == "PRESSDROP" || currentItem.Data[1200] == "PRESSDROP_ENTERED")
            {
                if (currentItem.Data[1209] == "True")
                {
                    TubeKVCheckBox.IsEnabled = true;
                }
            }

            if (!(currentItem.Data[1200] == "PRESSDROP") &&
                !(currentItem.Data[1200] == "PRESSDROP_ENTERED") &&
                currentItem.Data[1209] != "True")
            {
                TubeKVCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the comma-separated status list in Data[1091]. hexrN101 marks incomplete
        /// connections, and the codes held in Data[1090] and Data[1190] are added with a "hexr"
        /// prefix for a used side. hexrE101 marks a used side with no rule, and hexrE102 a used
        /// side in KV mode with a missing, unparsable or non-positive KV. With no codes the list is
        /// hexrR101. Example: shell connected in and out, rule empty, KV off gives "hexrE101".
        /// </summary>
        public static void CheckHexrErrors(DrawingItem item)
        {
            string GetSafe(int index)
            {
                if (index >= item.Data.Count)
                    return "";

                return item.Data[index]?.Trim() ?? "";
            }

            bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value) || value == "<empty>";
            }

            if (item == null) return;
            // Pads the list so slot 1091 can be written; all other reads go through GetSafe, which
            // returns "" past the end.
            while (item.Data.Count <= 1091)
                item.Data.Add("");

            item.Data[1091] = "";
            var unresolvedCodes = new List<string>();

            bool shellUsed;
            bool tubeUsed;
            // shellUsed and tubeUsed are set even when connections are incomplete, so hexrN101 can
            // be followed by further codes, for example "hexrN101,hexrE101".
            if (!GetHexrConnectionState(item, out shellUsed, out tubeUsed)) { unresolvedCodes.Add("hexrN101"); }
            if (shellUsed && !IsEmpty(GetSafe(1090))) { unresolvedCodes.Add("hexr" + GetSafe(1090)); }
            if (tubeUsed && !IsEmpty(GetSafe(1190))) { unresolvedCodes.Add("hexr" + GetSafe(1190)); }
            if ((shellUsed && IsEmpty(GetSafe(1095))) || (tubeUsed && IsEmpty(GetSafe(1195)))) { unresolvedCodes.Add("hexrE101"); }

            string shellKV = GetSafe(1107);
            string tubeKV = GetSafe(1207);

            // KV is checked only for a used side whose flag reads exactly "True"; "0" and "-5"
            // fail the positive test.
            if ((shellUsed &&
                GetSafe(1109) == "True" &&
                (IsEmpty(shellKV) || !double.TryParse(shellKV, out double shellKVDouble) || shellKVDouble <= 0)) ||
               (tubeUsed &&
                GetSafe(1209) == "True" &&
                (IsEmpty(tubeKV) || !double.TryParse(tubeKV, out double tubeKVDouble) || tubeKVDouble <= 0)))
            {
                unresolvedCodes.Add("hexrE102");
            }

            // hexrR101 appears only on its own, never combined with other codes.
            if (unresolvedCodes.Count == 0) { unresolvedCodes.Add("hexrR101"); }
            item.Data[1091] = string.Join(",", unresolvedCodes);

            ApplyHexrState(item);
        }

        /// <summary>
        /// Reads slots 3 and 4 as the shell pair and 5 and 6 as the tube pair. A side is used when
        /// either slot is not blank, "&lt;empty&gt;" or "-". It is complete when one slot starts
        /// with i and the other with o, in any case. Returns false when neither side is used or any
        /// used side is incomplete. Example: "iA" and "oB" on the shell with tube slots "-" gives
        /// true with only the shell used; "iA" and "iB" gives false.
        /// </summary>
        private static bool GetHexrConnectionState(DrawingItem item, out bool shellUsed, out bool tubeUsed)
        {
            string Read(int index)
            {
                if (index >= item.Data.Count)
                    return "";

                return item.Data[index]?.Trim() ?? "";
            }

            bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value) ||
                       value == "<empty>" ||
                       value == "-";
            }

            char IO(string value)
            {
                if (IsEmpty(value))
                    return '\0';

                // Only the first character is inspected, so "Inlet" counts as i and "out" as o.
                char c = char.ToLowerInvariant(value[0]);
                return c == 'i' || c == 'o' ? c : '\0';
            }

            bool IsComplete(string left, string right)
            {
                return
                    (IO(left) == 'i' && IO(right) == 'o') ||
                    (IO(left) == 'o' && IO(right) == 'i');
            }

            string shellLeft = Read(3);
            string shellRight = Read(4);
            string tubeLeft = Read(5);
            string tubeRight = Read(6);

            tubeUsed = !IsEmpty(tubeLeft) || !IsEmpty(tubeRight);
            shellUsed = !IsEmpty(shellLeft) || !IsEmpty(shellRight);

            if (!shellUsed && !tubeUsed)
                return false;

            if (shellUsed && !IsComplete(shellLeft, shellRight))
                return false;

            if (tubeUsed && !IsComplete(tubeLeft, tubeRight))
                return false;

            return true;
        }

        /// <summary>
        /// Shows the status in Data[1091] only when the item is the one this window edits. Each
        /// code with a template adds its title as a bullet line, and the first code alone sets
        /// background, text colour and status text. Templates with fewer than three parts are
        /// skipped.
        /// </summary>
        public void ShowHexrErrorUI(DrawingItem item)
        {
            if (currentItem != item) { return; }

            var unresolvedCodes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (unresolvedCodes.Length > 0)
            {
                var messages = new List<string>();

                string firstStatusText = null;

                // Defaults used when the first code has no usable template: a faint red background
                // (alpha 30 of 255), black text and no status text.
                Brush firstBackground = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));

                Brush firstForeground = Brushes.Black;

                foreach (var code in unresolvedCodes)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(code, out var str))
                    {
                        var parts = str.Split(','); // [Title, Background, TextColor, Details, StatusText]

                        if (parts.Length >= 3)
                        {
                            messages.Add("• " + parts[0].Trim());

                            if (code == unresolvedCodes[0])
                            {
                                // Status text is assigned after both colours, so a colour string
                                // BrushConverter cannot read leaves the default colours and no
                                // status text. Status text also needs a fifth template part.
                                try
                                {
                                    firstBackground =
                                        (Brush)new BrushConverter()
                                            .ConvertFromString(parts[1].Trim());

                                    firstForeground =
                                        (Brush)new BrushConverter()
                                            .ConvertFromString(parts[2].Trim());

                                    firstStatusText =
                                        parts.Length >= 5
                                            ? parts[4].Trim()
                                            : firstStatusText;
                                }
                                catch
                                {
                                    // Ignore invalid color formats safely
                                }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", messages);

                StatusTextBlock.Text = firstStatusText;
                StatusTextBlock.Background = firstBackground;
                StatusTextBlock.Foreground = firstForeground;
            }
            else
            {
                // An empty code list shows "Unknown Status" on a faint green background and clears
                // the description.
                StatusTextBlock.Text = "Unknown Status";

                StatusTextBlock.Background =
                    new SolidColorBrush(
                        Color.FromArgb(30, 0, 255, 0));

                StatusTextBlock.Foreground =
                    Brushes.DarkGreen;

                ErrorDescriptionBox.Text = "";
            }

            // Pushes the first code's status text into the item and redraws it in the main window.
            ApplyHexrState(item);
        }

        /// <summary>
        /// Shows 3D rendering codes. A shape (Data[0] starting "SHP") keeps them in Data[439] and a
        /// connector ("CON") in Data[533]; any other kind returns without touching the panel.
        /// Templates come from AppSettings.ErrorMessages3D with the same comma layout.
        /// </summary>
        public void ShowHexrRenderingErrorUI(DrawingItem item)
        {
            var itemType = item?.Data?[0] ?? "";

            string codes = "";
            if (itemType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                codes = item.Data.Count <= 439 ? "" : item.Data[439] ?? "";
            else if (itemType.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                codes = item.Data.Count <= 533 ? "" : item.Data[533] ?? "";
            else
                return;

            // A blank or "<empty>" code slot yields no codes and so the green "Unknown Status"
            // panel.
            var unresolvedCodes = string.IsNullOrWhiteSpace(codes) || codes == "<empty>"
                ? new string[0]
                : codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (unresolvedCodes.Length > 0)
            {
                var messages = new List<string>();
                string firstStatusText = null;
                Brush firstBackground = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush firstForeground = System.Windows.Media.Brushes.Black;

                foreach (var code in unresolvedCodes)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(code, out var str))
                    {
                        var parts = str.Split(','); // [Title, Background, TextColor, Details, StatusText]
                        if (parts.Length >= 3)
                        {
                            string msg = "• " + parts[0].Trim();
                            // A shape's W101 code gets its collision partners from
                            // GetShapeAabbCrashItemTags appended on an indented line.
                            if (itemType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                                code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                var crashTags = GetShapeAabbCrashItemTags(item);
                                if (crashTags.Count > 0)
                                    msg += "\n  → Collision item : " + string.Join(", ", crashTags);
                            }
                            messages.Add(msg);

                            if (code == unresolvedCodes[0])
                            {
                                try
                                {
                                    firstBackground = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    firstForeground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    firstStatusText = parts.Length >= 5 ? parts[4].Trim() : firstStatusText;
                                }
                                catch { /* Ignore invalid color formats safely */ }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", messages);

                Status3DTextBlock.Text = firstStatusText;
                Status3DTextBlock.Background = firstBackground;
                Status3DTextBlock.Foreground = firstForeground;
            }
            else
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = System.Windows.Media.Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
            }
        }

        /// <summary>
        /// Reads collision partner tags from Data[441], first as a JSON array of strings, and as a
        /// comma list when that does not parse. Blank entries are dropped, duplicates removed
        /// ignoring case with the first spelling kept, and the result sorted. Example: "P2, P1,p2"
        /// is not JSON, so it splits and trims to P1 and P2.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            var raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                // A JSON literal null deserializes to null and falls through to an empty list.
                var tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                return tags?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Takes the first code in Data[1091]. When its ErrorMessages template has at least four
        /// parts, the fourth is stored in Data[122]; then the main window redraws the shape by
        /// name. An empty list returns before any redraw.
        /// </summary>
        public static void ApplyHexrState(DrawingItem item)
        {
            if (item == null)
                return;

            var errors = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (errors.Length == 0)
                return;

            if (AppSettings.ErrorMessages.TryGetValue(errors[0], out var template))
            {
                var parts = template.Split(',');
                if (parts.Length >= 4)
                    item.Data[122] = parts[3].Trim(); // Status text
            }

            var owner = System.Windows.Application.Current.MainWindow as MainWindow;
            owner?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Checking turns KV mode on and marks the drop as entered, since it will be computed.
        /// Unchecking turns KV off and marks the drop as entered unless its box shows
        /// "&lt;empty&gt;". Calculation direction across connected items and the lock grids of open
        /// workbooks are then refreshed.
        /// </summary>
        private void ShellKVCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "True";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "False";
                // The drop box text is compared with the literal "<empty>", so a box showing "-"
                // still counts as entered.
                currentItem.Data[1100] = PressureDropShellBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
            }

            LineCalculation lc = new();
            lc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);


            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            WinHelper.MarkDirty("ShellKVCheckBox_Click (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Tube counterpart using Data[1209] and Data[1200].
        /// </summary>
        private void TubeKVCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1209] = "True";
                currentItem.Data[1200] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null)
            {
                currentItem.Data[1209] = "False";
                currentItem.Data[1200] = PressureDropTubeBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
            }

            LineCalculation lc = new();
            lc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);


            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            WinHelper.MarkDirty("TubeKVCheckBox_Click (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Derives KV from the scaled reference drop Data[2114] and reference flow Data[2115] as
        /// flow / sqrt(drop × 98.0665), the inverse of DiffPressCalculation2Shell. Example: drop
        /// 0.0408 and flow 10 give 10 / sqrt(about 4.0), about 5. Either value at zero or below
        /// leaves KV unchanged. Both inputs come from the last hexrCalculations1, so they reflect
        /// the last save.
        /// </summary>
        private void ShellCalculateKV_Click(object sender, RoutedEventArgs e)
        {
            double vq = CalculationHelper.ToDouble(currentItem.Data[2114]);
            if (vq <= 0) return;
            double qv = CalculationHelper.ToDouble(currentItem.Data[2115]);
            if (qv <= 0) return;
            // The result is written back to the KV slot without a unit factor and then shown
            // through SafeGet.
            double dp = vq * 98.0665;
            double kvFromDP = qv / Math.Pow(dp, 0.5);
            currentItem.Data[1107] = kvFromDP.ToString();
            viewModel.ShellKVValue = SafeGet(1107, "-");

            LineCalculation lc = new();
            lc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);

            WinHelper.MarkDirty("ShellCalculateKV_Click (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Tube counterpart reading Data[2214] and Data[2215] and writing Data[1207].
        /// </summary>
        private void TubeCalculateKV_Click(object sender, RoutedEventArgs e)
        {
            double vq = CalculationHelper.ToDouble(currentItem.Data[2214]);
            if (vq <= 0) return;
            double qv = CalculationHelper.ToDouble(currentItem.Data[2215]);
            if (qv <= 0) return;
            double dp = vq * 98.0665;
            double kvFromDP = qv / Math.Pow(dp, 0.5);
            currentItem.Data[1207] = kvFromDP.ToString();
            viewModel.TubeKVValue = SafeGet(1207, "-");

            LineCalculation lc = new();
            lc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);

            WinHelper.MarkDirty("TubeCalculateKV_Click (" + currentItem.Data[2] + ")");
        }



        /// <summary>
        /// Keeps a single design window. An open one is switched to the heat exchanger tab,
        /// restored if minimised and brought forward; otherwise a new one opens on that tab.
        /// </summary>
        private void DesignBasisSets_Click(object sender, RoutedEventArgs e)
        {
            var existing = Application.Current.Windows
                .OfType<designSetWindow>()
                .FirstOrDefault();

            if (existing != null)
            {
                existing.SelectHexrDesignTab();
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                existing.Focus();
                return;
            }

            var win = new designSetWindow(AllItems);
            win.SelectHexrDesignTab();
            win.Show();
        }

        // MATRIX GRIDS

        private List<string> GetConnectedStreamNames()
        {
            // Collects names from connection slots 3 to 12 by stripping the leading i or o. It
            // then returns Data[0] of every "prli" or "prnn" item whose Data[2] is one of them,
            // ordered by that name ignoring case. Example: slot "iL-1" contributes "L-1", while a
            // bare "i" contributes nothing.
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int j = 3; j <= 12; j++)
            {
                if (currentItem.Data.Count <= j) continue;
                string val = currentItem.Data[j]?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(val) || val == "<empty>")
                    continue;

                if ((val.StartsWith("i", StringComparison.OrdinalIgnoreCase) ||
                     val.StartsWith("o", StringComparison.OrdinalIgnoreCase)) && val.Length > 1)
                {
                    tags.Add(val.Substring(1));
                }
            }

            return AllItems
                .Where(x => x.Data.Count > 2 &&
                            (x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                             x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
                            tags.Contains(x.Data[2]))
                .OrderBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Data[0])
                .ToList();
        }

        /// <summary>
        /// Both grids share the same handlers and tell themselves apart by sender; each gets a
        /// fresh column array from CreateNozzleColumns.
        /// </summary>
        private void InitializeNozzleGrids()
        {
            HexrInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            HexrInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            HexrInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            HexrOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            HexrOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            HexrOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            HexrInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            HexrOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// Writes a committed cell into its Data slot through the grid's map. A combo edit
        /// re-evaluates that row's locked height. A single edit finishes with a full recompute,
        /// while bulk edits wait for BulkEditCompleted, so a paste of many cells recomputes once.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int RowIndex, int ColumnIndex), int> map;

            if (sender == HexrInletNozzleGrid)
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (sender == HexrOutletNozzleGrid)
            {
                isInlet = false;
                map = outletNozzleMap;
            }
            else
            {
                return;
            }

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int targetIndex))
            {
                currentItem.Data[targetIndex] = e.NewValue;
            }

            if (e.Column.EditorType == ShapeWinGridType.ComboBox)
            {
                ApplyNozzleHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            if (!e.IsBulkEdit)
                CompleteNozzleGridEdit();
        }

        /// <summary>
        /// Recomputes once per batch, and only when the batch holds at least one cell.
        /// </summary>
        private void NozzleGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteNozzleGridEdit();
        }

        /// <summary>
        /// The recompute after nozzle edits: the DropDownClosed_Box sequence plus the run-button
        /// update. The earlier flag value is restored in finally rather than simply cleared, so an
        /// outer caller that had raised it keeps it, and an exception cannot leave it raised.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            bool oldSkipNozzleRefresh = SkipNozzleRefresh;
            SkipNozzleRefresh = true;

            try
            {
                LineCalculation lc = new();

                hexrCalculations1(currentItem);

                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

                hexrCalculations1(currentItem);

                ApplyNozzleHeightRO();
                lc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                WinHelper.MarkDirty("NozzleGrid edit (" + currentItem.Data[2] + ")");
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            }
            finally
            {
                SkipNozzleRefresh = oldSkipNozzleRefresh;
            }
        }

        /// <summary>
        /// Defines the 17 grid columns in the order 0 to 16 that the index maps, the
        /// SetColumnHeader calls and UpdateNozzleColumnVisibility rely on. Reordering them here
        /// without changing those would send edits to the wrong Data slots.
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return
            [
                new()
                {
                    Header = "Stream Name",
                    PropertyName = "Value",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue1",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue2",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions2,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue3",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions3,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue4",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions4,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Angle \n[º]",
                    PropertyName = "Value1",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value2",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value3",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value4",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Local \nHeight [" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value5",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value6",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value7",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value8",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value9",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value10",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nRadial\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value11",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new()
                {
                    Header = "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value12",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
            ];
        }

        /// <summary>
        /// Vetoes a cell edit before it is stored. A numeric column accepts blank text,
        /// "&lt;empty&gt;", or text double.TryParse can read; anything else is cancelled with a
        /// warning.
        /// </summary>
        private void InputGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Column.IsNumeric &&
                !string.IsNullOrWhiteSpace(e.NewValue) &&
                e.NewValue != "<empty>" &&
                !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;

                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // A combo value must be unchanged, "<empty>", or an exact, case-sensitive member of
            // the column's list. Example: typing "top" in an allocation cell is rejected because
            // the list holds "Top".
            if (e.Column.EditorType == ShapeWinGridType.ComboBox &&
                !string.Equals(e.NewValue, e.OldValue, StringComparison.Ordinal) &&
                e.NewValue != "<empty>" &&
                e.Column.ItemsSource != null &&
                !e.Column.ItemsSource.Contains(e.NewValue))
            {
                e.Cancel = true;

                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a valid selection.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        //------------------------

        private void GridResultsR1Initial()
        {
            // Catalog defaults are loaded before the columns are built from them, and the rows are
            // keyed to this item's Data[0].
            GridCatalogDefaults.EnsureLoaded();

            hexrresultsR1VM.SetColumns(AllItems, "hexr");

            HexrResultsGridR1.ConfigureWidths(240, 0);

            HexrResultsGridR1.SetData(
                hexrresultsR1VM.Rows,
                currentItem.Data[0]);
        }
        /// <summary>
        /// Clears and re-adds seven result rows: the name in Data[2] and the display pressures
        /// 1104–1106 and 1204–1206 that hexrCalculations3 writes.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            hexrresultsR1VM.Rows.Clear();

            hexrresultsR1VM.AddRow("hexr", 2, AllItems);       // Heat Exchanger Pressure Bubble Tag
            hexrresultsR1VM.AddRow("hexr", 1104, AllItems);    // Shell In Pressure + Unit
            hexrresultsR1VM.AddRow("hexr", 1105, AllItems);    // Shell Out Pressure + Unit
            hexrresultsR1VM.AddRow("hexr", 1106, AllItems);    // Shell Pressure Drop + Unit
            hexrresultsR1VM.AddRow("hexr", 1204, AllItems);    // Tube In Pressure + Unit
            hexrresultsR1VM.AddRow("hexr", 1205, AllItems);    // Tube Out Pressure + Unit
            hexrresultsR1VM.AddRow("hexr", 1206, AllItems);    // Tube Pressure Drop + Unit
        }


        //------------------------

        public void RemoveSigleShape3D(string tag)
        {
            // Matching elements are copied to a list first, because removing from view1.Items
            // while enumerating it would fail. The overlay labels use the tag prefixed with t, l
            // or n.
            foreach (Element3D item in view1.Items.Where(m =>
                m.Tag?.ToString() == tag).ToList())
                view1.Items.Remove(item);
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }
        /// <summary>
        /// Removes everything tagged with the item's name and draws it again. The exchanger body is
        /// drawn only for types starting with "hexr", flange stream labels for any item. An item
        /// with an empty name is skipped.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;
            string tag = item.Data[2];
            RemoveSigleShape3D(tag);

            if (item.Data[1].StartsWith("hexr"))
                Helpers.Shape3DRenderer.RenderHexr(view1, OverlayCanvas, item, AllItems);

            Helpers.Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        //------------------------

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fits the camera when the geometry tab is selected. The fit is queued at Render
            // priority so layout can finish first.
            if (!GeometryTab.IsSelected)
                return;
            Helpers.Shape3DRenderer.AddGroundPaved(view1, null, true);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If the viewport still measures under two pixels, the fit waits for the first
                // SizeChanged instead.
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    view1.SizeChanged += OnView3DSizeChanged;
                    return;
                }

                ZoomFitSingleShape3D("South");
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        /// <summary>
        /// Unsubscribes itself once a usable size arrives, so the deferred fit runs only once.
        /// </summary>
        private void OnView3DSizeChanged(object s, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                return;

            view1.SizeChanged -= OnView3DSizeChanged;
            ZoomFitSingleShape3D("South");
        }
        /// <summary>
        /// Re-renders before fitting, so the bounds come from the current data.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.25)
        {
            if (currentItem?.Data == null || view1 == null) return;
            RerenderSigleShape3D(currentItem);
            OBLELIX.Helpers.Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin);
        }
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        /// <summary>
        /// Remembers the face for the view cube, refits to it, and lets the projection controller
        /// read the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face, margin: 1.25);
            _projectionModeController?.RefreshFromCamera();
        }
        /// <summary>
        /// Switches camera type while keeping position, direction, up vector and clip planes, and
        /// matches the visible size at the look distance. Perspective to orthographic: width = 2 ×
        /// distance × tan(fov / 2) × aspect. Orthographic to perspective reverses it with height =
        /// width / aspect, clamping the field of view to 1–120 degrees. Example: distance 10, fov
        /// 45° and aspect 1.5 give width 12.43, and converting back gives 45° again.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;

            // Sizes below one pixel count as one, so a collapsed viewport still yields a finite
            // aspect.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            switch (view1.Camera)
            {
                case PerspectiveCamera pc when toOrthographic:
                    double persDist = pc.LookDirection.Length;
                    double persFov = pc.FieldOfView * Math.PI / 180.0;
                    double orthoWidth = 2.0 * persDist * Math.Tan(persFov * 0.5) * aspect;

                    view1.Camera = new OrthographicCamera()
                    {
                        Position = pc.Position,
                        LookDirection = pc.LookDirection,
                        UpDirection = pc.UpDirection,
                        Width = Math.Max(orthoWidth, 0.1),
                        NearPlaneDistance = pc.NearPlaneDistance,
                        FarPlaneDistance = pc.FarPlaneDistance
                    };
                    break;

                case OrthographicCamera oc when !toOrthographic:
                    double orthoDist = oc.LookDirection.Length;
                    double orthoH = oc.Width / aspect;
                    double fovDeg = 2.0 * Math.Atan((orthoH * 0.5) / Math.Max(orthoDist, 1e-6))
                                    * 180.0 / Math.PI;

                    view1.Camera = new PerspectiveCamera()
                    {
                        Position = oc.Position,
                        LookDirection = oc.LookDirection,
                        UpDirection = oc.UpDirection,
                        FieldOfView = Math.Max(1.0, Math.Min(120.0, fovDeg)),
                        NearPlaneDistance = oc.NearPlaneDistance,
                        FarPlaneDistance = oc.FarPlaneDistance
                    };
                    break;
            }

            // Runs on every call, including when the camera already had the requested type and was
            // left as it was.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();

            _viewCubeController?.UpdateOrientation();
        }

        //------------------------

        public class InletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the notifying properties. The four ComboValue properties are
            /// plain auto-properties that raise no change event.
            /// </summary>
            private string _value;
            private string _value1;
            private string _value2;
            private string _value3;
            private string _value4;
            private string _value5;
            private string _value6;
            private string _value7;
            private string _value8;
            private string _value9;
            private string _value10;
            private string _value11;
            private string _value12;

            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            public string ComboValue3 { get; set; }
            public string ComboValue4 { get; set; }

            // The stored value carries an "i"/"o" prefix that is not shown
            public string Value
            {
                get
                {
                    // Shows the name without its first character: "iFEED" reads "FEED", a single
                    // character is shown as it is, and null or empty reads as "".
                    if (string.IsNullOrEmpty(_value))
                        return "";
                    return _value.Length > 1 ? _value.Substring(1) : _value;
                }
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public string Value1 { get => _value1; set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } } }
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }
            public string Value3 { get => _value3; set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } } }
            public string Value4 { get => _value4; set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } } }
            public string Value5 { get => _value5; set { if (_value5 != value) { _value5 = value; OnPropertyChanged(nameof(Value5)); } } }
            public string Value6 { get => _value6; set { if (_value6 != value) { _value6 = value; OnPropertyChanged(nameof(Value6)); } } }
            public string Value7 { get => _value7; set { if (_value7 != value) { _value7 = value; OnPropertyChanged(nameof(Value7)); } } }
            public string Value8 { get => _value8; set { if (_value8 != value) { _value8 = value; OnPropertyChanged(nameof(Value8)); } } }
            public string Value9 { get => _value9; set { if (_value9 != value) { _value9 = value; OnPropertyChanged(nameof(Value9)); } } }
            public string Value10 { get => _value10; set { if (_value10 != value) { _value10 = value; OnPropertyChanged(nameof(Value10)); } } }
            public string Value11 { get => _value11; set { if (_value11 != value) { _value11 = value; OnPropertyChanged(nameof(Value11)); } } }
            public string Value12 { get => _value12; set { if (_value12 != value) { _value12 = value; OnPropertyChanged(nameof(Value12)); } } }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            /// <summary>
            /// Same layout as InletNozzleRow; outlet rows are built from slots starting with "o".
            /// </summary>
            private string _value;
            private string _value1;
            private string _value2;
            private string _value3;
            private string _value4;
            private string _value5;
            private string _value6;
            private string _value7;
            private string _value8;
            private string _value9;
            private string _value10;
            private string _value11;
            private string _value12;

            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            public string ComboValue3 { get; set; }
            public string ComboValue4 { get; set; }

            // The stored value carries an "i"/"o" prefix that is not shown
            public string Value
            {
                get
                {
                    if (string.IsNullOrEmpty(_value))
                        return "";
                    return _value.Length > 1 ? _value.Substring(1) : _value;
                }
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public string Value1 { get => _value1; set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } } }
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }
            public string Value3 { get => _value3; set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } } }
            public string Value4 { get => _value4; set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } } }
            public string Value5 { get => _value5; set { if (_value5 != value) { _value5 = value; OnPropertyChanged(nameof(Value5)); } } }
            public string Value6 { get => _value6; set { if (_value6 != value) { _value6 = value; OnPropertyChanged(nameof(Value6)); } } }
            public string Value7 { get => _value7; set { if (_value7 != value) { _value7 = value; OnPropertyChanged(nameof(Value7)); } } }
            public string Value8 { get => _value8; set { if (_value8 != value) { _value8 = value; OnPropertyChanged(nameof(Value8)); } } }
            public string Value9 { get => _value9; set { if (_value9 != value) { _value9 = value; OnPropertyChanged(nameof(Value9)); } } }
            public string Value10 { get => _value10; set { if (_value10 != value) { _value10 = value; OnPropertyChanged(nameof(Value10)); } } }
            public string Value11 { get => _value11; set { if (_value11 != value) { _value11 = value; OnPropertyChanged(nameof(Value11)); } } }
            public string Value12 { get => _value12; set { if (_value12 != value) { _value12 = value; OnPropertyChanged(nameof(Value12)); } } }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Bound as DataContext for the text and combo fields. Most setters raise PropertyChanged
        /// on every assignment. Orientation, type, service types and the KV flags raise it only on
        /// a real change, and a type change also raises the three type-visibility properties.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            private string _service;
            private string _note;
            private string _memo;
            private string _inletshell;
            private string _inlettube;
            private string _pressureunit;
            private string _outletshell;
            private string _outlettube;
            private string _dropshell;
            private string _droptube;
            private string _shellreferpressuredrop;
            private string _shellreferflow;
            private string _tubereferpressuredrop;
            private string _tubereferflow;
            private string _shellkvValue;
            private string _tubekvValue;
            private string _kvunit;
            private string _pressuredropunit;
            private string _volumeflowunit;
            private string _elev;
            private string _elevationunit;
            private string _plotx;
            private string _ploty;
            private string _plotunit;
            private string _diameter;
            private string _reardiameter;
            private string _transitionlength;
            private string _length;
            private string _frontlength;
            private string _rearlength;
            private string _platedepth;
            private string _platewidth;
            private string _plateheight;
            private string _rotation;
            private string _rotationunit;
            private string _sizeunit;
            private bool _shellisKVMode;
            private bool _tubeisKVMode;
            private string _selectedOrientation = "Horizontal";
            private string _selectedType = "Shell and Tube";
            private string _hexrshellservicetype = "<empty>";
            private string _hexrtubeservicetype = "<empty>";

            /// <summary>
            /// These strings are the exact values UpdateNozzleColumnVisibility and the visibility
            /// properties compare against.
            /// </summary>
            public ObservableCollection<string> Orientations { get; } = new() { "Horizontal", "Vertical" };
            public ObservableCollection<string> Types { get; } = new() { "Shell and Tube", "Kettle", "Plate" };

            public string Service { get => _service; set { _service = value; OnPropertyChanged(); } }
            public string Note { get => _note; set { _note = value; OnPropertyChanged(); } }
            public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(); } }
            public string InletPressureShell { get => _inletshell; set { _inletshell = value; OnPropertyChanged(); } }
            public string InletPressureTube { get => _inlettube; set { _inlettube = value; OnPropertyChanged(); } }
            public string PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(); } }
            public string OutletPressureShell { get => _outletshell; set { _outletshell = value; OnPropertyChanged(); } }
            public string OutletPressureTube { get => _outlettube; set { _outlettube = value; OnPropertyChanged(); } }
            public string PressureDropShell { get => _dropshell; set { _dropshell = value; OnPropertyChanged(); } }
            public string PressureDropTube { get => _droptube; set { _droptube = value; OnPropertyChanged(); } }
            public string ShellReferPressureDrop { get => _shellreferpressuredrop; set { _shellreferpressuredrop = value; OnPropertyChanged(); } }
            public string ShellReferFlow { get => _shellreferflow; set { _shellreferflow = value; OnPropertyChanged(); } }
            public string TubeReferPressureDrop { get => _tubereferpressuredrop; set { _tubereferpressuredrop = value; OnPropertyChanged(); } }
            public string TubeReferFlow { get => _tubereferflow; set { _tubereferflow = value; OnPropertyChanged(); } }
            public string ShellKVValue { get => _shellkvValue; set { _shellkvValue = value; OnPropertyChanged(); } }
            public string TubeKVValue { get => _tubekvValue; set { _tubekvValue = value; OnPropertyChanged(); } }
            public string KVUnit { get => _kvunit; set { _kvunit = value; OnPropertyChanged(); } }
            public string PressureDropUnit { get => _pressuredropunit; set { _pressuredropunit = value; OnPropertyChanged(); } }
            public string VolumeFlowUnit { get => _volumeflowunit; set { _volumeflowunit = value; OnPropertyChanged(); } }
            public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(); } }
            public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(); } }
            public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(); } }
            public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(); } }
            public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(); } }
            public string Diameter { get => _diameter; set { _diameter = value; OnPropertyChanged(); } }
            public string RearDiameter { get => _reardiameter; set { _reardiameter = value; OnPropertyChanged(); } }
            public string TransitionLength { get => _transitionlength; set { _transitionlength = value; OnPropertyChanged(); } }
            public string Length { get => _length; set { _length = value; OnPropertyChanged(); } }
            public string FrontLength { get => _frontlength; set { _frontlength = value; OnPropertyChanged(); } }
            public string RearLength { get => _rearlength; set { _rearlength = value; OnPropertyChanged(); } }
            public string PlateDepth { get => _platedepth; set { _platedepth = value; OnPropertyChanged(); } }
            public string PlateWidth { get => _platewidth; set { _platewidth = value; OnPropertyChanged(); } }
            public string PlateHeight { get => _plateheight; set { _plateheight = value; OnPropertyChanged(); } }

            public string SelectedOrientation
            {
                get => _selectedOrientation;
                set
                {
                    if (_selectedOrientation == value) return;
                    _selectedOrientation = value;
                    OnPropertyChanged();
                }
            }

            public string SelectedType
            {
                get => _selectedType;
                set
                {
                    if (_selectedType == value) return;
                    _selectedType = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsSTVisible));
                    OnPropertyChanged(nameof(IsKettleVisible));
                    OnPropertyChanged(nameof(IsPlateVisible));
                }
            }

            public string HexrShellServiceType
            {
                get => _hexrshellservicetype;
                set
                {
                    if (_hexrshellservicetype == value) return;
                    _hexrshellservicetype = value;
                    OnPropertyChanged();
                }
            }

            public string HexrTubeServiceType
            {
                get => _hexrtubeservicetype;
                set
                {
                    if (_hexrtubeservicetype == value) return;
                    _hexrtubeservicetype = value;
                    OnPropertyChanged();
                }
            }

            public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(); } }
            public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(); } }
            public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(); } }

            /// <summary>
            /// Computed from the type, trimmed and compared without regard to case, so " plate"
            /// counts as Plate.
            /// </summary>
            public bool IsSTVisible => string.Equals(_selectedType?.Trim(), "Shell and Tube", StringComparison.OrdinalIgnoreCase);
            public bool IsKettleVisible => string.Equals(_selectedType?.Trim(), "Kettle", StringComparison.OrdinalIgnoreCase);
            public bool IsPlateVisible => string.Equals(_selectedType?.Trim(), "Plate", StringComparison.OrdinalIgnoreCase);

            public bool ShellIsKVMode
            {
                get => _shellisKVMode;
                set
                {
                    if (_shellisKVMode == value) return;
                    _shellisKVMode = value;
                    OnPropertyChanged();
                }
            }

            public bool TubeIsKVMode
            {
                get => _tubeisKVMode;
                set
                {
                    if (_tubeisKVMode == value) return;
                    _tubeisKVMode = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies the calling property's name, so plain OnPropertyChanged()
            /// calls report the right property.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
