/*
 * Per-image entries and tap previews for a picked-image list. Removal and preview both act on the
 * list's shared file collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using System.Text.Json;
using PictureBox = Avalonia.Controls.Image;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed class PickedImageEntry
        {
            public string f = null!;
            public PickedImageList list = null!;

            internal Task Remove()
            {
                // Removes the path from the shared list, then re-renders every remaining entry
                // into the panel with the list's prefix.
                list.files.Remove(f);
                list.view.RenderPicked(list.files, list.target, list.prefix);
                return Task.CompletedTask;
            }
        }

        internal sealed class PickedImagePreview
        {
            public PictureBox picture = null!;
            public PickedImageEntry entry = null!;

            internal void OnTapped(object s, TappedEventArgs e)
            {
                // Marked handled first so the tap does not reach parent controls.
                e.Handled = true;
                // Passes a snapshot array of all files; the active-check delegate is created once
                // and cached on the list.
                if (entry.list.view.Active)
                    entry.list.view.owner.OpenImagePreview(entry.f, entry.list.files.ToArray(),
                        TopLevel.GetTopLevel(picture) as Window, entry.list.isActive ??= entry.list.IsViewActive);
            }
        }
    }
}
