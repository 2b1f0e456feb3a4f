/*
 * Defines the JSON-mapped records for depth-4 style analysis: capability flags, submission and
 * lookup results, and retry previews. A static check validates a style's quoted price before it is
 * used. Two exception types carry quote failures, one carrying the HTTP status and detail so
 * callers can recognise a changed quote.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// V4风格分析能力。
/// </summary>
public sealed record StyleAnalysisV4Capabilities(
    [property: JsonPropertyName("depth_version")] int DepthVersion,
    [property: JsonPropertyName("max_photos")] int MaxPhotos,
    [property: JsonPropertyName("price_cent")] int PriceCent,
    [property: JsonPropertyName("single_call")] bool? SingleCall,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("max_available")] bool? MaxAvailable,
    [property: JsonPropertyName("max_calls")] int? MaxCalls = null,
    [property: JsonPropertyName("parallel_calls")] int? ParallelCalls = null,
    [property: JsonPropertyName("execution_profile")] string? ExecutionProfile = null,
    [property: JsonPropertyName("flash_available")] bool? FlashAvailable = null,
    [property: JsonPropertyName("lightweight")] StyleLightweightCapabilities? Lightweight = null)
{
    /// <summary>
    /// True only when all four fields match exactly, so a null SingleCall or any other profile
    /// string gives false; JsonIgnore keeps this derived flag out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsParallel => SingleCall == false && MaxCalls == 2 && ParallelCalls == 2
        && ExecutionProfile == "v4-parallel-compact-v1";

    /// <summary>
    /// Like IsParallel but needs one parallel call and an exact model name too; MaxCalls 2 and
    /// ParallelCalls 1 with another model still give false.
    /// </summary>
    [JsonIgnore]
    public bool IsSequentialFlash => SingleCall == false && MaxCalls == 2 && ParallelCalls == 1
        && ExecutionProfile == "v4-sequential-flash-v2" && Model == "qwen3.8-flash";
}

public sealed record StyleAnalysisSubmissionResult(
    StyleLibraryStyle Style,
    bool QuoteChanged);

/// <summary>联网请求受理结果。</summary>
public sealed record StyleAnalysisRequestLookup(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("style")] StyleLibraryStyle Style);

public sealed record StyleAnalysisRetryPreview(
    [property: JsonPropertyName("retry_from_job_id")] string RetryFromJobId,
    [property: JsonPropertyName("facts_saved")] bool FactsSaved,
    [property: JsonPropertyName("remaining_calls")] int RemainingCalls);

/// <summary>服务端报价与客户端确认快照不同；此错误表示本次请求未收单，必须重新展示报价。</summary>
public sealed class StyleAnalysisQuoteRefreshException(Exception inner)
    : InvalidOperationException("分析报价已变化，原请求未受理；请刷新风格后重新确认费用。", inner);

public static class StyleAnalysisV4Quote
{
    public static int ConfirmedPrice(StyleLibraryStyle style)
    {
        // Passes only for depth 4, a price of 0 or 50 cents, and a price of 0 exactly when the
        // style is reusable; for example, 50 with reusable set throws.
        if (style.AnalysisTargetDepthVersion != 4 || style.AnalysisV4PriceCent is not (0 or 50)
            || (style.AnalysisV4PriceCent == 0) != style.AnalysisV4Reusable)
            throw new InvalidOperationException("未取得有效的V4风格分析报价，请刷新后重新确认；不会使用旧版报价提交。");
        // The pattern check above already rejects a null price, so the value is present here.
        return style.AnalysisV4PriceCent!.Value;
    }
}

public sealed class StyleLibraryRequestException(
    System.Net.HttpStatusCode statusCode,
    string message,
    string? detail = null) : InvalidOperationException(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string? Detail { get; } = detail;

    /// <summary>
    /// Needs both a 409 Conflict and a detail starting with the prefix, compared case-sensitively;
    /// a null detail gives false.
    /// </summary>
    public bool IsAnalysisQuoteChanged =>
        StatusCode == System.Net.HttpStatusCode.Conflict
        && Detail?.StartsWith("STYLE_ANALYSIS_QUOTE_CHANGED:", StringComparison.Ordinal) == true;
}
