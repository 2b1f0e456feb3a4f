/*
 * Tracks a multi-segment long-video generation session against the window's job list and writes
 * each segment's finished output onto its plan entry. Once every job has ended successfully, it
 * stitches the clips into one video and adds audio taken from the reference video.
 * UpdateLongVideoGeneration is the repeated check: it maps job records to plan entries, updates
 * segment rows only for the session currently shown, and then either waits, fails, or starts
 * AssembleLongVideoAsync. The session's Completed and Assembling flags stop later checks from
 * starting assembly a second time. Three small builders at the end create the bordered panels used
 * for the stage, fee and action bars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private void UpdateLongVideoGeneration(LongVideoGenerationSession session)
    {
        // Once a session has finished or assembly has started, later checks do nothing, so
        // assembly can begin at most once per session.
        if (session.Completed || session.Assembling)
        {
            return;
        }

        // Plan outputs are filled in for every session, including background ones, but segment
        // rows and status text change only when this session is the one bound to the window and
        // matches the project shown.
        var current = ReferenceEquals(longVideoSession, session) && SessionMatchesProject(session, longVideo);
        var ui = longVideo;
        // Collects every job that has a record in vm.Jobs, whatever its status; its count is later
        // compared with session.Jobs.Count to confirm that all jobs are known.
        var finished = new List<JobRecord>();
        foreach (var job in session.Jobs.OrderBy(item => item.Index))
        {
            var record = vm.Jobs.FirstOrDefault(item => item.Record.Id == job.JobId)?.Record;
            // A job with no record is skipped, which keeps finished.Count below session.Jobs.Count
            // and makes the method return early further down.
            if (record is null)
            {
                continue;
            }

            finished.Add(record);
            var plan = session.Plan.FirstOrDefault(item => item.Index == job.Index);
            if (plan is not null)
            {
                plan.JobId = record.Id;
                // OutputPath is set only when the file really exists, so a succeeded job whose
                // file is gone leaves the plan entry pending.
                if (record.Status == JobStatus.Succeeded &&
                    !string.IsNullOrWhiteSpace(record.OutputVideoPath) && File.Exists(record.OutputVideoPath))
                {
                    plan.OutputPath = record.OutputVideoPath;
                }
            }

            if (!current)
            {
                continue;
            }

            // Any status not listed here falls through to the default waiting label.
            var status = record.Status switch
            {
                JobStatus.Succeeded => "完成",
                JobStatus.Failed => "失败",
                JobStatus.Cancelled => "已取消",
                JobStatus.Running => "生成中",
                JobStatus.Queued => "排队中",
                JobStatus.Uploading => "上传中",
                JobStatus.Analyzing => "分析中",
                _ => "等待"
            };
            if (record.Status == JobStatus.Succeeded && File.Exists(record.OutputVideoPath))
            {
                ui.SetGeneratedOutput(job.Index, record.Id, record.OutputVideoPath, "完成");
            }
            else if (record.Status is JobStatus.Failed or JobStatus.Cancelled)
            {
                ui.MarkSegmentFailed(job.Index, status);
            }
            else
            {
                ui.SetSegmentStatus(job.Index, status);
            }
        }

        // This second pass recovers outputs for plan entries that still have no file on disk. It
        // first tries the stored JobId. Otherwise it takes the newest succeeded job from the same
        // analysis directory whose title matches the segment's index (three digits, so Index 7
        // gives 007) and look.
        foreach (var plan in session.Plan)
        {
            if (!string.IsNullOrWhiteSpace(plan.OutputPath) && File.Exists(plan.OutputPath))
            {
                continue;
            }

            var stored = !string.IsNullOrWhiteSpace(plan.JobId)
                ? vm.Jobs.FirstOrDefault(item => item.Record.Id == plan.JobId)?.Record
                : null;
            var record = stored is { Status: JobStatus.Succeeded, OutputVideoPath: { } storedPath } && File.Exists(storedPath)
                ? stored
                : vm.Jobs
                    .Where(item => LongVideoAnalysisStore.JobBelongsToAnalysis(item.Record, session.AnalysisDirectory))
                    .Where(item => string.Equals(item.Record.Title, $"长视频 {plan.Index:000} · {plan.Look}",
                        StringComparison.Ordinal))
                    .Where(item => item.Record.Status == JobStatus.Succeeded)
                    .OrderByDescending(item => item.Record.CompletedAt ?? item.Record.CreatedAt)
                    .Select(item => item.Record)
                    .FirstOrDefault();
            // The fallback query does not check the file, so both candidates are checked here
            // before OutputPath is set.
            if (record is not null && record.Status == JobStatus.Succeeded &&
                !string.IsNullOrWhiteSpace(record.OutputVideoPath) && File.Exists(record.OutputVideoPath))
            {
                plan.OutputPath = record.OutputVideoPath;
            }
        }

        if (current)
        {
            ui.SaveGenerationState();
        }

        // The refresh is posted to the UI thread even for non-current sessions.
        Dispatcher.UIThread.Post(RefreshLongVideoUi);

        // Keeps waiting until every job in the session has a record.
        if (finished.Count < session.Jobs.Count)
        {
            return;
        }

        var succeeded = finished.Count(record => record.Status == JobStatus.Succeeded);
        var failed = finished.Count(record => record.Status is JobStatus.Failed or JobStatus.Cancelled);
        // Any job that is still queued, uploading, analyzing or running keeps the session waiting.
        // Example: with 5 jobs, 3 succeeded and 1 failed gives 4 < 5, so it shows 3/5 and returns.
        if (succeeded + failed < finished.Count)
        {
            if (current)
            {
                ui.SetGenerationStatus($"生成中：{succeeded}/{finished.Count} 段完成…");
            }

            return;
        }

        // From here every job has ended, so the polling timer is stopped.
        session.Timer?.Stop();
        // One failed or cancelled segment ends the session without assembly, and the guard above
        // prevents any further checks.
        if (failed > 0)
        {
            session.Completed = true;
            if (current)
            {
                ui.FailGeneration($"有 {failed} 段生成失败，未拼接。");
                _ = ShowLongVideoMessageAsync("长视频生成未完成",
                    $"有 {failed} 段生成失败。已成功的分段仍在任务历史里，可逐段检查后重试。");
            }

            return;
        }

        // Even when all jobs succeeded, a plan entry can still have no existing output file, and
        // assembly needs all of them.
        var pending = session.Plan.Count(item =>
            string.IsNullOrWhiteSpace(item.OutputPath) || !File.Exists(item.OutputPath));
        if (pending > 0)
        {
            session.Completed = true;
            if (current)
            {
                ui.FailGeneration($"还有 {pending} 段未生成，补齐后会自动拼接。");
            }

            return;
        }

        // Assembling is set before the call starts, so timer ticks that arrive during assembly hit
        // the guard; the task is not awaited and handles its own errors.
        session.Assembling = true;
        _ = AssembleLongVideoAsync(session, current);
    }

    /// <summary>
    /// Extracts the reference audio as 48 kHz stereo 16-bit PCM WAV. With no ranges it takes the
    /// whole track; otherwise it cuts each range and concatenates the pieces in order. It returns
    /// null on any failure, including missing ffmpeg or an exception, and the caller then keeps the
    /// video silent.
    /// </summary>
    private async Task<string?> ExtractLongVideoReferenceAudioAsync(
        string reference,
        string directory,
        IReadOnlyList<(double Start, double End)>? ranges = null)
    {
        try
        {
            var ffmpeg = BundledFfmpeg.Locate(null, "ffmpeg.exe");
            if (ffmpeg is null)
            {
                return null;
            }

            var folder = string.IsNullOrWhiteSpace(directory) ? Path.GetTempPath() : directory;
            var useRanges = ranges is { Count: > 0 };
            // The suffix is the first 12 lowercase hex characters of the SHA-256 of the ranges,
            // each written with up to three decimals and joined by semicolons (for example
            // 0-5.5;6-10). Different range sets get different file names, and the same set reuses
            // its name, which -y overwrites.
            var suffix = useRanges
                ? "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(string.Join(";", ranges!.Select(range =>
                        $"{range.Start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}-" +
                        $"{range.End.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}")))))
                    .ToLowerInvariant()[..12]
                : string.Empty;
            var target = Path.Combine(folder, "reference-audio" + suffix + ".wav");
            if (!useRanges)
            {
                var extract = await BundledFfmpeg.RunAsync(ffmpeg, [
                    "-y", "-hide_banner", "-loglevel", "error",
                    "-i", reference,
                    "-vn", "-ac", "2", "-ar", "48000", "-c:a", "pcm_s16le",
                    target
                ], CancellationToken.None);
                return extract.Started && extract.ExitCode == 0 && File.Exists(target) ? target : null;
            }

            var list = new StringBuilder();
            for (var index = 0; index < ranges!.Count; index++)
            {
                var (start, end) = ranges[index];
                // Duration has a floor of 0.05 s, so a zero or reversed range still passes a
                // positive -t to ffmpeg.
                var duration = Math.Max(0.05, end - start);
                var part = Path.Combine(folder, $"reference-audio-part-{index:00}{suffix}.wav");
                var extract = await BundledFfmpeg.RunAsync(ffmpeg, [
                    "-y", "-hide_banner", "-loglevel", "error",
                    "-ss", start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    "-t", duration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    "-i", reference,
                    "-vn", "-ac", "2", "-ar", "48000", "-c:a", "pcm_s16le",
                    part
                ], CancellationToken.None);
                // If any one part fails, the whole extraction returns null instead of producing
                // audio with a gap.
                if (!extract.Started || extract.ExitCode != 0 || !File.Exists(part))
                {
                    return null;
                }

                // This is a concat demuxer list entry. A single quote in the path is written as
                // close quote, escaped quote, reopen quote, and -safe 0 below allows these
                // absolute paths.
                list.AppendLine($"file '{part.Replace("'", "'\\''")}'");
            }

            var listPath = Path.Combine(folder, "reference-audio-parts" + suffix + ".txt");
            await File.WriteAllTextAsync(listPath, list.ToString());
            var concat = await BundledFfmpeg.RunAsync(ffmpeg, [
                "-y", "-hide_banner", "-loglevel", "error",
                "-f", "concat", "-safe", "0", "-i", listPath,
                "-vn", "-ac", "2", "-ar", "48000", "-c:a", "pcm_s16le",
                target
            ], CancellationToken.None);
            return concat.Started && concat.ExitCode == 0 && File.Exists(target) ? target : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every failure is raised as an exception and caught at the bottom, which marks the session
    /// Completed either way; the finally block always posts a UI refresh.
    /// </summary>
    private async Task AssembleLongVideoAsync(LongVideoGenerationSession session, bool current)
    {
        try
        {
            if (current)
            {
                longVideo.SetGenerationStatus("全部分段完成，正在拼接…");
            }

            var ordered = session.Plan.OrderBy(item => item.Index).ToList();
            if (ordered.Count == 0)
            {
                throw new InvalidOperationException("没有可拼接的分段。");
            }

            // Checks every segment file again before any ffmpeg work starts.
            foreach (var plan in ordered)
            {
                if (string.IsNullOrWhiteSpace(plan.OutputPath) || !File.Exists(plan.OutputPath))
                {
                    throw new InvalidOperationException($"第 {plan.Index:000} 段没有本地成片。");
                }
            }

            var ffmpeg = BundledFfmpeg.Locate(null, "ffmpeg.exe") ??
                         throw new InvalidOperationException("客户端缺少随包 ffmpeg，无法拼接长视频。");
            // Each attempt gets its own timestamped work folder inside the session directory.
            var work = Path.Combine(session.Directory,
                "assemble-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(work);

            var reference = MediaProbe.Probe(session.ReferenceVideoPath);
            // Width and height are rounded down to even values with a minimum of 2, because
            // yuv420p needs even dimensions; for example 1081 becomes 1080.
            var width = Math.Max(2, reference.Width / 2 * 2);
            var height = Math.Max(2, reference.Height / 2 * 2);
            var normalized = new List<string>();
            var concatList = new StringBuilder();

            foreach (var plan in ordered)
            {
                var destination = Path.Combine(work, $"clip-{plan.Index:000}.mp4");
                var args = new List<string>
                {
                    "-y", "-hide_banner", "-loglevel", "error"
                };
                // The clip runs from start to EditEndSeconds only when that end is more than 0.1 s
                // after start; otherwise it runs to the end of the file. Example: start 1.2 and
                // end 6 give -ss 1.2 -t 4.8.
                var start = Math.Max(0, plan.EditStartSeconds);
                var hasEnd = plan.EditEndSeconds > start + 0.1;
                var duration = hasEnd ? plan.EditEndSeconds - start : 0;
                if (start > 0.01)
                {
                    args.AddRange(["-ss", start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)]);
                }

                args.AddRange(["-i", plan.OutputPath]);
                if (hasEnd)
                {
                    args.AddRange(["-t", duration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)]);
                }

                // Every clip is scaled to fit the reference frame, padded to centre it, set to 30
                // fps with square pixels, and stripped of audio. Matching parameters let the
                // concat step below use stream copy; -allow_sw is added only on macOS.
                args.AddRange([
                    "-vf", $"scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,fps=30,setsar=1",
                    "-an", "-c:v", FfmpegPlatformEncoder.Video, .. FfmpegPlatformEncoder.IsMacOS ? ["-allow_sw", "1"] : Array.Empty<string>(), "-b:v", "8M", "-pix_fmt", "yuv420p",
                    "-movflags", "+faststart",
                    destination
                ]);
                var run = await BundledFfmpeg.RunAsync(ffmpeg, args, CancellationToken.None);
                if (!run.Started || run.ExitCode != 0 || !File.Exists(destination))
                {
                    throw new InvalidOperationException($"第 {plan.Index:000} 段规范化为拼接格式失败：{TrimFfmpeg(run.Output)}");
                }

                normalized.Add(destination);
                concatList.AppendLine($"file '{destination.Replace("'", "'\\''")}'");
            }

            var concatPath = Path.Combine(work, "clips.txt");
            await File.WriteAllTextAsync(concatPath, concatList.ToString());
            var silentVideo = Path.Combine(work, "video-only.mp4");
            // The clips are joined by stream copy without re-encoding, which relies on the
            // normalization above.
            var concat = await BundledFfmpeg.RunAsync(ffmpeg, [
                "-y", "-hide_banner", "-loglevel", "error",
                "-f", "concat", "-safe", "0",
                "-i", concatPath,
                "-c", "copy", "-movflags", "+faststart",
                silentVideo
            ], CancellationToken.None);
            if (!concat.Started || concat.ExitCode != 0 || !File.Exists(silentVideo))
            {
                throw new InvalidOperationException("分段视频拼接失败：" + TrimFfmpeg(concat.Output));
            }

            // If the first plan starts at 0 and each plan starts within 0.05 s of the previous
            // end, the whole reference track is extracted in one pass. Otherwise each plan's
            // Start–End range is clamped at 0, and ranges of 0.05 s or less are dropped. Example:
            // 0–5 and 5–10 count as contiguous, while 0–5 and 7–10 give two ranges.
            var referenceAudio = ordered.Count > 0 && Math.Abs(ordered[0].Start) < 0.01 &&
                                 ordered.Zip(ordered.Skip(1)).All(pair => Math.Abs(pair.First.End - pair.Second.Start) < 0.05)
                ? await ExtractLongVideoReferenceAudioAsync(session.ReferenceVideoPath, session.Directory)
                : await ExtractLongVideoReferenceAudioAsync(
                    session.ReferenceVideoPath,
                    session.Directory,
                    ordered
                        .Select(plan => (Math.Max(0, plan.Start), Math.Max(0, plan.End)))
                        .Where(range => range.Item2 - range.Item1 > 0.05)
                        .ToList());
            var source = referenceAudio;
            var outputDir = Path.Combine(AIVideoStudio.App.Services.ResolveOutputDirectory(), "长视频");
            Directory.CreateDirectory(outputDir);
            var final = Path.Combine(outputDir, $"长视频-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
            // If a file with the same name, timestamped to the second, already exists,
            // milliseconds are added to the name.
            if (File.Exists(final))
            {
                final = Path.Combine(outputDir, $"长视频-{DateTime.Now:yyyyMMdd-HHmmss-fff}.mp4");
            }

            // Without usable audio, the silent video itself becomes the final file.
            if (!string.IsNullOrWhiteSpace(source) && File.Exists(source))
            {
                // The video stream is copied, the audio is encoded as AAC 192k, and -shortest cuts
                // the output to the shorter of the two streams.
                var mux = await BundledFfmpeg.RunAsync(ffmpeg, [
                    "-y", "-hide_banner", "-loglevel", "error",
                    "-i", silentVideo,
                    "-i", source,
                    "-map", "0:v:0", "-map", "1:a:0",
                    "-c:v", "copy", "-c:a", "aac", "-b:a", "192k",
                    "-shortest", "-movflags", "+faststart",
                    final
                ], CancellationToken.None);
                if (!mux.Started || mux.ExitCode != 0 || !File.Exists(final))
                {
                    throw new InvalidOperationException("长视频音轨合成失败：" + TrimFfmpeg(mux.Output));
                }
            }
            else
            {
                File.Copy(silentVideo, final, true);
            }

            // Saving the final path to the stored generation state is best effort; an error here
            // is swallowed so a finished video is not reported as a failure.
            try
            {
                var durable = LongVideoGenerationStore.Load(session.AnalysisDirectory);
                durable.FinalOutputPath = final;
                LongVideoGenerationStore.Save(session.AnalysisDirectory, durable);
            }
            catch
            {
            }
            session.Completed = true;
            if (current)
            {
                longVideo.SetFinalOutput(final);
                longVideo.CompleteGeneration("完成：" + Path.GetFileName(final));
                Dispatcher.UIThread.Post(RefreshLongVideoUi);
            }

            // The status bar and log are updated for background sessions as well, with a different
            // prefix.
            vm.StatusBar = (current ? "长视频已生成：" : "后台长视频已拼接：") + final;
            Logger.Write("长视频拼接完成：" + final);
        }
        catch (Exception ex)
        {
            // A failed assembly also marks the session Completed, so the update guard never starts
            // it again.
            session.Completed = true;
            if (current)
            {
                longVideo.FailGeneration("拼接失败：" + ex.Message);
                await ShowLongVideoMessageAsync("长视频拼接失败", ex.Message);
            }

            Logger.Write("长视频拼接失败：" + ex);
        }
        finally
        {
            Dispatcher.UIThread.Post(RefreshLongVideoUi);
        }
    }

    /// <summary>
    /// Styles the given TextBlock in place (12 pt, one line, ellipsis) and stacks an optional hint
    /// below it; the caller keeps the TextBlock so it can change the text later.
    /// </summary>
    private Border SharedStageBar(string name, TextBlock stage, string? hint = null)
    {
        stage.FontSize = 12; stage.Foreground = Brush.Parse("#B7A6F9"); stage.TextWrapping = TextWrapping.NoWrap; stage.TextTrimming = TextTrimming.CharacterEllipsis;
        var body = new StackPanel { Spacing = 3 }; body.Children.Add(stage);
        if (!string.IsNullOrWhiteSpace(hint)) body.Children.Add(Text(hint, 11, "#ADB4C7"));
        return new Border { Name = name, Background = Brush.Parse("#1D2029"), BorderBrush = Brush.Parse("#343747"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9), Child = body };
    }
    /// <summary>
    /// Summary and detail are stacked in the star column, and total sits in the Auto column on the
    /// right.
    /// </summary>
    private Border SharedFeeSummary(string name, Control summary, Control detail, Control total)
    {
        var body = new StackPanel { Spacing = 2 }; body.Children.Add(summary); body.Children.Add(detail);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 }; grid.Children.Add(body); Grid.SetColumn(total, 1); grid.Children.Add(total);
        return new Border { Name = name, Background = Brush.Parse("#1D2029"), BorderBrush = Brush.Parse("#343747"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9), Child = grid };
    }
    /// <summary>
    /// Wraps the given content in the darker, rounder action-bar border.
    /// </summary>
    private Border SharedActionBar(string name, Control content) => new() { Name = name, Background = Brush.Parse("#24262E"), BorderBrush = Brush.Parse("#3B3D47"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10), Child = content };
}
