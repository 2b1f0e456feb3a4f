/*
 * Tests two routes of the test cloud through the program's clients. In the first, a style gets two
 * backgrounds, one is switched active, then it is deleted. In the second, a product photo is
 * uploaded and the product's card picture is fetched.
 */
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Routes of the cloud stand-in the pages read, through the program's own clients: the style
/// library (backgrounds: StyleLibraryView's background manager, MainWindow.BackgroundManager.cs) and the
/// product library (a product's card picture after its photo was uploaded).
/// </summary>
public class CloudStandInRoutesTests
{
    /// <summary>
    /// These Base64 bytes are written to disk as the picture file in both tests.
    /// </summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    [Fact]
    public async Task StyleBackgroundIsActivatedAndDeleted()
    {
        await using var cloud = await TestCloud.StartAsync();
        using var http = new HttpClient();
        var (baseUrl, token, data) = (cloud.BaseUrl, await cloud.SignInAsync(http, "shop@example.com"), cloud.Data);
        var picture = Path.Combine(data, "background.png");
        await File.WriteAllBytesAsync(picture, Convert.FromBase64String(Png));
        // The style client caches downloads under the cloud's data folder, so the cache goes away
        // with that folder.
        var styles = new CloudStyleLibraryClient(http, baseUrl, token, Path.Combine(data, "cache"));
        await styles.CreateAsync("style-1", "通勤");
        // bg-1 starts active and bg-2 inactive, so activating bg-2 below is a real switch.
        await styles.UploadBackgroundAsync("style-1", "bg-1", "photo-1", "source-1", picture, active: true);
        await styles.UploadBackgroundAsync("style-1", "bg-2", "photo-1", "source-1", picture, active: false);

        var activated = await styles.SetActiveBackgroundAsync("style-1", "bg-2");
        Assert.Equal("bg-2", activated.Background?.BackgroundId);
        // Only bg-2 is active afterwards, so activating one background clears the flag on the
        // other.
        Assert.Equal(["bg-2"], activated.Backgrounds!.Where(b => b.Active).Select(b => b.BackgroundId));

        var deleted = await styles.DeleteBackgroundAsync("style-1", "bg-2");
        Assert.Equal(["bg-1"], deleted.Backgrounds!.Select(b => b.BackgroundId));
        // Deleting the active background leaves bg-1 in the list but sets no active background;
        // bg-1 is not promoted.
        Assert.Null(deleted.Background);
    }

    [Fact]
    public async Task UploadedProductPhotoIsTheProductsCardPicture()
    {
        await using var cloud = await TestCloud.StartAsync();
        using var http = new HttpClient();
        var (baseUrl, token, data) = (cloud.BaseUrl, await cloud.SignInAsync(http, "shop@example.com"), cloud.Data);
        var photo = Path.Combine(data, "front.png");
        await File.WriteAllBytesAsync(photo, Convert.FromBase64String(Png));
        var garments = new CloudGarmentClient(http, baseUrl, token);
        await garments.CreateAsync("白色衬衫", "g-shirt-1");
        // The photo is uploaded under the PRODUCT_SOURCE kind, which is the upload the card
        // picture is derived from.
        await garments.UploadAssetAsync("g-shirt-1", photo, "upload-1", "PRODUCT_SOURCE", null);

        var card = await garments.DownloadThumbnailAsync("g-shirt-1");
        // The card is checked by its first three bytes rather than compared with the uploaded
        // file; the range throws if fewer than three bytes come back.
        Assert.Equal(new byte[] { 0xff, 0xd8, 0xff }, card[..3]);
    }
}
