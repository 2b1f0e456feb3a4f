/*
 * Groups shoot-plan settings into sealed positional records, so each is built whole through its
 * constructor and compared by value; every record except ShootPlanSection carries an Enabled flag
 * beside its settings.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

public sealed record ShootPlanSection(
    ShootPlanState State,
    ShootPlan Plan);

public sealed record IdentityGrooming(
    bool Enabled,
    string Authority,
    string ModelId,
    string ModelName,
    string PhotoSha256,
    bool FaceLocked,
    bool HairColorLocked,
    bool HairstyleFromDirection,
    bool MakeupFromDirection,
    bool SameGroomingInBatch,
    string HairMakeupDirection);

public sealed record PhotographyLock(
    bool Enabled,
    string RepresentativePhotoId,
    string PhotographyText,
    bool SameForBatch);

/// <summary>
/// Record equality compares ItemPolicy and the lists by reference, so two policies with equal
/// contents held in separate collections are unequal.
/// </summary>
public sealed record AccessoryPolicy(
    bool Enabled,
    IReadOnlyDictionary<string, string> ItemPolicy,
    IReadOnlyList<string> SelectedAccessoryIds,
    IReadOnlyList<string> Rules);

public sealed record ContentIsolation(
    bool Enabled,
    bool NoReferenceText,
    bool NoReferenceLogos,
    bool NoReferenceLayout,
    bool NoReferenceIdentity,
    bool MaskReferencePeople,
    IReadOnlyList<string> Rules);
