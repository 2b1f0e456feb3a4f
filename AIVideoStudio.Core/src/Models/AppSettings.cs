/*
 * Holds the application's user settings as one mutable object whose properties start at their
 * defaults. The settings cover the cloud account and provider keys, analysis, generation, photo
 * layout, concurrency, updates and polling. Clone returns a copy that can be edited without
 * reaching back into the original. After a shallow member copy it rebuilds each list, array,
 * dictionary and photo-finish setting, and turns null lists, arrays and garment dictionaries into
 * empty ones.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

public sealed class AppSettings
{
    public const string DefaultCloudBaseUrl = "https://cloud.example:18444/cloud";
    public const string BaseUrlOverrideVariable = "AIVIDEO_CLOUD_BASE_URL";
    public PhotoFinishSettings PhotoFinish { get; set; } = new();
    public PhotoFinishSettings? CustomPhotoFinish { get; set; }
    public bool ImageFramingManual { get; set; }
    /// <summary>比率构成（6 项）。</summary>
    public int[] ImageFramingWeights { get; set; } = new int[6];
    /// <summary>
    /// Ordinal keys are case-sensitive, so keys that differ only in case are separate entries, and
    /// Clone keeps this comparer.
    /// </summary>
    public Dictionary<string, string> GarmentStylingGenders { get; set; } =
        new(StringComparer.Ordinal);
    public List<string> SeenReleaseHighlights { get; set; } = [];
    public List<VideoAccessory> RemovedVideoAccessories { get; set; } = [];
    public List<string> RemovedVideoAccessoriesCustom { get; set; } = [];
    public string ActiveProviderId { get; set; } = string.Empty;
    public string ProtectedProviderApiKeys { get; set; }
    /// <summary>
    /// OrdinalIgnoreCase means keys that differ only in letter case address the same entry, and
    /// Clone rebuilds the dictionary with the same comparer.
    /// </summary>
    public Dictionary<string, string> ProviderApiKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string CloudBaseUrl { get; set; } = DefaultCloudBaseUrl;
    public string GuideUrl { get; set; }
    public string? CloudAccountToken { get; set; }
    public string? ProtectedCloudAccountToken { get; set; }
    public string? CloudAccountEmail { get; set; }
    public string? LastLoginEmail { get; set; }
    public int? CloudSubaccountId { get; set; }
    public string? CloudSubaccountName { get; set; }
    public string? CloudSubaccountEmail { get; set; }
    public string? CloudSubaccountToken { get; set; }
    public string? ProtectedCloudSubaccountToken { get; set; }
    public int? CloudMainAccountId { get; set; }
    public bool RequireCloudBilling { get; set; } = true;
    public string QianchuanUserId { get; set; }
    public string AnalysisOptionId { get; set; }
    public bool AnalysisUseVideoFrames { get; set; } = true;
    public int AnalysisFrameCount { get; set; } = 4;
    public double OriginalFusionFrameSeconds { get; set; } = 0.3;
    public bool OriginalFuseReferenceFrame { get; set; }
    public bool AnalysisSendWholeVideo { get; set; }
    public string AnalysisVideoContentType { get; set; } = "video_url";
    public ServiceMode DefaultMode { get; set; }
    public bool DefaultWatermark { get; set; }
    public bool DefaultCheckImage { get; set; } = true;
    public string DefaultVideoResolution { get; set; } = "720P";
    public string DefaultImageResolution { get; set; } = "2K";
    public string PhotoLineSet { get; set; } = "B";
    public int DefaultImageGenerationCount { get; set; } = 5;
    public bool AutoDownload { get; set; } = true;
    public GenerationMode DefaultGenerationMode { get; set; }
    public string? LastFirstFramePath { get; set; }
    public string OutputDirectory { get; set; }
    /// <summary>
    /// By default this holds four comma-separated values that sum to 100.
    /// </summary>
    public string PhotoShotMix { get; set; } = "25,50,25,0";
    public bool PhotoShotMixWalk { get; set; }
    public string PhotoShotHeight { get; set; } = "varied";
    public int MaxConcurrentJobs { get; set; } = 2;
    public int DetailProductionConcurrency { get; set; } = 3;
    /// <summary>同张图板出图时同时跑几张。默认 3 张。</summary>
    public int BoardConcurrency { get; set; } = 3;
    public bool AutoCheckUpdates { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    /// <summary>
    /// With these defaults, the 30-minute timeout spans 120 intervals of 15 seconds.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 15;
    public int PollTimeoutMinutes { get; set; } = 30;
    public string? PrivacyAcceptedAt { get; set; }

    public AppSettings Clone()
    {
        // MemberwiseClone copies every field as it is, so strings, numbers and enums are finished
        // here. Reference members stay shared with the original until the lines below replace
        // them.
        AppSettings clone = (AppSettings)MemberwiseClone();
        // The collection spread builds a new list, and a null source list yields an empty one in
        // the clone.
        clone.SeenReleaseHighlights = [.. SeenReleaseHighlights ?? []];
        clone.RemovedVideoAccessories = [.. RemovedVideoAccessories ?? []];
        clone.RemovedVideoAccessoriesCustom = [.. RemovedVideoAccessoriesCustom ?? []];
        // The with expression makes a copy of the settings value. A null PhotoFinish becomes a
        // fresh default instance, while a null CustomPhotoFinish on the next line stays null.
        clone.PhotoFinish = PhotoFinish is { } photoFinish ? photoFinish with { } : new();
        clone.CustomPhotoFinish = CustomPhotoFinish is { } cPhotoFinish ? cPhotoFinish with { } : null;
        clone.ImageFramingWeights = [.. ImageFramingWeights ?? []];
        clone.GarmentStylingGenders = new Dictionary<string, string>(GarmentStylingGenders ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        clone.ProviderApiKeys = new Dictionary<string, string>(ProviderApiKeys, StringComparer.OrdinalIgnoreCase);
        return clone;
    }
}
