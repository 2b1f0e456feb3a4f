using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Change password (MainWindow.AccountMenu.cs ShowChangePassword): the signed-in account changes its
/// password through the program's CloudAccountClient on App.Services' client; afterwards the hub's
/// sign-in takes the new password and refuses the old one.
/// </summary>
[Collection("Services hub")]
public class AccountPasswordChangeTests
{
    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneNoLonger()
    {
        await using var cloud = await TestCloud.StartAsync();
        await cloud.SignInThroughServicesAsync("owner@example.com");

        await new CloudAccountClient(Services.HttpClient, Services.Logger.Write)
            .ChangeMyPasswordAsync(Services.Settings.CloudBaseUrl, Services.Settings.CloudAccountToken, "secret-1", "secret-22");

        Assert.False((await Services.LoginAsync(null, "owner@example.com", "secret-1")).Success);
        var login = await Services.LoginAsync(null, "owner@example.com", "secret-22");
        Assert.True(login.Success, login.Message);
        Assert.True(CloudIdentity.IsSignedIn(Services.Settings));
    }
}
