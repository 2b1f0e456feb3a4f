/*
 * Holds at most one decoded bitmap for a control, loading it through the supplied delegate and
 * handing it to the publish callback. A generation counter ties each read to the moment it began.
 * Release increments the counter and cancels the running read, so a result that finishes later is
 * disposed instead of published. When a bitmap is dropped, null is published before the bitmap is
 * disposed. Detaching the control releases the bitmap, and disposal also removes the event
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac
{
    /// <summary>
    /// Owns the lifecycle of one retained visual: creation, visibility-prioritized decode, publication,
    /// release, and cancellation of superseded decodes.
    /// </summary>
    /// <remarks>
    /// An empty value is published before disposal so controls do not hold a stale reference.
    /// </remarks>
    internal sealed partial class ViewportBitmapLease : IDisposable
    {
        private readonly Control target;
        private readonly CancellationToken lifetime;
        private readonly Func<CancellationToken, Task<Bitmap?>> load;
        private readonly Action<Bitmap?> publish;
        private readonly Action<Exception> error;
        private readonly Action<Task>? started;
        private CancellationTokenSource? reading;
        private Bitmap? bitmap;
        private long generation;
        private bool visible;
        private bool disposed;

        internal ViewportBitmapLease(
            Control target,
            CancellationToken lifetime,
            Func<CancellationToken, Task<Bitmap?>> load,
            Action<Bitmap?> publish,
            Action<Exception> error,
            Action<Task>? started = null)
        {
            this.target = target;
            this.lifetime = lifetime;
            this.load = load;
            this.publish = publish;
            this.error = error;
            this.started = started;
            target.EffectiveViewportChanged += ViewportChanged;
            target.DetachedFromVisualTree += Detached;
        }

        /// <summary>
        /// Takes ownership of the token source it is given and disposes it when done.
        /// </summary>
        private async Task Read(CancellationTokenSource source, long version)
        {
            Bitmap? candidate = null;
            try
            {
                candidate = await load(source.Token);
                // A result is kept only if the lease is live and visible, its read was not
                // cancelled, and no Release happened since the read began. For example, a read
                // started at generation 3 that finishes after a detach raised the counter to 4 is
                // thrown away.
                if (disposed || !visible || source.IsCancellationRequested || generation != version)
                {
                    candidate?.Dispose();
                    candidate = null;
                    return;
                }

                bitmap = candidate;
                candidate = null;
                publish(bitmap);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Failures from stale reads are dropped by the same test.
                if (!disposed && visible && !source.IsCancellationRequested && generation == version)
                    error(exception);
            }
            finally
            {
                candidate?.Dispose();
                // A newer read may already have replaced the field, so it is cleared only while it
                // still refers to this source.
                if (ReferenceEquals(reading, source)) reading = null;
                source.Dispose();
            }
        }

        private void Detached(object? sender, VisualTreeAttachmentEventArgs args)
        {
            visible = false;
            Release();
        }

        private void Release()
        {
            generation++;
            reading?.Cancel();
            reading = null;
            if (bitmap != null)
            {
                publish(null);
                bitmap.Dispose();
                bitmap = null;
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (disposed) return;
            disposed = true;
            visible = false;
            target.EffectiveViewportChanged -= ViewportChanged;
            target.DetachedFromVisualTree -= Detached;
            Release();
        }
    }
}
