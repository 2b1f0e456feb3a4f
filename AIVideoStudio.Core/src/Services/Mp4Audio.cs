/*
 * Reads an MP4 file fully into memory and walks its box tree. FindBox and FindChildren scan
 * sibling boxes inside a byte range and return content bounds; every reader nests those calls moov
 * → trak → mdia → minf → stbl to reach a table. Read builds a track description per usable trak
 * from its hdlr type, first stsd entry format, mdhd duration and stsz count. HasHeAac instead
 * follows sound tracks into the first sample entry's esds and walks its descriptor chain down to
 * the AudioSpecificConfig. A missing file, a missing moov or a caught I/O error yields an empty
 * list or false instead of an exception.
 */
using System.Buffers.Binary;
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Handler is the four-character hdlr type, or "????" when the hdlr box is too short; only "vide"
/// and "soun" get their own label in Display, and any other handler is shown raw.
/// </summary>
public sealed record Mp4TrackInfo(string Handler, string Codec, double DurationSeconds, int SampleCount)
{
    public bool IsVideo => Handler == "vide";
    public bool IsAudio => Handler == "soun";

    public string Display => $"{(IsVideo ? "画面" : IsAudio ? "声音" : Handler)}/{Codec} {DurationSeconds:F2}s";
}

/// <summary>
/// Reads the ISO-BMFF boxes of a downloaded clip — every track's handler, codec and duration, and
/// whether an AAC track declares itself HE-AAC (SBR: object type 5/29) in its esds.
/// </summary>
public static class Mp4Tracks
{
    /// <summary>
    /// A trak is skipped when it lacks mdia, hdlr or mdhd, so the list can hold fewer entries than
    /// the file has trak boxes.
    /// </summary>
    public static IReadOnlyList<Mp4TrackInfo> Read(string path)
    {
        var tracks = new List<Mp4TrackInfo>();
        try
        {
            if (!File.Exists(path)) return tracks;
            var b = File.ReadAllBytes(path);
            var moov = FindBox(b, 0, b.Length, "moov");
            if (moov is null) return tracks;
            foreach (var trak in FindChildren(b, moov.Value.Start, moov.Value.End, "trak"))
            {
                var track = ReadTrack(b, trak.Start, trak.End);
                if (track is not null) tracks.Add(track);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return tracks;
    }

    /// <summary>
    /// Each call re-reads and re-parses the whole file.
    /// </summary>
    public static bool HasAudio(string path) => Read(path).Any(t => t.IsAudio);

    /// <summary>
    /// True when some audio track's AudioSpecificConfig says HE-AAC (object type 5 = SBR, 29 = PS).
    /// The AAC object type is the first 5 bits of the AudioSpecificConfig.
    /// </summary>
    public static bool HasHeAac(string path)
    {
        // IndexOutOfRangeException is also caught here, so a stray out-of-range byte read during
        // the descriptor walk ends as false rather than propagating.
        try
        {
            if (!File.Exists(path)) return false;
            var b = File.ReadAllBytes(path);
            var moov = FindBox(b, 0, b.Length, "moov");
            if (moov is null) return false;
            foreach (var trak in FindChildren(b, moov.Value.Start, moov.Value.End, "trak"))
            {
                var mdia = FindBox(b, trak.Start, trak.End, "mdia");
                if (mdia is null) continue;
                var hdlr = FindBox(b, mdia.Value.Start, mdia.Value.End, "hdlr");
                // Only "soun" tracks are inspected; the first one reporting object type 5 or 29
                // ends the search with true.
                if (hdlr is null || ReadHandler(hdlr.Value.Start, b) != "soun") continue;
                var objectType = ReadAudioObjectType(b, mdia.Value.Start, mdia.Value.End);
                if (objectType is 5 or 29) return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (IndexOutOfRangeException) { }
        return false;
    }

    private static Mp4TrackInfo? ReadTrack(byte[] b, int trakStart, int trakEnd)
    {
        var mdia = FindBox(b, trakStart, trakEnd, "mdia");
        if (mdia is null) return null;
        var hdlr = FindBox(b, mdia.Value.Start, mdia.Value.End, "hdlr");
        var mdhd = FindBox(b, mdia.Value.Start, mdia.Value.End, "mdhd");
        if (hdlr is null || mdhd is null) return null;

        var handler = ReadHandler(hdlr.Value.Start, b);
        var (timescale, duration) = ReadMdhd(b, mdhd.Value.Start);
        // Example: duration 90000 at timescale 30000 gives 3.0 s; a zero timescale reports 0 s
        // instead of a non-finite value.
        var seconds = timescale == 0 ? 0 : duration / timescale;
        return new Mp4TrackInfo(handler, ReadCodec(b, mdia.Value.Start, mdia.Value.End),
                                (double)seconds, ReadSampleCount(b, mdia.Value.Start, mdia.Value.End));
    }

    internal static string ReadHandler(int start, byte[] b)
    {
        // The hdlr content must hold at least 12 bytes (version+flags, pre_defined, handler_type),
        // otherwise "????" is returned.
        if (start + 12 > b.Length) return "????";
        return Encoding.ASCII.GetString(b, start + 8, 4);      // version+flags(4) + pre_defined(4) + handler_type
    }

    internal static (uint Timescale, double Duration) ReadMdhd(byte[] b, int start)
    {
        if (start < 0 || start >= b.Length) return (0, 0);
        var version = b[start];
        // Version 1 stores 64-bit creation and modification times (16 bytes) and version 0 stores
        // 32-bit ones (8 bytes), so the timescale sits at content+20 or content+12.
        var p = start + 4 + (version == 1 ? 16 : 8);
        if (p + 4 > b.Length) return (0, 0);
        var timescale = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4));
        (uint t, double d) r = version == 1
            ? (p + 12 <= b.Length ? (timescale, (double)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(p + 4, 8))) : (timescale, 0))
            : (p + 8 <= b.Length ? (timescale, (double)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 4, 4))) : (timescale, 0));
        return (r.t, r.d);
    }

    private static string ReadCodec(byte[] b, int mdiaStart, int mdiaEnd)
    {
        var minf = FindBox(b, mdiaStart, mdiaEnd, "minf");
        if (minf is null) return "????";
        var stbl = FindBox(b, minf.Value.Start, minf.Value.End, "stbl");
        if (stbl is null) return "????";
        var stsd = FindBox(b, stbl.Value.Start, stbl.Value.End, "stsd");
        // Only the first sample entry's format is reported, even when stsd lists several.
        if (stsd is null || stsd.Value.Start + 16 > b.Length) return "????";
        // version+flags(4) + entry_count(4), then the first sample entry: size(4) + format(4)
        return Encoding.ASCII.GetString(b, stsd.Value.Start + 12, 4);
    }

    private static int? ReadAudioObjectType(byte[] b, int mdiaStart, int mdiaEnd)
    {
        var minf = FindBox(b, mdiaStart, mdiaEnd, "minf");
        if (minf is null) return null;
        var stbl = FindBox(b, minf.Value.Start, minf.Value.End, "stbl");
        if (stbl is null) return null;
        var stsd = FindBox(b, stbl.Value.Start, stbl.Value.End, "stsd");
        if (stsd is null || stsd.Value.Start + 16 > b.Length) return null;

        // version+flags(4) + entry_count(4), then the first sample entry at +8: size(4) + format(4).
        var entry = stsd.Value.Start + 8;
        if (entry + 8 > b.Length) return null;
        var entrySize = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(entry, 4));
        // The entry's declared size is clamped to the buffer, so child boxes are never searched
        // past the end of the file.
        var entryEnd = (int)Math.Min(b.Length, entry + entrySize);
        if (entrySize < 16 || entryEnd <= entry + 8) return null;

        // AudioSampleEntry fields precede the child boxes. QuickTime version 1/2 entries carry
        // extra fields, so skip by version rather than pretending they are version 0.
        var esdsStart = entry + 8;
        // The version field lies 8 bytes into the entry content, after 6 reserved bytes and the
        // data_reference_index; an unreadable version reads as 0 and selects the 28-byte layout.
        // Version 1 adds 16 bytes and version 2 adds 36.
        var version = ReadU16(b, esdsStart + 8);
        var fixedFieldSize = version == 1 ? 44 : version == 2 ? 64 : 28;
        var childStart = esdsStart + fixedFieldSize;
        if (childStart + 8 > entryEnd) return null;

        var esds = FindBox(b, childStart, entryEnd, "esds");
        // The esds content begins with 4 bytes of version and flags, which are skipped before the
        // descriptors.
        if (esds is null || esds.Value.Start + 4 >= esds.Value.End) return null;

        // ES_Descriptor (tag 0x03), then DecoderConfigDescriptor (tag 0x04), then the
        // DecoderSpecificInfo (tag 0x05) whose first 5 bits hold the audio object type — 5 is SBR,
        // 29 is SBR+PS. Descriptor lengths are base-128 and are read as such.
        return FindAudioSpecificObjectType(b, esds.Value.Start + 4, esds.Value.End, 0);
    }

    /// <summary>
    /// Scans the descriptors in [start, end) and recurses into ES and DecoderConfig descriptors,
    /// with depth capped at 8. A tag 5 returns the top five bits of its first byte: for example
    /// 0x2B &gt;&gt; 3 = 5 (SBR) and 0x12 &gt;&gt; 3 = 2. Returns null when no tag 5 is reached.
    /// </summary>
    private static int? FindAudioSpecificObjectType(byte[] b, int start, int end, int depth)
    {
        if (depth > 8) return null;
        var p = start;
        while (p + 2 <= end)
        {
            var tag = b[p++];
            if (tag == 0) break;
            var length = ReadDescriptorLength(b, ref p, end);
            // An unreadable length, or one running past the range, ends the scan at this level.
            if (length < 0 || p + length > end) break;
            if (tag == 5 && length > 0)
                return b[p] >> 3;
            if (tag == 3 && length >= 3)
            {
                // ES_ID(2) and stream priority. Optional dependency, URL and OCR streams follow.
                var child = p + 2;
                var flags = b[child++];
                // Flag 0x80 adds a 2-byte depends-on ES_ID, flag 0x40 a length byte plus that many
                // URL bytes, and flag 0x20 a 2-byte OCR ES_ID; whatever remains inside the
                // descriptor is searched for nested descriptors.
                if ((flags & 0x80) != 0) child += 2;
                if ((flags & 0x40) != 0 && child < end)
                {
                    var urlLength = b[child++];
                    child += urlLength;
                }
                if ((flags & 0x20) != 0) child += 2;
                if (child < p + length)
                {
                    var nested = FindAudioSpecificObjectType(b, child, p + length, depth + 1);
                    if (nested is not null) return nested;
                }
            }
            else if (tag == 4 && length >= 13)
            {
                // Payload type(1), max bitrate(4), average bitrate(4).
                var nested = FindAudioSpecificObjectType(b, p + 13, p + length, depth + 1);
                if (nested is not null) return nested;
            }
            p += length;
        }
        return null;
    }

    /// <summary>
    /// Reads up to four base-128 octets, with the high bit meaning that more follow. For example
    /// 0x81 0x01 gives 129, and 0x80 0x80 0x80 0x22 gives 34. Returns -1 when the range ends or the
    /// fourth octet still has its high bit set. pos ends past the consumed octets.
    /// </summary>
    private static int ReadDescriptorLength(byte[] b, ref int pos, int end)
    {
        var value = 0;
        for (var i = 0; i < 4 && pos < end; i++)
        {
            var octet = b[pos++];
            value = (value << 7) | (octet & 0x7f);
            if ((octet & 0x80) == 0) return value;
        }
        return -1;
    }

    /// <summary>
    /// Returns 0 when the two bytes lie past the buffer.
    /// </summary>
    private static ushort ReadU16(byte[] b, int offset) =>
        offset + 2 > b.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset, 2));

    private static int ReadSampleCount(byte[] b, int mdiaStart, int mdiaEnd)
    {
        var minf = FindBox(b, mdiaStart, mdiaEnd, "minf");
        if (minf is null) return 0;
        var stbl = FindBox(b, minf.Value.Start, minf.Value.End, "stbl");
        if (stbl is null) return 0;
        var stsz = FindBox(b, stbl.Value.Start, stbl.Value.End, "stsz");
        if (stsz is null || stsz.Value.Start + 12 > b.Length) return 0;
        // version+flags(4) + sample_size(4) + sample_count(4)
        return (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(stsz.Value.Start + 8, 4));
    }

    /// <summary>Content bounds [Start, End) of the first direct child of [from, to) whose type matches.</summary>
    internal static (int Start, int End)? FindBox(byte[] b, int from, int to, string type)
    {
        // Only direct children are examined. A size of 1 means a 64-bit size follows the type and
        // the header grows to 16 bytes, and a size of 0 means the box runs to the end of the
        // container. Example: a 24-byte box at offset 100 yields (108, 124).
        var p = from;
        while (p + 8 <= to)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4));
            var boxType = Encoding.ASCII.GetString(b, p + 4, 4);
            var header = 8;
            if (size == 1)
            {
                if (p + 16 > to) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(p + 8, 8));
                header = 16;
            }
            else if (size == 0) size = to - p;       // box runs to the end of its container
            // A size smaller than its header, or one that overruns the container, stops the walk
            // and gives null even if a later sibling would match.
            if (size < header || p + size > to) break;
            if (boxType == type) return (p + header, (int)(p + size));
            p += (int)size;
        }
        return null;
    }

    /// <summary>
    /// Same walk as FindBox, but it collects every matching sibling in file order and keeps the
    /// matches found before any malformed header.
    /// </summary>
    internal static List<(int Start, int End)> FindChildren(byte[] b, int from, int to, string type)
    {
        var result = new List<(int Start, int End)>();
        var p = from;
        while (p + 8 <= to)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4));
            var boxType = Encoding.ASCII.GetString(b, p + 4, 4);
            var header = 8;
            if (size == 1)
            {
                if (p + 16 > to) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(p + 8, 8));
                header = 16;
            }
            else if (size == 0) size = to - p;
            if (size < header || p + size > to) break;
            if (boxType == type) result.Add((p + header, (int)(p + size)));
            p += (int)size;
        }
        return result;
    }
}
