/*
 * Holds the view-model state for photo finish settings and for the product-video screen.
 * PhotoFinishEditor keeps a base settings record and a separate custom snapshot. It copies the
 * numeric fields of the record into PhotoFinishParameter sliders by reflection and writes them
 * back in Capture. Moving any slider switches the editor to custom values. ProductVideoSession
 * wraps a ProductVideoProjectView and derives its title, subtitle, badge and polling flags from
 * the stage states, raising change events for these dependent properties. The slot and card
 * classes are read-only wrappers that format one storyboard image or one script for display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

/// <summary>照片定调：预设与参数滑杆。</summary>
public sealed partial class PhotoFinishEditor : ObservableObject
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private bool _autoTone;
    /// <summary>
    /// Can hold null at runtime, either when no preset matches the saved id or after a slider edit
    /// clears the selection.
    /// </summary>
    [ObservableProperty] private PhotoFinishPreset _selectedPreset = null!;
    /// <summary>
    /// The record that Capture starts from. Its PresetId records where the slider values came from
    /// and becomes "custom" as soon as a slider is edited.
    /// </summary>
    private PhotoFinishSettings _basis;
    /// <summary>
    /// The last custom slider values. They are kept while another preset is shown so that choosing
    /// the custom entry again restores them.
    /// </summary>
    private PhotoFinishSettings _custom;
    /// <summary>
    /// While true, slider change handlers and preset change handlers ignore the changes that the
    /// code itself makes.
    /// </summary>
    private bool _loading;

    public IReadOnlyList<PhotoFinishPreset> Presets { get; }
    public ObservableCollection<PhotoFinishParameter> Parameters { get; } = new();
    [ObservableProperty] private string _status = "";

    public PhotoFinishEditor(PhotoFinishSettings saved, PhotoFinishSettings? custom = null)
    {
        // “自定义”始终有自己的滑杆快照。
        _custom = (custom ?? (saved.PresetId == "custom" ? saved : PhotoFinishPresets.Get("soft-film-v2"))).Snapshot()
            with { PresetId = "custom" };
        // The custom entry always comes last and wraps the _custom value that exists at
        // construction time, so Reset on that entry goes back to those values.
        Presets = PhotoFinishPresets.All.Concat(new[] { new PhotoFinishPreset("custom", "我的自定义", _custom) }).ToArray();
        _basis = saved.Snapshot();
        Enabled = saved.Enabled;
        AutoTone = saved.AutoTone;
        LoadValues(saved);
        // Assigned to the field rather than the property so that OnSelectedPresetChanged does not
        // reload the values that were just loaded.
        _selectedPreset = Presets.FirstOrDefault(p => p.Id == saved.PresetId)!;
    }

    private void LoadValues(PhotoFinishSettings values)
    {
        _loading = true;
        Parameters.Clear();
        foreach (var range in PhotoFinishPresets.Ranges)
        {
            // Each range key must name a double property of PhotoFinishSettings, because the value
            // is cast straight to double.
            var p = new PhotoFinishParameter(range, (double)typeof(PhotoFinishSettings).GetProperty(range.Key)!.GetValue(values)!);
            p.PropertyChanged += (_, e) =>
            {
                // Changes made while loading, and changes to properties other than Value, are not
                // user edits.
                if (_loading || e.PropertyName != nameof(PhotoFinishParameter.Value)) return;
                _basis.PresetId = "custom";
                // Clears the visible preset selection. The _loading guard stops the preset handler
                // from reacting to this change.
                _loading = true; SelectedPreset = null!; _loading = false;
                Status = "自定义参数 · 保存后用于新任务";
            };
            Parameters.Add(p);
        }
        _loading = false;
    }

    public PhotoFinishSettings Capture()
    {
        // The with expression copies the record, so the reflection writes below do not change
        // _basis.
        var values = _basis with { Enabled = Enabled, AutoTone = AutoTone };
        foreach (var p in Parameters)
            typeof(PhotoFinishSettings).GetProperty(p.Range.Key)!.SetValue(values, p.Value);
        return values.Snapshot();
    }

    public void Reset()
    {
        // After a slider edit the selection is null, so Reset falls back to the first preset.
        var preset = SelectedPreset ?? Presets.First();
        // Copies the settings so that later writes to _basis cannot change the preset's stored
        // settings.
        _basis = preset.Settings with { };
        // If the selection was null, setting it runs OnSelectedPresetChanged, which loads the
        // values again. The status is set last so it replaces that handler's message.
        LoadValues(_basis); SelectedPreset = preset; Status = "已重置：" + preset.Name;
    }

    /// <summary>
    /// Returns the live slider values when the sliders hold custom values, and otherwise returns
    /// the stored custom snapshot.
    /// </summary>
    public PhotoFinishSettings CustomSnapshot() => _basis.PresetId == "custom" ? Capture() : _custom.Snapshot();

    partial void OnSelectedPresetChanged(PhotoFinishPreset value)
    {
        if (_loading || value is null) return;
        // Saves the custom slider values before leaving them, so switching back restores the
        // user's edits.
        if (_basis.PresetId == "custom") _custom = Capture();
        _basis = (value.Id == "custom" ? _custom : value.Settings) with { };
        LoadValues(_basis); Status = "已载入：" + value.Name;
    }
}

/// <summary>YouTube 产品视频界面的执行单元。会话状态会在切换项目或页面时保留。</summary>
public sealed partial class ProductVideoSession : ObservableObject
{
    // Key 是未创建项目前的临时唯一标识；创建后由项目身份替代。
    public ProductVideoSession(string key = "") { Key = key ?? ""; }
    public string Key { get; }

    private ProductVideoProjectView? _view;
    public ProductVideoProjectView? View
    {
        get => _view;
        // The title, badge and running flags are all derived from the view, so each of them is
        // re-announced when it changes.
        set { if (!SetProperty(ref _view, value)) return; OnPropertyChanged(nameof(ProjectId)); OnPropertyChanged(nameof(HasProject)); OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(Badge)); OnPropertyChanged(nameof(BadgeTone)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(CanDelete)); }
    }
    public ProductVideoSessionState LocalState { get; set; }
    public string LocalVideoPath { get; set; }
    public string LocalVideoSourceUrl { get; set; }
    /// <summary>
    /// Until a project exists, the temporary Key acts as the id.
    /// </summary>
    public string ProjectId => _view?.ProjectId ?? Key;
    public bool HasProject => !string.IsNullOrWhiteSpace(_view?.ProjectId);

    private string _code = "";
    public string Code
    {
        get => _code;
        set { if (!SetProperty(ref _code, value ?? "")) return; OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); }
    }
    public string Title
    {
        // Example: DisplayTitle "Lamp" with code "07" gives "Lamp_07". The code is appended only
        // once a project exists.
        get { var title = string.IsNullOrWhiteSpace(_view?.DisplayTitle) ? (HasProject ? "未命名项目" : "新项目") : _view!.DisplayTitle; return HasProject && _code.Length > 0 ? title + "_" + _code : title; }
    }
    public string Subtitle
    {
        get
        {
            if (_view is null) return "还没有创建项目";
            // UpdatedAt is in Unix seconds. A value of 0 leaves the time empty, so a result can
            // read "15 秒 ·  · 07".
            var time = _view.UpdatedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(_view.UpdatedAt).ToLocalTime().ToString("HH:mm") : "";
            var number = HasProject && _code.Length > 0 ? " · " + _code : "";
            return $"{_view.DurationSeconds} 秒 · {time}{number}";
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { if (!SetProperty(ref _isBusy, value)) return; OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(Badge)); OnPropertyChanged(nameof(BadgeTone)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(CanDelete)); }
    }
    public bool IsIdle => !IsBusy;
    private string _busyText = "";
    public string BusyText { get => _busyText; set => SetProperty(ref _busyText, value ?? ""); }
    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value ?? ""); }
    private string _problemText = "";
    public string ProblemText { get => _problemText; set => SetProperty(ref _problemText, value ?? ""); }

    public bool NeedsPolling => VideoState is "SUBMITTED" or "RESULT_UNKNOWN" or "RUNNING";
    /// <summary>分镜仍在后台生成（RUNNING）且尚未超时时需要轮询。</summary>
    public bool NeedsStoryboardPolling => StoryboardState == "RUNNING" && !StoryboardStale;

    /// <summary>项目仍为 RUNNING，但分镜超过 10 分钟没有更新：视为已停滞。</summary>
    public bool StoryboardStale
    {
        get
        {
            if (StoryboardState != "RUNNING") return false;
            var storyboard = _view?.Storyboard;
            // 600 seconds is the 10-minute limit. A storyboard that is missing is never treated as
            // stale.
            return storyboard is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - storyboard.UpdatedAt > 600;
        }
    }
    public string ScriptsState => _view?.Scripts?.State ?? "";
    public string StoryboardState => _view?.Storyboard?.State ?? "";
    public string VideoState => _view?.Video?.State ?? "";
    public string Badge
    {
        get
        {
            // Any trailing ellipsis is trimmed from the busy text.
            if (IsBusy) return string.IsNullOrWhiteSpace(BusyText) ? "处理中…" : BusyText.TrimEnd('…');
            if (!HasProject) return "草稿";
            if (StoryboardState == "RUNNING")
            {
                // Example: 3 images out of 6 planned gives "分镜 3/6". When no count is planned,
                // only the number of finished images is shown.
                var done = _view?.Storyboard?.Images?.Count ?? 0;
                var planned = _view?.Storyboard?.PlannedCount ?? 0;
                return planned > 0 ? $"分镜 {done}/{planned}" : $"分镜 {done}";
            }
            if (ScriptsState == "RUNNING") return "剧本生成中";
            // SUBMITTED 也显示“生成中”徽章。
            if (VideoState is "SUBMITTED" or "RESULT_UNKNOWN" or "RUNNING") return "视频生成中";
            if (VideoState == "SUCCEEDED") return "已完成";
            if (VideoState == "FAILED" || StoryboardState == "FAILED" || ScriptsState == "FAILED") return "失败";
            if (_view?.SelectedScript is not null) return "已选剧本";
            if (ScriptsState == "SUCCEEDED") return "待选剧本";
            return "草稿";
        }
    }
    /// <summary>
    /// The tone is keyed on the badge text, so busy texts, progress badges and "视频生成中" all map to
    /// "busy".
    /// </summary>
    public string BadgeTone => Badge switch { "已完成" => "ok", "失败" => "danger", "草稿" => "neutral", "待选剧本" => "neutral", "已选剧本" => "neutral", _ => "busy" };
    /// <summary>
    /// Deleting is blocked while local work is running or while either polling flag is set.
    /// </summary>
    public bool IsRunning => IsBusy || NeedsPolling || NeedsStoryboardPolling;
    public bool CanDelete => !IsRunning;
}

/// <summary>预览中一张分镜图的可视状态：图片 / 生成中 / 等待生成。</summary>
public sealed class ProductVideoStoryboardSlot(
    int index,
    string caption,
    ProductVideoImage? image,
    bool running)
{
    public int Index { get; } = index;
    private string Caption { get; } = caption;
    public ProductVideoImage? Image { get; } = image;
    /// <summary>当前项目处于分镜生成状态：空位显示“生成中…”而不是“等待生成”。</summary>
    public bool Running { get; } = running;
    public bool HasImage => Image is not null;
    public bool IsPlaceholder => Image is null;
    public string Url => Image?.Url ?? "";
    /// <summary>卡片副标题：优先图片的中文说明，否则回退创建时的说明。</summary>
    public string CaptionCn => Image?.CaptionCn is { Length: > 0 } cn ? cn : Caption;
    public string PlaceholderText => Running ? "生成中…" : "等待生成";
    /// <summary>
    /// Index is zero-based, so index 0 is shown as "第 1 张".
    /// </summary>
    public string PlaceholderNumber => $"第 {Index + 1} 张";
}

public sealed class ProductVideoScriptCard(ProductVideoScript script, bool selected)
{
    public ProductVideoScript Script { get; } = script;
    /// <summary>
    /// The selection state is fixed when the card is built, so a selection change needs new cards.
    /// </summary>
    public bool IsSelected { get; } = selected;
    public string Title => Script.Title;
    public string Angle => Script.Angle;
    public string Summary => Script.VideoSummaryCn;
    public string Scene => Script.SceneCn;
    /// <summary>
    /// Example: shots of 5, 4 and 6 seconds give "3 镜 · 15 秒".
    /// </summary>
    public string ShotsText => $"{Script.Shots.Count} 镜 · {Script.Shots.Sum(shot => shot.Seconds)} 秒";
    public string SelectionText => IsSelected ? "已选中" : "选中这个剧本";
}
