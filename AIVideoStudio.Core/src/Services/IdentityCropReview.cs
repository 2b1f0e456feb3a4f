/*
 * Immutable record of one crop review: source hash, candidate face boxes, chosen face and head
 * boxes, and three flags.
 */
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

public sealed record IdentityCropReview(
    string SourceHash, IReadOnlyList<FaceBox> Faces,
    FaceBox Face, FaceBox Head,
    bool FaceClear, bool HeadComplete, bool SelectionConfirmed);
