/*
 * Immutable record carrying one named, typed document payload and its source.
 */
using OBLELIX.Models;

namespace OBLELIX;

internal sealed record AiInputDocument(
    string DisplayName,
    string MediaType,
    byte[] Data,
    AiDocumentSource Source);
