/*
 * Builds the video batch gallery, a list of rows for Composer.VideoBatchItems. Above the list sit
 * buttons for selecting all or none, leaving batch mode and giving every outfit one shared
 * reference video. Each row has a selectable thumbnail and labels, its own reference video picker
 * and a preview player that is opened on demand. Every row records the batch session and epoch it
 * was built for, and on each layout pass it disables itself once those no longer match. Player
 * state lives in each row's closures, and the row's event subscriptions are removed when it leaves
 * the visual tree and added back when it returns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using Avalonia;
using Avalonia.Interactivity;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the whole gallery panel, which is visible only while the composer is in video batch
    /// mode.
    /// </summary>
    Control VideoBatchGallery()
    {
        var c = vm.Composer;
        // A null item gets an empty Border instead of a row. The virtualizing panel builds rows
        // only for items in view.
        var list = new ListBox
        {
            Name = "VideoBatchRows",
            MaxHeight = 520,
            ItemsSource = c.VideoBatchItems,
            SelectionMode = SelectionMode.Single,
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<PhotoBatchSelection>((item, _) => item is null ? new Border() : VideoBatchRow(item)),
            ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel())
        };
        // Without horizontal scrolling, rows are held to the list's width, which is the width
        // their SizeChanged handler tests against the 900 threshold.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Stretches each item container so a row fills the list's width instead of shrinking to
        // its content.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>()) { Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) } });
        var all = Button("全选搭配",()=>c.SelectVideoBatch(true));
        all.Name = "VideoBatchSelectAll";
        var none = Button("取消选择",()=>c.SelectVideoBatch(false));
        none.Name = "VideoBatchSelectNone";
        var exitBatch = Button("退出批量", () =>
        {
            // Exiting is ignored while a submission runs, even if the binding below has not yet
            // disabled the button.
            if (c.IsSubmitting) return;
            try
            {
                // Players are paused before the items are cleared, so nothing is still playing
                // when the rows go away.
                PauseVideoBatchPlayers();
                c.ClearVideoBatch();
                vm.StatusBar = "已退出批量，回到单套展示。";
            }
            catch (Exception ex)
            {
                Logger.Write($"退出批量失败：{ex}");
                // The failure is logged in full and then rethrown, not swallowed.
                throw;
            }
        });
        exitBatch.Name = "VideoBatchExit";
        // Passes null where the row buttons pass their own item, with the list as the anchor
        // control.
        var common = Button("全部搭配使用同一视频", () => PickVideoBatchReferenceAsync(list, null));
        common.Name = "VideoBatchCommonReference";
        // A dropped video file works like the button. Only the first of the dropped paths is used,
        // and drops are refused while submitting.
        FileInputBehavior.Attach(common, FileInputKind.Video, paths => PickVideoBatchReferenceAsync(list, null, paths[0]), message => vm.StatusBar = message, () => !c.IsSubmitting, () => PhotoBatchSession());
        var tools = new WrapPanel();
        foreach (var b in new[] { all, none, exitBatch, common })
        {
            b.FontSize = 11; b.Padding = new Thickness(6, 4);
            // The inverted binding disables all four tools while IsSubmitting is true.
            b.Bind(InputElement.IsEnabledProperty, new Binding(nameof(c.IsSubmitting)) { Source = c, Converter = new FuncValueConverter<bool, bool>(v => !v) });
            tools.Children.Add(b);
        }
        // Rows in order: tools, the list (which takes the free height), the summary text, and the
        // stop button.
        var panel = new Grid { Name = "VideoBatchGallery", RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 8 };
        panel.Children.Add(tools);
        Grid.SetRow(list, 1); panel.Children.Add(list);
        var count = BoundText(c, nameof(c.VideoBatchSummary), 12, "#A2A7B0");
        Grid.SetRow(count, 2); panel.Children.Add(count);
        var stop = Button("停止准备后续任务", CancelVideoBatchPreparation);
        stop.Name = "VideoBatchStop";
        // The stop button appears only while a submission is running.
        stop.Bind(IsVisibleProperty, new Binding(nameof(c.IsSubmitting)) { Source = c });
        Grid.SetRow(stop, 3);
        panel.Children.Add(stop);
        panel.Bind(IsVisibleProperty, new Binding(nameof(c.IsVideoBatch)) { Source = c });
        return panel;
    }
    /// <summary>
    /// Builds one row for an item. The row is disabled on each layout pass once the batch session
    /// it was built for has changed.
    /// </summary>
    Control VideoBatchRow(PhotoBatchSelection item)
    {
        var c = vm.Composer;
        var session = PhotoBatchSession();
        // The session and epoch captured here are compared against current values in the layout
        // and resize handlers.
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var row = new Grid { Name = "VideoBatchRow", ColumnDefinitions = new ColumnDefinitions("*,160"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 8, RowSpacing = 6, Margin = new Thickness(0, 4) };
        row.DataContext = item;
        var checkBox = new CheckBox { Name = "VideoBatchItemCheck", VerticalAlignment = VerticalAlignment.Top };
        // Two-way, so ticking the box writes IsSelected back to the item.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(item.IsSelected)) { Source = item, Mode = BindingMode.TwoWay });
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding(nameof(item.CanSelect)) { Source = item });
        var text = Column(Text(item.Name, 12, "#F2F3F5"), BoundText(item, nameof(item.Detail), 11, "#A2A7B0"), BoundText(item, nameof(item.ReferenceVideoName), 11, "#A2A7B0"));
        // A missing thumbnail path shows a text placeholder in place of the image.
        var image = item.ThumbnailPath is { } path ? PhotoPreview(path, 320, width: 80, height: 104, fill: true, ignoreRotation: false) : Text("没有图片", 11, "#F2F3F5");
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        headerGrid.Children.Add(image);
        headerGrid.Children.Add(text);
        Grid.SetColumn(text, 1);
        // The thumbnail and labels are the checkbox content, so clicking them also toggles the
        // selection.
        checkBox.Content = headerGrid;
        var selectVideo = Button("选择视频", () => PickVideoBatchReferenceAsync(row, item));
        selectVideo.Name = "VideoBatchChooseReference";
        // Clearing the reference also deselects the item.
        var clear = Button("清除", () => { vm.Composer.SetVideoBatchReference(item, null); item.IsSelected = false; });
        clear.Name = "VideoBatchClearReference";
        var tools = new WrapPanel();
        foreach (var b in new[] { selectVideo, clear })
        {
            b.FontSize = 11; b.Padding = new Thickness(6, 4);
            b.Bind(IsEnabledProperty, new Binding(nameof(item.CanSelect)) { Source = item });
            tools.Children.Add(b);
        }
        // The row's tool buttons are added under the labels, inside the checkbox content.
        text.Children.Add(tools);
        row.Children.Add(checkBox);
        // Starts at a fixed 160×130. ApplyVideoAspect resizes it to the video's shape when
        // settings change.
        var playerHost = new ContentControl { Name = "VideoBatchReferencePreview", Width = 160, Height = 130, ClipToBounds = true };
        // Both the choose button and the preview area accept a dropped video file for this item.
        foreach (var host in new Control[] { selectVideo, playerHost })
            FileInputBehavior.Attach(host, FileInputKind.Video, paths => PickVideoBatchReferenceAsync(row, item, paths[0]), message => vm.StatusBar = message, () => !c.IsSubmitting, () => PhotoBatchSession());
        // The empty action is a placeholder; the real behaviour is the Click handler below, which
        // needs the row's player state.
        var play = Button("播放", () => { });
        play.Name = "VideoBatchPlay";
        play.FontSize = 11;
        play.Padding = new Thickness(6, 4);
        var enlarge = Button("放大", () => EnlargeVideoBatchAsync(item));
        enlarge.Name = "VideoBatchEnlarge";
        enlarge.FontSize = 11;
        enlarge.Padding = new Thickness(6, 4);
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 4 };
        buttons.Children.Add(play);
        buttons.Children.Add(enlarge);
        Grid.SetColumn(enlarge, 1);
        var preview = Column(playerHost, buttons);
        Grid.SetColumn(preview, 1);
        row.Children.Add(preview);
        // Per-row state shared by the handlers below: the lazily opened player, whether it is
        // playing, and whether the row is detached.
        AIVideoStudio.Mac.Platform.MacMediaPlayer? player = null;
        var playing = false;
        var detached = false;
        play.Click += (_, _) =>
        {
            try
            {
                // The player is created on the first click only. A blank path reports a status
                // message and leaves the button unchanged.
                if (player is null)
                {
                    if (string.IsNullOrWhiteSpace(item.ReferenceVideoPath)) { vm.StatusBar = $"{item.Name} 没有可预览的参考视频。"; return; }
                    // Throws if the file no longer exists; the catch below turns that into a
                    // status message.
                    player = OpenVideoPlayer(playerHost, item.ReferenceVideoPath, "参考视频发生错误，请重新选择。");
                }
                // Toggles playback. For example, the first click plays and the label reads Pause,
                // and the second click pauses it.
                if (playing) player.Pause(); else player.Play();
                playing = !playing;
                play.Content = playing ? "暂停" : "播放";
            }
            catch(Exception ex){vm.StatusBar=ex.UserMessage();}
        };
        PropertyChangedEventHandler itemChanged = (_, e) =>
        {
            // Posted to the UI thread so that controls are only touched there, whatever thread
            // raised the change.
            Dispatcher.UIThread.Post(() =>
            {
                // If the row now shows a different item, its player is dropped and the label
                // reset.
                if (!ReferenceEquals(row.DataContext, item))
                {
                    if (player != null)
                    {
                        player.Pause();
                        player = null;
                        playerHost.Content = null;
                        play.Content = "播放";
                        playing = false;
                    }
                    return;
                }
                // A new reference path makes the open player stale, so it is dropped. The next
                // Play opens the new file.
                if (e.PropertyName == nameof(item.ReferenceVideoPath))
                {
                    if (player != null)
                    {
                        player.Pause();
                        player = null;
                        playerHost.Content = null;
                        play.Content = "播放";
                        playing = false;
                    }
                }
            });
        };
        // On a settings change, a row that has left the visual tree gives up its player; a row
        // still shown refits the preview to the video.
        Action settingsChanged = () =>
        {
            if (player is null) return;
            if (row.GetVisualRoot() is null)
            {
                player.Pause();
                player = null;
                playerHost.Content = null;
                play.Content = "播放";
                playing = false;
                return;
            }
            // Uses the nearest ancestor Panel as the width limit.
            ApplyVideoAspect(playerHost, playerHost.GetVisualAncestors().OfType<Panel>().FirstOrDefault(), player, item.ReferenceVideoPath);
        };
        AIVideoStudio.App.Services.SettingsChanged += settingsChanged;
        item.PropertyChanged += itemChanged;

        // Runs on every layout pass, so a row from an old session is disabled soon after the
        // session changes.
        row.LayoutUpdated += (_, _) => BindPhotoGridHost(row, session, epoch);
        row.DetachedFromVisualTree += (_, _) =>
        {
            // The flag prevents a second detach from unsubscribing twice.
            if (detached) return;
            detached = true;
            // Detaching pauses the player but keeps it, so a reattached row can resume.
            player?.Pause();
            AIVideoStudio.App.Services.SettingsChanged -= settingsChanged;
            item.PropertyChanged -= itemChanged;
        };

        row.AttachedToVisualTree += (_, _) =>
        {
            // The first attach is skipped because the subscriptions already exist. Only a return
            // after a detach subscribes again.
            if (!detached) return;
            detached = false;
            AIVideoStudio.App.Services.SettingsChanged += settingsChanged;
            item.PropertyChanged += itemChanged;
        };

        row.SizeChanged += (_, e) =>
        {
            // Rows from an earlier session or epoch ignore resizes.
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)) return;
            var width = e.NewSize.Width;
            if (width <= 0) return;
            var narrow = width < 900;
            // Relayout happens only when the mode flips. For example, at width 800 the row is
            // narrow, and if it already has one column nothing changes.
            if (narrow == (row.ColumnDefinitions.Count == 1)) return;
            // Narrow layout stacks into one column: checkbox with its text row 0, preview row 1;
            // wide keeps text and preview side by side.
            row.ColumnDefinitions = narrow ? new ColumnDefinitions("*") : new ColumnDefinitions("*,160");
            row.RowDefinitions = narrow ? new RowDefinitions("Auto,Auto,Auto") : new RowDefinitions("Auto,Auto");
            Grid.SetColumn(text, 1);
            Grid.SetRow(text, 0);
            Grid.SetColumn(preview, narrow ? 0 : 1);
            Grid.SetRow(preview, narrow ? 1 : 0);
            Grid.SetColumnSpan(preview, narrow ? 1 : 1);
            // Runs after the row and column changes so spacing and alignment match the new mode.
            ApplyPhotoGridVisualPolicy(row, narrow);
        };
        return row;
    }

    /// <summary>
    /// Fits the preview host to the playing reference video's own aspect (read from its header by
    /// MediaProbe), inside the 160×130 box and the panel's width; an unreadable size leaves it.
    /// </summary>
    private static void ApplyVideoAspect(ContentControl host, Panel? panel, AIVideoStudio.Mac.Platform.MacMediaPlayer player, string? path)
    {
        // Acts only when the player's current source is this file's full path, so a player showing
        // another file is not resized.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path) || player.CurrentSource != System.IO.Path.GetFullPath(path)) return;
        var info = MediaProbe.Probe(path);
        if (info.Width <= 0 || info.Height <= 0) return;
        // Example: a 120-wide panel and a 1920×1080 video give width 120, scale = min(0.0625,
        // 0.1204) = 0.0625, so the host becomes 120×67.5.
        var width = Math.Min(160, panel is { Bounds.Width: > 0 } ? panel.Bounds.Width : 160);
        var scale = Math.Min(width / info.Width, 130.0 / info.Height);
        host.Width = info.Width * scale;
        host.Height = info.Height * scale;
    }

    /// <summary>
    /// A row built for an earlier batch session or epoch no longer belongs to the gallery, so it
    /// is disabled and its buttons cannot act on a batch that is gone; the value is only written
    /// when it changes, since this runs on every layout pass.
    /// </summary>
    private void BindPhotoGridHost(Grid row, (string, string, string, int?) session, long epoch)
    {
        var current = session == PhotoBatchSession() && epoch == Interlocked.Read(ref photoBatchSessionEpoch);
        if (row.IsEnabled != current) row.IsEnabled = current;
    }

    /// <summary>
    /// The narrow stacked layout drops the column gap and keeps the preview at the left under the
    /// text; the wide layout restores the gap and lets the preview fill its column.
    /// </summary>
    private static void ApplyPhotoGridVisualPolicy(Grid row, bool narrow)
    {
        row.ColumnSpacing = narrow ? 0 : 8;
        // Skip(1) leaves out the checkbox, which was the first child added, so only the preview's
        // alignment changes.
        foreach (var child in row.Children.Skip(1)) child.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Puts a player for the local file into the host; a file that is gone reports the given
    /// failure text instead.
    /// </summary>
    private static AIVideoStudio.Mac.Platform.MacMediaPlayer OpenVideoPlayer(ContentControl host, string path, string failure)
    {
        var player = new AIVideoStudio.Mac.Platform.MacMediaPlayer();
        // A missing file throws before any content is set, so the host keeps what it showed
        // before.
        player.SetSource(System.IO.File.Exists(path) ? path : throw new InvalidOperationException(failure));
        host.Content = player;
        return player;
    }
}
