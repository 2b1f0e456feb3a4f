/*
 * Models a portrait generation job as an immutable record whose computed properties read the
 * Status and Stage strings to tell whether the job is still running and whether its digital-human
 * body stage may start or be retried.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record ModelPortraitJob(
    string JobId,
    string ModelId,
    string IdentityMode,
    bool PortraitAuthorized,
    string Status = "UNKNOWN",
    string? Error = null,
    ModelPortraitResult? Result = null,
    bool Saved = false,
    string Name = "",
    string Gender = "FEMALE",
    bool SaveAttempted = false,
    string AppearancePrompt = "",
    DigitalHumanSpec? DigitalHuman = null,
    ModelPortraitResult? HeadResult = null,
    string? Stage = null,
    string? BodyRetryRequestId = null,
    bool BodyRetryPending = false,
    bool BodyOnly = false,
    long CreatedAt = 0,
    long UpdatedAt = 0,
    string? SourcePath = null)
{
    /// <summary>
    /// A pending body retry keeps the job pending even when Status is FAILED; any other Status
    /// counts as settled.
    /// </summary>
    public bool IsPending => BodyRetryPending || Status is "UNKNOWN" or "QUEUED" or "GENERATING";
    public string? Profile => DigitalHuman is null ? null : "digital-human-v1";
    public bool IsDigitalHuman => DigitalHuman is not null;
    public bool CanStartDigitalHumanBody =>
        IsDigitalHuman && Status == "AWAITING_BODY" && Stage == "body" && HeadResult is not null && !BodyRetryPending;
    /// <summary>
    /// Differs from the start check only by requiring FAILED instead of AWAITING_BODY.
    /// </summary>
    public bool CanRetryDigitalHumanBody =>
        IsDigitalHuman && Status == "FAILED" && Stage == "body" && HeadResult is not null && !BodyRetryPending;
}
