/*
 * Rejects plan and shot prose that introduces items, moving snow, wearing states or framing that
 * the selected product and scene do not support, throwing PhotoCreativeValidator.Invalid's
 * exception on the first violation. Validate gathers the brief's role and director prose into one
 * text and runs the item and rear-evidence checks on it. From contract version 6 it adds per-shot
 * wearing and scene-prose checks, and it ends by running the snow check and ValidateShot for every
 * shot. ValidateShot can also run alone: it binds the accessory action to its interaction choice,
 * then checks the shot's prose, its StyleApplication text under style version 1, and its framing
 * below contract version 5. Scene data always comes from PhotoCreativeReferenceSelector.Scene
 * using the shot's SceneSource.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Shared execution-authority contracts. Scene lighting remains the only prose
/// authority; item, composition and bounded wearing/styling semantics are checked
/// here independently of the model's graph-specific schema shell.
/// </summary>
public static class PhotoCreativeExecutionAuthority
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Each item pattern is matched against the prose and compared with an authority text, and a
    /// hit in the prose with no matching hit in the authority throws.
    /// </summary>
    const string Backpack = @"\b(?:backpacks?|rucksacks?|knapsacks?)\b";
    const string PrintedLower = @"\b(?:leopard[- ]print|patterned|printed)\b[^.!?;]{0,24}\b(?:pants|trousers|bottoms|lower garments)\b";
    /// <summary>
    /// Only moving snow or a snowstorm matches, so 'snow-covered ground' passes.
    /// </summary>
    const string SnowEffect = @"\b(?:flying|swirling|falling)\s+snow\b|\bsnowstorm\b";

    public static void Validate(PhotoCreativePlan plan, ModelPhotoGenerationSpec spec)
    {
        // Below contract version 6 the wardrobe brief must be this exact sentence, and from
        // version 6 it is checked instead by the communication block below.
        if (spec.CreativeOutputContractVersion < 6 &&
            plan.Brief.Wardrobe != "Preserve the current product design, colors, prints and supplied layers; use only explicitly authorized, evidence-backed wearing states.")
            throw PhotoCreativeValidator.Invalid("Wardrobe preservation is a program-owned contract.");
        var direction = plan.Brief.Director;
        // Wardrobe is left out here and joins only the rear-evidence text and the version 6
        // communication text.
        var text = string.Join(". ",
            new[] { plan.Brief.Goal, plan.Brief.Aesthetic, plan.Brief.Photographer, plan.Brief.Stylist,
                direction.Theme, direction.Concept, direction.SceneRelationship }
                .Concat(plan.Brief.Adaptations).Concat(direction.Sequence)
                .Concat(direction.SceneAnchors.Select(a => a.NarrativeUse)));
        CheckItems(text, spec);
        if (spec.StyleExecutionVersion == 1)
            PhotoStyleExecution.ValidateRearEvidence(text + ". " + plan.Brief.Wardrobe, spec);
        if (spec.CreativeOutputContractVersion >= 6)
        {
            // These roles are item-checked once and then checked per shot, because the snow,
            // wearing and scene-prose rules depend on that shot's scene, relight and set-change
            // values.
            var communication = string.Join(". ", plan.Brief.Photographer,
                plan.Brief.Wardrobe, plan.Brief.Stylist);
            CheckItems(communication, spec);
            foreach (var shot in plan.Shots)
            {
                CheckSnow(communication, shot, spec);
                var sceneForRules = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
                PhotoCreativeSceneSafety.ValidateWearingProse(shot, spec, communication);
                PhotoCreativeSceneSafety.CheckProse(communication,
                    sceneForRules.GetProperty("lighting").GetString()!,
                    sceneForRules.GetProperty("background").GetString()!, shot.Relight, shot.SetChange);
            }
        }
        if (spec.CreativeOutputContractVersion < 5 || spec.StyleExecutionVersion == 1)
        {
            // If any assignment targets something other than the camera, 'eye contact' or 'direct
            // gaze' wording in the Photographer or Stylist text throws.
            if (direction.ShotAssignments.Any(a => a.GazeDecision.Target != PhotoCreativeGazeTarget.Camera) &&
                Regex.IsMatch(PhotoCreativeSceneSafety.RemoveProhibitions(plan.Brief.Photographer + ". " + plan.Brief.Stylist),
                    @"\beye contact\b|\bdirect gaze\b", Options))
                throw PhotoCreativeValidator.Invalid("Global role prose cannot replace per-shot director gaze targets.");
        }
        // Snow is checked per shot because shots may use different scenes and set modes.
        foreach (var shot in plan.Shots)
        {
            CheckSnow(text, shot, spec);
            ValidateShot(shot, spec);
        }
    }

    public static void ValidateShot(PhotoCreativeShot shot, ModelPhotoGenerationSpec spec)
    {
        // AccessoryAction must equal the text derived from AccessoryInteraction, so the free text
        // cannot diverge from the structured choice.
        if (shot.AccessoryAction != PhotoCreativeProposalCompiler.AccessoryText(shot.AccessoryInteraction))
            throw PhotoCreativeValidator.Invalid("Accessory execution must be bound from the original-item interaction choice.");
        var prose = string.Join(". ", shot.Purpose, shot.NarrativeBeat, shot.Pose, shot.Expression,
            shot.Framing, shot.Camera, shot.Composition, shot.AccessoryPlan);
        // The same styling-policy condition both adds the wearing plan to the prose and enables
        // the wearing and scene-prose checks below.
        if (PhotoShootStylingPolicy.Applies(spec))
            prose += ". " + shot.WearingPlan.Decision + ". " + shot.WearingPlan.Reason;
        CheckItems(prose, spec); CheckSnow(prose, shot, spec);
        if (PhotoShootStylingPolicy.Applies(spec))
        {
            var sceneForRules = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
            PhotoCreativeSceneSafety.ValidateWearingProse(shot, spec, prose);
            PhotoCreativeSceneSafety.CheckProse(prose,
                sceneForRules.GetProperty("lighting").GetString()!,
                sceneForRules.GetProperty("background").GetString()!, shot.Relight, shot.SetChange);
        }
        // StyleApplication is dereferenced with the ! operator, so a null value throws
        // NullReferenceException here. Its three decisions are joined as 'decision reason' pairs
        // and run through the same item, snow, wearing and scene checks.
        if (spec.StyleExecutionVersion == 1)
        {
            var sceneForLighting = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource)
                .GetProperty("lighting").GetString()!;
            PhotoStyleExecution.ValidateLighting(sceneForLighting);
            var application = shot.StyleApplication!;
            var v5Text = string.Join(". ", new[] { application.Photographer, application.Wardrobe, application.Performance }
                .Select(d => d.Decision + " " + d.Reason));
            CheckItems(v5Text, spec); CheckSnow(v5Text, shot, spec);
            PhotoCreativeSceneSafety.ValidateWearingProse(shot, spec, v5Text);
            var sceneForRules = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
            PhotoCreativeSceneSafety.CheckProse(v5Text,
                sceneForRules.GetProperty("lighting").GetString()!,
                sceneForRules.GetProperty("background").GetString()!, shot.Relight, shot.SetChange);
            PhotoStyleExecution.ValidateRearEvidence(prose + ". " + v5Text, spec);
        }
        if (spec.CreativeOutputContractVersion < 5) CheckFraming(shot);
    }

    static void CheckFraming(PhotoCreativeShot shot)
    {
        var text = PhotoCreativeSceneSafety.RemoveProhibitions(shot.Framing);
        // A close scale with framing that reaches the thighs, knees or feet, or that says full
        // body or head-to-toe, throws. For example, 'crop from chest down to mid-thigh' throws.
        if (shot.FramingScale == "close" && Regex.IsMatch(text,
                @"\b(?:to|through|down to)\s+(?:(?:the|her|his)\s+)?(?:mid[- ]?)?(?:thighs?|knees?|toes?|feet|ankles?)\b|\bfull[- ]body\b|\bhead[- ]to[- ]toe\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw PhotoCreativeValidator.Invalid("Close framing must describe a localized crop, not extend to thighs or the full body.");
        // At any scale, a crop that excludes the face needs an Expression stating that the face is
        // not visible or is out of frame.
        if (Regex.IsMatch(text, @"\bbelow (?:the )?shoulders\b|\bneck[- ]down\b|\b(?:exclud\w*|omit\w*|crop\w* out) (?:the )?face\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && !Regex.IsMatch(shot.Expression,
                @"\b(?:not visible|not shown|out of frame|outside the crop)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw PhotoCreativeValidator.Invalid("A crop excluding the face cannot request a visible facial expression.");
    }

    static void CheckSnow(string text, PhotoCreativeShot shot, ModelPhotoGenerationSpec spec)
    {
        var scene = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
        // Redesigned sets may add snow. Otherwise snow wording passes only if the scene's raw
        // JSON, in any field, also mentions moving snow or a snowstorm.
        if (shot.SetChange != PhotoSetMode.Redesign &&
            Regex.IsMatch(PhotoCreativeSceneSafety.RemoveProhibitions(text), SnowEffect, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
            !Regex.IsMatch(scene.GetRawText(), SnowEffect, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw PhotoCreativeValidator.Invalid("Unobserved flying/falling snow cannot be added to a preserved scene.");
    }

    static void CheckItems(string prose, ModelPhotoGenerationSpec spec)
    {
        var text = PhotoCreativeSceneSafety.RemoveProhibitions(prose);
        // When the accessory source is not Restyle and the styling policy does not apply, prose
        // may not narrow or remove the selected accessories.
        if (spec.AccessorySource != ModelPhotoAccessorySource.Restyle &&
            !PhotoShootStylingPolicy.Applies(spec))
        {
            // Each sentence is judged alone, so 'keep only the hat' throws unless that same
            // sentence says visible, in frame or inside the crop.
            foreach (var sentence in Regex.Split(text, @"[.!?;]"))
                if (Regex.IsMatch(sentence,
                        @"\b(?:retain\w*|keep|kept|preserv\w*|leave|left)\s+only\b[^.!?;]{0,90}\b(?:hats?|beanies?|caps?|bags?|accessories|backpacks?)\b", Options) &&
                    !Regex.IsMatch(sentence, @"\b(?:visible|in frame|inside the crop)\b", Options))
                    throw PhotoCreativeValidator.Invalid("Preserved accessories cannot be reduced to a hat or another selected subset.");
            // For example, 'remove the original bag' throws: a removal verb, then original,
            // current or selected within 65 characters, then an accessory word within 35 more.
            if (Regex.IsMatch(text,
                    @"\b(?:remov\w*|discard\w*|omit\w*|eliminat\w*)\b[^.!?;]{0,65}\b(?:original|current|selected)\b[^.!?;]{0,35}\b(?:accessories|bags?|hats?|beanies?|backpacks?|chains?)\b", Options))
                throw PhotoCreativeValidator.Invalid("Removing selected-source accessories requires explicit Restyle authorization.");
        }
        var clothing = PhotoCreativeSceneSafety.RemoveProhibitions(spec.ClothingLock);
        // Under the Reference or Restyle sources backpacks may appear freely, and under any other
        // source the clothing lock must mention one itself.
        if (spec.AccessorySource is not (ModelPhotoAccessorySource.Reference or ModelPhotoAccessorySource.Restyle) &&
            Regex.IsMatch(text, Backpack, Options) && !Regex.IsMatch(clothing, Backpack, Options))
            throw PhotoCreativeValidator.Invalid("Reference backpack is not authorized by the selected current-product accessory source.");
        // Printed or patterned lower garments pass only when the clothing lock describes them too,
        // whatever the accessory source.
        if (Regex.IsMatch(text, PrintedLower, Options) && !Regex.IsMatch(clothing, PrintedLower, Options))
            throw PhotoCreativeValidator.Invalid("Reference patterned/printed lower garments cannot replace current product design.");
    }
}
