/*
 * Builds the interactive canvas element for a flowsheet shape and keeps restore points for shape
 * edits. AddOrUpdateShapeUI turns the symbol XAML into a Viewbox inside a padded Grid, adding
 * orientation transforms, connector dots and the selection, double-click and context-menu
 * handlers, then places the Grid on FlowSheet. BackUpBeforeDraw copies one shape and its linked
 * connectors into backupShape and backupConnectors, and RestoreBackup writes those copies back
 * into AllItems and redraws them. RestoreGroupBackup does the same for a moved group, using
 * backupShapes, backupAllConnectors and groupAnnoOriginalPositions, and CancelGroupMoveAndRestore
 * ends a group drag before calling it.
 */
using System.Windows;
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using System.Dynamic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace OBLELIX
{
    public partial class MainWindow
    {
        // 도형 UI를 그리거나 갱신
        private Grid AddOrUpdateShapeUI(Models.DrawingItem item, Models.ShapeDefinition shapeDef, bool isNew)
        {
            // Data[2] is the tag name that identifies the item in AllItems and on the canvas
            // throughout this file.
            this.LogAutoCaller(item.Data[2]);

            // Only new items with no sheet are assigned to the active sheet; redraws keep the
            // SheetId they already have.
            if (isNew && string.IsNullOrWhiteSpace(item.SheetId))
            {
                AssignItemToActiveFlowSheet(item);
            }

            //////////////////////////////////////////
            // 셰입에 여백을 만들기 위해 여백을 지정 /
            //////////////////////////////////////////
            double margin = 20;

            UpdateLeftPaletteStatusIconFor2DWin(item);

            Models.ProjectUserShape? projectUserShape = null;
            // The user symbol is looked up from the item itself. An unknown id leaves
            // projectUserShape null, so the built-in resource named by shapeDef is read instead.
            if (TryGetDrawingItemUserShapeId(item, out string userShapeId) && !string.IsNullOrWhiteSpace(userShapeId))
            {
                _projectUserShapes.TryGetValue(userShapeId, out projectUserShape);
            }

            if (!TryReadShapeXamlText(shapeDef, projectUserShape, out string viewboxContent, out string loadError))
            {
                MessageBox.Show(loadError ?? "The shape XAML could not be loaded.", "Shape Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning null means no Grid is placed and nothing is added to AllItems, so
                // callers have to cope with a null result.
                return null;
            }

            // For items whose Data[0] starts with "SHP", the MainColor and MainBrush placeholders
            // are replaced by a colour literal before parsing, so the parsed symbol needs no such
            // resources. The project setting in UserSetItem.Data[320] picks which item field
            // supplies the colour. "#5B9BD5" stays when the setting matches none of the three
            // values or that field is blank. For example, " Run Status " is lowercased and trimmed
            // to "run status", so item.Data[122] is used if it is not blank.
            if (item.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                string? setupLevel = Models.AppSettings.GlobalProjectData.UserSetItem.Data[320]?.ToLower()?.Trim();
                int mainColorIndex = setupLevel switch
                {
                    "user defined" => 121,
                    "run status" => 122,
                    "rendering status" => 440,
                    _ => -1
                };

                string viewBoxLevelMainColor = "#5B9BD5";
                if (mainColorIndex >= 0 && !string.IsNullOrWhiteSpace(item.Data[mainColorIndex]))
                {
                    viewBoxLevelMainColor = item.Data[mainColorIndex];
                }

                // The patterns allow extra spaces and any letter case, so "{StaticResource
                // mainColor }" is replaced too.
                viewboxContent = Regex.Replace(viewboxContent, @"\{StaticResource\s+MainColor\s*\}", viewBoxLevelMainColor, RegexOptions.IgnoreCase);
                viewboxContent = Regex.Replace(viewboxContent, @"\{StaticResource\s+MainBrush\s*\}", viewBoxLevelMainColor, RegexOptions.IgnoreCase);
            }

            Viewbox? viewbox = XamlReader.Parse(viewboxContent, useRestrictiveXamlReader: true) as Viewbox;

            if (viewbox == null)
            {
                MessageBox.Show($"{shapeDef.ImagePath} failed to load, or the element is not a Viewbox.", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            // Data[106] holds an orientation code. The four codes starting with H keep rotation 0,
            // the four starting with V rotate 90 degrees, and the flip flags follow the table
            // below. A null field and any unlisted code both give the unrotated, unflipped layout
            // of "HRT".
            string flipOrientation = item.Data[106] ?? "HRT";

            double rotationAngle = 0;
            bool isFlipX = false;
            bool isFlipY = false;

            switch (flipOrientation)
            {
                case "HRT":
                    rotationAngle = 0;
                    isFlipX = false;
                    isFlipY = false;
                    break;
                case "HRB":
                    rotationAngle = 0;
                    isFlipX = false;
                    isFlipY = true;
                    break;
                case "HLT":
                    rotationAngle = 0;
                    isFlipX = true;
                    isFlipY = false;
                    break;
                case "HLB":
                    rotationAngle = 0;
                    isFlipX = true;
                    isFlipY = true;
                    break;
                case "VRT":
                    rotationAngle = 90;
                    isFlipX = false;
                    isFlipY = true;
                    break;
                case "VRB":
                    rotationAngle = 90;
                    isFlipX = false;
                    isFlipY = false;
                    break;
                case "VLT":
                    rotationAngle = 90;
                    isFlipX = true;
                    isFlipY = true;
                    break;
                case "VLB":
                    rotationAngle = 90;
                    isFlipX = true;
                    isFlipY = false;
                    break;
                default:
                    rotationAngle = 0;
                    isFlipX = false;
                    isFlipY = false;
                    break;
            }

            // Each of these fields must hold "number,number" with a period as the decimal mark:
            // double.Parse throws on anything else, and a field with no comma makes the second
            // index fail. Data[105] gives the symbol's drawing size.
            string[] size = item.Data[105].Split(',');
            double BasicSize_W = double.Parse(size[0], System.Globalization.CultureInfo.InvariantCulture);
            double BasicSize_H = double.Parse(size[1], System.Globalization.CultureInfo.InvariantCulture);

            string[] placedSize = item.Data[115].Split(',');
            double PlacedWidth = double.Parse(placedSize[0], System.Globalization.CultureInfo.InvariantCulture);
            double PlacedHeight = double.Parse(placedSize[1], System.Globalization.CultureInfo.InvariantCulture);

            // Data[111] is the container's top-left position on the FlowSheet canvas, applied near
            // the end of this method.
            string[] position = item.Data[111].Split(',');
            double PositionX = double.Parse(position[0], System.Globalization.CultureInfo.InvariantCulture);
            double PositionY = double.Parse(position[1], System.Globalization.CultureInfo.InvariantCulture);

            // 1. 도형을 Grid로 감싸기
            double pngWidth = BasicSize_W + margin * 2;
            // The container adds the 20 px margin on every side. For example, a 60 by 40 symbol
            // gives a 100 by 80 grid, a 74 by 54 background rectangle centred in it, and a viewbox
            // inset 20 px on each side.
            double pngHeight = BasicSize_H + margin * 2;
            Grid viewboxContainer = new Grid
            {
                Width = pngWidth,
                Height = pngHeight,
                Cursor = Cursors.SizeAll
            };

            // 외곽 rect 추가
            var border = new Rectangle
            {
                Width = pngWidth - 26,
                Height = pngHeight - 26,
                Fill = FlowSheet.Background ?? System.Windows.Media.Brushes.White,
                IsHitTestVisible = false
            };
            // The rectangle takes the sheet background, or white when there is none, and ignores
            // hit tests. It covers whatever lies beneath the symbol area without catching clicks.
            Panel.SetZIndex(border, 0); // 그림보다 뒤에 그려지도록
            viewboxContainer.Children.Add(border);
            Panel.SetZIndex(viewboxContainer, 5000); // 그림보다 더 front에 

            if (viewbox.Child is Canvas originalCanvas)
            {
                // The symbol's inner canvas is forced to the item's size, so the Viewbox scales
                // that area rather than the size declared in the XAML.
                originalCanvas.Width = BasicSize_W;
                originalCanvas.Height = BasicSize_H;
            }

            // HitTest 타겟도 여기로 설정
            viewbox.Margin = new Thickness(0);
            viewbox.IsHitTestVisible = true;
            // The Viewbox tag carries the shape type from Data[1], while the container's tag, set
            // further down, carries the DrawingItem itself.
            viewbox.Tag = item.Data[1];
            viewbox.ToolTip = null;

            // margin 적용은 viewbox에 주세요 (click 시점 기준)
            viewbox.Margin = new Thickness(margin, margin, margin, margin);

            viewboxContainer.Children.Add(viewbox);

            TransformGroup group = new TransformGroup();

            // 회전축을 viewbox.Width/2, viewbox.Height/2가 중심이 되도록 RotateTransform, ScaleTransform 설정 
            // 또한, ScaleTransform의 CenterX, CenterY 값은 뷰박스의 중심에 맞추어야 합니다.
            // 가운데를 기준으로 회전시키기
            group.Children.Add(new RotateTransform(rotationAngle, viewboxContainer.Width / 2, viewboxContainer.Height / 2));
            // Children of a TransformGroup apply in order, so the shape is rotated first and then
            // mirrored, both about the grid centre; for a 100 by 80 grid that centre is (50, 40).
            // "VRT", for example, becomes a 90 degree turn followed by a vertical mirror.
            group.Children.Add(new ScaleTransform(isFlipX ? -1 : 1, isFlipY ? -1 : 1, viewboxContainer.Width / 2, viewboxContainer.Height / 2));

            viewboxContainer.RenderTransform = group;

            // Connector positions are read from Data[43] onward, one slot per connector definition
            // in order, for at most 20 slots (Data[43] to Data[62]).
            int j = 43; // 연결노드 전용 인덱싱 설정
            int connectorIndex = 0; // 이 도형의 connector index 카운터

            connectorIndex = 0;
            foreach (var connectorDef in shapeDef.Connectors ?? Enumerable.Empty<Models.ConnectorDefinition>())
            {
                if (connectorIndex >= 20) break; // Connector는 최대 20개까지

                string connectorData = item.Data[j + connectorIndex];
                // A blank or unparsable slot skips its dot but still advances the counter, so
                // later definitions stay matched to their own slots.
                if (string.IsNullOrWhiteSpace(connectorData)) { connectorIndex++; continue; }

                string[] pos = connectorData.Split(',');
                if (pos.Length != 2 || !double.TryParse(pos[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double posX) || !double.TryParse(pos[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double posY)) { connectorIndex++; continue; }

                // === [Hex C1~C4 툴팁: UI 좌표(1..4)만 사용] ===
                // Scroll Drum은 기존 hexr 규칙(1,2=Shell Side / 3,4=Tube Side) 유지.
                bool isHexr = item.Data[1].StartsWith("hexr", StringComparison.OrdinalIgnoreCase);
                int uiNoForTooltip = connectorIndex + 1; // 1..N (표시 기준)
                string? hexTip = null;

                if (isHexr)
                {
                    if (uiNoForTooltip == 1 || uiNoForTooltip == 2) hexTip = "Shell Side";
                    else if (uiNoForTooltip == 3 || uiNoForTooltip == 4) hexTip = "Tube Side";
                    // Scroll Drum의 C5~C9(드레인/벤트 등)는 툴팁 없음
                }


                // Each dot is a 10 px ellipse whose top-left margin is (posX - 5, posY - 5), which
                // puts its centre on the stored position within the grid. It starts hidden, and
                // its Tag points to the owning grid, so a handler can reach the shape from the
                // dot.
                var connector = new Ellipse
                {
                    Name = connectorDef.Name, // 다이아그램 룰의 해당 connector 정의
                    Width = 10,
                    Height = 10,
                    Fill = (Brush)new BrushConverter().ConvertFromString("#3B9BE5"),
                    Visibility = Visibility.Hidden,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(posX - 5, posY - 5, 0, 0),
                    Tag = viewboxContainer,
                    ToolTip = hexTip
                };

                // 툴팁 '뜨기' 지연 0초
                ToolTipService.SetInitialShowDelay(connector, 0);
                // 툴팁 '유지' 시간: 60,000ms = 1분
                ToolTipService.SetShowDuration(connector, 60_000);

                connector.MouseLeftButtonDown += ShapeConnector_MouseLeftButtonDown;
                connector.MouseEnter += (s, e) =>
                {
                    connector.Fill = Brushes.Orange;
                };
                connector.MouseLeave += (s, e) =>
                {
                    // Leaving restores the same colour the dot was created with, converting a new
                    // brush each time.
                    connector.Fill = (Brush)new BrushConverter().ConvertFromString("#3B9BE5");
                };

                viewboxContainer.Children.Add(connector);
                connectorIndex++;
            }

            Canvas.SetLeft(viewboxContainer, PositionX);
            Canvas.SetTop(viewboxContainer, PositionY);

            // The container's Tag holds the DrawingItem. The double-click and right-click
            // handlers, RestoreBackup and RestoreGroupBackup all find the shape through it.
            viewboxContainer.Tag = item;

            // Both handlers are attached to the same preview event, and Shape_MouseDown runs first
            // because it was added first.
            viewboxContainer.PreviewMouseLeftButtonDown += Shape_MouseDown;
            viewboxContainer.PreviewMouseLeftButtonDown += async (s, e) => {
                // A double-click opens the window for the shape's type, but not while a connection
                // is being drawn.
                if (e.ClickCount == 2)
                {
                    if ((s as Grid)?.Tag is Models.DrawingItem drawingItemObj && !isConnecting)
                    {
                        // The window type is chosen from the first four characters of Data[1]. A
                        // shorter value gives "", which, like any prefix missing from the switch
                        // below, opens nothing.
                        string shapeid = drawingItemObj.Data[1].Length >= 4 ? drawingItemObj.Data[1].Substring(0, 4) : "";

                        // If a window whose Tag is this same item is already open, it is brought
                        // forward instead of opening a second one. That Tag is set when the window
                        // is created below.
                        foreach (Window w in Application.Current.Windows)
                        {
                            if (w.Tag == drawingItemObj)
                            {
                                // 최소화되어 있으면 복원
                                if (w.WindowState == WindowState.Minimized)
                                    w.WindowState = WindowState.Normal;

                                // 강제 포커스 확보 (OS 잠금 우회)
                                w.Topmost = true;
                                // Because the handler is async, this delay does not block the UI
                                // thread; the window stays topmost for about 100 ms before it is
                                // activated.
                                await Task.Delay(100); // 100 약간 대기
                                w.Topmost = false;

                                w.Activate();
                                w.Focus();
                                return; // 열려 있으면 포커스만
                            }
                        }

                        int shapeWinW;
                        Window win = shapeid switch
                        {
                            "vdru" => new vdruWindow(drawingItemObj, AllItems),
                            "tank" => new tankWindow(drawingItemObj, AllItems),
                            "colu" => new coluWindow(drawingItemObj, AllItems),
                            "hdru" => new hdruWindow(drawingItemObj, AllItems),
                            "batl" => new batlWindow(drawingItemObj, AllItems),
                            "flow" => new flowWindow(drawingItemObj, AllItems),
                            "stra" => new straWindow(drawingItemObj, AllItems),
                            "chek" => new chekWindow(drawingItemObj, AllItems),
                            "hets" => new hetsWindow(drawingItemObj, AllItems),
                            "bran" => new branWindow(drawingItemObj, AllItems),
                            "redu" => new reduWindow(drawingItemObj, AllItems),
                            "pump" => new pumpWindow(drawingItemObj, AllItems),
                            "comp" => new compWindow(drawingItemObj, AllItems),
                            "cvlv" => new cvlvWindow(drawingItemObj, AllItems),
                            "mvlv" => new mvlvWindow(drawingItemObj, AllItems), // 수동 밸브
                            "hexr" => new hexrWindow(drawingItemObj, AllItems), // Heat Exchanger - Double Pipe, Scroll Drum
                            "opcc" => new opccWindow(drawingItemObj, AllItems),    // ★ Off-Page Connector
                            _ => null
                        };

                        // 화면별 창 폭 조정
                        shapeWinW = shapeid == "prli" ? 420 : 120;

                        if (win != null)
                        {
                            win.Owner = this;
                            win.Tag = drawingItemObj;

                            // ★ 고정 위치(모니터 가로 중앙, 세로 상단 근처) 계산 및 적용 ★
                            OBLELIX.Helpers.WinHelper.SetWindowOpenPosition(this, win, drawingItemObj, shapeWinW);

                            // Showing is queued at Background priority, so the window appears
                            // after the current mouse input has finished being handled.
                            Dispatcher.InvokeAsync(() => win.Show(), DispatcherPriority.Background);
                        }
                    }
                }
            };

            viewboxContainer.MouseEnter += Shape_MouseEnter;
            viewboxContainer.MouseLeave += Shape_MouseLeave;
            viewboxContainer.Unloaded += HoverTableTarget_Unloaded;

            viewboxContainer.MouseRightButtonDown += (s, e) =>
            {
                if (s is not Grid viewboxGrid
                    || viewboxGrid.Tag is not Models.DrawingItem shapeItem)
                    return;

                // hasGroup counts grouped shapes, connectors and annotations, but isInGroup is
                // true only when this grid is in groupedGrids. A right-click on a shape outside
                // the group therefore cancels the whole group, even one made only of connectors or
                // annotations.
                bool hasGroup = groupedGrids.Count > 0
                             || groupedConnectors.Count > 0
                             || groupedAnnotations.Count > 0;
                bool isInGroup = hasGroup && groupedGrids.Contains(viewboxGrid);

                // Single selections of other kinds and annotation mode are cleared in both
                // branches below.
                selectedConnector = null;
                selectedLabel = null;
                selectedDataGrid = null;
                EndAnnotationMode(); // Annotation 모드 종료

                if (isInGroup)
                {
                    // RightButtonDown에는 메뉴를 띄우지 않는다 (메뉴는 RightButtonUp에서만).
                    // 선택 상태는 현재 그룹을 유지한다.
                    selectedElement = null;
                    UpdatePreviewBox(null);
                    e.Handled = true;
                    return;
                }

                // ── 기존 처리: 그룹 밖의 도형 또는 그룹 해제된 상태 ──
                // 다른 미세 선택이 켜져 있으면 정리
                if (hasGroup) CancelGroupSelection();

                // The shape becomes the single selection; its menu is shown on button up.
                selectedElement = viewboxGrid;
                UpdatePreviewBox(viewboxGrid);
                HandleShapeSelected(viewboxGrid);
                e.Handled = true;
            };

            viewboxContainer.MouseRightButtonUp += (s, e) =>
            {
                if (s is not Grid viewboxGrid
                    || viewboxGrid.Tag is not Models.DrawingItem shapeItem)
                    return;

                // '그룹된 요소'가 우클릭 됐다면 무조건 메뉴를 띄워줍니다.
                if ((groupedGrids.Count > 0 || groupedConnectors.Count > 0 || groupedAnnotations.Count > 0)
                    && groupedGrids.Contains(viewboxGrid))
                {
                    // 현재 그룹 테두리를 유지하고 메뉴 출력
                    e.Handled = true;
                    ShowGroupContextMenu(viewboxGrid);
                    return;
                }

                // 그룹이 아닌 일반 도형이면 기존 처리대로 메뉴 출력
                e.Handled = true;
                // Marking the event handled keeps the ordinary handlers of parent elements from
                // acting on the same right click.
                ShowShapeContextMenu(viewboxGrid, shapeItem, e);
            };

            FlowSheet.Children.Add(viewboxContainer);
            MarkShapeAsObstacle(viewboxContainer); // 도형을 & 커넥터를 그리자마자 장애물로 등록
            // Redraws pass isNew as false and are not added to AllItems a second time.
            if (isNew)
            {
                AllItems.Add(item);

                // 도면 전환(ApplyActiveSheetView) 중 AllItems에서 다시 그려지는 도형도
                // 개별 타일 Preview를 재시작하지 않도록 한다.
                if (!isPastePreviewing)
                {
                    RefreshLeftPalette();
                    PipeWorkbookView.Active?.PipeworkRefreshFromDataExceptPrliPrnn();
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshFromData();
                    InstrumentWorkbookView.Active?.InstrumentworkRefreshFromData();
                    Win3DRender.RefreshShape3D(AllItems, item, true, true);
                }
            }

            return viewboxContainer;
        }

        private void BackUpBeforeDraw(string tagName)
        {
            // Only the first shape item with this tag is backed up. With no match, the method
            // returns before touching backupShape or backupConnectors.
            Models.DrawingItem userShape = AllItems.FirstOrDefault(i => i.Data[2] == tagName && i.Data[0].StartsWith("SHP"))!;

            if (userShape == null) return;

            // The copy gets its own Data list, so later edits to the live item's fields do not
            // alter the backup.
            backupShape = new Models.DrawingItem
            {
                Id = userShape.Id,
                SheetId = userShape.SheetId,
                OpcPairId = userShape.OpcPairId,
                ConnectedOpcId = userShape.ConnectedOpcId,
                MasterConnectorId = userShape.MasterConnectorId,
                PsedConnectorId = userShape.PsedConnectorId,
                ContinuationSide = userShape.ContinuationSide,
                OpcRole = userShape.OpcRole,
                Data = new List<string>(userShape.Data),
                StartConnector = userShape.StartConnector,
                EndConnector = userShape.EndConnector
            };

            // Connector backups from an earlier call are discarded, so only one shape's restore
            // point is held at a time.
            backupConnectors.Clear();

            // Connector references are read from Data[3] onward. Skip(3).Take(lastConnIndex - 2)
            // covers Data[3] to Data[4] when IsOpc is true, and Data[3] to Data[22] otherwise. An
            // entry counts when it starts with "o" or "i" in either case and has more characters;
            // the first character is dropped to give the connector tag, so "oL-10" gives "L-10".
            // Repeats that differ only in case are dropped.
            int lastConnIndex = OBLELIX.Helpers.OffPageConnectionCore.IsOpc(userShape) ? 4 : 22;
            foreach (var connName in userShape.Data
                .Skip(3) // Shape id, position, tag 건너뛰기
                .Take(lastConnIndex - 2) // connector index
                .Where(s => !string.IsNullOrWhiteSpace(s) && s.Length > 1 && (s.StartsWith("o", StringComparison.OrdinalIgnoreCase) || s.StartsWith("i", StringComparison.OrdinalIgnoreCase)))
                .Select(s => s.Substring(1))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The tag must match a connector item exactly; names with no matching connector
                // item are skipped.
                var conn = AllItems.FirstOrDefault(i => i.Data[2] == connName && i.Data[0].StartsWith("CON"))!;

                if (conn != null)
                {
                    backupConnectors.Add(new Models.DrawingItem
                    {
                        Id = conn.Id,
                        SheetId = conn.SheetId,
                        OpcPairId = conn.OpcPairId,
                        ConnectedOpcId = conn.ConnectedOpcId,
                        MasterConnectorId = conn.MasterConnectorId,
                        PsedConnectorId = conn.PsedConnectorId,
                        ContinuationSide = conn.ContinuationSide,
                        OpcRole = conn.OpcRole,
                        Data = new List<string>(conn.Data),
                        StartConnector = conn.StartConnector,
                        EndConnector = conn.EndConnector
                    });
                }
            }
        }

        /// <summary>
        /// Puts back the shape and connectors saved by BackUpBeforeDraw. The current grid and
        /// connector visuals are removed, each AllItems entry is replaced with a fresh copy of its
        /// backup (or the backup is appended when the tag is gone), and everything is redrawn along
        /// with its labels and data grids. Without a backup the method does nothing. Because the
        /// backup is cleared at the end, a second call does nothing too.
        /// </summary>
        private void RestoreBackup()
        {
            if (backupShape == null) return;

            // 기존 도형 제거
            string tagName = backupShape.Data[2];

            // The grid is found through the tag in its DrawingItem, and only the first match is
            // removed.
            var oldShape = FlowSheet.Children
                .OfType<Grid>()
                .FirstOrDefault(g => g.Tag is Models.DrawingItem check && check.Data[2] == tagName);

            if (oldShape is not null)
            {
                FlowSheet.Children.Remove(oldShape);
                // The removed grid is also taken off the obstacle registration that
                // AddOrUpdateShapeUI gave it.
                UnmarkShapeAsObstacle(oldShape);
            }

            // 연결선도 제거
            foreach (var el in FlowSheet.Children.OfType<UIElement>()
                .Where(el => el is System.Windows.Shapes.Path || el is Polygon)
                .Where(el => el is FrameworkElement fe
                          && fe.Tag is Models.DrawingItem check
                          && check.Data[0].StartsWith("CON")
                          && backupConnectors.Any(b => b.Data[2] == check.Data[2]))
                .ToList()) // 열거형 수정 방지
            {
                FlowSheet.Children.Remove(el);
            }

            // 원본으로 복원
            var index = AllItems.FindIndex(i => i.Data[2] == tagName);
            if (index >= 0)
            {
                // A fresh copy is stored so that AllItems does not share the backup object; the
                // backup itself is appended only when no item with that tag remains.
                AllItems[index] = new Models.DrawingItem
                {
                    Id = backupShape.Id,
                    SheetId = backupShape.SheetId,
                    OpcPairId = backupShape.OpcPairId,
                    ConnectedOpcId = backupShape.ConnectedOpcId,
                    MasterConnectorId = backupShape.MasterConnectorId,
                    PsedConnectorId = backupShape.PsedConnectorId,
                    ContinuationSide = backupShape.ContinuationSide,
                    OpcRole = backupShape.OpcRole,
                    Data = new List<string>(backupShape.Data),
                    StartConnector = backupShape.StartConnector,
                    EndConnector = backupShape.EndConnector
                };
            }
            else
            {
                AllItems.Add(backupShape);
            }

            // The shape is redrawn from its restored AllItems entry, then its label is deleted and
            // added again and its data grids are refreshed.
            DrawShapeByName(tagName);
            DelShapeLabel(tagName);
            AddShapeLabel(tagName, true);
            RefreshDataGrid(tagName, true, true);
            RefreshPressureDataGrid(tagName);

            // 연결선 복원
            foreach (var conn in backupConnectors)
            {
                var index2 = AllItems.FindIndex(i => i.Data[2] == conn.Data[2]);
                if (index2 >= 0)
                {
                    AllItems[index2] = new Models.DrawingItem
                    {
                        Id = conn.Id,
                        SheetId = conn.SheetId,
                        OpcPairId = conn.OpcPairId,
                        ConnectedOpcId = conn.ConnectedOpcId,
                        MasterConnectorId = conn.MasterConnectorId,
                        PsedConnectorId = conn.PsedConnectorId,
                        ContinuationSide = conn.ContinuationSide,
                        OpcRole = conn.OpcRole,
                        Data = new List<string>(conn.Data),
                        StartConnector = conn.StartConnector,
                        EndConnector = conn.EndConnector
                    };
                }
                else
                {
                    AllItems.Add(conn);
                }

                DrawConnectorPath(conn.Data[2]);
                DelConnectionLabel(conn.Data[2]);
                AddConnectionLabel(conn.Data[2], true);
                RefreshDataGrid(conn.Data[2], true, true);
            }

            // Clearing both backups ends this restore point.
            backupShape = null;
            backupConnectors.Clear();
            UpdatePreviewBox(null);
        }

        /// <summary>
        /// Undoes a group move. Each backed-up shape object is put straight into AllItems, not
        /// copied as in RestoreBackup, and redrawn: anchor items through AddOrUpdateAnchorUI,
        /// others along with their labels and data grids. Visuals of every backed-up connector are
        /// removed and redrawn, and grouped annotations go back to their saved canvas positions.
        /// </summary>
        private void RestoreGroupBackup()
        {
            // 1. 그룹 탑피스(도형) 원상 복구
            foreach (var shape in backupShapes)
            {
                var oldShape = FlowSheet.Children
                    .OfType<Grid>()
                    .FirstOrDefault(g => g.Tag is Models.DrawingItem check && check.Data[2] == shape.Data[2]);

                if (oldShape != null)
                {
                    FlowSheet.Children.Remove(oldShape);
                    UnmarkShapeAsObstacle(oldShape);
                }

                int index = AllItems.FindIndex(i => i.Data[2] == shape.Data[2]);
                if (index >= 0) AllItems[index] = shape;
                else AllItems.Add(shape);

                if (IsAnchorItem(shape))
                {
                    AddOrUpdateAnchorUI(shape, isNew: false);
                }
                else if (IsAnchorItem(shape))
                {
                    AddOrUpdateAnchorUI(shape, isNew: false);
                }
                else
                {
                    DrawShapeByName(shape.Data[2]);
                    DelShapeLabel(shape.Data[2]);
                    AddShapeLabel(shape.Data[2], true);
                    RefreshPressureDataGrid(shape.Data[2]);
                    RefreshDataGrid(shape.Data[2], true, true);
                }
            }

            // 2. 기존 Canvas에 그려져 있는 연결선(Path) UI 파괴
            var connectorsOnScreen = FlowSheet.Children
                .OfType<UIElement>()
                .Where(el => (el is System.Windows.Shapes.Path || el is Polygon))
                .Where(el => el is FrameworkElement fe
                          && fe.Tag is Models.DrawingItem check
                          && check.Data[0].StartsWith("CON")
                          && backupAllConnectors.Any(b => b.Data[2] == check.Data[2]))
                .ToList();

            // All matching connector visuals are removed before any connector is redrawn.
            foreach (var el in connectorsOnScreen) FlowSheet.Children.Remove(el);

            // 3. 그룹 라인(선) 원상 복구 및 다시 그리기
            foreach (var conn in backupAllConnectors)
            {
                int index = AllItems.FindIndex(i => i.Data[2] == conn.Data[2]);
                if (index >= 0) AllItems[index] = conn;
                else AllItems.Add(conn);

                DrawConnectorPath(conn.Data[2]);
                DelConnectionLabel(conn.Data[2]);
                AddConnectionLabel(conn.Data[2], true);
                RefreshDataGrid(conn.Data[2], true, true);
            }

            // 4. 파이프/어노테이션(문서) 원상 복구
            foreach (var kvp in groupAnnoOriginalPositions)
            {
                // Annotations only have their canvas position reset; no item data is changed for
                // them.
                Canvas.SetLeft(kvp.Key, kvp.Value.X);
                Canvas.SetTop(kvp.Key, kvp.Value.Y);
            }

            // Emptying both lists means a later call restores no shapes or connectors.
            backupShapes.Clear();
            backupAllConnectors.Clear();

            UpdatePreviewBox(null);
        }

        private void CancelGroupMoveAndRestore()
        {
            // Calling this when no group move is in progress does nothing.
            if (!isGroupMoving) return;

            ClearAnchorDragTargetEllipses();

            // The drag state is reset, and mouse capture and the forced cursor are released,
            // before the items are restored.
            isGroupMoving = false;
            isDropAllowed = true;
            FlowSheet.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;

            RestoreGroupBackup();
            // Once the items are restored, the group selection is cancelled as well.
            CancelGroupSelection();
        }
    }
}
