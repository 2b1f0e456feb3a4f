// Stands in for macOS Vision (VNImageRequestHandler, VNDetectFaceRectanglesRequest,
// VNFaceObservation). Offline face rectangles come from OpenCV's frontal-face Haar cascade
// (Debian python3-opencv and opencv-data), run on the image's own pixels without EXIF rotation,
// as Vision sees a CGImage. Without those packages Perform reports an NSError.
using System.Diagnostics;
using System.Globalization;
using CoreGraphics;
using Foundation;

namespace Vision;

public delegate void VNRequestCompletionHandler(VNRequest request, NSError? error);

public sealed class VNImageOptions { }

public abstract class VNRequest : NSObject
{
    internal VNObservation[]? Results { get; set; }

    public T[]? GetResults<T>() where T : VNObservation => Results?.OfType<T>().ToArray();
}

public sealed class VNDetectFaceRectanglesRequest : VNRequest
{
    public VNDetectFaceRectanglesRequest(VNRequestCompletionHandler? completionHandler) => CompletionHandler = completionHandler;

    public VNRequestCompletionHandler? CompletionHandler { get; }
}

public abstract class VNObservation : NSObject { }

/// <summary>
/// Only the box is given here; Vision's observation also carries a confidence and, for faces, roll
/// and yaw angles.
/// </summary>
public sealed class VNFaceObservation : VNObservation
{
    public VNFaceObservation(CGRect boundingBox) => BoundingBox = boundingBox;

    /// <summary>Normalised to 0–1, origin bottom-left, as Vision reports it.</summary>
    public CGRect BoundingBox { get; }
}

public sealed class VNImageRequestHandler : NSObject
{
    private const string Cascade = "/usr/share/opencv4/haarcascades/haarcascade_frontalface_default.xml";
    // Debian's own interpreter, the one python3-opencv installs into.
    private const string Python = "/usr/bin/python3";

    // Reads the pixels as stored (no EXIF turn), works on at most 1280 px on the long side, and
    // prints one normalised bottom-left box a line.
    private const string Detector = """
import sys, cv2
img = cv2.imread(sys.argv[1], cv2.IMREAD_GRAYSCALE | cv2.IMREAD_IGNORE_ORIENTATION)
if img is None:
    sys.exit(2)
h, w = img.shape[:2]
scale = min(1.0, 1280.0 / max(w, h))
if scale < 1.0:
    img = cv2.resize(img, (max(1, int(w * scale)), max(1, int(h * scale))), interpolation=cv2.INTER_AREA)
h, w = img.shape[:2]
side = max(24, min(w, h) // 20)
faces = cv2.CascadeClassifier(sys.argv[2]).detectMultiScale(cv2.equalizeHist(img), scaleFactor=1.1, minNeighbors=5, minSize=(side, side))
for (x, y, fw, fh) in faces:
    print(x / w, 1 - (y + fh) / h, fw / w, fh / h)
""";

    public VNImageRequestHandler(CGImage image, VNImageOptions options) => Image = image;

    public CGImage Image { get; }

    public bool Perform(VNRequest[] requests, out NSError? error)
    {
        error = null;
        // Requests other than face rectangles get no results, yet Perform still returns true,
        // where Vision runs each request it is given.
        var faces = requests.OfType<VNDetectFaceRectanglesRequest>().ToArray();
        if (faces.Length == 0) return true;
        if (!File.Exists(Cascade) || !File.Exists(Python))
        {
            error = new NSError("com.apple.Vision", 1, "Offline face detection needs python3-opencv and opencv-data on this host.");
            return false;
        }
        var path = Image.SourcePath;
        string? temp = null;
        try
        {
            if (path is null)
            {
                temp = Path.Combine(Path.GetTempPath(), "vn-" + Guid.NewGuid().ToString("N") + ".png");
                using (var data = Image.Bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                using (var stream = File.Create(temp)) data.SaveTo(stream);
                path = temp;
            }
            var start = new ProcessStartInfo(Python) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-c", Detector, path, Cascade }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var stderr = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                error = new NSError("com.apple.Vision", 9, "Face detection failed: " + stderr.Result.Trim());
                return false;
            }
            var observations = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => (VNObservation)new VNFaceObservation(new CGRect(v[0], v[1], v[2], v[3])))
                .ToArray();
            foreach (var request in faces)
            {
                request.Results = observations;
                request.CompletionHandler?.Invoke(request, null);
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            error = new NSError("com.apple.Vision", 1, "Face detection could not start: " + ex.Message);
            return false;
        }
        finally
        {
            if (temp is not null) File.Delete(temp);
        }
    }
}
