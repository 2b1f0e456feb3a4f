// Stands in for macOS AppKit: NSView (the native surface a NativeControlHost shows), NSEvent's
// local monitors, NSApplication's UI-thread check. A plain stand-in: there is no AppKit window
// system here, so views hold their geometry and hierarchy but draw nothing and get no events.
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit;

[Flags]
public enum NSViewResizingMask : ulong
{
    NotSizable = 0,
    MinXMargin = 1,
    WidthSizable = 2,
    MaxXMargin = 4,
    MinYMargin = 8,
    HeightSizable = 16,
    MaxYMargin = 32
}

public class NSWindow : NSObject { }

public class NSView : NSObject
{
    private readonly List<NSView> subviews = [];
    private bool wantsLayer;

    public NSView() { }

    public NSView(CGRect frame) => Frame = frame;

    public CGRect Frame { get; set; }
    public CGRect Bounds => new(0, 0, Frame.Width, Frame.Height);
    public NSView? Superview { get; private set; }
    public NSWindow? Window => Superview?.Window;
    public NSViewResizingMask AutoresizingMask { get; set; }
    public CALayer? Layer { get; set; }

    public bool WantsLayer
    {
        get => wantsLayer;
        set
        {
            wantsLayer = value;
            if (value) Layer ??= new CALayer();
        }
    }

    public void AddSubview(NSView view)
    {
        view.RemoveFromSuperview();
        subviews.Add(view);
        view.Superview = this;
    }

    public void RemoveFromSuperview()
    {
        Superview?.subviews.Remove(this);
        Superview = null;
    }

    /// <summary>The deepest subview under the point (in the superview's coordinates), or null.</summary>
    public virtual NSView? HitTest(CGPoint point)
    {
        if (!Frame.Contains(point)) return null;
        var local = new CGPoint(point.X - Frame.X, point.Y - Frame.Y);
        for (var i = subviews.Count - 1; i >= 0; i--)
            if (subviews[i].HitTest(local) is { } hit) return hit;
        return this;
    }

    /// <summary>Converts a point from <paramref name="view"/>'s coordinates (window when null) to this view's.</summary>
    public CGPoint ConvertPointFromView(CGPoint point, NSView? view)
    {
        var from = view?.Origin() ?? new CGPoint(0, 0);
        var to = Origin();
        return new CGPoint(point.X + from.X - to.X, point.Y + from.Y - to.Y);
    }

    private CGPoint Origin()
    {
        double x = 0, y = 0;
        for (var view = this; view is not null; view = view.Superview)
        {
            x += view.Frame.X;
            y += view.Frame.Y;
        }
        return new CGPoint(x, y);
    }
}

[Flags]
public enum NSEventMask : ulong
{
    LeftMouseDown = 1 << 1,
    LeftMouseUp = 1 << 2,
    RightMouseDown = 1 << 3
}

public class NSEvent : NSObject
{
    private static readonly List<Monitor> monitors = [];

    public nint ClickCount { get; init; }
    public NSWindow? Window { get; init; }
    public CGPoint LocationInWindow { get; init; }

    public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask mask, Func<NSEvent, NSEvent?> handler)
    {
        var monitor = new Monitor(mask, handler);
        lock (monitors) monitors.Add(monitor);
        return monitor;
    }

    public static void RemoveMonitor(NSObject monitor)
    {
        lock (monitors) monitors.RemoveAll(m => ReferenceEquals(m, monitor));
    }

    private sealed class Monitor(NSEventMask mask, Func<NSEvent, NSEvent?> handler) : NSObject
    {
        public NSEventMask Mask { get; } = mask;
        public Func<NSEvent, NSEvent?> Handler { get; } = handler;
    }
}

public sealed class AppKitThreadAccessException : Exception
{
    public AppKitThreadAccessException() : base("AppKit may only be used from the UI thread.") { }
}

public static class NSApplication
{
    private static int? uiThread;

    /// <summary>Throws until <see cref="Init"/> has run, then only off the thread that ran it.</summary>
    public static void EnsureUIThread()
    {
        if (uiThread != Environment.CurrentManagedThreadId) throw new AppKitThreadAccessException();
    }

    public static void Init() => uiThread ??= Environment.CurrentManagedThreadId;
}
