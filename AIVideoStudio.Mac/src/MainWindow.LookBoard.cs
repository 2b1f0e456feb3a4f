/*
 * Look-board and supplier-import helpers for the garment library view. Small static predicates
 * filter supplier import styles and images by their selected, analyzed, completed, cloud and
 * size-chart flags, or read fields from JSON records. The look-board path finds a board by joining
 * this garment's LOOK records for a style to LOOK_BOARD assets through parent_id, then saves,
 * previews, plays or reveals it. Guard methods compare revision, generation and epoch values
 * captured by the caller with the current fields and throw OperationCanceledException when they
 * differ, so async work stops before it touches a view that has moved on.
 */
using Avalonia.VisualTree;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using System.IO.Compression;
using Avalonia.Animation;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        private static bool IsNewItem(ComboBoxItem x) => x.Tag?.ToString() == "NEW";

        private static IEnumerable<CheckBox> CheckBoxes(StackPanel card) => card.Children.OfType<CheckBox>();

        /// <summary>
        /// A control with no name yields false through the null-coalescing fallback.
        /// </summary>
        private static bool IsSupplierBatchPick(CheckBox x) => x.Name?.StartsWith("SupplierBatchPick-") ?? false;

        private static bool IsSelected(SupplierImportImage i) => i.Selected;

        private static string ImageId(SupplierImportImage i) => i.Id;

        private static bool IsSelectedSizeChart(SupplierImportImage i) => i.Selected && i.Kind == "SIZE_CHART";

        private static string ImageFileName(SupplierImportImage i) => Path.GetFileName(i.Path);

        private static ComboBoxItem StyleItem(SupplierImportStyle x) => new() { Content = x.StyleNo, Tag = x };

        private static bool NeedsAnalysis(SupplierImportStyle s) => s.Selected && !s.Completed && !s.Analyzed;

        /// <summary>
        /// Only selected images count here, while HasAnalyzableImages below accepts any image of
        /// the style, selected or not.
        /// </summary>
        private static bool HasCloudImages(SupplierImportStyle s) => s.Selected && !s.Completed && s.Images.Any(i => i.Selected && SupplierImportPolicy.IsCloud(i));

        private static bool HasAnalyzableImages(SupplierImportStyle s) => s.Selected && !s.Completed && !s.Analyzed && s.Images.Any(SupplierImportPolicy.IsAnalyzable);

        private static bool MissingStyleNo(SupplierImportStyle s) => string.IsNullOrWhiteSpace(s.StyleNo);

        private static string? JsonString(JsonElement x) => x.GetString();

        /// <summary>
        /// A record with an empty garment_id matches every garment id, so shared records appear
        /// under each garment.
        /// </summary>
        private static bool BelongsToGarment(JsonElement r, string id) => S(r, "garment_id").Length == 0 || S(r, "garment_id") == id;

        private JsonElement LookBoardFor(string id, string style, string? board)
        {
            // First step: an ordinal, case-sensitive set of ids of non-deleted LOOK records for
            // this garment and style.
            var looks = records.Where(r => BelongsToGarment(r, id) && !Deleted(r) && S(r, "kind") == "LOOK" && S(P(r), "style_id") == style).Select(Id).ToHashSet(StringComparer.Ordinal);
            // Second step: non-deleted LOOK_BOARD assets whose parent_id is one of those looks,
            // kept in records order.
            var boards = records.Where(r => BelongsToGarment(r, id) && !Deleted(r) && S(P(r), "asset_type") == "LOOK_BOARD" && looks.Contains(S(r, "parent_id"))).ToArray();
            // With a board id, returns that board or a default JsonElement if none matches;
            // without one, returns the last match, e.g. boards A then B gives B.
            return board != null ? boards.FirstOrDefault(r => Id(r) == board) : boards.LastOrDefault();
        }

        private Task SaveLookBoard(string id, long version, string style, string? board, string sourceName, Button button)
        {
            CheckOwnership(id, version);
            return SaveBoardToStyleLibrary(id, LookBoardFor(id, style, board), sourceName, button);
        }

        private Task DeselectStyle(string id)
        {
            // While generation is being prepared the selection and fee are left as they are.
            if (!generationPreparing)
            {
                selectedStyles.Remove(id);
                UpdateGenerationFee();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// True only when the view is active, shows this garment at the captured detail revision
        /// and generation, is on the LOOK_BOARD tab, and materials are not shown.
        /// </summary>
        private bool LookBoardCurrent(string id, long version, long generation) =>
            Active && garment == id && detailRevision == version && generation == generatedRevision && generatedTab == "LOOK_BOARD" && !materialsActive;

        private void EnsureLookBoardShown(string id, long version, long generation, string aid, StackPanel panel)
        {
            CheckOwnership(id, version);
            // Also cancels when the panel has left the visual tree or the asset is gone; its
            // deleted state must equal lookTrash, so the trash view expects deleted assets and the
            // normal view live ones.
            if (generation != generatedRevision || generatedTab != "LOOK_BOARD" || materialsActive || panel.GetVisualRoot() == null || !records.Any(x => OwnedGalleryAsset(x) && Id(x) == aid && Deleted(x) == lookTrash))
                throw new OperationCanceledException();
            // Outside the trash, some gallery card must still have this asset selected and hold
            // this exact panel as its main content.
            if (!lookTrash && !lookGalleryCards.Values.Any(x => x.Selected == aid && ReferenceEquals(x.Main.Content, panel)))
                throw new OperationCanceledException();
        }

        private async void OnLookBoardTapped(string id, JsonElement asset, Action guard, TappedEventArgs e)
        {
            // Marked handled before the await so the tap does not reach parent controls.
            e.Handled = true;
            await owner.Safe(() => Preview(id, asset, guard));
        }

        private void FitToWorkspace(Control host, Image image)
        {
            ScrollViewer? viewport = null;
            void Fit()
            {
                var height = workspaceResults?.Bounds.Height ?? 0d;
                // Height is the workspace height minus 205 with a floor of 120: 600 gives 395, 300
                // gives 120; a zero height before layout leaves the image unchanged.
                if (height > 0) image.Height = Math.Max(120, height - 205);
            }
            void OnSizeChanged(object? sender, SizeChangedEventArgs args) => Fit();
            host.AttachedToVisualTree += (_, _) =>
            {
                Fit();
                // The viewport is kept so the detach handler unsubscribes from the same
                // ScrollViewer it subscribed to.
                viewport = workspaceResults;
                if (viewport != null) viewport.SizeChanged += OnSizeChanged;
            };
            host.DetachedFromVisualTree += (_, _) =>
            {
                if (viewport != null) viewport.SizeChanged -= OnSizeChanged;
                viewport = null;
            };
        }

        private static void LayoutLookHeader(Grid header, WrapPanel tools, TextBlock caption, double width)
        {
            // Below 280 wide, column 1 collapses and the tools drop to a second row spanning both
            // columns.
            var narrow = width < 280;
            header.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(tools, narrow ? 1 : 0);
            Grid.SetColumn(tools, narrow ? 0 : 1);
            Grid.SetColumnSpan(caption, narrow ? 2 : 1);
            Grid.SetColumnSpan(tools, narrow ? 2 : 1);
        }

        private void EnsureCreationUnchanged(Action guard, bool draftChanged, long selectedEpoch, long creationGeneration, ComposerViewModel composer, JobTaskKind taskKind, string[] paths)
        {
            guard();
            // Creation generation is read with Interlocked; image paths must match in the same
            // order, and a running submit or batch also cancels.
            if (draftChanged || selectedEpoch != lookSelectionEpoch || creationGeneration != Interlocked.Read(ref owner.creationOperationGeneration) || composer.TaskKind != taskKind || !composer.AllImagePaths.SequenceEqual(paths) || composer.IsSubmitting || owner.vm.Batch.IsRunning)
                throw new OperationCanceledException();
        }

        // The media file of a gallery asset, read through the same hash-keyed originals cache.
        private Task<string> MediaFile(string id, JsonElement asset) => Original(id, asset, lifetime.Token);

        private async Task PlayVideo(string id, JsonElement asset, long version)
        {
            var path = await MediaFile(id, asset);
            CheckOwnership(id, version);
            // Falls back to MacShell.Open when no GarmentPlay handler is set.
            var play = owner.GarmentPlay ?? new Action<string>(MacShell.Open);
            play(path);
        }

        private async Task RevealVideo(string id, JsonElement asset, long version, string aid)
        {
            // Completed videos are saved before verification, and a failed check throws a
            // user-facing InvalidOperationException instead of revealing a partial file.
            await SaveCompletedVideos(id, version);
            CheckOwnership(id, version);
            if (!await VerifiedVideoOutput(asset)) throw new InvalidOperationException("视频尚未完整保存，请刷新免费重试。");
            var path = videoOutputs[aid];
            var reveal = owner.GarmentReveal ?? new Action<string>(MacShell.Reveal);
            reveal(path);
        }
    }
}
