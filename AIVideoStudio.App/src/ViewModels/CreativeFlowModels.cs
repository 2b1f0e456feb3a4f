/*
 * Holds the small records and observable items that the creative flow binds to when images are
 * added, screened, grouped into photo batches and paired with reference videos. The two result
 * records turn lists of file names into one user-facing message, and give empty text when nothing
 * went wrong. PhotoBatchSelection wraps a PhotoBatchUnit and keeps lock, submission, selection,
 * error and reference-video state. It raises change notifications by hand for the derived text
 * properties. MarkSubmitted and ResetForNewBatch move it between the submitted and fresh states,
 * and SetLocked stops selection, reference-video changes and resets from taking effect.
 * PhotoBatchSelectionCollection swaps in a whole batch with a single Reset notification.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using AIVideoStudio.Core.Batch;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 往队列里添图的回执：收下几张、因总数上限丢掉几张、哪些读不进来。
/// </summary>
public sealed record ImageAppendResult(int Accepted, int DroppedByLimit, IReadOnlyList<string> Unreadable)
{
    public bool AnythingAccepted => Accepted > 0;
    public bool HasUnreadable => Unreadable.Count > 0;

    /// <summary>
    /// Names are joined with a full-width semicolon after the prefix, so ["a.png","b.png"] becomes
    /// prefix + "a.png；b.png". An empty list gives an empty string, so a view can bind to it
    /// without checking HasUnreadable.
    /// </summary>
    public string UnreadableText => Unreadable.Count == 0
        ? string.Empty
        : "这些没能读进来 —— " + string.Join("；", Unreadable);
}

/// <summary>
/// 选图筛查的回执：收下的、没用上的、收下了但要留意的。
/// </summary>
public sealed record ImagePickScreening(
    IReadOnlyList<string> Accepted,
    IReadOnlyList<string> Rejected,
    IReadOnlyList<string> Warnings)
{
    public bool HasRejected => Rejected.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    public string ProblemText
    {
        get
        {
            // Rejected names come first and warnings second, and the two parts are joined with one
            // space. When both lists are empty the text is empty.
            if (Rejected.Count == 0 && Warnings.Count == 0)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            if (Rejected.Count > 0)
            {
                parts.Add("这些没有用上 —— " + string.Join("；", Rejected));
            }

            if (Warnings.Count > 0)
            {
                parts.Add("这些收下了，但预览要留意 —— " + string.Join("；", Warnings));
            }

            return string.Join(" ", parts);
        }
    }
}

public sealed record ModelPhotoShotScheduleItem(string Path, string Name);

public sealed record ModelPhotoIdentityChoice(string Path, string Label);

/// <summary>
/// 视频选择行里的一个视频文件。
/// </summary>
public sealed record VideoSourceTile(string Path, string Name, int Index, bool IsSelected = false);

/// <summary>
/// 批量里的一组照片：可勾选、可挂一段参考视频、定下任务数。
/// </summary>
public sealed class PhotoBatchSelection : ObservableObject
{
    private string? _referenceVideoPath;
    private bool _referencePreviewPlaying;

    public PhotoBatchSelection(PhotoBatchUnit unit)
    {
        Unit = unit;
        // A group starts selected only when it has images, which matches the Paths condition in
        // CanSelect.
        _selected = unit.Paths.Count > 0;
    }

    public PhotoBatchUnit Unit { get; }
    public string Name => Unit.Name;
    public string? ThumbnailPath => Unit.Paths.FirstOrDefault();
    public string? ReferenceVideoPath => _referenceVideoPath;
    public string ReferenceVideoName => string.IsNullOrWhiteSpace(_referenceVideoPath) ? "待选择参考视频" : Path.GetFileName(_referenceVideoPath);
    public bool HasReferenceVideo => !string.IsNullOrWhiteSpace(_referenceVideoPath);
    public string ReferenceVideoStatus => HasReferenceVideo ? "已选参考视频" : "待选择参考视频";
    public string ReferencePreviewAction => _referencePreviewPlaying ? "暂停" : "播放";
    public void SetReferencePreviewPlaying(bool value)
    {
        _referencePreviewPlaying = value;
        OnPropertyChanged(nameof(ReferencePreviewAction));
    }

    /// <summary>这一组是否必须选参考视频。</summary>
    private bool _videoReferenceRequired = true;
    public bool VideoReferenceRequired => _videoReferenceRequired;
    /// <summary>
    /// The property name is passed explicitly because the caller here is a method, and its name
    /// would otherwise be reported.
    /// </summary>
    public void SetVideoReferenceRequired(bool value) => SetProperty(ref _videoReferenceRequired, value, nameof(VideoReferenceRequired));
    public void SetReferenceVideo(string? path)
    {
        // Changes are ignored while the group is locked, submitted or empty. The four
        // notifications below cover every property derived from _referenceVideoPath.
        if (!CanSelect)
        {
            return;
        }

        _referenceVideoPath = path;
        OnPropertyChanged(nameof(ReferenceVideoPath));
        OnPropertyChanged(nameof(ReferenceVideoName));
        OnPropertyChanged(nameof(HasReferenceVideo));
        OnPropertyChanged(nameof(ReferenceVideoStatus));
    }

    /// <summary>
    /// This is not gated by CanSelect. The error takes precedence over all other Detail text until
    /// ResetForNewBatch or MarkSubmitted clears it.
    /// </summary>
    public void SetError(string error)
    {
        _error = error;
        OnPropertyChanged(nameof(Detail));
    }

    private int _taskCount = 1;
    /// <summary>选中后计划出几个任务。</summary>
    public int TaskCount
    {
        get => _taskCount;
        set { if (SetProperty(ref _taskCount, value)) OnPropertyChanged(nameof(Detail)); }
    }

    public bool IsBuyerShow => Unit.BuyerShow;

    public string Detail
    {
        get
        {
            // Precedence is error, then submitted, then no images, then the summary. Example: when
            // Unit.BuyerShow is false and there are 5 paths with TaskCount 2, the summary shows 5
            // materials and 2 tasks. When Unit.BuyerShow is true it always shows one task,
            // whatever TaskCount holds.
            if (_error.Length > 0)
            {
                return _error;
            }
            if (Submitted)
            {
                return "已入队";
            }
            if (Unit.Paths.Count == 0)
            {
                return "没有可用图片";
            }
            return Unit.BuyerShow
                ? $"{Unit.Paths.Count} 张照片 · 1个任务 · {(Unit.BuyerShowDesignAction ? "设计新动作" : "保持原动作")}"
                : $"{Unit.Paths.Count} 张素材 · {TaskCount}个任务";
        }
    }

    private bool _locked;
    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        // Writes are silently dropped when CanSelect is false.
        set { if (CanSelect) SetProperty(ref _selected, value); }
    }

    public bool Submitted { get; private set; }
    public void SetLocked(bool value)
    {
        _locked = value;
        // Only CanSelect is raised, and IsSelected keeps whatever value it had before the lock.
        OnPropertyChanged(nameof(CanSelect));
    }

    public bool CanSelect => !_locked && !Submitted && Unit.Paths.Count > 0;

    public void ResetForNewBatch()
    {
        // A locked group keeps its submitted flag and error through a reset.
        if (_locked)
        {
            return;
        }
        Submitted = false;
        // The field is written directly and notified by hand, because the IsSelected setter checks
        // CanSelect, which is still false at this point if the group was submitted.
        _selected = Unit.Paths.Count > 0;
        _error = "";
        OnPropertyChanged(nameof(Submitted));
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Detail));
    }

    private string _error = "";
    public void MarkSubmitted()
    {
        Submitted = true;
        // The field must be cleared directly: Submitted is already true, so CanSelect is false and
        // the IsSelected setter would ignore the write.
        _selected = false;
        _error = "";
        OnPropertyChanged(nameof(Submitted));
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Detail));
    }
}

/// <summary>
/// 批量里的照片组集合。
/// </summary>
public sealed class PhotoBatchSelectionCollection : ObservableCollection<PhotoBatchSelection>
{
    /// <summary>
    /// 整体换成新的一批，只发一次 Reset 通知。
    /// </summary>
    public void ReplaceWith(IEnumerable<PhotoBatchSelection> items)
    {
        // Filling the protected Items list raises no per-item events. The Count, "Item[]" and
        // Reset notifications that follow then tell bindings to reload everything once.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

public sealed class ReferenceBatchItem(string path) : ObservableObject
{
    /// <summary>
    /// New reference items start selected.
    /// </summary>
    private bool _isSelected = true;

    public string Path { get; } = path;
    public string Name { get; } = System.IO.Path.GetFileName(path);
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
