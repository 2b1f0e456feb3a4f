namespace AIVideoStudio.Core.Services;

/// <summary>预览缩略图的解码结果。</summary>
/// <param name="Failure">
/// 解码失败原因；<c>NotAnImage</c>/<c>TooLarge</c> 是硬失败。
/// </param>
/// <param name="Message">用户可读的说明。</param>
/// <param name="Bgra8888">BGRA8888 像素。</param>
/// <param name="Width">缩略图宽。</param>
/// <param name="Height">缩略图高。</param>
/// <param name="SourceWidth">源图宽；解不出时为 0。</param>
/// <param name="SourceHeight">源图高。</param>
/// <param name="Format">识别出的真实格式；拿不准写 <see cref="ImageFormatKind.Unknown"/>。</param>
/// <param name="SystemDecoderMayDecode">系统解码器<b>可能</b>能解。</param>
/// <param name="Diagnostics">诊断文本；失败时用它来说明<b>为什么失败</b>。</param>
public sealed record ImagePreview(
    PreviewFailure Failure,
    string Message,
    byte[]? Bgra8888,
    int Width,
    int Height,
    int SourceWidth,
    int SourceHeight,
    ImageFormatKind Format,
    bool SystemDecoderMayDecode,
    string Diagnostics)
{
    /// <summary>是否拿到了可显示的像素。</summary>
    public bool Succeeded => Failure == PreviewFailure.None && Bgra8888 is not null && Width > 0 && Height > 0;

    /// <summary>是否是硬失败。</summary>
    public bool IsHardFailure => Failure is PreviewFailure.NotAnImage
        or PreviewFailure.TooLarge;

    /// <summary>
    /// Pixels are always null and the thumbnail size 0, so Succeeded is false for every result
    /// built here; the source size and format can still be reported when known.
    /// </summary>
    public static ImagePreview Failed(
        PreviewFailure failure, string message, string diagnostics,
        ImageFormatKind format = ImageFormatKind.Unknown,
        int sourceWidth = 0, int sourceHeight = 0,
        bool systemDecoderMayDecode = false)
        => new(failure, message, null, 0, 0, sourceWidth, sourceHeight,
               format, systemDecoderMayDecode, diagnostics);
}
