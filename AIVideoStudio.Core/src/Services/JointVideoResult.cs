/*
 * Immutable result pairing a JSON string with its prompt and image kinds.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Record equality compares ImageKinds by list reference, not by element contents.
/// </summary>
public sealed record JointVideoResult(string RawJson, string Prompt, IReadOnlyList<string> ImageKinds);
