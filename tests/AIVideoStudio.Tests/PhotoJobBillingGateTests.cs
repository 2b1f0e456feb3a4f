using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Shoot photo: a signed-in account with no balance submits a model photo through the
/// program's runner (App.Services.Runner); the job stops at the billing gate with the refusal
/// the cloud gave, and no photo is made.
/// </summary>
[Collection("Services hub")]
public class PhotoJobBillingGateTests
{
    [Fact]
    public async Task ModelPhotoStopsAtTheBillingGate()
    {
        await using var cloud = await TestCloud.StartAsync();
        await cloud.SignInThroughServicesAsync("photo@example.com");
        var garment = TestCloud.Garment(SKColors.SteelBlue);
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
