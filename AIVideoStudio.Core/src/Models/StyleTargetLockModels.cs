/*
 * Immutable positional records hold a style look's settings: a target lock, a silhouette lock, a
 * color policy, and a section pairing a plan with its state. They carry data only and have no
 * behavior.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record StyleTargetLock(
    bool Enabled,
    string GarmentId,
    string Scope,
    string TargetFactsText,
    bool TargetHasVisiblePerson,
    bool OnlyUpperBodyItem,
    bool MustRemainUncovered,
    IReadOnlyList<string> Rules);

public sealed record StyleSilhouetteLock(
    bool Enabled,
    bool Closed,
    bool TranslateUpperLayers,
    bool NonTargetMustMatchReference,
    string CompanionRule,
    IReadOnlyList<string> Lines);

/// <summary>
/// The last two parameters default to null, so callers may omit them and readers must treat their
/// absence as a possible value.
/// </summary>
public sealed record StyleColorPolicy(
    bool Enabled,
    bool TargetColorLocked,
    IReadOnlyList<string> Palette,
    bool CompanionColorsFromPalette,
    bool ReferencePhotoColorsAreEvidenceOnly,
    bool SelectedCompanionKeepSilhouette,
    bool SelectedCompanionRecolorAllowed,
    IReadOnlyList<string> UserKeepOriginalColorIds,
    IReadOnlyList<string> Rules,
    IReadOnlyList<string>? VirtualRecolorProductIds = null,
    IReadOnlyList<StyleCompanionRecolorDecision>? CompanionRecolorDecisions = null);

public sealed record StyleLookPlanSection(
    StyleLookPlanState State,
    StyleLookPlan Plan);
