/*
 * Creates a generated opening image for single reference-video jobs that replace a complete look,
 * then points the job at that image. Applies checks the job's flags and its joint video analysis
 * JSON. TryApplyAsync reuses a stored image or takes frame 0 of the reference video. It reads the
 * analysis inventory into target items and old items, has FirstFrameGenerator repaint the frame
 * with the outfit photos, and shrinks the result. Apply then adds the opening clause to the
 * analysis prompt and resets the job's execution fields. A missing frame, an empty target list or
 * a failed generation returns false and leaves the job unchanged.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Video;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AIVideoStudio.Core.Services;
public static class FusionOpeningFrame
{
    private const string OpeningClause = " OPENING FRAME — the video starts exactly from @Image1: @Image1 is the approved opening frame and the target complete look; keep its person, pose, scene, light and complete outfit as the first frame, then continue the reference video's action. @Image1's outfit is the only outfit in every frame; the reference's outer layer, lower garment, socks and shoes never return.";

    /// <summary>
    /// Every condition must hold before the JSON is examined. The cheap flag and path checks run
    /// first, so the analysis is parsed only for jobs that pass them.
    /// </summary>
    public static bool Applies(JobRecord job)
    {
        if (job.TaskKind != JobTaskKind.Single || job.GenerationMode != GenerationMode.ReferenceVideo
            || job.PreserveReferenceOutfit || job.SendFirstFrame || !job.SendReferenceVideo)
            return false;
        if (job.IsCompilation || job.IsSelfDirectedVideo || !job.PreserveVideoIdentity
            || string.IsNullOrWhiteSpace(job.VideoPath) || string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson)
            || job.OutfitImagePaths.Count == 0 || !DirectVideoReplication.HasPlan(job))
            return false;
        // The last gate is the analysis itself: the job must describe a full target look that also
        // replaces lower, leg, foot, shoe or outer items.
        return HasCompleteLookReplacement(job.JointVideoAnalysisJson);
    }

    /// <summary>
    /// Returns true only when the job was changed by Apply. Cancellation during generation is
    /// rethrown, not turned into false.
    /// </summary>
    public static async Task<bool> TryApplyAsync(
        JobRecord job, HttpClient http, IBillingGateway billing, IVideoFrameSource frames,
        string workDirectory, Action<string>? log, CancellationToken token)
    {
        if (!Applies(job))
            return false;
        // An opening image from an earlier run that still exists on disk is reused, so the frame
        // is not extracted and the image is not generated again.
        if (!string.IsNullOrWhiteSpace(job.FusionOpeningFramePath) && File.Exists(job.FusionOpeningFramePath))
            return Apply(job, job.FusionOpeningFramePath, log);
        // Generation needs both the billing gateway and a frame source. Without either one, the
        // job stays on its current path.
        if (billing == null || frames == null)
        {
            return false;
        }

        Directory.CreateDirectory(workDirectory);
        var basePath = Path.Combine(workDirectory, "fusion-base");
        // Extracts one frame at 0 seconds into the base path, because the prompt requires the
        // first frame of the video to stay as it is.
        var framePath = (await frames.ExtractAsync(job.VideoPath!, basePath, [0d], token).ConfigureAwait(false))
            .FirstOrDefault();
        // The extraction can return nothing, or a path to a file that was never written. Both
        // cases are treated as a failed extraction.
        if (string.IsNullOrWhiteSpace(framePath) || !File.Exists(framePath))
        {
            log?.Invoke("融合开场图：抽参考视频第 0 帧失败，继续原链路。");
            return false;
        }

        // This call sits outside the try blocks, so an exception while reading the JSON reaches
        // the caller instead of returning false.
        var inventory = ReadInventory(job.JointVideoAnalysisJson!);
        // With no replace or add items, the prompt would name no outfit to put on, so the step is
        // skipped.
        if (inventory.Targets.Count == 0)
            return false;
        // The video frame must come first, because BuildPrompt tells the model that the FIRST
        // attached picture is the scene to keep. Outfit photos that no longer exist are dropped
        // silently.
        var sources = new List<string> { framePath };
        sources.AddRange(job.OutfitImagePaths.Where(File.Exists));
        var output = Path.Combine(workDirectory, "fusion-opening.png");
        var prompt = BuildPrompt(inventory);
        string prepared;
        try
        {
            // The provider, model, 4K resolution and 9:16 ratio are fixed here. The job id suffix
            // gives this request its own name, separate from the job's other generations.
            await new FirstFrameGenerator(http, billing, log)
            {
                Resolution = "4K",
                ProviderId = "aiimage-shot", ModelId = "image-2.5-sunburst",
            }.GenerateAsync(prompt, sources, output, "9:16", job.Id + "-fusion-opening", token)
             .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops. Any other exception only logs and
            // falls back to the existing path.
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke("融合开场图生成失败，继续原链路：" + ex.Message);
            return false;
        }
        // A generator that returns without writing the file counts as a failure.
        if (!File.Exists(output)) return false;

        try
        {
            // Reduces the image to a long edge of 1280 pixels. If that fails for any reason, the
            // full-size output is used instead.
            prepared = ImageCompressor.PrepareForAnalysis(
                output, Path.Combine(workDirectory, "fusion-prepared"), maximumLongEdge: 1280);
        }
        catch
        {
            prepared = output;
        }

        return Apply(job, prepared, log);
    }

    /// <summary>
    /// Makes the changes to the job. The clause is added to generation_prompt inside the stored
    /// JSON and mirrored into Prompt and AuthoredPrompt, so all three hold the same text.
    /// </summary>
    private static bool Apply(JobRecord job, string path, Action<string>? log)
    {
        if (!File.Exists(path))
            return false;
        var root = JsonNode.Parse(job.JointVideoAnalysisJson!)!.AsObject();
        var prompt = root["generation_prompt"]?.GetValue<string>() ?? "";
        // The check for the marker makes repeated calls idempotent: a prompt that already has an
        // opening clause is not extended again.
        if (!prompt.Contains("OPENING FRAME", StringComparison.Ordinal))
            prompt += OpeningClause;
        root["generation_prompt"] = prompt;
        job.JointVideoAnalysisJson = root.ToJsonString();
        job.Prompt = prompt; job.AuthoredPrompt = prompt;
        // Both fields get the same path. ImagePath is the image the clause calls @Image1, and
        // FusionOpeningFramePath is what TryApplyAsync checks on a later call.
        job.ImagePath = path; job.FusionOpeningFramePath = path;
        job.VideoContractVersion = 1;
        job.VideoExecutionContractVersion = 1;
        // Clears the prepared execution state: the flag, media hashes, reference paths, seconds
        // and submitted prompt. This way nothing prepared for the earlier image or prompt stays on
        // the job.
        job.VideoExecutionPrepared = false;
        // Runs after ImagePath and the prompts are set, so the input contract is built from the
        // new values.
        job.VideoExecutionInputContract = ReviewedVideoExecution.InputContract(job);
        job.VideoExecutionMediaHashes = [];
        job.VideoExecutionReferencePaths = [];
        job.VideoExecutionSeconds = 0;
        job.SubmittedPrompt = null;
        // Recomputed from the job's current image paths and video after ImagePath has changed.
        job.JointVideoSourceHashes = JointVideoAnalysis.SourceHashes(job.AllImagePaths, job.VideoPath);
        log?.Invoke("融合开场图已应用：" + Path.GetFileName(path) + "；@Image1 已替换为目标整套 in-scene look。");
        return true;
    }

    /// <summary>
    /// Returns true only if the analysis has a full target look and at least one replace or add
    /// item whose position falls in the lower, leg, foot, shoe or outer area.
    /// </summary>
    private static bool HasCompleteLookReplacement(string analysisJson)
    {
        try
        {
            var root = JsonNode.Parse(analysisJson)?.AsObject();
            // Jobs in the goods product family never qualify.
            if ((root?["product_family"]?.GetValue<string>() ?? "").Equals("goods", StringComparison.OrdinalIgnoreCase))
                return false;
            var inventory = root?["item_inventory"]?.AsArray();
            if (inventory == null) return false;
            var hasTarget = false; var replacesLower = false;
            foreach (var item in inventory)
            {
                if (item?["base_look"]?.GetValue<bool>() == true) hasTarget = true;
                var mode = item?["mode"]?.GetValue<string>() ?? "";
                // Example: an item with mode "replace" and position "Lower Body" is lowercased to
                // "lower body", which contains "lower", so replacesLower becomes true.
                if (mode is "replace" or "add")
                {
                    var position = (item?["position"]?.GetValue<string>() ?? "").ToLowerInvariant();
                    if (position.Contains("lower", StringComparison.Ordinal) || position.Contains("leg", StringComparison.Ordinal)
                        || position.Contains("foot", StringComparison.Ordinal) || position.Contains("shoe", StringComparison.Ordinal)
                        || position.Contains("outer", StringComparison.Ordinal))
                        replacesLower = true;
                }
            }
            // A target can also come from the source intent. A group whose kind contains
            // "complete", or whose position contains "full", counts as one; case is ignored.
            var source = root?["source_intent"]?["source_groups"]?.AsArray();
            if (source != null)
                foreach (var group in source)
                {
                    var kind = group?["kind"]?.GetValue<string>() ?? "";
                    var position = group?["position"]?.GetValue<string>() ?? "";
                    if (kind.Contains("complete", StringComparison.OrdinalIgnoreCase)
                        || position.Contains("full", StringComparison.OrdinalIgnoreCase))
                        hasTarget = true;
                }
            // Example: an item with base_look true but only an upper-body replacement returns
            // false.
            return hasTarget && replacesLower;
        }
        catch (Exception)
        { }
        return false;
    }

    /// <summary>
    /// Targets are the names of the items to put on. OldItems are the reference items the prompt
    /// tells the model to remove.
    /// </summary>
    private sealed record InventoryInfo(IReadOnlyList<string> Targets, IReadOnlyList<string> OldItems);

    /// <summary>
    /// Replace and add items become targets, and each one marks the families of its position as
    /// replaced. Remove items become old items directly. Then every visible item in the look
    /// segments whose family was replaced is added to the old items as well.
    /// </summary>
    private static InventoryInfo ReadInventory(string analysisJson)
    {
        var targets = new List<string>();
        var oldItems = new List<string>();
        var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = JsonNode.Parse(analysisJson)!.AsObject();
        var inventory = root["item_inventory"]?.AsArray();
        if (inventory != null)
            foreach (var item in inventory)
            {
                // The name is read from item_name and falls back to name. Items with a blank name
                // are skipped in every mode.
                var name = item?["item_name"]?.GetValue<string>() ?? item?["name"]?.GetValue<string>() ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                var mode = item?["mode"]?.GetValue<string>() ?? "";
                if (mode is "replace" or "add")
                {
                    targets.Add(name);
                    foreach (var family in ReplacedPositionUnderlayers.FamiliesForPosition(item?["position"]?.GetValue<string>() ?? ""))
                        replaced.Add(family);
                }
                else if (mode == "remove") oldItems.Add(name);
            }
        // A visible item belongs to the reference only if it maps to a family. Names with no
        // family are never added.
        var looks = root["source_intent"]?["look_segments"]?.AsArray();
        if (looks != null)
        {
            foreach (var look in looks)
            {
                var items = look?["visible_items"]?.AsArray();
                if (items == null) continue;
                foreach (var itemNode in items)
                {
                    var item = itemNode?.GetValue<string>() ?? "";
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    var family = ReplacedPositionUnderlayers.FamilyForItemName(item);
                    if (family is null) continue;
                    // A visible item in the "full" family counts as replaced when either "upper
                    // inner" or "lower" was replaced. For example, a one-piece item is removed
                    // when only the lower garment is replaced.
                    if ((family == "full" ? new[] { "upper inner", "lower" } : new[] { family })
                        .Any(replaced.Contains))
                        oldItems.Add(item);
                }
            }
        }
        // Names are de-duplicated without regard to case, so the same item from both sources
        // appears only once in the prompt.
        return new InventoryInfo(targets.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), oldItems.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// The targets and old items are joined with commas into the instructions to replace and to
    /// remove.
    /// </summary>
    private static string BuildPrompt(InventoryInfo info) =>
        "A photorealistic vertical 9:16 still photograph. The FIRST attached picture is a real frame from a video: KEEP EVERYTHING ABOUT IT - the place, street, ground, walls, background, light direction and colour, shadows, camera height, framing, depth of field, grain, contrast and colour grading. KEEP THE SAME PERSON: same face, same hairstyle and hair length/colour/parting, same body, same pose, same position, same scale and same moment. " +
        "Replace ONLY her clothing, legwear and footwear with the complete outfit from the other attached photographs: " + string.Join(", ", info.Targets) + ". Remove the reference's " + string.Join(", ", info.OldItems) + " completely; none of their construction, colour, pleats, waistband, cuffs, sock tops or shoe shape may remain. Keep the supplied outfit's own construction, ribbing, prints, proportions and colours exactly as the other photographs show. Blend her into the photograph's light, focus and grain so it reads as one real photograph. Do not change the scene, background, camera, pose or moment. No text, caption or watermark.";
}
