/*
 * Immutable recovery result with a completion flag, per-state counts and a message; Failed and
 * Rejected default to zero when omitted.
 */
namespace AIVideoStudio.Core.Services;

public sealed record ClientShootRecoveryResult(
    bool Complete,
    int Recovered,
    int Pending,
    int Missing,
    string Message,
    int Failed = 0,
    int Rejected = 0);
