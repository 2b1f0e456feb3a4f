/*
 * Edits, hides, exports and hands off garment material entries, and cuts a finished
 * white-background board into one uploaded image per item. Most async paths record detailRevision
 * before their first await and call CheckOwnership after later awaits. Exports and handoffs also
 * record materialRevision and call CheckMaterialSession, and they register a linked
 * CancellationTokenSource in materialOperations for as long as they run. FinishAtlas runs
 * SaveAtlas, then reloads and re-renders the package list. While a board's id sits in atlasSaving,
 * SetMaterialFinalizationControls disables the edit, replace and delete buttons for the selected
 * package.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac
{
    public sealed partial class MainWindow
    {
        private sealed partial class GarmentLibraryView
        {
            /// <summary>
            /// When replace is set, the image is picked before the dialog opens, and the method
            /// returns if nothing was picked. The default name is the item's own name, else the
            /// picked file's name without extension, else the package name.
            /// </summary>
            private async Task EditMaterialCore(string id, JsonElement p, JsonElement? item, bool replace, object marker, string? suppliedPath)
            {
                long version = detailRevision;
                string? file = null;
                if (replace)
                {
                    file = (await PickImages(suppliedPath is null ? null : new[] { suppliedPath })).FirstOrDefault();
                    // Ownership is rechecked before the empty-pick return, so a pick that finishes
                    // after the view changed garments never opens the dialog.
                    CheckOwnership(id, version);
                    if (file is null) { return; }
                }
                TextBox name = new() { Name = "GarmentMaterialName", Text = item is null ? replace ? Path.GetFileNameWithoutExtension(file!) : S(p, "name") : S(item.Value, "name"), MaxLength = 100 };
                string rawCategory = item is null ? "ACCESSORY" : S(item.Value, "category");
                // Maps UPPER, LOWER and FULL_BODY to TOP, BOTTOM and DRESS so they can match an
                // entry in Categories.
                string category = rawCategory switch { "UPPER" => "TOP", "LOWER" => "BOTTOM", "FULL_BODY" => "DRESS", _ => rawCategory };
                // An unknown category gives IndexOf -1, and Math.Max turns that into 0. For
                // example, a category absent from Categories preselects the first entry.
                ComboBox combo = new() { Name = "GarmentMaterialCategory", ItemsSource = Categories.Select(CategoryLabel).ToArray(), SelectedIndex = Math.Max(0, Array.IndexOf(Categories, category)) };
                StackPanel panel = Column(Text("素材名称", 16, "#F2F3F5"), name);
                // The category picker is shown only for an existing item or a replacement. For a
                // new plain add it stays hidden, yet its selected index is still sent.
                if (item is not null || replace) { panel.Children.Add(combo); }
                if (file is not null)
                {
                    ContentControl image = new ContentControl { Content = owner.PhotoPreview(file, 600, 280, 260, true) };
                    panel.Children.Add(image);
                    // The callback reassigns the captured file variable, so the patch built when
                    // the dialog is confirmed sends the most recently chosen image.
                    FileInput(image, FileInputKind.Image, async paths => { file = paths[0]; image.Content = owner.PhotoPreview(paths[0], 600, 280, 260, true); });
                }
                // assets is null when no image was picked, so a name or category edit sends no
                // file. Both the asset name and the material name come from the same trimmed text.
                await Dialog(item is null ? "添加素材" : "编辑素材", panel, item is null ? "GarmentMaterialAdd" : "GarmentMaterialEdit", item is null ? "添加素材" : "保存素材", () => PatchMaterial(id, p, item, new { name = name.Text!.Trim(), category = Categories[combo.SelectedIndex], replace_image = replace, assets = file is null ? null : new[] { new { file_path = file, name = name.Text!.Trim() } } }));
            }

            private async Task DeleteMaterial(string id, JsonElement p, JsonElement item)
            {
                long version = detailRevision;
                // The hide is patched only after confirmation and only if the view still belongs
                // to the same garment and revision.
                if (!await Dialog("删除素材？", Text("这件素材将从素材包隐藏，原图资产保留。"), "GarmentMaterialDeleteConfirm", "删除素材", null)) { return; }
                CheckOwnership(id, version);
                await PatchMaterial(id, p, item, new { deleted = true });
            }

            private static string Safe(string value)
            {
                // Replaces each character the platform rejects in file names with '_', then trims.
                // For example, "coat/red " becomes "coat_red". An all-blank result falls back to a
                // fixed default name.
                var text = new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
                return text.Length == 0 ? "素材" : text;
            }

            private static void EnsureWritableDirectory(string directory)
            {
                // Writability is tested by creating a uniquely named probe file with CreateNew and
                // DeleteOnClose. Disposing the stream removes it, and a failure surfaces as the
                // UnauthorizedAccessException or IOException that DownloadMaterials catches.
                Directory.CreateDirectory(directory);
                using FileStream _ = new(Path.Combine(directory, ".aivideo-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }

            private Button MaterialDownloadInput(string name, string label, string id, JsonElement package, string? item)
            {
                // A click exports to the default location. A folder given through FileInput
                // exports into that folder instead.
                Button button = Action(name, label, () => DownloadMaterials(id, package, item, null));
                FileInput(button, FileInputKind.Folder, paths => DownloadMaterials(id, package, item, paths[0]));
                return button;
            }

            // A material export stays current while the materials view is open and no newer
            // material load replaced the one it started from.
            private void CheckMaterialSession(long materialVersion)
            {
                // Throwing OperationCanceledException lets every await point in an export or
                // handoff stop with the same exception type that cancellation uses.
                if (!materialsActive || materialRevision != materialVersion) throw new OperationCanceledException();
            }

            /// <summary>
            /// The only argument limits the export to one item_id, and null exports every completed
            /// entry. The export's token is linked to the view lifetime and is unregistered in
            /// finally whatever the outcome.
            /// </summary>
            private async Task DownloadMaterials(string id, JsonElement p, string? only, string? suppliedDirectory = null)
            {
                long version = detailRevision; long materialVersion = materialRevision;
                using var export = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var ct = export.Token;
                materialOperations.Add(export);
                try
                {
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                var candidates = Entries(p).Where(x => (only is null || S(x, "item_id") == only) && Completed(x)).ToArray();
                if (candidates.Length == 0) { throw new InvalidOperationException("请先选择已完成的素材。"); }
                // The folder is chosen in this order: the supplied folder, then the configured
                // output directory, then the application default.
                string output = suppliedDirectory ?? (string.IsNullOrWhiteSpace(Settings.OutputDirectory) ? AppPaths.DefaultOutputDirectory : Settings.OutputDirectory);
                // Builds a fixed root folder, then product name plus garment id, then package name
                // plus package id. For example, product "Coat", id "g1", package "Spring",
                // package_id "p1" gives Coat_g1 and Spring_p1 under the root.
                string suffix = Path.Combine("搭配素材", Safe(S(product, "name")) + "_" + Safe(id), Safe(S(p, "name")) + "_" + Safe(S(p, "package_id")));
                string destination = Path.Combine(output, suffix);
                try { EnsureWritableDirectory(destination); }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
                {
                    status.Text = "输出目录无法写入，请选择素材保存文件夹。";
                    // The picker falls back to the platform folder picker when no
                    // GarmentFolderPicker hook is set. Cancelling it ends the export quietly, and
                    // a second write failure is not caught here.
                    var folder = owner.GarmentFolderPicker is not null ? await owner.GarmentFolderPicker() : await owner.picker.PickFolderAsync();
                    CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                    if (folder is null) { return; }
                    destination = Path.Combine(folder, suffix); EnsureWritableDirectory(destination);
                }
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                // Each completed item is resolved to its original file, read, and written in
                // order. A failure partway leaves the earlier files in place.
                foreach (var item in candidates)
                {
                    string path = await OriginalById(id, S(item, "asset_id"), ct);
                    CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                    // The GarmentExportReader hook, when set, replaces the plain file read.
                    var bytes = owner.GarmentExportReader is not null ? await owner.GarmentExportReader(path, ct) : await File.ReadAllBytesAsync(path, ct);
                    CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                    // The item_id is appended to the name so that two items with the same name
                    // cannot overwrite each other. The original file's extension is kept.
                    await GarmentVideoOutput.WriteAsync(Path.Combine(destination, Safe(S(item, "name")) + "_" + Safe(S(item, "item_id")) + Path.GetExtension(path)), bytes, ct);
                    CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                }
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                status.Text = "素材原图已保存到：" + destination;
                (owner.GarmentReveal ?? MacShell.Open)(destination);
            }
                finally { materialOperations.Remove(export); }
            }

            /// <summary>
            /// Both modes need a completed MODEL entry. Photo mode also needs every entry completed
            /// and at least one non-MODEL entry, while video mode hands over only the model image.
            /// </summary>
            private async Task Handoff(string id, JsonElement p, bool video)
            {
                long version = detailRevision; long materialVersion = materialRevision;
                using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var ct = operation.Token;
                materialOperations.Add(operation);
                try
                {
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                var entries = Entries(p);
                var source = entries.FirstOrDefault(x => S(x, "category") == "MODEL" && Completed(x));
                if (source.ValueKind != JsonValueKind.Object) { throw new InvalidOperationException("请先完成白底模特素材。"); }
                // All(Completed) covers the MODEL entries too, so an unfinished second model also
                // blocks the photo handoff.
                if (!video && (!entries.All(Completed) || !entries.Any(x => S(x, "category") != "MODEL")))
                {
                    throw new InvalidOperationException("请先完成全部可见搭配素材。");
                }
                string modelPath = await OriginalById(id, S(source, "asset_id"), ct);
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                if (video)
                {
                    CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                    owner.vm.Composer.ImportOutfitVideoModel(modelPath);
                    owner.Navigate("拍视频");
                    owner.vm.StatusBar = "已带入「" + S(p, "name") + "」白底模特，请设置视频内容后生成。";
                    return;
                }
                var items = entries.Where(x => S(x, "category") != "MODEL").ToArray();
                var paths = new List<string>();
                // Originals are resolved in entry order. The same order is used for the names
                // passed to the board, so each path lines up with its label.
                foreach (var item in items) { paths.Add(await OriginalById(id, S(item, "asset_id"), ct)); CheckOwnership(id, version); CheckMaterialSession(materialVersion); }
                // A fresh GUID folder per handoff keeps concurrent handoffs from overwriting each
                // other's outfit.png.
                string board = Path.Combine(cache, "handoff", Guid.NewGuid().ToString("N"), "outfit.png");
                // The token only stops the work from starting. Once ComposeWhiteBoard runs on the
                // thread pool, it finishes before the next ownership check.
                await Task.Run(() => OutfitMaterialHandoff.ComposeWhiteBoard(paths, board, items.Select(x => S(x, "name")).ToArray()), ct);
                CheckOwnership(id, version); CheckMaterialSession(materialVersion);
                // The model image and the composed board are imported together, then the view
                // switches to the photo page.
                owner.vm.Composer.ImportOutfitMaterials(modelPath, board, false);
                owner.Navigate("拍照片");
                owner.vm.StatusBar = $"已带入「{S(p, "name")}」白底模特与{items.Length}件搭配，请选择拍摄参考图。";
                }
                finally
                {
                    materialOperations.Remove(operation);
                }
            }

            private async Task QueryExistingMaterial(string id, JsonElement p)
            {
                // Needs the stored operation id. Without it, the method refuses rather than start
                // a new extraction.
                string operation = S(p, "atlas_operation_id");
                if (operation.Length == 0) { throw new InvalidOperationException("结果仍待确认，请刷新素材包，不能重复提取。"); }
                long version = detailRevision;
                // The response is discarded. The reload that follows is what brings the server's
                // current state into the view.
                await client.SendAsync(HttpMethod.Get, "garments/" + E(id) + "/operations/" + E(operation), null, lifetime.Token);
                CheckOwnership(id, version); await LoadPackages(id);
            }

            private async Task ResumeLocation(string id, JsonElement p)
            {
                string operation = S(p, "atlas_operation_id");
                if (operation.Length == 0) { throw new InvalidOperationException("缺少已有白底任务，不能重新提取，请刷新。"); }
                long version = detailRevision;
                // Asks the server to resume the existing operation instead of creating a new one,
                // then reloads the packages.
                await client.SendAsync(HttpMethod.Post, $"garments/{E(id)}/operations/{E(operation)}/resume", null, lifetime.Token);
                CheckOwnership(id, version); await LoadPackages(id);
            }

            private async Task FinishAtlas(string id, JsonElement p)
            {
                // Skipped while the package has an entry in materialEditing. atlasSaving.Add
                // returning false means this board is already being saved, so duplicate calls do
                // nothing.
                if (materialEditing.ContainsKey(S(p, "package_id"))) { return; }
                string atlas = S(p, "atlas_asset_id");
                if (!atlasSaving.Add(atlas)) { return; }
                long version = detailRevision;
                // Runs after the board is added to atlasSaving, so the selected package's edit,
                // replace and delete buttons are disabled during the save.
                SetMaterialFinalizationControls();
                try
                {
                    await SaveAtlas(id, p); CheckOwnership(id, version);
                    // A successful save clears any earlier error stored for this board.
                    atlasErrors.Remove(atlas);
                    var response = await client.MaterialPackagesAsync(id, lifetime.Token);
                    CheckOwnership(id, version);
                    // The list is replaced with a fresh server copy, because SaveAtlas has patched
                    // items that the old copy does not show.
                    packages.Clear();
                    packages.AddRange(Items(response));
                    RenderPackageList();
                    if (materialsActive && selectedPackage == S(p, "package_id"))
                    {
                        await RenderPackage(id, packages.First(x => S(x, "package_id") == selectedPackage));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    // An error is stored and shown only if the view still shows the same garment
                    // at the same revision, so a stale save cannot write into another garment's
                    // view.
                    if (Active && garment == id && detailRevision == version)
                    {
                        atlasErrors[atlas] = exception.Message;
                        status.Text = "素材保存失败，可免费重试：" + exception.Message;
                        if (selectedPackage == S(p, "package_id")) { await RenderPackage(id, p); }
                    }
                }
                finally
                {
                    // Removal happens in finally, so a failed save can be retried. Controls are
                    // re-enabled only when the view is still current.
                    atlasSaving.Remove(atlas);
                    if (Active && garment == id && detailRevision == version)
                    {
                        SetMaterialFinalizationControls();
                    }
                }
            }

            private void SetMaterialFinalizationControls()
            {
                // With a selected package, buttons are enabled unless that package's board is
                // saving. With none selected, they are enabled only when no board at all is
                // saving.
                var package = packages.FirstOrDefault(x => S(x, "package_id") == selectedPackage);
                bool enabled = package.ValueKind == JsonValueKind.Object
                    ? !atlasSaving.Contains(S(package, "atlas_asset_id"))
                    : atlasSaving.Count == 0;
                foreach (var button in materialDetail.GetVisualDescendants().OfType<Button>().Where(x =>
                    x.Name?.StartsWith("GarmentMaterialEdit-") == true ||
                    x.Name?.StartsWith("GarmentMaterialReplace-") == true ||
                    x.Name?.StartsWith("GarmentMaterialDelete-") == true))
                {
                    button.IsEnabled = enabled;
                    // The parent container is toggled as well as the button itself.
                    if (button.Parent is Control parent)
                    {
                        parent.IsEnabled = enabled;
                    }
                }
            }

            private async Task SaveAtlas(string id, JsonElement p)
            {
                long version = detailRevision;
                string atlas = S(p, "atlas_asset_id"); CancellationToken ct = lifetime.Token;
                string boardPath = await OriginalById(id, atlas, ct); CheckOwnership(id, version);
                // Each item either uses its crop_bbox through GarmentMaterialCrop.Bounds
                // (COORDINATES mode) or takes its slot in a grid. The slot is the item's position
                // in selected_item_ids.
                using var boardBitmap = SKBitmap.Decode(boardPath) ?? throw new InvalidOperationException("白底图无效，可免费重试保存。");
                bool coordinates = S(p, "crop_mode") == "COORDINATES";
                string[] order = p.TryGetProperty("selected_item_ids", out var selected) ? selected.EnumerateArray().Select(x => x.GetString()!).ToArray() : Array.Empty<string>();
                int columns = coordinates ? 1 : p.TryGetProperty("grid_columns", out var gridColumns) ? gridColumns.GetInt32() : 0;
                int rows = coordinates ? 1 : p.TryGetProperty("grid_rows", out var gridRows) ? gridRows.GetInt32() : 0;
                // The grid must have at least one row and one column and enough cells for every
                // selected id. For example, 2x2 with five ids is rejected.
                if (!coordinates && (columns < 1 || rows < 1 || order.Length > columns * rows)) { throw new InvalidOperationException("白底网格信息不完整，可免费重试保存。"); }
                // Only ATLAS_READY entries are cut. Each one is uploaded and patched before the
                // next, so a failure partway leaves the earlier items already updated.
                foreach (var item in Entries(p).Where(x => S(x, "state") == "ATLAS_READY"))
                {
                    CheckOwnership(id, version);
                    string itemId = S(item, "item_id");
                    int index = Array.IndexOf(order, itemId);
                    // Every processed item must appear in selected_item_ids, even in coordinates
                    // mode where the position is not used for cropping.
                    if (index < 0) { throw new InvalidOperationException("白底图缺少素材位置，请免费重试识别。"); }
                    int left; int top; int right; int bottom;
                    if (coordinates)
                    {
                        if (!item.TryGetProperty("crop_bbox", out var bbox)) { throw new InvalidOperationException("白底坐标尚未就绪，请免费重试识别。"); }
                        (left, top, right, bottom) = GarmentMaterialCrop.Bounds(boardBitmap.Width, boardBitmap.Height,
                            bbox.EnumerateArray().Select(x => x.GetDouble()).ToArray());
                    }
                    else
                    {
                        // Multiplying before dividing makes cells tile with no gap. With width
                        // 1000 and 3 columns, index 1 spans 333 to 666. With 900x600, 3 columns
                        // and 2 rows, index 4 spans x 300–600 and y 300–600.
                        left = index % columns * boardBitmap.Width / columns; top = index / columns * boardBitmap.Height / rows;
                        right = (index % columns + 1) * boardBitmap.Width / columns; bottom = (index / columns + 1) * boardBitmap.Height / rows;
                    }
                    using var crop = new SKBitmap(right - left, bottom - top, false);
                    if (!boardBitmap.ExtractSubset(crop, new SKRectI(left, top, right, bottom))) { throw new InvalidOperationException("白底裁剪失败，可免费重试。"); }
                    // Only coordinate crops get a white border: the larger of 8 pixels and 2% of
                    // the longer side, rounded up. For example, a 300x500 crop gets 10 on each
                    // side and becomes 320x520.
                    int padding = coordinates ? Math.Max(8, (int)Math.Ceiling(Math.Max(crop.Width, crop.Height) * 0.02)) : 0;
                    using var padded = new SKBitmap(crop.Width + padding * 2, crop.Height + padding * 2, false);
                    using (var paddedCanvas = new SKCanvas(padded))
                    {
                        paddedCanvas.Clear(SKColors.White);
                        paddedCanvas.DrawBitmap(crop, padding, padding);
                    }
                    using var image = SKImage.FromBitmap(padded);
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                    // Each crop gets a unique PNG name under the cache. The upload links it to the
                    // package's look and to both the board and the atlas asset.
                    string cropPath = Path.Combine(cache, "materials", Guid.NewGuid().ToString("N") + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(cropPath)!);
                    await File.WriteAllBytesAsync(cropPath, encoded.ToArray(), ct);
                    CheckOwnership(id, version);
                    var asset = await client.UploadLinkedAssetAsync(id, cropPath, "atlas:" + atlas + ":" + itemId, S(item, "category") == "MODEL" ? "MODEL_PHOTO" : "OUTFIT_ITEM", S(p, "look_id"), new[] { S(p, "board_id"), atlas }, ct);
                    CheckOwnership(id, version);
                    // Id(asset) is tried first, and the asset_id property is used when that yields
                    // an empty string.
                    string assetId = Id(asset); if (assetId.Length == 0) { assetId = S(asset, "asset_id"); }
                    await client.SendAsync(HttpMethod.Patch, PackageRoute(id, p) + "/items/" + E(itemId), JsonContent.Create(new { asset_id = assetId }), ct);
                    CheckOwnership(id, version);
                }
            }

            private void CloseModelPhotoTools()
            {
                // The flag is cleared even when the drawer does not exist yet, so a later layout
                // keeps it closed.
                modelPhotoToolsOpen = false;
                if (modelPhotoToolsDrawer is not null) { modelPhotoToolsDrawer.IsVisible = false; }
            }

            private void LayoutModelPhotoTools()
            {
                LayoutPageHeading();
                if (modelPhotoTools is null || contentHeader is null || modelPhotoToolsDrawer?.Child is not Grid root) { return; }
                // The drawer is used only on the model-photo tab outside materials and trash, when
                // the window is at most 700 high and the detail area is under 1000 wide.
                bool heightConstrained = generatedTab == "MODEL_PHOTO" && !materialsActive && garment is not null &&
                    owner.Bounds.Height <= 700 && detail.Bounds.Width < 1000 && !lookTrash;
                modelPhotoToolsTrigger.IsVisible = heightConstrained;
                // The cast expects the drawer grid's second child to be a ScrollViewer and throws
                // otherwise.
                var scroller = (ScrollViewer)root.Children[1];
                if (heightConstrained && modelPhotoTools.Parent != scroller)
                {
                    // The tools are detached before being added to a new parent, because a control
                    // can have only one parent at a time.
                    Detach(modelPhotoTools);
                    scroller.Content = modelPhotoTools;
                }
                else if (!heightConstrained && modelPhotoTools.Parent != contentHeader)
                {
                    Detach(modelPhotoTools);
                    contentHeader.Children.Add(modelPhotoTools);
                    // Row 2 is used on the model-photo tab with a garment outside materials, and
                    // row 0 otherwise.
                    Grid.SetRow(modelPhotoTools, generatedTab == "MODEL_PHOTO" && !materialsActive && garment is not null ? 2 : 0);
                }
                if (!heightConstrained) { modelPhotoToolsOpen = false; }
                // The drawer is at most 480 wide and never wider than the root. It stays hidden
                // unless the layout is constrained and the drawer was opened.
                modelPhotoToolsDrawer.Width = Math.Min(480, Math.Max(0, Root.Bounds.Width));
                modelPhotoToolsDrawer.IsVisible = heightConstrained && modelPhotoToolsOpen;
            }

            private void CancelModelPhotoPreviewReads()
            {
                // The source is cancelled and disposed, then the field is cleared, so repeated
                // calls do nothing.
                modelPhotoPreviewLife?.Cancel();
                modelPhotoPreviewLife?.Dispose();
                modelPhotoPreviewLife = null;
            }

        }
    }
}
