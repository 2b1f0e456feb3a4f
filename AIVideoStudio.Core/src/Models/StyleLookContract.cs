/*
 * Immutable records hold a style look contract: source state, reference images, a set of policy
 * and lock sections, a validation result, warnings and a hash string. The contract's render flag
 * is read from its validation record. A separate exception pairs a code string with its message.
 */
namespace AIVideoStudio.Core.Models;

public sealed record StyleLookContract(
    int Version,
    string SourceId,
    bool IsTemporaryStyle,
    bool IsAvailable,
    DateTimeOffset? StyleExpiresAt,
    IReadOnlyList<StyleLookReferenceImage> References,
    string? RepresentativePhotoId,
    AIVideoStudio.Core.Services.StylePhotoBrief Brief,
    StyleLookOptions Options,
    StyleLookPerformancePolicy Performance,
    StyleTargetLock Target,
    StyleSilhouetteLock Silhouette,
    StyleColorPolicy ColorPolicy,
    StyleLookPlanSection LookPlan,
    StyleIdentityGrooming Identity,
    StyleLookBody Body,
    StylePhotographyLock Photography,
    IReadOnlyList<StyleLookSourceBinding> SourceBindings,
    StyleAccessoryPolicy Accessories,
    StyleContentIsolation ContentIsolation,
    StyleValidation Validation,
    IReadOnlyList<string> Warnings,
    string ContractHash)
{
    /// <summary>
    /// Reads straight through to Validation, so this flag and Validation.CanRender cannot disagree.
    /// </summary>
    public bool CanRender => Validation.CanRender;
}

public sealed record StyleValidation(
    bool CanRender,
    bool TargetVisibleRequired,
    bool SilhouetteCompleteRequired,
    bool IdentityGroomingRequired,
    bool NoAdditionalUpperBody,
    bool SameGroomingInBatch,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Deriving from InvalidOperationException lets handlers for that type catch this one too.
/// </summary>
public sealed class StyleLookContractException : InvalidOperationException
{
    public StyleLookContractException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Set only in the constructor, so callers can branch on Code instead of parsing the message.
    /// </summary>
    public string Code { get; }
}
