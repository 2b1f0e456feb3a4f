/*
 * Opens two modal pickers that list garment products from a cloud portal, download the chosen
 * product images into a local cache, and hand the cached file paths to the composer or to the OOTD
 * inputs. The first picker resolves each selected product into image groups and snapshots the
 * composer's capacity and state. It downloads originals one by one with progress and applies them
 * on the UI thread only if a staleness check still passes. The shared catalogPreparation field
 * marks a run in progress and is released in finally. The second picker pages through products
 * thirty at a time, lists asset records for the chosen product, and routes the downloaded paths to
 * an OOTD slot chosen by the selected type and input mode.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Requires a finished initial settings load, a ticket with both token and base URL, and no
    /// other catalog preparation in progress. It then shows a product list, resolves the selected
    /// products for the target, downloads each original, and applies the result to the composer.
    /// </summary>
    private async Task ShowGarmentCatalogPickerAsync(Control originalForm,CatalogPickerTarget target)
    {
        if(!configurationGate.HasCompletedInitialLoad)throw new InvalidOperationException("本机设置家仍在准备，请稍候。");
        var tenant=Settings.GarmentPortalTenantId;
        var serverTicket=await EnsureGarmentTicketAsync(tenant);
        if(serverTicket is null||string.IsNullOrWhiteSpace(serverTicket.GarmentToken))throw new InvalidOperationException("请先连接服务器并完成登录。");
        var ticket=serverTicket;
        if(string.IsNullOrWhiteSpace(ticket.GarmentBaseUrl))throw new InvalidOperationException("请先连接服务器并完成登录。");
        // A non-null catalogPreparation belongs to another run; a second run would overwrite that
        // shared field and the finally block would release ownership twice.
        if(catalogPreparation!=null)throw new InvalidOperationException("商品图片正在准备，请稍候。");
        // A named local function, so the same delegate can be subscribed at the start of
        // preparation and removed in finally; detaching the original form cancels the run.
        void FormDetached(object? sender,VisualTreeAttachmentEventArgs args)=>CancelCreationCatalog();
        // Image-source targets always produce a single-unit snapshot, whatever the number of
        // resolved groups.
        var isImageSource=target is CatalogPickerTarget.VideoSources or CatalogPickerTarget.PhotoSources;
        var dialog=new Window{Title="选择成品资料",Width=880,Height=680,CanResize=false,Background=Color("#18191B"),TransparencyLevelHint=[WindowTransparencyLevel.Mica,WindowTransparencyLevel.AcrylicBlur,WindowTransparencyLevel.None]};
        var productList=new ListBox{Height=470,Background=Color("#0B0B0C"),BorderThickness=new Thickness(1),BorderBrush=Color("#202124")};
        var products=new List<JsonElement>();
        var search=ReadinessCapsule(Settings.CatalogProductSearchText,13);
        search.TextChanged+=(_,_)=>RenderProducts();
        var loadedRecords=new List<GarmentProductState.PortalRecord>();
        // Null when the current application is not App or has no service provider;
        // LoadStateProductsAsync then reports failure instead of throwing.
        var statePortal=(Application.Current as App)?.Services?.GetRequiredService<GarmentProductState.GarmentProductPortal>();
        // Replaces products with the first 24 records at offset 0 and re-renders. It returns false
        // for a missing portal or a 401/403 response; an empty result throws rather than returning
        // false.
        async Task<bool> LoadStateProductsAsync(CancellationToken token)
        {
            if(statePortal is null)return false;
            try
            {
                // The token is passed as a lambda, so each request reads ticket.GarmentToken at
                // call time.
                var page=await statePortal.ListProductsAsync(ticket.GarmentBaseUrl,()=>ticket.GarmentToken,tenant,null,24,0,token);
                // Each record's State is serialized to a JsonElement, so rendering, filtering and
                // selection all read the same JSON shape used by CatalogProductSelection.
                loadedRecords=page.Items.ToList();products.Clear();products.AddRange(loadedRecords.Select(item=>JsonSerializer.SerializeToElement(item.State)));
                if(products.Count==0)throw new InvalidOperationException("资料库暂无可用商品。");
                RenderProducts();return true;
            }
            catch(HttpRequestException exception)when(exception.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden){return false;}
        }
        // Filters by a case-insensitive name match; a null search text becomes "", which every
        // name contains, so all products show. The JsonElement is kept in Tag and read back after
        // the dialog closes.
        void RenderProducts(){productList.Items.Clear();foreach(var product in products.Where(product=>CatalogProductSelection.Text(product,"name").Contains(search.Text??"",StringComparison.OrdinalIgnoreCase))){var item=new ListBoxItem{Content=Text(CatalogProductSelection.Text(product,"name"),13,"#F2F3F5"),Tag=product};productList.Items.Add(item);}}
        // The pager's loader reuses LoadStateProductsAsync and returns an empty candidate array
        // when loading fails.
        var listedOk=await ShowReadinessPageAsync(dialog,"选择成品资料","商品资料","载入选中资料",false,[new("商品资料",ReadinessPanel(new Grid{RowDefinitions=new("Auto,*,Auto"),Children={search,new Grid{[Grid.RowProperty]=1,Children={productList}},await ReadinessHybridPager(null,async token=>{if(!await LoadStateProductsAsync(token))return(-1,[]);return(-1,loadedRecords.Select(item=>new ReadinessPager.Candidate(JsonSerializer.SerializeToElement(item.State),"")).ToArray());})}}))]);
        if(!listedOk)return;
        // Selections are read from Tag; items whose Tag is not a JsonElement are dropped by
        // OfType.
        var selectedProducts=productList.SelectedItems.OfType<ListBoxItem>().Select(item=>item.Tag).OfType<JsonElement>().ToArray();
        if(selectedProducts.Length==0)throw new InvalidOperationException("请至少选择一个商品 SKU。");
        productList.SelectedItem=null;
        {
            var c=vm.Composer;
            var preparation=new CancellationTokenSource();
            // Any later increment of creationOperationGeneration by another operation makes
            // IsCurrent false for this run.
            var generation=Interlocked.Increment(ref creationOperationGeneration);
            var sessionEpoch=Interlocked.Read(ref photoBatchSessionEpoch);
            var session=PhotoBatchSession();
            var kind=c.TaskKind;
            var photoMode=c.PhotoCaptureModeIndex;
            var videoMode=c.VideoPresentationIndex;
            var originalsPending=false;
            // True only while this run still owns catalogPreparation and has not been cancelled.
            // The batch window must be open and the original form still attached. The generation,
            // session epoch and session must be unchanged, the task kind and both mode indexes
            // must equal their snapshots, and composer input must not be locked.
            bool IsCurrent()=>ReferenceEquals(catalogPreparation,preparation)&&!preparation.IsCancellationRequested&&!photoBatchWindowClosed&&originalForm.GetVisualRoot() is not null&&generation==Interlocked.Read(ref creationOperationGeneration)&&sessionEpoch==Interlocked.Read(ref photoBatchSessionEpoch)&&session==PhotoBatchSession()&&kind==c.TaskKind&&photoMode==c.PhotoCaptureModeIndex&&videoMode==c.VideoPresentationIndex&&!c.IsComposerInputLocked;
            void ThrowIfStale()
            {
                // The exception carries this run's token; the outer catch tells this stale exit
                // apart from a timeout by checking the token and IsCurrent.
                if(!IsCurrent())throw new OperationCanceledException(preparation.Token);
            }
            void ComposerChanged(object? sender,PropertyChangedEventArgs args)
            {
                // Switching task kind or either mode during preparation cancels the run, because
                // the resolved images were chosen for the old mode.
                if(kind!=c.TaskKind||photoMode!=c.PhotoCaptureModeIndex||videoMode!=c.VideoPresentationIndex)CancelCreationCatalog();
            }
            // Remaining slots for the target. For photography references, 5 existing style images
            // and no photo style reference give 20-5=15. For video sources, the result is clamped
            // at zero, so a capacity of 10 with 12 images already loaded gives 0.
            int Capacity()=>target switch
            {
                CatalogPickerTarget.PhotographyReferences=>20-(c.HasPhotoStyleReference?0:c.StyleReferenceImages.Count),
                CatalogPickerTarget.VideoSources=>Math.Max(0,c.CatalogReferenceCapacity-c.AllImagePaths.Count),
                CatalogPickerTarget.PhotoSources=>c.CatalogReferenceCapacity,
                _=>c.CatalogReferenceCapacity
            };
            // Posted to the UI thread because it writes a view-model property. The
            // originalsPending check means a post that arrives after the download loop ends, or
            // after the run goes stale, changes nothing.
            void Progress(int done,int total)=>Dispatcher.UIThread.Post(()=>
            {
                if(originalsPending&&IsCurrent())vm.StatusBar=$"正在准备商品图片 {done}/{total}…";
            });
            async Task<string> ValidateReadableAsync(string path,CancellationToken ct)
            {
                ThrowIfStale();
                var preview=await ImagePreviewFactory.LoadAsync(path,176,ct);
                if(preview.IsHardFailure)throw new InvalidOperationException(preview.Message??"商品原图不可读取。");
                return path;
            }
            // Claims ownership before subscribing handlers; finally undoes each step and releases
            // ownership only if it is still this run's.
            catalogPreparation=preparation;
            c.PreparingCatalog=true;
            c.PropertyChanged+=ComposerChanged;
            originalForm.DetachedFromVisualTree+=FormDetached;
            try
            {
                var warnings=new List<string>();
                var groups=new Dictionary<string,CatalogProductSelection.GroupResult>();
                // A product that fails to resolve is skipped with a warning; cancellation and 401
                // are rethrown so they end the whole run.
                foreach(var product in selectedProducts)
                {
                    try
                    {
                        preparation.Token.ThrowIfCancellationRequested();
                        // Only the three workflow targets map to their own resolver target; every
                        // other picker target, including the video and photo ones, resolves as
                        // photography references.
                        var group=await CatalogProductSelection.ResolveAsync(target==CatalogPickerTarget.WorkflowStartFrames?CatalogProductSelection.Target.WorkflowStartFrames:target==CatalogPickerTarget.WorkflowEndFrames?CatalogProductSelection.Target.WorkflowEndFrames:target==CatalogPickerTarget.WorkflowAssets?CatalogProductSelection.Target.WorkflowAssets:CatalogProductSelection.Target.PhotographyReferences,product,preparation.Token);
                        // Groups are de-duplicated by Identity, and warnings are kept only from
                        // the first group with a given identity.
                        if(groups.TryAdd(group.Identity,group))warnings.AddRange(group.Warnings);
                    }
                    catch(OperationCanceledException){throw;}
                    catch(HttpRequestException error)when(error.StatusCode==System.Net.HttpStatusCode.Unauthorized){throw;}
                    catch(Exception error){warnings.Add($"{CatalogProductSelection.Text(product,"name")} 已跳过：{error.Message}");}
                }
                // Re-checks staleness after the awaits above, before any snapshot of composer
                // state is taken.
                ThrowIfStale();
                var resolved=groups.Values.ToArray();
                if(resolved.Length==0)throw new InvalidOperationException("所选 SKU 暂无可用商品图或详情图。");
                var client=new CloudGarmentClient(ticket.GarmentBaseUrl,()=>ticket.GarmentToken);
                // Compared again in ApplySelection; any composer input change in between rejects
                // the selection.
                var snapshotInputRevision=c.InputRevision;
                // Sums each group's trimmed-image count; a missing or non-numeric value counts as
                // 0 and negatives are clamped, so counts 3 and -2 total 3.
                var trimmedImageCount=resolved.Sum(group=>group.Product.TryGetProperty("_catalog_trimmed_image_count",out var count)&&count.ValueKind==JsonValueKind.Number&&count.TryGetInt32(out var parsed)?Math.Max(0,parsed):0);
                var snapshotLocalReferences=target==CatalogPickerTarget.PhotographyReferences?(c.HasPhotoStyleReference?0:c.StyleReferenceImages.Count):target==CatalogPickerTarget.VideoSources?c.AllImagePaths.Count:0;
                var snapshotSingle=isImageSource||resolved.Length==1;
                // Each group becomes a key "name_sku_colour", and the keys are folded with
                // CatalogPackageScope into the cache scope. A single group's key is used as is.
                // The array cannot be empty because of the check above.
                var snapshot=new CatalogSnapshot(resolved.Select(group=>group.Product).ToList(),resolved.Select(group=>$"{CatalogProductSelection.Text(group.Product,"name")}_{CatalogProductSelection.Text(group.Product,"sku")}_{CatalogProductSelection.Text(group.Product,"colour")}").Aggregate(ComposerViewModel.CatalogPackageScope),snapshotSingle,false,Capacity(),snapshotLocalReferences,trimmedImageCount);
                // Filled in row order by the download loop, so paths[i] always matches
                // snapshot.Rows[i].
                var paths=new string[snapshot.Rows.Count];
                // Rejects an unusable record id, maps the payload content type to an extension,
                // and fetches the file through the hash-keyed cache under
                // garment-cache/scope/originals. It then loads a 176-pixel preview to prove the
                // file is readable.
                async Task<string> DownloadOriginalAsync(JsonElement row,CancellationToken ct)
                {
                    ThrowIfStale();
                    ct.ThrowIfCancellationRequested();
                    var id=CatalogProductSelection.Text(row,"record_id");
                    if(!SafeCatalogId(id))throw new InvalidOperationException("商品资料标识无效，请刷新后重新选择。");
                    var payload=CatalogProductSelection.Payload(row);
                    // Only JPEG, WebP, GIF and PNG are accepted; any other content type fails the
                    // whole run.
                    var ext=CatalogProductSelection.Text(payload,"content_type") switch
                    {
                        "image/jpeg"=>".jpg",
                        "image/webp"=>".webp",
                        "image/gif"=>".gif",
                        "image/png"=>".png",
                        _=>throw new InvalidOperationException("商品原图格式无效，请刷新后重试。")
                    };
                    var path=Path.Combine(AppPaths.RootDirectory,"garment-cache",snapshot.Scope,"originals",id+ext);
                    await GarmentAssetCache.GetAsync(path,CatalogProductSelection.Text(payload,"sha256"),async token=>
                    {
                        // Marshalled to the UI thread because IsCurrent reads visual-tree and
                        // view-model state; the check runs only when the cache actually needs a
                        // download.
                        await Dispatcher.UIThread.InvokeAsync(ThrowIfStale);
                        token.ThrowIfCancellationRequested();
                        return await client.DownloadAsync(CatalogProductSelection.Text(row,"garment_id"),id,token);
                    },ct);
                    var preview=await ImagePreviewFactory.LoadAsync(path,176,ct);
                    if(preview.IsHardFailure)throw new InvalidOperationException(preview.Message??"商品原图不可读取。");
                    ThrowIfStale();
                    return path;
                }
                // Runs on the UI thread once every original is cached. All paths must be readable
                // and the input revision unchanged, then the paths are applied in one of two ways
                // depending on the target.
                void ApplySelection()
                {
                    ThrowIfStale();
                    var readable=ComposerViewModel.SplitReadable(paths);
                    // Item2 holds the unreadable paths; a single unreadable file or a count
                    // mismatch rejects the whole selection.
                    if(readable.Item2.Count!=0||readable.Item1.Count!=paths.Length)throw new InvalidOperationException("部分商品原图无法读取，请重新选择。");
                    if(c.InputRevision!=snapshotInputRevision)throw new InvalidOperationException("素材容量已变化，请重新选择。");
                    if(target is CatalogPickerTarget.VideoSources or CatalogPickerTarget.PhotographyReferences)
                    {
                        // Checks against the capacity snapshot; for example, 18 paths with a
                        // capacity of 15 throws, and nothing is appended.
                        if(paths.Length>snapshot.Capacity)throw new InvalidOperationException("所选图片超过当前可添加数量。");
                        var applied=target==CatalogPickerTarget.PhotographyReferences?c.AppendStyleReferenceImagePathsDetailed(paths):c.AppendImagePathsDetailed(paths);
                        vm.StatusBar=$"已加入 {applied.Accepted} 张{(target==CatalogPickerTarget.PhotographyReferences?"摄影参考图":"视频参考照片")}。"+(applied.DroppedByLimit>0?$"超出上限 {applied.DroppedByLimit} 张，请调整参考图。":"");
                        return;
                    }
                    // Groups the rows and paths into per-colour units for batch or single use,
                    // bounded by the snapshot capacity.
                    var units=CatalogProductSelection.Build(snapshot.Rows,paths,snapshot.Scope,snapshot.Single,snapshot.Capacity);
                    if(snapshot.Single)
                    {
                        var unit=units[0];
                        // All of the unit's paths must be accepted; a partial set is treated as a
                        // failure, not silently shortened.
                        if(c.SetImagePathsDetailed(unit.Paths).Accepted!=unit.Paths.Count)throw new InvalidOperationException("部分参考图未能读取，请重新选择。");
                        // The batch of the other kind is cleared so a single catalog source does
                        // not coexist with an earlier batch.
                        if(target==CatalogPickerTarget.VideoBatch)c.ClearVideoBatch();
                        else c.ClearPhotoBatch();
                        c.SetCatalogSource(unit.CatalogSource,unit.Paths[0],false);
                        // Look-board marking applies to photo targets only.
                        if(unit.LookBoard&&target!=CatalogPickerTarget.VideoBatch)c.MarkLookBoardTarget();
                    }
                    else if(target==CatalogPickerTarget.VideoBatch)c.SetVideoBatch(units);
                    else c.SetPhotoBatch(units);
                    vm.StatusBar=(snapshot.Trimmed>0?$"已自动精简 {snapshot.Trimmed} 张细节图，保留其他类别参考图。":"")+$"已选 {units.Count} 个颜色 SKU、{paths.Length} 张参考图片，请核对素材与费用后开始。";
                }
                // Downloads run one at a time, so Progress reports each finished file as done out
                // of total.
                originalsPending=true;
                for(var index=0;index<paths.Length;index++)
                {
                    paths[index]=await DownloadOriginalAsync(snapshot.Rows[index],preparation.Token);
                    Progress(index+1,paths.Length);
                }
                originalsPending=false;
                // ApplySelection throws on the UI thread; its exceptions travel back through
                // InvokeAsync to the catches below.
                await Dispatcher.UIThread.InvokeAsync(ApplySelection);
                // Warnings are logged only after a successful apply.
                foreach(var warning in warnings)vm.AppendLog(warning);
            }
            catch(OperationCanceledException)
            {
                // A cancellation that did not come from this run's token while the run is still
                // current is reported as taking too long. A stale run or a deliberate cancel ends
                // without any message.
                if(!preparation.IsCancellationRequested&&IsCurrent())throw new InvalidOperationException("本次打开商品资料时间过长，请重试。");
            }
            catch(HttpRequestException error) when(error.StatusCode==System.Net.HttpStatusCode.Unauthorized){throw new InvalidOperationException("请先连接服务器并完成登录。");}
            finally
            {
                // Handlers come off before ownership is released, so a late detach or composer
                // change cannot cancel a run that has just started.
                originalForm.DetachedFromVisualTree-=FormDetached;
                c.PropertyChanged-=ComposerChanged;
                if(ReferenceEquals(catalogPreparation,preparation))catalogPreparation=null;
                c.PreparingCatalog=false;
                preparation.Dispose();
            }
        }
    }

    /// <summary>
    /// Lets the user browse products, tick individual image assets of one product, and download
    /// them into the cache. The paths are packed into an OOTD handoff, stored in the slot matching
    /// the selected type or input mode, and the project is saved.
    /// </summary>
    private async Task ShowOotdCatalogPickerAsync()
    {
        var tenant=Settings.GarmentPortalTenantId;
        var serverTicket=await EnsureGarmentTicketAsync(tenant);
        if (serverTicket==null || string.IsNullOrWhiteSpace(serverTicket.GarmentToken)) throw new InvalidOperationException("请先连接服务器并完成登录。");
        var ticket=serverTicket;
        if (string.IsNullOrWhiteSpace(ticket.GarmentBaseUrl)) throw new InvalidOperationException("请先连接服务器并完成登录。");
        var dialog=new Window{Title="选择成品资料",Width=880,Height=680,CanResize=false,Background=Color("#18191B"),TransparencyLevelHint=[WindowTransparencyLevel.Mica,WindowTransparencyLevel.AcrylicBlur,WindowTransparencyLevel.None]};
        var productList=new ListBox{Width=300,Height=520,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(16,0,0,0),Background=Color("#0B0B0C"),BorderThickness=new Thickness(1),BorderBrush=Color("#202124")};
        var products=new List<JsonElement>();
        var search=ReadinessCapsule(Settings.OotdSearchText,13);
        var client=new CloudGarmentClient(ticket.GarmentBaseUrl!,() => ticket.GarmentToken!);
        // offset counts raw rows fetched so far; lifetime is cancelled when the dialog closes,
        // ending any load still in flight.
        int offset=0;var lifetime=new CancellationTokenSource();var more=ReadinessContrastButton("加载更多商品",160,34,13);
        var status=ReadinessBodyText(products.Count==0?"正在加载商品…":"",12);
        // Fetches 30 rows from offset, advances offset by the raw row count so archived rows are
        // not refetched, and appends only non-archived products. For example, 30 rows with 2
        // archived move offset by 30 and add 28 products.
        async Task LoadProductsAsync()
        {
            more.IsEnabled=false;
            status.Text="正在加载商品…";
            try
            {
                var result=await client.SendAsync(System.Net.Http.HttpMethod.Get,$"garments?limit=30&offset={offset}",null,lifetime.Token);
                // Clone detaches each item from the response document so it stays valid after that
                // document is gone.
                var rows=result.TryGetProperty("items",out var items)&&items.ValueKind==JsonValueKind.Array?items.EnumerateArray().Select(item => item.Clone()).ToArray():[];
                offset+=rows.Length;
                products.AddRange(rows.Where(row => OotdText(row,"archived") is not ("1"or"true"or"True")));
                RenderProducts();
                // A full page of 30 suggests more remain; a shorter page means the end was
                // reached.
                more.Content=rows.Length==30?"加载更多商品":"已加载全部";
            }
            catch(OperationCanceledException) {}
            catch(Exception exception) { status.Text=exception.Message; }
            finally { more.IsEnabled=true; }
        }
        void RenderProducts()
        {
            productList.Items.Clear();
            foreach(var product in products.Where(product => OotdText(product,"name").Contains(search.Text??"",StringComparison.OrdinalIgnoreCase))) productList.Items.Add(new ListBoxItem{Content=Text(OotdText(product,"name"),13,"#F2F3F5"),Tag=product});
        }
        var assetList=new ListBox{Height=480,Background=Color("#0B0B0C"),BorderThickness=new Thickness(1),BorderBrush=Color("#202124")};
        // Each checkbox is paired with its record for reading ticks later; garment holds the id of
        // the last product whose assets were loaded, and the downloads use it.
        var assets=new List<(CheckBox,JsonElement)>();string garment="";
        // Runs on every selection change and clears earlier rows first, so ticks on a previously
        // selected product are discarded.
        async Task LoadAssetsAsync()
        {
            assetList.Items.Clear();assets.Clear();
            if (productList.SelectedItem is not ListBoxItem {Tag:JsonElement product}) return;
            garment=OotdText(product,"garment_id");status.Text="正在加载图片…";
            try
            {
                // The garment id is URL-escaped, and deleted records and asset types outside the
                // listed set are left out.
                foreach(var record in (await client.ListAsync($"garments/{Uri.EscapeDataString(garment)}/records?kind=ASSET",lifetime.Token)).Where(record => !OotdDeleted(record)&&OotdAssetType(record) is "PRODUCT_SOURCE"or"WEAR_REFERENCE"or"DETAIL"or"LOOK_BOARD"or"MODEL_PHOTO"or"OTHER"))
                {
                    var color=OotdPayloadText(record,"color_name");var check=new CheckBox{Content=OotdTypeLabel(OotdAssetType(record))+(string.IsNullOrWhiteSpace(color)?"":" · "+color),FontSize=12};
                    var item=new ListBoxItem{Content=check,Tag=record};check.IsCheckedChanged+=(_,_)=>{ };assetList.Items.Add(item);assets.Add((check,record));
                }
                status.Text=assets.Count==0?"这个商品还没有可用图片。":$"共 {assets.Count} 张，勾选后加入。";
            }
            catch(OperationCanceledException) {}
            catch(Exception exception) { status.Text=exception.Message; }
        }
        search.TextChanged+=(_,_) => RenderProducts();
        // Fire-and-forget loads; both loaders catch their own exceptions and report them in the
        // status text.
        productList.SelectionChanged+=(_,_) => _=LoadAssetsAsync();
        more.Click+=(_,_) => _=LoadProductsAsync();
        dialog.Opened+=(_,_) => _=LoadProductsAsync();
        var add=ReadinessPrimaryButton("加入选中图片",190,36,13);var clear=ReadinessContrastButton("取消选择",120,34,13);
        var right=new Grid();
        right.RowDefinitions=new RowDefinitions("Auto,Auto");
        right.Children.Add(status);
        Grid.SetRow(search,0);
        var assetArea=new Grid{Height=480};
        assetArea.Children.Add(assetList);
        assetArea.Children.Add(more);
        Grid.SetRow(assetArea,1);
        right.Children.Add(search);right.Children.Add(assetArea);
        add.Click+=(_,_)=>dialog.Close(true);clear.Click+=(_,_)=>dialog.Close(false);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right,Children={clear,add}};
        var picker=ReadinessPanel(new Grid{Margin=new Thickness(16),RowDefinitions=new("*,Auto"),ColumnDefinitions=new("300,*"),Children={BodyBoundText(Readiness.Score,12),new Grid{[Grid.ColumnProperty]=1,Children={right}},buttons.WithRow(1)}});
        Grid.SetRowSpan(picker,2);
        // productList is layered over the panel in the same cell, left-aligned at width 300 to sit
        // in the panel's 300-wide first column.
        var layered=new Grid{Children={ReadinessRoot(picker),productList}};
        dialog.Content=layered;
        // lifetime is cancelled whether the dialog was confirmed or not.
        var ok=await dialog.ShowDialog<bool>(this);lifetime.Cancel();if(!ok) return;
        var selected=assets.Where(asset => asset.Item1.IsChecked==true).Select(asset => asset.Item2).ToArray();
        if(selected.Length==0) throw new InvalidOperationException("请至少勾选一张图片。");
        var paths=new List<string>();
        foreach(var asset in selected)
        {
            // Unknown content types fall back to the .png extension here.
            var id=OotdText(asset,"record_id");var payload=OotdPayload(asset);var ext=OotdText(payload,"content_type") switch{"image/jpeg"=>".jpg","image/webp"=>".webp","image/gif"=>".gif",_=>".png"};
            var cacheRoot=Path.GetFullPath(AppPaths.Sub("garment-cache"));
            var path=Path.GetFullPath(Path.Combine(cacheRoot,OotdText(asset,"garment_id"),id+ext));
            try
            {
                // The resolved path must stay inside the cache root; a garment_id that resolves
                // elsewhere fails this asset.
                if(!path.StartsWith(Path.TrimEndingDirectorySeparator(cacheRoot)+Path.DirectorySeparatorChar,StringComparison.Ordinal))throw new InvalidOperationException("商品资料标识无效，请刷新后重新选择。");
                // A failed asset is logged by id and skipped; the run fails only if none succeed.
                await GarmentAssetCache.GetAsync(path,OotdText(payload,"sha256"),token=>client.DownloadAsync(garment,id,token));
                paths.Add(path);
            }
            catch{vm.AppendLog($"商品图片暂不可读取，可稍后重选商品：{id}");}
        }
        if(paths.Count==0) throw new InvalidOperationException("所选图片暂不可读取，可稍后重选商品。");
        // The handoff is built from the current OOTD input fields; garmentRef pairs the garment id
        // with the selected product's name, or "" when nothing is selected.
        var ooType=OotdSelectedType();var values=OotdInputValues;var handoff=vm.OotdPayload(paths,values[ootdGarmentType].Trim(),values[ootdLook].Trim(),true,values[OotdColourIndex].Trim());var garmentRef=(garment,productList.SelectedItem is ListBoxItem{Tag:JsonElement chosen}?OotdText(chosen,"name"):"");
        ApplyCurrentOotdHandoffPrompts(handoff,garmentRef);
        // Both collection-card and colour-variant types store the handoff as the catalog source;
        // otherwise ootdInputMode 0, 1 and 2 pick a slot and any other value goes to the model
        // slot.
        if(ooType=="COLLECTION_CARD")OotdCatalogSource=handoff;
        else if(ooType=="COLOUR_VARIANTS")OotdCatalogSource=handoff;
        else if(ootdInputMode==0)ootdInspiration=handoff;
        else if(ootdInputMode==1)ootdAnchor=handoff;
        else if(ootdInputMode==2)ootdGarment=handoff;
        else ootdModel=handoff;
        // Saves the project and refreshes the inputs after the slot is set, so both reflect the
        // new handoff.
        vm.StatusBar=$"已从成品资料载入 {paths.Count} 张图片。";SaveOotdProject();RefreshOotdInputs();
    }
}
