using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>请求里的一个占用项：照片与背景的对应关系。</summary>
public sealed record StyleBackgroundClaimItem(
	[property: JsonPropertyName("photo_id")] string PhotoId,
	[property: JsonPropertyName("background_id")] string BackgroundId);

/// <summary>未被占用的照片及其跳过原因。</summary>
public sealed record StyleBackgroundClaimSkip(
	[property: JsonPropertyName("photo_id")] string PhotoId,
	[property: JsonPropertyName("reason")] string Reason);

/// <summary>占用结果：granted 为成功项，skipped 为跳过项；background_limit 默认为 20。</summary>
public sealed record StyleBackgroundClaim(
	[property: JsonPropertyName("granted")] IReadOnlyList<string>? Granted,
	[property: JsonPropertyName("skipped")] IReadOnlyList<StyleBackgroundClaimSkip>? Skipped,
	[property: JsonPropertyName("background_limit")] int BackgroundLimit = 20);
