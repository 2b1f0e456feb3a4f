/*
 * Holds the state objects that MainWindow pages and dialogs keep after they are built; their
 * methods serve as event handlers. Most handlers pass a stored control and view model on to
 * MainWindow helpers, or rearrange grid cells when a container is resized. Several classes store
 * the photo batch session tuple and epoch counter when they are created. They compare these with
 * the window's live values so that work or dialogs from an earlier session stop or close. The
 * settings page loads its view model once on first attach, and the photo studio page rebuilds its
 * tiles whenever backgrounds or related properties change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Fields are filled in by the code that builds the settings page. Most handlers pass content
    /// so that the MainWindow helpers can work out the page's owner from that control.
    /// </summary>
    private sealed class OwnVoiceSettingsPage
    {
        public bool loaded;
        public SettingsViewModel s;
        public MainWindow mw;
        public StackPanel content;
        public TextBlock headline;
        public StackPanel status;
        public SelectableTextBlock details;
        public System.ComponentModel.PropertyChangedEventHandler severity;
        public Grid columns;
        public StackPanel secondary;
        public StackPanel defaultsBody;
        public Grid outputRow;
        public StackPanel outputField;
        public Button pickOutput;
        public Button openOutput;
        public TextBlock dataStatus;
        public Button cancel;
        public SelectableTextBlock guideStatus;
        public ScrollViewer scroll;

        public void openOutput_Click()=>mw.OpenSettingsOutput(content,s);

        public void openPath_Click()=>mw.OpenSettingsPath(content,s.DataDirectory,s);

        public void openLog_Click()=>mw.OpenSettingsPath(content,s.LogFilePath,s);

        public void check_Click()=>mw.CheckSettingsUpdates(content);

        public System.Threading.Tasks.Task download_Click()=>mw.OpenSettingsReleaseAsync(content,s);

        public System.Threading.Tasks.Task guide_Click()=>mw.OpenSettingsGuideAsync(content,guideStatus);

        public void s_Loaded(Object _, Avalonia.VisualTreeAttachmentEventArgs _1)
        {
            // Attaching to the visual tree can happen more than once. The flag makes sure Load
            // runs only for the first attach of this instance.
            if(loaded){return;}
            loaded=true;
            // Load receives the delegate returned by CaptureSettingsOwner, not its result, so the
            // view model can run the owner check later.
            s.Load(mw.CaptureSettingsOwner(content));
        }

        /// <summary>
        /// Removal only works if severity holds the same delegate instance that was subscribed to
        /// PropertyChanged.
        /// </summary>
        public void s_Detached(Object _, Avalonia.VisualTreeAttachmentEventArgs _1)=>((ObservableObject)s).PropertyChanged-=severity;

        public async System.Threading.Tasks.Task ShootingIntro_Click()
        {
            // The owner check is captured and run at once, and the intro is shown only when it
            // returns true.
            if (mw.CaptureSettingsOwner(content)()) await mw.ShowShootingIntroAsync();
        }

        public async System.Threading.Tasks.Task Highlights_Click()
        {
            if (mw.CaptureSettingsOwner(content)()) await mw.OpenReleaseHighlightsAsync();
        }

        public void UpdateStatusPresentation()
        {
            // Success and Error each get their own brush, and every other severity uses the
            // default brush.
            headline.Foreground=s.StatusSeverity switch{
                MessageSeverity.Success=>Brush.Parse("#8ED5A1"),
                MessageSeverity.Error=>Brush.Parse("#F1706F"),
                _=>Brush.Parse("#F2F3F5")};
            // The severity name is set as the status panel's automation name, so assistive tools
            // can read the state as well as the colour.
            AutomationProperties.SetName(status,s.StatusSeverity.ToString());
        }

        public void s_PropertyChanged(Object _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these four properties refresh the status text, visibility and brush; other
            // settings changes leave the status area as it is.
            if(e.PropertyName is nameof(s.StatusSeverity) or nameof(s.StatusMessage) or nameof(s.IsStatusError) or nameof(s.IsStatusSuccess))
            {
                headline.Text=s.StatusHeadline;
                details.Text=s.StatusDetails;
                status.IsVisible=s.HasStatusMessage;
                UpdateStatusPresentation();
            }
        }

        public void columns_SizeChanged(Object _, Avalonia.Controls.SizeChangedEventArgs _1)
        {
            // At 1040 or wider, a width of 1200 puts secondary in column 1, row 0, with spacing
            // 16. At 900, column 1 shrinks to zero width and secondary moves under the primary
            // column into row 1.
            var wide=columns.Bounds.Width>=1040;
            columns.ColumnSpacing=wide?16:0;
            columns.ColumnDefinitions[1].Width=wide?GridLength.Star:new GridLength(0);
            Grid.SetColumn(secondary,wide?1:0);
            Grid.SetRow(secondary,wide?0:1);
        }

        /// <summary>
        /// Each get/set pair connects a selector's SelectedIndex to a view-model index; the setters
        /// write straight through with no range check.
        /// </summary>
        public int getSelectedIndex_defaultMode()=>s.DefaultModeIndex;
        public void setSelectedIndex_defaultMode(int x)=>s.DefaultModeIndex=x;

        public int getSelectedIndex_videoResolution()=>s.VideoResolutionIndex;
        public void setSelectedIndex_videoResolution(int x)=>s.VideoResolutionIndex=x;

        public int getSelectedIndex_photoResolution()=>s.ImageResolutionIndex;
        public void setSelectedIndex_photoResolution(int x)=>s.ImageResolutionIndex=x;

        public int getSelectedIndex_photoLines()=>s.PhotoLineSetIndex;
        public void setSelectedIndex_photoLines(int x)=>s.PhotoLineSetIndex=x;

        public void ConfirmDefaults_Click()=>mw.SaveSettingsWorkspace(content,s);

        public System.Threading.Tasks.Task PhotoFinish_Click()=>mw.OpenPhotoFinishEditorAsync(defaultsBody,true);

        public void SaveOutput_Click(Object _, Avalonia.Interactivity.RoutedEventArgs _1)=>mw.SaveSettingsOutput(content,s);

        public System.Threading.Tasks.Task PickOutput_Click()=>mw.PickSettingsOutputAsync(content,s,null);

        /// <summary>
        /// Only the first dropped path is used, and the list is indexed with no count check, so it
        /// must contain at least one path.
        /// </summary>
        public System.Threading.Tasks.Task OutputDrop_Paths(IReadOnlyList<string> paths)=>mw.PickSettingsOutputAsync(content,s,paths[0]);

        public void OutputDrop_Status(string message)=>s.StatusMessage=message;

        /// <summary>
        /// Drops are accepted only while the page's owner check passes at the moment of the drop.
        /// </summary>
        public bool OutputDrop_CanAccept()=>mw.CaptureSettingsOwner(content)();

        public System.Threading.Tasks.Task OutputFieldDrop_Paths(IReadOnlyList<string> paths)=>mw.PickSettingsOutputAsync(content,s,paths[0]);

        public void OutputFieldDrop_Status(string message)=>s.StatusMessage=message;

        public bool OutputFieldDrop_CanAccept()=>mw.CaptureSettingsOwner(content)();

        public void outputRow_SizeChanged(Object _, Avalonia.Controls.SizeChangedEventArgs _1)
        {
            // Below 420 wide, the field spans all three columns of row 0 and both buttons move to
            // row 1, in columns 0 and 1. At 500 wide, the field stays in the Star column 0 and the
            // buttons sit in columns 1 and 2 of the same row.
            var narrow=outputRow.Bounds.Width<420;
            Grid.SetColumnSpan(outputField,narrow?3:1);
            Grid.SetRow(pickOutput,narrow?1:0);
            Grid.SetRow(openOutput,narrow?1:0);
            Grid.SetColumn(pickOutput,narrow?0:1);
            Grid.SetColumn(openOutput,narrow?1:2);
            outputRow.ColumnDefinitions[0].Width=narrow?GridLength.Auto:GridLength.Star;
            outputRow.ColumnDefinitions[2].Width=narrow?GridLength.Star:GridLength.Auto;
        }

        public void SaveData_Click()=>mw.SaveSettingsWorkspace(content,s);

        public void CancelData_Click()=>mw.CancelSettingsData(content,dataStatus);

        public System.Threading.Tasks.Task ChangeData_Click()=>mw.ChangeSettingsDataAsync(content,dataStatus,cancel,null);

        public System.Threading.Tasks.Task DataDrop_Paths(IReadOnlyList<string> paths)=>mw.ChangeSettingsDataAsync(content,dataStatus,cancel,paths[0]);

        public void DataDrop_Status(string message)=>mw.UpdateSettingsDataStatus(dataStatus,cancel,message);

        /// <summary>
        /// Data-directory drops are refused while MainWindow.settingsDataBusy is set, even if the
        /// owner check would pass.
        /// </summary>
        public bool DataDrop_CanAccept()=>!mw.settingsDataBusy&&mw.CaptureSettingsOwner(content)();

        public void scroll_SizeChanged(Object _, Avalonia.Controls.SizeChangedEventArgs _1)
        {
            // Width is the viewport minus 48, clamped to 0–1440. A 1000-wide viewport gives 952, a
            // 2000-wide one gives 1440, and a 30-wide one gives 0.
            content.Width=Math.Max(0,Math.Min(1440,scroll.Bounds.Width-48));
        }
    }

    /// <summary>
    /// Links a hosted form and its optional dialog to a cancellation source and to a snapshot of
    /// the owner's counters, session and task kind taken when it was created.
    /// </summary>
    private sealed class HostedContent
    {
        public CancellationTokenSource lifetime;
        public MainWindow sourceOwner;
        public Control form;
        public long generation;
        public long epoch;
        public (string Route,string Id,string Path,int? Mode) session;
        public JobTaskKind kind;
        public OwnVoiceDialog? dialog;
        public bool ownerCloseRequested;
        public Task? work;

        public bool Current()
        {
            // Each condition must hold for the content to count as current. If the window is
            // hidden or closed, the form leaves the tree, either counter moves, the session tuple
            // changes or the composer's task kind changes, the content is stale. Interlocked.Read
            // reads the 64-bit counters atomically.
            return !lifetime.IsCancellationRequested
                   && !sourceOwner.photoBatchWindowClosed
                   && sourceOwner.IsVisible
                   && form.GetVisualRoot() != null
                   && generation == Interlocked.Read(ref sourceOwner.creationOperationGeneration)
                   && epoch == Interlocked.Read(ref sourceOwner.photoBatchSessionEpoch)
                   && session == PhotoBatchSession()
                   && kind == sourceOwner.vm.Composer.TaskKind;
        }

        public void Check()
        {
            if (!Current())
            {
                // Staleness is raised as a cancellation carrying the lifetime token, so awaiting
                // callers can handle it the same way as a cancel.
                throw new OperationCanceledException(lifetime.Token);
            }
        }

        public void Close()
        {
            // Cancelling first makes Current return false at once. The dialog close is posted to
            // the UI thread and is skipped when no dialog is set.
            lifetime.Cancel();
            Dispatcher.UIThread.Post(() => dialog?.RequestClose());
        }

        public void OwnVoiceFormControl_DetachedFromVisualTree(Object? _, VisualTreeAttachmentEventArgs e)=>Close();

        public void OwnVoiceFormControl_PropertyChanged(Object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change of task kind or photo capture mode invalidates the form, so it closes
            // itself.
            if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or nameof(ComposerViewModel.PhotoCaptureModeIndex))
                Close();
        }

        public void register()
        {
            // register checks only the epoch and session; generation, visibility and task kind are
            // not part of this check.
            if (epoch != Interlocked.Read(ref sourceOwner.photoBatchSessionEpoch) || session != PhotoBatchSession())
            {
                Close();
            }
        }

        public async System.Threading.Tasks.Task Dialog_PhotoTaskFinished()
        {
            // ownerCloseRequested blocks re-entry, so a second finish event that arrives while the
            // first is still awaiting does nothing.
            if (ownerCloseRequested || !sourceOwner.IsVisible || sourceOwner.photoBatchWindowClosed)
            {
                return;
            }
            ownerCloseRequested = true;
            try
            {
                // The owner can refuse to close. Visibility and the closed flag are checked again
                // because the window may have closed during the await.
                var canClose = await sourceOwner.CanCloseWindowAsync();
                if (!canClose || !sourceOwner.IsVisible || sourceOwner.photoBatchWindowClosed)
                {
                    return;
                }
                dialog?.RequestClose();
                // The hosted work is awaited after the dialog is asked to close, so the owner
                // window closes only once that work has ended.
                if (work != null)
                {
                    await work;
                }
                if (sourceOwner.IsVisible && !sourceOwner.photoBatchWindowClosed)
                {
                    sourceOwner.Close();
                }
            }
            catch (Exception ex)
            {
                // A failure is shown on the status bar only if the window is still visible.
                // Resetting the flag in finally lets a later finish event try again.
                if (sourceOwner.IsVisible)
                {
                    sourceOwner.vm.StatusBar = "关闭我的音色失败：" + ex.Message;
                }
            }
            finally
            {
                ownerCloseRequested = false;
            }
        }

        public Func<Task<string?>>? ownVoicePicker()
        {
            // Hands back the owner's picker delegate as it is, which may be null.
            return sourceOwner.CreationOwnVoicePicker;
        }
    }

    /// <summary>
    /// Closes a shooting intro dialog that belongs to a session that is no longer current;
    /// otherwise it records the intro as seen when the dialog closes.
    /// </summary>
    private sealed class CameraPositionAdjuster
    {
        public (string Route,string Id,string Path,int? Mode) session;
        public ShootingIntroWindow dialog;

        public void dialog_Opened()
        {
            // From the Opened handler the close is posted to the dispatcher, not called directly.
            var current = session==PhotoBatchSession();
            if (!current)
                Dispatcher.UIThread.Post(dialog.Close);
        }

        public void dialog_Closed(Object? _, EventArgs _1)
        {
            if (session != PhotoBatchSession())
            {
                dialog.Close();
                return;
            }
            // When this environment variable equals "1", nothing is marked as seen, so the intro
            // keeps showing.
            if (Environment.GetEnvironmentVariable("AIVIDEO_FORCE_RELEASE_INTRO") == "1")
                return;
            // A cloned settings object gets both the current and legacy intro keys marked before
            // saving. A failed save is only logged and does not propagate.
            var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
            ReleaseHighlights.MarkSeen(settings, ShootingIntroKey);
            ReleaseHighlights.MarkSeen(settings, LegacyShootingIntroKey);
            try { AIVideoStudio.App.Services.SaveSettings(settings); }
            catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("保存拍摄介绍查看记录失败：" + ex.Message); }
        }
    }

    private sealed class PhotoStudioPage
    {
        public MainWindow mw;
        public ComposerViewModel c;
        public WrapPanel tiles;
        public WrapPanel styleTiles;
        public System.Collections.Specialized.NotifyCollectionChangedEventHandler backgroundsChanged;
        public System.ComponentModel.PropertyChangedEventHandler propertiesChanged;

        public async System.Threading.Tasks.Task addBackgrounds_Click()
        {
            var files=await mw.picker.PickImagesAsync();
            // An empty pick result leaves the backgrounds and the status bar unchanged.
            if(files.Count==0)return;
            var result=c.AppendPhotoBackgroundPathsDetailed(files);
            // Precedence matters: the unreadable entries are joined only onto the "none added"
            // message. If 3 files are accepted, the status shows only that count.
            mw.vm.StatusBar=result.Accepted>0?$"已加入 {result.Accepted} 张背景参考。":"没有加入背景图。"+string.Join("；",result.Unreadable);
        }

        public void clearBackgrounds_Click()=>c.ClearPhotoBackgrounds();

        public void RenderBackgrounds()
        {
            // The whole panel is rebuilt on each call. It iterates over a snapshot array, so a
            // removal made during rendering cannot disturb the loop.
            tiles.Children.Clear();
            var backgrounds=c.PhotoBackgrounds.ToArray();
            for(var index=0;index<backgrounds.Length;index++)
            {
                var item=backgrounds[index];
                var tile=new Grid{Width=64,Height=80};
                tile.Children.Add(mw.PhotoPreview(item.Path,320,64,80,true,false,false));
                var remove=new Button{Content="×",Width=18,Height=18,MinWidth=18,MinHeight=18,Padding=new Thickness(0),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top};
                // Each remove button captures its own item, so clicking it removes only that
                // background.
                remove.Click+=(_,_)=>c.RemovePhotoBackground(item);
                tile.Children.Add(remove);
                tiles.Children.Add(tile);
            }
            // The add tile is added only while the view model allows more backgrounds.
            if(c.CanAddPhotoBackground)
            {
                var add=new Button{Content="+",Width=64,Height=80,MinWidth=64,MinHeight=80,FontSize=20};
                add.Click+=async (_,_)=>{var files=await mw.picker.PickImagesAsync();if(files.Count>0)c.AppendPhotoBackgroundPathsDetailed(files);};
                tiles.Children.Add(add);
            }
            styleTiles.Children.Clear();
            // Style tiles show only paths that exist on disk at render time; missing files are
            // skipped without a message.
            foreach(var path in c.PhotoStyleBackgroundPaths.Where(File.Exists))styleTiles.Children.Add(mw.PhotoPreview(path,320,64,80,true,false,false));
        }

        public async void photosAdd_Click(Object _, Avalonia.Interactivity.RoutedEventArgs _1)
        {
            var files=await mw.picker.PickImagesAsync();
            if(files.Count>0)c.AppendPhotoBackgroundPathsDetailed(files);
        }

        public void backgrounds_CollectionChanged(Object _, System.Collections.Specialized.NotifyCollectionChangedEventArgs _1)
        {
            RenderBackgrounds();
        }

        public void vm_PropertyChanged(Object _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these four properties trigger a rebuild; other composer changes are ignored
            // here.
            if(e.PropertyName is nameof(c.PhotoStyleBackgroundPaths) or nameof(c.HasPhotoStyleBackgrounds) or nameof(c.HasPhotoBackground) or nameof(c.PhotoBackgroundHelpText))RenderBackgrounds();
        }

        public void DetachStudio_Loaded(Object _, Avalonia.VisualTreeAttachmentEventArgs _1)
        {
            // Both removals need the same delegate instances that were subscribed; these are kept
            // in the two handler fields.
            c.PhotoBackgrounds.CollectionChanged-=backgroundsChanged;
            ((ObservableObject)c).PropertyChanged-=propertiesChanged;
        }
    }

    /// <summary>
    /// Decides whether style library work started under one session may still touch the window.
    /// </summary>
    private sealed class StyleLibrarySession
    {
        public MainWindow mw;
        public long epoch;
        public (string Route,string Id,string Path,int? Mode) session;

        public bool Current()
        {
            // Valid while the window is open, the route equals the style library route string, and
            // the epoch and session are unchanged. Unlike HostedContent, it does not check
            // visibility, generation or task kind.
            return !mw.photoBatchWindowClosed
                   && mw.route == "风格库"
                   && epoch == Interlocked.Read(ref mw.photoBatchSessionEpoch)
                   && session == PhotoBatchSession();
        }
    }

    private sealed partial class StyleReferenceOperation
    {
        /// <summary>
        /// Carries a cancellation token together with the epoch and session snapshot taken when
        /// work on this style reference began.
        /// </summary>
        public CancellationToken token;
        public MainWindow mw;
        public long epoch;
        public (string Route,string Id,string Path,int? Mode) session;
        public PhotoStyleReference reference;
    }
}
