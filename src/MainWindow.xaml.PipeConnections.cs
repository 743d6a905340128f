/*
 * Builds the pipe and off-page-connector (OPC) state that an AI client reads, checks stored pipe
 * links against it, and pairs OPCs in batches. GetAiPipeConnectionState first requires an idle
 * window, then scans the active canvas into a snapshot keyed by item ID and port name, and returns
 * that snapshot alongside an anonymous result describing shapes, anchors and pipes. GetAiOpcState
 * stores a state ID, fingerprint and document revision in shared fields. PairAiOpcBatch compares
 * those fields first, so each batch must follow a fresh GetAiOpcState with no change in between.
 * The Verify helpers cross-check pipe data slots 391/392 against equipment port slots and the live
 * endpoint elements.
 */
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace OBLELIX;

public partial class MainWindow : Fluent.RibbonWindow
{
    /// <summary>
    /// Returns the internal snapshot for later port lookups together with the public result. Throws
    /// PesPipeRejectedException with status "connection_rejected" when AI mode is off, the window
    /// is disabled, or a placement, connection, reconnection or route edit is still pending.
    /// </summary>
    internal (PesPipeSnapshot Snapshot, object PublicResult) GetAiPipeConnectionState()
    {
        // Throws unless called on the window's UI thread, because the method reads canvas elements
        // and window state.
        Dispatcher.VerifyAccess();
        if (!_isAiMode || !IsEnabled)
        {
            throw new PesPipeRejectedException("AI/PES main window is not ready.", "connection_rejected");
        }

        if (_aiPipeOwnsMode || isPaletteClickMode || isConnecting || _isReconnecting || IsConnectorRouteEditMode())
        {
            throw new PesPipeRejectedException("Finish the pending placement/connection/route edit before requesting pipe state.", "connection_rejected");
        }

        // Activates the active sheet and focuses its canvas before FlowSheet.Children is scanned.
        ActivateFlowSheetContext(_activeFlowSheetId, activateDocument: true, focusCanvas: true);

        // Forces a layout pass so that the port points and grid bounds read below reflect the
        // current arrangement.
        FlowSheet.UpdateLayout();

        var snapshot = new PesPipeSnapshot { DeleteFingerprint = AiDeleteFingerprint(), Canvas = FlowSheet, Items = AllItems, SheetId = _activeFlowSheetId, NonNewtonian = IsNonNewtonian };

        var discoveredPorts = new List<PesPipePort>();

        // Only canvas Grids whose Tag is a DrawingItem still in AllItems and of a supported shape
        // are scanned for ports.
        foreach (var shapeGrid in FlowSheet.Children.OfType<Grid>())
        {
            object? tag = shapeGrid.Tag;
            DrawingItem? item = tag as DrawingItem;

            if (item != null && AllItems.Contains(item) && SupportedAiConnectionShape(item))
            {
                // Ports are keyed by item ID, so the whole request is rejected if this ID occurs
                // more than once in AllItems.
                if (AllItems.Count(x => x.Id == item.Id) != 1)
                {
                    throw new PesPipeRejectedException("Duplicate drawing IDs.", "connection_rejected");
                }

                // Only ellipses that map to a port index are ports; any other ellipse inside the
                // shape is ignored.
                foreach (var ellipse in shapeGrid.Children.OfType<Ellipse>().Where(e => PipePortIndex(e) >= 0))
                {
                    // The key is (item ID, ellipse name). A repeated ellipse name, or a second
                    // grid tagged with the same item, fails TryAdd and rejects the request.
                    if (!snapshot.Ports.TryAdd((item.Id, ellipse.Name), item))
                    {
                        throw new PesPipeRejectedException("Duplicate connection point IDs.", "connection_rejected");
                    }

                    discoveredPorts.Add(new PesPipePort(item, shapeGrid, ellipse));
                }
            }
        }

        // The visible placement area is computed once and then tested against every port point
        // below.
        var visibleArea = AiVisiblePlacementArea();

        // Groups ports per equipment ID, so shapes without any port ellipse do not appear in the
        // result. Type, description, OPC entry and bounds are all taken from the first port's item
        // and grid.
        var portResults = discoveredPorts.GroupBy(p => p.Item.Id).Select(group =>
        {
            PesPipePort representative = group.First();

            return new
            {
                id = representative.Item.Id,
                type = PipeData(representative.Item, 2),
                description = PipeData(representative.Item, 1),
                off_page = OBLELIX.Helpers.OffPageConnectionCore.IsOpc(representative.Item) ? AiOpcEntry(representative.Item) : null,
                bounds = AiRectData(GetBounds(representative.Grid)),
                ports = group.Select(p =>
                {
                    Point physical = PipePortPoint(p);
                    string name = p.Ellipse.Name;

                    // Only equipment whose description starts with "hexr" gets a role: ports at
                    // index 5 or 6 are "tube" and every other port is "shell".
                    string connectionRole = PipeData(p.Item, 1).StartsWith("hexr", StringComparison.OrdinalIgnoreCase)
                        ? (PipePortIndex(p.Ellipse) is 5 or 6 ? "tube" : "shell")
                        // All other port order is model-specific; do not invent a Shell/Tube guess.
                        : "unspecified";

                    return new
                    {
                        name,
                        x = AiNumber(physical.X),
                        y = AiNumber(physical.Y),
                        connection_role = connectionRole,
                        can_use_as_opc_source = OBLELIX.Helpers.OffPageConnectionCore.CanUseOpcEllipse(p.Item, p.Ellipse.Name, selectingStart: true),
                        can_use_as_opc_destination = OBLELIX.Helpers.OffPageConnectionCore.CanUseOpcEllipse(p.Item, p.Ellipse.Name, selectingStart: false),
                        occupied = PipePortOccupied(p),
                        added_pipe_ref = PipeData(p.Item, PipePortIndex(p.Ellipse)),
                        in_visible_placement_area = visibleArea.Contains(physical),
                    };
                }).ToArray(),
            };
        }).ToArray();

        // Lists connectors on the active sheet only. Their endpoints are resolved against the
        // snapshot ports, so an endpoint on an item that was not scanned resolves to null.
        var pipes = AllItems.Where(
            i => i.SheetId == _activeFlowSheetId
                && IsAiPipeConnector(i)).Select(i => new
                {
                    id = i.Id,
                    tag = PipeData(i, 2),
                    article = PipeData(i, 3),
                    off_page_pipe_type = OBLELIX.Helpers.OffPageConnectionCore.IsPsed(i) ? "continuation" : "physical_pipe",
                    master_connector_id = i.MasterConnectorId,
                    psed_connector_id = i.PsedConnectorId,
                    start_endpoint = FindAiPipeEndpoint(snapshot, i, true),
                    end_endpoint = FindAiPipeEndpoint(snapshot, i, false),
                    added_pipe_ref = PipeData(i, 391),
                    destination_ref = PipeData(i, 392),
                    stored_validation = InspectExistingAiPipe(snapshot, i),
                }).ToArray();

        // Anchors are filtered to the active sheet in the same way as pipes.
        var anchors = AllItems.Where(i => i.SheetId == _activeFlowSheetId && IsAnchorItem(i)).Select(i => new { id = i.Id, tag = PipeData(i, 2), sheet_id = i.SheetId, kind = PipeData(i, 3), description = PipeData(i, 23) }).ToArray();

        // The palette ID follows the current fluid mode: "prnn01" when non-Newtonian, otherwise
        // "prli01".
        var result = new
        {
            status = "pipe_connection_state",
            state_id = snapshot.Id,
            sheet_id = snapshot.SheetId,
            pipe_palette_id = IsNonNewtonian ? "prnn01" : "prli01",
            coordinate_space = "Flowsheet DIPs; choose IDs, never return click coordinates.",
            shape_id_data_index = USER_SHAPE_ID_DATA_INDEX,
            shapes = portResults,
            anchors,
            pipes,
            next = "Connect existing equipment on the active sheet by item/port IDs from fresh get_pipe_connection_state. connect_pipe_pairs invokes the native Ellip-to-Ellip creation and A* routing pipeline directly, with no physical mouse input, hover, viewport movement or zoom requirement. Offscreen endpoints are supported inside the routing grid. One pipe per port; no self connections, OPC-to-OPC links, pipe splitting or automatic branches. For off-page work read offpage help BEFORE editing: create all upstream equipment-to-Sender OPC pipes first, call get_opc_state once then pair_opcs with a pairs array (1..100 pairs), switch to the Receiver sheet, refresh context/state, and connect Receiver OPC-to-downstream equipment. Sender uses elli01 as the destination; Receiver uses elli02 as the source. Receiver creation requires the paired Sender master pipe. The native pipeline creates the continuation segment and updates the master logical endpoint; never create a separate physical pipe for it. Infer direction from the PFD; do not guess Shell/Tube allocation. Each pair is verified before continuing. Already-connected pairs are checked and returned without duplication. Stop at first failure; earlier successes remain. An unverified new pipe is rolled back. rollback_failed means cleanup is uncertain; stop and inspect. connected_update_failed means the pipe was verified but a later UI/calculation update failed; keep it and stop, never recreate it blindly. For route_not_found inspect get_routing_obstacles and adjust placement. No HMB values are applied; current fluid mode and native defaults are retained.",
        };

        return (snapshot, result);
    }

