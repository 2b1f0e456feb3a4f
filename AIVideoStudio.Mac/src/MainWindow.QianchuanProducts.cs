/*
 * Shows a chosen promoted product's details, lets the user tick its source images, downloads the
 * originals of the ticked images and hands them to the photo or video composer, and lists any
 * generated outputs linked to that product. Select rebuilds the details panel and starts thumbnail
 * loads tagged with the current renderEpoch, so late results from an earlier render are dropped.
 * Send and PreviewSource download into a per-scope cache and check again after each await that the
 * same product is still selected. A shared busy flag blocks actions while a send runs, and
 * RefreshOutputs rebuilds only when a signature of the linked jobs changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class QianchuanView
    {
        private static readonly ConcurrentDictionary<string, byte> activeCopies = new(StringComparer.Ordinal);

        private void Select(QianchuanProduct product)
        {
            // Selecting is ignored while a send is in progress, so the panel cannot be torn down
            // under a running download.
            if (!CanUse || busy) return;
            selected = product;
            details.Children.Clear();
            ClearBitmaps();
            // Captured so LoadThumbnail can discard a bitmap if renderEpoch has moved on by the
            // time its download finishes.
            int epoch = renderEpoch;
            // Ticked URLs are kept per product id in the shared selection map, so picks survive
            // switching away and back; a set is created on first visit.
            HashSet<string> picks = selection.GetValueOrDefault(product.Id) ?? (selection[product.Id] = new(StringComparer.Ordinal));
            productHeading = Text(product.Name, 22, "#F2F3F5");
            // The large heading is hidden when the compact product picker is shown.
            productHeading.IsVisible = !compact.IsVisible;
            details.Children.Add(productHeading);
            details.Children.Add(Text($"{Shop(product)} · {product.CategoryName ?? "未分类"} · {product.StyleNo}", 13, "#ADB4C7"));
            if (product.IsRestricted) details.Children.Add(Text("受限：全域推广中 · " + string.Join("；", product.UnavailableReasons ?? Array.Empty<string>()), 12, "#DEB477"));
            var selectedCount = Text("", 12, "#F2F3F5");
            // Declared before the local function so it can capture them; UpdateActions only runs
            // after both are assigned.
            Button photo = null, video = null;
            void UpdateActions()
            {
                selectedCount.Text = $"已选 {picks.Count} 张 · 单击选择，双击查看原图";
                // Both buttons need at least one ticked image, plus a usable view that is not
                // busy.
                photo.IsEnabled = video.IsEnabled = CanUse && !busy && picks.Count > 0;
            }
            photo = Action("带入拍照片", "QianchuanPhoto", () => Send(product, true));
            video = Action("带入拍视频", "QianchuanVideo", () => Send(product, false));
            photo.Classes.Add("primary");
            details.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { photo, video, CopyButton(product) } });
            details.Children.Add(selectedCount);
            var images = new WrapPanel { Name = "QianchuanSources", ItemSpacing = 10, LineSpacing = 10 };
            foreach (string url in product.ImageUrls())
            {
                var image = new Image { Width = 126, Height = 168, Stretch = Stretch.Uniform };
                CheckBox check = null;
                var box = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brush.Parse("#292E38"), Padding = new Thickness(8),
                    Child = Column(image, check = new CheckBox { Name = "QianchuanSource-" + images.Children.Count, Content = "用于拍摄", IsChecked = picks.Contains(url) })
                };
                check.IsCheckedChanged += (_, _) =>
                {
                    // Ignores toggles once this panel has left the window or another product is
                    // selected, so stale boxes cannot change the current picks.
                    if (!CanUse || busy || check.GetVisualRoot() != owner || selected?.Id != product.Id) return;
                    if (check.IsChecked == true) picks.Add(url); else picks.Remove(url);
                    UpdateActions();
                };
                // Marked handled so the double tap does not also reach parent controls; the
                // original opens only while this product is still shown.
                box.DoubleTapped += async (_, e) => { e.Handled = true; if (box.GetVisualRoot() == owner && selected?.Id == product.Id) await PreviewSource(product, url); };
                images.Children.Add(box);
                // Not awaited; LoadThumbnail handles its own errors.
                _ = LoadThumbnail(image, url, epoch);
            }
            details.Children.Add(images);
            UpdateActions();
            details.Children.Add(Text("生成内容", 20, "#F2F3F5"));
            details.Children.Add(outputs);
            // No real signature equals "\0", so RefreshOutputs always rebuilds here, even when
            // there are no jobs and the signature is "".
            outputSignature = "\0";
            RefreshOutputs();
        }

        private async Task LoadThumbnail(Image image, string url, int epoch)
        {
            try
            {
                // The thumbnails semaphore limits concurrent downloads; Release sits in an inner
                // finally so it only runs after a successful wait.
                await thumbnails.WaitAsync(lifetime.Token);
                try
                {
                    string file = await QianchuanThumbnails.GetAsync(AIVideoStudio.App.Services.HttpClient, url, Path.Combine(Cache, "thumbnails"), lifetime.Token);
                    if (!CanUse || epoch != renderEpoch || file is null) return;
                    var bitmap = new Bitmap(file);
                    // Recorded so ClearBitmaps can deal with it at the next Select.
                    bitmaps.Add(bitmap);
                    image.Source = bitmap;
                }
                finally { thumbnails.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (CanUse) Logger.Write("千川缩略图：" + ex.Message); }
        }

        /// <summary>
        /// Each cacheScope gets its own folder, named by the first 24 hex characters (12 bytes) of
        /// the SHA-256 of its UTF-8 text; it is recomputed on every access.
        /// </summary>
        private string Cache => Path.Combine(AppPaths.RootDirectory, "qianchuan", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheScope))).Substring(0, 24));

        private async Task PreviewSource(QianchuanProduct product, string url)
        {
            if (!CanUse || busy) return;
            // Remembered before the download so the preview is skipped if the user picks another
            // product meanwhile.
            string sessionProductId = selected?.Id;
            try
            {
                QianchuanImageFile file = await QianchuanImages.DownloadAsync(AIVideoStudio.App.Services.HttpClient, Path.Combine(Cache, "originals"), url, 1, lifetime.Token);
                Check();
                // The callback lets the preview tell whether it still belongs to the current
                // product.
                if (file is not null && selected?.Id == sessionProductId)
                    owner.OpenImagePreview(file.Path, [file.Path], null, () => CanUse && selected?.Id == sessionProductId);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Active) status.Text = "原图打开失败：" + ex.Message; }
        }

        private async Task Send(QianchuanProduct product, bool photo)
        {
            if (!CanUse || busy || selected?.Id != product.Id) return;
            busy = true;
            // Disables the actions for the whole send.
            UpdateActions();
            string acceptedSession = selected?.Id;
            try
            {
                authorized = await owner.QianchuanAllowedAsync();
                Check();
                // Keeps product image order and keeps only ticked URLs; the selection entry exists
                // because Select created it.
                string[] urls = product.ImageUrls().Where(selection[product.Id].Contains).ToArray();
                // Returning here still runs the finally block, which clears busy.
                if (urls.Length == 0) return;
                var files = new List<string>();
                for (int i = 0; i < urls.Length; i++)
                {
                        status.Text = $"正在下载原图 {i+1}/{urls.Length}…";
                        var original = await QianchuanImages.DownloadAsync(AIVideoStudio.App.Services.HttpClient, Path.Combine(Cache, "originals"), urls[i], i + 1, lifetime.Token);
                        Check();
                        // Downloads that return null are skipped, so three ticked images with one
                        // failure pass two files on.
                        if (original is not null) files.Add(original.Path);
                }
                Check();
                // The result is dropped if the user switched products during the downloads.
                if (selected?.Id != acceptedSession) return;
                // Only cancellation is caught, so this error leaves Send after finally has reset
                // busy.
                if (files.Count == 0) throw new InvalidOperationException("素材下载失败，请稍后重试。");
                var result = owner.vm.Composer.SetImagePathsDetailed(files);
                owner.vm.Composer.SetQianchuanSource(new QianchuanMaterialSource(product.Id, product.StyleNo, product.Name));
                // Reports how many images were accepted and how many the composer dropped for
                // exceeding its limit.
                owner.vm.StatusBar = $"已带入 {result.Accepted} 张千川素材「{product.Name}」" + (result.DroppedByLimit > 0 ? $"，{result.DroppedByLimit} 张超出上限" : "") + "；请选择拍摄参考后生成。";
                owner.Navigate(photo ? "拍照片" : "拍视频");
            }
            catch (OperationCanceledException) { }
            finally
            {
                busy = false; if (Active) UpdateActions();
            }
        }

        /// <summary>
        /// Matches jobs that have no cloud owner or whose owner equals a non-empty principal, and
        /// whose source has the selected product's id or its non-empty style number; newest first
        /// by completion time, else creation time.
        /// </summary>
        private IEnumerable<JobRecord> LinkedJobs() =>
            owner.vm.Jobs.Select(x => x.Record).Where(r =>
                (string.IsNullOrEmpty(r.CloudOwnerKey) || principal.Length > 0 && r.CloudOwnerKey == principal) &&
                r.QianchuanSource is { } s && selected is not null && (s.ProductId == selected.Id || s.StyleNo.Length > 0 && s.StyleNo == selected.StyleNo))
             .OrderByDescending(r => r.CompletedAt ?? r.CreatedAt);

        private void RefreshOutputs()
        {
            if (!CanUse || selected is null) return;
            var jobs = LinkedJobs().ToArray();
            // Covers id, status and output paths, so any status change or new file forces a
            // rebuild; for example "j1:Running::" becomes "j1:Completed:a.png:".
            string signature = string.Join("|", jobs.Select(j => $"{j.Id}:{j.Status}:{string.Join(",", j.ImageOutputPaths)}:{j.OutputVideoPath}"));
            if (signature == outputSignature) return;
            outputSignature = signature;
            outputs.Children.Clear();
            var results = new WrapPanel { Name = "QianchuanOutputs", ItemSpacing = 10, LineSpacing = 10 };
            // Flattens each job's image outputs and its optional video into one list and drops
            // paths missing on disk.
            var files = jobs.SelectMany(j => j.ImageOutputPaths.Select(p => (Path: p, Video: false))
                .Concat(string.IsNullOrEmpty(j.OutputVideoPath) ? Array.Empty<(string Path, bool Video)>() : new[] { (Path: j.OutputVideoPath, Video: true) }))
                .Where(x => File.Exists(x.Path)).ToArray();
            foreach (var file in files)
            {
                var button = Action(file.Video ? "查看视频" : "查看图片", "QianchuanOutput-" + results.Children.Count, async () =>
                {
                    if (!CanUse) return;
                    Func<bool> isActive = () => CanUse && selected is not null;
                    // The gallery is built at click time from the captured list; Distinct
                    // collapses image paths shared by several jobs.
                    var imageFiles = files.Where(x => !x.Video).Select(x => x.Path).Distinct().ToArray();
                    int index = Array.IndexOf(imageFiles, file.Path);
                    // Videos, and images not found in the gallery, open through the system shell.
                    if (file.Video || index < 0) AIVideoStudio.Mac.Platform.MacShell.Open(file.Path);
                    else owner.OpenImagePreview(imageFiles[index], imageFiles, null, isActive);
                });
                button.Content = Column(owner.Preview(file.Path, 126, 168), Text(file.Video ? "视频 · 点击播放" : "图片 · 点击查看", 12, "#F2F3F5"));
                results.Children.Add(button);
            }
            outputs.Children.Add(results);
            // The empty message depends on whether any linked job is still queued, preprocessing
            // or running.
            if (files.Length == 0) outputs.Children.Add(Text(jobs.Any(j => j.Status is JobStatus.Queued or JobStatus.Preprocessing or JobStatus.Running) ? "任务正在生成，完成后会自动显示。" : "还没有从这个商品生成图片或视频。", 13, "#ADB4C7"));
        }

        private Task PreviousProducts()
        {
            // Returns a completed Task so it fits the async action signature.
            pageIndex--;
            RenderList();
            return Task.CompletedTask;
        }

        private Task NextProducts()
        {
            pageIndex++;
            RenderList();
            return Task.CompletedTask;
        }

        private void SearchChanged(object _, TextChangedEventArgs e) => Filter();
        private void FilterChanged(object _, SelectionChangedEventArgs e) => Filter();

        private void CompactChanged(object _, SelectionChangedEventArgs e)
        {
            // The selecting flag suppresses events raised while the list is filled in code; the
            // product travels in the item's Tag.
            if (selecting || compact.SelectedItem is not ComboBoxItem item || item.Tag is not QianchuanProduct product) return;
            Select(product); RenderList();
        }

        private void SelectionChanged(object _, SelectionChangedEventArgs e)
        {
            if (selecting || list.SelectedItem is not ListBoxItem item || item.Tag is not QianchuanProduct product) return;
            Select(product); RenderList();
        }

        private void OutputsChanged(object _, EventArgs e)
        {
            // Job changes can add outputs or change the copy action, so both are refreshed.
            RefreshOutputs();
            RefreshCopyAction();
        }

        private void Attached(object _, VisualTreeAttachmentEventArgs e)
        {
            // Starts a check only while the view is active; the task is not awaited.
            if (Active) _ = CheckAsync();
        }

        private void Detached(object _, VisualTreeAttachmentEventArgs e) => Stop();

        /// <summary>
        /// Progress may be reported off the UI thread, so the update is posted, and it only shows
        /// while a load keeps busy set.
        /// </summary>
        private void ReportLoading(int loaded, int total) => Dispatcher.UIThread.Post(() => { if (CanUse && busy) status.Text = $"正在读取推广商品… {loaded}/{total}"; });
    }
}
