namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionEvidence(string SourceId, string Quote);

/// <summary>
/// Evidence holds the source quotes for Value, and UserConfirmed defaults to false.
/// </summary>
public sealed record DetailProductionValue(
    string Value,
    IReadOnlyList<DetailProductionEvidence> Evidence,
    bool UserConfirmed = false);

public sealed record DetailProductionAttribute(
    string Name,
    DetailProductionValue Value);

/// <summary>
/// Each measurement value is looked up by a string key.
/// </summary>
public sealed record DetailProductionSizeRow(
    DetailProductionValue Size,
    IReadOnlyDictionary<string, DetailProductionValue> Measurements);

public sealed record DetailProductionColor(
    DetailProductionValue Name,
    string ImageId,
    bool SelectedForTemplate = false);

public sealed record DetailProductionImageRole(
    string ImageId,
    string Role,
    int Order,
    string ColorName,
    string Evidence,
    bool UserConfirmed = false)
{
    /// <summary>
    /// A saved role's Order wins only when it is above zero; otherwise the source order is used,
    /// raised to at least 1. For example, a saved Order of 3 gives 3, a saved Order of 0 with
    /// sourceOrder 5 gives 5, and no saved role with sourceOrder 0 gives 1.
    /// </summary>
    public static int ResolveEditorOrder(DetailProductionImageRole? savedRole, int sourceOrder)
        =>(savedRole ?? null) is { Order: > 0 } confirmed ? confirmed.Order : Math.Max(1, sourceOrder);
}

public sealed record DetailProductionMainImageOrder(
    string Size,
    IReadOnlyList<string> SourceFiles,
    bool UserConfirmed = false);

public sealed record DetailProductionConflict(
    string Field,
    string Message,
    IReadOnlyList<string> SourceIds);
