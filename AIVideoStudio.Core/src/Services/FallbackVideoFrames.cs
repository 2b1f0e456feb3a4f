using System.IO;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Extracts frames with two decoders in order: the Windows one, an in-process
/// call that writes nothing to disk, and the bundled ffmpeg.
///
/// 1. <b>H.265/HEVC</b> sources go to the bundled decoder first, because the
///    Windows decoder needs the separately-installed <c>HEVC Video
///    Extensions</c> codec pack.
/// 2. When <see cref="BundledFfmpeg.IsFallbackForced"/> is set, the bundled
///    decoder also goes first.
///
/// Normal order for everything else: system first, bundled after.
/// </summary>
public class FallbackVideoFrames : IVideoFrameSource
{
    private readonly IVideoFrameSource _system;
    private readonly IVideoFrameSource _bundled;
    private readonly Action<string>? _log;

    /// <summary>The codec the probe reported; <c>""</c> when it could not be read.</summary>
    public string VideoCodec { get; private set; } = string.Empty;

    /// <summary>
    /// Either argument may be null; at least one must be real. When one is
    /// missing, the other serves as both sides.
    /// </summary>
    public FallbackVideoFrames(
        IVideoFrameSource? system,
        IVideoFrameSource? bundled,
        Action<string>? log = null)
    {
        // Both sides null is the only rejected case. One real decoder is enough to fill both
        // fields.
        if (system is null && bundled is null)
            throw new ArgumentException(
                "两条抽帧路都是空的：至少要给一个实现。");
        // When one side is missing, both fields point at the same instance. ExtractAsync relies on
        // that ReferenceEquals to take its single-decoder branch.
        _system = system ?? bundled!;
        _bundled = bundled ?? system!;
        _log = log;
        HasBundled = bundled is not null;
        if (!HasBundled) _log?.Invoke(
            "抽帧：**没有找到随包的备用解码器**（安装目录里缺 ffmpeg）—— 装有 HEVC 视频扩展的机器不受影响，没装的机器解不了 H.265。这通常意味着安装包打错了，请重装一次客户端。");
    }

    /// <summary>True when a bundled decoder was supplied.</summary>
    public bool HasBundled { get; }

    /// <summary>
    /// Path of the bundled ffmpeg executable; <c>null</c> when the bundled side
    /// is not an <see cref="FfmpegVideoFrameSource"/>.
    /// </summary>
    public string? BundledPath => _bundled is FfmpegVideoFrameSource bundled
        ? bundled.ExecutablePath
        : null;

    /// <summary>
    /// Which decoder produced the returned frames; <c>null</c> when the last
    /// extraction returned no frames or failed.
    /// </summary>
    public string? LastDecodePath { get; private set; }

    public double GetDurationSeconds(string videoPath)
    {
        // The system decoder is asked first; if it refuses, the bundled one.
        try
        {
            var fromSystem = _system.GetDurationSeconds(videoPath);
            // A duration of zero or less from the system decoder is treated like a refusal. The
            // bundled decoder is then asked, and 0 is returned if it throws too.
            if (fromSystem > 0) return fromSystem;
        }
        catch (Exception) { }
        try { return _bundled.GetDurationSeconds(videoPath); }
        catch (Exception) { return 0; }
    }

    public (int Width, int Height) GetFrameSize(string videoPath)
    {
        // The probe answers first; only when it cannot read both dimensions is
        // the system decoder asked, so width and height always come from one
        // source.
        var primary = ProbeCodecAndSize(videoPath);
        if (primary.Width > 0 && primary.Height > 0) return (primary.Width, primary.Height);
        try { return _system.GetFrameSize(videoPath); }
        catch (Exception) { return (1280, 1280); }
    }

