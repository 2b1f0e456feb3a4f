using System.Diagnostics;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Job 9 (shoot video): a signed-in account with no balance runs a garment-swap video through the
/// program's runner; the job stops at the billing gate, nothing is submitted.
/// </summary>
[Collection("Services hub")]
public class VideoJobBillingGateTests
{
    [Fact]
    public async Task VideoJobStopsAtTheBillingGate()
    {
        var data = Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N"));
        await using var cloud = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        var invite = File.ReadAllLines(Path.Combine(data, "invite-codes.txt"))[0];
        await Services.UpdateAndPersistSettingsAsync(s => s.CloudBaseUrl = cloud.Urls.Single() + "/cloud");
        Assert.True((await Services.RegisterAsync(new AuthRegistrationRequest("video@example.com", "secret-1", "视频", invite))).Success);

        var folder = Directory.CreateTempSubdirectory("aivideo-video-").FullName;
        var garment = Path.Combine(folder, "garment.png");
        using (var bitmap = new SKBitmap(480, 720)) using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(120, 160, 240, 360, new SKPaint { Color = SKColors.IndianRed });
            using var file = File.Create(garment);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 90);
        }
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
