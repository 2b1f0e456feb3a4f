using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Qianchuan assets: the entitlement check the Qianchuan page makes first
/// (CloudEntitlementsClient.QianchuanAsync) refuses an account nobody turned it on for; the
/// page's reads by main account id (QianchuanPromotionClient) list the shops and products the
/// stand-in serves from its data folder's qianchuan.json.
/// </summary>
public class QianchuanAssetsTests
{
    [Fact]
    public async Task AccountWithoutEntitlementIsRefusedAndShopProductsAreListed()
    {
        await using var cloud = await TestCloud.StartAsync();
        using var http = new HttpClient();
        var token = await cloud.SignInAsync(http, "qc@example.com");
        var mainId = (await new CloudAccountClient(http).MeAsync(cloud.BaseUrl, token)).Account.Id.ToString();
        await File.WriteAllTextAsync(Path.Combine(cloud.Data, "qianchuan.json"), $$$"""
            {"{{{mainId}}}": {
              "shops": [{"id": "s-1", "name": "小店", "display_name": "小店旗舰店", "selected_product_count": 2}],
              "products": [
                {"id": "p-1", "product_id": "1001", "name": "白色衬衫", "shop_id": "s-1"},
                {"id": "p-2", "product_id": "1002", "name": "牛仔外套", "shop_id": "s-1"}]}}
            """);

        Assert.False(await new CloudEntitlementsClient(http, cloud.BaseUrl, token).QianchuanAsync());

        var promotion = new QianchuanPromotionClient(http, cloud.BaseUrl);
        var shop = Assert.Single(await promotion.GetShopsAsync(mainId));
        Assert.Equal(("s-1", "小店旗舰店", 2), (shop.Id, shop.DisplayName, shop.SelectedProductCount));
        var products = await promotion.GetAllProductsAsync(mainId);
        Assert.Equal(["白色衬衫", "牛仔外套"], products.Products.Select(p => p.Name));
        Assert.Equal((2, false), (products.Total, products.Truncated));
    }
}
