namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// Where the finished video actually is.
/// </summary>
public sealed class ResultDefinition
{
    public ResultKind Kind { get; set; }

    /// <summary>
    /// Dotted paths to the video URL, tried in order until one yields a value.
    /// </summary>
    public List<string> Paths { get; set; } = new() { "video_url", "output.video_url", "data.video_url" };

    /// <summary>
    /// Dotted paths to the reported duration, tried in order.
    /// </summary>
    public List<string> DurationPaths { get; set; } = new() { "usage.video_duration", "data.duration" };

    /// <summary>
    /// Paths to a file id that is exchanged for the video.
    /// </summary>
    public List<string> FileIdPath { get; set; } = new();

    public string ExchangeMethod { get; set; } = "GET";
    public string? ExchangeUrl { get; set; }
    public Dictionary<string, string> ExchangeHeaders { get; set; } = new();
    public List<string> ExchangeResultPaths { get; set; } = new();
    public bool ExchangeUseApiKey { get; set; } = true;

    public DownloadDefinition? Download { get; set; }
}

public sealed class DownloadDefinition
{
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public Dictionary<string, string> Headers { get; set; } = new();
    public bool UseApiKey { get; set; } = true;

    /// <summary>
    /// Only follow a redirect that stays on the same origin as the requested file.
    /// </summary>
    public bool SameOriginRedirectOnly { get; set; } = true;
}

public sealed class BehaviorDefinition
{
    /// <summary>
    /// Empty by default, so nothing extra is logged unless paths are configured.
    /// </summary>
    public List<string> LogPaths { get; set; } = new();

    /// <summary>Paths tried in order for an error code.</summary>
    public List<string> ErrorCodePaths { get; set; } = new() { "code", "error.code", "output.code" };

    /// <summary>Paths tried in order for a human-readable reason.</summary>
    public List<string> ErrorMessagePaths { get; set; } = new() { "message", "error.message", "output.message" };

    /// <summary>
    /// Whether the assets' <see cref="AssetDefinitionItem.ResolveHeaders"/> are applied.
    /// </summary>
    public bool ApplyResolveHeaders { get; set; } = true;

    /// <summary>Whether the first poll happens without waiting an interval.</summary>
    public bool PollImmediately { get; set; } = true;
}
