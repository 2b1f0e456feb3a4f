using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Restarting the process clears the in-memory shot text. Every shot without prompt text
/// reloads its persisted prompt file before use.
/// </summary>
public static class ClientShootPromptFiles
{
    public static int EnsureLoaded(JobRecord job)
    {
        ClientShootJobSpec? spec = job.ClientShoot;
        if (spec == null) return 0;
        int loaded = 0;
        foreach (ClientShootShot shot in spec.Shots)
        {
            // Existing prompt text is never overwritten, and shots with no stored path are
            // skipped.
            if (!string.IsNullOrWhiteSpace(shot.Prompt) || string.IsNullOrWhiteSpace(shot.PromptPath)) continue;
            try
            {
                // A missing file leaves the prompt empty and is not counted.
                if (!File.Exists(shot.PromptPath)) continue;
                shot.Prompt = File.ReadAllText(shot.PromptPath);
                loaded++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The shot then skips like any other externally removed artifact.
            }
        }
        // The return value counts prompts actually reloaded, not shots examined.
        return loaded;
    }
}
