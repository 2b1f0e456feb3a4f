using System.Diagnostics;
using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Shoot video: a signed-in account with no balance runs a garment-swap video through the
/// program's runner; the job stops at the billing gate, nothing is submitted.
/// </summary>
[Collection("Services hub")]
public class VideoJobBillingGateTests
{
    [Fact]
    public async Task VideoJobStopsAtTheBillingGate()
    {
        await using var cloud = await TestCloud.StartAsync();
        await cloud.SignInThroughServicesAsync("video@example.com");
        var garment = TestCloud.Garment(SKColors.IndianRed);
        var folder = Directory.CreateTempSubdirectory("aivideo-video-").FullName;
        var video = Path.Combine(folder, "reference.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=480x720:rate=24:duration=3", "-pix_fmt", "yuv420p", video]))
            await ffmpeg!.WaitForExitAsync();
        var job = new JobRecord { Title = "换装视频", TaskKind = JobTaskKind.Video, ImagePath = garment, VideoPath = video };
        Services.JobList.Add(job);

        var outcome = await Services.Runner.RunAsync(job, CancellationToken.None);

        Assert.False(outcome.Success);
        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.Contains("余额", job.ErrorMessage);
        Assert.Null(job.OutputVideoPath);
    }
}
