/*
 * Drives the garment library view's two modes: the team product list and a single product's detail
 * workspace. Refresh fills the product and group lists, first from cached snapshots and then from
 * paged server reads, and Filter turns them into cards in the gallery. OpenProduct leaves the list
 * for one product's detail view. The revision, detailRevision and filterRevision counters and the
 * reads and thumbnails token sources let async work started for an earlier view stop once the user
 * moves on. Bitmaps created here are tracked in thumbnailsOwned so ReleasePhotos can dispose them
 * before views are rebuilt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Reloads whatever is on screen: the open product's detail when garment is set, otherwise
        /// the library list.
        /// </summary>
        private async Task RefreshCurrent()
        {
            if (garment is not null) await OpenProduct(product, garment);
            else await Refresh();
        }
        private async Task Refresh()
        {
            supplierOwnsStatus = false;
            CheckOwnership();
            CloseGenerationDrawer();
            CloseModelPhotoTools();
            InvalidateProductNavigation();
            CancelMaterialOperations();
            // The old read source is cancelled before disposal so pending list reads stop. The new
            // source is linked to lifetime, so closing the view also cancels this refresh.
            reads.Cancel(); reads.Dispose(); reads = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // version stays fixed for this call while any later Refresh or OpenProduct increments
            // revision, so each check of version != revision after an await drops results that are
            // now stale.
            var ct = reads.Token; long version = ++revision;
            // Setting garment to null puts the view back in list mode, which Filter requires. The
            // detailRevision bump invalidates detail loads still in flight.
            CloseStyleChoiceMenus(); garment = null; detailRevision++; ClearBasicAttributes(); ResetSourceLibrary(); ClearThumbnails(); records.Clear(); body.Content = libraryScroll; UpdatePageHeader(false);
            create.IsEnabled = !string.IsNullOrWhiteSpace(Settings.CloudAccountToken);
            // Without a cloud token the view shows a sign-in prompt and returns before any network
            // read.
            if (!create.IsEnabled) { body.Content = Column(Text("请先登录，再使用团队商品库。", 18, "#F2F3F5"), Action("GarmentSignIn", "登录", owner.Login)); status.Text = "登录后可查看团队共享的商品。"; return; }
            status.Text = "正在同步商品…";
            try
            {
                // Both cached lists are read concurrently. A null snapshot means nothing was
                // cached, and the current list is kept.
                var reads2 = new[]{client.ReadCachedListAsync("garments", ct), client.ReadCachedListAsync("garment-groups", ct)};
                var snapshots = await Task.WhenAll(reads2);
                CheckOwnership();
                if (version != revision) return;
                // Cached products are shown at once while the server sync continues.
                if (snapshots[0] is not null) { products.Clear(); products.AddRange(snapshots[0]!.Items); if (!supplierOwnsStatus) status.Text = "正在显示本地商品资料 · 同步中"; }
                if (snapshots[1] is not null) { groups.Clear(); groups.AddRange(snapshots[1]!.Items); }
                RenderGroups(); Filter();
                // The group read is started but not awaited yet, so it runs alongside the paged
                // garment read.
                var groupRead = client.ListPagesAsync("garment-groups", 30, null, ct);
                // Each page callback is posted to the UI thread and replaces products with the
                // page it receives. It is ignored once the view is inactive, the read is cancelled
                // or a newer revision exists.
                var loaded = await client.ListPagesAsync("garments", 30, page => Dispatcher.UIThread.Post(() =>
                {
                    if (!Active || ct.IsCancellationRequested || version != revision) return;
                    products.Clear(); products.AddRange(page); Filter();
                }), ct);
                var freshGroups = await groupRead;
                CheckOwnership();
                if (version != revision) return;
                // The finished reads replace both lists, overwriting the cached snapshot and any
                // page shown so far.
                products.Clear(); products.AddRange(loaded); groups.Clear(); groups.AddRange(freshGroups);
                RenderGroups(); Filter();
                if (!supplierOwnsStatus) status.Text = $"{products.Count} 件团队商品";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // On failure the cached or partially loaded list stays and is filtered again. The
                // status text says whether local products are still being shown.
                if (!Active || version != revision) return; Filter();
                if (!supplierOwnsStatus) status.Text = products.Count > 0 ? $"正在显示本地商品。{exception.Message} 请点刷新重试。" : $"商品加载失败。{exception.Message} 请点刷新重试。";
            }
        }
        /// <summary>
        /// Rebuilds the group picker with a leading all-groups item whose Tag is empty. It restores
        /// the previous selection by group_id, or falls back to that first item if the group no
        /// longer exists. renderingGroups is true only while items and selection are being
        /// replaced.
        /// </summary>
        private void RenderGroups()
        {
            string selected = (((group.SelectedItem as ComboBoxItem)?.Tag) as string) ?? "";
            renderingGroups = true; group.ItemsSource = new[]{new ComboBoxItem{Content="全部分组",Tag=""}}.Concat(groups.Select(x => new ComboBoxItem{Content=S(x,"name"),Tag=S(x,"group_id")})).ToArray();
            group.SelectedItem = group.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string?)x.Tag == selected) ?? group.Items[0];
            renderingGroups = false;
        }
        private void ClearThumbnails()
        {
            // The filterRevision bump and the fresh token stop thumbnail loads for the old cards.
            // Clearing productCards makes the next Filter build every card again.
            filterRevision++; thumbnails.Cancel(); thumbnails.Dispose(); thumbnails = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); ReleasePhotos(); gallery.Children.Clear(); productCards.Clear();
        }
        private void ReleasePhotos()
        {
            // Owned bitmaps are first detached from every Image under body and then disposed, so
            // no displayed image is left holding a disposed bitmap.
            CancelModelPhotoPreviewReads();
            foreach (var image in body.GetVisualDescendants().OfType<Image>())
                if (image.Source is Bitmap owned && thumbnailsOwned.Contains(owned)) image.Source = null;
            foreach (var bitmap in thumbnailsOwned) bitmap.Dispose(); thumbnailsOwned.Clear();
        }
        private void Filter()
        {
            // Runs only in list mode; while a product is open it does nothing.
            if (!Active || garment is not null) return;
            var query = search.Text?.Trim() ?? "";
            string groupId = (((group.SelectedItem as ComboBoxItem)?.Tag) as string) ?? "";
            // Renaming or trashing needs a specific group, so both are disabled when the
            // all-groups item (empty tag) is selected.
            renameGroup.IsEnabled = groupId.Length > 0;
            if (groupStyleTrashButton is not null) groupStyleTrashButton.IsEnabled = groupId.Length > 0;
            var filtered = products.Where(x =>
            {
                // The English words archived and published are part of the searchable text, so
                // typing either matches by state.
                string text = $"{S(x,"name")} {S(x,"category")} {ScopeLabel(Scope(x))} {(Archived(x) ? "archived" : "published")} {Tags(x)}";
                // State index 1 lists archived products and any other index lists non-archived
                // ones. An empty query or empty group id skips that test.
                return Archived(x) == (state.SelectedIndex == 1) && (query.Length == 0 || text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) && (groupId.Length == 0 || S(x,"group_id") == groupId);
            });
            // updated_at is compared as a string. Sort index 1 shows oldest first; any other index
            // shows newest first.
            filtered = sort.SelectedIndex == 1 ? filtered.OrderBy(x => S(x,"updated_at")) : filtered.OrderByDescending(x => S(x,"updated_at"));
            var matches = filtered.ToArray();
            // For example, 45 matches with displayLimit 30 show 30 cards and make the more button
            // visible.
            more.IsVisible = matches.Length > displayLimit;
            if (!supplierOwnsStatus) status.Text = $"筛选结果 {matches.Length} 件 · 当前显示 {Math.Min(displayLimit, matches.Length)} 件";
            var cards = new List<Control>();
            foreach (var item in matches.Take(displayLimit))
            {
                string id=S(item,"garment_id"), raw=item.GetRawText();
                // A cached card is reused only when the product's raw JSON is unchanged, so any
                // edit to the record rebuilds its card.
                if (!productCards.TryGetValue(id, out var cached) || cached.Item1 != raw)
                {
                    var image = new Image { Name="GarmentProductCover-"+id, Width=200, Height=180, Stretch=Stretch.Uniform };
                    // The cover comes from the on-disk thumbnail cache, keyed by id and
                    // updated_at, and is downloaded on a miss. The last delegate is true only
                    // while the view is active and in list mode.
                    AttachBrowsingImage(image, async ct => await GarmentThumbnailCache.GetAsync(Path.Combine(cache, "browsing-thumbnails"), id, "cover", S(item, "updated_at"), token => client.DownloadThumbnailAsync(id, null, token), ct) ?? "", () => Active && garment is null);
                    // The product is looked up by id at click time, so the latest element in
                    // products is opened. If the product is gone, the id alone is passed.
                    var cover = Action("GarmentProductImageOpen-"+id, "", () => OpenProduct(products.FirstOrDefault(x => S(x,"garment_id") == id), id));
                    cover.Content = image;cover.Padding=new Thickness();cover.Margin=new Thickness();
                    AutomationProperties.SetName(cover,"打开商品："+S(item,"name"));
                    ToolTip.SetTip(cover,"点击图片进入商品");
                    var name=Text(S(item,"name"),15,"#F2F3F5");name.MaxLines=1;name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;ToolTip.SetTip(name,S(item,"name"));
                    var meta=Text(ScopeLabel(Scope(item))+(S(item,"asset_count").Length>0?" · 资料 "+S(item,"asset_count")+" 项":"")+(Archived(item)?" · 已归档":" · 可生成"),11,Archived(item)?"#D6A5A5":"#AEB7C9");ToolTip.SetTip(meta,"商品 ID："+id);
                    var column=Column(cover,name,meta);column.Spacing=8;
                    var card=Card(column);card.Width=240;card.Margin=new Thickness(0,0,12,12);
                    cached=(raw,card);
                    productCards[id]=cached;
                }
                cards.Add(cached.Item2);
            }
            if (matches.Length == 0)
            {
                // The empty-state title tells an empty library apart from filters that exclude
                // every product.
                string title=products.Count==0 ? "建立你的商品内容库" : "没有符合筛选的商品";
                cards.Add(Card(Column(Text(title,20,"#F2F3F5"),Text("添加商品，或调整搜索、分组与商品状态。",13,"#ADB4C7"))));
            }
            ReconcileBrowsingChildren(gallery, cards);
            // Cards for products no longer shown are pruned, so productCards holds only the
            // displayed ids.
            var retained=matches.Take(displayLimit).Select(x=>S(x,"garment_id")).ToHashSet();
            foreach (var stale in productCards.Keys.Where(x=>!retained.Contains(x)).ToArray()) productCards.Remove(stale);
        }
        private async Task OpenProduct(JsonElement selected, string? requestedId = null)
        {
            // An explicit requestedId takes precedence over the id inside the JSON element.
            string id = requestedId ?? S(selected, "garment_id");
            CheckOwnership(); CancelModelManagement();
            InvalidateProductNavigation(); navigationGroupId = S(selected, "group_id");
            // Incrementing revision and cancelling reads makes any running list refresh drop its
            // results.
            revision++; reads.Cancel(); supplierOwnsStatus = false; CloseStyleChoiceMenus(); CancelMaterialOperations(); ClearBasicAttributes(); ResetLibraryStyleSelection();
            // Source library, styling model and expanded details are reset only when switching to
            // a different product; reopening the same one keeps them.
            if (garment != id) { ResetSourceLibrary();ResetStylingModel();expandedStyleDetails.Clear(); } garment = id; materialsActive=false; long version = ++detailRevision;
            ClearThumbnails();status.Text="正在读取商品资料…";
            // After each await, CheckOwnership receives id and version so work for a product
            // opened later can be rejected.
            var latest = await client.GetAsync(id, lifetime.Token);CheckOwnership(id,version);
            // Deleted records are requested as well.
            var freshRecords = await client.ListAsync("garments/" + E(id) + "/records?include_deleted=true", lifetime.Token);
            CheckOwnership(id,version);
            // product and records are replaced only after both reads succeed.
            product = latest; records.Clear(); records.AddRange(freshRecords);
            ConfirmArchivedRequests(id);
            await LoadGroupActivity(id,version);CheckOwnership(id,version);
            ResetCatalog();RenderDetail();status.Text="ID " + id + " · " + S(product,"name");await LoadBasicAttributes(id,version);
        }
        private void RenderDetail()
        {
            // Bitmaps are released and workspace controls detached before the detail panel is
            // cleared and shown again.
            CancelMaterialOperations(); materialsActive=false; materialRevision++;ReleasePhotos();DetachWorkspaceControls();detail.Children.Clear();body.Content=detail;
            string id=garment!; bool archived=Archived(product);
            UpdatePageHeader(true);
            var source=SourceLibraryPanel(id,archived);
            // Archived products get neither a catalog nor a generation panel.
            ComposeWorkspace(source,archived?null:CatalogPanel(),archived?null:GenerationPanel(),id);
            RenderGeneratedGallery();
            RecoverGeneration(false);
        }
        /// <summary>
        /// Unknown role codes are returned unchanged.
        /// </summary>
        private static string RoleLabel(string code) => code switch{"PRODUCT_SOURCE"=>"商品原图","WEAR_REFERENCE"=>"穿版参考","DETAIL"=>"商品细节","SIZE_CHART"=>"尺码表","COMPOSITION_LABEL"=>"成分标签","MATERIAL_INFO"=>"面料资料",_=>code};
        /// <summary>
        /// A wear reference with a parent is a derived image, not an original source, so Sources
        /// leaves it out.
        /// </summary>
        // The product's tags as one search string; a product without a tags array adds nothing.
        private static string Tags(JsonElement x) =>
            x.ValueKind == JsonValueKind.Object && x.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array
                ? string.Join(" ", tags.EnumerateArray().Select(tag => tag.ToString())) : "";
        private static bool Prepared(JsonElement x)=>S(x,"kind")=="ASSET"&&S(P(x),"asset_type")=="WEAR_REFERENCE"&&S(x,"parent_id").Length>0;
        /// <summary>
        /// Keeps non-deleted original assets whose asset_type is in SourceRoles.
        /// </summary>
        private static JsonElement[] Sources(IEnumerable<JsonElement> list) => list.Where(x=>S(x,"kind")=="ASSET"&&!Deleted(x)&&!Prepared(x)&&SourceRoles.Contains(S(P(x),"asset_type"))).ToArray();
        /// <summary>
        /// Primary materials sort first. For another product, source_view is read straight from the
        /// payload instead of through SourceView.
        /// </summary>
        private JsonElement[] References(IEnumerable<JsonElement> list, bool currentProduct = true) => list.Where(x=>OriginalSource(x)&&GarmentMaterialPresentation.IsGenerationReference(S(P(x),"asset_type"),S(P(x),"reference_role"),S(P(x),"source_material_type"),
            currentProduct?SourceView(x):S(P(x),"source_view"),S(P(x),"source_duplicate_of"))).OrderBy(x=>PrimaryMaterial(x,currentProduct)?0:1).ToArray();
        private async Task<string> OriginalById(string id,string asset,CancellationToken ct)
        {
            // The record list is read again without deleted records. A missing asset leaves a
            // default element whose kind is not Object, which triggers the exception.
            var fresh=await client.ListAsync("garments/" + E(id)+ "/records",ct);
            CheckOwnership();
            var item=fresh.FirstOrDefault(x=>Id(x)==asset);
            if(item.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("找不到素材原图，请刷新商品后重试。");
            return await Original(id,item,ct);
        }
        private async Task DetailPhoto(string id, JsonElement r, ContentControl target, long version)
        {
            try
            {
                // If the target has left the visual tree by the time the file is ready, nothing is
                // drawn.
                string path = await Original(id, r, lifetime.Token);CheckOwnership(id, version);if (target.GetVisualRoot() is null) return;
                using var stream = File.OpenRead(path);
                // The image is decoded to 400 pixels wide, and the bitmap is added to
                // thumbnailsOwned so ReleasePhotos disposes it later.
                var bitmap = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality); thumbnailsOwned.Add(bitmap); target.Content = new Image { Source = bitmap, Height = 190, Stretch = Stretch.Uniform };
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (Active && garment == id && detailRevision == version && target.GetVisualRoot() is not null) target.Content = Text(exception.Message + " 点击原图重试", 12, "#F0A894"); }
        }
    }
}
