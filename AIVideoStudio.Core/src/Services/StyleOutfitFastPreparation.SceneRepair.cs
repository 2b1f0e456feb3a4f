using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Draft and validate the human scene before its first image can run.
/// This is a compact gate, not a replacement for the strict ready/replace audit.</summary>
public static partial class StyleOutfitFastPreparation
{
    /// <summary>Action checks for the scene's shots. A multi-shot scene needs a
    /// distinct ActionKey and Action per shot, and at least one shot must leave
    /// the standing support. A single-shot scene with a required support must
    /// author that support's gross-body category.</summary>
    static string[] SceneActionFailures(JsonObject scene, string requiredSupport = null, bool allowAllStanding = false)
    {
        // A missing or empty Shots array yields no action failures here. The shot-count check
        // reports that case instead.
        if (scene["Shots"] is not JsonArray shots || shots.Count < 1) return [];
        // Single-shot scenes: the one shot must deliver the gross-support
        // category the required support demands.
        if (!allowAllStanding && shots.Count == 1 && !string.IsNullOrWhiteSpace(requiredSupport)
            && shots[0] is JsonObject onlyAction)
        {
            var wantedCategory = BatchActionPlan.CategoryOf(requiredSupport);
            var authored = SupportCategory(Optional(onlyAction["Action"]));
            if (!string.Equals(wantedCategory, authored, StringComparison.OrdinalIgnoreCase))
                return [$"shot 1 must use {requiredSupport} gross body support (authored: {authored})"];
        }
        // The single-shot support check above already ran, so the ActionKey, Action and standing
        // checks below apply only to scenes with two or more shots.
        if (shots.Count < 2) return [];
        // An explicit BodyVisible false marks a product-only still life, so no pose variety is
        // demanded. A missing or non-boolean value does not skip the checks.
        if (scene["BodyVisible"] is JsonValue visible && visible.TryGetValue<bool>(out var bodyVisible) && !bodyVisible) return [];
        var failures = new List<string>();
        var shotKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordinal comparison relies on NormalizeAction to have already folded case and spacing.
        // Only text that is identical after that step counts as a repeat.
        var actions = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < shots.Count; i++)
        {
            if (shots[i] is not JsonObject shot) { failures.Add($"shot {i + 1} is not an object"); continue; }
            var key = Optional(shot["ActionKey"]);
            if (key is null) failures.Add($"shot {i + 1} has no ActionKey");
            else if (!shotKeys.Add(key.ToLowerInvariant().Replace('-', '_').Replace(' ', '_'))) failures.Add($"shot {i + 1} repeats ActionKey '{key}'");
            var action = NormalizeAction(Optional(shot["Action"]));
            if (action.Length == 0) failures.Add($"shot {i + 1} has no concrete Action");
            else if (!actions.Add(action)) failures.Add($"shot {i + 1} repeats the same Action text");
        }
        var supports = shots.OfType<JsonObject>().Select(shot => SupportCategory(Optional(shot["Action"]))).ToArray();
        // Any Action text with no recognised support verb counts as "stand", so a plan of vague
        // actions fails this check just like a plan that explicitly stands in every shot.
        // Non-object shots are left out of this tally because they have already been reported
        // above.
        if (!allowAllStanding && supports.Length > 0 && supports.All(category => category == "stand"))
            failures.Add("every shot stays standing; at least one shot must change the gross body support to seated, leaning, walking, crouching or kneeling");
        return failures.ToArray();
    }

    /// <summary>
    /// The patterns are checked in order and the first match wins. "sits on the bench after
    /// stepping in" is seated, and "standing and leaning on the rail" is stand, because the stand
    /// pattern is tried before lean. Null or empty text falls through to "stand".
    /// </summary>
    static string SupportCategory(string action)
    {
        var clean = (action ?? "").ToLowerInvariant();
        if (Regex.IsMatch(clean, @"\b(sit|sits|sitting|seated|stool|chair|bench|bollard|couch|sofa)\b")) return "seated";
        if (Regex.IsMatch(clean, @"\b(crouch|crouches|crouching|crouched|kneel|kneels|kneeling|knelt|squat|squats|squatting|squatted)\b")) return "crouch";
        if (Regex.IsMatch(clean, @"\b(walk|walks|walking|walked|stride|strides|striding|step|steps|stepping|stepped|run|running)\b")) return "walk";
        if (Regex.IsMatch(clean, @"\b(stand|stands|standing|upright)\b")) return "stand";
        if (Regex.IsMatch(clean, @"\b(lean|leans|leaning|leaned|recline|reclines|reclining|reclined)\b")) return "lean";
        if (Regex.IsMatch(clean, @"\b(lie|lies|lying)\b")) return "lie";
        return "stand";
    }

    /// <summary>The split-anchor route enters at shot 1, and the model can paste
    /// the source phone-selfie stance into it. This names the copy and asks the
    /// author for a rewrite of the whole scene, with the copied action fed back
    /// as the no-copy reference. When the rewrite fails or still copies the
    /// anchor, shot 1 gets one deterministic minimal adjustment instead.</summary>
    static async Task<(JsonObject Scene, string Receipt)?> RepairAnchorFissionSceneAsync(
        JsonObject scene,
        StyleOutfitAuthorRequest sceneRequest,
        StyleOutfitInputs inputs,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        CancellationToken ct,
        Action<string>? log)
    {
        if (!Flag(inputs, "AnchorEdit") || inputs.Replicate) return null;
        var look = ConstraintText(inputs, "CaptureLook");
        // Only the phone-selfie capture look is handled here: its shot 1 is a
        // mirror self-shot by definition.
        if (!look.StartsWith("phone", StringComparison.OrdinalIgnoreCase)) return null;
        if (scene["Shots"] is not JsonArray shots || shots.Count == 0) return null;
        if (AnchorCopyingAction(shots[0] as JsonObject) is not { } copied) return null;
        log?.Invoke($"快速搭配：锚图裂变第 1 镜仍在复刻锚图姿势（{copied}），按本单场景重写动作…");
        var repairRequest = sceneRequest with
        {
            Instructions = sceneRequest.Instructions
                + $"\nREPAIR — the previous scene plan was rejected: shot 1 copies the anchor/reference phone-selfie stance ({copied}). Rewrite the complete JSON with a genuinely different opening action. Do not use a fixed or canned pose: design the new action from this customer's outfit, scene and visible objects (phone, bag, cap, pocket, hem, hair). The new shot 1 must change at least two of: phone hand, phone height (chest or waist), free hand, weight distribution, torso/shoulder angle, leg line and camera angle. Keep every other shot's action distinct, and keep the same scene, geometry, objects, lens and layout. Return only the JSON."
        };
        StyleOutfitAuthorResponse response;
        // The second argument is passed as 2 for this rewrite call.
        try { response = await author(repairRequest, 2, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            log?.Invoke($"快速搭配：锚图裂变动作用重写失败，改为最小改动：{ex.Message}");
            // When the author call throws, the original scene is adjusted in place and null is
            // returned. The caller then keeps its own object, which now carries the adjustment.
            AdjustAnchorCopyFallback(scene, log);
            return null;
        }
        JsonObject replacement = Parse(response.Raw, "scene");
        // The rewrite is flattened before its shots are inspected, so it has the same shape as a
        // first-pass scene.
        NormalizeSceneScalars(replacement);
        if (replacement["Shots"] is JsonArray repaired && repaired.Count > 0
            && AnchorCopyingAction(repaired[0] as JsonObject) is { } stillCopied)
        {
            log?.Invoke($"快速搭配：锚图裂变动作用重写仍复刻锚图（{stillCopied}），改为最小改动。");
            AdjustAnchorCopyFallback(replacement, log);
        }
        // The rewritten scene is returned even when it needed the fallback, together with the
        // receipt of the rewrite call.
        return (replacement, response.Receipt);
    }

    /// <summary>The phone-to-face opener the model copied: shot 1's hand and
    /// action text still carries the source selfie's phone-at-face evidence, or
    /// its body keeps the weight evenly distributed while the hands hold a phone.
    /// A watching/product shot 1 that never mentions a phone passes here
    /// untouched.</summary>
    static string AnchorCopyingAction(JsonObject? shot)
    {
        if (shot is null) return null;
        var body = Optional(shot["Body"]) ?? "";
        var hands = Optional(shot["Hands"]) ?? "";
        var action = Optional(shot["Action"]) ?? "";
        var handText = (hands + " " + action).ToLowerInvariant();
        // Phone-as-recognizable-thing evidence: "phone up/at/to the face", or a
        // hold/raise verb in the same clause as "phone". A free hand that
        // raises or unfolds something else never carries this phrase.
        var phoneAtFace = Regex.IsMatch(handText, @"phone[^.]{0,50}(face|face level|beside the face|eye level)")
            || Regex.IsMatch(handText, @"(holds?|holding|raises?|raised|lifts?|lifted)[^.]{0,30}phone[^.]{0,30}(up|face)");
        bool evenLine = Regex.IsMatch(body.ToLowerInvariant(),
            @"standing (?:straight|full height|upright)|weight (?:is )?evenly distributed");
        // The joined Hands and Action text is returned because it is the text fed back to the
        // author as the stance not to copy.
        if (!phoneAtFace && !(evenLine && handText.Contains("phone"))) return null;
        return (hands + " " + action).Trim();
    }

    /// <summary>Last-resort shot-1 adjustment when the anchor copy survives:
    /// shift an even stance onto one leg, lower the phone from the face to
    /// chest height and rest the free hand on the hip or on the scene's
    /// support.</summary>
    static void AdjustAnchorCopyFallback(JsonObject scene, Action<string> log)
    {
        if (scene["Shots"] is not JsonArray shots || shots.Count == 0 || shots[0] is not JsonObject first) return;
        var body = Optional(first["Body"]) ?? "";
        var hands = Optional(first["Hands"]) ?? "";
        var action = Optional(first["Action"]) ?? "";
        var free = FreeHandForScene(scene);
        // Move the phone off the face to chest height, and replace a free hand
        // hanging by the side with a resting place.
        string hand = Regex.Replace(hands, @"\b(?:at|to|beside)\s+(?:the\s+)?face(?:\s+level)?\b",
            "at chest height", RegexOptions.IgnoreCase);
        bool phoneMoved = hand != hands;
        hand = Regex.Replace(hand,
            @"\b(?:hangs?|hanging|rests?|resting|relaxed)\s+(?:loosely\s+)?(?:by|at|down by)\s+(?:the|her|his)\s+side\b",
            free, RegexOptions.IgnoreCase);
        // If neither replacement changed Hands, the free-hand resting place is appended instead.
        // This keeps the shot from returning unchanged.
        if (hand == hands && free.Length > 0) hand = hands.TrimEnd('.') + "; free hand " + free + ".";
        else if (!phoneMoved && free.Length > 0 && !hand.Contains(free, StringComparison.OrdinalIgnoreCase))
            hand = hand.TrimEnd('.') + "; free hand " + free + ".";
        string act = Regex.Replace(action, @"\b(?:up|at)\s+(?:face|face level|the face)\b",
            "at chest height", RegexOptions.IgnoreCase);
        act = Regex.Replace(act,
            "holding the phone up to capture the full reflection", "holding the phone at chest height", RegexOptions.IgnoreCase);
        // The even-weight half of the anchor-copy signal must break too.
        if (Regex.IsMatch(body, @"weight (?:is )?evenly distributed|standing (?:straight|full height|upright)", RegexOptions.IgnoreCase))
            body = "Weight shifted onto one leg with the hip and shoulder counter-tilt.";
        first["Body"] = body; first["Hands"] = hand; first["Action"] = act;
        log?.Invoke($"快速搭配：锚图裂变第 1 镜改为手机降到胸口 + 空闲手{free}。");
    }

    static string FreeHandForScene(JsonObject scene)
    {
        // With no Objects array, or no object flagged Support true, the free hand goes to the hip.
        if (scene["Objects"] is not JsonArray objects) return "resting on the hip";
        var rows = objects.OfType<JsonObject>().ToArray();
        if (!rows.Any(row => row["Support"] is JsonValue v && v.TryGetValue<bool>(out var b) && b))
            return "resting on the hip";
        return "resting on the support";
    }

    /// <summary>A front-facing phone capture cannot look back at the phone:
    /// the model reads "eye level" as license for head-down phone gaze.
    /// Rewrite the gaze; the action line mirrors it so shot and validator
    /// agree.</summary>
    static void ReconcileFrontalGaze(JsonObject scene, StyleOutfitInputs inputs, Action<string> log)
    {
        if (inputs.Replicate) return;
        if (!ConstraintText(inputs, "CaptureLook").StartsWith("phone", StringComparison.OrdinalIgnoreCase)) return;
        // Scene-script jobs are exempt, same as the strict scene check: a
        // script legitimately authors down/away shots.
        if (ConstraintText(inputs, "ShotScriptMix").Length > 0) return;
        // Only the exact value "0" allows this rewrite. A missing or empty ShotScript returns
        // early.
        if (ConstraintText(inputs, "ShotScript") != "0") return;
        if (scene["Shots"] is not JsonArray shots) return;
        var changed = false;
        foreach (var shot in shots.OfType<JsonObject>())
        {
            var gaze = Optional(shot["Gaze"]);
            if (gaze is not null && Regex.IsMatch(gaze, @"look(?:ing)? down (?:at|toward) (?:the )?(?:phone|screen)", RegexOptions.IgnoreCase))
            {
                shot["Gaze"] = Regex.Replace(gaze, @"look(?:ing)? down (?:at|toward) (?:the )?(?:phone|screen)",
                    "eyes toward the mirror reflection and the lens", RegexOptions.IgnoreCase);
                changed = true;
            }
            var action = Optional(shot["Action"]);
            if (action is not null && Regex.IsMatch(action, @"looking down at the phone", RegexOptions.IgnoreCase))
            {
                shot["Action"] = Regex.Replace(action, @"looking down at the phone(?: screen)?",
                    "eyes toward the mirror reflection", RegexOptions.IgnoreCase);
                changed = true;
            }
        }
        // PoseCamera.Eyes is rewritten only when at least one shot actually changed, and only if
        // it mentions a phone or screen.
        if (changed && scene["PoseCamera"] is JsonObject pose
            && Regex.IsMatch(Optional(pose["Eyes"]) ?? "", @"phone|screen", RegexOptions.IgnoreCase))
            pose["Eyes"] = "Toward the mirror reflection and the lens.";
        if (changed) log?.Invoke("快速搭配：正面镜头脚本下，视线由低头看手机改为看向镜面/镜头。");
    }

    /// <summary>Flatten nested group-shaped scalar objects before strict
    /// validation: a model that dresses Shared/Environment/Activity as an
    /// object of sub-objects passes objectness but fails the "first-level
    /// string" check. Values carry their own key names so template
    /// statements survive the flattening intact.
    /// Also normalizes flat string-arrays inside those groups: the items are
    /// joined under the model's own key.</summary>
    static void NormalizeSceneScalars(JsonObject scene)
    {
        // Lift a boolean BodyVisible stranded under Shared to the top level
        // when the top level carries none.
        if (scene["BodyVisible"] is not JsonValue && scene["Shared"] is JsonObject nestedShared
            && nestedShared["BodyVisible"] is JsonValue nested
            && nested.TryGetValue<bool>(out var nestedFlag))
            scene["BodyVisible"] = nestedFlag;
        // Groups that are already strings are skipped here, and the loop below gives them their
        // default only if they are blank or missing.
        foreach (var key in new[] { "Shared", "Environment", "Activity" })
        {
            if (scene[key] is not JsonObject bag) continue;
            var parts = new List<string>();
            void Walk(JsonObject node, string prefix)
            {
                foreach (var pair in node)
                {
                    if (pair.Value is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                        parts.Add((prefix.Length > 0 ? prefix + " " : "") + pair.Key + ": " + s.Trim());
                    else if (pair.Value is JsonObject inner) Walk(inner, prefix + pair.Key + " ");
                    else if (pair.Value is JsonArray items)
                    {
                        var flat = items.OfType<JsonValue>()
                            .Select(item => item.TryGetValue<string>(out var s) ? s.Trim() : null)
                            .Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
                        if (flat.Length > 0) parts.Add(pair.Key + ": " + string.Join(", ", flat));
                    }
                }
            }
            // Nested keys are prefixed with their parents, so {"Light":{"Key":"soft"}} becomes
            // "Light Key: soft". Array items are joined under their own key without a parent
            // prefix. A group that flattens to nothing gets its default statement.
            Walk(bag, ""); scene[key] = parts.Count > 0 ? string.Join("; ", parts)
                : key == "Shared" ? "Photographic scene with a consistent subject and light."
                : key == "Environment" ? "full frame" : "Standing still.";
        }
        // Any group still missing or blank gets its default statement.
        foreach (var key in new[] { "Shared", "Environment", "Activity" })
        {
            if (scene[key] is JsonValue value && value.TryGetValue<string>(out var current) && !string.IsNullOrWhiteSpace(current)) continue;
            scene[key] = (key == "Shared" ? "Photographic scene with a consistent subject and light."
                : key == "Environment" ? "full frame" : "Standing still.");
        }
    }

    static bool SceneLooksLikeVisibleBody(JsonObject scene)
    {
        if (scene["Shots"] is not JsonArray shots) return false;
        // All shots are joined into one text, so a body word in any single shot is enough to count
        // as visible.
        var text = string.Join(" ", shots.OfType<JsonObject>().SelectMany(shot =>
            new[] { "Body", "Hands", "Action", "Camera", "View" }.Select(key => Optional(shot[key]) ?? "")));
        var visible = Regex.IsMatch(text,
            @"\b(hands?|arms?|legs?|torso|shoulders?|waist|thighs?|knees?|feet|foot|wearing|wears)\b", RegexOptions.IgnoreCase);
        // Product-only wording overrides any body word, so "no hands" on its own still counts as
        // not visible.
        var productOnly = Regex.IsMatch(text,
            @"\b(flat[ -]lay|ghost mannequin|product[- ]only|no person|no model|no body|no hands|not wearing)\b", RegexOptions.IgnoreCase);
        return visible && !productOnly;
    }

    static string[] SceneHeadlessFailures(JsonObject scene, IReadOnlyList<PhotoFraming> frames)
    {
        if (scene["Shots"] is not JsonArray shots) return ["Shots is missing"];
        var failures = new List<string>();
        // BodyVisible decides whether body details are allowed or only head
        // details are rejected.
        bool bodyVisible = scene["BodyVisible"] is JsonValue shared && shared.TryGetValue<bool>(out var visible) && visible;
        // A missing BodyVisible is treated as false for the checks below, and it is also reported
        // as a failure of its own.
        if (scene["BodyVisible"] is not JsonValue) failures.Add("BodyVisible is missing: state true only when the reference shows a real body without a head, false for a product-only still life");
        var rejected = new Regex(bodyVisible
            ? @"\b(head|face|faces|facial|hair|hairline|gaze|expression)\b"
            : @"\b(model|subject|face|hair|gaze|hands?|arms?|legs?|skin|wearing|wears|pose)\b", RegexOptions.IgnoreCase);
        string[] bodyCutPhrases =
        [
            "head to toe", "head-to-toe", "full body", "full-body", "full length", "full-length",
            "mid-thigh", "mid thigh", "waist up", "waist-up", "hip up", "hip-up", "knee up", "shin up", "chest up", "chest-up",
            "shoulder up", "shoulder-up"
        ];
        string[] wholeBodyAnchorCropPhrases = ["mid-thigh", "mid thigh"];
        string[] fullBodyOnlyCutPhrases = bodyCutPhrases.Except(wholeBodyAnchorCropPhrases, StringComparer.OrdinalIgnoreCase).ToArray();
        for (var i = 0; i < shots.Count; i++)
        {
            if (shots[i] is not JsonObject shot) continue;
            // When no body is visible, only Camera and View are scanned. Body, Hands and Action
            // text is then never judged here.
            var body = bodyVisible
                ? string.Join(" ", new[] { "Body", "Hands", "Action", "Camera", "View" }.Select(key => Optional(shot[key]) ?? ""))
                : string.Join(" ", new[] { "Camera", "View" }.Select(key => Optional(shot[key]) ?? ""));
            // A negated mention is not an instruction.
            if (bodyVisible) body = WithoutNegatedHeadMentions(body);
            // If the framing plan is shorter than Shots, the extra shots are judged as waist-up.
            var requested = i < frames.Count ? frames[i] : PhotoFraming.WaistUp;
            // When a body is visible and this step is not full-body, "mid-thigh" is allowed as a
            // crop, while every other cut phrase still fails. When BodyVisible is false, every cut
            // phrase fails, including mid-thigh.
            var phrases = bodyVisible && requested != PhotoFraming.FullBody ? fullBodyOnlyCutPhrases : bodyCutPhrases;
            var match = rejected.Match(body);
            // At most one detail is reported per shot. A head or person word from the regex takes
            // precedence over a cut phrase.
            var found = match.Success ? match.Value : phrases.FirstOrDefault(phrase => body.Contains(phrase, StringComparison.OrdinalIgnoreCase));
            if (found is not null) failures.Add($"shot {i + 1} describes a head or person detail ({found}) but this shoot never shows a head");
        }
        return failures.ToArray();
    }

    /// <summary>Headless rules police detail the renderer cannot honor, but a
    /// negated mention is not an instruction: "Excluding face, head and hair,
    /// focus…" must not fail as if it demanded a face. Only complete negations
    /// leave — the scrubbed text is used for the check and nothing else, so no
    /// prompt is ever rewritten on this account.</summary>
    static string WithoutNegatedHeadMentions(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        const string head = @"(?:head|face|faces|facial(?: features?)?|hair|hairline|gaze|expression)";
        // negation + a list of head features ("without the face or hair",
        // "excluding face, head and hair")
        text = Regex.Replace(text,
            @"\b(?:excluding|exclude|excludes|excluded|without|no|never|not|absence of|absent)\s+(?:(?:the|a|any)\s+)?(?:" + head + @"(?:\s*(?:,|or|and|/)\s*)?)+",
            " ", RegexOptions.IgnoreCase);
        // "the head is out of frame", "hair not visible", "face cropped out"
        text = Regex.Replace(text,
            @"\b(?:head|face|hair|gaze|expression)\s+(?:is|are|was|were)?\s*(?:excluded|cropped(?:\s+out)?|not visible|not shown|out of frame|outside the (?:frame|crop)|absent|missing|not applicable)\b",
            " ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:headless|faceless)\b", " ", RegexOptions.IgnoreCase);
        // "faces the camera" / "facing left" is the verb of a body orientation,
        // not a face; after a determiner "faces" is the noun and stays judged.
        text = Regex.Replace(text,
            @"(?<!\b(?:the|a|an|her|his|their|its|my|our|both|two|three|all|each|every|no)\s)\b(?:faces|facing)\s+(?:(?:directly|slightly|squarely|fully|partly)\s+)?(?:forward|forwards|back|backward|away|towards?|the\s+(?:camera|lens)|front|frontal|left|right|diagonal\w*|sideways|down|up|ahead)\b",
            " ", RegexOptions.IgnoreCase);
        return text;
    }

    /// <summary>A scene plan must author exactly one shot per framing step:
    /// the remake backfill patches out-of-range camera values with the first
    /// shot's camera, so a missing shot silently dresses its image in another
    /// shot's view.</summary>
    static string[] SceneShotCountFailures(
        JsonObject scene,
        IReadOnlyList<PhotoFraming> frames)
    {
        if (scene["Shots"] is not JsonArray shots) return ["Shots is missing"];
        return shots.Count == frames.Count ? [] :
            [$"Shots has {shots.Count} entries but the framing plan requests {frames.Count}"];
    }

    /// <summary>Keeps only the first shots, by position, when the scene plan
    /// returned more shots than the framing plan requests.</summary>
    static bool TrimExtraSceneShots(JsonObject scene, IReadOnlyList<PhotoFraming> frames, Action<string> log)
    {
        // An empty framing plan never trims. A scene with fewer shots than planned is left for
        // SceneShotCountFailures to report.
        if (scene["Shots"] is not JsonArray shots || frames.Count == 0 || shots.Count <= frames.Count) return false;
        var returned = shots.Count;
        while (shots.Count > frames.Count) shots.RemoveAt(frames.Count);
        log?.Invoke($"快速搭配：场景方案多出镜头（计划 {frames.Count} 镜，返回 {returned} 镜），按位置只取前 {frames.Count} 镜，不重写。");
        return true;
    }

    static string[] SceneFramingFailures(JsonObject scene, IReadOnlyList<PhotoFraming> frames, bool reuseFullBodyCamera)
    {
        if (scene["Shots"] is not JsonArray shots) return ["Shots is missing"];
        if (shots.Count != frames.Count) return [$"Shots has {shots.Count} entries but the framing plan requests {frames.Count}"];
        var fullBodyIndex = -1;
        if (reuseFullBodyCamera)
            for (var i = 0; i < frames.Count; i++)
                if (frames[i] == PhotoFraming.FullBody) { fullBodyIndex = i; break; }
        var failures = new List<string>();
        for (var i = 0; i < shots.Count; i++)
        {
            // The phrase lists are matched ordinally against this lowercased text.
            var camera = (Optional((shots[i] as JsonObject)?["Camera"]) ?? "").ToLowerInvariant();
            if (camera.Length == 0) { failures.Add($"shot {i + 1} has no Camera"); continue; }
            // Unspecified steps skip the crop rules, but they still need a non-empty Camera.
            if (frames[i] == PhotoFraming.Unspecified) continue;
            var requestsFull = frames[i] == PhotoFraming.FullBody;
            var mentionsFull = ContainsAny(camera, FullBodyFramePhrases);
            var mentionsCut = ContainsAny(camera, BodyCutPhrases);
            // With a reused full-body camera, only the first full-body step must frame head to
            // feet. Later full-body steps skip the crop checks entirely.
            if (requestsFull && reuseFullBodyCamera && i != fullBodyIndex) continue;
            if (requestsFull && !mentionsFull) failures.Add($"shot {i + 1} is a full-body frame but Camera does not frame head to feet");
            if (requestsFull && mentionsCut) failures.Add($"shot {i + 1} is a full-body frame but Camera cuts at mid-thigh/waist/knee/shin");
            if (!requestsFull && mentionsFull) failures.Add($"shot {i + 1} is not a full-body frame but Camera claims a full-body crop");
        }
        return failures.ToArray();
    }

    /// <summary>A model that asks for a sharp over-the-shoulder turn while
    /// still demanding direct lens gaze has written two incompatible framing
    /// rules. Other valid shoulder shots author an averted gaze, so the
    /// contradiction must fail before the human scene reaches an image job.</summary>
    static string[] SceneGazeHeadFailures(JsonObject scene)
    {
        if (scene["Shots"] is not JsonArray shots) return ["Shots is missing"];
        var failures = new List<string>();
        for (var i = 0; i < shots.Count; i++)
        {
            if (shots[i] is not JsonObject shot) continue;
            var camera = Optional(shot["Camera"]) ?? "";
            var gaze = Optional(shot["Gaze"]) ?? "";
            // This fails only when the camera turns the face away and the gaze is direct, unless
            // the camera says "over the shoulder" without also saying "away from the lens".
            if (SceneFaceAway.IsMatch(camera) && SceneDirectGaze.IsMatch(gaze)
                && (!camera.Contains("over the shoulder", StringComparison.OrdinalIgnoreCase) || camera.Contains("away from the lens", StringComparison.OrdinalIgnoreCase)))
                failures.Add($"shot {i + 1} turns the face away from the lens but asks for a direct lens gaze; make the gaze follow the face direction or keep the face within about 20 degrees of the lens");
        }
        return failures.ToArray();
    }

    static bool ContainsAny(string text, params string[] needles) => needles.Any(needle => text.Contains(needle, StringComparison.Ordinal));
}
