namespace AIVideoStudio.Core.Models;

/// <summary>Rubric-declared value constraint for dependent state fields.</summary>
public sealed record StyleOutfitStatePermission(
    string PieceId,
    string Key,
    IReadOnlyList<string> AllowedValues);
