using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Session expiry (MainWindow.SessionChanges.cs OnCloudSessionExpired): a cloud request through
/// App.Services' client with a token the cloud stand-in does not know gets a 401, and the
/// program's CloudSessionHandler raises CloudSessionNotice, which the main window answers by
/// signing out and asking to log in again.
/// </summary>
[Collection("Services hub")]
public class SessionExpiryTests
{
    [Fact]
    public async Task UnknownTokenRaisesTheSessionExpiredNotice()
    {
        await using var cloud = await TestCloud.StartAsync();
        var settings = Services.CloneCurrentSettings();
        settings.CloudBaseUrl = cloud.BaseUrl;
        CloudIdentity.ApplyMainAccount(settings, "e30.e30.c2ln", "gone@example.com");
        Services.SaveSettings(settings);
        CloudSessionNotice.Reset();
        var raised = 0;
        void OnExpired() => raised++;
        CloudSessionNotice.Expired += OnExpired;
        try
        {
            await Assert.ThrowsAnyAsync<Exception>(() => Services.Billing.GetBalanceAsync(CancellationToken.None));

            Assert.Equal(1, raised);
            Assert.True(CloudSessionNotice.HasPending);
        }
        finally
        {
            CloudSessionNotice.Expired -= OnExpired;
            CloudSessionNotice.Reset();
        }
    }
}
