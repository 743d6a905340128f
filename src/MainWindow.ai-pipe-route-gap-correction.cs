/*
 * Creates pipe connectors between two ports on the flowsheet canvas, checks and reports on them,
 * rolls back failed creations, and reports routing obstacles inside a grid region.
 * ConnectAiPipePair draws the pipe through DrawPreviewPath and passes it an attempt whose Verify
 * callback calls VerifyAiPipe, which in turn relies on HasVerifiedAiPipePath. InspectAiPipe and
 * InspectExistingAiPipe produce a fuller diagnostic report covering the same conditions. These
 * methods share AllItems, FlowSheet.Children, the _connSegmentsAll and _connCornersAll caches, and
 * the startConnector, goalConnector and preview-grid fields. ConnectAiPipePair must run on the
 * dispatcher thread. ReadAiRoutingObstacles reads shapeObstacleMap as a grid of 20-DIP cells.
 */
namespace OBLELIX
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using OBLELIX.Helpers;
    using OBLELIX.Models;
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true only when the pipe's path and its on-canvas drawing both pass, and stops at
        /// the first failure. The path needs at least two finite points, at least one point more
        /// than 0.001 away from the first, a first point within 30 of the from port and a last
        /// point within 30 of the to port. At least one Path tagged with this pipe must be visible,
        /// have nonzero opacity, a stroke with positive thickness that is not a fully transparent
        /// solid brush, and a PathGeometry with a segment-bearing figure and nonempty bounds.
        /// </summary>
        bool HasVerifiedAiPipePath(DrawingItem pipe, PesPipePort from, PesPipePort to)
        {
            var points = GetConnectorPathPoints(pipe);
            // Rejects a collapsed path. For example, points (0,0) and (0,0.0005) fail because no
            // later point is more than 0.001 from the first.
            if (points.Count < 2 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)) || !points.Skip(1).Any(p => (p - points[0]).Length > .001)) return false;
            const double endpointTolerance = 30d;
            // Uses Euclidean distance on both ends. A start 25 away from its port passes and one
            // 31 away fails.
            if ((points[0] - PipePortPoint(from)).Length > endpointTolerance || (points[^1] - PipePortPoint(to)).Length > endpointTolerance) return false;
            // Matches drawn paths by reference identity of their Tag with the pipe item.
            return FlowSheet.Children.OfType<Path>().Any(p => ReferenceEquals(p.Tag, pipe)
                && p.Visibility == Visibility.Visible && p.Opacity > 0 && p.Stroke != null && p.StrokeThickness > 0
                && !(p.Stroke is SolidColorBrush brush && brush.Color.A == 0)
                && p.Data is PathGeometry geometry && geometry.Figures.Any(f => f.Segments.Count > 0)
                && !geometry.Bounds.IsEmpty);
        }
        /// <summary>
        /// Finds, in the snapshot, the port each end of the pipe attaches to, then delegates to
        /// InspectAiPipe. Exceptions come back as an inspection_exception result object and do not
        /// propagate.
        /// </summary>
        object InspectExistingAiPipe(PesPipeSnapshot snapshot, DrawingItem pipe)
        {
            try
            {
                // Snapshot keys pair an item id with a port name. Every key whose port matches the
                // pipe's start connector is collected, so ambiguity can be detected.
                var fromKey = snapshot.Ports.Keys.Where(k => PipeEndpointMatches(pipe.StartConnector, snapshot.Ports[k], k.Item2)).ToArray();
                var toKey = snapshot.Ports.Keys.Where(k => PipeEndpointMatches(pipe.EndConnector, snapshot.Ports[k], k.Item2)).ToArray();
                // Zero matches or several matches both fail here, and the report gives the match
                // counts.
                if (fromKey.Length != 1 || toKey.Length != 1) return new { pipe = false, failedAt = "endpoint_identity", fromMatches = fromKey.Length, toMatches = toKey.Length };
                var fromPort = ResolveAiPipePort(snapshot, fromKey[0].Item1, fromKey[0].Item2);
                var toPort = ResolveAiPipePort(snapshot, toKey[0].Item1, toKey[0].Item2);
                // Passing null for the before-set makes the single_new_connector check pass,
                // because an existing pipe has no creation baseline.
                return InspectAiPipe(pipe, fromPort, toPort, null).Inspection;
            }
            catch (Exception ex) { return new { pipe = false, failedAt = "inspection_exception", error = ex.Message }; }
        }
        (bool ModelPathVerified, object Inspection) InspectAiPipe(DrawingItem pipe, PesPipePort from, PesPipePort to, HashSet<string>? before)
        {
            // Unlike HasVerifiedAiPipePath, this evaluates every condition and records each
            // result, so the report names all failing checks and not just the first.
            var points = GetConnectorPathPoints(pipe);
            var fromPoint = PipePortPoint(from);
            var toPoint = PipePortPoint(to);
            bool finite = points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y));
            // A single-point path gives false here, and so does a path whose points all lie within
            // 0.001 of the first.
            bool nonzero = points.Count >= 2 && points.Skip(1).Any(p => (p - points[0]).Length > .001);
            // With no points the distances stay null, the endpoint checks fail, and the report
            // shows null.
            double? startDistance = points.Count > 0 ? (points[0] - fromPoint).Length : null;
            double? endDistance = points.Count > 0 ? (points[^1] - toPoint).Length : null;
            const double tolerance = 30d;
            // Keeps every path tagged with the pipe, rendered or not, so the report can describe
            // each of them.
            var paths = FlowSheet.Children.OfType<Path>().Where(p => ReferenceEquals(p.Tag, pipe)).ToArray();
            bool IsRenderedPath(Path v) => v.Visibility == Visibility.Visible && v.Opacity > 0 && v.Stroke != null && v.StrokeThickness > 0 && !(v.Stroke is SolidColorBrush b && b.Color.A == 0) && v.Data is PathGeometry g && g.Figures.Any(f => f.Segments.Count > 0) && !g.Bounds.IsEmpty;
            // Counts connector items whose Id is absent from the baseline set; the count is null
            // when no baseline is given.
            int? newConnectors = before == null ? null : AllItems.Count(i => !before.Contains(i.Id) && IsConnectorItem(i));
            // model_and_port_references passes only when looking up a pipe between these two ports
            // yields this same item.
            var checks = new Dictionary<string,bool>
            {
                ["model_and_port_references"] = FindExistingAiPipe(from, to) == pipe,
                ["opc_topology"] = VerifyAiOpcConnector(pipe, from.Item, to.Item),
                ["single_new_connector"] = !newConnectors.HasValue || newConnectors.Value == 1,
                ["path_has_two_points"] = points.Count >= 2,
                ["finite_path"] = finite,
                ["nonzero_path"] = nonzero,
                ["start_matches_port"] = startDistance.HasValue && double.IsFinite(startDistance.Value) && startDistance.Value <= tolerance,
                ["end_matches_port"] = endDistance.HasValue && double.IsFinite(endDistance.Value) && endDistance.Value <= tolerance,
                ["rendered_path"] = paths.Any(IsRenderedPath)
            };
            var unverified = checks.Where(c => !c.Value).Select(c => c.Key).ToArray();
            object XY(Point p) => new { x = AiNumber(p.X), y = AiNumber(p.Y) };
            // True only when all nine checks pass.
            bool initial = unverified.Length == 0;
            // startConnected and endConnected report whether each port's Grid is still a child of
            // the canvas.
            return (initial, new
            {
                pipe = unverified.Length == 0,
                failedAt = unverified,
                checks,
                newConnectors,
                pipeId = pipe.Id,
                startPort = PipeData(from.Item, PipePortIndex(from.Ellipse)),
                endPort = PipeData(to.Item, PipePortIndex(to.Ellipse)),
                startConnected = FlowSheet.Children.Contains(from.Grid),
                endConnected = FlowSheet.Children.Contains(to.Grid),
                startPoint = XY(fromPoint),
                endPoint = XY(toPoint),
                pointCount = points.Count,
                firstPoint = points.Count == 0 ? null : XY(points[0]),
                lastPoint = points.Count == 0 ? null : XY(points[^1]),
                startDistance = startDistance.HasValue ? AiNumber(startDistance.Value) : (double?)null,
                endDistance = endDistance.HasValue ? AiNumber(endDistance.Value) : (double?)null,
                endpointTolerance = tolerance,
                renderedPaths = paths.Select(v => new { uid = v.Uid, geometry = v.Data?.GetType().Name, visibility = v.Visibility.ToString(), opacity = AiNumber(v.Opacity), stroke = v.Stroke?.GetType().Name, strokeThickness = AiNumber(v.StrokeThickness), hasNonzeroFigure = IsRenderedPath(v) }).ToArray()
            });
        }
        /// <summary>
        /// Creates one pipe between the pair's ports through the native drawing path, verifies it
        /// before and after layout, and returns a connected result. An already-connected pair
        /// returns without any change. On failure before the first successful verification, it
        /// undoes the new item, its visuals, the port data, the routing caches and any
        /// off-page-connection state.
        /// </summary>
        internal object ConnectAiPipePair(PesPipeSnapshot s, PesPipePair pair, CancellationToken token)
        {
            Dispatcher.VerifyAccess();
            token.ThrowIfCancellationRequested();
            var (from, to) = PrepareAiPipePair(s, pair);
            var existing = FindExistingAiPipe(from, to);
            if (existing != null) return new { status = "already_connected", pair, pipeId = existing.Id, tag = PipeData(existing, 2) };
            // Baseline of item ids, compared ordinally, used later to detect which connector items
            // the drawing created.
            var before = AllItems.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
            int fromIndex = PipePortIndex(from.Ellipse), toIndex = PipePortIndex(to.Ellipse);
            // Saves the previous port data slots so that rollback can restore them.
            var oldFrom = from.Item.Data[fromIndex];
            var oldTo = to.Item.Data[toIndex];
            // Captures an off-page-connection rollback only when either end is such an item;
            // otherwise rollback is a no-op.
            Action rollbackOpc = OffPageConnectionCore.IsOpc(from.Item) || OffPageConnectionCore.IsOpc(to.Item)
                ? CaptureAiOpcRollback(new[] { from.Item, to.Item }) : () => { };
            // Copies of the routing caches so that rollback can restore them as they were before
            // drawing.
            var previousSegments = new HashSet<(int,int,int,int)>(_connSegmentsAll);
            var previousCorners = new HashSet<(int,int)>(_connCornersAll);
            var attempt = new NativePipeAttempt { StartPoint = PipePortPoint(from), Token = token };
            var verifiedResult = (object?)null;
            object? initialVerification = null;
            // The callback accepts a result only when the checked pipe is the attempt's candidate.
            // initialVerification is set at the first success and is never cleared, while
            // verifiedResult is reset before the final check.
            attempt.Verify = pipe =>
            {
                var verification = VerifyAiPipe(s, from, to, before!);
                if (ReferenceEquals(pipe, attempt.Candidate))
                {
                    // The verification is an anonymous object, so its status is read through
                    // reflection.
                    var checks = verification.GetType().GetProperty("status")?.GetValue(verification) as string;
                    if (checks == "connected")
                    {
                        initialVerification = verification;
                        verifiedResult = new { status = "connected", pair, verification, nextAction = "Do not recreate this pair. Re-read the affected pipe. Repair only proven endpoints/path/selected attributes with atomic update_pipe, with expectedUpdatedAt, or restore the exact result of undo." };
                    }
                }
            };
            try
            {
                // These fields name the ports that the native drawing connects; the finally block
                // clears them again.
                startConnector = from.Ellipse; goalConnector = to.Ellipse;
                DrawPreviewPath(PipePortPoint(to), true, attempt);
                // Both the attempt's own flag and a connected result from the callback are
                // required after drawing.
                if (!attempt.Verified || verifiedResult == null)
                    throw new PesPipeRejectedException("Native creation did not produce a verified pipe.", "connection_not_verified");
                // Rechecks the snapshot after creation and before the final verification.
                CheckAiPipeSnapshot(s);
                FlowSheet.UpdateLayout();
                // Verifies again after UpdateLayout so the rendered-path check sees the final
                // geometry. A failure here reaches the catch with initialVerification set.
                verifiedResult = null;
                // Passes the candidate itself so that the reference check inside the callback
                // matches.
                attempt.Verify(attempt.Candidate!);
                if (verifiedResult == null)
                    throw new PesPipeRejectedException("Final verification after layout failed.", "connection_not_verified");
                return verifiedResult;
            }
            catch (Exception ex)
            {
                // Once the pipe has passed initial verification it is left in place rather than
                // rolled back, and the error carries its tag and id.
                if (initialVerification != null)
                    throw new PesPipeExecutionException("connected_update_failed", "Pipe " + PipeData(attempt.Candidate!, 2) + " (" + attempt.Candidate!.Id + ") was initially verified; a subsequent native update or final verification failed: " + ex.Message, true, ex);
                // Each undo step runs separately through TryAiCleanup with one shared error list,
                // so every step is attempted.
                var cleanupErrors = new List<Exception>();
                var candidate = attempt.Candidate;
                if (candidate != null)
                {
                    var tag = PipeData(candidate, 2);
                    // Removes the candidate from the model and removes every canvas element whose
                    // Tag refers to it.
                    TryAiCleanup(() => AllItems.RemoveAll(i => i.Id == candidate.Id), cleanupErrors);
                    TryAiCleanup(() => { foreach (var v in FlowSheet.Children.OfType<FrameworkElement>().Where(v => ReferenceEquals(v.Tag, candidate)).ToList()) FlowSheet.Children.Remove(v); }, cleanupErrors);
                }
                TryAiCleanup(() => from.Item.Data[fromIndex] = oldFrom, cleanupErrors);
                TryAiCleanup(() => to.Item.Data[toIndex] = oldTo, cleanupErrors);
                // Restores each cache by clearing and refilling it, which keeps the same set
                // instance.
                TryAiCleanup(() => { _connSegmentsAll.Clear(); _connSegmentsAll.UnionWith(previousSegments); }, cleanupErrors);
                TryAiCleanup(() => { _connCornersAll.Clear(); _connCornersAll.UnionWith(previousCorners); }, cleanupErrors);
                TryAiCleanup(rollbackOpc, cleanupErrors);
                // Any failed undo step turns the error into rollback_failed, with all cleanup
                // errors wrapped together.
                if (cleanupErrors.Count > 0)
                    throw new PesPipeExecutionException("rollback_failed", "Creation failed: " + ex.Message + "; cleanup failed: " + string.Join("; ", cleanupErrors.Select(e => e.Message)), true, new AggregateException(cleanupErrors));
                // Cancellation and rejection propagate unchanged; other exceptions are wrapped as
                // connection_failed.
                if (ex is OperationCanceledException || ex is PesPipeRejectedException) throw;
                throw new PesPipeExecutionException("connection_failed", ex.Message, false, ex);
            }
            finally { startConnector = goalConnector = null; _lastPreviewStartGrid = _lastPreviewEndGrid = null; }
        }
        /// <summary>
        /// Connected only when a pipe exists between the re-resolved ports, exactly one new
        /// connector item appeared and it is that pipe, the pipe's data slots 391 and 392 equal the
        /// tag slot 2 of the from and to items, and HasVerifiedAiPipePath passes. For example, two
        /// new connectors fail the check even when the pipe itself is correct.
        /// </summary>
        internal object VerifyAiPipe(PesPipeSnapshot s, PesPipePort from, PesPipePort to, HashSet<string> before)
        {
            // Re-resolves both ports from the snapshot by item id and port name, so the checks use
            // current port objects.
            from = ResolveAiPipePort(s, from.Item.Id, from.Ellipse.Name);
            to = ResolveAiPipePort(s, to.Item.Id, to.Ellipse.Name);
            var newItems = AllItems.Where(i => !before.Contains(i.Id) && IsConnectorItem(i)).ToArray();
            var pipe = FindExistingAiPipe(from, to);
            bool verified = pipe != null && newItems.Length == 1 && ReferenceEquals(newItems[0], pipe)
                && PipeData(pipe, 391) == PipeData(from.Item, 2) && PipeData(pipe, 392) == PipeData(to.Item, 2) && HasVerifiedAiPipePath(pipe, from, to);
            return new { status = verified ? "connected" : "connection_not_verified", fromItemId = from.Item.Id, fromPort = from.Ellipse.Name,
                                    toItemId = to.Item.Id, toPort = to.Ellipse.Name, pipeId = pipe?.Id, tag = pipe == null ? null : PipeData(pipe, 2), newConnectorIds = newItems.Select(i => i.Id).ToArray(),
                                    nextAction = verified ? "Created pipe, both port references, endpoint tags and rendered path verified." : "Do not repeat unchanged. Query get_routing_obstacles first when no new pipe exists; use PNG only for unresolved UI or unexpected partial changes." };
        }
        /// <summary>
        /// Releases pipe mode only if it is owned, returning true at once when it is not. A
        /// snapshot bound to another canvas gives up ownership and returns false. Otherwise it
        /// clears the connector fields and reports whether connecting has stopped and no preview
        /// lines remain. Ownership is cleared in every path.
        /// </summary>
        internal bool EndAiPipePair(PesPipeSnapshot s)
        {
            if (!_aiPipeOwnsMode) return true;
            if (!ReferenceEquals(s.Canvas, FlowSheet)) { _aiPipeOwnsMode = false; return false; }
            try { startConnector = goalConnector = null; _lastPreviewStartGrid = _lastPreviewEndGrid = null; return !isConnecting && startConnector == null && goalConnector == null && previewPathLines.Count == 0; }
            finally { _aiPipeOwnsMode = false; }
        }
        /// <summary>
        /// Maps each item on the active sheet to its data slots 1, 2, 391, 392 and 3 through 22,
        /// joined by the U+001F separator. ToDictionary throws on duplicate ids.
        /// </summary>
        Dictionary<string, string> AiTopology() => AllItems.Where(i => i.SheetId == _activeFlowSheetId).ToDictionary(i => i.Id, i => string.Join("\u001F", new[] { PipeData(i, 1), PipeData(i, 2), PipeData(i, 391), PipeData(i, 392) }.Concat(Enumerable.Range(3, 20).Select(n => PipeData(i, n)))), StringComparer.Ordinal);
        internal object ReadAiRoutingObstacles(PesPipeSnapshot snapshot, double x, double y, double width, double height)
        {
            CheckAiPipeSnapshot(snapshot);
            // Accepts sizes from 20 to 1200 inclusive, so a width of 19 is rejected and 1200 is
            // accepted.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height)
                || x < 0 || y < 0 || width < 20 || height < 20 || width > 1200 || height > 1200)
                throw new PesPipeRejectedException("Obstacle region must be finite, nonnegative and 20..1200 DIPs wide/high.", "connection_rejected");
            if (shapeObstacleMap == null) throw new PesPipeRejectedException("Routing map unavailable.", "connection_rejected");
            var bounds = new Rect(x, y, width, height);
            var map = shapeObstacleMap;
            // The map spans (cells minus one) times 20 DIPs per axis; 61 columns give 1200 DIPs.
            var region = Rect.Intersect(bounds, new Rect(0,0,(map.GetLength(0)-1)*20,(map.GetLength(1)-1)*20));
            if (region.IsEmpty || region.Width <= 0 || region.Height <= 0) throw new PesPipeRejectedException("Region outside routing map.", "connection_rejected");
            // Converts the region to cell indices, rounding the start down and the end up. A Left
            // of 45 gives cell 2 and a Right of 105 gives cell 6, and both are clamped to the map.
            int x0 = Math.Max(0,(int)Math.Floor(region.Left/20)), y0=Math.Max(0,(int)Math.Floor(region.Top/20));
            int x1 = Math.Min(map.GetLength(0)-1,(int)Math.Ceiling(region.Right/20)), y1=Math.Min(map.GetLength(1)-1,(int)Math.Ceiling(region.Bottom/20));
            var runs = new List<int[]>();
            // The map is indexed [x,y]. Consecutive blocked cells in a row merge into a single run
            // because the inner loop advances xx to the run's end. Cells 3, 4 and 5 blocked with 6
            // free give [y,3,5].
            for (int yy=y0; yy<=y1; yy++) for(int xx=x0; xx<=x1; xx++) if(map[xx,yy]){ int start=xx; while(xx<x1 && map[xx+1,yy])xx++; runs.Add(new[]{yy,start,xx}); }
            // A segment is kept when its span overlaps the region on both axes, in either
            // direction, because x1 may be greater than x2.
            var segments = _connSegmentsAll.Where(s=>Math.Max(s.y1,s.y2)>=y0 && Math.Min(s.y1,s.y2)<=y1 && Math.Max(s.x1,s.x2)>=x0 && Math.Min(s.x1,s.x2)<=x1).ToArray();
            // Corners are kept when they fall inside the inclusive cell range.
            var corners = _connCornersAll.Where(c=>c.x>=x0 && c.x<=x1 && c.y>=y0 && c.y<=y1).ToArray();
            var escapedGrids = FlowSheet.Children.OfType<Grid>().Where(g => g.Tag is not DrawingItem).ToArray();
            // Shape items are canvas grids tagged with drawing items that are not connectors.
            var shapeItems = FlowSheet.Children.OfType<Grid>().Where(g => g.Tag is DrawingItem d && !IsConnectorItem(d)).ToArray();
            // Lists are capped at 400 runs, 300 segments, 300 corners and 20 grids of each kind,
            // and complete turns false if any cap is exceeded.
            return new
            {
                status = "routing_obstacles",
                epoch = snapshot.Id,
                bounds = AiRectData(region),
                gridCellSize = 20,
                gridRegion = new[]{x0,y0,x1,y1},
                // Complete compact encoding: every blocked row in the requested
                // patch, as [rowY,firstIncludedX,lastIncludedX].
                blockedRuns = runs.Take(400).ToArray(),
                blockedRunCount = runs.Count,
                blockedRunFormat = "[row_y, first_x, last_x], inclusive grid indices",
                existingSegments = segments.Take(300).Select(s=>new[]{s.x1,s.y1,s.x2,s.y2}).ToArray(),
                existingCorners = corners.Take(300).Select(c=>new[]{c.x,c.y}).ToArray(),
                totalExistingSegments = segments.Length, totalExistingCorners = corners.Length,
                complete = runs.Count <= 400 && segments.Length <= 300 && corners.Length <= 300 && escapedGrids.Length <= 20 && shapeItems.Length <= 20,
                escapedGrids = escapedGrids.Take(20).Select(g => new { tag = PipeData((DrawingItem)g.Tag, 2), type = PipeData((DrawingItem)g.Tag, 1), rect = AiRectData(new Rect(Canvas.GetLeft(g), Canvas.GetTop(g), g.ActualWidth, g.ActualHeight)) }).ToArray(),
                drawingItems = shapeItems.Take(20).Select(i => new { id = ((DrawingItem)i.Tag).Id, type = PipeData((DrawingItem)i.Tag, 1), tag = PipeData((DrawingItem)i.Tag, 2), label = PipeData((DrawingItem)i.Tag, 3), rect = AiRectData(new Rect(Canvas.GetLeft(i), Canvas.GetTop(i), i.ActualWidth, i.ActualHeight)) }).ToArray(),
                notes = "Actual caches, not a simulated route. Coordinates of segments/corners/runs are GRID indices; multiply by cell size for DIPs. Router forbids blocked shape nodes, exact directed segment edges and entering corner nodes; it does not treat every pipe pixel as a solid wall. Start/end shape cells are cleared for a route attempt. No inlet/outlet approach direction is enforced by this router. Outside this region is UNKNOWN. If incomplete, request a smaller region. Move equipment only when justified, then query fresh state and test ONE failed pair before resuming batch. PNG only for unresolved UI/hit-test/modal problems."
            };
        }
    }
}
