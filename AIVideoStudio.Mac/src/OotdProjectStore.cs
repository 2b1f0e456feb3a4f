using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>The OOTD workspace as last saved: inputs, the plan and every look card.</summary>
public sealed class OotdProjectState
{
    public int InputMode { get; set; }
    public int DurationSeconds { get; set; } = 10;
    public int LookCount { get; set; } = 5;
    public string? IdentityPath { get; set; }
    public List<string> AssetPaths { get; set; } = [];
    public bool MusicEnabled { get; set; } = true;
    public string? MusicTrackId { get; set; }
    public string MusicTrackTitle { get; set; } = "";
    public JsonObject? Recipe { get; set; }
    public JsonArray? Plans { get; set; }
    public JsonNode? Novelty { get; set; }
    public List<OotdProjectScene> Scenes { get; set; } = [];
}

/// <summary>One look card: its generated image and video and their status text.</summary>
public sealed class OotdProjectScene
{
    public int Number { get; set; }
    public string Persona { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string Status { get; set; } = "";
    public string VideoPath { get; set; } = "";
    public string VideoStatus { get; set; } = "";
}

/// <summary>{data}/ootd/project.json: the one OOTD project restored when the workspace opens.</summary>
public static class OotdProjectStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppPaths.RootDirectory, "ootd", "project.json");

    /// <summary>The saved project, or null when none was saved.</summary>
    public static OotdProjectState? Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<OotdProjectState>(File.ReadAllText(FilePath), Options) : null;

    /// <summary>Written to a temporary file and moved over the old one, so a failed write keeps it.</summary>
    public static void Save(OotdProjectState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, Options));
        File.Move(temporary, FilePath, true);
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
