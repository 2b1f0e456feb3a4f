namespace AIVideoStudio.Core.Services;

/// <summary>
/// What body region a (non-AUTO) style's board prototype is.
/// </summary>
public static class BoardStyleScope
{
    /// <summary>
    /// AUTO is deliberately absent: it is what Normalize returns for empty or unknown scopes.
    /// </summary>
    public static readonly string[] Known = ["UPPER", "LOWER", "FULL_BODY", "SET"];

    public static string Normalize(string? scope)
    {
        if (string.IsNullOrEmpty(scope))
        {
            return "AUTO";
        }
        var value = scope;
        // Matching ignores case but the result is upper-cased, e.g. "full_body" becomes
        // "FULL_BODY"; surrounding spaces are not trimmed, so " SET" becomes AUTO.
        return Known.Contains(value, StringComparer.OrdinalIgnoreCase)
            ? value.ToUpperInvariant()
            : "AUTO";
    }

    /// <summary>True when the board prototype carries only the scoped part of the style.</summary>
    public static bool UsesBackgroundPlate(string? scope)
    {
        var normalized = Normalize(scope);
        return normalized is "UPPER" or "LOWER" or "FULL_BODY" or "SET";
    }

    /// <summary>Scopes whose style the board part shows must not also dress the boards in
    /// the rest of the outfit. LOWER keeps the photo's top.</summary>
    private static bool StripsStyleLayers(string? scope)
    {
        var normalized = Normalize(scope);
        return normalized is "UPPER" or "FULL_BODY" or "SET";
    }

    /// <summary>
    /// The photo brief served to the board-prototype passes. For a scoped style
    /// (everything except AUTO/LOWER) the outfit summary is replaced by the style name,
    /// the fields that describe the removed layers are dropped and the colour fields
    /// lose their example references.
    /// </summary>
    public static StylePhotoBrief BriefForBoard(
        StylePhotoBrief brief, string? scope, string? styleName)
    {
        // AUTO and LOWER return the brief unchanged, same instance.
        if (!StripsStyleLayers(scope))
        {
            return brief;
        }
        // A blank style name leaves Summary empty rather than null; colour lines that become empty
        // after trimming are dropped.
        return brief with
        {
            Summary = string.IsNullOrWhiteSpace(styleName)
                ? ""
                : $"风格名称：{styleName}",
            SilhouetteAndWearing = null,
            KeyElements = null,
            StyleKeywords = null,
            ColorRelationships = brief.ColorRelationships?
                .Select(TrimColorExamples)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray(),
        };
    }

    /// <summary>
    /// Cuts the example reference off a colour-relationship line such as
    /// "主体色=米白；Top=米黄，如P9937524", so only the options stay.
    /// </summary>
    private static string TrimColorExamples(string line)
    {
        var text = line.Trim();
        // Every marker is tried in turn, so the earliest surviving cut wins; a marker at position
        // 0 is ignored so a line is never cut to nothing by it.
        foreach (var marker in new[] { "，如", ", such as", ", e.g.", "例如", "如P" })
        {
            var index = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index > 0)
            {
                text = text[..index].TrimEnd(' ', '，', ',');
            }
        }
        return text;
    }
}
