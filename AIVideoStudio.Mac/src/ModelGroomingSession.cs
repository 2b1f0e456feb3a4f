using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// The account session the grooming cache writes for. Capture returns the current epoch; it moves
/// on whenever the signed-in owner (server and account) changes, so work begun under an earlier
/// session is refused by Check instead of writing the old account's assets into the cache.
/// </summary>
internal static class ModelGroomingSession
{
    private static readonly object Gate = new();
    private static string owner = ModelGroomingContext.CurrentOwner;
    private static ulong epoch;

    static ModelGroomingSession() => App.Services.SettingsChanged += () => Capture();

    internal static ulong Capture()
    {
        var current = ModelGroomingContext.CurrentOwner;
        lock (Gate)
        {
            if (current != owner) { owner = current; epoch++; }
            return epoch;
        }
    }

    internal static void Check(ulong session, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Capture() != session) throw new OperationCanceledException("账号或服务器已切换，已停止写入妆发缓存。", cancellationToken);
    }
}

/// <summary>Checks a cached grooming board against the SHA-256 recorded in its metadata.</summary>
internal static class ModelGroomingContent
{
    /// <summary>A missing file or an empty expected hash never matches.</summary>
    internal static bool Matches(string path, string expected) =>
        !string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(expected) && File.Exists(path)
        && string.Equals(FileFingerprint.Sha256(path), expected.Trim(), StringComparison.OrdinalIgnoreCase);
}
