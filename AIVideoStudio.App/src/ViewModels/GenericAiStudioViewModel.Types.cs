/*
 * Defines display records for pickers and placeholder hints, plus an observable card model for one
 * reference video. ReferenceVideoItem reads the prepared file's pixel size once in its constructor
 * and derives its card height from it. MarkSubmitted and MarkFailed update Status, IsSubmitted and
 * IsFailed, and each of those properties' change hooks re-raises StatusLabel and HasStatus so
 * bound views refresh.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.App.ViewModels;

public sealed record AuthKindChoice(string Kind, string Display);

public sealed record ResultKindChoice(ResultKind Kind, string Display);

public sealed record AssetProvisionChoice(AssetProvisionKind Kind, string Display);

public sealed record PlaceholderHint(string Name, string Description)
{
    /// <summary>
    /// The braces are plain concatenated text, so a Name of "prompt" shows as "{{prompt}} — "
    /// followed by the description.
    /// </summary>
    public string Display => "{{" + Name + "}} — " + Description;
}

public sealed record PresetItem(string Name, string Description, IRelayCommand ImportCommand);

public sealed partial class ReferenceVideoItem : ObservableObject
{
    /// <summary>卡片宽度（px）。高度按输入视频的宽高比换算，竖屏素材显示成高卡片，横屏显示成矮卡片。</summary>
    public const double ThumbnailWidth = 64d;

    public ReferenceVideoItem(string sourcePath, PreparedReferenceVideo prepared, bool trimmed)
    {
        SourcePath = sourcePath;
        Prepared = prepared;
        Trimmed = trimmed;
        var fileName = System.IO.Path.GetFileName(sourcePath);
        // If the source path yields a blank name, for example because it ends in a separator, the
        // prepared file's name is shown instead.
        FileName = string.IsNullOrWhiteSpace(fileName) ? System.IO.Path.GetFileName(prepared.Path) : fileName;
        // 按源视频宽高预留同比例空间。
        try
        {
            // Any probe exception leaves both sizes at 0, which ThumbnailHeight treats as unknown.
            var info = MediaProbe.Probe(prepared.Path);
            Width = Math.Max(0, info.Width);
            Height = Math.Max(0, info.Height);
        }
        catch
        {
            Width = 0;
            Height = 0;
        }
    }

    /// <summary>视频像素宽高（探测不到时为 0）。</summary>
    public int Width { get; }

    public int Height { get; }

    /// <summary>缩略图显示高度 = 卡片宽 × (源高 / 源宽)，限定在合理范围内。</summary>
    public double ThumbnailHeight
    {
        get
        {
            // Example: a 1080×1920 portrait video gives 64×1920/1080 ≈ 113.8, which is kept. A
            // 1920×1080 landscape video gives 36, which is raised to 40. An unknown size gives 48.
            if (Width <= 0 || Height <= 0) return 48d;
            return Math.Clamp(ThumbnailWidth * Height / Width, 40d, 160d);
        }
    }

    public string SourcePath { get; }
    public PreparedReferenceVideo Prepared { get; }
    public string Path => Prepared.Path;
    public string FileName { get; }
    public double DurationSeconds => Prepared.DurationSeconds;
    public bool Trimmed { get; }
    /// <summary>
    /// The "0.#" format keeps at most one decimal, so 12.34 becomes "12.3s".
    /// </summary>
    public string DurationLabel => DurationSeconds > 0d ? $"{DurationSeconds:0.#}s" : "--";
    public string MetaLabel => DurationSeconds > 0d ? $"{DurationSeconds:0.#} 秒{(Trimmed ? " · 已截取" : "")}" : "读取中";
    public bool HasThumbnail => !string.IsNullOrWhiteSpace(ThumbnailPath);
    /// <summary>
    /// Failed wins over submitted. With neither flag set, as in the initial status, the label is
    /// empty and HasStatus is false.
    /// </summary>
    public string StatusLabel => IsFailed ? "失败" : IsSubmitted ? "已提交" : "";
    public bool HasStatus => StatusLabel.Length > 0;

    private void RaiseStatusLabel()
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(HasStatus));
    }

    public void MarkSubmitted(string jobId)
    {
        // Both mark methods set the two flags opposite to each other, so they are never both true
        // through these methods.
        IsSubmitted = true;
        IsFailed = false;
        Status = "已提交";
        JobId = jobId;
    }

    public string? JobId { get; private set; }

    public void MarkFailed(string message)
    {
        IsFailed = true;
        IsSubmitted = false;
        Status = "失败";
        Error = message;
    }

    public string? Error { get; private set; }
    public bool SameVideo(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Paths are compared after resolving to full paths, ignoring case. If resolving throws,
        // the raw strings are compared instead.
        try { return string.Equals(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(Path, path, StringComparison.OrdinalIgnoreCase); }
    }

    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string? _thumbnailPath;

    /// <summary>
    /// HasThumbnail has no backing field, so it must be raised whenever ThumbnailPath changes.
    /// </summary>
    partial void OnThumbnailPathChanged(string? value) => OnPropertyChanged(nameof(HasThumbnail));

    [ObservableProperty]
    private string _status = "待生成";

    partial void OnStatusChanged(string value) => RaiseStatusLabel();

    [ObservableProperty]
    private bool _isSubmitted;

    partial void OnIsSubmittedChanged(bool value) => RaiseStatusLabel();

    [ObservableProperty]
    private bool _isFailed;

    partial void OnIsFailedChanged(bool value) => RaiseStatusLabel();
}
