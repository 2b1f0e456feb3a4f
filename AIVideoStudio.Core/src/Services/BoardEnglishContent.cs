/*
 * Bundles the English board text, capture look, color relationships, raw JSON, cache key and
 * charged cents into one immutable record.
 */
using AIVideoStudio.Core.Models;
using System.Buffers.Binary;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Action is null when omitted despite its non-nullable type; WearingRole defaults to UNKNOWN.
/// </summary>
public sealed record BoardEnglishContent(
    string StyleNameEnglish,
    string TargetFacts,
    string PatternArtwork,
    string StyleSummary,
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
    AIVideoStudio.Core.Models.ActionDirection Action = null!);
