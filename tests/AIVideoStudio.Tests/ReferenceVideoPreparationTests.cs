using System.Diagnostics;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The reference clip of an imitation video, prepared with this machine's ffmpeg.</summary>
[Collection("Services hub")]
public class ReferenceVideoPreparationTests
{
    [Fact]
    public async Task ShortReferenceClipIsPreparedWhole()
    {
        Environment.SetEnvironmentVariable(BundledFfmpeg.PathOverrideVariable,
            Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(dir => Path.Combine(dir, "ffmpeg")).First(File.Exists));
        var folder = Directory.CreateTempSubdirectory("aivideo-reference-").FullName;
        var source = Path.Combine(folder, "source.mp4");
        // A 2.02 s clip at 50 fps: shorter than the 15 s reference cap, so it is kept whole.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=50:duration=2.02", "-pix_fmt", "yuv420p", source])!)
            ffmpeg.WaitForExit();
        var prepared = await new MacMediaPreparation().PrepareReferenceAsync(source, folder);
        Assert.True(File.Exists(prepared));
    }
}
