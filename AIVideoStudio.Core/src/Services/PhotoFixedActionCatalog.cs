/*
 * Resolves pose ids to bundled white-model images under Assets/photo-actions, falling back to
 * PhotoWhiteModelStore for ids outside the three built-ins. It supplies orientation prompt text in
 * English and Chinese, plus an ActionDirection whose fields point the generator at the reference
 * image. PrepareReferences copies each chosen pose into a per-slot file under fixed-actions. It
 * can swap in a head-safe variant, then hashes the file actually used and returns references in
 * slot order.
 */
namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Shot is a 1-based slot; a blank Orientation is replaced by OrientationText(Id) during
/// preparation.
/// </summary>
public sealed record PhotoFixedActionSource(int Shot, string Id, string Name, string Path, string Orientation, bool MaskFace = false);

/// <summary>A built-in white-model pose bundled under Assets/photo-actions, selected by id.</summary>
public sealed record PhotoFixedActionTemplate(string Id, string FileName, string Name, string Hint);

public static class PhotoFixedActionCatalog
{
    public static bool TryGet(string id, out PhotoFixedActionTemplate template)
    {
        // The id is trimmed and matched ignoring case. A null id trims to null, matches nothing,
        // and returns false.
        template = All.FirstOrDefault(item => string.Equals(item.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))!;
        return template is not null;
    }

