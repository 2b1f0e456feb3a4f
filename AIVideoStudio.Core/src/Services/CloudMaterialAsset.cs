namespace AIVideoStudio.Core.Services;

/// <summary>
/// One material a cloud job consumed, by its role: the cloud link and, while it still exists,
/// the local copy.
/// </summary>
public sealed record CloudMaterialAsset(string Role, string? Url, string? LocalPath = null);
