/*
 * Opens a model's grooming-look dialog from the model library view and lets only one such dialog
 * run at a time. The dialog layout is built here and handed to a ModelGroomingEditor, which
 * manages the rows, filter, tabs and footer. The dialog is shown modally. When it closes, the
 * dialog's linked token is cancelled, the editor's render counter is bumped, every pending task is
 * awaited and the open flag is cleared. Only then, and only if the editor recorded a create
 * request and the view is still active, does authoring open.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class ModelLibraryView
    {
        private readonly MainWindow owner;
        private readonly bool pickerMode;
        private readonly bool allowGroomingLooks;
        private readonly bool resolveIdentity;
        private readonly CloudModelLibraryClient client;
        /// <summary>
        /// Lives as long as the view; each grooming dialog links its own token to it.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        private readonly CancellationTokenSource selection = new();
        private CancellationTokenSource? reads = new();
        private CancellationTokenSource? thumbnailReads;
        private CancellationTokenSource? summaryReads = new();
        private Task? summaryTracking;
        /// <summary>
        /// Starts with four free slots and allows at most four.
        /// </summary>
        private readonly SemaphoreSlim photos = new(4, 4);
        private readonly HashSet<Window> dialogs = [];
        private readonly List<Bitmap> bitmaps = [];
        private readonly List<ViewportBitmapLease> thumbnailLeases = [];
        private readonly List<LibraryModel> records = [];
        private readonly Dictionary<string, CheckBox> sixViewBoxes = [];
        private string? sixViewModelId;
        private readonly WrapPanel gallery;
        private readonly TextBlock status;
        private readonly TextBlock empty = new();
        private readonly TextBlock portraitBadge;
        private readonly ComboBox source;
        private readonly ComboBox gender;
        private readonly TextBox search;
        private readonly Button create;
        private readonly Button portrait;
        private readonly Button digital;
        private readonly StackPanel signedOut;
        private long revision;
        private long thumbnailRevision;
        private bool stopped;
        /// <summary>
        /// Set while a grooming dialog is showing, so further requests are ignored until it closes.
        /// </summary>
        private bool dialogOpen;
        private bool selecting;
        private ModelPortraitPanel? portraitPanel;
        private DigitalHumanPanel? digitalPanel;
        /// <summary>
        /// Readonly, so it stays fixed for the life of the view.
        /// </summary>
        private readonly long accountGeneration;
        /// <summary>
        /// Receives the chosen model together with a string value.
        /// </summary>
        public Action<LibraryModel, string>? OnSelected;

        private async System.Threading.Tasks.Task ShowGrooming(LibraryModel model)
        {
            // A second request while a dialog is open, or once the view is inactive, returns
            // without doing anything.
            if (dialogOpen || !Active) return;
            dialogOpen = true;
            // Linked to the view's lifetime, so stopping the view also cancels this dialog's work.
            // Cancelling it at close leaves the view untouched. The using block disposes it only
            // after the pending tasks have been awaited below.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = cancellation.Token;
            var images = new List<(Image Picture, Bitmap Bitmap)>();
            var pending = new List<Task>();
            // A separate local list, distinct from the gallery's field, so the dialog's thumbnails
            // are released with the dialog alone.
            var thumbnailLeases = new List<ViewportBitmapLease>();
            TextBlock state = MainWindow.Text("正在后台同步，原图仅在查看或选用时下载。", 13, "#ADB4C7");
            state.Name = "ModelGroomingStatus";
            StackPanel rows = new() { Spacing = 12, Name = "ModelGroomingRows" };
            TextBox filter = new() { Name = "ModelGroomingSearch", Watermark = "搜索风格或妆发描述" };
            ComboBox tabs = new() { Name = "ModelGroomingTab", ItemsSource = new[] { "已生成 Look", "妆发色板" }, SelectedIndex = 0 };
            Grid content = new() { RowDefinitions = new("Auto,Auto,*,Auto"), Margin = new(20), RowSpacing = 12 };
            content.Children.Add(MainWindow.Column(MainWindow.Text(model.Name + " · 妆发 Look", 22, "#F2F3F5"), state));
            var toolbar = new Grid { ColumnDefinitions = new("150,*"), ColumnSpacing = 12 };
            toolbar.Children.Add(tabs); Grid.SetColumn(filter, 1); toolbar.Children.Add(filter);
            Grid.SetRow(toolbar, 1); content.Children.Add(toolbar);
            var scroll = new ScrollViewer { Content = rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            Grid.SetRow(scroll, 2); content.Children.Add(scroll);
            var dialog = owner.ModelDialog("模特妆发 Look", content, 760, 640); Track(dialog);
            // The dialog's rows, filtering, syncing and mutations live in the editor; this method
            // owns the window and what happens after it closes.
            var editor = new ModelGroomingEditor
            {
                view = this, model = model, pending = pending, dialog = dialog, token = token, cancellation = cancellation,
                rows = rows, filter = filter, tabs = tabs, state = state, metadataReady = Task.CompletedTask,
                thumbnailLeases = thumbnailLeases, images = images
            };
            // Closing goes through the editor, so its state is settled before the window shuts.
            var close = Action("ModelGroomingClose", "关闭", editor.Close);
            WrapPanel footer = new() { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            editor.footer = footer;
            // Picker mode only selects looks, so the create button is left out.
            if (!pickerMode) footer.Children.Add(Action("ModelGroomingCreate", "制作妆发", editor.RequestCreate));
            footer.Children.Add(close); Grid.SetRow(footer, 3); content.Children.Add(footer);
            // Cancel any loads first so that none of them sets a source on an image after it has
            // been cleared, then release the thumbnails and decoded bitmaps.
            dialog.Closed += editor.OnDialogClosed;
            dialog.Closed += (_, _) => editor.ReleaseImages();
            filter.TextChanged += editor.OnFilterChanged;
            tabs.SelectionChanged += editor.OnTabChanged;
            dialog.Opened += editor.OnDialogOpened;
            // The await returns when the dialog closes. The finally block runs even if showing it
            // throws.
            try { await dialog.ShowDialog(owner.CurrentDialogOwner()); }
            finally
            {
                cancellation.Cancel();
                // Bumped after cancelling so the editor can tell that its dialog has ended.
                editor.render++;
                // ToArray takes a snapshot of the pending list. The cancellations expected from
                // the step above are swallowed.
                try { await Task.WhenAll(pending.ToArray()); } catch (OperationCanceledException) { }
                dialogOpen = false;
            }
            // Authoring opens only after dialogOpen is cleared, so the authoring flow is not
            // blocked by the guard at the top. editRequested is passed through to it.
            if (editor.createRequested && Active) await ShowGroomingAuthoring(model, editor.editRequested);
        }
    }
}
