namespace AIVideoStudio.Core.Models;

/// <summary>
/// A human review that attaches to ONE request's exact image-to-image artifact.
/// </summary>
/// <param name="RequestHash">The full request hash of the artifact this review attaches to.</param>
/// <param name="InputFingerprint">Fingerprint of the request inputs outside the executable chain,
/// such as the customer's product/style photo paths and uploaded provider-file URIs.</param>
/// <param name="StyleFingerprint">The style-control and governance contract in force.</param>
/// <param name="SourceHashes">The content hashes of `SourceIndices`, as the candidate had them.</param>
/// <param name="OutputHash">SHA-256 of the rendered file this review judged.</param>
public sealed record PhotoVisualReview(
    int Index,
    string RequestHash,
    string InputFingerprint,
    string StyleFingerprint,
    List<int> SourceIndices,
    List<string> SourceHashes,
    string OutputPath,
    string OutputHash,
    string Status,
    List<PhotoVisualAssessment> Assessments);

/// <summary>
/// One named human judgement.
/// </summary>
/// <param name="Checks">The named checks, such as `productIdentity`, `colour`, `silhouette`
/// or `background`.</param>
public sealed record PhotoVisualAssessment(
    string Reviewer,
    string Notes,
    Dictionary<string, string> Checks,
    DateTimeOffset RecordedAtUtc);
