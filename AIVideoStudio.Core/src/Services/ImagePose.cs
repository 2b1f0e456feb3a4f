/*
 * Records one image pose and renders its descriptive fields as a prompt block with one line per
 * field.
 */
namespace AIVideoStudio.Core.Services;

public sealed record ImagePose(
    string Pose,
    string Framing = "",
    string Camera = "",
    string Gaze = "",
    string Expression = "",
    string Source = "analysis",
    bool Replicate = false,
    string ReplicationDescription = "",
    SameStyleRestyling? Restyling = null,
    RestylingPoseVariant? RestylingMotion = null)
{
    /// <summary>
    /// Pose always becomes the first line, even when blank; each later field is added only if it
    /// holds non-whitespace text, so Pose alone yields a single line with no trailing newline.
    /// </summary>
    public string ToPromptBlock()
    {
        var lines = new List<string> { $"动作 / 姿态：{Pose}" };
        if (!string.IsNullOrWhiteSpace(Framing)) lines.Add($"景别 / 构图：{Framing}");
        if (!string.IsNullOrWhiteSpace(Camera)) lines.Add($"机位 / 角度：{Camera}");
        if (!string.IsNullOrWhiteSpace(Gaze)) lines.Add($"视线 / 目光：{Gaze}");
        if (!string.IsNullOrWhiteSpace(Expression)) lines.Add($"表情 / 情绪：{Expression}");
        return string.Join("\n", lines);
    }
}
