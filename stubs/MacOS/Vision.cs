// Stands in for macOS Vision (VNImageRequestHandler, VNDetectFaceRectanglesRequest,
// VNFaceObservation). This host has no offline face detector: Perform reports that with an
// NSError, so the lenient caller gets no faces and the strict caller gets the error.
using CoreGraphics;
using Foundation;

namespace Vision;

public delegate void VNRequestCompletionHandler(VNRequest request, NSError? error);

public sealed class VNImageOptions { }

public abstract class VNRequest : NSObject
{
    /// <summary>No request is ever performed here, so there are no results.</summary>
    public T[]? GetResults<T>() where T : VNObservation => null;
}

public sealed class VNDetectFaceRectanglesRequest : VNRequest
{
    public VNDetectFaceRectanglesRequest(VNRequestCompletionHandler? completionHandler) => CompletionHandler = completionHandler;

    public VNRequestCompletionHandler? CompletionHandler { get; }
}

public abstract class VNObservation : NSObject { }

public sealed class VNFaceObservation : VNObservation
{
    public VNFaceObservation(CGRect boundingBox) => BoundingBox = boundingBox;

    /// <summary>Normalised to 0–1, origin bottom-left, as Vision reports it.</summary>
    public CGRect BoundingBox { get; }
}

public sealed class VNImageRequestHandler : NSObject
{
    public VNImageRequestHandler(CGImage image, VNImageOptions options) => Image = image;

    public CGImage Image { get; }

    public bool Perform(VNRequest[] requests, out NSError? error)
    {
        error = new NSError("com.apple.Vision", 1, "Offline face detection (Apple Vision) is not available on this host.");
        return false;
    }
}
