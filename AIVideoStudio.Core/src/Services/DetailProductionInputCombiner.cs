/*
 * Merges several scanned inputs into one by renumbering file and image ids and placing each
 * source's paths under its prefix folder. Sources are processed in order. Each source gets its own
 * old-to-new id maps, which rewrite its files first and then its documents and images. The merged
 * file list is then fingerprinted. SelectImages narrows a single input to a chosen subset of its
 * images.
 */
namespace AIVideoStudio.Core.Services;

public static class DetailProductionInputCombiner
{
    /// <summary>
    /// The original input goes first, so its root and suggested name carry into the merged result.
    /// </summary>
    public static DetailProductionFolderInput Combine(DetailProductionFolderInput original, DetailProductionFolderInput supplemental) => CombineMany([("商品资料", original), ("补充资料", supplemental)]);

    public static DetailProductionFolderInput CombineMany(IReadOnlyList<(string Prefix, DetailProductionFolderInput Input)> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0) throw new ArgumentException("至少需要一份商品资料输入。", nameof(sources));
        foreach (var source in sources)
        {
            ArgumentNullException.ThrowIfNull(source.Input);
            if (source.Prefix.Contains("..", StringComparison.Ordinal)) throw new ArgumentException("资料前缀无效。", nameof(sources));
        }
        var combinedFiles = new List<DetailProductionSourceFile>(sources.Sum(source => source.Input.Files.Count));
        var combinedDocuments = new List<DetailProductionDocument>(sources.Sum(source => source.Input.Documents.Count));
        var combinedImages = new List<DetailProductionImage>(sources.Sum(source => source.Input.Images.Count));
        // File ids come from the merged list length and image ids from this counter, so both run
        // across all sources; with sources holding 2 and 1 files, the ids are F001, F002 and F003.
        var imageIndex = 0;
        foreach (var (prefix, input) in sources)
        {
            // The id maps are rebuilt for each source, so the same old id in two sources maps
            // separately, while a duplicate id within one source makes Add throw.
            var fileIds = new Dictionary<string, string>(StringComparer.Ordinal);
            var imageIds = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var file in input.Files)
            {
                var newId = $"F{combinedFiles.Count + 1:000}";
                fileIds.Add(file.FileId, newId);
                foreach (var id in file.ImageIds) imageIds.Add(id, $"IMG{++imageIndex:000}");
                var relative = string.IsNullOrEmpty(prefix) ? file.RelativePath.Replace('\\', '/') : $"{prefix.Replace('\\', '/').Trim('/')}/{file.RelativePath.Replace('\\', '/')}";
                // 合并后的相对路径表达资料分组，不能再用原始文件系统路径重新解析所属输入。
                // 文件身份完全来自当前扫描清单；绝不能通过 FileExists 反向确认压缩包成员。
                combinedFiles.Add(file with { FileId = newId, RelativePath = relative, ImageIds = file.ImageIds.Select(id => imageIds[id]).ToArray() });
            }
            // Documents and images must reference files listed in the same input, or the
            // dictionary lookup throws KeyNotFoundException.
            combinedDocuments.AddRange(input.Documents.Select(document => document with { FileId = fileIds[document.FileId], RelativePath = string.IsNullOrEmpty(prefix) ? document.RelativePath.Replace('\\', '/') : $"{prefix.Replace('\\', '/').Trim('/')}/{document.RelativePath.Replace('\\', '/')}" }));
            combinedImages.AddRange(input.Images.Select(image => image with { FileId = fileIds[image.FileId], ImageId = imageIds[image.ImageId] }));
        }
        // The fingerprint covers the new prefixed paths, so it differs from the fingerprint of any
        // single source.
        var totalFingerprint = DetailProductionFingerprints.ForFiles(combinedFiles);
        return new DetailProductionFolderInput(sources[0].Input.Root, sources[0].Input.SuggestedName, totalFingerprint, combinedFiles, combinedDocuments, combinedImages);
    }

    public static DetailProductionFolderInput SelectImages(
        DetailProductionFolderInput input,
        IReadOnlySet<string> selectedImageIds)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(selectedImageIds);
        var known = input.Images.Select(image => image.ImageId)
            .ToHashSet(StringComparer.Ordinal);
        // An empty selection and ids outside this scan both throw; the kept images stay in their
        // original order.
        if (selectedImageIds.Count == 0 || selectedImageIds.Any(id => !known.Contains(id)))
            throw new ArgumentException("请选择至少一张当前商品图片；图片编号必须来自本次扫描。", nameof(selectedImageIds));

        // 只保留被用户显式选中的图片。
        return input with
        {
            Images = input.Images.Where(image => selectedImageIds.Contains(image.ImageId)).ToArray()
        };
    }
}
