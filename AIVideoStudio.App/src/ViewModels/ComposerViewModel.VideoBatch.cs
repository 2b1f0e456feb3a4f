/*
 * Derives the video page's upload rules, hints, summaries and preview paths from the mode flags
 * and the current image paths, and manages a batch where photo units are paired with reference
 * videos. Setters and list edits end in RaiseVideoChanged or UpdateVideoBatch, which re-raise
 * change notifications for every derived property, recompute per-row task counts and, when asked,
 * call RefreshReadiness. Each batch row carries its own reference video, and VideoBatchVideos is
 * rebuilt from the unsubmitted rows by SyncVideoBatchReferences. A submission is planned by
 * CaptureVideoBatchPlan and priced by QuoteVideoBatchAsync. Every batch mutator refuses to act
 * while IsSubmitting is set, either by returning early or by throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel
{
    #region Video model upload rules (single/multi, roles, self-directed)

    /// <summary>True when the reference identity comes from the reference VIDEO itself, i.e. the
    /// 03 upload active for single-model reference_edit with the “参考图” identity.</summary>
    public bool VideoPreservesReferenceIdentity => IsVideoSingle && VideoIdentityIndex == 2;

    /// <summary>Toggle option shown for single-model reference_edit with “指定模特”.</summary>
    public bool ShowPreserveReferenceOutfit => IsVideoSingle && !IsSelfDirectedVideo
        && !IsLiveVideo && VideoUsesSpecifiedModel;

    /// <summary>
    /// The getter reads false whenever VideoUsesSpecifiedModel is off, even if the backing field is
    /// true, so the stored choice comes back when a specified model is chosen again. The setter
    /// compares against the backing field, not the getter.
    /// </summary>
    public bool PreserveReferenceOutfit
    {
        get => _preserveReferenceOutfit && VideoUsesSpecifiedModel;
        set
        {
            if (_preserveReferenceOutfit == value) return;
            _preserveReferenceOutfit = value;
            if (value)
            {
                // Product fidelity never asks the model to rewrite the product. The user can
                // change this explicitly after the toggle.
                ReplacementScope = VideoReplacementScope.NotSpecified;
                ReplacementScopeOther = "";
            }
            // Turning the toggle either on or off clears Prompt, then re-raises the video
            // properties and recomputes readiness.
            Prompt = string.Empty;
            RaiseVideoChanged();
            RefreshReadiness();
        }
    }

    public bool ShowSingleAppearance => VideoIdentityIsSingle;
    public bool ShowMultiAppearance => IsVideoCollection || IsVideoGroup;

    /// <summary>Text of the single-identity source row (01 image or the reference video).</summary>
    public string VideoIdentitySourceText => IsLiveVideo
        ? "沿用参考图里的人物"
        : "沿用 01 中的人物";
    /// <summary>
    /// Single and live modes need at least one image, while collection and group modes need at
    /// least two. A specified model also needs a valid appearance image, so two images with an
    /// invalid appearance in collection mode is still not ready.
    /// </summary>
    public bool VideoSourcesReady => AllImagePaths.Count >= (IsVideoSingle || IsLiveVideo ? 1 : 2)
        && (!VideoUsesSpecifiedModel || AppearanceImage.IsValid);

    /// <summary>
    /// The stored index is clamped on every read, so a stale index still marks one tile. For
    /// example, index 5 with three images selects tile 2. With no images the list is empty and no
    /// tile is marked.
    /// </summary>
    public IReadOnlyList<VideoSourceTile> VideoSources => AllImagePaths.Select((p, i) => new VideoSourceTile(p,
        IsVideoGroup ? $"人物{i + 1}" : $"素材{i + 1}", i, i == Math.Clamp(_videoSelectedSourceIndex, 0,
        Math.Max(0, AllImagePaths.Count - 1)))).ToArray();
    /// <summary>
    /// ElementAtOrDefault yields null when there are no images, which is what HasVideoSourcePreview
    /// tests.
    /// </summary>
    public string? VideoSourcePreviewPath => AllImagePaths.ElementAtOrDefault(Math.Clamp(_videoSelectedSourceIndex, 0,
        Math.Max(0, AllImagePaths.Count - 1)));
    public bool HasVideoSourcePreview => VideoSourcePreviewPath is not null;
    /// <summary>
    /// A specified model previews its appearance photo. When the identity comes from the reference
    /// video there is no still to show, so this is null. Otherwise it is the selected source.
    /// </summary>
    public string? VideoIdentityPreviewPath => VideoUsesSpecifiedModel ? AppearanceImage.Path
        : VideoPreservesReferenceIdentity ? null : VideoSourcePreviewPath;

    public string VideoSourcesHint => IsSelfDirectedVideo
        ? "添加同一套穿搭的搭配图、上身图或细节图；搭配板只参考服装鞋包，不保留拼贴排版。"
        : IsVideoGroup ? "每张单人模特照对应一位人物，所有人物同时出镜。"
        : "单套或多套均在这里添加。同套角度与细节合并，不同穿搭按上传顺序展示；只传商品图时只替换对应商品。";
    public string VideoIdentityHint => IsLiveVideo
        ? (VideoUsesSpecifiedModel ? "只取指定人物的脸、完整头、发型；不取身体、衣服、配饰、背景。身体和穿搭来自 01 的素材。"
            : "沿用 01 / 参考图里的人物；01 只有商品时用 03 参考图里的人物。")
        : IsSelfDirectedVideo
        ? (VideoUsesSpecifiedModel ? "指定照片只提供脸、完整头、发型；身体和穿搭来自穿搭素材。"
            : "沿用首张穿搭图中的人物；平铺或无清晰人物的素材请指定模特。")
        : IsVideoSingle
            ? (VideoUsesSpecifiedModel
                ? (PreserveReferenceOutfit ? "只取指定人物的脸、完整头、发型；保留参考视频整套服装和配饰，01 的图片不参与换装。"
                    : "只取指定人物的脸、完整头、发型；不取身体、衣服、配饰、背景。身体、肤色、体型来自参考视频。")
                : "从 01 的主商品/穿搭图里取人物；只取脸和发型。01 的衣服仍按主穿搭替换。01 只有商品时，沿用参考视频人物。")
            : "每张人物照片对应一位人物，同时出镜。";
    public string VideoSourceAddText => IsVideoGroup ? "添加人物照片" : IsVideoCollection ? "添加一套穿搭" : "添加穿搭照片";
    public string VideoModeHint => IsSelfDirectedVideo
        ? "有参考视频时按视频编排；未选择时自动编排。不添加固定标题。"
        : IsVideoSingle
            ? (IsOriginalMode ? "借鉴参考节奏，重新生成视频。" : "复刻参考动作、运镜和场景。")
            : "此模式必须使用参考视频。";
    /// <summary>
    /// PreserveReferenceOutfit is read through its getter, so the outfit note appears only while a
    /// specified model is in use.
    /// </summary>
    public string VideoSummary => IsProductVideo ? "模式：原创短片（产品视频）"
        : $"模式：{VideoPresentationChoices[VideoPresentationIndex]} ｜ {AllImagePaths.Count}{(IsVideoGroup ? "位人物" : IsVideoCollection ? "套穿搭" : "张穿搭照片")} ｜ 人物：{(VideoUsesSpecifiedModel ? "指定模特" : "沿用原图人物")}{(PreserveReferenceOutfit ? " · 保留原服装" : "")} ｜ 拍摄：{(IsSelfDirectedVideo ? $"Lookbook原创 · {SelfDirectedSeconds}秒" : IsOriginalMode && IsVideoSingle ? "原创拍新片" : "复刻参考视频")}";
    public string VideoReferenceMetadata => IsVideoBatch ? VideoBatchSummary
        : Video.Info is not { } i ? "请选择参考视频" : $"{Video.FileName} · {i.DurationSeconds:0.#}秒 · {i.Width}×{i.Height}";
    public string VideoDurationText => IsSelfDirectedVideo || Video.Info is not null ? OutputDurationText : "等待读取视频";
    /// <summary>
    /// Batch mode shows a fixed text because each task follows its own reference video's length.
    /// </summary>
    public string VideoDurationCompactText => IsSelfDirectedVideo ? $"{SelfDirectedSeconds}秒"
        : IsVideoBatch ? "逐条跟随视频" : Video.Info is null ? "等待读取视频" : $"{ResolveOutputSeconds()}秒";
    /// <summary>
    /// The branches are checked in order: batch (non-Lookbook), then Lookbook, then the single
    /// reference video's size. In the Lookbook branch any failure to read the image size falls back
    /// to the generic text instead of throwing from a binding.
    /// </summary>
    public string VideoAspectText => IsVideoBatch && !IsSelfDirectedVideo ? "逐条跟随参考视频"
        : IsSelfDirectedVideo
        ? (Image.Path is not null && Image.IsValid
            ? ((Func<string>)(() => { try { var (w, h) = SelfDirectedVideo.ReadSize(Image.Path!); return "跟随图片 · " + AspectRatios.FromReference(w, h); } catch { return "跟随穿搭图片"; } }))()
            : "跟随穿搭图片")
        : (IsSelfDirectedVideo ? Image.Info : Video.Info) is not { Width: > 0, Height: > 0 } media ? (IsSelfDirectedVideo ? "跟随穿搭图片" : "跟随参考视频")
        : ((Func<string>)(() => { int a = media.Width, b = media.Height; while (b != 0) { int t = b; b = a % b; a = t; }
            return $"{(IsSelfDirectedVideo ? "跟随图片" : "跟随参考")} · {media.Width / a}:{media.Height / a}"; }))();

    /// <summary>
    /// The index is stored unclamped; the getters clamp it on read.
    /// </summary>
    public void SelectVideoSource(int index) { _videoSelectedSourceIndex = index; RaiseVideoChanged(); }
    public void RemoveVideoSource(string path)
    {
        // Every copy of the path is removed. If the previewed image survives, it stays selected at
        // its new position; otherwise the old index is clamped to the shorter list.
        var selected = VideoSourcePreviewPath; var paths = AllImagePaths.Where(p => p != path).ToList();
        _videoSelectedSourceIndex = selected is not null && paths.Contains(selected) ? paths.IndexOf(selected)
            : Math.Clamp(_videoSelectedSourceIndex, 0, Math.Max(0, paths.Count - 1));
        ReplaceImagePaths(paths);
    }
    public void MoveVideoSource(int index, int direction)
    {
        // Swaps the tile with its neighbour (direction is normally -1 or +1). Any index outside
        // the list makes this a no-op.
        var paths = AllImagePaths.ToList(); var next = index + direction;
        if (index < 0 || next < 0 || index >= paths.Count || next >= paths.Count) return;
        var selected = VideoSourcePreviewPath; (paths[index], paths[next]) = (paths[next], paths[index]);
        // The selection follows the previously previewed path rather than the old index. IndexOf
        // finds the first copy when paths repeat.
        _videoSelectedSourceIndex = selected is null ? 0 : Math.Max(0, paths.IndexOf(selected)); ReplaceImagePaths(paths);
    }
    private void RaiseVideoChanged()
    {
        // The batch counts are refreshed first, without recomputing readiness, so the batch
        // properties match the new mode before the notifications below go out.
        if (VideoBatchItems is not null) UpdateVideoBatch(refresh: false);
        foreach (var name in new[] { nameof(VideoPresentationIndex), nameof(IsProductVideo), nameof(IsLiveVideo), nameof(ShowProductInputs),
            nameof(ShowStandardVideoStep), nameof(ShowStandardAppearance), nameof(ShowSingleAppearance),
            nameof(ShowMultiAppearance), nameof(ShowProductProjectFields), nameof(IsVideoSingle), nameof(IsVideoCollection),
            nameof(IsVideoGroup), nameof(HasOriginalBadge), nameof(OriginalBadgeText), nameof(VideoCaptureIndex),
            nameof(IsSelfDirectedVideo), nameof(IsReferenceEditVideo), nameof(IsReferenceOriginalVideo),
            nameof(ShowReplacementScope), nameof(RequiresVideoReference), nameof(ShowVideoReferencePicker),
            nameof(ShowStandardVideoSourceActions), nameof(ShowLookbookSourcePreview),
            nameof(SelfDirectedSeconds), nameof(VideoPageSubtitle), nameof(ShowVideoAccessoryRemoval),
            nameof(ShowReferenceVideoList), nameof(HasReferenceVideoList), nameof(HasMultipleReferenceVideos),
            nameof(ReferenceVideoListLabel), nameof(ReferenceVideoButtonText), nameof(VideoReferenceActionText),
            nameof(CanPickVideoReference), nameof(CanAddReferenceVideo), nameof(CanPickReferenceVideo), nameof(ReferenceVideosReady),
            nameof(VideoUsesSpecifiedModel), nameof(VideoPreservesReferenceIdentity), nameof(PreserveReferenceOutfit),
            nameof(ShowPreserveReferenceOutfit),
            nameof(VideoIdentitySourceText), nameof(VideoSources),
            nameof(VideoSourcePreviewPath), nameof(HasVideoSourcePreview), nameof(VideoIdentityPreviewPath),
            nameof(VideoSourcesHint), nameof(VideoIdentityHint), nameof(VideoSourceAddText), nameof(VideoModeHint),
            nameof(VideoSummary), nameof(VideoSourcesReady), nameof(VideoReferenceMetadata), nameof(VideoDurationText),
            nameof(VideoDurationCompactText), nameof(VideoAspectText), nameof(AppearanceInputEnabled), nameof(VideoEditionAvailable),
            nameof(VideoEditionSummary), nameof(EffectiveVideoModelId), nameof(IsReferenceReshoot),
            nameof(IsReferenceReshootAvailable), nameof(IsMagiVideo), nameof(IsMagiAvailable), nameof(MagiSummary),
            nameof(TotalImageCount), nameof(HasImageRoom), nameof(ImageCountText)}) OnPropertyChanged(name);
        RaisePresentationTabStates();
    }

    // ----- Video batch: batch photos + reference videos → generation tasks. -----
    public bool VideoBatchEnabled { get => _videoBatchEnabled;
        // SetProperty returns false when the value is unchanged, which skips the update. While
        // submitting, the new value is not stored at all.
        set { if (IsSubmitting || !SetProperty(ref _videoBatchEnabled, value)) return;
            // Enabling the batch clears any single-video scene edit, because CaptureVideoBatchPlan
            // rejects a batch while HasSceneEdit is set.
            if (value) ClearSceneEdit(); UpdateVideoBatch(); } }
    /// <summary>
    /// Batch applies only to single-outfit video tasks that are not product videos. Otherwise the
    /// stored flag stays set but has no effect.
    /// </summary>
    public bool IsVideoBatch => VideoBatchEnabled && IsVideoTask && IsVideoSingle && !IsProductVideo;
    public bool ShowSingleVideoInputs => !IsVideoBatch && !IsProductVideo;

    /// <summary>Lookbook shows the single reference only once a video file is chosen.</summary>
    public bool ShowSingleVideoReference => !IsSelfDirectedVideo || Video.HasFile;

    public Func<Task>? VideoBatchSubmitRequested { get; set; }
    public CancellationTokenSource? VideoBatchSubmission { get; private set; }
    public void SetVideoBatchSubmission(CancellationTokenSource? submission) => VideoBatchSubmission = submission;
    public void CancelVideoBatchSubmission() => VideoBatchSubmission?.Cancel();
    /// <summary>
    /// Only rows that are selected and not yet submitted count; submitted rows stay listed but drop
    /// out of every total.
    /// </summary>
    public int VideoBatchCount => VideoBatchItems.Count(x => x.IsSelected && !x.Submitted);
    public int VideoBatchVideoCount => VideoBatchVideos.Count;
    public int VideoBatchOutputCount
    {
        get
        {
            var outfits = VideoBatchCount;
            var videoCount = VideoBatchVideos.Count;
            if (outfits == 0) return 0;
            if (IsSelfDirectedVideo) return outfits;
            // Lookbook needs no videos and makes one task per outfit. Otherwise the longer side
            // sets the count, so 3 outfits and 5 videos make 5 tasks, and with no videos there are
            // 0 tasks.
            return videoCount == 0 ? 0 : Math.Max(outfits, videoCount);
        }
    }
    public string VideoBatchHelpText => IsSelfDirectedVideo
        ? "每行是一个原创视频任务，按搭配逐条自动编排。"
        : $"右侧选择最多 {MaxReferenceVideos} 段参考视频；商品和视频按顺序循环配对，任务数取两侧较大者。";
    public string VideoBatchSummary => IsSelfDirectedVideo
        ? $"已选 {VideoBatchCount} 套 · 每套生成 1 条原创视频"
        : $"已选 {VideoBatchCount} 个商品 · {VideoBatchVideos.Count} 段参考视频 · 将生成 {VideoBatchOutputCount} 条视频";
    /// <summary>
    /// Every pending row's photo files and every listed video must exist on disk at the moment this
    /// is read. Lookbook skips the video check.
    /// </summary>
    public bool VideoBatchInputsReady => IsVideoBatch && VideoBatchCount > 0
        && (IsSelfDirectedVideo || (VideoBatchVideos.Count > 0 && VideoBatchVideos.All(File.Exists)))
        && VideoBatchItems.Where(x => x.IsSelected && !x.Submitted).All(x =>
            x.Unit.Paths.Count > 0 && x.Unit.Paths.All(File.Exists))
        && (!VideoUsesSpecifiedModel || AppearanceImage.IsValid);

    public void SetVideoBatch(IReadOnlyList<PhotoBatchUnit> units)
    {
        if (IsSubmitting) throw new InvalidOperationException("正在提交，请稍后选择。");
        if (units.Count > 1000) throw new InvalidOperationException("超过批量任务上限。");
        // Handlers are detached before clearing so that the old rows can no longer trigger batch
        // updates.
        foreach (var item in VideoBatchItems) item.PropertyChanged -= VideoBatchSelectionChanged;
        VideoBatchItems.Clear();
        VideoBatchVideos.Clear();
        foreach (var unit in units)
        {
            var item = new PhotoBatchSelection(unit);
            item.PropertyChanged += VideoBatchSelectionChanged;
            VideoBatchItems.Add(item);
        }
        // Setting the flag only triggers an update when it changes, so the explicit call below
        // also covers a batch that was already enabled.
        VideoBatchEnabled = true;
        UpdateVideoBatch(refresh: true);
    }

    /// <summary>
    /// Unlike SetVideoBatch, this returns silently while submitting instead of throwing.
    /// </summary>
    public void ClearVideoBatch()
    {
        if (IsSubmitting) return;
        foreach (var item in VideoBatchItems) item.PropertyChanged -= VideoBatchSelectionChanged;
        VideoBatchItems.Clear();
        VideoBatchVideos.Clear();
        VideoBatchEnabled = false;
        UpdateVideoBatch(refresh: true);
    }

    public void SetVideoCatalogSelection(IReadOnlyList<PhotoBatchUnit> units)
    {
        if (IsSubmitting || !IsVideoTask || !IsVideoSingle)
            throw new InvalidOperationException("请先切换到单套展示，再选择商品搭配。");
        // Each unit must come from the catalog and hold exactly one existing image; any bad unit
        // rejects the whole selection.
        if (units.Count == 0 || units.Count > 1000 || units.Any(x => x.CatalogSource is null
            || x.Paths.Count != 1 || !File.Exists(x.Paths[0]))) throw new InvalidOperationException("请选择有效的商品搭配图。");
        if (units.Count > 1) { SetVideoBatch(units); return; }
        var unit = units[0];
        // One unit is loaded as the ordinary single-video source instead of a batch. If that image
        // is not accepted, the call throws before the batch is cleared.
        if (SetImagePathsDetailed(unit.Paths).Accepted != 1) throw new InvalidOperationException("搭配图读取失败，请重新选择。");
        ClearVideoBatch(); SetCatalogSource(unit.CatalogSource, unit.Paths[0], video: false);
    }

    public void SetVideoBatchVideos(IEnumerable<string> paths)
    {
        if (IsSubmitting) return;
        var videos = paths.ToArray();
        if (videos.Length > 1000) throw new InvalidOperationException("超过批量视频上限。");
        var selected = VideoBatchItems.Where(x => x.IsSelected && !x.Submitted).ToArray();
        // Videos are paired by position with the pending selected rows, so the counts must match
        // exactly.
        if (videos.Length != selected.Length)
            throw new InvalidOperationException($"已选 {selected.Length} 套搭配，需要选择 {selected.Length} 段视频。请在每套旁边直接选择视频。");
        for (var i = 0; i < selected.Length; i++) selected[i].SetReferenceVideo(videos[i]);
        SyncVideoBatchReferences();
        UpdateVideoBatch();
    }
    private void SyncVideoBatchReferences()
    {
        VideoBatchVideos.Clear();
        // The list is rebuilt in row order. It includes unselected rows that hold a video and
        // leaves out submitted ones, so VideoBatchVideos always lines up with the rows
        // MoveVideoBatchVideo reassigns.
        foreach (var row in VideoBatchItems.Where(x => !x.Submitted && x.HasReferenceVideo))
            VideoBatchVideos.Add(row.ReferenceVideoPath!);
    }
    public void SetVideoBatchReference(PhotoBatchSelection? item, string? path)
    {
        if (IsSubmitting) return;
        if (path is not null && !File.Exists(path)) throw new InvalidOperationException("参考视频不存在，请重新选择。");
        // A null item applies the path to every pending selected row, and a null path clears their
        // videos.
        foreach (var row in VideoBatchItems.Where(x => !x.Submitted && (item is null ? x.IsSelected : ReferenceEquals(x, item))))
            row.SetReferenceVideo(path);
        SyncVideoBatchReferences();
        UpdateVideoBatch();
    }
    public void MoveVideoBatchItem(PhotoBatchSelection item, int delta)
    {
        if (IsSubmitting) return; var index = VideoBatchItems.IndexOf(item); var to = index + delta;
        if (index >= 0 && to >= 0 && to < VideoBatchItems.Count) VideoBatchItems.Move(index, to);
        // The resync runs even when the move was out of range, so the video list follows the new
        // row order.
        SyncVideoBatchReferences(); UpdateVideoBatch();
    }
    public void MoveVideoBatchVideo(string path, int delta)
    {
        if (IsSubmitting) return; var index = VideoBatchVideos.IndexOf(path); var to = index + delta;
        if (index >= 0 && to >= 0 && to < VideoBatchVideos.Count) VideoBatchVideos.Move(index, to);
        // After the reorder, videos are handed back to the rows that hold one, in row order, so
        // moving a video effectively swaps it between rows. This relies on both lists having the
        // same length, which SyncVideoBatchReferences maintains.
        var videos = VideoBatchVideos.ToArray();
        var rows = VideoBatchItems.Where(x => !x.Submitted && x.HasReferenceVideo).ToArray();
        for (var i = 0; i < rows.Length; i++) rows[i].SetReferenceVideo(videos[i]);
        UpdateVideoBatch();
    }
    public void RemoveVideoBatchVideo(string path)
    {
        if (IsSubmitting) return;
        // This also clears the path from submitted rows, and the resync then drops it from the
        // list.
        foreach (var row in VideoBatchItems.Where(x => x.ReferenceVideoPath == path)) row.SetReferenceVideo(null);
        SyncVideoBatchReferences(); UpdateVideoBatch();
    }
    public void SelectVideoBatch(bool selected)
    {
        if (IsSubmitting) return;
        // No update is called here; counts refresh through VideoBatchSelectionChanged whenever a
        // row reports an IsSelected change.
        foreach (var item in VideoBatchItems) item.IsSelected = selected;
    }
    private void VideoBatchSelectionChanged(object? sender, PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(PhotoBatchSelection.IsSelected)) UpdateVideoBatch(); }
    private void UpdateVideoBatch(bool refresh = true)
    {
        // Every row's required-video flag is reset to false before the counts are recomputed.
        foreach (var row in VideoBatchItems) row.SetVideoReferenceRequired(false);
        UpdateVideoBatchTaskCounts();
        foreach (var name in new[] { nameof(IsVideoBatch), nameof(CanConfigureSingleVideo),
            nameof(ShowSingleVideoInputs), nameof(ShowSingleVideoReference), nameof(VideoBatchCount), nameof(VideoBatchVideoCount), nameof(VideoBatchHelpText),
            nameof(VideoBatchOutputCount), nameof(VideoBatchSummary), nameof(SubmitButtonText),
            nameof(ShowReferenceVideoList), nameof(ReferenceVideoButtonText), nameof(VideoReferenceActionText), nameof(CanPickVideoReference), nameof(CanPickReferenceVideo) })
            OnPropertyChanged(name);
        OnPropertyChanged(nameof(VideoReferenceMetadata));
        OnPropertyChanged(nameof(VideoDurationCompactText));
        OnPropertyChanged(nameof(VideoAspectText));
        if (refresh) RefreshReadiness();
    }
    // Spreads the batch's task total over the selected rows in order; the first
    // rows take the remainder, one extra task each.
    private void UpdateVideoBatchTaskCounts()
    {
        foreach (var row in VideoBatchItems) row.TaskCount = 1;
        var selected = VideoBatchItems.Where(x => x.IsSelected && !x.Submitted).ToArray();
        var total = VideoBatchOutputCount;
        if (selected.Length == 0 || total <= 0) return;
        // For example, 5 tasks over 3 rows gives each = 1 and extra = 2, so the counts are 2, 2
        // and 1. Unselected and submitted rows keep the 1 set above.
        var each = total / selected.Length; var extra = total % selected.Length;
        for (var i = 0; i < selected.Length; i++) selected[i].TaskCount = each + (i < extra ? 1 : 0);
    }
    public IReadOnlyList<SingleVideoBatchItem> CaptureVideoBatchPlan()
    {
        // The error code string goes with the exception so callers can tell this case from the
        // generic ones below.
        if (HasSceneEdit) throw new VideoStudioException("批量视频不能使用单条原创配置，请先清除配置。", "SingleVideoConfigurationRequired");
        var outfits = VideoBatchItems.Where(x => x.IsSelected && !x.Submitted).Select(x => x.Unit).ToArray();
        if (outfits.Length == 0) throw new InvalidOperationException("请先勾选需要生成的商品。");
        // Lookbook plans one task per outfit with no reference videos.
        if (IsSelfDirectedVideo) return SingleVideoBatchPlanner.Create(outfits, Array.Empty<string>(), selfDirected: true);
        var videos = VideoBatchVideos.ToArray(); if (videos.Length == 0) throw new InvalidOperationException("请先在右侧选择参考视频。");
        if (videos.Any(path => !File.Exists(path))) throw new InvalidOperationException("参考视频文件不存在，请重新选择。");
        // The task count matches VideoBatchOutputCount, so the plan agrees with the count the user
        // was shown.
        return SingleVideoBatchPlanner.CreateRoundRobin(outfits, videos, Math.Max(outfits.Length, videos.Length));
    }
    /// <summary>
    /// The template is built with the first argument set to true and no timestamp repair, from the
    /// current settings.
    /// </summary>
    public JobRecord CaptureVideoBatchTemplate(int imageCount) => BuildJobRecord(true, imageCount, VideoTimestampRepairMode.None);
    public GenerationMode VideoBatchGenerationMode => EstimateGenerationMode();
    public async Task<BatchCostBreakdown> QuoteVideoBatchAsync(IReadOnlyList<SingleVideoBatchItem> plan, CancellationToken token)
    {
        // Mode values are read on the calling thread before Task.Run, so the background work does
        // not touch view-model state.
        var selfDirected = IsSelfDirectedVideo; var seconds = SelfDirectedSeconds; var generation = EstimateGenerationMode();
        var durations = await Task.Run(() => plan.Select(x =>
        { token.ThrowIfCancellationRequested(); if (selfDirected && string.IsNullOrWhiteSpace(x.VideoPath)) return seconds;
          var media = MediaProbe.Probe(x.VideoPath!);
          // A video with zero duration or zero size fails the whole quote, and the message names
          // the file to replace.
          if (media.DurationSeconds <= 0 || media.Width <= 0 || media.Height <= 0) throw new InvalidOperationException("参考视频无法读取：" + Path.GetFileName(x.VideoPath!) + "，请更换该视频。");
          // Lookbook items that do have a video are probed only to check they can be read; they
          // are still charged at the fixed Lookbook length.
          return selfDirected ? seconds : BatchCostEstimator.SecondsForReference(media.DurationSeconds); }).ToArray(), token);
        // The price lookup always uses the standard presentation and the model in effect, whatever
        // presentation is selected.
        var pricing = await PricingWorkflow.FetchAsync(false, generation, token, selfDirected, presentation: VideoPresentationMode.Standard,
            videoModelId: EffectiveVideoModelId);
        return BatchCostEstimator.Estimate(durations, pricing.PromptPrice, pricing.GenerationPrice, pricing.BalanceCent, pricing.Notes,
            pricing.SourceNote, pricing.PromptCallsPerTask, pricing.PromptCallNote);
    }
    #endregion
}
