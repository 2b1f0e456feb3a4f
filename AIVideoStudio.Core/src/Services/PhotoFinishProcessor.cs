/*
 * Turns photos into finished frames and bills each finished photo through a per-call gateway.
 * PhotoFinishProcessor builds before/after preview pairs by either copying the source or shrinking
 * it to at most 900 px, then running Process on that copy. Its static helpers read raw pixels,
 * blur with clamped edges, draw Gaussian noise and standardize arrays. PhotoFinishService follows
 * a fixed order of authorize, process, then settle. It records each step in a caller-owned receipt
 * and calls persist after each step, so a retried call can skip work already done or refuse a
 * source file that has changed.
 */
namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text.Json;

public sealed partial class PhotoFinishProcessor
{
    /// <summary>
    /// The shrunken source goes to a temporary sibling file that finally deletes, so only the
    /// processed destination is left even when processing throws.
    /// </summary>
    public void Preview(string source, string destination, PhotoFinishSettings settings)
    {
        string original = destination + ".preview-source.png";
        try { PreviewPair(source, original, destination, settings); }
        finally { if (File.Exists(original)) File.Delete(original); }
    }

    /// <summary>Preserve the selected source and create a like-for-like processed start frame.</summary>
    public void PreviewPair(string source, string originalDestination, string processedDestination, PhotoFinishSettings settings, bool originalResolution = false, CancellationToken token = default)
    {
        // The three paths are compared as full paths, ignoring case, so no output can overwrite
        // the source and the two outputs cannot overwrite each other.
        string[] paths = new[] { source, originalDestination, processedDestination }.Select(Path.GetFullPath).ToArray();
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3) throw new ArgumentException("对比预览必须另存，不能覆盖原图。");
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(paths[1])!); Directory.CreateDirectory(Path.GetDirectoryName(paths[2])!);
        // Full-resolution comparison is opt-in because it can require large native buffers.
        if (originalResolution) { File.Copy(source, originalDestination, true); Process(source, processedDestination, settings, token); return; }
        using SKBitmap decoded = SKBitmap.Decode(source) ?? throw new IOException("照片无法解码。");
        // A 3600x2400 photo gives scale 900/3600 = 0.25, so the preview is 900x600. Any image
        // whose longer side is 900 or less keeps scale 1 and is never enlarged.
        double scale = Math.Min(1, 900d / Math.Max(decoded.Width, decoded.Height));
        using SKBitmap small = decoded.Resize(decoded.Info.WithSize(Math.Max(1, (int)(decoded.Width * scale)), Math.Max(1, (int)(decoded.Height * scale))), new SKSamplingOptions(SKFilterMode.Linear));
        using (SKData data = small.Encode(SKEncodedImageFormat.Png, 100)) using (FileStream file = File.Create(originalDestination)) data.SaveTo(file);
        token.ThrowIfCancellationRequested();
        // The processed frame is made from the shrunken copy rather than the source, so both
        // previews have the same size.
        Process(originalDestination, processedDestination, settings, token);
    }
    /// <summary>
    /// Copies ByteCount bytes straight from the pixel buffer, so any row padding is included.
    /// </summary>
    static byte[] Bytes(SKBitmap bitmap) { var result = new byte[bitmap.ByteCount]; System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), result, 0, result.Length); return result; }
    static byte[] Blur(SKBitmap bitmap, float radius)
    {
        if (radius <= 0) return Bytes(bitmap);
        // A radius of 3 gives a 14 px margin on each side. The enlarged canvas lets the blur near
        // the edges sample clamped border pixels instead of transparency.
        int margin = (int)Math.Ceiling(radius * 4f) + 2;
        var info = bitmap.Info.WithSize(bitmap.Width + margin * 2, bitmap.Height + margin * 2);
        using var surface = SKSurface.Create(info);
        using var filter = SKImageFilter.CreateBlur(radius, radius, SKShaderTileMode.Clamp);
        using var shader = bitmap.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, SKMatrix.CreateTranslation(margin, margin));
        using var paint = new SKPaint { ImageFilter = filter, Shader = shader };
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawRect(0, 0, info.Width, info.Height, paint);
        surface.Canvas.Flush();
        using var result = new SKBitmap(bitmap.Info);
        // Reads back only the inner region, offset by the margin, using the input's own info, so
        // the blurred pixels keep the original size and format.
        if (!surface.ReadPixels(result.Info, result.GetPixels(), result.RowBytes, margin, margin)) throw new IOException("柔化处理失败。");
        return Bytes(result);
    }
    /// <summary>
    /// Box–Muller transform; the first uniform draw is floored at 1e-12 so Log never receives 0.
    /// </summary>
    static float Normal(Random rng) => (float)(Math.Sqrt(-2 * Math.Log(Math.Max(1e-12, rng.NextDouble()))) * Math.Cos(2 * Math.PI * rng.NextDouble()));
    static void Normalize(float[] values)
    {
        double mean = values.Average(v => (double)v);
        double deviation = Math.Sqrt(values.Average(v => (double)(v - mean) * (v - mean)));
        // Values become zero-mean and unit-deviation. The 1e-6 floor keeps a constant array
        // finite, turning every value into 0.
        for (int i = 0; i < values.Length; i++) values[i] = (float)((values[i] - mean) / Math.Max(deviation, 1e-6));
    }
}

