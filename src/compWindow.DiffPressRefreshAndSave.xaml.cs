/*
 * Runs the compressor window's pressure calculation and keeps the window, its item's Data array
 * and the rest of the application in step. DiffPressCalculation2 works out inlet, outlet, pressure
 * drop, head and pressure ratio for an item from the connectors whose [381] and [382] fields name
 * it, and writes the results back into item.Data. compRefreshFromData repaints every grid and
 * control from Data and stores the item in currentItem, which the focus handlers and save methods
 * then read and write. When a text box loses focus and its trimmed text differs from its stored
 * field, one of three save routines runs. Each save routine validates view-model values, writes
 * them into Data, reruns compCalculations1 and refreshes the linked views before marking the
 * project dirty.
 */
using OBLELIX;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Models;
using OBLELIX.Utils;
using OBLELIX.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
namespace OBLELIX
{
    /// <summary>
    /// compWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class compWindow : Window
    {
        #region DiffPressCalculation2
        /// <summary>
        /// Static, so it works only through its arguments: item.Data holds the compressor's own
        /// fields, and allItems is searched for the two connectors tied to it. [2108] is written
        /// first, so every early return below leaves that field updated and the rest of the item
        /// unchanged.
        /// </summary>
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            // [2108] に [2107] の値を数値として正規化して写す（<empty> はそのまま）
            item.Data[2108] =
                item.Data[2107] == "<empty>"
                ? "<empty>"
                : CalculationHelper.ToDouble(item.Data[2107]).ToString(CultureInfo.InvariantCulture);

            // [2108] (VFlow) は数値かつ正値でないと計算しない
            string raw2108 = item.Data[2108];

            // 数値の場合は double パース
            if (!double.TryParse(raw2108, NumberStyles.Any, CultureInfo.InvariantCulture, out double baseFlow))
                return;

            // 正値チェック
            if (baseFlow <= 0)
                return;

            if (item == null || allItems == null) return;

            // data[0] が "CON" で始まり、prli or prnn
            var prliConn = allItems.FirstOrDefault(conn =>
                conn.Data[0].StartsWith("CON") && (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) && conn.Data.Count > 382 && conn.Data[382] == item.Data[2]);

            // Both searches use the same connector filter ([0] starts with "CON" and [1] starts
            // with "prli" or "prnn"). They differ only in which field must equal this item's name
            // [2]: [382] for prliConn above and [381] here. FirstOrDefault takes the first match
            // in allItems order, so if several connectors qualify, list order decides which one is
            // used.
            var plinConn = allItems.FirstOrDefault(conn =>
                conn.Data[0].StartsWith("CON") && (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) && conn.Data.Count > 381 && conn.Data[381] == item.Data[2]);

            // Both connectors must exist, because values from each are read below; if either is
            // missing, the item keeps its inputs.
            if (prliConn == null || plinConn == null)
                return;

            double efMass = CalculationHelper.ToDouble(prliConn.Data[144]);
            double efVol = CalculationHelper.ToDouble(plinConn.Data[144]);

            // Field [112] of each connector is shifted by 273.15 into Kelvin, so 40 becomes
            // 313.15; the guard further down rejects a result at or below zero.
            double tMassKelvin = CalculationHelper.ToDouble(prliConn.Data[112]) + 273.15;
            double tVolKelvin = CalculationHelper.ToDouble(plinConn.Data[112]) + 273.15;

            double phaseState = CalculationHelper.ToDouble(prliConn.Data[143]);

            // Either, both or neither of inlet [2104] and outlet [2105] may parse. Whichever end
            // parses is kept fixed and the other end is recomputed; when both parse, the inlet
            // wins.
            bool hasInlet = double.TryParse(item.Data[2104], NumberStyles.Any, CultureInfo.InvariantCulture, out double inlet);
            bool hasOutlet = double.TryParse(item.Data[2105], NumberStyles.Any, CultureInfo.InvariantCulture, out double outlet);

            // 入口・出口の両方とも入っていないとNG
            if (!hasInlet && !hasOutlet)
                return;

            // Field [110] of prliConn picks the branch: "LIQUID" finishes inside its own region,
            // "2PH" scales the flow first, and any other value goes straight to the ratio solver.
            string calcMethod = prliConn.Data[110];
            // actualVFlow starts at the parsed [2108] value and changes only in the 2PH case.
            double actualVFlow = baseFlow;
            double pressureRatio = double.NaN;
            double headFt = double.NaN;

            #region Liquid（必要液柱を[2106]に書いて終了）
            // The LIQUID branch needs only prliConn's density [127] and the [2108] value, so it
            // skips the positivity guard on the connector fields below.
            if (calcMethod == "LIQUID")
                {
                var rho = CalculationHelper.ToDouble(prliConn.Data[127]); // kg/m3
                // A non-positive density returns before any pressure field is written.
                if (rho <= 0) return;

                double gravity = 9.80665;
                // Example: [2108] = 10 and density 1000 give dpBar = 10 × 1000 × 9.80665 / 98066.5
                // = 1.0.
                double dpBar = baseFlow *  rho * gravity / 98066.5;

                 if (!hasInlet && !hasOutlet)
                        return;

                    // The given end is never changed. With an inlet, the outlet becomes inlet +
                    // dpBar, so inlet 2 with dpBar 1.0 writes an outlet of 3; without an inlet,
                    // the inlet becomes outlet − dpBar.
                    if (hasInlet)
                        item.Data[2105] = (inlet + dpBar).ToString(CultureInfo.InvariantCulture);
                    else
                        item.Data[2104] = (outlet - dpBar).ToString(CultureInfo.InvariantCulture);

                // The ratio uses the resolved inlet and outlet, converted to absolute by adding
                // 1.03323, as in the gas branch.
                double absIn = (hasInlet ? inlet : outlet - dpBar) + 1.03323;
                double absOut = (hasInlet ? inlet + dpBar : outlet) + 1.03323;
                // Continuing the example, absolute pressures of 3.03323 and 4.03323 give a ratio
                // of about 1.33.
                pressureRatio = absOut / absIn;
                item.Data[2106] = dpBar.ToString(CultureInfo.InvariantCulture);
                // [1126] holds a head value only in the gas path, so here it is set to "-", while
                // [2106] takes dpBar directly.
                item.Data[1126] = "-";
                item.Data[1127] = pressureRatio.ToString(CultureInfo.InvariantCulture);
                return;
                }
            #endregion
            #region Non-LIQUID Core（ΔP計算）

            // Any of these five inputs at or below zero stops the gas path. This guard also keeps
            // the division by [143] just below away from zero.
            if (phaseState <= 0 || efMass <= 0 || efVol <= 0 || tMassKelvin <= 0 || tVolKelvin <= 0)
                return;

            // R is 8314.462618 divided by [143]; for example, [143] = 2 gives R = 4157.231309. The
            // solver receives R together with each connector's [144] value and Kelvin temperature.
            double R = 8314.462618 / phaseState;

            if (calcMethod == "2PH")
            {
                double liqRatioSetup = CalculationHelper.ToDouble(prliConn.Data[146]);
                double wLiqRatio = CalculationHelper.ToDouble(prliConn.Data[334]);
                // The coefficient is [146] divided by [334], and it is 0 when [334] is not
                // positive; any non-positive coefficient ends the calculation. Example: [146] =
                // 0.2 and [334] = 0.4 give 0.5, so a [2108] of 10 becomes an actualVFlow of 20.
                double yCoefficientSetup = wLiqRatio > 0 ? liqRatioSetup / wLiqRatio : 0.0;
                if (yCoefficientSetup <= 0) return;
                actualVFlow = baseFlow / yCoefficientSetup;
            }

            // TrySolvePressureRatioFromHead fills pressureRatio and headFt; when it reports
            // failure, nothing beyond [2108] is written.
            if (!TrySolvePressureRatioFromHead(actualVFlow, efMass, tMassKelvin, efVol, tVolKelvin, R, out pressureRatio, out headFt))
                return;

            // Head is stored only after the solver has succeeded, and before the pressures are
            // written.
            item.Data[1126] = headFt.ToString(CultureInfo.InvariantCulture);

            double pIn;
            double pOut;
            // The known end is turned into absolute pressure by adding 1.03323 and is then
            // multiplied or divided by the ratio. Example with inlet 5 and ratio 2: pIn is 6.03323
            // and pOut is 12.06646, so [2105] becomes 11.06646 and [2106] becomes 6.06646.
            if (hasInlet)
            {
                pIn = inlet + 1.03323;
                pOut = pIn * pressureRatio;
            }
            else
            {
                pOut = outlet + 1.03323;
                // Math.Max keeps the divisor at no less than 1e-12, so a zero or negative ratio
                // cannot divide by zero or flip the sign. Example with only outlet 5 and ratio 2:
                // pOut is 6.03323, pIn is 3.016615, and the stored inlet is 1.983385.
                pIn = pOut / Math.Max(pressureRatio, 1e-12);
            }

            // Both ends are written back as gauge values, so the known end is rewritten with its
            // own value, give or take floating-point rounding.
            double inP = pIn - 1.03323;
            double outP = pOut - 1.03323;
            item.Data[2104] = inP.ToString(CultureInfo.InvariantCulture); // gauge [2104] = abs - 1.03323
            item.Data[2105] = outP.ToString(CultureInfo.InvariantCulture); // gauge [2105] = abs - 1.03323
            // The same offset is removed from both ends, so this gauge difference equals the
            // difference in absolute pressure.
            double dp = outP - inP;
            item.Data[2106] = dp.ToString(CultureInfo.InvariantCulture);
            item.Data[1127] = pressureRatio.ToString(CultureInfo.InvariantCulture);
            #endregion
        }

