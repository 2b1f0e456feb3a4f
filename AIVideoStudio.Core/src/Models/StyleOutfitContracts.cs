using System.Text.Json;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Cluster-level reasoning for a wardrobe/style-outfit cluster: silhouette,
/// layering, palette, materials, wearing method and product focus, with the
/// supporting evidence.
/// </summary>
public sealed record StyleOutfitBrief(
    IReadOnlyList<string> ClusterPhotoIds,
    string Silhouette,
    string Layering,
    string Palette,
    string Materials,
    string WearingMethod,
    string ProductFocus,
    IReadOnlyList<StyleOutfitEvidence> Evidence);

/// <summary>
/// Piece/detail relation such as worn-with pairing, contrast, counterpoint, or
/// complement between two pieces, with the region it applies to and its reason.
/// </summary>
public sealed record StyleOutfitRelation(
    string SubjectPieceId,
    string Kind,
    string ObjectPieceId,
    string Region,
    string Reason);

/// <summary>
/// Candidate product decision with its reason.
/// </summary>
public sealed record StyleOutfitChoice(
    string ProductId,
    string Decision,
    string Reason);

/// <summary>
/// Which images a piece was supported by, plus whether the geometry was
/// inferred rather than read directly from the image.
/// </summary>
public sealed record StyleOutfitView(
    string PieceId,
    string View,
    IReadOnlyList<string> SourceImageIds,
    bool InferredGeometry);

/// <summary>
/// Typed state instruction applied to a single piece.
/// </summary>
public sealed record StyleOutfitStateInstruction(
    string PieceId,
    string Key,
    string Value,
    string? InstructionEnglish);
