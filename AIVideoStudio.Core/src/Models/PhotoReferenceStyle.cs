/*
 * Holds the result of a reference-style analysis as init-only records that System.Text.Json can
 * deserialize by setting properties after construction. The top-level style carries a fingerprint,
 * an optional capture profile, and lists of dimensions, photos and uncertainties. The list
 * initializers mean an array missing from the JSON leaves an empty list instead of null.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

/// <summary>记录一次同镜头参考图 style 分析的输入集合和生产侧原始回复。
/// 来源字段 0 为拍摄说明，N 为第 N 张参考图（1-based）。</summary>
public sealed record PhotoReferenceStyle
{
    /// <summary>
    /// When the JSON omits Version, the initializer value of 1 remains, because the deserializer
    /// only overwrites properties that are present.
    /// </summary>
    public int Version { get; init; } = 1;
    public string InputFingerprint { get; init; } = "";
    /// <summary>生产侧简要说明分析来源，只用于记录可审计性。</summary>
    public string Summary { get; init; } = "";
    /// <summary>拍摄意图；未提供时为空，序列化时省略。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhotoCaptureProfile? CaptureProfile { get; init; }
    /// <summary>
    /// Each dimension cites its evidence by source number, so these entries depend on the same
    /// numbering as Photos.
    /// </summary>
    public List<PhotoReferenceStyleDimension> Dimensions { get; init; } = [];
    public List<PhotoReferenceStylePhoto> Photos { get; init; } = [];
    public List<string> Uncertainties { get; init; } = [];
}

/// <summary>拍摄意图：介质、镜头类、机位与动态、光、色彩处理、可信度、证据与拍摄指令。
/// 记录不用 required 是为了兼容 style 记录反序列化（反序列化器可能在构造之后
/// 填充属性）。</summary>
public sealed record PhotoCaptureProfile
{
    /// <summary>拍摄介质：「电影胶片」、「数码」、「数码（实色负片模拟）」、
    /// 「数码（反转片模拟）」、「数码（仿古效果）」。</summary>
    public string Medium { get; init; } = "";
    /// <summary>镜头类：按镜头类判断宽信息、视角、景深、边缘变形与细节类型。</summary>
    public string LensClass { get; init; } = "";
    /// <summary>机位、取景距离与动态。</summary>
    public string SupportAndMotion { get; init; } = "";
    /// <summary>相对于参考图主体的照明类型、方向、相对强度、硬软度与曝光。</summary>
    public string LightSignature { get; init; } = "";
    /// <summary>拍摄时可确认的色彩处理。</summary>
    public string ProcessingSignature { get; init; } = "";
    /// <summary>判断的可信度。</summary>
    public string Confidence { get; init; } = "";
    /// <summary>每个关键项的证据来源与理由。</summary>
    public string Evidence { get; init; } = "";
    /// <summary>拍摄指令：抓拍 / 摆拍 / 分镜静帧 / 未知。</summary>
    public string Execution { get; init; } = "";
}

public sealed record PhotoReferenceStyleDimension
{
    public string Role { get; init; } = "";
    /// <summary>
    /// Uses the source numbering from the summary above. For example, [0, 2] cites the shooting
    /// notes and the second reference image.
    /// </summary>
    public List<int> EvidenceSources { get; init; } = [];
    public string Observation { get; init; } = "";
    public string Rule { get; init; } = "";
    public string ReuseCondition { get; init; } = "";
}
