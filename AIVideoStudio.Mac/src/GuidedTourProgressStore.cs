using System.Text.Json;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// Saves guided tour progress in one JSON file, one <see cref="GuidedTourDocument"/> per scope
/// (the signed-in identity), so two accounts on one machine keep their own progress.
/// </summary>
internal sealed class GuidedTourProgressStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The scope's document, or a new one when the file or the scope has none yet.</summary>
    public GuidedTourDocument Load(string? scope)
    {
        return ReadAll().TryGetValue(scope ?? "", out var document) && document is not null ? document : new GuidedTourDocument();
    }

    /// <summary>Replaces the scope's document; the file is written whole through a temporary file.</summary>
    public void Save(string? scope, GuidedTourDocument document)
    {
        var all = ReadAll();
        all[scope ?? ""] = document;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(all, Options));
        File.Move(temporary, path, overwrite: true);
    }

    private Dictionary<string, GuidedTourDocument?> ReadAll()
    {
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        try
        {
            return new(JsonSerializer.Deserialize<Dictionary<string, GuidedTourDocument?>>(File.ReadAllText(path)) ?? [], StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // A damaged file counts as empty; the next save writes a fresh one.
            return new(StringComparer.Ordinal);
        }
    }
}
