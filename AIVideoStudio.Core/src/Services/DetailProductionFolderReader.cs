/*
 * Scans a local product folder and turns each supported file into extracted text or cached
 * analysis images, recording a status entry for every file it finds. ReadAsync takes the list from
 * EnumeratePaths, sorts it, applies count and size limits, and reuses entries from a previous
 * result when length and write time are unchanged. Otherwise it hashes the file and routes it by
 * extension: to the image preparer, to strict text decoding, to XML extraction for DOCX/XLSX, or
 * to the PDF page renderer followed by the preparer. Per-file errors become FAILED, TOO_LARGE or
 * UNSUPPORTED entries, and only cancellation escapes the loop. F### and IMG### identifiers are
 * allocated around those already in the previous input, so reused entries keep their IDs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Both collaborators are used only inside ReadAsync, and every piece of per-scan state is local to
/// that call.
/// </summary>
public sealed class DetailProductionFolderReader(IDetailProductionImagePreparer imagePreparer, IDetailProductionPdfPageReader pdfPageReader)
{
    /// <summary>
    /// Counts only entries without an enumeration error; EnumeratePaths separately stops collecting
    /// once it holds more than MaxFiles + 100 entries.
    /// </summary>
    public const int MaxFiles = 200;
    public const long MaxSourceFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The running total includes files rejected for size, so once it is passed, every later
    /// non-empty file is rejected as well.
    /// </summary>
    public const long MaxSourceTotalBytes = 512L * 1024 * 1024;
    public const long MaxTextFileBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Sum of the declared uncompressed lengths of all entries in one DOCX or XLSX archive, checked
    /// by ValidateArchive.
    /// </summary>
    public const long MaxArchiveExpandedBytes = 128L * 1024 * 1024;
    public const int MaxPdfPages = 40;
    /// <summary>
    /// Applies to the preparer's output, not the source file, for both photos and rendered PDF
    /// pages.
    /// </summary>
    public const long MaxPreparedImageBytes = 8L * 1024 * 1024;
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".md", ".csv" };
    /// <summary>
    /// Folders with this name are skipped during enumeration without being reported, so their
    /// contents never appear in the results.
    /// </summary>
    private static readonly HashSet<string> LegacyMainOutputFolders = new(StringComparer.OrdinalIgnoreCase) { "水印图" };
    /// <summary>
    /// Matched against the bare file or folder name, case-insensitively; matches are dropped
    /// silently, not reported.
    /// </summary>
    private static readonly HashSet<string> IgnoredSystemEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store", "Thumbs.db", "desktop.ini", "ehthumbs.db", ".git", ".svn",
        "__MACOSX", ".Spotlight-V100", ".Trashes", "$RECYCLE.BIN"
    };

    /// <summary>
    /// Besides the fixed names, drops names starting with "~$" and names ending in .tmp or .temp.
    /// </summary>
    private static bool IsIgnoredSystemEntry(string name) =>
        IgnoredSystemEntries.Contains(name)
        || name.StartsWith("~$", StringComparison.Ordinal)
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".temp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When previous is given, its unchanged READ files are carried over without rehashing, and all
    /// of its IDs stay reserved so new ones never collide with them.
    /// </summary>
    public async Task<DetailProductionFolderInput> ReadAsync(string folder, string cacheDirectory, CancellationToken token = default, DetailProductionFolderInput? previous = null)
    {
        // Relative paths are rejected even when they would resolve to an existing folder.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            throw new ArgumentException("请选择一个存在的本机商品文件夹。", nameof(folder));
        if (string.IsNullOrWhiteSpace(cacheDirectory) || !Path.IsPathFullyQualified(cacheDirectory))
            throw new ArgumentException("详情制作缓存目录必须是本机绝对路径。", nameof(cacheDirectory));
        var fullFolder = Path.GetFullPath(folder);
        // Only the root is checked here; nested reparse points are reported by EnumeratePaths and
        // checked again per file.
        if ((File.GetAttributes(fullFolder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("商品文件夹不能是符号链接或重解析点。请选实际本地目录。");
        var fullCacheDirectory = Path.GetFullPath(cacheDirectory);
        // Created before any file is processed because the preparer, the PDF renderer and
        // ValidatePreparedImage all need the cache root to exist.
        Directory.CreateDirectory(fullCacheDirectory);
        var files = EnumeratePaths(fullFolder, token);
        var results = new List<DetailProductionSourceFile>();
        var documents = new List<DetailProductionDocument>();
        var images = new List<DetailProductionImage>();
        long sourceTotal = 0;
        var scanned = 0;
        var fileOrdinal = 0;

        // Only entries that were actually read are reuse candidates; when two entries share a
        // relative path ignoring case, the first one wins.
        var priorFiles = (previous?.Files ?? [])
            .Where(file => file.State == "READ" && file.WasRead)
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Seeded with every previous file ID, including failed ones, so new IDs skip them even
        // when those files are not reused.
        var usedFileIds = new HashSet<string>(previous?.Files.Select(file => file.FileId) ?? [], StringComparer.Ordinal);
        var usedImageIds = new HashSet<string>(previous?.Images.Select(image => image.ImageId) ?? [], StringComparer.Ordinal);

        // Sorting by relative path, ignoring case, fixes the order in which results are listed and
        // IDs are handed out.
        foreach (var item in files.OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            // Enumeration problems do not count toward MaxFiles and receive path-derived SCAN- IDs
            // rather than F### ordinals.
            if (item.IsProblem)
            {
                results.Add(ProblemFile(item.RelativePath, item.Error!, item.FullPath));
                continue;
            }
            // With 250 readable files, the first 200 are processed and the 201st adds a single
            // limit entry and ends the loop, so the rest are not listed.
            if (++scanned > MaxFiles)
            {
                results.Add(ProblemFile("(扫描上限)", $"每个商品最多读取 {MaxFiles} 个文件；当前文件夹超限，请拆分后重试。", null));
                break;
            }

            // Stays empty until an ID is assigned; the catch block reuses it when set so a failure
            // is reported under the ID already allocated.
            var fileId = "";
            try
            {
                var info = new FileInfo(item.FullPath);
                // Checked again because the entry may have changed since enumeration.
                if ((File.GetAttributes(item.FullPath) & FileAttributes.ReparsePoint) != 0)
                {
                    results.Add(NewFile(NextFileId(), item.RelativePath, 0, "unknown", "FAILED", "符号链接或重解析点未读取。", "", [], false, item.FullPath));
                    continue;
                }
                // Empty files are FAILED and do not add to sourceTotal.
                if (info.Length <= 0)
                {
                    results.Add(NewFile(NextFileId(), item.RelativePath, 0, "unknown", "FAILED", "文件为空。", "", [], false, item.FullPath));
                    continue;
                }
                // With 60 MiB files, eight bring the total to 480 MiB; the ninth makes 540 MiB,
                // becomes TOO_LARGE and is still added, so every later non-empty file fails too.
                if (info.Length > MaxSourceFileBytes || sourceTotal + info.Length > MaxSourceTotalBytes)
                {
                    var message = info.Length > MaxSourceFileBytes
                        ? $"文件超过 {MaxSourceFileBytes / (1024 * 1024)} MiB 上限。"
                        : $"商品文件总量超过 {MaxSourceTotalBytes / (1024 * 1024)} MiB 上限。";
                    results.Add(NewFile(NextFileId(), item.RelativePath, info.Length, Kind(item.FullPath), "TOO_LARGE", message, "", [], false, item.FullPath));
                    sourceTotal += info.Length;
                    continue;
                }
                sourceTotal += info.Length;
                // Reuse needs the same length, the same nonzero write-time ticks and every earlier
                // analysis image still on disk; the old ID, hash and image list are kept and only
                // FullPath is refreshed.
                if (previous is not null && priorFiles.TryGetValue(item.RelativePath, out var prior)
                    && prior.LengthBytes == info.Length
                    && prior.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                    && prior.LastWriteUtcTicks > 0
                    && previous.Images.Where(image => image.FileId == prior.FileId).All(image => File.Exists(image.AnalysisPath)))
                {
                    results.Add(prior with { FullPath = item.FullPath });
                    images.AddRange(previous.Images.Where(image => image.FileId == prior.FileId));
                    documents.AddRange(previous.Documents.Where(document => document.FileId == prior.FileId));
                    continue;
                }

                // Allocated before hashing so that a hashing or parsing failure is reported under
                // this ID.
                fileId = NextFileId();
                // Hashed before the extension check, so unsupported files carry a hash as well.
                var hash = await HashFileAsync(item.FullPath, token).ConfigureAwait(false);
                var ext = Path.GetExtension(item.FullPath);
                if (ImageExtensions.Contains(ext))
                {
                    // The ID is reserved before preparation; if preparation throws, it stays in
                    // usedImageIds and the next image skips that number.
                    var imageId = NextImageId();
                    var prepared = await imagePreparer.PrepareForAnalysisAsync(item.FullPath, fullCacheDirectory, imageId, token).ConfigureAwait(false);
                    // The returned path must exist inside the cache root before its size is
                    // trusted.
                    ValidatePreparedImage(prepared, fullCacheDirectory);
                    if (new FileInfo(prepared).Length > MaxPreparedImageBytes)
                        throw new InvalidDataException($"压缩后的图片仍超过 {MaxPreparedImageBytes / (1024 * 1024)} MiB 上传上限。");
                    // White-background classification is computed for image files only; PDF pages
                    // get a page number instead.
                    images.Add(new DetailProductionImage(imageId, fileId, item.FullPath, prepared, hash, IsWhiteBackground: DetailProductionImageClassifier.IsWhiteBackground(prepared)));
                    results.Add(NewFile(fileId, item.RelativePath, info.Length, "image", "READ", null, hash, [imageId], true, item.FullPath));
                    continue;
                }
                if (TextExtensions.Contains(ext))
                {
                    // Text files have a tighter cap than the general per-file limit because the
                    // whole file is decoded into memory.
                    if (info.Length > MaxTextFileBytes) throw new InvalidDataException($"文档超过 {MaxTextFileBytes / (1024 * 1024)} MiB 文本读取上限。");
                    var text = await ReadTextAsync(item.FullPath, token).ConfigureAwait(false);
                    AddDocument(fileId, item.RelativePath, hash, text, documents);
                    results.Add(NewFile(fileId, item.RelativePath, info.Length, "document", "READ", null, hash, [], true, item.FullPath));
                    continue;
                }
                // DOCX and XLSX parsing is synchronous and does not observe the token.
                if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    var text = ReadDocx(item.FullPath);
                    AddDocument(fileId, item.RelativePath, hash, text, documents);
                    results.Add(NewFile(fileId, item.RelativePath, info.Length, "document", "READ", null, hash, [], true, item.FullPath));
                    continue;
                }
                if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    var text = ReadXlsx(item.FullPath);
                    AddDocument(fileId, item.RelativePath, hash, text, documents);
                    results.Add(NewFile(fileId, item.RelativePath, info.Length, "spreadsheet", "READ", null, hash, [], true, item.FullPath));
                    continue;
                }
                if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // Page count is checked only after rendering, so a PDF outside 1–MaxPdfPages
                    // is rendered and then rejected as FAILED.
                    var pages = await pdfPageReader.RenderPagesAsync(item.FullPath, fullCacheDirectory, fileId, token).ConfigureAwait(false);
                    if (pages.Count is < 1 or > MaxPdfPages)
                        throw new InvalidDataException($"PDF 页数必须为 1–{MaxPdfPages} 页，当前读取到 {pages.Count} 页。请拆分后重试。");
                    var imageIds = new List<string>();
                    for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
                    {
                        token.ThrowIfCancellationRequested();
                        var imageId = NextImageId();
                        // Each rendered page must lie inside the cache before the preparer sees
                        // it, and the preparer's output is validated again afterwards.
                        ValidatePreparedImage(pages[pageIndex], fullCacheDirectory);
                        var prepared = await imagePreparer.PrepareForAnalysisAsync(pages[pageIndex], fullCacheDirectory, imageId, token).ConfigureAwait(false);
                        ValidatePreparedImage(prepared, fullCacheDirectory);
                        if (new FileInfo(prepared).Length > MaxPreparedImageBytes)
                            throw new InvalidDataException($"PDF 页面压缩后仍超过图片上传上限。");
                        images.Add(new DetailProductionImage(imageId, fileId, item.FullPath, prepared, hash, PageNumber: pageIndex + 1));
                        imageIds.Add(imageId);
                    }
                    results.Add(NewFile(fileId, item.RelativePath, info.Length, "pdf", "READ", null, hash, imageIds, true, item.FullPath));
                    continue;
                }
                // Unsupported files are listed with a hash but WasRead false, so they remain
                // visible instead of being silently dropped.
                results.Add(NewFile(fileId, item.RelativePath, info.Length, "unsupported", "UNSUPPORTED", "不支持此格式；详情制作不会忽略它并继续标记为完整。", hash, [], false, item.FullPath));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                long length = 0;
                // Best-effort length for the report; stays 0 when the file can no longer be
                // inspected.
                try { length = new FileInfo(item.FullPath).Length; } catch { }
                results.Add(NewFile(string.IsNullOrWhiteSpace(fileId) ? NextFileId() : fileId, item.RelativePath, length, Kind(item.FullPath), "FAILED", ShortError(ex), "", [], false, item.FullPath));
            }
        }
        // Computed from the final results list, reused entries included.
        var fingerprint = DetailProductionFingerprints.ForFiles(results);
        return new DetailProductionFolderInput(fullFolder, new DirectoryInfo(fullFolder).Name, fingerprint, results, documents, images);

        // Shares fileOrdinal and usedFileIds with the loop. If the previous input used F001 and
        // F002, the first new file gets F003; the three-digit format widens past F999.
        string NextFileId()
        {
            do fileOrdinal++; while (usedFileIds.Contains($"F{fileOrdinal:000}"));
            var id = $"F{fileOrdinal:000}";
            usedFileIds.Add(id);
            return id;
        }

        // Starts from images.Count + 1 on each call rather than a stored counter, then skips taken
        // IDs; with IMG001 and IMG002 already added, the search begins at IMG003.
        string NextImageId()
        {
            var index = images.Count + 1;
            while (usedImageIds.Contains($"IMG{index:000}")) index++;
            var id = $"IMG{index:000}";
            usedImageIds.Add(id);
            return id;
        }
    }

    /// <summary>
    /// A non-null Error marks an entry that is reported as a problem and never opened.
    /// </summary>
    private sealed record PathEntry(string RelativePath, string FullPath, string? Error)
    {
        public bool IsProblem => Error is not null;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and returns file entries with
    /// '/'-separated relative paths, plus problem entries for unreadable directories, entries that
    /// cannot be inspected, and reparse points.
    /// </summary>
    private static List<PathEntry> EnumeratePaths(string root, CancellationToken token)
    {
        var result = new List<PathEntry>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var directory = stack.Pop();
            string[] entries;
            // The listing is materialized so an IO failure surfaces here as a problem entry for
            // the whole directory.
            try { entries = Directory.EnumerateFileSystemEntries(directory).ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Add(new PathEntry(Path.GetRelativePath(root, directory), directory, "无法读取目录：" + ShortError(ex)));
                continue;
            }
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/');
                try
                {
                    var attributes = File.GetAttributes(entry);
                    // Hidden or system entries, directories included, are dropped without a
                    // report, so a hidden folder's contents are never visited.
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 || IsIgnoredSystemEntry(Path.GetFileName(entry)))
                        continue;
                    // Reparse points are reported rather than followed, so the walk stays under
                    // the root.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        result.Add(new PathEntry(relative, entry, "符号链接或重解析点未读取。"));
                        continue;
                    }
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        if (LegacyMainOutputFolders.Contains(Path.GetFileName(entry))) continue;
                        stack.Push(entry);
                        continue;
                    }
                    result.Add(new PathEntry(relative, entry, null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Add(new PathEntry(relative, entry, "无法检查文件：" + ShortError(ex)));
                }
            }
            // Checked only after a whole directory is processed, so the list can exceed MaxFiles +
            // 100 by up to one directory's entries; problem entries count too.
            if (result.Count > MaxFiles + 100)
            {
                result.Add(new PathEntry("(扫描上限)", root, $"每个商品最多读取 {MaxFiles} 个文件；当前文件夹超限。"));
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Text is joined from the main document, headers, footers, footnotes and endnotes in ordinal
    /// name order, for example document.xml, endnotes.xml, footer1.xml, footnotes.xml, header1.xml.
    /// </summary>
    private static string ReadDocx(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        ValidateArchive(archive);
        // Embedded objects and altChunk content are rejected outright instead of producing a
        // partial text.
        if (archive.Entries.Any(entry => entry.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.Contains("altChunk", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("DOCX 含有未读取的嵌入文件，无法完整分析；请另存为普通 DOCX 或移除嵌入文件后重试。");
        var entries = archive.Entries.Where(entry =>
            entry.FullName == "word/document.xml"
            || entry.FullName.StartsWith("word/header", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.StartsWith("word/footer", StringComparison.OrdinalIgnoreCase)
            || entry.FullName is "word/footnotes.xml" or "word/endnotes.xml").ToArray();
        // The main-part name match is exact and case-sensitive.
        if (!entries.Any(entry => entry.FullName == "word/document.xml")) throw new InvalidDataException("DOCX 缺少主文档内容。");
        return string.Join("\n", entries.OrderBy(entry => entry.FullName, StringComparer.Ordinal)
            .SelectMany(entry => ReadXmlParagraphs(entry, "http://schemas.openxmlformats.org/wordprocessingml/2006/main")));
    }

    /// <summary>
    /// Each worksheet becomes a "工作表 n：" line followed by one "A1=value | B1=value" line per row
    /// that has values; sheets are ordered by ordinal name, so sheet10.xml comes before sheet2.xml.
    /// </summary>
    private static string ReadXlsx(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        ValidateArchive(archive);
        if (archive.Entries.Any(entry => entry.FullName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)
            || entry.FullName.StartsWith("xl/embeddings/", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("XLSX 含有未读取的外部链接或嵌入文件，无法完整分析。");
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Each shared string concatenates all of its text descendants, so rich-text runs are
        // merged; a workbook without this part gets an empty table.
        var shared = archive.GetEntry("xl/sharedStrings.xml") is { } sharedEntry
            ? ReadXml(sharedEntry).Descendants(ns + "si").Select(item => string.Concat(item.Descendants(ns + "t").Select(text => text.Value))).ToArray()
            : [];
        var sheetsArray = archive.Entries.Where(entry => entry.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal) && entry.FullName.EndsWith(".xml", StringComparison.Ordinal))
            .OrderBy(entry => entry.FullName, StringComparer.Ordinal).ToArray();
        if (sheetsArray.Length == 0) throw new InvalidDataException("XLSX 没有可读取的工作表。");
        var builder = new StringBuilder();
        for (var sheetIndex = 0; sheetIndex < sheetsArray.Length; sheetIndex++)
        {
            builder.AppendLine($"工作表 {sheetIndex + 1}：");
            foreach (var row in ReadXml(sheetsArray[sheetIndex]).Descendants(ns + "row"))
            {
                var cells = new List<string>();
                foreach (var cell in row.Elements(ns + "c"))
                {
                    var reference = (string?)cell.Attribute("r") ?? "?";
                    var type = (string?)cell.Attribute("t");
                    // Inline strings come from their text nodes; other cells use the cached value
                    // and fall back to text nodes when there is none.
                    var raw = type == "inlineStr"
                        ? string.Concat(cell.Descendants(ns + "t").Select(text => text.Value))
                        : cell.Element(ns + "v")?.Value ?? string.Concat(cell.Descendants(ns + "t").Select(text => text.Value));
                    string value = raw;
                    if (type == "s")
                    {
                        // An index outside the shared table fails the whole workbook rather than
                        // skipping the cell.
                        if (!int.TryParse(raw, out var index) || index < 0 || index >= shared.Length)
                            throw new InvalidDataException("XLSX 的共享字符串索引无效。");
                        value = shared[index];
                    }
                    // Error and boolean cells are left out, even though their value was already
                    // read.
                    if (type == "e" || type == "b") continue;
                    // Formula cells without a cached value are skipped.
                    if (cell.Element(ns + "f") is not null && value.Length == 0) continue;
                    if (value.Length > 0) cells.Add(reference + "=" + value.Trim());
                }
                if (cells.Count > 0) builder.AppendLine(string.Join(" | ", cells));
                // Compares the character count, not bytes, against MaxTextFileBytes, checked after
                // every row.
                if (builder.Length > MaxTextFileBytes)
                    throw new InvalidDataException($"XLSX 文本超过 {MaxTextFileBytes / (1024 * 1024)} MiB。");
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Paragraph text is the concatenation of its text runs, and blank paragraphs are dropped;
    /// ToArray reads the entry while the archive is still open.
    /// </summary>
    private static IEnumerable<string> ReadXmlParagraphs(ZipArchiveEntry entry, string wordNamespace)
    {
        var document = ReadXml(entry);
        XNamespace ns = wordNamespace;
        return document.Descendants(ns + "p")
            .Select(paragraph => string.Concat(paragraph.Descendants(ns + "t").Select(text => text.Value)))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray();
    }

    private static XDocument ReadXml(ZipArchiveEntry entry)
    {
        // Same per-entry cap as ValidateArchive; the reader below additionally prohibits DTDs, has
        // no resolver and caps characters at 32 Mi.
        if (entry.Length > 32L * 1024 * 1024)
            throw new InvalidDataException("文档内部 XML 超过安全上限：" + entry.FullName);
        using var stream = entry.Open();
        using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32L * 1024 * 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        });
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary>
    /// Runs over every entry before any XML is read, so one bad entry rejects the whole document.
    /// </summary>
    private static void ValidateArchive(ZipArchive archive)
    {
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalized first so rooted, "." and ".." checks also catch
            // Windows-style names.
            var name = entry.FullName.Replace('\\', '/');
            if (name.StartsWith('/') || Path.IsPathRooted(name) || name.Split('/').Any(part => part is ".." or "."))
                throw new InvalidDataException("文档压缩包包含不安全路径。");
            // The upper 16 bits of the external attributes hold the Unix mode, and this file-type
            // value marks a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("文档压缩包包含符号链接。");
            if (entry.Length < 0 || entry.Length > 32L * 1024 * 1024)
                throw new InvalidDataException("文档压缩包内部文件超过安全上限。");
            // Uses the declared uncompressed lengths, summed across all entries.
            expanded += entry.Length;
            if (expanded > MaxArchiveExpandedBytes)
                throw new InvalidDataException("文档压缩包展开总量超过安全上限。");
            // Only entries above 1 MiB are ratio-checked: 2 MiB expanded from 1 KiB gives 2048 and
            // is rejected.
            if (entry.Length > 1024 * 1024 && entry.CompressedLength > 0 && entry.Length / Math.Max(1, entry.CompressedLength) > 1000)
                throw new InvalidDataException("文档压缩包压缩率异常，已阻止读取。");
        }
    }

    /// <summary>
    /// Decodes strictly with the BOM-chosen encoding; on invalid bytes it retries the whole byte
    /// array as code page 936, and failing that throws InvalidDataException.
    /// </summary>
    private static async Task<string> ReadTextAsync(string path, CancellationToken token)
    {
        var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        var encoding = DetectEncoding(bytes);
        string text;
        try
        {
            // For the UTF-16 encodings the two BOM bytes are skipped before decoding.
            text = encoding.GetString(bytes, encoding.GetPreamble().Length, bytes.Length - encoding.GetPreamble().Length);
        }
        catch (DecoderFallbackException)
        {
            try
            {
                text = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
            }
            catch (Exception ex) when (ex is DecoderFallbackException or ArgumentException)
            {
                throw new InvalidDataException("文本不是有效的 UTF-8、Unicode 或 GBK 编码。", ex);
            }
        }
        // Whitespace-only text is treated as unreadable and ends up as a FAILED entry.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("文档没有可读取的文本内容。");
        return text;
    }

    /// <summary>
    /// The UTF-8 BOM is tested first, then UTF-16 little- and big-endian; without a BOM, strict
    /// UTF-8 is assumed.
    /// </summary>
    private static Encoding DetectEncoding(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble())) return new UTF8Encoding(false, true);
        if (bytes.AsSpan().StartsWith(Encoding.Unicode.GetPreamble())) return new UnicodeEncoding(false, true, true);
        if (bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.GetPreamble())) return new UnicodeEncoding(true, true, true);
        return new UTF8Encoding(false, true);
    }

    /// <summary>
    /// Blank text throws here, and ReadAsync records the file as FAILED instead of adding an empty
    /// document.
    /// </summary>
    private static void AddDocument(string fileId, string relative, string hash, string text, List<DetailProductionDocument> documents)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("文档没有可读取的文本内容。");
        documents.Add(new DetailProductionDocument(fileId, relative, text, hash));
    }

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters, read sequentially while others may still
    /// read the file.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The separator appended to the cache root keeps a sibling such as "cache2" from matching a
    /// root of "cache"; the comparison ignores case.
    /// </summary>
    private static void ValidatePreparedImage(string path, string cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("图片预处理没有返回本地绝对路径。");
        var fullPath = Path.GetFullPath(path);
        var fullCache = Path.GetFullPath(cacheRoot) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(fullCache, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            throw new InvalidDataException("压缩图片不在本商品任务缓存目录内。");
    }

    /// <summary>
    /// The write time is best-effort and stays 0 when the file is missing, which also keeps the
    /// entry from being reused on the next scan.
    /// </summary>
    private static DetailProductionSourceFile NewFile(string id, string relative, long length, string kind, string state, string? error, string hash, IReadOnlyList<string> imageIds, bool wasRead, string? fullPath = null)
    {
        long lastWriteTicks = 0;
        try
        {
            if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
                lastWriteTicks = File.GetLastWriteTimeUtc(fullPath).Ticks;
        }
        catch
        {
            // 来源文件可能已被移动；仍允许报告未读取原因。
        }
        return new DetailProductionSourceFile(id, relative, length, hash, kind, state, error, imageIds, wasRead, fullPath, lastWriteTicks);
    }

    /// <summary>
    /// The ID is the first 16 hex characters of the SHA-256 of the relative path, so the same path
    /// gets the same ID on every scan and no F### ordinal is used.
    /// </summary>
    private static DetailProductionSourceFile ProblemFile(string relative, string error, string? fullPath = null)
    {
        var id = "SCAN-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(relative))).ToLowerInvariant()[..16];
        return NewFile(id, relative, 0, "unknown", "FAILED", error, "", [], false, fullPath);
    }

    /// <summary>
    /// Gives the category reported for files that are not parsed, following the same extension sets
    /// as ReadAsync.
    /// </summary>
    private static string Kind(string path)
    {
        var ext = Path.GetExtension(path);
        if (ImageExtensions.Contains(ext)) return "image";
        if (TextExtensions.Contains(ext) || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)) return "document";
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) return "spreadsheet";
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return "pdf";
        return "unsupported";
    }

    /// <summary>
    /// Messages from data, IO and access errors are kept as they are, others are prefixed with the
    /// exception type name, and anything over 240 characters is cut and ended with "…".
    /// </summary>
    private static string ShortError(Exception ex)
    {
        var message = ex is InvalidDataException or IOException or UnauthorizedAccessException
            ? ex.Message
            : ex.GetType().Name + ": " + ex.Message;
        return message.Length > 240 ? message[..240] + "…" : message;
    }
}
