/*
 * Supplies the helper objects behind the main window's batch page. BatchPageState routes picked
 * paths and option choices into the batch view model, merges its property changes into posted
 * renders, and rearranges the page when the window is resized. Each BatchRenderPass builds inputs
 * whose handlers act only while its version equals the page's renderVersion, so controls from an
 * older render stay inert. ReferenceVideoPlayer keeps a media player bound to a snapshot of the
 * photo batch session and releases it once that snapshot or the task no longer matches. The
 * remaining classes open the original-content dialog with cached billing and workflow attempts,
 * and save accessory removal settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class BatchPageState
    {
        public MainWindow owner;
        public BatchViewModel b;
        public bool disposed;
        public bool pending;
        /// <summary>
        /// Compared with each BatchRenderPass.version; a pass whose stored version differs from
        /// this value is treated as stale.
        /// </summary>
        public int renderVersion;
        public Grid split;
        public Control rail;
        /// <summary>
        /// Size handler kept in a field so OnDetached can unsubscribe the same delegate from
        /// owner.SizeChanged.
        /// </summary>
        public EventHandler<SizeChangedEventArgs> fit;
        public Func<bool> isLive;
        public Func<bool, Task> pickIdentityAsync;
        /// <summary>
        /// Takes true for photo quality or false for video quality, plus the resolution label to
        /// apply.
        /// </summary>
        public Action<bool, string> setQuality;
        public Action render;

        internal void UseVideoBatch()
        {
            b.IsImageBatch = false;
        }

        internal void UseImageBatch()
        {
            b.IsImageBatch = true;
        }

        /// <summary>
        /// Reads paths[0] in two branches, so those need a non-empty list. Image batches and
        /// directory mode keep only the first path as a directory, group mode takes the whole list,
        /// and any other mode appends every path.
        /// </summary>
        internal Task ApplyModelImagePaths(IReadOnlyList<string> paths)
        {
            if (b.IsImageBatch || b.ShowImageDirectory) b.SetImageDirectory(paths[0]);
            else if (b.ShowGroupPick) b.SetGroupImagePaths(paths);
            else b.AppendSingleImagePaths(paths);
            return Task.CompletedTask;
        }

        internal void ShowModelImageStatus(string message)
        {
            owner.vm.StatusBar = message;
        }

        /// <summary>
        /// False once the page has been detached or while the batch is running.
        /// </summary>
        internal bool CanEditModelImages() => !disposed && !b.IsRunning;

        /// <summary>
        /// Every branch uses only the first path; the chosen setter depends on batch kind and on
        /// whether a single reference video is shown.
        /// </summary>
        internal Task ApplyReferencePaths(IReadOnlyList<string> paths)
        {
            if (b.IsImageBatch) b.SetReferenceDirectory(paths[0]);
            else if (b.ShowSingleVideo) b.SetSingleVideoPath(paths[0]);
            else b.SetVideoDirectory(paths[0]);
            return Task.CompletedTask;
        }

        internal void ShowReferenceStatus(string message)
        {
            owner.vm.StatusBar = message;
        }

        internal bool CanEditReference() => !disposed && !b.IsRunning;

        internal void SetImageIdentityMode(int index)
        {
            b.ImageIdentityModeIndex = index;
        }

        internal void SetVideoIdentity(int index)
        {
            b.VideoIdentityIndex = index;
        }

        internal Task ApplyAppearanceImage(IReadOnlyList<string> paths)
        {
            b.SetAppearanceImagePath(paths[0]);
            return Task.CompletedTask;
        }

        internal void ShowAppearanceStatus(string message)
        {
            owner.vm.StatusBar = message;
        }

        /// <summary>
        /// Appends the new paths and drops exact duplicate strings, keeping first-seen order:
        /// existing [a, b] plus [b, c] gives [a, b, c].
        /// </summary>
        internal Task AppendProductImages(IReadOnlyList<string> paths)
        {
            b.SetProductImagePaths([.. b.ProductImagePaths.Concat(paths).Distinct()]);
            return Task.CompletedTask;
        }

        internal void ShowProductImageStatus(string message)
        {
            owner.vm.StatusBar = message;
        }

        internal bool CanEditProductImages() => !disposed && !b.IsRunning;

        internal void SetVideoPresentation(int index)
        {
            b.VideoPresentationIndex = index;
        }

        internal void SetShotsPerModel(int value)
        {
            b.ImageShotsPerModel = value;
        }

        /// <summary>
        /// Index 1 maps to "4K"; index 0 or any other index falls back to "2K".
        /// </summary>
        internal void SetPhotoResolution(int index)
        {
            setQuality(true, index == 1 ? "4K" : "2K");
        }

        internal void SetAccessorySource(int index)
        {
            b.ImageAccessorySourceIndex = index;
        }

        internal void SetImageAspect(int index)
        {
            b.ImageAspectIndex = index;
        }

        internal void SetGroupSize(int value)
        {
            b.GroupSize = value;
        }

        internal void SetGroupCount(int value)
        {
            b.GroupCount = value;
        }

        internal void SetVideoCapture(int index)
        {
            b.VideoCaptureIndex = index;
        }

        internal void SetVideoResolution(int index)
        {
            // Index 1 maps to "1080P"; any other index gives "720P".
            setQuality(false, index == 1 ? "1080P" : "720P");
        }

        internal void ScheduleRender()
        {
            // The pending flag merges a burst of property changes into one posted render call;
            // disposed stops any new post once the view is detached.
            if (pending || disposed) return;
            pending = true;
            Dispatcher.UIThread.Post(() =>
            {
                // pending is cleared before render runs, so a change raised during the render
                // schedules one more pass instead of being lost.
                pending = false;
                render();
            });
        }

        internal void OnBatchPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var propertyName = e.PropertyName;
            // Only these property names trigger a rebuild; changes to other properties update the
            // model without re-rendering the page.
            if (propertyName is "PairPreview" or "IsImageBatch" or "IsCompilation" or "ImageShotsPerModel" or "ImageReplicatePose"
                or "VideoIdentityIndex" or "IsRunning" or "ImageAspectIndex" or "VideoLibraryPath" or "ImageIdentityModeIndex"
                or "VideoPresentationIndex" or "AppearanceImagePath" or "VideoCaptureIndex" or "PreserveReferenceOutfit")
            {
                ScheduleRender();
            }
        }

        internal void ApplySplitLayout()
        {
            // Bounds.Width is zero before the first layout, so the window's requested Width is
            // used until then.
            var width = owner.Bounds.Width > 0 ? owner.Bounds.Width : owner.Width;
            // Below 1280 the rail drops under the main column. For example, a width of 1200 gives
            // columns "*" and places the rail at row 1, column 0; a width of 1400 gives "*,340"
            // with the rail in column 1.
            var narrow = width < 1280;
            split.ColumnDefinitions = new(narrow ? "*" : "*,340");
            split.RowDefinitions = new(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(rail, narrow ? 0 : 1);
            Grid.SetRow(rail, narrow ? 1 : 0);
        }

        internal void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplySplitLayout();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // disposed is set before unhooking so the CanEditModelImages/CanEditReference guards and
            // ScheduleRender refuse work from this point on.
            disposed = true;
            b.PropertyChanged -= OnBatchPropertyChanged;
            Services.SettingsChanged -= ScheduleRender;
            owner.SizeChanged -= fit;
        }
    }

    /// <summary>
    /// Snapshot of one render of the batch page; the controls it creates check IsCurrent before
    /// writing to the view model.
    /// </summary>
    private sealed class BatchRenderPass
    {
        public int version;
        public bool photoIdentity;
        public BatchPageState page;

        /// <summary>
        /// True only while the page is live, no batch is running, and no newer render has replaced
        /// this one.
        /// </summary>
        internal bool IsCurrent() => page.isLive() && !page.b.IsRunning && version == page.renderVersion;

        internal ComboBox Choice(string name, IReadOnlyList<string> choices, int index, Action<int> changed, bool enabled = true)
        {
            var input = new ComboBox { Name = name, ItemsSource = choices, SelectedIndex = index, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Stretch };
            // SelectedIndex becomes -1 when the selection is cleared; that case is ignored so it
            // never reaches the setter.
            input.SelectionChanged += (_, _) => { if (IsCurrent() && input.SelectedIndex >= 0) changed(input.SelectedIndex); };
            return input;
        }

        internal NumericUpDown Number(string name, int value, int maximum, Action<int> changed)
        {
            // Minimum 1 and step 1 keep the value a positive whole number; a null Value is skipped
            // by the handler.
            var input = new NumericUpDown { Name = name, Minimum = 1, Maximum = maximum, Increment = 1, FormatString = "0", Value = value, Width = 120 };
            input.ValueChanged += (_, _) => { if (IsCurrent() && input.Value is decimal current) changed((int)current); };
            return input;
        }

        /// <summary>
        /// photoIdentity tells the page's picker whether a photo or a video identity is being
        /// chosen.
        /// </summary>
        internal Task PickIdentityAsync() => IsCurrent() ? page.pickIdentityAsync(photoIdentity) : Task.CompletedTask;

        internal async Task PickAppearanceAsync()
        {
            if (!IsCurrent()) return;
            var picked = await page.owner.picker.PickImageAsync();
            // Checks are repeated after the await because the picker can stay open while a new
            // render, a batch start or a mode change happens.
            if (IsCurrent() && page.b.IsImageBatch && page.b.ShowImageAppearancePick && picked is not null) page.b.SetAppearanceImagePath(picked);
        }

        internal void ClearAppearance()
        {
            if (IsCurrent()) page.b.ClearAppearanceImage();
        }

        internal bool CanSetAppearance() => IsCurrent() && page.b.IsImageBatch && page.b.ShowImageAppearancePick;
    }

    private sealed class ReplicatePoseToggle
    {
        public CheckBox? replicate;
        public BatchRenderPass pass;

        internal void OnReplicateChanged(object? sender, RoutedEventArgs e)
        {
            // Unchecked and indeterminate states both store false.
            if (pass.IsCurrent()) pass.page.b.ImageReplicatePose = replicate!.IsChecked == true;
        }
    }

    private sealed class PreserveOutfitToggle
    {
        public CheckBox? preserve;
        public BatchRenderPass pass;

        internal void OnPreserveChanged(object? sender, RoutedEventArgs e)
        {
            if (pass.IsCurrent()) pass.page.b.PreserveReferenceOutfit = preserve!.IsChecked == true;
        }
    }

    private sealed class ReferenceVideoPlayer
    {
        public bool revoked;
        public MainWindow owner;
        public ComposerViewModel c;
        public (string baseUrl, string providerId, string modelId, int? revision) session;
        public MacMediaPlayer player;

        /// <summary>
        /// Stale when revoked, after the photo batch window has closed, when the composer switches
        /// to an image task, or when any of base URL, provider, model or revision differs from the
        /// session captured at creation.
        /// </summary>
        internal bool IsCurrent()
        {
            if (revoked || owner.photoBatchWindowClosed || c.IsImageTask) return false;
            var r = session; var fresh = MainWindow.PhotoBatchSession();
            return r.baseUrl == fresh.Item1 && r.providerId == fresh.Item2 && r.modelId == fresh.Item3 && r.revision == fresh.Item4;
        }

        internal void OnOriginalRequested(object? sender, string path)
        {
            if (!IsCurrent()) { Revoke(); return; }
            // Opens the file only if the requested path is both the player's current source and
            // the composer's video path, so a stale request from an older source does nothing.
            if (path == player.CurrentSource && path == c.Video.Path) (owner.CreationVideoOriginalOpener ?? MacShell.Open)(path);
        }

        /// <summary>
        /// The flag makes repeat calls no-ops, so handlers are unsubscribed and the player is
        /// disposed once, whichever trigger comes first.
        /// </summary>
        internal void Revoke()
        {
            if (revoked) return;
            revoked = true;
            c.PropertyChanged -= OnComposerChanged;
            c.Video.PropertyChanged -= OnVideoChanged;
            Services.SettingsChanged -= OnSettingsChanged;
            owner.Closed -= OnWindowClosed;
            player.Dispose();
        }

        internal void Reload()
        {
            // A stale player is torn down instead of being pointed at the new path.
            if (!IsCurrent()) { Revoke(); return; }
            player.SetSource(c.Video.Path);
        }

        internal void OnComposerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or nameof(ComposerViewModel.PhotoCaptureModeIndex)) Reload();
        }

        internal void OnVideoChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Path") Reload();
        }

        internal void OnSettingsChanged()
        {
            // SettingsChanged may be raised off the UI thread, so the check runs directly on the
            // UI thread or is posted there.
            if (Dispatcher.UIThread.CheckAccess()) { if (!IsCurrent()) Revoke(); }
            else Dispatcher.UIThread.Post(() => { if (!IsCurrent()) Revoke(); });
        }

        internal void RevokeIfStale()
        {
            if (!IsCurrent()) Revoke();
        }

        internal void OnWindowClosed(object? sender, EventArgs e)
        {
            Revoke();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Revoke();
        }
    }

    private sealed class OriginalContentLauncher
    {
        public MainWindow owner;
        public string initialMode;
        public Func<string, int, double?, double?, Control> previewFactory;
        public Action<string> fileOpener;

        internal async Task ShowAsync(Action check, CancellationToken ct, Func<Task> closeOwner, Action<Action> registerClose)
        {
            var session = MainWindow.PhotoBatchSession();
            // The key holds only session fields, and sourceKey adds a hash of the composer's video
            // when that file exists, or an empty suffix otherwise.
            var sessionKey = JsonSerializer.Serialize(new { baseUrl = session.Item1, providerId = session.Item2, modelId = session.Item3, revision = session.Item4 });
            var sourceKey = sessionKey + "|" + (owner.vm.Composer.Video.Path is string sceneSource && File.Exists(sceneSource) ? VideoSceneEdit.Hash(sceneSource) : "");
            // The billing attempt is cached per source key on the owner, so reopening the dialog
            // for the same session and file reuses it.
            if (!owner.sceneBillingAttempts.TryGetValue(sourceKey, out var sceneBilling))
            {
                // The settings are cloned and pinned to the session's base URL, and the billing
                // client reads this frozen copy rather than live settings.
                var frozen = Services.CloneCurrentSettings();
                frozen.CloudBaseUrl = session.Item1;
                var http = new CloudBillingClient(Services.HttpClient, () => frozen, Services.Logger.Write);
                sceneBilling = new SceneBillingAttempt(http);
                owner.sceneBillingAttempts[sourceKey] = sceneBilling;
            }
            var settingsKey = JsonSerializer.Serialize(new { baseUrl = session.Item1, providerId = session.Item2, modelId = session.Item3, revision = session.Item4, chat = Services.Settings.ActiveProviderId, resolution = Services.Settings.DefaultVideoResolution, analysis = Services.Settings.AnalysisOptionId });
            // Adds the active provider, default video resolution, analysis option and the
            // composer's input signature, then hashes with SHA-256 to a hex string so any change
            // in these yields a new key.
            var talkingKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settingsKey + "|" + TalkingWorkflowEditor.InputSignature(owner.vm.Composer))));
            // Gives one cached attempt per input key and mode, with "replica" and "creative" kept
            // apart, and creates it on first request.
            TalkingWorkflowEditor.Attempt Attempt(bool replica)
            {
                var key = talkingKey + (replica ? "|replica" : "|creative");
                if (!owner.talkingWorkflowAttempts.TryGetValue(key, out var attempt)) owner.talkingWorkflowAttempts[key] = attempt = new();
                return attempt;
            }
            // The model label is the model id when it is non-blank, else the provider id, else
            // empty. The ??= operators store the default preview and opener in the fields on first
            // use.
            var dialog = new OriginalContentDialog(owner, owner.vm.Composer, session.Item1, !string.IsNullOrWhiteSpace(session.Item3) ? session.Item3! : session.Item2 ?? "", check, ct, previewFactory ??= Preview, fileOpener ??= OpenFile, closeOwner, sceneBilling, Attempt, initialMode);
            // Hands the dialog's close request to the caller so it can shut the dialog from
            // outside.
            registerClose(dialog.RequestClose);
            await dialog.ShowOwnedAsync();
        }

        internal Control Preview(string path, int bound, double? width, double? height)
        {
            return owner.PhotoPreview(path, bound, width, height, true, false, false);
        }

        internal void OpenFile(string path)
        {
            // Extension match is case-insensitive. Files with these five video extensions go to
            // the creation file opener or the shell, and everything else opens in the image
            // preview.
            if ((Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".mov" or ".m4v" or ".webm" or ".mkv")) (owner.CreationFileOpener ?? MacShell.Open)(path);
            else owner.OpenImagePreview(path, null, null, null);
        }
    }

    private sealed partial class AccessoryRemovalForm
    {
        public HashSet<VideoAccessory> selected;
        public Grid grid;
        public Action check;
        public (VideoAccessory key, CheckBox input)[] checks;
        public TextBox custom;
        public Window window;
        public TextBlock error;
        public Func<Task> closeOwner;
        public MainWindow owner;

        internal (VideoAccessory key, CheckBox input) AddChoice((VideoAccessory key, string label) choice, int index)
        {
            // Starts checked when the key is already in the selected set; choices fill two
            // columns, so index 3 lands at column 1, row 1.
            var input = new CheckBox { Name = "RemoveAccessory" + choice.key, Content = choice.label, IsChecked = selected.Contains(choice.key), MinWidth = 0 };
            Grid.SetColumn(input, index % 2);
            Grid.SetRow(input, index / 2);
            grid.Children.Add(input);
            return (choice.key, input);
        }

        internal void Save()
        {
            // check runs before anything is saved. A cancellation closes the window without
            // saving, while any other failure shows a prefixed message and leaves the form open.
            try
            {
                check();
                var values = checks.Where(x => x.input.IsChecked == true).Select(x => x.key).ToList();
                var settings = Services.CloneCurrentSettings();
                settings.RemovedVideoAccessories = [.. values];
                var parsed = VideoAccessoryRemoval.ParseCustom(custom.Text);
                settings.RemovedVideoAccessoriesCustom = parsed;
                // Settings are persisted before the composer's state is restored, so a save
                // failure leaves the composer unchanged.
                Services.SaveSettings(settings);
                owner.vm.Composer.RestoreVideoAccessoryRemoval(values, parsed);
                window.Close();
            }
            catch (OperationCanceledException) { window.Close(); }
            catch (Exception e) { error.Text = "配置保存失败：" + e.Message; }
        }
    }
}
