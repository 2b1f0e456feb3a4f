using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The cloud stand-in on a free port of 127.0.0.1 with a data folder of its own, and accounts on it.</summary>
internal sealed class TestCloud : IAsyncDisposable
{
    public string Data { get; }
    public WebApplication App { get; }
    public string BaseUrl => App.Urls.Single() + "/cloud";

    private TestCloud(string data, bool grants)
    {
        Data = data;
        App = CloudStandIn.StandInServer.Create(["--data", data, "--urls", "http://127.0.0.1:0", .. grants ? ["--test-grants"] : Array.Empty<string>()]);
    }

    /// <summary>With grants, the stand-in takes a test's own /test/grant calls (balance for a paid step).</summary>
    public static async Task<TestCloud> StartAsync(string? data = null, bool grants = false)
    {
        var cloud = new TestCloud(data ?? Path.Combine(Path.GetTempPath(), "aivideo-cloud-" + Guid.NewGuid().ToString("N")), grants);
        await cloud.App.StartAsync();
        return cloud;
    }

    /// <summary>An invite code the stand-in has not seen used (each works once).</summary>
    public string Invite()
    {
        var code = Guid.NewGuid().ToString("N");
        File.AppendAllLines(Path.Combine(Data, "invite-codes.txt"), [code]);
        return code;
    }

    /// <summary>Registers and signs in through the program's CloudAccountClient; the account's token.</summary>
    public async Task<string> SignInAsync(HttpClient http, string email)
    {
        var accounts = new CloudAccountClient(http);
        await accounts.RegisterAsync(BaseUrl, email, "secret-1", Invite(), "", CancellationToken.None);
        return (await accounts.LoginAsync(BaseUrl, email, "secret-1", CancellationToken.None)).Token;
    }

    /// <summary>Points the program's settings at this stand-in and registers an account through App.Services.</summary>
    public async Task SignInThroughServicesAsync(string email)
    {
        await Services.UpdateAndPersistSettingsAsync(s => s.CloudBaseUrl = BaseUrl);
        var registered = await Services.RegisterAsync(new AuthRegistrationRequest(email, "secret-1", "测试", Invite()));
        Assert.True(registered.Success, registered.Message);
    }

    /// <summary>A plain garment picture: a coloured block on white.</summary>
    public static string Garment(SKColor color)
    {
        var path = Path.Combine(Path.GetTempPath(), "garment-" + Guid.NewGuid().ToString("N") + ".png");
        using var bitmap = new SKBitmap(480, 720);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(120, 160, 240, 360, new SKPaint { Color = color });
        }
        using var file = File.Create(path);
        bitmap.Encode(file, SKEncodedImageFormat.Png, 90);
        return path;
    }

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
