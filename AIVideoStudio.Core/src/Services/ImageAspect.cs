/*
 * Maps a reference image's pixel width/height ratio onto the nearest entry of a fixed list of
 * aspect strings. ResolveFromImage gets the size from ReadPixelSize, treats very tall images as
 * 0.75, then scans Supported, turning each entry into a number with RatioOf and keeping the
 * closest one. It returns null when the size can't be read, so the caller keeps its current
 * aspect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 把参考模特图的像素宽高比「吸附」到当前视频模型支持的画幅上。
///
/// 这条线的设计目标是开箱即用的一致性：参考图一竖列 768×1024，
/// 视频就该一起是竖的——否则默认 16:9 重新排站位，
/// 一致性和人数都扛不住。
///
/// 视频模型不支持任意画幅——硅基流动的 Wan-I2V 只收 1:1 / 3:4 / 9:16 /
/// 16:9 / 4:3 / 2:3（传 24:9 之类会报 InvalidParameter: size）。所以只能
/// 在模型支持的几档里按比例就近取：3:4 最接近 0.75，正好覆盖 768×1024
/// 这类常见截图/照片。
/// </summary>
public static class ImageAspect
{
    /// <summary>模型实际支持的尺寸档位。</summary>
    public static readonly IReadOnlyList<string> Supported = new[]
    {
        "3:4",   // 0.75
        "1:1",   // 1.0
        "2:3",   // 0.667
        "9:16",  // 0.5625 — 视频竖屏
        "16:9",  // 1.778 — 视频横屏
        "4:3"    // 1.333
    };

    private static double RatioOf(string aspect)
    {
        var parts = aspect.Split(':');
        // A malformed entry yields NaN; comparisons with a NaN gap are always false, so such an
        // entry can never be picked.
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            || w <= 0 || h <= 0)
            return double.NaN;
        return w / h;
    }

    /// <summary>
    /// 读 png/jpg 的像素宽高：用 SkiaSharp 解码图片后取尺寸。解不出来返回 null（文件不存在 /
    /// 格式它不认 / 截断等）——调用方按「读不出」处理，不会抛异常。
    /// </summary>
    public static (int Width, int Height)? ReadPixelSize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var bitmap = SKBitmap.Decode(path);
            // Decode returns null for formats it does not recognise, which is handled here like a
            // zero-sized image.
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0) return null;
            return (bitmap.Width, bitmap.Height);
        }
        catch (Exception)
        {
            return null; // 解码失败 / 截断 / 权限——一律按读不出处理
        }
    }

    /// <returns>null = 没读出参考图尺寸，调用方沿用现有画幅（默认 16:9）不动，行为不变。</returns>
    public static string? ResolveFromImage(string path, Action<string>? log = null)
    {
        var size = ReadPixelSize(path);
        if (size is null)
        {
            log?.Invoke("画幅：读不出参考模特图的尺寸，按默认画幅走。");
            return null;
        }

        var (w, h) = size.Value;
        // For example, 768×1024 gives 0.75, which matches 3:4 with a gap of 0.
        var ratio = (double)w / h;

        // 比例低于 0.53 的参考图异常高，多半是竖长截图——按 3:4 处理，
        // 不去就近吸到 9:16。
        if (ratio < 0.53)
        {
            // Example: 1080×2400 is 0.45, which would otherwise land on 9:16 (gap about 0.11).
            // After this override it lands on 3:4, and the later log shows 0.75, not 0.45.
            ratio = 0.75; // 按 3:4 取
            log?.Invoke($"画幅：参考图 {w}×{h} 异常高，按截图处理，取照片区域约 3:4。");
        }

        string best = Supported[0];
        double bestGap = double.MaxValue;
        foreach (var s in Supported) // 在支持的几档里找比例最接近的
        {
            var gap = Math.Abs(RatioOf(s) - ratio);
            // The strict < keeps the earlier entry on a tie, so the order of Supported decides
            // ties.
            if (gap < bestGap) { bestGap = gap; best = s; }
        }

        log?.Invoke($"画幅：参考模特图 {w}×{h}（比例 {ratio:0.###}）⇒ 取 {best}（这条线只支持 {string.Join(" / ", Supported)}，按比例就近取）。");
        return best;
    }
}
