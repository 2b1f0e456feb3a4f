/*
 * Pairs a success flag with detail text as one immutable value.
 */
namespace AIVideoStudio.Core.Services;

public readonly record struct TranscodeOutcome(bool Succeeded, string Detail);
