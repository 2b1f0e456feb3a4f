/*
 * Manages the editor for product short-video projects: a list of sessions where one is active at a
 * time and is mirrored into the bindable inputs, collections and derived flags. Each session keeps
 * its own cloud project view, status, problem text, busy flag, saved inputs and local video path.
 * Each cloud step runs through RunAsync or GenerateStoryboardAsync, which mark the session busy,
 * take one of three shared work slots, check the account and pass the returned view to ApplyView.
 * PrimaryAction picks the next step from the view's states, and button text, enabling, hints and
 * cost all follow from it. Polling is driven by the host through PollSessionsAsync and the
 * StartPollingChanged event.
 */
using System.Collections.ObjectModel;
using System.IO;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

/// <summary>一条原创短片项目会话；视频模型、鉴权和计费都在云端。</summary>
public sealed class ProductVideoViewModel : ObservableObject
{
    /// <summary>
    /// Shared HTTP handler. It is handed to a new CloudProductVideoClient on every NewClient call,
    /// so no client object outlives one operation.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read again on every client, store and account-key creation, so a changed base address or
    /// token takes effect at the next call. EnsureAccount compares the current value with the key
    /// bound at the last successful load.
    /// </summary>
    private readonly Func<(string ApiBase, string Token)> _endpoint;
    /// <summary>
    /// Root folder for the session store, the storyboard frame cache and, unless a delegate is
    /// supplied, the default video output folder.
    /// </summary>
    private readonly string _dataRoot;
    /// <summary>
    /// Called each time a finished video is saved, so a changed output setting applies to the next
    /// download without rebuilding the view model.
    /// </summary>
    private readonly Func<string> _outputDirectory;
    private readonly Action<string>? _log;
    /// <summary>最多并发跑几个项目（每个项目后台独立出片）。超出排队。</summary>
    public const int MaxConcurrentProjects = 3;
    /// <summary>
    /// Every session the page knows about, drafts and cloud projects alike. The constructor seeds
    /// it with the initial draft, and SortSessions and RebuildRail reorder it and the rail with
    /// Move calls rather than by rebuilding the list.
    /// </summary>
    public ObservableCollection<ProductVideoSession> Sessions { get; } = [];

    /// <summary>已加载的历史项目条数（列表默认只显示最近这些）。</summary>
    private int _railLimit = RailPageSize;
    /// <summary>
    /// Step by which LoadMoreRailSessions raises _railLimit, and also its starting value.
    /// </summary>
    public const int RailPageSize = 20;

    /// <summary>左侧项目列表：运行中 → 空草稿 → 其它项目，组内按更新时间倒序。</summary>
    public ObservableCollection<ProductVideoSession> RailSessions { get; } = [];

    /// <summary>
    /// Compares counts only. Example: 25 sessions with a limit of 20 give 20 rail cards and "5
    /// more". If a pinned session beyond the limit is also shown, the rail holds 21 and the text
    /// reports 4.
    /// </summary>
    public bool HasMoreRailSessions => Sessions.Count > RailSessions.Count;
    public string RailMoreText => HasMoreRailSessions
        ? $"加载更多（还有 {Sessions.Count - RailSessions.Count} 个）" : "";
    /// <summary>
    /// A session that was activated while it sat outside the first _railLimit entries. RebuildRail
    /// puts it at the top of the rail so the active card stays visible. Activating a session inside
    /// the loaded page clears it.
    /// </summary>
    private ProductVideoSession? _pinnedSession;

    /// <summary>当前页面正在编辑的项目。输入框始终描述它，切换项目前会先保存。</summary>
    public ProductVideoSession ActiveSession
    {
        get => _activeSession;
        private set
        {
            // The reference check stops repeated assignment of the same session from raising the
            // whole notification set again.
            if (ReferenceEquals(_activeSession, value)) return;
            _activeSession = value;
            OnPropertyChanged(nameof(ActiveSession));
            OnPropertyChanged(nameof(SelectedSession));
            OnPropertyChanged(nameof(View));
            RaiseAll();
        }
    }
    /// <summary>
    /// Initial draft with an empty project id. The constructor adds it to Sessions, so the page
    /// starts with one editable entry.
    /// </summary>
    private ProductVideoSession _activeSession = new("");
    /// <summary>
    /// Cloud snapshot of the active session; null for a draft that has not created a project yet.
    /// Nearly every derived property reads through it, so switching ActiveSession changes them all
    /// at once.
    /// </summary>
    private ProductVideoProjectView? View => _activeSession.View;

    /// <summary>
    /// Sent only when GenerateScriptsAsync creates a new project. SnapshotInputs leaves it out, so
    /// it is not restored per session.
    /// </summary>
    public string VideoResolution { get; set; } = "720P";
    /// <summary>1-4 张产品图位图：图1 主视觉；图2-4 换脸用的模特角度参考。</summary>
    public ObservableCollection<string> ProductImages { get; } = [];

    /// <summary>剧本风格。推荐 = 达人分享（UGC）；广告 = 品牌/直播；剧情 = 短剧/段子（易显假、成本更高）。</summary>
    public IReadOnlyList<string> ScriptStyleNames { get; } =
    [
        "推荐 · 达人分享 · KOC 种草",
        "推荐 · 生活 Vlog 纪实",
        "推荐 · 测评 · 实验型",
        "广告 · 品牌创意总监",
        "广告 · 直播间带货主播",
        "剧情 · 专业短剧编剧（更易显假/成本更高）",
        "剧情 · 剧情段子 · 搞笑反转（更易翻车）",
    ];
    /// <summary>视频拍摄形态；ScriptStyle 决定剧本怎么写，VideoMode 决定成片怎么拍。</summary>
    public IReadOnlyList<string> VideoModeNames { get; } =
    [
        "真实 UGC（推荐）",
        "品牌概念片",
        "纯产品演示",
    ];
    /// <summary>真人首帧里人物的来源。</summary>
    public IReadOnlyList<string> FirstFrameFaceNames { get; } =
    [
        "保留 look 原人物",
        "使用 02 模特换脸",
    ];
    private bool _useFirstFrame;
    private int _firstFrameFaceIndex;
    /// <summary>镜2 解耦：模特换脸只跟随模特/定制角色，不跟随首帧开关。</summary>
    private int _identityModeIndex;

    /// <summary>定制角色参考照（IdentityMode=custom 时必填）；其它模式为 null。</summary>
    private string? _identityPhotoPath;
    public ObservableCollection<string> MaterialPaths { get; } = [];
    /// <summary>可选背景参考图。产品图和人物身份仍由前两类素材锁定。</summary>
    private string? _backgroundPath;

    private string _theme = "";
    private string _scene = "";
    /// <summary>
    /// Index into ProductVideoScriptRules.Durations. Its default of 1 is also what ResetProject
    /// restores.
    /// </summary>
    private int _durationIndex = 1;
    /// <summary>右侧「参考素材」选择的参考视频，仅上传用，绝不覆盖左侧产品图位。</summary>
    private string? _referenceVideoPath;

    private bool _replicateReference;
    /// <summary>
    /// These five collections are rebuilt by ProjectCollections from the active view and cleared
    /// when the active session has no view.
    /// </summary>
    public ObservableCollection<ProductVideoScriptCard> Scripts { get; } = [];
    public ObservableCollection<string> ShotLines { get; } = [];
    public ObservableCollection<string> PlannedCaptions { get; } = [];
    public ObservableCollection<ProductVideoImage> Images { get; } = [];
    public ObservableCollection<ProductVideoStoryboardSlot> StoryboardSlots { get; } = [];

    public ProductVideoViewModel(
        HttpClient http,
        Func<(string ApiBase, string Token)> endpoint,
        string dataRoot,
        Action<string>? log = null,
        Func<string>? outputDirectory = null)
    {
        _http = http;
        _endpoint = endpoint;
        _dataRoot = dataRoot;
        _log = log;
        // Default output location under the data root. Path.Combine is evaluated inside the lambda
        // at each use, not once here.
        _outputDirectory = outputDirectory ?? (() => Path.Combine(_dataRoot, "product-video-videos"));
        // The constructor registers the initial draft before building the rail, so RebuildRail
        // finds one session to show.
        Sessions.Add(_activeSession);
        RebuildRail();
    }

    /// <summary>
    /// Reconciles RailSessions with the target list in place, removing, inserting and moving items
    /// instead of clearing it, so bound controls see small changes rather than a full reset.
    /// Example: Sessions [A,B,C], limit 2, C pinned gives the target [C,A,B].
    /// </summary>
    private void RebuildRail()
    {
        var target = Sessions.Take(_railLimit).ToList();
        // The pinned session is only added when it is still in Sessions and not already inside the
        // loaded page; a deleted session drops off the rail even if it is still pinned.
        if (_pinnedSession is not null && Sessions.Contains(_pinnedSession) && !target.Contains(_pinnedSession))
            target.Insert(0, _pinnedSession);
        // Removal walks backward so earlier indices stay valid while items are taken out.
        for (var i = RailSessions.Count - 1; i >= 0; i--)
            if (!target.Contains(RailSessions[i])) RailSessions.RemoveAt(i);
        // After the removal pass, the rail holds only target items. Each target[i] is then
        // inserted at i or moved up to i. Items placed earlier occupy positions 0..i-1, so an
        // existing match is found at i or later.
        for (var i = 0; i < target.Count; i++)
        {
            var j = RailSessions.IndexOf(target[i]);
            if (j < 0) RailSessions.Insert(i, target[i]);
            else if (j != i) RailSessions.Move(j, i);
        }
        OnPropertyChanged(nameof(HasMoreRailSessions));
        OnPropertyChanged(nameof(RailMoreText));
        // Codes are assigned over all of Sessions, not just the rail, so a card's code stays the
        // same when more pages are loaded.
        RefreshProjectCodes();
    }

    /// <summary>给每条项目按最短前缀（至少 4 位）编出独一无二的短码。</summary>
    private void RefreshProjectCodes()
    {
        // Case-insensitive set of prefixes already handed out. Sessions earlier in the list claim
        // shorter codes first. Example: ids "abcd1234" then "ABCD9999" give ABCD and ABCD9. Drafts
        // without a project get an empty code.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in Sessions)
        {
            if (!session.HasProject)
            {
                session.Code = "";
                continue;
            }
            var id = session.ProjectId;
            // Ids shorter than four characters use the whole id from the start.
            var length = Math.Min(4, id.Length);
            while (true)
            {
                var candidate = id[..length];
                // The loop stops once the prefix is new or the whole id has been used. Two
                // identical ids therefore end with the same full-length code instead of looping
                // forever.
                if (taken.Add(candidate) || length >= id.Length)
                {
                    session.Code = candidate.ToUpperInvariant();
                    break;
                }
                length++;
            }
        }
    }

    public void LoadMoreRailSessions()
    {
        // Raising the limit does nothing when every session is already on the rail.
        if (!HasMoreRailSessions) return;
        _railLimit += RailPageSize;
        RebuildRail();
    }

