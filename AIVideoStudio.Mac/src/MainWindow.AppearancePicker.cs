/*
 * Builds and refreshes the composer's video-identity section: the heading, the single or multiple
 * layout, the preview image and a row of cards, one per video source, all read from the
 * ComposerViewModel. Property-change handlers merge repeated refresh requests into one callback
 * posted to the UI thread, and detaching stops further rebuilds and unsubscribes both handlers.
 * Choosing an identity photo runs inside the window's video-ownership scope and screens the photo.
 * It applies the result only if ownership, cancellation, revision and model session are all
 * unchanged. IdentityModeChoice pushes a checked radio's value into the view model, and
 * BatchSection runs batch commands only while it owns the current model session and generation.
 */
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class AppearancePicker
    {
        internal void VideoIdentitySectionCurrent()
        {
            // The heading depends on the mode: group, then collection, and otherwise a single
            // person on screen.
            heading.Text = c.IsVideoGroup ? "02  同框人物"
                : c.IsVideoCollection ? "02  穿搭顺序" : "02  出镜人物";
            single.IsVisible = c.IsVideoSingle;
            multiple.IsVisible = !c.IsVideoSingle;
            actions.IsVisible = clear.IsVisible = c.VideoUsesSpecifiedModel;
            errors.IsVisible = c.VideoUsesSpecifiedModel && c.AppearanceImage.HasErrors;
            note.Text = c.VideoIdentityHint;
            multipleNote.Text = c.IsVideoGroup
                ? "每张照片对应一位人物，保留各自人物与穿搭，同时出镜。"
                : "沿用每套照片的人物与穿搭，按上传顺序分段展示。";
            // The preview is rebuilt only on the first pass or when the path changes, so later
            // refreshes keep the existing image control.
            if (!initialized || previewPath != c.VideoIdentityPreviewPath)
            {
                initialized = true;
                previewPath = c.VideoIdentityPreviewPath;
                imageHost.Content = previewPath is null ? null
                    : window.PhotoPreview(previewPath, 1200);
                // PhotoPreview may return a Border; when it does, its matte is cleared so the
                // image sits on the section background.
                if (imageHost.Content is Border matte)
                    matte.Background = Brushes.Transparent;
            }

            // Each card is keyed by its path and that path's occurrence count, so duplicate paths
            // still get separate cards. For example, sources A, B, A give the keys (A,0), (B,0)
            // and (A,1).
            var rows = new List<Control>();
            var attempts = new Dictionary<string, int>();
            var keys = new HashSet<(string Path, int Attempt)>();
            foreach (var source in c.VideoSources)
            {
                var attempt = attempts.GetValueOrDefault(source.Path);
                attempts[source.Path] = attempt + 1;
                var key = (source.Path, attempt);
                keys.Add(key);
                // A cached card is reused when its key matches. A new card gets a unique Name from
                // the ordinal counter and carries its path as its DataContext.
                if (!cards.TryGetValue(key, out var card))
                {
                    card = new StackPanel
                    {
                        Name = "VideoIdentityCard" + ordinal++,
                        Width = 140,
                        Spacing = 4,
                        Margin = new Thickness(0, 8, 0, 4),
                        DataContext = source.Path
                    };
                    var preview = window.PhotoPreview(source.Path, 1200, 140, 160);
                    if (preview is Border thumb)
                        thumb.Background = Brushes.Transparent;
                    card.Children.Add(preview);
                    var name = Text(source.Name, 10, "#F2F3F5");
                    name.TextWrapping = TextWrapping.NoWrap;
                    name.TextTrimming = TextTrimming.CharacterEllipsis;
                    card.Children.Add(name);
                    cards.Add(key, card);
                }
                ((TextBlock)card.Children[1]).Text = source.Name;
                rows.Add(card);
            }
            // Keys that were not seen on this pass are collected with ToArray first, because
            // removing entries while enumerating the dictionary's Keys would throw.
            var removed = cards.Keys.Where(key => !keys.Contains(key)).ToArray();
            foreach (var key in removed)
            {
                cards.Remove(key);
            }

            Synchronize(cardsPanel, rows);
            // The library, upload and clear controls are disabled while the composer input is
            // locked.
            foreach (var control in new Control[] { libraryButton, upload, clear })
                control.IsEnabled = !c.IsComposerInputLocked;
        }

        internal void RefreshVideoIdentity()
        {
            // The queued flag merges bursts of property changes into one posted rebuild. The
            // detached check is repeated inside the callback because detachment can happen after
            // posting.
            if (queued || detached) return;
            queued = true;
            Dispatcher.UIThread.Post(() =>
            {
                queued = false;
                if (!detached) VideoIdentitySectionCurrent();
            });
        }

        internal void VideoIdentityChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change of mode index calls Invalidate whatever property raised the event, before
            // the name filter below is applied.
            if (currentMode != c.VideoIdentityIndex)
            {
                currentMode = c.VideoIdentityIndex;
                Invalidate();
            }
            if (e.PropertyName is nameof(ComposerViewModel.VideoIdentityIndex) or
                nameof(ComposerViewModel.VideoUsesSpecifiedModel) or
                nameof(ComposerViewModel.VideoSources) or
                nameof(ComposerViewModel.VideoIdentityPreviewPath) or
                nameof(ComposerViewModel.IsSelfDirectedVideo) or
                nameof(ComposerViewModel.IsComposerInputLocked)) RefreshVideoIdentity();
        }

        /// <summary>
        /// Any change on the appearance image triggers a refresh, which also updates the error
        /// panel that depends on HasErrors.
        /// </summary>
        internal void ImageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            => RefreshVideoIdentity();

        internal void Detached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The flag is set first so that a rebuild already posted is skipped when it runs.
            detached = true;
            Invalidate();
            c.PropertyChanged -= VideoIdentityChanged;
            c.AppearanceImage.PropertyChanged -= ImageChanged;
        }

        internal async Task ChooseIdentityAsync(bool library, string? suppliedPath)
        {
            // Nothing happens unless the video uses a specified model.
            if (c.VideoUsesSpecifiedModel)
            {
                Invalidate();
                // The revision is captured right after Invalidate. Later comparisons drop this
                // pick if another invalidation happens in the meantime.
                var version = revision;
                await window.VideoOwnedAsync(owner, async (owns, outerToken) =>
                {
                    string? chosen = null, chosenModel = null;
                    // The linked source stops the pick when the outer ownership token is cancelled
                    // or when this operation cancels itself.
                    using var operation = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
                    // applies() is checked again after every await, because ownership,
                    // cancellation, revision or mode may have changed while the code was waiting.
                    bool applies() => owns() && !operation.IsCancellationRequested &&
                        revision == version && c.VideoUsesSpecifiedModel;
                    // Stores this operation in active. The finally block at the end clears it only
                    // if no later operation has replaced it.
                    active = operation;
                    if (revision != version)
                    {
                        operation.Cancel();
                        return;
                    }
                    // The model session and generation are read before any await, so a switch of
                    // session during the pick can be detected afterwards.
                    var permittedModel = ModelSession;
                    var permittedGeneration = Interlocked.Read(ref window.modelSessionGeneration);
                    try
                    {
                        if (library)
                        {
                            // A registered creation identity picker takes precedence. Otherwise
                            // the library picker supplies a (model, path) pair, with the path in
                            // Item2 and the model name from Item1.
                            if (window.CreationIdentityPicker is { } request)
                            {
                                var picked = await request().WaitAsync(operation.Token);
                                if (!applies() || picked is null) return;
                                (chosen, chosenModel) = picked.Value;
                            }
                            else
                            {
                                var picked = await window.PickLibraryModelAsync(operation.Token, false, true);
                                if (!applies() || picked is null) return;
                                chosen = picked.Value.Item2; chosenModel = picked.Value.Item1.Name;
                            }
                        }
                        else
                        {
                            // A supplied path skips the picker. Without one, the creation image
                            // picker is used if set, and the window's default image picker
                            // otherwise.
                            chosen = suppliedPath;
                            if (chosen is null)
                            {
                                var pick = window.CreationImagePicker ?? window.picker.PickImageAsync;
                                chosen = await pick().WaitAsync(operation.Token);
                            }
                            if (!applies() || chosen is null) return;
                        }
                        if (!applies()) return;
                        // The screening task is tracked in photoScreenWork while it runs and is
                        // removed in the finally block, even if it is cancelled or throws.
                        var task = window.ScreenPhotoPathsAsync(new[] { chosen }, operation.Token);
                        window.photoScreenWork.Add(task);
                        ImagePickScreening? result;
                        try
                        {
                            result = await task;
                        }
                        finally
                        {
                            window.photoScreenWork.Remove(task);
                        }
                        // 新的交互已取代当前弹窗/取消时静默结束，绝不把过期结果替换记录。
                        if (!applies() || result is null) return;
                        // If no photo is accepted, the record is left unchanged and only the
                        // problem text is shown.
                        if (result.Accepted.Count == 0)
                        {
                            window.notification.Text = "没有加进人物照片 —— " + result.ProblemText;
                            return;
                        }
                        // 这是 await 之前读到的会话；若期间已更换，整次丢弃，不把照片记到资料库下。
                        if (library && (permittedModel != ModelSession || permittedGeneration
                            != Interlocked.Read(ref window.modelSessionGeneration))) return;
                        // A library pick records its path and session. A non-library pick clears
                        // both, but the generation is stored in either case.
                        window.libraryIdentityPath = library ? chosen : null;
                        window.libraryIdentitySession = library ? permittedModel : null;
                        window.libraryIdentityGeneration = permittedGeneration;
                        // Only the first accepted path is applied, together with the model name
                        // from a library pick.
                        c.SetAppearanceImagePath(result.Accepted[0], chosenModel, null);
                        window.notification.Text = "已选择人物照片。" + result.ProblemText;
                    }
                    finally
                    {
                        if (active == operation) active = null;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Links one radio button to one identity-mode value within a picker section.
    /// </summary>
    private sealed class IdentityModeChoice
    {
        public int value;
        public RadioButton radio;
        public AppearancePicker section;

        internal bool Matches(int current) => current == value;

        /// <summary>
        /// Writes to the view model only when the radio becomes checked and the value differs. This
        /// keeps a radio update driven by the view model from writing the same value back.
        /// </summary>
        internal void RadioChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ToggleButton.IsCheckedProperty)
            {
                if (radio.IsChecked == true && section.c.VideoIdentityIndex != value)
                    section.c.VideoIdentityIndex = value;
            }
        }
    }

    private sealed partial class BatchSection
    {
        public bool disposed;
        public string? ownerSession;
        public long ownerGeneration;
        public MainWindow window;
        public BatchViewModel b;
        public bool pickingIdentity;
        public int renderVersion;
        public StackPanel modes;
        public StackPanel form;
        public TextBlock count;
        public bool pending;
        public Grid split;
        public Border rail;
        public EventHandler<SizeChangedEventArgs>? fit;
        public Func<Task>? work;

        /// <summary>
        /// Ownership requires that the section is not disposed and that both the model session and
        /// its generation still match the values captured for this section.
        /// </summary>
        internal bool Owns() => !disposed && ownerSession == ModelSession &&
            ownerGeneration == Interlocked.Read(ref window.modelSessionGeneration);

        /// <summary>
        /// Starts only when the section owns the session and the view model reports that a start is
        /// possible.
        /// </summary>
        internal async Task StartAsync()
        {
            if (Owns() && b.CanStart)
                await b.StartCommand.ExecuteAsync(null);
        }

        internal void Stop()
        {
            if (Owns())
                b.StopCommand.Execute(null);
        }

        internal void RefreshEstimate()
        {
            // The estimate is not refreshed while a batch is running.
            if (Owns() && !b.IsRunning)
                b.RefreshEstimateCommand.Execute(null);
        }

        /// <summary>
        /// Copies the current settings, changes either the image or the video resolution tier,
        /// saves the copy and then refreshes the estimate.
        /// </summary>
        internal void Preference(bool image, string tier)
        {
            var settings = Services.CloneCurrentSettings();
            if (image) settings.DefaultImageResolution = tier;
            else settings.DefaultVideoResolution = tier;
            Services.SaveSettings(settings);
            b.RefreshEstimateCommand.Execute(null);
        }
    }
}
