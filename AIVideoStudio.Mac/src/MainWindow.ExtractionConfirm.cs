/*
 * Runs the confirmation dialog for a paid style analysis or accessory extraction on the style
 * library detail view. It first records the detail version and photo id. It then reloads the style
 * and any pending journal submission, and from these sets the price, the photo limit and which
 * photos can be chosen. After every await it calls Check and tests Current, so results that arrive
 * after the view has moved on are dropped. Confirm passes the checked photos to
 * SubmitPaidExtractionAsync, and an optional free button recovers failed accessory jobs; a
 * recovered style is shown once the dialog closes.
 */
using Avalonia.Controls;using Avalonia.Interactivity;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window
{
 sealed partial class StyleLibraryView
 {
  async Task ConfirmPaidExtractionAsync(StyleLibraryStyle existing,bool analysis,int newAnalysisDepth)
  {
   Check();var version=detailVersion;var originalPhoto=photoId;
   // The view is stale as soon as either the detail version or the shown photo differs from the
   // values recorded above.
   bool Current()=>version==detailVersion&&originalPhoto==photoId;
   if(!Current())return;
   var journal=Journal(analysis);bool legacyAccessory=false;StyleLibraryStyle style;StyleExtractionSubmission? pending;
   try
   {
    style=await client.GetAsync(existing.StyleId,lifetime.Token);Check();if(!Current())return;
    pending=await journal.ReadAsync(style.StyleId,lifetime.Token);Check();if(!Current())return;
    // A pending entry in the non-analysis journal marks an older per-photo accessory request;
    // otherwise the code switches to AccessoryJournal below.
    legacyAccessory=!analysis&&pending is not null;
    if(!analysis&&!legacyAccessory)
    {
     journal=AccessoryJournal;pending=await journal.ReadAsync(style.StyleId,lifetime.Token);Check();if(!Current())return;
     await client.EnsureAccessoryExtractionSupportAsync(lifetime.Token);Check();if(!Current())return;
    }
   }
   catch(Exception) when(!Current()){return;}
   // Reached only when still current, because exceptions while stale return quietly.
   Update(style);var parentAnalysis=detailAnalysisAction;
   using var dialog=new OwnedForm(this,analysis?"确认提取风格":"确认提取搭配品","StyleLibraryPaidDialog",lifetime.Token);
   // A resumed request keeps its original depth, and older accessory requests allow at most 8
   // photos instead of 20.
   bool originalRequest=pending is not null;int depth=pending?.DepthVersion??newAnalysisDepth;int maxPhotos=legacyAccessory?8:20;
   int price;
   // Accessory extraction is a flat 50 cents; a resumed depth 4 or 5 analysis must carry its
   // confirmed price or the dialog fails.
   if(!analysis)price=50;
   else if(pending is not null)price=depth is 4 or 5?pending.ExpectedPriceCent??throw new InvalidOperationException("原分析请求缺少已确认费用，请保留记录核对。"):style.PendingAnalysisPriceCent??style.AnalysisPriceCent;
   else price=depth==5?StyleLightweightQuote.ConfirmedPrice(style):StyleAnalysisV4Quote.ConfirmedPrice(style);
   var retryFromJobId=pending?.RetryFromJobId;
   if(analysis&&pending is null)
   {
    if(depth==5)await client.GetLightweightAnalysisSupportAsync(price,lifetime.Token);
    else if(depth==4)
    {
     var support=await client.GetStyleAnalysisV4SupportAsync(price,false,lifetime.Token);
     // The retry preview is used only for a sequential flash quote of 50 cents. Its job id is
     // reused only if facts were saved, one call remains and the id parses to a non-empty GUID.
     if(support.IsSequentialFlash&&price==50)
     {
      var preview=await client.PreviewAnalysisRetryAsync(style.StyleId,style.Photos.Select(p=>p.PhotoId).ToArray(),lifetime.Token);
      if(preview.FactsSaved&&preview.RemainingCalls==1&&Guid.TryParse(preview.RetryFromJobId,out var retry)&&retry!=Guid.Empty)retryFromJobId=preview.RetryFromJobId;
     }
    }
    Check();if(!Current())return;
   }
   if(retryFromJobId is not null)dialog.Form.Children.Add(T(pending is null?"第一步逐图事实已保存。本次仅重试第二步整组提炼，完整结果成功后整组结算一次 ¥0.50。":"沿用原请求与已保存事实，只查询原请求，不重新提交第二步。",14));
   dialog.Form.Children.Add(T(analysis?$"整组 V{depth} 风格提取，共{price}分（¥{(decimal)price/100:0.00}）。1至20张参考图，不按张加价。保存整体风格、配色、廓形、关键元素、妆发气质与摄影语言；已有详细分析保留。报价变化后需重新确认。":legacyAccessory?"确认旧版原请求，每张 ¥0.50，保留原编号与照片。":"整组1至20张参考图一次提取，共50分（¥0.50），不按照片加价。只提取鞋包帽袜等搭配品，不修改风格分析；生成候选板后由你选择保存。",14));
   if(pending is not null)dialog.Form.Children.Add(T("RESULT_UNKNOWN / 上次结果待确认。继续使用原请求号与原照片，不创建新请求。",14));
   // Only accessory mode offers recovery, for distinct job ids of photos whose processing failed.
   var recoveryJobs=!analysis?style.Photos.Where(p=>p.Status=="PROCESSING_FAILED"&&!string.IsNullOrWhiteSpace(p.JobId)).Select(p=>p.JobId!).Distinct(StringComparer.Ordinal).ToArray():Array.Empty<string>();
   // Records the position before the photo checkboxes so the recovery notice and button can be
   // inserted above them later.
   int insertAt=dialog.Form.Children.Count;
   var choices=new List<(CheckBox Check,StyleLibraryPhoto Photo)>();
   foreach(var photo in style.Photos)
   {
    bool busy=analysis?AnalysisPending(photo):Pending(photo);
    string state=analysis?AnalysisPending(photo)?"正在分析 / 结果待确认":photo.AnalysisStatus=="FAILED"?"分析失败":photo.AnalysisStatus=="SUCCEEDED"||!string.IsNullOrWhiteSpace(photo.Summary)?"已分析":"待分析":PhotoStatus(photo);
    // Only new accessory requests let the user change the selection, and only for photos that are
    // not busy. A resumed request preselects its own photos, and analysis selects every photo.
    var check=new CheckBox{Name="StyleLibraryPaidPhoto-"+photo.PhotoId,Content=$"照片 {choices.Count+1} · {state}",IsEnabled=!analysis&&pending is null&&!busy,IsChecked=pending is not null?pending.PhotoIds.Contains(photo.PhotoId):analysis||!busy};
    choices.Add((check,photo));dialog.Form.Children.Add(check);
   }
   var fee=T("",18);fee.Name="StyleLibraryPaidFee";
   bool submitting=false;bool recovering=false;bool recoveryComplete=false;StyleLibraryStyle? recovered=null;var completedRecovery=new HashSet<string>(StringComparer.Ordinal);
   var confirm=B(pending is null?"确认费用并提交":"确认原请求","StyleLibraryPaidConfirm",()=>Task.CompletedTask);
   void UpdateFee()
   {
    // Older accessory requests charge per photo, so 3 photos at 50 cents cost 150 (¥1.50); other
    // modes charge the flat price.
    int count=choices.Count(c=>c.Check.IsChecked==true);int cost=legacyAccessory?count*price:price;
    fee.Text=$"共{cost}分（¥{(decimal)cost/100:0.00}）";
    confirm.IsEnabled=!submitting&&!recovering&&count>0&&count<=maxPhotos;
   }
   void OnChoiceChanged(object? sender,RoutedEventArgs e)=>UpdateFee();
   async void OnConfirmClick(object? sender,RoutedEventArgs e)
   {
    if(submitting||recovering||!Current())return;
    submitting=true;UpdateFee();
    // Errors are shown in the fee line only while the view is still current.
    try{await SubmitPaidExtractionAsync(style,journal,pending,analysis,depth,price,retryFromJobId,originalRequest,parentAnalysis,choices.Where(c=>c.Check.IsChecked==true).Select(c=>c.Photo).ToArray(),dialog,legacyAccessory);}
    catch(Exception ex) when(Current()){fee.Text=ex.Message;}
    catch(Exception){}
    finally{submitting=false;UpdateFee();}
   }
   if(recoveryJobs.Length!=0)
   {
    var recover=B("免费恢复原任务","StyleLibraryFreeRecover",()=>Task.CompletedTask);
    dialog.Form.Children.Insert(insertAt,T("原任务已经出图，但后处理失败。可免费恢复原结果，不会重新提交或扣费。",12));
    dialog.Form.Children.Insert(insertAt+1,recover);
    recover.Click+=async(_,_)=>
    {
     if(recovering||recoveryComplete||!Current())return;
     recovering=true;recover.IsEnabled=false;UpdateFee();
     // completedRecovery builds up across clicks, and recovery counts as complete only when it
     // holds every job id.
     try{recovered=await RecoverFailedJobsAsync(style,recoveryJobs,completedRecovery);recoveryComplete=completedRecovery.Count==recoveryJobs.Length;}
     catch(Exception ex) when(Current()){fee.Text=ex.Message;}
     catch(Exception){}
     finally{recovering=false;recover.IsEnabled=!recoveryComplete;UpdateFee();}
    };
   }
   // Handlers are attached only after every checkbox exists, and UpdateFee then sets the starting
   // total and button state.
   foreach(var (check,_) in choices)check.IsCheckedChanged+=OnChoiceChanged;
   UpdateFee();
   confirm.Click+=OnConfirmClick;
   await dialog.Show(new StackPanel{Children={fee}},confirm,null,recoveryJobs.Length!=0?"关闭":"取消");
   if(recovered is not null&&Current()){ShowDetail(recovered);status.Text="已请求免费恢复原任务，没有重新提交或扣费。";}
  }
 }
}
