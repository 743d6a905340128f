/*
 * Reads a JSON number as decimal, yielding zero for non-numbers or values outside decimal range.
 */
using System.Text.Json;

namespace OBLELIX;

internal static class PesLogViewerJsonNumber
{
    internal static decimal TryDecimal(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number
            : 0m;
}
