/*
 * Helper classes nested in the garment library view that carry per-callback state. They cover
 * moving selected model photos to the trash, saving an editor dialog while blocking its close,
 * switching the pairing mode, filtering and opening product cards, loading covers and thumbnails,
 * and renaming groups. Most async paths check ownership or mutation again after each await. They
 * throw OperationCanceledException when the view has moved on, so work started for an older panel
 * or list leaves its results unapplied. Shared state lives on the outer view, reached through the
 * hsj or view fields.
 */
using System.Text.Json;

using AIVideoStudio.Core.Services;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed partial class ModelBatchDelete
        {
            internal async Task DeleteSelectedAsync()
            {
                // Checked before the dialog so that a stale batch never prompts the user.
                this.hsj.CheckModelMutation(current);
                if (await this.hsj.ConfirmGalleryTrash(current, $"删除选中的 {this.ids.Length} 张模特图？", "选中的图片将移入回收站，可恢复。", "GarmentModelBatchDeleteConfirm", "移入回收站"))
                {
                    // The confirmation is awaited, and the user may switch panels while it is
                    // open, so ownership is checked again before anything is deleted.
                    this.hsj.CheckModelMutation(current);
                    var deleted = 0;
                    var failed = 0;
                    foreach (var asset in this.ids)
                    {
                        // Each asset is deleted on its own, one after another, so a failure counts
                        // against that asset and the loop goes on.
                        this.hsj.CheckTrashAsset(current, asset);
                        try
                        {
                            await this.hsj.client.DeleteSourceAsync(current!.Garment, asset, current.Token);
                            this.hsj.CheckModelMutation(current);
                            deleted++;
                            // Only assets that were deleted lose their check mark. Failed ones
                            // stay selected, so running this again retries exactly those.
                            this.hsj.selectedModelPhotos.Remove(asset);
                        }
                        catch (OperationCanceledException) when (!this.hsj.OwnsModelMutation(current))
                        {
                            // Cancellation propagates only when the mutation no longer belongs to
                            // current. While it is still owned, a cancellation falls through to
                            // the general catch and counts as a failure.
                            throw;
                        }
                        catch (Exception)
                        {
                            this.hsj.CheckModelMutation(current);
                            failed++;
                        }
                    }
                    this.hsj.CheckModelMutation(current);
                    // The covers are reloaded at the current workspace offset, or at the default
                    // offset when there are no workspace results.
                    await this.hsj.ReloadModelCovers(current, this.hsj.workspaceResults?.Offset ?? default);
                    this.hsj.CheckModelMutation(current);
                    // Example: with three ids where the second call throws, deleted is 2 and
                    // failed is 1. The status then reports two moved and one unfinished.
                    this.hsj.status.Text = $"移入回收站 {deleted} 张" + (failed > 0 ? $"，{failed} 张未完成，保留勾选可重试。" : "。");
                }
            }
        }
        /// <summary>
        /// Runs an editor dialog's save. It disables the content and the cancel button while the
        /// save delegate runs, closes the window only on success, and refuses close requests during
        /// the save.
        /// </summary>
        internal sealed class EditorSave
        {
            public bool saving;
            public Window win;
            public GarmentLibraryView view;
            public Control content;
            public Button cancel;
            public TextBlock error;
            public Func<Task> save;
            public bool accepted;
            internal async Task SaveAsync()
            {
                // Set before the await so that OnClosing and RequestCloseAsync see the save in
                // progress.
                this.saving = true;
                this.view.editorSaving = true;
                this.content.IsEnabled = false;
                this.cancel.IsEnabled = false;
                this.error.Text = "";
                try
                {
                    if (this.save is not null)
                        await this.save();
                    // A failure here happens after the save has already run; accepted stays false
                    // and the dialog stays open.
                    this.view.CheckOwnership();
                    this.accepted = true;
                    // Cleared before Close so that OnClosing does not cancel the close this method
                    // issues itself.
                    this.saving = false;
                    this.win.Close();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation escapes to the caller. Any other error is shown in the dialog,
                    // and the window stays open for another attempt.
                    this.error.Text = ex.Message;
                }
                finally
                {
                    // Runs after a successful Close as well, which re-enables controls on a window
                    // that is already closing.
                    this.saving = false;
                    this.view.editorSaving = false;
                    this.content.IsEnabled = true;
                    this.cancel.IsEnabled = true;
                }
            }
            /// <summary>
            /// A close request during a save is ignored rather than queued.
            /// </summary>
            internal Task RequestCloseAsync()
            {
                if (!this.saving)
                    this.win.Close();
                return Task.CompletedTask;
            }
            internal void OnClosing(object? a, WindowClosingEventArgs e)
            {
                // The close is blocked only while saving and while the view is still active. Once
                // the view is inactive, the window may close in the middle of a save.
                if (this.saving && this.view.Active)
                    e.Cancel = true;
            }
        }
        internal sealed class TagMatch
        {
            public string selected;
            /// <summary>
            /// The Tag is compared by its string form. An item with no Tag matches only when
            /// selected is null.
            /// </summary>
            internal bool Matches(ComboBoxItem x) => x.Tag?.ToString() == this.selected;
        }
        internal sealed class PairModeChange
        {
            public GarmentLibraryView view;
            public string panelId;
            public long panelVersion;
            public ComboBox mode;
            /// <summary>
            /// Ignores the event unless the view, garment, revision and combo box are still the
            /// ones this handler was created for. The method is async void, so every exception is
            /// handled here.
            /// </summary>
            internal async void OnModeChanged(object? a, SelectionChangedEventArgs b)
            {
                if (this.view.Active && this.view.garment == this.panelId && this.view.detailRevision == this.panelVersion && this.view.pairMode == this.mode)
                {
                    this.view.InvalidateCatalog();
                    // Each change takes a new operation number. A later change makes older tickets
                    // stale, so their catch and finally blocks leave the view alone.
                    var ticket = new vz { operation = ++this.view.catalogRoleOperation };
                    try
                    {
                        // Index 1 is the paired mode, which needs a primary role of UPPER or
                        // LOWER.
                        if (this.view.pairMode.SelectedIndex == 1 && this.view.primaryRole is not ("UPPER" or "LOWER"))
                        {
                            // Sets and full-body garments are refused outright: the status
                            // explains why and the mode goes back to index 0.
                            if (this.view.primaryRole is "SET" or "FULL_BODY")
                            {
                                this.view.status.Text = "连身装与套装请使用自由搭配。";
                                this.view.pairMode.SelectedIndex = 0;
                                return;
                            }
                            else
                            {
                                // catalogChanging stays true while the role chooser is open. The
                                // finally block clears it only if this change is still the current
                                // one.
                                this.view.catalogChanging = true;
                                long generation = this.view.catalogGeneration;
                                var selected = await this.view.ChooseCatalogPrimaryRole(panelId, panelVersion, generation);
                                this.view.CheckCatalog(panelId, panelVersion, generation);
                                // A stale ticket becomes a cancellation, which the catch below
                                // handles.
                                if (!this.IsCurrent(ref ticket))
                                    throw new OperationCanceledException();
                                // A null result means no role was chosen, so the mode reverts to
                                // free pairing.
                                if (selected is null)
                                    this.mode.SelectedIndex = 0;
                                else
                                    this.view.primaryRole = selected;
                            }
                        }
                        // Reached for index 0, for a primary role that is already UPPER or LOWER,
                        // or after a role was chosen.
                        this.view.RenderCompanion();
                    }
                    catch (OperationCanceledException)
                    {
                        // After a cancellation, the mode goes back to index 0 only if the change
                        // is still current and paired mode is left without a valid role.
                        if (this.IsCurrent(ref ticket) && this.mode.SelectedIndex == 1 && this.view.primaryRole is not ("UPPER" or "LOWER"))
                            this.mode.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        if (this.IsCurrent(ref ticket))
                            this.view.status.Text = ex.Message;
                    }
                    finally
                    {
                        if (this.IsCurrent(ref ticket) && this.view.catalogChanging)
                            this.view.catalogChanging = false;
                    }
                }
            }
            internal bool IsCurrent(ref vz a) => view.Active && view.garment == panelId && view.detailRevision == panelVersion && view.pairMode == mode && a.operation == view.catalogRoleOperation;
        }
        internal sealed class ProductFilter
        {
            public GarmentLibraryView view;
            public string groupId;
            public string query;
            public HashSet<string> retained;
            /// <summary>
            /// State index 1 shows archived items. An empty groupId accepts every group. The query
            /// is matched case-insensitively against name and garment_id joined together, so name
            /// "Coat" with id "G123" matches "tg1".
            /// </summary>
            internal bool Matches(JsonElement x) => GarmentLibraryView.Archived(x) == (this.view.state.SelectedIndex == 1)
                    && (this.groupId.Length == 0 || GarmentLibraryView.S(x, "group_id") == this.groupId)
                    && (GarmentLibraryView.S(x, "name") + GarmentLibraryView.S(x, "garment_id")).Contains(this.query, StringComparison.OrdinalIgnoreCase);
            internal bool IsBrowsing() => view.Active && view.garment is null;
            internal bool IsNotRetained(string x) => !retained.Contains(x);
        }
        internal sealed class ProductEntry
        {
            public string id;
            public ProductFilter filter;
            /// <summary>
            /// Records are listed including deleted ones, so deleted records are dropped here.
            /// Records with an empty garment_id also qualify as covers.
            /// </summary>
            internal bool IsCoverCandidate(JsonElement x) => !GarmentLibraryView.Deleted(x) && (GarmentLibraryView.S(x, "garment_id").Length == 0 || GarmentLibraryView.S(x, "garment_id") == this.id);
            internal bool IsProduct(JsonElement x) => GarmentLibraryView.S(x, "garment_id") == this.id;
        }
        internal sealed class ProductCard
        {
            public Image image;
            public Control card;
            public ProductEntry product;
            internal async Task<string?> LoadCoverAsync(CancellationToken ct)
            {
                var records = await this.product.filter.view.client.ListAsync("garments/" + E(this.product.id) + "/records?include_deleted=true", ct);
                ct.ThrowIfCancellationRequested();
                this.product.filter.view.CheckOwnership();
                var cover = GarmentDisplayCover.Select(records.Where(this.product.IsCoverCandidate));
                // With no cover, the card gets a tooltip and null is returned instead of a
                // thumbnail path.
                if (cover.ValueKind != JsonValueKind.Object) { ToolTip.SetTip(this.image, "尚未添加图片"); return null; }
                return await this.product.filter.view.BrowsingThumbnail(this.product.id, cover, ct);
            }
            internal async Task OpenAsync()
            {
                this.product.filter.view.CheckOwnership();
                // Opens only while browsing, with the card still in the visual tree, and only if
                // the card map still holds this exact card for the id. Otherwise the call ends
                // silently as a cancellation.
                if (this.product.filter.view.garment is not null || this.card?.GetVisualRoot() is null || !this.product.filter.view.productCards.TryGetValue(this.product.id, out var current) || !ReferenceEquals(current.Item2, this.card))
                    throw new OperationCanceledException();
                var item = this.product.filter.view.products.FirstOrDefault(this.product.IsProduct);
                var q = (this.product.filter.view.search.Text ?? "").Trim(); var group = (this.product.filter.view.group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                // Re-applies the archive, group and search filter against the current controls, so
                // a card that has stopped matching is not opened.
                if (item.ValueKind != JsonValueKind.Object || Archived(item) != (this.product.filter.view.state.SelectedIndex == 1) || group.Length > 0 && S(item, "group_id") != group || !(S(item, "name") + S(item, "garment_id")).Contains(q, StringComparison.OrdinalIgnoreCase))
                    throw new OperationCanceledException();
                await this.product.filter.view.OpenProduct(item);
            }
        }
        internal sealed class ThumbnailDownload
        {
            public GarmentLibraryView view;
            public string id;
            public JsonElement asset;
            internal Task<byte[]> DownloadAsync(CancellationToken t) => view.client.DownloadAsync(id, Id(asset), t);
        }
        internal sealed class GroupRename
        {
            public string id;
            public TextBox name;
            public GarmentLibraryView view;
            internal bool InGroup(JsonElement x) => S(x, "group_id") == this.id;
            internal async Task RenameAsync()
            {
                // The untrimmed text is validated with the limit 100, while the trimmed text is
                // sent. Ownership is checked after the server call returns.
                ValidateName(this.name.Text, 100); await this.view.client.RenameGroupAsync(this.id, this.name.Text.Trim(), this.view.lifetime.Token);
                this.view.CheckOwnership();
            }
        }
        internal sealed partial class GarmentEditor
        {
            public JsonElement? existing;
            public GarmentLibraryView view;
            public TextBox newGroup;
            public ComboBox gp;
            public List<string> files;
            public StackPanel initial;
            public string expected; public long version;
            public TextBox name;
            public string[] scopes;
            public ComboBox scope;
            public JsonElement saved;
            public List<string> failures;
        }
    }
}
