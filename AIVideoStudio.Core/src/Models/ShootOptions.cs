/*
 * Immutable set of boolean switches for a shoot; every parameter is optional, so callers set only
 * the flags they need.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Only IncludeBoardLayout, IncludePosePlan and RequireDirection default to false; all other flags
/// default to true.
/// </summary>
public sealed record ShootOptions(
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
    bool IncludeBodyPolicy = true,
    bool RequireDirection = false);
