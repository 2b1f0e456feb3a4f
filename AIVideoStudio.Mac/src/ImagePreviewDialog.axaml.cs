/*
 * Pairs a preview title with a cancellable loader that returns the original image path; Local
 * wraps an existing file path, titled by its file name.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

internal sealed record ImagePreviewEntry(string Title, Func<CancellationToken, Task<string>> Original)
{
    internal static ImagePreviewEntry Local(string path) => new(Path.GetFileName(path), _ => Task.FromResult(path));
}
