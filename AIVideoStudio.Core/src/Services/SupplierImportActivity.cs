/*
 * Tracks the task of the one running supplier import and cancels it through a single shared token
 * source.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>Owns cancellation for asynchronous supplier import work; only one operation runs at a time.</summary>
public sealed class SupplierImportActivity : IDisposable
{
    public CancellationTokenSource Cancellation { get; } = new();
    public Task Completion { get; private set; } = Task.CompletedTask;
    public string Status { get; set; } = "";
    private bool _disposed;
    public bool Running => !Completion.IsCompleted;

    public Task Run(Func<Task> operation)
    {
        if (Running) throw new InvalidOperationException("供应商任务正在运行。");
        Completion = Execute(operation);
        return Completion;
    }

    private async Task Execute(Func<Task> operation)
    {
        // This check sits inside the async method, so a prior Stop gives a canceled task instead
        // of a throw from Run; the source is never reset.
        Cancellation.Token.ThrowIfCancellationRequested();
        await operation();
    }

    public void Stop()
    {
        if (!_disposed) Cancellation.Cancel();
    }

    public void Dispose()
    {
        _disposed = true;
        Cancellation.Dispose();
    }
}
