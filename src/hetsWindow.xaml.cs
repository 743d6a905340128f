/*
 * Drives an editing window for one heater drawing item whose values all live in the item's string
 * list Data, where most display-unit values have an internal-unit copy 1000 slots higher (997 and
 * 1997, 1101 and 2101). Text-box and grid edits are validated, written into Data, converted by
 * hetsCalculations1 and followed by connector, error and workbook refreshes. hetsRefreshFromData
 * then pulls everything back into the view model, nozzle grids, result grids, status panels and 3D
 * view. Static helpers do unit conversion, the pressure balance and convergence check, and
 * error-code bookkeeping for any heater item, whether its window is open or not.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX
{
    public partial class hetsWindow : Window
    {
        /// <summary>
        /// Shared warning dialog that SaveOtherData hands to its validation helpers as the error
        /// callback.
        /// </summary>
        static void ShowInputError(string m)
        {
            MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Treats null, blank and the literal "&lt;empty&gt;" marker alike; CheckHetsErrors uses it
        /// so that a slot holding "&lt;empty&gt;" counts as missing.
        /// </summary>
        static bool IsEmptyValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        /// <summary>
        /// The item this window edits. Most handlers read and write its Data by fixed index, and
        /// SafeGet pads the list so that an index past the end reads as a default instead of
        /// throwing.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// Every drawing item in the project, used to find connected streams and connectors and
        /// passed on to the recalculation and refresh helpers.
        /// </summary>
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Set by the Enter and Escape branches of NameBox_KeyDown just before they clear focus, so
        /// the LostKeyboardFocus raised by that clear skips its own save; the handler resets it on
        /// first use.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;
        /// <summary>
        /// Bound as DataContext. Its string properties hold the text shown in the pressure, KV,
        /// geometry and note boxes, and the Save methods copy them back into Data after validation.
        /// </summary>
        private PressDropViewModel viewModel;


        /// <summary>
        /// Rows of the inlet nozzle grid, rebuilt by RefreshNozzleRows from Data slots 3 to 22
        /// whose value starts with "i"; the outlet collection below does the same for "o".
        /// </summary>
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }

        /// <summary>
        /// Backs the heater result grid; GridResultsR1Initial sets its columns and
        /// GridResultsR1AddRows fills its rows.
        /// </summary>
        private readonly OBLELIX.Helpers.MatrixViewModel hetsresultsR1VM = new OBLELIX.Helpers.MatrixViewModel();
        private readonly OBLELIX.Helpers.MatrixViewModel hetsresultsR2VM = new OBLELIX.Helpers.MatrixViewModel();

        /// <summary>
        /// Maps a grid cell (row, column) to the Data index it edits. For a nozzle in name slot i,
        /// the six columns map to i, i+940, i+1010, i+920, i+880 and i+840. For example, an inlet
        /// in slot 5 shown as row 0 maps cell (0,2), its height, to Data[1015].
        /// </summary>
        private readonly Dictionary<(int Row, int Col), int> inletNozzleMap = new Dictionary<(int, int), int>();
        private readonly Dictionary<(int Row, int Col), int> outletNozzleMap = new Dictionary<(int, int), int>();

        /// <summary>
        /// Static, so it is shared by every open hetsWindow. While it is true, hetsRefreshFromData
        /// keeps the existing nozzle rows and only reapplies the height read-only state.
        /// CompleteNozzleGridEdit sets it for the length of its recalculation.
        /// </summary>
        public static bool SkipNozzleRefresh = false;
        /// <summary>
        /// Allowed values for the Allocation column. InputGrid_CellEditCommitting rejects other
        /// entries, and only Top and Bottom let the height be fixed from the 3D model.
        /// </summary>
        public static readonly List<string> AllocationOptions1 = new List<string> { "Top", "Bottom", "Front", "Back", "Right", "Left" };

        /// <summary>
        /// Last face chosen by a view button or the view cube; the view-cube controller reads it
        /// back through the getter passed in the constructor.
        /// </summary>
        private string _currentViewFace = "South";
        private Helpers.Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Helpers.Viewport3DCommonHelper.ProjectionModeController _projectionModeController;

        // ===== Camera/Mouse Position Timer — UpdateOrientation() 호출로 Mouse Pos 지속 갱신 =====
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Order matters here. currentItem and AllItems must be set before
        /// RefreshViewModelFromData, whose SafeGet calls read currentItem. The row collections must
        /// exist before InitializeNozzleGrids hands them to the grids. Tag is set to the item so
        /// hetsRefreshFromData can find open heater windows. The 50 ms timer calls
        /// UpdateOrientation about twenty times a second once the view-cube controller exists;
        /// before that, the null-conditional call does nothing.
        /// </summary>
        public hetsWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            this.currentItem = item;
            this.AllItems = AllItems;
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);
            PreviewKeyDown += Window_PreviewKeyDown;
            Helpers.WinHelper.HookSaveForItemWindow(this, currentItem, 120);
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();
            Helpers.WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);

            viewModel = new PressDropViewModel();
            DataContext = viewModel;
            RefreshViewModelFromData(currentItem);
            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();
            InitializeNozzleGrids();
            RefreshNozzleRows();



            GridResultsR1Initial();
            GridResultsR1AddRows();
            // Both stream result sub-grids are bound with the same call, once for items of kind
            // prli and once for prnn; hetsRefreshFromData repeats these calls so they follow
            // connection changes.
            Helpers.ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prli,
                currentItem,
                AllItems,
                "prli",
                true);
            Helpers.ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prnn,
                currentItem,
                AllItems,
                "prnn",
                true);


            // Pressures & Pressure Drop
            TextBoxLockState();

            // Error Status
            AppSettings.LoadErrorMessages();
            // ShowHetsErrorUI only displays the codes already stored in Data[1091] and looks each
            // one up in AppSettings.ErrorMessages; it does not recompute them.
            ShowHetsErrorUI(currentItem);


            // -------------------------------------------------------------
            // 3D Error Status
            ShowHetsRenderingErrorUI(currentItem);

            // View3D
            var controllers = OBLELIX.Helpers.WinHelper.CreateViewCubeAndProjection(
                view1,
                ViewCubeView,
                BtnPerspectiveView,
                BtnOrthographicView,
                () => _currentViewFace,
                face => ApplyFaceView(face),
                () => currentItem,
                438,
                SwitchProjectionKeepCamera
            );
            // The controllers are kept in fields so the camera timer, ApplyFaceView and
            // SwitchProjectionKeepCamera can use them, and are then passed together with the timer
            // to HookDispose3DResources.
            _viewCubeController = controllers.ViewCubeController;
            _projectionModeController = controllers.ProjectionModeController;
            OBLELIX.Helpers.WinHelper.HookDispose3DResources(
                this,
                view1,
                ViewCubeView,
                _viewCubeController,
                _projectionModeController,
                OverlayCanvas,
                _cameraPosTimer);
        }

        // ----------------
        // CURRENT SETTING
        // ----------------
        // Name
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves through NameUpdate and Escape restores Data[2]. Both set
            // skipNextLostKeyboardFocus before ClearFocus, because clearing focus raises
            // NameBox_LostKeyboardFocus at once and that handler would otherwise run its own
            // comparison and save.
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true; // 중복 호출 방지
                NameUpdate();                   // 이름 저장 함수
                Keyboard.ClearFocus();          // 포커스 해제 (LostKeyboardFocus 발생)
                e.Handled = true;               // Enter 키 기본 동작 방지 (중요!)
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;    // 중복 저장 방지
                NameBox.Text = currentItem.Data[2];  // 원래 이름으로 복원
                NameBox.Select(0, 0);                // 텍스트 선택 취소
                Keyboard.ClearFocus();               // 포커스 해제
                e.Handled = true;                    // 기본 Esc 동작 방지
            }
        }

        /// <summary>
        /// Handles leaving the box by Tab or by mouse. The flag check must come first so that a
        /// flag set by Enter or Escape is consumed exactly once. The text is trimmed only for the
        /// comparison; NameUpdate reads the untrimmed text.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return; // 이미 Enter에서 호출했으므로 여기선 무시
            }

            // 이름 변경 여부 체크
            var newName = NameBox.Text?.Trim() ?? "";
            var oldName = currentItem.Data[2];
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return; // 값 같으면 MessageBox 없이 종료

            NameUpdate(); // Tab, 다른 컨트롤 포커스 이동 시만 저장
        }

        /// <summary>
        /// DrawingItem.NameUpdateShape decides whether the rename is accepted across AllItems. When
        /// it returns false, the box is put back to the old name, and nothing in this method
        /// changes Data[2].
        /// </summary>
        private void NameUpdate()
        {
            var newName = NameBox.Text;
            var oldName = currentItem.Data[2];

            bool save = DrawingItem.NameUpdateShape(AllItems, oldName, newName);
            if (!save)
            {
                NameBox.Text = oldName;
                return; // ❗ 먼저 종료
            }
        }


        // Nozzle Height
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            // Only an Allocation change (ComboValue1) recomputes the height; edits to other
            // columns leave the cell's read-only state as it was. A negative row, or one past the
            // current row count, returns at once.
            if (rowIndex < 0) return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count) return;
                var row = InletNozzleRows[rowIndex];
                int nozzleNum = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);

                // ComboValue1 = Allocation, Value2 = Height
                if (changedPropertyName == "ComboValue1")
                {
                    // Top or Bottom with a known flange position gives a fixed height: it is
                    // written to the row, to the mapped Data slot (i+1010), and the cell is
                    // locked. Any other allocation, or Top/Bottom with no 3D position, unlocks the
                    // cell so the user can type a height.
                    string fixedH = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", nozzleNum);
                    if (fixedH != null)
                    {
                        row.Value2 = fixedH;
                        if (inletNozzleMap.TryGetValue((rowIndex, 2), out int dataIndex))
                            currentItem.Data[dataIndex] = fixedH;

                        HetsInletNozzleGrid.SetCellReadOnly(rowIndex, 2, true);
                    }
                    else
                    {
                        HetsInletNozzleGrid.SetCellReadOnly(rowIndex, 2, false);
                    }
                }
            }
            else
            {
                if (rowIndex >= OutletNozzleRows.Count) return;
                var row = OutletNozzleRows[rowIndex];
                int nozzleNum = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);

                if (changedPropertyName == "ComboValue1")
                {
                    string fixedH = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", nozzleNum);
                    if (fixedH != null)
                    {
                        row.Value2 = fixedH;
                        if (outletNozzleMap.TryGetValue((rowIndex, 2), out int dataIndex))
                            currentItem.Data[dataIndex] = fixedH;

                        HetsOutletNozzleGrid.SetCellReadOnly(rowIndex, 2, true);
                    }
                    else
                    {
                        HetsOutletNozzleGrid.SetCellReadOnly(rowIndex, 2, false);
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the rule to every row in both grids. It is used after the rows are rebuilt or
        /// the 3D model is refreshed, because a fixed height depends on both the allocation and the
        /// model.
        /// </summary>
        private void ApplyNozzleHeightRO()
        {
            for (int i = 0; i < InletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(true, i, "ComboValue1");
            for (int i = 0; i < OutletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(false, i, "ComboValue1");
        }

        // 사용자 설정 노즐 높이
        private static string GetFixedNozzleHeight(DrawingItem item, string allocation, int nozzleNumber, bool isHeight2 = false)
        {
            // Returns null for any allocation other than Top or Bottom (compared ignoring case),
            // and also when the model has no flange position for the nozzle. Callers treat null as
            // meaning the height stays user-editable.
            bool isTop = string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase);
            bool isBottom = string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);
            if (!isTop && !isBottom) return null;

            string actual = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);
            if (actual != null) return actual;
            return null;
        }

        // 실제 노즐 높이
        private static string GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            // Returns null when the item has no data, the nozzle number is outside 1..20, or the
            // 3D model gives no flange Y. Otherwise the result is (flangeY − Data[2001]) ×
            // GetA("Level") formatted with G6: flange Y 5.25, bottom 1.0 and factor 1000 give
            // "4250". Data[2001] is the internal elevation that hetsCalculations1 derives from
            // Data[1001], so that conversion must already have run.
            if (item?.Data == null)
                return null;

            // nozzleNumber는 1..20
            // (있으면 쓰고, 없으면 쓰지 말라는 요구사항)
            if (nozzleNumber < 1 || nozzleNumber > 20)
                return null;

            // -----------------------------
            // A) Nozzle flange elevation fetch (3D model)
            // -----------------------------
            double? H = Helpers.Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);
            if (!H.HasValue)
                return null;

            // -----------------------------
            // B) Bottom elevation fetch
            //  - index: 2001
            // -----------------------------
            double B = Utils.CalculationHelper.ToDouble(item.Data[2001]);

            // -----------------------------
            // C) Apply level formula
            // -----------------------------
            return ((H.Value - B) * UnitSettingWindow.GetA("Level")).ToString("G6");
        }

        /// <summary>
        /// Recovers the nozzle number from the Data index of a row's name column. Slots 3..22 map
        /// to nozzles 1..20 by subtracting 2, so a row mapped to slot 7 is nozzle 5. A row missing
        /// from the map, or an index outside that range, gives -1, which
        /// GetActualNozzleFlangeHeightFromBottom rejects.
        /// </summary>
        private static int GetNozzleNumberFromMap(Dictionary<(int Row, int Col), int> map, int rowIndex)
        {
            if (!map.TryGetValue((rowIndex, 0), out int columnIndex))
                return -1;

            int nozzleNumber = columnIndex - 2;
            if (nozzleNumber < 1 || nozzleNumber > 20)
                return -1;

            return nozzleNumber;
        }

        /// <summary>
        /// Reading has side effects. It grows currentItem.Data with empty strings until the index
        /// exists and overwrites a blank slot with the default. For example, with 1000 entries,
        /// SafeGet(1990, "false") appends 991 empty strings and stores "false" at 1990. It always
        /// works on currentItem.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");
            if (string.IsNullOrWhiteSpace(currentItem.Data[index]))
                currentItem.Data[index] = defaultIfEmpty;
            return currentItem.Data[index];
        }

        /// <summary>
        /// Focus first goes to MainTabControl, so a click anywhere moves keyboard focus off a text
        /// box being edited. The walk up the visual tree detects a click inside view1. In that case
        /// focus is given to view1 through the dispatcher at Input priority, so it runs after the
        /// current mouse event has been processed.
        /// </summary>
        private void hetsWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;

            // tab으로 키보드 포커스 복귀
            Keyboard.Focus(MainTabControl);

            DependencyObject cur = src;
            bool clickedViewport = false;
            while (cur != null)
            {
                if (cur == view1) { clickedViewport = true; break; }
                cur = VisualTreeHelper.GetParent(cur);
            }

            if (clickedViewport)
            {
                // Viewport3D 클릭에서도 마우스/휠 바인딩(오른쪽 회전, 휠 줌)이 동작하도록 포커스 지정
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        view1.Focus();
                        Keyboard.Focus(view1);
                    }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Escape closes the window except while a TextBox has focus. Returning early leaves the
        /// key unhandled, so NameBox_KeyDown can still use Escape to restore the name.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (Keyboard.FocusedElement is TextBox) return; // Editor 내부(TextBox)에서는 기본 동작 유지

            e.Handled = true;
            Close();
        }

        // 1. PipeWindow, NozzleWindow

        public static void hetsCalculations1(DrawingItem item)
        {
            // 단위 변환
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            // Converts display-unit inputs to internal units by dividing by the factor from
            // UnitSettingWindow.GetA, writing to the slot 1000 higher; "<empty>" is carried across
            // unchanged. For example, Data[997] = 50 with a Length factor of 1000 stores 0.05 in
            // Data[1997]. hetsApplyUnitChange does the reverse multiplication.
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();

            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();

            // The three pressure inputs are converted twice: into 2101–2103, and into 2104–2106,
            // the working slots that hetsCalculations2 balances and overwrites.
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();

            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();

            // Runs after Data[2001] is set, because the flange height formula subtracts it. It
            // also runs before the loop below, so fixed heights written into 1013+i are converted
            // to 2013+i in the same pass.
            nozzleHeightInput(item);

            // Nozzle Height는 고정 가능한 타입(Top/Bottom)에서만 별도 계산
            // 이 코드는 Nozzle Height variables를 자동 입력하는 코드는 아님. 형상 3D 모델에 대응한 좌표 variable을 입력해 주는 코드인.
            for (int i = 0; i < 20; i++)
            {
                // The four per-nozzle blocks are 20 slots wide. Name slot s (3..22) pairs with
                // s+840, s+880, s+920 and s+1010, so loop index 0 covers name slot 3.
                item.Data[1843 + i] = item.Data[843 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1883 + i] = item.Data[883 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[883 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1923 + i] = item.Data[923 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[923 + i]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2013 + i] = item.Data[1013 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Level")).ToString();
            }

            // The KV value is copied only in KV mode (Data[1109] exactly "True") and without any
            // unit factor; otherwise Data[2107] keeps its previous content.
            if (item.Data[1109] == "True")
            {
                item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : Utils.CalculationHelper.ToDouble(item.Data[1107]).ToString();
            }

            item.Data[2114] = item.Data[1114] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1114]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2115] = item.Data[1115] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1115]) / UnitSettingWindow.GetA("LVflow")).ToString();
        }

        public static void hetsCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            // Snapshots the working pressures before this pass so the change can be measured; an
            // unparseable slot such as "<empty>" becomes NaN.
            double prevIn = double.TryParse(shp.Data[2104], out double inP) ? inP : double.NaN;
            double prevOut = double.TryParse(shp.Data[2105], out double outP) ? outP : double.NaN;
            double prevDrop = double.TryParse(shp.Data[2106], out double dropP) ? dropP : double.NaN;

            // In KV mode the drop in 2106 comes from the connected stream flow, which is why the
            // PD=IN-OUT branch below does not recompute it.
            if (shp.Data[1109] == "True")
            {
                DiffPressCalculation2(shp, allItems);
            }

            // Data[1095] selects which of the three values is derived from the other two, and each
            // branch runs only when both of its inputs are present. For example, PD=IN-OUT with
            // 2104 = 10 and 2105 = 7 sets 2106 to 3, and IN=OUT+PD with 7 and 3 sets 2104 to 10.
            // Any other mode, or a missing input, leaves all three as they are.
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
            {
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

            // After balancing, the same slots are parsed again and compared with the snapshot
            // through GetNormalizedDifference.
            double curIn = double.TryParse(shp.Data[2104], out double inC) ? inC : double.NaN;
            double curOut = double.TryParse(shp.Data[2105], out double outC) ? outC : double.NaN;
            double curDrop = double.TryParse(shp.Data[2106], out double dropC) ? dropC : double.NaN;

            double diffIn = Utils.CalculationHelper.GetNormalizedDifference(curIn, prevIn);
            double diffOut = Utils.CalculationHelper.GetNormalizedDifference(curOut, prevOut);
            double diffDrop = Utils.CalculationHelper.GetNormalizedDifference(curDrop, prevDrop);

            // The tolerance comes from project setting 52 and falls back to 0.001 if it does not
            // parse. All three differences must be below it. A NaN difference fails the
            // comparison, so the item does not count as converged.
            double eps = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out double tmp) ? tmp : 0.001;
            bool converged = diffIn < eps && diffOut < eps && diffDrop < eps;

            // Data[1091] gets a single status code here (converged, not converged, or negative
            // drop), replacing any list CheckHetsErrors stored there. Data[1092] records the
            // largest of the three differences.
            shp.Data[1091] = converged ? "hetsC101" : "hetsX101";
            shp.Data[1092] = Math.Max(Math.Max(diffIn, diffOut), diffDrop).ToString();

            // A negative drop only changes the code once the values have converged; an unconverged
            // item stays hetsX101.
            if (converged && double.TryParse(shp.Data[2106], out double dropOut) && dropOut < 0)
            {
                shp.Data[1091] = "hetsW101";
            }

            // The convergence message is printed only when the application's MainWindow is a
            // MainWindow; otherwise the call is skipped.
            var main = System.Windows.Application.Current.MainWindow as MainWindow;
            main?.PrintConvergenceMessage(shp);
        }

        public static void hetsCalculations3(DrawingItem item)
        {
            // Reverses the 2104–2106 conversion in hetsCalculations1, multiplying the balanced
            // internal pressures back into display slots 1104–1106, which are the rows shown in
            // the result grid.
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
        }

        // 4. OnUnitApply
        public static void hetsApplyUnitChange(DrawingItem item)
        {
            // 단위 설정에 따른 GUI입력값 변환
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            // Rebuilds the display values from the internal copies with the current unit factors,
            // so the numbers shown match the units now selected. For example, 0.05 in Data[1997]
            // with a Length factor of 1000 becomes 50 in Data[997].
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();

            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // For the three pressure inputs, the "<empty>" test is made on the display slot itself
            // rather than on its internal copy, and ToCleanDoubleString15 formats the product.
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : Utils.CalculationHelper.ToCleanDoubleString15(Utils.CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : Utils.CalculationHelper.ToCleanDoubleString15(Utils.CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : Utils.CalculationHelper.ToCleanDoubleString15(Utils.CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa"));

            item.Data[1114] = item.Data[2114] == "<empty>" ? "<empty>" : Utils.CalculationHelper.ToCleanDoubleString15(Utils.CalculationHelper.ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Presa"));
            item.Data[1115] = item.Data[2115] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("LVflow")).ToString();

            for (int i = 0; i < 20; i++)
            {
                item.Data[843 + i] = item.Data[1843 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[883 + i] = item.Data[1883 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1883 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[923 + i] = item.Data[1923 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[1923 + i]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1013 + i] = item.Data[2013 + i] == "<empty>" ? "<empty>" : (Utils.CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Level")).ToString();
            }

        }

        // 6. OnRun - Nozzle Height

        private static readonly Dictionary<int, int> pressdropMap = new Dictionary<int, int>
    {
        { 0, 1101 },   // In-Pressure
        { 1, 1102 },   // Out-Pressure
        { 2, 1103 }    // PressDrop
    };

        /// <summary>
        /// Overwrites the display height 1013+i of each nozzle whose allocation in 943+i gives a
        /// fixed height; other nozzles keep what the user typed. Loop index 0 is nozzle 1, which
        /// matches name slot 3.
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 20; i++)
            {
                int nozzleNum = i + 1;
                string fixedH = GetFixedNozzleHeight(item, item.Data[943 + i] ?? "", nozzleNum);
                if (fixedH != null)
                    item.Data[1013 + i] = fixedH;
            }
        }

        // 7. DiffPressCalculation2
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            // Needs a positive KV in Data[1107]; zero or less leaves 2106 untouched, and
            // CheckHetsErrors reports that case as hetsE102. The connected stream is the first
            // connector whose Data[1] starts with prli or prnn and whose Data[382] equals this
            // item's name.
            double kvForOut = Utils.CalculationHelper.ToDouble(item.Data[1107]);
            if (kvForOut <= 0.0) return;

            var connected = allItems.FirstOrDefault(conn =>
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data.Count > 382 &&
                conn.Data[382] == item.Data[2]);

            // A missing connector, or one whose Data does not reach index 147, leaves 2106
            // untouched.
            if (connected == null || connected.Data.Count <= 147) return;

            // Drop = ((liquid flow Data[131] + vapour flow Data[147]) / KV)² / 98.0665. For
            // example, flows 10 and 0 with KV 5 give (10/5)² / 98.0665 ≈ 0.0408. CalculateKV_Click
            // applies the inverse formula.
            double liquidVolumeFlow = Utils.CalculationHelper.ToDouble(connected.Data[131]);
            double vaporVolumeFlow = Utils.CalculationHelper.ToDouble(connected.Data[147]);
            double diffPress = Math.Pow((liquidVolumeFlow + vaporVolumeFlow) / kvForOut, 2) / 98.0665;
            item.Data[2106] = diffPress.ToString();
        }

        // 8. RefreshFromData
        public void hetsRefreshFromData(DrawingItem item)
        {
            // Reloads the whole window from item. currentItem is replaced first, because
            // RefreshViewModelFromData and the grid builders read currentItem through SafeGet.
            if (item == null || item.Data == null) return;

            currentItem = item;
            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], "hetsRefreshFromData");

            RefreshViewModelFromData(item);

            // 기존 타입 변경/계산 중 그리드 내부에서 재구성된 상태를 다시 덮어쓰지 않도록 분리
            if (SkipNozzleRefresh)
            {
                ApplyNozzleHeightRO();
            }
            else
            {
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();
                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();
                RefreshNozzleRows();
            }

            GridResultsR1Initial();
            GridResultsR1AddRows();

            // 연결 스트림이 변경된 경우에도 서브 그리드를 최신값으로 재구성
            Helpers.ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prli,
                item,
                AllItems,
                "prli",
                true);
            Helpers.ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prnn,
                item,
                AllItems,
                "prnn",
                true);

            // ✅ 단위/표시/연결 상태가 바뀌면 OPEN된 창들도 같이 새로고침
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w is hetsWindow sw && sw.Tag is DrawingItem sItem)
                {
                    sw.TextBoxLockState();
                }
            }

            OBLELIX.Models.LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            // 상태 UI도 최신 반영
            AppSettings.LoadErrorMessages();
            // The status panels and the single-shape 3D render are refreshed last, so they reflect
            // the recalculated data.
            ShowHetsErrorUI(item);
            ShowHetsRenderingErrorUI(item);
            RerenderSigleShape3D(item);
        }

        private void RefreshNozzleRows()
        {

            // Scans slots 3..22 twice, once for names starting with lowercase "i" and once for
            // "o", so rows keep slot order within each grid. For example, slots 3 = "iA", 4 = "oB"
            // and 5 = "iC" give inlet rows 0 and 1 for slots 3 and 5, and outlet row 0 for slot 4.
            // Every read goes through SafeGet, which stores "-" into any blank slot it touches.
            int inletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string value = SafeGet(i, "-");

                if (!string.IsNullOrEmpty(value) && value.StartsWith("i")) // Inlet
                {
                    InletNozzleRows.Add(new InletNozzleRow
                    {
                        Value = value,                         // 첫 컬럼
                        ComboValue1 = SafeGet(i + 940, "-"),    // 방향
                        Value2 = SafeGet(i + 1010, "-"),         // 높이
                        Value3 = SafeGet(i + 920, "-"),          // 깊이
                        Value4 = SafeGet(i + 880, "-"),          // 너비
                        Value5 = SafeGet(i + 840, "-"),          // 길이
                    });

                    inletNozzleMap[(inletRow, 0)] = i;            // Value
                    inletNozzleMap[(inletRow, 1)] = i + 940;        // ComboValue1
                    inletNozzleMap[(inletRow, 2)] = i + 1010;      // Value2
                    inletNozzleMap[(inletRow, 3)] = i + 920;      // Value3
                    inletNozzleMap[(inletRow, 4)] = i + 880;      // Value4
                    inletNozzleMap[(inletRow, 5)] = i + 840;      // Value5
                    inletRow++;
                }
            }

            int outletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string value = SafeGet(i, "-");

                if (!string.IsNullOrEmpty(value) && value.StartsWith("o")) // Outlet
                {
                    OutletNozzleRows.Add(new OutletNozzleRow
                    {
                        Value = value,
                        ComboValue1 = SafeGet(i + 940, "-"),
                        Value2 = SafeGet(i + 1010, "-"),
                        Value3 = SafeGet(i + 920, "-"),
                        Value4 = SafeGet(i + 880, "-"),
                        Value5 = SafeGet(i + 840, "-"),
                    });

                    outletNozzleMap[(outletRow, 0)] = i;
                    outletNozzleMap[(outletRow, 1)] = i + 940;
                    outletNozzleMap[(outletRow, 2)] = i + 1010;
                    outletNozzleMap[(outletRow, 3)] = i + 920;
                    outletNozzleMap[(outletRow, 4)] = i + 880;
                    outletNozzleMap[(outletRow, 5)] = i + 840;
                    outletRow++;
                }
            }


            // Headers are set again on each rebuild so the unit label from project setting 1017 is
            // current.
            HetsInletNozzleGrid.SetColumnHeader(0, "Stream Name", null);
            HetsInletNozzleGrid.SetColumnHeader(1, "Allocation", null);
            HetsInletNozzleGrid.SetColumnHeader(2, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from heater bottom.");
            HetsInletNozzleGrid.SetColumnHeader(3, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsInletNozzleGrid.SetColumnHeader(4, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsInletNozzleGrid.SetColumnHeader(5, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsInletNozzleGrid.SetRows(InletNozzleRows);

            HetsOutletNozzleGrid.SetColumnHeader(0, "Stream Name", null);
            HetsOutletNozzleGrid.SetColumnHeader(1, "Allocation", null);
            HetsOutletNozzleGrid.SetColumnHeader(2, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from heater bottom.");
            HetsOutletNozzleGrid.SetColumnHeader(3, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsOutletNozzleGrid.SetColumnHeader(4, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsOutletNozzleGrid.SetColumnHeader(5, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            HetsOutletNozzleGrid.SetRows(OutletNozzleRows);

            // Runs after SetRows so the grid already has the cells whose read-only state it sets.
            ApplyNozzleHeightRO();
        }

        // ----------------
        // Refresh ViewModel From Data
        // ----------------
        private void RefreshViewModelFromData(DrawingItem item)
        {
            // SafeGet reads currentItem, not item, so callers must already have set currentItem to
            // item, as the constructor and hetsRefreshFromData do.
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201, "-");
            viewModel.Note = SafeGet(202, "-");
            viewModel.Memo = SafeGet(203, "-");
            viewModel.InletPressure = SafeGet(1101, "-");
            viewModel.OutletPressure = SafeGet(1102, "-");
            viewModel.PressureDrop = SafeGet(1103, "-");
            viewModel.ReferPressureDrop = SafeGet(1114, "-");
            viewModel.KVValue = SafeGet(1107, "-");
            viewModel.ReferFlow = SafeGet(1115, "-");

            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.VolumeFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];

            //   DataContext 라디오바인딩 대신, Type 콤보박스에 들어있는 DrawingItem.Data[991] 값을 보고 초기 콤보박스에 들어있는 것을 auto 선택시킨다.
            RefreshTypeComboBoxFromItem(item, false);
            // ── VM HetsType 은 SelectionChanged 이벤트로 현재 값 복사
            viewModel.HetsType = Helpers.WinHelper.NormalizeCriteriaType(item.Data[991]);
            // The check box handler stores lowercase "true" or "false", and the value is read
            // ignoring case; a blank slot is filled with "false".
            ExcludeDesignCriteriaCheckBox.IsChecked = string.Equals(SafeGet(1990, "false"), "true", StringComparison.OrdinalIgnoreCase);

            viewModel.Rotation = SafeGet(996, "-");

            // Geometry
            viewModel.PlotX = SafeGet(997, "-");
            viewModel.PlotY = SafeGet(998, "-");
            viewModel.HetsDepth = SafeGet(981, "-");
            viewModel.HetsWidth = SafeGet(982, "-");
            viewModel.HetsHeight = SafeGet(983, "-");
            viewModel.Elevation = SafeGet(1001, "-");
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];

            // The KV and rotation units are fixed labels, unlike the other units, which come from
            // project settings.
            viewModel.KVUnit = "m3/hr·√kPa";
            viewModel.RotationUnit = "º";

            // KV-Bypass UI
            viewModel.IsKVMode = string.Equals(SafeGet(1109, "False"), "True", StringComparison.OrdinalIgnoreCase);
            // KV mode (Data[1109] equal to "True" in any case) makes the KV box editable;
            // otherwise it is read-only and disabled.
            if (viewModel.IsKVMode)
            {
                KVBox.IsReadOnly = false;
                KVBox.IsEnabled = true;
                KVBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
            if (!viewModel.IsKVMode)
            {
                KVBox.IsReadOnly = true;
                KVBox.IsEnabled = false;
                KVBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

        }

        /// <summary>
        /// True only while the combo box is being synced from data, so the SelectionChanged that
        /// the sync raises is not treated as a user choice.
        /// </summary>
        private bool _isLoadingTypeComboBox = false;

        private void RefreshTypeComboBoxFromItem(DrawingItem item, bool markDirtyIfChanged)
        {
            // finally clears the flag even if the sync throws; if it stayed set, every later user
            // selection would be ignored.
            _isLoadingTypeComboBox = true;
            try
            {
                OBLELIX.Helpers.WinHelper.SyncHetsTypeComboBoxFromData(item, TypeComboBox, markDirtyIfChanged, $"HeaterTypeComboBox Sync ({item?.Data?[2]})");
            }
            finally
            {
                _isLoadingTypeComboBox = false;
            }
        }

        /// <summary>
        /// Ignored during a programmatic sync and when there is no item. If
        /// SaveHetsTypeFromComboBox returns false, the handler stops before the view model,
        /// workbook and main grid are refreshed.
        /// </summary>
        private void CriteriaComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingTypeComboBox) return;
            if (currentItem?.Data == null) return;
            if (!OBLELIX.Helpers.WinHelper.SaveHetsTypeFromComboBox(currentItem, TypeComboBox, $"TypeComboBox_SelectionChanged ({currentItem.Data[2]})")) return;

            // ── VM도 DrawingItem.Data[991]로 갱신
            viewModel.HetsType = Helpers.WinHelper.NormalizeCriteriaType(currentItem.Data[991]);

            // ── 문서 전체 새로고침
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            (System.Windows.Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        /// <summary>
        /// Re-syncs the selection from Data[991] each time the list opens, with markDirtyIfChanged
        /// set to true.
        /// </summary>
        private void CriteriaComboBox_DropDownOpened(object sender, EventArgs e)
        {
            RefreshTypeComboBoxFromItem(currentItem, true);
        }

        /// <summary>
        /// Refreshes the workbook row and the main grid after the popup closes, whether or not the
        /// selection changed.
        /// </summary>
        private void CriteriaComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (currentItem?.Data == null) return;

            // Match Heater_Type; refresh immediately after the popup closes.
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            (System.Windows.Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        private void ExcludeDesignCriteriaCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (currentItem?.Data == null) return;
            // Writes lowercase "true" or "false" into Data[1990] and marks the project dirty; no
            // recalculation follows.
            currentItem.Data[1990] = ExcludeDesignCriteriaCheckBox.IsChecked == true ? "true" : "false";
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Helpers.WinHelper.MarkDirty($"Heater Design Criteria exclusion changed ({currentItem.Data[2]})");
        }


        // ===== TextBox 적용 범위 =====
        //
        // [적용 대상]
        // - Service, Pressure, ΔP, KV, Elevation, Location, Size, Rotation
        //
        // [공통 동작 방식]
        // - 마우스
        //   1. PreviewMouseDown
        //      - 포커스가 없을 때만 첫 클릭에서 SelectAll

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            OBLELIX.Helpers.TextBoxHelper.HandleMouseDown(sender, e);
        }

        //   2. GotKeyboardFocus
        //      - 키보드 focus 진입 시 SelectAll

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OBLELIX.Helpers.TextBoxHelper.HandleSelectAll(sender);
        }


        // []과 Pressure, DP
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control, and leaving the box runs TextBox_LostFocus,
            // which does the save.
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Skips the save when the trimmed text equals the stored display value. Only the three
        /// pressure boxes have a stored value to compare with; for any other sender the comparison
        /// is against an empty string, so only a blank box skips the save. A sender that is not a
        /// TextBox always saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;

            if (tb != null)
            {
                // 값 변경 없으면 저장 스킵
                var newValue = tb.Text?.Trim() ?? "";
                string oldValue = ""; // ← 기존 DrawingItem 저장값

                switch (tb.Name)
                {
                    case "InletPressureBox": oldValue = currentItem.Data[1101]; break;
                    case "OutletPressureBox": oldValue = currentItem.Data[1102]; break;
                    case "PressureDropBox": oldValue = currentItem.Data[1103]; break;
                }

                if (newValue == (oldValue ?? ""))
                    return;
            }

            SavePressuresData();
        }

        // (Geometry, etc)
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Applies the same skip rule to the rotation, location, elevation, size, KV and reference
        /// boxes, which save through SaveOtherData.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;

            if (tb != null)
            {
                // 값 변경 없으면 저장 스킵
                var newValue = tb.Text?.Trim() ?? "";
                string oldValue = ""; // ← 기존 DrawingItem 저장값

                switch (tb.Name)
                {
                    case "RotationBox": oldValue = currentItem.Data[996]; break;
                    case "PlotXBox": oldValue = currentItem.Data[997]; break;
                    case "PlotYBox": oldValue = currentItem.Data[998]; break;
                    case "ElevationBox": oldValue = currentItem.Data[1001]; break;
                    case "HetsDepth": oldValue = currentItem.Data[981]; break;
                    case "HetsWidth": oldValue = currentItem.Data[982]; break;
                    case "HetsHeight": oldValue = currentItem.Data[983]; break;
                    case "KVBox": oldValue = currentItem.Data[1107]; break;
                    case "ReferPressureDropBox": oldValue = currentItem.Data[1114]; break;
                    case "ReferFlowBox": oldValue = currentItem.Data[1115]; break;
                }

                if (newValue == (oldValue ?? ""))
                    return;
            }

            SaveOtherData();
        }

        // (Name, Service, etc)
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Applies the same skip rule to the Service, Note and Memo boxes, which save through
        /// SaveMinorData without numeric validation.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;

            if (tb != null)
            {
                // 값 변경 없으면 저장 스킵
                var newValue = tb.Text?.Trim() ?? "";
                string oldValue = ""; // ← 기존 DrawingItem 저장값

                switch (tb.Name)
                {
                    case "ServiceBox": oldValue = currentItem.Data[201]; break;
                    case "NoteBox": oldValue = currentItem.Data[202]; break;
                    case "MemoBox": oldValue = currentItem.Data[203]; break;
                }

                if (newValue == (oldValue ?? ""))
                    return;
            }

            SaveMinorData();
        }

        private void SavePressuresData()
        {
            // Warn shows the same dialog as ShowInputError. V passes each view-model value to
            // NumericOrEmpty together with the slot index, a SafeGet-based reader for that slot
            // and Warn.
            void Warn(string m) { MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning); }

            string V(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2), Warn);

            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem, "SavePressuresData");

            // 1) GUI입력값 설정
            viewModel.InletPressure = V(viewModel.InletPressure, 1101, "InletPressure");
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, "OutletPressure");
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, "PressureDrop");

            // 2) Data[i]에 저장
            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;

            // Order matters. The entry flags in SavePressuresStatus are taken from the stored
            // 1101–1103, hetsCalculations1 then converts those values into 2101–2106, and only
            // after that are connector directions and workbook lock grids refreshed from the
            // updated item.
            SavePressuresStatus(currentItem);

            // 3) 계산(내부 단위 환산 포함)
            hetsCalculations1(currentItem);

            // 4) 연관 Connector 계산 방향 설정
            var lineCal = new OBLELIX.Models.LineCalculation();
            lineCal.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 4.5) EquipmentWorkbook 시트별 PressGrid 잠금 상태(Inlet/Outlet = LOCK_*) 갱신
            //      - 이 시트에서 Pressures를 수정하면 Data[1096]/[1097]이 바뀌어서 PressGrid 편집 잠금(IN/OUT 셀)에 즉시 반영되지 않던 이슈 해결
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // 5) GUI입력값 재계산: Nozzle Height logic까지 즉시 반영
            hetsRefreshFromData(currentItem);

            Helpers.WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");
        }

        public void SavePressuresStatus(DrawingItem currentItem)
        {
            // Records which pressure inputs the user supplied. The drop flag is "<empty>" only
            // when the drop is empty and Data[1109] equals "false" ignoring case. In KV mode, or
            // with any other text in 1109, it reads PRESSDROP_ENTERED even when no drop was typed.
            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1100] =
                (IsEmpty(currentItem.Data[1103]) && string.Equals(currentItem.Data[1109], "false", StringComparison.OrdinalIgnoreCase))
                    ? "<empty>" : "PRESSDROP_ENTERED";
        }

        private void SaveOtherData()
        {
            // V1, V2 and V3 call NumericOrEmpty, NumericPositiveOrEmpty and NumericBetween; each
            // reports through ShowInputError and is given SafeGet to read the stored slot.
            string V1(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, (int idx2) => SafeGet(idx2), ShowInputError);
            string V2(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(value, idx, label, (int id2) => SafeGet(id2), ShowInputError);
            string V3(string v, int idx, string label, double min, double max) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, (int id) => SafeGet(id), min, max, ShowInputError);

            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow.LogAutoCaller(currentItem, "SaveOtherData");

            // Plot limits come from project settings 501 and 502: PlotX is checked against 0..x
            // and PlotY against 0..y.
            double x = Utils.CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double y = Utils.CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.Elevation = V1(viewModel.Elevation, 1001, "Elevation");
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0.0, x);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0.0, y);
            viewModel.HetsDepth = V2(viewModel.HetsDepth, 981, "Heater Depth");
            viewModel.HetsWidth = V2(viewModel.HetsWidth, 982, "Heater Width");
            viewModel.HetsHeight = V2(viewModel.HetsHeight, 983, "Heater Height");
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");

            viewModel.KVValue = V2(viewModel.KVValue, 1107, "KV Value");
            viewModel.ReferPressureDrop = V2(viewModel.ReferPressureDrop, 1114, "Reference Pressure Drop");
            viewModel.ReferFlow = V2(viewModel.ReferFlow, 1115, "Reference Flow");

            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[981] = viewModel.HetsDepth;
            currentItem.Data[982] = viewModel.HetsWidth;
            currentItem.Data[983] = viewModel.HetsHeight;
            currentItem.Data[1001] = viewModel.Elevation;

            currentItem.Data[1107] = viewModel.KVValue;
            currentItem.Data[1114] = viewModel.ReferPressureDrop;
            currentItem.Data[1115] = viewModel.ReferFlow;

            var lineCal = new OBLELIX.Models.LineCalculation();
            // hetsCalculations1 runs on both sides of RefreshShape3D. The first pass updates the
            // internal slots before the refresh. The second recomputes them after it, including
            // the fixed Top/Bottom nozzle heights taken from GetNozzleFlangeY.
            hetsCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            hetsCalculations1(currentItem);
            lineCal.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]); // shp.name
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);
            Helpers.WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }

        private void SaveMinorData()
        {
            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow.LogAutoCaller(currentItem, "SaveMinorData");

            double x = Utils.CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double y = Utils.CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // Service, Note and Memo are copied from the view model as typed; none of them feeds a
            // formula in this window, so no recalculation follows.
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]); // shp.name
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);
            Helpers.WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Enables or locks the inlet, outlet and drop boxes from the lock codes in Data[1096] and
        /// Data[1097]. The 1097 switch runs second, so where both slots match a case, its result
        /// wins: 1096 = LOCK_IN with 1097 = LOCK_PD leaves only the drop box locked. If neither
        /// slot matches a case and they are not both "&lt;empty&gt;", the boxes keep their previous
        /// state.
        /// </summary>
        private void TextBoxLockState()
        {
            void Lock(TextBox tb)
            {
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            void Unlock(TextBox tb)
            {
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            // Inlet/Outlet 잠금 정보 없음 => 모두 입력 가능
            if (currentItem.Data[1096] == "<empty>" && currentItem.Data[1097] == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            // Inlet
            switch (currentItem.Data[1096])
            {
                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_OUT":
                    Lock(OutletPressureBox);
                    Unlock(InletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_PD":
                    Lock(PressureDropBox);
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    break;
            }

            // Outlet
            switch (currentItem.Data[1097])
            {
                case "LOCK_ALL":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_OUT_PD":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_PD":
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_IN_OUT":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_OUT":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_IN_PD":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
            }

            // KVCheckBox true => PressureDrop 잠김
            if (currentItem.Data[1109] == "True")
            {
                Lock(PressureDropBox);
            }

            // KVCheckBox is disabled when KV mode is off and a drop has been entered. It is
            // enabled when KV mode is off with no drop flag, or when KV mode is on with a drop
            // flag. With KV mode on and no drop flag, it is left as it was.
            if (currentItem.Data[1109] != "True")
            {
                if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
                {
                    KVCheckBox.IsEnabled = false;
                }
            }
            if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
            {
                if (currentItem.Data[1109] == "True")
                {
                    KVCheckBox.IsEnabled = true;
                }
            }
            if (currentItem.Data[1100] != "PRESSDROP" &&
                currentItem.Data[1100] != "PRESSDROP_ENTERED" &&
                currentItem.Data[1109] != "True")
            {
                KVCheckBox.IsEnabled = true;
            }
        }












        // ===== Error Code 기준 =====
        // hetsR101 : hetsC101, hetsE101, ... 이외
        // hetsC101: Converged
        // hetsW101 : Negative PD 
        // hetsN101 : No Connection
        // hetsE101 : Unknown Connection Direction
        // hetsE102 : KV = 0 Error
        // hetsE200 ~ hetsE299 : Geometry errors (e.g., Overlap)
        // hetsX101 : No Converged or Inisufficient input

        // 1. Error Code
        // hetsX101의 원인을 나타냄
        public static void CheckHetsErrors(DrawingItem item)
        {
            // Rebuilds the code list in Data[1091] from scratch after padding and clearing the
            // slot. For example, names "iA" and "oB", mode PD=IN-OUT in 1095, 1109 not "True" and
            // an empty 1090 give "hetsR101". With "E201" in 1090 instead, the result is
            // "hetsE201".
            if (item == null)
                return;
            while (item.Data.Count <= 1091)
                item.Data.Add("");
            item.Data[1091] = "";

            var errorCodes = new List<string>();

            // Nozzle 없음 또는 Inlet/Outlet 중 한쪽만 존재
            var nozzleDirs = Enumerable.Range(3, 20)
                     .Select(i => Jdx(i))
                     .Where(s => !IsEmptyValue(s))
                     .Select(s => s.Trim())
                     .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                     .Where(c => c == 'i' || c == 'o')
                     .ToList();
            if (nozzleDirs.Count == 0 || nozzleDirs.All(c => c == 'i') || nozzleDirs.All(c => c == 'o'))
                errorCodes.Add("hetsN101");

            // Connector 측에서 전달된 오류
            if (!IsEmptyValue(item.Data[1090]))
                errorCodes.Add("hets" + item.Data[1090]);

            // E101
            if (IsEmptyValue(Jdx(1095)))
                errorCodes.Add("hetsE101");

            // E102
            var kvStr = Jdx(1107);
            // In KV mode the KV text must parse to a number above zero. "True" is compared exactly
            // here, so other casings do not count as KV mode for this check.
            if (Jdx(1109) == "True" &&
                (IsEmptyValue(kvStr) || !double.TryParse(kvStr, out var kv) || kv <= 0.0))
                errorCodes.Add("hetsE102");

            // hetsR101 is stored only when no other code applies.
            if (errorCodes.Count == 0)
            {
                errorCodes.Add("hetsR101");
            }

            // 2. Store Errors
            item.Data[1091] = string.Join(",", errorCodes);
            // ApplyHetsState uses only the first code, so the order in which codes are added
            // decides the item's state.
            ApplyHetsState(item);


            // Local reader that returns "" for an index past the end and trims the value; unlike
            // SafeGet, it never grows Data.
            string Jdx(int index)
            {
                if (index >= item.Data.Count) return "";
                return item.Data[index]?.Trim() ?? "";
            }
        }

        /// <summary>
        /// Does nothing unless item is the one this window shows. Each code is looked up in
        /// AppSettings.ErrorMessages, whose comma-separated value holds a description, a
        /// background, a foreground, a fourth field used by ApplyHetsState, and an optional status
        /// message.
        /// </summary>
        public void ShowHetsErrorUI(DrawingItem item)
        {
            if (currentItem != item) return;

            // Splitting drops empty entries, so an empty slot counts as no codes.
            var codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length > 0)
            {
                var errorDescriptionList = new List<string>();
                string statusMessage = null;
                Brush statusBgColor = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusForeground = Brushes.Black;

                // Every known code adds a description line, but the colours and message come only
                // from entries matching the first code. Unknown codes, and entries with fewer than
                // three fields, are skipped. If BrushConverter rejects a colour string, the
                // exception is swallowed and the values not yet replaced keep their defaults.
                foreach (var code in codes)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(code, out var fullInfo))
                    {
                        var parts = fullInfo.Split(',');
                        if (parts.Length >= 3)
                        {
                            errorDescriptionList.Add("• " + parts[0].Trim());
                            if (code == codes[0])
                            {
                                try
                                {
                                    statusBgColor = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusForeground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    statusMessage = parts.Length >= 5 ? parts[4].Trim() : statusMessage;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", errorDescriptionList);
                StatusTextBlock.Text = statusMessage;
                StatusTextBlock.Background = statusBgColor;
                StatusTextBlock.Foreground = statusForeground;
            }
            else
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }

            // Also applies the state and redraws the shape in the main window, as CheckHetsErrors
            // does.
            ApplyHetsState(item);
        }

        // 2. Error 3D Code
        public void ShowHetsRenderingErrorUI(DrawingItem item)
        {
            // The 3D code list is read from slot 439 for SHP items and from slot 533 for CON
            // items; any other item type returns without touching the 3D panel. A Data list too
            // short for the slot reads as no codes.
            var type = item?.Data?[0] ?? "";
            var codeString =
                type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ? (item.Data.Count > 439 ? item.Data[439] ?? "" : "") :
                type.StartsWith("CON", StringComparison.OrdinalIgnoreCase) ? (item.Data.Count > 533 ? item.Data[533] ?? "" : "") :
                null;

            if (codeString == null) return;

            var errorCodes = string.IsNullOrWhiteSpace(codeString) || codeString == "<empty>"
                ? Array.Empty<string>()
                : codeString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (errorCodes.Length > 0)
            {
                var errorDescriptionList = new List<string>();
                string statusMessage = null;
                Brush statusBgColor = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusForeground = Brushes.Black;

                // Follows the same lookup rules as ShowHetsErrorUI, but against
                // AppSettings.ErrorMessages3D. For an SHP item, a code ending in W101 also lists
                // the colliding items read from Data[441].
                foreach (var code in errorCodes)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(code, out var fullInfo))
                    {
                        var parts = fullInfo.Split(',');
                        if (parts.Length >= 3)
                        {
                            string errorText = "• " + parts[0].Trim();

                            // W101 = AABB 충돌 : 어느 컴포넌트와 충돌했는지 표기
                            if (type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                                && code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                var crashTags = GetShapeAabbCrashItemTags(item);
                                if (crashTags.Count > 0)
                                    errorText += "\n  → Collision item : " + string.Join(", ", crashTags);
                            }

                            errorDescriptionList.Add(errorText);

                            if (code == errorCodes[0])
                            {
                                try
                                {
                                    statusBgColor = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusForeground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    statusMessage = parts.Length >= 5 ? parts[4].Trim() : statusMessage;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", errorDescriptionList);
                Status3DTextBlock.Text = statusMessage;
                Status3DTextBlock.Background = statusBgColor;
                Status3DTextBlock.Foreground = statusForeground;
            }
            else
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
            }
        }

        /// <summary>
        /// SHP Data[441]에서 충돌 상대 아이템 태그 목록을 추출 (W101 설명 표시용).
        /// JSON 문자열 또는 쉼표 구분으로 저장된 형식을 모두 파싱.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            // For example, the JSON array ["B","a","A"] gives ["a","B"] after case-insensitive
            // de-duplication and sorting. Text that is not a JSON string array, such as B, a,
            // falls back to the comma split with the same clean-up.
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            var raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                return list?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList() ?? new List<string>();
            }
            catch
            {
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            }
        }

        /// <summary>
        /// Copies the fourth field of the first code's message entry into Data[122] and asks the
        /// main window to redraw the shape by name. An empty code list returns before the redraw;
        /// an unknown first code leaves Data[122] unchanged but still redraws.
        /// </summary>
        public static void ApplyHetsState(DrawingItem item)
        {
            if (item == null) return;

            var codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length == 0) return;

            if (AppSettings.ErrorMessages.TryGetValue(codes[0], out var fullInfo))
            {
                var parts = fullInfo.Split(',');
                if (parts.Length >= 4)
                {
                    item.Data[122] = parts[3].Trim();
                }
            }

            var main = System.Windows.Application.Current.MainWindow as MainWindow;
            main?.DrawShapeByName(item.Data[2]);
        }

        private void DesignBasisSets_Click(object sender, RoutedEventArgs e)
        {
            // Reuses an open design set window instead of opening a second one: it is switched to
            // the heater tab, restored if minimized, and activated. A new window is owned by the
            // main window.
            var existing = Application.Current.Windows.OfType<designSetWindow>().FirstOrDefault();
            if (existing != null)
            {
                existing.SelectHetsDesignTab();
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                existing.Focus();
                return;
            }

            designSetWindow designWindow = new designSetWindow(AllItems)
            {
                Owner = Application.Current.MainWindow
            };
            designWindow.SelectHetsDesignTab();
            designWindow.Show();
        }

        private void KVCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // 1) GUI입력값 설정
            if (KVCheckBox.IsChecked == true && currentItem != null)
            {
                // Checking turns KV mode on and marks the drop as entered, since the drop will
                // then come from KV. Unchecking turns KV mode off and sets the drop flag from the
                // box text; the flag is "<empty>" only when the text is exactly that marker.
                currentItem.Data[1109] = "True";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "False";
                currentItem.Data[1100] = PressureDropBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
            }

            // 2) 연관 Connector 재계산
            var lineCal = new OBLELIX.Models.LineCalculation();
            lineCal.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 3) Design Basis refresh
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
        }

        // KV값 계산
        private void CalculateKV_Click(object sender, RoutedEventArgs e)
        {
            // 기준 압력강하(Data[2114])와 기준 유량(Data[2115])으로 KV 계산
            // KV = Q / SQRT(diffPress * 98.0665)
            // 결과는 Data[1107]에 저장

            double diffPress = Utils.CalculationHelper.ToDouble(currentItem.Data[2114]);
            // The inputs are the internal reference drop 2114 and flow 2115; a zero or negative
            // value leaves KV unchanged. For example, drop 1 and flow 10 give 10 / √98.0665 ≈
            // 1.0098, and DiffPressCalculation2 fed flow 10 with that KV returns a drop of about
            // 1.
            if (diffPress <= 0.0) return;
            double flow = Utils.CalculationHelper.ToDouble(currentItem.Data[2115]);
            if (flow <= 0.0) return;

            double diffPress2 = diffPress * 98.0665;
            double kv = flow / Math.Pow(diffPress2, 0.5);
            // The result goes to display slot 1107 with no unit factor applied; 1107 is also the
            // slot DiffPressCalculation2 reads.
            currentItem.Data[1107] = kv.ToString();

            viewModel.KVValue = SafeGet(1107, "-");

            // 통합 체크
            var lineCal = new OBLELIX.Models.LineCalculation();
            lineCal.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]); // shp.name
        }

        /// <summary>
        /// Heater (SHP) 현재 연결상태를 읽어:
        /// 연결된 Stream(PRLI/PRNN)의 Name 목록을 반환한다.
        /// (읽기 전용: 인입/인출 여부, 연결여부 읽기 용도)
        /// </summary>
        private System.Collections.Generic.List<string> GetConnectedStreamNames()
        {
            // 1) Heater에 있는 Inlet/Outlet Name(i###/o###) 수집 (Name만, 인입/인출은 안 봄)
            var tags = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // Name slots are stripped of their first letter, so "iFeed" and "oFeed" both give the
            // tag "Feed"; single-letter values add nothing. Streams whose kind starts with prli or
            // prnn, and whose Data[2] name is in the tag set, are returned as their Data[0] ids,
            // sorted by name.
            for (int i = 3; i <= 22; i++)
            {
                if (currentItem.Data.Count <= i) continue;
                var v = currentItem.Data[i]?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(v) || v == "<empty>") continue;

                if (v.StartsWith("i", System.StringComparison.OrdinalIgnoreCase) ||
                    v.StartsWith("o", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (v.Length > 1) tags.Add(v.Substring(1));
                }
            }

            // 2) AllItems 중 prli/prnn 중 Data[2]가 tags에 포함되면 채택
            var names = AllItems
                .Where(x =>
                    x.Data.Count > 2 &&
                    (x.Data[1].StartsWith("prli", System.StringComparison.OrdinalIgnoreCase) ||
                     x.Data[1].StartsWith("prnn", System.StringComparison.OrdinalIgnoreCase)) &&
                    tags.Contains(x.Data[2]))
                .OrderBy(x => x.Data[2], System.StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Data[0])
                .ToList();

            return names;
        }

        // === InletOutletGrid=== 
        private void InitializeNozzleGrids()
        {
            // Both grids share the same three handlers, which tell the grids apart by sender.
            // SetData receives the row collections, so those collections must already exist.
            HetsInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            HetsInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            HetsInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            HetsOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            HetsOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            HetsOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            HetsInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            HetsOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// Writes the new cell text straight into the mapped Data slot; a cell without a map entry
        /// is not stored. Combo edits re-evaluate the height lock for that row. A single edit
        /// completes at once, while a bulk edit waits for BulkEditCompleted, so the recalculation
        /// runs once for the whole batch.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object sender, Helpers.ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int Row, int Col), int> map;

            if (ReferenceEquals(sender, HetsInletNozzleGrid))
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (ReferenceEquals(sender, HetsOutletNozzleGrid))
            {
                isInlet = false;
                map = outletNozzleMap;
            }
            else
            {
                return;
            }

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int itemDataIndex))
            {
                currentItem.Data[itemDataIndex] = e.NewValue;
            }

            // Allocation(ComboValue1) 변경 시 Height 고정/읽기전용 재계산
            if (e.Column.EditorType == OBLELIX.Helpers.ShapeWinGridType.ComboBox)
            {
                ApplyNozzleHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            if (!e.IsBulkEdit)
                CompleteNozzleGridEdit();
        }

        private void NozzleGrid_BulkEditCompleted(object sender, Helpers.ShapeWinGridBulkEditEventArgs e)
        {
            // An empty batch does nothing.
            if (e.Cells.Count == 0) return;
            CompleteNozzleGridEdit();
        }

        /// <summary>
        /// Sets the shared SkipNozzleRefresh during the recalculation, so any hetsRefreshFromData
        /// reached through these calls keeps the grid rows in place. finally restores the previous
        /// value rather than false, which keeps nested calls correct. hetsCalculations1 again runs
        /// on both sides of RefreshShape3D, so fixed heights follow the refreshed model.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            bool previousSkip = SkipNozzleRefresh;
            SkipNozzleRefresh = true;
            try
            {
                var lineCal = new OBLELIX.Models.LineCalculation();
                hetsCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                hetsCalculations1(currentItem);
                ApplyNozzleHeightRO();
                lineCal.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                OBLELIX.Models.LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                OBLELIX.Helpers.WinHelper.MarkDirty($"NozzleGrid edit ({currentItem.Data[2]})");
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]); // shp.name
            }
            finally
            {
                SkipNozzleRefresh = previousSkip;
            }
        }

        /// <summary>
        /// Column order must match the map built by RefreshNozzleRows: 0 name, 1 allocation, 2
        /// height, 3 depth, 4 width, 5 length. Only the name column is read-only, and only the
        /// allocation column uses a combo box.
        /// </summary>
        private OBLELIX.Helpers.ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new OBLELIX.Helpers.ShapeWinGridColumn[]
            {
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Stream Name",
                    PropertyName = "Value",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue1",
                    Width = 80,
                    EditorType = OBLELIX.Helpers.ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value2",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from heater bottom."
                },
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value3",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value4",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },
                new OBLELIX.Helpers.ShapeWinGridColumn
                {
                    Header = "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value5",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                }
            };
        }

        /// <summary>
        /// Rejects non-numeric text in numeric columns but lets blank text and "&lt;empty&gt;"
        /// through; double.TryParse uses the current culture. A combo value outside ItemsSource is
        /// rejected unless it is unchanged or "&lt;empty&gt;".
        /// </summary>
        private void InputGrid_CellEditCommitting(object sender, Helpers.ShapeWinGridCellEditEventArgs e)
        {
            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue) &&
                e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (e.Column.EditorType == OBLELIX.Helpers.ShapeWinGridType.ComboBox &&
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

        private void GridResultsR1Initial()
        {
            OBLELIX.Helpers.GridCatalogDefaults.EnsureLoaded();
            hetsresultsR1VM.SetColumns(AllItems, "hets");
            HetsResultsGridR1.ConfigureWidths(240, 0);
            HetsResultsGridR1.SetData(hetsresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        private void GridResultsR1AddRows()
        {
            // Rows are cleared first so repeated refreshes do not stack duplicates. The rows show
            // the name (slot 2) and the display pressures 1104–1106 produced by hetsCalculations3.
            hetsresultsR1VM.Rows.Clear();
            hetsresultsR1VM.AddRow("hets", 2, AllItems);
            hetsresultsR1VM.AddRow("hets", 1104, AllItems);
            hetsresultsR1VM.AddRow("hets", 1105, AllItems);
            hetsresultsR1VM.AddRow("hets", 1106, AllItems);
        }

        // (1) 3D View에서 기존 그림을 삭제하는 코드
        public void RemoveSigleShape3D(string tag)
        {
            // 1) HelixToolkit 모델 제거
            foreach (var m in view1.Items.Where(m => m.Tag?.ToString() == tag).ToList())
                view1.Items.Remove(m);

            // 2) Overlay 라벨 제거
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            // Labels tied to a shape are found by its name with a t, l or n prefix. All three
            // kinds are removed, along with the models whose Tag equals the name.
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Helpers.Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        // (2) 3D View에 재렌더링 (데이터 변경 후 Draw Shape 3D 클릭 시 특정 그림 새로고침)
        public void RerenderSigleShape3D(DrawingItem item)
        {
            // Removes and then redraws by name, so an item without a name is skipped. The body is
            // drawn only when Data[1] starts with "hets"; the flange stream labels are added in
            // either case.
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;
            string targetTag = item.Data[2];

            RemoveSigleShape3D(targetTag);

            // 3) Render (SHP + CON 자동)
            if (item.Data[1].StartsWith("hets"))
            {
                Helpers.Shape3DRenderer.RenderHets(view1, OverlayCanvas, item, AllItems, true);
            }
            // Flange stream names (top/tail) near nozzles
            Helpers.Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);

        }

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when the geometry tab is selected. The zoom is queued at Render priority
            // so it runs after layout. If the viewport is still under 2 pixels in either
            // dimension, the zoom waits for SizeChanged instead.
            if (!GeometryTab.IsSelected) return;

            // (1) Render ground
            Helpers.Shape3DRenderer.AddGroundPaved(view1, null, true);

            // (2) Layout pass가 끝난 뒤 줌핏 (Render 순서 변경 금지)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    view1.SizeChanged += View1_SizeChangedZoomFit;
                }
                else
                {
                    ZoomFitSingleShape3D("South");
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Unsubscribes itself at the first usable size, so the zoom happens once.
        /// </summary>
        private void View1_SizeChangedZoomFit(object s, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= View1_SizeChangedZoomFit;
                ZoomFitSingleShape3D("South");
            }
        }

        /// <summary>
        /// Redraws the shape before fitting so the bounds include the latest geometry; the margin
        /// of 1.12 is passed through to Shape3DZoomHelper.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.12)
        {
            if (currentItem?.Data == null || view1 == null) return;

            RerenderSigleShape3D(currentItem);
            Helpers.Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin);
        }

        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        /// <summary>
        /// Stores the face first, because the view cube reads it, then fits the view and refreshes
        /// the projection controller from the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps the camera type while keeping position, direction and clip planes. Perspective to
        /// orthographic sets Width = 2·d·tan(fov/2)·aspect, where d is the look-direction length: d
        /// 10, fov 60° and aspect 1.5 give ≈ 17.32. The reverse divides the width by aspect and
        /// takes fov = 2·atan(h/2/d), so 17.32 returns to 60°. Each side counts as at least 1 pixel
        /// for the aspect, width is at least 0.1, and fov is clamped to 1..120.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null)
                return;

            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            if (view1.Camera is PerspectiveCamera pc && toOrthographic)
            {
                double dist = pc.LookDirection.Length;
                double vFov = pc.FieldOfView * Math.PI / 180.0;
                double viewHeight = 2 * dist * Math.Tan(vFov * 0.5);
                double viewWidth = viewHeight * aspect;

                view1.Camera = new OrthographicCamera
                {
                    Position = pc.Position,
                    LookDirection = pc.LookDirection,
                    UpDirection = pc.UpDirection,
                    Width = Math.Max(viewWidth, 0.1),
                    NearPlaneDistance = pc.NearPlaneDistance,
                    FarPlaneDistance = pc.FarPlaneDistance
                };
            }
            else if (view1.Camera is OrthographicCamera oc && !toOrthographic)
            {
                double dist = oc.LookDirection.Length;
                double viewWidth = oc.Width / aspect;
                double fovRad = 2 * Math.Atan((viewWidth * 0.5) / Math.Max(dist, 1e-6));
                double fovDeg = fovRad * 180.0 / Math.PI;

                view1.Camera = new PerspectiveCamera
                {
                    Position = oc.Position,
                    LookDirection = oc.LookDirection,
                    UpDirection = oc.UpDirection,
                    FieldOfView = Math.Max(1, Math.Min(120, fovDeg)),
                    NearPlaneDistance = oc.NearPlaneDistance,
                    FarPlaneDistance = oc.FarPlaneDistance
                };
            }

            // These lines also run when the camera already has the requested type; then the camera
            // is unchanged, but field-of-view changes are still turned off and the render and view
            // cube are refreshed.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }

        /// <summary>
        /// Row model for the inlet grid. Value stores the full slot text but returns it without its
        /// first letter, so "iFeed" shows as "Feed"; one-letter text is returned as is. ComboValue1
        /// raises no change notification, unlike the other values.
        /// </summary>
        public class InletNozzleRow : OBLELIX.Helpers.IGridEditableRow, System.ComponentModel.INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
            private string _value2;
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }
            private string _value3;
            public string Value3 { get => _value3; set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } } }
            private string _value4;
            public string Value4 { get => _value4; set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } } }
            private string _value5;
            public string Value5 { get => _value5; set { if (_value5 != value) { _value5 = value; OnPropertyChanged(nameof(Value5)); } } }
            private string _value;
            public string Value { get => string.IsNullOrEmpty(_value) ? "" : _value.Length <= 1 ? _value : _value.Substring(1); set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Has the same layout as InletNozzleRow and serves the outlet grid, where the stripped
        /// letter is "o".
        /// </summary>
        public class OutletNozzleRow : OBLELIX.Helpers.IGridEditableRow, System.ComponentModel.INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
            private string _value2;
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }
            private string _value3;
            public string Value3 { get => _value3; set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } } }
            private string _value4;
            public string Value4 { get => _value4; set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } } }
            private string _value5;
            public string Value5 { get => _value5; set { if (_value5 != value) { _value5 = value; OnPropertyChanged(nameof(Value5)); } } }
            private string _value;
            public string Value { get => string.IsNullOrEmpty(_value) ? "" : _value.Length <= 1 ? _value : _value.Substring(1); set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        // ViewModel for the pressure/pressure drop controls
        public class PressDropViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Holds the text of each bound box. Most setters raise PropertyChanged on every
            /// assignment, even when the value is unchanged; IsKVMode and HetsType raise it only on
            /// change.
            /// </summary>
            private string _service;
            private string _note;
            private string _memo;

            private string _inlet;
            private string _pressureunit;
            private string _outlet;
            private string _drop;

            private string _referpressuredrop;
            private string _referflow;

            private string _pressuredropunit;
            private string _volumeflowunit;

            private string _kvValue;
            private string _kvunit;

            private string _elev;
            private string _elevationunit;

            private string _plotx;
            private string _ploty;
            private string _plotunit;

            private string _hetsdepth;
            private string _hetswidth;
            private string _hetsheight;

            private bool _isKVMode;

            private string _rotation;

            private string _rotationunit;
            private string _sizeunit;

            /// <summary>
            /// HetsType starts as "&lt;empty&gt;" until RefreshViewModelFromData or the type combo
            /// handler stores the normalised Data[991] value in it.
            /// </summary>
            private string _hetxtype = "<empty>";

            public string Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }
            public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }
            public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }

            public string InletPressure { get => _inlet; set { _inlet = value; OnPropertyChanged(nameof(InletPressure)); } }
            public string PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); } }
            public string OutletPressure { get => _outlet; set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); } }
            public string PressureDrop { get => _drop; set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); } }

            public string ReferPressureDrop { get => _referpressuredrop; set { _referpressuredrop = value; OnPropertyChanged(nameof(ReferPressureDrop)); } }
            public string ReferFlow { get => _referflow; set { _referflow = value; OnPropertyChanged(nameof(ReferFlow)); } }

            public string PressureDropUnit { get => _pressuredropunit; set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); } }
            public string VolumeFlowUnit { get => _volumeflowunit; set { _volumeflowunit = value; OnPropertyChanged(nameof(VolumeFlowUnit)); } }

            public string KVValue { get => _kvValue; set { _kvValue = value; OnPropertyChanged(nameof(KVValue)); } }
            public string KVUnit { get => _kvunit; set { _kvunit = value; OnPropertyChanged(nameof(KVUnit)); } }

            public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }
            public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }

            public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }
            public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }
            public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }

            public string HetsDepth { get => _hetsdepth; set { _hetsdepth = value; OnPropertyChanged(nameof(HetsDepth)); } }
            public string HetsWidth { get => _hetswidth; set { _hetswidth = value; OnPropertyChanged(nameof(HetsWidth)); } }
            public string HetsHeight { get => _hetsheight; set { _hetsheight = value; OnPropertyChanged(nameof(HetsHeight)); } }

            public bool IsKVMode { get => _isKVMode; set { if (_isKVMode != value) { _isKVMode = value; OnPropertyChanged(nameof(IsKVMode)); } } }
            public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }

            public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }
            public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }

            public string HetsType
            {
                get => _hetxtype;
                set { if (_hetxtype != value) { _hetxtype = value; OnPropertyChanged(nameof(HetsType)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
