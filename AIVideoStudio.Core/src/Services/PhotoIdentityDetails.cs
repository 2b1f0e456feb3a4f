/*
 * Cuts a margin-padded crop around the single face found in an original photo and writes it as a
 * PNG, returned as one supplementary analysis image tagged with the source index. Prepare passes
 * through a chain of gates: spec contract and identity source, a face locator, exactly one face,
 * top-left encoded orientation, a decodable bitmap, face size and bounds, then the encoded size.
 * Any failed gate, or one of the caught exception types, yields an empty list instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services
{
    internal static class PhotoIdentityDetails
    {
        public static IReadOnlyList<AnalysisMedia> Prepare(ModelPhotoGenerationSpec spec,
                                                           string original, string directory, int source)
        {
            // Specs below contract version 7, specs with a specified identity source, or an absent
            // locator get no detail image.
            if (spec.SourceContractVersion < 7 ||
                spec.IdentitySource == ModelPhotoIdentitySource.Specified ||
                HeadCrop.Faces == null)
                return Array.Empty<AnalysisMedia>();
            try
            {
                var faces = HeadCrop.Faces.Locate(original);
                // Zero faces or several faces both give an empty result, so the crop is never
                // ambiguous.
                if (faces.Count != 1) return Array.Empty<AnalysisMedia>();
                using var encoded = SKData.CreateCopy(File.ReadAllBytes(original));
                using var codec = SKCodec.Create(encoded);
                // Only images whose stored pixels are already upright proceed, so the face
                // rectangle can be applied to the decoded bitmap unchanged.
                if (codec == null || codec.EncodedOrigin != SKEncodedOrigin.TopLeft)
                    return Array.Empty<AnalysisMedia>();
                using var source_image = SKBitmap.Decode(encoded);
                if (source_image == null) return Array.Empty<AnalysisMedia>();
                var face = faces[0];
                // The face must be at least 128 pixels on each side and lie fully inside the
                // image.
                if (face.Width < 128 || face.Height < 128 || face.Left < 0 || face.Top < 0 ||
                    face.Right > source_image.Width || face.Bottom > source_image.Height)
                    return Array.Empty<AnalysisMedia>();
                // A 300×240 face gives a margin of 100, so the crop grows by 100 on every side,
                // clamped to the image edges.
                int margin = Math.Max(face.Width, face.Height) / 3;
                var area = new SKRectI(Math.Max(0, face.Left - margin), Math.Max(0, face.Top - margin),
                    Math.Min(source_image.Width, face.Right + margin),
                    Math.Min(source_image.Height, face.Bottom + margin));
                using var detail = new SKBitmap();
                if (!source_image.ExtractSubset(detail, area)) return Array.Empty<AnalysisMedia>();
                // The file name depends only on the source index, so a second run for the same
                // source replaces the earlier file.
                string path = Path.Combine(directory, $"source-{source}-identity-feature-detail.png");
                using var image = SKImage.FromBitmap(detail);
                using var written = image.Encode(SKEncodedImageFormat.Png, 100);
                // A failed encode or a PNG over 8388608 bytes is discarded before anything is
                // written.
                if (written == null || written.Size > 8388608) return Array.Empty<AnalysisMedia>();
                using (var output = File.Create(path))
                {
                    written.SaveTo(output);
                }
                return new[] { AnalysisMedia.Image(path, "@source" + source + " role=identity-feature-detail same original; native-pixel face and brow evidence only; not another identity, garment, pose or scene; analysis supplement only") };
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // Exceptions of other types propagate to the caller.
                return Array.Empty<AnalysisMedia>();
            }
        }
    }
}
