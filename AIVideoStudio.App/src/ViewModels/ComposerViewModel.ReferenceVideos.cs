/*
 * Keeps the composer's list of reference videos and the video-task options around it. Adding,
 * replacing, removing and picking an item all go through SelectReferenceVideo, which copies the
 * chosen item's path and prepared result into the shared Video state. Each change to the list ends
 * with RaiseReferenceVideoListChanged so that count-based bindings refresh.
 * SubmitReferenceVideoListAsync works through a snapshot of the list and selects each item before
 * handing it to SubmitSnapshotAsync. A stop flag and the active job id let
 * StopReferenceVideoListSubmission end that loop early. The other setters normalize mode indices
 * and scope flags, and clear the generated prompt and cached analysis when a choice makes them
 * stale.
 */
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Net.Http;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Run and image-submit enablement depends on this flag, so their commands are requeried here.
    /// That only happens on a real change, because SetProperty returns false for an equal value.
    /// </summary>
    public bool IsPreparingReferenceVideos
    {
        get => _isPreparingReferenceVideos;
        set
        {
            if (!SetProperty(ref _isPreparingReferenceVideos, value)) return;
            OnPropertyChanged(nameof(CanRun));
            RunCommand.NotifyCanExecuteChanged();
            ImageSubmitCommand.NotifyCanExecuteChanged();
        }
    }
    public int ReferenceVideoCount => ReferenceVideos.Count;
    public bool HasReferenceVideoList => ReferenceVideos.Count > 0;
    public bool HasMultipleReferenceVideos => ReferenceVideos.Count > 1;
    /// <summary>
    /// This is a strict cap on adding. Picking a video is also allowed when the list holds exactly
    /// one item, so that item can be replaced even when MaxReferenceVideos is 1.
    /// </summary>
    public bool CanAddReferenceVideo => ReferenceVideos.Count < MaxReferenceVideos;

    /// <summary>可以发起(或追加)选择一个参考视频。有视频时也允许再选一个：追加或替换选中项。</summary>
    public bool CanPickReferenceVideo => ReferenceVideos.Count < MaxReferenceVideos || ReferenceVideos.Count == 1;

    /// <summary>
    /// For example, 2 items with a cap of 3 shows the count as 2/3.
    /// </summary>
    public string ReferenceVideoListLabel => $"参考视频 {ReferenceVideos.Count}/{MaxReferenceVideos}";
    /// <summary>
    /// The list appears only for single-outfit video tasks in a reference mode. It is hidden for
    /// self-directed (lookbook) and product videos.
    /// </summary>
    public bool ShowReferenceVideoList => IsVideoTask && IsVideoSingle && !IsSelfDirectedVideo && !IsProductVideo;

    /// <summary>
    /// The text follows the action taken. With 0 items the user picks a video. With 1 item the pick
    /// replaces the selected one. With 2 or more items the pick adds another.
    /// </summary>
    public string ReferenceVideoButtonText => ReferenceVideos.Count switch
    {
        0 => "选择参考视频",
        1 => "更换参考视频",
        _ => "添加参考视频",
    };

    /// <summary>
    /// These are the same values under a second name. RaiseReferenceVideoListChanged raises both
    /// names so that either binding refreshes.
    /// </summary>
    public string VideoReferenceActionText => ReferenceVideoButtonText;
    public bool CanPickVideoReference => CanPickReferenceVideo;

    /// <summary>
    /// SelectReferenceVideo keeps selection exclusive, so this finds the single selected item. It
    /// is null when the list is empty or the selection has been cleared.
    /// </summary>
    public ReferenceVideoItem? SelectedReferenceVideo => ReferenceVideos.FirstOrDefault(video => video.IsSelected);

    /// <summary>列表视频是否都准备就绪（批量提交前最后一道检查，防止删了文件后还在点提交）。</summary>
    public bool ReferenceVideosReady => ReferenceVideos.All(video =>
    {
        // A File.Exists check that throws counts as not ready. An empty list reports ready,
        // because All is true for an empty sequence.
        try { return File.Exists(video.Path); }
        catch { return false; }
    });

    /// <summary>当前视频对应的预处理结果。</summary>
    public PreparedReferenceVideo? CurrentPreparedVideo
    {
        // The stored prepared result is only handed out while its path still matches Video.Path,
        // compared case-insensitively. Once Video points at another file, this property reads null
        // rather than returning a stale result.
        get
        {
            var prepared = _preparedReferenceVideo;
            return prepared != null && string.Equals(Video.Path, prepared.Path, StringComparison.OrdinalIgnoreCase)
                ? prepared : null;
        }
    }

    /// <summary>
    /// Returns how many items were actually appended. While a submission is running it does nothing
    /// and returns 0, so the list that is being submitted stays fixed.
    /// </summary>
    public int AddReferenceVideos(IEnumerable<ReferenceVideoItem> items)
    {
        if (IsSubmitting) return 0;

        // The set is seeded with the current paths and then grows as items are added. This catches
        // repeats inside the incoming batch too. For example, with a.mp4 already listed, the input
        // A.MP4, b.mp4, b.mp4 adds only b.mp4 and returns 1.
        var existing = ReferenceVideos.Select(video => video.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var item in items)
        {
            // Items beyond the cap are dropped without an error. The caller learns about it only
            // from the returned count.
            if (ReferenceVideos.Count >= MaxReferenceVideos) break;
            if (!existing.Add(item.Path)) continue;
            ReferenceVideos.Add(item);
            added += 1;
        }
        // When nothing was added, renumbering, selection and change notifications are all skipped.
        if (added == 0) return 0;

        // Numbers are assigned from 1 in list order. If nothing was selected, the first item is
        // selected so that the Video state always follows a non-empty list.
        RenumberReferenceVideos();
        if (SelectedReferenceVideo is null && ReferenceVideos.Count > 0) SelectReferenceVideo(ReferenceVideos[0]);
        RaiseReferenceVideoListChanged();
        return added;
    }

    /// <summary>用一个新选定的参考视频替换当前选中项 —— "更换参考视频"入口。</summary>
    public void ReplaceSelectedReferenceVideo(PreparedReferenceVideo prepared, string sourcePath, bool trimmed)
    {
        if (IsSubmitting) return;

        var selected = SelectedReferenceVideo;
        var replacement = new ReferenceVideoItem(sourcePath, prepared, trimmed);
        if (selected is null)
        {
            // Without a selection this falls back to a plain add. That add still applies the
            // duplicate check and the cap, so the replacement can be ignored.
            AddReferenceVideos([replacement]);
            return;
        }

        // The replacement takes over the old item's list position and its display number, so no
        // renumbering is needed.
        var position = ReferenceVideos.IndexOf(selected);
        replacement.Index = selected.Index;
        ReferenceVideos[position] = replacement;
        // Selecting the replacement pushes its path and prepared result into Video. Without this
        // step, Video would still point at the file that was removed.
        SelectReferenceVideo(replacement);
        RaiseReferenceVideoListChanged();
    }

    /// <summary>
    /// 确保把一个已准备好的参考视频放进列表并选中。
    /// </summary>
    public void EnsureReferenceVideo(PreparedReferenceVideo prepared)
    {
        if (prepared is null || string.IsNullOrWhiteSpace(prepared.Path)) return;

        // An item that is already listed is only reselected. This branch runs before the
        // IsSubmitting check, so reselecting an existing item still works during a submission.
        var existing = ReferenceVideos.FirstOrDefault(video => video.SameVideo(prepared.Path));
        if (existing is not null)
        {
            if (!existing.IsSelected) SelectReferenceVideo(existing);
            return;
        }

        if (IsSubmitting) return;
        // On a full list, the selected item is swapped for the prepared video. With no selection
        // on a full list, the call changes nothing.
        if (ReferenceVideos.Count >= MaxReferenceVideos)
        {
            // 列表已满但没有这条：替换当前选中项 —— 否则 prepared 永远拿不到 CurrentPreparedVideo。
            if (SelectedReferenceVideo is not null)
            {
                ReplaceSelectedReferenceVideo(prepared, prepared.Path, trimmed: false);
            }
            return;
        }
        // The add may already have selected the item, namely when nothing was selected before.
        // Looking it up and selecting it explicitly makes sure the prepared video becomes current
        // in every case.
        AddReferenceVideos([new ReferenceVideoItem(prepared.Path, prepared, false)]);
        var added = ReferenceVideos.FirstOrDefault(video => video.SameVideo(prepared.Path));
        if (added is not null) SelectReferenceVideo(added);
    }

    public void SelectReferenceVideo(ReferenceVideoItem item)
    {
        // An item that is not in the list is ignored, so Video cannot point at something the list
        // does not show.
        if (!ReferenceVideos.Contains(item)) return;

        // Exactly one item is flagged, matched by reference identity, and every other item is
        // unflagged.
        foreach (var video in ReferenceVideos) video.IsSelected = ReferenceEquals(video, item);
        ApplyReferenceVideo(item);
        OnPropertyChanged(nameof(SelectedReferenceVideo));
    }

    public void RemoveReferenceVideo(ReferenceVideoItem item)
    {
        if (IsSubmitting) return;

        // The position is read before removal so that a neighbour can be chosen afterwards.
        var index = ReferenceVideos.IndexOf(item);
        if (index < 0) return;

        var wasSelected = item.IsSelected;
        ReferenceVideos.Remove(item);
        RenumberReferenceVideos();

        if (ReferenceVideos.Count == 0) ClearReferenceVideoSelection();
        else if (wasSelected) SelectReferenceVideo(ReferenceVideos[Math.Min(index, ReferenceVideos.Count - 1)]);
        RaiseReferenceVideoListChanged();
    }

    public void ClearReferenceVideos()
    {
        if (IsSubmitting) return;
        if (ReferenceVideos.Count == 0) return;
        // Clearing the selection resets Video and the prepared result, so nothing points at a
        // video that is no longer listed.
        ReferenceVideos.Clear();
        ClearReferenceVideoSelection();
        RaiseReferenceVideoListChanged();
    }

    private void ApplyReferenceVideo(ReferenceVideoItem item)
    {
        // Every selection change increments the version counter, and clearing increments it as
        // well. The timestamp repair decision is reset and tied to the new path.
        _videoSelectionVersion++;
        _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.None;
        _videoTimestampRepairDecisionPath = item.Path;
        _videoTimestampRepairDecisionPending = false;
        _preparedReferenceVideo = item.Prepared;
        Video.SetPath(item.Path);
        // The thumbnail is dropped, and aspect ratio and readiness are recomputed only after the
        // new path is set, because both read from Video.
        VideoThumbnailPath = null;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        RecomputeAspectRatio();
        RefreshReadiness();
    }

    private void ClearReferenceVideoSelection()
    {
        // This mirrors ApplyReferenceVideo with a null path. It raises SelectedReferenceVideo
        // itself because its callers do not select anything afterwards.
        _videoSelectionVersion++;
        _preparedReferenceVideo = null;
        _selectedVideoTimestampRepairMode = VideoTimestampRepairMode.None;
        _videoTimestampRepairDecisionPath = null;
        _videoTimestampRepairDecisionPending = false;
        Video.SetPath(null);
        VideoThumbnailPath = null;
        OnPropertyChanged(nameof(VideoTimestampRepairDecisionPending));
        OnPropertyChanged(nameof(SelectedReferenceVideo));
        RecomputeAspectRatio();
        RefreshReadiness();
    }

    private void RenumberReferenceVideos()
    {
        // Numbering is 1-based and runs in list order. It must be rerun after any insert or
        // removal.
        for (var index = 0; index < ReferenceVideos.Count; index++) ReferenceVideos[index].Index = index + 1;
    }

    /// <summary>
    /// Raises every property derived from the list count or the selection. In batch mode it also
    /// rebuilds the video batch, and it finishes with a readiness check. Mutators call it last,
    /// after the selection has been applied.
    /// </summary>
    private void RaiseReferenceVideoListChanged()
    {
        OnPropertyChanged(nameof(ReferenceVideoCount));
        OnPropertyChanged(nameof(HasReferenceVideoList));
        OnPropertyChanged(nameof(HasMultipleReferenceVideos));
        OnPropertyChanged(nameof(CanAddReferenceVideo));
        OnPropertyChanged(nameof(CanPickReferenceVideo));
        OnPropertyChanged(nameof(ReferenceVideoListLabel));
        OnPropertyChanged(nameof(ReferenceVideoButtonText));
        OnPropertyChanged(nameof(VideoReferenceActionText));
        OnPropertyChanged(nameof(CanPickVideoReference));
        OnPropertyChanged(nameof(ShowReferenceVideoList));
        OnPropertyChanged(nameof(SelectedReferenceVideo));
        OnPropertyChanged(nameof(ReferenceVideosReady));
        OnPropertyChanged(nameof(SubmitButtonText));
        if (IsVideoBatch) UpdateVideoBatch(false);
        RefreshReadiness();
    }

    /// <summary>
    /// Does nothing while another submission runs, in batch mode, or when the list is empty.
    /// </summary>
    public async Task SubmitReferenceVideoListAsync()
    {
        if (IsSubmitting) return;
        if (IsVideoBatch) return;
        // The array snapshot fixes the order and the item count for the whole run, including
        // across the awaits.
        var videos = ReferenceVideos.ToArray();
        if (videos.Length == 0) return;

        // Setting IsSubmitting first blocks add, replace, remove and clear for the rest of the
        // run.
        IsSubmitting = true;
        SubmitError = string.Empty;
        SubmitNotice = string.Empty;
        // A stop request or job id left over from an earlier run is cleared so it cannot end this
        // run.
        _referenceVideoListStop = false;
        _referenceVideoListActiveJobId = null;
        // 真实分母：列表里的视频条数。
        BeginSubmissionProgress(videos.Length);
        OnPropertyChanged(nameof(IsReferenceVideoListSubmitting));
        var submitted = 0;
        var failed = 0;
        var stopped = false;
        try
        {
            for (var index = 0; index < videos.Length; index++)
            {
                // The stop flag is only checked between items. An item that is already in flight
                // either finishes or is cancelled through CancelPreparation.
                if (_referenceVideoListStop)
                {
                    stopped = true;
                    break;
                }

                var video = videos[index];
                SubmissionStage = $"第 {index + 1}/{videos.Length} 条参考视频：{video.FileName}";
                // A feedback object is always passed to SubmitSnapshotAsync. It is shown in the
                // feedback list only when EnableSubmissionFeedback is set.
                var feedback = new SubmissionFeedbackViewModel($"{video.FileName}（{index + 1}/{videos.Length}）");
                if (EnableSubmissionFeedback)
                {
                    SubmissionFeedbacks.Insert(0, feedback);
                    LatestSubmissionFeedback = feedback;
                }
                try
                {
                    // Each item is made the current video before submitting, because
                    // SubmitSnapshotAsync works from the current selection, as Video, the prepared
                    // result and the aspect ratio are applied on select.
                    SelectReferenceVideo(video);
                    Title = $"{DefaultTitle()} · {index + 1}/{videos.Length}";
                    // The callback stores the new job id so that StopReferenceVideoListSubmission
                    // can cancel that item's preparation. ConfigureAwait(true) resumes on the
                    // captured context, where the property changes raised afterwards are made.
                    await SubmitSnapshotAsync(feedback, onRecordCreated: id => _referenceVideoListActiveJobId = id, awaitPreparation: true)
                        .ConfigureAwait(true);
                    // A cancelled item counts as stopped, not as failed. Breaking here skips the
                    // progress advance for that item.
                    if (feedback.IsCanceled)
                    {
                        stopped = true;
                        video.Status = "已停止";
                        break;
                    }
                    // Each finished item is marked on its own row with either the failure message
                    // or the job id.
                    if (feedback.IsError)
                    {
                        failed++;
                        video.MarkFailed(feedback.Message);
                    }
                    else
                    {
                        submitted++;
                        video.MarkSubmitted(feedback.JobId ?? "");
                    }
                }
                catch (OperationCanceledException)
                {
                    stopped = true;
                    video.Status = "已停止";
                    Services.Logger.Write($"参考视频 {index + 1}/{videos.Length} 提交已停止。");
                    break;
                }
                catch (Exception exception)
                {
                    // Any other exception fails only this item, and the loop goes on to the next
                    // video.
                    failed++;
                    video.MarkFailed(exception.Message);
                    feedback.Fail("没能开始生成：" + exception.Message);
                    Services.Logger.Write($"参考视频 {index + 1}/{videos.Length} 提交失败：{exception}");
                }
                finally
                {
                    // The job id is cleared after every item so that a stop request never cancels
                    // a job that has already finished.
                    _referenceVideoListActiveJobId = null;
                }

                // 进度条必须随处理推进，不能卡在 0。
                AdvanceSubmissionProgress(index + 1);
            }

            // When a stop happens after some failures, the second notice replaces the first. For
            // example, 2 submitted and 1 failed produces the message that includes the failed
            // count.
            if (stopped)
            {
                SubmitNotice = $"已停止：已提交 {submitted} 条，后续参考视频没有提交。";
                if (failed > 0) SubmitNotice = $"已停止：已提交 {submitted} 条，{failed} 条失败。";
            }
            else
            {
                SubmitNotice = $"已提交 {submitted} 条视频任务" +
                    (failed > 0 ? $"，{failed} 条没有提交成功，请按上方提示处理后重试。" : "；每条按列表顺序单独生成，进度和结果在任务历史。");
            }
            if (submitted == 0 && failed == 0 && !stopped) SubmitNotice = "列表里的参考视频都没有提交（内容未变化）。";
        }
        finally
        {
            // The submitting state is reset even when an exception escapes the per-item handlers.
            _referenceVideoListActiveJobId = null;
            IsSubmitting = false;
            OnPropertyChanged(nameof(IsReferenceVideoListSubmitting));
        }
    }

    /// <summary>
    /// True only for lists with more than one item outside batch mode. Submitting a single-item
    /// list does not count as a list submission here.
    /// </summary>
    public bool IsReferenceVideoListSubmitting => IsSubmitting && HasMultipleReferenceVideos && !IsVideoBatch;

    /// <summary>
    /// The flag takes effect at the next item check and stays set until the next run resets it. Any
    /// preparation still running for the active job is cancelled right away.
    /// </summary>
    public void StopReferenceVideoListSubmission()
    {
        _referenceVideoListStop = true;
        // 同时中止正在跑的那条准备。
        if (_referenceVideoListActiveJobId is { } activeJobId && !string.IsNullOrWhiteSpace(activeJobId))
        {
            CancelPreparation(activeJobId);
        }
    }

    public VideoReplacementScope ReplacementScope
    {
        get => _replacementScope;
        set
        {
            // 整套时只保留"其他"标签，逐件标志一律丢弃。
            var normalized = value.HasFlag(VideoReplacementScope.ReplacementAll)
                ? VideoReplacementScope.ReplacementAll | (value & VideoReplacementScope.VideoOtherTag)
                : value & ~VideoReplacementScope.ReplacementAll;
            // Only an effective change clears the prompt, the joint analysis cache and the
            // contract versions, so the next generation rebuilds them for the new scope.
            if (normalized == _replacementScope) return;
            _replacementScope = normalized;
            // 范围变更后清掉已生成的提示词与分析。
            Prompt = string.Empty;
            _jointVideoPrompt = null;
            _jointVideoAnalysisJson = null;
            _jointVideoSourceHashes = [];
            _videoExecutionContractVersion = 0;
            _videoContractVersion = 0;
            _videoExecutionPrepared = false;
            _videoExecutionInputContract = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ReplacementScopeSummary));
        }
    }

    /// <summary>
    /// 其他标签框内容（范围含 VideoOtherTag 时并进替换描述）。
    /// </summary>
    public string ReplacementScopeOther
    {
        get => _replacementScopeOther;
        set
        {
            // A null value becomes empty, and the text is trimmed and cut to 60 characters.
            // Comparing after this normalization means that edits to surrounding whitespace do not
            // clear the prompt.
            var trimmed = (value ?? "").Trim();
            if (trimmed.Length > 60) trimmed = trimmed[..60];
            if (trimmed == _replacementScopeOther) return;
            _replacementScopeOther = trimmed;
            // 与范围变更同样清掉已生成的提示词与分析。
            Prompt = string.Empty;
            _jointVideoPrompt = null;
            _jointVideoAnalysisJson = null;
            _jointVideoSourceHashes = [];
            _videoExecutionContractVersion = 0;
            _videoContractVersion = 0;
            _videoExecutionPrepared = false;
            _videoExecutionInputContract = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ReplacementScopeSummary));
        }
    }

    public string ReplacementScopeSummary
    {
        get
        {
            // The checks run in order: full set, then None, then the other tag alone with text,
            // and otherwise the part labels joined together. For example, Top|Bottom yields the
            // top and bottom labels joined by the list separator.
            if (_replacementScope.HasFlag(VideoReplacementScope.ReplacementAll))
                return _replacementScope.HasFlag(VideoReplacementScope.VideoOtherTag) && _replacementScopeOther.Length > 0
                    ? $"整套（强制逐件替换，含鞋包配饰）{(" + 其他：" + _replacementScopeOther)}"
                    : "整套（强制逐件替换，含鞋包配饰）";
            if (_replacementScope == VideoReplacementScope.None) return "自动（按识别）";
            // When the only flag is the other tag and it has text, just that text is shown. With
            // an empty text, this falls through and the join yields the bare other label.
            if ((int)_replacementScope == (int)(VideoReplacementScope.VideoOtherTag) && _replacementScopeOther.Length > 0)
                return $"其他：{_replacementScopeOther}";
            return string.Join("、", new[]
            {
                _replacementScope.HasFlag(VideoReplacementScope.Top) ? "上装" : null,
                _replacementScope.HasFlag(VideoReplacementScope.Bottom) ? "下装" : null,
                _replacementScope.HasFlag(VideoReplacementScope.Inner) ? "内搭" : null,
                _replacementScope.HasFlag(VideoReplacementScope.Footwear) ? "鞋" : null,
                _replacementScope.HasFlag(VideoReplacementScope.Bag) ? "包" : null,
                _replacementScope.HasFlag(VideoReplacementScope.Accessory) ? "配饰" : null,
                _replacementScope.HasFlag(VideoReplacementScope.VideoOtherTag)
                    ? (_replacementScopeOther.Length > 0 ? $"其他：{_replacementScopeOther}" : "其他")
                    : null,
            }.Where(value => value != null));
        }
    }

    /// <summary>
    /// The index is derived from two flags: self-directed gives 2, original mode gives 1, and
    /// anything else gives 0. Outside single-outfit mode the setter forces 0; in single-outfit mode
    /// it clamps the value to 0–2.
    /// </summary>
    public int VideoCaptureIndex
    {
        get => IsSelfDirectedVideo ? 2 : IsOriginalMode ? 1 : 0;
        set
        {
            var normalized = IsVideoSingle ? Math.Clamp(value, 0, 2) : 0;
            // The comparison is against the derived value, so setting the mode that is already in
            // effect is a no-op.
            if (VideoCaptureIndex == normalized) return;
            // 非参考编辑模式不需要场景编辑，清掉旧编辑。
            if (normalized != 0) ClearSceneEdit();
            _selfDirectedVideo = normalized == 2;
            IsOriginalMode = normalized == 1;
            Prompt = string.Empty;
            RaiseVideoChanged();
            RefreshReadiness();
        }
    }

    public bool IsSelfDirectedVideo => IsVideoTask && IsVideoSingle && _selfDirectedVideo;
    public bool IsReferenceEditVideo => VideoCaptureIndex == 0;
    public bool IsReferenceOriginalVideo => VideoCaptureIndex == 1;

    /// <summary>只有"参考编辑"模式才有替换范围（整套/上装/下装）；参考原片是单视频复刻，没有替换维度。</summary>
    public bool ShowReplacementScope => IsReferenceEditVideo && !IsVideoCollection && !IsProductVideo;

    /// <summary>
    /// Every capture mode except self-directed needs a reference video.
    /// </summary>
    public bool RequiresVideoReference => !IsSelfDirectedVideo;
    public bool ShowVideoReferencePicker => IsVideoTask && !IsProductVideo && !IsLiveVideo;
    public bool ShowStandardVideoSourceActions => !IsProductVideo;
    /// <summary>
    /// The lookbook source preview stands in for the video only while no file is loaded.
    /// </summary>
    public bool ShowLookbookSourcePreview => IsSelfDirectedVideo && !Video.HasFile;
    /// <summary>
    /// The subtitle is chosen by precedence: live first, then product, then self-directed, then the
    /// default.
    /// </summary>
    public string VideoPageSubtitle => IsLiveVideo
        ? "LIVE 视频：一张手机照片 → 复刻静帧 → 3 秒实况图，每条 ¥5"
        : IsProductVideo
        ? "原创短片：产品图 → 3 个剧本 → 分镜 → 视频，每一步先确认费用"
        : IsSelfDirectedVideo
        ? "Lookbook拍摄：可按参考视频编排动作、镜头与节奏"
        : "选择穿搭与参考视频，复刻动作与镜头节奏";

    public int SelfDirectedDurationIndex
    {
        get => _selfDirectedDurationIndex;
        set
        {
            // The value is clamped before it is stored, so 5 is stored as 2. The prompt is cleared
            // only when the stored value changes.
            if (!SetProperty(ref _selfDirectedDurationIndex, Math.Clamp(value, 0, 2))) return;
            // 时长变化后清掉旧的描述，让用户重新输入。
            Prompt = string.Empty;
            RaiseVideoChanged();
            RefreshReadiness();
        }
    }

    /// <summary>
    /// This relies on Durations having an entry for each index from 0 to 2.
    /// </summary>
    public int SelfDirectedSeconds => SelfDirectedVideo.Durations[SelfDirectedDurationIndex];

    public int VideoEditionIndex
    {
        get => _videoEditionIndex;
        set
        {
            // Only indices 0 and 1 exist. Any other value is clamped into that range.
            if (SetProperty(ref _videoEditionIndex, Math.Clamp(value, 0, 1)))
            {
                RefreshReadiness();
                OnPropertyChanged(nameof(VideoEditionSummary));
            }
        }
    }

    public IReadOnlyList<string> VideoEditionChoices => VideoEdition.Choices;

    /// <summary>快速版仅 808+Wan 3.0；其它工厂/模型回落标准，前台隐藏版本行。</summary>
    public bool VideoEditionAvailable => IsVideoTask
        && !IsReferenceReshoot
        && !IsMagiVideo
        && string.Equals(Services.Settings.ActiveProviderId, "808relay", StringComparison.OrdinalIgnoreCase)
        && WanVideoPrompt.IsWan3Model(BaseVideoModelId);

    /// <summary>
    /// The order is the same as in EffectiveVideoModelId: the first special mode, then reshoot,
    /// then the chosen edition.
    /// </summary>
    public string VideoEditionSummary => IsMagiVideo
        ? MagiSummary
        : IsReferenceReshoot
        ? "参考重拍固定标准版：该模式没有快速版"
        : VideoEditionIndex == 1
        ? "会员加速版：更快的生成通道，按加速价计费（以页面预计合计为准）"
        : "标准版：使用现有生成通道，价格不变";

    public bool IsReferenceReshoot
    {
        get => _isReferenceReshoot;
        set
        {
            if (!SetProperty(ref _isReferenceReshoot, value)) return;
            // 重拍不支持快速版：开时临时归零并记忆，关时恢复。
            if (value)
            {
                // 重拍与 MAGI 互斥：开启重拍时先关掉 MAGI。
                IsMagiVideo = false;
                // The edition in use before reshoot is remembered. For example, edition 1 becomes
                // 0 with 1 stored, and turning reshoot off restores 1. If the edition was already
                // 0, nothing is stored and nothing is restored.
                if (VideoEditionIndex != 0)
                {
                    _editionBeforeReshoot = VideoEditionIndex;
                    VideoEditionIndex = 0;
                }
            }
            else if (_editionBeforeReshoot != 0)
            {
                var restored = _editionBeforeReshoot;
                _editionBeforeReshoot = 0;
                VideoEditionIndex = restored;
            }
            // Reshoot changes the effective model id and whether the edition row is available, so
            // every dependent property is raised.
            OnPropertyChanged(nameof(EffectiveVideoModelId));
            OnPropertyChanged(nameof(VideoEditionAvailable));
            OnPropertyChanged(nameof(VideoEditionSummary));
            OnPropertyChanged(nameof(IsReferenceReshootAvailable));
            OnPropertyChanged(nameof(IsMagiVideo));
            OnPropertyChanged(nameof(IsMagiAvailable));
            RefreshReadiness();
        }
    }

    /// <summary>参考视频重拍固定使用 SD 2.5 模型，按默认分辨率选 1080P 或 720P。</summary>
    public string ReferenceReshootModelId => QualityTiers.IsVideo1080P(QualityTiers.NormalizeVideo(
        Services.Settings.DefaultVideoResolution)) ? "sd2-5-1080p" : "sd2-5-720p";

    /// <summary>MAGI-2 规格说明。</summary>
    public string MagiSummary =>
        "MAGI-2：1080P，按参考视频时长生成；4–12 秒走 JW、13–15 秒走 MF，按秒计费。";

    /// <summary>MAGI-2 暂不开放。</summary>
    public bool IsMagiAvailable => false;

    /// <summary>MAGI-2 开关；仅在开放时生效。</summary>
    public bool IsMagiVideo
    {
        // While IsMagiAvailable returns false, this reads false whatever is stored. The setter
        // still stores the value and enforces its exclusions.
        get => _isMagiVideo && IsMagiAvailable;
        set
        {
            // Turning this on switches reshoot off and resets the edition to 0. The reshoot setter
            // only clears this flag when reshoot turns on, so the two setters do not call each
            // other in a loop.
            if (!SetProperty(ref _isMagiVideo, value)) return;
            if (value)
            {
                // 重拍与 MAGI 互斥；开启 MAGI 时快速版恒关。
                if (IsReferenceReshoot) IsReferenceReshoot = false;
                if (VideoEditionIndex != 0) VideoEditionIndex = 0;
            }
            OnPropertyChanged(nameof(EffectiveVideoModelId));
            OnPropertyChanged(nameof(VideoEditionAvailable));
            OnPropertyChanged(nameof(VideoEditionSummary));
            OnPropertyChanged(nameof(IsReferenceReshootAvailable));
            OnPropertyChanged(nameof(IsMagiAvailable));
            RefreshReadiness();
        }
    }

    public bool IsReferenceReshootAvailable
    {
        get
        {
            // Reshoot needs a single-outfit reference-edit video task with a loaded file of at
            // least 4 seconds. The active provider must also define the reshoot model id, for
            // example sd2-5-1080p when the default resolution is 1080P.
            var model = ReferenceReshootModelId;
            if (!IsMagiVideo && IsVideoTask && IsVideoSingle && IsReferenceEditVideo
                && Video.HasFile && !IsProductVideo && !IsLiveVideo && Video.Info is { DurationSeconds: >= 4 })
            {
                var def = Services.Providers.FindDefinition(Services.Settings.ActiveProviderId);
                return def is not null && def.Models.Any(item =>
                    string.Equals(item.Id, model, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }
    }

    /// <summary>
    /// The base model id comes from the active provider setting. The edition and reshoot choices
    /// build on it.
    /// </summary>
    private string BaseVideoModelId => Services.ResolveModelId(Services.Settings.ActiveProviderId);

    /// <summary>当前这条视频任务实际提交的模型 id（合成"快速版"/重拍模型）。</summary>
    public string EffectiveVideoModelId => IsMagiVideo ? "magi-2"
        : IsReferenceReshoot ? ReferenceReshootModelId
        : VideoEdition.ForModel(BaseVideoModelId, QualityTiers.NormalizeVideo(Services.Settings.DefaultVideoResolution), VideoEdition.IsFast(VideoEditionIndex));

    public int VideoPresentationIndex
    {
        get => _videoPresentationIndex;
        set
        {
            // Values outside 0–4 fall back to 0 rather than being clamped, so 7 becomes 0.
            var normalized = value is >= 0 and <= 4 ? value : 0;
            // While compilation mode is on, setting the same index is applied again instead of
            // returning early.
            if (VideoPresentationIndex == normalized && !IsCompilationMode) return;
            // Any presentation other than single outfit leaves the single-only modes. It clears
            // the scene edit, original and self-directed capture, and the identity choice.
            if (normalized != 0) ClearSceneEdit();
            _videoPresentationIndex = normalized;
            IsCompilationMode = normalized == 1;
            if (normalized != 0)
            {
                IsOriginalMode = false;
                _selfDirectedVideo = false;
                if (VideoIdentityIndex != 0) VideoIdentityIndex = 0;
                ClearSpecifiedIdentity();
            }
            Prompt = string.Empty;
            RaiseVideoChanged();
            RefreshReadiness();
        }
    }

    /// <summary>
    /// Assumes the mode enum lines up with indices 0–4.
    /// </summary>
    public VideoPresentationMode VideoPresentation => (VideoPresentationMode)VideoPresentationIndex;

    /// <summary>
    /// Product and live also require a video task. IsVideoSingle and the other presentation checks
    /// below compare only the index.
    /// </summary>
    public bool IsProductVideo => IsVideoTask && VideoPresentationIndex == 3;
    public bool IsLiveVideo => IsVideoTask && VideoPresentationIndex == 4;

    public bool IsLongVideoWorkspace
    {
        get => _isLongVideoWorkspace;
        set
        {
            if (!SetProperty(ref _isLongVideoWorkspace, value)) return;
            OnPropertyChanged(nameof(ShowStandardVideoWorkspace));
            RaisePresentationTabStates();
        }
    }

    /// <summary>
    /// The standard workspace and the presentation tabs are hidden whenever the long-video
    /// workspace is open.
    /// </summary>
    public bool ShowStandardVideoWorkspace => IsVideoTask && !IsLongVideoWorkspace;

    /// <summary>
    /// In the long-video workspace every presentation tab reads false.
    /// </summary>
    public bool IsSingleOutfitPresentationTab => !IsLongVideoWorkspace && VideoPresentationIndex == 0;
    public bool IsCompilationPresentationTab => !IsLongVideoWorkspace && VideoPresentationIndex == 1;
    public bool IsGroupPresentationTab => !IsLongVideoWorkspace && VideoPresentationIndex == 2;
    public bool IsProductPresentationTab => !IsLongVideoWorkspace && VideoPresentationIndex == 3;
    public bool IsLivePresentationTab => !IsLongVideoWorkspace && VideoPresentationIndex == 4;

    /// <summary>
    /// Raised when the long-video workspace is toggled, because every tab state depends on it.
    /// </summary>
    private void RaisePresentationTabStates()
    {
        OnPropertyChanged(nameof(IsSingleOutfitPresentationTab));
        OnPropertyChanged(nameof(IsCompilationPresentationTab));
        OnPropertyChanged(nameof(IsGroupPresentationTab));
        OnPropertyChanged(nameof(IsProductPresentationTab));
        OnPropertyChanged(nameof(IsLivePresentationTab));
    }

    public bool ShowProductInputs => IsProductVideo || IsLiveVideo;
    public bool ShowStandardVideoStep => !IsProductVideo && !IsLiveVideo;
    public bool ShowStandardAppearance => !IsProductVideo;
    public bool ShowProductProjectFields => IsProductVideo;

    public bool IsVideoSingle => VideoPresentationIndex == 0;
    public bool IsVideoCollection => VideoPresentationIndex == 1;
    public bool IsVideoGroup => VideoPresentationIndex == 2;

    public int VideoIdentityIndex
    {
        get => _videoIdentityIndex;
        set
        {
            // The identity index is clamped to 0–2. A real change clears the prompt, because the
            // prompt was written for the previous identity.
            if (!SetProperty(ref _videoIdentityIndex, Math.Clamp(value, 0, 2))) return;
            Prompt = string.Empty;
            RaiseVideoChanged();
            RefreshReadiness();
        }
    }

    /// <summary>
    /// A specified model applies only when identity is single, meaning single outfit or live, and
    /// index 1 is chosen.
    /// </summary>
    public bool VideoUsesSpecifiedModel => VideoIdentityIsSingle && VideoIdentityIndex == 1;
    public bool VideoIdentityIsSingle => IsVideoSingle || IsLiveVideo;
}
