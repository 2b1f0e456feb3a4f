using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One generated portrait image of the model library (a portrait job's result, a digital human's
/// head stage, or a model's saved head reference): the image's SHA-256 (hex) and MIME type, by
/// which the client downloads and verifies it.
/// </summary>
public sealed record ModelPortraitResult(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime);
