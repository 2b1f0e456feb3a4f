using System.Diagnostics;

namespace AIVideoStudio.Core.Services;

/// <summary>Locates and runs the bundled FFmpeg.</summary>
public static class BundledFfmpeg
{
    public const string PathOverrideVariable = "AIVIDEO_FFMPEG";
    public const string ForceFallbackVariable = "AIVIDEO_FORCE_FFMPEG_FALLBACK";
    public const string BuildConfigurationFileName = "BUILD-CONFIGURATION.txt";

    public static bool ForceFallbackForTests { get; set; }

    public static bool IsFallbackForced
        => ForceFallbackForTests || Environment.GetEnvironmentVariable(ForceFallbackVariable) == "1";

    /// <summary>The space-separated flags of the <c>CONFIGURE_FLAGS:</c> line, or none when the file or
    /// the line is missing.</summary>
    public static string[] ReadConfigureFlags(string buildConfigurationFile)
    {
        if (!File.Exists(buildConfigurationFile))
            return [];
        foreach (string line in File.ReadLines(buildConfigurationFile))
        {
            // Only the first CONFIGURE_FLAGS line is read; later ones are ignored.
            if (line.StartsWith("CONFIGURE_FLAGS:", StringComparison.Ordinal))
                return line["CONFIGURE_FLAGS:".Length..]
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        return [];
    }

    /// <summary>LGPL posture of the build: no <c>--enable-gpl</c>, no GPL encoder, and an HEVC decoder.</summary>
    public static bool IsLgplBuild(string buildConfigurationFile, out string reason)
    {
        string[] flags = ReadConfigureFlags(buildConfigurationFile);
        // An empty flag list cannot prove LGPL, so it fails rather than passing by default.
        if (flags.Length == 0)
        {
            reason = "读不到 CONFIGURE_FLAGS 行 —— 无法证明它是 LGPL 构建";
            return false;
        }
        if (flags.Any(f => f.Equals("--enable-gpl", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "启用项里有 --enable-gpl";
            return false;
        }
        // Substring match, so any flag naming libx264 or libx265, such as an enable switch, fails
        // the check.
        if (flags.Any(f => f.Contains("libx264", StringComparison.OrdinalIgnoreCase)
                          || f.Contains("libx265", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "启用项里有 libx264/libx265（GPL 编码库）";
            return false;
        }
        // Any flag containing "hevc" satisfies this; the real proof of decoding is a clean
        // null-output run.
        if (!flags.Any(f => f.Contains("hevc", StringComparison.OrdinalIgnoreCase)))
        {
            reason = "启用项里没有 hevc 解码器 —— 这个二进制解不了客户那条 H.265 素材";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>Search order: the ffmpeg folder beside the app, the app folder itself, then upward to a
    /// repo root — that last leg lets runs out of build folders, where the bundle is not literally next
    /// to the project, find the same binary the UI ships. Returns <see langword="null"/> when nothing is
    /// bundled and no override is set: callers report a named error rather than falling back to a
    /// different ffmpeg.</summary>
    public static string? Locate(string? baseDirectory = null, string fileName = "ffmpeg.exe")
    {
        string? overridden = Environment.GetEnvironmentVariable(PathOverrideVariable);
        // A set override is final: if its file is missing the result is null rather than searching
        // the bundle.
        if (!string.IsNullOrWhiteSpace(overridden))
            return File.Exists(overridden) ? Path.GetFullPath(overridden) : null;

        string start = baseDirectory ?? AppContext.BaseDirectory;
        foreach (string candidate in Candidates(start, fileName))
        {
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string baseDirectory, string fileName)
    {
        yield return Path.Combine(baseDirectory, "ffmpeg", fileName);
        yield return Path.Combine(baseDirectory, fileName);
        var dir = new DirectoryInfo(baseDirectory);
        // Walks the start folder and up to three parents; the first two candidates repeat the
        // depth-0 pair, which is harmless since the first existing file wins.
        for (var depth = 0; dir is not null && depth < 4; depth++, dir = dir.Parent)
        {
            yield return Path.Combine(dir.FullName, "ffmpeg", fileName);
            yield return Path.Combine(dir.FullName, fileName);
        }
    }

    /// <summary>Runs the bundled binary with <see cref="ProcessStartInfo.ArgumentList"/> (never string
    /// concatenation) and captures both streams — ffmpeg reports failure with stderr, and a clean
    /// <c>-f null -</c> decode is the load-bearing test of a codec build.</summary>
    public static async Task<FfmpegRun> RunAsync(
        string executablePath,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        var si = new ProcessStartInfo(executablePath)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string argument in arguments) si.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = si };
        try
        {
            // Start failures report ExitCode -1 and Started false; callers must check Started
            // before trusting the exit code.
            if (!process.Start()) return new FfmpegRun(false, -1, "ffmpeg 没能启动（" + executablePath + "）");
        }
        catch (Exception ex)
        {
            return new FfmpegRun(false, -1, $"启动不了随包解码器（{executablePath}）：{ex.GetType().Name}: {ex.Message}");
        }

        // WaitForExitAsync resolves at process exit and does not guarantee either stream is finished
        // reading. Stream EOF is the reliable "read everything" point, after which the exit code is final.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        // Both streams are drained together so neither pipe can fill and stall ffmpeg while the
        // other is read.
        try
        {
            await Task.WhenAll(stderrTask, stdoutTask).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (Exception) { }
            throw;
        }

        string stderr = stderrTask.Result.Trim();
        string stdout = stdoutTask.Result.Trim();
        // Empty streams are dropped from the join, so output never starts or ends with a bare
        // separator.
        string combined = string.Join(" / ", new[] { stderr, stdout }.Where(s => s.Length > 0));
        return new FfmpegRun(true, process.ExitCode, combined.Length > 0 ? combined : "（没有 stderr/stdout 输出）");
    }

    /// <summary>Outcome of one ffmpeg run: whether it started, its exit code (-1 when it never started),
    /// and its combined output.</summary>
    public readonly record struct FfmpegRun(bool Started, int ExitCode, string Output);
}
