/*
 * Holds the event handlers nested in MainWindow for three areas: the music toggle and track
 * picker, which write their choice through rof and save the project; LiveVideoPanel, which gathers
 * local reference images, shows their count and estimated cost, and queues a LiveVideo job; and
 * blp, which drives the product-video workflow. blp redraws products, materials, scripts and the
 * session rail after each view-model change and asks for confirmation before billed cloud steps.
 * Its cloud calls need owner.productVideoLifetime to be set, and detaching the view tears that
 * shared state down again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
	private sealed partial class blh
	{
		internal void ToggleMusic(object? sender,RoutedEventArgs e)
		{
			// IsChecked is nullable, so an indeterminate box counts as off. Music is refreshed
			// before the project is saved.
			rof.ootdMusicEnabled=rof.ootdMusicCheck.IsChecked==true;rof.RefreshOotdMusic();rof.OotdSaveProject();
		}
		internal void SelectMusicTrack(object? sender,SelectionChangedEventArgs e)
		{
			// Index 0 is a leading entry that means no track and stores an empty id. Index n maps
			// to ootdMusicTracks[n-1], so index 3 picks tracks[2]. An index past the list keeps
			// the old id, but the project is still saved.
			if(rof.ootdMusicBox.SelectedIndex<=0)rof.ootdMusicTrackId="";else if(rof.ootdMusicBox.SelectedIndex-1<rof.ootdMusicTracks.Count)rof.ootdMusicTrackId=rof.ootdMusicTracks[rof.ootdMusicBox.SelectedIndex-1].Id;rof.OotdSaveProject();
		}
	}

	// 形象 / Live视频页：本地参考图管理、上限提示和生成请求。
	private sealed class LiveVideoPanel
	{
		/// <summary>
		/// The code that builds the panel assigns these fields, and nothing here checks them for
		/// null.
		/// </summary>
		public MainWindow owner;
		public LiveVideoViewModel live;
		public ComposerViewModel c;
		public TextBlock count;
		public Image preview;
		public WrapPanel thumbs;
		public Button submit;

		/// <summary>
		/// An async void handler. Picked files without a local path are dropped before AddPaths.
		/// </summary>
		internal async void AddReferences(object? sender,RoutedEventArgs e)
		{
			var files=await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{AllowMultiple=true,FileTypeFilter=new[]{new FilePickerFileType("图片"){Patterns=new[]{"*.jpg","*.jpeg","*.png","*.webp"}}}});
			live.AddPaths(files.Select(f=>f.TryGetLocalPath()).Where(p=>!string.IsNullOrWhiteSpace(p))!.Cast<string>());
		}
		internal void Submit(object? sender,RoutedEventArgs e)
		{
			// Without references the click does nothing.
			if(!live.HasReferences)return;
			// An identity image is sent only when VideoIdentityIndex is 1 and the appearance image
			// is valid; otherwise it stays null.
			string? identityPath=c.VideoIdentityIndex==1&&c.AppearanceImage.IsValid?c.AppearanceImage.Path:null;
			// References whose files no longer exist are skipped without notice.
			var referencePaths=live.References.Select(x=>x.Path).Where(File.Exists).ToList();
			var productPaths=c.AllImagePaths.Where(File.Exists).ToList();
			// If no composer image exists on disk, the first surviving reference stands in as the
			// product. With references [a,b] and no products, the list becomes [a]. With no
			// surviving references it stays empty.
			if(productPaths.Count==0)productPaths=referencePaths.Take(1).ToList();
			owner.vm.EnqueueLiveVideo(new JobRecord{TaskKind=JobTaskKind.LiveVideo,Title=$"Live视频生成-{DateTime.Now:MM-dd HH:mm}",LiveVideo=new LiveVideoSpec{ReferencePaths=referencePaths,ProductPaths=productPaths,IdentityPath=identityPath}});
		}
		internal void Refresh()
		{
			// TotalCent is in cents and is divided as a decimal, so 1250 shows as 12.50. The "/5"
			// is fixed text.
			count.Text=$"参考图 {live.Count}/5 · 预计 ¥{live.TotalCent/100m:0.00}";
			// A new Bitmap is loaded from disk on every refresh, and the thumbnail row is rebuilt
			// from scratch each time.
			preview.Source=string.IsNullOrWhiteSpace(live.PreviewPath)||!File.Exists(live.PreviewPath)?null:new Bitmap(live.PreviewPath);thumbs.Children.Clear();
			// Each button's closure captures its own item, so a click selects that reference.
			foreach(var item in live.References){var b=new Button{Content=item.FileName,Tag=item,Padding=new Thickness(7,4),MinWidth=0};b.Click+=(_,_)=>live.Select(item);thumbs.Children.Add(b);}
			// The button needs references and at least one composer image path. Whether those
			// files exist is checked only at submit.
			submit.IsEnabled=live.HasReferences&&c.AllImagePaths.Count>0;
		}
		internal void OnLiveChanged(object? sender,PropertyChangedEventArgs e)=>Refresh();
		internal void OnComposerChanged(object? sender,PropertyChangedEventArgs e)
		{
			// Only these two composer properties affect this panel.
			if(e.PropertyName=="AllImagePaths"||e.PropertyName=="VideoIdentityIndex")Refresh();
		}
	}

	private sealed partial class blp
	{
		public StackPanel rail;
		public MainWindow owner;
		public ProductVideoViewModel vm;
		public WrapPanel products;
		public TextBlock productHint;
		public WrapPanel materials;
		public StackPanel scripts;
		public StackPanel sessions;
		public StackPanel embeddedSessions;
		public Action? embeddedRefresh;
		public Expander embeddedHistory;
		public MacPicker picker;
		public ComboBox duration;
		public ComboBox identity;
		public CheckBox replicate;
		public bool embedded;
		public TextBlock status;
		public TextBlock problem;
		public DispatcherTimer? ownedPoller;
		public CancellationTokenSource? ownedLifetime;
		public PropertyChangedEventHandler vmChanged;
		public MacMediaPlayer? embeddedPlayer;
		public ProductVideoViewModel ownedVm;

		internal void RenderRail()
		{
			// The whole rail is rebuilt on each call: a header with a new-session button, one
			// button per session with the active one marked "primary", then an optional load-more
			// button.
			rail.Children.Clear();
			rail.Children.Add(Row(Text("项目",16,"#F2F3F5"),owner.Button("新建",CreateSession)));
			foreach(var session in vm.RailSessions)
			{
				// Activating a session redraws products, materials and scripts, then the rail
				// itself, so the highlight moves.
				var button=owner.Button($"{session.Title}\n{session.Subtitle} · {session.Badge}",()=>{vm.ActivateSession(session);owner.RenderProducts(products,productHint,vm);owner.RenderMaterials(materials,vm);owner.RenderScripts(scripts,vm);RenderRail();});
				button.HorizontalContentAlignment=HorizontalAlignment.Left;button.MinHeight=58;if(session==vm.ActiveSession)button.Classes.Add("primary");
				rail.Children.Add(button);
			}
			if(vm.HasMoreRailSessions)rail.Children.Add(owner.Button(vm.RailMoreText,LoadMoreSessions));
		}
		internal void CreateSession()
		{
			vm.CreateDraftSession();
			owner.RenderProducts(products,productHint,vm);
			owner.RenderMaterials(materials,vm);
			owner.RenderScripts(scripts,vm);
			RenderRail();
		}
		internal void LoadMoreSessions()
		{
			vm.LoadMoreRailSessions();
			RenderRail();
		}
		internal async void OnHistoryChanged(object? sender,AvaloniaPropertyChangedEventArgs e)
		{
			// History loads only when the expander opens, not when it collapses.
			if(e.Property.Name=="IsExpanded"&&embeddedHistory.IsExpanded)await LoadHistoryAsync();
		}
		internal async Task ReloadSessions()
		{
			await LoadSessionsAsync();
		}
		internal void ResetProductProject()
		{
			vm.ResetProject();
			owner.RenderProducts(products,productHint,vm);
			owner.RenderMaterials(materials,vm);
			owner.RenderScripts(scripts,vm);
		}
		internal void ToProducts() => owner.Navigate("拍视频");
		internal void ClearProductImages()
		{
			vm.ClearProductImages();
			owner.RenderProducts(products,productHint,vm);
		}
		internal void ClearMaterials()
		{
			vm.ClearMaterials();
			owner.RenderMaterials(materials,vm);
		}
		internal void SelectDuration(object? _,SelectionChangedEventArgs __) => vm.DurationIndex=duration.SelectedIndex;
		internal void SelectIdentity(object? _,SelectionChangedEventArgs __) => vm.IdentityModeIndex=identity.SelectedIndex;
		internal async Task PickIdentityImage(){vm.IdentityPhotoPath=await picker.PickImageAsync();}
		internal async Task PickReferenceVideo(){vm.ReferenceVideoPath=await picker.PickVideoAsync();}
		internal async Task PickBackground()
		{
			var path=await picker.PickImageAsync();if(!string.IsNullOrWhiteSpace(path))vm.SetBackground(path);
		}
		internal void ClearBackground(){vm.ClearBackground();}
		internal void ToggleReplication(object? _,RoutedEventArgs __) { vm.ReplicateReference = replicate.IsChecked==true; }
		internal async Task GenerateScripts()
		{
			// Throws if owner.productVideoLifetime is null. Sessions reload afterwards so the rail
			// reflects the new scripts.
			await vm.GenerateScriptsAsync(owner.productVideoLifetime!.Token);
			owner.RenderScripts(scripts,vm);
			await LoadSessionsAsync();
		}
		internal async Task GenerateStoryboard()
		{
			// Declining the dialog returns before any request is made.
			if(!await owner.Confirm("确认生成分镜",$"预计生成 {vm.PlannedFrameCount} 张分镜图，费用以云端报价为准。是否继续？"))return;
			await vm.GenerateStoryboardAsync(owner.productVideoLifetime!.Token);
			owner.RenderScripts(scripts,vm);
		}
		internal async Task SubmitVideo()
		{
			if(await owner.Confirm("确认生成视频",$"将提交 {vm.DurationSeconds} 秒视频，费用以云端报价为准。是否继续？"))await vm.SubmitVideoAsync(owner.productVideoLifetime!.Token);
		}
		internal async Task RevealLocalVideo()
		{
			var path=await vm.EnsureLocalVideoAsync(owner.productVideoLifetime!.Token);
			// Opens the folder that holds the video. GetDirectoryName returns null for a root
			// path, and then the path itself is opened.
			if(!string.IsNullOrWhiteSpace(path))MacShell.Open(Path.GetDirectoryName(path)??path);
		}
		internal async Task PickReplicationVideo(){vm.ReferenceVideoPath=await picker.PickVideoAsync();}
		internal async Task RegenerateScripts()
		{
			await vm.GenerateScriptsAsync(owner.productVideoLifetime!.Token);
		}
		internal async Task RevealEmbeddedLocalVideo()
		{
			var path=await vm.EnsureLocalVideoAsync(owner.productVideoLifetime!.Token);
			if(!string.IsNullOrWhiteSpace(path))MacShell.Open(Path.GetDirectoryName(path)??path);
		}
		internal void OnViewModelChanged(object? sender,PropertyChangedEventArgs e)
		{
			// These properties only trigger a repaint of the status and problem text.
			if(e.PropertyName is "StatusText" or "ProblemText" or "PrimaryAction"){status.InvalidateVisual();problem.InvalidateVisual();}
			// Only embedded panels react to storyboard, video and script changes.
			if(embedded&&e.PropertyName is "StoryboardSlots" or "StoryboardState" or "HasStoryboardSlots" or "StoryboardCountText" or "CurrentLocalVideoPath" or "HasLocalVideo" or "VideoStateText" or "ProjectSummary" or "SelectedScript" or "ScriptsState")embeddedRefresh?.Invoke();
		}
		internal void OnDetached(object? sender,VisualTreeAttachmentEventArgs e)
		{
			// Stops polling and cancels pending work before unsubscribing, so no late update
			// reaches a detached view.
			ownedPoller?.Stop();ownedLifetime?.Cancel();vm.PropertyChanged-=vmChanged;embeddedPlayer?.Dispose();
			// Owner state is cleared only if it still points at this panel's own view model, so a
			// panel created later keeps its state.
			if(owner.productVideo==ownedVm)
			{
				owner.productVideoPoller=null;
				owner.productVideoLifetime=null;
				owner.productVideo=null;
			}
		}
	}
}
