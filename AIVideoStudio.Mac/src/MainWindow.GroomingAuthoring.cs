/*
 * This code builds and runs the modal grooming-authoring dialog for a library model, constructs
 * the model library view's gallery, filters and action buttons, and manages the view's lifecycle.
 * Active combines the stopped flag, the lifetime token and a session check, and button clicks, the
 * grooming dialog and thumbnail ownership checks all depend on it. The dialog's controls go to a
 * GroomingDialogSession, whose methods the buttons and dialog events call. When the dialog closes,
 * its linked token is cancelled and tracked work is awaited before any bitmap is disposed. Stop
 * cancels the view's token sources, closes tracked dialogs and clears thumbnails and records, and
 * Active stays false from then on.
 */
using System.Text.Json;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelLibraryView
    {
        /// <summary>
        /// Passing null for editing authors a new asset. The method returns at once if the view is
        /// inactive, another dialog is already open, or the view is in picker mode. dialogOpen
        /// blocks re-entry until a finally block clears it.
        /// </summary>
        private async Task ShowGroomingAuthoring(LibraryModel model, ModelGroomingAsset? editing = null)
        {
            if (!Active || dialogOpen || pickerMode) return;
            dialogOpen = true;
            // This token is linked to lifetime, so Stop, which cancels lifetime, also cancels the
            // dialog's work. The using disposes it only after both finally blocks have run.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                var ct = cancel.Token;
                ulong epoch = ModelGroomingSession.Capture();
                var context = ModelGroomingContext.Capture();
                // A pending preview job for this model, if one exists, takes precedence over the
                // edited asset when choosing the bound style.
                var pending = ModelGroomingPreviewJobStore.FindPending(model.ModelId);
                // The first choice has an empty id and stands for not binding any style.
                var styleChoices = new List<GroomingChoice> { new("", "不绑定风格 · 按参考图制作", false) };
                // If pending exists but its StyleId is null, the ?? falls back to editing's
                // StyleId. For example, with no pending job and an edited asset styled "s1", a
                // second choice "s1" is added, named by StyleName or the fallback label.
                if (!string.IsNullOrEmpty(pending?.StyleId ?? editing?.StyleId))
                {
                    styleChoices.Add(new(pending?.StyleId ?? editing!.StyleId!,
                        pending?.StyleName ?? editing?.StyleName ?? "原绑定风格", false));
                }
                // Both lists are handed to the session. The finally block below awaits every task
                // in work and disposes every bitmap in bitmaps.
                var work = new List<Task>();
                var bitmaps = new List<(Image Image, Bitmap Bitmap)>();
                var state = Text("选择参考图，或载入风格已有妆发。", 13, "#A2A7B0");
                state.Name = "ModelGroomingEditorStatus";
                var styles = new ComboBox
                {
                    Name = "ModelGroomingStyle",
                    ItemsSource = styleChoices,
                    SelectedIndex = styleChoices.Count - 1,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                var styleState = Text("风格列表后台同步中，可先按参考图制作。", 12, "#A2A7B0");
                var description = new TextBox
                {
                    Name = "ModelGroomingDescription",
                    AcceptsReturn = true,
                    Text = editing?.Description ?? "",
                    MinHeight = 88,
                    Watermark = "抽取后自动填写英文妆发描述，也可编辑"
                };
                // The default checkbox is hidden for PUBLIC-scoped models.
                var defaults = new CheckBox
                {
                    Name = "ModelGroomingDefault",
                    Content = "设为默认妆发（风格未绑定时使用）",
                    IsChecked = editing?.IsDefault == true,
                    IsVisible = model.Scope != "PUBLIC"
                };
                var referencePreview = new ContentControl
                {
                    Name = "ModelGroomingReferencePreview",
                    Height = 170
                };
                var boardPreview = new ContentControl
                {
                    Name = "ModelGroomingBoardPreview",
                    Height = 170
                };
                // The result preview starts hidden.
                var resultPreview = new ContentControl
                {
                    Name = "ModelGroomingResultPreview",
                    Height = 280,
                    IsVisible = false
                };
                // Two equal star columns: the reference preview goes on the left, the board
                // preview on the right.
                var images = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12 };
                images.Children.Add(Column(Text("参考图 / 头部裁剪", 12, "#F2F3F5"), referencePreview));
                var boardColumn = Column(Text("妆发色板", 12, "#F2F3F5"), boardPreview);
                Grid.SetColumn(boardColumn, 1);
                images.Children.Add(boardColumn);
                // The dialog is created with a placeholder Border, which is replaced by the real
                // layout below. Track registers the dialog so that Stop closes it.
                var dialog = owner.ModelDialog("制作妆发 · " + model.Name, new Border(), 760, 640);
                dialog.Name = "ModelGroomingEditor";
                Track(dialog);
                // The dialog's state, operations and restore run on its closure (GroomingDialogSession, MainWindow.GroomingDialog.cs;
                // its loader in MainWindow.ModelLibraryHandlers.cs).
                var session = new GroomingDialogSession
                {
                    view = this, model = model, editing = editing, ct = ct, dialog = dialog, epoch = epoch, pending = pending,
                    loadingAsset = editing is not null || pending is not null, operationButtons = new List<Button>(),
                    styles = styles, description = description, defaults = defaults, bitmaps = bitmaps, state = state, work = work,
                    head = editing?.SourceCropPath, asset = editing, referencePreview = referencePreview, boardPreview = boardPreview,
                    context = context, resultPreview = resultPreview, cancel = cancel, styleState = styleState
                };
                // The five operation buttons come from the session. Save and generate use this
                // view's Action wrapper instead and are also stored on the session.
                var pick = session.OperationButton("选择参考图", "ModelGroomingPick", session.PickReferenceAsync);
                var extract = session.OperationButton("抽取妆发", "ModelGroomingExtract", session.ExtractBoardAsync);
                var useStyle = session.OperationButton("载入风格妆发", "ModelGroomingUseStyle", session.LoadStyleAsync);
                var viewBoard = session.OperationButton("查看色板", "ModelGroomingViewBoard", session.ViewBoardAsync);
                var exportBoard = session.OperationButton("导出色板", "ModelGroomingExportBoard", session.ExportBoardAsync);
                // Action ignores clicks while the view is inactive, swallows cancellation and
                // shows any other exception message in the library status text.
                var save = session.save = Action("ModelGroomingSave", "保存妆发资产", session.SaveAsync);
                var generate = session.generate = Action("ModelGroomingGenerate", "生成妆发预览 · 50 分", session.GeneratePreviewAsync);
                generate.Classes.Add("primary");
                var close = Action("ModelGroomingEditorClose", "关闭", session.CloseAsync);
                var top = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
                top.Children.Add(pick);
                top.Children.Add(extract);
                top.Children.Add(viewBoard);
                top.Children.Add(exportBoard);
                var bottom = new WrapPanel
                {
                    ItemSpacing = 8,
                    LineSpacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                bottom.Children.Add(close);
                bottom.Children.Add(save);
                bottom.Children.Add(generate);
                var content = Column(
                    Text(model.Name + " · 制作妆发", 22, "#F2F3F5"), state,
                    Column(Text("绑定风格 · 可选", 12, "#F2F3F5"), styles, useStyle, styleState),
                    top, images,
                    Column(Text("妆发描述 · 可编辑", 12, "#F2F3F5"), description),
                    defaults, resultPreview);
                // This replaces the placeholder content only after every control exists.
                dialog.Content = DialogLayout.WithFooter(content, bottom, new Thickness(20), 12);
                var pendingDialog = dialog;
                // Closed and TextChanged are wired to the session before the dialog is shown.
                pendingDialog.Closed += session.OnClosed;
                description.TextChanged += session.OnDescriptionChanged;
                // Subscribed after the content is built, so the restore (and the style list) loads only
                // once the window is shown.
                pendingDialog.Opened += session.OnReloadClick;
                try
                {
                    // This awaits until the dialog closes, whether it is closed by a button, by
                    // the user or by Stop.
                    await dialog.ShowDialog(owner.CurrentDialogOwner());
                }
                finally
                {
                    // Stop every restoration path before releasing bitmaps.
                    cancel.Cancel();
                    try { await Task.WhenAll(work); }
                    catch (OperationCanceledException) { }
                    foreach (var entry in bitmaps)
                    {
                        // Each Image source is cleared before its bitmap is disposed, so no image
                        // keeps rendering a disposed bitmap.
                        entry.Image.Source = null;
                        entry.Bitmap.Dispose();
                    }
                    bitmaps.Clear();
                    dialogOpen = false;
                }
            }
            finally
            {
                // This covers exceptions thrown while building the dialog, before the inner try is
                // reached.
                dialogOpen = false;
            }
        }
        /// <summary>
        /// Session is captured once at construction. SameSession compares it with the current
        /// MainWindow.ModelSession.
        /// </summary>
        public string Session { get; } = MainWindow.ModelSession;
        public Control Root { get; }
        /// <summary>
        /// In picker mode only the session string is compared. Otherwise the account generation
        /// snapshot must also match; Interlocked.Read gives an atomic 64-bit read.
        /// </summary>
        public bool SameSession => Session == MainWindow.ModelSession
            && (pickerMode || accountGeneration == Interlocked.Read(ref owner.modelSessionGeneration));
        public bool Active => !stopped && !lifetime.IsCancellationRequested && SameSession;
        public string? GuidanceSelectedModelId { get; private set; }
        /// <summary>
        /// Returns the visible actions button named "ModelActions-" plus the selected id among the
        /// gallery's visual descendants. It returns null when the view is inactive, nothing is
        /// selected, or no such button is visible.
        /// </summary>
        public Button? GuidanceActionsTarget()
            => !Active || GuidanceSelectedModelId is null ? null : gallery.GetVisualDescendants()
                .OfType<Button>().FirstOrDefault(x => x.Name == "ModelActions-" + GuidanceSelectedModelId
                    && x.IsEffectivelyVisible);
        public ModelLibraryView(MainWindow owner, bool pickerMode, bool allowGroomingLooks = false,
            bool resolveIdentity = false)
        {
            this.owner = owner; this.pickerMode = pickerMode;
            this.allowGroomingLooks = allowGroomingLooks;
            this.resolveIdentity = resolveIdentity;
            // This snapshot ties the view to the current generation; any later change to the
            // owner's counter makes SameSession false outside picker mode.
            accountGeneration = Interlocked.Read(ref owner.modelSessionGeneration);
            client = owner.ModelClient();
            gallery = new WrapPanel
            {
                Name = "ModelGallery",
                Orientation = Orientation.Horizontal,
                ItemSpacing = 12,
                LineSpacing = 12
            };
            status = MainWindow.Text("正在加载模特…", 13, "#ADB4C7");
            status.Name = "ModelStatus";
            create = Action("ModelCreate", "上传模特", () => Edit(null));
            create.Content = MainWindow.Row(MainWindow.OutlineIcon("上传"), MainWindow.Text("上传模特", 13, "#F2F3F5"));
            portrait = Action("ModelPortraitOpen", "制作 AI 模特", OpenPortrait);
            digital = Action("ModelDigitalHumanOpen", "制作数字人", () => OpenDigitalHuman());
            digital.Classes.Add("primary");
            // The upload, portrait and digital-human buttons are hidden in picker mode.
            create.IsVisible = portrait.IsVisible = digital.IsVisible = !pickerMode;
            // Refresh reloads the gallery, then restores the portrait summary outside picker mode
            // only.
            var refresh = Action("ModelRefresh", "刷新", async () =>
            {
                await Refresh();
                if (!pickerMode) await RestorePortraitSummary();
            });
            var actions = new WrapPanel { Name = "ModelPrimaryActions", ItemSpacing = 6, LineSpacing = 6 };
            actions.Children.Add(digital);
            actions.Children.Add(portrait);
            actions.Children.Add(create);
            actions.Children.Add(refresh);
            var heading = new Grid
            {
                Name = "ModelHeading",
                ColumnDefinitions = new("*,Auto"),
                RowSpacing = 12
            };
            heading.Children.Add(MainWindow.Column(
                MainWindow.Text(pickerMode ? "选择模特" : "模特库", 28, "#F2F3F5"),
                MainWindow.Text("保存模特照片，生成时快速选用。选择已有模特免费。", 13, "#ADB4C7")));
            Grid.SetColumn(actions, 1);
            heading.Children.Add(actions);
            empty.Name = "ModelEmpty";
            portraitBadge = MainWindow.Text("", 13, "#B69CFF");
            portraitBadge.Name = "ModelPortraitSummary";
            source = new ComboBox { Name = "ModelSource", ItemsSource = new[] { "全部", "默认模特 · 免费", "我的模特" }, SelectedIndex = 0, MinWidth = 160 };
            gender = new ComboBox { Name = "ModelGender", ItemsSource = new[] { "全部性别", "女", "男" }, SelectedIndex = 0, MinWidth = 120 };
            search = new TextBox { Name = "ModelSearch", Watermark = "搜索模特名字", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Left };
            signedOut = MainWindow.Column();
            signedOut.Children.Add(MainWindow.Text("请先登录，再使用模特库。", 16, "#F2F3F5"));
            // In picker mode the view stops itself before starting login.
            signedOut.Children.Add(Action("ModelSignIn", "登录", async () => { if (pickerMode) Stop(); await owner.Login(); }));
            var filters = new Grid { Name = "ModelFilters", ColumnDefinitions = new("160,*,120"), ColumnSpacing = 12, RowSpacing = 10 };
            source.HorizontalAlignment = gender.HorizontalAlignment = HorizontalAlignment.Left;
            filters.Children.Add(source);
            Grid.SetColumn(search, 1);
            filters.Children.Add(search);
            Grid.SetColumn(gender, 2);
            filters.Children.Add(gender);
            var content = MainWindow.Column(heading, filters,
                status, portraitBadge, signedOut, empty, gallery);
            // The cancel button appears only in picker mode and simply stops the view.
            if (pickerMode) content.Children.Add(Action("ModelPickerCancel", "取消", () => { Stop(); return Task.CompletedTask; }));
            content.Margin = new(pickerMode ? 20 : 0);
            Root = MainWindow.Scroll(content);
            Root.SizeChanged += (_, _) =>
            {
                // The layout stacks when the width inside the margins is below 760. For example,
                // in picker mode a Root 780 wide minus 20 on each side gives 740, so it stacks.
                bool stacked = Root.Bounds.Width - content.Margin.Left - content.Margin.Right < 760;
                // When stacked, actions move under the title, search spans row 0, and source and
                // gender share row 1.
                heading.ColumnDefinitions = new(stacked ? "*" : "*,Auto");
                heading.RowDefinitions = new(stacked ? "Auto,Auto" : "Auto");
                Grid.SetColumn(actions, stacked ? 0 : 1);
                Grid.SetRow(actions, stacked ? 1 : 0);
                filters.ColumnDefinitions = new(stacked ? "*,120" : "160,*,120");
                filters.RowDefinitions = new(stacked ? "Auto,Auto" : "Auto");
                Grid.SetRow(search, 0);
                Grid.SetColumn(search, stacked ? 0 : 1);
                Grid.SetColumnSpan(search, stacked ? 2 : 1);
                Grid.SetRow(source, stacked ? 1 : 0);
                Grid.SetColumn(source, 0);
                Grid.SetRow(gender, stacked ? 1 : 0);
                Grid.SetColumn(gender, stacked ? 1 : 2);
                ArrangeGallery();
            };
            gallery.SizeChanged += (_, _) => ArrangeGallery();
            // Search and gender changes only filter what is already loaded, while a source change
            // reloads through Refresh.
            search.TextChanged += (_, _) => Filter();
            gender.SelectionChanged += (_, _) => Filter();
            source.SelectionChanged += async (_, _) => await Refresh();
            // Loading on attach is skipped if the view became inactive before it was attached.
            Root.AttachedToVisualTree += async (_, _) =>
            {
                if (!Active) return;
                await Refresh();
                if (!pickerMode) await RestorePortraitSummary();
            };
            // Cancelling reads on detach makes Owns false, so in-flight gallery loads are
            // discarded.
            Root.DetachedFromVisualTree += (_, _) => reads.Cancel();
        }
        private Button Action(string name, string label, Func<Task> action)
        {
            var button = new Button { Name = name, Content = label, Margin = new(0, 2, 6, 2), Padding = new(12, 8) };
            button.Click += async (_, _) =>
            {
                // IsEnabled is rechecked here because a click can arrive after an operation has
                // disabled the button.
                if (!Active || !button.IsEnabled) return;
                try { await action(); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (Active) status.Text = ex.Message; }
            };
            return button;
        }

        /// <summary>
        /// A load owns the gallery only if its version equals the current revision, so a newer load
        /// makes older ones stale.
        /// </summary>
        private bool Owns(long version) => Active && revision == version && !reads.IsCancellationRequested;
        /// <summary>
        /// Thumbnail loads must also match thumbnailRevision, see no cancellation on their token,
        /// and have a target still in a visual tree.
        /// </summary>
        private bool OwnsThumbnail(long version, long filterVersion, Control target, CancellationToken ct)
            => Owns(version) && thumbnailRevision == filterVersion && !ct.IsCancellationRequested
               && target.GetVisualRoot() is not null;
        private void ClearThumbnails()
        {
            // The revision is bumped first, so thumbnail loads already in flight fail
            // OwnsThumbnail.
            thumbnailRevision++;
            thumbnailReads?.Cancel();
            thumbnailReads?.Dispose();
            thumbnailReads = null;
            foreach (var lease in thumbnailLeases) lease.Dispose();
            thumbnailLeases.Clear();
            // Image sources are cleared before their bitmaps are disposed below, so no image keeps
            // a disposed bitmap.
            foreach (var image in gallery.GetVisualDescendants().OfType<Image>()) image.Source = null;
            gallery.Children.Clear();
            foreach (var bitmap in bitmaps) bitmap.Dispose();
            bitmaps.Clear();
        }
        public void Track(Window dialog)
        {
            dialogs.Add(dialog);
            // A closed dialog removes itself, so dialogs holds only open windows.
            dialog.Closed += (_, _) => dialogs.Remove(dialog);
        }
        public void Stop()
        {
            // The stopped flag makes Stop idempotent, and once it is set Active is false for good.
            if (stopped) return;
            stopped = true;
            lifetime.Cancel();
            reads.Cancel();
            selection.Cancel();
            summaryReads.Cancel();
            portraitPanel?.Stop();
            digitalPanel?.Stop();
            // ToArray copies the list first, because each Close raises Closed, which removes that
            // dialog from the list during the loop.
            foreach (var dialog in dialogs.ToArray()) dialog.Close();
            ClearThumbnails();
            records.Clear();
            portraitBadge.Text = "";
        }
    }
}
