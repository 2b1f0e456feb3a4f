using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>一张封面图；sha256 为图片键。</summary>
public sealed record StyleCover(
	[property: JsonPropertyName("sha256")] string Sha256,
	[property: JsonPropertyName("mime")] string Mime,
	[property: JsonPropertyName("updated_at")] long UpdatedAt = 0);

/// <summary>一张照片对应的背景；source_sha256 为来源照片的哈希，sha256 为背景图键。</summary>
public sealed record StyleBackground(
	[property: JsonPropertyName("background_id")] string BackgroundId,
	[property: JsonPropertyName("photo_id")] string PhotoId,
	[property: JsonPropertyName("source_sha256")] string SourceSha256,
	[property: JsonPropertyName("sha256")] string Sha256,
	[property: JsonPropertyName("mime")] string Mime,
	[property: JsonPropertyName("width")] int Width,
	[property: JsonPropertyName("height")] int Height,
	[property: JsonPropertyName("created_at")] long CreatedAt = 0,
	[property: JsonPropertyName("active")] bool Active = false,
	[property: JsonPropertyName("type")] string Type = "");
