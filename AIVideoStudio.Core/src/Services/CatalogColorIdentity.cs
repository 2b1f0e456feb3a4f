/*
 * Compares color labels after NFKC folding, whitespace removal, upper-casing and dropping one
 * trailing 色, so "navy 色" equals "NAVY".
 */
using System.Text;

namespace AIVideoStudio.Core.Services;

public static class CatalogColorIdentity
{
    public static string Normalize(string? label)
    {
        var value = new string((label ?? "").Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c)).ToArray())
            .ToUpperInvariant();
        // A label that is only 色 is kept as is.
        return value.Length > 1 && value.EndsWith('色') ? value[..^1] : value;
    }

    public static bool Equivalent(string? left, string? right) => Normalize(left) == Normalize(right);
}
