/*
 * Stores a list of drafts as one JSON file, validating it both after reading and before writing.
 * Writes go to a uniquely named temporary file beside the target, which is then moved over the
 * target, and the temporary file is deleted if that fails. Null content, malformed JSON or any
 * rule break surfaces as InvalidOperationException.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>Atomically persists multi-variant Director drafts.</summary>
public sealed class DirectorSessionJournal
{
    private readonly string _path;
    public DirectorSessionJournal(string path) { _path = path; }
    public List<DirectorSessionDraft> Read()
    {
        // A missing file reads as an empty list rather than an error.
        if (!File.Exists(_path)) return [];
        try
        {
            // A JSON literal null yields null and is rejected here; this and Validate errors are
            // not JsonException, so they pass the catch unwrapped.
            var drafts = JsonSerializer.Deserialize<List<DirectorSessionDraft>>(File.ReadAllText(_path)) ?? throw new InvalidOperationException("搭配方案记录为空。");
            Validate(drafts); return drafts;
        }
        catch (JsonException error) { throw new InvalidOperationException("搭配方案记录损坏，请保留文件并检查原任务。", error); }
    }
    public void Write(IReadOnlyList<DirectorSessionDraft> drafts)
    {
        Validate(drafts);
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("搭配方案记录路径无效。"));
        // The random suffix keeps concurrent writers from sharing one temporary file.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(drafts)); File.Move(temp, _path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static void Validate(IReadOnlyList<DirectorSessionDraft> drafts)
    {
        // Each draft needs nonblank garment and style, a GUID key, Count 1–20 (at most 6 under
        // workflow 2), 1–8 distinct nonblank sources, a known gender, a model reference and at
        // most 8 distinct nonblank saved item ids; keys must be unique, so a version-2 draft with
        // Count 7 fails.
        if (drafts.Count > 500 || drafts.Any(d => string.IsNullOrWhiteSpace(d.Garment) || string.IsNullOrWhiteSpace(d.Style) || !Guid.TryParse(d.Key, out _) || d.Count is < 1 or > 20 || d.Sources is not { Length: > 0 and <= 8 } || d.WorkflowVersion is not (1 or 2) || (d.WorkflowVersion == 2 && d.Count > 6) || d.Sources.Any(string.IsNullOrWhiteSpace) || d.Sources.Distinct().Count() != d.Sources.Length || d.Gender is not ("MALE" or "FEMALE") || d.ModelReference is null || d.SavedItemIds is not { Length: <= 8 } || d.SavedItemIds.Any(string.IsNullOrWhiteSpace) || d.SavedItemIds.Distinct().Count() != d.SavedItemIds.Length)
            || drafts.Select(d => d.Key).Distinct().Count() != drafts.Count) throw new InvalidOperationException("搭配方案记录包含无效或重复的请求。");
    }
}
