/*
 * Immutable result pairing a success flag with its job record; StillRunning defaults to false when
 * omitted.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed record JobExecutionOutcome(
    bool Success,
    JobRecord Job,
    bool StillRunning = false);
