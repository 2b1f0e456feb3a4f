namespace AIVideoStudio.Core.Services;

/// <summary>
/// The identity lines of the look-replacement video prompts: with an identity reference the face
/// and hair come only from @Image1; otherwise @Video1's own person is kept.
/// </summary>
public static class LookIdentityPrompt
{
    public static string Head(bool hasIdentity, bool preserveReferenceIdentity, bool headwear, string extra)
    {
        var text = hasIdentity
            ? "The face, facial features, skin tone and hair come only from @Image1; @Video1 gives only body, pose, motion and camera."
            : preserveReferenceIdentity
                ? "Keep @Video1's own person unchanged: the same face, hair, skin tone and body in every frame."
                : "Keep one consistent person from @Video1 in every frame; never take a face from any other image.";
        if (headwear)
            text += " Where headwear changes, the hairline and hair stay those of the same identity.";
        return string.IsNullOrWhiteSpace(extra) ? text : text + " " + extra.Trim();
    }

    /// <summary>The closing identity reminder, or null when no identity rule applies.</summary>
    public static string? Tail(bool hasIdentity, bool preserveReferenceIdentity) =>
        hasIdentity
            ? "Every frame shows the face and hair of @Image1 and no other face."
            : preserveReferenceIdentity
                ? "Every frame shows @Video1's own person."
                : null;
}
