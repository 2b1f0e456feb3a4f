/*
 * Turns a model-authored creative proposal into a validated PhotoCreativePlan, and picks the input
 * sources each shot is bound to. Skeleton serializes the full output contract and strips every
 * field the program owns, producing the template the model fills. Compile rebuilds that full
 * contract and checks each reply object's keys against the stripped template. It then overlays the
 * model's fields and writes the program-owned fields itself from the Director assignments and the
 * options. PhotoCreativeReferenceSelector computes, per shot, the scene, identity and style inputs
 * and an ordered asset index list. It assumes assets are laid out as body inputs, then photography
 * inputs, then identity and product inputs.
 */
using AIVideoStudio.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using static AIVideoStudio.Core.Services.PhotoCreativeValidator;
namespace AIVideoStudio.Core.Services;

public static class PhotoCreativeProposalCompiler
{
    /// <summary>
    /// Compile writes this into Brief.Wardrobe when CreativeOutputContractVersion is below 6; in
    /// those versions Skeleton also hides Wardrobe from the model.
    /// </summary>
    public const string WardrobeContract = "Preserve the current product design, colors, prints and supplied layers; use only explicitly authorized, evidence-backed wearing states.";
    /// <summary>
    /// Model instruction text that refers to output_skeleton, the JSON returned by Skeleton; its
    /// numeric AccessoryInteraction codes have to agree with the enum cast in Compile, or
    /// AccessoryText throws.
    /// </summary>
    public const string FreeCreativePrompt = "You are one coordinated commercial photography team led by a director, with photographer, wardrobe stylist, model stylist, lighting designer and set designer.\r\nEstablish an actual scene-grounded theme and author a useful series creatively. Aim for natural performances and appealing compositions; photographic quality is reviewed after shooting, without a semantic pre-review or corrective model call.\r\nReturn ONLY the JSON proposal in output_skeleton. Copy fingerprints and ordered indices exactly. Do not output absent program-owned fields. All list fields are arrays, text is English, and no __AUTHOR__ placeholders may remain.\r\nDirector.ShotAssignments.ActionFamily uses exact strings static/walk/gesture/turn; FramingScale uses wide/medium/close. GazeDecision.Target is numeric: 1 camera, 2 observed scene element, 3 off-camera. For 2 use an exact scene ElementId; otherwise ElementId is empty. The program binds the corresponding execution metadata.\r\nAccessoryInteraction is numeric: 1 retain position, 2 follow body movement, 3 clear garment details. The selected authorized accessory source determines the actual items. Preserve every selected-source item, including items omitted from text recognition; never import reference clothes, prints, faces or accessories. Only an explicitly Restyle task can author AccessoryPlan.\r\nCurrent merchandise, selected identity, supplied layers and explicit wearing permissions remain binding. Do not change garment design, face or hairstyle, remove original accessories, invent hidden garment surfaces or manipulate closures without supported permission.\r\nPreserve the actual selected scene and its lighting unless explicit options authorize changes; use only observed physical supports and approved new props. Reference observations guide creativity, never override these constraints. Keep rejected reference-item suggestions only in DiscardedStyleNotes, which is not executed.\r\nPose, Expression, Framing, Camera, Composition and Aesthetic are creative prose. The program does not judge action alternatives, repeated ideas, crop taste or aesthetic wording. Make artistic decisions for the actual shoot; do not author final image prompts or @source/@image labels.";
    /// <summary>
    /// The statements here that extra fields are rejected and that shot indices are copied exactly
    /// are enforced by Keys and by the index check in Compile.
    /// </summary>
    public const string Prompt = "You are one coordinated commercial photography team led by a director, with photographer, wardrobe stylist, model stylist, lighting designer and set designer.\r\nReturn ONLY the creative proposal defined by output_skeleton. Do not return fields absent from that skeleton: the program owns sources, permissions, wardrobe preservation, preserved light/set contracts and executable accessory prose. Extra fields are rejected, never silently dropped.\r\nEstablish a theme grounded in the actual scene, a progressive Director.Sequence and varied ShotAssignments before authoring performance. Choose the actual gaze target only in Director.ShotAssignments.GazeDecision. The program binds shot gaze, narrative beat, action family and scale from that intent.\r\nDirector.ShotAssignments.ActionFamily is an exact lowercase string: static/walk/gesture/turn. FramingScale is an exact lowercase string: wide/medium/close. These two fields are NOT numeric enums and never free prose such as 'Standing still', 'Full Body' or 'Close Up'. Three shots need at least two distinct action families and two distinct framing scales. Choose based on the story, not a fixed shot routine.\r\nReference photographs and style observations are evidence, not executable rules. Transfer mood, color relationships, composition and suitable movement; do not transfer reference garments, prints, backpacks, faces, props or unapproved lighting. Current product and selected accessory source take priority.\r\nEvery shot has one definite Pose and Expression, no alternatives joined with 'or'. In preserved wearing mode keep hands clear of collar, zipper and fasteners; to show collar details use framing or head direction, not touching or adjusting it. Keep exact physical scene and original product intact.\r\nAuthor AccessoryInteraction as an integer: 1 preserve selected-source accessories, 2 let selected items follow body motion, 3 keep selected items clear of garment details. The selected authorized accessory source and any explicit Restyle plan determine the items; never import items from another source. 0 is unfilled. Do not name a new accessory in Pose, Composition or any role to bypass these choices. Only an explicitly Restyle task may author AccessoryPlan.\r\nBrief.Photographer and Stylist coordinate series scale, body lines and emotion, never impose eye contact on a series whose director looks at mountains or sky. Framing starts with the selected scale, including close-up, and states the supported crop.\r\nFraming must match the selected scale and the shot purpose. For example: wide portrait from head to knees; medium portrait from head to thighs; close-up portrait from head to chest. A close portrait cannot extend to mid-thigh or crop out the face while requesting a visible expression. A localized product detail can omit the face only when explicitly described as a detail crop of an evidenced garment part, with no face/expression visibility request. Hands below a chest crop still have one definite physical position, such as arms hanging by the sides; do not write 'out of frame or obscured'.\r\nPreserve EVERY accessory from the selected authorized source, including items omitted from text recognition. Never say 'retain only the beanie' or remove an original bag in any role, adaptation or shot. To discuss a rejected reference backpack, place the entire statement in DiscardedStyleNotes; do not describe removing it as an applied action. Restyle permits only its explicitly authorized changes.\r\nAesthetic carries mood, color and composition, not a second light design. Adaptations are applied decisions compatible with the current task. Put complete rejected reference observations/rules ONLY in DiscardedStyleNotes; that array is non-executable and never rendered, even when it contains several sentences. Do not paste rejected reference rules back into applied roles.\r\nReplace all __AUTHOR__ text with English. Copy fingerprints and ordered shot indices exactly; lists stay arrays and strings stay strings. GazeDecision.Target and AccessoryInteraction are numeric; ActionFamily and FramingScale use their exact string options. No Markdown or final image prompts. No new calls are requested by this protocol.";
    /// <summary>
    /// With Disallow, deserialization throws on any JSON property the target type lacks, so the
    /// Director parse and the final plan parse reject stray fields instead of dropping them.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Compile casts the model's integer straight to this enum, so any value not matching the four
    /// named members reaches the discard arm and throws instead of producing prose.
    /// </summary>
    public static string AccessoryText(PhotoCreativeAccessoryInteraction choice) => choice switch
    {
        PhotoCreativeAccessoryInteraction.Preserve => "Keep accessories from the selected authorized source in their established position.",
        PhotoCreativeAccessoryInteraction.FollowBody => "Allow accessories from the selected authorized source to move naturally with the body; preserve their established designs and wearing relationships.",
        PhotoCreativeAccessoryInteraction.ClearProduct => "Keep accessories from the selected authorized source clear of garment details; make no item changes beyond the explicit authorized accessory plan.",
        PhotoCreativeAccessoryInteraction.StyleSelected => "Use or omit the selected source's existing removable accessories exactly as the per-shot accessory plan specifies; introduce no replacement item and change no fixed person attribute.",
        _ => throw Invalid("Choose one definite selected-source accessory interaction.")
    };
    /// <summary>
    /// Compile calls this again and requires every reply object to have exactly the keys left here,
    /// so any field removed in this method can only ever be filled by the program.
    /// </summary>
    public static string Skeleton(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles)
    {
        var plan = PhotoCreativeOutputContract.Skeleton(spec, roles);
        var full = System.Text.Json.JsonSerializer.SerializeToNode(plan)!;
        // Options and the Brief entries removed next are program-owned; Compile writes
        // Brief.Lighting and Brief.SetDesigner itself after merging.
        full.AsObject().Remove("Options");
        var brief = full["Brief"]!.AsObject();
        foreach (var remove in new[] { "Lighting", "SetDesigner" }) brief.Remove(remove);
        // Before contract version 6 the brief wardrobe is the fixed WardrobeContract, so the model
        // never sees the field.
        if (spec.CreativeOutputContractVersion < 6) brief.Remove(nameof(plan.Brief.Wardrobe));
        foreach (var shotNode in full["Shots"]!.AsArray())
        {
            // Under style execution version 1 the photo identifiers in StyleApplication stay
            // program-owned; only the department fields reach the model, and Compile copies just
            // those back.
            if (spec.StyleExecutionVersion == 1)
            {
                foreach (var remove in new[] { nameof(PhotoStyleApplication.MainSource), nameof(PhotoStyleApplication.PhotoId), nameof(PhotoStyleApplication.PhotoHash) })
                    shotNode!["StyleApplication"]!.AsObject().Remove(remove);
                // When the styling policy applies, Compile fills WearingPlan from
                // StyleApplication.Wardrobe, so the model must not author it separately.
                if (PhotoShootStylingPolicy.Applies(spec)) shotNode!.AsObject().Remove(nameof(PhotoCreativeShot.WearingPlan));
            }
            // Source bindings and the director-derived fields are hidden; Compile rebinds beat,
            // action, scale, gaze and accessory prose from the assignments, and the source fields
            // keep the contract's values.
            foreach (var remove in new[] { nameof(PhotoCreativeShot.SceneSource), nameof(PhotoCreativeShot.IdentitySource), nameof(PhotoCreativeShot.StyleSources),
                nameof(PhotoCreativeShot.SourceIndices), nameof(PhotoCreativeShot.NarrativeBeat), nameof(PhotoCreativeShot.ActionFamily),
                nameof(PhotoCreativeShot.FramingScale), nameof(PhotoCreativeShot.GazeDecision), nameof(PhotoCreativeShot.Gaze),
                nameof(PhotoCreativeShot.AccessoryAction), nameof(PhotoCreativeShot.ExistingElements) }) shotNode!.AsObject().Remove(remove);
            // Each Preserve mode hides the matching per-shot fields, so the model cannot author
            // wearing, lighting or set changes, and the contract values survive the merge.
            if (spec.CreativeOptions.Wearing == PhotoWearingMode.Preserve) shotNode!.AsObject().Remove(nameof(PhotoCreativeShot.Wearing));
            if (spec.CreativeOptions.Lighting == PhotoLightingMode.Preserve)
                foreach (var remove in new[] { nameof(PhotoCreativeShot.Relight), nameof(PhotoCreativeShot.Lighting) }) shotNode!.AsObject().Remove(remove);
            if (spec.CreativeOptions.Set == PhotoSetMode.Preserve)
                foreach (var remove in new[] { nameof(PhotoCreativeShot.SetChange), nameof(PhotoCreativeShot.SetDescription), nameof(PhotoCreativeShot.NewProps) }) shotNode!.AsObject().Remove(remove);
            // AccessoryPlan is offered only for a Restyle accessory source or when the styling
            // policy applies.
            if (spec.AccessorySource != ModelPhotoAccessorySource.Restyle && !PhotoShootStylingPolicy.Applies(spec)) shotNode!.AsObject().Remove(nameof(PhotoCreativeShot.AccessoryPlan));
        }
        return full.ToJsonString();
    }
    /// <summary>
    /// Steps run in a fixed order: key checks against the stripped template, overlay onto the full
    /// contract, binding of program-owned fields, then shape validation, strict deserialization and
    /// Validate. Any failure throws; a plan is returned only after every check passes.
    /// </summary>
    public static PhotoCreativePlan Compile(string json, ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles)
    {
        // The template is regenerated from the same spec and roles, so the key checks match
        // exactly what the model was shown.
        var root = JsonNode.Parse(json)!; var template = JsonNode.Parse(Skeleton(spec, roles))!;
        // Only the top level and Brief are checked here; each shot object and its nested
        // StyleApplication are checked inside the loop.
        Keys(root, template, "proposal"); Keys(root["Brief"], template["Brief"], "Brief");
        // For example, with spec.Count 3 a reply holding two shots, or Shots given as an object,
        // throws here before any shot is read.
        if (root["Shots"] is not JsonArray providedShots || providedShots.Count != spec.Count) throw Invalid("Exact ordered proposal shot count required.");
        // The merge base is the full unstripped contract, so program-owned fields start with
        // contract values and are replaced only where the reply supplies the same key.
        var merged = System.Text.Json.JsonSerializer.SerializeToNode(PhotoCreativeOutputContract.Skeleton(spec, roles))!;
        foreach (var key in new[] { nameof(PhotoCreativePlan.Version), nameof(PhotoCreativePlan.InputFingerprint), nameof(PhotoCreativePlan.ReferenceStyleFingerprint) }) merged[key] = root[key]!.DeepClone();
        // DeepClone is needed because a JsonNode can have only one parent; adding a node still
        // attached to root would throw.
        foreach (var property in root["Brief"]!.AsObject()) merged["Brief"]![property.Key] = property.Value!.DeepClone();
        // Director is parsed from the merged Brief with Strict, so unknown assignment fields fail
        // here.
        var direction = System.Text.Json.JsonSerializer.Deserialize<PhotoCreativeDirection>(merged["Brief"]!["Director"]!, Strict)!;
        // Basic director validation is used when it applies; otherwise the contract check runs,
        // with a flag set for contract versions below 5. Sequence must also hold one entry per
        // shot, because Sequence[i] is read in the loop.
        if (!(PhotoDirectorBasicValidation.Applies(spec) ? PhotoDirectorBasicValidation.Assignments(direction.ShotAssignments, spec.Count)
            : PhotoCreativeOutputContract.ValidAssignments(direction.ShotAssignments, spec.Count, spec.CreativeOutputContractVersion < 5)) || direction.Sequence.Count != spec.Count)
            throw Invalid("Complete director assignments and sequence required.");
        for (int i = 0; i < providedShots.Count; i++) {
            // Indices must read 1, 2, 3 in order; a reply listing shots as 2, 1, 3 fails on the
            // first shot.
            Keys(providedShots[i], template["Shots"]![i], $"Shots[{i}]"); if (providedShots[i]!["Index"]!.GetValue<int>() != i + 1) throw Invalid("Proposal shot indices must remain ordered.");
            var shot = (JsonObject)merged["Shots"]![i]!; foreach (var property in providedShots[i]!.AsObject()) {
                // For StyleApplication under version 1 only the three departments are checked and
                // copied, so the identifier fields keep the values the contract built.
                if (spec.StyleExecutionVersion == 1 && property.Key == nameof(PhotoCreativeShot.StyleApplication)) {
                    Keys(property.Value!, template["Shots"]![i]![property.Key], nameof(PhotoCreativeShot.StyleApplication));
                    foreach (var department in new[] { nameof(PhotoStyleApplication.Photographer), nameof(PhotoStyleApplication.Wardrobe), nameof(PhotoStyleApplication.Performance) }) {
                        Keys(property.Value![department]!, template["Shots"]![i]![property.Key]![department], $"StyleApplication.{department}");
                        shot[property.Key]![department] = property.Value[department]!.DeepClone();
                    }
                } else shot[property.Key] = property.Value!.DeepClone();
            } {
                // These assignments run after the model's properties are copied. The keys involved
                // were absent from the template, so the model could not supply them.
                var assignment = direction.ShotAssignments[i]; if (PhotoShootStylingPolicy.Applies(spec) && spec.StyleExecutionVersion == 1) shot[nameof(PhotoCreativeShot.WearingPlan)] = shot["StyleApplication"]!["Wardrobe"]!.DeepClone();
                // The lowercase strings the team authors are parsed into the assignment record
                // through Strict first and copied as strings into PhotoCreativePlan.
                shot[nameof(PhotoCreativeShot.NarrativeBeat)] = direction.Sequence[i]; shot[nameof(PhotoCreativeShot.ActionFamily)] = assignment.ActionFamily;
                shot[nameof(PhotoCreativeShot.FramingScale)] = assignment.FramingScale;
                // GazeDecision is re-serialized from the strictly parsed record rather than taken
                // from the raw reply.
                shot[nameof(PhotoCreativeShot.GazeDecision)] = System.Text.Json.JsonSerializer.SerializeToNode(assignment.GazeDecision);
                // The gaze prose needs the shot's SceneSource; the model cannot author it, so it
                // still holds the value the contract built.
                shot[nameof(PhotoCreativeShot.Gaze)] = PhotoCreativeConsistency.GazeText(
                    assignment.GazeDecision, spec, shot[nameof(PhotoCreativeShot.SceneSource)]!.GetValue<int>());
                // AccessoryInteraction was required by the key check. An unfilled or unknown
                // number makes AccessoryText throw, so the proposal fails here.
                shot[nameof(PhotoCreativeShot.AccessoryAction)] = AccessoryText((PhotoCreativeAccessoryInteraction)shot[nameof(PhotoCreativeShot.AccessoryInteraction)]!.GetValue<int>());
            }
        }
        // In fixed-scene mode the first shot's preserved Lighting and SetDescription stand for the
        // whole brief.
        var first = merged["Shots"]![0]!;
        if (spec.CreativeOutputContractVersion < 6) merged["Brief"]![nameof(PhotoCreativeBrief.Wardrobe)] = WardrobeContract;
        // Preserve with FixedScene copies the first shot's lighting text. Preserve with other
        // reference modes, or any lighting mode with DiscoverScenes, gets the per-scene
        // preservation sentence; everything else gets the authorized-per-shot sentence.
        merged["Brief"]![nameof(PhotoCreativeBrief.Lighting)] = spec.CreativeOptions.Lighting == PhotoLightingMode.Preserve
            ? spec.CreativeOptions.Reference == PhotoReferenceMode.FixedScene ? first[nameof(PhotoCreativeShot.Lighting)]!.DeepClone() : JsonValue.Create("Preserve each selected scene's observed lighting.")!
            : JsonValue.Create(spec.CreativeOptions.Reference == PhotoReferenceMode.DiscoverScenes
                ? "Preserve each selected scene's observed lighting."
                : "Use only authorized per-shot lighting decisions; retain original illumination whenever Relight is false.")!;
        // Same selection for the set: fixed-scene preservation copies the first shot's
        // SetDescription, other preservation uses a per-scene sentence, and non-preserve modes
        // defer to per-shot decisions.
        merged["Brief"]![nameof(PhotoCreativeBrief.SetDesigner)] = spec.CreativeOptions.Set == PhotoSetMode.Preserve
            ? spec.CreativeOptions.Reference == PhotoReferenceMode.FixedScene ? first[nameof(PhotoCreativeShot.SetDescription)]!.DeepClone() : JsonValue.Create("Preserve each selected scene's observed background.")!
            : JsonValue.Create("Use only the explicitly authorized per-shot set decisions and approved props.")!;
        // The merged JSON is shape-checked as text before any typed deserialization.
        var text = merged.ToJsonString(); PhotoCreativeOutputContract.ValidateShape(text, spec);
        // Strict deserialization rejects any property PhotoCreativePlan lacks; Validate then
        // checks the plan against spec and roles before it is returned.
        var plan = System.Text.Json.JsonSerializer.Deserialize<PhotoCreativePlan>(text, Strict)!; Validate(plan, spec, roles); return plan;
    }
    /// <summary>
    /// Fails when the node is not an object, when its key set differs from the schema's in either
    /// direction, or when any value is JSON null. For example, a reply that adds Options or omits
    /// Brief is rejected.
    /// </summary>
    private static void Keys(JsonNode? node, JsonNode schema, string path) { if (node is not JsonObject obj || !obj.Select(p => p.Key).ToHashSet().SetEquals(schema.AsObject().Select(p => p.Key)) || obj.Any(p => p.Value is null)) throw Invalid($"Unexpected or missing model-owned fields at {path}; program contracts cannot be overwritten."); }
}

