using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Model grooming preview, resumed (ModelGroomingPreviewRunner): a job whose cloud task is known
/// takes a fresh authorization to fetch it; when the cloud answers that the task failed, that
/// authorization is the one released, so nothing stays reserved on the account. The stand-in runs
/// with --test-grants to give the account a balance; its relay answers image-task queries with a
/// finished image, so the program's shared client answers them here with a failed status instead.
/// </summary>
[Collection("Services hub")]
public class GroomingAndHistoryTests
{
    private sealed class FailedImageTasks() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            request.Method == HttpMethod.Get && request.RequestUri!.AbsolutePath.Contains("/relay/v1/images/generations/")
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { status = "failed" }) })
                : base.SendAsync(request, token);
    }

    [Fact]
    public async Task FailedResumedPreviewReleasesTheAuthorizationItTook()
    {
        await using var cloud = await TestCloud.StartAsync(grants: true);
        await cloud.SignInThroughServicesAsync("grooming@example.com");
        using var plain = new HttpClient();
        (await plain.PostAsJsonAsync(cloud.App.Urls.Single() + "/test/grant", new { email = "grooming@example.com", amountCent = 1000 })).EnsureSuccessStatusCode();
        var job = ModelGroomingPreviewJobStore.Create("model-1", "模特", null, null, "", "妆发", "", "", "",
            Path.Combine(cloud.Data, "preview.png"));
        ModelGroomingPreviewJobStore.Update(job.JobId, x => x.TaskId = "img-earlier");
        var shared = typeof(Services).GetField("_httpClient", BindingFlags.Static | BindingFlags.NonPublic)!;
        var original = shared.GetValue(null);
        shared.SetValue(null, new HttpClient(new FailedImageTasks()));
        try
        {
            var failed = await Assert.ThrowsAsync<VideoStudioException>(() => ModelGroomingPreviewRunner.RunAsync(
                ModelGroomingPreviewJobStore.Get(job.JobId)!, new LibraryModel("model-1", "模特", "female", "", "image/png", true), null!));

            Assert.Equal("ImageTaskFailed", failed.ErrorCode);
            Assert.Equal("failed", ModelGroomingPreviewJobStore.Get(job.JobId)!.State);
            Assert.Equal(1000, (await new CloudBillingClient(Services.HttpClient, () => Services.Settings).GetBalanceAsync(CancellationToken.None)).BalanceCent);
        }
        finally
        {
            shared.SetValue(null, original);
        }
    }
}
