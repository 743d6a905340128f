/*
 * Computes pump results from a connected stream and the pump's curve coefficients. It loads a
 * pump's stored values into the window's view model and nozzle grids, and writes edits from the
 * window's text boxes back into the item. DrawingItem.Data is a list of strings addressed by fixed
 * index, and "<empty>" marks a slot with no value. An edit flows from a text box's Enter key,
 * which moves focus, to its LostFocus handler, which compares the text with the stored slot and
 * calls one of three save methods. Each save method validates, writes Data, reruns the pump
 * calculation and refreshes other views; pumpRefreshFromData is the full redraw of this window.
 */
using OxyPlot;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBLELIX
{
    public partial class pumpWindow : Window
    {

        /// <summary>
        /// Finds the pump's connector, picks density and flow by phase, raises the flow by the
        /// design margin and evaluates two cubic curves there. It writes head to 2201, pressure
        /// difference to 2106, and efficiency, BHP and NPSH_R to 2202–2204.
        /// </summary>
        public static void CurveCalculations2(DrawingItem item, List<DrawingItem> allItems)
        {
            // Missing inputs end the method with no slot written. item.Data itself is not checked
            // here, so callers must pass an item whose Data reaches index 2204.
            if (item == null || allItems == null)
                return;

            // 조건에 부합하는 item 찾기
            var matched = allItems.FirstOrDefault(conn =>
                conn?.Data != null &&
                conn.Data.Count > 382 &&
                (conn.Data[0].StartsWith("CON")) &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[382] == item.Data[2]
            );
            // The match above takes the first item whose Data has more than 382 entries, whose
            // slot 0 starts with CON, whose slot 1 starts with prli or prnn, and whose slot 382
            // equals this pump's slot 2. Count > 382 is what keeps every later index into matched
            // in range. With no such connector, nothing is written.
            if (matched == null)
                return;

            // Slot 110 of the connector selects which density and flow slots are read. Any value
            // other than the three exact, case-sensitive strings below returns before any output
            // is written.
            string direction = matched?.Data[110];

            double density;
            double flow;
            // Slot 1126 is the same slot the window edits as the flow rate design margin, read as
            // a percentage on top of the base flow.
            double maxHeadFlowRate = CalculationHelper.ToDouble(item.Data[1126]);
            if (direction == "LIQUID")
            {
                density = CalculationHelper.ToDouble(matched.Data[127]);
                flow = CalculationHelper.ToDouble(matched.Data[125]);
            }
            else if (direction == "VAPOR")
            {
                density = CalculationHelper.ToDouble(matched.Data[152]);
                flow = CalculationHelper.ToDouble(matched.Data[140]);
            }
            else if (direction == "2PH")
            {
                density = CalculationHelper.ToDouble(matched.Data[331]);
                flow = CalculationHelper.ToDouble(matched.Data[336]);
            }
            else
                return;

            // A zero or negative density returns early; without it the division below would give
            // infinity or a negative volume flow.
            if (density <= 0)
                return;

            var baseQ = flow / density;
            // Worked example: flow 36000 and density 1000 give baseQ = 36; a margin of 10 adds 36
            // × 10 / 100 = 3.6, so maxQ = 39.6.
            var maxQ = baseQ + (baseQ * maxHeadFlowRate / 100);

            double a0, a1, a2, a3;
            // Head coefficients sit in 1197–1200 from the cubic term down to the constant. Text
            // that does not parse with the current culture, including "<empty>", counts as 0, so
            // an all-empty curve gives a head of 0.
            a3 = double.TryParse(item.Data[1197], out var val_a3) ? val_a3 : 0;
            a2 = double.TryParse(item.Data[1198], out var val_a2) ? val_a2 : 0;
            a1 = double.TryParse(item.Data[1199], out var val_a1) ? val_a1 : 0;
            a0 = double.TryParse(item.Data[1200], out var val_a0) ? val_a0 : 0;

            double etaA3, etaA2, etaA1, etaA0;
            // Efficiency coefficients use the four slots just below the head ones, 1193–1196, in
            // the same cubic-to-constant order.
            etaA3 = double.TryParse(item.Data[1193], out var val_etaA3) ? val_etaA3 : 0;
            etaA2 = double.TryParse(item.Data[1194], out var val_etaA2) ? val_etaA2 : 0;
            etaA1 = double.TryParse(item.Data[1195], out var val_etaA1) ? val_etaA1 : 0;
            etaA0 = double.TryParse(item.Data[1196], out var val_etaA0) ? val_etaA0 : 0;

            // Plain cubic at maxQ. With a3 = a2 = a1 = 0 and a0 = 50, head is 50 whatever the
            // flow.
            double head =
           a3 * Math.Pow(maxQ, 3) +
           a2 * Math.Pow(maxQ, 2) +
           a1 * maxQ +
           a0;
            // Head is written with the invariant culture, so the stored text always uses a period
            // as the decimal separator.
            item.Data[2201] = head.ToString(CultureInfo.InvariantCulture);

            //pump press diff[2106] =  비중 * 중력 * 헤드 / 98066.5
            double pressDiff = (density * 9.80665 * head) / 98066.5;
            // Worked example: density 1000 and head 50 give 1000 × 9.80665 × 50 / 98066.5 = 5.
            item.Data[2106] = pressDiff.ToString(); // bar

            double efficiency =
          etaA3 * Math.Pow(maxQ, 3) +
          etaA2 * Math.Pow(maxQ, 2) +
          etaA1 * maxQ +
          etaA0;

            // Head and pressure difference are already stored when this check runs. A non-positive
            // or non-finite efficiency therefore clears only the three efficiency-based results,
            // and it also avoids dividing by zero below.
            if (efficiency <= 0 || double.IsNaN(efficiency) || double.IsInfinity(efficiency))
            {
                item.Data[2202] = "<empty>";
                item.Data[2203] = "<empty>";
                item.Data[2204] = "<empty>";
                return;
            }

            //pump BHP = 비중 * 중력 * maxQ * 헤드 / (1kW = J/s = N*m/s = (kg*m/s²)*m/s 단위)
            double BHP = density * 9.80665 * maxQ * head / 3600000;
            // BHP divides by 3,600,000, which is 3600 × 1000. With maxQ 39.6, head 50 and density
            // 1000 it is 19417.17 / 3600000 × 1000 ≈ 5.394. At 60 percent efficiency, NPSH_R =
            // 5.394 / 0.6 ≈ 8.989.
            double NPSH_R = BHP / (efficiency / 100.0);

            item.Data[2202] = efficiency.ToString(CultureInfo.InvariantCulture);
            item.Data[2203] = BHP.ToString(CultureInfo.InvariantCulture);
            item.Data[2204] = NPSH_R.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns an entered differential value in 2107 into a pressure difference in 2106, using
        /// the density of the same connector CurveCalculations2 matches. Both methods write 2106,
        /// so whichever runs last decides the stored value.
        /// </summary>
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            item.Data[2108] = item.Data[2107] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[2107]).ToString();
            double diff = CalculationHelper.ToDouble(item.Data[2108]);

            // 조건에 부합하는 item 찾기
            var matched = allItems.FirstOrDefault(conn =>
                conn?.Data != null &&
                conn.Data.Count > 382 &&
                conn.Data[0].StartsWith("CON") &&
                (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
                conn.Data[382] == item.Data[2]
            );
            // No matching connector means 2106 keeps its old value.
            if (matched == null || matched.Data.Count <= 127)
                return;

            double density;
            string direction = matched.Data[110];
            // The same three phases as CurveCalculations2 choose the density slot; any other phase
            // leaves 2106 untouched.
            if (direction == "LIQUID")
            {
                density = CalculationHelper.ToDouble(matched.Data[127]);
            }
            else if (direction == "VAPOR")
            {
                density = CalculationHelper.ToDouble(matched.Data[152]);
            }
            else if (direction == "2PH")
            {
                density = CalculationHelper.ToDouble(matched.Data[331]);
            }
            else
                return;

            if (density <= 0)
                return;

            // Same formula as the head-based result. A diff of 20 at density 800 gives 800 ×
            // 9.80665 × 20 / 98066.5 = 1.6.
            double pressDiff = (density * 9.80665 * diff) / 98066.5;
            item.Data[2106] = pressDiff.ToString(); // bar
        }

        /// <summary>
        /// Full redraw of this window for the given item: view model, nozzle grids, result grids,
        /// lock states, run button, error display, curve plot and 3D shape, in that order.
        /// </summary>
        public void pumpRefreshFromData(DrawingItem item)
        {
            // Equipment 윈도우에서 item 갱신시 데이터 장비 유형별 변경이 다르므로 별도의 refresh 기능이 필요
            if (item == null || item.Data == null) return; // 각 장비 또는 계기 window 개별 생성 이후 데이터 미입력시 return, 최초 실행시 페이지 새로 만드는 경우에

            // The save handlers below all read and write currentItem, so it is switched to the new
            // item before anything else happens.
            currentItem = item; // 아이템 교체해주기

            // 호출 함수 표시
            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);

            RefreshViewModelFromData(item);

            // RefreshNozzleRows appends to the inlet rows and both maps without clearing them, so
            // they are emptied here first; otherwise rows would repeat on every refresh. When
            // SkipNozzleRowRefresh is set, the grids keep whatever rows they already show.
            if (!SkipNozzleRowRefresh)
            {
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();

                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();
                RefreshNozzleRows();
            }

            GridResultsR1Initial();
            GridResultsR1AddRows();

            // The two connected-stream grids are filtered by the connector prefixes prli and prnn,
            // the same two prefixes the pump calculations accept when matching a connector.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", updateHeader: true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", updateHeader: true);

            // Lock state is reapplied on every open pump window whose Tag holds a DrawingItem, not
            // only this one, since a change here can affect what the others allow.
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (win is pumpWindow existing && existing.Tag is DrawingItem)
                {
                    existing.TextBoxLockState();
                }
            }

            // Run-button state is derived from all items, so it is rechecked after any pump data
            // change.
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            AppSettings.LoadErrorMessages();

            // Error display runs after the view model and grids are rebuilt, then the plot and the
            // 3D shape are redrawn last.
            ShowPumpErrorUI(item);
            ShowPumpRenderingErrorUI(item);

            UpdatePumpCurvePlot();
            RerenderSigleShape3D(item);
        }

        #region Nozzle Grid

        /// <summary>
        /// Fills the inlet and outlet nozzle grids from stream names in slots 3 to 22 and the
        /// lengths 840 slots later. Each map records which Data slot every grid cell shows.
        /// </summary>
        private void RefreshNozzleRows()
        {
            // Check Stream 연결 여부
            int inletActualRow = 0;
            for (int i = 3; i <= 22; i++) // AE column
            {
                string line = SafeGet(i, "-");
                if (string.IsNullOrEmpty(line)) continue;
                // Only names starting with lowercase i go to the inlet grid (case-sensitive). Null
                // or empty slots are skipped and do not use up a row index.
                if (!line.StartsWith("i")) continue;

                InletNozzleRows.Add(new InletNozzleRow
                {
                    Value = line,
                    Value2 = SafeGet(i + 840, "-"),
                });

                // 行 매핑 저장
                inletNozzleMap[(inletActualRow, 0)] = i;
                // Example: slots 3 and 5 hold inlet names and slot 4 an outlet name. Inlet row 0
                // maps to 3 and 843, inlet row 1 to 5 and 845, and outlet row 0 to 4 and 844.
                inletNozzleMap[(inletActualRow, 1)] = i + 840;

                inletActualRow++; // rowIndex count
            }

            // Outlet rows are cleared here as well as in pumpRefreshFromData, but the outlet map
            // is not, so it still depends on the caller clearing it.
            OutletNozzleRows.Clear();
            int outletActualRow = 0;
            for (int i = 3; i <= 22; i++) // AE column
            {
                string line = SafeGet(i, "-");
                if (string.IsNullOrEmpty(line)) continue;
                if (!line.StartsWith("o")) continue;

                OutletNozzleRows.Add(new OutletNozzleRow
                {
                    Value = line,
                    Value2 = SafeGet(i + 840, "-")
                });

                // 行 매핑 저장
                outletNozzleMap[(outletActualRow, 0)] = i;
                outletNozzleMap[(outletActualRow, 1)] = i + 840;

                outletActualRow++; // rowIndex count
            }

            // 헤더
            PumpInletNozzleGrid.SetColumnHeader(0, "Stream Name");
            // Both nozzle grids take their length unit from user setting slot 1017 each time the
            // rows are refreshed.
            PumpInletNozzleGrid.SetColumnHeader(1, $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            PumpInletNozzleGrid.SetRows(InletNozzleRows);

            // 헤더
            PumpOutletNozzleGrid.SetColumnHeader(0, "Stream Name");
            PumpOutletNozzleGrid.SetColumnHeader(1, $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            PumpOutletNozzleGrid.SetRows(OutletNozzleRows);
        }
        #endregion

        #region 초기 데이터 Loading
        // currentItem → viewModel 매핑
        private void RefreshViewModelFromData(DrawingItem item)
        {
            // DataContext가 바인딩할 viewModel 이 null 이면 생성
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            // Copies the item's slots into the view model, reads unit labels from the user
            // settings, and sets which boxes can be edited from the mode flags. NameBox shows slot
            // 2, the key the calculations use to find the connector.
            this.NameBox.Text = item.Data[2];

            // SafeGet is read with "-" as its fallback for every view model text field; the flags
            // below use "false" instead.
            viewModel.Service = SafeGet(201, "-");
            viewModel.Note = SafeGet(202, "-");
            viewModel.Memo = SafeGet(203, "-");

            viewModel.InletPressure = SafeGet(1101, "-");
            viewModel.OutletPressure = SafeGet(1102, "-");
            viewModel.PressureDrop = SafeGet(1103, "-");
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];

            // The exclusion flag is read case-insensitively, so "True" or "TRUE" also tick the
            // box, while anything else, including the fallback, leaves it unticked.
            ExcludeDesignCriteriaCheckBox.IsChecked = string.Equals(SafeGet(1990, "false"), "true", System.StringComparison.OrdinalIgnoreCase);

            viewModel.Rotation = SafeGet(996, "-");
            viewModel.PlotX = SafeGet(997, "-");
            viewModel.PlotY = SafeGet(998, "-");
            viewModel.PumpDiameter = SafeGet(999, "-");
            viewModel.PumpLength = SafeGet(1000, "-");
            viewModel.ShaftLevel = SafeGet(991, "-");
            viewModel.DesignMargin = SafeGet(1126, "-");
            viewModel.Elevation = SafeGet(992, "-");
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];

            // Head uses the same unit slot, 1016, as elevation.
            viewModel.HeadUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            viewModel.HeadValue = SafeGet(1107, "-");
            viewModel.MaxStaticHead = SafeGet(1110, "-");
            viewModel.DesignPressure = SafeGet(1111, "-");
            viewModel.VaporPressure = SafeGet(1112, "-");
            viewModel.NpshAllowance = SafeGet(1113, "-");
            viewModel.OperatingPressure = SafeGet(1123, "-");
            viewModel.Efficiency = SafeGet(1124, "-");

            viewModel.XMin = SafeGet(1240, "-");
            viewModel.XMax = SafeGet(1241, "-");
            viewModel.YMin = SafeGet(1242, "-");
            viewModel.YMax = SafeGet(1243, "-");
            viewModel.EffMin = SafeGet(1244, "-");
            viewModel.EffMax = SafeGet(1245, "-");
            viewModel.UseDataAxisX = string.Equals(SafeGet(1246, "false"), "true", System.StringComparison.OrdinalIgnoreCase);
            viewModel.UseDataAxisY = string.Equals(SafeGet(1247, "false"), "true", System.StringComparison.OrdinalIgnoreCase);

            // Slot 1109 holds the mode. Anything other than Head or Curve leaves both flags false,
            // which makes the head box read-only and the efficiency box editable.
            viewModel.IsHeadMode = string.Equals(SafeGet(1109, "-"), "Head", StringComparison.OrdinalIgnoreCase);
            viewModel.IsCurveMode = string.Equals(SafeGet(1109, "-"), "Curve", StringComparison.OrdinalIgnoreCase);

            viewModel.VolFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];
            viewModel.RotationUnit = "º";

            PumpDataGrid.SetColumnHeader(0, $"Vol. Flow [{viewModel.VolFlowUnit}]");
            PumpDataGrid.SetColumnHeader(1, $"Head [{viewModel.HeadUnit}]");

            // Head is typed by hand only in Head mode; in every other mode the box is locked and
            // styled read-only.
            if (viewModel.IsHeadMode)
            {
                HeadBox.IsReadOnly = false;
                HeadBox.IsEnabled = true;
                HeadBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            if (!viewModel.IsHeadMode)
            {
                HeadBox.IsReadOnly = true;
                HeadBox.IsEnabled = false;
                HeadBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            // In Curve mode efficiency is locked, while every other mode, including none, lets it
            // be typed.
            if (viewModel.IsCurveMode)
            {
                EfficiencyBox.IsReadOnly = true;
                EfficiencyBox.IsEnabled = false;
                EfficiencyBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                EfficiencyBox.IsReadOnly = false;
                EfficiencyBox.IsEnabled = true;
                EfficiencyBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            // When the X axis follows the data, its limits are locked. The efficiency limit boxes
            // are not switched here and stay as the markup sets them.
            if (viewModel.UseDataAxisX)
            {
                XMinBox.IsReadOnly = true;
                XMinBox.IsEnabled = false;
                XMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");

                XMaxBox.IsReadOnly = true;
                XMaxBox.IsEnabled = false;
                XMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                XMinBox.IsReadOnly = false;
                XMinBox.IsEnabled = true;
                XMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");

                XMaxBox.IsReadOnly = false;
                XMaxBox.IsEnabled = true;
                XMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            if (viewModel.UseDataAxisY)
            {
                YMinBox.IsReadOnly = true;
                YMinBox.IsEnabled = false;
                YMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");

                YMaxBox.IsReadOnly = true;
                YMaxBox.IsEnabled = false;
                YMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                YMinBox.IsReadOnly = false;
                YMinBox.IsEnabled = true;
                YMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");

                YMaxBox.IsReadOnly = false;
                YMaxBox.IsEnabled = true;
                YMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
        }
        #endregion

        #region TextBox Select All Text
        // PreviewMouseDown(3): textbox.Focus 를 수행해주면, LostFocus + GotKeyboardFocus 이벤트 발생
        // 읽기 전용 TextBox에서도 전체 선택하고 싶을 때
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBoxHelper.HandleMouseDown(sender, e);
        }
        // GotKeyboardFocus(1): 텍스트박스가 먼저 갱신되어 있으므로 클릭/키보드 모두 올바르게 selectAll 수행
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control, which raises LostFocus on this box and so
            // triggers the save.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        #endregion

        #region Save Data
        /// <summary>
        /// Compares the trimmed text with the stored slot for the three pressure boxes and skips
        /// the save when they match. For a box name not listed, the previous value counts as "", so
        /// blank text skips the save and any other text saves. A sender that is not a TextBox
        /// always saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string preData = "";

                switch (tb.Name)
                {
                    case "InletPressureBox": preData = currentItem.Data[1101]; break;
                    case "OutletPressureBox": preData = currentItem.Data[1102]; break;
                    case "PressureDropBox": preData = currentItem.Data[1103]; break;
                    default: /* ignore */ break;
                }

                if (newValue == (preData ?? ""))
                    return; // 값 변경 없음 → 저장 생략
            }

            SavePressuresData();   // 실제 저장 동작
        }


        // Textbox 2
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Same compare-then-save rule as TextBox_LostFocus, for the geometry, head, pressure and
        /// efficiency boxes, ending in SaveOtherData.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string preData = "";

                switch (tb.Name)
                {
                    case "RotationBox": preData = currentItem.Data[996]; break;
                    case "PlotXBox": preData = currentItem.Data[997]; break;
                    case "PlotYBox": preData = currentItem.Data[998]; break;
                    case "PumpDiameterBox": preData = currentItem.Data[999]; break;
                    case "PumpLengthBox": preData = currentItem.Data[1000]; break;
                    case "ShaftLevelBox": preData = currentItem.Data[991]; break;
                    case "DesignMarginBox": preData = currentItem.Data[1126]; break;
                    case "ElevationBox": preData = currentItem.Data[992]; break;
                    case "HeadBox": preData = currentItem.Data[1107]; break;
                    case "MaxStaticHeadBox": preData = currentItem.Data[1110]; break;
                    case "SuctionOPBox": preData = currentItem.Data[1123]; break;
                    case "SuctionDPBox": preData = currentItem.Data[1111]; break;
                    case "VaporPBox": preData = currentItem.Data[1112]; break;
                    case "NPSHAlloBox": preData = currentItem.Data[1113]; break;
                    case "EfficiencyBox": preData = currentItem.Data[1124]; break;
                    default: /* ignore */ break;
                }

                if (newValue == (preData ?? ""))
                    return; // 값 변경 없음 → 저장 생략
            }

            SaveOtherData();   // 실제 저장 동작
        }

        // Textbox 3
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Same rule for the plot limit boxes and the service box, ending in SaveMinorData.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string preData = "";

                switch (tb.Name)
                {
                    case "XMinBox": preData = currentItem.Data[1240]; break;
                    case "XMaxBox": preData = currentItem.Data[1241]; break;
                    case "YMinBox": preData = currentItem.Data[1242]; break;
                    case "YMaxBox": preData = currentItem.Data[1243]; break;
                    case "EffMinBox": preData = currentItem.Data[1244]; break;
                    case "EffMaxBox": preData = currentItem.Data[1245]; break;
                    case "ServiceBox": preData = currentItem.Data[201]; break;
                    default: /* ignore */ break;
                }

                if (newValue == (preData ?? ""))
                    return; // 값 변경 없음 → 저장 생략
            }

            SaveMinorData();   // 실제 저장 동작
        }

        /// <summary>
        /// Validates the three pressure values, stores them with their entered flags, reruns the
        /// pump and connector calculations, refreshes lock-press grids in the open workbooks and
        /// then redraws this window.
        /// </summary>
        private void SavePressuresData()
        {
            void Warn(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            // V passes the label, a lookup of the stored slot and Warn as the message callback to
            // NumericOrEmpty, and its result replaces the view model value before anything is
            // written.
            string V(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value, idx, label, idx2 => SafeGet(idx2, "-"), Warn);

            viewModel.InletPressure = V(viewModel.InletPressure, 1101, "InletPressure");
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, "OutletPressure");
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, "PressureDrop");

            // Data is written only after all three values are validated, so the status flags and
            // calculations below see the checked values.
            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;

            // 입력값 상태 세팅
            SavePressuresStatus(currentItem);

            // Flags are set before the pump calculation and the connector pass run, and
            // pumpRefreshFromData comes last so the window shows the recalculated results.
            pumpCalculations1(currentItem);
            // 선후 연결된 Conn Line 계산 재실행
            LineCalculation lineCal = new LineCalculation();
            // Connectors before and after this pump are recalculated because its pressures feed
            // their calculation.
            lineCal.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 연결 Equipment 연결 Workbook Update  
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            // 연결 Piping LockPress만 Update  
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();

            // Equipment LockPress Button만 Update 
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();

            // 연결 Instrument LockPress만 Update  
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // 압력 유량 결과값 등 window redraw 및 Error 체크
            pumpRefreshFromData(currentItem);

            WinHelper.MarkDirty(
                $"SavePressuresData ({currentItem.Data[2]})");
        }


        /// <summary>
        /// The three *_ENTERED flags track whether inlet, outlet and pressure drop were given.
        /// Blank text and "&lt;empty&gt;" both count as not entered. Head/Curve mode (1109) gives
        /// the pressure drop too, as in the workbook path.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            // Sets 1098–1100 from the stored pressures. Example: inlet "12.5" gives INLET_ENTERED
            // and outlet "<empty>" gives "<empty>".
            bool IsEmpty(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            // Pressure drop counts as entered when either the mode slot 1109 or the drop slot 1103
            // holds a value. Any stored mode text therefore sets PRESSDROP_ENTERED even when 1103
            // is blank.
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1109]) && IsEmpty(currentItem.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
        }

        // Otherdata focus out시 saving 
        private void SaveOtherData()
        {
            // V1 accepts any number or empty, V2 a positive number or empty, V3 a number between
            // min and max. All three report through ShowErrorMessage and get a lookup of the
            // stored slot.
            string V1(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value, idx, label, idx2 => SafeGet(idx2, "-"), ShowErrorMessage);

            string V2(string value, int idx, string label) =>
                TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                    value, idx, label, id2 => SafeGet(id2, "-"), ShowErrorMessage);

            string V3(string v, int idx, string label, double min, double max) =>
                TextBoxHelper.ValidationHelper.NumericBetween(
                    v, idx, label, id => SafeGet(id, "-"), min, max, ShowErrorMessage);

            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            // 호출 함수 표시
            mainWindow.LogAutoCaller(currentItem);

            // Global 설정값
            double pivotX = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double pivotY = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");
            // plotX, plotY 범위 지정
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, pivotX);
            // Plot location is bounded from 0 to the user settings in 501 for X and 502 for Y.
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, pivotY);

            viewModel.PumpDiameter = V2(viewModel.PumpDiameter, 999, "Pump Diameter");
            viewModel.PumpLength = V2(viewModel.PumpLength, 1000, "Pump Length");
            viewModel.ShaftLevel = V2(viewModel.ShaftLevel, 991, "Shaft Level");
            viewModel.DesignMargin = V2(viewModel.DesignMargin, 1126, "Flow Rate Design Margin");
            viewModel.Elevation = V2(viewModel.Elevation, 992, "Elevation");

            viewModel.HeadValue = V1(viewModel.HeadValue, 1107, "HeadValue");
            viewModel.MaxStaticHead = V1(viewModel.MaxStaticHead, 1110, "Max Static Head");
            viewModel.DesignPressure = V1(viewModel.DesignPressure, 1111, "Design Pressure");
            viewModel.VaporPressure = V1(viewModel.VaporPressure, 1112, "Vapor Pressure");
            viewModel.NpshAllowance = V1(viewModel.NpshAllowance, 1113, "NPSH Allowance");
            viewModel.OperatingPressure = V1(viewModel.OperatingPressure, 1123, "Operating Pressure");
            // Efficiency must lie from 0 to 100, matching the percent the curve calculation
            // divides by 100.
            viewModel.Efficiency = V3(viewModel.Efficiency, 1124, "Efficiency", 0, 100);

            // All fifteen validated values are stored before the pump calculation runs, so it
            // reads the new inputs.
            currentItem.Data[991] = viewModel.ShaftLevel;
            currentItem.Data[992] = viewModel.Elevation;
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.PumpDiameter;
            currentItem.Data[1000] = viewModel.PumpLength;
            currentItem.Data[1107] = viewModel.HeadValue;
            currentItem.Data[1110] = viewModel.MaxStaticHead;
            currentItem.Data[1111] = viewModel.DesignPressure;
            currentItem.Data[1112] = viewModel.VaporPressure;
            currentItem.Data[1113] = viewModel.NpshAllowance;
            currentItem.Data[1123] = viewModel.OperatingPressure;
            currentItem.Data[1124] = viewModel.Efficiency;
            currentItem.Data[1126] = viewModel.DesignMargin;

            // 계산 함수 (pump)
            pumpCalculations1(currentItem);

            // DB loading Create text & Create graph
            LoadCurveDataFromCurrentItem();

            // After the pump calculation, curve data is reloaded, then the 3D shape, the error
            // checks, the equipment workbook row and the main grid row are refreshed.
            LineCalculation lineCal = new LineCalculation();
            // The connected pipes and the collision status are refreshed too, because size,
            // elevation and rotation changes alter the 3D shape and the pipes around it.
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            lineCal.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            // Here the workbook refresh is keyed by slot 2; the other save paths pass slot 0.
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);
            OBLELIX.Helpers.WinHelper.MarkDirty(
                $"SaveOtherData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Saves the plot axis limits and the service, note and memo text. Only the six limits are
        /// validated; the three text fields are copied as they stand.
        /// </summary>
        private void SaveMinorData()
        {
            string V1(string value, int idx, string label) => TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, idx2 => SafeGet(idx2, "-"), ShowErrorMessage);

            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            // 호출 함수 표시
            mainWindow.LogAutoCaller(currentItem);

            // Global 설정값
            double pivotX = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double pivotY = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // The limits use the any-number-or-empty check, so a minimum above its maximum is not
            // rejected here.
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

            //SummString
            currentItem.Data[201] = viewModel.Service;
            // After the pump calculation only the curve plot and the row views are refreshed, not
            // the full pumpRefreshFromData redraw.
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            // 계산 함수 (pump)
            pumpCalculations1(currentItem);

            // UI 반영
            UpdatePumpCurvePlot();

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            mainWindow.RefreshDataGrid(currentItem.Data[2], true, true);
            OBLELIX.Helpers.WinHelper.MarkDirty(
                $"SaveMinorData ({currentItem.Data[2]})");
        }

        private void ExcludeDesignCriteriaCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (currentItem?.Data == null)
                return;

            // Stored as lowercase "true" or "false"; an indeterminate check state counts as
            // "false". The loader reads it case-insensitively, so this round-trips.
            currentItem.Data[1990] = ExcludeDesignCriteriaCheckBox.IsChecked == true ? "true" : "false";

            // Design Criteria 전체 검증 결과에 즉시 반영
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            OBLELIX.Helpers.WinHelper.MarkDirty(
                $"Pump Design Criteria exclusion changed ({currentItem.Data[2]})");
        }
        #endregion
    }
}
