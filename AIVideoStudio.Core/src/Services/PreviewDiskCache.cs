/*
 * Stores small BGRA previews on disk, one file per key in a single directory. Write serializes a
 * version-1 header (size, source size, format) followed by the raw pixels through
 * SettingsStore.WriteAtomic. Read parses the same layout and returns null for any missing,
 * mismatched or truncated entry. An Interlocked counter shared by all writes starts a size trim
 * every 64th write, the first write included.
 */
using System.Security.Cryptography;
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 处理卡缩略图的**磁盘**缓存：写一次，下次冷启动直接取回。
///
/// <para>只缓存**缩小过的**小图（宽高都不超过 320），不存大图——多存一张大的只会把应用存储烧光。</para>
///
/// <para>同一个键被写两次不是 bug——同一文件 = 同一张图的管线输出，内容确定；
/// `WriteAtomic` 的整文件替换让读的一方看不到写了一半的文件。</para>
/// </summary>
public sealed class PreviewDiskCache
{
    private readonly string _directory;
    private int _writes;

    public PreviewDiskCache(string directory) => _directory = directory;

    /// <summary>
    /// The key becomes 64 hex characters plus ".thumb", so any key maps to a valid fixed-length
    /// name.
    /// </summary>
    private string FileFor(string key) => Path.Combine(_directory,
        // 键里有 JSON / 路径字符，文件名统一成固定长度的十六进制。
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".thumb");

    /// <summary>Reads back what Write stored, or null when there is no usable entry.</summary>
    public ImagePreview? Read(string key)
    {
        try
        {
            var path = FileFor(key);
            if (!File.Exists(path)) return null;
            using var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            // The version must match the 1 written by Write; change both together.
            if (r.ReadInt32() != 1) return null;
            int width = r.ReadInt32(), height = r.ReadInt32(), sourceWidth = r.ReadInt32(), sourceHeight = r.ReadInt32();
            var format = (ImageFormatKind)r.ReadInt32();
            // Rejects sizes that Write would never store, guarding against reading a huge buffer
            // from a damaged header.
            if (width <= 0 || height <= 0 || width > 320 || height > 320) return null;
            var pixels = r.ReadBytes(width * height * 4);
            // ReadBytes returns fewer bytes at end of file instead of throwing, so this comparison
            // catches truncation; a 320×240 entry needs 307200 bytes.
            if (pixels.Length != width * height * 4) return null;
            return new ImagePreview(PreviewFailure.None, string.Empty, pixels, width, height, sourceWidth, sourceHeight,
                format, false, "磁盘缓存");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>写一份。只给**事先缩过的**图（宽高都不超过 320）落地，更大的直接忽略。</summary>
    public void Write(string key, ImagePreview preview)
    {
        if (!preview.Succeeded || preview.Width > 320 || preview.Height > 320)
            return;
        try
        {
            SettingsStore.WriteAtomic(FileFor(key), stream =>
            {
                using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
                w.Write(1); // 格式版本
                w.Write(preview.Width);
                w.Write(preview.Height);
                w.Write(preview.SourceWidth);
                w.Write(preview.SourceHeight);
                w.Write((int)preview.Format);
                // Field order must stay the same as the reads in Read.
                w.Write(preview.Bgra8888);
            });
            // 每 64 次写才整理一遍，别每次写都枚举——磁盘缓存本身不该成性能毒瘤。
            if ((Interlocked.Increment(ref _writes) - 1) % 64 == 0)
                Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 磁盘满了或权限丢了：缓存写不出就算了，不该把一张本来已经算好的结果毙掉。
        }
    }

    /// <summary>磁盘总量封顶 128 MB、最近写过的优先保留。</summary>
    private void Trim()
    {
        // Newest first, so the oldest files are the ones past the cap.
        FileInfo[] files = new DirectoryInfo(_directory).GetFiles("*.thumb")
            .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        long total = 0;
        foreach (FileInfo f in files)
        {
            total += f.Length;
            // The running total counts every file, including deleted ones; with 100, 30 and 10 MB
            // newest first, the 100 MB file stays and the 30 and 10 MB files are deleted.
            if (total > 128 * 1024 * 1024) f.Delete();
        }
    }
}
