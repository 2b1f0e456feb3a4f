/*
 * Summarizes frame timing in an MP4 file's video tracks by reading its sample tables straight from
 * the bytes. Inspect scans the top-level boxes for the movie metadata box and loads it into
 * memory. It then picks out tracks whose handler type is "vide", reads each one's media timescale,
 * and passes the sample tables to ReadSampleTiming, which decodes duration and composition-offset
 * runs through TryReadRuns. Per-track results are merged by OR-ing the flags and taking the
 * largest seconds values. Tables that are missing, oversized or inconsistent produce a neutral
 * summary rather than a partial one.
 */
using System.Buffers.Binary;

namespace AIVideoStudio.Core.Services;

/// Local summary of timing facts that affect stream-copy cuts.
internal sealed record VideoFrameTiming(
    bool HasInvalidTiming,
    double MaxPresentationOffsetSeconds,
    bool HasPresentationReorder,
    bool HasVariableFrameDuration,
    double MaxFrameDurationSeconds);

internal static class VideoFrameTimestamps
{
    /// <summary>
    /// Caps the metadata box payload copied into memory at 8 MiB; a larger box is treated as if no
    /// metadata were present.
    /// </summary>
    private const int MaxMetadataBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Bounds both the entry count of a run table and the total sample count summed over its runs,
    /// which keeps the int casts and counters in TryReadRuns from overflowing.
    /// </summary>
    private const int MaxSamples = 200_000;
    private const int MaxTopLevelBoxes = 10_000;

    public static bool HasInvalidTiming(string path)
        => Inspect(path).HasInvalidTiming;

    public static VideoFrameTiming Inspect(string path)
    {
        bool hasInvalidTiming = false;
        double maxPresentationOffsetSeconds = 0;
        bool hasPresentationReorder = false;
        bool hasVariableFrameDuration = false;
        double maxFrameDurationSeconds = 0;

        using var stream = File.OpenRead(path);
        var moov = ReadMovieMetadata(stream);
        // A file with no readable metadata box reports no timing problems and zero durations.
        if (moov is null)
            return new VideoFrameTiming(false, 0, false, false, 0);

        foreach (var trak in Mp4Boxes.Children(moov).Where(b => b.Type == "trak"))
        {
            var mdia = Mp4Boxes.Find(Mp4Boxes.Children(trak), "mdia");
            if (mdia is null) continue;
            var media = Mp4Boxes.Children(mdia);
            var hdlr = Mp4Boxes.Find(media, "hdlr");
            // The handler payload holds 4 bytes of version and flags and 4 pre-defined bytes
            // before the handler type, so the type is read at bytes 8 to 11.
            if (hdlr is null || hdlr.Content.Length < 12 || !hdlr.Content.AsSpan(8, 4).SequenceEqual("vide"u8))
                continue;
            var minf = Mp4Boxes.Find(media, "minf");
            var stbl = minf is null ? null : Mp4Boxes.Find(Mp4Boxes.Children(minf), "stbl");
            if (stbl is null) continue;
            // A missing timescale comes back as 0, and ReadSampleTiming then reports both seconds
            // values as 0 instead of dividing by it.
            var track = ReadSampleTiming(Mp4Boxes.Children(stbl), ReadTimescale(media));
            hasInvalidTiming |= track.HasInvalidTiming;
            maxPresentationOffsetSeconds = Math.Max(maxPresentationOffsetSeconds, track.MaxPresentationOffsetSeconds);
            hasPresentationReorder |= track.HasPresentationReorder;
            hasVariableFrameDuration |= track.HasVariableFrameDuration;
            maxFrameDurationSeconds = Math.Max(maxFrameDurationSeconds, track.MaxFrameDurationSeconds);
        }

        return new VideoFrameTiming(
            hasInvalidTiming,
            maxPresentationOffsetSeconds,
            hasPresentationReorder,
            hasVariableFrameDuration,
            maxFrameDurationSeconds);
    }

