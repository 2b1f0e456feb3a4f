/*
 * Combines three identity descriptions into one labeled line. IsEmpty treats blank or whitespace
 * fields as absent, while ToString keeps any field that is non-null and non-empty.
 */
using System.Linq;

namespace AIVideoStudio.Core.Services;

public readonly record struct ImageIdentityTraits(string Hair, string Face, string Makeup)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Hair) &&
                           string.IsNullOrWhiteSpace(Face) &&
                           string.IsNullOrWhiteSpace(Makeup);

    public override string ToString()
    {
        // Absent fields become null and are filtered out before joining, so only present fields
        // appear, separated by " / " with no dangling separator.
        return string.Join(" / ", new[]
        {
            Hair is { Length: > 0 } ? "发型：" + Hair : null,
            Face is { Length: > 0 } ? "面部特征：" + Face : null,
            Makeup is { Length: > 0 } ? "妆容基调：" + Makeup : null
        }.Where(part => part is not null));
    }
}
