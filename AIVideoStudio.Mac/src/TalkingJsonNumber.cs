/*
 * Reads a JSON element as a double, succeeding only when it is a JSON number that parses to a
 * finite value.
 */
using System.Text.Json;

namespace AIVideoStudio.Mac;

internal static class TalkingJsonNumber
{
    internal static bool TryGetDoubleSafe(
        this JsonElement value,
        out double result)
    {
        result = default;
        return value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out result)
            && double.IsFinite(result);
    }
}
