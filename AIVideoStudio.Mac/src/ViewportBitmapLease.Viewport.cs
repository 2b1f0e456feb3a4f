using Avalonia;
using Avalonia.Layout;

namespace AIVideoStudio.Mac
{
    internal sealed partial class ViewportBitmapLease
    {
        /// <summary>
        /// Loads the bitmap when any part of the target enters its effective viewport and releases
        /// it when the target scrolls out; one read runs at a time, tied to the lease's lifetime.
        /// </summary>
        private void ViewportChanged(object? sender, EffectiveViewportChangedEventArgs args)
        {
            if (disposed) return;
            var viewport = args.EffectiveViewport;
            var nowVisible = viewport.Width > 0 && viewport.Height > 0
                && viewport.Intersects(new Rect(target.Bounds.Size));
            if (nowVisible == visible) return;
            visible = nowVisible;
            if (!visible) { Release(); return; }
            if (bitmap != null || reading != null || lifetime.IsCancellationRequested) return;
            var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            reading = source;
            var task = Read(source, ++generation);
            started?.Invoke(task);
        }
    }
}
