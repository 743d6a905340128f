/*
 * Defines an enumeration for where a document came from and two static classes that each hold one
 * constant block of instruction text. The texts are plain English rules for placing shapes and
 * connecting pipes through the application's native creation paths. They cover the order of calls,
 * stopping on the first failure, and the status names to inspect afterwards.
 */
using System.Security.Cryptography;
using OBLELIX.Helpers;

namespace OBLELIX;

/// <summary>
/// Only two sources exist: a file attached in chat or one found in the project folder. The default
/// value of the enum is ChatAttachment.
/// </summary>
internal enum AiDocumentSource
{
    ChatAttachment,
    ProjectFolder,
}

internal static class PesNativePipeGuide
{
    /// <summary>
    /// Pipe guidance: connect by item and port IDs read from a fresh state query, with one pipe per
    /// port. Off-page work runs in order: Sender pipes first, then pairing, then the Receiver side.
    /// Stop at the first failure but keep earlier successes, and never recreate a pipe reported as
    /// connected_update_failed.
    /// </summary>
    internal const string Text =
        "Connect existing equipment on the active sheet by item/port IDs from " +
        "fresh get_pipe_connection_state. connect_pipe_pairs invokes the native " +
        "Ellip-to-Ellip creation and A* routing pipeline directly, with no " +
        "physical mouse input, hover, viewport movement or zoom requirement. " +
        "Offscreen endpoints are supported inside the routing grid. " +
        "One pipe per port; no self connections, OPC-to-OPC links, pipe " +
        "splitting or automatic branches. For off-page work read offpage help " +
        "BEFORE editing: create all upstream equipment-to-Sender OPC pipes " +
        "first, call get_opc_state once then pair_opcs with a pairs array " +
        "(1..100 pairs), switch to the Receiver sheet, refresh " +
        "context/state, and connect Receiver OPC-to-downstream equipment. " +
        "Sender uses elli01 as the destination; Receiver uses elli02 as the " +
        "source. Receiver creation requires the paired Sender master pipe. " +
        "The native pipeline creates the continuation segment and updates the " +
        "master logical endpoint; never create a separate physical pipe for " +
        "it. Infer direction from the PFD; do not guess Shell/Tube allocation. " +
        "Each pair is verified before continuing. Already-connected pairs are " +
        "checked and returned without duplication. Stop at first failure; " +
        "earlier successes remain. An unverified new pipe is rolled back. " +
        "rollback_failed means cleanup is uncertain; stop and inspect. " +
        "connected_update_failed means the pipe was verified but a later " +
        "UI/calculation update failed; keep it and stop, never recreate it " +
        "blindly. For route_not_found inspect get_routing_obstacles and " +
        "adjust placement. No HMB values are applied; current fluid mode and " +
        "native defaults are retained.";
}

internal static class PesNativeShapeGuide
{
    /// <summary>
    /// Shape guidance: placement uses catalog codes and top-left DIP coordinates, and a tag failure
    /// is reported separately from a creation failure. After creation_failed or
    /// creation_not_verified, stop and inspect rather than retry.
    /// </summary>
    internal const string Text =
        "place_shape/place_shapes create shapes through the shared native " +
        "palette creation path without mouse input. Use catalog codes and " +
        "outer-grid top-left Flowsheet DIPs. Offscreen placement is supported " +
        "inside the canvas. Plan equipment and pipe corridors, and use " +
        "prepare_flowsheet_workspace to expand the canvas when needed. " +
        "Existing snap, overlap checks, defaults, user symbols, port/obstacle " +
        "registration and workbook/3D updates are retained. Each shape is " +
        "checked after layout and tag updates. Inspect status, created_id, " +
        "created and tag_status. A tag failure does not mean creation " +
        "failed. Stop after creation_failed/creation_not_verified and inspect " +
        "partial changes; never duplicate blindly. Earlier successful items " +
        "remain. Shape moves still use their existing movement tools.";
}