    public static string? ResolveBuiltInPath(string id, string? baseDirectory = null)
    {
        if (!TryGet(id, out var template)) return null;
        // Returns null for a known id whose image file is absent, not just for an unknown id.
        string path = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, "Assets", "photo-actions", template.FileName);
        return File.Exists(path) ? Path.GetFullPath(path) : null;
    }

    /// <summary>Explicit posture semantics supplement the white-model image; side is 45 degrees, not a profile.</summary>
    public static string OrientationText(string? id) => id?.Trim().ToLowerInvariant() switch
    {
        "front" => "THIS SHOT IS A FRONT VIEW: the person faces the camera, chest and both shoulders visible.",
        "side45" => "THIS SHOT IS A 45-DEGREE SIDE VIEW: the person's torso, shoulders, hips, knees and feet are visibly turned about 45 degrees away from the camera; one shoulder is closer and the far arm is partly hidden. Do not output a frontal body.",
        "back" => "THIS SHOT IS A BACK VIEW: the person faces away from the camera; show the back of the head, the back of the upper garment and the back of the lower garment. The face must not be visible.",
        _ => "Replicate the body orientation shown in the action reference."
    };

    /// <summary>
    /// Uses the same keys as OrientationText and falls back to a generic sentence for any other id.
    /// </summary>
    public static string OrientationTextChinese(string? id) => id?.Trim().ToLowerInvariant() switch
    {
        "front" => "本张是正面：人物面向镜头，胸部和双肩可见。",
        "side45" => "本张是 45°侧面：人物躯干、肩线、胯部、膝盖和双脚明显转离镜头约 45 度，近侧肩在前，远侧手臂部分被遮挡；不得输出正面身体。",
        "back" => "本张是背面：人物背对镜头，必须看到后脑/后发、上衣背面和下装背面；不得露出正脸。",
        _ => "按动作参考中的身体朝向执行。"
    };

    /// <summary>
    /// An id of " side45 " gives the label "fixed_action:side45", and a blank id gives
    /// "fixed_action:reference". Only StanceWeight carries the orientation sentence.
    /// </summary>
    public static ActionDirection FixedActionDirection(string? id) => new(
        Label: "fixed_action:" + (string.IsNullOrWhiteSpace(id) ? "reference" : id.Trim()),
        StanceWeight: OrientationText(id),
        HandsArms: "match the visible hand and arm placement in the fixed action reference",
        LegLine: "match the visible leg line in the fixed action reference",
        Torso: "match the visible torso orientation in the fixed action reference",
        HeadGaze: "match the visible head direction in the fixed action reference",
        Expression: "keep a natural expression consistent with the shot");

    public static IReadOnlyList<ShootActionReference> PrepareReferences(IReadOnlyList<PhotoFixedActionSource> sources, string outputDirectory, int count, Action<string>? log = null)
    {
        // Null or empty input returns an empty list before any directory is created.
        if (sources is null || sources.Count == 0) return [];
        // Duplicate slots are rejected before anything is copied.
        if (sources.Select(source => source.Shot).Distinct().Count() != sources.Count) throw new VideoStudioException("固定动作槽位重复，请重新选择。", "PhotoFixedActionInvalid");
        string actionDirectory = Path.Combine(outputDirectory, "fixed-actions");
        Directory.CreateDirectory(actionDirectory);
        var references = new List<ShootActionReference>();
        // The range and existence checks run per source, so files for earlier slots may already be
        // copied when a later slot throws.
        foreach (var source in sources.OrderBy(source => source.Shot))
        {
            if (source.Shot < 1 || source.Shot > count) throw new VideoStudioException("固定动作槽位超出本次拍摄张数，请重新选择。", "PhotoFixedActionInvalid");
            if (!File.Exists(source.Path)) throw new VideoStudioException("固定动作白模不可用，请重新选择。", "PhotoFixedActionMissing");
            // Files are named by slot, for example slot-2.png for a PNG in shot 2, and a rerun
            // overwrites them.
            string copiedPath = Path.Combine(actionDirectory, $"slot-{source.Shot}{Path.GetExtension(source.Path)}");
            File.Copy(source.Path, copiedPath, true);
            string referencePath = copiedPath;
            bool usesHeadSafe = false;
            if (source.MaskFace)
            {
                string? candidate = StyleReferenceFaceBlur.PrepareHeadSafe(copiedPath, actionDirectory, log, keepFace: true, forceMain: true);
                // A candidate is used only if it is non-blank and exists; usesHeadSafe is true
                // only when it is a different file from the copy.
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) { referencePath = candidate; usesHeadSafe = !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(copiedPath), StringComparison.OrdinalIgnoreCase); }
            }
            // The hash covers the file the reference points to, which may be the head-safe variant
            // rather than the copy.
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(referencePath)));
            string orientation = string.IsNullOrWhiteSpace(source.Orientation) ? OrientationText(source.Id) : source.Orientation.Trim();
            references.Add(new(source.Shot, source.Id, source.Name, referencePath, hash, orientation, false, usesHeadSafe));
            log?.Invoke($"固定动作：第 {source.Shot} 张使用「{source.Name}」动作参考。");
        }
        return references;
    }

    /// <summary>
    /// Built-in assets win; the store is asked only when no bundled file resolves.
    /// </summary>
    public static string? ResolveAssetPath(string id, string? baseDirectory = null) => ResolveBuiltInPath(id, baseDirectory) ?? PhotoWhiteModelStore.Resolve(id);

    /// <summary>Resolve a white-model id to its display name and asset path (null if unknown).</summary>
    public static bool TryResolve(string id, out string name, out string? path)
    {
        // A built-in id returns true even when its image is absent, leaving path null.
        if (TryGet(id, out var template)) { name = template.Name; path = ResolveBuiltInPath(id); return true; }
        var asset = PhotoWhiteModelStore.Find(id);
        // When the store has no entry, the name falls back to the trimmed id, or "" for null, and
        // the method returns false.
        name = asset?.Name ?? id?.Trim() ?? "";
        path = asset?.Path;
        return path is not null;
    }

    /// <summary>The built-in default poses shipped with the app.</summary>
    public static IReadOnlyList<PhotoFixedActionTemplate> All { get; } =
    [
        new("front", "white-model-front.png", "正面", "身体正对镜头，双臂自然下垂，重心均匀。"),
        new("side45", "white-model-side45.png", "45°侧面", "身体相对镜头转约 45 度，近侧肩和手臂在前，远侧手臂在后。"),
        new("back", "white-model-back.png", "背面", "背对镜头，肩线和脊柱正对画面，手臂自然下垂。"),
    ];
}
