/*
 * Loads one preview image into its Image control and shares the view's images semaphore with
 * thumbnail loading. Each load gets a linked cancellation source held in pending and a ticket from
 * generation. The decoded bitmap is shown and recorded in ownedBitmaps only if the view is still
 * owned, the load was not cancelled and no newer ticket exists.
 */
using System.IO;
using System.Net.Http;

using AIVideoStudio.Core.Services;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        // The load step of the image preview closure StyleLibraryPhotoPreview (MainWindow.StylePhotoEditor.cs),
        // whose fields it reads.
        private sealed partial class StyleLibraryPhotoPreview
        {
        public Task LoadAsync() => Photo(target, path, original);

        async Task Photo(Image target, Func<CancellationToken, Task<string>> path, bool original = false)
        {
            // A call while a load is pending returns at once, so at most one load runs per
            // preview.
            if (!owner.Owns() || token.IsCancellationRequested || pending != null)
            {
                return;
            }
            using var load = CancellationTokenSource.CreateLinkedTokenSource(token);
            pending = load;
            var ticket = ++generation;
            var entered = false;
            try
            {
                await owner.images.WaitAsync(load.Token);
                entered = true;
                owner.Check();
                var file = await path(load.Token);
                owner.Check();
                if (load.IsCancellationRequested)
                {
                    load.Token.ThrowIfCancellationRequested();
                }
                // An empty path leaves the current image unchanged and is not reported as an
                // error.
                if (file.Length == 0)
                {
                    return;
                }
                // Decoding runs on the thread pool, scaled to 1000 pixels wide for the original
                // view and 440 otherwise.
                var decoded = await Task.Run(() =>
                {
                    using var input = File.OpenRead(file);
                    return Bitmap.DecodeToWidth(input, original ? 1000 : 440, BitmapInterpolationMode.HighQuality);
                }, load.Token);
                if (!owner.Owns() || load.IsCancellationRequested || ticket != generation)
                {
                    decoded.Dispose();
                    return;
                }
                bitmap = decoded;
                ownedBitmaps!.Add(decoded);
                target.Source = decoded;
            }
            catch (OperationCanceledException) when (!owner.Owns() || load.IsCancellationRequested) { }
            catch (Exception error)
            {
                // Failures other than this load's own cancellation show as a tooltip, but only for
                // the newest ticket of a still-owned view.
                if (owner.Owns() && ticket == generation)
                {
                    Avalonia.Controls.ToolTip.SetTip(target, "图片读取失败：" + error.Message);
                }
            }
            finally
            {
                if (entered)
                {
                    owner.images.Release();
                }
                // pending is cleared only if it still holds this load's source.
                if (ReferenceEquals(pending, load))
                {
                    pending = null;
                }
            }
        }
        }
    }
}
