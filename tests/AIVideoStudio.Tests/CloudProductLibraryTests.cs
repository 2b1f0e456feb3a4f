using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Product library: a product created through the program's CloudGarmentClient is found
/// again after the cloud stand-in restarts on the same data folder.
/// </summary>
public class CloudProductLibraryTests
{
    [Fact]
    public async Task CreatedProductIsListedAgainAfterRestart()
    {
        using var http = new HttpClient();
        string token, data;
        await using (var cloud = await TestCloud.StartAsync())
        {
            data = cloud.Data;
            token = await cloud.SignInAsync(http, "shop@example.com");
            await new CloudGarmentClient(http, cloud.BaseUrl, token).CreateAsync("白色衬衫", "g-shirt-1");
        }
        await using var again = await TestCloud.StartAsync(data);
        var garments = await new CloudGarmentClient(http, again.BaseUrl, token).ListAsync("garments");
        Assert.Contains(garments, g => g.GetProperty("id").GetString() == "g-shirt-1" && g.GetProperty("name").GetString() == "白色衬衫");
    }
}
