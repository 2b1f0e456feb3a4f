namespace AIVideoStudio.Core.Services;

public static class ShootReferencePolicy
{
    /// <summary>
    /// The lower-body composition reference is added only when the target is not a locked complete
    /// ensemble, the effective scope is not LOWER, a companion preview does not already cover the
    /// lower region, and a full-body style image is available.
    /// </summary>
    public static bool IncludeLowerBodyReference(
        bool completeOutfitTarget,
        string effectiveScope,
        string fullBodyStylePath,
        bool companionCoversLower = false)
    {
        // A null or whitespace style path always excludes the reference, whatever the other flags
        // say.
        return !completeOutfitTarget &&
               !string.Equals(effectiveScope, "LOWER", StringComparison.OrdinalIgnoreCase) &&
               !companionCoversLower &&
               !string.IsNullOrWhiteSpace(fullBodyStylePath);
    }

    /// <summary>
    /// The identity flag is accepted but never read; the result depends only on whether any
    /// references exist.
    /// </summary>
    public static bool ShouldRunStyleMovement(bool hasIdentityLook, bool hasReferences) =>
        hasReferences;
}
