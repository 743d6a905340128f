/*
 * Drives an AI service through a loop of turns. Each turn pre-counts the input tokens, reserves an
 * estimated cost and posts a request to the responses endpoint. At most one returned function call
 * is then run against PES through PesDesktopBridge, and its result goes back to the service in the
 * next turn. RunAsync sets up the HTTP client, the diagnostic log and the document notice, then
 * hands off to RunTurnsAsync. RunTurnsAsync holds the per-run state: the latest round of tool
 * outputs, shortened older events, the last pipe state, and the action and correction counts.
 * ExecuteToolAsync routes each call by name to its handler, static builders produce the strict
 * tool schemas, and DiagnosticLog writes one JSON line per event with images and files removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OBLELIX.Models;

namespace OBLELIX;

/// <summary>
/// Raised when the service still reports conversation_locked after the last retry.
/// </summary>
internal sealed class PesConversationLockedException(string path) : Exception(
    "The conversation is locked by another request (" + path + "). Wait for it to finish, then submit your request again.")
{
    /// <summary>
    /// The path given to the constructor, kept apart from the message text that also contains it.
    /// </summary>
    internal string Path { get; } = path;
}

internal sealed partial class PesComputerUseAgent
{
    /// <summary>USD per 1,000,000 tokens for uncached input, cached input and output.</summary>
    private readonly record struct Price(decimal Input, decimal CachedInput, decimal Output);

    /// <summary>
    /// One condensed history entry: outcome counts and issues per task and tool, or a help answer.
    /// The lower-case names are the stored JSON names.
    /// </summary>
    private sealed class HistoryBrief
    {
        public string task { get; set; } = "";
        public string tool { get; set; } = "";
        /// <summary>
        /// Ordinal comparison, so outcome keys that differ only in case are counted separately.
        /// </summary>
        public Dictionary<string, int> outcomes { get; set; } = new(StringComparer.Ordinal);
        public List<string> issues { get; set; } = new();
        /// <summary>
        /// Nullable, so an entry that holds only outcome counts carries no help value.
        /// </summary>
        public JsonElement? help { get; set; }
    }

    /// <summary>
    /// Static, so one lock object is shared by every agent instance in the process.
    /// </summary>
    private static readonly object CostLock = new();
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text and HTML-sensitive characters unescaped, and the lack
    /// of indentation keeps each payload on one compact line.
    /// </summary>
    private static readonly JsonSerializerOptions CompactWireJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    /// <summary>Keys accepted by keypress; all of them are mapped by PesDesktopBridge.</summary>
    private static readonly string[] AllowedKeys =
        new[] { "CTRL", "SHIFT", "ALT", "ENTER", "TAB", "ESC", "BACKSPACE", "DELETE", "INSERT", "SPACE",
            "UP", "DOWN", "LEFT", "RIGHT", "HOME", "END", "PAGEUP", "PAGEDOWN" }
        .Concat(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()))
        .Concat(Enumerable.Range(0, 10).Select(d => d.ToString()))
        .Concat(Enumerable.Range(1, 9).Select(f => "F" + f))
        .ToArray();

    /// <summary>
    /// Calls to these names go to ExecutePipeToolAsync, and their results are sent through
    /// CompactPipeWireJson with the transport size logged.
    /// </summary>
    private static readonly string[] PipeToolNames =
        { "get_pipe_connection_state", "connect_pipe_pairs", "get_opc_state", "pair_opcs", "delete_items", "reconnect_anchors" };
    /// <summary>
    /// Calls to these names go to ExecuteRecoveryToolAsync; the read-only obstacle query sits in
    /// the same group as the move tools.
    /// </summary>
    private static readonly string[] RecoveryToolNames =
        { "get_routing_obstacles", "move_shape", "move_shapes", "move_shape_group" };

    /// <summary>Like Field, but returns fallback when the field is absent or empty.</summary>
    private static string Field(JsonElement item, string name, string fallback)
    {
        // Relies on the two-argument Field overload, which gives an empty string for a missing
        // field.
        var value = Field(item, name);
        // An empty value counts as absent, so a status of "" yields the fallback, for example
        // "unknown" in the run-end message.
        return value.Length > 0 ? value : fallback;
    }

    /// <summary>The text of a string value, or the raw JSON of any other value.</summary>
    private static string WireValue(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    /// <summary>
    /// Counts the UTF-8 bytes of the raw JSON, so each multi-byte character counts more than once;
    /// "é" adds 2.
    /// </summary>
    private static long RequestBytes(JsonElement item) => Encoding.UTF8.GetByteCount(item.GetRawText());

    /// <summary>A legacy summary entry names its tool and holds the tool result as an object.</summary>
    private static bool IsLegacyResultObject(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object && Field(item, "tool").Length > 0
        && item.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// The given array is placed in the schema as-is, so the enum lists the values in the caller's
    /// order.
    /// </summary>
    private static Dictionary<string, object> EnumSchema(string[] values) =>
        new() { ["type"] = "string", ["enum"] = values };

    /// <summary>Closed object with every property required, as strict mode needs.</summary>
    private static object StrictObject(Dictionary<string, object> properties) =>
        new { type = "object", properties, required = properties.Keys.ToArray(), additionalProperties = false };

    /// <summary>One strict action variant: the type enum first, then the variant's own fields.</summary>
    private static object ActionSchema(string[] types, (string Name, object Schema)[] fields)
    {
        // The type enum is inserted first, so a field that is also named "type" would replace it.
        var properties = new Dictionary<string, object> { ["type"] = EnumSchema(types) };
        // Indexer assignment, so a repeated field name keeps its last schema instead of throwing.
        foreach (var (name, schema) in fields) properties[name] = schema;
        return StrictObject(properties);
    }

    /// <summary>
    /// Port screen coordinates and rendered-path details are dropped: the model connects by IDs and
    /// the verification status already states the outcome.
    /// </summary>
    private static void StripRedundantPipeGeometry(JsonNode? node)
    {
        // Arrays are walked element by element so that nested objects inside lists are stripped
        // too.
        if (node is JsonArray array)
        {
            foreach (var child in array) StripRedundantPipeGeometry(child);
            return;
        }
        // Scalars and null end the recursion here.
        if (node is not JsonObject obj) return;
        // Removing a key that is absent does nothing, so objects without rendered paths pass
        // through unchanged.
        obj.Remove("renderedPaths");
        // Only the x and y of object entries in a ports array are removed; every other port field
        // and any non-object entry stays.
        if (obj["ports"] is JsonArray ports)
            foreach (var port in ports.OfType<JsonObject>()) { port.Remove("x"); port.Remove("y"); }
        // The properties are copied to an array before recursing, so the loop runs over a fixed
        // list; each child, including the stripped ports, is visited again.
        foreach (var property in obj.ToArray()) StripRedundantPipeGeometry(property.Value);
    }

    /// <summary>
    /// All nine properties are listed as required, as strict mode needs. The nullable schema_id
    /// lets a catalog request pass null while values mode passes the ID that catalog returned.
    /// </summary>
    internal static object BuildWorkbookReadTool() =>
        new
        {
            type = "function",
            name = "get_workbook_data",
            strict = true,
            description =
            "Read Pipe/Equipment/Instrument workbook data as TSV with headers. mode=catalog (empty item_ids/row_indices, schema_id null) " +
            "returns property names/units, schema_id and paged item IDs/tags; mode=values needs that schema_id plus explicit item_ids and " +
            "row_indices. Sections W1/W2/W3 are inputs, R1 is stored results (no new calculation, not proof of valid results). " +
            "Read-only; query only the rows and items you need.",
            parameters = new
            {
                type = "object",
                additionalProperties = false,
                properties = new
                {
                    mode = EnumSchema(new[] { "catalog", "values" }),
                    workbook = EnumSchema(new[] { "pipe", "equipment", "instrument" }),
                    kind = EnumSchema(new[] { "prli", "prnn", "batl", "bran", "redu", "mvlv", "chek", "stra", "pump", "vdru",
                        "hdru", "colu", "comp", "hets", "hexr", "tank", "cvlv", "flow" }),
                    section = EnumSchema(new[] { "W1", "W2", "W3", "R1" }),
                    schema_id = new { type = new[] { "string", "null" } },
                    item_ids = new { type = "array", items = new { type = "string" }, maxItems = 100 },
                    row_indices = new { type = "array", items = new { type = "integer", minimum = 0 }, maxItems = 500 },
                    item_offset = new { type = "integer", minimum = 0 },
                    page_size = new { type = "integer", minimum = 1, maximum = 100 }
                },
                required = new[] { "mode", "workbook", "kind", "section", "schema_id", "item_ids", "row_indices", "item_offset", "page_size" }
            }
        };

    /// <summary>
    /// The order is fixed, and among these builders only the UI tool takes the placement choices
    /// read from PES; 19 tool schemas in all.
    /// </summary>
    private static object[] BuildTools(string[] placementChoices) =>
    [
        BuildUiTool(placementChoices), BuildHelpTool(), BuildWorkspaceTool(), BuildPipeStateTool(), BuildPipePairsTool(),
        BuildOpcStateTool(), BuildOpcPairTool(), BuildDeleteItemsTool(), BuildReconnectAnchorsTool(), BuildObstacleTool(),
        BuildMoveShapeTool(), BuildMoveShapesTool(), BuildMoveShapeGroupTool(), BuildHmbLayoutTool(), BuildHmbPasteTool(),
        BuildWorkbookLayoutTool(), BuildWorkbookPasteTool(), BuildWorkbookReadTool(), BuildRunStatusTool()
    ];

    /// <summary>
    /// Runs the task: each turn sends the current observation, executes at most one returned tool
    /// call in PES and feeds its result back, until the service answers without a tool call, a
    /// limit is reached or a tool asks the run to stop.
    /// </summary>
    internal async Task<string> RunAsync(string task, IReadOnlyList<AiInputDocument> documents, PesDesktopBridge desktop,
        IProgress<string>? progress, CancellationToken token)
    {
        // Every attached document must hold 1 to MaxPdfBytes bytes; an empty document list passes
        // the check.
        if (documents.Any(d => d.Data.Length <= 0 || d.Data.Length > MaxPdfBytes))
            throw new InvalidOperationException("PDF size must be between 1 byte and 35 MB.");
        var price = PriceFor(_model);
        using var diagnostic = new DiagnosticLog(_diagnostics);
        // An injected handler is passed with disposeHandler false, so disposing this client leaves
        // the handler usable for later runs.
        using var client = _testHandler == null ? new HttpClient() : new HttpClient(_testHandler, false);
        // The 90-second timeout applies to each request, including the token pre-count.
        client.Timeout = TimeSpan.FromSeconds(90);
        // The revision is stored for this run and compared below with the last document the
        // conversation recorded.
        var (revision, documentName) = desktop.BeginDocumentRun();
        _documentRevision = revision;
        var lastDocument = _conversation?.State.LastDocument ?? "";
        // The changed-document notice appears only when a previous document is recorded and its
        // revision differs; a first run or the same revision gets the plain notice.
        _documentNotice = lastDocument.Length > 0 && lastDocument != revision
            ? "WORKING DOCUMENT CHANGED: the active file is now \"" + documentName + "\"."
            : "WORKING DOCUMENT: \"" + documentName + "\".";
        // The run is marked active here and marked inactive in the finally block, even when the
        // run throws or is cancelled.
        await UpdateAiRunStateAsync(true);
        try
        {
            return await RunTurnsAsync(client, task, documents, desktop, progress, price, diagnostic, token);
        }
        finally
        {
            await UpdateAiRunStateAsync(false);
            // Written on every exit path, so token totals and unconfirmed reserves are logged even
            // for failed runs.
            diagnostic.Write("run_usage_summary", new
            {
                input_tokens = RunInputTokens,
                output_tokens = RunOutputTokens,
                estimated_usd = RunEstimatedCostUsd,
                unconfirmed_reserve_usd = RunUnconfirmedReserveUsd,
                display_krw_per_usd = 1400,
                conversation_lock_retries = _conversationLockRetries
            });
        }
    }

    private async Task<string> RunTurnsAsync(HttpClient client, string task, IReadOnlyList<AiInputDocument> documents,
        PesDesktopBridge desktop, IProgress<string>? progress, Price price, DiagnosticLog diagnostic, CancellationToken token)
    {
        // Guides loaded by help calls stay for the whole run and feed the instructions built for
        // stateless requests.
        var loadedGuides = new Dictionary<string, string>(StringComparer.Ordinal);
        // Holds only the topics answered in the most recent turn; it is cleared before each round
        // of calls.
        var latestHelpTopics = new HashSet<string>(StringComparer.Ordinal);
        // Holds the previous turn's tool outputs and, in stateless mode, the model's own call
        // items, resent in full on the next turn.
        var latestRound = new List<object>();
        // Shortened text of earlier tool outputs, which keeps the stateless input from growing
        // with full results.
        var olderEvents = new List<string>();
        // Placement choices and the catalog are read once per run; every turn reuses them for
        // validation and input.
        string[] choices = desktop.GetPlacementChoices(token);
        object[] catalog = desktop.ReadPlacementCatalog(token);
        object[] tools = BuildTools(choices);
        string observation = "Run started; no actions executed yet.";
        // The first turn always sends a screenshot; later turns send one only when the last tool
        // asked for it.
        bool includeImage = true;
        // The pipe state from the last tool that reported one, used to filter the placement state
        // of the next turns.
        JsonElement? pipeState = null;
        int actionsUsed = 0, corrections = 0;
        decimal runCost = 0m;
        for (int turn = 1; turn <= MaxTurns; turn++)
        {
            token.ThrowIfCancellationRequested();
            var frame = desktop.Capture(token);
            object placementState = desktop.ReadPlacementState(token);
            // When a pipe state is known, the placement state is rebuilt without the shapes that
            // the pipe state already lists.
            if (pipeState is { } pipe) placementState = PlacementStateWithoutDuplicateShapes(placementState, pipe);
            // The occupied-reference note is added only when the placement state is a JSON object.
            string current = (placementState is JsonObject ? OccupiedReferenceNote : "") + observation;
            string instructions = _conversation != null ? LiveInstructions : BuildRunInstructions(loadedGuides, latestHelpTopics);
            List<object> input, countInput;
            // In conversation mode the service keeps the history, so the last round's outputs are
            // captured and the conversation made ready before the new input is built; a separate
            // input is built for counting.
            if (_conversation != null)
            {
                CaptureConversationOutputs(latestRound);
                await EnsureConversationAsync(client, diagnostic, token);
                input = BuildConversationInput(task, documents, frame, current, includeImage, placementState, catalog);
                countInput = await BuildConversationCountInputAsync(client, input, diagnostic, token);
            }
            else
            {
                // Stateless mode resends the latest round plus the older events, and the same list
                // is counted.
                input = BuildInput(task, documents, frame, latestRound, olderEvents, current, includeImage, placementState, catalog);
                countInput = input;
            }
            var reasoning = new { effort = _reasoningEffort };
            // The pre-count sends the same model, tools and reasoning settings as the real
            // request, so the count covers the full request shape.
            var counted = await PostAsync(client, "responses/input_tokens", new
            {
                model = _model, instructions, input = countInput, tools, tool_choice = "auto", parallel_tool_calls = false, reasoning
            }, token, diagnostic);
            if (!TryNonNegativeLong(counted, "input_tokens", out long inputTokens))
                throw new InvalidOperationException("Input token pre-count failed (inference not run): the count response has no input_tokens.");
            // Stops before any inference cost when the counted input is above the limit.
            if (inputTokens > MaxInputTokens)
                return $"Stopped before inference: the request needs {inputTokens:N0} input tokens, above the {MaxInputTokens:N0} limit. Start a new chat or narrow the request.";
            decimal reserve = ReserveEstimate(inputTokens, price);
            // When the reserve does not fit, the run ends with the reason text as its answer.
            if (!TryReserve(runCost, reserve, out string reason)) return reason;
            JsonElement response;
            // Tells the finally block whether the normal path has already settled the reservation.
            bool settled = false;
            try
            {
                object payload = _conversation != null
                    ? new { model = _model, conversation = ConversationId, instructions, input, tools, tool_choice = "auto",
                        parallel_tool_calls = false, max_output_tokens = MaxOutputTokens, reasoning }
                    : new { model = _model, instructions, input, tools, tool_choice = "auto",
                        parallel_tool_calls = false, max_output_tokens = MaxOutputTokens, reasoning };
                // The in-flight flag is saved before posting, so the stored conversation shows a
                // pending request if the post fails.
                if (_conversation != null) { _conversation.State.RequestInFlight = true; _conversation.Save(); }
                diagnostic.Write("request", new { path = "responses", turn, input_tokens = inputTokens, reserve_usd = reserve, payload });
                response = await PostAsync(client, "responses", payload, token, diagnostic);
                diagnostic.Write("response", new { path = "responses", turn, body = response });
                // The charge starts at the reserve and becomes the amount from reported usage when
                // that usage can be read; otherwise the reserve is counted as unconfirmed.
                decimal charged = reserve;
                if (TryUsage(response, price, out decimal amount, out string description))
                {
                    var usage = response.GetProperty("usage");
                    TryNonNegativeLong(usage, "input_tokens", out long used);
                    TryNonNegativeLong(usage, "output_tokens", out long produced);
                    RunInputTokens += used; RunOutputTokens += produced;
                    RunEstimatedCostUsd += amount; charged = amount;
                    diagnostic.Write("request_usage", RequestUsageRecord(response, price, turn, _model, _reasoningEffort, amount, RunEstimatedCostUsd));
                    diagnostic.Write("progress", new { text = description });
                }
                else RunUnconfirmedReserveUsd += reserve;
                // Settles the reservation against the actual charge; for example, a 0.05 reserve
                // with a 0.02 charge settles at 0.02 and adds 0.02 to the run cost.
                Settle(reserve, charged); settled = true; runCost += charged;
            }
            finally
            {
                // A failed or cancelled request keeps its whole reservation as unconfirmed usage.
                if (!settled) { Settle(reserve, reserve); RunUnconfirmedReserveUsd += reserve; }
            }
            // A conversation records the response; stateless mode instead marks the task text as
            // already sent.
            if (_conversation != null) RegisterConversationResponse(response);
            else _taskSent = true;
            // Items are cloned so they outlive the response document. A missing or non-array
            // output gives an empty array, which ends the run below as a turn with no calls.
            var output = response.TryGetProperty("output", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(x => x.Clone()).ToArray() : [];
            // A safety check ends the run before any tool call in this response is executed.
            if (HasSafetyChecks(response))
                return "Stopped: the AI service asked for a safety confirmation. No further actions were executed.";
            string text = ReadMessages(output);
            // No function call means the service is done: its message text is the answer, or a
            // note naming the response status, "unknown" when absent.
            var calls = output.Where(x => Field(x, "type") == "function_call").ToArray();
            if (calls.Length == 0)
                return text.Length > 0 ? text : "The AI ended the run without an answer (status " + Field(response, "status", "unknown") + ").";
            // Text sent alongside a tool call is only reported as commentary and does not end the
            // run.
            if (text.Length > 0) progress?.Report("AI_COMMENTARY:" + text);

            // Earlier rounds are kept only as short events; the latest round is resent in full.
            foreach (var old in latestRound.Select(x => JsonSerializer.SerializeToElement(x))
                .Where(x => Field(x, "type") == "function_call_output"))
                olderEvents.Add(ShortEvent(old));
            // In stateless mode the new round starts with the model's non-message output items, so
            // each call_id precedes its output on resend; a conversation keeps these on the
            // service side.
            var round = new List<object>();
            if (_conversation == null) round.AddRange(output.Where(x => Field(x, "type") != "message").Cast<object>());
            // needImage and stop come from the executed call; helpOnly stays true only while every
            // executed call is a help call.
            bool needImage = false, helpOnly = true;
            string? stop = null;
            latestHelpTopics.Clear();
            for (int index = 0; index < calls.Length; index++)
            {
                var call = calls[index];
                string name = Field(call, "name");
                object result;
                // Calls beyond the per-turn limit still get an output item marked not_executed, so
                // every call_id is answered.
                if (index >= MaxCallsPerTurn)
                    result = new { status = "not_executed", actions_executed = 0, error = "Only one tool call per turn is executed." };
                else
                {
                    // Only executed calls affect helpOnly, so a turn whose single executed call is
                    // help keeps it true.
                    helpOnly &= name == HelpToolName;
                    try
                    {
                        (result, needImage, stop) = await ExecuteToolAsync(call, name, desktop, frame, choices,
                            loadedGuides, latestHelpTopics, diagnostic, token);
                    }
                    catch (Exception ex)
                    {
                        // The call is recorded as interrupted with an unknown outcome, then the
                        // exception is rethrown and ends the run.
                        RecordConversationToolProgress(call, new
                        {
                            status = "interrupted", error = ex.Message, partial_changes_possible = true,
                            resume = "Outcome unknown. Inspect current state before any further action."
                        });
                        throw;
                    }
                    // These tools can change or report pipe connections, so the stored pipe state
                    // is replaced; a result with no pipe state sets it to null.
                    if (name is "get_pipe_connection_state" or "connect_pipe_pairs" or "delete_items" or "reconnect_anchors"
                        or "move_shape" or "move_shapes" or "move_shape_group" or "prepare_flowsheet_workspace" or UiToolName)
                        pipeState = FreshPipeState(result);
                    // Rejections are counted across the whole run. Short-circuiting means only
                    // rejected UI batches increment the count, and with MaxBatchCorrections of 2
                    // the third rejection sets the stop.
                    if (name == UiToolName && result is JsonElement rejected && Field(rejected, "status") == "batch_rejected"
                        && ++corrections > MaxBatchCorrections)
                        stop = "Stopped: the action batch was rejected again after the allowed corrections. No actions from it were executed.";
                    // UI batches charge the count their result reports as executed.
                    if (name == UiToolName && result is JsonElement ui && ui.TryGetProperty("actions_executed", out var count)
                        && count.TryGetInt32(out int executed)) actionsUsed += executed;
                    // Move and pipe-pair tools are charged by a cost the bridge derives from the
                    // call's arguments.
                    if (name is "move_shape" or "move_shapes" or "move_shape_group")
                        actionsUsed += PesDesktopBridge.MoveBatchActionCost(call);
                    if (name is "connect_pipe_pairs") actionsUsed += PesDesktopBridge.PipeBatchActionCost(call);
                }
                // Only pipe results already held as JsonElement go through the compact pipe
                // serializer; every other result uses WireJson.
                string wire = PipeToolNames.Contains(name) && result is JsonElement pipeResult
                    ? CompactPipeWireJson(pipeResult) : WireJson(result);
                // Logs the full and the sent sizes, so the saving of the compact form can be seen
                // per call.
                if (PipeToolNames.Contains(name))
                    diagnostic.Write("pipe_transport_size", new { original_chars = WireJson(result).Length, sent_chars = wire.Length });
                // The call_id is copied from the call so the service can match the output to its
                // call.
                var outputItem = new { type = "function_call_output", call_id = Field(call, "call_id"), output = wire };
                RecordConversationToolProgress(call, result);
                round.Add(outputItem);
            }
            // This round replaces the previous one; the loop at the start of the next turn moves
            // its outputs into olderEvents.
            latestRound = round;
            // The round's outputs are captured before returning so the conversation keeps the
            // results of the calls that ran.
            if (stop != null)
            {
                CaptureConversationOutputs(latestRound);
                return stop;
            }
            // Checked after the whole turn, so a multi-action batch can push the count past
            // MaxActions before the run stops.
            if (actionsUsed >= MaxActions)
            {
                CaptureConversationOutputs(latestRound);
                return $"Stopped: the run reached its limit of {MaxActions} actions. Completed changes are retained.";
            }
            // A help answer changes nothing in PES, so the stored observation stays current.
            _reuseConversationObservation = helpOnly;
            // The next turn attaches a screenshot only when the last executed tool asked for one.
            includeImage = needImage;
            observation = $"Turn {turn} results are in the latest tool output; {actionsUsed}/{MaxActions} actions used."
                + (needImage ? " The attached screenshot was captured after the actions." : " No screenshot attached; use the structured state.");
        }
        // Reached only when every turn ended with a tool call.
        CaptureConversationOutputs(latestRound);
        return $"Stopped: the run reached its limit of {MaxTurns} turns. Completed changes are retained; check the drawing before continuing.";
    }

    /// <summary>The pipe_connection_state held in a tool result, at its top level or under state/pipe_state.</summary>
    private static JsonElement? FreshPipeState(object result)
    {
        // Results that are not already JSON are serialized so they can be inspected the same way.
        var root = result is JsonElement element ? element : JsonSerializer.SerializeToElement(result);
        if (root.ValueKind != JsonValueKind.Object) return null;
        // A result that is itself a pipe state is returned whole.
        if (Field(root, "status") == "pipe_connection_state") return root;
        // Nested objects are checked in this order, and the first one whose status is
        // pipe_connection_state is returned.
        foreach (var name in new[] { "state", "pipe_state", "final_state" })
            if (root.TryGetProperty(name, out var inner) && inner.ValueKind == JsonValueKind.Object
                && Field(inner, "status") == "pipe_connection_state") return inner.Clone();
        return null;
    }

    /// <summary>
    /// Executes one tool call in PES. Returns the result for the service, whether the next turn
    /// needs a screenshot, and a stop message when the run must end.
    /// </summary>
    private async Task<(object Result, bool NeedImage, string? Stop)> ExecuteToolAsync(JsonElement call, string name,
        PesDesktopBridge desktop, PesDesktopBridge.ScreenFrame frame, string[] choices, Dictionary<string, string> loadedGuides,
        HashSet<string> latestHelpTopics, DiagnosticLog diagnostic, CancellationToken token)
    {
        // The bridge gets this logger so its pipe and recovery steps land in the same diagnostic
        // file.
        void Log(string kind, object? data) => diagnostic.Write(kind, data);
        // Help is answered locally from the guides, needs no screenshot and never stops the run.
        if (name == HelpToolName)
        {
            var help = ResolveHelp(call, loadedGuides, latestHelpTopics);
            Log("help_result", help);
            return (help, false, null);
        }
        if (name == UiToolName) return await ExecuteUiBatchAsync(call, desktop, frame, choices, diagnostic, token);
        // A pipe tool that asks to stop ends the run with a summary built from its result.
        if (PipeToolNames.Contains(name))
        {
            var reply = await desktop.ExecutePipeToolAsync(name, call, Log, token);
            Log("pipe_batch_feedback", reply.Result);
            return (reply.Result, reply.NeedsImage, reply.StopRun ? PipeStoppedSummary(reply.Result) : null);
        }
        // A recovery tool that asks to stop ends the run with a fixed message, since the move
        // could not be verified.
        if (RecoveryToolNames.Contains(name))
        {
            var reply = await desktop.ExecuteRecoveryToolAsync(name, call, Log, token);
            return (reply.Result, reply.NeedsImage, reply.StopRun
                ? "Stopped after a move/recovery step that could not be verified. Inspect PES before continuing." : null);
        }
        if (name == "prepare_flowsheet_workspace")
        {
            var prepared = await desktop.PrepareWorkspaceAsync(call, token);
            Log("workspace_result", prepared);
            return (prepared, false, null);
        }
        if (name is "get_hmb_paste_layout" or "paste_hmb_tsv")
        {
            var hmb = await desktop.ExecuteHmbPasteAsync(name, call, token);
            Log("hmb_paste_result", hmb);
            return (hmb, false, null);
        }
        // Workbook layout, paste and read share one bridge entry point and never request an image.
        if (name is "get_workbook_paste_layout" or "paste_workbook_tsv" or "get_workbook_data")
            return (await desktop.ExecuteWorkbookPasteAsync(name, call, token), false, null);
        if (name == "get_run_status") return (await desktop.ReadRunStatusAsync(token), false, null);
        // An unknown tool name gets a structured error with zero actions instead of an exception,
        // so the turn can go on.
        return (new { status = "unknown_tool", actions_executed = 0, error = "This tool is not available." }, false, null);
    }

    private async Task<(object Result, bool NeedImage, string? Stop)> ExecuteUiBatchAsync(JsonElement call,
        PesDesktopBridge desktop, PesDesktopBridge.ScreenFrame frame, string[] choices, DiagnosticLog diagnostic, CancellationToken token)
    {
        JsonElement[] actions;
        bool finalBatch, preparePipe;
        try
        {
            // ReadActions also reports whether this is the final batch and whether a fresh pipe
            // state is wanted afterward.
            actions = ReadActions(call, out finalBatch, out preparePipe);
            if (actions.Length < 1 || actions.Length > MaxActionsPerTurn)
                throw new InvalidOperationException($"Send 1-{MaxActionsPerTurn} actions per call.");
            // The composition rule depends on finalBatch, so the same actions can pass or fail
            // depending on that flag.
            if (GetBatchCompositionError(actions, finalBatch) is { } composition) throw new InvalidOperationException(composition);
            if (actions.Count(a => Field(a, "type") == "place_shape") > MaxItemsPerBatch)
                throw new InvalidOperationException($"A placement batch holds at most {MaxItemsPerBatch} shapes.");
            // Each action is checked against the captured frame's size and the placement choices
            // before anything runs.
            foreach (var action in actions) ValidateAction(action, frame.Width, frame.Height, choices);
            // A batch whose clicks are similar to the last accepted batch's clicks is refused;
            // _lastClicks changes only after every check passes.
            var clicks = actions.Where(a => Field(a, "type") is "click" or "double_click").ToArray();
            if (SimilarClickBatch(_lastClicks, clicks))
                throw new InvalidOperationException("The same clicks were already sent. Do not repeat them without new evidence.");
            _lastClicks = clicks;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or KeyNotFoundException)
        {
            // Only these exception types become batch_rejected; other exceptions leave this
            // method. The result is a JsonElement so RunTurnsAsync can count it as a correction.
            var rejected = JsonSerializer.SerializeToElement(new { status = "batch_rejected", actions_executed = 0, error = ex.Message });
            diagnostic.Write("batch_rejected", rejected);
            return (rejected, false, null);
        }
        var results = new List<object>();
        // Whether any placement is present decides between the plain actions_sent result and the
        // placement result below.
        bool placement = actions.Any(a => Field(a, "type") == "place_shape"), stopped = false, review = false;
        for (int index = 0; index < actions.Length; index++)
        {
            var action = actions[index];
            string type = Field(action, "type");
            diagnostic.Write("action_start", new { index, type });
            // final_review runs nothing and adds no result entry; it only requests a screenshot
            // after the batch.
            if (type == "final_review") { review = true; continue; }
            if (type == "place_shape")
            {
                var placed = await desktop.PlaceShapeAsync(action, token);
                results.Add(placed);
                diagnostic.Write("placement_result", placed);
                // The first placement that is not created ends the batch; its result is kept, but
                // later actions are not run.
                if (Field(placed, "status") != "created") { stopped = true; break; }
            }
            else
            {
                // Other actions are only reported as sent, with no check of their effect.
                await desktop.ExecuteAsync(action, token);
                results.Add(new { index, type, status = "sent" });
            }
            diagnostic.Write("action_completed", new { index, type });
        }
        // A batch without placements always asks for a screenshot, since its effect is known only
        // from the screen.
        if (!placement)
            return (JsonSerializer.SerializeToElement(new
            {
                status = "actions_sent",
                actions_executed = results.Count,
                results,
                note = "Inputs were sent, which does not prove their effect. Verify with the attached screenshot."
            }), true, null);
        // A fresh pipe state is read only when it was requested and no placement failed.
        object? pipe = preparePipe && !stopped ? await desktop.ReadFreshPipeStateAsync(token) : null;
        // A screenshot follows a final_review action, or a final batch that ran to the end.
        bool image = review || (finalBatch && !stopped);
        // The failed placement is in results. With three place_shape actions and a failure on the
        // second, actions_executed is 2 and not_executed is 1.
        var result = JsonSerializer.SerializeToElement(new
        {
            status = stopped ? "placement_stopped" : "placement_batch_completed",
            actions_executed = results.Count,
            not_executed = actions.Count(a => Field(a, "type") == "place_shape") - results.Count,
            results,
            placement_state = desktop.ReadPlacementState(token),
            pipe_state = pipe,
            final_image_attached = image
        });
        diagnostic.Write(image ? "final_batch_review" : "structured_placement_without_refresh", new { actions = results.Count, stopped });
        return (result, image, null);
    }

    /// <summary>Clicks of the last accepted UI batch, to refuse an unchanged repeat.</summary>
    private JsonElement[] _lastClicks = [];

    private sealed partial class DiagnosticLog
    {
        /// <summary>
        /// Stays null when the log is disabled, which turns every Write into a no-op.
        /// </summary>
        private StreamWriter? _writer;
        /// <summary>
        /// Guards the writer so events written from different threads do not interleave within a
        /// line.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// Writes one JSON line per event into the AI log folder; a disabled log writes nothing.
        /// </summary>
        internal DiagnosticLog(bool enabled)
        {
            if (!enabled) return;
            var directory = AppSettings.Paths.AiLogDirectory;
            Directory.CreateDirectory(directory);
            // The UTC timestamp plus eight hex characters of a new GUID give each run its own
            // file, even when two runs start in the same second.
            var path = System.IO.Path.Combine(directory, "pes-agent-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
                + Guid.NewGuid().ToString("N")[..8] + ".jsonl");
            // The encoding writes no byte-order mark, and AutoFlush puts each line on disk as soon
            // as it is written.
            _writer = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>
        /// Images and file contents are removed before writing, so the log never holds screenshots
        /// or attached documents. A write failure is swallowed so logging never stops a run.
        /// </summary>
        internal void Write(string kind, object? data)
        {
            if (_writer == null) return;
            // A JsonElement is reparsed into a mutable node so content can be removed; other
            // objects are serialized with the readable log options.
            JsonNode? safe = data is JsonElement element ? JsonNode.Parse(element.GetRawText())
                : JsonSerializer.SerializeToNode(data, ReadableLogJson);
            // Image and file content items are removed before the line is built, so neither
            // reaches the log.
            if (safe != null) { RemoveContentType(safe, "input_image"); RemoveContentType(safe, "input_file"); }
            lock (_sync)
            {
                try
                {
                    // The null-conditional call keeps this a no-op if the writer is null.
                    _writer?.WriteLine(JsonSerializer.Serialize(new
                    {
                        Timestamp = DateTime.UtcNow, Kind = kind, Description = DescribeEvent(kind, safe), Data = safe
                    }, ReadableLogJson));
                }
                catch (IOException) { }
            }
        }
    }
}
