/*
 * Cuts an identity crop around the single face in a model photo and reports the outcome as
 * evidence: a status string, the face count, the detected box and, on success, a new asset. Checks
 * run in a fixed order: detector present, source hash unchanged, exactly one face, top-left
 * orientation, face size and bounds, then the crop through HeadCrop.Derive with the box frozen.
 * Exceptions are turned into "crop-failed" rather than propagated.
 */
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public static class ReplicationIdentityCrop
{
    /// <summary>
    /// Processes one photo with index 0 and returns only the evidence's Crop.
    /// </summary>
    public static ModelPhotoAsset? Prepare(ModelPhotoAsset source, string directory) =>
        PrepareEvidence(source, 0, directory).Crop;

    public static PhotoIdentityCropEvidence PrepareEvidence(
        ModelPhotoAsset source,
        int sourceIndex,
        string directory)
    {
        // count and detected are declared outside the try, so the catch still reports progress. A
        // decode exception after detection, for example, returns count 1 with the box.
        var count = 0;
        FaceBox? detected = null;
        if (HeadCrop.Faces is not { } locator)
            return new PhotoIdentityCropEvidence(
                sourceIndex,
                source.Hash,
                "detector-unavailable",
                count);
        try
        {
            // The hash check before detection ties the face to the registered file.
            if (ModelPhotoSpecFactory.HashFile(source.Path) != source.Hash)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    "source-changed",
                    count);
            var faces = locator.Locate(source.Path);
            count = faces.Count;
            // Zero faces gives no-face, and two or more gives ambiguous-faces.
            if (faces.Count != 1)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    faces.Count == 0 ? "no-face" : "ambiguous-faces",
                    count);
            var face = faces[0];
            detected = face;
            using var codec = SKCodec.Create(source.Path);
            // An unreadable codec or any encoded origin other than TopLeft is rejected before
            // decoding.
            if (codec is null || codec.EncodedOrigin != SKEncodedOrigin.TopLeft)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    "unsupported-orientation",
                    count,
                    detected);
            using var bitmap = SKBitmap.Decode(source.Path);
            // Faces smaller than 128 px on either side, or boxes extending past the bitmap, are
            // rejected.
            if (bitmap is null || face.Width < 128 || face.Height < 128 || face.Left < 0
                || face.Top < 0 || face.Right > bitmap.Width || face.Bottom > bitmap.Height)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    "unreliable-face",
                    count,
                    detected);
            // The face's shorter side must be at least 3% of the image's shorter side. A 6000x8000
            // photo needs 180 px, so a 150 px face fails here even though it passed the 128 px
            // floor.
            if (Math.Min(face.Width, face.Height) < Math.Min(bitmap.Width, bitmap.Height) * 0.03)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    "unreliable-face",
                    count,
                    detected);
            // 精确裁剪必须使用预检阶段冻结的脸框；否则锁定图可能来自另一张脸。
            var path = HeadCrop.Derive(source.Path, directory, null, new FrozenFace(face), 0.7, 0.3, 0.65);
            // A missing path, a crop that resolves to the source file itself, or a source that
            // changed during cropping all give crop-failed.
            if (path is null || Path.GetFullPath(path) == Path.GetFullPath(source.Path)
                || ModelPhotoSpecFactory.HashFile(source.Path) != source.Hash)
                return new PhotoIdentityCropEvidence(
                    sourceIndex,
                    source.Hash,
                    "crop-failed",
                    count,
                    detected);
            // The new asset's hash is computed from the crop file, not the source.
            return new PhotoIdentityCropEvidence(
                sourceIndex,
                source.Hash,
                "prepared",
                count,
                detected,
                new ModelPhotoAsset(
                    path,
                    ModelPhotoSpecFactory.HashFile(path),
                    "identity-crop"));
        }
        catch (Exception)
        {
            return new PhotoIdentityCropEvidence(
                sourceIndex,
                source.Hash,
                "crop-failed",
                count,
                detected);
        }
    }

    /// <summary>
    /// This locator returns the same box for any path, so Derive cannot detect a different face.
    /// </summary>
    private sealed class FrozenFace(FaceBox face) : IFaceBoxLocator
    {
        public IReadOnlyList<FaceBox> Locate(string path) => [face];
    }
}
