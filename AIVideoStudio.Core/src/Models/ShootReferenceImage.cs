using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

/// <summary>One assigned source image the shoot follows.</summary>
public sealed record ShootReferenceImage(
    string PhotoId,
    string Sha256,
    string Mime,
    string LocalPath = null,
    string Summary = null,
    bool? ContainsPerson = null,
    StylePhotoReferenceScope ReferenceScope = null);