public sealed class PhotoFinishService
{
    private readonly IBillingGateway? _billing;
    public const string ProviderId = "photo-finish", ModelId = "local-photo-finish-v1"; public const int PriceCent = 5;
    private readonly PhotoFinishProcessor _processor;
    public PhotoFinishService(IBillingGateway? billing, PhotoFinishProcessor? processor = null) { _billing = billing; _processor = processor ?? new PhotoFinishProcessor(); }
    public async Task<string> ApplyAsync(string jobId, int index, string original, string destination, PhotoFinishSettings settings, PhotoFinishReceipt receipt, Action persist, CancellationToken token)
    {
        // When disabled, the original path is returned with no billing or processing.
        if (!settings.Enabled) return original;
        // The settings are snapshotted before any await, so later edits by the caller do not
        // affect this run.
        PhotoFinishSettings frozen = settings.Snapshot();
        // A settled receipt whose output still matches its stored hash returns at once, so a
        // repeated call is not charged twice.
        if (receipt.Settled && File.Exists(receipt.OutputPath) && Hash(receipt.OutputPath) == receipt.OutputHash) return receipt.OutputPath;
        if (_billing is null) throw new InvalidOperationException("后期处理需要登录账号，每张收费 0.05 元。");
        receipt.OriginalPath = original; receipt.OutputPath = destination; string sourceHash = Hash(original);
        // A stored source hash that differs from the current file stops a resumed job rather than
        // finishing it against a different photo.
        if (receipt.SourceHash.Length > 0 && receipt.SourceHash != sourceHash) throw new IOException("原照片已变化，不能继续该次后期处理。");
        receipt.SourceHash = sourceHash;
        // True when an earlier attempt wrote the output but did not settle; in that case only
        // settlement remains.
        bool complete = File.Exists(destination) && receipt.OutputHash.Length > 0 && Hash(destination) == receipt.OutputHash;
        // Billing calls take CancellationToken.None so that cancelling the job cannot interrupt
        // authorize, settle or void midway. The key {jobId}-finish-shot{index} ties the charge to
        // one shot.
        var authorization = await _billing.AuthorizeAsync(new(ProviderId, ModelId, 1, $"{jobId}-finish-shot{index}", BillingMode.PerCall), CancellationToken.None).ConfigureAwait(false);
        receipt.UsageId = authorization.UsageId; receipt.Error = null; persist();
        // The authorization must be per-call at exactly PriceCent (5) for both price and estimate.
        // Otherwise it is voided, unless output already exists, and the call throws.
        if (authorization.Mode != BillingMode.PerCall || authorization.PricePerCallCent != PriceCent || authorization.EstimatedCent != PriceCent)
        { if (!complete) await _billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); throw new InvalidOperationException("后期计费配置与每张 0.05 元不一致，已停止处理。"); }
        try
        {
            // The output hash is persisted before settling, so a failure between processing and
            // settlement lets the next call reuse the file.
            if (!complete) { await Task.Run(() => _processor.Process(original, destination, frozen, token), token).ConfigureAwait(false); receipt.OutputHash = Hash(destination); complete = true; persist(); }
            var settlement = await _billing.SettleAsync(authorization.UsageId, 1, CancellationToken.None).ConfigureAwait(false);
            receipt.Settled = true; receipt.ChargedCent = settlement.AmountCent; receipt.Error = null; persist(); return destination;
        }
        catch (Exception ex)
        {
            receipt.Error = complete ? "图片已处理，费用待确认：" + ex.Message : "后期处理未完成：" + ex.Message;
            persist();
            // The authorization is voided only when no output exists, and UsageId is cleared only
            // if the void succeeds. Finished output keeps its authorization open for a later
            // settle.
            if (!complete)
            {
                try { await _billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); receipt.UsageId = null; persist(); }
                catch (Exception voidEx) { receipt.Error += "；释放费用待确认：" + voidEx.Message; persist(); }
            }
            throw;
        }
    }
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Uppercase hex SHA-256 of the file contents, compared against the receipt's stored
        // hashes.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
