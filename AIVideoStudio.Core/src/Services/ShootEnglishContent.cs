/*
 * Defines an immutable sealed record that bundles text fields, a capture look, several string
 * lists, the raw JSON text, a cache key and an integer charge into one value.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The first twelve parameters are required and the rest have defaults. Optional lists default to
/// null rather than empty, so readers must check them. Record equality compares list references,
/// not contents, so two instances with equal but separately built lists are unequal.
/// </summary>
public sealed record ShootEnglishContent(
    string DirectionName,
    string TargetFacts,
    string PatternArtwork,
    string Summary,
    string Photography,
    CaptureLook Capture,
    IReadOnlyList<string> ColorRelationships,
    string HairMakeup,
    IReadOnlyList<string> LookDirections,
    string RawJson,
    string CacheKey,
    int ChargedCent,
    string WearingRole = "UNKNOWN",
    string BaseLayer = "",
    IReadOnlyList<Models.ActionDirection>? ActionFamily = null,
    string ActionEvidenceMode = "derived",
    IReadOnlyList<string>? TargetColorMap = null,
    bool CompleteOutfitTarget = false,
    string FramingProfile = "auto",
    string SubjectScale = "reference",
    string Background = "",
    string ExpressionTone = "",
    IReadOnlyList<string>? ExpressionArc = null,
    IReadOnlyList<CompanionSilhouettePiece>? CompanionSilhouettes = null,
    IReadOnlyList<string>? TargetLookPieces = null,
    string TargetConstruction = "",
    string CoverTitle = "",
    string CoverSubtitle = "",
    string CoverCaption = "",
    bool? ReferenceIncludesHead = null);
