using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One extra model pass, inside the analysis hold, that rewrites a direct-replication execution
/// prompt into the final authored prompt (JobRecord.AuthoredPrompt). Any failure gives null and
/// the analysed prompt is used as it is.
/// </summary>
public static class VideoPromptAuthor
{
    /// <summary>Authored prompts are written and, when they pass validation, preferred by the runner.</summary>
    public const bool Enabled = true;

    private const string SystemPrompt =
        "You are the prompt author for one video edit. Rewrite the DRAFT EXECUTION PROMPT into the final prompt for the video model, in plain English prose. " +
        "Keep every instruction, constraint, timing and reference of the draft and the analysis: @Video1 stays the edited reference video, and each @ImageN keeps exactly the role listed for it. " +
        "Do not add garments, people, props, text or scene changes that the draft and the analysis do not contain, and do not drop any. " +
        "Return only the prompt text, without headings, lists or commentary.";

    public static async Task<string?> TryComposeAsync(
        HttpClient http,
        VisionModelOptions options,
        string prompt,
        string analysisJson,
        IReadOnlyList<string> imageRoles,
        int imageCount,
        Action<string>? log,
        CancellationToken token,
        VideoPresentationMode? presentation = null)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return null;
        try
        {
            var client = new VisionModelClient(http, log) { ReviewOutput = false };
            var user = "DRAFT EXECUTION PROMPT:\n" + prompt.Trim()
                + "\n\nANALYSIS JSON:\n" + analysisJson
                + "\n\nIMAGE ROLES:\n" + string.Join("\n", imageRoles.Select((role, index) => $"@Image{index + 1}: {role}"))
                + (presentation is null ? "" : "\n\nPRESENTATION: " + presentation);
            var text = (await client.WriteTextPromptAsync(options, SystemPrompt, user, token).ConfigureAwait(false)).Trim();
            // The authored text must still edit @Video1 and may cite only the images supplied.
            var cited = Regex.Matches(text, @"@Image(\d+)").Select(match => int.Parse(match.Groups[1].Value)).ToArray();
            if (text.Length == 0 || !text.Contains("@Video1", StringComparison.Ordinal) || cited.Any(index => index < 1 || index > imageCount))
            {
                log?.Invoke("视频提示词作者：结果引用不完整，改用分析稿。");
                return null;
            }
            return text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke("视频提示词作者失败，改用分析稿：" + ex.Message);
            return null;
        }
    }
}
