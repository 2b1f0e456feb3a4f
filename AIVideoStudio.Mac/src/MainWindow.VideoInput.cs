/*
 * Builds the "actions and shots" section of the creation form from the composer view model and its
 * video project. Static bindings drive enabled and visible states. A shared property-change
 * handler reposts UpdateCreationVideo, which rewrites the note text, the button text and the
 * reference chips, and switches the preview between the video player and the self-directed photo
 * card. Dropping a file or clicking the add button goes through Pick. The mode choices reflow to
 * two columns when the panel becomes narrow.
 */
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
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Security.Cryptography;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow
{
 /// <summary>
 /// form is passed on to the dialogs opened from this section, and chooseVideo runs when the add
 /// button is clicked; the finished grid is returned for the caller to place.
 /// </summary>
 private Control CreationVideoPhotography(Control form,Func<Task> chooseVideo)
 {
  var c=vm.Composer;
  // Row 0 holds the heading, 1 the mode choices, 2 the action buttons, 3 the reference chips, 4
  // the preview (the only row that takes spare height) and 5 the errors.
  var grid=new Grid{Name="VideoPhotography",RowDefinitions=new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),RowSpacing=8};
  var header=Text("03  动作与镜头",18,"#F2F3F5");
  header.Name="VideoPhotographyHeading";
  header.FontWeight=FontWeight.SemiBold;
  // Starts empty; UpdateCreationVideo fills it with a description of the current mode.
  var note=Text("",12,"#F2F3F5");
  note.Name="VideoReferenceNote";
  var headerColumn=Column(header,note);
  headerColumn.Spacing=4;
  grid.Children.Add(headerColumn);
  // The second row is used only by the narrow layout, when the self-directed choice wraps below
  // the others.
  var options=new Grid{Name="VideoCaptureOptions",ColumnDefinitions=new ColumnDefinitions("*,*,*"),RowDefinitions=new RowDefinitions("Auto,Auto"),ColumnSpacing=4,RowSpacing=4};
  // Only indexes 0 and 2 are radio choices bound to VideoCaptureIndex; column 1 holds a button
  // that opens a dialog instead of selecting a mode.
  var single=CreationModeChoice("ReferenceEditModeChoice","复刻参考视频",0);
  var original=Button("原创拍新片",() => ShowCreationOriginalContentAsync(form));
  original.Name="VideoOriginalContent";
  original.MinWidth=0;
  original.Padding=new(6);
  original.FontSize=12;
  original.Margin=new Thickness(0);
  original.HorizontalAlignment=HorizontalAlignment.Stretch;
  original.HorizontalContentAlignment=HorizontalAlignment.Center;
  // The original-content button, the self-directed choice and the talking replica button are
  // usable only while IsVideoSingle is true.
  original.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  var self=CreationModeChoice("SelfDirectedModeChoice","自导原创",2);
  self.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  options.Children.Add(single);
  options.Children.Add(original);
  options.Children.Add(self);
  Grid.SetColumn(original,1);
  Grid.SetColumn(self,2);
  // The options grid and the outer grid both trigger a relayout, so a width change on either one
  // re-checks the narrow threshold.
  options.SizeChanged+=(_,_)=>LayoutVideoCaptureOptions();
  var sceneEditSummary=BoundText(c,"SceneEditSummary",12,"#A2A7B0");
  sceneEditSummary.Name="SceneEditSummary";
  var clearSceneEdit=Button("清除场景配置",c.ClearSceneEdit);
  clearSceneEdit.Name="ClearSceneEdit";
  var sceneEditRow=Column(sceneEditSummary,clearSceneEdit);
  sceneEditRow.Bind(Visual.IsVisibleProperty,new Binding("HasSceneEdit"){Source=c});
  var talkingReplica=Button("复刻讲解",() => ShowCreationOriginalContentAsync(form,"replica"));
  talkingReplica.Name="VideoTalkingReplica";
  talkingReplica.Bind(IsEnabledProperty,new Binding("IsVideoSingle"){Source=c});
  var reshootBox=new CheckBox{Name="ReferenceReshootChoice",Content="参考重拍非复刻",FontSize=12};
  // TwoWay binding, so ticking the box writes IsReferenceReshoot back to the composer; the box is
  // hidden whenever the view model reports that reshooting is not available.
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
  var accessoryRemoval=Button("移除配饰",() => ShowVideoAccessoryRemovalAsync(form));
  accessoryRemoval.Name="AccessoryRemovalButton";
  accessoryRemoval.MinWidth=0;accessoryRemoval.FontSize=12;accessoryRemoval.Padding=new(8,4);
  accessoryRemoval.Height=36;accessoryRemoval.VerticalAlignment=VerticalAlignment.Center;
  // Margins are zeroed so that the WrapPanel's 8-unit spacing alone separates the buttons.
  action.Margin=clear.Margin=accessoryRemoval.Margin=new Thickness(0);
  accessoryRemoval.Bind(ContentControl.ContentProperty,new Binding("VideoAccessoryRemovalButtonText"){Source=c});
  accessoryRemoval.Bind(Visual.IsVisibleProperty,new Binding("ShowVideoAccessoryRemoval"){Source=c});
  talkingReplica.Height=36;talkingReplica.FontSize=12;talkingReplica.Padding=new(12,6);
  talkingReplica.Margin=new Thickness(0);
  var actions=new WrapPanel{Name="VideoReferenceActions",ItemSpacing=8,LineSpacing=8};
  actions.Children.Add(action);actions.Children.Add(talkingReplica);actions.Children.Add(accessoryRemoval);actions.Children.Add(clear);
  // The button is capped at the smaller of 220 and the panel width, and its label gets 50 less to
  // leave room for the icon, gap and padding. At a width of 180 the label may use 130; below 50,
  // Math.Max keeps the label width at 0.
  actions.SizeChanged+=(_,_)=>{action.MaxWidth=Math.Min(220,actions.Bounds.Width);actionText.MaxWidth=Math.Max(0,action.MaxWidth-50);actionText.TextTrimming=TextTrimming.CharacterEllipsis;};
  Grid.SetRow(actions,2);grid.Children.Add(actions);
  var referenceList=new WrapPanel{Name="VideoReferenceList",ItemSpacing=6,LineSpacing=6};
  Grid.SetRow(referenceList,3);grid.Children.Add(referenceList);
  // A NaN height means automatic, so the player fills the star-sized preview row instead of
  // keeping a fixed height.
  var media=(MacMediaPlayer)CreationVideoMedia(grid);
  media.Height=double.NaN;
  var selfPhoto=new ContentControl{Name="SelfDirectedSourcePreview",HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
  var selfContent=new Grid{RowDefinitions=new RowDefinitions("Auto,*,Auto"),RowSpacing=8};
  selfContent.Children.Add(Text("创作参考",12,"#F2F3F5"));
  Grid.SetRow(selfPhoto,1);selfContent.Children.Add(selfPhoto);
  var productive=Text("根据服装、人物和时长自动编排动作与镜头。平铺图请在第2步指定模特。",12,"#F2F3F5");
  Grid.SetRow(productive,2);selfContent.Children.Add(productive);
  var selfBorder=new Border{Child=selfContent,Background=Brush.Parse("#1F232C"),BorderBrush=Brush.Parse("#343A48"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(12)};
  var preview=new Grid{Name="VideoPhotographyPreview",MinHeight=120};
  // The player and the self-directed card share one cell and overlap; UpdateCreationVideo decides
  // which one is visible.
  preview.Children.Add(media);preview.Children.Add(selfBorder);
  var previews=preview;
  Grid.SetRow(previews,4);grid.Children.Add(previews);
  var errors=BoundText(c.Video,"Errors",12,"#F1706F");
  errors.Name="VideoReferenceErrors";
  Grid.SetRow(errors,5);grid.Children.Add(errors);
  // Remembers the image path currently shown in the self-directed preview; it starts as null.
  string? photoPath=null;
  // One handler serves both the composer and its video project, so it checks the sender before the
  // property name. Every handler is posted to the UI thread because the change can be raised off
  // it. Any composer change also refreshes the audio preview.
  // One handler serves both the composer and its video project; it is posted to the UI thread
  // because the change can be raised off it.
  PropertyChangedEventHandler changed=(_,_)=>Dispatcher.UIThread.Post(UpdateCreationVideo);
  // Both subscriptions are removed when the grid leaves the visual tree, so the view models stop
  // posting updates for a section that is no longer shown.
  c.PropertyChanged+=changed;c.Video.PropertyChanged+=changed;grid.DetachedFromVisualTree+=(_,_)=>{c.PropertyChanged-=changed;c.Video.PropertyChanged-=changed;};
  grid.SizeChanged += (_, _) => LayoutVideoCaptureOptions();
  // Dropping onto the preview or the add button picks a reference. Only the first path is used.
  // Batch mode sets one reference for all outfits; the other modes go through the owned-operation
  // wrapper.
  Task Pick(IReadOnlyList<string> paths)=>c.IsVideoBatch?PickVideoBatchReferenceAsync(form,null,paths[0]):VideoOwnedAsync(form,(owns,ct)=>SelectCreationReferenceAsync(paths[0],owns,ct));
  // The preview area and the add button accept the same video drops. Input is refused while the
  // composer reports its input as locked, and any messages are written to the notification text.
  FileInputBehavior.Attach(previews,FileInputKind.Video,Pick,message=>notification.Text=message,() => !c.IsComposerInputLocked,() => PhotoBatchSession(),true,true);
  FileInputBehavior.Attach(action,FileInputKind.Video,Pick,message=>notification.Text=message,() => !c.IsComposerInputLocked,() => PhotoBatchSession(),true,true);
  // All three segments share one group name, so checking one unchecks the others.
  RadioButton CreationModeChoice(string name,string label,int index)
  {
   var text=Text(label,12,"#F2F3F5");
   text.TextAlignment=TextAlignment.Center;
   var radio=new RadioButton{Name=name,GroupName="VideoCaptureMode",Content=text,MinWidth=0,Padding=new Thickness(6),HorizontalAlignment=HorizontalAlignment.Stretch};
   radio.Classes.Add("photo-segment");
   // The binding is one-way. The IsCheckedChanged handler writes the value back only when it
   // differs, which avoids a feedback loop with the view model.
   radio.Bind(ToggleButton.IsCheckedProperty,new Binding("VideoCaptureIndex"){Source=c,Mode=BindingMode.OneWay,Converter=new Avalonia.Data.Converters.FuncValueConverter<int,bool>(x=>x==index)});
   radio.IsCheckedChanged+=(_,_)=>{if(radio.IsChecked==true&&c.VideoCaptureIndex!=index)c.VideoCaptureIndex=index;};
   return radio;
  }
  void LayoutVideoCaptureOptions()
  {
   var outer=grid.GetVisualAncestors().OfType<Border>().FirstOrDefault(x=>x.Name=="CreationVideoPhotographyPanel");
   // The outer photography panel is measured when it is found, and the options grid is the
   // fallback. A width of 0 means not measured yet, so the three-column layout is kept. Below
   // 330 the self option moves to a second row and spans both columns.
   double columnWidth=((Control?)outer??options).Bounds.Width;
   bool narrow=columnWidth>0&&columnWidth<330;
   // With a width of 300 the grid becomes two columns and the self option moves to row 1, column
   // 0, spanning both. At 330 or more it returns to row 0, column 2 with a span of 1, so widening
   // the panel undoes the narrow layout.
   options.ColumnDefinitions=new ColumnDefinitions(narrow?"*,*":"*,*,*");
   Grid.SetRow(self,narrow?1:0);
   Grid.SetColumn(self,narrow?0:2);
   Grid.SetColumnSpan(self,narrow?2:1);
  }
  // In batch mode the single shared reference is cleared; otherwise the whole reference-video list
  // is cleared.
  void ClearVideo(){if(c.IsVideoBatch)c.SetVideoBatchReference(null,null);else c.ClearReferenceVideos();}
  // Recomputes every view-driven part of the section from the composer's current state. It is safe
  // to call repeatedly because the chip list is cleared and rebuilt on each call.
  void UpdateCreationVideo()
  {
   media.IsVisible=c.ShowSingleVideoReference;
   // The photo card appears only in self-directed mode when no video file is loaded; once a file
   // is present, the card gives way.
   selfBorder.IsVisible=c.IsSelfDirectedVideo&&!c.Video.HasFile;
   actionText.Text=c.IsVideoBatch?"全部搭配使用同一视频":c.ReferenceVideoButtonText;
   // Clear is offered whenever there is either a reference list or a loaded file.
   clear.IsVisible=c.HasReferenceVideoList||c.Video.HasFile;errors.IsVisible=c.Video.HasErrors;
   referenceList.IsVisible=c.ShowReferenceVideoList;referenceList.Children.Clear();
   foreach(var video in c.ReferenceVideos)
   {
    var titleText=Text($"{video.Index}. {video.FileName}",11,video.IsSelected?"#D9D0FF":"#DDE1EA");
    // The status is appended after a " · " separator only when it is non-empty. A meta label with
    // an empty status shows the meta label alone.
    var meta=Text($"{video.MetaLabel}{(video.StatusLabel.Length>0?" · "+video.StatusLabel:"")}",10,"#9FA8BC");
    var remove=new Button{Content="×",FontSize=11,Padding=new Thickness(5,1),MinWidth=0,MinHeight=0,Margin=new Thickness(0)};
    // Each handler captures its own video item. The section is refreshed directly after the change
    // instead of waiting for the posted property-change update.
    remove.Click+=(_,_)=>{c.RemoveReferenceVideo(video);UpdateCreationVideo();};
    var content=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),ColumnSpacing=4};
    content.Children.Add(Column(titleText,meta));
    Grid.SetColumn(remove,1);content.Children.Add(remove);
    // The selected chip gets a violet fill and border, and the width is capped at 260 so that long
    // file names wrap to the next line.
    var chip=new Border{Child=content,Padding=new Thickness(7,4),CornerRadius=new CornerRadius(7),Background=Brush.Parse(video.IsSelected?"#332D4A":"#20242E"),BorderBrush=Brush.Parse(video.IsSelected?"#8F7BD8":"#343A48"),BorderThickness=new Thickness(1),MaxWidth=260};
    chip.PointerPressed+=(_,_)=>{c.SelectReferenceVideo(video);UpdateCreationVideo();};
    referenceList.Children.Add(chip);
   }
   // The checks run in order and the first match wins: self-directed, then group, then original,
   // and otherwise the item-by-item replacement description.
   note.Text=c.IsSelfDirectedVideo?"可选参考视频，按原片动作、镜头和节奏编排。留空则根据穿搭自动编排。":
             c.IsVideoGroup?"所有人物在同一画面出镜；建议参考视频与上传人物数量一致。":
             c.IsOriginalMode?"参考视频提供动作、场景和镜头思路，结合当前穿搭拍摄新片。":
             "按商品逐件替换对应位置，新增商品加入画面；未提供的原商品保留，移除项按配置执行。";
   // A hidden player is paused so it does not keep playing out of view.
   if(!media.IsVisible)media.Pause();
   var path=c.AllImagePaths.FirstOrDefault();
   // The preview is rebuilt only when the first photo path changes.
   if(path!=photoPath)
   {
    photoPath=path;
    // When the first photo path goes away, a prompt to add outfit photos in step one replaces the
    // preview.
    selfPhoto.Content=path is null?Text("请在第一步添加穿搭照片。",12,"#F2F3F5"):PhotoPreview(path,1200);
   }
  }
  // Runs once at build time so the section shows the current state before any change event
  // arrives.
  UpdateCreationVideo();
  return grid;
 }
 /// <summary>
 /// Optional async picker that returns a model and accessory string pair, or null when there is no
 /// result.
 /// </summary>
 public Func<Task<(string model,string accessory)?>>?CreationIdentityPicker{get;set;}
 /// <summary>
 /// Optional async picker that returns an image path string.
 /// </summary>
 public Func<Task<string>>?CreationImagePicker{get;set;}
}
