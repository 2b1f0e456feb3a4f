/*
 * Carries extracted detail facts from an earlier folder snapshot over to a newer one by
 * translating old file and image ids into new ones. Files are matched first, and images are
 * matched only inside files that matched. The two id maps are merged into one lookup, which every
 * fact, row, color, role, attribute, conflict and coverage list is rebased through. Anything that
 * cites an unmapped id is dropped rather than kept stale. A copy of the input record is returned.
 */
namespace AIVideoStudio.Core.Services;

public static class DetailProductionFactsRebaser
{
    public static DetailProductionFacts Rebase(DetailProductionFacts facts, DetailProductionFolderInput previous, DetailProductionFolderInput current)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var oldFile in previous.Files)
        {
            // Ordinal relative path, byte length, state and case-insensitive SHA-256 must all
            // agree. Zero or several candidates leave the old id unmapped, so ambiguous duplicates
            // lose their facts.
            var matches = current.Files.Where(file => string.Equals(oldFile.RelativePath, file.RelativePath, StringComparison.Ordinal) && oldFile.LengthBytes == file.LengthBytes && oldFile.State == file.State && string.Equals(oldFile.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1) files[oldFile.FileId] = matches[0].FileId;
        }
        var images = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var oldImage in previous.Images)
        {
            // An image whose file did not carry over is skipped, so an image is only matched
            // against images of its own rebased file.
            if (!files.TryGetValue(oldImage.FileId, out var newFileId)) continue;
            var matches = current.Images.Where(image => image.FileId == newFileId && image.PageNumber == oldImage.PageNumber && string.Equals(image.Sha256, oldImage.Sha256, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1) images[oldImage.ImageId] = matches[0].ImageId;
        }
        // If a file id and an image id are the same string, ToDictionary throws ArgumentException
        // on the duplicate key.
        var sources = files.Concat(images).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // User-entered evidence maps to itself, so it survives every rebase.
        sources["USER"] = "USER";
        DetailProductionValue? Map(DetailProductionValue value)
        {
            // Null means drop. A value is dropped if it has no evidence, or if even one evidence
            // item cites an unmapped source. For example, evidence from F1 and F2 where only F1
            // matched drops the whole value.
            if (value.Evidence.Count == 0 || value.Evidence.Any(item => !sources.ContainsKey(item.SourceId))) return null;
            return value with { Evidence = value.Evidence.Select(item => item with { SourceId = sources[item.SourceId] }).ToArray() };
        }
        string? SourceId(string id) => sources.TryGetValue(id, out var mapped) ? mapped : null;
        var fields = facts.Fields.Select(pair => (pair.Key, Value: Map(pair.Value))).Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.Ordinal);
        var sizes = facts.SizeTable.Select(row =>
        {
            var size = Map(row.Size);
            // A row whose size label cannot be rebased is dropped whole. Its measurements are
            // otherwise filtered one by one.
            if (size is null) return null;
            var measurements = row.Measurements.Select(pair => (pair.Key, Value: Map(pair.Value))).Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.Ordinal);
            return new DetailProductionSizeRow(size, measurements);
        }).Where(row => row is not null).Cast<DetailProductionSizeRow>().ToArray();
        var colors = facts.Colors.Select(color =>
        {
            var name = Map(color.Name);
            var image = SourceId(color.ImageId);
            // A color survives only if both its name and its image id rebase.
            return name is not null && image is not null ? color with { Name = name, ImageId = image } : null;
        }).Where(color => color is not null).Cast<DetailProductionColor>().ToArray();
        var roles = facts.ImageRoles.Select(role => SourceId(role.ImageId) is { } image ? role with { ImageId = image } : null).Where(role => role is not null).Cast<DetailProductionImageRole>().ToArray();
        // Null attribute and sale-size lists are treated as empty, so the result always holds
        // arrays for both.
        var attributes = (facts.Attributes ?? Array.Empty<DetailProductionAttribute>()).Select(item => Map(item.Value) is { } value ? item with { Value = value } : null).Where(item => item is not null).Cast<DetailProductionAttribute>().ToArray();
        var saleSizes = (facts.SaleSizes ?? Array.Empty<DetailProductionValue>()).Select(Map).Where(value => value is not null).Cast<DetailProductionValue>().ToArray();
        var conflicts = facts.Conflicts.Select(item =>
        {
            var ids = item.SourceIds.Select(SourceId).ToArray();
            // A conflict is kept only when every one of its source ids maps. Partially mappable
            // conflicts are dropped.
            return ids.All(id => id is not null) ? item with { SourceIds = ids.Cast<string>().ToArray() } : null;
        }).Where(item => item is not null).Cast<DetailProductionConflict>().ToArray();
        // Covered ids are deduplicated after mapping, because two old files with equal path, size,
        // state and hash can both map to the same new id.
        return facts with
        {
            Fields = fields,
            SizeTable = sizes,
            Colors = colors,
            ImageRoles = roles,
            Attributes = attributes,
            SaleSizes = saleSizes,
            Conflicts = conflicts,
            CoveredDocuments = facts.CoveredDocuments.Select(SourceId).Where(id => id is not null).Cast<string>().Distinct(StringComparer.Ordinal).ToArray(),
            CoveredImages = facts.CoveredImages.Select(SourceId).Where(id => id is not null).Cast<string>().Distinct(StringComparer.Ordinal).ToArray()
        };
    }
}
