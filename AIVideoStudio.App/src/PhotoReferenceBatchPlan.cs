namespace AIVideoStudio.App;

/// <summary>
/// How a reference-photo batch turns into image jobs. For every chunk of references a
/// replicate-first job takes the whole chunk with one image per reference; with variations each
/// reference gets its own job of <see cref="Variations"/> images; with neither, each reference
/// still gets one single-image job.
/// </summary>
public sealed record PhotoReferenceBatchPlan(bool ReplicateFirst, int Variations, int SelectedCount)
{
    /// <summary>A variation job is one image job, which makes 1–30 images; 0 means no variations.</summary>
    public static int ClampVariations(int variations) => Math.Clamp(variations, 0, 30);

    /// <summary>Images made from one reference.</summary>
    public int PerReference => ReplicateFirst || Variations > 0
        ? (ReplicateFirst ? 1 : 0) + Variations
        : 1;

    /// <summary>Images made for one garment unit from all selected references.</summary>
    public int TotalPerUnit => SelectedCount * PerReference;

    public int TotalShots(int units) => TotalPerUnit * units;

    /// <summary>Jobs for one unit: one replicate job a chunk, and one job a reference for variations or single images.</summary>
    public int TaskCount(int referenceCount, int chunkCount) =>
        (ReplicateFirst ? chunkCount : 0) + (Variations > 0 || !ReplicateFirst ? referenceCount : 0);

    /// <summary>The references in order, split into chunks of at most <paramref name="size"/>.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Chunk(IReadOnlyList<string> references, int size) =>
        references.Chunk(size).Select(chunk => (IReadOnlyList<string>)chunk).ToList();
}
