using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Versioned video constraint wording frozen on a job when it is created, so a resumed job keeps
/// the wording it started with. A key missing from the snapshot uses the built-in text the caller
/// passes; "{name}" placeholders are filled by Render.
/// </summary>
public static class VideoConstraintPrompts
{
    /// <summary>
    /// The snapshot for a new job on this endpoint. Nothing in the program loads published
    /// versions, so the snapshot is empty and every key resolves to its built-in text.
    /// </summary>
    public static Dictionary<string, VideoPromptVersion> CaptureNew(string? cloudBaseUrl) => new(StringComparer.Ordinal);

    public static string Resolve(JobRecord job, string key, string fallback) =>
        job.VideoPromptSnapshot is not null && job.VideoPromptSnapshot.TryGetValue(key, out var version)
            && !string.IsNullOrWhiteSpace(version.Body)
            ? version.Body
            : fallback;

    public static string Render(string template, Dictionary<string, string> values)
    {
        foreach (var pair in values)
            template = template.Replace("{" + pair.Key + "}", pair.Value, StringComparison.Ordinal);
        return template;
    }
}
