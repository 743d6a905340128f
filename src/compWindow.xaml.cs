/*
 * Runs an editor window for one drawing item. The constructor links the item's string Data list to
 * a view model, nozzle grids, a curve grid, result grids and a 3D viewport with view cube and
 * projection controls, then lets WinHelper handle saving and disposal. Renames go from the NameBox
 * handlers to DrawingItem.NameUpdateShape, and a shared flag stops the focus-loss handler from
 * repeating an Enter or Escape action. A nozzle row set to Top or Bottom can get its height from
 * the 3D flange position and become read-only. compCalculations1 converts entered Data slots into
 * base-unit copies 1000 slots higher.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OBLELIX
{
    /// <summary>
    /// Interaction logic for compWindow.xaml
    /// </summary>
    public partial class compWindow : Window
    {
        /// <summary>
        /// The item being edited. Its Data list is indexed by fixed slot numbers and is written in
        /// place by the methods below.
        /// </summary>
        private DrawingItem currentItem;
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Set by NameBox_KeyDown just before Keyboard.ClearFocus, so the LostKeyboardFocus event
        /// that ClearFocus raises is skipped once instead of acting on the name a second time.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;
        private PressDropViewModel viewModel;

        private readonly MatrixViewModel compresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel compresultsR2VM = new MatrixViewModel();

        /// <summary>
        /// Maps a (grid row, column) cell to a Data slot. Column 0 gives the nozzle number through
        /// GetNozzleNumberFromMap, and column 2 is where a fixed nozzle height is written back.
        /// </summary>
        private readonly Dictionary<(int row, int col), int> inletNozzleMap = new();
        private readonly Dictionary<(int row, int col), int> outletNozzleMap = new();
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }
        private double xViewSize = 500.00, yViewSize = 1000.00;
        private double xAbsMin = 0, xAbsMax = 0, yAbsMin = 0, yAbsMax = 0;

        private bool _updatingFromAxis = false;
        private bool _updatingFromScroll = false;

        private Viewport3DCommonHelper.ViewCubeController? _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController? _projectionModeController;

        public compWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();

            currentItem = item;
            this.AllItems = AllItems;

            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);
            this.PreviewKeyDown += Window_PreviewKeyDown;

            WinHelper.HookSaveForItemWindow(this, currentItem);

            // The field initializer that creates _cameraPosTimer runs before this constructor
            // body, so the timer exists here. Every 50 ms it refreshes the view cube orientation,
            // and until the controller is assigned further down, the null-conditional call does
            // nothing.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, _) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);

            viewModel = new PressDropViewModel();
            // The view model is filled from the item before it becomes the DataContext, so
            // bindings start from the item's values.
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();
            InitializeNozzleGrids();
            RefreshNozzleRows();

            LoadCurveDataFromCurrentItem();

            var setButtonMap = new Dictionary<(int row, int col), int>();
            for (int i = 0; i < viewModel.CurveRows.Count; i++)
            {
                // Curve row i is tied to slots 1210+i, 1220+i and 1230+i, which are the same bases
                // compCalculations1 uses for flow and head.
                setButtonMap.Add((i, 0), 1210 + i);
                setButtonMap.Add((i, 1), 1220 + i);
                setButtonMap.Add((i, 2), 1230 + i);
            }
            InitializeCurveGrid();

            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);

            // Unit labels come from the global user settings and are placed in the curve grid's
            // two column headers below.
            viewModel.VolFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1011];
            viewModel.HeadUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            CompDataGrid.SetColumnHeader(0, "Vol. Flow [" + viewModel.VolFlowUnit + "]");
            CompDataGrid.SetColumnHeader(1, "Head [" + viewModel.HeadUnit + "]");

            CurveWindow_Loaded();
            TextBoxLockState();

            AppSettings.LoadErrorMessages();
            ShowCompErrorUI(currentItem);
            ShowCompRenderingErrorUI(currentItem);

            (_viewCubeController, _projectionModeController) = WinHelper.CreateViewCubeAndProjection(
                view1, ViewCubeView,
                BtnPerspectiveView, BtnOrthographicView,
                getCurrentFace: () => _currentViewFace,
                applyFaceView: ApplyFaceView,
                getCurrentItem: () => currentItem,
                orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera,
                logTag: "ProjectionModeController_Click");

            WinHelper.HookDispose3DResources(this, view1, ViewCubeView, _viewCubeController, _projectionModeController, OverlayCanvas, _cameraPosTimer, "effectsManager");
        }
        /// <summary>
        /// Returned through the getCurrentFace lambda passed to the view cube setup, so the first
        /// view is the South face.
        /// </summary>
        private string _currentViewFace = "South";
        private readonly DispatcherTimer _cameraPosTimer = new DispatcherTimer();

        /// <summary>
        /// Enter commits the typed name and Escape restores the stored name from Data[2]. Both then
        /// clear focus and mark the key handled.
        /// </summary>
        private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;

                NameUpdate();

                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;

                NameBox.Text = currentItem.Data[2];
                // Moves the caret to the start and clears any selection left by the edit.
                NameBox.Select(0, 0);

                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            // The text is trimmed before the ordinal comparison, so "Pump " against a stored
            // "Pump" counts as unchanged and no rename happens.
            string currentName = NameBox.Text?.Trim() ?? "";
            string originalName = currentItem.Data[2];

            if (string.Equals(currentName, originalName, StringComparison.Ordinal))
            {
                return;
            }

            NameUpdate();
        }
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string originalName = currentItem.Data[2];

            // When NameUpdateShape reports failure, the box goes back to the original name. On
            // success nothing else happens here.
            if (!DrawingItem.NameUpdateShape(AllItems, originalName, newName) == true)
            {
                NameBox.Text = originalName;
                return;
            }
        }
        /// <summary>
        /// Reacts only to a ComboValue1 change on a row inside the collection. If a fixed height
        /// exists, it goes to the row's Value2 and to the Data slot mapped at column 2, and the
        /// height cell is locked. Otherwise the height cell is unlocked for manual entry.
        /// </summary>
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            if (rowIndex < 0) return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count) return;
                var selectedRow = InletNozzleRows[rowIndex];
                int nozzleNumber = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);

                if (changedPropertyName == nameof(InletNozzleRow.ComboValue1))
                {
                    var fixedHeight = GetFixedNozzleHeight(currentItem, selectedRow.ComboValue1 ?? "", nozzleNumber);
                    if (fixedHeight != null)
                    {
                        selectedRow.Value2 = fixedHeight;

                        if (inletNozzleMap.TryGetValue((rowIndex, 2), out var dataIdx))
                            currentItem.Data[dataIdx] = fixedHeight;

                        CompInletNozzleGrid.SetCellReadOnly(rowIndex, 2, true);
                    }
                    else
                    {
                        CompInletNozzleGrid.SetCellReadOnly(rowIndex, 2, false);
                    }
                }
            }
            else
            {
                if (rowIndex >= OutletNozzleRows.Count) return;
                var selectedRow = OutletNozzleRows[rowIndex];
                int nozzleNumber = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);

                if (changedPropertyName == nameof(OutletNozzleRow.ComboValue1))
                {
                    var fixedHeight = GetFixedNozzleHeight(currentItem, selectedRow.ComboValue1 ?? "", nozzleNumber);
                    if (fixedHeight != null)
                    {
                        selectedRow.Value2 = fixedHeight;

                        if (outletNozzleMap.TryGetValue((rowIndex, 2), out var dataIdx))
                            currentItem.Data[dataIdx] = fixedHeight;

                        CompOutletNozzleGrid.SetCellReadOnly(rowIndex, 2, true);
                    }
                    else
                    {
                        CompOutletNozzleGrid.SetCellReadOnly(rowIndex, 2, false);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the per-row logic for every inlet and outlet row as if each allocation combo had
        /// just changed, so lock states and fixed heights are recomputed together.
        /// </summary>
        private void ApplyNozzleHeightRO()
        {
            for (int i = 0; i < InletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(true, i, nameof(InletNozzleRow.ComboValue1));

            for (int i = 0; i < OutletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(false, i, nameof(OutletNozzleRow.ComboValue1));
        }
        /// <summary>
        /// Matching is case-insensitive, so "top" counts as Top. Top and Bottom both use the same
        /// flange-height lookup, and any other allocation returns null, which leaves the height
        /// cell editable.
        /// </summary>
        private static string? GetFixedNozzleHeight(DrawingItem item, string allocation, int nozzleNumber, bool isHeight2 = false)
        {
            bool isTop = string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase);
            bool isBottom = string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);

            if (!isTop && !isBottom) return null;

            var actualHeight = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);
            if (actualHeight != null) return actualHeight;

            return null;
        }
        /// <summary>
        /// Only nozzles 1 to 20 are accepted. The result is the renderer's flange Y minus the
        /// bottom Y in Data[2001], scaled by the Level factor and formatted with six significant
        /// digits. Example: flange 3.5, bottom 1.0 and factor 1000 give "2500".
        /// </summary>
        private static string? GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            if (item?.Data == null) return null;
            if (nozzleNumber < 1 || nozzleNumber > 20) return null;

            var actualFlange = Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);
            if (!actualFlange.HasValue) return null;
            var bottomY = CalculationHelper.ToDouble(item.Data[2001]);
            // Convert to display value
            return ((actualFlange.Value - bottomY) * UnitSettingWindow.GetA("Level")).ToString("G6");
        }
        /// <summary>
        /// The nozzle number is the column-0 Data slot minus 2, so slot 5 means nozzle 3. A missing
        /// cell or a number outside 1 to 20 gives -1, which the height lookup rejects with null.
        /// </summary>
        private static int GetNozzleNumberFromMap(Dictionary<(int row, int col), int> map, int rowIndex)
        {
            if (!map.TryGetValue((rowIndex, 0), out var dataIdx)) return -1;
            var nozzleNumber = dataIdx - 2;
            if (nozzleNumber < 1 || nozzleNumber > 20) return -1;
            return nozzleNumber;
        }
        /// <summary>
        /// Pads Data with empty strings until the index exists. For example, a Count of 10 and
        /// index 12 add three entries. A blank or whitespace value is then replaced by the default
        /// and stored back.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index) currentItem.Data.Add("");

            if (!string.IsNullOrWhiteSpace(currentItem.Data[index])) return currentItem.Data[index];

            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        /// <summary>
        /// Every click first moves focus to the tab control. The loop then walks up the visual tree
        /// from the clicked element to see whether it sits inside view1.
        /// </summary>
        private void compWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;

            // 항상 MainTabControl에 포커스를 먼저 잡음 (텍스트박스 포커스 해제)
            Keyboard.Focus(MainTabControl);

            // 클릭된 곳이 Viewport3DX(HelixToolkit 3D 뷰)면 그쪽으로 포커스 넘기기
            DependencyObject p = src;
            bool isView1 = false;
            while (p != null)
            {
                if (ReferenceEquals(p, view1))
                {
                    isView1 = true;
                    break;
                }
                p = VisualTreeHelper.GetParent(p);
            }

            if (isView1)
            {
                // 한 프레임 뒤에 view1에 포커스 주기 (포커스 충돌 방지)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// PreviewKeyDown tunnels before NameBox_KeyDown, so the early return for a focused TextBox
        /// lets Escape reach the name box without closing the window.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;

            var focusedElement = System.Windows.Input.Keyboard.FocusedElement;

            // TextBox에 포커스가 있을 때는 ESC를 TextBox에 양보
            if (focusedElement is TextBox)
                return;

            e.Handled = true;
            this.Close();
        }
        /// <summary>
        /// Every conversion keeps the exact string "&lt;empty&gt;" as it is. Any other value is
        /// parsed, divided by the unit factor of its category and stored 1000 slots higher.
        /// Example: Data[997] "2.5" with a Length factor of 1000 becomes "0.0025" in Data[1997].
        /// </summary>
        public static void compCalculations1(DrawingItem item)
        {
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();        
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            // Slots 2104 to 2106 read from 1101 to 1103, the same sources as 2101 to 2103.
            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1107]) / UnitSettingWindow.GetA("Elevation")).ToString();

            nozzleHeightInput(item);
            // Covers 20 nozzles in four blocks, all using the Level factor. For example, i = 0
            // converts 843 into 1843 and i = 19 converts 862 into 1862.
            for (int i = 0; i < 20; i++)
            {
                item.Data[1843 + i] = item.Data[843 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1883 + i] = item.Data[883 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[883 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1923 + i] = item.Data[923 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[923 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2013 + i] = item.Data[1013 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Level")).ToString();
            }

            // Data[1109] selects a mode. "Head" recomputes 2107 from 1107, and any value other
            // than Head or Curve recomputes 2106 from 1103.
            if (item.Data[1109] == "Head")
            {
                item.Data[2107] = (item.Data[1107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1107]) / UnitSettingWindow.GetA("Elevation")).ToString());
            }
            if (item.Data[1109] != "Head" && item.Data[1109] != "Curve")
            {
                item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            }
            // This slot is only parsed and formatted again, with no unit factor applied.
            item.Data[2124] = item.Data[1124] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[1124]).ToString();
            // Converts ten curve points: slots 1210 to 1219 with the GVflow factor and 1220 to
            // 1229 with the Elevation factor. These are the slots the constructor pairs with the
            // curve grid's Vol. Flow and Head columns.
            for (int i = 0; i < 10; i++)
            {
                item.Data[2210 + i] = item.Data[1210 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1210 + i]) / UnitSettingWindow.GetA("GVflow")).ToString();
                item.Data[2220 + i] = item.Data[1220 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1220 + i]) / UnitSettingWindow.GetA("Elevation")).ToString();
            }
            // Two more GVflow slots and two more Elevation slots are converted with the same
            // "<empty>" rule.
            item.Data[2240] = item.Data[1240] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1240]) / UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[2241] = item.Data[1241] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1241]) / UnitSettingWindow.GetA("GVflow")).ToString();
            item.Data[2242] = item.Data[1242] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1242]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2243] = item.Data[1243] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1243]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }
    }
}
