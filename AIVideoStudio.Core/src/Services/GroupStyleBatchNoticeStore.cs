/*
 * Remembers, per style id, the key under which a group-style batch notice was last dismissed,
 * persisted as one JSON object in a single file. Identity derives that key from the current
 * batches, so a notice stays hidden only while the same batches, selections and attempts are
 * pending.
 */
namespace AIVideoStudio.Core.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class GroupStyleBatchNoticeStore
{
    private readonly string _path;
    private readonly Dictionary<string, string> _dismissed;

    public GroupStyleBatchNoticeStore(string path)
    {
        _path = path;
        try
        {
            // A missing, unreadable or malformed file, or JSON null, all start with an empty map.
            _dismissed = !File.Exists(path) ? new() :
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception error) when (error is IOException or JsonException)
        {
            _dismissed = new();
        }
    }

    /// <summary>
    /// Dismissal holds only for the exact key saved; any new key for the style shows the notice
    /// again.
    /// </summary>
    public bool IsDismissed(string styleId, string key) =>
        _dismissed.TryGetValue(styleId, out var saved) && saved == key;

    public void Dismiss(string styleId, string key)
    {
        // Memory is updated first, and the whole map is rewritten through a temporary file and a
        // rename.
        _dismissed[styleId] = key;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_dismissed));
        File.Move(temporary, _path, true);
    }

    public static string Identity(IEnumerable<JsonElement> batches)
    {
        // Batches and their items are sorted by id with ordinal comparison, so input order does
        // not change the result; a missing or non-integer attempt counts as 0.
        var ordered = batches.OrderBy(batch => Text(batch, "batch_id"), StringComparer.Ordinal).Select(batch =>
            new { batch = Text(batch, "batch_id"), selections = (batch.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array ?
                items.EnumerateArray() : Enumerable.Empty<JsonElement>())
                .OrderBy(item => Text(item, "selection_id"), StringComparer.Ordinal).Select(item =>
                    new { selection = Text(item, "selection_id"), attempt = item.TryGetProperty("attempt", out var attemptValue) && attemptValue.TryGetInt32(out var number) ? number : 0 }).ToArray() });
        // Hashing the canonical JSON gives a key that changes whenever a batch or selection is
        // added or removed, or an attempt number changes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ordered))));
    }

    /// <summary>
    /// Returns "" when the field is absent or not a JSON string, so such entries sort and hash as
    /// an empty id.
    /// </summary>
    internal static string Text(JsonElement item, string field) =>
        item.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
