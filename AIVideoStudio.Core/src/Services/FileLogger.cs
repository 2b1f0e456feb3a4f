namespace AIVideoStudio.Core.Services;
public sealed class FileLogger
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// Sends every line written in the current async flow to <paramref name="sink"/>
    /// as well, until the returned scope is disposed; disposal restores the
    /// previous sink.
    /// </summary>
    public IDisposable BeginTaskScope(Action<string> sink)
    {
        // AsyncLocal keeps the sink per async flow, so concurrent tasks each see only their own
        // tap.
        var previous = _taskSink.Value;
        _taskSink.Value = sink;
        return new TaskScope(() =>
        {
            // Restores the sink captured at scope start; scopes must be disposed in reverse order
            // or an outer sink is brought back too early.
            _taskSink.Value = previous;
        });
    }

    private readonly AsyncLocal<Action<string>> _taskSink = new();

    public FileLogger(string path)
    {
        _path = path;
    }

    public string FilePath => _path;

    public void Write(string message)
    {
        try
        {
            // The lock serialises appends from this instance only; another process writing the
            // same file is not coordinated.
            lock (_gate)
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // 日志绝不能拖垮主流程。
        }

        try
        {
            // Runs outside the file lock, and it still runs when the file write failed.
            _taskSink.Value?.Invoke(message);
        }
        catch
        {
            // A misbehaving tap must never fail the write that recorded the line.
        }
    }

    /// <summary>只执行一次的恢复动作。</summary>
    private sealed class TaskScope(Action restore) : IDisposable
    {
        private Action _restore = restore;

        /// <summary>
        /// Exchange makes a repeated or concurrent Dispose restore the sink only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }

    /// <summary>
    /// 日志只追加不轮转；超过上限时丢掉较早的一半。
    /// </summary>
    public void TrimIfTooLarge(long maxBytes = 2 * 1024 * 1024)
    {
        try
        {
            var info = new FileInfo(_path);
            // The limit is in bytes but the cut is by line count, so the kept half may be larger
            // or smaller than half the size.
            if (!info.Exists || info.Length <= maxBytes) return;
            var lines = File.ReadAllLines(_path);
            // For example, 1001 lines keep the newest 501.
            var kept = lines.Skip(lines.Length / 2).ToArray();
            File.WriteAllLines(_path, kept);
        }
        catch
        {
        }
    }
}
