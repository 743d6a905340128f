/*
 * Builds the JSON function-tool schemas that the agent offers to the model, and handles a few
 * response-side tasks around them. These tasks are resolving help-topic requests, reading string
 * fields from API output, turning HTTP error bodies into user-facing messages, summarizing stopped
 * pipe batches and compacting pipe results. The schemas are anonymous objects and dictionaries
 * whose member names are JSON Schema keywords. The nested parts come from StrictObject,
 * ActionSchema, EnumSchema and RecoveryObject. Field and ChildField are the shared readers: they
 * return an empty string instead of failing when a string field is absent. ResolveHelp is the only
 * method that changes state, and it changes only the dictionary and set its caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace OBLELIX
{
    internal sealed partial class PesComputerUseAgent
    {
        /// <summary>
        /// Answers a help call without touching the UI. It parses the call's "arguments" string,
        /// validates it, and returns one result per distinct topic. Every guide it finds is stored
        /// in loadedGuides and recorded in latestHelpTopics. Both collections belong to the caller
        /// and persist across calls, so a later call can report already_loaded = true. Every return
        /// path, valid or not, yields an object with actions_executed = 0.
        /// </summary>
        static object ResolveHelp(JsonElement call, Dictionary<string, string> loadedGuides, HashSet<string> latestHelpTopics)
        {
            // This is assigned only inside the try block. Both failure paths return early, so
            // topics is definitely assigned once the loop below is reached.
            string[] topics;
            try
            {
                // "arguments" holds JSON text inside a JSON string, so it is parsed a second time
                // here. If the call has no string "arguments", Field returns an empty string.
                // JsonDocument.Parse throws JsonException on that, and the catch below turns it
                // into the malformed-arguments reply.
                using var document = JsonDocument.Parse(Field(call, "arguments"));
                // RootElement is only valid while the document is alive. All reads of it and of
                // requested happen inside this using scope.
                var root = document.RootElement;
                // The root must be an object with exactly one member, and that member must be
                // "topics". It must be an array of 1 to 3 strings, each non-blank and at most 80
                // characters before trimming. For example, {"topics":["pipe"],"x":1} is rejected
                // because it has two members, and {"topics":[]} is rejected because the array is
                // empty.
                if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1 ||
                    !root.TryGetProperty("topics", out var requested) || requested.ValueKind != JsonValueKind.Array ||
                    requested.GetArrayLength() < 1 || requested.GetArrayLength() > 3 ||
                    requested.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(x.GetString()) || x.GetString().Length > 80))
                    return new
                    {
                        status = "invalid_help_request",
                        actions_executed = 0,
                        error = "Supply only topics: an array of 1-3 nonempty topic IDs.",
                        available_topics = PesAiGuide.GetTopicIds()
                    };
                // Topics are trimmed and lower-cased before duplicates are removed. So [" Pipe",
                // "pipe"] collapses to the single topic "pipe", and the loop resolves each topic
                // once, in first-seen order.
                topics = requested.EnumerateArray()
                    .Select(x => x.GetString().Trim().ToLowerInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (JsonException)
            {
                // Reached when the arguments text is not valid JSON, including when it is empty.
                // The reply still lists the available topic IDs so the model can correct the
                // request.
                return new
                {
                    status = "invalid_help_request",
                    actions_executed = 0,
                    error = "Help arguments must be a JSON object containing topics.",
                    available_topics = PesAiGuide.GetTopicIds()
                };
            }

            // One entry per distinct topic. A mix of known and unknown topics still yields status
            // "help", with found = false marking the misses.
            var results = new List<object>();
            foreach (var topic in topics)
            {
                // This is read before the dictionary is written below. It therefore reports
                // whether an earlier call in the same run had already loaded the guide.
                bool alreadyLoaded = loadedGuides.ContainsKey(topic);
                if (PesAiGuide.TryGetDetailedGuide(topic, out var guide))
                {
                    // Indexer assignment replaces an existing entry instead of throwing on a
                    // duplicate key, so requesting a topic again simply refreshes it.
                    loadedGuides[topic] = guide;
                    // HashSet.Add ignores a topic that is already present, so repeated requests
                    // leave one entry.
                    latestHelpTopics.Add(topic);
                    results.Add(new { topic, found = true, already_loaded = alreadyLoaded, guide });
                }
                else
                {
                    // An unknown topic does not stop the loop. The remaining topics are still
                    // looked up, and each miss carries the full list of valid IDs.
                    results.Add(new
                    {
                        topic,
                        found = false,
                        error = "Unknown topic. Choose from available_topics.",
                        available_topics = PesAiGuide.GetTopicIds()
                    });
                }
            }
            return new
            {
                status = "help",
                actions_executed = 0,
                results,
                note = "Read-only help. No UI inputs or new screenshots. Guides remain available for this run."
            };
        }

        /// <summary>
        /// Builds the main UI-action tool. The action list is an anyOf of per-action object
        /// schemas, and placementChoices becomes the enum of allowed values for place_shape's
        /// "shape".
        /// </summary>
        static object BuildUiTool(string[] placementChoices)
        {
            // Mouse-style coordinates are integers, for screenshot pixels. place_shape below uses
            // "number" for its x/y instead, so placement coordinates may be fractional.
            object Num() => new { type = "integer" };

            // The shared point schema used as the item type of the drag path.
            object point = StrictObject(new Dictionary<string, object> { ["x"] = Num(), ["y"] = Num() });
            // One schema per action family. Names listed together share one schema: click and
            // double_click take the same x, y and button, and wait and screenshot take no extra
            // fields. place_shape's tag allows null, so a placement without a tag can still supply
            // the field. keypress takes 1–5 keys from AllowedKeys, drag takes 2–200 points, and
            // type text is capped at MaxOutputTokens characters.
            object[] actions =
            {
                ActionSchema(new[] { "place_shape" }, new (string, object)[] {
                    ("shape", EnumSchema(placementChoices)),
                    ("x", new { type = "number" }),
                    ("y", new { type = "number" }),
                    ("tag", new { type = new[] { "string", "null" }, maxLength = 128 }) }),
                ActionSchema(new[] { "final_review" }, Array.Empty<(string, object)>()),
                ActionSchema(new[] { "click", "double_click" }, new (string, object)[] {
                    ("x", Num()), ("y", Num()),
                    ("button", EnumSchema(new[] { "left", "right", "middle" })) }),
                ActionSchema(new[] { "move" }, new (string, object)[] { ("x", Num()), ("y", Num()) }),
                ActionSchema(new[] { "keypress" }, new (string, object)[] {
                    ("keys", new { type = "array", items = EnumSchema(AllowedKeys), minItems = 1, maxItems = 5 }) }),
                ActionSchema(new[] { "type" }, new (string, object)[] {
                    ("text", new { type = "string", maxLength = MaxOutputTokens }) }),
                ActionSchema(new[] { "scroll" }, new (string, object)[] {
                    ("x", Num()), ("y", Num()), ("scroll_x", Num()), ("scroll_y", Num()) }),
                ActionSchema(new[] { "drag" }, new (string, object)[] {
                    ("path", new { type = "array", items = point, minItems = 2, maxItems = 200 }) }),
                ActionSchema(new[] { "wait", "screenshot" }, Array.Empty<(string, object)>())
            };

            // The top-level tool requires the two batch flags and a batch of 1–100 actions. Each
            // action must match one of the anyOf schemas above.
            return new
            {
                type = "function",
                name = UiToolName,
                strict = true,
                description = "Execute 1-100 PES actions. place_shape uses Flowsheet DIPs and returns verified creation data " +
                    "without screenshots. Set final_placement_batch=true on the last placement batch to receive the final " +
                    "image automatically after verified success. Otherwise false. Set prepare_pipe_connections=true only on " +
                    "the final placement batch when the user requested piping next; the result then includes fresh pipe_state " +
                    "usable directly by connect_pipe_pairs. Set false for shape-only tasks and all other calls. final_review " +
                    "is a fallback review request. Other mouse actions use screenshot pixels. Stop on placement rejection.",
                parameters = StrictObject(new Dictionary<string, object>
                {
                    ["final_placement_batch"] = new { type = "boolean" },
                    ["prepare_pipe_connections"] = new { type = "boolean" },
                    ["actions"] = new { type = "array", items = new { anyOf = actions }, minItems = 1, maxItems = 100 }
                })
            };
        }

        /// <summary>
        /// Reads a string-valued member. It returns an empty string, never null, when the element
        /// is not an object, the member is missing, or the member is not a string. For example,
        /// {"type":5} gives "", and callers compare against "" safely.
        /// </summary>
        static string Field(JsonElement item, string name)
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value) ||
                value.ValueKind != JsonValueKind.String)
                return "";
            return value.GetString() ?? "";
        }

        /// <summary>
        /// The parent member must exist for Field to run. If the parent exists but is not an
        /// object, Field still yields "".
        /// </summary>
        static string ChildField(JsonElement item, string parent, string name) =>
            item.TryGetProperty(parent, out var child) ? Field(child, name) : "";

        /// <summary>
        /// Keeps an API error code only if it is 1–100 characters of letters, digits, underscore or
        /// hyphen, and otherwise returns "unknown". "rate_limit_exceeded" passes unchanged, while
        /// "bad code!" or an empty string becomes "unknown", so arbitrary text never reaches the
        /// message built from it.
        /// </summary>
        static string SafeCode(string code) =>
            code.Length <= 0 || code.Length > 100 || !code.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')
                ? "unknown"
                : code;

        /// <summary>
        /// Collects the text of every output item whose type is "message". It flattens each item's
        /// content parts and, for each part, takes the "refusal" field when the part type is
        /// "refusal" and the "text" field otherwise. Parts are joined with newlines, and a part
        /// with neither field contributes an empty line.
        /// </summary>
        static string ReadMessages(JsonElement[] output) =>
            string.Join(Environment.NewLine, output
                .Where(x => Field(x, "type") == "message")
                .SelectMany(x => x.GetProperty("content").EnumerateArray())
                .Select(p => Field(p, "type") == "refusal" ? Field(p, "refusal") : Field(p, "text")));

        /// <summary>
        /// Turns a failed HTTP response into one user-facing sentence. It reads error.code and
        /// error.message from the body when possible, picks a prefix from the request path, then
        /// checks the cases in fixed order: missing reasoning items, rate limit, credits or quota,
        /// and finally a generic message with the numeric status.
        /// </summary>
        static string ApiError(HttpStatusCode status, string body, string path)
        {
            // These defaults stand when the body is not JSON or has no error object, so the
            // generic branch still reports code=unknown.
            string code = "unknown";
            string message = "";
            // A body that is not valid JSON throws JsonException. It is deliberately ignored here,
            // and the message is then built from the HTTP status alone.
            try
            {
                using var document = JsonDocument.Parse(body);
                // The code is filtered through SafeCode because it is appended to the returned
                // text. The message is only searched below and is never included in the result.
                code = SafeCode(ChildField(document.RootElement, "error", "code"));
                message = ChildField(document.RootElement, "error", "message");
            }
            catch (JsonException)
            {
            }

            // An ordinal suffix check on the path separates the input-token pre-count request from
            // an inference request. This tells the user whether inference ran at all.
            string prefix = path.EndsWith("input_tokens", StringComparison.Ordinal)
                ? "Input token pre-count failed (inference not run): "
                : "API request failed: ";
            // This case needs status 400 and both phrases present in the API message, matched
            // case-insensitively. A 400 with any other message falls through to the code checks.
            if (status == HttpStatusCode.BadRequest &&
                message.Contains("without its required", StringComparison.OrdinalIgnoreCase) &&
                message.Contains("reasoning", StringComparison.OrdinalIgnoreCase))
                return prefix + "Required reasoning items are missing from the conversation history. This is not a budget " +
                    "or API key issue. This fix cannot restore an already damaged conversation. Select New Chat and submit " +
                    "your request again from the current state. No automatic rerun will be performed.";
            // Compared against the filtered code, so these branches match only well-formed codes.
            if (code == "rate_limit_exceeded")
                return prefix + "Rate limit reached. No automatic retry will be performed. " + code;
            if (code == "credit_balance_exhausted" || code == "insufficient_quota")
                return prefix + "Insufficient credits or quota. " + code;
            // Fallback example: a 403 whose body is not JSON produces "API request failed: HTTP
            // 403, code=unknown. Check the key, ...".
            return prefix + $"HTTP {(int)status}, code={code}. Check the key, model permissions, and API support. No automatic retry will be performed.";
        }

        /// <summary>
        /// Static schema for reconnecting existing anchors. Every object level sets
        /// additionalProperties to false and lists all its properties as required, so the model
        /// must send state_id and 1–100 complete anchor/item/port triples.
        /// </summary>
        internal static object BuildReconnectAnchorsTool() =>
            new
            {
                type = "function",
                name = "reconnect_anchors",
                strict = true,
                description =
                "Reconnect 1..100 existing Anchors to explicitly selected equipment/" +
                "OPC ports on the active sheet in ONE native batch. Use fresh " +
                "get_pipe_connection_state state_id, anchors IDs and equipment port IDs. " +
                "Reuses existing pipes and their stored inputs; never creates replacement " +
                "pipes. A successful reconnection reroutes the pipe and removes its Anchor. " +
                "No mouse or viewport requirement. No occupied ports, reused anchors/ports, " +
                "self loops or cross-sheet targets. OPC direction, pair and master/" +
                "continuation restrictions apply. Infer intended target from user " +
                "instructions; do not guess Shell/Tube allocation. Whole-batch preflight, " +
                "then stop at first failure. Earlier successes remain. Inspect completed, " +
                "results, restored and partial_changes_possible; never automatically retry " +
                "a stopped batch. Refresh context/pipe/OPC state after editing. For MCP " +
                "transport retries reuse identical operation_id/arguments.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        state_id = new { type = "string" },
                        connections = new
                        {
                            type = "array",
                            minItems = 1,
                            maxItems = 100,
                            items = new
                            {
                                type = "object",
                                additionalProperties = false,
                                properties = new
                                {
                                    anchor_id = new { type = "string" },
                                    target_item = new { type = "string" },
                                    target_port = new { type = "string" }
                                },
                                required = new[] { "anchor_id", "target_item", "target_port" }
                            }
                        }
                    },
                    required = new[] { "state_id", "connections" }
                }
            };

        /// <summary>
        /// Static schema for batch deletion. The arguments are only a state ID and 1–100 item ID
        /// strings, and the description carries the rules about cascading cleanup and anchors.
        /// </summary>
        internal static object BuildDeleteItemsTool() =>
            new
            {
                type = "function",
                name = "delete_items",
                strict = true,
                description =
                "Delete 1..100 explicitly requested equipment/OPC/pipe IDs on the active " +
                "sheet in ONE native batch. Use fresh get_pipe_connection_state state_id. " +
                "No mouse, no viewport requirement. Only delete when authorized by the user. " +
                "Deleting a shape alone preserves its attached pipes and creates Anchors at " +
                "the detached endpoints, exactly like the PES UI. To remove pipes too, explicitly include their " +
                "IDs in item_ids. Master pipe deletion also removes its remote continuation " +
                "and connected anchors through existing PES cleanup. OPC deletion clears its " +
                "pair and may remove the remote continuation; the counterpart OPC remains. " +
                "Related cleanup may cross sheets. No labels/tables/anchors as direct " +
                "targets. Whole-batch preflight; stop on first execution/verification " +
                "failure, earlier deletions remain. Inspect completed, deleted_items, " +
                "related_deleted_ids, created_anchors, preserved_pipe_ids, anchors_verified, " +
                "remaining_requested_ids and not_executed_ids. Use reconnect_anchors to " +
                "reconnect existing Anchors; connect_pipe_pairs creates new pipes. Refresh " +
                "context and pipe/OPC state after deletion. Never retry blindly; MCP " +
                "transport retries reuse the identical operation_id and arguments.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        state_id = new { type = "string" },
                        item_ids = new { type = "array", minItems = 1, maxItems = 100, items = new { type = "string" } }
                    },
                    required = new[] { "state_id", "item_ids" }
                }
            };

        /// <summary>
        /// A no-argument read tool. An empty properties object with additionalProperties set to
        /// false and an empty required list describes a call that accepts only {}.
        /// </summary>
        internal static object BuildOpcStateTool() =>
            new
            {
                type = "function",
                name = "get_opc_state",
                strict = true,
                description =
                "Read all sheets' OPC IDs, roles, pairs, master/continuation links and " +
                "verified complete flags. No UI or model edits. Read offpage help before " +
                "starting: Sender pipe first, then pair_opcs, then Receiver continuation. " +
                "Returns an OPC state_id for pair_opcs, distinct from pipe state_id.",
                parameters = new { type = "object", properties = new { }, additionalProperties = false, required = Array.Empty<string>() }
            };

        /// <summary>
        /// Schema for OPC pairing. Each pair item must carry both sender_id and receiver_id, and
        /// the batch holds 1–100 pairs next to the OPC state_id from get_opc_state.
        /// </summary>
        internal static object BuildOpcPairTool() =>
            new
            {
                type = "function",
                name = "pair_opcs",
                strict = true,
                description =
                "Pair 1..100 OPC pairs in ONE call using native pairing, no UI clicks. " +
                "First create ALL Sender pipes. Pass one fresh get_opc_state state_id plus " +
                "ordered pairs of sender_id/receiver_id on DIFFERENT sheets. OPC IDs may " +
                "appear only once per batch. Rejects replacement/unpairing/deletion. " +
                "Existing valid same pairs return already_paired without resetting " +
                "continuations. Verifies each pair; stops at first failure, keeps earlier " +
                "successes and marks remaining pairs not_executed. Returns per-pair results " +
                "and ONE final opc_state. Inspect completed/partial_changes_possible/results; " +
                "never recreate successes. Then switch sheets, refresh pipe state and batch " +
                "Receiver continuations. Pairing is not complete off-page connectivity. " +
                "Reuse identical operation_id/arguments on transport retry.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        state_id = new { type = "string" },
                        pairs = new
                        {
                            type = "array",
                            minItems = 1,
                            maxItems = 100,
                            items = new
                            {
                                type = "object",
                                additionalProperties = false,
                                properties = new
                                {
                                    sender_id = new { type = "string" },
                                    receiver_id = new { type = "string" }
                                },
                                required = new[] { "sender_id", "receiver_id" }
                            }
                        }
                    },
                    required = new[] { "state_id", "pairs" }
                }
            };

        /// <summary>
        /// A no-argument read tool with the same empty-object parameter shape as get_opc_state.
        /// </summary>
        internal static object BuildPipeStateTool() =>
            new
            {
                type = "function",
                name = "get_pipe_connection_state",
                strict = true,
                description =
                "Activate current Flowsheet and read equipment IDs/tags, real transformed " +
                "port positions, occupancy, Shell/Tube sides and existing pipes as structured " +
                "data. No screenshot. Call only if no current pipe state was supplied by " +
                "placement/pipe results or that state is stale; do not click the AI status panel. Does not " +
                "create pipes.",
                parameters = new { type = "object", properties = new { }, additionalProperties = false, required = Array.Empty<string>() }
            };

        /// <summary>
        /// Schema for pipe creation. Each of the 1–100 pairs must name all four endpoint strings
        /// (from/to item and port), together with the pipe state_id.
        /// </summary>
        internal static object BuildPipePairsTool() =>
            new
            {
                type = "function",
                name = "connect_pipe_pairs",
                strict = true,
                description =
                "Connect existing equipment on the active sheet by item/port IDs from fresh " +
                "get_pipe_connection_state. connect_pipe_pairs invokes the native Ellip-to-Ellip " +
                "creation and A* routing pipeline directly, with no physical mouse input, hover, " +
                "viewport movement or zoom requirement. Offscreen endpoints are " +
                "supported inside the routing grid. One pipe per port; no self connections, " +
                "OPC-to-OPC links, pipe splitting or automatic branches. For off-page work " +
                "read offpage help BEFORE editing: create all upstream equipment-to-Sender OPC " +
                "pipes first, call get_opc_state once then pair_opcs with a pairs " +
                "array (1..100 pairs), switch to the Receiver sheet, refresh context/state, and connect " +
                "Receiver OPC-to-downstream equipment. Sender uses elli01 as the destination; " +
                "Receiver uses elli02 as the source. Receiver creation requires the paired Sender " +
                "master pipe. The native pipeline creates the continuation segment and updates " +
                "the master logical endpoint; never create a separate physical pipe for it. " +
                "Infer direction from the PFD; do not guess Shell/Tube allocation. Each pair " +
                "is verified before continuing. Already-connected pairs are checked and " +
                "returned without duplication. Stop at first failure; earlier successes remain. " +
                "An unverified new pipe is rolled back. rollback_failed means cleanup is uncertain; " +
                "stop and inspect. connected_update_failed means the pipe was verified but a later " +
                "UI/calculation update failed; keep it and stop, never recreate it blindly. " +
                "For route_not_found inspect get_routing_obstacles and adjust placement. " +
                "No HMB values are applied; current fluid mode and native defaults are retained.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        state_id = new { type = "string" },
                        pairs = new
                        {
                            type = "array",
                            minItems = 1,
                            maxItems = 100,
                            items = new
                            {
                                type = "object",
                                additionalProperties = false,
                                properties = new
                                {
                                    from_item = new { type = "string" },
                                    from_port = new { type = "string" },
                                    to_item = new { type = "string" },
                                    to_port = new { type = "string" }
                                },
                                required = new[] { "from_item", "from_port", "to_item", "to_port" }
                            }
                        }
                    },
                    required = new[] { "state_id", "pairs" }
                }
            };

        /// <summary>
        /// Builds the user-facing summary of a stopped pipe batch by counting the per-item statuses
        /// in "results".
        /// </summary>
        static string PipeStoppedSummary(JsonElement root)
        {
            // Only three statuses are counted, and any other status, such as the failing item,
            // falls into none of the totals. For example, results of connected, connected,
            // already_connected, failed and not_executed give 2 created, 1 existing and 1 not
            // executed.
            int created = 0, existing = 0, skipped = 0;
            // With no "results" member, all three counts stay at zero and the summary still reads
            // as a stop.
            if (root.TryGetProperty("results", out var results))
                foreach (var item in results.EnumerateArray())
                    switch (Field(item, "status"))
                    {
                        case "connected": created++; break;
                        case "already_connected": existing++; break;
                        case "not_executed": skipped++; break;
                    }
            return $"Pipe operations stopped. This batch: {created} created and verified, {existing} existing connections verified, {skipped} not executed. " +
                "Failed items may retain partial changes. Check the PES screen and pipe_pair_result in the JSONL log. No automatic retry was performed.";
        }

        /// <summary>
        /// Builds a strict object schema in which every given property is required and no others
        /// are allowed. The required list follows the dictionary's key order.
        /// </summary>
        static object RecoveryObject(Dictionary<string, object> properties) =>
            new { type = "object", properties, required = properties.Keys.ToArray(), additionalProperties = false };

        /// <summary>
        /// Region query schema. x and y must be non-negative, and width and height must lie between
        /// 20 and 1200. All four are required because of RecoveryObject.
        /// </summary>
        internal static object BuildObstacleTool() =>
            new
            {
                type = "function",
                name = "get_routing_obstacles",
                strict = true,
                description =
                "Read actual shape blocked cells (row runs), pipe segment/corner caches " +
                "and nearby equipment/ports in a bounded Flowsheet DIP rectangle. First " +
                "response to placement/routing failures: inspect this data before asking " +
                "for PNG. Max width/height 1200. Expand or shift region when incomplete. " +
                "Returns fresh pipe state_id for move_shape/connect_pipe_pairs. No drawing or screenshot.",
                parameters = RecoveryObject(new Dictionary<string, object> {
                    ["x"] = new { type = "number", minimum = 0 },
                    ["y"] = new { type = "number", minimum = 0 },
                    ["width"] = new { type = "number", minimum = 20, maximum = 1200 },
                    ["height"] = new { type = "number", minimum = 20, maximum = 1200 } })
            };

        /// <summary>
        /// Group-move schema: 2 to 100 item IDs plus one dx/dy offset applied to all of them. The
        /// lower bound of 2 is what separates it from move_shape.
        /// </summary>
        internal static object BuildMoveShapeGroupTool() =>
            new
            {
                type = "function",
                name = "move_shape_group",
                strict = true,
                description =
                "Translate 2..100 unique current-sheet equipment/branches together " +
                "through the shared native group move/reroute/rollback path, without mouse input. " +
                "Use latest pipe state_id and item_ids. dx/dy are Flowsheet DIPs, positive " +
                "right/down, snapped by PES. All members move before group rerouting; relative " +
                "layout and connected pipe paths are verified. Offscreen moves are supported " +
                "inside the canvas with 40 DIP edge margins; expand workspace first if needed. " +
                "Requires standard unrotated/unflipped shapes, no pending selection, and " +
                "displacement of at least 8 DIPs. Excludes OPC, anchors and annotations as move targets. " +
                "On routing failure the native path attempts group rollback; inspect completed, " +
                "restored, partial_changes_possible and results. No automatic retry. Refresh " +
                "state after failure. Use move_shapes for independent destinations.",
                parameters = RecoveryObject(new Dictionary<string, object> {
                    ["state_id"] = new { type = "string" },
                    ["item_ids"] = new { type = "array", minItems = 2, maxItems = 100, items = new { type = "string" } },
                    ["dx"] = new { type = "number" },
                    ["dy"] = new { type = "number" } })
            };

        /// <summary>
        /// Batch-move schema. Each move is its own strict object with item_id and non-negative x/y,
        /// and 1–100 moves are allowed per call.
        /// </summary>
        internal static object BuildMoveShapesTool() =>
            new
            {
                type = "function",
                name = "move_shapes",
                strict = true,
                description =
                "Move 1..100 ordered existing shapes in one native batch without mouse input. "
                + "Use latest pipe state_id; x/y are snapped outer-grid top-left Flowsheet DIPs. "
                + "Plan the order so each target is free when reached; vacated space may be reused. "
                + "Host verifies each move and connected pipe paths, and stops at the first failure without automatic retry. "
                + "Earlier successes remain. A routing failure attempts rollback of the current move only; inspect restored and "
                + "partial_changes_possible in attempt results. Inspect completed, results and not_executed. Each move must be at least 8 DIPs after snapping, inside canvas bounds with 40 DIP margins. "
                + "Offscreen moves are supported; viewport fitting is not required. No OPC/anchors, rotated/flipped shapes or pending grouped selection. "
                + "For more than 100 items, split into batches and inspect each result. Never repeat a stopped batch automatically.",
                parameters = RecoveryObject(new Dictionary<string, object> {
                    ["state_id"] = new { type = "string" },
                    ["moves"] = new { type = "array", minItems = 1, maxItems = 100, items = RecoveryObject(new Dictionary<string, object> {
                        ["item_id"] = new { type = "string" },
                        ["x"] = new { type = "number", minimum = 0 },
                        ["y"] = new { type = "number", minimum = 0 } }) } })
            };

        /// <summary>
        /// Single-move schema with the same non-negative x/y constraint as the batch form. Here
        /// item_id and state_id sit at the top level.
        /// </summary>
        internal static object BuildMoveShapeTool() =>
            new
            {
                type = "function",
                name = "move_shape",
                strict = true,
                description =
                "Move ONE existing current-sheet equipment/branch by ID through the shared native " +
                "move/reroute/rollback path without mouse input. x/y are snapped outer-grid " +
                "top-left Flowsheet DIPs, not screenshot pixels. Use latest pipe state_id. " +
                "Validates nonoverlapping canvas bounds with 40 DIP edge margins; offscreen moves are supported. Displacement must be at least 8 DIPs. " +
                "No OPC/anchors, rotated/flipped shapes or pending grouped selection. Returns " +
                "actual bounds and verifies topology, endpoint identities and rendered pipe paths. " +
                "On routing failure attempts to restore the original shape and " +
                "pipes; inspect restored and partial_changes_possible. No automatic retry. Prefer move_shapes for multiple destinations; use move_shape_group to translate a group together. Inspect obstacles and fresh " +
                "state after any failure.",
                parameters = RecoveryObject(new Dictionary<string, object> {
                    ["state_id"] = new { type = "string" },
                    ["item_id"] = new { type = "string" },
                    ["x"] = new { type = "number", minimum = 0 },
                    ["y"] = new { type = "number", minimum = 0 } })
            };

        /// <summary>
        /// Produces a smaller JSON text of a pipe result. It copies the read-only JsonElement into
        /// a mutable JsonNode, passes the node to StripRedundantPipeGeometry, and re-serializes it
        /// with CompactWireJson.
        /// </summary>
        static string CompactPipeWireJson(JsonElement result)
        {
            // JsonElement cannot be edited, so the raw text is parsed again into a node tree that
            // the stripping step can change.
            var node = JsonNode.Parse(result.GetRawText());
            StripRedundantPipeGeometry(node);
            // JsonNode.Parse returns null for a JSON null literal. In that case the original raw
            // text is returned unchanged.
            return node?.ToJsonString(CompactWireJson) ?? result.GetRawText();
        }

        /// <summary>
        /// Schema for canvas sizing and view fitting. Canvas and view sizes must be between 100 and
        /// 20000, the view origin must be non-negative, and all seven fields are required.
        /// </summary>
        internal static object BuildWorkspaceTool() =>
            new
            {
                type = "function",
                name = "prepare_flowsheet_workspace",
                strict = true,
                description =
                "Required before the first place_shape in a run. Plan ALL requested shapes and pipe corridors, then " +
                "prepare enough workspace. Use workspace.state_id from CURRENT " +
                "FLOWSHEET STATE. Expand-only project canvas sizing and fit/pan of a " +
                "planned work region via existing PES settings/zoom paths. Same dimensions allow view-only adjustment. No shapes " +
                "are created/moved. After success use fresh visible/occupied; old pipe/obstacle IDs are invalid. For later " +
                "connections fit a region containing BOTH endpoints then request fresh pipe state. If a region is too large at " +
                "min_zoom, split the layout into smaller regions; never squeeze symbols or change process topology.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        state_id = new { type = "string" },
                        canvas_width = new { type = "number", minimum = 100, maximum = 20000 },
                        canvas_height = new { type = "number", minimum = 100, maximum = 20000 },
                        view_x = new { type = "number", minimum = 0 },
                        view_y = new { type = "number", minimum = 0 },
                        view_width = new { type = "number", minimum = 100, maximum = 20000 },
                        view_height = new { type = "number", minimum = 100, maximum = 20000 }
                    },
                    required = new[] { "state_id", "canvas_width", "canvas_height",
                        "view_x", "view_y", "view_width", "view_height" }
                }
            };

        /// <summary>
        /// Layout-read schema for the three workbooks. The closed enums fix which workbook, item
        /// kind and section can be requested.
        /// </summary>
        internal static object BuildWorkbookLayoutTool() =>
            new
            {
                type = "function",
                name = "get_workbook_paste_layout",
                strict = true,
                description =
                "Open Pipe/Equipment/Instrument workbook for fast TSV batch editing, including combo cells. " +
                "Prefer these tools over individual clicks/typing. First use " +
                "empty item_ids to list IDs/tags, then select exact IDs in TSV " +
                "column order. Empty row_indices returns all property rows; otherwise only " +
                "requested zero-based rows. Returns current values, units, read-only flags and " +
                "per-item combo choices. Class changes require fresh Size choices. Sections " +
                "are W1/W2/W3, not Case IDs; unsupported combinations are rejected. Use HMB-specific tools for HMB.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        workbook = new Dictionary<string, object> {
                            ["type"] = "string",
                            ["enum"] = new[] { "pipe", "equipment", "instrument" } },
                        kind = new Dictionary<string, object> {
                            ["type"] = "string",
                            ["enum"] = new[] { "prli", "prnn", "batl", "bran", "redu", "mvlv", "chek", "stra", "pump", "vdru",
                                "hdru", "colu", "comp", "hets", "hexr", "tank", "cvlv", "flow" } },
                        section = new Dictionary<string, object> {
                            ["type"] = "string",
                            ["enum"] = new[] { "W1", "W2", "W3" } },
                        item_ids = new { type = "array", items = new { type = "string" }, maxItems = 100 },
                        row_indices = new { type = "array", items = new { type = "integer", minimum = 0 }, maxItems = 200 }
                    },
                    required = new[] { "workbook", "kind", "section", "item_ids", "row_indices" }
                }
            };

        /// <summary>
        /// Paste schema. It needs the layout_id from a prior layout read, a zero-based start row,
        /// 1–200 unit strings and a non-empty TSV of at most 100000 characters.
        /// </summary>
        internal static object BuildWorkbookPasteTool() =>
            new
            {
                type = "function",
                name = "paste_workbook_tsv",
                strict = true,
                description =
                "Paste into the latest workbook layout through the existing Ctrl+V " +
                "validation/commit/recalculation path. Tabs follow layout item_ids, lines are consecutive property rows " +
                "starting at zero-based start_row. Send exact display units for each line, no headers/markdown. Combo values must match " +
                "choices; use returned numeric culture. Blank/<empty> clears existing data. Max 100 items, 2000 cells. Inspect " +
                "cell_results and actual_tsv after recalculation; partial result is not total " +
                "success. Layout is consumed; get a fresh layout before another block. Do not blindly retry. Does not apply HMB values to streams.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        layout_id = new { type = "string" },
                        start_row = new { type = "integer", minimum = 0 },
                        units = new { type = "array", items = new { type = "string" }, minItems = 1, maxItems = 200 },
                        tsv = new { type = "string", minLength = 1, maxLength = 100000 }
                    },
                    required = new[] { "layout_id", "start_row", "units", "tsv" }
                }
            };

        /// <summary>
        /// A no-argument status read. Its empty Dictionary gives the same empty properties object
        /// as the new { } form used by the other no-argument tools.
        /// </summary>
        internal static object BuildRunStatusTool() =>
            new
            {
                type = "function",
                name = "get_run_status",
                strict = true,
                description =
                "Read Run eligibility and ALL equipment/physical-pipe stored status codes across the document, including item IDs, tags, sheet IDs, " +
                "blocking flags and messages/state labels from PES's loaded errorlist.json dictionary. " +
                "Same eligibility as the Run button. No UI navigation, input edits, calculation or " +
                "error recheck. Use before Run or when Run is disabled; follow up with targeted " +
                "workbook/connection reads. Blank/short statuses are reported as ignored under the " +
                "existing gate. no_ready_items does not mean all items converged.",
                parameters = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new Dictionary<string, object>(),
                    required = Array.Empty<string>()
                }
            };
    }
}
