using System.Linq;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// One selectable model carried by a <see cref="ProviderDefinition"/>. Holds only what varies between
/// the variants of a family, and nothing that belongs to the endpoint.
/// </summary>
public sealed class ModelDefinition
{
    /// <summary>Identifier as the service understands it.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Human-readable name for the model menu.</summary>
    public string? Display { get; set; }

    /// <summary>Name to show: <see cref="Display"/>, or <see cref="Id"/> when that is blank.</summary>
    public string Label => !string.IsNullOrWhiteSpace(Display) ? Display : Id;

    /// <summary>What this model is good at and its per-model length bounds.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Aspect ratios this model supports. Empty means no restriction.
    /// </summary>
    public List<string> AspectRatios { get; set; } = new();
}

/// <summary>
/// Duration choices derived from the length of a reference clip.
/// </summary>
public static class Durations
{
    /// <summary>
    /// Upper bound for a duration derived from a reference clip.
    /// </summary>
    public const int ReferenceFollowCapSeconds = 15;

    /// <summary>
    /// Seconds to request for a reference clip, clamped to <paramref name="min"/>..<paramref name="max"/> and never
    /// above <see cref="ReferenceFollowCapSeconds"/>.
    /// </summary>
    public static int FromReference(double referenceSeconds, int min, int max, int fallback)
    {
        // The cap always wins. With max 30 and min 20, the ceiling is 15 and the floor drops to
        // 15.
        var ceiling = Math.Clamp(max, 1, ReferenceFollowCapSeconds);
        // A min above the ceiling is pulled down to it, so Math.Clamp never sees floor > ceiling.
        var floor = Math.Clamp(min, 1, ceiling);

        // The fallback is clamped too: with fallback 5 and min 8, the result is 8.
        return Math.Clamp(Pick(referenceSeconds, fallback), floor, ceiling);
    }

    /// <summary>
    /// Whole seconds covering the reference clip. Returns <paramref name="fallback"/> for a non-positive or
    /// non-finite duration.
    ///
    /// <para>The 0.05 s taken off before the ceiling is a tolerance: a clip that overshoots a whole second by a
    /// fraction of a frame does not cost a whole extra second.</para>
    /// </summary>
    public static int Pick(double referenceSeconds, int fallback)
    {
        if (referenceSeconds <= 0 || double.IsNaN(referenceSeconds) || double.IsInfinity(referenceSeconds))
            return fallback;

        // Examples: 5.04 s gives 5, 5.06 s gives 6, and 0.03 s gives 0, which FromReference then
        // raises to the floor.
        return (int)Math.Ceiling(referenceSeconds - 0.05);
    }
}

/// <summary>
/// Aspect-ratio strings the editor offers and the generic adapter validates against.
/// </summary>
public static class AspectRatios
{
    public static readonly IReadOnlyList<string> DefaultAllowed = new[] { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" };

    /// <summary>
    /// Parses <c>宽:高</c>. Returns null when the value is unusable rather than throwing, because a stale stored
    /// value must never be able to stop the app from opening.
    /// </summary>
    public static double? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Split(':', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h)
            && w > 0 && h > 0
                ? w / h
                : null;
    }

    /// <summary>
    /// The allowed ratio closest to the reference's own shape. 16:9 and 9:16 are only chosen when they share the
    /// reference's orientation.
    /// </summary>
    public static string FromReference(int width, int height, IReadOnlyList<string>? allowed = null)
    {
        var list = allowed is { Count: > 0 } ? allowed : DefaultAllowed;
        // Invalid dimensions give the first allowed ratio.
        if (width <= 0 || height <= 0) return list[0];

        var target = (double)width / height;
        // If every candidate is skipped, the first entry is returned, even if it is unparseable.
        var best = list[0];
        var bestDistance = double.MaxValue;

        foreach (var candidate in list)
        {
            var ratio = Parse(candidate);
            if (ratio == null) continue;

            // A portrait or landscape reference should stay in its family even if the other
            // family happens to be a hair closer in raw ratio terms.
            if (string.Equals(candidate, "16:9", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate, "9:16", StringComparison.OrdinalIgnoreCase))
            {
                // Only 16:9 and 9:16 get this filter, and the check is by exact string. A square
                // target (>= 1) counts as landscape, so 9:16 is never picked for it.
                var familyMatches = (target >= 1) == (ratio >= 1);
                if (!familyMatches) continue;
            }

            var distance = Math.Abs(target - ratio.Value);
            // Strict less-than, so on a tie the earlier list entry wins.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Normalizes a requested ratio against an allowed list. This is an exact match: a value that isn't allowed
    /// falls to the first allowed value with no attempt to approximate.
    /// </summary>
    public static string Normalize(string? requested, IReadOnlyList<string>? allowed = null)
    {
        var list = allowed is { Count: > 0 } ? allowed : DefaultAllowed;
        if (!string.IsNullOrWhiteSpace(requested))
        {
            // The requested value is trimmed; the list entries are not.
            var match = list.FirstOrDefault(a => string.Equals(a, requested.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return list[0];
    }
}
