/*
 * Builds a cached, product-free style movement for a STYLE direction. CacheKey folds the version,
 * direction kind, name, text, pool size, clamped shot count and each reference image's file name
 * and content hash into one SHA-256 key. AuthorAsync computes that key and passes it, with the
 * direction and images, to ShootEnglishAuthor.AuthorAsync. It then copies the returned fields into
 * an immutable StyleMovement that also stores the key. ToAuthorContext renders that record as a
 * labelled text block.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Product-agnostic, immutable creative language extracted from a STYLE direction.</summary>
public sealed record StyleMovement(
    string Summary,
    string Photography,
    CaptureLook Capture,
    IReadOnlyList<string> ColorRelationships,
    string HairMakeup,
    IReadOnlyList<AIVideoStudio.Core.Models.ActionDirection> ActionFamily,
    string ActionEvidenceMode,
    string FramingProfile,
    string SubjectScale,
    string CacheKey,
    string ExpressionTone = "",
    IReadOnlyList<string> ExpressionArc = null,
    IReadOnlyList<CompanionSilhouettePiece> CompanionSilhouettes = null,
    string Background = "")
{
    /// <summary>Every planned shot receives the same movement pointer. The compiler injects action,
    /// magnitude, body class and direction; it does not turn the planning budget into 20 fixed poses.</summary>
    public string ToAuthorContext() => "STYLE MOVEMENT (cached; authoritative — do not replace it with a different style language)"
        + "\nSummary: " + Summary + "\nPhotography: " + Photography + "\nBackground: " + Background + "\nCapture look: " + CaptureLookPolicy.JsonValue(Capture) + "\nFraming profile: " + FramingProfile
        + "\nSubject scale: " + SubjectScale + "\nHair and makeup: " + HairMakeup
        + "\nExpression tone: " + ExpressionTone + "\nExpression arc: " + string.Join("; ", ExpressionArc ?? Array.Empty<string>())
        + "\nCompanion silhouettes (JSON): " + JsonSerializer.Serialize(CompanionSilhouettes ?? Array.Empty<CompanionSilhouettePiece>())
        + "\nColour relationships: " + string.Join("; ", ColorRelationships)
        + "\nActions (JSON): " + JsonSerializer.Serialize(ActionFamily);
}

/// <summary>Collects one English movement object for a STYLE direction.</summary>
public static class StyleMovementAuthor
{
    /// <summary>
    /// Part of every cache key, so changing it gives every earlier key a different value.
    /// </summary>
    public const int Version = 13;
    /// <summary>
    /// Upper bound on shot count; both CacheKey and AuthorAsync clamp requests to the range
    /// 1..PoolSize.
    /// </summary>
    public const int PoolSize = 8;
    /// <summary>
    /// Passed as the target-facts text because a style movement is authored without any product.
    /// </summary>
    public const string NoTargetFacts = "There is no target product in this request. Do not invent or describe a target product. Author only the saved style's movement language, expression arc, companion silhouette, capture, palette, grooming and photography. The grooming is the saved style's signature: choose a concrete, non-generic makeup (brow shape, eyeshadow colour/placement, liner/lashes, blush tone/placement, lip colour/finish) from the style's palette and mood; do not default to the same minimal/nude look across styles.";

    /// <summary>
    /// A shotCount of 20 is recorded as 8, and 0 as 1. Image paths are sorted ordinally first, so
    /// the same set of images in any order yields the same key.
    /// </summary>
    public static string CacheKey(CreativeDirectionKind kind, string directionName, string directionText,
        IReadOnlyList<string> styleImagePaths = null, int shotCount = PoolSize)
    {
        var material = new StringBuilder().Append(Version).Append('\n').Append(kind).Append('\n')
            .Append(directionName ?? "").Append('\n').Append(directionText)
            .Append('\n').Append(PoolSize).Append('\n').Append(Math.Clamp(shotCount, 1, PoolSize));
        foreach (var path in (styleImagePaths ?? Array.Empty<string>()).OrderBy(value => value, StringComparer.Ordinal))
        {
            // A file that does not exist contributes the literal "missing" instead of throwing,
            // and once it exists its content hash changes the key. Only the file name enters the
            // key, so moving an unchanged image to another folder keeps the same key.
            var hash = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "missing";
            material.Append('\n').Append(Path.GetFileName(path)).Append(':').Append(hash);
        }
        // The key is the uppercase hex SHA-256 of the UTF-8 material, 64 characters long.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString())));
    }

    /// <summary>A blank direction is valid: it means no STYLE contract. A failed request throws.</summary>
    public static async Task<StyleMovement> AuthorAsync(
        System.Net.Http.HttpClient http, CloudBillingClient billing, string cacheDirectory,
        CreativeDirectionKind kind, string directionName, string directionText, IReadOnlyList<string> styleImagePaths,
        Action<string> log, CancellationToken cancellationToken, int shotCount = PoolSize)
    {
        // Blank direction text or an empty image list returns null, which callers must read as no
        // style contract.
        if (string.IsNullOrWhiteSpace(directionText) || styleImagePaths.Count == 0) return null;
        var resolvedShotCount = Math.Clamp(shotCount, 1, PoolSize);
        // The same clamped count goes into both the key and the request, so a cached entry matches
        // what was asked for.
        var key = CacheKey(kind, directionName, directionText, styleImagePaths, resolvedShotCount);
        var copy = await ShootEnglishAuthor.AuthorAsync(http, billing, cacheDirectory, key,
            kind, directionName, directionText, "STYLE", NoTargetFacts, Array.Empty<string>(), log, cancellationToken,
            true, styleImagePaths, resolvedShotCount, false).ConfigureAwait(false);
        // A null or empty action family is replaced by ActionFamilyFallback.Create(). The computed
        // key is stored as CacheKey, so the record can be traced back to the inputs that produced
        // it.
        return new StyleMovement(copy.Summary, copy.Photography, copy.Capture, copy.ColorRelationships,
            copy.HairMakeup, copy.ActionFamily is { Count: > 0 } ? copy.ActionFamily : ActionFamilyFallback.Create(),
            copy.ActionEvidenceMode, copy.FramingProfile, copy.SubjectScale, key, copy.ExpressionTone,
            copy.ExpressionArc, copy.CompanionSilhouettes, copy.Background);
    }
}
