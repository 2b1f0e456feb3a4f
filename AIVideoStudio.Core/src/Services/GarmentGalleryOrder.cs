/*
 * Keeps the display order of gallery keys, newest batch first, and a map from result ids to the
 * key each one belongs to. Both are saved as JSON after every change. A missing or malformed file
 * starts an empty order.
 */
using System.IO; using System.Text.Json;
namespace AIVideoStudio.Core.Services;
public sealed class GarmentGalleryOrder
{
    private readonly string _file; private State _state = new(new(), new());
    public GarmentGalleryOrder(string file) { _file = file;
        if (File.Exists(file)) try { _state = JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? _state; }
        catch (JsonException) { }
    }
    public void AddBatch(IEnumerable<string> keys)
    { var fresh = keys.Distinct().Where(x => !_state.Slots.Contains(x)).ToList(); if (fresh.Count == 0) return;
      _state.Slots.InsertRange(0, fresh); Save(); }
    public void BindResult(string key, string look) { if (string.IsNullOrEmpty(look)) return;
        // An empty result id is ignored. Binding to a key that has no slot adds the key at the
        // front first.
        if (!_state.Slots.Contains(key)) AddBatch([key]); _state.Results[look] = key; Save(); }
    /// <summary>
    /// For a result, the id is first mapped to its key through the out parameter. A result with no
    /// mapping, or a key with no slot, sorts last with int.MaxValue.
    /// </summary>
    public int Position(string id, bool result) => result && !_state.Results.TryGetValue(id, out id) ? int.MaxValue
        : _state.Slots.IndexOf(id) is { } i && i >= 0 ? i : int.MaxValue;
    public string Slot(string id, bool result)
        => result ? _state.Results.GetValueOrDefault(id, id) : id;
    private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // The state is written to a temporary file and then moved over the target, so the previous
        // file is replaced only after the write has finished.
        var tmp = _file + ".new"; File.WriteAllText(tmp, JsonSerializer.Serialize(_state)); File.Move(tmp, _file, true); }
    private sealed record State(List<string> Slots, Dictionary<string, string> Results);
}
