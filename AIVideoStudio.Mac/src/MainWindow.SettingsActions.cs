/*
 * Runs the window's startup work, the release-feature guide window and the settings-page actions.
 * Settings handlers first take a snapshot predicate from CaptureSettingsOwner and test it again
 * after every await. Any result is dropped once the settings route, its owning control, the page
 * generation or the photo-batch session has changed. StopSettingsWorkspace and the guide's Revoke
 * both bump the page generation, which cancels every snapshot still in flight. The Qianchuan
 * access state is reset whenever the photo-batch session tuple differs from the stored scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using System.IO;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private void InvalidateQianchuanSession()
    {
        // All four items of the stored scope must match the current session for the reset to be
        // skipped; when no scope has been stored yet, the reset always runs.
        var previous = qianchuanAccessScope;
        var current = PhotoBatchSession();
        if (previous.HasValue &&
            previous.Value.Item1 == current.Item1 &&
            previous.Value.Item2 == current.Item2 &&
            previous.Value.Item3 == current.Item3 &&
            previous.Value.Item4 == current.Item4)
            return;
        // Bumping the epoch and clearing the allowed flag happen before the UI work is posted, so
        // a check already in flight sees the change at once.
        Interlocked.Increment(ref qianchuanAccessEpoch);
        qianchuanAllowed = false;
        qianchuanAccessScope = PhotoBatchSession();
        var old = qianchuanView;
        Dispatcher.UIThread.Post(() =>
        {
            old?.Stop();
            // A new view may have been built by QianchuanPage before this posted callback runs;
            // only the view captured here is cleared, so the newer one is kept.
            if (!ReferenceEquals(qianchuanView, old)) return;
            qianchuanView = null;
            // Leaving the Qianchuan route stops a visible window from showing a page whose view
            // has just been stopped.
            if (route == "千川素材" && IsVisible)
                Navigate("新建任务");
        });
    }
    private Control QianchuanPage() =>
        (qianchuanView = new QianchuanView(this)).Root;
    internal void StartOrdinaryStartup()
    {
        // Runs at most once per window, and only after the window is visible; a call made before
        // that does nothing and can be made again later.
        if (ordinaryStartupStarted || !IsVisible) return;
        ordinaryStartupStarted = true;
        // A session expiry reported before the window listened is read from the pending ticket.
        if (AIVideoStudio.Core.Services.CloudSessionNotice.HasPending) OnCloudSessionExpired();
        _ = AIVideoStudio.App.Services.RefreshCloudEndpointAsync(settingsLifetime.Token);
        _ = ShowShootingIntroAtStartupAsync();
        _ = QianchuanAllowedAsync();
        startupUpdateCheck = new AIVideoStudio.Mac.Updates.MacStartupUpdateCheck();
        var session = PhotoBatchSession();
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        // The predicate is true only while the window is active and enabled, has no owned windows,
        // nothing is running or submitting, no modal flow is open, and the photo-batch epoch and
        // session still match the values taken at startup.
        startupUpdateCheck.RunAsync(
            AIVideoStudio.App.Services.Settings,
            AIVideoStudio.App.Services.HttpClient,
            () => IsActive && IsEnabled &&
                !OwnedWindows.Any() && !vm.IsRunning &&
                !vm.Composer.IsSubmitting && !vm.Batch.IsRunning &&
                !originalContentOpen &&
                !accessoryRemovalOpen && !askingToClose &&
                epoch == Interlocked.Read(ref photoBatchSessionEpoch) &&
                session == PhotoBatchSession(),
            result =>
            {
                // The result is written to the settings view model's update status as a message
                // for the macOS platform.
                vm.Settings.UpdateStatus = AIVideoStudio.App.Services.UpdateCheckPresentation
                    .Message(result, "macOS");
            });
    }
    /// <summary>
    /// Covers the same busy states as the startup update predicate, but without the active-window
    /// and session checks.
    /// </summary>
    private bool IsReleaseModalBusy() =>
        !IsEnabled || OwnedWindows.Any() || vm.IsRunning || vm.Composer.IsSubmitting ||
            vm.Batch.IsRunning || originalContentOpen || accessoryRemovalOpen || askingToClose;

    /// <summary>
    /// Shows the guide for a release feature on the shooting page and scrolls its matching control
    /// into view. The guide window has an action button that opens that feature's dialog.
    /// </summary>
    private void ShowReleaseFeature(ReleaseFeature feature)
    {
        Navigate("拍视频");
        UpdateLayout();
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var modalEpoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var ownerPage = page.Content;
        var revoked = 0;
        // Runs at most once, guarded by the exchange. It bumps the settings generation and drops
        // the settings owner, so every pending CaptureSettingsOwner predicate turns false.
        void Revoke()
        {
            if (Interlocked.Exchange(ref revoked, 1) != 0) return;
            settingsPageGeneration++;
            settingsPageOwner = null;
        }

        // Three cases choose the control to show: the accessories feature before reference mode is
        // on targets the mode choice, accessories in reference mode targets the removal button,
        // and every other feature targets the original-content control.
        var accessories = feature.Id == "accessories";
        var needsReference = accessories && !vm.Composer.ShowVideoAccessoryRemoval;
        // SingleOrDefault throws if more than one control carries the chosen name, and yields null
        // when none does; later steps cope with a null target.
        var target = page.GetVisualDescendants()
            .OfType<Control>()
            .SingleOrDefault(candidate => candidate.Name == (needsReference
                ? "ReferenceEditModeChoice" : accessories ? "AccessoryRemovalButton" : "VideoOriginalContent"));
        target?.BringIntoView();
        target?.Focus();
        var content = Column();
        foreach (var text in new[]
                 {
                     feature.Materials,
                     feature.Steps,
                     feature.Example,
                     feature.Note
                 })
            content.Children.Add(SettingsCaption(text));
        var instructions = new Window
        {
            Name = "ReleaseFeatureInstructions",
            Title = feature.Title,
            Width = 540,
            Height = 520,
            MinWidth = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var actionRow = new Grid();
        actionRow.Margin = new Thickness(24);
        actionRow.RowDefinitions = new RowDefinitions("*,Auto");
        actionRow.RowSpacing = 16;
        actionRow.Children.Add(new ScrollViewer { Content = content });
        var action = SettingsButton(
            "ReleaseFeatureAction",
            needsReference
                ? "切换到复刻参考视频"
                : accessories
                    ? "打开配饰设置"
                    : "打开玩法设置",
            async () =>
            {
                // The action is ignored once the user has left the shooting route or the page
                // content has been replaced since the guide opened.
                if (route != "拍视频" ||
                    !ReferenceEquals(page.Content, ownerPage))
                    return;
                if (instructions.IsVisible)
                    instructions.Close();
                // Reference mode first: switching to it shows accessory removal, and the guide is
                // opened again on the switched page.
                if (needsReference)
                {
                    // Sets the capture index to 0, then reopens the guide. The nested call builds
                    // a new window, closes this one through releaseFeatureInstructions, and looks
                    // up the target on the switched page.
                    vm.Composer.VideoCaptureIndex = 0;
                    ShowReleaseFeature(feature);
                    return;
                }
                // A null or disabled target gives a status message instead of a dialog, so the
                // dialogs are never opened without a control.
                if (target == null || !target.IsEffectivelyEnabled)
                {
                    vm.StatusBar = "原创玩法适用于单条视频，请先切换到单条视频。";
                    return;
                }
                if (accessories)
                    await ShowVideoAccessoryRemovalAsync(target);
                else
                    await ShowCreationOriginalContentAsync(target, feature.Id);
            });
        var actions = SettingsActions(
            SettingsButton("ReleaseFeatureClose", "知道了", instructions.Close),
            action);
        Grid.SetRow(actions, 1);
        actionRow.Children.Add(actions);
        instructions.Content = actionRow;
        // Only one guide window is kept open; opening a new one closes the previous one.
        releaseFeatureInstructions?.Close();
        releaseFeatureInstructions = instructions;
        // The guide is revoked when settings change, when the owning page leaves the visual tree,
        // or when the guide closes. The settings handler is removed on close so it does not stay
        // subscribed.
        Services.SettingsChanged += Revoke;
        var controlPage = (Control)ownerPage;
        controlPage.DetachedFromVisualTree += (_, _) => Revoke();
        instructions.Closed += (_, _) =>
        {
            Revoke();
            Services.SettingsChanged -= Revoke;
        };
        instructions.Show(this);
    }

    /// <summary>
    /// Takes the generation, photo-batch epoch and session now, and returns a check to run later.
    /// The check is true only while the settings lifetime is live, the window is visible on the
    /// settings route, owner is still the settings owner and attached to a visual root, and all
    /// three snapshots are unchanged.
    /// </summary>
    private Func<bool> CaptureSettingsOwner(Control owner)
    {
        var generation = Interlocked.Read(ref settingsPageGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        return () => !settingsLifetime.IsCancellationRequested &&
            IsVisible &&
            route == "设置" &&
            ReferenceEquals(settingsPageOwner, owner) &&
            owner.GetVisualRoot() is not null &&
            generation == Interlocked.Read(ref settingsPageGeneration) &&
            epoch == Interlocked.Read(ref photoBatchSessionEpoch) &&
            session == PhotoBatchSession();
    }

    /// <summary>
    /// Increments the generation, which invalidates every predicate captured before this call. It
    /// also cancels the migration confirmation, which makes ConfirmSettingsMigrationAsync return
    /// false.
    /// </summary>
    private void StopSettingsWorkspace()
    {
        vm.Settings.CancelAnalysisConfigLoad();
        Interlocked.Increment(ref settingsPageGeneration);
        settingsPageOwner = null;
        settingsUpdateRequestOwner = null;
        settingsMigrationDialog?.Close(AppDialogResult.Cancel);
        releaseFeatureInstructions?.Close();
        releaseHighlightsWindow?.Close();
    }

    private void SettingsUpdateNotification(string message)
    {
        // The notification banner is always updated. The settings status is mirrored only while
        // the page that made the request still owns settings.
        notification.Text = message;
        if (settingsUpdateRequestOwner?.Invoke() == true)
            vm.Settings.UpdateStatus = message;
    }

    private void CheckSettingsUpdates(Control owner)
    {
        var owns = CaptureSettingsOwner(owner);
        if (!owns()) return;
        settingsUpdateRequestOwner = owns;
        // When Check returns false, the stored predicate is cleared, so later notifications update
        // only the banner.
        if (!updater.Check(AIVideoStudio.App.Services.Settings.CloudBaseUrl))
            settingsUpdateRequestOwner = null;
    }

    private void SaveSettingsWorkspace(Control owner, SettingsViewModel settings)
    {
        if (!CaptureSettingsOwner(owner)()) return;
        // A failing save is shown as an error status and logged, and is not thrown to the UI.
        try { settings.SaveCommand.Execute(null); }
        catch (Exception exception)
        {
            settings.IsStatusError = true;
            settings.IsStatusSuccess = false;
            settings.StatusMessage = $"保存设置失败：{exception.Message}";
            Services.Logger.Write(settings.StatusMessage);
        }
    }

    private void OpenSettingsPath(Control owner, string path, SettingsViewModel settings)
    {
        if (!CaptureSettingsOwner(owner)()) return;
        try
        {
            // A missing path is turned into an IOException so it reaches the same error status as
            // a failure to open.
            if (!Directory.Exists(path) && !File.Exists(path))
                throw new IOException("目录或文件尚不存在。");
            settingsOpenPath(path);
        }
        catch (Exception exception)
        {
            settings.IsStatusError = true;
            settings.IsStatusSuccess = false;
            settings.StatusMessage = $"无法打开：{exception.Message}";
        }
    }

    private void OpenSettingsOutput(Control owner, SettingsViewModel settings)
    {
        // Checks ownership before resolving the output directory; OpenSettingsPath checks it again
        // itself.
        if (!CaptureSettingsOwner(owner)()) return;
        OpenSettingsPath(owner, Services.ResolveOutputDirectory(), settings);
    }

    private void SaveSettingsOutput(Control owner, SettingsViewModel settings)
    {
        if (!CaptureSettingsOwner(owner)()) return;
        try { settings.SaveOutputDirectory(); }
        catch (Exception exception)
        {
            settings.IsStatusError = true;
            settings.IsStatusSuccess = false;
            settings.StatusMessage = $"成片保存目录保存失败：{exception.Message}";
        }
    }

    private async Task PickSettingsOutputAsync(Control owner,
        SettingsViewModel settings, string? suppliedPath = null)
    {
        var owns = CaptureSettingsOwner(owner);
        if (!owns()) return;
        // A supplied path skips the picker; otherwise an injected folder picker is used when one
        // is set. Ownership is checked again after the await because the page may have changed
        // while the picker was open.
        var path = suppliedPath ??
            await (settingsFolderPicker ?? picker.PickFolderAsync)();
        if (owns() && path is not null)
        {
            settings.OutputDirectory = path;
            SaveSettingsOutput(owner, settings);
        }
    }

    /// <summary>
    /// The message argument, when given, overrides the computed text. Otherwise, with no pending
    /// move, the data-location error (or empty text) is shown. The status is hidden when its text
    /// is empty, and the cancel button is shown only while a move is pending.
    /// </summary>
    private void UpdateSettingsDataStatus(TextBlock status, Button? cancel = null, string? message = null)
    {
        try
        {
            var pending = AppPaths.DataLocation.PendingRoot;
            status.Text = message ?? (pending is null
                ? AppPaths.DataLocationError ?? ""
                : $"下次启动时迁移到：{pending}。正在运行的任务继续使用当前目录。");
            status.IsVisible = !string.IsNullOrEmpty(status.Text);
            if (cancel is not null) cancel.IsVisible = pending is not null;
        }
        catch (Exception exception)
        {
            status.Text = $"数据位置配置读取失败：{exception.Message}";
            status.IsVisible = true;
        }
    }

    private async Task ChangeSettingsDataAsync(Control owner, TextBlock status,
        Button cancel, string? suppliedPath = null)
    {
        // The busy flag blocks a second change while a picker or confirmation is still open.
        if (settingsDataBusy) return;
        var owns = CaptureSettingsOwner(owner);
        // The root is taken before any await; the move is scheduled only if the root has not
        // changed by the time the user confirms.
        var frozenRoot = AppPaths.RootDirectory;
        if (!owns()) return;
        settingsDataBusy = true;
        var button = owner.GetVisualDescendants()
            .OfType<Button>()
            .Single(x => x.Name == "SettingsChangeData");
        button.IsEnabled = false;
        try
        {
            var path = suppliedPath ??
                await (settingsFolderPicker ?? picker.PickFolderAsync)();
            if (!owns() || path is null) return;
            if (!await ConfirmSettingsMigrationAsync(path) ||
                !owns() ||
                AppPaths.RootDirectory != frozenRoot) return;
            AppPaths.DataLocation.Schedule(frozenRoot, path);
            UpdateSettingsDataStatus(status, cancel);
        }
        catch (Exception exception)
        {
            Services.Logger.Write($"更改数据位置失败：{exception.Message}");
            if (owns())
                UpdateSettingsDataStatus(status, cancel, $"无法更改数据位置：{exception.Message}");
        }
        finally
        {
            // The busy flag is always cleared, but the button is enabled again only while this
            // page still owns settings.
            settingsDataBusy = false;
            if (owns()) button.IsEnabled = true;
        }
    }

    private async Task<bool> ConfirmSettingsMigrationAsync(string path)
    {
        var dialog = AppDialogs.Create(this, new AppDialogRequest(
            "更改数据位置",
            "请选择空文件夹。下次启动时复制设置、任务记录和本地素材，完成后使用新位置；原目录保留备份。当前任务不会中断。",
            AppDialogKind.Confirmation,
            "下次启动迁移",
            null,
            "取消",
            $"新位置：{path}",
            null,
            "SettingsMigrationConfirmation",
            "SettingsMigrationAccept",
            "SettingsMigrationCancel"));
        // Stored so StopSettingsWorkspace can cancel the dialog; it is cleared afterwards only if
        // a newer dialog has not replaced it.
        settingsMigrationDialog = dialog;
        try { return await dialog.ShowDialog<AppDialogResult>(this) == AppDialogResult.Primary; }
        finally { if (ReferenceEquals(settingsMigrationDialog, dialog)) settingsMigrationDialog = null; }
    }

    private void CancelSettingsData(Control owner, TextBlock status)
    {
        if (!CaptureSettingsOwner(owner)()) return;
        try
        {
            AppPaths.DataLocation.Cancel();
            // Looks up the cancel button on the current settings owner; a null result leaves its
            // visibility unchanged.
            var cancel = settingsPageOwner?.GetVisualDescendants()
                .OfType<Button>()
                .SingleOrDefault(x => x.Name == "SettingsCancelData");
            UpdateSettingsDataStatus(status, cancel, "已取消更改，继续使用当前目录。");
        }
        catch (Exception exception)
        {
            // On failure no button is passed, so the cancel button keeps its current visibility.
            UpdateSettingsDataStatus(status, null, $"取消更改失败：{exception.Message}");
        }
    }

    private async Task OpenSettingsGuideAsync(Control owner, SelectableTextBlock status)
    {
        var owns = CaptureSettingsOwner(owner);
        if (!owns()) return;
        // A normalized guide URL from the settings is used when there is one; otherwise the
        // built-in guide URL is used.
        var url = CloudBootstrap.NormalizeGuideUrl(AIVideoStudio.App.Services.Settings.GuideUrl) ??
            SettingsGuideUrl;
        bool accepted;
        // An exception from the opener counts as a refusal, so the user is still shown the URL to
        // open by hand.
        try { accepted = await settingsOpen(url, settingsLifetime.Token); }
        catch (Exception exception)
        {
            Services.Logger.Write($"打开使用说明失败：{exception.Message}");
            accepted = false;
        }
        if (!owns()) return;
        status.Text = accepted
            ? "系统已接收使用说明的浏览器打开请求。"
            : $"浏览器没能打开，请手动访问：{url}";
        if (!accepted) Services.Logger.Write($"打开使用说明失败，地址：{url}");
    }

    private async Task OpenSettingsReleaseAsync(Control owner, SettingsViewModel settings)
    {
        var owns = CaptureSettingsOwner(owner);
        if (!owns()) return;
        // Trailing slashes are trimmed, so a base ending in "/" still gives one "/download"
        // segment. A blank base falls back to the fixed default address.
        var guide = AIVideoStudio.App.Services.Settings.CloudBaseUrl?.TrimEnd('/');
        var url = string.IsNullOrWhiteSpace(guide)
            ? "https://studio-cloud.example:18444/cloud/download"
            : $"{guide}/download";
        bool accepted;
        try { accepted = await settingsOpen(url, settingsLifetime.Token); }
        catch (Exception exception)
        {
            Services.Logger.Write($"打开发布页失败：{exception.Message}");
            accepted = false;
        }
        // The outcome is shown only while the requesting page still owns settings.
        if (owns())
            settings.UpdateStatus = accepted
                ? "系统已接收发布页的浏览器打开请求。"
                : $"打不开浏览器，请手动访问：{url}";
    }
}
