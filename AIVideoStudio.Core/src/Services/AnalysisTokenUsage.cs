/*
 * Defines an immutable record holding prompt, completion and total token counts.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

public sealed record AnalysisTokenUsage(int PromptTokens, int CompletionTokens, int TotalTokens);
