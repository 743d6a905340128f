/*
 * Feeds the assistant helpers JSON parsed from literal strings and compares each result with an
 * exact expected value, so any change of wording, kind or count in those helpers breaks a case
 * here. The tool-list test inspects each serialized definition as JSON. The last theory reaches
 * the host's non-public CallAsync by reflection, using a callback that returns a canned reply. The
 * gate test needs the gate to be free when it starts, since its first Acquire must succeed.
 */
using System.Reflection;
using System.Text.Json;
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// The AI assistant: the single-holder execution lock, the activity-log wording of tool calls and replies,
/// TSV quoting of workbook cells, the log viewer's number reading, the published MCP tool list and
/// the host's error flag for a tool reply.
/// </summary>
public class AiTests
{
    /// <summary>
    /// The parsed document is never disposed, so the returned element stays readable for as long as
    /// a test holds it.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ExecutionGate_SecondAcquireThrowsWhileHeld()
    {
        // The first handle is held only inside this block, and the final Acquire succeeds only if
        // disposing it here released the gate.
        using (PesAiExecutionGate.Acquire())
        {
            // The second attempt must fail with an InvalidOperationException whose inner exception
            // is an IOException, not with just any exception.
            var ex = Assert.Throws<InvalidOperationException>(() => PesAiExecutionGate.Acquire());
            Assert.IsType<IOException>(ex.InnerException);
        }
        using (PesAiExecutionGate.Acquire()) { }   // released on dispose
    }

    /// <summary>
    /// Worked cases: item_ids given as a string counts as 0 items, a newline in pipe_tag becomes a
    /// space, tag wins over pipe_tag, a non-object argument such as [] drops the bracketed label,
    /// and an unknown tool gets the generic sentence.
    /// </summary>
    [Theory]
    [InlineData("pes_delete_items", "{\"item_ids\":[\"a\",\"b\",\"c\"]}", "ChatGPT requested deletion of 3 items.")]
    [InlineData("pes_delete_items", "{\"item_ids\":\"a\"}", "ChatGPT requested deletion of 0 items.")]
    [InlineData("pes_get_workbook_data", "{\"mode\":\"catalog\"}", "ChatGPT requested workbook property names and item tags.")]
    [InlineData("pes_get_workbook_data", "{\"row_indices\":[1,2],\"item_ids\":[\"x\"]}", "ChatGPT requested 2 workbook properties for 1 items.")]
    [InlineData("pes_place_shape", "{\"pipe_tag\":\"P-1\\n2\"}", "ChatGPT requested creation of one shape (P-1 2).")]
    [InlineData("pes_place_shape", "{\"tag\":\"T\",\"pipe_tag\":\"P\"}", "ChatGPT requested creation of one shape (T).")]
    [InlineData("pes_place_shape", "[]", "ChatGPT requested creation of one shape.")]
    [InlineData("pes_unknown", "{}", "ChatGPT submitted a PES tool request.")]
    public void ActivitySummary_RequestDescribesTheToolCall(string tool, string args, string expected)
    {
        Assert.Equal(expected, PesActivitySummary.Request(tool, Json(args)));
    }

    [Fact]
    public void ActivitySummary_RequestCapsTheLabelAt100Characters()
    {
        // 150 x characters go in, and the expected text keeps only the first 100 before the
        // closing bracket and full stop.
        var message = PesActivitySummary.Request("pes_place_shape", Json("{\"tag\":\"" + new string('x', 150) + "\"}"));
        Assert.Equal("ChatGPT requested creation of one shape (" + new string('x', 100) + ").", message);
    }

    [Fact]
    public void ActivitySummary_RunStatusReportGivesItsBlockingCount()
    {
        // Only blocking_count is set, and the report is serialized, so the summary is tested on
        // the JSON form rather than on the C# object.
        var report = JsonSerializer.SerializeToElement(new LineCalculation.RunStatusReport { blocking_count = 3 });
        Assert.Equal(("Response", "Calculation status prepared: 3 blocking items. Calculation was not run."), PesActivitySummary.Response(report));
    }

