/*
 * Builds the request input for a model that drives a desktop flowsheet tool, posts it to the
 * OpenAI API, and keeps cost budgets for each task and for the whole process. Cost control runs in
 * three steps: ReserveEstimate gives a padded worst-case price, TryReserve checks it against both
 * limits under CostLock and adds it to the process reservation, and Settle swaps that reservation
 * for the charged amount. TryUsage validates the reported token counts and prices them.
 * RequestUsageRecord turns the same usage into a log object. PlacementStateWithoutDuplicateShapes
 * shortens the placement state when a pipe-state result already repeats some of its shapes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace OBLELIX;

internal sealed partial class PesComputerUseAgent
{
    /// <summary>
    /// Passes an empty document list, so callers with no attachments get the same loop.
    /// </summary>
    internal Task<string> RunAsync(string task, PesDesktopBridge desktop, IProgress<string>? progress, CancellationToken token) =>
        RunAsync(task, Array.Empty<AiInputDocument>(), desktop, progress, token);

    /// <summary>
    /// Runs the main-window update on the WPF dispatcher; it returns quietly when there is no
    /// application or the dispatcher is shutting down.
    /// </summary>
    private static async Task UpdateAiRunStateAsync(bool active)
    {
        var app = System.Windows.Application.Current;
        if (app is null) return;
        var dispatcher = app.Dispatcher;
        // Checking before InvokeAsync avoids queueing work on a dispatcher that will never run it.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        try
        {
            await dispatcher.InvokeAsync(() =>
            {
                // Any other kind of main window is left untouched.
                if (app.MainWindow is MainWindow window) window.SetAiRunState(active);
            });
        }
        catch (TaskCanceledException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) { }
    }

    /// <summary>
    /// Input order is fixed: one user message with the task, earlier events, the shape catalog and
    /// any documents; then the previous round's items verbatim; then a new user message with the
    /// observation, the current state, the frame size and, optionally, the screenshot.
    /// </summary>
    private static List<object> BuildInput(string task, IReadOnlyList<AiInputDocument> documents, PesDesktopBridge.ScreenFrame frame, List<object> latestRound, List<string> olderEvents, string observation, bool includeImage, object placementState, object[] placementCatalog)
    {
        var older = string.Join("\n", olderEvents);
        // Doubled braces in the interpolated string produce literal braces in the catalog legend.
        var baseContent = $"ORIGINAL USER TASK:\n{task}\n\nEARLIER HOST RESULTS:\n{older}\n\nSHAPE CATALOG objects {{choice,width,height,display_name,appearance,usage,connector_count}}; aliases {{choice,alias_of,width,height}}:\n{JsonSerializer.Serialize(placementCatalog)}";
        var content = new List<object> { new { type = "input_text", text = baseContent } };
        foreach (var doc in documents)
            content.Add(new { type = "input_file", filename = doc.DisplayName, file_data = "data:" + doc.MediaType + ";base64," + Convert.ToBase64String(doc.Data), detail = "high" });
        var input = new List<object> { new { role = "user", content } };
        input.AddRange(latestRound);
        var round = new List<object> { new { type = "input_text", text = $"HOST OBSERVATION: {observation}\nCURRENT FLOWSHEET STATE:\n{JsonSerializer.Serialize(placementState)}\nScreenshot dimensions for ordinary UI actions only: {frame.Width} x {frame.Height}." } };
        // When includeImage is false, the round is text only, but the frame size is still
        // reported.
        if (includeImage) round.Add(new { type = "input_image", image_url = frame.DataUrl, detail = "original" });
        input.Add(new { role = "user", content = round });
        return input;
    }

    /// <summary>
    /// The payload is serialized once and reused by every attempt. The loop repeats only for a
    /// conversation_locked error; any other failure status throws InvalidOperationException, and
    /// success returns the parsed body.
    /// </summary>
    private async Task<JsonElement> PostAsync(HttpClient client, string path, object payload, CancellationToken token, DiagnosticLog diagnostic)
    {
        var json = JsonSerializer.Serialize(payload);
        for (var attempt = 0; ; ++attempt)
        {
            token.ThrowIfCancellationRequested();
            _conversationWriteRejected = false;
            // && binds tighter than ||, so this means "responses", or a path that both starts with
            // "conversations/" and ends with "/items".
            var isConversationWrite = path == "responses" || path.StartsWith("conversations/", StringComparison.Ordinal) && path.EndsWith("/items", StringComparison.Ordinal);
            // Only retries of conversation writes mark the saved conversation as having a request
            // in flight before sending again.
            if (attempt > 0 && isConversationWrite && _conversation is not null)
            {
                _conversation.State.RequestInFlight = true;
                _conversation.Save();
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/" + path);
            request.Headers.Authorization = new("Bearer", _key);
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            try
            {
            using var response = await client.SendAsync(request, token);
            // Attempt numbers in the log are 1-based, and only the first x-request-id header value
            // is kept.
            diagnostic.Write("http", new { operation = path, attempt = attempt + 1, status = (int)response.StatusCode, request_id = response.Headers.TryGetValues("x-request-id", out var ids) ? ids.FirstOrDefault() : null });
            var body = await response.Content.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                var code = "unknown";
                var message = "";
                // A body that is not JSON leaves code as "unknown" and message empty instead of
                // failing here.
                try { using var error = JsonDocument.Parse(body); code = SafeCode(ChildField(error.RootElement, "error", "code")); message = ChildField(error.RootElement, "error", "message"); } catch (JsonException) { }
                diagnostic.Write("api_error_details", new { operation = path, status = (int)response.StatusCode, code, message });
                // A lock counts only when the status is 400 or 409 and the error code is
                // conversation_locked.
                if ((response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Conflict) && code == "conversation_locked")
                {
                    // Attempts 0, 1 and 2 retry; on attempt 3 the handler gets retry=false and the
                    // lock exception is thrown, so at most four requests are sent.
                    var retry = attempt < 3;
                    HandleConversationLocked(path, diagnostic, retry);
                    if (!retry) throw new PesConversationLockedException(path);
                    // Waits grow linearly: 2, 4 and then 6 seconds before the second, third and
                    // fourth attempts.
                    var delay = 2 * (attempt + 1);
                    diagnostic.Write("conversation_lock_wait", new { operation = path, delay_seconds = delay, next_attempt = attempt + 2 });
                    // The failed response is released before the wait, so it is not held for the
                    // whole delay.
                    response.Dispose();
                    // Cancelling the token during the wait throws with the token cancelled, so the
                    // catch filter below lets it through unchanged.
                    await Task.Delay(TimeSpan.FromSeconds(delay), token);
                    ++_conversationLockRetries;
                    continue;
                }
                throw new InvalidOperationException(ApiError(response.StatusCode, body, path));
            }
            using var document = JsonDocument.Parse(body);
            // Clone is needed because the JsonDocument is disposed when this scope ends.
            return document.RootElement.Clone();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A cancellation while the caller's token is still live comes from the HttpClient
                // side, typically its timeout; it becomes a plain error and is not retried.
                throw new InvalidOperationException("The API response exceeded 90 seconds. No automatic retry will be performed. For an inference request, the reserved cost is counted as unconfirmed usage.");
            }
        }
    }

    /// <summary>
    /// True only when both batches have the same length of at least two, every pair is a click or
    /// double_click with the same type and button, and the coordinates differ by at most 3 on each
    /// axis. For example, (100,200) against (103,198) matches, but (100,200) against (104,200) does
    /// not.
    /// </summary>
    private static bool SimilarClickBatch(JsonElement[] previous, JsonElement[] current)
    {
        // A single action is never treated as a repeated batch.
        if (previous.Length < 2 || previous.Length != current.Length) return false;
        for (var index = 0; index < current.Length; ++index)
        {
            var left = previous[index];
            var right = current[index];
            var type = Field(left, "type");
            if (type != "click" && type != "double_click") return false;
            if (type != Field(right, "type") || Field(left, "button") != Field(right, "button")) return false;
            // Accept only a small human double-click or repeated-click jitter.
            if (Math.Abs((long)Integer(left, "x") - Integer(right, "x")) > 3 ||
                Math.Abs((long)Integer(left, "y") - Integer(right, "y")) > 3) return false;
        }
        return true;
    }

    /// <summary>
    /// Removes, in place and at any depth, every object inside an array whose "type" equals
    /// contentType. A matching object that is not inside an array, such as the root or a property
    /// value, is kept.
    /// </summary>
    private static void RemoveContentType(System.Text.Json.Nodes.JsonNode node, string contentType)
    {
        if (node is System.Text.Json.Nodes.JsonArray array)
        {
            // Walking backwards keeps RemoveAt from shifting items that have not been visited yet.
            // Removed objects are not searched further.
            for (var index = array.Count - 1; index >= 0; --index)
            {
                var child = array[index];
                if (child is System.Text.Json.Nodes.JsonObject obj && obj["type"]?.ToString() == contentType)
                    array.RemoveAt(index);
                else if (child is not null)
                    RemoveContentType(child, contentType);
            }
            return;
        }
        if (node is System.Text.Json.Nodes.JsonObject objectValue)
            foreach (var property in objectValue) if (property.Value is not null) RemoveContentType(property.Value, contentType);
    }

    /// <summary>
    /// Pads input by 20% plus 512 tokens and prices all of it at 1.25 times the input rate, as for
    /// cache writes. It then adds the maximum output at the output rate, per million tokens. For
    /// example, 10,000 input tokens at an input price of 2 gives 12,512 × 2 × 1.25 / 1,000,000 =
    /// $0.03128 before the output term.
    /// </summary>
    private static decimal ReserveEstimate(long input, Price price)
        => ((input * 1.2m + 512) * price.Input * new decimal(1.25) + MaxOutputTokens * price.Output) / 1000000m;

    /// <summary>
    /// Both limits use a strict comparison, so reaching exactly $2 is allowed. A runCost of 1.99
    /// with next at 0.02 is rejected, and the reservation is added only when both checks pass.
    /// </summary>
    private static bool TryReserve(decimal runCost, decimal next, out string reason)
    {
        lock (CostLock)
        {
            if (runCost + next > 2m) { reason = $"Task budget limit: accumulated cost {Usd(runCost)} plus the next request reservation {Usd(next)} exceeds {Usd(2m)}. No additional inference was requested. Previously created shapes are retained."; return false; }
            if (_processCommittedCost + _processReservedCost + next > new decimal(2.00)) { reason = "No additional inference was requested because of the PES process budget limit (" + Usd(new decimal(2.00)) + "). Check the cost log."; return false; }
            _processReservedCost += next; reason = ""; return true;
        }
    }

    /// <summary>
    /// reserved must be the exact amount added by TryReserve; otherwise the process reservation
    /// drifts and later reservations are misjudged.
    /// </summary>
    private static void Settle(decimal reserved, decimal charged) { lock (CostLock) { _processReservedCost -= reserved; _processCommittedCost += charged; } }

    /// <summary>
    /// Builds a log record of token usage, estimated cost and the tool calls the response
    /// requested. It throws if usage, input_tokens or output_tokens is missing; request_total and
    /// cumulative are passed in, not recomputed here.
    /// </summary>
    private static object RequestUsageRecord(JsonElement root, Price price, int turn, string model, string effort, decimal total, decimal cumulative)
    {
        var usage = root.GetProperty("usage");
        var input = usage.GetProperty("input_tokens").GetInt64();
        var output = usage.GetProperty("output_tokens").GetInt64();
        long cached = 0, cacheWrite = 0, reasoning = 0;
        var cacheReadReported = false;
        var cacheWriteReported = false;
        var reasoningReported = false;
        if (usage.TryGetProperty("input_tokens_details", out var inputDetails))
        {
            cacheReadReported = TryNonNegativeLong(inputDetails, "cached_tokens", out cached);
            cacheWriteReported = TryNonNegativeLong(inputDetails, "cache_write_tokens", out cacheWrite);
        }
        // When no cache-write count is reported, all uncached input is assumed to be a cache
        // write, so billable becomes zero. For example, 10,000 input with 4,000 cached gives
        // cache_write 6,000 and billable 0.
        if (!cacheWriteReported) cacheWrite = input - cached;
        if (usage.TryGetProperty("output_tokens_details", out var outputDetails))
        {
            reasoningReported = TryNonNegativeLong(outputDetails, "reasoning_tokens", out reasoning);
        }
        var actions = new List<object>();
        if (root.TryGetProperty("output", out var outputs) && outputs.ValueKind == JsonValueKind.Array)
            foreach (var item in outputs.EnumerateArray())
            {
                // Only function_call items are summarized; text and other output items are
                // skipped.
                if (Field(item, "type") != "function_call") continue;
                var name = Field(item, "name");
                var summary = name;
                try
                {
                    using var arguments = JsonDocument.Parse(Field(item, "arguments"));
                    var args = arguments.RootElement;
                    // A non-object argument value lands in the JsonException catch, leaving the
                    // summary as the bare tool name.
                    if (args.ValueKind != JsonValueKind.Object) throw new JsonException("도구 인수는 객체여야 합니다.");
                    if (name == UiToolName && args.TryGetProperty("actions", out var steps) && steps.ValueKind == JsonValueKind.Array)
                    {
                        // Counts actions by type, so three place_shape actions and one click
                        // become "도형 배치 3개, click 1개".
                        summary = string.Join(", ", steps.EnumerateArray().GroupBy(x => Field(x, "type")).Select(g => (g.Key == "place_shape" ? "도형 배치" : g.Key == "final_review" ? "최종 화면 확인" : g.Key) + " " + g.Count() + "개"));
                    }
                    else if (name == "connect_pipe_pairs" && args.TryGetProperty("pairs", out var pairs) && pairs.ValueKind == JsonValueKind.Array)
                        summary = "배관 연결 " + pairs.GetArrayLength() + "쌍";
                    else summary = name switch
                    {
                        "get_pes_help" => "사용법 조회",
                        "prepare_flowsheet_workspace" => "작업 공간 조정",
                        "get_hmb_paste_layout" => "HMB 입력 구조 조회",
                        "paste_hmb_tsv" => "HMB 입력",
                        "get_workbook_paste_layout" => "워크북 입력 구조 조회",
                        "get_workbook_data" => "워크북 TSV 일괄 조회",
                        "get_run_status" => "Run 상태 및 오류 조회",
                        "paste_workbook_tsv" => "워크북 일괄 입력",
                        "get_opc_state" => "OPC 상태 조회",
                        "pair_opcs" => "OPC 페어링",
                        "get_routing_obstacles" => "장애물 조회",
                        "get_pipe_connection_state" => "배관 상태 조회",
                        "move_shape" => "도형 이동",
                        "move_shapes" => "도형 일괄 이동",
                        "move_shape_group" => "도형 그룹 이동",
                        "reconnect_anchors" => "Anchor 일괄 재연결",
                        "delete_items" => "도형 및 배관 일괄 삭제",
                        _ => name
                    };
                }
                catch (JsonException) { }
                // The call is recorded even when its arguments could not be parsed.
                actions.Add(new { id = Field(item, "call_id"), name, summary });
            }
        // The estimated_cost parts use the same split as TryUsage: billable input, cached input,
        // and cache writes at 1.25 times the input rate, plus output.
        return new { schema_version = 1, turn, response_id = Field(root, "id"), model, reasoning_effort = effort, status = Field(root, "status"), actions, purpose = actions.Count == 0 ? "텍스트 응답 또는 도구 없는 응답" : "AI가 요청한 작업이며 실행 성공을 뜻하지 않음", usage = new { input, output, cached, cache_write = cacheWrite, billable = input - cached - cacheWrite, reasoning, cache_read_reported = cacheReadReported, cache_write_reported = cacheWriteReported, reasoning_reported = reasoningReported }, tokens_per_usd_1M = new { table = "USD / 1,000,000 tokens", date = PriceDate, input = price.Input, cached_input = price.CachedInput, cache_write = price.Input * new decimal(1.25), output = price.Output, public_context_limit = 1400m }, estimated_cost = new { billable_input = (input - cached - cacheWrite) * price.Input / 1000000m, cached_input = cached * price.CachedInput / 1000000m, cache_write = cacheWrite * price.Input * new decimal(1.25) / 1000000m, output = output * price.Output / 1000000m, request_total = total, cumulative }, basis = cacheWriteReported ? "API 사용량과 PES 단가표 기반 추정; 실제 청구와 다를 수 있음" : "캐시 쓰기 사용량 미보고: 읽기 캐시 외 입력을 쓰기로 가정한 보수적 추정" };
    }

    /// <summary>
    /// Moves occupied entries whose bounds exactly match a shape in a pipe_connection_state result,
    /// bare or wrapped in "state", into an occupied_from_pipe_state block, dropping fields that
    /// equal the pipe state. The original object is returned whenever a precondition fails, nothing
    /// moves, or the rewrite is not shorter.
    /// </summary>
    private static object PlacementStateWithoutDuplicateShapes(object placementState, JsonElement result)
    {
        var state = result;
        if (result.ValueKind != JsonValueKind.Object) return placementState;
        if (result.TryGetProperty("state", out var inner)) state = inner;
        if (state.ValueKind != JsonValueKind.Object || Field(state, "status") != "pipe_connection_state" ||
            !state.TryGetProperty("shapes", out var shapes) || shapes.ValueKind != JsonValueKind.Array)
            return placementState;

        var root = System.Text.Json.Nodes.JsonNode.Parse(WireJson(placementState)) as System.Text.Json.Nodes.JsonObject;
        // An existing occupied_from_pipe_state key stops the reduction from being applied twice.
        if (root is null || root["occupied"] is not System.Text.Json.Nodes.JsonArray occupied || root.ContainsKey("occupied_from_pipe_state")) return placementState;
        var placementWorkspaceSheet = root["workspace"]?["sheet_id"]?.GetValue<string>() ?? "";
        // Both sheet ids must be non-empty and equal, and the pipe state must carry a state_id to
        // reference.
        if (placementWorkspaceSheet.Length == 0 || placementWorkspaceSheet != Field(state, "sheet_id") || Field(state, "state_id").Length == 0) return placementState;
        var pipeShapes = new Dictionary<string, System.Text.Json.Nodes.JsonObject>();
        var duplicatePipeShapes = new HashSet<string>();
        foreach (var item in shapes.EnumerateArray())
        {
            var id = Field(item, "id");
            if (id.Length == 0) continue;
            // An id seen more than once in the pipe state is marked ambiguous, and its occupied
            // entries are left in place.
            if (pipeShapes.ContainsKey(id)) { duplicatePipeShapes.Add(id); continue; }
            if (System.Text.Json.Nodes.JsonNode.Parse(item.GetRawText()) is System.Text.Json.Nodes.JsonObject value) pipeShapes[id] = value;
        }
        var retained = new System.Text.Json.Nodes.JsonArray();
        var changedBounds = new System.Text.Json.Nodes.JsonArray();
        foreach (var node in occupied)
        {
            // Entries without a string id, without bounds, with an ambiguous or unknown id, or
            // with bounds that differ are kept as they were.
            if (node is not System.Text.Json.Nodes.JsonObject item || item["id"] is not System.Text.Json.Nodes.JsonValue idValue || !idValue.TryGetValue<string>(out var id) || id is null || duplicatePipeShapes.Contains(id) || !pipeShapes.TryGetValue(id, out var fresh) || item["bounds"] is not System.Text.Json.Nodes.JsonObject || !System.Text.Json.Nodes.JsonNode.DeepEquals(item["bounds"], fresh["bounds"]))
            {
                retained.Add(node?.DeepClone());
                continue;
            }
            var duplicate = (System.Text.Json.Nodes.JsonObject)item.DeepClone();
            foreach (var key in new[] { "bounds", "tag", "shape" })
                if (duplicate.ContainsKey(key) && fresh.ContainsKey(key) && System.Text.Json.Nodes.JsonNode.DeepEquals(duplicate[key], fresh[key])) duplicate.Remove(key);
            changedBounds.Add(duplicate);
        }
        if (changedBounds.Count == 0) return placementState;
        root["occupied"] = retained;
        root["occupied_from_pipe_state"] = new System.Text.Json.Nodes.JsonObject{["state_id"] = Field(state, "state_id"), ["items"] = changedBounds};
        // Sizes are compared as serialized text, and the rewrite is used only if it is strictly
        // shorter.
        return WireJson(root).Length < WireJson(placementState).Length ? root : placementState;
    }

    /// <summary>
    /// Prices a response's usage and returns false on any missing or negative count, or when cached
    /// exceeds input, cache writes exceed uncached input, or reasoning exceeds output. For example,
    /// 10,000 input, 4,000 cached, 1,000 explicit writes and 500 output are priced as 5,000 at
    /// Input, 1,000 at 1.25×Input, 4,000 at CachedInput and 500 at Output, then divided by a
    /// million.
    /// </summary>
    private static bool TryUsage(JsonElement root, Price price, out decimal amount, out string description)
    {
        amount = default; description = ""; if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object || !TryNonNegativeLong(usage, "input_tokens", out var input) || !TryNonNegativeLong(usage, "output_tokens", out var output)) return false;
        long cached = 0, cacheWrite = 0, reasoning = 0; var hasExplicitCacheWrite = false;
        if (usage.TryGetProperty("input_tokens_details", out var inputDetails) && inputDetails.ValueKind == JsonValueKind.Object && inputDetails.TryGetProperty("cached_tokens", out var cachedValue))
        {
            if (!TryNonNegativeLong(inputDetails, "cached_tokens", out cached) || cached > input) return false;
        }
        if (usage.TryGetProperty("input_tokens_details", out var writeDetails) && writeDetails.ValueKind == JsonValueKind.Object && writeDetails.TryGetProperty("cache_write_tokens", out var writeValue))
        {
            if (!TryNonNegativeLong(writeDetails, "cache_write_tokens", out cacheWrite) || cacheWrite > input - cached) return false; hasExplicitCacheWrite = true;
        }
        // Without an explicit count, the uncached input is treated as a cache write, which is the
        // highest input price; the description marks this "추정 상한".
        if (!hasExplicitCacheWrite) cacheWrite = input - cached;
        if (usage.TryGetProperty("output_tokens_details", out var outputDetails) && outputDetails.ValueKind == JsonValueKind.Object && outputDetails.TryGetProperty("reasoning_tokens", out var reasoningValue))
        {
            if (!TryNonNegativeLong(outputDetails, "reasoning_tokens", out reasoning) || reasoning > output) return false;
        }
        amount = ((input - cached - cacheWrite) * price.Input + cacheWrite * price.Input * new decimal(1.25) + cached * price.CachedInput + output * price.Output) / 1000000m;
        description = $"입력 {input:N0} (캐시 읽기 {cached:N0}, 쓰기 {cacheWrite:N0}{(hasExplicitCacheWrite ? "" : " 추정 상한")}), 출력 {output:N0} (추론 {reasoning:N0} 포함) tokens"; return true;
    }

    private static bool TryNonNegativeLong(JsonElement root, string name, out long value)
    {
        value = 0;
        // False for a non-object root, a missing or non-numeric property, a fractional or
        // out-of-range value, or a negative number.
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var token) && token.ValueKind == JsonValueKind.Number && token.TryGetInt64(out value) && value >= 0;
    }

    /// <summary>
    /// Always four decimals with invariant formatting, so 2m prints as "$2.0000" whatever the
    /// locale.
    /// </summary>
    private static string Usd(decimal value) => "$" + value.ToString("0.0000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Raw JSON longer than 160 characters is cut to its first 160 with a marker appended.
    /// </summary>
    private static string ShortEvent(JsonElement action) { var text = action.GetRawText(); return text.Length <= 160 ? text : text[..160] + "...[truncated]"; }
    /// <summary>
    /// True when any output item carries a non-empty pending_safety_checks array.
    /// </summary>
    private static bool HasSafetyChecks(JsonElement root) =>
        root.TryGetProperty("output", out var outputs) && outputs.ValueKind == JsonValueKind.Array &&
        outputs.EnumerateArray().Any(x => x.TryGetProperty("pending_safety_checks", out var checks) && checks.ValueKind == JsonValueKind.Array && checks.GetArrayLength() > 0);
}
