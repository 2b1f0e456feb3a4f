using System.Text.Json.Serialization;
namespace AIVideoStudio.Core.Services;

/// <summary>模型库里的模特（元数据 + 缩略图 + 数字人 schema）。</summary>
public sealed record LibraryModel(
    [property: JsonPropertyName("model_id")] string ModelId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("can_edit")] bool CanEdit,
    // 可见性
    [property: JsonPropertyName("scope")] string Scope = "PRIVATE",
    [property: JsonPropertyName("avatar_sha256")] string? AvatarSha256 = null,
    [property: JsonPropertyName("avatar_mime")] string? AvatarMime = null,
    [property: JsonPropertyName("avatar_byte_count")] long AvatarByteCount = 0,
    // 数字人 schema 模式：profile 为 digital-human-v1 且带 spec 即数字人模式
    [property: JsonPropertyName("profile")] string? Profile = null,
    [property: JsonPropertyName("spec")] DigitalHumanSpec? DigitalHuman = null,
    // 旧形象流程兼容：候选图任务
    [property: JsonPropertyName("portrait_job_id")] string? PortraitJobId = null,
    [property: JsonPropertyName("head_reference")] ModelPortraitResult? HeadReference = null,
    [property: JsonPropertyName("grooming_count")] int GroomingCount = 0,
    [property: JsonPropertyName("looks_count")] int LooksCount = 0)
{
    /// <summary>服务端是否返回了数字人 schema（数字人模式判定）。</summary>
    public bool IsDigitalHuman => Profile == "digital-human-v1" && DigitalHuman is not null;

    /// <summary>是否已有至少一个造型。</summary>
    public bool HasGrooming => GroomingCount > 0 || LooksCount > 0;

    /// <summary>选中模特时一并选中的造型（客户端选择，不随接口往返）。</summary>
    [JsonIgnore] public ModelIdentityLook? SelectionLook { get; init; }
}

/// <summary>模型库里的造型明细（薄引用）。</summary>
public sealed record ModelGroomingRemote(
    [property: JsonPropertyName("asset_id")] string AssetId,
    [property: JsonPropertyName("model_id")] string ModelId,
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("style_name")] string StyleName,
    [property: JsonPropertyName("board_sha256")] string BoardSha256,
    [property: JsonPropertyName("board_mime")] string BoardMime,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("is_default")] bool IsDefault,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("updated_at")] long UpdatedAt);
