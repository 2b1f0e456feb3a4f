using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window{ 
private sealed partial class DetailProductionView
{
    async void Template(object? x,RoutedEventArgs e)
        {
            try{ var folders=await ((TopLevel)owner).StorageProvider.OpenFolderPickerAsync(new(){Title="选择参数化模板包目录",AllowMultiple=false});var folder=folders.FirstOrDefault()?.TryGetLocalPath(); if(string.IsNullOrWhiteSpace(folder))return; var saved=PrivateDetailTemplateStore.ImportPack(scope,SignedInEmail,folder,"hu-original-v1",string.IsNullOrWhiteSpace(name.Text)?Path.GetFileName(folder):name.Text,brand.Text??""); await Load();statusText.Text="已导入："+saved.Name;}catch(Exception ex){statusText.Text=ex.Message;}
        }
async Task Load()
        {
            LoadPrivateTemplates();
            RefreshTemplatePicker();
            list.ItemsSource=privateTemplates.Select(item=>"我的模板 · "+item.Name).ToArray();
            // Keeps the previous selection clamped into range, or -1 when the list is empty.
            list.SelectedIndex=privateTemplates.Count==0?-1:Math.Min(Math.Max(0,list.SelectedIndex),privateTemplates.Count-1);
            await Task.CompletedTask;
        }
/// <summary>
/// A stale ticket or a disposed view ignores the change. Restore runs only when idle and attached
/// to a visual tree.
/// </summary>
private void ChangeScope(long ticket,string nextScope){if(disposed||ticket!=Interlocked.Read(ref epoch))return;operation?.Cancel();scope=nextScope;products.Clear();Render();restored=false;if(operation is null&&Root.GetVisualRoot() is not null){restored=true;Restore();}}
private void Editor(Product row){var e=new Expander{IsExpanded=row.EditorExpanded,Header=row.Title,Content=BuildFactsEditorBody(row)};e.PropertyChanged+=(_,ev)=>{if(ev.Property==Expander.IsExpandedProperty){row.EditorExpanded=e.IsExpanded;if(e.IsExpanded&&e.Content is null)e.Content=BuildFactsEditorBody(row);}};}
private async Task AutomaticJob(long version,CancellationToken token,bool analyzeOnly=false,Product? product=null)
        {
            // Only checked rows are taken, or just the given row when one is passed. Analyze-only
            // runs also skip rows on the blank template and rows whose template no longer
            // resolves.
            var selected=products.Where(x=>(product is null?x.Selected.IsChecked.GetValueOrDefault():x==product)&&(!analyzeOnly||x.TemplateId!="blank-detail-v1"&&ResolveTemplate(x.TemplateId)is not null)).ToArray();
            if(selected.Length==0)throw new InvalidOperationException("请先添加并勾选商品文件夹。");
            var service=Service();
            // The configured concurrency is held to 1–6. The same value bounds both the quote
            // requests and the parallel run.
            var concurrency=Math.Clamp(AIVideoStudio.App.Services.Settings.DetailProductionConcurrency,1,6);
            using var quoteGate=new SemaphoreSlim(concurrency,concurrency);
            var items=await Task.WhenAll(selected.Select(async productRow=>{
                await quoteGate.WaitAsync(token).ConfigureAwait(false);
                try{
                    var bareTitle=owner.UserMessage(ServerTitleContext.DetailProductionDefault,null);
                    // A title that is empty or still equals the default server title is replaced
                    // with the folder name. The layout-only flag is set only for blank-template
                    // rows that already have a document.
                    return new DetailProductionAutomaticWorkItem(Scope(),SignedInEmail,productRow.Work,productRow.TemplateId,string.IsNullOrWhiteSpace(productRow.Title)||productRow.Title==bareTitle?productRow.Work.Name:productRow.Title,productRow.Custom,productRow.FactsOrigin,!analyzeOnly,productRow.TemplateId=="blank-detail-v1"&&productRow.DocumentPath is not null,await service.EstimateAsync(productRow.Work,!analyzeOnly),null);
                }finally{quoteGate.Release();}
            }));
            // A missing quote counts as zero, and the total is in cents. For example, 1250 + 899
            // gives 2149, shown as ¥21.49.
            Check(version,token);var total=items.Sum(x=>x.Quote?.TotalCent??0);
            var dialog=AppDialogs.Create(owner,new("确认详情制作",$"{items.Length} 款商品，分析费用上限 ¥{total/100m:0.00}。\n{(analyzeOnly?"本次重新识别会按确认报价收费，保留手动确认值；取消不会提交分析。":"已识别资料与本机排版不重复收取分析费用。")}",AppDialogKind.Confirmation,analyzeOnly?"确认识别资料":"确认生成",null,"取消",automationIdentifier:"DetailConfirmation",primaryAutomationIdentifier:"DetailConfirm",secondaryAutomationIdentifier:"DetailCancel"));
            // If cancellation happens while the dialog is open, the dialog is closed on the UI
            // thread as a Cancel. This keeps the await below from hanging.
            using var cancelRegistration=token.Register(()=>Dispatcher.UIThread.Post(()=>{if(dialog.IsVisible)dialog.Close(AppDialogResult.Cancel);}));
            // Anything other than the primary button leaves the method before any analysis is
            // submitted.
            if(await dialog.ShowDialog<AppDialogResult>(owner)!=AppDialogResult.Primary)return;
            Check(version,token);
            var results=await DetailProductionParallelWorkflow.RunAsync(concurrency,service,items,Scope,async(item,facts,ct)=>{
                // Facts are saved as each item finishes, so partial progress survives a later
                // failure. Status text is written only while the epoch still matches this run.
                Check(version,ct);var row=selected.Single(x=>x.Work==item.WorkDirectory);row.Facts=facts;await SaveFacts(row,ct);Check(version,ct);},token,update=>{if(version==epoch)status.Text=$"{update.Index}/{update.Total} · {update.TaskName} · {update.Stage}";},analyzeOnly,async(item,facts,ct)=>{Check(version,ct);var row=selected.Single(x=>x.Work==item.WorkDirectory);row.Facts=facts;await SaveFacts(row,ct);row.Message="资料已识别，可编辑确认或直接生成";});
            Check(version,token);
            // Failed rows keep their facts. Their message lists the missing requirements, or shows
            // the error.
            foreach(var result in results){var row=selected.Single(x=>x.Work==result.Item.WorkDirectory);if(result.Facts is not null){row.Facts=result.Facts;await SaveFacts(row,token);Check(version,token);}if(!result.Succeeded)row.Message=result.NeedsSupplement?"待补充："+string.Join("、",result.MissingRequirements.Select(x=>x.Label)):result.Error;}
            status.Text=$"已完成 {results.Count(x=>x.Succeeded)}/{results.Count} 款；未完成项保留，可补充后继续。";
            Render();
        }
}
}
