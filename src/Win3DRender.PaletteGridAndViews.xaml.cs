/*
 * Code-behind for the 3D render window: it handles the left palette list, the toolbar commands,
 * filter presets, face views with their move-plane toggles, and axis-aligned bounds for shapes and
 * connectors. Palette clicks pass an item's Data[2] name to LocateByNameon3DView. Toolbar handlers
 * either reuse one open instance of each helper window or build the grid setup dialog in code, and
 * they store settings into the ViewModel and AppSettings before marking the project dirty.
 * Throughout, an item's Data[0] prefix (SHP, 3DA, CON) gives its category, Data[1] its shape type
 * and Data[2] its name, and the handlers share viewModel, AllItems, view1 and the move-mode
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SharpVectors.Converters;
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using SharpDX;
using Color = System.Windows.Media.Color;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;

namespace OBLELIX
{
    /// <summary>
    /// 3D線畫視窗
    /// 接收對應DrawingItem 並照其點座標生成3D線畫
    /// 作為Win3DRender.xaml的代碼邏輯實現
    /// </summary>
    public partial class Win3DRender : Window
    {
        #region 左面板的ListBox: 3D PIPING PROJECT Palette

        /// <summary>
        /// 【私有】尋找項目在3DView中對應的圖元，並聚焦/放大””
        /// </summary>
        ///支持: SHP-(PED系列) / CON-CALCULATION TABLE (3DA REFERENCE SHAPE, BACKGROUND IMAGE)
        private void Palette_ListItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a single press locates the item. The press that completes a double click has
            // ClickCount 2, so it is left to the double-click handler, which locates the item
            // itself before opening its window.
            if (e.ClickCount != 1) return; // 單擊

            // Items are matched by their bound PaletteItem, and the shape is looked up by its
            // ItemRef name in Data[2] rather than by its position in the list.
            if (sender is ListBoxItem listBoxItem)
            {
                if (listBoxItem.DataContext is PaletteItem item)
                {
                    //尋找對應物件
                    LocateByNameon3DView(item.ItemRef.Data[2]);
                    // Marking the event handled keeps the press from bubbling further once the
                    // item has been located.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 【私有】雙擊左側調色盤項目 (ListBoxItem) 時觸發。
        /// 觸發圖元屬性並設置定框；僅支持: SHP/PED系列 (3DA REFERENCE SHAPE, 預覽圖 僅有單擊聚焦)
        /// 若是PIPE則不生成選項視窗
        /// </summary>
        ///
        private async void Palette_ListItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The item is located first, so the 3D view is already focused on the shape when the
            // property window opens or is brought forward.
            if (sender is ListBoxItem listBoxItem)
            {
                // ItemRef is the DrawingItem itself, so the window opened below edits the same
                // object that AllItems holds.
                if (listBoxItem.DataContext is PaletteItem item)
                {
                    // Data[2] is the item name that LocateByNameon3DView searches for in the
                    // scene.
                    LocateByNameon3DView(item.ItemRef.Data[2]);
                    // 打開/聚焦該圖元屬性設置窗口
                    // PED/SHP/3DA系列: 若無圍窗, 創建圍窗
                    // CON: 同PED/SHP/3DA, 但圍窗的包含項目不同
                    await OpenOrFocus3DItemWindowAsync(item.ItemRef);
                    // This line runs only after the property window task completes, because it
                    // follows the await.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 【公開】刷新左側調色盤 (ListBox) 的內容
        /// </summary>
        /// <remarks>
        /// 當圖元列表 (AllItems) 發生結構性改變 (如新增、刪除項目、改名) 時，
        /// 必須調用此方法來強制 ListBox 重新綁定數據源，以更新顯示。
        /// </remarks>
        public void RefreshLeftPalette()
        {
            // 檢查 ViewModel 和 LeftPalette 屬性是否存在，確保安全性
            viewModel?.LeftPalette?.RebuildFromAllItems();
        }

        /// <summary>
        /// 【公開】通知左側調色盤更新單個被修改項目的狀態顯示 (圖示或文字)。
        /// </summary>
        /// <param name="item">被修改的 DrawingItem，需要更新其在調色盤中的狀態圖示或文字。</param>
        public void UpdateLeftPaletteStatusIconFor3DWin(DrawingItem item)
        {
            // The null-conditional calls do nothing when the ViewModel or its palette is not yet
            // built, so a caller may use this at any point after construction.
            viewModel?.LeftPalette?.UpdateStatusIcon(item);
        }

        /// <summary>
        /// 【私有】處理滑鼠滾輪事件，用於同步滾動父容器和 ListBox。
        /// </summary>
        private void PaletteListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without the parent ScrollViewer the event is left unhandled, so the ListBox scrolls
            // in its own way.
            if (LeftPaletteScrollViewer == null) return;

            // 調用父容器的 ScrollViewer 進行滾動
            LeftPaletteScrollViewer.ScrollToVerticalOffset(LeftPaletteScrollViewer.VerticalOffset - e.Delta / 3.0);

            // 標記事件已處理，阻止 ListBox 內部再次滾動
            e.Handled = true;
        }

        #endregion

        #region Toolbar Click Events
        /// <summary>
        /// 【ToolBar=>Option=>Open Item Window】
        /// 當工具欄的「Open 3D Palette」按鈕被點擊時醒建立或聚焦調色盤	
        /// </summary>
        private void Open3DPalette_Click(object sender, RoutedEventArgs e)
        {
            // Shares one palette window with any other caller of ShowOrActivate3DPalette.
            ShowOrActivate3DPalette();
        }

        /// <summary>
        /// 【私有】建立或聚焦3D調色盤視窗，若已最小化則還原
        /// </summary>
        private void ShowOrActivate3DPalette()
        {
            // Every open Pallete3D in the application is searched, not just those owned by this
            // window, so at most one palette is opened from here.
            var paletteWin = Application.Current.Windows
                .OfType<Pallete3D>()
                .FirstOrDefault();

            // An existing palette is reused: it is restored from the minimized state first,
            // because Activate alone does not restore it.
            if (paletteWin != null)
            {
                if (paletteWin.WindowState == WindowState.Minimized)
                    paletteWin.WindowState = WindowState.Normal;
                paletteWin.Activate();
                return;
            }

            // The palette is owned by this window, so it stays above this window and is minimized
            // and closed along with it.
            new Pallete3D { Owner = this }.Show();
        }

        /// <summary>
        /// 【ToolBar=>Option=>Rebuild All Pipes Route】
        /// PIPE 路由全部重布局
        /// </summary>        
        private async void RebuildAllPipeRoutes_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilding needs pipe updates turned on. When they are paused, the user must agree
            // to lift the pause, or nothing happens at all.
            if (viewModel.IsPipeUpdatePaused)
            {
                MessageBoxResult pausedResult = MessageBox.Show(
                    "Pipe update pause is currently ON.\n\nRebuild requires pipe update to be enabled.\n\nDo you want to turn OFF pipe update pause and continue rebuild?",
                    "Pipe Update Pause",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (pausedResult != MessageBoxResult.Yes)
                    return;

                // The pause is lifted before the second confirmation. If the user then declines
                // the rebuild, pipe updates stay enabled.
                SetPipeUpdatePaused(false, "Pause Pipe Rendering Disabled By Rebuild");
            }

            // This second prompt states the rule the rebuild keeps: route-locked pipes keep their
            // saved routes, and only unlocked pipes are replaced.
            MessageBoxResult result = MessageBox.Show(
                "Unlocked pipe routes will be recalculated and rebuilt based on the current layout.\n\nRoute-locked pipes will keep their existing saved routes.\n\nExisting saved routes of unlocked pipes will be replaced.\n\nDo you want to continue?",
                "Optimize All Pipe Routes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Declining here leaves the routes unchanged, although a pause lifted above stays
            // lifted.
            if (result != MessageBoxResult.Yes)
                return;

            // Any earlier rebuild token is cancelled and disposed before a fresh source is made
            // for this run.
            _rebuildCts?.Cancel();
            _rebuildCts?.Dispose();
            // The token is kept in a field so that other code holding _rebuildCts can cancel the
            // running rebuild.
            _rebuildCts = new CancellationTokenSource();

            try
            {
                // The rebuild works on the live AllItems collection, so routes are computed from
                // the layout as it stands when the click arrives.
                await RebuildAllPipeRoutesAsync(AllItems, _rebuildCts.Token);
            }
            catch (OperationCanceledException)
            {
                // User closed the window or cancelled rebuild; no extra action needed.
            }
            finally
            {
                // The source is disposed and cleared whether the rebuild finished, was cancelled
                // or threw. A null field therefore means no rebuild is tracked.
                _rebuildCts?.Dispose();
                _rebuildCts = null;
            }
        }

        /// <summary>
        /// 【Toolbar=>View=>Grid】顯示或隱藏3D網格
        /// </summary>
        private void GridCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox state is stored in user setting 266 as the text "true" or "false", then
            // the grid is drawn or removed to match.
            if (((CheckBox)sender).IsChecked == true)
            {
                //當勾選時儲存至使用者設置#266
                AppSettings.GlobalProjectData.UserSetItem.Data[266] = "true";
                // 嘗試將庫存資料讀出
                float sgc;  // 格線尺寸
                // Settings 611 to 617 are read as floats, and any value that does not parse
                // becomes 0f. A missing grid size therefore draws with size zero rather than
                // aborting the draw.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[611], out sgc)) { sgc = 0f; }
                // The same parse-or-zero rule applies to each of the remaining grid values.
                float mgc;
                // A value that does not parse here also becomes 0f.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[612], out mgc)) { mgc = 0f; }
                // As above, a failed parse yields 0f.
                float lgc;
                // As above, a failed parse yields 0f.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[613], out lgc)) { lgc = 0f; }
                // As above, a failed parse yields 0f.
                float ix;
                // As above, a failed parse yields 0f.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[614], out ix)) { ix = 0f; }
                // As above, a failed parse yields 0f.
                float iy;
                // As above, a failed parse yields 0f.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[615], out iy)) { iy = 0f; }
                // As above, a failed parse yields 0f.
                float iz;
                // As above, a failed parse yields 0f.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[616], out iz)) { iz = 0f; }
                // As above, a failed parse yields 0f.
                float lx;
                // These values reach RenderFull3DGrid in the order of its parameter list, not in
                // the order they are read. "MAIN_GRID" is the tag that RemoveFull3DGrid uses to
                // find the same grid again.
                if (!float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[617], out lx)) { lx = 0f; }
                // 渲染格線
                Shape3DRenderer.RenderFull3DGrid(view1, iy, iz, lx, sgc, lgc, mgc, ix, "MAIN_GRID");
            }
            else
            {
                //當取消勾選時儲存至使用者設置#266
                AppSettings.GlobalProjectData.UserSetItem.Data[266] = "false";
                // 移除格線
                Shape3DRenderer.RemoveFull3DGrid(view1, "MAIN_GRID");
            }
            // Both branches change user setting 266, so the project is marked dirty whichever way
            // the box was toggled.
            WinHelper.MarkDirty(nameof(GridCheckBox_Click));
        }

        /// <summary>
        /// 【Toolbar=>View=>Grid Setup】格線設定
        /// </summary>
        private void GridSetup_Click(object sender, RoutedEventArgs e)
        {
            // Opens a modal dialog built in code. It writes to the ViewModel and the project
            // settings on Apply, and also when a box loses focus.
            ShowGridSetupWindow();
        }

        /// <summary>
        /// 【Toolbar=>View=>Plot Size Setting】包圍設定
        /// </summary>
        private void PlotSizeSet_Click(object sender, RoutedEventArgs e)
        {
            // 打開或聚焦圍繞設定
            var settingsWin = Application.Current.Windows
                .OfType<settingsWindow>()
                .FirstOrDefault();

            // Only one settings window is used: it is created on the first call and reused
            // afterwards, and the plot tab is selected in either case.
            if (settingsWin == null)
            {
                // The window receives the live AllItems collection, so its edits apply to the same
                // items this view renders.
                settingsWin = new settingsWindow(AllItems)
                {
                    Owner = this
                };
                // The tab is selected before Show, so the window opens on the plot tab.
                settingsWin.SelectPlotTab();
                settingsWin.Show();
            }
            else
            {
                // A reused window may have been hidden rather than closed, so it is shown again
                // before being activated.
                settingsWin.SelectPlotTab();
                // Show is skipped when the window is already visible.
                if (!settingsWin.IsVisible) settingsWin.Show();
                // Activate brings the reused window to the front.
                settingsWin.Activate();
            }
        }

        /// <summary>
        /// 【Toolbar=>View=>Name Setting】顯示圖元名稱設定
        /// </summary>
        private void NameSet_Click(object sender, RoutedEventArgs e)
        {
            // 打開或聚焦名稱設定
            var namesetWin = Application.Current.Windows
                .OfType<namesetWindow>()
                .FirstOrDefault();

            // The name settings window follows the same single-instance pattern and always lands
            // on the 3D name labels tab.
            if (namesetWin == null)
            {
                // The new window receives the live AllItems collection.
                namesetWin = new namesetWindow(AllItems)
                {
                    Owner = this
                };
                // The tab is chosen before Show, so the window opens on the 3D name labels tab.
                namesetWin.MainTabControl.SelectedItem = namesetWin.NameLabels3DTab;
                namesetWin.Show();
            }
            else
            {
                // A reused window is switched back to the 3D labels tab, since it may have been
                // left on another tab.
                namesetWin.MainTabControl.SelectedItem = namesetWin.NameLabels3DTab;
                // A hidden window is shown again before it is activated.
                if (!namesetWin.IsVisible) namesetWin.Show();
                // Activate brings the reused window to the front.
                namesetWin.Activate();
            }
        }

        // 打開格線設置視窗
        private void ShowGridSetupWindow()
        {
            // Builds one row of the dialog: a label, the given TextBox and a unit text placed in
            // three columns.
            FrameworkElement MakeRow(string label, TextBox box, string unit)
            {
                // 建立三欄 Grid，每欄寬度固定且文字垂直置中
                Grid grid = new Grid
                {
                    Margin = new Thickness(10, 5, 0, 0)
                };
                // The fixed 130-wide label column and 70-wide unit column keep every row aligned,
                // while the input column takes the rest of the width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) }); // 名稱欄
                // The star-sized column stretches the input box to fill the space left between the
                // label and the unit.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 輸入欄
                // The unit column is fixed at 70.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // 單位欄

                // 標籤文字
                TextBlock lbl = new TextBlock
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 單位文字
                TextBlock unitText = new TextBlock
                {
                    Text = unit,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };

                // Each child is placed in its column before it is added to the grid.
                Grid.SetColumn(lbl, 0);
                // The TextBox goes into the stretching middle column.
                Grid.SetColumn(box, 1);
                // The unit text goes into the last column.
                Grid.SetColumn(unitText, 2);

                // The children are added in column order: label, then box, then unit.
                grid.Children.Add(lbl);
                // Adds the input box.
                grid.Children.Add(box);
                // Adds the unit text.
                grid.Children.Add(unitText);

                // The row is returned ready to be added to the panel.
                return grid;
            }
            // Each box is given a Name because TextBox_LostFocus2 identifies the field by the box
            // name.
            TextBox MakeBox(string name, string value) => new TextBox { Name = name, Text = value, VerticalContentAlignment = VerticalAlignment.Center };
            // 記錄原始值以便取消還原
            string oldWidth = viewModel.GridWidth;
            // The depth value is captured for Cancel to restore.
            string oldDepth = viewModel.GridDepth;
            // The height value is captured for Cancel to restore.
            string oldHeight = viewModel.GridHeight;
            // The grid size is captured for Cancel to restore.
            string oldSize = viewModel.GridSize;
            // The X start value is captured for Cancel to restore.
            string oldX = viewModel.GridX;
            // The values are crossed deliberately: the box labelled Y shows and edits GridZ, and
            // the box labelled Z edits GridY. TakeBoxes and Cancel keep the same pairing.
            string oldY = viewModel.GridZ;
            // Holds GridY, which the box labelled Z shows and edits.
            string oldZ = viewModel.GridY;

            // === TextBox改為使用記錄的原始值而非ViewModel中的屬性 ===
            var widthBox = MakeBox("GridWidthBox", oldWidth);   // 寬度控制 (X)
            // Shows the captured depth value.
            var depthBox = MakeBox("GridDepthBox", oldDepth);   // 深度控制 (Y)
            // Shows the captured height value.
            var heightBox = MakeBox("GridHeightBox", oldHeight); // 高度控制 (Z)
            // Shows the captured grid size.
            var sizeBox = MakeBox("GridSizeBox", oldSize); // 格線尺寸
            // Shows the captured X start value.
            var xBox = MakeBox("GridXBox", oldX);           // 起點X
            // Shows oldY, which holds GridZ.
            var yBox = MakeBox("GridYBox", oldY);           // 起點Y
            // Shows oldZ, which holds GridY.
            var zBox = MakeBox("GridZBox", oldZ);           // 起點Z

            // The boxes go into the ViewModel, from which SaveOtherData stores 511 to 517. A box
            // that does not parse keeps the current ViewModel value rather than becoming zero.
            void TakeBoxes()
            {
                // A parsed value is written back through double.ToString, so an entry such as
                // "5.0" is stored as "5".
                viewModel.GridWidth = double.TryParse(widthBox.Text, out double w) ? w.ToString() : viewModel.GridWidth;
                // Depth follows the same parse-or-keep rule.
                viewModel.GridDepth = double.TryParse(depthBox.Text, out double d) ? d.ToString() : viewModel.GridDepth;
                // Height follows the same parse-or-keep rule.
                viewModel.GridHeight = double.TryParse(heightBox.Text, out double h) ? h.ToString() : viewModel.GridHeight;
                // Grid size follows the same parse-or-keep rule.
                viewModel.GridSize = double.TryParse(sizeBox.Text, out double size) ? size.ToString() : viewModel.GridSize;
                // The X start value follows the same parse-or-keep rule.
                viewModel.GridX = double.TryParse(xBox.Text, out double x) ? x.ToString() : viewModel.GridX;
                // The box labelled Y writes GridZ, matching how it was filled.
                viewModel.GridZ = double.TryParse(yBox.Text, out double y) ? y.ToString() : viewModel.GridZ;
                // The box labelled Z writes GridY, matching how it was filled.
                viewModel.GridY = double.TryParse(zBox.Text, out double z) ? z.ToString() : viewModel.GridY;
            }
            // Leaving a box stores it through TextBox_LostFocus2, which goes by the box names above.
            foreach (var box in new[] { widthBox, depthBox, heightBox, sizeBox, xBox, yBox, zBox })
                box.LostKeyboardFocus += (s, e) => { TakeBoxes(); TextBox_LostFocus2(s, e); };
            // An empty or whitespace-only unit shows an empty unit column, not the raw value.
            string unit = string.IsNullOrWhiteSpace(viewModel.GridUnit) ? "" : viewModel.GridUnit;
            // 排版
            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The rows are added top to bottom in the order the fields are labelled.
            panel.Children.Add(MakeRow("Grid Width", widthBox, unit));
            // Adds the depth row.
            panel.Children.Add(MakeRow("Grid Depth", depthBox, unit));
            // Adds the height row.
            panel.Children.Add(MakeRow("Grid Height", heightBox, unit));
            // Adds the grid size row.
            panel.Children.Add(MakeRow("Grid Size", sizeBox, unit));
            // Adds the X start row.
            panel.Children.Add(MakeRow("Grid Start Point X", xBox, unit));
            // Adds the row labelled Y, which edits GridZ.
            panel.Children.Add(MakeRow("Grid Start Point Y", yBox, unit));
            // Adds the row labelled Z, which edits GridY.
            panel.Children.Add(MakeRow("Grid Start Point Z", zBox, unit));

            // 按鈕列
            var okBtn = new Button { Content = "Apply", Width = 80, Margin = new Thickness(5) };
            // Cancel restores the captured values rather than only closing the dialog.
            var cancelBtn = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(5) };

            // The button row is centered horizontally below the input rows.
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Apply comes first in the button row.
            btnPanel.Children.Add(okBtn);
            // Cancel comes second.
            btnPanel.Children.Add(cancelBtn);

            // The button row sits inside the same panel, so it scrolls and lays out with the rows.
            panel.Children.Add(btnPanel);

            // --- Window 設定 -
            var win = new Window
            {
                Title = "3D Grid Setup",
                Width = 340,
                Height = 340,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Content = panel
            };

            // Apply reads all seven boxes once more, because the box still holding focus may not
            // have lost it yet.
            okBtn.Click += (s, e) =>
            {
                // Every box is written to the ViewModel before SaveOtherData stores the values.
                TakeBoxes();

                // 渲染格線
                try
                {
                    // Stored and drawn as a box does on losing focus: SaveOtherData keeps 511 to
                    // 517, converts them into 611 to 617 and, when a value changed and the grid is
                    // shown, draws from those in the other callers' order (X, Z, Y, width, height,
                    // depth, size).
                    SaveOtherData();
                }
                catch (Exception ex)
                {
                    // The wrapper keeps the inner message text, but the original exception object
                    // is not attached as the inner exception.
                    throw new InvalidOperationException("An error occurred while saving the DWG background image information into the Project Database.\nerrMsg:\n" + ex.Message);
                }
                finally
                {
                    // Because this is in finally, the dialog closes even when storing or drawing
                    // throws. The wrapping exception still propagates out of the click handler.
                    WinHelper.MarkDirty(nameof(GridSetup_Click));
                    // DialogResult true lets the caller of the dialog tell Apply from Cancel.
                    win.DialogResult = true;
                    // Close runs here even when saving fails, because this code sits in the
                    // finally block.
                    win.Close();
                }
            };

            cancelBtn.Click += (s, e) =>
            {
                // 還原原始值
                viewModel.GridWidth = oldWidth;
                // All seven values are restored, including the crossed Y and Z pair as they were
                // captured.
                viewModel.GridHeight = oldHeight;
                // Restores the captured depth.
                viewModel.GridDepth = oldDepth;
                // Restores the captured grid size.
                viewModel.GridSize = oldSize;
                // Restores the captured X start value.
                viewModel.GridX = oldX;
                // GridY gets back oldZ, which held GridY.
                viewModel.GridY = oldZ;
                // GridZ gets back oldY, which held GridZ.
                viewModel.GridZ = oldY;
                // Saving the restored values is needed because leaving any box already stored its
                // value through TextBox_LostFocus2.
                SaveOtherData(); // a box left before Cancel has already stored its value
                // The project is marked dirty on Cancel as well, since stored settings may have
                // been rewritten.
                WinHelper.MarkDirty(nameof(GridSetup_Click));
                // DialogResult false marks the dialog as cancelled.
                win.DialogResult = false;
                // Closes the dialog after the restore.
                win.Close();
            };
            // The dialog is shown through the shared WinHelper routine, and every path that closes
            // it goes through Apply or Cancel above.
            WinHelper.ShowDialogWithShake(win);
        }
        #endregion

        #region 3D面板邏輯

        /// <summary>
        /// 【動態生成/移除】根據篩選預設按鈕，顯示或隱藏指定圖元
        /// </summary>
        // 按鈕個數: numberOfButtons = 10;跟MainWindow.PresetSave.bt.cs裡的同步
        public void ApplyFilterPreset(int storeIndex)
        {
            // A null result means the preset shows everything, as opposed to an empty set, which
            // hides every tagged item.
            HashSet<string>? selectedTags = GetSelectedTagsFromPreset(storeIndex); // null = show all
            // showAll decides whether the target set is every known tag or only the preset's tags.
            bool showAll = selectedTags == null;

            // Only SHP, 3DA and CON items with a non-blank name take part. Names are trimmed and
            // compared without case, and when two items share a name only the first one in
            // AllItems is kept.
            var allItemByTag = AllItems
                .Where(item => item != null &&
                               item.Data != null &&
                               item.Data.Count > 2 &&
                               !string.IsNullOrWhiteSpace(item.Data[2]) &&
                               (item.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                                item.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase) ||
                                item.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase)))
                .GroupBy(item => item.Data[2].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // 目標應顯示的 tag；null(All) = 全部顯示.
            HashSet<string> targetVisibleTags = showAll
                ? new HashSet<string>(allItemByTag.Keys, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(selectedTags!.Where(tag => allItemByTag.ContainsKey(tag)), StringComparer.OrdinalIgnoreCase);

            // The current visibility is read from the scene, so the preset is applied as a
            // difference rather than as a rebuild.
            HashSet<string> currentVisibleTags = GetCurrentVisible3DItemTags();

            // 只切換狀態不一致的項目，避免按預設時把整個 3D 場景整包重建。
            List<string> itemsToHide = currentVisibleTags
                .Where(tag => !targetVisibleTags.Contains(tag))
                .ToList();
            // Tags that are in the target but not yet visible are collected for showing.
            List<string> itemsToShow = targetVisibleTags
                .Where(tag => !currentVisibleTags.Contains(tag))
                .ToList();

            // A visible tag with no matching item in the dictionary, such as one from another item
            // type, fails the lookup and is left as it is.
            foreach (string itemTag in itemsToHide)
            {
                // Only tags that map to a known item are hidden.
                if (allItemByTag.TryGetValue(itemTag, out DrawingItem? itemToHide))
                    HideItemVisualOnly(itemToHide);
            }

            // Every tag in the target set comes from the dictionary keys, so each lookup here
            // finds an item.
            foreach (string itemTag in itemsToShow)
            {
                // Only tags that map to a known item are shown.
                if (allItemByTag.TryGetValue(itemTag, out DrawingItem? itemToShow))
                    ShowItemVisualOnly(itemToShow);
            }

            // A single redraw is requested after all the toggles, rather than one redraw per item.
            view1?.InvalidateRender();
            // The project is marked dirty under its own key once the preset has been applied.
            WinHelper.MarkDirty("3D_FilterPreset_Applied");
        }

        #endregion

        #region Button Down 單向投影

        //======按鈕舉投==========
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // The filter dialog receives the live AllItems collection and is shown through the
            // shared WinHelper routine.
            WinHelper.ShowDialogWithShake(new Win3DFilter(AllItems) { Owner = this });
        }

        /// <summary>
        /// Points the camera at one face of the scene. In move mode it also switches the drag plane
        /// to that face.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            // In reference-image edit mode every face request is replaced by the reference image
            // top view, and no other state changes.
            if (_isReferenceImageEditMode)
            {
                // The top view is applied no matter which face was asked for.
                ApplyReferenceImageTopView();
                return;
            }

            // An unknown face becomes "Top", so the stored face and the toggle buttons always hold
            // one of the six known names.
            face = NormalizeMovePlanFace(face);
            // The normalized face is stored as the current view face.
            _currentViewFace = face;
            // The fit factor 1.3 leaves a margin around the shape when the camera zooms to fit.
            ZoomFitSingleShape3D(face, 1.3);
            // The projection controller is refreshed from the new camera, so its state matches the
            // zoomed view.
            _projectionModeController?.RefreshFromCamera();

            // Outside move mode the drag plane and the plane buttons are left unchanged.
            if (IsMoveModeActive)
            {
                // In move mode the drag plane follows the new face.
                _moveModePlaneFace = face;
                // The plane toggle buttons are updated to match the face.
                UpdateMovePlanToggleButtons(face);
                // The camera lock is applied last, after the camera has been moved to the new
                // face.
                ApplyMoveModeCameraLock();
            }
        }
        #endregion

        #region 滑鼠控制實數節點位置

        /// <summary>
        /// Returns the face unchanged when it is one of the six exact, case-sensitive names, and
        /// "Top" otherwise. For example, "top" becomes "Top".
        /// </summary>
        private string NormalizeMovePlanFace(string face)
        {
            // The switch lists the six accepted names, and the discard arm maps everything else to
            // "Top".
            return face switch
            {
                "South" => "South",
                "North" => "North",
                "East" => "East",
                "West" => "West",
                "Top" => "Top",
                "Bottom" => "Bottom",
                _ => "Top"
            };
        }

        /// <summary>
        /// Selects a move plane: it records the face, turns the camera to it, syncs the buttons and
        /// the lock, and rebuilds the gizmo for the shape being moved.
        /// </summary>
        private void ApplyMoveModePlan(string face)
        {
            // The face is normalized before it is stored, so an unknown name selects the Top
            // plane.
            face = NormalizeMovePlanFace(face);
            // The plane is stored before ApplyFaceView. In reference-image edit mode that call
            // returns early, but the plane is still recorded here.
            _moveModePlaneFace = face;

            // ApplyFaceView moves the camera to the chosen face.
            ApplyFaceView(face);
            // The buttons and the camera lock are set here as well, so they match even when
            // ApplyFaceView leaves them alone outside move mode.
            UpdateMovePlanToggleButtons(face);
            // The camera lock is applied after the buttons have been updated.
            ApplyMoveModeCameraLock();

            // The gizmo is rebuilt only for a shape item, so its axes are drawn for the new plane.
            if (_moveGizmoOwnerItem != null && IsShapeItem(_moveGizmoOwnerItem))
            {
                // The old local coordinate system is cleared before the gizmo is shown again.
                ClearLocalCoordinateSystem();
                // The gizmo is shown again for the same owner item.
                ShowMoveGizmoForItem(_moveGizmoOwnerItem);
            }

            // The status overlay is refreshed last, so it reflects the new plane.
            UpdateModeStatusOverlay();
        }

        /// <summary>
        /// Checks the toggle button whose face matches and unchecks the other five.
        /// </summary>
        private void UpdateMovePlanToggleButtons(string face)
        {
            // A null South button means the buttons are not available yet, and the method then
            // does nothing.
            if (MoveSouthPlanButton == null) return;

            // Given a normalized face, exactly one of the six buttons ends up checked.
            MoveSouthPlanButton.IsChecked = face == "South";
            // Sets the North button.
            MoveNorthPlanButton.IsChecked = face == "North";
            // Sets the East button.
            MoveEastPlanButton.IsChecked = face == "East";
            // Sets the West button.
            MoveWestPlanButton.IsChecked = face == "West";
            // Sets the Top button.
            MoveTopPlanButton.IsChecked = face == "Top";
            // Sets the Bottom button.
            MoveBottomPlanButton.IsChecked = face == "Bottom";
        }

        #endregion

        #region 多選拖曳控制shape

        #region Find Connectors on Shapes&ensureBounds Bounds (AABB) Calculation for Connector Scale

        //connector provides startShapeName & endShapeName
        //we need to find shape item in AllItems that matches the name Data[2]
        //and then use TryGetShapeBounds3D to get bounds of that shape to calculate scale of the connector
        //if both start and end shape names are found, we can calculate the combined bounds of both shapes and scale the connector accordingly
        private bool TryGetConnectorBounds3D(DrawingItem conn, out Bounds3D bounds)
        {
            // bounds is set to default first, so every false return hands back an empty value.
            bounds = default;
            // A connector without Data has no bounds.
            if (conn?.Data == null) return false;

            // The end shape names come from Data[381] and Data[382]. A list too short to hold an
            // index, or a null entry, gives an empty name.
            string startShapeName = conn.Data.Count > 381 ? conn.Data[381] ?? "" : "";
            // The end name is read the same way from Data[382].
            string endShapeName = conn.Data.Count > 382 ? conn.Data[382] ?? "" : "";

            // 尋找兩端對應的 shape 項目
            var startShape = AllItems.FirstOrDefault(x => x?.Data != null && x.Data.Count > 2 &&
                                                          x.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                                                          string.Equals(x.Data[2], startShapeName, StringComparison.OrdinalIgnoreCase));

            // Only SHP items are matched, by name in Data[2] without regard to case, and the first
            // match in AllItems is used.
            var endShape = AllItems.FirstOrDefault(x => x?.Data != null && x.Data.Count > 2 &&
                                                        x.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                                                        string.Equals(x.Data[2], endShapeName, StringComparison.OrdinalIgnoreCase));

            // 兩端皆無效 → 無法推 bounds
            if (startShape == null && endShape == null) return false;

            // 只存在其中一端 → 用該端的版面範圍
            if (startShape != null && endShape == null)
                return TryGetShapeBounds3D(startShape, out bounds);
            // When only one end resolves, the connector takes the bounds of that shape alone.
            if (startShape == null && endShape != null)
                return TryGetShapeBounds3D(endShape, out bounds);

            // 兩端皆存在 → 分別取得各自版面再合併
            if (!TryGetShapeBounds3D(startShape, out var boundsStart))
                return TryGetShapeBounds3D(endShape, out bounds);
            // When one end shape has no bounds, the result falls back to the other end's result,
            // which may itself be false.
            if (!TryGetShapeBounds3D(endShape, out var boundsEnd))
                return TryGetShapeBounds3D(startShape, out bounds);

            // 以 AABB 方式合併
            bounds = new Bounds3D
            {
                MinX = Math.Min(boundsStart.MinX, boundsEnd.MinX),
                MaxX = Math.Max(boundsStart.MaxX, boundsEnd.MaxX),
                MinY = Math.Min(boundsStart.MinY, boundsEnd.MinY),
                MaxY = Math.Max(boundsStart.MaxY, boundsEnd.MaxY),
                MinZ = Math.Min(boundsStart.MinZ, boundsEnd.MinZ),
                MaxZ = Math.Max(boundsStart.MaxZ, boundsEnd.MaxZ)
            };

            // The merge takes the smaller minimum and the larger maximum on each axis. For
            // example, X ranges 0 to 2 and 5 to 8 merge into 0 to 8.
            return true;
        }

        //tanks, vessels, columns, HEXR
        private bool TryGetShapeBounds3D(DrawingItem item, out Bounds3D bounds)
        {
            // bounds is set to default first, so a false return hands back an empty value.
            bounds = default;
            // Items whose Data holds no more than 2001 entries are rejected, because the position
            // fields read below go up to Data[2001].
            if (item?.Data == null || item.Data.Count <= 2001) return false;

            // The shape type in Data[1] and the sub-types in Data[994] and Data[995] are trimmed
            // and matched by prefix without case. They choose the method used to build the box.
            string item1 = item.Data.Count > 1 ? (item.Data[1] ?? "").Trim() : "";
            // Data[994] holds the shape sub-type.
            string shapeType995 = item.Data.Count > 994 ? (item.Data[994] ?? "").Trim() : "";
            // Data[995] holds the assembly type.
            string assemblyType = item.Data.Count > 995 ? (item.Data[995] ?? "").Trim() : "";

            // Rectangular tank (CUBOID) 優先以方向盒型解果包圍球大小
            if ((item1.StartsWith("tank", StringComparison.OrdinalIgnoreCase) &&
                 shapeType995.StartsWith("rectangular", StringComparison.OrdinalIgnoreCase)) ||
                (item1.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                 shapeType995.StartsWith("shell and tube", StringComparison.OrdinalIgnoreCase) &&
                 assemblyType.StartsWith("horizontal", StringComparison.OrdinalIgnoreCase)) ||
                (item1.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                 shapeType995.StartsWith("kettle", StringComparison.OrdinalIgnoreCase)) ||
                (item1.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                 shapeType995.StartsWith("plate", StringComparison.OrdinalIgnoreCase)) ||
                item1.StartsWith("comp", StringComparison.OrdinalIgnoreCase) ||
                item1.StartsWith("hdru", StringComparison.OrdinalIgnoreCase) ||
                item1.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
            {
                // When the cuboid frame cannot be read, the code falls through to the later tests
                // and, at worst, to the generic component box at the end.
                if (TryGetCubeLocalCoordinate(item,
                    out Vector3 cubeCenter,
                    out Vector3 cubeXAxis,
                    out Vector3 cubeYAxis,
                    out Vector3 cubeZAxis,
                    out float _,
                    out float cubeWidthX,
                    out float cubeHeightY,
                    out float cubeDepthZ))
                {
                    // The oriented box is turned into axis-aligned bounds from its center, its
                    // three axes and its three sizes.
                    bounds = MakeBoundsFromOrientedBox(
                        cubeCenter,
                        cubeXAxis,
                        cubeYAxis,
                        cubeZAxis,
                        cubeWidthX,
                        cubeHeightY,
                        cubeDepthZ);
                    // A readable cuboid frame ends the search here.
                    return true;
                }
            }

            // Vertical tank / vertical vessel / kettle HEXR / column: use cylinder local coordinate
            bool isVertical =
                (item1.StartsWith("tank", StringComparison.OrdinalIgnoreCase) &&
                 !shapeType995.StartsWith("rectangular", StringComparison.OrdinalIgnoreCase)) ||
                item1.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
                item1.StartsWith("colu", StringComparison.OrdinalIgnoreCase) ||
                (item1.StartsWith("hexr", StringComparison.OrdinalIgnoreCase) &&
                 shapeType995.StartsWith("shell and tube", StringComparison.OrdinalIgnoreCase) &&
                 assemblyType.StartsWith("vertical", StringComparison.OrdinalIgnoreCase)) ||
                (item1.StartsWith("bran", StringComparison.OrdinalIgnoreCase) &&
                 assemblyType.StartsWith("vertical", StringComparison.OrdinalIgnoreCase));

            // When the cylinder frame cannot be read, the code falls through to the later tests.
            if (isVertical)
            {
                // The vertical cylinder frame supplies the center, the axes, the radius and the
                // height.
                if (TryGetCylindricalLocalCoordinateVertical(item,
                    out Vector3 cvCenter,
                    out Vector3 cvXAxis,
                    out Vector3 cvYAxis,
                    out Vector3 cvZAxis,
                    out float cvRadius,
                    out float cvHeight))
                {
                    // The oriented cylinder is turned into axis-aligned bounds.
                    bounds = MakeBoundsFromOrientedCylinder(cvCenter, cvXAxis, cvYAxis, cvZAxis, cvRadius, cvHeight);
                    // A readable vertical cylinder ends the search here.
                    return true;
                }
            }

            // horizontal bran / horizontal vessel: use cylinder local coordinate
            if (item1.StartsWith("bran", StringComparison.OrdinalIgnoreCase) &&
                assemblyType.StartsWith("horizontal", StringComparison.OrdinalIgnoreCase))
            {
                // Horizontal bran items use a cylinder whose length lies along its local axis.
                if (TryGetCylindricalLocalCoordinateHorizontal(item,
                    out Vector3 chCenter,
                    out Vector3 chXAxis,
                    out Vector3 chYAxis,
                    out Vector3 chZAxis,
                    out float chRadius,
                    out float chLength))
                {
                    // The oriented cylinder is turned into axis-aligned bounds using its length.
                    bounds = MakeBoundsFromOrientedCylinder(chCenter, chXAxis, chYAxis, chZAxis, chRadius, chLength);
                    // A readable horizontal cylinder ends the search here.
                    return true;
                }
            }

            // Horizontal pit (PITS), floor (FLOO/FLOW) and rack (RACK): use orthogonal lines to calculate size
            bool isPitsOrFloorOrRack = item1.StartsWith("pits", StringComparison.OrdinalIgnoreCase) || item1.StartsWith("floo", StringComparison.OrdinalIgnoreCase) || item1.StartsWith("rack", StringComparison.OrdinalIgnoreCase);
            // The "floo" prefix matches here, while a "flow" type falls through to the component
            // defaults further down.
            if (isPitsOrFloorOrRack)
            {
                // Each of the three types has its own fallback width, depth and height.
                float defaultWidth;
                // Fallback depth for the branch below.
                float defaultDepth;
                // Fallback height for the branch below.
                float defaultHeight;
                // A pit falls back to 1 by 1 with a height of 0.5.
                if (item1.StartsWith("pits", StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback pit width.
                    defaultWidth = 1f;
                    // Fallback pit depth.
                    defaultDepth = 1f;
                    // Fallback pit height.
                    defaultHeight = 0.5f;
                }
                else if (item1.StartsWith("floo", StringComparison.OrdinalIgnoreCase))
                {
                    // A floor falls back to 1 by 1 with a height of 0.2.
                    defaultWidth = 1f;
                    // Fallback floor depth.
                    defaultDepth = 1f;
                    // Fallback floor height.
                    defaultHeight = 0.2f;
                }
                else
                {
                    // A rack falls back to 6 wide, 12 deep and 8 high.
                    defaultWidth = 6f;
                    // Fallback rack depth.
                    defaultDepth = 12f;
                    // Fallback rack height.
                    defaultHeight = 8f;
                }

                // The width, depth and height come from Data[1981], Data[1982] and Data[1983],
                // read through TryGetFloat with the per-type fallbacks above.
                float pitsW = TryGetFloat(item, 1981, defaultWidth);
                // Depth comes from Data[1982].
                float pitsD = TryGetFloat(item, 1982, defaultDepth);
                // Height comes from Data[1983].
                float pitsH = TryGetFloat(item, 1983, defaultHeight);

                // Only racks go through the extra height pass below.
                if (item1.StartsWith("rack", StringComparison.OrdinalIgnoreCase))
                {
                    // A rack grows to its highest level: with a height of 8 and level entries of 5
                    // and 10.5, the height becomes 10.5. Entries that do not parse are skipped.
                    for (int ri = 2013; ri <= 2022; ri++)
                    {
                        // A level entry replaces the height only when it parses and is greater
                        // than the current height.
                        if (float.TryParse(item.Data[ri], out float rh) && rh > pitsH)
                            pitsH = rh;
                    }
                }

                // The stored plan X, plan Y and elevation become world X, world Z and world Y,
                // with Y as the up axis.
                float pitsTX = TryGetFloat(item, 1997, 0);
                // The elevation comes from Data[2001].
                float pitsTZ = TryGetFloat(item, 2001, 0);
                // The plan Y comes from Data[1998].
                float pitsTY = TryGetFloat(item, 1998, 0);
                // The rotation in Data[996] is in degrees. It is negated and converted to radians,
                // so 90 becomes -π/2.
                float pitsRotY = -TryGetFloat(item, 996, 0) * (float)Math.PI / 180.0f;

                // The cosine and sine are computed once and shared by every RotY call below.
                float pitsCos = (float)Math.Cos(pitsRotY);
                // The sine for the same angle.
                float pitsSin = (float)Math.Sin(pitsRotY);

                // Rotates a vector about the Y axis. With the angle -π/2, UnitX maps to (0,0,1)
                // and UnitZ maps to (-1,0,0).
                Vector3 RotY(Vector3 v) => new Vector3(v.X * pitsCos + v.Z * pitsSin, v.Y, -v.X * pitsSin + v.Z * pitsCos);

                // pitsDir carries the depth.
                Vector3 pitsDir = Vector3.Normalize(RotY(Vector3.UnitX));
                // pitsUp carries the height.
                Vector3 pitsUp = Vector3.UnitY;
                // pitsPerp carries the width.
                Vector3 pitsPerp = Vector3.Normalize(RotY(Vector3.UnitZ));

                // The stored position is moved back half the depth along pitsDir and half the
                // width along pitsPerp. At rotation 0, a 12-deep, 6-wide rack stored at X 10 and
                // plan Y 20 gives X 4 and Z 17.
                Vector3 pitsCenter = new Vector3(pitsTX, pitsTZ, pitsTY) - pitsDir * (pitsD * 0.5f) - pitsPerp * (pitsW * 0.5f);

                // The sizes are passed in axis order: depth along pitsDir, height along up and
                // width along pitsPerp.
                bounds = MakeBoundsFromOrientedBox(
                    pitsCenter,
                    pitsDir,
                    pitsUp,
                    pitsPerp,
                    pitsD,
                    pitsH,
                    pitsW
                );
                // Pits, floors and racks always return true, since their sizes fall back to the
                // defaults above.
                return true;
            }


            // Piping components: valves, pipe fittings, pumps
            // These shapes use local double coordinate with SHAPE POS as center and size driven by length properties.
            float defW = 1f, defH = 1f;
            // Types not named in this chain keep the 1 by 1 fallback.
            if (item1.StartsWith("batl", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.5f; }
            else if (item1.StartsWith("pump", StringComparison.OrdinalIgnoreCase)) { defW = 0.5f; defH = 1f; }
            else if (item1.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.3f; }
            else if (item1.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.3f; }
            else if (item1.StartsWith("chek", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.3f; }
            else if (item1.StartsWith("flow", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.2f; }
            else if (item1.StartsWith("stra", StringComparison.OrdinalIgnoreCase)) { defW = 0.12f; defH = 0.2f; }
            else if (item1.StartsWith("redu", StringComparison.OrdinalIgnoreCase)) { defW = 0.1f; defH = 0.1f; }

            // The component center comes from Data[1997] and Data[1998], and Data[2001] gives the
            // base elevation.
            float centerX = TryGetFloat(item, 1997, 0f);
            // The base elevation for the component.
            float bottomZ = TryGetFloat(item, 2001, 0f);
            // The plan Y that becomes world Z.
            float centerY = TryGetFloat(item, 1998, 0f);
            // The width and height are held at 0.05 or more, so a zero or negative stored value
            // still gives a box of nonzero size.
            float h = Math.Max(TryGetFloat(item, 1999, defW), 0.05f);
            // The height from Data[2000] is also held at 0.05 or more.
            float v = Math.Max(TryGetFloat(item, 2000, defH), 0.05f);
            // The footprint is a square of side h centered on the stored point.
            float half = h * 0.5f;

            // A pump with no stored sizes at X 2, base 0, plan Y 3 gives X 1.75 to 2.25, Y 0 to 1
            // and Z 2.75 to 3.25.
            bounds = new Bounds3D
            {
                MinX = centerX - half,
                MaxX = centerX + half,
                MinY = bottomZ,
                MaxY = bottomZ + v,
                MinZ = centerY - half,
                MaxZ = centerY + half
            };
            // This last case always succeeds, so any item that passes the length check gets some
            // bounds.
            return true;

        }

        #endregion

        #endregion

    }
}
