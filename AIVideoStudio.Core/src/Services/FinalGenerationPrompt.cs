/*
 * Strips watermark wording from prompts bound for generation backends, optionally appending a
 * fixed output rule. Apply runs a chain of regex deletions. ApplyField limits that to free-text
 * field names or a caller-named prompt field. ApplyJson walks a parsed JSON tree and cleans string
 * leaves under such fields. Fields whose name starts with "negative", and everything nested
 * beneath them, are cleaned without the rule.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>生成后端专用且不写入应用设置的最终提示词清理。</summary>
public static class FinalGenerationPrompt
{
    /// <summary>
    /// Matches, case-insensitively, forms such as "watermark", "water mark", "water-marks",
    /// "water_marking" or "水 印".
    /// </summary>
    private const string Term = @"(?:water[\s_\-\u2010-\u2015]*mark(?:ing|s)?|水\s*印)";

    // 去水印只在最终生成 prompt 处触发，绝不写回批量设置。
    public const string OutputRule =
        "The output must not contain overlaid text or subtitles/captions. " +
        "Preserve genuine product logos, prints and embroidery from the assigned product sources.";

    public static bool ContainsExcludedTerm(string text) =>
        Regex.IsMatch(text, Term, RegexOptions.IgnoreCase);

    /// <summary>文本包含水印术语时清理相关片段，并可在末尾追加输出规则。
    /// 负向提示不追加输出规则。</summary>
    public static string Apply(string text, bool appendOutputRule = true)
    {
        // Text without the term comes back unchanged, so the rule is appended only when cleaning
        // actually happens.
        if (!ContainsExcludedTerm(text)) return text;
        // Drops Chinese clauses of the form 不把…水印 or 不将…水印, plus one trailing punctuation mark,
        // before the generic passes below can leave fragments behind.
        var cleaned = Regex.Replace(text,
            @"不(?:把|将)[^。；，,\n]*" + Term + @"[。；，,]?",
            "", RegexOptions.IgnoreCase);
        // 英文负向片段「Remove[ image[s]] water mark[ing].」会清理成句首裸的
        // 「Remove .」，先把它干净切掉。
        cleaned = Regex.Replace(cleaned,
            @"(?:Remove(?: image| existing)?|The generated (?:image|video) must not contain)\s+" + Term + @"[.!]",
            "", RegexOptions.IgnoreCase);
        // 列表位置的水印片段清理后会留下孤立逗号，这里连同分隔符一起移除水印词。
        cleaned = Regex.Replace(cleaned,
            @"(?:[,，、]\s*|\b(?:and|or)\s+|[和及与])" + Term,
            "", RegexOptions.IgnoreCase);
        // This is the mirror of the previous pass for a term that leads a list; for example,
        // "watermark, logo" becomes "logo".
        cleaned = Regex.Replace(cleaned,
            Term + @"\s*(?:[,，、]\s*|\b(?:and|or)\s+|[和及与])",
            "", RegexOptions.IgnoreCase);
        // Any occurrence still left is deleted outright, regardless of its surroundings.
        cleaned = Regex.Replace(cleaned, Term, "", RegexOptions.IgnoreCase);
        // 只剩「移除<标点>」这类片段时整片切掉，否则会在图片里渲染出字面量「Remove .」。
        cleaned = Regex.Replace(cleaned,
            @"(?:Remove|Erase|Clean|移除|去除|清除|去掉)\s*[.。]",
            "", RegexOptions.IgnoreCase);
        // Trailing whitespace is trimmed so that the rule starts on the line directly after the
        // cleaned text.
        cleaned = cleaned.TrimEnd();

        return cleaned + (appendOutputRule ? "\n" + OutputRule : "");
    }

    /// <summary>能承载自由文本的字段名。</summary>
    private static bool IsTextField(string key) =>
        key.ToLowerInvariant() switch
        {
            "prompt" or "system" or "negative_prompt" or "positive_prompt" or
            "negativeprompt" or "positiveprompt" or "text" or "content" or
            "instructions" or "instruction" => true,
            _ => false
        };

    /// <summary>
    /// Returns text untouched unless field is a known text field or equals promptField, ignoring
    /// case.
    /// </summary>
    public static string ApplyField(string field, string text, string? promptField = null)
    {
        if (!IsTextField(field) &&
            (string.IsNullOrEmpty(promptField) || !field.Equals(promptField, StringComparison.OrdinalIgnoreCase)))
            return text;
        // For example, "negative_prompt" and "negativePrompt" are cleaned without the rule being
        // appended.
        var isNegative = field.StartsWith("negative", StringComparison.OrdinalIgnoreCase);
        return Apply(text, appendOutputRule: !isNegative);
    }

    /// <summary>遍历 JSON 时的状态：指定的 prompt 字段名和是否有改动。</summary>
    private struct JsonWalkState
    {
        public string? promptField;
        public bool changed;
    }

    // 只改文本字段的字符串叶子；文本字段下的数组里的字符串同样清理。
    private static void walk(JsonNode? node, bool textArray, bool negativeContext, ref JsonWalkState state)
    {
        switch (node)
        {
            case JsonObject o:
                // Enumerates a snapshot copy, so assigning o[pair.Key] during the loop does not
                // modify the collection being iterated.
                foreach (var pair in o.ToArray())
                {
                    var field = IsTextField(pair.Key) ||
                        (!string.IsNullOrEmpty(state.promptField) &&
                            pair.Key.Equals(state.promptField, StringComparison.OrdinalIgnoreCase));
                    var negative = negativeContext || pair.Key.StartsWith("negative", StringComparison.OrdinalIgnoreCase);
                    // A non-string value under a text field recurses with textArray set, so
                    // strings inside arrays beneath it are cleaned too.
                    if (field && pair.Value is JsonValue v && v.TryGetValue<string>(out var t))
                    {
                        var cleaned = Apply(t, appendOutputRule: !negative);
                        if (cleaned != t) { o[pair.Key] = cleaned; state = state with { changed = true }; }
                    }
                    else walk(pair.Value, field, negative, ref state);
                }
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                {
                    // Only string elements of arrays reached from a text field are cleaned;
                    // objects and nested arrays recurse with the same flags.
                    if (textArray && a[i] is JsonValue v && v.TryGetValue<string>(out var t))
                    {
                        var cleaned = Apply(t, appendOutputRule: !negativeContext);
                        if (cleaned != t) { a[i] = cleaned; state = state with { changed = true }; }
                    }
                    else walk(a[i], textArray, negativeContext, ref state);
                }
                break;
        }
    }

    public static string ApplyJson(string json, string? promptField = null)
    {
        // Invalid JSON throws here, while a literal null document falls through the switch and is
        // returned as-is.
        var node = JsonNode.Parse(json)!;
        var state = new JsonWalkState { promptField = promptField };
        walk(node, false, false, ref state);
        // Unchanged input is returned verbatim, keeping its original formatting; otherwise the
        // tree is reserialized without indentation.
        return state.changed ? node.ToJsonString() : json;
    }
}
