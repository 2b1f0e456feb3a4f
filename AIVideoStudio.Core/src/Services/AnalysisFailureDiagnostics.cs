/*
 * Builds failure text from an exception chain, for users and for diagnostics, removing
 * credentials, media data and tokens, and for user messages also local paths and URLs.
 * DescribeMessage prefers the advice notices and falls back to the raw message, while Describe
 * dumps every exception in the chain; both pass through Redact.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class AnalysisFailureDiagnostics
{
    public static string DescribeMessage(Exception exception, string? credential = null)
    {
        if (AnalysisFailureAdvice.TryDescribe(exception, out var advised))
        {
            return Redact(advised, credential, redactPaths: true);
        }

        var message = exception.Message;
        // Only the outermost exception's review feedback is appended here.
        if (exception.Data["ModelReviewFeedback"] is string feedback &&
            !string.IsNullOrWhiteSpace(feedback))
        {
            message += "\n复核原因：" + feedback;
        }
        var result = Redact(message, credential, true);
        // User text is capped at 600 characters plus an ellipsis.
        return result.Length <= 600 ? result : result[..600] + "…";
    }

    public static string Describe(Exception exception, string? credential = null)
    {
        var builder = new System.Text.StringBuilder();
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            builder.AppendLine($"{current.GetType().FullName} code={(current as AIVideoStudio.Core.Models.VideoStudioException)?.ErrorCode ?? "none"} hresult=0x{current.HResult:X8}");
            builder.AppendLine(string.IsNullOrWhiteSpace(current.Message) ? "(empty exception message)" : current.Message);
            builder.AppendLine(current.StackTrace);
        }

        var result = Redact(builder.ToString(), credential);
        // The diagnostic dump is cut at 16000 characters with no ellipsis.
        return result.Length <= 16000 ? result : result[..16000];
    }

    private static string Redact(string result, string? credential, bool redactPaths = false)
    {
        // The literal credential is replaced first, so it is hidden even when no pattern below
        // would match it.
        if (!string.IsNullOrEmpty(credential))
        {
            result = result.Replace(credential, "[credential redacted]", StringComparison.Ordinal);
        }

        result = Regex.Replace(result, "data:[^\\s\"']+", "[media data redacted]", RegexOptions.IgnoreCase);
        result = Regex.Replace(result, "Bearer\\s+[^\\s\"']+", "Bearer [redacted]", RegexOptions.IgnoreCase);
        result = Regex.Replace(result, "\\bsk-[A-Za-z0-9_-]{8,}", "[credential redacted]");
        if (redactPaths)
        {
            // A drive-letter path ends at whitespace, quotes, angle brackets or a full-width
            // comma, period or semicolon, so trailing Chinese punctuation is kept.
            result = Regex.Replace(result, "\\b[A-Za-z]:[\\\\/][^\\s\"'<>，。；]+", "[local path redacted]");
        }
        // In diagnostics a parsable URL keeps its scheme, host and path but loses its query and
        // fragment; in user messages, or when parsing fails, the whole URL is replaced.
        return Regex.Replace(result, "https?://[^\\s\"'<>]+", match =>
            !redactPaths && Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Path)
                : "[url redacted]", RegexOptions.IgnoreCase);
    }
}
