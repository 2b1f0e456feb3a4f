/*
 * Pages a style's generated outfit images into a two-column grid of tiles, and loads each tile's
 * thumbnail only while the tile is in view. LoadGeneratedPage fetches from the current offset,
 * skips garment/asset pairs it has already seen, and wires up each tile's visibility, retry, open
 * and remake handlers. Hydrate and OpenOriginal share the generatedImages semaphore to bound
 * concurrent image work. After each await, IsCurrent and cancellation are checked again so late
 * results are dropped instead of being written into controls.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// LoadGeneratedPage's loading flag stops overlapping page requests if this is triggered
        /// twice.
        /// </summary>
        private async void LoadMoreGenerated()
        {
            await Run(LoadGeneratedPage, () => token.IsCancellationRequested);
        }
        private async Task Hydrate(GeneratedCard card)
        {
            // Only a visible, still-listed card with no bitmap and no load in flight is hydrated,
            // so repeated viewport events cannot start duplicate loads.
            if (!IsCurrent() || !card.Visible || card.Bitmap != null || card.Request != null || !generatedCards.Contains(card)) return;
            // The linked source lets this single load be cancelled while it still follows the
            // view's token. Incrementing Generation stamps this attempt so a result is recognised
            // as stale if another attempt has moved it on.
            var request = CancellationTokenSource.CreateLinkedTokenSource(token); card.Request = request; var generation = ++card.Generation; var acquired = false;
            // acquired records whether a semaphore slot was taken, so finally releases only a slot
            // this call holds; cancellation during the wait leaves it false.
            try { await generatedImages.WaitAsync(request.Token); acquired = true; request.Token.ThrowIfCancellationRequested(); if (!IsCurrent()) return;
                var path = await generatedClient.ThumbnailAsync(card.Record, request.Token);
                Check(); request.Token.ThrowIfCancellationRequested(); if (!IsCurrent()) return; Bitmap bitmap;
                // Decoding runs off the UI thread, and a file that fails to decode is deleted
                // before the exception is rethrown, so the bad file is not left on disk.
                try { bitmap = await Task.Run(() => new Bitmap(path), request.Token); }
                catch (Exception exception) when (exception is not OperationCanceledException) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
                // This re-checks everything that may have changed during the awaits. A bitmap that
                // can no longer be shown is disposed here because nothing else holds it.
                if (!IsCurrent() || request.IsCancellationRequested || !card.Visible || card.Generation != generation || !ReferenceEquals(card.Request, request)) { bitmap.Dispose(); return; }
                // Success hides any retry button left visible by an earlier failure.
                card.Bitmap = bitmap; card.Image.Source = bitmap; card.State.Text = "双击查看原图"; card.Retry.IsVisible = false;
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested || !IsCurrent()) { }
            catch (Exception exception) { if (IsCurrent() && card.Visible && card.Generation == generation) { card.State.Text = "搭配图预览失败：" + exception.Message;
                // A persistent network failure remains recoverable without forcing re-hydration
                // as the cell leaves and re-enters the viewport.
                card.Retry.IsVisible = true;
            } }
            finally { if (acquired) generatedImages.Release(); if (ReferenceEquals(card.Request, request)) card.Request = null; request.Dispose(); }
        }
        private async Task LoadGeneratedPage()
        {
            // The loading flag lets only one request read and advance offset at a time.
            if (loading || !IsCurrent()) return;
            loading = true; action.IsEnabled = false; state.Text = "正在加载搭配图…";
            // seen deduplicates by garment and asset pair, so an item returned again on a later
            // page gets no second tile.
            try { var result = await generatedClient.PageAsync(style.StyleId, offset, token); Check(); if (!IsCurrent()) return; foreach (var item in result.Items)
                    if (seen.Add((item.GarmentId, item.AssetId))) { var card = new GeneratedCard(item); generatedCards.Add(card); card.Image.Name = "StyleGeneratedImage-" + item.AssetId;
                        var name = T(item.GarmentName, 14); var created = T(DateTimeOffset.FromUnixTimeSeconds(item.CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 12);
                        var panel = new StackPanel { Spacing = 6 }; panel.Children.Add(card.Image); panel.Children.Add(name); panel.Children.Add(created); panel.Children.Add(card.State);
                        var remake = B("重新搭配", "StyleGeneratedRemake-" + item.AssetId, async () => { if (!IsCurrent()) return; await Run(() => RemakeGenerated(style, item), () => token.IsCancellationRequested); });
                        remake.SetValue(ToolTip.TipProperty, "只重做此款色；免费预检并确认费用，成功后替换旧图，失败时保留。 "); panel.Children.Add(remake);
                        var tile = new Border { Name = "StyleGeneratedTile-" + item.AssetId, Child = panel, Padding = new(10), CornerRadius = new(8), Background = Brush.Parse("#339C8DF6"), Focusable = true };
                        AutomationProperties.SetName(tile, item.GarmentName + "，双击查看搭配图原图");
                        // The tile counts as visible only while it is attached, effectively
                        // visible and intersecting the effective viewport. Its bounds are taken at
                        // the origin because that viewport is in the tile's own coordinates.
                        tile.EffectiveViewportChanged += (_, args) => { var visible = IsCurrent() && tile.GetVisualRoot() != null && tile.IsEffectivelyVisible && new Rect(tile.Bounds.Size).Intersects(args.EffectiveViewport);
                            // Only visibility transitions act: leaving view clears the image, and
                            // entering view starts hydration unless an image is already loaded or
                            // pending.
                            if (card.Visible != visible) { card.Visible = visible; if (!visible) ClearGeneratedImage(card); else if (card.Bitmap == null && card.Request == null) _ = Run(() => Hydrate(card), () => token.IsCancellationRequested); } };
                        tile.DetachedFromVisualTree += (_, _) =>
                        {
                            // Detaching counts as leaving view, so a removed tile also releases
                            // its image.
                            if (card.Visible == false) return;
                            card.Visible = false; ClearGeneratedImage(card);
                        };
                        // Passing true for handled events means a double tap still opens the
                        // original even if a child control already handled it.
                        tile.AddHandler(InputElement.DoubleTappedEvent, async (_, _) => await Run(() => OpenOriginal(card), () => token.IsCancellationRequested), RoutingStrategies.Bubble, true);
                        tile.KeyDown += async (_, e) => { if ((e.Key == Key.Enter || e.Key == Key.Space)) { e.Handled = true; await Run(() => OpenOriginal(card), () => token.IsCancellationRequested); } };
                        // Retry calls Hydrate directly without waiting for a viewport transition,
                        // and Hydrate's guards still skip hidden or already loaded cards.
                        card.Retry = B("重试图片", "StyleGeneratedRetry-" + item.AssetId, () => Run(() => Hydrate(card), () => token.IsCancellationRequested));
                        card.Retry.FontSize = 12; card.Retry.IsVisible = false; panel.Children.Add(card.Retry);
                        // Tiles fill two columns in arrival order. For example, index 5 goes to
                        // row 2, column 1, and a row definition is added only when a new row's
                        // first tile arrives.
                        var index = generatedCards.Count - 1; var row = index / 2; if (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new(GridLength.Auto));
                        Grid.SetRow(tile, row); Grid.SetColumn(tile, index % 2); grid.Children.Add(tile); }
                // offset takes the next offset returned with the page, whether or not every item
                // on it was new.
                offset = result.NextOffset; heading.Text = $"生成的搭配图 · 已显示 {generatedCards.Count} 张";
                state.Text = generatedCards.Count == 0 ? "还没有用这个风格生成搭配图。" : result.HasMore ? "" : "已显示全部搭配图。";
                action.Content = "加载更多"; action.IsVisible = result.HasMore;
            }
            catch (OperationCanceledException) when (!IsCurrent()) { }
            catch (Exception exception) { if (IsCurrent()) { state.Text = exception.Message; action.Content = "重试加载"; action.IsVisible = true; } } finally { loading = false; if (IsCurrent()) action.IsEnabled = true; }
        }
        private async Task OpenOriginal(GeneratedCard card)
        {
            // Opening blocks a second open of the same card while one is in progress, and finally
            // clears it even on failure.
            if (!IsCurrent() || card.Opening || !generatedCards.Contains(card)) return; card.Opening = true; var acquired = false;
            try
            {
                // Opening waits on the same semaphore as thumbnail hydration.
                await generatedImages.WaitAsync(token); acquired = true; token.ThrowIfCancellationRequested(); if (!IsCurrent()) return;
                var path = await generatedClient.OriginalAsync(card.Record, token); Check(); token.ThrowIfCancellationRequested();
                if (!IsCurrent() || !generatedCards.Contains(card)) return;
                // The original is decoded and disposed at once, so an unreadable file fails here
                // with an error on the card rather than inside the preview.
                using var image = await Task.Run(() => new Bitmap(path), token);
                Check(); token.ThrowIfCancellationRequested(); if (!IsCurrent() || !generatedCards.Contains(card)) return;
                // When StyleLibraryOriginalOpener is set, the path is handed to it and no preview
                // is shown.
                if (owner.StyleLibraryOriginalOpener is { } test) { test(path); return; }
                // The preview gets one entry per card, each fetching its original on demand, and
                // starts at this card's index.
                await owner.ShowImagePreviewAsync(generatedCards.Select(item => new ImagePreviewEntry("搭配成图", ct => generatedClient.OriginalAsync(item.Record, ct))).ToArray(), generatedCards.IndexOf(card), IsCurrent, null);
            }
            catch (OperationCanceledException) when (!IsCurrent()) { }
            catch (Exception exception) { if (IsCurrent()) card.State.Text = "打开原图失败：" + exception.Message; }
            finally { if (acquired) generatedImages.Release(); card.Opening = false; }
        }
    }
}
