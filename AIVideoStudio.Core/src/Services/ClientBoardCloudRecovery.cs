/*
 * Recovers a look board whose image was already submitted to a cloud image task. It finds the task
 * id, looking it up by the cloud job id when none is stored. It then gets a billing authorization
 * that supplies the relay endpoint, key and usage id, and queries that task once. If image bytes
 * come back, it saves them, settles the usage and passes the file to
 * ClientBoardArchive.ResumeAsync. The Outcome returned tells the caller whether the board is done,
 * still running and worth retrying, or failed.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>客户端搭配图已提交云端但尚未归档时，凭记下的云端任务号查询并取回已生成的图片，结算后补归档。
/// 本助手不重新提交生成，只查询已有的 AIImage 任务。</summary>
public static class ClientBoardCloudRecovery
{
    public sealed record Outcome(bool Complete, bool StillRunning, string Message)
    {
        /// <summary>Neither saved nor still being generated: there is nothing more to fetch.</summary>
        public bool Failed => !Complete && !StillRunning;
    }

    public static async Task<Outcome> TryResumeAsync(
        JobRecord record,
        HttpClient http,
        AppSettings settings,
        IBillingGateway billing,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        var spec = record.ClientBoard ?? throw new InvalidOperationException("这不是客户端搭配图任务。");
        // An already archived board returns Complete without any network call.
        if (!string.IsNullOrWhiteSpace(spec.AssetId)) return new Outcome(true, false, "搭配图已归档。");
        if (string.IsNullOrWhiteSpace(spec.CloudJobId))
            return new Outcome(false, false, "这条搭配图任务没有记下云端任务号，无法取回原图。");
        // Only CloudBillingClient offers the task listing, authorization and settlement used
        // below; any other gateway gets a Failed outcome.
        if (billing is not CloudBillingClient cloud)
            return new Outcome(false, false, "当前没有启用云端计费，无法查询已提交的搭配图。");
        var token = settings.CloudAccountToken ?? "";
        // A missing token throws instead of returning an Outcome.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("登录已失效，请重新登录后再取回搭配图。");

        var taskId = (spec.CloudTaskId ?? "").Trim();
        if (taskId.Length == 0)
        {
            // 本机没有记下图片任务号时，按本机任务号从云端查找已提交的图片任务，只用于查询结果。
            var tasks = (await cloud.ListUnnumberedImageTasksAsync(spec.CloudJobId, cancellationToken).ConfigureAwait(false))
                .Where(task => task.ProviderId == "aiimage-shot").ToList();
            // The last listed task for this provider whose id lacks the relay_accept_ prefix is
            // chosen. When there is none, the result is still running, not failed.
            taskId = tasks.LastOrDefault(task => !task.TaskId.StartsWith("relay_accept_", StringComparison.Ordinal))
                ?.TaskId ?? "";
            if (taskId.Length == 0) return new Outcome(false, true, "云端还没有记下这张图的任务号，稍后自动重试。");
            spec.CloudTaskId = taskId;
        }

        // The recovered task id is passed in the request, and the reply supplies RelayBaseUrl,
        // ProviderApiKey and UsageId for the steps below.
        var authorization = await cloud.AuthorizeAsync(new BillingAuthorizeRequest(
            ProviderId: "aiimage-shot",
            ModelId: "image-2.5-sunburst",
            EstimatedSeconds: 1,
            JobId: spec.CloudJobId,
            Mode: BillingMode.PerCall,
            Tier: QualityTiers.NormalizeImage("4K"),
            RecoveryTaskId: taskId), cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(authorization.RelayBaseUrl))
            throw new InvalidOperationException("云端没有给出取图线路，无法取回这张搭配图。");

        // 经已授权线路只查询已记下任务号的工作（绝不重新提交收新费）
        var generator = new FirstFrameGenerator(http, billing, log)
        {
            Resolution = "4K", ProviderId = "aiimage-shot", ModelId = "image-2.5-sunburst",
        };
        FirstFrameGenerator.ImageCallResult result;
        try
        {
            // Only an exception with code ImageTaskFailed becomes a Failed outcome; any other
            // exception propagates to the caller.
            result = await generator.QueryImageTaskAsync(authorization.RelayBaseUrl, taskId,
                authorization.ProviderApiKey, cancellationToken).ConfigureAwait(false);
        }
        catch (VideoStudioException exception) when (exception.ErrorCode == "ImageTaskFailed")
        {
            return new Outcome(false, false, "云端确认这张搭配图已失败，不能再取回。");
        }
        // Null bytes mean the task is unfinished; the authorization is left unsettled in that
        // case.
        if (result.Bytes is null) return new Outcome(false, true, "云端仍在生成这张搭配图，稍后自动重试。");

        var directory = Path.Combine(AppPaths.RootDirectory, "client-boards", spec.GarmentId);
        Directory.CreateDirectory(directory);
        // The GUID suffix gives every recovered file a unique name, so repeated recoveries never
        // overwrite each other.
        var local = Path.Combine(directory, $"{spec.StyleId}-recover-{Guid.NewGuid():N}{Extension(result.Bytes)}");
        await File.WriteAllBytesAsync(local, result.Bytes, cancellationToken).ConfigureAwait(false);
        // Integer division rounds down, so 1,536,000 bytes is logged as 1500 KB.
        log?.Invoke($"搭配图已从云端取回：{local}（{result.Bytes.Length / 1024} KB）");

        spec.LocalPath = local;
        spec.CloudTaskId = taskId;
        record.ImagePath = local;
        record.ImageOutputPaths = [local];
        // The status stays Failed with CompletedAt cleared until ResumeAsync sets Succeeded; if
        // archiving throws, the record keeps the downloaded path.
        record.Status = JobStatus.Failed;
        record.CompletedAt = null;
        record.ErrorMessage = null;
        record.StatusDetail = "已取回已生成的搭配图，正在归档…";

        try
        {
            // A settlement failure is only logged, and archiving continues anyway.
            await cloud.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log?.Invoke("搭配图已取回，但结算失败（云端会对账）：" + ex.Message);
        }

        // A non-empty environment variable overrides the setting, and a built-in default applies
        // when both are absent.
        var baseUrl = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL")
                      is { Length: > 0 } envBase ? envBase
                      : settings.CloudBaseUrl ?? "https://cloud.example:18444/cloud";
        await ClientBoardArchive.ResumeAsync(record, local, http, baseUrl, token,
            Path.Combine(AppPaths.RootDirectory, "client-board-recovery-cache"), cancellationToken).ConfigureAwait(false);

        return new Outcome(true, false, "已取回搭配图并归档。");
    }

    private static string Extension(byte[] bytes)
    {
        // The first four bytes are compared with the PNG signature; a RIFF header in a file of at
        // least 12 bytes gives .webp, and anything else, including short arrays, gives .jpg.
        if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return ".png";
        if (bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F') return ".webp";
        return ".jpg";
    }
}
