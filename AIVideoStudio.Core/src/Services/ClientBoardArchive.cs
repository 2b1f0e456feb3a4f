/*
 * Finishes archiving a look board image that was generated on this machine. It first checks the
 * job and the local file, then makes sure a look record exists in the cloud. If a LOOK_BOARD asset
 * is already listed under that look it reuses it; otherwise it uploads the local image. Every
 * successful path ends in MarkSucceeded, which writes the success fields onto the JobRecord.
 * LookId and AssetId are written back into the ClientBoard spec as they are learned, so a repeated
 * call skips the steps that already finished.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>客户端搭配图生成后补归档：必要时补建搭配记录，云端已有同一搭配的 LOOK_BOARD 资产时直接复用，
/// 否则上传本地图片，并把任务标记为成功。</summary>
public static class ClientBoardArchive
{
    /// <summary>幂等续传：资产已归档或云端已有对应图片时只补标记成功；否则上传本地文件补归档</summary>
    public static async Task ResumeAsync(
        JobRecord record, string? local, HttpClient http, string baseUrl, string? token,
        string cacheRoot, CancellationToken cancellationToken)
    {
        var spec = record.ClientBoard ?? throw new InvalidOperationException("这不是客户端搭配图任务。");
        // File.Exists returns false for a null path, so a null local path also ends here.
        if (!File.Exists(local)) throw new InvalidOperationException("本机找不到这张搭配图的生成文件，无法补归档；需要重新生成。");
        // An AssetId that is already set means the upload happened earlier, so only the job status
        // is refreshed and no network call is made.
        if (!string.IsNullOrWhiteSpace(spec.AssetId)) { MarkSucceeded(record, local); return; }

        if (string.IsNullOrWhiteSpace(spec.GarmentId) || string.IsNullOrWhiteSpace(spec.StyleId)
            || spec.SourceIds.Length == 0)
            throw new InvalidOperationException("搭配图任务缺少商品、风格或商品原图编号，无法补归档。");

        var client = new CloudGarmentClient(http, baseUrl, token, cacheRoot);
        var lookId = spec.LookId;
        if (string.IsNullOrWhiteSpace(lookId))
        {
            var record02 = await client.CreateLookAsync(spec.GarmentId, spec.StyleId,
                "client-look:recover:" + record.Id, spec.SourceIds, 1, 1, cancellationToken);
            // The creation key is built from the job id, so every recovery attempt for the same
            // job sends the same key.
            lookId = ReadString(record02, "record_id");
            if (string.IsNullOrWhiteSpace(lookId))
                throw new InvalidOperationException("补建搭配记录没有返回 record_id。");
            // LookId is stored before the upload, so a retry after a failed upload takes the else
            // branch and searches instead of creating a second look.
            spec.LookId = lookId;
        }
        else
        {
            var records = await client.ListAsync($"garments/{Uri.EscapeDataString(spec.GarmentId)}/records", cancellationToken);
            // The first record wins if it has kind ASSET, has parent_id equal to this look and has
            // payload asset_type LOOK_BOARD.
            var existing = records.FirstOrDefault(recordElement =>
                ReadString(recordElement, "kind") == "ASSET"
                && ReadString(recordElement, "parent_id") == lookId
                && PayloadString(recordElement, "asset_type") == "LOOK_BOARD");
            // When nothing matches, FirstOrDefault returns a default JsonElement whose ValueKind
            // is Undefined, which is what this test rejects.
            if (existing.ValueKind == JsonValueKind.Object)
            {
                spec.AssetId = ReadString(existing, "record_id");
                MarkSucceeded(record, local);
                return;
            }
        }

        // This is also reached right after a new look is created, because a new look is not
        // searched for existing assets.
        var asset = await client.UploadClientBoardAsync(
            spec.GarmentId, local, "client-board:recover:" + record.Id, lookId, spec.SourceIds, cancellationToken);
        var assetId = ReadString(asset, "record_id");
        if (string.IsNullOrWhiteSpace(assetId)) throw new InvalidOperationException("补归档没有返回图片 record_id。");
        spec.AssetId = assetId;
        spec.LocalPath = local;
        MarkSucceeded(record, local);
    }

    private static void MarkSucceeded(JobRecord record, string path)
    {
        record.Status = JobStatus.Succeeded;
        record.CompletedAt = DateTimeOffset.Now;
        record.ErrorMessage = null;
        record.StatusDetail = "已取回搭配图并归档";
        record.ImageOutputPaths = [path];
        // An earlier ImagePath is kept, while ImageOutputPaths is always replaced with just this
        // file.
        record.ImagePath ??= path;
        // Every caller has already confirmed that ClientBoard is non-null.
        record.ClientBoard!.LocalPath = path;
    }

    /// <summary>
    /// This returns an empty string whenever payload or the field is missing or not a string, so a
    /// comparison against a value simply fails.
    /// </summary>
    private static string PayloadString(JsonElement record, string name)
    {
        if (record.ValueKind == JsonValueKind.Object
            && record.TryGetProperty("payload", out var payload)
            && payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
            return value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// A direct string property is used first; otherwise the record, asset and data envelopes are
    /// searched recursively in that order, so {"data":{"record_id":"x"}} yields "x". An empty
    /// nested result moves on to the next envelope.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString();
        foreach (var envelope in new[] { "record", "asset", "data" })
        {
            if (element.TryGetProperty(envelope, out var nested) && nested.ValueKind == JsonValueKind.Object)
            {
                var found = ReadString(nested, name);
                if (!string.IsNullOrEmpty(found)) return found;
            }
        }
        return null;
    }
}
