/*
 * Two batch photo workflows live here on the composer view model. One is a reference-image batch,
 * where selectable reference photos are multiplied by a variation count. The other is a photo
 * batch of units. The same code also tracks catalog-preparation progress, restores a history task
 * for rerun, and holds the selected photo style. Summaries, counts and readiness are computed on
 * read, so every method that changes a list rewires item PropertyChanged handlers and then calls
 * NotifyReferenceBatchChanged or UpdatePhotoBatch to raise change events for all of them. The
 * batch list methods return early or throw while IsSubmitting, so the lists stay fixed during a
 * submission.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Text binding for the variation count. While submitting, the setter re-raises the change so
    /// the bound box falls back to the stored value. For example, typing "05" parses to 5 and
    /// differs from "5", so the box is rewritten to "5". A value outside the plan's range is
    /// clamped and shown clamped in the same way.
    /// </summary>
    public string ReferenceBatchVariationsText
    {
        get => _referenceBatchVariations.ToString();
        set
        {
            if (IsSubmitting) { OnPropertyChanged(nameof(ReferenceBatchVariationsText)); return; }
            var text = (value ?? "").Trim();
            // Empty input means zero. The field is written directly here, so
            // ReferenceBatchVariations and the batch notifications have to be raised by hand.
            if (text.Length == 0) { if (_referenceBatchVariations != 0) { _referenceBatchVariations = 0; OnPropertyChanged(nameof(ReferenceBatchVariations)); NotifyReferenceBatchChanged(); } return; }
            // Non-numeric text is ignored without any notification, so the box keeps what was
            // typed while the stored count stays unchanged.
            if (!int.TryParse(text, out var parsed)) return;
            var clamped = PhotoReferenceBatchPlan.ClampVariations(parsed);
            if (clamped != _referenceBatchVariations) ReferenceBatchVariations = clamped;
            if (text != clamped.ToString()) OnPropertyChanged(nameof(ReferenceBatchVariationsText));
        }
    }

    /// <summary>
    /// A new plan is built on every read from the current pose flag, variation count and selection
    /// count, so the derived counts below never go stale.
    /// </summary>
    private PhotoReferenceBatchPlan ReferenceBatchPlan => new(ImageReplicatePose,
        ReferenceBatchVariations, ReferenceBatchSelectedCount);
    public int ReferenceBatchPerReference => ReferenceBatchPlan.PerReference;
    public int ReferenceBatchTotalPerUnit => ReferenceBatchPlan.TotalPerUnit;
    /// <summary>
    /// Without a photo batch, the current image counts as a single unit that the reference set is
    /// applied to.
    /// </summary>
    public int ReferenceBatchUnitCount => HasPhotoBatch ? PhotoBatchCount : 1;
    public int ReferenceBatchTotalShots => ReferenceBatchPlan.TotalShots(ReferenceBatchUnitCount);
    public int ReferenceBatchTaskCount
    {
        get
        {
            if (!HasReferenceBatch || ReferenceBatchSelectedCount <= 0) return 0;
            var paths = ReferenceBatchItems.Where(item => item.IsSelected).Select(item => item.Path).ToArray();
            // The selected paths are passed to Chunk with a chunk size of 30. The task count from
            // the plan is then multiplied by the unit count, so each photo batch unit repeats the
            // full set of reference tasks.
            return ReferenceBatchPlan.TaskCount(paths.Length, ReferenceBatchPlan.Chunk(paths, 30).Count) * ReferenceBatchUnitCount;
        }
    }
    /// <summary>
    /// Replicating the first image is not offered while a photo style is referenced or
    /// product-photo mode is on. SelectPhotoStyle and ClearPhotoStyle raise this property.
    /// </summary>
    public bool ReferenceBatchReplicateAvailable => !HasPhotoStyleReference && !IsProductPhoto;
    /// <summary>
    /// Every selected reference file must still exist. Single mode also needs a valid main image
    /// and ready extra images. Photo batch mode instead needs each selected unit not yet submitted
    /// to have at least one path, with all of them on disk. If identity is specified, the
    /// appearance image must be valid.
    /// </summary>
    public bool ReferenceBatchInputsReady => HasReferenceBatch && ReferenceBatchReplicateAvailable && ReferenceBatchSelectedCount > 0 &&
        ReferenceBatchItems.Where(item => item.IsSelected).All(item => File.Exists(item.Path)) && (!HasPhotoBatch
            ? Image.HasFile && !Image.HasErrors && AllExtraImagesReady
            : PhotoBatchCount > 0 && PhotoBatchItems.Where(item => item.IsSelected && !item.Submitted).All(item =>
                item.Unit.Paths.Count > 0 && item.Unit.Paths.All(File.Exists))) &&
        (!IsImageIdentitySpecified || AppearanceImage.IsValid);
    /// <summary>
    /// Empty when there is no reference batch. The task segment is appended only when
    /// ReferenceBatchTaskCount is positive.
    /// </summary>
    public string ReferenceBatchSummary => HasReferenceBatch
        ? $"{ReferenceBatchSelectedCount}/{ReferenceBatchItems.Count} 张参考图 × 每张 {ReferenceBatchPerReference} 张 = {ReferenceBatchTotalPerUnit} 张/款" +
          (HasPhotoBatch ? $" · 已选 {PhotoBatchCount} 款 · 合计 {ReferenceBatchTotalShots} 张" : $" · 合计 {ReferenceBatchTotalShots} 张") +
          (ReferenceBatchTaskCount > 0 ? $" · 任务 {ReferenceBatchTaskCount} 个" : "") : "";
    public string ReferenceBatchHint
    {
        get
        {
            // The checks run in order, so a style reference takes precedence over the product-mode
            // message.
            if (!HasReferenceBatch) return "";
            if (HasPhotoStyleReference) return "已引用风格：首图复刻不可用，每张参考图只出裂变张数。";
            if (IsProductPhoto) return "商品图模式不支持参考图批量，请切回单人照模式或退出。";
            return ImageReplicatePose ? "默认全选，可取消不需要的参考图；每张参考图先出 1 张复刻，再出设定的裂变张数。" : "默认全选，可取消不需要的参考图；首图复刻已关闭，每张参考图只出设定的裂变张数。";
        }
    }

    /// <summary>
    /// Paths are filtered to existing, non-blank files and de-duplicated case-insensitively. The
    /// empty and over-1000 checks throw before the current list is touched, so a failed call keeps
    /// the previous selection. Old items are unsubscribed before the list is cleared so they stop
    /// triggering notifications.
    /// </summary>
    public void SetReferenceBatch(IReadOnlyList<string> paths)
    {
        if (IsSubmitting) throw new InvalidOperationException("正在提交，请稍后选择。");
        var normalized = paths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (normalized.Length == 0) throw new InvalidOperationException("目录中没有可用图片。");
        if (normalized.Length > 1000)
            throw new InvalidOperationException("参考图超过 1000 张，请缩小目录范围。");
        foreach (var old in ReferenceBatchItems) old.PropertyChanged -= ReferenceBatchItemChanged;
        ReferenceBatchItems.Clear();
        foreach (var path in normalized) { var item = new ReferenceBatchItem(path); item.PropertyChanged += ReferenceBatchItemChanged; ReferenceBatchItems.Add(item); }
        NotifyReferenceBatchChanged();
    }
    public void SelectAllReferenceBatch(bool selected)
    {
        if (IsSubmitting) return;
        // Each item's IsSelected change reaches ReferenceBatchItemChanged, so the full
        // notification runs once per item.
        foreach (var item in ReferenceBatchItems) item.IsSelected = selected;
    }
    public void ClearReferenceBatch()
    {
        // Returning on an empty list avoids a round of change events when nothing changes.
        if (IsSubmitting || ReferenceBatchItems.Count == 0) return;
        foreach (var item in ReferenceBatchItems) item.PropertyChanged -= ReferenceBatchItemChanged;
        ReferenceBatchItems.Clear();
        NotifyReferenceBatchChanged();
    }

    private void ReferenceBatchItemChanged(object? sender, PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(ReferenceBatchItem.IsSelected)) NotifyReferenceBatchChanged(); }
    /// <summary>
    /// Raises every property derived from the reference selection, including the submit text and
    /// CanRun, and then refreshes readiness.
    /// </summary>
    private void NotifyReferenceBatchChanged()
    {
        OnPropertyChanged(nameof(HasReferenceBatch)); OnPropertyChanged(nameof(HasPhotoBatchWorkspace)); OnPropertyChanged(nameof(ReferenceBatchSelectedCount));
        OnPropertyChanged(nameof(ReferenceBatchSelectedPaths)); OnPropertyChanged(nameof(ReferenceBatchSelectionSummary));
        OnPropertyChanged(nameof(ReferenceBatchPerReference)); OnPropertyChanged(nameof(ReferenceBatchTotalPerUnit));
        OnPropertyChanged(nameof(ReferenceBatchUnitCount)); OnPropertyChanged(nameof(ReferenceBatchTotalShots));
        OnPropertyChanged(nameof(ReferenceBatchTaskCount)); OnPropertyChanged(nameof(ReferenceBatchReplicateAvailable));
        OnPropertyChanged(nameof(ReferenceBatchInputsReady)); OnPropertyChanged(nameof(ReferenceBatchSummary));
        OnPropertyChanged(nameof(ReferenceBatchHint)); OnPropertyChanged(nameof(PhotoBatchSummary));
        OnPropertyChanged(nameof(SubmitButtonText)); OnPropertyChanged(nameof(CanRun)); RefreshReadiness();
    }
    /// <summary>
    /// A ratio clamped to 0..1, with zero total meaning indeterminate. For example, 3 completed of
    /// 12 gives 0.25, which the text shows as 3/12 and 25%.
    /// </summary>
    public double PhotoBatchCatalogProgressValue => _photoBatchCatalogTotal <= 0 ? 0 : Math.Clamp((double)_photoBatchCatalogCompleted / _photoBatchCatalogTotal, 0, 1);
    public string PhotoBatchCatalogProgressText => _photoBatchCatalogTotal <= 0
        ? (_photoBatchCatalogStage.Length == 0 ? "准备中…" : _photoBatchCatalogStage)
        : $"批量准备：{_photoBatchCatalogCompleted}/{_photoBatchCatalogTotal}（{PhotoBatchCatalogProgressValue * 100:0}%）";
    public string PhotoBatchCatalogStage => _photoBatchCatalogStage;
    public bool PhotoBatchCatalogProgressIndeterminate => _photoBatchCatalogTotal <= 0;
    public bool HasPhotoBatchCatalogProgress => IsPhotoBatchCatalogPreparing;
    /// <summary>
    /// A negative total is treated as 0. That makes progress indeterminate with an empty stage, so
    /// the text falls back to the placeholder.
    /// </summary>
    public void BeginPhotoBatchCatalogPreparation(int total)
    {
        _photoBatchCatalogCompleted = 0;
        _photoBatchCatalogTotal = Math.Max(0, total);
        _photoBatchCatalogStage = _photoBatchCatalogTotal > 0 ? "正在准备商品图片…" : string.Empty;
        IsPhotoBatchCatalogPreparing = true;
        NotifyPhotoBatchCatalogProgress();
    }
    /// <summary>
    /// Ignored unless a preparation is running. The total and completed counts only grow, and
    /// completed is clamped to the total. For example, from 4 of 10, calling Advance(3, 8) keeps 4
    /// of 10. A blank stage keeps the previous one.
    /// </summary>
    public void AdvancePhotoBatchCatalogPreparation(int completed, int total, string? stage = null)
    {
        if (!IsPhotoBatchCatalogPreparing) return;
        _photoBatchCatalogTotal = Math.Max(_photoBatchCatalogTotal, Math.Max(0, total));
        _photoBatchCatalogCompleted = Math.Max(_photoBatchCatalogCompleted, Math.Clamp(completed, 0, _photoBatchCatalogTotal));
        if (!string.IsNullOrWhiteSpace(stage)) _photoBatchCatalogStage = stage;
        NotifyPhotoBatchCatalogProgress();
    }
    /// <summary>
    /// Only the flag is reset here. The counts and stage remain until the next Begin resets them.
    /// </summary>
    public void EndPhotoBatchCatalogPreparation()
    {
        IsPhotoBatchCatalogPreparing = false;
        OnPropertyChanged(nameof(HasPhotoBatchCatalogProgress));
    }
    private void NotifyPhotoBatchCatalogProgress()
    {
        OnPropertyChanged(nameof(PhotoBatchCatalogProgressValue));
        OnPropertyChanged(nameof(PhotoBatchCatalogProgressText));
        OnPropertyChanged(nameof(PhotoBatchCatalogStage));
        OnPropertyChanged(nameof(PhotoBatchCatalogProgressIndeterminate));
        OnPropertyChanged(nameof(HasPhotoBatchCatalogProgress));
    }

    /// <summary>
    /// True when buyer-show batches were collected or a pending buyer show uses the photo scene
    /// mode.
    /// </summary>
    private bool HasBuyerShowPhotoBatchInputs => _buyerShowPhotoBatches.Count > 0 ||
        PendingBuyerShow is { SceneMode: "photo" };

    /// <summary>
    /// With a reference batch, readiness is delegated to ReferenceBatchInputsReady. Otherwise, each
    /// selected buyer-show unit (or any unit while buyer-show inputs exist) needs one existing
    /// path, and other units need style reference images. In both cases, all selected paths must
    /// exist. Buyer-show input also lifts the appearance requirement.
    /// </summary>
    public bool PhotoBatchInputsReady => PhotoBatchCount > 0 &&
        (HasReferenceBatch
            ? ReferenceBatchInputsReady
            : PhotoBatchItems.Where(item => item.IsSelected).All(item =>
                item.Unit.BuyerShow || HasBuyerShowPhotoBatchInputs
                    ? item.Unit.Paths.Any(File.Exists)
                    : HasStyleReferenceImages)) &&
        PhotoBatchItems.Where(item => item.IsSelected)
            .All(item => item.Unit.Paths.All(File.Exists)) &&
        (!IsImageIdentitySpecified || AppearanceImage.IsValid || HasBuyerShowPhotoBatchInputs ||
            PhotoBatchItems.Any(item => item.IsSelected && item.Unit.BuyerShow));
    /// <summary>
    /// Each unit is rebuilt with its paths copied via ToArray, so later changes to the caller's
    /// path lists do not reach the selections. Old items are unsubscribed only after the guard
    /// checks pass.
    /// </summary>
    public void SetPhotoBatch(IReadOnlyList<PhotoBatchUnit> units)
    {
        if (IsSubmitting) throw new InvalidOperationException("正在提交批量任务，请稍后选择。");
        if (units.Count > 1000)
            throw new InvalidOperationException("任务数量超过批量上限。");
        foreach (var old in PhotoBatchItems) old.PropertyChanged -= PhotoBatchItemChanged;
        var replacement = new List<PhotoBatchSelection>(units.Count);
        foreach (var unit in units)
        {
            var item = new PhotoBatchSelection(new PhotoBatchUnit(
                unit.Name, unit.Paths.ToArray(), unit.CatalogSource, unit.LookBoard,
                unit.BuyerShow, unit.BuyerShowBatchId,
                unit.BuyerShowAutoStyle, unit.BuyerShowDesignAction));
            item.PropertyChanged += PhotoBatchItemChanged;
            replacement.Add(item);
        }
        PhotoBatchItems.ReplaceWith(replacement);
        UpdatePhotoBatch();
    }
    public void ClearPhotoBatch()
    {
        // Unsubscribes before clearing so removed selections cannot trigger UpdatePhotoBatch.
        if (IsSubmitting) return;
        foreach (var item in PhotoBatchItems) item.PropertyChanged -= PhotoBatchItemChanged;
        PhotoBatchItems.Clear();
        UpdatePhotoBatch();
    }
    public void SelectAllPhotoBatch(bool selected)
    {
        if (IsSubmitting) return;
        foreach (var item in PhotoBatchItems) item.IsSelected = selected;
    }

    /// <summary>一轮提交完成后开始新一轮：每款解锁可重新选择。不清空列表，
    /// 历史任务仍可查看。</summary>
    public void RestartPhotoBatch()
    {
        // Items are reset rather than removed, and the error is cleared while the notice explains
        // the new round. UpdatePhotoBatch then refreshes counts and readiness.
        if (!CanRestartPhotoBatch) return;
        foreach (var item in PhotoBatchItems) item.ResetForNewBatch();
        SubmitError = "";
        SubmitNotice = "已开始新一轮，请勾选素材并确认价格后生成。之前的任务可在任务历史查看。";
        UpdatePhotoBatch();
    }

    /// <summary>
    /// Only selection changes affect the derived values, so other item property changes are
    /// ignored.
    /// </summary>
    private void PhotoBatchItemChanged(object? sender, PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(PhotoBatchSelection.IsSelected)) UpdatePhotoBatch(); }
    /// <summary>
    /// The reference batch unit, shot, task and summary properties are raised here too, because
    /// ReferenceBatchUnitCount depends on the photo batch.
    /// </summary>
    private void UpdatePhotoBatch()
    {
        OnPropertyChanged(nameof(HasPhotoBatch));
        OnPropertyChanged(nameof(HasPhotoBatchWorkspace));
        OnPropertyChanged(nameof(CanRestartPhotoBatch));
        OnPropertyChanged(nameof(PhotoBatchCount));
        OnPropertyChanged(nameof(PhotoBatchTaskCount));
        OnPropertyChanged(nameof(SelectedPhotoBatchShotCount));
        OnPropertyChanged(nameof(HasBuyerShowPhotoBatchItems));
        OnPropertyChanged(nameof(HasAnyBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(ShowProductPhotoBatchGallery));
        OnPropertyChanged(nameof(PhotoBatchSummary));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchSummary));
        OnPropertyChanged(nameof(ShowImageCaptureLook));
        OnPropertyChanged(nameof(ReferenceBatchUnitCount));
        OnPropertyChanged(nameof(ReferenceBatchTotalShots));
        OnPropertyChanged(nameof(ReferenceBatchTaskCount));
        OnPropertyChanged(nameof(ReferenceBatchSummary));
        OnPropertyChanged(nameof(SubmitButtonText));
        RefreshReadiness();
    }

    /// <summary>
    /// The record is submitted before the item is marked. If _submit throws, the item stays
    /// unsubmitted. Once marked, the unit drops out of the pending-unit check in
    /// ReferenceBatchInputsReady.
    /// </summary>
    public void QueuePhotoBatchRecord(JobRecord record, PhotoBatchSelection item)
    {
        _submit(record);
        item.MarkSubmitted();
        UpdatePhotoBatch();
    }

    /// <summary>
    /// Reference batch records are only forwarded. No item state is changed.
    /// </summary>
    public void QueueReferenceBatchRecord(JobRecord record) => _submit(record);

    /// <summary>
    /// Marks a unit as submitted without queuing a record, then refreshes the batch state.
    /// </summary>
    public void MarkPhotoBatchSelectionSubmitted(PhotoBatchSelection item)
    {
        item.MarkSubmitted();
        UpdatePhotoBatch();
    }

    // --- 后期处理 ---

    public string PhotoFinishStatus => Services.Settings.PhotoFinish switch
    {
        { Enabled: true } finish => "后期：" + (
            PhotoFinishPresets.All.FirstOrDefault(style => style.Id == finish.PresetId)?.Name ?? "自定义")
            + " · 0.05元/张",
        { AutoTone: true } => "后期处理 · 自动调色",
        _ => "后期处理 · 未开启",
    };

    /// <summary>
    /// Throws while submitting or analyzing. A task without a shoot spec is rebuilt from its outfit
    /// images, and the method throws if there are none. Every source lookup happens before
    /// ClearWorkspaceInputsForRerun, so a missing-source exception leaves the current workspace as
    /// it was.
    /// </summary>
    public void RestorePhotoForRerun(JobRecord source)
    {
        if (IsSubmitting || IsAnalyzing)
            throw new VideoStudioException("工作台正在准备任务，请完成后再带入历史素材。", "WorkspaceBusy");
        // A photo task without a shoot spec brings back its outfit images as the targets.
        var request = source.ClientShoot ?? (source.OutfitImagePaths.Count > 0
            ? new ClientShootJobSpec { TargetPaths = [.. source.OutfitImagePaths] }
            : throw new VideoStudioException("这个任务没有可带回的拍摄素材。", "HistorySourceMissing"));
        // Null input groups are treated as empty, so the group lookups below just return nothing.
        var groups = request.InputGroups ?? [];
        // Explicit targets come first, then existing paths from the target group. They are
        // filtered, de-duplicated case-insensitively and capped at MaxTargetImages.
        var targetImages = request.TargetPaths
            .Concat(FindExistingGroupPaths(groups, "目标图"))
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(ClientShootJobSpec.MaxTargetImages).ToArray();
        if (targetImages.Length == 0)
            throw new VideoStudioException("原任务的目标图已经不在了，无法带回素材。", "HistorySourceMissing");
        // Tasks without a shoot spec read style images and the appearance image from the record's
        // own fields. Tasks with a spec read them from the labelled input groups.
        IReadOnlyList<string> styleImages = source.ClientShoot is null ? [.. source.StyleReferenceImagePaths.Where(File.Exists)]
            : FindExistingGroupPaths(groups, "风格参考", "摄影参考", "风格/摄影参考");
        var appearance = source.ClientShoot is null ? (File.Exists(source.AppearanceImagePath) ? source.AppearanceImagePath : null)
            : FindExistingGroupPaths(groups, "身份参考").FirstOrDefault();
        var background = FindExistingGroupPaths(groups, "背景板");
        // The workspace is cleared and the task kind set to image before the restored inputs are
        // applied, so nothing left from earlier work mixes in.
        ClearWorkspaceInputsForRerun();
        TaskKind = AIVideoStudio.Core.Models.JobTaskKind.Image;
        VideoCaptureIndex = 0;
        SetImagePaths(targetImages);
        ClearProductImages();
        ClearStyleReferenceImages();
        ClearPhotoStyle();
        ClearAppearanceImage();
        SetPhotoBackgroundPaths((source.PhotoBackgroundPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).ToArray());
        // A restored style brings its background group, labelled as restored only when one was
        // found. Without a style, the style images are set as plain references.
        if (source.PhotoStyleReference != null)
            SelectPhotoStyle(source.PhotoStyleReference, styleImages, request.PublicStylePreviewPath,
                background.Count > 0 ? "已恢复" : null, background.FirstOrDefault(), background);
        else if (styleImages.Count > 0)
            SetStyleReferenceImagePaths(styleImages, request.PublicStylePreviewPath);
        // A random identity takes priority when its description text is present, then an
        // appearance image, and otherwise no identity.
        if (source.ImageIdentitySource == ModelPhotoIdentitySource.Random && !string.IsNullOrWhiteSpace(source.RandomIdentityEnglish))
        {
            ImageIdentityModeIndex = 3;
            // For example, "MALE" maps to index 2, "FEMALE" to 1, and anything else to 0.
            RandomIdentityGenderIndex = source.RandomIdentityGender == "MALE" ? 2 : source.RandomIdentityGender == "FEMALE" ? 1 : 0;
            SetRerunRandomIdentity(source.RandomIdentityEnglish, source.RandomIdentitySummary,
                source.RandomIdentityGender, source.RandomIdentitySeed);
        }
        else if (!string.IsNullOrWhiteSpace(appearance))
        {
            SetAppearanceImagePath(appearance);
            ImageIdentityModeIndex = 1;
        }
        else ImageIdentityModeIndex = 0;
        // A zero or negative stored count leaves the current generation count unchanged. Other
        // values are clamped to the record's allowed range.
        if (source.ImageGenerationCount > 0) ImageGenerationCount = Math.Clamp(source.ImageGenerationCount, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        // The shot script index is clamped to 0..4.
        PhotoShotScriptIndex = Math.Clamp(source.PhotoShotScript, 0, 4);
        PhotoTextCompanions = source.PhotoTextCompanions ?? "";
        PhotoCaptureModeIndex = 0;
        RaiseImageCountChanged();
        RaiseModelPhotoChanged();
    }

    public StyleShootSelection? ActiveStyleShootSelection { get; set; }
    public PhotoStyleReference? PhotoStyle => _photoStyleReference;

    /// <summary>参考风格封面图，与 PhotoStyle 同生共死。</summary>
    public string? PhotoStylePreviewPath => _photoStylePreviewPath;

    /// <summary>
    /// Drives the reference batch rules above. A style disables first-image replication and the
    /// photography identity.
    /// </summary>
    public bool HasPhotoStyleReference => _photoStyleReference is not null;

    public bool CanUsePhotographyIdentity => IsPersonPhoto && !HasPhotoStyleReference;

    public string PhotoStyleLabel => _photoStyleReference is { } style ? "参考风格：" + style.Name : "";

    public string PhotoStyleName => _photoStyleReference?.Name ?? "";
    public string PhotoStyleBackgroundLabel => string.IsNullOrWhiteSpace(_photoStyleBackgroundLabel) ? "" : "本次背景：" + _photoStyleBackgroundLabel;
    public string? PhotoStyleBackgroundPath => _photoStyleBackgroundPath;

    /// <summary>参考风格自己的多张背景板</summary>
    public IReadOnlyList<string> PhotoStyleBackgroundPaths => _photoStyleBackgroundPaths;

    /// <summary>有背景板可选。</summary>
    public bool HasPhotoStyleBackgrounds => _photoStyleBackgroundPaths.Count > 0;

    /// <summary>
    /// Replaces the style reference images with the given paths. The active shoot selection is kept
    /// when its style id matches case-insensitively, and otherwise a new one is created. Background
    /// paths fall back to the single path, or to empty. Identity mode 2 becomes 0 and pose
    /// replication is turned off, matching ReferenceBatchReplicateAvailable being false under a
    /// style.
    /// </summary>
    public void SelectPhotoStyle(
        PhotoStyleReference style,
        IReadOnlyList<string>? paths,
        string? previewPath = null,
        string? backgroundLabel = null,
        string? backgroundPath = null,
        IReadOnlyList<string>? backgroundPaths = null)
    {
        ClearStyleReferenceImages();
        SetStyleReferenceImagePaths(paths, previewPath);
        _photoStyleReference = style;
        if (ActiveStyleShootSelection is null || !string.Equals(ActiveStyleShootSelection.StyleId, style.StyleId, StringComparison.OrdinalIgnoreCase))
            ActiveStyleShootSelection = new StyleShootSelection(style.StyleId, style.Name, style.IsPublic, null, null);
        _photoStyleBackgroundLabel = backgroundLabel ?? "";
        _photoStyleBackgroundPath = backgroundPath;
        // A non-empty list wins. Otherwise the single background path becomes a one-item list, or
        // no path gives an empty list.
        _photoStyleBackgroundPaths = backgroundPaths is { Count: > 0 }
            ? backgroundPaths
            : (backgroundPath is null ? [] : [backgroundPath]);
        _photoStylePreviewPath = previewPath;
        OnPropertyChanged(nameof(PhotoStyleBackgroundLabel));
        OnPropertyChanged(nameof(PhotoStyleBackgroundPath));
        OnPropertyChanged(nameof(PhotoStyleBackgroundPaths));
        OnPropertyChanged(nameof(HasPhotoStyleBackgrounds));
        OnPropertyChanged(nameof(PhotoStylePreviewPath));
        if (ImageIdentityModeIndex == 2) ImageIdentityModeIndex = 0;
        ImageReplicatePose = false;
        OnPropertyChanged(nameof(HasPhotoStyleReference));
        OnPropertyChanged(nameof(PhotoStyleLabel));
        OnPropertyChanged(nameof(ReferenceBatchReplicateAvailable));
        OnPropertyChanged(nameof(ReferenceBatchInputsReady));
        OnPropertyChanged(nameof(ReferenceBatchSummary));
        OnPropertyChanged(nameof(ReferenceBatchHint));
        OnPropertyChanged(nameof(PhotoStyleName));
        OnPropertyChanged(nameof(CanUsePhotographyIdentity));
        OnPropertyChanged(nameof(ShowPhotoPoseControls));
        RaiseModelPhotoChanged();
        OnPropertyChanged(nameof(PhotoReferenceHelp));
    }

    /// <summary>
    /// Ignored when no style is set, when the path is blank or missing, or when it equals the
    /// current preview case-insensitively. Each non-placeholder item whose preview differs is
    /// swapped for a new LocalImageItem, and the display-path map is updated to match.
    /// </summary>
    public void SetPhotoStylePreview(string previewPath)
    {
        if (_photoStyleReference is null ||
            string.IsNullOrWhiteSpace(previewPath) ||
            !File.Exists(previewPath) ||
            string.Equals(_photoStylePreviewPath, previewPath, StringComparison.OrdinalIgnoreCase))
            return;
        _photoStylePreviewPath = previewPath;
        for (var index = 0; index < StyleReferenceImages.Count; index++)
        {
            var item = StyleReferenceImages[index];
            if (!item.IsAddPlaceholder &&
                !string.Equals(
                    item.PreviewPath,
                    previewPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                _styleReferenceDisplayPaths[item.Path] = previewPath;
                StyleReferenceImages[index] = new LocalImageItem(item.Path, previewPath);
            }
        }

        OnPropertyChanged(nameof(PhotoStylePreviewPath));
        RaiseStyleReferenceImagesChanged();
    }
    /// <summary>
    /// A no-op without a style. It resets all the style state that SelectPhotoStyle sets, including
    /// the active shoot selection, but leaves the style reference images and the pose flag as they
    /// are.
    /// </summary>
    public void ClearPhotoStyle()
    {
        if (_photoStyleReference is null) return;
        _photoStyleReference = null;
        _photoStyleBackgroundLabel = "";
        _photoStyleBackgroundPath = null;
        _photoStyleBackgroundPaths = [];
        _photoStylePreviewPath = null;
        ActiveStyleShootSelection = null;
        OnPropertyChanged(nameof(PhotoStyleBackgroundLabel));
        OnPropertyChanged(nameof(PhotoStyleBackgroundPath));
        OnPropertyChanged(nameof(PhotoStyleBackgroundPaths));
        OnPropertyChanged(nameof(HasPhotoStyleBackgrounds));
        OnPropertyChanged(nameof(PhotoStylePreviewPath));
        OnPropertyChanged(nameof(HasPhotoStyleReference));
        OnPropertyChanged(nameof(PhotoStyleLabel));
        OnPropertyChanged(nameof(ReferenceBatchReplicateAvailable));
        OnPropertyChanged(nameof(ReferenceBatchInputsReady));
        OnPropertyChanged(nameof(ReferenceBatchSummary));
        OnPropertyChanged(nameof(ReferenceBatchHint));
        OnPropertyChanged(nameof(CanUsePhotographyIdentity));
        OnPropertyChanged(nameof(ShowPhotoPoseControls));
        RaiseModelPhotoChanged();
        OnPropertyChanged(nameof(PhotoReferenceHelp));
    }

    public QianchuanMaterialSource QianchuanSource => _qianchuanSource;

    /// <summary>
    /// The source is stored without raising a change notification, so bindings to QianchuanSource
    /// are not refreshed by this call.
    /// </summary>
    public void SetQianchuanSource(QianchuanMaterialSource source)
    {
        _qianchuanSource = source;
    }
}
