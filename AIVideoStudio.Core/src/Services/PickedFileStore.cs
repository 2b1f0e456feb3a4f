/*
 * Copies picked or dropped media into root/picked under a content-derived name, so later
 * references do not depend on the source path. The name is the first 16 hex characters of the
 * SHA-256 plus an extension from the sniffed format or a normalised fallback, so equal content
 * always maps to one path and an existing file is reused instead of rewritten. The byte, file and
 * stream entry points all build the target with TargetPathFor; the stream path hashes its written
 * temp file with HashFile, which must agree with HashOf.
 */
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 原生文件选择器选中/拖入的素材：内容按 SHA-256 落进数据目录下的 picked/&lt;hash&gt;.&lt;ext&gt;，
/// 返回它的永久路径，免得项目/任务里引用的来源路径日后失效。
/// 副带的一个好处：拖两次同一张 PNG 也只占一份空间。
/// </summary>
public static class PickedFileStore
{
    /// <summary>数据目录里专收来源不稳定素材的子目录名。</summary>
    public const string FolderName = "picked";

    /// <summary>仅内容嗅探就够判格式的读取上限。</summary>
    const int HeadBytes = 64;

    /// <summary>
    /// 字节版本的入口：用于已经整份读进内存的内容。
    /// 返回的是 picked/ 里的永久路径。<paramref name="content"/> 为空时直接抛——
    /// 典型是还没下载完的网盘占位文件。
    /// </summary>
    public static string ImportBytes(
        string rootDirectory, byte[] content, string? fallbackExtension)
    {
        if (content.Length == 0)
            throw new InvalidOperationException("内容为 0 字节（可能是还没下载完的网盘占位文件）。");
        var (hash, extension) = Identify(content, fallbackExtension);
        var target = TargetPathFor(rootDirectory, hash, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Writes through a .part file and a move, so the target name only appears once its content
        // is complete.
        if (!File.Exists(target))
        {
            var temp = target + ".part";
            File.WriteAllBytes(temp, content);
            File.Move(temp, target, overwrite: true);
        }
        return target;
    }

    /// <summary>
    /// 从文件路径导入：先经 <see cref="ImagePreviewFactory.NativePath"/> 转成本机路径，
    /// 读出内容后按 <see cref="ImportBytes"/> 处理。
    /// </summary>
    public static string ImportFile(string rootDirectory, string sourcePath, string? fallbackExtension)
    {
        var native = ImagePreviewFactory.NativePath(sourcePath);
        // The whole source is read into memory before hashing.
        return ImportBytes(rootDirectory, File.ReadAllBytes(native), fallbackExtension);
    }

    /// <summary>
    /// 把一条流物化进 picked/（文件挑选器的入口——挑选器给的直接是可读的 Stream，
    /// 嗅内容/落盘都不必先自行 `File.ReadAllBytes`）。返回是否成功；不成功时 <paramref name="error"/>
    /// 带原因说明。
    /// </summary>
    public static bool TryImportStream(
        string rootDirectory, Stream source, string? fallbackExtension,
        out string path, out string? error)
    {
        path = string.Empty;
        error = null;
        var folder = Path.Combine(rootDirectory, FolderName);
        // 落盘用随机暂存名而不是预先算好的目标名——目标名要等内容写完了才知道。
        var partPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            Directory.CreateDirectory(folder);
            using (FileStream output = File.Create(partPath))
                source.CopyTo(output);
            // A zero-length result fails without moving anything; the finally block then removes
            // the empty temp file.
            if (new FileInfo(partPath).Length == 0)
            {
                error = "这个位置读出来是 0 字节（可能是还没下载完的网盘占位文件）。";
                return false;
            }
            // The format is sniffed from at most the first 64 bytes of the temp file, not from the
            // whole content.
            var extension = ExtensionFor(
                ImagePreviewFactory.Detect(ReadHead(partPath)), fallbackExtension);
            var hash = HashFile(partPath);
            var target = TargetPathFor(rootDirectory, hash, extension);
            if (File.Exists(target))
            {
                // 同一份内容之前已拉过一次。直接丢掉刚写的这份而不是覆盖它——不用重来同一份 I/O，
                // 也免得正在被任务引用的旧文件抖一下
                File.Delete(partPath);
            }
            else
            {
                File.Move(partPath, target, overwrite: true);
            }
            path = target;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            // After a successful move or a duplicate the temp file is already gone, so this only
            // cleans up after a zero-byte read or an exception.
            try { if (File.Exists(partPath)) File.Delete(partPath); } catch (Exception) { /* 刚好被占用或无权限时忽略 */ }
        }
    }

