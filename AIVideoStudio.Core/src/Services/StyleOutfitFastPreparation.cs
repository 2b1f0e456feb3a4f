/*
 * Decides whether a person/style/clothing shoot qualifies for the fast path, and re-authors the
 * per-unit shot plan of a multi-product batch. UnsupportedReason runs ordered checks and returns
 * the first blocker's text, or null when all pass; Supports only wraps it. ApplyBatchShotPlanAsync
 * checks that the shared scene has one shot per requested frame and builds a JSON payload from the
 * locked environment, this unit's camera plan and action family. It then joins the instruction
 * constants chosen by the job's flags and calls the author through a callback object up to two
 * times. A plan is kept only when it has no defects and the batch ledger, which all units share,
 * accepts its actions and camera sequence.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Bounded fast authoring for ordinary person/style/clothing shoots.
/// Unsupported jobs return to the ordered canonical pipeline before any fast
/// work is retained.
/// </summary>
public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// Starts with a space so it can be appended straight after a preceding sentence without
    /// running the words together.
    /// </summary>
    private const string RoleInstruction =
        " Use consistent snake_case role names for actual wearing positions and layers. Distinguish overlapping layers and independent support props.";

    /// <summary>
    /// Appended only for non-headless jobs with more than one shot; it refers to STATIC LOOKBOOK by
    /// name, and that paragraph is added for every non-headless job, so the reference always has
    /// its target.
    /// </summary>
    private const string ShotVariationInstruction =
        "This batch has more than one shot, so design a different body action for every shot. The reference shows one pose; it is not a template for the batch. Change at least two of weight distribution, hand and arm use, leg line, torso and shoulder angle, head and gaze, and camera angle per shot. When Camera turns the face away from the lens, Gaze must follow the face direction; never pair a turned-away face with a direct lens gaze. The subject's body orientation and the face direction must also change: at least one shot has to turn the body to a three-quarter or profile angle with the face turned away from the lens, and at least one shot should use a three-quarter or side camera angle instead of a frontal axis. Whenever the face is turned away from the lens — three-quarter beyond about 20 degrees, profile, or from behind — the gaze must follow the face direction; never pair that shot with a direct gaze into the lens. Direct lens contact is allowed only when the face stays within about 20 degrees of the frontal axis, or when the shot explicitly turns the face back toward the lens. Never render every shot as the same frontal stance with eyes to the lens. Never repeat the same hand placement, arm position or body orientation in two shots. A still standing stance from the reference is not a pose to repeat: every shot must change at least two of weight distribution, hand and arm use, leg line, torso and shoulder angle, head and gaze, and camera angle. When the reference is a still lookbook frame, no shot may copy its stance; see STATIC LOOKBOOK. Every Action must name a concrete weight transfer, support change, hand/arm action or head/gaze action, never a bare stand, static, still or pose label. For cropped shots keep the support coherent but change the action actually visible inside the crop: weight shift, leg line, hand position or garment movement. Keep every action inside the style's real movement language: when the reference shows real movement, choose different supplied pose families instead of inventing one outside them; when it is a still lookbook stance, author the actions inside the style's own mood instead (see STATIC LOOKBOOK). Take the expression register from StylePoseEvidence as well; when that evidence is a still lookbook stance, its calm register is the boundary, not one repeated face. When StylePoseEvidence has no expression direction, design three to four distinct expressions inside this style's mood and each shot's action; never repeat the same expression in consecutive shots and never invent a smile, laugh or exaggerated expression the style or action does not support. Do not invent athletic, acrobatic, crawling, sitting or floor actions. An ordinary walk, a turn, a weight shift and a hand adjusting the outfit are inside this style and are not inventions. When the reference explicitly shows such an action, it is part of this style's movement language and may be used. Never invent a prop interaction the reference does not show. Every shot object must include \"ActionKey\": a unique short snake_case name of that concrete action, for example weight_shift_left, step_forward, torso_turn_left or hand_to_collar.";

    /// <summary>
    /// Asks the author to carry the measured subject scale and margins into the opening full-body
    /// Layout.Placement; a ReferenceHeadCount below seven is treated as a stylised figure and
    /// replaced by about seven and a half to eight head-heights rather than kept.
    /// </summary>
    private const string MeasuredReferenceInstruction =
        " The input MeasuredReference is an approximate observation of the actual reference photograph, not the app canvas. Use its subject scale, vertical position, headroom, floor margin and horizontal center in the opening full-body shot Layout.Placement, expressing approximate frame proportions in English. Preserve those relationships after adapting the canvas aspect ratio. When the reference is cropped below the knees, keep its headroom and horizontal center but do not copy its crop or head-to-frame scale: the full-body shot must show head to feet at natural adult proportions with a natural floor margin. When ReferenceHeadCount is supplied it is measured from the unredacted reference: it states how many head heights tall that figure reads. When it is seven or more, keep that head-to-body relationship. When it is below seven the reference is a stylised big-head lookbook figure: do not preserve that ratio, plan a natural adult figure of about seven and a half to eight head-heights instead. Never enlarge the head, widen the hair mass or shorten the legs to fill the frame.";

    /// <summary>
    /// Always appended to the batch instructions. StylePoseEvidence is sent as null when Replicate
    /// or the ForceNewActions flag is set, so this text then has no evidence to constrain.
    /// </summary>
    private const string StyleMovementInstruction =
        " Keep every action inside this style's real movement language. When StylePoseEvidence is supplied and the reference shows real movement, every shot's Pose and Action must stay inside it. When the reference is a still lookbook stance, the evidence supplies the style's mood, grooming and silhouette only, and every shot authors its own real action inside that mood (see STATIC LOOKBOOK). When StylePoseEvidence explicitly contains an athletic, acrobatic, crawling, sitting or floor pose, it is part of this style's movement language and may be used. Never invent a prop interaction the reference does not show. StylePoseEvidence is source text and may be written in Chinese: translate its meaning into English for every PoseCamera, Body, Gaze and Action field. Never copy, quote or transliterate any Chinese character, word or phrase from StylePoseEvidence into the returned JSON; if a term has no direct translation, describe the visible action in plain English instead.";

    /// <summary>
    /// Added only for non-headless jobs, because it directs faces, expressions and hands that a
    /// headless shoot does not author.
    /// </summary>
    private const string StaticLookbookInstruction =
        " STATIC LOOKBOOK — read the supplied reference before planning. When it is a still lookbook or catalogue frame — the subject stands still, faces or angles to the camera, and shows no visible movement — do not copy that stance into any shot. That stance is wardrobe, silhouette, palette, grooming and mood evidence only; it is not this batch's action or expression template, and its saved StylePoseEvidence is a description of that still frame, not a pose family to repeat. Design each shot as a real moment inside this style's own mood: use the style evidence for register (calm, cool, relaxed, energetic, editorial), never for the pose. Across the batch require weight transfer onto one leg with the hip and shoulder counter-tilt, a torso lean or twist, a bent knee or a step, and at least one candid mid-movement frame — walking in or out, turning, hair or garment still moving. Hands must perform something the outfit or set supports: adjusting a cuff, collar, strap or pocket, steadying a bag or strap that is actually in the look, pushing hair back, or resting a hand on the hip; never leave both arms hanging in the lookbook position. Design three or four distinct expressions tied to those actions; keep the style's register, but never repeat the same calm catalogue face in consecutive shots. Vary the camera height too: give every shot its own height and make at least one shot clearly lower or clearly higher than the reference frame, instead of repeating its eye-level camera. Never invent acrobatics, floor work, props or locations the reference does not show; a real moment inside this style is enough. When the reference shows real movement instead of a still stance, ignore this paragraph and keep the observed movement language.";

    /// <summary>
    /// Appended last when the ForceNewActions flag is set; the same flag also withholds
    /// StylePoseEvidence from the payload, so the author gets no pose description to copy.
    /// </summary>
    private const string ForcedNewActionInstruction =
        " FORCED NEW ACTION — this is a new-action shoot, not a replication. The photography reference supplies styling, scene, light and movement vocabulary only. Do not reproduce its exact pose, body orientation, weight distribution, leg line, hand placement, camera height or angle, head direction or expression in any shot, including the opening/first shot. Do not use its action as a pose family or template. Every shot, including the first, must be a distinct newly designed action; change at least two of weight distribution, hand and arm use, leg line, torso and shoulder angle, head and gaze, and camera angle from the reference and from every other shot. If the reference shows real movement, borrow its energy and movement vocabulary, never the exact stance; if it is a still lookbook frame, design a real moment inside the style. At least one shot must change the gross body support from the reference — standing to seated, leaning, walking or crouching — and the batch must not use one support for every shot; hand, head, gaze or camera changes alone are not a new action. Never invent props or interactions the reference does not support. Keep the photography/style reference's visible non-target accessories and props unless a target piece or explicit companion covers the same wearing role; then replace that item and never show both. Never remove an item merely because it has no target counterpart, and never invent a new accessory, pet or prop.";

    /// <summary>
    /// Selfie variant: the phone may stay visible, standing support is allowed in every shot, and a
    /// top-down reference keeps its close crop instead of becoming a full-body frame.
    /// </summary>
    private const string RelaxedSelfieDesignInstruction =
        "DESIGN NEW PHONE-SELFIE ACTIONS — every shot is a phone photograph and the phone may stay visible. Do not copy the reference's exact pose, phone hand, phone height, weight, hand use, torso angle, leg line, head tilt or camera. Vary at least two of phone hand/height, free hand, weight shift, torso/shoulder angle, visible leg line, head/gaze and camera angle between shots. Standing support is allowed in every shot; never invent seated or floor actions and never turn the back to the lens. Keep the same outfit, scene, light and phone texture. When the reference is a top-down or overhead selfie — the camera above the subject's head looking down, the body foreshortened, the legs and feet outside the picture — keep that view: describe the close crop the reference shows in Camera and never write a full-body frame, feet or a shadow beneath the feet.";

    /// <summary>
    /// Keeps the reference's facing direction and camera family while changing the action; walking
    /// is forced only for the shot that a SHOT SCRIPT WALK instruction names.
    /// </summary>
    private const string RelaxedDesignInstruction =
        "DESIGN NEW ACTIONS — keep the reference photograph's scene, background, light, camera family and styling; design a different body action for every shot. Start from the reference's body support and movement vocabulary, then change at least two of weight distribution, hand and arm use, leg line, torso and shoulder angle, head and gaze, and camera angle. Keep the reference's facing direction: a front-facing reference must not become a back view, and a back-facing reference must not become a front view; do not orbit to the opposite side merely to differ. Keep the camera family too: a top-down selfie stays top-down, an eye-level frame stays eye-level, a low-angle frame stays low-angle. Do not copy the reference's exact pose, but the new action must read as the same person continuing in the same place; never invent a new activity, location, prop, interaction or unrelated gesture. Standing is allowed in every shot when the reference is standing; do not force seated, floor, crouching or walking actions, except for the walking shot named by SHOT SCRIPT WALK when that instruction is present. When the reference is a top-down or overhead selfie — the camera above the subject's head looking down, the body foreshortened, the legs and feet outside the picture — keep that view: describe the close crop the reference shows (head, shoulders, torso, arms) in Camera, start the action from the reference's own support (the hand holding the phone or camera), and never write a full-body frame, feet, a shadow beneath the feet or a standing figure centred in the frame.";

    /// <summary>
    /// Branches on BodyVisible: with a visible body it asks for varied body actions and support,
    /// and with no body it asks only for varied product presentation; in both cases it asks for no
    /// head or face content.
    /// </summary>
    private const string HeadlessShotVariationInstruction =
        "This batch has more than one shot and is a headless shoot. When BodyVisible is true, design a different visible body action for every shot: change at least two of weight distribution, hand and arm use, visible leg line, torso and shoulder angle, and camera angle; never repeat the same hand placement, arm position or body orientation in two shots; never copy the reference stance. At least one shot must change the gross body support from the reference — standing to seated, leaning, walking or crouching — and the batch must not use one support for every shot; hand, head or camera changes alone are not a new action. Do not author a head, face, hair, gaze or facial expression. When BodyVisible is false, present the product from a different camera angle, crop or arrangement in every shot; never repeat the same product presentation. Every shot object must include a unique short snake_case ActionKey.";

    /// <summary>
    /// Raw string literal that names the payload keys built in ApplyBatchShotPlanAsync (Frames,
    /// CameraPlan, ActionFamily, BaseShotObjects) and fixes the JSON shape the author must return,
    /// with the same Id values in the same order.
    /// </summary>
    private const string BatchShotPlanInstruction =
        """
        You are revising ONE unit of a multi-product photo batch. The environment, background, light, lens, geometry, objects and product bindings below are shared and locked: do not change the location, walls, floor, light direction, lens character, props or the supplied object list, and do not invent new locations or props. Use only the objects already listed for each shot in BaseShotObjects, plus the outfit itself; never add a prop that is not there. The attached image is the style reference; use it for movement language, styling and mood only, never copy its exact pose.
        Return exactly the same number of shots, in the same order and with the same Id values. Design NEW body actions and NEW camera/framing for this unit. Frames gives each shot's required framing: FullBody must frame head to feet including shoes with no cut at thigh, waist, knee or shin; ThreeQuarter, HalfBody, UpperBody and CloseUp must not claim a full-body crop. CameraPlan gives the required horizontal angle and camera height for each shot in order: use exactly that combination in Camera and set View to match it; never replace it with a repeated eye-level/front camera. ActionFamily is this unit's assigned action spine: every shot must be a distinct concrete action inside that family. Across every shot, every ActionKey must be unique and the action must visibly change at least two of weight distribution, hand/arm use, leg line, torso/shoulder angle, head/gaze and camera angle. Never reuse an ActionKey, action text, camera/framing signature or whole shot sequence from UsedActionKeys, UsedActions, UsedShotSignatures or UsedSequences. Do not reduce every shot to the same frontal stance or the same static pose; keep hands doing something the outfit or visible objects support. Do not invent athletic, acrobatic, crawling, sitting or floor actions.
        Return English-only JSON, no prose:
        {"Shots":[{"Id":"...","Body":"...","Hands":"...","Gaze":"...","Camera":"...","View":"...","Action":"...","ActionKey":"...","Layout":{"Placement":"...","Perspective":"...","Shadow":"..."}}]}
        Every shot object must include a concrete ActionKey in snake_case and a non-empty Camera, Action, Body, Hands and Gaze. Keep the same shot count and Id order.
        """;

    private const int FastPlanVersion = 107;
    private const int SceneCacheLimit = 16;
    private const int ProductCacheLimit = 16;
    private const string WaistbandMarker = "; waistband: ";

    /// <summary>
    /// True exactly when UnsupportedReason finds no blocker.
    /// </summary>
    public static bool Supports(StyleOutfitInputs inputs) => UnsupportedReason(inputs) is null;

    /// <summary>
    /// The checks run in a fixed order and the first failure returns, so the result names a single
    /// blocker even when several apply; null means supported.
    /// </summary>
    public static string? UnsupportedReason(StyleOutfitInputs inputs)
    {
        // A frozen look is rejected whatever the other settings are.
        if (inputs.FrozenLook is not null)
            return "frozen look";
        // A generated identity with an image is rejected whether or not Replicate is set.
        if (inputs.GeneratedIdentity && inputs.GeneratedIdentityImage is not null)
            return "generated identity continuation";
        // Replicate checks come before the general ones, so a replicate job with two references
        // reports the replicate message rather than a general one.
        if (inputs.Replicate)
        {
            // A replicate of a generated identity needs a non-blank profile; whitespace alone
            // counts as missing.
            if (inputs.GeneratedIdentity
                && string.IsNullOrWhiteSpace(inputs.GeneratedIdentityProfile)
                && inputs.GeneratedIdentityImage is null)
                return "replicate generated identity without profile";
            // Exactly one reference: zero or two both fail here.
            if (inputs.References.Count != 1)
                return "replicate requires exactly one photography reference";
            // Replicate is limited to a single shot, so a request for two shots is rejected.
            if (inputs.ShotCount != 1)
                return "replicate fast path currently supports one shot";
            // The pattern fails for a null plan, a plan with any count other than one, or a single
            // entry other than Auto.
            if (inputs.FramingPlan is not { Count: 1 } framing || framing[0] != PhotoFraming.Auto)
                return "replicate requires an auto framing plan";
        }
        // Only non-replicate jobs can reach this with zero references, since replicate already
        // required exactly one.
        if (inputs.References.Count < 1)
            return "no style reference";
        // Inclusive range: 1 and 8 products pass, while 0 and 9 return this reason.
        if (inputs.Products.Count is < 1 or > 8)
            return "product count outside 1..8";
        // Each product needs at least one image; an empty product list has already returned at the
        // previous check.
        if (inputs.Products.Any(p => p.Images.Count == 0))
            return "product without images";
        // Fails on a null plan, a length different from ShotCount, or ShotCount below one; for
        // example ShotCount 3 with two frames fails, and ShotCount 0 with an empty plan fails on
        // the last test even though the lengths match.
        if (inputs.FramingPlan is not { } frames || frames.Count != inputs.ShotCount || inputs.ShotCount < 1)
            return "framing plan missing";
        // Background and the external [Intent]/[Objects]/[Note] sections cover
        // routine person/style/clothing wording, so they are not blockers.
        _ = inputs.CaptureConstraints;
        // Reached only when every check above has passed.
        return null;
    }

    /// <summary>
    /// Returns the scene with re-authored shots for one batch unit. author receives the request,
    /// the attempt number and the token; validate supplies defect strings. It throws
    /// StyleOutfitFastPlanException when the input is malformed or when neither attempt yields a
    /// defect-free plan that the ledger accepts.
    /// </summary>
    private async static Task<JsonObject> ApplyBatchShotPlanAsync(
        JsonObject scene,
        StyleOutfitInputs inputs,
        string? savedStyleEvidence,
        StyleOutfitMediaBinding referenceBinding,
        StyleOutfitBatchShotContext batch,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        Func<JsonObject, string[]> validate,
        Action<string>? log,
        CancellationToken ct)
    {
        // Take keeps at most ShotCount frames, and the length check rejects shorter plans: with
        // ShotCount 3, a four-frame plan keeps three frames, while a two-frame plan throws.
        PhotoFraming[] frames = inputs.FramingPlan!.Take(inputs.ShotCount).ToArray();
        if (frames.Length != inputs.ShotCount)
            throw new StyleOutfitFastPlanException("fast_batch_shot_plan_invalid", "The per-unit framing plan does not match the shot count.");
        // The scene must hold a Shots array with exactly one entry per frame, because the per-unit
        // prompt pairs frames and shots by index.
        if (scene["Shots"] is not JsonArray shots || shots.Count != frames.Length)
            throw new StyleOutfitFastPlanException("fast_batch_shot_plan_invalid", "The shared scene does not contain one shot per requested frame.");
        // OfType drops null and non-object entries, so a shorter result means at least one entry
        // was not a JSON object.
        JsonObject[] baseShots = shots.OfType<JsonObject>().ToArray();
        if (baseShots.Length != frames.Length)
            throw new StyleOutfitFastPlanException("fast_batch_shot_plan_invalid", "The shared scene contains an invalid shot object.");
        // A missing Id becomes an empty string, so ShotIds keeps one entry per shot in index
        // order.
        string[] baseIds = baseShots.Select(shot => Optional(shot["Id"]) ?? "").ToArray();

        // Re-author only the body action, facing, expression, gaze and AI-owned
        // camera/framing fields. Environment, lighting, object identities,
        // product binding and every image reference remain the shared M02A
        // values. The hard constraints travel in a small deterministic user
        // prompt, so a bounded repair can be appended without rebuilding media.
        bool selfie = IsPhoneSelfie(inputs);
        // The camera plan depends on the frames, this unit's index and the selfie flag, which
        // gives different units different camera combinations.
        IReadOnlyList<string> cameraPlan = StyleOutfitBatchShotPlans.CameraPlanForUnit(frames, batch.UnitIndex, selfie);
        // True only when BodyVisible is a JSON boolean true; a missing, false or non-boolean value
        // gives false.
        bool bodyVisible = scene["BodyVisible"] is JsonValue visible
                           && visible.TryGetValue<bool>(out bool seen) && seen;
        // UnitIndex is sent 1-based (unit 0 becomes 1), as in the log messages. The environment
        // values are deep-cloned because a node that already belongs to the scene cannot be given
        // a second parent. A shot without a Use array gets an empty array, so BaseShotObjects
        // stays aligned with ShotIds.
        var data = new JsonObject
        {
            ["UnitIndex"] = batch.UnitIndex + 1,
            ["UnitCount"] = batch.UnitCount,
            ["ShotCount"] = frames.Length,
            ["Frames"] = new JsonArray(frames.Select(frame => JsonValue.Create(frame.ToString())).ToArray()),
            ["CameraPlan"] = new JsonArray(cameraPlan.Select(plan => (JsonNode)JsonValue.Create(plan)!).ToArray()),
            ["ActionFamily"] = StyleOutfitBatchShotPlans.ActionFamilyForUnit(batch.UnitIndex),
            ["ShotIds"] = new JsonArray(baseIds.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
            ["BaseShotObjects"] = new JsonArray(baseShots.Select(shot =>
                (shot["Use"] as JsonArray is { } used ? new JsonArray(used.Select(node => node?.DeepClone()).ToArray()) : [])).ToArray()) as JsonNode,
            ["Environment"] = new JsonObject
            {
                ["Shared"] = scene["Shared"]?.DeepClone(),
                ["Environment"] = scene["Environment"]?.DeepClone(),
                ["Geometry"] = scene["Geometry"]?.DeepClone(),
                ["Objects"] = scene["Objects"]?.DeepClone(),
                ["Lens"] = scene["Lens"]?.DeepClone(),
                ["PoseCamera"] = scene["PoseCamera"]?.DeepClone()
            },
            ["StylePoseEvidence"] = inputs.Replicate || Flag(inputs, "ForceNewActions") ? null
                : StylePoseEvidenceForAuthor(savedStyleEvidence),
            ["TextCompanions"] = ConstraintText(inputs, "TextCompanions"),
            ["ShotScript"] = ConstraintText(inputs, "ShotScript"),
            ["ShotScriptMix"] = ConstraintText(inputs, "ShotScriptMix")
        };
        // Only the style reference is attached, copied with its Index set to 1 as the single image
        // in this request.
        StyleOutfitMediaBinding[] media =
        [
            referenceBinding with { Index = 1 }
        ];
        // Fixed order: base contract, movement rules, lookbook and variation text for non-headless
        // jobs, the headless variant, the shot script, the selfie contract, and the
        // forced-new-action text last.
        string batchInstructions = BatchShotPlanInstruction
            + StyleMovementInstruction
            + (inputs.Headless ? "" : StaticLookbookInstruction)
            + ((inputs.ShotCount > 1 && !inputs.Headless) ? ShotVariationInstruction : "")
            + ((inputs.Headless && inputs.ShotCount > 1) ? HeadlessShotVariationInstruction : "")
            + ShotScriptInstruction(inputs)
            + (selfie ? " PHONE SELFIE ACTION CONTRACT — every shot is a smartphone selfie with a phone visible in one hand. Design one-handed actions: vary which hand holds the phone, the phone height (beside the face, chest or waist), the free hand, weight distribution, torso and shoulder angle, visible leg line and camera angle. Never author both hands adjusting clothing, both hands in pockets, a back view, or any action that needs both hands or hides the phone. Do not repeat the same phone hand, stance or camera in two shots. When the supplied frame is a completed anchor, do not author its stance at all: the opening shot must change the phone hand or height, the free hand, weight and torso angle and the camera from the anchor; a near-copy is invalid." : "")
            + (Flag(inputs, "ForceNewActions") ? ForcedNewActionInstruction : "");
        // The author call, its merge into the shared scene and the batch checks are one callback set.
        var callbacks = new StyleOutfitFastBatchShotCallbacks
        {
            batch = batch, data = data, author = author, media = media, ct = ct, frames = frames, scene = scene,
            cameraPlan = cameraPlan, inputs = inputs, bodyVisible = bodyVisible, selfie = selfie, validate = validate,
        };
        // Assigned after construction because the method group is bound to the callbacks instance,
        // which cannot be referenced inside its own initializer.
        callbacks.shotFactory = callbacks.ToBatchShot;
        // Starts empty, so the first attempt sends the plain instructions with no repair section.
        IReadOnlyList<string> localDefects = [];
        // At most two author calls; if neither produces an accepted plan, the loop ends and the
        // method throws.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The repair attempt appends up to eight defects from the previous attempt, joined
            // with "; ", so the author sees why that plan was rejected.
            string instructions = attempt == 0
                ? batchInstructions
                : batchInstructions + "\nREPAIR — the previous per-unit plan was rejected: "
                  + string.Join("; ", localDefects.Take(8))
                  + ". Return the complete JSON again with the same Id order and shot count. "
                  + "Follow CameraPlan exactly, use the assigned ActionFamily, and do not repeat "
                  + "any UsedActionKey, UsedAction or whole shot sequence; those lists are now "
                  + "populated by the units that won the claim.";
            // The attempt number is passed 1-based, so the author receives 1 and then 2.
            var planned = await callbacks.AuthorBatchPlanAsync(
                instructions, attempt + 1).ConfigureAwait(false);
            // Each attempt replaces the defect list, so the repair and the final exception report
            // only the latest failures.
            localDefects = planned.Failures;
            // A missing scene or any defect counts as a rejection; on the second attempt, continue
            // ends the loop and leads to the throw.
            if (planned.Scene is not { } specialized || localDefects.Count != 0)
            {
                // Logs the 1-based unit number and at most four defects.
                log?.Invoke($"批量镜头方案：第 {batch.UnitIndex + 1}/{batch.UnitCount} 单需要重写（{string.Join("；", localDefects.Take(4))}）。");
                continue;
            }

            // The accepted scene's shots are mapped to ledger entries; the null-forgiving operator
            // assumes that a scene which passed validation still holds a Shots array.
            StyleOutfitBatchShot[] candidates = (specialized["Shots"] as JsonArray)!
                .OfType<JsonObject>().ToArray().Select(callbacks.ToBatchShot).ToArray();
            // The per-shot signatures are joined in shot order, so the same shots in a different
            // order give a different sequence signature.
            string signature = string.Join("|", candidates.Select(shot => shot.Signature));
            // The ledger is shared by every unit in the batch; a successful registration claims
            // these actions and this sequence, and the specialized scene is returned at once.
            if (batch.Ledger.TryRegister(candidates, signature))
            {
                // Success log with the 1-based unit number and the number of actions claimed.
                log?.Invoke($"批量镜头方案：第 {batch.UnitIndex + 1}/{batch.UnitCount} 单已生成 {candidates.Length} 个动作，机位/景别已按单错开。");
                return specialized;
            }
            // An independently authored unit may finish first while this one
            // was being repaired. Re-author against the refreshed ledger rather
            // than preserving a now-possiblely-duplicated action family.
            localDefects = ["Another unit claimed the same action or whole camera sequence while this unit was authoring. Re-author against the now populated UsedActionKeys, UsedActions and UsedSequences."];
            // The collision message becomes the only defect fed into the next repair prompt; when
            // this was already the second attempt, it becomes the reason in the thrown exception
            // instead.
            log?.Invoke($"批量镜头方案：第 {batch.UnitIndex + 1}/{batch.UnitCount} 单与其他单撞车，按已用动作重写一次。");
        }

        // Reached after two rejected attempts; the message includes up to eight defects from the
        // last attempt.
        throw new StyleOutfitFastPlanException(
            "fast_batch_shot_plan_invalid",
            "The batch shot plan could not produce a unique action/camera/framing set: "
            + string.Join("; ", localDefects.Take(8)));
    }
}
