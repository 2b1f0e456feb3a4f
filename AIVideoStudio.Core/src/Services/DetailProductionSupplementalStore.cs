namespace AIVideoStudio.Core.Services;

/// <summary>
/// Copies the images and documents a user adds to a product into its supplemental folder, which
/// the folder reader then reads beside the product folder.
/// </summary>
public static class DetailProductionSupplementalStore
{
    public static async Task ImportAsync(IReadOnlyList<string> paths, string supplementalDirectory, CancellationToken token)
    {
        Directory.CreateDirectory(supplementalDirectory);
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) throw new FileNotFoundException("补充资料不存在：" + Path.GetFileName(path), path);
            var name = Path.GetFileName(path);
            var target = Path.Combine(supplementalDirectory, name);
            // A name already taken by a file of another length gets -2, -3 and so on; a file of the
            // same name and length counts as the same file and replaces its copy.
            for (var index = 2; File.Exists(target) && new FileInfo(target).Length != new FileInfo(path).Length; index++)
                target = Path.Combine(supplementalDirectory, $"{Path.GetFileNameWithoutExtension(name)}-{index}{Path.GetExtension(name)}");
            await using var source = File.OpenRead(path);
            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            await source.CopyToAsync(output, token).ConfigureAwait(false);
        }
    }
}
