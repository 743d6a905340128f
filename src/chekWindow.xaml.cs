/*
 * A WPF window that edits one DrawingItem, whose values live in a string Data list at fixed
 * indices. It shows calculated results and status codes for the item and draws it in a 3D
 * viewport. Static helpers do the numeric work: they convert between display and base units,
 * derive inlet, outlet and drop from one another, copy stream values from the connectors found by
 * name in the shared item list, and build comma-separated status codes. An edit passes from a text
 * box through the view model and validation into Data, then chekCalculations1, then line
 * recalculation and workbook refreshes, and for pressures it ends in chekRefreshFromData, which
 * reloads the form. The string "<empty>" marks an unset slot throughout and is passed through
 * every conversion unchanged.
 */
using HelixToolkit.SharpDX.Core;
using HelixToolkit.SharpDX.Core.Model;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Model;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using static OBLELIX.Models.AppSettings;
using static OBLELIX.Utils.CalculationHelper;

namespace OBLELIX
{
    public partial class chekWindow : Window
    {
        /// <summary>
        /// The item being edited. chekRefreshFromData can swap it for another item, and every
        /// handler reads and writes its Data list by fixed index.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// Shared list of all drawing items, used for connector lookups, grid bindings and
        /// recalculation; the window never replaces it.
        /// </summary>
        private List<DrawingItem> AllItems;

        /// <summary>
        /// Order matters here. The view model is filled before it becomes the DataContext, error
        /// messages are loaded before the status panels read them, and the dispose hook receives
        /// the view cube and projection controllers only after they are created.
        /// </summary>
        public chekWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();

            currentItem = item;
            this.AllItems = AllItems;
            // Tag holds the item so that chekRefreshFromData can find every open window of this
            // type by scanning the application's windows.
            this.Tag = item;
            this.Title = DrawingItem.GetWindowTitle(item);

            // Escape closes the window unless a text box has focus; see Window_PreviewKeyDown.
            PreviewKeyDown += Window_PreviewKeyDown;

            WinHelper.HookSaveForItemWindow(this, currentItem, 120);

            // Every 50 ms the view cube is re-synced to the camera, so it follows camera moves
            // without a camera-change event; the timer is also handed to the dispose hook below.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            // 3D 入力バインド（共通）
            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1, null);

            // RefreshViewModelFromData creates a view model only when none exists, so creating it
            // here means DataContext below receives the filled instance.
            viewModel = new PressDropViewModel();
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            // Columns are set before rows; GridResultsR1AddRows clears and refills the rows each
            // time it runs.
            GridResultsR1Initial();
            GridResultsR1AddRows();

            // One connected-stream grid per connector type prefix, "prli" and "prnn", the same two
            // prefixes the connector searches below accept.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);
            TextBoxLockState();
            // Reloads the definitions so that both status panels look up codes in the current
            // tables.
            AppSettings.LoadErrorMessages();
            ShowChekErrorUI(currentItem);
            ShowChekRenderingErrorUI(currentItem);

            // Builds the view cube and the perspective/orthographic toggle. They call back into
            // ApplyFaceView and SwitchProjectionKeepCamera and read _currentViewFace and
            // currentItem through lambdas, so later changes to those fields are seen.
            var (viewCube, projMode) = WinHelper.CreateViewCubeAndProjection(
                view1: view1,
                viewCubeView: ViewCubeView,
                btnPerspective: BtnPerspectiveView,
                btnOrthographic: BtnOrthographicView,
                getCurrentFace: () => _currentViewFace,
                applyFaceView: ApplyFaceView,
                getCurrentItem: () => currentItem,
                orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera,
                logTag: "ProjectionModeController_Click");

            _viewCubeController = viewCube;
            _projectionModeController = projMode;

