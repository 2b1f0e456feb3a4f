/*
 * Holds a JSON-mapped description of how a set of target images is used, with snake_case property
 * names on every field and a custom converter for the mode. Primary-image details, target pieces,
 * look references, role lists, identity source and a confidence score all travel together, and a
 * derived flag reduces the score and mode to a single yes or no.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Cross-role usage intent for a set of target images.
/// </summary>
public sealed record TargetSetIntent(
    [property: JsonPropertyName("mode"), JsonConverter(typeof(TargetSetModeJsonConverter))] TargetSetMode Mode,
    [property: JsonPropertyName("primary_image")] int PrimaryImage,
    [property: JsonPropertyName("primary_role")] string? PrimaryRole,
    [property: JsonPropertyName("primary_description")] string? PrimaryDescription,
    [property: JsonPropertyName("target_pieces")] IReadOnlyList<TargetPieceIntent> TargetPieces,
    [property: JsonPropertyName("look_references")] IReadOnlyList<LookReferenceIntent> LookReferences,
    [property: JsonPropertyName("overridden_roles")] IReadOnlyList<string> OverriddenRoles,
    [property: JsonPropertyName("supplied_roles")] IReadOnlyList<string> SuppliedRoles,
    [property: JsonPropertyName("missing_roles")] IReadOnlyList<string> MissingRoles,
    [property: JsonPropertyName("identity_source_image")] int? IdentitySourceImage,
    [property: JsonPropertyName("background_source")] string? BackgroundSource,
    [property: JsonPropertyName("intent_confidence")] double Confidence,
    [property: JsonPropertyName("notes")] string? Notes)
{
    /// <summary>
    /// Kept out of the JSON because it is computed from other fields: 0.55 with a non-ambiguous
    /// mode is confident, 0.54 is not, and an ambiguous mode never is, even at 0.9.
    /// </summary>
    [JsonIgnore]
    public bool IsConfident => Confidence >= 0.55 && Mode != TargetSetMode.Ambiguous;
}
