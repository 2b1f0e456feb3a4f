/*
 * Debounces and merges refresh requests. A request arriving while a drain is pending joins it,
 * replaces the delegate to run and bumps a version. DrainAsync waits the interval and then runs
 * the latest delegate. It repeats if newer requests arrived during the run, so a burst ends with a
 * run of the most recent delegate.
 */
namespace AIVideoStudio.Core.Services;

public sealed class CoalescedRefresh {
    private readonly TimeSpan interval;
    private readonly object _sync=new();
    private Task? _running;
    private CancellationToken _runningToken;
    private Func<Task>? _refresh;
    private long _version;
    public CoalescedRefresh(TimeSpan interval){this.interval=interval;}
    public Task RequestAsync(Func<Task> refresh,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        TaskCompletionSource completion;
        Task running;
        lock(_sync)
        {
            _version++;
            _refresh=refresh;
            // Joining callers share the running task, and their own tokens are checked only on
            // entry; only the starting caller's token cancels the drain. A drain whose token is
            // already cancelled is not joined, so a fresh one starts.
            if(_running is {IsCompleted:false}current && !_runningToken.IsCancellationRequested)
                return current;
            // RunContinuationsAsynchronously keeps awaiting callers from running inline on the
            // drain's thread when the task completes.
            completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
            _runningToken=ct;
            _running=completion.Task;
            _=DrainAsync(completion,ct);
            running=completion.Task;
        }
        return running;
    }
    private async Task DrainAsync(TaskCompletionSource completion,CancellationToken ct)
    {
        try
        {
            while(true)
            {
                await Task.Delay(interval,ct);
                Func<Task> refresh;
                long version;
                // If a newer drain has replaced this one, it ends as cancelled without running the
                // delegate.
                lock(_sync){if(!ReferenceEquals(_running,completion.Task)){completion.TrySetCanceled(ct);return;}version=_version;refresh=_refresh!;}
                await refresh();
                lock(_sync)
                {
                    if(ReferenceEquals(_running,completion.Task))
                    {
                        // A request during the refresh changes the version, so the loop waits
                        // again and runs the newest delegate; for example, a request mid-run
                        // causes a second run one interval later.
                        if(_version!=version)continue;
                        _running=null;
                    }
                }
                break;
            }
            completion.TrySetResult();
        }
        catch(OperationCanceledException error){completion.TrySetCanceled(error.CancellationToken);}
        catch(Exception error){completion.TrySetException(error);}
        finally
        {
            lock(_sync)
            {
                // Clearing only its own task lets the next request start a fresh drain after a
                // failure or cancellation, without disturbing a newer drain.
                if(ReferenceEquals(_running,completion.Task))_running=null;
            }
        }
    }
}