    /// <summary>
    /// Maps "elli1" through "elli20" (prefix matched case-insensitively) to data indexes 3 through
    /// 22, and maps anything else to -1. For example, "elli01" parses to 1 and yields 3, "elli02"
    /// yields 4, and "elli21" yields -1.
    /// </summary>
    private static int PipePortIndex(string name) => name.StartsWith("elli", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[4..], out int index) && index is >= 1 and <= 20 ? index + 2 : -1;

    /// <summary>
    /// True only when the endpoint element carries the port name, its Tag is a Grid whose Tag is a
    /// DrawingItem, and that owner has the same ID and sheet ID as the item. A blank ID or sheet ID
    /// on the item never matches, and every comparison is ordinal.
    /// </summary>
    private static bool PipeEndpointMatches(FrameworkElement? endpoint, DrawingItem item, string port) => endpoint is { Name: string name, Tag: Grid { Tag: DrawingItem owner } }
        && string.Equals(name, port, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(item.Id)
        && !string.IsNullOrWhiteSpace(item.SheetId)
        && string.Equals(owner.Id, item.Id, StringComparison.Ordinal)
        && string.Equals(owner.SheetId, item.SheetId, StringComparison.Ordinal);

    /// <summary>
    /// For pipe tag "P-1", the start end expects an equipment port slot holding "oP-1" and the end
    /// expects "iP-1". The equipment's tag must equal pipe slot 391 for the start or 392 for the
    /// end, and the pipe's stored connector element must point at that same port.
    /// </summary>
    private static object? FindAiPipeEndpoint(PesPipeSnapshot s, DrawingItem pipe, bool start)
    {
        string reference = (start ? "o" : "i") + PipeData(pipe, 2);
        string tag = PipeData(pipe, start ? 391 : 392);

        var matches = s.Ports.Where(pair => PipeData(pair.Value, PipePortIndex(pair.Key.Item2)) == reference
            && PipeData(pair.Value, 2) == tag
            && PipeEndpointMatches(start ? pipe.StartConnector : pipe.EndConnector, pair.Value, pair.Key.Item2)).ToArray();

        // Returns the endpoint only when exactly one port matches; no match or several matches
        // give null.
        return matches is [var one] ? new { equipment_id = one.Key.Item1, port = one.Key.Item2 } : null;
    }

    private void CheckAiOpcReady()
    {
        Dispatcher.VerifyAccess();
        // Beyond the pipe-state checks, this also rejects while a start or goal connector is still
        // held from an unfinished connection.
        if (!_isAiMode || !IsEnabled || _aiPipeOwnsMode || isPaletteClickMode || isConnecting || _isReconnecting || IsConnectorRouteEditMode() || startConnector != null || goalConnector != null)
        {
            throw new PesPipeRejectedException("Finish the pending edit before reading or pairing OPCs.", "connection_rejected");
        }
    }

    internal object GetAiOpcState()
    {
        CheckAiOpcReady();

        // The new state ID, fingerprint and revision are what PairAiOpcBatch compares; "N" formats
        // the GUID as 32 hex digits with no hyphens.
        _aiOpcStateId = Guid.NewGuid().ToString("N");
        _aiOpcFingerprint = AiOpcFingerprint();
        _aiOpcRevision = AiDocumentRevision;

        return new
        {
            status = "opc_state",
            state_id = _aiOpcStateId,
            sheet_id = _activeFlowSheetId,
            opcs = AllItems.Where(OBLELIX.Helpers.OffPageConnectionCore.IsOpc).Select(AiOpcEntry).ToArray(),
            next = "Connect all upstream equipment to Sender elli01 first; get_opc_state once, pair_opcs with all pairs in one call; switch to Receiver sheet, refresh context/pipe state; connect Receiver elli02 to downstream equipment. Verify complete on both OPCs. Pairing does not create pipes.",
        };
    }

    /// <summary>
    /// Serializes every OPC and pipe connector as JSON. Any change to the listed properties or data
    /// slots changes the string, and PairAiOpcBatch then rejects the batch as stale.
    /// </summary>
    private string AiOpcFingerprint()
    {
        var entries = AllItems
            .Where(i => OBLELIX.Helpers.OffPageConnectionCore.IsOpc(i) || IsAiPipeConnector(i))
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new
            {
                i.Id,
                i.SheetId,
                i.OpcRole,
                i.OpcPairId,
                i.ConnectedOpcId,
                i.MasterConnectorId,
                i.PsedConnectorId,
                i.ContinuationSide,
                Data = new[] { 0, 1, 2, 3, 4, 11, 381, 382, 383, 384, 391, 392, 393, 394 }.Select(n => PipeData(i, n)).ToArray(),
            });

        return JsonSerializer.Serialize(entries);
    }

