namespace AIVideoStudio.Core.Models;

using AIVideoStudio.Core.Services;

/// <summary>
/// Immutable record whose value equality covers every listed component; ActionReferences is the
/// only optional component and defaults to null, so consumers must handle its absence.
/// </summary>
public sealed record ShootContract(
    int Version,
    CreativeDirectionKind DirectionKind,
    string DirectionId,
    string DirectionName,
    bool IsStyleAuthoritative,
    bool IsTemporaryDirection,
    bool IsAvailable,
    DateTimeOffset? DirectionExpiresAt,
    IReadOnlyList<ShootReferenceImage> References,
    string RepresentativePhotoId,
    StylePhotoBrief Brief,
    ShootOptions Options,
    ShootPerformancePolicy Performance,
    TargetLock Target,
    SilhouetteLock Silhouette,
    ColorPolicy ColorPolicy,
    ShootPlanSection LookPlan,
    IdentityGrooming Identity,
    ShootBody Body,
    PhotographyLock Photography,
    IReadOnlyList<ShootSourceBinding> SourceBindings,
    AccessoryPolicy Accessories,
    ContentIsolation ContentIsolation,
    ShootValidation Validation,
    IReadOnlyList<string> Warnings,
    string ContractHash,
    IReadOnlyList<ShootActionReference>? ActionReferences = null)
{
    /// <summary>
    /// Delegates to Validation and holds no separate flag, so whether the contract can render
    /// depends entirely on the ShootValidation it carries.
    /// </summary>
    public bool CanRender => Validation.CanRender;
}

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch these
/// failures.
/// </summary>
public sealed class ShootContractException : InvalidOperationException
{
    /// <summary>
    /// Set once by the constructor and kept apart from the message text.
    /// </summary>
    public string Code { get; }

    public ShootContractException(string code, string message)
        : base(message)
    {
        Code = code;
    }
}
