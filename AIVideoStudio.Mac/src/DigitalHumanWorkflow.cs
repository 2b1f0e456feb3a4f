/*
 * Loads the six bundled mannequin images and tracks which cloud account the grooming work belongs
 * to. MannequinAssetCache keeps one lazily started decode task per key, so concurrent callers
 * share one decode, and a failed decode is evicted so a later call can retry. Each decode
 * downscales the PNG to fit 448×672, copies its BGRA pixels and calibrates anchors from them.
 * ModelGroomingContext snapshots settings, with an environment override for the cloud base URL,
 * and requires sign-in. It derives an owner key from the account identity, and IsCurrent compares
 * that key with a fresh one to detect sign-out or an account switch.
 */
using System.IO;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal sealed record MannequinAsset(MannequinPixels Pixels, MannequinAnchors Anchors);

internal static class MannequinAssetCache
{
    /// <summary>
    /// GetOrAdd may build several Lazy wrappers under a race, but only the stored one is returned
    /// and evaluated, so Decode starts once per key.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<MannequinAsset>>> Assets = new();
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    { "female-front", "female-side", "female-back", "male-front", "male-side", "male-back" };

    internal static async Task<MannequinAsset> GetAsync(string key, CancellationToken ct)
    {
        if (!Keys.Contains(key)) throw new ArgumentException("Unknown bundled mannequin", nameof(key));
        var task = Assets.GetOrAdd(key, k => new Lazy<Task<MannequinAsset>>(
            () => Task.Run(() => Decode(k)), LazyThreadSafetyMode.ExecutionAndPublication));
        // WaitAsync cancels only this caller's wait; the decode keeps running and stays cached.
        // Only a faulted decode is evicted, and the key/value removal overload leaves alone an
        // entry that another caller has already replaced.
        try { return await task.Value.WaitAsync(ct).ConfigureAwait(false); }
        catch when (task.Value.IsFaulted)
        { Assets.TryRemove(new(key, task)); throw; }
    }

    private static MannequinAsset Decode(string key)
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(
            new Uri($"avares://AIVideoStudio.Mac/Assets/DigitalHuman/mannequin-{key}.png"));
        using var source = SkiaSharp.SKBitmap.Decode(stream)
            ?? throw new InvalidDataException("Missing bundled mannequin pixels");
        // Rejects sources over 8,000,000 pixels or whose width/height ratio is more than 0.001
        // away from 2:3.
        if (source.Width <= 0 || source.Height <= 0 ||
            (long)source.Width * source.Height > 8_000_000 || Math.Abs((double)source.Width / source.Height - 2d / 3d) > 0.001)
            throw new InvalidDataException("Invalid mannequin dimensions");
        // Capped at 1, so images are never enlarged; for example 1024×1536 gives scale 0.4375 and
        // a 448×672 result.
        var scale = Math.Min(1d, Math.Min(448d / source.Width, 672d / source.Height));
        int w = Math.Max(2, (int)Math.Round(source.Width * scale)), h = Math.Max(2, (int)Math.Round(source.Height * scale));
        using var scaled = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using (var canvas = new SkiaSharp.SKCanvas(scaled))
        { canvas.Clear(SkiaSharp.SKColors.Transparent); canvas.DrawBitmap(source, new SkiaSharp.SKRect(0, 0, w, h)); }
        var bgra = new byte[checked(w * h * 4)];
        System.Runtime.InteropServices.Marshal.Copy(scaled.GetPixels(), bgra, 0, bgra.Length);
        var pixels = new MannequinPixels(w, h, bgra);
        // True only for "male-" keys, because "female-…" does not start with "male-".
        var gender = key.StartsWith("male-", StringComparison.Ordinal);
        // Takes the part after the dash, e.g. "side" from "male-side".
        var view = key.Split('-')[1];
        return new MannequinAsset(pixels, MannequinAnchors.Calibrate(pixels, gender, view));
    }
}

internal sealed class ModelGroomingContext
{
    private readonly AppSettings settings;
    internal readonly System.Net.Http.HttpClient Http;
    internal readonly string OwnerKey;
    private ModelGroomingContext(AppSettings settings, System.Net.Http.HttpClient http)
    { this.settings = settings; Http = http; OwnerKey = Owner(settings); }
    private static AppSettings Snapshot()
    {
        var value = App.Services.CloneCurrentSettings();
        var envUrl = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL");
        if (!string.IsNullOrWhiteSpace(envUrl)) value.CloudBaseUrl = envUrl;
        return value;
    }
    internal static string CurrentOwner => Owner(Snapshot());
    internal static ModelGroomingContext Capture()
    {
        var value = Snapshot();
        if (!CloudIdentity.IsSignedIn(value)) throw new InvalidOperationException("请先登录，再制作妆发预览。");
        return new(value, App.Services.HttpClient);
    }
    /// <summary>
    /// Empty when signed out; otherwise the SHA-256 hex of the base URL without trailing slashes,
    /// then the account and subaccount identities, joined by newlines.
    /// </summary>
    private static string Owner(AppSettings value)
    {
        if (!CloudIdentity.IsSignedIn(value)) return "";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value.CloudBaseUrl.TrimEnd('/') + "\n" + InnerOwner(value.CloudAccountToken) + "\n" + InnerOwner(value.CloudSubaccountToken))));
    }
    /// <summary>
    /// The billing client gets a factory over the settings captured at Capture time, not the live
    /// settings.
    /// </summary>
    internal CloudBillingClient Billing() => new(Http, () => settings.Clone(), App.Services.Logger.Write);
    internal bool IsCurrent => OwnerKey == CurrentOwner;

    /// <summary>
    /// Uses "kind:subject" when the token's claims carry a subject; otherwise it hashes the raw
    /// token (null counts as empty), so an unreadable token still gives a stable identity.
    /// </summary>
    internal static string InnerOwner(string? token)
    {
        var claim = CloudTokenClaims.Read(token);
        if (claim is null || string.IsNullOrEmpty(claim.Subject))
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(token ?? "")));
        return claim.Kind + ":" + claim.Subject;
    }
}
