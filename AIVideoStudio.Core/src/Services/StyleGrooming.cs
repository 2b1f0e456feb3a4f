using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>一张照片的造型记录；source_sha256 为来源照片的哈希。</summary>
public sealed record StyleGrooming(
	[property: JsonPropertyName("photo_id")] string PhotoId,
	[property: JsonPropertyName("source_sha256")] string SourceSha256,
	[property: JsonPropertyName("sha256")] string Sha256,
	[property: JsonPropertyName("mime")] string Mime,
	[property: JsonPropertyName("description")] string Description,
	[property: JsonPropertyName("updated_at")] long UpdatedAt = 0);
