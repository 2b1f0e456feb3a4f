/*
 * Holds the records for a video's look segments, colour variants and a per-item design spec, which
 * can report whether any field is set and flatten its fields into one labelled description.
 */
namespace AIVideoStudio.Core.Video;

public sealed record VideoLookSegment(string LookId, double StartSeconds, double EndSeconds, string OuterPosition, string OuterColor, string OuterState, IReadOnlyList<string> VisibleItems, int? SourceImageIndex = null, string ReferenceOutfit = "");
public sealed record VideoColorVariant(string GroupId, string VariantId, IReadOnlyList<int> SourceImages, string Color, string Hex, string View, bool Used, string UnusedReason);

public sealed record VideoDesignSpec(string ItemType, string Outline, string Proportions, string Surface, string Closure, string Compartments, string Attachments, string EdgeFinishes, string Details, IReadOnlyList<string> DistinctFromReference)
{
    /// <summary>
    /// All strings are empty and the list is empty, so HasData is false and Construction returns
    /// "".
    /// </summary>
    public static VideoDesignSpec Empty { get; } = new("", "", "", "", "", "", "", "", "", Array.Empty<string>());

    /// <summary>
    /// DistinctFromReference counts here, but Construction leaves it out.
    /// </summary>
    public bool HasData
        => new[] { ItemType, Outline, Proportions, Surface, Closure, Compartments, Attachments, EdgeFinishes, Details }.Any(value => value.Length > 0)
           || DistinctFromReference.Count > 0;

    public string Construction
    {
        get
        {
            var parts = new List<string>();
            Add(parts, "item type", ItemType);
            Add(parts, "outline", Outline);
            Add(parts, "proportions", Proportions);
            Add(parts, "surface", Surface);
            Add(parts, "closure", Closure);
            Add(parts, "compartments/storage", Compartments);
            Add(parts, "attached elements", Attachments);
            Add(parts, "edge finishes", EdgeFinishes);
            Add(parts, "distinctive details", Details);
            // For example, with only ItemType "bag" and Closure "zip" set, this returns "item
            // type: bag; closure: zip".
            return string.Join("; ", parts);
        }
    }

    private static void Add(List<string> parts, string label, string value)
    {
        // Null becomes empty, and trailing periods go, so " boxy. " adds "outline: boxy" and blank
        // values add nothing.
        var trimmed = (value ?? "").Trim().TrimEnd('.');
        if (trimmed.Length > 0) parts.Add(label + ": " + trimmed);
    }
}
