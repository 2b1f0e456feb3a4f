/*
 * Builds a single white-background board that lays out every outfit item image in a grid, with
 * optional captions, and caches it under a key derived from the images' content.
 * PrepareWhiteBoardAsync hashes the inputs, serializes work per key with a shared semaphore, and
 * reuses a cached board when one exists. Otherwise it composes a temporary PNG on a worker thread
 * and hands it to GarmentReferenceCache. AccessorySources chooses between that board and the
 * shooting references, and PromptRule writes the matching prompt text.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public static class OutfitMaterialHandoff
{
    /// <summary>
    /// Gates are keyed by full directory plus content key, compared case-insensitively, and are
    /// never removed, so the dictionary grows with each distinct board requested.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PreparationGates
        = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<string> PrepareWhiteBoardAsync(
        IReadOnlyList<string> paths,
        string directory,
        IReadOnlyList<string>? names = null,
        CancellationToken ct = default)
    {
        if (paths.Count == 0) throw new InvalidOperationException("这套搭配没有可用的白底单品。");
        if (names is not null && names.Count != paths.Count)
            throw new ArgumentException("搭配名称与图片数量不一致。", nameof(names));
        var hashes = new List<string>();
        foreach (var path in paths)
        {
            await using var input = File.OpenRead(path);
            hashes.Add(Convert.ToHexString(await SHA256.HashDataAsync(input, ct)));
        }
        // The key depends on file contents in order and on the names, not on paths. Changing the
        // render value yields new keys, so boards cached under the old value are no longer found.
        var key = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { render = 1, hashes, names })));
        var gate = PreparationGates.GetOrAdd(Path.Combine(Path.GetFullPath(directory), key), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var cache = new GarmentReferenceCache(directory);
            // The lookup happens inside the gate, so when concurrent callers ask for the same
            // board, only the first composes it and the others get the cached result.
            if (await cache.FindAsync(key, ct) is { } cached) return cached;
            Directory.CreateDirectory(directory);
            // The random suffix keeps temporary files from separate calls apart, and the finally
            // block deletes the file whether saving succeeds or fails.
            var temporary = Path.Combine(directory, key + "-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                await Task.Run(() => ComposeWhiteBoard(paths, temporary, names), ct);
                // ComposeWhiteBoard does not observe the token once it is running, so cancellation
                // is checked again before anything is saved.
                ct.ThrowIfCancellationRequested();
                return await cache.SaveAsync(key, temporary, ct);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { gate.Release(); }
    }

    public static void ComposeWhiteBoard(
        IReadOnlyList<string> paths,
        string outputPath,
        IReadOnlyList<string>? names = null)
    {
        if (paths.Count == 0) throw new InvalidOperationException("这套搭配没有可用的白底单品。");
        // Example with 5 images: columns = ceil(√5) = 3, rows = (5+2)/3 = 2, cell = min(1024,
        // 3072/3) = 1024, padding = 51, and the label strip is 128 when names are given. With 10
        // images the grid is 4×3 and cell = 768.
        var columns = (int)Math.Ceiling(Math.Sqrt(paths.Count));
        var rows = (paths.Count + columns - 1) / columns;
        var cell = Math.Min(1024, 3072 / Math.Max(columns, rows));
        var padding = cell / 20;
        var labelHeight = names is null ? 0 : cell / 8;
        using var typeface = SKTypeface.FromFamilyName("Microsoft YaHei");
        using var font = new SKFont(typeface, cell / 24f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var board = new SKBitmap(columns * cell, rows * cell, isOpaque: false);
        using var canvas = new SKCanvas(board);
        canvas.Clear(SKColors.White);
        for (var index = 0; index < paths.Count; index++)
        {
            if (!File.Exists(paths[index]))
                throw new FileNotFoundException("搭配素材文件不存在，请重新下载。", paths[index]);
            using var source = SKBitmap.Decode(paths[index])
                ?? throw new InvalidOperationException("搭配素材无法读取：" + Path.GetFileName(paths[index]));
            // This takes the smaller ratio so the image fits inside the padded area above the
            // label strip, keeping its aspect ratio. Small images are scaled up.
            var scale = Math.Min((cell - 2d * padding) / source.Width,
                (cell - labelHeight - 2d * padding) / source.Height);
            var width = (float)(source.Width * scale);
            var height = (float)(source.Height * scale);
            // Each image is centred horizontally in its cell and vertically within the space above
            // the label strip.
            var left = index % columns * cell + (cell - width) / 2f;
            var top = index / columns * cell + (cell - labelHeight - height) / 2f;
            canvas.DrawBitmap(source, new SKRect(left, top, left + width, top + height));
            if (names is not null)
            {
                var label = names[index];
                // The size is reset for each label because an earlier long label may have shrunk
                // the shared font.
                font.Size = cell / 24f;
                var measured = font.MeasureText(label);
                // A label wider than the padded cell shrinks proportionally so that it just fits.
                if (measured > cell - 2 * padding) font.Size *= (cell - 2 * padding) / measured;
                canvas.DrawText(label, index % columns * cell + cell / 2f,
                    (index / columns + 1) * cell - padding, SKTextAlign.Center, font, paint);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using var image = SKImage.FromBitmap(board);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(outputPath);
        data.SaveTo(stream);
    }

    /// <summary>Attire accessories render from the model's white outfit board
    /// when one is given; shooting references are only the fallback.</summary>
    public static string[] AccessorySources(
        string outfitPath, IReadOnlyList<string> shootingReferences)
    {
        // A blank outfit path returns a copy of the shooting references. A path that is given but
        // missing throws instead of falling back.
        if (string.IsNullOrWhiteSpace(outfitPath))
            return shootingReferences.ToArray();
        if (!File.Exists(outfitPath))
            throw new FileNotFoundException("导入的搭配白底图不存在，请重新导入。", outfitPath);
        return new[] { outfitPath };
    }

    /// <summary>One binding, positive instruction: the outfit board defines the
    /// garments and accessories, while the shooting reference supplies the scene,
    /// framing and light, and optionally the portrait identity.</summary>
    public static string PromptRule(int imageNumber, bool preserveReferencePortrait = false)
        => "\n【导入搭配的优先规则】@image" + imageNumber
            + " 是本套搭配全部单品的白底合成图：人物穿着以模特服装图为准，服装细节、鞋、包与全部配饰以这张搭配白底图为准。"
            + (preserveReferencePortrait
                ? "拍摄参考图同时提供人物身份、人脸、发型及背景、构图与光线；"
                : "拍摄参考图只提供背景、构图与光线；")
            + "动作、姿态、视线与表情遵守本张动作口径：仅在明确要求复刻时复刻参考动作。"
            + "完整保留来源搭配的外套、内搭及其他可见单品和叠穿层次，不得漏穿外套。"
            + "忽略参考图中原人物的服装、鞋、包、配饰及道具。"
            + "此规则优先于前文关于按底片保留配饰和道具的描述。"
            + "单品应穿戴在人物身上，不得把白底拼图或单品展示格画进成片。\n";
}
