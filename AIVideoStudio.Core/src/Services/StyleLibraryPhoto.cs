using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One photo of a private style, as the style library server lists it under a style's "photos"
/// (snake_case JSON, like <see cref="StyleLibraryStyle"/>). Status is the upload/processing state
/// and AnalysisStatus the per-photo analysis state ("SUCCEEDED", "FAILED", "RESULT_UNKNOWN", ...);
/// Kind tells a photo taken from the library ("library") from one supplied with the style. Items are
/// the accessories and pieces saved from this photo; photos of one extraction share a JobId.
/// </summary>
public sealed record StyleLibraryPhoto(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("photo_id")] string PhotoId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("analysis_status")] string? AnalysisStatus = null,
    [property: JsonPropertyName("analysis_error")] string? AnalysisError = null,
    [property: JsonPropertyName("traits")] JsonElement Traits = default,
    [property: JsonPropertyName("job_id")] string? JobId = null,
    IReadOnlyList<StyleLibraryItem>? Items = null,
    [property: JsonPropertyName("reference_scope")] StylePhotoReferenceScope? ReferenceScope = null)
{
    /// <summary>A photo without saved items reads as an empty list.</summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<StyleLibraryItem> Items { get; init; } = Items ?? [];

    /// <summary>The photo's image type as the server lists it ("image/jpeg", "image/png", ...).</summary>
    [JsonPropertyName("mime")]
    public string Mime { get; init; } = "";

    /// <summary>
    /// The roles this photo may be used for. Only a version 1 reference scope grants roles; a missing
    /// or unknown scope grants nothing.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveReferenceRoles =>
        ReferenceScope is { Version: 1 } scope ? scope.Roles : [];
}
