using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Hides faces in reference images before they are sent to an image model, so a style,
/// photography, background or product image can lend its look but never its person's identity.
/// Faces come from the configured locator (<see cref="HeadCrop.Faces"/>, largest first); each
/// masked face gets a flat privacy patch over the face, hair line and ears. Without a locator, or
/// when no face is found, an image is left as it is and the caller's path is returned.
/// </summary>
public static class StyleReferenceFaceBlur
{
    /// <summary>The result of masking a set of product images: the paths to send, in order, and how
    /// many of them were masked copies.</summary>
    public sealed record TargetReferences(IReadOnlyList<string> Paths, int MaskedCount);

    /// <summary>Masks every face in the image, in place. Returns the path.</summary>
    public static string MaskAllFacesInPlace(string path, Action<string>? log = null)
    {
        var faces = Locate(path, log);
        if (faces.Count > 0 && Mask(path, path, faces))
            log?.Invoke($"参考图已遮盖 {faces.Count} 张人脸：{Path.GetFileName(path)}");
        return path;
    }

    /// <summary>Masks every face except the largest one, in place. Returns the path.</summary>
    public static string MaskAllButPrimaryFaceInPlace(string path, Action<string>? log = null)
    {
        var faces = Locate(path, log);
        if (faces.Count > 1 && Mask(path, path, faces.Skip(1).ToArray()))
            log?.Invoke($"参考图只保留主脸，已遮盖其余 {faces.Count - 1} 张人脸：{Path.GetFileName(path)}");
        return path;
    }

