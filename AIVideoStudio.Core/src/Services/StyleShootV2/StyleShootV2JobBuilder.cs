/*
 * Turns a prepared style-shoot request into a draft image job. It first checks that the
 * preparation is complete and consistent. It then writes each shot's prompt text to a file under
 * the work directory and pairs each shot with its own set of reference paths. Plan slots are
 * sorted by role into labelled input groups, with the background group taken from the per-shot
 * sets. The idempotency key combines the distinct reference paths with a text signature built from
 * request fields, the style reference and the plan's slots.
 */
using System.Security.Cryptography;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2JobBuilder
{
    public static async Task<JobRecord> BuildAsync(string jobId, string title, StyleShootV2Request request, StyleShootV2Prepared prepared,
        IReadOnlyList<string> targetPaths, string outputDirectory, string workDirectory, PhotoStyleReference? styleReference = null, CancellationToken cancellationToken = default)
    {
        // These checks run before any directory is created, so a rejected preparation writes
        // nothing to disk.
        if (!prepared.Readiness.CanShoot || prepared.Plan is null || prepared.Prompts is null || prepared.Shots.Count == 0)
            throw new InvalidOperationException("V2 任务未准备完成，不能入队。");
        // Prompts are matched to shots by position in the loop below, so the two counts must
        // agree.
        if (prepared.Prompts.Prompts.Count != prepared.Shots.Count)
            throw new InvalidOperationException("prompt 数量与镜头数量不一致。");
        if (targetPaths.Count == 0)
            throw new InvalidOperationException("缺少目标商品/整套图。");
        Directory.CreateDirectory(outputDirectory);
        string promptDirectory = Path.Combine(workDirectory, "v2-prompts");
        Directory.CreateDirectory(promptDirectory);
        var referencePaths = prepared.Plan.Slots.Select(slot => slot.Path).ToArray();
        // Without configured per-shot sets, every shot reuses the plan's slot paths; for three
        // shots that is the same array repeated three times.
        var shotReferencePaths = prepared.ShotReferencePaths is { Count: > 0 } configured ? configured : Enumerable.Repeat<IReadOnlyList<string>>(referencePaths, prepared.Shots.Count).ToArray();
        if (shotReferencePaths.Count != prepared.Shots.Count) throw new InvalidOperationException("每个镜头必须有一组参考图。");
        // Each set needs one entry per plan slot, because the background lookup below indexes
        // every set by that slot's position in the plan.
        if (shotReferencePaths.Any(paths => paths.Count != referencePaths.Length)) throw new InvalidOperationException("镜头参考图数量与 ReferencePlan 不一致。");
        var shots = new List<ClientShootShot>(prepared.Shots.Count);
        for (int index = 0; index < prepared.Shots.Count; index++)
        {
            var prompt = prepared.Prompts.Prompts[index];
            // Numbering starts at one, so index 0 writes shot1.prompt.txt; a file already there is
            // overwritten.
            var promptPath = Path.Combine(promptDirectory, $"shot{index + 1}.prompt.txt");
            await File.WriteAllTextAsync(promptPath, prompt.Text, cancellationToken).ConfigureAwait(false);
            shots.Add(new ClientShootShot { Prompt = prompt.Text, PromptPath = promptPath,
                ReferencePaths = shotReferencePaths[index].ToArray(), AspectRatio = request.AspectRatio,
                CameraAngle = prepared.Shots[index].Camera });
        }
        // Look-board and white-board modes also count as complete-outfit targets, and the spec
        // below flags each of them separately as well.
        bool completeOutfitTarget = request.TargetMode is StyleShootV2TargetMode.CompleteOutfit or StyleShootV2TargetMode.LookBoard
            or StyleShootV2TargetMode.WhiteBoard;
        // Gives the first Background slot's position, or -1 when the plan has none, which leaves
        // the background group empty.
        int backgroundIndex = prepared.Plan.Slots.ToList().FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        // Background entries come from each shot's own set rather than from the plan slot, so
        // differing per-shot backgrounds all appear; sets too short for the index are skipped.
        var backgroundPaths = backgroundIndex < 0 ? Array.Empty<string>() : shotReferencePaths.Where(paths => backgroundIndex < paths.Count).Select(paths => paths[backgroundIndex]).ToArray();
        var groups = new List<ClientShootInputGroup>();
        // Groups are added in this fixed order, and AddGroup leaves out any group with no usable
        // paths.
        AddGroup(groups, "身份参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Identity).Select(s => s.Path));
        AddGroup(groups, "目标图", targetPaths);
        AddGroup(groups, "搭配品参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Outfit).Select(s => s.Path));
        AddGroup(groups, "动作参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Action).Select(s => s.Path));
        AddGroup(groups, "完整造型参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Look).Select(s => s.Path));
        AddGroup(groups, "妆发参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Grooming).Select(s => s.Path));
        AddGroup(groups, "背景板", backgroundPaths);
        AddGroup(groups, "细节参考", prepared.Plan.Slots.Where(s => s.Role == StyleShootV2ReferenceRole.Detail).Select(s => s.Path));
        var spec = new ClientShootJobSpec { Shots = shots, TargetPaths = targetPaths.ToList(),
            CompleteOutfitTarget = completeOutfitTarget, LookBoardTarget = request.TargetMode == StyleShootV2TargetMode.LookBoard,
            WhiteBoardTarget = request.TargetMode == StyleShootV2TargetMode.WhiteBoard,
            InputGroups = groups, OutfitSubmission = null };
        // The image count equals the shot count; any identity mode not listed in the switch maps
        // to the specified source.
        var job = new JobRecord { Id = jobId, Title = title, TaskKind = JobTaskKind.Image, ImageGenerationCount = shots.Count,
            ImageOutputDirectory = outputDirectory, WorkDirectory = workDirectory, Status = JobStatus.Draft, StatusDetail = "等待拍摄",
            AspectRatioOverride = request.AspectRatio, ImageResolution = request.Resolution, PhotoLineSet = request.Line,
            ImageGenerationContractVersion = 2, PhotoCaptureMode = PhotoCaptureMode.SinglePerson,
            ImageIdentitySource = request.IdentityMode switch { StyleShootV2IdentityMode.OutfitPerson => ModelPhotoIdentitySource.Outfit, StyleShootV2IdentityMode.PhotographyPerson => ModelPhotoIdentitySource.Photography, StyleShootV2IdentityMode.Random => ModelPhotoIdentitySource.Random, _ => ModelPhotoIdentitySource.Specified },
            RandomIdentityEnglish = request.RandomIdentityProfile, RandomIdentitySummary = request.RandomIdentitySummary,
            RandomIdentityGender = request.RandomIdentityGender, RandomIdentitySeed = request.RandomIdentitySeed,
            ImageOutfitIdentityIndex = 0, PhotoStyleReference = styleReference, ClientShoot = spec };
        // Paths from all shots are flattened and de-duplicated ignoring case before they go into
        // the key, together with count, ratio, line and the plan signature.
        job.IdempotencyKey = ClientShootIdempotency.For(shotReferencePaths.SelectMany(paths => paths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            request.Count, request.AspectRatio, request.Line, StablePlanSignature(request, styleReference, prepared.Plan));
        return job;
    }
    private static void AddGroup(List<ClientShootInputGroup> groups, string label, IEnumerable<string> paths)
    {
        // Blank paths are dropped, and paths differing only in letter case are merged, keeping the
        // first spelling.
        var normalized = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (normalized.Count > 0) groups.Add(new ClientShootInputGroup { Label = label, Paths = normalized });
    }
    private static string StablePlanSignature(StyleShootV2Request request, PhotoStyleReference? styleReference, StyleShootV2ReferencePlan plan)
    {
        // A change in any of these settings, including the fixed version text, changes the
        // signature and therefore the idempotency key; null entries join as empty text.
        var parts = new object?[]
        {
            request.TargetMode, request.IdentityMode, request.RandomIdentitySeed, request.RandomIdentityProfile,
            request.ActionMode, request.BackgroundSource, request.Count, request.AspectRatio, request.Resolution,
            request.Line, request.ProportionLock, request.AngleMix.Serialize(), request.ShotHeight,
            string.Join(",", request.FramingPlan), request.TargetRole, "style-v2.1",
            styleReference?.StyleId ?? "",
            styleReference?.StyleBrief is { } brief ? StyleBriefSignature(brief) : "",
            string.Join(";", plan.Slots.Select(slot => slot.Role.ToString() + ":" + slot.Authority))
        };
        return string.Join("|", parts);
    }
    private static string StyleBriefSignature(StylePhotoBrief brief)
    {
        // The camera signature may be null, in which case each of its fields adds empty text, as
        // do null lists through the empty-array fallback.
        var camera = brief.CameraSignature;
        var parts = new string?[]
        {
            brief.Photography, brief.EnergyLevel,
            string.Join(";", brief.Traits ?? Array.Empty<string>()),
            string.Join(";", brief.PoseAndExpression ?? Array.Empty<string>()),
            camera?.Medium, camera?.CameraHeight, camera?.ShootingDistance, camera?.DepthOfField,
            camera?.HighlightHandling, camera?.Handheld, camera?.Flash
        };
        return string.Join("|", parts);
    }
}
