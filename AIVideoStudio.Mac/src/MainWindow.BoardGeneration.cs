/*
 * Generates styled board images for the current garment and tracks each request until the cloud
 * archive confirms it. GenerateBoards snapshots the selection, shows the count and cost for
 * confirmation, and builds one PendingRequest per style and variant. StartBatch writes these to
 * the pending journal before any network call, and SendBatch sends them to the cloud client call
 * that matches their Kind. Each response passes through CompleteSubmission and StoreOperation,
 * which record the operation id and state, and then the garment's records and material packages
 * are reloaded. detailRevision and CheckOwnership are checked after awaits to catch a garment
 * switch, and a progress dialog reads the shared pending list every second.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Gives each companion its own new SourceIds collection, so drafts never share one; a null
        /// source becomes an empty array.
        /// </summary>
        private static CloudGarmentClient.CatalogCompanion[] CloneCompanions(
            CloudGarmentClient.CatalogCompanion[] source)
            =>[..(source??[])
                .Select(x=>x with{SourceIds=[..x.SourceIds]})];
        private async Task GenerateBoards()
        {
            // Stops re-entry while a batch is being prepared; the finally block clears the flag.
            if(generationPreparing)return;
            // These values are captured before any await so that the later CheckCatalog calls
            // compare against the selection as it was when generation began.
            var id=garment; var version=detailRevision; var selectionVersion=catalogGeneration;
            // A null variant value counts as one image per style; styles already in progress are
            // left out by ReadyBoardStyles.
            var styles=ReadyBoardStyles(); var count=(int)variants.Value.GetValueOrDefault(1);
            var gender=Gender;var model=SelectedModel;var fullModel=stylingModel;
            var selectedColor=(productColorChoice.SelectedItem as ComboBoxItem)?.Content?.ToString();
            // This throw happens before generationPreparing is set, so the flag cannot be left
            // stuck.
            if(styles.Length==0)throw new InvalidOperationException("请先选择可生成的风格；正在生成的风格请查询原任务。");
            generationPreparing=true;UpdateGenerationFee();
            try
            {
                // References are confirmed only when none are loaded yet.
                if(primarySources.Length==0)await ConfirmReferences();
                CheckCatalog(id,version,selectionVersion);
                var sources=primarySources.ToArray();
                var companions=CloneCompanions(preparedCompanions);
                var target=pairMode?.SelectedIndex==1?primaryRole:Scope(product);
                // Example: four selected styles with one still generating gives three ready styles
                // and one skipped.
                var skipped=selectedStyles.Count-styles.Length;
                var names=string.Join("、",styles.Select(style=>S(P(records.FirstOrDefault(x=>Id(x)==style)),"name")).Where(name=>name.Length>0));
                // Example: three styles with two images each gives 6 images and 300 in total at 50
                // each.
                var confirmationText=$"将生成：{names}\n数量：{styles.Length} 个风格 × {count} 张 = {styles.Length*count} 张\n"
                    +$"单价：每张 50 分\n合计{styles.Length*count*50}分"
                    +(skipped>0?$"\n跳过：{skipped} 个正在生成的风格，不重复提交":"")
                    +"\n每张独立生成并保存；结果待确认时先查询原任务，避免重复提交。";
                // A declined dialog returns early, and the finally block still resets the
                // preparing flag.
                if(!await Dialog("确认生成搭配图",Text(confirmationText,16,"#F2F3F5"),"GarmentBoardConfirm","确认生成 · "+(styles.Length*count*50)+"分"))return;
                // Checked again because the selection may change while the dialog is open.
                CheckCatalog(id,version,selectionVersion);
                // Builds one draft for every style and every variant index from 1 to count. Each
                // draft gets a fresh 32-hex-digit key, its own copy of the sources and its own
                // cloned companions, and starts in READY.
                var drafts=styles.SelectMany(style=>Enumerable.Range(1,count).Select(index=>new PendingRequest(
                    id,"CLIENT_BOARD",Guid.NewGuid().ToString("N"),sources.ToArray(),0,style,null,"READY",target,
                    null,gender,10,null,index,count,CloneCompanions(companions),model,false,null,null,0,null,0,0,
                    fullModel,selectedColor,fullModel?.SelectionLook,false,false,false,false))).ToArray();
                await StartBatch(drafts);
            }
            finally{generationPreparing=false;if(Active)UpdateGenerationFee();}
        }
        private async Task StartBatch(PendingRequest[] drafts)
        {
            // All checks run before anything is added to pending, and a recorded journal error
            // blocks new batches.
            CheckProductGeneration();
            CheckOwnership();
            if(journalError!=null)throw new InvalidOperationException(journalError);
            var output=App.Services.Settings.OutputDirectory??AppPaths.DefaultOutputDirectory;
            // A positive price is kept. Otherwise ANALYSIS costs 20, other kinds cost 50, and
            // VIDEO throws. ToArray runs eagerly, so that throw aborts the batch before pending
            // changes.
            drafts=drafts.Select(x=>x with{OutputDirectory=output,
                PriceCent=x.PriceCent>0?x.PriceCent:(x.Kind=="ANALYSIS"?20:x.Kind=="VIDEO"?throw new InvalidOperationException("视频报价尚未确认。"):50)}).ToArray();
            // Requests are journaled before sending. If saving or ordering fails, the drafts are
            // taken out of pending again and the exception is rethrown.
            pending.AddRange(drafts);
            try{
                SavePending();
                // Only board-like kinds get a place in the gallery order; ANALYSIS, MATERIAL and
                // VIDEO do not.
                boardOrder.AddBatch(drafts
                    .Where(x=>x.Kind=="BOARD"||
                        x.Kind=="CLIENT_BOARD"||x.Kind=="DIRECTOR_LOOK"||x.Kind=="MATERIAL_REUSE").Select(x=>x.Key));
            }catch{
                foreach(var draft in drafts)
                    pending.RemoveAll(x=>x.Key==draft.Key);
                throw;
            }
            // Marked as a send attempt with state UNKNOWN before sending, so an interrupted send
            // shows as needing a query rather than as untouched READY.
            foreach(var draft in drafts)ReplacePending(draft with{SendAttempt=true,State="UNKNOWN"});
            SavePending();status.Text=$"已记录{drafts.Length}项独立任务，正在提交。";
            RenderGeneratedGallery();
            // Re-read from pending so the sent requests carry the updated state.
            await SendBatch(drafts.Select(x=>pending.Single(p=>p.Key==x.Key)).ToArray());
        }
        /// <summary>
        /// A key that is not found leaves pending unchanged.
        /// </summary>
        private void ReplacePending(PendingRequest request)
        {int index=pending.FindIndex(x=>x.Key==request.Key);if(index>=0)pending[index]=request;}
        private async Task SendBatch(PendingRequest[] requests)
        {
            // Requests already running in generationActivity are filtered out; only those started
            // here are sent and later released.
            requests=requests.Where(request=>generationActivity.TryStart(request.Key)).ToArray();
            foreach(var request in requests)sending.Add(request.Key);
            try{
            var clientBoards=requests.Where(x=>x.Kind=="CLIENT_BOARD").ToArray();
            // Client-side boards are handled by their own path before the cloud batch.
            if(clientBoards.Length!=0)await SendClientBoards(clientBoards);
            var boards=requests.Where(x=>x.Kind=="BOARD"||x.Kind=="VIDEO").ToArray();
            if(boards.Length!=0){
                // BOARD and VIDEO requests go out in a single call under the first request's
                // garment, and each result is matched back to its request by key.
                await client.BoardsAsync(boards[0].Garment,
                    [..boards.Select(x=>new CloudGarmentClient.BoardRequest(x.Style,x.Key,null,
                        x.Kind,x.Seconds,x.VariantIndex,x.VariantCount,x.Sources,x.Companions,
                        x.Gender,x.ModelReference))],
                    async result=>{
                        var request=boards.Single(x=>x.Key==result.Request.Key);
                        await CompleteSubmission(request,result.Response,result.Error);
                    },lifetime.Token);
            }
            // Other kinds are sent one at a time. Any exception, including the unknown-kind throw,
            // is passed to CompleteSubmission, so one failure does not stop the rest.
            foreach(var request in requests.Where(x=>x.Kind!="BOARD"&&x.Kind!="VIDEO"&&x.Kind!="CLIENT_BOARD")){
                try{JsonElement response=request.Kind=="ANALYSIS"
                        ?await client.AnalyzeAsync(request.Garment,request.Sources,request.Count,
                            request.Key,request.Target,request.Gender,request.Companions??[],lifetime.Token)
                        :request.Kind=="MATERIAL"?await client.ExtractMaterialsAsync(request.Garment,
                            request.Style,request.Sources,request.Key,lifetime.Token)
                        :request.Kind=="DIRECTOR_LOOK"?await client.GenerateDirectorLookAsync(
                            request.Garment,request.ParentSession,request.LookIndex,request.Key,
                            lifetime.Token,request.PlanRevision)
                        :request.Kind=="MATERIAL_REUSE"?await client.GenerateFromMaterialsAsync(
                            request.Garment,request.Style,request.Sources,request.Prompt,
                            request.Key,lifetime.Token)
                        :throw new InvalidOperationException("未知任务类型。");
                    await CompleteSubmission(request,response,null);
                }catch(Exception exception){await CompleteSubmission(request,default,exception);}
            }
            }finally{
                // Runs for every started request, even when sending throws.
                foreach(var request in requests){sending.Remove(request.Key);generationActivity.Complete(request.Key);}
            }
        }
        private async Task CompleteSubmission(PendingRequest request,JsonElement? response,
            Exception? error)
        {
            // When Active is false the outcome is dropped here, and the request keeps the UNKNOWN
            // state set in StartBatch.
            if(!Active)return;
            // Without a response the request stays UNKNOWN with polling paused, using the error
            // text or a default message.
            if(response is{} value)StoreOperation(request,value);
            else{ReplacePending(request with{State="UNKNOWN",
                    Error=error?.Message??"提交结果待确认，请查询原任务。",PollingPaused=true});
                SavePending();}
            // Records are reloaded only while the same garment is still shown.
            if(garment==request.Garment)await ReloadGeneratedRecords(request.Garment);
        }
        private void StoreOperation(PendingRequest request,JsonElement response)
        {
            var current=pending.FirstOrDefault(x=>x.Key==request.Key);
            // A late response never overwrites SUCCEEDED, and a key no longer in pending is
            // ignored.
            if(current==null||current.State=="SUCCEEDED")return;
            var operation=S(response,"operation_id");
            // MATERIAL responses may carry their id only under the atlas field.
            if(operation.Length==0&&request.Kind=="MATERIAL")operation=S(response,"atlas_operation_id");
            var state=S(response,"state");var look=S(response,"look_id");
            // An incomplete response keeps the original key so it can be queried later instead of
            // resent.
            if(operation.Length==0||state.Length==0){
                ReplacePending(current with{State="UNKNOWN",
                    Error="云端响应不完整，保留原请求编号，请查询。",
                    PollingPaused=true});
                SavePending();return;
            }
            // A board already present in the archive counts as succeeded, whatever state the cloud
            // reports.
            if((current.Kind=="BOARD"||current.Kind=="DIRECTOR_LOOK")
                &&CloudGarmentClient.HasArchivedBoard(current.Garment,response,records))
                    state="SUCCEEDED";
            // Error joins message and error, and becomes empty when both are missing. A missing
            // look keeps the previous one. Once PollingPaused is true it stays true, and
            // autoRecoveryPaused can only set it.
            var updated=current with{Operation=operation,State=state,
                Error=(S(response,"message")+" "+S(response,"error")).Trim(),
                Look=look.Length>0?look:current.Look,
                PollingPaused=current.PollingPaused||response.TryGetProperty(
                    "autoRecoveryPaused",out var recovery)&&
                    recovery.ValueKind==JsonValueKind.True};
            ReplacePending(updated);SavePending();
            // Ties the returned look to the request's place in the gallery order.
            if(look.Length>0&&(request.Kind=="BOARD"||request.Kind=="DIRECTOR_LOOK"))
                boardOrder.BindResult(request.Key,look);
        }
        private Task ReloadGeneratedRecords(string id)
        {
            // The revision is captured when the reload is requested, and ownership is checked
            // against it before the core reload runs.
            long version=detailRevision;
            return generationRefresh.RequestAsync(async()=>{
                CheckOwnership(id,version);await ReloadGeneratedRecordsCore(id,version);},
                lifetime.Token);
        }
        private async Task ReloadGeneratedRecordsCore(string id,long version)
        {
            // Deleted records are included in the list.
            var loaded=await client.ListAsync($"garments/{E(id)}/records?include_deleted=true",lifetime.Token);
            // Ownership is checked after each await, and records are replaced as a whole.
            CheckOwnership(id,version);records.Clear();records.AddRange(loaded);
            await LoadGroupActivity(id,version);
            CheckOwnership(id,version);ConfirmArchivedRequests(id);
            await SynchronizeGenerationMaterials(id,version);
            CheckOwnership(id,version);await SaveCompletedVideos(id,version);
            CheckOwnership(id,version);RenderStyleChoices();
            // The gallery is not redrawn while the materials view is active.
            if(!materialsActive)RenderGeneratedGallery();
        }
        private void ConfirmArchivedRequests(string id)
        {
            // Wraps the look id in a minimal JSON object so HasArchivedBoard can be reused. Only
            // requests with a look that are not yet confirmed are checked.
            var confirmed=pending.Where(x=>x.Garment==id&&
                (x.Kind=="BOARD"||x.Kind=="CLIENT_BOARD"||x.Kind=="DIRECTOR_LOOK")&&
                x.Look!=null&&!x.ArchiveConfirmed&&
                CloudGarmentClient.HasArchivedBoard(id,JsonSerializer.SerializeToElement(new{id=x.Look}),
                    records)).ToArray();
            foreach(var request in confirmed)ReplacePending(request with{
                State="SUCCEEDED",Error=null,ArchiveConfirmed=true});
            // Saved only when at least one request changed.
            if(confirmed.Length!=0)SavePending();
        }
        private async Task SynchronizeGenerationMaterials(string id,long version)
        {
            // Prevents overlapping synchronizations, which could otherwise clear packages during
            // another run's loop.
            if(synchronizingGenerationMaterials)return;
            synchronizingGenerationMaterials=true;
            try{
            var loaded=await client.MaterialPackagesAsync(id,lifetime.Token);
            CheckOwnership(id,version);packages.Clear();packages.AddRange(Items(loaded));
            // Loops over a snapshot because packages is cleared and refilled inside the loop.
            foreach(var package in packages.ToArray())
            {
                var current=package;
                // A package that failed location and has an atlas operation is resumed, the list
                // is fetched again, and the package is looked up by id. If it is gone, current
                // becomes a default element, which the ValueKind check below skips.
                if(S(current,"state")=="LOCATION_FAILED"&&S(current,"atlas_operation_id").Length>0)
                {
                    await client.SendAsync(HttpMethod.Post,
                        $"garments/{E(id)}/operations/{E(S(current,"atlas_operation_id"))}/resume",null,lifetime.Token);
                    CheckOwnership(id,version);loaded=await client.MaterialPackagesAsync(id,lifetime.Token);
                    CheckOwnership(id,version);packages.Clear();packages.AddRange(Items(loaded));
                    current=packages.FirstOrDefault(x=>S(x,"package_id")==S(package,"package_id"));
                }
                // The atlas is finished only when an asset id exists, some entry is ATLAS_READY,
                // and no error is recorded for that asset.
                if(current.ValueKind==JsonValueKind.Object&&S(current,"atlas_asset_id").Length>0&&
                    Entries(current).Any(x=>S(x,"state")=="ATLAS_READY")&&
                    !atlasErrors.ContainsKey(S(current,"atlas_asset_id")))
                    await FinishAtlas(id,current);
                CheckOwnership(id,version);
            }
            if(materialsActive)RenderPackageList();
            }finally{synchronizingGenerationMaterials=false;}
        }
        /// <summary>
        /// CANCELLED is split by whether the provider cancelled it. READY has its own text, and
        /// every other state is formatted by GarmentGenerationProgress.
        /// </summary>
        private static string RequestState(PendingRequest x)=>x.State=="CANCELLED"
            ?(x.CancelledByProvider?"云端已取消":"已由新任务接续"):
            x.State=="READY"?"已记录 · 待确认":
                GarmentGenerationProgress.Status(x.State,x.Operation,x.Error,x.PollingPaused);
        /// <summary>
        /// BOARD, CLIENT_BOARD and any unknown kind fall back to the generic board title.
        /// </summary>
        private static string RequestTitle(PendingRequest x)=>x.Kind switch
        {
            "ANALYSIS"=>"风格分析","DIRECTOR_LOOK"=>"方案搭配图",
            "VIDEO"=>x.Seconds+"秒搭配视频","MATERIAL"=>"整套素材提取",
            "MATERIAL_REUSE"=>"素材生成图片",_=>"搭配图"
        };
        // A request that finished locally is confirmed against the cloud archive: the garment's
        // records are read again, and every archived board marks its request confirmed.
        private async Task ConfirmLocalRequestComplete(string key)
        {
            // An unknown key does nothing.
            if (pending.FirstOrDefault(x => x.Key == key) is not { } request) return;
            // Uses the current detailRevision rather than one captured earlier.
            await ReloadGeneratedRecordsCore(request.Garment, detailRevision);
        }
        // Drops the local record of a request; the cloud task itself is left alone.
        private Task DeleteLocalRequest(string key)
        {
            // Saved only when something was removed.
            if (pending.RemoveAll(x => x.Key == key) > 0) SavePending();
            return Task.CompletedTask;
        }
        private async Task ShowGenerationProgress()
        {
            var id=garment;var version=detailRevision;
            var text=Text("",14,"#F2F3F5");text.Name="GarmentProgressItems";
            // actionSignature holds the last key, state and confirmation string, so the buttons
            // are rebuilt only when one of these changes, while the text is updated on every tick.
            var actions=Column([]);string? actionSignature=null;
            void Refresh()
            {
                var current=pending.Where(x=>x.Garment==id).ToArray();
                text.Text=current.Length==0?"暂无本地任务记录；如曾在其他设备提交，请先查询。":
                    string.Join("\n",current.Select(x=>"• "+RequestTitle(x)+"：" +
                        RequestState(x)));
                var signature=string.Join("|",current.Select(x=>x.Key+":"+x.State+":"+x.ArchiveConfirmed));
                if(actionSignature==signature)return;
                actionSignature=signature;var buttons=new System.Collections.Generic.List<Control>();
                if(current.Any(x=>x.State=="FAILED"))buttons.Add(Action("GarmentClearFailed",
                    "清理全部异常占位",async()=>{await RemoveGenerationPlaceholders(null);Refresh();}));
                // At most eight UNKNOWN or SUCCEEDED requests get archive and delete buttons. The
                // button names include the current list size, so the names stay distinct.
                foreach(var request in current.Where(x=>x.State is "UNKNOWN" or "SUCCEEDED")
                    .Take(8))
                {
                    buttons.Add(Text("本地完成待确认："+RequestTitle(request),13,"#7E8189"));
                    buttons.Add(Row(Action("GarmentArchive"+buttons.Count,"① 保存云端归档",
                            async()=>{await ConfirmLocalRequestComplete(request.Key);Refresh();}),
                        Action("GarmentDelete"+buttons.Count,"② 删除本地任务",
                            async()=>{await DeleteLocalRequest(request.Key);Refresh();})));
                }
                buttons.Add(Action("GarmentQueryOriginal","查询原任务（不重新生成）",async()=>{
                    await RecoverGeneration(true);if(Active)await RefreshCurrent();}));
                buttons.Add(Action("GarmentRetryFailed","重新生成明确失败项",RetryAsync));
                actions.Children.Clear();foreach(var button in buttons)actions.Children.Add(button);
            }
            // Refreshes once a second while the dialog is open, and the finally block stops the
            // timer even if the dialog throws.
            Refresh();var timer=new Avalonia.Threading.DispatcherTimer{Interval=System.TimeSpan.FromSeconds(1)};
            timer.Tick+=(_,_)=>Refresh();timer.Start();
            try
            {
                // The dialog body also has fixed copies of the clear, query and retry actions.
                await Dialog("生成进度",Column(text,actions,
                    Action("GarmentClearFailed","清理全部异常占位",()=>RemoveGenerationPlaceholders(null)),
                    Action("GarmentQueryOriginal","查询原任务（不重新生成）",async()=>{
                        await RecoverGeneration(true);await RefreshCurrent();}),
                    Action("GarmentRetryFailed","重新生成明确失败项",RetryAsync)),"GarmentProgressClose","关闭");
                // After closing, checks that the garment shown is still the one the dialog opened
                // for.
                CheckOwnership(id,version);
            }
            finally{timer.Stop();}
        }
        /// <summary>
        /// A style is ready unless a BOARD or CLIENT_BOARD request for the current garment and that
        /// style is still open; READY and UNKNOWN both count as open.
        /// </summary>
        private string[] ReadyBoardStyles()=>selectedStyles.Where(style=>!pending.Any(x=>x.Garment==garment&&
            (x.Kind=="BOARD"||x.Kind=="CLIENT_BOARD")&&x.Style==style&&
            x.State is not("SUCCEEDED" or "FAILED" or "CANCELLED"))).ToArray();
    }
}
