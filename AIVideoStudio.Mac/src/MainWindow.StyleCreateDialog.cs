/*
 * Builds the style-library editor dialog and loads garment cover thumbnails for list cards. Create
 * opens an owned form where the user names a style, marks existing photos for removal and uploads
 * chosen files against a style ID fixed up front. It then saves by creating or updating the style,
 * removing marked photos and refetching it, so the detail view can refresh after the dialog
 * closes. LoadRecord and LoadGroupRecord share one pattern: wait on a shared semaphore, list the
 * garment's records, count non-deleted assets by source, pick a cover, fetch a cached thumbnail,
 * decode it off the UI thread and show it only if the target is still current. They differ in what
 * decides "current": an operation-and-form snapshot, or a card object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
                        private async Task Create(StyleLibraryStyle? current = null)
                        {
                            // Only one editor at a time: returns while a background task runs or
                            // while any other dialog is open.
                            if (busy || dialogs.Count > 0) return;
                            using var dialog = new OwnedForm(this, current == null ? "新建风格" : "编辑风格", "StyleLibraryEditor", lifetime.Token);
                            // Existing styles keep their ID, and a new style gets a fresh GUID
                            // here, so uploads before the first save and the later CreateAsync use
                            // the same ID.
                            var id = current?.StyleId ?? Guid.NewGuid().ToString("D");
                            // created says whether the style already exists on the server. It is
                            // true from the start when editing and set after the first successful
                            // save, and it decides between UpdateAsync and CreateAsync.
                            var created = current != null; var saving = false;
                            var name = new TextBox { Name = "StyleLibraryEditorName", Text = current?.Name ?? "", MaxLength = 100, Watermark = "风格名称" };
                            // chosen collects picked files as (display name, path), and uploaded
                            // holds paths already sent, so repeated clicks of the choose button
                            // skip them.
                            var chosen = new List<(string Name, string Path)>(); var uploaded = new HashSet<string>();
                            var previews = new WrapPanel { Orientation = Orientation.Horizontal }; var previewEntries = new Dictionary<Image, ImagePreviewEntry>();
                            // removed holds photo IDs the user marked, and removedOnServer holds
                            // those actually deleted remotely, so RemovePhotoAsync is not repeated
                            // for the same ID.
                            var removed = new HashSet<string>(); var removedOnServer = new HashSet<string>();
                            var removeButtons = new Dictionary<string, Button>(); StyleLibraryStyle? lastSaved = null;
                            foreach (var photo in current?.Photos ?? Array.Empty<StyleLibraryPhoto>())
                            {
                                var image = new Image { Width = 90, Height = 114, Stretch = Stretch.Uniform };
                                AttachPreview(image, token => styleLibrary.DownloadAsync(photo, token), false, dialog);
                                PreviewEntry(image, new ImagePreviewEntry("风格参考照片", token => styleLibrary.DownloadAsync(photo, token)));
                                // Because created starts true whenever current is set, this click
                                // only records the ID in removed and greys the image; for an
                                // existing style the server removal runs in the save handler.
                                var remove = B("移除此图", $"StyleLibraryEditorRemove-{photo.PhotoId}", async () => { if (!created && current != null && !removedOnServer.Contains(photo.PhotoId)) { await styleLibrary.RemovePhotoAsync(current.StyleId, photo.PhotoId, dialog.Cancellation.Token); removedOnServer.Add(photo.PhotoId); } removed.Add(photo.PhotoId); image.IsEnabled = false; });
                                removeButtons.Add(photo.PhotoId, remove); previews.Children.Add(Col(image, remove));
                            }
                            dialog.Form.Children.Add(T("保存名称与照片不收费。增删参考图后整组分析会标记待更新，重新提取需单独确认费用。每个风格最多20张照片。", 14));
                            dialog.Form.Children.Add(name);
                            // The action walks chosen in order and uploads each entry not yet
                            // sent, returning as soon as the dialog is no longer owned. Each
                            // upload is wrapped in Begin/EndOperation and followed by a charge
                            // confirmation for that single item.
                            var choose = B("选择穿搭照片 · 可多选", "StyleLibraryEditorChoose", async () =>
                            {
                                foreach (var entry in chosen)
                                {
                                    if (!dialog.Owns()) { return; }
                                    // An entry is skipped when its path was already uploaded, or
                                    // when the part of its path before the first '|' is in
                                    // removed.
                                    if (uploaded.Contains(entry.Path) || removed.Contains(entry.Path.Split('|')[0])) continue;
                                    dialog.BeginOperation();
                                    // The path is marked uploaded only after the upload returns
                                    // and the dialog is still owned, so an upload abandoned before
                                    // that point is attempted again on the next click.
                                    try { var item = await styleLibrary.UploadAsync(id, File.ReadAllBytes(entry.Path), entry.Name, dialog.Cancellation.Token); if (dialog.Owns()) { uploaded.Add(entry.Path); dialog.Status.Text = $"已上传 {entry.Name}"; await ConfirmBatchCharge(new[] { item }, dialog); } }
                                    finally { dialog.EndOperation(); }
                                }
                            });
                            // Both the choose button and the preview panel accept image files.
                            // Picked files are only appended to chosen, and the predicate blocks
                            // picking while busy or once the dialog is no longer owned.
                            foreach (var target in new Control[] { choose, previews })
                                FileInputBehavior.Attach(target, FileInputKind.Image, async files => chosen.AddRange(await ChooseFiles("选择照片", files, false)), message => dialog.Status.Text = message, () => !busy && dialog.Owns(), () => ModelSession, allowDrop: false, openDotFolders: true);
                            dialog.Form.Children.Add(choose);
                            dialog.Form.Children.Add(previews);
                            // Created with a no-op action; the save logic lives in the Click
                            // handler below.
                            var saveButton = B("保存风格", "StyleLibraryEditorSave", () => Task.CompletedTask);
                            saveButton.Click += async (_, _) =>
                            {
                                if (string.IsNullOrWhiteSpace(name.Text))
                                {
                                    dialog.Status.Text = "请输入风格名称"; return;   // 阻拦点：没填名称先告诉用户
                                }
                                // saving is a re-entry guard. It is cleared only in the owned
                                // error path, so after a successful save the button stays
                                // disabled.
                                if (saving) return;
                                saving = true; saveButton.IsEnabled = false; choose.IsEnabled = false;
                                dialog.BeginOperation();
                                // Errors are reported only while the dialog is still owned. saving
                                // and both buttons are then re-enabled for a retry, unless the
                                // error is a configuration error, which keeps the buttons
                                // disabled.
                                try
                                {
                                    // Example: a new style's first save calls CreateAsync with the
                                    // pre-generated id, and any later save in the same dialog
                                    // calls UpdateAsync because created is then true.
                                    var style = created ? await styleLibrary.UpdateAsync(id, name.Text, dialog.Cancellation.Token) : await styleLibrary.CreateAsync(id, name.Text, dialog.Cancellation.Token);
                                    if (!dialog.Owns()) return;
                                    created = true; var publicIds = style.Photos.Select(x => x.PhotoId).ToHashSet();
                                    // Only marked IDs that the returned style still lists are
                                    // removed, so IDs that are already gone are skipped.
                                    foreach (var photoId in removed.Where(publicIds.Contains)) { await styleLibrary.RemovePhotoAsync(style.StyleId, photoId, dialog.Cancellation.Token); removedOnServer.Add(photoId); }
                                    // Refetches the style so lastSaved reflects the removals; this
                                    // object is what the detail view shows after the dialog
                                    // closes.
                                    lastSaved = await styleLibrary.GetAsync(style.StyleId, dialog.Cancellation.Token);
                                    if (!dialog.Owns()) return;
                                    dialog.CancelActions();
                                    saveButton.Content = "已保存"; saveButton.IsEnabled = false;
                                    id = lastSaved.StyleId;
                                    // Disables the remove button of each removed photo that the
                                    // refetched style still lists.
                                    foreach (var photo in lastSaved.Photos) if (removedOnServer.Contains(photo.PhotoId)) removeButtons[photo.PhotoId].IsEnabled = false;
                                    dialog.Status.Text = "风格已保存";
                                }
                                catch (Exception error) when (dialog.Owns()) { dialog.Status.Text = ApiSelfHeal.IsStaleToken(error) ? "登录已失效，请重新登录后重试" : ApiError.Friendly(error.Message); saving = false; saveButton.IsEnabled = !ApiSelfHeal.IsConfigurationError(error); choose.IsEnabled = !ApiSelfHeal.IsConfigurationError(error); }
                                catch (OperationCanceledException) when (!dialog.Owns()) { }
                                finally { dialog.EndOperation(); }
                            };
                            dialog.Form.Children.Add(saveButton);
                            await dialog.Show();
                            // After the dialog closes, the detail view is replaced only if this
                            // view is still owned, a save succeeded, the selected style is the one
                            // edited, and the selection is not already the refetched object.
                            if (Owns() && lastSaved != null && selected?.StyleId == id && !ReferenceEquals(selected, lastSaved)) ShowDetail(lastSaved);
                        }

                        /// <summary>
                        /// Fills one card's cover image and asset counts for a garment item, scoped
                        /// to the topmost dialog or, when none is open, the output form.
                        /// </summary>
                        private async Task LoadRecord(JsonElement item, Image image, SemaphoreSlim gate, TextBlock placeholder, TextBlock counts)
                        {
                            // Snapshots opOutputs and the form so the load can tell later whether
                            // it has gone stale; operation.Check and form.Check are repeated after
                            // each await.
                            var operation = opOutputs;
                            var form = dialogs.Count > 0 ? dialogs.Last() : outputForm!;
                            var token = form.Cancellation.Token; var hasGate = false;
                            try
                            {
                                // The shared semaphore limits concurrent loads. hasGate is set
                                // only after the wait succeeds, so a cancelled wait never releases
                                // a slot it did not take.
                                await gate.WaitAsync(token); hasGate = true;
                                operation.Check(); form.Check();
                                var garment = BatchText(item, "garment_id");
                                var garmentRecords = await batchGarments.ListAsync(
                                    $"garments/{Uri.EscapeDataString(garment)}/records?include_deleted=true", token);
                                operation.Check(); form.Check();
                                // Keeps ASSET records whose deleted flag is absent or not one of
                                // the listed forms. JsonElement.ToString gives "True" for a JSON
                                // true and the raw text for numbers and strings, so true, "true",
                                // 1 and 2 all count as deleted.
                                var assets = garmentRecords.Where(r => BatchText(r, "kind") == "ASSET"
                                    && !(r.TryGetProperty("deleted", out var d) && d.ToString() is "True" or "true" or "1" or "2")).ToArray();
                                counts.Text = $"搭配 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "LOOK_BOARD")}  ·  模特图 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "MODEL_PHOTO")}  ·  视频 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "VIDEO")}";
                                // An item that has a color but no non-empty source_ids array gets
                                // the placeholder, after its counts are already shown.
                                if (GroupStyleSelection.Color(item).Length > 0
                                    && (!item.TryGetProperty("source_ids", out var cs) || cs.ValueKind != JsonValueKind.Array || cs.GetArrayLength() == 0))
                                {
                                    placeholder.Text = "待添加商品图片"; return;
                                }
                                var record = GroupStyleSelection.SelectCover(item, assets);
                                if (record.ValueKind != JsonValueKind.Object) { placeholder.Text = "待添加商品图片"; return; }
                                var recordId = BatchText(record, "record_id");
                                // Thumbnails are cached under the app root per team scope, keyed
                                // by garment, record ID and payload sha256. On a miss, the factory
                                // reads the original bytes from the material store.
                                var path = await GarmentThumbnailCache.GetAsync(
                                    Path.Combine(AppPaths.RootDirectory, "garment-cache", batchTeamScope, "thumbnails"),
                                    garment, recordId, BatchText(record.GetProperty("payload"), "sha256"),
                                    _ => Task.FromResult(File.ReadAllBytes(CoreMaterialStore.BySha256(recordId, BatchText(record.GetProperty("payload"), "sha256")))), token);
                                operation.Check(); form.Check();
                                // Decoding runs on the thread pool. If the operation or form went
                                // stale in the meantime, the bitmap is disposed here because
                                // nothing else holds it.
                                var bitmap = await Task.Run(() => new Bitmap(path), token);
                                if (!operation.Current || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible) { bitmap.Dispose(); return; }
                                // Own registers the bitmap with the form before the image displays
                                // it.
                                form.Own(image, bitmap); image.Source = bitmap;
                                placeholder.IsVisible = false;
                                AttachProductCoverPreview(image, garment, record,
                                    () => operation.Current && form.Window.IsVisible && !form.Cancellation.IsCancellationRequested);
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception) { if (operation.Current && form.Window.IsVisible && !form.Cancellation.IsCancellationRequested) { placeholder.Text = "图片暂未加载"; counts.Text = "资料加载失败，请重新打开后重试"; } }
                            finally { if (hasGate) gate.Release(); }
                        }

                        /// <summary>
                        /// Same load as LoadRecord for a group card, but currency is decided by a
                        /// StyleLibraryCardWindow built from this card's controls. There is no
                        /// color/source_ids check, and a failure leaves the counts text unchanged.
                        /// </summary>
                        private async Task LoadGroupRecord(JsonElement item, Image image, SemaphoreSlim gate, TextBlock placeholder, TextBlock counts)
                        {
                            // card supplies the cancellation token and IsCurrentCard, which is
                            // checked after each await and ends the load by returning quietly.
                            var card = new StyleLibraryCardWindow(this, image, item, gate, placeholder, counts);
                            var token = card.Cancellation.Token;
                            var hasGate = false;
                            try
                            {
                                // hasGate follows the same rule as in LoadRecord: release only a
                                // slot that was actually acquired.
                                await gate.WaitAsync(token);
                                hasGate = true;
                                if (!card.IsCurrentCard()) return;
                                var garment = BatchText(item, "garment_id");
                                var garmentRecords = await batchGarments.ListAsync(
                                    $"garments/{Uri.EscapeDataString(garment)}/records?include_deleted=true", token);
                                if (!card.IsCurrentCard()) return;
                                var assets = garmentRecords.Where(r => BatchText(r, "kind") == "ASSET"
                                    && !(r.TryGetProperty("deleted", out var d) && d.ToString() is "True" or "true" or "1" or "2")).ToArray();
                                counts.Text = $"搭配 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "LOOK_BOARD")}  ·  模特图 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "MODEL_PHOTO")}  ·  视频 {CoreBatchAnalysisAdvisor.AssetSourceCount(assets, "VIDEO")}";
                                var record = GroupStyleSelection.SelectCover(item, assets);
                                if (record.ValueKind != JsonValueKind.Object)
                                {
                                    placeholder.Text = "待添加商品图片";
                                    return;
                                }
                                var recordId = BatchText(record, "record_id");
                                var path = await GarmentThumbnailCache.GetAsync(
                                    Path.Combine(AppPaths.RootDirectory, "garment-cache", batchTeamScope, "thumbnails"),
                                    garment, recordId, BatchText(record.GetProperty("payload"), "sha256"),
                                    _ => Task.FromResult(File.ReadAllBytes(CoreMaterialStore.BySha256(recordId, BatchText(record.GetProperty("payload"), "sha256")))), token);
                                if (!card.IsCurrentCard()) return;
                                var bitmap = await Task.Run(() => new Bitmap(path), token);
                                if (!card.IsCurrentCard())
                                {
                                    bitmap.Dispose();
                                    return;
                                }
                                // The bitmap is stored on the card as well as shown, and the same
                                // IsCurrentCard predicate gates the cover preview.
                                card.Bitmap = bitmap;
                                card.Image.Source = bitmap;
                                placeholder.IsVisible = false;
                                AttachProductCoverPreview(card.Image, garment, record, card.IsCurrentCard);
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception)
                            {
                                // The failure text goes only into the placeholder, leaving the
                                // counts already shown.
                                if (card.IsCurrentCard())
                                {
                                    placeholder.Text = "图片暂未加载；匹配分析结果不受影响";
                                }
                            }
                            finally
                            {
                                if (hasGate) gate.Release();
                            }
                        }
                }
}
