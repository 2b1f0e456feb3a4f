namespace AIVideoStudio.Core.Services;

/// <summary>
/// The prompt that turns one style photo into its background plate: the same place, empty, with
/// the people and what they wear removed, seen from the same camera.
/// </summary>
public static class StyleBackgroundPlatePrompt
{
    public static string Build() =>
        "Use the reference photo only for its place. Remove every person, garment, bag, accessory and any text from the scene, "
        + "and fill the area they covered with the surrounding background, so the same place remains empty. "
        + "Keep the camera position, framing, perspective, lighting, colour and time of day exactly as in the reference. "
        + "Realistic photo with natural colour. No people, no mannequins, no text, no logos, no watermark.";
}
