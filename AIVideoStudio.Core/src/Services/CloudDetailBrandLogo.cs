using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>云端详情页品牌 Logo 资源元数据。</summary>
public sealed record CloudDetailBrandLogo(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("byteCount")] int ByteCount);
