/*
 * Defines records for a wardrobe-extraction request: instructions, data JSON and media bindings,
 * plus an optional transport order that, when set, replaces Media as the order used for
 * generation.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Positional record, so two bindings with equal field values compare equal; ProductId may be
/// omitted.
/// </summary>
public sealed record StyleOutfitMediaBinding(
    int Index,
    string SourceId,
    string Authority,
    string Path,
    string Sha256,
    string? ProductId = null);

/// <summary>Bounded semantic evidence for one wardrobe-extraction turn.</summary>
public sealed record StyleOutfitAuthorRequest(
    string Instructions,
    string DataJson,
    IReadOnlyList<StyleOutfitMediaBinding> Media)
{
    /// <summary>Provider transport order. Null means Media is the closed order.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<StyleOutfitMediaBinding>? TransportMedia { get; init; }

    /// <summary>
    /// Excluded from JSON like TransportMedia; returns Media whenever TransportMedia is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<StyleOutfitMediaBinding> GenerationMedia
        => TransportMedia ?? Media;
}
