/*
 * Loads one recipe batch into the old recipe records dialog: it fetches the batch snapshot, checks
 * its identity and workflow version, and can resume it before rendering. It then fills a summary
 * line, a strip of decoded sample images with preview, and one page of up to 50 item rows. After
 * every await it calls Begin with the revision and id captured at the start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        // The load step of the old recipe records dialog (RecoverOldRecipeRecordsAsync, MainWindow.RecipeRecords.cs).
        private sealed partial class BatchView
        {
        /// <summary>
        /// With replace set, a load may start while another is still running; resume also sends a
        /// resume request for the batch after the version check.
        /// </summary>
        internal async Task Prepare(bool replace, bool resume)
        {
            // Since && binds tighter than ||, this returns when a load is running without replace,
            // when the operation is no longer current, or when the dialog window is hidden.
            if (loading && !replace || !operation.Current || !((Visual)form.Window).IsVisible) return;
            var id = ActiveId();
            // The revision captured here, paired with id, is what Begin and Current compare
            // against after each await.
            var version = revision;
            loading = true;
            RenderButtons();
            RenderButtons();
            displayed.Clear();
            try
            {
                var snapshot = await owner.client.RecipeBatchAsync(id, form.Cancellation.Token);
                Begin(version, id);
                // The snapshot's batch_id must equal the requested id and the batch must belong to
                // this style, or the load fails.
                if (BatchText(snapshot, "batch_id") != id || !BatchIsStyle(snapshot, style.StyleId)) throw new InvalidOperationException("原批次身份不一致。");
                var known = owner.RecipeJournal.KnownWorkflowVersion(id);
                // The server's workflow version is checked against the one known locally, and the
                // result is recorded before any resume.
                var recipeVersion = StylingBatchReview.ValidateWorkflowVersion(snapshot, known);
                owner.RecipeJournal.Acknowledge(id, recipeVersion);
                if (resume)
                {
                    writing = true;
                    RenderButtons();
                    snapshot = await owner.client.ResumeRecipeBatchAsync(id, form.Cancellation.Token);
                    Begin(version, id);
                    if (BatchText(snapshot, "batch_id") != id || !BatchIsStyle(snapshot, style.StyleId)) throw new InvalidOperationException("原批次身份不一致。");
                    // The resumed snapshot must keep the version accepted above.
                    StylingBatchReview.ValidateWorkflowVersion(snapshot, recipeVersion);
                }
                this.snapshot = snapshot;
                rows.Children.Clear();
                // Each release callback runs from a copy of the list, before the old sample
                // bitmaps are dropped.
                foreach (var release in form.Releases.ToArray()) release();
                sampleBitmaps.Clear();
                samples.Children.Clear();
                var workbench = StylingBatchWorkbench.From(snapshot);
                summary.Text = $"{workbench.Phase} · 完成 {workbench.Succeeded} / {workbench.Selected} · 处理中 {workbench.Active} · 失败 {workbench.Failed} · 待确认 {workbench.Unknown} · 待放行 {workbench.Held}";
                var sampleIds = workbench.SampleIds.ToHashSet(StringComparer.Ordinal);
                // Only items listed as samples and in state SUCCEEDED get an image.
                var sampleItems = workbench.Items.Where(i => sampleIds.Contains(GroupStyleSelection.Id(i)) && BatchText(i, "state") == "SUCCEEDED").ToArray();
                foreach (var item in sampleItems)
                {
                    var image = new Image { Height = 220, Stretch = Stretch.Uniform };
                    samples.Children.Add(image);
                    // The preview gallery covers every sample item, and each image opens at its
                    // own index.
                    owner.owner.AttachImagePreview(image, () => sampleItems.Select(sample => new ImagePreviewEntry("搭配样图", ct => owner.client.RecipeBatchImageAsync(sample, ct))).ToArray(), () => Current(version, id), () => Array.IndexOf(sampleItems, item));
                    try
                    {
                        var file = await owner.client.RecipeBatchImageAsync(item, form.Cancellation.Token);
                        Begin(version, id);
                        using var stream = File.OpenRead(file);
                        // Images are decoded to a width of 500 pixels.
                        var bitmap = Bitmap.DecodeToWidth(stream, 500, BitmapInterpolationMode.HighQuality);
                        form.Own(image, bitmap);
                        sampleBitmaps.Add((image, bitmap));
                        image.Source = bitmap; displayed.Add(GroupStyleSelection.Id(item));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Begin(version, id); samples.Children.Add(T($"样图读取失败：{ex.Message}", 12)); }
                }
                // Keeps the page in range: 120 items allow pages 0 to 2, and an empty batch gives
                // page 0.
                page = Math.Clamp(page, 0, Math.Max(0, (workbench.Items.Length - 1) / 50));
                foreach (var candidate in workbench.Items.Skip(page * 50).Take(50))
                    rows.Children.Add(T($"{BatchText(candidate, "name")} · {GroupStyleSelection.Color(candidate)} · {BatchText(candidate, "state")}\n{StylingBatchReview.SourceIssue(candidate)}", 13));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are shown only if this load is still current.
                if (Current(version, id))
                {
                    snapshot = default;
                    summary.Text = ex.Message + " 原编号与本地记录保留，勿重复提交。";
                }
            }
            finally
            {
                // Flags are cleared only while this load is current, so a newer load keeps its own
                // state.
                if (Current(version, id)) { writing = false; loading = false; RenderButtons(); }
            }
        }
    }

    }
}
