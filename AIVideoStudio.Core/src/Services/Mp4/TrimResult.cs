/*
 * Immutable record of an output path, original and output seconds, and a trimmed flag.
 */
namespace AIVideoStudio.Core.Services.Mp4;

public sealed record TrimResult(string OutputPath, double OriginalSeconds, double OutputSeconds, bool Trimmed);
