/*
 * Immutable set of on/off switches; each has a default, so callers name only the ones they change.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Twelve flags default to true, while IncludeBoardLayout and IncludePosePlan default to false.
/// </summary>
public sealed record StyleLookOptions(
    bool LockProduct = true,
    bool LockSilhouette = true,
    bool UseLookPlan = true,
    bool LockIdentityGrooming = true,
    bool LockPhotography = true,
    bool IsolateReferenceContent = true,
    bool IncludeAccessoryPolicy = true,
    bool AllowAutomaticIdentity = true,
    bool IncludePerformancePolicy = true,
    bool IncludeColorPolicy = true,
    bool IncludeBoardLayout = false,
    bool IncludePosePlan = false,
    bool AllowGeneratedCompanions = true,
    bool IncludeBodyPolicy = true);
