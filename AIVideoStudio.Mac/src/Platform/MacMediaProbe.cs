namespace AIVideoStudio.Mac.Platform;

/// <summary>
/// One elementary stream from <c>ffprobe -show_streams</c>. Anamorphic footage
/// stores pixels that are not square: a 720×480 frame with an SAR of 10/11 plays
/// back narrower than it is stored, so the SAR is kept alongside the stored size.
/// </summary>
public sealed record MacMediaTrack(
    string Kind,
    string Codec,
    /// <summary>Stored frame width in pixels before any SAR expansion.</summary>
    int Width,
    int Height,
    double DurationSeconds,
    double SampleAspectRatio,
    double RotationDegrees,
    int Index,
    bool AttachedPicture)
{
    /// <summary>
    /// Width over height after both the sample aspect ratio and the rotation are
    /// applied — the shape the viewer will actually show. Zero when the track has
    /// no frame height.
    /// </summary>
    public double DisplayAspectRatio
    {
        get
        {
            // Zero height returns 0 before the unrotated branch divides by Height.
            if (Height == 0)
            {
                return 0;
            }

            // A quarter-turn metadata rotation swaps the two dimensions on screen.
            var quarterTurn = Math.Abs(RotationDegrees % 180) > 45;
            // Rotations of 90, -90 and 270 all count as quarter turns, so 1920×1080 with SAR 1
            // rotated 90 gives 1080 / 1920 = 0.5625.
            return quarterTurn
                ? Height / (Width * SampleAspectRatio)
                : Width * SampleAspectRatio / Height;
        }
    }
}

/// <summary>
/// What the Mac editor asks of <c>ffprobe</c>: how long a file is, which
/// stream is its picture and whether it carries an audio track.
/// </summary>
public sealed record MacMediaProbe(
    double DurationSeconds,
    IReadOnlyList<MacMediaTrack> Tracks)
{
    /// <summary>
    /// Cover art is reported as a video stream flagged as an attached picture, so it is skipped.
    /// This is null when the file has only cover art or no video.
    /// </summary>
    public MacMediaTrack? Video => Tracks.FirstOrDefault(t => t.Kind == "video" && !t.AttachedPicture);

    /// <summary>
    /// Any audio stream counts, whatever its codec or position.
    /// </summary>
    public bool HasAudio => Tracks.Any(t => t.Kind == "audio");
}
