/*
 * Shows a dialog where the user picks which colors of a previewed style batch to generate, with
 * the cost, and returns the choice. Cover thumbnails and asset counts load in the background while
 * the dialog is open. Separate helpers handle the batch records kept on this client. Each dialog
 * card starts at most one gated thumbnail load when it is shown. Closing the dialog cancels the
 * loads that are still running and waits for them before the shared semaphore is disposed. Client
 * batch ids start with "client-"; they are merged with server rows and read or recovered from the
 * view model's job records.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial class StyleLibraryView
        {
            /// <summary>
            /// Returns null when the dialog closes without a valid confirmation. Otherwise the
            /// result holds the preview fingerprint, the chosen color ids in preview order, the
            /// unit price and the total.
            /// </summary>
            private async Task<BatchReview?> ReviewBatch(
                BatchOperation operation,
                JsonElement preview, bool continuation = false, bool fromReport = false)
            {
                operation.Check();
                var unit = BatchUnit(preview);
                var fingerprint = BatchText(preview, "fingerprint");
                // ARCHIVED rows are left out completely. Each row is cloned so it stays usable
                // after the preview document that owns it goes away.
                var rows = preview.GetProperty("items").EnumerateArray()
                    .Where(i => BatchText(i, "reason") != "ARCHIVED")
                    .Select(i => i.Clone()).ToArray();
                // Ids must be unique. The checkboxes and the chosen set are keyed by id, so a
                // duplicate id would merge two cards into one selection.
                if (rows.Select(GroupStyleSelection.Id).Distinct(StringComparer.Ordinal).Count() != rows.Length)
                    throw new InvalidOperationException("商品颜色标识重复，请重新预览。");
                using var form = new OwnedForm(this, continuation ? "确认继续生成和费用" : "选择生成商品和颜色", "StyleLibraryBatchReview", operation.Token);
                // The window tracks the owner's size minus 80. For example, an owner 1000 wide
                // gives 720 (the cap), and one 300 wide gives 360 (the floor).
                form.Window.Width = Math.Min(720, Math.Max(360, owner.Bounds.Width - 80));
                form.Window.Height = Math.Min(820, Math.Max(620, owner.Bounds.Height - 80));
                form.Window.MaxWidth = 720;
                form.DetachForm();
                form.Form.Spacing = 10;
                // Holds the ids of checked colors that can be generated. The checkbox handlers and
                // the select-all buttons change it, and the confirm button reads it.
                var chosen = new HashSet<string>(StringComparer.Ordinal);
                var eligible = new List<CheckBox>();
                form.Form.Children.Add(T(BatchText(preview, "group_name"), 18));
                form.Form.Children.Add(T(BatchPerson(preview), 13));
                form.Form.Children.Add(T($"共 {BatchNumber(preview, "total")} 款、{rows.Length} 个颜色，可生成 {BatchNumber(preview, "generate_count")} 张。请逐色勾选；每色使用自己的正面图。", 12));
                if (continuation) form.Form.Children.Add(T($"原批次另有 {BatchNumber(preview, "resume_count")} 张排队或处理中，会自动完成，无需重复提交；本次只重试勾选的失败颜色。", 12));
                // Select-all and clear only touch enabled boxes. Each change goes through the
                // box's IsCheckedChanged handler, so the 50-color cap still applies to select-all.
                var all = B("全选可生成", "StyleBatchSelectAll", async () => { foreach (var box in eligible) box.IsChecked = true; await Task.CompletedTask; });
                var clear = B("取消全选", "StyleBatchSelectClear", async () => { foreach (var box in eligible) box.IsChecked = false; await Task.CompletedTask; });
                var selectButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                selectButtons.Children.Add(all); selectButtons.Children.Add(clear);
                form.Form.Children.Add(selectButtons);
                var grid = new Grid { Name = "StyleBatchColorGrid", ColumnSpacing = 12, RowSpacing = 12 };
                var list = new ScrollViewer
                {
                    Name = "StyleBatchColorScroll",
                    Content = grid,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                };
                // With a width of 720, this gives 640 and two columns. With a width of 480, it
                // gives 400 and one column, because the threshold is 440.
                var availableWidth = Math.Clamp(form.Window.Width - 80, 240, 640);
                var columns = availableWidth >= 440 ? 2 : 1;
                grid.ColumnDefinitions = new ColumnDefinitions(columns == 2 ? "*,*" : "*");
                var totals = T("", 15);
                totals.Name = "StyleBatchReviewTotals";
                var note = Col(totals,
                    T(continuation
                      ? $"仅生成勾选的失败颜色，每色1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。"
                      : fromReport
                        ? $"默认勾选所有符合筛选条件且可生成的颜色，可自行取消。每个勾选颜色生成1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。"
                        : $"默认每款只勾选封面颜色，可自行增减。每个勾选颜色生成1张，¥{unit / 100m:0.00}；未勾选颜色不生成、不扣费。", 12));
                BatchReview? accepted = null;
                // Confirmation is refused without a fingerprint or with nothing chosen. In both
                // cases the dialog stays open and shows the message.
                var confirm = B("确认生成", "StyleBatchReviewConfirm", async () =>
                {
                    if (string.IsNullOrWhiteSpace(fingerprint))
                    { form.Message.Text = "请重新打开页面后再生成。"; return; }
                    JsonElement[] selected;
                    try
                    {
                        // Resolve the chosen ids against the validated preview rows.
                        var bySemantic = new Dictionary<string, List<JsonElement>>(StringComparer.Ordinal);
                        foreach (var candidate in rows)
                        {
                            var key = GroupStyleSelection.Id(candidate);
                            if (!bySemantic.TryGetValue(key, out var values)) bySemantic[key] = values = [];
                            values.Add(candidate);
                        }
                        // Walks the rows in preview order and keeps the ones whose id is in the
                        // chosen set. Each chosen id takes its matching row out of the per-id
                        // list, so the same row can't be used twice.
                        selected = rows.Index().Where(i => chosen.Contains(GroupStyleSelection.Id(i.Item))).Select(i =>
                        {
                            var key = GroupStyleSelection.Id(i.Item);
                            if (!bySemantic.TryGetValue(key, out var values) || values.Count == 0)
                                throw new InvalidOperationException("所选商品颜色与预览不一致，请重新预览。");
                            // Order deterministically by garment, color and record.
                            var source = values.OrderBy(v => BatchText(v, "garment_id"), StringComparer.Ordinal)
                                .ThenBy(v => BatchText(v, "color_name"), StringComparer.Ordinal)
                                .ThenBy(v => BatchText(v, "record_id"), StringComparer.Ordinal).First();
                            values.Remove(source);
                            return source;
                        }).ToArray();
                    }
                    catch (InvalidOperationException exception)
                    { form.Message.Text = exception.Message; return; }
                    if (selected.Length == 0) { form.Message.Text = "至少勾选一个颜色。"; return; }
                    // The total is the selected count times the unit price, in hundredths of the
                    // currency. For example, 3 colors at 150 give 450, which is shown as ¥4.50.
                    accepted = new BatchReview(fingerprint, selected.Select(GroupStyleSelection.Id).ToArray(), unit, selected.Length * unit);
                    form.Window.Close();
                });
                confirm.Classes.Add("primary");
                // Allows at most four cover loads at once. It is disposed only when the method
                // ends, after the finally block has waited for every started load.
                using var gate = new SemaphoreSlim(4, 4);
                var media = new List<Task>();
                for (var index = 0; index < rows.Length; index++)
                {
                    var item = rows[index]; var id = GroupStyleSelection.Id(item);
                    // Only GENERATE rows get an enabled checkbox. The other rows still show a
                    // card, with their reason text in place of a price.
                    var generate = BatchText(item, "reason") == "GENERATE";
                    var image = new Image
                    {
                        Name = "StyleBatchCover-" + id,
                        Height = 150,
                        Stretch = Stretch.Uniform
                    };
                    var placeholder = T("商品资料", 12);
                    placeholder.HorizontalAlignment = HorizontalAlignment.Center;
                    var coverFrame = new Grid
                    {
                        Height = 150, Background = Brush.Parse("#1B2026")
                    };
                    // The image is added after the placeholder, so it draws on top of the
                    // placeholder text once its source is set.
                    coverFrame.Children.Add(placeholder); coverFrame.Children.Add(image);
                    var counts = T("正在读取商品资产…", 12);
                    counts.Name = "StyleBatchAssetCounts-" + id;
                    var name = T(BatchText(item, "name"), 14); name.FontWeight = FontWeight.SemiBold; name.MaxLines = 2;
                    var card = Col(coverFrame, name, T(GroupStyleSelection.Color(item) + " · 正面", 12), counts,
                        T(generate ? $"生成 1 张 · ¥{unit / 100m:0.00}" : BatchReason(BatchText(item, "reason")), 12));
                    card.Spacing = 8;
                    // Check only colors that can be generated now and that are the default
                    // color, or that carry no default flag, while fewer than 50 are checked.
                    var checkItem = generate && (!item.TryGetProperty("is_default_color", out var dflt) || dflt.ValueKind == JsonValueKind.True) && chosen.Count < 50;
                    var box = new CheckBox { Name = "StyleBatchColor-" + id, Content = card,
                        IsEnabled = generate, IsChecked = checkItem,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8) };
                    var cardBorder = new Border
                    {
                        Name = "StyleBatchColorCard-" + id,
                        Child = box, Padding = new Thickness(4),
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1)
                    };
                    // Rows that can't be generated are never added to the chosen set or to the
                    // eligible boxes, so select-all skips them.
                    if (generate)
                    {
                        eligible.Add(box);
                        if (checkItem) chosen.Add(id);
                        box.IsCheckedChanged += (_, _) => {
                            // Checking a 51st box unchecks it at once. That unchecking fires this
                            // handler again, which removes nothing and refreshes the totals with
                            // the unchanged count.
                            if (box.IsChecked == true && chosen.Count >= 50) { box.IsChecked = false; return; }
                            if (box.IsChecked != true) chosen.Remove(id);
                            else if (!chosen.Contains(id)) chosen.Add(id);
                            var flaggedDefaultCost = chosen.Count * unit;
                            totals.Text = $"已选 {chosen.Count} 个颜色，仅无默认封面被降级，¥{flaggedDefaultCost / 100m:0.00} · 最多 50 个";
                        };
                    }
                    {
                        var defaultCost = chosen.Count * unit;
                        totals.Text = $"已选 {chosen.Count} 个颜色，仅无默认封面被降级，¥{defaultCost / 100m:0.00} · 最多 50 个";
                    }
                    // A new auto-height row is added at the start of each row of cards. For
                    // example, 5 cards in 2 columns create 3 rows, with cells (0,0), (0,1), (1,0),
                    // (1,1), (2,0).
                    if (index % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    Grid.SetRow(cardBorder, index / columns);
                    Grid.SetColumn(cardBorder, index % columns);
                    grid.Children.Add(cardBorder);
                    // Fetch the thumbnail once the image is attached; the gate bounds concurrency.
                    image.AttachedToVisualTree += (_, _) => media.Add(LoadBatchCover(operation, form, item, image, placeholder, counts, gate));
                }
                if (rows.Length == 0)
                    form.Form.Children.Add(T("这个分组没有商品，请返回选择其他分组。", 13));
                // Reflow the cards between one and two columns as the width changes.
                list.SizeChanged += (_, _) =>
                {
                    // This uses the same width rule as the first layout, so the column count only
                    // changes when the window crosses 520 wide.
                    var nextWidth = Math.Clamp(form.Window.Width - 80, 240, 640);
                    var nextColumns = nextWidth >= 440 ? 2 : 1;
                    if (nextColumns != columns)
                        grid.ColumnDefinitions = new ColumnDefinitions(nextColumns == 2 ? "*,*" : "*");
                    // After a resize, every child is re-placed by its index, which keeps the
                    // row-major card order. The row definitions are resized to match the new
                    // column count.
                    columns = nextColumns;
                    // This is a ceiling division. For example, 5 cards in 2 columns need 3 rows,
                    // and in 1 column they need 5 rows.
                    var rowCount = (grid.Children.Count + columns - 1) / columns;
                    while (grid.RowDefinitions.Count < rowCount) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    while (grid.RowDefinitions.Count > rowCount) grid.RowDefinitions.RemoveAt(grid.RowDefinitions.Count - 1);
                    for (var i = 0; i < grid.Children.Count; i++)
                    {
                        var cell = (Control)grid.Children[i];
                        Grid.SetRow(cell, i / columns); Grid.SetColumn(cell, i % columns);
                    }
                };
                // Shows the starting selection. The handlers only update this text when the user
                // changes a box.
                totals.Text = chosen.Count == 0
                    ? "已选 0 个颜色 · 请至少勾选一个"
                    : $"已选 {chosen.Count} 个颜色，仅无默认封面被降级，¥{chosen.Count * unit / 100m:0.00} · 最多 50 个";
                // The header form sits in an auto row and the scrolling card list fills the rest.
                // Both are capped at 640 wide, like the note.
                var sheet = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12, MaxWidth = 640 };
                note.MaxWidth = 640;
                sheet.Children.Add(form.Form); Grid.SetRow(list, 1); sheet.Children.Add(list);
                try
                {
                    // Waits until the dialog closes. The accepted result is set only by a
                    // successful confirm before the close.
                    await form.Show(note, confirm, sheet, "取消");
                    operation.Check();
                    return accepted;
                }
                finally
                {
                    // Cancels the pending loads first, so waiting on them can't hang on network or
                    // decode work for a dialog that is already closed.
                    form.Cancellation.Cancel();
                    await Task.WhenAll(media);
                }
            }

            /// <summary>
            /// Attaches the product's source image preview to the cover thumbnail.
            /// </summary>
            private void AttachProductCoverPreview(Image image, string garment, JsonElement record, Func<bool> current)
            {
                // The cached original is named by its content hash. It falls back to the record id
                // when the payload has no sha256.
                var id = BatchText(record, "record_id");
                var sha = BatchText(record.GetProperty("payload"), "sha256");
                // The loader runs only when the viewer asks for the image. It downloads the
                // original once and afterwards serves it from the team cache path.
                var entry = new ImagePreviewEntry("商品原图",
                    async (viewerToken) =>
                    {
                        // The original is kept in the team cache under its content hash.
                        var path = Path.Combine(AppPaths.RootDirectory, "garment-cache", batchTeamScope, "originals", (sha.Length > 0 ? sha : id) + ".source");
                        if (!File.Exists(path))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                            await File.WriteAllBytesAsync(path, await batchGarments.DownloadAsync(garment, id, viewerToken), viewerToken);
                        }
                        return path;
                    });
                // The Tag keeps the preview entry on the image, next to the registration with the
                // owner's preview below.
                image.Tag = entry;
                // The current predicate lets the owner ignore the preview after the dialog or
                // operation is gone.
                owner.AttachImagePreview(image, () => [entry], current, () => 0);
            }

            /// <summary>
            /// Loads one card's asset counts and cover thumbnail, and updates that card's controls
            /// in place.
            /// </summary>
            private async Task LoadBatchCover(BatchOperation operation,
                OwnedForm form, JsonElement item, Image image, TextBlock placeholder, TextBlock counts,
                SemaphoreSlim gate)
            {
                // Records whether the semaphore was acquired. If the wait itself is cancelled, the
                // finally block must not release a slot it never took.
                var entered = false;
                try
                {
                    // Bound concurrent thumbnail loads.
                    await gate.WaitAsync(form.Cancellation.Token); entered = true;
                    // The operation and the form are checked again after every await, because the
                    // dialog may have closed in the meantime.
                    operation.Check();
                    form.Check();
                    var garment = BatchText(item, "garment_id");
                    var records = await batchGarments.ListAsync(
                        "garments/" + Uri.EscapeDataString(garment) + "/records?include_deleted=true",
                        form.Cancellation.Token);
                    operation.Check();
                    form.Check();
                    // Keep only asset records that are not deleted.
                    var assets = records
                        .Where(r => BatchText(r, "kind") == "ASSET" && !(r.TryGetProperty("deleted", out var d) && d.ToString() is "True" or "true" or "1" or "2"))
                        .ToArray();
                    // Counts the non-deleted assets per folder: look boards, model photos and
                    // videos.
                    counts.Text = $"搭配 {assets.Count(value => BatchText(value, "folder") == "LOOK_BOARD")}  ·  模特图 {assets.Count(value => BatchText(value, "folder") == "MODEL_PHOTO")}  ·  视频 {assets.Count(value => BatchText(value, "folder") == "VIDEO")}";
                    // A row with a color but without a non-empty source_ids array keeps its
                    // placeholder text and does not load a thumbnail.
                    if (GroupStyleSelection.Color(item).Length > 0 &&
                        (!item.TryGetProperty("source_ids", out var sources) ||
                         sources.ValueKind != JsonValueKind.Array ||
                         sources.GetArrayLength() == 0))
                    { placeholder.Text = "待添加商品图片"; return; }
                    // The cover is chosen from the garment's assets for this row. Anything other
                    // than a JSON object means there is no usable cover.
                    var cover = GroupStyleSelection.SelectCover(item, assets);
                    if (cover.ValueKind != JsonValueKind.Object) { placeholder.Text = "待添加商品图片"; return; }
                    var id = BatchText(cover, "record_id");
                    var expectedSha = BatchText(cover.GetProperty("payload"), "sha256");
                    // Thumbnails go through the shared hash-verified cache.
                    var path = await GarmentThumbnailCache.GetAsync(
                        Path.Combine(AppPaths.RootDirectory, "garment-cache", batchTeamScope, "thumbnails"),
                        garment, id, expectedSha,
                        token => batchGarments.DownloadThumbnailAsync(garment, id, token), form.Cancellation.Token);
                    operation.Check();
                    form.Check();
                    // Decode off the UI thread at a bounded size.
                    var decoded = await Task.Run(() =>
                    {
                        using var codec = SKCodec.Create(path);
                        // The decode is scaled down so the pixel count stays near one million at
                        // most and is never upscaled. For example, a 4000×3000 image gives a scale
                        // of about 0.289, which decodes to the nearest size the codec supports.
                        var scale = Math.Min(1.0,
                            Math.Sqrt(1_000_000.0 / (double)codec.Info.Width / codec.Info.Height));
                        // The codec picks the nearest size it supports to the requested scale. The
                        // Max(1, …) guards keep a tiny result from having a zero dimension.
                        var size = codec.GetScaledDimensions((float)scale);
                        var width = Math.Max(1, size.Width);
                        var height = Math.Max(1, size.Height);
                        // The pixels are decoded as unpremultiplied BGRA. They are then encoded to
                        // PNG and loaded from memory as an Avalonia bitmap.
                        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                        using var bitmap = SKBitmap.Decode(codec, info);
                        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 92);
                        using var data = new MemoryStream(encoded.ToArray());
                        return new Bitmap(data);
                    }, form.Cancellation.Token);
                    // If the dialog or operation went away while decoding, the bitmap is disposed
                    // here rather than shown.
                    if (!operation.Current || form.Cancellation.IsCancellationRequested ||
                        !form.Window.IsVisible)
                    { decoded.Dispose(); return; }
                    // The form takes ownership of the decoded bitmap.
                    form.Own(image, decoded);
                    image.Source = decoded;
                    placeholder.IsVisible = false;
                    // Clicking the cover then opens the full original. This is registered only
                    // after a thumbnail has been shown.
                    AttachProductCoverPreview(image, garment, cover, () => operation.Current &&
                        !form.Cancellation.IsCancellationRequested && form.Window.IsVisible);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { if (operation.Current && form.Window.IsVisible && !form.Cancellation.IsCancellationRequested) { placeholder.Text = "图片暂未加载"; counts.Text = "资料加载失败，请重新打开后重试"; } return; }
                finally { if (entered) gate.Release(); }
            }

            /// <summary>
            /// Client batch ids are recognized only by the case-sensitive "client-" prefix.
            /// </summary>
            private static bool IsClientBatchId(string id) => id.StartsWith("client-", StringComparison.Ordinal);

            /// <summary>
            /// Returns the local batch snapshots for the current client board owner.
            /// </summary>
            private JsonElement[] ClientBatchSnapshots() =>
                ClientBoardBatchHistory.Snapshots(owner.vm.Jobs.Select(item => item.Record),
                    owner.vm.ClientBoardOwnerKey, ModelBaseUrl);

            /// <summary>
            /// Local snapshots come first. Server rows with client ids are dropped, and on a
            /// repeated batch_id the first row is kept, so the local snapshot wins.
            /// </summary>
            private List<JsonElement> MergeClientBatches(IEnumerable<JsonElement> remote) =>
                ClientBatchSnapshots().Concat(
                    remote.Where(row => !IsClientBatchId(BatchText(row, "batch_id")))
                ).DistinctBy(row => BatchText(row, "batch_id")).ToList();

            /// <summary>
            /// Server batches use the progress notice as it is. For client batches, the text
            /// depends on the unknown count, and then on the failed count.
            /// </summary>
            private static string BatchProgressNotice(
                JsonElement row, GroupStyleBatchProgress progress)
            {
                if (!IsClientBatchId(BatchText(row, "batch_id"))) return progress.Notice;
                if (BatchNumber(row, "unknown") <= 0)
                    return progress.Failed > 0
                        ? "未提交或云端确认未完成的项目，可再次确认素材和费用后重试。"
                        : "每个颜色独立生成并归档，可在任务历史查看。";
                return "已有结果待确认，只查询原任务，不重复提交。生成好的图片会保留。";
            }

            /// <summary>
            /// Finds one local batch by id, and can first try to recover its unknown or running
            /// jobs. It then returns a freshly built snapshot.
            /// </summary>
            private async Task<JsonElement> ReadClientBatch(
                string id, bool recover, CancellationToken token, Func<bool> current)
            {
                token.ThrowIfCancellationRequested();
                // A missing id throws the message below. A batch_id that matches more than one
                // snapshot makes SingleOrDefault throw.
                var local = ClientBatchSnapshots().SingleOrDefault(row =>
                    BatchText(row, "batch_id") == id);
                if (local.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException("本地批次已不可用，请重新打开记录。");
                if (recover)
                {
                    // Only the latest jobs for the batch's client_batch_id are considered. Of
                    // those, only jobs whose state is UNKNOWN or RUNNING are recovered.
                    var jobs = ClientBoardBatchHistory.Latest(owner.vm.Jobs.Select(item => item.Record),
                        owner.vm.ClientBoardOwnerKey, BatchText(local, "client_batch_id"),
                        ModelBaseUrl);
                    foreach (var job in jobs.Where(job =>
                        ClientBoardBatchHistory.State(job) is "UNKNOWN" or "RUNNING"))
                    {
                        token.ThrowIfCancellationRequested();
                        // Matches the view-model job by record reference. A job that is already
                        // active is skipped, so it isn't recovered a second time.
                        var live = owner.vm.Jobs.SingleOrDefault(item => ReferenceEquals(item.Record, job));
                        if (live is not null && !live.IsActive)
                        {
                            await owner.vm.RecoverClientBoardAsync(live, token, current);
                        }
                        token.ThrowIfCancellationRequested();
                    }
                }
                token.ThrowIfCancellationRequested();
                // The snapshots are rebuilt after recovery so the result reflects the updated
                // jobs. Single throws if the batch has disappeared.
                return ClientBatchSnapshots().Single(row =>
                    BatchText(row, "batch_id") == id);
            }
        }
    }
}
