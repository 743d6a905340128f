using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OBLELIX.Models;
using SharpDX;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// The fixed route patterns tried before the grid search (1a straight, 1b/1c U shapes, case 2
    /// patterns, case 3 axis orders) and the axis-line graph search itself.
    /// </summary>
    public static partial class Connector3DRenderer
    {
        #region Case 1
        /// <summary>
        /// Case 1a: the end lies straight ahead of the start along one axis and the two flanges
        /// face each other; one straight run joins them.
        /// </summary>
        private static bool TryCase1A_FacingStraightAligned(RouteSolveContext ctx, out List<Vector3> path)
        {
            path = new List<Vector3>();
            Vector3 d = ctx.EndPos - ctx.StartPos;
            float len = d.Length();
            if (len <= ctx.CaseAxisTol || !IsAxisAlignedDir(d, ctx.DirTolDot))
                return false;
            Vector3 n = d / len;
            Vector3 s = SafeNorm(ctx.StartDir), e = SafeNorm(ctx.EndDir);
            if (s.LengthSquared() > 1e-12f && Vector3.Dot(s, n) < ctx.DirTolDot)
                return false;
            if (e.LengthSquared() > 1e-12f && Vector3.Dot(-e, n) < ctx.DirTolDot)
                return false;

            var candidate = new List<Vector3> { ctx.StartPos, ctx.EndPos };
            if (!IsCasePolylineClearByAabb(candidate, ctx))
                return false;
            path = candidate;
            return true;
        }

        /// <summary>
        /// Case 1b: both flanges on one axis line, facing away from each other. The route leaves
        /// each flange by the required straight, steps sideways and crosses over: a U around the
        /// pair. Sideways axes are tried Y, Z, X, positive side first, at one and two offsets.
        /// </summary>
        private static bool TryCase1B_InlineFacingAwayUShape(RouteSolveContext ctx, out List<Vector3> path, out int candidateNo)
        {
            path = new List<Vector3>();
            candidateNo = 0;
            Vector3 s = SafeNorm(ctx.StartDir), e = SafeNorm(ctx.EndDir);
            Vector3 d = ctx.EndPos - ctx.StartPos;
            if (d.Length() <= ctx.CaseAxisTol || !IsAxisAlignedDir(d, ctx.DirTolDot))
                return false;
            Vector3 n = SafeNorm(d);
            if (Vector3.Dot(s, -n) < ctx.DirTolDot || Vector3.Dot(e, n) < ctx.DirTolDot)
                return false;

            Vector3 s1 = ctx.StartPos + s * ctx.RequiredStraight;
            Vector3 e1 = ctx.EndPos + e * ctx.RequiredStraight;
            var nodes = BuildRouteNodes(ctx);
            return TryPickValidCase2Candidate(ctx, nodes[0], nodes[^1],
                SideStepCandidates(n, s1, e1, ctx), out path, out candidateNo);
        }

        /// <summary>
        /// Case 1c: both flanges face the same way. The route rises from each flange to a common
        /// level the required straight beyond the farther one, then crosses at that level.
        /// </summary>
        private static bool TryCase1C_InlineSameDirectionUShape(RouteSolveContext ctx, out List<Vector3> path, out int candidateNo)
        {
            path = new List<Vector3>();
            candidateNo = 0;
            Vector3 s = SafeNorm(ctx.StartDir), e = SafeNorm(ctx.EndDir);
            if (!TryGetAxisUnitDir(s, out Vector3 su) || Vector3.Dot(s, e) < ctx.DirTolDot)
                return false;
            int axis = GetAxisIndexFromUnitDir(su);
            float sign = GetCoord(su, axis);
            float level = sign > 0
                ? MathF.Max(GetCoord(ctx.StartPos, axis), GetCoord(ctx.EndPos, axis)) + ctx.RequiredStraight
                : MathF.Min(GetCoord(ctx.StartPos, axis), GetCoord(ctx.EndPos, axis)) - ctx.RequiredStraight;

            var nodes = BuildRouteNodes(ctx);
            return TryPickValidCase2Candidate(ctx, nodes[0], nodes[^1], LevelCandidates(), out path, out candidateNo);

            IEnumerable<List<Vector3>> LevelCandidates()
            {
                for (int k = 0; k < 3; k++)
                {
                    float lv = level + sign * ctx.RouteGrid * k;
                    Vector3 s1 = SetCoord(ctx.StartPos, axis, lv);
                    Vector3 e1 = SetCoord(ctx.EndPos, axis, lv);
                    foreach (int[] order in BuildAllAxisOrders(s1, e1, ctx.CaseAxisTol))
                    {
                        var c = new List<Vector3> { ctx.StartPos };
                        AppendSegment(c, BuildAxisOrderPath(s1, e1, order, ctx.CaseAxisTol));
                        AppendSegment(c, new List<Vector3> { ctx.EndPos });
                        yield return c;
                    }
                }
            }
        }

        private static IEnumerable<List<Vector3>> SideStepCandidates(Vector3 lineDir, Vector3 s1, Vector3 e1, RouteSolveContext ctx)
        {
            int lineAxis = GetAxisIndexFromUnitDir(ToDominantAxisDir(lineDir));
            float step = MathF.Max(ctx.RequiredStraight, ctx.RouteGrid);
            foreach (int k in new[] { 1, 2 })
            {
                foreach (int axis in new[] { 1, 2, 0 })
                {
                    if (axis == lineAxis) continue;
                    foreach (float sign in new[] { 1f, -1f })
                    {
                        Vector3 off = SetCoord(Vector3.Zero, axis, sign * step * k);
                        yield return new List<Vector3> { ctx.StartPos, s1, s1 + off, e1 + off, e1, ctx.EndPos };
                    }
                }
            }
        }
        #endregion

        #region Case 2 and 3
        /// <summary>Case 2: the two-bend patterns A to G between the flanges, first valid one wins.</summary>
        private static bool TryCase2_ByPattern(RouteSolveContext ctx, out List<Vector3> path, out string kind)
        {
            var nodes = BuildRouteNodes(ctx);
            if (!TryBuildCase2PatternSegment(ctx, nodes[0], nodes[^1], out path, out kind))
            {
                path = new List<Vector3>();
                kind = "fail";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case 2g: like 2f, with the relief and bridge lines pushed further out, two to four grid
        /// cells beyond the required straight.
        /// </summary>
        private static bool TryBuildCase2G_Segment(
            RouteSolveContext ctx, RouteNode fromNode, RouteNode toNode,
            int sharedAxis, int startAxis, int endAxis, float sharedValue,
            float startA, float endA, float startB, float endB,
            int startDirSign, int endDirSign,
            out List<Vector3> segment, out int candidateNo)
        {
            segment = new List<Vector3>();
            candidateNo = 0;
            for (int k = 2; k <= 4; k++)
            {
                float reliefA = startA + startDirSign * (ctx.RequiredStraight + ctx.RouteGrid * k);
                float bridgeB = endB + endDirSign * (ctx.RequiredStraight + ctx.RouteGrid * k);
                if (TryBuildOrthogonalRectangleCandidate(ctx, fromNode, toNode, sharedAxis, startAxis, endAxis,
                        sharedValue, reliefA, bridgeB, out segment))
                {
                    candidateNo = k - 1;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case 3: out of each flange by the end straight (plus up to two grid cells), then every
        /// axis order between the two stub points; the shortest valid polyline (bends counted as
        /// one grid cell each) wins.
        /// </summary>
        private static bool TryCase3_OrthogonalGeneral(RouteSolveContext ctx, out List<Vector3> path)
        {
            path = new List<Vector3>();
            Vector3 s = SafeNorm(ctx.StartDir), e = SafeNorm(ctx.EndDir);
            if (s.LengthSquared() <= 1e-12f || e.LengthSquared() <= 1e-12f)
                return false;
            var nodes = BuildRouteNodes(ctx);
            float best = float.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                float stub = MathF.Max(ctx.EndStraightMin, ctx.RequiredStraight) + ctx.RouteGrid * k;
                Vector3 s1 = ctx.StartPos + s * stub, e1 = ctx.EndPos + e * stub;
                foreach (int[] order in BuildAllAxisOrders(s1, e1, ctx.CaseAxisTol))
                {
                    var candidate = new List<Vector3> { ctx.StartPos };
                    AppendSegment(candidate, BuildAxisOrderPath(s1, e1, order, ctx.CaseAxisTol));
                    AppendSegment(candidate, new List<Vector3> { ctx.EndPos });
                    if (!TryValidateCase3Polyline(ctx, nodes[0], nodes[^1], candidate))
                        continue;
                    candidate = NormalizeCase3Candidate(candidate);
                    float score = GetPolylineLength(candidate) + CountTurns(candidate, ctx.CaseAxisTol) * ctx.RouteGrid;
                    if (score < best)
                    {
                        best = score;
                        path = candidate;
                    }
                }
                if (path.Count >= 2)
                    return true;
            }
            return false;
        }
        #endregion

        #region Axis-line graph search
        /// <summary>
        /// Appends the core route from startStub to endStub (through midPoints) found on the graph
        /// of axis lines that pass the obstacles at a clearance. Moves never reverse, the first
        /// move never runs against startDir, and the stub is never entered moving away from the
        /// end flange. False when the search finds nothing within its node and time budget.
        /// </summary>
        private static bool TryAppendCoreRouteByAabbGraph(
            List<Vector3> pipePath,
            Vector3 startStub, Vector3 startDir,
            Vector3 endStub, Vector3 endDir,
            List<Vector3> midPoints,
            List<Shape3DRenderer.AabbBox> aabbs,
            float routeGrid, float outerDiameter, float thickness,
            string debugLabel = "")
        {
            var targets = new List<Vector3>(midPoints ?? new List<Vector3>()) { endStub };
            var core = new List<Vector3> { startStub };
            Vector3 from = startStub;
            Vector3 inDir = SnapToMajorAxis(startDir);
            for (int i = 0; i < targets.Count; i++)
            {
                Vector3 arrive = i == targets.Count - 1 ? SnapToMajorAxis(-endDir) : Vector3.Zero;
                if (!TrySolveAabbGraphLeg(from, inDir, targets[i], arrive, aabbs ?? new List<Shape3DRenderer.AabbBox>(),
                        routeGrid, outerDiameter, debugLabel, out List<Vector3> leg))
                {
                    DbgAabbGraph(debugLabel, $"AABB GRAPH FAIL from={V3(from)} to={V3(targets[i])}");
                    return false;
                }
                AppendSegment(core, leg);
                if (leg.Count >= 2)
                    inDir = SnapToMajorAxis(leg[^1] - leg[^2]);
                from = targets[i];
            }
            AppendSegment(pipePath, core);
            return true;
        }

        private static bool TrySolveAabbGraphLeg(
            Vector3 start, Vector3 startDir, Vector3 goal, Vector3 arriveDir,
            List<Shape3DRenderer.AabbBox> obstacles, float routeGrid, float outerDiameter,
            string debugLabel, out List<Vector3> leg)
        {
            leg = new List<Vector3> { start };
            if ((goal - start).LengthSquared() <= 1e-12f)
                return true;

            var source = UseCompactAabbGraphAxisCandidates
                ? BuildCompactAabbGraphAxisSource(start, goal, obstacles, outerDiameter, routeGrid, debugLabel)
                : new List<Shape3DRenderer.AabbBox>(obstacles);

            // The search runs on the blockers near the seed routes; a result that still crosses
            // another obstacle adds that obstacle and searches again.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                if (!TrySearchAabbGraphInStages(start, startDir, goal, arriveDir, source, routeGrid, outerDiameter, debugLabel, out List<Vector3> found))
                    return false;

                var missed = new List<Shape3DRenderer.AabbBox>();
                for (int i = 0; i + 1 < found.Count; i++)
                {
                    foreach (var o in obstacles)
                    {
                        if (!source.Contains(o) && !missed.Contains(o) &&
                            !IsAabbGraphSegmentClear(found[i], found[i + 1], new List<Shape3DRenderer.AabbBox> { o }, outerDiameter))
                            missed.Add(o);
                    }
                }
                if (missed.Count == 0)
                {
                    leg = found;
                    return true;
                }
                source.AddRange(missed);
            }
            return false;
        }

        /// <summary>
        /// The search in the stages the routing settings name: few-bend detours on a few axis
        /// lines first (detour lines in one plane, then in two), then a relaxed search whose route
        /// must still hold the minimum straights, then the full search, which a budget stop of the
        /// relaxed search skips.
        /// </summary>
        private static bool TrySearchAabbGraphInStages(
            Vector3 start, Vector3 startDir, Vector3 goal, Vector3 arriveDir,
            List<Shape3DRenderer.AabbBox> source, float routeGrid, float outerDiameter,
            string debugLabel, out List<Vector3> path)
        {
            if (AabbGraphUseFastCandidatePrecheck)
            {
                // One plane: the axis off the plane keeps only its start, goal and approach lines.
                for (int flatAxis = 0; flatAxis < 3; flatAxis++)
                {
                    if (TrySearchAabbGraph(start, startDir, goal, arriveDir, source, routeGrid, outerDiameter,
                            false, AabbGraphFastDetourValuesPerAxis, flatAxis, out path, out _))
                        return true;
                }
                if (AabbGraphUseTwoPlaneFastCandidatePrecheck &&
                    TrySearchAabbGraph(start, startDir, goal, arriveDir, source, routeGrid, outerDiameter,
                        false, AabbGraphFastDetourValuesPerAxis, -1, out path, out _))
                    return true;
            }

            if (AabbGraphUseRelaxedSearchFirst)
            {
                bool found = TrySearchAabbGraph(start, startDir, goal, arriveDir, source, routeGrid, outerDiameter,
                    true, int.MaxValue, -1, out path, out bool budgetStop);
                string reason = "";
                if (found && IsAabbGraphPathMinStraightOk(path, outerDiameter, routeGrid, startDir, arriveDir, out reason))
                    return true;
                DbgAabbGraph(debugLabel, $"AABB GRAPH RELAXED found={found}, budgetStop={budgetStop}, reason={reason}");
                if (budgetStop && AabbGraphSkipFallbackAfterBudgetStop)
                {
                    path = null;
                    return false;
                }
            }

            return TrySearchAabbGraph(start, startDir, goal, arriveDir, source, routeGrid, outerDiameter,
                false, int.MaxValue, -1, out path, out _);
        }

        /// <summary>
        /// One search over (axis line crossing, direction) states. A relaxed search holds no
        /// minimum straights, and its first move may run against startDir unless
        /// AabbGraphRelaxedSearchKeepsStartNoReverse. detourValues limits the obstacle lines of
        /// each axis to about that many, and flatAxis (0..2, -1 none) keeps none on that axis;
        /// every obstacle of source still blocks.
        /// </summary>
        private static bool TrySearchAabbGraph(
            Vector3 start, Vector3 startDir, Vector3 goal, Vector3 arriveDir,
            List<Shape3DRenderer.AabbBox> source, float routeGrid, float outerDiameter,
            bool relaxed, int detourValues, int flatAxis,
            out List<Vector3> path, out bool budgetStop)
        {
            path = null;
            budgetStop = false;
            // Each obstacle gives two lines per axis, so the lines come from the detourValues / 2
            // obstacles nearest the start-goal box.
            var lineSource = detourValues < int.MaxValue
                ? source.OrderBy(o => DistanceAabbCenterToSegmentBox(o, start, goal)).Take(detourValues / 2).ToList()
                : source;
            var xs = BuildAabbGraphAxisValues(start.X, goal.X, flatAxis == 0 ? null : lineSource, 0, outerDiameter, routeGrid);
            var ys = BuildAabbGraphAxisValues(start.Y, goal.Y, flatAxis == 1 ? null : lineSource, 1, outerDiameter, routeGrid);
            var zs = BuildAabbGraphAxisValues(start.Z, goal.Z, flatAxis == 2 ? null : lineSource, 2, outerDiameter, routeGrid);
            AddAabbGraphApproachAxisValues(xs, ys, zs, start, goal,
                startDir.LengthSquared() > 1e-12f ? startDir : null,
                arriveDir.LengthSquared() > 1e-12f ? arriveDir : null,
                outerDiameter, routeGrid);
            int sx = FindAxisValueIndex(xs, start.X), sy = FindAxisValueIndex(ys, start.Y), sz = FindAxisValueIndex(zs, start.Z);
            int gx = FindAxisValueIndex(xs, goal.X), gy = FindAxisValueIndex(ys, goal.Y), gz = FindAxisValueIndex(zs, goal.Z);
            if (sx < 0 || sy < 0 || sz < 0 || gx < 0 || gy < 0 || gz < 0)
                return false;

            // A bend costs the arc's two tangents plus one grid cell, so fewer bends win over
            // slightly shorter runs. A straight between two bends must hold both tangents, and the
            // last run before a bend at the goal the bend-to-bend minimum as well.
            float bendCost = TangentLen(outerDiameter * ElbowRadiusFactor, MathF.PI / 2f) * 2f + routeGrid;
            float bendToBendMin = GetAabbGraphBendToBendCornerMin(outerDiameter);
            float endToBendMin = GetAabbGraphEndToBendCornerMin(outerDiameter);
            Vector3 firstDir = relaxed && !AabbGraphRelaxedSearchKeepsStartNoReverse ? Vector3.Zero : startDir;
            var startState = new AabbGraphState(sx, sy, sz, (sbyte)MathF.Sign(firstDir.X), (sbyte)MathF.Sign(firstDir.Y), (sbyte)MathF.Sign(firstDir.Z));
            var open = new PriorityQueue<AabbGraphState, float>();
            var g = new Dictionary<AabbGraphState, float> { [startState] = 0f };
            // Length of the straight run that ends in each state; the run off the start stub has
            // the flange straight behind it and never limits the first bend.
            var run = new Dictionary<AabbGraphState, float> { [startState] = float.MaxValue };
            var came = new Dictionary<AabbGraphState, AabbGraphState>();
            var closed = new HashSet<AabbGraphState>();
            open.Enqueue(startState, GetAabbGraphHeuristic(start, goal));
            var clock = Stopwatch.StartNew();

            while (open.Count > 0)
            {
                if (closed.Count > AabbGraphMaxClosedNodes || open.Count > AabbGraphMaxOpenNodes ||
                    clock.ElapsedMilliseconds > AabbGraphMaxElapsedMs)
                {
                    budgetStop = true;
                    return false;
                }

                var cur = open.Dequeue();
                if (!closed.Add(cur))
                    continue;
                if (cur.Ix == gx && cur.Iy == gy && cur.Iz == gz)
                {
                    path = ReconstructAabbGraphPath(cur, came, xs, ys, zs);
                    PruneCollinearVectorPoints(path, 1e-5f);
                    return path.Count >= 2;
                }

                Vector3 curPos = ToAabbGraphPoint(cur, xs, ys, zs);
                Vector3 curDir = AabbGraphDirToVector(cur.Dx, cur.Dy, cur.Dz);
                foreach (var next in EnumerateAabbGraphNeighbors(cur, xs, ys, zs, source, outerDiameter))
                {
                    Vector3 dir = AabbGraphDirToVector(next.Dx, next.Dy, next.Dz);
                    if (HasAabbGraphDir(cur) && Vector3.Dot(dir, curDir) < -0.5f)
                        continue;
                    bool atGoal = next.Ix == gx && next.Iy == gy && next.Iz == gz;
                    if (atGoal && arriveDir.LengthSquared() > 1e-12f && Vector3.Dot(dir, arriveDir) < -0.5f)
                        continue;

                    Vector3 nextPos = ToAabbGraphPoint(next, xs, ys, zs);
                    float hop = (nextPos - curPos).Length();
                    bool turn = HasAabbGraphDir(cur) && Vector3.Dot(dir, curDir) < 0.99f;
                    if (!relaxed && turn && run[cur] + 1e-4f < bendToBendMin)
                        continue;
                    float nextRun = turn || !HasAabbGraphDir(cur) ? hop : MathF.Min(float.MaxValue, run[cur] + hop);
                    bool turnAtGoal = atGoal && arriveDir.LengthSquared() > 1e-12f && Vector3.Dot(dir, arriveDir) < 0.99f;
                    if (!relaxed && atGoal && nextRun + 1e-4f < (turnAtGoal ? bendToBendMin : endToBendMin) && (turn || turnAtGoal))
                        continue;
                    float cost = g[cur] + hop;
                    if (turn)
                        cost += bendCost;
                    if (turnAtGoal)
                        cost += bendCost;
                    if (closed.Contains(next) || (g.TryGetValue(next, out float known) && known <= cost))
                        continue;
                    g[next] = cost;
                    run[next] = nextRun;
                    came[next] = cur;
                    open.Enqueue(next, cost + GetAabbGraphHeuristic(nextPos, goal));
                }
            }
            return false;
        }
        #endregion
    }
}
