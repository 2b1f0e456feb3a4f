namespace AIVideoStudio.Core.Services;

/// <summary>
/// Ensures only one application instance runs at a time. A per-session
/// named Mutex is the standard desktop-app pattern: the OS arbitrates ownership
/// without any port, lock file, or IPC handshake.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    public const string DefaultMutexName = @"Local\AIVideoStudio.AVIDEO.SingleInstance";

    private readonly Mutex _mutex;
    private bool _disposed;

    private SingleInstanceGuard(Mutex mutex, bool acquired, bool alreadyHeld)
    {
        _mutex = mutex;
        Acquired = acquired;
        AlreadyHeld = alreadyHeld;
    }

    /// <summary>True when this process now owns the mutex and may start.</summary>
    public bool Acquired { get; }

    /// <summary>True when another instance owned the mutex at acquisition time.</summary>
    public bool AlreadyHeld { get; }

    /// <summary>
    /// Acquires the guard. Never throws: if the OS refuses the mutex
    /// (<c>UnauthorizedAccessException</c> etc.), the guard returns Acquired: true
    /// so a security policy cannot make the app refuse to launch.
    /// </summary>
    public static SingleInstanceGuard Acquire(string mutexName = DefaultMutexName)
    {
        Mutex mutex;
        bool createdNew;
        try
        {
            // initiallyOwned: true gives ownership only when createdNew is true; otherwise the
            // wait below is needed to take it.
            mutex = new Mutex(initiallyOwned: true, name: mutexName, out createdNew);
        }
        catch (Exception)
        {
            // Fail open: a refusal to create the mutex must not block launch.
            return new SingleInstanceGuard(new Mutex(), acquired: true, alreadyHeld: false);
        }

        if (createdNew)
        {
            return new SingleInstanceGuard(mutex, acquired: true, alreadyHeld: false);
        }

        // Mutex existed already. If the previous owner exited abnormally the mutex
        // is abandoned, which WaitOne reports as AbandonedMutexException.
        try
        {
            // A zero timeout makes this a non-blocking probe; a live owner in another process
            // makes it return false at once.
            if (mutex.WaitOne(TimeSpan.Zero, false))
            {
                return new SingleInstanceGuard(mutex, acquired: true, alreadyHeld: false);
            }
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is acquired by this thread as the exception is thrown, so the
            // process owns it and may start.
            return new SingleInstanceGuard(mutex, acquired: true, alreadyHeld: false);
        }

        mutex.Dispose();
        // The unowned placeholder keeps _mutex non-null, and because Acquired is false Dispose
        // never tries to release it.
        return new SingleInstanceGuard(new Mutex(), acquired: false, alreadyHeld: true);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (Acquired)
            {
                // ReleaseMutex must run on the thread that acquired the mutex; from any other
                // thread it throws ApplicationException.
                _mutex.ReleaseMutex();
            }
        }
        catch (ApplicationException)
        {
            // Releasing a mutex this process does not own; nothing to undo.
        }

        _mutex.Dispose();
    }
}
