/*
 * Drives the generation panel of the garment library: it turns style selection, pending requests
 * and team activity into fee text, step hints and button states. It also handles pausing and
 * removing stuck generation placeholders. Local `pending` requests are merged with server-side
 * `groupActivity` for display, and each change to `pending` is saved with `SavePending`, with the
 * in-memory list rolled back if the save throws. After each await, the code checks ownership
 * against the garment id and `detailRevision` captured before the call. The rest manages the look
 * gallery: Delete-key handling, the next selection after a delete, responsive column layout, and
 * teardown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac
{
public sealed partial class MainWindow : Window {
  private sealed partial class GarmentLibraryView
  {
    // Shows how many styles are chosen; "全选" stays enabled only while a listed style is not yet
    // chosen.
    private void UpdateStyleSelectionDisplay()
    {
      styleSelectedCount.Text = selectedStyles.Count == 0 ? "未选择" : $"已选 {selectedStyles.Count} 个";
      if (selectAllStyles != null) selectAllStyles.IsEnabled = styleChoiceCards.Keys.Any(id => !selectedStyles.Contains(id));
    }
    private void UpdateGenerationFee()
    {
      // Refreshes the selection count first, so a single call keeps both displays in step after
      // any selection or request change.
      UpdateStyleSelectionDisplay();
      var ready = ReadyBoardStyles();
      // An empty variant box counts as one output per style.
      var perStyle = (int)(variants.Value ?? 1);
      // Selected styles that `ReadyBoardStyles` leaves out are reported as already generating. For
      // example, 5 selected, 3 ready and 2 variants gives 6 images, a total of 300 points, and 2
      // styles skipped.
      var alreadyPending = selectedStyles.Count - ready.Length;
      var outputs = ready.Length * perStyle;
      generationFee.Text = $"{ready.Length} 个风格 · 共 {outputs} 张" + (alreadyPending > 0 ? $" · {alreadyPending}个正在生成" : "");
      generationTotalFee.Text = $"合计 {outputs*50} 分";
      // The step hint is chosen in order: preparing, then no source material, then no ready style,
      // then everything ready.
      generationStage.Text=generationPreparing?"✓ 素材  ›  ✓ 风格  ›  正在确认费用…":primarySources.Length==0?"1 选素材  ›  2 选风格  ›  3 确认生成":ready.Length==0?"✓ 素材  ›  2 选风格  ›  3 确认生成":"✓ 素材  ›  ✓ 风格  ›  3 确认生成";
      generationFeeDetail.Text=alreadyPending>0?$"每张 50 分 · {alreadyPending} 个正在生成的风格将跳过，不重复提交":"每张 50 分 · 仅对实际提交的生成计费";
      if (boardsButton!=null)
      {
        boardsButton.Content=ready.Length!=0?$"生成 {outputs} 张搭配图":"请先选择风格";
        // In pairing mode (index 1) generation also needs a companion JSON object. Any saved
        // `journalError` blocks new submissions until it is cleared.
        var pairingReady=pairMode?.SelectedIndex!=1||companion.ValueKind==System.Text.Json.JsonValueKind.Object;boardsButton.IsEnabled=journalError==null&&!Archived(product)&&pairingReady&&ready.Length!=0&&!generationPreparing;ToolTip.SetTip(boardsButton,alreadyPending>0?"正在生成的风格不会重复提交，其他选中风格可继续生成。":"生成选中风格的搭配图");
      }
      // Analysis stays disabled while an ANALYSIS request for this garment is in a non-terminal
      // state, so it cannot be submitted twice.
      if(analyzeButton!=null){analyzeButton.IsEnabled=journalError==null&&!generationPreparing&&References(records,true).Any(PrimaryMaterial)&&!pending.Any(x=>x.Garment==garment&&x.Kind=="ANALYSIS"&&x.State is not("SUCCEEDED" or "FAILED" or "CANCELLED"));}
    }
    /// <summary>
    /// True for a successful board-type request that is not yet confirmed archived and whose
    /// look/operation pair is not found among the loaded records.
    /// </summary>
    private bool AwaitingBoardArchive(PendingRequest request) => request.State is "SUCCEEDED" && !request.ArchiveConfirmed && request.Kind is "BOARD" or "CLIENT_BOARD" or "DIRECTOR_LOOK" &&
      !CloudGarmentClient.HasArchivedBoard(request.Garment, System.Text.Json.JsonSerializer.SerializeToElement(new {
        lookId = request.Look,
        operationId = request.Operation
      }), records);
    private async Task RefreshGenerationRecords(string id, long version)
    {
      CheckOwnership(id, version);
      await ReloadGeneratedRecords(id);
    }
    private void StoreGenerationQueryError(PendingRequest request,string error)
    {
      // Looks the request up by key again, because the caller's copy may be stale. Errors for
      // requests that have already succeeded or been cancelled are dropped; failed ones still
      // record the message.
      var current=pending.FirstOrDefault(x=>x.Key==request.Key);
      if(current is null||current.State is "SUCCEEDED" or "CANCELLED")return;
      ReplacePending(current with{Error=error,PollingPaused=true});
      try
      {
        SavePending();
      }
      catch(System.Exception exception)
      {
        // On a save failure the in-memory change is undone and `journalError` is set. This
        // disables the generate and analyze buttons through `UpdateGenerationFee`.
        ReplacePending(current);
        journalError="任务记录保存失败，已暂停新提交："+exception.Message;
        UpdateGenerationFee();
      }
      if(Active&&garment==current.Garment)
        status.Text=AIVideoStudio.Core.Services.GarmentGenerationProgress.ErrorDetail(error);
    }
    private static bool BoardRequest(PendingRequest x)=>x.Kind is "BOARD" or "CLIENT_BOARD" or "DIRECTOR_LOOK";
    /// <summary>
    /// Local non-hidden requests come first, then remote team items for the same garment that do
    /// not match a local request by key or by a non-empty operation id. This keeps each task from
    /// showing twice.
    /// </summary>
    private IEnumerable<PendingRequest> VisibleGenerationRequests()=>pending.Where(x=>!x.Hidden).Concat(groupActivity.Where(remote=>!pending.Any(local=>local.Garment==remote.Garment&&(local.Key==remote.Key||(!string.IsNullOrEmpty(remote.Operation)&&local.Operation==remote.Operation)))));
    private async Task LoadGroupActivity(string id,long version)
    {
      try
      {
        // Ownership is rechecked right after the await, so a response for a garment that is no
        // longer current is not applied.
        var activity=await client.GetGroupStyleActivityAsync(id,lifetime.Token);CheckOwnership(id,version);
        if(!activity.TryGetProperty("items",out var items)||items.ValueKind != System.Text.Json.JsonValueKind.Array)return;
        // Operations the server reports as dismissed hide their removable local placeholders and
        // pause polling for them. If saving fails, the hidden flags are reverted and the exception
        // falls through to the general catch below.
        if(activity.TryGetProperty("dismissed_operation_ids",out var dismissed)&&dismissed.ValueKind==System.Text.Json.JsonValueKind.Array){var ids=dismissed.EnumerateArray().Where(x=>x.ValueKind==System.Text.Json.JsonValueKind.String).Select(x=>x.GetString()!).ToHashSet();var changed=pending.Where(x=>x.Garment==id&&CanRemoveGenerationPlaceholder(x)&&ids.Contains(x.Operation!)&&(!x.Hidden||!x.PollingPaused)).ToArray();foreach(var request in changed)ReplacePending(request with{Hidden=true,PollingPaused=true});if(changed.Length > 0){try{SavePending();}catch{foreach(var request in changed)ReplacePending(request);throw;}}}
        // The remote list is rebuilt from scratch on each load, so entries missing from the
        // response disappear.
        groupActivity.Clear();
        foreach(var item in items.EnumerateArray())
        {
          var key=S(item,"request_key");if(string.IsNullOrEmpty(key))continue;
          var operationId=S(item,"operation_id");
          var state=S(item,"state");
          var lookId=S(item,"look_id");
          // When the server gives no look id, one is recovered from already-archived board records
          // by operation id.
          if(lookId.Length==0&&operationId.Length>0)
            lookId=AIVideoStudio.Core.Services.CloudGarmentClient.FindArchivedBoardLook(id,operationId,records)??"";
          // The server state "UNKNOWN" is mapped to the local "RESULT_UNKNOWN", and the pause flag
          // is true only when `autoRecoveryPaused` is the JSON literal true.
          groupActivity.Add(new(id,"BOARD",key,[],1,S(item,"style_id"),operationId.Length==0?null:operationId,
            state=="UNKNOWN"?"RESULT_UNKNOWN":state,"AUTO",S(item,"error"),"FEMALE",10,null,1,1,null,null,false,
            lookId.Length==0?null:lookId,null,0,null,0,0,null,null,null,false,
            item.TryGetProperty("autoRecoveryPaused",out var paused)&&paused.ValueKind==System.Text.Json.JsonValueKind.True,false,false));
        }
      }
      catch(System.OperationCanceledException)
      {
        // Cancellation propagates unchanged. Other failures only update the status text, and only
        // if the same garment and revision are still shown.
        throw;
      }
      catch(System.Exception exception)
      {
        if(Active&&garment==id&&detailRevision==version)
          status.Text="团队任务暂未刷新，可稍后重试："+exception.Message;
      }
    }
    /// <summary>
    /// Failed requests are always removable; board requests are also removable once the progress
    /// helper considers them paused.
    /// </summary>
    private static bool CanRemoveGenerationPlaceholder(PendingRequest x)=>x.State=="FAILED"||(BoardRequest(x)&&GarmentGenerationProgress.IsPaused(x.State,x.Error,x.PollingPaused));
    private Task PauseGeneration(PendingRequest request)
    {
      CheckOwnership(request.Garment,null);
      var current=pending.FirstOrDefault(x=>x.Key==request.Key);
      // Requests that are missing or in a terminal state are left alone.
      if(current is null||current.State is "SUCCEEDED" or "FAILED" or "CANCELLED")return Task.CompletedTask;
      ReplacePending(current with{PollingPaused=true});
      try{SavePending();}catch{ReplacePending(current);throw;}
      RenderGeneratedGallery();status.Text="已暂停本机自动续查。原任务和费用记录保留，可手动查询。";
      return Task.CompletedTask;
    }
    private async Task RemoveGenerationPlaceholders(string key=null)
    {
      var id=garment;
      if(id==null)return;
      var version=detailRevision;
      // With no key, every removable board request for the current garment is selected; with a
      // key, only that one request.
      var requests=VisibleGenerationRequests().Where(x=>x.Garment==id&&CanRemoveGenerationPlaceholder(x)&&(key==null?BoardRequest(x):x.Key==key)).ToArray();
      if(requests.Length==0)return;
      // Cancelling the confirmation dialog leaves everything unchanged.
      if(!await Dialog("移除异常占位",MainWindow.Text($"移除 {requests.Length} 条占位并停止本机自动续查。原任务和费用记录保留；此操作不会取消云端生成、退款或重新生成。",14,"#F2F3F5"),"GarmentRemovePendingConfirm","确认移除"))return;
      CheckOwnership(id,version);
      // Only failed or unknown-result requests that have an operation id and are not of kind
      // CLIENT_BOARD are dismissed on the server. They are sent in batches of 256, so 600 ids make
      // three calls (256, 256, 88), with ownership checked after each.
      var operationIds=requests.Where(x=>x.Kind!="CLIENT_BOARD"&&x.State is "FAILED"or"RESULT_UNKNOWN"&&!string.IsNullOrEmpty(x.Operation)).Select(x=>x.Operation!).Distinct().ToArray();
      foreach(var identifiers in operationIds.Chunk(256))
      {
        await client.DismissFailedGarmentRequestsAsync(id,identifiers,lifetime.Token);
        CheckOwnership(id,version);
      }
      // The full list is snapshotted so that a failed save restores every request hidden below.
      var snapshot=pending.ToArray();
      var keys=requests.Select(x=>x.Key).ToHashSet();
      foreach(var item in pending.Where(x=>x.Garment==id&&keys.Contains(x.Key)).ToArray())ReplacePending(item with{Hidden=true,PollingPaused=true});
      try
      {
        SavePending();
      }
      catch
      {
        pending.Clear();pending.AddRange(snapshot);
        throw;
      }
      // Team entries are dropped only after the save succeeds, so they stay listed if it throws.
      groupActivity.RemoveAll(x=>x.Garment==id&&keys.Contains(x.Key));
      RenderGeneratedGallery();UpdateGenerationFee();status.Text=$"已移除 {requests.Length} 条占位，原任务记录保留。";
    }
    private Control[] GenerationRequestActions(PendingRequest request)
    {
      var actions=new List<Control>();
      // Pause is offered only for requests held locally that are non-terminal and not already
      // paused; team-only items never get it.
      if(pending.Any(x=>x.Key==request.Key)&&request.State is not("SUCCEEDED"or"FAILED"or"CANCELLED")&&!GarmentGenerationProgress.IsPaused(request.State,request.Error,request.PollingPaused))actions.Add(Action("GarmentPause-"+request.Key,"暂停自动续查",()=>PauseGeneration(request)));
      if(CanRemoveGenerationPlaceholder(request))actions.Add(Action("GarmentRemovePending-"+request.Key,request.State == "FAILED"?"移除失败记录":"移除异常占位",()=>RemoveGenerationPlaceholders(request.Key)));
      return actions.ToArray();
    }
    private string RememberNextLookSelection(string id)
    {
      foreach(var state in lookGalleryCards.Values)
      {
        var removed=state.Items.FindIndex(item=>item.Id==id);
        if(removed<0)continue;
        preferredDeletedLook=id;
        // Prefers the item after the removed one, then the one before. With items A, B, C,
        // removing B selects C and removing C selects B, while a lone item yields null.
        return (preferredLookSelection=state.Items.ElementAtOrDefault(removed+1)?.Id??state.Items.ElementAtOrDefault(removed-1)?.Id);
      }
      return null;
    }
    // Delete uses the existing guarded delete action for the selected card.
    private async void LookGalleryKeyDown(object sender, KeyEventArgs e)
    {
      // Delete acts only with no modifiers, on the active look-board tab outside trash and
      // material views, while no model operation is busy and the product is not archived.
      if(e.Handled||e.Key!=Key.Delete||e.KeyModifiers!=KeyModifiers.None||Active==false||materialsActive||generatedTab!="LOOK_BOARD"||lookTrash||modelManagementBusy||Archived(product))return;
      // Presses that come from a text box or anything inside one are ignored, so text editing
      // keeps its own Delete.
      if(e.Source is not Control source||source is TextBox||source.GetVisualAncestors().OfType<TextBox>().Any())return;
      var card=lookGalleryCards.Values.FirstOrDefault(state=>ReferenceEquals(source,state.Frame)||source.GetVisualAncestors().Contains(state.Frame));
      var id=card?.Selected;
      // Only a selected card item that has completed can be deleted.
      if(id==null||!card.Items.Any(item=>item.Id==id&&item.Completed))return;
      var asset=records.FirstOrDefault(item=>Id(item)==id&&OwnedGalleryAsset(item)&&!Deleted(item));
      if(asset.ValueKind!=System.Text.Json.JsonValueKind.Object)return;
      // The event is marked handled only once a deletable owned asset is found.
      e.Handled=true;
      await owner.Safe(()=>ChangeGalleryTrash(asset,"delete"));
    }
    private void CloseLookGalleryMenus(){foreach(var menu in lookBoardMenus.Values)menu.Hide();}
    private void ReleaseLookBoard(Control board)
    {
      if(lookBoardMenus.Remove(board,out var menu))menu.Hide();
      ReleaseGeneratedPhotos(board);
    }
    private void AttachLookGalleryViewport()
    {
      // The handler is attached only when the viewport instance changes, so `SizeChanged` is never
      // subscribed twice.
      if(ReferenceEquals(lookGalleryViewport,workspaceResults))return;
      if(lookGalleryViewport!=null)lookGalleryViewport.SizeChanged-=LookGalleryViewportChanged;
      lookGalleryViewport=workspaceResults;
      if(lookGalleryViewport!=null)lookGalleryViewport.SizeChanged+=LookGalleryViewportChanged;
    }
    private void LookGalleryViewportChanged(object sender,SizeChangedEventArgs args)=>ArrangeLookGallery(args.NewSize.Width);
    private void ArrangeLookGallery(double width)
    {
      // Layout runs only while the look-board grid is hosted in the generated panel on the
      // non-trash look tab.
      if(generatedTab!="LOOK_BOARD"||lookTrash||!ReferenceEquals(lookGalleryGrid.Parent,generatedPanel))return;
      // Widths of 1000 or more give two star-sized columns; anything narrower gives one.
      var columns=width>=1000?2:1;
      if(lookGalleryGrid.ColumnDefinitions.Count!=columns){lookGalleryGrid.ColumnDefinitions.Clear();for(var column=0;column<columns;column++)lookGalleryGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));}
      // Rows are rounded up: five cards in two columns need (5+1)/2 = 3 rows.
      var rows=(lookGalleryGrid.Children.Count+columns-1)/columns;
      if(lookGalleryGrid.RowDefinitions.Count!=rows){lookGalleryGrid.RowDefinitions.Clear();for(var row=0;row<rows;row++)lookGalleryGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));}
      // Cards fill row by row, so with two columns card 4 lands in column 0, row 2.
      for(var index=0;index<lookGalleryGrid.Children.Count;index++){Grid.SetColumn(lookGalleryGrid.Children[index],index%columns);Grid.SetRow(lookGalleryGrid.Children[index],index/columns);}
    }
    private void ClearLookGallery()
    {
      CloseLookGalleryMenus();
      foreach(var state in lookGalleryCards.Values)
      {
        ReleaseGeneratedPhotos(state.Frame);
        // Board menus are hidden and board photos released before the card dictionaries are
        // cleared.
        foreach(var item in state.Boards.Values)ReleaseLookBoard(item.Item2);
        state.Main.Content=null;
      }
      lookBoardMenus.Clear();
      lookGalleryCards.Clear();
      lookGalleryOrder.Clear();
      lookGalleryContext=null;
      preferredLookSelection=preferredDeletedLook=null;
      lookGalleryGrid.Children.Clear();
      // The viewport handler is detached so that later size changes no longer rearrange a cleared
      // grid.
      if(lookGalleryViewport!=null)lookGalleryViewport.SizeChanged-=LookGalleryViewportChanged;
      lookGalleryViewport=null;
    }
  }
}
}