    private static uint ReadTimescale(List<Mp4Box> media)
    {
        var mdhd = Mp4Boxes.Find(media, "mdhd");
        if (mdhd is null || mdhd.Content.Length < 16) return 0;
        // Version 1 stores 64-bit creation and modification times, so the timescale sits at offset
        // 20 (4 + 8 + 8) instead of 12 (4 + 4 + 4).
        int offset = mdhd.Content[0] == 1 ? 20 : 12;
        return offset + 4 > mdhd.Content.Length ? 0 : Mp4Boxes.ReadU32(mdhd.Content, offset);
    }

    private static Mp4Box? ReadMovieMetadata(Stream stream)
    {
        Span<byte> header = stackalloc byte[16];
        // At least 8 bytes must remain for a box size and type; the loop stops at end of file or
        // after MaxTopLevelBoxes boxes.
        for (int boxes = 0; boxes < MaxTopLevelBoxes && stream.Position + 8 <= stream.Length; boxes++)
        {
            long start = stream.Position;
            stream.ReadExactly(header[..8]);
            ulong rawSize = BinaryPrimitives.ReadUInt32BigEndian(header);
            int headerSize = 8;
            // A size of 1 means a 64-bit size follows the type, which makes the header 16 bytes.
            if (rawSize == 1)
            {
                if (stream.Position + 8 > stream.Length) return null;
                stream.ReadExactly(header[8..16]);
                ulong size64 = BinaryPrimitives.ReadUInt64BigEndian(header[8..16]);
                if (size64 > long.MaxValue) return null;
                rawSize = size64;
                headerSize = 16;
            }
            else if (rawSize == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                rawSize = (ulong)(stream.Length - start);
            }

            // A box smaller than its own header or reaching past the end of the file ends the scan
            // with no result.
            if (rawSize < (ulong)headerSize || rawSize > (ulong)(stream.Length - start)) return null;
            if (header.Slice(4, 4).SequenceEqual("moov"u8))
            {
                long contentLength = (long)rawSize - headerSize;
                if (contentLength > MaxMetadataBytes) return null;
                byte[] content = new byte[(int)contentLength];
                stream.ReadExactly(content);
                return new Mp4Box("moov", content);
            }
            // Skipping by the declared size moves the stream to the next top-level box header.
            stream.Position = start + (long)rawSize;
        }
        return null;
    }

