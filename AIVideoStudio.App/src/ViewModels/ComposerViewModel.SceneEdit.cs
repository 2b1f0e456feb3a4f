/*
 * Keeps the composer's single-video configuration, which is at most one of three kinds: a selected
 * scene edit, a reviewed video workflow, or a rerun mode that still needs reconfiguring. Each
 * apply or clear method resets the other two kinds and then calls RaiseSceneEditChanged so bound
 * properties and the Run command are re-evaluated. Stale sources are caught by comparing stored
 * values with recomputed ones: a video hash for scene edits and a SHA-256 input signature for
 * workflows. Submission turns the workflow into a queued JobRecord, hands it to the submit
 * delegate, then clears the configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    public void EnsureSingleVideoConfigurationAllowed()
    {
        if (!CanConfigureSingleVideo)
            throw new VideoStudioException("复刻讲解与原创内容仅支持单条视频，请先退出批量并选择穿搭展示。", "SingleVideoConfigurationRequired");
    }
    public string VideoRerunWorkflowMode => _videoRerunWorkflowMode;
    public bool HasConfiguredVideoWorkflow => _configuredVideoWorkflow is not null;
    /// <summary>
    /// The badge hides a scene edit whose stored video signature no longer matches the current one,
    /// while a workflow or rerun mode is not checked here.
    /// </summary>
    public bool HasOriginalBadge => IsVideoTask && IsVideoSingle && !IsSelfDirectedVideo && HasSceneEdit &&
        (_selectedSceneEdit is null || _sceneVideoSignature == SceneVideoSignature());
    /// <summary>
    /// A rerun mode has no submission object, so a throwaway one carrying only Mode is built just
    /// to get its display name.
    /// </summary>
    public string OriginalBadgeText => _selectedSceneEdit is { } scene
        ? (scene.Mode == "background" ? "换背景" : "参考重拍") + "：" + scene.Title + (string.IsNullOrWhiteSpace(scene.BackgroundImagePath) ? "" : " · 自定义背景")
        : _configuredVideoWorkflow is { } workflow
            ? WorkflowName(workflow) + "：" + workflow.RecommendationTitle
            : _videoRerunWorkflowMode is string mode ? "待重新配置：" + WorkflowName(new() { Mode = mode }) : "";
    public bool HasSceneEdit => _selectedSceneEdit is not null || HasConfiguredVideoWorkflow || _videoRerunWorkflowMode is not null;
    public string SceneEditSummary => _selectedSceneEdit is { } scene
        ? (scene.Mode == "background" ? "换背景" : "参考重拍 · 动作迁移") + "：" + scene.Title + (string.IsNullOrWhiteSpace(scene.BackgroundImagePath) ? "" : "（自定义背景图）") + "。从主窗口生成。"
        : _configuredVideoWorkflow is { } workflow ? WorkflowName(workflow) + "：" + workflow.RecommendationTitle + "。从主窗口生成。"
        : _videoRerunWorkflowMode is string ? "已带回历史素材，请重新打开原制作入口确认方案和当前报价；也可清除配置后选择其他拍摄方式。" : "";
    public string SceneEditPreview => _selectedSceneEdit is { } scene
        ? VideoSceneEdit.Injection(scene)
        : _configuredVideoWorkflow?.Prompt ?? "";
    public void ApplySceneEdit(VideoSceneEdit edit)
    {
        EnsureSingleVideoConfigurationAllowed();
        // Captured before the state is reset, so QueueEstimate runs only when a configured
        // workflow is being replaced.
        var hadWorkflow = _configuredVideoWorkflow is not null;
        VideoSceneEdit.Validate(edit);
        // The edit's VideoHash must equal the hash of the current reference video; a different or
        // invalid video means the scene analysis is stale.
        if (!IsVideoSingle || !IsVideoTask || !Video.IsValid || edit.VideoHash != VideoSceneEdit.Hash(Video.Path))
            throw new VideoStudioException("参考视频已变化，请重新分析场景。", "SceneSourceChanged");
        // The capture index is reset before the signature is taken below, so the stored signature
        // matches the state right after applying.
        if (VideoCaptureIndex != 0) VideoCaptureIndex = 0;
        _configuredVideoWorkflow = null;
        _videoRerunWorkflowMode = null;
        // A snapshot is stored rather than the caller's instance.
        _selectedSceneEdit = edit.Snapshot();
        _sceneVideoSignature = SceneVideoSignature();
        RaiseSceneEditChanged();
        if (hadWorkflow) QueueEstimate();
    }

    public void ClearSceneEdit()
    {
        var hadWorkflow = _configuredVideoWorkflow is not null;
        _selectedSceneEdit = null;
        _configuredVideoWorkflow = null;
        _videoRerunWorkflowMode = null;
        RaiseSceneEditChanged();
        if (hadWorkflow) QueueEstimate();
    }

    /// <summary>
    /// CanRun and RunCommand are refreshed along with the display properties, because every
    /// configuration change can alter whether a run is possible.
    /// </summary>
    void RaiseSceneEditChanged()
    {
        OnPropertyChanged(nameof(HasConfiguredVideoWorkflow));
        OnPropertyChanged(nameof(CanRun));
        RunCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(VideoRerunWorkflowMode));
        OnPropertyChanged(nameof(ReadinessMessage));
        OnPropertyChanged(nameof(SelectedSceneEdit));
        OnPropertyChanged(nameof(HasSceneEdit));
        OnPropertyChanged(nameof(HasOriginalBadge));
        OnPropertyChanged(nameof(OriginalBadgeText));
        OnPropertyChanged(nameof(SceneEditSummary));
        OnPropertyChanged(nameof(SceneEditPreview));
    }

    /// <summary>
    /// The input signature is recorded now and checked again on submit, so any later change to the
    /// main window's material invalidates this configuration.
    /// </summary>
    public void ApplyVideoWorkflow(JsonElement value, string audioMode, int? audioCent,
        VideoWorkflowRecommendationEdit? edit = null)
    {
        EnsureSingleVideoConfigurationAllowed();
        var configured = VideoWorkflowSubmission.FromReviewed(value, audioMode, edit);
        configured.ExpectedAudioCent = audioCent;
        configured.InputSignature = WorkflowInputSignature();
        _configuredVideoWorkflow = configured;
        _selectedSceneEdit = null;
        _videoRerunWorkflowMode = null;
        RaiseSceneEditChanged();
        QueueEstimate();
    }

    /// <summary>
    /// Every image, product image, video and appearance path is listed with its length and
    /// last-write ticks (0 and 0 for missing files), serialized to JSON with the selection
    /// settings, and hashed as uppercase hex SHA-256. Re-saving a file with the same content still
    /// changes its ticks and therefore the signature.
    /// </summary>
    string WorkflowInputSignature()
    {
        var files = AllImagePaths.Concat(ProductImagePaths).Append(Video.Path ?? "").Append(AppearanceImage.Path ?? "")
            .Select(path => new { File = path, Length = File.Exists(path) ? new FileInfo(path).Length : 0L,
                Modified = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L });
        var json = JsonSerializer.Serialize(new { files, VideoIdentityIndex, VideoPresentationIndex,
            VideoCaptureIndex, Prompt, ReplacementScope, VideoPreservesReferenceIdentity,
            Accessories = CaptureVideoAccessoryRemoval() });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    void SubmitConfiguredVideoWorkflow(SubmissionFeedbackViewModel? feedback,
        VideoTimestampRepairMode timestampRepairMode)
    {
        EnsureSingleVideoConfigurationAllowed();
        // Throws when no workflow is configured.
        var configured = _configuredVideoWorkflow ?? throw new InvalidOperationException("尚未配置原创内容。");
        if (configured.InputSignature != WorkflowInputSignature())
            throw new VideoStudioException("主窗口素材已变化，请重新配置原创内容。", "WorkflowSourceChanged");
        var record = new JobRecord
        {
            Id = configured.WorkflowId,
            TaskKind = JobTaskKind.VideoOriginal,
            Title = WorkflowName(configured) + " · " + configured.RecommendationTitle,
            OriginalVideoWorkflow = JsonSerializer.Deserialize<VideoWorkflowSubmission>(
                JsonSerializer.Serialize(configured))!,
            GenerationMode = GenerationMode.VideoWorkflow,
            Prompt = configured.Prompt,
            ReferenceSeconds = configured.Seconds,
            VideoPath = Video.Path,
            ImagePath = Image.Path,
            VideoPresentation = VideoPresentationMode.Substitute,
            ExtraImagePaths = [.. AllImagePaths.Skip(1)],
            ProductImagePaths = [.. ProductImagePaths],
            AppearanceImagePath = VideoUsesSpecifiedModel ? AppearanceImage.Path : null,
            SelectedLibraryAssets = CaptureLibraryAssets(),
            SelectedLibraryModel = CaptureLibraryModel(),
            SendFirstFrame = false,
            SendKeyframes = false,
            SendSubjectPhotos = true,
            SendReferenceVideo = true,
            ProviderId = Services.Settings.ActiveProviderId,
            ReferenceVideoTimestampRepairMode = timestampRepairMode,
            PreparedReferenceVideoSha256 = PreparedVideoForCurrentSelection()?.Sha256,
            Status = JobStatus.Queued,
            StatusDetail = "已加入生成队列"
        };
        record.WorkDirectory = Services.JobStore.GetWorkDirectory(record.Id);
        // When a prepared reference video exists, it is copied into the job's work directory as
        // reference-video with its original extension, checked against its SHA-256. The record
        // then points at that copy.
        var prepared = PreparedVideoForCurrentSelection();
        if (prepared is not null)
        {
            Directory.CreateDirectory(record.WorkDirectory);
            var frozenPath = Path.Combine(record.WorkDirectory, "reference-video" + Path.GetExtension(prepared.Path));
            ReferenceVideoPreparation.CopyFrozen(prepared.Path, frozenPath, prepared.Sha256);
            record.VideoPath = frozenPath;
        }
        // Feedback is registered under the job id before submission; Add throws if the id is
        // already present.
        if (feedback is not null) { feedback.JobId = record.Id; _submissionFeedbackByJob.Add(record.Id, feedback); }
        _submit(record);
        // Clearing after submit drops the workflow, so an estimate is queued again.
        ClearSceneEdit();
        SubmitNotice = $"{record.Title}\n已加入生成队列，完成后自动下载到本地。";
    }

    /// <summary>
    /// Only VideoOriginal records with a selected scene are affected. The mode must be
    /// VideoReference, not self-directed, and the current video must still match the scene's hash.
    /// The stored copy's VideoHash is then recomputed from the record's own video path, which may
    /// be a frozen copy.
    /// </summary>
    void FreezeSceneEdit(JobRecord record)
    {
        if (record.TaskKind != JobTaskKind.VideoOriginal || _selectedSceneEdit is not { } scene) return;
        if (!CanConfigureSingleVideo || record.GenerationMode != GenerationMode.VideoReference
            || record.IsSelfDirectedVideo || !File.Exists(Video.Path) || scene.VideoHash != VideoSceneEdit.Hash(Video.Path))
            throw new VideoStudioException("场景配置对应的参考视频或模式已变化，请重新配置或清除场景。", "SceneSourceChanged");
        record.SceneEdit = scene.Snapshot();
        record.SceneEdit.VideoHash = VideoSceneEdit.Hash(record.VideoPath);
    }
}
