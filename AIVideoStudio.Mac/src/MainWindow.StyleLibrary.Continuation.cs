/*
 * Resumes an unfinished batch through Start and loads thumbnails into Image controls, at most as
 * many at a time as the shared images semaphore allows. Load runs inside form.Run, waits for a
 * slot, resolves the file with the form's token, and assigns the bitmap only while its ticket
 * still equals revision.
 */
using System.Threading;
using System.Threading.Tasks;

using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        Task Continue()
        {
            Start(batch.ContinueAsync);
            return Task.CompletedTask;
        }

        void Load(Image image, Func<CancellationToken, Task<string>> path, int ticket)
        {
            form.Run(async () =>
            {
                var entered = false;
                try
                {
                    await images.WaitAsync(form.Cancellation.Token);
                    // entered makes the finally block release only a slot that was actually
                    // acquired, so a cancelled wait does not over-release.
                    entered = true;
                    form.Check();
                    var file = await path(form.Cancellation.Token);
                    form.Check();
                    if (ticket != revision)
                    {
                        return;
                    }
                    var decoded = new Bitmap(file);
                    // A rebuild may bump revision during decoding, so a stale bitmap is disposed
                    // instead of shown.
                    if (ticket != revision)
                    {
                        decoded.Dispose();
                        return;
                    }
                    form.Own(image, decoded);
                    image.Source = decoded;
                }
                finally
                {
                    if (entered)
                    {
                        images.Release();
                    }
                }
            });
        }
    }
}
