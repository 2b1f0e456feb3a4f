/*
 * Filters a supplier import plan down to images that are both selected and analyzable, then turns
 * one style's images into per-color variants, each with a front and an optional back.
 * SelectedImages is the shared filter behind every other method, so a style only counts as
 * selected when at least one of its images passes it. ColorVariants validates before it builds
 * anything and throws InvalidOperationException on the first broken rule.
 */
using AIVideoStudio.Core.Models;
using System.IO;

namespace AIVideoStudio.Core.Services;

public static class BlankImportWorkflow
{
    public static IReadOnlyList<SupplierImportStyle> SelectedStyles(SupplierImportPlan plan) =>
        plan.Styles.Where(style => style.Selected && SelectedImages(style).Count > 0).ToArray();

    public static IReadOnlyList<SupplierImportImage> SelectedImages(SupplierImportStyle style) =>
        style.Images.Where(image => image.Selected && SupplierImportPolicy.IsAnalyzable(image)).ToArray();

    /// <summary>
    /// Tries a FRONT view first, then the first PRODUCT_SOURCE image, then any selected image; each
    /// step reruns the filter.
    /// </summary>
    public static SupplierImportImage? Front(SupplierImportStyle style) =>
        SelectedImages(style).FirstOrDefault(image => image.View == "FRONT")
        ?? SelectedImages(style).FirstOrDefault(image => image.Kind == "PRODUCT_SOURCE")
        ?? SelectedImages(style).FirstOrDefault();

    public static SupplierImportImage? Back(SupplierImportStyle style) =>
        SelectedImages(style).FirstOrDefault(image => image.View == "BACK");

    /// <summary>
    /// Splits on ASCII and full-width separators and drops case-insensitive duplicates, keeping the
    /// first spelling, so "Red / blue, RED" gives ["Red", "blue"]; null, blank or separator-only
    /// input gives the single fallback entry.
    /// </summary>
    public static IReadOnlyList<string> Colors(string? raw)
    {
        var value = raw?.Trim() ?? "";
        if (value.Length == 0) return ["默认"];
        var colors = value.Split(new[] { "/", "、", ",", "，", ";", "；", "|" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return colors.Length > 0 ? colors : ["默认"];
    }

    public static IReadOnlyList<BlankImportColorVariant> ColorVariants(SupplierImportStyle style)
    {
        var selectedImages = SelectedImages(style);
        var colorCollections = selectedImages.Where(image => image.Kind == "COLOR_COLLECTION").ToArray();
        // Product sources and FRONT/BACK views count as single-color images, but collection kinds
        // are excluded even when their view is FRONT.
        var singleColorImages = selectedImages
            .Where(image => image.Kind is not ("COLOR_COLLECTION" or "DETAIL_COLLECTION")
                && (image.Kind == "PRODUCT_SOURCE" || image.View is "FRONT" or "BACK"))
            .ToArray();
        if (singleColorImages.Length == 0)
            throw new InvalidOperationException($"款式 {style.StyleNo} 未选择可保存的正面图。");

        foreach (var image in singleColorImages)
        {
            // Requiring exactly one color means the grouping below puts each image into exactly
            // one group.
            if (string.IsNullOrWhiteSpace(image.Color) || Colors(image.Color).Count != 1)
                throw new InvalidOperationException($"款式 {style.StyleNo} 的 {Path.GetFileName(image.Path)} 必须填写这张原图唯一的颜色；颜色合集不能作为单色底图，请分别选择各颜色的原始图片。");
            // A PRODUCT_SOURCE image also needs an explicit FRONT or BACK view, because variants
            // are assembled by view.
            if (image.View is not ("FRONT" or "BACK"))
                throw new InvalidOperationException($"款式 {style.StyleNo} 的 {Path.GetFileName(image.Path)} 请明确指定正面或背面。");
        }

        var groups = singleColorImages
            .SelectMany(image => Colors(image.Color).Select(color => (image, color)))
            .GroupBy(item => item.color, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The limit of 16 counts distinct colors compared case-insensitively.
        if (groups.Length > 16)
            throw new InvalidOperationException($"款式 {style.StyleNo} 超过 16 个颜色，请分批导入。");

        // Collection images never become variants; each color they list must already have its own
        // group, and a blank color field lists nothing.
        foreach (var collection in colorCollections)
        {
            IReadOnlyList<string> collectionColors = string.IsNullOrWhiteSpace(collection.Color) ? Array.Empty<string>() : Colors(collection.Color);
            foreach (var color in collectionColors)
            {
                if (!groups.Any(group => string.Equals(group.Key, color, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"款式 {style.StyleNo} 的颜色“{color}”只有合集信息，缺少该颜色独立的原始正面图，请补齐后保存。");
            }
        }

        var variants = new List<BlankImportColorVariant>(groups.Length);
        foreach (var group in groups)
        {
            var normalizedColor = NormalizeColor(group.Key);
            if (normalizedColor.Length > 30)
                throw new InvalidOperationException($"颜色“{normalizedColor}”超过 30 个字符。");

            var images = group.Select(item => item.image).ToArray();
            // Only the first FRONT and first BACK in each group are used; back stays null when
            // absent.
            var front = images.FirstOrDefault(image => image.View == "FRONT");
            if (front is null)
                throw new InvalidOperationException($"颜色“{normalizedColor}”缺少正面图，请在资料核对中指定正面图。");
            var back = images.FirstOrDefault(image => image.View == "BACK");
            variants.Add(new BlankImportColorVariant(normalizedColor, front, back));
        }
        return variants;
    }

    private static string NormalizeColor(string? color) => string.IsNullOrWhiteSpace(color) ? "默认" : color.Trim();
}
