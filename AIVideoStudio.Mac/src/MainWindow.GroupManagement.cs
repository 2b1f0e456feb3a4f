/*
 * Manages garment groups in the library view: renaming a group, and moving a group's outfit images
 * to the trash by style. Deleting by style runs in stages. It fetches the candidate styles, shows
 * them as checkboxes with cover thumbnails (at most three loading at once), collects the checked
 * keys on review, asks the server for a preview that returns a board count and fingerprint, then
 * trashes with that fingerprint after a second confirmation. The same file declares a
 * guide-diagram record and the fields of a history task log controller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        // Renames the chosen group in the cloud, then reloads the library so the picker and the
        // products show the new name.
        private async Task RenameGroup()
        {
            // The group id comes from the selected picker item's Tag, and is empty when nothing is
            // selected or the Tag is missing.
            string groupId = (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            // Returns without acting when there is no group, when another dialog is already open,
            // or while the editor is saving, so two operations never overlap.
            if (groupId.Length == 0 || dialogs.Count != 0 || editorSaving) return;
            // The box is prefilled with the group's current name, looked up by id in the loaded
            // groups.
            var name = new TextBox { Name = "GarmentGroupName", Text = S(groups.FirstOrDefault(item => S(item, "id") == groupId), "name"), Watermark = "分组名称" };
            // The action runs inside the dialog, so a validation or network exception stops it
            // there; the library refreshes only when the dialog reports success.
            if (!await Dialog("修改分组", name, "GarmentGroupRenameConfirm", "保存", async () =>
                {
                    // Validation runs before the network call, with a limit of 100 characters.
                    ValidateName(name.Text ?? "", 100);
                    await client.RenameGroupAsync(groupId, name.Text!.Trim(), lifetime.Token);
                    CheckOwnership();
                })) return;
            await Refresh();
        }

        private async Task DeleteGroupStylesAsync()
        {
            string groupId = (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (groupId.Length == 0 || dialogs.Count != 0 || editorSaving)
            {
                return;
            }
            string groupName = S(groups.FirstOrDefault(item => S(item, "id") == groupId), "name");
            using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);

            // Checks only the view's lifetime token, not the linked operation token, so cancelling
            // the thumbnail loads when the selection dialog closes does not abort the deletion
            // flow.
            void EnsureOpen()
            {
                lifetime.Token.ThrowIfCancellationRequested();
            }

            EnsureOpen();
            // A style's cover is read from its cover_url with the library's HTTP client.
            var http = owner.GarmentHttpClient ?? AIVideoStudio.App.Services.HttpClient;
            // Each call downloads the cover again into a temp file with a fresh GUID name, so
            // concurrent previews never share a file.
            async Task<string> CoverFile(JsonElement style, CancellationToken ct)
            {
                var file = Path.Combine(Path.GetTempPath(), "aivideo-style-cover-" + Guid.NewGuid().ToString("N"));
                await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(S(style, "cover_url"), ct), ct);
                return file;
            }
            JsonElement response = await client.GetGroupStyleTrashStylesAsync(groupId, operation.Token);
            EnsureOpen();
            JsonElement[] choices = Items(response);
            // With no candidates, the view shows a status message and opens no dialog.
            if (choices.Length == 0)
            {
                status.Text = "此分组没有可删除的搭配图。";
                return;
            }

            List<(CheckBox Box, JsonElement Style)> selected = new List<(CheckBox Box, JsonElement Style)>();
            StackPanel list = MainWindow.Column(Array.Empty<Control>());
            List<Task> loads = new List<Task>();
            List<(Image Image, Bitmap Bitmap)> images = new List<(Image Image, Bitmap Bitmap)>();
            bool closed = false;
            // Names that occur more than once. For the names A, A, B, the set is {A}. Both A rows
            // are labelled with their order (1, then 2) and disabled, while B stays selectable.
            HashSet<string> repeated = choices
                .GroupBy(item => S(item, "name"))
                .Where(names => names.Count() > 1)
                .Select(names => names.Key)
                .ToHashSet();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            using SemaphoreSlim gate = new SemaphoreSlim(3);

            foreach (JsonElement style in choices)
            {
                string name = S(style, "name");
                counts[name] = counts.GetValueOrDefault(name) + 1;
                bool repeat = repeated.Contains(name);
                Image image = new Image
                {
                    Width = 54.0,
                    Height = 72.0
                };
                // Captured before this row is added, so it equals the row's index in the preview
                // list built from every row.
                int previewIndex = selected.Count;
                owner.AttachImagePreview(
                    image,
                    () => selected.Select(row => new ImagePreviewEntry(S(row.Style, "name"), ct => CoverFile(row.Style, ct))).ToList(),
                    () => !closed,
                    () => previewIndex);
                CheckBox box = new CheckBox
                {
                    Name = "GarmentGroupStyleChoice-" + S(style, "style_key"),
                    Content = name + (repeat ? $"（来源 {counts[name]}）" : ""),
                    IsEnabled = !repeat
                };
                selected.Add((box, style));
                StackPanel row = MainWindow.Row(new Control[]
                {
                    image,
                    MainWindow.Column(new Control[]
                    {
                        box,
                        MainWindow.Text(S(style, "product_count") + " 件商品 / " + S(style, "board_count") + " 张搭配图", 12.0, "#F2F3F5")
                    })
                });
                list.Children.Add(row);

                async Task LoadPreview()
                {
                    try
                    {
                        await gate.WaitAsync(operation.Token);
                        try
                        {
                            Bitmap bitmap;
                            using (var cover = new MemoryStream(await http.GetByteArrayAsync(S(style, "cover_url"), operation.Token))) bitmap = new Bitmap(cover);
                            // The dialog may close while the download runs. The bitmap is then
                            // disposed at once instead of being attached, because the cleanup loop
                            // has already run or will not see it.
                            if (closed)
                            {
                                bitmap.Dispose();
                                return;
                            }
                            image.Source = bitmap;
                            // Recorded so the finally block can detach and dispose every thumbnail
                            // once the dialog closes.
                            images.Add((image, bitmap));
                        }
                        finally
                        {
                            gate.Release();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Loads start immediately and are awaited only in the finally block after the
                // dialog closes.
                loads.Add(LoadPreview());
            }

            Task SelectAll()
            {
                foreach ((CheckBox box, JsonElement _) in selected)
                {
                    // Disabled rows, which are the duplicate names, are never checked by Select
                    // All.
                    if (box.IsEnabled)
                    {
                        box.IsChecked = true;
                    }
                }
                return Task.CompletedTask;
            }

            Task ClearAll()
            {
                foreach ((CheckBox box, JsonElement _) in selected)
                {
                    box.IsChecked = false;
                }
                return Task.CompletedTask;
            }

            // Both values are captured by the closures below: Review fills keys, and ConfirmDelete
            // reads fingerprint, which is set only after the server preview.
            string[] keys = Array.Empty<string>();
            string fingerprint = "";

            Task Review()
            {
                keys = selected
                    .Where(row => row.Box.IsChecked == true)
                    .Select(row => S(row.Style, "style_key"))
                    .ToArray();
                return Task.CompletedTask;
            }

            async Task ConfirmDelete()
            {
                // Uses the lifetime token because the operation token is already cancelled by the
                // time this runs.
                await client.TrashGroupStyleAsync(groupId, keys, fingerprint, lifetime.Token);
            }

            Button selectAll = Action("GarmentGroupStyleSelectAll", "全选可删除风格", SelectAll);
            Button clear = Action("GarmentGroupStyleClear", "取消全选", ClearAll);

            try
            {
                bool confirmed = await Dialog(
                    "按风格删除搭配 · " + groupName,
                    MainWindow.Column(new Control[]
                    {
                        MainWindow.Row(new Control[] { selectAll, clear }),
                        new ScrollViewer
                        {
                            Content = list,
                            MaxHeight = 360.0,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                        },
                        MainWindow.Text("包含组内全部商品、全部颜色与分页中的所选风格搭配图。删除后可从各商品的回收站恢复。", 13.0, "#F2F3F5")
                    }),
                    "GarmentGroupStyleReview",
                    "预览删除范围",
                    Review);
                EnsureOpen();
                if (!confirmed)
                {
                    return;
                }
            }
            finally
            {
                // closed is set before cancelling, so any load that finishes during cancellation
                // disposes its own bitmap instead of adding it to images.
                closed = true;
                operation.Cancel();
                await Task.WhenAll(loads);
                foreach ((Image image, Bitmap bitmap) in images)
                {
                    image.Source = null;
                    bitmap.Dispose();
                }
            }

            EnsureOpen();
            // The preview covers only the keys chosen at review time.
            JsonElement preview = await client.PreviewGroupStyleTrashAsync(groupId, keys, lifetime.Token);
            EnsureOpen();
            // A missing or non-positive board_count means nothing is left to trash, for example
            // because another client already removed those images.
            if (!preview.TryGetProperty("board_count", out JsonElement boards) || boards.GetInt32() <= 0)
            {
                status.Text = "所选风格已没有可删除的搭配图，请重新选择。";
                return;
            }
            // The fingerprint from the preview goes with the trash request, which ties the
            // deletion to the scope the user just confirmed.
            fingerprint = S(preview, "fingerprint");
            if (fingerprint.Length == 0)
            {
                throw new InvalidOperationException("删除预览不完整，请重新打开。");
            }
            await Dialog(
                "确认按风格删除",
                MainWindow.Text($"将“{groupName}”分组所选 {keys.Length} 个风格的 {boards.GetInt32()} 张搭配图移入回收站，可从各商品恢复。", 16.0, "#F2F3F5"),
                "GarmentGroupStyleDeleteConfirm",
                "移入回收站",
                ConfirmDelete);
        }
    }

    /// <summary>
    /// Because Actions is a params array, callers can list any number of action strings after To.
    /// </summary>
    private sealed record GuideDiagram(string Asset, string Icon, string From, string To, params string[] Actions);

    private sealed partial class HistoryTaskLogController : IAsyncDisposable
    {
        /// <summary>
        /// Every field except stopped and busy is readonly, so those two flags are the only state
        /// here that changes after construction.
        /// </summary>
        private readonly MainWindow owner;
        private readonly string id;
        private readonly string root;
        private readonly string @global;
        private readonly string version;
        private readonly string snapshot;
        private readonly string[] secrets;
        private readonly Func<bool> owns;
        private readonly CancellationTokenSource lifetime;
        private readonly Window dialog;
        private readonly TextBox logs;
        private readonly TextBlock status;
        private readonly Button copy;
        private readonly Button export;
        private bool stopped;
        private bool busy;
        private readonly CancellationTokenRegistration cancelled;
    }
}
