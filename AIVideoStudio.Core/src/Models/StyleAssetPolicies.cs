/*
 * Declares four immutable sealed records, each pairing an Enabled flag with settings for how a
 * style's assets are handled; they only hold data and define no behavior.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// ModelId, ModelName and PhotoSha256 are nullable and may be absent, while Authority and
/// HairMakeupDirection are non-nullable strings.
/// </summary>
public sealed record StyleIdentityGrooming(
    bool Enabled,
    string Authority,
    string? ModelId,
    string? ModelName,
    string? PhotoSha256,
    bool FaceLocked,
    bool HairColorLocked,
    bool HairstyleFromStyle,
    bool MakeupFromStyle,
    bool SameGroomingInBatch,
    string HairMakeupDirection);

public sealed record StylePhotographyLock(
    bool Enabled,
    string? RepresentativePhotoId,
    string PhotographyText,
    bool SameForBatch);

public sealed record StyleAccessoryPolicy(
    bool Enabled,
    IReadOnlyDictionary<string, string> ItemPolicy,
    IReadOnlyList<string> SelectedAccessoryIds,
    IReadOnlyList<string> Rules);

public sealed record StyleContentIsolation(
    bool Enabled,
    bool NoReferenceText,
    bool NoReferenceLogos,
    bool NoReferenceLayout,
    bool NoReferenceIdentity,
    bool MaskReferencePeople,
    IReadOnlyList<string> Rules);
