/*
 * Checks an upload file's size before sending, allowing 50 MiB for type VIDEO and 30 MiB for any
 * other type.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>与 Base Service 的存储限制一致。</summary>
public static class GarmentUploadLimits
{
    public const long ImageBytes = 30L * 1024 * 1024;
    public const long VideoBytes = 50L * 1024 * 1024;

    public static void ValidateFile(string file, string type = "PRODUCT_SOURCE")
    {
        var limit = type == "VIDEO" ? VideoBytes : ImageBytes;
        // A file exactly at the limit passes; a larger one throws with its file name and limit.
        if (new FileInfo(file).Length <= limit) return;
        var label = type == "VIDEO" ? "单个视频不能超过50MiB" : "单张商品图片不能超过30MiB";
        throw new InvalidOperationException(Path.GetFileName(file) + "：" + label + "，请缩小或压缩后上传。");
    }
}
