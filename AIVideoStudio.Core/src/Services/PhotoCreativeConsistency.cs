/*
 * Checks a photo plan's gaze and lighting prose against each shot's scene data, which it reads
 * through PhotoCreativeReferenceSelector.Scene, and throws the exception built by
 * PhotoCreativeValidator.Invalid at the first mismatch. GazeText turns a gaze decision into the
 * one sentence that a shot's Gaze field must equal. ValidateShot checks a single shot against its
 * frozen director assignment and that sentence, and Validate walks every shot of a plan by
 * position against the director's assignments and sequence. Both rely on CheckGazeProse and
 * CheckLightClaims. The spec's StyleExecutionVersion and CreativeOutputContractVersion decide
 * which checks run, and from contract version 5 on the prose lighting checks are skipped.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Deterministic second authority for the photographer-director contract: every
/// proposal may vary only inside its frozen scene lock. A final no-relight shot
/// preserves its own exact scene; only explicitly relit transitional images may
/// share one lighting opinion.
/// </summary>
public static class PhotoCreativeConsistency
{
    /// <summary>
    /// Validate compares the plan's Brief.Lighting to this sentence by exact string equality when
    /// the reference mode is PerReference and at least one shot is not relit, so any rewording is
    /// rejected.
    /// </summary>
    public const string PerSceneLighting = "Preserve each selected scene's observed lighting.";
    const RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// The bounded gap of characters that are not sentence ends keeps a match inside one sentence,
    /// so 'harsh midday sunlight' matches but 'harsh. Light' does not.
    /// </summary>
    const string HardLight = @"\b(?:hard|harsh|direct)\b[^.!?;]{0,32}\b(?:sunlight|light|lighting)\b|\b(?:deep|hard|sharp)\s+shadows?\b";
    /// <summary>
    /// Here shadows also count as light words, so 'soft shadows' matches this pattern while 'hard
    /// shadows' matches HardLight.
    /// </summary>
    const string SoftLight = @"\b(?:soft|diffused|gentle)\b[^.!?;]{0,24}\b(?:sunlight|light|lighting|shadows?)\b";

    /// <summary>
    /// Returns the canonical gaze sentence and also validates the decision. A null, undefined or
    /// Unspecified target, or a null ElementId, throws. A SceneElement ID must match exactly one
    /// element id in the shot's scene, and zero or duplicate matches throw.
    /// </summary>
    public static string GazeText(PhotoCreativeGazeDecision? decision,
        ModelPhotoGenerationSpec spec, int source)
    {
        if(decision is null || !Enum.IsDefined(decision.Target) || decision.Target == PhotoCreativeGazeTarget.Unspecified
           || decision.ElementId is null)
            throw PhotoCreativeValidator.Invalid("A definite gaze target is required.");
        if(decision.Target == PhotoCreativeGazeTarget.SceneElement)
        {
            var matches = PhotoCreativeReferenceSelector.Scene(spec, source).GetProperty("elements").EnumerateArray()
                .Where(e => e.GetProperty("id").GetString() == decision.ElementId).ToArray();
            if(matches.Length != 1)
                throw PhotoCreativeValidator.Invalid("Scene gaze target must be an observed element of this shot's scene.");
            return "Look toward the observed scene element: " + matches[0].GetProperty("description").GetString();
        }

        // Non-scene targets must carry an empty string because null was already rejected above,
        // and every target other than Camera gets the look-away sentence.
        if(decision.ElementId != "")
            throw PhotoCreativeValidator.Invalid("Camera/off-camera gaze cannot carry a scene element ID.");
        return decision.Target == PhotoCreativeGazeTarget.Camera ? "Look directly at the camera." : "Look away from the camera.";
    }

    public static void ValidateShot(PhotoCreativeShot shot, ModelPhotoGenerationSpec spec)
    {
        var plan = spec.CreativePlan;
        // Index is 1-based into ShotAssignments. An index of 0 or one past the end throws before
        // the indexer runs, so the lookup never goes out of range. The check is skipped when the
        // spec has no CreativePlan.
        if (plan is not null &&
            (shot.Index is < 1 || shot.Index > plan.Brief.Director.ShotAssignments.Count ||
             shot.GazeDecision != plan.Brief.Director.ShotAssignments[shot.Index - 1].GazeDecision))
            throw PhotoCreativeValidator.Invalid("Execution gaze must match the frozen director target.");
        // This requires an exact character match and re-runs GazeText's own target and element
        // checks for the shot's scene.
        if (shot.Gaze != GazeText(shot.GazeDecision, spec, shot.SceneSource))
            throw PhotoCreativeValidator.Invalid("Gaze text must exactly express the bound director gaze target.");
        if (spec.StyleExecutionVersion == 1)
        {
            var performance = shot.StyleApplication?.Performance;
            // string.Join treats the nulls from a missing StyleApplication as empty pieces, so the
            // text still builds.
            var v5Text = string.Join(". ",
                shot.NarrativeBeat, shot.Pose, shot.Expression, performance?.Decision, performance?.Reason);
            CheckGazeProse(v5Text, shot.GazeDecision, spec, shot.SceneSource);
            // CheckGazeProse only forbids camera looks for non-Camera targets, and this covers the
            // reverse case: a Camera target with 'glancing away from the lens' or 'looks
            // off-camera' throws.
            if (shot.GazeDecision.Target == PhotoCreativeGazeTarget.Camera &&
                Regex.IsMatch(PhotoCreativeSceneSafety.RemoveProhibitions(v5Text),
                    @"\b(?:look\w*|gaz\w*|glanc\w*)\s+(?:away\s+from\s+(?:the\s+)?(?:camera|lens|viewer)|off[- ]camera)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw PhotoCreativeValidator.Invalid("Performance gaze contradicts the camera director target.");
        }

        if (spec.CreativeOutputContractVersion >= 5) return;
        CheckGazeProse(shot.NarrativeBeat + ". " + shot.Pose, shot.GazeDecision, spec, shot.SceneSource);

        // Relit shots may change light, so only preserved shots have their prose compared with the
        // observed scene lighting.
        if (shot.Relight) return;
        var scene = shot.SceneSource;
        var observed = PhotoCreativeReferenceSelector.Scene(spec, scene).GetProperty("lighting").GetString()!;
        CheckLightClaims(string.Join(". ", shot.Purpose, shot.NarrativeBeat, shot.Pose,
            shot.Camera, shot.Composition, shot.AccessoryAction), observed);
    }

    /// <summary>
    /// Pairs shot i with ShotAssignments[i] and Director.Sequence[i], so both lists must be at
    /// least as long as Shots or the indexer throws.
    /// </summary>
    public static void Validate(PhotoCreativePlan plan, ModelPhotoGenerationSpec spec)
    {
        for (var i = 0; i < plan.Shots.Count; i++)
        {
            var shot = plan.Shots[i];
            var brief = plan.Brief.Director.ShotAssignments[i].GazeDecision;
            // The result is discarded because this call only validates the director's decision
            // against the shot's scene.
            GazeText(brief, spec, shot.SceneSource);
            if (brief != shot.GazeDecision)
                throw PhotoCreativeValidator.Invalid("Director and execution gaze decisions differ.");
            if (spec.CreativeOutputContractVersion < 5 || spec.StyleExecutionVersion == 1)
                CheckGazeProse(plan.Brief.Director.Sequence[i], brief, spec, shot.SceneSource);
            if (spec.StyleExecutionVersion == 1)
                CheckGazeProse(plan.Brief.Photographer + ". " + plan.Brief.Stylist, brief, spec, shot.SceneSource);
        }
        // A plan whose shots are all relit ends validation here, skipping the lighting rules
        // below.
        var preserved = plan.Shots.Where(s => !s.Relight).ToArray();
        if (preserved.Length == 0) return;
        if (spec.CreativeOptions.Reference == PhotoReferenceMode.PerReference &&
            plan.Brief.Lighting != PerSceneLighting)
        {
            throw PhotoCreativeValidator.Invalid(
                "Overall lighting must defer to each selected scene's lighting contract.");
        }

        if (spec.CreativeOutputContractVersion >= 5)
            return;

        // Color names are rewritten first so they are not read as lighting, e.g. 'light-grey
        // knitwear' becomes 'color knitwear'.
        var suppliedAesthetic = Regex.Replace(plan.Brief.Aesthetic,
            @"\blight[ -](?:blue|green|gray|grey|brown|pink|yellow|purple|orange|red)\b", "color",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Any lighting word in the aesthetic rejects regardless of scene, e.g. 'soft light' or
        // 'dramatic shadows'.
        if (Regex.IsMatch(suppliedAesthetic,
                @"\b(?:sunlight|lighting|shadows?|illuminat\w*|(?:hard|harsh|soft|diffused|directional|rim|back|fill)[ -]light(?:ing)?)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            throw PhotoCreativeValidator.Invalid(
                "Overall aesthetic must describe mood, color and composition; physical lighting belongs to the preserved scene contract.");
        }

        // The same brief text is checked once per preserved shot, so any light claim must agree
        // with every preserved scene's observed lighting.
        foreach (var shot in preserved)
        {
            var scene = shot.SceneSource;
            var observed = PhotoCreativeReferenceSelector.Scene(spec, scene).GetProperty("lighting").GetString()!;
            var director = plan.Brief.Director;
            var informative = string.Join(". ",
                new[] { director.Theme, director.Concept, director.SceneRelationship,
                    plan.Brief.Photographer, plan.Brief.Wardrobe, plan.Brief.Stylist, plan.Brief.SetDesigner,
                    plan.Brief.Lighting }
                .Concat(director.Sequence)
                .Concat(director.SceneAnchors.Select(a => a.NarrativeUse)));
            CheckLightClaims(informative, observed);
            // Adaptations are split after sentence punctuation that is followed by whitespace, and
            // sentences that begin 'Discarded lighting suggestion:' are exempt from the check.
            foreach (var adaptation in plan.Brief.Adaptations)
                foreach (var sentence in Regex.Split(adaptation, @"(?<=[.!?;])\s+"))
                    if (!sentence.StartsWith("Discarded lighting suggestion:", StringComparison.OrdinalIgnoreCase))
                        CheckLightClaims(sentence, observed);
        }
    }

    /// <summary>
    /// Prose may use hard or soft wording only if the observed lighting matches the same pattern,
    /// and prose with neither wording passes. For example, 'harsh sunlight' against an observed
    /// 'overcast, diffused light' throws.
    /// </summary>
    static void CheckLightClaims(string prose, string observed)
    {
        var text = PhotoCreativeSceneSafety.RemoveProhibitions(prose);
        foreach (var pattern in new[] { HardLight, SoftLight })
            if (Regex.IsMatch(text, pattern, MatchOptions) && !Regex.IsMatch(observed, pattern, MatchOptions))
                throw PhotoCreativeValidator.Invalid("Unsupported lighting claim contradicts the observed preserved light.");
    }

    static void CheckGazeProse(string prose, PhotoCreativeGazeDecision decision,
        ModelPhotoGenerationSpec spec, int source)
    {
        var text = PhotoCreativeSceneSafety.RemoveProhibitions(prose);
        // The verb may be followed by up to eight filler words such as 'back over her shoulder'
        // before at, toward or into and the target.
        if (decision.Target != PhotoCreativeGazeTarget.Camera && Regex.IsMatch(text,
                @"\b(?:look\w*|gaz\w*|glanc\w*)(?:\s+(?:back|up|down|left|right|over|her|his|the|shoulder|slightly|directly)){0,8}\s+(?:at|towards?|into)\s+(?:the\s+)?(?:distant\s+)?(?:camera|lens|viewer)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw PhotoCreativeValidator.Invalid("Pose or narrative gaze contradicts the non-camera director target.");
        foreach (var element in PhotoCreativeReferenceSelector.Scene(spec, source)
            .GetProperty("elements").EnumerateArray())
        {
            var id = element.GetProperty("id").GetString()!;
            // The element noun is the last underscore part of its id, and a trailing s becomes
            // optional. For example, 'street_lamps' yields the pattern 'lamps?', which matches
            // 'lamp' or 'lamps'.
            var noun = id.Split('_').Last();
            var singular = noun.EndsWith('s') ? noun[..^1] : noun;
            var object_ = Regex.Escape(singular) + (noun.EndsWith('s') ? "s?" : "");
            // A look at a named element passes only when the decision targets that exact id, so
            // 'gazes toward the distant lamp' with a Camera target throws.
            if (Regex.IsMatch(text, @"\b(?:look\w*|gaz\w*|glanc\w*)(?:\s+(?:back|up|down|left|right|over|her|his|the|shoulder|slightly|directly)){0,8}\s+(?:at|towards?|into)\s+(?:the\s+)?(?:distant\s+)?" + object_ + @"\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                (decision.Target != PhotoCreativeGazeTarget.SceneElement || decision.ElementId != id))
            {
                throw PhotoCreativeValidator.Invalid("Narrative gaze toward an observed scene element contradicts the director target.");
            }
        }
    }
}
