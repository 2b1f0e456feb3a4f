using System.Buffers.Binary;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One detected shot — derived from the source file's own keyframe table, not from any analysis.
/// </summary>
public sealed record ShotSpan(double StartSeconds, double EndSeconds)
{
    public double DurationSeconds => EndSeconds - StartSeconds;

    public string Display => $"{StartSeconds:F2}–{EndSeconds:F2} 秒（{DurationSeconds:F2} 秒）";
}

/// <summary>
/// Reads a downloaded clip's own <c>stss</c> keyframe table and turns it into shot spans, using
/// the spacing between encoded keyframes as the source's shot structure.
/// </summary>
public static class Mp4Keyframes
{
    /// <summary>Every encoded keyframe's presentation time in seconds; empty when there is none.</summary>
    public static IReadOnlyList<double> ReadKeyframeTimes(string path)
    {
        var times = new List<double>();
        try
        {
            if (!File.Exists(path)) return times;
            var b = File.ReadAllBytes(path);
            var moov = Mp4Tracks.FindBox(b, 0, b.Length, "moov");
            if (moov is null) return times;

            foreach (var trak in Mp4Tracks.FindChildren(b, moov.Value.Start, moov.Value.End, "trak"))
            {
                var mdia = Mp4Tracks.FindBox(b, trak.Start, trak.End, "mdia");
                if (mdia is null) continue;
                var handler = Mp4Tracks.FindBox(b, mdia.Value.Start, mdia.Value.End, "hdlr");
                if (handler is null || Mp4Tracks.ReadHandler(handler.Value.Start, b) != "vide") continue;

                // The first video track whose table is readable is the shot table.
                var mdhd = Mp4Tracks.FindBox(b, mdia.Value.Start, mdia.Value.End, "mdhd");
                var minf = Mp4Tracks.FindBox(b, mdia.Value.Start, mdia.Value.End, "minf");
                if (mdhd is null || minf is null) continue;
                var stbl = Mp4Tracks.FindBox(b, minf.Value.Start, minf.Value.End, "stbl");
                if (stbl is null) continue;

                var timescale = Mp4Tracks.ReadMdhd(b, mdhd.Value.Start).Timescale;
                if (timescale == 0) continue;

                var syncSamples = ReadSyncSampleNumbers(b, stbl.Value.Start, stbl.Value.End);
                // A track with no stss box is skipped here rather than treated as all keyframes.
                if (syncSamples.Count == 0) continue;

                var pts = LookupDts(b, stbl.Value.Start, stbl.Value.End, syncSamples);
                var editOffset = ReadEditListOffset(b, trak.Start, trak.End);

                foreach (var sample in syncSamples)
                    if (pts.TryGetValue(sample, out var dts))
                    {
                        // Presentation time is the decode time minus the first-edit media offset,
                        // in seconds. For example, DTS 180000, offset 3000 and timescale 90000
                        // give 1.967 s. Keyframes that the edit list cuts off are clamped to 0.
                        var t = (double)((long)dts - (long)editOffset) / timescale;
                        if (t < 0) t = 0;
                        times.Add(Math.Round(t, 3));
                    }
                // Only the first video track that has a non-empty sync table is used; later tracks
                // are never read.
                break;
            }
            // Sorting keeps the times ascending, which the coalescing in ReadShotTable depends on.
            times.Sort();
        }
        // An unreadable file is not an error here: it simply yields no keyframe table.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return times;
    }

    /// <summary>
    /// Shot spans over <c>0..durationSeconds</c>, with a first shot starting at 0 added when the
    /// first keyframe lies more than 50 ms past the timeline origin.
    /// </summary>
    public static IReadOnlyList<ShotSpan> ReadShotTable(string path, double durationSeconds)
    {
        var keyframes = ReadKeyframeTimes(path);
        if (keyframes.Count == 0) return Array.Empty<ShotSpan>();

        // Coalesce: keyframes no more than 50 ms after the previous boundary are dropped.
        var boundaries = new List<double>();
        if (keyframes[0] > 0.05) boundaries.Add(0);
        // For example, keyframes 0, 0.04 and 2.0 give boundaries 0 and 2.0.
        foreach (var t in keyframes)
            if (boundaries.Count == 0 || t - boundaries[^1] > 0.05)
                boundaries.Add(t);

        // The last shot ends at the file's own duration when it is known.
        var tail = durationSeconds > boundaries[^1] ? durationSeconds : boundaries[^1] + 0.5;
        // A positive duration always becomes the tail, even when it lies before the last boundary.
        // That final span then fails the 50 ms check below and is dropped.
        if (durationSeconds > 0) tail = durationSeconds;

        var spans = new List<ShotSpan>();
        for (var i = 0; i < boundaries.Count; i++)
        {
            var start = boundaries[i];
            var end = i + 1 < boundaries.Count ? boundaries[i + 1] : tail;
            // Spans of 50 ms or less are never emitted.
            if (end - start > 0.05)
                spans.Add(new ShotSpan(start, Math.Round(end, 3)));
        }
        return spans;
    }

    /// <summary>
    /// Whether a keyframe table looks like real shot cuts: at least three spans whose mean
    /// duration lies between 0.8 s and 6 s.
    /// </summary>
    public static bool LooksLikeShotTable(IReadOnlyList<ShotSpan> spans)
    {
        if (spans.Count < 3) return false;
        var durations = spans.Select(s => s.DurationSeconds).ToArray();
        var mean = durations.Average();
        // For example, spans of 2, 3 and 4 s have a mean of 3 s, which is accepted.
        return mean is >= 0.8 and <= 6.0;
    }

