/*
 * Opens preview windows over the enlargeable images visible in the target's window, or in the main
 * window if the target has none. Enlarge registers an Image's entry when it joins the visual tree,
 * and Preview turns the visible registered images into the preview list.
 */
using AIVideoStudio.Core.Services;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void Preview(Image target, ImagePreviewEntry entry)
        {
            var items = (TopLevel.GetTopLevel(target) as Window ?? owner).GetVisualDescendants()
                .OfType<Image>().Where(x => x.IsEffectivelyVisible && enlargedImages.ContainsKey(x)).Select(x => enlargedImages[x]).ToArray();
            // With no visible registered images, only the given entry is previewed.
            if (items.Length == 0)
            {
                items = [entry];
            }
            // IndexOf gives -1 when entry is not among the items; Math.Max then opens the first
            // item.
            new ImagePreviewWindow(owner, items, Math.Max(0, Array.IndexOf(items, entry))).Show();
        }

        void Enlarge(Image target, ImagePreviewEntry entry)
        {
            target.AttachedToVisualTree += (_, _) => enlargedImages[target] = entry;
        }
    }
}
