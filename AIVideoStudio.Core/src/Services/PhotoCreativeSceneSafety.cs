/*
 * Checks a creative shot's model-written prose against the scene observed for its source and
 * throws `PhotoCreativeValidator.Invalid` on the first mismatch. `Validate` first compares copied
 * lighting and background strings exactly. It then checks the wearing wording and finally scans
 * the combined prose fields. `CheckProse` and `RemoveProhibitions` are shared entry points.
 * Negated clauses are stripped before each check, so text such as "no trees" never counts as a
 * claim.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
/// <summary>Validates what creative model prose claims about preserved scenes; fixed prompt-policy text is excluded.</summary>
public static class PhotoCreativeSceneSafety
{
    public static void Validate(PhotoCreativeShot shot, ModelPhotoGenerationSpec spec)
    {
        // The scene is a JSON element; `GetProperty` throws if `lighting` or `background` is
        // absent.
        var scene = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
        var light = scene.GetProperty("lighting").GetString()!;
        var background = scene.GetProperty("background").GetString()!;
        // The comparison is ordinal and exact, so a single changed space or letter in copied
        // lighting is rejected.
        if (!shot.Relight && shot.Lighting != light)
            throw PhotoCreativeValidator.Invalid("Preserved Lighting must copy the observed scene exactly.");
        if (shot.SetChange == PhotoSetMode.Preserve && shot.SetDescription != background)
            throw PhotoCreativeValidator.Invalid("Preserved SetDescription must copy the observed background exactly.");
        // Only older output contracts ban alternatives. For example, "look left or right" is
        // rejected, but "never left or right" is removed before matching.
        if (spec.CreativeOutputContractVersion < 5 &&
            Regex.IsMatch(RemoveProhibitions($"{shot.Pose}. {shot.Gaze}. {shot.Expression}"), @"\b(?:either|or)\b", RegexOptions.IgnoreCase))
            throw PhotoCreativeValidator.Invalid("Pose, gaze and expression must specify one definite performance, not alternatives.");
        ValidateWearingProse(shot, spec, shot.Pose + ". " + shot.AccessoryAction);
        // Joining with ". " ends each prohibition clause at a field boundary, so a negation in one
        // field cannot swallow the next field.
        var text = RemoveProhibitions(string.Join(". ",
            [shot.Purpose, shot.NarrativeBeat, shot.Pose, shot.Gaze, shot.Expression, shot.Framing,
             shot.Camera, shot.Composition, shot.AccessoryAction]));
        CheckProse(text, light, background, shot.Relight, shot.SetChange);
    }
    internal static void ValidateWearingProse(PhotoCreativeShot shot, ModelPhotoGenerationSpec spec, string prose)
    {
        // The wearing check is skipped only under supported adjustment where some directive on a
        // used source matches evidence with an allowed state. That state must differ from the
        // original, unless the styling policy applies.
        if (!(spec.CreativeOptions.Wearing is PhotoWearingMode.AdjustSupported &&
            shot.Wearing.Any(d => shot.SourceIndices.Contains(d.Source) && spec.WearingEvidence.Any(e =>
                e.Source == d.Source && e.Part == d.Part && e.AllowedStates.Contains(d.State, StringComparer.Ordinal) &&
                (e.Original != d.State || PhotoShootStylingPolicy.Applies(spec))))))
        {
            var text = RemoveProhibitions(prose);
            // For open, zipped jacket or coat evidence on garment or outfit assets the shot uses,
            // statements that the garment stays unzipped are neutralised. Otherwise "jacket
            // remains unzipped" would match the `unzip` pattern below.
            if (spec.CreativeOutputContractVersion >= 5)
                foreach (var garment in new[] { "jacket", "coat" })
                    if (spec.WearingEvidence.Any(e => e.Original == "open" && e.Source >= 0 && e.Source < spec.Assets.Count &&
                        shot.SourceIndices.Contains(e.Source) && spec.Assets[e.Source].Role is "garment" or "outfit" &&
                        Regex.IsMatch(e.Part, $@"(?:^|[_ -]){garment}(?:[_ -]|$)", RegexOptions.IgnoreCase) &&
                        e.Part.Contains("zip", StringComparison.OrdinalIgnoreCase)))
                    {
                        text = Regex.Replace(text, $@"\b{garment}\s+(?:remains?|stays?)\s+unzipped\b",
                            "preserved original closure state", RegexOptions.IgnoreCase);
                        text = Regex.Replace(text, $@"\b(?:keep|leave)\s+(?:(?:the|original|current)\s+){{0,2}}{garment}\s+unzipped\b",
                            "preserved original closure state", RegexOptions.IgnoreCase);
                    }
            // Version 5 needs the verb directly followed by up to three determiners and a fastener
            // or garment noun. The older pattern allows 65 non-terminator characters in between
            // and also catches adjust, touch, pull and collar.
            var forbidden = spec.CreativeOutputContractVersion >= 5
                ? @"\b(?:unzip\w*|unbutton\w*)\b|\bzip(?:ping)?\s+(?:up|down)\b|\b(?:open\w*|clos\w*|fasten\w*|" +
                  @"unfasten\w*|zip(?:ping)?)\s+(?:(?:the|her|his|its|original|current|front)\s+){0,3}" +
                  @"(?:zipper|zip|button\w*|closure\w*|jacket|coat|placket)\b"
                : @"\b(?:unzip\w*|unbutton\w*)\b|\bzip(?:ping)?\s+(?:up|down)\b|\b(?:adjust\w*|touch\w*|pull\w*|open\w*|" +
                  @"clos\w*|fasten\w*|unfasten\w*|zip\w*)\b[^.!?;]{0,65}\b(?:zipper|zip|button\w*|closure\w*|collar)\b";
            if (Regex.IsMatch(text, forbidden, RegexOptions.IgnoreCase))
                throw PhotoCreativeValidator.Invalid(
                    spec.CreativeOutputContractVersion >= 5
                        ? "Wearing changes require explicit evidence-backed permission."
                        : "Preserve wearing requires a non-contact action clear of fasteners; zipper/collar manipulation is unsupported.");
        }
    }
    public static void CheckProse(string prose, string light, string background, bool relight,
        PhotoSetMode set, bool allowStudioStyle = false)
    {
        var checkedProse = RemoveProhibitions(prose);
        if (allowStudioStyle)
        {
            // "studio sequence" and "studio aesthetic" describe style, not place, so the word is
            // dropped there.
            checkedProse = Regex.Replace(checkedProse, @"\bstudio\s+(?=sequence\b|aesthetic\b)",
                "", RegexOptions.IgnoreCase);
            // A neutral backdrop may satisfy the studio style.
            // Only a creative model claiming to relocate the
            // subject into a studio is prohibited.
            if (Regex.IsMatch(background,
                    @"\b(?:plain|uniform|solid)\s+(?:white|off[- ]white|light[- ]gr[ae]y)\s+back(?:ground|drop)\b",
                    RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(checkedProse,
                    @"\b(?:mov\w*|relocat\w*|transport\w*|plac\w*|replac\w*|chang\w*|switch\w*|"
                    + @"creat\w*|build\w*|add\w*|enter\w*|into|new|another|different)\b[^.!?;]{0,100}"
                    + @"\bstudio\b",
                    RegexOptions.IgnoreCase))
                checkedProse = Regex.Replace(checkedProse,
                    @"\bstudio\s+(?=space\b|backdrop\b|background\b|photography\b)", "",
                    RegexOptions.IgnoreCase);
        }
        // With a preserved set, each listed element named in the prose must also appear in the
        // background. For example, prose mentioning "trees" against "plain white backdrop" throws.
        foreach (var p in new[] { @"\btree\s*line\b", @"\btrees?\b", @"\bforest\b", @"\bstudio\b", @"\bchair\b", @"\bbuilding\w*\b" })
            if (set == PhotoSetMode.Preserve && Regex.IsMatch(checkedProse, p, RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(background, p, RegexOptions.IgnoreCase))
                throw PhotoCreativeValidator.Invalid("Unobserved scene element in preserved-scene prose: " + p);
        foreach (var p in new[] { @"\brim[- ]?light\w*\b", @"\bbacklight\w*\b", @"\bspotlight\w*\b", @"\bstudio light\w*\b" })
            if (!relight && Regex.IsMatch(RemoveProhibitions(prose), p, RegexOptions.IgnoreCase) && !Regex.IsMatch(light, p, RegexOptions.IgnoreCase))
                throw PhotoCreativeValidator.Invalid("Unobserved lighting in preserved-light prose: " + p);
    }
    /// <summary>
    /// Removes each negation word up to the next sentence mark, comma, or "but", "then" or
    /// "however". For example, "no trees, but a chair" becomes ", but a chair".
    /// </summary>
    internal static string RemoveProhibitions(string text) =>
        Regex.Replace(text, @"\b(?:do not|never|avoid|without|no|not|rather than|instead of)\b(?:(?!\b(?:but|then|however)\b)[^.!?;,])*", "", RegexOptions.IgnoreCase);
}
