/*
 * When the fusion setting is on, Apply sets the job's first-frame base time from settings and
 * turns off head-crop derivation, reference-video sending and keyframe sending; ApplyFusion does
 * the same without checking the setting.
 */
namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;

// 原创模式开启主帧融合时，让生成的视频从参考视频的融合首帧起版，
// 并且不裁头部特写、不发参考视频、不发关键帧。
public static class OriginalModeProfile
{
    public static void Apply(JobRecord job, AppSettings settings)
    {
        if (!settings.OriginalFuseReferenceFrame) return;
        ApplyFusion(job, settings.OriginalFusionFrameSeconds);
    }

    public static void ApplyFusion(JobRecord job, double baseSeconds)
    {
        job.FirstFrameBaseSeconds = baseSeconds;
        job.DeriveHeadCrop = false;
        job.SendReferenceVideo = false;
        job.SendKeyframes = false;
    }
}
