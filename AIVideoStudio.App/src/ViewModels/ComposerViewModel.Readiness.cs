/*
 * Decides whether a generation run may start, explains the first thing blocking it, and prices
 * image tasks. CanRun and ReadinessMessage check the task kind in a similar order: product video,
 * video workflow and rerun states, non-image video (single or batch), then image tasks. Both
 * combine readiness flags kept elsewhere in the class. RefreshReadiness re-raises change
 * notifications for these derived properties, re-queries both commands and queues a cost estimate;
 * ReloadProviderContext applies the active provider's limits and lists first, then calls it.
 * EstimateImageShotsAsync fetches prices and balance under a timeout and fills the Cost* display
 * properties, and ApplyEstimate fills the same properties from a precomputed breakdown.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 单次生成界面的状态：媒体库路径、模型、参数、可用性校验。
/// </summary>
public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Read live from Services and not cached, so the UI only sees a change when
    /// ReloadProviderContext raises notifications for this and PromptHint.
    /// </summary>
    public bool ProviderSupportsPrompt => Services.ActiveProviderSupportsPrompt;

    public string PromptHint => ProviderSupportsPrompt
        ? "这段描述会随图片和视频一起发送。"
        : "这一项不需要提示词。内容会作为本地备注随任务保存，不会发送。";

    /// <summary>
    /// The checks run in order and the first one that returns wins. A product video never runs, and
    /// a configured video workflow skips all single and batch checks below except configuration,
    /// login and the timestamp-repair decision.
    /// </summary>
    public bool CanRun
    {
        get
        {
            if (IsProductVideo) return false;
            if (IsVideoTask && IsPreparingReferenceVideos) return false;
            if (IsVideoTask && _videoRerunWorkflowMode != null) return false;
            if (IsVideoTask && HasConfiguredVideoWorkflow) return CanConfigureSingleVideo && !ProviderNotReady && !VideoTimestampRepairDecisionPending;
            if (!IsImageTask)
            {
                // Since && binds tighter than ||, the self-directed term means "not self-directed,
                // or both an analysis key and prompt support". For self-directed video the
                // reference video is optional: a missing file passes, but a chosen one must be
                // valid. With zero or one reference video, ReferenceVideosReady is not consulted.
                return IsVideoBatch
                    ? VideoBatchInputsReady && !ProviderNotReady && (!IsSelfDirectedVideo || HasAnalysisKey && ProviderSupportsPrompt)
                    : Image.IsValid
                    && (IsSelfDirectedVideo ? (!Video.HasFile || Video.IsValid) : Video.IsValid)
                    && (!IsSelfDirectedVideo || HasAnalysisKey && ProviderSupportsPrompt)
                    && AllExtraImagesReady
                    && (!IsVideoSingle || _productImageProblem is null)
                    && VideoSourcesReady
                    && (!IsVideoTask || ReferenceVideos.Count <= 1 || ReferenceVideosReady)
                    && !VideoTimestampRepairDecisionPending
                    && !ProviderNotReady;
            }
            // Image tasks pick one input rule: a photo batch takes precedence over a reference
            // batch, and the single-task inputs apply only when neither is on.
            return ImageTaskSubmitWired
                && (HasPhotoBatch ? PhotoBatchInputsReady : HasReferenceBatch ? ReferenceBatchInputsReady : ImageTaskInputsReady)
                && !ProviderNotReady;
        }
    }

    private static bool ImageTaskSubmitWired => true;

    /// <summary>图片任务：商品图 + 模特参考图是否已就绪</summary>
    public bool ImageTaskInputsReady => Image.HasFile
        && !Image.HasErrors
        && AllExtraImagesReady
        && (HasStyleReferenceImages || HasBuyerShowPhotoBatch)
        && (_productImageProblem is null)
        && (!IsImageIdentitySpecified || AppearanceImage.IsValid);

    /// <summary>追加的图片素材都已挑好且过关</summary>
    public bool AllExtraImagesReady => ExtraImages.All(slot => slot.Asset.IsValid);

    /// <summary>
    /// 描述当前这次挑选图片的结果；素材都合格时返回 okMessage。
    /// </summary>
    public string DescribeImagePick(string okMessage) => DescribeImagePickProblem() ?? okMessage;

    /// <summary>只考虑这一次实际会用到的图片素材，返回第一条拦截原因；素材都合格时返回 null。</summary>
    public string DescribeImagePickProblem()
    {
        foreach (var asset in PickedImageAssets())
        {
            if (asset.HasErrors)
            {
                return "这张图不符合要求，这次生成用不了：" + asset.Errors;
            }
        }

        if ((IsImageTask || IsVideoSingle) && _productImageProblem is not null)
        {
            return "这张产品图不符合要求，这次生成用不了：" + _productImageProblem;
        }

        return null;
    }

    /// <summary>
    /// Lazy iterator, re-evaluated on every call. The appearance image is always yielded for
    /// non-image tasks, but for image tasks only when an identity is specified, so an unused faulty
    /// appearance image does not block an image run.
    /// </summary>
    private IEnumerable<MediaAssetViewModel> PickedImageAssets()
    {
        yield return Image;
        if (!IsImageTask || IsImageIdentitySpecified)
        {
            yield return AppearanceImage;
        }

        foreach (var slot in ExtraImages)
        {
            yield return slot.Asset;
        }
    }

    /// <summary>
    /// Alias of CanRun; RefreshReadiness raises both names so bindings on either update.
    /// </summary>
    public bool IsReady => CanRun;
    public string ReadinessMessage
    {
        get
        {
            // The rerun summary is returned before the login check, so a signed-out user in rerun
            // mode still sees the scene-edit summary.
            if (IsVideoTask && _videoRerunWorkflowMode != null) return SceneEditSummary;
            if (ProviderNotReady) return "尚未登录，登录后即可开始生成。请到「设置」登录账号。";
            if (IsVideoBatch) return VideoBatchInputsReady
                ? "批量素材已就绪，开始前确认配对和总费用。"
                : "请勾选商品，并在右侧选择参考视频；指定模特需提供形象图。";
            if (IsImageTask)
            {
                if (HasPhotoBatch)
                {
                    // When a reference batch is also on and not ready, its message takes priority.
                    // Zero targets, an unavailable replicate mode, and otherwise missing or
                    // vanished assets each get their own text.
                    if (HasReferenceBatch && !ReferenceBatchInputsReady)
                        return PhotoBatchCount == 0 ? "参考图批量：请至少勾选一个目标款。"
                            : !ReferenceBatchReplicateAvailable ? "当前模式不支持参考图批量，请退出参考图批量，或切回单人照模式。"
                            : "参考图批量：请至少勾选一张参考图，并确认参考图和目标款的素材仍然存在。";
                    return PhotoBatchInputsReady
                        ? $"批量素材已就绪，{PhotoBatchCount}个独立任务；开始前确认最终费用。"
                        : "请勾选任务并选择摄影参考；指定模特时需提供有效形象图。";
                }
                if (HasReferenceBatch)
                {
                    // With 3 selected references and 4 per reference, the line shows "3 张参考图 × 每张
                    // 4 张 = " followed by ReferenceBatchTotalPerUnit as computed elsewhere.
                    return ReferenceBatchInputsReady
                        ? $"参考图批量已就绪：{ReferenceBatchSelectedCount} 张参考图 × 每张 {ReferenceBatchPerReference} 张 = {ReferenceBatchTotalPerUnit} 张。"
                        : (!ReferenceBatchReplicateAvailable ? "当前模式不支持参考图批量，请退出参考图批量，或切回单人照模式。" : "参考图批量：请至少勾选一张参考图，并确认参考图和目标款的素材仍然存在。");
                }
                // These single-image checks follow the terms of ImageTaskInputsReady in order, so
                // the message names the same condition that makes CanRun false.
                if (!Image.HasFile) return "请先选择服装参考图（可多张：正面、背面或细节）。";
                if (Image.HasErrors) return "模特图不符合要求，见上方提示。";
                if (!AllExtraImagesReady) return "还有追加的模特图没有准备好，见上方提示。";
                if (!HasStyleReferenceImages)
                    return IsProductPhoto
                        ? "请添加展示参考图，或从风格库选择参考。"
                        : "还缺参考模特图 —— 它决定这一组照片「怎么拍」（姿势、背景、光线）。";
                if (IsImageIdentitySpecified && !AppearanceImage.IsValid) return "请选择模特或上传有效的形象图。";
                if ((IsImageTask || IsVideoSingle) && _productImageProblem is not null) return "产品细节图不符合要求，见上方提示。";
                return IsProductPhoto
                    ? "素材已就绪，将按展示参考生成商品图。"
                    : $"素材已就绪。人物：{ImageIdentitySummary}。";
            }
            // Video checks start with conditions that CanRun also tests first: the pending
            // timestamp repair, then missing files in a multi-video reference list.
            if (IsVideoTask && VideoTimestampRepairDecisionPending) return "正在准备参考视频（复制并检查封装），完成后即可生成。";
            if (IsVideoTask && ReferenceVideos.Count > 1 && !ReferenceVideosReady) return "参考视频列表里有文件不在了，请移除后重新添加。";
            if (IsVideoTask && !IsVideoBatch && PreserveReferenceOutfit && !AppearanceImage.IsValid) return "已勾选保留原视频服装：请先在 02 指定出镜人物（只给脸 / 发型）。";
            if (!Image.HasFile && !Video.HasFile && !IsSelfDirectedVideo) return "请先选择模特图和参考视频。";
            // When sources are not ready, a missing specified model is reported first. Otherwise
            // the text depends on the mode: single video, group video, or the remaining
            // compilation case.
            if (!VideoSourcesReady)
            {
                if (VideoUsesSpecifiedModel && !AppearanceImage.IsValid) return "请从模特库选择指定模特。";
                return IsVideoSingle ? "还缺穿搭模特照。"
                    : IsVideoGroup ? "多人同框至少需要两张人物模特照。"
                    : "多套合集至少需要两套穿搭照片。";
            }
            if (IsSelfDirectedVideo && !HasAnalysisKey) return "原创拍摄分析暂不可用，请检查云端分析配置。";
            if (IsSelfDirectedVideo && !ProviderSupportsPrompt) return "当前视频线路不能接收原创拍摄编排，请切换支持提示词的线路。";
            if (!Image.HasFile) return "还缺模特图。";
            if (!Video.HasFile && RequiresVideoReference) return "还缺参考视频。";
            if (Image.HasErrors) return "模特图不符合要求，见上方提示。";
            // Video errors are reported only when a reference is required, or for self-directed
            // video with a file chosen, mirroring CanRun's optional-reference rule.
            if (Video.HasErrors && (RequiresVideoReference || IsSelfDirectedVideo && Video.HasFile)) return "参考视频不符合要求，见上方提示。";
            if ((IsImageTask || IsVideoSingle) && _productImageProblem is not null) return "产品图不符合要求，见上方提示。";
            if (!AllExtraImagesReady) return "还有追加的模特图没有准备好，见上方提示。";
            return "素材已就绪，可以开始生成。";
        }
    }

    /// <summary>
    /// Each of the two guards clears a mode that is no longer available and returns at once, so
    /// none of the notifications below are raised in that call.
    /// </summary>
    public void RefreshReadiness()
    {
        if (IsReferenceReshoot && !IsReferenceReshootAvailable)
        {
            IsReferenceReshoot = false;
            return;
        }
        if (_isMagiVideo && !IsMagiAvailable)
        {
            IsMagiVideo = false;
            return;
        }
        RaiseVideoChanged();
        RaiseModelPhotoChanged();
        OnPropertyChanged(nameof(PhotoReferenceHelp));
        OnPropertyChanged(nameof(ShowPhotoPoseControls));
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(PhotoBatchSummary));
        OnPropertyChanged(nameof(ReadinessMessage));
        OnPropertyChanged(nameof(AllExtraImagesReady));
        OnPropertyChanged(nameof(ImageTaskInputsReady));
        OnPropertyChanged(nameof(AppearanceInputEnabled));
        OnPropertyChanged(nameof(AppearanceInputOpacity));
        OnPropertyChanged(nameof(AppearanceInputHint));
        OnPropertyChanged(nameof(IsImageTask));
        OnPropertyChanged(nameof(IsVideoTask));
        OnPropertyChanged(nameof(ShowCompilationCard));
        OnPropertyChanged(nameof(ShowPhotoBackgroundInput));
        OnPropertyChanged(nameof(PhotoBackgroundHelpText));
        // CanRunCommand depends on CanRun, so the button's enabled state must be re-queried after
        // readiness changes.
        RunCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(HasAnalysisKey));
        OnPropertyChanged(nameof(AnalysisModelName));
        OnPropertyChanged(nameof(AnalyzeHint));
        AnalyzeCommand.NotifyCanExecuteChanged();
        // Queued last so the estimate reads the state that the notifications above just published.
        QueueEstimate();
    }

    // ---- 费用预估（跟页面走，不需要先打开弹窗）----

    public void ReloadProviderContext()
    {
        // Limits are applied to the main, video and appearance assets before RefreshReadiness, so
        // the readiness checks read those assets under the new provider's limits.
        OnPropertyChanged(nameof(PhotoFinishStatus));
        ApplyDefaultImageGenerationCount();
        var limits = Services.ActiveInputLimits;
        Image.ApplyLimits(limits);
        Video.ApplyLimits(limits);
        AppearanceImage.ApplyLimits(limits);
        ReloadModels();
        ReloadAspectRatios();
        OnPropertyChanged(nameof(ActiveProviderName));
        OnPropertyChanged(nameof(ProviderNotReady));
        OnPropertyChanged(nameof(ProviderSupportsPrompt));
        OnPropertyChanged(nameof(PromptHint));
        OnPropertyChanged(nameof(AnalysisModelName));
        OnPropertyChanged(nameof(HasAnalysisKey));
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(AnalyzeHint));
        AnalyzeCommand.NotifyCanExecuteChanged();
        RefreshAnalysisModelNameAsync();
        RefreshReadiness();
    }

    /// <summary>
    /// Amounts are in cents. The linked source cancels on either the caller's token or the lookup
    /// timeout. ConfigureAwait(true) keeps the continuations on the captured context, where the
    /// display properties are set.
    /// </summary>
    private async Task EstimateImageShotsAsync(CancellationToken token)
    {
        try
        {
            using var priceCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            priceCts.CancelAfter(PricingWorkflow.LookupTimeout);
            var unit = await Services.Billing.GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst", priceCts.Token,
                QualityTiers.NormalizeImage(SelectedImageResolution)).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();

            // The image count comes from the reference-batch total, then the photo-batch selected
            // shots, then the single-task generation count.
            var count = HasReferenceBatch ? ReferenceBatchTotalShots : HasPhotoBatch ? SelectedPhotoBatchShotCount : ImageGenerationCount;
            var shotsTotal = unit.CostFor(count);

            // 选了「添加场景」就从图片生成里那张拍出来（主图 + 模特图 + 场景图，约 0.50 元 / 次）。
            // 这张图本身就在「图片生成」页上，所以计入图片生成一次，提交时不再单独确认。
            var sceneCent = 0;
            // The scene is priced as one shot at the fixed "2K" tier, whatever resolution is
            // selected.
            if (HasBuyerShowScene)
            {
                try
                {
                    var sceneUnit = await Services.Billing
                        .GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst", priceCts.Token, "2K").ConfigureAwait(true);
                    sceneCent = sceneUnit.CostFor(1);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // 取不到就按一次场景图的兜底价（0.50 元）计入，别让预估漏掉它显得比实际便宜。
                    sceneCent = 50;
                    Services.Logger.Write("买家秀场景报价取不到，按 0.50 元计入：" + ex.Message);
                }
            }

            var generationTotal = shotsTotal + sceneCent;
            // The director quote needs the task count and shots per task: reference batch uses
            // references × per-reference, photo batch uses batch count × generation count, and a
            // single task counts as 1.
            var batchTasks = HasReferenceBatch ? ReferenceBatchTaskCount : HasPhotoBatch ? PhotoBatchCount : 1;
            var batchPerTask = HasReferenceBatch ? ReferenceBatchPerReference : ImageGenerationCount;
            int directorAnalysisTotal = UseImageDirectorMode
                ? await PhotoDirectorPricing.QuoteAsync(batchTasks, batchPerTask, StyleReferenceImages.Count, (ModelPhotoIdentitySource)ImageIdentityModeIndex, priceCts.Token).ConfigureAwait(true) : 0;
            // 照片精修额外计价（每张高精度重绘）；关掉就没有这一行。
            var photoFinish = Services.Settings.PhotoFinish;
            // Finishing adds 5 cents per image, e.g. 4 images give 20 cents. checked turns an
            // overflow into OverflowException, which the outer catch reports as a failed estimate.
            var finishingTotal = photoFinish is not null && photoFinish.Enabled ? checked(count * 5) : 0;
            // For example, 120 cents of shots, a 50-cent scene, 20 cents of finishing and no
            // director analysis total 190 cents.
            var total = generationTotal + finishingTotal + directorAnalysisTotal;

            AccountBalance balance = null;
            // A failed balance lookup, including a timeout, leaves balance null and the estimate
            // still shows. Only caller cancellation escapes to the outer catch.
            try { balance = await Services.Billing.GetBalanceAsync(priceCts.Token).ConfigureAwait(true); }
            catch (Exception ex) when (!token.IsCancellationRequested) { Services.Logger.Write("模特照预估：余额没取到（" + ex.Message + "）"); }

            CostPriceLine = $"预估 {count} 张 × {BatchCostBreakdown.Yuan(unit.PricePerCallCent)} 元/张 = {BatchCostBreakdown.Yuan(shotsTotal)} 元";
            if (sceneCent > 0) CostPriceLine += " + 新场景 1 张 " + BatchCostBreakdown.Yuan(sceneCent) + " 元";
            if (finishingTotal > 0) CostPriceLine += $" + 后期 {count} 张 × 0.05 元 {BatchCostBreakdown.Yuan(finishingTotal)} 元";
            if (directorAnalysisTotal > 0) CostPriceLine += " + 导演分析 " + BatchCostBreakdown.Yuan(directorAnalysisTotal) + " 元";
            // The "预计合计" total is appended only when some extra beyond plain shots is present;
            // otherwise the first segment already equals the total.
            if (sceneCent > 0 || finishingTotal > 0 || directorAnalysisTotal > 0)
                CostPriceLine += "，预计合计 " + BatchCostBreakdown.Yuan(total) + " 元";
            CostBalanceLine = balance == null ? string.Empty : "当前余额 " + BatchCostBreakdown.Yuan(balance.BalanceCent) + " 元";
            CostAnalysisAmount = directorAnalysisTotal > 0 ? "¥" + BatchCostBreakdown.Yuan(directorAnalysisTotal) : string.Empty;
            CostGenerationAmount = "¥" + BatchCostBreakdown.Yuan(generationTotal);
            CostTotalAmount = "¥" + BatchCostBreakdown.Yuan(total);
            CostSceneText = sceneCent > 0 ? "含新场景 ¥" + BatchCostBreakdown.Yuan(sceneCent) : string.Empty;
            CostBalanceAmount = balance == null ? string.Empty : "¥" + BatchCostBreakdown.Yuan(balance.BalanceCent);
            CostStatusText = string.Empty;
            CostNotesText = unit.IsFallbackPrice
                ? "这一条用的是兜底价（管理员没有为「模特照」单独定价），金额可能与实际有出入。"
                : string.Empty;
            if (sceneCent > 0) CostNotesText += " 已含买家秀新场景 1 张（计入图片生成）；提交时不再单独确认。";
            if (UseImageDirectorMode) CostNotesText += " 导演模式统一进行一次素材分析与整组拍摄编排，已计入预计合计。";
            // Shown only when the balance is known: 150 cents against a 190-cent total warns of a
            // 40-cent shortfall.
            CostWarning = balance != null && balance.BalanceCent < total
                ? "余额不足：还差 " + BatchCostBreakdown.Yuan(total - balance.BalanceCent) + " 元，请先充值。"
                : string.Empty;

            Services.Logger.Write($"模特照费用预估：{count} 张 × {BatchCostBreakdown.Yuan(unit.PricePerCallCent)} 元/张 = {BatchCostBreakdown.Yuan(shotsTotal)} 元" +
                (sceneCent > 0 ? " + 新场景 1 张 " + BatchCostBreakdown.Yuan(sceneCent) + " 元" : "") +
                (balance == null ? "，余额未取到" : "，余额 " + BatchCostBreakdown.Yuan(balance.BalanceCent) + " 元") +
                (unit.IsFallbackPrice ? "。⚠ 命中兜底价" : "。"));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 被刷新或清掉表单打断：有更新的预估已经排队/已经显示了，绝不能此时写一条空状态覆盖它。
        }
        catch (Exception ex)
        {
            // Reached on pricing failures, on a timeout of the unit-price lookup, or on overflow.
            Services.Logger.Write("模特照费用预估失败：" + ex.Message);
            // delayedWork 取消只发生在刷新或离屏。新的预估已排队或生命周期不拥有 UI 时，旧任务的
            // ClearEstimate 绝不能覆盖它；这样快速改动不会在最终帧闪出无关错误。
            if (token.IsCancellationRequested) return;
            if (!Services.CanUseCloudBilling)
            {
                ClearEstimate("尚未登录 —— 登录后这里会先算出这一次的费用。请到「设置」登录账号。");
                return;
            }
            // 取不到价不影响生成；生成时还会再确认一次。
            var telemetryCost = ex is OperationCanceledException
                ? $"云端在 {PricingWorkflow.LookupTimeout.TotalSeconds:F0} 秒内没有回应"
                : ex.Message;
            ClearEstimate($"无法预估这一次的费用：{telemetryCost}\n（不影响生成 —— 点「开始生成」时云端会照常确认。）");
        }
    }

    /// <summary>
    /// Fills the same Cost* properties as EstimateImageShotsAsync from a breakdown computed
    /// elsewhere, so only one estimate path writes the panel at a time.
    /// </summary>
    private void ApplyEstimate(BatchCostBreakdown estimate)
    {
        CostStatusText = string.Empty;
        CostPriceLine = estimate.PriceLine;
        CostBalanceLine = estimate.BalanceLine;
        CostAnalysisAmount = "¥" + BatchCostBreakdown.Yuan(estimate.PromptTotalCent);
        CostGenerationAmount = "¥" + BatchCostBreakdown.Yuan(estimate.GenerationTotalCent);
        CostTotalAmount = "¥" + BatchCostBreakdown.Yuan(estimate.TotalCent);
        // A missing balance leaves the amount blank instead of showing zero.
        CostBalanceAmount = estimate.BalanceCent is { } balanceCents ? "¥" + BatchCostBreakdown.Yuan(balanceCents) : string.Empty;
        CostNotesText = string.Join("\n", estimate.Notes);
        CostWarning = estimate.BalanceSufficient ? string.Empty : "余额不足：还差 " + BatchCostBreakdown.Yuan(estimate.ShortfallCent) + " 元，请先充值。";
        // 只是备查：预估金额本身不够排查问题
        Services.Logger.Write($"费用预估：提示词 {estimate.PromptCount} 次 × {BatchCostBreakdown.Yuan(estimate.PromptUnitCent)} 元/次 = {BatchCostBreakdown.Yuan(estimate.PromptTotalCent)} 元；" +
                              $"生成 {estimate.GenerationSeconds} 秒 → {BatchCostBreakdown.Yuan(estimate.GenerationTotalCent)} 元；" +
                              $"合计 {BatchCostBreakdown.Yuan(estimate.TotalCent)} 元" +
                              (estimate.BalanceCent is { } balance ? "，余额 " + BatchCostBreakdown.Yuan(balance) + " 元" : "，余额未取到") +
                              (estimate.PriceSourceNote is { } note ? "。" + note : "。"));
    }

    /// <summary>
    /// RunCommand is enabled only when the inputs are ready and a submit action is available.
    /// </summary>
    private bool CanRunCommand() => CanRun && IsSubmitActionAvailable;
}
