/*
 * Defines immutable records that carry a lightweight style analysis and the payload wrapping it
 * with a profile, reference list and job id. Each property is bound to a snake_case JSON key, so
 * System.Text.Json reads and writes those names rather than the C# property names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The first seven properties are positional and required; the rest default to null, so JSON
/// lacking those keys still deserializes, leaving them null rather than empty.
/// </summary>
public sealed record StyleLightweightAnalysis(
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("style_keywords")] IReadOnlyList<string> StyleKeywords,
    [property: JsonPropertyName("color_relationships")] IReadOnlyList<string> ColorRelationships,
    [property: JsonPropertyName("silhouette_and_wearing")] IReadOnlyList<string> SilhouetteAndWearing,
    [property: JsonPropertyName("key_elements")] IReadOnlyList<string> KeyElements,
    [property: JsonPropertyName("hair_makeup_and_mood")] string HairMakeupAndMood,
    [property: JsonPropertyName("photography")] string Photography,
    [property: JsonPropertyName("branches")] IReadOnlyList<StyleLightweightBranch>? Branches = null,
    [property: JsonPropertyName("representative_photos")] IReadOnlyList<StyleLightweightRepresentative>? RepresentativePhotos = null,
    [property: JsonPropertyName("energy_level")] string? EnergyLevel = null,
    [property: JsonPropertyName("pose_and_expression")] IReadOnlyList<string>? PoseAndExpression = null,
    [property: JsonPropertyName("camera_signature")] StyleCameraSignature? CameraSignature = null,
    [property: JsonPropertyName("traits")] IReadOnlyList<string>? Traits = null,
    [property: JsonPropertyName("reference_person_gender")] string? ReferencePersonGender = null);

/// <summary>
/// The analysis is nested as an object under the analysis key, not flattened into the payload.
/// </summary>
public sealed record StyleLightweightPayload(
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("analysis")] StyleLightweightAnalysis Analysis,
    [property: JsonPropertyName("references")] IReadOnlyList<StyleLightweightReference> References,
    [property: JsonPropertyName("job_id")] string JobId);
