namespace AIVideoStudio.Core.Services;

/// <summary>Keeps directly visible history previews small and predictable.</summary>
public static class HistoryInlinePreviews
{
    public const int ImageLimit = 3;
    public const int VideoLimit = 1;

    /// <summary>
    /// Negative counts become 0; e.g. 5 available images show 3 and 2 videos show 1.
    /// </summary>
    public static int VisibleCount(bool isVideo, int available) =>
        Math.Clamp(available, 0, isVideo ? VideoLimit : ImageLimit);
}
