/*
 * Rewrites a job record's absolute paths after its work directory has moved. Resolve serializes
 * the record to a JSON tree, and RebaseNode and RebaseValue walk every object and array
 * recursively. Each string that is a fully qualified path at or under the old directory is
 * replaced with the same relative path under target, and the tree is deserialized back. The
 * original record is returned unchanged if the directory is blank, already equals target, target
 * is missing, or the old folder name is not the job id. It is also returned unchanged if any file
 * still present at its old path lacks a same-sized copy at the new one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// Jobs retain absolute artefact paths while only the top-level workspace changes.
public static class JobPathRelocation
{
    public static AIVideoStudio.Core.Models.JobRecord Resolve(
        AIVideoStudio.Core.Models.JobRecord record, string target, System.Text.Json.JsonSerializerOptions options)
    {
        if (string.IsNullOrWhiteSpace(record.WorkDirectory)) return record;
        // Both sides are made absolute and stripped of a trailing separator so the equality and
        // prefix tests compare like with like, ignoring case.
        string old = Path.TrimEndingDirectorySeparator(Path.GetFullPath(record.WorkDirectory));
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        if (old.Equals(target, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(target)
            || !Path.GetFileName(old).Equals(record.Id, StringComparison.OrdinalIgnoreCase)) return record;
        JsonNode document = JsonSerializer.SerializeToNode(record, options)!;
        bool safe = true;
        RebaseNode(document);
        if (!safe) return record;
        return JsonSerializer.Deserialize<AIVideoStudio.Core.Models.JobRecord>(document, options)!;

        void RebaseNode(JsonNode current)
        {
            if (current is JsonObject obj)
            {
                // The properties are snapshotted because the replace callback assigns into obj
                // during the loop.
                foreach (var pair in obj.ToArray())
                    RebaseValue(pair.Value, value => obj[pair.Key] = value);
                return;
            }
            if (current is JsonArray array)
                for (int index = 0; index < array.Count; index++)
                {
                    // A per-iteration copy of the index keeps each callback writing to its own
                    // slot.
                    int captured = index;
                    RebaseValue(array[index], value => array[captured] = value);
                }
        }

        void RebaseValue(JsonNode? value, Action<JsonNode?> replace)
        {
            string? absolute = null;
            if (value is JsonValue scalar
                && scalar.TryGetValue<string>(out string? text))
            {
                try
                {
                    if (Path.IsPathFullyQualified(text))
                        absolute = Path.GetFullPath(text);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
                {
                }
            }
            if (value is JsonValue candidate
                && candidate.TryGetValue<string>(out string? mappedPath)
                && absolute is not null
                && (absolute.Equals(old, StringComparison.OrdinalIgnoreCase)
                    || absolute.StartsWith(old + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                string replacement = target + absolute[old.Length..];
                // Rebase a retained path only when the copy matches in size; never let a
                // stale sibling be resumed.
                if (File.Exists(mappedPath))
                {
                    if (!File.Exists(replacement) || new FileInfo(mappedPath).Length != new FileInfo(replacement).Length)
                        safe = false;
                }
                replace(JsonValue.Create(replacement));
            }
            else if (value is JsonObject or JsonArray) RebaseNode(value);
        }
    }
}