    /// <summary>判定外壳魔数用的头部读取——老办法 FileStream + Read 而非 `File.ReadAllBytes`。</summary>
    static byte[] ReadHead(string path)
    {
        using var fs = new FileStream(
            ImagePreviewFactory.NativePath(path),
            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer is min(64, length): a 20-byte file gives a 20-byte buffer, and a short Read
        // is trimmed to the bytes that arrived.
        var buf = new byte[(int)Math.Min(HeadBytes, fs.Length)];
        var read = fs.Read(buf, 0, buf.Length);
        return read == buf.Length ? buf : buf.Take(read).ToArray();
    }

    /// <summary>已落盘文件的 SHA-256 截取。与 <see cref="HashOf"/> 对同一份内容必须相等。</summary>
    static string HashFile(string path)
    {
        using var fs = new FileStream(
            ImagePreviewFactory.NativePath(path),
            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Keeps the first 16 hex characters, i.e. the first 8 bytes of the digest in uppercase.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs))[..16];
    }

    /// <summary>由内容算出哈希与后缀，不落盘。</summary>
    public static (string Hash, string Extension) Identify(byte[] content, string? fallbackExtension)
    {
        var kind = ImagePreviewFactory.Detect(content);
        return (HashOf(content), ExtensionFor(kind, fallbackExtension));
    }

    /// <summary>picked/ 下的目标路径：只定义一处，免得存入与检查出现"说法不一"。</summary>
    public static string TargetPathFor(string rootDirectory, string contentHash, string extension) =>
        Path.Combine(rootDirectory, FolderName, contentHash + extension);

    /// <summary>内容的 SHA-256 截取（前 16 位十六进制）。与文件版的 <see cref="HashFile"/> 必须相等。</summary>
    public static string HashOf(byte[] content) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content))[..16];

    /// <summary>由嗅出的格式决定后缀——后缀不得与内容真实格式不符。</summary>
    public static string ExtensionFor(ImageFormatKind kind, string? fallbackExtension) => kind switch
    {
        ImageFormatKind.Png => ".png",
        ImageFormatKind.Jpeg => ".jpg",
        ImageFormatKind.WebP => ".webp",
        ImageFormatKind.Gif => ".gif",
        ImageFormatKind.Bmp => ".bmp",
        ImageFormatKind.Ico => ".ico",
        ImageFormatKind.Tiff => ".tif",
        ImageFormatKind.Heic => ".heic",
        ImageFormatKind.Avif => ".avif",
        // 未知格式时用调用方给的后缀——规范成小写、限定字符集，免得把任意串拼进文件名
        _ => NormalizeExtension(fallbackExtension),
    };

    /// <summary>`.` + 小写字母/数字；拿不到扩展名或过滤后为空时退回中性值 `.bin`。</summary>
    public static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return ".bin";
        var trimmed = extension.Trim();
        if (!trimmed.StartsWith('.')) trimmed = "." + trimmed;
        // 裸串（例如 `.`）等同于没有 → 同样退默认
        var filtered = new string(trimmed.Where(c => char.IsLetterOrDigit(c) || c == '.').ToArray());
        // For example "PNG" becomes ".PNG" and then ".png", while "$$" filters down to "." and
        // falls back to .bin.
        if (filtered.Length <= 1) return ".bin";
        return filtered.ToLowerInvariant();
    }
}
