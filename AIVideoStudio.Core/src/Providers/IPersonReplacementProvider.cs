/*
 * Contract for a person-replacement backend that describes its id, models and prompt support, and
 * runs one replacement with progress reporting and cancellation.
 */
namespace AIVideoStudio.Core.Providers;

public interface IPersonReplacementProvider
{
    string Id { get; }
    string DisplayName { get; }
    bool SupportsPrompt { get; }
    string PromptSupportNote { get; }
    IReadOnlyList<string> SupportedModels { get; }
    Task<ReplacementResult> ReplaceAsync(
        ReplacementRequest request,
        IProgress<ProviderProgress> progress,
        CancellationToken cancellationToken);
}
