/*
 * Finds face rectangles in an image file offline with Apple Vision and turns them into pixel boxes
 * with a top-left origin. Locate swallows any failure and returns an empty list, while
 * LocateRequired lets read and detection failures reach the caller. Both share LocateCore, which
 * loads the image through ImageIO, runs one face-rectangle request and maps each normalized result
 * to clamped pixel coordinates.
 */
using AIVideoStudio.Core.Services;
using CoreGraphics;
using Foundation;
using ImageIO;
using Vision;

namespace AIVideoStudio.Mac.Platform;

/// <summary>Apple Vision 人脸检测，完全离线。</summary>
public sealed class MacFaceLocator : IFaceBoxLocatorStrict
{
    public IReadOnlyList<FaceBox> Locate(string imagePath)
    {
        try { return LocateCore(imagePath, false); }
        catch (Exception) { return Array.Empty<FaceBox>(); }
    }

    public IReadOnlyList<FaceBox> LocateRequired(string imagePath) => LocateCore(imagePath, true);

    /// <summary>严格模式下，读取或检测失败须向调用方抛出。</summary>
    private static IReadOnlyList<FaceBox> LocateCore(string imagePath, bool required)
    {
        // Native Objective-C objects created during this call are released when the pool is
        // disposed at method exit.
        using var _ = new Foundation.NSAutoreleasePool();
        using var url = NSUrl.FromFilename(imagePath);
        using var source = CGImageSource.FromUrl(url);
        using var cgImage = source?.CreateImage(0, new CGImageOptions());
        if (cgImage == null)
        {
            if (required) throw new IOException("无法读取图片，不能完成严格人脸校验。");
            return Array.Empty<FaceBox>();
        }
        using var handler = new VNImageRequestHandler(cgImage, new VNImageOptions());
        using var request = new VNDetectFaceRectanglesRequest((VNRequestCompletionHandler?)null);
        if (!handler.Perform(new VNRequest[] { request }, out var error))
        {
            using (error)
            {
                if (required) throw new InvalidOperationException(error?.LocalizedDescription ?? "离线人脸检测失败。");
                return Array.Empty<FaceBox>();
            }
        }
        int width = (int)cgImage.Width, height = (int)cgImage.Height;
        var faces = request.GetResults<VNFaceObservation>() ?? Array.Empty<VNFaceObservation>();
        return faces.Select(face =>
        {
            var r = face.BoundingBox; // 归一化、左下角原点
            // Vision's origin is bottom-left, so the top edge is 1 - Y - Height. Left and top
            // truncate while right and bottom round up, so the box is not cut inward. Example: on
            // a 1000x800 image, X=0.2, Y=0.1, W=0.3, H=0.5 gives Left 200, Top
            // (1-0.1-0.5)*800=320, Right ceil(500)=500, Bottom ceil(0.9*800)=720.
            return new FaceBox(
                Math.Clamp((int)(r.X * width), 0, width),
                Math.Clamp((int)((1 - r.Y - r.Height) * height), 0, height),
                Math.Clamp((int)Math.Ceiling((r.X + r.Width) * width), 0, width),
                Math.Clamp((int)Math.Ceiling((1 - r.Y) * height), 0, height));
        }).Where(b => b.Right > b.Left && b.Bottom > b.Top).ToArray();
    }
}
