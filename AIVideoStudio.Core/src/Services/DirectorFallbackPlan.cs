/*
 * Builds a fixed fallback creative plan for a photo generation spec and stores it on the spec,
 * which Build also returns. Build first salvages identity contracts and logs identity conflicts
 * from the raw director text. It then requires at least one photography asset and one garment
 * asset, fills unset options, clothing lock and identity contracts, and builds scene and style
 * descriptions. Finally it creates one shot per requested image from the reference bindings. Poses
 * from the raw response are reused when they pass a text filter; parse failures in the raw text
 * are swallowed so the fallback still completes.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class DirectorFallbackPlan
{
    /// <summary>
    /// Written to spec.DirectorFallbackVersion at the end of Build, marking the spec as carrying
    /// this fallback plan.
    /// </summary>
    public const int Version = 1;

    public static ModelPhotoGenerationSpec Build(
        ModelPhotoGenerationSpec source,
        ImagePromptMaster.Roles roles,
        string? raw = null)
    {
        var spec = source;
        // Salvage runs before the identity loop below, which skips any index that already has a
        // non-blank lock, so salvaged contracts take precedence over the generic ones.
        SalvageIdentityContracts(spec, raw);
        RecordConflictIfAny(spec, roles, raw);
        // Indices are zero-based asset positions, while the @source labels add one: asset 0 is
        // written as @source1.
        var photography = spec.Assets.Select((asset, index) => (asset, index))
            .Where(x => x.asset.Role == "photography").Select(x => x.index).ToArray();
        if (photography.Length == 0)
            throw PhotoCreativeValidator.Invalid("Fallback needs at least one photography source.");
        var garments = spec.Assets.Select((asset, index) => (asset, index))
            .Where(x => x.asset.Role is "garment" or "outfit" or "detail").Select(x => x.index).ToArray();
        if (garments.Length == 0)
            throw PhotoCreativeValidator.Invalid("Fallback needs at least one garment source.");
        // Options are filled only when none are set; their Goal is reused in the brief below.
        spec.CreativeOptions ??= new PhotoCreativeOptions
        {
            Wearing = PhotoWearingMode.Preserve,
            Lighting = PhotoLightingMode.Preserve,
            Set = PhotoSetMode.Preserve,
            Reference = PhotoReferenceMode.PerReference,
            Goal = "Continue with a safe supported portrait."
        };
        // Writes one sentence per garment, joined by spaces. Garments at positions 1 and 3 produce
        // sentences tagged @source2 and @source4.
        if (string.IsNullOrWhiteSpace(spec.ClothingLock))
            spec.ClothingLock = string.Join(" ", garments.Select(i =>
                $"@source{i + 1} Preserve the supplied garment exactly as shown; do not change its design, color, layers, closure or silhouette."));
        spec.PhotographyScenesJson = BuildScenes(spec, photography);
        spec.InferredReferenceStyle = BuildStyle(spec, photography);
        // Shot numbers run from 1 to Count. Distinct ensures each configured identity source gets
        // at most one contract, even when several shots share it.
        foreach (var index in Enumerable.Range(1, spec.Count)
            .Select(index => PhotoCreativeReferenceSelector.ConfiguredIdentitySource(spec, roles, index)).Distinct().ToArray())
        {
            if (spec.IdentityContracts.TryGetValue(index, out var existing) && !string.IsNullOrWhiteSpace(existing.Lock)) continue;
            // The absent persona is used only when identity comes from the photography source and
            // OutfitHasPerson is false. Otherwise the contract asks to preserve the selected
            // person.
            bool absent = spec.IdentitySource == ModelPhotoIdentitySource.Photography && spec.OutfitHasPerson == false;
            spec.IdentityContracts[index] = absent
                ? new PhotoIdentityContract("absent", $"@source{index + 1} No person is visible; use one shared persona with a natural face and short dark hair.")
                { AnalysisVersion = 11, Gender = "unknown" }
                : new PhotoIdentityContract(
                    "present",
                    $"@source{index + 1} Preserve the selected person's face, facial proportions and complete hairstyle from the original image.")
                { AnalysisVersion = 11, Gender = "unknown" };
        }
        // Each binding is produced in shot order, so the zero-based position i in the lambda below
        // maps to shot number i + 1.
        var bindings = Enumerable.Range(1, spec.Count)
            .Select(index => PhotoCreativeReferenceSelector.Select(spec, roles, index)).ToList();
        // Keyed by the shot Index found in the raw response; empty when raw is blank or
        // unparsable.
        var salvagedPoses = SalvagePoses(raw);
        var shots = bindings.Select((binding, i) =>
        {
            var index = i + 1;
            // Returns the source index holding a customer-fixed action for this shot, or null.
            // actionId comes from the matching FixedActionRefs entry and can be null.
            var fixedAction = spec.FixedActionIndex(index);
            var actionId = spec.FixedActionRefs.FirstOrDefault(refItem => refItem.Shot == index)?.Id;
            // Pose priority is the fixed action first, then a salvaged pose, then the default
            // standing pose.
            string pose = fixedAction is { } customer
                ? $"{PhotoFixedActionCatalog.OrientationText(actionId)} Replicate the body orientation and action from @source{customer + 1}. Minor adjustments to hands, head direction, expression, framing and garment folds are allowed."
                : salvagedPoses.GetValueOrDefault(index) ?? "Standing naturally with arms relaxed, facing the camera.";
            // With a fixed action, the action source is appended to the shot's sources, and action
            // family, framing and gaze switch to the full-length, customer-fixed values.
            return new PhotoCreativeShot
            {
                Index = index,
                SceneSource = binding.SceneSource,
                IdentitySource = binding.IdentitySource,
                SourceIndices = fixedAction is { } actionSource
                    ? binding.SourceIndices.Concat([actionSource]).ToList()
                    : binding.SourceIndices,
                StyleSources = binding.StyleSources,
                Purpose = "Continue with a safe supported portrait.",
                NarrativeBeat = "Fallback beat " + index,
                ActionFamily = fixedAction is null ? "static" : "customer-fixed",
                FramingScale = fixedAction is null ? "medium" : "full",
                Pose = pose,
                Gaze = fixedAction is null
                    ? "Look toward the camera."
                    : "Follow the white model's head direction; do not turn the body back toward the camera.",
                GazeDecision = new PhotoCreativeGazeDecision(PhotoCreativeGazeTarget.Camera, ""),
                Expression = "Neutral, calm.",
                Framing = fixedAction is null ? "Medium shot, cropping at the mid-thigh." : "Full-length framing from head to mid-calf; feet may be outside the frame.",
                Camera = "Eye level.",
                Composition = "Centered subject with the garment readable.",
                Lighting = "Preserve the reference light direction, softness and contact shadows.",
                Wearing = [],
                ExistingElements = [],
                ContactSupports = [],
                NewProps = [],
                AccessoryInteraction = PhotoCreativeAccessoryInteraction.Preserve,
                AccessoryPlan = ""
            };
        }).ToList();
        // Sequence keeps shot order; SceneAnchors holds one entry per distinct scene source, so
        // two shots on the same scene share an anchor.
        var direction = new PhotoCreativeDirection
        {
            Theme = "Safe fallback",
            Concept = "Keep the selected person, supplied garment and scene while continuing with supported portraits.",
            SceneRelationship = "Use the supplied photography scene.",
            Sequence = [.. shots.Select(shot => shot.NarrativeBeat)],
            SceneAnchors = [.. shots.Select(shot => shot.SceneSource).Distinct().Select(source =>
                new PhotoCreativeSceneAnchor(source, [], "Preserve the supplied scene."))],
            ShotAssignments = [.. shots.Select(shot => new PhotoCreativeShotAssignment(shot.Index, shot.ActionFamily, shot.FramingScale) { GazeDecision = shot.GazeDecision })]
        };
        var brief = new PhotoCreativeBrief
        {
            Goal = spec.CreativeOptions.Goal,
            Adaptations = ["Fallback plan because the director response did not pass validation."],
            Aesthetic = "Natural commercial portrait.",
            Photographer = "Static eye-level medium framing.",
            Wardrobe = "Preserve the supplied garments.",
            Stylist = "Natural hair and makeup.",
            Lighting = "Preserve the reference light.",
            SetDesigner = "Preserve the reference scene.",
            Director = direction
        };
        // InputFingerprint ties the plan to the current spec and roles, and
        // ReferenceStyleFingerprint copies the fingerprint of the style built earlier in Build.
        spec.CreativePlan = new PhotoCreativePlan
        {
            Version = 1,
            InputFingerprint = PhotoCreativePlanner.Fingerprint(spec, roles),
            ReferenceStyleFingerprint = spec.InferredReferenceStyle.InputFingerprint,
            Options = spec.CreativeOptions,
            Brief = brief,
            Shots = shots
        };
        spec.DirectorFallbackVersion = Version;
        return spec;
    }

    /// <summary>
    /// Only logs and never changes the spec. Nothing happens for blank raw text, and JSON, format
    /// or invalid-operation errors are swallowed. Recording is skipped when
    /// ImageValidationLog.Current is null.
    /// </summary>
    private static void RecordConflictIfAny(
        ModelPhotoGenerationSpec spec,
        ImagePromptMaster.Roles roles,
        string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            // This check does not depend on parsing raw, so it is logged before the JSON is read.
            // A parse failure on the next line then skips only the authority check.
            if (DirectorIdentityFallback.ConflictingAbsence(spec, roles))
                ImageValidationLog.Current?.Record(
                    "director_identity_conflict",
                    "Director source-local presence contradicts its observed person; preserve the configured identity.");
            var json = DirectorResponseContent.Read(raw);
            var message = DirectorIdentityAuthority.Conflict(spec, roles, json);
            if (message is not null) ImageValidationLog.Current?.Record("director_identity_conflict", message);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Returns poses by shot index taken from CreativePlan.Shots in the raw director JSON. Any
    /// missing structure or parse error yields the poses collected so far, or none.
    /// </summary>
    private static Dictionary<int, string> SalvagePoses(string? raw)
    {
        var poses = new Dictionary<int, string>();
        if (string.IsNullOrWhiteSpace(raw)) return poses;
        try
        {
            var json = DirectorResponseContent.Read(raw);
            if (json["CreativePlan"] is not JsonObject plan || plan["Shots"] is not JsonArray shots) return poses;
            foreach (var shot in shots.OfType<JsonObject>())
            {
                // Entries without an integer Index or a string Pose are skipped rather than
                // failing the whole salvage.
                if (shot["Index"] is not JsonValue indexValue || !indexValue.TryGetValue<int>(out var index)) continue;
                if (shot["Pose"] is not JsonValue poseValue || !poseValue.TryGetValue<string>(out var pose)) continue;
                pose = pose.Trim();
                // Rejects empty poses, poses over 1000 characters, and any containing @, braces or
                // a newline, so a reused pose cannot add @source references or line breaks to the
                // prompt text.
                if (pose.Length == 0 || pose.Length > 1000 || pose.Contains('@') || pose.Contains('{') ||
                    pose.Contains('}') || pose.Contains('\n')) continue;
                // A later entry with the same Index overwrites an earlier one.
                poses[index] = pose;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
        }
        return poses;
    }

    /// <summary>
    /// Serializes one scene record per photography asset, in asset order, with fixed placeholder
    /// descriptions. The property names are written exactly as given, such as visual_anchors.
    /// </summary>
    private static string BuildScenes(ModelPhotoGenerationSpec spec, int[] photography) =>
        JsonSerializer.Serialize(new
        {
            scenes = photography.Select(index => new
            {
                source = $"@source{index + 1}",
                subject = "unknown",
                activity = "Uncertain",
                background = "Preserve the photography reference background.",
                light = "Preserve the photography reference lighting and shadows.",
                distance = "Medium shot.",
                angle = "Eye level.",
                texture = "Preserve the original tone and detail.",
                inconsistencies = Array.Empty<string>(),
                visual_anchors = Array.Empty<object>()
            }).ToArray()
        });

    /// <summary>
    /// Builds a placeholder style with five role dimensions. Every dimension cites only the first
    /// photography index as evidence, and Build has already ensured that at least one exists.
    /// Photos gets one entry per photography asset, and the fingerprint is computed from the spec.
    /// </summary>
    private static PhotoReferenceStyle BuildStyle(ModelPhotoGenerationSpec spec, int[] photography)
    {
        var roles = new[] { "photographer", "wardrobe", "stylist", "lighting", "set_designer" };
        var evidence = photography.Take(1).ToList();
        return new PhotoReferenceStyle
        {
            InputFingerprint = PhotoReferenceStyleAnalysis.Fingerprint(spec),
            Summary = "Preserve the supplied photography reference style.",
            CaptureProfile = new PhotoCaptureProfile
            {
                Medium = "unknown", LensClass = "Observed perspective.", SupportAndMotion = "Static capture.",
                LightSignature = "Observed light.", ProcessingSignature = "Observed tone.",
                Confidence = "unknown", Evidence = "Limited fallback evidence.",
                Execution = "Preserve visible capture traits."
            },
            Dimensions = [.. roles.Select(role => new PhotoReferenceStyleDimension
            {
                Role = role, EvidenceSources = evidence, Observation = "Preserve the observed reference.",
                Rule = "Keep the supplied scene and subject presentation.", ReuseCondition = "Apply only within this task."
            })],
            Photos = [.. photography.Select(index => new PhotoReferenceStylePhoto(index, "Preserve the supplied photography reference.", "No second reference."))],
            Uncertainties = []
        };
    }
}
