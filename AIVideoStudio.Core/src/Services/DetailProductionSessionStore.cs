using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The detail-production product list of one account scope (folders, template ids and checks),
/// saved so the page can be restored on the next start.
/// </summary>
public static class DetailProductionSessionStore
{
    public static string PathFor(string dataRoot, string accountScope) =>
        Path.Combine(Path.GetFullPath(dataRoot), "detail-production", accountScope, "session.json");

    /// <summary>
    /// A missing, unreadable or malformed file reads as no session, so the page opens empty.
    /// </summary>
    public static DetailProductionSession? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<DetailProductionSession>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a temporary sibling and moved over the old file, so a reader never sees half a
    /// session.
    /// </summary>
    public static void Save(string path, DetailProductionSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(session with { UpdatedAt = DateTimeOffset.UtcNow }), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