    public async Task<IReadOnlyList<string>> ExtractAsync(
        string videoPath,
        string outputDirectory,
        IReadOnlyList<double> seconds,
        CancellationToken cancellationToken)
    {
        var codec = ProbeCodecAndSize(videoPath).Codec;
        VideoCodec = codec;
        var hevc = IsHevc(codec);
        // One read of the flag per call, so the path that decodes and the
        // path that is reported cannot disagree.
        var forceBundled = BundledFfmpeg.IsFallbackForced;

        // ---- Only one extractor: normal errors -----
        if (ReferenceEquals(_system, _bundled))
        {
            var onlyName = HasBundled ? "随包解码器" : "系统解码器";
            try
            {
                var onlyFrames = await _system.ExtractAsync(
                    videoPath, outputDirectory, seconds, cancellationToken).ConfigureAwait(false);
                // An empty result is returned here without an exception. This differs from the
                // two-decoder path, where zero frames count as a failure.
                LastDecodePath = onlyFrames.Count > 0 ? onlyName : null;
                return onlyFrames;
            }
            catch (VideoStudioException) when (HasBundled)
            {
                // The bundled decoder's own failure is already well-formed;
                // pass it through untouched.
                throw;
            }
            catch (Exception exception)
                when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                LastDecodePath = null;
                // Passing the same name twice makes BuildCombinedFailure see single == true. It
                // then reports one decoder and skips the fallback story.
                throw BuildCombinedFailure(
                    videoPath, codec, onlyName, exception, onlyName, exception);
            }
        }

        // Because && binds tighter than ||, this reads hevc || (forceBundled && HasBundled). HEVC
        // puts the bundled side first even when HasBundled is false, but that cannot happen here
        // because both sides differ only when both were supplied.
        var bundledFirst = hevc || forceBundled && HasBundled;
        var first = bundledFirst ? _bundled : _system;
        var second = bundledFirst ? _system : _bundled;
        var firstName = bundledFirst ? "随包解码器" : "系统解码器";
        var secondName = bundledFirst ? "系统解码器" : "随包解码器";
        var reason = hevc
            ? "素材是 H.265/HEVC（系统解码器多半没有）"
            : forceBundled
                ? "测试开关要求强制走随包解码器"
                : "常规顺序（先用进程内、不落盘的系统解码器）";
        _log?.Invoke(
            $"抽帧：{Path.GetFileName(videoPath)} 编码={CodecLabel(codec)}，{reason} ⇒ 先走{firstName}。");

