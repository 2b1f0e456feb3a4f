/*
 * Decides whether a style's lightweight analysis applies, whether it is current and ready, and
 * confirms its quoted price before submission. Applies recognises the lightweight format. Current
 * accepts the stored payload only if it matches the style's photos one to one by photo ID and
 * hash, is numbered from P01 onward, has its required text filled in, and has every
 * cross-reference pointing at a known number. Ready prefers a server-supplied flag; otherwise it
 * combines photo statuses with Current or with the older analysis check. Number looks up a photo's
 * label through Current, and the price check throws rather than return an unconfirmed price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using AIVideoStudio.Core;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 单个风格的拍摄画像字段（介质、机位高度、拍摄距离、景深、高光处理、手持、闪光及依据）。
/// </summary>
public sealed record StyleCameraSignature(
    [property: JsonPropertyName("medium")] string? Medium = null,
    [property: JsonPropertyName("camera_height")] string? CameraHeight = null,
    [property: JsonPropertyName("shooting_distance")] string? ShootingDistance = null,
    [property: JsonPropertyName("depth_of_field")] string? DepthOfField = null,
    [property: JsonPropertyName("highlight_handling")] string? HighlightHandling = null,
    [property: JsonPropertyName("handheld")] string? Handheld = null,
    [property: JsonPropertyName("flash")] string? Flash = null,
    [property: JsonPropertyName("evidence")] string? Evidence = null)
{
    /// <summary>
    /// Evidence is left out, so a signature that holds only evidence text counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool HasContent =>
        new[] { Medium, CameraHeight, ShootingDistance, DepthOfField, HighlightHandling, Handheld, Flash }
        .Any(value => !string.IsNullOrWhiteSpace(value));
}

/// <summary>
/// Ties a display number such as P03 to one style photo by ID and SHA-256; Sheet and Slot are
/// carried but not checked here.
/// </summary>
public sealed record StyleLightweightReference(
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("photo_id")] string PhotoId,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sheet")] int Sheet,
    [property: JsonPropertyName("slot")] int Slot);

/// <summary>
/// Photos holds reference numbers, which Current requires to be among the payload's own numbers.
/// </summary>
public sealed record StyleLightweightBranch(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("features")] string Features,
    [property: JsonPropertyName("photos")] IReadOnlyList<string> Photos);

/// <summary>
/// Photo is a reference number, not a photo ID.
/// </summary>
public sealed record StyleLightweightRepresentative(
    [property: JsonPropertyName("photo")] string Photo,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// 客户端本地的轻量风格展示辅助。只接受与当前照片逐一对应、编号连续（P01 起）的解析结果，
/// 编号不会在客户端临时补造。
/// </summary>
public static class StyleLightweightPresentation
{
    /// <summary>
    /// Current rejects any payload whose Profile differs from this exact string.
    /// </summary>
    public const string Profile = "v5-adaptive-collage-flash-v1";

    /// <summary>
    /// Either a stored lightweight payload or an analysis JSON object whose depth_version is the
    /// integer 5 marks the style as using this format.
    /// </summary>
    public static bool Applies(StyleLibraryStyle style)
        => style.LightweightAnalysis != null ||
            (style.Analysis.ValueKind == System.Text.Json.JsonValueKind.Object &&
             style.Analysis.TryGetProperty("depth_version", out var version) &&
             version.ValueKind == System.Text.Json.JsonValueKind.Number &&
             version.TryGetInt32(out var value) &&
             value == 5);

    /// <summary>
    /// Returns the payload only when every check passes and null otherwise, so callers never see a
    /// partly valid payload.
    /// </summary>
    public static StyleLightweightPayload? Current(StyleLibraryStyle style)
    {
        var payload = style.LightweightAnalysis;
        if (style.AnalysisNeedsRefresh ||
            payload == null ||
            payload.Profile != Profile ||
            string.IsNullOrWhiteSpace(payload.JobId) ||
            payload.Analysis == null ||
            payload.References == null)
            return null;
        var references = payload.References;
        // Allows 1 to 20 references and exactly one per style photo.
        if (references.Count < 1 || references.Count > 20 || references.Count != style.Photos.Count)
            return null;
        if (references.Any(r => r == null || string.IsNullOrWhiteSpace(r.PhotoId) || string.IsNullOrWhiteSpace(r.Sha256)))
            return null;
        // Distinct IDs on both sides, plus a matching ID and hash for each reference, make the
        // mapping one to one; numbering must run P01, P02, P03 in order for three photos, so a gap
        // or reordering fails.
        if (references.Select(r => r.PhotoId).Distinct(StringComparer.Ordinal).Count() != references.Count ||
            style.Photos.Select(p => p.PhotoId).Distinct(StringComparer.Ordinal).Count() != style.Photos.Count ||
            !references.Select(r => r.Number).SequenceEqual(Enumerable.Range(1, references.Count).Select(i => $"P{i:00}")) ||
            references.Any(r => !style.Photos.Any(p => p.PhotoId == r.PhotoId && p.Sha256 == r.Sha256)) ||
            string.IsNullOrWhiteSpace(payload.Analysis.Summary) ||
            string.IsNullOrWhiteSpace(payload.Analysis.HairMakeupAndMood) ||
            string.IsNullOrWhiteSpace(payload.Analysis.Photography) ||
            new[] { payload.Analysis.StyleKeywords, payload.Analysis.ColorRelationships, payload.Analysis.SilhouetteAndWearing, payload.Analysis.KeyElements }
            .Any(list => list == null || list.Any(string.IsNullOrWhiteSpace)))
            return null;
        var numbers = references.Select(r => r.Number).ToHashSet(StringComparer.Ordinal);
        // Representatives and branches are optional, but when present each entry must be non-null
        // and may only cite numbers from the references.
        if ((payload.Analysis.RepresentativePhotos != null &&
             payload.Analysis.RepresentativePhotos.Any(r => r == null || !numbers.Contains(r.Photo) || r.Reason == null)) ||
            (payload.Analysis.Branches != null &&
             payload.Analysis.Branches.Any(b => b == null || b.Name == null || b.Features == null || b.Photos == null ||
                                                b.Photos.Any(p => !numbers.Contains(p)))))
            return null;
        return payload;
    }

    public static bool Ready(StyleLibraryStyle style)
    {
        // A server-supplied value overrides every local check below.
        if (style.ServerReady is { } ready) return ready;
        // Not ready while any photo is still in an in-flight status; lightweight styles then need
        // a current payload, while others need an analysis object and a summary on every photo.
        return style.Photos.Count > 0 && !style.AnalysisNeedsRefresh &&
            !style.Photos.Any(p => p.AnalysisStatus is "QUEUED" or "RUNNING" or "PREPARING" or "GENERATING" or "RESULT_UNKNOWN" or "RESPONSE_RECEIVED") &&
            (Applies(style) ? Current(style) != null : style.Analysis.ValueKind == System.Text.Json.JsonValueKind.Object && style.Photos.All(p => !string.IsNullOrWhiteSpace(p.Summary)));
    }

    public static string? Number(StyleLibraryStyle style, string photoId)
    {
        var payload = Current(style);
        // Yields null when the payload is not current or the photo is not among its references.
        return payload?.References.FirstOrDefault(reference => reference.PhotoId == photoId)?.Number;
    }
}

/// <summary>提交前校验轻量风格分析报价：只接受 0 或 50 分，且 0 分必须与可复用结果对应。</summary>
public static class StyleLightweightQuote
{
    public static int ConfirmedPrice(StyleLibraryStyle style)
    {
        // The price must be 0 or 50 cents, and 0 only when reusable: 0 with reusable passes, 50
        // with reusable throws, and a null price throws.
        if ((style.LightweightAnalysisPriceCent is not (0 or 50)) ||
            style.LightweightAnalysisPriceCent == 0 != style.LightweightAnalysisReusable)
            throw new InvalidOperationException("未取得有效的轻量风格分析报价，请刷新或更新服务后重新确认；不会使用旧版报价提交。");
        return style.LightweightAnalysisPriceCent.Value;
    }
}
