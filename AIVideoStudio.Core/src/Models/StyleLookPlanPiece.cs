using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// One piece of a style look's clothing plan.
/// </summary>
public sealed record StyleLookPlanPiece(
    /// <summary>Stable handle inside the plan.</summary>
    string Id,
    /// <summary>The description of the clothing piece.</summary>
    string Description,
    /// <summary>True for the target piece.</summary>
    bool IsTarget = false,
    /// <summary>Where this piece sits on the wearer.</summary>
    string WearingRole = "",
    /// <summary>True when this piece drapes over the target instead of being worn as it.</summary>
    bool CoversTarget = false,
    /// <summary>Whether the piece is required or optional.</summary>
    bool Required = true,

    // ---- Color reference chip policy -------------------------------------

    /// <summary>Symbolic palette marker; null for uncolored pieces.</summary>
    string? PaletteRole = null,
    /// <summary>True when the original colour must be reproduced as is.</summary>
    bool KeepOriginalColor = false,
    /// <summary>True when this piece may be retinted under the look's palette.</summary>
    bool RecolorAllowed = false,

    // ---- Wardrobe (production) -------------------------------------------

    /// <summary>True when this piece is a selected companion of the look.</summary>
    bool IsSelectedCompanion = false,
    /// <summary>How the piece is fulfilled.</summary>
    StyleCompanionSource Source = StyleCompanionSource.Generated,
    /// <summary>Product id when <c>Source = SelectedProduct</c>.</summary>
    string? ProductId = null,
    /// <summary>Sha256 of the product's image.</summary>
    string? ProductImageSha256 = null,
    /// <summary>Which attached photos show what this piece looks like.</summary>
    IReadOnlyList<string>? EvidencePhotoIds = null,
    /// <summary>Where the piece is visible in the evidence photos.</summary>
    string? EvidenceRegion = null,
    /// <summary>How the garment is worn; empty when not stated.</summary>
    string HowWorn = ""
);
