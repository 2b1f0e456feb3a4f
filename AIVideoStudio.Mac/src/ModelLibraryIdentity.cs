/*
 * Picks the identity image that video generation and model-library cards use for a library model,
 * and keeps resized JPEG thumbnails on disk. The app entry points build a cloud library client
 * from settings and, when no account token is set, just hand back the caller's path. Otherwise
 * ResolveAsync tries a large stored portrait, then a head crop of the standard photo, then a
 * smaller stored portrait, and finally the photo itself. ModelThumbnailCache is separate: it maps
 * a source file to a hashed JPEG under the model cache directory and generates at most three at a
 * time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// 视频生成使用模特库里的“高清正视单人头部”身份图。
/// 正式模特优先使用模特库已存的头像；旧模特回退到标准模特照裁剪。
/// 六视图标准模特照仍是唯一主照，不会为了视频单独重生成。
/// </summary>
public static class ModelLibraryIdentity
{
    /// <summary>
    /// Only cancellation escapes. Any other failure is logged, and the caller's photo is returned
    /// if it exists on disk, else an empty string. Without a client the path is returned unchecked,
    /// with null becoming empty.
    /// </summary>
    public static async Task<string> ResolveForAppAsync(
        LibraryModel model, string modelPhotoPath, CancellationToken cancellationToken)
    {
        var client = CreateClient();
        if (client is null)
            return modelPhotoPath ?? "";

        try
        {
            return await ResolveAsync(client, model, modelPhotoPath, cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // 取照/裁剪失败不能把整个视频任务弄死——回退到模特照。
            Logger.Write("身份图准备失败，回退模特原图：" + ex.Message);
            return !string.IsNullOrWhiteSpace(modelPhotoPath)
                && File.Exists(modelPhotoPath) ? modelPhotoPath : "";
        }
    }

    /// <summary>模特库卡片缩略图只需要轻量脸部图：已有单人头像就直接取，不读六视图。</summary>
    public static async Task<string> ResolveThumbnailForAppAsync(
        LibraryModel model, string fallbackPath, CancellationToken cancellationToken)
    {
        var client = CreateClient();
        if (client is null)
            return fallbackPath ?? "";

        // Cards only need a small face, so the stored avatar is tried first. A failure is logged
        // and control falls through to the full resolution chain.
        if (!string.IsNullOrWhiteSpace(model.AvatarSha256))
        {
            try
            {
                return await client.AvatarAsync(model, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Write("模特头像缩略图读取失败，回退原图：" + ex.Message);
            }
        }

        try
        {
            return await ResolveAsync(client, model, fallbackPath, cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Write("模特缩略图裁剪失败，回退原图：" + ex.Message);
            // Unlike the video path, this fallback does not check that the file exists.
            return fallbackPath ?? "";
        }
    }

    /// <summary>
    /// Returns null when no account token is set, and callers then use the local path. The base URL
    /// comes from the environment variable, then settings, then a built-in default. Downloads are
    /// cached under the app root's model-cache directory.
    /// </summary>
    private static CloudModelLibraryClient? CreateClient()
    {
        var token = Settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var url = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL")
            ?? Settings.CloudBaseUrl ?? "https://cloud-service.example:18444/cloud";
        return new CloudModelLibraryClient(App.Services.HttpClient, url, token,
            Path.Combine(AppPaths.RootDirectory, "model-cache"));
    }

    /// <summary>
    /// Throws InvalidOperationException only after every source has failed; cancellation from each
    /// download step propagates.
    /// </summary>
    public static async Task<string> ResolveAsync(
        CloudModelLibraryClient client, LibraryModel model,
        string modelPhotoPath, CancellationToken cancellationToken)
    {
        string? storedAvatar = null;
        if (!string.IsNullOrWhiteSpace(model.AvatarSha256))
        {
            try
            {
                // storedAvatar is kept even when it is too small, so it can still serve as a
                // fallback if cropping fails.
                storedAvatar = await client.AvatarPhotoAsync(model, cancellationToken);
                // Only an already-high-resolution portrait short-circuits crop extraction.
                if (IsLargeEnough(storedAvatar))
                {
                    Logger.Write("身份图：使用模特库已存的高清正脸图 " + Path.GetFileName(storedAvatar) + "。");
                    return storedAvatar;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Write("模特库高清正脸读取失败，尝试六视图正视裁剪：" + ex.Message);
            }
        }

        // The standard photo is downloaded only when the caller's path is missing. A failed
        // download leaves the old path, and the checks below then skip it.
        if (string.IsNullOrWhiteSpace(modelPhotoPath) || !File.Exists(modelPhotoPath))
        {
            try
            {
                modelPhotoPath = await client.PhotoAsync(model, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Write("模特照读取失败，尝试单人头像：" + ex.Message);
            }
        }

        if (!string.IsNullOrWhiteSpace(modelPhotoPath) && File.Exists(modelPhotoPath))
        {
            try
            {
                // An empty or missing crop result falls through to the portrait fallbacks below.
                var headPath = HeadCrop.DeriveFromStandardSheet(
                    modelPhotoPath, HeadCrop.DirectoryFor(modelPhotoPath), m => Logger.Write(m));
                if (!string.IsNullOrWhiteSpace(headPath) && File.Exists(headPath))
                {
                    Logger.Write($"身份图：从模特照裁出单人高清头部 {Path.GetFileName(modelPhotoPath)} → {Path.GetFileName(headPath)}。");
                    return headPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("身份图：高清头部裁剪失败，回退单人头像：" + ex.Message);
            }
        }

        // Best available model-library portrait.
        if (!string.IsNullOrWhiteSpace(storedAvatar) && File.Exists(storedAvatar))
            return storedAvatar;

        // Second portrait attempt, through the same AvatarAsync call the thumbnail path uses.
        if (!string.IsNullOrWhiteSpace(model.AvatarSha256))
        {
            try
            {
                return await client.AvatarAsync(model, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Write("模特单人头像读取失败，回退模特照：" + ex.Message);
            }
        }

        if (!string.IsNullOrWhiteSpace(modelPhotoPath) && File.Exists(modelPhotoPath))
            return modelPhotoPath;

        throw new InvalidOperationException("这个模特没有可用的身份图片。");
    }

    /// <summary>
    /// True when the longest edge is at least 1000 pixels, e.g. 1024×768 passes and 800×960 does
    /// not. Unreadable files and decode errors count as too small.
    /// </summary>
    private static bool IsLargeEnough(string path)
    {
        try
        {
            using var codec = SkiaSharp.SKCodec.Create(path);
            return codec is not null
                && Math.Max(codec.Info.Width, codec.Info.Height) >= 1000;
        }
        catch { return false; }
    }
}

/// <summary>
/// Disk cache of downscaled JPEG copies of local images, keyed by source identity and size.
/// </summary>
internal static class ModelThumbnailCache
{
    /// <summary>
    /// Part of every cache key, so changing it makes every existing thumbnail unreachable.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Limits concurrent thumbnail generation to three; cache hits bypass it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(3, 3);

    private static string Root => Path.Combine(AppPaths.RootDirectory, "model-cache", "thumbnails");

    /// <summary>
    /// Only looks and never generates. Returns null when the source is missing or no thumbnail
    /// exists yet.
    /// </summary>
    public static string? CachedPath(string? source, int maxEdge = 512)
    {
        var target = PathFor(source, maxEdge);
        return target is not null && File.Exists(target) ? target : null;
    }

    public static async Task<string?> EnsureAsync(string? source, int maxEdge = 512, CancellationToken cancellationToken = default)
    {
        if (CachedPath(source, maxEdge) is { } cached)
            return cached;

        var target = PathFor(source, maxEdge);
        if (target is null)
            return null;
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked under the gate because another caller for the same source may have
            // finished while this one waited.
            if (File.Exists(target))
                return target;
            // Decoding runs on the thread pool, and the token only stops work that has not
            // started. A null result means generation failed.
            return await Task.Run(() => Generate(source!, target, maxEdge), cancellationToken).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    private static string? PathFor(string? source, int maxEdge)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            return null;
        // Clamped before hashing, so 2000 and 1024 share one file, as do 10 and 64.
        maxEdge = Math.Clamp(maxEdge, 64, 1024);
        var info = new FileInfo(source);
        // Length and last-write time make an edited source hash to a new name; the old thumbnail
        // stays on disk.
        var key = $"v{Version}|{Path.GetFullPath(source)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{maxEdge}";
        // The first 32 hex characters (128 bits) of the SHA-256 digest become the file name.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();
        return Path.Combine(Root, hash + ".jpg");
    }

    private static string? Generate(string source, string target, int maxEdge)
    {
        try
        {
            Directory.CreateDirectory(Root);
            using var bitmap = DecodeForThumbnail(source, maxEdge);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
                return null;

            using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 84);
            if (data is null)
                return null;

            // The JPEG is written to a uniquely named temporary file and then moved over the
            // target, so readers never see a half-written image and concurrent writers don't
            // collide.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temporary))
                    data.SaveTo(stream);
                File.Move(temporary, target, overwrite: true);
            }
            finally
            {
                // Deletes the temporary file only if the move did not happen; errors are swallowed
                // so they can't hide the result.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
            return target;
        }
        catch { return null; }
    }

    private static SkiaSharp.SKBitmap? DecodeForThumbnail(string source, int maxEdge)
    {
        using (var codec = SkiaSharp.SKCodec.Create(source))
        {
            if (codec is not null)
            {
                var sourceInfo = codec.Info;
                // The codec is asked to decode straight to target size. For example, 4000×3000
                // with maxEdge 512 gives scale 0.128 and a 512×384 bitmap, while smaller images
                // keep their size.
                var codecScale = Math.Min(1.0, (double)maxEdge / Math.Max(sourceInfo.Width, sourceInfo.Height));
                var codecWidth = Math.Max(1, (int)Math.Round(sourceInfo.Width * codecScale));
                var codecHeight = Math.Max(1, (int)Math.Round(sourceInfo.Height * codecScale));
                var codecInfo = new SkiaSharp.SKImageInfo(codecWidth, codecHeight,
                    sourceInfo.ColorType, sourceInfo.AlphaType);
                var direct = new SkiaSharp.SKBitmap(codecInfo);
                try
                {
                    // A codec may reject a size it cannot scale to. The bitmap is then disposed
                    // and a full decode plus resize is used instead.
                    if (codec.GetPixels(codecInfo, direct.GetPixels()) == SkiaSharp.SKCodecResult.Success)
                        return direct;
                }
                catch { }
                direct.Dispose();
            }
        }

        var decoded = SkiaSharp.SKBitmap.Decode(source);
        if (decoded is null)
            return null;
        var scale = Math.Min(1.0, (double)maxEdge / Math.Max(decoded.Width, decoded.Height));
        // Scales near 1.0 skip resizing and return the decoded bitmap itself, which the caller
        // then owns.
        if (scale >= 0.999)
            return decoded;
        try
        {
            var width = Math.Max(1, (int)Math.Round(decoded.Width * scale));
            var height = Math.Max(1, (int)Math.Round(decoded.Height * scale));
            var info = new SkiaSharp.SKImageInfo(width, height);
            // Resize yields a new bitmap, so the full-size decode is disposed in the finally
            // block.
            return decoded.Resize(info, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
        }
        finally
        {
            decoded.Dispose();
        }
    }
}
