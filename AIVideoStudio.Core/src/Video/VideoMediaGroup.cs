using System.Collections.Generic;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// One reference image's record for a video clip: its 0-based position in the images
/// handed over for the clip, its file path, its role, and whether it carries a person's
/// identity or a product.
/// </summary>
public sealed record VideoSourceBinding(
    int ImageIndex,
    string Path,
    string Role,
    bool IsIdentity,
    bool IsProduct);

/// <summary>One visible actor's part in a multi-subject shot.</summary>
public sealed record VideoSubjectContract(
    int Slot,
    string Kind,
    string Label,
    IReadOnlyList<int> ImageIndices,
    string? Description = null);

/// <summary>
/// The identity facts the send path has about a prepared video clip.
///
/// <para>The three content fields are the identity description; the two source fields
/// are the provenance tags for the hair and makeup.</para>
/// </summary>
/// <param name="Authority">Which prepared step owns the portrait content.</param>
/// <param name="PortraitImageIndex">The 0-based image index treated as primary.</param>
/// <param name="Evidence">The free-text findings, blank if none.</param>
/// <param name="HairSource">Provenance tag for the hair field.</param>
/// <param name="MakeupSource">Provenance tag for the makeup field.</param>
/// <param name="Face">Facial identity to keep identical. Null when not established.</param>
/// <param name="Hair">Hairstyle and hair colour. Null when not established.</param>
/// <param name="HeadAccessories">Head-worn accessories. Null when not established.</param>
/// <param name="Persons">One entry per visible person, or null.</param>
/// <param name="IdentityDescriptionVersion">
/// The version of the identity description rules the content fields were composed with.
/// Zero is the "not stamped" default.
/// </param>
public sealed record VideoIdentityContract(
    VideoIdentityAuthority Authority,
    int? PortraitImageIndex,
    string? Evidence,
    string? HairSource,
    string? MakeupSource,
    string? Face = null,
    string? Hair = null,
    string? HeadAccessories = null,
    IReadOnlyList<VideoPersonIdentity>? Persons = null,
    int IdentityDescriptionVersion = 0)
{
    /// <summary>
    /// True when any face or hair content was resolved. Null and whitespace count as
    /// unresolved.
    /// </summary>
    public bool HasDescription =>
        !string.IsNullOrWhiteSpace(Face) || !string.IsNullOrWhiteSpace(Hair);

    /// <summary>
    /// The three variables in one line. Empty when nothing was resolved.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        // Each value is trimmed before its label is added, so padding never reaches the summary.
        // The fields always appear in the order face, hair, head accessories.
        if (!string.IsNullOrWhiteSpace(Face)) parts.Add("face: " + Face!.Trim());
        if (!string.IsNullOrWhiteSpace(Hair)) parts.Add("hair: " + Hair!.Trim());
        if (!string.IsNullOrWhiteSpace(HeadAccessories)) parts.Add("head accessories: " + HeadAccessories!.Trim());
        // Only fields with content are joined, so no empty segment or stray separator appears. For
        // example, Face " oval " and HeadAccessories "red cap" give "face: oval; head accessories:
        // red cap".
        return string.Join("; ", parts);
    }
}

/// <summary>One person in a multi-person clip and the reference image that carries them.</summary>
public sealed record VideoPersonIdentity(
    int Person,
    int SourceImageIndex,
    string? Face = null,
    string? Hair = null,
    string? HeadAccessories = null)
{
    /// <summary>
    /// Head accessories alone do not count, so a person with only HeadAccessories set reports false
    /// here while Describe still returns text. Null and whitespace-only fields count as unresolved.
    /// </summary>
    public bool HasDescription =>
        !string.IsNullOrWhiteSpace(Face) || !string.IsNullOrWhiteSpace(Hair);

    /// <summary>
    /// This builds the same one-line summary as the clip-level contract, with the same labels,
    /// order and "; " separator. If nothing is set, it returns an empty string, never null.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Face)) parts.Add("face: " + Face!.Trim());
        if (!string.IsNullOrWhiteSpace(Hair)) parts.Add("hair: " + Hair!.Trim());
        if (!string.IsNullOrWhiteSpace(HeadAccessories)) parts.Add("head accessories: " + HeadAccessories!.Trim());
        // The Person and SourceImageIndex values are left out, so a caller must add them if it
        // needs to tell people apart.
        return string.Join("; ", parts);
    }
}
