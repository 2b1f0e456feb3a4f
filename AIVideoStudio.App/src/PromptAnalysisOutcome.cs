using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// The result of one prompt analysis, in the names of the job fields it fills. A failure carries
/// only <see cref="Message"/>.
/// </summary>
public sealed record PromptAnalysisOutcome(
    bool Success,
    string? Prompt,
    string? Message,
    bool SettleFailed,
    ReferenceIntent? ReferenceIntent,
    IReadOnlyList<string>? SubjectImageKinds,
    int OurPersonCount,
    string? JointVideoAnalysisJson,
    string? AuthoredPrompt,
    IReadOnlyList<string>? JointVideoSourceHashes,
    int VideoContractVersion,
    int VideoExecutionContractVersion,
    bool VideoExecutionPrepared,
    string? VideoExecutionInputContract,
    IReadOnlyDictionary<string, VideoPromptVersion>? VideoPromptSnapshot = null);
