/*
 * Keeps, for each style id, the ordered list of background ids last chosen. The map is loaded once
 * from a JSON file under the app root when the class is first used, and the whole file is
 * rewritten on every Remember. One lock guards both reading and writing, and file errors are
 * logged without interrupting callers.
 */
using System.Text.Json;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// 按风格记住已选背景的排列顺序，同一风格再次打开时按原顺序预填。
/// </summary>
internal static class StyleBackgroundMemory
{
    private static readonly object Gate = new();
    private static Dictionary<string, List<string>> map = Load();
    private static string FilePath =>
        Path.Combine(AppPaths.RootDirectory, "style-background-selection.json");

    public static IReadOnlyList<string> Recall(string styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId)) return Array.Empty<string>();
        lock (Gate)
            return map.TryGetValue(styleId, out var ids) ? ids.ToArray() : Array.Empty<string>();
    }

    public static void Remember(string styleId, IEnumerable<string> ids)
    {
        if (string.IsNullOrWhiteSpace(styleId)) return;
        // Drops blank ids and later duplicates while keeping first-seen order. For example, ["a",
        // "b", "a", " "] becomes ["a", "b"].
        var unique = (ids ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        lock (Gate)
        {
            // An empty selection removes the style rather than storing an empty list.
            if (unique.Count == 0) map.Remove(styleId);
            else map[styleId] = unique;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Written inside the lock so concurrent saves cannot interleave. If writing fails,
                // the in-memory map still holds the new order for this session.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(map));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Write($"保存风格背景顺序失败：{ex.Message}");
            }
        }
    }

    private static Dictionary<string, List<string>> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new(StringComparer.Ordinal);
            // A file containing JSON null yields an empty map; loaded data is copied into an
            // ordinal-keyed dictionary, matching the other paths.
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(
                File.ReadAllText(FilePath)) is { } loaded
                ? new(loaded, StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logger.Write($"读取风格背景顺序失败，按默认处理：{ex.Message}");
            return new(StringComparer.Ordinal);
        }
    }
}
