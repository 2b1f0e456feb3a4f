/*
 * Holds one style library entry as an immutable record that System.Text.Json reads and writes
 * under snake_case property names. Nested photos, items, cover, background, grooming and
 * body-profile data use their own types, and the raw analysis blobs stay as JsonElement values so
 * their shape is not fixed here.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// When a JSON property is missing, deserialization falls back to the constructor defaults. For
/// example, a payload without "analysis_price_cent" yields 20, and one without "deleted_at" yields
/// 0. A default JsonElement has ValueKind Undefined, so callers should check that before reading
/// Analysis or LegacyAnalysis. LegacyAnalysis is skipped on write while it is still default. The
/// "ready" property maps to ServerReady.
/// </summary>
public sealed record StyleLibraryStyle(
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("photos")] IReadOnlyList<StyleLibraryPhoto> Photos,
    [property: JsonPropertyName("linked_items")] IReadOnlyList<StyleLibraryItem> LinkedItems,
    [property: JsonPropertyName("deleted_at")] long DeletedAt = 0,
    [property: JsonPropertyName("analysis")] JsonElement Analysis = default,
    [property: JsonPropertyName("analysis_price_cent")] int AnalysisPriceCent = 20,
    [property: JsonPropertyName("pending_analysis_price_cent")] int? PendingAnalysisPriceCent = null,
    [property: JsonPropertyName("item_policy")] IReadOnlyDictionary<string, string>? ItemPolicy = null,
    [property: JsonPropertyName("representative_photo_ids")] IReadOnlyList<string>? RepresentativePhotoIds = null,
    [property: JsonPropertyName("analysis_target_depth_version")] int? AnalysisTargetDepthVersion = null,
    [property: JsonPropertyName("analysis_v4_price_cent")] int? AnalysisV4PriceCent = null,
    [property: JsonPropertyName("analysis_v4_reusable")] bool AnalysisV4Reusable = false,
    [property: JsonPropertyName("analysis_needs_refresh")] bool AnalysisNeedsRefresh = false,
    [property: JsonPropertyName("lightweight_analysis")] StyleLightweightPayload? LightweightAnalysis = null,
    [property: JsonPropertyName("lightweight_analysis_price_cent")] int? LightweightAnalysisPriceCent = null,
    [property: JsonPropertyName("lightweight_analysis_reusable")] bool LightweightAnalysisReusable = false,
    [property: JsonPropertyName("legacy_analysis"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] JsonElement LegacyAnalysis = default,
    [property: JsonPropertyName("cover")] StyleCover? Cover = null,
    [property: JsonPropertyName("hero_photo_id")] string? HeroPhotoId = null,
    [property: JsonPropertyName("half_body_hero_photo_id")] string? HalfBodyHeroPhotoId = null,
    [property: JsonPropertyName("backgrounds")] IReadOnlyList<StyleBackground>? Backgrounds = null,
    [property: JsonPropertyName("background")] StyleBackground? Background = null,
    [property: JsonPropertyName("grooming")] StyleGrooming? Grooming = null,
    [property: JsonPropertyName("body_profile")] StyleBodyProfile? BodyProfile = null,
    [property: JsonPropertyName("ready")] bool? ServerReady = null,
    [property: JsonPropertyName("photo_count")] int? PhotoCount = null);
