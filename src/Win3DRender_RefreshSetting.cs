/*
 * Removes and re-creates the 3D visuals of single pipes, waypoints and shapes, and passes changes
 * on to workbook views and open item windows. RefreshConnector3D is the static, full path: it can
 * redraw the pipe's end shapes, strips the pipe's old viewport items, renders it again through
 * Connector3DRenderer, then refreshes collision status, labels, palette icon, grid, colours and
 * selection on the active Win3DRender. RerenderConnector3D is a lighter instance version with no
 * shape or collision work. Removal matches viewport items by Tag, exactly or by a "tag_" prefix,
 * over the pipe's own tag and the index-2 values of items sharing its Data[0]. ShowItemVisualOnly
 * and HideItemVisualOnly choose their path from the zone prefix and the shape check.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace OBLELIX
{
    public partial class Win3DRender
    {
        // ---------------------------------------------------------
        // 커넥터 1개만 제거/갱신할 때 사용하는 내부 정리 함수
        // ---------------------------------------------------------
        public static void RefreshConnector3D(
        List<DrawingItem> allItems,
        DrawingItem connector,
        bool refreshConnectedShapes = true,
        bool refreshRelatedCollisionStatus = true,
bool forcePipeUpdate = false)
        {
            // The call is logged before any check, so rejected calls also reach LogAutoCaller.
            var mainWin =
            Application.Current.MainWindow as MainWindow;

            mainWin?.LogAutoCaller(connector, nameof(RefreshConnector3D));

            if (connector == null ||
            connector.Data == null ||
            allItems == null)
            {
                return;
            }

            // Entries 381 and 382 (the end shape tags) are read later, so Data must have more than
            // 382 entries; shorter lists are ignored.
            if (connector.Data.Count <= 382)
            {
                return;
            }

            string type = connector.Data.Count > 1 ? connector.Data[1] ?? "" : "";
            string pipeId = connector.Data.Count > 2 ? connector.Data[2] ?? "" : "";

            // Only items whose type starts with "prli" or "prnn", ignoring case, and whose index-2
            // tag is not blank are redrawn.
            if (string.IsNullOrWhiteSpace(pipeId) ||
            (!type.StartsWith("prli", StringComparison.OrdinalIgnoreCase) &&
            !type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // forcePipeUpdate is handed to ShouldSkipPipeUpdate, which decides whether this pipe
            // is left as it is.
            if (ShouldSkipPipeUpdate(pipeId, forcePipeUpdate))
            {
                return;
            }

            // functionSw spans the whole call; stageSw is restarted by each LogStage call.
            var functionSw = Stopwatch.StartNew();
            var stageSw = Stopwatch.StartNew();
            void LogStage(string stageName) => stageSw.Restart();

            try
            {
                // relatedTags gathers crash-related tags of the pipe and its end shapes;
                // refreshCollisionTags holds the tags of items redrawn here. Both feed one
                // RefreshRelatedCollisionStatusOnly call at the end.
                var relatedTags =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var refreshCollisionTags =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Collision work needs both the caller's flag and SuppressRelatedCollisionRefresh
                // being false; the same test guards every collision step below.
                if (refreshRelatedCollisionStatus &&
                    !SuppressRelatedCollisionRefresh)
                {
                    refreshCollisionTags.Add(pipeId);
                    AddCrashTags(relatedTags, GetRenderingCrashItemTags(connector));
                }

                // With no active window or viewport, RenderPipe still runs with a null viewport
                // and visibility false, while the removal, label and UI steps are skipped.
                var win = Win3DRender.Active;
                bool hasActiveViewport = win != null && win.view1 != null;
                var viewport = hasActiveViewport ? win!.view1 : null;
                LogStage("initial check");

                if (refreshConnectedShapes)
                {
                    // Distinct stops a pipe with both ends on one shape from redrawing that shape
                    // twice; blank and "<empty>" ends are dropped.
                    var connectedShapeTags =
                        new[]
                        {
                            connector.Data.Count > 381 ? connector.Data[381] ?? "" : "",
                            connector.Data.Count > 382 ? connector.Data[382] ?? "" : ""
                        }
                        .Where(x =>
                            !string.IsNullOrWhiteSpace(x) &&
                            x != "<empty>")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (string shapeTag in connectedShapeTags)
                    {
                        var shapeWatch = Stopwatch.StartNew();

                        // A shape is matched by a zone starting with "SHP" and an index-2 tag
                        // equal to the end tag, ignoring case; the first match is used.
                        DrawingItem connectedShape =
                            allItems.FirstOrDefault(x =>
                                x?.Data != null &&
                                x.Data.Count > 2 &&
                                x.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(
                                    x.Data[2],
                                    shapeTag,
                                    StringComparison.OrdinalIgnoreCase));

                        if (connectedShape != null)
                        {
                            if (refreshRelatedCollisionStatus &&
                                !SuppressRelatedCollisionRefresh)
                            {
                                refreshCollisionTags.Add(shapeTag);
                                AddCrashTags(relatedTags, GetRenderingCrashItemTags(connectedShape));
                            }

                            // refreshConnectedPipes is false so the shape does not redraw this
                            // pipe again, and collision is false because this method refreshes it
                            // once at the end.
                            RefreshShape3D(allItems, connectedShape, refreshConnectedPipes: false, refreshRelatedCollisionStatus: false);
                            
                            if (refreshRelatedCollisionStatus &&
                                !SuppressRelatedCollisionRefresh)
                            {
                                // Crash tags are read again after the shape is redrawn, so the set
                                // holds relations from both before and after the update.
                                AddCrashTags(relatedTags, GetRenderingCrashItemTags(connectedShape));
                            }
                        }
                        shapeWatch.Stop();
                    }
                }
                LogStage("related shape refresh");

                // Old visuals are removed first so they do not stay beside the ones RenderPipe
                // adds.
                if (hasActiveViewport)
                    win.RemoveConnectorVisualOnly(pipeId);
                LogStage("remove connector visual");

                // Without an active viewport the pipe is rendered as not visible.
                bool visibleInCurrentFilter =
                    hasActiveViewport && win.IsTagVisibleInCurrentFilter(pipeId);

                Connector3DRenderer.RenderPipe(
                    viewport,
                    allItems,
                    connector,
                    visibleInCurrentFilter);

                if (hasActiveViewport)
                    win.RefreshConnectorAndWayPointNameLabels(connector);

                if (refreshRelatedCollisionStatus &&
                    !SuppressRelatedCollisionRefresh)
                {
                    // The redrawn pipe's crash tags are added just before the single collision
                    // refresh that covers every gathered tag.
                    AddCrashTags(relatedTags, GetRenderingCrashItemTags(connector));

                    RefreshRelatedCollisionStatusOnly(
                        allItems,
                        relatedTags,
                        refreshCollisionTags);
                }
                LogStage("Connector3DRenderer.RenderPipe");

                // All follow-up UI work targets Win3DRender.Active.
                if (hasActiveViewport)
                {
                    win.UpdateLeftPaletteStatusIconFor3DWin(connector);
                    win.RefreshSelectedGridByItem(connector.Data[0]);
                    LogStage("RefreshSelectedGridByItem");

                    win.ApplyMaterialOnlyColors();
                    LogStage("ApplyMaterialOnlyColors");

                    // The error panel is shown only when the selected item's Data[0] equals the
                    // pipe's Data[0], ignoring case.
                    if (win._selectedItem != null &&
                       string.Equals(win._selectedItem.Data[0], connector.Data[0], StringComparison.OrdinalIgnoreCase))
                       {
                        win.ShowRenderingErrorUI(connector);
                    }
                    LogStage("ShowRenderingErrorUI");

                    // Done after ApplyMaterialOnlyColors, so restoring the highlight is the last
                    // colour change in this sequence.
                    win.RestoreCurrent3DSelectionHighlight();
                    LogStage("RestoreCurrent3DSelectionHighlight");
                }
            }
            finally
            {
                // The total timer stops even when a step throws.
                functionSw.Stop();
            }
        }
        /// <summary>
        /// 커넥터 1개의 3D 재렌더 요청
        /// 기존 커넥터 visual만 제거한 뒤 현재 뷰필터 기준으로 다시 그린다.
        /// </summary>
        public void RerenderConnector3D(DrawingItem conn)
        {
            // [1] UI 스레드 보호: 현재 스레드가 3D 객체를 렌더링할 권한이 있는지 확인
            if (!Dispatcher.CheckAccess())
            {
                // Calls from other threads are sent to this window's dispatcher and run
                // synchronously before this call returns.
                Dispatcher.Invoke(() => RerenderConnector3D(conn));
                return;
            }

            var mainWin =
            Application.Current.MainWindow as MainWindow;

            // Logging comes before the null checks on conn and view1.
            mainWin.LogAutoCaller(conn, nameof(RerenderConnector3D));

            // [2] 유효성 검사: 커넥터나 뷰포트(view1)가 없으면 중단
            if (conn == null || view1 == null)
                return;

            // [3] 커넥터 타입 확인 (prli, prnn)
            string type = conn.Data[1]; // 컬럼 2 타입
            // This prefix check is case-sensitive, unlike the one in RefreshConnector3D.
            if (!type.StartsWith("prli") && !type.StartsWith("prnn")) return;

            string pipeId = conn.Data[2]; // 컬럼 3 태그
            if (ShouldSkipPipeUpdate(pipeId, false))
            {
                return;
            }
            // Only visuals are replaced: end shapes, collision status and other UI state are left
            // alone, and the item list used is this window's AllItems.
            RemoveConnectorVisualOnly(pipeId);
            // [5] 새 커넥터 생성 및 장착
            // 3번째 인자는 '현재 뷰필터 구역인지' 여부를 체크하여 (visible) 보이게 할지 말지 결정
            bool visibleInCurrentFilter =
    IsTagVisibleInCurrentFilter(pipeId);

            // overlap 재계산 없이 커넥터 객체만 재생성
            Connector3DRenderer.RenderPipe(
                view1,
                AllItems,
                conn,
                visibleInCurrentFilter);
            // Names of the pipe and its waypoints are refreshed once the new pipe is in the
            // viewport.
            RefreshConnectorAndWayPointNameLabels(conn);
        }

        // Pipe/연결커넥터까지 완전 제거해야 할 때만 사용
        // 예: Undo/Redo 구조 복원, 명령어로 객체 완전 삭제
        public static void RemoveConnector3DGlobal(string tag)
        {
            // Blank tags are ignored.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            // The obstacle and bounds registries drop the tag even when no 3D window is active;
            // the visual and name label are removed only from the active window.
            Shape3DRenderer.ObstacleManager.RemoveTag(tag);
            Shape3DRenderer.ShapeBoundsManager.RemoveTag(tag);

            if (Active != null)
            {
                Active.RemoveConnectorVisualOnly(tag);
                Active.Remove3DNameLabel(tag);
            }
        }

        /// <summary>
        /// Removes every viewport item of one pipe without touching its data or the obstacle and
        /// bounds registries.
        /// </summary>
        private void RemoveConnectorVisualOnly(string tag)
        {
            if (view1 == null || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            // The set starts with the given tag, and membership tests ignore case.
            var tags = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                tag
            };

            // item<PipeID>_<index> 형태를 잡기 위해 pipe Data index0도 포함
            var pipeItem = AllItems?.FirstOrDefault(x => GetItemTag(x) == tag);
            // The first item whose GetItemTag equals tag (plain ==, case-sensitive) supplies its
            // Data[0]; with no match only the tag itself is searched.
            string pipeId = pipeItem?.Data?.Count > 0 ? pipeItem.Data[0] ?? "" : "";

            if (!string.IsNullOrWhiteSpace(pipeId) && AllItems != null)
            {
                // Every item whose trimmed Data[0] equals that value adds its index-2 tag, so
                // parts stored as separate items with the same entry 0 are removed too.
                foreach (var g in AllItems.Where(x => x.Data[0]?.Trim() == pipeId))
                {
                    string itemTag = g.Data.Count > 2 ? g.Data[2] ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(itemTag))
                    {
                        tags.Add(itemTag);
                    }
                }
            }

            // Example: tags {"P-1", "P-1-W1"} remove items tagged "P-1", "p-1_0" and "P-1-W1_2",
            // but not "P-10", because a prefix match must be followed by "_".
            var removeList =
                view1.Items
                    .Where(x =>
                    {
                        string objectTag =
                            x.GetValue(FrameworkElement.TagProperty) as string;

                        return !string.IsNullOrWhiteSpace(objectTag) &&
                               (tags.Contains(objectTag) ||
                                tags.Any(t => objectTag.StartsWith(
                                    t + "_",
                                    StringComparison.OrdinalIgnoreCase)));
                    })
                    .ToList();

            // The list is built before removal so view1.Items is not changed while it is being
            // enumerated.
            foreach (var item in removeList)
            {
                view1.Items.Remove(item);
            }
        }
        /// <summary>
        /// Batch form of RemoveConnectorVisualOnly: one scan of the viewport removes the visuals of
        /// all given connectors.
        /// </summary>
        private void RemoveConnectorVisualsOnly(IEnumerable<DrawingItem> pipes)
        {
            if (view1 == null || pipes == null)
            {
                return;
            }

            // Null entries, Data lists with fewer than three entries and non-connectors are
            // dropped.
            var pipeList = pipes
                .Where(x =>
                    x?.Data != null &&
                    x.Data.Count > 2 &&
                    IsConnectorItem(x))
                .ToList();

            // Unlike the single version, the pipes' own tags come straight from GetItemTag, not
            // from a lookup in AllItems.
            var tags = pipeList
                .Select(GetItemTag)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var pipeIds = pipeList
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.Data[0]) &&
                    IsConnectorItem(x))
                .Select(x => x.Data[0].Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (AllItems != null && pipeIds.Count > 0)
            {
                // Every item whose trimmed Data[0] is one of the pipe ids adds its index-2 tag;
                // the id test ignores case.
                foreach (var g in AllItems.Where(x => pipeIds.Contains(x.Data[0].Trim())))
                {
                    string tag = g.Data.Count > 2 ? g.Data[2] ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(tag))
                    {
                        tags.Add(tag);
                    }
                }
            }

            // Same exact or "tag_" prefix matching as RemoveConnectorVisualOnly.
            var removeList =
                view1.Items
                    .Where(x =>
                    {
                        string objectTag = x.GetValue(FrameworkElement.TagProperty) as string;

                        return !string.IsNullOrWhiteSpace(objectTag) &&
                               (tags.Contains(objectTag) ||
                                tags.Any(t => objectTag.StartsWith(
                                    t + "_",
                                    StringComparison.OrdinalIgnoreCase)));
                    })
                    .ToList();

            foreach (var item in removeList)
            {
                view1.Items.Remove(item);
            }
        }

        /// <summary>
        /// Redraws one item's visual from its stored data; HideItemVisualOnly does the reverse.
        /// </summary>
        private void ShowItemVisualOnly(DrawingItem item)
        {
            // Three Data entries and a non-blank index-2 tag are required.
            if (item == null || item.Data == null || item.Data.Count <= 2)
            {
                return;
            }

            string zone = item.Data[0] ?? "";
            string type = item.Data.Count > 1 ? item.Data[1] ?? "" : "";
            string itemTag = item.Data[2] ?? "";

            if (string.IsNullOrWhiteSpace(itemTag))
            {
                return;
            }

            // =========================
            // WayPoint(3DAttachment)
            // =========================
            if (zone.StartsWith("3DA", StringComparison.OrdinalIgnoreCase) &&
                type.StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
            {
                // A waypoint names its parent pipe at index 91; without that entry the id is
                // empty, no "CON" item can match it, and nothing is drawn.
                string parentPipeId =
                    item.Data.Count > 91
                        ? item.Data[91]?.Trim() ?? ""
                        : "";

                // The parent is the first item whose zone starts with "CON" and, once trimmed,
                // equals the parent id ignoring case.
                DrawingItem parentPipe =
                    AllItems.FirstOrDefault(x =>
                        x?.Data != null &&
                        x.Data.Count > 2 &&
                        x.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(
                            x.Data[0]?.Trim(),
                            parentPipeId,
                            StringComparison.OrdinalIgnoreCase));

                // Without a parent pipe the waypoint is left untouched, old visual included.
                if (parentPipe == null)
                {
                    return;
                }

                // WayPoint 원본은 이미 수정됨
                // 기존 visual만 Remove
                RemoveShapeVisualOnly(itemTag);

                // 부모 Pipe 원본 기준으로 WayPoint 원형 visual만 다시 그림
                Connector3DRenderer.RenderWayPointSpoolsFrom522(
                    view1,
                    parentPipe,
                    true,
                    itemTag);
                // Label refresh and a render invalidation follow, then the method ends without
                // taking the pipe or shape paths.
                Refresh3DNameLabel(item);
                view1.InvalidateRender();
                return;
            }

            bool isShape = IsShapeItem(item);

            // Pipes are first drawn from their saved path, with the final argument false as the
            // inline note says.
            if (zone.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                bool savedPathRendered =
                    Connector3DRenderer.RenderPipeFromSavedPathOnly(
                        view1,
                        AllItems,
                        item,
                        true,
                        false); // ⭐ WayPoint 재생성 금지

                // If the saved path could not be drawn, the full RerenderConnector3D path runs
                // instead; it refreshes the labels itself, hence the early return.
                if (!savedPathRendered)
                {
                    RerenderConnector3D(item);
                    return;
                }

                RefreshConnectorAndWayPointNameLabels(item);
            }
            else if (isShape)
            {
                // Shapes go through RerenderShape3D; items that are neither pipes nor shapes are
                // left as they are.
                RerenderShape3D(item);
            }

        }

        /// <summary>
        /// Hides one item's visuals and name labels without changing its data.
        /// </summary>
        private void HideItemVisualOnly(DrawingItem item)
        {
            if (item == null || item.Data == null || item.Data.Count <= 2)
            {
                return;
            }

            string zone = item.Data[0] ?? "";
            string itemTag = item.Data[2] ?? "";

            if (string.IsNullOrWhiteSpace(itemTag))
            {
                return;
            }

            bool isShape = IsShapeItem(item);

            if (zone.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                // The pipe and every item sharing its Data[0] lose their viewport visuals.
                RemoveConnectorVisualOnly(itemTag);

                string pipeId =
                    item.Data.Count > 0
                        ? item.Data[0]?.Trim() ?? ""
                        : "";

                if (!string.IsNullOrWhiteSpace(pipeId))
                {
                    // Name labels of this pipe's waypoints, as found by IsWayPointItemOfPipe, are
                    // removed one by one by tag.
                    var waypointItems =
                        AllItems.Where(x =>
                            IsWayPointItemOfPipe(x, pipeId))
                        .ToList();

                    foreach (var waypointItem in waypointItems)
                    {
                        string waypointTag =
                            waypointItem.Data.Count > 2
                                ? waypointItem.Data[2]?.Trim() ?? ""
                                : "";

                        if (!string.IsNullOrWhiteSpace(waypointTag))
                        {
                            Remove3DNameLabel(waypointTag);
                        }
                    }
                }
            }
            else if (isShape)
            {
                RemoveShapeVisualOnly(itemTag);
            }

            // The item's own label is removed for every item that gets this far, including ones
            // that are neither pipes nor shapes.
            Remove3DNameLabel(itemTag);
        }

        /// <summary>
        /// 선택한 Commodity의 유형(prefix 4)에 맞는 Workbook의 SubForm 새로고침
        /// </summary>
        private static void WorkbookUpdateByType(string typeKey, DrawingItem targetItem)
        {
            // Three Data entries are needed, and the zone passed on is entry 0 untrimmed. typeKey
            // is matched exactly, so it must already be lowercase; an unlisted key, or a workbook
            // view with no Active instance, changes nothing.
            if (targetItem?.Data == null || targetItem.Data.Count <= 2) return;

            // targetItem에서 바로 구역(Zone)을 추출
            string zone = targetItem.Data[0];

            // typeKey(소문자 4글자)를 활용해 조건문으로 분기
            switch (typeKey)
            {
                // 배관 및 밸브 계열 -> PipeworkView
                case "prli": // Pipe
                case "prnn": // Name
                case "batl":
                case "bran":
                case "redu":
                case "mvlv":
                case "chek":
                case "stra": // Strainer
                    // Pipe and valve types refresh the active PipeWorkbookView for this zone.
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(zone);
                    break;

                // 장비 계열 -> EquipWorkView
                case "pump":
                case "colu":
                case "comp":
                case "hets":
                case "hexr":
                case "hdru":
                case "vdru":
                case "tank":
                    // Equipment types refresh the active EquipmentWorkbookView.
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(zone);
                    break;

                // 계기 계열 -> InstrumentWorkView
                case "cvlv": // Control Valve
                case "flow": // Flow Meter
                    // Instrument types refresh the active InstrumentWorkbookView.
                    InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(zone);
                    break;
            }
        }

        /// <summary>
        /// 같은 zone으로 열려 있는 개별 창의 3D 도형을 다시 그린다.
        /// </summary>
         public static void RefreshOpenWindow3DOnly(DrawingItem currentItem)
        {
            // Three Data entries and a non-blank trimmed zone are required.
            if (currentItem?.Data == null || currentItem.Data.Count <= 2)
                return;

            string zone = currentItem.Data[0]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(zone))
                return;

            // Windows are matched the same way as in RefreshOpenItemWindow: the Tag must be a
            // DrawingItem whose entry 0 equals the zone ignoring case.
            foreach (Window openedWindow in Application.Current.Windows)
            {
                var tag = openedWindow.Tag as DrawingItem;
                if (tag == null || tag.Data == null || tag.Data.Count == 0)
                    continue;

                if (!string.Equals(tag.Data[0], zone, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Each listed window type gets RerenderSigleShape3D with the changed item, and
                // windows of other types with the same zone are skipped. Unlike
                // RefreshOpenItemWindow, the target is chosen by the window's class, not by the
                // item's type.
                switch (openedWindow)
                {
                    case prliWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case prnnWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case vdruWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case tankWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case coluWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case hdruWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case batlWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case flowWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case straWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case chekWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case hetsWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case branWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case reduWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case pumpWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case compWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case cvlvWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case mvlvWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;

                    case hexrWindow w:
                        w.RerenderSigleShape3D(currentItem);
                        break;
                }
            }
        }
    }
       
}
