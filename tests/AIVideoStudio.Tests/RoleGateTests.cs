using System.Text;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The role gates of the print center (job 22) and video download (job 19), read from the token.</summary>
public class RoleGateTests
{
    private static string Token(string payload)
        => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    private static AppSettings MainAccount(string payload)
    {
        var settings = new AppSettings();
        CloudIdentity.ApplyMainAccount(settings, Token(payload), "a@example.com");
        return settings;
    }

    [Fact]
    public void PrintCenterOpensOnlyForVipOrAdminTokens()
    {
        Assert.True(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"vip"}""")));
        Assert.True(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"owner"}""")));
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"user"}""")));
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"Admin"}""")));
        Assert.False(CloudAdmin.CanUsePrintCenter(new AppSettings()));
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("not-a-token")));
    }

    [Fact]
    public async Task VideoDownloadFollowsCanDownloadThenFallsBackToAdmin()
    {
        Assert.False(CloudAdmin.CanUseVideoDownload(MainAccount("""{"kind":"account","role":"owner","canDownload":false}""")));
        Assert.True(CloudAdmin.CanUseVideoDownload(MainAccount("""{"kind":"account","role":"user","canDownload":true}""")));
        Assert.True(CloudAdmin.CanUseVideoDownload(MainAccount("""{"kind":"account","role":"admin"}""")));
        Assert.False(CloudAdmin.CanUseVideoDownload(MainAccount("""{"kind":"account","role":"vip"}""")));

        // Through the stand-in: an admin named in roles.json may download, an ordinary user may not.
        await using var cloud = await TestCloud.StartAsync();
        await File.WriteAllTextAsync(Path.Combine(cloud.Data, "roles.json"), """{"admin@example.com": "admin"}""");
        using var http = new HttpClient();
        Assert.True(CloudAdmin.CanUseVideoDownload(new AppSettings { CloudAccountToken = await cloud.SignInAsync(http, "admin@example.com") }));
        Assert.False(CloudAdmin.CanUseVideoDownload(new AppSettings { CloudAccountToken = await cloud.SignInAsync(http, "user@example.com") }));
    }
}
