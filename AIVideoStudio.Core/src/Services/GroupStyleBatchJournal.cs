/*
 * Keeps one JSON file per batch in a directory: Save writes the preview with its batch id added,
 * Load returns every stored preview, and Acknowledge deletes a batch's file, so a preview persists
 * across restarts until it is acknowledged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>Durably retains every selection preview until its explicit local acknowledgement.</summary>
public sealed class GroupStyleBatchJournal
{
    private readonly string _directory;

    public GroupStyleBatchJournal(string directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// Hashing the batch id gives a fixed-length hex file name for any id, and the same id always
    /// maps to the same file, so a later Save replaces the earlier one.
    /// </summary>
    private string FileName(string batch) => Path.Combine(
        _directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(batch))) + ".json");

    public void Save(string batch, JsonElement preview)
    {
        Directory.CreateDirectory(_directory);
        // The stored copy carries its own batch_id, since the hashed file name cannot be turned
        // back into the id.
        var node = JsonNode.Parse(preview.GetRawText())!.AsObject();
        node["batch_id"] = batch;
        var path = FileName(batch);
        // Writing to a uniquely named .tmp file first means readers see either the old file or the
        // complete new one; the .tmp suffix also keeps it out of Load's "*.json" listing.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, node);
                // Flush(true) pushes the bytes to disk before the rename, so the moved file is not
                // left empty after a crash.
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Only reached with the file still present when the write or move failed; a successful
            // move leaves nothing to delete.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public List<JsonElement> Load()
    {
        var elements = new List<JsonElement>();
        if (!Directory.Exists(_directory))
        {
            return elements;
        }
        // Any unreadable or malformed file here makes Load throw rather than skip it.
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Clone detaches the element from the document that is disposed at the end of this
            // iteration.
            elements.Add(document.RootElement.Clone());
        }
        return elements;
    }

    public void Acknowledge(string batch)
    {
        try
        {
            // Deleting an absent file does not throw, and a missing directory is ignored, so
            // acknowledging twice or before any Save does nothing.
            File.Delete(FileName(batch));
        }
        catch (DirectoryNotFoundException)
        {
        }
    }
}
