/*
 * Posts Update to the UI thread, routes the saved-selection event through form.Run, and checks the
 * enabled source checkboxes when no batch is running.
 */
using System.Linq;
using System.Threading.Tasks;

using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void Refresh()
        {
            Dispatcher.UIThread.Post(Update);
        }

        void SelectSaved(object? _, EventArgs __)
        {
            form.Run(SelectSavedAsync);
        }

        Task SelectAllSources()
        {
            if (batch.Running)
            {
                return Task.CompletedTask;
            }
            // Disabled boxes belong to already-extracted photos; each change fires SourceChanged,
            // which refreshes the buttons.
            foreach (var check in choices.Values.Where(x => x.IsEnabled))
            {
                check.IsChecked = true;
            }
            return Task.CompletedTask;
        }
    }
}
