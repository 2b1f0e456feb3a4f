/*
 * Keeps one account's detail-page brand settings (logo, logo position and height, footer text,
 * main background) in a settings.json under an account-scoped folder, and reconciles that file
 * with a cloud copy. A SHA-256 stamp of the cloud identity fields and a generation counter, both
 * guarded by State, record which account is active. Each operation first captures a Snapshot of
 * settings, stamp, generation and folder, then calls Check before touching files, so work begun
 * under one account never writes into another's folder. SaveLocal stores user edits with a rising
 * UpdatedAt, and SynchronizeAsync, one run at a time through Gate, compares timestamps to decide
 * between uploading local data and downloading the cloud copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public static class DetailBrandSettingsSync
{
    /// <summary>
    /// Allows one SynchronizeAsync at a time, across awaits; State covers the short critical
    /// sections and local file writes.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly object State = new();
    /// <summary>
    /// Last identity stamp seen; generation rises each time it changes, which outdates every
    /// Snapshot taken before.
    /// </summary>
    private static string? observed;
    private static long generation;

    static DetailBrandSettingsSync()
    {
        // Subscribing here bumps generation on settings changes even when nothing is being
        // captured.
        App.Services.SettingsChanged += Observe;
    }

    private static AppSettings Current()
    {
        AppSettings settings = App.Services.CloneCurrentSettings();
        // The override is applied to the clone, so the stamp, the folder scope and the HTTP client
        // all see the overridden URL.
        string? override_ = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL");
        if (!string.IsNullOrWhiteSpace(override_)) settings.CloudBaseUrl = override_;
        return settings;
    }

    private static string Stamp(AppSettings settings)
    {
        // Joins URL, email, subaccount id and both tokens with newlines and hashes them; changing
        // any one field gives a new stamp.
        byte[] bytes = Encoding.UTF8.GetBytes(string.Join('\n', settings.CloudBaseUrl,
            settings.CloudAccountEmail, settings.CloudSubaccountId.ToString(),
            settings.CloudAccountToken, settings.CloudSubaccountToken));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static void Observe()
    {
        lock (State)
        {
            string stamp = Stamp(Current());
            if (observed == stamp) return;
            observed = stamp;
            generation++;
        }
    }

    private static Snapshot Capture()
    {
        lock (State)
        {
            // Observe runs first so a change whose event has not fired yet still bumps generation;
            // Monitor locks are reentrant, so the nested lock is allowed.
            Observe();
            AppSettings settings = Current();
            string stamp = Stamp(settings);
            string account = DetailProductionAnalysisService.GetAccountScope(settings);
            string directory = Path.Combine(AppPaths.RootDirectory, "detail-production",
                string.IsNullOrEmpty(account) ? "local" : account);
            return new Snapshot(settings, stamp, generation, directory);
        }
    }

    private static void Check(Snapshot snapshot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Both tests are needed: generation catches a switch to another account and back, where
        // the stamp matches again, and the live stamp catches a change not yet observed.
        if (snapshot.Generation != generation || snapshot.Stamp != Stamp(Current()))
            throw new OperationCanceledException("品牌设置所属账号已变化。", token);
    }

    /// <summary>
    /// Recaptured on each read, so the path follows the current account.
    /// </summary>
    public static string SettingsPath => Capture().Path;
    public static DetailProductionMediaSettings LoadCurrent()
        => DetailProductionMediaSettingsStore.Load(SettingsPath);

    public static EditToken BeginEdit()
    {
        Snapshot snapshot = Capture();
        return new EditToken(snapshot.Path, snapshot.Generation);
    }

    public static DetailProductionMediaSettings SaveLocal(
        DetailProductionMediaSettings settings, EditToken? edit = null)
    {
        Snapshot snapshot = Capture();
        lock (State)
        {
            Check(snapshot, default);
            // A null edit token skips this test; a token from BeginEdit under an older account or
            // generation is rejected.
            if (edit is { } token && (token.SettingsPath != snapshot.Path || token.Generation != snapshot.Generation))
                throw new OperationCanceledException("品牌编辑所属账号已变化，请重新打开设置。");
            DetailProductionMediaSettings current = DetailProductionMediaSettingsStore.Load(snapshot.Path);
            string? logoPath = settings.LogoPath;
            string? sha = null;
            if (logoPath is not null)
            {
                FileInfo source = new(logoPath);
                // 20 MiB is 20971520 bytes; missing and empty files are rejected too.
                if (!source.Exists || source.Length is <= 0 or > 20L * 1024 * 1024)
                    throw new InvalidDataException("Logo 文件为空或超过 20 MiB。");
                byte[] bytes = File.ReadAllBytes(logoPath);
                sha = CloudDetailBrandSettingsClient.Sha256(bytes);
                // The logo is copied into the account folder under its hash, so the stored path is
                // not the path the user chose.
                logoPath = StoreLogo(snapshot.Directory, bytes, sha);
            }
            DetailProductionMediaSettings stored = (settings with
            {
                LogoPath = logoPath,
                LogoSha256 = sha,
                UpdatedAt = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), current.UpdatedAt + 1)
            }).Normalized();
            DetailProductionMediaSettingsStore.Save(snapshot.Path, stored);
            return stored;
        }
    }

    private static string StoreLogo(string directory, byte[] bytes, string sha)
    {
        Directory.CreateDirectory(directory);
        string finalPath = Path.Combine(directory, $"logo-{sha.ToLowerInvariant()}.png");
        // Writes to a uniquely named temp file, then moves it over the final name; finally removes
        // the temp only if the move did not happen.
        string temp = $"{finalPath}.{Guid.NewGuid():N}.tmp";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, finalPath, true); return finalPath; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        // Cancellations, including account-change aborts from Check, are dropped silently; other
        // errors are logged and the local file stays as it was.
        try { await SynchronizeAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception error) { App.Services.Logger.Write("Mac 详情页品牌设置同步失败，保留本机设置：" + error.Message); }
    }

    public static async Task<bool> SynchronizeAsync(CancellationToken token = default)
    {
        Snapshot snapshot = Capture();
        AppSettings settings = snapshot.Settings;
        // Returns false without sign-in, a subaccount token or an account scope; true otherwise,
        // even when nothing was transferred.
        if (!CloudIdentity.IsSignedIn(settings) || string.IsNullOrWhiteSpace(settings.CloudSubaccountToken) ||
            string.IsNullOrEmpty(DetailProductionAnalysisService.GetAccountScope(settings))) return false;
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked again after each await, because the account can change during the wait or
            // the network call.
            lock (State) Check(snapshot, token);
            DetailProductionMediaSettings local = DetailProductionMediaSettingsStore.Load(snapshot.Path);
            var client = new CloudDetailBrandSettingsClient(App.Services.HttpClient, settings.CloudBaseUrl, settings.CloudSubaccountToken);
            CloudDetailBrandSettings? cloud = await client.GetAsync(token).ConfigureAwait(false);
            lock (State) Check(snapshot, token);
            if (cloud is null && !HasBranding(local)) return true;
            // Uploads when the cloud is empty or local is newer and has branding; && binds before
            // ||.
            if (cloud is null || local.UpdatedAt > cloud.UpdatedAt && HasBranding(local))
            {
                byte[]? bytes = local.LogoPath is null ? null :
                    await File.ReadAllBytesAsync(local.LogoPath, token).ConfigureAwait(false);
                lock (State) Check(snapshot, token);
                cloud = await client.SaveAsync(local.LogoX, local.LogoY, local.LogoHeight, local.FooterText,
                    local.MainBackground, bytes, "image/png", bytes is null, token).ConfigureAwait(false);
                // A user can edit while the HTTP copy is in flight; keep their newer
                // choice local.
                SaveReconciled(snapshot, token, local, local with { UpdatedAt = cloud.UpdatedAt, LogoSha256 = cloud.Logo?.Sha256 });
                return true;
            }
            byte[]? download = null;
            if (cloud.HasLogo)
            {
                download = await client.DownloadLogoAsync(token).ConfigureAwait(false);
                // Size and hash are checked before anything is written, so a bad download leaves
                // local settings untouched.
                if (download is not { Length: > 0 and <= 20971520 } ||
                    !string.Equals(CloudDetailBrandSettingsClient.Sha256(download), cloud.Logo!.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("云端 Logo 校验失败，已保留本机品牌设置。");
            }
            lock (State)
            {
                Check(snapshot, token);
                // Refuses to overwrite when the file's UpdatedAt no longer matches the value read
                // at the start of this run.
                EnsureUnchanged(snapshot, local);
                string? path = download is null ? null : StoreLogo(snapshot.Directory, download, cloud.Logo!.Sha256);
                DetailProductionMediaSettingsStore.Save(snapshot.Path, new DetailProductionMediaSettings(
                    path, cloud.LogoX, cloud.LogoY, cloud.LogoHeight, cloud.FooterText, cloud.MainBackground,
                    cloud.UpdatedAt, cloud.Logo?.Sha256));
            }
            return true;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// True for any timestamp, logo or footer, or a background other than the default "#EEEEEC".
    /// </summary>
    private static bool HasBranding(DetailProductionMediaSettings value)
        => value.UpdatedAt > 0 || value.LogoPath is not null || value.FooterText is not null ||
            value.MainBackground != "#EEEEEC";

    private static void EnsureUnchanged(Snapshot snapshot, DetailProductionMediaSettings local)
    {
        // Called inside State. Another editor may have saved after this
        // task's initial local read; do not clobber that user change.
        if (DetailProductionMediaSettingsStore.Load(snapshot.Path).UpdatedAt != local.UpdatedAt)
            throw new InvalidOperationException("同步期间品牌设置已有本机修改，请重新同步。");
    }

    private static void SaveReconciled(Snapshot snapshot, CancellationToken token,
        DetailProductionMediaSettings local, DetailProductionMediaSettings settings)
    {
        lock (State)
        {
            Check(snapshot, token);
            EnsureUnchanged(snapshot, local);
            DetailProductionMediaSettingsStore.Save(snapshot.Path, settings);
        }
    }

    private sealed record Snapshot(AppSettings Settings, string Stamp, long Generation, string Directory)
    {
        public string Path => System.IO.Path.Combine(Directory, "settings.json");
    }

    /// <summary>
    /// Binds an edit session to the settings path and generation it was opened under.
    /// </summary>
    public readonly record struct EditToken(string SettingsPath, long Generation);
}
