/*
 * Runs the material-package screen of the garment library: opening it, loading packages from the
 * client, filtering the list, rendering one package with its items and actions, loading
 * thumbnails, and sending edits. Shared state (detailRevision, materialRevision, materialsActive,
 * selectedPackage, materialRead) lets each step that resumes after an await compare against values
 * it captured earlier and drop stale work. Most entry points first cancel in-flight material
 * operations, bump materialRevision, then call LoadPackages. LoadPackages refills packages,
 * finishes ATLAS_READY packages and re-renders the selected one. Edits per package are serialized
 * through marker objects in materialEditing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Asks for completed items and an instruction, queues one MATERIAL_REUSE request through
        /// StartBatch, then reloads the packages. Revisions are captured before the dialog so that
        /// a confirmation arriving after the user moved on is dropped.
        /// </summary>
        private async Task GenerateMaterialReuse(string id, JsonElement package)
        {
            long version = detailRevision;
            long materialVersion = materialRevision;
            var packageId = S(package, "package_id");
            // Only items that are not deleted, are SUCCEEDED and have an asset_id are offered.
            // With none, it throws before any dialog is shown.
            var entries = Entries(package).Where(Completed).ToArray();
            if (entries.Length == 0) throw new InvalidOperationException("请先完成素材提取或上传素材。");

            var prompt = new TextBox
            {
                Name = "GarmentMaterialReusePrompt",
                Watermark = "填写图片要求",
                AcceptsReturn = true,
                MinHeight = 100
            };
            var content = Column(
                Text("选择1至8个已完成素材。生成一张图片合计50分。", color: "#F2F3F5"),
                prompt
            );
            // checks is built in the same order as entries, so the confirm callback maps checkbox
            // i back to entries[i] by index.
            var checks = entries.Select(x => new CheckBox
            {
                Name = "GarmentReuseItem-" + S(x, "item_id"),
                Content = S(x, "name") + " · " + CategoryLabel(S(x, "category")),
                IsChecked = true
            }).ToArray();
            foreach (var check in checks) content.Children.Add(check);
            string[] ids = [];
            string instruction = "";
            // The confirm callback fills ids and instruction. For example, zero or nine ticked
            // items, or a prompt that is blank after Trim, make it throw. If Dialog returns false,
            // nothing is queued.
            if (!await Dialog("使用素材生成图片", content, "GarmentMaterialReuseConfirm", "确认生成 · 50分",
                () =>
                {
                    ids = entries.Where((_, index) => checks[index].IsChecked == true).Select(x => S(x, "item_id")).ToArray();
                    instruction = prompt.Text?.Trim() ?? "";
                    if (ids.Length is < 1 or > 8 || instruction.Length == 0) throw new InvalidOperationException("请选择1至8个完成素材并填写图片要求。");
                    return Task.CompletedTask;
                })) return;
            CheckOwnership(id, version);
            // Even with ownership intact, the request is abandoned if the materials view closed,
            // another package was selected, or materialRevision moved on while the dialog was
            // open.
            if (!materialsActive || materialRevision != materialVersion || selectedPackage != packageId) throw new OperationCanceledException();
            // A fresh Guid is generated for each confirmation. The request carries the ticked item
            // ids, the package id and the trimmed instruction.
            await StartBatch([new PendingRequest(id, "MATERIAL_REUSE", Guid.NewGuid().ToString(), ids, 0, packageId,
                null, "READY", "AUTO", null, "FEMALE", 10, instruction, 1, 1)]);
            CheckOwnership(id, version);
            await LoadPackages(id);
        }

        /// <summary>
        /// Iterates a ToArray snapshot, so a cancellation callback that alters materialOperations
        /// cannot break the loop. The in-flight package read is also cancelled.
        /// </summary>
        private void CancelMaterialOperations()
        {
            foreach (var operation in materialOperations.ToArray()) operation.Cancel();
            materialRead?.Cancel();
        }

        /// <summary>
        /// Codes not listed here are shown as the raw code.
        /// </summary>
        private static string CategoryLabel(string code) => code switch
        {
            "MODEL" => "模特",
            "TOP" => "上装",
            "BOTTOM" => "下装",
            "INNER" => "内搭",
            "SHOES" => "鞋履",
            "BAG" => "包袋",
            "ACCESSORY" => "配饰",
            "DRESS" => "连身服装",
            _ => code
        };

        /// <summary>
        /// Items flagged as deleted are hidden from every view and from every count taken on the
        /// result.
        /// </summary>
        private static JsonElement[] Entries(JsonElement p) =>
            Items(p).Where(x => !Deleted(x)).ToArray();

        /// <summary>
        /// Example: product g1 and package p2 give "garments/" + E("g1") + "/material-packages/" +
        /// E("p2"). PatchMaterial appends an item segment to this route.
        /// </summary>
        private string PackageRoute(string id, JsonElement p) =>
            "garments/" + E(id) + "/material-packages/" + E(S(p, "package_id"));

        private static bool Completed(JsonElement x) => S(x, "state") == "SUCCEEDED" && S(x, "asset_id").Length > 0;

        /// <summary>
        /// Resets the screen before loading: it cancels pending work, clears the selection and
        /// bumps materialRevision, so previews started by an earlier render fail their Live check.
        /// </summary>
        private async Task OpenMaterials(string id)
        {
            CheckOwnership(id);
            CancelMaterialOperations();
            materialsActive = true;
            selectedPackage = null;
            materialRevision++;
            ReleaseGeneratedPhotos(materialsPanel);
            ReleaseGeneratedPhotos(generatedPanel);
            materialList.Children.Clear();
            materialDetail.Children.Clear();
            // Removing the handler before adding it keeps exactly one subscription however many
            // times the screen is opened.
            materialSearch.TextChanged -= MaterialSearchChanged;
            materialSearch.TextChanged += MaterialSearchChanged;
            // The header, search box, list and detail containers are added only on the first
            // opening, while the panel is still empty.
            if (materialsPanel.Children.Count == 0)
            {
                materialsPanel.Children.Add(Row(
                    Action("GarmentMaterialBack", "返回商品资料", ReturnFromMaterials),
                    Action("GarmentMaterialRefresh", "刷新素材", () => LoadPackages(garment))));
                materialsPanel.Children.Add(materialSearch);
                materialsPanel.Children.Add(materialList);
                materialsPanel.Children.Add(materialDetail);
            }
            ShowWorkspaceMaterials();
            status.Text = "正在加载搭配素材…";
            await LoadPackages(id);
        }

        /// <summary>
        /// Bumping detailRevision makes material work that captured the old value fail its later
        /// checks. Clearing materialsActive turns RenderPackageList into a no-op.
        /// </summary>
        private Task ReturnFromMaterials()
        {
            CheckOwnership();
            InvalidateProductNavigation();
            detailRevision++;
            materialsActive = false;
            RenderDetail();
            RestartPendingAttributeRead();
            return Task.CompletedTask;
        }

        private void MaterialSearchChanged(object? sender, TextChangedEventArgs e) => RenderPackageList();

        /// <summary>
        /// Each load first cancels the previous read and any material operations. The new token
        /// source is linked to the window lifetime and published in materialRead so that
        /// CancelMaterialOperations can reach it.
        /// </summary>
        private async Task LoadPackages(string id)
        {
            CheckOwnership(id);
            CancelMaterialOperations();
            materialRevision++;
            long detailVersion = detailRevision;
            long requestVersion = ++materialLoadRevision;
            using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            materialRead = request;
            var ct = request.Token;
            try
            {
            var result = await client.MaterialPackagesAsync(id, ct);
            // Ownership is re-checked against the detail revision captured before the await,
            // before the shared packages list is replaced.
            CheckOwnership(id, detailVersion);
            packages.Clear();
            packages.AddRange(Items(result));
            RenderPackageList();
            status.Text = $"{packages.Count} 套搭配素材";
            // ATLAS_READY packages are finished one at a time from a snapshot, with ownership
            // re-checked around each await so a product switch stops the loop.
            foreach (var recovering in packages.Where(x => S(x, "state") == "ATLAS_READY").ToArray())
            {
                CheckOwnership(id, detailVersion);
                await FinishAtlas(id, recovering);
                CheckOwnership(id, detailVersion);
            }
            CheckOwnership(id, detailVersion);
            // The selected package is re-rendered from the freshly loaded JSON. If it no longer
            // exists, the detail panel is left untouched.
            if (selectedPackage is not null)
            {
                var selected = packages.FirstOrDefault(x => S(x, "package_id") == selectedPackage);
                if (selected.ValueKind == JsonValueKind.Object) await RenderPackage(id, selected);
            }
            }
            finally { if (ReferenceEquals(materialRead, request)) materialRead = null; }
        }

        /// <summary>
        /// Filters by a case-insensitive substring of the package name. A null or empty search text
        /// matches every package.
        /// </summary>
        private void RenderPackageList()
        {
            if (!Active || !materialsActive) return;
            materialList.Children.Clear();
            foreach (var p in packages.Where(x => S(x, "name").Contains(materialSearch.Text ?? "", StringComparison.OrdinalIgnoreCase)))
                materialList.Children.Add(Action("GarmentMaterialOpen-" + S(p, "package_id"), S(p, "name") + " · " + PackageState(p), () => RenderPackage(garment, p)));
            if (materialList.Children.Count == 0) materialList.Children.Add(Text("没有符合条件的素材包。已提取的搭配素材会显示在这里。", 14, "#ADB4C7"));
        }

        /// <summary>
        /// Unknown states are displayed as the raw state code.
        /// </summary>
        private static string PackageState(JsonElement p) => S(p, "state") switch
        {
            "SUCCEEDED" => "已完成",
            "ATLAS_READY" => "白底已生成 · 免费保存中",
            "LOCATION_FAILED" => "定位失败 · 可免费继续",
            "RESULT_UNKNOWN" => "结果待确认 · 请查询",
            "READY" or "DRAFT" => "待提取",
            _ => S(p, "state")
        };

        /// <summary>
        /// Rebuilds the whole detail panel for one package. It bumps materialRevision and passes
        /// both revisions to each preview, so thumbnails still loading from a previous render are
        /// discarded.
        /// </summary>
        private async Task RenderPackage(string id, JsonElement p)
        {
            CheckOwnership(id);
            CancelMaterialOperations();
            selectedPackage = S(p, "package_id");
            long materialVersion = ++materialRevision;
            long detailVersion = detailRevision;
            ReleaseGeneratedPhotos(materialDetail);
            materialDetail.Children.Clear();
            var entries = Entries(p);
            materialDetail.Children.Add(Text(S(p, "name"), 24));
            // The package counts as favorited when favorite reads "true" or "True". The button
            // sends the opposite value through PatchMaterial.
            materialDetail.Children.Add(Row(
                Action("GarmentPackageRename", "修改名称", () => EditMaterial(id, p, null, false)),
                Action("GarmentPackageFavorite", S(p, "favorite") == "true" || S(p, "favorite") == "True" ? "取消收藏" : "收藏素材包", () => PatchMaterial(id, p, null, new { favorite = !(S(p, "favorite") == "true" || S(p, "favorite") == "True") })),
                MaterialImageInput("GarmentMaterialAdd", "添加素材", id, p, null),
                MaterialDownloadInput("GarmentDownloadAll", "下载全部原图", id, p, null)));
            var handoffModel = entries.FirstOrDefault(x => S(x, "category") == "MODEL" && Completed(x));
            var modelButton = Action("GarmentHandoffPhoto", "生成模特照 · 带入素材", () => Handoff(id, p, false));
            // The photo handoff needs a completed MODEL item, at least one non-MODEL item and
            // every item completed. The video handoff only needs the completed model. Example:
            // model SUCCEEDED and top FAILED enable video but not photo.
            modelButton.IsEnabled = handoffModel.ValueKind == JsonValueKind.Object
                && entries.Any(x => S(x, "category") != "MODEL")
                && entries.All(Completed);
            var handoffVideo = Action("GarmentHandoffVideo", "生成视频 · 带入模特", () => Handoff(id, p, true));
            handoffVideo.IsEnabled = handoffModel.ValueKind == JsonValueKind.Object;
            materialDetail.Children.Add(Row(modelButton, handoffVideo));
            materialDetail.Children.Add(Action("GarmentMaterialReuse", "使用已完成素材生成图片 · 50分",
                () => GenerateMaterialReuse(id, p)));
            // Extraction is offered for READY or DRAFT packages, and for FAILED packages that
            // still have items.
            if (S(p, "state") is "READY" or "DRAFT" || (S(p, "state") == "FAILED" && entries.Length > 0))
                materialDetail.Children.Add(Action("GarmentMaterialExtract", "选择可见素材并提取整套 · 50分", () => SelectMaterialExtraction(id, p)));
            if (S(p, "state") == "RESULT_UNKNOWN")
                materialDetail.Children.Add(Column(
                    Text("提取结果尚未确认，请查询现有任务。", 14, "#F0A894"),
                    Action("GarmentMaterialQuery", "查询已有结果", () => QueryExistingMaterial(id, p))));
            else if (S(p, "state") == "LOCATION_FAILED")
                materialDetail.Children.Add(Action("GarmentMaterialLocate", "继续定位 · 免费", () => ResumeLocation(id, p)));
            else if (S(p, "state") is "RECOGNIZING" or "FAILED" && entries.Length == 0)
                materialDetail.Children.Add(Action("GarmentMaterialRecognize", "重试素材识别 · 免费", async () =>
                {
                    // Retrying recognition needs the source board. After PrepareMaterialsAsync it
                    // reloads, provided the product and detail revision are unchanged.
                    var boardId = S(p, "board_id");
                    if (boardId.Length == 0) throw new InvalidOperationException("缺少已有搭配信息，请刷新。");
                    await client.PrepareMaterialsAsync(id, boardId, lifetime.Token);
                    CheckOwnership(id, detailVersion);
                    await LoadPackages(id);
                }));
            // atlasErrors is keyed by the package's atlas asset id. When an entry exists, the
            // message and a retry through FinishAtlas are shown.
            if (atlasErrors.TryGetValue(S(p, "atlas_asset_id"), out var atlasError))
            {
                materialDetail.Children.Add(Text("保存失败，可免费重试：" + atlasError, 14, "#F0A894"));
                materialDetail.Children.Add(Action("GarmentMaterialSaveAtlas", "重试裁剪保存 · 免费", () => FinishAtlas(id, p)));
            }
            var previews = Column();
            materialDetail.Children.Add(previews);
            // Previews are laid out in this order: source board, completed model, full atlas. Each
            // appears only if its id is present.
            var board = S(p, "board_id");
            if (board.Length > 0)
                AddMaterialPreview(id, board, "来源搭配原图", previews, detailVersion, materialVersion);
            if (handoffModel.ValueKind == JsonValueKind.Object)
                AddMaterialPreview(id, S(handoffModel, "asset_id"), "白底模特原图", previews, detailVersion, materialVersion);
            if (S(p, "atlas_asset_id").Length > 0)
                AddMaterialPreview(id, S(p, "atlas_asset_id"), "整套白底图", previews, detailVersion, materialVersion);
            foreach (var item in entries)
            {
                var asset = S(item, "asset_id");
                var actions = Row(
                    Action("GarmentMaterialEdit-" + S(item, "item_id"), "修改名称 / 分类", () => EditMaterial(id, p, item, false)),
                    MaterialImageInput("GarmentMaterialReplace-" + S(item, "item_id"), "替换照片", id, p, item),
                    Action("GarmentMaterialDelete-" + S(item, "item_id"), "删除素材", () => DeleteMaterial(id, p, item)));
                var cardContent = Column(
                    Text(S(item, "name"), 18),
                    Text(CategoryLabel(S(item, "category")) + " · " + S(item, "state"), 12, "#ADB4C7"),
                    actions);
                // While the package's atlas is being saved, the item actions are disabled.
                // EditMaterial enforces the same rule for edits.
                actions.IsEnabled = !atlasSaving.Contains(S(p, "atlas_asset_id"));
                if (Completed(item))
                {
                    cardContent.Children.Add(MaterialDownloadInput("GarmentMaterialDownload-" + S(item, "item_id"), "下载原图", id, p, S(item, "item_id")));
                    AddMaterialPreview(id, asset, "素材原图", cardContent, detailVersion, materialVersion);
                }
                materialDetail.Children.Add(Card(cardContent));
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Adds a placeholder box that is replaced by the thumbnail once loaded. A double-tap opens
        /// the original, and any error it throws is shown in the status line. The load runs
        /// unawaited and its result is kept only while the materials view is active.
        /// </summary>
        private void AddMaterialPreview(string id, string asset, string label, StackPanel target, long detailVersion, long materialVersion)
        {
            var photo = new ContentControl
            {
                Name = "GarmentMaterialPreview-" + asset + "-" + label,
                Width = 260,
                Height = 240,
                Content = Text("正在载入" + label + "…", 12, "#ADB4C7")
            };
            photo.DoubleTapped += (_, e) =>
            {
                try { OpenVisualPreview(asset, label); e.Handled = true; }
                catch (Exception error) { status.Text = error.Message; }
            };
            ToolTip.SetTip(photo, "双击查看原图");
            target.Children.Add(Column(Text(label, 14), photo));
            _ = OpenGeneratedPreviewAsync(id, asset, photo, detailVersion, materialVersion, () => materialsActive);
        }

        // Opens the original of a material asset in the preview window.
        private void OpenVisualPreview(string asset, string label)
        {
            // Returns silently when no product is open. The asset must still be among the
            // product's records, otherwise the user is asked to refresh.
            if (garment is not { } id) return;
            var record = records.FirstOrDefault(r => Id(r) == asset);
            if (record.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("素材已不在当前商品中，请刷新后重试。");
            // The original is loaded lazily by the preview entry. The predicate keeps the preview
            // tied to the same product while the view is active.
            _ = owner.ShowImagePreviewAsync([new ImagePreviewEntry(label, ct => Original(id, record, ct))], 0, () => Active && garment == id);
        }

        // Loads the asset's thumbnail into the preview box; the result is dropped once the
        // product, its revision, the materials view or the caller's predicate has moved on.
        private async Task OpenGeneratedPreviewAsync(string id, string asset, ContentControl photo, long detailVersion, long materialVersion, Func<bool> current)
        {
            bool Live() => Active && garment == id && detailRevision == detailVersion && materialRevision == materialVersion && current();
            try
            {
                // The cache lookup receives the record's sha256 and a download delegate. Both run
                // under the window lifetime token rather than the material revision.
                var path = await GarmentThumbnailCache.GetAsync(Path.Combine(cache, "browsing-thumbnails"), id, asset,
                    S(P(records.FirstOrDefault(r => Id(r) == asset)), "sha256"), token => client.DownloadThumbnailAsync(id, asset, token), lifetime.Token);
                // A null path leaves the loading placeholder in place.
                if (!Live() || path is null) return;
                photo.Content = new Image { Source = new Bitmap(path), Stretch = Stretch.Uniform };
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (Live()) photo.Content = Text("预览暂不可用：" + error.Message, 12, "#F1706F"); }
        }

        /// <summary>
        /// Patches the package itself when item is null, otherwise the item route. It then reloads
        /// only if the product and detail revision are unchanged.
        /// </summary>
        private async Task PatchMaterial(string id, JsonElement p, JsonElement? item, object payload)
        {
            long version = detailRevision;
            await client.SendAsync(HttpMethod.Patch, PackageRoute(id, p) + (item is { } value ? "/items/" + E(S(value, "item_id")) : ""), JsonContent.Create(payload), lifetime.Token);
            CheckOwnership(id, version);
            await LoadPackages(id);
        }

        /// <summary>
        /// A click opens the editor in replace mode without a file. A file supplied through
        /// FileInput passes its first path instead.
        /// </summary>
        private Button MaterialImageInput(string name, string label, string id, JsonElement package, JsonElement? item)
        {
            var button = Action(name, label, () => EditMaterial(id, package, item, true));
            FileInput(button, FileInputKind.Image, paths => EditMaterial(id, package, item, true, paths[0]), true);
            return button;
        }

        /// <summary>
        /// Edits are refused while the atlas is saving. Only one editor per package runs at a time:
        /// a second call while the first still holds the package id returns without doing anything.
        /// </summary>
        private async Task EditMaterial(string id, JsonElement p, JsonElement? item, bool replace, string? suppliedPath = null)
        {
            if (atlasSaving.Contains(S(p, "atlas_asset_id")))
                throw new InvalidOperationException("白底素材正在保存，完成后可修改或替换。");
            var packageId = S(p, "package_id");
            var marker = new object();
            if (!materialEditing.TryAdd(packageId, marker)) return;
            try { await EditMaterialCore(id, p, item, replace, marker, suppliedPath); }
            finally { ReleaseMaterialEditor(packageId, marker); }
        }

        /// <summary>
        /// The entry is removed only if it still holds this call's marker, so the release never
        /// frees a slot claimed by another call.
        /// </summary>
        private void ReleaseMaterialEditor(string package, object marker)
        {
            if (materialEditing.TryGetValue(package, out var current) && current == marker)
                materialEditing.Remove(package);
        }
    }
}
