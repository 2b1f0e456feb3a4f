/*
 * Prepares a video job by sending the images and reference video to one or more vision-model
 * routes. Each route's answer must pass local parsing and validation, and is billed through a
 * pre-authorization that is settled on success or voided otherwise. RunAsync builds the labeled
 * media list and the evidence text once. It then walks the selected candidates, making one attempt
 * per route, plus one repair attempt in direct mode when the source-intent check fails. It stops
 * at the first answer that parses and validates. Each attempt's feedback and previous result carry
 * into the next attempt or route. When every route fails, it records a metric and throws a single
 * error.
 */
using System.Globalization;
using System.Text;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Video;

namespace AIVideoStudio.Core.Services;

/// <summary>登录后真正执行前的联合准备。每个模型线路使用预扣授权原子完成“分析+两轮复核/repair”。</summary>
public sealed class JointVideoPreparation(
    HttpClient http,
    IBillingGateway billing,
    IVideoFrameSource frames,
    Action<string>? log = null)
{
    /// <summary>
    /// Primary-constructor arguments held in fields; the billing gateway and frame source are
    /// shared by every attempt of every call.
    /// </summary>
    private HttpClient _http = http;
    private IBillingGateway _billing = billing;
    private IVideoFrameSource _frames = frames;
    private Action<string>? _log = log;

    /// <summary>
    /// Returns the first validated analysis with its source hashes and settled cost, or throws once
    /// the candidates run out; callers learn of voided pre-authorizations only through the refunded
    /// and voidFailed callbacks.
    /// </summary>
    public async Task<JointVideoPreparationResult> RunAsync(IReadOnlyList<AnalysisOption> candidates,
        IReadOnlyList<string> images, string? video, double seconds, bool explicitPortrait,
        string notes, string directory, string videoContentType,
        Action<string> status, CancellationToken token, Action<int>? refunded = null,
        Action? voidFailed = null, string? instructions = null,
        IReadOnlyList<string>? executionImages = null,
        bool sendsVideo = true, IReadOnlyList<string>? sourceRoles = null,
        IReadOnlyList<string>? executionRoles = null,
        Func<string, int, double, int, JointVideoResult>? executionParser = null,
        IReadOnlyList<string>? executionVideos = null,
        bool excludeOriginalVideoEvidence = false,
        IReadOnlyList<VideoAccessory>? removedAccessories = null,
        IReadOnlyList<string>? removedAccessoriesCustom = null,
        VideoReplacementScope replacementScope = VideoReplacementScope.Auto,
        bool compilation = false, int compilationLooks = 0,
        bool authorPrompt = false, VideoPresentationMode? authorPresentation = null,
        bool reviewOutput = true,
        string? platformPurpose = null,
        IReadOnlyList<LookTimelineBeat>? referenceTimeline = null,
        double referenceStep = 0.5)
    {
        var compilationMode = compilation;
        var compilationCount = compilationLooks;
        // The direct flag switches the parser, the raw-answer file name, scene-cut probing,
        // accessory directives, the prompt-author step and the same-model repair rule.
        var direct = DirectVideoReplication.Applies(instructions);
        Directory.CreateDirectory(directory);
        token.ThrowIfCancellationRequested();
        // Duration is probed from the video only when the caller passed zero or less; with no
        // video a non-positive value stays as given and later duration hints are skipped.
        if (seconds <= 0 && video != null) seconds = _frames.GetDurationSeconds(video);
        var analysisInstructions = instructions;
        // With null instructions, string concatenation leaves just the appended compilation text.
        if (compilationCount > 1) analysisInstructions += VideoPresentationContract.CompilationPhaseInstruction(compilationCount);
        // 参考时间轴证据只在复刻模式附加。
        var referenceInventory = direct && referenceTimeline != null && referenceTimeline.Count > 0
            ? ReferenceTimelineReading.InventoryText(referenceTimeline, referenceStep)
            : "";
        // Appended to the instructions only when the inventory is non-empty, which needs direct
        // mode and a non-empty reference timeline.
        const string REFERENCE_NOTICE =
            "\nREFERENCE_TIMELINE_EVIDENCE — this request carries a reading of @Video1 made from one contact sheet (one tile every step, each tile stamped with its time): per time range, what the reference person wears and what is only held, by body position. It is a cheap first reading and can be wrong: confirm it against @Video1 itself, and trust the video where the two disagree. Use it so that no shot is missed.\nLATER_CUT_GARMENTS — the reference may wear different clothes before and after a cut or a transition. Every garment at a position a supplied item replaces is OLD in every segment of the video, a later outfit included: the supplied look is worn there too, never only in the segments that resemble the look photo.\nHEADWEAR_AND_BAGS_PER_SEGMENT — when the reference changes its hat or bag between segments, each segment keeps its own; record them per wardrobe_timeline entry. A hat or bag that no supplied item replaces stays exactly as its own segment shows it.\nTRANSITIONS_ARE_EDITS — a fade, blur, wipe, dissolve or double exposure in @Video1 is an edit effect: describe it as part of the timeline to reproduce where @Video1 has it, and never as a moment to blend in, dissolve to or overlay a supplied image. A frame that fades to black stays black.\n";
        if (referenceInventory.Length > 0) analysisInstructions += REFERENCE_NOTICE;
        // Snapshot of the inputs, compared again after each successful answer to detect files that
        // changed during the model call.
        var sourceHashes = JointVideoAnalysis.SourceHashes(images, video);
        // Number of @Video inputs the parser should expect: zero when the video is not sent,
        // otherwise the execution segment count, or 1 for a single reference; for example three
        // execution segments give 3.
        var videoCount = sendsVideo ? executionVideos?.Count ?? (video != null ? 1 : 0) : 0;
        // Any video input restricts candidates to whole-video routes and allows up to 4 of them
        // instead of 3.
        var candidateList = SelectCandidates(candidates,
            video != null || (executionVideos?.Count ?? 0) > 0, video != null || executionVideos?.Count > 0 ? 4 : 3);
        if ((video != null || executionVideos?.Count > 0) && candidateList.Count > 0)
            _log?.Invoke("视频分析候选：" + string.Join(" → ",
                candidateList.Select(option => $"{option.ProviderId}/{option.ModelId}")));
        // Failing here, before any authorization, means nothing has been charged.
        if ((video != null || executionVideos?.Count > 0) && candidateList.Count == 0)
            throw new VideoStudioException("当前没有支持整段视频的分析线路，请在后台配置视频分析模型后重试；尚未产生费用。",
                "VideoAnalysisRequiresWholeVideo");
        var baseParser = executionParser ?? JointVideoAnalysis.ParseExecution;

        // Shared by the final parse and by the model client's own output check, so both apply the
        // same validation rules.
        JointVideoResult parser(string raw, int count, double duration, int videos)
        {
            // Outside direct mode the configured parser is used; when the trimmed-duration check
            // fails on a clip with original evidence excluded, the message is extended with the
            // actual duration so the next attempt can rewrite the timeline.
            if (!direct)
            {
                JointVideoResult parsed;
                try { parsed = baseParser(raw, count, duration, videos); }
                catch (VideoStudioException error) when (excludeOriginalVideoEvidence
                    && error.Message.Contains("timeline must cover the supplied duration", StringComparison.Ordinal))
                {
                    throw new VideoStudioException(error.Message + "; actual trimmed execution duration is "
                        + duration.ToString("0.###", CultureInfo.InvariantCulture)
                        + " seconds. Rewrite shots continuously from 0 to that exact duration; original-video timing and removed actions are no longer applicable.",
                        error.ErrorCode, error);
                }
                // Reference indices are checked against the image and video counts only in
                // compact-edit mode.
                if (CompactVideoEdit.Applies(analysisInstructions)) CompactVideoEdit.ValidateReferences(parsed.Prompt, count, videos);
                return parsed;
            }
            try
            {
                // In direct mode a compilation of two or more looks is re-scheduled across the
                // duration before validation, and its summary is shown through the status
                // callback.
                var result = DirectVideoReplication.Parse(raw, count, videos);
                if (compilationMode && compilationCount > 1)
                {
                    result = CompilationSchedule.Apply(result, compilationCount, duration, _log);
                    var summary = CompilationSchedule.Summary(result.RawJson);
                    if (summary.Length > 0) status?.Invoke(summary);
                }
                // A portrait flag passes index 1 so the validator can treat @Image1 as
                // identity-only; in compilation mode it also checks the look count.
                var problems = VideoSourceIntentValidator.ValidateJson(result.RawJson, count, duration,
                    explicitPortrait ? 1 : null, result.Prompt, replacementScope, compilationMode,
                    compilationMode ? compilationCount : 0);
                if (problems.Count > 0)
                {
                    // The message starts with the Chinese term for source-intent validation
                    // failed; IsSourceIntentFailure and the schema-hint condition below match on
                    // it.
                    var failure = "源意图校验失败：" + string.Join("；", problems)
                        + "。必须返回 source_intent（look_segments/source_groups/color_plan/unused_variants），不能只返回 generation_prompt。";
                    _log?.Invoke(failure);
                    throw new VideoStudioException(failure, "VideoSourceIntentInvalid");
                }
                return result;
            }
            catch (VideoStudioException error)
            {
                // Any direct-mode parse or validation failure leaves the raw answer and error code
                // on disk; a failed write is only logged, and the original error is rethrown
                // either way.
                try
                {
                    File.WriteAllText(Path.Combine(directory, "analysis-raw.json"), raw, new UTF8Encoding(false));
                    File.WriteAllText(Path.Combine(directory, "analysis-raw-error.txt"), error.ErrorCode + "\n" + error.Message, new UTF8Encoding(false));
                }
                catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException)
                {
                    _log?.Invoke("分析原始 JSON 落盘失败：" + writeError.GetType().Name);
                }
                throw;
            }
        }

        // Execution images, when given, are the @Image inputs; otherwise the source images serve
        // both roles.
        var mediaImages = executionImages ?? images;
        var sceneChangeCache = new Dictionary<string, IReadOnlyList<double>>(StringComparer.OrdinalIgnoreCase);
        // Scene cuts are probed once per distinct video path, ignoring case; a probe failure only
        // drops that video's cut hints, but cancellation still ends the run.
        if (direct)
            foreach (var evidenceVideo in (executionVideos ??
                (video != null ? [video] : (IReadOnlyList<string>)Array.Empty<string>())).Distinct(StringComparer.OrdinalIgnoreCase))
                try { sceneChangeCache[evidenceVideo] = await _frames.GetSceneChangeTimesAsync(
                    evidenceVideo, _frames.GetDurationSeconds(evidenceVideo), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { _log?.Invoke("参考视频切点检测不可用，继续分析且不注入切点帧：" + error.Message); }
        // Each role list must match its image list one to one, because roles are indexed by image
        // position below.
        if ((sourceRoles != null && sourceRoles.Count != images.Count) ||
            (executionRoles != null && executionRoles.Count != mediaImages.Count))
            throw new VideoStudioException("素材角色清单与实际输入不一致。", "VideoExecutionRoleCount");
        // Source roles label the @Image entries only when no separate execution images exist,
        // since only then are the two lists the same images.
        IReadOnlyList<string>? roles = executionRoles ?? (executionImages == null ? sourceRoles : null);
        // Each image is downscaled into prepared/image-N with a bound of 1280 and labeled @ImageN
        // with its role, the portrait note for image 1, or a generic note.
        var originalMedia = mediaImages.Select((path, i) => AnalysisMedia.Image(
            ImageCompressor.PrepareForAnalysis(path, Path.Combine(directory, "prepared", $"image-{i + 1}"), null, 1280),
            $"@Image{i + 1} {(roles is not null ? roles[i]
                : i == 0 && explicitPortrait ? " explicit identity portrait; identity only"
                : " actual role determined from evidence")}")).ToList();
        // Source images are added after the execution images as SOURCE entries, so they never
        // shift the @Image numbering.
        if (executionImages != null)
            originalMedia.AddRange(images.Select((path, i) => AnalysisMedia.Image(
                ImageCompressor.PrepareForAnalysis(path, Path.Combine(directory, "prepared", $"source-{i + 1}"), null, 1280),
                $"SOURCE {i + 1}: {(sourceRoles == null ? "original source evidence" : sourceRoles[i])}; NOT an additional uploaded @Image")));
        var inputText = $"完整输入：{mediaImages.Count}张执行图片，按@Image1等顺序；执行时长{seconds.ToString("0.###", CultureInfo.InvariantCulture)}秒。先按证据识别来源角色。";
        var promptText = video == null ? "本次没有参考视频。" : sendsVideo ? "@Video1为完整参考视频。" : "参考视频仅供分析，不作为执行端@Video输入。";
        var evidenceText = inputText + promptText;
        if (explicitPortrait) evidenceText += "用户明确指定@Image1为人物身份头像，仅提供脸、发型和身份，不提供服装、背景或动作。";
        // Outside direct mode the model is told exactly which indices input_roles must contain;
        // for 3 images that is image_index 1, 2 and 3, once each.
        if (!direct) evidenceText += $"\nEXECUTION_IMAGE_COUNT={mediaImages.Count}. input_roles must contain exactly image_index 1 through {mediaImages.Count}, once each. Only explicitly labeled execution @Image entries have execution indices. SOURCE images and video evidence frames are analysis-only, excluded from input_roles and target_coverage. Evidence timestamps describe the video rhythm, not additional execution image indices.";
        evidenceText += "\n用户要求：" + notes;
        if (direct)
        {
            var accessoryDirective = VideoAccessoryRemoval.AnalysisInstructions(removedAccessories, removedAccessoriesCustom);
            if (accessoryDirective is { Length: > 0 }) evidenceText += "\n" + accessoryDirective;
        }
        // Only videos whose probe found at least one cut contribute a candidate line.
        var sceneChangeCandidates = direct ? sceneChangeCache.Where(x => x.Value.Count > 0).ToList()
                                           : [];
        if (direct)
            foreach (var detection in sceneChangeCandidates)
                evidenceText += "\nREFERENCE_VISUAL_CHANGE_CANDIDATES (seconds; confirm cuts visually, including rapid opening montage): " + string.Join(", ", detection.Value.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));
        if (referenceInventory.Length > 0)
            evidenceText += $"\nREFERENCE_TIMELINE_EVIDENCE (a flash reading of one contact sheet of @Video1, one tile every {referenceStep.ToString("0.0#", CultureInfo.InvariantCulture)} s; a first reading that can be wrong — confirm it against the video):\n{referenceInventory}";
        // Carried across attempts and candidates, so a later route sees the last rejected answer
        // and its feedback.
        string? priorResult = null, priorFeedback = null;
        Exception? lastSourceIntentError = null;
        foreach (var option in candidateList)
        {
            // A second attempt happens only through the continue in the first source-intent catch
            // below; every other outcome returns, rethrows or reaches the break.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // usageId stays non-null from authorization until settlement succeeds or is
                // voided; the finally block voids whatever is still set.
                long? usageId = null;
                var authorizedCent = 0;
                string? authorityKey = null;
                try
                {
                // A fresh copy each attempt, so video entries from an earlier attempt are not
                // added twice.
                var mediaList = originalMedia.ToList();
                var durations = new List<(string path, string role, double duration)>();
                // Execution segments become @Video1..N with measured durations; the original video
                // is added as analysis-only evidence unless excluded or already among the
                // segments.
                if (executionVideos != null)
                {
                    for (var v = 0; v < executionVideos.Count; v++)
                        durations.Add((executionVideos[v], $"@Video{v + 1} actual uploaded reference segment {v + 1} of {executionVideos.Count}", _frames.GetDurationSeconds(executionVideos[v])));
                    if (video != null && !excludeOriginalVideoEvidence && !executionVideos.Contains(video, StringComparer.OrdinalIgnoreCase))
                        durations.Add((video, "SOURCE_VIDEO original full reference evidence only; NOT an additional uploaded @Video", _frames.GetDurationSeconds(video)));
                }
                else if (video != null)
                    durations.Add((video, sendsVideo ? "@Video1 full reference video" : "SOURCE_VIDEO full analysis evidence only", sendsVideo ? seconds : _frames.GetDurationSeconds(video)));
                // A route without whole-video support throws before authorization, so the generic
                // catch moves on with nothing to void.
                foreach (var (path, role, duration) in durations)
                    if (option.SupportsWholeVideo) mediaList.Add(AnalysisMedia.Video(path, role, duration));
                    else throw new VideoStudioException($"分析线路 {option.ProviderId}/{option.ModelId} 不支持整段视频，无法按当前配置分析；尚未产生费用。",
                        "VideoAnalysisRequiresWholeVideo");
                // The request id is "joint-" plus the first 18 hex digits of a new GUID, 24
                // characters in all.
                var authorization = await _billing.AuthorizeAsync(new(option.ProviderId, option.ModelId, 1,
                    $"joint-{Guid.NewGuid():N}"[..24], BillingMode.PerCall, "", null, 0, null, false, null,
                    platformPurpose, null, null, 0, false, false, null, null), token).ConfigureAwait(false);
                usageId = authorization.UsageId; authorizedCent = authorization.AuthorizedCent; authorityKey = authorization.ProviderApiKey;
                status?.Invoke(direct ? "正在分析商品并生成视频编辑提示词…" : "正在联合分析并复核全部素材…");
                // Builds a folder name for this route's output by replacing every non-letter,
                // non-digit with a dash; provider "a.b" and model "m/1" give "a-b-m-1".
                var safeModel = string.Concat((option.ProviderId + "-" + option.ModelId).Select(c => char.IsLetterOrDigit(c) ? c : '-'));
                // The client gets the previous result and feedback, so a repair or fallback
                // request includes what was rejected and why.
                var client = new VisionModelClient(_http, _log, priorResult, priorFeedback) {
                    ReviewDirectory = Path.Combine(directory, safeModel),
                    ReviewOutput = reviewOutput && !direct,
                    OutputNormalizer = CompactVideoEdit.Applies(analysisInstructions) ? CompactVideoEdit.NormalizeAnswer : null,
                    ReviewInstructions = CompactVideoEdit.Applies(analysisInstructions) ? """
                        You are independently reviewing AND REPAIRING the reference-video edit against ORIGINAL_TASK, ORIGINAL_USER and
                        every labeled original image/video. Drafts and earlier feedback are not visual evidence.
                        Check four things:
                        1. Identity: the selected portrait alone defines face/head/hair. Compare its actual facial proportions
                        and visible hairstyle, prevent face blending and beauty-template substitutions; expressions and head
                        motion still follow the video. A few accurate traits suffice, not a mandatory list of every facial part.
                        Without usable authorized source identity retain the video person; cropped chin/back-head cannot supply it.
                        2. Outfit: independently inspect all customer sources for the complete target look and specific details,
                        including inner clothing, trousers and shoes; repair missed categories. Keep related view indices bound
                        to their product. Re-open the complete outfit photo, not just product details or the draft's inventory:
                        a source-supported lower garment cannot be marked preserve-original merely because details show a jacket.
                        Preserve source-supported markings and remove conflicting original product marks.
                        protected_features describes target products, never preserved reference face/hair/clothing.
                        3. Original video: KEEP_REFERENCE_CUTS, action, camera, scene and light. Remove invented choreography,
                        photo backgrounds and detail-driven reveals. An internal coverage interval does not mean one continuous
                        take. Do not reject uncertain cut count when all cuts share the same replacement bindings.
                        4. User edits and cleanup: change only requested elements; remove overlays while retaining genuine
                        product marks and physical scene text. In head-only edits original clothing/markings stay unchanged.
                        Check every actual @ImageN/@VideoN role; evidence frames add no indices. Repair before judging.
                        Do not reject for omitted nonessential descriptions, word count or exact wording. Reject only remaining
                        essential source/target conflicts or unsupported edits. Never claim generated-video likeness was verified.
                        Return {"result": COMPLETE corrected analysis OBJECT, "approved":true or false,"issues":[]} using the
                        original schema and exact coverage duration. true requires no unresolved issues; false explains those
                        remaining after repair. JSON mistakes are repairable, not proof that customer materials are unusable.
                        """ : null,
                    ExecutionCheck = answer =>
                    {
                        // Returns null when the answer parses, or the parser's message so the
                        // client can feed it back to the model.
                        try { parser(answer, mediaImages.Count, seconds, videoCount); return null; }
                        catch (VideoStudioException checkError) { return checkError.Message; }
                    } };
                // The minimal JSON shape is attached only when the previous feedback reports a
                // source-intent failure.
                var sourceIntentSchema = !string.IsNullOrWhiteSpace(priorFeedback) && priorFeedback.Contains("源意图", StringComparison.Ordinal)
                    ? """

                        The response MUST be one JSON object. Minimal shape:
                        {"source_intent":{"look_segments":[{"look_id":"look_1","start_seconds":0,"end_seconds":<duration>,"outer_position":"...","outer_color":"...","outer_state":"worn","visible_items":[]}],"source_groups":[{"group_id":"group_1","kind":"one_item_color_variants","position":"...","design":"...","design_spec":{"item_type":"...","outline":"...","proportions":"...","surface":"...","closure":"...","compartments":"...","attachments":"...","edge_finishes":"...","details":"...","distinct_from_reference":[]},"variants":[{"variant_id":"v1","source_images":[2],"color":"...","hex":"#RRGGBB","view":"front"}],"confidence":1.0,"evidence":"..."}],"color_plan":[{"look_id":"look_1","group_id":"group_1","variant_id":"v1","confidence":1.0,"reason":"..."}],"unused_variants":[],"uncertainties":[]},"generation_prompt":"Edit @Video1 ..."}
                        """ : "";
                if (compilationCount > 1 && sourceIntentSchema.Length > 0)
                    sourceIntentSchema += $"\nThe JSON above is a SHAPE example only: this request supplies {compilationCount} distinct looks. Return source_intent.reference_phases (every real outfit phase of @Video1, never equal shares of the duration) and top-level look_prompts (one complete outfit per look photo, no times); the client binds phase N to @ImageN. Then return look_segments, source_groups whose variant source_images point at the matching image index, and color_plan for those phases. Do not let every look share one image.";
                // With a single image the example points its variant at image 1, so it does not
                // cite an index that does not exist.
                if (sourceIntentSchema.Length > 0 && mediaImages.Count == 1)
                    sourceIntentSchema = sourceIntentSchema.Replace("\"source_images\":[2]", "\"source_images\":[1]");
                // First attempts send the evidence alone; later ones add the rejection text and
                // any schema hint.
                var finalInputText = string.IsNullOrWhiteSpace(priorFeedback)
                    ? evidenceText
                    : evidenceText + "\nPREVIOUS ATTEMPT REJECTED BY LOCAL VALIDATION. Fix these exact problems and return the complete schema again:\n" + priorFeedback + sourceIntentSchema;
                // Direct mode adds a response-format setting to the route's extra body.
                var extraBody = direct ? DirectVideoReplication.WithResponseFormat(option.ExtraBody) : option.ExtraBody;
                var raw = await client.WritePromptAsync(new VisionModelOptions(
                    option.BaseUrl, option.ModelId, authorization.ProviderApiKey, extraBody) { JsonObject = true },
                    analysisInstructions ?? JointVideoAnalysis.Instructions, finalInputText, mediaList, videoContentType, token, false).ConfigureAwait(false);
                var normalized = parser(raw, mediaImages.Count, seconds, videoCount);
                if (!string.IsNullOrWhiteSpace(priorFeedback)) _log?.Invoke("分析备选/repair 成功，已通过程序校验。");
                // An empty prompt is replaced by the user notes, or the raw answer when notes are
                // null, but only while a validation log is active; otherwise it passes through
                // unchanged.
                var empty = ImageValidationLog.Current;
                if (empty != null && string.IsNullOrWhiteSpace(normalized.Prompt))
                {
                    empty.Record("still_empty_prompt", "保留原始任务要求继续出图。");
                    normalized = normalized with { Prompt = notes ?? raw };
                }
                // Changed inputs are only recorded while a validation log is active; otherwise the
                // error bypasses the fallback catches and the finally block voids the
                // authorization.
                if (!sourceHashes.SequenceEqual(JointVideoAnalysis.SourceHashes(images, video)))
                    if (ImageValidationLog.Current is {} changed) changed.Record("still_sources", "分析期间素材发生变化。");
                    else throw new VideoStudioException("分析期间素材发生变化，请重新分析。", "JointVideoSourcesChanged");
                // Written before settlement, so the answer is kept on disk even if billing fails.
                await File.WriteAllTextAsync(Path.Combine(directory, direct ? "analysis.json" : "reviewed-analysis.json"), raw, token).ConfigureAwait(false);
                string? authored = null;
                // The optional prompt author reuses this route's key and base URL; model ids with
                // one prefix are swapped for a fixed alternate id, and others are used as is.
                if (authorPrompt && direct && VideoPromptAuthor.Enabled)
                {
                    var presented = roles ?? mediaImages.Select((_, i) => i == 0 && explicitPortrait
                        ? "identity portrait" : "supplied image").ToList();
                    authored = await VideoPromptAuthor.TryComposeAsync(_http,
                        new VisionModelOptions(option.BaseUrl,
                            option.ModelId.StartsWith("qwen3.8", StringComparison.OrdinalIgnoreCase)
                                ? "qwen3.8-flash" : option.ModelId,
                            authorization.ProviderApiKey, option.ExtraBody),
                        normalized.Prompt, normalized.RawJson,
                        presented, mediaImages.Count, _log, token, authorPresentation).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(authored))
                        _log?.Invoke($"视频提示词作者：已生成 {authored.Length} 字（内部成本，不另计费）。");
                }
                try
                {
                    // CancellationToken.None keeps a late cancellation from abandoning settlement
                    // for work already done.
                    var settlement = await _billing.SettleAsync(usageId.Value, 1, CancellationToken.None).ConfigureAwait(false);
                    // Prevent the outer handler from refunding if local caching/logging after
                    // a committed ledger entry is interrupted.
                    usageId = null;
                    VideoValidationMetrics.Record(attempt > 0 ? "repair_success" : "analysis_success",
                        option.ProviderId, option.ModelId, directory, null, null, attempt + 1, settlement.AmountCent, true);
                    return new(normalized, sourceHashes, settlement.AmountCent, false)
                    { BalanceCent = settlement.BalanceCent, AuthoredPrompt = authored };
                }
                catch (Exception settleError)
                {
                    // usageId is still set here only when SettleAsync itself threw; a failure
                    // after it was cleared skips the void.
                    if (usageId is { } committedFailure)
                    {
                        try { await _billing.VoidAsync(committedFailure, CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception voidError) { _log?.Invoke($"联合复核结算失败且释放预授权失败，需核对 usage={committedFailure}: {voidError.Message}"); }
                    }
                    _log?.Invoke($"联合复核结果已保存，结算失败已释放预授权 usage={usageId}: {settleError.Message}");
                    // Cleared so the finally block does not void a second time or report a refund.
                    usageId = null;
                    VideoValidationMetrics.Record(attempt > 0 ? "repair_success" : "analysis_success", option.ProviderId, option.ModelId, directory,
                        "SettlementPending", settleError.Message, attempt + 1, 0, true);
                    // The analysis is still returned, with zero cost and the pending flag set, so
                    // the caller can go on while billing is settled elsewhere.
                    var pendingResult = new JointVideoPreparationResult(normalized, sourceHashes, 0, true) { AuthoredPrompt = authored };
                    return pendingResult;
                }
                }
                catch (OperationCanceledException) { throw; }
                catch (VideoStudioException error) when (error.ErrorCode is "JointVideoSourcesChanged" or "CloudAuthorizationUnknown") { throw; }
                catch (VideoStudioException repair) when (direct && attempt == 0 && IsSourceIntentFailure(repair))
                {
                    // A first direct-mode source-intent failure retries the same route once, with
                    // the failure text and duration hint as feedback.
                    lastSourceIntentError = repair;
                    priorResult = repair.Data["ModelReviewPreviousResult"] as string ?? priorResult;
                    priorFeedback = WithDurationHint(repair.Message, seconds);
                    _log?.Invoke("源意图校验失败，使用同一模型 repair 1 次：" + repair.Message);
                    VideoValidationMetrics.Record("source_intent_invalid", option.ProviderId, option.ModelId, directory, repair.ErrorCode, repair.Message, attempt + 1, 0, false);
                    continue;
                }
                catch (VideoStudioException repair) when (direct && attempt > 0 && IsSourceIntentFailure(repair))
                {
                    // Repair was already authorized and failed source intent. Preserve the
                    // concrete failure and continue through the bounded alternative list.
                    lastSourceIntentError = repair;
                    // Feedback is kept for the next route; control then falls to the break and
                    // leaves this route.
                    priorFeedback = WithDurationHint(repair.Message, seconds);
                    _log?.Invoke("源意图 repair 仍未通过，切换下一分析模型：" + repair.Message);
                    VideoValidationMetrics.Record("repair_failed", option.ProviderId, option.ModelId, directory, repair.ErrorCode, repair.Message, attempt + 1, 0, false);
                }
                catch (Exception error)
                {
                    // Any other failure, including a failed authorization or request, moves to the
                    // next route and keeps the error details from its Data entries when present.
                    lastSourceIntentError = error;
                    priorResult = error.Data["ModelReviewPreviousResult"] as string ?? priorResult;
                    priorFeedback = error.Data["ModelReviewFeedback"] as string ?? error.Message;
                    if (option.ModelId.Contains("qwen4", StringComparison.OrdinalIgnoreCase))
                        _log?.Invoke($"qwen4 分析失败（{error.GetType().Name}）：{error.Message}；切换下一备选。");
                    // Diagnostics receive the authorized key, which stays null when authorization
                    // never returned.
                    var failureDetail = AnalysisFailureDiagnostics.Describe(error, authorityKey);
                    _log?.Invoke($"联合复核切换备选：{option.ProviderId}/{option.ModelId} usage={usageId} diagnostics={directory}\n{failureDetail}");
                    try { await File.WriteAllTextAsync(Path.Combine(directory, "failure-" + option.ProviderId.Replace('/', '-') + ".txt"), failureDetail, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException) { _log?.Invoke("联合失败日志写入失败：" + writeError.GetType().Name); }
                }
                finally
                {
                    // Runs on every exit that still holds an authorization, including rethrown
                    // errors; refunded reports the authorized amount only when the void succeeds.
                    if (usageId is { } unsettled)
                    {
                        try { await _billing.VoidAsync(unsettled, CancellationToken.None).ConfigureAwait(false); refunded?.Invoke(authorizedCent); }
                        catch (Exception voidError) { voidFailed?.Invoke(); _log?.Invoke($"联合复核预授权退款需核对 usage={unsettled}: {voidError.Message}"); }
                    }
                }
                // Leaves the attempt loop after a non-repairable failure or a failed repair, so
                // the next candidate starts at attempt 0.
                break;
            }
        }
        // The error text names the phase from the output folder's last segment, with a generic
        // label for any other folder.
        var step = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)) switch
        {
            "first-frame-execution" => "首帧执行提示词",
            "final-video-execution" => "最终视频执行提示词",
            _ => "联合分析"
        };
        var message = direct ? "商品分析或提示词生成失败，尚未提交视频生成。请查看分析日志。"
            : step + "复核未通过，尚未提交视频生成。请查看本阶段分析日志。";
        // Holds the last failure of any kind, not only source-intent errors.
        if (lastSourceIntentError != null)
            message += " 最后错误：" + lastSourceIntentError.Message;
        VideoValidationMetrics.Record("analysis_failed", null, null, directory,
            lastSourceIntentError is VideoStudioException studioError ? studioError.ErrorCode : lastSourceIntentError?.GetType().Name,
            lastSourceIntentError?.Message, 0, 0, false);
        // The last failure becomes the inner exception; the error code tells direct from
        // non-direct mode.
        throw new VideoStudioException(
            message,
            direct ? "DirectVideoAnalysisFailed" : "ModelAnalysisReviewFailed", lastSourceIntentError);
    }

    /// <summary>
    /// Matches either source-intent error code, or any studio error whose message contains the
    /// Chinese failure prefix built in the parser.
    /// </summary>
    private static bool IsSourceIntentFailure(Exception ex)
    {
        return ex is VideoStudioException studio
               && (studio.ErrorCode is "VideoSourceIntentInvalid" or "VideoSourceIntentAuthorConflict"
                   || studio.Message.Contains("源意图校验失败", StringComparison.Ordinal));
    }

    /// <summary>
    /// Adds the real submitted duration so the repair drops looks past the end; with 12.5 seconds
    /// the text says only segments inside 0–12.5s exist.
    /// </summary>
    private static string WithDurationHint(string message, double seconds)
    {
        // Written as a negated comparison so zero, negatives and NaN all return the message
        // unchanged.
        if (!(seconds > 0)) return message;
        return message + "\n" + "EXECUTION DURATION: the reference video actually submitted is "
               + seconds.ToString("0.###", CultureInfo.InvariantCulture)
               + " seconds; only look segments inside 0–" + seconds.ToString("0.###", CultureInfo.InvariantCulture)
               + "s exist. Remove or merge any look whose window ends after that, and never cite its @Image in the author prompt.";
    }

    /// <summary>
    /// Keeps routes that have a key and, with video input, whole-video support, then drops repeated
    /// provider/model pairs and keeps the first of each.
    /// </summary>
    public static IReadOnlyList<AnalysisOption> SelectCandidates(IReadOnlyList<AnalysisOption> candidates, bool hasVideoInput, int max = 3)
    {
        IEnumerable<AnalysisOption> ordered = candidates.Where(x => x.HasApiKey && (!hasVideoInput || x.SupportsWholeVideo)).DistinctBy(x => x.ProviderId + "/" + x.ModelId);
        // With video input, ids containing the preferred marker move ahead; the ordering is
        // stable, so ties keep their input order.
        if (hasVideoInput) ordered = ordered.OrderByDescending(x => x.ModelId.Contains("qwen4", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.SupportsWholeVideo);
        // For five usable video routes with max 4, the first four after ordering are returned; no
        // usable routes gives an empty list.
        return ordered.Take(max).ToList();
    }
}
