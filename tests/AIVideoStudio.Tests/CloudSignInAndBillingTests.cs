/*
 * Tests registration with an invite, sign-in, and the billing gate using the program's
 * CloudAccountClient and CloudBillingClient. A new account signs in, has a zero balance, and has
 * its first authorization refused. A wrong password must also fail.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Registering with an invite code, signing in and the billing gate, through the program's own
/// cloud clients, against the cloud stand-in (stubs/CloudStandIn) on 127.0.0.1 with a free port.
/// </summary>
public class CloudSignInAndBillingTests
{
    [Fact]
    public async Task RegisteredAccountSignsInAndItsFirstJobIsRefusedForWantOfBalance()
    {
        await using var cloud = await TestCloud.StartAsync();
        var baseUrl = cloud.BaseUrl;
        using var http = new HttpClient();
        // This client gets only the HttpClient, so the base URL is passed on every call.
        var accounts = new CloudAccountClient(http);

        await accounts.RegisterAsync(baseUrl, "buyer@example.com", "secret-1", cloud.Invite(), "", CancellationToken.None);
        var login = await accounts.LoginAsync(baseUrl, "buyer@example.com", "secret-1", CancellationToken.None);

        Assert.Equal(CloudPrincipalKind.Account, login.Kind);
        // The token's own claims must also say "account", not just the kind returned by
        // LoginAsync.
        Assert.Equal("account", CloudTokenClaims.Read(login.Token)?.Kind);
        var settings = new AppSettings { CloudBaseUrl = baseUrl, CloudAccountToken = login.Token };
        var billing = new CloudBillingClient(http, () => settings);
        // A freshly registered account starts at 0 cents.
        Assert.Equal(0, (await billing.GetBalanceAsync(CancellationToken.None)).BalanceCent);
        var refused = await Assert.ThrowsAsync<VideoStudioException>(() =>
            billing.AuthorizeAsync(new BillingAuthorizeRequest("relay", "image-model", 1, "job-1", BillingMode.PerCall), CancellationToken.None));
        // With no balance, a single per-call authorization is refused, and the refusal is reported
        // as CloudRejected.
        Assert.Equal("CloudRejected", refused.ErrorCode);
        await Assert.ThrowsAsync<VideoStudioException>(() =>
            accounts.LoginAsync(baseUrl, "buyer@example.com", "wrong-password", CancellationToken.None));
    }
}
