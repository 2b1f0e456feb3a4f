/*
 * Builds the video half of the creation page: the on-camera person section, the reference video
 * player, and the two video-side modal dialogs. CreationVideoIdentity builds the controls and
 * binds the mode radios and the outfit checkbox to the composer. It then passes every control to
 * an AppearancePicker, which reacts to composer and image changes. CreationVideoMedia wires a
 * ReferenceVideoPlayer to composer, settings, window-close and detach events. Each dialog entry
 * point blocks re-entry with a flag and runs through WithVideoDialogAsync, which records the
 * inputs at opening (including the VideoDialogInputs signature) and removes its handlers when the
 * dialog ends.
 */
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
    /// <summary>
    /// Returns a column holding the heading, a single-person panel (mode radios, action buttons,
    /// outfit checkbox, note, preview frame), a multiple-person panel (note and card row) and an
    /// error line. The section object is created first so handlers can point at it, but its control
    /// fields are filled only at the end. The closing VideoIdentitySectionCurrent call syncs the
    /// section with the composer once, before any change event arrives.
    /// </summary>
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
        // The section's state and handlers are AppearancePicker (MainWindow.VideoSourcesEditor.cs, MainWindow.AppearancePicker.cs).
        var section = new AppearancePicker { c = composer, window = this, owner = owner, heading = heading, single = single, actions = actions, cards = new() };

        for (var index = 0; index < 3; index++)
        {
            // A C# for-loop variable is shared across iterations, so the index is copied to keep
            // 0, 1 and 2 distinct in each IdentityModeChoice and converter.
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
            // IdentityModeChoice (MainWindow.AppearancePicker.cs) checks the radio of the current index and writes
            // the index back only when the radio becomes checked.
            var choice = new IdentityModeChoice { value = value, radio = radio, section = section };
            // OneWay, so when the radio group unchecks a radio, the binding never pushes a value
            // into the composer. The composer's index drives every radio through choice.Matches.
            radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(
                nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.VideoIdentityIndex))
            {
                Source = composer,
                Mode = Avalonia.Data.BindingMode.OneWay,
                Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(choice.Matches)
            });
            // Clicks reach the composer only through this handler, because the binding above does
            // not write back.
            radio.PropertyChanged += choice.RadioChanged;
            choices.Children.Add(radio);
        }

        // Both buttons start async work on the section: picking from the model library, or picking
        // an image file.
        var library = Button("从模特库选择", section.ChooseFromLibraryAsync);
        library.Name = "CreationLibraryIdentity";
        var upload = Button("上传人物照片", section.ChooseFileAsync);
        upload.Name = "CreationAppearanceUpload";
        // Both buttons get the same compact size and spacing and sit together in the actions row.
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
        // TwoWay, so ticking the box writes PreserveReferenceOutfit straight to the composer
        // without any handler.
        preserveOutfit.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(
            nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.PreserveReferenceOutfit))
        {
            Source = composer,
            Mode = Avalonia.Data.BindingMode.TwoWay
        });
        // The checkbox shows only while the composer's ShowPreserveReferenceOutfit is true; the
        // bound value stays in place while hidden.
        preserveOutfit.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding(
            nameof(AIVideoStudio.App.ViewModels.ComposerViewModel.ShowPreserveReferenceOutfit))
        {
            Source = composer,
            Mode = Avalonia.Data.BindingMode.OneWay
        });
        ToolTip.SetTip(preserveOutfit, "不替换任何服装：01 图片只提供指定人物的脸和发型，保留参考视频原穿搭与配饰。");
        panelControls.Children.Add(preserveOutfit);
        // Starts empty; the control is handed to the section as its note at the end of setup.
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
        // The upload button and the preview area both accept dropped image files. Drops go to
        // section.UseDroppedAsync, messages to ShowNotification, and CanChange gates the drop. The
        // batch session is read through a lambda at drop time, not fixed when this page is built.
        foreach (var region in new Control[] { upload, imageHost })
            FileInputBehavior.Attach(
                region,
                FileInputKind.Image,
                section.UseDroppedAsync,
                section.ShowNotification,
                section.CanChange,
                () => PhotoBatchSession(),
                true,
                true);
        imageLayer.Children.Add(imageHost);
        // The clear button shares the grid cell with the preview host. Because it is added after
        // the host, it draws on top of the image.
        var clear = Button("×", section.ClearAppearance);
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
        // Fixed 140 by 180 frame; ClipToBounds keeps the preview image inside the rounded corners.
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

        // The multiple-person panel is added beside the single one. The section receives both,
        // along with the card row that holds per-person cards.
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
        // Shows the Errors text of the composer's AppearanceImage, so failures with the appearance
        // image appear under both panels.
        var errors = BoundText(vm.Composer.AppearanceImage, nameof(AIVideoStudio.App.ViewModels.MediaAssetViewModel.Errors), 12, "#F1706F");
        errors.Name = "VideoIdentityErrors";
        errors.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(errors);

        // Another build's candidate-mask view (Publish/PreparePreview on SessionPhotoImageSource,
        // CandidateRole) stood here; this build refreshes through AppearancePicker (MainWindow.AppearancePicker.cs).
        section.multiple = multiple;
        section.clear = clear;
        section.errors = errors;
        section.note = note;
        section.multipleNote = multipleNote;
        section.imageHost = imageHost;
        section.cardsPanel = cardRow;
        section.libraryButton = library;
        section.upload = upload;
        // Seeded with the composer's index at build time, before the change handlers are attached
        // below.
        section.currentMode = composer.VideoIdentityIndex;
        // The composer and its image usually outlive this column, so these subscriptions keep the
        // section reachable until removed. Detached is the teardown hook wired here.
        composer.PropertyChanged += section.VideoIdentityChanged;
        composer.AppearanceImage.PropertyChanged += section.ImageChanged;
        column.DetachedFromVisualTree += section.Detached;
        section.VideoIdentitySectionCurrent();
        return column;
    }

    public Action<string>? CreationVideoOriginalOpener { get; set; }

    /// <summary>
    /// The player wrapper holds the batch session current when the page is built, plus the
    /// composer. It returns only the inner MacMediaPlayer control, so the wrapper lives on through
    /// the handlers subscribed here.
    /// </summary>
    private Control CreationVideoMedia(Control owner)
    {
        // The player's source, grant and teardown are ReferenceVideoPlayer (MainWindow.BatchPageHandlers.cs):
        // it plays the composer's video while the batch session it was made in holds, and is disposed after.
        var media = new ReferenceVideoPlayer { owner = this, c = vm.Composer, session = PhotoBatchSession(), player = new MacMediaPlayer { Name = "CreationVideoReferencePlayer" } };
        media.player.OriginalRequested += media.OnOriginalRequested;
        media.c.PropertyChanged += media.OnComposerChanged;
        media.c.Video.PropertyChanged += media.OnVideoChanged;
        // SettingsChanged is a static event, so it keeps the player wrapper reachable until the
        // handler is removed.
        AIVideoStudio.App.Services.SettingsChanged += media.OnSettingsChanged;
        this.Closed += media.OnWindowClosed;
        owner.DetachedFromVisualTree += media.OnDetached;
        // Loads the composer's current video once, so the player does not wait for the first
        // change event.
        media.Reload();
        return media.player;
    }

    /// <summary>
    /// Serializes every input the video dialogs depend on into one JSON string used as an ownership
    /// signature. Each image, product image, appearance and video path contributes its size and
    /// last-write ticks. A missing file gives 0 and 0, and a null appearance or video path becomes
    /// "". For example, overwriting an image at the same path usually changes its size or ticks, so
    /// the string differs and a dialog opened earlier no longer matches.
    /// </summary>
    private string VideoDialogInputs()
    {
        var composer = vm.Composer;
        // Anonymous type members serialize in declaration order, so identical inputs always give
        // an identical string.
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

    /// <summary>
    /// Opens the original-content dialog at most once at a time. The flag is cleared in finally, so
    /// an exception or cancellation does not leave the entry point blocked.
    /// </summary>
    private async Task ShowCreationOriginalContentAsync(Control form, string? initialMode = null)
    {
        if (originalContentOpen) return;
        originalContentOpen = true;
        try
        {
            // The dialog is OriginalContentLauncher.ShowAsync (MainWindow.BatchPageHandlers.cs: OriginalContentDialog
            // with this session's scene billing and talking-workflow attempts); another build's AppWindow card stood here.
            await WithVideoDialogAsync(form, new OriginalContentLauncher { owner = this, initialMode = initialMode }.ShowAsync);
        }
        finally { originalContentOpen = false; }
    }

    /// <summary>
    /// Same re-entry guard as the original-content dialog, here for the accessory removal dialog.
    /// </summary>
    private async Task ShowVideoAccessoryRemovalAsync(Control form)
    {
        if (accessoryRemovalOpen) return;
        accessoryRemovalOpen = true;
        try
        {
            // The callback receives the ownership check, the lifetime token, the owner-closing
            // callback and a way to register a modal close action.
            await WithVideoDialogAsync(form, async (check, ct, closeOwner, registerClose) =>
            {
                // The choices and their save are AccessoryRemovalForm (MainWindow.BatchPageHandlers.cs); another build's
                // AppWindow card with frame tests stood here.
                var dialog = new AccessoryRemovalForm
                {
                    owner = this, check = check, closeOwner = closeOwner,
                    selected = vm.Composer.CaptureVideoAccessoryRemoval().ToHashSet(),
                    grid = new Grid { Name = "AccessoryRemovalChoices", ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnSpacing = 20, RowSpacing = 8 },
                    custom = new TextBox { Name = "RemoveAccessoryCustom", Text = vm.Composer.RemoveVideoAccessoryCustom, Watermark = "其他配饰，如：手表、腰带、手套", AcceptsReturn = true, MinHeight = 64, MaxLength = 600 },
                    error = Text("", 12, "#F1706F"),
                    window = new Window { Name = "AccessoryRemovalDialog", Title = "移除配饰", Width = 470, Height = 470, MinWidth = 320, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#202026") }
                };
                // Six fixed accessory choices, each turned into a check control by AddChoice.
                // ToArray makes the lazy Select run now, before the window content is assembled.
                dialog.checks = new (VideoAccessory key, string label)[]
                {
                    (VideoAccessory.Hat, "帽子"), (VideoAccessory.Glasses, "眼镜"), (VideoAccessory.Earrings, "耳饰"),
                    (VideoAccessory.Necklace, "项链"), (VideoAccessory.Scarf, "围巾"), (VideoAccessory.Bag, "包")
                }.Select(dialog.AddChoice).ToArray();
                // Sizes the new window against this main window before content is set.
                DialogLayout.Fit(dialog.window, this);
                // One close helper is shared by the cancel button, the window's Closing event, the
                // registered close action and the token registration, so every exit path closes
                // the dialog the same way.
                var close = new PhotoBatchWindowClose { window = dialog.window, closeOwner = closeOwner };
                var save = Button("保存", dialog.Save);
                save.Name = "AccessoryRemovalSave";
                save.Classes.Add("primary");
                var cancel = Button("取消", close.CloseWindow);
                cancel.Name = "AccessoryRemovalCancel";
                cancel.IsCancel = true;
                dialog.window.Content = DialogLayout.WithFooter(Column(new Control[]
                {
                    Text("移除配饰", 20, "#F2F3F5"),
                    Text("可多选。只移除原视频中的配饰；有对应新商品时替换为新商品。", 13, "#F2F3F5"),
                    dialog.grid,
                    Text("其他配饰（用逗号或顿号分隔）", 12, "#F2F3F5"),
                    dialog.custom,
                    Text("保存后，下次自动沿用此配置。", 12, "#F2F3F5"),
                    dialog.error
                }), DialogLayout.Actions(cancel, save), new Thickness(20), 12);
                dialog.window.Closing += close.OnWindowClosing;
                // Lets the ownership scope close this modal when ownership is lost.
                registerClose(close.PostClose);
                // Cancelling the lifetime posts a close to the dialog. Disposing the registration
                // once the dialog returns stops later cancellations from touching a closed window.
                using var registration = ct.Register(close.PostClose);
                // Checks ownership once more before showing, so a change during setup fails before
                // the window opens.
                check();
                await dialog.window.ShowDialog(this);
            });
        }
        finally { accessoryRemovalOpen = false; }
    }

    /// <summary>
    /// The dialog is owned by a PhotoBatchWindowOperationScope (MainWindow.OriginalVideoUi.cs): it holds while
    /// the task kind, creation generation, batch session and the video inputs stay as they were
    /// when it opened; any change, a detached form or a closing owner revokes it and closes the
    /// dialog. Cancellation ending the dialog is treated as a normal close.
    /// </summary>
    private async Task WithVideoDialogAsync(Control form, Func<Action, CancellationToken, Func<Task>, Action<Action>, Task> show)
    {
        // Linked to the photo screen's lifetime, so ending that screen also cancels the dialog.
        // Disposal at method exit releases the link.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(photoScreenLifetime.Token);
        // Records the task kind, creation generation, session epoch, session and input signature
        // as they stand at opening. Interlocked.Read gives whole 64-bit reads of counters that may
        // be written from other threads.
        var scope = new PhotoBatchWindowOperationScope
        {
            lifetime = lifetime, owner = this, form = form, kind = vm.Composer.TaskKind,
            generation = Interlocked.Read(ref creationOperationGeneration),
            epoch = Interlocked.Read(ref photoBatchSessionEpoch),
            session = PhotoBatchSession(), signature = VideoDialogInputs()
        };
        // Composer and video changes, plus the form detaching, all feed the scope so it can revoke
        // ownership.
        vm.Composer.PropertyChanged += scope.OwnerPropertyChanged;
        vm.Composer.Video.PropertyChanged += scope.OwnerPropertyChanged;
        form.DetachedFromVisualTree += scope.OwnerDetached;
        // Settings may change off the UI thread; the ownership check reads controls, so it runs there.
        Action settingsChanged = () => Dispatcher.UIThread.Post(scope.OwnerVisibilityChanged);
        AIVideoStudio.App.Services.SettingsChanged += settingsChanged;
        try
        {
            // The dialog task is stored on the scope before it is awaited, so the scope can reach
            // the running dialog.
            scope.work = show(scope.ThrowIfNotOwned, lifetime.Token, scope.OwnerClosingAsync, scope.SetCloseModal);
            await scope.work;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Removes all four handlers whether the dialog ended normally, was cancelled or threw,
            // so the scope stops reacting once the dialog is gone.
            vm.Composer.PropertyChanged -= scope.OwnerPropertyChanged;
            vm.Composer.Video.PropertyChanged -= scope.OwnerPropertyChanged;
            form.DetachedFromVisualTree -= scope.OwnerDetached;
            AIVideoStudio.App.Services.SettingsChanged -= settingsChanged;
        }
    }
}
