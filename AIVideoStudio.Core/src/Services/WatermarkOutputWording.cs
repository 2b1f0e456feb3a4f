/*
 * Rewrites known "remove watermarks/subtitles" instructions in a prompt, in English or Chinese,
 * into statements that the generated image or video must not contain them. It then passes the
 * result to FinalGenerationPrompt.Apply with the output rule appended. Text without any of these
 * phrases goes to Apply unchanged.
 */
namespace AIVideoStudio.Core.Services;

public static class WatermarkOutputWording
{
    public static string ForNewTask(string text)
    {
        // Each replacement is ordinal and case-sensitive, so only these exact phrasings change.
        // Several end in "No", so the rest of the original sentence follows that word.
        var value = text.Replace("Remove image watermarks.", "The generated image must not contain watermarks, overlaid text or subtitles.", StringComparison.Ordinal)
            .Replace("Remove all burned-in or overlaid subtitles/captions, watermarks,", "The generated video must not contain watermarks, overlaid text or subtitles/captions. No", StringComparison.Ordinal)
            .Replace("Remove burned-in or overlaid subtitles/captions, titles, watermarks,", "The generated video must not contain watermarks, overlaid text, subtitles/captions or titles. No", StringComparison.Ordinal)
            .Replace("Remove burned-in subtitles/captions, watermarks,", "The generated video must not contain watermarks, overlaid text or subtitles/captions. No", StringComparison.Ordinal)
            .Replace("Remove existing watermarks, subtitles/captions", "The generated video must not contain watermarks, overlaid text or subtitles/captions. No subtitles/captions", StringComparison.Ordinal)
            .Replace("首帧至末帧移除参考视频和图片中已有的叠加字幕、标题、水印、", "生成的视频不允许有水印、叠加文字或字幕；首帧至末帧不允许有标题、", StringComparison.Ordinal);
        // value != text means at least one phrase was rewritten. The product-preservation line is
        // then appended once, unless the prompt already mentions embroidery in English (any case)
        // or Chinese.
        if (value != text && !value.Contains("embroidery", StringComparison.OrdinalIgnoreCase) && !value.Contains("刺绣", StringComparison.Ordinal))
        {
            value += "\nPreserve genuine product logos, prints and embroidery from the assigned product sources.";
        }
        return FinalGenerationPrompt.Apply(value, appendOutputRule: true);
    }
}
