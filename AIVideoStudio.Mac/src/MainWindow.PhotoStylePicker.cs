/*
 * Builds and runs a modal photo-style picker window on top of the main window. The controller's
 * constructor lays out the whole dialog. That includes a style combo box, a cover area, a
 * horizontal background gallery, and a footer with a status line and cancel/accept buttons. When
 * no styles exist, it shows only a message and a cancel button. A linked cancellation source, a
 * `stopped` flag and a `revision` counter are shared across the work, so `Current` can reject
 * results from earlier selections or after closing. The caller awaits `ShowAsync`, which first
 * runs `Check` and then returns whatever `result` holds once the window closes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed record ReferenceHead(string IdentityPath, bool FaceMayBeCovered);
    /// <summary>
    /// `IsPublic` is true whenever `Public` is set, and `Photos` falls back to an empty list when
    /// `Private` is null, so callers can read photos without null checks.
    /// </summary>
    private sealed record PhotoStyleChoice(string Id, string Name, string Summary, StyleLibraryStyle? Private, PublicStyle? Public, string? SourceStyleName = null)
    {
        public bool IsPublic => Public is not null;
        public IReadOnlyList<StyleLibraryPhoto> Photos => Private?.Photos ?? [];
    }

    private sealed record PhotoStyleSnapshot(StyleShootSelection? Selection);

    private sealed partial class PhotoStylePickerController : IAsyncDisposable
    {
        private readonly MainWindow owner;
        private readonly CloudStyleLibraryClient client;
        private readonly PhotoStyleChoice[] styles;
        /// <summary>
        /// Callback invoked by `Check` right after the cancellation test.
        /// </summary>
        private readonly Action ownership;
        /// <summary>
        /// Linked to the caller's token, so cancelling either the caller or this source cancels
        /// browsing.
        /// </summary>
        private readonly CancellationTokenSource browsing;
        /// <summary>
        /// Initial count of three, so at most three holders can be inside the gate at once.
        /// </summary>
        private readonly SemaphoreSlim gate = new(3);
        /// <summary>
        /// Tasks registered through `Track` and removed again when they finish.
        /// </summary>
        private readonly HashSet<Task> work = [];
        private readonly HashSet<CancellationTokenSource> requests = [];
        private readonly Dictionary<Image, Bitmap> bitmaps = [];
        private readonly List<Action> detach = [];
        private readonly Window window;
        private readonly ComboBox choice;
        private readonly List<StyleBackground> picked = [];
        private readonly Dictionary<string, (Button Tile, TextBlock Caption, StyleBackground Value)> rows = [];
        private readonly Dictionary<string, List<string>> remembered = [];
        private readonly StackPanel gallery;
        private readonly ContentControl cover;
        private readonly TextBlock summary = Text("", 12);
        private readonly TextBlock status = Text("", 12);
        private readonly TextBlock backgroundSummary = Text("", 12);
        private readonly TextBlock sourceStyleName = Text("", 12);
        private readonly Button accept;
        private CancellationTokenSource? metadata;
        private StyleShootSelection? selection;
        private bool stopped;
        private bool loading;
        private bool legacyPublic;
        /// <summary>
        /// Compared against tickets in `Current`; a ticket taken before `revision` changes no
        /// longer counts as current.
        /// </summary>
        private int revision;
        /// <summary>
        /// Returned by `ShowAsync`; it stays null unless something assigns it before the window
        /// closes.
        /// </summary>
        private PhotoStyleSnapshot? result;

        public PhotoStylePickerController(MainWindow owner, CloudStyleLibraryClient client, PhotoStyleChoice[] styles, string? failure, Action ownership, CancellationToken token)
        {
            this.owner = owner;
            this.client = client;
            this.styles = styles;
            this.ownership = ownership;
            browsing = CancellationTokenSource.CreateLinkedTokenSource(token);
            window = new Window { Name = "PhotoStylePicker", Title = "选择拍摄风格", Background = Brush.Parse("#181B20"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            choice = new() { Name = "PhotoStyleChoice", HorizontalAlignment = HorizontalAlignment.Stretch };
            gallery = new StackPanel { Name = "PhotoStyleGallery", Orientation = Orientation.Horizontal, Spacing = 8 };
            cover = new ContentControl { Name = "PhotoStyleCoverHost", HorizontalContentAlignment = HorizontalAlignment.Center };
            status.Name = "PhotoStyleStatus";
            backgroundSummary.Name = "PhotoStyleBackgroundSummary";
            accept = ActionButton("选用风格与背景", "PhotoStyleAccept", Accept);
            accept.IsDefault = true;
            accept.IsEnabled = false;
            accept.Classes.Add("primary");
            // The label "知道了" is used only when there are no styles and no failure text; every
            // other case shows "取消".
            var cancel = ActionButton(styles.Length == 0 && failure is null ? "知道了" : "取消", "PhotoStyleCancel", () => window.Close());
            cancel.IsCancel = true;
            var footer = new StackPanel { Name = "PhotoStyleFooter", Spacing = 8 };
            footer.Children.Add(status);
            // With no styles, the accept button is never added, so the dialog can only be
            // dismissed.
            footer.Children.Add(styles.Length == 0 ? DialogLayout.Actions(cancel) : DialogLayout.Actions(cancel, accept));
            var body = new StackPanel { Spacing = 12 };
            if (styles.Length == 0)
            {
                // The failure text takes priority over the default hint, and the same text is
                // mirrored into the main window's status bar.
                status.Text = failure ?? "暂无可选风格。请先到「风格库」生成新风格，完成风格分析后再回来选择。";
                owner.vm.StatusBar = status.Text;
            }
            else
            {
                // Items are shown in the same order as `styles`, with public styles prefixed by
                // "公共 · ".
                choice.ItemsSource = styles.Select(item => $"{(item.IsPublic ? "公共 · " : "")}{item.Name}").ToArray();
                body.Children.Add(choice);
                var detailRow = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 16 };
                detailRow.Children.Add(cover);
                var detailText = Column(Text("封面只用于展示", 14), summary, sourceStyleName,
                    Text("提交时为本任务重新选择一张隐藏风格参考。人物取商品原图或指定模特；风格不提供人物身份。", 12));
                Grid.SetColumn(detailText, 1);
                detailRow.Children.Add(detailText);
                body.Children.Add(detailRow);
                body.Children.Add(Text("本次拍摄背景", 15));
                body.Children.Add(backgroundSummary);
                body.Children.Add(new ScrollViewer { Content = gallery, Height = 154, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
                body.Children.Add(Text("选用不收费。可多选背景，按点选顺序逐张轮换；环境背景可双击查看。", 12));
                // The handler is attached before `SelectedIndex` is set to 0, so the first style's
                // selection reaches `ChoiceChanged`.
                choice.SelectionChanged += ChoiceChanged;
                choice.SelectedIndex = 0;
            }
            var content = DialogLayout.WithFooter(body, footer, new Thickness(20), 16);
            window.Content = content;
            // Sizes the window once up front, then again on each owner resize through the handler
            // subscribed below.
            Resize();
            owner.SizeChanged += OwnerResized;
            window.Closed += Closed;
        }

        /// <summary>
        /// The prefix keeps public and private styles with the same id apart; a public style with
        /// id "abc" gives "public/abc".
        /// </summary>
        private static string Key(StyleShootSelection selected) => (selected.IsPublic ? "public/" : "private/") + selected.StyleId;

        /// <summary>
        /// The type is trimmed and lowercased first, so " Studio_White " maps to 白棚, while a null
        /// or unknown type falls back to 背景.
        /// </summary>
        private static string Kind(StyleBackground item) => (item.Type?.Trim().ToLowerInvariant()) switch
        {
            "studio_white" => "白棚",
            "studio_plain" => "灰棚",
            "environment" => "环境",
            _ => "背景"
        };

        private void Resize()
        {
            // The size is clamped between the minimum and the cap. An owner 1000 wide gives
            // min(760, max(360, 968)) = 760, and an owner 300 wide gives max(360, 268) = 360.
            window.Width = Math.Min(760, Math.Max(360, owner.Bounds.Width - 32));
            window.Height = Math.Min(740, Math.Max(320, owner.Bounds.Height - 48));
            // Owners no taller than 680 get the smaller 110×132 cover; taller ones get 164×200.
            cover.Width = owner.Bounds.Height <= 680 ? 110 : 164;
            cover.Height = owner.Bounds.Height <= 680 ? 132 : 200;
        }

        private void OwnerResized(object? sender, SizeChangedEventArgs args) => Resize();

        private void Closed(object? sender, EventArgs args) => Stop();

        private void Check()
        {
            // Throws `OperationCanceledException` before `ownership` runs, so a cancelled picker
            // skips the callback.
            browsing.Token.ThrowIfCancellationRequested();
            ownership();
        }

        /// <summary>
        /// A ticket is current only while the picker is not stopped, browsing is not cancelled, and
        /// no newer revision has started.
        /// </summary>
        private bool Current(int ticket) => !stopped && ticket == revision && !browsing.IsCancellationRequested;

        private void Track(Task task)
        {
            lock (work) work.Add(task);
            // Removal happens on a thread-pool continuation, so both it and the add lock the set;
            // ExecuteSynchronously keeps the removal on the thread that finished the task.
            _ = task.ContinueWith(_ => { lock (work) work.Remove(task); return; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public async Task<PhotoStyleSnapshot?> ShowAsync()
        {
            // Runs before the window is shown, so a cancelled picker never opens.
            Check();
            // Completes only when the dialog closes; closing also triggers `Stop` through the
            // `Closed` handler.
            await window.ShowDialog(owner);
            return result;
        }
    }
}
