using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The confirmed or analysed facts of one product, saved together with the folder input they
/// describe. Reading them for a changed input carries over only what still maps to the same files
/// (DetailProductionFactsRebaser).
/// </summary>
public static class DetailProductionFactsStore
{
    private sealed record StoredFacts(DetailProductionFolderInput Input, DetailProductionFacts Facts);

    /// <summary>
    /// Null when nothing was saved yet or the file can't be read.
    /// </summary>
    public static async Task<DetailProductionFacts?> ReadAsync(string path, DetailProductionFolderInput current, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!File.Exists(path)) return null;
        StoredFacts? stored;
        try
        {
            await using var stream = File.OpenRead(path);
            stored = await JsonSerializer.DeserializeAsync<StoredFacts>(stream, cancellationToken: token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
        if (stored?.Facts is null || stored.Input is null) return null;
        return string.Equals(stored.Input.Fingerprint, current.Fingerprint, StringComparison.Ordinal)
            ? stored.Facts
            : DetailProductionFactsRebaser.Rebase(stored.Facts, stored.Input, current);
    }

    /// <summary>
    /// Nothing is written without facts. The file is replaced in one move.
    /// </summary>
    public static async Task SaveAsync(string path, DetailProductionFolderInput? input, DetailProductionFacts? facts, CancellationToken token)
    {
        if (facts is null || input is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(new StoredFacts(input, facts)), new UTF8Encoding(false), token).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
