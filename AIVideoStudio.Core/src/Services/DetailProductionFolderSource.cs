namespace AIVideoStudio.Core.Services;

/// <summary>
/// The reader's view of an input folder: every examined file together with
/// the documents and images that were taken from it.
/// </summary>
public sealed record DetailProductionFolderInput(
    string Root,
    string SuggestedName,
    string Fingerprint,
    IReadOnlyList<DetailProductionSourceFile> Files,
    IReadOnlyList<DetailProductionDocument> Documents,
    IReadOnlyList<DetailProductionImage> Images)
{
    /// <summary>
    /// An empty file list is never complete. A file counts only when its state is exactly "READ"
    /// and it was actually read; either check failing marks it incomplete.
    /// </summary>
    public bool IsComplete => Files.Count > 0 && Files.All(file => file.State == "READ" && file.WasRead);

    /// <summary>
    /// Lists the same files that make IsComplete false, one per file as path, full-width colon,
    /// then the error or a fixed fallback message when Error is null.
    /// </summary>
    public IReadOnlyList<string> Problems =>
        Files.Where(file => file.State != "READ" || !file.WasRead)
            .Select(file => file.RelativePath + "：" + (file.Error ?? "文件未读取"))
            .ToArray();

    /// <summary>
    /// Keeps only the roles of images that are still part of this input, so role evidence for a
    /// removed image is not carried on.
    /// </summary>
    public IReadOnlyList<DetailProductionImageRole> WithoutUnusedRoleEvidence(IReadOnlyList<DetailProductionImageRole> roles)
    {
        var images = Images.Select(image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        return roles.Where(role => images.Contains(role.ImageId)).ToArray();
    }
}

/// <summary>
/// A deterministic slice of the document catalogue.  The chunk id combines
/// the source file id with the part number.
/// </summary>
public sealed record DetailProductionDocumentChunk(
    string FileId,
    string RelativePath,
    int Part,
    int PartCount,
    string Text)
{
    /// <summary>
    /// Part is zero-padded to three digits, so file "a" part 7 gives "a-P007".
    /// </summary>
    public string ChunkId => $"{FileId}-P{Part:000}";
}
