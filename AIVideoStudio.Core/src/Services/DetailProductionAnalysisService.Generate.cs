/*
 * Holds the service's folder analysis, local detail-page rendering and export check, together with
 * their result records. AnalyzeAsync builds contact sheets and a batch plan, gets one quote, and
 * runs every batch through billed analysis. It then merges the batches, keeps the user's earlier
 * edits, and saves the facts with a fingerprint tied to the input and the facts path.
 * GenerateAsync renders the request's recipe with SkiaSharp into numbered JPEG slices, a full-page
 * preview and a zip, then hands that layout to the exporter. ValidateAsync reopens the exported
 * slices to check they decode and share one width, and checks that a facts file sits beside them.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>One step of the output check: step CurrentStep of TotalSteps.</summary>
public sealed record DetailProductionProgress(int CurrentStep, int TotalSteps, string Message);

/// <summary>
/// One problem found by ValidateAsync: the file or folder concerned and a message.
/// </summary>
public sealed record DetailProductionValidationIssue(string File, string Message);

/// <summary>
/// The check of an exported detail page: every slice readable and of one width. Width is that
/// width, TotalHeight the slices' heights added up.
/// </summary>
public sealed record DetailProductionValidation(int Width, int TotalHeight, int SliceCount, IReadOnlyList<DetailProductionValidationIssue> Issues)
{
    /// <summary>
    /// An export with no slices is invalid even though the missing-slices issue is also recorded.
    /// </summary>
    public bool IsValid => SliceCount > 0 && Issues.Count == 0;
}

public sealed partial class DetailProductionAnalysisService
{
    /// <summary>
    /// Identifies the input that facts saved at factsPath were analysed from; a rescan that changed
    /// any file, or facts carried to another product's folder, no longer match.
    /// </summary>
    public static string FingerprintFor(DetailProductionFolderInput input, string factsPath)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Mixes the full facts path into the hash, so the same input saved in two folders gives
        // two different fingerprints. The result is lowercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.Fingerprint + "\n" + Path.GetFullPath(factsPath)))).ToLowerInvariant();
    }

    /// <summary>
    /// Analyses the whole product folder for its basic facts (no template): contact sheets, plan
    /// and a product-facts quote, then one billed analysis per batch under the account that quoted
    /// it. The merged facts keep the user's own values from the facts saved before, and are saved
    /// at factsPath before they are returned.
    /// </summary>
    public async Task<DetailProductionFacts> AnalyzeAsync(
        string accountScope,
        DetailProductionFolderInput input,
        string factsPath,
        string jobId,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateScope(accountScope);
        // Refuses to run when the folder scan left files unread or unsupported, so billing never
        // starts on partial input.
        if (!input.IsComplete)
        {
            throw new InvalidOperationException("商品文件夹存在未读取或不支持的文件，不能完整分析。");
        }
        // Contact sheets and per-batch analysis folders are created beside the facts file.
        var workDirectory = Path.GetDirectoryName(Path.GetFullPath(factsPath))!;
        // Images marked to be sent individually are kept out of the contact sheets.
        var individual = input.Images.Where(DetailProductionAutomaticWorkflow.ShouldSendIndividually)
            .Select(static image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        var prepared = await DetailProductionContactSheetBuilder.PrepareAsync(input,
            Path.Combine(workDirectory, "analysis-input-6"), DetailProductionContactSheetBuilder.DefaultImagesPerSheet, individual, token).ConfigureAwait(false);
        var plan = DetailProductionBatchPlanner.BuildPlan(input, prepared);
        // The quote is taken once and reused for every batch, so all batches bill under the same
        // snapshot and unit price.
        var quote = await QuoteProductFactsAsync(null, plan, token).ConfigureAwait(false);
        // The quote snapshots the signed-in account; a switch since the page read its scope stops
        // here before anything is charged.
        if (!string.Equals(quote.AccountScope, accountScope, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("账号已切换；本次没有识别资料。请刷新列表后重试。");
        }
        _log?.Invoke($"详情资料识别 {jobId}：{plan.Batches.Count} 批，{plan.OriginalImageCount} 张图片。");
        var batchResults = new List<DetailProductionFacts>(plan.Batches.Count);
        foreach (var batch in plan.Batches)
        {
            token.ThrowIfCancellationRequested();
            // Each batch gets its own work folder named by its batch id.
            var result = await AnalyzeBatchAsync(quote, input, batch, Path.Combine(workDirectory, "analysis", batch.BatchId), token).ConfigureAwait(false);
            // As in the automatic batch run: a result whose settlement is pending, or read from
            // files that changed meanwhile, is not used; the ledger keeps the usage.
            if (result.SettlementPending)
            {
                // Throwing stops the loop, so later batches are not analysed in this run.
                throw new InvalidOperationException("分析结果已保存，原usage待续结；记录 " + result.JournalId + "，没有重新调用模型。");
            }
            if (result.SourceChangedAfterAnalysis)
            {
                throw new InvalidOperationException("分析期间源文件发生变化；请重新识别。");
            }
            batchResults.Add(result.Facts);
        }
        // The per-batch facts are merged in plan order, and the category match is applied to the
        // merged result.
        var facts = DetailProductionCategoryCatalog.ApplyCategoryMatch(
            DetailProductionAnalysisMerger.Merge(batchResults, plan.Batches, input), null);
        var previous = await DetailProductionFactsStore.ReadAsync(factsPath, input, token).ConfigureAwait(false);
        if (previous is not null)
        {
            // User edits are carried over only for image ids that still exist in the current
            // input.
            facts = DetailProductionAnalysisMerger.PreserveUserEdits(previous, facts,
                input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal));
        }
        // The fingerprint is stamped after merging, so it describes the facts exactly as they are
        // saved.
        facts = facts with { Fingerprint = FingerprintFor(input, factsPath) };
        await DetailProductionFactsStore.SaveAsync(factsPath, input, facts, token).ConfigureAwait(false);
        return facts;
    }

    /// <summary>
    /// Lays the request's recipe out on this machine (one slice per module, a preview and an
    /// archive of the slices) and exports the slices with the confirmed facts file into output.
    /// </summary>
    public async Task<LocalDetailOutputResult> GenerateAsync(
        string accountScope,
        DetailProductionRequest request,
        string output,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateScope(accountScope);
        // Compares against the live settings rather than a quote, because rendering does no
        // billing.
        if (!string.Equals(AccountScope(_currentSettings()), accountScope, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("账号已切换；本次没有生成详情。");
        }
        // The key becomes a folder name under the journal root; allowing only ASCII letters and
        // digits keeps separators and ".." out of that path.
        if (string.IsNullOrWhiteSpace(request.SessionKey) || request.SessionKey.Any(ch => !char.IsAsciiLetterOrDigit(ch)))
        {
            throw new ArgumentException("生成任务编号不合法。", nameof(request));
        }
        var workDirectory = Path.Combine(_journalRoot, "renders", request.SessionKey);
        // Rendering is CPU-bound and runs on the thread pool; it deletes and recreates the
        // "rendered" folder, so a repeated key replaces the earlier render.
        var layout = await Task.Run(() => RenderLayout(request.Recipe, Path.Combine(workDirectory, "rendered"), token), token).ConfigureAwait(false);
        var rendered = await DetailProductionRenderedOutput.CreateAsync(layout, workDirectory, token).ConfigureAwait(false);
        _log?.Invoke($"详情排版 {request.SessionKey}：{rendered.DetailImages.Count()} 张切片。");
        return await DetailProductionFactsExporter.ExportAsync(rendered, request.Input, request.Facts, output, token, request.Input.SuggestedName).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the exported slices one by one (readable, one width) and that the facts file was
    /// written; each slice is one progress step, the facts file the last.
    /// </summary>
    public Task<DetailProductionValidation> ValidateAsync(
        string accountScope,
        string output,
        IProgress<DetailProductionProgress>? progress,
        CancellationToken token)
    {
        ValidateScope(accountScope);
        return Task.Run(() =>
        {
            var directory = Path.Combine(Path.GetFullPath(output), "详情切片");
            // Extensions are matched case-insensitively, and files are ordered by ordinal name,
            // which keeps the zero-padded slice names in page order.
            var slices = Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory).Where(path => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png")
                    .Order(StringComparer.Ordinal).ToArray()
                : [];
            var issues = new List<DetailProductionValidationIssue>();
            // An empty or missing slice folder is recorded as an issue, and the loop then checks
            // nothing.
            if (slices.Length == 0) issues.Add(new DetailProductionValidationIssue(directory, "没有找到详情切片。"));
            int? width = null;
            var total = 0;
            for (var index = 0; index < slices.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileName(slices[index]);
                // The total is one step per slice plus one for the facts file. With 4 slices the
                // steps run 1 to 4 of 5, and the facts check reports 5 of 5.
                progress?.Report(new DetailProductionProgress(index + 1, slices.Length + 1, "校核切片 " + name));
                // SKCodec reads the image header; a null codec or a zero size marks the slice
                // unreadable, and it is skipped for the width and height totals.
                using var codec = SKCodec.Create(slices[index]);
                if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
                {
                    issues.Add(new DetailProductionValidationIssue(name, "切片无法读取：" + name));
                    continue;
                }
                // The first readable slice sets the expected width; every later slice is compared
                // with it.
                width ??= codec.Info.Width;
                if (codec.Info.Width != width) issues.Add(new DetailProductionValidationIssue(name, $"切片宽度不一致：{name} 为 {codec.Info.Width}，应为 {width}。"));
                total += codec.Info.Height;
            }
            progress?.Report(new DetailProductionProgress(slices.Length + 1, slices.Length + 1, "校核商品资料"));
            // Looks only at the top level of the output folder for a file ending in "-商品事实.json".
            if (!Directory.EnumerateFiles(Path.GetFullPath(output), "*-商品事实.json").Any())
                issues.Add(new DetailProductionValidationIssue(output, "商品资料文件缺失。"));
            // Width is 0 when no slice could be read, and TotalHeight counts readable slices only.
            return new DetailProductionValidation(width ?? 0, total, slices.Length, issues);
        }, token);
    }

    /// <summary>
    /// Draws the recipe's modules top to bottom at the template width, each module as one slice,
    /// and answers the layout result that DetailProductionRenderedOutput reads.
    /// </summary>
    private static JsonElement RenderLayout(JsonElement data, string directory, CancellationToken token)
    {
        // GetProperty throws when any of these required keys is missing, so a malformed recipe
        // fails before anything is deleted.
        var recipe = data.GetProperty("recipe");
        var draft = data.GetProperty("draft");
        var images = data.GetProperty("image_paths");
        var width = recipe.GetProperty("width").GetInt32();
        var gap = recipe.GetProperty("section_gap").GetInt32();
        var background = SKColor.Parse(recipe.GetProperty("bg").GetString());
        var ink = SKColor.Parse(recipe.GetProperty("text_color").GetString());
        var sub = SKColor.Parse(recipe.GetProperty("sub_color").GetString());
        // Picks a system typeface that can draw a CJK character, falling back to the default
        // typeface.
        var typeface = SKFontManager.Default.MatchCharacter('中') ?? SKTypeface.Default;
        // Side margin for text is one sixteenth of the page width; with a width of 750 it is 46
        // px, leaving 658 px for text.
        var margin = width / 16;
        // Clears any earlier render so stale slices never end up in the archive.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.CreateDirectory(Path.Combine(directory, "slices"));

        // Returns "" when the key is missing or not a string, which callers treat as "nothing to
        // draw".
        string Text(string name) => draft.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // Unlike Text, this requires the array to exist; empty ids are dropped.
        string[] Ids(string name) => draft.GetProperty(name).EnumerateArray().Select(item => item.GetString() ?? "").Where(id => id.Length > 0).ToArray();
        SKBitmap? Image(string id, int targetWidth)
        {
            // Returns null when the id has no path, so unknown ids are skipped. A path that exists
            // but cannot be decoded throws.
            if (!images.TryGetProperty(id, out var path) || path.GetString() is not { } file) return null;
            using var source = SKBitmap.Decode(file) ?? throw new InvalidDataException("详情图片无法读取：" + Path.GetFileName(file));
            // Scales to the target width and keeps the aspect ratio; a 1500×2000 source at width
            // 750 becomes 750×1000. The height never goes below 1.
            var height = Math.Max(1, (int)Math.Round(source.Height * (double)targetWidth / source.Width));
            return source.Resize(new SKImageInfo(targetWidth, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        // Wraps text to the line width character by character (CJK text has no spaces).
        List<string> Wrap(string text, SKFont font, float lineWidth)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var ch in paragraph)
                {
                    // Breaks before the character that would overflow the line, but always accepts
                    // the first character, so one very wide glyph still gets a line of its own.
                    if (line.Length > 0 && font.MeasureText(line.ToString() + ch) > lineWidth) { lines.Add(line.ToString()); line.Clear(); }
                    line.Append(ch);
                }
                // Also adds an empty line for a blank paragraph, which keeps intentional blank
                // lines in the text.
                lines.Add(line.ToString());
            }
            return lines;
        }
        // One module: a list of draw steps, each with its height.
        var sections = new List<List<(int Height, Action<SKCanvas, int> Draw)>>();
        // Fonts and bitmaps must stay alive until the draw closures run after all modules are
        // collected; the finally block disposes them.
        var owned = new List<IDisposable>();
        void AddImages(List<(int, Action<SKCanvas, int>)> steps, IEnumerable<string> ids)
        {
            foreach (var id in ids)
            {
                var bitmap = Image(id, width);
                if (bitmap is null) continue;
                owned.Add(bitmap);
                // Each image takes its own height plus half the section gap; with a gap of 40 that
                // is 20 px of space below it.
                steps.Add((bitmap.Height + gap / 2, (canvas, top) => canvas.DrawBitmap(bitmap, 0, top)));
            }
        }
        void AddText(List<(int, Action<SKCanvas, int>)> steps, string text, float size, SKColor color)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var font = new SKFont(typeface, size);
            owned.Add(font);
            // Line height is one and a half times the font size; a 36 px font takes 54 px per
            // line.
            var lineHeight = (int)Math.Ceiling(size * 1.5);
            foreach (var line in Wrap(text.Trim(), font, width - margin * 2))
                steps.Add((lineHeight, (canvas, top) => { using var paint = new SKPaint { Color = color, IsAntialias = true }; canvas.DrawText(line, margin, top + size * 1.15f, SKTextAlign.Left, font, paint); }));
        }
        try
        {
            // Modules are drawn in recipe order; an unrecognised module name adds no steps and so
            // produces no slice.
            foreach (var module in recipe.GetProperty("modules").EnumerateArray().Select(item => item.GetString()))
            {
                token.ThrowIfCancellationRequested();
                var steps = new List<(int Height, Action<SKCanvas, int> Draw)>();
                switch (module)
                {
                    case "hero":
                        AddImages(steps, [Text("hero_id")]);
                        break;
                    case "colors":
                        // Each colour adds its image and then its name, so one colour image may be
                        // followed by its label.
                        foreach (var color in draft.GetProperty("colors").EnumerateArray())
                        {
                            AddImages(steps, [color.GetProperty("image_id").GetString() ?? ""]);
                            AddText(steps, color.GetProperty("name").GetString() ?? "", 36, sub);
                        }
                        break;
                    case "copy":
                        AddText(steps, Text("copy_title"), 56, ink);
                        AddText(steps, Text("selling_points"), 34, ink);
                        break;
                    case "information":
                        foreach (var (label, key) in new[] { ("货号", "product_code"), ("成分", "composition"), ("填充", "filling_composition"), ("细节", "detail_features") })
                            if (Text(key).Length > 0) AddText(steps, label + "：" + Text(key), 32, ink);
                        break;
                    case "looks":
                        AddImages(steps, Ids("look_ids"));
                        break;
                    case "details":
                        AddImages(steps, Ids("detail_ids"));
                        break;
                    case "models":
                        AddImages(steps, Ids("model_ids"));
                        break;
                    case "size":
                        var rows = draft.GetProperty("size_table").EnumerateArray().ToArray();
                        if (rows.Length == 0) break;
                        // The columns are every measurement name found in any row, in the order
                        // first seen.
                        var keys = rows.SelectMany(row => row.GetProperty("measurements").EnumerateObject().Select(cell => cell.Name)).Distinct().ToArray();
                        AddText(steps, "尺码表" + (Text("size_unit").Length > 0 ? "（" + Text("size_unit") + "）" : ""), 40, ink);
                        // The first row is the header; a row that lacks a measurement gets an
                        // empty cell in that column.
                        var table = new[] { new[] { "尺码" }.Concat(keys).ToArray() }
                            .Concat(rows.Select(row => new[] { row.GetProperty("size").GetString() ?? "" }
                                .Concat(keys.Select(key => row.GetProperty("measurements").TryGetProperty(key, out var cell) ? cell.GetString() ?? "" : "")).ToArray()))
                            .ToArray();
                        var cellFont = new SKFont(typeface, 30);
                        owned.Add(cellFont);
                        // Columns share the text width evenly; 658 px over 4 columns gives 164.5
                        // px each, and text is centred in each column.
                        var cellWidth = (float)(width - margin * 2) / table[0].Length;
                        foreach (var (cells, index) in table.Select((cells, index) => (cells, index)))
                            steps.Add((64, (canvas, top) =>
                            {
                                using var line = new SKPaint { Color = sub, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
                                // The header row is drawn in the secondary colour, and data rows
                                // in the main text colour.
                                using var paint = new SKPaint { Color = index == 0 ? sub : ink, IsAntialias = true };
                                for (var column = 0; column < cells.Length; column++)
                                    canvas.DrawText(cells[column], margin + cellWidth * (column + 0.5f), top + 42, SKTextAlign.Center, cellFont, paint);
                                canvas.DrawLine(margin, top + 63, width - margin, top + 63, line);
                            }));
                        break;
                }
                // Modules that produced no steps are dropped, so the output has no empty slices.
                if (steps.Count > 0) sections.Add(steps);
            }
            if (sections.Count == 0) throw new InvalidOperationException("没有可排版的详情内容。");

            var slices = new List<object>();
            var bitmaps = new List<SKBitmap>();
            foreach (var steps in sections)
            {
                // A slice's height is the sum of its steps plus half the gap as bottom padding;
                // one 1000 px image with a gap of 40 gives 1000 + 20 + 20 = 1040.
                var height = steps.Sum(step => step.Height) + gap / 2;
                var bitmap = new SKBitmap(width, height);
                bitmaps.Add(bitmap);
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(background);
                    var top = 0;
                    foreach (var step in steps) { step.Draw(canvas, top); top += step.Height; }
                }
                // Slices are numbered from 001 in section order. The zero padding keeps ordinal
                // name order equal to page order for the archive and the check.
                var name = $"slices/{bitmaps.Count:000}.jpg";
                Save(bitmap, Path.Combine(directory, name));
                slices.Add(new { filename = name, width, height });
            }
            // The preview is the whole page in one image; the archive holds the slices.
            using (var page = new SKBitmap(width, bitmaps.Sum(bitmap => bitmap.Height)))
            {
                // The preview stacks the slice bitmaps, already drawn, one below another at their
                // own heights.
                using (var canvas = new SKCanvas(page))
                {
                    var top = 0;
                    foreach (var bitmap in bitmaps) { canvas.DrawBitmap(bitmap, 0, top); top += bitmap.Height; }
                }
                Save(page, Path.Combine(directory, "preview.jpg"));
            }
            // Slice bitmaps are released only after the preview has been drawn from them.
            foreach (var bitmap in bitmaps) bitmap.Dispose();
            // Entries are added in ordinal name order, which is page order.
            using (var archive = ZipFile.Open(Path.Combine(directory, "archive.zip"), ZipArchiveMode.Create))
                foreach (var slice in Directory.EnumerateFiles(Path.Combine(directory, "slices")).Order(StringComparer.Ordinal))
                    archive.CreateEntryFromFile(slice, Path.GetFileName(slice));
            // The anonymous result is serialized and parsed back so that a JsonElement can be
            // returned; Clone keeps it usable after the document is disposed.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(new { preview = "preview.jpg", archive = "archive.zip", slices, main_images = Array.Empty<object>() }));
            return document.RootElement.Clone();
        }
        finally
        {
            // Disposes the fonts and decoded images held by the draw closures, including when
            // rendering throws.
            foreach (var item in owned) item.Dispose();
        }

        static void Save(SKBitmap bitmap, string path)
        {
            using var image = SKImage.FromBitmap(bitmap);
            // Encodes as JPEG at quality 92; a null encode result throws instead of writing an
            // empty file.
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 92) ?? throw new InvalidDataException("详情切片JPEG编码失败。");
            using var stream = File.Create(path);
            encoded.SaveTo(stream);
        }
    }
}
