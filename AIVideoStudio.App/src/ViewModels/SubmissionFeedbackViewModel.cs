/*
 * Drives the on-screen feedback card for one submitted task by turning job records into a title, a
 * message and status flags. The constructor fixes an expiry time eight seconds after the moment
 * the card is shown. Complete and Fail end the card directly. Update maps each JobRecord status
 * onto the card and can reopen a finished card if the job becomes active again. IsSuccessful is
 * derived from the busy, error, canceled and attention flags, and a change notification for it is
 * raised whenever any of them changes.
 */
using System;
using AIVideoStudio.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class SubmissionFeedbackViewModel : ObservableObject
{
    public SubmissionFeedbackViewModel(string title, DateTimeOffset? shownAt = null)
    {
        TaskTitle = title;
        ExpiresAt = (shownAt ?? DateTimeOffset.UtcNow).AddSeconds(8);
    }

    public string? JobId { get; internal set; }
    public string TaskTitle { get; }
    [ObservableProperty]
    private string _statusTitle = "正在提交任务";
    [ObservableProperty]
    private string _message = "正在准备本次任务的素材…";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccessful))]
    private bool _isBusy = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccessful))]
    private bool _isError;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccessful))]
    private bool _isCanceled;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccessful))]
    private bool _isAttention;
    public bool IsSuccessful => !IsBusy && !IsError && !IsCanceled && !IsAttention;
    public bool IsTerminal { get; private set; }
    public DateTimeOffset? ExpiresAt { get; }

    public void Complete(string title, string message)
    {
        IsTerminal = true; IsBusy = false; IsError = false; IsAttention = false; IsCanceled = false; StatusTitle = title; Message = message;
    }
    public void Fail(string message)
    {
        IsTerminal = true; IsBusy = false; IsError = true; IsAttention = false; IsCanceled = false; StatusTitle = "任务出错"; Message = message;
    }
    public void Update(JobRecord record, DateTimeOffset now)
    {
        // A terminal card reverts to busy only when the incoming status is not Completed, Failed
        // or Canceled; IsAttention is cleared later in the running branch.
        if (IsTerminal && record.Status is not (JobStatus.Completed or JobStatus.Failed or JobStatus.Canceled))
        {
            IsTerminal = false; IsBusy = true; IsError = false; IsCanceled = false;
        }
        // A remote task counts as known if either id is non-blank, which switches the running
        // title and message from the submitting wording to the generating wording.
        var hasRemoteTask = !string.IsNullOrWhiteSpace(record.ImageSubmissionTaskId) || !string.IsNullOrWhiteSpace(record.RemoteTaskId);
        if (record.Status == JobStatus.Failed)
        {
            // A failed job with a remote task, no error message and a detail containing the 结果待确认
            // marker is shown as needing attention rather than as an error, and IsTerminal is left
            // unchanged.
            if (hasRemoteTask && string.IsNullOrWhiteSpace(record.ErrorMessage) && (record.StatusDetail?.Contains("结果待确认") ?? false))
            {
                IsBusy = false; IsError = false; IsAttention = true; StatusTitle = "结果待确认"; Message = record.StatusDetail!; return;
            }
            // The error message takes priority, then the status detail, then a fixed fallback
            // text.
            Fail(string.IsNullOrWhiteSpace(record.ErrorMessage) ? record.StatusDetail ?? "生成失败，请在任务历史查看详情。" : record.ErrorMessage);
            return;
        }
        if (record.Status is JobStatus.Completed or JobStatus.Canceled)
        {
            IsTerminal = true; IsBusy = false; IsError = false; IsAttention = false; IsCanceled = record.Status == JobStatus.Canceled; StatusTitle = record.Status == JobStatus.Completed ? "任务已完成" : "任务已取消"; Message = record.StatusDetail ?? (record.Status == JobStatus.Completed ? "结果已自动下载，可以在任务历史查看。" : "任务已取消。"); return;
        }
        IsAttention = false;
        IsBusy = true; StatusTitle = hasRemoteTask ? "正在生成" : "正在提交任务"; Message = !string.IsNullOrWhiteSpace(record.StatusDetail) ? record.StatusDetail! : hasRemoteTask ? "已获取任务号，正在生成，完成后会自动下载。" : "已加入队列，等待准备素材…";
    }
}
