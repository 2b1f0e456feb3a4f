using AIVideoStudio.App.ViewModels;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Scripted product video: the page's "generate scripts" (ProductVideoViewModel, through
/// CloudProductVideoClient) without a product image shows the cloud's refusal; with one the
/// project is created and the script request stops at the billing gate.
/// </summary>
public class ProductVideoScriptTests
{
    [Fact]
    public async Task ScriptsNeedAProductImageThenStopAtTheBillingGate()
    {
        await using var cloud = await TestCloud.StartAsync();
        using var http = new HttpClient();
        var token = await cloud.SignInAsync(http, "video@example.com");
        var vm = new ProductVideoViewModel(http, () => (cloud.BaseUrl, token), cloud.Data);

        await vm.GenerateScriptsAsync();
        Assert.Equal("请至少上传一张商品图。", vm.ProblemText);

        vm.AddProductImages([TestCloud.Garment(SKColors.SeaGreen)]);
        await vm.GenerateScriptsAsync();
        Assert.Contains("余额", vm.ProblemText);
        Assert.Empty(vm.Scripts);
    }
}
