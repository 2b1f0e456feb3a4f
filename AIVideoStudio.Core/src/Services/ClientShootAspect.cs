using System.IO;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Video shoot: resolve the aspect-ratio *request* per shot, so every shot is pinned to an
/// exact ratio before the image request.
/// </summary>
public static class ClientShootAspect
{
    /// <summary>
    /// What to send to the model for one shot image. A whole-task override wins; otherwise
    /// the value FROZEN on the plan is reused verbatim and repeated runs stay consistent.
    /// Without either, the default 9:16 is used so the request always names a ratio.
    /// </summary>
    public static string ForShot(string? jobOverride, string? frozenShotAspect)
    {
        // A whitespace-only override counts as absent and falls through to the frozen value; the
        // winner is trimmed, so " 3:4 " is sent as "3:4".
        if (!string.IsNullOrWhiteSpace(jobOverride)) return jobOverride.Trim();
        if (!string.IsNullOrWhiteSpace(frozenShotAspect)) return frozenShotAspect!.Trim();
        // Not pinned (hand-written batch JSON) — still hand an explicit value downstream.
        return "9:16";
    }

    /// <summary>
    /// Explicit aspect from an image's own dimensions
    /// (<see cref="ImageAspect.ResolveFromImage"/>). Returns null when the file gives no
    /// readable ratio.
    /// </summary>
    public static string? FromReference(string? referencePath, Action<string>? log = null, string label = "摄影参考")
    {
        // The log line says an explicit user aspect takes precedence, but this method only reports
        // what the image implies. Applying that precedence is the caller's job.
        string? resolved = ImageAspect.ResolveFromImage(referencePath);
        if (resolved is not null)
        {
            log?.Invoke($"画幅参考：{label} {Path.GetFileName(referencePath)} ⇒ {resolved}" +
                $"（支持 {string.Join(" / ", ImageAspect.Supported)}，按比例就近取；" +
                "用户显式指定画幅时以显式值为准）。");
            return resolved;
        }
        // Null means "no ratio from this file", not an error, so the caller can fall back to
        // ForShot's default.
        log?.Invoke($"画幅参考：{label} {(string.IsNullOrWhiteSpace(referencePath) ? "(未提供)" : Path.GetFileName(referencePath))} " +
            "读不出比例；用户未显式指定时按默认 9:16。");
        return null;
    }
}
