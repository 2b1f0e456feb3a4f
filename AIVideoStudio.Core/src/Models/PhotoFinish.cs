/*
 * Defines the named finishing presets, the allowed slider range for each adjustable setting, and a
 * receipt for one finishing run. V2 builds fresh settings on every read, and All derives
 * warm-vintage, cool-muted and mono-film from it with `with` expressions that override only a few
 * fields. soft-film-v1 uses plain default settings. All rebuilds its whole list on each access,
 * while Ranges is built once.
 */
namespace AIVideoStudio.Core.Models;

public sealed record PhotoFinishRange(string Key, string Label, double Minimum, double Maximum, double Step);
public sealed record PhotoFinishPreset(string Id, string Name, PhotoFinishSettings Settings);

public static class PhotoFinishPresets
{
    /// <summary>
    /// Expression-bodied, so every read constructs a new settings object. Fields not assigned here
    /// keep the PhotoFinishSettings defaults.
    /// </summary>
    private static PhotoFinishSettings V2 => new()
    {
        PresetId = "soft-film-v2",
        AlgorithmVersion = 2,
        LocalRadius = 16,
        LocalReduction = 0.18,
        DetailReduction = 0.32,
        SoftRadius = 1.6,
        SoftMix = 0.28,
        Saturation = 0.92,
        BlackLift = 0.023,
        WhiteEndpoint = 0.976,
        ShadowLift = 0.017,
        GrainStd = 0.009,
        GrainSize = 1.8,
        GrainCorrelatedMix = 0.6
    };

    /// <summary>
    /// Each access allocates new presets. Get uses First, so if two entries shared an Id, only the
    /// earlier one could be found.
    /// </summary>
    public static IReadOnlyList<PhotoFinishPreset> All =>
    [
        new("soft-film-v1", "轻柔 V1", new()),
        new("soft-film-v2", "柔灰颗粒 V2", V2),
        new("clear", "清透", new()
        {
            PresetId = "clear", AlgorithmVersion = 2,
            Saturation = 1.04, BlackLift = 0, WhiteEndpoint = 1,
            SoftMix = 0, LocalReduction = 0, GrainStd = 0, Contrast = 5
        }),
        new("warm-vintage", "暖调复古", V2 with
        {
            PresetId = "warm-vintage", Warmth = 12, Saturation = 0.85,
            BlackLift = 0.040, GrainStd = 0.012
        }),
        new("cool-muted", "冷调低饱和", V2 with
        {
            PresetId = "cool-muted", Warmth = -10, Saturation = 0.72,
            SoftMix = 0.16, GrainStd = 0.006
        }),
        new("mono-film", "黑白胶片", V2 with
        {
            PresetId = "mono-film", Saturation = 0, Contrast = 10,
            SoftMix = 0.12, GrainStd = 0.013
        })
    ];

    /// <summary>
    /// Matching is exact and case-sensitive. An unknown id makes First throw
    /// InvalidOperationException. `with { }` hands back a shallow copy rather than the preset's own
    /// instance.
    /// </summary>
    public static PhotoFinishSettings Get(string id) =>
        All.First(p => p.Id == id).Settings with { };

    /// <summary>
    /// Keys such as Saturation, SoftMix and GrainStd match setting names used in the presets.
    /// Example: Saturation runs from 0 to 1.5 in steps of 0.02, which gives 76 positions.
    /// </summary>
    public static IReadOnlyList<PhotoFinishRange> Ranges { get; } =
    [
        new("Exposure", "曝光（EV）", -2, 2, 0.1),
        new("Warmth", "冷暖（负值冷、正值暖）", -30, 30, 1),
        new("Contrast", "对比度", -50, 50, 1),
        new("Highlights", "高光", -50, 50, 1),
        new("Shadows", "阴影", -50, 50, 1),
        new("Saturation", "饱和度（1 为原始）", 0, 1.5, 0.02),
        new("BlackLift", "黑位", 0, 0.15, 0.005),
        new("WhiteEndpoint", "白位", 0.75, 1.0, 0.005),
        new("SoftMix", "柔化强度", 0, 0.70, 0.02),
        new("GrainStd", "颗粒强度", 0, 0.04, 0.001),
        new("GrainSize", "颗粒大小", 1, 5, 0.1),
        new("DetailReduction", "细节反差削弱", 0, 0.6, 0.02),
        new("LocalReduction", "局部反差削弱", 0, 0.4, 0.02),
        new("SoftRadius", "柔化半径", 0, 5, 0.1),
        new("DetailRadius", "细节半径", 0.5, 6, 0.1),
        new("LocalRadius", "局部反差半径", 2, 30, 1),
        new("ShadowLift", "深色区域提亮", 0, 0.08, 0.002),
        new("ShadowThreshold", "深色区域范围", 0.10, 0.80, 0.02),
        new("GrainCorrelatedMix", "颗粒聚合比例", 0, 1.0, 0.05)
    ];
}

/// <summary>
/// String fields default to empty rather than null. UsageId and Error stay null until set.
/// </summary>
public sealed class PhotoFinishReceipt
{
    public long? UsageId { get; set; }
    public string OriginalPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string OutputHash { get; set; } = "";
    public bool Settled { get; set; }
    public int ChargedCent { get; set; }
    public string? Error { get; set; }
}
