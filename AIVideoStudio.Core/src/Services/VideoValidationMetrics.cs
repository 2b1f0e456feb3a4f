/*
 * Appends one JSON line per video validation event to a log file under the app root's logs folder,
 * unless an environment variable gives another path. Writes are serialized by a lock, and any
 * failure is swallowed and kept in LastError rather than reaching the caller.
 */
using System.Text.Json;
namespace AIVideoStudio.Core.Services;
public static class VideoValidationMetrics
{
    private static readonly object Gate = new();
    /// <summary>
    /// Read once when the type is initialized, so later changes to the variable are not seen.
    /// </summary>
    private static readonly string? OverridePath = Environment.GetEnvironmentVariable("AIVIDEO_VIDEO_VALIDATION_FILE");
    public static string? LastError { get; private set; }
    public static string FilePath => string.IsNullOrWhiteSpace(OverridePath)
        ? Path.Combine(AppPaths.RootDirectory, "logs", "video-validation.jsonl")
        : Path.GetFullPath(OverridePath);
    public static void Record(string eventName, string providerId, string modelId, string? directory,
        string? errorCode, string? message, int attempt, int chargedCent, bool success)
    {
        try
        {
            var line = JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.Now, @event = eventName, provider = providerId, model = modelId,
                directory, errorCode, message = Trim(message), attempt, chargedCent, success,
            });
            lock (Gate)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception ex) { LastError = $"{ex.GetType().Name}: {ex.Message}"; }
    }
    /// <summary>
    /// Blank messages become null, and longer ones are cut to their first 400 characters.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Length > 400 ? value[..400] : value;
}
