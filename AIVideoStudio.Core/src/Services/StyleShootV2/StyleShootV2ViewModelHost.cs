/*
 * Defines two immutable records that hold the settings for one style-shoot generation run: one
 * keeps the choices as enum modes and a PhotoAngleMix, and the other as flags, an index and
 * strings.
 */
using System.Collections.Generic;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// The four random-identity values are optional and default to empty strings.
/// </summary>
public sealed record StyleShootV2Request(
    StyleShootV2TargetMode TargetMode,
    StyleShootV2IdentityMode IdentityMode,
    StyleShootV2ActionMode ActionMode,
    StyleShootV2BackgroundSource BackgroundSource,
    int Count,
    string AspectRatio,
    string Resolution,
    string Line,
    bool ProportionLock,
    PhotoAngleMix AngleMix,
    string ShotHeight,
    IReadOnlyList<PhotoFraming> FramingPlan,
    string TargetRole,
    string RandomIdentityProfile = "",
    string RandomIdentitySummary = "",
    string RandomIdentityGender = "",
    string RandomIdentitySeed = "");

/// <summary>
/// Target mode is carried as three flags, and identity mode as an integer index.
/// </summary>
public sealed record StyleShootV2RequestParameters(
    bool IsCompleteOutfitTarget,
    bool IsLookBoardTarget,
    bool IsWhiteBoardTarget,
    bool HasImportedOutfit,
    int IdentityModeIndex,
    bool ReplicatePose,
    StyleShootV2BackgroundSource BackgroundSource,
    int Count,
    string AspectRatio,
    string Resolution,
    string Line,
    bool ProportionLock,
    string ShotMix,
    string ShotHeight,
    IReadOnlyList<PhotoFraming> FramingPlan,
    string TargetRole = "");
