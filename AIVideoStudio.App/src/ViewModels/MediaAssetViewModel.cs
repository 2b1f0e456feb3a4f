/*
 * Holds one user-chosen media file of a fixed kind for binding: its path, probed info, validity
 * against that kind's input limits, a summary line and the error, warning and preview-error texts.
 * SetPath, ApplyLimits and Clear all lead into Revalidate. Revalidate resets or recomputes each
 * observable field and then calls RaiseDerived to notify the computed properties. Images are
 * loaded as a preview first; other kinds first have their existence checked. Both are then probed
 * and checked against _limits.For(_kind). The preview card width is derived from the probed
 * dimensions.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class MediaAssetViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because ApplyLimits replaces it. Both the constructor and ApplyLimits
    /// substitute a default InputLimits for null, so it is never null.
    /// </summary>
    private AIVideoStudio.Core.Providers.InputLimits _limits;
    private readonly MediaKind _kind;

    [ObservableProperty] private string? _path;
    [ObservableProperty] private MediaInfo? _info;
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private string _summary = "尚未选择文件";
    /// <summary>
    /// The attribute raises HasErrors and HasProblem whenever Errors changes. Warnings has no such
    /// attribute.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrors), nameof(HasProblem))] private string _errors = string.Empty;
    [ObservableProperty] private string _warnings = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreviewError), nameof(HasProblem))] private string _previewError = string.Empty;

    public const double PreviewHeight = 150;
    private const double DefaultPreviewWidth = 260;
    private const double MinPreviewWidth = 88;
    private const double MaxPreviewWidth = 560;

    public MediaAssetViewModel(MediaKind kind, AIVideoStudio.Core.Providers.InputLimits? limits = null)
    {
        _kind = kind;
        _limits = limits ?? new AIVideoStudio.Core.Providers.InputLimits();
    }

    public MediaKind Kind => _kind;

    public bool HasErrors => !string.IsNullOrEmpty(Errors);
    public bool HasWarnings => !string.IsNullOrEmpty(Warnings);
    public bool HasPreviewError => !string.IsNullOrEmpty(PreviewError);
    /// <summary>结果提示、维度错误或预览错误，均展示同一条行动引导。</summary>
    public bool HasProblem => HasErrors || HasPreviewError;
    /// <summary>
    /// This uses the same whitespace test as Revalidate, so a blank path counts as no file
    /// everywhere.
    /// </summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(Path);

    public string FileName => !string.IsNullOrWhiteSpace(Path) ? System.IO.Path.GetFileName(Path) : string.Empty;

    /// <summary>当前素材/音色来源的限制说明</summary>
    public string RequirementText => _limits.Describe(_kind);
    public bool HasRequirement => !string.IsNullOrWhiteSpace(RequirementText);

    /// <summary>播放长度标识 —— 卡片右下角那块小黑白，点它打开写有时长、格式和大小的播放器。</summary>
    public string DurationBadge => Info?.DurationDisplay ?? string.Empty;
    public bool HasDurationBadge => !string.IsNullOrEmpty(DurationBadge);

    /// <summary>
    /// 预览卡片的宽度。永远按真实画幅等比换算 —— 竖屏就是细长条，绝不拉成方格。
    /// 读不到画幅（样例文件、解码失败）时给一个合理的默认值。
    /// </summary>
    public double PreviewWidth
    {
        get
        {
            var info = Info;
            if (info == null || info.Width <= 0 || info.Height <= 0)
                return DefaultPreviewWidth;

            // Width scales with the aspect ratio at a fixed height of 150. 1920×1080 gives about
            // 266.7. Portrait 1080×1920 gives 84.4, which is clamped up to 88. 4000×1000 gives
            // 600, which is clamped down to 560.
            return Math.Clamp(PreviewHeight * info.Width / info.Height, MinPreviewWidth, MaxPreviewWidth);
        }
    }

    /// <summary>限制值跨边界传入 Core 前先补齐 —— 模型回退配置可能没逐项给值</summary>
    public void ApplyLimits(AIVideoStudio.Core.Providers.InputLimits limits)
    {
        _limits = limits ?? new AIVideoStudio.Core.Providers.InputLimits();
        // RequirementText and HasRequirement are computed from _limits, so replacing it needs
        // manual notification.
        OnPropertyChanged(nameof(RequirementText));
        OnPropertyChanged(nameof(HasRequirement));
        // With no file there is nothing to re-check, and the empty-state fields are left alone.
        if (HasFile) Revalidate();
    }

    public void SetPath(string? path)
    {
        Path = path;
        Revalidate();
    }

    /// <summary>对对照的限制重新比一遍 —— 换了方舟模型却还守着官方上限，客户的图得不到确定答复。</summary>
    public void Revalidate()
    {
        // HasFile and FileName are derived from Path, and the generated Path setter does not
        // announce them, so they are raised here.
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FileName));
        if (string.IsNullOrWhiteSpace(Path))
        {
            Info = null;
            IsValid = false;
            Summary = "尚未选择文件";
            Errors = string.Empty;
            Warnings = string.Empty;
            PreviewError = string.Empty;
            RaiseDerived();
            return;
        }

        if (_kind == MediaKind.Image)
        {
            // The preview is loaded before probing. A hard failure stops here with an error. A
            // softer failure continues and ends up as PreviewError below.
            var preview = ImagePreviewFactory.Load(Path, ImagePreviewFactory.DefaultMaxEdge);
            if (preview.IsHardFailure)
            {
                Info = null;
                IsValid = false;
                Summary = "这张图读不出来：" + FileName;
                Errors = preview.Message ?? "读不到这个文件。";
                Warnings = string.Empty;
                PreviewError = string.Empty;
                RaiseDerived();
                return;
            }

            try
            {
                // A probe exception turns into an invalid state showing the exception message
                // instead of propagating to the caller.
                Info = MediaProbe.Probe(Path);
            }
            catch (Exception ex)
            {
                Info = null;
                IsValid = false;
                Summary = "无法读取该文件";
                Errors = ex.Message;
                Warnings = string.Empty;
                PreviewError = string.Empty;
                RaiseDerived();
                return;
            }

            var validation = MediaProbe.ValidateAgainstLimits(Info!, _limits.For(_kind));
            IsValid = validation.IsValid;
            Errors = validation.ErrorText;
            Warnings = validation.WarningText;
            // When Width is 0 the dimensions segment is dropped, leaving name · container · size.
            Summary = $"{Info!.FileName} · {Info.Container} · {(Info.Width > 0 ? $"{Info.Width}×{Info.Height} · " : string.Empty)}{Info.SizeDisplay}";
            // An unsuccessful preview that was not a hard failure shows its message, or an empty
            // string if there is none, while IsValid still comes from the limit check.
            PreviewError = !preview.Succeeded ? preview.Message ?? string.Empty : string.Empty;

            RaiseDerived();
            return;
        }

        // 同步盘（桌面 / 文档 / 图片 被 OneDrive 接管）上的文件可能还没下载：读属性会
        // 把云端占位符整文件拉到客户电脑上；在某些电脑上拉不下来就永远挂在那里。
        // 先确认文件真的在，再去读 —— 缺文件给一句大白话。
        if (!FileExistsLongPathSafe(Path))
        {
            Info = null;
            IsValid = false;
            Summary = "这个视频读不出来：" + FileName;
            Errors = "找不到这个文件：" + FileName + "（可能已被移动或删除；也可能在尚未下载的同步盘上）。请把它复制到本地文件夹再选一次。";
            Warnings = string.Empty;
            PreviewError = string.Empty;
            RaiseDerived();
            return;
        }

        // Only images produce a preview, so any earlier preview error is cleared for other kinds.
        PreviewError = string.Empty;
        try
        {
            Info = MediaProbe.Probe(Path);
        }
        catch (Exception ex)
        {
            // The catch does not reset PreviewError because it was already cleared above.
            Info = null;
            IsValid = false;
            Summary = "无法读取该文件";
            Errors = ex.Message;
            Warnings = string.Empty;
            RaiseDerived();
            return;
        }

        var result = MediaProbe.ValidateAgainstLimits(Info, _limits.For(_kind));
        IsValid = result.IsValid;
        Errors = result.ErrorText;
        Warnings = result.WarningText;
        // Unlike the image summary, this one includes the duration.
        Summary = $"{Info.FileName} · {Info.Container} · {Info.DurationDisplay} · " +
                  (Info.Width > 0 ? $"{Info.Width}×{Info.Height} · " : string.Empty) +
                  Info.SizeDisplay;
        RaiseDerived();
    }

    /// <summary>连二代前缀一起问 —— 问失败当不存在（如 Documents 下文件名带方括号）。</summary>
    private static bool FileExistsLongPathSafe(string path)
    {
        // A false result, including one caused by an exception, sends Revalidate to its not-found
        // branch before MediaProbe is called.
        try { return File.Exists(ImagePreviewFactory.NativePath(path)); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Warnings has no notification attribute, so this is the only place HasWarnings is raised.
    /// DurationBadge and PreviewWidth depend on Info and are refreshed here too.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(DurationBadge));
        OnPropertyChanged(nameof(HasDurationBadge));
        OnPropertyChanged(nameof(PreviewWidth));
    }

    /// <summary>
    /// Passing null makes Revalidate take its empty-path branch and reset every field.
    /// </summary>
    public void Clear() => SetPath(null);
}
