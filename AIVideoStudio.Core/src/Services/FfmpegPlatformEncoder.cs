namespace AIVideoStudio.Core.Services;

public static class FfmpegPlatformEncoder
{
    public static bool IsMacOS => OperatingSystem.IsMacOS();
    /// <summary>
    /// macOS uses the VideoToolbox encoder, Windows the Media Foundation encoders, and Linux
    /// ffmpeg's own libx264 and aac.
    /// </summary>
    public static string Video => IsMacOS ? "h264_videotoolbox" : OperatingSystem.IsWindows() ? "h264_mf" : "libx264";
    public static string Audio => IsMacOS ? "aac" : OperatingSystem.IsWindows() ? "aac_mf" : "aac";
    /// <summary>The High profile as the encoder names it: Media Foundation by number, libx264 by name.</summary>
    public static string HighProfile => OperatingSystem.IsWindows() ? "100" : "high";
    public static void AppendVideo(List<string> arguments, int kbps, bool highProfile = false)
    {
        arguments.AddRange(["-c:v", Video]);
        // On macOS software fallback is allowed and baseline profile is forced, which ignores
        // highProfile.
        if (IsMacOS) arguments.AddRange(["-allow_sw", "1", "-profile:v", "baseline"]);
        else if (highProfile) arguments.AddRange(["-profile:v", HighProfile]);
        // B-frames are disabled and a keyframe is forced every 30 frames.
        arguments.AddRange(["-b:v", $"{kbps}k", "-pix_fmt", "yuv420p", "-bf", "0", "-g", "30", "-keyint_min", "30"]);
    }
    public static void AppendAudio(List<string> arguments, int kbps = 128, int sampleRate = 44100)
        => arguments.AddRange(["-c:a", Audio, "-b:a", $"{kbps}k", "-ar", $"{sampleRate}", "-ac", "2"]);
}