    // ---- stss / stts / elst ------------------------------------------------------------------

    private static List<int> ReadSyncSampleNumbers(byte[] b, int stblStart, int stblEnd)
    {
        var result = new List<int>();
        var stss = Mp4Tracks.FindBox(b, stblStart, stblEnd, "stss");
        if (stss is null || stss.Value.Start + 8 > b.Length) return result;
        var count = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(stss.Value.Start + 4, 4));
        // Reading is bounded by entry_count, the stss box end and the file end, whichever comes
        // first.
        for (int i = 0, p = stss.Value.Start + 8; i < count && p + 4 <= b.Length && p + 4 <= stss.Value.End; i++, p += 4)
            result.Add((int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4)));
        return result;
    }

    /// <summary>
    /// DTS of each sample number (stts run-length decoding), computed up to `upToSampleNumber`
    /// and not past it.
    /// </summary>
    private static Dictionary<int, uint> BuildDtsLookup(byte[] b, int stblStart, int stblEnd, int upToSampleNumber)
    {
        var result = new Dictionary<int, uint>();
        var stts = Mp4Tracks.FindBox(b, stblStart, stblEnd, "stts");
        if (stts is null || stts.Value.Start + 8 > b.Length) return result;

        var entryCount = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(stts.Value.Start + 4, 4));
        long pos = stts.Value.Start + 8;
        int sampleIndex = 1;
        uint dts = 0;
        for (int i = 0; i < entryCount && pos + 8 <= b.Length && pos + 8 <= stts.Value.End; i++, pos += 8)
        {
            var count = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)pos, 4));
            var delta = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)pos + 4, 4));
            for (int j = 0; j < count; j++, sampleIndex++)
            {
                result[sampleIndex] = dts;
                dts += delta;
                if (sampleIndex >= upToSampleNumber) return result;
            }
        }
        return result;
    }

    /// <summary>
    /// DTS of each listed sample number, computed from the stts runs without expanding them
    /// sample by sample.
    /// </summary>
    private static Dictionary<int, uint> LookupDts(byte[] b, int stblStart, int stblEnd, IReadOnlyCollection<int> sampleNumbers)
    {
        var result = new Dictionary<int, uint>();
        var stts = Mp4Tracks.FindBox(b, stblStart, stblEnd, "stts");
        if (stts is null || stts.Value.Start + 8 > b.Length) return result;

        // Wanted numbers are sorted, distinct and at least 1, so one forward pass over the runs
        // finds them all. Numbers that went negative in the int cast are dropped.
        var wanted = sampleNumbers.Where(n => n >= 1).Distinct().OrderBy(n => n).ToList();
        var entryCount = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(stts.Value.Start + 4, 4));
        long pos = stts.Value.Start + 8;
        long runStart = 1;
        uint dts = 0;
        var k = 0;
        // The scan stops as soon as every wanted sample has been placed, or at the end of the box.
        for (int i = 0; i < entryCount && k < wanted.Count && pos + 8 <= b.Length && pos + 8 <= stts.Value.End; i++, pos += 8)
        {
            var count = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)pos, 4));
            var delta = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)pos + 4, 4));
            // A zero count, or one that went negative in the int cast, is skipped without
            // advancing runStart.
            if (count <= 0) continue;
            var runEnd = runStart + count;
            while (k < wanted.Count && wanted[k] < runEnd)
            {
                // The offset into the run times delta is computed in long, then wrapped to 32 bits
                // like the running DTS. For example, a run starting at sample 1 with delta 512
                // puts sample 4 at 1536.
                result[wanted[k]] = unchecked(dts + (uint)((wanted[k] - runStart) * delta));
                k++;
            }
            // Multiplying in long keeps count times delta from overflowing int before it is
            // truncated to uint.
            dts = unchecked(dts + (uint)(count * (long)delta));
            runStart = runEnd;
        }
        return result;
    }

    /// <summary>
    /// First-frame offset a leading edit list adds, in track timescale ticks; only the first
    /// entry's media time is read, and a negative or zero media time adds nothing.
    /// </summary>
    private static uint ReadEditListOffset(byte[] b, int trakStart, int trakEnd)
    {
        var edts = Mp4Tracks.FindBox(b, trakStart, trakEnd, "edts");
        if (edts is null) return 0;
        var elst = Mp4Tracks.FindBox(b, edts.Value.Start, edts.Value.End, "elst");
        if (elst is null || elst.Value.Start + 12 > b.Length) return 0;

        var version = b[elst.Value.Start];
        var entryCount = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(elst.Value.Start + 4, 4));
        if (entryCount == 0) return 0;

        var pos = elst.Value.Start + 8;
        if (version == 1)
        {
            if (pos + 16 > b.Length) return 0;
            // Version 1 entries are segment_duration(8) then media_time(8); a media time of -1
            // marks an empty edit and adds nothing.
            var mediaTime = (long)BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(pos + 8, 8));
            return mediaTime <= 0 ? 0 : (uint)mediaTime;
        }
        if (pos + 8 > b.Length) return 0;
        // Version 0 entries are segment_duration(4) then media_time(4).
        var shortMediaTime = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(pos + 4, 4));
        return shortMediaTime <= 0 ? 0 : (uint)shortMediaTime;
    }
}
