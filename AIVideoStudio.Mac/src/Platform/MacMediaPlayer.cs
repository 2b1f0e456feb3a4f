/*
 * Embeds a single AVFoundation AVPlayerView in an Avalonia NativeControlHost and exposes source,
 * play, pause and seek operations that must all be called on the UI thread. SetSource validates
 * the path, and Load builds the AVPlayer once the host has created the native view, either right
 * away or later from CreateView. Every native callback (status, rate, end-of-media, seek
 * completion, cancellation) is posted back to the UI thread and dropped if the generation counter
 * or player reference has changed, so callbacks from a released player cannot touch the current
 * one. A separate playIntent counter lets Pause or a new seek stop a replay started by Play at the
 * end of the media. Visible-area changes are mirrored into a layer mask and a hit-test region so
 * the native view neither draws nor takes clicks outside its visible Avalonia bounds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.VisualTree;
using AVFoundation;
using AVKit;
using CoreAnimation;
using CoreGraphics;
using CoreMedia;
using Foundation;

namespace AIVideoStudio.Mac.Platform;

/// <summary>
/// Avalonia 静态画布之上的单实例 AVFoundation 播放器封装。
/// 所有原生播放状态都收敛于 UI 线程, 避免跨线程发布播放器或切换参考视频。
/// </summary>
public sealed class MacMediaPlayer : UserControl, IDisposable
{
    private readonly Grid body;
    private readonly TextBlock message;
    private NativeHost? host;
    private AVPlayerView? view;
    private ClippedView? nativeSurface;
    private CAShapeLayer? clipMask;
    private AVPlayer? player;
    private AVPlayerItem? item;
    private IDisposable? statusObserver;
    private IDisposable? rateObserver;
    private NSObject? endObserver;
    private bool playbackEnded;
    /// <summary>
    /// Bumped by every InvalidateReplay call (Pause, SeekAsync, release); a replay seek captures it
    /// and resumes playback only if it is unchanged when the seek finishes.
    /// </summary>
    private long playIntent;
    /// <summary>
    /// Completion of the in-flight replay seek started by Play at the end of the media; while it is
    /// set, Play does nothing.
    /// </summary>
    private TaskCompletionSource<bool>? pendingReplay;
    private NSObject? mouseMonitor;
    /// <summary>
    /// In-flight seek completions mapped to their cancellation registrations; whichever path
    /// (finish, cancel, release) removes the entry first is the one that completes the task.
    /// </summary>
    private readonly Dictionary<TaskCompletionSource<bool>, CancellationTokenRegistration> seeks = [];
    /// <summary>
    /// Incremented by ReleasePlayback; observers and seek callbacks capture it and ignore
    /// themselves if it has moved on.
    /// </summary>
    private long generation;
    private bool disposed;

    /// <summary>
    /// Native container whose HitTest returns null outside ClipRegion, so clicks on the masked-off
    /// part pass through; the incoming point is in superview coordinates and is converted into this
    /// view's own space first.
    /// </summary>
    internal sealed class ClippedView : NSView
    {
        internal CGRect ClipRegion;

        public override NSView? HitTest(CGPoint point) => ClipRegion.Contains(ConvertPointFromView(point, Superview)) ? base.HitTest(point) : null;
    }

    public string? CurrentSource { get; private set; }
    public bool ShowTransportControls { get; init; }
    public bool AudioOnly { get; init; }
    public bool Ready { get; private set; }
    public bool IsPlaying => !disposed && player is not null && player.Rate > 0;
    public string? Error { get; private set; }

    public event EventHandler? StateChanged;
    public event EventHandler<string>? OriginalRequested;

    public MacMediaPlayer()
    {
        host = new NativeHost(this) { IsVisible = false };
        message = new TextBlock
        {
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#A0A8B8")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(18),
        };
        body = new Grid { Children = { host, message } };
        Content = body;
        message.Text = AudioOnly ? "试听测时后可在这里播放口播音频" : "选择参考视频后可在这里播放";
        // Scrolling or relayout changes the visible part of the control, so the native mask and
        // frame are recomputed.
        EffectiveViewportChanged += (_, _) => UpdateNativeClip();
        // Detaching cancels any replay at once, but the native view is kept for 500 ms. If the
        // control is reattached within that window (VisualRoot not null) nothing is destroyed;
        // otherwise the host is removed, the view torn down, and a fresh host prepared for a later
        // attach.
        DetachedFromVisualTree += (_, _) =>
        {
            InvalidateReplay();
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                await Task.Delay(500);
                if (disposed || VisualRoot is not null) return;
                body.Children.Remove(host);
                DestroyView();
                if (!disposed)
                    host = new NativeHost(this) { IsVisible = CurrentSource is not null };
            });
        };
        // The host goes in at index 0 so the message TextBlock, added later in the Grid, stays on
        // top of it.
        AttachedToVisualTree += (_, _) =>
        {
            if (!disposed && !body.Children.Contains(host))
                body.Children.Insert(0, host);
        };
    }

    public void SetSource(string? localPath)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        // Re-selecting the current source is a no-op unless the last attempt failed, in which case
        // it reloads.
        if (localPath == CurrentSource && Error is null)
            return;
        ReleasePlayback();
        CurrentSource = null;
        Error = null;
        if (string.IsNullOrWhiteSpace(localPath))
        {
            ShowMessage(AudioOnly ? "试听测时后可在这里播放口播音频" : "选择参考视频后可在这里播放");
            Publish();
            return;
        }
        // Only absolute paths to existing files are accepted; anything else goes through Fail,
        // which clears the source.
        if (!Path.IsPathFullyQualified(localPath) || !File.Exists(localPath))
        {
            Fail(AudioOnly ? "本地音频不存在，请重新下载。" : "参考视频不存在，请重新选择本地视频。");
            return;
        }
        CurrentSource = Path.GetFullPath(localPath);
        ShowMessage(AudioOnly ? "正在载入口播音频…" : "正在载入视频…");
        // Without a native view there is nothing to attach a player to yet; CreateView calls Load
        // when the host builds the view.
        if (view is not null)
            Load();
        Publish();
    }

    public void Play()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (disposed || !Ready || player is null)
            return;
        // A replay seek is already running and will start playback itself.
        if (pendingReplay is not null)
            return;
        // At the end of the media, a plain Play would do nothing, so it seeks exactly to zero and
        // the seek callback resumes playback.
        if (item is not null && IsAtEnd(player.CurrentTime, item.Duration))
            _ = BeginSeek(0, default, replay: true);
        else
        {
            playbackEnded = false;
            player.Play();
        }
    }

    public void Pause()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        InvalidateReplay();
        player?.Pause();
    }

    /// <summary>
    /// Returns false for any non-numeric, non-positive or non-finite time or duration. The
    /// tolerance is one tick of the time's timescale, capped at 1/600 s. Example: duration 10 s,
    /// timescale 600, epsilon ≈ 0.00167, so a current time of 9.999 s counts as the end.
    /// </summary>
    private static bool IsAtEnd(CMTime time, CMTime duration)
    {
        if (!time.IsNumeric || !duration.IsNumeric || time.TimeScale <= 0 || duration.TimeScale <= 0 ||
            !double.IsFinite(time.Seconds) || time.Seconds <= 0 || !double.IsFinite(duration.Seconds) || duration.Seconds <= 0)
            return false;
        var epsilon = 1.0 / Math.Max(600, time.TimeScale);
        return time.Seconds >= duration.Seconds - epsilon;
    }

    /// <summary>
    /// Bumping playIntent stops any replay seek still in flight from resuming playback, even one
    /// already removed from pendingReplay.
    /// </summary>
    private void InvalidateReplay()
    {
        playIntent++;
        var replay = pendingReplay;
        if (replay is null) return;
        pendingReplay = null;
        if (seeks.Remove(replay, out var registration)) registration.Dispose();
        replay.TrySetCanceled();
        item?.CancelPendingSeeks();
    }
    /// <summary>
    /// Any pending replay is cancelled before the token check, so a cancelled call still stops a
    /// replay. Returns false without seeking when the item is not ready or the target is NaN or
    /// infinite.
    /// </summary>
    public Task<bool> SeekAsync(double seconds, CancellationToken cancellationToken = default)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        InvalidateReplay();
        cancellationToken.ThrowIfCancellationRequested();
        if (!Ready || player is null || !double.IsFinite(seconds))
            return Task.FromResult(false);
        var task = BeginSeek(seconds, cancellationToken, replay: false).Task;
        return task;
    }

    /// <summary>
    /// Captures the generation, intent and player at start so the completion can tell whether the
    /// player it seeked is still the current one.
    /// </summary>
    TaskCompletionSource<bool> BeginSeek(double seconds, CancellationToken cancellationToken, bool replay)
    {
        var owner = generation;
        var intent = playIntent;
        var ownedPlayer = player!;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry exists before the token is registered, so a cancellation callback posted right
        // away still finds it.
        seeks.Add(completion, default);
        if (replay) pendingReplay = completion;
        seeks[completion] = cancellationToken.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!seeks.Remove(completion, out var registration)) return;
            registration.Dispose();
            completion.TrySetCanceled(cancellationToken);
        }));
        // A replay seeks exactly to zero; ordinary seeks allow ±0.05 s (30 units at timescale 600)
        // either side.
        var tolerance = replay ? CMTime.Zero : CMTime.FromSeconds(0.05, 600);
        try
        {
            // Negative targets are clamped to zero.
            ownedPlayer.Seek(CMTime.FromSeconds(Math.Max(0, seconds), 600), tolerance, tolerance,
                finished => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (!seeks.Remove(completion, out var registration)) return;
                    registration.Dispose();
                    if (pendingReplay == completion) pendingReplay = null;
                    // The player was released or replaced while seeking, so the task is cancelled
                    // instead of reporting a result for the wrong media.
                    if (disposed || generation != owner || player != ownedPlayer)
                    { completion.TrySetCanceled(); return; }
                    // Playback resumes only if the seek reached its target and no Pause or other
                    // seek came in since it started.
                    if (replay && finished && playIntent == intent)
                    {
                        playbackEnded = false;
                        ownedPlayer.Play();
                    }
                    completion.TrySetResult(finished);
                }));
        }
        catch (Exception ex)
        {
            if (seeks.Remove(completion, out var registration)) registration.Dispose();
            if (pendingReplay == completion) pendingReplay = null;
            if (replay) { completion.TrySetResult(false); Fail("无法重新播放此视频，请重新选择。" + ex.Message); }
            else completion.TrySetException(ex);
        }
        return completion;
    }
    public void Clear()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        ReleasePlayback();
        CurrentSource = null;
        Error = null;
        ShowMessage(AudioOnly ? "试听测时后可在这里播放口播音频" : "选择参考视频后可在这里播放");
        Publish();
    }

    /// <summary>
    /// Any previous player must already be released; callers go through ReleasePlayback first. The
    /// generation captured here ties every observer below to this load.
    /// </summary>
    private void Load()
    {
        if (disposed || view is null || CurrentSource is null) return;
        var owner = generation;
        try
        {
            using var url = NSUrl.FromFilename(CurrentSource);
            item = AVPlayerItem.FromUrl(url);
            player = AVPlayer.FromPlayerItem(item);
            view.Player = player;
            var ownedItem = item;
            var ownedPlayer = player;
            // Rate changes are republished so listeners can re-read IsPlaying.
            rateObserver = ((NSObject)player).AddObserver("rate", NSKeyValueObservingOptions.New, _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!disposed && generation == owner && player == ownedPlayer)
                    Publish();
            }));
            // The notification is scoped to this item. It only counts as finished if it was not
            // already flagged, no replay is pending, the player has stopped, and the time really
            // is at the end.
            endObserver = NSNotificationCenter.DefaultCenter.AddObserver(AVPlayerItem.DidPlayToEndTimeNotification, _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (disposed || generation != owner || item != ownedItem)
                    return;
                var finished = !playbackEnded && pendingReplay is null &&
                    ownedPlayer.Rate == 0 && IsAtEnd(ownedPlayer.CurrentTime, ownedItem.Duration);
                if (finished)
                {
                    playbackEnded = true;
                    Publish();
                }
            }), ownedItem);
            // The Initial option fires the handler straight away with the current status, so an
            // item that is already resolved still gets handled.
            statusObserver = ((NSObject)item).AddObserver("status", NSKeyValueObservingOptions.Initial | NSKeyValueObservingOptions.New, _ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (disposed || generation != owner || item != ownedItem) return;
                    if (ownedItem.Status == AVPlayerItemStatus.ReadyToPlay)
                    {
                        Ready = true;
                        Error = null;
                        message.IsVisible = false;
                        Publish();
                    }
                    else if (ownedItem.Status == AVPlayerItemStatus.Failed)
                        Fail((AudioOnly ? "无法播放此音频，请重新下载。" : "无法播放此视频，请重新选择有效的视频文件。") + ownedItem.Error?.LocalizedDescription);
                }));
        }
        catch (Exception ex)
        {
            Fail((AudioOnly ? "无法载入音频，请重新下载。" : "无法载入视频，请重新选择本地视频。") + ex.Message);
        }
    }

    /// <summary>
    /// Clearing CurrentSource before ShowMessage hides the native host, so only the error text is
    /// visible.
    /// </summary>
    private void Fail(string error)
    {
        ReleasePlayback();
        CurrentSource = null;
        Error = error;
        ShowMessage(error);
        Publish();
    }

    private void ShowMessage(string? text)
    {
        message.Text = text;
        message.IsVisible = true;
        // The native view is shown only while a source is set; the message overlays it during
        // loading.
        host!.IsVisible = CurrentSource is not null;
    }

    private void Publish()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The generation is bumped first so queued callbacks of the outgoing player become no-ops.
    /// Observers are removed and the view detached before the item and player are disposed.
    /// </summary>
    private void ReleasePlayback()
    {
        generation++;
        InvalidateReplay();
        Ready = false;
        foreach (var pending in seeks)
        { pending.Value.Dispose(); pending.Key.TrySetCanceled(); }
        seeks.Clear();
        statusObserver?.Dispose();
        statusObserver = null;
        rateObserver?.Dispose();
        rateObserver = null;
        if (endObserver is not null)
        {
            NSNotificationCenter.DefaultCenter.RemoveObserver(endObserver);
            endObserver.Dispose();
            endObserver = null;
        }
        playbackEnded = false;
        player?.Pause();
        item?.CancelPendingSeeks();
        if (view is not null) view.Player = null;
        player?.ReplaceCurrentItemWithPlayerItem(null);
        item?.Dispose();
        item = null;
        player?.Dispose();
        player = null;
    }

    private IPlatformHandle CreateView()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // AppKit views can only be created on the macOS main thread. If NSApplication is not
        // initialized yet, it is initialized here.
        if (!NSThread.IsMain)
            throw new InvalidOperationException("原生视频播放器必须在 macOS 主线程创建。");
        try { NSApplication.EnsureUIThread(); }
        catch (AppKitThreadAccessException)
        {
            // NSApplication.Init 会改写当前 SynchronizationContext，调用后恢复原值。
            var originalContext = SynchronizationContext.Current;
            try { NSApplication.Init(); }
            finally { SynchronizationContext.SetSynchronizationContext(originalContext); }
            NSApplication.EnsureUIThread();
        }
        ObjectDisposedException.ThrowIf(disposed, this);
        // The shape-layer mask on a layer-backed container limits drawing to ClipRegion, which
        // UpdateNativeClip maintains.
        nativeSurface = new ClippedView { WantsLayer = true };
        clipMask = new CAShapeLayer();
        nativeSurface.Layer!.Mask = clipMask;
        view = new AVPlayerView
        {
            ControlsStyle = ShowTransportControls ? AVPlayerViewControlsStyle.Inline : AVPlayerViewControlsStyle.None,
            VideoGravity = (string)AVPlayerLayer.GravityResizeAspect,
            AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable
        };
        nativeSurface.AddSubview(view);
        // A local monitor sees every left click in the app. A double click raises
        // OriginalRequested with the current path only when the media is ready, the click is in
        // this view's window, it lands on the player view, and it is inside the visible clip
        // region. The event is always returned so normal handling continues.
        mouseMonitor = NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.LeftMouseDown, e =>
        {
            if (!disposed && Ready && view is not null && e.ClickCount == 2 && e.Window == view.Window)
            {
                var inAVView = view.Superview?.ConvertPointFromView(e.LocationInWindow, null) ?? e.LocationInWindow;
                var hit = view.HitTest(inAVView);
                var point = nativeSurface?.ConvertPointFromView(e.LocationInWindow, null) ?? default;
                if (hit is not null && nativeSurface?.ClipRegion.Contains(point) == true && CurrentSource is { } src)
                    OriginalRequested?.Invoke(this, src);
            }
            return e;
        });
        // Covers a source set before the view existed.
        Load();
        return new PlatformHandle(nativeSurface.Handle, "NSView");
    }

    /// <summary>
    /// Intersects the host's bounds with every clipping ancestor's bounds in host coordinates, and
    /// always includes ScrollViewer and its presenter. The Y axis is flipped for AppKit's
    /// bottom-left origin. Example: host height 200 with a visible band from 0 to 150 gives a
    /// CGRect at y 50, height 150.
    /// </summary>
    private void UpdateNativeClip()
    {
        if (disposed || nativeSurface is null || clipMask is null || view is null) return;
        host!.TryUpdateNativeControlPosition();
        var clip = new Rect(host.Bounds.Size);
        foreach (var ancestor in host.GetVisualAncestors())
        {
            if (!ancestor.ClipToBounds &&
                ancestor is not ScrollViewer and not Avalonia.Controls.Presenters.ScrollContentPresenter)
                continue;
            var origin = ancestor.TranslatePoint(default, host);
            if (origin is not null)
                clip = clip.Intersect(new Rect(origin.Value, ancestor.Bounds.Size));
        }
        // A fully hidden control gets an empty region, so it draws nothing and HitTest rejects
        // every point.
        var clipRect = clip.Width <= 0 || clip.Height <= 0 ? CGRect.Empty :
            new CGRect(clip.X, host.Bounds.Height - clip.Bottom, clip.Width, clip.Height);
        if (nativeSurface.ClipRegion == clipRect && view.Frame == nativeSurface.Bounds) return;
        // Actions are disabled so the mask and frame jump to their new geometry instead of
        // animating behind the scroll.
        CATransaction.Begin();
        CATransaction.DisableActions = true;
        nativeSurface.ClipRegion = clipRect;
        view.Frame = nativeSurface.Bounds;
        clipMask.Frame = nativeSurface.Bounds;
        using var path = CGPath.FromRect(clipRect);
        clipMask.Path = path;
        CATransaction.Commit();
    }

    /// <summary>
    /// Removes the global mouse monitor and detaches the mask before disposing the layers and
    /// views.
    /// </summary>
    private void DestroyView()
    {
        ReleasePlayback();
        if (mouseMonitor is not null) { NSEvent.RemoveMonitor(mouseMonitor); mouseMonitor.Dispose(); mouseMonitor = null; }
        view?.RemoveFromSuperview();
        view?.Dispose();
        view = null;
        if (nativeSurface is not null) nativeSurface.Layer!.Mask = null;
        clipMask?.Dispose();
        clipMask = null;
        nativeSurface?.RemoveFromSuperview();
        nativeSurface?.Dispose();
        nativeSurface = null;
        Publish();
    }

    /// <summary>
    /// disposed is set first so the delayed detach cleanup and any posted callbacks bail out.
    /// </summary>
    public void Dispose()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (disposed) return;
        disposed = true;
        Clear();
        body.Children.Remove(host);
        if (view is not null) DestroyView();
        StateChanged = null;
        OriginalRequested = null;
    }

    /// <summary>
    /// Native creation goes to the owner. Destruction happens only for the current host and only
    /// while the owner is detached, so reparenting within a live tree keeps the view.
    /// </summary>
    private sealed class NativeHost(MacMediaPlayer owner) : NativeControlHost
    {
        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
            => owner.CreateView();
        protected override void DestroyNativeControlCore(IPlatformHandle control)
        { if (owner.host == this && owner.VisualRoot is null) owner.DestroyView(); }
    }
}
