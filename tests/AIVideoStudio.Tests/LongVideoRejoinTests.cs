/*
 * Three long-video tests. The first uses ffmpeg to make real clips, loads a two-segment plan and
 * its outputs into a workspace view model, and awaits the window's rejoin. The second checks that
 * a same-look merge that cannot finish changes no segment. The third checks that a segment record
 * whose account check throws is never handed to the composer's submit callback and ends up failed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Long video, re-join segments: the window's own RebuildLongVideoFinalAsync joins two
/// local segment outputs of an analysed plan with ffmpeg into one film about their summed length.
/// The window is made without its constructor (no display), holding only its long-video page
/// state and main view model, and the method is reached by reflection since it is private.
/// </summary>
[Collection("Services hub")]
public class LongVideoRejoinTests
{
    [Fact]
    public async Task RejoinJoinsTheSegmentOutputsIntoOneFilm()
    {
        // As the README runs the program: the override points at this machine's ffmpeg.
        Environment.SetEnvironmentVariable(BundledFfmpeg.PathOverrideVariable,
            Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(dir => Path.Combine(dir, "ffmpeg")).First(File.Exists));
        // The program's ffmpeg override is set to the first ffmpeg found on PATH, so this test
        // needs ffmpeg installed.
        var folder = Directory.CreateTempSubdirectory("aivideo-long-").FullName;
        // Renders a 320x240, 24 fps test pattern of the given length into the temp folder and
        // waits for ffmpeg to exit; with audio set it also muxes an AAC sine tone of the same
        // length.
        string Clip(string name, string seconds, bool audio = false)
        {
            var path = Path.Combine(folder, name);
            string[] input = ["-f", "lavfi", "-i", $"testsrc=size=320x240:rate=24:duration={seconds}"];
            string[] sound = audio ? ["-f", "lavfi", "-i", $"sine=duration={seconds}", "-c:a", "aac"] : [];
            using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", .. input, .. sound, "-pix_fmt", "yuv420p", path])!;
            ffmpeg.WaitForExit();
            return path;
        }
        var project = new LongVideoWorkspaceViewModel();
        project.SetReferenceVideo(Clip("reference.mp4", "4", audio: true));
        // The plan splits the 4 s reference into 0–2 s and 2–4 s, with a different look for each
        // segment.
        project.ApplyPlan(new LongVideoIntentPlan
        {
            Segments = [new() { Index = 0, Start = 0, End = 2, Look = "look-1" }, new() { Index = 1, Start = 2, End = 4, Look = "look-2" }]
        }, analysisDirectory: Path.Combine(folder, "analysis"));
        // Both outputs last 2 s, so the joined film should be about 2 + 2 = 4 s.
        project.SetGeneratedOutput(0, "job-a", Clip("a.mp4", "2"), "完成");
        project.SetGeneratedOutput(1, "job-b", Clip("b.mp4", "2"), "完成");
        var window = (MainWindow)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));
        var fields = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(MainWindow).GetField("longVideo", fields)!.SetValue(window, project);
        // The view model is uninitialized; only the field being set is needed here.
        typeof(MainWindow).GetField("vm", fields)!.SetValue(window,
            RuntimeHelpers.GetUninitializedObject(typeof(AIVideoStudio.App.ViewModels.MainViewModel)));

        // Invoke returns the method's Task, and awaiting it makes any failure inside the rejoin
        // fail the test.
        await (Task)typeof(MainWindow).GetMethod("RebuildLongVideoFinalAsync", fields)!.Invoke(window, null)!;

        // GenerationStatus is passed as the assert message, so a failed join shows its status
        // text.
        Assert.True(project.HasFinalOutput, project.GenerationStatus);
        // The range 3.7–4.3 s allows 0.3 s either side of the summed 4 s.
        Assert.InRange(MediaProbe.Probe(project.FinalOutputPath!).DurationSeconds, 3.7, 4.3);
    }

    [Fact]
    public void FailedSameLookMergeLeavesTheSegmentsAsTheyWere()
    {
        // look-1 folds into 0–10 s, but look-2 would make a 16 s segment, so the whole merge fails.
        var project = new LongVideoWorkspaceViewModel();
        project.ApplyPlan(new LongVideoIntentPlan
        {
            Segments = [new() { Index = 0, Start = 0, End = 5, Look = "look-1" }, new() { Index = 1, Start = 5, End = 10, Look = "look-1" },
                new() { Index = 2, Start = 10, End = 18, Look = "look-2" }, new() { Index = 3, Start = 18, End = 26, Look = "look-2" }]
        });

        // The count stays 4 and segment 0 still ends at 5 rather than 10, so the look-1 fold was
        // not kept either.
        Assert.False(project.MergeSameLookSegments(out _));
        Assert.Equal(4, project.Segments.Count);
        Assert.Equal(5, project.Segments[0].End);
    }

    [Fact]
    public async Task FaceOnlySegmentIsNotSubmittedAfterTheAccountChanged()
    {
        var clip = Path.Combine(Directory.CreateTempSubdirectory("aivideo-long-").FullName, "segment-001.mp4");
        File.WriteAllBytes(clip, [0, 0, 0, 24]);
        var submitted = new List<JobRecord>();
        // The submit callback appends to the list, so the list holds every record the composer
        // submits.
        var composer = new AIVideoStudio.App.ViewModels.ComposerViewModel(submitted.Add);
        var record = new JobRecord
        {
            TaskKind = JobTaskKind.Video, VideoPresentation = VideoPresentationMode.SingleOutfit,
            GenerationMode = GenerationMode.ReferenceVideo, SendSubjectPhotos = true, SendReferenceVideo = true,
            PreserveReferenceOutfit = true, ReplacementScope = VideoReplacementScope.WholeFigure,
            AppearanceImagePath = TestCloud.Garment(SkiaSharp.SKColors.Peru), VideoPath = clip,
        };

        // The last argument is the account check, which throws here; the test expects that
        // exception to come out of the call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => composer.PrepareLongVideoSegmentRecordAsync(record,
            CancellationToken.None, () => throw new InvalidOperationException("账号已切换，请重新开始。")));

        Assert.Empty(submitted);
        Assert.Equal(JobStatus.Failed, record.Status);
    }
}
