/*
 * Defines records for a photo project: per-photo style decisions, a creative plan with its input
 * fingerprints and shots, and the finishing settings. Only the finishing settings carry logic.
 * Snapshot copies them and checks every value before the copy is returned.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Each of the three decisions defaults to the same placeholder message, so a record built only
/// from its positional values still has non-null decisions.
/// </summary>
public sealed record PhotoStyleApplication(int MainSource, string PhotoId, string PhotoHash)
{
    public PhotoStyleDecision Photographer { get; init; } = new("无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。");
    public PhotoStyleDecision Wardrobe { get; init; } = new("无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。");
    public PhotoStyleDecision Performance { get; init; } = new("无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。", "无需迁移：照片类型读取失败。");
}

public sealed record PhotoCreativePlan
{
    public int Version { get; init; } = 1;
    public string InputFingerprint { get; init; } = "";
    public string ReferenceStyleFingerprint { get; init; } = "";
    public PhotoCreativeOptions Options { get; init; } = new();
    public PhotoCreativeBrief Brief { get; init; } = new();
    public List<PhotoCreativeShot> Shots { get; init; } = [];
}

/// <summary>
/// Unlike the init-only records, these properties are settable so they can be edited in place.
/// Enabled defaults to false, so finishing stays off until it is set.
/// </summary>
public sealed record PhotoFinishSettings
{
    public bool Enabled { get; set; } = false;
    public bool AutoTone { get; set; }
    public string PresetId { get; set; } = "soft-film-v1";
    public int AlgorithmVersion { get; set; } = 1;
    public double Exposure { get; set; }
    public double Warmth { get; set; }
    public double Contrast { get; set; }
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Saturation { get; set; } = 0.94;
    public double BlackLift { get; set; } = 0.02;
    public double WhiteEndpoint { get; set; } = 0.985;
    public double ShadowLift { get; set; }
    public double ShadowThreshold { get; set; } = 0.45;
    public double DetailRadius { get; set; } = 2.2;
    public double DetailReduction { get; set; }
    public double LocalRadius { get; set; } = 12;
    public double LocalReduction { get; set; } = 0.12;
    public double SoftRadius { get; set; } = 1.1;
    public double SoftMix { get; set; } = 0.20;
    public double GrainStd { get; set; } = 0.006;
    public double GrainSize { get; set; } = 1;
    public double GrainCorrelatedMix { get; set; }
    public int Seed { get; set; } = 20261013;

    public PhotoFinishSettings Snapshot()
    {
        // The with-expression makes a shallow copy, so later edits to this instance do not change
        // the returned snapshot.
        var snapshot = this with { };
        foreach (var range in PhotoFinishPresets.Ranges)
        {
            // Each range Key must name a double property of this record, because the boxed value
            // is unboxed straight to double.
            var value = (double)typeof(PhotoFinishSettings).GetProperty(range.Key)!.GetValue(snapshot)!;
            // The IsFinite check is needed because NaN fails both comparisons and would otherwise
            // pass.
            if (!double.IsFinite(value) || value < range.Minimum || value > range.Maximum)
            {
                throw new ArgumentException(range.Label + "超出允许范围。");
            }
        }
        // With the defaults, 0.02 < 0.985 passes; equal black and white points are rejected.
        if (AlgorithmVersion is not (1 or 2) || BlackLift >= WhiteEndpoint)
        {
            throw new ArgumentException("后期参数无效：白位必须高于黑位。");
        }
        return snapshot;
    }
}
