/*
 * Nested helper scopes hold the state and callbacks behind several MainWindow features. The first
 * prepares one long-video segment: it trims the clip, imports assets into a job record, resolves
 * and remaps the prompt, then hands the record to the composer. The others cover client board
 * generation jobs and their staleness checks, reapplying settings after an account or session
 * change, the video tool radio menu, the contact window, and building the login/registration
 * dialog. Each scope's public fields are filled in before its methods or handlers run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
private sealed partial class bgd
{
/// <summary>
/// Runs under the shared gate semaphore, so the number of segments prepared at once is bounded by
/// the gate's count. Failures mark the segment failed, are logged and are rethrown to the caller.
/// </summary>
internal async Task PrepareSegmentAsync(LongVideoSegmentItem segment)
{
	// The gate is acquired outside the try block. If WaitAsync throws on cancellation, the finally
	// block never runs, so a slot that was never taken is never released.
	await gate.WaitAsync(timeout.Token);
	try
	{
		try
		{
			qux.longVideo.SetSegmentStatus(segment.Index, "准备中");
			string sourceClip = await TrimLongVideoSegmentAsync(ffmpeg,
				qux.longVideo.ReferenceVideoPath, segment, session.Directory, timeout.Token);
			var record = qux.CreateLongVideoSegmentRecord(segment);
			record.VideoPath = sourceClip;
			// Supplied look images that no longer exist on disk are silently dropped. Segments
			// without a supplied look import no images.
			var lookImages = segment.HasSuppliedLook
				? segment.SuppliedImagePaths.Where(File.Exists).ToArray()
				: Array.Empty<string>();
			var (importedImages, importedVideo) = JobStore.ImportAssets(record, lookImages, sourceClip,
				null, 15, record.AppearanceImagePath, null, default, null);
			record.VideoPath = importedVideo;
			// Imported images split into a primary and extras. For example, [A, B, C] gives
			// ImagePath A and extras [B, C]. An empty result gives a null ImagePath and an empty
			// extras list.
			record.ImagePath = importedImages.FirstOrDefault();
			record.ExtraImagePaths = importedImages.Skip(1).ToList();
			// The hash is taken from the imported path, so the scene edit is tied to the file the
			// record actually points at.
			if (record.SceneEdit is not null && !string.IsNullOrWhiteSpace(record.VideoPath))
				record.SceneEdit.VideoHash = VideoSceneEdit.Hash(record.VideoPath);
			var job = new LongVideoGenerationJob
			{
				Index = segment.Index,
				Look = segment.Look,
				Start = segment.Start,
				End = segment.End,
				JobId = record.Id,
				ClipPath = sourceClip
			};
			// Other concurrent preparations add to the same session list, so additions are
			// serialized by locking the list.
			lock (session.Jobs)
				session.Jobs.Add(job);
			string authoredSignature = qux.LongVideoSegmentSignature(segment);
			(string authoredPrompt, bool hasPrompt) = ResolveLongVideoSegmentPrompt(segment, authoredSignature);
			string inventory = "";
			// Image references and inventory are remapped only for a non-blank prompt. Otherwise
			// inventory stays an empty string.
			if (hasPrompt && !string.IsNullOrWhiteSpace(authoredPrompt))
			{
				var map = qux.PlanToExecutionImageMap(segment, record);
				authoredPrompt = RemapImageReferences(authoredPrompt, map);
				inventory = RemapSegmentInventory(segment.PlanInventoryJson, map);
			}
			// Only a null prompt shows the analysis status. A blank but non-null prompt still
			// shows the prompt-compiling status.
			qux.longVideo.SetSegmentStatus(segment.Index,
				(authoredPrompt == null) ? "分析中" : "编译提示词");
			await qux.vm.Composer.PrepareLongVideoSegmentRecordAsync(record, timeout.Token,
				delegate
				{
					if (account != Settings.CloudAccountToken)
						throw new InvalidOperationException("账号已切换，请重新开始。");
				}, authoredPrompt, inventory);
			// When no prompt was supplied and the composer produced one, it is stored with the
			// signature computed before preparation. This pairs the analyzed prompt with the
			// segment state it came from.
			if (authoredPrompt == null && !string.IsNullOrWhiteSpace(record.AuthoredPrompt))
			{
				segment.AnalyzedPrompt = record.AuthoredPrompt;
				segment.AnalyzedSignature = authoredSignature;
			}
			qux.longVideo.MarkSegmentSubmitted(segment.Index, record.Id);
			// The refresh is posted to the UI thread because this method continues after awaits,
			// off the dispatcher.
			Dispatcher.UIThread.Post(qux.RefreshLongVideoUi);
		}
		catch (Exception ex)
		{
			qux.longVideo.SetSegmentStatus(segment.Index, "失败");
			Logger.Write($"长视频分段 {segment.Index:000} 准备失败：{ex}");
			throw;
		}
	}
	finally
	{
		gate.Release();
	}
}
}

/// <summary>
/// Captures the account stamp, session epoch, settings and cancellation source that one client
/// board job was started under. Later callbacks use it to detect that the job no longer belongs to
/// the current account or session.
/// </summary>
private sealed class ClientBoardJobScope
{
public CancellationTokenSource lifetime;
public (string Account, long Session) captured;
public AppSettings settings;
public MainWindow owner;
public JobRecord record;
public IReadOnlyList<string> targets;
public LibraryModel model;
public string gender;
public string color;
public IReadOnlyList<ClientBoardCompanionInput> companions;
public ClientBoardJobScope()
{
}

internal bool IsCurrent()
{
	// All four conditions must hold: lifetime not cancelled, captured account equal to both the
	// live stamp and the stamp of the captured settings, and session equal to the owner's epoch.
	// Interlocked.Read gives an atomic 64-bit read of the epoch.
	if (!lifetime.IsCancellationRequested && captured.Account == CurrentClientBoardStamp() && captured.Account == ClientBoardStamp(settings))
	{
		return captured.Session == Interlocked.Read(ref owner.photoBatchSessionEpoch);
	}
	return false;
}

internal void ThrowIfStale()
{
	if (!IsCurrent())
	{
		// Staleness surfaces as cancellation, carrying the lifetime token, so callers can handle
		// it like a cancelled job.
		throw new OperationCanceledException(lifetime.Token);
	}
}

internal void CancelIfStale()
{
	if (IsCurrent())
	{
		return;
	}
	try
	{
		// The source may already be disposed, so ObjectDisposedException is ignored. Cancelling is
		// best effort.
		lifetime.Cancel();
	}
	catch (ObjectDisposedException)
	{
	}
}

internal void RefreshJob()
{
	MainWindow.dyj(delegate
	{
		owner.vm.RefreshClientBoardJob(record);
	});
}

internal AppSettings GetSettings()
{
	return settings;
}
}

/// <summary>
/// Binds a generator, the cloud clients, the job spec and its job scope. Generation progress
/// therefore flows back as callbacks that update the spec and the job record.
/// </summary>
private sealed class ClientBoardGenerationScope
{
public ClientLookBoardGenerator generator;
public CloudGarmentClient garments;
public CloudModelLibraryClient models;
public ClientBoardJobSpec spec;
public MainWindow.ClientBoardJobScope job;
public ClientBoardGenerationScope()
{
}

internal Task<ClientLookBoardResult> StartGeneration()
{
	// The callbacks passed here are this scope's methods, and all of them run the job's staleness
	// check first.
	return generator.GenerateAsync(garments, models, spec.GarmentId, spec.StyleId, job.targets,
		spec.SourceIds, job.model, job.gender, spec.TargetScope, spec.VariantIndex, spec.VariantCount,
		Logger.Write, OnImageGenerated, OnLookAssigned, OnAssetArchived, job.lifetime.Token,
		spec.CloudJobId, job.color, OnImageSubmissionStarting, job.companions);
}

internal void OnImageGenerated(string generated)
{
	// Staleness is checked both before scheduling and again inside the delegate, because the
	// account or session can change between the two. The first throw reaches the generator's
	// calling thread.
	job.ThrowIfStale();
	MainWindow.dyj(delegate
	{
		job.ThrowIfStale();
		spec.LocalPath = generated;
		job.record.ImagePath = generated;
		// Replaces the output list with only this image rather than appending.
		job.record.ImageOutputPaths = new List<string> { generated };
		job.record.StatusDetail = "图片已生成，正在归档";
		job.owner.vm.RefreshClientBoardJob(job.record);
	});
}

internal void OnLookAssigned(string look)
{
	job.ThrowIfStale();
	MainWindow.dyj(delegate
	{
		job.ThrowIfStale();
		spec.LookId = look;
		job.owner.vm.RefreshClientBoardJob(job.record);
	});
}

internal void OnAssetArchived(string asset)
{
	job.ThrowIfStale();
	MainWindow.dyj(delegate
	{
		job.ThrowIfStale();
		spec.AssetId = asset;
		// Archiving is the point at which the record is finished: it is marked succeeded, stamped
		// with the completion time and set to 100% progress.
		job.record.Status = JobStatus.Succeeded;
		job.record.CompletedAt = DateTimeOffset.Now;
		job.record.StatusDetail = "已归档到商品";
		job.record.Progress = 100;
		job.owner.vm.RefreshClientBoardJob(job.record);
	});
}

internal void OnImageSubmissionStarting()
{
	job.ThrowIfStale();
	MainWindow.dyj(MarkImageSubmissionStarted);
}

internal void MarkImageSubmissionStarted()
{
	job.ThrowIfStale();
	spec.ImageSubmissionStarted = true;
	job.owner.vm.RefreshClientBoardJob(job.record);
}
}

/// <summary>
/// Carries the product images, video path and video session retained before a settings change.
/// ApplySettingsChange reconciles routes, libraries and navigation, then restores those values when
/// they still apply.
/// </summary>
private sealed class SettingsChangeScope
{
public MainWindow owner;
public bool creationSessionChanged;
public string[] retainedProductPaths;
public string retainedVideoPath;
public (string Account, string Region, string ApiBase, int? Mode) retainedVideoSession;
public SettingsChangeScope()
{
}

internal void ResetOwnVoice()
{
	owner.vm.Composer.SelectOwnVoice(null, null);
}

internal void ApplySettingsChange()
{
	owner.ReconcileVideoDownloadAccess();
	// Leaves the print center route when access is gone. Otherwise, a print center whose session
	// changed is stopped and, if currently shown, navigated to again.
	if (owner.route == "印花中心" && !CloudAdmin.CanUsePrintCenter(Settings))
		owner.Navigate("新建任务");
	else if (owner.printCenter?.HasSessionChanged == true)
	{
		owner.printCenter.Stop();
		if (owner.route == "印花中心")
			owner.Navigate("印花中心");
	}
	owner.ApplyClientAccess();
	if (creationSessionChanged && retainedProductPaths.Length > 0)
	{
		// Restores immediately and again after a delayed background pass, in case later work
		// replaces the paths. The restore does nothing when the paths already match.
		RestoreProductImages();
		Dispatcher.UIThread.Post(RestoreProductImagesLater, DispatcherPriority.Background);
	}
	if (owner.ordinaryStartupStarted && creationSessionChanged)
		owner.RefreshQianchuanAccessAsync();
	// The video is restored only if the file still exists and the retained session tuple equals
	// the current one.
	if (!string.IsNullOrWhiteSpace(retainedVideoPath)
		&& File.Exists(retainedVideoPath)
		&& retainedVideoSession == PhotoBatchSession())
	{
		RestoreVideo();
		Dispatcher.UIThread.Post(RestoreVideoLater, DispatcherPriority.Background);
	}
	owner.ModelLibrarySettingsChanged();
	owner.BatchLibrarySettingsChanged();
	owner.GarmentSettingsChanged();
	owner.StyleLibrarySettingsChanged();
	owner.RebuildAccountArea();
	owner.RebuildNavigation();
	if (owner.management is not null && !owner.management.Authorized)
		owner.Navigate("新建任务");
	else if (owner.route == "全站任务"
		&& !CloudAdmin.IsSignedInAsOwner(Settings)
		|| owner.route == "子账号管理" && !CloudIdentity.IsUsingMainAccount(Settings))
		owner.Navigate("新建任务");
}

internal void RestoreProductImages()
{
	// The comparison is case-insensitive against the full retained list, but only existing files
	// are set. If a retained file is missing, the lists keep differing and each call sets them
	// again.
	if (retainedProductPaths.Length > 0
		&& !owner.vm.Composer.ProductImagePaths.SequenceEqual(retainedProductPaths, StringComparer.OrdinalIgnoreCase))
		owner.vm.Composer.SetProductImagePaths(retainedProductPaths.Where(File.Exists).ToArray());
}

internal async void RestoreProductImagesLater()
{
	// The 50 ms delay lets queued UI work run before the restore is retried.
	await Task.Delay(50);
	RestoreProductImages();
}

internal void RestoreVideo()
{
	if (retainedVideoSession == PhotoBatchSession()
		&& File.Exists(retainedVideoPath)
		&& !string.Equals(owner.vm.Composer.Video.Path, retainedVideoPath, StringComparison.OrdinalIgnoreCase))
	{
		owner.vm.Composer.SetVideoPath(retainedVideoPath);
	}
}

internal async void RestoreVideoLater()
{
	await Task.Delay(50);
	RestoreVideo();
}
}

/// <summary>
/// Builds the segmented radio menu for video presentation modes. Each option's value is both its
/// grid column and the presentation index it selects.
/// </summary>
private sealed class VideoToolMenu
{
public ComposerViewModel c;
public MainWindow owner;
public Avalonia.Controls.Grid menu;
public VideoToolMenu()
{
}

internal void AddOption(string name, string label, int value)
{
	var option = new MainWindow.VideoToolOption();
	option.parent = this;
	option.value = value;
	var radioButton = new Avalonia.Controls.RadioButton();
	radioButton.Name = name;
	radioButton.Content = label;
	radioButton.GroupName = "VideoToolPresentation";
	radioButton.MinWidth = 0;
	radioButton.MinHeight = 34;
	radioButton.Padding = new Avalonia.Thickness(8, 5);
	radioButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
	radioButton.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
	Avalonia.Controls.RadioButton radioButton2 = radioButton;
	radioButton2.Classes.Add("photo-segment");
	Avalonia.Controls.RadioButton radioButton3 = radioButton2;
	Avalonia.Data.Binding binding = new Avalonia.Data.Binding("VideoPresentationIndex");
	binding.Source = c;
	binding.Mode = Avalonia.Data.BindingMode.OneWay;
	// A one-way binding checks the button only while VideoPresentationIndex equals this option's
	// value. Clicks are handled by the option instead.
	binding.Converter = new Avalonia.Data.Converters.FuncValueConverter<int, bool>(option.IsSelected);
	radioButton3.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, binding);
	radioButton2.Click += option.OnClick;
	Avalonia.Controls.Grid.SetColumn(radioButton2, option.value);
	menu.Children.Add(radioButton2);
}

internal void OnLongVideoClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
{
	// The click does nothing if the long-video workspace is already active, so navigation is not
	// repeated.
	if (c.IsLongVideoWorkspace)
	{
		return;
	}
	c.IsLongVideoWorkspace = true;
	owner.Navigate("拍视频");
}
}

private sealed class VideoToolOption
{
public int value;
public MainWindow.VideoToolMenu parent;
public VideoToolOption()
{
}

internal bool IsSelected(int index)
{
	return index == value;
}

/// <summary>
/// Handles three cases. Value 3 leaves the long workspace and navigates only if it was active. Any
/// option clicked from the script route always navigates. Otherwise the index is set if it changed,
/// and navigation happens only when leaving the long workspace. For example, clicking value 1 in
/// the long workspace sets index 1, clears the workspace flag and navigates.
/// </summary>
internal void OnClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
{
	bool longWorkspace = parent.c.IsLongVideoWorkspace;
	if (value == 3)
	{
		parent.c.IsLongVideoWorkspace = false;
		parent.c.VideoPresentationIndex = value;
		if (longWorkspace)
			parent.owner.Navigate("拍视频");
		return;
	}
	if (parent.owner.route == "剧本拍片")
	{
		parent.c.IsLongVideoWorkspace = false;
		parent.c.VideoPresentationIndex = value;
		parent.owner.Navigate("拍视频");
		return;
	}
	if (parent.c.VideoPresentationIndex != value)
		parent.c.VideoPresentationIndex = value;
	if (longWorkspace)
	{
		parent.c.IsLongVideoWorkspace = false;
		parent.owner.Navigate("拍视频");
	}
}
}

private sealed class ContactWindowScope
{
public CancellationTokenSource lifetime;
public MainWindow owner;
public Avalonia.Controls.Window dialog;
public ContactWindowScope()
{
}

/// <summary>
/// Closing the window cancels its lifetime and clears the owner's reference, so the owner can tell
/// no contact window is open.
/// </summary>
internal void OnContactWindowClosed(object a, EventArgs b)
{
	lifetime.Cancel();
	owner.contactWindow = null;
}

internal void CloseDialog(object sender, EventArgs e)
{
	dialog.Close();
}
}

private sealed class AuthDialogScope
{
public Avalonia.Controls.ContentControl host;
public bool registration;
public string emailDraft;
public Avalonia.Controls.Window dialog;
public MainWindow owner;
public AuthDialogScope()
{
}

/// <summary>
/// Rebuilds the whole dialog body for the current mode. emailDraft carries the typed email across
/// rebuilds. The switch-mode and submit handlers live on the bhn form object.
/// </summary>
internal void BuildContent()
{
var form = new MainWindow.bhn();
form.qzg = this;
host.Content = null;
form.modeIsRegistration = registration;
form.email = new Avalonia.Controls.TextBox
{
	Watermark = "you@example.com",
	Text = emailDraft
};
form.password = new Avalonia.Controls.TextBox
{
	Watermark = "至少 8 位",
	PasswordChar = '●'
};
form.confirm = new Avalonia.Controls.TextBox
{
	Watermark = "再次输入密码",
	PasswordChar = '●'
};
form.invite = new Avalonia.Controls.TextBox
{
	Watermark = "例如 BA34R7"
};
dialog.Title = (form.modeIsRegistration ? "注册冒泡AI" : "登录冒泡AI");
var title = MainWindow.Text(form.modeIsRegistration ? "创建新账号" : "欢迎回来", 24.0, "#F2F3F5");
var subtitle = MainWindow.Text(form.modeIsRegistration ? "使用邮箱和管理员提供的邀请码注册，完成后会直接登录。" : "主账号和子账号都可以使用邮箱、密码直接登录。", 12.0, "#AAB1C3");
var header = new Avalonia.Controls.Grid
{
	ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*"),
	ColumnSpacing = 12.0
};
header.Children.Add(MainWindow.AccountAvatar(form.modeIsRegistration ? "新" : "登", false));
var headerText = MainWindow.Column(title, subtitle);
headerText.Spacing = 5.0;
Avalonia.Controls.Grid.SetColumn(headerText, 1);
header.Children.Add(headerText);
var fields = MainWindow.Column(MainWindow.AuthField("邮箱", form.email), MainWindow.AuthField("密码", form.password));
fields.Spacing = 12.0;
// Login mode leaves agreement null, since only registration adds the checkbox.
form.agreement = null;
if (form.modeIsRegistration)
{
	fields.Children.Add(MainWindow.AuthField("确认密码", form.confirm));
	fields.Children.Add(MainWindow.AuthField("邀请码", form.invite));
	var checkBox = new Avalonia.Controls.CheckBox();
	checkBox.Name = "RegisterAgreement";
	checkBox.Content = "我已阅读并同意";
	// The agreement checkbox starts checked.
	checkBox.IsChecked = true;
	checkBox.FontSize = 12.0;
	form.agreement = checkBox;
	var button = new Avalonia.Controls.Button();
	button.Content = "《用户协议》";
	button.Padding = new Avalonia.Thickness(0.0);
	button.Margin = new Avalonia.Thickness(0.0);
	button.FontSize = 12.0;
	button.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
	var button2 = button;
	button2.Classes.Add("auth-link");
	button2.Click += OnAgreementClick;
	fields.Children.Add(MainWindow.Row(form.agreement, button2));
	fields.Children.Add(MainWindow.Text("新账号初始余额为 0 元，充值后即可创建任务。", 11.0, "#929AB0"));
}
form.status = MainWindow.Text("", 12.0, "#F18487");
var button3 = new Avalonia.Controls.Button();
button3.Content = (form.modeIsRegistration ? "已有账号？返回登录" : "还没有账号？注册新用户");
button3.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
button3.Padding = new Avalonia.Thickness(0.0, 6.0);
button3.Margin = new Avalonia.Thickness(0.0);
form.switchMode = button3;
form.switchMode.Classes.Add("auth-link");
form.switchMode.Click += form.qzh;
var button4 = new Avalonia.Controls.Button();
button4.Content = "取消";
// IsCancel lets the Escape key trigger this button, which closes the dialog.
button4.IsCancel = true;
button4.Padding = new Avalonia.Thickness(18.0, 9.0);
button4.Margin = new Avalonia.Thickness(0.0);
var cancel = button4;
cancel.Click += (_, _) =>
{
	dialog.Close();
};
var button5 = new Avalonia.Controls.Button();
button5.Content = (form.modeIsRegistration ? "注册并登录" : "登录");
button5.Padding = new Avalonia.Thickness(20.0, 9.0);
button5.Margin = new Avalonia.Thickness(0.0);
button5.MinWidth = 112.0;
form.submit = button5;
form.submit.Classes.Add("primary");
form.submit.Click += form.qzi;
var footer = MainWindow.Column(form.switchMode, DialogLayout.Actions(cancel, form.submit));
footer.Spacing = 8.0;
var body = MainWindow.Column(header, fields, form.status);
body.Spacing = 18.0;
// The footer holds the mode switch above the cancel and submit actions.
host.Content = DialogLayout.WithFooter(body, footer, new Avalonia.Thickness(28.0), 16.0);
}

internal void OnAgreementClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
{
	owner.ShowUserAgreementAsync();
}
}
}
