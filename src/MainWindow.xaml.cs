/*
 * Pairs two off-page connection items (OPCs) on different flowsheets and deletes batches of
 * drawing items, and both reject any request whose preconditions do not hold. Pairing checks the
 * Sender and its upstream pipe, then runs OffPageConnectionCore.TryChangePair. It re-verifies the
 * pair before and after the follow-up refreshes, and rolls back only if the pair was never
 * established. Deletion compares a JSON fingerprint of all items against the caller's snapshot. It
 * then expands the requested IDs into a plan and deletes the pipes before the shapes, checking
 * after each step. Finally it returns a verification report instead of undoing partial work.
 */
using Fluent;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static System.Runtime.InteropServices.JavaScript.JSType;
using Color = System.Windows.Media.Color;
using Exception = System.Exception;
using File = System.IO.File;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    /// 
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns an anonymous status object: "already_paired" when the link exists and verifies,
        /// "paired" after a new link is made. Every refusal is raised as a
        /// PesPipeRejectedException.
        /// </summary>
        object PairAiOpc(string senderId, string receiverId, System.Threading.CancellationToken token)
        {
            // Resolves an ID to exactly one OPC item, whose tag (PipeData slot 2) must be nonempty
            // and unique across all items, ignoring case.
            DrawingItem Resolve(string id)
            {
                var matches = AllItems.Where(m => m.Id == id && OffPageConnectionCore.IsOpc(m)).ToArray();
                if (matches.Length != 1) throw new PesPipeRejectedException("OPC ID is missing or ambiguous: " + id, "connection_rejected");
                if (string.IsNullOrWhiteSpace(PipeData(matches[0], 2)) || AllItems.Count(n => string.Equals(PipeData(n, 2), PipeData(matches[0], 2), StringComparison.OrdinalIgnoreCase)) != 1) throw new PesPipeRejectedException("OPC tags must be unique and nonempty.", "connection_rejected");
                return matches[0];
            }
            // Readiness and cancellation are checked before any lookup or mutation.
            CheckAiOpcReady(); token.ThrowIfCancellationRequested();
            var a = Resolve(senderId); var b = Resolve(receiverId);
            // Equal IDs are rejected, and so are two distinct OPCs on the same sheet.
            if (senderId == receiverId || a.SheetId == b.SheetId) throw new PesPipeRejectedException("Choose two OPCs on different Flowsheets.", "connection_rejected");
            // The Sender must already be an OPC Sender fed by a physical pipe. That pipe's slot
            // 392 must equal the Sender's tag, its end connector must sit on the Sender's "elli01"
            // port, and its stored equipment end must verify.
            var masterPipe = OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, a);
            if (!OffPageConnectionCore.IsOpcs(a) || masterPipe == null || !OffPageConnectionCore.IsPhysicalPipe(masterPipe) || PipeData(masterPipe, 392) != PipeData(a, 2) ||
                !PipeEndpointMatches(masterPipe.EndConnector, a, "elli01") || !VerifyAiStoredEquipmentEnd(masterPipe, true))
                throw new PesPipeRejectedException("Create and verify the upstream equipment-to-Sender pipe first.", "sender_pipe_required");
            // Makes the call idempotent: if the pair already exists, nothing is changed.
            if (AiOpcPairMatches(a, b) && VerifyAiOpcMaster(masterPipe))
                return new { status = "already_paired", senderId = a.Id, receiverId = b.Id, pairId = a.OpcPairId };
            // Replacing a link is not allowed. Either side may not carry a pair ID or a nonempty
            // slot-11 reference, and the Receiver may not have its own connector or already be a
            // Sender.
            if (!string.IsNullOrWhiteSpace(a.OpcPairId) || !EmptyPipeRef(PipeData(a, 11)) || !string.IsNullOrWhiteSpace(b.OpcPairId) || !EmptyPipeRef(PipeData(b, 11)) ||
                OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, b) != null || OffPageConnectionCore.IsOpcs(b))
                throw new PesPipeRejectedException("Existing or inconsistent OPC links cannot be replaced. Inspect get_opc_state.", "connection_rejected");
            // The rollback delegate is captured before any change so that the state before pairing
            // can be restored.
            var rollback = CaptureAiOpcRollback(a, b, masterPipe);
            // changed marks the point after which a failure is reported instead of rolled back.
            bool changed = false; _aiOpcStateId = "";
            try
            {
                // The Receiver is passed first and the Sender second. A false result carries the
                // blocker text as the rejection message.
                if (!OffPageConnectionCore.TryChangePair(AllItems, b, a, out var displaced, out var blocker))
                    throw new PesPipeRejectedException(blocker, "connection_rejected");
                // Pairing must not displace another OPC, and the new pair must verify at once.
                if (displaced != null || !AiOpcPairMatches(a, b) || !VerifyAiOpcMaster(masterPipe)) throw new PesPipeRejectedException("The OPC pair could not be verified.", "pair_not_verified");
                // From here on the pair counts as committed, so later failures skip the rollback.
                changed = true;
                WinHelper.MarkDirty("OPC pair created by AI");
                // Follow-up refreshes: the dirty flag, unused OPC roles, sheet link info, OPCC
                // errors, open OPCC windows, the calculation direction and the run button state.
                OffPageConnectionCore.ResetUnusedOpcRoles(AllItems);
                SyncOpcSheetLinkInfo(true);
                opccWindow.RefreshAllOpccErrors(AllItems);
                LineCalculation.RefreshOpenWindowsByType("opcc");
                new LineCalculation().SelectConnectorCalculationDirection(AllItems, null);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                // The refreshes above must not have altered the pair; if they did, the catch
                // reports paired_update_failed.
                if (!AiOpcPairMatches(a, b) || !VerifyAiOpcMaster(masterPipe)) throw new InvalidOperationException("OPC topology changed during native updates.");
                return new { status = "paired", senderId = a.Id, receiverId = b.Id, pairId = a.OpcPairId };
            }
            catch (Exception ex)
            {
                // Once committed, the pair is kept and the failure is wrapped with the flag set to
                // true.
                if (changed) throw new PesPipeExecutionException("paired_update_failed", "The pair was verified but a subsequent native update failed: " + ex.Message, true, ex);
                // Before commit the changes are rolled back and the original exception is
                // rethrown. A failed rollback is reported as rollback_failed instead.
                try { rollback(); } catch (Exception rollbackEx) { throw new PesPipeExecutionException("rollback_failed", rollbackEx.Message, true, rollbackEx); }
                throw;
            }
        }
        /// <summary>
        /// Centre of the port ellipse in FlowSheet coordinates: for example Margin.Left 10 and
        /// Width 8 give x = 14 in the port's grid, which is then translated.
        /// </summary>
        Point PipePortPoint(PesPipePort p) => p.Grid.TranslatePoint(new Point(p.Ellipse.Margin.Left + p.Ellipse.Width / 2, p.Ellipse.Margin.Top + p.Ellipse.Height / 2), FlowSheet);

        /// <summary>
        /// A port is occupied if the item's data slot for that port holds a nonempty reference, or
        /// if any item's start or end connector points at this item and port name.
        /// </summary>
        bool PipePortOccupied(PesPipePort p) => !EmptyPipeRef(PipeData(p.Item, PipePortIndex(p.Ellipse))) ||
            AllItems.Any(i => PipeEndpointMatches(i.StartConnector, p.Item, p.Ellipse.Name) || PipeEndpointMatches(i.EndConnector, p.Item, p.Ellipse.Name));

        /// <summary>
        /// Items are sorted by ordinal ID, so the string does not depend on list order. Each item
        /// contributes its OPC link fields and data slots 0–22 and 381–394. Any change to these, to
        /// the revision or to the active sheet yields a different string.
        /// </summary>
        string AiDeleteFingerprint() => JsonSerializer.Serialize(new
        {
            revision = AiDocumentRevision, activeFlowSheetId = _activeFlowSheetId,
            items = AllItems.OrderBy(i => i.Id, StringComparer.Ordinal).Select(i => new { i.Id, i.SheetId, i.OpcRole, i.OpcPairId, i.ConnectedOpcId, i.MasterConnectorId, i.PsedConnectorId, i.ContinuationSide, Data = Enumerable.Range(0, 23).Concat(Enumerable.Range(381, 14)).Select(n => PipeData(i, n)).ToArray() }).ToArray()
        });

        /// <summary>
        /// Deletes the requested items together with the continuations and anchors that depend on
        /// them, then reports what actually happened. Deletions already made are never undone.
        /// </summary>
        internal object DeleteAiItems(PesPipeSnapshot snapshot, string[] ids, System.Threading.CancellationToken token)
        {
            CheckAiOpcReady(); CheckAiPipeSnapshot(snapshot); token.ThrowIfCancellationRequested();
            // A stale snapshot is refused before anything is planned.
            if (snapshot.DeleteFingerprint != AiDeleteFingerprint()) throw new PesPipeRejectedException("Items or connections changed. Request fresh pipe state.", "stale_delete_state");
            // Batch size must be 1 to 100 with no ordinal duplicates. For example, ["A","A"] has 1
            // distinct ID against a length of 2 and is rejected, while "a" and "A" count as
            // different IDs.
            if (ids.Length < 1 || ids.Length > 100 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new PesPipeRejectedException("Supply 1..100 unique item IDs.", "delete_rejected");
            var all = AllItems.ToArray(); var requested = new HashSet<string>(ids, StringComparer.Ordinal);
            // Each ID is resolved against the array copied above, in request order. A single
            // missing ID rejects the whole batch.
            var selectedItems = ids.Select(id => all.FirstOrDefault(i => i.Id == id && requested.Contains(i.Id)) ?? throw new PesPipeRejectedException("Item no longer exists in the active Flowsheet: " + id, "delete_rejected")).ToArray(); var planned = new HashSet<DrawingItem>(selectedItems);
            var selectedShapes = selectedItems.Where(i => !IsAiPipeConnector(i)).ToArray();
            // A selected OPC that is paired brings its master pipe's continuation into the plan,
            // but not the master pipe itself.
            foreach (var opc in selectedShapes.Where(OffPageConnectionCore.IsOpc))
            {
                if (string.IsNullOrWhiteSpace(opc.OpcPairId)) continue;
                var master = OffPageConnectionCore.GetMasterPipe(AllItems, opc.OpcPairId);
                var psed = master == null ? null : OffPageConnectionCore.GetPsedForMaster(AllItems, master);
                if (psed != null) planned.Add(psed);
            }
            // Each planned pipe also brings in its continuation.
            foreach (var master in planned.Where(IsAiPipeConnector).ToArray())
            {
                var psed = OffPageConnectionCore.GetPsedForMaster(AllItems, master);
                if (psed != null) planned.Add(psed);
            }
            // Anchors attached to a planned pipe's tag are planned too.
            foreach (var pipe in planned.Where(IsAiPipeConnector).ToArray())
                foreach (var anchor in FindAnchorsConnectedToConnector(PipeData(pipe, 2))) planned.Add(anchor);
            // All planned items are validated before any deletion, so a bad tag or an unresolvable
            // sheet stops the batch with nothing removed.
            foreach (var item in planned)
            {
                var tag = PipeData(item, 2);
                if (string.IsNullOrWhiteSpace(tag) || all.Count(i => string.Equals(PipeData(i, 2), tag, StringComparison.OrdinalIgnoreCase)) != 1 || !TryGetFlowSheetContext(item.SheetId, out _))
                    throw new PesPipeRejectedException("Deletion requires unique tags and valid sheet contexts: " + item.Id, "delete_rejected");
            }
            var shapeTags = selectedShapes.Select(i => PipeData(i, 2)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each end of a surviving pipe whose item is deleted should keep an anchor afterwards
            // ("o" plus the pipe tag for a start end, "i" for an end).
            var expectedAnchors = all.Where(IsAiPipeConnector).Where(i => !planned.Contains(i))
                .SelectMany(i => new[] { (Pipe: i, Start: true, Item: ConnectedAnchor(i.StartConnector)), (Pipe: i, Start: false, Item: ConnectedAnchor(i.EndConnector)) }).Where(e => e.Item != null && planned.Contains(e.Item)).ToArray();
            // Serialized OPC state from before the deletion, compared afterwards to find OPCs that
            // were affected.
            var opcBefore = all.Where(OffPageConnectionCore.IsOpc).ToDictionary(i => i.Id, i => JsonSerializer.Serialize(new { i.OpcRole, i.OpcPairId, i.ConnectedOpcId, i.MasterConnectorId, i.PsedConnectorId, Data = i.Data.ToArray() }));
            // Kind is decided in order: an anchor first, then a continuation, then a pipe,
            // otherwise a shape.
            var before = all.ToDictionary(i => i.Id, i => new { id = i.Id, tag = PipeData(i, 2), sheet = i.SheetId, kind = IsAnchorItem(i) ? "anchor" : OffPageConnectionCore.IsPsed(i) ? "continuation" : IsAiPipeConnector(i) ? "pipe" : "shape" }, StringComparer.Ordinal);
            var plannedIds = new HashSet<string>(planned.Select(i => i.Id), StringComparer.Ordinal);
            var log = new List<object>(); var attempted = new HashSet<string>(StringComparer.Ordinal); string failure = null; string attemptedId = null;
            // Continuation pipes come first (key 0), then the other planned pipes, then the
            // selected shapes. OrderBy is stable, so plan order holds within each group.
            var order = planned.Where(IsAiPipeConnector).OrderBy(i => OffPageConnectionCore.IsPsed(i) ? 0 : 1).Concat(selectedShapes).ToArray();

            try
            {
                foreach (var item in order)
                {
                    // An item already removed as a side effect of an earlier deletion is skipped
                    // and not counted as attempted.
                    token.ThrowIfCancellationRequested(); if (!AllItems.Contains(item)) continue;
                    attemptedId = item.Id; attempted.Add(item.Id);
                    // A false result or an item that is still present counts as failure.
                    if ((IsAiPipeConnector(item) ? DeleteSelectedConnector(item, false) : DeleteSelectedShape(item, false)) is false || AllItems.Contains(item)) throw new InvalidOperationException("Native deletion was not verified: " + item.Id);
                    // After each step, an unplanned item that has vanished, or a new item that is
                    // not an OPC anchor, stops the remaining deletions.
                    if (all.Where(i => !planned.Contains(i) && !AllItems.Contains(i)).Select(i => i.Id).ToArray().Length != 0 || AllItems.Any(i => !before.ContainsKey(i.Id) && !IsOpcAnchorItem(i))) throw new InvalidOperationException("Unexpected item changes detected; remaining deletions stopped.");
                }
            }
            catch (Exception ex) { failure = ex is OperationCanceledException ? "Deletion cancelled. Earlier deletions remain." : ex.Message; log.Add(new { id = "delete_stopped", tag = attemptedId, message = failure }); }
            finally { _aiOpcStateId = ""; ResetAiHmbLayouts(); groupedGrids.RemoveAll(g => !FlowSheet.Children.Contains(g)); groupedConnectors.RemoveAll(m => !AllItems.Contains(m)); }
            // Everything below measures the real outcome, whether the loop finished or stopped.
            var remaining = new HashSet<string>(AllItems.Select(i => i.Id), StringComparer.Ordinal);
            var deletedItems = before.Values.Where(i => !remaining.Contains(i.id)).ToArray();
            var deletedTags = new HashSet<string>(deletedItems.Where(i => i.kind == "pipe" || i.kind == "continuation").Select(i => i.tag), StringComparer.Ordinal);
            var deletedItemTags = new HashSet<string>(deletedItems.Select(i => i.tag), StringComparer.OrdinalIgnoreCase);
            // Tags are compared ignoring case: no remaining item may carry the tag of a deleted
            // item.
            var tagsOK = !AllItems.Any(i => deletedItemTags.Contains(PipeData(i, 2)));
            // An OPC counts as changed if it is new or its serialized state differs from the
            // earlier record.
            var changedOpcIds = AllItems.Where(OffPageConnectionCore.IsOpc).Where(i => !opcBefore.TryGetValue(i.Id, out var ov) || ov != JsonSerializer.Serialize(new { i.OpcRole, i.OpcPairId, i.ConnectedOpcId, i.MasterConnectorId, i.PsedConnectorId, Data = i.Data.ToArray() })).Select(i => i.Id).ToArray();
            var newAnchors = AllItems.Where(i => IsOpcAnchorItem(i) && !before.ContainsKey(i.Id)).ToArray();
            // Anchor check: every new item must be a separate anchor item, their count must equal
            // the pipe ends that were expected to leave an anchor behind, and each such end must
            // now be held by an anchor naming its pipe end.
            var anchorsOK = newAnchors.All(a => a.SheetId != a.Id && IsAnchorItem(a)) && newAnchors.Length == expectedAnchors.Length && expectedAnchors.All(e => FindAnchorsConnectedToConnector(PipeData(e.Pipe, 2)).Any(a => a.Data[3].StartsWith(e.Start ? "o" : "i", StringComparison.OrdinalIgnoreCase)));
            // Verified only if nothing failed, every planned ID is gone and both the tag and the
            // anchor checks pass. For example, a clean loop that leaves one planned anchor behind
            // still reports partial.
            bool verified = (failure == null && plannedIds.All(id => !remaining.Contains(id))) & tagsOK & anchorsOK;
            // Skipped lists requested IDs that were never attempted, either because they were
            // already gone or because the loop stopped before them.
            return new
            {
                status = "delete_batch_result", completed = verified, partial = !verified, stateInspectionRequired = !verified, requested = ids,
                deleted_count = deletedItems.Length, deletedItems,
                deletedItemIds = deletedItems.Where(i => !remaining.Contains(i.id)).Select(i => i.id).ToArray(),
                remainingItemIds = ids.Where(remaining.Contains).ToArray(), skipped = ids.Where(i => !attempted.Contains(i)).ToArray(),
                created_anchors = newAnchors.Select(a => new { id = a.Id, tag = PipeData(a, 2), sheetId = a.SheetId, standardType = PipeData(a, 3), anchorCategory = PipeData(a, 23) }).ToArray(),
                anchorRequestVerified = anchorsOK,
                retainedAnchorItemIds = expectedAnchors.Select(e => e.Item.Id).Distinct().Where(remaining.Contains).ToArray(),
                tagsLookRight = tagsOK,
                changedOpcIds, log,
                message = verified ? "Native deletion verified. Refresh context and pipe/OPC state before further edits." : "Deletion stopped or verification failed. Inspect actual state; do not retry blindly. Earlier deletions remain."
            };
        }
    }
}
