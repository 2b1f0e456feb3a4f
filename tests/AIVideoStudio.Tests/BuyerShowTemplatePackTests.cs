/*
 * Tests that a template pack published by an admin can be listed and downloaded by an ordinary
 * account. The test first writes a roles file into a fresh data folder and starts the test cloud
 * on that folder. The admin then publishes a one-entry zip through a raw multipart POST. A second
 * account lists the packs through CloudBuyerShowTemplatePackClient and downloads the only one. The
 * download must match the uploaded zip byte for byte.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Buyer show, template sync: a template pack an admin (roles.json) published is listed
/// to an ordinary account and downloads whole, checked against its sha256, through
/// CloudBuyerShowTemplatePackClient, the client the page's template sync reads the packs with.
/// </summary>
public class BuyerShowTemplatePackTests
{
    [Fact]
    public async Task PackPublishedByAnAdminIsListedAndDownloadsChecked()
    {
        // The folder is created and roles.json is written before StartAsync, so the cloud starts
        // on data that already names the admin.
        var data = Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        await File.WriteAllTextAsync(Path.Combine(data, "roles.json"), """{"admin@example.com": "admin"}""");
        await using var cloud = await TestCloud.StartAsync(data);
        using var http = new HttpClient();
        var zip = Path.Combine(data, "pack.zip");
        // The archive and its writer are disposed at the end of this using block, so the zip is
        // complete before its bytes are read for the upload.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("templates.json").Open()))
            await writer.WriteAsync("""[{"id": "t-1", "name": "街拍"}]""");
        using var publish = new HttpRequestMessage(HttpMethod.Post, cloud.BaseUrl + "/buyer-show-template-packs")
        {
            Content = new MultipartFormDataContent
            {
                { new StringContent("pack-1"), "pack_id" }, { new StringContent("街拍模板"), "name" },
                { new ByteArrayContent(await File.ReadAllBytesAsync(zip)), "file", "pack.zip" },
            },
        };
        // The admin's token signs the publish request; the pack listed later must come from this
        // POST.
        publish.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await cloud.SignInAsync(http, "admin@example.com"));
        (await http.SendAsync(publish)).EnsureSuccessStatusCode();

        // The client reads settings through a delegate, so this hand-built AppSettings with the
        // shop token is all it sees.
        var settings = new AppSettings { CloudBaseUrl = cloud.BaseUrl, CloudAccountToken = await cloud.SignInAsync(http, "shop@example.com") };
        var packs = new CloudBuyerShowTemplatePackClient(http, () => settings);
        var pack = Assert.Single(await packs.ListAsync(CancellationToken.None));
        // Version 1 is expected because "pack-1" was published once.
        Assert.Equal(("pack-1", 1, "街拍模板"), (pack.PackId, pack.Version, pack.Name));
        var downloaded = await packs.DownloadAsync(pack, Path.Combine(data, "downloaded.zip"), CancellationToken.None);
        // Byte equality with the source zip shows the whole file arrived intact.
        Assert.Equal(await File.ReadAllBytesAsync(zip), await File.ReadAllBytesAsync(downloaded));
    }
}
