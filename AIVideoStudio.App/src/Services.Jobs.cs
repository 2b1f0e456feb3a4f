using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Providers.Presets;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>The hub's jobs, connections and host hand-ins.</summary>
public static partial class Services
{
    private static JobStore? _jobStore;
    private static ProviderRegistry? _providers;

    public static JobStore JobStore
    {
        get
        {
            lock (SettingsGate)
                return _jobStore ??= new JobStore(AppPaths.JobsFile, AppPaths.JobsDirectory, Logger.Write);
        }
    }

    /// <summary>Every job record the program holds, newest first.</summary>
    public static List<JobRecord> JobList { get; } = [];

    /// <summary>The connection definitions in <see cref="AppPaths.ProvidersFile"/>, with the shipped ones added when missing.</summary>
    public static ProviderRegistry Providers
    {
        get
        {
            lock (SettingsGate)
            {
                if (_providers is null)
                {
                    var registry = new ProviderRegistry(new ProviderDefinitionStore(AppPaths.ProvidersFile));
                    registry.SeedMissingDefaults(DefaultProviderConfiguration.CreateDefaults());
                    // No connection chosen yet: the first enabled one, as the settings page shows and saves it.
                    if (registry.FindDefinition(Settings.ActiveProviderId) is null && registry.Choices().FirstOrDefault() is { } first) Settings.ActiveProviderId = first.Id;
                    _providers = registry;
                }
                return _providers;
            }
        }
    }

    /// <summary>Frames out of videos; set by <see cref="Configure"/>.</summary>
    public static IVideoFrameSource VideoFrames { get; private set; } = null!;

    /// <summary>The prompt analysis on the configured frame source; set by <see cref="Configure"/>.</summary>
    public static PromptAnalysisService Analysis { get; private set; } = null!;

    /// <summary>Hands in what the host platform provides: video frames and face boxes.</summary>
    public static void Configure(IVideoFrameSource videoFrames, IFaceBoxLocator faces)
    {
        VideoFrames = videoFrames;
        HeadCrop.Faces = faces;
        Analysis = new PromptAnalysisService(new VisionModelClient(HttpClient, Logger.Write), videoFrames);
    }
    // ---------- Active connection ----------

    private static ProviderDefinition? ActiveDefinition => Providers.FindDefinition(Settings.ActiveProviderId);

    public static bool ActiveProviderReady => CanUseCloudBilling && ActiveDefinition is not null;

    /// <summary>The input limits of the active connection; none without one.</summary>
    public static InputLimits ActiveInputLimits => ActiveDefinition?.InputLimits ?? new InputLimits();

    public static int ActiveMaxReferenceImages => ActiveDefinition?.Assets.MaxImages ?? 1;

    /// <summary>A compilation hands several looks to one video, so the route must take several images.</summary>
    public static bool ActiveSupportsCompilationMode => ActiveDefinition?.Assets.SupportsMultipleImages == true;

    public static bool ActiveProviderSupportsPrompt => ActiveDefinition?.SupportsPrompt != false;

    /// <summary>The model chosen for the connection, or "(未设置)".</summary>
    public static string ResolveModelId(string providerId)
    {
        var model = Providers.FindDefinition(providerId)?.ResolveSelectedModel()?.Id;
        return string.IsNullOrWhiteSpace(model) ? "(未设置)" : model;
    }

    public static string? GetProviderApiKey(string providerId) =>
        Settings.ProviderApiKeys.TryGetValue(providerId, out var key) ? key : null;

    /// <summary>Sets or, for a blank key, removes the key of one connection in <paramref name="settings"/>.</summary>
    public static void SetProviderApiKey(AppSettings settings, string providerId, string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) settings.ProviderApiKeys.Remove(providerId);
        else settings.ProviderApiKeys[providerId] = apiKey.Trim();
    }
}
