/*
 * A matched price that charges either per second or per call; the mode string, matched
 * case-insensitively, picks the cent rate and labels.
 */
namespace AIVideoStudio.Core.Services;

public sealed record UnitPrice(
    string Mode,
    int PricePerSecondCent,
    int PricePerCallCent,
    string? MatchedProviderId = null,
    string? MatchedModelId = null,
    string RequestedTier = "",
    string Tier = "")
{
    public const string PerSecondMode = "per_second";
    public const string PerCallMode = "per_call";
    public bool IsPerCall => string.Equals(Mode, PerCallMode, StringComparison.OrdinalIgnoreCase);
    public int UnitCent => IsPerCall ? PricePerCallCent : PricePerSecondCent;
    public string UnitLabel => IsPerCall ? "次" : "秒";
    public string ModeLabel => IsPerCall ? "按次" : "按秒";
    /// <summary>
    /// Negative unit counts cost nothing; for example, 3 calls at 50 cents per call cost 150.
    /// </summary>
    public int CostFor(int units) => UnitCent * Math.Max(0, units);

    /// <summary>
    /// A "*" in either matched id marks a wildcard price rather than an exact match.
    /// </summary>
    public bool IsFallbackPrice =>
        string.Equals(MatchedModelId, "*", StringComparison.Ordinal) ||
        string.Equals(MatchedProviderId, "*", StringComparison.Ordinal);
}
