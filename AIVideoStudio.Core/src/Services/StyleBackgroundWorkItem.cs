/*
 * Mutable progress state for one style background item: source, output, status text and flags.
 */
namespace AIVideoStudio.Core.Services;

public sealed class StyleBackgroundWorkItem
{
    public string BackgroundId { get; set; } = "";
    public string PhotoId { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string Status { get; set; } = "等待抽取";
    public string Error { get; set; } = "";
    public string? GeneratedPath { get; set; }
    public bool GenerationStarted { get; set; }
    public bool Saved { get; set; }
    public bool Skipped { get; set; }
    /// <summary>
    /// Done once saved or skipped; GenerationStarted alone doesn't complete it.
    /// </summary>
    public bool Completed => Saved || Skipped;

    /// <summary>
    /// Items sharing a BackgroundId share this job id.
    /// </summary>
    public string JobId => "style-background-" + BackgroundId;
}
