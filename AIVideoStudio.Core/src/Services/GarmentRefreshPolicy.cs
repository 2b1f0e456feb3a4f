namespace AIVideoStudio.Core.Services;

/// <summary>Classifies non-terminal job states that still need polling.</summary>
public static class GarmentRefreshPolicy
{
    /// <summary>
    /// Only these three states count as active; any other or unknown state ends polling. An empty
    /// sequence gives false.
    /// </summary>
    public static bool NeedsPolling(IEnumerable<string> states) =>
        states.Any(state => state == "QUEUED" || state == "RUNNING" || state == "PENDING_IMAGES");
}
