/*
 * Encodes premultiplied BGRA8888 pixel buffers to PNG with SkiaSharp, and reads an encoded image's
 * width and height from its header. The ImagePreview overload screens out null or failed previews,
 * then hands over to the raw-buffer TryEncode. That overload checks dimensions, the pixel cap and
 * the buffer length before copying into an SKBitmap and encoding. Failures come back as Chinese
 * text through the error out parameter; only Encode turns one into an exception.
 */
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 把 <see cref="ImagePreview"/> 这种"自带像素尺寸 + BGRA8888 字节"的裸结果编码成 PNG,
/// 另外可以只读编码图的头取宽高。
///
/// 备注:编码用 SkiaSharp 自带的编码器,一次性调用。
/// </summary>
public static class PreviewPngEncoder
{
    /// <summary>编码上限:超过这个像素数就拒编(防失控的超大尺寸把进程内存烧掉)。</summary>
    private const long MaxPixels = 16_000_000; // 4000×4000

    /// <summary>质量 100:PNG 是无损,质量值只影响编码耗时,这里取最高。</summary>
    private const int PngQuality = 100;

    /// <summary>把预览编成 PNG。像素 <c>BGRA8888</c>(行宽 <c>Width*4</c>、字节顺序 B,G,R,A)、
    /// <c>Premul</c> Alpha。</summary>
    /// <param name="error">失败时的中文原因;成功时为 <c>null</c>。</param>
    public static bool TryEncode(ImagePreview preview, out byte[] png, out string? error)
    {
        // Outputs are set first so every early return leaves png empty and error defined.
        png = Array.Empty<byte>();
        error = null;
        if (preview is null)
        {
            error = "没有任何缩略图结果可编。";
            return false;
        }
        if (!preview.Succeeded)
        {
            // 预览本身失败了,沿用它的原因。
            error = preview.Message ?? "这张图的缩略图没有取出来（没有像素可编）。";
            return false;
        }
        return TryEncode(preview.Bgra8888, preview.Width, preview.Height, out png, out error);
    }

    /// <summary>从裸像素编码。</summary>
    /// <param name="bgra8888Pixels">BGRA8888、Premul、行宽 <c>width*4</c>;长度必须 ≥ <c>width*height*4</c>
    /// (多出来的尾部会被忽略)。</param>
    /// <param name="error">失败时的中文原因;成功时为 <c>null</c>。</param>
    public static bool TryEncode(byte[] bgra8888Pixels, int width, int height, out byte[] png, out string? error)
    {
        png = Array.Empty<byte>();
        error = null;

        if (bgra8888Pixels is null || bgra8888Pixels.Length == 0)
        {
            error = "像素缓冲是空的。";
            return false;
        }
        if (width <= 0 || height <= 0)
        {
            error = $"宽高非法（{width}×{height}）。";
            return false;
        }
        // Multiplying in long keeps large sizes from overflowing int; 50000×50000 is 2.5 billion,
        // past int's range.
        if ((long)width * height > MaxPixels)
        {
            error = $"{width}×{height} 超过编码上限（{MaxPixels} 像素）。";
            return false;
        }

        // Four bytes per pixel; 4000×4000 needs 64,000,000 bytes.
        long need = (long)width * height * 4;
        if (bgra8888Pixels.Length < need)
        {
            error = $"像素缓冲长度 {bgra8888Pixels.Length} 不足（{width}×{height} 需要 {need} 字节）。";
            return false;
        }

        try
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap(info);
            // 把调用方的像素拷进位图,只取位图需要的那段长度。
            var span = bitmap.GetPixelSpan();
            // The copy length comes from the bitmap's own span, so bytes past it in the caller's
            // buffer are ignored.
            bgra8888Pixels.AsSpan(0, span.Length).CopyTo(span);

            using var image = SKImage.FromBitmap(bitmap);
            using SKData? data = image.Encode(SKEncodedImageFormat.Png, PngQuality);
            // A null or empty result from the encoder counts as failure, not as an empty PNG.
            if (data is null || data.Size == 0)
            {
                error = "自带编码器没能把像素编成 PNG。";
                return false;
            }
            png = data.ToArray();
            return png.Length > 0;
        }
        catch (Exception ex)
        {
            // The exception type and message go into error instead of propagating, keeping the Try
            // contract.
            error = "编码 PNG 时出错：" + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>便利入口:编码,失败抛 <see cref="InvalidOperationException"/>(已经带了中文原因)。</summary>
    public static byte[] Encode(byte[] bgra8888Pixels, int width, int height)
    {
        // The error text from TryEncode becomes the exception message.
        if (!TryEncode(bgra8888Pixels, width, height, out var png, out var error))
            throw new InvalidOperationException(error ?? "编码 PNG 失败。");
        return png;
    }

    /// <summary>只读头、不解码像素:取一份编码好的图(PNG/JPG…)的宽高,等同"有没有这些像素可编"的快问。
    /// 取不出来时返回 <c>null</c>。</summary>
    public static (int Width, int Height)? TryReadSize(byte[]? imageBytes)
    {
        if (imageBytes is null || imageBytes.Length == 0)
            return null;
        try
        {
            using var stream = new SKMemoryStream(imageBytes);
            using SKCodec? codec = SKCodec.Create(stream);
            // SKCodec.Create returns null for data it does not recognize; only the header is read,
            // so no pixels are decoded.
            return codec is null ? null : (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception)
        {
            // 非法/损坏的编码图:取不出宽高就是没有可用像素。
            return null;
        }
    }
}
