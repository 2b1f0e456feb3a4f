/*
 * Keeps a rectangle inside a safe bounds box while it is dragged or resized. Resizing keeps the
 * height-to-width ratio.
 */
namespace AIVideoStudio.Core.Services;

public static class PrintPlacement
{
    public readonly record struct Rect(double Left, double Top, double Width, double Height);
    public readonly record struct Bounds(double Left, double Top, double Right, double Bottom);

    public static Rect Move(Rect start, double dx, double dy, Bounds safe)
    {
        // Each axis is clamped so the far edge stays within Right/Bottom, e.g. Left 90, Width 20,
        // dx 5, Right 100 gives Left 80; if the rect is wider than the box, Left becomes
        // safe.Left.
        return start with
        {
            Left = Math.Max(safe.Left, Math.Min(safe.Right - start.Width, start.Left + dx)),
            Top = Math.Max(safe.Top, Math.Min(safe.Bottom - start.Height, start.Top + dy)),
        };
    }

    public static Rect Resize(Rect start, double requestedWidth, Bounds safe)
    {
        // Width is floored at 0.001 so a zero width can't divide by zero.
        var aspect = start.Height / Math.Max(0.001d, start.Width);
        var maxWidth = Math.Min(safe.Right - start.Left, (safe.Bottom - start.Top) / aspect);
        // The width is never below 1, even when maxWidth is smaller.
        var width = Math.Max(1d, Math.Min(maxWidth, requestedWidth));
        return start with { Width = width, Height = width * aspect };
    }
}
