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
private readonly Dictionary<Image, ImagePreviewEntry> previewEntries = new();
private StyleLibraryStyle? lastSaved;
private string id;
private bool saving;
private readonly HashSet<string> removedOnServer = new();
private readonly HashSet<string> removed = new();
private readonly Dictionary<string, Button> removeButtons = new();
private readonly List<(string PhotoId, string FilePath)> chosen = new();
private StyleLibraryStyle? current;
private WrapPanel previews;
private Button save;
private Button choose;
private TextBox name;
private bool created;
private readonly HashSet<string> uploaded = new();

private async Task SaveSelection()
{
if (submitting || !Owns()) return;
// Only enabled, checked boxes count, and duplicates are removed. With nothing selected, nothing is
// sent.
var ids = selections.Where(s => s.Box.IsEnabled && s.Box.IsChecked == true).Select(s => s.Item.ItemId).Distinct().ToArray();
if (ids.Length == 0) return;
submitting = true; Refresh();
try
{
var saved = await client.SaveAccessoriesAsync(style.StyleId, ids, lifetime.Token);
Check();
// Ownership is checked again after every await, because the view may have been replaced while the
// call ran.
if (!Owns()) return;
var accessories = await client.AccessoriesAsync(lifetime.Token); Check();
if (!Owns()) return;
items = accessories;
Update(saved); ShowDetail(saved);
status.Text = "所选搭配品已保存，不额外收费。";
}
finally
{
submitting = false;
if (Owns()) Refresh();
}
}
private async void SaveSelectionClick(object? sender, RoutedEventArgs e) => await Run(SaveSelection, CanSaveSelection);

private Func<CancellationToken, Task<string>> ThumbnailLoader(StyleLibraryItem item) => ct => client.ThumbnailAsync(item, ct);
private Func<CancellationToken, Task<string>> PhotoLoader(StyleLibraryItem item) => ct => client.AccessoryPhotoAsync(item, false, ct);

private void AttachPreview(Image image, ImagePreviewEntry entry)
{
previewEntries.Add(image, entry);
// The index is looked up at preview time, so entries added later are included.
owner.AttachImagePreview(image, () => previewEntries.Values.ToArray(), CanPreview, () => Array.IndexOf(previewEntries.Values.ToArray(), entry));
}
private bool CanPreview() => Owns() && dialog.Window.IsVisible && !dialog.Cancellation.IsCancellationRequested;
private void Saved(StyleLibraryStyle style)
{
dialog.Check();
Update(style);
lastSaved = style;
}
private Task Add(IReadOnlyList<string>? suppliedPaths = null) => dialog.Run(async () =>
{
if (saving) return;
dialog.Check();
var paths = suppliedPaths ?? await (owner.StyleLibraryImagePicker?.Invoke() ?? owner.picker.PickImagesAsync());
dialog.Check();
// This drops paths already pending, then removes duplicates within the same pick.
var added = paths.Where(p => !chosen.Any(c => c.FilePath == p)).Distinct().ToArray();
// This counts existing photos minus removed ones, plus pending and newly picked ones. For example,
// 15 existing − 2 removed + 3 pending + 5 new = 21, which exceeds 20 and rejects the whole pick.
if ((current?.Photos.Count ?? 0) - removed.Count + chosen.Count + added.Length > 20) throw new InvalidOperationException("一个风格最多保存20张照片。");
var decoded = new List<(string Path, Bitmap Bitmap)>();
try
{
foreach (var path in added)
{
dialog.Check();
using var stream = File.OpenRead(path);
decoded.Add((path, Bitmap.DecodeToWidth(stream, 180, BitmapInterpolationMode.HighQuality)));
}
dialog.Check();
foreach (var (path, bitmap) in decoded)
{
// A new GUID is made here, once per file, so it stays stable across save retries.
chosen.Add((Guid.NewGuid().ToString("D"), path));
var image = new Image { Width = 90, Height = 114, Stretch = Stretch.Uniform, Source = bitmap };
AttachPreview(image, ImagePreviewEntry.Local(path));
dialog.Own(image, bitmap);
previews.Children.Add(image);
}
// Once added to the panel, the bitmaps are owned by the dialog, so the list is cleared to keep the
// finally block from disposing them.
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

private async void SaveStyleClick(object? sender, RoutedEventArgs e) => await dialog.Run(SaveStyle);
private async Task SaveStyle()
{
if (saving) return;
saving = true;
// Editing is locked during a save so the name, choices and removals cannot change mid-request.
save.IsEnabled = choose.IsEnabled = name.IsEnabled = false;
foreach (var button in removeButtons.Values) button.IsEnabled = false;
try
{
dialog.Check();
var name = (this.name.Text ?? string.Empty).Trim(); if (name.Length is < 1 or > 100) throw new InvalidOperationException("请填写100字以内的风格名称。");
if (current is null && chosen.Count == 0) throw new InvalidOperationException("请选择至少一张可读取的穿搭照片。");
// The style is created only once; the flag is set after creation succeeds, so a retry skips
// creation and patches the same id.
if (!created) { await client.CreateAsync(id, name, dialog.Cancellation.Token); dialog.Check(); created = true; }
Saved(await client.PatchAsync(id, name, null, dialog.Cancellation.Token));
// Photos already deleted on the server are skipped, so a retry after a partial failure does not
// delete them a second time.
foreach (var photoId in removed.Where(p => !removedOnServer.Contains(p)))
{
Saved(await client.DeletePhotoAsync(id, photoId, dialog.Cancellation.Token));
removedOnServer.Add(photoId); removeButtons[photoId].Content = "已移除";
}
// The photo id was fixed when the file was chosen, and uploaded ids are skipped, so a retry sends
// the remaining photos under their original identifiers.
foreach (var pending in chosen.Where(p => !uploaded.Contains(p.PhotoId)))
{
dialog.Check();
Saved(await client.UploadPhotoAsync(id, pending.PhotoId, pending.FilePath, dialog.Cancellation.Token));
uploaded.Add(pending.PhotoId);
}
var style = await client.GetAsync(id, dialog.Cancellation.Token);
dialog.Check(); Saved(style); dialog.Window.Close(); ShowDetail(style); status.Text = "风格已保存。分析与提取需要单独确认费用。";
}
catch (OperationCanceledException) when (!Owns() || dialog.Cancellation.IsCancellationRequested) { }
catch (Exception ex) { if (Owns() && dialog.Window.IsVisible) dialog.Message.Text = (ex is OperationCanceledException ? "保存超时，请确认原保存结果后在此窗口重试。" : ex.Message) + " 已保存的照片会保留，请在此窗口重试，风格与照片标识保持不变。"; }
finally { saving = false; if (dialog.Window.IsVisible) { save.IsEnabled = choose.IsEnabled = name.IsEnabled = true; foreach (var (photoId, button) in removeButtons) button.IsEnabled = !removedOnServer.Contains(photoId); } }
}
}
}
