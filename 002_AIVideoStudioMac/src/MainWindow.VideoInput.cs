using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.ComponentModel;
using System.Security.Cryptography;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow
{
 /// <summary>
 /// Builds the "motions and camera" step as a six-row grid: heading, source options, action
 /// buttons, reference chips, preview (the only star row, so it takes the leftover height), and
 /// errors.
 /// </summary>
 private Control CreationVideoPhotography(Control form,Func<Task> chooseVideo)
 {
  var c=vm.Composer;
  var grid=new Grid{Name="VideoPhotography",RowDefinitions=new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),RowSpacing=8};
  var header=Text("03  动作与镜头",18,"#F2F3F5");
  header.Name="VideoPhotographyHeading";
  header.FontWeight=FontWeight.SemiBold;
  var note=Text("",12,"#F2F3F5");
  note.Name="VideoReferenceNote";
  var headerColumn=Column(header,note);
  headerColumn.Spacing=4;
  grid.Children.Add(headerColumn);
  var options=new Grid{Name="VideoCaptureOptions",ColumnDefinitions=new ColumnDefinitions("*,*,*"),RowDefinitions=new RowDefinitions("Auto,Auto"),ColumnSpacing=4,RowSpacing=4};
  var single=CreationModeChoice("ReferenceEditModeChoice","复刻参考视频",SinglePublishMode.ReferenceEdit);
  var original=Button("原创拍新片",OriginalContentAsync);
  original.Name="VideoOriginalContent";
  original.MinWidth=0;
  original.Padding=new(6);
  original.FontSize=12;
  original.Margin=new Thickness(0);
  original.HorizontalAlignment=HorizontalAlignment.Stretch;
  original.HorizontalContentAlignment=HorizontalAlignment.Center;
  // Original content, self-directed mode and talking replica are enabled only for a single video
  // publish.
  original.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  var self=CreationModeChoice("SelfDirectedModeChoice","自导原创",SinglePublishMode.SelfCreate);
  self.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  options.Children.Add(single);
  options.Children.Add(original);
  options.Children.Add(self);
  Grid.SetColumn(original,1);
  Grid.SetColumn(self,2);
  // Any size change of the options, actions or whole grid re-runs the capture option layout, so
  // the buttons reflow when space changes.
  options.SizeChanged+=(_,_)=>LayoutVideoCaptureOptions();
  var sceneEditSummary=BoundText(c,"SceneEditSummary",12,"#A2A7B0");
  sceneEditSummary.Name="SceneEditSummary";
  var clearSceneEdit=Button("清除场景配置",c.ClearSceneEdit);
  clearSceneEdit.Name="ClearSceneEdit";
  var sceneEditRow=Column(sceneEditSummary,clearSceneEdit);
  sceneEditRow.Bind(Visual.IsVisibleProperty,new Binding("HasSceneEdit"){Source=c});
  var talkingReplica=Button("复刻讲解",TalkingReplicaAsync);
  talkingReplica.Name="VideoTalkingReplica";
  talkingReplica.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  var reshootBox=new CheckBox{Name="ReferenceReshootChoice",Content="参考重拍非复刻",FontSize=12};
  // Two-way binding lets the check box write the reshoot choice back to the composer. It is hidden
  // when a reshoot is not available.
  reshootBox.Bind(ToggleButton.IsCheckedProperty,new Binding("IsReferenceReshoot"){Source=c,Mode=BindingMode.TwoWay});
  reshootBox.Bind(Visual.IsVisibleProperty,new Binding("IsReferenceReshootAvailable"){Source=c});
  ToolTip.SetTip(reshootBox,"按参考视频重拍一条：保留人物、穿搭和场景，但镜头、走位和结尾可能变化；固定标准版，参考视频至少 4 秒。");
  var sourcePanel=Column(options,reshootBox,sceneEditRow);
  Grid.SetRow(sourcePanel,1);
  grid.Children.Add(sourcePanel);
  var action=Button("选择参考视频",chooseVideo);
  action.Name="VideoReferenceAddButton";action.Classes.Add("primary");
  action.MinWidth=0;action.MaxWidth=220;action.Height=36;
  action.FontSize=13;action.FontWeight=FontWeight.SemiBold;
  action.HorizontalAlignment=HorizontalAlignment.Left;
  var actionText=Text("选择参考视频",13,"#F2F3F5");
  actionText.Name="VideoReferenceActionText";
  actionText.FontWeight=FontWeight.SemiBold;
  var icon=OutlineIcon("视频");
  icon.Width=icon.Height=16;
  action.Content=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={icon,actionText}};
  action.Padding=new(12,6);
  var clear=Button("清除",ClearVideo);
  clear.Name="VideoReferenceClear";
  clear.MinWidth=0;clear.Height=36;
  clear.VerticalAlignment=VerticalAlignment.Center;
  var accessoryRemoval=Button("移除配饰",() => AnalyzeAndRecordAccessoriesAsync(RemovalSyntheticGarmentPaths()));
  accessoryRemoval.Name="AccessoryRemovalButton";
  accessoryRemoval.MinWidth=0;accessoryRemoval.FontSize=12;accessoryRemoval.Padding=new(8,4);
  accessoryRemoval.Height=36;accessoryRemoval.VerticalAlignment=VerticalAlignment.Center;
  action.Margin=clear.Margin=accessoryRemoval.Margin=new Thickness(0);
  accessoryRemoval.Bind(ContentControl.ContentProperty,new Binding("VideoAccessoryRemovalButtonText"){Source=c});
  accessoryRemoval.Bind(Visual.IsVisibleProperty,new Binding("ShowVideoAccessoryRemoval"){Source=c});
  talkingReplica.Height=36;talkingReplica.FontSize=12;talkingReplica.Padding=new(12,6);
  talkingReplica.Margin=new Thickness(0);
  var actions=new WrapPanel{Name="VideoReferenceActions",ItemSpacing=8,LineSpacing=8};
  actions.Children.Add(action);actions.Children.Add(talkingReplica);actions.Children.Add(accessoryRemoval);actions.Children.Add(clear);
  actions.SizeChanged+=(_,_)=>LayoutVideoCaptureOptions();
  Grid.SetRow(actions,2);grid.Children.Add(actions);
  var referenceList=new WrapPanel{Name="VideoReferenceList",ItemSpacing=6,LineSpacing=6};
  Grid.SetRow(referenceList,3);grid.Children.Add(referenceList);
  var media=CreationVideoMedia(grid);
  // NaN clears any fixed height so the media fills the star row.
  media.Height=double.NaN;
  var selfPhoto=new ContentControl{Name="SelfDirectedSourcePreview",HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
  var selfContent=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto"),RowSpacing=8};
  selfContent.Children.Add(Text("创作参考",12,"#F2F3F5"));
  Grid.SetRow(selfPhoto,1);selfContent.Children.Add(selfPhoto);
  var productive=Text("根据服装、人物和时长自动编排动作与镜头。平铺图请在第2步指定模特。",12,"#F2F3F5");
  Grid.SetRow(productive,2);selfContent.Children.Add(productive);
  var selfBorder=new Border{Child=selfContent,Background=Brush.Parse("#1F232C"),BorderBrush=Brush.Parse("#343A48"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(12)};
  var preview=new Grid{Name="VideoPhotographyPreview",MinHeight=120};
  // Media and the self-directed card share one grid cell and overlap. Which one shows is left to
  // the update code.
  preview.Children.Add(media);preview.Children.Add(selfBorder);
  var previews=preview;
  Grid.SetRow(previews,4);grid.Children.Add(previews);
  var errors=BoundText(c.Video,"Errors",12,"#F1706F");
  errors.Name="VideoReferenceErrors";
  Grid.SetRow(errors,5);grid.Children.Add(errors);
  string? photoPath=null;
  // One handler serves both the composer and its video project, so it checks the sender before the
  // property name. Every handler is posted to the UI thread because the change can be raised off
  // it. Any composer change also refreshes the audio preview.
  PropertyChangedEventHandler changed=(sender,e)=>{if(ReferenceEquals(sender,c)&&e.PropertyName is nameof(WorkbenchStateStore.SinglePublishMode) or nameof(WorkbenchStateStore.OperationMode))Dispatcher.UIThread.Post(Update);else if(ReferenceEquals(sender,c.Video)&&e.PropertyName==nameof(VideoReferenceProject.ReferencePaths))Dispatcher.UIThread.Post(UpdateCreationVideo);if(ReferenceEquals(sender,c.Video)&&(e.PropertyName==nameof(VideoReferenceProject.ReferencePaths)||e.PropertyName==nameof(VideoReferenceProject.ReferenceEditType)))Dispatcher.UIThread.Post(UpdateVideoAccessoryRemovalVisibility);if(ReferenceEquals(sender,c))Dispatcher.UIThread.Post(UpdateVideoAudioPreview);};
  // Unsubscribing when the grid leaves the visual tree stops the composer and video project from
  // keeping this grid alive and updating it after it is gone.
  c.PropertyChanged+=changed;c.Video.PropertyChanged+=changed;grid.DetachedFromVisualTree+=(_,_)=>{c.PropertyChanged-=changed;c.Video.PropertyChanged-=changed;};
  grid.SizeChanged += (_, _) => LayoutVideoCaptureOptions();
  // Dropping onto the preview adds a reference. It is accepted only while the count is under
  // MaxReferencesVideo and no product composite video is set.
  FileInputBehavior.Attach(previews,FileInputKind.Video,FilePaths,p => Dispatcher.UIThread.Post(() =>
  {
   // The playable path is stored, not the dropped path, so later analysis and preview read the
   // same file.
   var playable=PlayableVideoPath(p);c.AddVideoReference(playable);
   // Reference edits predict actions from all references plus the text prompt. Every other edit
   // type re-runs accessory analysis instead. Either way, the view refreshes after that work is
   // started.
   if(string.Equals(c.Video.ReferenceEditType,AgentVideoReferenceEditType.Reference,StringComparison.OrdinalIgnoreCase))PredictVideoActions(c.Video.ReferencePaths,c.Video.TextPrompt);else AnalyzeAndRecordAccessoriesAsync(RemovalSyntheticGarmentPaths());UpdateCreationVideo();
  }),() => c.Video.ReferencePaths.Count<MainViewModel.MaxReferencesVideo && string.IsNullOrWhiteSpace(c.ProductCompositeJob.VideoPath),() => PhotoBatchSession(),true,true);
  // Dropping on the add button replaces the whole reference set rather than appending to it.
  // Unlike the preview drop, this has no count limit.
  FileInputBehavior.Attach(action,FileInputKind.Video,FilePaths,p => Dispatcher.UIThread.Post(() =>
  {
   // ToArray snapshots the list so the cache can be pruned while iterating. The incoming path is
   // kept, so dropping the same file again keeps its cached playable copy.
   foreach (var old in c.Video.ReferencePaths.ToArray())
    if(old!=p)PlayableVideoPathCache.Remove(old);
   var playable=PlayableVideoPath(p);
   // SetVideoReference runs only after pruning, so the cache never holds entries for references
   // that are no longer in the set.
   c.SetVideoReference(playable);
   if(string.Equals(c.Video.ReferenceEditType,AgentVideoReferenceEditType.Reference,StringComparison.OrdinalIgnoreCase))PredictVideoActions(c.Video.ReferencePaths,c.Video.TextPrompt);else AnalyzeAndRecordAccessoriesAsync(RemovalSyntheticGarmentPaths());UpdateCreationVideo();
  }),() => string.IsNullOrWhiteSpace(c.ProductCompositeJob.VideoPath),() => PhotoBatchSession(),true,true);
  UpdateCreationVideo();
  return grid;
 }
 public Func<Task<(string model,string accessory)?>>?CreationIdentityPicker{get;set;}
 public Func<Task<string>>?CreationImagePicker{get;set;}
}
