/*
 * Holds a user's chosen scene change for a reference-video job and turns it into prompt text.
 * CreateRecommendationEdit exposes the choice as an editable recommendation, and
 * WithRecommendationEdit returns a validated copy carrying the user's changes. ValidateSource
 * checks before submission that the job still uses the same reference video and background image.
 * Compose first rewrites sentences in the prompt that would keep @Video1's scene. It then builds
 * the injection, optionally through a constraint template, and adds a background plate lock.
 * Finally it either swaps out a SCENE_LOCK section under the SCENE_EDIT marker or appends the
 * injection. Injection calls Validate, so composing an invalid edit throws.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

/// <summary>Explicit, versioned user choice for keeping or changing the reference video scene.</summary>
public sealed class VideoSceneEdit
{
    /// <summary>Hash of the reference video the scene was chosen for.</summary>
    public string VideoHash { get; set; } = "";

    /// <summary>Optional explicit background image replacement.</summary>
    public string BackgroundImagePath { get; set; } = "";
    /// <summary>
    /// When empty, ValidateSource checks only that the background file exists, not that its
    /// contents are unchanged.
    /// </summary>
    public string BackgroundImageHash { get; set; } = "";

    /// <summary>Snapshot the editable configuration for a submitted task.</summary>
    public VideoSceneEdit Snapshot() => JsonSerializer.Deserialize<VideoSceneEdit>(JsonSerializer.Serialize(this))!;

    /// <summary>
    /// Compose returns a prompt unchanged once it contains this marker, which keeps a second call
    /// from injecting again.
    /// </summary>
    public const string SceneEditMarker = "=== SCENE_EDIT ===";
    /// <summary>
    /// Heads a prompt section that ReplaceSceneLock cuts out before the SCENE_EDIT section is
    /// appended.
    /// </summary>
    private const string SceneLockMarker = "=== SCENE_LOCK ===";
    private const string SceneEditAwareLockBody =
        "@Video1 is the sole authority for action, contacts, camera, cuts, timing and motion; preserve them and invent no new choreography. The user explicitly selected a scene change: replace the original scene with the selected target scene and adapt lighting, shadows and perspective to it; this is the only exception to keeping @Video1's background. Customer images still supply no scene or background. Identity, clothing, products and reference numbering remain unchanged; make no other scene, camera or action change.";

    /// <summary>
    /// Validate accepts only "background" or "remake"; Injection and Compose choose their wording
    /// or template by whether this equals "background".
    /// </summary>
    public string Mode { get; set; } = "background";
    public string RecommendationId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string OriginalScene { get; set; } = "";
    public string TargetScene { get; set; } = "";
    public string Adaptation { get; set; } = "";
    public string Action { get; set; } = "";
    public string Script { get; set; } = "";

    /// <summary>
    /// Set to true by WithRecommendationEdit; together with a non-blank Script it makes Injection
    /// use Action instead of Adaptation and append the full plan.
    /// </summary>
    public bool UserEdited { get; set; }
    private bool HasDetailedPlan => UserEdited || !string.IsNullOrWhiteSpace(Script);

    public VideoWorkflowRecommendationEdit CreateRecommendationEdit() => new(
        string.IsNullOrWhiteSpace(RecommendationId) ? "scene-option" : RecommendationId,
        Title,
        string.IsNullOrWhiteSpace(Summary) ? Adaptation : Summary,
        TargetScene,
        string.IsNullOrWhiteSpace(Action) ? Adaptation : Action,
        string.IsNullOrWhiteSpace(Script) ? Injection(this).Replace("@Video1", "the reference video") : Script);

    public VideoSceneEdit WithRecommendationEdit(VideoWorkflowRecommendationEdit edit)
    {
        // The incoming id must equal this edit's effective id, including the "scene-option"
        // fallback, so a plan saved for another recommendation is rejected.
        if (!edit.HasContent || edit.RecommendationId != CreateRecommendationEdit().RecommendationId)
            throw new VideoStudioException("请完整填写当前方案的标题、简介、场景、动作和脚本。", "SceneEditInvalid");
        // Changes go onto a snapshot and are trimmed before validation, so if Validate throws,
        // this instance is still unmodified.
        var result = Snapshot();
        result.RecommendationId = edit.RecommendationId;
        result.Title = edit.Title.Trim();
        result.Summary = edit.Summary.Trim();
        result.TargetScene = edit.Scene.Trim();
        result.Action = edit.Action.Trim();
        result.Script = edit.Script.Trim();
        result.UserEdited = true;
        Validate(result);
        return result;
    }

    /// <summary>
    /// Compared against VideoHash and BackgroundImageHash to detect files replaced after the scene
    /// was chosen.
    /// </summary>
    public static string Hash(string path) => FileFingerprint.Sha256(path);

    /// <summary>1-based @ImageN alias of the background image, placed after all other sent reference images.</summary>
    public static int BackgroundAliasIndex(JobRecord job)
    {
        // Counts every image sent before the background, which always comes last. Example:
        // SendSubjectPhotos true, a non-blank appearance, 2 outfit paths, 1 product path and one
        // subject with 2 non-blank paths give 1+2+1+2 = 6, so the result is 7 ("@Image7"). Outfit
        // paths are counted by list length, while product and subject paths are counted only when
        // non-blank.
        int index = 0;
        if (job.SendSubjectPhotos)
        {
            if (!string.IsNullOrWhiteSpace(VideoHeadReference.AppearanceForSend(job))) index++;
            index += job.OutfitImagePaths.Count;
        }
        index += job.ProductImagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
        index += job.Subjects.Sum(subject => subject.ImagePaths.Count(path => !string.IsNullOrWhiteSpace(path)));
        return index + 1;
    }

    public static void ValidateSource(JobRecord job)
    {
        // A job without a scene edit has nothing to check.
        var edit = job.SceneEdit;
        if (edit is null) return;
        Validate(edit);
        // The edit only applies to a reference-video imitation job that sends its video.
        // Short-circuiting means Hash runs only after File.Exists has succeeded.
        if (job.TaskKind != JobTaskKind.Imitation
            || job.GenerationMode != GenerationMode.ReferenceVideo
            || job.IsSelfDirectedVideo
            || !job.SendReferenceVideo
            || string.IsNullOrWhiteSpace(job.VideoPath)
            || !File.Exists(job.VideoPath)
            || edit.VideoHash != Hash(job.VideoPath))
            throw new VideoStudioException("参考视频或生成方式已变化，请重新选择场景后再提交。", "SceneSourceChanged");
        // A background image is optional; its checks run only when a path is set.
        if (!string.IsNullOrWhiteSpace(edit.BackgroundImagePath))
        {
            if (!File.Exists(edit.BackgroundImagePath))
                throw new VideoStudioException("背景图不存在或已失效，请重新选择后再提交。", "SceneBackgroundMissing");
            if (!string.IsNullOrWhiteSpace(edit.BackgroundImageHash)
                && edit.BackgroundImageHash != Hash(edit.BackgroundImagePath))
                throw new VideoStudioException("背景图已变化，请重新选择后再提交。", "SceneBackgroundChanged");
        }
    }

    public static void Validate(VideoSceneEdit edit)
    {
        // Base fields are always required, with TargetScene capped at 1600 characters and
        // Adaptation at 2400.
        if (edit.Mode is not ("background" or "remake") || string.IsNullOrWhiteSpace(edit.OriginalScene)
            || string.IsNullOrWhiteSpace(edit.TargetScene) || string.IsNullOrWhiteSpace(edit.Adaptation)
            || edit.TargetScene.Length > 1600 || edit.Adaptation.Length > 2400)
            throw new VideoStudioException("场景配置不完整，请重新选择。", "SceneEditInvalid");
        // Once any detailed-plan field is present or the plan was user-edited, all four plan
        // fields become mandatory and length-capped.
        if (edit.UserEdited || !string.IsNullOrEmpty(edit.Summary) || !string.IsNullOrEmpty(edit.Action) || !string.IsNullOrEmpty(edit.Script))
        {
            // The regex rejects new asset aliases such as "@Image 3" or "@video2" in any case. It
            // scans Title, Summary, TargetScene, Action and Script, but not OriginalScene or
            // Adaptation.
            string promptText = edit.Title + edit.Summary + edit.TargetScene + edit.Action + edit.Script;
            if (string.IsNullOrWhiteSpace(edit.Title) || string.IsNullOrWhiteSpace(edit.Summary)
                || string.IsNullOrWhiteSpace(edit.Action) || string.IsNullOrWhiteSpace(edit.Script)
                || edit.Title.Length > 80 || edit.Summary.Length > 600 || edit.Action.Length > 2400
                || edit.Script.Length > 30000 || System.Text.RegularExpressions.Regex.IsMatch(
                    promptText, @"@(?:Image|Video|Audio)\s*\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new VideoStudioException("方案内容不完整、超出长度限制或包含新的素材编号，请检查后保存。", "SceneEditInvalid");
        }
    }

    public static string Injection(VideoSceneEdit edit, string? backgroundAlias = null, string? identityAlias = null)
    {
        // Validating first means every caller, including CreateRecommendationEdit and Compose,
        // gets an exception instead of a prompt built from an incomplete edit.
        Validate(edit);
        // Scene texts are JSON-serialized so each appears quoted with inner quotes escaped. The
        // background mode keeps @Video1's motion and contacts, while remake only uses it as motion
        // guidance. The identity alias is added in parentheses when given, then the optional plate
        // lock and the detailed plan follow.
        return "SELECTED SCENE EDIT (explicit user change; override earlier instructions to preserve the original background/light, without overriding other user edits):\n"
            + $"Replace the original scene {JsonSerializer.Serialize(edit.OriginalScene, SceneTextOptions)} with {JsonSerializer.Serialize(edit.TargetScene, SceneTextOptions)}.\n"
            + $"Scene adaptation: {ClampAdaptation(edit.HasDetailedPlan ? edit.Action : edit.Adaptation, 700)}\n"
            + (edit.Mode == "background"
                ? "Preserve @Video1's action, timing, camera and framing, and the actual support/contact relationships (rails, walkable surfaces); invent no new choreography or props. "
                : "Use the reference performance and camera rhythm as motion guidance in the new location. Keep recognizable gestures, gaze changes and turns in the same order and tempo; adapt support-dependent movement into physically plausible level-ground steps and weight shifts where needed. Foot placement and camera height may adapt to the new ground; do not replay actions or invent product-reveal shots. ")
            + "Match lighting, shadows, reflections, occlusions and perspective naturally to the new scene. The scene change does not alter the selected identity authority" + (string.IsNullOrWhiteSpace(identityAlias) ? "" : " (" + identityAlias + ")")
            + ", the supplied items, or the @ImageN numbering; it changes only the environment. "
            + $"Overlay-cleanup and customer-image-isolation clauses only scope their own rules; they do not forbid this explicitly selected scene change.{BackgroundLock(edit, backgroundAlias)}"
            + (edit.HasDetailedPlan ? "\n" + DetailedContent(edit) : "");
    }

    /// <summary>Clamp adaptation text, cutting at a sentence boundary when one lies far enough in.</summary>
    private static string ClampAdaptation(string text, int max = 700)
    {
        // Null becomes empty. Example with max 700: for a 900-character text whose last '.' or '。'
        // before 700 sits at index 450, the result is the first 451 characters. If that boundary
        // were at index 150 (not above 200), the text is cut at exactly 700 characters.
        string value = (text ?? "").Trim();
        if (value.Length <= max) return value;
        var prefix = value[..max];
        int boundary = Math.Max(prefix.LastIndexOf('。'), prefix.LastIndexOf('.'));
        return boundary > 200 ? prefix[..(boundary + 1)] : prefix;
    }

    private static string BackgroundLock(VideoSceneEdit edit, string? backgroundAlias)
    {
        // Without a background image there is no plate lock, so Injection and Compose add nothing.
        if (string.IsNullOrWhiteSpace(edit.BackgroundImagePath)) return "";
        // Without an alias, the plate is described by position as the last image sent.
        string image = string.IsNullOrWhiteSpace(backgroundAlias) ? "the uploaded background image (the final reference image sent to the model)" : backgroundAlias!;
        return $"\nBACKGROUND PLATE LOCK: the target background is {image}. The plate is the environment authority: its space, walls, floor, furniture, materials, colours and light direction; do not repaint, simplify or add/remove major objects. If the scene text describes a different layout (for example which side the sofa is on), the plate wins. Adapt the plate's framing to the output aspect ratio by cropping or extending the room, never by changing its layout or major objects. @Video1 supplies only action, timing, camera, framing and contact; discard its background. The image supplies environment only: never copy a person, text, logo or product from it; its furniture, fixtures and fixed props are the environment and must stay. Never use the plate as the first frame or identity source. If the action conflicts with its structure, keep the action and make the minimum physical adaptation.";
    }

    /// <summary>
    /// The header tells the model whether the plan was saved by the customer or came from a
    /// recommendation unchanged.
    /// </summary>
    private static string DetailedContent(VideoSceneEdit edit) =>
        (edit.UserEdited ? "CUSTOMER SAVED SCENE PLAN:\n" : "SELECTED RECOMMENDED SCENE PLAN:\n")
        + $"Title: {edit.Title}\nSummary: {edit.Summary}\nScene: {edit.TargetScene}\nAction: {edit.Action}\nScript:\n{edit.Script}\n"
        + "Apply this selected plan subject to the existing source identity, products, support and reference numbering constraints.";

    public static string Compose(string prompt, JobRecord job)
    {
        var edit = job.SceneEdit;
        if (edit is null) return prompt;
        // An already-injected prompt is returned as is.
        if (prompt.Contains(SceneEditMarker, StringComparison.Ordinal)) return prompt;
        // Sentences that would keep the original scene are rewritten first, so they cannot
        // contradict the injection appended below.
        prompt = RemoveConflictingSceneLocks(prompt);
        // The plate alias is computed only when a background image exists. The identity alias is
        // "@Image1" whenever an appearance reference is sent.
        var bg = !string.IsNullOrWhiteSpace(edit.BackgroundImagePath) ? $"@Image{BackgroundAliasIndex(job)}" : null;
        var identity = string.IsNullOrWhiteSpace(VideoHeadReference.AppearanceForSend(job)) ? null : "@Image1";
        var injection = Injection(edit, bg, identity);
        // With a prompt snapshot, the text comes from a mode-specific template. The built
        // injection is passed to Resolve, and the template is then rendered with the scene values
        // formatted the same way Injection formats them.
        if (job.VideoPromptSnapshot is not null)
        {
            var constraint = VideoConstraintPrompts.Resolve(
                job,
                edit.Mode == "background" ? "wan_scene_background_v1" : "wan_scene_remake_v1",
                injection);
            injection = VideoConstraintPrompts.Render(constraint, new Dictionary<string, string>
            {
                ["originalScene"] = JsonSerializer.Serialize(edit.OriginalScene, SceneTextOptions),
                ["targetScene"] = JsonSerializer.Serialize(edit.TargetScene, SceneTextOptions),
                ["adaptation"] = ClampAdaptation(edit.HasDetailedPlan ? edit.Action : edit.Adaptation, 700),
                ["identityAuthority"] = string.IsNullOrWhiteSpace(identity) ? "" : " (" + identity + ")"
            });
            // A fixed retention sentence from the template is swapped for the same
            // identity-authority wording Injection uses.
            injection = injection.Replace(
                "Retain the existing selected identity, clothing, products and reference numbering exactly; add no new image/video aliases.",
                "The scene change does not alter the selected identity authority"
                + (string.IsNullOrWhiteSpace(identity) ? "" : " (" + identity + ")")
                + ", the supplied items, or the @ImageN numbering; it changes only the environment.");
        }
        var backgroundLock = BackgroundLock(edit, bg);
        // The plate lock is added only when the injection lacks one, because the untemplated
        // injection already ends with it.
        if (backgroundLock.Length > 0 && !injection.Contains("BACKGROUND PLATE LOCK", StringComparison.Ordinal))
            injection += backgroundLock;
        // When a SCENE_LOCK section exists, it is removed and the injection is placed under the
        // SCENE_EDIT marker, so later calls stop at the earlier marker check.
        if (prompt.Contains(SceneLockMarker, StringComparison.Ordinal))
        {
            if (prompt.Contains(SceneEditMarker, StringComparison.Ordinal)) return prompt;
            prompt = ReplaceSceneLock(prompt);
            return prompt.TrimEnd() + "\n\n" + SceneEditMarker + "\n" + injection;
        }
        // Without a lock section, the injection is appended after a blank line unless identical
        // text is already in the prompt.
        return prompt.Contains(injection, StringComparison.Ordinal) ? prompt : prompt.TrimEnd() + "\n\n" + injection;
    }

    /// <summary>Remove locks that would contradict an explicit scene change in the submitted prompt snapshot.</summary>
    private static string RemoveConflictingSceneLocks(string prompt)
    {
        // Each rewrite replaces every match and works on the output of the previous one, so the
        // order of these steps decides which pattern sees a sentence first.
        var result = ScenePreserveSentence.Replace(prompt, "Preserve the camera movement and actions exactly as they are in @Video1; the selected scene change replaces the scene and background.");
        result = ScenePreserveExactSentence.Replace(result, "Keep the actions and camera angles; the selected scene change replaces the scene, background, scene layout, lighting, floor and furniture.");
        result = SceneKeepSentence.Replace(result, "Do not keep or restore @Video1's scene or background; the selected scene change replaces them.");
        result = SceneOriginalKeepSentence.Replace(result, "Keep the original camera movement and actions exactly as in @Video1; the selected scene change replaces the scene and background.");
        result = SceneAuthoritySentence.Replace(result, "@Video1 is the sole authority for action, contacts, camera, cuts, timing and light. The selected scene change replaces @Video1's scene and background.");
        result = SceneKeepUnchangedClause.Replace(result, NeutralizeKeepUnchanged);
        result = SceneKeepTailClause.Replace(result, NeutralizeKeepUnchanged);
        // Example: "Follow @Video1's pacing, scene and light." becomes "Follow @Video1's pacing;
        // the selected scene change replaces the scene and background." The captured end
        // punctuation is kept.
        result = SceneFollowClause.Replace(result, match => match.Groups["head"].Value.TrimEnd(' ', ',', ';') + "; the selected scene change replaces the scene and background" + match.Groups["punct"].Value);
        // When nothing remains after "scene" but separators, the whole clause becomes a standalone
        // replacement sentence. Otherwise the kept head and the remaining items are joined before
        // the replacement text.
        result = SceneKeepListUnchangedClause.Replace(result, match =>
        {
            string head = match.Groups["keep"].Value.TrimEnd();
            string rest = match.Groups["rest"].Value.Trim().TrimStart(',').Trim();
            if (rest.Length == 0)
                return "The selected scene change replaces the room, scene and background; do not keep, restore or blend the original room, walls, floor, furniture or background.";
            return head + rest + "; the selected scene change replaces the scene and background; do not keep, restore or blend the original room, walls, floor, furniture or background.";
        });
        // Example: "@Video1 governs camera, scene and light." becomes "@Video1 governs camera, and
        // light; the selected scene change replaces the scene and background."
        result = SceneGovernsClause.Replace(result, match =>
            match.Groups["head"].Value.TrimEnd(' ', ',', ';') + ", and " + match.Groups["tail"].Value +
            "; the selected scene change replaces the scene and background.");
        // A fixed sentence is swapped with a plain ordinal replace rather than a pattern.
        return result.Replace("Preserve the reference scene, background and environment.", "The selected scene change replaces the reference scene, background and environment.");
    }

    private static string NeutralizeKeepUnchanged(System.Text.RegularExpressions.Match match)
    {
        // Trailing commas, semicolons and a dangling "and" are stripped from the kept part.
        // Example: "Keep the pose and room unchanged." gives "Keep the pose", then ", while the
        // selected scene change replaces…".
        string keep = match.Groups["keep"].Value.Trim().TrimEnd(',', ';');
        keep = System.Text.RegularExpressions.Regex.Replace(keep, @"\s+(?:and|,)\s*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimEnd();
        // Removing the object can turn “Keep the room” into the contradictory “Keep, …”.
        if (System.Text.RegularExpressions.Regex.IsMatch(keep,
            @"^(?:Keep|Preserve|Retain)\s+(?:the\s+)?(?:original\s+)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return "The selected scene change replaces the room, scene and background; do not keep, restore or blend the original room, walls, floor, furniture or background.";
        return keep + ", while the selected scene change replaces the room, scene and background; do not keep, restore or blend the original room, walls, floor, furniture or background.";
    }

    /// <summary>Replace one prior SCENE_LOCK section through the next section marker, including its body.</summary>
    private static string ReplaceSceneLock(string prompt)
    {
        // Only the first SCENE_LOCK section is removed. It runs from the marker up to the next
        // line starting with "=== ", or to the end of the prompt when there is none.
        var start = prompt.IndexOf(SceneLockMarker, StringComparison.Ordinal);
        if (start < 0) return prompt;
        int bodyStart = start + SceneLockMarker.Length;
        while (bodyStart < prompt.Length && char.IsWhiteSpace(prompt[bodyStart])) bodyStart++;
        var next = prompt.IndexOf("\n=== ", bodyStart, StringComparison.Ordinal);
        int end = next < 0 ? prompt.Length : next;
        // Text before the marker and the following sections are kept, and trailing whitespace is
        // trimmed so Compose can append cleanly.
        return (prompt[..start] + prompt[end..]).TrimEnd();
    }

    private static readonly JsonSerializerOptions SceneTextOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private static readonly System.Text.RegularExpressions.Regex ScenePreserveSentence =
        new(@"Preserve\s+the\s+scene,\s*background,\s*lighting,\s*camera\s+movement,?\s*and\s+actions\s+exactly\s+as\s+they\s+are\s+in\s+@Video1\.?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// [^.]* runs to the next period, so the rest of the sentence after "exact scene…" is replaced
    /// as well.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ScenePreserveExactSentence =
        new(@"\b(?:Preserve|Keep|Retain)\s+(?:the\s+)?exact\s+(?:scene\s+layout|scene|background)[^.]*\.?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SceneKeepSentence =
        new(@"Keep\s+@Video1's\s+scene\s+and\s+background\s+on\s+every\s+frame,\s*including\s+the\s+last\.?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SceneOriginalKeepSentence =
        new(@"Keep\s+the\s+original\s+actions,\s*camera\s+and\s+background\.?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SceneAuthoritySentence =
        new(@"@Video1\s+is\s+the\s+sole\s+authority\s+for\s+action,\s*contacts,\s*camera,\s*cuts,\s*timing,\s*light,\s*scene\s+and\s+background\.",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Example: "Keep the pose and room unchanged." matches with keep = "Keep the pose ".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SceneKeepUnchangedClause =
        new(@"(?<keep>\b(?:Keep|Preserve|Retain)\b[^.]*?)(?:,\s*)?(?:and\s+)?(?:the\s+)?(?:room\s+background|original\s+(?:room|scene|background)|room|scene)(?:\s+and\s+light(?:ing)?)?\s+unchanged\b[.!?]?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Example: "Keep the pose, lighting, scene and background." matches with keep = "Keep the
    /// pose".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SceneKeepTailClause =
        new(@"(?<keep>\b(?:Keep|Preserve|Retain)\b[^.]*?)(?:,\s*)?(?:and\s+)?(?:the\s+)?(?:lighting|light)\s*,\s*scene\s+and\s+(?:the\s+)?background\b[.!?]?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The head stops at a period or semicolon, so only a clause inside the current sentence is
    /// matched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SceneFollowClause =
        new(@"(?<head>\b(?:follow|copy|match)\s+@Video1's\s+[^.;]*?)(?:,\s*)?scene\s+and\s+(?:the\s+)?light\b(?<punct>[;.]?)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches lists like "…together with the scene, …, unchanged"; rest collects the items between
    /// "scene" and ", unchanged".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SceneKeepListUnchangedClause =
        new(@"(?<keep>\b(?:Keep|Preserve|Retain)\b[^.]*?\btogether\s+with\s+the\s+)scene(?<rest>(?:\s*,\s*(?!unchanged\b)[^,.]*)*)\s*,\s*unchanged\b[.!?]?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SceneGovernsClause =
        new(@"(?<head>@Video1\s+governs\s+[^.;]*?)(?:,\s*)?scene\s+and\s+(?<tail>light)\b[.!?]?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
