using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>The hub's cloud billing, analysis routes and top-up.</summary>
public static partial class Services
{
    private static CloudBillingClient? _billing;
    private static AnalysisOptionSet? _analysisOptions;

    public static CloudBillingClient Billing
    {
        get
        {
            lock (SettingsGate)
                return _billing ??= new CloudBillingClient(HttpClient, () => Settings, Logger.Write);
        }
    }

    /// <summary>Billing, top-up and analysis all run on the signed-in identity's token.</summary>
    public static bool CanUseCloudBilling =>
        !string.IsNullOrWhiteSpace(Settings.CloudBaseUrl) && CloudIdentity.IsSignedIn(Settings);

    public static bool CanUseCloudAnalysis => CanUseCloudBilling;

    /// <summary>Whether the analysis routes the cloud last handed out hold a key.</summary>
    public static bool HasAnalysisKey =>
        CanUseCloudAnalysis && _analysisOptions?.Options.Any(option => option.HasApiKey) == true;

    public static async Task<AnalysisOptionSet> AnalysisOptionsAsync(CancellationToken cancellationToken)
    {
        var options = await Billing.GetAnalysisOptionsAsync(cancellationToken).ConfigureAwait(false);
        _analysisOptions = options;
        return options;
    }

    /// <summary>The analysis route the settings choose, or the first one.</summary>
    public static async Task<AnalysisOption?> ResolveAnalysisOptionAsync(CancellationToken cancellationToken) =>
        (await AnalysisOptionsAsync(cancellationToken).ConfigureAwait(false)).Resolve(Settings.AnalysisOptionId);

    public static CloudPayClient Pay() => new(HttpClient, () => Settings, Logger.Write);
}
