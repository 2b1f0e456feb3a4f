namespace AIVideoStudio.Core.Services;

/// <summary>Lazily hosts and later releases page-local content as its viewport entry changes.</summary>
public sealed class ViewportContent<T>(Func<T> create) where T : class
{
    private T? _content;
    /// <summary>
    /// Hidden content is released, so when it becomes visible again create runs once more and
    /// builds a new instance.
    /// </summary>
    public T? Update(bool visible) => visible ? _content ??= create() : _content = null;
}
