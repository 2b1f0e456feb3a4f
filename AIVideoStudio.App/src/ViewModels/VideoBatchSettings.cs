using AIVideoStudio.Core.Models;

namespace AIVideoStudio.App.ViewModels;

/// <summary>The video settings one video batch captures once and gives every job it makes.</summary>
public sealed record VideoBatchSettings(
    VideoPresentationMode Presentation,
    GenerationMode Generation,
    string? AppearancePath,
    IReadOnlyList<string> ProductPaths,
    bool PreserveReferenceOutfit)
{
    /// <summary>
    /// Group videos count every source image as one person each, and single-subject videos count
    /// 1. Any other layout counts 0.
    /// </summary>
    public void Apply(JobRecord record, int imageCount)
    {
        record.VideoPresentation = Presentation;
        record.OurPersonCount = Presentation == VideoPresentationMode.Group
            ? imageCount
            : Presentation == VideoPresentationMode.SingleOutfit ? 1 : 0;
        record.PreserveReferenceOutfit = PreserveReferenceOutfit;
    }
}