    /// <summary>切到另一个项目：先保存当前输入，再恢复目标项目的输入和进度。</summary>
    public void ActivateSession(ProductVideoSession session)
    {
        // A null session or the one already active is ignored, so rebinding the same selection
        // does not save and reload inputs.
        if (session is null || ReferenceEquals(session, _activeSession)) return;
        // The outgoing session's inputs are saved to its LocalState, and to the store if it has a
        // project, before the shared input properties are overwritten.
        Persist();
        var position = Sessions.IndexOf(session);
        // Pin only when the target lies outside the loaded rail page. A session not found in
        // Sessions (position -1) is pinned too, but RebuildRail skips pinned sessions missing from
        // Sessions.
        _pinnedSession = position >= 0 && position < _railLimit ? null : session;
        // Switching first makes View-based getters such as DurationSeconds and HasProject read the
        // target while its inputs are applied.
        ActiveSession = session;
        // Prefers the in-memory snapshot and falls back to the stored record for the project id.
        // ApplyLocalInputs accepts null and resets inputs to their defaults.
        ApplyLocalInputs(session.LocalState ?? NewStore().Load(session.ProjectId));
        var view = session.View;
        // SyncFromView runs after the local inputs so the project's own duration, identity mode,
        // style, video mode and first-frame choice override the saved values.
        if (view is not null) { SyncFromView(view); ProjectCollections(view); }
        else { Scripts.Clear(); ShotLines.Clear(); PlannedCaptions.Clear(); Images.Clear(); StoryboardSlots.Clear(); }
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ProblemText));
        OnPropertyChanged(nameof(HasProblem));
        RaiseAll();
        RebuildRail();
        // Lets the host re-check AnySessionNeedsPolling and start or stop its timer.
        StartPollingChanged?.Invoke();
    }

    /// <summary>新建一个空草稿并切过去；当前输入作为草稿的起点。</summary>
    public ProductVideoSession CreateDraftSession()
    {
        // The current inputs are saved first, and they are not reset afterwards, so the new draft
        // starts from whatever the user had entered.
        Persist();
        var session = new ProductVideoSession("");
        Sessions.Insert(0, session);
        ActiveSession = session;
        // The snapshot is taken after ActiveSession switches, because SnapshotInputs reads
        // ActiveSession.ProjectId; taken earlier, it would copy the previous project's id into the
        // draft.
        session.LocalState = SnapshotInputs();
        Scripts.Clear(); ShotLines.Clear(); PlannedCaptions.Clear(); Images.Clear(); StoryboardSlots.Clear();
        SetStatus(session, "新项目：选好产品和人员，再生成剧本。");
        SetProblem(session, "");
        RaiseAll();
        RebuildRail();
        return session;
    }

    /// <summary>复制某个项目的输入成新草稿；生成剧本时才会在云端建新项目。</summary>
    public ProductVideoSession? DuplicateSession(ProductVideoSession source)
    {
        // Returns null when there is no source or no saved inputs to copy; nothing is added in
        // that case.
        if (source is null) return null;
        Persist();
        var state = source.LocalState ?? NewStore().Load(source.ProjectId);
        if (state is null) return null;
        var copy = new ProductVideoSession("");
        // The copy holds cloned lists and an empty project id, so the next script generation
        // creates a separate cloud project instead of reusing the source's.
        copy.LocalState = CloneState(state);
        Sessions.Insert(0, copy);
        // Keeps the rail limit at one page or more before the copy is inserted at the top.
        _railLimit = Math.Max(_railLimit, RailPageSize);
        ActiveSession = copy;
        ApplyLocalInputs(copy.LocalState);
        Scripts.Clear(); ShotLines.Clear(); PlannedCaptions.Clear(); Images.Clear(); StoryboardSlots.Clear();
        SetStatus(copy, "已复制「" + source.Title + "」的输入；生成剧本时会创建一个新项目。");
        SetProblem(copy, "");
        RaiseAll();
        // SortSessions places the new draft among the drafts, after running sessions, and rebuilds
        // the rail.
        SortSessions();
        StartPollingChanged?.Invoke();
        return copy;
    }

    /// <summary>
    /// ToList copies the path lists, so adding or removing images in the copy does not change the
    /// source state.
    /// </summary>
    private static ProductVideoSessionState CloneState(ProductVideoSessionState state) => new()
    {
        ProjectId = "",
        ProductImage = state.ProductImage,
        ProductImages = state.ProductImages.ToList(),
        Materials = state.Materials.ToList(),
        Theme = state.Theme,
        Scene = state.Scene,
        Duration = state.Duration,
        IdentityMode = state.IdentityMode,
        ScriptStyle = state.ScriptStyle,
        VideoMode = state.VideoMode,
        UseFirstFrame = state.UseFirstFrame,
        FirstFrameFace = state.FirstFrameFace,
        IdentityPhoto = state.IdentityPhoto,
        ReferenceVideo = state.ReferenceVideo,
        ReplicateReference = state.ReplicateReference,
    };

    /// <summary>把云端项目列表并进会话列表；正在操作的项目不覆盖。</summary>
    public void MergeProjects(IEnumerable<ProductVideoProjectView> projects)
    {
        // Blank ids are skipped. Unknown ids become new sessions at the end of the list, and
        // SortSessions then moves them into place.
        foreach (var project in projects)
        {
            if (string.IsNullOrWhiteSpace(project.ProjectId)) continue;
            var session = FindSession(project.ProjectId);
            if (session is null)
            {
                session = new ProductVideoSession(project.ProjectId);
                Sessions.Add(session);
            }
            // A busy session keeps its view, so list data does not overwrite the result an
            // in-flight call is about to write.
            if (!session.IsBusy) session.View = project;
        }
        SortSessions();
        StartPollingChanged?.Invoke();
    }

    private void SortSessions()
    {
        // Running sessions come first, then drafts (no project maps to 1, which sorts higher),
        // then projects, each group by UpdatedAt descending. LINQ ordering is stable, so ties keep
        // their current order.
        var ordered = Sessions
            .OrderByDescending(session => session.IsRunning)
            .ThenByDescending(session => session.HasProject ? 0 : 1)
            .ThenByDescending(session => session.View?.UpdatedAt ?? 0)
            .ToList();
        // Moves each item into place in the observable collection. Items before i are already
        // settled, so each move only pulls an item up.
        for (var i = 0; i < ordered.Count; i++)
        {
            var current = Sessions.IndexOf(ordered[i]);
            if (current != i) Sessions.Move(current, i);
        }
        RebuildRail();
    }

    public event Action? StartPollingChanged;
    /// <summary>兼容旧调用点：返回「现在正在编辑」的那条项目。</summary>
    public ProductVideoSession? SelectedSession
    {
        get => ActiveSession;
        // Null and the already active session are ignored; any other value goes through
        // ActivateSession so inputs are saved and restored.
        set { if (value is not null && !ReferenceEquals(value, ActiveSession)) ActivateSession(value); }
    }

    public bool AnySessionNeedsPolling => Sessions.Any(session => session.NeedsPolling || session.NeedsStoryboardPolling);

    /// <summary>应用级轮询入口。不调 RefreshAsync，避免重复改写 ViewModel 当前字段。</summary>
    public async Task PollSessionsAsync(CancellationToken ct = default)
    {
        // 先刷新分镜，再查视频。
        foreach (var session in Sessions.Where(item => item.NeedsStoryboardPolling).ToArray())
        {
            // Sessions is copied with ToArray because RefreshAsync reaches ApplyView, which can
            // re-sort Sessions; enumerating it live while it is reordered would throw. A failure
            // for one session is logged and the pass goes on, but cancellation is rethrown to stop
            // the pass.
            try { await RefreshAsync(session, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log?.Invoke("分镜轮询失败：" + ex.Message); }
        }
        // This filter is evaluated after the storyboard pass, so video state updated by a refresh
        // just above decides whether a session is polled here.
        foreach (var session in Sessions.Where(item => item.NeedsPolling).ToArray())
        {
            try { await PollVideoAsync(session, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log?.Invoke("视频轮询失败：" + ex.Message); }
        }
    }

    public bool HasProductImage => ProductImages.Count > 0;
    /// <summary>产品图最多 4 张：图1 主视觉 + 图2/3/4 模特换脸参考。</summary>
    public bool CanAddProductImage => ProductImages.Count < 4;
    public string ProductImageCountText =>
        ProductImages.Count == 0 ? $"产品图（{4} 张以内，必选）" : $"产品图 {ProductImages.Count}/{4} 张";

    /// <summary>
    /// Stops at four images, skips blank and missing paths, and drops duplicates by a
    /// case-insensitive path match. Example: with three images loaded and three new valid paths,
    /// only the first new one is added.
    /// </summary>
    public void AddProductImages(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (ProductImages.Count >= 4) break;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            if (ProductImages.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))) continue;
            ProductImages.Add(path);
        }
        RaiseProductImages();
    }

    public void RemoveProductImage(string path)
    {
        ProductImages.Remove(path);
        RaiseProductImages();
    }

    public void ClearProductImages()
    {
        ProductImages.Clear();
        RaiseProductImages();
    }

    public string? BackgroundPath
    {
        get => _backgroundPath;
        set
        {
            // Whitespace becomes null so HasBackground and the summary agree. SetProperty returns
            // false when nothing changed, and the dependent notifications are then skipped.
            // Neither SnapshotInputs nor ApplyLocalInputs touches this value, so it carries over
            // across session switches.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (!SetProperty(ref _backgroundPath, normalized)) return;
            OnPropertyChanged(nameof(HasBackground));
            OnPropertyChanged(nameof(BackgroundSummary));
        }
    }

    public bool HasBackground => !string.IsNullOrWhiteSpace(_backgroundPath);
    public string BackgroundSummary => HasBackground
        ? "已指定背景：" + Path.GetFileName(_backgroundPath)
        : "未选择背景图（可选）";

    /// <summary>
    /// A path whose file does not exist is ignored and leaves the current background in place.
    /// </summary>
    public void SetBackground(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        BackgroundPath = path;
    }

    public void ClearBackground() => BackgroundPath = null;

    /// <summary>
    /// Each key array runs parallel to its display-name list: index i of ScriptStyleNames maps to
    /// ScriptStyleKeys[i], and the same holds for video modes and face sources. The keys are what
    /// the cloud receives and what the store saves.
    /// </summary>
    private static readonly string[] ScriptStyleKeys =
        ["creator", "vlog", "review", "brand", "live", "drama", "comedy"];
    private static readonly string[] VideoModeKeys =
        ["real", "brand", "demo"];
    private static readonly string[] FirstFrameFaceKeys = ["look", "identity"];

    public int ScriptStyleIndex
    {
        get => _scriptStyleIndex;
        set
        {
            // Out-of-range indexes are clamped, for example -1 to 0 and 9 to 6.
            var index = Math.Clamp(value, 0, ScriptStyleKeys.Length - 1);
            if (!SetProperty(ref _scriptStyleIndex, index)) return;
            OnPropertyChanged(nameof(ScriptStyleKey));
            var key = ScriptStyleKeys[index];
            // Brand style and brand mode are kept together. Choosing brand while the mode is real
            // switches to brand mode, and leaving brand while in brand mode switches back to real.
            // Demo mode is left alone in both cases.
            if (key == "brand" && _videoModeIndex == 0)
                VideoModeIndex = 1;
            else if (key != "brand" && _videoModeIndex == 1)
                VideoModeIndex = 0;
        }
    }
    private int _scriptStyleIndex;
    public string ScriptStyleKey => ScriptStyleKeys[ScriptStyleIndex];
    public string ScriptStyleHelp =>
        "推荐：达人分享 / 生活 Vlog / 测评；广告：品牌 / 直播；剧情：短剧 / 段子（更容易显假，成本更高）。";

    public int VideoModeIndex
    {
        get => _videoModeIndex;
        set
        {
            // Clamped to 0..2, in the same order as VideoModeKeys.
            var index = Math.Clamp(value, 0, VideoModeKeys.Length - 1);
            if (!SetProperty(ref _videoModeIndex, index)) return;
            OnPropertyChanged(nameof(VideoModeKey));
            OnPropertyChanged(nameof(VideoModeDescription));
        }
    }
    private int _videoModeIndex;
    public string VideoModeKey => VideoModeKeys[VideoModeIndex];
    /// <summary>
    /// Any key other than real or brand, which in practice means demo, falls to the last
    /// description.
    /// </summary>
    public string VideoModeDescription => VideoModeKey switch
    {
        "real" => "真实室内/现场光、手持随拍、偏心构图，不摆拍、不慢动作。",
        "brand" => "允许电影感/精致构图，适合品牌形象片；更容易显得像广告。",
        _ => "无人出镜，只拍产品和手部操作；台词全部画外音。"
    };

    /// <summary>
    /// The setter itself does not test CanUseFirstFrame. IdentityModeIndex, RaiseProductImages,
    /// ApplyLocalInputs and SyncFromView turn it off when its conditions are not met.
    /// </summary>
    public bool UseFirstFrame
    {
        get => _useFirstFrame;
        set
        {
            if (!SetProperty(ref _useFirstFrame, value)) return;
            OnPropertyChanged(nameof(FirstFrameFaceDescription));
            OnPropertyChanged(nameof(IdentityCardTitle));
            OnPropertyChanged(nameof(CanChooseFirstFrameFace));
            RaiseActions();
        }
    }
    /// <summary>真人首帧需要产品图，且身份模式不能是「不用人物」。</summary>
    public bool CanUseFirstFrame => ProductImages.Count > 0 && IdentityMode != "none";
    /// <summary>
    /// Clamped to 0..1. Index 0 means look and 1 means identity.
    /// </summary>
    public int FirstFrameFaceIndex
    {
        get => _firstFrameFaceIndex;
        set
        {
            var index = Math.Clamp(value, 0, FirstFrameFaceKeys.Length - 1);
            if (!SetProperty(ref _firstFrameFaceIndex, index)) return;
            OnPropertyChanged(nameof(FirstFrameFaceKey));
            OnPropertyChanged(nameof(FirstFrameFaceDescription));
            OnPropertyChanged(nameof(IdentityCardTitle));
        }
    }
    public string FirstFrameFaceKey => FirstFrameFaceKeys[FirstFrameFaceIndex];
    /// <summary>
    /// Choosing the swapped face needs custom identity and a photo file that exists now; otherwise
    /// the face source is forced back to look.
    /// </summary>
    public bool CanChooseFirstFrameFace => IsCustomIdentity && HasIdentityPhoto;
    public string FirstFrameFaceDescription => !UseFirstFrame
        ? ""
        : FirstFrameFaceKey == "identity"
            ? "首帧保留 look 的穿搭/场景/姿态，只把脸和发型换成 02 模特；全片同一张脸。"
            : "首帧和全片都保留 look 图里的人物；02 模特不参与首帧。";
    /// <summary>
    /// The card shows the original image only when the first frame is on and keeps the look person;
    /// every other combination shows the identity card.
    /// </summary>
    public string IdentityCardTitle => UseFirstFrame && FirstFrameFaceKey == "look"
        ? "首帧原图（不生成定妆照）"
        : "定妆照（分镜的人物参考）";

    public string MaterialSummary => MaterialPaths.Count == 0
        ? "可选，最多 2 份" : $"已添加 {MaterialPaths.Count} 份（最多 2 份）";

    public string Theme
    {
        get => _theme;
        set => SetProperty(ref _theme, value ?? "");
    }

    public string Scene
    {
        get => _scene;
        set => SetProperty(ref _scene, value ?? "");
    }

    public int DurationIndex
    {
        get => _durationIndex;
        set
        {
            // Clamped to the duration table, and it also updates the cost-bearing action texts.
            var index = Math.Clamp(value, 0, ProductVideoScriptRules.Durations.Length - 1);
            if (!SetProperty(ref _durationIndex, index)) return;
            OnPropertyChanged(nameof(DurationSeconds));
            RaiseActions();
        }
    }

    public int DurationSeconds
    {
        get
        {
            // Once the project reports a positive duration, it wins over the local index. Example:
            // a view with 15 seconds shows 15 whatever DurationIndex is; a draft reads
            // Durations[DurationIndex].
            if (View?.DurationSeconds is > 0) return View!.DurationSeconds;
            return ProductVideoScriptRules.Durations[DurationIndex];
        }
    }

    public int IdentityModeIndex
    {
        get => _identityModeIndex;
        set
        {
            // Clamped to 0..2: auto, custom, none.
            var index = Math.Clamp(value, 0, 2);
            if (!SetProperty(ref _identityModeIndex, index)) return;
            OnPropertyChanged(nameof(IdentityMode));
            OnPropertyChanged(nameof(IsCustomIdentity));
            OnPropertyChanged(nameof(IdentityDescription));
            OnPropertyChanged(nameof(CanChooseFirstFrameFace));
            OnPropertyChanged(nameof(CanUseFirstFrame));
            OnPropertyChanged(nameof(IdentityCardTitle));
            // Leaving custom identity resets the face source to look, and choosing none turns the
            // first frame off. These run after the notifications, so their own setters raise what
            // they change.
            if (!IsCustomIdentity && FirstFrameFaceIndex != 0) FirstFrameFaceIndex = 0;
            if (IdentityMode == "none") UseFirstFrame = false;
            RaiseActions();
        }
    }

    /// <summary>
    /// Indexes outside 1 and 2 map to auto, which matches how ApplyLocalInputs and SyncFromView map
    /// unknown stored modes to index 0.
    /// </summary>
    public string IdentityMode => IdentityModeIndex switch { 1 => "custom", 2 => "none", _ => "auto" };
    public bool IsCustomIdentity => IdentityModeIndex == 1;
    public string IdentityDescription => IdentityModeIndex switch
    {
        0 => "AI 生成主角和 1-2 位有名字的配角，剧本里会有对话和冲突。",
        1 => "只用这张照片的脸和发型；身体、服装来自产品。",
        _ => "画面里不出现人物，只拍产品和手部；台词全部是画外音。"
    };

    public string? IdentityPhotoPath
    {
        get => _identityPhotoPath;
        set
        {
            // Clearing the photo, or pointing at a missing file, resets the face source to look,
            // since CanChooseFirstFrameFace is then false.
            if (!SetProperty(ref _identityPhotoPath, value)) return;
            OnPropertyChanged(nameof(HasIdentityPhoto));
            OnPropertyChanged(nameof(CanChooseFirstFrameFace));
            if (!HasIdentityPhoto && FirstFrameFaceIndex != 0) FirstFrameFaceIndex = 0;
            RaiseActions();
        }
    }

    /// <summary>
    /// The file is checked on every read, so a photo deleted from disk turns this false the next
    /// time it is evaluated.
    /// </summary>
    public bool HasIdentityPhoto => !string.IsNullOrWhiteSpace(IdentityPhotoPath) && File.Exists(IdentityPhotoPath);

    /// <summary>右侧「参考素材」区第 2 格：给视频模型的节奏/运镜参考，和「参考视频复刻」同一宫格复用。</summary>
    public string? ReferenceVideoPath
    {
        get => _referenceVideoPath;
        set
        {
            if (!SetProperty(ref _referenceVideoPath, value)) return;
            // Removing or losing the reference video turns replication off before the dependent
            // notifications are raised.
            if (!HasReferenceVideo && ReplicateReference) ReplicateReference = false;
            OnPropertyChanged(nameof(HasReferenceVideo));
            OnPropertyChanged(nameof(ReferenceVideoName));
            OnPropertyChanged(nameof(CanReplicateReference));
            RaiseActions();
        }
    }

    public bool HasReferenceVideo => !string.IsNullOrWhiteSpace(ReferenceVideoPath) && File.Exists(ReferenceVideoPath);
    public string ReferenceVideoName => HasReferenceVideo ? Path.GetFileName(ReferenceVideoPath) ?? "已选参考视频" : "参考视频（可选）";

    public bool ReplicateReference
    {
        get => _replicateReference;
        set
        {
            if (!SetProperty(ref _replicateReference, value)) return;
            OnPropertyChanged(nameof(CanReplicateReference));
            RaiseActions();
        }
    }

    /// <summary>
    /// Replication is offered only while the reference video file exists.
    /// </summary>
    public bool CanReplicateReference => HasReferenceVideo;

    public string ProjectId => View?.ProjectId ?? "";
    /// <summary>
    /// Locking follows the project: once a cloud project exists, the inputs that created it are
    /// shown read-only.
    /// </summary>
    public bool HasProject => !string.IsNullOrWhiteSpace(View?.ProjectId);
    /// <summary>明确的是否锁输入项：有项目才锁输入项。</summary>
    public bool InputsLocked => HasProject;
    /// <summary>左侧卡片/当前项目标题：优先产品名，其次项目标题。</summary>
    public string ProjectTitle
    {
        get
        {
            // 优先用剧本根上的产品名，其次项目标题；都像文件名时用默认标题。
            var title = View?.Scripts?.Product?.Name;
            // The product name from the scripts is used only when it is not blank and does not
            // look like a file name; otherwise the project title is tried, and then a fixed
            // default. Example: a product name of "IMG_001.jpg" falls through to the title.
            if (!string.IsNullOrWhiteSpace(title) && !LooksLikeFileName(title.Trim())) return title.Trim();
            title = View?.Title?.Trim();
            if (string.IsNullOrWhiteSpace(title) || LooksLikeFileName(title)) return "原创短片";
            return title;
        }
    }
    private static bool LooksLikeFileName(string value)
    {
        var ext = Path.GetExtension(value);
        // Path.GetExtension keeps the original case, so only these lower-case image extensions
        // match this test.
        if (ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp") return true;
        // Long text with no spaces is also treated as a file name. Example: a 50-character
        // hash-like title fails; a 60-character sentence with spaces passes.
        return value.Length > 48 && !value.Contains(' ');
    }
    /// <summary>
    /// The View! dereference relies on HasProject, which is false whenever View is null.
    /// </summary>
    public string ProjectSummary => HasProject
        ? $"项目 {Short(ProjectId)} · {DurationSeconds} 秒 · {IdentityLabel(View!.IdentityMode)}"
        : "还没有创建项目";

    public bool HasStoryboardSlots => StoryboardSlots.Count > 0;

    /// <summary>当前选中的剧本</summary>
    public ProductVideoScript? SelectedScript => View?.SelectedScript;

    public bool HasSelectedScript => SelectedScript is not null;
    public string SelectedScriptTitle => SelectedScript?.Title ?? "";
    public string SelectedScriptSummary => SelectedScript?.VideoSummaryCn ?? "";

    /// <summary>统一场景（从选中剧本取）</summary>
    public string UnifiedScene => SelectedScript?.SceneCn ?? Scripts.FirstOrDefault()?.Scene ?? "";

    /// <summary>定妆照/主角图 URL</summary>
    public string IdentityUrl => View?.Storyboard?.IdentityUrl ?? "";

    public bool HasIdentityUrl => !string.IsNullOrWhiteSpace(IdentityUrl);

    public string ScriptsState => View?.Scripts?.State ?? "";
    public string StoryboardState => View?.Storyboard?.State ?? "";
    public string VideoState => View?.Video?.State ?? "";
    public string VideoUrl => View?.Video?.VideoUrl ?? "";
    public string VideoError => View?.Video?.Error ?? "";
    /// <summary>当前项目成片的本地路径，会话完全独立。</summary>
    public string LocalVideoPath
    {
        // The path belongs to the active session; each session stores its own, so switching
        // projects changes what this returns.
        get => ActiveSession.LocalVideoPath;
        private set => SetLocalVideoPath(ActiveSession, value);
    }
    /// <summary>
    /// Returns the saved file only when it exists and was downloaded from the video URL the view
    /// shows now, compared ordinally. A copy from an earlier URL is hidden after the video is
    /// regenerated.
    /// </summary>
    public string? CurrentLocalVideoPath =>
        !string.IsNullOrWhiteSpace(LocalVideoPath) && File.Exists(LocalVideoPath)
        && string.Equals(ActiveSession.LocalVideoSourceUrl, VideoUrl, StringComparison.Ordinal)
            ? LocalVideoPath
            : null;

    /// <summary>
    /// The path is stored on any session, but notifications go out only for the active one, because
    /// the bound properties read ActiveSession. The comparison ignores case.
    /// </summary>
    private void SetLocalVideoPath(ProductVideoSession session, string? path)
    {
        if (string.Equals(session.LocalVideoPath, path, StringComparison.OrdinalIgnoreCase)) return;
        session.LocalVideoPath = path;
        if (!ReferenceEquals(session, ActiveSession)) return;
        OnPropertyChanged(nameof(LocalVideoPath));
        OnPropertyChanged(nameof(HasLocalVideo));
        OnPropertyChanged(nameof(LocalVideoCaption));
        OnPropertyChanged(nameof(VideoStateText));
    }
    public bool HasLocalVideo => !string.IsNullOrWhiteSpace(CurrentLocalVideoPath);
    public string LocalVideoCaption => HasLocalVideo ? "已自动保存到：" + LocalVideoPath : "";
    public string StoryboardError => View?.Storyboard?.Error ?? "";
    public bool ScriptStale => View?.ScriptStale ?? false;
    // ── 分镜界面只看这几个字段 ──
    public int ImageCount => View?.Storyboard?.Images?.Count ?? 0;
    public bool HasStoryboardImages => ImageCount > 0;
    /// <summary>
    /// While running, the total is the larger of the planned count and the slot count. Example: 3
    /// images, 8 planned and 8 slots show 3 / 8.
    /// </summary>
    public string StoryboardCountText => StoryboardState == "RUNNING"
        ? $"分镜图 · 生成中，已出 {Images.Count} / {Math.Max(PlannedFrameCount, StoryboardSlots.Count)} 张"
        : Images.Count > 0 ? $"分镜图 · 已生成 {Images.Count} 张"
        : PlannedCaptions.Count > 0 ? $"分镜图 · 已规划 {PlannedCaptions.Count} 张"
        : "分镜图";

    /// <summary>没有生成成功的镜头说明；没有失败时为空。</summary>
    public string FrameFailureText
    {
        get
        {
            // Failed items carry zero-based indexes and are listed one-based. An empty or missing
            // failure list returns an empty string, which HasFrameFailures tests.
            var items = View?.Storyboard?.Failed;
            if (items is null || items.Count == 0) return "";
            return "这些镜头没有生成成功：" + string.Join("、", items.Select(item => $"第 {item.Index + 1} 张（{item.Error}）")) + "。失败的镜头不能单独重出：可以沿用已成功的图继续，或新建项目重做。";
        }
    }

    public bool HasFrameFailures => FrameFailureText.Length > 0;
    public int FailedFrameCount => View?.Storyboard?.Failed?.Count ?? 0;

    /// <summary>
    /// Takes the larger of the frames still unplanned and the reported failures. Example: 8
    /// planned, 6 images and 1 failure give max(2, 1) = 2.
    /// </summary>
    public int MissingFrameCount => Math.Max(
         Math.Max(0, (View?.Storyboard?.PlannedCount ?? 0) - Images.Count),
         FailedFrameCount);

    /// <summary>缺帧张数是否可靠；为 false 时不能把缺帧写成「0 张」，只能提示按实际张数计费。</summary>
    public bool MissingFrameCountKnown => FailedFrameCount > 0 || (View?.Storyboard?.PlannedCount ?? 0) > Images.Count;

    /// <summary>
    /// Example: 2 missing frames at 50 cents each give 100 cents, shown as ¥1.00.
    /// </summary>
    public int RetryFramesCent => MissingFrameCount * ImageCent;

    // ── 金额（分）──
    public ProductVideoPrices Prices => View?.Prices ?? new ProductVideoPrices();
    /// <summary>
    /// Non-positive prices from the cloud fall back to 100 cents for choosing a script and 50 cents
    /// per image.
    /// </summary>
    public int ScriptChooseCent => Prices.ScriptCent > 0 ? Prices.ScriptCent : 100;
    public int StoryboardCent => View?.Storyboard?.CostCent ?? 0;
    public int ImageCent => Prices.ImageCent > 0 ? Prices.ImageCent : 50;
    /// <summary>
    /// Duration times the per-second price. When the price is zero this is zero, and the action
    /// texts then leave the amount out.
    /// </summary>
    public int VideoCent => DurationSeconds * Prices.VideoPerSecondCent;

    /// <summary>
    /// Arms are checked in order, so a stuck RUNNING submit shows the resubmit message before the
    /// plain RUNNING text.
    /// </summary>
    public string VideoStateText => VideoState switch
    {
        "RUNNING" when VideoSubmitStuck => "上次提交中断，可以重新提交",
        "RUNNING" => "正在提交视频…",
        "SUBMITTED" => "视频已提交，云端正在生成…",
        "RESULT_UNKNOWN" => "结果待确认，继续查询不会重复扣费",
        "SUCCEEDED" => "视频已生成",
        "FAILED" => "视频生成失败",
        _ when HasStoryboardImages => "还没生成视频",
        _ => "先完成剧本和分镜"
    };

    public bool HasVideoTask => !string.IsNullOrWhiteSpace(View?.Video?.TaskId);
    /// <summary>
    /// Counts as stuck when the state is RUNNING, no task id has been recorded and the last update
    /// is more than 300 seconds old. A missing UpdatedAt (0) makes the age huge, so such a step
    /// counts as stuck at once.
    /// </summary>
    public bool VideoSubmitStuck =>
        VideoState == "RUNNING" && !HasVideoTask
        && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (View?.Video?.UpdatedAt ?? 0) > 300;
    public bool IsVideoPolling => NeedsPolling && !VideoSubmitStuck;
    /// <summary>
    /// Empty unless polling and the step has an update time. Example: 125 seconds shows 2 minutes
    /// 05 seconds, with the seconds padded to two digits.
    /// </summary>
    public string VideoWaitText
    {
        get
        {
            if (!NeedsPolling) return "";
            var updatedAt = View?.Video?.UpdatedAt ?? 0;
            if (updatedAt <= 0) return "";
            var seconds = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - updatedAt);
            return $"云端生成中，已等待 {seconds / 60} 分 {seconds % 60:00} 秒…";
        }
    }
    public bool IsBusy => ActiveSession.IsBusy;
    public bool IsIdle => !IsBusy;
    public bool IsIdleAndUnlocked => !IsBusy && !InputsLocked;
    public string BusyText => ActiveSession.BusyText;
    public string StatusText => ActiveSession.StatusText;
    public string ProblemText => ActiveSession.ProblemText;
    public bool HasProblem => ProblemText.Length > 0;
    /// <summary>
    /// Busy text is cleared whenever the flag is turned off. State is always written to the
    /// session; notifications fire only for the active session.
    /// </summary>
    private void SetBusy(ProductVideoSession session, bool value, string busyText = "")
    {
        session.BusyText = value ? busyText : "";
        session.IsBusy = value;
        if (!ReferenceEquals(session, ActiveSession)) return;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(BusyText));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsIdleAndUnlocked));
        RaiseActions();
    }

    private void SetStatus(ProductVideoSession session, string status)
    {
        session.StatusText = status;
        if (ReferenceEquals(session, ActiveSession)) OnPropertyChanged(nameof(StatusText));
    }

    private void SetProblem(ProductVideoSession session, string problem)
    {
        session.ProblemText = problem;
        if (!ReferenceEquals(session, ActiveSession)) return;
        OnPropertyChanged(nameof(ProblemText));
        OnPropertyChanged(nameof(HasProblem));
    }

    /// <summary>
    /// RUNNING is included, so a stuck submit still counts as needing polling, while IsVideoPolling
    /// separates it out for display.
    /// </summary>
    public bool NeedsPolling => VideoState is "SUBMITTED" or "RESULT_UNKNOWN" or "RUNNING";

    /// <summary>分镜正在逐张生成，且没有停滞。</summary>
    public bool NeedsStoryboardPolling => StoryboardState == "RUNNING" && !StoryboardStale;

    /// <summary>分镜正在生成。</summary>
    public bool IsStoryboardRunning => StoryboardState == "RUNNING";

    public string StoryboardStepId => View?.Storyboard?.StepId ?? "";

    /// <summary>标了规划中却 10 分钟没有任何进展，大概率是进程被杀留下的孤儿态。</summary>
    public bool StoryboardStale => StoryboardState == "RUNNING" && View?.Storyboard is { } step
        && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - step.UpdatedAt > 600;

    /// <summary>
    /// Zero unless the storyboard is running; the age is floored at zero in case the server time is
    /// ahead of the local clock.
    /// </summary>
    public long StoryboardIdleSeconds => View?.Storyboard is { State: "RUNNING" } step
        ? Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - step.UpdatedAt) : 0;

    public bool CanGenerateStoryboard => !IsBusy && StoryboardState != "RUNNING";
    /// <summary>分镜规划时的版本已过时（提示词改过），旧图不能当新分镜续上视频</summary>
    public bool StoryboardOutdated =>
        View?.Storyboard is { CurrentPlanVersion: > 0 } step && step.PlanVersion < step.CurrentPlanVersion;
    /// <summary>
    /// Equals the server's plannedCount, or zero while there is no storyboard.
    /// </summary>
    public int PlannedFrameCount => View?.Storyboard?.PlannedCount ?? 0;
    /// <summary>首个未完成步骤，决定底部主按钮。</summary>
    public ProductVideoAction PrimaryAction
    {
        get
        {
            // The first matching check wins. Each earlier condition must stay earlier, or later
            // steps would show before their prerequisites.
            if (!HasProject || Scripts.Count == 0) return ProductVideoAction.GenerateScripts;
            if (!HasSelectedScript) return ProductVideoAction.ChooseScript;
            // After this line, any storyboard still marked RUNNING is stale, so the next three
            // RUNNING checks only handle runs idle for more than 600 seconds.
            if (StoryboardState == "RUNNING" && !StoryboardStale) return ProductVideoAction.StoryboardRunning;
            if (StoryboardOutdated && HasStoryboardImages && StoryboardState == "RUNNING")
                return ProductVideoAction.RegenerateStoryboard;
            if (StoryboardState == "RUNNING" && HasStoryboardImages) return ProductVideoAction.RetryFailedFrames;
            if (StoryboardState == "RUNNING") return ProductVideoAction.GenerateStoryboard;
            if (VideoSubmitStuck) return ProductVideoAction.RetryVideo;
            if (VideoState is "SUBMITTED" or "RESULT_UNKNOWN" or "RUNNING") return ProductVideoAction.Polling;
            if (VideoState == "SUCCEEDED" && !string.IsNullOrWhiteSpace(VideoUrl)) return ProductVideoAction.Download;
            // Video checks come before this, so a finished or in-flight video wins over a canceled
            // storyboard that still has gaps.
            if (StoryboardState == "CANCELED" && HasStoryboardImages && MissingFrameCount > 0) return ProductVideoAction.RetryFailedFrames;
            if (StoryboardOutdated && HasStoryboardImages && HasFrameFailures) return ProductVideoAction.RegenerateStoryboard;
            if (HasStoryboardImages && HasFrameFailures) return ProductVideoAction.RetryFailedFrames;
            if (!HasStoryboardImages)
                return ScriptStale ? ProductVideoAction.RegenerateStoryboard : ProductVideoAction.GenerateStoryboard;
            // This is reached only with images present and no frame failures. Example: storyboard
            // finished, video FAILED gives RetryVideo; video not started gives GenerateVideo.
            if (VideoState == "FAILED") return ProductVideoAction.RetryVideo;
            return ProductVideoAction.GenerateVideo;
        }
    }
    /// <summary>
    /// Amounts are cents divided by 100m with two decimals; for example 350 shows ¥3.50.
    /// GenerateStoryboard can only meet a RUNNING storyboard here when that run is stale, which is
    /// why its text then offers to fill missing frames.
    /// </summary>
    public string PrimaryActionText => PrimaryAction switch
    {
        ProductVideoAction.GenerateScripts => "生成剧本",
        ProductVideoAction.ChooseScript => "先选一个剧本",
        ProductVideoAction.GenerateStoryboard => StoryboardState == "RUNNING" ? "继续生成缺帧"
            : StoryboardCent > 0 ? $"生成分镜 · ¥{StoryboardCent / 100m:0.00}" : "生成分镜",
        ProductVideoAction.RegenerateStoryboard => StoryboardCent > 0 ? $"重新生成分镜 · ¥{StoryboardCent / 100m:0.00}" : "重新生成分镜",
        ProductVideoAction.RetryFailedFrames => StoryboardState is "RUNNING" or "CANCELED"
            ? MissingFrameCountKnown
                ? $"继续生成缺帧 · ¥{RetryFramesCent / 100m:0.00}"
                : "继续生成缺帧"
            : $"补生成失败帧 · ¥{RetryFramesCent / 100m:0.00}",
        ProductVideoAction.GenerateVideo => VideoCent > 0 ? $"生成视频 · ¥{VideoCent / 100m:0.00}" : "生成视频",
        ProductVideoAction.RetryVideo => VideoCent > 0 ? $"重新生成视频 · ¥{VideoCent / 100m:0.00}" : "重新生成视频",
        ProductVideoAction.Polling => "视频生成中…",
        ProductVideoAction.StoryboardRunning => "分镜生成中…",
        ProductVideoAction.Download => "打开输出目录",
        _ => "生成剧本"
    };
    /// <summary>
    /// The choose and polling states show a disabled button. Script selection goes through
    /// ChooseScriptAsync with a card. GenerateVideo also waits until a stale script's storyboard is
    /// redone.
    /// </summary>
    public bool PrimaryEnabled => PrimaryAction switch
    {
        ProductVideoAction.GenerateScripts => !IsBusy && HasInputs,
        ProductVideoAction.ChooseScript => false,
        ProductVideoAction.GenerateStoryboard => !IsBusy,
        ProductVideoAction.RegenerateStoryboard => !IsBusy,
        ProductVideoAction.RetryFailedFrames => !IsBusy,
        ProductVideoAction.GenerateVideo => !IsBusy && !ScriptStale,
        ProductVideoAction.RetryVideo => !IsBusy,
        ProductVideoAction.Polling => false,
        ProductVideoAction.StoryboardRunning => false,
        ProductVideoAction.Download => !IsBusy,
        _ => false
    };
    /// <summary>
    /// For a running storyboard idle over 180 seconds, the hint shows whole minutes, at least 3.
    /// Example: 250 seconds gives 4 minutes.
    /// </summary>
    public string PrimaryHint => PrimaryAction switch
    {
        ProductVideoAction.GenerateScripts
            => HasInputs
                ? "免费生成 3 个剧本，约 30-60 秒。"
                : "先选择 1 张产品图；自定义模特还要人物照片。",
        ProductVideoAction.ChooseScript
            => "三个剧本里选一个再继续（选中收 ¥1.00，同一本不重复收）。",
        ProductVideoAction.GenerateStoryboard
            => StoryboardState == "RUNNING"
                ? "上一轮中断了。继续只补没出图的帧，已成功的帧不会重复收费。"
                : "先免费规划分镜，确认张数和报价后再生成。",
        ProductVideoAction.RegenerateStoryboard
            => StoryboardOutdated
                ? $"分镜提示词更新过（人物一致性修复），旧图补帧修不好；重新生成整组按 {PlannedFrameCount} 张计费。"
                : "剧本已修改，旧分镜作废；重新规划会按新剧本再收一次分镜费。",
        ProductVideoAction.RetryFailedFrames
            => StoryboardState is "RUNNING" or "CANCELED"
                ? MissingFrameCountKnown
                    ? "上一次生成中断了。继续只补没出图的帧，已成功的帧不会重复生成或收费。"
                    : $"上一次生成中断了，还有几张没出图（云端没给出准确张数）。继续按每张 ¥{ImageCent / 100m:0.00} 计费，已成功的帧不会重复收费。"
                : "只补没出图的帧，已成功的帧不会重复生成或收费。",
        ProductVideoAction.GenerateVideo
            => ScriptStale
                ? "剧本改过了，先生成新分镜。"
                : $"{DurationSeconds} 秒 × ¥{Prices.VideoPerSecondCent / 100m:0.00}/秒。",
        ProductVideoAction.RetryVideo
            => VideoSubmitStuck
                ? "上次提交被云端重启打断了，没有建任务也没有扣费；重新提交即可。"
                : "重新提交会按秒再收一次费用。",
        ProductVideoAction.Polling
            => "云端生成中，可以离开这个页面，回来会继续查询。",
        ProductVideoAction.StoryboardRunning
            => StoryboardIdleSeconds > 180
                ? $"已经 {Math.Max(3, StoryboardIdleSeconds / 60)} 分钟没有新帧，可能被中断了；满 10 分钟会变成「继续生成缺帧」。"
                : "云端正在逐张生成分镜，完成后会自动刷新；现在不要再点生成。",
        ProductVideoAction.Download
            => "视频已保存到本地，打开所在文件夹。",
        _ => ""
    };

    /// <summary>底部只显示下一步的预计费用。</summary>
    public string StepCostText => PrimaryAction switch
    {
        ProductVideoAction.GenerateScripts => "本步免费",
        ProductVideoAction.ChooseScript => $"选中剧本 ¥{ScriptChooseCent / 100m:0.00}",
        ProductVideoAction.GenerateStoryboard or ProductVideoAction.RegenerateStoryboard
            => StoryboardState == "RUNNING" ? "只补缺帧，按张计费"
            : StoryboardCent > 0 ? $"本步 ¥{StoryboardCent / 100m:0.00}" : "本步报价待规划",
        ProductVideoAction.GenerateVideo or ProductVideoAction.RetryVideo
            => VideoCent > 0 ? $"本步 ¥{VideoCent / 100m:0.00}" : "本步报价待云端返回",
        ProductVideoAction.RetryFailedFrames => StoryboardState is "RUNNING" or "CANCELED" && !MissingFrameCountKnown
            ? $"按实际张数 ¥{ImageCent / 100m:0.00}/张"
            : $"本步 ¥{RetryFramesCent / 100m:0.00}",
        ProductVideoAction.Polling => "已提交，按实际成片结算",
        ProductVideoAction.StoryboardRunning => "已提交，按张结算",
        ProductVideoAction.Download => "已完成",
        _ => ""
    };

    /// <summary>底部悬浮条的金额和退费提示已经去掉，这里就等同于 StepCostText，保留名字兼容页面绑定。</summary>
    public string FooterCostText => StepCostText;
    /// <summary>
    /// Alias of PrimaryHint, like FooterCostText for StepCostText; RaiseActions notifies both
    /// names.
    /// </summary>
    public string FooterCostHint => PrimaryHint;
    /// <summary>
    /// A product image is always needed, and the custom identity mode also needs an existing photo
    /// file.
    /// </summary>
    private bool HasInputs => HasProductImage && (IdentityMode != "custom" || HasIdentityPhoto);

    /// <summary>进入页面时恢复本地会话，并从云端拉取最新项目。</summary>
    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        // 先把本地输入恢复出来；即使云端项目已经没了，输入也不该丢。
        var localState = NewStore().Load();
        // With no stored record, nothing is restored and the default draft stays as it is.
        if (localState is null) return false;
        // Inputs are applied before the project id is checked, so a record without a project still
        // brings its inputs back.
        ApplyLocalInputs(localState);
        if (string.IsNullOrWhiteSpace(localState.ProjectId)) return false;

        // Captured before the await so a later session switch does not redirect the result to
        // another session.
        var session = ActiveSession;
        try
        {
            // Binding before the fetch means a failed load still records which account it tried;
            // the key is set again once the project loads.
            var client = NewClient(); BindAccount();
            var project = await client.GetProjectAsync(localState.ProjectId, ct);
            // The view is assigned directly rather than through ApplyView, so restoring neither
            // persists again nor replaces the status text.
            session.View = project;
            _boundAccount = CurrentAccountKey();
            SyncFromView(project);
            ProjectCollections(project);
            RaiseAll();
            // A project that already finished gets its video saved locally during restore.
            if (project.Video?.State == "SUCCEEDED" && !string.IsNullOrWhiteSpace(project.Video.VideoUrl))
                await EnsureLocalVideoAsync(ct);
            return true;
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudNotLoggedIn")
        {
            SetProblem(session, ex.Message);
            return false;
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudProductNotFound")
        {
            // 云端确实没有这个项目（数据库重置/切账号）：清掉本地记录，否则下次还会反复尝试。
            NewStore().Clear();
            // The stored record was cleared just above, so later restores do not try the missing
            // project again.
            SetProblem(session, "上次的项目在云端已不存在，已清空本地恢复记录，可以重新开始。");
            return false;
        }
        catch (Exception ex)
        {
            SetProblem(session, "上次的项目暂时读不到：" + ex.Message);
            _log?.Invoke("原创短片恢复失败：" + ex);
            return false;
        }
    }

    /// <summary>云端历史项目列表（创意中心作品管理用）。</summary>
    public async Task<IReadOnlyList<ProductVideoProjectView>> ListProjectsAsync(CancellationToken ct = default)
    {
        // Tombstoned deletions are retried before listing, so projects whose delete now succeeds
        // are gone from the list the cloud returns.
        var store = NewStore();
        var client = NewClient(); BindAccount();
        await PurgeHiddenAsync(client, store, ct);
        var projects = await client.ListProjectsAsync(ct);
        // 删除路由不可用时客户端会写本机墓碑；列表再按墓碑过滤一次。
        var hidden = store.Hidden();
        // Ids still tombstoned, whose cloud delete failed again, are filtered out
        // case-insensitively so deleted projects do not reappear.
        if (hidden.Count == 0) return projects;
        return projects
            .Where(project => !hidden.Any(id => string.Equals(id, project.ProjectId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// 把之前只写了本机墓碑、没在云端删掉的项目补删掉。
    /// 删除成功或云端已无此项目时移除墓碑；连不上则保留墓碑，下次再补删。
    /// </summary>
    private static async Task PurgeHiddenAsync(
        CloudProductVideoClient client, ProductVideoSessionStore store, CancellationToken ct)
    {
        // For each tombstoned id: a successful delete or a not-found answer removes the tombstone;
        // any other failure keeps it for the next listing.
        foreach (var projectId in store.Hidden())
        {
            try
            {
                await client.DeleteProjectAsync(projectId, ct);
                store.Unhide(projectId);
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudProductNotFound")
            {
                store.Unhide(projectId);
            }
            catch (Exception) { /* 不可达：留着墓碑，下次启动再补删 */ }
        }
    }

    /// <summary>
    /// Blank ids are refused. An unknown id gets a new session at the top, and activating it saves
    /// the current inputs and pins it if it sits beyond the rail page.
    /// </summary>
    public async Task<bool> LoadProjectAsync(string projectId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectId)) return false;
        var session = FindSession(projectId);
        if (session is null)
        {
            session = new ProductVideoSession(projectId);
            Sessions.Insert(0, session);
        }
        ActivateSession(session);
        // Returns false without loading when the session is already busy with another step.
        if (session.IsBusy) return false;
        SetBusy(session, true, "正在载入历史项目…");
        SetProblem(session, "");
        try
        {
            EnsureAccount();
            var project = await NewClient().GetProjectAsync(projectId, ct);
            // ApplyView persists the project's inputs and rebinds the account; a finished video is
            // then saved locally too.
            ApplyView(session, project, "已载入项目 " + Short(project.ProjectId) + "。");
            if (project.Video?.State == "SUCCEEDED" && !string.IsNullOrWhiteSpace(project.Video.VideoUrl))
                await EnsureLocalVideoAsync(ct);
            return true;
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudProductNotFound")
        {
            SetProblem(session, "这个项目在云端已不存在。");
            return false;
        }
        catch (Exception ex)
        {
            SetProblem(session, "项目载入失败：" + ex.Message);
            _log?.Invoke("原创短片载入历史项目失败：" + ex);
            return false;
        }
        finally
        {
            SetBusy(session, false);
        }
    }

    public ProductVideoSession? FindSession(string projectId) =>
        Sessions.FirstOrDefault(item => string.Equals(item.ProjectId, projectId, StringComparison.OrdinalIgnoreCase));

    /// <summary>明确删除；成功后才从列表和本地记录移除。</summary>
    public async Task<ProductVideoDeleteResult> DeleteProjectAsync(string projectId, CancellationToken ct = default)
    {
        // Falls back to the active session only for the busy state and messages; the delete itself
        // uses the given id. A running session is refused.
        if (string.IsNullOrWhiteSpace(projectId)) return ProductVideoDeleteResult.Failed;
        var session = FindSession(projectId) ?? ActiveSession;
        if (session.IsRunning) return ProductVideoDeleteResult.Failed;
        SetBusy(session, true, "正在删除项目…");
        SetProblem(session, "");
        try
        {
            EnsureAccount();
            try
            {
                await NewClient().DeleteProjectAsync(projectId, ct);
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudProductNotFound")
            {
                // 云端已无此项目，但接口确实存在；仍移除本地记录保证「它已从列表消失」。
            }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudProductEndpointMissing")
            {
                // 网关还没上线删除路由：降级为「本地移除 + 本机墓碑」，创意中心的列表会
                // 按墓碑过滤，之后连上支持删除的云端会补删。不能只删本地，否则刷新即复活。
                ForgetProject(projectId);
                // With no delete route, the project is removed locally and tombstoned, and the
                // result reports a local-only removal.
                _log?.Invoke("原创短片删除降级为本地移除：" + ex.Message);
                return ProductVideoDeleteResult.LocalOnly;
            }
            // ForgetProject writes a tombstone, so the Unhide call after it is needed once the
            // cloud delete succeeded or the project was already gone; without it the next listing
            // would try to delete it again.
            ForgetProject(projectId);
            // 云端已删除，不需要留墓碑
            NewStore().Unhide(projectId);
            return ProductVideoDeleteResult.Deleted;
        }
        catch (Exception ex)
        {
            SetProblem(session, "删除失败：" + ex.Message);
            _log?.Invoke("原创短片删除项目失败：" + ex);
            return ProductVideoDeleteResult.Failed;
        }
        finally
        {
            SetBusy(session, false);
        }
    }

    /// <summary>
    /// 从列表和本地记录里移除项目（不碰云端），并写本机墓碑，之后能补删时再删云端。
    /// </summary>
    private void ForgetProject(string projectId)
    {
        // Removes the stored record and adds a tombstone. If the removed session was active, a
        // fallback is activated before the rail is rebuilt, and the status lands on the new active
        // session.
        var store = NewStore();
        store.Forget(projectId);
        store.Hide(projectId);
        var session = FindSession(projectId);
        if (session is not null) Sessions.Remove(session);
        if (session is not null && ReferenceEquals(session, ActiveSession)) ActivateFallback();
        RebuildRail();
        SetStatus(ActiveSession, "项目已删除，已选输入保留。");
    }

    /// <summary>删除本地草稿，但不碰云端。成功返回 true。</summary>
    public bool RemoveDraftSession(ProductVideoSession session)
    {
        // Only project-less sessions that are not running can be removed. The store and cloud are
        // not touched, since drafts are kept only in memory.
        if (session is null || session.HasProject || session.IsRunning) return false;
        var removingActive = ReferenceEquals(session, ActiveSession);
        Sessions.Remove(session);
        if (removingActive) ActivateFallback();
        RebuildRail();
        if (removingActive) SetStatus(ActiveSession, "草稿已删除。");
        return true;
    }

    /// <summary>
    /// Picks the first remaining session, or a new empty draft when the list is empty, and loads
    /// its inputs and view the same way ActivateSession does, but without saving the removed
    /// session.
    /// </summary>
    private void ActivateFallback()
    {
        var store = NewStore();
        var fallback = Sessions.FirstOrDefault() ?? new ProductVideoSession("");
        if (!Sessions.Contains(fallback))
            Sessions.Add(fallback);
        ActiveSession = fallback;
        ApplyLocalInputs(fallback.LocalState ?? store.Load(fallback.ProjectId));
        var view = fallback.View;
        if (view is not null) { SyncFromView(view); ProjectCollections(view); }
        else { Scripts.Clear(); ShotLines.Clear(); PlannedCaptions.Clear(); Images.Clear(); StoryboardSlots.Clear(); }
        RaiseAll();
    }

    private void ApplyLocalInputs(ProductVideoSessionState? state)
    {
        ProductImages.Clear();
        if (state is not null)
        {
            // Older records with only a single ProductImage are read through that field when the
            // list is empty. Paths whose files no longer exist are dropped.
            foreach (var path in state.ProductImages.Count > 0 ? state.ProductImages : new List<string> { state.ProductImage })
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) ProductImages.Add(path);
            }
        }
        RaiseProductImages();
        MaterialPaths.Clear();
        // Materials are restored as saved, without the existence check used for product images.
        foreach (var path in state?.Materials ?? []) MaterialPaths.Add(path);
        RaiseMaterialChanged();
        Theme = state?.Theme ?? "";
        Scene = state?.Scene ?? "";
        if (state is not null)
        {
            // A saved duration not in the table keeps the current index.
            var index = Array.IndexOf(ProductVideoScriptRules.Durations, state.Duration);
            if (index >= 0) DurationIndex = index;
        }
        // Identity mode is set before the photo, first-frame and face fields, because its setter
        // resets the face and first-frame flags.
        IdentityModeIndex = state?.IdentityMode switch { "custom" => 1, "none" => 2, _ => 0 };
        // An unknown or missing style key leaves the style unchanged.
        var styleIndex = Array.IndexOf(ScriptStyleKeys, state?.ScriptStyle ?? "");
        if (styleIndex >= 0) ScriptStyleIndex = styleIndex;
        // The ScriptStyleIndex setter can change the video mode, so this assignment must follow it
        // to end with the saved mode; unknown modes map to real.
        VideoModeIndex = state?.VideoMode switch { "brand" => 1, "demo" => 2, _ => 0 };
        IdentityPhotoPath = state?.IdentityPhoto;
        // Applied after product images and identity mode so CanUseFirstFrame reflects the restored
        // inputs.
        UseFirstFrame = state?.UseFirstFrame == true && CanUseFirstFrame;
        FirstFrameFaceIndex = state?.FirstFrameFace == "identity" ? 1 : 0;
        // The face choice falls back to look when the restored identity or photo does not allow
        // choosing.
        if (!CanChooseFirstFrameFace) FirstFrameFaceIndex = 0;
        ReferenceVideoPath = state?.ReferenceVideo;
        // The reference path is restored first so HasReferenceVideo can gate replication.
        ReplicateReference = state?.ReplicateReference == true && HasReferenceVideo;
    }

    /// <summary>终止当前分镜。已出的帧保留。</summary>
    public async Task CancelStoryboardAsync(CancellationToken ct = default)
    {
        // Does nothing while busy or when there is no storyboard step; the step is captured before
        // RunAsync so its id is the one shown when cancel was requested.
        var session = ActiveSession;
        if (session.IsBusy || View?.Storyboard is not { } step) return;
        await RunAsync("正在终止分镜生成…", async (client, projectId) =>
        {
            var view = await client.CancelStoryboardAsync(projectId, step.StepId, ct);
            ApplyView(session, view, "已终止生成，已出的帧保留。");
        }, ct);
    }

    public async Task GenerateScriptsAsync(CancellationToken ct = default)
    {
        var session = ActiveSession;
        // Every input is captured before the first await. The work keeps running if the user
        // switches projects, and reading the properties later would pick up another session's
        // inputs.
        var productImages = ProductImages.ToList();
        var materials = MaterialPaths.ToList();
        var duration = DurationSeconds;
        var theme = Theme;
        var scene = Scene;
        var identityMode = IdentityMode;
        // The photo is sent only in custom mode, and the reference video only if its file exists.
        var identityPhoto = IsCustomIdentity ? IdentityPhotoPath : null;
        var referenceVideo = HasReferenceVideo ? ReferenceVideoPath : null;
        var replicateReference = ReplicateReference && HasReferenceVideo;
        var background = BackgroundPath;
        var scriptStyle = ScriptStyleKey;
        var videoMode = VideoModeKey;
        var useFirstFrame = UseFirstFrame && CanUseFirstFrame;
        // The face source falls back to look unless the first frame is on and face choice is
        // allowed.
        var firstFrameFace = useFirstFrame && CanChooseFirstFrameFace ? FirstFrameFaceKey : "look";
        var resolution = VideoResolution;
        await RunAsync("正在生成 3 个剧本（约 30-60 秒）…", async (client, projectId) =>
        {
            // A draft has an empty project id, so the project is created first and its id then
            // replaces the one RunAsync passed in.
            if (!session.HasProject)
            {
                var created = await client.CreateProjectAsync(productImages, materials, duration, theme, scene, identityMode: identityMode, identityPhoto: identityPhoto, referenceVideo: referenceVideo, replicateReference: replicateReference, ct: ct, background: background, scriptStyle: scriptStyle, videoMode: videoMode, useFirstFrame: useFirstFrame, firstFrameFace: firstFrameFace, resolution: resolution);
                ApplyView(session, created, "项目已创建。");
                projectId = created.ProjectId;
            }
            // Scripts are generated for the existing or newly created project.
            var view = await client.GenerateScriptsAsync(projectId, ct);
            ApplyView(session, view, "3 个剧本已生成，选中一个继续。");
            // ApplyView clears the problem text, so a failed script step is reported after it.
            if (view.Scripts?.State == "FAILED")
                SetProblem(session, string.IsNullOrWhiteSpace(view.Scripts.Error)
                    ? "剧本生成失败，请重试。" : view.Scripts.Error);
        }, ct);
    }

    public async Task ChooseScriptAsync(ProductVideoScriptCard card, CancellationToken ct = default)
    {
        var session = ActiveSession;
        // Needs a project with a scripts step; the step id is taken before RunAsync marks the
        // session busy.
        if (!session.HasProject || string.IsNullOrWhiteSpace(session.View?.Scripts?.StepId)) return;
        var stepId = session.View!.Scripts!.StepId!;
        await RunAsync("正在保存选中的剧本…", async (client, projectId) =>
        {
            var view = await client.ChooseScriptAsync(projectId, stepId, card.Script.ScriptId, ct);
            ApplyView(session, view, $"已选中「{card.Title}」。下一步生成分镜。");
        }, ct);
    }

    /// <summary>保存人工修改的剧本。</summary>
    public async Task SaveEditAsync(ProductVideoScriptEdit edit, CancellationToken ct = default)
    {
        // Same guard as ChooseScriptAsync. The returned view can mark the script stale, which
        // switches PrimaryAction to regenerating the storyboard.
        var session = ActiveSession;
        if (!session.HasProject || string.IsNullOrWhiteSpace(session.View?.Scripts?.StepId)) return;
        var stepId = session.View!.Scripts!.StepId!;
        await RunAsync("正在保存剧本修改…", async (client, projectId) =>
        {
            var view = await client.EditScriptAsync(projectId, stepId, edit, ct);
            ApplyView(session, view, "剧本已保存。原有分镜会按新剧本重新生成。");
        }, ct);
    }

    /// <summary>免费预览分镜方案（图数/报价/文字卡脚本）。取消不阻断主界面。</summary>
    public async Task<ProductVideoProjectView?> PreviewStoryboardAsync(CancellationToken ct = default)
    {
        // Returns null when RunAsync skips the call (busy, queue canceled) or the preview fails.
        var session = ActiveSession;
        ProductVideoProjectView? result = null;
        await RunAsync("正在规划分镜（免费）…", async (client, projectId) =>
        {
            result = await client.PreviewStoryboardAsync(projectId, ct);
            ApplyView(session, result, "分镜已规划，确认后再生成。");
        }, ct);
        return result;
    }

    public async Task GenerateStoryboardAsync(CancellationToken ct = default)
    {
        var session = ActiveSession;
        // Refuses to start while the storyboard is being polled or the session is busy. This
        // method does not use RunAsync, because it polls progress while the submit call is open.
        if (session.NeedsStoryboardPolling || session.IsBusy) return;
        if (!await AcquireWorkSlotAsync(session, ct)) return;
        SetBusy(session, true, "正在生成分镜，可能需要几分钟…");
        SetProblem(session, "");
        try
        {
            EnsureAccount();
            var client = NewClient();
            var projectId = session.ProjectId;
            // 提交期间每 5 秒查一次进度，界面上能看到逐张出图。
            var submit = RetryGatewayAsync(() => client.GenerateStoryboardAsync(projectId, ct), ct);
            while (!submit.IsCompleted)
            {
                // Waits at most 5 seconds per round. Once the submit finishes the loop ends,
                // otherwise the project is fetched and its progress applied. A canceled token ends
                // the delay, and the progress fetch then throws, which leaves through the outer
                // cancel handler.
                var completedInTime = await Task.WhenAny(submit, Task.Delay(TimeSpan.FromSeconds(5), ct)) == submit;
                if (completedInTime) break;
                try
                {
                    var progress = await client.GetProjectAsync(projectId, ct);
                    // Progress goes through ApplyView, so for a session no longer active it only
                    // updates that session and re-sorts.
                    ApplyView(session, progress,
                        $"分镜生成中，已出 {progress.Storyboard?.Images?.Count ?? 0} / {progress.Storyboard?.PlannedCount ?? 0} 张…");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log?.Invoke("分镜进度刷新失败：" + ex.Message);
                }
            }
            // Awaiting the finished submit rethrows its error, if any, into the catch blocks
            // below.
            var view = await submit;
            ApplyView(session, view, "分镜已生成，可以继续生成视频。");
            // Reported after ApplyView, which clears the problem text.
            if (view.Storyboard?.State == "FAILED")
                SetProblem(session, string.IsNullOrWhiteSpace(view.Storyboard.Error)
                    ? "分镜生成失败，请重试。" : view.Storyboard.Error);
        }
        catch (OperationCanceledException)
        {
            SetStatus(session, "操作已取消。");
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudNotLoggedIn")
        {
            SetProblem(session, ex.Message);
        }
        catch (Exception ex)
        {
            SetProblem(session, ex.Message);
            _log?.Invoke("原创短片生成分镜失败：" + ex);
        }
        finally
        {
            // The slot was taken before the try, so releasing it here matches exactly one acquire.
            SetBusy(session, false);
            ReleaseWorkSlot();
        }
    }

    /// <summary>重生成单张分镜图</summary>
    public async Task RegenerateImageAsync(int index, string? hint = null, CancellationToken ct = default)
    {
        // The index is zero-based and shown one-based in messages. Nothing happens without a
        // storyboard step.
        var session = ActiveSession;
        if (string.IsNullOrWhiteSpace(session.View?.Storyboard?.StepId)) return;
        var stepId = session.View!.Storyboard!.StepId!;
        await RunAsync($"正在重新生成第 {index + 1} 张…", async (client, projectId) =>
        {
            var view = await client.RegenerateImageAsync(projectId, stepId, index, hint, ct);
            ApplyView(session, view, $"第 {index + 1} 张已重新生成。");
        }, ct);
    }

    /// <summary>删除单张分镜图（不退费）。</summary>
    public async Task DeleteImageAsync(int index, CancellationToken ct = default)
    {
        // Same guard and indexing as RegenerateImageAsync; the returned view drives the new slot
        // layout.
        var session = ActiveSession;
        if (string.IsNullOrWhiteSpace(session.View?.Storyboard?.StepId)) return;
        var stepId = session.View!.Storyboard!.StepId!;
        await RunAsync($"正在删除第 {index + 1} 张…", async (client, projectId) =>
        {
            var view = await client.DeleteImageAsync(projectId, stepId, index, ct);
            ApplyView(session, view, $"第 {index + 1} 张已删除。删除不退费。");
        }, ct);
    }

    public async Task SubmitVideoAsync(CancellationToken ct = default)
    {
        var session = ActiveSession;
        if (!session.HasProject) return;
        // Duration is read now, while this session is active; it may come from the view or the
        // local index.
        var duration = DurationSeconds;
        await RunAsync("正在提交视频…", async (client, projectId) =>
        {
            // Image ids come from the storyboard with empty ids left out; the list is null when
            // there is no storyboard.
            var imageIds = session.View?.Storyboard?.Images?.Select(image => image.ImageId).Where(id => id.Length > 0).ToList();
            var stepId = session.View?.Storyboard?.StepId;
            var view = await RetryGatewayAsync(() => client.SubmitVideoAsync(projectId, duration, imageIds, stepId, ct), ct);
            // The status and problem text both follow the returned video state; the problem is set
            // after ApplyView clears it.
            ApplyView(session, view, view.Video?.State == "FAILED" ? "视频提交失败。" : "视频已提交，正在生成。");
            if (view.Video?.State == "FAILED")
                SetProblem(session, string.IsNullOrWhiteSpace(view.Video.Error)
                    ? "视频提交失败，请稍后重试。" : view.Video.Error);
        }, ct);
    }

    public Task PollVideoAsync(CancellationToken ct = default) => PollVideoAsync(ActiveSession, ct);

    public async Task PollVideoAsync(ProductVideoSession session, CancellationToken ct = default)
    {
        if (!session.HasProject || string.IsNullOrWhiteSpace(session.View?.Video?.StepId)) return;
        try
        {
            // Needs a video step id. ApplyVideo refreshes only the video-related and action
            // properties.
            var view = await NewClient().PollVideoAsync(session.ProjectId, session.View!.Video!.StepId!, ct);
            ApplyVideo(session, view);
            if (view.Video?.State == "SUCCEEDED")
            {
                SetStatus(session, "视频已生成，正在保存到本地…");
                // The local save runs only for the active session, because EnsureLocalVideoAsync
                // reads ActiveSession and View. A background session gets the save-failed status,
                // and the video can still be downloaded later.
                var local = ReferenceEquals(session, ActiveSession) ? await EnsureLocalVideoAsync(ct) : null;
                SetStatus(session, string.IsNullOrWhiteSpace(local) ? "视频已生成；保存到本地失败，可稍后点「下载」重试。" : "视频已生成，已保存到本地。");
            }
            if (view.Video?.State == "FAILED")
                SetProblem(session, string.IsNullOrWhiteSpace(view.Video.Error) ? "视频生成失败。" : view.Video.Error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetProblem(session, "查询暂时失败，稍后自动重试：" + ex.Message);
            _log?.Invoke("原创短片轮询失败：" + ex);
        }
    }

    public async Task<long> DownloadAsync(string destination, CancellationToken ct = default)
    {
        var session = ActiveSession;
        var url = View?.Video?.VideoUrl ?? "";
        // Throws when no video URL exists; callers must handle this before busy state is set.
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("视频还没生成。");
        SetBusy(session, true, "正在下载成片…");
        try
        {
            long bytes;
            var cached = session.LocalVideoPath;
            // The saved copy is reused only when it came from the same URL; otherwise the file is
            // downloaded again. Failures reach the caller, and the finally block clears busy.
            if (!string.IsNullOrWhiteSpace(cached) && File.Exists(cached) && string.Equals(session.LocalVideoSourceUrl, url, StringComparison.Ordinal))
            {
                File.Copy(cached, destination, overwrite: true);
                bytes = new FileInfo(destination).Length;
            }
            else
            {
                bytes = await NewClient().DownloadMediaAsync(url, destination, ct);
            }
            SetStatus(session, "成片已保存：" + Path.GetFileName(destination));
            return bytes;
        }
        finally
        {
            SetBusy(session, false);
        }
    }

    /// <summary>分镜图的本地副本：云端地址需要登录态，下载一次后从数据目录读取。</summary>
    public async Task<Stream> LoadAuthenticatedImageStreamAsync(ProductVideoStoryboardSlot slot, CancellationToken ct = default)
    {
        // The cache name is the hex SHA-256 of the URL, so the same URL always maps to the same
        // file. An existing file is reused without checking it again, and the caller owns and must
        // dispose the returned stream.
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(slot.Url)));
        var path = Path.Combine(_dataRoot, "product-video-frames", name + ".img");
        if (!File.Exists(path)) await NewClient().DownloadMediaAsync(slot.Url, path, ct);
        return File.OpenRead(path);
    }

    /// <summary>把成片落盘到输出目录下的项目文件夹，失败不阻断主流程。</summary>
    public async Task<string?> EnsureLocalVideoAsync(CancellationToken ct = default)
    {
        // Works on the active session only. Returns the existing path when its file exists and
        // came from the current URL.
        var session = ActiveSession;
        var existing = session.LocalVideoPath;
        var url = View?.Video?.VideoUrl ?? "";
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!string.IsNullOrWhiteSpace(existing) && File.Exists(existing)
            && string.Equals(session.LocalVideoSourceUrl, url, StringComparison.Ordinal)) return existing;
        try
        {
            var projectId = session.ProjectId;
            var title = View?.Title ?? "";
            // The folder name joins the cleaned title and the first eight characters of the id.
            // Example: title "My Ad", id "0123456789ab" gives "My Ad_01234567".
            var shortId = projectId.Length <= 8 ? projectId : projectId[..8];
            var folder = Path.Combine(_outputDirectory(), "原创短片", $"{SafeName(title)}_{shortId}");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "video.mp4");
            // Downloads again when the file is missing, empty, or came from a different URL; a
            // file already there is overwritten.
            if (!File.Exists(path) || new FileInfo(path).Length <= 0 || !string.Equals(session.LocalVideoSourceUrl, url, StringComparison.Ordinal))
                await NewClient().DownloadMediaAsync(url, path, ct);
            // Failures are logged and return null so callers continue without a local copy.
            SetLocalVideoPath(session, path);
            session.LocalVideoSourceUrl = url;
            return path;
        }
        catch (Exception ex)
        {
            _log?.Invoke("原创短片成片落盘失败：" + ex.Message);
            return null;
        }
    }

    private static string SafeName(string value)
    {
        // Each character invalid in a file name becomes an underscore; the result is trimmed and
        // cut to 40 characters, and empty names fall back to a fixed folder name.
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((value ?? "").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "原创短片" : clean[..Math.Min(40, clean.Length)];
    }

    public Task RefreshAsync(CancellationToken ct = default) => RefreshAsync(ActiveSession, ct);

    public async Task RefreshAsync(ProductVideoSession session, CancellationToken ct = default)
    {
        // Skips drafts and busy sessions, so a refresh does not replace a view an in-flight step
        // is about to write.
        if (!session.HasProject || session.IsBusy) return;
        try
        {
            var view = await NewClient().GetProjectAsync(session.ProjectId, ct);
            // The current status text is passed back in, so a background refresh keeps the message
            // the user last saw.
            ApplyView(session, view, session.StatusText);
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudNotLoggedIn")
        {
            SetProblem(session, ex.Message);
        }
        catch (Exception ex)
        {
            SetProblem(session, "刷新失败：" + ex.Message);
            _log?.Invoke("原创短片刷新失败：" + ex);
        }
    }

    public void ResetProject()
    {
        // Clears only the active session's project link and view; its inputs stay, and it remains
        // in Sessions as a draft.
        var session = ActiveSession;
        session.View = null;
        session.StatusText = "";
        session.ProblemText = "";
        // Unbinding the account lets the next EnsureAccount pass even if the endpoint changed in
        // the meantime.
        _boundAccount = null;
        Scripts.Clear(); ShotLines.Clear(); PlannedCaptions.Clear(); Images.Clear(); StoryboardSlots.Clear();
        DurationIndex = 1;
        // The private setter clears the path on the active session and notifies the video
        // bindings.
        LocalVideoPath = null;
        // The stored restore record is cleared too, so the next RestoreAsync does not reopen this
        // project.
        NewStore().Clear();
        SetProblem(session, "");
        SetStatus(session, "已清空当前项目，修改输入后可以重新生成。");
        RaiseAll();
    }

    public void AddMaterials(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Same rules as product images, but capped at two materials.
            if (MaterialPaths.Count >= 2) break;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            if (MaterialPaths.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))) continue;
            MaterialPaths.Add(path);
        }
        RaiseMaterialChanged();
        RaiseActions();
    }

    public void RemoveMaterial(string path)
    {
        MaterialPaths.Remove(path);
        RaiseMaterialChanged();
        RaiseActions();
    }

    public void ClearMaterials()
    {
        MaterialPaths.Clear();
        RaiseMaterialChanged();
        RaiseActions();
    }

    private async Task RunAsync(
        string busyText,
        Func<CloudProductVideoClient, string, Task> action,
        CancellationToken ct)
    {
        // The session is captured once, so the busy flag, slot and results stay with it even if
        // the user switches projects while the action runs.
        var session = ActiveSession;
        // 锁的是"这条项目"的状态机，不是整个页面——别的项目照样能提交自己的下一步。
        if (session.IsBusy) return;
        // Waiting for a slot can be canceled, in which case nothing runs and the busy flag is
        // already cleared.
        if (!await AcquireWorkSlotAsync(session, ct)) return;
        SetBusy(session, true, busyText);
        SetProblem(session, "");
        try
        {
            // Throws if the account changed since the last load; the generic handler below turns
            // that into problem text.
            EnsureAccount();
            // The project id is read when the action starts; it is empty for a draft, which
            // GenerateScriptsAsync replaces after creating the project.
            await action(NewClient(), session.ProjectId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows a status message rather than a problem; a login error shows its
            // message without logging, and other errors are logged.
            SetStatus(session, "操作已取消。");
        }
        catch (VideoStudioException ex) when (ex.ErrorCode == "CloudNotLoggedIn")
        {
            SetProblem(session, ex.Message);
        }
        catch (Exception ex)
        {
            SetProblem(session, ex.Message);
            _log?.Invoke("原创短片操作失败：" + ex);
        }
        finally
        {
            SetBusy(session, false);
            ReleaseWorkSlot();
        }
    }

    private async Task<bool> AcquireWorkSlotAsync(ProductVideoSession session, CancellationToken ct)
    {
        // A free slot is taken without waiting. Otherwise the session is marked busy with a queue
        // message, which also blocks a second action on the same session until it gets a slot.
        if (_workSlots.Wait(0)) return true;
        SetBusy(session, true, $"前面还有 {MaxConcurrentProjects} 个项目在跑，已排队…");
        try
        {
            await _workSlots.WaitAsync(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            // On cancel the queue message is cleared and false tells the caller to skip both the
            // work and the release.
            SetBusy(session, false, "");
            return false;
        }
    }

    private void ReleaseWorkSlot()
    {
        // A surplus release is absorbed so cleanup in a finally block does not throw.
        try { _workSlots.Release(); }
        catch (SemaphoreFullException) { /* 保护性释放，未出现则不阻断 */ }
    }

    /// <summary>
    /// Three slots shared by all sessions of this view model, so at most three cloud operations run
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _workSlots = new(MaxConcurrentProjects, MaxConcurrentProjects);

    private void ApplyView(ProductVideoSession session, ProductVideoProjectView view, string status)
    {
        // The view and status are stored on the session whatever session is active. A background
        // session is only re-sorted, because its running flag or UpdatedAt may have moved it.
        session.View = view;
        session.StatusText = status;
        session.ProblemText = "";
        if (!ReferenceEquals(session, ActiveSession))
        {
            SortSessions();
            return;
        }
        // For the active session the account is rebound, inputs and collections follow the view,
        // inputs are saved, and every bound property is raised.
        _boundAccount = CurrentAccountKey();
        SyncFromView(view);
        ProjectCollections(view);
        SetProblem(session, "");
        SetStatus(session, status);
        Persist();
        RaiseAll();
    }

    private void SyncFromView(ProductVideoProjectView view)
    {
        // The index field is written directly, without notification; callers raise everything
        // afterwards. A duration missing from the table keeps the current index.
        if (view.DurationSeconds > 0)
        {
            var index = Array.IndexOf(ProductVideoScriptRules.Durations, view.DurationSeconds);
            _durationIndex = index >= 0 ? index : _durationIndex;
        }
        // Identity mode goes first, so its setter's resets run before the first-frame fields are
        // applied below.
        IdentityModeIndex = view.IdentityMode switch { "custom" => 1, "none" => 2, _ => 0 };
        // A blank style keeps the current one; others are trimmed and lower-cased before lookup,
        // and unknown keys are ignored.
        var key = string.IsNullOrWhiteSpace(view.ScriptStyle)
            ? ScriptStyleKey
            : view.ScriptStyle.Trim().ToLowerInvariant();
        var styleIndex = Array.IndexOf(ScriptStyleKeys, key);
        if (styleIndex >= 0) ScriptStyleIndex = styleIndex;
        var mode = (view.VideoMode ?? "").Trim().ToLowerInvariant();
        // Brand mode is allowed only with brand style. Example: style "creator" with mode "brand"
        // becomes real.
        if (key != "brand" && mode == "brand") mode = "real";
        // 纯产品演示只用于不出现人物的项目。
        if (mode == "demo" && view.IdentityMode != "none")
            mode = "real";
        // Demo is kept only for projects without people; this runs after ScriptStyleIndex, whose
        // setter may have changed the mode, so the view's mode wins.
        VideoModeIndex = mode switch { "brand" => 1, "demo" => 2, _ => 0 };
        // The first frame is turned on only when local product images exist.
        UseFirstFrame = view.UseFirstFrame && ProductImages.Count > 0;
        FirstFrameFaceIndex = view.FirstFrameFace == "identity" ? 1 : 0;
        if (!CanChooseFirstFrameFace) FirstFrameFaceIndex = 0;
    }

    private void ProjectCollections(ProductVideoProjectView view)
    {
        // Script cards are rebuilt, each marked selected when its id matches the view's selected
        // script.
        Scripts.Clear();
        foreach (var script in view.Scripts?.Scripts ?? [])
            Scripts.Add(new ProductVideoScriptCard(script,
                script.ScriptId == view.SelectedScript?.ScriptId));

        ShotLines.Clear();
        var selected = view.SelectedScript;
        if (selected is not null)
            foreach (var shot in selected.Shots)
                ShotLines.Add($"第 {shot.Index} 镜 · {shot.Seconds} 秒 · {shot.VisualCn}｜{shot.CameraCn}｜台词：{shot.SpeakerCn}「{shot.DialogueCn}」");

        PlannedCaptions.Clear();
        foreach (var item in view.Storyboard?.Planned ?? [])
            PlannedCaptions.Add(item.CaptionCn);

        // Images are ordered by index, so the list and slot lookup below do not depend on arrival
        // order.
        Images.Clear();
        foreach (var image in (view.Storyboard?.Images ?? []).OrderBy(image => image.Index))
            Images.Add(image);

        // 固定槽位：顺序一律按 index 排，分镜没出图就是空槽，
        // 禁止「结果先到的先显示」——否则第 5 张先出但会挤到第 1 格，用户会以为顺序乱了。
        // 总槽数优先用服务器告知的 plannedCount：生成中也保持槽位编号稳定。
        StoryboardSlots.Clear();
        // If two images share an index, the later one in index order wins the slot.
        var byIndex = new Dictionary<int, ProductVideoImage>();
        foreach (var image in Images) byIndex[image.Index] = image;
        var planned = view.Storyboard?.Planned ?? [];
        var running = view.Storyboard?.State == "RUNNING";
        // Total slots are the larger of the server's plannedCount and either the highest image
        // index plus one or the planned caption count. Example: plannedCount 6 with images at 0, 1
        // and 4 gives six slots with 2, 3 and 5 empty.
        var total = Math.Max(view.Storyboard?.PlannedCount ?? 0,
            Images.Count == 0 ? planned.Count : Images.Max(image => image.Index) + 1);
        for (var index = 0; index < total; index++)
        {
            byIndex.TryGetValue(index, out var image);
            // The caption comes from the image, then the planned caption at that index, then a
            // numbered default.
            var caption = image?.CaptionCn is { Length: > 0 } c ? c
                : index < planned.Count ? planned[index].CaptionCn
                : $"第 {index + 1} 张";
            StoryboardSlots.Add(new ProductVideoStoryboardSlot(index, caption, image, running));
        }
    }

    private void ApplyVideo(ProductVideoSession session, ProductVideoProjectView view)
    {
        // Updates only the session's view and problem. For the active session only video and
        // action properties are raised; no persistence and no collection rebuild.
        session.View = view;
        session.ProblemText = "";
        if (!ReferenceEquals(session, ActiveSession)) return;
        SetProblem(session, "");
        RaiseVideo();
        RaiseActions();
    }

    /// <summary>
    /// Reads the active session's id and the current input properties. Duration uses
    /// DurationSeconds, so a project's own duration is saved. Background and resolution are not
    /// part of the snapshot.
    /// </summary>
    private ProductVideoSessionState SnapshotInputs() => new()
    {
        ProjectId = ActiveSession.ProjectId,
        ProductImage = ProductImages.FirstOrDefault() ?? "",
        ProductImages = ProductImages.ToList(),
        Materials = MaterialPaths.ToList(),
        Theme = Theme,
        Scene = Scene,
        Duration = DurationSeconds,
        IdentityMode = IdentityMode,
        ScriptStyle = ScriptStyleKey,
        VideoMode = VideoModeKey,
        UseFirstFrame = UseFirstFrame,
        FirstFrameFace = FirstFrameFaceKey,
        IdentityPhoto = IdentityPhotoPath,
        ReferenceVideo = ReferenceVideoPath,
        ReplicateReference = ReplicateReference,
    };

    private void Persist()
    {
        var state = SnapshotInputs();
        ActiveSession.LocalState = state;
        // The in-memory snapshot is always kept, but the store is written only for a session with
        // a cloud project; drafts live in memory only.
        if (!HasProject) return;
        // Only file-system errors are caught and logged; anything else propagates to the caller.
        try { NewStore().Save(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("原创短片会话保存失败：" + ex.Message);
        }
    }

    private static async Task<T> RetryGatewayAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // Up to three attempts on gateway-busy errors: waits 2 seconds after the first failure and
        // 4 after the second, then the third failure propagates. The waits honour cancellation,
        // and other errors are not retried.
        for (var attempt = 0; ; attempt++)
        {
            try { return await action(); }
            catch (VideoStudioException ex) when (ex.ErrorCode == "CloudGatewayBusy" && attempt < 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(2 + attempt * 2), ct);
            }
        }
    }

    private CloudProductVideoClient NewClient()
    {
        // A new client per call picks up the current base address and token.
        var endpoint = _endpoint();
        return new CloudProductVideoClient(_http, endpoint.ApiBase, endpoint.Token);
    }

    private ProductVideoSessionStore NewStore()
    {
        // The store is built with the current base address and token on each call, so it follows
        // account changes the same way clients do.
        var endpoint = _endpoint();
        return new ProductVideoSessionStore(_dataRoot, endpoint.ApiBase, endpoint.Token);
    }

    private string CurrentAccountKey()
    {
        // A trailing slash is trimmed, so a base with or without one produces the same key.
        var endpoint = _endpoint();
        return endpoint.ApiBase.TrimEnd('/') + "|" + endpoint.Token;
    }

    /// <summary>
    /// Records the account that the session's views belong to.
    /// </summary>
    private void BindAccount() => _boundAccount = CurrentAccountKey();

    private void EnsureAccount()
    {
        // A null binding, before any load or after ResetProject, lets the call through.
        if (_boundAccount is not null && _boundAccount != CurrentAccountKey())
            throw new InvalidOperationException("账号已切换，请重新进入原创短片。");
    }
    private string? _boundAccount;

    /// <summary>命令可用性依赖素材数量；素材变化时把按钮状态一并推送。</summary>
    private void RaiseMaterialChanged()
    {
        // HasInputs is private, but its name is still raised along with the summary and the action
        // properties that depend on the material count.
        OnPropertyChanged(nameof(MaterialSummary));
        OnPropertyChanged(nameof(HasInputs));
        RaiseActions();
    }

    private void RaiseProductImages()
    {
        OnPropertyChanged(nameof(HasProductImage));
        OnPropertyChanged(nameof(CanAddProductImage));
        OnPropertyChanged(nameof(ProductImageCountText));
        OnPropertyChanged(nameof(HasInputs));
        OnPropertyChanged(nameof(CanUseFirstFrame));
        // When the last image is removed, the first frame is turned off through the field, and
        // only UseFirstFrame and its description are raised before the action refresh.
        if (ProductImages.Count == 0 && _useFirstFrame)
        {
            _useFirstFrame = false;
            OnPropertyChanged(nameof(UseFirstFrame));
            OnPropertyChanged(nameof(FirstFrameFaceDescription));
        }
        RaiseActions();
    }

    private void RaiseVideo()
    {
        // Only the video- and polling-related names, for ApplyVideo, which does not rebuild the
        // collections.
        foreach (var name in new[] { nameof(VideoState), nameof(VideoUrl), nameof(VideoError), nameof(VideoStateText), nameof(VideoCent), nameof(LocalVideoPath), nameof(CurrentLocalVideoPath), nameof(HasLocalVideo), nameof(LocalVideoCaption), nameof(StoryboardCountText), nameof(NeedsPolling), nameof(IsVideoPolling), nameof(VideoWaitText), nameof(HasVideoTask), nameof(VideoSubmitStuck) })
            OnPropertyChanged(name);
    }

    private void RaiseActions()
    {
        // Every name derived from PrimaryAction, raised together because they all change with it.
        foreach (var name in new[] { nameof(PrimaryAction), nameof(PrimaryActionText), nameof(PrimaryEnabled), nameof(PrimaryHint), nameof(StepCostText), nameof(FooterCostText), nameof(FooterCostHint) })
            OnPropertyChanged(name);
    }

    private void RaiseAll()
    {
        // Raises every derived property after a session switch or a new view, since nearly all of
        // them read ActiveSession or View.
        foreach (var name in new[] { nameof(ProjectId), nameof(HasProject), nameof(InputsLocked), nameof(ProjectTitle), nameof(ProjectSummary), nameof(DurationIndex), nameof(DurationSeconds), nameof(HasSelectedScript), nameof(SelectedScript), nameof(SelectedScriptTitle), nameof(SelectedScriptSummary), nameof(UnifiedScene), nameof(IdentityUrl), nameof(HasIdentityUrl), nameof(IdentityDescription), nameof(IsCustomIdentity), nameof(HasIdentityPhoto), nameof(HasReferenceVideo), nameof(ReferenceVideoName), nameof(VideoModeIndex), nameof(VideoModeKey), nameof(VideoModeDescription), nameof(UseFirstFrame), nameof(CanUseFirstFrame), nameof(FirstFrameFaceIndex), nameof(FirstFrameFaceKey), nameof(FirstFrameFaceDescription), nameof(CanChooseFirstFrameFace), nameof(IdentityCardTitle), nameof(ReplicateReference), nameof(CanReplicateReference), nameof(HasProductImage), nameof(CanAddProductImage), nameof(ProductImageCountText), nameof(ScriptsState), nameof(StoryboardState), nameof(VideoState), nameof(VideoUrl), nameof(VideoError), nameof(StoryboardError), nameof(LocalVideoPath), nameof(CurrentLocalVideoPath), nameof(HasLocalVideo), nameof(LocalVideoCaption), nameof(ScriptStale), nameof(ImageCount), nameof(HasStoryboardImages), nameof(HasStoryboardSlots), nameof(StoryboardCountText), nameof(FrameFailureText), nameof(HasFrameFailures), nameof(FailedFrameCount), nameof(RetryFramesCent), nameof(MissingFrameCount), nameof(MissingFrameCountKnown), nameof(Prices), nameof(ScriptChooseCent), nameof(StoryboardCent), nameof(ImageCent), nameof(VideoCent), nameof(VideoStateText), nameof(IsIdleAndUnlocked), nameof(NeedsPolling), nameof(IsBusy), nameof(BusyText), nameof(IsIdle), nameof(IsVideoPolling), nameof(VideoWaitText), nameof(HasVideoTask), nameof(VideoSubmitStuck), nameof(NeedsStoryboardPolling), nameof(StoryboardStale), nameof(StoryboardIdleSeconds), nameof(StoryboardOutdated), nameof(PlannedFrameCount), nameof(IsStoryboardRunning), nameof(StoryboardStepId), nameof(CanGenerateStoryboard), nameof(PrimaryAction), nameof(PrimaryActionText), nameof(PrimaryEnabled), nameof(PrimaryHint), nameof(StepCostText), nameof(FooterCostText), nameof(FooterCostHint), nameof(HasInputs), nameof(MaterialSummary) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// First eight characters of an id, or the whole id when shorter.
    /// </summary>
    private static string Short(string id) => id.Length > 8 ? id[..8] : id;

    /// <summary>
    /// Modes other than custom and none get the auto label, matching the IdentityMode fallback.
    /// </summary>
    private static string IdentityLabel(string mode) => mode switch
    {
        "custom" => "自定义模特",
        "none" => "不用人物",
        _ => "自动生成主配角"
    };
}
