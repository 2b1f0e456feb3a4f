/*
 * Resolves values out of a JsonElement by path. TryGetElement sends a path that starts with '/' to
 * a JSON Pointer walk, and any other path to a walk over dotted and bracket tokens; TryGet and the
 * *Many methods add scalar conversion and a first-hit search on top. Object steps try the exact
 * name first and then scan for a case-insensitive match, while array steps need an in-range
 * integer segment. When a whole dotted path fails, it is retried with its trailing tokens folded
 * back into one property name, so keys that contain dots still resolve.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// Resolves strings out of decoded JSON.
///
/// Two dialects are supported:
/// <list type="bullet">
///   <item>A dotted path: <c>output.video_urls.0</c>. Numeric segments index arrays.
///         A literal dot is allowed inside a segment through the bracket form <c>headers['x.y']</c>.</item>
///   <item>A JSON Pointer for paths that start with <c>/</c>, e.g. <c>/output/video_urls/0</c>.</item>
/// </list>
/// Names are matched case-insensitively, because some of these services return inconsistent casing.
/// </summary>
public static class JsonPath
{
    public static bool TryGetMany(JsonElement root, IEnumerable<string> paths, out string? value)
    {
        if (paths != null)
        {
            foreach (var path in paths)
            {
                // A path that resolves to an empty string counts as a miss, so the search moves on
                // to the next path instead of returning "".
                if (TryGet(root, path, out value) && !string.IsNullOrEmpty(value))
                    return true;
            }
        }

        // Reached when paths is null or empty, or when no path yields a non-empty scalar.
        value = null;
        return false;
    }

    public static bool TryGetElementMany(JsonElement root, IEnumerable<string> paths, out JsonElement element)
    {
        if (paths != null)
        {
            foreach (var path in paths)
            {
                // Unlike TryGetMany, any element that resolves wins, including JSON null, objects,
                // arrays and empty strings.
                if (TryGetElement(root, path, out element))
                    return true;
            }
        }

        element = default;
        return false;
    }

    public static bool TryGet(JsonElement root, string path, out string? value)
    {
        value = null;
        if (!TryGetElement(root, path, out var element)) return false;
        value = ToScalarString(element);
        // Objects, arrays and JSON null convert to null, so TryGet returns false even when the
        // element exists.
        return value != null;
    }

    public static bool TryGetElement(JsonElement root, string path, out JsonElement element)
    {
        element = default;
        if (string.IsNullOrWhiteSpace(path)) return false;
        path = path.Trim();

        if (path.StartsWith('/'))
            return TryPointer(root, path, out element);

        // Logical path first: "usage.video_duration", "output.video_urls.0".
        if (TryResolve(root, path, logical: true, out element)) return true;

        return TryResolve(root, path, logical: false, out element);
    }

    private static bool TryPointer(JsonElement root, string pointer, out JsonElement element)
    {
        element = root;
        // Because empty entries are dropped, a doubled or trailing slash is ignored and a pointer
        // of just "/" returns the root itself.
        foreach (var raw in pointer.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // "~1" is decoded before "~0" so that "~01" becomes the literal "~1" and not "/".
            var segment = raw.Replace("~1", "/").Replace("~0", "~");
            if (element.ValueKind == JsonValueKind.Array)
            {
                if (!int.TryParse(segment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) return false;
                // NumberStyles.Integer accepts a sign, so "-1" parses; this range check is what
                // rejects it.
                if (index < 0 || index >= element.GetArrayLength()) return false;
                element = element[index];
            }
            else if (element.ValueKind == JsonValueKind.Object)
            {
                if (!TryGetPropertyIgnoreCase(element, segment, out element)) return false;
            }
            else
            {
                // A scalar was reached while segments remain, so the path cannot continue.
                return false;
            }
        }
        return true;
    }

    private static bool TryResolve(JsonElement root, string path, bool logical, out JsonElement element)
    {
        var tokens = Tokenize(path);
        if (tokens.Count == 0) { element = default; return false; }

        if (TryWalk(root, tokens, out element)) return true;
        if (!logical) return false;

        // Retreat one token at a time, folding the tail back into a single segment.
        for (var i = tokens.Count - 2; i >= 0; i--)
        {
            // Example: tokens [a, b, c] first retry as [a, "b.c"], then as ["a.b.c"]. With a
            // single token the loop never runs. Bracket tokens are also rejoined with dots here.
            var retry = new List<string>(i + 1);
            retry.AddRange(tokens.Take(i));
            retry.Add(string.Join('.', tokens.Skip(i)));
            if (TryWalk(root, retry, out element)) return true;
        }
        element = default;
        return false;
    }

    private static bool TryWalk(JsonElement root, IReadOnlyList<string> tokens, out JsonElement element)
    {
        element = root;
        foreach (var token in tokens)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                // A numeric token only indexes when the current element is an array; on an object,
                // "0" is looked up as a property name.
                if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) return false;
                if (index < 0 || index >= element.GetArrayLength()) return false;
                element = element[index];
            }
            else if (element.ValueKind == JsonValueKind.Object)
            {
                if (!TryGetPropertyIgnoreCase(element, token, out element)) return false;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    private static List<string> Tokenize(string path)
    {
        var tokens = new List<string>();
        var buffer = new StringBuilder();

        for (var i = 0; i < path.Length; i++)
        {
            var ch = path[i];
            if (ch == '.')
            {
                // Leading, trailing or repeated dots never produce empty tokens.
                if (buffer.Length > 0) { tokens.Add(buffer.ToString()); buffer.Clear(); }
                continue;
            }
            if (ch == '[')
            {
                if (buffer.Length > 0) { tokens.Add(buffer.ToString()); buffer.Clear(); }
                // The first ']' after the '[' closes the segment, so a bracket key cannot itself
                // contain ']'.
                var close = path.IndexOf(']', i);
                if (close < 0)
                {
                    // With an unclosed bracket, the rest of the path, '[' included, becomes one
                    // literal final token.
                    buffer.Append(path.AsSpan(i));
                    break;
                }
                var inner = path.Substring(i + 1, close - i - 1).Trim();
                // Quoted and bare bracket segments are both accepted: headers['x.y'] and headers[x.y].
                if (inner.Length >= 2 && (inner[0] == '\'' && inner[^1] == '\'' || inner[0] == '"' && inner[^1] == '"'))
                    inner = inner[1..^1];
                // Empty brackets such as "[]" or "['']" add no token.
                if (inner.Length > 0) tokens.Add(inner);
                // The loop's own increment then steps past the ']'.
                i = close;
                continue;
            }
            buffer.Append(ch);
        }
        if (buffer.Length > 0) tokens.Add(buffer.ToString());
        return tokens;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        // Exact-case lookup runs first. The scan returns the first case-insensitive match in
        // document order when several names differ only in case.
        if (element.TryGetProperty(name, out value)) return true;
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Numbers return their raw text, so "5.0" stays "5.0" and large integers keep every digit.
    /// </summary>
    public static string? ToScalarString(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => null,
        _ => null,
    };

    /// <summary>
    /// Numeric strings such as "12.5" are accepted. Strings parse with the invariant culture, so
    /// "1,000" or "12,5" give null.
    /// </summary>
    public static double? ToDouble(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String when double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
        JsonValueKind.Number when element.TryGetDouble(out var n) => n,
        _ => null,
    };
}
