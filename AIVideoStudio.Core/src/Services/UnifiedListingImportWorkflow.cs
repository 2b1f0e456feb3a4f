/*
 * Builds a product listing package on disk: a folder named from supplier and style under the
 * destination root, with images copied into one subfolder per role and a JSON data file beside
 * them. ExportAsync first clears the role folders left by an earlier export of the same package,
 * then copies images in role and order sequence, numbering them per role, then checks the product
 * for absent fields and writes the JSON. SafeName and SafeFolder turn free text into file-system
 * names for folders and image files. The result gives the package paths, how many images were
 * copied and a list of what is missing.
 */
using System.Text.Json;
using System.Globalization;
using System.Text;

namespace AIVideoStudio.Core.Services;

public sealed record UnifiedListingImageSource(string SourcePath, string Role, string? Color = null, int Order = 0);
public sealed record UnifiedListingProduct(string Supplier, string Style, string Code, string Title, string Notes, IReadOnlyList<UnifiedListingSku> Skus, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> SizeChart, IReadOnlyDictionary<string, string>? Categories = null, int? Days = null);
public sealed record UnifiedListingPackageResult(string Root, string Folder, string JsonPath, int ImageCount, IReadOnlyList<string> Missing);

public static class UnifiedListingRoles
{
    /// <summary>
    /// Folder maps each role key to its subfolder, and any unknown role falls to the
    /// original-images folder; ManagedFolders holds exactly the names Folder can return.
    /// </summary>
    public const string Main11 = "main_1_1", Main34 = "main_3_4", Detail = "detail", Color = "color", Hangtag = "hangtag", SizeChart = "size_chart", White = "white", Transparent = "transparent", Original = "original";
    public static IReadOnlyList<string> ManagedFolders { get; } = ["主图_1比1", "主图_3比4", "详情图", "颜色图", "吊牌", "尺码", "白底", "透明", "原图"];
    public static string Folder(string role) => role switch { Main11 => "主图_1比1", Main34 => "主图_3比4", Detail => "详情图", Color => "颜色图", Hangtag => "吊牌", SizeChart => "尺码", White => "白底", Transparent => "透明", _ => "原图" };
}
public static class UnifiedListingPackageExporter
{
    public static async Task<UnifiedListingPackageResult> ExportAsync(string destinationRoot, UnifiedListingProduct product, IReadOnlyList<UnifiedListingImageSource> images, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (string.IsNullOrWhiteSpace(destinationRoot)) throw new ArgumentException("上架包输出目录不能为空。", nameof(destinationRoot));
        var root = Path.GetFullPath(destinationRoot);
        var folder = SafeFolder(product.Supplier, product.Style);
        var packageRoot = Path.Combine(root, folder);
        Directory.CreateDirectory(packageRoot);
        // Deleting every managed role folder recursively keeps stale images from an earlier export
        // out of the package; other files in the package root stay, and the JSON is overwritten
        // later.
        foreach (var role in UnifiedListingRoles.ManagedFolders) { var managed = Path.Combine(packageRoot, role); if (Directory.Exists(managed)) { token.ThrowIfCancellationRequested(); Directory.Delete(managed, true); } }
        var missing = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var usedColors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var imageCount = 0;
        // Sorting by role and then Order fixes the per-role numbering; items with equal Order keep
        // their input order because OrderBy is stable.
        foreach (var item in images.OrderBy(item => item.Role, StringComparer.Ordinal).ThenBy(item => item.Order))
        {
            token.ThrowIfCancellationRequested();
            // An absent source is recorded with its path and skipped before the counter moves, so
            // it uses up no number.
            if (string.IsNullOrWhiteSpace(item.SourcePath) || !File.Exists(item.SourcePath)) { missing.Add("图片缺失：" + item.SourcePath); continue; }
            var roleFolder = UnifiedListingRoles.Folder(item.Role);
            var folderPath = Path.Combine(packageRoot, roleFolder);
            Directory.CreateDirectory(folderPath);
            // The counter is kept per role, so the third copied detail image "a.png" becomes
            // "003-a.png".
            counts.TryGetValue(item.Role, out var count); count++; counts[item.Role] = count;
            var extension = Path.GetExtension(item.SourcePath);
            if (string.IsNullOrWhiteSpace(extension)) extension = ".jpg";
            string name;
            if (item.Role == UnifiedListingRoles.Color && !string.IsNullOrWhiteSpace(item.Color))
            {
                // A colour image is named after its cleaned colour; a repeat of that name,
                // compared case-insensitively, gets the role count added, so a second "Red" copied
                // as the fourth colour image becomes "Red-004".
                name = SafeName(item.Color); if (!usedColors.Add(name)) name += "-" + count.ToString("000", CultureInfo.InvariantCulture);
            }
            else
            {
                var stem = SafeName(Path.GetFileNameWithoutExtension(item.SourcePath));
                name = $"{count:000}-{stem}";
            }
            var target = Path.Combine(folderPath, name + extension);
            File.Copy(item.SourcePath, target, true);
            imageCount++;
        }
        // These checks name required product fields that are empty, alongside any absent images.
        if (product.Skus.Count == 0) missing.Add("销售SKU");
        if (product.SizeChart.Count == 0) missing.Add("实测尺码");
        if (string.IsNullOrWhiteSpace(product.Title)) missing.Add("商品标题");
        if (string.IsNullOrWhiteSpace(product.Code)) missing.Add("商家编码");
        if (imageCount == 0) missing.Add("图片");
        // Price and stock are flagged only when no SKU has a usable value; one priced SKU is
        // enough.
        if (product.Skus.Count > 0 && product.Skus.All(sku => sku.Price is null or <= 0)) missing.Add("售价");
        if (product.Skus.Count > 0 && product.Skus.All(sku => sku.Stock is null)) missing.Add("库存");
        // Null text fields become empty strings, each size-chart row is wrapped in a
        // "measurements" object, and absent categories become an empty object.
        var data = new Dictionary<string, object?>(StringComparer.Ordinal) { ["supplier"] = product.Supplier ?? "", ["style"] = product.Style ?? "", ["code"] = product.Code ?? "", ["title"] = product.Title ?? "", ["notes"] = product.Notes ?? "", ["skus"] = product.Skus.Select(sku => new Dictionary<string, object?>{["color"]=sku.Color??"",["size"]=sku.Size??"",["code"]=sku.Code??"",["price"]=sku.Price,["stock"]=sku.Stock}).ToArray(), ["size_chart"] = product.SizeChart.ToDictionary(pair => pair.Key, pair => (object?)new Dictionary<string, object?>{["measurements"]=pair.Value.ToDictionary(item=>item.Key, item=>(object?)item.Value)}, StringComparer.Ordinal), ["categories"] = product.Categories??new Dictionary<string,string>(StringComparer.Ordinal) };
        // The days key is written only when a value is set.
        if (product.Days is not null) data["days"] = product.Days;
        var json = Path.Combine(packageRoot, "商品资料.json");
        await using var stream = new FileStream(json, FileMode.Create, FileAccess.Write, FileShare.None);
        // The relaxed encoder leaves non-ASCII text such as Chinese unescaped in the JSON.
        await JsonSerializer.SerializeAsync(stream, data, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }, token);
        return new UnifiedListingPackageResult(packageRoot, folder, json, imageCount, missing);
    }
    /// <summary>
    /// With a blank style the body becomes "商品", so supplier "S" and an empty style give "S-商品"; a
    /// blank supplier leaves just the body.
    /// </summary>
    public static string SafeFolder(string supplier, string style) { var body = SafeName(style); if (string.IsNullOrWhiteSpace(body)) body = "商品"; var prefix = SafeName(supplier); return string.IsNullOrWhiteSpace(prefix) ? body : prefix + "-" + body; }
    /// <summary>
    /// Invalid file-name and control characters become '_', then spaces and dots are trimmed at
    /// both ends and the result is cut to 80 characters: " x/y. " gives "x_y".
    /// </summary>
    public static string SafeName(string value) { if (string.IsNullOrWhiteSpace(value)) return ""; var invalid = Path.GetInvalidFileNameChars().ToHashSet(); var result = new StringBuilder(value.Length); foreach (var ch in value.Trim()) result.Append(invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch); var clean = result.ToString().Trim(' ', '.'); return clean.Length > 80 ? clean[..80] : clean; }
}
