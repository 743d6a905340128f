/*
 * Turns PES tool calls and their JSON replies into short status lines. Request maps a tool name
 * and its argument object to one sentence. Response maps a reply's status field to a kind
 * (Control, Response, Result, Warning or Error) and a message. Both use readers that check the
 * JSON kind first, so a non-object element or a missing or wrongly typed property gives an empty
 * string, zero or "unknown" rather than an exception. Nested replies, such as a single shape move,
 * are summarised by calling Response again on the inner object.
 */
using System.Text.Json;

namespace OBLELIX;

internal static class PesActivitySummary
{
    /// <summary>
    /// Returns the string value of key, or an empty string when the element is not an object, the
    /// key is absent or the value is not a JSON string. A JSON null counts as not a string, so
    /// callers cannot tell an empty tag from a missing one and test Length == 0 for both.
    /// </summary>
    internal static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var e) &&
        e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    /// <summary>
    /// Gives the array length of key, or 0 when the key is missing or holds a scalar, so a count
    /// sentence still prints for malformed arguments.
    /// </summary>
    private static int Count(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var e) &&
        e.ValueKind == JsonValueKind.Array ? e.GetArrayLength() : 0;
    /// <summary>
    /// Returns the number's raw JSON text without parsing, so 12.50 stays 12.50 and 1e3 stays 1e3.
    /// Any non-number gives the literal unknown, which Response tests for to leave a count out.
    /// </summary>
    private static string Number(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var e) &&
        e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "unknown";
    /// <summary>
    /// Replaces line breaks and tabs with spaces, so a value placed inside a summary keeps it on
    /// one line.
    /// </summary>
    private static string Clean(string text) => text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
    /// <summary>
    /// Builds a parenthesised suffix that is appended straight after a sentence's main words. When
    /// there is no tag the suffix is empty and the sentence reads unchanged.
    /// </summary>
    private static string Label(JsonElement value)
    {
        var tag = Text(value, "tag");
        // pipe_tag is read only when tag is missing or empty, so a shape tag wins over a pipe tag.
        if (tag.Length == 0) tag = Text(value, "pipe_tag");
        // Tags longer than 100 characters are cut to their first 100 before cleaning; tag P-101
        // gives " (P-101)" with its leading space.
        return tag.Length == 0 ? "" : " (" + Clean(tag.Length > 100 ? tag[..100] : tag) + ")";
    }

    /// <summary>
    /// The tool name alone picks the sentence; the arguments add only array counts or a tag, never
    /// raw values, and an unlisted tool gets the generic sentence. For pes_get_workbook_data, mode
    /// catalog picks the names-and-tags sentence; any other mode reports counts, so 3 row_indices
    /// and 2 item_ids give "3 workbook properties for 2 items".
    /// </summary>
    internal static string Request(string tool, JsonElement a) => tool switch
    {
        "pes_begin_control" => "ChatGPT requested PES-only task control. External apps remain available.",
        "pes_end_control" => "ChatGPT requested the end of PES task control.",
        "pes_request_ui_control" => "ChatGPT requested user approval for desktop input.",
        "pes_get_ui_control_status" => "ChatGPT checked desktop permission status.",
        "pes_release_ui_control" => "ChatGPT returned desktop input. PES task control continues.",
        "pes_get_context" => "ChatGPT requested the current document, shapes and available tools guide.",
        "pes_get_run_status" => "ChatGPT requested calculation eligibility and stored item errors.",
        "pes_get_help" => "ChatGPT requested PES usage instructions.",
        "pes_get_opc_state" => "ChatGPT requested OPC roles and connections across Flowsheets.",
        "pes_reconnect_anchors" => $"ChatGPT requested reconnection of {Count(a, "connections")} anchors.",
        "pes_delete_items" => $"ChatGPT requested deletion of {Count(a, "item_ids")} items.",
        "pes_pair_opcs" => $"ChatGPT requested pairing of {Count(a, "pairs")} OPC pairs.",
        "pes_get_pipe_connection_state" => "ChatGPT requested equipment ports and pipe connections.",
        "pes_get_routing_obstacles" => "ChatGPT requested routing obstacles in a selected area.",
        "pes_get_workbook_data" => Text(a, "mode") == "catalog" ? "ChatGPT requested workbook property names and item tags." : $"ChatGPT requested {Count(a, "row_indices")} workbook properties for {Count(a, "item_ids")} items.",
        "pes_get_workbook_paste_layout" => "ChatGPT requested editable workbook fields and current values.",
        "pes_paste_workbook_tsv" => "ChatGPT submitted workbook values for validation and entry.",
        "pes_get_hmb_paste_layout" => "ChatGPT requested HMB rows, units and stream slots.",
        "pes_paste_hmb_tsv" => "ChatGPT submitted HMB values for validation and entry.",
        "pes_place_shape" => "ChatGPT requested creation of one shape" + Label(a) + ".",
        "pes_place_shapes" => $"ChatGPT requested creation of {Count(a, "shapes")} shapes.",
        "pes_connect_pipe_pairs" => $"ChatGPT requested {Count(a, "pairs")} pipe connections.",
        "pes_move_shape" => "ChatGPT requested movement of one shape.",
        "pes_move_shapes" => $"ChatGPT requested movement of {Count(a, "moves")} shapes.",
        "pes_move_shape_group" => $"ChatGPT requested group movement of {Count(a, "item_ids")} shapes.",
        "pes_prepare_flowsheet_workspace" => "ChatGPT requested a Flowsheet workspace adjustment.",
        "pes_get_ui_screenshot" => "ChatGPT requested a screenshot of the PES monitor.",
        "pes_execute_ui_actions" => $"ChatGPT submitted {Count(a, "actions")} user-interface actions.",
        _ => "ChatGPT submitted a PES tool request."
    };

    /// <summary>
    /// The arms that read completed (anchors, deletion, OPC batch, group move) give Result only for
    /// JSON true; false, absent or any other value gives Warning. The paste arm gives Warning for
    /// statuses ending in partial, and leaves out the cell count when committed_cells is not a
    /// number.
    /// </summary>
    internal static (string Kind, string Message) Response(JsonElement r)
    {
        // A missing or non-string status becomes empty, which matches no named arm and reaches the
        // default.
        var status = Text(r, "status");
        // The fallback is used only by the default arm: underscores become spaces, so disk_full
        // reads "disk full", and an empty status reads "No status supplied".
        var fallback = status.Length == 0 ? "No status supplied" : Clean(status.Replace('_', ' '));
        // Guarded arms fall through when their guard fails. A shape_move_result without result, or
        // a batch status without a results array, reaches the default and is reported as a plain
        // Response. In the default, the Error words are checked before the Warning words, so
        // partial_failed gives Error while stale_copy gives Warning.
        return status switch
        {
            "ui_control_pending" => ("Control", "Waiting for your permission. Other applications remain available."),
            "ui_control_granted" => ("Control", "Desktop input approved for a short UI phase."),
            "ui_control_declined" => ("Control", "Desktop permission declined. Native tools remain available."),
            "ui_control_expired" or "ui_control_released" => ("Control", "Desktop input returned. PES-only task control continues."),
            "ui_control_required" => ("Warning", "User approval is required before desktop screenshots or input."),
            "task_time_limit_reached" => ("Control", "Task time limit reached. Control returned; connection remains available."),
            "control_started" => ("Control", "PES-only task control acquired. External apps remain available."),
            "control_ended" => ("Response", "Control release acknowledged."),
            "context" => ("Response", "Document context, placement state and shape catalog prepared for ChatGPT."),
            "run_status" => ("Response", "Calculation status prepared: " + Number(r, "blocking_count") + " blocking items. Calculation was not run."),
            "workbook_data" => ("Response", $"Workbook data prepared: {Number(r, "value_columns")} items, {Number(r, "value_rows")} properties."),
            "workbook_read_catalog" or "workbook_catalog" => ("Response", $"Workbook catalog prepared: {Count(r, "items")} items on this page."),
            "workbook_paste_layout" => ("Response", "Editable workbook layout and current values prepared."),
            "hmb_paste_layout" => ("Response", "HMB layout, units and stream slots prepared."),
            "workbook_pasted" or "hmb_pasted" or "workbook_paste_partial" or "hmb_paste_partial" =>
                ((status.EndsWith("partial") ? "Warning" : "Result"), (Number(r, "committed_cells") == "unknown" ? "Paste results prepared. " : "Committed " + Number(r, "committed_cells") + " cells. ") + (status.EndsWith("partial") ? "Some requested values were not committed." : "Stored values prepared for ChatGPT.")),
            "anchor_reconnect_batch_result" => (r.TryGetProperty("completed", out var rc) && rc.ValueKind == JsonValueKind.True ? "Result" : "Warning", "Anchor reconnection: " + Number(r, "reconnected") + " completed. Check per-item results."),
            "stale_anchor_state" or "anchor_reconnect_rejected" => ("Warning", "Anchor reconnection rejected. Refresh state and check ports."),
            "delete_batch_result" => (r.TryGetProperty("completed", out var dc) && dc.ValueKind == JsonValueKind.True ? "Result" : "Warning", $"Deletion: {Number(r, "deleted_count")} items removed, {Count(r, "created_anchors")} anchors created. Check preserved pipes and remaining items."),
            "stale_delete_state" or "delete_rejected" => ("Warning", "Deletion rejected before execution. Refresh state and check item IDs."),
            "opc_pair_batch_result" => (r.TryGetProperty("completed", out var oc) && oc.ValueKind == JsonValueKind.True ? "Result" : "Warning", $"OPC pairing: {Number(r, "paired")} paired, {Number(r, "already_paired")} already paired, {Number(r, "not_executed")} not executed. Check per-pair results."),
            "opc_batch_rejected" => ("Warning", "OPC batch rejected before execution. Check IDs and batch size."),
            "opc_state" => ("Response", "OPC roles, pairs and connection status prepared."),
            "paired" => ("Result", "OPC pairing verified. Check the receiver continuation to confirm completion."),
            "already_paired" => ("Result", "The requested OPC pair already exists; its continuation was preserved."),
            "opc_prerequisite_failed" or "sender_pipe_required" => ("Warning", "Create the Sender pipe and pair the OPCs before connecting the Receiver."),
            "stale_opc_state" => ("Warning", "OPC state changed. Refresh it before pairing."),
            "paired_update_failed" => ("Error", "OPC pairing was verified, but a subsequent update failed. Inspect the existing pair before retrying."),
            "pipe_connection_state" => ("Response", "Equipment ports and pipe connection data prepared."),
            "routing_obstacles" => ("Response", "Routing obstacle data prepared."),
            "help" => ("Response", "PES usage instructions prepared."),
            "created" => (Text(r, "tag_status") is "failed" or "rejected" ? "Warning" : "Result", "Shape creation verified." + (Text(r, "tag_status") is "failed" or "rejected" ? " The requested tag was not applied." : "")),
            "route_not_found" => ("Error", "No routing path was found for the requested pipe connection."),
            "control_required" => ("Warning", "The request requires an active control session. No input was sent."),
            "control_already_active" => ("Warning", "A control session is already active. No new session was started."),
            "user_stopped" => ("Warning", "The control session was cancelled or expired."),
            "connected" => ("Result", "Pipe connection verified" + Label(r) + "."),
            "already_connected" => ("Result", "Requested ports were already connected."),
            "moved" => ("Result", "Shape movement verified."),
            "shape_move_result" when r.TryGetProperty("result", out var sr) => Response(sr),
            "shape_group_move_result" => ((r.TryGetProperty("completed", out var gc) && gc.ValueKind == JsonValueKind.True) ? "Result" : "Warning", (r.TryGetProperty("completed", out var gc2) && gc2.ValueKind == JsonValueKind.True) ? "Group movement verified for " + Number(r, "requested") + " shapes." : "Group movement was not fully verified. Inspect the returned results."),
            "shape_batch_result" or "shape_move_batch_result" or "pipe_batch_result" when r.TryGetProperty("results", out var list) && list.ValueKind == JsonValueKind.Array =>
                (new Func<(string,string)>(() => {
                    // One verified count serves all three batch kinds, because it counts the
                    // success status of each: created, connected, already_connected and moved.
                    int created = list.EnumerateArray().Count(x => Text(x, "status") is "created" or "connected" or "already_connected" or "moved");
                    int notExecuted = list.EnumerateArray().Count(x => Text(x, "status") == "not_executed");
                    // The reply's own not_executed number is preferred, and it is kept as text so
                    // it can be compared with "0" below.
                    string declared = Number(r, "not_executed");
                    // The per-item count is used only when the reply gives no numeric
                    // not_executed.
                    if (declared == "unknown") declared = notExecuted.ToString();
                    // Tag failures are counted apart from statuses, since an item can be created
                    // while its tag fails.
                    int tagFailed = list.EnumerateArray().Count(x => Text(x, "tag_status") is "failed" or "rejected");
                    // Only JSON true marks the batch as stopped; any other value counts as not
                    // stopped.
                    bool stopped = r.TryGetProperty("stopped", out var ss) && ss.ValueKind == JsonValueKind.True;
                    // Result needs every item verified, a declared not-executed count of exactly
                    // "0", no tag failures and no stop. For example, 5 items with 4 created and 1
                    // not_executed, and no declared count, give "4 verified, 0 other outcomes, 1
                    // not executed, 0 tag failures" as a Warning.
                    return ((created != list.GetArrayLength() || declared != "0" || tagFailed > 0 || stopped) ? "Warning" : "Result", $"Batch results: {created} verified, {list.GetArrayLength() - created - notExecuted} other outcomes, {declared} not executed, {tagFailed} tag failures." + (stopped ? " Batch processing stopped." : ""));
                }))(),
            "workspace_prepared" => ("Result", "Flowsheet workspace adjusted."),
            "ui_screenshot" => ("Response", "PES monitor screenshot prepared."),
            "ui_actions_result" => ("Result", "UI action results prepared. Stored values require separate verification."),
            _ => ((status.Contains("failed") || status.Contains("rejected") || status.Contains("not_verified") || status.Contains("not_found")) ? "Error" : (status.Contains("partial") || status.Contains("stale") || status.Contains("cancel") || status.Contains("stopped")) ? "Warning" : "Response", "PES reported: " + fallback + ".")
        };
    }
}
