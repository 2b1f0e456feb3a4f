/*
 * Two immutable records that hold narration segments with their timing and prompts, and timed
 * lines of narration text.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LongVideoNarrationSegment(int Index, string Look, double Start, double End, double FinalSeconds, string Prompt);
public sealed record LongVideoNarrationLine(double Start, double End, string Text);
