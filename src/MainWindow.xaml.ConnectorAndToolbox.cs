/*
 * Builds the flowsheet's right-click menu and persists the Quick Access Toolbar's checked items
 * and their order in user settings. It switches the canvas into and out of connector-drawing mode
 * and recolors a connector's path group. During Quick Access loading, _isLoadingQuickAccessToolbar
 * stops the Checked handler from moving items around. Entering connect mode dims the annotation
 * sheet, text boxes, data grids, result tables and the legend. It also shows the usable connector
 * points on the shape under the mouse. ExitCtrlConnectMode restores those elements and clears all
 * connection and reconnection state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpVectors.Converters;
using MenuItem = Fluent.MenuItem;
using ContextMenu = Fluent.ContextMenu;
using TextBox = System.Windows.Controls.TextBox;
namespace OBLELIX

{
    public partial class MainWindow : RibbonWindow

    {
        /// <summary>
        /// A new context menu is built on every call and opened at once, so each checkable item
        /// shows the state stored in settings or in isPanning at the moment the menu opens.
        /// </summary>
        private void FlowSheetContextMenu()

        {
            var paste = new MenuItem { Header = "Paste" };
            paste.Click += (s, e) => PasteCopiedItems();
            paste.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/HomeTab_Paste.svg",
                16
            );

            // The legend counts as visible unless the setting equals "hide" ignoring case, so a
            // null or any other value leaves the item checked.
            bool legendVisible = !string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[419], "hide", StringComparison.OrdinalIgnoreCase);
            var miShowLegend = new MenuItem { Header = "Show Legend", IsCheckable = true, IsChecked = legendVisible };
            // The ribbon button is updated first because ShowLegend_Click receives that button as
            // its sender, which keeps the ribbon and the menu in agreement.
            miShowLegend.Click += (s, e) =>
            {
                ShowLegendButton.IsChecked = miShowLegend.IsChecked;
                ShowLegend_Click(ShowLegendButton, e);
            };
            miShowLegend.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/FormatTab_Legend.svg",
                16
            );
            // Unlike the legend, the grid is on only when the setting is exactly "true" ignoring
            // case; null or any other text leaves it unchecked.
            bool showgrid = string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[102], "true", StringComparison.OrdinalIgnoreCase);
            var ShowGrid = new MenuItem { Header = "Show Grid", IsCheckable = true, IsChecked = showgrid };
            ShowGrid.Click += (s, e) => ShowGrid_Click(s, e);
            ShowGrid.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_ShowGrid.svg",
                16
            );
            var menu = new ContextMenu();
            var flowsheetSize = new MenuItem { Header = "Flowsheet Size" };
            flowsheetSize.Click += (s, e) => FlowsheetSizeSet_Click(s, e);
            flowsheetSize.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_Canvas.svg",
                16
            );
            var zoomfit = new MenuItem { Header = "Zoom Fit" };
            zoomfit.Click += (s, e) => ZoomFit_Click(s, e);
            zoomfit.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_ZoomFit.svg",
                16
            );
            var zoomin = new MenuItem { Header = "Zoom In" };
            zoomin.Click += (s, e) => ZoomIn_Click(s, e);
            zoomin.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_Zoomin.svg",
                16
            );
            var zoomout = new MenuItem { Header = "Zoom Out" };
            zoomout.Click += (s, e) => ZoomOut_Click(s, e);
            zoomout.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_Zoomout.svg",
                16
            );
            var finder = new MenuItem { Header = "Find" };
            finder.Click += (s, e) => Finder_Click(s, e);
            finder.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_Find.svg",
                16
            );
            var pan = new MenuItem { Header = "Pan", IsCheckable = true, IsChecked = this.isPanning };
            pan.Click += (s, e) => Pan_Click(s, e);
            pan.Icon = MakeSvgIcon(
                "pack://application:,,,/PHASER ES;component/Icon/ViewTab_Pan.svg",
                16
            );
            menu.Items.Add(paste);
            menu.Items.Add(miShowLegend);
            menu.Items.Add(ShowGrid);
            menu.Items.Add(pan);
            menu.Items.Add(flowsheetSize);
            menu.Items.Add(zoomfit);
            menu.Items.Add(zoomin);
            menu.Items.Add(zoomout);
            menu.Items.Add(finder);
            // MousePoint placement together with IsOpen shows the menu where the user clicked
            // without attaching it to any element.
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;

        }
        /// <summary>
        /// Calls the SharpVectors markup extension directly with a null service provider to turn
        /// the pack URI into an ImageSource, then wraps it in a square Image; Uniform stretch keeps
        /// the SVG's aspect ratio inside the size by size box.
        /// </summary>
        private static Image MakeSvgIcon(string packUri, double size = 16)

        {
            // SvgImageExtension で ImageSource を取得
            var ext = new SvgImageExtension { Source = packUri };
            ImageSource src = (ImageSource)ext.ProvideValue(null);

            return new Image
            {
                Source = src,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform
            };
        }
        /// <summary>
        /// Stores the names of checked items in their current toolbar order. Items whose target has
        /// no usable name are dropped, and names that differ only in case are kept once, at the
        /// first occurrence.
        /// </summary>
        private void SaveQuickAccessToolbar()
        {
            _userSettings.QuickAccessToolbar = MainRibbon.QuickAccessItems
                .OfType<QuickAccessMenuItem>()
                .Where(item => item.IsChecked)
                .Select(GetQuickAccessTargetName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Restores the toolbar in two passes: saved items are first moved to the front in saved
        /// order and checked, then every named item missing from the saved set is unchecked.
        /// </summary>
        private void LoadQuickAccessToolbar()
        {
            var savedNames = _userSettings.QuickAccessToolbar
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var savedSet = savedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Maps each target name to its toolbar item; when several items share a name ignoring
            // case, only the first one is ever found by name.
            var qatByName = MainRibbon.QuickAccessItems
                .OfType<QuickAccessMenuItem>()
                .Select(item => new { Name = GetQuickAccessTargetName(item), Item = item })
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Item, StringComparer.OrdinalIgnoreCase);

            // While this flag is set, QuickAccessItem_Checked ignores the Checked events raised
            // below; otherwise each restored item would jump to the end and the saved order would
            // be lost. The finally block clears the flag even if a Move throws.
            _isLoadingQuickAccessToolbar = true;
            try
            {
                // insertIndex is the next front slot to fill. For example, with saved [B, A] and
                // toolbar [A, B, C], B moves from 1 to 0 giving [B, A, C], and A is then already
                // at index 1.
                int insertIndex = 0;
                foreach (var name in savedNames)
                {
                    // A saved name that no longer matches any toolbar item is skipped without
                    // using up a slot.
                    if (!qatByName.TryGetValue(name, out var item))
                        continue;

                    int currentIndex = MainRibbon.QuickAccessItems.IndexOf(item);
                    if (currentIndex >= 0 && currentIndex != insertIndex)
                        MainRibbon.QuickAccessItems.Move(currentIndex, insertIndex);

                    item.IsChecked = true;
                    insertIndex++;
                }

                // Items whose name is null are left as they are; only named items missing from the
                // saved list are unchecked.
                foreach (var item in MainRibbon.QuickAccessItems.OfType<QuickAccessMenuItem>())
                {
                    var name = GetQuickAccessTargetName(item);
                    if (name != null && !savedSet.Contains(name))
                        item.IsChecked = false;
                }
            }
            finally
            {
                _isLoadingQuickAccessToolbar = false;
            }
        }
        /// <summary>
        /// An item's identity is the Name of its target element, and the result is null when the
        /// target is not a FrameworkElement or its name is blank. Such items can be neither saved
        /// nor restored.
        /// </summary>
        private string? GetQuickAccessTargetName(QuickAccessMenuItem item)
        {
            return item.Target is FrameworkElement fe && !string.IsNullOrWhiteSpace(fe.Name)
                ? fe.Name
                : null;
        }
        /// <summary>
        /// Removing the handler before adding it means repeated calls never attach it twice.
        /// </summary>
        private void HookQuickAccessItemOrderTracking()
        {
            foreach (var item in MainRibbon.QuickAccessItems.OfType<QuickAccessMenuItem>())
            {
                item.Checked -= QuickAccessItem_Checked;
                item.Checked += QuickAccessItem_Checked;
            }
        }
        /// <summary>
        /// Moves a newly checked item to the end of the collection, so the toolbar order follows
        /// the order in which the user checked items. SaveQuickAccessToolbar later saves that
        /// order.
        /// </summary>
        private void QuickAccessItem_Checked(object sender, RoutedEventArgs e)
        {
            if (_isLoadingQuickAccessToolbar)
                return;

            if (sender is not QuickAccessMenuItem qatItem)
                return;

            int currentIndex = MainRibbon.QuickAccessItems.IndexOf(qatItem);
            if (currentIndex < 0)
                return;

            int lastIndex = MainRibbon.QuickAccessItems.Count - 1;
            if (currentIndex == lastIndex)
                return;

            MainRibbon.QuickAccessItems.Move(currentIndex, lastIndex);
        }
        /// <summary>
        /// Depth-first search of the visual tree, testing the parent before its children, that
        /// returns the first FrameworkElement whose Name matches exactly. It returns null when no
        /// element matches, including when the subtree has no visual children yet.
        /// </summary>
        private FrameworkElement FindElementByName(DependencyObject parent, string name)
        {
            if (parent is FrameworkElement fe && fe.Name == name)
                return fe;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = FindElementByName(child, name);
                if (found != null)
                    return found;
            }

            return null;
        }
        /// <summary>
        /// Calls made while already connecting return without touching _connectSticky or any
        /// visuals. Otherwise sticky is stored, and only the first Grid under the mouse has its
        /// connector ellipses updated.
        /// </summary>
        public void EnterConnectMode(bool sticky = false)
        {
            if (isConnecting)
            {
                return;
            }

            isConnecting = true;
            AnnotationSheet.IsHitTestVisible = false;
            AnnotationSheet.Opacity = 0.5;
            _connectSticky = sticky;

            // カーソル位置にあるグリッドを探す
            FlowSheet.ForceCursor = true;


            FlowSheet.Cursor = Cursors.Cross;
            Point mousePos = Mouse.GetPosition(FlowSheet);
            foreach (var grid in FlowSheet.Children.OfType<Grid>())
            {
                var rect = new Rect(
                    Canvas.GetLeft(grid),
                    Canvas.GetTop(grid),
                    grid.ActualWidth,
                    grid.ActualHeight);
                // For items whose Data[106] starts with "V", the hit rectangle swaps width and
                // height around the same centre. For example, a 60 by 20 grid at (100,100) is
                // offset by (60-20)/2 = 20 and becomes a 20 by 60 rectangle at (120,80); both are
                // centred on (130,110).
                if (grid.Tag is DrawingItem tagItem && tagItem.Data[106]?.StartsWith("V") == true)
                {
                    double actAngle = 0, actShift = 0;
                    if (tagItem.Data[101]?.Split(',') is { Length: 2 } parts
                        && double.TryParse(parts[0], out actAngle))
                        double.TryParse(parts[1], out actShift);
                    // hit-area は W/H を入れ替える
                    double w = grid.ActualWidth, h = grid.ActualHeight;
                    rect = new Rect(
                        Canvas.GetLeft(grid) + (w - h) / 2.0,
                        Canvas.GetTop(grid) - (w - h) / 2.0,
                        h, w);
                }
                if (rect.Contains(mousePos))
                {
                    // Tag が DrawingItem であれば、使用可能な接続点だけを表示する。
                    bool hasVisible = false;
                    // Each ellipse is shown only if CanUseOpcEllipse allows it as a start point;
                    // the rest are collapsed, so they take no layout space.
                    if (grid.Tag is DrawingItem pItem)
                    {
                        foreach (var ell in grid.Children.OfType<Ellipse>())
                        {
                            bool gridOpcVisible = OffPageConnectionCore.CanUseOpcEllipse(
                                pItem, ell.Name, selectingStart: true);
                            ell.Visibility = gridOpcVisible
                                ? Visibility.Visible
                                : Visibility.Collapsed;
                            if (gridOpcVisible)
                                hasVisible = true;
                        }
                    }
                    // The loop stops at the first grid containing the mouse. If that grid is
                    // untagged or has no usable point, the active grid is cleared to null rather
                    // than left at an older value.
                    activeGridWithVisibleConnector = hasVisible ? grid : null;
                    break;
                }
            }

            // Text boxes keep hit testing but are dimmed and sent behind at Z index -1, while data
            // grids lose hit testing. ExitCtrlConnectMode puts them back at Z 8100 and 8011.
            foreach (var textBlock in FlowSheet.Children.OfType<TextBox>())
            {
                textBlock.IsHitTestVisible = true;
                textBlock.Opacity = 0.5;
                Panel.SetZIndex(textBlock, -1);
            }
            foreach (var grid in FlowSheet.Children.OfType<DataGrid>())
            {
                grid.IsHitTestVisible = false;
                grid.Opacity = 0.5;
                Panel.SetZIndex(grid, -1);
            }
            // 結果表テーブルと凡例を DataGrid と同様に無効化（接続モード終了時に IsHitTestVisible = true で復元）
            foreach (var border in FlowSheet.Children.OfType<Border>().Where(b =>
                IsResultTableElement(b) || string.Equals(b.Tag as string, "LegendGrid", StringComparison.OrdinalIgnoreCase)))
            {
                border.IsHitTestVisible = false;
                border.Opacity = 0.5;
            }

        }
        /// <summary>
        /// Runs without checking isConnecting, so it can be called at any time to reset every
        /// connect and reconnect field. It also removes the temporary guide lines and the preview
        /// path.
        /// </summary>
        public void ExitCtrlConnectMode()
        {
            // 1. 状態フラグをリセット
            isConnecting = false;
            LogAutoCaller(null, "ExitCtrlConnectMode");
            // The annotation sheet regains hit testing only when palette placement pass-through is
            // off, so ending connect mode does not override that setting.
            AnnotationSheet.IsHitTestVisible = !_isPalettePlacementPassThrough;
            AnnotationSheet.Opacity = 1;

            // 2. カーソルをデフォルトに戻す


            FlowSheet.ForceCursor = false;
            FlowSheet.ClearValue(Canvas.CursorProperty);
            // Mouse capture is released only when neither normal panning nor middle-button
            // temporary panning owns it, so ending connect mode during a pan leaves the drag
            // working.
            if (FlowSheet.IsMouseCaptured && !isPanning && !_tempPanByMiddle)
                FlowSheet.ReleaseMouseCapture();

            // 3. 全てのコネクタポイントを非表示に
            foreach (var grid in FlowSheet.Children.OfType<Grid>())
            {
                foreach (var ellipse in grid.Children.OfType<Ellipse>())
                {
                    // Ellipses are hidden here, while HideAllShapeConnectorEllipsesOnly collapses
                    // them. Hidden ellipses still keep their layout space.
                    ellipse.Visibility = Visibility.Hidden;
                }
            }
            foreach (var ellipse in FlowSheet.Children.OfType<Ellipse>())
            {
                ellipse.Visibility = Visibility.Hidden;
            }

            // 4. 保持している変数をクリア
            selectedConnectorPoint1 = null;
            selectedConnectorPoint2 = null;
            _hoverConnDot = null;
            selectedConnectorPoints.Clear();

            // 5. 再接続中だった場合、元の線に戻して再接続モードを解除
            if (_reconnectItem != null)
            {
                // 透明度を元に戻す
                foreach (var shape in FlowSheet.Children.OfType<Shape>())
                {
                    // Shapes are matched by reference to the reconnected item's path, arrow and
                    // both end marks, and only those four regain full opacity.
                    if (shape == _reconnectItem.UiPath ||
                        shape == _reconnectItem.UiArrowPath ||
                        shape == _reconnectItem.UiStartMark ||
                        shape == _reconnectItem.UiEndMark)
                    {
                        shape.Opacity = 1;
                    }
                }
            }

            _isReconnecting = false;
            _reconnectItem = null;
            _reconnectName = null;
            _reconnectFrame = null;
            _reconnectObstacle.Clear();

            startConnector = null;

            if (tempLineH != null)
            {
                FlowSheet.Children.Remove(tempLineH);
                tempLineH = null;
            }
            if (tempLineV != null)
            {
                FlowSheet.Children.Remove(tempLineV);
                tempLineV = null;
            }

            // プレビュー線もクリア
            foreach (var ui in previewPathLines)
                FlowSheet.Children.Remove(ui);
            previewPathLines.Clear();

            FlowSheet.MouseMove -= FlowSheet_DrawPreviewPath;
            foreach (var textBlock in FlowSheet.Children.OfType<TextBox>())
            {
                textBlock.IsHitTestVisible = true;
                textBlock.Opacity = 1;
                Panel.SetZIndex(textBlock, 8100);
            }
            foreach (var dg in FlowSheet.Children.OfType<DataGrid>())
            {
                dg.IsHitTestVisible = true;
                dg.Opacity = 1;
                Panel.SetZIndex(dg, 8011);
            }
            foreach (var border in FlowSheet.Children.OfType<Border>().Where(b =>
                IsResultTableElement(b) || string.Equals(b.Tag as string, "LegendGrid", StringComparison.OrdinalIgnoreCase)))
            {
                border.IsHitTestVisible = true;
                border.Opacity = 1;
            }

            // The connect toggle on the first open Palette window is switched off so it matches
            // the new state; when no palette is open, this step is skipped.
            var paletteWindow = Application.Current.Windows.OfType<Palette>().FirstOrDefault();
            if (paletteWindow != null)
                paletteWindow.SetConnectToggle(false);


        }
        /// <summary>
        /// True while a first connector point is chosen and the second is still pending.
        /// </summary>
        private bool IsConnectorRouteEditMode()
            => selectedConnectorPoint1 != null && selectedConnectorPoint2 == null;
        /// <summary>
        /// Collapses only the ellipses inside shape grids, leaving any ellipses placed directly on
        /// the canvas untouched, and clears the active grid.
        /// </summary>
        private void HideAllShapeConnectorEllipsesOnly()
        {
            foreach (var grid in FlowSheet.Children.OfType<Grid>())
            {
                foreach (var ellipse in grid.Children.OfType<Ellipse>())
                    ellipse.Visibility = Visibility.Collapsed;
            }

            activeGridWithVisibleConnector = null;
        }

        /// <summary>
        /// Finds the first drawable 2D connector whose Data[2] matches connName ignoring case and
        /// recolors its path group. A gradient built from two property values is used when the rule
        /// allows it; otherwise a single discrete brush is used. Nothing happens when no connector
        /// matches.
        /// </summary>
        public void ChangePipeColor(string connName)

        {
            LogAutoCaller(null, "ChangePipeColor");

            // ① 接続名から item を検索
            var item = AllItems.FirstOrDefault(i =>
                IsDrawable2DConnector(i) &&
                string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            // 子 FlowSheet 上のアイテムなら master FS のコンテキストで再実行
            if (RunOnItemOwnerFlowSheet(item, () => ChangePipeColor(connName))) return;

            // P2: OffPage 時 item.Data[8]/[17] は PSED(例 0.01) なので master の値で色分け
            var colorMaster = OffPageConnectionCore.GetMasterForPsed(AllItems, item) ?? item;
            UpdateLeftPaletteStatusIconFor2DWin(colorMaster);

            // ② 色ルール
            string mode = AppSettings.GlobalProjectData.UserSetItem.Data[320]?.ToLower()?.Trim(); // 色ルール

            // ③ 該当する複数の Path を検索
            var paths = FlowSheet.Children.OfType<Path>()
                .Where(p =>
                    p.Tag is DrawingItem i &&
                    IsDrawable2DConnector(i) &&
                    string.Equals(i.Data[2], connName, StringComparison.OrdinalIgnoreCase)
                )
                .ToList();

            // With fewer than four matching paths the connector's visuals are incomplete and
            // nothing is recolored. The path at index 2 is never passed on.
            if (paths.Count < 4)
                return;

            // FloweSheet上にあるHitAreaは色変不要
            var line1 = paths[0]; // liner
            var line2 = paths[1]; // pipe(線)
            var line3 = paths[3]; // arrow(矢印)

            // P2: ユーザーが明示指定した固定色系は美しい色ロジックで上書きしない
            if (!IsFixedPipeColorMode(mode))
            {
                // The gradient is used only when mode is not a fixed-colour mode,
                // CanUseGradientPipeColor agrees, and PropertyIndexMap has an entry for mode. That
                // entry gives the two Data indices for the start and end values.
                if (CanUseGradientPipeColor(colorMaster, mode) && PropertyIndexMap.TryGetValue(mode, out var propertyIdx))
                {
                    // Failed parses leave the value at 0, so a blank or non-numeric value is
                    // coloured as zero instead of raising an error.
                    double.TryParse(colorMaster.Data[propertyIdx.Item1], out double value0);
                    double.TryParse(colorMaster.Data[propertyIdx.Item2], out double value1);

                    // 美しい色ロジック
                    Color color0 = PropertyValueToColor(value0);
                    Color color1 = PropertyValueToColor(value1);

                    var dataGeometry2 = line3.Data as PathGeometry;

                    // The gradient runs from (0,0) to (100,0) unless the arrow geometry gives its
                    // first figure's start point and the last point of its first polyline. For
                    // example, a figure from (10,50) ending at (210,50) puts color0 at x=10 and
                    // color1 at x=210, and Pad keeps both colours solid beyond those ends.
                    Point p0 = new(0, 0), p1 = new(100, 0);
                    if (dataGeometry2 != null && dataGeometry2.Figures.Any())
                    {
                        var figure = dataGeometry2.Figures[0];
                        p0 = figure.StartPoint;
                        var lastSeg = figure.Segments.OfType<PolyLineSegment>().FirstOrDefault();
                        if (lastSeg != null && lastSeg.Points.Count > 0)
                            p1 = lastSeg.Points.Last();
                    }

                    // グラデーションブラシ作成
                    var gradientBrush = new LinearGradientBrush
                    {
                        MappingMode = BrushMappingMode.Absolute,
                        StartPoint = p0,
                        EndPoint = p1,
                        SpreadMethod = GradientSpreadMethod.Pad
                    };
                    gradientBrush.GradientStops.Add(new GradientStop(color0, 0.0));
                    gradientBrush.GradientStops.Add(new GradientStop(color1, 1.0));

                    // Passes a start-colour brush, an end-colour brush, the gradient and a second
                    // end-colour brush to ApplyConnectorVisualColor.
                    ApplyConnectorVisualColor(
                        connName,
                        line1,
                        line2,
                        line3,
                        new SolidColorBrush(color0),
                        new SolidColorBrush(color1),
                        gradientBrush,
                        new SolidColorBrush(color1));
                    // Returning here keeps the discrete-colour step below from overwriting the
                    // gradient.
                    return;
                }
            }

            // 色ルールエントリー → ユーザー設定のデフォルト離散色ロジックへ
            {
                // Reached for fixed-colour modes, for modes without a map entry, and when the
                // gradient is refused. The same brush is passed in all four brush slots.
                var brush = GetConnectorBrush(colorMaster, GetConnectorColorDataIndex(mode));
                ApplyConnectorVisualColor(connName, line1, line2, line3, brush, brush, brush, brush);
            }
        }
    }
}
