/*
 * Builds the subaccount inspector in the management view and the helpers around it. The inspector
 * shows a header with an enable toggle, a quota summary, a quota editor, a permission checkbox and
 * action buttons, and each action re-renders the panel through RenderManagedDetail.
 * ShowManagedAccountTasks opens a modal job list by pointing managementDetail at the dialog's
 * panel for the dialog's lifetime, then restores it. Asset tiles load their previews lazily and
 * drop late results once previewSession's token is cancelled. Model library views are tied to a
 * session hash of the base URL and account token, plus a generation counter, and are rebuilt when
 * either changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http;
using Avalonia.Data;
using Avalonia.Interactivity;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
        /// <summary>
        /// Appends every section to the given detail panel; the quota editor and permission
        /// checkbox are added to the quota card's column rather than to detail, so they share that
        /// card.
        /// </summary>
        void RenderSubaccountInspector(SubaccountManagementViewModel m, CloudSubaccountInfo a, StackPanel detail)
        {
            // After the toggle finishes, the whole detail is rebuilt so the label, pill and button
            // reflect the new state.
            var toggle = CompactButton(a.Enabled ? "停用" : "启用", async () => { await m.ToggleAsync(); RenderManagedDetail(); });
            toggle.IsEnabled = !m.Deleted;
            detail.Children.Add(Row(
                Text(a.Name, 22, "#F2F3F5"),
                Pill(a.Enabled ? "已启用" : "已停用", a.Enabled ? "#6CDCA5" : "#FF888D", a.Enabled ? "#1D4036" : "#462D38"),
                toggle));
            detail.Children.Add(SingleLine(a.Email, 13, "#ADB4C7"));
            detail.Children.Add(Text("创建于 " + SubaccountManagementViewModel.Time(a.CreatedAt), 11, "#9AA4BA"));
            var financials = new Grid { ColumnDefinitions = new("*,*,*,*") };
            (string l,string v)[] items = [("总额度", a.QuotaCent==0?"不限":"¥ "+Money(a.QuotaCent)),("已使用","¥ "+Money(a.SpentCent)),("任务占用","¥ "+Money(a.ReservedCent)),("可用额度","¥ "+Remaining(a))];
            // Each value goes in its own grid column, and only the fourth (available quota) gets
            // the highlight colour.
            for (int i=0;i<items.Length;i++){var c=Column(Text(items[i].l,11,"#ADB4C7"),SingleLine(items[i].v,13,i==3?"#BAA7FF":"#F2F3F8"));c.Spacing=8;c.Margin=new Thickness(0,4);Grid.SetColumn(c,i);financials.Children.Add(c);}
            var dense=Column(Text("额度概况",17,"#F2F3F5"),financials);detail.Children.Add(ManagementCard(dense));
            // Deleted accounts get a read-only summary with no quota editor.
            if (!m.Deleted)
            {
                var amount = new TextBox { Text = Money(a.QuotaCent) };
                var unlimited = new CheckBox { Content = "不限额度", IsChecked = a.QuotaCent == 0 };
                // The raw text and checkbox state are passed on unparsed, so validation is left to
                // QuotaAsync; the panel is redrawn afterwards.
                var save = CompactButton("保存更改", async()=>{await m.QuotaAsync(unlimited.IsChecked==true,amount.Text??"");RenderManagedDetail();});
                save.Classes.Add("primary"); save.HorizontalAlignment=HorizontalAlignment.Stretch;
                var quota = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
                quota.Children.Add(amount); Grid.SetColumn(save,1); quota.Children.Add(save);
                dense.Children.Add(Row(Text("新额度上限（元）",12,"#F2F3F5"), unlimited));
                dense.Children.Add(quota);
            }
            // The checkbox can only be changed while the view model is authorized and not busy.
            if(!m.Deleted){var permission=new CheckBox{Name="SubaccountQianchuan",Content="允许使用千川素材",IsChecked=a.Qianchuan,IsEnabled=m.Authorized&&!m.Busy};
                // The changing flag and the equality check stop re-entry: putting the box back to
                // a.Qianchuan after a failure raises IsCheckedChanged again, and that call returns
                // at once. A non-blank environment base URL overrides the setting, and a
                // successful change reloads the current page so a.Qianchuan is refreshed.
                var changing=false;permission.IsCheckedChanged+=async(_,_)=>{if(changing||permission.IsChecked==a.Qianchuan)return;changing=true;try{try{var settings=AIVideoStudio.App.Services.Settings;await new CloudEntitlementsClient(AIVideoStudio.App.Services.HttpClient,Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL")??settings.CloudBaseUrl,settings.CloudAccountToken??"",AIVideoStudio.App.Services.Logger.Write).SetSubaccountQianchuanAsync(a.Id,permission.IsChecked==true);await m.LoadAsync(m.Page);}catch(Exception error){changing=true;permission.IsChecked=a.Qianchuan;changing=false;ErrorDialog("权限未更改",error.Message);}}finally{changing=false;}};dense.Children.Add(permission);}
            // The four action buttons are laid out as a two-by-two grid.
            var actions=new Grid{Name="SubaccountActions",ColumnDefinitions=new("*,*"),RowDefinitions=new("Auto,Auto"),ColumnSpacing=8,RowSpacing=8};
            // Button i goes to column i%2 and row i/2, so index 2 lands at column 0, row 1. The
            // audit form's save action does nothing.
            var buttons=new[]{Button("登录资料  ›",()=>EditAccount(m,false)),Button("重置登录密码  ›",()=>EditPassword(m)),Button("查看账号任务  ›",()=>ShowManagedAccountTasks(m)),Button("查看操作记录  ›",()=>Form("操作记录",m.Audit.Select<string,Control>(x=>Text(x,12,"#F2F3F5")),()=>Task.CompletedTask))};for(int i=0;i<buttons.Length;i++){var b=buttons[i];b.HorizontalAlignment=HorizontalAlignment.Stretch;b.HorizontalContentAlignment=HorizontalAlignment.Left;b.MinHeight=32;b.Padding=new(8,5);b.FontSize=12;Grid.SetColumn(b,i%2);Grid.SetRow(b,i/2);actions.Children.Add(b);}detail.Children.Add(ManagementCard(Column(Text("账号管理",17,"#F2F3F5"),actions)));
        }
        async System.Threading.Tasks.Task ShowManagedAccountTasks(SubaccountManagementViewModel m)
        {
            // The current managementDetail is kept in original so it can be put back when the
            // dialog closes; without it there is nothing to restore and the dialog is not opened.
            if(!m.Authorized||m.Selected is not {} item||managementDetail is not {} original)return;
            var dialog=new Window{Title="账号任务",Width=1060,Height=760,MinWidth=920,MinHeight=640,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Surface("#181C2D","#10151D")};
            // While showAccountJobs is set, RenderManagedDetail draws into this new panel inside
            // the dialog.
            showAccountJobs=true;managementDetail=Column();managementDetail.Spacing=6;
            var layout=new DockPanel{Margin=new(20)};
            var header=Column(Text(item.Data.Name+"的任务",24,"#F2F3F5"),SingleLine(item.Data.Email,13,"#ADB4C7"));header.Margin=new(0,0,0,16);DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
            var split=new Grid{ColumnDefinitions=new("*,420"),ColumnSpacing=16};
            split.Children.Add(ManagedJobList(m,null));var inspector=ManagementPanel(Scroll(managementDetail));Grid.SetColumn(inspector,1);split.Children.Add(inspector);
            layout.Children.Add(split);dialog.Content=layout;
            // Settings changes may arrive off the UI thread, so the redraw is posted and skipped
            // once the dialog is hidden or no job is selected.
            void changed()=>Dispatcher.UIThread.Post(()=>{if(m.Detail!=null&&dialog.IsVisible)RenderManagedDetail();});
            Services.SettingsChanged+=changed;
            // The first job is selected when none is, and authorization is checked again because
            // it can be lost during that await.
            try{if(m.Detail==null&&m.Jobs.FirstOrDefault() is {} first)await m.SelectJobAsync(first);if(!m.Authorized)return;RenderManagedDetail();await dialog.ShowDialog(this);}
            finally{Services.SettingsChanged-=changed;if(ReferenceEquals(management,m)){managementDetail=original;showAccountJobs=false;RenderManagedDetail();}}
        }
        static Border ManagementCard(StackPanel body)
        {
            // Only the default spacing of 12 is tightened to 8; any other spacing is kept.
            if(body.Spacing==12)body.Spacing=8;var card=Card(body);card.Padding=new(14);card.Margin=new(0,2);return card;
        }
        Button CompactButton(string label,Func<Task> action){var b=Button(label,action);b.Padding=new(10,5);b.MinHeight=28;b.FontSize=11;return b;}
        static Control PreviewPlaceholder(string label,double width,double height)
        {
            var panel=new Border{Width=width,Height=height,Background=Brush.Parse("#171C29"),BorderBrush=Brush.Parse("#3C455A"),BorderThickness=new(1),CornerRadius=new(7)};
            panel.Child=new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,FontSize=11,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Margin=new(6),Foreground=Brush.Parse("#9DA8BF")};
            return panel;
        }
        Control ManagedAssetTile(SubaccountManagementViewModel m,CloudManagedJob job,CloudJobAsset asset,bool result)
        {
            // Result tiles are larger (116×174) than input tiles (88×112); the slot adds 8 to each
            // side for padding.
            double width=result?116:88,height=result?174:112;
            // A ready asset shows a loading label until its preview arrives; other statuses show
            // their status text.
            var slot=new ContentControl{Width=width+8,Height=height+8,Content=PreviewPlaceholder(asset.Status=="ready"?"加载中…":SubaccountManagementViewModel.AssetStatus(asset.Status),width,height)};
            var role=SingleLine(asset.Role,11,"#DFE3EE");role.MaxWidth=width+8;
            var kind=Text(asset.Kind=="video"?"▶ 视频":"图片",10,"#A5AEC3");
            var actions=new StackPanel{Spacing=4};
            var info=Column(slot,role,kind,actions);info.Spacing=5;info.Width=width+8;info.Margin=new(0,0,12,8);
            ToolTip.SetTip(info,asset.FileName);
            // Input tiles drop the kind line and show role, kind and file name in the tooltip.
            if(!result){info.Children.Remove(kind);ToolTip.SetTip(info,asset.Role+" · "+asset.Kind+" · "+asset.FileName);}
            Control tile=info;
            if(result)
            {
                // Result tiles put the preview in a fixed 124-wide column with the text column
                // beside it.
                var split=new Grid{ColumnDefinitions=new("124,*"),Width=310,Margin=new(0,0,0,8)};
                info.Children.Remove(slot);split.Children.Add(slot);Grid.SetColumn(info,1);info.Width=172;info.Margin=new(10,8,0,0);
                // The size goes after the kind line, e.g. 5,242,880 bytes shows as "5.0 MB".
                if(asset.Bytes>0)info.Children.Insert(2,Text($"{asset.Bytes/1_048_576d:0.0} MB",11,"#A5AEC3"));
                split.Children.Add(info);tile=split;
            }
            // The token is taken at build time, so a tile from an old session never loads, and
            // started keeps a re-attached tile from loading twice.
            var ct=previewSession.Token;bool started=false;
            void attached(object sender,VisualTreeAttachmentEventArgs e)
            {
                // Assets without a URL keep their placeholder.
                if(asset.Url==null)return;
                if(started||ct.IsCancellationRequested)return;started=true;
                var image=new Image{Stretch=Avalonia.Media.Stretch.Uniform};
                ManagedPreviewPath(m,job,asset,ct).ContinueWith(task=>Dispatcher.UIThread.Post(()=>{
                    // The image is only set if the slot still holds the placeholder Border, so a
                    // slot that already shows content is left alone.
                    if(ct.IsCancellationRequested||!task.IsCompletedSuccessfully||task.Result==null||!ReferenceEquals(slot.Content?.GetType(),typeof(Border)))return;
                    // A decode error is dropped and the placeholder stays in place.
                    try{image.Source=new Bitmap(task.Result);}catch(Exception){return;}
                    slot.Content=image;
                }),TaskScheduler.Default);
            }
            tile.AttachedToVisualTree+=attached;
            return tile;
        }
        /// <summary>
        /// When ModelLibraryHttpClient is null, the model clients fall back to the shared
        /// Services.HttpClient.
        /// </summary>
        public Func<Task<string>> ModelImagePicker { get; set; }
        public HttpClient ModelLibraryHttpClient { get; set; }
        /// <summary>
        /// The generation is bumped only when the session hash differs from the last one seen, so
        /// repeated calls with the same account do nothing.
        /// </summary>
        void InvalidateModelSession()
        {
            var session=ModelSession;
            if(session==observedModelSession)return;
            observedModelSession=session;
            Interlocked.Increment(ref modelSessionGeneration);
        }
        /// <summary>
        /// The environment variable wins when it is non-blank; otherwise the configured URL is
        /// used, then a built-in default.
        /// </summary>
        static string ModelBaseUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL"))?Services.Settings.CloudBaseUrl??"https://studio-cloud.example:18444/cloud":Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL");
        /// <summary>
        /// The hash changes whenever the base URL or the account token changes, which is how model
        /// views notice a different account.
        /// </summary>
        static string ModelSession=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ModelBaseUrl+"\n"+Services.Settings.CloudAccountToken)));
        /// <summary>
        /// Model and portrait clients use separate cache directories under the app root.
        /// </summary>
        CloudModelLibraryClient ModelClient()=>new(ModelLibraryHttpClient??Services.HttpClient,ModelBaseUrl,Services.Settings.CloudAccountToken??"",Path.Combine(AppPaths.RootDirectory,"model-cache"));
        CloudModelPortraitClient PortraitClient()=>new(ModelLibraryHttpClient??Services.HttpClient,ModelBaseUrl,Services.Settings.CloudAccountToken??"",Path.Combine(AppPaths.RootDirectory,"model-portraits"));
        void StopModelLibraryViews()
        {
            // Iterates over a copy, then clears the list.
            foreach(var view in modelLibraryViews.ToArray())view.Stop();
            modelLibraryViews.Clear();
        }
        void ModelLibrarySettingsChanged()
        {
            // A remembered library identity is cleared when its session or generation is out of
            // date, and the composer's appearance image is reset only if it still points at that
            // identity's path.
            if(libraryIdentitySession!=null&&(libraryIdentitySession!=ModelSession||libraryIdentityGeneration!=Interlocked.Read(ref modelSessionGeneration))){if(vm.Composer.AppearanceImage.Path==libraryIdentityPath)vm.Composer.SetAppearanceImagePath(null,null,null);libraryIdentityPath=libraryIdentitySession=libraryIdentityModelId=null;libraryIdentityModel=null;}
             // The views are rebuilt only when at least one belongs to an old session, and the
             // page is replaced only while the model library route is showing.
             if(!modelLibraryViews.Any(x=>!x.SameSession))return;
             StopModelLibraryViews();if(route=="模特库")page.Content=ModelLibraryPage();
        }
        Control ModelLibraryPage()
        {
            // Each view is registered so StopModelLibraryViews can stop it later.
            var view=new ModelLibraryView(this,false,false,false);modelLibraryViews.Add(view);return view.Root;
        }
        Window ModelDialog(string title,Control content,double width=540,double height=690)
        {var d=new Window{Title=title,Width=width,Height=height,MinWidth=380,MinHeight=350,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brush.Parse("#181C2D"),Foreground=Brush.Parse("#F2F3F5"),FontFamily=FontFamily,Content=content};return DialogLayout.Fit(d,this);}
        /// <summary>
        /// Digital-human jobs and ordinary model jobs use separate status messages; any unknown
        /// status is reported as still being confirmed.
        /// </summary>
        static string PortraitMessage(ModelPortraitJob job)=>job.IsDigitalHuman?job.Status switch{"AWAITING_BODY"=>"数字人头肩已完成，可打开工作区核对并继续全身。","SUCCEEDED"=>job.Saved?"数字人已保存到我的模特。":"数字人制作完成，打开工作区核对原图并保存。","FAILED"=>"数字人制作未完成："+job.Error,_=>"数字人原任务正在确认或制作中，请勿重复提交。"}:job.Status switch{"SUCCEEDED"=>job.Saved?"模特已保存到我的模特。":"AI 模特制作完成，打开“制作 AI 模特”预览并保存。","FAILED"=>"制作失败："+(job.Error??"可重新制作。"),"QUEUED"=>"AI 模特已提交，正在排队。关闭面板后仍会继续制作。","GENERATING"=>"正在制作 AI 模特，关闭面板后仍会继续制作。",_=>"正在确认已提交的 AI 模特任务，请勿重复提交。"+(string.IsNullOrWhiteSpace(job.Error)?"":" "+job.Error)};

    // Reports a failed management action in an error dialog over the current window, without
    // holding up the caller.
    private void ErrorDialog(string title, string message) =>
        _ = AppDialogs.ShowAsync(CurrentDialogOwner(), new AppDialogRequest(title, message, AppDialogKind.Error), () => IsVisible);
}
