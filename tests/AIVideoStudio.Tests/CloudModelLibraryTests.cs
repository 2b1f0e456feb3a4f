using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Model library: a model uploaded as the model page's upload dialog saves it
/// (CloudModelLibraryClient.SaveAsync, create) is listed with its photo; making an AI model
/// (CloudModelPortraitClient.BeginAsync) stops at the billing gate and leaves no current job.
/// </summary>
public class CloudModelLibraryTests
{
    [Fact]
    public async Task UploadedModelIsListedWithItsPhotoAndAiModelStopsAtTheBillingGate()
    {
        await using var cloud = await TestCloud.StartAsync();
        using var http = new HttpClient();
        var token = await cloud.SignInAsync(http, "models@example.com");
        var photo = TestCloud.Garment(SKColors.IndianRed);
        var library = new CloudModelLibraryClient(http, cloud.BaseUrl, token, Path.Combine(cloud.Data, "cache", "models"));

        await library.SaveAsync("m-1", "小雅", "FEMALE", photo, create: true);

        var model = Assert.Single(await library.ListAsync());
        Assert.Equal(("m-1", "小雅", "FEMALE"), (model.ModelId, model.Name, model.Gender));
        Assert.Equal(await File.ReadAllBytesAsync(photo), await File.ReadAllBytesAsync(await library.PhotoAsync(model)));

        var portraits = new CloudModelPortraitClient(http, cloud.BaseUrl, token, Path.Combine(cloud.Data, "cache", "portraits"));
        var refused = await Assert.ThrowsAsync<VideoStudioException>(() => portraits.BeginAsync(photo, "preserve", true, false));
        Assert.Contains("余额", refused.Message);
        Assert.Null(await portraits.ReadAsync());
    }
}
