/*
 * Checkbox changes re-run the button refresh; Stop cancels the token source registered for this
 * style, if any.
 */
using Avalonia.Interactivity;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void SourceChanged(object? sender, RoutedEventArgs e)
        {
            Busy();
        }

        Task Stop()
        {
            // Stop completes at once and only signals the token that Start gave the running
            // operation.
            if (backgroundOperations.TryGetValue(style.StyleId, out var running))
            {
                running.Cancel();
            }
            return Task.CompletedTask;
        }
    }
}
