namespace AIVideoStudio.Core.Services;

/// <summary>
/// Describes the cancellable blank-item analysis phase. The user selects a slash item
/// before entering; a completed preview waits until that item's actual files are saved.
/// </summary>
public sealed record BlankImportProgress(
    string StyleNo,
    int StyleIndex,
    int StyleCount,
    int Current,
    int Total,
    string CurrentFile,
    string Message);
