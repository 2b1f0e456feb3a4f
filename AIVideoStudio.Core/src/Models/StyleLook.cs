using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// The identity of the person the look's clothing is modeled on.
/// </summary>
public sealed record StyleLookIdentity(
    string? ModelId = null,
    string? Name = null,
    string? PhotoSha256 = null,
    string? Gender = null,
    // Hash of the face crop, as opposed to the full photo.
    string? FaceCropSha256 = null);

/// <summary>
/// Where the wearer's body comes from.
/// </summary>
public enum StyleBodySource
{
    /// <summary>The user's own body image.</summary>
    UserBodyImage,
    /// <summary>A photo of a reference person, used as the body reference.</summary>
    ReferencePerson,
    /// <summary>No reference body; the body is generated.</summary>
    Generated,
}

/// <summary>
/// The body the look is rendered on, kept separate from <see cref="StyleLookIdentity"/>.
/// </summary>
public sealed record StyleLookBody(
    bool Enabled,
    StyleBodySource Source,
    string? BodyPhotoId = null,
    string? BodySha256 = null,
    bool SameBodyInBatch = true,
    string? BodyFacts = null,
    IReadOnlyList<string>? Rules = null)
{
    /// <summary>
    /// Creates an enabled body that uses the user's photo. SameBodyInBatch is always true and Rules
    /// is left null. Facts may be null when nothing about the body is stated.
    /// </summary>
    public static StyleLookBody User(string photoId, string sha256, string? facts = null) =>
        new(true, StyleBodySource.UserBodyImage, photoId, sha256, true, facts);

    /// <summary>
    /// Same shape as User, but the photo shows a reference person instead of the user. The body
    /// stays enabled and shared across the batch.
    /// </summary>
    public static StyleLookBody Reference(string photoId, string sha256, string? facts = null) =>
        new(true, StyleBodySource.ReferencePerson, photoId, sha256, true, facts);

    /// <summary>
    /// Carries no photo id or hash, since the body is generated. It is still enabled, and
    /// SameBodyInBatch keeps its default of true.
    /// </summary>
    public static StyleLookBody Generated() => new(true, StyleBodySource.Generated);
}

/// <summary>
/// How a plan piece is fulfilled.
/// </summary>
public enum StyleCompanionSource
{
    /// <summary>The piece is generated.</summary>
    Generated,
    /// <summary>The user named a specific product; its image anchors the visual.</summary>
    SelectedProduct,
    /// <summary>The piece follows what the style's own photos show.</summary>
    StyleEvidence,
}
