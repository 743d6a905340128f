/*
 * Computes 3D pipe routes between two flanges, optionally through way-point spools and around the
 * axis-aligned boxes of other items, and stores the result on the pipe item's Data list.
 * RenderPipe and UpdateRequiredPipeLengthsForRun both go through RecalculatePipeRoute, which reads
 * flange data, builds and saves spools, collects obstacle boxes that exclude the pipe's own name,
 * solves and then finalizes the route. A single leg is solved by TrySolvePipeLeg in a fixed order:
 * regular cases, axis-candidate cases for diagonal stubs, best axis order, then A*. If none of
 * these finds a clear route, the same solvers run again with an empty box list, and the result
 * kinds then end in "crash". The constants at the top are compile-time switches and limits for
 * this routing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using static OBLELIX.Helpers.Shape3DRenderer;
using SharpDX;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// 3D pipe routing helper.
    /// </summary>
    public static partial class Connector3DRenderer
    {
        #region Routing Settings
        /// <summary>
        /// Compile-time switches. Since they are const, any branch on them is fixed at build time,
        /// and changing one needs a rebuild.
        /// </summary>
        private const bool IgnoreStartEndAabbForCaseRouting = false;
        private const bool IgnoreStartEndAabbForAStarRouting = false;
        private const bool IgnoreStartEndAabbForFinalCrashCheck = false;
        /// <summary>
        /// Search limits held as compile-time constants.
        /// </summary>
        private const int AabbGraphMaxClosedNodes = 12000;
        private const int AabbGraphMaxOpenNodes = 50000;
        private const int AabbGraphMaxElapsedMs = 2500;
        /// <summary>
        /// In this file this factor multiplies routeGrid to give the tolerance for U-turn detection
        /// and turn counting. For example, a grid of 0.05 gives 0.005.
        /// </summary>
        private const float AabbGraphExtraClearanceODFactor = 0.1f;
        private const float AabbGraphExtraClearanceMin = 0.005f;
        private const bool UseBendClearanceForAabbGraphAxis = false;
        private const bool UseCompactAabbGraphAxisCandidates = true;
        private const int AabbGraphMaxAxisBlockers = 80;
        private const bool AabbGraphUseRelaxedSearchFirst = true;
        private const bool AabbGraphRelaxedSearchKeepsStartNoReverse = true;
        private const bool AabbGraphUseFastCandidatePrecheck = true;
        private const bool AabbGraphUseTwoPlaneFastCandidatePrecheck = true;
        private const int AabbGraphFastDetourValuesPerAxis = 6;
        private const bool AabbGraphSkipFallbackAfterBudgetStop = true;
        /// <summary>
        /// Debug switches for diagnostic output. They are const, so toggling one needs a rebuild.
        /// </summary>
        private const bool DEBUG_AABB_GRAPH_ALWAYS = false;
        private const bool DEBUG_CASE_AABB_BLOCKED = false;
        private const bool DEBUG_WP_ASTAR = false;
        #endregion

        // -----------------------------------------------------
        // Normal route
        // -----------------------------------------------------
        #region Normal 3D Pipe Route
        /// <summary>
        /// Recalculates the pipe route and, when requested, draws the pipe
        /// from its saved path.
        /// </summary>
        #region Pipe
        public static void RenderPipe(
        Viewport3DX viewport,
        List<DrawingItem> allItems,
        DrawingItem pipe,
        bool shouldDraw = true)
        {
            // If the route cannot be recalculated, nothing is drawn. The pipe keeps whatever fail
            // markers RecalculatePipeRoute wrote into its Data.
            if (!RecalculatePipeRoute(allItems, pipe))
            {
                return;
            }

            // With shouldDraw false the route is still recalculated and saved, so callers can
            // refresh data without touching the viewport.
            if (shouldDraw)
            {
                // Only draw the pipe from its own SavedPath.
                // SavedPath was calculated and saved inside RecalculatePipeRoute().
                RenderPipeFromSavedPathOnly(
                    viewport,
                    allItems,
                    pipe,
                    regenerateRouteIfNeeded: true,
                    ignoreCrash:false);
            }
        }
        /// <summary>
        /// Walks all items and refreshes the length of every pipe run. It first tries the saved
        /// path, then a full reroute. If both fail, it writes empty placeholders so no length is
        /// made up for that pipe.
        /// </summary>
        public static void UpdateRequiredPipeLengthsForRun(List<DrawingItem> allItems)
        {
            // An empty or null list is a no-op, and the routing grid is then not configured
            // either.
            if (allItems == null || allItems.Count == 0)
            {
                return;
            }

            AppSettings.Ensure3DRoutingGridConfigured();

            foreach (DrawingItem pipe in allItems)
            {
                // Index 316 is read below, so items with 316 or fewer Data entries are skipped
                // rather than indexed out of range.
                if (pipe?.Data == null || pipe.Data.Count <= 316)
                {
                    continue;
                }

                string itemCode = (pipe.Data[0] ?? "").Trim();
                string wtkCode = pipe.Data.Count > 1 ? (pipe.Data[1] ?? "").Trim() : "";
                string isElement = (pipe.Data[316] ?? "").Trim();

                // An item counts only when Data[0] starts with "CON", Data[1] starts with "prli"
                // or "prnn", and Data[316] reads "true". All three checks ignore case and
                // surrounding whitespace.
                bool isPipeRun =
                    itemCode.StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                    (wtkCode.StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                     wtkCode.StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
                    string.Equals(isElement, "true", StringComparison.OrdinalIgnoreCase);

                if (!isPipeRun)
                {
                    continue;
                }

                bool updated = false;

                // A saved path needs at least two points to give a length. A shorter or missing
                // path falls through to a full reroute.
                if (TryGetSavedPipePath(pipe, out List<Vector3> savedPath) &&
                    savedPath != null &&
                    savedPath.Count >= 2)
                {
                    // Data[122] is used as the inner diameter and Data[361] as the wall thickness.
                    // Each falls back to its default when the entry is missing or does not parse.
                    // float.TryParse uses the current culture here.
                    float innerWtk = pipe.Data.Count > 122 &&
                                     float.TryParse(pipe.Data[122], out float wtkInner)
                        ? wtkInner
                        : PipeInsideDiameterDefault;

                    float thicknessWtk = pipe.Data.Count > 361 &&
                                         float.TryParse(pipe.Data[361], out float wtkThickness)
                        ? wtkThickness
                        : PipeThicknedDefault;

                    // Outer diameter is inner plus twice the thickness. For example, 0.2 + 2 ×
                    // 0.01 = 0.22.
                    float outerWtk = innerWtk + thicknessWtk * 2f;

                    UpdatePipeLength(pipe, savedPath, outerWtk);
                    updated = true;
                }

                if (!updated)
                {
                    // The full reroute also saves the new path and length on the pipe through
                    // FinalizePipeRoute.
                    updated = RecalculatePipeRoute(allItems, pipe);
                }

                if (!updated)
                {
                    // Safe empty placeholder. Pipe still exists in WTK text, but
                    // renderer/export/BOM must not invent a dimension if route failed.
                    while (pipe.Data.Count <= 362)
                    {
                        pipe.Data.Add("");
                    }

                    // The loop above padded Data to at least 363 entries, so both writes are in
                    // range. Entry 317 gets an empty array text and entry 362 the marker
                    // "<empty>".
                    pipe.Data[317] = "[]";
                    pipe.Data[362] = "<empty>";
                }
            }
        }
        /// <summary>
        /// WayPoint is replaced by A* only.
        /// If A* cannot solve under current strict gates, treat as crash and do not use manual fallback.
        /// </summary>
        public static bool RecalculatePipeRoute(
            List<DrawingItem> allItems,
            DrawingItem pipe)
        {
            // Configured before anything else, because ObstacleManager.CellSize is read as the
            // route grid further down.
            AppSettings.Ensure3DRoutingGridConfigured();
            if (pipe == null)
            {
                return false;
            }

            // When flange positions or directions cannot be found, Data is padded to 520 entries
            // so that 519 and 509 can be cleared. The pipe is then marked "fail".
            if (!TryGetPipeFlangeInfo(
                    allItems,
                    pipe,
                    out Vector3 startFlangePos,
                    out Vector3 endFlangePos,
                    out Vector3 startDir,
                    out Vector3 endDir))
            {
                while (pipe.Data.Count <= 519)
                {
                    pipe.Data.Add("");
                }

                pipe.Data[519] = "";
                pipe.Data[509] = "";
                SavePipeFail(pipe, "fail");
                return false;
            }

            // Start and end flange data are saved with kind "init" before solving, so they are
            // present even if the solve fails later.
            SaveStartEndFlangeData(pipe, startFlangePos, endFlangePos, startDir, endDir, routeKind: "init");

            UpdatePipeElevation(pipe);

            // Data[122], Data[361] and Data[2] are indexed without a count check, so Data must
            // already reach index 361 at this point. A value that does not parse falls back to 0.2
            // for the inner diameter and PipeThicknedDefault for the thickness.
            float wtkInner =
                float.TryParse(pipe.Data[122], out float parsedWtkInner)
                    ? parsedWtkInner
                    : 0.2f;

            float wtkThickness =
                float.TryParse(pipe.Data[361], out float parsedWtkThickness)
                    ? parsedWtkThickness
                    : PipeThicknedDefault;

            float wtkOuter = wtkInner + wtkThickness * 2f;

            // Spools are built from the way-point items linked to this pipe and saved on the pipe
            // before routing, whatever the routing outcome.
            List<Shape3DRenderer.WayPointSpool522Dto> wayPointSpools = BuildPipeWayPointSpools522(
                GetPipeWayPointDtosFromItems(allItems, pipe),
                wtkInner,
                wtkThickness);
            SavePipeWayPointSpools522(pipe, wayPointSpools);

            float routeGrid = ObstacleManager.CellSize;
            // Straight needed for a case-2 route: the tangent length of a 90° elbow with radius
            // outer × ElbowRadiusFactor, plus a stub of outer × AstarStubODFactor.
            float requiredCase2Straight = TangentLen(wtkOuter * ElbowRadiusFactor, MathF.PI / 2f) + wtkOuter * AstarStubODFactor;
            // Straight needed between two flange bends: two 90° tangent lengths plus outer ×
            // BendToBendExtraStraightODFactor of extra straight.
            float requiredFlangeBendStraight = TangentLen(wtkOuter * ElbowRadiusFactor, MathF.PI / 2f) * 2f + wtkOuter * BendToBendExtraStraightODFactor;

            string pipeName = pipe.Data[2];

            // The case solvers get boxes of every item except this pipe, matched by the name in
            // Data[2]. A* gets a second list that also holds virtual spool boxes.
            List<AabbBox> caseAabbs = ObstacleManager.GetAabbsExcept(pipeName);
            List<AabbBox> astarAabbs = ObstacleManager.GetAabbsExcept(pipeName);
            // The spool boxes are added to a copy, so astarAabbs keeps the plain obstacle count
            // used in the debug line.
            List<AabbBox> astarAabbsWithWayPoints = new List<AabbBox>(astarAabbs);
            AddWayPointSpoolVirtualAabbs(astarAabbsWithWayPoints, wayPointSpools, wtkOuter);

            DbgWpAstar(
                "WP-BLOCK",
                $"astarAabbs={astarAabbs.Count}, astarAabbsWithWayPoints={astarAabbsWithWayPoints.Count}, addedAabb={astarAabbsWithWayPoints.Count - astarAabbs.Count}"
            );

            // A solve failure marks the pipe "fail", and no route data from the attempt is
            // finalized.
            if (!TrySolvePipeThroughWayPointSpools(
                    startFlangePos,
                    endFlangePos,
                    startDir,
                    endDir,
                    wayPointSpools,
                    caseAabbs,
                    astarAabbsWithWayPoints,
                    routeGrid,
                    wtkInner,
                    wtkOuter,
                    wtkThickness,
                    requiredCase2Straight,
                    requiredFlangeBendStraight,
                    out List<RoutedPoint> routedPoints,
                    out List<SavedPipeSegment> savedSegments,
                    out string wayPointMode))
            {
                SavePipeFail(pipe, "fail");
                return false;
            }

            // The overall result is whatever FinalizePipeRoute reports, so a route can still be
            // rejected after a successful solve.
            return FinalizePipeRoute(
                pipe,
                routedPoints,
                savedSegments,
                startFlangePos,
                endFlangePos,
                startDir,
                endDir,
                routeGrid,
                wayPointMode);
        }

        #endregion
        #endregion

        // -----------------------------------------------------
        // Solver entry
        // -----------------------------------------------------
        #region Internal Route Solvers
        private static bool TrySolvePipeLeg(
     Vector3 startPos,
     Vector3 startDir,
     bool useStartStub,
     Vector3 endPos,
     Vector3 endDir,
     bool useEndStub,

     List<AabbBox> caseAabbs,
     List<AabbBox> astarAabbs,

     float routeGrid,

     float innerDiameter,
     float outerDiameter,
     float thickness,

     float requiredStubStraight,
     float requiredCase2Straight,

     out List<Vector3> legPath,
     out string legKind,
     string debugLabel = ""
 )
        {
            // Both outputs get fail values up front, so every return path leaves them defined.
            legPath = new List<Vector3>();
            legKind = "fail";

            DbgWpAstar(debugLabel,
                $"LEG INPUT " +
                $"start={V3(startPos)}, startDir={V3(startDir)}, useStartStub={useStartStub}, " +
                $"end={V3(endPos)}, endDir={V3(endDir)}, useEndStub={useEndStub}");

            // An end without a stub counts as axis-aligned, because its direction is never used.
            // 0.999 is the alignment threshold passed to IsAxisAlignedDir.
            bool isXAxisStartDir = !useStartStub || IsAxisAlignedDir(startDir, 0.999f);
            bool isXAxisEndDir = !useEndStub || IsAxisAlignedDir(endDir, 0.999f);
            bool isXAxisPair = isXAxisStartDir && isXAxisEndDir;

            DbgWpAstar(debugLabel,
                $"AXIS CHECK startAxis={isXAxisStartDir}, endAxis={isXAxisEndDir}, bothAxis={isXAxisPair}");

            // Regular cases first; they only apply when both stub directions are axis-aligned.
            if (TrySolveRegularCases(
                    startPos, startDir, useStartStub,
                    endPos, endDir, useEndStub,
                    caseAabbs,
                    routeGrid,
                    innerDiameter, outerDiameter, thickness,
                    requiredCase2Straight,
                    ignoreCrash: false,
                    out legPath,
                    out legKind))
            {
                return true;
            }

            // With a stub, the routing end point is pushed out along the flange direction using
            // the grid and the required straight. Without one, routing starts or ends at the
            // flange itself.
            Vector3 routeStart = useStartStub ? GetExtendedStubAlongDirection(startPos, startDir, routeGrid, requiredStubStraight) : startPos;
            Vector3 routeEnd = useEndStub ? GetExtendedStubAlongDirection(endPos, endDir, routeGrid, requiredStubStraight) : endPos;

            DbgWpAstar(debugLabel,
                $"A* STUB " +
                $"routeStart={V3(routeStart)}, startMove={V3(routeStart - startPos)}, " +
                $"routeEnd={V3(routeEnd)}, endMove={V3(routeEnd - endPos)}, " +
                $"requiredStubStraight={requiredStubStraight:0.####}, routeGrid={routeGrid:0.####}");

            // Diagonal stub directions: try the regular cases on axis-aligned direction candidates.
            if (!isXAxisPair && TrySolveDiagonalStubRegularCases(
                    startPos, startDir, useStartStub,
                    routeStart,
                    endPos, endDir, useEndStub,
                    routeEnd,
                    caseAabbs,
                    routeGrid,
                    innerDiameter, outerDiameter, thickness,
                    requiredCase2Straight,
                    ignoreCrash: false,
                    out legPath,
                    out legKind))
            {
                DbgWpAstar(debugLabel, "DIAG CASE FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                return true;
            }

            // Before falling back to A*, try every axis order between the two stub points
            // and keep the best clear one.
            if (isXAxisPair && useStartStub && useEndStub)
            {
                // Runs only when both stubs exist and both are axis-aligned. That condition is the
                // opposite of the diagonal branch above, so at most one of the two applies to any
                // leg.
                if (TrySolvePreferredAxisOrderRoute(
                        startPos, startDir, routeStart,
                        endPos, endDir, routeEnd,
                        caseAabbs, routeGrid, innerDiameter, outerDiameter, thickness,
                        out legPath, out legKind,
                        debugLabel))
                {
                    DbgWpAstar(debugLabel, "PREFERRED AXIS CASE FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                    return true;
                }
            }

            // Clearing here means A* starts from an empty path, whatever the failed solvers left
            // in legPath through their out parameters.
            legPath.Clear();
            legPath.Clear();
            // The path starts with the start stub section when a stub is used, so A* continues
            // from routeStart and not from the flange.
            if (useStartStub)
            {
                AppendStartStubSection(legPath, startPos, routeStart);
            }
            else
            {
                legPath.Add(startPos);
            }

            // Do not retry shift/extra waypoint; use the core A* path directly
            bool astarOk = TryAppendCoreRouteByAStar(
                legPath, routeStart,
                useStartStub ? startDir : Vector3.Zero,
                routeEnd,
                useEndStub ? endDir : Vector3.Zero,
                new List<Vector3>(),
                astarAabbs, routeGrid, outerDiameter, thickness, debugLabel);

            DbgWpAstar(debugLabel, $"A* CORE RESULT ok={astarOk}, rawPath={PathText(legPath)}");

            // A* gets Vector3.Zero as the direction for an end without a stub, and no extra way
            // points.
            if (astarOk)
            {
                // Collinear points are pruned with a tolerance of 1% of the grid. For example, a
                // grid of 0.05 gives 0.0005.
                PruneCollinearVectorPoints(legPath, routeGrid * 0.01f);

                bool rejectedByUTurn = false;

                // With two axis-aligned stubs, the end stub is appended with its direction and the
                // path is normalized before and after, giving kind "astar3". Otherwise the end is
                // joined directly and the kind is "astardiag", with no U-turn check.
                if (useStartStub && useEndStub && isXAxisPair)
                {
                    legPath = NormalizeCase3Candidate(legPath);
                    legKind = "astar3";
                    AppendEndStubSection(legPath, routeEnd, endPos, endDir);
                    legPath = NormalizeCase3Candidate(legPath);

                    // An immediate U-turn within 0.1 × grid makes this normal A* result unusable.
                    // The leg then drops to the box-free crash routes instead of returning.
                    if (HasImmediateLocalUTurn(legPath, routeGrid * AabbGraphExtraClearanceODFactor))
                    {
                        // A path with an immediate U-turn is rejected; continue with the crash routes.
                        DbgWpAstar(debugLabel,
                            "AABB GRAPH PATH REJECTED by immediate U-turn. fallback to crash route. path=" + PathText(legPath));
                        legPath.Clear();
                        legKind = "fail";
                        rejectedByUTurn = true;
                    }
                    else
                    {
                        DbgWpAstar(debugLabel, "A* FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                    }
                }
                else
                {
                    if (useEndStub)
                    {
                        AppendEndStubSectionDirect(legPath, routeEnd, endPos);
                    }
                    else if ((endPos - legPath[legPath.Count - 1]).LengthSquared() > 1e-12f)
                    {
                        // endPos is appended only when it lies more than 1e-6 from the last point
                        // (squared distance 1e-12), which avoids a zero-length final segment.
                        legPath.Add(endPos);
                    }
                    legKind = "astardiag";
                }

                if (!rejectedByUTurn)
                {
                    return true;
                }
            }

            // Crash fallback: retry the same solvers without any obstacle boxes.
            List<AabbBox> ignoreCheckAabbs = new List<AabbBox>();

            // The crash pass repeats the solvers with an empty box list, so clearance checks
            // cannot reject a candidate. ignoreCrash: true makes the regular-case kinds end in
            // "crash".
            if (TrySolveRegularCases(
                    startPos, startDir, useStartStub,
                    endPos, endDir, useEndStub,
                    ignoreCheckAabbs,
                    routeGrid,
                    innerDiameter, outerDiameter, thickness,
                    requiredCase2Straight,
                    ignoreCrash: true,
                    out List<Vector3> crashCasePath,
                    out string crashCaseKind))
            {
                legPath = crashCasePath;
                legKind = crashCaseKind;
                DbgWpAstar(debugLabel, "CRASH CASE FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                return true;
            }

            if (isXAxisPair && useStartStub && useEndStub)
            {
                if (TrySolvePreferredAxisOrderRoute(
                        startPos, startDir, routeStart,
                        endPos, endDir, routeEnd,
                        ignoreCheckAabbs, routeGrid, innerDiameter, outerDiameter, thickness,
                        out List<Vector3> crashAxisPath, out string crashAxisKind,
                        debugLabel))
                {
                    legPath = crashAxisPath;
                    // The axis-order kind "axispref" becomes "axisprefcrash".
                    legKind = ToCrashKind(crashAxisKind);
                    DbgWpAstar(debugLabel, "CRASH AXISPREF FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                    return true;
                }
            }

            if (!isXAxisPair && TrySolveDiagonalStubRegularCases(
                    startPos, startDir, useStartStub,
                    routeStart,
                    endPos, endDir, useEndStub,
                    routeEnd,
                    ignoreCheckAabbs,
                    routeGrid,
                    innerDiameter, outerDiameter, thickness,
                    requiredCase2Straight,
                    ignoreCrash: true,
                    out List<Vector3> crashDiagPath,
                    out string crashDiagKind))
            {
                legPath = crashDiagPath;
                legKind = crashDiagKind;
                DbgWpAstar(debugLabel, "CRASH DIAG CASE FINAL kind=" + legKind + ", finalPath=" + PathText(legPath));
                return true;
            }

            // The box-free A* rebuilds the path from scratch, in the same way as the normal A*
            // attempt.
            legPath.Clear();
            if (useStartStub)
            {
                AppendStartStubSection(legPath, startPos, routeStart);
            }
            else
            {
                legPath.Add(startPos);
            }

            if (TryAppendCoreRouteByAStar(
                    legPath, routeStart,
                    useStartStub ? startDir : Vector3.Zero,
                    routeEnd,
                    useEndStub ? endDir : Vector3.Zero,
                    new List<Vector3>(),
                    ignoreCheckAabbs, routeGrid, outerDiameter, thickness, ""))
            {
                PruneCollinearVectorPoints(legPath, routeGrid * 0.01f);

                if (useStartStub && useEndStub && isXAxisPair)
                {
                    legKind = "astarcrash";
                    AppendEndStubSection(legPath, routeEnd, endPos, endDir);
                    legPath = NormalizeCase3Candidate(legPath);

                    // Unlike the normal A* pass, a U-turn here is only logged and the path is
                    // still returned as "astarcrash".
                    if (HasImmediateLocalUTurn(legPath, routeGrid * AabbGraphExtraClearanceODFactor))
                    {
                        DbgWpAstar(debugLabel,
                            "CRASH AABB GRAPH path has immediate U-turn, but keep drawing as astarcrash. path=" +
                            PathText(legPath));
                    }
                }
                else
                {
                    if (useEndStub)
                    {
                        AppendEndStubSectionDirect(legPath, routeEnd, endPos);
                    }
                    else if ((endPos - legPath[legPath.Count - 1]).LengthSquared() > 1e-12f)
                    {
                        legPath.Add(endPos);
                    }
                    legKind = "astarcrashdiag";
                }

                return true;
            }

            // False is returned only when even box-free A* finds nothing, and the outputs are then
            // reset to fail values.
            legPath.Clear();
            legKind = "fail";
            return false;
        }

        private static bool TrySolveRegularCases(
            Vector3 startPos,
            Vector3 startDir,
            bool useStartStub,
            Vector3 endPos,
            Vector3 endDir,
            bool useEndStub,
            List<AabbBox> caseAabbs,
            float routeGrid,
            float innerDiameter,
            float outerDiameter,
            float thickness,
            float requiredCase2Straight,
            bool ignoreCrash,
            out List<Vector3> legPath,
            out string legKind)
        {
            // Returns false with an empty path when no case applies. Callers then move on to the
            // next solver.
            legPath = new List<Vector3>();
            legKind = "fail";

            // Any stub direction that is not axis-aligned rules out every case here. An end
            // without a stub is treated as aligned.
            bool isXAxisStartDir = !useStartStub || IsAxisAlignedDir(startDir, 0.999f);
            bool isXAxisEndDir = !useEndStub || IsAxisAlignedDir(endDir, 0.999f);
            if (!(isXAxisStartDir && isXAxisEndDir))
            {
                // Case1/2/3 geometry logic supposes both surface stubs go along a main axis.
                // Routes with at least one diagonal surface direction are handled
                // separately in TrySolvePipeLeg.
                return false;
            }


            // Ends without a stub pass a zero direction into the context. The empty list means no
            // extra way points. This one context is shared by every case below.
            RouteSolveContext regularCtx = new RouteSolveContext(
                startPos,
                useStartStub ? startDir : Vector3.Zero,
                endPos,
                useEndStub ? endDir : Vector3.Zero,
                new List<Vector3>(),
                caseAabbs,
                routeGrid,
                innerDiameter,
                outerDiameter,
                thickness,
                requiredCase2Straight);

            // Case1-a: Face-to-face straight
            if (TryCase1A_FacingStraightAligned(regularCtx, out List<Vector3> case1aPath))
            {
                // Case 1-A is tried even when one or both stubs are missing. Every later case
                // needs both stubs. The first case that succeeds wins, so this order sets
                // priority.
                legPath = case1aPath;
                legKind = ignoreCrash ? "case1acrash" : "case1a";
                return true;
            }

            if (useStartStub && useEndStub &&
                TryCase1B_InlineFacingAwayUShape(regularCtx, out List<Vector3> case1bPath, out int case1bCandidateNo))
            {
                legPath = case1bPath;
                // The kind string is combined with the number of the candidate that succeeded,
                // then given the crash suffix in crash mode.
                string outKind1 = WithCaseCandidateNo("case1b", case1bCandidateNo);
                legKind = ignoreCrash ? ToCrashKind(outKind1) : outKind1;
                return true;
            }

            if (useStartStub && useEndStub &&
                TryCase1C_InlineSameDirectionUShape(regularCtx, out List<Vector3> case1cPath, out int case1cCandidateNo))
            {
                legPath = case1cPath;
                string outKind2 = WithCaseCandidateNo("case1c", case1cCandidateNo);
                legKind = ignoreCrash ? ToCrashKind(outKind2) : outKind2;
                return true;
            }

            // Case 2 supplies its own kind string, which ToCrashKind suffixes in crash mode.
            if (useStartStub && useEndStub && TryCase2_ByPattern(regularCtx, out List<Vector3> case2Path, out string case2Kind))
            {
                legPath = case2Path;
                legKind = ignoreCrash ? ToCrashKind(case2Kind) : case2Kind;
                return true;
            }

            // Case3: Orthogonal / around route.
            if (useStartStub && useEndStub &&
                TryCase3_OrthogonalGeneral(regularCtx, out List<Vector3> case3Path))
            {
                legPath = case3Path;
                legKind = ignoreCrash ? "case3crash" : "case3";
                return true;
            }

            // Reached when both directions are aligned but no case produced a path.
            return false;
        }

        // -----------------------------------------------------
        // Try every axis order and keep the best clear route
        // -----------------------------------------------------
        private static bool TrySolvePreferredAxisOrderRoute(
            Vector3 startPos,
            Vector3 startDir,
            Vector3 routeStart,
            Vector3 endPos,
            Vector3 endDir,
            Vector3 routeEnd,
            List<AabbBox> caseAabbs,
            float routeGrid,
            float innerDiameter,
            float outerDiameter,
            float thickness,
            out List<Vector3> fullPath,
            out string kind,
            string debugLabel = "")
        {
            // Tries every order of axis moves between the two stub points. It keeps the
            // lowest-scoring candidate that passes the direction, U-turn and box checks, and
            // returns kind "axispref".
            fullPath = new List<Vector3>();
            kind = "fail";

            List<Vector3> bestPath = new List<Vector3>();
            float bestScore = float.MaxValue;

            // Only axes whose coordinates differ by more than 1e-5 take part. Two such axes give
            // two orders and three give six.
            foreach (int[] axisOrder in BuildAllAxisOrders(routeStart, routeEnd, 1e-05f))
            {
                List<Vector3> core = BuildAxisOrderPath(routeStart, routeEnd, axisOrder, 1e-05f);
                core = NormalizeCase3Candidate(core);

                // A core is dropped if it is too short, turns back on itself, leaves the start
                // stub backwards, or enters the end stub from the wrong side.
                if (core.Count < 2 ||
                    HasImmediateLocalUTurn(core, routeGrid * AabbGraphExtraClearanceODFactor) ||
                    !IsStartCoreDirectionAllowed(core, startDir) ||
                    !IsEndCoreDirectionAllowed(core, endDir))
                {
                    continue;
                }

                // The candidate is startPos, then routeStart when distinct, then the core without
                // its first point, which is already routeStart.
                List<Vector3> candidate = new List<Vector3>();
                candidate.Add(startPos);
                if ((routeStart - candidate[candidate.Count - 1]).LengthSquared() > 1e-12f)
                {
                    candidate.Add(routeStart);
                }

                for (int i = 1; i < core.Count; i++)
                {
                    candidate.Add(core[i]);
                }

                AppendEndStubSection(candidate, routeEnd, endPos, endDir);
                candidate = NormalizeCase3Candidate(candidate);

                if (candidate.Count < 2 ||
                    HasImmediateLocalUTurn(candidate, routeGrid * AabbGraphExtraClearanceODFactor))
                {
                    continue;
                }

                // This context exists only for the box check. It uses the given directions, no way
                // points, and a required straight of 3 × outer diameter.
                RouteSolveContext checkCtx = new RouteSolveContext(
                    startPos,
                    startDir,
                    endPos,
                    endDir,
                    new List<Vector3>(),
                    caseAabbs,
                    routeGrid,
                    innerDiameter,
                    outerDiameter,
                    thickness,
                    outerDiameter * 3f);

                if (!IsCasePolylineClearByAabb(candidate, checkCtx))
                {
                    continue;
                }

                // Strictly lower scores replace the best, so on ties the earlier axis order from
                // BuildAllAxisOrders is kept.
                float score = GetPreferredAxisRouteScore(candidate, startDir, endDir, routeGrid);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestPath = candidate;
                }
            }

            // Fewer than two points means no candidate survived, including when no axis needed a
            // move at all.
            if (bestPath.Count < 2)
            {
                return false;
            }

            fullPath = bestPath;
            kind = "axispref";
            return true;
        }

        /// <summary>
        /// Rejects a core whose first move points more than 120° away from the start direction (dot
        /// ≤ −0.5). For example, a reverse move (−1) fails and a sideways move (0) passes. A zero
        /// direction or zero-length move always passes.
        /// </summary>
        private static bool IsStartCoreDirectionAllowed(List<Vector3> core, Vector3 startDir)
        {
            if (core == null || core.Count < 2)
            {
                return false;
            }

            if (startDir.LengthSquared() < 1e-12f)
            {
                return true;
            }

            Vector3 firstMove = SafeNorm(core[1] - core[0]);
            Vector3 startNorm = SafeNorm(startDir);
            if (firstMove.LengthSquared() < 1e-12f)
            {
                return true;
            }

            return Vector3.Dot(firstMove, startNorm) > -0.5f;
        }

        /// <summary>
        /// Same rule at the end: the last core move is compared with the inward direction −endDir,
        /// and it fails when the dot product is −0.5 or less.
        /// </summary>
        private static bool IsEndCoreDirectionAllowed(List<Vector3> core, Vector3 endDir)
        {
            if (core == null || core.Count < 2)
            {
                return false;
            }

            if (endDir.LengthSquared() < 1e-12f)
            {
                return true;
            }

            Vector3 lastMove = SafeNorm(core[core.Count - 1] - core[core.Count - 2]);
            Vector3 endInward = -SafeNorm(endDir);
            if (lastMove.LengthSquared() < 1e-12f)
            {
                return true;
            }

            return Vector3.Dot(lastMove, endInward) > -0.5f;
        }

        /// <summary>
        /// Score is length plus 5 grids per turn. For example, length 2.0 with 3 turns on a 0.05
        /// grid gives 2.75. A segment path[1]→path[2] running on along startDir adds 2 grids. A
        /// segment before the last that already points inward subtracts 1 grid.
        /// </summary>
        private static float GetPreferredAxisRouteScore(List<Vector3> path, Vector3 startDir, Vector3 endDir, float routeGrid)
        {
            float length = GetPolylineLength(path);
            int turns = CountTurns(path, routeGrid * AabbGraphExtraClearanceODFactor);
            float score = length + turns * routeGrid * 5f;

            if (path.Count >= 3 && startDir.LengthSquared() > 1e-12f)
            {
                Vector3 firstCoreMove = SafeNorm(path[2] - path[1]);
                Vector3 startNorm = SafeNorm(startDir);
                if (Vector3.Dot(firstCoreMove, startNorm) > 0.5f)
                {
                    score += routeGrid * 2f;
                }
            }

            if (path.Count >= 3 && endDir.LengthSquared() > 1e-12f)
            {
                Vector3 endInward = -SafeNorm(endDir);
                if (Vector3.Dot(SafeNorm(path[path.Count - 2] - path[path.Count - 3]), endInward) > 0.5f)
                {
                    score -= routeGrid * 1f;
                }
            }

            return score;
        }

        /// <summary>
        /// Builds one box-free route whose axis order comes from BuildLastResortAxisOrder and ends
        /// on the axis of −endDir. The route is assembled like the preferred-axis candidates. It
        /// fails when endDir is not a unit axis direction or no order is produced.
        /// </summary>
        private static bool TryBuildLastResortAxisCrashRoute(
            Vector3 startPos,
            Vector3 startDir,
            Vector3 routeStart,
            Vector3 endPos,
            Vector3 endDir,
            Vector3 routeEnd,
            float routeGrid,
            out List<Vector3> path,
            out string kind)
        {
            path = new List<Vector3>();
            kind = "fail";

            int finalAxis = GetAxisIndexFromUnitDir(-SafeNorm(endDir));
            if (finalAxis < 0)
            {
                return false;
            }

            int[] axisOrder = BuildLastResortAxisOrder(routeStart, routeEnd, startDir, finalAxis, 1e-05f).ToArray();
            if (axisOrder.Length == 0)
            {
                return false;
            }

            List<Vector3> core = BuildAxisOrderPath(routeStart, routeEnd, axisOrder, 1e-05f);
            core = NormalizeCase3Candidate(core);
            if (core.Count < 2)
            {
                return false;
            }

            path.Add(startPos);
            if ((routeStart - path[path.Count - 1]).LengthSquared() > 1e-12f)
            {
                path.Add(routeStart);
            }

            for (int i = 1; i < core.Count; i++)
            {
                path.Add(core[i]);
            }

            AppendEndStubSection(path, routeEnd, endPos, endDir);
            path = NormalizeCase3Candidate(path);
            if (path.Count < 2)
            {
                return false;
            }

            kind = "axislastcrash";
            return true;
        }

        /// <summary>
        /// Returns the unit step along one axis toward to. For example, from (0,0,0) to (0,−3,0) on
        /// axis 1 it gives (0,−1,0). A difference within eps, or an axis outside 0–2, gives zero.
        /// </summary>
        private static Vector3 GetSignedAxisMove(Vector3 from, Vector3 to, int axis, float eps)
        {
            float delta = GetAxisValue(to, axis) - GetAxisValue(from, axis);
            if (MathF.Abs(delta) <= eps)
            {
                return Vector3.Zero;
            }

            float sign = MathF.Sign(delta);
            switch (axis)
            {
                case 0:
                    return new Vector3(sign, 0f, 0f);
                case 1:
                    return new Vector3(0f, sign, 0f);
                case 2:
                    return new Vector3(0f, 0f, sign);
                default:
                    return Vector3.Zero;
            }
        }

        /// <summary>
        /// Lazily yields orders of the axes that need a move. None yields nothing, one yields one
        /// order, two yield two orders and three yield all six permutations.
        /// </summary>
        private static IEnumerable<int[]> BuildAllAxisOrders(Vector3 from, Vector3 to, float eps)
        {
            List<int> needed = new List<int>();
            for (int axis = 0; axis < 3; axis++)
            {
                if (AxisNeedsMove(from, to, axis, eps))
                {
                    needed.Add(axis);
                }
            }

            if (needed.Count == 0)
            {
                yield break;
            }

            if (needed.Count == 1)
            {
                yield return new int[] { needed[0] };
                yield break;
            }

            if (needed.Count == 2)
            {
                yield return new int[] { needed[0], needed[1] };
                yield return new int[] { needed[1], needed[0] };
                yield break;
            }

            yield return new int[] { needed[0], needed[1], needed[2] };
            yield return new int[] { needed[0], needed[2], needed[1] };
            yield return new int[] { needed[1], needed[0], needed[2] };
            yield return new int[] { needed[1], needed[2], needed[0] };
            yield return new int[] { needed[2], needed[0], needed[1] };
            yield return new int[] { needed[2], needed[1], needed[0] };
        }

        /// <summary>
        /// Lowercases and trims the kind and adds "crash" unless it already ends with it. For
        /// example, "case3" becomes "case3crash". Null, blank or "fail" all give "fail".
        /// </summary>
        private static string ToCrashKind(string kind)
        {
            string normalized = (kind ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "fail")
            {
                return "fail";
            }

            if (normalized.EndsWith("crash", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized + "crash";
        }

        /// <summary>
        /// For a diagonal stub, tries the regular cases for each pair of axis directions, starting
        /// from the already extended routeStart and routeEnd. Each result is then wrapped with the
        /// real stub sections.
        /// </summary>
        private static bool TrySolveDiagonalStubRegularCases(
            Vector3 startPos,
            Vector3 startDir,
            bool useStartStub,
            Vector3 routeStart,
            Vector3 endPos,
            Vector3 endDir,
            bool useEndStub,
            Vector3 routeEnd,
            List<AabbBox> caseAabbs,
            float routeGrid,
            float innerDiameter,
            float outerDiameter,
            float thickness,
            float requiredCase2Straight,
            bool ignoreCrash,
            out List<Vector3> legPath,
            out string legKind)
        {
            legPath = new List<Vector3>();
            legKind = "fail";

            // An end whose candidate list is empty makes the whole attempt fail. A zero candidate
            // direction turns that end's stub off for the case solver.
            List<Vector3> startCandidates = GetAxisDirectionCandidatesForDiagonalRegularCase(startDir, useStartStub);
            List<Vector3> endCandidates = GetAxisDirectionCandidatesForDiagonalRegularCase(endDir, useEndStub);
            if (startCandidates.Count == 0 || endCandidates.Count == 0)
            {
                return false;
            }

            List<Vector3> bestPath = null;
            string bestKind = "fail";
            float bestScore = float.MaxValue;

            foreach (Vector3 startAxisDir in startCandidates)
            {
                foreach (Vector3 endAxisDir in endCandidates)
                {
                    bool candidateUseStartStub = useStartStub && startAxisDir.LengthSquared() > 1e-12f;
                    bool candidateUseEndStub = useEndStub && endAxisDir.LengthSquared() > 1e-12f;

                    if (!TrySolveRegularCases(
                            routeStart, startAxisDir, candidateUseStartStub,
                            routeEnd, endAxisDir, candidateUseEndStub,
                            caseAabbs,
                            routeGrid,
                            innerDiameter, outerDiameter, thickness,
                            requiredCase2Straight,
                            ignoreCrash,
                            out List<Vector3> casePath,
                            out string caseKind))
                    {
                        continue;
                    }

                    List<Vector3> candidate = new List<Vector3>();
                    if (useStartStub)
                    {
                        AppendStartStubSection(candidate, startPos, routeStart);
                    }
                    else
                    {
                        candidate.Add(startPos);
                    }

                    // The case path begins at routeStart, and AppendSegment joins it to the start
                    // stub section built just above.
                    AppendSegment(candidate, casePath);

                    if (useEndStub)
                    {
                        AppendEndStubSectionDirect(candidate, routeEnd, endPos);
                    }
                    else if ((endPos - candidate[candidate.Count - 1]).LengthSquared() > 1e-12f)
                    {
                        candidate.Add(endPos);
                    }

                    if (candidate.Count < 2 ||
                        HasImmediateLocalUTurn(candidate, routeGrid * AabbGraphExtraClearanceODFactor))
                    {
                        continue;
                    }

                    // Turns cost only 0.25 grid here, against 5 grids in the preferred-axis score,
                    // so length matters most when choosing among diagonal candidates.
                    float score = GetPolylineLength(candidate) +
                                  CountTurns(candidate, routeGrid * AabbGraphExtraClearanceODFactor) * routeGrid * 0.25f;
                    // Only a strictly lower score replaces the best, so on ties the earlier pair
                    // in the candidate lists is kept.
                    if (score >= bestScore)
                    {
                        continue;
                    }

                    bestScore = score;
                    bestPath = candidate;
                    // The kind of the winning case is converted by ToDiagonalRegularKind, so
                    // callers can tell it apart from a plain regular case.
                    bestKind = ToDiagonalRegularKind(caseKind);
                }
            }

            if (bestPath == null)
            {
                return false;
            }

            legPath = bestPath;
            legKind = bestKind;
            return true;
        }

        #endregion
    }
}
