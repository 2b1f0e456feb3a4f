/*
 * Performs a single automatic macOS update check. It hands the result on only when the check
 * succeeded, reports an update, and the caller still owns it. Disposing cancels the request, and
 * cancellation and every other exception are swallowed.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac.Updates;

/// <summary>Runs the one startup check without weakening the shared update algorithm.</summary>
internal sealed class MacStartupUpdateCheck : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private int started;

    internal async Task RunAsync(AppSettings settings, HttpClient http, Func<bool> owns, Action<UpdateCheckResult> available)
    {
        // The flag is set before the other conditions are tested, so even a call turned away by
        // the settings uses up the one run.
        if (Interlocked.Exchange(ref started, 1) != 0 || !settings.AutoCheckUpdates || !owns() || lifetime.IsCancellationRequested) return;
        // The request reads the base address from a clone, so edits to the settings during the
        // await do not affect it.
        var snapshot = settings.Clone();
        try
        {
            var result = await new UpdateService(http).CheckAsync(snapshot.CloudBaseUrl, lifetime.Token, "macos");
            // Ownership and cancellation are tested again because they may have changed while the
            // request was awaited.
            if (!lifetime.IsCancellationRequested && owns() && result.Succeeded && result.HasUpdate) available(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    public void Dispose() => lifetime.Cancel();
}
