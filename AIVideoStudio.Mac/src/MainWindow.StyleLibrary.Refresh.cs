/*
 * True only while Owns() holds and the form's cancellation has not been requested.
 */
using AIVideoStudio.Core.Services;

using Avalonia.Interactivity;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        bool Alive()
        {
            return Owns() && !form.Cancellation.IsCancellationRequested;
        }
    }
}
