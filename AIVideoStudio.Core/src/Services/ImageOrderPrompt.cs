namespace AIVideoStudio.Core.Services;

/// <summary>
/// An image handed to the model, with its role and note.
/// </summary>
public sealed record ImageReference(
    ImageRoleKind Kind,
    string Note,
    string? ItemKind = null,
    bool FromProductSlot = false,
    string? SubjectKind = null,
    string? SubjectLabel = null);

/// <summary>
/// The two lengths let callers see how much was cut when Truncated is true.
/// </summary>
public sealed record ImageOrderPromptResult(
    string Prompt,
    int OriginalLength,
    int FinalLength,
    bool Truncated);
