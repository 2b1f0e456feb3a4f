namespace AIVideoStudio.Core.Services;

using System.Buffers.Binary;

/// <summary>
/// Minimal ISO BMFF (MP4/MOV) box tree: read, inspect and rewrite a file's top-level
/// box hierarchy. Container boxes ('moov', 'trak', 'mdia', 'minf', 'stbl', 'udta', ...)
/// can be parsed level by level; every box keeps its payload as bytes, so
/// parse -> mutate -> serialize round-trips unknown/vendor boxes byte-for-byte.
/// </summary>
internal static class Mp4Boxes
{
    /// <summary>
    /// Types whose payload is itself a box sequence; other types keep opaque payloads.
    /// </summary>
    private static readonly HashSet<string> Containers = new(StringComparer.Ordinal)
    {
        "moov", "trak", "mdia", "minf", "stbl", "dinf", "edts", "udta", "mvex", "moof", "traf",
    };

    public static bool IsContainer(string type) => Containers.Contains(type);

    public static List<Mp4Box> Parse(byte[] data, int start, int end)
    {
        List<Mp4Box> list = new();
        int offset = start;
        // Fewer than 8 bytes left cannot hold a size and type, so trailing bytes are ignored.
        while (offset + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
            string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
            int headerSize = 8;

            // Size 1 means a 64-bit size follows the type; if those 8 bytes don't fit, parsing
            // stops.
            if (size == 1)
            {
                if (offset + 16 > end)
                {
                    break;
                }
                // A 64-bit size of 1 sets the 16-byte header, so it passes the check below only
                // when size is at least 16.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset + 8, 8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                // size 0 means "extends to end of file/container".
                size = end - offset;
            }

            // A size smaller than its own header, or one running past the range, ends parsing;
            // boxes already read are still returned and the rest is dropped.
            if (size < headerSize || offset + size > end)
            {
                break;
            }

            // Payload excludes the header; for a 24-byte box with an 8-byte header at offset 100,
            // content is bytes 108..124.
            byte[] content = data[(offset + headerSize)..(int)(offset + size)];
            list.Add(new Mp4Box(type, content));
            offset += (int)size;
        }

        return list;
    }

    /// <summary>
    /// Reads the entire file and parses it as a top-level box sequence. Returns null for
    /// a file too small to contain a single box header.
    /// </summary>
    public static List<Mp4Box> ReadTopLevel(string path, out byte[] data)
    {
        data = File.ReadAllBytes(path);
        // Smaller than one header yields null rather than an empty list; callers must check both.
        if (data.Length < 8)
        {
            return null;
        }

        return Parse(data, 0, data.Length);
    }

    public static Mp4Box Find(IEnumerable<Mp4Box> boxes, string type) =>
        boxes.FirstOrDefault(b => b.Type == type);

    /// <summary>Walks a sequence of container box types (e.g. "moov", "mvhd") from one parsed level.</summary>
    public static Mp4Box FindPath(IEnumerable<Mp4Box> boxes, params string[] path)
    {
        IEnumerable<Mp4Box> current = boxes;
        foreach (string type in path)
        {
            Mp4Box found = Find(current, type);
            if (found is null)
            {
                return null;
            }

            // Compares by value, so a path repeating its last type (e.g. "udta", "udta") returns
            // at the first match instead of descending.
            if (type != path[^1])
            {
                current = Parse(found.Content, 0, found.Content.Length);
            }
            else
            {
                return found;
            }
        }

        // Reached only for an empty path.
        return null;
    }

    /// <summary>Parses a container box's payload into its child boxes (one level deep).</summary>
    public static List<Mp4Box> Children(Mp4Box container) => Parse(container.Content, 0, container.Content.Length);

    public static void WriteU32(Span<byte> span, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32BigEndian(span.Slice(offset, 4), value);

    public static void WriteU64(Span<byte> span, int offset, ulong value) =>
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(offset, 8), value);

    public static uint ReadU32(ReadOnlySpan<byte> span, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset, 4));

    public static byte[] Serialize(IEnumerable<Mp4Box> boxes)
    {
        using MemoryStream ms = new();
        foreach (Mp4Box box in boxes)
        {
            box.Write(ms);
        }

        return ms.ToArray();
    }

    public static long SerializedSize(IEnumerable<Mp4Box> boxes) => boxes.Sum(b => b.SerializedSize);
}
