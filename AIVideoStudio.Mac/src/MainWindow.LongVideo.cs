/*
 * Turns a reference video into generated long-form output by submitting its selected segments as
 * separate reference-video jobs, then polling those jobs until they finish. Starting a run may
 * reuse the shared longVideoSession or replace it. Up to three segments at a time are then trimmed
 * with the bundled ffmpeg and turned into job records. Each record gets a prompt: a cached
 * analysis, the plan's prompt, or none, in which case the composer analyses the segment. Plan
 * image numbers are remapped to execution positions before the record goes to the composer. After
 * submission, or after a relaunch through ResumeLongVideoWatch, a 3-second DispatcherTimer calls
 * UpdateLongVideoGeneration for the session, and RebuildLongVideoFinalAsync reassembles from
 * segments already rendered locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Submits every selected segment not yet submitted. It quietly returns while a submission is
    /// running or when CanGenerate is false, and reports an empty selection or a missing reference
    /// file. regenerate only changes the dialog title, and skipConfirmation skips the dialog
    /// entirely.
    /// </summary>
    private async Task StartLongVideoGenerationAsync(bool regenerate = false, bool skipConfirmation = false)
    {
        if (longVideo.IsSubmittingSegments) return;
        if (!longVideo.CanGenerate) return;
        var segments = longVideo.Segments.Where(segment => segment.IsSelected && !segment.IsSubmitted).ToList();
        if (segments.Count == 0) { await ShowLongVideoMessageAsync("开始生成", "没有勾选任何分段。"); return; }
        if (string.IsNullOrWhiteSpace(longVideo.ReferenceVideoPath) || !File.Exists(longVideo.ReferenceVideoPath))
        {
            await ShowLongVideoMessageAsync("开始生成", "参考视频不在本机，请重新选择后再生成。");
            return;
        }
        // Sums GenerateSeconds for the dialog, e.g. segments of 4.5 and 6 seconds show "10.5", and
        // "0.#" prints 10.0 as "10".
        var totalReferenceSeconds = segments.Sum(segment => segment.GenerateSeconds);
        if (!skipConfirmation)
        {
            // Counts segments that pass the same test as the plan-prompt branch of
            // ResolveLongVideoSegmentPrompt (unedited and with a plan prompt); all other segments
            // are reported as needing analysis.
            var reusePlanPrompts = segments.Count(segment => !segment.IsPlanEdited && !string.IsNullOrWhiteSpace(segment.PlanPrompt));
            var analyzeCount = segments.Count - reusePlanPrompts;
            var ok = await Confirm(regenerate ? "再次生成这一段" : "开始生成长视频",
                $"将按 {segments.Count} 段提交生成（合计 {totalReferenceSeconds:0.#} 秒）。\n"
                + (reusePlanPrompts > 0 ? $"· {reusePlanPrompts} 段直接使用整片分析给出的提示词，不再分析\n" : "")
                + (analyzeCount > 0 ? $"· {analyzeCount} 段改过分段或缺少整片提示词，提交时会重新分析本段（平台承担，不向客户单独计费）\n" : "")
                + "视频生成按秒计费；全部成功后自动拼接，并保留参考片音轨。是否开始？");
            if (!ok) return;
        }

        // The current session is reused only when it is unfinished, not assembling, and has the
        // same reference video and analysis directory (compared case-insensitively) with a
        // matching plan. Otherwise a new one is made in a timestamped folder under the app root,
        // and its Id and folder name each read the clock separately.
        var session = longVideoSession;
        if (session is null
            || session.Completed
            || session.Assembling
            || !string.Equals(session.ReferenceVideoPath, longVideo.ReferenceVideoPath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(session.AnalysisDirectory, longVideo.AnalysisDirectory ?? "", StringComparison.OrdinalIgnoreCase)
            || !SessionPlanMatchesProject(session, longVideo))
        {
            session = new LongVideoGenerationSession
            {
                Id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture),
                Directory = Path.Combine(AppPaths.RootDirectory, "long-video-render", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)),
                AnalysisDirectory = longVideo.AnalysisDirectory ?? "",
                ReferenceVideoPath = longVideo.ReferenceVideoPath
            };
            // The folder must exist before TrimLongVideoSegmentAsync writes segment clips into it.
            Directory.CreateDirectory(session.Directory);
            // FillSessionPlan only fills an empty plan, so a new session takes a snapshot of the
            // current segments.
            FillSessionPlan(session, longVideo);
            longVideoSession = session;
        }
        // BeginGeneration is called before the outer try so that the finally's
        // EndSegmentSubmission always pairs with it, whatever happens during submission.
        longVideo.BeginGeneration();
        try
        {
            try
            {
                // ffmpeg is located once and shared by all segment tasks; if it is missing, the
                // throw lands in the general catch below.
                var ffmpeg = BundledFfmpeg.Locate()
                    ?? throw new InvalidOperationException("客户端缺少随包 ffmpeg，无法裁切参考视频。");
                // A single 40-minute budget covers preparing all segments together; when it
                // expires, the wait or the ffmpeg runs raise OperationCanceledException.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(40));
                // Segments are prepared concurrently, but at most 3 at a time.
                var gate = new SemaphoreSlim(3);
                // The account token is captured once here; each segment's composer callback
                // compares the current token against it.
                var account = Settings.CloudAccountToken;
                // Task.WhenAll waits for every segment task before rethrowing a failure, so
                // segments that succeeded have already been marked submitted and added to
                // session.Jobs by then.
                await Task.WhenAll(segments
                    .Select(segment => SubmitLongVideoSegmentAsync(session, segment, ffmpeg, account, gate, timeout.Token))
                    .ToList());
                longVideo.SetGenerationStatus($"已提交 {session.Jobs.Count} 段，等待生成…");
                // A reused session that is already polling keeps its existing timer rather than
                // getting a second one.
                if (session.Timer is null) StartLongVideoWatch(session);
            }
            catch (OperationCanceledException)
            {
                longVideo.FailGeneration("分段准备超时或已取消。");
            }
            catch (Exception ex)
            {
                longVideo.FailGeneration("分段提交失败：" + ex.Message);
                Logger.Write("长视频生成提交失败：" + ex);
                await ShowLongVideoMessageAsync("长视频生成失败", ex.Message);
            }
        }
        finally
        {
            // Runs after success, timeout or failure alike, ending the submitting state and
            // refreshing the UI.
            longVideo.EndSegmentSubmission();
            RefreshLongVideoUi();
        }
    }

    /// <summary>
    /// Reassembles the final video from segment outputs already on disk without submitting
    /// anything; every segment must have a generated video.
    /// </summary>
    private async Task RebuildLongVideoFinalAsync()
    {
        if (longVideo.Segments.Count == 0 || longVideo.Segments.Any(segment => !segment.HasGeneratedVideo))
        {
            await ShowLongVideoMessageAsync("重新拼接", "还有分段没有本地成片，不能拼接。");
            return;
        }
        // Returns silently while another assembly is running or when the reference video is
        // missing.
        if (longVideoSession is { Assembling: true }) return;
        if (string.IsNullOrWhiteSpace(longVideo.ReferenceVideoPath) || !File.Exists(longVideo.ReferenceVideoPath)) return;
        // A throwaway session that uses the analysis directory as its working folder and is marked
        // Assembling before being handed to AssembleLongVideoAsync.
        var session = new LongVideoGenerationSession
        {
            Id = "rebuild-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Directory = longVideo.AnalysisDirectory ?? "",
            AnalysisDirectory = longVideo.AnalysisDirectory ?? "",
            ReferenceVideoPath = longVideo.ReferenceVideoPath
        };
        FillSessionPlan(session, longVideo);
        session.Assembling = true;
        await AssembleLongVideoAsync(session, true);
    }

    /// <summary>
    /// Prepares and submits one segment: it trims the clip, builds and imports the record,
    /// registers the job, resolves and remaps the prompt, and lets the composer prepare the record.
    /// The segment is marked submitted only when all of these succeed.
    /// </summary>
    private async Task SubmitLongVideoSegmentAsync(LongVideoGenerationSession session, LongVideoSegmentItem segment,
        string ffmpeg, string? account, SemaphoreSlim gate, CancellationToken token)
    {
        // Waits on the shared gate before any work, so only as many segments prepare at once as
        // the gate allows; a cancelled wait throws before the try and never reaches the Release.
        await gate.WaitAsync(token);
        try
        {
            try
            {
                longVideo.SetSegmentStatus(segment.Index, "准备中");
                // The trimmed clip is written into the session folder and first becomes the
                // record's video before the import.
                var sourceClip = await TrimLongVideoSegmentAsync(ffmpeg, longVideo.ReferenceVideoPath, segment, session.Directory, token);
                var record = CreateLongVideoSegmentRecord(segment);
                record.VideoPath = sourceClip;
                // Only supplied-look images that still exist on disk are passed to the import.
                var lookImages = segment.HasSuppliedLook
                    ? segment.SuppliedImagePaths.Where(File.Exists).ToArray()
                    : Array.Empty<string>();
                // The import returns the imported image paths and video path. The first image
                // becomes the main ImagePath and any others become extras, replacing the look
                // image that CreateLongVideoSegmentRecord set.
                var (importedImages, importedVideo) = AIVideoStudio.App.Services.JobStore.ImportAssets(record, lookImages, sourceClip,
                    null, 15, record.AppearanceImagePath, null, default, null);
                record.VideoPath = importedVideo;
                record.ImagePath = importedImages.FirstOrDefault();
                record.ExtraImagePaths = importedImages.Skip(1).ToList();
                // The scene edit hash is taken from the imported video path, so it matches the
                // file the record now points at.
                if (record.SceneEdit is not null && !string.IsNullOrWhiteSpace(record.VideoPath))
                    record.SceneEdit.VideoHash = VideoSceneEdit.Hash(record.VideoPath);
                // The job is registered before the prompt step, so a segment that fails later in
                // this method still leaves its job in session.Jobs.
                var job = new LongVideoGenerationJob
                {
                    Index = segment.Index,
                    Look = segment.Look,
                    Start = segment.Start,
                    End = segment.End,
                    JobId = record.Id,
                    ClipPath = sourceClip
                };
                // The lock is needed because concurrent segment tasks append to the same shared
                // list.
                lock (session.Jobs)
                    session.Jobs.Add(job);
                // The signature is computed before the composer runs and is stored with any new
                // analysis, so changing the segment later makes that analysis stale.
                var authoredSignature = LongVideoSegmentSignature(segment);
                var (authoredPrompt, hasPrompt) = ResolveLongVideoSegmentPrompt(segment, authoredSignature);
                var inventory = "";
                // Image references in an authored prompt and its inventory follow plan
                // numbering; they are remapped to the record's execution images.
                if (hasPrompt && !string.IsNullOrWhiteSpace(authoredPrompt))
                {
                    var map = PlanToExecutionImageMap(segment, record);
                    authoredPrompt = RemapImageReferences(authoredPrompt, map);
                    inventory = RemapSegmentInventory(segment.PlanInventoryJson, map);
                }
                // A null prompt means the composer will analyse the segment itself; otherwise it
                // only compiles the supplied prompt.
                longVideo.SetSegmentStatus(segment.Index, authoredPrompt == null ? "分析中" : "编译提示词");
                // Aborts rather than submitting under another account when the signed-in cloud
                // account changed since this session began.
                await vm.Composer.PrepareLongVideoSegmentRecordAsync(record, token, () =>
                {
                    if (account != Settings.CloudAccountToken)
                        throw new InvalidOperationException("账号已切换，请重新开始。");
                }, authoredPrompt, inventory);
                // When no prompt was supplied, the composer's result is cached on the segment
                // together with its signature, so a later run can reuse it while the segment is
                // unchanged.
                if (authoredPrompt == null && !string.IsNullOrWhiteSpace(record.AuthoredPrompt))
                {
                    segment.AnalyzedPrompt = record.AuthoredPrompt;
                    segment.AnalyzedSignature = authoredSignature;
                }
                longVideo.MarkSegmentSubmitted(segment.Index, record.Id);
                // Posted to the UI thread because this continuation may run elsewhere.
                Dispatcher.UIThread.Post(RefreshLongVideoUi);
            }
            catch (Exception ex)
            {
                // The status is set before rethrowing so the failure still reaches WhenAll and the
                // caller's catch.
                longVideo.SetSegmentStatus(segment.Index, "失败");
                Logger.Write($"长视频分段 {segment.Index:000} 准备失败：{ex}");
                throw;
            }
        }
        finally
        {
            // Releases the slot taken before the try, letting a waiting segment start.
            gate.Release();
        }
    }

    /// <summary>
    /// Priority order: a cached analysis whose signature matches, then an unedited plan prompt,
    /// then null. The flag is true only for the plan prompt, and the caller remaps image numbers
    /// only then, so a cached analysis passes through unchanged.
    /// </summary>
    private static (string? Prompt, bool ReusedPlanPrompt) ResolveLongVideoSegmentPrompt(
        LongVideoSegmentItem segment,
        string signature)
    {
        // A cached analysis is only reused while its signature still
        // matches the segment.
        if (!string.IsNullOrWhiteSpace(segment.AnalyzedPrompt)
            && string.Equals(segment.AnalyzedSignature, signature, StringComparison.Ordinal))
            return (segment.AnalyzedPrompt, false);
        if (!segment.IsPlanEdited && !string.IsNullOrWhiteSpace(segment.PlanPrompt))
            return (segment.PlanPrompt, true);
        return (null, false);
    }

    /// <summary>
    /// Maps plan image numbers to 1-based positions in the submitted images, with plan number 1
    /// standing for the identity image. Example: with submitted [identity, a.jpg, b.jpg], numbers
    /// [2,3] and paths [b.jpg, a.jpg], the result is {1:1, 2:3, 3:2}. Images that were not found
    /// get no entry.
    /// </summary>
    private Dictionary<int, int> PlanToExecutionImageMap(
        LongVideoSegmentItem segment,
        JobRecord record)
    {
        var submitted = ReviewedVideoExecution.SubmittedImages(record, null).ToList();
        var map = new Dictionary<int, int>();
        if (longVideo.HasIdentity && !string.IsNullOrWhiteSpace(longVideo.IdentityImagePath))
        {
            var identity = submitted.FindIndex(path => SameFullPath(path, longVideo.IdentityImagePath!));
            if (identity >= 0) map[1] = identity + 1;
        }
        var numbers = segment.SuppliedImageNumbers;
        var paths = segment.SuppliedImagePaths;
        // Numbers and paths are paired by position, stopping at the shorter list; a repeated
        // number keeps the last match.
        for (var i = 0; i < numbers.Count && i < paths.Count; i++)
        {
            var execution = submitted.FindIndex(path => SameFullPath(path, paths[i]));
            if (execution >= 0) map[numbers[i]] = execution + 1;
        }
        return map;
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively, falling back to a raw comparison if
    /// GetFullPath throws; a blank path never matches.
    /// </summary>
    private static bool SameFullPath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    // Map every complete image token once; a number that was already
    // remapped is never rewritten again by another entry of the map.
    private static string RemapImageReferences(string text, IReadOnlyDictionary<int, int> map)
    {
        // A single pass over the original text, so a swap map like {2:3, 3:2} cannot chain.
        // Whitespace after "@Image" is accepted but dropped: with {2:3}, "@Image 2" becomes
        // "@Image3", while an unmapped "@Image7" stays as written.
        return Regex.Replace(text, @"@Image\s*(\d+)", match =>
            int.TryParse(match.Groups[1].Value, out var old) && map.TryGetValue(old, out var @new)
                ? "@Image" + @new
                : match.Value);
    }

    /// <summary>
    /// Rewrites the inventory array with mapped image numbers. An object entry survives only with a
    /// non-empty string position and at least one mapped source. mode defaults to "replace", and
    /// sources are deduplicated in order. Example with {2:3}:
    /// [{"position":"top","source_images":[2,9]}] becomes
    /// [{"position":"top","mode":"replace","source_images":[3]}].
    /// </summary>
    private static string RemapSegmentInventory(string json, IReadOnlyDictionary<int, int> map)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return "";
            var entries = new List<object>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var position = item.TryGetProperty("position", out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "" : "";
                var mode = item.TryGetProperty("mode", out value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "replace" : "replace";
                var sources = new List<int>();
                if (item.TryGetProperty("source_images", out value) && value.ValueKind == JsonValueKind.Array)
                    foreach (var source in value.EnumerateArray())
                        if (source.TryGetInt32(out var old) && map.TryGetValue(old, out var @new) && !sources.Contains(@new))
                            sources.Add(@new);
                if (position.Length > 0 && sources.Count > 0) entries.Add(new { position, mode, source_images = sources });
            }
            // Invalid JSON, a non-array root or no surviving entries all yield an empty string.
            return entries.Count == 0 ? "" : JsonSerializer.Serialize(entries);
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// Hashes every input that feeds the segment's prompt into a 64-character lowercase SHA-256 hex
    /// string. The inputs are the look, timing to 3 decimals, the product-only and merged flags,
    /// supplied images, identity and background paths, and accessory-removal choices. Changing any
    /// of them invalidates a cached analysis.
    /// </summary>
    private string LongVideoSegmentSignature(LongVideoSegmentItem segment)
    {
        var raw = new StringBuilder();
        raw.Append(segment.Look).Append('|')
            .Append(segment.Start.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
            .Append(segment.End.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
            .Append(segment.GenerateSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
            .Append(segment.IsProductOnly ? 'p' : 'c').Append(segment.IsMerged ? 'm' : 's').Append('|')
            .Append(string.Join(",", segment.SuppliedImageNumbers)).Append('|')
            .Append(string.Join(";", segment.SuppliedImagePaths)).Append('|')
            .Append(longVideo.IdentityImagePath ?? "").Append('|')
            .Append(longVideo.BackgroundImagePath ?? "").Append('|')
            .Append(string.Join(",", vm.Composer.CaptureVideoAccessoryRemoval())).Append('|')
            .Append(string.Join(",", vm.Composer.CaptureVideoAccessoryRemovalCustom()));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Builds a queued reference-video record with a fresh 32-hex-digit GUID id. The segment's
    /// options shape the outfit and the accessory and background settings.
    /// </summary>
    private JobRecord CreateLongVideoSegmentRecord(LongVideoSegmentItem segment)
    {
        var record = JobRecordFactory.Create(Settings, $"长视频 {segment.Index:000} · {segment.Look}", false);
        record.Id = Guid.NewGuid().ToString("N");
        record.TaskKind = JobTaskKind.Video;
        record.VideoPresentation = VideoPresentationMode.SingleOutfit;
        record.GenerationMode = GenerationMode.ReferenceVideo;
        record.SendFirstFrame = false;
        record.SendKeyframes = false;
        record.SendSubjectPhotos = true;
        record.SendReferenceVideo = true;
        // The outfit counts as a complete look only when the segment is neither product-only nor
        // merged.
        record.OutfitIsCompleteLook = !segment.IsProductOnly && !segment.IsMerged;
        // The reference outfit is kept only when the segment supplies no look of its own.
        record.PreserveReferenceOutfit = !segment.HasSuppliedLook;
        record.PreserveVideoIdentity = false;
        record.OverlayReferenceAudio = true;
        record.ReplacementScope = VideoReplacementScope.WholeFigure;
        record.ImagePath = segment.HasLookImage && File.Exists(segment.LookImagePath) ? segment.LookImagePath : null;
        record.ExtraImagePaths = new List<string>();
        record.AppearanceImagePath = longVideo.IdentityImagePath;
        record.ProductImagePaths = new List<string>();
        // Both durations come from GenerateSeconds, not from End minus Start.
        record.ReferenceSeconds = segment.GenerateSeconds;
        record.VideoExecutionSeconds = segment.GenerateSeconds;
        record.RemovedVideoAccessories = vm.Composer.CaptureVideoAccessoryRemoval().ToList();
        record.RemovedVideoAccessoriesCustom = vm.Composer.CaptureVideoAccessoryRemovalCustom().ToList();
        record.Status = JobStatus.Queued;
        record.CreatedAt = DateTimeOffset.Now;
        record.LongVideoAnalysisDirectory = longVideo.AnalysisDirectory;
        // A background scene edit is added only when the background file exists; its video hash is
        // filled in after import in SubmitLongVideoSegmentAsync.
        if (!string.IsNullOrWhiteSpace(longVideo.BackgroundImagePath) && File.Exists(longVideo.BackgroundImagePath))
            record.SceneEdit = new VideoSceneEdit
            {
                Mode = "background",
                Title = "自定义背景",
                OriginalScene = "the reference video's original scene",
                TargetScene = "the selected background image",
                Adaptation = "Keep the subject's scale, contact shadows, perspective and light direction consistent with the selected background; adapt ground contact naturally without changing the action, camera or framing.",
                BackgroundImagePath = longVideo.BackgroundImagePath,
                BackgroundImageHash = VideoSceneEdit.Hash(longVideo.BackgroundImagePath)
            };
        return record;
    }

    /// <summary>
    /// Cuts the segment into segment-NNN.mp4, with the length floored at 0.2 s and the start at 0.
    /// Example: Start 12.3456 and End 15 give "-ss 12.346" and "-t 2.654".
    /// </summary>
    private static async Task<string> TrimLongVideoSegmentAsync(
        string ffmpeg,
        string source,
        LongVideoSegmentItem segment,
        string directory,
        CancellationToken token)
    {
        var output = Path.Combine(directory, $"segment-{segment.Index:000}.mp4");
        var length = Math.Max(0.2, segment.End - segment.Start);
        var start = Math.Max(0, segment.Start).ToString("0.###", CultureInfo.InvariantCulture);
        var duration = length.ToString("0.###", CultureInfo.InvariantCulture);
        // Re-encode first; fall back to a stream copy when the encoder fails.
        List<string> encodeArgs =
        [
            "-y", "-hide_banner", "-loglevel", "error",
            "-ss", start, "-i", source, "-t", duration,
            "-c:v", FfmpegPlatformEncoder.Video, .. FfmpegPlatformEncoder.IsMacOS ? ["-allow_sw", "1"] : Array.Empty<string>(), "-b:v", "8M", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "128k", output
        ];
        // On macOS the hardware encoder with -allow_sw may fall back to software. Success requires that the
        // process started, exited with 0, and left an output file.
        var rendered = await BundledFfmpeg.RunAsync(ffmpeg, encodeArgs, token);
        // Success requires that the process started, exited with 0 and left an output file;
        // anything else falls through to a stream copy.
        if (rendered.Started && rendered.ExitCode == 0 && File.Exists(output))
            return output;
        // A stream copy with -avoid_negative_ts make_zero so timestamps start at zero; -y
        // overwrites whatever the failed encode left behind.
        var copyArgs = new List<string>
        {
            "-y", "-hide_banner", "-loglevel", "error",
            "-ss", start, "-i", source, "-t", duration,
            "-c", "copy", "-avoid_negative_ts", "make_zero", output
        };
        var copied = await BundledFfmpeg.RunAsync(ffmpeg, copyArgs, token);
        // The error reports the copy's exit code and shortened ffmpeg output.
        if (!copied.Started || copied.ExitCode != 0 || !File.Exists(output))
            throw new InvalidOperationException(
                $"参考视频裁切失败（退出码 {copied.ExitCode}）：{TrimFfmpeg(copied.Output)}");
        return output;
    }

    /// <summary>
    /// Flattens line breaks and keeps at most 240 characters, adding an ellipsis when cut.
    /// </summary>
    private static string TrimFfmpeg(string text)
    {
        var summary = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return summary.Length <= 240 ? summary : summary[..240] + "…";
    }

    /// <summary>
    /// Snapshots the project's segments in index order and does nothing if the plan already has
    /// entries, so a reused session keeps its first plan; null job ids and output paths become
    /// empty strings.
    /// </summary>
    private static void FillSessionPlan(LongVideoGenerationSession session, LongVideoWorkspaceViewModel project)
    {
        if (session.Plan.Count > 0) return;
        foreach (var item in project.Segments.OrderBy(item => item.Index))
            session.Plan.Add(new LongVideoPlanSegment
            {
                Index = item.Index,
                Look = item.Look,
                Start = item.Start,
                End = item.End,
                JobId = item.JobId ?? "",
                OutputPath = item.GeneratedOutputPath ?? "",
                EditStartSeconds = item.EditStartSeconds,
                EditEndSeconds = item.EditEndSeconds
            });
    }

    // After a relaunch, continue watching every submitted segment as one
    // batch.
    private void ResumeLongVideoWatch()
    {
        var submittedSegments = longVideo.Segments
            .Where(segment => segment.IsSubmitted)
            .OrderBy(segment => segment.Index)
            .ToList();
        // An unfinished session already exists, so it is presumably being watched.
        if (longVideoSession is { Completed: false }) return;
        if (submittedSegments.Count == 0) return;
        if (string.IsNullOrWhiteSpace(longVideo.ReferenceVideoPath) || !File.Exists(longVideo.ReferenceVideoPath)) return;
        // When every segment has output and the stored final video still exists, the completed
        // state is restored. If the final video is missing, execution falls through to a new watch
        // session.
        if (longVideo.Segments.Count > 0 && longVideo.Segments.All(segment => segment.HasGeneratedVideo))
        {
            // If the stored final video still exists, restore the completed
            // state instead of watching again.
            var stored = LongVideoGenerationStore.Load(longVideo.AnalysisDirectory);
            if (!string.IsNullOrWhiteSpace(stored.FinalOutputPath) && File.Exists(stored.FinalOutputPath))
            {
                foreach (var item in longVideo.Segments.Where(segment => segment.HasGeneratedVideo))
                { item.Status = "完成"; item.IsSubmitted = true; item.IsSelected = false; }
                longVideo.SetFinalOutput(stored.FinalOutputPath);
                longVideo.CompleteGeneration("完成：" + Path.GetFileName(stored.FinalOutputPath));
                return;
            }
        }
        else
        {
            // When some segments lack output but every submitted one has it, there is nothing to
            // watch.
            if (submittedSegments.All(segment => segment.HasGeneratedVideo)) return;
        }
        // The rebuilt session works in the analysis directory, and its jobs come from each
        // segment's stored job id with no clip path.
        var session = new LongVideoGenerationSession
        {
            Id = "resume-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Directory = longVideo.AnalysisDirectory ?? "",
            AnalysisDirectory = longVideo.AnalysisDirectory ?? "",
            ReferenceVideoPath = longVideo.ReferenceVideoPath
        };
        foreach (var segment in submittedSegments)
            session.Jobs.Add(new LongVideoGenerationJob
            {
                Index = segment.Index,
                Look = segment.Look,
                Start = segment.Start,
                End = segment.End,
                JobId = segment.JobId ?? ""
            });
        FillSessionPlan(session, longVideo);
        longVideoSession = session;
        StartLongVideoWatch(session);
    }

    // Stop polling and forget the in-flight session.
    private void DetachLongVideoWatch()
    {
        // Only the timer stops; the session's jobs are simply dropped.
        longVideoSession?.Timer?.Stop();
        longVideoSession = null;
    }

    /// <summary>
    /// Counts a session as belonging to the project when the analysis store judges their
    /// directories to be the same.
    /// </summary>
    private static bool SessionMatchesProject(LongVideoGenerationSession session, LongVideoWorkspaceViewModel project)
    {
        return LongVideoAnalysisStore.SameAnalysisDirectory(session.AnalysisDirectory, project.AnalysisDirectory);
    }

    // A session's plan only matches the project while every segment keeps
    // its index, timing and look.
    private static bool SessionPlanMatchesProject(LongVideoGenerationSession session, LongVideoWorkspaceViewModel project)
    {
        // Index, timing and look must all agree. Each plan entry needs a segment with the same
        // index, both ends within 0.01 s, and a look equal apart from case; for example, a plan
        // start of 10.000 matches 10.008 but not 10.02.
        if (session.Plan.Count != project.Segments.Count) return false;
        foreach (var plan in session.Plan)
        {
            var item = project.Segments.FirstOrDefault(item => item.Index == plan.Index);
            if (item is null) return false;
            if (Math.Abs(plan.Start - item.Start) > 0.01 || Math.Abs(plan.End - item.End) > 0.01) return false;
            if (!string.Equals(plan.Look, item.Look, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// The timer runs on the UI dispatcher every 3 seconds, and the first update is made
    /// immediately instead of waiting for the first tick.
    /// </summary>
    private void StartLongVideoWatch(LongVideoGenerationSession session)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => UpdateLongVideoGeneration(session);
        session.Timer = timer;
        timer.Start();
        UpdateLongVideoGeneration(session);
    }
}
