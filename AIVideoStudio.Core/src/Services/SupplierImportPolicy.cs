/*
 * Decides where each scanned supplier file goes: cloud upload, kept locally, manual review, or
 * skipped. Destination makes that choice, and IsCloud, IsAnalyzable, Label and Summarize all build
 * on its result. ApplyHints sets an image's Kind and Description from its path and file name.
 * Destination reads Kind, so its result depends on whether hints were applied first. HasOutputHint
 * is used by both to spot generated or design outputs that must stay local. SupplierImportProgress
 * carries per-style counters for progress reporting.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>供应商文件导入的纯规则：扫描、分类、上传清单与进度模型。</summary>
public static class SupplierImportPolicy
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
    private static readonly HashSet<string> OutputExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".mov", ".webm", ".m4v", ".zip", ".psd", ".psb" };
    private static readonly HashSet<string> LocalFolders = new(StringComparer.OrdinalIgnoreCase)
    { "主图", "详情页", "拍照任务", "视频任务", "模特图", "模特", "generated", "outputs", "output", "renders" };
    private static readonly HashSet<string> SourceKinds = new(StringComparer.Ordinal)
    {
        "PRODUCT_SOURCE", "COLOR_COLLECTION", "DETAIL", "DETAIL_COLLECTION",
        "SIZE_CHART", "COMPOSITION_LABEL", "WORN", "LOOK_BOARD"
    };
    private static readonly HashSet<string> OutputKinds = new(StringComparer.Ordinal)
    { "MAIN_IMAGE", "DETAIL_PAGE", "PHOTO_RESULT", "VIDEO_RESULT", "MODEL_PHOTO", "VIDEO", "LOCAL_OUTPUT" };

    public sealed record Summary(int CloudCount, int LocalCount, int ReviewCount, int SkipCount);

    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));
    public static bool IsSupported(string path) => IsImage(path) || OutputExtensions.Contains(Path.GetExtension(path));

    public static bool HasOutputHint(string path, string? importRoot = null)
    {
        var relative = path;
        if (!string.IsNullOrWhiteSpace(importRoot))
        {
            // If the root and path cannot be related, the exception is swallowed and the full path
            // is checked, so folders above the root can also match.
            try { relative = Path.GetRelativePath(importRoot, path); }
            catch (ArgumentException) { }
        }
        // Backslashes are normalised so Windows paths split too. Each segment must equal a folder
        // name exactly, ignoring case: "a/output/x.jpg" matches, but "output_old/x.jpg" does not.
        if (relative.Replace('\\', '/').Split('/').Any(LocalFolders.Contains)) return true;
        var name = Path.GetFileNameWithoutExtension(path);
        return new[] { "生成结果", "生成图", "拍照任务", "视频任务", "模特图", "详情页", "主图_", "主图-",
                       "generated_", "generated-", "output_", "render_", "detail_page", "main_image" }
            .Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>单张图片的出站目标。只有 AUTO 遵循语义规则；显式本地/云端保持产品决策。</summary>
    public static string Destination(SupplierImportImage image)
    {
        // The checks run in order and the first hit wins. An error or FOREIGN kind skips the file
        // before any disposition is considered.
        if (image.Error.Length > 0 || image.Kind == "FOREIGN") return "SKIP";
        // Non-image files and output kinds stay local even when the disposition is CLOUD. An empty
        // path passes this check.
        if ((!IsImage(image.Path) && image.Path.Length > 0) || OutputKinds.Contains(image.Kind)) return "LOCAL";
        if (image.StorageDisposition == "LOCAL") return "LOCAL";
        if (image.StorageDisposition is not ("AUTO" or "CLOUD")) return "REVIEW";
        // Only AUTO reaches the hint test. For example, AUTO "shots/detail_01.jpg" of kind DETAIL
        // has no marker and becomes CLOUD, while "renders/a.jpg" stays LOCAL.
        if (image.StorageDisposition != "CLOUD" && HasOutputHint(image.Path, image.ScanRoot)) return "LOCAL";
        if (Path.GetExtension(image.Path).Equals(".bmp", StringComparison.OrdinalIgnoreCase)) return "REVIEW";
        return SourceKinds.Contains(image.Kind) ? "CLOUD" : "REVIEW";
    }

    public static bool IsCloud(SupplierImportImage image) => Destination(image) == "CLOUD";
    /// <summary>
    /// LOOK_BOARD images are never analysable, even when they go to the cloud, and non-image files
    /// are excluded too.
    /// </summary>
    public static bool IsAnalyzable(SupplierImportImage image) => image.Kind != "LOOK_BOARD" &&
        Destination(image) is "CLOUD" or "REVIEW" && IsImage(image.Path);

    /// <summary>产品可读的去向标签；不暴露 R2 或 Storage 字样。</summary>
    public static string Label(SupplierImportImage image) => Destination(image) switch
    {
        "CLOUD" => image.Kind == "LOOK_BOARD" ? "云端搭配图" : "云端商品资料",
        "LOCAL" => "仅保留本地",
        "SKIP" => image.Error.Length > 0 ? "文件不可读取" : "无关文件，不上传",
        _ => "待人工核对"
    };

    public static string FormatSummary(Summary summary) =>
        $"上传清单 {summary.CloudCount} 张 · 本地保留 {summary.LocalCount} 张 · 待人工核对 {summary.ReviewCount} 张 · 跳过 {summary.SkipCount} 张";

    public static Summary Summarize(IEnumerable<SupplierImportStyle> styles)
    {
        var rows = styles.SelectMany(s => s.Images.Select(i => (Style: s, Image: i, Target: Destination(i)))).ToArray();
        // Only the cloud count respects the style and image selection. Unselected files still
        // count toward local, review and skip.
        return new(rows.Count(r => r.Style.Selected && r.Image.Selected && r.Target == "CLOUD"),
                   rows.Count(r => r.Target == "LOCAL"), rows.Count(r => r.Target == "REVIEW"), rows.Count(r => r.Target == "SKIP"));
    }

    internal static void ApplyHints(SupplierImportImage image, string? importRoot = null)
    {
        // Both early returns leave Kind unchanged, so hinted and BMP files keep whatever kind they
        // already had.
        if (image.StorageDisposition != "CLOUD" && HasOutputHint(image.Path, importRoot))
        { image.Description = "本地生成结果或设计文件；不上传、不识别"; return; }
        // BMP 保持可预览，但不作为云端输入。
        if (Path.GetExtension(image.Path).Equals(".bmp", StringComparison.OrdinalIgnoreCase))
        { image.Description = "BMP 原图可预览；云端仅接受 JPEG、PNG、WebP，请另存为支持格式后重新导入。"; return; }
        var name = Path.GetFileNameWithoutExtension(image.Path);
        // Tests run top-down, so a name with both a size-chart and a detail marker becomes
        // SIZE_CHART. OTHER is not a source kind, so Destination sends it to REVIEW.
        image.Kind = name.Contains("尺码") || name.Contains("size_chart", StringComparison.OrdinalIgnoreCase) ? "SIZE_CHART"
            : name.Contains("成分") || name.Contains("水洗标") ? "COMPOSITION_LABEL"
            : name.Contains("搭配图") || name.Contains("look_board", StringComparison.OrdinalIgnoreCase) ? "LOOK_BOARD"
            : name.Contains("细节") || name.Contains("detail", StringComparison.OrdinalIgnoreCase) ? "DETAIL"
            : "OTHER";
        if (image.Kind != "OTHER") image.Description = "文件名提示，待人工确认";
    }
}

/// <summary>
/// Current and Total count files within the style at StyleIndex of StyleCount.
/// </summary>
public sealed record SupplierImportProgress(
    SupplierImportProgressPhase Phase,
    string StyleNo,
    int StyleIndex,
    int StyleCount,
    int Current,
    int Total,
    string CurrentFile,
    string Message,
    bool Completed = false);
