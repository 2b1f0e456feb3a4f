/*
 * Decides whether a style-shoot request can run by collecting short codes into two lists: blocking
 * reasons, which make CanShoot false, and warnings, which do not. The caller supplies presence
 * flags for identity, background and target, plus an optional outfit resolution. The method only
 * reads the request and never changes it.
 */
using System.Linq;

namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// CanShoot is true exactly when BlockingReasons is empty; warnings never affect it.
/// </summary>
public sealed record StyleShootV2Readiness(
    bool CanShoot,
    IReadOnlyList<string> BlockingReasons,
    IReadOnlyList<string> Warnings);

public static class StyleShootV2ReadinessEvaluator
{
    public static StyleShootV2Readiness Evaluate(
        StyleShootV2Request request,
        bool hasIdentity,
        bool hasBackground,
        StyleShootV2OutfitResolution? outfit,
        bool hasTarget = true)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();
        // Random identity mode needs no supplied identity, but it does need a non-blank
        // RandomIdentityProfile.
        var randomIdentity = request.IdentityMode == StyleShootV2IdentityMode.Random;
        if (!hasIdentity && !randomIdentity) blockers.Add("identity_missing");
        if (randomIdentity && string.IsNullOrWhiteSpace(request.RandomIdentityProfile)) blockers.Add("random_identity_profile_missing");
        if (!hasBackground) blockers.Add("background_missing");
        if (!hasTarget) blockers.Add("target_missing");
        // Count must be between 1 and 10 inclusive, so 0 or 11 blocks the shoot.
        if (request.Count is < 1 or > 10) blockers.Add("count_out_of_range");
        // A null line counts as empty and blocks, while " b " normalises to "B" and passes.
        var normalizedLine = (request.Line ?? "").Trim().ToUpperInvariant();
        if (normalizedLine is not ("A" or "B" or "C")) blockers.Add("line_unsupported");
        var completeTarget = request.TargetMode is StyleShootV2TargetMode.CompleteOutfit
            or StyleShootV2TargetMode.LookBoard
            or StyleShootV2TargetMode.WhiteBoard;
        // Outfit resolution only matters when the target is a single worn item; CompleteOutfit, LookBoard
        // and WhiteBoard targets skip the role and outfit checks entirely.
        if (!completeTarget)
        {
            if (TargetWearingRole.Normalize(request.TargetRole) == "UNKNOWN")
                blockers.Add("target_role_unknown");
            if (outfit is null || !outfit.Ready)
                blockers.Add("outfit_incomplete" + (outfit?.MissingRoles is { Count: > 0 } missingRoles ? ":" + string.Join(",", missingRoles) : ""));
            else
            {
                if (outfit.NeedsReview) warnings.Add("outfit_match_low_confidence");
                if (outfit.UsedPublicFill) warnings.Add("public_companions_used");
            }
        }
        if (request.IdentityMode == StyleShootV2IdentityMode.OutfitPerson && completeTarget)
            warnings.Add("identity_from_outfit_on_complete_target");
        if (request.BackgroundSource == StyleShootV2BackgroundSource.Photography)
            warnings.Add("background_from_photography_needs_person_free_plate");
        // A blank aspect ratio or resolution only warns; it never blocks.
        if (string.IsNullOrWhiteSpace(request.AspectRatio)) warnings.Add("aspect_ratio_missing");
        if (string.IsNullOrWhiteSpace(request.Resolution)) warnings.Add("resolution_missing");
        return new StyleShootV2Readiness(blockers.Count == 0, blockers, warnings);
    }
}
