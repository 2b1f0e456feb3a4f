using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>One prepared photograph: its final prompt (also written to PromptPath) and the ordered sources it sends.</summary>
public sealed record ClientShootPreparedShot(string Prompt, string PromptPath, string[] References, string AspectRatio, string? CameraAngle);

/// <summary>
/// The prepared style shoot: every shot with its frozen outfit submission, and what the job spec
/// records beside them.
/// </summary>
public sealed record ClientShootPrepared(
    IReadOnlyList<ClientShootPreparedShot> Shots,
    StyleOutfitSubmissionManifest OutfitSubmission,
    string Capture,
    string WearingRole,
    string BaseLayer,
    bool CompleteOutfitTarget,
    bool LookBoardTarget,
    bool IdentityLook,
    string? StyleMakeupPath,
    string? BodyReferencePath,
    string? ToneTargetPath);

/// <summary>
/// Style-studio shoot preparation: the style, target garments, person and the user's shot choices
/// go into one outfit session (<see cref="ClientStyleOutfitPreparation"/>: products, pairing,
/// wearing state and the whole shot list authored together); each authored shot is then bound to
/// its exact prompt and source bytes (<see cref="StyleOutfitSubmission"/>), so the job submits
/// exactly what was prepared. Makeup, body, action and background references travel as separately
/// bound auxiliary authorities; every other choice travels as a capture constraint.
/// </summary>
public static class ClientShootGenerator
{
    public static async Task<ClientShootPrepared> PrepareAsync(
        CreativeDirection direction,
        IReadOnlyList<string> targets,
        string wearingRole,
        LibraryModel? model,
        string? identityPath,
        string? gender,
        IReadOnlyList<string> references,
        string workDirectory,
        string jobId,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default,
        CatalogGenerationSource? source = null,
        string? originalBoardPath = null,
        CaptureLook? capture = null,
        bool useReferenceDirectly = false,
        int imageCount = 1,
        IReadOnlyList<PhotoFraming>? plan = null,
        bool completeOutfitTarget = false,
        string? fullBodyReferencePath = null,
        string? bodyReferencePath = null,
        IReadOnlyList<string>? actionEvidencePaths = null,
        bool headless = false,
        bool lookBoardTarget = false,
        string? styleMakeupInput = null,
        string? styleMakeupDescription = null,
        bool identityLookWearsMakeup = false,
        string? identityLookGroomingDescription = null,
        bool identityLookUsesModelSwimwear = false,
        bool identityLookFromAppearance = false,
        ShootBodyMetrics? styleBodyMetrics = null,
        IReadOnlyList<string>? styleBackgroundPaths = null,
        string? textCompanions = null,
        int shotPlan = 0,
        string? shotMix = null,
        bool shotWalk = false,
        int backgroundStartIndex = 0,
        int companionSeed = 0,
        IReadOnlyList<PhotoFixedActionSource>? fixedActions = null,
        bool identityFromTarget = false,
        bool forceNewActions = false,
        bool identityFaceMayBeCovered = false,
        bool referenceBatchContractV2 = false,
        bool anchorEdit = false,
        string? stylingBrief = null)
    {
        var log = progress ?? (_ => { });
        if (targets.Count == 0) throw new InvalidOperationException("请先选择要拍摄的商品图。");
        Directory.CreateDirectory(workDirectory);

        // Explicit user choices only: an absent choice is left out rather than written as a default.
        var constraints = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["FramingPlan"] = plan is { Count: > 0 } ? JsonSerializer.Serialize(plan.ToArray(), StyleOutfitAuthoring.JsonOptions) : "null",
            ["WearingRole"] = string.IsNullOrWhiteSpace(wearingRole) ? "AUTO" : wearingRole,
        };
        void Set(string key, string? value) { if (!string.IsNullOrWhiteSpace(value)) constraints[key] = value.Trim(); }
        void Flag(string key, bool value) { if (value) constraints[key] = "true"; }
        if (capture is { } look) Set("CaptureLook", CaptureLookPolicy.JsonValue(look));
        Set("Gender", gender);
        Flag("UseReferenceDirectly", useReferenceDirectly);
        Flag("CompleteOutfitTarget", completeOutfitTarget || lookBoardTarget);
        Flag("LookBoardTarget", lookBoardTarget);
        Set("StyleMakeupDescription", styleMakeupDescription);
        Flag("IdentityLookWearsMakeup", identityLookWearsMakeup);
        Set("IdentityLookGrooming", identityLookGroomingDescription);
        Flag("IdentityLookUsesModelSwimwear", identityLookUsesModelSwimwear);
        Flag("IdentityLookFromAppearance", identityLookFromAppearance);
        if (styleBodyMetrics is not null) Set("StyleBodyMetrics", JsonSerializer.Serialize(styleBodyMetrics, StyleOutfitAuthoring.JsonOptions));
        // A digital human carries its own body proportions; they go along as the person's body facts.
        if (model is { IsDigitalHuman: true, DigitalHuman: { } spec })
            Set("ModelBodySpec", JsonSerializer.Serialize(spec));
        Set("TextCompanions", textCompanions);
        if (shotPlan > 0) Set("ShotScript", shotPlan.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("ShotScriptMix", shotMix);
        Flag("ShotWalk", shotWalk);
        if (backgroundStartIndex > 0) Set("BackgroundStartIndex", backgroundStartIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (companionSeed != 0) Set("CompanionSelectionSeed", companionSeed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Flag("IdentityFromTarget", identityFromTarget);
        Flag("ForceNewActions", forceNewActions);
        Flag("IdentityFaceMayBeCovered", identityFaceMayBeCovered);
        Flag("ReferenceBatchContractV2", referenceBatchContractV2);
        Flag("AnchorEdit", anchorEdit);
        Set("StylingBrief", stylingBrief);

        // Separately bound sources, each restricted to its own role.
        var auxiliary = new List<StyleOutfitAuthority>();
        void Add(string id, string role, string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                auxiliary.Add(new(id, role, ClientStyleOutfitPreparation.Image(id, path)));
        }
        Add("style-makeup", "grooming", styleMakeupInput);
        Add("full-body-0", "full-body", fullBodyReferencePath);
        Add("body-0", "body", bodyReferencePath);
        foreach (var (path, index) in (actionEvidencePaths ?? []).Select((path, index) => (path, index)))
            Add("action-" + index, "action", path);
        foreach (var (path, index) in (styleBackgroundPaths ?? []).Select((path, index) => (path, index)))
            Add("background-" + index, "background", path);
        // A fixed action image binds to its own shot only (the prompt compiler looks for
        // "fixed_action_shot_N").
        foreach (var action in fixedActions ?? [])
            Add("fixed-action-" + action.Shot, "fixed_action_shot_" + action.Shot, action.Path);

        log("按风格、商品与人物编排整组拍摄…");
        var prepared = await ClientStyleOutfitPreparation.PrepareAsync(direction, targets, source, identityPath ?? "", headless,
            imageCount, references, auxiliary, constraints, "", completeOutfitTarget || lookBoardTarget, jobId, log,
            cancellationToken, originalBoardPath, allowGeneratedIdentity: !headless && string.IsNullOrWhiteSpace(identityPath))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The manifest renders every shot and signs prompts and sources together; the shot rows
        // below carry the same prompts and sources in the same order.
        var submission = StyleOutfitSubmission.Create(prepared);
        var promptDirectory = Path.Combine(workDirectory, "prompts");
        Directory.CreateDirectory(promptDirectory);
        var aspect = ClientShootAspect.ForShot(null, ClientShootAspect.FromReference(references.FirstOrDefault(), log));
        var shots = new List<ClientShootPreparedShot>();
        foreach (var (shot, index) in prepared.Session.Shots.Select((shot, index) => (shot, index)))
        {
            var bound = prepared.RenderPhoto(shot.Id);
            var promptPath = Path.Combine(promptDirectory, $"shot{index + 1}.prompt.txt");
            await File.WriteAllTextAsync(promptPath, bound.Prompt, cancellationToken).ConfigureAwait(false);
            shots.Add(new(bound.Prompt, promptPath, bound.Media.Select(media => media.Path).ToArray(), aspect,
                string.IsNullOrWhiteSpace(shot.Camera) ? null : shot.Camera));
        }
        if (shots.Count == 0) throw new InvalidOperationException("拍摄方案没有镜头，请重试。");
        log($"拍摄方案已生成：{shots.Count} 张。");
        return new ClientShootPrepared(shots, submission,
            capture is { } chosen ? CaptureLookPolicy.JsonValue(chosen) : "",
            string.IsNullOrWhiteSpace(wearingRole) ? "AUTO" : wearingRole, "",
            completeOutfitTarget || lookBoardTarget, lookBoardTarget, identityLookWearsMakeup,
            auxiliary.Any(a => a.Id == "style-makeup") ? styleMakeupInput : null,
            bodyReferencePath ?? fullBodyReferencePath,
            references.FirstOrDefault());
    }
}
