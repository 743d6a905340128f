/*
 * Rebuilds 3D visuals after the source data of shapes or pipes has already been edited, widening
 * each change to the items whose visuals depend on it. Each public entry point first collects
 * shapes and pipes into two dictionaries whose keys compare ignoring case. It then redraws every
 * collected shape and afterwards every collected pipe, calling RefreshShape3D and
 * RefreshConnector3D with their cross-refresh flag off so neighbours are not redrawn again inside
 * those calls. Shape-to-pipe links come from pipe Data entries 381 and 382, matched against the
 * shape value that GetData reads at index 2. After each redraw, open windows showing the same zone
 * are asked to reload the item.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System; 

namespace OBLELIX
{
    // [중요] 클래스 이름은 동일하게 Win3DRender 입니다.
    public partial class Win3DRender
    {
        /// <summary>
        /// 변경된 Shape와 그 Shape에 연결된 pipe를 3D로 다시 그림
        ///
        /// 사용 조건:
        /// - allItems != null
        /// - changedShapes != null
        ///
        /// 범위:
        /// 1) 변경된 Shape visual rebuild
        /// 2) Shape에 연결된 pipe visual rebuild
        /// 3) 같은 zone으로 열려 있는 개별 창 갱신
        /// </summary>
        public static void RefreshShapesAndConnectedPipes3D(
            List<DrawingItem> allItems,
            IEnumerable<DrawingItem> changedShapes)
        {
            // Null input does nothing; an empty changedShapes leaves both dictionaries empty, so
            // nothing is redrawn.
            if (allItems == null || changedShapes == null)
            {
                return;
            }

            var shapesToRefresh = new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);
            var pipesToRefresh = new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);

            // ✅ shape + 연결된 pipe 수집
            foreach (DrawingItem changedShape in changedShapes)
            {
                // Items that IsShapeItem rejects are skipped, so a mixed list can be passed in.
                if (!IsShapeItem(changedShape))
                {
                    continue;
                }

                AddShapeToRefresh(changedShape, shapesToRefresh);

                // This index-2 value is what pipes store in entries 381 and 382, so it is the key
                // for finding the pipes joined to this shape.
                string changedShapeTag = GetData(changedShape, 2);

                // Each call scans the whole of allItems, so cost grows with changed shapes times
                // item count; a pipe joining two changed shapes is offered to AddPipeToRefresh
                // once per shape.
                foreach (DrawingItem connectedPipe in GetPipesConnectedToShape(allItems, changedShapeTag))
                {
                    AddPipeToRefresh(connectedPipe, pipesToRefresh);
                }
            }

            // ✅ 실제 3D visual refresh
            // 3DFeature 원본 데이터는 앞에서 이미 수정됨.
            foreach (DrawingItem shape in shapesToRefresh.Values)
            {
                // Connected pipes are left to the pipe pass below; collision status of related items
                // is refreshed per shape.
                RefreshShape3D(
                    allItems,
                    shape,
                    refreshConnectedPipes: false,
                    refreshRelatedCollisionStatus: true);

                // Each refreshed shape also updates any open window for its zone; see
                // RefreshOpenItemWindow.
                RefreshOpenItemWindow(shape);
            }

            // Pipes are redrawn only after all shapes; refreshConnectedShapes is false because the
            // shape pass above already covered the changed shapes.
            foreach (DrawingItem pipe in pipesToRefresh.Values)
            {
                RefreshConnector3D(
                    allItems,
                    pipe,
                    refreshConnectedShapes: false,
                    refreshRelatedCollisionStatus: true,
                    forcePipeUpdate: false);

                RefreshOpenItemWindow(pipe);
            }
        }

        /// <summary>
        /// Pipe A는 원본 수정은 이미 끝난 상태.
        /// Pipe A 자체 + Pipe A에 연결된 모든 Shape만 3D 갱신.
        /// </summary>
        public static void RefreshPipesAndConnectedShapes3D(
            List<DrawingItem> allItems,
            IEnumerable<DrawingItem> changedPipes)
        {
            // Same null guard as the shape entry point.
            if (allItems == null || changedPipes == null)
            {
                return;
            }

            var shapesToRefresh = new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);
            var pipesToRefresh = new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);

            foreach (DrawingItem changedPipe in changedPipes)
            {
                // Only items that IsConnectorItem accepts are used; anything else in changedPipes
                // is skipped.
                if (!IsConnectorItem(changedPipe))
                {
                    continue;
                }

                // ✅ 원래 수정한 Pipe A 자체
                AddPipeToRefresh(changedPipe, pipesToRefresh);

                // ✅ Pipe A에 연결된 모든 Shape
                // 이 Shape는 원본 수정하지 않고 visual만 다시 그림.
                foreach (DrawingItem connectedShape in GetShapesConnectedToPipe(allItems, changedPipe))
                {
                    // A pipe whose start and end name the same shape yields that shape twice, and
                    // both go through AddShapeToRefresh.
                    AddShapeToRefresh(connectedShape, shapesToRefresh);
                }
            }

            // ✅ Shape 먼저 다시 그림
            foreach (DrawingItem shape in shapesToRefresh.Values)
            {
                // Example: with pipe A from S1 to S2 and pipe B from S2 to S3 changed, this loop
                // sees S1, S2 and S3 and the next loop A and B; S2 is offered twice, but a
                // dictionary holds one entry per key.
                RefreshShape3D(
                    allItems,
                    shape,
                    refreshConnectedPipes: false,
                    refreshRelatedCollisionStatus: true);

                RefreshOpenItemWindow(shape);
            }

            // ✅ Pipe 마지막에 다시 그림
            foreach (DrawingItem pipe in pipesToRefresh.Values)
            {
                // refreshConnectedShapes is false because the shapes joined to these pipes were
                // just redrawn above.
                RefreshConnector3D(
                    allItems,
                    pipe,
                    refreshConnectedShapes: false,
                    refreshRelatedCollisionStatus: true,
                    forcePipeUpdate: false);

                RefreshOpenItemWindow(pipe);
            }
        }
        /// <summary>
        /// virtual 3DFeature 원본 데이터는 이미 수정했고,
        /// 여기서는 변경된 pipe에 연결된 shape를 먼저 3D로 다시 그린 뒤
        /// pipe size에 따라 달라지는 shape에 연결된 pipe까지 다시 그린다.
        /// </summary>
        public static void RefreshPipeSizeChange3D(
            List<DrawingItem> allItems,
            DrawingItem changedPipe)
        {
            // Both the item list and the pipe's Data list are required; otherwise nothing is
            // redrawn.
            if (allItems == null || changedPipe?.Data == null)
            {
                return;
            }

            if (!IsConnectorItem(changedPipe))
            {
                return;
            }

            var shapesToRefresh =
                new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);

            var pipesToRefresh =
                new Dictionary<string, DrawingItem>(StringComparer.OrdinalIgnoreCase);

            // 1) 변경된 pipe 자체도 갱신 대상
            AddPipeToRefresh(changedPipe, pipesToRefresh);

            // 2) 변경된 pipe에 붙어 있는 shape 모두 갱신 대상
            var connectedShapes =
                GetShapesConnectedToPipe(allItems, changedPipe)
                    .ToList();

            // connectedShapes was materialised with ToList because it is walked twice here; the
            // lazy iterator would otherwise search allItems again on each pass.
            foreach (DrawingItem connectedShape in connectedShapes)
            {
                AddShapeToRefresh(connectedShape, shapesToRefresh);
            }

            // 3) 버터플라이처럼 pipe size 삼항 조건을 쓰는 shape만
            //    shape에 연결된 다른 pipe도 추가 갱신 대상
            foreach (DrawingItem connectedShape in connectedShapes)
            {
                // Only shapes that IsPipeSizeDependentShape accepts pull in their other pipes.
                // Example: a changed pipe between a dependent shape V and a plain shape T redraws
                // V and T, then the changed pipe plus every other pipe ending at V, but none of
                // T's other pipes.
                if (!IsPipeSizeDependentShape(connectedShape))
                {
                    continue;
                }

                string connectedShapeTag = GetData(connectedShape, 2);

                foreach (DrawingItem otherPipe in
                    GetPipesConnectedToShape(allItems, connectedShapeTag))
                {
                    // The changed pipe is found again here and offered a second time.
                    AddPipeToRefresh(otherPipe, pipesToRefresh);
                }
            }

            // 4) shape 먼저 갱신
            foreach (DrawingItem shape in shapesToRefresh.Values)
            {
                // Shapes go first; refreshConnectedPipes is false because the pipes to redraw are
                // already listed in pipesToRefresh.
                RefreshShape3D(
                    allItems,
                    shape,
                    refreshConnectedPipes: false,
                    refreshRelatedCollisionStatus: true);

                RefreshOpenItemWindow(shape);
            }

            // 5) pipe 갱신
            foreach (DrawingItem pipe in pipesToRefresh.Values)
            {
                // refreshConnectedShapes is false so the shapes redrawn above are not drawn again
                // per pipe.
                RefreshConnector3D(
                    allItems,
                    pipe,
                    refreshConnectedShapes: false,
                    refreshRelatedCollisionStatus: true,
                    forcePipeUpdate: false);

                RefreshOpenItemWindow(pipe);
            }
        }
        /// <summary>
        /// Yields at most two shapes, lazily while the caller enumerates: first the one matching
        /// the pipe's start tag (entry 381), then the one matching the end tag (entry 382). Blank
        /// and "&lt;empty&gt;" tags are skipped, and a tag with no matching shape yields nothing.
        /// </summary>
        private static IEnumerable<DrawingItem> GetShapesConnectedToPipe(
            List<DrawingItem> allItems,
            DrawingItem pipe)
        {
            string startShapeTag = GetData(pipe, 381);
            string endShapeTag = GetData(pipe, 382);

            string[] shapeTags =
            {
                startShapeTag,
                endShapeTag
            };

            foreach (string shapeTag in shapeTags)
            {
                if (string.IsNullOrWhiteSpace(shapeTag) ||
                    shapeTag == "<empty>")
                {
                    continue;
                }

                // The first shape-typed item whose index-2 value equals the tag, ignoring case,
                // wins; later items with the same tag are not returned.
                DrawingItem shape =
                    allItems.FirstOrDefault(x =>
                        IsShapeItem(x) &&
                        string.Equals(
                            GetData(x, 2),
                            shapeTag,
                            StringComparison.OrdinalIgnoreCase));

                if (shape != null)
                {
                    yield return shape;
                }
            }
        }

        /// <summary>
        /// Lazily yields every connector whose start (381) or end (382) tag equals shapeTag
        /// ignoring case. A blank or "&lt;empty&gt;" shapeTag yields nothing, so pipe ends stored
        /// as "&lt;empty&gt;" are not treated as joined to one another.
        /// </summary>
        private static IEnumerable<DrawingItem> GetPipesConnectedToShape(
            List<DrawingItem> allItems,
            string shapeTag)
        {
            if (string.IsNullOrWhiteSpace(shapeTag))
            {
                yield break;
            }

            if (shapeTag == "<empty>")
            {
                yield break;
            }

            foreach (DrawingItem item in allItems)
            {
                if (!IsConnectorItem(item))
                {
                    continue;
                }

                string startTag = GetData(item, 381);
                string endTag = GetData(item, 382);

                if (string.Equals(startTag, shapeTag, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(endTag, shapeTag, StringComparison.OrdinalIgnoreCase))
                {
                    // A pipe with both ends on this shape is yielded once, since either comparison
                    // is enough.
                    yield return item;
                }
            }
        }
      
        /// <summary>
        /// 같은 zone으로 열려 있는 창에서 "{type 4글자}RefreshFromData" 메서드를 찾아
        /// 해당 item으로 다시 갱신한다.
        /// </summary>
        private static void RefreshOpenItemWindow(DrawingItem item)
        {
            // At least three Data entries are needed; entry 0 is the zone and entry 1 the type.
            if (item?.Data == null || item.Data.Count <= 2)
            {
                return;
            }

            string zone = item.Data[0]?.Trim() ?? "";
            string type = item.Data.Count > 1
                ? item.Data[1]?.Trim() ?? ""
                : "";

            if (string.IsNullOrWhiteSpace(zone) || string.IsNullOrWhiteSpace(type))
            {
                return;
            }

            // Example: type "PRLI-10" is cut to "PRLI" and lowercased to "prli", giving the method
            // name "prliRefreshFromData"; a type shorter than four characters is used whole.
            if (type.Length > 4)
            {
                type = type.Substring(0, 4);
            }

            type = type.ToLowerInvariant();

            string refreshMethodName =
                $"{type}RefreshFromData";

            // Instance methods of any visibility are found, so a window's handler may be private.
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;

            // Every open application window is checked; a candidate is one whose Tag is a
            // DrawingItem with entry 0 equal to the zone ignoring case (the window's value is not
            // trimmed).
            foreach (Window openedWindow in Application.Current.Windows)
            {
                var tag = openedWindow.Tag as DrawingItem;

                if (tag == null ||
                    tag.Data == null ||
                    tag.Data.Count == 0)
                {
                    continue;
                }

                if (!string.Equals(
                    tag.Data[0],
                    zone,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A window without a method of that name gets null and is skipped; otherwise the
                // method is invoked with the item as its single argument.
                var method =
                    openedWindow.GetType()
                        .GetMethod(refreshMethodName, flags);

                method?.Invoke(
                    openedWindow,
                    new object[] { item });
            }
        }
    }
}
