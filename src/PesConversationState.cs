/*
 * Holds the mutable state of one conversation. Its identifiers and texts default to empty strings
 * and its two pending lists start empty, so readers meet null only if a caller assigns one.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace OBLELIX;

internal sealed class PesConversationState
{
    public string ConversationId { get; set; } = "";
    public string GuideVersion { get; set; } = "";
    public string LastDocument { get; set; } = "";
    public string ChatText { get; set; } = "";
    public bool RequestInFlight { get; set; }
    public List<JsonElement> PendingOutputs { get; set; } = new();
    public List<string> PendingContextDeletes { get; set; } = new();
}
