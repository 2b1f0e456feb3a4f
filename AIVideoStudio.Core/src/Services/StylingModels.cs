using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One item of a style-library board: item id, name, category and content hash
/// as published in the provider's board catalogue.
/// </summary>
public sealed record StyleLibraryBoardItem(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// A published style-library board: identity, image metadata, its items and
/// created/updated timestamps, plus whether it is public.
/// </summary>
public sealed record StyleLibraryBoard(
    [property: JsonPropertyName("board_id")] string BoardId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("byte_count")] long ByteCount,
    [property: JsonPropertyName("items")] List<StyleLibraryBoardItem> Items,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("updated_at")] long UpdatedAt,
    [property: JsonPropertyName("public")] bool Public = false);

/// <summary>
/// Capability facts published per model for the lightweight styling family
/// (depth_version, single_call, max_calls, max_photos, photos_per_page,
/// price_cent, execution_profile and thinking).
/// </summary>
public sealed record StyleLightweightCapabilities(
    [property: JsonPropertyName("depth_version")] int DepthVersion,
    [property: JsonPropertyName("single_call")] bool SingleCall,
    [property: JsonPropertyName("max_calls")] int MaxCalls,
    [property: JsonPropertyName("max_photos")] int MaxPhotos,
    [property: JsonPropertyName("photos_per_page")] int PhotosPerPage,
    [property: JsonPropertyName("price_cent")] int PriceCent,
    [property: JsonPropertyName("execution_profile")] string ExecutionProfile,
    [property: JsonPropertyName("thinking")] bool? Thinking);

/// <summary>
/// Presentation overlay sent with a styling batch: background, framing and
/// flat-lay choice, together with fixed version, full-body and empty
/// flat-lay-id and text allowlists.
/// </summary>
public sealed record StylingBatchPresentation(
    [property: JsonPropertyName("background")] string Background = "plain_studio",
    [property: JsonPropertyName("framing")] string Framing = "centered_full_body",
    [property: JsonPropertyName("flat_lay")] bool FlatLay = true)
{
    /// <summary>Always presentation version 1.</summary>
    [JsonPropertyName("version")]
    public int Version => 1;

    /// <summary>Always true.</summary>
    [JsonPropertyName("full_body")]
    public bool FullBody => true;

    /// <summary>Always empty.</summary>
    [JsonPropertyName("flat_lay_item_ids")]
    public string[] FlatLayItemIds => System.Array.Empty<string>();

    /// <summary>Always empty: no text is allowlisted.</summary>
    [JsonPropertyName("text_allowlist")]
    public string[] TextAllowlist => System.Array.Empty<string>();
}
