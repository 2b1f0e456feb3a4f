/*
 * Manages the composer's images, the AI-analysis hint, the model and aspect-ratio choices, the
 * output-duration text and the cost estimate. The images are one primary `Image` plus ordered
 * `ExtraImages` slots numbered from 2. Every change to the image list ends in
 * `RaiseImageCountChanged`, and most changes also call `RefreshReadiness`, so bound counters and
 * previews stay current. Provider changes go through `ReloadModels` and `ReloadAspectRatios`,
 * which refill the option lists and recompute the selection. `QueueEstimate` swaps the shared
 * `_estimateCts`, which cancels any estimate still running, then either fills the cost fields at
 * once or starts `EstimateAsync`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Returns how many paths were accepted, how many were dropped for the image limit, and which
    /// paths were unreadable. `minRoom` is a floor on the computed room, so at least that many
    /// readable new paths get in even when the limit arithmetic leaves less.
    /// </summary>
    private ImageAppendResult AddImagePathsCore(IReadOnlyList<string> paths, int minRoom, bool replace)
    {
        // Any new image input first discards `_qianchuanSource`, even when every path then turns
        // out unreadable.
        _qianchuanSource = null;
        var (readable, unreadable) = SplitReadable(paths);
        // Worked out before anything is cleared: replacing, or having no primary yet, means this
        // call decides the primary, so the outfit target is reset now and the identity is cleared
        // once a new primary lands.
        var resetsPrimary = replace || !Image.HasFile;
        if (replace) ClearExtraImages();
        if (resetsPrimary) SetCompleteOutfitTarget(false);
        // With nothing readable, a replace has already cleared the extras but keeps the old
        // primary, because the primary is only cleared below.
        if (readable.Count == 0)
        {
            RaiseImageCountChanged();
            RefreshReadiness();
            return new ImageAppendResult(0, 0, unreadable);
        }
        // The primary is cleared only after readable input is confirmed, so a replace with
        // all-unreadable paths never leaves the composer with no image.
        if (replace) Image.SetPath(null);

        // 已经选过的图不再重复添加（不区分大小写）
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeds the set with paths already in use. After a replace both the primary and the extras
        // are empty, so only repeats inside the input get filtered.
        if (!string.IsNullOrWhiteSpace(Image.Path)) known.Add(Image.Path);
        foreach (var slot in ExtraImages)
            if (!string.IsNullOrWhiteSpace(slot.Asset.Path)) known.Add(slot.Asset.Path);
        // `HashSet.Add` returns false for a path already seen, so this drops existing images and
        // in-input duplicates alike, ignoring case; ["a.png", "A.PNG"] keeps only "a.png".
        readable = readable.Where(path => known.Add(path)).ToList();
        if (readable.Count == 0)
        {
            RaiseImageCountChanged();
            RefreshReadiness();
            return new ImageAppendResult(0, 0, unreadable);
        }

        // Counts the primary only when it holds a file.
        var current = (Image.HasFile ? 1 : 0) + ExtraImages.Count;
        // Free room is the limit minus one for the appearance image, the submitted product images
        // and the current images; limit 9, appearance on, 2 products, 3 images → 3. A negative
        // result makes `Take` return nothing.
        var room = Math.Max(minRoom,
            InputImageLimit - (UsesAppearanceImage ? 1 : 0) - SubmittedProductImageCount - current);
        var accepted = readable.Take(room).ToList();
        // Reports only the overflow count, e.g. 5 readable with room 3 → 2.
        if (accepted.Count < readable.Count)
            ImageLimitExceeded?.Invoke(readable.Count - accepted.Count);
        foreach (var path in accepted)
        {
            // The first accepted path fills an empty primary and the rest get new slots.
            // `AddImageSlot` returns null when there is no room, and the `?.` then skips that
            // path.
            if (!Image.HasFile) Image.SetPath(path);
            else AddImageSlot()?.Asset.SetPath(path);
        }
        // Clears the identity only when this call set a fresh primary.
        if (resetsPrimary && Image.HasFile) ClearSpecifiedIdentity();
        RaiseImageCountChanged();
        RefreshReadiness();
        return new ImageAppendResult(accepted.Count, readable.Count - accepted.Count, unreadable);
    }

    /// <summary>
    /// Slot ordinals start at 2 because ordinal 1 is the primary image. Returns null without
    /// changes when `HasImageRoom` is false.
    /// </summary>
    public ExtraImageSlot? AddImageSlot()
    {
        if (!HasImageRoom) return null;
        var slot = new ExtraImageSlot(ExtraImages.Count + 2, Services.ActiveInputLimits);
        // Any change inside a slot, such as its path being set, refreshes readiness and the
        // count-derived properties.
        slot.PropertyChanged += (_, _) =>
        {
            RefreshReadiness();
            RaiseImageCountChanged();
        };
        ExtraImages.Add(slot);
        RaiseImageCountChanged();
        RefreshReadiness();
        return slot;
    }

    /// <summary>移除主图：若还有附加图，第一张附加图顶上来当主图。</summary>
    public void RemovePrimaryImage()
    {
        // The first extra slot's path becomes the new primary. With no extras, or a blank first
        // slot, the primary is simply cleared.
        var promoted = ExtraImages.FirstOrDefault()?.Asset.Path;
        if (string.IsNullOrWhiteSpace(promoted))
        {
            SetImagePath(null);
            // Removing the last image also drops the specified identity.
            ClearSpecifiedIdentity();
            return;
        }
        // The slot is removed first, so the remaining slots are renumbered before the promoted
        // path is set as the primary.
        RemoveImageSlot(ExtraImages[0]);
        SetImagePath(promoted);
    }

    /// <summary>
    /// Gives the primary first, then the extras in slot order, skipping blank paths. This matches
    /// the order that `AddImagePathsCore` fills.
    /// </summary>
    public IReadOnlyList<string> CurrentImagePathsSnapshot()
    {
        var paths = new List<string>();
        if (Image.HasFile && !string.IsNullOrWhiteSpace(Image.Path)) paths.Add(Image.Path);
        paths.AddRange(ExtraImages.Select(slot => slot.Asset.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!));
        return paths;
    }

    /// <summary>
    /// Clears everything first, so the given list fully replaces the current images and is then
    /// re-added through `AppendImagePathsDetailed`.
    /// </summary>
    public void ReplaceImagePaths(IReadOnlyList<string> paths)
    {
        SetImagePath(null);
        ClearExtraImages();
        AppendImagePathsDetailed(paths);
    }

    public void RemoveImageSlot(ExtraImageSlot slot)
    {
        // A slot that is not in the collection is ignored.
        if (!ExtraImages.Remove(slot)) return;
        // Renumbering keeps the ordinals continuous from 2, e.g. removing ordinal 3 of 2,3,4
        // leaves 2,3.
        for (var i = 0; i < ExtraImages.Count; i++) ExtraImages[i].Ordinal = i + 2;
        RaiseImageCountChanged();
        RefreshReadiness();
    }

    /// <summary>
    /// `delta` is a signed step. Moving the first slot up (0 + -1) or the last slot down falls
    /// outside the list and does nothing.
    /// </summary>
    public void MoveImageSlot(ExtraImageSlot slot, int delta)
    {
        var from = ExtraImages.IndexOf(slot);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= ExtraImages.Count) return;
        ExtraImages.Move(from, to);
        for (var i = 0; i < ExtraImages.Count; i++) ExtraImages[i].Ordinal = i + 2;
        // Only notifications are raised here, with no `RefreshReadiness`, because a reorder leaves
        // the set of images unchanged.
        RaiseImageCountChanged();
    }

    private void ClearExtraImages()
    {
        ExtraImages.Clear();
        RaiseImageCountChanged();
    }

    /// <summary>
    /// Raises change events for every property computed from the image count or order, plus the
    /// video-dependent state through `RaiseVideoChanged`.
    /// </summary>
    private void RaiseImageCountChanged()
    {
        RaiseVideoChanged();
        OnPropertyChanged(nameof(ImageCount));
        OnPropertyChanged(nameof(HasImageRoom));
        OnPropertyChanged(nameof(HasExtraImages));
        OnPropertyChanged(nameof(ImageCountText));
        OnPropertyChanged(nameof(AssignmentPreview));
        OnPropertyChanged(nameof(ProductImageCountText));
        OnPropertyChanged(nameof(ImagePickButtonText));
    }

    /// <summary>
    /// A null title shows "0/50".
    /// </summary>
    public string TitleCounterText => $"{Title?.Length ?? 0}/50";

    public bool HasAnalysisKey => Services.HasAnalysisKey;

    public string? AnalysisModelName => _analysisModelName;

    /// <summary>
    /// Returns at once when cloud analysis is unavailable. Any failure returns before the
    /// notifications, so the previous model name, whole-video flag and compilation option stay
    /// shown.
    /// </summary>
    public async Task RefreshAnalysisModelNameAsync()
    {
        if (!Services.CanUseCloudAnalysis) return;
        try
        {
            var c = await Services.ResolveAnalysisOptionAsync(CancellationToken.None);
            if (c != null)
            {
                // A blank label is replaced by a fixed placeholder so the hint never shows an
                // empty name.
                _analysisModelName = string.IsNullOrWhiteSpace(c.Label) ? "（未命名分析方式）" : c.Label;
                _analysisSupportsWholeVideo = c.SupportsWholeVideo;
            }
            var setUnused = await Services.AnalysisOptionsAsync(CancellationToken.None);
            // Stores the option that `AnalyzeHint` names in compilation mode; when it is null the
            // hint says none is configured.
            _compilationOption = setUnused.ResolveWholeVideo();
        }
        catch { return; }
        OnPropertyChanged(nameof(AnalysisModelName));
        OnPropertyChanged(nameof(AnalysisSupportsWholeVideo));
        OnPropertyChanged(nameof(AnalyzeHint));
    }

    /// <summary>当前分析方式是否吃得下整段视频。</summary>
    public bool AnalysisSupportsWholeVideo => _analysisSupportsWholeVideo;
    /// <summary>
    /// A pending timestamp-repair decision blocks analysis only for a video task that already has a
    /// video file.
    /// </summary>
    public bool CanAnalyze => !IsAnalyzing && Image.Path is not null && HasAnalysisKey
        && (!_videoTimestampRepairDecisionPending || !IsVideoTask || !Video.HasFile);

    /// <summary>
    /// The checks run in order: login, model image, compilation mode, then whether a reference
    /// video exists and whether the model reads whole videos.
    /// </summary>
    public string AnalyzeHint
    {
        get
        {
            if (!HasAnalysisKey) return "尚未登录，登录后即可让 AI 写提示词。请到「设置」登录账号。";
            if (Image.Path is null) return "选择模特图后，可以让 AI 根据图片（和参考视频）写出提示词。";
            // 多款合集：什么都不会被抽掉，把参考视频整段交给那种「看得懂视频」的方式
            if (IsCompilationMode)
            {
                if (string.IsNullOrWhiteSpace(Video.Path))
                    return "多款合集需要参考视频：请先选一段合集视频，AI 才能按镜头分段。";
                if (_compilationOption != null)
                    return $"多款合集会把 {ImageCount} 张模特图 + 整段参考视频一起交给「{_compilationOption.Label}」，"
                        + "并按镜头分段写提示词。";
                return "多款合集需要一种「支持整段视频」的分析方式，但云端一个都没配 —— 请让管理员处理。";
            }
            // 模型不会看视频：只能抽帧
            if (!string.IsNullOrWhiteSpace(Video.Path))
            {
                // The frame count is clamped to 1–8, so a setting of 12 is shown as 8.
                if (!_analysisSupportsWholeVideo)
                    return $"AI 会抽取参考视频的 {Math.Clamp(Services.Settings.AnalysisFrameCount, 1, 8)} 帧，"
                        + $"连同模特图一起分析。分析方式：{AnalysisModelName}";
                // 模型看得了视频：就让它自己看，抽帧没有意义
                return $"AI 会把整段参考视频连同模特图一起分析。分析方式：{AnalysisModelName}";
            }
            return $"AI 会依据模特图写提示词（不抽视频帧）。分析方式：{AnalysisModelName}";
        }
    }

    /// <summary>
    /// With no job record, uses the current appearance image and, only for a plain single-video
    /// clone setup, swaps in an identity crop written under prepared-head/analysis-preview. If the
    /// crop comes back blank, the raw path is used.
    /// </summary>
    private string? AnalysisAppearancePath(JobRecord? record)
    {
        if (record is null)
        {
            var path = UsesAppearanceImage ? AppearanceImage.Path : null;
            if (!string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && !IsImageTask
                && IsVideoSingle
                && !IsCompilationMode
                && !IsSelfDirectedVideo
                && !VideoPreservesReferenceIdentity
                && !VideoUsesSpecifiedModel
                && !IsOriginalMode)
            {
                var analysisCell = AIVideoStudio.Core.Services.VideoHeadReference.DeriveIdentityCrop(path,
                    System.IO.Path.Combine(AppPaths.RootDirectory, "prepared-head", "analysis-preview"),
                    message => Services.Logger.Write(message));
                if (!string.IsNullOrWhiteSpace(analysisCell))
                    return analysisCell;
            }
            return path;
        }
        // For a saved job, the record's own work directory wins over the one looked up in the job
        // store.
        var workDirectory = record.WorkDirectory ?? Services.JobStore.GetWorkDirectory(record.Id);
        if (!string.IsNullOrWhiteSpace(workDirectory)) return
            AIVideoStudio.Core.Services.VideoHeadReference.AnalysisAppearance(record,
                workDirectory, message => Services.Logger.Write(message));
        // Used only when neither source gives a work directory.
        return record.AppearanceImagePath;
    }

    private void SetAnalysisStatus(string? text)
    {
        AnalysisStatus = text;
        HasAnalysisStatus = !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>参考视频带不带音轨</summary>
    public bool ReferenceHasAudio => Video.Info?.Container is "MP4" or "M4V" or "MOV"
                                    && Mp4Tracks.HasAudio(Video.Path ?? string.Empty);

    /// <summary>
    /// The checks go in this order so each message names the first reason that no audio can be
    /// mixed in.
    /// </summary>
    public string AudioTrackHint =>
        Video.Info is null ? "选择参考视频后，这里会显示它有没有音轨。"
        : Video.Info.Container is not ("MP4" or "M4V" or "MOV") ? "参考视频的封装格式不支持音轨检测，无法叠加原音轨。"
        : !ReferenceHasAudio ? "这段参考视频没有音轨，无法叠加。"
        : "把参考视频的声音叠到成片上，成片自带的声音会被丢掉。";

    public string ActiveProviderName
    {
        get
        {
            var id = Services.Settings.ActiveProviderId;
            // Matches the provider id ignoring case and falls back to a generic label when nothing
            // matches.
            return Services.Providers.Choices().FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))?.DisplayName
                ?? "生成服务";
        }
    }

    public bool ProviderNotReady => !Services.ActiveProviderReady;

    public bool HasModelChoice => ModelOptions.Count > 0;
    public string SelectedModelNotes => SelectedModelOption?.Notes ?? string.Empty;
    public bool HasSelectedModelNotes => !string.IsNullOrWhiteSpace(SelectedModelNotes);

    /// <summary>
    /// Works on a clone of the active definition: it sets the selected model id, sets the clone's
    /// `ApiKey` to null, then replaces the stored definition and raises settings-changed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyModel))]
    private void ApplyModel()
    {
        var definition = Services.Providers.FindDefinition(Services.Settings.ActiveProviderId);
        if (definition is null || SelectedModelOption is null) return;
        var clone = ProviderDefinitionSerializer.Clone(definition);
        clone.SelectedModel = SelectedModelOption.Id;
        clone.ApiKey = null;
        Services.Providers.Replace(clone);
        Services.NotifySettingsChanged();
    }

    /// <summary>
    /// Refills the options from the active provider. The selection prefers the definition's
    /// resolved model, then the first option, and is null when none exist.
    /// </summary>
    private void ReloadModels()
    {
        var definition = Services.Providers.FindDefinition(Services.Settings.ActiveProviderId);
        ModelOptions.Clear();
        if (definition is not null)
            foreach (var model in definition.Models) ModelOptions.Add(model);
        SelectedModelOption = definition?.ResolveSelectedModel() ?? ModelOptions.FirstOrDefault();
        OnPropertyChanged(nameof(HasModelChoice));
        OnPropertyChanged(nameof(SelectedModelNotes));
        OnPropertyChanged(nameof(HasSelectedModelNotes));
        // The selection may have become null, so `ApplyModel`'s enabled state must be
        // re-evaluated.
        ApplyModelCommand.NotifyCanExecuteChanged();
    }

    private bool CanApplyModel() => SelectedModelOption is not null;

    public bool HasAspectRatioChoice => AspectRatioOptions.Count > 0;
    public string ReferenceRatioText
    {
        get
        {
            if (Video.Info is not { Width: > 0, Height: > 0 } info)
                return "选择参考视频后，这里会显示它的实际比例。";
            // For example 1080×1920 gives 0.56.
            var ratio = (double)info.Width / info.Height;
            var matched = AspectRatios.FromReference(info.Width, info.Height, AllowedAspectRatios());
            // The matched ratio and the selection can differ after the user picks another ratio,
            // and the text says which one will be used.
            var same = string.Equals(matched, SelectedAspectRatio, StringComparison.OrdinalIgnoreCase);
            return $"参考视频 {info.Width}×{info.Height}（{ratio:F2}）· "
                + (same ? $"成片将按 {matched} 生成" : $"将按你选择的 {SelectedAspectRatio} 生成");
        }
    }

    public bool HasReferenceRatio => Video.Info is { Width: > 0, Height: > 0 };

    /// <summary>成片会被生成多少秒。时长一律由这家生成模型决定，
    /// 用户在这里改不了它，只能看见「参考视频 X 秒 → 成片按 Y 秒生成」这一列因果。</summary>
    public string OutputDurationText
    {
        get
        {
            // Self-directed video shows its own fixed length instead of the reference comparison.
            var seconds = ResolveOutputSeconds();
            if (IsSelfDirectedVideo)
                return $"根据当前服装和人物编排{SelfDirectedSeconds}秒原创动作与镜头。";
            if (seconds <= 0) return string.Empty;
            var reference = Video.Info?.DurationSeconds ?? 0;
            if (reference <= 0)
                return $"成片时长 {seconds} 秒（参考视频时长未知，用接入声明的默认值）";
            // This cap only picks the message; the seconds themselves come from
            // `ResolveOutputSeconds`.
            var cap = 15;
            if (reference > cap)
                return $"成片时长 {seconds} 秒（参考视频 {reference:F1} 秒，超过上限 {cap} 秒按上限生成）";
            // Allows a 0.05 s tolerance: a 3.97 s reference rounds up to 4 and a 4 s output counts
            // as following it, while a 3.0 s reference with a 4 s output shows the
            // raised-to-minimum message.
            if (seconds > Math.Ceiling(reference - 0.05))
                return $"成片时长 {seconds} 秒（参考视频 {reference:F1} 秒，已按接入允许的最短时长抬到下限）";
            return $"成片时长 {seconds} 秒（跟随参考视频）";
        }
    }

    public bool HasOutputDurationHint => ResolveOutputSeconds() > 0;

    /// <summary>
    /// Self-directed video uses its own length. Otherwise the active provider's min, max and
    /// default decide, with 0 when no provider is found.
    /// </summary>
    private int ResolveOutputSeconds()
    {
        if (IsSelfDirectedVideo) return SelfDirectedSeconds;
        var definition = Services.Providers.FindDefinition(Services.Settings.ActiveProviderId);
        if (definition is null) return 0;
        // Fixed-duration providers get 0 as the reference, so the reference video never changes
        // their length.
        return definition.DurationMode == DurationMode.Fixed
            ? Durations.FromReference(0, definition.MinVideoSeconds, definition.MaxVideoSeconds, definition.DefaultVideoSeconds)
            : Durations.FromReference(Video.Info?.DurationSeconds ?? 0,
                definition.MinVideoSeconds, definition.MaxVideoSeconds, definition.DefaultVideoSeconds);
    }

    /// <summary>
    /// Refills the ratio options and then recomputes the selection against the new list.
    /// </summary>
    private void ReloadAspectRatios()
    {
        AspectRatioOptions.Clear();
        foreach (var ratio in AllowedAspectRatios()) AspectRatioOptions.Add(ratio);
        RecomputeAspectRatio();
        OnPropertyChanged(nameof(HasAspectRatioChoice));
    }

    private void RecomputeAspectRatio()
    {
        var allowed = AllowedAspectRatios();
        // With no allowed ratios the selection becomes null.
        if (allowed.Count == 0) { SelectedAspectRatio = null; return; }
        // Each recompute overwrites the selection: it takes the ratio nearest the reference video,
        // or the first allowed one when there is no usable video.
        SelectedAspectRatio = Video.Info is { Width: > 0, Height: > 0 } info
            ? AspectRatios.FromReference(info.Width, info.Height, allowed)
            : allowed[0];
        OnPropertyChanged(nameof(ReferenceRatioText));
        OnPropertyChanged(nameof(OutputDurationText));
        OnPropertyChanged(nameof(AudioTrackHint));
        OnPropertyChanged(nameof(ReferenceHasAudio));
        OnPropertyChanged(nameof(HasOutputDurationHint));
        OnPropertyChanged(nameof(HasReferenceRatio));
    }

    /// <summary>
    /// Precedence: the selected model's ratios, then the provider's, then
    /// `AspectRatios.DefaultAllowed`; an empty list counts as missing.
    /// </summary>
    private IReadOnlyList<string> AllowedAspectRatios()
        => SelectedModelOption?.AspectRatios is { Count: > 0 } modelRatios
            ? modelRatios
            : Services.Providers.FindDefinition(Services.Settings.ActiveProviderId)?.AllowedAspectRatios is { Count: > 0 } providerRatios
                ? providerRatios
                : AspectRatios.DefaultAllowed;

    public string CostPriceLine
    {
        get => _costPriceLine;
        private set => SetProperty(ref _costPriceLine, value);
    }

    public string CostBalanceLine
    {
        get => _costBalanceLine;
        private set => SetProperty(ref _costBalanceLine, value);
    }

    /// <summary>
    /// These setters raise `HasCostBreakdown` only when the value really changed.
    /// </summary>
    public string CostAnalysisAmount { get => _costAnalysisAmount; private set { if (SetProperty(ref _costAnalysisAmount, value)) OnPropertyChanged(nameof(HasCostBreakdown)); } }
    public string CostGenerationAmount { get => _costGenerationAmount; private set { if (SetProperty(ref _costGenerationAmount, value)) OnPropertyChanged(nameof(HasCostBreakdown)); } }
    /// <summary>
    /// The total also feeds `SubmitButtonText`.
    /// </summary>
    public string CostTotalAmount { get => _costTotalAmount; private set { if (SetProperty(ref _costTotalAmount, value)) { OnPropertyChanged(nameof(SubmitButtonText)); OnPropertyChanged(nameof(HasCostBreakdown)); } } }
    public string CostSceneText { get => _costSceneText; private set => SetProperty(ref _costSceneText, value); }
    public string CostBalanceAmount { get => _costBalanceAmount; private set => SetProperty(ref _costBalanceAmount, value); }
    public string CostGenerationLabel => IsImageTask ? "图片生成" : "视频生成";
    public bool HasCostBreakdown => CostAnalysisAmount.Length > 0 || CostGenerationAmount.Length > 0 || CostTotalAmount.Length > 0;

    public string CostStatusText
    {
        get => _costStatusText;
        private set => SetProperty(ref _costStatusText, value);
    }

    public string CostNotesText
    {
        get => _costNotesText;
        private set { if (SetProperty(ref _costNotesText, value)) OnPropertyChanged(nameof(HasCostNotes)); }
    }

    public bool HasCostNotes => !string.IsNullOrWhiteSpace(_costNotesText);

    public string CostWarning
    {
        get => _costWarning;
        private set { if (SetProperty(ref _costWarning, value)) OnPropertyChanged(nameof(HasCostWarning)); }
    }

    public bool HasCostWarning => !string.IsNullOrWhiteSpace(_costWarning);

    /// <summary>
    /// Called on every input change that affects price. Each call invalidates the previous
    /// estimate.
    /// </summary>
    private void QueueEstimate()
    {
        // Cancelling the old source makes any `EstimateAsync` still in its debounce delay or price
        // fetch end quietly instead of overwriting newer fields.
        _estimateCts?.Cancel();
        _estimateCts?.Dispose();
        _estimateCts = null;                       // 先归零，再判断
        var cts = new CancellationTokenSource();
        _estimateCts = cts;

        // A confirmed workflow is priced from its own cents: video 1250 and audio 300 → total
        // ¥15.50, generation ¥12.50, analysis ¥0.00, and no fetch happens.
        if (IsVideoTask && _configuredVideoWorkflow is { } workflow)
        {
            CostTotalAmount = $"¥{(decimal)(workflow.ExpectedVideoCent + (workflow.ExpectedAudioCent ?? 0)) / 100m:0.00}";
            CostGenerationAmount = $"¥{(decimal)workflow.ExpectedVideoCent / 100m:0.00}";
            CostAnalysisAmount = "¥0.00";
            CostStatusText = workflow.RequiresMeasuredSpeech ? "口播已测时，配音已付费并复用；此处仅为本次视频费用。" : "已确认的原创制作报价";
            CostPriceLine = CostStatusText;
            CostNotesText = CostStatusText;
            return;
        }

        // Batch totals depend on each reference video, so nothing is estimated here.
        if (IsVideoBatch)
        {
            ClearEstimate("批量视频将在提交前按每条参考视频的时长核对总费用。");
            return;
        }
        if (!IsImageTask)
        {
            // Without a positive duration (no video yet, or an unknown length) there is nothing to
            // price.
            var priced = IsSelfDirectedVideo ? (double)SelfDirectedSeconds : Video.Info?.DurationSeconds ?? 0;
            if (priced <= 0) { ClearEstimate("选好参考视频后，这里会先算出这一次要花多少钱。"); return; }
        }
        ClearEstimate("正在估算费用…");
        // Not awaited; the token is the only link back, which lets a later call cancel it.
        // `Video.Info!` holds here because a positive non-self-directed duration required `Info`.
        EstimateAsync(IsImageTask ? 0 : (IsSelfDirectedVideo ? SelfDirectedSeconds : Video.Info!.DurationSeconds), cts.Token);
    }

    [RelayCommand]
    private void RefreshEstimate()
    {
        Services.Logger.Write("新建任务：用户手动重新估算费用。");
        QueueEstimate();
    }

    private void ClearEstimate(string status)
    {
        CostPriceLine = string.Empty;
        CostBalanceLine = string.Empty;
        CostNotesText = string.Empty;
        CostWarning = string.Empty;
        CostAnalysisAmount = string.Empty;
        CostGenerationAmount = string.Empty;
        CostTotalAmount = string.Empty;
        CostSceneText = string.Empty;
        CostBalanceAmount = string.Empty;
        CostStatusText = status;
    }

    /// <summary>
    /// Images use the default setting. Self-directed video, or original mode on a single video, is
    /// priced as local redraw, and everything else as clone.
    /// </summary>
    private GenerationMode EstimateGenerationMode()
        => IsImageTask ? Services.Settings.DefaultGenerationMode
            : IsSelfDirectedVideo || (IsOriginalMode && IsVideoSingle) ? GenerationMode.LocalRedraw : GenerationMode.Clone;

    /// <summary>
    /// Every exit writes the cost fields, either through `ClearEstimate` with a status or through
    /// `ApplyEstimate`, unless the call was superseded.
    /// </summary>
    private async Task EstimateAsync(double videoSeconds, CancellationToken token)
    {
        try
        {
            if (IsProductVideo)
            {
                ClearEstimate("原创短片按步计费：选中剧本 ¥1.00、分镜按张、视频按秒；每一步都会先确认再提交。");
                return;
            }
            // Debounce: quick repeated queues cancel this delay, so only the last one fetches
            // prices.
            await Task.Delay(EstimateDebounceMs, token).ConfigureAwait(true);
            if (Services.Billing is null)
            {
                ClearEstimate("未启用云端计费（按本地配置生成），本次不产生云端扣费，因此不做费用预估。");
                return;
            }
            // 云端价格表要登录才有 token；未登录却在查价格 → 401 → 被报成「服务不会回应」，
            // 既是错的归因也是死胡同。图片任务本来就要求登录，
            // 视频任务也要：费用对不上本账号的账本，算出来没有意义。
            if (!PricingWorkflow.TryReadFakePricing(out _) && !Services.CanUseCloudBilling)
            {
                ClearEstimate("尚未登录 —— 登录后这里会先算出这一次的费用。请到「设置」登录账号。");
                return;
            }
            if (IsImageTask) { await EstimateImageShotsAsync(token).ConfigureAwait(true); return; }
            // A linked source adds the lookup timeout on top of the caller's token, so a timeout
            // can be told apart from being superseded.
            using var priceCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            priceCts.CancelAfter(PricingWorkflow.LookupTimeout);
            var price = await PricingWorkflow.FetchAsync(IsCompilationMode,
                EstimateGenerationMode(), priceCts.Token, IsSelfDirectedVideo,
                VideoPresentation, EffectiveVideoModelId)
                .ConfigureAwait(true);
            // Checks again after the fetch in case a newer estimate replaced this one meanwhile.
            token.ThrowIfCancellationRequested();
            // One duration per task: the self-directed length, each reference video when there are
            // several on a single non-batch job, or the one given duration.
            var breakdown = BatchCostEstimator.Estimate(
                IsSelfDirectedVideo ? new[] { SelfDirectedSeconds }
                : HasMultipleReferenceVideos && IsVideoSingle && !IsVideoBatch
                    ? ReferenceVideos.Select(video => BatchCostEstimator.SecondsForReference(video.DurationSeconds)).ToArray()
                    : new[] { BatchCostEstimator.SecondsForReference(videoSeconds) },
                price.PromptPrice, price.GenerationPrice, price.BalanceCent, price.Notes,
                price.SourceNote, price.PromptCallsPerTask, price.PromptCallNote);
            ApplyEstimate(breakdown);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A timeout cancellation gets here, because the filter above only swallows
            // cancellation of the caller's own token; it is logged before the checks below.
            Services.Logger.Write("费用预估失败：" + ex.Message);
            if (token.IsCancellationRequested) return;
            // 没登录还在猜「服务怎么了」—— 是死胡同。
            if (!Services.CanUseCloudBilling)
            {
                ClearEstimate("尚未登录 —— 登录后这里会先算出这一次的费用。请到「设置」登录账号。");
                return;
            }
            // A timeout is shown as no reply within `LookupTimeout` seconds, and other errors show
            // their own message.
            var cause = ex is OperationCanceledException
                ? $"云端在 {PricingWorkflow.LookupTimeout.TotalSeconds:F0} 秒内没有回应"
                : ex.Message;
            ClearEstimate("无法预估这一次的费用：" + cause + "\n（不影响生成 —— 点「开始生成」时云端会照常确认。）");
        }
    }
}
