using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Top up (MainWindow.AccountMenu.cs ShowTopUp): an order made and read back the way the dialog does
/// it (CloudClient on App.Services' client and identity) gets a pay link, stays unpaid on the cloud
/// stand-in, and the balance the hub reads stays 0.
/// </summary>
[Collection("Services hub")]
public class TopUpOrderTests
{
    [Fact]
    public async Task TopUpOrderStaysUnpaidAndTheBalanceStaysZero()
    {
        await using var cloud = await TestCloud.StartAsync();
        await cloud.SignInThroughServicesAsync("topup@example.com");
        var settings = Services.Settings;
        var payments = new CloudClient(Services.HttpClient, Services.Logger.Write);

        var (orderId, payUrl) = await payments.CreateOrderAsync(settings.CloudBaseUrl, settings.CloudAccountToken,
            CloudIdentity.UserApiKey(settings), settings.CloudSubaccountId, 50 * 100, Guid.NewGuid().ToString("N"));
        var order = await payments.GetOrderAsync(settings.CloudBaseUrl, settings.CloudAccountToken,
            CloudIdentity.UserApiKey(settings), settings.CloudSubaccountId, orderId);

        Assert.False(string.IsNullOrWhiteSpace(payUrl));
        Assert.Equal(orderId, order.OrderId);
        Assert.Equal("pending", order.State);
        Assert.Equal(0, (await Services.Billing.GetBalanceAsync(CancellationToken.None)).BalanceCent);
    }
}
