/*
 * Handles window-level keys and builds the right-click menus for pipes, blocks and selected groups
 * on the flowsheet canvas. Enter acts as a general escape: in one pass it clears annotation,
 * selection, group-move, paste-preview, cut-backup, connect and pan states. Releasing Ctrl ends
 * connect mode only when it is not sticky. The Global_ methods let outside callers fire the ribbon
 * commands, and most of them leave connect mode first. Each context menu is built fresh on every
 * right-click, attached to the clicked element and opened at the mouse pointer; its Show Name and
 * Show Table toggles store their state as "show" or "hide" strings in the item's Data list.
 */
using HelixToolkit.Wpf.SharpDX;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Collections.Concurrent;
using System.ComponentModel; // ICollectionView
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace OBLELIX
{
    // MainWindow.xaml.cs
    public partial class MainWindow : Fluent.RibbonWindow, System.ComponentModel.INotifyPropertyChanged
    {
        // ---------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------

        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl 키를 떼면, “고정 모드”가 아니면 자동 종료
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                // Both left and right Ctrl count. The mode survives Ctrl release whenever
                // _connectSticky is true, and Enter in Window_PreviewKeyDown calls
                // ExitCtrlConnectMode regardless of it.
                if (!_connectSticky)
                {
                    ExitCtrlConnectMode();
                }
            }
        }

        /// <summary>
        /// Runs in the preview (tunneling) phase, so it sees Enter before the focused control does.
        /// The cursor reset and annotation exit come before any branch, so they run even when a
        /// TextBox ends up keeping the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 1) ENTER 키 제일 먼저 처리
            if (e.Key == Key.Enter)
            {
                // (A) 커서가 남아 있을 가능성이 있으니, 강제로 화살표(혹은 원하는 기본 커서)로 바꿔준다
                System.Windows.Input.Mouse.OverrideCursor = null;  // 커서 오버라이드 해제

                // 1) AnnotationMode이면 종료 처리
                if (_annotationMode)
                {
                    // Ended before the selection checks, so annotation mode never survives an
                    // Enter, not even one that a TextBox goes on to receive.
                    EndAnnotationMode();
                }

                // 2) 만약 Label/Annotation/Table 선택 모드, 혹은 이미 선택된 아이템(그룹) 있으면 → Default 모드로 해제
                if (isLabelSelectMode || isAnnotationSelectMode || isTableSelectMode
                    || groupedLabels.Count > 0 || groupedAnnotations.Count > 0 || groupedDataGrids.Count > 0)
                {
                    // Default 드래그 모드로 → OnPreviewMouseLeftButtonDown 쪽에서 groupedXXX도 초기화 시키는 부분이 SetDragSelectionMode에 들어있음
                    SetDragSelectionMode("Default");
                    // Only the first matching branch of this chain runs. A pending label,
                    // annotation or table selection outranks TextBox focus, group moving and group
                    // selection, so Enter cancels a group move only when none of the earlier
                    // conditions hold. This branch still falls through to the cleanup below.
                    e.Handled = true;  // 더 이상 아래로 흘러가지 않도록
                }

                // 3) TextBox에 포커스가 있으면 Enter를 TextBox에서 사용하도록 둔다
                else if (System.Windows.Input.Keyboard.FocusedElement is TextBox)
                {
                    // TextBox 내 Enter(줄바꿈) 작동
                    return;
                }

                // 4) 그룹 이동 중이면 Enter로 이동 취소 + 원위치
                else if (isGroupMoving)
                {
                    // Puts the group back where the move started instead of committing it.
                    CancelGroupMoveAndRestore();
                    e.Handled = true;
                }

                // 5) 그룹 선택 상태(groupedGrids)이거나 Paste Preview 중이라면 그룹 선택 해제
                else if (groupedGrids.Count > 0 || isPastePreviewing)
                {
                    // Also reached during a paste preview with no grouped grids, so Enter abandons
                    // the preview through the same call.
                    CancelGroupSelection();
                }

                // 6) 그 외(아무 선택/모드 없음)는 그냥 Cut 백업만 정리
                RestoreCutBackup();

                // Every path except the TextBox return reaches this cleanup: the cut backup is
                // restored, connect mode is left whatever _connectSticky says, and panning is
                // turned off.
                ExitCtrlConnectMode();
                // ── 여기서 패닝 모드 해제 ──
                if (PanButton?.IsChecked == true)
                {
                    // Setting IsChecked raises no Click, so Pan_Click is then called by hand with
                    // null event args; it sees the button already unchecked, as after a user
                    // click.
                    PanButton.IsChecked = false;
                    Pan_Click(PanButton, null);
                }

                // 7) ENTER 키도 여기서 소비(Key Handled)
                e.Handled = true;
            }
        }
        /// <summary>
        /// Each of these wrappers leaves connect mode first, then calls the matching click handler
        /// with the window as sender and fresh RoutedEventArgs, so a shortcut behaves like the
        /// ribbon command.
        /// </summary>
        public void Global_Manual() { ExitCtrlConnectMode(); Manual_Click(this, new RoutedEventArgs()); }
        public void Global_Find() { ExitCtrlConnectMode(); Finder_Click(this, new RoutedEventArgs()); }
        public void Global_New() { ExitCtrlConnectMode(); New_Click(this, new RoutedEventArgs()); }
        public void Global_Open() { ExitCtrlConnectMode(); Open_Click(this, new RoutedEventArgs()); }
        public void Global_Save() { ExitCtrlConnectMode(); Save_Click(this, new RoutedEventArgs()); }
        public void Global_SaveAs() { ExitCtrlConnectMode(); SaveAs_Click(this, new RoutedEventArgs()); }
        public void Global_Print() { ExitCtrlConnectMode(); Print_Click(this, new RoutedEventArgs()); }
        /// <summary>
        /// Unlike the wrappers above, this one keeps connect mode and goes through RunButton
        /// itself. Raising Click on the button runs every handler attached to it, and the IsEnabled
        /// check stops a disabled Run from firing from the keyboard.
        /// </summary>
        public void Global_Run()
        {
            if (RunButton != null && RunButton.IsEnabled)
                RunButton.RaiseEvent(new RoutedEventArgs(Fluent.Button.ClickEvent));
        }

        /// <summary>
        /// Builds and opens the pipe menu for a right-click on a connector's Path; d is the pipe's
        /// DrawingItem.
        /// </summary>
        private void ShowConnectorContextMenu(
    System.Windows.Shapes.Path path,
    DrawingItem d,
    MouseButtonEventArgs e)
        {
            // Marked handled first so the elements below do not also process this right-click.
            e.Handled = true;

            var menu = new Fluent.ContextMenu();

            // ---------- Open Window ----------
            var openWindowItem = new Fluent.MenuItem
            {
                Header = "Open Window",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_OpenWindow.svg", 16)
            };
            // Opens the pipe's window as its double-click does.
            openWindowItem.Click += (_, __) => OpenConnectorWindow(d);

            // ---------- Reconnection ----------
            var reconItem = new Fluent.MenuItem
            {
                Header = "Reconnection",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Reconnect.svg", 16)
            };
            // A physical pipe for which GetPsedForMaster finds a partner in AllItems counts as an
            // OPC master. For such a pipe Reconnection is disabled and given a tooltip, while
            // every other item stays available.
            bool isOpcMaster = OBLELIX.Helpers.OffPageConnectionCore.IsPhysicalPipe(d)
                               && OBLELIX.Helpers.OffPageConnectionCore.GetPsedForMaster(this.AllItems, d) != null;

            reconItem.IsEnabled = !isOpcMaster;
            if (!reconItem.IsEnabled)
            {
                reconItem.ToolTip = "Delete the continuation segment first before reconnecting an OPC master pipe.";
            }

            // Reconnection runs in connect mode: the next start and end ports picked replace the
            // pipe, which keeps its name and values (DrawPreviewPath), and ExitCtrlConnectMode
            // undoes the dimming and this state.
            reconItem.Click += (_, __) =>
            {
                // The state is set before EnterConnectMode, so connect mode starts already holding
                // the pipe to replace. Data[2] is remembered and also added to _reconnectObstacle;
                // it is the same key the reroute item passes to RerouteConnector.
                _isReconnecting = true;
                _reconnectItem = d;
                _reconnectName = d.Data[2];
                _reconnectObstacle.Add(d.Data[2]);
                // The pipe, its arrow and both end marks are dimmed to half opacity, skipping any
                // that are null, so the pipe awaiting replacement stays visible but distinct.
                foreach (var shape in new[] { d.UiPath, d.UiArrowPath, d.UiStartMark, d.UiEndMark }.Where(s => s != null))
                    shape.Opacity = 0.5;
                EnterConnectMode(sticky: true);
            };

            // ---------- Reroute Path ----------
            var reroutePathItem = new Fluent.MenuItem
            {
                Header = "Reroute Pipe Path",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Reroute.svg", 16)
            };
            // The pipe is routed again between its two ports; without a route it keeps its path.
            reroutePathItem.Click += (_, __) =>
            {
                // The second argument is a case-insensitive set seeded with the pipe's own
                // Data[2]. When RerouteConnector returns false, the pipe is passed to
                // MarkConnectorAsObstacle instead.
                if (!RerouteConnector(d, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { d.Data[2] }))
                    MarkConnectorAsObstacle(d);
            };

            // ---------- Show Name(체크) ----------
            bool nameVisible = IsNameLabelVisible(d);
            // The check state comes from IsNameLabelVisible and is set in the initializer, before
            // the handlers below are attached, so building the menu fires neither Checked nor
            // Unchecked.
            var showNameItem = new Fluent.MenuItem
            {
                Header = "Show Name",
                IsCheckable = true,
                IsChecked = nameVisible,
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/name.svg", 16)
            };
            // Slot 409 holds the name-label visibility, as for shapes.
            showNameItem.Checked += (_, __) => { d.Data[409] = "show"; RefreshNameLabel(d, true); WinHelper.MarkDirty($"Show Name Label ({d.Data[2]})"); };
            // Both toggles write the slot before refreshing the label, then report the change to
            // WinHelper.MarkDirty with a description naming the item by Data[2].
            showNameItem.Unchecked += (_, __) => { d.Data[409] = "hide"; RefreshNameLabel(d, true); WinHelper.MarkDirty($"Hide Name Label ({d.Data[2]})"); };

            // ---------- Show Table(체크) ----------
            bool tableVisible = d?.Data?.ElementAtOrDefault(419)?.Equals("show", StringComparison.OrdinalIgnoreCase) == true;
            // The initial state is null-safe: a missing Data list, or one with 419 or fewer
            // entries, gives null and so counts as hidden. "Show" in any letter case counts as
            // shown.
            var showTableItem = new Fluent.MenuItem
            {
                Header = "Show Table",
                IsCheckable = true,
                IsChecked = tableVisible,
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_ShowTable.svg", 16)
            };
            // Slot 419 holds the table visibility, as for shapes.
            showTableItem.Checked += (_, __) => { d.Data[419] = "show"; RefreshDataGrid(d.Data[2], true, true); };
            // Showing rebuilds the table through RefreshDataGrid keyed by Data[2]; hiding calls
            // DelDataGrid with that key instead of refreshing.
            showTableItem.Unchecked += (_, __) => { d.Data[419] = "hide"; DelDataGrid(d.Data[2], true); };

            // ---------- Delete ----------
            var deleteItem = new Fluent.MenuItem
            {
                Header = "Delete Pipe",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Delete.svg", 16)
            };
            // Passes the right-clicked pipe d itself to the delete routine.
            deleteItem.Click += (_, __) => DeleteSelectedConnector(d, true);

            // The order of adding sets the menu order, and the separator keeps Delete apart from
            // the other items.
            menu.Items.Add(openWindowItem);
            menu.Items.Add(reconItem);
            menu.Items.Add(reroutePathItem);
            menu.Items.Add(showNameItem);
            menu.Items.Add(showTableItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);

            // A new menu is built on every right-click, so this assignment replaces any menu the
            // Path got earlier.
            path.ContextMenu = menu; // (다른 쉐이프처럼) Path에 붙이면 라인에서 우클릭이 동작해야 정상
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // Setting IsOpen shows the menu at once, at the mouse pointer per Placement, rather
            // than waiting for WPF's own context-menu request.
            menu.IsOpen = true;
        }

        /// <summary>
        /// The block counterpart of ShowConnectorContextMenu, with the same name and table toggles
        /// plus window opening, rotate, flip and clipboard items.
        /// </summary>
        private void ShowShapeContextMenu(System.Windows.Controls.Grid grid, DrawingItem d, MouseButtonEventArgs e)
        {
            e.Handled = true; // 부모 그리드/캔버스로 전파 방지 (라인 메뉴와 동일한 정책)

            var menu = new Fluent.ContextMenu();

            // ================= Open Window =================
            var openWindowItem = new Fluent.MenuItem
            {
                Header = "Open Window",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_OpenWindow.svg", 16)
            };
            // Async so it can pause between raising and lowering Topmost; control returns to the
            // dispatcher during the delay.
            openWindowItem.Click += async (_, __) =>
            {
                // 1) 이미 열려있는지 찾기 (Tag가 DrawingItem과 일치) -> 포커스로 올리기
                foreach (Window w in System.Windows.Application.Current.Windows)
                {
                    // Windows opened below carry the DrawingItem in Tag, so a reference match
                    // means this block already has a window, and no second one is created.
                    if (ReferenceEquals(w.Tag, d))
                    {
                        if (w.WindowState == WindowState.Minimized)
                            w.WindowState = WindowState.Normal;

                        // 최상단 느낌으로 잠깐 Topmost → 해제
                        w.Topmost = true;
                        // Holding Topmost for 80 ms and then clearing it lifts the window above
                        // the others without leaving it pinned there.
                        await Task.Delay(80);
                        w.Topmost = false;
                        w.Activate();
                        w.Focus();
                        return;
                    }
                }

                // 2) 없으면 새로 생성해서 Owner+Tag 설정 후 Show
                Window win = null;

                // “Device/Tag” (Data[1])에 따라 분기. 더블클릭 핸들러와 같은 규칙으로 선택
                string head = (d.Data?.Count > 1 ? d.Data[1] ?? "" : "").Trim().ToLowerInvariant();

                // The trimmed, lowercased Data[1] is matched by prefix; for example, " Pump-01"
                // becomes "pump-01" and opens a pumpWindow. The prefixes are distinct four-letter
                // strings, so at most one branch matches. A null or one-entry Data list gives an
                // empty head and no window.
                if (head.StartsWith("batl"))
                    win = new batlWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("bran"))
                    win = new branWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("redu"))
                    win = new reduWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("vdru"))
                    win = new vdruWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("tank"))
                    win = new tankWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("colu"))
                    win = new coluWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("hdru"))
                    win = new hdruWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("pump"))
                    win = new pumpWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("comp"))
                    win = new compWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("hexr"))
                    win = new hexrWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("cvlv"))
                    win = new cvlvWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("mvlv"))
                    win = new mvlvWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("flow"))
                    win = new flowWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("stra"))
                    win = new straWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("chek"))
                    win = new chekWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("hets"))
                    win = new hetsWindow(d, AllItems) { Owner = this, Tag = d };
                else if (head.StartsWith("opcc"))
                    win = new opccWindow(d, AllItems) { Owner = this, Tag = d };

                else
                    return; // 여는 규칙이 없으면 조용히 종료

                // Window 크기 & 위치
                int winHeight = (head == "prli" || head == "prli") ? 420 : 120;
                // winHeight is 420 only when head is exactly "prli" and 120 otherwise, and
                // SetWindowOpenPosition gets it together with the block. Show is then queued at
                // Background priority and not awaited, so it runs after pending higher-priority
                // dispatcher work.
                WinHelper.SetWindowOpenPosition(this, win, d, winHeight);

                // 실제 표시는 비동기 블록에서 Show (레이아웃 안정화 고려)
                Dispatcher.InvokeAsync(() => { win.Show(); }, DispatcherPriority.Background);
            };

            // ================= Show Name =================
            bool nameVisible = IsNameLabelVisible(d);
            // The same toggle as on pipes, writing slot 409 of this block's Data.
            var showNameItem = new Fluent.MenuItem
            {
                Header = "Show Name",
                IsCheckable = true,
                IsChecked = nameVisible,
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/name.svg", 16)
            };
            // 혼용 구조(항목o/미체크 or 비항목o/체크) 정리는 RefreshNameLabel 내부에서 처리함.
            showNameItem.Checked += (_, __) =>
            {
                // The slot is written first, then the label is refreshed, then the change is
                // recorded through WinHelper.MarkDirty.
                d.Data[409] = "show";
                RefreshNameLabel(d, true);
                WinHelper.MarkDirty($"Show Name Label ({d.Data[2]})");
            };
            showNameItem.Unchecked += (_, __) =>
            {
                d.Data[409] = "hide";
                RefreshNameLabel(d, true);
                WinHelper.MarkDirty($"Hide Name Label ({d.Data[2]})");
            };

            // ================= Show Table =================
            bool tableVisible =
    string.Equals(d?.Data?.ElementAtOrDefault(419), "show", StringComparison.OrdinalIgnoreCase);

            // string.Equals gives the same result as the pipe menu's check: null or a short list
            // means unchecked, and letter case is ignored.
            var showTableItem = new Fluent.MenuItem
            {
                Header = "Show Table",
                IsCheckable = true,
                IsChecked = tableVisible,
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_ShowTable.svg", 16)
            };
            showTableItem.Checked += (_, __) =>
            {
                // Unlike the name toggles, the table toggles do not call MarkDirty.
                d.Data[419] = "show";
                RefreshDataGrid(d.Data[2], true, true);
            };
            showTableItem.Unchecked += (_, __) =>
            {
                d.Data[419] = "hide";
                DelDataGrid(d.Data[2], true);
            };

            // ================= Left Rotate =================
            var leftRotateItem = new Fluent.MenuItem
            {
                Header = "Left Rotate",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_LRotate.svg", 16)
            };
            // Forwards the menu item as sender, and the click's own args, to RotateLeft_Click; d
            // is not passed to it.
            leftRotateItem.Click += (sender, _) => RotateLeft_Click(sender, _);
            // (버튼 로직과 동일하게 호출)

            // ================= Right Rotate =================
            var rightRotateItem = new Fluent.MenuItem
            {
                Header = "Right Rotate",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_RRotate.svg", 16)
            };
            rightRotateItem.Click += (sender, _) => RotateRight_Click(sender, _);

            // ================= Flip Horizontal =================
            var flipHoriItem = new Fluent.MenuItem
            {
                Header = "Flip Horizontal",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_FlipX.svg", 16)
            };
            // The right-rotate and both flip items forward in the same way, none of them passing
            // d.
            flipHoriItem.Click += (sender, _) => FlipHori_Click(sender, _);

            // ================= Flip Vertical =================
            var flipVertItem = new Fluent.MenuItem
            {
                Header = "Flip Vertical",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_FlipY.svg", 16)
            };
            flipVertItem.Click += (sender, _) => FlipVert_Click(sender, _);

            // ================= Cut / Copy / Delete =================
            var cutItem = new Fluent.MenuItem
            {
                Header = "Cut Block",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Cut.svg", 16)
            };
            // Cut and Copy take no item argument, unlike Delete below, which is given d.
            cutItem.Click += (_, __) => CutSelectedShapes();

            var copyItem = new Fluent.MenuItem
            {
                Header = "Copy Block",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Copy.svg", 16)
            };
            copyItem.Click += (_, __) => CopySelectedShapes();

            var deleteItem = new Fluent.MenuItem
            {
                Header = "Delete Block",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Delete.svg", 16)
            };
            // Deletes the right-clicked block d, with true as in the pipe menu's delete call.
            deleteItem.Click += (_, __) => DeleteSelectedShape(d, true);

            // ================= 조립 =================
            menu.Items.Add(openWindowItem);
            menu.Items.Add(showNameItem);
            menu.Items.Add(showTableItem);

            // Separators split the menu into three sections: opening and visibility, geometry, and
            // clipboard with delete.
            menu.Items.Add(new Separator());
            menu.Items.Add(leftRotateItem);
            menu.Items.Add(rightRotateItem);
            menu.Items.Add(flipHoriItem);
            menu.Items.Add(flipVertItem);

            menu.Items.Add(new Separator());
            menu.Items.Add(cutItem);
            menu.Items.Add(copyItem);
            menu.Items.Add(deleteItem);

            // Assigned and opened the same way as the pipe menu, replacing any earlier menu on
            // this grid.
            grid.ContextMenu = menu;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        // 그룹 전체 우클릭 메뉴(파이프/쉐이프 혼합 선택 대응)
        private void ShowGroupContextMenu(System.Windows.FrameworkElement host)
        {
            // Takes any FrameworkElement as host and no mouse args, so unlike the other two menus
            // it marks no event handled.
            var menu = new Fluent.ContextMenu();

            var cut = new Fluent.MenuItem
            {
                Header = "Cut Group",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Cut.svg", 16)
            };
            cut.Click += (_, __) =>
            {
                // The four single-item selection fields are cleared first, so when
                // CutSelectedShapes runs, only the group selection is still set.
                selectedElement = null; selectedConnector = null; selectedLabel = null; selectedDataGrid = null;
                CutSelectedShapes();
            };

            var copy = new Fluent.MenuItem
            {
                Header = "Copy Group",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Copy.svg", 16)
            };
            copy.Click += (_, __) =>
            {
                // Cleared the same way as for Cut.
                selectedElement = null; selectedConnector = null; selectedLabel = null; selectedDataGrid = null;
                CopySelectedShapes();
            };

            var del = new Fluent.MenuItem
            {
                Header = "Delete Group",
                Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Delete.svg", 16)
            };
            // Delete does not clear the single-item fields; it calls DeleteGroupedItems, which
            // takes no item.
            del.Click += (_, __) =>
            {
                // 그룹/라인 모두 삭제
                DeleteGroupedItems();
            };

            menu.Items.Add(cut);
            menu.Items.Add(copy);
            menu.Items.Add(del);

            // The same open-at-pointer pattern, replacing the host's previous menu.
            host.ContextMenu = menu;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
    }
}
