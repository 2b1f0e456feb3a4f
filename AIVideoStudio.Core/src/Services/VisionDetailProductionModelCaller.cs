/*
 * Turns one analysis option and its API key into a single VisionModelClient request. The option's
 * base URL, model and extra body become VisionModelOptions, and the system prompt, user prompt and
 * media batch go through WritePromptAsync.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>Sends one detail-production analysis batch to the option's chat-completions route.</summary>
public sealed class VisionDetailProductionModelCaller : IDetailProductionModelCaller
{
    private readonly HttpClient _http;
    private readonly Action<string>? _log;

    public VisionDetailProductionModelCaller(HttpClient http, Action<string>? log = null)
    {
        _http = http;
        _log = log;
    }

    public Task<string> AnalyzeAsync(
        AnalysisOption option,
        string apiKey,
        string systemPrompt,
        string userPrompt,
        IReadOnlyList<AnalysisMedia> media,
        CancellationToken token)
    {
        // Each call builds its own client over the shared HttpClient and log, with ReviewOutput
        // switched off.
        var client = new VisionModelClient(_http, _log) { ReviewOutput = false };
        // ExtraBody is copied into a new dictionary of object? values to match VisionModelOptions;
        // a null ExtraBody stays null.
        var options = new VisionModelOptions(option.BaseUrl, option.ModelId, apiKey,
            option.ExtraBody?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value));
        return client.WritePromptAsync(options, systemPrompt, userPrompt, media,
            cancellationToken: token, allowEmptyMedia: true);
    }
}
