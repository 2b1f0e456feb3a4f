/*
 * Records a candidate body reference photo and the result of choosing one; HasCandidate reports
 * whether any candidate was chosen.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// When omitted, Confidence defaults to 0.5 and Source to ReferencePhoto.
/// </summary>
public sealed record BodyReferenceCandidate(
    string PhotoId,
    string Sha256,
    bool ContainsPerson,
    bool FullBody,
    bool FeetVisible,
    bool HeadAndShouldersVisible,
    double Confidence = 0.5,
    string? Notes = null,
    BodyReferenceSource Source = BodyReferenceSource.ReferencePhoto);

public sealed record BodyReferenceSelection(
    BodyReferenceKind Kind,
    BodyReferenceCandidate? Candidate,
    bool CanMeasureHeadCount,
    double Confidence,
    string Reason)
{
    public bool HasCandidate => Candidate is not null;
}
