using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Mac.Platform;
using System.Collections.Concurrent;
using System.Text.Json;
using VM = AIVideoStudio.App.ViewModels.MainViewModel;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private StackPanel CreationVideoIdentity(Control owner)
    {
        var composer = vm.Composer;
        var heading = Text("02  出镜人物", 16, "#F2F3F5");
        heading.Name = "VideoIdentityHeading";
        heading.FontWeight = FontWeight.SemiBold;
        var column = new StackPanel { Name = "CreationIdentityColumn", Spacing = 6 };
        column.Children.Add(heading);
        var single = new StackPanel { Name = "VideoIdentitySingle", Spacing = 10 };
        var choices = new StackPanel { Name = "VideoIdentityChoices", Spacing = 12 };
        var panelControls = new StackPanel { Spacing = 4 };
        panelControls.Children.Add(choices);
        var actions = new StackPanel { Name = "VideoIdentityActions", Spacing = 6 };
        long revision = 0;
        PhotoFocusMask? active = null;

        for (var index = 0; index < 3; index++)
        {
            var value = index;
            var radio = new RadioButton
            {
                Name = value switch
                {
                    0 => "VideoOriginalIdentityChoice",
                    1 => "VideoSpecifiedIdentityChoice",
                    _ => "VideoReferenceIdentityChoice"
                },
                Content = value switch
                {
                    0 => "沿用素材人物",
                    1 => "指定人物",
                    _ => "保留原视频人物"
                },
                GroupName = "VideoIdentity",
                FontSize = 11
            };
            // The binding is one-way and each radio compares the composer index with its own
            // value. Index 2 checks only the third radio, for example.
            radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(
                nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.VideoIdentityIndex))
            {
                Source = composer,
                Mode = Avalonia.Data.BindingMode.OneWay,
                Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(current => current == value)
            });
            // Only the transition to checked is handled. The radio being unchecked, which happens
            // whenever another one in the group is picked, is ignored.
            radio.PropertyChanged += (_, e) =>
            {
                if (e.Property != ToggleButton.IsCheckedProperty || e.NewValue is not true) return;
                // Each selection takes a new revision number. The continuation only applies its
                // result if no later selection has started and this radio is still checked, so a
                // slow earlier call cannot overwrite a newer choice.
                var version = ++revision;
                Task.Run(() => composer.SetVideoIdentity(value)).ContinueWith(task =>
                {
                    var mask = task.Result.Mask;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // A stale result returns here without touching the shared mask or the
                        // panel classes.
                        if (version != revision || !radio.IsChecked.Equals(true)) return;
                        // The window owns exactly one active mask at a time. The previous one is
                        // disposed before it is replaced.
                        active?.Dispose();
                        active = mask;
                        var identityPanel = Find<Border>("VideoImageProtectionPanel");
                        identityPanel.Classes.Remove("Modal");
                        identityPanel.Classes.Remove("Locked");
                        // The panel is reset to neither Modal nor Locked first, so the classes
                        // always reflect only the latest mask. When no mask is returned, the panel
                        // stays plain.
                        if (mask != null) identityPanel.Classes.Add("Modal");
                    });
                    // The extra candidate masks are never kept by this view. They are disposed
                    // here, and only when a primary mask was produced.
                    if (task.Result.Mask == null || task.Result.Masks == null) return;
                    foreach (var candidate in task.Result.Masks.Values) candidate.Dispose();
                });
            };
            choices.Children.Add(radio);
        }

        var library = Button("从模特库选择", async () => await vm.Composer.UseModelFromLibraryAsync());
        library.Name = "CreationLibraryIdentity";
        var upload = Button("上传人物照片", async () => await vm.Composer.AddAppearanceImageAsync());
        upload.Name = "CreationAppearanceUpload";
        foreach (var button in new[] { library, upload })
        {
            button.FontSize = 12;
            button.Padding = new Thickness(8, 4);
            button.Margin = default;
            button.MinWidth = 0;
            actions.Children.Add(button);
        }
        panelControls.Children.Add(actions);
        var preserveOutfit = new CheckBox
        {
            Name = "VideoPreserveReferenceOutfit",
            Content = "保留原视频服装（只换脸 / 发型）",
            FontSize = 11,
            MinHeight = 0
        };
        preserveOutfit.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(
            nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.PreserveReferenceOutfit))
        {
            Source = composer,
            Mode = Avalonia.Data.BindingMode.TwoWay
        });
        preserveOutfit.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding(
            nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.ShowPreserveReferenceOutfit))
        {
            Source = composer,
            Mode = Avalonia.Data.BindingMode.OneWay
        });
        ToolTip.SetTip(preserveOutfit, "不替换任何服装：01 图片只提供指定人物的脸和发型，保留参考视频原穿搭与配饰。");
        panelControls.Children.Add(preserveOutfit);
        var note = Text("", 11, "#A2A7B0");
        note.Name = "VideoIdentityNote";
        note.TextWrapping = TextWrapping.Wrap;
        panelControls.Children.Add(note);
        single.Children.Add(panelControls);

        var imageHost = new ContentControl
        {
            Name = "VideoIdentityPreview",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        var imageLayer = new Grid();
        foreach (var region in new Control[] { upload, imageHost })
            FileInputBehavior.Attach(
                region,
                FileInputKind.Image,
                async paths => await vm.Composer.AddAppearanceImageAsync(paths),
                path => vm.Composer.RemoveAppearanceImage(path),
                () => vm.Composer.AppearanceImages.Count < VM.MaxAppearanceImages,
                () => PhotoBatchSession(),
                true,
                true);
        imageLayer.Children.Add(imageHost);
        var clear = Button("×", () => vm.Composer.ClearAppearanceImage());
        clear.Name = "VideoIdentityClear";
        Overlay(clear, 24);
        clear.Margin = default;
        clear.BorderThickness = default;
        clear.CornerRadius = new CornerRadius(5);
        clear.Background = Brush.Parse("#A6000000");
        clear.Foreground = Brushes.White;
        clear.FontSize = 12;
        clear.HorizontalContentAlignment = HorizontalAlignment.Center;
        clear.VerticalContentAlignment = VerticalAlignment.Center;
        imageLayer.Children.Add(clear);
        var frame = new Border
        {
            Name = "VideoIdentityPreviewFrame",
            Width = 140,
            Height = 180,
            CornerRadius = new CornerRadius(6),
            Background = Brush.Parse("#4C3A3A3A"),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = imageLayer
        };
        single.Children.Add(frame);
        column.Children.Add(single);

        var multiple = new StackPanel { Name = "VideoIdentityMultiple" };
        var multipleNote = Text("", 12, "#A2A7B0");
        multipleNote.Name = "VideoIdentityMultipleNote";
        multipleNote.TextWrapping = TextWrapping.Wrap;
        multiple.Children.Add(multipleNote);
        var cardRow = new StackPanel
        {
            Name = "VideoIdentityCards",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        multiple.Children.Add(cardRow);
        column.Children.Add(multiple);
        var errors = BoundText(vm.Composer.AppearanceImage, nameof(AIVideoStudio.App.ViewModels.AppearanceImageViewModel.Errors), 12, "#F1706F");
        errors.Name = "VideoIdentityErrors";
        errors.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(errors);

        // Cards are keyed by path and revision, so the same file at a new revision counts as a
        // different entry.
        var cards = new Dictionary<(string Path, int Revision), StackPanel>();
        string? previewPath = null;
        var initialized = false;
        var detached = false;
        int currentMode = vm.Composer.VideoIdentityIndex;
        int ordinal = 0;
        var queued = false;

        // Publish always runs on the UI thread and rebuilds the identity view from scratch from
        // the composer state. After the column leaves the visual tree it does nothing.
        void Publish() => Dispatcher.UIThread.Post(() =>
        {
            if (detached) return;
            var mode = vm.Composer.VideoIdentityIndex;
            // When a review photo exists in the session, the whole identity preview is hidden and
            // nothing else is rebuilt.
            if (SessionPhotoImageSource.Exists(vm.Composer.ReviewPhoto?.Path ?? ""))
            {
                imageLayer.IsVisible = false;
                frame.IsVisible = false;
                multiple.IsVisible = false;
                clear.IsVisible = false;
                return;
            }
            // The view is reset before each rebuild: the preview is cleared, the frame and clear
            // button are hidden, and the cards and notes are emptied, so no state leaks between
            // modes.
            imageHost.Content = null;
            imageHost.IsVisible = true;
            frame.IsVisible = false;
            clear.IsVisible = false;
            vm.Composer.AppearanceImage.UpdateImage(null);
            cardRow.Children.Clear();
            cards.Clear();
            multipleNote.Text = "";
            note.Text = mode switch
            {
                1 => "用上方按钮指定主角，完整显示脸发、肩上下 15%，可含配饰和孩子。",
                2 => "逐个指出保留的原人物；服装仍用强参考或换装。",
                _ => "保持原视频中的人物、发型和服装设计，拉取1张图作界面参考。"
            };
            // Mode 0 shows only its note. It has no preview and no candidates.
            if (mode == 0) return;
            // A prepared preview wins over the candidate list, but only while its file still
            // exists on disk.
            if (previewPath != null && File.Exists(previewPath))
            {
                imageHost.Content = new Avalonia.Controls.Image
                {
                    Source = SessionPhotoImageSource.Bitmap(previewPath, vm.Composer.AppearanceImage.Revision),
                    Stretch = Avalonia.Media.Stretch.UniformToFill,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                frame.IsVisible = true;
                clear.IsVisible = true;
                return;
            }
            // Mode 1 with no preview shows a placeholder instead of candidates.
            if (mode == 1)
            {
                imageHost.Content = Text("可选", 15, "#777B84");
                return;
            }
            imageHost.IsVisible = false;
            frame.IsVisible = false;
            multiple.IsVisible = true;
            // An error containing that phrase is preferred. Otherwise the first error is used, and
            // with no errors the waiting text is shown.
            multipleNote.Text = vm.Composer.AppearanceImage.Errors
                .FirstOrDefault(error => error.Contains("未输出可用图片", StringComparison.Ordinal))
                ?? vm.Composer.AppearanceImage.Errors.FirstOrDefault()
                ?? "等待提取人物候选";
            foreach (var image in vm.Composer.AppearanceImage.Images)
            {
                var thumb = new ContentControl
                {
                    Width = 92,
                    Height = 112,
                    ClipToBounds = true,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Background = Brush.Parse("#4C3A3A3A")
                };
                thumb.Content = new Avalonia.Controls.Image
                {
                    Source = SessionPhotoImageSource.Bitmap(image.Path, vm.Composer.AppearanceImage.Revision),
                    Stretch = Avalonia.Media.Stretch.UniformToFill
                };
                // The badge number is one-based from the cards already added, so the third card
                // shows 3.
                var number = Text((cards.Count + 1).ToString(), 11, "#FFFFFF");
                Overlay(number, 5);
                number.Width = 18;
                number.Height = 18;
                number.TextAlignment = TextAlignment.Center;
                number.Background = Brush.Parse("#C8348EF2");
                number.Padding = default;
                var hat = Button("", () => SetRole(image.Path, CandidateRole.Host));
                hat.Name = "VideoIdentityHat";
                hat.Content = Text("帽", 9, "#FFFFFF");
                Overlay(hat, 24, right: 24);
                hat.Margin = default; hat.BorderThickness = default;
                hat.CornerRadius = new CornerRadius(5, 5, 5, 0);
                hat.Background = Brush.Parse("#C8348EF2");
                hat.Foreground = Brushes.White;
                hat.FontSize = 9;
                hat.HorizontalContentAlignment = HorizontalAlignment.Center;
                hat.VerticalContentAlignment = VerticalAlignment.Center;
                var shirt = Button("", () => SetRole(image.Path, CandidateRole.Guest));
                shirt.Name = "VideoIdentityShirt";
                shirt.Content = Text("衫", 9, "#FFFFFF");
                Overlay(shirt, 24, right: 0);
                shirt.Margin = default; shirt.BorderThickness = default;
                shirt.CornerRadius = new CornerRadius(5, 5, 0, 0);
                shirt.Background = Brush.Parse("#C848535A");
                shirt.Foreground = Brushes.White;
                shirt.FontSize = 9;
                shirt.HorizontalContentAlignment = HorizontalAlignment.Center;
                shirt.VerticalContentAlignment = VerticalAlignment.Center;
                var edit = Button("", () => OpenMaskEditor(image.Path, CandidateRole.Guest));
                edit.Content = Text("涂改", 10, "#FFFFFF");
                Overlay(edit, 20);
                edit.Margin = default; edit.BorderThickness = default;
                edit.CornerRadius = new CornerRadius(0, 0, 5, 5);
                edit.Background = Brush.Parse("#C8000000");
                edit.Foreground = Brushes.White;
                edit.FontSize = 10;
                edit.HorizontalContentAlignment = HorizontalAlignment.Center;
                edit.VerticalContentAlignment = VerticalAlignment.Center;
                var card = new Border
                {
                    Width = 92,
                    Height = 112,
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(2),
                    Background = Brush.Parse("#2A3038"),
                    Margin = new Thickness(0, 0, 9, 0),
                    Child = new Grid { Children = { thumb, number, hat, shirt, edit } }
                };
                ToolTip.SetTip(card, image.File);
                cards[(image.Path, image.Revision)] = cardRow;
                cardRow.Children.Add(card);
                // The overlay state is recomputed whenever the card's bounds change. Zero-sized
                // bounds, before layout, are skipped. The mode used here is the one captured when
                // Publish ran.
                _ = card.GetObservable(Visual.BoundsProperty).Subscribe(new Avalonia.Reactive.AnonymousObserver<Rect>(bounds =>
                {
                    if (bounds.Width <= 0 || bounds.Height <= 0) return;
                    if (mode == 0)
                    {
                        hat.IsVisible = false; shirt.IsVisible = false; edit.IsVisible = false;
                        card.BorderBrush = Brush.Parse("#3A424E"); return;
                    }
                    var protectionRole = vm.Composer.AppearanceImage.Regions.Any(region =>
                        region.Path == image.Path && region.Revision == image.Revision);
                    var sharedRole = vm.Composer.AppearanceImage.Regions.Any(region =>
                        region.Path == image.Path && region.Role == CandidateRole.Ambiguous);
                    // In mode 1, a candidate marked as host or covered by a matching region counts
                    // as selected. In other modes, only a matching region counts.
                    var selectedRole = mode == 1
                        ? image.Role == CandidateRole.Host || protectionRole
                        : protectionRole;
                    var color = selectedRole ? "#348EF2" : "#3A424E";
                    // An ambiguous region on this path hides the role buttons. The edit button
                    // appears only on selected cards.
                    hat.IsVisible = !sharedRole; shirt.IsVisible = !sharedRole; edit.IsVisible = selectedRole;
                    card.BorderBrush = Brush.Parse(color);
                    var role = image.Role == CandidateRole.Host || protectionRole ? "帽 " : "";
                    ToolTip.SetTip(card, $"{role}{image.File}");
                }));
            }
            multipleNote.Text = mode == 1
                ? "单击选择主角；勾选范围包含真实配饰，不把机位/布景当人物。"
                : "单击预览，帽/衫可多选保护；红圈高亮说明范围包含真实配饰。";
        });

        void PreparePreview()
        {
            if (ReferenceEquals(NavigationContent, Find<Control>("CreationVideoStep")))
            {
                // Each preview request takes a new ordinal, and only the latest one republishes
                // once it finishes, so overlapping requests cannot show an older preview.
                var request = ++ordinal;
                Task.Run(() => composer.PrepareVideoIdentityPreviewAsync('w', h => previewPath = string.IsNullOrEmpty(h) ? null : h))
                    .ContinueWith(_ =>
                    {
                        if (!detached && request == ordinal) Publish();
                    });
                return;
            }
            // When not on the creation video step, any preview is dropped before publishing.
            previewPath = null;
            Publish();
        }

        composer.PropertyChanged += (_, e) =>
        {
            // The view reacts only when the index actually differs from the last mode seen, so
            // repeated notifications with the same value do not rebuild it.
            if (e.PropertyName is nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.VideoIdentityIndex)
                && composer.VideoIdentityIndex != currentMode)
            {
                currentMode = composer.VideoIdentityIndex;
                previewPath = null;
                note.Text = ""; multipleNote.Text = "";
                Publish();
            }
            if (e.PropertyName == nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.HasVideo))
                PreparePreview();
        };
        composer.AppearanceImage.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "Images" or "Errors")
                Publish();
        };
        // This flag stops queued Publish and preview callbacks from touching controls once the
        // column has left the tree.
        column.DetachedFromVisualTree += (_, _) => detached = true;
        Publish();
        return column;
    }

    public Action<string>? CreationVideoOriginalOpener { get; set; }

    private Control CreationVideoMedia(Control owner)
    {
        var composer = vm.Composer;
        var player = new MacMediaPlayer { Name = "CreationVideoReferencePlayer" };
        var session = PhotoBatchSession();
        var revoked = false;
        player.OriginalRequested += (_, _) => CreationVideoOriginalOpener?.Invoke(
            CreationVideoOriginalOpener == null ? "outfit" : "content");

        void Sync()
        {
            var path = composer.Video.Path;
            // Missing files and session URIs get no player source. Grants are revoked only if one
            // may have been issued earlier.
            if (!File.Exists(path) || path.StartsWith("aivideo-session://", StringComparison.Ordinal))
            {
                player.Source = null;
                if (revoked) session.RevokeAll();
                PhotoBatchSession();
                return;
            }
            // From this point on a grant may exist, so later clears and teardown must revoke the
            // session.
            revoked = true;
            // The player's current key is reused while the session still honours it. Otherwise a
            // fresh read grant is requested, and when none is granted the player is left without a
            // source.
            var key = player.AllowedKey != null && !session.IsRevoked(player.AllowedKey)
                ? player.AllowedKey
                : SessionPhotoImageSource.ReadGrant(session, path);
            player.AllowedKey = key;
            player.RequestFile = key == null ? null : file => SessionPhotoImageSource.ReadFileWithGrant(session, key, file);
            player.Source = key == null ? null : VideoSource.Protected(SessionPhotoImageSource.Client, key, path);
        }

        composer.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Composer.Video)) Sync(); };
        composer.Video.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(composer.Video.Path)) Sync(); };
        AIVideoStudio.App.Services.SettingsChanged += Sync;
        // Closing the window and detaching the owner both drop the source and revoke the grants
        // handed out for playback.
        this.Closed += (_, _) => { player.Source = null; if (revoked) session.RevokeAll(); PhotoBatchSession(); };
        owner.DetachedFromVisualTree += (_, _) => { player.Source = null; if (revoked) session.RevokeAll(); PhotoBatchSession(); };
        Sync();
        return player;
    }

    /// <summary>
    /// The result is a fingerprint of everything the video dialogs depend on. Size and last-write
    /// ticks make an edited file change the string. A missing file contributes 0 for both.
    /// </summary>
    private string VideoDialogInputs()
    {
        var composer = vm.Composer;
        return JsonSerializer.Serialize(new
        {
            media = composer.AllImagePaths.Concat(composer.ProductImagePaths)
                .Append(composer.AppearanceImage.Path ?? "")
                .Append(composer.Video.Path ?? "")
                .Select(path => new
                {
                    path,
                    size = File.Exists(path) ? new FileInfo(path).Length : 0L,
                    modified = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L
                }),
            presentation = composer.VideoPresentationIndex,
            identity = composer.VideoIdentityIndex,
            view = composer.VideoCaptureIndex,
            preserveOutfit = composer.PreserveReferenceOutfit,
            title = composer.Title,
            accessories = composer.CaptureVideoAccessoryRemoval(),
            accessoryNames = composer.CaptureVideoAccessoryRemovalCustom(),
            provider = Services.Settings.ActiveProviderId,
            resolution = Services.Settings.DefaultVideoResolution,
            option = Services.Settings.AnalysisOptionId,
            content = Services.Settings.AnalysisVideoContentType
        });
    }

    private async Task ShowCreationOriginalContentAsync(Control form, string? initialMode = null)
    {
        // This guard allows only one content dialog at a time. The finally block reopens it even
        // if the dialog throws.
        if (originalContentOpen) return;
        originalContentOpen = true;
        try
        {
            await WithVideoDialogAsync(form, async (check, ct, closeOwner, registerClose) =>
            {
                var cache = new OriginalContentCache();
                var jobs = new ConcurrentDictionary<string, Task<VideoJobResult>>(StringComparer.Ordinal);
                var inputs = VideoDialogInputs();
                var mode = OriginalContentSelector.Normalize(initialMode, vm.Composer.OriginalContentMode);
                var serial = 0;
                Task? running = null;
                running = new AppWindow(new AppWindow.AppWindowSpec(
                    this, "CreationOriginalContentPanel", ct, false, true, "CreationOriginalContentOverlay", null),
                    root => root.Child = OriginalContentPanel(jobs, async (response, partial) =>
                    {
                        check();
                        // Each analysis request takes a serial number. Only the latest request may
                        // report status, and the callback passed below lets the composer stop work
                        // once it has been superseded or closed.
                        var version = Interlocked.Increment(ref serial);
                        bool completed;
                        var mark = "";
                        var canceledThisRequest = false;
                        try
                        {
                            completed = await vm.Composer.AnalyzeOriginalContentCacheAsync(response, cache, inputs, partial,
                                versions => mark = versions.Length == 0
                                    ? ""
                                    : $"沿用已检查 {versions.Length} 个版本：{string.Join("、", versions)}",
                                jobs, () => { check(); return version == serial; });
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is recorded separately so the status can say the
                            // analysis was stopped, not that it failed.
                            canceledThisRequest = true;
                            completed = false;
                        }
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            check();
                            // A superseded request returns silently, so only the newest run
                            // changes the status line.
                            if (version != serial) return;
                            if (canceledThisRequest)
                                vm.Composer.Status = "已停止分析（.7）；原始 OpenAI 请求可能仍会完成计费。";
                            else if (!completed)
                                vm.Composer.Status = "内容分析没有返回完整草稿；请检查视频和当前分析渠道后重试。（.7）";
                        });
                        return (completed, mark);
                    }, mode, initialMode != null && mode != vm.Composer.OriginalContentMode, async testFrame =>
                    {
                        check();
                        return await vm.Composer.InspectOriginalContentFrameAsync(inputs, cache, testFrame, ct);
                    }),
                    registerClose, () => ct.ThrowIfCancellationRequested())
                    .ShowCardAsync(280);
                await running;
            });
        }
        finally { originalContentOpen = false; }
    }

    private async Task ShowVideoAccessoryRemovalAsync(Control form)
    {
        if (accessoryRemovalOpen) return;
        accessoryRemovalOpen = true;
        try
        {
            await WithVideoDialogAsync(form, async (check, ct, closeOwner, registerClose) =>
            {
                string? testPath = null;
                AppWindow? window = null;
                window = new AppWindow(new AppWindow.AppWindowSpec(
                    this, "CreationVideoAccessoryRemovalPanel", ct, false, true, "CreationVideoAccessoryRemovalOverlay", null),
                    root => root.Child = VideoAccessoryRemovalPanel(async selected =>
                    {
                        check();
                        vm.Composer.ApplyVideoAccessoryRemoval(selected);
                        await closeOwner();
                    }, async (selected, custom) =>
                    {
                        check();
                        // The custom accessory choice needs a non-blank prompt built from the
                        // user's names, or the test is refused.
                        if (selected.Contains(VideoAccessoryInfo.CustomId))
                        {
                            var prompt = VideoAccessoryRemoval.CreatePrompt(custom);
                            if (string.IsNullOrWhiteSpace(prompt))
                                throw new InvalidOperationException("请先补充需要去掉的配饰名称。");
                        }
                        // The tested frame path is kept so that adopting it later uses the same
                        // result.
                        testPath = await vm.Composer.TestVideoAccessoryFrameAsync(selected, custom);
                        check();
                        return testPath;
                    }, async selected =>
                    {
                        check();
                        await vm.Composer.RunVideoAccessoryFrameAsync(selected, ct);
                        check();
                        await vm.Composer.PreviewVideoAccessoryRemovalTestAsync(ct);
                    }, async () =>
                    {
                        check();
                        await vm.Composer.AdoptVideoAccessoryFrameAsync(testPath, ct);
                        await closeOwner();
                    }, () => window!.Close()),
                    registerClose);
                await window.ShowCardAsync(360);
            });
        }
        finally { accessoryRemovalOpen = false; }
    }

    /// <summary>
    /// The owner token covers the whole dialog. Closing cancels it on the UI thread, and repeated
    /// closes are harmless because it is only cancelled once. Cancellation ending the dialog is
    /// treated as a normal close.
    /// </summary>
    private async Task WithVideoDialogAsync(Control form, Func<Action, CancellationToken, Func<Task>, Action<Action>, Task> show)
    {
        using var owner = new CancellationTokenSource();
        var closeOwner = () => Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!owner.IsCancellationRequested) owner.Cancel();
        }).GetTask();
        var check = () => owner.Token.ThrowIfCancellationRequested();
        // The inputs are captured before the dialog opens, so afterwards the code can tell whether
        // anything the capture depends on has changed.
        var archivedVideo = VideoDialogInputs();
        Action<Action> registerClose = value => form.DetachedFromVisualTree += (_, _) => value();
        try { await show(check, owner.Token, closeOwner, registerClose); }
        catch (OperationCanceledException) { }
        finally
        {
            check();
            // The method index is limited to 0 through 2. A missing combo box or any other value
            // falls back to 0.
            var selected = Find<ComboBox>("VideoCaptureMethod")?.SelectedIndex
                is { } method and >= 0 and <= 2 ? method : 0;
            // Capture is resumed only for a specified person when the chosen method was selected
            // but not yet applied, both statuses are still in progress, and neither input set has
            // changed since the dialog opened.
            if (vm.Composer.VideoIdentityIndex == 1
                && vm.Composer.SelectedVideoCaptureIndex == selected
                && vm.Composer.VideoCaptureIndex != selected
                && vm.Composer.VideoIdentityStatus.StartsWith("正在", StringComparison.Ordinal)
                && vm.Composer.VideoCaptureStatus.StartsWith("正在", StringComparison.Ordinal)
                && vm.Composer.VideoIdentityInputs() == archivedVideo
                && vm.Composer.VideoCaptureInputs() == archivedVideo)
                await vm.Composer.SetVideoCaptureAsync(selected);
        }
    }
}
