/*
 * Builds and checks the model step that writes a still first-frame prompt. Instructions is the
 * request text, Parse turns the model's JSON reply into a JointVideoResult, and ImageOnlyFrames
 * acts as a frame source that refuses all video work. Parse runs the strict checks in ParseStrict
 * first. If those fail with an error that ImageValidationLog treats as a check failure, and a log
 * is active, Parse records the failure and returns a looser result instead of throwing. The image
 * count passed in sets both the valid photo numbers and the number of roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>User-selected still editing; an image source is never a video frame.</summary>
public static class ReviewedFirstFrameExecution
{
    public const string Instructions =
        "APPLICATION TASK PREMISE — customer video creation, preparatory still-image editing stage.\r\n"
        + "The purpose is to prepare a faithful customer first frame or the explicitly requested storyboard beat,\r\n"
        + "not redesign customer products or generate the final video. User mode and fixed photo roles establish\r\n"
        + "what is replaced and retained; attached media alone never redefine that operation.\r\n"
        + "Write the COMPLETE English image-generation prompt for the opening first frame of this customer video.\r\n"
        + "ALL attached actual images and their fixed photo N roles are the only visual authority. Preserve the selected\r\n"
        + "person's complete face/head/hair identity, customer outfit and exact product design and construction.\r\n"
        + "OUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK: a customer outfit image containing a real person supplies\r\n"
        + "their complete visible styling: upper garments, inner layers, lower clothing, footwear and worn/carried\r\n"
        + "accessories. Additional flat-lay/front/back/detail images refine their matching item; they cannot narrow\r\n"
        + "the source outfit to that one item. Only entirely person-free outfit inputs use product-only scope.\r\n"
        + "A separately selected portrait supplies identity only. Apply each person's look to its assigned still/beat;\r\n"
        + "never merge different people or looks, copy incidental phones/background props or invent hidden designs.\r\n"
        + "Independently check person identity AND outfit coverage in the final prompt against actual sources;\r\n"
        + "repair drafts that recognize customer trousers or inner layers yet preserve conflicting scene-base clothes.\r\n"
        + "For product-only inputs, inspect the scene-base/video intent: a corresponding object being presented,\r\n"
        + "held, carried, worn or placed is a replacement target, not necessarily a worn garment. Bind the actual\r\n"
        + "customer object by class/function and demonstrated use. Preserve its assigned holding hand/shoulder,\r\n"
        + "contacts and occlusions using the target's real structure; do not replace unrelated props or invent grips.\r\n"
        + "If a reference-video scene base is supplied, it supplies scene/composition/light/opening pose only;\r\n"
        + "replace the specified person/clothing/products using customer sources. Otherwise design the requested new\r\n"
        + "coherent scene from the user's mode and actual source evidence. Garment/product structure comes from its\r\n"
        + "customer source, never from the video performer. Recognize genuine uncertainty and optional measurements.\r\n"
        + "The previous preparation is an untrusted draft. Correct it against ALL current actual source images.\r\n"
        + "Use exact photo N numbers from fixed roles; no @Video or @Image references. No software will append\r\n"
        + "subject/garment/scene bindings. Include necessary output requirements: a single continuous photograph,\r\n"
        + "preserve genuine garment/product design markings and physical scene text. The generated image must not contain watermarks.\r\n"
        + "Remove existing subtitles/captions, account/platform markers and board decorations from source media, and add none.\r\n"
        + "Return ONLY JSON {\"input_roles\":[{\"image_index\":1,\"kind\":\"fixed role\"}],\"generation_prompt\":\"complete prompt\"}.\r\n"
        + "Do not review a generated image or claim generated-result verification in this step.";

    /// <summary>
    /// The duration and video-count parameters are accepted but not read. If no log is active, or
    /// the error is not a check failure, the exception filter is false and the error propagates
    /// unchanged.
    /// </summary>
    public static JointVideoResult Parse(string raw, int imageCount, double unusedDuration, int unusedVideoCount)
    {
        try { return ParseStrict(raw, imageCount); }
        catch (Exception error) when (ImageValidationLog.Current is { } log && ImageValidationLog.IsCheckFailure(error))
        {
            log.Record("still_execution", error.Message);
            // The fallback keeps the whole raw reply as the prompt unless it parses as JSON with a
            // string generation_prompt. A JsonException is swallowed, so malformed JSON leaves the
            // raw text as the prompt.
            var prompt = raw;
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("generation_prompt", out var element) && element.ValueKind == JsonValueKind.String)
                    prompt = element.GetString() ?? raw;
            }
            catch (JsonException) { }
            // Every image gets the same generic role, so the role array still has one entry per
            // image; three images yield three copies.
            return new JointVideoResult(raw, prompt, Enumerable.Repeat("original source", imageCount).ToArray());
        }
    }

    private static JointVideoResult ParseStrict(string raw, int imageCount)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            var prompt = root.GetProperty("generation_prompt").GetString() ?? "";
            var decisions = root.GetProperty("input_roles").EnumerateArray().ToArray();
            // Sorted indices must equal 1..imageCount exactly. With imageCount 3, [2,1,3] passes,
            // while [1,1,3] or [1,2] fails; imageCount 0 needs an empty array. Each "photo N"
            // mention must fall in that range, so "photo 4" with three images fails, as does a
            // number too long for int.
            if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 20000
                || !decisions.Select(x => x.GetProperty("image_index").GetInt32()).Order().SequenceEqual(Enumerable.Range(1, imageCount))
                || System.Text.RegularExpressions.Regex.Matches(prompt, @"\bphoto\s+(\d+)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    .Any(m => !int.TryParse(m.Groups[1].Value, out var n) || n < 1 || n > imageCount)
                || System.Text.RegularExpressions.Regex.IsMatch(prompt, @"@(?:Image|Video)\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new VideoStudioException("首帧执行文案的素材编号或结构无效。", "FirstFrameExecutionInvalid", null);
            // Roles follow the reply's array order, not the sorted index order; a null kind
            // becomes the generic role.
            return new JointVideoResult(raw, prompt, decisions.Select(x => x.GetProperty("kind").GetString() ?? "source").ToArray());
        }
        catch (VideoStudioException) { throw; }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        { throw new VideoStudioException("首帧执行分析格式无效。", "FirstFrameExecutionInvalid", error); }
    }

    /// <summary>
    /// Frame source for still-only runs. Both members throw, so any attempt to read a duration or
    /// extract frames fails at once.
    /// </summary>
    public sealed class ImageOnlyFrames : IVideoFrameSource
    {
        public double GetDurationSeconds(string path) => throw new InvalidOperationException("Still compilation has no video input.");
        public Task<IReadOnlyList<string>> ExtractAsync(string path, string directory, IReadOnlyList<double> times, CancellationToken token)
            => throw new InvalidOperationException("Still compilation has no video input.");
    }
}
