/*
 * Filters and renders companion garment silhouette facts for prompt text. Filter drops a piece if
 * its role is blank, if its role equals the target's, if its role category is not allowed for the
 * target role or scope, or if an earlier piece already used that role. Render turns the remaining
 * pieces into one space-joined string that starts with a fixed lock instruction. Roles are
 * compared after Normalize, so "Base-Top" and "base top" both become "base_top".
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed record CompanionSilhouettePiece(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("fit")] string Fit,
    [property: JsonPropertyName("length")] string Length,
    [property: JsonPropertyName("shoulderWaistHip")] string ShoulderWaistHip,
    [property: JsonPropertyName("legOpening")] string LegOpening,
    [property: JsonPropertyName("volumeDrape")] string VolumeDrape,
    [property: JsonPropertyName("footwearShape")] string FootwearShape,
    [property: JsonPropertyName("accessoryVolume")] string AccessoryVolume,
    [property: JsonPropertyName("source")] string Source);

public static class CompanionSilhouettePolicy
{
    public static IReadOnlyList<CompanionSilhouettePiece> Filter(
        IReadOnlyList<CompanionSilhouettePiece> pieces,
        string targetRole,
        string targetScope)
    {
        // A null or empty list returns an empty list, so callers never get null.
        if (pieces is not { Count: > 0 }) return [];
        var target = Normalize(targetRole);
        // Scope is only consulted when the target role matches none of the earlier role checks in
        // Allowed.
        var scope = (targetScope ?? "").Trim().ToUpperInvariant();
        var filtered = new List<CompanionSilhouettePiece>();
        foreach (var piece in pieces)
        {
            var pieceRole = Normalize(piece.Role);
            // Because && binds tighter than ||, the same-role skip applies only when a target role
            // is given. Example: with target "shoes", a piece with role "Shoes" is skipped. When
            // two pieces share a role, the first one is kept.
            if (pieceRole.Length == 0 || target.Length > 0 && pieceRole == target ||
                !Allowed(pieceRole, target, scope) ||
                filtered.Any(existing => Normalize(existing.Role) == pieceRole)) continue;
            filtered.Add(piece);
        }
        return filtered;
    }

    public static string Render(IReadOnlyList<CompanionSilhouettePiece> pieces)
    {
        if (pieces.Count == 0) return "";
        var lines = new List<string> { "STYLE COMPANION SILHOUETTE LOCK — the target remains locked by TARGET PRODUCT — LOCKED. The non-target pieces must follow these silhouette facts; do not substitute a generic fit or a different volume. Do not add a piece in the target's wearing role or cover the target." };
        foreach (var piece in pieces)
        {
            // When Source starts with "style library item ", the Fit value is labelled "saved
            // product" instead of "fit".
            var sourceField = (piece.Source ?? "").StartsWith("style library item ", StringComparison.Ordinal)
                ? "saved product" : "fit";
            // Blank fields come back as "" and are dropped here. Example: a jacket with only Fit
            // "boxy" and Source "x" renders as "- jacket: fit boxy; source x."
            var fields = new[]
            {
                Field(sourceField, piece.Fit), Field("length", piece.Length),
                Field("shoulder/waist/hip", piece.ShoulderWaistHip), Field("leg opening", piece.LegOpening),
                Field("volume/drape", piece.VolumeDrape), Field("footwear shape", piece.FootwearShape),
                Field("accessory volume", piece.AccessoryVolume), Field("source", piece.Source)
            }.Where(value => value.Length > 0);
            lines.Add($"- {piece.Role.Trim()}: {string.Join("; ", fields)}.");
        }
        return string.Join(" ", lines);
    }

    /// <summary>
    /// The trailing period is trimmed so the "." that closes each piece line is not doubled.
    /// </summary>
    private static string Field(string name, string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : $"{name} {value.Trim().TrimEnd('.')}";

    private static bool Allowed(string pieceRole, string targetRole, string scope)
    {
        bool footwear = pieceRole is "footwear" or "shoes" or "boots" or "sneakers";
        bool accessory = pieceRole is "accessory" or "bag" or "hat" or "cap" or "jewelry" or "eyewear" or "glasses" or "headwear" or "beanie" or "gloves" or "belt" or "scarf" or "watch";
        bool upper = pieceRole is "upper" or "top" or "outerwear" or "base_top" or "base" or "jacket";
        bool lower = pieceRole is "lower" or "bottom" or "trousers" or "pants" or "skirt" or "shorts";
        bool full = pieceRole is "dress" or "full_body" or "set" or "onepiece" or "one_piece";
        // The checks run in order, so the first match decides. Example: target "outerwear" with
        // scope "LOWER" stops at the LOWER scope line before the outerwear line is reached.
        if (targetRole is "set" or "full_body" or "dress" or "fullbody") return footwear || accessory;
        if (targetRole is "upper" or "top") return lower || footwear || accessory;
        if (scope == "UPPER") return lower || footwear || accessory;
        if (targetRole == "lower") return upper || footwear || accessory;
        if (scope == "LOWER") return upper || footwear || accessory;
        if (targetRole == "outerwear") return pieceRole is "base_top" or "base" || lower || footwear || accessory;
        if (targetRole == "accessory") return upper || lower || full || footwear;
        // In the fallback, every role except the full-body kinds is allowed, including roles not
        // listed above.
        return !full || footwear || accessory;
    }

    private static string Normalize(string value) => (value ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
}
