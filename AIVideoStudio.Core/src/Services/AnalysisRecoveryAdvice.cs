/*
 * Record pairing an indexed, categorized issue with its reason and suggestion.
 */
namespace AIVideoStudio.Core.Services;

public sealed record AnalysisRecoveryAdvice(int IssueIndex, string Category, string Reason, string Suggestion);
