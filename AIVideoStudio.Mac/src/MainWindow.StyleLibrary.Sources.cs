/*
 * Runs ExtractSelected and SkipPending through form.Run and returns the resulting task.
 */
using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        Task Extract()
        {
            return form.Run(ExtractSelected);
        }

        Task Skip()
        {
            return form.Run(SkipPending);
        }
    }
}
