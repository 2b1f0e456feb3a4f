using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Warehouse face descriptor. <see cref="Presence"/> and <see cref="Lock"/> are replaced by the
/// analyzer every (re)scan; <see cref="Gender"/> only when production confirms it.
/// </summary>
public sealed record PhotoIdentityContract(string Presence, string Lock)
{
    // Retained as nullable for deserialization; production no longer writes it.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Gender { get; init; }

    // Retained legacy provenance only. Missing or version 2 means v2; v3 is the CJK action contract.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int AnalysisVersion { get; init; }
}

/// <summary>Frozen v7 execution identity for one generated model photograph.</summary>
public sealed record ModelPhotoExecutionBinding(
    int Index,
    List<int> SourceIndices,
    List<string> Roles);

/// <summary>
/// Mutable settings for one model-photo shot. String members default to empty rather than null, so
/// a freshly constructed spec serializes with every field present.
/// </summary>
public sealed class ModelPhotoShotSpec
{
    public string Prompt { get; set; } = "";
    /// <summary>
    /// Starts empty, not null, so callers can add to the list directly; it is paired with Roles
    /// below.
    /// </summary>
    public List<int> SourceIndices { get; set; } = new();
    public List<string> Roles { get; set; } = new();
    public string Size { get; set; } = "";
    public string Quality { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Held as text and set by the caller; nothing in this class computes it or checks it against
    /// the other fields.
    /// </summary>
    public string RequestHash { get; set; } = "";

    /// <summary>
    /// Whole cents as an int, so a price keeps no fractional cent; it defaults to zero until set.
    /// </summary>
    public int PricePerCallCent { get; set; }
}

/// <summary>One literal outfit reference item. Position is fallback context, not a substitute.</summary>
public sealed record OutfitReferenceItem(string Name, string Position);

/// <summary>One supplied piece that may replace or add to its non-underwear role.</summary>
public sealed record OutfitSuppliedPiece(string Tag, string Role, string Description,
    bool OuterLayer = false, bool InnerLayer = false);

/// <summary>One official piece replaced by a supplied piece of the same role.</summary>
public sealed record OutfitCoverageReplacement(OutfitSuppliedPiece Piece,
    IReadOnlyList<OutfitReferenceItem> ReferenceItems);

/// <summary>Resolved reference composition. Bound positions below are only fallback context.</summary>
public sealed record OutfitRoleCoverage(IReadOnlyList<OutfitCoverageReplacement> Replace,
    IReadOnlyList<OutfitSuppliedPiece> Add, IReadOnlyList<OutfitReferenceItem> Keep);
