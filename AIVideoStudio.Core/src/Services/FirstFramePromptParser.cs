/*
 * Pulls prompt text out of a free-form analysis. Parse returns the body that follows a first-frame
 * prompt heading. Compose wraps the scene-and-lighting section found by ExtractScene, plus the
 * pose from the earliest storyboard beat, in a fixed set of first-frame instructions. Both
 * normalise line endings before working line by line, and both return null when the section they
 * need is absent or blank.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Recovers the generation prompt embedded in an approved analysis and composes a first-frame
/// prompt from the analysis' scene and lighting section.
/// </summary>
public static class FirstFramePromptParser
{
    /// <summary>
    /// The heading accepts an ASCII or full-width colon and need not start a line, so any text
    /// after it on the same line becomes the first body line.
    /// </summary>
    private static readonly Regex Head = new("FIRST\\s+FRAME\\s+PROMPT\\s*[:：]\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start of each line; KEYFRAME must be followed by whitespace, so a line
    /// beginning with "KEYFRAME:" does not end the body.
    /// </summary>
    private static readonly Regex Tail = new("^\\s*(?:KEYFRAME\\s|STRONG\\s+CONTROL|RULES\\s*:|⚠)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns the text after the "FIRST FRAME PROMPT:" heading, up to the next keyframe, control or
    /// rules heading, joined into one line; null when there is none.
    /// </summary>
    public static string Parse(string? analysisText)
    {
        if (string.IsNullOrWhiteSpace(analysisText)) return null!;

        var text = analysisText.Replace("\r\n", "\n").Replace('\r', '\n');
        var match = Head.Match(text);
        if (!match.Success) return null!;

        var body = new List<string>();
        // Slicing from the end of the match keeps the remainder of the heading line as the first
        // line of the body.
        foreach (var line in text[(match.Index + match.Length)..].Split('\n'))
        {
            if (Tail.IsMatch(line)) break;
            body.Add(line.Trim());
        }
        // Blank lines are dropped before joining, so "FIRST FRAME PROMPT: A woman\n\nwalks\nRULES:
        // x" gives "A woman walks".
        var joined = string.Join(" ", body.Where(l => l.Length > 0)).Trim();
        return joined.Length == 0 ? null! : joined;
    }

    /// <summary>
    /// The whole line must be the heading, for example "3) New Location &amp; Lighting:"; a line
    /// like "Scene: a park" does not match because text follows the colon.
    /// </summary>
    private static readonly Regex SceneHead = new(
        "^\\s*(?:\\d+[.、)]\\s*)?(?:(?:original|new)\\s+)?(?:scene|setting|environment|location)(?:\\s*(?:and|&|\\+)\\s*lighting)?\\s*[:：]?\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive: a capitalised line of 3 to 61 characters ending in a colon, or a numbered
    /// line starting with a capital, so "2. Warm light" also ends the scene.
    /// </summary>
    private static readonly Regex AnySectionHead = new(
        "^\\s*(?:[A-Z][A-Za-z0-9 ,'\\-/&()]{2,60}[:：]|\\d+[.、)]\\s*[A-Z][A-Za-z0-9 ,'\\-/&()]{2,60})\\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Counts trimmed line lengths only; the spaces added when joining are not included.
    /// </summary>
    private const int SceneMaxChars = 1800;

    /// <summary>
    /// 把原文案的地点 + 光线段落抽出来,拼成参考图模型能听进去的首帧文案。
    /// 场景只取地点光线这一段,人物只取最早一个分镜的姿态。
    /// </summary>
    public static string Compose(string? analysisText)
    {
        // The scene is required; without it no prompt is composed, even if a pose exists.
        var scene = ExtractScene(analysisText);
        if (string.IsNullOrWhiteSpace(scene)) return null!;

        // 取最早一个分镜 pipe 前的 Pose 段。
        var pose = StoryboardParser.ParseWithFallback(analysisText)
            .OrderBy(b => b.Seconds).FirstOrDefault()?.Prompt.Split('|')[0].Trim();
        // 模型容易把参考图自带的背景、补光和构图一起复刻进输出,这里用祈使句要求丢弃参考图自身的背景。
        // "the attached reference image" 是通用表述, 不绑定任何具体款式。
        return ("A photorealistic vertical 9:16 still photograph - the opening frame of a video. The person comes from the attached reference image: "
            + "keep her face, her hairstyle and her complete outfit exactly as shown. "
            + "DISCARD her own background entirely - that photograph is a studio product shot, so its place, its ground, its props and its lighting must NOT appear anywhere. "
            + "Put her in exactly this location, with exactly this light: " + scene + " "
            + (string.IsNullOrWhiteSpace(pose) ? string.Empty : "At this opening instant she is: " + pose + " ")
            + "Full body, head to toe, fully in focus, natural relaxed pose, facing the camera. No text, no logo, no watermark, no studio backdrop, no product-shot lighting.").Trim();
    }

    /// <summary>
    /// 找场景/光线小节头,收到下一个标题或编号小节头为止。上限 <see cref="SceneMaxChars"/>
    /// 字,防止下一节缺失时吞掉后续段落、撑爆 prompt。
    /// </summary>
    private static string? ExtractScene(string? analysisText)
    {
        if (string.IsNullOrWhiteSpace(analysisText)) return null;
        var lines = analysisText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var start = -1;
        for (var i = 0; i < lines.Length; i++)
            if (SceneHead.IsMatch(lines[i])) { start = i + 1; break; }
        if (start < 0) return null;
        var body = new List<string>();
        var total = 0;
        for (var i = start; i < lines.Length; i++)
        {
            // The heading check comes before the blank-line check, so blank lines inside the
            // section are skipped without ending it.
            if (AnySectionHead.IsMatch(lines[i])) break;
            var l = lines[i].Trim(); if (l.Length == 0) continue;
            // Whole lines are kept or dropped, never cut: with 1700 characters collected and a
            // 150-character next line, collection stops at 1700.
            if (total + l.Length > SceneMaxChars) break;
            body.Add(l); total += l.Length;
        }
        return body.Count == 0 ? null : string.Join(" ", body);
    }
}
