/*
 * Turns content the system handed over for a picked item into a local file through
 * PickedFileStore.TryImportStream, returning either the stored path or a Chinese message for the
 * user that always ends with CopyHint. ImportStream stops at once on null content and otherwise
 * passes on the store's reason. NoLocalPathProblem builds the same kind of message when neither a
 * path nor content exists. ExtensionOf pulls an extension out of a name, or gives null.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 桌面那侧选图依赖"本机路径",而手机(以及很多 Android 自带文档/图库选择器)往往拿不到任何路径。
/// 这里把系统给的那份内容读成本机文件（<see cref="PickedFileStore"/> 的活）：读到了就返回落盘后的路径，
/// 读不到再带着**可让用户照着做的**提示走人。
/// 只有两边都拿不到时才是真的失败——但这份失败的提示必须告诉"接下来该怎么做"，而不是一句没法动的原因。
/// </summary>
public static class PickedSourceImporter
{
    /// <summary>选了这份文件之后它本身就不可用时的统一措辞（网盘占位、第三方提供方）。
    /// 这些场景没有"换个 App 就好"，只有"先把它本地化再选"。</summary>
    public const string NoLocalPathReason = "没有拿到本机可读的路径（可能来自网盘未下载的占位、手机/相机、或第三方文件提供方）";

    /// <summary>读不出路径且也读不出内容时给用户的那句收尾建议（两个平台共用，别各改各的）。</summary>
    public const string CopyHint = "请先把它**保存到手机本地**（例如相册或「下载」）再选一次。";

    /// <summary>把一份挑选结果读成本机文件。
    /// <paramref name="content"/> 是系统给出的那份内容；为 <c>null</c> 时直接给出带 <see cref="NoLocalPathReason"/> 的提示。</summary>
    /// <returns>成功时 path 是已经落盘的那份、problem 为 <c>null</c>；失败时 path 为 <c>null</c>、problem 是给用户的中文提示。</returns>
    public static (string? path, string? problem) ImportStream(string rootDirectory, Stream? content, string? fallbackExtension, string? displayName)
    {
        // A blank display name becomes a placeholder, so every message still names what failed.
        string name = string.IsNullOrWhiteSpace(displayName) ? "(未命名的文件)" : displayName;
        if (content is null)
            return (null, $"{name}：{NoLocalPathReason}，而且读不到它的内容。{CopyHint}");
        if (PickedFileStore.TryImportStream(rootDirectory, content, fallbackExtension, out string? path, out string? storeReason))
            return (path, null);
        // An empty reason from the store falls back to a generic phrase, keeping the message from
        // starting with a bare colon.
        string inner = string.IsNullOrWhiteSpace(storeReason) ? "内容读不出来。" : storeReason;
        return (null, $"{name}：{inner} {CopyHint}");
    }

    /// <summary>路径和内容都没拿到时的那句中文原因。</summary>
    public static string NoLocalPathProblem(string? displayName)
        => $"{(string.IsNullOrWhiteSpace(displayName) ? "选中的文件" : displayName)}：{NoLocalPathReason}。{CopyHint}";

    /// <summary>从挑选结果的名字或原始路径里取扩展名（PNG/JPG/WebP/HEIC/TIFF…），给内容兜底命名用；拿不到就 null。</summary>
    public static string? ExtensionOf(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;
        try
        {
            string? e = System.IO.Path.GetExtension(fileName);
            // GetExtension returns an empty string for names like "photo", and that is mapped to
            // null here.
            return string.IsNullOrWhiteSpace(e) ? null : e;
        }
        catch (ArgumentException)
        {
            // 别让一个损坏的名字把整条导入打断。
            return null;
        }
    }
}
