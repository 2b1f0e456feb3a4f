/*
 * Checks a reviewed face and head selection against the current bytes of a source photo and, only
 * when every check passes, crops the head rectangle, encodes it as JPEG quality 95 and writes it
 * with a JSON sidecar. The byte hash is checked before any decoding, and the geometry checks run
 * before the full pixel decode. Each rejection returns a status, a null path and a message. IO,
 * access and argument exceptions all become Unreadable.
 */
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public sealed record IdentityCropResult(IdentityCropStatus Status, string? Path, string Message);

public static class ModelPhotoIdentityCrop
{
    /// <summary>
    /// Version is serialized into the request hash, so changing it changes every output file name.
    /// </summary>
    public const int Version = 1;

    public static IdentityCropResult Create(string sourcePath, string directory, IdentityCropReview? review)
    {
        IdentityCropResult Reject(IdentityCropStatus status, string message) => new(status, null, message);
        if (review is null) return Reject(IdentityCropStatus.NeedsReview, "尚未核验所选人物来源，不自动裁剪。");
        try
        {
            var sourceBytes = File.ReadAllBytes(sourcePath);
            var currentHash = Convert.ToHexString(SHA256.HashData(sourceBytes));
            // Hex from ToHexString is uppercase, so the comparison ignores case in the stored
            // hash.
            if (!string.Equals(currentHash, review.SourceHash, StringComparison.OrdinalIgnoreCase))
                return Reject(IdentityCropStatus.SourceChanged, "人物原图已变化，需要重新识别与确认裁剪区域。");
            using var data = SKData.CreateCopy(sourceBytes);
            using var codec = SKCodec.Create(data);
            if (codec is null) return Reject(IdentityCropStatus.Unreadable, "人物图片无法解码。");
            if (codec.EncodedOrigin != SKEncodedOrigin.TopLeft)
                return Reject(IdentityCropStatus.NeedsReview, "图片含旋转或镜像方向，需要先统一方向后重新识别。");
            int width = codec.Info.Width, height = codec.Info.Height;
            // The long cast avoids int overflow in the product; for example, 8000 by 8000 is
            // 64,000,000 pixels and is rejected.
            if (width <= 0 || height <= 0 || (long)width * height > 60_000_000L)
                return Reject(IdentityCropStatus.Unreadable, "图片尺寸无法安全处理。");
            var faces = review.Faces?.ToArray() ?? [];
            if (faces.Length == 0) return Reject(IdentityCropStatus.NoFace, "未找到可靠人脸，请另选人物照；不从服装平铺图生成头像。");
            bool InBounds(FaceBox b) => b.Left >= 0 && b.Top >= 0 && b.Right <= width && b.Bottom <= height && b.Right > b.Left && b.Bottom > b.Top;
            // Contains and Distinct use record value equality, so the chosen face must exactly
            // equal one listed box.
            if (faces.Any(f => !InBounds(f)) || faces.Distinct().Count() != faces.Length || !InBounds(review.Face) || !InBounds(review.Head) || !faces.Contains(review.Face))
                return Reject(IdentityCropStatus.InvalidGeometry, "人脸与裁剪坐标无效或不属于这张原图。");
            if (faces.Length > 1 && !review.SelectionConfirmed) return Reject(IdentityCropStatus.NeedsSelection, "图片中有多个人物，请明确选择目标人物。");
            var face = review.Face; var head = review.Head;
            // Strict comparisons mean boxes that only share an edge do not intersect.
            bool Intersects(FaceBox b) => Math.Max(head.Left, b.Left) < Math.Min(head.Right, b.Right) && Math.Max(head.Top, b.Top) < Math.Min(head.Bottom, b.Bottom);
            if (head.Left > face.Left || head.Top > face.Top || head.Right < face.Right || head.Bottom < face.Bottom)
                return Reject(IdentityCropStatus.InvalidGeometry, "裁剪区域没有完整包含目标人脸。");
            // For example, a 200 by 200 face in an 800 by 800 head gives 40000 / 640000 = 0.0625
            // and passes the 0.06 ratio.
            if (!review.FaceClear || !review.HeadComplete || face.Width < 128 || face.Height < 128 || (double)face.Width * face.Height / ((double)head.Width * head.Height) < .06d)
                return Reject(IdentityCropStatus.NeedsReview, "人脸遮挡、清晰度不足或头发区域不确定，请更换或确认人物照。");
            // Any other listed face that overlaps the head rectangle, even partly, blocks the
            // crop.
            if (faces.Any(f => f != face && Intersects(f))) return Reject(IdentityCropStatus.NeedsReview, "裁剪区域混入另一张人脸，请重新框选目标人物。");
            using var source = SKBitmap.Decode(sourceBytes);
            if (source is null) return Reject(IdentityCropStatus.Unreadable, "人物图片像素无法读取。");
            using var crop = new SKBitmap();
            if (!source.ExtractSubset(crop, new SKRectI(head.Left, head.Top, head.Right, head.Bottom))) return Reject(IdentityCropStatus.InvalidGeometry, "无法从原图提取裁剪区域。");
            using var image = SKImage.FromBitmap(crop);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 95);
            var jpeg = encoded.ToArray();
            var jpegHash = Convert.ToHexString(SHA256.HashData(jpeg));
            // The stored review is pinned to the verified hash and the materialized face array.
            var refinedReview = review with { SourceHash = currentHash, Faces = faces };
            // The file name is derived from the version and the review, so an identical review
            // maps to the same path and overwrites it.
            var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { v = Version, review = refinedReview }))));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"identity-{requestHash}.jpg");
            // The JPEG is written before its sidecar.
            AtomicWrite(path, jpeg);
            AtomicWrite(path + ".json", Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { v = 1, sourcePath = Path.GetFullPath(sourcePath), sourceHash = currentHash, jpegHash, review = refinedReview, crop.Width, crop.Height }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })));
            return new(IdentityCropStatus.Created, path, "已从核验的人物原图提取独立身份引用。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Reject(IdentityCropStatus.Unreadable, "人物图片读取或裁剪保存失败，请检查原图。");
        }
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // A unique temp name per call keeps concurrent writers apart; the finally block removes
        // the temp file if the write or move failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
