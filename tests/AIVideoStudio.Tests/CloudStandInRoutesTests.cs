using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Job 17 (style library, backgrounds): through the program's CloudStyleLibraryClient against the
/// cloud stand-in, a saved background is made the style's current one and a removed background is
/// gone from the style (StyleLibraryView's background manager, MainWindow.128.cs).
/// </summary>
public class CloudStandInRoutesTests
{
    [Fact]
    public async Task StyleBackgroundIsActivatedAndDeleted()
    {
        var data = Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N"));
        await using var cloud = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        var baseUrl = cloud.Urls.Single() + "/cloud";
        var invite = File.ReadAllLines(Path.Combine(data, "invite-codes.txt"))[0];
        using var http = new HttpClient();
        var accounts = new CloudAccountClient(http);
        await accounts.RegisterAsync(baseUrl, "styles@example.com", "secret-1", invite, "", CancellationToken.None);
        var token = (await accounts.LoginAsync(baseUrl, "styles@example.com", "secret-1", CancellationToken.None)).Token;
        var picture = Path.Combine(data, "background.png");
        await File.WriteAllBytesAsync(picture, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        var styles = new CloudStyleLibraryClient(http, baseUrl, token, Path.Combine(data, "cache"));
        await styles.CreateAsync("style-1", "通勤");
        await styles.UploadBackgroundAsync("style-1", "bg-1", "photo-1", "source-1", picture, active: true);
        await styles.UploadBackgroundAsync("style-1", "bg-2", "photo-1", "source-1", picture, active: false);

        var activated = await styles.SetActiveBackgroundAsync("style-1", "bg-2");
        Assert.Equal("bg-2", activated.Background?.BackgroundId);
        Assert.Equal(["bg-2"], activated.Backgrounds!.Where(b => b.Active).Select(b => b.BackgroundId));

        var deleted = await styles.DeleteBackgroundAsync("style-1", "bg-2");
        Assert.Equal(["bg-1"], deleted.Backgrounds!.Select(b => b.BackgroundId));
        Assert.Null(deleted.Background);
    }
}
