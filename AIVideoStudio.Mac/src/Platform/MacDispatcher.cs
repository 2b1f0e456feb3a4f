/*
 * Routes the app's UI-thread checks and queued actions to Avalonia's UI-thread dispatcher.
 */
using AIVideoStudio.App;
using Avalonia.Threading;

namespace AIVideoStudio.Mac.Platform;

/// <summary>Avalonia 的 macOS UI 线程适配。</summary>
public sealed class MacDispatcher : IUiDispatcher
{
    public bool HasThreadAccess => Dispatcher.UIThread.CheckAccess();
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
