using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Opens a dialog that fixes one hair-and-makeup look for a style. It holds a faceless
        /// colour board cut from one photo, plus an English description. Draft folders made while
        /// the dialog is open are deleted when it closes, whatever the outcome.
        /// </summary>
        private async Task EditStyleMakeupAsync(StyleLibraryStyle style)
        {
            // Only one such dialog may run at a time, and none while the view is busy.
            if (busy || dialogs.Count > 0) return;
            using var form = new OwnedForm(this, "固定妆发 · " + style.Name, "StyleMakeupDialog", lifetime.Token);
            var account = AIVideoStudio.App.Services.CloneCurrentSettings();
            // The settings are copied, so pointing the cloud base URL at the model endpoint does
            // not change the app-wide settings.
            account.CloudBaseUrl = ModelBaseUrl;
            var billing = new CloudBillingClient(AIVideoStudio.App.Services.HttpClient,
                () => account, AIVideoStudio.App.Services.Logger.Write);
            var store = CurrentStyleMakeupStore();
            var existing = store.Get(style.StyleId);
            var photos = style.Photos.ToArray();
            // Every extraction increments revision. Work that finishes after a newer extraction
            // has started sees a stale token and drops its result. processing makes extract,
            // describe, save and remove mutually exclusive.
            var revision = 0L; var processing = false;
            // Uses ordinal comparison because these are file-system directory paths, not display
            // text.
            var drafts = new HashSet<string>(StringComparer.Ordinal);
            string? source = null, crop = null, tight = null;
            StyleLibraryPhoto? selectedPhoto = null;
            string? previewBoard = existing?.Path;
            var sourceImage = new Image { Name = "StyleMakeupSource", Height = 200, Stretch = Stretch.Uniform };
            var boardImage = new Image { Name = "StyleMakeupBoard", Height = 200, Stretch = Stretch.Uniform };
            // The initial selection is the photo whose override look matches the saved selection.
            // When nothing matches, FindIndex returns -1 and Math.Max turns it into 0, the first
            // photo.
            var pick = new ComboBox
            {
                Name = "StyleMakeupPhoto",
                ItemsSource = photos.Select((p, i) => $"照片 {i + 1} · {p.Summary}").ToArray(),
                SelectedIndex = Math.Max(0, Array.FindIndex(photos,
                    p => store.GetOverride(style.StyleId, p.PhotoId)?.LookId ==
                        existing?.SelectedPhoto?.LookId)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var description = new TextBox
            {
                Name = "StyleMakeupDescription", Text = existing?.Description ?? "",
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80,
                Watermark = "Hair: ... Makeup: ...（英文，可选）"
            };
            var images = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12 };
            images.Children.Add(Col(T("来源照片 / 头发", 12), sourceImage));
            var boardColumn = Col(T("发送给模型的无脸色板", 12), boardImage);
            Grid.SetColumn(boardColumn, 1); images.Children.Add(boardColumn);
            if (existing is not null) LoadBoard(boardImage, existing.Path);
            var extract = B("抽取妆发色板", "StyleMakeupExtract", ExtractAsync);
            var describe = B("自动描述妆发", "StyleMakeupDescribe", DescribeAsync);
            var preview = B("放大色板", "StyleMakeupPreview", PreviewAsync);
            var remove = B("移除固定妆发", "StyleMakeupRemove", RemoveAsync);
            var save = B("保存固定妆发", "StyleMakeupSave", SaveAsync);
            // Changing the photo immediately re-extracts. If an extraction is already running,
            // ExtractAsync returns without doing anything, so the board can still show the earlier
            // photo.
            pick.SelectionChanged += (_, _) =>
            { selectedPhoto = pick.SelectedIndex >= 0 ? photos[pick.SelectedIndex] : null;
              _ = ExtractAsync(); };
            form.Form.Children.Add(T(
                "该风格的所有拍摄共用无脸色板和英文描述。明确选用的模特 Look 优先；男模默认保留自身妆发。", 13));
            form.Form.Children.Add(pick); form.Form.Children.Add(images);
            form.Form.Children.Add(DialogLayout.Actions(extract, describe, preview));
            form.Form.Children.Add(description);
            form.Form.Children.Add(remove);
            // The first extraction runs when the window opens, not before, so status and previews
            // update inside a visible window.
            form.Window.Opened += async (_, _) => await ExtractAsync();
            try { await form.Show(new(), save, null, "取消"); } finally
            {
                // Deleting one draft folder can fail with IOException, for example while a preview
                // bitmap still holds a file. That error is ignored so the remaining folders are
                // still cleaned up.
                foreach (var path in drafts) try { if (Directory.Exists(path)) Directory.Delete(path, true); }
                catch (IOException) { }
            }

            async Task ExtractAsync()
            {
                if (processing) return;
                // Claim a new revision before any await, so that an extraction started later makes
                // this one stale.
                processing = true; var token = ++revision;
                status.Text = "正在把拖入脸部的头发转移到目标参考图头部；发给模型的版本保持无脸……";
                try
                {
                    var index = pick.SelectedIndex;
                    if (index < 0 || index >= photos.Length)
                        throw new InvalidOperationException("这个风格还没有可用照片。");
                    var photo = selectedPhoto ?? photos[index];
                    string originalSource;
                    if (photo.Kind == "library")
                    {
                        var result = await EnsureLibraryAssetsAsync(new[] { photo.PhotoId }, form.Window);
                        // The library may still be unable to produce the photo. An empty Ready
                        // list is treated as a failure instead of reading index 0.
                        if (result is not { Ready.Count: > 0 } ready)
                            throw new InvalidOperationException("资源库仍未生成该照片，不能生成妆发。");
                        originalSource = ready.Ready[0].Path;
                        // Fetching library assets can take a long time, so check again whether a
                        // newer extraction has superseded this one.
                        if (token != revision) return;
                    }
                    else
                    {
                        originalSource = photo.Path ?? throw new InvalidOperationException("缺少原始照片。");
                    }
                    // Hair extraction is image work and runs off the UI thread. Each run writes
                    // under a fresh GUID, so runs never overwrite each other's files.
                    var result2 = await Task.Run(() => {
                        Directory.CreateDirectory(AIVideoStudio.App.Services.AppPaths.Временно);
                        var (sourcePath, cropPath, boardPath) = MakeupWorkflow.Paths(
                            photo.PhotoId, Guid.NewGuid().ToString("N"));
                        MakeupWorkflow.ExtractHair(originalSource, sourcePath!, cropPath!, boardPath!);
                        return (sourcePath: sourcePath!, cropPath: cropPath!, boardPath: boardPath!);
                    }); var work = result2.sourcePath;
                    // A stale result is abandoned here. Its folder is not added to drafts, so it
                    // is not deleted when the dialog closes.
                    if (token != revision) return;
                    drafts.Add(Path.GetDirectoryName(work)!);
                    source = work; crop = result2.cropPath; tight = result2.boardPath;
                    sourceImage.Source = new Bitmap(work); LoadBoard(boardImage, tight);
                    previewBoard = tight;
                    status.Text = "已预览抽取结果。仍需与要替换的头发一同人工检查；发送前会用 JPEG 隐私编码二次校验。";
                }
                catch (Exception error)
                { status.Text = error.Message; }
                finally { processing = false; }
            }

            async Task DescribeAsync()
            {
                if (processing) return;
                // The current revision is read without incrementing it. Describing must not
                // invalidate an extraction already shown on screen.
                processing = true; var token = revision;
                try
                {
                    var index = pick.SelectedIndex;
                    if (index < 0 || index >= photos.Length) throw new InvalidOperationException("照片不可用。");
                    var photo = selectedPhoto ?? photos[index];
                    string originalSource;
                    if (photo.Kind == "library")
                    {
                        var result = await EnsureLibraryAssetsAsync(new[] { photo.PhotoId }, form.Window);
                        if (result is not { Ready.Count: > 0 } ready)
                            throw new InvalidOperationException("资源库仍未生成该照片，不能描述妆发。");
                        originalSource = ready.Ready[0].Path;
                    }
                    else originalSource = photo.Path ?? throw new InvalidOperationException("缺少原始照片。");
                    // Extracts inline only when nothing has been extracted yet and no extraction
                    // has started since this call began.
                    if (string.IsNullOrWhiteSpace(source) && token == revision)
                    {
                        var (sourcePath, cropPath, boardPath) = await Task.Run(() =>
                        {
                            Directory.CreateDirectory(AIVideoStudio.App.Services.AppPaths.Временно);
                            var (workSource, workCrop, workBoard) = MakeupWorkflow.Paths(photo.PhotoId, Guid.NewGuid().ToString("N"));
                            MakeupWorkflow.ExtractHair(originalSource, workSource!, workCrop!, workBoard!);
                            return (workSource!, workCrop!, workBoard!);
                        });
                        source = sourcePath; crop = cropPath; tight = boardPath;
                        sourceImage.Source = new Bitmap(sourcePath);
                        LoadBoard(boardImage, boardPath);
                    }
                    if (source is null || crop is null || tight is null)
                        throw new InvalidOperationException("请先完成并预览妆发色板。");
                    status.Text = "正在独立检查色板是否真正无脸，并让模型用英文描述；大图会自动压缩到 2048 像素后校验……";
                    using var operation = new BatchOperation(this, style);
                    // The cropped image goes through its own face check first. Its result is
                    // recorded before the tight board is sent for the English description.
                    var exposed = await NanaBananaClient.DescribePaletteAsync(
                        account, billing, crop, operation.Token);
                    // Stops here if the user cancelled during the face check, before anything is
                    // recorded in the ledger.
                    operation.Check();
                    using var callCost = await RunLedgerIo(() => StyleMakeupLedger.RegisterAsync(
                        source!, crop!, photo, exposed, operation.Token));
                    description.Text = await NanaBananaClient.DescribeMakeupAsync(
                        account, billing, tight, operation.Token);
                    // The ledger handle takes ownership of the board file, tying the billed call
                    // to the file that was actually sent.
                    OwnPaletteFiles(callCost, tight!);
                    status.Text = "英文描述已生成，可人工修改后再保存。";
                }
                catch (OperationCanceledException)
                { status.Text = "已停止。成功返回并完成余额调整的部分仍计入费用。"; }
                catch (Exception error)
                { status.Text = error.Message; }
                finally { processing = false; }
            }

            async Task PreviewAsync()
            {
                // Does nothing when there is no board yet or its file has been deleted, such as a
                // draft that was already cleaned up.
                if (string.IsNullOrWhiteSpace(previewBoard) || !File.Exists(previewBoard)) return;
                using var card = new OwnedForm(this, "固定妆发色板", "StyleMakeupPreviewDialog",
                    lifetime.Token);
                card.Window.Width = 720; card.Window.Height = 520;
                var canvas = new Image { Stretch = Stretch.Uniform, Height = 430,
                    Source = new Bitmap(previewBoard) };
                var close = B("返回", "StyleMakeupPreviewClose", () =>
                { card.Form.Tag = "confirmed"; card.Window.Close(); return Task.CompletedTask; });
                card.Form.Children.Add(canvas); card.Form.Children.Add(DialogLayout.Actions(close));
                await card.Show(new(), close, null, "关闭");
            }

            // Removing the look affects only future generations. It does not check for an
            // extraction still running.
            async Task RemoveAsync()
            {
                if (processing) return;
                if (await form.Ask("移除固定妆发", "移除后，新生成会恢复为模型按素材自行选择妆发；已经完成的方案不会改变。", "移除", "返回") != "移除")
                    return;
                await RunLedgerIo(() => store.Remove(style.StyleId));
                status.Text = "已移除固定妆发。";
            }

            async Task SaveAsync()
            {
                // Saving needs all three extracted files: source, crop and tight board. Otherwise
                // the user is asked to extract first.
                if (processing || string.IsNullOrWhiteSpace(source) ||
                    string.IsNullOrWhiteSpace(crop) || string.IsNullOrWhiteSpace(tight))
                {
                    await form.Ask("需要先抽取", "请先生成、预览并人工确认头发来自照片 1；不接受换脸、换肤、画皮或换模特预检。", "知道了");
                    return;
                }
                var index = pick.SelectedIndex;
                // If no valid photo is selected, a placeholder entry is built from the style's
                // primary photo id, with "pending" as fallback. Both branches of the conditional
                // give "pending".
                var entry = index >= 0 && index < photos.Length ? photos[index] :
                    new StyleLibraryPhoto(style.Photos.Count > 0 ? "pending" : "pending",
                        style.PrimaryPhotoId ?? "pending", "未知", "覆盖", null, null);
                try
                {
                    // Image count shown to the user: one board, plus one image for a library photo
                    // or two otherwise. For example, a non-library photo gives 3.
                    var expectedImages = 1 + (entry.Kind == "library" ? 1 : 2);
                    if (await form.Ask("确认使用本地二次预检", $"点击后会校验 {expectedImages} 张容量不超过设置的图片，文本最多 1500 字符，且不得包含人脸。", "确认", "返回") != "确认")
                        return;
                    processing = true; status.Text = "正在本机严格校验色板和英文描述……";
                    // Saving repeats the face check with no cancellation token, so a save that has
                    // started cannot be stopped partway.
                    var exposed = await NanaBananaClient.DescribePaletteAsync(
                        account, billing, crop, CancellationToken.None);
                    using var callCost = await RunLedgerIo(() =>
                        StyleMakeupLedger.RegisterAsync(source!, crop!, entry, exposed, CancellationToken.None));
                    // The store writes the look only with the ledger handle, so the saved board is
                    // the preflighted one.
                    var board = await RunLedgerIo(() => store.SaveCompletePreflighted(
                        style.StyleId, entry, source!, crop!, tight!, description.Text ?? "", callCost));
                    OwnPaletteFiles(callCost, board);
                    form.Form.Tag = "confirmed"; form.Window.Close();
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { processing = false; }
            }
        }
    }
}
