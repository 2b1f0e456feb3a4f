/*
 * Describes the body a shoot is planned around and the garment pieces in the plan.
 * ShootBodyMetrics holds optional head-to-shoulder and head-to-torso ratios with a source label
 * and confidence. ShootBody pairs a provenance value with an optional photo id, hash, facts and
 * metrics, and its factory methods fill in the fixed flags.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <summary>Body provenance.</summary>
public enum ShootBodySource
{
    /// <summary>
    /// No ShootBody factory method here produces None; only a direct constructor call can set it.
    /// </summary>
    None,
    UserBodyImage,
    ReferencePerson,
    Generated,
    DigitalHuman
}

/// <summary>
/// Body anchors expressed relative to shoulder width, with an overall source and confidence.
/// </summary>
public sealed record ShootBodyMetrics(
    double? HeadCount = null,
    double? HeadHeightOverShoulder = null,
    double? HeadWidthOverShoulder = null,
    double? HeadHeightOverTorso = null,
    string Source = "prior",
    double Confidence = 0.3,
    IReadOnlyList<string>? Evidence = null)
{
    /// <summary>True when at least one anchor is set.</summary>
    public bool HasAny => HeadCount is not null || HeadHeightOverShoulder is not null || HeadWidthOverShoulder is not null || HeadHeightOverTorso is not null;
}

/// <summary>
/// Every factory below sets Enabled and SameBodyInBatch to true and leaves Rules null, so other
/// values for these fields require calling the constructor directly.
/// </summary>
public sealed record ShootBody(
    bool Enabled,
    ShootBodySource Source,
    string? BodyPhotoId = null,
    string? BodySha256 = null,
    bool SameBodyInBatch = true,
    string? BodyFacts = null,
    IReadOnlyList<string>? Rules = null,
    ShootBodyMetrics? Metrics = null)
{
    public static ShootBody User(string photoId, string sha256, string? facts = null, ShootBodyMetrics? metrics = null)
        => new(true, ShootBodySource.UserBodyImage, photoId, sha256, true, facts, null, metrics);

    public static ShootBody Reference(string photoId, string sha256, string? facts = null, ShootBodyMetrics? metrics = null)
        => new(true, ShootBodySource.ReferencePerson, photoId, sha256, true, facts, null, metrics);

    /// <summary>
    /// A body built from measured anchors. BodyPhotoId/BodySha256 are optional; provenance rides on <paramref name="metrics"/>.
    /// </summary>
    public static ShootBody Profile(ShootBodyMetrics metrics, string? photoId = null, string? sha256 = null, string? facts = null)
        => new(true, ShootBodySource.ReferencePerson, photoId, sha256, true, facts, null, metrics);

    /// <summary>
    /// A generated body has no photo id, hash or facts, so Metrics is the only detail it can carry.
    /// </summary>
    public static ShootBody Generated(ShootBodyMetrics? metrics = null)
        => new(true, ShootBodySource.Generated, SameBodyInBatch: true, Metrics: metrics);

    /// <summary>
    /// Here facts are required, unlike in User and Reference, and Metrics is always left null.
    /// </summary>
    public static ShootBody DigitalHuman(string bodyPhotoId, string bodySha256, string facts)
        => new(true, ShootBodySource.DigitalHuman, bodyPhotoId, bodySha256, true, facts);
}

/// <summary>
/// By default a piece is required, not the target, has a Generated source, and has no product id,
/// image hash or evidence.
/// </summary>
public sealed record ShootPlanPiece(
    string Id,
    string Description,
    bool IsTarget = false,
    string WearingRole = "",
    bool CoversTarget = false,
    bool Required = true,
    string? PaletteRole = null,
    bool KeepOriginalColor = false,
    bool RecolorAllowed = false,
    bool IsSelectedCompanion = false,
    CompanionSource Source = CompanionSource.Generated,
    string? ProductId = null,
    string? ProductImageSha256 = null,
    IReadOnlyList<string>? EvidencePhotoIds = null,
    string? EvidenceRegion = null);
