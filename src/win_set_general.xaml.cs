/*
 * Edits project-wide settings held as strings in AppSettings.GlobalProjectData.UserSetItem.Data:
 * report header texts, flow-sheet canvas size, Iter/Tore values and plot width and length. The
 * constructor first derives lower limits, from what is drawn on the flow sheets for the canvas and
 * from item data and pipe way points for the plot, then copies the stored strings into a
 * SettingsViewModel that the text boxes bind to. On LostFocus a handler pushes the box's text into
 * the view model and compares it with the stored value. Only on a change does it run SaveOtherData
 * (range checks, write-back, canvas or 3D ground redraw) or SaveMinorData (a plain copy). Canvas
 * size is stored in pixels but shown and checked as cells of CELL_SIZE pixels. Plot values live in
 * two scales linked by UnitSettingWindow.GetA("Length"): entries 601–604 are entries 501–504
 * divided by that factor.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBLELIX
{
    /// <summary>
    /// win_set_general.xaml の相互作用ロジック
    /// </summary>
    public partial class settingsWindow : Window
    {
        /// <summary>
        /// Drawing items given by the caller; read only by GetMinimumPlotSizeFromItems, which
        /// tolerates a null list and null entries.
        /// </summary>
        private List<DrawingItem> AllItems;

        // 1セル・グリッドの単位（数値）
        private const double CELL_SIZE = 20.0;

        // XAMLのTextBoxと結び付くViewModel（UserSetItem.Data の値を保持）
        private SettingsViewModel viewModel;

        /// <summary>
        /// Reads the stored canvas size and computes all limits before building the view model, so
        /// every range text is ready when DataContext is set at the end.
        /// </summary>
        public settingsWindow(List<DrawingItem> AllItems)
        {
            InitializeComponent();
            this.AllItems = AllItems;

            // 親ウインドウの中央に配置
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 402);

            // 現在のキャンバスサイズ（ピクセル）を取得し、セル数へ変換
            double userWidth = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[104]);
            // Data[104] and Data[105] hold pixels, while the view model shows cells: 1010 px gives
            // 1010 / 20 = 50.5, rounded up to 51, and 0 px is raised to 1 cell.
            double userHeight = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[105]);

            (int MinCalcGridX, int MinCalcGridY) = GetMinimumCanvasSizeFromContent();

            // The order matters: settingsCalculations1 refreshes 601/602 from the current plot
            // size, GetMinimumPlotSizeFromItems writes the lower limits to 603/604, and
            // settingsCalculations3 then scales those limits into 503/504, which PlotWRange and
            // PlotLRange read below.
            settingsCalculations1();
            GetMinimumPlotSizeFromItems();
            settingsCalculations3();

            // ViewModel 構築
            viewModel = new SettingsViewModel
            {
                ReportTitle = AppSettings.GlobalProjectData.UserSetItem.Data[350],
                ProjectName = AppSettings.GlobalProjectData.UserSetItem.Data[351],
                ProjectNo = AppSettings.GlobalProjectData.UserSetItem.Data[352],
                DocumentNo = AppSettings.GlobalProjectData.UserSetItem.Data[353],
                Description = AppSettings.GlobalProjectData.UserSetItem.Data[354],
                RevisionNo = AppSettings.GlobalProjectData.UserSetItem.Data[355],
                Date = AppSettings.GlobalProjectData.UserSetItem.Data[356],
                CompanyName = AppSettings.GlobalProjectData.UserSetItem.Data[361],
                ContractorName = AppSettings.GlobalProjectData.UserSetItem.Data[362],
                Note = AppSettings.GlobalProjectData.UserSetItem.Data[357],
                Memo = AppSettings.GlobalProjectData.UserSetItem.Data[358],
                GridX = Math.Max(1, (int)Math.Ceiling(userWidth / CELL_SIZE)).ToString(),
                GridY = Math.Max(1, (int)Math.Ceiling(userHeight / CELL_SIZE)).ToString(),
                GridXRange = $"{MinCalcGridX} - {(1000)}",
                GridYRange = $"{MinCalcGridY} - {(1000)}",
                Iter = AppSettings.GlobalProjectData.UserSetItem.Data[51],
                Tore = AppSettings.GlobalProjectData.UserSetItem.Data[52],

                PlotWidth = AppSettings.GlobalProjectData.UserSetItem.Data[501],
                PlotLength = AppSettings.GlobalProjectData.UserSetItem.Data[502],
                PlotWRange = $"{CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[503]):F3} - {((1000)*UnitSettingWindow.GetA("Length")):F3}",
                PlotLRange =$"{CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[504]):F3} - {((1000) * UnitSettingWindow.GetA("Length")):F3}",
                PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005]
            };

            // Assigned only after the view model is complete, so the first binding pass shows
            // every value.
            DataContext = viewModel;
        }

        /// <summary>
        /// Divides the stored plot width and length (501/502) by the length factor into 601/602;
        /// the placeholder "&lt;empty&gt;" is copied through instead of being converted.
        /// </summary>
        public static void settingsCalculations1()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[601] = AppSettings.GlobalProjectData.UserSetItem.Data[501] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]) / UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[602] = AppSettings.GlobalProjectData.UserSetItem.Data[502] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]) / UnitSettingWindow.GetA("Length")).ToString();
        }
        /// <summary>
        /// Multiplies the lower plot limits 603/604 by the length factor into 503/504, e.g. 12 with
        /// a factor of 2 becomes "24"; a placeholder in 603/604 yields "100" rather than a scaled
        /// value.
        /// </summary>
        public static void settingsCalculations3()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[503] = AppSettings.GlobalProjectData.UserSetItem.Data[603] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[603]) * UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[504] = AppSettings.GlobalProjectData.UserSetItem.Data[604] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[604]) * UnitSettingWindow.GetA("Length")).ToString();
        }

        /// <summary>
        /// Rebuilds entries 500–504 from 600–604 times the current length factor, so values kept in
        /// the divided scale are expressed again in the current unit. A placeholder source gives a
        /// fixed default: "300" for 500 and "100" for the others.
        /// </summary>
        public static void settingsApplyUnitChange()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[500] = AppSettings.GlobalProjectData.UserSetItem.Data[600] == "<empty>" ? "300" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[600]) * UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[501] = AppSettings.GlobalProjectData.UserSetItem.Data[601] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[601]) * UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[502] = AppSettings.GlobalProjectData.UserSetItem.Data[602] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[602]) * UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[503] = AppSettings.GlobalProjectData.UserSetItem.Data[603] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[603]) * UnitSettingWindow.GetA("Length")).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[504] = AppSettings.GlobalProjectData.UserSetItem.Data[604] == "<empty>" ? "100" : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[604]) * UnitSettingWindow.GetA("Length")).ToString();
        }

        /// <summary>
        /// TextBox のマウス押下処理を TextBoxHelper に委譲する
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Delegates to TextBoxHelper so these boxes share one mouse-down behaviour.
            TextBoxHelper.HandleMouseDown(sender, e);
        }

        /// <summary>
        /// テキストボックスがフォーカスを取得したときに全選択
        /// </summary>
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }

        /// <summary>
        /// Enterキー押下時に次の項目へフォーカス移動
        /// 編集中はフォーカス騒音防止のため SetFocus は使わず TraversalRequest のみ使用
        /// </summary>
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            // Only Enter is handled; moving focus to the next control makes this box lose focus,
            // and the LostFocus handler is where the value is actually saved.
            if (e.Key == Key.Enter)
            {
                // 編集中に SetFocus を呼ぶとフォーカス騒音になるため、TraversalRequest のみ使用
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

            }
        }

        /// <summary>
        /// フォーカスが外れたときの処理（バインディングを更新し、値が変わっていれば SaveOtherData で保存する）
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            // If the sender is not a TextBox the change check is skipped and SaveOtherData always
            // runs.
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // Pushes the text into the view model now, because SaveOtherData reads only the
                // view model and the binding may not have updated it yet.
                tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                String sendertag = tb.Text?.Trim() ?? "";
                String previoustag = "";
                // Each known box is compared with its stored value in the form the box shows:
                // cells for the grid boxes, raw strings for the rest. SafeGet may also create a
                // missing entry holding "0". For any other name previoustag stays empty, so any
                // non-blank text counts as a change.
                switch (((FrameworkElement)sender).Name)
                {
                    case "GridXBox":
                        previoustag = SafeGetCells(104); // フォーカス前に確定済みの値
                        break;
                    case "GridYBox":
                        previoustag = SafeGetCells(105);
                        break;
                    case "IterBox":
                        previoustag = SafeGet(51);
                        break;
                    case "ToreBox":
                        previoustag = SafeGet(52);
                        break;
                    case "PlotWidthBox":
                        previoustag = SafeGet(501);
                        break;
                    case "PlotLengthBox":
                        previoustag = SafeGet(502);
                        break;
                }
                // The check compares text, not numbers: "51" against "51.0" counts as a change and
                // goes through validation again.
                if (sendertag == previoustag)
                {
                    return;
                }
            }
            SaveOtherData();
        }

        /// <summary>
        /// Same Enter handling as TextBox_KeyDown2; the value is saved only when the following
        /// LostFocus fires.
        /// </summary>
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // 編集中に SetFocus を呼ぶとフォーカス騒音になるため、TraversalRequest のみ使用
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

            }
        }

        /// <summary>
        /// Handles the report header boxes, whose values are saved without range checks.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // As in TextBox_LostFocus2: SaveMinorData reads only the view model.
                tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                String sendertag = tb.Text?.Trim() ?? "";
                String previoustag = "";
                switch (((FrameworkElement)sender).Name)
                {
                    case "ReportTitleBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[350];
                        break;
                    case "ProjectNameBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[351];
                        break;
                    case "ProjectNoBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[352];
                        break;
                    case "DocumentNoBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[353];
                        break;
                    case "DescriptionBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[354];
                        break;
                    case "RevisionNoBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[355];
                        break;
                    case "DateBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[356];
                        break;
                    case "CompanyNameBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[361];
                        break;
                    case "ContractorNameBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[362];
                        break;
                    case "NoteBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[357];
                        break;
                    case "MemoBox":
                        previoustag = AppSettings.GlobalProjectData.UserSetItem.Data[358];
                        break;
                }
                // A null stored value counts as empty, so leaving a box blank whose entry was
                // never set does not mark the project dirty.
                if (sendertag == (previoustag ?? ""))
                {
                    return;
                }
            }
            SaveMinorData();
        }

        /// <summary>
        /// Other 設定の各文字列をバリデーションした上で UserSetItem.Data に保存
        /// </summary>
        private void SaveOtherData()
        {
            // viewModelを更新
            int oldCellsX = int.Parse(SafeGetCells(104));
            // Old cell counts and plot sizes are captured before anything is written, so the
            // redraw steps below run only when a value really changed. SafeGetCells always returns
            // an integer string, so these parses never see anything else.
            int oldCellsY = int.Parse(SafeGetCells(105));
            double oldplotwidth = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double oldplotlength = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
            (int MinCalcGridX, int MinCalcGridY) = GetMinimumCanvasSizeFromContent();
            // 503/504 hold the scaled lower plot limits as last computed by settingsCalculations3.
            double MinPlotW = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[503]);
            double MinPlotL = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[504]);

            // Each validator receives the current text, the Data index, a label for messages and
            // inclusive bounds; the string it returns goes back into the view model and is then
            // stored. Grid bounds are in cells, e.g. content reaching 62 cells allows 62–1000.
            viewModel.GridX = ValidateGridCellRange(viewModel.GridX, 104, "GridX", MinCalcGridX, 1000);
            viewModel.GridY = ValidateGridCellRange(viewModel.GridY, 105, "GridY", MinCalcGridY, 1000);
            // Iter must be a whole number from 10 to 100 and Tore a decimal from 0.0001 to 0.1,
            // both inclusive.
            viewModel.Iter = ValidateIntegerRange(viewModel.Iter, 51, "Iter", 10, 100);
            viewModel.Tore = ValidateDecimalRange(viewModel.Tore, 52, "Tore", 0.0001, 0.1);
            // Plot bounds run from the lower limit in 503/504 up to 1000 times the length factor,
            // matching the PlotWRange and PlotLRange texts.
            viewModel.PlotWidth = ValidateDecimalRange(viewModel.PlotWidth, 501, "PlotWidth", MinPlotW, 1000*UnitSettingWindow.GetA("Length"));
            viewModel.PlotLength = ValidateDecimalRange(viewModel.PlotLength, 502, "PlotLength", MinPlotL, 1000 * UnitSettingWindow.GetA("Length"));

            AppSettings.GlobalProjectData.UserSetItem.Data[104] = (CalculationHelper.ToDouble(viewModel.GridX) * CELL_SIZE).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[105] = (CalculationHelper.ToDouble(viewModel.GridY) * CELL_SIZE).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[51] = (CalculationHelper.ToDouble(viewModel.Iter)).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[52] = (CalculationHelper.ToDouble(viewModel.Tore)).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[501] = (CalculationHelper.ToDouble(viewModel.PlotWidth)).ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[502] = (CalculationHelper.ToDouble(viewModel.PlotLength)).ToString();

            int newCellsX = int.Parse(SafeGetCells(104));
            int newCellsY = int.Parse(SafeGetCells(105));
            // The main window is redrawn only when a cell count changed; ApplyCanvasSettings runs
            // first so the border and the flow-sheet refresh use the new size.
            if (newCellsX != oldCellsX || newCellsY != oldCellsY)
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                mw.ApplyCanvasSettings();
                mw.DrawOuterBorderLine();
                mw.RefreshFlowSheet(false);
            }
            // 601/602 are refreshed from the new plot size and 503/504 are recomputed from
            // 603/604, keeping both scales in step with the current length factor.
            settingsCalculations1();
            settingsCalculations3();
            double newPlotWidth = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double newPlotLength = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
            // A changed plot size rebuilds the ground in the first visible 3D window: items tagged
            // "Ground" are removed, paved ground is added and a render is requested. With no
            // visible 3D window nothing is redrawn.
            if (newPlotLength != oldplotlength || newPlotWidth != oldplotwidth)
            {
                Win3DRender? win = Application.Current.Windows.OfType<Win3DRender>().FirstOrDefault(w => w.IsVisible);
                if (win != null)
                {
                    if (win.view1 != null)
                    {
                        // ToList takes a snapshot so items can be removed from the collection
                        // while looping over the matches.
                        foreach (var model in win.view1.Items.Where(x => x.Tag?.ToString() == "Ground").ToList())
                        {
                            win.view1.Items.Remove(model);
                        }
                        Shape3DRenderer.AddGroundPaved(win.view1, null, true);
                        win.view1.InvalidateRender();
                    }

                }
            }
            // Marked dirty after every pass through this method, even when no stored value ended
            // up different.
            WinHelper.MarkDirty("uass01 SaveOtherData");
        }


        /// <summary>
        /// Copies the header texts from the view model into 350–358, 361 and 362 without checks;
        /// empty or null values are stored as they are.
        /// </summary>
        private void SaveMinorData()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[350] = viewModel.ReportTitle;
            AppSettings.GlobalProjectData.UserSetItem.Data[351] = viewModel.ProjectName;
            AppSettings.GlobalProjectData.UserSetItem.Data[352] = viewModel.ProjectNo;
            AppSettings.GlobalProjectData.UserSetItem.Data[353] = viewModel.DocumentNo;
            AppSettings.GlobalProjectData.UserSetItem.Data[354] = viewModel.Description;
            AppSettings.GlobalProjectData.UserSetItem.Data[355] = viewModel.RevisionNo;
            AppSettings.GlobalProjectData.UserSetItem.Data[356] = viewModel.Date;
            AppSettings.GlobalProjectData.UserSetItem.Data[357] = viewModel.Note;
            AppSettings.GlobalProjectData.UserSetItem.Data[358] = viewModel.Memo;
            AppSettings.GlobalProjectData.UserSetItem.Data[361] = viewModel.CompanyName;
            AppSettings.GlobalProjectData.UserSetItem.Data[362] = viewModel.ContractorName;
            WinHelper.MarkDirty("uass01 SaveMinorData");
        }

        /// <summary>
        /// FlowSheetView 上の要素の最大座標からグリッド必要数（セル数）を求める
        /// </summary>
        private (int minCalcGridX, int minCalcGridY) GetMinimumCanvasSizeFromContent()
        {
            // Starts from 50 pixels and grows to the furthest right and bottom edges of visible
            // content on every flow-sheet view; the result is a lower bound in cells.
            double minW = 50.0;
            double minH = 50.0;

            MainWindow mw = Application.Current.MainWindow as MainWindow;

            // Without a MainWindow, the minimum of 50 cells is returned for both axes.
            if (mw == null)
            {
                return (50, 50);
            }

            foreach (FlowSheetView fsView in mw.GetFlowSheetViews())
            {
                // Flow-sheet children are measured by their Canvas.Left/Top and size; annotation
                // children are measured by their rendered bounds.
                AccumulateCanvasBounds(fsView.FlowSheet, useVisualBounds: false, ref minW, ref minH);
                AccumulateCanvasBounds(fsView.AnnotationSheet, useVisualBounds: true, ref minW, ref minH);
            }

            // グリッドは 20 ピクセルが 1 単位。必要ピクセル数をセル数に変換し 50～1000 にクランプ
            double gridX = Math.Min(Math.Max(Math.Ceiling(minW / CELL_SIZE), 50.0), 1000.0);
            // Content ending at x = 1234 px needs 1234 / 20 = 61.7, rounded up to 62 cells.
            // Content ending at 700 px needs only 35 and is raised to the floor of 50. Anything
            // beyond 20000 px is capped at 1000.
            double gridY = Math.Min(Math.Max(Math.Ceiling(minH / CELL_SIZE), 50.0), 1000.0);

            return ((int)gridX, (int)gridY);
        }

        /// <summary>キャンバス上の FlowSheet／AnnotationSheet 子要素から最小キャンバスサイズ相当の最大座標を minW／minH に反映する。</summary>
        private static void AccumulateCanvasBounds(Canvas canvas, bool useVisualBounds, ref double minW, ref double minH)
        {
            // Children with a negative Z-index, children that are Hidden or Collapsed, and
            // anything that is not a FrameworkElement are ignored, since only those that pass can
            // be measured here.
            foreach (UIElement child in canvas.Children)
            {
                if (Canvas.GetZIndex(child) < 0 || child.Visibility != Visibility.Visible)
                {
                    continue;
                }
                if (child is not FrameworkElement fe)
                {
                    continue;
                }
                double childMaxX;
                double childMaxY;
                if (useVisualBounds)
                {
                    // Layout is forced first so ActualWidth, ActualHeight and the transform
                    // reflect the current state rather than a pending layout pass.
                    fe.UpdateLayout();
                    canvas.UpdateLayout();
                    // 接続線（上向き／45°）の Line は Canvas のルートでなく Grid 内にありうるため、可視矩形で評価する
                    Rect b;
                    // TransformToVisual throws when the element and the canvas share no visual
                    // tree; such children are skipped instead of ending the scan.
                    try
                    {
                        b = fe.TransformToVisual(canvas).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                    }
                    catch
                    {
                        continue;
                    }
                    childMaxX = b.Right;
                    childMaxY = b.Bottom;
                }
                else
                {
                    // An unset Canvas.Left or Top reads as NaN and is treated as 0; for example,
                    // Left unset with a width of 120 gives a right edge of 120.
                    double childLeft = Canvas.GetLeft(fe);
                    double childTop = Canvas.GetTop(fe);
                    if (double.IsNaN(childLeft))
                    {
                        childLeft = 0;
                    }
                    if (double.IsNaN(childTop))
                    {
                        childTop = 0;
                    }
                    double childWidth = double.IsNaN(fe.ActualWidth) ? 0 : fe.ActualWidth;
                    double childHeight = double.IsNaN(fe.ActualHeight) ? 0 : fe.ActualHeight;
                    childMaxX = childLeft + childWidth;
                    childMaxY = childTop + childHeight;
                }
                // Only ever enlarges minW/minH, so the result is the maximum over both sheets and
                // all views.
                minW = Math.Max(minW, childMaxX);
                minH = Math.Max(minH, childMaxY);
            }
        }

        /// <summary>
        /// 各アイテムの Data[1997]／Data[1998] と、prli／prnn の pipepath 設置点（Data[510] の <c>[{"x","z"},…]</c>）から、
        /// 必要 PlotWidth=最大 x、PlotLength=最大 z（いずれも最小値 10）を求め、Data[603]（幅）／Data[604]（長さ）に反映する
        /// </summary>
        private void GetMinimumPlotSizeFromItems()
        {
            // Takes the largest x from Data[1997] and the way points, and the largest z from
            // Data[1998] and the way points, over all items. Both are then rounded down and given
            // a floor of 10. Items too short to hold these entries count as 0 for them.
            double minimumPlotDimension = 10.0;
            double maxRequiredX = 0;
            double maxRequiredZ = 0;

            if (AllItems != null)
            {
                foreach (DrawingItem item in AllItems)
                {
                    if (item?.Data == null)
                    {
                        continue;
                    }
                    double requiredX = CalculationHelper.ToDouble(item.Data.Count > 1997 ? item.Data[1997] : "0");
                    double requiredZ = CalculationHelper.ToDouble(item.Data.Count > 1998 ? item.Data[1998] : "0");
                    if (requiredX > maxRequiredX)
                    {
                        maxRequiredX = requiredX;
                    }
                    if (requiredZ > maxRequiredZ)
                    {
                        maxRequiredZ = requiredZ;
                    }

                    AccumulatePipeWayPointMinPlotSize(item, ref maxRequiredX, ref maxRequiredZ);
                }
            }

            // Floor, not ceiling: a maximum x of 12.7 gives 12, while 8.9 gives 8, which is then
            // raised to 10. With no items both results are 10.
            double minReqWidth = Math.Floor(maxRequiredX);
            double minReqLength = Math.Floor(maxRequiredZ);

            // 切り捨ての結果が最小値(10)未満の場合は最小値に修正
            if (minReqWidth < minimumPlotDimension)
            {
                minReqWidth = minimumPlotDimension;
            }
            if (minReqLength < minimumPlotDimension)
            {
                minReqLength = minimumPlotDimension;
            }

            // Stored in the divided scale; settingsCalculations3 turns them into the limits
            // 503/504.
            AppSettings.GlobalProjectData.UserSetItem.Data[603] = minReqWidth.ToString();
            AppSettings.GlobalProjectData.UserSetItem.Data[604] = minReqLength.ToString();
        }

        /// <summary>pipepath 設置点の各 x／z の最大値で maxX／maxZ を更新する。</summary>
        private void AccumulatePipeWayPointMinPlotSize(DrawingItem item, ref double maxX, ref double maxZ)
        {
            // Only items with at least 511 entries whose Data[1] starts with "prli" or "prnn" (any
            // case) are read; all other items leave maxX/maxZ untouched.
            if (item?.Data == null)
            {
                return;
            }
            if (item.Data.Count <= 510)
            {
                return;
            }
            if (item.Data.Count <= 1)
            {
                return;
            }
            string np = item.Data[1] ?? "";
            if (!np.StartsWith("prli", System.StringComparison.OrdinalIgnoreCase) &&
                !np.StartsWith("prnn", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Data[510] holds a JSON array of points; blank text, the placeholder and an empty
            // array are skipped without parsing.
            string json = item.Data[510];
            if (string.IsNullOrWhiteSpace(json) || json == "<empty>" || json == "[]")
                return;

            // Invalid JSON throws and is swallowed. TryGetProperty throws on an element that is
            // not an object, so such an element also ends the scan for this item, keeping the
            // maxima found before it.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    return;
                }
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // A point missing x or z still contributes its other coordinate; values can
                    // only raise the maxima, never lower them.
                    if (TryGetWayPointDouble(el, "x", out double x) && x > maxX)
                    {
                        maxX = x;
                    }
                    if (TryGetWayPointDouble(el, "z", out double z) && z > maxZ)
                    {
                        maxZ = z;
                    }
                }
            }
            catch
            {
                // JSON 不正はスキップ
            }
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string, so {"x": 12.5} and {"x": "12.5"} both give
        /// 12.5. A missing property, blank text, "&lt;empty&gt;" or any other value kind returns
        /// false with value 0.
        /// </summary>
        private bool TryGetWayPointDouble(System.Text.Json.JsonElement element, string propertyName, out double value)
        {
            value = 0;
            if (!element.TryGetProperty(propertyName, out var p))
            {
                return false;
            }
            if (p.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                return p.TryGetDouble(out value);
            }
            if (p.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                string s = p.GetString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(s) || s == "<empty>")
                {
                    return false;
                }
                // double.TryParse uses the current culture here, while JSON numbers are always
                // read with a dot as decimal separator.
                return double.TryParse(s, out value);
            }
            return false;
        }

        // 安全に値を取得し，空の場合は指定したデフォルト値を設定
        private string SafeGet(int index, string defaultIfEmpty = "0")
        {
            // Reading has side effects: the list is padded with empty strings up to the index, and
            // a missing or blank entry is overwritten with the default (normally "0") before being
            // returned.
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index ||
                string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[index]))
            {
                while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index)
                {
                    AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[index] = defaultIfEmpty;
            }
            return AppSettings.GlobalProjectData.UserSetItem.Data[index];
        }
        /// <summary>
        /// グリッドX/Yのピクセル値からセル数(20ピクセル=1セル)を安全に取得する
        /// 格納値は Math.Ceiling で切り上げ。
        /// </summary>
        private string SafeGetCells(int id)
        {
            // Read-only, unlike SafeGet: a missing entry counts as 0 pixels and the result is at
            // least 1, e.g. 1001 px gives 50.05, returned as "51".
            double pixels = 0;
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > id)
            {
                pixels = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[id]);
            }
            return Math.Max(1, (int)Math.Ceiling(pixels / CELL_SIZE)).ToString();
        }

        /// <summary>Flowsheet タブを選択状態にする。</summary>
        public void SelectFlowsheetTab()
        {
            MainTabControl.SelectedItem = FlowsheetTab;
        }

        /// <summary>
        /// WindowがMouseDownの時、TabControlにフォーカスを移す。
        /// </summary>
        private void SettingWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moving keyboard focus to the tab control takes it from any focused text box, so
            // clicking empty window space also runs that box's LostFocus save.
            Keyboard.Focus(MainTabControl);
        }

        /// <summary>Plot タブを選択状態にする。</summary>
        public void SelectPlotTab()
        {
            MainTabControl.SelectedItem = PlotTab;
        }

        // 値が空または未設定かどうか
        internal static bool IsEmptyOrPlaceholder(string value)
        {
            // Treats null, whitespace and the "<empty>" placeholder alike.
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }

        // グリッド入力エラーを表示
        internal static void ShowGridInputError(string m)
        {
            // Shows the message unchanged, so cell counts in grid errors stay whole numbers.
            MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // メッセージ中の数値を小数点以下3桁にそろえて入力エラーを表示
        internal static void ShowFormattedInputError(string m)
        {
            // Every unsigned number in the message is rewritten with three decimals, e.g. "between
            // 10 and 100" becomes "between 10.000 and 100.000"; a leading minus sign stays outside
            // the match.
            string formatted = Regex.Replace(m, @"\d+(\.\d+)?", match =>
                double.TryParse(match.Value, out double number) ? number.ToString("F3") : match.Value);
            MessageBox.Show(formatted, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // 実数の範囲チェック
        private string ValidateDecimalRange(string v, int idx, string label, double min, double max)
        {
            // The getter gives the helper the stored raw value, with SafeGet filling in "0" for a
            // missing entry.
            return TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(v, idx, label, id => SafeGet(id), min, max, ShowFormattedInputError);
        }

        // グリッドのセル数の範囲チェック
        private string ValidateGridCellRange(string v, int idx, string label, double min, double max)
        {
            // Passes SafeGetCells so the helper sees the stored canvas size in cells, the same
            // unit as the typed text and the bounds.
            return TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(v, idx, label, id => SafeGetCells(id), min, max, ShowGridInputError);
        }

        // 整数の範囲チェック
        private string ValidateIntegerRange(string v, int idx, string label, int min, int max)
        {
            // Same as ValidateDecimalRange, but with integer bounds and the integer variant of the
            // helper.
            return TextBoxHelper.ValidationHelper.IntegerBetweenInclusiveOrEmpty(v, idx, label, id => SafeGet(id), min, max, ShowFormattedInputError);
        }

        // 入力エラーを表示
        internal static void ShowInputError(string m)
        {
            // Same dialog as ShowGridInputError, with the message shown unchanged.
            MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// 設定ウインドウの各 TextBox とバインドする ViewModel
        /// </summary>
        public class SettingsViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Plain string holder for the bindings; every setter raises PropertyChanged, even when
            /// the value is unchanged. The four range properties are display text built once by the
            /// constructor, and SaveOtherData does not refresh them.
            /// </summary>
            private string _reportTitle;
            private string _projectName;
            private string _projectNo;
            private string _documentNo;
            private string _description;
            private string _revisionNo;
            private string _date;
            private string _companyName;
            private string _contractorName;
            private string _note;
            private string _memo;
            private string _gridx;
            private string _gridxrange;
            private string _gridy;
            private string _gridyrange;
            private string _iter;
            private string _tore;
            private string _plotwidth;
            private string _plotlength;
            private string _plotwrange;
            private string _plotlrange;
            private string _plotunit;

            public string ReportTitle
            {
                get => _reportTitle;
                set { _reportTitle = value; OnPropertyChanged(nameof(ReportTitle)); }
            }
            public string ProjectName
            {
                get => _projectName;
                set { _projectName = value; OnPropertyChanged(nameof(ProjectName)); }
            }
            public string ProjectNo
            {
                get => _projectNo;
                set { _projectNo = value; OnPropertyChanged(nameof(ProjectNo)); }
            }
            public string DocumentNo
            {
                get => _documentNo;
                set { _documentNo = value; OnPropertyChanged(nameof(DocumentNo)); }
            }
            public string Description
            {
                get => _description;
                set { _description = value; OnPropertyChanged(nameof(Description)); }
            }
            public string RevisionNo
            {
                get => _revisionNo;
                set { _revisionNo = value; OnPropertyChanged(nameof(RevisionNo)); }
            }
            public string Date
            {
                get => _date;
                set { _date = value; OnPropertyChanged(nameof(Date)); }
            }
            public string CompanyName
            {
                get => _companyName;
                set { _companyName = value; OnPropertyChanged(nameof(CompanyName)); }
            }
            public string ContractorName
            {
                get => _contractorName;
                set { _contractorName = value; OnPropertyChanged(nameof(ContractorName)); }
            }
            public string Note
            {
                get => _note;
                set { _note = value; OnPropertyChanged(nameof(Note)); }
            }
            public string Memo
            {
                get => _memo;
                set { _memo = value; OnPropertyChanged(nameof(Memo)); }
            }
            public string GridX
            {
                get => _gridx;
                set { _gridx = value; OnPropertyChanged(nameof(GridX)); }
            }
            public string GridXRange
            {
                get => _gridxrange;
                set { _gridxrange = value; OnPropertyChanged(nameof(GridXRange)); }
            }
            public string GridY
            {
                get => _gridy;
                set { _gridy = value; OnPropertyChanged(nameof(GridY)); }
            }
            public string GridYRange
            {
                get => _gridyrange;
                set { _gridyrange = value; OnPropertyChanged(nameof(GridYRange)); }
            }
            public string Iter
            {
                get => _iter;
                set { _iter = value; OnPropertyChanged(nameof(Iter)); }
            }
            public string Tore
            {
                get => _tore;
                set { _tore = value; OnPropertyChanged(nameof(Tore)); }
            }
            public string PlotWidth
            {
                get => _plotwidth;
                set { _plotwidth = value; OnPropertyChanged(nameof(PlotWidth)); }
            }
            public string PlotLength
            {
                get => _plotlength;
                set { _plotlength = value; OnPropertyChanged(nameof(PlotLength)); }
            }
            public string PlotWRange
            {
                get => _plotwrange;
                set { _plotwrange = value; OnPropertyChanged(nameof(PlotWRange)); }
            }
            public string PlotLRange
            {
                get => _plotlrange;
                set { _plotlrange = value; OnPropertyChanged(nameof(PlotLRange)); }
            }
            public string PlotUnit
            {
                get => _plotunit;
                set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