    /// <summary>
    /// A head-safe copy of a reference in <paramref name="directory"/>: all faces are masked, or
    /// all but the main one with <paramref name="keepFace"/>. With <paramref name="forceMain"/> the
    /// largest face counts as the main one even when another is almost as large; otherwise two
    /// faces of similar size leave no main face and both are masked. <paramref name="preSquareCrop"/>
    /// first crops the image to a square centred on the main face. Returns the original path when
    /// nothing had to change.
    /// </summary>
    public static string PrepareHeadSafe(string path, string directory, Action<string>? log = null,
        bool keepFace = false, bool forceMain = false, bool preSquareCrop = false)
    {
        var faces = Locate(path, log);
        if (faces.Count == 0 && !preSquareCrop) return path;
        var mask = faces;
        if (keepFace && faces.Count > 0)
        {
            var mainIsClear = forceMain || faces.Count == 1 || Area(faces[1]) < Area(faces[0]) * 0.6;
            mask = mainIsClear ? faces.Skip(1).ToArray() : faces;
        }
        if (mask.Count == 0 && !preSquareCrop) return path;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-head-safe.png");
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null) return path;
        var square = preSquareCrop ? SquareAround(bitmap, faces.Count > 0 ? faces[0] : null) : new SKRectI(0, 0, bitmap.Width, bitmap.Height);
        using var cropped = new SKBitmap(square.Width, square.Height, bitmap.ColorType, bitmap.AlphaType);
        bitmap.ExtractSubset(cropped, square);
        using var canvas = new SKCanvas(cropped);
        foreach (var face in mask)
            Patch(canvas, cropped, new FaceBox(face.Left - square.Left, face.Top - square.Top, face.Right - square.Left, face.Bottom - square.Top));
        Save(cropped, target);
        log?.Invoke($"参考图已做头部安全处理（遮盖 {mask.Count} 张人脸{(preSquareCrop ? "，方形裁切" : "")}）：{Path.GetFileName(path)}");
        return target;
    }

    /// <summary>
    /// A background plate must show no person who could lend an identity: faces found in it are
    /// masked in a copy under <paramref name="directory"/>, which is returned; a plate without faces
    /// is returned as it is.
    /// </summary>
    public static string ValidateBackgroundPlate(string source, string directory, Action<string>? log = null)
    {
        var faces = Locate(source, log);
        if (faces.Count == 0) return source;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileNameWithoutExtension(source) + "-plate.png");
        if (!Mask(source, target, faces)) return source;
        log?.Invoke($"背景图里有 {faces.Count} 张人脸，已遮盖后作为背景：{Path.GetFileName(source)}");
        return target;
    }

    /// <summary>A style photo used as a background plate: the same face check as
    /// <see cref="ValidateBackgroundPlate"/>.</summary>
    public static string PrepareBackgroundPlateVerified(string raw, string directory, Action<string>? log = null) =>
        ValidateBackgroundPlate(raw, directory, log);

    /// <summary>
    /// A lower-body reference cut from a style photo: from one and a half face heights below the
    /// main face's chin down to the bottom edge. Null when no face is found or the rest is too short
    /// to show the lower body.
    /// </summary>
    public static string? PrepareLowerBodyReference(string raw, string directory)
    {
        var faces = Locate(raw, null);
        if (faces.Count == 0) return null;
        using var bitmap = SKBitmap.Decode(raw);
        if (bitmap is null) return null;
        var face = faces[0];
        var top = Math.Clamp(face.Bottom + (int)(face.Height * 1.5), 0, bitmap.Height);
        if (bitmap.Height - top < bitmap.Height * 0.3) return null;
        var rect = new SKRectI(0, top, bitmap.Width, bitmap.Height);
        using var lower = new SKBitmap(rect.Width, rect.Height, bitmap.ColorType, bitmap.AlphaType);
        if (!bitmap.ExtractSubset(lower, rect)) return null;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileNameWithoutExtension(raw) + "-lower-body.png");
        Save(lower, target);
        return target;
    }

    /// <summary>
    /// Product images of a look: with <paramref name="maskFaces"/> each image with faces is copied
    /// into <paramref name="directory"/> with its faces masked (all of them, or all but the main one
    /// with <paramref name="keepPrimary"/>); <paramref name="identityPath"/>, when given, is sent
    /// unmasked because it is the chosen identity.
    /// </summary>
    public static TargetReferences PrepareTargetReferences(IReadOnlyList<string> files, string directory,
        string? identityPath, bool maskFaces, Action<string>? log, bool keepPrimary)
    {
        var paths = new List<string>(files.Count);
        var masked = 0;
        foreach (var file in files)
        {
            if (!maskFaces || (identityPath is not null && string.Equals(Path.GetFullPath(file), Path.GetFullPath(identityPath), StringComparison.Ordinal)))
            {
                paths.Add(file);
                continue;
            }
            var prepared = PrepareHeadSafe(file, directory, log, keepFace: keepPrimary, forceMain: keepPrimary);
            if (!string.Equals(prepared, file, StringComparison.Ordinal)) masked++;
            paths.Add(prepared);
        }
        return new TargetReferences(paths, masked);
    }

    private static IReadOnlyList<FaceBox> Locate(string path, Action<string>? log)
    {
        if (HeadCrop.Faces is not { } locator || !File.Exists(path)) return [];
        try { return locator.Locate(path).Where(face => face.Width > 0 && face.Height > 0).ToArray(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
        {
            log?.Invoke($"人脸检测失败，参考图按原样使用：{Path.GetFileName(path)}（{ex.Message}）");
            return [];
        }
    }

    private static long Area(FaceBox face) => (long)face.Width * face.Height;

    private static bool Mask(string source, string target, IReadOnlyList<FaceBox> faces)
    {
        using var bitmap = SKBitmap.Decode(source);
        if (bitmap is null) return false;
        using (var canvas = new SKCanvas(bitmap))
            foreach (var face in faces) Patch(canvas, bitmap, face);
        Save(bitmap, target);
        return true;
    }

    /// <summary>A flat patch in the face's own mean colour over the face box grown to cover the
    /// hairline and ears.</summary>
    private static void Patch(SKCanvas canvas, SKBitmap bitmap, FaceBox face)
    {
        var padX = face.Width * 0.3f;
        var padY = face.Height * 0.35f;
        var rect = new SKRect(face.Left - padX, face.Top - padY, face.Right + padX, face.Bottom + padY * 0.5f);
        rect.Intersect(new SKRect(0, 0, bitmap.Width, bitmap.Height));
        if (rect.IsEmpty) return;
        long r = 0, g = 0, b = 0, n = 0;
        for (var y = (int)rect.Top; y < (int)rect.Bottom; y += 4)
            for (var x = (int)rect.Left; x < (int)rect.Right; x += 4)
            {
                var color = bitmap.GetPixel(x, y);
                r += color.Red; g += color.Green; b += color.Blue; n++;
            }
        var fill = n == 0 ? new SKColor(128, 128, 128) : new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n));
        using var paint = new SKPaint { Color = fill, IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.DrawOval(rect, paint);
    }

    private static SKRectI SquareAround(SKBitmap bitmap, FaceBox? face)
    {
        var side = Math.Min(bitmap.Width, bitmap.Height);
        var centerX = face is { } f ? (f.Left + f.Right) / 2 : bitmap.Width / 2;
        var centerY = face is { } g ? g.Bottom + g.Height * 2 : bitmap.Height / 2;
        var left = Math.Clamp(centerX - side / 2, 0, bitmap.Width - side);
        var top = Math.Clamp(centerY - side / 2, 0, bitmap.Height - side);
        return new SKRectI(left, top, left + side, top + side);
    }

    private static void Save(SKBitmap bitmap, string target)
    {
        var extension = Path.GetExtension(target).ToLowerInvariant();
        var format = extension is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : extension == ".webp" ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Png;
        using var data = bitmap.Encode(format, 92) ?? throw new IOException("参考图无法编码：" + target);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temp)) data.SaveTo(stream);
            File.Move(temp, target, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
