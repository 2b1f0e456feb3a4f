/*
 * Builds a new draft job by copying defaults from settings, capturing a video prompt snapshot for
 * the cloud base URL and clearing the aspect override. OriginalModeProfile.Apply runs last, so
 * anything it sets overrides these defaults.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class JobRecordFactory
{
    public static JobRecord Create(AppSettings settings, string title, bool isCompilation)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var record = new JobRecord
        {
            VideoPromptSnapshot = VideoConstraintPrompts.CaptureNew(settings.CloudBaseUrl),
            Title = title,
            Mode = settings.DefaultMode,
            CheckImage = settings.DefaultCheckImage,
            Watermark = settings.DefaultWatermark,
            GenerationMode = settings.DefaultGenerationMode,
            IsCompilation = isCompilation,
            AspectRatioOverride = null,
            ProviderId = settings.ActiveProviderId
        };
        OriginalModeProfile.Apply(record, settings);
        return record;
    }
}
