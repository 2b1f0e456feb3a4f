namespace AIVideoStudio.Core.Services;

/// <summary>Keep a workflow resumable on devices that can suspend responsive background work.</summary>
public interface IJobKeepAlive
{
    void SetActive(bool active, string description);
}

/// <summary>
/// Default no-op used where the platform cannot suspend background work.
/// </summary>
public sealed class NullJobKeepAlive : IJobKeepAlive
{
    public void SetActive(bool active, string description)
    {
    }
}

public static class JobKeepAlive
{
    /// <summary>
    /// Process-wide hook; replace it at startup on platforms that need keep-alive.
    /// </summary>
    public static IJobKeepAlive Current { get; set; } = new NullJobKeepAlive();
}
