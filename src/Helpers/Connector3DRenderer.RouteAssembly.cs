/*
 * Builds and finishes routed pipe paths. TrySolvePipeThroughWayPointSpools walks from the start
 * flange through each waypoint spool to the end, one leg per gap. It collects tagged routed points
 * and saved segments, and feeds every solved leg back into private copies of the obstacle lists.
 * FinalizePipeRoute then removes duplicate points, prunes reversals and short needles, and saves
 * the path and segments. It rebuilds the selection and obstacle boxes, records crash tags, and
 * updates the pipe's rendering status. Other helpers read a pipe's waypoint rows from drawing
 * items, derive axis direction candidates and route kind names, and measure polylines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using SharpDX;
using Application = System.Windows.Application;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using SDXColor = SharpDX.Color;
using SDXVector3 = SharpDX.Vector3;

namespace OBLELIX.Helpers
{
    public static partial class Connector3DRenderer
    {
        /// <summary>
        /// Returns the axis directions to try for a stub, strongest component first. Without a stub
        /// the list holds one zero vector rather than being empty. A direction that normalizes to
        /// zero yields an empty list. Example: dir (0.8, 0.6, 0.05), if not treated as
        /// axis-aligned, normalizes to about (0.799, 0.599, 0.05), so the result is [(1,0,0),
        /// (0,1,0)] and Z is dropped.
        /// </summary>
        private static List<Vector3> GetAxisDirectionCandidatesForDiagonalRegularCase(Vector3 dir, bool useStub)
        {
            var result = new List<Vector3>();
            if (!useStub)
            {
                result.Add(Vector3.Zero);
                return result;
            }

            Vector3 n = SafeNorm(dir);
            // A zero-length direction has no usable axis, so no candidates are returned.
            if (n.LengthSquared() < 1e-12f)
                return result;

            // A direction already within the 0.999 axis tolerance gets exactly one candidate, its
            // dominant axis.
            if (IsAxisAlignedDir(n, 0.999f))
            {
                result.Add(ToDominantAxisDir(n));
                return result;
            }

            // Axis components large enough to be used, strongest first.
            var candidates = new List<(float Weight, Vector3 Axis)>();
            // Components under 0.1 are ignored, so there are at most three candidates, each
            // keeping the sign of its component.
            if (MathF.Abs(n.X) >= 0.1f)
                candidates.Add((MathF.Abs(n.X), new Vector3(MathF.Sign(n.X), 0, 0)));
            if (MathF.Abs(n.Y) >= 0.1f)
                candidates.Add((MathF.Abs(n.Y), new Vector3(0, MathF.Sign(n.Y), 0)));
            if (MathF.Abs(n.Z) >= 0.1f)
                candidates.Add((MathF.Abs(n.Z), new Vector3(0, 0, MathF.Sign(n.Z))));

            // OrderByDescending is a stable sort, so equal weights keep the X, Y, Z insertion
            // order.
            foreach (var candidate in candidates.OrderByDescending(x => x.Weight))
                result.Add(candidate.Axis);

            return result;
        }

        /// <summary>
        /// Snaps a direction to its largest signed axis. The &gt;= tests break ties in the order X,
        /// then Y, then Z: (0.6, -0.6, 0.5) gives (1,0,0). If the normalized vector is zero, the X
        /// branch wins and MathF.Sign(0) returns (0,0,0).
        /// </summary>
        private static Vector3 ToDominantAxisDir(Vector3 dir)
        {
            Vector3 n = SafeNorm(dir);
            float ax = MathF.Abs(n.X);
            float ay = MathF.Abs(n.Y);
            float az = MathF.Abs(n.Z);

            if (ax >= ay && ax >= az) return new Vector3(MathF.Sign(n.X), 0, 0);
            if (ay >= ax && ay >= az) return new Vector3(0, MathF.Sign(n.Y), 0);
            return new Vector3(0, 0, MathF.Sign(n.Z));
        }

        /// <summary>
        /// Converts a route kind to its "diag" form and keeps any trailing "crash" after the new
        /// suffix. Examples: "Case2Crash" becomes "case2diagcrash", "astardiag" stays unchanged,
        /// and a bare "crash" becomes "diagcrash".
        /// </summary>
        private static string ToDiagonalRegularKind(string kind)
        {
            string k = (kind ?? "").Trim().ToLowerInvariant();
            // Null, blank or "fail" input always maps to "fail", so a failed leg never gets a
            // diagonal kind.
            if (string.IsNullOrWhiteSpace(k) || k == "fail")
                return "fail";

            bool isCrash = k.EndsWith("crash", StringComparison.OrdinalIgnoreCase);
            if (isCrash)
                k = k.Substring(0, k.Length - "crash".Length);

            if (!k.EndsWith("diag", StringComparison.OrdinalIgnoreCase))
                k += "diag";

            return isCrash ? k + "crash" : k;
        }

        /// <summary>
        /// Sums the straight distances between consecutive points. For (0,0,0), (3,0,0), (3,4,0)
        /// the result is 3 + 4 = 7. A null path or one with fewer than two points gives 0.
        /// </summary>
        private static float GetPolylineLength(List<Vector3> path)
        {
            if (path == null || path.Count < 2) return 0f;
            float len = 0f;
            for (int i = 1; i < path.Count; i++)
                len += (path[i] - path[i - 1]).Length();
            return len;
        }

        /// <summary>
        /// Counts direction changes along a path. Segments no longer than tol are skipped without
        /// resetting the previous direction, so tiny jitter between two collinear runs adds no
        /// turn. A 90-degree bend counts one turn, and so does a full reversal.
        /// </summary>
        private static int CountTurns(List<Vector3> path, float tol)
        {
            if (path == null || path.Count < 3) return 0;
            int turns = 0;
            Vector3 prev = Vector3.Zero;
            bool hasPrev = false;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 d = path[i] - path[i - 1];
                if (d.LengthSquared() <= tol * tol) continue;
                Vector3 cur = SafeNorm(d);
                // A dot product below 0.999 means the direction changed by roughly 2.6 degrees or
                // more.
                if (hasPrev && Vector3.Dot(prev, cur) < 0.999f) turns++;
                prev = cur;
                hasPrev = true;
            }
            return turns;
        }

        /// <summary>
        /// Appends one leg's points to the shared routed list, tagging each with the leg's kind. A
        /// null or empty leg is ignored. routedPoints itself must not be null.
        /// </summary>
        private static void AppendRoutedSegment(List<RoutedPoint> routedPoints, List<Vector3> segmentPath, string kind)
        {
            if (segmentPath == null || segmentPath.Count == 0) return;
            int startIndex = 0;
            if (routedPoints.Count > 0)
            {
                // When a leg begins exactly where the previous leg ended, its first point is
                // skipped so the joint appears only once and keeps the earlier leg's kind.
                if ((routedPoints[^1].Pos - segmentPath[0]).LengthSquared() <= 1e-12f)
                    startIndex = 1;
            }

            for (int i = startIndex; i < segmentPath.Count; i++)
                routedPoints.Add(new RoutedPoint { Pos = segmentPath[i], Kind = kind });
        }

        /// <summary>
        /// Adds startPos only when the path is still empty. The stub point is then added unless it
        /// coincides with the current last point.
        /// </summary>
        private static void AppendStartStubSection(List<Vector3> pipePath, Vector3 startPos, Vector3 startStub)
        {
            // Regular pipes start from the existing/front stub flange.
            if (pipePath.Count == 0) pipePath.Add(startPos);

            Vector3 back = pipePath[pipePath.Count - 1];
            if ((startStub - back).LengthSquared() > 1e-12f)
                pipePath.Add(startStub);
        }

        /// <summary>
        /// Solves a pipe leg by leg: start to the first spool's side1, each spool's side0 to the
        /// next spool's side1, and the last side0 (or the start, if there are no usable spools) to
        /// the end. Any failed leg empties both output lists and returns false, leaving
        /// routeKindSummary as "fail". Legs solved earlier become obstacles for the legs after
        /// them.
        /// </summary>
        private static bool TrySolvePipeThroughWayPointSpools(
            Vector3 startPos,
            Vector3 startDir,
            Vector3 endPos,
            Vector3 endDir,
            List<Shape3DRenderer.WayPointSpool522Dto> spools,
            List<Shape3DRenderer.AabbBox> caseAabbs,
            List<Shape3DRenderer.AabbBox> astarAabbs,
            float routeGrid,
            float innerDiameter,
            float outerDiameter,
            float thickness,
            float requiredStubStraight,
            float requiredCase2Straight,
            out List<RoutedPoint> routedPoints,
            out List<SavedPipeSegment> routedSegments,
            out string routeKindSummary)
        {
            RouteNode current = new(startPos, SafeNorm(startDir), RouteNodeKind.Flange);

            // The obstacle lists are copied so that adding solved legs as obstacles does not
            // change the caller's lists.
            var workingCaseAabbs = caseAabbs != null ? new List<Shape3DRenderer.AabbBox>(caseAabbs) : new List<Shape3DRenderer.AabbBox>();
            var workingAstarAabbs = astarAabbs != null ? new List<Shape3DRenderer.AabbBox>(astarAabbs) : new List<Shape3DRenderer.AabbBox>();

            string from = "start";
            int segNo = 1;

            routedPoints = new List<RoutedPoint>();
            routedSegments = new List<SavedPipeSegment>();
            routeKindSummary = "fail";

            if (spools != null)
            {
                foreach (var spool in spools)
                {
                    // A spool without both a side 0 and a side 1 flange is skipped; the route goes
                    // straight from the current node to the next spool.
                    var side0 = spool.flanges.FirstOrDefault(f => f.side == 0);
                    var side1 = spool.flanges.FirstOrDefault(f => f.side == 1);
                    if (side0 == null || side1 == null) continue;

                    var side0Pos = new Vector3(side0.x, side0.y, side0.z);
                    var side0Dir = SafeNorm(new Vector3(side0.dx, side0.dy, side0.dz));
                    var side1Pos = new Vector3(side1.x, side1.y, side1.z);
                    var side1Dir = SafeNorm(new Vector3(side1.dx, side1.dy, side1.dz));

                    string toWpSide1 = $"{from} -> wp{spool.wpNo}_side1";
                    DbgWpAstar(
                        toWpSide1,
                        $"WP LEG CALL " +
                        $"currentPos={V3(current.Pos)}, " +
                        $"currentRawDir={(current.Dir.HasValue ? V3(current.Dir.Value) : "<null>")}, " +
                        $"resolvedStartDir={V3(ResolveLegDir(current, isStartNode: true))}, " +
                        $"side1Pos={V3(side1Pos)}, side1Dir={V3(side1Dir)}, " +
                        $"side0Pos={V3(side0Pos)}, side0Dir={V3(side0Dir)}");
                    // The third argument reports whether the current node carries a direction,
                    // alongside the direction resolved for it as a leg start.
                    if (!TrySolvePipeLeg(
                        current.Pos,
                        ResolveLegDir(current, isStartNode: true),
                        current.Dir.HasValue,
                        side1Pos,
                        side1Dir, true,
                        workingCaseAabbs,
                        workingAstarAabbs,
                        routeGrid,
                        innerDiameter,
                        outerDiameter,
                        thickness,
                        requiredStubStraight,
                        requiredCase2Straight,
                        out var legPath,
                        out string legKind,
                        $"{from} -> wp{spool.wpNo}_side1"))
                    {
                        routedPoints.Clear();
                        routedSegments.Clear();
                        return false;
                    }

                    DbgWpAstar(
                        $"{from} -> wp{spool.wpNo}_side1",
                        $"WP LEG RESULT kind={legKind}, path={PathText(legPath)}");

                    AppendRoutedSegment(routedPoints, legPath, legKind);
                    // segNo rises once per appended segment, so segments are numbered 1, 2, 3 and
                    // so on in route order.
                    routedSegments.Add(BuildSavedPipeSegment(segNo++, from, $"wp{spool.wpNo}_side1", legKind, spool.wpNo));

                    // The freshly solved leg is passed with the outer diameter and thickness into
                    // the working obstacle lists before the next leg is solved.
                    AddSolvedSegmentPathToWorkingObstacles(workingCaseAabbs, workingAstarAabbs, legPath, outerDiameter, thickness, $"{from} -> wp{spool.wpNo}_side1");

                    // Do not solve side0 -> side1 across the spool gap.
                    // Current segment ends at side1, and next segment starts at side0.
                    current = new RouteNode(side0Pos, side0Dir, RouteNodeKind.Flange);
                    // from becomes the label of the next leg's start, so segment names read "start
                    // -> wp1_side1", "wp1_side0 -> wp2_side1", and so on.
                    from = $"wp{spool.wpNo}_side0";
                }
            }

            // Final leg: last side0 -> end stub.
            var finalEnd = new RouteNode(endPos, SafeNorm(endDir), RouteNodeKind.Flange);
            string toEnd = $"{from} -> end";
            DbgWpAstar(
                toEnd,
                $"FINAL LEG CALL " +
                $"currentPos={V3(current.Pos)}, " +
                $"currentRawDir={(current.Dir.HasValue ? V3(current.Dir.Value) : "<null>")}, " +
                $"resolvedStartDir={V3(ResolveLegDir(current, isStartNode: true))}, " +
                $"endPos={V3(finalEnd.Pos)}, " +
                $"endRawDir={(finalEnd.Dir.HasValue ? V3(finalEnd.Dir.Value) : "<null>")}, " +
                $"resolvedEndDir={V3(ResolveLegDir(finalEnd, isStartNode: false))}");
            // Unlike the waypoint legs, the final leg resolves the end direction as an end node
            // and passes whether the end node carries a direction.
            if (!TrySolvePipeLeg(
                current.Pos,
                ResolveLegDir(current, isStartNode: true),
                current.Dir.HasValue,
                finalEnd.Pos,
                ResolveLegDir(finalEnd, isStartNode: false),
                finalEnd.Dir.HasValue,
                workingCaseAabbs,
                workingAstarAabbs,
                routeGrid,
                innerDiameter,
                outerDiameter,
                thickness,
                requiredStubStraight,
                requiredCase2Straight,
                out var finalPath,
                out string finalKind,
                $"{from} -> end"))
            {
                routedPoints.Clear();
                routedSegments.Clear();
                return false;
            }

            DbgWpAstar(
                $"{from} -> end",
                $"FINAL LEG RESULT kind={finalKind}, path={PathText(finalPath)}");

            AppendRoutedSegment(routedPoints, finalPath, finalKind);
            routedSegments.Add(BuildSavedPipeSegment(segNo++, from, "end", finalKind));

            // If every segment kind matches after trimming and lowercasing, the first segment's
            // kind is used as stored; otherwise the summary is "mixed". Example: "case1b" and
            // "Case1B" give "case1b", while "case1b" and "astar2" give "mixed".
            routeKindSummary = routedSegments.Count == 0
                ? "fail"
                : routedSegments.Select(x => (x.Kind ?? "").Trim().ToLowerInvariant()).Distinct().Count() == 1
                    ? routedSegments[0].Kind
                    : "mixed";

            // Success also requires at least two routed points, since a single point cannot form a
            // pipe.
            return routedPoints.Count >= 2;
        }

        /// <summary>
        /// Adds the end stub unless it repeats the last point. If endPos is still some distance
        /// away, AppendAxisAlignedToTarget continues the path to it using endDir.
        /// </summary>
        private static void AppendEndStubSection(List<Vector3> pipePath, Vector3 endStub, Vector3 endPos, Vector3 endDir)
        {
            if (pipePath.Count == 0)
            {
                pipePath.Add(endStub);
            }
            else if ((endStub - pipePath[pipePath.Count - 1]).LengthSquared() > 1e-12f)
            {
                pipePath.Add(endStub);
            }

            if ((endPos - pipePath[pipePath.Count - 1]).LengthSquared() > 1e-12f)
                AppendAxisAlignedToTarget(pipePath, endPos, endDir);
        }

        /// <summary>
        /// Same as AppendEndStubSection, except that endPos is joined to the stub by a single
        /// straight point with no axis-aligned steps.
        /// </summary>
        private static void AppendEndStubSectionDirect(List<Vector3> pipePath, Vector3 endStub, Vector3 endPos)
        {
            if (pipePath.Count == 0)
                pipePath.Add(endStub);
            else if ((endStub - pipePath[pipePath.Count - 1]).LengthSquared() > 1e-12f)
                pipePath.Add(endStub);

            if ((endPos - pipePath[pipePath.Count - 1]).LengthSquared() > 1e-12f)
                pipePath.Add(endPos);
        }

        /// <summary>
        /// Turns solved routed points into the pipe's saved state. A route with fewer than two
        /// points, before or after cleanup, is saved as "fail" and returns false.
        /// </summary>
        private static bool FinalizePipeRoute(
            DrawingItem pipe,
            List<RoutedPoint> routedPoints,
            List<SavedPipeSegment> routedSegments,
            Vector3 startPos, Vector3 startDir,
            Vector3 endPos, Vector3 endDir,
            float routeGrid,
            string routeKindSummary)
        {
            if (routedPoints == null || routedPoints.Count < 2)
            {
                SavePipeFail(pipe, "fail");
                return false;
            }

            // Walking backwards keeps the lower indices valid while points are removed. In each
            // run of coincident points the first one survives along with its kind.
            for (int i = routedPoints.Count - 2; i >= 0; i--)
            {
                if ((routedPoints[i + 1].Pos - routedPoints[i].Pos).LengthSquared() <= 1e-12f)
                    routedPoints.RemoveAt(i + 1);
            }

            // Pruning is skipped only when every point is a non-crash "case2b" kind.
            bool hasPureCase2b = routedPoints.All(p =>
            {
                string k = (p.Kind ?? "").Trim();
                return !k.EndsWith("crash", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NormalizeRouteKindForStatus(k), "case2b", StringComparison.OrdinalIgnoreCase);
            });
            // Any case1b/1c, case2b/e/f/g, case3, astar or crash kind protects the two stub-end
            // points from pruning.
            bool hasCase2Like = routedPoints.Any(p =>
            {
                string k = (p.Kind ?? "").Trim();
                string n = NormalizeRouteKindForStatus(k);
                return n == "case1b"
                    || n == "case1c"
                    || n == "case2b"
                    || n == "case2e"
                    || n == "case2f"
                    || n == "case2g"
                    || n == "case3"
                    || n == "astar1"
                    || n == "astar2"
                    || n == "astar3"
                    || n == "astardiag"
                    || k.EndsWith("crash", StringComparison.OrdinalIgnoreCase);
            });
            if (!hasPureCase2b)
                PruneRoutedPoints180AndNeedles(routedPoints, routeGrid, protectStubEnds: hasCase2Like);

            // Pruning can remove points, so the two-point minimum is checked again.
            if (routedPoints.Count < 2)
            {
                SavePipeFail(pipe, "fail");
                return false;
            }

            var path = routedPoints.Select(x => x.Pos).ToList();
            // The path and segments are saved first. ApplyPipePathState then rebuilds the boxes
            // and crash tags, and its crash result feeds the status check.
            SavePipePath(pipe, routedPoints);
            SavePipeSegments513(pipe, routedSegments);

            bool hasAabbCrash = ApplyPipePathState(
                pipe, path, startPos, startDir, endPos, endDir);

            CheckConnectorRenderingStatus(pipe, hasAabbCrash);

            return true;
        }

        /// <summary>
        /// Builds the final pipe boxes, including flanges, and uses them as the pipe's selection
        /// bounds. The ShapeBoundsManager entry is replaced only when the pipe has a non-blank tag
        /// at Data[2]. The boxes are returned either way.
        /// </summary>
        private static List<Shape3DRenderer.AabbBox> BuildAndRegisterPipeSelectionBounds(
            DrawingItem pipe,
            List<Vector3> pipePath,
            Vector3 startPos,
            Vector3 startDir,
            Vector3 endPos,
            Vector3 endDir,
            float innerDiameter,
            float outerDiameter,
            float thickness)
        {
            var selectionAabbs = BuildPipeAabbsLikeFinal(
                pipePath,
                startPos,
                startDir,
                endPos,
                endDir,
                innerDiameter,
                outerDiameter,
                thickness,
                includeFlanges: true);

            string itemBoundsTag = pipe?.Data != null && pipe.Data.Count > 2 ? pipe.Data[2] ?? "" : "";
            if (!string.IsNullOrWhiteSpace(itemBoundsTag))
                Shape3DRenderer.ShapeBoundsManager.ReplaceAabbTag(itemBoundsTag, selectionAabbs);

            return selectionAabbs;
        }

        /// <summary>
        /// Reads the pipe sizes, registers the bounds, records crash tags, updates the length and
        /// replaces the obstacle boxes. It returns true when any crash tag was found. Data[2],
        /// [122] and [361] are read without a count check, so Data needs at least 362 entries.
        /// </summary>
        private static bool ApplyPipePathState(
            DrawingItem pipe,
            List<Vector3> pipePath,
            Vector3 startPos,
            Vector3 startDir,
            Vector3 endPos,
            Vector3 endDir)
        {
            if (pipePath == null || pipePath.Count < 2)
                return false;

            string tag = pipe.Data[2];
            // An unparsable inside diameter or thickness falls back to its default.
            float innerDiameter = float.TryParse(pipe.Data[122], out float id) ? id : PipeInsideDiameterDefault;
            float thickness = float.TryParse(pipe.Data[361], out float th) ? th : PipeThicknedDefault;
            // The outer diameter includes both walls: inside 100 with thickness 5 gives 110.
            float outerDiameter = innerDiameter + (thickness * 2f);

            var selectionAabbs = BuildAndRegisterPipeSelectionBounds(
                pipe, pipePath, startPos, startDir, endPos, endDir,
                innerDiameter, outerDiameter, thickness);

            // The stub tags are optional; short Data lists use empty strings.
            string startStubTag = pipe.Data.Count > 381 ? pipe.Data[381] : "";
            string endStubTag = pipe.Data.Count > 382 ? pipe.Data[382] : "";
            // Crash tags are computed from the new boxes before this pipe's obstacle entry is
            // replaced with those same boxes.
            var unwantedByTag = GetFinalPipeAabbCrashTags(tag, startStubTag, endStubTag, selectionAabbs);
            SavePipeAabbCrashItems(pipe, unwantedByTag);
            bool hasAabbCrash = unwantedByTag.Count > 0;

            UpdatePipeLength(pipe, pipePath, outerDiameter);

            Shape3DRenderer.ObstacleManager.ReplaceAabbTag(tag, selectionAabbs);

            return hasAabbCrash;
        }

        /// <summary>
        /// Collects the waypoint items whose Data[91] matches the pipe's Data[0] and converts them
        /// to DTOs. The order is by sequence number, then by tag ignoring case. Rows missing any
        /// coordinate are dropped; the others get defaults for orientation, flip and rotation.
        /// </summary>
        private static List<PipeWayPointDto> GetPipeWayPointDtosFromItems(List<DrawingItem> allItems, DrawingItem pipe)
        {
            var result = new List<PipeWayPointDto>();
            if (allItems == null || pipe?.Data == null || pipe.Data.Count <= 0) return result;

            string parentPipeId = pipe.Data[0];

            var waypoints = allItems
                .Where(item => IsWayPointItemOfPipe(item, parentPipeId))
                .Select(item => new { Item = item, Seq = ReadWayPointNo(item) })
                .OrderBy(x => x.Seq)
                .ThenBy(x => x.Item.Data.Count > 2 ? x.Item.Data[2] : "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var row in waypoints)
            {
                var item = row.Item;
                // Coordinates come from fixed columns: X from 1997, Y from 2001 and Z from 1998.
                // Any unreadable one skips the whole row.
                if (!TryReadWayPointFloat(item.Data.Count > 1997 ? item.Data[1997] : null, out float x)) continue;
                if (!TryReadWayPointFloat(item.Data.Count > 2001 ? item.Data[2001] : null, out float y)) continue;
                if (!TryReadWayPointFloat(item.Data.Count > 1998 ? item.Data[1998] : null, out float z)) continue;

                // A blank or "<empty>" orientation defaults to "Horizontal", and a blank or
                // "<empty>" flip defaults to "Normal".
                string orientation = item.Data.Count > 995 && !string.IsNullOrWhiteSpace(item.Data[995]) && item.Data[995] != "<empty>"
                    ? item.Data[995]
                    : "Horizontal";
                string flip = item.Data.Count > 993 && !string.IsNullOrWhiteSpace(item.Data[993]) && item.Data[993] != "<empty>"
                    ? item.Data[993]
                    : "Normal";
                float rotation = 0f;
                if (item.Data.Count > 996)
                    float.TryParse(item.Data[996], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rotation);

                result.Add(new PipeWayPointDto
                {
                    wpTag = item.Data.Count > 2 ? item.Data[2] : "",
                    x = x,
                    y = y,
                    z = z,
                    orientation = orientation,
                    rotation = rotation,
                    flip = flip
                });
            }

            return result;
        }

        /// <summary>
        /// An item belongs to a pipe when it has more than 92 entries, Data[0] starts with "3DA",
        /// Data[1] starts with "wayp" (both ignoring case), and Data[91] equals the pipe id
        /// ignoring case.
        /// </summary>
        private static bool IsWayPointItemOfPipe(DrawingItem item, string parentPipeId)
        {
            if (item?.Data == null || item.Data.Count <= 92) return false;
            if (!item.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase)) return false;
            if (!item.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(item.Data[91], parentPipeId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or non-integer sequence number gives int.MaxValue, which sorts that waypoint
        /// after every numbered one.
        /// </summary>
        private static int ReadWayPointNo(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 92) return int.MaxValue;
            if (int.TryParse(item.Data[92], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value))
                return value;
            return int.MaxValue;
        }

        /// <summary>
        /// Accepts a JsonElement number or string, or any other object through ToString. Blank and
        /// "&lt;empty&gt;" values fail. Text is parsed with the invariant culture first, then with
        /// the current culture, so "1.5" parses in every locale.
        /// </summary>
        private static bool TryReadWayPointFloat(object? value, out float result)
        {
            result = 0f;
            if (value == null) return false;

            if (value is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Number && je.TryGetSingle(out result))
                    return true;

                if (je.ValueKind == JsonValueKind.String)
                {
                    string text = je.GetString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "<empty>", StringComparison.OrdinalIgnoreCase))
                        return false;
                    return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result)
                        || float.TryParse(text, out result);
                }

                // JsonElements of other kinds, such as null, bool or object, are rejected.
                return false;
            }

            string raw = value.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
                return false;

            return float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result)
                || float.TryParse(raw, out result);
        }

        /// <summary>
        /// Removes interior points that add nothing: zero-length legs, exact reversals, and sharp
        /// spikes shorter than three quarters of a grid cell. After a removal the index is not
        /// advanced, so the new neighbour is rechecked.
        /// </summary>
        private static void PruneRoutedPoints180AndNeedles(
            List<RoutedPoint> path,
            float snapCell,
            bool protectStubEnds)
        {
            if (path == null || path.Count < 3) return;

            // With a grid of 100 the needle limit is 75. The 1e-6 floor keeps the limit positive
            // when the grid is 0.
            float needleMin = MathF.Max(1e-6f, snapCell * 0.75f);
            int index = 1;

            while (index < path.Count - 1)
            {
                if (protectStubEnds)
                {
                    // When protecting stub ends, the second and second-to-last points are never
                    // removed. The check uses the current count, so it tracks the list as it
                    // shrinks.
                    if (index == 1 || index == path.Count - 2)
                    {
                        index++;
                        continue;
                    }
                }

                var prev = path[index - 1].Pos;
                var cur = path[index].Pos;
                var next = path[index + 1].Pos;

                var inDir = cur - prev;
                float inLen = inDir.Length();
                var outDir = next - cur;
                float outLen = outDir.Length();

                if (inLen <= 1e-6f || outLen <= 1e-6f)
                {
                    path.RemoveAt(index);
                    continue;
                }

                inDir /= inLen;
                outDir /= outLen;

                float dot = Vector3.Dot(inDir, outDir);

                // Exact 180 degree reversal is always useless.
                if (dot <= -0.9999f)
                {
                    path.RemoveAt(index);
                    continue;
                }

                // Do not prune intentional 45-degree needle corners.
                // Only remove very short needle spikes created by snapping.
                const float CASE2_NEEDLE_ANGLE_DOT = -0.9659258f; // cos(165 deg)
                // Example: (0,0,0) to (200,0,0) to (150,5,0) gives a dot of about -0.995 and an
                // outgoing leg of about 50. That is under 75, so the middle point is removed.
                if (dot <= CASE2_NEEDLE_ANGLE_DOT)
                {
                    if (inLen < needleMin || outLen < needleMin)
                    {
                        path.RemoveAt(index);
                        continue;
                    }
                }

                index++;
            }
        }
    }
}
