/*
 * Helpers for an axis-only pipe router, plus the code that stores route results on a pipe item.
 * BuildCompactAabbGraphAxisSource picks the obstacle boxes that matter between start and goal.
 * BuildAabbGraphAxisValues and AddAabbGraphApproachAxisValues turn those boxes and the end
 * directions into sorted x, y and z candidate lists. Graph states hold indices into those lists;
 * EnumerateAabbGraphNeighbors steps along one axis at a time, IsAabbGraphSegmentClear tests each
 * step against padded boxes, and ReconstructAabbGraphPath turns a came-from map back into points.
 * The save methods write JSON route data into fixed slots of pipe.Data, and SavePipeFail resets
 * those slots when routing fails.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;


namespace OBLELIX.Helpers
{
    public static partial class Connector3DRenderer
    {
        /// <summary>
        /// Calls TangentLen for a quarter-turn elbow at radius outerDiameter * ElbowRadiusFactor
        /// and counts it twice, once for each bend that bounds the straight, then adds an extra
        /// straight scaled by the outer diameter.
        /// </summary>
        private static float GetAabbGraphBendToBendCornerMin(float outerDiameter)
        {
            return TangentLen(outerDiameter * ElbowRadiusFactor, (float)(Math.PI / 2)) * 2f + outerDiameter * BendToBendExtraStraightODFactor;
        }
        /// <summary>
        /// Accepts the path only when every segment runs along a single axis and every straight
        /// next to a turn is long enough. It needs the bend-to-bend minimum when turns sit at both
        /// ends of the straight, and the end-to-bend minimum when only the first or last straight
        /// turns. incomingDir and outgoingDir decide whether the first and last straights count as
        /// turning at the path ends. On failure, reason names the rule and the segment index.
        /// </summary>
        private static bool IsAabbGraphPathMinStraightOk(
                    List<SharpDX.Vector3> path,
                    float outerDiameter,
                    float routeGrid,
                    SharpDX.Vector3? incomingDir,
                    SharpDX.Vector3? outgoingDir,
                    out string reason)
        {
            reason = "";

            if (path == null || path.Count < 2)
            {
                reason = "empty path";
                return false;
            }

            // Every check below runs on the normalized path. The count is tested again because at
            // least two points are needed to form a segment.
            path = NormalizeCase3Candidate(path);

            if (path.Count < 2)
            {
                reason = "empty normalized path";
                return false;
            }

            // axisTol never falls below CaseAxisTolMin and grows with the diameter. It serves both
            // as the tolerance for single-axis segments and as slack in the length test.
            float axisTol = MathF.Max(CaseAxisTolMin, outerDiameter * CaseAxisTolODFactor);

            float endToBendMin = GetAabbGraphEndToBendCornerMin(outerDiameter);
            float bendToBendMin = GetAabbGraphBendToBendCornerMin(outerDiameter);

            List<SharpDX.Vector3> dirs = new();
            List<float> lens = new();

            // 직각 구간을 가진 두개의 연속되는 직선이 지나치게 짧지 않도록 하는 최소 길이 검사
            
            for (int i = 0; i < path.Count - 1; i++)
            {
                var a = path[i];
                var b = path[i + 1];

                // A segment that leaves its axis by more than axisTol rejects the whole path. d is
                // its direction, and lens gets its length along that axis.
                if (!TryGetSingleAxisDirection(a, b, axisTol, out var d))
                {
                    reason = $"non-axis segment i={i}";
                    return false;
                }

                dirs.Add(d);
                lens.Add(AxisSegmentLength(a, b));
            }

            SharpDX.Vector3? inDir = null;
            if (incomingDir.HasValue)
            {
                var v = SnapToMajorAxis(incomingDir.Value);
                // A direction that snaps to zero is dropped, so that end of the path counts as
                // having no turn.
                if (v.LengthSquared() > 1e-12f) inDir = v;
            }

            SharpDX.Vector3? outDir = null;
            if (outgoingDir.HasValue)
            {
                var v = SnapToMajorAxis(outgoingDir.Value);
                if (v.LengthSquared() > 1e-12f) outDir = v;
            }

            for (int i = 0; i < dirs.Count; i++)
            {
                bool prevTurn;
                bool nextTurn;

                // 첫 직선이 end point 직후에서 바로 꺾이는지 검사
                if (i == 0)
                {
                    // With unit axis directions, a right-angle turn gives a dot of 0 and a
                    // reversal gives -1. Both fall below 0.99 and count as a turn; only the same
                    // direction does not.
                    prevTurn = inDir.HasValue &&
                               SharpDX.Vector3.Dot(inDir.Value, dirs[i]) < 0.99f;
                }
                else
                {
                    prevTurn = SharpDX.Vector3.Dot(dirs[i - 1], dirs[i]) < 0.99f;
                }

                // 마지막 직선이 end point 직전에서 바로 꺾이는지 검사
                if (i == dirs.Count - 1)
                {
                    // When outgoingDir is absent, the last straight never counts as turning into
                    // the end point.
                    nextTurn = outDir.HasValue &&
                               SharpDX.Vector3.Dot(dirs[i], outDir.Value) < 0.99f;
                }
                else
                {
                    nextTurn = SharpDX.Vector3.Dot(dirs[i], dirs[i + 1]) < 0.99f;
                }

                float requiredMin = 0f;
                string kind = "";

                // 양쪽 모두 90도 코너 근처인 경우
                if (prevTurn && nextTurn)
                {
                    // A straight with turns on both sides takes the bend-to-bend minimum, even
                    // when it is the first or last one.
                    requiredMin = bendToBendMin;
                    kind = "bend-to-bend";
                }
                // 시작점이나 끝점 근처에서 바로 코너를 도는 경우
                else if ((i == 0 && nextTurn) || (i == dirs.Count - 1 && prevTurn))
                {
                    requiredMin = endToBendMin;
                    kind = "end-to-bend";
                }

                // axisTol lets a straight fall short by that amount. With a minimum of 10 and an
                // axisTol of 0.5, a length of 9.6 passes (10.1 is not below 10) and 9.4 fails (9.9
                // is below 10).
                if (requiredMin > 0f && lens[i] + axisTol < requiredMin)
                {
                    reason = $"{kind} straight too short. " +
                             $"i={i}, len={lens[i]:0.####}, required={requiredMin:0.####}";
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Axis 0 reads X, 1 reads Y, and any other value reads Z.
        /// </summary>
        private static float GetCoord(SharpDX.Vector3 p, int axis)
            => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;

        /// <summary>
        /// SharpDX.Vector3 is a struct, so this changes a copy and returns it. Callers must use the
        /// return value.
        /// </summary>
        private static SharpDX.Vector3 SetCoord(SharpDX.Vector3 p, int axis, float value)
        {
            if (axis == 0) p.X = value;
            else if (axis == 1) p.Y = value;
            else p.Z = value;
            return p;
        }
        /// <summary>
        /// Traces all six axis-order staircase routes from start to goal and collects every
        /// obstacle that a padded leg overlaps. When fewer than four are found, it adds up to
        /// twelve of the boxes whose centres lie nearest the start-goal box. When more than
        /// AabbGraphMaxAxisBlockers are found, it keeps only the nearest ones. A null or empty
        /// obstacle list gives an empty result.
        /// </summary>
        private static List<Shape3DRenderer.AabbBox> BuildCompactAabbGraphAxisSource(
                    SharpDX.Vector3 start,
                    SharpDX.Vector3 goal,
                    List<Shape3DRenderer.AabbBox> obstacles,
                    float outerDiameter,
                    float routeGrid,
                    string debugLabel = "")
        {
            List<Shape3DRenderer.AabbBox> result = new();

            if (obstacles == null || obstacles.Count == 0)
            {
                return result;
            }

            // Holds obstacle indices, so a box hit by several routes, or by both the route pass
            // and the nearest pass, is added once.
            var seen = new HashSet<int>();

            // XYZ / XZY / YXZ / YZX / ZXY / ZYX candidate route의 블로커.
            AddBlockersOnSeedRoute(start, goal, new[] { 0, 1, 2 }, AddBlockersOnStraightSegment);
            AddBlockersOnSeedRoute(start, goal, new[] { 0, 2, 1 }, AddBlockersOnStraightSegment);
            AddBlockersOnSeedRoute(start, goal, new[] { 1, 0, 2 }, AddBlockersOnStraightSegment);
            AddBlockersOnSeedRoute(start, goal, new[] { 1, 2, 0 }, AddBlockersOnStraightSegment);
            AddBlockersOnSeedRoute(start, goal, new[] { 2, 0, 1 }, AddBlockersOnStraightSegment);
            AddBlockersOnSeedRoute(start, goal, new[] { 2, 1, 0 }, AddBlockersOnStraightSegment);

            // 경로와 가까운 장애물 보강.
            if (result.Count < 4)
            {
                foreach (var hit in obstacles
                    .Select((aabb, index) => new
                    {
                        Aabb = aabb,
                        Index = index,
                        Score = DistanceAabbCenterToSegmentBox(aabb, start, goal)
                    })
                    .OrderBy(x => x.Score)
                    .Take(Math.Min(12, obstacles.Count)))
                {
                    AddObstacle(hit.Index);
                }
            }

            if (result.Count > AabbGraphMaxAxisBlockers)
            {
                // After trimming, the list is ordered by distance instead of by discovery order.
                result = result
                    .OrderBy(aabb => DistanceAabbCenterToSegmentBox(aabb, start, goal))
                    .Take(AabbGraphMaxAxisBlockers)
                    .ToList();
            }

            DbgAabbGraph(
                debugLabel,
                $"AABB GRAPH AXIS SOURCE compact={result.Count}, " +
                $"obstacles={obstacles.Count}, start={V3(start)}, goal={V3(goal)}");

            return result;

            // An obstacle blocks a seed leg when the leg's tube box, widened by the axis-line
            // clearance, overlaps it.
            void AddBlockersOnStraightSegment(SharpDX.Vector3 a, SharpDX.Vector3 b)
            {
                // The padding is the same clearance the axis candidate lines use. A zero-length
                // leg, where start and goal share that coordinate, still tests a padded cube
                // around its point.
                float pad = GetAabbGraphAxisObstacleOffset(outerDiameter, routeGrid);
                var min = SharpDX.Vector3.Min(a, b) - new SharpDX.Vector3(pad);
                var max = SharpDX.Vector3.Max(a, b) + new SharpDX.Vector3(pad);
                for (int i = 0; i < obstacles.Count; i++)
                {
                    var o = obstacles[i];
                    // The comparisons are strict, so a box that only touches the padded leg is not
                    // counted.
                    if (min.X < o.Max.X && max.X > o.Min.X &&
                        min.Y < o.Max.Y && max.Y > o.Min.Y &&
                        min.Z < o.Max.Z && max.Z > o.Min.Z)
                        AddObstacle(i);
                }
            }

            void AddObstacle(int index)
            {
                // HashSet.Add returns false for an index that is already present, which skips the
                // duplicate.
                if (seen.Add(index))
                    result.Add(obstacles[index]);
            }
        }

        /// <summary>
        /// Moves a cursor from start to goal one axis at a time, in the given order, so the three
        /// legs form an L-shaped staircase. For start (0,0,0), goal (5,3,0) and order {1,0,2}, the
        /// legs are (0,0,0)→(0,3,0), (0,3,0)→(5,3,0), and a zero-length leg at (5,3,0).
        /// </summary>
        private static void AddBlockersOnSeedRoute(
                    SharpDX.Vector3 start,
                    SharpDX.Vector3 goal,
                    int[] order,
                    Action<SharpDX.Vector3, SharpDX.Vector3> addBlockersOnSegment)
        {
            SharpDX.Vector3 cursor = start;

            foreach (int axis in order)
            {
                SharpDX.Vector3 next = cursor;

                if (axis == 0) next.X = goal.X;
                else if (axis == 1) next.Y = goal.Y;
                else next.Z = goal.Z;

                addBlockersOnSegment(cursor, next);
                cursor = next;
            }
        }

        /// <summary>
        /// Returns the squared distance from the box centre to the axis-aligned box spanned by
        /// start and goal, and 0 when the centre lies inside it. The value is squared, so it is fit
        /// only for ordering. A centre (7,1,0) against start (0,0,0) and goal (5,3,0) gives dx=2,
        /// dy=0, dz=0, and so 4.
        /// </summary>
        private static float DistanceAabbCenterToSegmentBox(
                    Shape3DRenderer.AabbBox aabb,
                    SharpDX.Vector3 start,
                    SharpDX.Vector3 goal)
        {
            var c = (aabb.Min + aabb.Max) * 0.5f;
            var segMin = new SharpDX.Vector3(
                MathF.Min(start.X, goal.X),
                MathF.Min(start.Y, goal.Y),
                MathF.Min(start.Z, goal.Z));

            var segMax = new SharpDX.Vector3(
                MathF.Max(start.X, goal.X),
                MathF.Max(start.Y, goal.Y),
                MathF.Max(start.Z, goal.Z));

            float dx = c.X < segMin.X ? segMin.X - c.X :
                       c.X > segMax.X ? c.X - segMax.X : 0f;

            float dy = c.Y < segMin.Y ? segMin.Y - c.Y :
                       c.Y > segMax.Y ? c.Y - segMax.Y : 0f;

            float dz = c.Z < segMin.Z ? segMin.Z - c.Z :
                       c.Z > segMax.Z ? c.Z - segMax.Z : 0f;

            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Adds a coordinate one elbow offset out from start along its snapped direction, and one
        /// offset back from goal against its direction. This gives the graph a point where the pipe
        /// can run straight before its first turn and after its last. With start.X=1000, direction
        /// +X and an offset of 250, it adds x=1250. With goal.X=3000 and direction +X, it adds
        /// 2750.
        /// </summary>
        private static void AddAabbGraphApproachAxisValues(
                    List<float> xs,
                    List<float> ys,
                    List<float> zs,
                    SharpDX.Vector3 start,
                    SharpDX.Vector3 goal,
                    SharpDX.Vector3? preferredStartDir,
                    SharpDX.Vector3? preferredGoalDir,
                    float outerDiameter,
                    float routeGrid)
        {
            float elbowOffset =
                TangentLen(outerDiameter * ElbowRadiusFactor, (float)(Math.PI / 2)) +
                outerDiameter * CaseEndExtraODFactor;

            // The offset never falls below twice the outer diameter.
            elbowOffset = MathF.Max(elbowOffset, outerDiameter * 2f);

            if (preferredStartDir.HasValue)
            {
                var d = SnapToMajorAxis(preferredStartDir.Value);

                if (MathF.Abs(d.X) > 0.5f) AddAxisCandidate(xs, start.X + d.X * elbowOffset);
                if (MathF.Abs(d.Y) > 0.5f) AddAxisCandidate(ys, start.Y + d.Y * elbowOffset);
                if (MathF.Abs(d.Z) > 0.5f) AddAxisCandidate(zs, start.Z + d.Z * elbowOffset);
            }

            if (preferredGoalDir.HasValue)
            {
                var d = SnapToMajorAxis(preferredGoalDir.Value);

                if (MathF.Abs(d.X) > 0.5f) AddAxisCandidate(xs, goal.X - d.X * elbowOffset);
                if (MathF.Abs(d.Y) > 0.5f) AddAxisCandidate(ys, goal.Y - d.Y * elbowOffset);
                if (MathF.Abs(d.Z) > 0.5f) AddAxisCandidate(zs, goal.Z - d.Z * elbowOffset);
            }

            // Graph states store indices into these lists, so all sorting must finish before any
            // state is built. A later sort would move the points those indices mean.
            xs.Sort();
            ys.Sort();
            zs.Sort();
        }
        /// <summary>
        /// Returns the signed unit axis of the largest component, or zero for a near-zero input.
        /// Ties go to X, then Y. (0.6,-0.8,0) becomes (0,-1,0).
        /// </summary>
        private static SharpDX.Vector3 SnapToMajorAxis(SharpDX.Vector3 v)
        {
            if (v.LengthSquared() <= 1e-12f)
                return SharpDX.Vector3.Zero;

            v = SafeNorm(v);

            float ax = MathF.Abs(v.X);
            float ay = MathF.Abs(v.Y);
            float az = MathF.Abs(v.Z);

            if (ax >= ay && ax >= az)
                return new SharpDX.Vector3(MathF.Sign(v.X), 0f, 0f);

            if (ay >= ax && ay >= az)
                return new SharpDX.Vector3(0f, MathF.Sign(v.Y), 0f);

            return new SharpDX.Vector3(0f, 0f, MathF.Sign(v.Z));
        }

        private static float GetAabbGraphAxisObstacleOffset(float outerDiameter, float routeGrid)
        {
            // routeGrid aligns endpoint / bend marking; it does not set obstacle clearance.
            float r = outerDiameter * 0.5f;
            float c = MathF.Max(AabbGraphExtraClearanceMin, outerDiameter * AabbGraphExtraClearanceODFactor);
            // The offset is the pipe radius plus an extra clearance of at least
            // AabbGraphExtraClearanceMin. With a diameter of 100 and a clearance term of 20, it is
            // 70.
            float offset = r + c;
            return offset;
        }

        /// <summary>
        /// AABB를 유지한 채 축별 x/y/z 후보 좌표값을 만든다.
        ///
        /// 이 방식은 대각선 그래프로 바꾸지 않고,
        /// X / Y / Z 축에서만 분리된 장애물의 앞뒤 라인을 후보로 넣어준다.
        /// </summary>
        private static List<float> BuildAabbGraphAxisValues(
            float startValue,
            float goalValue,
            List<Shape3DRenderer.AabbBox> obstacles,
            int axis,
            float outerDiameter,
            float routeGrid)
        {
            // The list always holds start and goal, plus one line below and one line above each
            // obstacle on this axis, set out by the clearance offset. Near-equal values are
            // merged, and the list is returned sorted ascending.
            var set = new List<float>();

            AddAxisCandidate(set, startValue);
            AddAxisCandidate(set, goalValue);

            float obstacleClearance = GetAabbGraphAxisObstacleOffset(outerDiameter, routeGrid);

            if (obstacles != null)
            {
                foreach (var aabb in obstacles)
                {
                    float minValue = axis == 0 ? aabb.Min.X : axis == 1 ? aabb.Min.Y : aabb.Min.Z;
                    float maxValue = axis == 0 ? aabb.Max.X : axis == 1 ? aabb.Max.Y : aabb.Max.Z;

                    AddAxisCandidate(set, minValue - obstacleClearance);
                    AddAxisCandidate(set, maxValue + obstacleClearance);
                }
            }

            set.Sort();
            return set;
        }

        /// <summary>
        /// A linear scan that skips any value within 0.0001 of one already present, so the first of
        /// two near-equal values wins.
        /// </summary>
        private static void AddAxisCandidate(List<float> values, float value)
        {
            foreach (float v in values)
            {
                if (Math.Abs(v - value) <= 0.0001f) return;
            }

            values.Add(value);
        }

        /// <summary>
        /// Returns the index of the closest value, or -1 when the list is empty or the closest
        /// value differs by more than 0.0001. On ties, the earliest index is kept.
        /// </summary>
        private static int FindAxisValueIndex(List<float> values, float value)
        {
            int best = -1;
            float bestDiff = float.MaxValue;

            for (int i = 0; i < values.Count; i++)
            {
                float diff = Math.Abs(values[i] - value);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }

            if (bestDiff <= 0.0001f) return best;

            return -1;
        }

        /// <summary>
        /// Yields, lazily, every other index on the same axis line, not just adjacent ones, so a
        /// single edge can cross many candidate lines. Only clear edges are yielded. The lists are
        /// sorted ascending, so the sign of the index change is also the sign of the movement.
        /// Moving from Ix=2 to ix=5 gives Dx=+1.
        /// </summary>
        private static IEnumerable<AabbGraphState> EnumerateAabbGraphNeighbors(
            AabbGraphState cur,
            List<float> xs,
            List<float> ys,
            List<float> zs,
            List<Shape3DRenderer.AabbBox> obstacles,
            float outerDiameter)
        {
            var curPos = ToAabbGraphPoint(cur, xs, ys, zs);

            // +X / -X 방향
            for (int ix = 0; ix < xs.Count; ix++)
            {
                if (ix == cur.Ix) continue;

                var next = new AabbGraphState(
                    ix,
                    cur.Iy,
                    cur.Iz,
                    (sbyte)Math.Sign(ix - cur.Ix),
                    0,
                    0);

                var nextPos = ToAabbGraphPoint(next, xs, ys, zs);

                if (IsAabbGraphSegmentClear(curPos, nextPos, obstacles, outerDiameter))
                    yield return next;
            }

            // +Y / -Y 방향
            for (int iy = 0; iy < ys.Count; iy++)
            {
                if (iy == cur.Iy) continue;

                var next = new AabbGraphState(
                    cur.Ix,
                    iy,
                    cur.Iz,
                    0,
                    (sbyte)Math.Sign(iy - cur.Iy),
                    0);

                var nextPos = ToAabbGraphPoint(next, xs, ys, zs);

                if (IsAabbGraphSegmentClear(curPos, nextPos, obstacles, outerDiameter))
                    yield return next;
            }

            // +Z / -Z 방향
            for (int iz = 0; iz < zs.Count; iz++)
            {
                if (iz == cur.Iz) continue;

                var next = new AabbGraphState(
                    cur.Ix,
                    cur.Iy,
                    iz,
                    0,
                    0,
                    (sbyte)Math.Sign(iz - cur.Iz));

                var nextPos = ToAabbGraphPoint(next, xs, ys, zs);

                if (IsAabbGraphSegmentClear(curPos, nextPos, obstacles, outerDiameter))
                    yield return next;
            }
        }

        /// <summary>
        /// 축별 그래프 edge가 장애물을 통과하는지 검사한다.
        ///
        /// 중요한 부분:
        /// - 배관 중심선과 장애물 AABB가 겹치면 안 된다.
        /// - 배관 중심선 구간을 outerDiameter / 2 만큼 키워서 검사한다.
        /// - 즉 AABBs는 그대로 쓰고, 비교할 때만 XY/YZ/XZ 방향으로 padding한다.
        /// </summary>
        private static bool IsAabbGraphSegmentClear(
            SharpDX.Vector3 from,
            SharpDX.Vector3 to,
            List<Shape3DRenderer.AabbBox> obstacles,
            float outerDiameter)
        {
            // A null or empty obstacle list, or a zero-length step, counts as clear without any
            // box test.
            if (obstacles == null || obstacles.Count == 0) return true;
            if ((to - from).LengthSquared() <= 1e-12f) return true;

            // The centreline box is padded by the pipe radius, and the obstacle boxes are used
            // unpadded.
            GetAxisAlignedSegmentAabbBounds(from, to, outerDiameter, out var segMin, out var segMax);

            foreach (var obs in obstacles)
            {
                if (AabbRangesOverlap(segMin, segMax, obs.Min, obs.Max))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Pads the box around the segment by the radius on every axis, including past both ends.
        /// The radius is at least 0.001, so a zero diameter still gives a thin box. From (0,0,0) to
        /// (10,0,0) with diameter 2, the result is min (-1,-1,-1) and max (11,1,1).
        /// </summary>
        private static void GetAxisAlignedSegmentAabbBounds(
            SharpDX.Vector3 from,
            SharpDX.Vector3 to,
            float diameter,
            out SharpDX.Vector3 min,
            out SharpDX.Vector3 max)
        {
            float r = MathF.Max(diameter * 0.5f, 0.001f);

            min = new SharpDX.Vector3(
                MathF.Min(from.X, to.X) - r,
                MathF.Min(from.Y, to.Y) - r,
                MathF.Min(from.Z, to.Z) - r);

            max = new SharpDX.Vector3(
                MathF.Max(from.X, to.X) + r,
                MathF.Max(from.Y, to.Y) + r,
                MathF.Max(from.Z, to.Z) + r);
        }
        /// <summary>
        /// The boxes overlap only when they cross by more than ContactEpsilon on all three axes.
        /// Faces that touch, or cross by less, count as separate. aMax.X=5.00001 against bMin.X=5
        /// gives no overlap.
        /// </summary>
        private static bool AabbRangesOverlap(
            SharpDX.Vector3 aMin,
            SharpDX.Vector3 aMax,
            SharpDX.Vector3 bMin,
            SharpDX.Vector3 bMax)
        {
            const float ContactEpsilon = 1e-05f;

            if (aMax.X <= bMin.X + ContactEpsilon || aMin.X >= bMax.X - ContactEpsilon) return false;
            if (aMax.Y <= bMin.Y + ContactEpsilon || aMin.Y >= bMax.Y - ContactEpsilon) return false;
            if (aMax.Z <= bMin.Z + ContactEpsilon || aMin.Z >= bMax.Z - ContactEpsilon) return false;

            return true;
        }

        private static bool HasAabbGraphDir(AabbGraphState s)
            => s.Dx != 0 || s.Dy != 0 || s.Dz != 0;

        /// <summary>
        /// The sbyte steps of -1, 0 or 1 become the components of the vector.
        /// </summary>
        private static SharpDX.Vector3 AabbGraphDirToVector(sbyte dx, sbyte dy, sbyte dz)
            => new SharpDX.Vector3(dx, dy, dz);

        private static SharpDX.Vector3 ToAabbGraphPoint(
            AabbGraphState s,
            List<float> xs,
            List<float> ys,
            List<float> zs)
        {
            // Indices must be valid for their lists; the List indexer throws for out-of-range
            // values.
            return new SharpDX.Vector3(xs[s.Ix], ys[s.Iy], zs[s.Iz]);
        }

        private static float GetAabbGraphHeuristic(SharpDX.Vector3 a, SharpDX.Vector3 b)
        {
            // 격자 축 이동만 하므로 Manhattan distance가 admissible에 가깝다.
            return MathF.Abs(a.X - b.X) + MathF.Abs(a.Y - b.Y) + MathF.Abs(a.Z - b.Z);
        }

        /// <summary>
        /// Follows came from goal back to the first state that has no predecessor, reverses the
        /// chain into start-to-goal order, and maps each state to its point. A goal with no entry
        /// gives a one-point path.
        /// </summary>
        private static List<SharpDX.Vector3> ReconstructAabbGraphPath(
            AabbGraphState goal,
            Dictionary<AabbGraphState, AabbGraphState> came,
            List<float> xs,
            List<float> ys,
            List<float> zs)
        {
            var states = new List<AabbGraphState> { goal };
            var cur = goal;

            while (came.TryGetValue(cur, out var prev))
            {
                cur = prev;
                states.Add(cur);
            }

            states.Reverse();

            var path = new List<SharpDX.Vector3>();
            foreach (var s in states)
                path.Add(ToAabbGraphPoint(s, xs, ys, zs));

            return path;
        }

        ///<summary>
        /// WayPoint Spool virtual body를 470-A* grid를 견디도록 단순 AABB가 아니라 line segment 형태로 넣음.
        /// </summary>
        private static void AddWayPointSpoolVirtualAabbs(
            List<Shape3DRenderer.AabbBox> bucket,
            List<Shape3DRenderer.WayPointSpool522Dto> spools,
            float outerDiameter)
        {
            // Each spool with both a side-0 and a side-1 flange adds obstacle boxes along a pipe
            // segment between the two flange points. The first flange found for each side is used.
            // Spools with no flange list, or missing a side, are skipped. A null bucket or empty
            // spool list adds nothing.
            if (bucket == null)
                return;

            if (spools == null || spools.Count == 0)
                return;

            foreach (var spool in spools)
            {
                if (spool?.flanges == null)
                    continue;

                var f0 = spool.flanges.FirstOrDefault(f => f.side == 0);
                var f1 = spool.flanges.FirstOrDefault(f => f.side == 1);

                if (f0 == null || f1 == null)
                    continue;

                var p0 = new SharpDX.Vector3((float)f0.x, (float)f0.y, (float)f0.z);
                var p1 = new SharpDX.Vector3((float)f1.x, (float)f1.y, (float)f1.z);

                // The count before the call lets the log report how many boxes
                // CollectPipeSegmentAabb added.
                int before = bucket.Count;

                CollectPipeSegmentAabb(bucket, p0, p1, outerDiameter);

                DbgWpAstar(
                    "WP-BLOCK",
                    $"wp{spool.wpNo} virtual body AABB obstacle " +
                    $"side0={V3(p0)}, side1={V3(p1)}, " +
                    $"added={bucket.Count - before}");
            }
        }

        /// <summary>
        /// Connector 전체 구간을 AABB 제한 그리드 기반 선분 그래프로 찾는다.
        ///
        /// 여기서 AABB는 제약 조건으로만 사용한다.
        /// 즉, X / Y / Z 축 후보 라인 위에 점을 만든 뒤,
        /// AABB와 배관 중심선을 겹치지 않도록 연결한다.
        /// </summary>
        private static bool TryAppendCoreRouteByAStar(
            List<SharpDX.Vector3> pipePath,
            SharpDX.Vector3 startStub,
            SharpDX.Vector3 startDir,
            SharpDX.Vector3 endStub,
            SharpDX.Vector3 endDir,
            List<SharpDX.Vector3> midPoints,
            List<Shape3DRenderer.AabbBox> astarAabbs,
            float routeGrid,
            float outerDiameter,
            float thickness,
            string debugLabel = "")
        {
            // Forwards every argument unchanged to the AABB graph router and returns its result.
            return TryAppendCoreRouteByAabbGraph(
                pipePath,
                startStub,
                startDir,
                endStub,
                endDir,
                midPoints,
                astarAabbs,
                routeGrid,
                outerDiameter,
                thickness,
                debugLabel);
        }

        /// <summary>
        /// 배관 기존 구조 안에 시작점 끝점 좌표를 저장하는 전용 메소드이다. 
        /// </summary>
        /// <param name="pipe"> 실제 배관 Connector 객체</param>
        private static void SaveStartEndFlangeData(
                    DrawingItem pipe,
                    SharpDX.Vector3 startPos,
                    SharpDX.Vector3 startDir,
                    SharpDX.Vector3 endPos,
                    SharpDX.Vector3 endDir,
                    string routeKind)
        {
            while (pipe.Data.Count <= Index519_StartEndPointForPipe) pipe.Data.Add("");

            // IsAxisAligned is true only when both end directions pass the 0.999 axis test.
            bool axisAligned =
                IsAxisAlignedDir(startDir, 0.999f) &&
                IsAxisAlignedDir(endDir, 0.999f);

            var meta = new SavedRouteMeta
            {
                StartPoint = new SavedVec3 { X = startPos.X, Y = startPos.Y, Z = startPos.Z },
                StartDir = new SavedVec3 { X = startDir.X, Y = startDir.Y, Z = startDir.Z },

                EndPoint = new SavedVec3 { X = endPos.X, Y = endPos.Y, Z = endPos.Z },
                EndDir = new SavedVec3 { X = endDir.X, Y = endDir.Y, Z = endDir.Z },

                RouteKind = routeKind,
                IsAxisAligned = axisAligned
            };

            // GetA returns a double, so it is cast to float. X and Z are multiplied by the Length
            // factor and Y by the Elevation factor, while directions are copied unscaled.
            float multiLength = (float)UnitSettingWindow.GetA("Length");
            float multiElevation = (float)UnitSettingWindow.GetA("Elevation");

            var mmMeta = new SavedRouteMeta
            {
                StartPoint = new SavedVec3
                {
                    X = startPos.X * multiLength,
                    Y = startPos.Y * multiElevation,
                    Z = startPos.Z * multiLength
                },
                StartDir = new SavedVec3 { X = startDir.X, Y = startDir.Y, Z = startDir.Z },

                EndPoint = new SavedVec3
                {
                    X = endPos.X * multiLength,
                    Y = endPos.Y * multiElevation,
                    Z = endPos.Z * multiLength
                },
                EndDir = new SavedVec3 { X = endDir.X, Y = endDir.Y, Z = endDir.Z },

                RouteKind = routeKind,
                IsAxisAligned = axisAligned
            };

            // Two JSON copies are kept: raw model coordinates in slot 519 and unit-scaled
            // coordinates in slot 509.
            pipe.Data[Index519_StartEndPointForPipe] = JsonSerializer.Serialize(meta);
            pipe.Data[Index509_StartEndPointForPipeInMm] = JsonSerializer.Serialize(mmMeta);
        }

        /// <summary>
        /// Reads the raw start and end meta from slot 519 and stores end Y minus start Y, as an
        /// invariant-culture string, in the elevation slot. It then writes that value times the
        /// Elevation factor to Data[15], or "-" when blank. A start Y of 2.5 and an end Y of 4.0
        /// store "1.5", and with a factor of 1000, Data[15] gets "1500". It returns early on a
        /// missing pipe or data list, blank or "&lt;empty&gt;" meta, or missing points. Parse
        /// errors are swallowed.
        /// </summary>
        private static void UpdatePipeElevation(DrawingItem pipe)
        {
            if (pipe == null || pipe.Data == null) return;

            while (pipe.Data.Count <= Index519_StartEndPointForPipe)
                pipe.Data.Add("");

            var meta = pipe.Data[Index519_StartEndPointForPipe];
            // "<empty>" is treated like a blank slot and leaves the elevation untouched.
            if (string.IsNullOrWhiteSpace(meta) || meta == "<empty>") return;

            try
            {
                var saved = JsonSerializer.Deserialize<SavedRouteMeta>(meta);
                if (saved?.StartPoint == null || saved.EndPoint == null) return;

                // Y축(Elevation)만 대상이므로 X/Z축의 스케일은 무시하고 오직 Y축만 계산
                double startY = saved.StartPoint.Y;
                double endY = saved.EndPoint.Y;
                double diffY = endY - startY;

                // 120.V배관.Elevation(배관의 높낮이)
                while (pipe.Data.Count <= Index120_Elevation) pipe.Data.Add("");
                // Data[15] below reads this value back from Data[120] and formats it with the
                // current culture.
                pipe.Data[Index120_Elevation] = diffY.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // 15.Elev
                pipe.Data[15] = CalculationHelper.ToBlank(pipe.Data[120]) ? "-" : (CalculationHelper.ToDouble(pipe.Data[120]) * UnitSettingWindow.GetA("Elevation")).ToString();
            }
            catch
            {
                // 파싱/형변환 실패 시 무시
            }
        }

        /// <summary>
        /// 실제 만들어진 배관 경로를 저장합니다.
        /// Data[521]는 후속 처리에서 사용할 중심선/연결점 정보입니다.
        /// </summary>
        private static void SavePipePath(
            DrawingItem pipe,
            List<RoutedPoint> routedPoints)
        {
            while (pipe.Data.Count <= Index535_SavedPipePathPoint) pipe.Data.Add("");

            // Only the positions of the routed points are saved, in their existing order.
            var path = new List<SavedPipePoint>();

            foreach (var p in routedPoints)
            {
                path.Add(new SavedPipePoint
                {
                    X = p.Pos.X,
                    Y = p.Pos.Y,
                    Z = p.Pos.Z
                });
            }

            // In this mm copy, every coordinate, Y included, is multiplied by the Length factor.
            float multiLength = (float)UnitSettingWindow.GetA("Length");

            var mmPath = new List<SavedPipePoint>();
            foreach (var p in routedPoints)
            {
                mmPath.Add(new SavedPipePoint
                {
                    X = p.Pos.X * multiLength,
                    Y = p.Pos.Y * multiLength,
                    Z = p.Pos.Z * multiLength
                });
            }

            pipe.Data[Index521_SavedPipePathPoint] = JsonSerializer.Serialize(path);
            pipe.Data[Index511_SavedPipePathPointInMm] = JsonSerializer.Serialize(mmPath);
        }

        /// <summary>
        /// Puts a pipe into the failed state. It empties the saved paths, removes the pipe's tag
        /// from both obstacle and bounds managers, clears the mm start-end record, and resets slot
        /// 317 and the error counter. It then stores a single segment record carrying the failure
        /// kind. CheckConnectorRenderingStatus runs last, after every slot is updated.
        /// </summary>
        private static void SavePipeFail(DrawingItem pipe, string kind = "fail")
        {
            while (pipe.Data.Count <= Index535_SavedPipePathPoint) pipe.Data.Add("");

            pipe.Data[Index521_SavedPipePathPoint] = "[]";
            pipe.Data[Index511_SavedPipePathPointInMm] = "[]";
            pipe.Data[Index535_SavedPipePathPoint] = "[]";

            // 실패했으므로 Obstacle/BoundBox도 정리
            string tag = pipe?.Data != null && pipe.Data.Count > 2 ? pipe.Data[2] : "";
            if (!string.IsNullOrWhiteSpace(tag))
            {
                Shape3DRenderer.ObstacleManager.RemoveTag(tag);
                Shape3DRenderer.ShapeBoundsManager.RemoveTag(tag);
            }

            pipe.Data[Index509_StartEndPointForPipeInMm] = "";

            pipe.Data[317] = "[]";

            pipe.Data[Index362_ErrorCounter] = "<empty>";

            var segments = new List<SavedPipeSegment>
            {
                new()
                {
                    SegNo = 0,
                    From = "",
                    To = "",
                    Kind = kind ?? "fail",
                    WpNo = null
                }
            };

            pipe.Data[Index513_SavedPipeSegment] = JsonSerializer.Serialize(segments);

            CheckConnectorRenderingStatus(pipe, false);
        }

        /// <summary>
        /// 250 3D Drawing Error Status에 입력될 에러코드가 가지는 색을 반한한다.
        /// </summary>
        /// <param name="code"></param>
        /// <returns>16진수 RGB 문자열</returns>
        internal static string GetPipeRenderingColor(string code)
        {
            // A null code becomes an empty string, and a missing settings map becomes an empty
            // one, so the lookup never sees null.
            code = (code ?? "").Trim();

            var errorMessages = OBLELIX.Models.AppSettings.ErrorMessages3D ?? new();

            if (errorMessages.TryGetValue(code, out var configured))
            {
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    // A configured value is a comma-separated list, and the trimmed fourth field
                    // is the colour. "a, b, c, #00FF00" gives "#00FF00".
                    var parts = configured
                        .Split(',')
                        .Select(x => x.Trim())
                        .ToArray();

                    if (parts.Length >= 4) return parts[3];
                }
            }

            // Unknown codes, blank entries, and entries with fewer than four fields fall back to
            // this default colour.
            return "#FF6565";
        }
    }
}
