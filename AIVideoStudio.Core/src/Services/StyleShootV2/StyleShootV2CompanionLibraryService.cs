/*
 * Defines two immutable records with value equality: one describes a companion item and its
 * source, and one groups selected companions, missing roles and an optional sheet path.
 */
using System.Collections.Generic;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public sealed record StyleShootV2Companion(
    string ItemId, string Name, string Category, string Path,
    StyleShootV2CompanionSource Source, string? NameEnglish = null);

/// <summary>
/// MatchNotes and NeedsReview default to null and false, so callers can leave them out.
/// </summary>
public sealed record StyleShootV2OutfitResolution(
    bool Ready, string TargetRole, IReadOnlyList<StyleShootV2Companion> Selected,
    IReadOnlyList<string> MissingRoles, string? SheetPath, bool UsedPublicFill,
    IReadOnlyList<string>? MatchNotes = null, bool NeedsReview = false);