    private static VideoFrameTiming ReadSampleTiming(List<Mp4Box> tables, uint timescale)
    {
        if (!TryReadRuns(Mp4Boxes.Find(tables, "stts"), false,
                out var durationRuns, out var samples) ||
            samples == 0)
        {
            return new VideoFrameTiming(false, 0, false, false, 0);
        }

        var sizes = Mp4Boxes.Find(tables, "stsz");
        // The sample count at offset 8 of stsz must equal the total from stts, or the tables
        // disagree and the track is left unreported.
        if (sizes is not null &&
            (sizes.Content.Length < 12 || Mp4Boxes.ReadU32(sizes.Content, 8) != samples))
        {
            return new VideoFrameTiming(false, 0, false, false, 0);
        }

        // A zero-duration sample makes frame boundaries ambiguous, so it is
        // reported as invalid timing.
        bool hasInvalidTiming = durationRuns.Any(run => run.SampleDuration == 0 && run.Count > 0);
        var durations = durationRuns.Where(run => run.Count > 0).ToList();
        bool hasVariableFrameDuration = false;
        if (durations.Count > 1)
        {
            // Treat only meaningfully different durations as variable.
            long shortest = durations.Min(run => run.SampleDuration);
            long longest = durations.Max(run => run.SampleDuration);
            // For example, runs of 1000 and 1200 ticks are not variable (1200 ≤ 1250), while 1000
            // and 1300 are; a zero shortest run is excluded here because it is already flagged as
            // invalid.
            hasVariableFrameDuration = shortest > 0 && longest > shortest * 1.25;
        }
        // For example, a longest run of 3003 ticks at a timescale of 90000 gives about 0.0334
        // seconds.
        double maxFrameDurationSeconds = timescale == 0 || durations.Count == 0
            ? 0
            : durations.Max(run => run.SampleDuration) / (double)timescale;

        long maxPresentationOffset = 0;

        var offsets = Mp4Boxes.Find(tables, "ctts");
        // Without a usable ctts table, presentation order equals decode order, so no offset or
        // reordering is reported.
        if (offsets is null || offsets.Content.Length < 8 || offsets.Content[0] > 1)
            return new VideoFrameTiming(
                hasInvalidTiming,
                0,
                false,
                hasVariableFrameDuration,
                maxFrameDurationSeconds);
        // Version 1 composition offsets are signed and version 0 offsets are unsigned; the run
        // total must cover exactly the same samples as stts.
        if (!TryReadRuns(offsets, offsets.Content[0] == 1,
                out var offsetRuns, out int offsetSamples) ||
            offsetSamples != samples)
        {
            return new VideoFrameTiming(
                hasInvalidTiming,
                0,
                false,
                hasVariableFrameDuration,
                maxFrameDurationSeconds);
        }

        // Any nonzero offset counts as reordering, including one constant shift applied to every
        // frame.
        bool hasPresentationReorder = offsetRuns.Any(run => run.SampleDuration != 0);
        // Two samples that land on the same presentation time are marked as invalid timing.
        var presentation = new HashSet<long>();
        int offsetRunIndex = 0;
        int currentOffsetCount = 0;
        long currentOffset = 0;
        long cumulativeDecodeTime = 0;
        foreach (var run in durationRuns)
        {
            for (int i = 0; i < run.Count; i++)
            {
                // Zero-count offset runs are skipped here; because both tables hold the same
                // number of samples, the offset runs cannot run out before the last sample.
                while (currentOffsetCount == 0)
                {
                    // Move on to the next offset run once the current one is used up.
                    (currentOffsetCount, currentOffset) = offsetRuns[offsetRunIndex++];
                }

                // For example, with 1000-tick frames and offsets 2000 then 0, the first sample
                // presents at 2000 and the second at 1000.
                long presentationDecodeTime = cumulativeDecodeTime + currentOffset;
                if (!presentation.Add(presentationDecodeTime))
                    hasInvalidTiming = true;
                // Negative offsets from version 1 tables never raise the maximum, which starts at
                // 0.
                if (currentOffset > maxPresentationOffset)
                    maxPresentationOffset = currentOffset;

                cumulativeDecodeTime += run.SampleDuration;
                currentOffsetCount--;
            }
        }

        return new VideoFrameTiming(
            hasInvalidTiming,
            timescale == 0 ? 0 : maxPresentationOffset / (double)timescale,
            hasPresentationReorder,
            hasVariableFrameDuration,
            maxFrameDurationSeconds);
    }

    private static bool TryReadRuns(
        Mp4Box? table,
        bool signed,
        out List<(int Count, long SampleDuration)> runs,
        out int samples)
    {
        runs = [];
        samples = 0;
        if (table is null || table.Content.Length < 8 || table.Content[0] > 1) return false;

        byte[] content = table.Content;
        uint entries = Mp4Boxes.ReadU32(content, 4);
        // Each entry takes 8 bytes after the 8-byte table header, so an entry count that the
        // payload cannot hold is rejected.
        if (entries > MaxSamples || entries > (content.Length - 8) / 8) return false;
        for (int i = 0; i < entries; i++)
        {
            int offset = 8 + i * 8;
            uint count = Mp4Boxes.ReadU32(content, offset);
            // Checking against the remaining allowance keeps the running total at or below
            // MaxSamples.
            if (count > MaxSamples - samples) return false;
            long duration = signed
                ? BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(offset + 4, 4))
                : Mp4Boxes.ReadU32(content, offset + 4);
            runs.Add(((int)count, duration));
            samples += (int)count;
        }
        return true;
    }
}
