namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// A scored companion candidate, with the reasons behind its score and whether style
/// evidence contributed to it.
/// </summary>
public sealed record StyleShootV2CompanionMatch(
    StyleShootV2Companion Companion,
    int Score,
    IReadOnlyList<string> Reasons,
    bool HasStyleEvidence);
