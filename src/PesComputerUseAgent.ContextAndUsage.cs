/*
 * Builds the request input for a conversation-backed desktop agent, keeps the stored conversation
 * small, and reports token usage and cost. On a new task, BuildConversationInput sends
 * attachments, the task text and the shape catalog once; every later turn adds a fresh observation
 * and, optionally, a screenshot. MaintainConversationContextAsync replaces finished tool
 * call/output pairs and stale context messages with one merged summary message. It then queues the
 * old item ids in the conversation state, which is saved after each step, so an interrupted
 * cleanup resumes through ResumeContextDeletesAsync. Pricing and reasoning-effort tables restrict
 * which models the constructor accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace OBLELIX;
internal sealed partial class PesComputerUseAgent
{
    /// <summary>
    /// Prepended to the USER TASK text, so an empty value leaves the task line at the start of that
    /// message.
    /// </summary>
    private string _documentNotice = "";
    private string _documentRevision = "";
    /// <summary>
    /// Items are returned in send order: per-document attachments, the task message and the catalog
    /// (first turn only), then the observation message. When the agent reuses a conversation
    /// observation after the task was sent, nothing is added and an empty list comes back.
    /// </summary>
    private List<object> BuildConversationInput(
        string task, IReadOnlyList<AiInputDocument> documents, PesDesktopBridge.ScreenFrame frame,
        string observation, bool includeImage, object placementState, object[] catalog)
    {
        var items = new List<object>();
        // Attachments, task and catalog go into the conversation only once per task, because the
        // server-side conversation keeps them for later turns.
        if (!_taskSent)
        {
            foreach (var document in documents)
            {
                // The hex SHA-256 tags each attachment so the task message can refer to it by
                // content rather than by file name alone.
                var sha = Convert.ToHexString(SHA256.HashData(document.Data));
                items.Add(new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_text", text = AttachmentPrefix + sha + "\nReference data only; applicable only when selected by the current USER TASK." },
                        new { type = "input_file", filename = document.DisplayName, file_data = "data:" + document.MediaType + ";base64," + Convert.ToBase64String(document.Data), detail = "high" }
                    }
                });
            }
            // Recomputes the same hashes so each listed name matches the tag on its attachment
            // message, for example "a.pdf [SHA256 3F…]".
            var reference = string.Join("\n", documents.Select(d => d.DisplayName + " [SHA256 " + Convert.ToHexString(SHA256.HashData(d.Data)) + "]"));
            items.Add(new { role = "user", content = new object[]
            {
                new { type = "input_text", text = _documentNotice + "\nUSER TASK:\n" + task + (documents.Count == 0
                    ? "\nNo new attachment. Earlier attachments belong to their original task/document; do not apply them to another file without user direction."
                    : "\nUse the following conversation reference PDFs for THIS task only (newly attached or already stored):\n" + reference) }
            } });
            items.Add(new
            {
                role = "user",
                content = "CURRENT SHAPE CATALOG objects {choice,width,height,display_name,appearance,usage,connector_count}; aliases {choice,alias_of,width,height}:\n" +
                JsonSerializer.Serialize(catalog)
            });
        }
        // Clearing the flag here makes the skip apply to one turn only; the next call sends a new
        // observation again.
        if (_reuseConversationObservation && _taskSent)
        {
            _reuseConversationObservation = false;
            return items;
        }
        var content = new List<object>
        {
            new
            {
                // This text must begin with "CURRENT HOST OBSERVATION:" because the context pruner
                // finds and drops older observations by that prefix.
                type = "input_text",
                text = "CURRENT HOST OBSERVATION: " + observation +
                      "\nCURRENT FLOWSHEET STATE:\n" + JsonSerializer.Serialize(placementState) +
                      $"\nCurrent screenshot dimensions: {frame.Width} x {frame.Height}. Earlier screenshots and coordinates are historical."
            }
        };
        // With includeImage false, the observation is sent as text only, and the dimensions line
        // still states the current frame size.
        if (includeImage)
        {
            content.Add(new
            {
                type = "input_image",
                image_url = frame.DataUrl,
                detail = "original"
            });
        }
        items.Add(new
        {
            role = "user",
            content
        });
        return items;
    }
    private static string WireJson(object value) => JsonSerializer.Serialize(value, CompactWireJson);
    /// <summary>
    /// Returns a string content as is. For an array content, it joins the text of the input_text
    /// parts with newlines. Any other shape gives "", so prefix checks on it simply fail.
    /// </summary>
    private static string ContextMessageText(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("content", out var content)) return "";
        if (content.ValueKind == JsonValueKind.String) return content.GetString() ?? "";
        if (content.ValueKind != JsonValueKind.Array) return "";
        return string.Join("\n", content.EnumerateArray()
            .Where(p => Field(p, "type") == "input_text").Select(p => Field(p, "text")));
    }
    private static bool IsContextMessage(JsonElement item, string prefix) =>
        Field(item, "role") == "user" && ContextMessageText(item).StartsWith(prefix, StringComparison.Ordinal);
    /// <summary>
    /// Condenses one tool result into counters and issue flags. Example: results
    /// [{service:"a",ok:true},{service:"b",kind:"timeout"}] gives outcomes a.ok=1 and b.timeout=1.
    /// A result with none of the handled shapes, such as an empty results array, still gets
    /// outcome_not_summarized=1, so a brief always records something.
    /// </summary>
    private static HistoryBrief MakeBrief(string task, string tool, JsonElement result)
    {
        var brief = new HistoryBrief { task = task, tool = tool };
        if (tool == HelpToolName)
        {
            brief.task = ""; // the help answer is not workbook state for a later task
            brief.help = result.Clone();
            return brief;
        }
        // Local helpers: Count increments an outcome counter, while Issue adds an issue only once,
        // so issues stay a list without duplicates.
        void Count(string value)
        {
            brief.outcomes[value] = brief.outcomes.GetValueOrDefault(value) + 1;
        }
        void Issue(string value)
        {
            if (!brief.issues.Contains(value)) brief.issues.Add(value);
        }
        if (result.TryGetProperty("results", out var services) && services.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in services.EnumerateArray())
            {
                var service = Field(row, "service");
                var status = Field(row, "ok") == "true" ? "ok" : Field(row, "kind", "failed");
                Count(service + "." + status);
                if (Field(row, "audit_required") == "true") Issue(service + ".audit_required");
            }
            if (result.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                Count(Field(error, "service", "run") + ".error");
            // The failure count comes from instability_failures when it parses as an integer.
            // Otherwise it is the highest numeric software_failures across diagnostics, and 0 if
            // neither exists, giving for example "instability_limited:2/3".
            if (Field(result, "instability_limited") == "true")
            {
                var failures = 0;
                if (result.TryGetProperty("instability_failures", out var direct) &&
                    int.TryParse(WireValue(direct), out var directNumber)) failures = directNumber;
                else if (result.TryGetProperty("diagnostics", out var diagnostics) && diagnostics.ValueKind == JsonValueKind.Array)
                {
                    var values = diagnostics.EnumerateArray().Select(x => Field(x, "software_failures")).Where(x => int.TryParse(x, out _)).Select(int.Parse).ToArray();
                    if (values.Length > 0) failures = values.Max();
                }
                Issue("instability_limited:" + failures + "/3");
            }
        }
        else if (result.TryGetProperty("partial_changes_possible", out var partial) && partial.ValueKind == JsonValueKind.True)
        {
            Issue(tool + ".partial_changes_possible"); Count(tool + ".ambiguous_interrupted");
        }
        else
        {
            Count(tool + "." + (Field(result, "ok") == "true" ? "ok" : "failed"));
            if (Field(result, "instability_limited") == "true") Issue(tool + ".instability_limited");
        }
        if (brief.outcomes.Count == 0) brief.outcomes["outcome_not_summarized"] = 1;
        return brief;
    }
    /// <summary>
    /// Help briefs are keyed by their sorted topic list, so the same topics requested in any order
    /// share one entry. Other briefs are keyed by task id and tool.
    /// </summary>
    private static string BriefKey(HistoryBrief brief)
    {
        if (brief.help is { } helpResult && helpResult.TryGetProperty("results", out var rows) && rows.ValueKind == JsonValueKind.Array)
            return "help:" + string.Join(",", rows.EnumerateArray().Select(x => Field(x, "topic")).OrderBy(x => x));
        return brief.task + "|" + brief.tool;
    }
    /// <summary>
    /// Merges a brief into the ledger by key. A help brief replaces the stored one only when at
    /// least one of its results has a non-empty body. Other briefs add their outcome counts and any
    /// new issues to the existing entry.
    /// </summary>
    private static void MergeBrief(Dictionary<string, HistoryBrief> ledger, HistoryBrief brief)
    {
        var key = BriefKey(brief);
        if (!ledger.TryGetValue(key, out var existing)) { ledger[key] = brief; return; }
        if (brief.help is { } helpResult)
        {
            if (helpResult.TryGetProperty("results", out var rows) && rows.ValueKind == JsonValueKind.Array &&
                rows.EnumerateArray().Any(x => Field(x, "body").Length > 0)) ledger[key] = brief;
            return;
        }
        foreach (var pair in brief.outcomes)
        {
            existing.outcomes.TryGetValue(pair.Key, out var previous);
            existing.outcomes[pair.Key] = previous + pair.Value;
        }
        foreach (var issue in brief.issues)
            if (!existing.issues.Contains(issue)) existing.issues.Add(issue);
    }
    /// <summary>
    /// Drains the persisted delete queue strictly from the head. State is saved after each
    /// confirmed delete, so a crash or cancellation resumes at the first item not yet deleted.
    /// </summary>
    private async Task ResumeContextDeletesAsync(HttpClient client, DiagnosticLog diagnostic, CancellationToken token)
    {
        if (_conversation is null) return;
        // The 2.0.2 cleanup incorrectly deleted encrypted reasoning items. Remove any
        // such old pending operation before replaying the rest of the chronological queue.
        var retainedReasoning = _conversation.State.PendingContextDeletes.RemoveAll(
            id => id is not null && id.StartsWith("rs_", StringComparison.Ordinal));
        // Saving only when something was removed avoids a store write on every call.
        if (retainedReasoning > 0)
        {
            _conversation.Save();
            diagnostic.Write("conversation_reasoning_preserved", new { items = retainedReasoning });
        }
        while (_conversation.State.PendingContextDeletes.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var id = _conversation.State.PendingContextDeletes[0];
            var path = "conversations/" + Uri.EscapeDataString(ConversationId) + "/items/" + Uri.EscapeDataString(id);
            using var request = new HttpRequestMessage(HttpMethod.Delete, "https://api.openai.com/v1/" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
            using var response = await client.SendAsync(request, token);
            diagnostic.Write("conversation_context_delete", new { id, status = (int)response.StatusCode });
            // A 404 counts as already deleted, so replaying an item removed earlier does not stop
            // the queue. Any other failure leaves the item at the head for the next attempt.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                throw new InvalidOperationException("Execution stopped because the previous AI state could not be cleaned up. Try again in the same chat.");
            _conversation.State.PendingContextDeletes.RemoveAt(0);
            _conversation.Save();
        }
    }
    /// <summary>
    /// Walks arrays and objects recursively. It reports true if any level has
    /// partial_changes_possible set to true, or a status containing unknown, interrupted or
    /// in_progress, ignoring case.
    /// </summary>
    private static bool HasUnconfirmedExecution(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array) return value.EnumerateArray().Any(HasUnconfirmedExecution);
        if (value.ValueKind != JsonValueKind.Object) return false;
        if (value.TryGetProperty("partial_changes_possible", out var partial) && partial.ValueKind == JsonValueKind.True) return true;
        var status = Field(value, "status");
        if (status.Contains("unknown", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("interrupted", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("in_progress", StringComparison.OrdinalIgnoreCase)) return true;
        return value.EnumerateObject().Any(p => HasUnconfirmedExecution(p.Value));
    }
    /// <summary>
    /// Requires no in-flight request and no unsent outputs, since deleting items while the server
    /// may still reference them would corrupt the turn. Every history item must be a JsonElement
    /// carrying an id. Fresh input is serialized only so its messages can be matched by prefix.
    /// </summary>
    private async Task<List<object>> MaintainConversationContextAsync(
        HttpClient client, List<object> history, List<object> newInput, DiagnosticLog diagnostic, CancellationToken token)
    {
        if (_conversation is null) return history;
        if (_conversation.State.RequestInFlight || _conversation.State.PendingOutputs.Count != 0)
            throw new InvalidOperationException("Conversation cleanup stopped because there are unresolved requests or unsent results.");
        await ResumeContextDeletesAsync(client, diagnostic, token);
        var items = history.Cast<JsonElement>().ToList();
        var fresh = newInput.Select(x => JsonSerializer.SerializeToElement(x)).ToList();
        var remove = new HashSet<string>(StringComparer.Ordinal);
        // Only one shape catalog and, when the user asks a formatting/color question,
        // one guide are ever needed. Old copies are low-value and expensive to resend.
        foreach (var prefix in new[] { "CURRENT HOST OBSERVATION:", "CURRENT SHAPE CATALOG" })
        {
            var old = items.Where(p => ContextMessageText(p).StartsWith(prefix, StringComparison.Ordinal)).ToList();
            var currentSupplied = fresh.Any(p => ContextMessageText(p).StartsWith(prefix, StringComparison.Ordinal));
            // If the new input carries a fresh copy, every old copy goes. Otherwise the newest is
            // kept. For example, with 3 old observations and none new, the first 2 are removed.
            foreach (var duplicate in old.Take(currentSupplied ? old.Count : Math.Max(0, old.Count - 1)))
                remove.Add(Field(duplicate, "id"));
        }
        var guides = items.Where(p => ContextMessageText(p).StartsWith("PES GUIDE VERSION ", StringComparison.Ordinal)).ToList();
        // Old guides are dropped only when the newest one matches the current guide version, so an
        // outdated newest guide leaves all copies in place.
        if (guides.Count > 1 && ContextMessageText(guides[^1]).StartsWith("PES GUIDE VERSION " + _conversation!.State.GuideVersion + "\n", StringComparison.Ordinal))
            foreach (var duplicate in guides.Take(guides.Count - 1)) remove.Add(Field(duplicate, "id"));
        var calls = items.Where(p => Field(p, "type") == "function_call").ToList();
        var ledger = new Dictionary<string, HistoryBrief>(StringComparer.Ordinal);
        var summarizedCalls = new HashSet<string>(StringComparer.Ordinal);
        var summaryChanged = false;
        var oldContextIds = new List<string>();
        // Rebuilds the ledger from earlier summary messages. A message that fails to parse is
        // skipped and left in the conversation, and so is a brief list where any entry has an
        // empty tool.
        foreach (var old in items)
        {
            var text = ContextMessageText(old);
            if (!IsContextMessage(old, BriefPrefix) && !IsContextMessage(old, LegacyPrefix)) continue;
            try
            {
                // The JSON body starts after the first line, which holds the prefix.
                var body = text[(text.IndexOf('\n') + 1)..];
                if (text.StartsWith(BriefPrefix, StringComparison.Ordinal))
                {
                    var briefs = JsonSerializer.Deserialize<List<HistoryBrief>>(body);
                    if (briefs is null || briefs.Any(brief => brief.tool.Length == 0)) continue;
                    foreach (var brief in briefs) MergeBrief(ledger, brief);
                    oldContextIds.Add(Field(old, "id"));
                    continue;
                }
                using var legacy = JsonDocument.Parse(body);
                if (legacy.RootElement.ValueKind != JsonValueKind.Array ||
                    legacy.RootElement.EnumerateArray().Any(x => !IsLegacyResultObject(x))) continue;
                foreach (var entry in legacy.RootElement.EnumerateArray())
                {
                    var callId = Field(entry, "source_call_id");
                    // Legacy entries without a call id are always merged. Entries that have one
                    // are merged once per call id.
                    if (callId.Length == 0 || summarizedCalls.Add(callId))
                        MergeBrief(ledger, MakeBrief(Field(entry, "source_task_message_id"), Field(entry, "tool"), entry.GetProperty("result")));
                }
                summaryChanged = true;
                oldContextIds.Add(Field(old, "id"));
                continue;
            }
            catch (JsonException) { }
        }
        foreach (var call in calls)
        {
            var name = Field(call, "name"); var callId = Field(call, "call_id");
            // Only results from these tools are condensed. Calls to any other tool keep their full
            // call and output in the conversation.
            if (name is not (HelpToolName or UiToolName or "paste_workbook_tsv" or "connect_pipe_pairs" or "get_hmb_paste_layout" or
                "paste_hmb_tsv" or "get_workbook_paste_layout" or "get_pipe_connection_state" or "get_workbook_data" or
                "get_run_status" or "prepare_flowsheet_workspace" or "get_routing_obstacles" or "move_shape")) continue;
            var outputs = items.Where(p => Field(p, "type") == "function_call_output" && Field(p, "call_id") == callId).ToList();
            // A call with no output or with several outputs is left as is, because its outcome
            // cannot be assigned with certainty.
            if (outputs.Count != 1) continue;
            JsonElement result;
            try { using var doc = JsonDocument.Parse(Field(outputs[0], "output")); result = doc.RootElement.Clone(); }
            catch (JsonException) { continue; }
            if (result.ValueKind != JsonValueKind.Object) continue;
            if (HasUnconfirmedExecution(result)) continue; // the model must inspect or re-observe before any retry
            var taskIndex = items.FindIndex(p => p.Equals(call));
            // The brief is attributed to the id of the last user message before the call, which is
            // normally the task message that led to it.
            var task = Field(items.Take(taskIndex).LastOrDefault(p => Field(p, "role") == "user"), "id");
            if (summarizedCalls.Add(callId)) MergeBrief(ledger, MakeBrief(task, name, result));
            summaryChanged = true;
            remove.Add(Field(call, "id")); remove.Add(Field(outputs[0], "id"));
        }
        // Stored help answers are refreshed with the current detailed guide text for each
        // recognised topic, so summaries do not keep outdated help.
        foreach (var brief in ledger.Values)
        {
            if (brief.help is not { ValueKind: JsonValueKind.Object } help) continue;
            var node = JsonNode.Parse(help.GetRawText());
            if (node?["results"] is not JsonArray rows) continue;
            var changed = false;
            foreach (var node2 in rows)
            {
                if (node2 is not JsonObject entry) continue;
                if (!PesAiGuide.TryGetDetailedGuide(entry["topic"]?.ToString(), out var detailed)) continue;
                if (entry["body"]?.ToString() == detailed) continue;
                entry["body"] = detailed; entry["found"] = true; changed = true;
            }
            if (changed)
            {
                brief.help = JsonSerializer.SerializeToElement(node);
                summaryChanged = true;
            }
        }
        // Old summary messages are deleted only when a new combined summary replaces them.
        // Otherwise they stay, and so does their content.
        if (summaryChanged) foreach (var id in oldContextIds) remove.Add(id);
        // Items from the current input are never deleted, even if they matched a duplicate rule.
        foreach (var fresh2 in fresh.Where(p => Field(p, "role") == "user")) remove.Remove(Field(fresh2, "id"));
        if (remove.Count == 0) return history;
        var additions = new List<object>();
        if (summaryChanged)
        {
            var body = BriefPrefix + WireJson(ledger.Values.ToArray());
            // RequestInFlight is saved before the append, so a crash while posting blocks later
            // cleanup until the state is resolved.
            _conversation.State.RequestInFlight = true; _conversation.Save();
            var appended = await PostAsync(client, "conversations/" + ConversationId + "/items",
                new { items = new[] { new { role = "user", content = body } } }, token, diagnostic);
            // The append must return exactly one item with an id. Otherwise the method throws
            // before any delete is queued, and the summarized originals stay.
            if (!appended.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array || data.GetArrayLength() != 1 || Field(data[0], "id").Length == 0)
                throw new InvalidOperationException("Could not confirm that the conversation summary was saved. The original results have not been deleted.");
            additions.Add(data[0].Clone());
        }
        // Ids are queued in conversation order, not hash-set order, so the delete replay runs
        // chronologically.
        _conversation.State.PendingContextDeletes = items.Where(p => remove.Contains(Field(p, "id"))).Select(p => Field(p, "id")).ToList();
        _conversation.State.RequestInFlight = false; _conversation.Save();
        diagnostic.Write("conversation_context_prune", new
        {
            removed = remove.Count,
            summarizedCalls = summarizedCalls.Count,
            added = additions.Count,
            reasoningPolicy = "brief_v4_preserve_reasoning",
            newTask = !_taskSent,
            ledgerItems = ledger.Count,
            retainedCalls = calls.Count(p => !remove.Contains(Field(p, "id"))),
            retainedOutputs = items.Count(r => Field(r, "type") == "function_call_output" && !remove.Contains(Field(r, "id"))),
            retainedReasoningItems = items.Count(r => Field(r, "type") == "reasoning"),
            removedReasoningItems = items.Where(r => Field(r, "type") == "reasoning" && remove.Contains(Field(r, "id"))).Sum(RequestBytes),
            appendedBytes = additions.OfType<JsonElement>().Sum(RequestBytes)
        });
        await ResumeContextDeletesAsync(client, diagnostic, token);
        // The returned history drops removed items and ends with the new summary item, matching
        // what the server now holds.
        var next = history.Where(old => !remove.Contains(Field((JsonElement)old, "id"))).ToList();
        next.AddRange(additions);
        return next;
    }
    internal long RunInputTokens { get; private set; }
    internal long RunOutputTokens { get; private set; }
    internal decimal RunEstimatedCostUsd { get; private set; }
    internal decimal RunUnconfirmedReserveUsd { get; private set; }
    /// <summary>
    /// Formats run totals with invariant culture. The won figure is the USD amount times 1400,
    /// rounded to a whole number away from zero. For example, $0.0123 shows as "$0.0123 (approx.
    /// ₩17)". When a reservation is outstanding, the totals are labelled Confirmed and the
    /// reservation is appended.
    /// </summary>
    internal string FormatRunUsage()
    {
        var c = CultureInfo.InvariantCulture;
        string Money(decimal usd) => "$" + usd.ToString("F4", c) + " (approx. ₩" +
            decimal.Round(usd * 1400m, 0, MidpointRounding.AwayFromZero).ToString("N0", c) + ")";
        var text = (RunUnconfirmedReserveUsd > 0m ? "Confirmed " : "") + "Input " + RunInputTokens.ToString("N0", c) + " · Output " +
                   RunOutputTokens.ToString("N0", c) + " tokens | Estimated " + Money(RunEstimatedCostUsd);
        if (RunUnconfirmedReserveUsd > 0m) text += " | Unconfirmed reservation " + Money(RunUnconfirmedReserveUsd) + " (actual usage unavailable)";
        return text;
    }
    /// <summary>
    /// Unknown model names throw, so a run cannot start without a price entry.
    /// </summary>
    private static Price PriceFor(string model) => model switch
    {
        "gpt-6-astra" => new(10m, 1.00m, 50m),
        "gpt-5.6-sol" => new(4m, 0.40m, 20m),
        "gpt-5.6-luna" => new(0.20m, 0.02m, 1.20m),
        _ => throw new InvalidOperationException("No pricing is registered for this model. Execution requires a cost estimate. Use gpt-6-astra or gpt-5.6-sol for Model.")
    };
    /// <summary>
    /// Effort lists per model. The first model allows only low and medium, and the other two allow
    /// five levels up to max.
    /// </summary>
    internal static string[] GetAllowedReasoningEfforts(string model) => model switch
    {
        "gpt-6-astra" => ["low", "medium"],
        "gpt-5.6-sol" or "gpt-5.6-luna" => ["low", "medium", "high", "xhigh", "max"],
        _ => throw new InvalidOperationException("This model is not supported.")
    };
    /// <summary>
    /// Trims the model name and lowercases the effort before validating them. An unsupported model
    /// throws from GetAllowedReasoningEfforts, and an effort outside that model's list throws here.
    /// </summary>
    internal PesComputerUseAgent(string key, string model, HttpMessageHandler? testHandler = null,
        bool diagnostics = true, string reasoningEffort = "medium", PesConversationStore? conversation = null)
    {
        _conversation = conversation;
        _key = key;
        _model = model.Trim();
        _reasoningEffort = reasoningEffort.Trim().ToLowerInvariant();
        if (!GetAllowedReasoningEfforts(_model).Contains(_reasoningEffort, StringComparer.Ordinal))
            throw new InvalidOperationException("This reasoning level is not allowed. Astra supports up to Medium.");
        _testHandler = testHandler;
        _diagnostics = diagnostics;
    }
}
