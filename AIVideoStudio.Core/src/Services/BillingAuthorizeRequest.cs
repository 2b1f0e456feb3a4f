/*
 * Holds the inputs for authorizing billing on one job as an immutable record; provider, model,
 * estimated seconds and job ID are required, billing mode defaults to per-second, and the other
 * options default to empty, null, zero or false.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record BillingAuthorizeRequest(
    string ProviderId,
    string ModelId,
    int EstimatedSeconds,
    string JobId,
    BillingMode Mode = BillingMode.PerSecond,
    string Tier = "",
    string? AvoidLineId = null,
    int PromptCharacters = 0,
    string? RecoveryTaskId = null,
    bool RecoverReservationOnly = false,
    string? PhotoLineSet = null,
    string? PlatformPurpose = null,
    string? PreferredLineId = null,
    string? RouteGroup = null,
    int ReferenceImages = 0,
    bool ReferenceVideo = false,
    bool ReferenceAudio = false,
    string? AspectRatio = null,
    string? Resolution = null)
{
    /// <summary>
    /// JsonIgnore leaves this callback out of the serialized request, so it lives only on the
    /// in-process object.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public Action? OnReservationUnconfirmed { get; init; }

    /// <summary>Sent with the authorization so a retried request refers to the same reservation.</summary>
    public string? IdempotencyKey { get; init; }
}