        Exception? firstError = null;
        IReadOnlyList<string>? frames = null;
        try
        {
            frames = await first.ExtractAsync(
                videoPath, outputDirectory, seconds, cancellationToken).ConfigureAwait(false);
            if (frames.Count == 0)
            {
                // Zero frames without an error is a failure here, so the
                // other decoder still gets asked.
                firstError = new VideoStudioException(
                    firstName + "一帧都没抽出来（返回 0 帧，没有报错）",
                    "FrameExtractionEmpty");
                // Clearing frames makes the check below fall through to the second decoder.
                // firstError holds the empty-result reason for the final message.
                frames = null;
            }
        }
        catch (Exception exception)
            when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            firstError = exception;
        }
        if (frames is not null)
        {
            LastDecodePath = firstName;
            _log?.Invoke($"抽帧：{firstName}成功，{frames.Count} 帧。");
            return frames;
        }

        // ---- The other decoder ---------
        _log?.Invoke(
            $"抽帧：{firstName}没成（{Describe(firstError)}），退到{secondName}重试。");
        try
        {
            var recovered = await second.ExtractAsync(
                videoPath, outputDirectory, seconds, cancellationToken).ConfigureAwait(false);
            if (recovered.Count > 0)
            {
                LastDecodePath = secondName;
                _log?.Invoke($"抽帧：兜底的{secondName}救回来了，{recovered.Count} 帧。");
                return recovered;
            }
            // An empty result from the second decoder is thrown into the catch just below. That
            // way it ends in the same combined failure as a real exception.
            throw new VideoStudioException(
                secondName + "一帧都没抽出来（返回 0 帧，没有报错）",
                "FrameExtractionEmpty");
        }
        catch (Exception secondError)
            when (!(secondError is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            LastDecodePath = null;
            _log?.Invoke($"抽帧：两条路都没成（{secondName}：{Describe(secondError)}）—— 下面把两句都报给用户。");
            throw BuildCombinedFailure(
                videoPath, codec, firstName, firstError, secondName, secondError);
        }
    }

    private VideoStudioException BuildCombinedFailure(
        string videoPath,
        string codec,
        string firstName,
        Exception? firstError,
        string secondName,
        Exception secondError)
    {
        var hevc = IsHevc(codec);
        var codecLabel = codec.Length > 0 ? codec : "读不出编码";
        var diagnosis = hevc
            ? "这个参考视频是 H.265/HEVC（hvc1）编码。"
            : $"这个参考视频的编码是 {codecLabel}。";
        // When both names are the same decoder there is no fallback to report.
        var single = firstName == secondName;
        var bothActions = single
            ? (HasBundled
                ? "这台电脑上只有随包解码器这一条路（系统解码器不可用），它没能解出画面。"
                : "⚠ 这台电脑上**没有可用的解码器**：系统的解码器解不了这段素材，而**随包的解码器没有找到**。")
            : (hevc
                ? "Windows 自带的解码器里**不含** H.265，需要单独安装「HEVC 视频扩展」；这台电脑上没有装它，所以随包的备用解码器也接手了，但它同样没能解出画面。"
                : "系统解码器没能解出画面，随包的备用解码器接手后也没能解出来。");
        var reasons = single
            ? $"具体原因 —— {firstName}：{Describe(firstError)}。"
            : $"具体原因 —— {firstName}：{Describe(firstError)}；{secondName}：{Describe(secondError)}。";
        var remedy = "可以这样做：① 把参考视频重新导出成 H.264（剪辑软件/浏览器里选「H.264」或「兼容模式」）后重试；" +
                     "② 或在这台电脑上安装系统的「HEVC 视频扩展」；③ 若两条都试过还不行，请把这句话连同任务号发给管理员。";
        // Reports whether a fallback decoder exists at all.
        var bundledLine = HasBundled
            ? $"随包解码器：{BundledPath ?? "（路径未知）"}。"
            : "⚠ 随包解码器**没有找到**（安装目录里缺 ffmpeg）—— 请重装一次客户端。";
        return new VideoStudioException(
            $"{diagnosis}{bothActions}{reasons}{remedy}素材：{videoPath}。{bundledLine}",
            "FrameExtractionFailed");
    }

    private static string Describe(Exception? exception)
    {
        if (exception is null)
            return "没有报错，但一帧都没抽出来";
        // An empty message says nothing: fall back to the inner message, then
        // to the type name.
        var text = FirstNonEmpty(
            exception.Message,
            exception.InnerException?.Message);
        if (text is not null)
            return text.TrimEnd().TrimEnd('。', '.', '！', '!');
        // The HResult is printed as eight hex digits so a message-less exception can still be told
        // apart.
        return $"{exception.GetType().Name}（这个异常没带任何消息，HResult=0x{exception.HResult:X8}）";
    }

    /// <summary>
    /// Empty or whitespace-only messages are not evidence; <c>??</c> only
    /// substitutes on <c>null</c>.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] candidates) =>
        candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));

    private static bool IsHevc(string codec) =>
        codec.Equals("hvc1", StringComparison.OrdinalIgnoreCase)
        || codec.Equals("hev1", StringComparison.OrdinalIgnoreCase);

    private static string CodecLabel(string codec) =>
        codec.Length > 0 ? codec : "读不出";

    // Never let a probe failure pick a path on its own — the extractor
    // underneath reports its own, properly worded failure when it matters.
    private (int Width, int Height, string Codec) ProbeCodecAndSize(string videoPath)
    {
        try
        {
            var info = MediaProbe.Probe(videoPath);
            return (info.Width, info.Height, info.VideoCodec);
        }
        catch (Exception) { return (0, 0, string.Empty); }
    }
}
