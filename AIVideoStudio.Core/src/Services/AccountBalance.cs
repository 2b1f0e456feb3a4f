/*
 * Holds a cent balance and derives remaining quota, floored at zero, from optional quota, spending
 * and reservations.
 */
namespace AIVideoStudio.Core.Services;

public sealed record AccountBalance(
    int BalanceCent,
    int? QuotaCent = null,
    int? SpentCent = null,
    int? ReservedCent = null)
{
    public int? RemainingQuotaCent => QuotaCent is null or 0
        ? null
        : Math.Max(0, QuotaCent.Value - (SpentCent ?? 0) - (ReservedCent ?? 0));
}
