using System.Security.Cryptography;
using System.Text;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Platform;

/// <summary>One poster frame per video, cached under the data folder by path and last write.</summary>
public static class MacVideoThumbnailCache
{
    private static readonly SemaphoreSlim gate = new(2);

    /// <summary>The cached poster, extracted at first use; null when the video has no readable frame.</summary>
    public static async Task<string?> GetOrExtractAsync(string videoPath, CancellationToken token)
    {
        if (!File.Exists(videoPath)) return null;
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(videoPath) + "|" + File.GetLastWriteTimeUtc(videoPath).Ticks)));
        var directory = Path.Combine(AppPaths.RootDirectory, "thumbnails", key);
        var poster = Path.Combine(directory, "frame-01.jpg");
        if (File.Exists(poster)) return poster;
        // At most two extractions run at once, so a long list does not start one ffmpeg per card.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (File.Exists(poster)) return poster;
            var frames = new MacVideoFrames();
            var at = Math.Min(0.1, Math.Max(0, frames.GetDurationSeconds(videoPath) / 2));
            var written = await frames.ExtractAsync(videoPath, directory, [at], token).ConfigureAwait(false);
            return written.Count > 0 && File.Exists(written[0]) ? written[0] : null;
        }
        catch (VideoStudioException)
        {
            return null;
        }
        finally
        {
            gate.Release();
        }
    }
}
