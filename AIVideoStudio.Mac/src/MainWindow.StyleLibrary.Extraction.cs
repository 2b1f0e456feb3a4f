/*
 * Picks the checked source photos and launches a batch operation with its own cancellation source,
 * linked to the view lifetime.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        StyleLibraryPhoto[] Supplied()
        {
            // Photos without a checkbox in choices are excluded, as are disabled ones, which
            // Update uses for already-extracted photos.
            return current.Photos.Where(x => choices.TryGetValue(x.PhotoId, out var check) && check.IsEnabled && check.IsChecked == true).ToArray();
        }

        void Start(Func<CancellationToken, Task> operation)
        {
            form.Check();
            if (batch.Running)
            {
                return;
            }
            // The source is stored under the style id so Stop can cancel it; the final callback to
            // form.Save disposes it and bumps revision, so in-flight thumbnail loads drop their
            // results, then calls Update.
            var running = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = running.Token;
            backgroundOperations[style.StyleId] = running;
            Run(async () => await form.Save(
                () => operation(token),
                null,
                null,
                null,
                () => { running.Dispose(); revision++; Update(); }
            ), () => !running.IsCancellationRequested);
            Busy();
        }
    }
}
