/*
 * Fills {{name}} placeholders in strings and in nested request-body structures from a
 * name-to-value table, usually built with BuildValues. Plain text goes through Substitute, which
 * always returns a string. RenderBody walks dictionaries, lists and JsonElement trees, and keeps
 * the original type when a string consists of exactly one placeholder. Names match
 * case-insensitively. Every name without a value is collected in UnresolvedPlaceholders, which
 * keeps growing across calls on the same instance.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// 用受控的占位符渲染模板。唯一的替换语法是 <c>{{name}}</c>，不嵌入任何脚本引擎。
/// 模板本身不含任何程序逻辑。
/// </summary>
public sealed partial class TemplateRenderer
{
    private readonly Dictionary<string, object?> _values;
    public HashSet<string> UnresolvedPlaceholders { get; } = new(StringComparer.OrdinalIgnoreCase);

    public TemplateRenderer(IReadOnlyDictionary<string, object?> values)
    {
        // Copies the values into a case-insensitive dictionary, so {{IMAGEURL}} and {{imageUrl}}
        // resolve to the same entry.
        _values = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names may contain letters, digits, underscore, dot and hyphen, with optional spaces inside
    /// the braces. So "{{ taskId }}" matches, but "{{task id}}" is left as plain text.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z0-9_\.\-]+)\s*\}\}", RegexOptions.Compiled)]
    private static partial Regex PlaceholderRegex();

    /// <summary>把纯文本模板渲染为结果。未知占位符替换为空串，并计入 <see cref="UnresolvedPlaceholders"/>。</summary>
    public string Substitute(string template)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        return PlaceholderRegex().Replace(template, match =>
        {
            var key = match.Groups[1].Value;
            if (_values.TryGetValue(key, out var value))
                return value is System.Collections.IEnumerable and not string ? JsonSerializer.Serialize(value) : Format(value);
            UnresolvedPlaceholders.Add(key);
            return string.Empty;
        });
    }

    /// <summary>
    /// 渲染请求体对象：对象内的字符串值按模板替换；整个字符串就是
    /// 一个占位符时保留其原类型（数字、布尔、null），这样模板里可以直接写
    /// <c>{"enabled": true, "count": 1}</c> 这样的字面量。
    /// </summary>
    public Dictionary<string, object?> RenderBody(IReadOnlyDictionary<string, object?>? template)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (template is null) return result;
        foreach (var (key, value) in template)
            result[key] = RenderValue(value);
        return result;
    }

    private object? RenderValue(object? value)
    {
        // Dictionary is tested before the read-only interface. A list of strings matches
        // IEnumerable<object?> and is rendered item by item, whereas a sequence of value types
        // such as List<int> matches no case and is returned unchanged.
        return value switch
        {
            null => null,
            string s => RenderString(s),
            Dictionary<string, object?> dict => dict.ToDictionary(kv => kv.Key, kv => RenderValue(kv.Value), StringComparer.Ordinal),
            IReadOnlyDictionary<string, object?> roDict => roDict.ToDictionary(kv => kv.Key, kv => RenderValue(kv.Value), StringComparer.Ordinal),
            JsonElement element => RenderJsonElement(element),
            IEnumerable<object?> enumerable => enumerable.Select(RenderValue).ToList(),
            _ => value,
        };
    }

    private object? RenderString(string template)
    {
        // 整串就是单个占位符：把值按原型还原，方便模板直接写字面量
        var fullMatch = PlaceholderRegex().Match(template);
        // The raw value is kept only when a single placeholder spans the whole string. With
        // imageCount 2, "{{imageCount}}" yields the integer 2, "n={{imageCount}}" yields "n=2",
        // and "{{a}}{{b}}" falls through to text substitution. An unknown whole-string placeholder
        // becomes null rather than an empty string.
        if (fullMatch.Success && fullMatch.Index == 0 && fullMatch.Length == template.Length)
        {
            var key = fullMatch.Groups[1].Value;
            if (_values.TryGetValue(key, out var value)) return value;
            UnresolvedPlaceholders.Add(key);
            return null;
        }
        return Substitute(template);
    }

    private object? RenderJsonElement(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => RenderString(element.GetString() ?? string.Empty),
            JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l
                : element.TryGetDouble(out var d) ? d : element.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Array => element.EnumerateArray().Select(RenderJsonElement).ToList<object?>(),
            JsonValueKind.Object => RenderJsonObject(element),
            _ => element.GetRawText(),
        };
    }

    private Dictionary<string, object?> RenderJsonObject(JsonElement element)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            dict[property.Name] = RenderJsonElement(property.Value);
        return dict;
    }

    /// <summary>根据模型定义构造占位符取值表。</summary>
    public static Dictionary<string, object?> BuildValues(params (string Name, object? Value)[] pairs)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in pairs)
        {
            // Blank names are skipped. A name repeated, compared case-insensitively, keeps its
            // last value.
            if (string.IsNullOrWhiteSpace(name)) continue;
            dict[name] = value;
        }
        return dict;
    }

    /// <summary>
    /// Invariant culture keeps output the same on every locale, so 1.5 stays "1.5" rather than
    /// "1,5". Booleans come out lower-case as "true" or "false" instead of "True" or "False".
    /// </summary>
    public static string Format(object? value) => value switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
        IFormattable fmt => fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}
