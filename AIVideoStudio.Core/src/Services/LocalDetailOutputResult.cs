namespace AIVideoStudio.Core.Services;

/// <summary>One rendered detail-page file on this machine with its lowercase hex SHA-256.</summary>
public sealed record LocalDetailOutputFile(string Filename, string Path, string Sha256, string Category, int? Width, int? Height);

/// <summary>The local detail-page output: PREVIEW, ARCHIVE, DETAIL slices and MAIN images under Root.</summary>
public sealed record LocalDetailOutputResult(string Root, string Workflow, string Subject, IReadOnlyList<LocalDetailOutputFile> Files)
{
    public bool Completed { get; init; }
    public string? FactsPath { get; init; }
    public IEnumerable<LocalDetailOutputFile> DetailImages => Files.Where(file => file.Category == "DETAIL");
}
