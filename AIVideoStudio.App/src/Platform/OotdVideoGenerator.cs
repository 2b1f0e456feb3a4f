/*
 * Turns one look scene image into a 9:16 clip through a cloud-billed provider. It then aligns the
 * clip's cuts to the prompt and optionally lays music under it. Flow: validate, authorize per
 * second, create a provider from the authorization's key, base URL, model and tier, and submit.
 * The remote task id is tracked as soon as progress reports it. Without a task id (and not a
 * network-style error) the reservation is voided and the error is wrapped with a line-down flag.
 * Otherwise a resumable error keeps the reservation. Success settles the reservation on the
 * delivered duration before post-processing.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.Platform;

/// <summary>
/// 第三步：把一张搭配场景图做成竖屏短视频（Seedance 2.5 图生视频，经云端计费授权的线路）。
/// 成片按提示词的切点表对齐，选了音乐时换上音乐音轨。每条视频单独预授权、单独结算；没有提交到上游
/// 就失败时作废预授权（不收费）。
/// </summary>
public static class OotdVideoGenerator
{
    /// <summary>
    /// Provider id sent with the authorization request. The provider actually created comes from
    /// the authorization's answer.
    /// </summary>
    private const string ProviderId = "808relay";

    /// <summary>每秒价格（分）：720P 1.20 元/秒，1080P 1.60 元/秒，与页脚的预估一致。</summary>
    public static int PricePerSecondCent(string tier) => QualityTiers.NormalizeVideo(tier) == "1080P" ? 160 : 120;

    /// <param name="imagePath">这一套的场景图（提示词里的 @Image1）。</param>
    /// <param name="skuPaths">商品图，作为商品细节参考随请求发送。</param>
    /// <param name="preferredLine">
    /// 上一次整条线路不可用时 <see cref="OotdVideoGenerationException.LineId"/> 报出的线路；这次请云端绕开它。
    /// </param>
    /// <param name="firstFramePath">裁好的首帧（near/far）；为空时场景图本身就是首帧。</param>
    /// <param name="musicDucking">保留一点 AI 环境声垫在音乐下面；否则只留音乐。</param>
    public static async Task<string> GenerateAsync(
        string prompt,
        string imagePath,
        IReadOnlyList<string> skuPaths,
        int seconds,
        string tier,
        string outputPath,
        Action<string> log,
        CancellationToken cancellationToken,
        string? identityPath = null,
        string? preferredLine = null,
        string? firstFramePath = null,
        string? firstFrameFit = null,
        string? musicPath = null,
        double musicStart = 0,
        double musicVolume = 1,
        bool musicDucking = false)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidOperationException("缺少视频提示词。");
        if (!File.Exists(imagePath)) throw new InvalidOperationException("搭配图不在了，请重新生成这一套。");
        var resolution = QualityTiers.NormalizeVideo(tier);
        // The model id follows the normalized tier; only "1080P" picks the higher model.
        var modelId = resolution == "1080P" ? "sd2-5-1080p" : "sd2-5-720p";
        var jobId = "ootd-video-" + Guid.NewGuid().ToString("N");
        // Intermediate files go in a work folder beside the output file.
        var workDirectory = Path.Combine(Path.GetDirectoryName(outputPath)!, "work");
        Directory.CreateDirectory(workDirectory);

        var billing = new CloudBillingClient(Services.HttpClient, () => Services.Settings, log);
        // A cropped first frame opens the clip; the whole look image then still goes along so the
        // complete outfit stays the reference.
        var opening = string.IsNullOrWhiteSpace(firstFramePath) || !File.Exists(firstFramePath) ? imagePath : firstFramePath;
        var products = skuPaths.Where(File.Exists).ToList();
        var identity = string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath) ? null : identityPath;
        // Counted as sent: the scene image, a separate first frame when cropped, each existing
        // product and the identity photo. Example: a crop, two products and an identity photo give
        // 5.
        var referenceCount = 1 + (opening == imagePath ? 0 : 1) + products.Count + (identity == null ? 0 : 1);
        var authorization = await billing.AuthorizeAsync(new BillingAuthorizeRequest(
            ProviderId, modelId, seconds, jobId, BillingMode.PerSecond, resolution,
            AvoidLineId: string.IsNullOrWhiteSpace(preferredLine) ? null : preferredLine,
            PromptCharacters: prompt.Length, ReferenceImages: referenceCount, AspectRatio: "9:16", Resolution: resolution),
            cancellationToken).ConfigureAwait(false);
        // An empty line id is logged as the default line.
        var line = authorization.TargetLineId ?? "";
        log?.Invoke($"视频：提交 {modelId} {seconds}s（{authorization.EstimatedDisplay}），线路 {(line.Length == 0 ? "默认" : line)}，首帧 {(string.IsNullOrWhiteSpace(firstFrameFit) ? "场景图" : firstFrameFit)}。");

        string? taskId = null;
        ReplacementResult result;
        try
        {
            var provider = Services.Providers.Create(authorization.ProviderId, Services.HttpClient, Services.GetProviderApiKey, log,
                apiKeyOverride: authorization.ProviderApiKey,
                relayBaseUrl: authorization.RelayBaseUrl,
                modelOverride: string.IsNullOrWhiteSpace(authorization.ModelId) ? null : authorization.ModelId,
                resolutionTier: authorization.Tier,
                assetUploadConfigRefresh: async token => await billing.GetAssetUploadConfigAsync(token).ConfigureAwait(false));
            var raw = Path.Combine(workDirectory, Path.GetFileNameWithoutExtension(outputPath) + ".raw.mp4");
            // The scene image goes in the first argument only when a cropped frame opens the clip.
            // Otherwise it is sent once, as the first frame.
            var request = new ReplacementRequest(
                opening == imagePath ? "" : imagePath, "", ServiceMode.Cloud, false, false, prompt, raw, true,
                AspectRatioOverride: "9:16", AppearanceImagePath: identity, GenerationMode: GenerationMode.Original,
                FirstFramePath: opening, ProductImagePaths: products, SendReferenceVideo: false, OutputSeconds: seconds);
            // Progress reports can set taskId before ReplaceAsync returns, so a later failure is
            // treated as already submitted.
            var progress = new LogProgress(p =>
            {
                // The upstream task id is kept the moment it is known: from then on the
                // reservation is never voided here.
                if (!string.IsNullOrWhiteSpace(p.RemoteTaskId)) taskId = p.RemoteTaskId;
            });
            result = await provider.ReplaceAsync(request, progress, cancellationToken).ConfigureAwait(false);
            // The task id in the final result wins over the one seen in progress.
            taskId = string.IsNullOrWhiteSpace(result.RemoteTaskId) ? taskId : result.RemoteTaskId;
            // This error goes through the catches below like any other. With a task id it becomes
            // resumable; without one the reservation is voided.
            if (result.DownloadSkipped || !File.Exists(result.LocalVideoPath))
                throw new VideoStudioException("视频已生成但没有下载到本地。", "DownloadFailed");
        }
        catch (Exception ex) when (string.IsNullOrWhiteSpace(taskId)
            && ex is not VideoStudioException { ErrorCode: "QueryUnavailable" or "NetworkError" or "Timeout" or "ReadTimeout" })
        {
            // Nothing reached the upstream: the reservation is released, and a line that is down
            // as a whole is reported so the caller can try another one.
            try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception voidError) { log?.Invoke("视频：作废预授权失败：" + voidError.Message); }
            // The reservation is voided before cancellation propagates, so a cancelled but
            // unsubmitted job is not charged. Network, timeout and query errors skip this catch
            // because the task may already exist.
            if (ex is OperationCanceledException) throw;
            // Only these two error codes mark the whole line as down, so the caller can pass it
            // back as preferredLine.
            var lineDown = ex is VideoStudioException { ErrorCode: "ServiceUnavailable" or "CloudGatewayBusy" };
            throw new OotdVideoGenerationException(ex.Message, lineDown, line, null, authorization.UsageId, jobId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Submitted upstream (or possibly submitted): the reservation stays so the same task can
            // be followed up.
            throw new OotdVideoGenerationException(ex.Message, false, line, taskId, authorization.UsageId, jobId, canResume: true);
        }

        // Billing uses the delivered duration rounded up, e.g. 5.2 s gives 6. It falls back to the
        // requested seconds when the provider reports none.
        var actualSeconds = (int)Math.Ceiling(result.DurationSeconds ?? seconds);
        // A settlement failure is logged, and the finished video is still processed and returned.
        try { await billing.SettleAsync(authorization.UsageId, actualSeconds, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception settleError) { log?.Invoke("视频：结算暂未完成，云端会自动核对：" + settleError.Message); }

        var video = result.LocalVideoPath;
        // The cut table is read from the prompt and applied to the downloaded video.
        var conform = await OotdCutConform.ConformAsync(video, prompt, log, cancellationToken).ConfigureAwait(false);
        if (conform.Message.Length > 0) log?.Invoke("切点：" + conform.Message);
        if (!string.IsNullOrWhiteSpace(musicPath) && File.Exists(musicPath))
        {
            // Ducking keeps the generated audio at 0.2 under the music; otherwise 0 leaves only
            // the music.
            await OotdMusicMuxer.ReplaceAudioAsync(video, musicPath, outputPath, musicStart, seconds, musicVolume,
                musicDucking ? 0.2 : 0, log, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Without usable music the downloaded video is copied over any existing output file.
            File.Copy(video, outputPath, true);
        }
        log?.Invoke("视频：完成 → " + outputPath);
        return outputPath;
    }

    /// <summary>
    /// Adapts a delegate to IProgress. Report calls it directly on whichever thread the provider
    /// reports from.
    /// </summary>
    private sealed class LogProgress(Action<ProviderProgress> report) : IProgress<ProviderProgress>
    {
        public void Report(ProviderProgress value) => report(value);
    }
}
