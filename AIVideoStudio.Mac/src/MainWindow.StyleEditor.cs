/*
 * Builds the dialog that creates a style or edits its name and photos, and the StyleEditor state
 * behind it. Picked photos are decoded into thumbnails and queued in the chosen list, and existing
 * photos can be marked for removal. Saving runs in a fixed order: create the style if it is new,
 * patch the name, delete the removed photos, upload the new ones, then fetch the final style. Sets
 * of finished deletions and uploads let a failed save be retried in the same dialog without
 * repeating the steps that already succeeded, and the style and photo ids stay the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
private sealed partial class StyleLibraryView
{
// The new/edit style dialog (new style MainWindow.StyleLibrarySetup.cs, edit MainWindow.StyleDetailActions.cs). Its state and save live in StyleEditor
// below and in MainWindow.StylePhotoEditor.cs; the summary's accessory save is BuildDetailResults' (MainWindow.StyleDetailResults.cs).
private async Task EditStyle(StyleLibraryStyle? current)
{
// Opens nothing while the view is busy or another dialog is already open.
if (busy || dialogs.Count > 0) return;
using var dialog = new OwnedForm(this, current == null ? "新建风格" : "编辑风格", "StyleLibraryEditor", lifetime.Token);
// A new style gets a fresh id before anything is sent and starts with created false, so every
// retry reuses that id. An existing style keeps its StyleId and starts with created true, so
// CreateAsync is skipped.
var editor = new StyleEditor
{
view = this, dialog = dialog, current = current, id = current?.StyleId ?? Guid.NewGuid().ToString("D"), created = current != null,
name = new TextBox { Name = "StyleLibraryEditorName", Text = current?.Name ?? "", MaxLength = 100, Watermark = "风格名称" },
previews = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }
};
foreach (var photo in current?.Photos ?? Array.Empty<StyleLibraryPhoto>())
{
var image = new Image { Width = 90, Height = 114, Stretch = Stretch.Uniform };
AttachPreview(image, ct => editor.PhotoThumbnail(photo, ct), false, dialog, ct => editor.PhotoOriginal(photo, ct));
// Each remove button is stored under its PhotoId because SaveStyle later looks buttons up by that
// key to relabel or disable them.
var remove = B("移除此图", "StyleLibraryEditorRemove-" + photo.PhotoId, () => editor.TogglePhotoRemoval(photo, image));
editor.removeButtons.Add(photo.PhotoId, remove);
editor.previews.Children.Add(Col(image, remove));
}
editor.choose = B("选择穿搭照片 · 可多选", "StyleLibraryEditorChoose", () => editor.Add());
// The action given here does nothing; the real save runs through the Click handler attached on the
// next line.
editor.save = B("保存风格", "StyleLibraryEditorSave", () => Task.CompletedTask);
editor.save.Click += editor.SaveStyleClick;
dialog.Form.Children.Add(T("保存名称与照片不收费。增删参考图后整组分析会标记待更新，重新提取需单独确认费用。每个风格最多20张照片。", 14));
dialog.Form.Children.Add(editor.name);
dialog.Form.Children.Add(editor.choose);
dialog.Form.Children.Add(editor.previews);
dialog.Form.Children.Add(editor.save);
await dialog.Show(null, null, null, "取消");
}

private sealed partial class StyleEditor
{
public StyleLibraryView view = null!;
public OwnedForm dialog = null!;
private readonly Dictionary<Image, ImagePreviewEntry> previewEntries = new();
private StyleLibraryStyle? lastSaved;
public string id;
public bool saving;
/// <summary>
/// Ids whose server deletion has succeeded, so a retry skips them and their buttons stay disabled.
/// </summary>
public readonly HashSet<string> removedOnServer = new();
public readonly HashSet<string> removed = new();
public readonly Dictionary<string, Button> removeButtons = new();
/// <summary>
/// New photos, each with an id made on the client; SaveStyle uploads them under that id.
/// </summary>
public readonly List<(string PhotoId, string FilePath)> chosen = new();
public StyleLibraryStyle? current;
public WrapPanel previews;
public Button save;
public Button choose;
public TextBox name;
public bool created;
/// <summary>
/// Ids of chosen photos that are already uploaded, so a retry skips them.
/// </summary>
private readonly HashSet<string> uploaded = new();

private Func<CancellationToken, Task<string>> ThumbnailLoader(StyleLibraryItem item) => ct => view.client.ThumbnailAsync(item, ct);
private Func<CancellationToken, Task<string>> PhotoLoader(StyleLibraryItem item) => ct => view.client.AccessoryPhotoAsync(item, false, ct);

private void AttachPreview(Image image, ImagePreviewEntry entry)
{
previewEntries.Add(image, entry);
// The preview gallery is every entry in order of insertion, and it opens at the position of this
// entry.
view.owner.AttachImagePreview(image, () => previewEntries.Values.ToArray(), CanPreview, () => Array.IndexOf(previewEntries.Values.ToArray(), entry));
}
private bool CanPreview() => view.Owns() && dialog.Window.IsVisible && !dialog.Cancellation.IsCancellationRequested;
/// <summary>
/// Each server reply updates the view at once, so a partly finished save still shows its progress.
/// </summary>
private void Saved(StyleLibraryStyle style)
{
dialog.Check();
view.Update(style);
lastSaved = style;
}
internal Task Add(IReadOnlyList<string>? suppliedPaths = null) => dialog.Run(async () =>
{
if (saving) return;
dialog.Check();
var paths = suppliedPaths ?? await (view.owner.StyleLibraryImagePicker?.Invoke() ?? view.owner.picker.PickImagesAsync());
dialog.Check();
var added = paths.Where(p => !chosen.Any(c => c.FilePath == p)).Distinct().ToArray();
// Counts the photos the style would hold. For example, 18 existing − 2 removed + 3 chosen + 2
// added = 21, which is over 20, so the pick is refused.
if ((current?.Photos.Count ?? 0) - removed.Count + chosen.Count + added.Length > 20) throw new InvalidOperationException("一个风格最多保存20张照片。");
var decoded = new List<(string Path, Bitmap Bitmap)>();
try
{
// Every file is decoded before anything is added to chosen. If one file fails, the state stays
// unchanged and the finally block disposes the bitmaps decoded so far.
foreach (var path in added)
{
dialog.Check();
using var stream = File.OpenRead(path);
decoded.Add((path, Bitmap.DecodeToWidth(stream, 180, BitmapInterpolationMode.HighQuality)));
}
dialog.Check();
foreach (var (path, bitmap) in decoded)
{
chosen.Add((Guid.NewGuid().ToString("D"), path));
var image = new Image { Width = 90, Height = 114, Stretch = Stretch.Uniform, Source = bitmap };
AttachPreview(image, ImagePreviewEntry.Local(path));
dialog.Own(image, bitmap);
previews.Children.Add(image);
}
// Clearing the list keeps the finally block from disposing bitmaps that are now handed to the
// dialog and shown by the images.
decoded.Clear();
dialog.Message.Text = $"已选择 {chosen.Count} 张新照片";
}
finally
{
foreach (var (_, bitmap) in decoded) bitmap.Dispose();
}
});
private void ShowMessage(string message) => dialog.Message.Text = message;
private bool CanEdit() => !saving && !dialog.Cancellation.IsCancellationRequested && dialog.Window.IsVisible;

internal async void SaveStyleClick(object? sender, RoutedEventArgs e) => await dialog.Run(SaveStyle);
private async Task SaveStyle()
{
if (saving) return;
// Locks all editing controls so the lists cannot change while the save steps run.
saving = true;
save.IsEnabled = choose.IsEnabled = name.IsEnabled = false;
foreach (var button in removeButtons.Values) button.IsEnabled = false;
try
{
dialog.Check();
// The name is trimmed and must be between 1 and 100 characters long.
var name = (this.name.Text ?? string.Empty).Trim(); if (name.Length is < 1 or > 100) throw new InvalidOperationException("请填写100字以内的风格名称。");
// A new style needs at least one chosen photo; an existing style may be saved with none.
if (current is null && chosen.Count == 0) throw new InvalidOperationException("请选择至少一张可读取的穿搭照片。");
// created is set right after creation succeeds, so a retry does not create the style a second
// time.
if (!created) { await view.client.CreateAsync(id, name, dialog.Cancellation.Token); dialog.Check(); created = true; }
Saved(await view.client.PatchAsync(id, name, null, dialog.Cancellation.Token));
foreach (var photoId in removed.Where(p => !removedOnServer.Contains(p)))
{
Saved(await view.client.DeletePhotoAsync(id, photoId, dialog.Cancellation.Token));
removedOnServer.Add(photoId); removeButtons[photoId].Content = "已移除";
}
foreach (var pending in chosen.Where(p => !uploaded.Contains(p.PhotoId)))
{
dialog.Check();
Saved(await view.client.UploadPhotoAsync(id, pending.PhotoId, pending.FilePath, dialog.Cancellation.Token));
uploaded.Add(pending.PhotoId);
}
// Fetches the whole style after all steps finish, so the detail view shows the server's final
// state.
var style = await view.client.GetAsync(id, dialog.Cancellation.Token);
dialog.Check(); Saved(style); dialog.Window.Close(); view.ShowDetail(style); view.status.Text = "风格已保存。分析与提取需要单独确认费用。";
}
catch (OperationCanceledException) when (!view.Owns() || dialog.Cancellation.IsCancellationRequested) { }
catch (Exception ex) { if (view.Owns() && dialog.Window.IsVisible) dialog.Message.Text = (ex is OperationCanceledException ? "保存超时，请确认原保存结果后在此窗口重试。" : ex.Message) + " 已保存的照片会保留，请在此窗口重试，风格与照片标识保持不变。"; }
finally { saving = false; if (dialog.Window.IsVisible) { save.IsEnabled = choose.IsEnabled = name.IsEnabled = true; foreach (var (photoId, button) in removeButtons) button.IsEnabled = !removedOnServer.Contains(photoId); } }
}
}
}
}
