/*
 * Reconnects existing pipe endpoints from anchor items to equipment or OPC ports, and validates
 * new pipe pairs, all against a snapshot of the active sheet. ReconnectAiAnchors first runs
 * PrepareAiAnchorReconnect on every request, so a bad request rejects the whole batch before
 * anything is changed. It then runs each request again against the current state and reconnects
 * it. After each reconnect it checks the item set, the endpoint data fields, the rendered path and
 * the OPC links. The batch stops at the first failure and reports whether data may have changed.
 * ResolveAiPipePort checks that the snapshot's item, Grid and Ellipse still match the live canvas,
 * and PrepareAiPipePair claims _aiPipeOwnsMode only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Point = System.Windows.Point;


namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        (DrawingItem anchor, DrawingItem pipe, PesPipePort target, bool eOwner) PrepareAiAnchorReconnect(PesPipeSnapshot snapshot, PesAnchorReconnect request)
        {
            // Both checks run before any lookup, so a stale snapshot is rejected before its ids
            // are trusted.
            CheckAiOpcReady(); CheckAiPipeSnapshot(snapshot);
            var anchors = AllItems.Where(i => i.Id == request.AnchorId && IsAnchorItem(i) && i.SheetId == snapshot.SheetId).ToArray();
            if (anchors.Length != 1) throw new PesPipeRejectedException("Anchor missing or ambiguous: " + request.AnchorId, "anchor_reconnect_rejected");
            var anchor = anchors[0];
            var reference = PipeData(anchor, 3);
            // Field 3 of an anchor is a one-letter end marker followed by the pipe's field 2
            // value. For example "oP7" gives eOwner true and suffix "P7"; an empty or
            // one-character value, or another first letter, is rejected.
            if (reference.Length < 2 || reference[0] != 'o' && reference[0] != 'i') throw new PesPipeRejectedException("Anchor has an invalid pipe reference.", "anchor_reconnect_rejected");
            bool eOwner = reference[0] == 'o';
            var pipes = AllItems.Where(i => IsAiPipeConnector(i) && i.SheetId == snapshot.SheetId && string.Equals(PipeData(i, 2), reference[1..], StringComparison.OrdinalIgnoreCase)).ToArray();
            // An 'o' anchor must equal the pipe's field 391 and an 'i' anchor its field 392, which
            // are the same fields FindExistingAiPipe matches against the from and to items.
            if (pipes.Length != 1 || !string.Equals(PipeData(pipes[0], eOwner ? 391 : 392), PipeData(anchor, 2), StringComparison.OrdinalIgnoreCase)) throw new PesPipeRejectedException("Anchor does not match the pipe endpoint.", "anchor_reconnect_rejected");
            var pipe = pipes[0];
            var target = ResolveAiPipePort(snapshot, request.TargetItem, request.TargetPort);
            if (target.Item.SheetId != snapshot.SheetId || IsAnchorItem(target.Item)) throw new PesPipeRejectedException("Target must be equipment or an OPC on the active sheet.", "anchor_reconnect_rejected");
            if (PipePortOccupied(target)) throw new PesPipeRejectedException("Target port is occupied.", "port_occupied");
            // This compares the opposite end's field with the target, so a reconnect cannot leave
            // both ends of one pipe on the same item.
            if (string.Equals(PipeData(pipe, eOwner ? 392 : 391), PipeData(target.Item, 2), StringComparison.OrdinalIgnoreCase)) throw new PesPipeRejectedException("Both ends cannot connect to the same item.", "anchor_reconnect_rejected");
            if (OffPageConnectionCore.IsPsed(pipe) && OffPageConnectionCore.GetMasterForPsed(AllItems, pipe) == null) throw new PesPipeRejectedException("Continuation master is missing.", "anchor_reconnect_rejected");
            if (OffPageConnectionCore.IsOpc(target.Item))
            {
                // The pipe end is passed as the direction. In PrepareAiPipePair true is used for
                // the from port and false for the to port.
                if (!OffPageConnectionCore.CanUseOpcEllipse(target.Item, request.TargetPort, eOwner)) throw new PesPipeRejectedException("OPC direction is incompatible.", "anchor_reconnect_rejected");
                var already = OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, target.Item);
                if (already != null && already != pipe) throw new PesPipeRejectedException("OPC already has a connector.", "anchor_reconnect_rejected");
                // An 'o' end may attach to an OPC only when the pipe is a continuation (IsPsed),
                // the OPC is IsOpcr, and both share a nonblank OpcPairId. Otherwise the pipe must
                // be physical, and a paired target must have a partner that is not IsOpcs.
                if (eOwner) { if (!OffPageConnectionCore.IsPsed(pipe) || !OffPageConnectionCore.IsOpcr(target.Item) || string.IsNullOrWhiteSpace(pipe.OpcPairId) || pipe.OpcPairId != target.Item.OpcPairId) throw new PesPipeRejectedException("Receiver requires a continuation in the same pair.", "anchor_reconnect_rejected"); }
                else { if (!OffPageConnectionCore.IsPhysicalPipe(pipe) || OffPageConnectionCore.IsOpcr(target.Item)) throw new PesPipeRejectedException("Sender requires a physical pipe endpoint.", "anchor_reconnect_rejected"); if (!string.IsNullOrWhiteSpace(target.Item.OpcPairId)) { var paired = OffPageConnectionCore.GetPairedOpc(AllItems, target.Item); if (paired == null || OffPageConnectionCore.IsOpcs(paired)) throw new PesPipeRejectedException("OPC pair is invalid.", "anchor_reconnect_rejected"); } }
            }
            var point = PipePortPoint(target);
            // The port point is mapped to obstacle-map cells of 20 units with banker's rounding.
            // X=415 gives 20.75, which rounds to 21; Y=90 gives 4.5, which rounds to 4. Both
            // indices must lie inside the map bounds.
            if (shapeObstacleMap == null || !double.IsFinite(point.X) || !double.IsFinite(point.Y) || Math.Round(point.X / 20) < 0 || Math.Round(point.Y / 20) < 0 || Math.Round(point.X / 20) >= shapeObstacleMap.GetLength(0) || Math.Round(point.Y / 20) >= shapeObstacleMap.GetLength(1)) throw new PesPipeRejectedException("Target is outside the routing grid.", "anchor_reconnect_rejected");
            return (anchor, pipe, target, eOwner);
        }

        /// <summary>
        /// Returns false unless the pipe resolves both endpoints and has at least two finite path
        /// points that are not all identical. The first and last points must lie within 30 units of
        /// the resolved endpoints, and a Path tagged with the pipe must exist on the canvas.
        /// </summary>
        bool VerifyAiReconnectedPath(DrawingItem pipe)
        {
            var points = GetConnectorPathPoints(pipe);
            if (!TryResolvePipePathPoint(pipe, true, out var a) || !TryResolvePipePathPoint(pipe, false, out var b) || points.Count < 2 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)) || !points.Skip(1).Any(p => p != points[0])) return false;
            if ((points[0] - a).Length > 30 || (points[^1] - b).Length > 30) return false;
            return FlowSheet.Children.OfType<System.Windows.Shapes.Path>().Any(path => ReferenceEquals(path.Tag, pipe));
        }

        /// <summary>
        /// A pipe without a pair id only needs to be physical. With a pair id, the sender, receiver
        /// and master links must agree in both directions, and so must any continuation.
        /// </summary>
        bool VerifyAiReconnectedOpcTopology(DrawingItem pipe)
        {
            if (string.IsNullOrWhiteSpace(pipe.OpcPairId)) return OffPageConnectionCore.IsPhysicalPipe(pipe);
            var s = OffPageConnectionCore.GetOpcs(AllItems, pipe.OpcPairId);
            var r = OffPageConnectionCore.GetOpcr(AllItems, pipe.OpcPairId);
            var master = OffPageConnectionCore.IsPsed(pipe) ? OffPageConnectionCore.GetMasterForPsed(AllItems, pipe) : pipe;
            // The master must be the physical End-side connector of the sender and be its visual
            // connector. It must have no master of its own, and its field 392 must match the
            // sender. The sender's field 3 must also hold "i" plus the master's suffix.
            if (s == null || r == null || master == null || !AiOpcPairMatches(s, r) || !OffPageConnectionCore.IsPhysicalPipe(master) || master.ConnectedOpcId != s.Id || master.SheetId != s.SheetId || master.ContinuationSide != "End" || !string.IsNullOrWhiteSpace(master.MasterConnectorId) || !ReferenceEquals(OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, s), master) || PipeData(master, 392) != PipeData(s, 2) || PipeData(s, 3) != "i" + PipeData(master, 2)) return false;
            var continuation = OffPageConnectionCore.GetPsedForMaster(AllItems, master);
            // With no continuation, the topology holds only if the pipe is not a continuation and
            // the master records none.
            if (continuation == null) return !OffPageConnectionCore.IsPsed(pipe) && string.IsNullOrWhiteSpace(master.PsedConnectorId);
            // Range(381, 4) covers fields 381 to 384, which must all be empty on the continuation.
            // The master's fields 382 and 384 must carry over to the continuation's fields 392 and
            // 394.
            return continuation.MasterConnectorId == master.Id && master.PsedConnectorId == continuation.Id && continuation.ConnectedOpcId == r.Id && continuation.SheetId == r.SheetId && continuation.OpcPairId == master.OpcPairId && PipeData(continuation, 391) == PipeData(r, 2) && PipeData(r, 4) == "o" + PipeData(continuation, 2) && PipeData(master, 382) == PipeData(continuation, 392) && PipeData(master, 384) == PipeData(continuation, 394) && Enumerable.Range(381, 4).All(n => EmptyPipeRef(PipeData(continuation, n)));
        }

        internal object ReconnectAiAnchors(PesPipeSnapshot snapshot, PesAnchorReconnect[] requests, CancellationToken token)
        {
            CheckAiOpcReady(); CheckAiPipeSnapshot(snapshot); token.ThrowIfCancellationRequested();
            // The fingerprint comparison rejects snapshots taken before any delete-relevant
            // change, even when the sheet and items are the same.
            if (snapshot.DeleteFingerprint != AiDeleteFingerprint()) throw new PesPipeRejectedException("State changed. Request fresh pipe state.", "stale_anchor_state");
            // Anchor ids and (item, port) targets must each be distinct, and the batch holds 1 to
            // 100 requests.
            if (requests.Length < 1 || requests.Length > 100 || requests.Select(r => r.AnchorId).Distinct().Count() != requests.Length || requests.Select(r => (r.TargetItem, r.TargetPort)).Distinct().Count() != requests.Length) throw new PesPipeRejectedException("Supply 1..100 unique anchors and target ports.", "anchor_reconnect_rejected");
            // Every request is prepared here without changes, so a single invalid one rejects the
            // whole batch untouched.
            var plans = requests.Select(r => PrepareAiAnchorReconnect(snapshot, r)).ToArray();
            // Each pipe end, as (Id, eOwner), may appear once. Two anchors for the same end would
            // otherwise both move it.
            if (plans.Select(p => (p.pipe.Id, p.eOwner)).Distinct().Count() != plans.Length) throw new PesPipeRejectedException("A pipe endpoint occurs more than once.", "anchor_reconnect_rejected");
            // The per-request same-item check only sees the current far end. This catches two
            // requests that would move both ends of one pipe onto one item.
            foreach (var plan in plans) if (plans.Any(p => p.pipe.Id == plan.pipe.Id && p.eOwner != plan.eOwner && p.target.Item.Id == plan.target.Item.Id)) throw new PesPipeRejectedException("Batch would connect both ends to the same item.", "anchor_reconnect_rejected");
            var results = new List<object>(); int attempted = 0, completed = 0; bool halted = false, mayHaveData = false;
            foreach (var request in requests)
            {
                bool started = false;
                try
                {
                    attempted++; token.ThrowIfCancellationRequested();
                    // Preparation runs again because earlier reconnects in this loop change port
                    // occupancy and OPC links.
                    var plan = PrepareAiAnchorReconnect(snapshot, request);
                    var beforeIds = AllItems.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
                    string oldPipeId = plan.pipe.Id, oldSuffix = PipeData(plan.pipe, 2), oldNumber = PipeData(plan.pipe, 1), beforeFingerprint = AiDeleteFingerprint(), beforeOpc = PipeData(plan.pipe, 1001);
                    // Only after this point can a failure have changed data. The catch uses it to
                    // choose between update-failed and rejected.
                    started = true;
                    bool reconnected = ReconnectAnchorToEllipse(plan.anchor, plan.target.Ellipse, silent: false, lockedPortPoint: PipePortPoint(plan.target));
                    // Forces layout so the path geometry and port positions read by the checks
                    // below reflect the reconnect.
                    FlowSheet.UpdateLayout();
                    if (!reconnected)
                    {
                        // A failed reconnect counts as restored only if the anchor, the delete
                        // fingerprint, field 1001 and a valid path are all back as before.
                        // Otherwise the result asks for action.
                        bool restored = AllItems.Contains(plan.anchor) && AiDeleteFingerprint() == beforeFingerprint && PipeData(plan.pipe, 1001) == beforeOpc && VerifyAiReconnectedPath(plan.pipe);
                        results.Add(new { status = restored ? "reconnect_failed_restored" : "reconnect_failed_unverified", anchorId = request.AnchorId, pipeId = oldPipeId, oldPathRestored = restored, actionRequired = !restored }); mayHaveData = !restored; halted = true; break;
                    }
                    // The target port is resolved again because the reconnect may have changed the
                    // Grid or Ellipse; the check below reads the current port field.
                    var refetchedOnOriginalSuffix = ResolveAiPipePort(snapshot, request.TargetItem, request.TargetPort);
                    // The check expects the same pipe id, suffix and number, exactly one removed
                    // id (this anchor) and no new ids. The moved end's field must now equal the
                    // target, and the target port must hold the end letter plus the suffix.
                    bool preserved = AllItems.Contains(plan.pipe) && plan.pipe.Id == oldPipeId && PipeData(plan.pipe, 2) == oldSuffix && PipeData(plan.pipe, 1) == oldNumber && !AllItems.Contains(plan.anchor) && beforeIds.Except(AllItems.Select(i => i.Id)).SequenceEqual(new[] { request.AnchorId }) && AllItems.All(i => beforeIds.Contains(i.Id)) && PipeData(plan.pipe, plan.eOwner ? 391 : 392) == PipeData(refetchedOnOriginalSuffix.Item, 2) && PipeData(refetchedOnOriginalSuffix.Item, PipePortIndex(refetchedOnOriginalSuffix.Ellipse)) == (plan.eOwner ? "o" : "i") + oldSuffix && VerifyAiReconnectedPath(plan.pipe);
                    // The non-short-circuit & runs the topology check even when the preservation
                    // check has failed.
                    bool verified = preserved & VerifyAiReconnectedOpcTopology(plan.pipe);
                    results.Add(new { status = verified ? "reconnected" : "reconnect_not_verified", anchorId = request.AnchorId, pipeId = oldPipeId, originalSuffix = oldSuffix, targetItem = request.TargetItem, targetPort = request.TargetPort, verified, actionRequired = !verified }); if (!verified) { halted = true; mayHaveData = true; break; } completed++;
                }
                catch (Exception ex) { halted = true; bool mightMutate = started; mayHaveData = mightMutate; results.Add(new { status = mightMutate ? "reconnect_update_failed" : "anchor_reconnect_rejected", anchorId = request.AnchorId, message = ex.Message, actionRequired = mightMutate }); break; }
            }
            // These resets run after a break as well, so cached OPC state and layouts never
            // outlive a partly applied batch.
            _aiOpcStateId = "";
            ResetAiHmbLayouts();
            // Drops grouped grids whose DrawingItem tag is gone, such as removed anchors.
            groupedGrids.RemoveAll(g => g.Tag is DrawingItem item && !AllItems.Contains(item));
            // For example, with five requests where the third fails, attempted is 3 and
            // reconnected is 2. The fourth and fifth appear in notReconnectedAnchors, and
            // completed is false.
            return new
            {
                status = "anchor_reconnect_batch_result",
                requested = requests.Length,
                attempted,
                reconnected = completed,
                completed = !halted && completed == requests.Length,
                stopped = halted,
                auditRequiredBeforeRetry = mayHaveData,
                anchorResults = results,
                notReconnectedAnchors = requests.Skip(attempted).Select(r => new { anchorId = r.AnchorId, targetItem = r.TargetItem, targetPort = r.TargetPort }).ToArray(),
                remainder = "Inspect every result. Existing pipes are reused; no new pipes created. Refresh pipe/OPC state before more edits. Never automatically retry a stopped batch."
            };
        }

        internal void CheckAiPipeSnapshot(PesPipeSnapshot s)
        {
            // The snapshot must reference the same canvas and item collection instances, not equal
            // copies. The sheet id and fluid mode must also match.
            if (!_isAiMode || !IsEnabled || !ReferenceEquals(s.Canvas, FlowSheet) || !ReferenceEquals(s.Items, AllItems) || s.SheetId != _activeFlowSheetId || s.NonNewtonian != IsNonNewtonian) throw new PesPipeRejectedException("Project, sheet, fluid mode or AI state changed. Request fresh pipe state.", "connection_rejected");
            if (!FlowSheet.IsVisible) throw new PesPipeRejectedException("The Flowsheet tab is hidden. Request get_pipe_connection_state to activate it before connecting.", "connection_rejected");
        }
        internal PesPipePort ResolveAiPipePort(PesPipeSnapshot s, string item, string port)
        {
            CheckAiPipeSnapshot(s);
            // Only ports listed in the snapshot are accepted, and the value stored for each one is
            // the DrawingItem seen at snapshot time.
            if (!s.Ports.TryGetValue((item, port), out var expected)) throw new PesPipeRejectedException($"Connection point was not present in the supplied state: {item}/{port}", "connection_rejected");
            var matches = AllItems.Where(i => i.Id == item).ToArray(); if (matches.Length != 1 || !ReferenceEquals(matches[0], expected)) throw new PesPipeRejectedException($"Equipment was removed or replaced: {item}. Request fresh pipe state.", "connection_rejected");
            // Exactly one Grid tagged with that item must exist. Zero or two means the rendered
            // equipment is out of sync with the item.
            var grids = FlowSheet.Children.OfType<System.Windows.Controls.Grid>().Where(g => ReferenceEquals(g.Tag, expected)).ToArray(); if (grids.Length != 1) throw new PesPipeRejectedException($"Expected one current equipment Grid: {item}; found {grids.Length}", "connection_rejected");
            // The port Ellipse is matched by Name and must point back to its own Grid through Tag.
            var ellipses = grids[0].Children.OfType<System.Windows.Shapes.Ellipse>().Where(e => e.Name == port).ToArray(); if (ellipses.Length != 1 || !ReferenceEquals(ellipses[0].Tag, grids[0])) throw new PesPipeRejectedException($"Current connection point missing/ambiguous: {item}/{port}", "connection_rejected");
            var p = new PesPipePort(expected, grids[0], ellipses[0]);
            // Field 2 serves as the endpoint key in the pipe fields 391 and 392. It must be
            // nonblank and unique in AllItems, ignoring case.
            if (string.IsNullOrWhiteSpace(PipeData(p.Item, 2)) || AllItems.Count(i => string.Equals(PipeData(i, 2), PipeData(p.Item, 2), StringComparison.OrdinalIgnoreCase)) != 1) throw new PesPipeRejectedException("Endpoint equipment tags must be unique and nonempty.", "connection_rejected");
            return p;
        }
        /// <summary>
        /// Returns the first pipe on the active sheet whose connectors, end fields 391 and 392, and
        /// port fields ("o" on the from port, "i" on the to port, plus the suffix) all agree.
        /// </summary>
        internal DrawingItem FindExistingAiPipe(PesPipePort from, PesPipePort to) => AllItems.FirstOrDefault(i =>
            IsAiPipeConnector(i)
            && i.SheetId == _activeFlowSheetId
            && PipeEndpointMatches(i.StartConnector, from.Item, from.Ellipse.Name)
            && PipeEndpointMatches(i.EndConnector, to.Item, to.Ellipse.Name)
            && PipeData(i, 391) == PipeData(from.Item, 2)
            && PipeData(i, 392) == PipeData(to.Item, 2)
            && PipeData(from.Item, PipePortIndex(from.Ellipse)) == "o" + PipeData(i, 2)
            && PipeData(to.Item, PipePortIndex(to.Ellipse)) == "i" + PipeData(i, 2));

        internal (PesPipePort from, PesPipePort to) PrepareAiPipePair(PesPipeSnapshot s, PesPipePair pair)
        {
            var a = ResolveAiPipePort(s, pair.FromItem, pair.FromPort); var b = ResolveAiPipePort(s, pair.ToItem, pair.ToPort);
            if (ReferenceEquals(a.Item, b.Item)) throw new PesPipeRejectedException("Self connections are not supported.", "connection_rejected");
            var existing = FindExistingAiPipe(a, b);
            // A matching pipe only has its path and OPC link re-verified. The early return skips
            // the checks below and does not take _aiPipeOwnsMode.
            if (existing != null)
            {
                if (!HasVerifiedAiPipePath(existing, a, b) || !VerifyAiOpcConnector(existing, a.Item, b.Item)) throw new PesPipeRejectedException("Existing pipe has no verified rendered route. Inspect before retrying.", "connection_not_verified");
                return (a, b);
            }
            if (!OffPageConnectionCore.CanUseOpcEllipse(a.Item, a.Ellipse.Name, true) || !OffPageConnectionCore.CanUseOpcEllipse(b.Item, b.Ellipse.Name, false)) throw new PesPipeRejectedException("OPC direction is invalid: Sender destination elli01; Receiver source elli02.", "connection_rejected");
            // Only the failure code from the OPC creation evaluation is used; its other outputs
            // are discarded.
            if (!OffPageConnectionCore.TryEvaluateConnectorCreation(AllItems, a.Item, b.Item, out var _, out var _, out var _, out var _, out var code)) throw new PesPipeRejectedException(code, "opc_prerequisite_failed");
            if (PipePortOccupied(a) || PipePortOccupied(b)) throw new PesPipeRejectedException("A connection point is already occupied. Use a Branch with separate free ports.", "port_occupied");
            // Any pending manual connect, palette, reconnect, route-edit or preview state blocks
            // the AI from taking the editing mode.
            if (_aiPipeOwnsMode || isConnecting || isPaletteClickMode || _isReconnecting || IsConnectorRouteEditMode() || previewPathLines.Count > 0 || _reconnectObstacle.Count > 0) throw new PesPipeRejectedException("A different editing operation is pending.", "connection_rejected");
            if (shapeObstacleMap == null) throw new PesPipeRejectedException("Shape obstacle map is unavailable.", "connection_rejected");
            foreach (var portToValidate in new[] { a, b })
            {
                var point = PipePortPoint(portToValidate);
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) throw new PesPipeRejectedException("Endpoint coordinates are not finite.", "connection_rejected");
                // The same 20-unit cell mapping as in the reconnect check, here cast to int for
                // the bounds test.
                int xIndex = (int)Math.Round(point.X / 20), yIndex = (int)Math.Round(point.Y / 20);
                if (xIndex < 0 || yIndex < 0 || xIndex >= shapeObstacleMap.GetLength(0) || yIndex >= shapeObstacleMap.GetLength(1)) throw new PesPipeRejectedException("Endpoint is outside routing grid.", "connection_rejected");
            }
            if (startConnector != null || goalConnector != null) throw new PesPipeRejectedException("A previous connection point is still selected.", "connection_rejected");
            // Clears cached preview grids so a later preview starts without stale endpoints.
            _lastPreviewStartGrid = _lastPreviewEndGrid = null;
            var startPoint = PipePortPoint(a); var endPoint = PipePortPoint(b);
            // Two ports that round to the same cell are rejected. For example, X 401 and 409 both
            // give 20, and Y 100 and 110 both give 5.
            if (Math.Round(startPoint.X / 20) == Math.Round(endPoint.X / 20) && Math.Round(startPoint.Y / 20) == Math.Round(endPoint.Y / 20)) throw new PesPipeRejectedException("Endpoints occupy the same routing cell.", "connection_rejected");
            // The mode flag is set only after every check has passed, so a rejected pair never
            // leaves it claimed.
            _aiPipeOwnsMode = true;
            AiOperationText.Text = "Pipe Connecting";
            AiTargetText.Text = PipeData(a.Item, 2) + " → " + PipeData(b.Item, 2);
            return (a, b);
        }
    }
}
