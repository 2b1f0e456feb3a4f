/*
 * Shows a dialog listing the user's saved accessories as checkboxes and returns the ids of those
 * locked, or null when the dialog is not confirmed. Each thumbnail loads in the background through
 * a three-slot semaphore and is handed to the UI thread, where it is shown and recorded for the
 * image preview. The cleanup sets a closed flag, cancels pending loads, waits for all of them, and
 * then disposes every recorded bitmap. CheckOwnership(id, version) runs after both the library
 * fetch and the dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Text.Json;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal async Task<string[]?> PickItemsAsync(string id, long version)
        {
            var styleClient = new CloudStyleLibraryClient(owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient,
                ModelBaseUrl, AIVideoStudio.App.Services.Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
            var saved = await styleClient.AccessoriesAsync(lifetime.Token);
            // Only saved items are kept, and duplicate ItemIds collapse to the first occurrence.
            var items = saved.Where(i => i.Saved).DistinctBy(i => i.ItemId).ToArray();
            CheckOwnership(id, version);
            var chosen = new List<StyleLibraryItem>();
            // Kinds of which only one item may be locked: one pair of shoes, one bag.
            Func<StyleLibraryItem, string>[] ConflictGroups = [i => i.Category is "SHOES" or "BAG" ? i.Category : ""];
            var list = Column();
            var message = Text("可跳过，或锁定最多8件；同类鞋、包等只能锁定一件。", 13, "#F2F3F5");
            var images = new List<(Image Image, Bitmap Art, StyleLibraryItem Item)>();
            var tasks = new List<Task>();
            // Read on the UI thread by the preview callbacks and the load continuation; set only
            // in the finally block.
            var closed = false;
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            using var gate = new SemaphoreSlim(3);
            try
            {
                foreach (var item in items)
                {
                    var square = new Image { Width = 48, Height = 48 };
                    // The preview list holds only thumbnails that have finished loading, in
                    // completion order, so the square's index is looked up rather than taken from
                    // the item's position.
                    owner.AttachImagePreview(square,
                        () => images.Select(x => new ImagePreviewEntry(x.Item.Name, ct => styleClient.AccessoryPhotoAsync(x.Item, false, ct))).ToArray(),
                        () => !closed,
                        () => images.FindIndex(x => x.Image == square));
                    var row = new CheckBox { Name = $"GarmentDirectorItem-{item.ItemId}",
                        Content = Row(square, Text($"{item.Name} · {item.SourceStyleName}", 13)) };
                    row.IsCheckedChanged += (_, _) =>
                    {
                        // Checking a second SHOES item while one is chosen is rejected and the box
                        // reverts; that reset fires this handler again, meets the same rejection,
                        // and sets false again without further change.
                        if (chosen.Contains(item)) chosen.Remove(item);
                        else if (chosen.Count<8 && !ConflictGroups.Any(g=>g(item) is var v && v!="" && chosen.Any(x=>g(x)==v))) chosen.Add(item);
                        else row.IsChecked=false;
                    };
                    list.Children.Add(row);
                    async Task LoadAsync()
                    {
                        // At most three thumbnails load at once; the gate waits on this dialog's
                        // token, so closing the dialog also cancels a queued wait.
                        try { await gate.WaitAsync(cancellation.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                        // Any failure, cancellation included, is swallowed, so the square stays
                        // blank and Task.WhenAll in the cleanup never throws.
                        try
                        {
                            var art = new Bitmap(await styleClient.ThumbnailReadyAsync(item, null, cancellation.Token).ConfigureAwait(false));
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            { if (!closed && !cancellation.IsCancellationRequested) { square.Source = art; images.Add((square, art, item)); } else art.Dispose(); });
                        }
                        catch (Exception) {}
                        finally{gate.Release();}
                    }
                    tasks.Add(LoadAsync());
                }
                if (items.Length == 0)
                    list.Children.Add(Text("当前没有已保存的搭配品，可直接规划。", 13));
                var next = await Dialog("锁定真实搭配品", Column(message,list), "GarmentDirectorItemsNext", "继续");
                CheckOwnership(id, version);
                // Cancelling yields null, while continuing with nothing checked yields an empty
                // array; ids keep click order.
                return next ? chosen.Select(i => i.ItemId).ToArray() : null;
            }
            finally
            {
                // Cancelling before awaiting lets queued loads exit; once every task ends, images
                // no longer changes and can be disposed safely.
                closed = true; cancellation.Cancel(); await Task.WhenAll(tasks);
                foreach (var (image, art, _) in images) { image.Source = null; art.Dispose(); }
            }
        }
    }
}
