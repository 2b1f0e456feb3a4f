/*
 * Holds the product-editing flows of the garment library view: previewing sibling images of an
 * asset, creating or editing a product with optional images and a new group, picking and rendering
 * image files, uploading source images, hiding sources, archiving or restoring, previous/next
 * product navigation, and a Qianchuan shop import dialog. Most async flows capture garment and
 * detailRevision before awaiting, then recheck them with CheckOwnership or explicit comparisons
 * after awaits, so a result is not applied to a view the user has since left. Thumbnails of picked
 * files are kept per container in pickedBitmaps and disposed before each re-render. The import
 * dialog ends by handing a scanned SupplierImportPlan to the supplier import review.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;


namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// 预览0组素材。
        /// </summary>
        /// <param name="id">导入标识。</param>
        /// <param name="asset">素材。</param>
        private async Task Preview(string id, JsonElement asset, Action? sourceGuard = null)
        {
            // Captures detailRevision so the lazy loaders and the guard delegate below can tell
            // whether the detail view was rebuilt while the preview was open.
            var version = detailRevision;
            sourceGuard?.Invoke();
            // Builds the gallery from records that agree with the asset on the S lookups of "kind"
            // and of P's "asset_type", skipping Deleted records and the VIDEO kind, so the preview
            // can step through sibling images.
            var candidates = records.Where(x => S(x, "kind") == S(asset, "kind") && S(P(x), "asset_type") == S(P(asset), "asset_type") && !Deleted(x) && S(x, "kind") != "VIDEO").ToArray();
            // When no candidate has the asset's Id, the gallery becomes that single asset, so the
            // FindIndex call below finds index 0 instead of -1.
            if (!candidates.Any(x => Id(x) == Id(asset))) candidates = [asset];
            // Each entry loads its original only when asked; ownership and sourceGuard are checked
            // both before and after awaiting Original, so a path fetched for one product is not
            // returned after the view has moved on.
            var previews = candidates.Select(row => new ImagePreviewEntry(S(product, "name") + " · " + SourceDescription(row), async ct =>
                {
                    CheckOwnership(id, version);
                    sourceGuard?.Invoke();
                    var path = await Original(id, row, ct);
                    CheckOwnership(id, version);
                    sourceGuard?.Invoke();
                    return path;
                })).ToArray();
            // The start index is the clicked asset's position; the last delegate returns true only
            // while the view is active, still shows garment id at the captured revision, and
            // sourceGuard does not throw OperationCanceledException.
            await owner.ShowImagePreviewAsync(previews, Array.FindIndex(
                candidates, x => Id(x) == Id(asset)), () =>
                {
                    if (!Active || garment != id || detailRevision != version) return false;
                    try { sourceGuard?.Invoke(); return true; }
                    catch (OperationCanceledException) { return false; }
                });
        }

        /// <summary>
        /// 检查保0字符。
        /// </summary>
        /// <param name="value">值。</param>
        /// <param name="maximum">最大值。</param>
        private static void ValidateName(string value, int maximum)
        {
            // Emptiness is judged on the raw value but length on the trimmed value, so with
            // maximum 1 the input "  a  " passes (trimmed length 1); the message quotes the range
            // 1 to maximum.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > maximum) throw new InvalidOperationException($"请填写1至{maximum}字的名称。");
        }

        /// <summary>
        /// 编辑0个商品。
        /// </summary>
        /// <param name="existing">现有项。</param>
        private async Task EditProduct(JsonElement? existing)
        {
            // The 200-character MaxLength matches the limit passed to ValidateName when saving.
            var name = new TextBox { Name = "GarmentEditName", Text = existing is null ? "" : S(existing.Value, "name"), MaxLength = 200, Watermark = "商品名称 / 款号" };
            // FULL_BODY is offered only when editing an existing product, so a new product can
            // only be created with one of the other four scopes.
            string[] scopes = existing is null
                ? ["AUTO", "UPPER", "LOWER", "SET"]
                : ["AUTO", "UPPER", "LOWER", "SET", "FULL_BODY"];
            // For an existing product the index comes from Array.IndexOf on its Scope; a scope
            // missing from the list gives -1, which leaves nothing selected and makes the save
            // fall back to AUTO.
            var scope = new ComboBox
            {
                Name = "GarmentEditScope",
                ItemsSource = scopes.Select(ScopeLabel).ToArray(),
                SelectedIndex = existing is null ? 0 : Array.IndexOf(scopes, Scope(existing.Value))
            };
            // Choices are the loaded groups tagged with their group_id plus a trailing item tagged
            // "NEW", which asks the save to create a group first.
            var group = new ComboBox
            {
                Name = "GarmentEditGroup",
                ItemsSource = groups.Select(x => new ComboBoxItem { Content = S(x, "name"), Tag = S(x, "group_id") })
                    .Append(new ComboBoxItem { Content = "＋ 新建分组", Tag = "NEW" }).ToArray()
            };
            // Preselects the item whose Tag equals the existing product's group_id; for a new
            // product, or when nothing matches, the first item is used, which is the NEW item when
            // groups is empty.
            group.SelectedItem = group.Items.OfType<ComboBoxItem>().FirstOrDefault(x => existing is not null && S(existing.Value, "group_id") == (string?)x.Tag) ?? group.Items[0];
            var newGroup = new TextBox { Name = "GarmentEditNewGroup", MaxLength = 100, Watermark = "新分组名称" };
            // The new-group name box is visible only while the NEW item is selected; it is called
            // once right away to set the starting visibility.
            void ShowNewGroup() => newGroup.IsVisible = (group.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "NEW";
            group.SelectionChanged += (_, _) => ShowNewGroup();
            // files collects the chosen image paths for a new product, and initial is the
            // container their thumbnails are rendered into.
            ShowNewGroup(); List<string> files = []; var initial = Column([]);
            var fields = Column(Text("商品名称 / 款号", 18, "#F2F3F5"), name, Text("商品分类", 14, "#F2F3F5"), scope, Text("所属分组", 14, "#F2F3F5"), group, newGroup);
            if (existing is null)
            {
                // Image picking is offered only when creating; images for an existing product go
                // through the separate upload dialog.
                var pick = Action("GarmentEditPick", "选择商品图片（可选）", () => PickAndRender());
                async Task PickAndRender(IReadOnlyList<string>? supplied = null)
                {
                    var chosen = await PickImages(supplied);
                    // The 20-image cap is checked on the combined count before appending, so a
                    // batch that would exceed it is rejected whole: with 18 kept and 3 chosen it
                    // throws and files stays at 18.
                    if (files.Count + chosen.Count > 20)
                        throw new InvalidOperationException("商品图片最多保留20张。");
                    files.AddRange(chosen);
                    RenderPicked(files, initial, "GarmentEditRemove");
                }
                // Files dropped on the pick button go through PickAndRender with the supplied
                // paths, so they get the same existence, size and decode checks as picker results.
                FileInput(pick, FileInputKind.Image, images => PickAndRender(images), false);
                // Files dropped on the thumbnail list itself are appended under the same 20-image
                // cap and re-rendered.
                FileInput(initial, FileInputKind.Image, images =>
                {
                    if (files.Count + images.Count > 20)
                        throw new InvalidOperationException("商品图片最多保留20张。");
                    files.AddRange(images);
                    RenderPicked(files, initial, "GarmentEditRemove");
                    return Task.CompletedTask;
                }, false);
                fields.Children.Add(pick);
                fields.Children.Add(initial);
            }
            // saved and failures are filled inside the save callback and read after the dialog
            // completes.
            JsonElement saved = default;
            var failures = new List<string>();
            // garment and detailRevision are captured now so both the save callback and the
            // follow-up can tell whether the user switched products while the dialog was open.
            var expected = garment;
            var version = detailRevision;
            // When Dialog yields false the method returns without touching the product list or the
            // status text.
            if (!await Dialog(existing is null ? "新建商品" : "修改商品", fields, "GarmentEditSave", existing is null ? "创建商品" : "保存",
                async () =>
                {
                    CheckOwnership(expected, version);
                    ValidateName(name.Text ?? "", 200);
                    // The cast relies on SelectedItem having been set to a ComboBoxItem when the
                    // dialog was built.
                    var chosen = (ComboBoxItem)group.SelectedItem!;
                    var selected = chosen.Tag?.ToString() ?? "";
                    // A new group is validated (1 to 100 characters) and created before the
                    // product so its id can be saved with the product; ownership is rechecked
                    // after that call.
                    if (selected == "NEW")
                    {
                        ValidateName(newGroup.Text ?? "", 100);
                        var createdGroup = await client.CreateGroupAsync(newGroup.Text!.Trim(), lifetime.Token);
                        CheckOwnership(expected, version);
                        selected = Id(createdGroup);
                    }
                    // An unselected scope (index -1) is saved as AUTO.
                    var chosenScope = scope.SelectedIndex >= 0 ? scopes[scope.SelectedIndex] : "AUTO";
                    if (existing is not null)
                    {
                        saved = await client.UpdateProductAsync(
                            Id(existing.Value), name.Text!.Trim(), chosenScope, selected, lifetime.Token);
                    }
                    else
                    {
                        // A fresh GUID string is passed as the second argument on each create.
                        saved = await client.CreateAsync(
                            name.Text!.Trim(), Guid.NewGuid().ToString(), chosenScope, selected, lifetime.Token);
                        // Images upload one at a time under the PRODUCT_SOURCE role; cancellation
                        // propagates, but any other exception is recorded and the loop continues,
                        // so the product still exists when some uploads fail.
                        foreach (var image in files)
                        {
                            try { await Upload(Id(saved), image, "PRODUCT_SOURCE"); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception exception) { failures.Add(exception.Message); }
                        }
                    }
                    // Final gate: if the view became inactive, switched garment or changed
                    // revision during the saves, the callback throws OperationCanceledException.
                    if (!Active || garment != expected || detailRevision != version) throw new OperationCanceledException();
                })) return;
            CheckOwnership(expected, version);
            // Removes any cached copy with the saved product's Id before appending, so an edit
            // replaces the entry rather than duplicating it.
            products.RemoveAll(x => Id(x) == Id(saved));
            products.Add(saved);
            await OpenProduct(saved, null);
            // Upload failure messages are joined with "；" into the status so the user knows to
            // retry through the add-materials dialog.
            status.Text = failures.Count == 0
                ? "商品已保存。"
                : "商品已创建，部分图片上传失败，请使用添加资料重试。 " + string.Join("；", failures);
        }

        /// <summary>
        /// 绑定0个文件输入。
        /// </summary>
        /// <param name="target">目标。</param>
        /// <param name="kind">种类。</param>
        /// <param name="accept">接受。</param>
        /// <param name="single">单文件。</param>
        private void FileInput(Control target, FileInputKind kind, Func<IReadOnlyList<string>, Task> accept, bool single = false) =>
            FileInputBehavior.Attach(target, kind, accept, message => status.Text = message,
                () => Active && !editorSaving, () => (object)(session, garment, detailRevision), single, true);

        /// <summary>
        /// 选择0张图片。
        /// </summary>
        /// <param name="supplied">已选定的图片路径。</param>
        private async Task<IReadOnlyList<string>> PickImages(IReadOnlyList<string>? supplied = null)
        {
            // Paths supplied by a drop skip the picker; otherwise owner's optional
            // GarmentImagePicker delegate takes precedence over the platform picker.
            var files = supplied ?? (owner.GarmentImagePicker is null
                ? await owner.picker.PickImagesAsync()
                : await owner.GarmentImagePicker());
            // Ownership is rechecked after the picker await, before any file is inspected.
            CheckOwnership(null, null);
            foreach (var path in files)
            {
                // Each file must exist and be at most 50 MiB (52,428,800 bytes); one failing file
                // rejects the whole batch.
                if (!File.Exists(path) || new FileInfo(path).Length > 50L * 1024L * 1024L) throw new InvalidOperationException("单张图片不能超过50MiB。");
                // A full SkiaSharp decode proves the file is a readable image; the bitmap is
                // disposed at the end of each iteration and only the paths are returned.
                using var image = SKBitmap.Decode(path) ?? throw new InvalidOperationException("请选择可读取的图片原图。");
            }
            return files;
        }

        /// <summary>
        /// 渲染0张已选图片。
        /// </summary>
        /// <param name="files">路径列表。</param>
        /// <param name="target">承载预览的容器。</param>
        /// <param name="prefix">按钮名称前缀，避免多个对话框重名。</param>
        private void RenderPicked(List<string> files, StackPanel target, string prefix)
        {
            // Clears the container and disposes the previous render's bitmaps first, so repeated
            // renders do not pile up decoded images.
            ReleasePicked(target);
            var loaded = new List<Bitmap>();
            // Registered before decoding so ReleasePicked can dispose whatever was loaded even if
            // a later file fails to open or decode.
            pickedBitmaps[target] = loaded;
            // Iterates a snapshot because the remove handlers change files and re-render.
            foreach (var file in files.ToArray())
            {
                // The index becomes the remove button's name suffix: prefix "GarmentEditRemove"
                // with index 2 gives "GarmentEditRemove2".
                var index = files.IndexOf(file);
                using var stream = File.OpenRead(file);
                // Decodes to a 220-pixel width for the 100×110 thumbnail instead of keeping the
                // full original in memory.
                var bitmap = Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality);
                loaded.Add(bitmap);
                var picture = new Image { Name = "GarmentPickedPreview", Source = bitmap, Width = 100, Height = 110, Stretch = Stretch.Uniform };
                // Double-tapping previews the local file; the loader returns the path directly
                // without fetching anything.
                picture.DoubleTapped += async (_, _) => await owner.ShowImagePreviewAsync(
                    [new ImagePreviewEntry(Path.GetFileName(file), ct => Task.FromResult(file))], 0, () => Active);
                target.Children.Add(Row(picture, Text(Path.GetFileName(file), 13, "#F2F3F5"), Action(prefix + index, "移除", () =>
                {
                    // Re-renders only when the path was still in the list; the re-render also
                    // releases the current thumbnails.
                    if (files.Remove(file)) RenderPicked(files, target, prefix);
                    return Task.CompletedTask;
                })));
            }
        }

        /// <summary>
        /// 释放0张选中的图片。
        /// </summary>
        /// <param name="target">承载预览的容器（按对话框区分）。</param>
        private void ReleasePicked(StackPanel target)
        {
            target.Children.Clear();
            // Removing the entry means a second release of the same container finds nothing and
            // stops after clearing children.
            if (!pickedBitmaps.Remove(target, out var loaded)) return;
            foreach (var bitmap in loaded) bitmap.Dispose();
        }

        /// <summary>
        /// 上传0份商品资料。
        /// </summary>
        /// <param name="id">导入标识。</param>
        /// <param name="file">文件。</param>
        /// <param name="role">角色。</param>
        private async Task<JsonElement> Upload(string id, string file, string role)
        {
            await using var stream = File.OpenRead(file);
            // The key sent with the upload is "source:" + role + ":" + hex SHA-256 of the file, so
            // the same file under the same role always yields the same key, e.g.
            // "source:PRODUCT_SOURCE:" followed by 64 hex characters.
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(stream, lifetime.Token));
            // Ownership is checked after hashing and again after the upload, before the result is
            // returned.
            CheckOwnership(null, null);
            var saved = await client.UploadAssetAsync(id, file, "source:" + role + ":" + sha, role, null, lifetime.Token);
            CheckOwnership(null, null);
            return saved;
        }

        /// <summary>
        /// 上传商品原图。
        /// </summary>
        /// <param name="id">商品标识。</param>
        private async Task UploadSources(string id)
        {
            // The revision is captured so the save callback and follow-up can detect that the
            // detail view was rebuilt.
            var version = detailRevision;
            var files = new List<string>();
            var list = Column();
            // Labels follow SourceRoles order, so the selected index maps straight back to a role
            // string on save.
            var preset = new ComboBox { Name = "GarmentUploadRole", ItemsSource = SourceRoles.Select(RoleLabel).ToArray(), SelectedIndex = 0 };
            var pick = Action("GarmentUploadPick", "选择原图", async () =>
            {
                // Same 20-image cap as creation, counted against files already picked in this
                // dialog.
                var chosen = await PickImages();
                if (files.Count + chosen.Count > 20)
                    throw new InvalidOperationException("商品原图最多保留20张。");
                files.AddRange(chosen);
                RenderPicked(files, list, "GarmentUploadRemove");
            });
            // Drops are accepted both on the pick button and on the thumbnail list, each appending
            // under the cap.
            FileInput(pick, FileInputKind.Image, images =>
            {
                if (files.Count + images.Count > 20) throw new InvalidOperationException("商品原图最多保留20张。");
                files.AddRange(images);
                RenderPicked(files, list, "GarmentUploadRemove");
                return Task.CompletedTask;
            }, false);
            FileInput(list, FileInputKind.Image, images =>
            {
                if (files.Count + images.Count > 20) throw new InvalidOperationException("商品原图最多保留20张。");
                files.AddRange(images);
                RenderPicked(files, list, "GarmentUploadRemove");
                return Task.CompletedTask;
            }, false);
            if (!await Dialog("添加商品资料", Column(preset, pick, list), "GarmentUploadSave", "上传原图", async () =>
            {
                CheckOwnership(id, version);
                // One role is applied to every file in this batch.
                var role = SourceRoles[preset.SelectedIndex];
                // Uploads run one after another with ownership checked around each; an upload
                // exception leaves the callback, and files already uploaded stay uploaded.
                foreach (var image in files)
                {
                    CheckOwnership(id, version);
                    await Upload(id, image, role);
                    CheckOwnership(id, version);
                }
            })) return;
            CheckOwnership(id, version);
            // Reopens the current product so the newly uploaded sources appear.
            await OpenProduct(product, null);
            status.Text = "商品原图已保存。";
        }

        /// <summary>
        /// 隐藏0份资料。
        /// </summary>
        /// <param name="id">导入标识。</param>
        private async Task HideSource(string id, JsonElement r)
        {
            var version = detailRevision;
            // catalogGeneration is captured with detailRevision so CheckCatalog can confirm after
            // the confirmation dialog that neither the product view nor the catalog changed.
            var selection = catalogGeneration;
            if (!await Dialog("隐藏这张资料？", Text("图片将从后续参考中隐藏，已有搭配、素材和视频保留。", 16, "#F2F3F5"), "GarmentHideConfirm", "隐藏资料")) return;
            CheckCatalog(id, version, selection);
            // The catalog is invalidated before the delete request is sent.
            InvalidateCatalog();
            await client.DeleteSourceAsync(id, Id(r), lifetime.Token);
            CheckOwnership(id, version);
            // Reopens the product so the hidden source drops out of the list.
            await OpenProduct(product);
            status.Text = "资料已隐藏，已有内容保留。";
        }

        /// <summary>
        /// 判断背景任务是否已完成。
        /// </summary>
        /// <param name="id">导入标识。</param>
        private async Task<bool> HasPending(string id)
        {
            // An OPERATION record counts as pending unless its state is one of the terminal values
            // SUCCEEDED, FAILED or CANCELLED.
            if (records.Any(x => S(x, "kind") == "OPERATION" && S(P(x), "state") is not ("SUCCEEDED" or "FAILED" or "CANCELLED"))) return true;
            // Without a journal file only the records above decide, so the answer is false here.
            if (!File.Exists(JournalFile)) return false;
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(JournalFile, lifetime.Token));
            CheckOwnership(id);
            // Journal entries match on either the "Garment" or "garment" key, and are pending
            // unless "State" holds a terminal value.
            return document.RootElement.EnumerateArray().Any(x => (S(x, "Garment") == id || S(x, "garment") == id) && S(x, "State") is not ("SUCCEEDED" or "FAILED" or "CANCELLED"));
        }

        /// <summary>
        /// 管理0份归档状态。
        /// </summary>
        /// <param name="archived">archived。</param>
        private async Task Archive(bool archived)
        {
            var id = garment;
            var version = detailRevision;
            // Only archiving checks pending tasks and asks for confirmation; restoring skips both.
            if (archived && await HasPending(id)) throw new InvalidOperationException("商品还有待确认任务，请先查询任务结果再删除。");
            CheckOwnership(id, version);
            if (archived && !await Dialog("删除商品？", Text("商品将移入已删除商品，数字 ID、原图和已有内容保留，可恢复。", 16, "#F2F3F5"), "GarmentArchiveConfirm", "删除商品")) return;
            CheckOwnership(id, version);
            var saved = await client.SetArchivedAsync(id, archived, lifetime.Token);
            CheckOwnership(id, version);
            // After archiving the list is refreshed; after restoring, the state selector returns
            // to index 0 and the restored product opens.
            if (archived) { await Refresh(); }
            else { state.SelectedIndex = 0; await OpenProduct(saved); }
            status.Text = archived ? "商品已移入已删除商品，可恢复。" : "商品已恢复，原 ID 与内容继续使用。";
        }

        /// <summary>
        /// 初始化0个产品导航。
        /// </summary>
        private void InitializeProductNavigation()
        {
            // Each tick calls the refresh delegate only while the view is active;
            // BuildProductNavigation sets or clears that delegate.
            productNavigationTimer.Tick += (_, _) =>
            {
                if (Active) refreshProductNavigationState?.Invoke();
            };
            productNavigationTimer.Start();
        }

        /// <summary>
        /// 废弃0个产品导航。
        /// </summary>
        private void InvalidateProductNavigation()
        {
            // Bumps navigationOperation and clears navigationBusy, so ProductNavigationBlocked no
            // longer counts a navigation as running.
            navigationOperation++;
            navigationBusy = false;
        }

        /// <summary>
        /// 判断商品切换是否被阻塞。
        /// </summary>
        private bool ProductNavigationBlocked
        {
            get
            {
                // Switching products is blocked while any save, generation, catalog, cover, model
                // or style operation is running, while any dialog is tracked, or while the owner
                // has owned windows; styleSelectionOperations is read with Volatile.Read.
                return navigationBusy || editorSaving || generationPreparing || catalogChanging ||
                    sourceCoverWorking || modelManagementBusy || Volatile.Read(ref styleSelectionOperations) != 0 ||
                    dialogs.Count > 0 || owner.OwnedWindows.Any();
            }
        }

        /// <summary>
        /// 构建0个产品导航。
        /// </summary>
        /// <param name="productDetail">产品详情。</param>
        private void BuildProductNavigation(bool productDetail)
        {
            // Clearing the buttons and the refresh delegate first keeps the timer from driving a
            // navigator built for an earlier product.
            productNavigation.Children.Clear();
            refreshProductNavigationState = null;
            productNavigation.IsVisible = productDetail;
            // Outside product detail, or with no current garment, the bar stays hidden and empty.
            if (!productDetail || garment is null) return;
            var id = garment;
            var version = detailRevision;
            var previous = new Button { Name = "GarmentPreviousProduct", Content = "上一款", Padding = new Thickness(12, 6) };
            var count = Text("", 12, "#A2A7B0"); count.Name = "GarmentProductNavigationCount"; count.VerticalAlignment = VerticalAlignment.Center;
            var next = new Button { Name = "GarmentNextProduct", Content = "下一款", Padding = new Thickness(12, 6) };
            productNavigation.Children.Add(previous);
            productNavigation.Children.Add(count);
            productNavigation.Children.Add(next);
            // The navigator caches the sort index so neighbours are recomputed only when the sort
            // actually changes; index 1 selects the alternate ordering.
            var navigator = new ProductNavigator
            {
                count = count, view = this, id = id, version = version, previous = previous, next = next, cachedSort = sort.SelectedIndex,
                neighbours = GarmentProductNavigation.Select(products, id, navigationGroupId, Archived(product), sort.SelectedIndex == 1)
            };
            // Sets the position text before the first refresh.
            navigator.UpdateCount();
            previous.Click += navigator.OnPrevious;
            next.Click += navigator.OnNext;
            // The timer refreshes this navigator from now until the next rebuild.
            refreshProductNavigationState = navigator.Refresh;
            navigator.Refresh();
        }

        /// <summary>
        /// 开启0次打开店铺导0个商品。
        /// </summary>
        private async Task OpenQianchuanImport()
        {
            // Returns without a message when inactive, when the import dialog is already open, or
            // when there is no supplier login token.
            if (!Active || qianchuanImportOpen || string.IsNullOrWhiteSpace(MainWindow.SupplierLoginToken())) return;
            // An existing plan or running activity is reopened instead of starting a second
            // import.
            if (supplierPlan is not null || supplierActivity?.Running == true) { await OpenSupplierActivity(); return; }
            qianchuanImportOpen = true;
            // Linked to the view's lifetime token so disposing the view cancels the dialog's
            // requests; disposed in the outer finally.
            var ct = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                var expectedScope = SupplierScope;
                var expectedRevision = detailRevision;
                // Current() gates every handler and every result after an await: active, not
                // cancelled, and the same detail revision and supplier scope as when the dialog
                // opened.
                bool Current() => Active && !ct.IsCancellationRequested && detailRevision == expectedRevision && SupplierScope == expectedScope;
                // Prefilled from the stored cloud main account id when one exists.
                var user = new TextBox
                {
                    Name = "QianchuanImportUser", Text = AIVideoStudio.App.Services.Settings.CloudMainAccountId?.ToString() ?? "",
                    Watermark = "主账号 ID", MaxLength = 32
                };
                var shops = new ComboBox { Name = "QianchuanImportShop", HorizontalAlignment = HorizontalAlignment.Stretch };
                var rows = new StackPanel { Spacing = 8 };
                var note = Text("读取共享池店铺，选择商品后进入现有导入核对。", 13, "#F2F3F5");
                var reload = new Button { Name = "QianchuanImportReload", Content = "读取店铺", MinHeight = 36 };
                var accept = new Button { Name = "QianchuanImportAccept", Content = "下载并核对", MinHeight = 36, IsEnabled = false };
                accept.Classes.Add("primary");
                var cancel = new Button { Content = "取消", MinHeight = 36 };
                var panel = Column(Text("从千川导入商品", 24, "#F2F3F5"),
                    Text("主账号 ID", 12, "#F2F3F5"), user, reload, shops, note);
                // Three rows: the header panel, the scrolling product check list, and the action
                // buttons.
                var body = new Grid { Margin = new Thickness(20), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12 };
                body.Children.Add(panel);
                var scroller = Scroll(rows);
                Grid.SetRow(scroller, 1);
                body.Children.Add(scroller);
                var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
                actions.Children.Add(cancel); actions.Children.Add(accept);
                Grid.SetRow(actions, 2);
                body.Children.Add(actions);
                var dialog = owner.ModelDialog("从千川导入商品", body, 680, 740);
                dialog.Name = "QianchuanImportWindow";
                // supplierWindow points at this dialog; the Closed handler and the finally block
                // clear it only if it still refers to this dialog.
                supplierWindow = dialog;
                var selected = new Dictionary<string, QianchuanProduct>();
                // busy keeps the shop, reload and accept handlers from overlapping; ready holds
                // the downloaded plan and blocks further accepts.
                var busy = false; SupplierImportPlan? ready = null;
                var http = AIVideoStudio.App.Services.HttpClient;
                var promotion = new QianchuanPromotionClient(http);
                // Each selected product's main and square images go into one folder named by its
                // style number, so the supplier scan reads one product per folder.
                async Task<SupplierImportPlan> DownloadSelectionAsync(IEnumerable<QianchuanProduct> products, CancellationToken token)
                {
                    // A timestamped root gives each import run its own directory.
                    var root = Path.Combine(AppPaths.RootDirectory, "qianchuan-import", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    foreach (var product in products)
                    {
                        // Invalid filename characters are split out and the parts rejoined with
                        // "_", so style number "A/B" becomes folder "A_B".
                        var folder = Path.Combine(root, string.Join("_", product.StyleNo.Split(Path.GetInvalidFileNameChars())));
                        // The main image comes first, then square images, with blanks and
                        // duplicates dropped, so the main image is numbered 1.
                        var urls = new[] { product.MainImageUrl }.Concat(product.SquareImageUrls ?? []).Where(url => !string.IsNullOrWhiteSpace(url)).Distinct().ToArray();
                        // Each URL is downloaded with its 1-based position; a null result throws
                        // with the product name and stops the whole download.
                        for (var i = 0; i < urls.Length; i++)
                            _ = await QianchuanImages.DownloadAsync(http, folder, urls[i], i + 1, token) ?? throw new InvalidOperationException("商品图片下载失败：" + product.Name);
                    }
                    // The plan scan runs on a worker thread with the same token.
                    return await Task.Run(() => SupplierImportPlan.ScanLight(root, null, token), token);
                }
                // Changing shop disables accept, clears the list and selection, then loads that
                // shop's promoted products.
                shops.SelectionChanged += async (_, _) =>
                {
                    if (!Current() || busy) return;
                    accept.IsEnabled = false;
                    rows.Children.Clear(); selected.Clear();
                    if ((shops.SelectedItem as ComboBoxItem)?.Tag is not QianchuanShop loaded) return;
                    busy = true;
                    note.Text = "正在读取商品";
                    try
                    {
                        var pool = await promotion.GetAllProductsAsync(user.Text?.Trim() ?? "", loaded.Id, cancellation: ct.Token);
                        if (!Current()) return;
                        foreach (var product in pool.Products)
                        {
                            // selected was just cleared, so every box starts unchecked.
                            var box = new CheckBox { IsChecked = selected.ContainsKey(product.Id), Content = product.Name, MinHeight = 32 };
                            box.IsCheckedChanged += (_, _) =>
                            {
                                if (box.IsChecked == true) selected[product.Id] = product; else selected.Remove(product.Id);
                                // Accept is enabled only when no load is running, no plan is ready
                                // and at least one product is checked.
                                accept.IsEnabled = !busy && ready is null && selected.Count > 0;
                            };
                            rows.Children.Add(box);
                        }
                        // Reports loaded versus total, e.g. 50 of 120 promoted products.
                        note.Text = pool.Products.Count == 0 ? "未返回商品。" :
                            $"已读取 {pool.Products.Count} / {pool.Total} 个推广商品。";
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception error) { note.Text = "读取商品库失败，请重试。\n" + error.Message; }
                    finally { busy = false; }
                };
                reload.Click += async (_, _) =>
                {
                    if (!Current() || busy) return;
                    if (string.IsNullOrWhiteSpace(user.Text)) { note.Text = "请输入主账号 ID。"; return; }
                    // Resets buttons, selection, shop list and rows before fetching, so no stale
                    // shop stays selectable during the request.
                    busy = true; reload.IsEnabled = false; accept.IsEnabled = false; selected.Clear(); shops.IsEnabled = false; shops.Items.Clear(); rows.Children.Clear();
                    try
                    {
                        note.Text = "正在读取广告商品库…";
                        var loaded = await promotion.GetShopsAsync(user.Text.Trim(), ct.Token);
                        if (!Current()) return;
                        foreach (var shop in loaded)
                            shops.Items.Add(new ComboBoxItem { Tag = shop, Content = shop.DisplayName });
                        note.Text = shops.Items.Count > 0
                            ? "读取商品完成。"
                            : "未发现可用智能分析账户，请重新扫描广告商品库。";
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception error)
                    {
                        note.Text = "读取广告商品库失败，请重试。" +
                            "\n" + error.Message;
                    }
                    finally
                    {
                        busy = false; reload.IsEnabled = true; shops.IsEnabled = true;
                    }
                    // The first shop is selected only after busy is cleared, so SelectionChanged
                    // is not rejected by its busy guard and loads that shop's products.
                    if (Current() && shops.Items.Count > 0) shops.SelectedIndex = 0;
                };
                accept.Click += async (_, _) =>
                {
                    if (!Current()) return;
                    // Ignored while busy, without a loaded shop, with nothing checked, or once a
                    // plan is ready.
                    if (busy || shops.SelectedItem is not ComboBoxItem shop || shop.Tag is not QianchuanShop loaded || selected.Count == 0 || ready is not null) return;
                    busy = true; accept.IsEnabled = false;
                    note.Text = "正在下载所选商品素材。";
                    try
                    {
                        var prepared = await DownloadSelectionAsync(selected.Values, ct.Token);
                        if (!Current()) return;
                        ready = prepared;
                        // Closing with ready set is what lets the code after ShowDialog go on to
                        // the import review.
                        dialog.Close();
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception)
                    {
                        note.Text = "下载或核对失败，请重新选择。";
                    }
                    finally
                    {
                        busy = false;
                        // After a failure accept re-enables while products stay checked; after
                        // success ready keeps it disabled.
                        accept.IsEnabled = ready is null && selected.Count > 0;
                    }
                };
                // Cancel cancels the linked token before closing, so requests still running are
                // aborted.
                cancel.Click += (_, _) => { ct.Cancel(); dialog.Close(); };
                dialog.Closed += (_, _) => { if (supplierWindow == dialog) supplierWindow = null; };
                try
                {
                    await dialog.ShowDialog(owner);
                    // Closing without a plan, or after the view changed, ends without importing.
                    if (!Current() || ready is null) return;
                    supplierPlan = ready;
                    // The import directory, scope and login stamp are recorded on owner with no
                    // target product before the plan is persisted and the review opens.
                    owner.supplierImportDirectory = ready.Root; owner.supplierImportTargetProduct = null;
                    owner.supplierImportTargetName = null; owner.supplierImportScope = SupplierScope;
                    owner.supplierImportLoginStamp = MainWindow.SupplierLoginStamp();
                    PersistSupplierPlan(ready, null);
                    await OpenSupplierImportAsync(ready, null, null);
                }
                finally
                {
                    // The open flag is cleared however the dialog ends, so the import can be
                    // opened again.
                    qianchuanImportOpen = false;
                    if (supplierWindow == dialog) supplierWindow = null;
                }
            }
            finally
            {
                // The linked token source is disposed last, after every handler that could use it
                // has finished with the dialog.
                ct.Dispose();
            }
        }
    }
}
