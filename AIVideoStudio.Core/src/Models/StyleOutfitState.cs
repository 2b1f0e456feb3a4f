namespace AIVideoStudio.Core.Models;

/// <summary>One user-visible state field required to recreate a generated image.</summary>
public sealed record StyleOutfitState(string PieceId, string Key, string Value);
