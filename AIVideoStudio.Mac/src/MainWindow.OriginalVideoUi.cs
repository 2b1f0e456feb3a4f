/*
 * Nested helpers of the main window that keep a photo-batch child window and its running work tied
 * to the main window's current state, and build the reference-video part of the creation form.
 * PhotoBatchWindowClose turns a close caused by the owner closing into a call to the owner's own
 * close flow. PhotoBatchWindowOperationScope is checked while work runs: when any owner state it
 * captured changes, it cancels its token and asks the modal to close. OriginalVideoUi reads
 * ComposerViewModel to show, rebuild and lay out the reference-video controls, and passes picks
 * and clears back to the view model or the owner. CreationFormUi only holds control references for
 * the form.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Mac.Platform;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class PhotoBatchWindowClose
    {
        public Window window = null!;
        public Func<Task> closeOwner = null!;

        public void CloseWindow() => window.Close();

        /// <summary>
        /// When the owner is closing, this window's close is cancelled and closeOwner is started
        /// without being awaited, so the owner's close logic decides whether and when both windows
        /// go away.
        /// </summary>
        public void OnWindowClosing(object? _, WindowClosingEventArgs e)
        {
            if (e.CloseReason == WindowCloseReason.OwnerWindowClosing)
            {
                e.Cancel = true;
                _ = closeOwner();
            }
        }

        /// <summary>
        /// Posting to the UI thread lets callers on other threads, or inside a running handler, ask
        /// for a close that runs afterwards.
        /// </summary>
        public void PostClose() => Avalonia.Threading.Dispatcher.UIThread.Post(window.Close);
    }

    private sealed class PhotoBatchWindowOperationScope
    {
        /// <summary>
        /// Once set, Owns always returns false, and Revoke returns at once on later calls.
        /// </summary>
        public bool revoked;
        public CancellationTokenSource lifetime = null!;
        public MainWindow owner = null!;
        public Control form = null!;
        public JobTaskKind kind;
        public long generation;
        public long epoch;
        public (string Level, string Ratio, string Resolution, int? Duration) session;
        public string signature = null!;
        public Action? requestClose;
        public bool ownerClosing;
        public Task? work;

        /// <summary>
        /// The scope owns its operation only while every value captured at start still matches: the
        /// creation generation, the batch epoch, the task kind, the session tuple and the dialog
        /// input signature. The form must also still be attached, and the owner visible and not
        /// marked closed. The 64-bit counters are read with Interlocked.Read so a concurrent
        /// increment is never seen half-written, and any bump makes the scope stale.
        /// </summary>
        public bool Owns()
        {
            return !revoked && !lifetime.IsCancellationRequested && !owner.photoBatchWindowClosed &&
                   owner.IsVisible && form.GetVisualRoot() is not null && kind == owner.vm.Composer.TaskKind &&
                   generation == System.Threading.Interlocked.Read(ref owner.creationOperationGeneration) &&
                   epoch == System.Threading.Interlocked.Read(ref owner.photoBatchSessionEpoch) &&
                   session == PhotoBatchSession() && signature == owner.VideoDialogInputs();
        }

        public void ThrowIfNotOwned()
        {
            // The exception carries the lifetime token, so code that catches cancellation treats a
            // lost scope like a cancelled token.
            if (!Owns()) { throw new OperationCanceledException(lifetime.Token); }
        }

        /// <summary>
        /// Only the first call cancels the lifetime token and queues the close. The posted lambda
        /// reads requestClose when it runs, so a handler set after Revoke but before the post
        /// executes is still called.
        /// </summary>
        public void Revoke()
        {
            if (revoked) { return; }
            revoked = true;
            lifetime.Cancel();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => requestClose?.Invoke());
        }

        public void OwnerPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs __)
        {
            if (!Owns()) { Revoke(); }
        }

        public void OwnerVisibilityChanged()
        {
            if (!Owns()) { Revoke(); }
        }

        /// <summary>
        /// Detaching from the visual tree revokes the scope without checking Owns.
        /// </summary>
        public void OwnerDetached(object? _, VisualTreeAttachmentEventArgs __) => Revoke();

        /// <summary>
        /// The ownerClosing flag stops a second close request while one is still awaiting. The flag
        /// is cleared in finally, so the owner can be closed again after CanCloseWindowAsync
        /// refused or the work failed.
        /// </summary>
        public async Task OwnerClosingAsync()
        {
            if (ownerClosing || owner.photoBatchWindowClosed) { return; }
            ownerClosing = true;
            try
            {
                // Visibility and the closed flag are checked again after the await, because the
                // window may have changed while the close check ran.
                if (!await owner.CanCloseWindowAsync() || !owner.IsVisible || owner.photoBatchWindowClosed) { return; }
                Revoke();
                // The owner closes only after the revoked work has ended, so that work never runs
                // against a closed window; an exception from the work leaves the owner open.
                if (work is not null) { await work; }
                if (owner.IsVisible) { owner.Close(); }
            }
            finally { ownerClosing = false; }
        }

        public void SetCloseModal(Action close) => requestClose = close;
    }

    private sealed class OriginalVideoUi
    {
        public ComposerViewModel c = null!;
        public MainWindow owner = null!;
        public Control form = null!;
        public Grid grid = null!, options = null!;
        public RadioButton self = null!;
        public Button action = null!;
        public WrapPanel actions = null!;
        public TextBlock actionText = null!;
        public MacMediaPlayer media = null!;
        public Border selfBorder = null!;
        public Button clear = null!;
        public TextBlock errors = null!;
        public WrapPanel referenceList = null!;
        public TextBlock note = null!;
        public string? photoPath;
        public ContentControl selfPhoto = null!;
        public System.ComponentModel.PropertyChangedEventHandler? changed;
        public Grid previews = null!;

        /// <summary>
        /// Builds one segment of the capture-mode group. IsChecked is bound one way to
        /// VideoCaptureIndex == index; for example, with index 2 it is checked only while
        /// VideoCaptureIndex is 2. The handler writes index back only when the radio is checked and
        /// the value differs, so a check set by the binding does not write the same value again.
        /// </summary>
        public RadioButton Radio(string name, string label, int index)
        {
            var text = Text(label, 12, "#F2F3F5");
            text.TextAlignment = TextAlignment.Center;
            var radio = new RadioButton
            {
                Name = name, GroupName = "VideoCaptureMode",
                Content = text,
                MinWidth = 0, Padding = new Thickness(6), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            radio.Classes.Add("photo-segment");
            radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("VideoCaptureIndex")
            {
                Source = c, Mode = Avalonia.Data.BindingMode.OneWay,
                Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(x => x == index)
            });
            radio.IsCheckedChanged += (_, _) => { if (radio.IsChecked == true && c.VideoCaptureIndex != index) { c.VideoCaptureIndex = index; } };
            return radio;
        }

        public Task SelectSelf() => owner.ShowCreationOriginalContentAsync(form);

        /// <summary>
        /// A measured column narrower than 330 gives two columns, with the self radio moved to row
        /// 1 and spanning both. A width of 0 (not yet laid out) or 330 and up keeps three columns
        /// with it in row 0, column 2.
        /// </summary>
        public void LayoutImageShortcut(object? _, SizeChangedEventArgs __)
        {
            var outer = grid.GetVisualAncestors().OfType<Border>().FirstOrDefault(x => x.Name == "CreationVideoPhotographyPanel");
            // Falls back to the options grid's width when no ancestor border with that name
            // exists.
            double columnWidth = ((Control?)outer ?? options).Bounds.Width;
            bool wide = columnWidth > 0 && columnWidth < 330;
            options.ColumnDefinitions = new ColumnDefinitions(wide ? "*,*" : "*,*,*");
            Grid.SetRow(self, wide ? 1 : 0);
            Grid.SetColumn(self, wide ? 0 : 2);
            Grid.SetColumnSpan(self, wide ? 2 : 1);
        }

        public Task SelectFirstFrame() => owner.ShowCreationOriginalContentAsync(form, "replica");

        public void ClearSelection()
        {
            // Batch mode keeps its single shared reference, so it is cleared there instead of the
            // reference list.
            if (c.IsVideoBatch) { c.SetVideoBatchReference(null, null); }
            else { c.ClearReferenceVideos(); }
        }

        public Task RemoveAccessoryRelocationSynchronously() => owner.ShowVideoAccessoryRemovalAsync(form);

        public void LayoutActions(object? _, SizeChangedEventArgs __)
        {
            // For example, a 180-wide panel gives the button 180 and the text 130; a 300-wide
            // panel caps them at 220 and 170. Math.Max keeps the text width at 0 when the button
            // is narrower than 50.
            action.MaxWidth = Math.Min(220, actions.Bounds.Width);
            actionText.MaxWidth = Math.Max(0, action.MaxWidth - 50);
            actionText.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        /// <summary>
        /// Rebuilds every list chip on each call. Chip clicks change the view model and call
        /// Refresh directly, so the list redraws even if no property change arrives.
        /// </summary>
        public void Refresh()
        {
            media.IsVisible = c.ShowSingleVideoReference;
            selfBorder.IsVisible = c.IsSelfDirectedVideo && !c.Video.HasFile;
            actionText.Text = c.IsVideoBatch ? "全部搭配使用同一视频" : c.ReferenceVideoButtonText;
            clear.IsVisible = c.HasReferenceVideoList || c.Video.HasFile; errors.IsVisible = c.Video.HasErrors;
            referenceList.IsVisible = c.ShowReferenceVideoList; referenceList.Children.Clear();
            foreach (var video in c.ReferenceVideos)
            {
                var titleText = Text($"{video.Index}. {video.FileName}", 11, video.IsSelected ? "#D9D0FF" : "#DDE1EA");
                // The " · " separator is added only when StatusLabel is not empty.
                var meta = Text($"{video.MetaLabel}{(video.StatusLabel.Length > 0 ? " · " + video.StatusLabel : "")}", 10, "#9FA8BC");
                var remove = new Button
                {
                    Content = "×", FontSize = 11, Padding = new Thickness(5, 1), MinWidth = 0, MinHeight = 0,
                    Margin = new Thickness(0)
                };
                remove.Click += (_, _) => { c.RemoveReferenceVideo(video); Refresh(); };
                var content = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"), ColumnSpacing = 4 };
                content.Children.Add(Column(titleText, meta));
                Grid.SetColumn(remove, 1); content.Children.Add(remove);
                var chip = new Border
                {
                    Child = content, Padding = new Thickness(7, 4), CornerRadius = new CornerRadius(7),
                    Background = Avalonia.Media.Brush.Parse(video.IsSelected ? "#332D4A" : "#20242E"),
                    BorderBrush = Avalonia.Media.Brush.Parse(video.IsSelected ? "#8F7BD8" : "#343A48"),
                    BorderThickness = new Thickness(1), MaxWidth = 260
                };
                chip.PointerPressed += (_, _) => { c.SelectReferenceVideo(video); Refresh(); };
                referenceList.Children.Add(chip);
            }
            note.Text = c.IsSelfDirectedVideo ? "可选参考视频，按原片动作、镜头和节奏编排。留空则根据穿搭自动编排。" :
                        c.IsVideoGroup ? "所有人物在同一画面出镜；建议参考视频与上传人物数量一致。" :
                        c.IsOriginalMode ? "参考视频提供动作、场景和镜头思路，结合当前穿搭拍摄新片。" :
                        "按商品逐件替换对应位置，新增商品加入画面；未提供的原商品保留，移除项按配置执行。";
            // Pausing when hidden stops playback once the single-video preview is no longer shown.
            if (!media.IsVisible) { media.Pause(); }
            var path = c.AllImagePaths.FirstOrDefault();
            // The photo preview is rebuilt only when the first image path changes, which avoids
            // decoding a 1200-sized preview on every refresh.
            if (path != photoPath)
            {
                photoPath = path;
                selfPhoto.Content = path is null ? Text("请在第一步添加穿搭照片。", 12, "#F2F3F5") : owner.PhotoPreview(path, 1200, ignoreRotation: true);
            }
        }

        public void OnViewModelChanged(object? _, System.ComponentModel.PropertyChangedEventArgs __) => Refresh();

        /// <summary>
        /// Removes the same handler from both the view model and its Video, so a detached form
        /// stops refreshing.
        /// </summary>
        public void Detach(object? _, VisualTreeAttachmentEventArgs __)
        {
            c.PropertyChanged -= changed;
            c.Video.PropertyChanged -= changed;
        }

        public void LayoutPreviews(object? _, SizeChangedEventArgs __)
        {
            var viewport = grid.FindAncestorOfType<ScrollViewer>();
            // With no ScrollViewer ancestor, viewport is null and the comparison is true, so the
            // previews get auto height. The fixed 340 applies only when vertical scrolling is
            // disabled.
            bool scrolling = viewport?.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled;
            previews.Height = scrolling ? double.NaN : 340;
        }

        public async Task Pick(IReadOnlyList<string> paths)
        {
            // Only the first path is used. Non-batch picks run through VideoOwnedAsync, which
            // supplies the ownership check and token used by the selection.
            if (c.IsVideoBatch) { await owner.PickVideoBatchReferenceAsync(form, null, paths[0]); }
            else { await owner.VideoOwnedAsync(form, (owns, ct) => owner.SelectCreationReferenceAsync(paths[0], owns, ct)); }
        }
        public void ShowNotice(string message) => owner.notification.Text = message;
        /// <summary>
        /// Picking is allowed only while composer input is not locked; the folder check below uses
        /// the same rule.
        /// </summary>
        public bool ImageFileAllowed() => !c.IsComposerInputLocked;
        public async Task PickImageFiles(IReadOnlyList<string> paths)
        {
            // Same routing as Pick: the first path becomes the batch reference or the single
            // creation reference.
            if (c.IsVideoBatch) { await owner.PickVideoBatchReferenceAsync(form, null, paths[0]); }
            else { await owner.VideoOwnedAsync(form, (owns, ct) => owner.SelectCreationReferenceAsync(paths[0], owns, ct)); }
        }
        public void ShowImageNotice(string message) => owner.notification.Text = message;
        public bool ImageFolderAllowed() => !c.IsComposerInputLocked;
    }

    private sealed partial class CreationFormUi
    {
        /// <summary>
        /// Holds references to the creation form's controls and view model; no behaviour is defined
        /// in this part of the class.
        /// </summary>
        public ComposerViewModel c = null!;
        public MainWindow owner = null!;
        public Grid form = null!;
        public ScrollViewer viewport = null!;
        public Grid columns = null!;
        public Control photography = null!;
        public Border clothingPanel = null!;
        public Border identityPanel = null!;
        public Border photographyPanel = null!;
        public ScrollViewer identityScroll = null!;
        public ScrollViewer photographyScroll = null!;
        public Grid clothing = null!;
        public Grid modeAliases = null!;
        public Grid sources = null!;
        public Button details = null!;
        public TextBlock subtitle = null!;
    }
}
