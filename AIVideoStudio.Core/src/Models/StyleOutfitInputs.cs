/*
 * Carries a style-outfit request's inputs as one immutable positional record. The first six
 * arguments are required, and every later one has a default, so callers can name only the options
 * they set. The optional lists, the dictionary and the frozen look default to null, so readers
 * must handle absence.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two inputs built from
/// equal but separate lists are unequal.
/// </summary>
public sealed record StyleOutfitInputs(
    string StyleId,
    string IdentitySha256,
    IReadOnlyList<StyleOutfitImage> References,
    IReadOnlyList<StyleOutfitProduct> Products,
    int ShotCount,
    IReadOnlyList<StyleOutfitStatePermission> AllowedChanges,
    bool AllowGeneratedCompanions = true,
    IReadOnlyList<string>? VirtualRecolorProductIds = null,
    IReadOnlyList<string>? KeepOriginalColorPieceIds = null,
    IReadOnlyList<StyleOutfitAuthority>? Auxiliary = null,
    IReadOnlyDictionary<string, string>? CaptureConstraints = null,
    bool Headless = false,
    StyleOutfitFrozenLook? FrozenLook = null,
    bool GeneratedIdentity = false,
    StyleOutfitImage? GeneratedIdentityImage = null,
    bool RequireContextPlan = false,
    bool RequireSilhouetteAssessment = false,
    bool RequirePhotographyPlan = false,
    IReadOnlyList<PhotoFraming>? FramingPlan = null,
    bool Replicate = false,
    string GeneratedIdentityProfile = "",
    IReadOnlyList<string>? ShotStyleSourceIds = null);
