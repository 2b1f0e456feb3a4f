/*
 * Limits concurrent image-shot work to an adjustable capacity and queues extra callers in FIFO
 * order. AcquireAsync returns a lease at once when a slot is free, or else a pending task backed
 * by a queued Waiter. Disposing a lease calls Release, which frees the slot and pumps the queue.
 * Configure changes the capacity and pumps too, so raising it wakes waiters at once. One lock
 * guards the counters and the queue, and cancellation registrations are disposed outside it.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 出图的执行配额与「当前有几路正在跑」分开记录。
/// 配额是可变的：换配额时，等待中的作立刻按新配额调度。
/// </summary>
public sealed class ImageShotPool
{
    private readonly object _gate = new();
    private readonly LinkedList<Waiter> _waiters = new();
    private int _capacity = 1;
    private int _inFlight;

    public int Capacity
    {
        get { lock (_gate) { return _capacity; } }
    }

    public int InFlight
    {
        get { lock (_gate) { return _inFlight; } }
    }

    public int Waiting
    {
        get { lock (_gate) { return _waiters.Count; } }
    }

    /// <summary>换一份新配额，返回旧值，并立刻按新配额放行等待中的作。</summary>
    public int Configure(int capacity)
    {
        int previous;
        List<System.Threading.CancellationTokenRegistration> registrations;
        lock (_gate)
        {
            previous = _capacity;
            // Capacity never drops below 1, so Configure(0) or Configure(-3) gives 1; with 1 in
            // flight and 5 waiting, Configure(4) grants 3, leaving 4 in flight and 2 waiting.
            _capacity = Math.Max(1, capacity);
            registrations = PumpLocked();
        }
        // Disposing a registration waits for a running callback, and that callback takes _gate in
        // Cancel, so this is done outside the lock.
        DisposeAll(registrations);
        return previous;
    }

    public Task<IDisposable> AcquireAsync(System.Threading.CancellationToken cancellationToken)
    {
        // An already-cancelled token fails without queuing or taking a slot.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<IDisposable>(cancellationToken);
        }
        lock (_gate)
        {
            if (_inFlight < _capacity)
            {
                _inFlight++;
                return Task.FromResult<IDisposable>(new Lease(this));
            }
            var waiter = new Waiter(cancellationToken);
            waiter.Node = _waiters.AddLast(waiter);
            if (cancellationToken.CanBeCanceled)
            {
                // If the token is cancelled after the check above, Register runs the callback
                // inline; Cancel re-enters the lock (Monitor is reentrant) and removes the waiter.
                waiter.Registration = cancellationToken.Register(static state =>
                {
                    var (pool, target) = ((ImageShotPool Pool, Waiter Waiter))state!;
                    pool.Cancel(target);
                }, (this, waiter));
            }
            return waiter.Task;
        }
    }

    private void Cancel(Waiter waiter)
    {
        lock (_gate)
        {
            var node = waiter.Node;
            // Node is cleared under the lock when a waiter is granted or cancelled, so only one of
            // the two ever acts on it.
            if (node == null)
            {
                return;
            }
            _waiters.Remove(node);
            waiter.Node = null;
        }
        // Completed outside the lock; the asynchronous-continuation option keeps the awaiting code
        // from running inline.
        waiter.Completion.TrySetCanceled(waiter.Token);
    }

    private void Release()
    {
        List<System.Threading.CancellationTokenRegistration> registrations;
        lock (_gate)
        {
            // Guards the count against going below zero.
            if (_inFlight > 0)
            {
                _inFlight--;
            }
            registrations = PumpLocked();
        }
        DisposeAll(registrations);
    }

    private List<System.Threading.CancellationTokenRegistration> PumpLocked()
    {
        List<System.Threading.CancellationTokenRegistration> disposable = null;
        // Grants go to the oldest waiter first, until the slots are full or the queue is empty.
        while (_inFlight < _capacity && _waiters.First is { } node)
        {
            _waiters.RemoveFirst();
            var waiter = node.Value;
            waiter.Node = null;
            _inFlight++;
            // If the completion has already finished, the slot is handed back; only granted
            // waiters' registrations are collected for disposal.
            if (waiter.Completion.TrySetResult(new Lease(this)))
            {
                (disposable ??= new List<System.Threading.CancellationTokenRegistration>()).Add(waiter.Registration);
            }
            else
            {
                _inFlight--;
            }
        }
        // Null when nothing was granted; DisposeAll accepts null.
        return disposable;
    }

    private static void DisposeAll(List<System.Threading.CancellationTokenRegistration> registrations)
    {
        if (registrations == null)
        {
            return;
        }
        foreach (var registration in registrations)
        {
            try
            {
                registration.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private sealed class Waiter
    {
        public readonly System.Threading.CancellationToken Token;
        public readonly TaskCompletionSource<IDisposable> Completion;
        public LinkedListNode<Waiter> Node;
        public System.Threading.CancellationTokenRegistration Registration;

        public Waiter(System.Threading.CancellationToken token)
        {
            Token = token;
            // TrySetResult runs under _gate in PumpLocked, so continuations must not run inline
            // while the lock is held.
            Completion = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task<IDisposable> Task => Completion.Task;
    }

    private sealed class Lease : IDisposable
    {
        private ImageShotPool _pool;

        public Lease(ImageShotPool pool)
        {
            _pool = pool;
        }

        public void Dispose()
        {
            // Exchange clears the pool reference, so only the first Dispose releases the slot.
            System.Threading.Interlocked.Exchange(ref _pool, null)?.Release();
        }
    }
}
