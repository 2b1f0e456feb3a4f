using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>One image of the long-video workspace; Role is the use the analysis found for it.</summary>
public sealed class LongVideoImageTile(string path)
{
    public string Path { get; } = path;
    public string Role { get; set; } = "待分析";
    public bool IsSelected { get; set; }
}

/// <summary>What one long-video project has generated so far, saved beside its analysis.</summary>
public sealed class LongVideoGenerationState
{
    public bool SegmentsEdited { get; set; }
    public string FinalOutputPath { get; set; } = "";
    public string BackgroundImagePath { get; set; } = "";
    public List<LongVideoSegmentGeneration> Segments { get; set; } = [];
}

/// <summary>One segment of the generation table: its range, images, prompt and generated job.</summary>
public sealed class LongVideoSegmentGeneration
{
    public int Index { get; set; }
    public string Look { get; set; } = "";
    public string? JobId { get; set; }
    public string OutputPath { get; set; } = "";
    public string Status { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public double GenerateSeconds { get; set; }
    public List<int> SuppliedImageNumbers { get; set; } = [];
    public List<string> SuppliedImagePaths { get; set; } = [];
    public bool IsProductOnly { get; set; }
    public bool IsMerged { get; set; }
    public double EditStartSeconds { get; set; }
    public double EditEndSeconds { get; set; }
    public string PlanPrompt { get; set; } = "";
    public bool PlanEdited { get; set; }
    public string AnalyzedPrompt { get; set; } = "";
    public string AnalyzedSignature { get; set; } = "";
    public string PlanInventoryJson { get; set; } = "";
}

/// <summary>{analysis directory}/generation.json: the generation state of one project.</summary>
public static class LongVideoGenerationStore
{
    private const string FileName = "generation.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved state, or an empty one when the directory is blank or holds none.</summary>
    public static LongVideoGenerationState Load(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return new();
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<LongVideoGenerationState>(File.ReadAllText(path)) ?? new();
    }

    /// <summary>Writes the state through a temporary file, so a crash never leaves half a file.</summary>
    public static void Save(string? directory, LongVideoGenerationState state)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, Options));
        File.Move(path + ".tmp", path, true);
    }
}

/// <summary>
/// Local long-video analysis projects under {data}/long-video-analysis: one folder per analysis
/// holding the analysis answer (written by JointVideoPreparation) and project.json.
/// </summary>
public static class LongVideoAnalysisStore
{
    private const string FolderName = "long-video-analysis";
    private const string ProjectFile = "project.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Creates and returns a new, empty project folder named by the time and a short id.</summary>
    public static string NewDirectory(string root)
    {
        var directory = Path.Combine(root, FolderName,
            DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static void SaveProject(string directory, LongVideoAnalysisProject project)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, ProjectFile);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(project, Options));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// The projects that hold a readable plan, newest first. The reviewed analysis wins over the
    /// direct one; a folder whose plan cannot be read is left out.
    /// </summary>
    public static IReadOnlyList<LongVideoAnalysisSnapshot> List(string root)
    {
        var folder = Path.Combine(root, FolderName);
        if (!Directory.Exists(folder)) return [];
        var snapshots = new List<LongVideoAnalysisSnapshot>();
        foreach (var directory in Directory.EnumerateDirectories(folder))
        {
            var analysis = new[] { "reviewed-analysis.json", "analysis.json" }
                .Select(name => Path.Combine(directory, name)).FirstOrDefault(File.Exists);
            if (analysis is null) continue;
            try
            {
                var plan = LongVideoIntentPlan.Parse(LongVideoIntentPlan.ExtractJson(File.ReadAllText(analysis)));
                var projectPath = Path.Combine(directory, ProjectFile);
                var project = File.Exists(projectPath)
                    ? JsonSerializer.Deserialize<LongVideoAnalysisProject>(File.ReadAllText(projectPath)) ?? new()
                    : new LongVideoAnalysisProject();
                snapshots.Add(new LongVideoAnalysisSnapshot
                {
                    Directory = directory,
                    CreatedAt = Directory.GetCreationTime(directory),
                    Project = project,
                    Plan = plan
                });
            }
            catch (Exception exception) when (exception is JsonException or VideoStudioException or IOException)
            {
            }
        }
        return snapshots.OrderByDescending(item => item.CreatedAt).ToList();
    }

    /// <summary>Whether the job was generated from the project in this folder.</summary>
    public static bool JobBelongsToAnalysis(JobRecord job, string? directory) =>
        SameAnalysisDirectory(job.LongVideoAnalysisDirectory, directory);

    /// <summary>Both set and naming the same folder (full paths, trailing separators and case ignored).</summary>
    public static bool SameAnalysisDirectory(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        static string Normal(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return string.Equals(Normal(left), Normal(right), StringComparison.OrdinalIgnoreCase);
    }
}
