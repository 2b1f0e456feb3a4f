using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A priced analysis offer frozen against one account snapshot; fallbacks bill at the same unit
/// price as Option.
/// </summary>
public sealed record DetailProductionAnalysisQuote(
    AppSettings SettingsSnapshot,
    string AccountScope,
    AnalysisOption Option,
    UnitPrice Price,
    int BatchCount,
    string? PlanFingerprint,
    DetailProductionAnalysisPurpose Purpose,
    IReadOnlyList<AnalysisOption> Fallbacks)
{
    public string TemplateId { get; init; } = "yep-original-v1";

    public DetailProductionAnalysisQuote WithOption(AnalysisOption option) => this with { Option = option };
}
