/*
 * Handles the look-board gallery of a garment library view. It loads a small sample preview under
 * a shared gate, decides which gallery assets and pending requests count as boards, and builds
 * gallery items, ordering keys and change fingerprints for them. It also shows a chosen board,
 * caching each card with its fingerprint in state.Boards. Most methods compare a caller's garment
 * id, detail revision and generation with the current fields, so work from an earlier view is
 * dropped.
 */
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window
{
 sealed partial class GarmentLibraryView
 {
  async Task Sample(object?sender,Avalonia.Input.TappedEventArgs e)
  {
   bool entered=false;
   try
   {
    // entered is set only after the wait succeeds, so a wait cancelled by the token never releases
    // a slot it did not take.
    await gate.WaitAsync(operation.Token);entered=true;
    Check();
    JsonElement sample=style.GetProperty("sample_board");string path=await BrowsingThumbnail(S(sample,"garment_id"),sample,operation.Token);Check();
    // Rechecked after the await because the view may have closed while the thumbnail was fetched.
    if(closed)return;
    using FileStream f=File.OpenRead(path);var b=Bitmap.DecodeToWidth(f,120,Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
    // Once decoded, the bitmap goes to the images list when the view is still current, and is
    // disposed here otherwise.
    if(closed||!Current())
     b.Dispose();
    else
    {
     image.Source=b;images.Add((image,b));box.IsEnabled=true;
    }
   }catch(OperationCanceledException){}catch(Exception)
   {
    // Cancellation is swallowed silently; other failures show a tooltip only if the view is still
    // current.
    if(!closed&&Current())
     ToolTip.SetTip(image,"示例暂不可用，请重新打开后重试。");
   }
   finally
   {
    if(entered)gate.Release();
   }
  }
  bool LookBoardAsset(JsonElement x)=>OwnedGalleryAsset(x)&&S(P(x),"asset_type")=="LOOK_BOARD"&&!Deleted(x);
  /// <summary>
  /// A succeeded request stays open only while AwaitingBoardArchive holds; cancelled requests are
  /// never open.
  /// </summary>
  bool OpenBoardRequest(PendingRequest x,string id)=>x.Garment==id&&(x.Kind=="BOARD"||x.Kind=="CLIENT_BOARD"||x.Kind=="DIRECTOR_LOOK")&&x.State!="CANCELLED"&&(x.State!="SUCCEEDED"||AwaitingBoardArchive(x));
  GarmentStyleGallery.Item BoardItem(JsonElement asset)
  {
   var look=records.FirstOrDefault(x=>Id(x)==S(asset,"parent_id"));
   // Completed boards take their slot from the parent look id, not the asset id.
   return new GarmentStyleGallery.Item(Id(asset),S(P(look),"style_id"),boardOrder.Slot(S(asset,"parent_id"),true),true);
  }
  GarmentStyleGallery.Item RequestItem(PendingRequest x)=>new GarmentStyleGallery.Item(x.Key,x.Style??"",boardOrder.Slot(x.Key,false),false);
  /// <summary>
  /// Uses the same keys as BoardItem and RequestItem: parent_id for completed boards, the request
  /// key for pending ones.
  /// </summary>
  int BoardPosition(GarmentStyleGallery.Item x,Dictionary<string,JsonElement> assets)=>boardOrder.Position(x.Completed?S(assets[x.Id],"parent_id"):x.Id,x.Completed);
  bool Unordered(string x)=>!lookGalleryOrder.Contains(x);
  string BoardFingerprint(JsonElement asset)
  {
   var look=records.FirstOrDefault(x=>Id(x)==S(asset,"parent_id"));
   var styleRecord=records.FirstOrDefault(x=>Id(x)==S(P(look),"style_id"));
   // Joins the raw JSON of the asset, its look and the look's style, so a change in any of them
   // alters the result; a missing record adds empty text.
   return asset.GetRawText()+(look.ValueKind==JsonValueKind.Object?look.GetRawText():"")+(styleRecord.ValueKind==JsonValueKind.Object?styleRecord.GetRawText():"");
  }
  /// <summary>
  /// Pending items are fingerprinted by serializing the whole request.
  /// </summary>
  string ItemFingerprint(GarmentStyleGallery.Item x,Dictionary<string,JsonElement> assets,Dictionary<string,PendingRequest> tasks)=>x.Completed?BoardFingerprint(assets[x.Id]):JsonSerializer.Serialize(tasks[x.Id]);
  bool LookGalleryCurrent(string id,long version,long generation)=>Active&&garment==id&&detailRevision==version&&generation==generatedRevision&&generatedTab=="LOOK_BOARD"&&!lookTrash;
  Control CardFrame(string x)=>lookGalleryCards[x].Frame;
  /// <summary>
  /// A board counts as changed when no version was recorded or its cached fingerprint differs.
  /// </summary>
  bool BoardChanged(string x,Dictionary<string,string> versions)=>!versions.ContainsKey(x)||state.Boards[x].Item1!=versions[x];
  Control Thumbnail(GarmentStyleGallery.Item x)=>state.Thumbnails[x.Id].Item2;
  void ShowBoard(GarmentStyleGallery.Item chosen,string id,long version,long generation,GarmentStyleGallery.GroupedStyle grouped)
  {
   // Drops a call from a stale garment, revision, generation or tab.
   if(garment!=id||version!=detailRevision||generation!=generatedRevision||generatedTab!="LOOK_BOARD"||lookTrash)return;
   if(!state.Items.Any(x=>x.Id==chosen.Id))return;
   // Builds the card once and caches it with its fingerprint; a missing record or task leaves the
   // display unchanged.
   if(!state.Boards.TryGetValue(chosen.Id,out var shownBoard))
   {
    var record=records.FirstOrDefault(x=>Id(x)==chosen.Id);
    var task=pending.FirstOrDefault(x=>x.Key==chosen.Id);
    if(chosen.Completed?record.ValueKind!=JsonValueKind.Object:task==null)return;
    var fingerprint=chosen.Completed?BoardFingerprint(record):JsonSerializer.Serialize(task);
    Control card=chosen.Completed?BoardCard(record,generation):PendingCard(task!);
    shownBoard=(fingerprint,card);state.Boards[chosen.Id]=shownBoard;
   }
   if(state.Main.Content!=shownBoard.Item2)state.Main.Content=shownBoard.Item2;
   // The epoch advances only when the selection actually moves to another board.
   if(state.Selected!=chosen.Id)lookSelectionEpoch++;
   state.Selected=chosen.Id;state.Slot=chosen.Slot;
   // Remembers the selection per garment and group under the key "garment:group".
   gallerySelection[$"{id}:{grouped.Id}"]=(chosen.Id,chosen.Slot);state.Add.IsEnabled=chosen.Completed&&!Archived(product)&&journalError==null;
   foreach(var(key,entry)in state.Thumbnails)
   {
    // Every thumbnail is reset, so the earlier highlight is cleared.
    entry.Item2.BorderThickness=new(2);entry.Item2.BorderBrush=key==chosen.Id?Avalonia.Media.Brush.Parse("#9D87F4"):Brushes.Transparent;
   }
  }
  async Task AddVariantAsync(string id,long version,long generation)
  {
   CheckOwnership(id,version);
   // A stale tab, trash view or detached card is treated as cancellation, not as an error.
   if(generation!=generatedRevision||generatedTab!="LOOK_BOARD"||lookTrash||TopLevel.GetTopLevel(card.Main)==null)throw new OperationCanceledException();
   var source=records.FirstOrDefault(x=>Id(x)==card.Selected&&!Deleted(x));
   if(source.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("请先选择一张已完成搭配。");
   await AddVariantAsync(source);
  }
  void RailSizeChanged(object?sender,SizeChangedEventArgs e)
  {
   // Caps the rail at 520 or the new height, whichever is smaller; zero heights are ignored.
   if(e.NewSize.Height>0)railScroll.MaxHeight=Math.Min(520,e.NewSize.Height);
  }
  Task SelectThumbnail(Button button,GarmentStyleGallery.Item item,string id,long version,long generation,GarmentStyleGallery.GroupedStyle grouped)
  {
   // Acts only while the button is attached and is still the registered thumbnail for the item.
   if(TopLevel.GetTopLevel(button)!=null&&state.Thumbnails.TryGetValue(item.Id,out var current)&&current.Item2==button)
    ShowBoard(GarmentStyleGallery.Select(state.Items,item.Id,item.Slot,null),id,version,generation,grouped);
   return Task.CompletedTask;
  }
  async Task<string> PreviewPath(string id,JsonElement asset,CancellationToken ct)
  {
   return await BrowsingThumbnail(id,asset,ct);
  }
  void CheckMaterialLoad(string id,long version,long requestVersion,CancellationToken ct)
  {
   ct.ThrowIfCancellationRequested();
   CheckOwnership(id,version);
   // A newer material load or inactive materials also cancel this one.
   if(!materialsActive||materialLoadRevision!=requestVersion)throw new OperationCanceledException(ct);
  }
  bool AtlasReady(JsonElement p)=>S(p,"atlas_asset_id").Length>0&&Entries(p).Any(x=>S(x,"state")=="ATLAS_READY")&&!atlasErrors.ContainsKey(S(p,"atlas_asset_id"));
  bool InSelectedPackage(JsonElement x)=>S(x,"package_id")==selectedPackage;
  bool MaterialCurrent(string id,long detailVersion,long materialVersion)=>Active&&garment==id&&detailRevision==detailVersion&&materialsActive&&materialRevision==materialVersion;
 }
}
