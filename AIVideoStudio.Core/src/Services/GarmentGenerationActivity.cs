/*
 * Holds the keys currently running under a lock, so each key can start only once until it
 * completes.
 */
namespace AIVideoStudio.Core.Services;
public sealed class GarmentGenerationActivity
{
    private readonly HashSet<string> _running = new();
    public bool TryStart(string key) { lock (_running) return _running.Add(key); }
    public void Complete(string key) { lock (_running) _running.Remove(key); }
}
