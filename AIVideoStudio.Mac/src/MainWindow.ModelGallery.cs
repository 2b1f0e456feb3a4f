/*
 * Loads model records from a cloud client, filters them by name and gender into a gallery of
 * cards, and loads each card's thumbnail through a lease that can stop and retry it. Refresh owns
 * the reads cancellation source and the revision counter. Filter links its thumbnail source to
 * reads, so replacing reads in a new refresh also cancels the old thumbnail loads, and captured
 * version numbers are checked before late results are applied. Picker mode turns a card click into
 * a selection handed to OnSelected; otherwise cards offer preview, digital-human, edit and delete
 * actions. Dialog actions share the dialogOpen flag, and a portrait badge is polled while its job
 * is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media.Immutable;
using static AIVideoStudio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Services;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelLibraryView
    {
        /// <summary>
        /// Cancelling and replacing reads aborts the previous refresh's list calls and, through the
        /// linked thumbnail source, its thumbnail loads. The incremented revision is captured and
        /// checked with Owns after the await, before records are touched.
        /// </summary>
        private async Task Refresh()
        {
        if (!Active) return;
        reads.Cancel();
        reads.Dispose();
        reads = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = reads.Token;
        var selectedScope = source.SelectedIndex;
        var version = ++revision;
        ClearThumbnails();
        records.Clear();
        empty.IsVisible = false;
        // With no account token the signed-out notice is shown, the creation buttons are disabled
        // and the method returns before any network call.
        signedOut.IsVisible = string.IsNullOrWhiteSpace(Settings.CloudAccountToken);
        portrait.IsEnabled = create.IsEnabled = digital.IsEnabled = !signedOut.IsVisible;
        if (signedOut.IsVisible) { status.Text = "登录后可查看默认免费模特和我的模特。"; return; }
        status.Text = "正在加载模特…";
        try
        {
            // Scope 0 lists both scopes in parallel and concatenates them, e.g. 3 public plus 2
            // own gives 5 records. Scope 1 passes true to ListAsync and any other index passes
            // false.
            var list = selectedScope == 0
                ? (await Task.WhenAll(client.ListAsync(token, true), client.ListAsync(token, false))).SelectMany(x => x).ToList()
                : await client.ListAsync(token, selectedScope == 1);
            // A refresh that has been superseded while awaiting leaves records and status alone.
            if (!Owns(version)) return;
            records.AddRange(list);
            status.Text = $"{list.Count} 位模特";
            Filter();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Owns(version)) { status.Text = ex.Message + " 请点刷新重试。"; empty.Text = "加载失败，仍可刷新或重新登录。"; empty.IsVisible = true; } }
        }
        /// <summary>
        /// Cards are rebuilt from records on every call. ClearThumbnails runs first, so the old
        /// cards' loads stop before new leases start.
        /// </summary>
        private void Filter()
        {
        if (!Active) return;
        ClearThumbnails();
        thumbnailReads = CancellationTokenSource.CreateLinkedTokenSource(reads.Token);
        sixViewBoxes.Clear();
        // A remembered six-view choice is dropped when its model is no longer among the loaded
        // records.
        if (sixViewModelId != null && records.All(x => x.ModelId != sixViewModelId)) sixViewModelId = null;
        var filterVersion = thumbnailRevision;
        var ct = thumbnailReads.Token;
        var query = (search.Text ?? "").Trim();
        // Gender index 0 gives an empty matchGender, which skips the gender test. An empty query
        // matches every name; otherwise the match ignores case under the current culture.
        var matchGender = gender.SelectedIndex == 1 ? "FEMALE" : gender.SelectedIndex == 2 ? "MALE" : "";
        foreach (var model in records.Where(x => (string.IsNullOrWhiteSpace(query) || x.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)) && (matchGender.Length == 0 || x.Gender == matchGender)))
        {
            var photo = new ContentControl{Name = "ModelPhoto-" + model.ModelId, Height = 220, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Content = Text("正在载入照片…", 12, "#ADB4C7")};
            var nameText = Text(model.Name, 15, "#F2F3F5");
            nameText.MaxLines = 1;
            nameText.TextWrapping = TextWrapping.NoWrap;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(nameText, model.Name);
            // In picker mode a click selects the model. Otherwise a click, a double tap, or Enter
            // or Space opens the original-photo preview.
            var btn = Action((pickerMode ? "ModelSelect-" : "ModelPreview-") + model.ModelId, "", () => pickerMode ? Select(model) : PreviewOriginal(model));
            if (!pickerMode)
            {
                btn.DoubleTapped += (_, _) => _ = PreviewOriginal(model);
                // The handler runs while the key event tunnels down, before the button itself
                // handles it, and it marks the key handled.
                btn.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key is Key.Enter or Key.Space) { e.Handled = true; _ = PreviewOriginal(model); } }, RoutingStrategies.Tunnel);
            }
            btn.Content = photo;
            btn.Padding = new Thickness();
            btn.Margin = new Thickness();
            btn.Classes.Add("media-action");
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(btn, (pickerMode ? "选用模特：" : "查看模特原图：") + model.Name);
            ToolTip.SetTip(btn, pickerMode ? "点击照片选用此模特" : "双击照片查看原图");
            var nameRow = new Grid{ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6};
            nameRow.Children.Add(nameText);
            // The menu appears outside picker mode, or in picker mode only when grooming looks are
            // allowed. In picker mode it then holds only the grooming entry.
            if (!pickerMode || (pickerMode && allowGroomingLooks))
            {
                var grooming = Action("ModelGrooming-" + model.ModelId, "妆发 Look", () => ShowGrooming(model));
                var actions = new List<Button>();
                if ((pickerMode ? allowGroomingLooks && grooming != null : grooming != null)) actions.Add(grooming);
                // The label reads as an adjustment only for a digital human the user can edit;
                // edit and delete need CanEdit as well.
                if (!pickerMode) actions.Add(Action("ModelDigitalHuman-" + model.ModelId, model.IsDigitalHuman && model.CanEdit ? "调整数字人…" : "用于制作数字人…", () => OpenDigitalHuman(model)));
                if (!pickerMode && model.CanEdit) actions.Add(Action("ModelEdit-" + model.ModelId, "编辑模特…", () => Edit(model)));
                if (!pickerMode && model.CanEdit) actions.Add(Action("ModelDelete-" + model.ModelId, "删除模特…", () => Delete(model)));
                var actionsButton = ActionMenu("ModelActions-" + model.ModelId, model.Name + "的更多操作", actions.ToArray());
                Grid.SetColumn(actionsButton, 1);
                nameRow.Children.Add(actionsButton);
            }
            var hasGrooming = model.HasGrooming ? " · 有妆发 Look" : "";
            var column = Column(btn, nameRow, Text((model.Gender == "MALE" ? "男" : "女") + " · " + (model.Scope == "PUBLIC" ? "默认模特 · 免费" : "我的模特") + hasGrooming, 11, "#ADB4C7"));
            column.Spacing = 8;
            if (pickerMode && resolveIdentity)
            {
                var sixView = new CheckBox{Name = "ModelSixView-" + model.ModelId, Content = "使用六视图身份（不裁脸）", FontSize = 11, IsChecked = sixViewModelId == model.ModelId};
                // Checking one box records its model and unchecks every other box, so at most one
                // stays checked. Unchecking a box leaves sixViewModelId unchanged.
                sixView.IsCheckedChanged += (_,_) => { if (sixView.IsChecked != true) return; sixViewModelId = model.ModelId; foreach (var other in sixViewBoxes.Values.Where(x => !ReferenceEquals(x, sixView))) other.IsChecked = false; };
                sixViewBoxes[model.ModelId] = sixView;
                ToolTip.SetTip(sixView, "六视图会作为完整身份参考发送，不再裁成头部；适合需要保留发型长度和肩部的关系。");
                column.Children.Add(sixView);
            }
            var card = Card(column);
            card.Width = 240;
            card.Margin = new Thickness(0,4,0,8);
            card.Padding = new Thickness(10);
            card.Background = Brush.Parse("#1D222C");
            card.BorderBrush = Brush.Parse("#343B4A");
            card.CornerRadius = new CornerRadius(12);
            gallery.Children.Add(card);
            // loadVersion and filterVersion are captured per card and passed to OwnsThumbnail
            // inside LoadThumbnail.
            var loadVersion = revision;
            // The lease runs LoadThumbnail with the filter's token. It places the decoded bitmap
            // in the photo slot, or a retry message when loading fails.
            var thumb = new ViewportBitmapLease(
                photo,
                ct,
                token => LoadThumbnail(model, photo, loadVersion, filterVersion, token),
                bitmap => photo.Content = new Image { Source = bitmap },
                exception => photo.Content = Text("预览已停止；滚动到此处可重试。", 12, "#ADB4C7"));
            thumbnailLeases.Add(thumb);
        }
        // The text tells an empty library apart from a filter with no match. It is shown only when
        // no card was built and the user is signed in.
        empty.Text = records.Count == 0 ? (pickerMode ? "模特库还没有照片。先到模特库上传或制作，再回来选择。" : "还没有模特，上传照片或制作 AI 模特后即可选用。") : "没有找到符合条件的模特。";
        empty.IsVisible = gallery.Children.Count == 0 && !signedOut.IsVisible;
        ArrangeGallery();
        }
        /// <summary>
        /// The columns are sized from a 232 unit stride with 12 units of spacing. For a width of
        /// 1000: floor(1012/232) = 4 columns, and the item width is min(280, floor(964/4)) = 241.
        /// Photo height is min(280, max(160, 215 × 1.2)) = 258.
        /// </summary>
        private void ArrangeGallery()
        {
        var width = gallery.Bounds.Width;
        // Before layout the width is 0, so nothing is resized until bounds exist.
        if (width <= 0) return;
        var columns = Math.Max(1, (int)Math.Floor((width + 12) / 232));
        var itemWidth = Math.Min(280, Math.Floor((width - (columns - 1) * 12) / columns));
        gallery.ItemWidth = itemWidth;
        foreach (var card in gallery.Children.OfType<Border>())
        {
            card.Width = itemWidth;
            foreach (var photo in card.GetVisualDescendants().OfType<ContentControl>().Where(c => c.Name?.StartsWith("ModelPhoto-", StringComparison.Ordinal) == true))
                photo.Height = Math.Min(280, Math.Max(160, (itemWidth - 26) * 1.2));
        }
        }
        /// <summary>
        /// The photos semaphore limits how many thumbnails download at once. entered ensures
        /// Release runs only after a successful WaitAsync; a wait cancelled while queued releases
        /// nothing. Ownership is rechecked after the wait and again after the download.
        /// </summary>
        private async Task<Bitmap?> LoadThumbnail(LibraryModel model, ContentControl target, long version, long filterVersion, CancellationToken ct)
        {
        var entered = false;
        string path;
        try
        {
            await photos.WaitAsync(ct);
            entered = true;
            if (!OwnsThumbnail(version, filterVersion, target, ct)) return null;
            path = await client.PhotoAsync(model, ct);
            if (!OwnsThumbnail(version, filterVersion, target, ct)) return null;
            // For PUBLIC scope models, a head crop is derived into a per-model cache folder and
            // used if the file exists; otherwise the downloaded photo is used. Decoding runs off
            // the UI thread at 400 pixels wide, with cancellation checked before and after the
            // crop.
            return await Task.Run(() => { ct.ThrowIfCancellationRequested(); var thumbPath = path; if (string.Equals(model.Scope, "PUBLIC", StringComparison.OrdinalIgnoreCase)) { var cache = Path.Combine(AppPaths.RootDirectory, "model-cache", "avatars", model.ModelId); var derived = HeadCrop.Derive(path, cache, Logger.Write, null, 0.7, 0.3, 0.65); if (!string.IsNullOrWhiteSpace(derived) && File.Exists(derived)) thumbPath = derived; } ct.ThrowIfCancellationRequested(); using var stream = File.OpenRead(thumbPath);
            return Bitmap.DecodeToWidth(stream, 400);
        }, ct);
        }
        finally
        {
            if (entered) photos.Release();
        }
        }
        /// <summary>
        /// selecting blocks a second selection while one is in progress. The model is fetched again
        /// before use, and the checks after each await stop work once the view is inactive or
        /// selection is cancelled.
        /// </summary>
        private async Task Select(LibraryModel model)
        {
        if (selecting || !Active) return;
        selecting = true;
        GuidanceSelectedModelId = model.ModelId;
        status.Text = "正在载入已检验的原图…";
        var ct = selection.Token;
        try
        {
            var fresh = await client.GetAsync(model.ModelId, ct, model.Scope == "PUBLIC");
            if (!Active || ct.IsCancellationRequested) return;
            var path = await client.PhotoAsync(fresh, ct);
            if (!Active || ct.IsCancellationRequested) return;
            // A model chosen through the six-view box keeps its whole photo; any other model's
            // path is replaced with the result of ModelLibraryIdentity.ResolveAsync.
            if (resolveIdentity && sixViewModelId == fresh.ModelId) Logger.Write("身份图：用户选择六视图整图，保留完整身份参考，不裁脸。");
            else if (resolveIdentity) { var original = path; path = await Task.Run(() => ModelLibraryIdentity.ResolveAsync(client, fresh, original, ct), ct); if (!Active || ct.IsCancellationRequested) return; }
            // Opening the file as a Bitmap before OnSelected means an unreadable image throws into
            // the catch below and the handler is not called.
            using var preview = new Bitmap(path);
            OnSelected?.Invoke(fresh, path);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Active) status.Text = ex.Message.Contains("不完整", StringComparison.Ordinal) ? ex.Message + "（原图无效）请重试选择。" : ex.Message + " 请重试选择。"; }
        finally { selecting = false; }
        }
        /// <summary>
        /// The preview list is built from the records matching the current search and gender. Each
        /// entry fetches its photo only when requested, and the start index is the clicked model's
        /// position, or 0 when it is absent.
        /// </summary>
        private async Task PreviewOriginal(LibraryModel model)
        {
        if (dialogOpen || !Active) return;
        dialogOpen = true;
        try
        {
            var visible = records.Where(x => (gender.SelectedIndex == 0 || x.Gender == (gender.SelectedIndex == 1 ? "FEMALE" : "MALE")) && x.Name.Contains(search.Text?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();
            var entries = visible.Select(m => new ImagePreviewEntry(m.Name, async ct =>
            {
                var fresh = await client.GetAsync(m.ModelId, ct, m.Scope == "PUBLIC");
                // Throwing cancellation when the view is inactive stops the preview from loading
                // further photos.
                if (!Active) throw new OperationCanceledException();
                return await client.PhotoAsync(fresh, ct);
            })).ToArray();
            await owner.ShowImagePreviewAsync(entries, Math.Max(0, Array.IndexOf(visible, model)), () => Active);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Active) status.Text = "原图未能打开：" + ex.Message; }
        finally { dialogOpen = false; }
        }
        /// <summary>
        /// A null model opens an upload dialog with a new GUID id; a model that cannot be edited
        /// returns at once. dialogOpen stays set until the dialog closes.
        /// </summary>
        private async Task Edit(LibraryModel? model)
        {
        if (dialogOpen || !Active || (model != null && !model.CanEdit)) return;
        dialogOpen = true;
        try
        {
            var id = model?.ModelId ?? Guid.NewGuid().ToString();
            var name = new TextBox { Name = "ModelEditName", MaxLength = 100, Watermark = "输入模特名字", Text = model?.Name ?? "" };
            var choice = new ComboBox { Name = "ModelEditGender", ItemsSource = new[] { "女", "男" }, SelectedIndex = model?.Gender == "MALE" ? 1 : 0 };
            var preview = new ContentControl { Name = "ModelEditPreview", Content = Text("上传清晰的完整照片", 13, "#F2F3F5") };
            var error = Text("", 13, "#F1706F"); error.Name = "ModelEditStatus";
            var dialog = owner.ModelDialog(model == null ? "上传模特" : "修改模特", new Border(), 540, 690);
            Track(dialog);
            // The dialog's pick, save, cancel and closing run on a ModelEditor holding its state.
            var editor = new ModelEditor { view = this, model = model, dialog = dialog, preview = preview, error = error, name = name, choice = choice, id = id };
            var upload = editor.upload = Action("ModelEditPhoto", "选择 / 更换完整照片", editor.Choose);
            // Image file input on either the upload button or the preview goes to the same editor
            // handlers.
            foreach (var target in new Control[] { upload, preview })
                FileInputBehavior.Attach(target, FileInputKind.Image, editor.ChooseFiles, editor.ShowError, editor.CanAcceptFiles, () => ModelSession, true, true);
            var save2 = Action("ModelEditSave", "保存模特", editor.SaveAsync);
            var cancel = Action("ModelEditCancel", "取消", editor.Cancel);
            cancel.IsCancel = true;
            var form = Column(Text(model == null ? "上传模特" : "修改模特", 23, "#F2F3F5"), Text("模特名字 · 最多100字", 13, "#F2F3F5"), name, Text("性别", 13, "#F2F3F5"), choice, preview, upload, Text("保留完整脸部，使用清晰的 JPG、PNG 或 WebP 照片（50MiB以内）。", 12, "#ADB4C7"), error);
            dialog.Content = DialogLayout.WithFooter(form, DialogLayout.Actions(cancel, save2), new Thickness(24));
            // For an existing model, focus starts on the upload button when the dialog opens.
            if (model != null) dialog.Opened += (_, _) => { upload.Classes.Add("is-initial-focus"); upload.Focus(); };
            if (model != null) dialog.Opened += editor.OnOpened;
            // Closing is refused during a save that has not committed.
            dialog.Closing += editor.OnClosing;
            await dialog.ShowDialog(owner);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Active) status.Text = "原图未能打开：" + ex.Message; }
        finally { dialogOpen = false; }
        }
        /// <summary>
        /// Only the Primary result of the confirmation deletes. The list is then reloaded with
        /// Refresh before the success status is shown.
        /// </summary>
        private async Task Delete(LibraryModel model)
        {
        if (dialogOpen || !Active || !model.CanEdit) return;
        dialogOpen = true;
        try
        {
            var result = await AppDialogs.ShowAsync(owner, new AppDialogRequest("删除模特", "删除“" + model.Name + "”？已创建的生成任务不受影响。", AppDialogKind.Danger, "删除", null, "取消",null,null,"AppDialog","ModelDeleteConfirm","ModelDeleteCancel"), () => Active, lifetime.Token);
            if (!Active || result != AppDialogResult.Primary) return;
            await client.DeleteAsync(model.ModelId, lifetime.Token, model.Scope == "PUBLIC");
            if (!Active) return;
            await Refresh();
            if (Active) status.Text = "模特已删除。";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Active) status.Text = "删除未完成：" + ex.Message; }
        finally { dialogOpen = false; }
        }
        /// <summary>
        /// Skipped while a portrait panel is open or a previous tracking loop is still running, so
        /// only one poll loop runs at a time. Replacing summaryReads cancels any earlier read.
        /// </summary>
        private async Task RestorePortraitSummary()
        {
        if (!Active || portraitPanel != null || summaryTracking is { IsCompleted: false }) return;
        summaryReads.Cancel();
        summaryReads.Dispose();
        summaryReads = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var ct = summaryReads.Token;
        var portraitClient = owner.PortraitClient();
        try
        {
            var job = await portraitClient.ReadAsync(ct);
            if (!Active || ct.IsCancellationRequested) return;
            portraitBadge.Text = job == null ? "" : PortraitMessage(job);
            // TrackSummary is started without awaiting; its task is kept so the guard above can
            // see whether it is still running.
            if (job?.IsPending == true) summaryTracking = TrackSummary(portraitClient, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (Active) portraitBadge.Text = ex.Message; }
        }
        /// <summary>
        /// Polls every five seconds. The loop ends when the view is inactive, the token is
        /// cancelled or the job is no longer pending; other errors are shown on the badge and
        /// polling continues.
        /// </summary>
        private async Task TrackSummary(CloudModelPortraitClient portraitClient, CancellationToken ct)
        {
            while (Active && !ct.IsCancellationRequested)
            {
                try
                {
                    var fresh = await portraitClient.RefreshAsync(ct);
                    if (!Active || ct.IsCancellationRequested) break;
                    portraitBadge.Text = PortraitMessage(fresh);
                    if (!fresh.IsPending) break;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { if (Active && !ct.IsCancellationRequested) portraitBadge.Text = "原任务正在恢复查询：" + ex.Message; }
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
            }
        }
    }
}
