/*
 * Describes one selectable analysis model route, with helpers for matching a purpose and building
 * a display label.
 */
namespace AIVideoStudio.Core.Services;

public sealed record AnalysisOption(
    string OptionId,
    string Label,
    string ProviderId,
    string ModelId,
    string BaseUrl,
    bool HasApiKey,
    bool SupportsWholeVideo,
    IReadOnlyDictionary<string, object>? ExtraBody = null,
    IReadOnlyList<string>? Purposes = null)
{
    /// <summary>
    /// False when Purposes is null or empty; otherwise a case-insensitive match against any listed
    /// purpose.
    /// </summary>
    public bool HasPurpose(string purpose)
    {
        return Purposes is { Count: > 0 } &&
            Purposes.Any(value => string.Equals(value, purpose, StringComparison.OrdinalIgnoreCase));
    }

    public string Display => string.IsNullOrWhiteSpace(Label)
        ? $"{ProviderId} / {ModelId}"
        : $"{Label} —— {ProviderId} / {ModelId}";
}
