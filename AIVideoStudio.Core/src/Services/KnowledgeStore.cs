/*
 * Defines JSON-serializable records for style knowledge, with property names given explicitly in
 * snake_case. StyleBodyProfile keeps body proportions plus provenance, and ToMetrics turns it into
 * a ShootBodyMetrics. The other records hold grooming images and companion items.
 */
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Body profile. All fields are optional.</summary>
public sealed partial record StyleBodyProfile(
    [property: JsonPropertyName("head_count")] double? HeadCount = null,
    [property: JsonPropertyName("head_height_over_shoulder")] double? HeadHeightOverShoulder = null,
    [property: JsonPropertyName("head_width_over_shoulder")] double? HeadWidthOverShoulder = null,
    [property: JsonPropertyName("head_height_over_torso")] double? HeadHeightOverTorso = null,
    [property: JsonPropertyName("source")] string Source = "image",
    [property: JsonPropertyName("confidence")] double Confidence = 0.7,
    [property: JsonPropertyName("evidence")] IReadOnlyList<string> Evidence = null,
    [property: JsonPropertyName("source_photo_id")] string SourcePhotoId = null,
    [property: JsonPropertyName("source_sha256")] string SourceSha256 = null,
    [property: JsonPropertyName("measured_at")] long MeasuredAt = 0,
    [property: JsonPropertyName("updated_at")] long UpdatedAt = 0,
    [property: JsonPropertyName("version")] string Version = null)
{
    /// <summary>
    /// Only the proportions, source, confidence and evidence are passed on; the photo id, hash,
    /// timestamps and version are dropped. A null or whitespace Source becomes "prior", and
    /// Confidence is clamped into 0..1, so 1.4 becomes 1 and -0.2 becomes 0. Evidence may be null
    /// because that is its default.
    /// </summary>
    public ShootBodyMetrics ToMetrics() => new ShootBodyMetrics(HeadCount, HeadHeightOverShoulder, HeadWidthOverShoulder,
        HeadHeightOverTorso, string.IsNullOrWhiteSpace(Source) ? "prior" : Source,
        Math.Clamp(Confidence, 0, 1), Evidence);
}

/// <summary>
/// When updated_at is absent, UpdatedAt falls back to 0.
/// </summary>
public sealed record PublicStyleGrooming(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("updated_at")] long UpdatedAt = 0);

/// <summary>
/// Sha256 and Mime default to empty strings rather than null, so an item without an image still has
/// non-null values.
/// </summary>
public sealed record PublicStyleCompanion(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("sha256")] string Sha256 = "",
    [property: JsonPropertyName("mime")] string Mime = "",
    [property: JsonPropertyName("name_en")] string NameEnglish = null);

/// <summary>
/// Carries a companion's fields together with public_id and style_name. Here sha256 and mime have
/// no defaults, so callers must supply them.
/// </summary>
public sealed record PublicCompanionRecord(
    [property: JsonPropertyName("public_id")] string PublicId,
    [property: JsonPropertyName("style_name")] string StyleName,
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("name_en")] string NameEnglish = null);
