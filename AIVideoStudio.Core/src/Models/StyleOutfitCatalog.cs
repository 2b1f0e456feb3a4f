/*
 * Immutable records for a saved outfit catalog: a snapshot groups entries and per-product failures
 * under one scope key. Each entry carries identity strings, source image references and JSON
 * blobs.
 */
using System;
using System.Text.Json;

namespace AIVideoStudio.Core.Models;

public sealed record StyleOutfitCatalogEntry
{
    public string Key { get; init; } = "";
    public string ScopeKey { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string Color { get; init; } = "";
    public string TargetScope { get; init; } = "";
    public string ProductRevision { get; init; } = "";
    public StyleOutfitCatalogSource[] Sources { get; init; } = Array.Empty<StyleOutfitCatalogSource>();
    /// <summary>
    /// Each default parses a fresh empty JSON object, so an entry built without these values holds
    /// an Object-kind element instead of an Undefined default element.
    /// </summary>
    public JsonElement SavedAttributes { get; init; } = JsonDocument.Parse("{}").RootElement;
    public JsonElement SavedReport { get; init; } = JsonDocument.Parse("{}").RootElement;
    public JsonElement ColorFacts { get; init; } = JsonDocument.Parse("{}").RootElement;
    public string[] Uncertainty { get; init; } = Array.Empty<string>();
}

public sealed record StyleOutfitCatalogSource(
    string AssetId,
    string Sha256,
    string View,
    string Revision);

public sealed record StyleOutfitCatalogResolvedSource(
    StyleOutfitCatalogSource Source,
    string Path);

public sealed record StyleOutfitCatalogFailure(
    string ProductId,
    string Message);

public sealed record StyleOutfitCatalogSnapshot(
    string ScopeKey,
    DateTimeOffset SavedAt,
    StyleOutfitCatalogEntry[] Entries,
    StyleOutfitCatalogFailure[] Failures)
{
    /// <summary>
    /// True only when no product failed; a snapshot with zero entries and zero failures still
    /// counts as complete.
    /// </summary>
    public bool IsComplete => Failures.Length == 0;
}

public sealed record StyleOutfitImage(
    string Id,
    string Sha256,
    string Path,
    string? View = null);
