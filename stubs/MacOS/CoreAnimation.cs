// Stands in for macOS CoreAnimation: layers, the shape layer used as a clip mask, and
// CATransaction. A plain stand-in: layers hold their properties; nothing is composited.
using CoreGraphics;
using Foundation;

namespace CoreAnimation;

public class CALayer : NSObject
{
    public CGRect Frame { get; set; }
    public CALayer? Mask { get; set; }
}

public class CAShapeLayer : CALayer
{
    public CGPath? Path { get; set; }
}

public static class CATransaction
{
    [ThreadStatic] private static int depth;

    public static bool DisableActions { get; set; }

    public static void Begin() => depth++;

    public static void Commit()
    {
        if (depth > 0) depth--;
        if (depth == 0) DisableActions = false;
    }
}