public static class PhotoCreativeReferenceSelector
{
    /// <summary>
    /// FixedScene returns the configured source, or -1 when none is set, which SelectForIdentity's
    /// range check rejects. Otherwise the index is an offset into the photography block: with
    /// BodyCount 2 and ReferenceNumber returning 1, the scene is asset 2.
    /// </summary>
    public static int SceneSource(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
        => spec.CreativeOptions?.Reference == PhotoReferenceMode.FixedScene
        ? spec.CreativeOptions.FixedSceneSource.GetValueOrDefault(-1)
        : roles.BodyCount + ImageShotPairing.ReferenceNumber(shot, roles.StyleCount) - 1;
    /// <summary>
    /// A non-null director fallback takes precedence over the configured identity source.
    /// </summary>
    public static int IdentitySource(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
        => DirectorIdentityFallback.Resolve(spec, roles, shot) ?? ConfiguredIdentitySource(spec, roles, shot);
    /// <summary>
    /// Specified points at the first index after the photography block. Photography uses the shot's
    /// scene when there is no ReferenceStyle, and the first photography input when there is. Any
    /// other source uses OutfitIdentityIndex.
    /// </summary>
    internal static int ConfiguredIdentitySource(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
        => roles.IdentitySource == ModelPhotoIdentitySource.Specified ? roles.BodyCount + roles.StyleCount
            : roles.IdentitySource == ModelPhotoIdentitySource.Photography
                ? spec.ReferenceStyle is null ? PhotoCreativeReferenceSelector.SceneSource(spec, roles, shot) : roles.BodyCount
                : roles.OutfitIdentityIndex;
    public static PhotoCreativeBinding Select(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot)
        => SelectForIdentity(spec, roles, shot, IdentitySource(spec, roles, shot));
    /// <summary>
    /// The person is supplied by the caller, so a binding can be built for an identity other than
    /// the resolved one.
    /// </summary>
    internal static PhotoCreativeBinding SelectForIdentity(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, int shot, int person)
    {
        PhotoCreativeValidator.ValidateOptions(spec, roles);
        // ValidateOptions runs before the null check on CreativeOptions here. The shot number is
        // one-based, from 1 to spec.Count.
        if (!roles.IsValid || spec.Assets.Count != roles.Total || shot < 1 || shot > spec.Count || spec.CreativeOptions is null) throw Invalid("Missing roles, options or shot index.");
        var scene = SceneSource(spec, roles, shot);
        // With BodyCount 2 and StyleCount 3, the scene must be 2, 3 or 4; the -1 from an unset
        // fixed scene fails here.
        if (scene < roles.BodyCount || scene >= roles.BodyCount + roles.StyleCount) throw Invalid("Fixed scene must be one of the photography inputs.");
        // Under single-pass version 1 the scene type is treated as unknown, so later type filters
        // accept every input.
        var sceneType = spec.DirectorSinglePassVersion == 1 ? "unknown" : SceneType(spec, scene);
        // Style sources are empty under single-pass version 1, style execution version 1, or with
        // no reference style and inference version 0. Otherwise they are other photography inputs
        // whose type matches or is unknown on either side, exact matches first. Ties are broken by
        // the SHA-256 hex of task, shot and asset hash, giving a stable per-shot order; at most
        // two are kept.
        var style = spec.DirectorSinglePassVersion == 1 || spec.StyleExecutionVersion == 1 ||
                    (spec.ReferenceStyle is null && spec.ReferenceStyleInferenceVersion == 0) ? [] : Enumerable.Range(roles.BodyCount, roles.StyleCount).Where(i => i != scene)
            .Where(i => sceneType == "unknown" || SceneType(spec, i) == "unknown" || SceneType(spec, i) == sceneType)
            .OrderByDescending(i => SceneType(spec, i) == sceneType ? 1 : 0)
            .ThenBy(i => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{spec.TaskId}:{shot}:{spec.Assets[i].Hash}"))), StringComparer.Ordinal).Take(2).ToList();
        // The order is scene first, then all body inputs, the chosen style inputs, and the whole
        // identity and product block.
        var indices = new List<int> { scene }; indices.AddRange(Enumerable.Range(0, roles.BodyCount)); indices.AddRange(style); indices.AddRange(Enumerable.Range(roles.BodyCount + roles.StyleCount, roles.IdentityCount + roles.ProductCount));
        // The head index is added only when HeadIndex returns one for this person.
        indices.Add(person); if (spec.HeadIndex(person) is int head) indices.Add(head);
        // Distinct keeps the first occurrence. When the person equals the scene, as in Photography
        // identity without a reference style, the index appears once, in the scene position.
        return new(scene, person, style, indices.Distinct().ToList());
    }
    internal static System.Text.Json.JsonElement Scene(ModelPhotoGenerationSpec spec, int source) { using var doc = System.Text.Json.JsonDocument.Parse(spec.PhotographyScenesJson); var scenes = doc.RootElement.GetProperty("scenes").EnumerateArray().Where(s => s.GetProperty("source_ref").GetString() == $"@source{source + 1}").ToArray(); if (scenes.Length != 1) throw Invalid("Missing or duplicate photographic scene."); return scenes[0].Clone(); }
    /// <summary>
    /// A missing scene_type or a JSON null value both count as unknown; a missing or duplicate
    /// scene still throws through Scene.
    /// </summary>
    private static string SceneType(ModelPhotoGenerationSpec spec, int source) => Scene(spec, source).TryGetProperty("scene_type", out var v) ? v.GetString() ?? "unknown" : "unknown";
}
/// <summary>
/// Result of SelectForIdentity: chosen scene and identity indices, up to two style sources, and the
/// deduplicated ordered asset indices.
/// </summary>
public sealed record PhotoCreativeBinding(int SceneSource, int IdentitySource, List<int> StyleSources, List<int> SourceIndices);
