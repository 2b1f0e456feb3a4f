using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window{
    private sealed partial class GarmentLibraryView{
        private void RenderLookGallery(){
            // The key combines garment and detail revision, so a change to either discards every
            // card and thumbnail built for the previous context.
            var galleryContext=garment+"|"+detailRevision;
            if(lookGalleryContext!=galleryContext){
                ClearLookGallery();
                // Bumping generatedRevision invalidates image loads already in flight for the old
                // context. Their guard at the rail image compares against it.
                generatedRevision++;ReleaseGeneratedPhotos(generatedPanel);generatedPanel.Children.Clear();lookGalleryContext=galleryContext;
            }
            HideModelPhotoChrome(false);
            // Captured once per render. Thumbnail loaders started below only apply their result
            // while this value still equals generatedRevision.
            var generation=generatedRevision;
            var id=garment;var version=detailRevision;
            // Record ids must be unique within a garment, because ToDictionary throws on a
            // duplicate key. Only live look boards of this garment and its still-open board
            // requests take part; a succeeded request stays until its board is archived.
            var loaded=records.Where(x=>(S(x,"garment_id").Length==0||S(x,"garment_id")==id)&&OwnedGalleryAsset(x)&&S(P(x),"asset_type")=="LOOK_BOARD"&&!Deleted(x)).ToDictionary(Id);
            var awaited=VisibleGenerationRequests().Where(x=>x.Garment==id&&(x.Kind=="BOARD"||x.Kind=="CLIENT_BOARD"||x.Kind=="DIRECTOR_LOOK")&&x.State!="CANCELLED"&&(x.State!="SUCCEEDED"||AwaitingBoardArchive(x))).ToDictionary(x=>x.Key);
            // A board groups under its look's style; a request under the style it asked for. Items
            // keep the gallery's saved order: boards by their parent look, requests by their key.
            GarmentStyleGallery.Item BoardItem(JsonElement asset){var look=records.FirstOrDefault(x=>Id(x)==S(asset,"parent_id"));return new GarmentStyleGallery.Item(Id(asset),S(P(look),"style_id"),boardOrder.Slot(S(asset,"parent_id"),true),true);}
            var styles=GarmentStyleGallery.Group(loaded.Values.Select(BoardItem).Concat(awaited.Values.Select(x=>new GarmentStyleGallery.Item(x.Key,x.Style??"",boardOrder.Slot(x.Key,false),false)))
                .OrderBy(x=>boardOrder.Position(x.Completed?S(loaded[x.Id],"parent_id"):x.Id,x.Completed)).ToArray());
            // The fingerprint covers the board, its look and the look's style (or the pending
            // request), so an edit to any of them rebuilds that thumbnail and board.
            string Fingerprint(GarmentStyleGallery.Item x){if(!x.Completed)return JsonSerializer.Serialize(awaited[x.Id]);var asset=loaded[x.Id];var look=records.FirstOrDefault(r=>Id(r)==S(asset,"parent_id"));var style=records.FirstOrDefault(r=>Id(r)==S(P(look),"style_id"));return asset.GetRawText()+(look.ValueKind==JsonValueKind.Object?look.GetRawText():"")+(style.ValueKind==JsonValueKind.Object?style.GetRawText():"");}
            // Shows the chosen version in its card's main area, building and caching its board on
            // first use; a stale call from an earlier garment, revision or tab changes nothing.
            void ShowBoard(LookGalleryCard state,GarmentStyleGallery.Item chosen,string styleId)
            {
                if(garment!=id||version!=detailRevision||generation!=generatedRevision||generatedTab!="LOOK_BOARD"||lookTrash)return;
                if(!state.Items.Any(x=>x.Id==chosen.Id))return;
                if(!state.Boards.TryGetValue(chosen.Id,out var shownBoard))
                {
                    var record=records.FirstOrDefault(x=>Id(x)==chosen.Id);
                    var task=pending.FirstOrDefault(x=>x.Key==chosen.Id);
                    if(chosen.Completed?record.ValueKind!=JsonValueKind.Object:task==null)return;
                    shownBoard=(Fingerprint(chosen),chosen.Completed?BoardCard(record,generation):PendingCard(task!));state.Boards[chosen.Id]=shownBoard;
                }
                if(state.Main.Content!=shownBoard.Item2)state.Main.Content=shownBoard.Item2;
                // The epoch advances only on a real change of selection.
                if(state.Selected!=chosen.Id)lookSelectionEpoch++;
                state.Selected=chosen.Id;state.Slot=chosen.Slot;
                // Variants are offered only for a completed look of a product that is not archived,
                // while there is no journal error.
                gallerySelection[$"{id}:{styleId}"]=(chosen.Id,chosen.Slot);state.Add.IsEnabled=chosen.Completed&&!Archived(product)&&journalError==null;
                foreach(var(key,entry)in state.Thumbnails){entry.Item2.BorderThickness=new(2);entry.Item2.BorderBrush=key==chosen.Id?Brush.Parse("#9D87F4"):Brushes.Transparent;}
            }
            var retainedStyles=styles.Select(x=>x.Id).ToHashSet();
            // Release images and boards of styles that disappeared before dropping the card.
            // Removing it from lookGalleryOrder keeps the later card lookup from missing.
            foreach(var styleId in lookGalleryCards.Keys.Where(key=>!retainedStyles.Contains(key)).ToArray()){
                var discardedStyle=lookGalleryCards[styleId];ReleaseGeneratedPhotos(discardedStyle.Frame);foreach(var board in discardedStyle.Boards.Values)ReleaseLookBoard(board.Item2);discardedStyle.Main.Content=null;lookGalleryCards.Remove(styleId);lookGalleryOrder.Remove(styleId);
            }
            // A newly submitted style must be immediately visible even though its async
            // backend record has not arrived yet. Keep real and placeholder fields as one
            // group so a Pending→Succeeded transition reuses the same StyleId/thumbnail.
            lookGalleryOrder.InsertRange(0,styles.Select(x=>x.Id).Where(style=>!lookGalleryOrder.Contains(style)));
            foreach(var grouped in styles){
                if(!lookGalleryCards.TryGetValue(grouped.Id,out var card)){
                    card=new();card.Main.Name="GarmentLookMain-"+grouped.Id;
                    // Selection is remembered per garment and style pair, so a rebuilt card
                    // restores the version and slot the user last chose.
                    var selectedSlot=gallerySelection.GetValueOrDefault(id+":"+grouped.Id);
                    card.Selected=selectedSlot.Item1;card.Slot=selectedSlot.Item2;
                    // The closure captures this card instance, so a remix request targets the card
                    // that is currently displayed.
                    card.Add=PaidGalleryAction("GarmentAddVariant-"+grouped.Id,"＋ 新搭配",async()=>
                    {
                        CheckOwnership(id,version);
                        // A detached card counts as cancellation, so a tab switch mid-request ends quietly.
                        if(generation!=generatedRevision||generatedTab!="LOOK_BOARD"||lookTrash||TopLevel.GetTopLevel(card.Main)==null)throw new OperationCanceledException();
                        var source=records.FirstOrDefault(x=>Id(x)==card.Selected&&!Deleted(x));
                        if(source.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("请先选择一张已完成搭配。");
                        await AddVariantAsync(source);
                    });
                    var addContent=Column(Text("＋",24,"#F2F3F5"),Text("新搭配",11,"#F2F3F5"));addContent.Spacing=4;
                    addContent.HorizontalAlignment=HorizontalAlignment.Center;
                    card.Add.Content=addContent;
                    AutomationProperties.SetName(card.Add,"按当前大图新增一张搭配，50分");
                    card.Add.HorizontalContentAlignment=HorizontalAlignment.Center;
                    card.Add.FontSize=11;card.Add.Padding=new(3);
                    card.Add.Margin=new();
                    // ArrangeLookGallery shares the remaining viewport height across every
                    // version. Avoid a fixed card minimum that turns three+ records into a
                    // huge empty slide.
                    card.Add.MinHeight=80;
                    ToolTip.SetTip(card.Add,"按当前大图的风格与商品组合新增一张 · 50分");
                    // Scroll the thumbnail strip, not the whole detail workspace.
                    var scroll=new ScrollViewer{Name="GarmentLookRail-"+grouped.Id,Content=card.Rail,Width=78,MaxHeight=520,VerticalAlignment=VerticalAlignment.Top,
                        HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
                    // The thumbnail strip is never taller than the main board beside it.
                    card.Main.SizeChanged+=(_,e)=>{if(e.NewSize.Height>0)scroll.MaxHeight=Math.Min(520,e.NewSize.Height);};
                    var content=new Grid{ColumnDefinitions=new ColumnDefinitions("*,78"),ColumnSpacing=10};
                    content.Children.Add(card.Main);Grid.SetColumn(scroll,1);content.Children.Add(scroll);
                    card.Frame=Card(content);lookGalleryCards[grouped.Id]=card;
                }
                card.Items=grouped.Items;
                var versions=grouped.Items.ToDictionary(x=>x.Id,Fingerprint);
                // A board whose item disappeared or whose fingerprint changed is released, so the
                // next selection builds it again from the current records.
                foreach(var staleId in card.Boards.Keys.Where(x=>!versions.ContainsKey(x)||card.Boards[x].Item1!=versions[x]).ToArray()){var staleBoard=card.Boards[staleId].Item2;ReleaseLookBoard(staleBoard);if(card.Main.Content==staleBoard)card.Main.Content=null;card.Boards.Remove(staleId);}
                foreach(var i in grouped.Items){
                    // A thumbnail is rebuilt only when its fingerprint changes, for example when a
                    // pending request's state moves. An unchanged pair keeps its Button and loaded image.
                    if(card.Thumbnails.TryGetValue(i.Id,out var thumb)&&thumb.Item1==versions[i.Id])continue;
                    // The choice is resolved when clicked, from card.Items, which is reassigned on
                    // every render; a click from a detached card does nothing.
                    var b=Action("GarmentLookThumb-"+i.Id,"",()=>{if(TopLevel.GetTopLevel(card.Main)!=null&&card.Thumbnails.ContainsKey(i.Id))ShowBoard(card,GarmentStyleGallery.Select(card.Items,i.Id,i.Slot,null),grouped.Id);return Task.CompletedTask;});
                    b.Tag=i.Id;
                    b.Padding=new(3);b.Margin=new();
                    Control child;
                    if(i.Completed){
                        // Only loaded records are marked completed, because placeholders are built
                        // with Completed false. This lookup is backed by the records dictionary.
                        var asset=loaded[i.Id];
                        var railImage=new Image{Name="GarmentLookRailImage-"+i.Id,Width=64,Height=84,Stretch=Stretch.Uniform};
                        child=railImage;
                        // The predicate stops a late load from writing into a gallery that has
                        // since been reset for another garment or revision.
                        AttachBrowsingImage(railImage,t=>BrowsingThumbnail(id,asset,t),()=>generation==generatedRevision);
                    } else {
                        // Failed and completed tasks must not keep an indeterminate bar.
                        // Paused recovery may have no durable fraction; keep status text but
                        // do not invent a completed bar.
                        var p=new ProgressBar{IsIndeterminate=awaited[i.Id].State is not ("FAILED" or "SUCCEEDED")&&
                            !GarmentGenerationProgress.IsPaused(awaited[i.Id].State,awaited[i.Id].Error,awaited[i.Id].PollingPaused),Height=4};
                        child=Column(p,Text(RequestState(awaited[i.Id]),11,"#F2F3F5"));
                    }
                    var skuLabel=Text("搭配 "+(grouped.Items.IndexOf(i)+1),11,"#F2F3F5");skuLabel.HorizontalAlignment=HorizontalAlignment.Center;
                    b.Content=Column(child,skuLabel);
                    card.Thumbnails[i.Id]=(versions[i.Id],b);
                }
                // Drop thumbnails for versions that no longer exist, so later renders do not treat
                // them as current.
                foreach(var staleId in card.Thumbnails.Keys.Where(x=>!versions.ContainsKey(x)).ToArray())card.Thumbnails.Remove(staleId);
                // Refresh each SKU number in place so it cannot keep stale text after
                // earlier SKUs disappear.
                for(var index=0;index<grouped.Items.Count;index++)if(card.Thumbnails[grouped.Items[index].Id].Item2.Content is StackPanel item&&item.Children.LastOrDefault()is TextBlock label)label.Text="搭配 "+(index+1);
                // The add-variant button is always placed after the version thumbnails in the
                // rail.
                ReconcileBrowsingChildren(card.Rail,grouped.Items.Select(i=>(Control)card.Thumbnails[i.Id].Item2).Concat(new[]{(Control)card.Add}).ToArray());
                string? preferred=null;
                // A deleted platform record's response may arrive after the local reset. Keep
                // the generated thumbnail as a hint, but never replace a deliberate reset.
                if(preferredDeletedLook!=null&&!loaded.ContainsKey(preferredDeletedLook))preferred=preferredLookSelection;
                ShowBoard(card,GarmentStyleGallery.Select(grouped.Items,card.Selected,card.Slot,preferred),grouped.Id);
                // The hint is consumed once its look appears. Later renders then fall back to the
                // stored or default selection.
                if(preferred!=null&&grouped.Items.Any(i=>i.Id==preferred)){preferredLookSelection=preferredDeletedLook=null;}
            }
            // Cards follow lookGalleryOrder, where new styles were inserted at the front.
            var desired=lookGalleryOrder.Select(style=>(Control)lookGalleryCards[style].Frame).ToList();
            // With no styles, a single hint text takes the grid's place.
            if(desired.Count==0)desired.Add(Text("暂无完成结果。选择风格后生成搭配。",14,"#ADB4C7"));
            // Children are reordered in place and removed only when stale. Existing cards are not
            // detached, which preserves their loaded images and layout.
            foreach(var stale in lookGalleryGrid.Children.Where(x=>!desired.Contains(x)).ToArray())lookGalleryGrid.Children.Remove(stale);
            for(var index=0;index<desired.Count;index++){
                var currentIndex=lookGalleryGrid.Children.IndexOf(desired[index]);
                if(currentIndex!=index){if(currentIndex>=0)lookGalleryGrid.Children.RemoveAt(currentIndex);lookGalleryGrid.Children.Insert(index,desired[index]);}
            }
            ReconcileBrowsingChildren(generatedPanel,new Control[]{lookGalleryGrid});
            AttachLookGalleryViewport();
            ArrangeLookGallery(workspaceResults?.Bounds.Width??0);
        }
        private async Task ExtractBoardMaterials(JsonElement board){
            var id=garment;var version=detailRevision;
            var boardId=Id(board);
            // Only one unresolved material request per garment is allowed. A new extraction waits
            // until the earlier one succeeds, fails or is cancelled.
            if(pending.Any(x=>x.Garment==id&&x.Kind=="MATERIAL"&&x.State is not ("SUCCEEDED" or "FAILED" or "CANCELLED"))){throw new InvalidOperationException("素材提取仍待确认，请查询原任务。");}
            status.Text="正在识别可见搭配素材 · 免费";
            // After every await, CheckOwnership aborts if the user switched garment or detail
            // revision meanwhile. Results then never land on another item.
            var packages=await client.MaterialPackagesAsync(id,lifetime.Token);CheckOwnership(id,version);
            // Reopening an existing GenerationAsset.BoardId mapping is free and lets the UI
            // resume an asynchronous extraction. Exact mapping is server-authoritative.
            var package=Items(packages).FirstOrDefault(x=>S(x,"board_id")==boardId);
            // A new free preparation runs only when no package exists for this board or the
            // previous one failed without producing entries.
            if(package.ValueKind!=JsonValueKind.Object||(S(package,"state")=="FAILED"&&Entries(package).Length==0)){package=await client.PrepareMaterialsAsync(id,boardId,lifetime.Token);CheckOwnership(id,version);}
            // Without a package_id there is nothing to resume or charge against.
            if(package.ValueKind!=JsonValueKind.Object||S(package,"package_id").Length==0){throw new InvalidOperationException("识别结果尚未就绪，请刷新重试识别（免费）。");}
            await OpenMaterials(id);CheckOwnership(id,version);
            await RenderPackage(id,package);
            // A crash may have occurred after upload/boundary staging but before the
            // finalize ledger was persisted. Resume that exact job once, using the
            // returned entries; never submit a duplicate finalize for the same package.
            if(S(package,"state")=="LOCATION_FAILED"){await ResumeLocation(id,package);return;}
            if(S(package,"state")=="ATLAS_READY"){await FinishAtlas(id,package);return;}
            // Never ask/charge again while the result of this package is unknown; the
            // existing request query remains authoritative.
            if(S(package,"state")=="RESULT_UNKNOWN"){await QueryExistingMaterial(id,package);return;}
            if(S(package,"state")=="SUCCEEDED")return;
            await SelectMaterialExtraction(id,package);
        }
        private async Task SelectMaterialExtraction(string id,JsonElement package){
                var version=detailRevision;
                var packageId=S(package,"package_id");
                // The pending request stores the package id in its Style field. This check blocks
                // a second paid extraction of the same package while the first is unresolved.
                if(pending.Any(x=>x.Garment==id&&x.Kind=="MATERIAL"&&x.Style==packageId&&x.State is not ("SUCCEEDED" or "FAILED" or "CANCELLED"))){throw new InvalidOperationException("原提取任务仍待确认，请查询。");}
                // Entries explicitly marked unrecognized are excluded. Anything else, including a
                // missing flag, is offered.
                var entries=Entries(package).Where(x=>S(x,"recognized") is not ("false" or "False" or "0")).ToArray();
                // Between 1 and 8 selectable entries are accepted. Outside that range the user is
                // sent back to free recognition instead of being charged.
                if(entries.Length is < 1 or > 8)throw new InvalidOperationException("识别素材数量异常，请免费重新识别。");
                var body=Column(Text("抽取这套搭配的可见人物与单品，整套合计50分；后续定位、裁剪保存免费。",16,"#F2F3F5"));
                var checks=entries.Select(x=>new CheckBox{Name="GarmentExtractItem-"+S(x,"item_id"),Content=S(x,"name")+" · "+CategoryLabel(S(x,"category")),IsChecked=true}).ToArray();
                foreach(var check in checks)body.Children.Add(check);
                var ids=Array.Empty<string>();
                // The selection is read inside the confirm callback, while the checkboxes are
                // live. An empty selection throws there instead of proceeding.
                if(!await Dialog("确认整套素材提取",body,"GarmentExtractConfirm","确认抽取 · 50分",()=>{ids=entries.Where((_,index)=>checks[index].IsChecked==true).Select(x=>S(x,"item_id")).ToArray();if(ids.Length==0)throw new InvalidOperationException("请选择至少一个可见素材。");return Task.CompletedTask;}))return;
                CheckOwnership(id,version);
                // Each submission gets a fresh Guid as its request identity, so a retry after
                // confirmation is a distinct request.
                await StartBatch(new[]{new PendingRequest(id,"MATERIAL",Guid.NewGuid().ToString(),ids,0,packageId)});
                CheckOwnership(id,version);await LoadPackages(id);
        }
    }
}