    /// <summary>
    /// A partial paste, an incomplete delete batch and a rejected tag each give Warning even where
    /// cells or shapes were committed. An unrecognised status is spelled out with underscores as
    /// spaces, and its kind varies: Error for shape_group_move_not_verified, Warning or Response
    /// for others.
    /// </summary>
    [Theory]
    [InlineData("{\"status\":\"workbook_paste_partial\",\"committed_cells\":4,\"cell_results\":[],\"actual_tsv\":\"\"}", "Warning", "Committed 4 cells. Some requested values were not committed.")]
    [InlineData("{\"status\":\"hmb_pasted\",\"case_id\":\"C1\",\"committed_cells\":6}", "Result", "Committed 6 cells. Stored values prepared for ChatGPT.")]
    [InlineData("{\"status\":\"delete_batch_result\",\"completed\":true,\"deleted_count\":2,\"created_anchors\":[{\"id\":\"a1\"}]}", "Result", "Deletion: 2 items removed, 1 anchors created. Check preserved pipes and remaining items.")]
    [InlineData("{\"status\":\"delete_batch_result\",\"completed\":false,\"deleted_count\":0,\"created_anchors\":[]}", "Warning", "Deletion: 0 items removed, 0 anchors created. Check preserved pipes and remaining items.")]
    [InlineData("{\"status\":\"created\",\"created_id\":\"s1\",\"tag_status\":\"rejected\"}", "Warning", "Shape creation verified. The requested tag was not applied.")]
    [InlineData("{\"status\":\"shape_move_result\",\"result\":{\"status\":\"moved\",\"existing_connections_verified\":true},\"sent_clicks\":0}", "Result", "Shape movement verified.")]
    [InlineData("{\"status\":\"shape_group_move_not_verified\",\"sent_clicks\":0}", "Error", "PES reported: shape group move not verified.")]
    [InlineData("{\"status\":\"stale_context\"}", "Warning", "PES reported: stale context.")]
    [InlineData("{\"status\":\"workbook_schema_changed\"}", "Response", "PES reported: workbook schema changed.")]
    [InlineData("{}", "Response", "PES reported: No status supplied.")]
    [InlineData("{\"status\":\"shape_batch_result\",\"requested\":2,\"completed\":2,\"not_executed\":0,\"results\":[{\"status\":\"created\",\"tag_status\":\"applied\"},{\"status\":\"created\",\"tag_status\":\"not_requested\"}]}", "Result", "Batch results: 2 verified, 0 other outcomes, 0 not executed, 0 tag failures.")]
    [InlineData("{\"status\":\"shape_batch_result\",\"requested\":3,\"completed\":2,\"not_executed\":1,\"results\":[{\"status\":\"created\",\"tag_status\":\"failed\"},{\"status\":\"creation_failed\"}]}", "Warning", "Batch results: 1 verified, 1 other outcomes, 1 not executed, 1 tag failures.")]
    [InlineData("{\"status\":\"pipe_batch_result\",\"requested\":3,\"completed\":false,\"results\":[{\"status\":\"connected\"},{\"status\":\"route_not_found\"},{\"status\":\"not_executed\"}]}", "Warning", "Batch results: 1 verified, 1 other outcomes, 1 not executed, 0 tag failures.")]
    public void ActivitySummary_ResponseKindFollowsTheStatus(string reply, string kind, string message)
    {
        // Batch trace, three-shape case: the created result with a failed tag counts as 1 verified
        // and 1 tag failure, creation_failed counts as 1 other outcome, and not_executed is taken
        // from its field. The pipe reply has no not_executed field, so its 1 comes from the result
        // whose status is not_executed.
        Assert.Equal((kind, message), PesActivitySummary.Response(Json(reply)));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("plain text", "plain text")]
    [InlineData("a\"b", "\"a\"\"b\"")]
    public void TsvCell_QuotesOnlyWhenNeeded(string? value, string expected)
    {
        // A null value gives an empty cell, plain text passes through unchanged, and a value
        // containing a double quote is wrapped in quotes with that quote doubled.
        Assert.Equal(expected, AiWorkbookReadSource.TsvCell(value));
    }

