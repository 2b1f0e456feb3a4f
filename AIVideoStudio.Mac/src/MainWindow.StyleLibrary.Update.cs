/*
 * Rebuilds the style library view from the batch state. A signature of photo ids and of background
 * ids and files decides whether the source checkboxes and background rows are recreated. When it
 * changes, revision is bumped so thumbnail loads from the old layout drop their results, the
 * form's release callbacks run, and checked photos keep their selection by id. The progress rows
 * and status message are redrawn on every call, and Busy then updates the buttons.
 */
using AIVideoStudio.Core.Services;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void Update()
        {
            if (!Owns() || form.Cancellation.IsCancellationRequested)
                return;
            // A null UpdatedStyle keeps the style already shown.
            current = batch.UpdatedStyle ?? current;
            // For photos a and b and one background x stored at file f, the signature is
            // "a|b:x:f"; adding, removing or reordering photos or backgrounds changes it.
            var value = string.Join("|", current.Photos.Select(x => x.PhotoId)) + ":" + string.Join("|", StyleBackgroundBatch.BackgroundsFor(current).Select(x => x.BackgroundId + ":" + x.File));
            if (value != signature)
            {
                signature = value;
                // Checked photo ids are captured before choices is cleared, so the selection
                // survives the rebuild.
                var selected = choices.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToHashSet();
                revision++;
                var ticket = revision;
                // Release callbacks run from a snapshot before the old controls are discarded.
                foreach (var release in form.Releases.ToArray())
                    release();
                choices.Clear();
                sources.Children.Clear();
                backgrounds.Children.Clear();
                // Photos that already have a saved background get a disabled checkbox marked as
                // extracted, so Supplied cannot pick them again.
                var saved = StyleBackgroundBatch.BackgroundsFor(current).Select(x => x.PhotoId).ToHashSet();
                foreach (var photo in current.Photos)
                {
                    // index is the photo's position, used for the 1-based label and the checkbox
                    // name.
                    var index = current.Photos.ToList().IndexOf(photo);
                    var image = new Image { Width = 100, Height = 132, Stretch = Stretch.UniformToFill };
                    var check = new CheckBox { Name = "StyleBackgroundSource-" + index, Content = "照片 " + (index + 1) + (saved.Contains(photo.PhotoId) ? " · 已抽取" : ""), IsEnabled = !saved.Contains(photo.PhotoId), IsChecked = selected.Contains(photo.PhotoId) };
                    check.IsCheckedChanged += SourceChanged;
                    choices[photo.PhotoId] = check;
                    sources.Children.Add(Col(image, check));
                    // Each thumbnail load carries this rebuild's ticket.
                    Load(image, async ct => batch.SourceFile(await owner.AssetFile(photo.File, ct)), ticket);
                }
                foreach (var background in StyleBackgroundBatch.BackgroundsFor(current))
                {
                    var image = new Image { Width = 100, Height = 132, Stretch = Stretch.UniformToFill };
                    var preview = B("查看背景", "StyleBackgroundPreview-" + background.BackgroundId, () => { if (File.Exists(background.File)) Preview(image, new ImagePreviewEntry(background.File, "当前风格背景") { ImageId = background.BackgroundId, Role = ImageRole.StyleBackground, Width = background.Width, Height = background.Height }); return Task.CompletedTask; });
                    var activate = B(background.Active ? "当前背景" : "设为当前", "StyleBackgroundActivate-" + background.BackgroundId, () => form.Save(() => { owner.styleBackgroundBatches.Activate(current, background.BackgroundId); StyleLibrary(); Notify(StyleBackgroundIcon.Success, "已切换当前背景板。"); }, owner.StyleLibrary));
                    // The active background cannot be activated again, and activate and delete are
                    // both disabled while a batch runs.
                    activate.IsEnabled = !background.Active && !batch.Running;
                    var remove = B("删除背景", "StyleBackgroundDelete-" + background.BackgroundId, () => form.Save(() => { owner.styleBackgroundBatches.Remove(current, background.BackgroundId); StyleLibrary(); Notify(StyleBackgroundIcon.Success, "背景板已删除。"); }, owner.StyleLibrary));
                    remove.IsEnabled = !batch.Running;
                    var row = new Grid { Name = "StyleBackgroundRow-" + background.BackgroundId, ColumnDefinitions = new("Auto,*"), ColumnSpacing = 14 };
                    row.Children.Add(image);
                    // FindIndex returns -1 for a photo no longer in the style, which gives the
                    // label source photo 0.
                    var text = Col(T("来源照片 " + (current.Photos.ToList().FindIndex(x => x.PhotoId == background.PhotoId) + 1) + " · " + background.Width + "×" + background.Height, 12), DialogLayout.Actions(preview, activate, remove));
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);
                    backgrounds.Children.Add(row);
                    Load(image, async _ => background.File, ticket);
                }
                if (backgrounds.Children.Count == 0)
                    backgrounds.Children.Add(T("还没有保存的背景板。", 12));
            }
            progress.Children.Clear();
            foreach (var item in batch.Items)
            {
                var index = current.Photos.ToList().FindIndex(x => x.PhotoId == item.PhotoId);
                var row = Col(T("照片 " + (index + 1) + " · " + item.Status, 12));
                if (item.Error.Length > 0)
                    row.Children.Add(T(item.Error, 12));
                // An item with a generated file that did not complete offers to retry only the
                // save step, passing that file to RetryAsync.
                if (!item.Completed && item.GeneratedPath != null)
                {
                    var retry = B("只重试保存，不重新生成", "StyleBackgroundRetry-" + item.BackgroundId, () => form.Act(() => { extract.IsEnabled = false; return batch.RetryAsync(item.BackgroundId, item.GeneratedPath!, form.Cancellation.Token); }));
                    retry.IsEnabled = !batch.Running;
                    row.Children.Add(retry);
                }
                progress.Children.Add(row);
            }
            // While running, a note about closing the window and stopping replaces the batch
            // status.
            form.Message.Text = batch.Running ? "批次正在处理，关闭此窗口后仍会继续；停止只中断等待和后续项。" : batch.Status;
            Busy();
        }
    }
}
