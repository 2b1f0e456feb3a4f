namespace AIVideoStudio.Core.Services;

/// <summary>
/// No-op default for platform-specific output publishers.
/// </summary>
public sealed class NullOutputPublisher : IOutputPublisher
{
    /// <summary>
    /// Calls are accepted and ignored, so callers need no null check before publishing.
    /// </summary>
    public void Publish(string videoPath, string title)
    {
        // Intentionally no-op.
    }
}

/// <summary>
/// Provides a process-wide output publisher default.
/// </summary>
public static class OutputPublishing
{
    /// <summary>
    /// This is shared by the whole process. Replacing it affects every later caller.
    /// </summary>
    public static IOutputPublisher Current { get; set; } = new NullOutputPublisher();
}
