// Stands in for macOS AVFoundation (AVPlayer, AVPlayerItem, AVPlayerLayer). A plain stand-in
// player: an item is read with ffprobe (Debian ffmpeg) for its duration and becomes ReadyToPlay
// or Failed; the player keeps a playback clock (rate, current time, seeks, end notification)
// but renders no picture or sound.
using System.Diagnostics;
using System.Globalization;
using CoreMedia;
using Foundation;

namespace AVFoundation;

public enum AVPlayerItemStatus
{
    Unknown = 0,
    ReadyToPlay = 1,
    Failed = 2
}

public static class AVPlayerLayer
{
    public static NSString GravityResizeAspect { get; } = new("AVLayerVideoGravityResizeAspect");
}

public class AVPlayerItem : NSObject
{
    public static NSString DidPlayToEndTimeNotification { get; } = new("AVPlayerItemDidPlayToEndTimeNotification");

    private AVPlayerItem(string path)
    {
        Path = path;
        _ = Task.Run(Load);
    }

    internal string Path { get; }
    public AVPlayerItemStatus Status { get; private set; }
    public NSError? Error { get; private set; }
    public CMTime Duration { get; private set; } = CMTime.Indefinite;

    /// <summary>
    /// A URL with no path throws here, whereas AVFoundation does not throw on creation and also
    /// plays network URLs.
    /// </summary>
    public static AVPlayerItem FromUrl(NSUrl url)
        => new(url.Path ?? throw new ArgumentException("Only file URLs can be played here.", nameof(url)));

    /// <summary>
    /// An empty body in this stub: AVFoundation cancels pending seeks and calls their completion
    /// handlers with false, but here every seek has already completed.
    /// </summary>
    public void CancelPendingSeeks() { }

    private void Load()
    {
        var seconds = ProbeDuration(Path, out var error);
        if (seconds is { } value)
        {
            Duration = CMTime.FromSeconds(value, 600);
            Status = AVPlayerItemStatus.ReadyToPlay;
        }
        else
        {
            Error = new NSError("AVFoundationErrorDomain", -11828, error);
            Status = AVPlayerItemStatus.Failed;
        }
        DidChangeValue("status");
    }

    private static double? ProbeDuration(string path, out string error)
    {
        error = "";
        var ffprobe = Environment.GetEnvironmentVariable("AIVIDEO_FFMPEG") is { Length: > 0 } ffmpeg
            ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe")
            : "ffprobe";
        var start = new ProcessStartInfo(File.Exists(ffprobe) ? ffprobe : "ffprobe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path })
            start.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(start)!;
            var stderr = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            error = stderr.Result.Trim();
            if (process.ExitCode == 0 && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
                return seconds;
            if (error.Length == 0) error = "The media could not be read.";
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}

public class AVPlayer : NSObject
{
    private readonly object gate = new();
    private readonly Stopwatch clock = new();
    private double origin;
    private Timer? endTimer;
    private float rate;

    private AVPlayer(AVPlayerItem item) => CurrentItem = item;

    public static AVPlayer FromPlayerItem(AVPlayerItem item) => new(item);

    public AVPlayerItem? CurrentItem { get; private set; }

    public float Rate
    {
        get { lock (gate) return rate; }
    }

    public CMTime CurrentTime
    {
        get { lock (gate) return CMTime.FromSeconds(Position(), 600); }
    }

    public void Play()
    {
        lock (gate)
        {
            // Play before the item is ReadyToPlay is ignored in this stub, while AVFoundation sets
            // the rate to 1 and starts playback once the item becomes ready.
            if (CurrentItem?.Status != AVPlayerItemStatus.ReadyToPlay || rate > 0) return;
            rate = 1;
            clock.Restart();
            ScheduleEnd();
        }
        DidChangeValue("rate");
    }

    public void Pause()
    {
        lock (gate)
        {
            if (rate == 0) return;
            origin = Position();
            rate = 0;
            clock.Reset();
            endTimer?.Dispose();
            endTimer = null;
        }
        DidChangeValue("rate");
    }

    /// <summary>
    /// Both tolerances are ignored and the completion always gets true, unlike AVFoundation, which
    /// honours the tolerances and passes false to a seek that is interrupted.
    /// </summary>
    public void Seek(CMTime time, CMTime toleranceBefore, CMTime toleranceAfter, Action<bool> completion)
    {
        lock (gate)
        {
            var duration = CurrentItem?.Duration.Seconds ?? 0;
            origin = Math.Clamp(time.Seconds, 0, double.IsFinite(duration) ? duration : 0);
            if (rate > 0) { clock.Restart(); ScheduleEnd(); }
        }
        ThreadPool.QueueUserWorkItem(_ => completion(true));
    }

    public void ReplaceCurrentItemWithPlayerItem(AVPlayerItem? item)
    {
        Pause();
        lock (gate)
        {
            CurrentItem = item;
            origin = 0;
        }
    }

    private double Position()
    {
        var duration = CurrentItem?.Duration.Seconds ?? 0;
        var position = origin + clock.Elapsed.TotalSeconds * rate;
        return double.IsFinite(duration) ? Math.Min(position, duration) : position;
    }

    private void ScheduleEnd()
    {
        endTimer?.Dispose();
        var item = CurrentItem;
        var remaining = (item?.Duration.Seconds ?? 0) - origin;
        if (item is null || !double.IsFinite(remaining)) return;
        endTimer = new Timer(_ =>
        {
            lock (gate)
            {
                if (CurrentItem != item || rate == 0) return;
                origin = item.Duration.Seconds;
                rate = 0;
                clock.Reset();
            }
            DidChangeValue("rate");
            NSNotificationCenter.DefaultCenter.PostNotificationName(AVPlayerItem.DidPlayToEndTimeNotification, item);
        }, null, TimeSpan.FromSeconds(Math.Max(0, remaining)), Timeout.InfiniteTimeSpan);
    }

    protected override void Dispose(bool disposing)
    {
        lock (gate)
        {
            endTimer?.Dispose();
            endTimer = null;
        }
    }
}
