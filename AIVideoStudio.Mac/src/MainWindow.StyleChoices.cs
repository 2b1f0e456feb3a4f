/*
 * Builds the garment library's style list and its generated-results gallery, and loads favorite
 * previews. RenderStyleChoices turns the inputs that shape the list into a JSON signature and
 * rebuilds the cards only when that signature changes; otherwise it just refreshes the generation
 * fee. Before any panel is cleared, ReleaseGeneratedPhotos disposes the bitmaps tracked in
 * thumbnailsOwned, including those FavoritePreview decodes. RenderGeneratedGallery hands look
 * boards and reusable model-photo galleries to other renderers and fills other tabs with asset
 * cards and PendingCard entries. The methods share records, garment, detailRevision,
 * selectedStyles and expandedStyleDetails.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AIVideoStudio;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Animation;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {

        private void RenderStyleChoices()
        {
            // While inactive, nothing is rendered and the signature is left as it was, so the next
            // active call still rebuilds if the inputs changed.
            if (!Active)
            {
                return;
            }
            // The signature covers the garment, its revision, the batch selector, every STYLE
            // record (deleted ones too) and the sorted generated style ids for non-deleted records
            // of this garment or of no garment. Sorting keeps a mere reordering from forcing a
            // rebuild.
            var presentation = System.Text.Json.JsonSerializer.Serialize(new
            {
                garment,
                detailRevision,
                batch = styleBatch.SelectedIndex,
                styles = records.Where(x => S(x, "kind") == "STYLE").ToArray(),
                generated = CloudGarmentClient.GeneratedStyleIds(
                    records.Where(x => !Deleted(x)
                        && (S(x, "garment_id").Length == 0 || S(x, "garment_id") == garment)))
                    .OrderBy(x => x).ToArray()
            });
            // Same inputs mean the existing cards stay, so only the fee is recalculated.
            if (presentation == styleChoicesSignature)
            {
                UpdateGenerationFee();
                return;
            }
            styleChoicesSignature = presentation;
            // Bitmaps must be released before the children are cleared, because
            // ReleaseGeneratedPhotos finds them by walking visual descendants. After Clear they
            // could no longer be found.
            ReleaseGeneratedPhotos(styleChoices);
            styleChoices.Children.Clear();
            CloseStyleChoiceMenus();
            styleChoiceMenus.Clear();
            styleChoiceCards.Clear();
            // Expanded details survive rebuilds for the same garment but are reset when the
            // garment changes.
            if (styleChoicesProduct != garment)
            {
                expandedStyleDetails.Clear();
                styleChoicesProduct = garment;
            }
            // Index 1 lists every non-deleted style; any other index shows only LatestStyleBatch.
            var batch = styleBatch.SelectedIndex == 1
                ? records.Where(x => S(x, "kind") == "STYLE" && !Deleted(x)).ToArray()
                : CloudGarmentClient.LatestStyleBatch(records);
            var latestStyleIds = batch.Select(Id).ToHashSet();
            // Selections for styles without a card in this rebuild are dropped, so selectedStyles
            // only holds ids that are shown.
            selectedStyles.IntersectWith(latestStyleIds);
            styleResultStatus.IsVisible = batch.Length == 0;
            // Newest first, comparing the created_at text.
            foreach (var item in batch.OrderByDescending(x => S(x, "created_at")))
            {
                var id = Id(item);
                var p = P(item);
                var name = S(p, "name");
                var description = S(p, "style_character");
                var title = Text(name, 14, "#F2F3F5");
                title.Name = "GarmentStyleTitle-" + id;
                title.FontWeight = FontWeight.SemiBold;
                title.MaxLines = 2;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                var text = Column(title);
                text.Spacing = 6;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    var summary = Text(description, 11, "#ADB4C7");
                    summary.Name = "GarmentStyleDescription-" + id;
                    summary.MaxLines = 1;
                    summary.TextTrimming = TextTrimming.CharacterEllipsis;
                    text.Children.Add(summary);
                }
                // Ids of non-deleted LOOK records whose payload style_id points at this style and
                // that belong to this garment or have no garment id.
                var looks = records.Where(r => !Deleted(r) && S(r, "kind") == "LOOK"
                    && S(P(r), "style_id") == id
                    && (S(r, "garment_id").Length == 0 || S(r, "garment_id") == garment)
                ).Select(Id).ToHashSet(StringComparer.Ordinal);
                // True when any non-deleted LOOK_BOARD asset has one of those looks as its parent.
                // That adds the "已出图" marker to the gender line, which reads 男生 only for MALE and
                // 女生 for anything else, including a missing value.
                var looked = records.Any(r => !Deleted(r)
                    && S(P(r), "asset_type") == "LOOK_BOARD"
                    && looks.Contains(S(r, "parent_id"))
                    && (S(r, "garment_id").Length == 0 || S(r, "garment_id") == garment));
                text.Children.Add(Text((S(p, "gender") == "MALE" ? "男生" : "女生")
                    + (looked ? " · 已出图" : ""), 12, "#ADB4C7"));

                // Keep the complete style row clickable while revealing its body below.
                var check = new CheckBox { Name = "GarmentStyleSelect-" + id, Content = text,
                    IsChecked = selectedStyles.Contains(id),
                    Padding = new Thickness(0), MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
                AutomationProperties.SetName(check, "选择风格：" + name);
                // Toggling only edits selectedStyles and the fee. The signature does not include
                // the selection, so this never triggers a rebuild.
                check.IsCheckedChanged += (_, _) =>
                {
                    if (check.IsChecked == true)
                    {
                        selectedStyles.Add(id);
                    }
                    else
                    {
                        selectedStyles.Remove(id);
                    }
                    UpdateGenerationFee();
                };
                var full = Text(description, 13, "#F2F3F5");
                full.Name = "GarmentStyleFullDescription-" + id;
                // The full text is visible only when a description exists and the id is remembered
                // as expanded, so the open state carries across rebuilds.
                full.IsVisible = !string.IsNullOrWhiteSpace(description)
                    && expandedStyleDetails.Contains(id);
                // The button is declared before it is assigned so its own click lambda can relabel
                // it.
                Button? detailButton = null;
                detailButton = Action("GarmentStyleDetails-" + id,
                    full.IsVisible ? "收起" : "详情", () =>
                {
                    full.IsVisible = !full.IsVisible;
                    if (full.IsVisible)
                    {
                        expandedStyleDetails.Add(id);
                    }
                    else
                    {
                        expandedStyleDetails.Remove(id);
                    }
                    detailButton!.Content = full.IsVisible ? "收起" : "详情";
                    return Task.CompletedTask;
                });
                detailButton.IsVisible = !string.IsNullOrWhiteSpace(description);
                AutomationProperties.SetName(detailButton, "查看风格详情：" + name);
                // The button's own action does nothing; its flyout, attached below, holds the
                // favorite action.
                var more = Action("GarmentStyleMore-" + id, "⋯", () => Task.CompletedTask);
                more.Width = more.MinWidth = 32;
                AutomationProperties.SetName(more, "风格更多操作：" + name);
                // Both buttons get the same 32-pixel height, font and padding.
                foreach (var fee in new[] { detailButton, more })
                {
                    fee.Height = fee.MinHeight = 32;
                    fee.FontSize = 12;
                    fee.Padding = new Thickness(6, 4); fee.Margin = new Thickness(0);
                }
                detailButton.MinWidth = 0;
                var favorite = FavoriteAction(id, null);
                var menu = new Flyout { Content = favorite };
                more.Flyout = menu;
                // Each flyout is tracked so CloseStyleChoiceMenus can close it at the next
                // rebuild.
                styleChoiceMenus.Add(menu);
                favorite.Click += (_, _) => menu.Hide();
                var controls = Row(detailButton, more);
                controls.Spacing = 4;
                controls.VerticalAlignment = VerticalAlignment.Top;
                // The checkbox takes the star column and the buttons sit at the right in the Auto
                // column.
                var layout = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
                layout.Children.Add(check);
                Grid.SetColumn(controls, 1);
                layout.Children.Add(controls);
                var content = Column(layout, full);
                content.Spacing = 8;
                var row = new Border
                {
                    Name = "GarmentStyleCard-" + id,
                    Child = content,
                    Padding = new Thickness(10), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                    BackgroundSizing = BackgroundSizing.OuterBorderEdge
                };
                // Cards are indexed by style id, with a later duplicate id replacing the earlier
                // entry.
                styleChoiceCards[id] = row;
                styleChoices.Children.Add(row);
            }
            // The fee is refreshed after IntersectWith may have removed selections.
            UpdateGenerationFee();
        }

        /// <summary>
        /// Captures the garment and revision before any await, and passes that pair to
        /// CheckOwnership after each await before the result is used. Cancellation is ignored
        /// silently. Any other failure shows a retry message only if the view is still active on
        /// the same garment and revision.
        /// </summary>
        private async Task FavoritePreview(JsonElement favorite, ContentControl target)
        {
            var id = garment; var version = detailRevision;
            try
            {
                var foreign = S(favorite, "source_garment"); var asset = S(favorite, "preview_asset");
                // With no preview asset the target keeps its current content.
                if (asset.Length == 0) return;
                var record = await client.SendAsync(HttpMethod.Get,
                    "garments/" + E(foreign) + "/records/" + E(asset), null, lifetime.Token);
                CheckOwnership(id, version);
                // The fetched record must carry the requested id and, if it names a garment, it
                // must be the source garment. A mismatch throws and ends in the catch-all message.
                if (Id(record) != asset || (S(record, "garment_id") is { Length: > 0 } owner && owner != foreign))
                    throw new InvalidOperationException("收藏预览来源不一致，请刷新后重试。");
                var path = await Original(foreign, record, lifetime.Token);
                CheckOwnership(id, version);
                // A target removed from the visual tree is skipped, so no bitmap is decoded for
                // it.
                if (target.GetVisualRoot() is null) return;
                using var stream = File.OpenRead(path);
                // The image is decoded at 180 pixels wide and shown at 90, which is twice the
                // display width. It is added to thumbnailsOwned so a later release disposes it.
                var bitmap = Bitmap.DecodeToWidth(stream, 180, BitmapInterpolationMode.HighQuality);
                thumbnailsOwned.Add(bitmap);
                target.Content = new Image { Source = bitmap, Width = 90, Height = 110, Stretch = Stretch.Uniform };
            }
            catch (OperationCanceledException) { }
            catch { if (Active && garment == id && detailRevision == version) target.Content = Text("预览暂不可用，可刷新重试。", 12, "#F2F3F5"); }
        }

        private void RenderGeneratedGallery()
        {
            // No gallery without an active view, a selected garment, or while the materials view
            // is active.
            if (!Active || garment is null || materialsActive)
            {
                return;
            }
            UpdateSharedTrashHeader();
            // Look boards outside the trash go to RenderLookGallery; the look trash is rendered
            // here.
            if (generatedTab == "LOOK_BOARD" && !lookTrash)
            {
                RenderLookGallery();
                return;
            }
            ClearLookGallery();
            // A reusable model-photo gallery returns before the revision is bumped, leaving the
            // panel untouched.
            if (generatedTab == "MODEL_PHOTO" && CanReuseModelPhotoGallery())
            {
                return;
            }
            // Each rebuild gets a fresh revision number, which is passed to the cards it creates.
            var revision = ++generatedRevision;
            ReleaseGeneratedPhotos(generatedPanel);
            generatedPanel.Children.Clear();
            if (generatedTab == "MODEL_PHOTO")
            {
                RenderModelPhotoGallery(revision);
                return;
            }
            HideModelPhotoChrome(false);
            var title = generatedTab switch
            {
                "MODEL_PHOTO" => "模特图",
                "VIDEO" => "视频",
                _ => lookTrash ? "搭配图回收站" : "搭配方案",
            };
            generatedPanel.Children.Add(Text(title, 22, "#F2F3F5"));
            // Items come from OwnedGalleryAsset records of the tab's asset type whose deleted
            // state matches trash mode: deleted ones in the trash, live ones otherwise.
            var items = records.Where(x => OwnedGalleryAsset(x)
                && S(P(x), "asset_type") == generatedTab
                && Deleted(x) == lookTrash).ToArray();
            // Unfinished requests for this garment whose kind matches the tab. In trash mode this
            // list is always empty.
            var pending = VisibleGenerationRequests().Where(x => x.Garment == garment
                && x.State is not "SUCCEEDED" and not "CANCELLED"
                && ((generatedTab == "LOOK_BOARD" && x.Kind is "BOARD" or "CLIENT_BOARD")
                    || (generatedTab == "MODEL_PHOTO" && x.Kind == "MATERIAL_REUSE")
                    || (generatedTab == "VIDEO" && x.Kind == "VIDEO"))
                && !lookTrash).ToArray();
            // Non-look tabs list finished assets first and then pending cards. The look tab only
            // reaches this point in trash mode, where BoardCard is used.
            if (generatedTab != "LOOK_BOARD")
            {
                foreach (var asset in items)
                {
                    generatedPanel.Children.Add(VideoCard(asset, revision));
                }
                foreach (var request in pending)
                {
                    generatedPanel.Children.Add(PendingCard(request));
                }
            }
            else if (lookTrash)
            {
                foreach (var board in items)
                {
                    generatedPanel.Children.Add(BoardCard(board, revision));
                }
            }
            // The empty text depends on the mode: trash, video, or the default look prompt.
            if (items.Length == 0 && pending.Length == 0)
            {
                generatedPanel.Children.Add(Text(lookTrash
                    ? "回收站为空"
                    : generatedTab == "VIDEO"
                        ? "暂无视频。可从搭配图进入拍视频页面，设置后生成。"
                        : "暂无完成结果。选择风格后生成搭配。", 14, "#ADB4C7"));
            }
        }

        /// <summary>
        /// Only bitmaps still listed in thumbnailsOwned are disposed, and Remove succeeds once per
        /// bitmap, so a bitmap shown by two images is disposed only once. The source is cleared
        /// first so the image never holds a disposed bitmap. For the gallery panel, pending
        /// model-photo preview reads are cancelled as well.
        /// </summary>
        private void ReleaseGeneratedPhotos(Control region)
        {
            if (ReferenceEquals(region, generatedPanel))
            {
                CancelModelPhotoPreviewReads();
            }
            foreach (var image in region.GetVisualDescendants().OfType<Image>())
            {
                if (image.Source is Bitmap owned && thumbnailsOwned.Remove(owned))
                {
                    image.Source = null;
                    owned.Dispose();
                }
            }
        }

        private Control PendingCard(PendingRequest request)
        {
            // The title joins the request's title and state with a middle dot.
            var title = Text(RequestTitle(request) + " · " + RequestState(request), 14, "#F2F3F5");
            title.FontWeight = FontWeight.SemiBold;
            var progress = Action("GarmentPending-" + request.Key,
                    "查看进度 / 查询", ShowGenerationProgress);
            progress.FontSize = 12; progress.MinHeight = 30; progress.Padding = new Thickness(8, 4);
            // With no error text the card says the original task and finished results are kept;
            // otherwise it shows ErrorDetail for the error.
            var content = Column(
                title,
                Text(string.IsNullOrWhiteSpace(request.Error)
                    ? "原任务和已完成结果保留。"
                    : GarmentGenerationProgress.ErrorDetail(request.Error), 12, "#F2F3F5"),
                progress);
            // Request-specific actions are appended after the progress button.
            foreach (var action in GenerationRequestActions(request))
            {
                content.Children.Add(action);
            }
            content.Spacing = 6;
            // A spinner goes in at index 1, between the title and the message, only for states
            // that are still running and not paused.
            if (request.State is not ("FAILED" or "UNKNOWN" or "SUCCEEDED")
                && !GarmentGenerationProgress.IsPaused(request.State, request.Error, request.PollingPaused))
            {
                content.Children.Insert(1, new ProgressBar { IsIndeterminate = true, Height = 4 });
            }
            return new Border
            {
                Child = content,
                Padding = new Thickness(10), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                BorderBrush = Brush.Parse("#22FFFFFF"),
                Background = Brush.Parse("#12FFFFFF"),
            };
        }
    }
}
