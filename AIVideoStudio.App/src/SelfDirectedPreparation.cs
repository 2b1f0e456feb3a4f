using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// 自导原创视频在执行前必须带着一份通过校验的拍摄编排。工作台提交时已经写好的直接放行；
/// 批量导入或历史草稿里还没有编排的，在这里按任务自己的素材跑一次分析（与批量视频同一条
/// <see cref="PromptWorkflow"/>），写回记录后再交给执行。分析失败时抛出，任务不提交生成。
/// </summary>
internal static class SelfDirectedPreparation
{
    public static async Task EnsureAsync(JobRecord record, Action<string> status, CancellationToken token)
    {
        // Other kinds of video, and records that already pass the check, return untouched, so a
        // repeated call does no work.
        if (!record.IsSelfDirectedVideo || Prepared(record)) return;
        status("正在分析素材，编排原创拍摄…");
        var appearance = VideoHeadReference.AnalysisAppearance(
            record, record.WorkDirectory ?? Services.JobStore.GetWorkDirectory(record.Id), Services.Logger.Write);
        var analysis = await PromptWorkflow.RunAsync(new PromptAnalysisRequest(
            record.IsCompilation, record.OutfitImagePaths, record.VideoPath, record.ReferenceSeconds,
            null, appearance, record.GenerationMode, record.ProductImagePaths,
            record.VideoPresentation, record.IsSelfDirectedVideo,
            record.SelfDirectedSeconds, record.SendFirstFrame,
            record.SendKeyframes, record.SendSubjectPhotos,
            record.SendReferenceVideo, record.FirstFrameBaseSeconds,
            record.Id)
        {
            RemovedVideoAccessories = record.RemovedVideoAccessories.ToArray(),
            RemovedVideoAccessoriesCustom = record.RemovedVideoAccessoriesCustom.ToArray(),
            SelectedAccessoryProductIndices = record.SelectedAccessoryProductIndices.ToArray(),
            RequiredProductImageIndices = record.RequiredProductImageIndices.ToArray(),
            ReplacementScope = record.ReplacementScope,
            ReplacementScopeOther = record.ReplacementScopeOther,
            PreserveVideoIdentity = record.PreserveVideoIdentity,
            UseLookbookReferenceVideo = record.UseLookbookReferenceVideo
        }, status, token: token).ConfigureAwait(false);
        // Checked before anything is written so a cancelled run leaves the record as it was.
        token.ThrowIfCancellationRequested();
        if (!analysis.Success || string.IsNullOrWhiteSpace(analysis.Prompt))
            throw new VideoStudioException(analysis.Message, "SelfDirectedPlanMissing");
        // The record is updated before validation, so a plan that fails the final check is still
        // stored on it.
        record.Prompt = analysis.Prompt;
        record.JointVideoAnalysisJson = analysis.JointVideoAnalysisJson;
        record.AuthoredPrompt = analysis.AuthoredPrompt;
        record.JointVideoSourceHashes = analysis.JointVideoSourceHashes?.ToList() ?? [];
        record.VideoExecutionContractVersion = analysis.VideoExecutionContractVersion;
        record.VideoContractVersion = analysis.VideoContractVersion;
        record.VideoExecutionPrepared = analysis.VideoExecutionPrepared;
        record.VideoExecutionInputContract = analysis.VideoExecutionInputContract;
        // A missing snapshot or an empty image-kind list keeps the record's earlier value.
        if (analysis.VideoPromptSnapshot is not null) record.VideoPromptSnapshot = new(analysis.VideoPromptSnapshot);
        if (analysis.SubjectImageKinds is { Count: > 0 }) record.SubjectImageKinds = analysis.SubjectImageKinds.ToList();
        // The plan just written must pass the same check the composer applies.
        if (!Prepared(record))
            throw new VideoStudioException("原创拍摄编排没有通过校验，请重新分析。", "SelfDirectedPlanInvalid");
    }

    /// <summary>已有可执行的编排：契约版执行已准备好，或旧版编排通过时间轴与身份校验。</summary>
    private static bool Prepared(JobRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Prompt)) return false;
        // Contract version 1 trusts its prepared flag and skips the timeline check; any other
        // version must pass ValidateAnalysis.
        if (record.VideoExecutionContractVersion == 1) return record.VideoExecutionPrepared;
        try
        {
            // The identity part of the check applies only when an appearance image path is set.
            SelfDirectedVideo.ValidateAnalysis(record.Prompt, record.SelfDirectedSeconds,
                !string.IsNullOrWhiteSpace(record.AppearanceImagePath));
            return true;
        }
        catch (VideoStudioException)
        {
            return false;
        }
    }
}
