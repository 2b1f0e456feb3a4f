using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public interface IFaceBoxLocator
{
    /// <summary>Faces found in the image, largest first.</summary>
    IReadOnlyList<FaceBox> Locate(string imagePath);
}

public interface IFaceBoxLocatorStrict : IFaceBoxLocator
{
    /// <summary>
    /// The strict variant exists beside Locate so callers can demand at least one face instead of
    /// accepting an empty list.
    /// </summary>
    IReadOnlyList<FaceBox> LocateRequired(string imagePath);
}
