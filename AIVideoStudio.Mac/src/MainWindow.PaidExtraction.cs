/*
 * Submits paid style extractions through a journal, so an interrupted charge is retried under the
 * same key. It also recovers failed jobs once each, and holds helpers for garment downloads,
 * preview lookup, asset counting and thumbnail decoding. SubmitPaidExtractionAsync reads any
 * journaled submission first and creates a fresh GUID key only when none exists. On failure it
 * rereads the journal to tell the dialog whether a retry reuses that key. RecoverFailedJobsAsync
 * shares the caller's completed-id set, so repeated calls skip finished jobs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Submission order for paid requests: the request is journaled before the charging call
        /// and cleared only after it succeeds. A failure in between leaves the journal entry, so
        /// the next confirm reuses the same key instead of charging a new request.
        /// </summary>
        // The re-entry guard (submitting/recovering) and the fee line are ConfirmPaidExtractionAsync's
        // (MainWindow.ExtractionConfirm.cs), which passes the checked photos and its own dialog.
        private async Task SubmitPaidExtractionAsync(StyleLibraryStyle style, StyleExtractionJournal journal, StyleExtractionSubmission? pending,
            bool analysis, int depth, int price, string? retryFromJobId, bool originalRequest, Button? parentAnalysis, StyleLibraryPhoto[] photos, OwnedForm dialog, bool legacyAccessory)
        {
            // The photo cap depends on the path: 8 for legacy accessory extraction, 20 otherwise.
            // For example, 12 checked photos pass for analysis but throw for legacy accessory.
            var maxPhotos = legacyAccessory ? 8 : 20;
            // True only while this view owns the window and the dialog is still visible. It guards
            // the analysis button toggle at start and in the finally block.
            bool EditableRequestGeneration() => Owns() && dialog.Window.IsVisible;
            if (analysis && EditableRequestGeneration() && parentAnalysis is not null)
                UpdateAnalysisAction(parentAnalysis, style, true);
            try
            {
                // The dialog is checked again after every await before any result is used.
                dialog.Check();
                var ids = photos.Select(p => p.PhotoId).ToArray();
                if (ids.Length < 1 || ids.Length > maxPhotos)
                    throw new InvalidOperationException("照片数量超出允许范围。");
                var journaled = await journal.ReadAsync(style.StyleId, dialog.Cancellation.Token);
                // The passed-in value is overwritten here: it becomes true exactly when a
                // journaled submission exists.
                originalRequest = journaled is not null;
                // A submission passed in by the caller takes precedence; the journaled one fills
                // in only when none was given.
                pending ??= journaled;
                // A new submission uses the analysis depth, or 3 for accessories. Price is kept
                // only for analysis at depth 4 or 5: depth 4 with price 30 sends 30, while depth 3
                // sends null.
                if (pending is null)
                    pending = new(style.StyleId, ids, Guid.NewGuid().ToString("D"),
                        analysis ? depth : 3, analysis && (depth is 4 or 5) ? price : null,
                        retryFromJobId);
                StyleLibraryStyle affected;
                if (analysis)
                {
                    // The analysis path hands the journal to the client instead of writing it
                    // here.
                    var submitted = await client.SubmitAnalysisAsync(pending, journal, originalRequest,
                        dialog.Cancellation.Token);
                    dialog.Check();
                    affected = submitted.Style;
                    // On a changed quote the view refreshes, closes the dialog and returns without
                    // the success status, so nothing further is charged.
                    if (submitted.QuoteChanged)
                    {
                        Update(affected);
                        dialog.Window.Close();
                        ShowDetail(affected);
                        status.Text = "报价已变化，请重新打开提取风格并确认费用；未自动提交收费分析。";
                        return;
                    }
                }
                else
                {
                    // The support check runs before journaling, so a failure there leaves no
                    // journal entry.
                    if (!legacyAccessory)
                        await client.EnsureAccessoryExtractionSupportAsync(dialog.Cancellation.Token);
                    dialog.Check();
                    await journal.WriteAsync(pending, dialog.Cancellation.Token);
                    dialog.Check();
                    // Both calls use the submission's stored photo ids and key. A reused
                    // submission may carry ids that differ from the photos checked now.
                    affected = legacyAccessory
                        ? await client.ExtractAsync(style.StyleId, pending.PhotoIds, pending.Key,
                            dialog.Cancellation.Token)
                        : await client.ExtractAccessoriesAsync(style.StyleId, pending.PhotoIds, pending.Key,
                            dialog.Cancellation.Token);
                    dialog.Check();
                    // Clearing passes the key, so only this submission's entry is meant to be
                    // removed, and only after the charge succeeded.
                    await journal.ClearAsync(style.StyleId, pending.Key, dialog.Cancellation.Token);
                    dialog.Check();
                }
                Update(affected);
                dialog.Window.Close();
                ShowDetail(affected);
                status.Text = "原请求已确认。离开页面后云端仍会继续处理。";
            }
            catch (OperationCanceledException) when (!Owns() || dialog.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                // Cancellation is silent when the view no longer owns the window or the dialog's
                // token was cancelled. Any other error, including a timeout, is reported only
                // while the dialog is still shown.
                if (Owns() && dialog.Window.IsVisible)
                {
                    // The journal is reread to choose the message. With an entry, the text is
                    // prefixed RESULT_UNKNOWN and says the original request is kept; without one,
                    // it says nothing was submitted.
                    pending = await journal.ReadAsync(style.StyleId, dialog.Cancellation.Token);
                    dialog.Check();
                    dialog.Message.Text = $"{(pending is null ? "" : "RESULT_UNKNOWN：")}" +
                        $"{(error is OperationCanceledException ? "请求超时或连接中断。" : error.Message)}" +
                        (pending is null ? " 尚未提交，可重新确认。" : " 原请求号已保留；再次确认使用原请求。");
                    // The confirm button is found by name among the form's direct children, and
                    // its label switches to match the journal state.
                    if (dialog.Form.Children.OfType<Button>().FirstOrDefault(b => b.Name == "StyleLibraryPaidConfirm") is { } confirm)
                        confirm.Content = pending is null ? "确认费用并提交" : "确认原请求";
                }
            }
            finally
            {
                if (analysis && EditableRequestGeneration() && parentAnalysis is not null)
                    UpdateAnalysisAction(parentAnalysis, style, false);
            }
        }

        /// <summary>
        /// Free recovery loops over failed jobs and skips ids already recovered, so a retry after a
        /// partial failure does not request the same job twice.
        /// </summary>
        // The guards, the button and the fee line are ConfirmPaidExtractionAsync's (MainWindow.ExtractionConfirm.cs);
        // a failure is thrown to it, and the last recovered style is returned.
        private async Task<StyleLibraryStyle?> RecoverFailedJobsAsync(StyleLibraryStyle style, string[] recoveryJobs, HashSet<string> completedRecovery)
        {
            StyleLibraryStyle? recovered = null;
            bool EditableRequestGeneration() => Owns() && dialogs.Count > 0;
            // Ids already in the shared set are skipped. An id is added only after its call
            // returns, so a thrown failure leaves it to be retried next time.
            foreach (var id in recoveryJobs.Where(id => !completedRecovery.Contains(id)))
            {
                Check();
                // Ownership and open dialogs are checked before and after each call; if either is
                // lost, the last style recovered so far is returned.
                if (!EditableRequestGeneration()) return recovered;
                var result = await client.RecoverAsync(style.StyleId, id, lifetime.Token);
                Check();
                if (!EditableRequestGeneration()) return recovered;
                completedRecovery.Add(id);
                recovered = result;
                Update(result);
            }
            return recovered;
        }

        private Task<byte[]> DownloadGarmentImageAsync(string garment, string id, CancellationToken token)
        {
            return batchGarments.DownloadAsync(garment, id, token);
        }

        private static IReadOnlyList<ImagePreviewEntry> VisiblePreviewEntries(Image image, ImagePreviewEntry entry)
        {
            // Collects the Tag of every effectively visible Image in the owning window. If the
            // image is not in a Window, only the given entry is returned.
            var window = TopLevel.GetTopLevel(image) as Window;
            return window?.GetVisualDescendants()
                .OfType<Image>()
                .Where(i => i.IsEffectivelyVisible)
                .Select(i => i.Tag)
                .OfType<ImagePreviewEntry>()
                .ToArray() ?? new[] { entry };
        }

        private static int PreviewIndex(Image image, ImagePreviewEntry entry)
        {
            // Returns -1 when the entry is not among the visible tags, for example when its image
            // is hidden.
            return VisiblePreviewEntries(image, entry).ToList().IndexOf(entry);
        }

        private bool FormActive(BatchOperation operation, OwnedForm form)
        {
            // All three must hold: the operation is current, the form's token is not cancelled,
            // and its window is visible.
            return operation.Current && !form.Cancellation.IsCancellationRequested && form.Window.IsVisible;
        }

        private static int CountAssets(JsonElement[] assets, string type)
        {
            // Rows without a payload are skipped rather than counted.
            return assets.Count(r => r.TryGetProperty("payload", out var payload) && BatchText(payload, "asset_type") == type);
        }

        private Task<byte[]> DownloadGarmentThumbnailAsync(string garment, string id, CancellationToken ct)
        {
            return batchGarments.DownloadThumbnailAsync(garment, id, ct);
        }

        private static Bitmap DecodeThumbnail(string path)
        {
            using var stream = File.OpenRead(path);
            // The image is decoded scaled to width 400; the file stream is disposed once decoding
            // returns.
            return Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
        }
    }
}
