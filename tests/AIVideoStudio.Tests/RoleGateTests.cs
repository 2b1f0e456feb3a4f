using System.Text;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The role gates of the print center and video download, read from the token.</summary>
public class RoleGateTests
{
    /// <summary>
    /// The payload is encoded as base64url, the form token segments use: standard Base64 with the
    /// '=' padding trimmed, '+' turned into '-' and '/' into '_'.
    /// </summary>
    private static string Token(string payload)
        => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Applies the token as the signed-in main account, under a fixed email, so each assertion
    /// needs only the payload.
    /// </summary>
    private static AppSettings MainAccount(string payload)
    {
        var settings = new AppSettings();
        CloudIdentity.ApplyMainAccount(settings, Token(payload), "a@example.com");
        return settings;
    }

    [Fact]
    public void PrintCenterOpensOnlyForVipOrAdminTokens()
    {
        // The print center is expected to open for vip and owner roles and stay shut for user.
        Assert.True(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"vip"}""")));
        Assert.True(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"owner"}""")));
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"user"}""")));
        // "Admin" with a capital is refused, so role matching is expected to be case-sensitive.
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("""{"kind":"account","role":"Admin"}""")));
        // Settings with no token and a token that cannot be split into segments must both close
        // the gate rather than throw.
        Assert.False(CloudAdmin.CanUsePrintCenter(new AppSettings()));
        Assert.False(CloudAdmin.CanUsePrintCenter(MainAccount("not-a-token")));
    }

    [Fact]
    public async Task PrintJobQuoteNamesTheRequestAndTheSubmitStopsAtTheBillingGate()
    {
        await using var cloud = await TestCloud.StartAsync();
        // roles.json is written before sign-in, so the account registered next has the admin role.
        await File.WriteAllTextAsync(Path.Combine(cloud.Data, "roles.json"), """{"you@example.com": "admin"}""");
        using var http = new HttpClient();
        var print = new CloudPrintCenterClient(http, cloud.BaseUrl, await cloud.SignInAsync(http, "you@example.com"));
        var request = new { source_intent = "ai_generated", prompt = "红色太阳", brand_ids = Array.Empty<Guid>() };
        var quote = await print.SendAsync("jobs/quote", null, request);
        Assert.Equal(1m, quote.GetProperty("quote").GetDecimal());
        // A fresh account has no balance, so the paid submit is expected to fail with 402 and the
        // cloud's message.
        var refused = await Assert.ThrowsAsync<CloudPrintRequestException>(() =>
            print.SendAsync("jobs?action=ai-development&request_key=k1", null, new { job_id = Guid.NewGuid(), request_body = quote }));
        Assert.Equal((402, "余额不足，请先充值。"), (refused.StatusCode, refused.Message));
    }

    [Fact]
    public void AdminGateStaysShutForASubaccountOfAnAdmin()
    {
        var settings = new AppSettings();
        // The main account's token says admin, but the active subaccount's token says user, and
        // the gate must follow the subaccount.
        CloudIdentity.ApplySubaccount(settings, Token("""{"kind":"account","role":"admin"}"""), "a@example.com",
            7, "店员", Token("""{"kind":"subaccount","role":"user"}"""), "b@example.com");
        Assert.False(CloudAdmin.IsSignedInAsAdmin(settings));
    }

    [Fact]
    public async Task VideoDownloadFollowsCanDownloadThenFallsBackToAdmin()
    {
        // canDownload decides when present: false shuts even an owner, and true opens even a user;
        // without it, only admin passes, so vip is refused.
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
