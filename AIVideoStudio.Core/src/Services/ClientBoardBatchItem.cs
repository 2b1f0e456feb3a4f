/*
 * Immutable record for one board batch item; Attempt defaults to 1, PreviousJobId to null.
 */
namespace AIVideoStudio.Core.Services;

public sealed record ClientBoardBatchItem(
    string BatchId,
    string SourceStyleId,
    string GroupId,
    string GroupName,
    string ProductName,
    string SelectionId,
    string Color,
    int Attempt = 1,
    string? PreviousJobId = null,
    string Endpoint = "");
