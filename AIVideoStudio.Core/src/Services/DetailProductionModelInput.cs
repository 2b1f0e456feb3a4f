/*
 * Turns a product folder's selected images into model attachments, then groups those attachments
 * with the folder's document text into size-bounded batches. The contact sheet builder sends
 * explicitly chosen images as their own files. It tiles the rest into numbered JPEG grids of 6 or
 * 10 cells, checks that every selected image maps to exactly one slot, and fingerprints the
 * result. The batch planner re-checks that mapping and the attachment files, splits documents into
 * 8,000-character chunks, and fills each batch greedily with text first and then media. Build
 * skips contact sheets by wrapping every image as its own attachment before planning.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionContactSheetBuilder
{
    /// <summary>
    /// The only two layouts accepted: 6 images use 3 columns and 10 images use 5 columns, each
    /// giving two rows.
    /// </summary>
    public const int DefaultImagesPerSheet = 6;
    public const int CompactImagesPerSheet = 10;
    /// <summary>
    /// Per-attachment cap, checked when a sheet is written and again in BuildPlan for every
    /// attachment, including original image files.
    /// </summary>
    public const int MaxPreparedImageBytes = 8 * 1024 * 1024;

    private const int CanvasWidth = 2400;
    private const int Padding = 24;
    private const int Gap = 16;
    private const int LabelHeight = 60;

    /// <summary>
    /// Arguments are checked before Task.Run, so invalid input throws from this call itself rather
    /// than from the returned task.
    /// </summary>
    public static Task<DetailProductionPreparedInput> PrepareAsync(
        DetailProductionFolderInput input,
        string outputDirectory,
        int imagesPerSheet,
        IReadOnlySet<string> explicitlyIndividualImageIds,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(explicitlyIndividualImageIds);
        if (imagesPerSheet is not (DefaultImagesPerSheet or CompactImagesPerSheet))
            throw new ArgumentOutOfRangeException(nameof(imagesPerSheet), "联系表每张只能选6图或10图布局。");
        if (!Path.IsPathFullyQualified(outputDirectory))
            throw new ArgumentException("模型输入准备目录必须是本机绝对路径。", nameof(outputDirectory));
        var selectedIds = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        // An empty selection is rejected, and every explicitly individual ID must be one of the
        // selected images.
        if (selectedIds.Count == 0 || explicitlyIndividualImageIds.Any(id => !selectedIds.Contains(id)))
            throw new ArgumentException("独立清晰发送的图片ID必须属于本次选中的原图。", nameof(explicitlyIndividualImageIds));
        return Task.Run(() => Prepare(input, outputDirectory, imagesPerSheet, explicitlyIndividualImageIds, token), token);
    }

    /// <summary>
    /// Media order is fixed here: explicit individuals first in input order, then the remaining
    /// images as sheets or single leftovers; BuildPlan batches in this same order.
    /// </summary>
    private static DetailProductionPreparedInput Prepare(
        DetailProductionFolderInput input,
        string outputDirectory,
        int imagesPerSheet,
        IReadOnlySet<string> explicitlyIndividualImageIds,
        CancellationToken token)
    {
        Directory.CreateDirectory(outputDirectory);
        var expected = input.Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        var result = new List<DetailProductionModelMedia>();
        var individuals = input.Images.Where(image => explicitlyIndividualImageIds.Contains(image.ImageId)).ToArray();
        var wholeFrameImages = input.Images.Where(image => !explicitlyIndividualImageIds.Contains(image.ImageId)).ToArray();
        foreach (var image in individuals)
        {
            token.ThrowIfCancellationRequested();
            result.Add(CreateIndividual(image, explicitlyIndividual: true));
        }

        const int sheetWidth = CanvasWidth;
        var columns = imagesPerSheet == DefaultImagesPerSheet ? 3 : 5;
        // Integer division of the free width: with 3 columns (2400 - 48 - 32) / 3 = 773 px, with 5
        // columns (2400 - 48 - 64) / 5 = 457 px.
        var cellWidth = (sheetWidth - Padding * 2 - (columns - 1) * Gap) / columns;
        var imageHeight = imagesPerSheet == DefaultImagesPerSheet ? 900 : 720;
        var sheetIndex = 0;
        // Chunks follow input order; 13 remaining images at 6 per sheet give chunks of 6, 6 and 1.
        for (var start = 0; start < wholeFrameImages.Length; start += imagesPerSheet)
        {
            token.ThrowIfCancellationRequested();
            var images = wholeFrameImages.Skip(start).Take(imagesPerSheet).ToArray();
            // A chunk of one image is sent as its original file instead of a one-cell sheet, and
            // sheetIndex is not advanced, so CONTACT numbers stay consecutive.
            if (images.Length == 1)
            {
                result.Add(CreateIndividual(images[0], false));
                continue;
            }
            sheetIndex++;
            // Ceiling division: 5 images in 3 columns give (5 + 2) / 3 = 2 rows.
            var rows = (images.Length + columns - 1) / columns;
            var cellHeight = LabelHeight + imageHeight;
            // For a full 6-image sheet: 48 + 2 * 960 + 16 = 1984 px tall; for a full 10-image
            // sheet: 48 + 2 * 780 + 16 = 1624 px.
            var sheetHeight = Padding * 2 + rows * cellHeight + (rows - 1) * Gap;
            using var sheet = new SKBitmap(sheetWidth, sheetHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold);
            using var font = new SKFont(typeface, imagesPerSheet == DefaultImagesPerSheet ? 42 : 34, 1f, 0);
            using var canvas = new SKCanvas(sheet);
            using var border = new SKPaint
            {
                Color = new SKColor(210, 210, 210),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2,
                IsAntialias = true
            };
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var quality = new SKPaint { IsAntialias = true };
            canvas.Clear(SKColors.White);
            for (var index = 0; index < images.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var image = images[index];
                // A file that cannot be decoded aborts the whole preparation rather than leaving
                // an empty cell.
                using var source = SKBitmap.Decode(image.AnalysisPath) ??
                                   throw new InvalidDataException("无法读取联系表来源图片 " + image.ImageId + "。");
                var row = index / columns;
                var column = index % columns;
                var left = Padding + column * (cellWidth + Gap);
                var top = Padding + row * (cellHeight + Gap);
                // The picture sits below the 60 px label band, inset 8 px from each side of the
                // cell.
                var imageArea = new SKRect(left + 8, top + LabelHeight, left + cellWidth - 8, top + cellHeight);
                // Uniform fit that keeps aspect ratio and may also enlarge small images: a
                // 4000x3000 source in a 757x900 area gets scale min(0.189, 0.3) = 0.18925, giving
                // 757x568, centred with a 166 px vertical offset.
                var scale = Math.Min(imageArea.Width / source.Width, imageArea.Height / source.Height);
                // Math.Max keeps very thin images from rounding to a zero-sized bitmap.
                var width = Math.Max(1, (int)Math.Round(source.Width * scale));
                var height = Math.Max(1, (int)Math.Round(source.Height * scale));
                using var resized = source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell)) ??
                                    throw new InvalidDataException("联系表图片缩放失败 " + image.ImageId + "。");
                var x = imageArea.Left + (imageArea.Width - width) / 2f;
                var y = imageArea.Top + (imageArea.Height - height) / 2f;
                canvas.DrawBitmap(resized, x, y, quality);
                // The image ID is the visible label that ties each cell back to its original; the
                // baseline at 44 px stays inside the label band.
                canvas.DrawText(image.ImageId, left + 12, top + 44, SKTextAlign.Left, font, ink);
                // The border is drawn last, so it sits on top of the cell edges.
                canvas.DrawRect(new SKRect(left, top, left + cellWidth, top + cellHeight), border);
            }

            using var encoded = SKImage.FromBitmap(sheet).Encode(SKEncodedImageFormat.Jpeg, 92) ??
                                throw new InvalidDataException("联系表JPEG编码失败。");
            // Sheet IDs are zero-padded per call, e.g. CONTACT001, CONTACT002.
            var mediaId = $"CONTACT{sheetIndex:000}";
            var path = Path.Combine(outputDirectory, mediaId + ".jpg");
            using (var output = File.Create(path)) encoded.SaveTo(output);
            // The size is read from the written file, because the cap applies to the encoded JPEG
            // and not to the bitmap.
            var fileLength = new FileInfo(path).Length;
            if (fileLength <= 0 || fileLength > MaxPreparedImageBytes)
                throw new InvalidDataException("编号联系表 " + mediaId + " 超过8 MiB的单附件保护上限。");
            // Positions, rows and columns are all 1-based: index 4 in 3 columns becomes position
            // 5, row 2, column 2.
            var slots = images.Select((image, index) => new DetailProductionMediaSlot(index + 1, image.ImageId, index / columns + 1, index % columns + 1)).ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            result.Add(new DetailProductionModelMedia(mediaId, path, hash, true, false, slots));
        }
        ValidateCoverage(expected, result);
        // Sorting with ordinal order makes the fingerprint independent of the set's enumeration
        // order.
        var ids = explicitlyIndividualImageIds.OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // Any change to the input, the layout, the individual IDs, an attachment's bytes, or the
        // order of attachments and slots yields a different fingerprint.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            input = input.Fingerprint,
            imagesPerSheet,
            individualIds = ids,
            media = result.Select(item => new
            {
                item.MediaId,
                item.Sha256,
                item.IsContactSheet,
                item.IsExplicitlyIndividual,
                slots = item.Slots.Select(slot => new { slot.Position, slot.ImageId, slot.Row, slot.Column })
            })
        }))).ToLowerInvariant();
        return new DetailProductionPreparedInput(imagesPerSheet,
            new HashSet<string>(explicitlyIndividualImageIds, StringComparer.Ordinal), result, fingerprint);
    }

    /// <summary>
    /// The attachment reuses the image ID and the original analysis file, hashed by streaming it,
    /// with one slot that has no grid position.
    /// </summary>
    private static DetailProductionModelMedia CreateIndividual(
        DetailProductionImage image,
        bool explicitlyIndividual)
    {
        using var stream = File.OpenRead(image.AnalysisPath);
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return new DetailProductionModelMedia(
            image.ImageId,
            image.AnalysisPath,
            hash,
            false,
            explicitlyIndividual,
            [new DetailProductionMediaSlot(1, image.ImageId, null, null)]);
    }

    /// <summary>
    /// Coverage means equal counts, no duplicate IDs and the same ID set, so every selected image
    /// appears in exactly one slot.
    /// </summary>
    private static void ValidateCoverage(
        IReadOnlySet<string> expected,
        IReadOnlyList<DetailProductionModelMedia> media)
    {
        var mapped = media.SelectMany(item => item.Slots).Select(slot => slot.ImageId).ToArray();
        if (mapped.Length != expected.Count ||
            mapped.Distinct(StringComparer.Ordinal).Count() != mapped.Length ||
            !mapped.ToHashSet(StringComparer.Ordinal).SetEquals(expected))
        {
            throw new InvalidDataException("模型输入映射未能将每张已选原图唯一对应到一个附件位置。");
        }
        foreach (var item in media)
        {
            // An individual attachment has exactly one slot and no sheet flag; a sheet needs at
            // least one slot and a row and column on each.
            var validIndividual = item.Slots.Count == 1 && !item.IsContactSheet;
            var validContact = item.IsContactSheet && item.Slots.Count > 0 && item.Slots.All(slot => slot.Row.HasValue && slot.Column.HasValue);
            if (!validIndividual && !validContact)
                throw new InvalidDataException("模型输入附件映射格式错误：" + item.MediaId + "。");
        }
    }
}

public static class DetailProductionBatchPlanner
{
    /// <summary>
    /// Batch caps: at most 8 attachments, 64 original images across their slots, and 32 MiB of
    /// attachment files per batch.
    /// </summary>
    public const int MaxModelMediaPerBatch = 8;
    public const int MaxOriginalImagesPerBatch = 64;
    public const long MaxPreparedMediaBytesPerBatch = 32L * 1024 * 1024;
    /// <summary>
    /// Each document chunk is at most 8,000 characters and each batch at most 12,000, so an empty
    /// batch always has room for the next chunk.
    /// </summary>
    public const int MaxDocumentChunkChars = 8_000;
    public const int MaxTextCharsPerBatch = 12_000;

    /// <summary>
    /// Plans without contact sheets: each image becomes its own attachment under the default layout
    /// with an empty prepared fingerprint, and only the batches are returned.
    /// </summary>
    public static IReadOnlyList<DetailProductionBatch> Build(DetailProductionFolderInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var media = input.Images.Select(image =>
        {
            using var stream = File.OpenRead(image.AnalysisPath);
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return new DetailProductionModelMedia(
                image.ImageId,
                image.AnalysisPath,
                hash,
                false,
                false,
                [new DetailProductionMediaSlot(1, image.ImageId, null, null)]);
        }).ToArray();
        var syntheticPrepared = new DetailProductionPreparedInput(
            DetailProductionContactSheetBuilder.DefaultImagesPerSheet,
            new HashSet<string>(StringComparer.Ordinal),
            media,
            string.Empty);
        return BuildPlan(input, syntheticPrepared).Batches;
    }

    public static DetailProductionAnalysisPlan BuildPlan(
        DetailProductionFolderInput input,
        DetailProductionPreparedInput prepared)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(prepared);
        if (!input.IsComplete)
            throw new InvalidOperationException("商品文件夹存在未读取或不支持的文件，不能开始完整分析。");
        if (prepared.ImagesPerSheet is not (DetailProductionContactSheetBuilder.DefaultImagesPerSheet or
            DetailProductionContactSheetBuilder.CompactImagesPerSheet))
            throw new InvalidOperationException("模型输入布局参数无效，请重新准备报价。");
        // ToDictionary throws on duplicate image IDs, so duplicates fail here before the mapping
        // check.
        var imagesById = input.Images.ToDictionary(image => image.ImageId, StringComparer.Ordinal);
        // Repeats the builder's coverage check against the current input, so a prepared input that
        // no longer matches the folder's images is rejected.
        var mappedIds = prepared.Media.SelectMany(item => item.Slots).Select(slot => slot.ImageId).ToArray();
        if (mappedIds.Length != input.Images.Count ||
            mappedIds.Distinct(StringComparer.Ordinal).Count() != mappedIds.Length ||
            !mappedIds.ToHashSet(StringComparer.Ordinal).SetEquals(imagesById.Keys))
        {
            throw new InvalidOperationException("模型附件没有将所有已选原图唯一映射；请重新生成合图。");
        }
        foreach (var media in prepared.Media)
        {
            if (!Path.IsPathFullyQualified(media.Path) || !File.Exists(media.Path))
                throw new InvalidDataException("模型输入附件不存在：" + media.MediaId + "。请重新准备报价。");
            var length = new FileInfo(media.Path).Length;
            if (length <= 0 || length > DetailProductionContactSheetBuilder.MaxPreparedImageBytes)
                throw new InvalidDataException("模型输入附件 " + media.MediaId + " 超过单附件8 MiB保护上限。");
        }
        var chunks = new List<DetailProductionDocumentChunk>();
        foreach (var document in input.Documents.OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            // At least one chunk per document, so an empty document still yields one empty chunk;
            // 20,000 characters give 3 chunks of 8,000, 8,000 and 4,000.
            var count = Math.Max(1, (document.Text.Length + MaxDocumentChunkChars - 1) / MaxDocumentChunkChars);
            for (var index = 0; index < count; index++)
            {
                var start = index * MaxDocumentChunkChars;
                var length = Math.Min(MaxDocumentChunkChars, document.Text.Length - start);
                chunks.Add(new DetailProductionDocumentChunk(
                    document.FileId,
                    document.RelativePath,
                    index + 1,
                    count,
                    length == 0 ? string.Empty : document.Text.Substring(start, length)));
            }
        }
        // The batch caps are part of this fingerprint, so changing any cap changes it along with
        // the input or the prepared media.
        var preparationFingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            input = input.Fingerprint,
            prepared = prepared.Fingerprint,
            prepared.ImagesPerSheet,
            maxMedia = MaxModelMediaPerBatch,
            maxBytes = MaxPreparedMediaBytesPerBatch,
            maxText = MaxTextCharsPerBatch,
            media = prepared.Media.Select(item => new
            {
                item.MediaId,
                item.Sha256,
                item.IsContactSheet,
                item.IsExplicitlyIndividual,
                slots = item.Slots.Select(slot => new { slot.Position, slot.ImageId, slot.Row, slot.Column })
            })
        }))).ToLowerInvariant();

        var batches = new List<DetailProductionBatch>();
        var chunkIndex = 0;
        var mediaIndex = 0;
        // Each pass builds one batch, taking document chunks first and then media, until both
        // lists are used up.
        while (chunkIndex < chunks.Count || mediaIndex < prepared.Media.Count)
        {
            var documents = new List<DetailProductionDocumentChunk>();
            var modelMedia = new List<DetailProductionModelMedia>();
            var textChars = 0;
            // Chunks 8,000, 8,000 and 4,000 give a first batch of 8,000 alone, since 16,000
            // exceeds 12,000, and a second batch of 8,000 + 4,000 = 12,000.
            while (chunkIndex < chunks.Count && textChars + chunks[chunkIndex].Text.Length <= MaxTextCharsPerBatch)
            {
                documents.Add(chunks[chunkIndex]);
                textChars += chunks[chunkIndex++].Text.Length;
            }

            long mediaBytes = 0;
            var originalImages = 0;
            // The first attachment in a batch is taken regardless of the count limits, so every
            // pass makes progress; later ones stop the batch at a cap. Six 10-image sheets hold 60
            // originals, so a seventh (70 > 64) starts the next batch.
            while (mediaIndex < prepared.Media.Count && modelMedia.Count < MaxModelMediaPerBatch)
            {
                var next = prepared.Media[mediaIndex];
                var nextBytes = new FileInfo(next.Path).Length;
                var nextImages = next.Slots.Count;
                if (modelMedia.Count > 0 &&
                    (mediaBytes + nextBytes > MaxPreparedMediaBytesPerBatch ||
                     originalImages + nextImages > MaxOriginalImagesPerBatch))
                {
                    break;
                }
                // Only an attachment that starts a batch can reach this check with more than 32
                // MiB, since later ones break out first.
                if (nextBytes > MaxPreparedMediaBytesPerBatch)
                    throw new InvalidDataException("单个模型附件 " + next.MediaId + " 超过本批32 MiB保护上限。");
                modelMedia.Add(next);
                mediaBytes += nextBytes;
                originalImages += nextImages;
                mediaIndex++;
            }

            var batchImageIds = modelMedia.SelectMany(item => item.Slots).Select(slot => slot.ImageId).ToHashSet(StringComparer.Ordinal);
            // The batch's original images keep input order, not attachment order.
            var images = input.Images.Where(image => batchImageIds.Contains(image.ImageId)).ToArray();
            batches.Add(new DetailProductionBatch(
                batches.Count + 1,
                documents,
                images,
                input.Fingerprint,
                modelMedia,
                preparationFingerprint,
                0));
        }
        // This can only happen when the folder has neither documents nor images.
        if (batches.Count == 0)
            throw new InvalidOperationException("没有可用于报价的文档或图片附件。");
        // The total is known only after the loop, so each batch record is copied with it set.
        var total = batches.Count;
        return new DetailProductionAnalysisPlan(
            batches.Select(batch => batch with { TotalBatchCount = total }).ToArray(),
            preparationFingerprint,
            input.Images.Count,
            prepared.Media.Count(item => item.IsContactSheet),
            prepared.Media.Count(item => !item.IsContactSheet),
            prepared.Media.Count,
            prepared.Media.Sum(item => new FileInfo(item.Path).Length));
    }
}
