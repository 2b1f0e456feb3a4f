using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Minimal shop information embedded in 千川 product selection records.
/// </summary>
public sealed record QianchuanProductShop(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name);