            // All 3D objects and the camera timer go to one teardown hook, so nothing else in this
            // class releases them.
            WinHelper.HookDispose3DResources(
                owner: this,
                view1: view1,
                viewCubeView: ViewCubeView,
                viewCubeController: _viewCubeController,
                projectionModeController: _projectionModeController,
                overlayCanvas: OverlayCanvas,
                cameraPosTimer: _cameraPosTimer,
                effectsManagerFieldName: "effectsManager");
        }

        // -------------------------------------------------------------------
        // UI
        // -------------------------------------------------------------------

        private bool skipNextLostKeyboardFocus = false;

        /// <summary>
        /// Enter commits the name and Escape restores the stored name from Data[2]. Both then clear
        /// focus, which raises LostKeyboardFocus, so the skip flag is set first to keep that
        /// handler from committing a second time.
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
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
                // Escape discards the typed text. Because the flag is already set, the restored
                // name is not sent through NameUpdate.
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits only on a real change. The trimmed text is compared ordinally with Data[2], so "
        /// A1 " against "A1" does nothing, while a change in case alone still commits.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The key handler sets this flag and it is consumed once here, so the next focus loss
            // behaves normally again.
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return; // ← スキップ
            }
            string newName = NameBox.Text?.Trim() ?? "";
            string oldName = currentItem.Data[2];
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;
            NameUpdate();
        }

        /// <summary>
        /// Hands the rename to DrawingItem.NameUpdateShape across all items. A false result means
        /// the rename was refused, and the box is reset to the stored name; on success this method
        /// does nothing more.
        /// </summary>
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string oldName = currentItem.Data[2];

            if (!DrawingItem.NameUpdateShape(AllItems, oldName, newName))
            {
                NameBox.Text = oldName; // 元の名前に戻す
                return;
            }
        }

        /// <summary>
        /// Reads Data[index] and writes defaults back into the item. The list is padded with empty
        /// strings up to the index, and a blank value is replaced by defaultIfEmpty. Example: with
        /// 1000 entries, SafeGet(1001) appends two "" entries, stores "-" at 1001 and returns "-".
        /// "&lt;empty&gt;" is not blank and is returned as is.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
            {
                currentItem.Data.Add("");
            }
            if (!string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];

            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        /// <summary>
        /// Converts values entered in display units into base units by dividing by each unit's GetA
        /// factor, writing slot n+1000 from slot n. Example: if GetA("Length") were 1000, a
        /// Data[997] of "2500" would give Data[1997] = "2.5". Callers run this after storing new
        /// inputs and before anything reads the 1997–2115 slots.
        /// </summary>
        public static void chekCalculations1(DrawingItem item)
        {
            #region 1 座標と長さ
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
            #endregion

            #region 2 圧力、流量 「Prg、と Prgaの表示ではない値」
            // 圧力
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            // 2104–2106 start as base-unit copies of the same three inputs as 2101–2103.
            // chekCalculations2 then solves and overwrites them, while 2101–2103 keep the
            // conversion of what was typed.
            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();

            // 流量
            if (item.Data[1109] == "True")
            {
                // The KV value is copied without unit scaling, and only while Data[1109] is
                // "True"; otherwise Data[2107] keeps its earlier content.
                item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : ToDouble(item.Data[1107]).ToString();
            }

            // 基準差圧、基準流量
            item.Data[2114] = item.Data[1114] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1114]) / UnitSettingWindow.GetA("Presa")).ToString();
            // The reference drop and flow are converted for CalculateKV_Click, which reads these
            // two base-unit slots.
            item.Data[2115] = item.Data[1115] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1115]) / UnitSettingWindow.GetA("LVflow")).ToString();
            #endregion
        }

        /// <summary>
        /// One pass of the pressure solve for this item. It snapshots the base-unit inlet, outlet
        /// and drop, recomputes them, and copies stream values from the upstream and downstream
        /// connectors. It then compares the new values with the snapshot to set a status code in
        /// Data[1091] and the largest difference in Data[1092].
        /// </summary>
        public static void chekCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            // An old value that does not parse, such as "<empty>", becomes NaN.
            if (!double.TryParse(shp.Data[2104], out double oldPrI)) oldPrI = double.NaN;
            if (!double.TryParse(shp.Data[2105], out double oldPrO)) oldPrO = double.NaN;
            if (!double.TryParse(shp.Data[2106], out double oldDP)) oldDP = double.NaN;

            // In KV mode the drop is derived from the KV value and the upstream connector's flows
            // before the mode rules below use it.
            if (shp.Data[1109] == "True")
            {
                DiffPressCalculation2(shp, allItems);
            }

            // Data[1095] selects which of the three values is derived from the other two, and each
            // rule needs both of its inputs present. Under "PD=IN-OUT" in KV mode, the drop from
            // DiffPressCalculation2 is kept rather than replaced by the difference; e.g. outside
            // KV mode, inlet 5 and outlet 3.8 give a drop of 1.2.
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
            {
                if (shp.Data[1109] != "True")
                    shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
            }
            else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // Example: outlet 3 and drop 0.5 give inlet 3.5.
                shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
            }
            else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // Example: inlet 5 and drop 1.2 give outlet 3.8.
                shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
            }

            // チェック弁上流ストリームのConnectorを探す（入口Connectorのデータアイテムは"prli"／"prnn"で始まる）
            DrawingItem? prevConn = allItems.FirstOrDefault(conn => conn != null && conn.Data.Count > 382 &&
                    conn.Data[0].StartsWith("CON") &&
                    (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                    conn.Data[382] == shp.Data[2]);  // 上流が当ストリーム
            // Without an upstream connector the pass ends here, with no stream copies and no
            // change to Data[1091] or Data[1092], and no message is printed.
            if (prevConn == null)
            {
                return;
            }

            // チェック弁下流ストリームのConnectorを探す（入口Connectorのデータアイテム２は"prli"／"prnn"で始まる）
            DrawingItem? nextConn = allItems.FirstOrDefault(conn => conn != null && conn.Data.Count > 381 &&
                    conn.Data[0].StartsWith("CON") &&
                    (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                    conn.Data[381] == shp.Data[2]);  // 下流が当ストリーム
            // The same early end applies when no downstream connector names this item.
            if (nextConn == null)
            {
                return;
            }

            // Connector values go into the 21xx slots, which chekCalculations3 later scales into
            // display slots; upstream values fill 2131–2142 and downstream values fill 2151–2160.
            shp.Data[2131] = prevConn.Data[114];
            shp.Data[2151] = nextConn.Data[113];

            shp.Data[2133] = prevConn.Data[130];
            shp.Data[2152] = nextConn.Data[130];

            shp.Data[2135] = prevConn.Data[112];
            shp.Data[2154] = nextConn.Data[112];

            shp.Data[2136] = prevConn.Data[127];
            shp.Data[2155] = nextConn.Data[127];

            shp.Data[2140] = prevConn.Data[128];
            shp.Data[2159] = nextConn.Data[128];

            shp.Data[2142] = prevConn.Data[334];

            // 液体の場合
            if (nextConn != null && nextConn.Data[1].StartsWith("prli"))
            {
                shp.Data[2134] = prevConn.Data[146];
                shp.Data[2137] = prevConn.Data[152];
                shp.Data[2138] = prevConn.Data[143];
                shp.Data[2139] = prevConn.Data[144];
                shp.Data[2141] = prevConn.Data[145];

                shp.Data[2153] = nextConn.Data[146];
                shp.Data[2156] = nextConn.Data[148];
                shp.Data[2160] = nextConn.Data[145];
            }

            // The values are re-read after the mode rules and the KV step, so the comparison uses
            // what this pass produced.
            if (!double.TryParse(shp.Data[2104], out double Pri)) Pri = double.NaN;
            if (!double.TryParse(shp.Data[2105], out double Pro)) Pro = double.NaN;
            if (!double.TryParse(shp.Data[2106], out double DPr)) DPr = double.NaN;

            // 相対誤差
            double dDri = GetNormalizedDifference(Pri, oldPrI);
            double dDro = GetNormalizedDifference(Pro, oldPrO);
            double dDDP = GetNormalizedDifference(DPr, oldDP);

            // 誤差設定を取得と判定
            if (!double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out double tol)) tol = 1e-3;
            // A NaN difference makes its comparison false, so any NaN prevents convergence.
            bool converged = dDri < tol && dDro < tol && dDDP < tol;
            shp.Data[1091] = converged ? "chekC101" : "chekX101";  // 誤差最大値が誤差値未満ならC101　収斂計算終了
            // Data[1092] receives the largest of the three differences whether or not the pass
            // converged.
            shp.Data[1092] = Math.Max(Math.Max(dDri, dDro), dDDP).ToString();

            // ΔP < 0 なら W
            if (converged && double.TryParse(shp.Data[2106], out double dp2) && dp2 < 0)
            {
                // A converged negative drop replaces the converged code with the W code. An
                // unconverged pass keeps its code whatever the sign of the drop.
                shp.Data[1091] = "chekW101";
            }

            // Mainに計算情報を印字
            (System.Windows.Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>
        /// The inverse of chekCalculations1 for the solved and copied values: base-unit 21xx slots
        /// are multiplied by GetA back into display slots 11xx. Temperatures use the affine form
        /// A·x + B; e.g. if A were 1.8 and B were 32, a stored 100 would display as 212. Slots 2138
        /// and 2139 are copied without scaling.
        /// </summary>
        public static void chekCalculations3(DrawingItem item)
        {
            // 【Prをゲージに】 取得
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[1131] = item.Data[2131] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2131]) * UnitSettingWindow.GetA("Presg")).ToString();

            item.Data[1133] = item.Data[2133] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2133]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1134] = item.Data[2134] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2134]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1135] = item.Data[2135] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2135]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            item.Data[1136] = item.Data[2136] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2136]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1137] = item.Data[2137] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2137]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2138])).ToString();
            item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2139])).ToString();
            item.Data[1140] = item.Data[2140] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2140]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1141] = item.Data[2141] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2141]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1142] = item.Data[2142] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2142]) * UnitSettingWindow.GetA("Mflow")).ToString();

            item.Data[1151] = item.Data[2151] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2151]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1152] = item.Data[2152] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2152]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1153] = item.Data[2153] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2153]) * UnitSettingWindow.GetA("Mflow")).ToString();
            item.Data[1154] = item.Data[2154] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2154]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
            item.Data[1155] = item.Data[2155] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2155]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1156] = item.Data[2156] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2156]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1159] = item.Data[2159] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2159]) * UnitSettingWindow.GetA("Viscosity")).ToString();
            item.Data[1160] = item.Data[2160] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2160]) * UnitSettingWindow.GetA("Viscosity")).ToString();
        }

        /// <summary>
        /// Rebuilds the displayed inputs from their base-unit copies with the current GetA factors
        /// after the unit settings change. For 1101–1103 the "&lt;empty&gt;" test is made on the
        /// displayed slot itself. The pressures are formatted through ToCleanDoubleString15, while
        /// 1115 uses plain ToString.
        /// </summary>
        public static void chekApplyUnitChange(DrawingItem item)
        {
            // 【座標】
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            // 【Prg、Prga】 取得
            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : (ToCleanDoubleString15(ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : (ToCleanDoubleString15(ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg")));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : (ToCleanDoubleString15(ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1114] = item.Data[2114] == "<empty>" ? "<empty>" : (ToCleanDoubleString15(ToDouble(item.Data[2114]) * UnitSettingWindow.GetA("Presa")));
            item.Data[1115] = item.Data[2115] == "<empty>" ? "<empty>" : (ToDouble(item.Data[2115]) * UnitSettingWindow.GetA("LVflow")).ToString();
        }

        private static readonly Dictionary<int, int> pressdropMap = new()
        {
            [0] = 1101,
            [1] = 1102,
            [2] = 1103
        };

        /// <summary>
        /// Computes the drop as ((liquid volume flow + vapor volume flow) / KV)² / 98.0665. For
        /// example, if that sum over KV is 9.80665, the drop is 96.1704 / 98.0665 ≈ 0.9807. A KV of
        /// zero or below leaves Data[2106] untouched, and so does a missing or short upstream connector.
        /// </summary>
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            double kv = ToDouble(item.Data[1107]);   // KV値
            if (kv <= 0) return;

            // チェック弁上流ストリームのConnectorを探す
            DrawingItem? linkedConnector = allItems.FirstOrDefault(conn =>
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data.Count > 382 &&
                conn.Data[382] == item.Data[2]);

            // Data[147] is the highest slot read below, hence the count guard.
            if (linkedConnector == null || linkedConnector.Data.Count <= 147)
                return;

            double liquidVolumeFlow = ToDouble(linkedConnector.Data[131]);
            double vaporVolumeFlow = ToDouble(linkedConnector.Data[147]);

            item.Data[2106] = (Math.Pow((liquidVolumeFlow + vaporVolumeFlow) / kv, 2) / 98.0665).ToString();  //  kgf/cm2  
        }

        /// <summary>
        /// Reloads everything shown from item and makes it the window's current item.
        /// SavePressuresData calls this last so that the form shows the values after recalculation.
        /// A null item or null Data leaves the window as it was.
        /// </summary>
        public void chekRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null) return;


            // currentItem を新しいアイテムで差し替え
            currentItem = item;
            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], "chekRefreshFromData");

            RefreshViewModelFromData(item);

            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);
            // Re-applies the lock state in every open window of this type, each against its own
            // current item rather than against item.
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w is chekWindow win && win.Tag is DrawingItem orgitem)
                {
                    win.TextBoxLockState();
                }
            }

            // Run-button enablement depends on all items, so it is re-evaluated on each refresh.
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            AppSettings.LoadErrorMessages(); // ← ファイルから最新の定義を読み直し
            ShowChekErrorUI(item);  // ← ステータスや説明欄も更新
            ShowChekRenderingErrorUI(item);   // ← 入口出口のエラー

            // Redraws only this item's shape in the local viewport.
            RerenderSigleShape3D(item);
        }

        private PressDropViewModel viewModel;

        /// <summary>
        /// Copies item values into the view model. SafeGet reads currentItem, not item, so callers
        /// set currentItem first, as the constructor and chekRefreshFromData do. SafeGet also
        /// writes "-" into blank slots, so opening the window can change Data. Slots 993 and 995
        /// are read directly, and the unit labels come from project settings.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            // 単一プロパティ（文字列の TextBox に直接）
            NameBox.Text = item.Data[2];

            viewModel.Service = SafeGet(201, "-");
            viewModel.Note = SafeGet(202, "-");
            viewModel.Memo = SafeGet(203, "-");

            // 圧力の設定値を読み込む
            viewModel.InletPressure = SafeGet(1101, "-");
            viewModel.OutletPressure = SafeGet(1102, "-");
            viewModel.PressureDrop = SafeGet(1103, "-");

            // 基準差圧入力
            viewModel.ReferPressureDrop = SafeGet(1114, "-");
            viewModel.KVValue = SafeGet(1107, "-");
            viewModel.ReferFlow = SafeGet(1115, "-");
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.VolumeChekUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];

            // 方向・向き
            viewModel.SelectedFlip = currentItem.Data[993];
            viewModel.CapRotation = SafeGet(994, "-");
            viewModel.SelectedOrientation = currentItem.Data[995];
            viewModel.Rotation = SafeGet(996, "-");

            viewModel.PlotX = SafeGet(997, "-");
            viewModel.PlotY = SafeGet(998, "-");
            viewModel.SpoolDiameter = SafeGet(999, "-");
            viewModel.SpoolLength = SafeGet(1000, "-");
            viewModel.Elevation = SafeGet(1001, "-");
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.PipeDiameterUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1015];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            viewModel.KVUnit = "m3/hr·√kPa";
            viewModel.RotationUnit = "º";

            // ================================
            // KV入力可否の制御
            // ================================
            viewModel.IsKVMode =
                string.Equals(SafeGet(1109, "False"), "True", StringComparison.OrdinalIgnoreCase);

            // The two branches are exclusive: the KV box is editable with the input style only in
            // KV mode, and otherwise read-only, disabled and styled read-only. TextBoxLockState
            // handles the pressure boxes.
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
        /// Bindable form state; every value is a string, as stored in Data. Most setters raise
        /// PropertyChanged on every assignment, while SelectedOrientation, SelectedFlip and
        /// IsKVMode raise it only when the value actually changes.
        /// </summary>
        public class PressDropViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Fixed choice lists; the initial selected values match their first entries.
            /// </summary>
            public System.Collections.ObjectModel.ObservableCollection<string> Orientations { get; } =
                new System.Collections.ObjectModel.ObservableCollection<string> { "Horizontal", "Vertical" };

            private string _selectedOrientation = "Horizontal";
            private string _selectedFlip = "Normal";

            public System.Collections.ObjectModel.ObservableCollection<string> Flips { get; } =
                new System.Collections.ObjectModel.ObservableCollection<string> { "Normal", "Flipped" };

            #region --- 他フィールド ---
            private string _service;
            public string Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }

            private string _note;
            public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }

            private string _memo;
            public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }

            private string _inlet;
            public string InletPressure { get => _inlet; set { _inlet = value; OnPropertyChanged(nameof(InletPressure)); } }

            private string _pressureunit;
            public string PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); } }

            private string _outlet;
            public string OutletPressure { get => _outlet; set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); } }

            private string _drop;
            public string PressureDrop { get => _drop; set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); } }

            private string _referpressuredrop;
            public string ReferPressureDrop { get => _referpressuredrop; set { _referpressuredrop = value; OnPropertyChanged(nameof(ReferPressureDrop)); } }

            private string _referflow;
            public string ReferFlow { get => _referflow; set { _referflow = value; OnPropertyChanged(nameof(ReferFlow)); } }

            private string _pressuredropunit;
            public string PressureDropUnit { get => _pressuredropunit; set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); } }

            private string _volumechekunit;
            public string VolumeChekUnit { get => _volumechekunit; set { _volumechekunit = value; OnPropertyChanged(nameof(VolumeChekUnit)); } }

            private string _kvValue;
            public string KVValue { get => _kvValue; set { _kvValue = value; OnPropertyChanged(nameof(KVValue)); } }

            private string _kvunit;
            public string KVUnit { get => _kvunit; set { _kvunit = value; OnPropertyChanged(nameof(KVUnit)); } }

            private string _elev;
            public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }

            private string _elevationunit;
            public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }

            private string _plotx;
            public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }

            private string _ploty;
            public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }

            private string _plotunit;
            public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }

            private string _spooldiameter;
            public string SpoolDiameter { get => _spooldiameter; set { _spooldiameter = value; OnPropertyChanged(nameof(SpoolDiameter)); } }

            private string _spoollength;
            public string SpoolLength { get => _spoollength; set { _spoollength = value; OnPropertyChanged(nameof(SpoolLength)); } }

            public string SelectedOrientation
            {
                get => _selectedOrientation;
                set { if (_selectedOrientation != value) { _selectedOrientation = value; OnPropertyChanged(nameof(SelectedOrientation)); } }
            }

            public string SelectedFlip
            {
                get => _selectedFlip;
                set { if (_selectedFlip != value) { _selectedFlip = value; OnPropertyChanged(nameof(SelectedFlip)); } }
            }

            private string _caprotation;
            public string CapRotation { get => _caprotation; set { _caprotation = value; OnPropertyChanged(nameof(CapRotation)); } }

            private bool _isKVMode = false;
            public bool IsKVMode
            {
                get => _isKVMode;
                set { if (_isKVMode != value) { _isKVMode = value; OnPropertyChanged(nameof(IsKVMode)); } }
            }

            private string _rotation;
            public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }

            private string _rotationunit;
            public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }

            private string _sizeunit;
            public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }

            private string _pipediameterunit;
            public string PipeDiameterUnit { get => _pipediameterunit; set { _pipediameterunit = value; OnPropertyChanged(nameof(PipeDiameterUnit)); } }

            #endregion

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Properties pass their own name through nameof, so renaming a property keeps its
            /// notification in step.
            /// </summary>
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Text-box behaviour shared through TextBoxHelper: mouse-down handling here and select-all
        /// on focus below.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { OBLELIX.Helpers.TextBoxHelper.HandleMouseDown(sender, e); }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        { OBLELIX.Helpers.TextBoxHelper.HandleSelectAll(sender); }

        /// <summary>
        /// Enter moves focus to the next control, and the resulting focus loss runs
        /// TextBox_LostFocus, which performs the save.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        { if (e.Key == Key.Enter) ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); }

        /// <summary>
        /// Saves the pressure inputs when a box loses focus with changed text. The trimmed text is
        /// compared with the stored Data slot for the named box. A box name that is not listed
        /// compares against "" and saves unless it is empty, and a sender that is not a TextBox
        /// always saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string oldValue = "";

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

        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        { if (e.Key == Key.Enter) ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); }

        /// <summary>
        /// Same change test as TextBox_LostFocus, applied to geometry, rotation, KV and reference
        /// inputs and ending in SaveOtherData. Example: PlotX showing "12" while Data[997] is "12"
        /// does nothing.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string oldValue = "";

                switch (tb.Name)
                {
                    case "CapRotationBox": oldValue = currentItem.Data[994]; break;
                    case "RotationBox": oldValue = currentItem.Data[996]; break;
                    case "PlotXBox": oldValue = currentItem.Data[997]; break;
                    case "PlotYBox": oldValue = currentItem.Data[998]; break;
                    case "ElevationBox": oldValue = currentItem.Data[1001]; break;
                    case "SpoolDiameterBox": oldValue = currentItem.Data[999]; break;
                    case "SpoolLengthBox": oldValue = currentItem.Data[1000]; break;
                    case "KVBox": oldValue = currentItem.Data[1107]; break;
                    case "ReferPressureDropBox": oldValue = currentItem.Data[1114]; break;
                    case "ReferFlowBox": oldValue = currentItem.Data[1115]; break;
                }
                if (newValue == (oldValue ?? ""))
                    return;
            }
            SaveOtherData();
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        { if (e.Key == Key.Enter) ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); }

        /// <summary>
        /// Same change test for the free-text fields, which go to SaveMinorData without any
        /// recalculation.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string oldValue = "";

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

        /// <summary>
        /// Validates the three pressure inputs, stores them, recalculates and refreshes. The order
        /// is: write Data, set the status flags, run chekCalculations1 for base values, run the
        /// direction pass and workbook refreshes, and finally call chekRefreshFromData, which
        /// reloads this form.
        /// </summary>
        private void SavePressuresData()
        {
            void Warn(string m) =>
                MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            // V validates through NumericOrEmpty, passing SafeGet as the getter for a slot's
            // current value and Warn for the message box. Its result replaces the view model
            // value.
            string V(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), Warn);
            // 呼び出しログ
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem, "SavePressuresData");

            // VMから取得し、入力チェック
            viewModel.InletPressure = V(viewModel.InletPressure, 1101, "InletPressure");
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, "OutletPressure");
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, "PressureDrop");

            // VMから取得し、 Data配列に設定
            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;
            // The status flags must follow the writes above, because they read slots 1101–1103.
            SavePressuresStatus(currentItem);

            // 計算式 現在の単位の値となる
            chekCalculations1(currentItem);

            // チェック弁上流ストリームのConnectorを探す（入口Connectorのデータアイテムは"prli"／"prnn"で始まる）
            LineCalculation line = new LineCalculation();
            // Runs the line pass for this item across all items; it reads the base-unit slots that
            // chekCalculations1 just filled.
            line.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 配管一覧リストの表示更新  配管編集を開いてあるなら自動的に更新する
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);

            // アクティブWorkBookに向けた更新（インストタンス直参照・反射なし）
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // 3D機器の状態表示更新 エラーチェック関数を呼んで親ウインドに遡って更新する
            chekRefreshFromData(currentItem);

            // 変更済みの印
            WinHelper.MarkDirty("SavePressuresData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Sets entry flags from the displayed inputs: a blank or "&lt;empty&gt;" value gives
        /// "&lt;empty&gt;", and anything else gives the entered code. The drop flag is
        /// "&lt;empty&gt;" only when the drop is empty and Data[1109] equals "false" ignoring case.
        /// With "True", or any other text such as "", an empty drop still counts as entered.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1100] = (IsEmpty(currentItem.Data[1103]) && string.Equals(currentItem.Data[1109], "false", StringComparison.OrdinalIgnoreCase)) ? "<empty>" : "PRESSDROP_ENTERED";
        }

        /// <summary>
        /// Validates the remaining numeric inputs and stores them, then runs chekCalculations1,
        /// redraws the connected shapes, re-runs all error checks, and refreshes the pipe workbook
        /// and the main grid.
        /// </summary>
        private void SaveOtherData()
        {
            static void Warn(string m) =>
                MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            // V1 accepts any number or empty, V2 only a positive number or empty, and V3 a number
            // from min to max. Each takes SafeGet for the stored value and Warn for messages.
            string V1(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), Warn);
            string V2(string value, int idx, string label) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(value, idx, label, id2 => SafeGet(id2, "-"), Warn);
            string V3(string v, int idx, string label, double min, double max) => OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, id => SafeGet(id, "-"), min, max, Warn);
            // 呼び出しログ
            MainWindow? mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow.LogAutoCaller(currentItem, "SaveOtherData");

            // The plot bounds come from project settings 501 and 502; X and Y must lie between 0
            // and these values.
            double maxX = ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double maxY = ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // VMから取得し、入力チェック
            viewModel.Elevation = V1(viewModel.Elevation, 1001, "Elevation");
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, maxX);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, maxY);
            viewModel.SpoolDiameter = V2(viewModel.SpoolDiameter, 999, "Diameter");
            viewModel.SpoolLength = V2(viewModel.SpoolLength, 1000, "Length");
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");
            viewModel.KVValue = V2(viewModel.KVValue, 1107, "KV Value");
            viewModel.ReferPressureDrop = V2(viewModel.ReferPressureDrop, 1114, "Reference Pressure Drop");
            viewModel.ReferFlow = V2(viewModel.ReferFlow, 1115, "Reference Chek");

            viewModel.CapRotation = V2(viewModel.CapRotation, 994, "Cap Rotation");

            // The view model now holds validated text, which is written to Data before
            // chekCalculations1 reads it.
            currentItem.Data[994] = viewModel.CapRotation;
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.SpoolDiameter;
            currentItem.Data[1000] = viewModel.SpoolLength;
            currentItem.Data[1001] = viewModel.Elevation;

            currentItem.Data[1107] = viewModel.KVValue;
            currentItem.Data[1114] = viewModel.ReferPressureDrop;
            currentItem.Data[1115] = viewModel.ReferFlow;

            // 計算式 現在の単位の値となる
            chekCalculations1(currentItem);

            LineCalculation line = new LineCalculation();

            // 接続リストにある形状図すべてを描画する
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

            // 全チェック
            line.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            // 配管一覧リストの編集更新
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);

            // グリッド更新
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);

            // 変更済みの印
            WinHelper.MarkDirty("SaveOtherData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Stores the free-text fields as typed, without validation. It then refreshes the pipe
        /// workbook, the selected 3D grid and the main grid; none of these fields feeds the
        /// calculations.
        /// </summary>
        private void SaveMinorData()
        {
            // 呼び出しログ
            MainWindow? mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow.LogAutoCaller(currentItem, "SaveMinorData");

            double maxX = ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double maxY = ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            // 配管一覧リストの編集更新
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            // 編集中WKBのグリッドを最新データで再描画（編集中のみ）
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);


            // グリッド更新
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);

            // 変更済みの印
            WinHelper.MarkDirty("SaveMinorData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Writes the chosen flip into Data[993] and marks the project dirty. No redraw or checks
        /// happen here; those run in ComboBox_DropDownClosed.
        /// </summary>
        private void FlipBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against calls raised before the view model or the item is set.
            if (viewModel == null || currentItem == null) return;

            // ViewModel → DrawingItem
            currentItem.Data[993] = viewModel.SelectedFlip;

            // 変更済みの印
            WinHelper.MarkDirty("FlipBox_SelectionChanged (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Same as FlipBox_SelectionChanged, for orientation in slot 995.
        /// </summary>
        private void VertHoriBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null) return;

            currentItem.Data[995] = viewModel.SelectedOrientation;

            // 変更済みの印
            WinHelper.MarkDirty("VertHoriBox_SelectionChanged (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// When a drop-down closes, runs the full error check, refreshes the pipe workbook and
        /// redraws the connected shapes.
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // 全チェック
            LineCalculation line = new LineCalculation();
            line.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            // 配管一覧リストの編集更新
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);

            // 接続リストにある形状図すべてを描画する
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

            // 変更済みの印
            WinHelper.MarkDirty("ComboBox_DropDownClosed (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// A click anywhere in the window moves keyboard focus to the tab control, taking it away
        /// from any text box being edited. If the click lies inside the 3D viewport, focus is then
        /// given to the viewport instead.
        /// </summary>
        private void chekWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source) return;

            Keyboard.Focus(MainTabControl);

            // クリック位置が3Dビューの中か調べる
            bool insideViewport = false;
            // Walks up the visual tree from the clicked element until it reaches view1 or the
            // root.
            for (DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, view1))
                {
                    insideViewport = true;
                    break;
                }
            }

            if (insideViewport)
            {
                // Deferred to Input priority so that it runs after this mouse handling completes
                // and after the tab control has taken focus.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Escape closes the window except while a TextBox has keyboard focus; NameBox handles its
        /// own Escape to restore the name.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            // 入力中の TextBox では閉じない
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Sets which pressure boxes are editable from slots 1096 and 1097, then applies the KV
        /// rules. If both slots are empty, all three boxes are unlocked; the single-lock switch
        /// applies next, and the multi-lock switch applies last and overrides it. KV mode then
        /// locks the drop box regardless. Example: "LOCK_IN" with "LOCK_PD" ends with inlet
        /// unlocked and drop locked. A value that matches no case leaves the boxes unchanged.
        /// </summary>
        private void TextBoxLockState()
        {
            void Lock(System.Windows.Controls.TextBox tb)
            {
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            void Unlock(System.Windows.Controls.TextBox tb)
            {
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            string lockState = currentItem.Data[1096];
            string lockStateMulti = currentItem.Data[1097];

            if (lockState == "<empty>" && lockStateMulti == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            switch (lockState)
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

            switch (lockStateMulti)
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

            // KVモードなら差圧は入力不可
            if (currentItem.Data[1109] == "True")
            {
                Lock(PressureDropBox);
            }

            // The KV check box is disabled only when a drop is entered outside KV mode; every
            // other combination leaves it enabled.
            bool pressDropEntered = currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED";

            if (currentItem.Data[1109] != "True" && pressDropEntered)
            {
                KVCheckBox.IsEnabled = false;
            }

            if (pressDropEntered && currentItem.Data[1109] == "True")
            {
                KVCheckBox.IsEnabled = true;
            }

            if (!pressDropEntered && currentItem.Data[1109] != "True")
            {
                KVCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the comma-separated status codes in Data[1091] from the item's own slots, then
        /// applies the first code. The list is padded so index 1091 exists, and the slot is cleared
        /// first. Codes are added in this order: direction, slot 1090, missing mode, KV; if none
        /// apply, the ready code.
        /// </summary>
        public static void CheckChekErrors(DrawingItem item)
        {
            if (item == null) return;

            while (item.Data.Count <= 1091)
            {
                item.Data.Add("");
            }
            item.Data[1091] = "";

            // Get returns the trimmed value, or "" when the slot is null or beyond the list.
            string Get(int index) => index >= item.Data.Count ? "" : (item.Data[index]?.Trim() ?? "");
            static bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            List<string> errors = new List<string>();

            // 接続口の向き（i/o）を集める
            List<char> directions = Enumerable.Range(3, 20)
                .Select(i => Get(i))
                .Where(s => !IsEmpty(s))
                .Select(s => s.Trim())
                .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')
                .ToList();

            if (directions.Count == 0 || directions.All(c => c == 'i') || directions.All(c => c == 'o'))
            {
                errors.Add("chekN101");
            }

            // Slot 1090 is read directly; the padding above covers its index. Its content is
            // appended to "chek" as an extra code.
            if (!IsEmpty(item.Data[1090]))
            {
                errors.Add("chek" + item.Data[1090]);
            }

            // An empty mode slot adds chekE101; chekCalculations2 derives nothing without a mode.
            if (IsEmpty(Get(1095)))
            {
                errors.Add("chekE101");
            }

            string kv = Get(1107);
            // In KV mode the KV value must parse as a number above zero. An empty, unparsable,
            // zero or negative value adds chekE102.
            if (Get(1109) == "True" && (IsEmpty(kv) || !double.TryParse(kv, out double kvValue) || kvValue <= 0))
            {
                errors.Add("chekE102");
            }

            if (errors.Count == 0)
            {
                errors.Add("chekR101");
            }

            // ApplyChekState reads this slot, so it is written before the call.
            item.Data[1091] = string.Join(",", errors);
            ApplyChekState(item);
        }

        /// <summary>
        /// Shows the codes in Data[1091] in the status text and the description box, but only when
        /// item is this window's current item. Each code's definition is a comma list: message,
        /// background, foreground, a fourth field used by ApplyChekState, and an optional status
        /// text. Codes without a definition are skipped.
        /// </summary>
        public void ShowChekErrorUI(DrawingItem item)
        {
            if (!ReferenceEquals(currentItem, item)) return;

            string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length != 0)
            {
                List<string> lines = new List<string>();
                string statusText = null;
                // Defaults used when the first code gives no usable colours: translucent red with
                // black text.
                Brush background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 255, 0, 0));
                Brush foreground = Brushes.Black;

                foreach (string code in codes)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(code, out string definition))
                    {
                        string[] parts = definition.Split(',');
                        if (parts.Length >= 3)
                        {
                            lines.Add("• " + parts[0].Trim());
                            // Only the first code sets colours and status text; a later repeat of
                            // the same code matches too, but sets the same values again.
                            if (code == codes[0])
                            {
                                // A colour string the converter rejects is ignored. If only the
                                // foreground fails, the background from the definition has already
                                // been assigned.
                                try
                                {
                                    background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", lines);
                // statusText stays null when the first code has no definition or no fifth field.
                StatusTextBlock.Text = statusText;
                StatusTextBlock.Background = background;
                StatusTextBlock.Foreground = foreground;
            }
            else
            {
                // When there are no codes at all, the panel shows a green "Unknown Status" and an
                // empty description.
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }

            // Re-applies the state code and asks the main window to redraw the shape after the UI
            // update.
            ApplyChekState(item);
        }

        /// <summary>
        /// Shows 3D rendering codes the same way as ShowChekErrorUI, using ErrorMessages3D. The
        /// code slot depends on the kind prefix of Data[0]: 439 for SHP and 533 for CON; any other
        /// kind returns without touching the UI. Unlike ShowChekErrorUI, it does not check whether
        /// item is the current item.
        /// </summary>
        public void ShowChekRenderingErrorUI(DrawingItem item)
        {
            string kind = item?.Data?[0] ?? "";
            string raw;
            if (kind.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                raw = item.Data.Count <= 439 ? "" : (item.Data[439] ?? "");
            }
            else if (kind.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                raw = item.Data.Count <= 533 ? "" : (item.Data[533] ?? "");
            }
            else
            {
                return;
            }

            // "<empty>" and blank values count as no codes.
            string[] codes = string.IsNullOrWhiteSpace(raw) || raw == "<empty>"
                ? Array.Empty<string>()
                : raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (codes.Length != 0)
            {
                List<string> lines = new List<string>();
                string statusText = null;
                Brush background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 255, 0, 0));
                Brush foreground = Brushes.Black;

                foreach (string code in codes)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(code, out string definition))
                    {
                        string[] parts = definition.Split(',');
                        if (parts.Length >= 3)
                        {
                            string line = "• " + parts[0].Trim();
                            // For SHP items, a code ending in W101 gets the collision tags from
                            // GetShapeAabbCrashItemTags appended on an indented second line.
                            if (kind.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) && code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                List<string> crashTags = GetShapeAabbCrashItemTags(item);
                                if (crashTags.Count > 0)
                                {
                                    line = line + "\n  → Collision item : " + string.Join(", ", crashTags);
                                }
                            }
                            lines.Add(line);

                            if (code == codes[0])
                            {
                                try
                                {
                                    background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", lines);
                Status3DTextBlock.Text = statusText;
                Status3DTextBlock.Background = background;
                Status3DTextBlock.Foreground = foreground;
                // Returns here so that the green defaults below apply only when there are no
                // codes.
                return;
            }

            Status3DTextBlock.Text = "Unknown Status";
            Status3DTextBlock.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0, 255, 0));
            Status3DTextBlock.Foreground = Brushes.DarkGreen;
            ErrorDescription3DBox.Text = "";
        }

        /// <summary>
        /// Reads the collision tag list from Data[441], either as a JSON string array or, if that
        /// parse throws, as a comma list. Blanks are dropped, duplicates are removed ignoring case
        /// with the first spelling kept, and the rest are sorted. Example: "P2, p1, P1" is not JSON
        /// and yields P2 and p1, sorted to p1, P2. A JSON null gives an empty list.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            string raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                // Null options make the serializer use its defaults.
                List<string> parsed = JsonSerializer.Deserialize<List<string>>(raw, (JsonSerializerOptions)null);
                List<string> tags = parsed?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
                return tags ?? new List<string>();
            }
            catch
            {
                // JSONでなければカンマ区切りとして読む
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Takes the first code in Data[1091], copies the fourth field of its ErrorMessages
        /// definition into Data[122], and asks the main window to redraw the shape by name. With no
        /// codes nothing happens; with an unknown code or a short definition, Data[122] is left
        /// unchanged but the redraw still runs.
        /// </summary>
        public static void ApplyChekState(DrawingItem item)
        {
            if (item == null) return;

            string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length == 0) return;

            if (AppSettings.ErrorMessages.TryGetValue(codes[0], out string definition))
            {
                string[] parts = definition.Split(',');
                if (parts.Length >= 4)
                {
                    item.Data[122] = parts[3].Trim();
                }
            }

            (System.Windows.Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Turning KV mode on sets slot 1109 to "True" and marks the drop as entered. Turning it
        /// off marks the drop entered unless the drop box shows "&lt;empty&gt;". The direction pass
        /// and workbook refreshes follow, but this form is not reloaded here.
        /// </summary>
        private void KVCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (KVCheckBox.IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "True";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";          //一旦設定する
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "False";
                currentItem.Data[1100] = PressureDropBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";  //一旦設定する（未定）
            }

            // チェック弁上流側Connectorを探す
            LineCalculation line = new LineCalculation();
            line.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 配管一覧リストの編集更新
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);

            // アクティブWorkBookに向けた更新（インストタンス直参照・反射なし）
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // 変更済みの印
            WinHelper.MarkDirty("KVCheckBox_Click (" + currentItem.Data[2] + ")");
        }
        /// <summary>
        /// Derives KV as Q / √(Pi · 98.0665) from the base-unit reference drop and flow (2114 and
        /// 2115), both of which must be above zero. Example: Pi = 1 and Q = 19.8058 give √98.0665 ≈
        /// 9.9029 and KV ≈ 2.0. DiffPressCalculation2 inverts this: a flow of 19.8058 over a KV of
        /// 2 gives a drop of about 1.
        /// </summary>
        private void CalculateKV_Click(object sender, RoutedEventArgs e)
        {
            double Pi = ToDouble(currentItem.Data[2114]); // 基準差圧入力（現計量単位）
            if (Pi <= 0) return;
            double Q = ToDouble(currentItem.Data[2115]); // 基準流量
            if (Q <= 0) return;

            // KV計算
            double dP2 = (Pi * 98.0665);  // 現計量単位のデータを引用 
            double KV = Q / Math.Pow(dP2, 0.50);  // 現計量単位のデータを引用 

            // 基準単位による値を設定
            currentItem.Data[1107] = KV.ToString();
            // The result is stored in Data[1107] without unit scaling and returned to the view
            // model through SafeGet.
            viewModel.KVValue = SafeGet(1107, "-");

            // 全チェック
            LineCalculation line = new LineCalculation();
            // チェック弁上流、下流 に向けて行う
            line.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            // 配管一覧リストの編集更新
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);

            // 変更済みの印
            WinHelper.MarkDirty("CalculateKV_Click (" + currentItem.Data[2] + ")");
        }

        // -------------------------------------------------------------------
        // Grid結果
        // -------------------------------------------------------------------

        // Results behavior is centralized in ShapeWinGridResult.

        // GridResult 初期化と列定義テンプレート
        private void GridResultsR1Initial()
        {
            // The catalog defaults must be loaded before the columns are built from them.
            GridCatalogDefaults.EnsureLoaded();
            this.chekresultsR1VM.SetColumns(AllItems, "chek");
            ChekResultsGridR1.ConfigureWidths(240, 0);
            // The grid receives the row collection and a one-element array holding Data[0];
            // GridResultsR1AddRows fills the rows afterwards.
            ChekResultsGridR1.SetData(this.chekresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        private readonly MatrixViewModel chekresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel chekresultsR2VM = new MatrixViewModel();
        /// <summary>
        /// Clears and re-adds the rows for slots 2, 1104, 1105 and 1106, so calling it again does
        /// not duplicate rows.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            this.chekresultsR1VM.Rows.Clear();
            this.chekresultsR1VM.AddRow("chek", 2, AllItems);
            this.chekresultsR1VM.AddRow("chek", 1104, AllItems);
            this.chekresultsR1VM.AddRow("chek", 1105, AllItems);
            this.chekresultsR1VM.AddRow("chek", 1106, AllItems);
        }

        // ================================================
        // ローカル形状だけ再描画
        // ================================================
        public void RemoveSigleShape3D(string tag)
        {
            // Tag が tag と等しい Element3D を削除（ラベル 'c'/'o' プレフィックスが付かないのでフォールバック無し）
            List<HelixToolkit.Wpf.SharpDX.Element3D> list =
                view1.Items.Where(m => m.Tag?.ToString() == tag).ToList();

            // SharpDX.Element3D コレクションなので個別に Remove 呼び出し
            foreach (var m in list)
            {
                view1.Items.Remove(m);
            }

            // Overlay labels are removed by tag: the item name prefixed with "t", "l" and "n".
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        /// <summary>
        /// Removes the item's existing elements and labels by name, then draws it again if Data[1]
        /// starts with "chek". Flange stream labels are added in every case, and items without a
        /// name are skipped.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;

            string tagName = item.Data[2];
            RemoveSigleShape3D(tagName);

            if (item.Data[1].StartsWith("chek")) { Shape3DRenderer.RenderChek(view1, OverlayCanvas, item, AllItems, true); }

            // override が変わってもフランジラベルが消えないように常時追加
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        /// <summary>
        /// When the geometry tab is selected, adds the paved ground and defers the fit to Render
        /// priority. If the viewport is still under 2 pixels wide or high, a one-shot SizeChanged
        /// handler waits for a usable size, unsubscribes itself, and then fits.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ジオメトリタブが選択されていなければスキップ
            if (GeometryTab.IsSelected)
            {
                //// 描画安定のため 1 フレーム遅延してから Fit
                Shape3DRenderer.AddGroundPaved(view1, null, true);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 幅/高さが取れていなければ SizeChanged で確実に Fit
                    if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                    {
                        void Once(object s, SizeChangedEventArgs args)
                        {
                            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
                            {
                                view1.SizeChanged -= Once;
                                ZoomFitSingleShape3D("South", 1.3);
                            }
                        }
                        view1.SizeChanged += Once;
                    }
                    else
                    {
                        ZoomFitSingleShape3D("South", 1.3);
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Redraws the current item first so the fit measures fresh geometry, then zooms to it from
        /// the given face using the margin factor.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data == null || view1 is null) return;

            // まず単一形状を描く（RenderShape が description も配置）
            RerenderSigleShape3D(currentItem);

            Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin, true);
        }

        // --- ViewCube controller ---
        private OBLELIX.Helpers.Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private OBLELIX.Helpers.Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        /// <summary>
        /// The face chosen last, read by the view cube through the constructor lambda.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Camera-sync timer, started in the constructor and passed to the dispose hook.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new System.Windows.Threading.DispatcherTimer();

        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");
        /// <summary>
        /// Stores the face so the view cube can read it, fits the shape from that side, and then
        /// lets the projection toggle read the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face, 1.3);
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps the camera type while keeping its position and directions, and matches the visible
        /// height. Perspective to orthographic uses width = 2·d·tan(fov/2)·aspect, where d is the
        /// look-vector length; e.g. d = 10, fov = 90° and aspect 1.5 give height 20 and width 30.
        /// The reverse turns width 30 back into 90°, clamped to 1–120°.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;
            // Each side is floored at 1, so a viewport that has not been measured does not divide
            // by zero.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);
            HelixToolkit.Wpf.SharpDX.Camera prev = view1.Camera;

            if (prev is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc && toOrthographic)
            {
                double d = pc.LookDirection.Length;
                double vfov = pc.FieldOfView * Math.PI / 180.0;
                double height = 2.0 * d * Math.Tan(vfov * 0.5);
                // The width is kept at least 0.1 even when the computed height is near zero.
                view1.Camera = new HelixToolkit.Wpf.SharpDX.OrthographicCamera
                {
                    Position = pc.Position,
                    LookDirection = pc.LookDirection,
                    UpDirection = pc.UpDirection,
                    Width = Math.Max(height * aspect, 0.1),
                    NearPlaneDistance = pc.NearPlaneDistance,
                    FarPlaneDistance = pc.FarPlaneDistance
                };
            }
            else if (prev is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc && !toOrthographic)
            {
                double d = oc.LookDirection.Length;
                double height = oc.Width / aspect;
                // d is floored at 1e-6 so that the division stays finite for a zero-length look
                // vector.
                double fov = 2.0 * Math.Atan((height * 0.5) / Math.Max(d, 1e-6)) * 180.0 / Math.PI;
                view1.Camera = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera
                {
                    Position = oc.Position,
                    LookDirection = oc.LookDirection,
                    UpDirection = oc.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, fov)),
                    NearPlaneDistance = oc.NearPlaneDistance,
                    FarPlaneDistance = oc.FarPlaneDistance
                };
            }
            // If the camera already has the requested type, neither branch runs and only these
            // steps apply: IsChangeFieldOfViewEnabled is set to false, the view is redrawn and the
            // cube is re-synced.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
    }
}
