using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Job 15 (product library): a product created through the program's CloudGarmentClient is found
/// again after the cloud stand-in restarts on the same data folder.
/// </summary>
public class CloudProductLibraryTests
{
    [Fact]
    public async Task CreatedProductIsListedAgainAfterRestart()
    {
        var data = Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N"));
        using var http = new HttpClient();
        string token;
        await using (var cloud = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0"]))
        {
            await cloud.StartAsync();
            var baseUrl = cloud.Urls.Single() + "/cloud";
            var invite = File.ReadAllLines(Path.Combine(data, "invite-codes.txt"))[0];
            var accounts = new CloudAccountClient(http);
            await accounts.RegisterAsync(baseUrl, "shop@example.com", "secret-1", invite, "", CancellationToken.None);
            token = (await accounts.LoginAsync(baseUrl, "shop@example.com", "secret-1", CancellationToken.None)).Token;
            await new CloudGarmentClient(http, baseUrl, token).CreateAsync("白色衬衫", "g-shirt-1");
        }
        await using var again = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0"]);
        await again.StartAsync();
        var garments = await new CloudGarmentClient(http, again.Urls.Single() + "/cloud", token).ListAsync("garments");
        Assert.Contains(garments, g => g.GetProperty("id").GetString() == "g-shirt-1" && g.GetProperty("name").GetString() == "白色衬衫");
    }
}
