/*
 * Holds one blank-import mapping's selection, progress, phase and error, and runs at most one
 * background operation at a time through a replaceable SupplierImportActivity. StartAsync sets
 * Phase to the running value, and when the operation ends it becomes completed, Stopped or Failed.
 * Stop cancels through the current activity. Dispose releases it, and later calls then throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Serializes work for one blank mapping and owns the replaceable cancellation material/editor
/// identifiers while retaining read-only access to the confirmed plan.
/// </summary>
public sealed class BlankImportSession : IDisposable
{
    /// <summary>
    /// Replaced after a cancelled run, so Activity can return a different instance over time.
    /// </summary>
    SupplierImportActivity _activity = new();
    bool _disposed;

    public SupplierImportPlan Plan { get; }
    public SupplierImportActivity Activity => _activity;
    public IReadOnlyList<SupplierImportStyle> SelectedStyles { get; private set; } = Array.Empty<SupplierImportStyle>();
    public BlankImportProgress Progress { get; private set; } = new(string.Empty, 0, 0, 0, 0, string.Empty, "等待操作");
    public string Error { get; private set; } = string.Empty;
    public Task? Worker { get; private set; }
    public BlankImportPhase Phase { get; private set; }
    public BlankImportPhase? LastRunPhase { get; private set; }
    public bool Running => Worker is { IsCompleted: false };
    public BlankImportSession(SupplierImportPlan plan) => Plan = plan;

    public void SetSelection(IEnumerable<SupplierImportStyle> styles)
    {
        ThrowIfDisposed();
        if (Running) { throw new InvalidOperationException("分析进行中不能修改选择。"); }
        SelectedStyles = [.. styles];
    }

    public void Update(BlankImportProgress progress)
    {
        ThrowIfDisposed();
        Progress = progress;
    }

    public Task StartAsync(BlankImportPhase running, BlankImportPhase completed, Func<CancellationToken, Task> operation)
    {
        ThrowIfDisposed();
        // A second start while running returns the existing task; the new operation is neither
        // queued nor run.
        if (Running) { return Worker!; }
        // A token already cancelled would end the new run at once, so the old activity is disposed
        // and a fresh one is created.
        if (_activity.Cancellation.IsCancellationRequested)
        {
            _activity.Dispose();
            _activity = new SupplierImportActivity();
        }
        Error = "";
        // LastRunPhase keeps the running phase after Phase moves to its outcome.
        LastRunPhase = Phase = running;
        Worker = _activity.Run(async () =>
        {
            try
            {
                await operation(_activity.Cancellation.Token);
                Phase = completed;
            }
            catch (OperationCanceledException)
            {
                Phase = BlankImportPhase.Stopped;
                // Rethrown so anyone awaiting Worker still sees the cancellation or failure.
                throw;
            }
            catch (Exception exception)
            {
                Error = exception.Message;
                Phase = BlankImportPhase.Failed;
                throw;
            }
        });
        return Worker;
    }

    public void Stop()
    {
        ThrowIfDisposed();
        _activity.Stop();
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        _activity.Dispose();
    }
    void ThrowIfDisposed() { if (_disposed) { throw new ObjectDisposedException(nameof(BlankImportSession)); } }
}
