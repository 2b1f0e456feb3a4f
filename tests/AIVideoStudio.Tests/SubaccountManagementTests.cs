using AIVideoStudio.App.ViewModels;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Sub-account management (MainWindow.ManagementPage.cs): the signed-in main account creates a
/// sub-account through SubaccountManagementViewModel; the page reloads and lists it, selected.
/// </summary>
[Collection("Services hub")]
public class SubaccountManagementTests
{
    [Fact]
    public async Task CreatedSubaccountIsListedAndSelected()
    {
        await using var cloud = await TestCloud.StartAsync();
        await cloud.SignInThroughServicesAsync("boss@example.com");
        var page = new SubaccountManagementViewModel();

        await page.CreateAsync("店员小王", "clerk@example.com", "clerk-pass-1", false, "12.50");

        Assert.Equal("已更新", page.Message);
        var row = Assert.Single(page.Accounts);
        Assert.Equal(("店员小王", "clerk@example.com", 1250), (row.Data.Name, row.Data.Email, row.Data.QuotaCent));
        Assert.Same(row, page.Selected);
    }
}
