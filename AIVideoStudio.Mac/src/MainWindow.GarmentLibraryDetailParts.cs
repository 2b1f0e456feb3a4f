/*
 * Holds the state that every picked-image entry shares: the owning view, the mutable file list,
 * the panel it renders into and the name prefix. isActive starts null and is cached on the first
 * preview.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed class PickedImageList
        {
            public GarmentLibraryView view = null!;
            public List<string> files = null!;
            public StackPanel target = null!;
            public string prefix = null!;
            public Func<bool>? isActive;

            internal bool IsViewActive() => view.Active;
        }
    }
}
