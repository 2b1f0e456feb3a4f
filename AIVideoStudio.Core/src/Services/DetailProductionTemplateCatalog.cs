/*
 * Defines two built-in detail and main-image layout templates as fixed records, and checks an
 * administrator-packaged directory against one of them before it is used. A caller picks a
 * template by id through Find or the static properties. LoadBundledYep or LoadBundledHu then reads
 * catalog.json from a directory, requires its keys and limits to match the built-in record
 * exactly, and resolves cover and instructions files that must sit directly in that directory. A
 * successful load returns a copy of the built-in record with those absolute paths filled in, and
 * any mismatch throws. Visibility and analysis checks work on the records alone and never read the
 * disk.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// A bundled detail/main-image layout. The bundle is a validated data catalog.
/// </summary>
public sealed record DetailProductionTemplate(
    string Id,
    string LayoutId,
    string Name,
    string Brand,
    string CoverImagePath,
    int Width,
    int MaxColors,
    int MaxSizeRows,
    int MaxMeasurements,
    bool SupportsMainImages,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> RequiredImageSlots)
{
    /// <summary>
    /// Empty on both static records; only LoadBundled sets it, to the resolved absolute
    /// instructions file.
    /// </summary>
    public string InstructionsPath { get; init; } = string.Empty;
    public string InstructionsMarker { get; init; } = "# YEP 套板专属说明";
    public IReadOnlyList<string> VisibleToAccounts { get; init; } = [];
    public string ManifestPath { get; init; } = string.Empty;
    public string TemplateDirectory { get; init; } = string.Empty;
    public bool IsPrivate { get; init; }
    public string OwnerEmail { get; init; } = string.Empty;
    public int Revision { get; init; }
    public string CloudPackId { get; init; } = string.Empty;
    public int CloudVersion { get; init; }
    public DetailProductionTemplateAvailability Availability { get; init; } = DetailProductionTemplateAvailability.Available;

    /// <summary>
    /// An empty VisibleToAccounts list makes the template visible to every account; otherwise the
    /// account itself or its parent account must be listed. With Hu's list, a sub-account whose own
    /// email is absent still passes when its parent's email is listed.
    /// </summary>
    public bool IsVisibleTo(string email, string? parentAccountEmail = null)
        => VisibleToAccounts.Count == 0
           || Matches(email) || Matches(parentAccountEmail);

    /// <summary>
    /// Null or blank candidates never match; both sides are trimmed and compared ignoring case, so
    /// a padded, upper-case spelling of a listed address still matches.
    /// </summary>
    private bool Matches(string? candidate)
        => !string.IsNullOrWhiteSpace(candidate) && VisibleToAccounts.Any(account =>
            string.Equals(account.Trim(), candidate.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ordinal lookup, so only the exact lower-case key counts.
    /// </summary>
    public bool RequiresSellingPoints => RequiredFields.Contains("selling_points", StringComparer.Ordinal);
}

/// <summary>
/// Records default to Available, and neither built-in record overrides it.
/// </summary>
public enum DetailProductionTemplateAvailability
{
    Available,
    ComingSoon
}

public static class DetailProductionTemplateCatalog
{
    public const string YepTemplateId = "yep-original-v1";
    public const string HuTemplateId = "hu-original-v1";
    public const string SourceArchiveSha256 = "012d7c393f70826223767792cc82ec68afd4dc8bb2dc0ad1f1959d09a60d75d6";
    public const string HuSourceArchiveSha256 = "7b3e8bfdaba5494e9c99bd605b75ade91249c282ac561309a377fc8571da2682";

    /// <summary>
    /// This cover points into the application's own Assets folder; LoadBundled swaps it for the
    /// cover found in the admin directory.
    /// </summary>
    public static DetailProductionTemplate Yep { get; } = new(
        YepTemplateId,
        YepTemplateId,
        "YEP 详情与主图模板",
        "YEP",
        bundled("DetailProductionTemplates", YepTemplateId, "preview-3.jpg"),
        1580,
        2,
        6,
        8,
        true,
        ["product_name", "size_table", "selling_points"],
        ["hero", "model", "detail"]);

    public static DetailProductionTemplate Hu { get; } = new(
        HuTemplateId,
        HuTemplateId,
        "THE 37TH STORY 详情模板",
        "THE 37TH STORY",
        bundled("DetailProductionTemplates", HuTemplateId, "preview-1.jpg"),
        1200,
        20,
        6,
        8,
        false,
        ["product_name", "size_table"],
        ["hero", "detail"])
    {
        InstructionsMarker = "# THE 37TH STORY 套板专属说明",
        VisibleToAccounts = ["owner@shop.example", "admin@studio.example"]
    };

    public static IReadOnlyList<DetailProductionTemplate> All { get; } = [Yep, Hu];

    /// <summary>
    /// Identifying the product data uses no layout template: a run with it always analyses the
    /// folder again and stops before generation.
    /// </summary>
    public static DetailProductionTemplate? Analyzer => null;

    /// <summary>
    /// True only for the two built-in ids with exact case; null gives false.
    /// </summary>
    public static bool IsAnalysisTemplate(string? templateId)
        => string.Equals(templateId, YepTemplateId, StringComparison.Ordinal)
           || string.Equals(templateId, HuTemplateId, StringComparison.Ordinal);

    /// <summary>Private packs also use the analysis path.</summary>
    public static bool IsAnalysisTemplate(DetailProductionTemplate template)
        => template.IsPrivate || IsAnalysisTemplate(template.Id);

    /// <summary>
    /// Returns the static records, not loaded copies, so their paths point at bundled assets and
    /// InstructionsPath is empty.
    /// </summary>
    public static DetailProductionTemplate? Find(string? templateId)
        => string.Equals(templateId, YepTemplateId, StringComparison.Ordinal) ? Yep
           : string.Equals(templateId, HuTemplateId, StringComparison.Ordinal) ? Hu
           : null;

    /// <summary>Load only from an administrator-packaged directory and fail closed on any mismatch.</summary>
    public static DetailProductionTemplate LoadBundledYep(string directory)
        => LoadBundled(directory, Yep, SourceArchiveSha256);

    public static DetailProductionTemplate LoadBundledHu(string directory)
        => LoadBundled(directory, Hu, HuSourceArchiveSha256);

    private static DetailProductionTemplate LoadBundled(
        string directory, DetailProductionTemplate template, string sourceSha256)
    {
        // Normalised absolute root without a trailing separator, so the prefix checks below can
        // append exactly one separator.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string catalog = Path.Combine(root, "catalog.json");
        // A directory without its catalog reads as JSON null, so it fails with the message below.
        using JsonDocument doc = JsonDocument.Parse(
            File.Exists(catalog) ? File.ReadAllText(catalog) : "null",
            new JsonDocumentOptions { MaxDepth = 12 });
        JsonElement json = doc.RootElement;
        // The catalog must hold exactly these keys: one extra or missing key fails the SetEquals
        // test below.
        var fields = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema_version", "template_id", "layout_id", "name", "brand", "width",
            "max_colors", "max_size_rows", "max_measurements", "supports_main_images",
            "cover", "instructions_file", "required_fields", "required_image_slots",
            "source_archive_sha256", "source_designs"
        };
        // Checks short-circuit in order, so once the key set matches, every GetProperty call finds
        // its property. A value of the wrong JSON kind makes the typed getter throw its own
        // exception rather than InvalidDataException. Name and brand must be present, but their
        // values are never compared.
        if (json.ValueKind != JsonValueKind.Object
            || !json.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal).SetEquals(fields)
            || json.GetProperty("schema_version").GetInt32() != 2
            || json.GetProperty("template_id").GetString() != template.Id
            || json.GetProperty("layout_id").GetString() != template.LayoutId
            || json.GetProperty("width").GetInt32() != template.Width
            || json.GetProperty("max_colors").GetInt32() != template.MaxColors
            || json.GetProperty("max_size_rows").GetInt32() != template.MaxSizeRows
            || json.GetProperty("max_measurements").GetInt32() != template.MaxMeasurements
            || json.GetProperty("supports_main_images").GetBoolean() != template.SupportsMainImages
            || !string.Equals(json.GetProperty("source_archive_sha256").GetString(), sourceSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(template.Name + "管理员模板目录缺失、结构不受支持或来源校验不匹配。");
        }
        // Order in the catalog is free, since only set equality with the built-in lists is tested;
        // duplicates are already rejected inside ReadNames.
        string[] requiredFields = ReadNames("required_fields");
        string[] requiredImageSlots = ReadNames("required_image_slots");
        if (!requiredFields.ToHashSet(StringComparer.Ordinal).SetEquals(template.RequiredFields)
            || !requiredImageSlots.ToHashSet(StringComparer.Ordinal).SetEquals(template.RequiredImageSlots))
        {
            throw new InvalidDataException(template.Name + "管理员模板必需字段/图片槽位与本地受控排版器不兼容。");
        }

        // The cover must be a bare file name: "img/cover.jpg" fails because GetFileName returns
        // only "cover.jpg".
        string? coverRaw = json.GetProperty("cover").GetString();
        if (string.IsNullOrWhiteSpace(coverRaw) || Path.GetFileName(coverRaw) != coverRaw)
            throw new InvalidDataException(template.Name + "模板封面路径无效。");
        string cover = Path.GetFullPath(Path.Combine(root, coverRaw));
        // Appending the separator before the case-insensitive prefix test stops a sibling such as
        // "root-old" from passing as inside root.
        if (!cover.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(cover))
            throw new FileNotFoundException(template.Name + "模板封面图片缺失。", cover);

        string? instructionsRaw = json.GetProperty("instructions_file").GetString();
        // Rejects rooted paths, "." and "..", anything with a directory part, and any colon, which
        // on Windows can name a drive or an alternate data stream.
        if (string.IsNullOrWhiteSpace(instructionsRaw) || Path.IsPathRooted(instructionsRaw)
            || instructionsRaw == "." || instructionsRaw == ".."
            || Path.GetFileName(instructionsRaw) != instructionsRaw
            || instructionsRaw.Contains(':'))
        {
            throw new InvalidDataException(template.Name + "模板专属说明路径无效，只允许模板目录内的单一文件名。");
        }
        // The prefix test repeats the containment rule on the normalised full path, as for the
        // cover.
        string instructions = Path.GetFullPath(Path.Combine(root, instructionsRaw));
        if (!instructions.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(template.Name + "模板专属说明路径越界。");
        }
        if (!File.Exists(instructions))
        {
            throw new FileNotFoundException(template.Name + "模板专属说明文件缺失，已阻止模型请求。", instructions);
        }
        // Runs after the existence check because GetAttributes throws for a missing file; only the
        // file itself is tested, not the directories above it.
        if ((File.GetAttributes(instructions) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(template.Name + "模板专属说明不能是目录链接或重解析文件。");
        }

        // The with-copy keeps every other value from the built-in record, so visibility, ids and
        // limits come from code, never from the catalog.
        return template with { CoverImagePath = cover, InstructionsPath = instructions };

        // Local helper that reads the captured json and template; each list must be an array of 1
        // to 8 entries.
        string[] ReadNames(string name)
        {
            JsonElement element = json.GetProperty(name);
            if (element.ValueKind != JsonValueKind.Array
                || element.GetArrayLength() is < 1 or > 8)
            {
                throw new InvalidDataException(template.Name + "模板 " + name + " 清单无效。");
            }
            // A JSON null item becomes an empty string and is rejected below; a number or object
            // item makes GetString throw.
            string[] names = element.EnumerateArray()
                .Select(item => item.GetString() ?? string.Empty)
                .ToArray();
            if (names.Any(string.IsNullOrWhiteSpace)
                || names.Distinct(StringComparer.Ordinal).Count() != names.Length)
                throw new InvalidDataException(template.Name + "模板 " + name + " 清单有空值或重复项。");
            return names;
        }
    }

    /// <summary>
    /// Resolves to AppContext.BaseDirectory/Assets/root/id/file; the file's existence is not
    /// checked here.
    /// </summary>
    private static string bundled(string root, string id, string file)
        => Path.Combine(AppContext.BaseDirectory, "Assets", root, id, file);
}
