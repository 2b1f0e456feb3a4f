/*
 * Immutable record pairing one usage entry with its job, provider, model, status, integer amounts,
 * tier and mode.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Positional record, so two instances are equal only when all nine values match.
/// </summary>
public sealed record CloudUsageByJob(
    long UsageId,
    string JobId,
    string ProviderId,
    string ModelId,
    string Status,
    int AmountCent,
    int AuthorizedCent,
    string Tier,
    string Mode);
