using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
/// <summary>
/// Plans a supplier-photo set as a sequence of related fashion visits instead of
/// repeating one body vocabulary over and over.
/// The family names intentionally mirror the accepted reference batch: standing detail
/// changes, an over-the-shoulder look and one natural walk per visit.
/// </summary>
public static class BatchActionPlan
{
    static readonly string[] StandingFamilies =
    [
        "weight shift with cuff, collar or strap adjustments",
        "torso twist while handling the bag or strap",
        "over-the-shoulder look with a small weight shift"
    ];
    public static string SupportFor(int shotIndex, int shotCount)
    {
        // A single-shot set is always standing; otherwise shot 1 walks, and sets of five or more
        // also end on a walk.
        if (shotCount < 2) { return "standing"; }
        if (shotIndex == 1) { return "walking"; }
        if (shotCount >= 5 && shotIndex == shotCount - 1) { return "walking"; }
        // Every third shot (indexes 2, 5, 8) becomes a weight-shift stand unless a walking rule
        // took it.
        return shotIndex % 3 == 2 ? "standing with weight shift" : "standing";
    }
    public static string FamilyFor(int shotIndex, string support) =>
        !support.StartsWith("walking", StringComparison.OrdinalIgnoreCase)
            ? StandingFamilies[Math.Abs(shotIndex) % StandingFamilies.Length]
            : "walking with garment movement";

    public static ActionDirection WithSupport(ActionDirection action, string support)
    {
        // Every result is marked style-derived with no source photo, so it never points back at a
        // single real photo.
        if (CategoryOf(support) != "walk") { return action with { DerivedFromStyle = true, SourcePhotoId = null }; }
        return action with {
            Label = action.Label + "_walk", StanceWeight = "weight moving onto the front leg", LegLine = "one leg stepping forward with a visible weight transfer",
            Torso = "torso upright with forward momentum", DerivedFromStyle = true, SourcePhotoId = null };
    }

    /// <summary>Stable family used by the producer when ordinary real photos are unavailable.</summary>
    public static string CategoryOf(string support) => support switch
    {
        var value when value.StartsWith("walking", StringComparison.OrdinalIgnoreCase) => "walk",
        var value when value.StartsWith("seated", StringComparison.OrdinalIgnoreCase) => "seated",
        var value when value.StartsWith("lean", StringComparison.OrdinalIgnoreCase) => "lean",
        var value when value.StartsWith("crouch", StringComparison.OrdinalIgnoreCase) => "crouch",
        _ => "stand"
    };
}
