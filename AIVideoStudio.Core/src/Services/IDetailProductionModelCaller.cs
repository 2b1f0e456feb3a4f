/*
 * Sends prompts and media to the chosen analysis model under an API key and returns text.
 */
namespace AIVideoStudio.Core.Services;

public interface IDetailProductionModelCaller
{
    Task<string> AnalyzeAsync(
        AnalysisOption option,
        string apiKey,
        string systemPrompt,
        string userPrompt,
        IReadOnlyList<AnalysisMedia> media,
        CancellationToken token);
}