    [Theory]
    [InlineData("3.50", 3.50)]
    [InlineData("\"7\"", 0)]
    [InlineData("1e30", 0)]   // outside decimal's range
    public void TryDecimal_ReadsNumbersOnly(string json, double expected)
    {
        // A JSON string gives 0 even when its text, like "7", is numeric. The expected double is
        // cast to decimal because attribute arguments cannot be decimal constants.
        Assert.Equal((decimal)expected, Json(json).TryDecimal());
    }

    [Fact]
    public void McpToolDefinitions_AreUniqueAndCarryTheRequiredIds()
    {
        // Each definition is serialized, so the checks run on the published JSON names and schema
        // rather than on the C# objects.
        var tools = PesMcpHost.ToolDefinitions().Select(t => JsonSerializer.SerializeToElement(t)).ToList();
        var names = tools.Select(t => t.GetProperty("name").GetString()!).ToList();

        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.Equal("pes_begin_control", names[0]);
        Assert.Equal("pes_end_control", names[^1]);
        Assert.All(names, n => Assert.StartsWith("pes_", n));
        foreach (var tool in tools)
        {
            string name = tool.GetProperty("name").GetString()!;
            // Every name listed in required must also be a key under properties, so a schema never
            // demands an argument it does not declare.
            var required = tool.GetProperty("inputSchema").GetProperty("required").EnumerateArray().Select(e => e.GetString()).ToList();
            var properties = tool.GetProperty("inputSchema").GetProperty("properties").EnumerateObject().Select(p => p.Name).ToList();
            Assert.All(required, r => Assert.Contains(r, properties));
            // Mutating tools need an operation_id (CallAsync refuses them otherwise) and are not read-only.
            if (PesMcpHost.IsMutation(name))
            {
                Assert.Contains("operation_id", required);
                Assert.False(tool.GetProperty("annotations").GetProperty("readOnlyHint").GetBoolean(), name);
            }
            // Every live tool is bound to the control session, except help and the session's start.
            Assert.Equal(name is not ("pes_get_help" or "pes_begin_control"), required.Contains("control_id"));
        }
    }

    // The host judges the move replies by their completed flag, as it does the other batch replies.
    [Theory]
    [InlineData("pes_move_shapes", "{\"status\":\"shape_move_batch_result\",\"completed\":true,\"not_executed\":0,\"results\":[]}")]
    [InlineData("pes_move_shape_group", "{\"status\":\"shape_group_move_result\",\"completed\":true,\"requested\":2}")]
    public async Task McpHost_CompletedMoveReplyIsNoError(string tool, string reply)
    {
        // The callback ignores its three arguments and always returns the canned reply, and the
        // second delegate ignores what it receives, so only CallAsync's own judgement of the reply
        // is tested.
        var host = new PesMcpHost((_, _, _) => Task.FromResult<object>(Json(reply)), _ => { });
        // Because CallAsync is non-public, a rename or signature change fails here at run time
        // rather than at compile time.
        var call = typeof(PesMcpHost).GetMethod("CallAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The arguments carry only an operation_id, as mutating tools require. The object returned
        // by Invoke is cast to Task<object> and awaited.
        var result = await (Task<object>)call.Invoke(host, [tool, Json("{\"arguments\":{\"operation_id\":\"move-0001\"}}"), "1"])!;
        // isError must be false even though the shape-move reply has an empty results list and the
        // group-move reply has none at all.
        Assert.False(JsonSerializer.SerializeToElement(result).GetProperty("isError").GetBoolean());
    }
}
