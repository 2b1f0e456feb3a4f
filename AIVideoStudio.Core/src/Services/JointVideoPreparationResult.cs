/*
 * Immutable record bundling a joint video plan, source hashes, a charge in cents and a
 * settlement-failure flag.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

public sealed record JointVideoPreparationResult(
    JointVideoResult Plan,
    List<string> SourceHashes,
    int ChargedCent,
    bool SettleFailed)
{
    /// <summary>
    /// Init-only, so stays null unless set in an initializer or a `with` expression.
    /// </summary>
    public int? BalanceCent { get; init; }

    public string? AuthoredPrompt { get; init; }
}
