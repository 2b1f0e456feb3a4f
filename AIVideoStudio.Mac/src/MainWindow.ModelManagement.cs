/*
 * Builds the model-photo cards for a garment's gallery, loads their thumbnails a few at a time
 * through a disk cache, and runs the cover, selection and batch actions on those photos. Each
 * card, button and loader captures the garment, detail revision and gallery revision when it is
 * built, and checks them again before it touches the UI, so work from an old view cannot land in a
 * new one. Changes to the server go through RunModelMutation, which lets one run at a time using
 * modelManagementBusy, an operation counter and a linked cancellation source that
 * CancelModelManagement can end early. The selection is a set of asset ids tied to the current
 * session and garment, and UpdateModelSelectionTools copies it onto the checkboxes and enabled
 * states after every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Builds one card: selector (outside trash), zoomable image, caption and actions. The
        /// garment and detail revision are captured here so the thumbnail load started later can
        /// tell whether the user has moved on.
        /// </summary>
        private Control ModelPhotoCard(JsonElement asset, long generation, CancellationToken ct)
        {
            string id = garment;
            long version = detailRevision;
            // If no record matches, FirstOrDefault yields a default JsonElement, whose ValueKind
            // is Undefined; the ValueKind checks below handle that case.
            JsonElement look = records.FirstOrDefault(record => Id(record) == S(P(asset), "look_id"));
            JsonElement source = records.FirstOrDefault(record => Id(record) == S(P(asset), "source_record_id"));
            string caption = source.ValueKind == JsonValueKind.Object ? S(P(source), "name") : "商品图片";
            string customUpload = S(P(asset), "custom_upload");
            // Both capitalisations count as true; any other value, including empty, means not
            // custom, and a custom upload's caption replaces the source name.
            bool custom = customUpload == "True" || customUpload == "true";
            if (custom) caption = "自定义模特图";
            // A variant suffix is added only for a numeric variant_count above 1; for example,
            // count 3 and index 2 gives " · 搭配 2/3".
            if (P(look).ValueKind == JsonValueKind.Object
                && P(look).TryGetProperty("variant_count", out var variantCount)
                && variantCount.ValueKind == JsonValueKind.Number
                && variantCount.TryGetInt32(out int variants)
                && variants > 1)
            {
                caption += $" · 搭配 {S(P(look), "variant_index")}/{variants}";
            }
            var image = new Image
            {
                Name = "GarmentModelImage-" + Id(asset),
                Stretch = Stretch.Uniform
            };
            // The click work passed here does nothing; the full viewer opens on double-tap
            // instead.
            var zoom = Action("GarmentLookPreview-" + Id(asset), "", () => Task.CompletedTask);
            zoom.DoubleTapped += (_, _) => OpenModelPhotoViewer(asset);
            zoom.Content = image;
            zoom.Padding = default;
            zoom.Margin = default;
            zoom.HorizontalAlignment = zoom.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            zoom.VerticalContentAlignment = VerticalAlignment.Stretch;
            // Caps the image at a 3:4 portrait box; a card 300 wide allows an image up to 400
            // high.
            zoom.SizeChanged += (_, args) => image.MaxHeight = args.NewSize.Width * 4 / 3;
            AutomationProperties.SetName(zoom, "查看完整搭配图：" + caption);
            ToolTip.SetTip(zoom, "双击查看原图，滚轮放大，拖动平移");
            // The thumbnail loads only once the image is on screen. The task is discarded, so
            // FillModelPhotoPreview must catch its own errors, which it does. Attaching the image
            // again starts another load.
            image.AttachedToVisualTree += (_, _) => _ = FillModelPhotoPreview(asset, image, id, version, generation, ct);
            var captionText = Text(caption, 16, "#F2F3F5");
            captionText.FontWeight = FontWeight.SemiBold;
            captionText.MaxLines = 2;
            captionText.TextTrimming = TextTrimming.CharacterEllipsis;
            captionText.Name = "GarmentModelCaption-" + Id(asset);
            ToolTip.SetTip(captionText, caption);
            // Trash cards get restore and purge; live cards get the cover toggle and delete.
            var actions = lookTrash
                ? TrashRestorePurgeActions(asset, generation)
                : Row(CreateModelCoverButton(asset, generation), CreateTrashAction(asset, generation, "delete"));
            actions.Spacing = lookTrash ? 8 : 6;
            var body = lookTrash
                ? Column(zoom, captionText, actions)
                : Column(CreateModelPhotoSelector(asset, generation), zoom, captionText, actions);
            body.Spacing = 10;
            return new Border
            {
                Name = "GarmentModelCard-" + Id(asset),
                Padding = new Thickness(12),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush.Parse("#12FFFFFF"),
                Background = Brush.Parse("#12FFFFFF"),
                CornerRadius = new CornerRadius(16),
                Child = body
            };
        }

        /// <summary>
        /// Loads and decodes one thumbnail. Current() is checked again after each await, because
        /// garment, revisions or the visual tree may change while it waits.
        /// </summary>
        private async Task FillModelPhotoPreview(JsonElement asset, Image image, string id, long version, long generation, CancellationToken ct)
        {
            bool Current() => !ct.IsCancellationRequested
                && Active
                && garment == id
                && detailRevision == version
                && generatedRevision == generation
                && image.GetVisualRoot() != null;
            // Release happens only if WaitAsync succeeded; a cancel while waiting for photoGate
            // would otherwise release a slot this call never took.
            bool entered = false;
            try
            {
                await photoGate.WaitAsync(ct);
                entered = true;
                if (!Current()) return;
                // The cache is keyed by garment, asset and the asset's sha256, and is given a
                // delegate that downloads this asset's thumbnail.
                string path = await GarmentThumbnailCache.GetAsync(
                    Path.Combine(cache, "model-thumbnails"),
                    id,
                    Id(asset),
                    S(P(asset), "sha256"),
                    token => client.DownloadThumbnailAsync(id, Id(asset), token),
                    ct);
                if (!Current()) return;
                using var stream = File.OpenRead(path);
                // Decoding to width 400 keeps memory bounded no matter how large the cached file
                // is.
                var bitmap = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
                // A bitmap decoded for a view that is gone is disposed at once; a live one goes
                // into thumbnailsOwned and is not disposed here, because the image still shows it.
                if (!Current())
                {
                    bitmap.Dispose();
                    return;
                }
                thumbnailsOwned.Add(bitmap);
                image.Source = bitmap;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Failures are shown only for the current view. The per-image tooltip is always
                // set, but the shared status line is written once, guarded by
                // modelPhotoPreviewWarning.
                if (Current())
                {
                    ToolTip.SetTip(image, "预览暂不可用，可刷新或点击原图重试：" + error.Message);
                    if (!modelPhotoPreviewWarning)
                    {
                        modelPhotoPreviewWarning = true;
                        status.Text = "部分缩略图加载失败，可刷新重试或点击打开原图。";
                    }
                }
            }
            finally
            {
                if (entered) photoGate.Release();
            }
        }

        /// <summary>
        /// Accepts "true" or "True"; anything else, including a missing value, is not a cover.
        /// </summary>
        private static bool IsModelCover(JsonElement asset)
        {
            string value = S(asset, "is_model_cover");
            return value == "true" || value == "True";
        }

        /// <summary>
        /// True only while the same garment detail is still showing the live model-photo tab, with
        /// neither trash nor materials open.
        /// </summary>
        private bool ModelManagementHere(string id, long version)
        {
            return Active && garment == id && detailRevision == version && generatedTab == "MODEL_PHOTO" && !lookTrash && !materialsActive;
        }

        /// <summary>
        /// Bumping the operation counter makes the running mutation fail OwnsModelMutation, so its
        /// catch blocks stay silent and its finally skips the reset done here. The field is nulled
        /// before Cancel so nothing else reaches the source as it is disposed.
        /// </summary>
        private void CancelModelManagement()
        {
            modelManagementOperation++;
            var life = modelManagementLife;
            modelManagementLife = null;
            life?.Cancel();
            life?.Dispose();
            modelManagementBusy = false;
            Root.IsEnabled = true;
            refreshProductNavigationState?.Invoke();
        }

        /// <summary>
        /// Compares a mutation's snapshot with live state; any change of garment, detail, tab,
        /// trash mode, operation number or a cancelled token means the result belongs to a view
        /// that is gone.
        /// </summary>
        private bool OwnsModelMutation(ModelMutationOwner current)
        {
            return Active
                && garment == current.Garment
                && detailRevision == current.Detail
                && !materialsActive
                && generatedTab == current.Tab
                && lookTrash == current.Trash
                && modelManagementOperation == current.Operation
                && !current.Token.IsCancellationRequested;
        }

        /// <summary>
        /// Used between awaits to stop a stale mutation, by turning loss of ownership into
        /// cancellation.
        /// </summary>
        private void CheckModelMutation(ModelMutationOwner current)
        {
            if (!OwnsModelMutation(current)) throw new OperationCanceledException();
        }

        /// <summary>
        /// Runs one server mutation with the window disabled. shared lets work run outside the live
        /// model tab, for example in trash; otherwise busy, materials, another tab or trash mode
        /// return without doing anything.
        /// </summary>
        private async Task RunModelMutation(Func<ModelMutationOwner, Task> work, bool shared = false)
        {
            if (!Active) return;
            string id = garment;
            if (id == null || modelManagementBusy || materialsActive || !(shared || (generatedTab == "MODEL_PHOTO" && !lookTrash))) return;
            // Linked to the window lifetime, so closing the window also cancels the work.
            var life = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            modelManagementLife = life;
            long operation = ++modelManagementOperation;
            var current = new ModelMutationOwner(id, detailRevision, operation, life.Token, generatedTab, lookTrash);
            modelManagementBusy = true;
            Root.IsEnabled = false;
            UpdateModelSelectionTools();
            refreshProductNavigationState?.Invoke();
            try
            {
                CheckModelMutation(current);
                // Errors are reported only while the mutation still owns the view.
                await work(current);
            }
            catch (OperationCanceledException) when (!OwnsModelMutation(current))
            {
            }
            catch (OperationCanceledException)
            {
                // A cancellation that arrives while ownership holds cannot come from this token,
                // because OwnsModelMutation requires it uncancelled. It is reported as a timeout
                // whose outcome on the server is unknown.
                if (OwnsModelMutation(current)) status.Text = "操作超时，结果待确认，请刷新确认后重试。";
            }
            catch (Exception error)
            {
                if (OwnsModelMutation(current)) status.Text = error.Message + " 可刷新或重试。";
            }
            finally
            {
                // Resets only if no later operation or cancel has bumped the counter. If operation
                // 5 was cancelled (counter now 6), CancelModelManagement already reset the state,
                // and any newer run holding busy must not be unlocked here. The source is disposed
                // either way.
                if (modelManagementOperation == current.Operation)
                {
                    modelManagementBusy = false;
                    modelManagementLife = null;
                    Root.IsEnabled = true;
                    if (Active)
                    {
                        UpdateModelSelectionTools();
                        refreshProductNavigationState?.Invoke();
                    }
                }
                life.Dispose();
            }
        }

        /// <summary>
        /// Shared factory for management buttons. here() and the other checks run again at click
        /// time, because the button can outlive its view or be clicked while hidden, detached or
        /// disabled.
        /// </summary>
        private Button ModelManageButton(string name, string label, Func<bool> here, Func<Task> work, double fontSize = 14, Thickness? padding = null, double minHeight = 36)
        {
            var button = new Button
            {
                Name = name,
                Content = label,
                FontSize = fontSize,
                Padding = padding ?? new Thickness(14, 10),
                MinHeight = minHeight
            };
            button.Click += async (_, _) =>
            {
                if (!here() || !button.IsEffectivelyVisible || button.GetVisualRoot() == null || !button.IsEffectivelyEnabled || modelManagementBusy) return;
                try
                {
                    await work();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    // This catches errors from work that does not go through RunModelMutation, for
                    // example the filter toggle.
                    if (here()) status.Text = error.Message + " 可刷新或重试。";
                }
            };
            return button;
        }

        /// <summary>
        /// Adds the cover filter to the header and builds the transfer and trash parts. The header
        /// is captured so the filter stops working once contentHeader is replaced.
        /// </summary>
        private void ComposeModelManagementHeader()
        {
            string id = garment;
            long version = detailRevision;
            var header = contentHeader;
            modelPhotoChecks.Clear();
            modelCoverFilter = ModelManageButton(
                "GarmentModelCoverFilter",
                "主图",
                () => ModelManagementHere(id, version) && header == contentHeader && header?.GetVisualRoot() != null,
                () =>
                {
                    // Switching the filter goes back to page 0 and the top of the scroll, and
                    // clears modelPhotoSignature before the gallery is drawn again.
                    modelCoverOnly = !modelCoverOnly;
                    modelPhotoPage = 0;
                    modelPhotoSignature = null;
                    if (workspaceResults != null) workspaceResults.Offset = default;
                    RenderGeneratedGallery();
                    return Task.CompletedTask;
                },
                12,
                new Thickness(8, 4),
                36);
            // Stays hidden until BuildModelSelectionTools gives it its label and shows it.
            modelCoverFilter.IsVisible = false;
            contentActions.Children.Add(modelCoverFilter);
            ComposeModelTransferHeader(id, version, header);
            ComposeSharedTrashHeader(id, version, header);
        }

        /// <summary>
        /// Clears the selection when the session or garment changes, then keeps only ids still
        /// present. For example, selected {a,b,c} with assets {a,c,d} becomes {a,c}.
        /// </summary>
        private void SyncModelSelection()
        {
            string context = session + "|" + garment;
            if (context != modelSelectionContext)
            {
                modelSelectionContext = context;
                selectedModelPhotos.Clear();
            }
            selectedModelPhotos.IntersectWith(ModelPhotoAssets(true).Select(Id));
        }

        /// <summary>
        /// Builds the selection and batch toolbar for the shown page. modelPageIds keeps the page
        /// ids so "select page" adds exactly what is on screen.
        /// </summary>
        private void BuildModelSelectionTools(ComboBox size, IEnumerable<JsonElement> page)
        {
            SyncModelSelection();
            modelPhotoChecks.Clear();
            modelPageIds = page.Select(Id).ToArray();
            managedModelSize = size;
            size.FontSize = 14;
            string id = garment;
            long version = detailRevision;
            long generation = generatedRevision;
            // Adds a gallery-revision check, so buttons from an earlier render do nothing.
            bool Here() => ModelManagementHere(id, version) && generatedRevision == generation;
            modelSelectPage = ModelManageButton("GarmentModelSelectPage", "全选当前页", Here, () =>
            {
                foreach (var key in modelPageIds) selectedModelPhotos.Add(key);
                UpdateModelSelectionTools();
                return Task.CompletedTask;
            });
            modelClearSelection = ModelManageButton("GarmentModelClearSelection", "取消选择", Here, () =>
            {
                selectedModelPhotos.Clear();
                UpdateModelSelectionTools();
                return Task.CompletedTask;
            });
            modelSelectionCount = Text("", 14, "#F2F3F5");
            modelSelectionCount.Name = "GarmentModelSelectionCount";
            modelSelectionCount.VerticalAlignment = VerticalAlignment.Center;
            modelBatchCover = ModelManageButton("GarmentModelBatchCover", "选中设为主图", Here, ApplySelectedModelCovers);
            modelBatchDelete = ModelManageButton("GarmentModelBatchDelete", "删除选中", Here, DeleteSelectedModelPhotos);
            var selectionRow = Row(size, modelSelectPage, modelClearSelection, modelSelectionCount);
            selectionRow.Spacing = 8;
            var batchRow = Row(modelBatchCover, modelBatchDelete);
            batchRow.Spacing = 8;
            modelPhotoTools.Spacing = 8;
            modelPhotoTools.Children.Add(selectionRow);
            modelPhotoTools.Children.Add(batchRow);
            // The label names the view a click will switch to: in cover-only mode it shows ★ with
            // "全部图片".
            var filterContent = Row(Text(modelCoverOnly ? "★" : "☆", 14, "#F2F3F5"), Text(modelCoverOnly ? "全部图片" : "主图", 12, "#F2F3F5"));
            filterContent.Spacing = 4;
            modelCoverFilter.Content = filterContent;
            modelCoverFilter.IsVisible = true;
            AutomationProperties.SetName(modelCoverFilter, modelCoverOnly ? "全部图片" : "主图");
            UpdateModelSelectionTools();
            SetModelTransferHeaderVisible(true);
        }

        /// <summary>
        /// Single place that applies busy, archived, trash and selection state to every control.
        /// Call it after any change to selectedModelPhotos or modelManagementBusy.
        /// </summary>
        private void UpdateModelSelectionTools()
        {
            if (sharedTrashButton != null) sharedTrashButton.IsEnabled = !modelManagementBusy;
            if (modelSelectionCount == null) return;
            modelSelectionCount.Text = $"已选 {selectedModelPhotos.Count} 张";
            if (modelPhotoToolsTrigger != null)
                modelPhotoToolsTrigger.Content = selectedModelPhotos.Count == 0 ? "批量管理" : $"批量管理 · {selectedModelPhotos.Count}";
            if (modelBatchCover != null)
                modelBatchCover.IsEnabled = !modelManagementBusy && !Archived(product) && selectedModelPhotos.Count > 0;
            if (modelBatchDelete != null)
                modelBatchDelete.IsEnabled = !modelManagementBusy && !lookTrash && !Archived(product) && selectedModelPhotos.Count > 0;
            if (modelSelectPage != null)
                modelSelectPage.IsEnabled = !modelManagementBusy && !Archived(product) && modelPageIds.Length != 0;
            if (modelClearSelection != null)
                modelClearSelection.IsEnabled = !modelManagementBusy && selectedModelPhotos.Count > 0;
            if (modelCoverFilter != null)
                modelCoverFilter.IsEnabled = !modelManagementBusy;
            UpdateModelTransferButtons();
            if (managedModelSize != null)
            {
                managedModelSize.IsEnabled = !modelManagementBusy;
                managedModelSize.SelectedIndex = modelPreviewSize;
            }
            // While the flag is set, the IsCheckedChanged handlers return early, so setting
            // IsChecked here does not change the selection set. finally makes sure the flag is
            // cleared even if a handler throws.
            syncingModelSelection = true;
            try
            {
                foreach (var (key, check) in modelPhotoChecks)
                {
                    check.IsEnabled = !modelManagementBusy && !Archived(product);
                    check.IsChecked = selectedModelPhotos.Contains(key);
                }
            }
            finally
            {
                syncingModelSelection = false;
            }
            // Cover buttons are found by name prefix, which reaches buttons that were rendered
            // without a stored reference.
            foreach (var cover in generatedPanel.GetVisualDescendants().OfType<Button>()
                .Where(button => button.Name?.StartsWith("GarmentModelCover-", StringComparison.Ordinal) ?? false))
            {
                cover.IsEnabled = !modelManagementBusy;
            }
        }

        /// <summary>
        /// Creates a card's checkbox and registers it by asset id; a later card with the same id
        /// replaces the earlier entry.
        /// </summary>
        private CheckBox CreateModelPhotoSelector(JsonElement asset, long generation)
        {
            string id = garment;
            long version = detailRevision;
            string key = Id(asset);
            var check = new CheckBox
            {
                Name = "GarmentModelSelect-" + key,
                Content = "选择图片",
                FontSize = 14,
                IsChecked = selectedModelPhotos.Contains(key),
                IsEnabled = !modelManagementBusy && !Archived(product)
            };
            check.IsCheckedChanged += (_, _) =>
            {
                if (syncingModelSelection || !ModelManagementHere(id, version) || generatedRevision != generation || check.GetVisualRoot() == null) return;
                // Changes made while busy or archived are undone: UpdateModelSelectionTools sets
                // IsChecked back from the set.
                if (modelManagementBusy || Archived(product))
                {
                    UpdateModelSelectionTools();
                    return;
                }
                if (check.IsChecked == true) selectedModelPhotos.Add(key);
                else selectedModelPhotos.Remove(key);
                UpdateModelSelectionTools();
            };
            modelPhotoChecks[key] = check;
            return check;
        }

        /// <summary>
        /// Toggle button: it passes !selected, so a cover is cleared and a non-cover is set. More
        /// than one photo can be a cover.
        /// </summary>
        private Button CreateModelCoverButton(JsonElement asset, long generation)
        {
            string id = garment;
            long version = detailRevision;
            bool selected = IsModelCover(asset);
            var button = ModelManageButton(
                "GarmentModelCover-" + Id(asset),
                selected ? "主图" : "设为主图",
                () => ModelManagementHere(id, version) && generation == generatedRevision,
                () => SetOneModelCover(asset, !selected),
                12,
                new Thickness(6, 4),
                32);
            IBrush tint = Brush.Parse(selected ? "#B7A6F9" : "#F2F3F5");
            var content = Row(
                new TextBlock { Text = selected ? "★" : "☆", FontSize = 14, Foreground = tint },
                new TextBlock { Text = selected ? "主图" : "设为主图", FontSize = 12, Foreground = tint });
            content.Spacing = 4;
            button.Content = content;
            button.IsEnabled = !modelManagementBusy;
            if (selected)
            {
                button.Foreground = button.BorderBrush = Brush.Parse("#B7A6F9");
                button.BorderThickness = new Thickness(1);
            }
            AutomationProperties.SetName(button, selected ? "取消主图优先" : "设为主图优先");
            ToolTip.SetTip(button, selected ? "详情页模块生成主图时优先使用；点击取消，可选多张" : "设为主图优先，可选多张，用于详情页模块生成主图");
            return button;
        }

        /// <summary>
        /// Fetches the records again, deleted ones included, and draws the gallery again. Ownership
        /// is checked after the fetch, before records are replaced, so a response for an old view
        /// does not overwrite the current list.
        /// </summary>
        private async Task ReloadModelCovers(ModelMutationOwner current, Vector offset)
        {
            CheckModelMutation(current);
            var loaded = await client.ListAsync("garments/" + E(current.Garment) + "/records?include_deleted=true", current.Token);
            CheckModelMutation(current);
            records.Clear();
            records.AddRange(loaded);
            SyncModelSelection();
            modelPhotoSignature = null;
            RenderGeneratedGallery();
            long revisionNow = generatedRevision;
            var scroll = workspaceResults;
            // The scroll offset is restored at Loaded priority, after layout, and only if the same
            // mutation, gallery revision and scroll viewer are still current.
            Dispatcher.UIThread.Post(() =>
            {
                if (OwnsModelMutation(current) && generatedRevision == revisionNow && scroll == workspaceResults)
                    scroll.Offset = offset;
            }, DispatcherPriority.Loaded);
        }

        private Task SetOneModelCover(JsonElement asset, bool selected)
        {
            return RunModelMutation(async current =>
            {
                // The offset is taken before the request, so the gallery returns to where the user
                // was.
                Vector offset = workspaceResults?.Offset ?? default;
                await client.SetModelCoverAsync(current.Garment, Id(asset), current.Token, selected);
                CheckModelMutation(current);
                await ReloadModelCovers(current, offset);
            });
        }

        /// <summary>
        /// Marks each selected photo that still exists as a cover, one request at a time. Successes
        /// leave the selection and failures stay selected, so retrying handles only what is left.
        /// </summary>
        private Task ApplySelectedModelCovers()
        {
            if (Archived(product) || modelManagementBusy) return Task.CompletedTask;
            var available = ModelPhotoAssets(true).Select(Id).ToHashSet(StringComparer.Ordinal);
            string[] ids = selectedModelPhotos.Where(available.Contains).ToArray();
            if (ids.Length == 0) return Task.CompletedTask;
            return RunModelMutation(async current =>
            {
                int done = 0;
                int failed = 0;
                Vector offset = workspaceResults?.Offset ?? default;
                foreach (string key in ids)
                {
                    CheckModelMutation(current);
                    try
                    {
                        await client.SetModelCoverAsync(current.Garment, key, current.Token, true);
                        CheckModelMutation(current);
                        done++;
                        selectedModelPhotos.Remove(key);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation goes up unchanged so RunModelMutation can sort stale work
                        // from timeout.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Checking ownership before counting stops the loop if the view changed
                        // during the failed call.
                        CheckModelMutation(current);
                        failed++;
                    }
                }
                // Reloads even if every request failed. For 5 ids with 3 successes the status
                // reads "设为主图 3 张，2 张未完成…" and 2 stay selected.
                await ReloadModelCovers(current, offset);
                CheckModelMutation(current);
                status.Text = $"设为主图 {done} 张" + (failed > 0 ? $"，{failed} 张未完成，保留勾选可重试。" : "。");
            });
        }
    }
}
