using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// An account's own detail templates on this machine: copies of a bundled layout under another
/// name and brand, imported template packages (*.airsdetail) and packs synced from the cloud
/// template library. Each lives in its own folder under the account scope with a
/// private-template.json beside the layout's files; only the owner's email lists it.
/// </summary>
public static class PrivateDetailTemplateStore
{
    private const string ManifestName = "private-template.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private sealed record Manifest(
        string Id,
        string LayoutId,
        string Name,
        string Brand,
        string OwnerEmail,
        int Revision,
        string InstructionsFile,
        string CoverFile,
        string CloudPackId = "",
        int CloudVersion = 0);

    public static string RootFor(string? accountScope) =>
        Path.Combine(AppPaths.RootDirectory, "detail-production", RequireScope(accountScope), "private-templates");

    /// <summary>
    /// The owner's templates in folder-name order. A folder whose manifest can't be read is skipped.
    /// </summary>
    public static IReadOnlyList<DetailProductionTemplate> List(string? accountScope, string? ownerEmail)
    {
        if (string.IsNullOrWhiteSpace(accountScope) || string.IsNullOrWhiteSpace(ownerEmail)) return [];
        return Read(accountScope)
            .Where(item => string.Equals(item.Manifest.OwnerEmail, ownerEmail.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(item => ToTemplate(item.Directory, item.Manifest))
            .ToArray();
    }

    /// <summary>
    /// Copies the layout files of a loaded template (its instructions and cover folder) into a new
    /// private template with the given name and brand.
    /// </summary>
    public static DetailProductionTemplate Save(string? accountScope, string? ownerEmail, DetailProductionTemplate template, string? name, string? brand)
    {
        ArgumentNullException.ThrowIfNull(template);
        var owner = RequireOwner(ownerEmail);
        var source = Path.GetDirectoryName(template.InstructionsPath);
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            throw new InvalidOperationException("基础模板目录未加载，不能新建私有模板。");
        var id = "private-" + Guid.NewGuid().ToString("N");
        var directory = Path.Combine(RootFor(accountScope), id);
        CopyDirectory(source, directory);
        var manifest = new Manifest(id, template.LayoutId, Title(name, template.Name), (brand ?? "").Trim(), owner, 1,
            Path.GetFileName(template.InstructionsPath), Path.GetFileName(template.CoverImagePath));
        Write(directory, manifest);
        return ToTemplate(directory, manifest);
    }

    /// <summary>
    /// Imports a compiled template package (a ZIP holding the layout's catalog.json with its
    /// instructions and cover) as a new private template.
    /// </summary>
    public static DetailProductionTemplate ImportPackage(string? accountScope, string? ownerEmail, string packagePath)
    {
        var owner = RequireOwner(ownerEmail);
        if (!File.Exists(packagePath)) throw new FileNotFoundException("模板包不存在。", packagePath);
        var id = "private-" + Guid.NewGuid().ToString("N");
        var directory = Path.Combine(RootFor(accountScope), id);
        try
        {
            // ExtractToDirectory refuses entries that would land outside the folder.
            ZipFile.ExtractToDirectory(packagePath, directory);
            var catalog = ReadCatalog(directory);
            var manifest = new Manifest(id, catalog.LayoutId, Title(catalog.Name, Path.GetFileNameWithoutExtension(packagePath)), catalog.Brand, owner, 1,
                catalog.InstructionsFile, catalog.CoverFile);
            Write(directory, manifest);
            return ToTemplate(directory, manifest);
        }
        catch
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            throw;
        }
    }

    public static void Delete(string? accountScope, string? ownerEmail, string templateId)
    {
        var owner = RequireOwner(ownerEmail);
        var found = Read(RequireScope(accountScope)).Where(entry => string.Equals(entry.Manifest.Id, templateId, StringComparison.Ordinal)).ToArray();
        if (found.Length == 0) throw new InvalidOperationException("私有模板不存在或已删除。");
        var item = found[0];
        if (!string.Equals(item.Manifest.OwnerEmail, owner, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("只能删除当前账号的私有模板。");
        Directory.Delete(item.Directory, true);
    }

    /// <summary>The highest local version of a cloud pack; 0 when it is not on this machine.</summary>
    public static int CloudPackVersion(string? accountScope, string packId)
    {
        if (string.IsNullOrWhiteSpace(accountScope)) return 0;
        return Read(accountScope).Where(item => string.Equals(item.Manifest.CloudPackId, packId, StringComparison.Ordinal))
            .Select(item => item.Manifest.CloudVersion).DefaultIfEmpty(0).Max();
    }

    /// <summary>Deletes the local copies of cloud packs the cloud no longer lists; answers how many.</summary>
    public static int RemoveCloudPacksNotIn(string? accountScope, IReadOnlySet<string> packIds)
    {
        if (string.IsNullOrWhiteSpace(accountScope)) return 0;
        var removed = 0;
        foreach (var item in Read(accountScope).Where(item => item.Manifest.CloudPackId.Length > 0 && !packIds.Contains(item.Manifest.CloudPackId)))
        {
            Directory.Delete(item.Directory, true);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Replaces the local copy of a cloud pack with the extracted folder of its new version.
    /// </summary>
    public static void ImportCloudPack(string? accountScope, string ownerEmail, string extractedDirectory, string packId, int version, string layoutId, string name, string brand)
    {
        var owner = RequireOwner(ownerEmail);
        var catalog = ReadCatalog(extractedDirectory);
        if (catalog.LayoutId.Length > 0 && !string.Equals(catalog.LayoutId, layoutId, StringComparison.Ordinal))
            throw new InvalidDataException("云端模板包的布局与模板库登记不一致。");
        var root = RootFor(accountScope);
        var id = "cloud-" + new string(packId.Where(char.IsAsciiLetterOrDigit).ToArray());
        var directory = Path.Combine(root, id);
        var staging = Path.Combine(root, id + ".tmp-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(extractedDirectory, staging);
        Write(staging, new Manifest(id, layoutId, Title(name, catalog.Name), string.IsNullOrWhiteSpace(brand) ? catalog.Brand : brand.Trim(), owner, version,
            catalog.InstructionsFile, catalog.CoverFile, packId, version));
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.Move(staging, directory);
    }

    private static IEnumerable<(string Directory, Manifest Manifest)> Read(string accountScope)
    {
        var root = RootFor(accountScope);
        if (!Directory.Exists(root)) yield break;
        foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
        {
            var path = Path.Combine(directory, ManifestName);
            if (!File.Exists(path)) continue;
            Manifest? manifest = null;
            try { manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), Options); }
            catch (JsonException) { }
            if (manifest is not null) yield return (directory, manifest);
        }
    }

    /// <summary>
    /// A private template keeps every limit of the bundled layout it is built on; its name, brand,
    /// instructions and cover come from its own folder.
    /// </summary>
    private static DetailProductionTemplate ToTemplate(string directory, Manifest manifest)
    {
        var layout = DetailProductionTemplateCatalog.All.FirstOrDefault(item => string.Equals(item.LayoutId, manifest.LayoutId, StringComparison.Ordinal))
            ?? throw new InvalidDataException("私有模板使用了当前客户端不支持的布局 " + manifest.LayoutId + "。");
        return layout with
        {
            Id = manifest.Id,
            Name = manifest.Name,
            Brand = manifest.Brand,
            CoverImagePath = manifest.CoverFile.Length > 0 ? Path.Combine(directory, manifest.CoverFile) : string.Empty,
            InstructionsPath = manifest.InstructionsFile.Length > 0 ? Path.Combine(directory, manifest.InstructionsFile) : string.Empty,
            VisibleToAccounts = [],
            ManifestPath = Path.Combine(directory, ManifestName),
            TemplateDirectory = directory,
            IsPrivate = true,
            OwnerEmail = manifest.OwnerEmail,
            Revision = manifest.Revision,
            CloudPackId = manifest.CloudPackId,
            CloudVersion = manifest.CloudVersion,
        };
    }

    /// <summary>
    /// The package's catalog.json (else its template.json, as the cloud pack sync reads the brand)
    /// names its layout, brand, instructions file and cover. A named file must be a bare name
    /// inside the folder; a template without instructions is refused later by the analysis.
    /// </summary>
    private static (string LayoutId, string Name, string Brand, string InstructionsFile, string CoverFile) ReadCatalog(string directory)
    {
        var path = new[] { "catalog.json", "template.json" }.Select(name => Path.Combine(directory, name)).FirstOrDefault(File.Exists)
            ?? throw new InvalidDataException("模板包缺少 catalog.json / template.json。");
        using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { MaxDepth = 64 });
        var json = document.RootElement;
        if (json.ValueKind != JsonValueKind.Object) throw new InvalidDataException("模板包说明格式无效。");
        string Value(string name) => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        var instructions = Value("instructions_file");
        var cover = Value("cover");
        foreach (var file in new[] { instructions, cover }.Where(file => file.Length > 0))
            if (Path.GetFileName(file) != file || !File.Exists(Path.Combine(directory, file)))
                throw new InvalidDataException("模板包的说明文件或封面缺失：" + file);
        return (Value("layout_id"), Value("name"), Value("brand"), instructions, cover);
    }

    private static void Write(string directory, Manifest manifest)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, ManifestName), JsonSerializer.Serialize(manifest, Options), new UTF8Encoding(false));
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    private static string Title(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private static string RequireScope(string? accountScope) =>
        string.IsNullOrWhiteSpace(accountScope) || accountScope.Any(ch => !char.IsAsciiLetterOrDigit(ch))
            ? throw new InvalidOperationException("请先登录账号，再管理私有模板。")
            : accountScope;

    private static string RequireOwner(string? ownerEmail) =>
        string.IsNullOrWhiteSpace(ownerEmail) ? throw new InvalidOperationException("请先登录账号，再管理私有模板。") : ownerEmail.Trim();
}
