using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Job 8 (shoot photo): a signed-in account with no balance submits a model photo through the
/// program's runner (App.Services.Runner); the job stops at the billing gate with the refusal
/// the cloud gave, and no photo is made.
/// </summary>
[Collection("Services hub")]
public class PhotoJobBillingGateTests
{
    [Fact]
    public async Task ModelPhotoStopsAtTheBillingGate()
    {
        var data = Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N"));
        await using var cloud = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        var invite = File.ReadAllLines(Path.Combine(data, "invite-codes.txt"))[0];
        await Services.UpdateAndPersistSettingsAsync(s => s.CloudBaseUrl = cloud.Urls.Single() + "/cloud");
        var registered = await Services.RegisterAsync(new AuthRegistrationRequest("photo@example.com", "secret-1", "摄影", invite));
        Assert.True(registered.Success, registered.Message);

        var garment = Path.Combine(Path.GetTempPath(), "garment-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new SKBitmap(640, 960)) using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(160, 200, 320, 480, new SKPaint { Color = SKColors.SteelBlue });
            using var file = File.Create(garment);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 90);
        }
        var job = new JobRecord
        {
            Title = "模特照", TaskKind = JobTaskKind.Image, ImagePath = garment, ImageGenerationCount = 1,
            PhotoCaptureMode = PhotoCaptureMode.Person,
        };
        Services.JobList.Add(job);

        var outcome = await Services.Runner.RunAsync(job, CancellationToken.None);

        Assert.False(outcome.Success);
        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.Contains("余额", job.ErrorMessage);
        Assert.Empty(job.ImageOutputPaths);
    }
}
