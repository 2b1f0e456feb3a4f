using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

public static partial class Services
{
    private static JobRunner? _runner;

    /// <summary>
    /// The one runner of every job: billed through <see cref="Billing"/>, saving into
    /// <see cref="JobStore"/> the records of <see cref="JobList"/>, with the host's frame source.
    /// </summary>
    public static JobRunner Runner
    {
        get
        {
            lock (SettingsGate)
                return _runner ??= new JobRunner(HttpClient, JobStore, Logger, Billing, VideoFrames,
                    () => Settings, () => JobList.ToArray(), CreateProvider);
        }
    }

    /// <summary>
    /// The connection a job runs on, with the key, relay, model and tier the cloud handed out for
    /// this reservation.
    /// </summary>
    private static IPersonReplacementProvider CreateProvider(AppSettings settings, BillingAuthorization authorization) =>
        Providers.Create(settings.ActiveProviderId, HttpClient, GetProviderApiKey, Logger.Write,
            apiKeyOverride: authorization.ProviderApiKey,
            relayBaseUrl: authorization.RelayBaseUrl,
            modelOverride: string.IsNullOrWhiteSpace(authorization.ModelId) ? null : authorization.ModelId,
            resolutionTier: authorization.Tier,
            assetUploadConfigRefresh: async token => await Billing.GetAssetUploadConfigAsync(token).ConfigureAwait(false));
}
