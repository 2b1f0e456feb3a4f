// Stands in for the cloud backend's storage (its database and object storage), which cannot be had
// here: JSON documents keyed by owner scope and route path, kept in <data>/documents.json, and
// uploaded bytes kept by their SHA-256 in <data>/blobs/.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class DocumentStore
{
    readonly string _root;
    readonly string _file;
    readonly object _gate = new();
    readonly Dictionary<string, JsonObject> _documents = new(StringComparer.Ordinal);
    long _sequence;

    public DocumentStore(string root)
    {
        _root = root;
        Directory.CreateDirectory(Path.Combine(root, "blobs"));
        _file = Path.Combine(root, "documents.json");
        if (File.Exists(_file))
        {
            var saved = JsonNode.Parse(File.ReadAllText(_file))!.AsObject();
            foreach (var (key, value) in saved)
                if (value is JsonObject document)
                {
                    _documents[key] = document.DeepClone().AsObject();
                    _sequence = Math.Max(_sequence, document["_seq"]?.GetValue<long>() ?? 0);
                }
        }
    }

    static string Key(string scope, string path) => scope + "|" + path.Trim('/');

    /// <summary>A copy of the document at the path, or null.</summary>
    public JsonObject? Get(string scope, string path)
    {
        lock (_gate) return _documents.TryGetValue(Key(scope, path), out var d) ? d.DeepClone().AsObject() : null;
    }

    /// <summary>Stores a copy of the document; a new one gets the next order number.</summary>
    public JsonObject Put(string scope, string path, JsonObject document)
    {
        lock (_gate)
        {
            var key = Key(scope, path);
            var copy = document.DeepClone().AsObject();
            if (_documents.TryGetValue(key, out var old) && old["_seq"] is { } seq) copy["_seq"] = seq.GetValue<long>();
            else copy["_seq"] = ++_sequence;
            _documents[key] = copy;
            Save();
            return copy.DeepClone().AsObject();
        }
    }

    /// <summary>Removes the document and everything below it; true when something was there.</summary>
    public bool Delete(string scope, string path)
    {
        lock (_gate)
        {
            var key = Key(scope, path);
            var below = _documents.Keys.Where(k => k == key || k.StartsWith(key + "/", StringComparison.Ordinal)).ToList();
            foreach (var k in below) _documents.Remove(k);
            if (below.Count > 0) Save();
            return below.Count > 0;
        }
    }

    /// <summary>The documents one segment below the path, oldest first, each with its own path.</summary>
    public List<(string Path, JsonObject Document)> Children(string scope, string path)
    {
        var prefix = Key(scope, path) + "/";
        lock (_gate)
            return _documents
                .Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal) && p.Key.IndexOf('/', prefix.Length) < 0)
                .OrderBy(p => p.Value["_seq"]?.GetValue<long>() ?? 0)
                .Select(p => (p.Key[(scope.Length + 1)..], p.Value.DeepClone().AsObject()))
                .ToList();
    }

    /// <summary>Whether any document lies below the path.</summary>
    public bool HasBelow(string scope, string path)
    {
        var prefix = Key(scope, path) + "/";
        lock (_gate) return _documents.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal));
    }

    public string SaveBlob(byte[] data)
    {
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var path = BlobPath(sha);
        if (!File.Exists(path))
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, overwrite: true);
        }
        return sha;
    }

    public byte[]? ReadBlob(string? sha)
        => sha is { Length: 64 } && sha.All(Uri.IsHexDigit) && File.Exists(BlobPath(sha)) ? File.ReadAllBytes(BlobPath(sha)) : null;

    string BlobPath(string sha) => Path.Combine(_root, "blobs", sha.ToLowerInvariant());

    void Save()
    {
        var all = new JsonObject();
        foreach (var (key, value) in _documents) all[key] = value.DeepClone();
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, all.ToJsonString());
        File.Move(temporary, _file, overwrite: true);
    }

    /// <summary>The document as served: without the store's own fields (those starting with "_").</summary>
    public static JsonObject Public(JsonObject document)
    {
        var copy = new JsonObject();
        foreach (var (key, value) in document)
            if (!key.StartsWith('_')) copy[key] = value?.DeepClone();
        return copy;
    }
}
