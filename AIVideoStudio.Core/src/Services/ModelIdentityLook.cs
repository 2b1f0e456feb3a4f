/*
 * Record pairing a preview, its image SHA-256 hash and description; StyleId optional.
 */
namespace AIVideoStudio.Core.Services;

public sealed record ModelIdentityLook(string PreviewId, string ImageSha256, string Description, string? StyleId = null);
