/*
 * Builds the settings-page widgets, hosts the style-library and video-download pages, and
 * schedules the shooting intro dialog, along with small UI helpers and timer handlers for
 * MainWindow. The settings builders are static factories: a card exposes its body panel so callers
 * can append rows, and segmented choices stay two-way bound to SettingsViewModel through read and
 * write delegates. The style-library and video-download views keep a snapshot of the photo batch
 * session. When settings change and a view no longer owns the current session, it is stopped, and
 * it is rebuilt if its route is showing. The intro dialog re-checks that session after its startup
 * delay and while it is open.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using SkiaSharp;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the card and, through body, the panel that callers fill; the header row with icon
    /// and title is always the first child. Names without a matching icon case fall back to the
    /// default path.
    /// </summary>
    static Border SettingsCard(string name, string title, out StackPanel body)
    {
        body = new StackPanel { Spacing = 12 };
        string icon = name switch
        {
            "SettingsDefaults" => "M3,6 L21,6 M7,3 L7,9 M3,12 L21,12 M16,9 L16,15 M3,18 L21,18 M10,15 L10,21",
            "SettingsOutput" => "M2,5 L9,5 L12,8 L22,8 L22,21 L2,21 Z",
            "SettingsData" => "M3,5 C3,1 21,1 21,5 C21,9 3,9 3,5 M3,5 L3,19 C3,23 21,23 21,19 L21,5 M3,12 C3,16 21,16 21,12",
            "SettingsAbout" => "M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 M12,6 L12,7 M12,10 L12,18",
            _ => "M3,3 L11,5 L11,22 L3,20 Z M13,5 L21,3 L21,20 L13,22 Z",
        };
        // PathIcon fills its Data, so widening by a 1.4 pen turns the open line strokes into thin
        // filled outlines that actually render.
        var path = Geometry.Parse(icon).GetWidenedGeometry(new Pen(Brushes.White, 1.4));
        var shape = new PathIcon { Name = name + "Icon", Data = path, Width = 21, Height = 21, Foreground = Brush.Parse("#AB8BFB") };
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children =
        {
            shape,
            new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
        } });
        return new Border
        {
            Name = name,
            Background = Brush.Parse("#1D222C"),
            BorderBrush = Brush.Parse("#343B4A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            Child = body,
        };
    }

    static WrapPanel SettingsActions(params Control[] controls)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls)
        {
            // Right and bottom gaps keep items apart both along a row and after wrapping; this
            // replaces any margin the control already had.
            control.Margin = new Thickness(0, 0, 8, 6);
            wrap.Children.Add(control);
        }
        return wrap;
    }

    static Button SettingsButton(string name, string text, Action action, Thickness? margin = null)
    {
        var button = new Button { Content = text };
        // The delegate is invoked on every click, with no guard against a second click while
        // earlier work is still running.
        button.Click += (_, _) => action();
        button.Name = name;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        if (margin is { } value) button.Margin = value;
        AutomationProperties.SetName(button, text);
        return button;
    }
    /// <summary>
    /// The async overload wraps the task in an async lambda and logs any exception, so a failing
    /// settings action is written to the log instead of escaping the click handler.
    /// </summary>
    static Button SettingsButton(string name, string text, Func<Task> action, Thickness? margin = null) =>
        SettingsButton(name, text, (Action)(async () => { try { await action(); } catch (Exception exception) { Logger.Write("设置操作失败：" + exception.Message); } }), margin);
    /// <summary>
    /// Each option's index is the value passed to write, and read must return the currently
    /// selected index; an index outside the values array leaves no option checked.
    /// </summary>
    static Control SettingsSegments(SettingsViewModel settings, string label, string group,
        string[] values, string property, Func<int> read, Action<int> write)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The syncing flag is raised while view-model changes are pushed into the buttons, so
        // those programmatic checks are not written back.
        var syncing = false;
        foreach (var (value, index) in values.Select((value, index) => (value, index)))
        {
            var option = new RadioButton { Name = "Settings" + group + index, GroupName = group,
                Content = value, IsChecked = read() == index };
            option.Classes.Add("photo-segment");
            option.Classes.Add("settings-segment");
            AutomationProperties.SetName(option, value);
            option.IsCheckedChanged += (_, _) =>
            { if (!syncing && option.IsChecked == true) write(index); };
            panel.Children.Add(option);
        }
        PropertyChangedEventHandler update = (_, e) =>
        {
            // Only the bound property triggers a resync; changes to other settings are ignored.
            if (e.PropertyName != property) return;
            syncing = true;
            try
            {
                for (var index = 0; index < panel.Children.Count; index++)
                    ((RadioButton)panel.Children[index]).IsChecked = read() == index;
            }
            finally { syncing = false; }
        };
        settings.PropertyChanged += update;
        // Unsubscribing on detach stops the view model from holding the panel and from updating
        // buttons that are no longer shown.
        panel.DetachedFromVisualTree += (_, _) => settings.PropertyChanged -= update;
        var header = Text(label, 14, "#F2F3F5");
        header.MinWidth = 120;
        header.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { header, panel } };
    }
    async Task ShowShootingIntroAtStartupAsync()
    {
        // Runs only once per schedule, after an ordinary startup, for a signed-in user, and only
        // when the skip variable is not set to 1.
        if (shootingIntroScheduled || !ordinaryStartupStarted || !CloudIdentity.IsSignedIn(Settings) ||
            Environment.GetEnvironmentVariable("AIVIDEO_SKIP_RELEASE_INTRO") == "1")
            return;
        var forced = Environment.GetEnvironmentVariable("AIVIDEO_FORCE_RELEASE_INTRO") == "1";
        if (!forced && !ReleaseHighlights.ShouldShow(Settings, ShootingIntroKey))
            return;
        // Setting the flag before the delay stops a second call from scheduling another intro
        // while this one waits.
        shootingIntroScheduled = true;
        var session = PhotoBatchSession();
        try
        {
            // The 700 ms delay is cancelled by settingsLifetime; that cancellation is swallowed
            // below.
            await Task.Delay(700, settingsLifetime.Token);
            // After the wait, the window must still be visible, the photo batch session must be
            // unchanged, and no other release modal may be open.
            if (!IsVisible || PhotoBatchSession() != session || IsReleaseModalBusy())
                return;
            await ShowShootingIntroAsync();
        }
        catch (OperationCanceledException) { }
        finally { shootingIntroScheduled = false; }
    }

    async Task ShowShootingIntroAsync()
    {
        // Only one intro window exists at a time; a repeated request brings the open one forward.
        if (shootingIntroWindow is { } existing)
        {
            existing.Activate();
            return;
        }
        if (!IsVisible || IsReleaseModalBusy() || !RequireClientSignIn()) return;
        var session = PhotoBatchSession();
        var dialog = new ShootingIntroWindow { FontFamily = FontFamily };
        shootingIntroWindow = dialog;
        DialogLayout.Fit(dialog, this);
        // The dialog closes when the photo batch session changed (on opening or a settings change),
        // and records the intro as seen when it closes: CameraPositionAdjuster (MainWindow.SettingsPageHandlers.cs).
        var scope = new CameraPositionAdjuster { session = session, dialog = dialog };
        EventHandler opened = (_, _) => scope.dialog_Opened();
        // Settings changes are posted to the UI thread, where they run the same session check that
        // runs when the dialog opens.
        Action settingsChanged = () => Dispatcher.UIThread.Post(scope.dialog_Opened);
        dialog.Opened += opened;
        dialog.Closed += scope.dialog_Closed;
        AIVideoStudio.App.Services.SettingsChanged += settingsChanged;
        try { await dialog.ShowDialog(this); }
        finally
        {
            AIVideoStudio.App.Services.SettingsChanged -= settingsChanged;
            // The field is cleared only if it still points to this dialog, so a newer intro window
            // is not dropped.
            if (ReferenceEquals(shootingIntroWindow, dialog)) shootingIntroWindow = null;
        }
    }

    /// <summary>
    /// When these properties are null, the shared service client and the default picking and
    /// opening behaviour are used.
    /// </summary>
    public HttpClient? StyleLibraryHttpClient { get; set; }
    public Func<Task<IReadOnlyList<string>>>? StyleLibraryImagePicker { get; set; }
    public Action<string>? StyleLibraryOriginalOpener { get; set; }
    Control StyleLibraryPage()
    {
        var session = PhotoBatchSession();
        // The epoch and session captured here let the view detect later that it belongs to an
        // outdated session.
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var client = new CloudStyleLibraryClient(StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient,
            session.Base, session.Account ?? "",
            Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
        // The ownership check passes only while the photo batch window is open, the style-library
        // route is showing, and both the epoch and the session match the snapshot.
        var view = styleLibrary = new StyleLibraryView(this, client, () =>
        {
            if (photoBatchWindowClosed || route != "风格库" || epoch != Interlocked.Read(ref photoBatchSessionEpoch))
                return false;
            return PhotoBatchSession() == session;
        }, $"{session.Base}\n{session.Account}\n{session.Sub}\n{session.Item4}", !string.IsNullOrWhiteSpace(session.Account), session.Base, session.Account ?? "");
        view.Refresh();
        return view.Root;
    }
    void StopStyleLibrary()
    {
        styleLibrary?.Stop();
        styleLibrary = null;
    }
    /// <summary>
    /// A view that still owns the session is kept; otherwise it is stopped and, if its route is
    /// showing, rebuilt for the new session.
    /// </summary>
    void StyleLibrarySettingsChanged()
    {
        var current = styleLibrary;
        if (current == null || current.Owns()) return;
        StopStyleLibrary();
        if (route == "风格库") page.Content = StyleLibraryPage();
    }
    static StyleMakeupStore CurrentStyleMakeupStore()
    {
        var settings = CloneCurrentSettings();
        // The account scope is computed with the model base URL in place of the stored cloud URL;
        // an empty scope means no signed-in account and throws.
        settings.CloudBaseUrl = ModelBaseUrl;
        var scope = DetailProductionAnalysisService.GetAccountScope(settings);
        if (string.IsNullOrEmpty(scope))
            throw new InvalidOperationException("请先登录再设置固定妆发。");
        // Each account scope gets its own makeup folder under the style-library cache.
        return new StyleMakeupStore(Path.Combine(AppPaths.RootDirectory, "style-library-cache",
            "style-makeup", scope));
    }
    /// <summary>
    /// Every caller gets non-deleted, ready styles that have photos, newest first. Admins also lose
    /// any style already published as public, either by matching SourceStyleId or by any photo hash
    /// equal to a public reference hash. For example, a public style whose SourceStyleId is "a"
    /// hides private style "a" from an admin only.
    /// </summary>
    static IEnumerable<StyleLibraryStyle> VisiblePrivateStyles(IEnumerable<StyleLibraryStyle> styles,
        IReadOnlyList<PublicStyle> publicStyles, bool isAdmin)
    {
        var sourceIds = publicStyles.Where(s => !string.IsNullOrWhiteSpace(s.SourceStyleId))
            .Select(s => s.SourceStyleId).ToHashSet(StringComparer.Ordinal);
        // Hashes are compared without regard to case, while style ids are compared ordinally.
        var referenceHashes = publicStyles.Where(s => !string.IsNullOrWhiteSpace(s.Reference?.Sha256))
            .Select(s => s.Reference!.Sha256!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return styles.Where(s => s.DeletedAt == 0 && s.Photos.Count > 0 && StyleLightweightPresentation.Ready(s) &&
                (!isAdmin || (!sourceIds.Contains(s.StyleId) &&
                    !s.Photos.Any(photo => referenceHashes.Contains(photo.Sha256)))))
            .OrderByDescending(s => s.CreatedAt);
    }
    internal Func<Task<string>>? VideoDownloadClipboardReader { get; set; }
    Control VideoDownloadPage()
    {
        return videoDownload = new VideoDownloadView(this);
    }
    void StopVideoDownload()
    {
        videoDownload?.Stop();
        videoDownload = null;
    }
    void ReconcileVideoDownloadAccess()
    {
        // The view stays while it still owns the session; otherwise it is stopped, and a signed-in
        // user on its route is sent to the new-task page.
        if (videoDownload == null || videoDownload.OwnsSession) return;
        StopVideoDownload();
        if (route == "视频下载" && CloudIdentity.IsSignedIn(Settings)) Navigate("新建任务");
    }
    internal static void RunOnUiThread(Action action)
    {
        // On the UI thread the action runs inline; from another thread the caller blocks until the
        // dispatcher has run it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.InvokeAsync(action).GetAwaiter().GetResult();
    }
    internal static bool SamePath(string left, string right)
    {
        try
        {
            // Both paths are expanded to full paths and compared without regard to case; a blank
            // path, or one that makes GetFullPath throw, yields false.
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
                string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    internal static RadioButton Choice(string name, string label, string group, bool segment = false)
    {
        var option = new RadioButton { Name = name, Content = label, GroupName = group,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        // Segment styling centres the label inside a stretched button.
        if (segment)
        {
            option.Classes.Add("photo-segment");
            option.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        return option;
    }
    internal static StackPanel Field(string label, Control control)
    {
        // Clearing MinWidth and stretching let the control take the column width, and zero spacing
        // places the label directly above it.
        control.MinWidth = 0;
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        var column = Column(new Control[] { Text(label, 12, "#A2A7B0"), control });
        column.Spacing = 0;
        return column;
    }
    bool IsTaskActive() => vm.IsRunning || vm.Composer.IsSubmitting || vm.Batch.IsRunning;
    Task<bool> ConfirmUpdateRestart() => Confirm("更新已准备好", "当前任务已结束。是否现在退出并重启安装更新？");
    /// <summary>
    /// An injected confirmation takes precedence. Otherwise the prompt shows the limit with at most
    /// one decimal and the duration with at most two, so a 30-second limit and 31.456 seconds
    /// appear as 30 and 31.46.
    /// </summary>
    Task<bool> ConfirmReferenceVideoTrim(ReferenceVideoTrimPrompt prompt) =>
        CreationVideoTrimConfirmation?.Invoke(prompt) ?? Confirm("参考视频超过上限",
            $"系统最长参考视频不能超过{prompt.MaximumSeconds:0.#}秒。\n{prompt.FileName} 当前 {prompt.DurationSeconds:0.##} 秒，是否截取前{prompt.MaximumSeconds:0.#}秒？原视频会保留。");
    void OpenOutputDirectory()
    {
        // Opening requires client sign-in; the default output directory is used when none is set,
        // and it is created first so the open call has a folder to show.
        if (!RequireClientSignIn()) return;
        var directory = Settings.OutputDirectory ?? AppPaths.DefaultOutputDirectory;
        Directory.CreateDirectory(directory);
        MacShell.Open(directory);
    }
    void NavigateNewTask()
    {
        Navigate("新建任务");
    }
    async void PickModelsFromMenu()
    {
        await PickModels();
    }
    void NavigateSettings()
    {
        Navigate("设置");
    }
    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta is the Command key on macOS, so Command+N opens a new task.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.Key == Key.N)
            Navigate("新建任务");
    }
    void OnSubmissionFeedbackTick(object? sender, EventArgs e)
    {
        // Both expiry passes use the same timestamp, so individual feedbacks and the submission
        // layer expire against the same instant.
        var now = DateTimeOffset.UtcNow;
        vm.Composer.RemoveExpiredSubmissionFeedbacks(now);
        vm.Composer.ExpireSubmissionLayer(now);
    }
    async void OnGlobalTasksRefreshTick(object? sender, EventArgs e)
    {
        if (route != "全站任务") return;
        // Refresh runs only on the global-tasks route, for an authorized management view that is
        // not already busy.
        var current = management;
        if (current == null || !current.Authorized || current.Busy) return;
        await current.RefreshGlobalTasksAsync();
        // Management may have been replaced during the await; the detail is re-rendered only if
        // the refreshed instance is still current.
        if (ReferenceEquals(current, management)) RenderManagedDetail();
    }
    void StopSubmissionFeedbackTimer(object? sender, EventArgs e)
    {
        submissionFeedbackTimer.Stop();
    }
}
