/*
 * Renders a copy of a video whose audio is a chosen music file, cut to a fixed length. The music
 * can be mixed over the video's own audio at a given volume. The video stream is copied unchanged,
 * the result is written to a temporary file first, and that file is moved onto outputPath only
 * after ffmpeg succeeds.
 */
using System.Diagnostics;
using System.Globalization;

namespace AIVideoStudio.App.Platform;

/// <summary>
/// Replaces embedded AI audio with a selected audio track.
/// </summary>
public static class OotdMusicMuxer
{
    /// <summary>
    /// Trims the music from musicStartSeconds, fades its edges, pads/trims it to
    /// durationSeconds, then muxes it with the video.
    /// </summary>
    public static async Task<string> ReplaceAudioAsync(
        string videoPath, string musicPath, string outputPath,
        double musicStartSeconds, int durationSeconds,
        double musicVolume = 1, double ambientVolume = 0,
        Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("找不到成片。", videoPath);
        if (!File.Exists(musicPath))
            throw new FileNotFoundException("找不到音乐文件。", musicPath);

        // Looks for ffmpeg in three places in order: the bundled executable, the AIVIDEO_FFMPEG
        // environment variable, then plain "ffmpeg" on the PATH.
        var ffmpeg = AIVideoStudio.Core.Services.BundledFfmpeg.Locate(null, "ffmpeg.exe");
        if (string.IsNullOrWhiteSpace(ffmpeg) || !File.Exists(ffmpeg))
        {
            ffmpeg = Environment.GetEnvironmentVariable("AIVIDEO_FFMPEG")?.Trim();
        }
        if (string.IsNullOrWhiteSpace(ffmpeg))
        {
            ffmpeg = "ffmpeg"; // PATH on macOS/Linux
        }

        var dur = durationSeconds.ToString(CultureInfo.InvariantCulture);
        var start = musicStartSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        // The fade-out starts 0.6 s before the end, so a 10 s clip fades from 9.4 s. Clips shorter
        // than 0.6 s start the fade at 0.
        var fadeOut = Math.Max(0, durationSeconds - 0.6).ToString("0.###", CultureInfo.InvariantCulture);
        var mvol = musicVolume.ToString("0.###", CultureInfo.InvariantCulture);
        var vol = $"volume={mvol},afade=t=in:st=0:d=0.25,"
                + $"afade=t=out:st={fadeOut}:d=0.6";
        var music = $"[1:a]atrim=start={start}:duration={dur},"
                  + $"asetpts=PTS-STARTPTS,{vol},apad=whole_dur={dur}";
        // With a positive ambientVolume, the video's own audio is scaled and mixed under the
        // music, and amix takes its length from that first input. Otherwise the music alone
        // becomes the track.
        var fc = ambientVolume > 0
            ? $"[0:a]volume={ambientVolume.ToString("0.###", CultureInfo.InvariantCulture)},asetpts=PTS-STARTPTS[amb];"
              + $"{music}[mus];[amb][mus]amix=inputs=2:duration=first:dropout_transition=0[a]"
            : $"{music}[a]";

        var temp = outputPath + ".tmp.mp4";
        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var args = new List<string>
        {
            "-v", "error", "-y",
            "-i", videoPath,
            "-i", musicPath,
            "-filter_complex", fc,
            "-map", "0:v:0", "-map", "[a]",
            "-c:v", "copy",
            "-c:a", "aac", "-b:a", "192k",
            "-t", dur,
            temp,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        log?.Invoke($"音乐：{Path.GetFileName(musicPath)} @ {start}s，输出 {Path.GetFileName(outputPath)}");
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("无法启动 ffmpeg。");
        string stderr;
        try
        {
            // Standard error is read to the end before waiting, so it holds ffmpeg's error text
            // for the failure message.
            stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the ffmpeg process tree is killed before the exception is rethrown.
            try { process.Kill(entireProcessTree: true); } catch (Exception) { }
            throw;
        }
        if (process.ExitCode != 0 || !File.Exists(temp))
        {
            // A partial temporary file is removed before the error is raised.
            if (File.Exists(temp)) File.Delete(temp);
            throw new InvalidOperationException($"替换音乐失败（ffmpeg {process.ExitCode}）：{stderr.Trim()}");
        }

        File.Move(temp, outputPath, overwrite: true);
        log?.Invoke("音乐：已替换音轨。");
        return outputPath;
    }
}
