/*
 * Builds a JSON record of the user-confirmed product facts and exports it next to copies of the
 * rendered detail slices. ExportAsync checks that every rendered slice exists, copies them into a
 * slice subfolder under unique names, then serializes the facts with CreateConfirmedFactsJson and
 * writes them to the path from FactsPathFor. RewriteAfterMainImagesAsync later rebuilds the same
 * document with the produced main images and replaces the existing facts file through a temporary
 * file. It does nothing when that file is missing.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionFactsExporter
{
    public static byte[] CreateConfirmedFactsJson(
        DetailProductionFolderInput input,
        DetailProductionFacts facts,
        IReadOnlyList<MainImageFile>? mainImages = null)
    {
        // Used by the RelativePath local function to resolve image file ids; ToDictionary throws
        // if two files share a FileId.
        var filesById = input.Files.ToDictionary(file => file.FileId, StringComparer.Ordinal);
        // Keeps only fields that are confirmed and have a non-empty value; a value of only spaces
        // still passes the length check.
        var fields = facts.Fields.Where(pair => pair.Value.UserConfirmed && pair.Value.Value.Length > 0)
            .ToDictionary(pair => pair.Key, pair => new
            {
                value = pair.Value.Value,
                evidence = pair.Value.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote })
            }, StringComparer.Ordinal);
        var candidate = facts.Field("category_candidate");
        var manual = facts.Field("category");
        var catalog = DetailProductionCategoryCatalog.LoadDefault();
        // The manual category is matched against the catalog first, and the detected candidate is
        // tried only when the manual value finds no match.
        var categoryMatch = DetailProductionCategoryCatalog.Match(manual, catalog)
            ?? DetailProductionCategoryCatalog.Match(candidate, catalog);
        // A non-blank manual category wins; otherwise the catalog name matched from the candidate
        // is used, falling back to the raw candidate, which may itself be null or empty.
        var confirmedCategory = string.IsNullOrWhiteSpace(manual) ? categoryMatch?.Name ?? candidate : manual;
        // With a manual value, "catalog" is reported only when its match name equals it exactly,
        // so a manual entry matched under a different spelling reports "manual". Without one, a
        // candidate match gives "catalog", a blank candidate gives "missing", and any other
        // candidate gives "candidate".
        var categorySource = !string.IsNullOrWhiteSpace(manual)
            ? DetailProductionCategoryCatalog.Match(manual, catalog)?.Name == manual ? "catalog" : "manual"
            : categoryMatch is not null ? "catalog" : string.IsNullOrWhiteSpace(candidate) ? "missing" : "candidate";
        // ToDictionary throws if two roles name the same image.
        var rolesById = facts.ImageRoles.ToDictionary(
            role => role.ImageId,
            StringComparer.Ordinal);
        // Keyed case-insensitively so a plan size such as "square" finds "Square"; a size absent
        // from OutputSizes throws at the lookup below.
        var sizes = MainImageComposer.OutputSizes.ToDictionary(
            size => size.Key,
            StringComparer.OrdinalIgnoreCase);
        var mainImagePlan = DetailProductionMainImagePlan.Build(facts, input).Select(order =>
        {
            var size = sizes[order.Size];
            // Produced images are assigned to a size by exact pixel dimensions and sorted by
            // filename; with no main images the list is empty.
            var produced = mainImages?.Where(image => image.Width == size.Width && image.Height == size.Height)
                .OrderBy(image => image.Filename, StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<MainImageFile>();
            // Real filenames are reported only when the counts agree and are non-zero. For
            // example, three source files with two 800x800 images fall back to three specification
            // names numbered 1 to 3.
            var matches = produced.Length == order.SourceFiles.Count && produced.Length > 0;
            var expected = matches
                ? produced.Select(image => image.Filename).ToArray()
                : order.SourceFiles.Select((_, index) =>
                    MainImageComposer.Filename(size.Width, size.Height, index + 1)).ToArray();
            return new
            {
                size = order.Size,
                width = size.Width,
                height = size.Height,
                sourceFiles = order.SourceFiles,
                expectedFilenames = expected,
                filenamesMatchSpecification = matches,
                source = order.UserConfirmed ? "manual" : "automatic"
            };
        }).ToArray();
        // Lists every white-background image whether or not it has a role; role and order stay
        // null when no role exists.
        var whiteBackgroundImages = input.Images.Where(image => image.IsWhiteBackground)
            .Select(image => new
            {
                imageId = image.ImageId,
                path = RelativePath(image),
                role = rolesById.GetValueOrDefault(image.ImageId)?.Role,
                order = rolesById.GetValueOrDefault(image.ImageId)?.Order
            }).ToArray();
        // && binds tighter than ||, so an image qualifies when its role is "color" or when it has
        // a white background.
        var colorImages = input.Images.Where(image =>
            rolesById.TryGetValue(image.ImageId, out var role) && role.Role == "color" || image.IsWhiteBackground)
            .Select(image =>
            {
                // Looked up again because the out variable from the filter is not in scope here;
                // role stays null when there is no entry.
                rolesById.TryGetValue(image.ImageId, out var role);
                // The role's colour name takes precedence; otherwise the first colour fact with
                // the same image id supplies it.
                var colorName = role?.ColorName ?? facts.Colors.FirstOrDefault(color => color.ImageId == image.ImageId)?.Name.Value;
                return new
                {
                    imageId = image.ImageId,
                    path = RelativePath(image),
                    role = role?.Role,
                    order = role?.Order,
                    color = colorName,
                    isWhiteBackground = image.IsWhiteBackground,
                    detectionReason = role?.Role == "color" && image.IsWhiteBackground
                        ? "role_and_white_background" : role?.Role == "color" ? "role" : "white_background"
                };
            }).Cast<object>().ToList();
        // Property names of the anonymous object become the JSON keys exactly as written, since no
        // naming policy is set. Size-table rows appear only when the size and every measurement
        // are confirmed; a row with no measurements passes that check. Image-role paths come from
        // matching SourcePath to a file's FullPath and keep their original separators.
        // catalogConfirmed is true only when a "category" field exists and is confirmed.
        var confirmed = new
        {
            schemaVersion = 1,
            sourceFingerprint = input.Fingerprint,
            sourceFiles = input.Files.Select(file => new
            {
                path = file.RelativePath,
                bytes = file.LengthBytes,
                sha256 = file.Sha256,
                state = file.State
            }),
            fields,
            sizeTable = facts.SizeTable.Where(row =>
                row.Size.UserConfirmed && row.Measurements.Values.All(value => value.UserConfirmed)).Select(row => new
            {
                size = new { value = row.Size.Value, evidence = row.Size.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote }) },
                measurements = row.Measurements.ToDictionary(cell => cell.Key, cell => new
                {
                    value = cell.Value.Value,
                    evidence = cell.Value.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote })
                }, StringComparer.Ordinal)
            }),
            colors = facts.Colors.Where(color => color.Name.UserConfirmed).Select(color => new
            {
                name = new { value = color.Name.Value, evidence = color.Name.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote }) },
                imageId = color.ImageId
            }),
            attributes = (facts.Attributes ?? Array.Empty<DetailProductionAttribute>()).Where(attribute => attribute.Value.UserConfirmed).Select(attribute =>
                new
                {
                    name = attribute.Name,
                    value = attribute.Value.Value,
                    evidence = attribute.Value.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote })
                }),
            saleSizes = (facts.SaleSizes ?? Array.Empty<DetailProductionValue>()).Where(size => size.UserConfirmed).Select(size =>
                new { value = size.Value, evidence = size.Evidence.Select(item => new { sourceId = item.SourceId, quote = item.Quote }) }),
            imageRoles = facts.ImageRoles.Where(role => role.UserConfirmed).Select(role =>
                new
                {
                    imageId = role.ImageId,
                    role = role.Role,
                    order = role.Order,
                    color = role.ColorName,
                    evidence = role.Evidence,
                    isWhiteBackground = input.Images.FirstOrDefault(image => image.ImageId == role.ImageId)?.IsWhiteBackground == true,
                    path = input.Images.FirstOrDefault(image => image.ImageId == role.ImageId)?.SourcePath is { } path
                        ? input.Files.FirstOrDefault(file => file.FullPath == path)?.RelativePath : null
                }),
            coverage = new
            {
                documents = facts.CoveredDocuments,
                images = facts.CoveredImages
            },
            missing = facts.Missing,
            conflicts = facts.Conflicts.Select(item => new { field = item.Field, message = item.Message, sourceIds = item.SourceIds }),
            detailImageAssignments = new
            {
                version = 1,
                category = new
                {
                    confirmed = confirmedCategory,
                    candidate = candidate,
                    catalogMatch = categoryMatch?.Name,
                    source = categorySource,
                    catalogConfirmed = facts.Fields.TryGetValue("category", out var categoryValue)
                        && categoryValue.UserConfirmed
                },
                mainImagesGenerated = mainImages is not null && mainImages.Count > 0,
                mainImageOrder = mainImagePlan,
                whiteBackgroundImages,
                colorImages
            }
        };
        return JsonSerializer.SerializeToUtf8Bytes(confirmed, new JsonSerializerOptions { WriteIndented = true });

        // Prefers the file's relative path with backslashes turned into forward slashes, and
        // otherwise falls back to the bare file name of the image's source path.
        string RelativePath(DetailProductionImage image) =>
            filesById.TryGetValue(image.FileId, out var file)
                ? file.RelativePath.Replace('\\', '/')
                : Path.GetFileName(image.SourcePath);
    }

    /// <summary>
    /// Names the file after the product name, or the task name when that is blank, sanitized by
    /// SafeName and placed in the absolute destination directory.
    /// </summary>
    public static string FactsPathFor(
        string destinationDirectory,
        DetailProductionFacts facts,
        string taskName)
    {
        var productName = facts.Field("product_name");
        var safeName = SafeName(string.IsNullOrWhiteSpace(productName) ? taskName : productName);
        return Path.Combine(Path.GetFullPath(destinationDirectory), $"{safeName}-商品事实.json");
    }

    public static async Task<LocalDetailOutputResult> ExportAsync(
        LocalDetailOutputResult rendered,
        DetailProductionFolderInput input,
        DetailProductionFacts facts,
        string destinationDirectory,
        CancellationToken token = default,
        string? taskName = null)
    {
        var renderedFiles = rendered.DetailImages.ToArray();
        // Fails before any directory is created when there are no slices or when any slice file is
        // missing on disk.
        if (renderedFiles.Length == 0 || renderedFiles.Any(file => !File.Exists(file.Path)))
        {
            throw new InvalidOperationException("详情切片缺失，无法导出。");
        }
        Directory.CreateDirectory(destinationDirectory);

        // A null taskName is passed on as-is; SafeName then substitutes its default name if the
        // product name is also blank.
        var factsPath = FactsPathFor(destinationDirectory, facts, taskName!);
        var sliceDirectory = Path.Combine(Path.GetFullPath(destinationDirectory), "详情切片");
        Directory.CreateDirectory(sliceDirectory);

        var copiedFiles = new List<LocalDetailOutputFile>(renderedFiles.Length);
        // Names are compared case-insensitively, so "A.png" and "a.png" count as a clash.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var renderedFile in renderedFiles)
        {
            token.ThrowIfCancellationRequested();
            // GetFileName strips any directory part from the stored filename, so every copy lands
            // directly in the slice folder.
            var filename = Path.GetFileName(string.IsNullOrWhiteSpace(renderedFile.Filename)
                ? renderedFile.Path : renderedFile.Filename);
            // On a clash a numeric suffix is tried from 2 upward. A second "a.png" becomes
            // "a-2.png", or "a-3.png" if "a-2.png" is already taken.
            if (!usedNames.Add(filename))
            {
                var stem = Path.GetFileNameWithoutExtension(filename);
                var extension = Path.GetExtension(filename);
                var index = 2;
                do
                {
                    filename = $"{stem}-{index++}{extension}";
                }
                while (!usedNames.Add(filename));
            }
            var targetPath = Path.Combine(sliceDirectory, filename);
            // Overwrites files left in the slice folder by an earlier export.
            File.Copy(renderedFile.Path, targetPath, overwrite: true);
            // The record copy keeps every other property and points to the exported file.
            copiedFiles.Add(renderedFile with { Filename = filename, Path = targetPath });
        }

        // No main images are passed at this point, so the document reports none generated and
        // lists the specification filenames.
        var json = CreateConfirmedFactsJson(input, facts);
        await File.WriteAllBytesAsync(factsPath, json, token).ConfigureAwait(false);
        // The result keeps the rendered data but replaces Files with the copies and records the
        // absolute root and facts path.
        return rendered with
        {
            Root = Path.GetFullPath(destinationDirectory),
            Files = copiedFiles,
            Completed = true,
            FactsPath = factsPath
        };
    }

    public static async Task RewriteAfterMainImagesAsync(
        string? factsPath,
        DetailProductionFolderInput input,
        DetailProductionFacts facts,
        IReadOnlyList<MainImageFile> mainImages,
        CancellationToken token = default)
    {
        // Only refreshes a facts file that an earlier export created; otherwise it returns
        // quietly.
        if (string.IsNullOrWhiteSpace(factsPath) || !File.Exists(factsPath))
        {
            return;
        }
        var json = CreateConfirmedFactsJson(input, facts, mainImages);
        // A random suffix keeps concurrent rewrites from sharing a temporary file.
        var temporary = factsPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporary, json, token).ConfigureAwait(false);
            // The facts file is replaced only after the new content has been fully written.
            File.Move(temporary, factsPath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if the write, cancellation or move left it behind.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static string SafeName(string name)
    {
        // Invalid filename and control characters become '_', and surrounding spaces and dots are
        // trimmed; for example, "A/B." becomes "A_B".
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "商品详情" : name)
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || char.IsControl(ch) ? '_' : ch)
            .ToArray()).Trim(' ', '.');
        // Names longer than 80 characters are cut to their first 80.
        return safe.Length <= 80 ? safe : safe[..80];
    }
}
