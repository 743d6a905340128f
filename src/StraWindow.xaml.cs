/*
 * Edits one drawing item whose settings are stored as strings in its indexed Data list, and shows
 * them through PressDropViewModel, result grids and a 3D viewport. Text boxes save when they lose
 * focus. Each entry is validated and written to its display-unit slot, straCalculations1 converts
 * it into base slots mostly 1000 higher, and then connector calculations, workbook refreshes and
 * straRefreshFromData re-read and redraw. The static straCalculations2 applies the chosen pressure
 * relation or a KV-based drop, copies values from the two connectors named after the item, and
 * records convergence codes; straCalculations3 and straApplyUnitChange convert base slots back to
 * display units. CheckStraErrors writes comma-separated status codes into Data[1091], which
 * ShowStraErrorUI and ApplyStraState look up in AppSettings.ErrorMessages to colour the status bar
 * and the drawn shape. A view cube, projection switching and a 50 ms timer keep the 3D camera
 * controls in step.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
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
    public partial class straWindow : Window
    {
        // 当前编辑的对象
        private DrawingItem currentItem;

        // 所有项目
        private List<DrawingItem> AllItems;

        // 是否跳过下一个 LostKeyboardFocus(处理回车立即保存)
        private bool skipNextLostKeyboardFocus = false;

        // ViewModel(WPF 数据绑定)
        private PressDropViewModel viewModel;

        // stra 结果 grid 使用
        private readonly MatrixViewModel straresultsR1VM = new();

        private readonly MatrixViewModel straresultsR2VM = new();

        /// <summary>
        /// Both controllers come from WinHelper.CreateViewCubeAndProjection near the end of the
        /// constructor, so they are null until then; every use goes through ?. for that reason.
        /// </summary>
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        /// <summary>
        /// Face the view cube reports as current, read through the getCurrentFace callback and
        /// replaced by ApplyFaceView; "South" matches the face used by the first zoom-to-fit on the
        /// Geometry tab.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms (about 20 times a second) to re-sync the view cube with the camera; it
        /// is handed to HookDispose3DResources along with the viewport objects.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new();

        /// <summary>
        /// 构造函数
        /// </summary>
        public straWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            // Must run first: every named control used below (NameBox, KVBox, view1, the grids) is
            // created here.
            InitializeComponent();

            currentItem = item;
            this.AllItems = AllItems;

            // The Tag holds the edited item; straRefreshFromData finds other open editors of this
            // kind by checking that their Tag is a DrawingItem.
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);

            // 全局按键事件
            PreviewKeyDown += Window_PreviewKeyDown;
            WinHelper.HookSaveForItemWindow(this, currentItem);
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, _) =>
            {
                // The timer starts before the view cube controller is assigned further down, so
                // early ticks find it null and do nothing.
                _viewCubeController?.UpdateOrientation();
            };
            _cameraPosTimer.Start();
            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1, null);

            // WPF 数据绑定
            viewModel = new PressDropViewModel();
            // Fills the view model before it becomes the DataContext, so bindings show loaded
            // values from the start; through SafeGet this also pads Data and writes defaults into
            // blank slots of the item.
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            // grid results init
            GridResultsR1Initial();
            // GridResultsR1Initial sets the columns and binds the row collection; AddRows then
            // clears and fills that same collection, so the two calls must stay in this order.
            GridResultsR1AddRows();

            // stream results grid bind
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);

            // Runs after the view model is filled because it reads lock slots that SafeGet may
            // have just padded, and it sets the pressure boxes' read-only state and styles.
            TextBoxLockState();

            // The error tables must be loaded before ShowStraErrorUI, which looks each status code
            // up in AppSettings.ErrorMessages.
            AppSettings.LoadErrorMessages();
            ShowStraErrorUI(currentItem);
            ShowStraRenderingErrorUI(currentItem);
            // The callbacks let the view cube read the current face, change faces through
            // ApplyFaceView, and switch projection through SwitchProjectionKeepCamera while
            // keeping the camera position.
            var vcController = WinHelper.CreateViewCubeAndProjection(
            view1,
            ViewCubeView,
            BtnPerspectiveView,
            BtnOrthographicView,
            getCurrentFace: () => _currentViewFace,
            applyFaceView: ApplyFaceView,
            getCurrentItem: () => currentItem,
            orthoDataIndex: 438,
            switchProjection: SwitchProjectionKeepCamera,
            logTag: "ProjectionModeController_Click"
            );

            _viewCubeController = vcController.ViewCube;
            _projectionModeController = vcController.Projection;

            // Registers cleanup of the viewport, view cube, overlay and timer together so they are
            // released with the window.
            WinHelper.HookDispose3DResources(
            this,
            view1,
            ViewCubeView,
            _viewCubeController,
            _projectionModeController,
            OverlayCanvas,
            _cameraPosTimer,
            "effectsManager"
            );
        }

        /// <summary>
        /// Name 输入框按键事件 - 回车时保存
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves at once; the flag makes the LostKeyboardFocus raised by ClearFocus
            // return early, so NameUpdate does not run a second time.
            if (e.Key == Key.Enter)
            {
                // 标记跳过下一个 LostKeyboardFocus，防止重复调用
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape restores the stored name from Data[2]; the flag stops the following
                // focus-loss handler from treating the restored text as an edit.
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Name 输入框失去焦点事件
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // 如果已由按键处理，跳过
            if (skipNextLostKeyboardFocus)
            {
                // The flag is consumed here, so only the one focus loss caused by Enter or Escape
                // is skipped and later ones save normally.
                skipNextLostKeyboardFocus = false;
                return;
            }

            // Compares the trimmed text with the stored name using ordinal comparison, so a
            // case-only change such as "ab" to "AB" still counts as an edit.
            var currentText = NameBox.Text?.Trim() ?? "";
            var originalName = currentItem.Data[2];

            // 只有当值改变时才保存
            if (!string.Equals(currentText, originalName, StringComparison.Ordinal))
            {
                NameUpdate();
            }
        }

        /// <summary>
        /// 名称更新 - 调用公共方法
        /// </summary>
        private void NameUpdate()
        {
            string? newName = NameBox.Text;
            string? oldName = currentItem.Data[2];

            // Renaming goes through DrawingItem.NameUpdateShape with the full item list, because
            // connectors refer to this item by its name (Data[381] and Data[382] are matched
            // against Data[2] elsewhere in this window).
            bool success = DrawingItem.NameUpdateShape(AllItems, oldName, newName);
            if (!success)
            {
                // A rejected rename puts the old name back in the box; Data[2] is left as
                // NameUpdateShape left it.
                NameBox.Text = oldName;
            }
        }

        /// <summary>
        /// 安全获取字段 (若不存在则返回默认值)
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            // Checked before padding: a slot that is past the end or holds only whitespace counts
            // as having no value.
            bool hasValue = index < currentItem.Data.Count &&
                            !string.IsNullOrWhiteSpace(currentItem.Data[index]);

            // Reading has side effects. With Data.Count at 1000 and index 1101, blank entries are
            // appended until Count is 1102, slot 1101 becomes "-" (or the given default), and that
            // default is what is returned and kept in Data.
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            currentItem.Data[index] = hasValue ? currentItem.Data[index] : defaultIfEmpty;

            return currentItem.Data[index];
        }

        /// <summary>
        /// stra 单位转换
        /// </summary>
        public static void straCalculations1(DrawingItem item)
        {
            // Each display-unit slot is divided by the unit factor from UnitSettingWindow.GetA and
            // stored in its base slot; "<empty>" is copied through unchanged. For example, if
            // GetA("Length") returned 1000, Data[997] = "2000" would give Data[1997] = "2".
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();

            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();

            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Diameter")).ToString();

            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();

            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();

            // The three entered pressures are converted twice: into 2101-2103, which
            // straApplyUnitChange later reads, and into 2104-2106, the working values that
            // straCalculations2 overwrites.
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();

            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();

            // The KV value is copied without a unit factor, and only when the KV flag in
            // Data[1109] is exactly "True"; otherwise Data[2107] keeps its previous contents.
            if (item.Data[1109] == "True")
            {
                item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" :
                    CalculationHelper.ToDouble(item.Data[1107]).ToString();
            }

            // Base-unit reference drop and flow, read later by CalculateKV_Click.
            item.Data[2114] = item.Data[1114] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1114]) / UnitSettingWindow.GetA("Presa")).ToString();

            item.Data[2115] = item.Data[1115] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[1115]) / UnitSettingWindow.GetA("LVflow")).ToString();
        }

        /// <summary>
        /// stra 计算逻辑
        /// </summary>
        public static void straCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            // 先缓存原始用户输入值，供后续收敛检查使用
            double inletPrevBase = double.TryParse(shp.Data[2104], out var tt1) ? tt1 : double.NaN;
            // Snapshot of the working pressures taken before anything is recomputed, so the
            // convergence test below compares this pass with the previous one; text that does not
            // parse, such as "<empty>", becomes NaN.
            double outletPrevBase = double.TryParse(shp.Data[2105], out var tt2) ? tt2 : double.NaN;
            double pressDropPrevBase = double.TryParse(shp.Data[2106], out var tt3) ? tt3 : double.NaN;

            if (shp.Data[1109] == "True")
            {
                // In KV mode the drop in Data[2106] is first rebuilt from flow and KV, and the
                // PD=IN-OUT branch below then leaves that drop alone.
                DiffPressCalculation2(shp, allItems);
            }

            // 根据计算方向计算相关的值
            if (shp.Data[1095] == "PD=IN-OUT" &&
                shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
            {
                if (shp.Data[1109] != "True")
                {
                    // PD=IN-OUT subtracts outlet from inlet, for example 320 - 300 = 20. Unlike
                    // the TryParse calls above, double.Parse throws if one of these slots holds
                    // text other than "<empty>" that is not a number.
                    shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
                }
            }
            else if (shp.Data[1095] == "IN=OUT+PD" &&
                     shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // IN=OUT+PD: with Data[2105] = 300 and Data[2106] = 20, Data[2104] becomes "320".
                // If the mode text matches no branch or a needed input is "<empty>", no pressure
                // is changed.
                shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
            }
            else if (shp.Data[1095] == "OUT=IN-PD" &&
                     shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // OUT=IN-PD: with Data[2104] = 320 and Data[2106] = 20, Data[2105] becomes "300".
                shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
            }

            // The first prli or prnn connector whose Data[382] equals this item's name supplies
            // the A-side values, and the one whose Data[381] equals the name supplies the B side.
            var portA1 = allItems.FirstOrDefault(conn =>
                conn != null &&
                conn.Data.Count > 382 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[382] == shp.Data[2]);

            // Returning here skips the convergence step, so Data[1091] and Data[1092] keep
            // whatever was there before, although pressures changed above stay changed.
            if (portA1 == null)
                return;

            var portB1 = allItems.FirstOrDefault(conn =>
                conn != null &&
                conn.Data.Count > 381 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[381] == shp.Data[2]);

            if (portB1 == null)
                return;

            // Raw connector values are copied into base slots: portA1 fills the 213x group and
            // 2140-2142, portB1 fills the 215x group. straCalculations3 later converts them for
            // display.
            shp.Data[2131] = portA1.Data[114];
            shp.Data[2151] = portB1.Data[113];
            shp.Data[2133] = portA1.Data[130];
            shp.Data[2152] = portB1.Data[130];
            shp.Data[2135] = portA1.Data[112];
            shp.Data[2154] = portB1.Data[112];
            shp.Data[2136] = portA1.Data[127];
            shp.Data[2155] = portB1.Data[127];
            shp.Data[2140] = portA1.Data[128];
            shp.Data[2159] = portB1.Data[128];
            shp.Data[2142] = portA1.Data[334];

            // These extra values are copied only when the B-side connector is of the prli kind;
            // for prnn they keep their earlier contents.
            if (portB1 != null && portB1.Data[1].StartsWith("prli"))
            {
                shp.Data[2134] = portA1.Data[146];
                shp.Data[2137] = portA1.Data[152];
                shp.Data[2138] = portA1.Data[143];
                shp.Data[2139] = portA1.Data[144];
                shp.Data[2141] = portA1.Data[145];
                shp.Data[2153] = portB1.Data[146];
                shp.Data[2156] = portB1.Data[148];
                shp.Data[2160] = portB1.Data[145];
            }

            // Re-read after the direction logic so they can be compared with the snapshot taken at
            // entry.
            double inletPressure = double.TryParse(shp.Data[2104], out double t1) ? t1 : double.NaN;
            double outletPressure = double.TryParse(shp.Data[2105], out double t2) ? t2 : double.NaN;
            double pressDrop = double.TryParse(shp.Data[2106], out double t3) ? t3 : double.NaN;

            // 这里改为使用归一化差值，避免绝对压力变化理论ok但pd没变化的场景被误判
            double inletDiffNormalized = CalculationHelper.GetNormalizedDifference(inletPressure, inletPrevBase);
            double outletDiffNormalized = CalculationHelper.GetNormalizedDifference(outletPressure, outletPrevBase);
            double pressDropDiffNormalized = CalculationHelper.GetNormalizedDifference(pressDrop, pressDropPrevBase);


            // Tolerance comes from user settings slot 52 and falls back to 1e-3 when that text
            // does not parse.
            double limitV = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out double v1) ? v1 : 1e-3;
            bool isConverged = inletDiffNormalized < limitV &&
                               outletDiffNormalized < limitV &&
                               pressDropDiffNormalized < limitV;

            // Overwrites any codes CheckStraErrors placed in Data[1091]. For example, differences
            // of 2e-4, 5e-4 and 1e-4 against a limit of 1e-3 give straC101, and Data[1092] stores
            // the largest, "0.0005".
            shp.Data[1091] = isConverged ? "straC101" : "straX101";
            shp.Data[1092] = Math.Max(inletDiffNormalized, Math.Max(outletDiffNormalized, pressDropDiffNormalized)).ToString();



            // 收敛时 too high 优先级更高
            if (isConverged && double.TryParse(shp.Data[2106], out double tps1) && tps1 < 0)
            {
                // A converged result with a negative working drop is reported as straW101 instead
                // of straC101.
                shp.Data[1091] = "straW101"; // PD_WARN
            }
            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>
        /// stra 结果转换
        /// </summary>
        public static void straCalculations3(DrawingItem item)
        {
            // The reverse of straCalculations1: base values are multiplied by GetA and written to
            // display slots mostly 1000 lower, with "<empty>" passed through. Inlet and outlet use
            // the Presg factor and the drop uses Presa.
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();

            item.Data[1131] = item.Data[2131] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2131]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1133] = item.Data[2133] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2133]) * UnitSettingWindow.GetA("Mflow")).ToString();

            item.Data[1134] = item.Data[2134] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2134]) * UnitSettingWindow.GetA("Mflow")).ToString();

            // Temperature uses a linear conversion with an offset: if GetA returned 2 and GetB
            // returned 10, a base value of 5 would display as 20.
            item.Data[1135] = item.Data[2135] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2135]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();

            item.Data[1136] = item.Data[2136] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2136]) * UnitSettingWindow.GetA("Density")).ToString();

            item.Data[1137] = item.Data[2137] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2137]) * UnitSettingWindow.GetA("Density")).ToString();

            // These two values are copied without any unit factor.
            item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2138]).ToString();

            item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" :
                CalculationHelper.ToDouble(item.Data[2139]).ToString();

            item.Data[1140] = item.Data[2140] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2140]) * UnitSettingWindow.GetA("Viscosity")).ToString();

            item.Data[1141] = item.Data[2141] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2141]) * UnitSettingWindow.GetA("Viscosity")).ToString();

            item.Data[1142] = item.Data[2142] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2142]) * UnitSettingWindow.GetA("Mflow")).ToString();

            item.Data[1151] = item.Data[2151] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2151]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1152] = item.Data[2152] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2152]) * UnitSettingWindow.GetA("Mflow")).ToString();

            item.Data[1153] = item.Data[2153] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2153]) * UnitSettingWindow.GetA("Mflow")).ToString();

            item.Data[1154] = item.Data[2154] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2154]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();

            item.Data[1155] = item.Data[2155] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2155]) * UnitSettingWindow.GetA("Density")).ToString();

            item.Data[1156] = item.Data[2156] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2156]) * UnitSettingWindow.GetA("Density")).ToString();

            item.Data[1159] = item.Data[2159] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2159]) * UnitSettingWindow.GetA("Viscosity")).ToString();

            item.Data[1160] = item.Data[2160] == "<empty>" ? "<empty>" :
                (CalculationHelper.ToDouble(item.Data[2160]) * UnitSettingWindow.GetA("Viscosity")).ToString();
        }

        /// <summary>
        /// 应用单位变更
        /// </summary>
        public static void straApplyUnitChange(DrawingItem item)
        {
            // After a unit setting changes, the display slots are rebuilt from the unchanged base
            // slots using the new factors. For example, Data[1997] = "2" with GetA("Length") =
            // 1000 gives Data[997] = "2000".
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // For the entered pressures, the test for "<empty>" reads the display slot itself, the
            // value comes from base slots 2101-2103, and the result is formatted by
            // CalculationHelper.ToCleanDoubleString15 rather than ToString.
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa"));

            item.Data[1114] = item.Data[2114] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Presa"));
            item.Data[1115] = item.Data[2115] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("LVflow")).ToString();
        }

        /// <summary>
        /// 压升压降(基于旧KV值)计算
        /// </summary>
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            // KV is read from Data[1107] as stored, with no unit factor; a non-positive value
            // returns and leaves Data[2106] as it was.
            var kvOld = CalculationHelper.ToDouble(item.Data[1107]);

            if (kvOld <= 0) return;

            var portA = allItems.FirstOrDefault(conn =>
            conn.Data[0].StartsWith("CON") &&
            (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
            conn.Data.Count > 382 &&
            conn.Data[382] == item.Data[2]);

            if (portA == null) return;

            // The connector must have at least 148 entries because the vapour flow is read from
            // index 147.
            if (portA.Data.Count <= 147)
                return;

            // Liquid and vapour volume flows from the A-side connector are summed. With 10 and 0
            // and a KV of 5, the result is (10 / 5)^2 / 98.0665 = 4 / 98.0665 ≈ 0.0408.
            double liquidVolumeFlow = CalculationHelper.ToDouble(portA.Data[131]);
            double vaporVolumeFlow = CalculationHelper.ToDouble(portA.Data[147]);
            // 计算表压下的差压 (kPa)
            var pd = Math.Pow((liquidVolumeFlow + vaporVolumeFlow) / kvOld, 2) / 98.0665;


            // Written straight into the working base-unit drop slot, where straCalculations2 keeps
            // it in KV mode.
            item.Data[2106] = pd.ToString();
        }

        /// <summary>
        /// stra Grid Results 初始化 - R1
        /// </summary>
        private void GridResultsR1Initial()
        {
            // Loads the grid catalog defaults before the view model asks for stra columns.
            GridCatalogDefaults.EnsureLoaded();
            straresultsR1VM.SetColumns(AllItems, "stra");

            StraResultsGridR1.ConfigureWidths(240, 0);
            // The grid gets one column keyed by this item's Data[0], and the row collection
            // itself, so later changes to Rows appear without calling SetData again.
            StraResultsGridR1.SetData(straresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        /// <summary>
        /// stra Grid Results - R1 添加行
        /// </summary>
        private void GridResultsR1AddRows()
        {
            // Clearing first lets straRefreshFromData call this again without duplicating rows.
            straresultsR1VM.Rows.Clear();

            // Rows show the name slot and the display-unit inlet, outlet and drop slots that
            // straCalculations3 fills.
            straresultsR1VM.AddRow("stra", 2, AllItems);
            straresultsR1VM.AddRow("stra", 1104, AllItems);
            straresultsR1VM.AddRow("stra", 1105, AllItems);
            straresultsR1VM.AddRow("stra", 1106, AllItems);
        }

        /// <summary>
        /// 删除单个 3D Shape
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            // Matches are copied into a list first, because removing items from view1.Items while
            // enumerating it would break the enumeration.
            var items = view1.Items.Where(m => m.Tag?.ToString() == tag).ToList();
            foreach (var m in items) view1.Items.Remove(m);

            // Overlay labels of this shape use the tag with a "t", "l" or "n" prefix, and all
            // three groups are removed.
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, $"t{tag}");
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, $"l{tag}");
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, $"n{tag}");
        }


        /// <summary>
        /// stra 图形重绘
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            // Without a name there is no tag to match, so nothing is removed or drawn.
            if (item == null || string.IsNullOrEmpty(item.Data[2]))
            {
                return;
            }

            string tag = item.Data[2];
            RemoveSigleShape3D(tag);

            // Only stra items get RenderStra; flange stream labels are added for any item that
            // reaches this point.
            if (item.Data[1].StartsWith("stra"))
            {
                Shape3DRenderer.RenderStra(view1, OverlayCanvas, item, AllItems);
            }
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);

        }

        /// <summary>
        /// ShapeWindow 刷新渲染
        /// </summary>
        public void straRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null)
                return;

            // Must come before the calls below: SafeGet, TextBoxLockState and ShowStraErrorUI all
            // read currentItem, and ShowStraErrorUI does nothing unless currentItem is the item
            // passed in.
            currentItem = item;
            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);

            RefreshViewModelFromData(item);

            // Columns and rows are rebuilt in the same order as in the constructor.
            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);

            // Every open editor of this type refreshes its own lock state, each from its own
            // currentItem, since one save can change locks on other items.
            foreach (Window window in System.Windows.Application.Current.Windows)
                if (window is straWindow && window.Tag is DrawingItem)
                    ((straWindow)window).TextBoxLockState();

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            AppSettings.LoadErrorMessages();
            ShowStraErrorUI(item);
            ShowStraRenderingErrorUI(item);

            // 重绘 3D
            RerenderSigleShape3D(item);
        }

        private void RefreshViewModelFromData(DrawingItem item)
        {
            // The ??= covers a call made before the constructor has created the view model.
            viewModel ??= new PressDropViewModel();

            // The name is put into the box directly rather than through a binding, which is why
            // NameUpdate reads NameBox.Text.
            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201);
            viewModel.Note = SafeGet(202);
            viewModel.Memo = SafeGet(203);

            viewModel.InletPressure = SafeGet(1101);
            viewModel.OutletPressure = SafeGet(1102);
            viewModel.PressureDrop = SafeGet(1103);
            viewModel.ReferPressureDrop = SafeGet(1114, "-");
            viewModel.KVValue = SafeGet(1107);
            viewModel.ReferFlow = SafeGet(1115, "-");
            // Unit labels come from project user settings, not from the item.
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.VolumeStraUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];

            // These selection slots are read without SafeGet, so they must already exist in Data.
            viewModel.StrainerType = item.Data[991];
            viewModel.SelectedFlip = item.Data[993];
            viewModel.DrainPortRotation = SafeGet(994);

            viewModel.SelectedOrientation = item.Data[995];
            viewModel.Rotation = SafeGet(996);
            viewModel.PlotX = SafeGet(997);
            viewModel.PlotY = SafeGet(998);
            viewModel.SpoolDiameter = SafeGet(999);
            viewModel.SpoolLength = SafeGet(1000);
            viewModel.Elevation = SafeGet(1001);

            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.PipeDiameterUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1015];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            viewModel.KVUnit = "m3/hr·√kPa";
            viewModel.RotationUnit = "º";

            // A missing or blank flag is stored as "False"; the comparison here ignores case,
            // while other code in this window checks for exactly "True".
            viewModel.IsKVMode = string.Equals(SafeGet(1109, "False"), "True", StringComparison.OrdinalIgnoreCase);

            // KV mode makes the KV box editable with the blue input style; otherwise it is
            // disabled and shown read-only.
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
        /// TextBox 鼠标按下事件 - 委托给 TextBoxHelper
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse handling is passed to TextBoxHelper.HandleMouseDown.
            OBLELIX.Helpers.TextBoxHelper.HandleMouseDown(sender, e);
        }

        /// <summary>
        /// TextBox 获得焦点事件 - 委托给 TextBoxHelper
        /// </summary>
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // On gaining focus, TextBoxHelper.HandleSelectAll receives the box.
            OBLELIX.Helpers.TextBoxHelper.HandleSelectAll(sender);
        }

        /// <summary>
        /// TextBox 按键事件
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control, which raises LostFocus and so saves through
            // the matching handler.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// TextBox 失去焦点事件 - 保存压力数据
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Trimmed text is compared with the stored slot for that box; a box not listed
            // compares against "", so any non-empty text in it triggers a save.
            if (sender is TextBox tb)
            {
                string currentText = tb.Text?.Trim() ?? "";
                string originalValue = "";

                switch (tb.Name)
                {
                    case nameof(InletPressureBox):
                        originalValue = currentItem.Data[1101];
                        break;
                    case nameof(OutletPressureBox):
                        originalValue = currentItem.Data[1102];
                        break;
                    case nameof(PressureDropBox):
                        originalValue = currentItem.Data[1103];
                        break;
                }

                // 如果值没有改变，跳过保存
                if (currentText == (originalValue ?? ""))
                {
                    return;
                }
            }

            // Reached on a real change, or whenever the sender is not a TextBox.
            SavePressuresData();
        }

        /// <summary>
        /// TextBox 按键事件 (其他样式)
        /// </summary>
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// TextBox 失去焦点事件 - 保存其他数据
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string currentText = tb.Text?.Trim() ?? "";
                string originalValue = "";

                switch (tb.Name)
                {
                    // Each box maps to the display-unit slot it edits, so an unchanged value skips
                    // the whole save and recalculation.
                    case nameof(DrainPortRotationBox):
                        originalValue = currentItem.Data[994];
                        break;
                    case nameof(RotationBox):
                        originalValue = currentItem.Data[996];
                        break;
                    case nameof(PlotXBox):
                        originalValue = currentItem.Data[997];
                        break;
                    case nameof(PlotYBox):
                        originalValue = currentItem.Data[998];
                        break;
                    case nameof(ElevationBox):
                        originalValue = currentItem.Data[1001];
                        break;
                    case nameof(SpoolDiameterBox):
                        originalValue = currentItem.Data[999];
                        break;
                    case nameof(SpoolLengthBox):
                        originalValue = currentItem.Data[1000];
                        break;
                    case nameof(KVBox):
                        originalValue = currentItem.Data[1107];
                        break;
                    case nameof(ReferPressureDropBox):
                        originalValue = currentItem.Data[1114];
                        break;
                    case nameof(ReferFlowBox):
                        originalValue = currentItem.Data[1115];
                        break;
                }

                // 如果值没有改变，跳过保存
                if (currentText == (originalValue ?? ""))
                {
                    return;
                }
            }

            // Saves every non-pressure numeric field together, not just the box that lost focus.
            SaveOtherData();
        }

        /// <summary>
        /// TextBox 按键事件 (最小化样式)
        /// </summary>
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control, which raises LostFocus3.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// TextBox 失去焦点事件 - 保存次要数据 (Service, Note, Memo)
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            // Service, Note and Memo boxes compare trimmed text with slots 201-203 before saving.
            if (sender is TextBox tb)
            {
                string currentText = tb.Text?.Trim() ?? "";
                string originalValue = "";

                switch (tb.Name)
                {
                    case nameof(ServiceBox):
                        originalValue = currentItem.Data[201];
                        break;
                    case nameof(NoteBox):
                        originalValue = currentItem.Data[202];
                        break;
                    case nameof(MemoBox):
                        originalValue = currentItem.Data[203];
                        break;
                }

                // 如果值没有改变，跳过保存
                if (currentText == (originalValue ?? ""))
                {
                    return;
                }
            }

            SaveMinorData();
        }

        /// <summary>
        /// 保存 Pressures 数据(ItemWindow -> AllItems)
        /// </summary>
        private void SavePressuresData()
        {
            // Local wrapper that shows validation messages as a warning box titled "Input Error".
            void Warn(string m)
            {
                MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Passes the slot index and SafeGet to NumericOrEmpty so the helper can read the
            // stored value of that slot while checking the new text.
            string V(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value,
                    idx,
                    label,
                    id => SafeGet(id),
                    Warn
                );

            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(currentItem);

            // 更新数据
            viewModel.InletPressure = V(viewModel.InletPressure, 1101, nameof(viewModel.InletPressure));
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, nameof(viewModel.OutletPressure));
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, nameof(viewModel.PressureDrop));

            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;
            // Entry flags are set from the new values, then straCalculations1 refreshes the base
            // slots before the connector direction calculation runs on the whole item list.
            SavePressuresStatus(currentItem);
            straCalculations1(currentItem);

            var svc = new LineCalculation();
            svc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // Open workbook views refresh their rows and lock grids, because lock states can
            // change after the direction calculation.
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // Re-reads the item into the view model, grids, lock states, status bars and 3D view,
            // and is followed by marking the project dirty.
            straRefreshFromData(currentItem);
            WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");
        }

        public void SavePressuresStatus(DrawingItem currentItem)
        {
            static bool IsEmpty(string value)
            {
                // Whitespace and the "<empty>" marker both count as no entry.
                return string.IsNullOrWhiteSpace(value) || value == "<empty>";
            }

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            // The drop flag is "<empty>" only when the drop is empty and the KV flag is "false" in
            // any case; with KV on it is PRESSDROP_ENTERED even when the drop box is empty, since
            // KV supplies the drop.
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1103]) && string.Equals(currentItem.Data[1109], "false", StringComparison.OrdinalIgnoreCase) ? "<empty>" : "PRESSDROP_ENTERED";
        }

        /// <summary>
        /// 保存其他数据
        /// </summary>
        private void SaveOtherData()
        {
            // Three validators are used: any number or empty, positive number or empty, and number
            // within [min, max].
            string V1(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value,
                    idx,
                    label,
                    id => SafeGet(id),
                    m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning)
                );

            string V2(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                    value,
                    idx,
                    label,
                    id => SafeGet(id),
                    m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning)
                );

            string V3(string v, int idx, string label, double min, double max) =>
                TextBoxHelper.ValidationHelper.NumericBetween(
                    v,
                    idx,
                    label,
                    id => SafeGet(id),
                    min,
                    max,
                    m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning)
                );

            var mw = (Application.Current.MainWindow as MainWindow);
            mw.LogAutoCaller(currentItem);

            // Project extents from user settings slots 501 and 502 bound the plot location; with
            // an X extent of 500, PlotX must lie between 0 and 500.
            double tempProjectX = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double tempProjectY = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.Elevation = V1(viewModel.Elevation, 1001, nameof(viewModel.Elevation));
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, tempProjectX);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, tempProjectY);
            viewModel.SpoolDiameter = V2(viewModel.SpoolDiameter, 999, "Diameter");
            viewModel.SpoolLength = V2(viewModel.SpoolLength, 1000, "Length");
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");
            viewModel.KVValue = V2(viewModel.KVValue, 1107, "KV Value");
            viewModel.ReferPressureDrop = V2(viewModel.ReferPressureDrop, 1114, "Reference Pressure Drop");
            viewModel.ReferFlow = V2(viewModel.ReferFlow, 1115, "Reference Flow");
            viewModel.DrainPortRotation = V2(viewModel.DrainPortRotation, 994, "Drain Port Rotation");

            currentItem.Data[994] = viewModel.DrainPortRotation;
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.SpoolDiameter;
            currentItem.Data[1000] = viewModel.SpoolLength;
            currentItem.Data[1001] = viewModel.Elevation;
            currentItem.Data[1107] = viewModel.KVValue;
            currentItem.Data[1114] = viewModel.ReferPressureDrop;
            currentItem.Data[1115] = viewModel.ReferFlow;

            // Base slots are refreshed only after every display slot has been written.
            straCalculations1(currentItem);

            var svc = new LineCalculation();


            // The 3D shape is redrawn before the error check refreshes the open windows.
            Win3DRender.RefreshShape3D(AllItems, currentItem);
            svc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);
            mw.RefreshDataGrid(currentItem.Data[2]);
            WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 保存次要数据
        /// </summary>
        private void SaveMinorData()
        {
            var mw = (Application.Current.MainWindow as MainWindow);
            mw.LogAutoCaller(currentItem);

            // Plain text fields are copied without validation or unit conversion, so no
            // recalculation follows.
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            mw.RefreshDataGrid(currentItem.Data[2]);
            WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 下拉式底部栏变动事件 - 翻转切换
        /// </summary>
        private void FlipBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against selection events raised before the constructor has assigned the item
            // and view model.
            if (viewModel == null || currentItem == null)
                return;
            // The choice is stored at once, but recalculation and redraw wait for
            // ComboBox_DropDownClosed.
            currentItem.Data[993] = viewModel.SelectedFlip;
            WinHelper.MarkDirty($"FlipBox_SelectionChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 下拉式底部栏变动事件 - 横竖切换事件
        /// </summary>
        private void VertHoriBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null)
                return;
            currentItem.Data[995] = viewModel.SelectedOrientation;
            WinHelper.MarkDirty($"VertHoriBox_SelectionChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 下拉式底部栏变动事件 - Type 切换
        /// </summary>
        private void TypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null)
                return;
            // Stores the selected type in Data[991]; RefreshViewModelFromData reads this slot back
            // into StrainerType.
            currentItem.Data[991] = viewModel.StrainerType;
            WinHelper.MarkDirty($"TypeComboBox_SelectionChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 下拉式底部栏关闭事件 - 用于刷新渲染
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Runs when any of the drop-downs closes, to re-check errors, refresh the workbook row
            // and redraw the 3D shape after a selection.
            LineCalculation svc = new LineCalculation();
            svc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.RefreshShape3D(AllItems, currentItem);
            WinHelper.MarkDirty($"ComboBox_DropDownClosed ({currentItem.Data[2]})");
        }

        /// <summary>
        /// straWinForm 鼠标按下事件 - 点击焦点
        /// </summary>
        private void straWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks whose source is a DependencyObject can be traced through the visual
            // tree.
            if (e.OriginalSource is not DependencyObject dep)
                return;

            // 将焦点设置到 TabControl (这样 Viewport 的键盘事件才会起作用)
            Keyboard.Focus(MainTabControl);

            // 如果点击的是 Viewport3DX，将焦点设置到 Viewport
            var parent = dep;
            bool isViewport = false;
            // Walks up the visual parents from the clicked element to find out whether the click
            // landed inside view1.
            while (parent != null)
            {
                if (parent == view1)
                {
                    isViewport = true;
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (isViewport)
            {
                // Focus is handed to the viewport at Input priority, after the current mouse
                // handling has finished, so the focus just given to MainTabControl does not
                // replace it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// 主窗口键盘事件
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window unless a TextBox has focus, where Escape is left to the
            // box; NameBox_KeyDown uses it to restore the name.
            if (e.Key != Key.Escape)
                return;

            if (Keyboard.FocusedElement is TextBox)
                return;

            e.Handled = true;
            Close();
        }

        /// <summary>
        /// 根据类型设置锁定状态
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

            // Two lock slots: Data[1096] is applied first and Data[1097] second. Every case in
            // both switches sets all three boxes, so a matching Data[1097] case wins.
            string? lockType1 = currentItem.Data[1096];
            string? lockType2 = currentItem.Data[1097];

            // 默认解锁（保持干净）
            if (lockType1 == "<empty>" && lockType2 == "<empty>")
            {
                // When neither slot matches a case and they are not both "<empty>", the boxes keep
                // whatever state they already had.
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            // Lock_1
            switch (lockType1)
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

            // Lock_2
            switch (lockType2)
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

            // KV mode locks the drop box whatever the lock slots say, because the drop is then
            // computed from KV.
            if (currentItem.Data[1109] == "True")
            {
                Lock(PressureDropBox);
            }
            // Check box rules: KV off with a drop flag disables it, KV on with a drop flag enables
            // it, KV off without a drop flag enables it, and KV on without a drop flag leaves it
            // unchanged.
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
            if (!(currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED") && currentItem.Data[1109] != "True")
            {
                KVCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Maps positions 0, 1 and 2 to the inlet, outlet and drop slots 1101, 1102 and 1103.
        /// </summary>
        private static readonly Dictionary<int, int> pressdropMap = new()
        {
            { 0, 1101 },
            { 1, 1102 },
            { 2, 1103 }
        };

        /// <summary>
        /// 检查STRA目前的错误 (以Shape原件为输入)
        /// </summary>
        public static void CheckStraErrors(DrawingItem item)
        {
            if (item == null)
                return;
            // Pads Data so slot 1091 exists, then clears it so the codes below replace the old
            // ones.
            while (item.Data.Count <= 1091)
                item.Data.Add("");

            item.Data[1091] = "";

            var errorIds = new List<string>();

            // Bounded read that returns "" past the end of Data and trims the value.
            string jpq(int index) => index < item.Data.Count ? (item.Data[index]?.Trim() ?? "") : "";
            bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value) || value == "<empty>";
            }

            // Looks at slots 3 to 22, keeps non-empty entries, and takes each one's lowercased
            // first character if it is 'i' or 'o'. Entries "Ia" and "ob" give ['i','o'] and pass;
            // "Ia" and "Ib" give only 'i' and add straN101.
            var portTypes = Enumerable.Range(3, 20)
                .Select(jpq)
                .Where(s => !IsEmpty(s))
                .Select(s => s.Trim())
                .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')
                .ToList();

            if (portTypes.Count == 0 ||
                portTypes.All(c => c == 'i') ||
                portTypes.All(c => c == 'o'))
            {
                errorIds.Add("straN101");
            }


            // === Error / Warning 判定 ===
            if (!IsEmpty(item.Data[1090]))
            {
                errorIds.Add($"stra{item.Data[1090]}");
            }
            if (IsEmpty(jpq(1095)))
            {
                errorIds.Add("straE101"); // SHAPE_CALC_EMPTY
            }
            string kvOld = jpq(1107);
            // In KV mode the KV text must parse to a number above zero, otherwise straE102 is
            // added.
            if (jpq(1109) == "True" &&
                (IsEmpty(kvOld) || !double.TryParse(kvOld, out double kvOld1) || kvOld1 <= 0))
            {
                errorIds.Add("straE102"); // SHAPE_KV_EMPTY
            }

            // 正常
            if (errorIds.Count == 0)
            {
                // straR101 is added only when no other code was found.
                errorIds.Add("straR101"); // SHAPE_NORMAL
            }

            // 可能产生复数状态

            item.Data[1091] = string.Join(",", errorIds);
            ApplyStraState(item);
        }

        /// <summary>
        /// 用于更新下方的错误状态
        /// </summary>
        public void ShowStraErrorUI(DrawingItem item)
        {
            // Each editor updates its status bar only for the item it is showing.
            if (currentItem != item)
                return;

            var ids = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length > 0)
            {
                var messages = new List<string>();
                string? firstStatus = null;
                Brush statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFg = Brushes.Black;

                foreach (var id in ids)
                {
                    // Each entry is comma-separated: field 0 is the message, 1 the background, 2
                    // the foreground, 4 the status text; field 3 is read by ApplyStraState. Codes
                    // without an entry or with fewer than 3 fields are skipped.
                    if (AppSettings.ErrorMessages.TryGetValue(id, out var value))
                    {
                        var f = value.Split(',');
                        if (f.Length >= 3)
                        {
                            messages.Add($"• {f[0].Trim()}");
                            // Only the first code sets colours and status text. A colour that
                            // BrushConverter cannot parse is ignored, leaving the translucent red
                            // or black default.
                            if (id == ids[0])
                            {
                                try
                                {
                                    statusBg = (Brush)new BrushConverter().ConvertFromString(f[1].Trim());
                                    statusFg = (Brush)new BrushConverter().ConvertFromString(f[2].Trim());
                                    firstStatus = f.Length >= 5 ? f[4].Trim() : firstStatus;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", messages);
                StatusTextBlock.Text = firstStatus;
                StatusTextBlock.Background = statusBg;
                StatusTextBlock.Foreground = statusFg;
            }
            else
            {
                // With no codes at all, the bar shows "Unknown Status" in green.
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }

            // Also copies the first code's shape state into Data[122] and redraws the shape in the
            // main window.
            ApplyStraState(item);
        }

        /// <summary>
        /// 显示 STRA 3D 渲染错误 (Data[439] = 3D ID 清单)
        /// </summary>
        public void ShowStraRenderingErrorUI(DrawingItem item)
        {
            string type = item?.Data?[0] ?? "";
            string rawIds = "";

            // Shape items keep their 3D status codes in slot 439 and connectors in slot 533; any
            // other type returns without touching the 3D status bar.
            if (type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                rawIds = item.Data.Count > 439 ? item.Data[439] ?? "" : "";
            }
            else if (type.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                rawIds = item.Data.Count > 533 ? item.Data[533] ?? "" : "";
            }
            else
            {
                return;
            }

            var ids = string.IsNullOrWhiteSpace(rawIds) || rawIds == "<empty>"
                ? Array.Empty<string>()
                : rawIds.Split(',', StringSplitOptions.RemoveEmptyEntries);

            if (ids.Length > 0)
            {
                var messages = new List<string>();
                string? firstStatus = null;
                Brush statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFg = Brushes.Black;

                foreach (var id in ids)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(id, out var value))
                    {
                        var f = value.Split(',');
                        if (f.Length >= 3)
                        {
                            string line = $"• {f[0].Trim()}";

                            // For shapes, codes ending in W101 get an extra line listing the item
                            // tags from GetShapeAabbCrashItemTags.
                            if (type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) && id.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                var crashTags = GetShapeAabbCrashItemTags(item);
                                if (crashTags.Count > 0)
                                {
                                    line += $"\n  → Collision item : {string.Join(", ", crashTags)}";
                                }
                            }

                            messages.Add(line);
                            // As in ShowStraErrorUI, only the first code sets the 3D bar colours
                            // and status text.
                            if (id == ids[0])
                            {
                                try
                                {
                                    statusBg = (Brush)new BrushConverter().ConvertFromString(f[1].Trim());
                                    statusFg = (Brush)new BrushConverter().ConvertFromString(f[2].Trim());
                                    firstStatus = f.Length >= 5 ? f[4].Trim() : firstStatus;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", messages);
                Status3DTextBlock.Text = firstStatus;
                Status3DTextBlock.Background = statusBg;
                Status3DTextBlock.Foreground = statusFg;
            }
            else
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
            }
        }

        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            // Slot 441 is read as a JSON string array first; text that is not valid JSON is split
            // on commas instead.
            var raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                var tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                // Blanks are dropped, duplicates are removed ignoring case, and the result is
                // sorted.
                return tags?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                // For raw text "b, a, b", JSON parsing throws, and this path returns ["a", "b"].
                return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        public static void ApplyStraState(DrawingItem item)
        {
            if (item == null)
                return;

            var ids = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0)
                return;

            // Field 3 of the first code's entry becomes the shape state in Data[122]; if the code
            // has no entry, Data[122] is left unchanged and the redraw still happens.
            if (AppSettings.ErrorMessages.TryGetValue(ids[0], out var value))
            {
                var f = value.Split(',');
                if (f.Length >= 4)
                {
                    item.Data[122] = f[3].Trim(); // 对应 ShowErrorUI
                }
            }

            // 刷新渲染
            (Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
        }
        /// <summary>
        /// 是否使用 KV 值计算压降
        /// </summary>
        private void KVCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                // Turning KV on also marks the drop as entered, since KV will supply it.
                currentItem.Data[1109] = "True";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "False";
                // Turning KV off marks the drop as entered unless the drop box shows "<empty>".
                currentItem.Data[1100] = PressureDropBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
            }

            // The connector direction calculation and lock grids are refreshed because the KV flag
            // changes which values are locked.
            var svc = new LineCalculation();
            svc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            WinHelper.MarkDirty($"KVCheckBox_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 计算 KV 值
        /// </summary>
        private void CalculateKV_Click(object sender, RoutedEventArgs e)
        {
            // Uses base-unit reference drop and flow, and both must be above zero. With flow
            // 19.806 and drop 1, kv = 19.806 / √98.0665 ≈ 2.0.
            var diffPress = CalculationHelper.ToDouble(currentItem.Data[2114]);
            if (diffPress <= 0) return;

            var flow = CalculationHelper.ToDouble(currentItem.Data[2115]);
            if (flow <= 0) return;

            double diffPressWa = diffPress * 98.0665;

            double kv = flow / Math.Pow(diffPressWa, 0.5);

            // The result goes straight into Data[1107], the slot DiffPressCalculation2 reads.
            // Feeding flow 19.806 and kv 2.0 back gives (9.903)^2 / 98.0665 ≈ 1.0, the reference
            // drop.
            currentItem.Data[1107] = kv.ToString();
            viewModel.KVValue = SafeGet(1107);
            var svc = new LineCalculation();
            svc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);
            WinHelper.MarkDirty($"CalculateKV_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// 切换到 Geometry Tab 时缩放视图
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Zooms only while the Geometry tab is selected.
            if (!GeometryTab.IsSelected)
                return;

            // 确保 shape 3D 地面已加载
            Shape3DRenderer.AddGroundPaved(view1);

            // Deferred to Render priority so layout has sized the viewport; if it is still under 2
            // pixels, a one-shot SizeChanged handler does the zoom later.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    // viewport 还没算完 -> 等 SizeChanged
                    view1.SizeChanged += View1_SizeChanged_ZoomOnce;
                    return;
                }

                ZoomFitSingleShape3D("South", margin: 1.3);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            // Zooming needs the item and a viewport at least 2 pixels each way; the shape is
            // redrawn first so the fit uses current geometry.
            if (currentItem?.Data == null || view1 == null) return;
            if (view1.ActualWidth < 2 || view1.ActualHeight < 2) return;
            RerenderSigleShape3D(currentItem);

            // shape3d 专用 zoom（只 zoom 这一个 shape）
            Shape3DZoomHelper.ZoomFitSingleShape3D(
                view1,
                currentItem,
                view,
                margin,
                true);
        }
        /// <summary>
        /// Each face button sets the face and zooms to fit with the same 1.3 margin.
        /// </summary>
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        private void ApplyFaceView(string face)
        {
            // The face is stored before zooming so the view cube callback reports it, and the
            // projection controller then re-reads the new camera.
            _currentViewFace = face;
            ZoomFitSingleShape3D(face, margin: 1.3);
            _projectionModeController?.RefreshFromCamera();
        }

        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null)
                return;

            // Both sizes are held at 1 or more, so a collapsed viewport gives an aspect ratio
            // without dividing by zero.
            double aspect = Math.Max(1.0, view1.ActualWidth) / Math.Max(1.0, view1.ActualHeight);

            // 透視 -> 正交
            if (toOrthographic && view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc)
            {
                // Perspective to orthographic keeps the visible size at the look distance: viewH =
                // 2·d·tan(fov/2). With d = 10, fov = 90° and aspect 2, viewH = 20 and the width is
                // 40, with 0.1 as the smallest width.
                double lookLen = pc.LookDirection.Length;
                double fovRad = pc.FieldOfView * Math.PI / 180.0;

                // 以相机到目标距离近似得到视口宽高，再换成正交宽度
                double viewH = 2.0 * lookLen * Math.Tan(fovRad * 0.5);
                double viewW = viewH * aspect;

                view1.Camera = new HelixToolkit.Wpf.SharpDX.OrthographicCamera
                {
                    Position = pc.Position,
                    LookDirection = pc.LookDirection,
                    UpDirection = pc.UpDirection,
                    Width = Math.Max(viewW, 0.1),
                    NearPlaneDistance = pc.NearPlaneDistance,
                    FarPlaneDistance = pc.FarPlaneDistance
                };
            }
            // 正交 -> 透視
            else if (!toOrthographic && view1.Camera is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc)
            {
                // Orthographic to perspective solves the same relation for the field of view:
                // width 40 and aspect 2 give viewH 20, so with d = 10, fov = 2·atan(1) = 90°,
                // clamped to 1°–120°.
                double lookLen = oc.LookDirection.Length;
                double viewW = oc.Width;
                double viewH = viewW / aspect;

                // 反推透視 FOV
                double fovRad = 2.0 * Math.Atan((viewH * 0.5) / Math.Max(lookLen, 1e-6));
                double fovDeg = fovRad * 180.0 / Math.PI;

                view1.Camera = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera
                {
                    Position = oc.Position,
                    LookDirection = oc.LookDirection,
                    UpDirection = oc.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, fovDeg)),
                    NearPlaneDistance = oc.NearPlaneDistance,
                    FarPlaneDistance = oc.FarPlaneDistance
                };
            }

            // Runs even when the camera was already the requested type, turning off field-of-view
            // changes and forcing a redraw and view cube update.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }

        /// <summary>
        /// ViewModel
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the bound properties; the plain string properties raise
            /// PropertyChanged on every set, even with an equal value.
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
            private string _volumestraunit;
            private string _kvValue;
            private string _kvunit;
            private string _elev;
            private string _elevationunit;
            private string _plotx;
            private string _ploty;
            private string _plotunit;
            private string _pipediameterunit;
            private string _spooldiameter;
            private string _spoollength;
            private string _drainportrotation;
            private bool _isKVMode;
            private string _rotation;
            private string _rotationunit;
            private string _sizeunit;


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
            public string VolumeStraUnit { get => _volumestraunit; set { _volumestraunit = value; OnPropertyChanged(nameof(VolumeStraUnit)); } }
            public string KVValue { get => _kvValue; set { _kvValue = value; OnPropertyChanged(nameof(KVValue)); } }
            public string KVUnit { get => _kvunit; set { _kvunit = value; OnPropertyChanged(nameof(KVUnit)); } }
            public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }
            public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }
            public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }
            public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }
            public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }
            public string PipeDiameterUnit { get => _pipediameterunit; set { _pipediameterunit = value; OnPropertyChanged(nameof(PipeDiameterUnit)); } }
            public string SpoolDiameter { get => _spooldiameter; set { _spooldiameter = value; OnPropertyChanged(nameof(SpoolDiameter)); } }
            public string SpoolLength { get => _spoollength; set { _spoollength = value; OnPropertyChanged(nameof(SpoolLength)); } }
            /// <summary>
            /// Options for the orientation drop-down; the selection starts as "Horizontal" until
            /// RefreshViewModelFromData loads Data[995].
            /// </summary>
            public ObservableCollection<string> Orientations { get; } = new() { "Horizontal", "Vertical" };

            private string _selectedOrientation = "Horizontal";
            public string SelectedOrientation
            {
                get => _selectedOrientation;
                set
                {
                    // The selection properties raise no notification when the value is unchanged.
                    if (_selectedOrientation == value) return;
                    _selectedOrientation = value;
                    OnPropertyChanged(nameof(SelectedOrientation));
                }
            }
            /// <summary>
            /// Options for the type drop-down; whatever is chosen is written to Data[991].
            /// </summary>
            public ObservableCollection<string> StrainerTypes { get; } = new() { "Y-Strainer", "Basket", "User1", "User2", "User3", "User4", "User5" };
            private string _strainerType = "Y-Strainer";
            public string StrainerType
            {
                get => _strainerType;
                set
                {
                    if (_strainerType == value) return;
                    _strainerType = value;
                    OnPropertyChanged(nameof(StrainerType));
                }
            }
            public ObservableCollection<string> Flips { get; } = new() { "Normal", "Flipped" };
            private string _selectedFlip = "Normal";
            public string SelectedFlip
            {
                get => _selectedFlip;
                set
                {
                    if (_selectedFlip == value) return;
                    _selectedFlip = value;
                    OnPropertyChanged(nameof(SelectedFlip));
                }
            }
            public string DrainPortRotation { get => _drainportrotation; set { _drainportrotation = value; OnPropertyChanged(nameof(DrainPortRotation)); } }

            public bool IsKVMode
            {
                get => _isKVMode;
                set
                {
                    // Skips equal values, so re-reading an unchanged KV flag raises no
                    // notification.
                    if (_isKVMode == value) return;
                    _isKVMode = value;
                    OnPropertyChanged(nameof(IsKVMode));
                }
            }
            public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }
            public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }
            public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Raised by every setter, with the property name taken from nameof.
            /// </summary>
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void View1_SizeChanged_ZoomOnce(object sender, SizeChangedEventArgs args)
        {
            // 只在尺寸达到可计算范围后 zoom 一次
            if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                return;

            // The handler removes itself before zooming so it runs once; events with sizes still
            // under 2 pixels leave it subscribed.
            view1.SizeChanged -= View1_SizeChanged_ZoomOnce;
            ZoomFitSingleShape3D("South", margin: 1.3);
        }
    }
}