        #endregion

        /// <summary>
        /// Repaints the whole window from item.Data. currentItem is replaced first, so the focus
        /// handlers and save methods that read it afterwards work on this item.
        /// </summary>
        public void compRefreshFromData(DrawingItem item)
        {
            // A null item or a null Data array leaves the window and currentItem untouched.
            if (item == null || item.Data == null) return;

            currentItem = item;

            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], "compRefreshFromData");
            //#Grid2 基本項目系
            RefreshViewModelFromData(item);

            //#Grid3 入口・出口ノズル系
            if (SkipNozzleRefresh)
            {
                // グリッドをクリアせず、現在の data[] でノズルを表示する
                ApplyNozzleHeightRO();
            }
            else
            {
                // The maps and row collections are emptied together before RefreshNozzleRows,
                // which only appends; without this, rows would be duplicated and stale map entries
                // would stay behind.
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();
                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();
                RefreshNozzleRows();
            }


            //#Grid1 計算結果系
            GridResultsR1Initial();
            // GridResultsR1Initial runs before rows are added to the first results grid.
            GridResultsR1AddRows();

            //#Grid4 既存ノズル系
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
            // The same binder fills a second grid with "prnn" streams, mirroring the "prli" call
            // above.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);

            // Every open compWindow whose Tag is a DrawingItem, this one included, reapplies its
            // text-box lock state.
            foreach (System.Windows.Window window in Application.Current.Windows)
            {
                if (window is compWindow openConnWin)
                {
                    if (openConnWin.Tag is DrawingItem)
                    {
                        openConnWin.TextBoxLockState();
                    }
                }
            }

            // Run ボタン状態をグローバルデータから更新
            OBLELIX.Models.LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            // Error messages are reloaded before the two error panels are shown for the item.
            AppSettings.LoadErrorMessages();
            ShowCompErrorUI(item);
            ShowCompRenderingErrorUI(item);
            // The curve plot and the item's 3D shape are redrawn last, once Data and the grids are
            // current.
            UpdateCompCurvePlot();

            RerenderSigleShape3D(item);
        }
        #region RefreshNozzleRows

        /// <summary>
        /// Slots 3 to 22 of Data hold stream names. A name starting with "i" becomes an inlet row
        /// and one starting with "o" becomes an outlet row; anything else, including a "-" default,
        /// is skipped. Each row's allocation, height, depth, width and length come from offsets
        /// +940, +1010, +920, +880 and +840, so slot 5 reads fields 945, 1015, 925, 885 and 845.
        /// </summary>
        private void RefreshNozzleRows()
        {
            // inletIndex counts only accepted slots, so a map row number matches that row's
            // position in InletNozzleRows.
            int inletIndex = 0;

            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i, "-");
                if (string.IsNullOrEmpty(val)) continue;
                if (!val.StartsWith("i")) continue;

                InletNozzleRows.Add(new InletNozzleRow
                {
                    Value = val,
                    ComboValue1 = SafeGet(i + 940, "-"),
                    Value2 = SafeGet(i + 1010, "-"),
                    Value3 = SafeGet(i + 920, "-"),
                    Value4 = SafeGet(i + 880, "-"),
                    Value5 = SafeGet(i + 840, "-"),
                });

                // The map records the Data index behind each (row, column) cell, with columns in
                // the same order as the row fields and the headers set below.
                inletNozzleMap[(inletIndex, 0)] = i;
                inletNozzleMap[(inletIndex, 1)] = i + 940;
                inletNozzleMap[(inletIndex, 2)] = i + 1010;
                inletNozzleMap[(inletIndex, 3)] = i + 920;
                inletNozzleMap[(inletIndex, 4)] = i + 880;
                inletNozzleMap[(inletIndex, 5)] = i + 840;

                inletIndex++;
            }

            // The outlet pass rescans the same slots independently, with its own row counter.
            int outletIndex = 0;

            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i, "-");
                if (string.IsNullOrEmpty(val)) continue;
                if (!val.StartsWith("o")) continue;

                OutletNozzleRows.Add(new OutletNozzleRow
                {
                    Value = val,
                    ComboValue1 = SafeGet(i + 940, "-"),
                    Value2 = SafeGet(i + 1010, "-"),
                    Value3 = SafeGet(i + 920, "-"),
                    Value4 = SafeGet(i + 880, "-"),
                    Value5 = SafeGet(i + 840, "-"),
                });

                outletNozzleMap[(outletIndex, 0)] = i;
                outletNozzleMap[(outletIndex, 1)] = i + 940;
                outletNozzleMap[(outletIndex, 2)] = i + 1010;
                outletNozzleMap[(outletIndex, 3)] = i + 920;
                outletNozzleMap[(outletIndex, 4)] = i + 880;
                outletNozzleMap[(outletIndex, 5)] = i + 840;

                outletIndex++;
            }

            // The height, depth, width and length headers append the project unit from
            // UserSetItem.Data[1017]; only the height header has a tooltip.
            CompInletNozzleGrid.SetColumnHeader(0, "Stream Name", null);
            CompInletNozzleGrid.SetColumnHeader(1, "Allocation", null);
            CompInletNozzleGrid.SetColumnHeader(2, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from compressor bottom.");
            CompInletNozzleGrid.SetColumnHeader(3, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            CompInletNozzleGrid.SetColumnHeader(4, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            CompInletNozzleGrid.SetColumnHeader(5, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            // Rows are handed to the grid only after all headers are set.
            CompInletNozzleGrid.SetRows(InletNozzleRows);

            CompOutletNozzleGrid.SetColumnHeader(0, "Stream Name", null);
            CompOutletNozzleGrid.SetColumnHeader(1, "Allocation", null);
            CompOutletNozzleGrid.SetColumnHeader(2, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from compressor bottom.");
            CompOutletNozzleGrid.SetColumnHeader(3, "Nozzle\nDepth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            CompOutletNozzleGrid.SetColumnHeader(4, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            CompOutletNozzleGrid.SetColumnHeader(5, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", null);
            CompOutletNozzleGrid.SetRows(OutletNozzleRows);

            // ApplyNozzleHeightRO runs once the rows exist, as it does in the skip path of
            // compRefreshFromData.
            ApplyNozzleHeightRO();
        }

        /// <summary>
        /// Copies the item's fields into viewModel, mostly through SafeGet with "-" as the default,
        /// and sets each box's editability from the mode flags stored in Data.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            // ViewModel が未作成のケースも考慮
            if (viewModel == null)
            {
                // A new PressDropViewModel is created only when none exists; otherwise the
                // existing one is reused and overwritten.
                viewModel = new PressDropViewModel();
            }

            // Compではデータ[2]をコンプレッサ名として表示しているので、DataContext経由じゃなくて直接打ち込む
            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201, "-");// Service
            viewModel.Note = SafeGet(202, "-");// Note
            viewModel.Memo = SafeGet(203, "-");// Memo

            viewModel.InletPressure = SafeGet(1101, "-");// InletPressure
            viewModel.OutletPressure = SafeGet(1102, "-");// OutletPressure
            viewModel.PressureDrop = SafeGet(1103, "-");// PressureDrop

            // Units come from the project-wide UserSetItem rather than from the item, so every
            // compressor shows the same units.
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];// 1003	P
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];// 1002	P.<	

            viewModel.Rotation = SafeGet(996, "-");// Rotation
            viewModel.PlotX = SafeGet(997, "-");// PlotX
            viewModel.PlotY = SafeGet(998, "-");// PlotY

            viewModel.CompDepth = SafeGet(981, "-");// CompDepth
            viewModel.CompWidth = SafeGet(982, "-");// CompWidth
            viewModel.CompHeight = SafeGet(983, "-");// CompHeight
            viewModel.DesignMargin = SafeGet(1128, "-");// DesignMargin
            viewModel.Elevation = SafeGet(1001, "-");// Elevation
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];// 1018	S
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];// 1016	Z
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];// 1005	L
            // HeadUnit reads the same field, [1016], as ElevationUnit.
            viewModel.HeadUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];// 1016	Z


            // （任意）モードごとの表示制御
            viewModel.IsHeadMode = string.Equals(SafeGet(1109, "-"), "Head", StringComparison.OrdinalIgnoreCase);
            // Field [1109] sets the mode through a case-insensitive match, so "head" and "HEAD"
            // both count; a value matching neither leaves both flags false.
            viewModel.IsCurveMode = string.Equals(SafeGet(1109, "-"), "Curve", StringComparison.OrdinalIgnoreCase);
            // [1246] and [1247] enable data-driven axes only when they read "true" in any letter
            // case.
            viewModel.UseDataAxisX = string.Equals(SafeGet(1246, "false"), "true", StringComparison.OrdinalIgnoreCase);
            viewModel.UseDataAxisY = string.Equals(SafeGet(1247, "false"), "true", StringComparison.OrdinalIgnoreCase);

            // Head mode makes the head box editable with the blue input style; every other mode
            // makes it read-only and disabled.
            if (viewModel.IsHeadMode)
            {
                HeadBox.IsReadOnly = false;
                HeadBox.IsEnabled = true;
                HeadBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }


            if (!viewModel.IsHeadMode)
            {
                HeadBox.IsReadOnly = true;
                HeadBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                HeadBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            // Curve mode locks the efficiency box; otherwise it is editable.
            if (viewModel.IsCurveMode)
            {
                EfficiencyBox.IsReadOnly = true;
                EfficiencyBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                EfficiencyBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                EfficiencyBox.IsReadOnly = false;
                EfficiencyBox.IsEnabled = true; // 必要ならグレーアウトしたい場合
                EfficiencyBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            // A data-driven X axis locks both X range boxes, and the Y block below does the same
            // for the Y range; the efficiency range boxes are not toggled here.
            if (viewModel.UseDataAxisX)
            {
                XMinBox.IsReadOnly = true;
                XMinBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                XMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");

                XMaxBox.IsReadOnly = true;
                XMaxBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                XMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                XMinBox.IsReadOnly = false;
                XMinBox.IsEnabled = true; // 必要ならグレーアウトしたい場合
                XMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");

                XMaxBox.IsReadOnly = false;
                XMaxBox.IsEnabled = true; // 必要ならグレーアウトしたい場合
                XMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            if (viewModel.UseDataAxisY)
            {
                YMinBox.IsReadOnly = true;
                YMinBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                YMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");

                YMaxBox.IsReadOnly = true;
                YMaxBox.IsEnabled = false; // 必要ならグレーアウトしたい場合
                YMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                YMinBox.IsReadOnly = false;
                YMinBox.IsEnabled = true; // 必要ならグレーアウトしたい場合
                YMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");

                YMaxBox.IsReadOnly = false;
                YMaxBox.IsEnabled = true; // 必要ならグレーアウトしたい場合
                YMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            // Head & Curve（ノーマル、必ずここでセットする）
            viewModel.HeadValue = SafeGet(1107, "-");// Head
            // Head and efficiency are loaded after the lock states are set, so the boxes show the
            // stored values in every mode.
            viewModel.Efficiency = SafeGet(1124, "-");// Efficiency

            // Head & Curve（Curveモード）
            viewModel.XMin = SafeGet(1240, "-"); // XMin
            viewModel.XMax = SafeGet(1241, "-");// XMax
            viewModel.YMin = SafeGet(1242, "-");// YMin
            viewModel.YMax = SafeGet(1243, "-");// YMax
            viewModel.EffMin = SafeGet(1244, "-");// ETAMin
            viewModel.EffMax = SafeGet(1245, "-");// ETAMax

            viewModel.VolFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1011]; // 1011 Q
            // CompDataGrid headers take the flow unit from [1011] and the head unit from [1016].
            CompDataGrid.SetColumnHeader(0, "Vol. Flow [" + viewModel.VolFlowUnit + "]", null);
            CompDataGrid.SetColumnHeader(1, "Head [" + viewModel.HeadUnit + "]", null);
        }

        #endregion RefreshViewModelFromData

        #region テキストボックス動作

        /// <summary>
        /// Mouse handling, and select-all on focus below, are delegated to TextBoxHelper.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBoxHelper.HandleMouseDown(sender, e);
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }

        /// <summary>
        /// Enter moves focus to the next element, which makes this box lose focus and so runs the
        /// matching LostFocus handler and its save.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter → 次の要素にフォーカス移動
                (sender as UIElement)?.MoveFocus(
                    new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Saves pressures only when the trimmed text differs from the field stored for that box; a
        /// stored [1101] of "5" and text " 5 " are equal after trimming, so nothing is saved. A box
        /// name outside the switch is compared with "", and a sender that is not a TextBox always
        /// saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                string newVal = box.Text?.Trim() ?? "";

                string oldVal = "";
                switch (box.Name)
                {
                    case "InletPressureBox": oldVal = currentItem.Data[1101]; break;
                    case "OutletPressureBox": oldVal = currentItem.Data[1102]; break;
                    case "PressureDropBox": oldVal = currentItem.Data[1103]; break;
                }

                // oldVal ?? "" treats a null stored field as empty text.
                if (newVal == (oldVal ?? "")) return;
            }

            SavePressuresData();
        }

        /// <summary>
        /// Same Enter behaviour as TextBox_KeyDown, for the boxes saved through SaveOtherData.
        /// </summary>
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter → 次の要素にフォーカス移動
                (sender as UIElement)?.MoveFocus(
                    new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Covers the location, size, margin, elevation, head and efficiency boxes; an unchanged
        /// value skips SaveOtherData and its recalculation.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                string newVal = box.Text?.Trim() ?? "";

                string oldVal = "";
                switch (box.Name)
                {
                    case "RotationBox": oldVal = currentItem.Data[996]; break;
                    case "PlotXBox": oldVal = currentItem.Data[997]; break;
                    case "PlotYBox": oldVal = currentItem.Data[998]; break;
                    case "CompDepth": oldVal = currentItem.Data[981]; break;
                    case "CompWidth": oldVal = currentItem.Data[982]; break;
                    case "CompHeight": oldVal = currentItem.Data[983]; break;
                    case "DesignMarginBox": oldVal = currentItem.Data[1128]; break;
                    case "ElevationBox": oldVal = currentItem.Data[1001]; break;
                    case "HeadBox": oldVal = currentItem.Data[1107]; break;
                    case "EfficiencyBox": oldVal = currentItem.Data[1124]; break;
                }

                if (newVal == (oldVal ?? "")) return;
            }
            SaveOtherData();
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter → 次の要素にフォーカス移動
                (sender as UIElement)?.MoveFocus(
                    new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Covers the axis and efficiency range boxes and ServiceBox; a change runs SaveMinorData,
        /// which also writes Service, Note and Memo from viewModel.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                string newVal = box.Text?.Trim() ?? "";
                string oldVal = "";
                switch (box.Name)
                {
                    case "XMinBox": oldVal = currentItem.Data[1240]; break;
                    case "XMaxBox": oldVal = currentItem.Data[1241]; break;
                    case "YMinBox": oldVal = currentItem.Data[1242]; break;
                    case "YMaxBox": oldVal = currentItem.Data[1243]; break;
                    case "EffMinBox": oldVal = currentItem.Data[1244]; break;
                    case "EffMaxBox": oldVal = currentItem.Data[1245]; break;
                    case "ServiceBox": oldVal = currentItem.Data[201]; break;
                }

                if (newVal == (oldVal ?? "")) return;
            }
            SaveMinorData();
        }
        #endregion テキストボックス動作

        #region データ保存

        /// <summary>
        /// Validates and stores inlet, outlet and pressure drop, then recalculates, resolves
        /// connector directions and refreshes every view.
        /// </summary>
        private void SavePressuresData()
        {
            // Warn shows a modal warning. V passes each value, its Data index, its label, a lookup
            // of the stored field and Warn to NumericOrEmpty, and the returned string is what gets
            // stored.
            void Warn(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            string V(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), Warn);

            // ---- バリデーション ----
            viewModel.InletPressure = V(viewModel.InletPressure, 1101, "InletPressure");
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, "OutletPressure");
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, "PressureDrop");

            // ---- 保存 ----
            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;
            // The status flags are derived from the values just written, before compCalculations1
            // runs.
            SavePressuresStatus(currentItem);

            compCalculations1(currentItem);
            LineCalculation calc = new LineCalculation();
            // SelectConnectorCalculationDirectionLocal runs on a new LineCalculation after the
            // compressor's own calculation.
            calc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();

            // The window is repainted from the updated Data before the project is marked dirty.
            compRefreshFromData(currentItem);
            WinHelper.MarkDirty("SavePressuresData (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// The flags [1098]–[1100] record which of the inlet, outlet and pressure-drop values the
        /// user actually entered; blank, whitespace or "&lt;empty&gt;" counts as not entered.
        /// Head/Curve mode (1109) gives the pressure drop too, as in the workbook path.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";

            // Example: [1101] "3", [1102] "<empty>", [1109] " " and [1103] "" give INLET_ENTERED,
            // <empty> and <empty>; a [1109] of "Head" alone is enough for PRESSDROP_ENTERED.
            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1109]) && IsEmpty(currentItem.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
        }
        /// <summary>
        /// Validates and saves the layout, size, margin, elevation, head and efficiency fields,
        /// then recalculates and refreshes the 3D view, open windows, workbook and main grid.
        /// </summary>
        private void SaveOtherData()
        {
            // ▼ ラベル付きバリデータ
            string V1(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), ShowInputWarning);

            // V1 accepts any number or blank, V2 only positive numbers or blank, and V3 only
            // numbers between min and max. Each returns the value to store, and ShowInputWarning
            // reports rejected input.
            string V2(string value, int idx, string label) =>
            TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(value, idx, label, id2 => SafeGet(id2, "-"), ShowInputWarning);

            string V3(string v, int idx, string label, double min, double max) =>
                TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, id => SafeGet(id, "-"), min, max, ShowInputWarning);

            var parent = System.Windows.Application.Current.MainWindow as MainWindow;
            parent.LogAutoCaller(currentItem, "SaveOtherData");
            // 上限の保存用変数
            double plotXLimitMax = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double plotYLimitMax = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // ---- バリデーション ----
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, plotXLimitMax);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, plotYLimitMax);
            viewModel.CompDepth = V2(viewModel.CompDepth, 981, "Compressor Depth");
            viewModel.CompWidth = V2(viewModel.CompWidth, 982, "Compressor Width");
            viewModel.CompHeight = V2(viewModel.CompHeight, 983, "Compressor Height");
            viewModel.DesignMargin = V2(viewModel.DesignMargin, 1128, "Flow Rate Design Margin");
            viewModel.Elevation = V2(viewModel.Elevation, 1001, "Elevation");

            // Head accepts any number, including negatives, while efficiency is held to the range
            // 0 to 100.
            viewModel.HeadValue = V1(viewModel.HeadValue, 1107, "Head Value");
            viewModel.Efficiency = V3(viewModel.Efficiency, 1124, "Efficiency", 0, 100);

            // ---- 保存 ----
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[981] = viewModel.CompDepth;
            currentItem.Data[982] = viewModel.CompWidth;
            currentItem.Data[983] = viewModel.CompHeight;
            currentItem.Data[1001] = viewModel.Elevation;
            currentItem.Data[1128] = viewModel.DesignMargin;

            currentItem.Data[1107] = viewModel.HeadValue;
            currentItem.Data[1124] = viewModel.Efficiency;
            // Curve data is reloaded from the item right after the head and efficiency are
            // written.
            LoadCurveDataFromCurrentItem();

            LineCalculation calc = new LineCalculation();
            compCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);


            compCalculations1(currentItem);
            // After recalculation, errors are rechecked and open windows refreshed before the
            // workbook and main grid are updated.
            calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);
            parent.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty("SaveOtherData (" + currentItem.Data[2] + ")");
        }
        // 軸範囲と Service/Note/Memo 欄を保存

        private void SaveMinorData()
        {
            // Only numeric-or-empty checks apply here, and each axis limit is checked on its own.
            string V1(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), ShowInputWarning);
            var parent = System.Windows.Application.Current.MainWindow as MainWindow;
            parent.LogAutoCaller(currentItem, "SaveMinorData");
            viewModel.XMin = V1(viewModel.XMin, 1240, "X Min");
            viewModel.XMax = V1(viewModel.XMax, 1241, "X Max");
            viewModel.YMin = V1(viewModel.YMin, 1242, "Y Min");
            viewModel.YMax = V1(viewModel.YMax, 1243, "Y Max");
            viewModel.EffMin = V1(viewModel.EffMin, 1244, "Efficiency Min");
            viewModel.EffMax = V1(viewModel.EffMax, 1245, "Efficiency Max");
          

            currentItem.Data[1240] = viewModel.XMin;
            currentItem.Data[1241] = viewModel.XMax;
            currentItem.Data[1242] = viewModel.YMin;
            currentItem.Data[1243] = viewModel.YMax;
            currentItem.Data[1244] = viewModel.EffMin;
            currentItem.Data[1245] = viewModel.EffMax;
            // Service, Note and Memo are copied straight from viewModel without validation.
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;
            compCalculations1(currentItem);
            // Axis ranges shape the curve plot, so it is redrawn right after the calculation.
            UpdateCompCurvePlot();

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            parent.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty("SaveMinorData (" + currentItem.Data[2] + ")");
        }

        #endregion データ保存
    }

}
