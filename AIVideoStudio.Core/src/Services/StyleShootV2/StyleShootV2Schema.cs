/*
 * Immutable records that hold the inputs and outputs of a style shoot: a recipe for product,
 * outfit and background, numbered shots with framing and camera text, and prompt texts keyed by
 * shot id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// Only the first four values are required; the lock and override fields default to false, null or
/// LowerHalfCrop.None.
/// </summary>
public sealed record StyleShootV2Recipe(
    string ProductDescription,
    IReadOnlyList<string> OutfitItems,
    string BackgroundDescription,
    StyleShootV2BackgroundKind BackgroundKind,
    bool ProportionLock = false,
    string? ProductColourLock = null,
    string? IdentityNote = null,
    IReadOnlyList<string>? LookSuppliedRoles = null,
    IReadOnlyList<string>? LookOverriddenRoles = null,
    StylePhotoBrief? StyleBrief = null,
    string? GroomingDescription = null,
    string? TargetRole = null,
    PhotoEnglish.LowerHalfCrop LowerHalfCrop = PhotoEnglish.LowerHalfCrop.None,
    IReadOnlyList<string>? OutfitRoles = null,
    string? ProductFitLock = null);

/// <summary>
/// A shot given only Number through Camera gets a null HeadPercent, ActionFamily "stand" and Gaze
/// "lens".
/// </summary>
public sealed record StyleShootV2Shot(
    int Number,
    string Frame,
    string Action,
    string Framing,
    string Camera,
    double? HeadPercent = null,
    string ActionFamily = "stand",
    string Expression = "neutral: lips relaxed, eyes steady",
    string Gaze = "lens",
    string Energy = "medium");

public sealed record StyleShootV2Prompt(string ShotId, string Text)
{
    /// <summary>
    /// Computed from Text on each read rather than stored, so a with-expression that changes Text
    /// also changes Length.
    /// </summary>
    public int Length => Text.Length;
}

public sealed record StyleShootV2PromptSet(
    IReadOnlyList<StyleShootV2Prompt> Prompts,
    int MaxBaseLength,
    int MaxWithOutputRule);
