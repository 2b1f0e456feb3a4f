/*
 * Defines the JSON output contract that a model must follow when it writes a photo-shoot creative
 * plan, and checks and lightly repairs what comes back. The three prompt texts state the contract
 * rules for each version. Skeleton builds a placeholder plan from the spec, and ValidAssignments
 * checks the director's per-shot choices. ValidateShape rejects model JSON that lacks required
 * fields for the spec's contract version. NormalizeStyle and NormalizePlan make narrow structural
 * repairs, and only when the output's InputFingerprint matches the current input. Both repairs
 * return through Result, which always hashes the raw text so the model's original output stays
 * identifiable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Stateless helpers: every method works only from its arguments, so the methods can be called in
/// any order and from several threads at once.
/// </summary>
public static class PhotoCreativeOutputContract
{
    /// <summary>
    /// Contract v3 text, used with ValidateShape's version-3 checks, which require GazeDecision
    /// {Target, ElementId} on each director assignment and on each shot.
    /// </summary>
    public const string PromptV3 = "Consistency contract v3: In EACH Director.ShotAssignments entry choose GazeDecision {Target,ElementId}; copy it exactly into the corresponding shot. Target is numeric: 1 camera, 2 observed scene element, 3 off-camera. 0 is an unfilled placeholder and cannot pass. ElementId is empty for 1/3; for 2 use an exact observed ID from that shot's scene.\r\nCopy the exact Gaze string from gaze_contracts for that chosen target. Do not invent a synonym or another target in Pose, Director.Sequence or NarrativeBeat. Looking at mountains must not become looking at the camera. Body orientation may differ from eye direction, but keep that distinction explicit.\r\nIf any shot preserves lighting, Brief.Aesthetic describes ONLY mood, colors, subject scale and composition, never sunlight, lighting or shadows. The scene Lighting contract is the single authority for physical illumination. No role, director text, camera or adaptation may claim unsupported hard/soft light or deep/sharp shadows.\r\nDiscuss rejected reference illumination only as an Adaptations sentence starting 'Discarded lighting suggestion:'. Do not say that conflicting reference lighting was maintained or applied. Keep actual Brief.Lighting and shot Lighting as required by the preserved scene; evidence about reference light is not permission to use it.\r\nFor PerReference scene mode with preserved lighting, Brief.Lighting must be exactly \"Preserve each selected scene's observed lighting.\"; each shot retains its own actual scene Lighting. Do not merge different scene lights into one global design.";
    /// <summary>
    /// Contract v2 text; it matches the Director block that Skeleton emits and the Director and
    /// NarrativeBeat fields that ValidateShape requires once CreativeOutputContractVersion is 2 or
    /// more.
    /// </summary>
    public const string PromptV2 = "Output contract v2: Start with Brief.Director before the five execution roles. Director has Theme, Concept, SceneRelationship, Sequence (one narrative beat string per photograph), SceneAnchors [{Source,ElementIds,NarrativeUse}]. Each used scene needs one anchor with real observed element IDs and an explanation of its role in the story, not just decoration.\r\nThe director proposes a concrete, scene-grounded concept and emotional progression. Snowy outdoors must remain a lived outdoor situation, not anonymous studio posing; a studio also needs an intentional concept tied to its observed space. Never invent a location, prop, weather or lighting to support the story.\r\nIf an observed scene has no recognized element IDs, its anchor ElementIds remains [] and NarrativeUse must rely on the observed background; do not invent IDs to fill the list.\r\nEach shot NarrativeBeat copies the corresponding Director.Sequence entry. Its action, gaze, expression, framing, wardrobe and treatment must serve that beat as well as product visibility. Director.ShotAssignments chooses ActionFamily (static/walk/gesture/turn) and FramingScale (wide/medium/close) for every Index, in story order. Do not mechanically impose a static/walk/gesture routine; the director's concept determines the action and scale. Three photos need at least two action families and two framing scales.\r\nUse output_skeleton as the COMPLETE JSON structure. Replace every __AUTHOR__ text with authored English. Do not omit ANY fields. Copy program-owned fingerprints, Options and source indices; copy shot ActionFamily and FramingScale from the director's corresponding assignment. Framing starts with its scale word and specifies a precise supported crop. Author one definite action, never alternatives joined by 'or'.\r\nAccessoryPlan is ALWAYS a JSON STRING: \"\" for fixed accessories, authored English only for authorized Restyle. It is NEVER an array, object or null. AccessoryAction, Pose, Framing, Camera, Lighting and SetDescription are also strings. Only actual list fields are arrays.\r\nWearing remains an array of evidence-backed decisions. Empty evidence requires []. In Preserve mode, do not manipulate or touch zipper pulls, buttons or closures in Pose or AccessoryAction; use a non-contact gesture clear of fasteners. Do not hide a wearing change in free prose.\r\nWith Relight=false copy the exact observed scene Lighting from the skeleton. With SetChange=0 copy its exact SetDescription. For a fixed preserved scene copy Brief.Lighting and Brief.SetDesigner exactly too. Do not import rim lights, backlight, tree lines or other unobserved scenery into any narrative, pose or camera description. Camera crop and depth of field can vary without changing the actual scene.";
    /// <summary>
    /// Contract v1 text; NormalizePlan's wrapping of a lone Adaptations string into an array is the
    /// repair for its first rule.
    /// </summary>
    public const string Prompt = "Output contract v1: Brief.Adaptations MUST be an array of strings, even for one decision. All collection fields MUST be arrays, never strings or null.\r\nCopy exact InputFingerprint, ReferenceStyleFingerprint (when supplied), Options and original source bindings. Never renumber sources by upload order.\r\nWearing is ONLY executable part/state decisions from WearingEvidence, not garment descriptions. With empty WearingEvidence use Wearing:[] in EVERY shot. Preserve mode defaults to the original wearing; do not invent zipper opening, cuffs, tucking or inner layers. Put explanatory styling prose in Brief.Wardrobe.\r\nCopy each series_slots ActionFamily and FramingScale. Framing MUST start with its scale word (wide, medium, close), followed by a precise crop. These are relative subject scales, not permission to invent unseen shoes or rear garment details.\r\nFor three shots: static silhouette overview, walking movement, close gesture/detail portrait. Change body mechanics and crop, not just gaze or wording. Keep the merchandise identifiable in every crop; leave closure and key design areas unobstructed.\r\nIn preserve lighting mode use the selected scene's observed lighting throughout Brief and Shots; conflicting extracted hard/soft light is recorded as a discarded suggestion in Adaptations. Do not recreate the reference person's clothes, face or props.";

    /// <summary>
    /// Cycles three fixed action/scale pairs by (i-1)%3, so count 4 yields static/wide,
    /// walk/medium, gesture/close, static/wide; "turn" is never produced here, though
    /// ValidAssignments accepts it; count 0 gives an empty array.
    /// </summary>
    public static object[] Slots(int count) =>
        Enumerable.Range(1, count).Select(i => new
        {
            Index = i,
            ActionFamily = (new[] { "static", "walk", "gesture" })[(i - 1) % 3],
            FramingScale = (new[] { "wide", "medium", "close" })[(i - 1) % 3]
        }).ToArray();

    /// <summary>
    /// Checks a director's shot assignments against the shot count; NormalizePlan calls it with the
    /// default requireVariation to decide whether assignments may be copied into shots.
    /// </summary>
    public static bool ValidAssignments(IReadOnlyList<PhotoCreativeShotAssignment>? assignments,
        int count, bool requireVariation = true)
    {
        // A null list or one of the wrong length fails outright; for count 0 an empty list passes.
        if (assignments is null || assignments.Count != count) return false;
        // Each entry must be non-null, carry Index equal to its position plus one (so entries must
        // be in story order), and use an exact, case-sensitive value from the allowed
        // vocabularies.
        if (!assignments.Select((a, i) => a is not null && a.Index == i + 1
                && new[] { "static", "walk", "gesture", "turn" }.Contains(a.ActionFamily)
                && new[] { "wide", "medium", "close" }.Contains(a.FramingScale)).All(v => v))
            return false;
        // Variation is only enforced for three or more shots: for example static/wide,
        // static/medium, walk/medium passes (two families, two scales), while three static entries
        // fail even with three different scales.
        return !requireVariation || count < 3 || (assignments.Select(a => a.ActionFamily).Distinct().Count() >= 2
            && assignments.Select(a => a.FramingScale).Distinct().Count() >= 2);
    }

    /// <summary>
    /// Builds the complete plan structure the model must fill; "__AUTHOR__" marks model-authored
    /// text, while fingerprints, options, source bindings and observed scene facts are filled in by
    /// the program.
    /// </summary>
    public static PhotoCreativePlan Skeleton(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles)
    {
        // Shots are numbered from 1 to spec.Count, the same numbering ValidAssignments and
        // NormalizePlan expect.
        var shots = Enumerable.Range(1, spec.Count).Select(i =>
        {
            // The per-shot binding chooses which asset supplies the scene and identity; the scene
            // JSON is then read from the source that binding picked.
            var b = PhotoCreativeReferenceSelector.Select(spec, roles, i);
            var scene = PhotoCreativeReferenceSelector.Scene(spec, b.SceneSource);
            // Lighting, SetDescription and ExistingElements are copied straight from the scene's
            // "lighting", "background" and "elements[].id" properties, so the model receives
            // observed facts rather than placeholders; StyleApplication is filled only for style
            // execution version 1, and WearingPlan only when the styling policy applies.
            return new PhotoCreativeShot
            {
                Index = i,
                SceneSource = b.SceneSource,
                IdentitySource = b.IdentitySource,
                WearingPlan = PhotoShootStylingPolicy.Applies(spec)
                    ? new PhotoStyleDecision("__AUTHOR__", "__AUTHOR__", "__AUTHOR__") : null,
                StyleApplication = spec.StyleExecutionVersion == 1
                    ? new(b.SceneSource, PhotoStyleExecution.Photo(spec, b.SceneSource).PhotoId,
                        spec.Assets[b.SceneSource].Hash)
                    : null,
                SourceIndices = b.SourceIndices.ToList(),
                StyleSources = b.StyleSources.ToList(),
                ActionFamily = "__AUTHOR__",
                FramingScale = "__AUTHOR__",
                NarrativeBeat = "__AUTHOR__",
                Purpose = "__AUTHOR__",
                Pose = "__AUTHOR__",
                Gaze = "__AUTHOR__",
                Expression = "__AUTHOR__",
                Framing = "__AUTHOR__",
                Camera = "__AUTHOR__",
                Composition = "__AUTHOR__",
                Lighting = scene.GetProperty("lighting").GetString()!,
                SetDescription = scene.GetProperty("background").GetString()!,
                AccessoryAction = "__AUTHOR__",
                ExistingElements = scene.GetProperty("elements").EnumerateArray()
                    .Select(e => e.GetProperty("id").GetString()!).ToList()
            };
        }).ToList();
        // Brief.Lighting picks the first matching case: with a fixed scene and scene lighting, it
        // copies shot 1's observed lighting; otherwise, with contract v3 and per-reference scenes,
        // it uses the fixed preserve sentence the v3 prompt demands; otherwise it is a
        // placeholder. SetDesigner copies shot 1's set only for a fixed scene with the original
        // set.
        return new()
        {
            InputFingerprint = PhotoCreativePlanner.Fingerprint(spec, roles),
            ReferenceStyleFingerprint = spec.InferredReferenceStyle?.InputFingerprint ?? "",
            Options = spec.CreativeOptions, Shots = shots,
            Brief = new()
            {
                Goal = "__AUTHOR__", Aesthetic = "__AUTHOR__",
                Photographer = "__AUTHOR__", Wardrobe = "__AUTHOR__",
                Stylist = "__AUTHOR__",
                Lighting = spec.CreativeOptions.Reference == PhotoReferenceMode.FixedScene && spec.CreativeOptions.Lighting == PhotoLightingMode.Scene
                    ? shots[0].Lighting : spec.CreativeOutputContractVersion >= 3
                        && spec.CreativeOptions.Reference == PhotoReferenceMode.PerReference
                    ? "Preserve each selected scene's observed lighting." : "__AUTHOR__",
                SetDesigner = spec.CreativeOptions.Reference == PhotoReferenceMode.FixedScene &&
                    spec.CreativeOptions.Set == PhotoSetMode.Original ? shots[0].SetDescription : "__AUTHOR__",
                Director = new()
                {
                    Theme = "__AUTHOR__", Concept = "__AUTHOR__", SceneRelationship = "__AUTHOR__",
                    Sequence = Enumerable.Repeat("__AUTHOR__", spec.Count).ToList(),
                    ShotAssignments = Enumerable.Range(1, spec.Count)
                        .Select(i => new PhotoCreativeShotAssignment(i, "__AUTHOR__", "__AUTHOR__")).ToList(),
                    SceneAnchors = shots.Select(s => s.SceneSource).Distinct()
                        .Select(source =>
                        {
                            // One anchor is built per distinct scene source, in the order shots
                            // first use them.
                            var scene = PhotoCreativeReferenceSelector.Scene(spec, source);
                            // Pre-fills at most the first observed element ID; a scene with no
                            // elements gets [], which the v2 prompt says must stay empty.
                            return new PhotoCreativeSceneAnchor(source,
                                scene.GetProperty("elements").EnumerateArray().Take(1)
                                    .Select(e => e.GetProperty("id").GetString()!).ToList(), "__AUTHOR__");
                        }).ToList()
                },
                Adaptations = ["__AUTHOR__"]
            }
        };
    }

    /// <summary>
    /// Throws through PhotoCreativeValidator.Invalid on the first missing group; it checks presence
    /// only, not value types or contents.
    /// </summary>
    public static void ValidateShape(string json, ModelPhotoGenerationSpec spec)
    {
        // Malformed text makes Parse throw; a literal JSON null parses to null, which the first
        // Require rejects because it is not an object.
        var n = JsonNode.Parse(json)!;
        Require(n, "Version InputFingerprint Options Brief Shots");
        // The reference-style fingerprint is only demanded when reference style inference version
        // 1 is active.
        if (spec.ReferenceStyleInferenceVersion == 1) Require(n, "ReferenceStyleFingerprint");
        Require(n["Options"]!, "Wearing Lighting Set Reference Goal AllowedNewProps");
        // The null-conditional means a spec without CreativeOptions skips the FixedSceneSource
        // requirement instead of throwing here.
        if (spec.CreativeOptions?.Reference == PhotoReferenceMode.FixedScene)
            Require(n["Options"]!, "FixedSceneSource");
        Require(n["Brief"]!, "Goal Aesthetic Photographer Wardrobe Stylist Lighting SetDesigner Adaptations");
        // The array check has to come before the per-shot loops, which would otherwise index into
        // something that is not an array.
        if (n["Shots"] is not JsonArray shots)
            throw PhotoCreativeValidator.Invalid("Shots must be an array.");
        foreach (var s in shots)
            Require(s!, "Index Purpose ActionFamily FramingScale SceneSource IdentitySource StyleSources SourceIndices Wearing Pose Gaze Expression Framing Camera Composition Lighting Relight SetDescription SetChange ExistingElements ContactSupports NewProps AccessoryAction AccessoryPlan");
        // WearingPlan and its three parts are required only when the styling policy applies,
        // matching Skeleton, which leaves WearingPlan null otherwise.
        if (PhotoShootStylingPolicy.Applies(spec))
            foreach (var s in shots)
            {
                Require(s!, "WearingPlan");
                Require(s!["WearingPlan"]!, "Observation Decision Reason");
            }
        // The version checks stack: a v3 spec must also pass every v2 check, since both blocks
        // run.
        if (spec.CreativeOutputContractVersion >= 2)
        {
            Require(n["Brief"]!, "Director");
            Require(n["Brief"]!["Director"]!, "Theme Concept SceneRelationship Sequence SceneAnchors ShotAssignments");
            foreach (var s in shots)
                Require(s!, "NarrativeBeat");
        }
        if (spec.CreativeOutputContractVersion >= 3)
        {
            // The Director object itself was already required by the v2 block, so the chained
            // null-forgiving indexers reach an existing node here.
            if (n["Brief"]!["Director"]!["ShotAssignments"] is not JsonArray director)
                throw PhotoCreativeValidator.Invalid("Director assignments must be an array.");
            foreach (var a in director)
            {
                Require(a!, "GazeDecision"); Require(a!["GazeDecision"]!, "Target ElementId");
            }
            foreach (var s in shots)
            {
                Require(s!, "GazeDecision");
                Require(s!["GazeDecision"]!, "Target ElementId");
            }
        }
    }

    /// <summary>
    /// Keys are space-separated; a key whose value is JSON null counts as missing, and the error
    /// names the whole key group rather than the specific missing key.
    /// </summary>
    private static void Require(JsonNode node, string keys)
    {
        if (node is not JsonObject obj || keys.Split(' ').Any(k => !obj.ContainsKey(k) || obj[k] is null))
            throw PhotoCreativeValidator.Invalid("Missing required JSON fields: " + keys);
    }

    /// <summary>
    /// Makes up to three repairs to reference-style analysis output, each gated on the fingerprint
    /// matching and on an exact expected shape; sources holds the spec.Assets positions of
    /// "photography" assets, in asset order.
    /// </summary>
    public static PhotoOutputNormalization NormalizeStyle(string json, ModelPhotoGenerationSpec spec)
    {
        var n = JsonNode.Parse(json)!; var changes = new List<string>();
        var sources = spec.Assets.Select((a, i) => (a, i)).Where(x => x.a.Role == "photography")
            .Select(x => x.i).ToArray();
        // Accepts a Dimensions object only when it has exactly the five role keys and each value's
        // Role equals its key, e.g. "lighting": {Role:"lighting", ...}.
        if (n["InputFingerprint"]?.GetValue<string>() == PhotoReferenceStyleAnalysis.Fingerprint(spec) &&
            n["Dimensions"] is JsonObject dimensionMap && dimensionMap.Count == 5 &&
            new HashSet<string>(new[] { "photographer", "wardrobe", "stylist", "lighting", "set_designer" }, StringComparer.Ordinal)
                .SetEquals(dimensionMap.Select(p => p.Key)) &&
            dimensionMap.All(p => p.Value is JsonObject o && o["Role"] is JsonValue role && role.TryGetValue<string>(out var r) && r == p.Key))
        {
            // DeepClone is needed because a JsonNode cannot have two parents; the array follows
            // the object's property order.
            n["Dimensions"] = new JsonArray(dimensionMap.Select(p => p.Value!.DeepClone()).ToArray());
            changes.Add("Dimensions: exact five matching role-keyed objects transported as an array; all fields and model prose preserved.");
        }
        // Runs after the first repair, so a Dimensions map converted above can qualify here; it
        // handles one photography asset that is not at position 0 being reported under the model's
        // local index 0.
        if (n["InputFingerprint"]?.GetValue<string>() == PhotoReferenceStyleAnalysis.Fingerprint(spec) &&
            sources.Length == 1 && sources[0] != 0 && n["Photos"] is JsonArray photos && photos.Count == 1 &&
            photos[0]?["Source"]?.GetValue<int>() == 0 && n["Dimensions"] is JsonArray dimensions && dimensions.Count == 5 &&
            dimensions.All(d => d?["EvidenceSources"] is JsonArray a && a.Count == 1 && a[0]?.GetValue<int>() == 0))
        {
            // For example, with sources [2], Photos[0].Source 0 becomes 2, and every dimension's
            // EvidenceSources [0] becomes [2].
            photos[0]!["Source"] = sources[0];
            foreach (var d in dimensions)
                d!["EvidenceSources"] = new JsonArray(sources[0]);
            changes.Add($"Unique photography reference: local index 0 -> original index {sources[0]}; all visual prose preserved.");
        }
        // For several references whose original positions are not already 0..n-1 (e.g. [1,3]):
        // photos must already carry the original indices in order, and each dimension must cite
        // exactly the local set {0,1} in any order, which is then replaced by [1,3].
        if (n["InputFingerprint"]?.GetValue<string>() == PhotoReferenceStyleAnalysis.Fingerprint(spec) &&
            sources.Length > 1 && !sources.SequenceEqual(Enumerable.Range(0, sources.Length)) &&
            n["Photos"] is JsonArray multiplePhotos && multiplePhotos.Count == sources.Length &&
            multiplePhotos.Select((p, i) => p?["Source"]?.GetValue<int>() == sources[i]).All(v => v) &&
            n["Dimensions"] is JsonArray multipleDimensions && multipleDimensions.Count == 5 &&
            multipleDimensions.All(d => d?["EvidenceSources"] is JsonArray a && a.Count == sources.Length &&
                a.Select(v => v!.GetValue<int>()).Order().SequenceEqual(Enumerable.Range(0, sources.Length))))
        {
            foreach (var dimension in multipleDimensions)
                dimension!["EvidenceSources"] = JsonSerializer.SerializeToNode(sources);
            changes.Add("Complete group EvidenceSources local range bound to all supplied original photography indices; per-photo bindings and visual prose preserved.");
        }
        // Result returns the original text untouched when no repair applied.
        return Result(json, n, changes);
    }

    /// <summary>
    /// Repairs a creative plan only when its InputFingerprint equals the planner fingerprint for
    /// this spec and roles; a mismatching plan is returned unchanged.
    /// </summary>
    public static PhotoOutputNormalization NormalizePlan(string json, ModelPhotoGenerationSpec spec,
        ImagePromptMaster.Roles roles)
    {
        var n = JsonNode.Parse(json)!; var changes = new List<string>();
        if (n["InputFingerprint"]?.GetValue<string>() == PhotoCreativePlanner.Fingerprint(spec, roles))
        {
            // A lone string Adaptations is wrapped in a one-element array; an array or any other
            // shape is left alone.
            if (n["Brief"]?["Adaptations"] is JsonValue adaptation && adaptation.TryGetValue<string>(out var text))
            {
                n["Brief"]!["Adaptations"] = new JsonArray(text);
                changes.Add("Brief.Adaptations: single string wrapped in one-element array; prose preserved.");
            }
            // Fills a missing (or JSON null) ReferenceStyleFingerprint only after the current
            // profile has been passed to PhotoReferenceStyleAnalysis.Validate.
            if (spec.ReferenceStyleInferenceVersion == 1 && spec.InferredReferenceStyle is { } profile &&
                n["ReferenceStyleFingerprint"] is null)
            {
                PhotoReferenceStyleAnalysis.Validate(profile, spec);
                n["ReferenceStyleFingerprint"] = profile.InputFingerprint;
                changes.Add("Missing ReferenceStyleFingerprint bound from the validated current task profile and matching input fingerprint.");
            }
            // Per-shot repairs run only when the shot count equals spec.Count and each shot's
            // Index equals its position plus one, so a shot can be paired with its assignment by
            // position.
            if (spec.CreativeOutputContractVersion >= 1 && n["Shots"] is JsonArray shots &&
                shots.Count == spec.Count && shots.Select((s, i) => s?["Index"]?.GetValue<int>() == i + 1).All(v => v))
                for (var index = 0; index < shots.Count; index++)
                {
                    var s = shots[index]!;
                    // The assignments are read again for each shot; for contract v1 none are read.
                    var director = spec.CreativeOutputContractVersion >= 2 &&
                        n["Brief"]?["Director"]?["ShotAssignments"] is { } assignments
                        ? JsonSerializer.Deserialize<List<PhotoCreativeShotAssignment>>(assignments)
                        : null;
                    // In v1 the expected pair uses the same three-way cycle as Slots; from v2 on
                    // it comes from the director, and only when the whole director list passes
                    // ValidAssignments; otherwise nothing is filled.
                    var expected = spec.CreativeOutputContractVersion == 1
                        ? new PhotoCreativeShotAssignment(index + 1, new[] { "static", "walk", "gesture" }[index % 3], new[] { "wide", "medium", "close" }[index % 3])
                        : ValidAssignments(director, spec.Count) ? director![index] : null;
                    // Only absent keys are filled; a shot that already has an ActionFamily or
                    // FramingScale keeps it, even if it differs from the expected one.
                    if (expected is not null)
                        foreach (var (key, v) in new[] { ("ActionFamily", expected.ActionFamily), ("FramingScale", expected.FramingScale) })
                            if (!s.AsObject().ContainsKey(key))
                            {
                                s[key] = v;
                                changes.Add($"Shot {index + 1}: missing {key} copied from {(spec.CreativeOutputContractVersion == 1 ? "program-owned series slot." : "validated director assignment.")}");
                            }
                    // For any accessory source other than Restyle, an empty array becomes the
                    // empty string the contract requires; a non-empty array is left as it is.
                    if (spec.AccessorySource != ModelPhotoAccessorySource.Restyle &&
                        s["AccessoryPlan"] is JsonArray emptyPlan && emptyPlan.Count == 0)
                    {
                        s["AccessoryPlan"] = "";
                        changes.Add($"Shot {index + 1}: empty AccessoryPlan array converted to fixed-accessory empty string; no content discarded.");
                    }
                }
        }
        return Result(json, n, changes);
    }

    /// <summary>
    /// Returns the reserialized node only when something changed. The SHA-256 hash, in uppercase
    /// hex, is always taken over the raw input's UTF-8 bytes, so it identifies what the model
    /// produced rather than the normalized text.
    /// </summary>
    private static PhotoOutputNormalization Result(string raw, JsonNode node, List<string> changes) =>
        new(changes.Count == 0 ? raw : node.ToJsonString(),
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(raw))), changes);
}