    private object AiOpcEntry(DrawingItem opc)
    {
        DrawingItem? other = OBLELIX.Helpers.OffPageConnectionCore.GetPairedOpc(AllItems, opc);
        DrawingItem? master = OBLELIX.Helpers.OffPageConnectionCore.GetMasterPipe(AllItems, opc.OpcPairId);
        DrawingItem? psed = OBLELIX.Helpers.OffPageConnectionCore.GetPsed(AllItems, opc.OpcPairId);
        // The status flags build on each other: master_complete needs a matching pair, and
        // complete also needs a verified continuation pipe.
        bool paired = other != null && AiOpcPairMatches(opc, other);
        bool masterComplete = paired && master != null && VerifyAiOpcMaster(master);
        bool physical = masterComplete && psed != null && VerifyAiOpcContinuation(psed);

        return new
        {
            equipment_id = opc.Id,
            tag = PipeData(opc, 2),
            sheet_id = opc.SheetId,
            role = string.IsNullOrWhiteSpace(opc.OpcRole) ? "Unassigned" : opc.OpcRole,
            pair_id = opc.OpcPairId,
            other_opc_id = other?.Id,
            other_opc_tag = other == null ? null : PipeData(other, 2),
            other_sheet_id = other?.SheetId,
            connected_sheet_name = opc.OpcConnectedSheetName,
            physical_port = physical && master != null ? PipeData(master, OBLELIX.Helpers.OffPageConnectionCore.IsOpcs(opc) ? 382 : 381) : null,
            visual_connector_id = OBLELIX.Helpers.OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, opc)?.Id,
            master_pipe_id = master?.Id,
            continuation_pipe_id = psed?.Id,
            paired,
            master_complete = masterComplete,
            complete = physical,
            psed_not_required = OBLELIX.Helpers.OffPageConnectionCore.IsOpcr(opc) && masterComplete && OBLELIX.Helpers.OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, opc) == null && psed == null,
            opc_data = PipeData(opc, 1091),
        };
    }

    /// <summary>
    /// Symmetric pair check. The pair ID must be non-blank and equal ignoring case, each OPC's slot
    /// 11 must equal the other's tag, the two OPCs must be on different sheets, and exactly one
    /// must be a Sender and the other a Receiver.
    /// </summary>
    private static bool AiOpcPairMatches(DrawingItem a, DrawingItem b) => !string.IsNullOrWhiteSpace(a.OpcPairId) && string.Equals(a.OpcPairId, b.OpcPairId, StringComparison.OrdinalIgnoreCase) && string.Equals(PipeData(a, 11), PipeData(b, 2), StringComparison.OrdinalIgnoreCase) && string.Equals(PipeData(b, 11), PipeData(a, 2), StringComparison.OrdinalIgnoreCase) && a.SheetId != b.SheetId && ((OBLELIX.Helpers.OffPageConnectionCore.IsOpcs(a) && OBLELIX.Helpers.OffPageConnectionCore.IsOpcr(b)) || (OBLELIX.Helpers.OffPageConnectionCore.IsOpcr(a) && OBLELIX.Helpers.OffPageConnectionCore.IsOpcs(b)));

    private bool VerifyAiStoredEquipmentEnd(DrawingItem connector, bool start)
    {
        FrameworkElement? endpoint = start ? connector.StartConnector : connector.EndConnector;

        // The endpoint's owner must still be in AllItems, be a supported shape on the pipe's
        // sheet, and sit on a valid port. The "is var" pattern always matches, so the port is
        // actually enforced by the index >= 0 test.
        if (endpoint is { Tag: Grid { Tag: DrawingItem target } } && AllItems.Contains(target) && SupportedAiPipeShape(target) && target.SheetId == connector.SheetId && PipePortIndex(endpoint.Name) is var index && index >= 0)
        {
            // The pipe's slot 391 (start) or 392 (end) must hold the target's tag, and the
            // target's port slot must hold "o" or "i" followed by the pipe tag.
            return PipeData(connector, start ? 391 : 392) == PipeData(target, 2)
                && PipeData(target, index) == ((start ? "o" : "i") + PipeData(connector, 2));
        }

        return false;
    }

    /// <summary>
    /// A master is a physical pipe that starts at verified equipment and ends at the Sender's
    /// elli01 on the Sender's sheet. Its continuation side must be "End", it must have no master of
    /// its own, and it must be the Sender's visual connector.
    /// </summary>
    private bool VerifyAiOpcMaster(DrawingItem master)
    {
        DrawingItem? opcs = OBLELIX.Helpers.OffPageConnectionCore.GetOpcs(AllItems, master.OpcPairId);
        DrawingItem? opcr = OBLELIX.Helpers.OffPageConnectionCore.GetOpcr(AllItems, master.OpcPairId);

        return OBLELIX.Helpers.OffPageConnectionCore.IsPhysicalPipe(master)
            && opcs != null
            && opcr != null
            && AiOpcPairMatches(opcs, opcr)
            && master.ConnectedOpcId == opcs.Id
            && master.SheetId == opcs.SheetId
            && master.ContinuationSide == "End"
            && string.IsNullOrWhiteSpace(master.MasterConnectorId)
            && ReferenceEquals(OBLELIX.Helpers.OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, opcs), master)
            && PipeData(master, 392) == PipeData(opcs, 2)
            && PipeData(opcs, 3) == ("i" + PipeData(master, 2))
            && PipeEndpointMatches(master.EndConnector, opcs, "elli01")
            && VerifyAiStoredEquipmentEnd(master, start: true);
    }

    /// <summary>
    /// A continuation is checked only through a fully verified master, and it must be linked back
    /// from that master through PsedConnectorId.
    /// </summary>
    private bool VerifyAiOpcContinuation(DrawingItem psed)
    {
        DrawingItem? master = OBLELIX.Helpers.OffPageConnectionCore.GetMasterForPsed(AllItems, psed);
        DrawingItem? opcr = OBLELIX.Helpers.OffPageConnectionCore.GetOpcr(AllItems, psed.OpcPairId);

        return OBLELIX.Helpers.OffPageConnectionCore.IsPsed(psed)
            && master != null
            && opcr != null
            && VerifyAiOpcMaster(master)
            && master.PsedConnectorId == psed.Id
            && psed.OpcPairId == master.OpcPairId
            && psed.ConnectedOpcId == opcr.Id
            && psed.SheetId == opcr.SheetId
            && PipeData(psed, 391) == PipeData(opcr, 2)
            && PipeData(opcr, 4) == ("o" + PipeData(psed, 2))
            && PipeEndpointMatches(psed.StartConnector, opcr, "elli02")
            && VerifyAiStoredEquipmentEnd(psed, start: false)
            && !EmptyPipeRef(PipeData(psed, 392))
            && PipeData(master, 382) == PipeData(psed, 392)
            && PipeData(master, 384) == PipeData(psed, 394)
            && Enumerable.Range(381, 4).All(n => EmptyPipeRef(PipeData(psed, n)));
    }

    /// <summary>
    /// Chooses a check from the endpoint kinds. A pipe leaving an OPC must be a continuation, a
    /// pipe between two non-OPC items only needs to be physical, and a pipe into an OPC needs a
    /// physical pipe and a Sender target.
    /// </summary>
    private bool VerifyAiOpcConnector(DrawingItem pipe, DrawingItem from, DrawingItem to)
    {
        if (OBLELIX.Helpers.OffPageConnectionCore.IsOpc(from))
        {
            return VerifyAiOpcContinuation(pipe);
        }

        if (!OBLELIX.Helpers.OffPageConnectionCore.IsOpc(to))
        {
            return OBLELIX.Helpers.OffPageConnectionCore.IsPhysicalPipe(pipe);
        }

        if (!OBLELIX.Helpers.OffPageConnectionCore.IsOpcs(to) || !OBLELIX.Helpers.OffPageConnectionCore.IsPhysicalPipe(pipe))
        {
            return false;
        }

        // A Sender that already has a pair ID must have this pipe as its verified master.
        if (!string.IsNullOrWhiteSpace(to.OpcPairId))
        {
            return VerifyAiOpcMaster(pipe);
        }

        // An unpaired Sender is accepted only while its slot 11 and the pipe's slot 382 are both
        // empty.
        return EmptyPipeRef(PipeData(to, 11))
            && EmptyPipeRef(PipeData(pipe, 382));
    }

    /// <summary>
    /// Captures the given items, plus each affected OPC's paired OPC and master pipe, and returns
    /// an action that restores their data list and OPC link properties. Other items, including a
    /// continuation pipe that was not passed in, are not captured.
    /// </summary>
    private Action CaptureAiOpcRollback(params DrawingItem[] affected)
    {
        var items = new HashSet<DrawingItem>(affected);

        foreach (DrawingItem opc in affected.Where(OBLELIX.Helpers.OffPageConnectionCore.IsOpc))
        {
            DrawingItem? other = OBLELIX.Helpers.OffPageConnectionCore.GetPairedOpc(AllItems, opc);
            DrawingItem? master = OBLELIX.Helpers.OffPageConnectionCore.GetMasterPipe(AllItems, opc.OpcPairId);

            if (other != null) items.Add(other);
            if (master != null) items.Add(master);
        }

        var snapshots = items.Select(i => new
        {
            Item = i,
            Data = i.Data.ToArray(),
            i.OpcRole,
            i.OpcPairId,
            i.ConnectedOpcId,
            i.MasterConnectorId,
            i.PsedConnectorId,
            i.ContinuationSide,
        }).ToArray();

        return () =>
        {
            foreach (var state in snapshots)
            {
                state.Item.OpcRole = state.OpcRole;
                state.Item.OpcPairId = state.OpcPairId;
                state.Item.ConnectedOpcId = state.ConnectedOpcId;
                state.Item.MasterConnectorId = state.MasterConnectorId;
                state.Item.PsedConnectorId = state.PsedConnectorId;
                state.Item.ContinuationSide = state.ContinuationSide;

                // Restores the list length first, trimming added slots or padding with empty
                // strings, so that every snapshot index exists before values are copied back.
                while (state.Item.Data.Count > state.Data.Length)
                {
                    state.Item.Data.RemoveAt(state.Item.Data.Count - 1);
                }

                while (state.Item.Data.Count < state.Data.Length)
                {
                    state.Item.Data.Add("");
                }

                for (int i = 0; i < state.Data.Length; i++)
                {
                    // Only slots that differ are written.
                    if (state.Item.Data[i] != state.Data[i])
                    {
                        state.Item.Data[i] = state.Data[i];
                    }
                }
            }
        };
    }

    internal object PairAiOpcBatch(string stateId, PesOpcPair[] pairs, CancellationToken token)
    {
        CheckAiOpcReady();

        token.ThrowIfCancellationRequested();

        // All three values must match the last GetAiOpcState; an edit that does not bump the
        // revision is still caught by the fingerprint.
        if (stateId != _aiOpcStateId || _aiOpcRevision != AiDocumentRevision || _aiOpcFingerprint != AiOpcFingerprint())
        {
            throw new PesPipeRejectedException("OPC state changed. Request get_opc_state again.", "stale_opc_state");
        }

        // Accepts 1 to 100 pairs, so an empty array is rejected.
        if (pairs.Length < 1 || pairs.Length > 100)
        {
            throw new PesPipeRejectedException("An OPC batch must contain 1..100 pairs.", "opc_batch_rejected");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var pair in pairs)
        {
            // Every ID must be unique across the whole batch, whatever its role, and must match
            // exactly one OPC item. For example, reusing a Receiver as the Sender of a later pair
            // is rejected before anything changes.
            foreach (string id in new[] { pair.SenderId, pair.ReceiverId })
            {
                if (!seen.Add(id) || AllItems.Count(i => i.Id == id && OBLELIX.Helpers.OffPageConnectionCore.IsOpc(i)) != 1)
                {
                    throw new PesPipeRejectedException($"OPC IDs must exist and may occur only once in a batch: {id}", "opc_batch_rejected");
                }
            }
        }

        string initialRevision = AiDocumentRevision;

        // Clearing the state ID means this state cannot be reused, even if the batch throws. Only
        // a new GetAiOpcState, such as the refresh at the end, sets it again.
        _aiOpcStateId = "";
        var results = new List<object>();
        int created = 0, existing = 0, processed = 0;
        bool stopped = false, partial = false;

        foreach (var pair in pairs)
        {
            token.ThrowIfCancellationRequested();
            processed++;

            try
            {
                // Each pair is checked against the revision captured before the loop.
                if (initialRevision != AiDocumentRevision)
                {
                    throw new PesPipeRejectedException("The document changed during OPC pairing.", "stale_context");
                }

                // The result is serialized to read its status: "already_paired" counts as
                // existing, and any other successful status counts as created.
                var json = JsonSerializer.SerializeToElement(PairAiOpc(pair.SenderId, pair.ReceiverId, token));
                results.Add(json);

                if (json.GetProperty("status").GetString() == "already_paired")
                {
                    existing++;
                }
                else
                {
                    created++;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the loop without recording a result; pairs already paired
                // stay paired.
                throw;
            }
            catch (Exception ex)
            {
                bool executionFault = ex is PesPipeExecutionException;
                // Execution faults report their own partial-change flag, rejections report none,
                // and any other exception is treated as possibly partial.
                partial = executionFault ? ((PesPipeExecutionException)ex).PartialChangesPossible : ex is not PesPipeRejectedException;
                results.Add(new { status = (ex as PesPipeExecutionException)?.Status ?? (ex as PesPipeRejectedException)?.Status ?? "opc_operation_failed", sender_id = pair.SenderId, receiver_id = pair.ReceiverId, message = ex.Message, partial_changes_possible = partial });
                // Pairing stops at the first failure, so at most one pair is reported as failed.
                stopped = true;
                break;
            }
        }

        // processed includes the failed pair. For example, with 5 pairs and a failure on the
        // third, processed is 3 and two "not_executed" entries follow.
        foreach (var pair in pairs.Skip(processed))
        {
            results.Add(new { status = "not_executed", sender_id = pair.SenderId, receiver_id = pair.ReceiverId });
        }

        object? latestState = null;
        string? latestStateError = null;

        try
        {
            // The state is refreshed only if the revision has not changed since the batch began;
            // the refresh also issues a new state ID for the next batch.
            if (initialRevision != AiDocumentRevision)
            {
                throw new InvalidOperationException("The document changed during OPC pairing.");
            }

            latestState = GetAiOpcState();
        }
        catch (Exception ex)
        {
            // A failed refresh leaves the outcome unknown, so partial is forced to true.
            latestStateError = ex.Message;
            partial = true;
        }

        return new
        {
            status = "opc_pair_batch_result",
            requested = pairs.Length,
            processed,
            paired = created,
            already_paired = existing,
            failed = stopped ? 1 : 0,
            not_executed = pairs.Length - processed,
            completed = !stopped && latestStateError == null,
            partial_changes_possible = partial,
            inspect_required = partial,
            results,
            latest_state = latestState,
            latest_state_error = latestStateError,
            next = "Inspect every pair result. Verified pairs remain after a later failure. Pairing is not full off-page completion; connect Receiver continuations next.",
        };
    }
}
