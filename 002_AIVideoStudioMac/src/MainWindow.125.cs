using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        private void ThrowIfStale(CancellationToken token, Func<bool> current)
        {
            // Throws OperationCanceledException both for a cancelled token and for a view that is
            // no longer current, so callers handle both the same way.
            token.ThrowIfCancellationRequested();
            Check();
            if (!current()) throw new OperationCanceledException(token);
        }
        private static bool SameBatch(JsonElement row, string id) => BatchText(row, "batch_id") == id;
        private static bool ActiveForStyle(JobRecord job, string styleId)
        {
            // Only jobs still in READY, RUNNING or UNKNOWN count as active for the style.
            return job.ClientBoard.Batch.SourceStyleId == styleId && ClientBoardBatchHistory.State(job) is "READY" or "RUNNING" or "UNKNOWN";
        }
        private static bool MatchesRowColor(JsonElement row, JobRecord job)
        {
            return ClientBoardBatchHistory.MatchesColor(new ClientBoardBatchSelection(GroupStyleSelection.Id(row), BatchText(row, "garment_id"), BatchText(row, "name"), GroupStyleSelection.Color(row), Array.Empty<string>()), job);
        }
        private static bool FailedInSelection(JobRecord job, string[]? selection)
        {
            // A null selection means any failed job qualifies; otherwise the job's selection id
            // must be in the list, compared case-sensitively.
            return ClientBoardBatchHistory.State(job) == "FAILED" && (selection == null || selection.Contains(job.ClientBoard.Batch.SelectionId, StringComparer.Ordinal));
        }
        private static bool SameModel(LibraryModel candidate, string modelId, ClientBoardJobSpec spec)
        {
            // The hash is compared ignoring case, unlike OtherModel, which compares ModelSha256
            // exactly.
            return candidate.ModelId == modelId && candidate.Sha256.Equals(spec.ModelSha256, StringComparison.OrdinalIgnoreCase);
        }
        private static bool OtherModel(JobRecord job, string modelId, ClientBoardJobSpec spec)
        {
            return job.ClientBoard.ModelId != modelId || job.ClientBoard.ModelSha256 != spec.ModelSha256;
        }
        private static bool SelectedRow(JsonElement row, HashSet<string> ids) => ids.Contains(GroupStyleSelection.Id(row));
        /// <summary>
        /// True only while this view still owns the window, the same style instance is selected and
        /// no rebuild has raised detailVersion.
        /// </summary>
        private bool StyleVersionCurrent(StyleLibraryStyle style, int version) => Owns() && ReferenceEquals(selected, style) && detailVersion == version;
        private void SetStatusIfCurrent(StyleLibraryStyle style, int version, string text)
        {
            if (StyleVersionCurrent(style, version)) status.Text = text;
        }
        private bool IsCurrentPhoto(StyleLibraryPhoto photo) => photo.PhotoId == photoId;
        /// <summary>
        /// Matches by StyleId, so a refreshed instance of the same style still counts as selected.
        /// </summary>
        private bool StyleSelected(StyleLibraryStyle style) => Owns() && selected?.StyleId == style.StyleId;
        private Task<string> LoadPhoto(StyleLibraryStyle style, StyleLibraryPhoto photo, CancellationToken ct) => client.PhotoAsync(style.StyleId, photo, false, ct);
        private Task<string> LoadThumbnail(StyleLibraryStyle style, StyleLibraryPhoto photo, CancellationToken ct) => client.ThumbnailAsync(style.StyleId, photo, ct);
        private ImagePreviewEntry PreviewEntry(StyleLibraryStyle style, StyleLibraryPhoto photo) => new(style.Name, ct => client.PhotoAsync(style.StyleId, photo, false, ct));
        private Task SelectPhoto(StyleLibraryStyle style, StyleLibraryPhoto photo)
        {
            Check();
            // Choosing the photo already shown does not rebuild the detail.
            if (photoId == photo.PhotoId) return Task.CompletedTask;
            photoId = photo.PhotoId;
            ShowDetail(style);
            return Task.CompletedTask;
        }
        private Task PaidSampleFromDetail(StyleLibraryStyle style) => Run(() => PaidDialog(style, true, 5), null);
        private Task IntrinsicGradeBatch(StyleLibraryStyle style) => Run(() => ApplyStyleBatch(style, default, "intrinsic_grade", "ALL", null), null);
        private Task AnalyzeMatchesFromDetail(StyleLibraryStyle style) => Run(() => AnalyzeStyleMatches(style), null);
        private Task ManageCoverFromDetail(StyleLibraryStyle style) => Run(() => PublicCover(style), null);
        private Task ShowBackgroundsFromDetail(StyleLibraryStyle style) => Run(() => ShowBackgrounds(style), null);
        private Task ShowFixedMakeupFromDetail(StyleLibraryStyle style) => Run(() => EditStyleMakeupAsync(style), null);
        private Task EditPhotoScopeFromDetail(StyleLibraryStyle style, StyleLibraryPhoto photo) => Run(() => CollectPhotoRolesAsync(style, photo), null);
        private Task ShowMatchesFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => OpenMatchReport(style), null); }
        private Task EditPolicyFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => EditPolicy(style), null); }
        private Task EditStyleFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => EditStyle(style), null); }
        private Task PaidModelFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => PaidDialog(style, false, 5), null); }
        private Task PaidWorkFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => PaidDialog(style, true, 4), null); }
        private Task RecipeRecordsFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => RecoverOldRecipeRecordsAsync(style, null), null); }
        private Task ChangeTrashFromMenu(StyleLibraryStyle style, Flyout more) { more.Hide(); return Run(() => ChangeTrash(style), null); }
        private Task SetFullHeroFromMenu(StyleLibraryStyle style, StyleLibraryPhoto? photo, int version, Flyout more)
        {
            more.Hide();
            return Run(async () =>
            {
                // The detail may have moved to another style, photo or version while the menu was
                // open.
                if (photo == null || !DetailCurrent(style, photo, version)) return;
                var detail = await client.SetHeroAsync(style.StyleId, photo.PhotoId, "full", lifetime.Token);
                Check();
                // Checked again after the await, since the selection can change during the server
                // call; a stale result is dropped rather than shown.
                if (!DetailCurrent(style, photo, version)) return;
                Update(detail); ShowDetail(detail);
            }, null);
        }
        private void AttachOriginalOpener(Control target, StyleLibraryStyle style, StyleLibraryPhoto photo, int version)
        {
            var opening = false;
            async Task open()
            {
                // The flag stops a double tap or a repeated key from starting a second load while
                // one is still running.
                if (opening || !DetailCurrent(style, photo, version)) return;
                opening = true;
                try
                {
                    var path = await client.PhotoAsync(style.StyleId, photo, false, lifetime.Token);
                    Check();
                    // Decodes the file once and disposes it right away, so an unreadable download
                    // throws here instead of reaching the opener or the preview.
                    using (new Bitmap(path)) { }
                    Check();
                    if (!DetailCurrent(style, photo, version)) return;
                    // A host-supplied opener takes over completely; the built-in preview is used
                    // only when none is set.
                    if (owner.StyleLibraryOriginalOpener is { } opener) { opener(path); return; }
                    var entries = style.Photos.Select(p => PreviewEntry(style, p)).ToArray();
                    // The preview starts at the tapped photo; FindIndex gives -1 if the photo is
                    // no longer in the style's list.
                    var index = style.Photos.ToList().FindIndex(p => p.PhotoId == photo.PhotoId);
                    await owner.ShowImagePreviewAsync(entries, index, () => StyleSelected(style), null);
                }
                finally { opening = false; }
            }
            Task run() => Run(open, () => !DetailCurrent(style, photo, version));
            target.Tapped += async (_, args) => { args.Handled = true; await run(); };
            target.KeyDown += async (_, args) =>
            {
                // Enter or Space opens the photo only when no other handler has consumed the key.
                if (args.Key is Key.Enter or Key.Space && !args.Handled)
                {
                    args.Handled = true;
                    await run();
                }
            };
        }
        private void UpdateStickyDetail(int version, ScrollViewer detailScroll, Image original, StackPanel left, TranslateTransform sticky)
        {
            // Ignores scroll callbacks from an earlier detail view that was rebuilt since this
            // handler was attached.
            if (version != detailVersion || detailGrid == null) return;
            if (detailGrid.TranslatePoint(default, detailScroll) is not { } origin) return;
            var top = origin.Y;
            // The usable photo height is what remains of the viewport below the grid's top edge,
            // clamped to 120..440; e.g. viewport 900, top -100, offset 300 gives 700, clamped to
            // 440.
            var height = Math.Clamp(detailScroll.Viewport.Height - (top + detailScroll.Offset.Y), 120, 440);
            // Skips the resize while the viewport has no height yet, and ignores changes of a
            // pixel or less so layout passes don't keep rewriting the height.
            if (detailScroll.Viewport.Height > 0 && Math.Abs(original.Height - height) > 1) original.Height = height;
            // Below 1000 wide the column is not pinned. Otherwise it slides down by how far the
            // grid has scrolled above the viewport, but never past the point where the left
            // column's bottom meets the grid's bottom.
            var offset = Root.Bounds.Width < 1000 ? 0 : Math.Clamp(-top, 0, Math.Max(0, detailGrid.Bounds.Height - left.Bounds.Height));
            if (Math.Abs(sticky.Y - offset) > 0.1) sticky.Y = offset;
        }
        private Task PaidModelFromSummary(StyleLibraryStyle style) => Run(() => PaidDialog(style, false, 5), null);
        private Task EditSummaryFromDetail(StyleLibraryStyle style) => Run(() => EditSummary(style), null);
        private Task RecoverJob(StyleLibraryStyle style, StyleLibraryPhoto photo, int version, string job)
        {
            return Run(async () =>
            {
                // Same staleness rule as the hero change: check before the call and again after
                // it.
                if (!DetailCurrent(style, photo, version)) return;
                var detail = await client.RecoverAsync(style.StyleId, job, lifetime.Token);
                Check();
                if (!DetailCurrent(style, photo, version)) return;
                Update(detail); ShowDetail(detail);
                status.Text = "已查询原任务。";
            }, () => !DetailCurrent(style, photo, version));
        }
        private static void UpdateSummarySave(Button save, bool submitting, List<(CheckBox Box, StyleLibraryItem Item)> selections)
        {
            // Save is enabled only when not submitting and at least one enabled box is checked.
            save.IsEnabled = !submitting && selections.Any(s => s.Box.IsEnabled && s.Box.IsChecked == true);
        }
    }
}
