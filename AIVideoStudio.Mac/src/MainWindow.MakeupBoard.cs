/*
 * Backs the style library's makeup editor, the batch style-matching dialogs and the accessory
 * dialog. MakeupEditor checks the chosen photo's crops and English description, saves them to the
 * local store, then syncs to the cloud, refetches the style and shows its detail. Every await is
 * followed by CheckCurrent, and photo selection also compares a revision counter, so a slow result
 * cannot overwrite newer state. The small holder classes carry shared fields between event
 * handlers: crop and board inputs, batch journal keys, the chosen group, and the set of chosen
 * garment ids that drives the price total and the confirm step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        private sealed partial class MakeupEditor
        {
            internal async Task SaveTask()
            {
                // Re-entry guard: a second save while one is running returns silently instead of
                // throwing.
                if (processing) return;
                var text = (description.Text ?? "").Trim();
                // Rejects text containing any CJK ideograph in U+3400–U+9FFF, so a mixed
                // description such as "red lip" plus one Chinese character is refused.
                if (Regex.IsMatch(text, "[\\u3400-\\u9FFF]")) throw new InvalidOperationException("妆发文字描述必须使用英文。");
                // The existing asset's crop paths may only be reused when the photo is unchanged;
                // picking photo B over an existing photo A with no new crop leaves sourceCrop null
                // and the save fails below.
                var keepsPhoto = selectedPhoto is null || selectedPhoto == existing?.PhotoId;
                var sourceCrop = crop ?? (keepsPhoto ? existing?.SourceCropPath : null);
                var boardCrop = tight ?? (keepsPhoto ? existing?.BoardCropPath : null);
                var photo = photos.FirstOrDefault(p => p.PhotoId == (selectedPhoto ?? existing?.PhotoId));
                // A path inherited from the existing asset still fails here if its file has since
                // been deleted from disk.
                if (sourceCrop == null || boardCrop == null || !File.Exists(sourceCrop) || !File.Exists(boardCrop) || photo is null)
                    throw new InvalidOperationException("请先选择照片并抽取妆发色板。");
                // Flags are set only after validation, so a validation throw leaves the photo
                // picker enabled and processing false.
                processing = true;
                pick.IsEnabled = false;
                try
                {
                    CheckCurrent();
                    // The local save comes first; if the cloud sync then fails, the local copy
                    // stays, the message invites a retry, and the window stays open.
                    store.Save(style.StyleId, photo.PhotoId, photo.Sha256, sourceCrop, boardCrop, text);
                    // Cancellation is rethrown so it is not reported as a failed sync.
                    try { await store.SyncAsync(view.client, style, form.Cancellation.Token, CheckCurrent); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { CheckCurrent(); form.Message.Text = "本机已保存，云端同步未完成，可重试保存：" + ex.Message; return; }
                    // Every await is followed by CheckCurrent, so a result that arrives after the
                    // view has moved on is never applied.
                    CheckCurrent();
                    // The style is refetched so the view shows the server's version rather than
                    // the locally built one.
                    var updated = await view.client.GetAsync(style.StyleId, form.Cancellation.Token);
                    CheckCurrent();
                    view.Update(updated);
                    form.Window.Close();
                    // The detail is reopened only if the view still owns the display after the
                    // form closes.
                    if (view.Owns()) view.ShowDetail(updated);
                }
                finally
                {
                    processing = false;
                    // The picker is re-enabled only when the view still owns the display and the
                    // form was not cancelled.
                    if (view.Owns() && !form.Cancellation.IsCancellationRequested) pick.IsEnabled = true;
                }
            }

            /// <summary>
            /// Photo selection runs first; a cloud sync is tried only when no local asset exists
            /// and the style has grooming data, and a returned asset fills the description and
            /// board preview.
            /// </summary>
            internal async Task LoadTask()
            {
                await SelectPhotoTask();
                if (existing is not null || style.Grooming is null) return;
                var asset = await store.SyncAsync(view.client, style, form.Cancellation.Token, CheckCurrent);
                CheckCurrent();
                if (asset is not null)
                {
                    existing = asset;
                    description.Text = asset.Description;
                    previewBoard = asset.Path;
                    ShowImage(boardImage, asset.Path);
                }
            }

            internal async Task SelectPhotoTask()
            {
                // Each call takes a new revision. If photo 1 starts loading at revision 5 and
                // photo 2 at revision 6, photo 1's late result sees 5 ≠ 6 and is dropped.
                var current = ++revision;
                var index = pick.SelectedIndex;
                // Selection state is cleared before the index check, so an empty or out-of-range
                // pick leaves nothing selected and no stale crops.
                source = null;
                crop = tight = null;
                selectedPhoto = null;
                if (index < 0 || index >= photos.Length) return;
                var path = await view.client.PhotoAsync(style.StyleId, photos[index], false, form.Cancellation.Token);
                CheckCurrent();
                if (current != revision) return;
                source = path;
                selectedPhoto = photos[index].PhotoId;
                ShowImage(sourceImage, path);
            }
        }

        /// <summary>
        /// Holds the inputs for one crop-and-render job; the caller fills the fields before calling
        /// DeriveCrops or RenderBoard.
        /// </summary>
        private sealed class MakeupBoardJob
        {
            public CancellationToken token;
            public string input;
            public string directory;
            public string faceCrop;
            public string board;
            public string hairCrop;
            public string text;

            internal (string, string) DeriveCrops()
            {
                // Cancellation is checked once, before both derivations; the tuple is (grooming
                // head, makeup face) in that order.
                token.ThrowIfCancellationRequested();
                return (HeadCrop.DeriveGroomingHead(input, directory, AIVideoStudio.App.Services.Logger.Write, null), HeadCrop.DeriveMakeupFace(input, directory, AIVideoStudio.App.Services.Logger.Write, null));
            }

            internal StyleMakeupBoardResult RenderBoard() => StyleMakeupBoard.Render(faceCrop, board, null, hairCrop, text);
        }

        private sealed class StyleMatch
        {
            public StyleLibraryStyle style;

            /// <summary>
            /// A JSON row matches when its style_id text equals this style's id.
            /// </summary>
            internal bool Matches(JsonElement p) => BatchText(p, "style_id") == style.StyleId;
        }

        private sealed partial class BatchJournalScope
        {
            public BatchOperation operation;
            public GroupStyleBatchJournal journal;
            public string prepared;

            /// <summary>
            /// Confirms the batch operation is still current before acknowledging the prepared
            /// journal entry; Acknowledge skips that check.
            /// </summary>
            internal void CheckAndAcknowledge()
            {
                operation.Check();
                journal.Acknowledge(prepared);
            }

            internal void CheckAndAcknowledgeAgain()
            {
                operation.Check();
                journal.Acknowledge(prepared);
            }

            internal void Acknowledge() => journal.Acknowledge(prepared);
        }

        private sealed class BatchGroupChoice
        {
            public string groupId;
            public List<JsonElement> groups;
            public JsonElement frozen;
            public BatchJournalScope scope;

            /// <summary>
            /// The operation check runs before the frozen snapshot is written under the prepared
            /// key, so a stale operation writes nothing.
            /// </summary>
            internal void SaveFrozen()
            {
                scope.operation.Check();
                scope.journal.Save(scope.prepared, frozen);
            }
        }

        private sealed partial class BatchGroupPicker
        {
            public OwnedForm form;
            public ComboBox group;
            public BatchGroupChoice choice;

            internal Task ConfirmTask()
            {
                // Does nothing unless the operation is current, the window is visible and not
                // cancelled, and a group is selected.
                if (!choice.scope.operation.Current || !form.Window.IsVisible || form.Cancellation.IsCancellationRequested || group.SelectedIndex < 0)
                    return Task.CompletedTask;
                // The combo index is used directly against groups, so the combo's items must be in
                // the same order as groups.
                choice.groupId = BatchText(choice.groups[group.SelectedIndex], "group_id");
                form.Window.Close();
                return Task.CompletedTask;
            }
        }

        private sealed partial class MatchPreview
        {
            public BatchOperation operation;
            public OwnedForm form;
            public MatchReview? accepted;
            public JsonElement preview;
            public StyleLibraryView view;
            public List<CheckBox> boxes;
            public HashSet<string> chosen;
            public JsonElement[] rows;
            public string fingerprint;
            public TextBlock total;
            public Button confirm;
            public Button all;
            public Button clear;
            public List<Task> loads;
            public SemaphoreSlim gate;
            public ScrollViewer list;
            public Grid grid;

            internal Task SelectAllTask()
            {
                if (operation.Current)
                    foreach (var box in boxes) box.IsChecked = true;
                return Task.CompletedTask;
            }

            internal Task ClearTask()
            {
                if (operation.Current)
                    foreach (var box in boxes) box.IsChecked = false;
                return Task.CompletedTask;
            }

            internal Task ConfirmTask()
            {
                // The accepted check makes a second click a no-op once a review exists.
                if (!operation.Current || !form.Window.IsVisible || form.Cancellation.IsCancellationRequested || chosen.Count == 0 || accepted is not null)
                    return Task.CompletedTask;
                operation.Check();
                form.Check();
                // Ids are sorted ordinally so the review does not depend on the order the boxes
                // were ticked.
                var ids = chosen.OrderBy(id => id, StringComparer.Ordinal).ToArray();
                // Any chosen id without a row marked eligible aborts the confirm and asks for a
                // fresh preview.
                if (ids.Any(IsIneligible)) throw new InvalidOperationException("商品资格已变化，请重新预览。");
                accepted = new MatchReview(fingerprint, ids, CloudStyleMatchClient.Quote(preview, chosen));
                form.Window.Close();
                return Task.CompletedTask;
            }

            internal bool IsIneligible(string id) => !rows.Any(r => BatchText(r, "garment_id") == id && MatchFlag(r, "eligible"));

            internal void UpdateTotal()
            {
                // The count of new analyses is taken as cents / 50 and the rest count as free;
                // e.g. 3 chosen with a 100-cent quote shows 2 new, 1 free, ¥1.00.
                var cents = CloudStyleMatchClient.Quote(preview, chosen);
                total.Text = $"选中 {chosen.Count} 款 · 新分析 {cents / 50} 款 · 免费读取 {chosen.Count - cents / 50} 款 · 总计 ¥{(decimal)cents / 100m:0.00}";
                confirm.Content = $"确认分析 · ¥{(decimal)cents / 100m:0.00}";
                confirm.IsEnabled = chosen.Count > 0;
                // Select-all is disabled once every box is chosen.
                all.IsEnabled = chosen.Count < boxes.Count;
                clear.IsEnabled = chosen.Count > 0;
            }

            internal void Relayout()
            {
                // Two columns at 440 px or wider. With 5 cards in 2 columns they go to rows
                // 0,0,1,1,2 and columns 0,1,0,1,0, giving 3 auto rows.
                var columns = list.Bounds.Width >= 440 ? 2 : 1;
                grid.ColumnDefinitions = new ColumnDefinitions(columns == 2 ? "*,*" : "*");
                grid.RowDefinitions.Clear();
                for (var i = 0; i < grid.Children.Count; i++)
                {
                    // A new auto row is added at the first card of each row, so the row count is
                    // the card count divided by the column count, rounded up.
                    if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    Grid.SetRow(grid.Children[i], i / columns);
                    Grid.SetColumn(grid.Children[i], i % columns);
                }
            }

            internal void OnListSizeChanged(object? sender, SizeChangedEventArgs e) => Relayout();
        }

        private sealed class MatchPreviewCard
        {
            public JsonElement item;
            public Border card;
            public CheckBox box;
            public string id;
            public bool loading;
            public Image image;
            public TextBlock placeholder;
            public TextBlock counts;
            public MatchPreview owner;

            internal void Paint()
            {
                card.Background = Brush.Parse(box.IsChecked == true ? "#339C8DF6" : "#12FFFFFF");
                card.BorderBrush = Brush.Parse(box.IsChecked == true ? "#B7A6F9" : "#26FFFFFF");
            }

            internal void OnToggled(object? sender, RoutedEventArgs e)
            {
                // Keeps the shared chosen set in step with this box before repainting and
                // recomputing the total.
                if (box.IsChecked == true) owner.chosen.Add(id);
                else owner.chosen.Remove(id);
                Paint();
                owner.UpdateTotal();
            }

            internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                // The loading flag starts the cover load only once, even if the card is detached
                // and attached again while scrolling.
                if (loading) return;
                loading = true;
                // The task is kept in the owner's loads list, and the shared gate limits how many
                // cover loads run at once.
                owner.loads.Add(owner.view.LoadBatchCover(owner.operation, owner.form, item, image, placeholder, counts, owner.gate));
            }
        }

        private async Task AccessoryDialog(StyleLibraryItem item)
        {
            var state = new StyleLibraryAccessoryEditor();
            state.view = this;
            state.item = item;
            // The dialog is not tied to any outer cancellation token.
            state.dialog = new OwnedForm(this, "我的搭配品 · " + state.item.Name, "StyleLibraryAccessoryDialog", CancellationToken.None);
            try
            {
                var image = new Image { Name = "StyleLibraryAccessoryPreview", Height = 220, Stretch = Stretch.Uniform };
                AttachPreview(image, state.Thumbnail, false, state.dialog, state.Original);
                state.dialog.Form.Children.Add(image);
                state.name = new TextBox { Name = "StyleLibraryAccessoryName", Text = state.item.Name, MaxLength = 200 };
                state.dialog.Form.Children.Add(state.name);
                state.dialog.Form.Children.Add(B("保存名称 · 免费", "StyleLibraryAccessoryRename", state.Rename));
                state.targets = styles.Select(s => (s.StyleId, s.Name)).ToArray();
                // With no styles the target combo starts with no selection.
                state.target = new ComboBox { Name = "StyleLibraryAccessoryTarget", ItemsSource = state.targets.Select(s => s.Item2).ToArray(), SelectedIndex = state.targets.Length != 0 ? 0 : -1 };
                state.dialog.Form.Children.Add(state.target);
                state.dialog.Form.Children.Add(B("复用到所选风格 · 免费", "StyleLibraryAccessoryReuse", state.Reuse));
                state.dialog.Form.Children.Add(B("移出我的搭配品", "StyleLibraryAccessoryRemove", state.Remove));
                await state.dialog.Show(null, null, null, "取消");
                // After the dialog returns, the list is refiltered only if this view still owns
                // the display and no item is selected.
                if (Owns() && selected is null) Filter();
            }
            finally
            {
                // The dialog is disposed even if building or showing it throws.
                state.dialog?.Dispose();
            }
        }
    }
}
