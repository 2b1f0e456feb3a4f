/*
 * Loads the bundled blank detail template and exports it as a finished result. LoadBundled checks
 * catalog.json and its JPEG against one fixed registration: id, name, 1080×1440 size, jpeg format,
 * white background, and every pixel opaque white. The record it returns is what Export accepts.
 * Export checks the same id and size again, then copies that one image to a long image, a single
 * slice and a preview in a new directory.
 */
using System.Text.Json;
using System.Threading;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionSupplementalMaterial(string Name, string Path, long LengthBytes, string Sha256);

public sealed record DetailProductionBlankTemplate(
    string LayoutId,
    string Name,
    string ImagePath,
    int Width,
    int Height);

public sealed record DetailProductionBlankExport(
    string OutputDirectory,
    string LongImage,
    string SingleSlice,
    string Preview,
    string Archive);

public static class DetailProductionBlankTemplateCatalog
{
    public const string BlankTemplateId = "blank-detail-v1";

    public static DetailProductionBlankTemplate LoadBundled(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("空白详情模板目录无效。", nameof(directory));
        var root = Path.GetFullPath(directory);
        var manifestPath = Path.Combine(root, "catalog.json");
        var manifest = new FileInfo(manifestPath);
        // The manifest must exist and hold 1 to 16384 bytes; an empty or larger file is rejected
        // before parsing.
        if (!manifest.Exists || manifest.Length is <= 0 or > 16 * 1024)
            throw new InvalidDataException("空白详情模板目录缺少有效catalog.json。");
        using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath), new JsonDocumentOptions { MaxDepth = 8 });
        var root0 = document.RootElement;
        // GetProperty throws on a missing property, so every field listed here is required, and
        // background_rgb must be exactly the three values 255, 255, 255.
        if (root0.GetProperty("schema_version").GetInt32() != 1
            || root0.GetProperty("layout_id").GetString() != BlankTemplateId
            || root0.GetProperty("name").GetString() != "空白详情"
            || root0.GetProperty("width").GetInt32() != 1080
            || root0.GetProperty("height").GetInt32() != 1440
            || root0.GetProperty("format").GetString() != "jpeg"
            || !root0.GetProperty("background_rgb").EnumerateArray().Select(item => item.GetInt32()).SequenceEqual([255, 255, 255]))
            throw new InvalidDataException("空白详情预制模板必须是注册的1080×1440纯白JPEG。");
        var imageFile = root0.GetProperty("image_file").GetString();
        // Only a bare file name is accepted: "blank.jpg" passes, while "sub/blank.jpg" or
        // "../blank.jpg" differ from their GetFileName result and fail.
        if (string.IsNullOrWhiteSpace(imageFile) || Path.GetFileName(imageFile) != imageFile)
            throw new InvalidDataException("空白详情模板图片路径无效。");
        var imagePath = Path.GetFullPath(Path.Combine(root, imageFile));
        // The separator appended to the root stops a sibling folder sharing its prefix, such as
        // "templates2" beside "templates", from passing the check.
        if (!imagePath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) || !File.Exists(imagePath))
            throw new InvalidDataException("空白详情模板图片必须位于受控模板目录。");
        using var bitmap = SKBitmap.Decode(imagePath) ?? throw new InvalidDataException("空白详情模板JPEG无法读取。");
        if (bitmap.Width != 1080 || bitmap.Height != 1440) throw new InvalidDataException("空白详情图片必须为1080×1440。");
        // Checks all 1,555,200 pixels; any tinted or transparent pixel rejects the file.
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                if (pixel.Red != 255 || pixel.Green != 255 || pixel.Blue != 255 || pixel.Alpha != 255)
                    throw new InvalidDataException("空白详情图片必须每个像素均为纯白。");
            }
        return new DetailProductionBlankTemplate(BlankTemplateId, "空白详情", imagePath, bitmap.Width, bitmap.Height);
    }
}

public static class DetailProductionBlankExporter
{
    public static DetailProductionBlankExport Export(DetailProductionBlankTemplate template, string outputRoot, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        // The record is public and can be built without LoadBundled, so the file, id and size are
        // checked again here.
        if (string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathFullyQualified(outputRoot) || !File.Exists(template.ImagePath)
            || template.LayoutId != DetailProductionBlankTemplateCatalog.BlankTemplateId || template.Width != 1080 || template.Height != 1440)
            throw new ArgumentException("空白详情模板或导出目录无效。", nameof(template));
        token.ThrowIfCancellationRequested();
        // The second-resolution timestamp plus the first 8 hex digits of a new GUID gives each
        // export its own directory, so the File.Copy calls below, which do not overwrite, meet no
        // existing files.
        var directory = Path.Combine(Path.GetFullPath(outputRoot), $"空白详情-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(directory);
        var longImage = Path.Combine(directory, "空白详情长图.jpg");
        var slicesDirectory = Path.Combine(directory, "详情切片");
        Directory.CreateDirectory(slicesDirectory);
        var slice = Path.Combine(slicesDirectory, "001.jpg");
        var preview = Path.Combine(directory, "预览.jpg");
        File.Copy(template.ImagePath, longImage);
        token.ThrowIfCancellationRequested();
        File.Copy(template.ImagePath, slice);
        File.Copy(template.ImagePath, preview);
        // Cancellation is checked between copies, so a cancelled export can leave a directory
        // holding only some of the three files. No archive is made, so Archive is returned empty.
        token.ThrowIfCancellationRequested();
        return new DetailProductionBlankExport(directory, longImage, slice, preview, string.Empty);
    }
}
