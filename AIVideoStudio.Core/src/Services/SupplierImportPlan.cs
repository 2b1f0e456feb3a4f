/*
 * Builds and maintains a supplier import plan, in which each style holds the image files that will
 * become one product. ScanLight walks a folder tree or a metadata export to find styles and list
 * their files without reading content; Scan, ScanSingle and FromFiles also hash and measure each
 * file, while the light variants leave that to EnsureContentLoaded. After a scan, CanResume
 * matches a fresh plan against a cached one, and MoveImages and SplitStyle regroup styles that
 * have no import history. PrepareForImport normalises a loaded plan before an import runs.
 * ReviewError, AnalysisImage and Verify check each image before it is sent anywhere, and Verify
 * re-hashes the file to catch changes made since the scan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public sealed class SupplierImportPlan
{
	/// <summary>
	/// Shared by discovery and file listing: recursive, and skips hidden, system and reparse-point
	/// entries, so linked folders are not followed.
	/// </summary>
	private static readonly EnumerationOptions ScanOptions = new()
	{
		RecurseSubdirectories = true,
		AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
	};
	/// <summary>
	/// Written into FormatVersion by every scan and regroup; CanResume uses the grouping-agnostic
	/// comparison only when both plans carry this value.
	/// </summary>
	public const int Version = 2;
	public int FormatVersion { get; set; }
	/// <summary>
	/// Also caps the number of styles per scan in ScanLight, not only images per style.
	/// </summary>
	public const int MaxImagesPerStyle = 1000;
	public string Root { get; set; } = "";
	public string Supplier { get; set; } = "";
	public string Prefix { get; set; } = "";
	public string AccountScope { get; set; } = "";
	public string GroupId { get; set; } = "";
	public bool GroupingEdited { get; set; }
	public bool IsSingleProduct { get; set; }
	public List<SupplierImportStyle> Styles { get; set; } = new();

	/// <summary>
	/// Mutates and returns the same plan, collapsing every style's images into one EXISTING style
	/// named after the product. A lone existing style object is reused and keeps its other fields.
	/// Three styles of 400, 400 and 300 images total 1100, which throws before anything changes.
	/// </summary>
	public static SupplierImportPlan BindToProduct(SupplierImportPlan plan, string productId, string productName, string groupId)
	{
		if (!Guid.TryParse(productId, out _) || string.IsNullOrWhiteSpace(groupId))
			throw new InvalidOperationException("关联商品或分组无效，请刷新商品后重试。");
		var images = plan.Styles.SelectMany(s => s.Images).ToList();
		if (images.Count > MaxImagesPerStyle) throw new SupplierImportLimitException($"单个商品最多补充 {MaxImagesPerStyle} 张图片，请分目录补充。");
		var style = plan.Styles.Count == 1 ? plan.Styles[0] : new SupplierImportStyle();
		style.StyleNo = productName;
		style.ProductId = productId;
		style.ImportMode = "EXISTING";
		style.Images = images;
		plan.Styles = [style];
		plan.IsSingleProduct = true;
		plan.GroupId = groupId;
		plan.Prefix = "";
		return plan;
	}
	/// <summary>
	/// Both sides are sorted by path, ignoring case, before the pairwise comparison, so input order
	/// is irrelevant but the counts must match.
	/// </summary>
	private static bool SameFiles(IEnumerable<SupplierImportImage> current, IEnumerable<SupplierImportImage> cached)
		=> current.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).Select(i => (i.Path, i.Bytes, i.Sha256)).SequenceEqual(cached.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).Select(i => (i.Path, i.Bytes, i.Sha256)), new ImportFileComparer());
	/// <summary>
	/// A cached plan whose grouping was edited is matched on its flattened file set, since styles
	/// may no longer line up. Otherwise styles must match one-for-one in order, with case-sensitive
	/// StyleNo and identical files.
	/// </summary>
	public bool CanResume(SupplierImportPlan cached)
	{
		if (IsSingleProduct != cached.IsSingleProduct) return false;
		if (cached.FormatVersion == Version && FormatVersion == Version && cached.GroupingEdited) return SameFiles(Styles.SelectMany(s => s.Images), cached.Styles.SelectMany(s => s.Images));
		return Styles.Count == cached.Styles.Count && Styles.Zip(cached.Styles).All(pair => pair.First.StyleNo == pair.Second.StyleNo && SameFiles(pair.First.Images, pair.Second.Images));
	}

	/// <summary>
	/// An empty hash on either side matches any hash, so a light-scanned plan can resume against a
	/// fully hashed one. GetHashCode omits the hash to stay consistent with that.
	/// </summary>
	private sealed class ImportFileComparer : IEqualityComparer<(string Path, long Bytes, string Sha256)>
	{
		public bool Equals((string Path, long Bytes, string Sha256) x, (string Path, long Bytes, string Sha256) y)
			=> string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase) && x.Bytes == y.Bytes && (x.Sha256.Length == 0 || y.Sha256.Length == 0 || string.Equals(x.Sha256, y.Sha256, StringComparison.OrdinalIgnoreCase));
		public int GetHashCode((string Path, long Bytes, string Sha256) value) => HashCode.Combine(value.Path.ToUpperInvariant(), value.Bytes);
	}

	/// <summary>
	/// Uppercase hex, 64 characters; ReadFile keeps the first 24 as an image Id.
	/// </summary>
	public static string Digest(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
	/// <summary>
	/// Deterministic: the first 16 hash bytes form the Guid, so the same supplier and style in any
	/// case or with surrounding spaces always give the same id.
	/// </summary>
	public static string ProductId(string supplier, string style) => new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"supplier-import-v1|{supplier.Trim().ToUpperInvariant()}|{style.Trim().ToUpperInvariant()}"))[..16]).ToString();
	/// <summary>
	/// Accepts everything SupplierImportPolicy.IsSupported accepts, which is not the same test as
	/// SupplierImportPolicy.IsImage used in LoadContent.
	/// </summary>
	private static bool IsImage(string path) => SupplierImportPolicy.IsSupported(path);
	/// <summary>
	/// Names starting with 2–4 digits, an optional year mark and a season character yield no code.
	/// Otherwise the code is optional letters, at least three digits, trailing alphanumerics and
	/// -/_ segments, optionally followed by CJK text. "AB1234-01红色" gives "AB1234-01"; "A123 red"
	/// gives "" because a space is not CJK.
	/// </summary>
	private static string FolderStyleNo(string folder)
	{
		var name = Path.GetFileName(folder);
		if (Regex.IsMatch(name, "^\\d{2,4}(年)?[春夏秋冬]")) return "";
		var m = Regex.Match(name, "^(?<code>[A-Za-z]*\\d{3,}[A-Za-z0-9]*(?:[-_][A-Za-z0-9]+)*)(?:[\\p{IsCJKUnifiedIdeographs}].*)?$");
		return m.Success ? m.Groups["code"].Value : "";
	}
	/// <summary>
	/// Immediate subfolders only, minus hidden, system and reparse points, sorted so discovery
	/// order is deterministic.
	/// </summary>
	private static string[] ChildFolders(string folder) => Directory.EnumerateDirectories(folder).Where(p => (File.GetAttributes(p) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
	/// <summary>
	/// Returns one entry per style code, with every folder that carried it.
	/// </summary>
	private static List<(string StyleNo, List<string> Folders)> DiscoverStyles(string root, CancellationToken ct)
	{
		var candidates = new List<(string StyleNo, string Folder)>();
		void Visit(string folder)
		{
			ct.ThrowIfCancellationRequested();
			var styleNo = FolderStyleNo(folder);
			// A coded folder is a style by itself; its subfolders are not searched further.
			if (styleNo.Length > 0) { candidates.Add((styleNo, folder)); return; }
			// Searches all descendants, not only children, so an uncoded folder deep above a coded
			// one is still descended.
			var hasStyleChildren = Directory.EnumerateDirectories(folder, "*", ScanOptions).Any(p => FolderStyleNo(p).Length > 0);
			if (hasStyleChildren)
			{
				foreach (var child in ChildFolders(folder)) Visit(child);
				return;
			}
			// An uncoded folder with images but no coded descendants becomes a style named after
			// the folder.
			if (Directory.EnumerateFiles(folder, "*", ScanOptions).Any(IsImage)) candidates.Add((Path.GetFileName(folder), folder));
		}
		var children = ChildFolders(root);
		// A root without subfolders is always a candidate; ScanLight later drops it if it holds no
		// images.
		if (children.Length == 0) candidates.Add((Path.GetFileName(root), root));
		else foreach (var child in children) Visit(child);
		if (candidates.Count == 0 && Directory.EnumerateFiles(root).Any(IsImage)) candidates.Add((Path.GetFileName(root), root));
		// Folders sharing a code in any case merge into one style whose key is the first one seen,
		// ordered case-insensitively.
		return candidates.GroupBy(c => c.StyleNo, StringComparer.OrdinalIgnoreCase)
			.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
			.Select(g => (g.Key, g.Select(c => c.Folder).ToList()))
			.ToList();
	}
	/// <summary>
	/// Progress receives only the current path, adapted from the light scan's richer report.
	/// </summary>
	public static SupplierImportPlan Scan(string directory, Action<string>? progress = null, CancellationToken ct = default)
	{
		var plan = ScanLight(directory, progress == null ? null : p => progress(p.CurrentPath), ct);
		// Scan returns with every file hashed and measured.
		foreach (var image in plan.Styles.SelectMany(s => s.Images))
		{
			ct.ThrowIfCancellationRequested();
			// Files already marked unreadable during the light scan are skipped here but still
			// produce warnings below.
			EnsureContentLoaded(image);
		}
		plan.Styles.ForEach(style => style.Warnings.AddRange(style.Images.Where(i => i.Error.Length > 0).Select(i => $"{Path.GetFileName(i.Path)}：{i.Error}")));
		return plan;
	}
	/// <summary>
	/// Fails with DirectoryNotFoundException for a missing folder and InvalidOperationException
	/// when no style has files.
	/// </summary>
	public static SupplierImportPlan ScanLight(string directory, Action<SupplierImportScanProgress>? progress = null, CancellationToken ct = default)
	{
		var root = Path.GetFullPath(directory);
		if (!Directory.Exists(root)) throw new DirectoryNotFoundException("供应商目录不存在。");
		var plan = new SupplierImportPlan { Root = root, Supplier = new DirectoryInfo(root).Name, FormatVersion = Version };
		// Leading ASCII letters of the supplier folder name, e.g. "ABC服装" gives "ABC"; empty when
		// the name starts otherwise.
		plan.Prefix = Regex.Match(plan.Supplier, "^[A-Za-z]+").Value;
		var discovered = DiscoverStyles(root, ct);
		var metadata = Path.Combine(root, "商品资料", "商品资料.json");
		Dictionary<string, string>? exportedStyles = null;
		// When the export layout is present, its catalogue replaces folder discovery entirely.
		if (File.Exists(metadata) && Directory.Exists(Path.Combine(root, "原图")))
		{
			// The repackaged exports share a single supplier-level prefix.
			plan.Prefix = "Y29";
			using var document = JsonDocument.Parse(File.ReadAllText(metadata).TrimStart('\uFEFF'));
			var catalog = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement : document.RootElement.GetProperty("products");
			// The metadata key is order_styleNo_albumId; folders are its local image store.
			exportedStyles = catalog.EnumerateArray().ToDictionary(p => (string)$"{p.GetProperty("order").GetInt32():000}_{p.GetProperty("style_no").GetString()}_{p.GetProperty("album_id")}", p => p.GetProperty("style_no").GetString()!);
			// Only 原图 subfolders whose exact name is a catalogue key are kept, one style each,
			// without merging equal style numbers.
			discovered = ChildFolders(Path.Combine(root, "原图")).Where(p => exportedStyles.ContainsKey(Path.GetFileName(p))).Select(p => (exportedStyles[Path.GetFileName(p)], new List<string> { p })).ToList();
		}
		if (discovered.Count > MaxImagesPerStyle) throw new InvalidOperationException("一次最多导入1000款，请分目录导入。");
		var count = 0;
		foreach (var item in discovered)
		{
			ct.ThrowIfCancellationRequested();
			var style = new SupplierImportStyle { StyleNo = item.StyleNo };
			var files = item.Folders.SelectMany(p => Directory.EnumerateFiles(p, "*", ScanOptions)).Where(IsImage).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
			// Styles with no usable files are dropped rather than reported.
			if (files.Length == 0) continue;
			if (files.Length > MaxImagesPerStyle) throw new SupplierImportLimitException($"商品 {style.StyleNo} 有 {files.Length} 张资料图，超过每款 {MaxImagesPerStyle} 张的上限。请整理或拆分目录后重新导入。");
			foreach (var file in files)
			{
				ct.ThrowIfCancellationRequested();
				style.Images.Add(ReadFile(root, file, loadContent: false));
				count++;
				// Reports the 1-based style ordinal, the running file count across all styles and
				// the file just read.
				progress?.Invoke(new SupplierImportScanProgress(plan.Styles.Count + 1, count, file));
			}
			plan.Styles.Add(style);
		}
		if (plan.Styles.Count == 0) throw new InvalidOperationException("目录里没有可用图片，请按每款一个子目录整理。");
		// Runs after every style is built so it sees the complete style list.
		SupplierSpreadsheet.Apply(root, plan.Styles);
		return plan;
	}

	/// <summary>
	/// Treats the whole folder tree as one product and reads every file's content.
	/// </summary>
	public static SupplierImportPlan ScanSingle(string directory, Action<string>? progress = null, CancellationToken ct = default)
	{
		var root = Path.GetFullPath(directory);
		if (!Directory.Exists(root)) throw new DirectoryNotFoundException("商品目录不存在。");
		return BuildSingle(root, Directory.EnumerateFiles(root, "*", ScanOptions), progress, ct);
	}
	public static SupplierImportPlan ScanSingleLight(string directory, Action<SupplierImportScanProgress>? progress = null, CancellationToken ct = default)
	{
		var root = Path.GetFullPath(directory);
		if (!Directory.Exists(root)) throw new DirectoryNotFoundException("商品目录不存在。");
		var count = 0;
		// Reports style 1 with a running count; content is not loaded.
		return BuildSingle(root, Directory.EnumerateFiles(root, "*", ScanOptions), p => progress?.Invoke(new SupplierImportScanProgress(1, ++count, p)), ct, false);
	}

	/// <summary>
	/// Duplicates differing only in case collapse, and the root becomes the nearest folder
	/// containing every file.
	/// </summary>
	public static SupplierImportPlan FromFiles(IEnumerable<string> paths, Action<string>? progress = null, CancellationToken ct = default)
	{
		var files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
		if (files.Length == 0) throw new InvalidOperationException("请至少选择一个商品资料文件。");
		// Use the common ancestor folder of all selected files as the root.
		var root = Path.GetDirectoryName(files[0])!;
		while (files.Any(file => !file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("所选文件必须位于同一磁盘。");
		return BuildSingle(root, files, progress, ct);
	}

	/// <summary>
	/// The style is named after the root folder, and loadContent=false leaves hashing and sizing to
	/// EnsureContentLoaded.
	/// </summary>
	private static SupplierImportPlan BuildSingle(string root, IEnumerable<string> files, Action<string>? progress, CancellationToken ct, bool loadContent = true)
	{
		var candidateFiles = files.Where(SupplierImportPolicy.IsSupported).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
		if (candidateFiles.Length == 0) throw new InvalidOperationException("没有可用的商品资料或本地结果文件。");
		if (candidateFiles.Length > MaxImagesPerStyle) throw new SupplierImportLimitException($"单个商品有 {candidateFiles.Length} 个资料文件，超过 {MaxImagesPerStyle} 个上限。");
		var supplier = new DirectoryInfo(root).Name;
		var plan = new SupplierImportPlan { Root = root, Supplier = supplier, FormatVersion = Version, IsSingleProduct = true };
		var style = new SupplierImportStyle { StyleNo = supplier };
		// A single file takes its scan root from the parent folder.
		var hintRoot = candidateFiles.Length == 1 ? Directory.GetParent(root)?.FullName ?? root : root;
		foreach (var file in candidateFiles)
		{
			ct.ThrowIfCancellationRequested();
			progress?.Invoke($"扫描 {Path.GetFileName(file)}");
			style.Images.Add(ReadFile(root, file, hintRoot, loadContent));
		}
		style.Warnings.AddRange(style.Images.Where(i => i.Error.Length > 0).Select(i => $"{Path.GetFileName(i.Path)}：{i.Error}"));
		plan.Styles.Add(style);
		SupplierSpreadsheet.Apply(root, plan.Styles);
		return plan;
	}
	/// <summary>
	/// Never throws for the caught I/O, access, argument or invalid-operation failures; it returns
	/// a deselected item carrying the message instead.
	/// </summary>
	private static SupplierImportImage ReadFile(string root, string file, string? hintRoot = null, bool loadContent = true)
	{
		// Id depends only on the path relative to root, so rescanning the same root reproduces it;
		// UploadOperationId below is new on every read.
		var item = new SupplierImportImage { Id = Digest(Path.GetRelativePath(root, file))[..24], Path = file };
		item.ScanRoot = hintRoot ?? root;
		item.UploadOperationId = Guid.NewGuid().ToString("N");
		try
		{
			item.Bytes = new FileInfo(file).Length;
			SupplierImportPolicy.ApplyHints(item, root);
			if (loadContent) LoadContent(item);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
		{
			item.Error = ex.Message;
			item.Description = "文件不可读取：" + ex.Message;
			item.Selected = false;
		}
		return item;
	}

	/// <summary>
	/// Reads only the header through SKCodec. It returns true at once when both dimensions are
	/// already known and false for errored or unsupported files.
	/// </summary>
	public static bool TryLoadImageSize(SupplierImportImage image)
	{
		if (image.Width > 0 && image.Height > 0) return true;
		if (image.Error.Length > 0 || !IsImage(image.Path)) return false;
		try
		{
			using var codec = SKCodec.Create(image.Path) ?? throw new InvalidOperationException("图片无法读取");
			image.Width = codec.Info.Width;
			image.Height = codec.Info.Height;
			return image.Width > 0 && image.Height > 0;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
		{
			image.Error = ex.Message;
			image.Description = "文件不可读取：" + ex.Message;
			image.Selected = false;
			return false;
		}
	}

	/// <summary>
	/// Items already carrying an error are left as they are, so a failure is recorded once and the
	/// file is not retried.
	/// </summary>
	public static void EnsureContentLoaded(SupplierImportImage image)
	{
		if (image.Error.Length > 0) return;
		try { LoadContent(image); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
		{
			image.Error = ex.Message;
			image.Description = "文件不可读取：" + ex.Message;
			image.Selected = false;
		}
	}

	private static void LoadContent(SupplierImportImage image)
	{
		// An existing hash is kept, so Verify can later detect that the file changed since the
		// scan.
		if (image.Sha256.Length == 0)
		{
			using var stream = File.OpenRead(image.Path);
			image.Sha256 = Convert.ToHexString(SHA256.HashData(stream));
		}
		if (SupplierImportPolicy.IsImage(image.Path) && (image.Width <= 0 || image.Height <= 0))
		{
			using var codec = SKCodec.Create(image.Path) ?? throw new InvalidOperationException("图片无法读取");
			image.Width = codec.Info.Width;
			image.Height = codec.Info.Height;
		}
	}
	/// <summary>
	/// Clears merge state and turns REVIEW mode into EXISTING or NEW depending on whether a product
	/// id is set.
	/// </summary>
	public void PrepareForImport()
	{
		foreach (var style in Styles)
		{
			style.MergePreview = null;
			style.MergeContext = "";
			if (style.ImportMode == "REVIEW") style.ImportMode = style.ProductId.Length > 0 ? "EXISTING" : "NEW";
			foreach (var image in style.Images)
			{
				// Older plans may lack the scan root; fall back to the plan root.
				if (image.ScanRoot.Length == 0) image.ScanRoot = Root;
				// Both flags are captured before DuplicateOf and the description prefix are
				// cleared below; the reselection test depends on them.
				var duplicate = image.DuplicateOf.Length > 0;
				var legacyStatus = image.Description.StartsWith("同色同方向只保留一张；", StringComparison.Ordinal);
				// Only items without an operation id get one here. The legacy key is used only for
				// selected, pending, non-duplicate items already linked to a product or prior
				// import.
				if (image.UploadOperationId.Length == 0)
				{
					image.UseLegacyUploadKey = !style.Completed && image.UploadedId.Length == 0 && image.Selected && !duplicate && !legacyStatus && (style.ProductId.Length > 0 || image.ImportedStyleId.Length > 0 || image.ImportedLookId.Length > 0);
					image.UploadOperationId = Guid.NewGuid().ToString("N");
				}
				image.DuplicateOf = "";
				while (image.Description.StartsWith("同色同方向只保留一张；", StringComparison.Ordinal)) image.Description = image.Description["同色同方向只保留一张；".Length..];
				// Previously deduplicated images are selected again only if still pending,
				// cloud-bound and passing review.
				if ((duplicate || legacyStatus) && !style.Completed && image.UploadedId.Length == 0 && SupplierImportPolicy.IsCloud(image) && ReviewError(image) == null)
					image.Selected = true;
			}
		}
	}
	/// <summary>
	/// True only when neither the style nor any of its images has any import record.
	/// </summary>
	public static bool CanRegroup(SupplierImportStyle style)
		=> !style.Completed && style.ProductId.Length == 0 && style.NewProductId.Length == 0 && !style.CreateAttempted && style.Images.All(i => i.UploadedId.Length == 0 && i.ImportedStyleId.Length == 0 && i.ImportedLookId.Length == 0);
	private static void EnsureEditable(SupplierImportStyle style)
	{
		if (!CanRegroup(style)) throw new InvalidOperationException("该商品已有导入记录，不能移动或拆分；请保留原导入历史。");
	}
	/// <summary>
	/// Drops analysis and merge results, and the size-chart choice if its image left the style.
	/// </summary>
	private static void InvalidateGrouping(SupplierImportStyle style)
	{
		style.Analyzed = false;
		style.MergePreview = null;
		style.MergeContext = "";
		style.NewProductId = "";
		style.Error = "";
		if (style.SizeChartId.Length > 0 && !style.Images.Any(i => i.Id == style.SizeChartId)) style.SizeChartId = "";
	}
	/// <summary>
	/// Every requested id must be found in source, or nothing moves. Moved images keep source order
	/// and go to the end of target; marking GroupingEdited makes CanResume compare flattened files.
	/// </summary>
	public void MoveImages(SupplierImportStyle source, SupplierImportStyle target, IEnumerable<string> ids)
	{
		if (!Styles.Contains(source) || !Styles.Contains(target) || source == target) throw new InvalidOperationException("请选择当前计划中不同的源商品和目标商品。");
		EnsureEditable(source);
		EnsureEditable(target);
		var selectedIds = ids.ToHashSet(StringComparer.Ordinal);
		var moved = source.Images.Where(i => selectedIds.Contains(i.Id)).ToArray();
		if (moved.Length == 0 || moved.Length != selectedIds.Count) throw new InvalidOperationException("移动的资料已发生变化，请重新选择。");
		if (target.Images.Count + moved.Length > MaxImagesPerStyle) throw new SupplierImportLimitException($"单个商品最多 {MaxImagesPerStyle} 个资料文件。");
		foreach (var image in moved)
		{
			source.Images.Remove(image);
			target.Images.Add(image);
		}
		InvalidateGrouping(source);
		InvalidateGrouping(target);
		GroupingEdited = true;
		FormatVersion = Version;
	}
	/// <summary>
	/// The selection must be a strict, non-empty subset: choosing all 5 of 5 images is rejected.
	/// The new name is trimmed, at most 200 characters and unique ignoring case.
	/// </summary>
	public SupplierImportStyle SplitStyle(SupplierImportStyle source, IEnumerable<string> ids, string newName)
	{
		if (!Styles.Contains(source)) throw new InvalidOperationException("源商品不在当前导入计划中。");
		EnsureEditable(source);
		if (string.IsNullOrWhiteSpace(newName) || newName.Trim().Length > 200) throw new InvalidOperationException("请填写200字以内的新款号。");
		var selectedIds = ids.ToHashSet(StringComparer.Ordinal);
		if (selectedIds.Count == 0 || selectedIds.Count >= source.Images.Count || source.Images.Count(i => selectedIds.Contains(i.Id)) != selectedIds.Count)
			throw new InvalidOperationException("请选择源商品中的部分资料进行拆分。");
		if (Styles.Any(s => s.StyleNo.Equals(newName.Trim(), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("新款号已存在，请改名或移动至已有商品。");
		var target = new SupplierImportStyle { StyleNo = newName.Trim(), TargetScope = source.TargetScope, ImportMode = source.ImportMode };
		// Added before MoveImages because that method requires the target to be in Styles.
		Styles.Add(target);
		MoveImages(source, target, selectedIds);
		return target;
	}

	/// <summary>
	/// Example: 3000×2000 gives ratio 0.32 and 960×640; smaller images keep their size, and each
	/// side is at least 1 pixel.
	/// </summary>
	public static string AnalysisImage(SupplierImportImage image)
	{
		EnsureContentLoaded(image);
		if (!SupplierImportPolicy.IsAnalyzable(image)) throw new InvalidOperationException("本地结果或不可识别资料不能发送到模型。");
		using var original = SKBitmap.Decode(image.Path) ?? throw new InvalidOperationException("图片无法读取");
		var ratio = Math.Min(1, 960.0 / Math.Max(original.Width, original.Height));
		using var resized = original.Resize(new SKImageInfo(Math.Max(1, (int)(original.Width * ratio)), Math.Max(1, (int)(original.Height * ratio))), SKFilterQuality.High);
		// Falls back to the full-size bitmap when Resize returns null.
		using var api = SKImage.FromBitmap(resized ?? original);
		using var data = api.Encode(SKEncodedImageFormat.Jpeg, 82);
		return "data:image/jpeg;base64," + Convert.ToBase64String(data.ToArray());
	}
	/// <summary>
	/// Cloud images are selected; product-source images also need a colour and a FRONT or BACK
	/// view.
	/// </summary>
	public static void Organize(SupplierImportStyle style) { foreach (var i in style.Images) i.Selected = SupplierImportPolicy.IsCloud(i) && (i.Kind != "PRODUCT_SOURCE" || (i.Color.Length > 0 && i.View is "FRONT" or "BACK")); }
	/// <summary>
	/// ImageNumber is the 1-based position among all of the style's images, including unselected
	/// ones.
	/// </summary>
	public sealed record ReviewIssue(SupplierImportStyle Style, SupplierImportImage Image, int ImageNumber, string Message);
	public static List<ReviewIssue> ReviewIssues(IEnumerable<SupplierImportStyle> styles)
		=> styles.SelectMany(s => s.Images.Select((i, n) => (s, i, n))).Where(x => x.i.Selected && SupplierImportPolicy.IsCloud(x.i)).Select(x => { var e = ReviewError(x.i); return e == null ? null : new ReviewIssue(x.s, x.i, x.n + 1, e); }).Where(x => x != null).Cast<ReviewIssue>().ToList();
	/// <summary>
	/// Returns null when the image passes, else the message shown. LOCAL images pass before the
	/// error check, so even unreadable local files pass.
	/// </summary>
	public static string? ReviewError(SupplierImportImage image)
	{
		if (SupplierImportPolicy.Destination(image) == "LOCAL") return null;
		if (image.Error.Length > 0) return "文件不可读取，请重新选择原件。";
		// Colours are split on '/', trimmed, with empty entries dropped; "红/白" counts as two,
		// which product-source images reject.
		var colors = image.Color.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (colors.Length > 16 || colors.Any(c => c.Length > 40)) return "颜色最多16个，每个名称最多40字。";
		if (!SupplierImportPolicy.IsCloud(image)) return "请先确认图片用途。";
		if (image.Kind == "PRODUCT_SOURCE")
		{
			if (colors.Length == 0) return "单色图请填写一个商品颜色。";
			if (colors.Length > 1) return "单色图只能填写一个颜色；一件衣服的撞色可写“米色（棕领）”，多个颜色款式的图片请改为颜色合集。";
			if (image.View is not ("FRONT" or "BACK")) return "单色图请选择正面或背面。";
		}
		return null;
	}
	/// <summary>
	/// Throws instead of returning. The final re-hash catches edits made after scanning; both sides
	/// come from ToHexString, so an ordinal comparison suffices.
	/// </summary>
	public static void Verify(SupplierImportImage image)
	{
		EnsureContentLoaded(image);
		if (!SupplierImportPolicy.IsCloud(image)) throw new InvalidOperationException("仅已确认的云端商品资料可以上传。");
		if (ReviewError(image) is { } issue) throw new InvalidOperationException(issue);
		using var stream = File.OpenRead(image.Path);
		if (Convert.ToHexString(SHA256.HashData(stream)) != image.Sha256) throw new InvalidOperationException("图片已改变，请重新扫描和核对。");
	}
}
