using System.Buffers.Binary;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.Mp4;

/// <summary>
/// One parsed 'trak' of an MP4: its handler, media timescale and the sample tables (stts, ctts,
/// stsc, stsz, stco/co64, stss), read into flat per-sample arrays. The muxer plans which samples to
/// keep from these arrays and asks the track to rewrite its tkhd, mdhd and stbl for that plan; every
/// other box of the track is copied unchanged.
/// </summary>
internal sealed class Mp4Track
{
    private Mp4Track(
        Mp4Box sourceTrak,
        string handler,
        uint timescale,
        uint[] sampleDurations,
        int[] compositionOffsets,
        int[] sampleSizes,
        long[] chunkOffsets,
        int[] samplesPerChunk,
        int[] syncSampleIndices,
        bool largeChunkOffsets)
    {
        SourceTrak = sourceTrak;
        Handler = handler;
        Timescale = timescale;
        SampleDurations = sampleDurations;
        CompositionOffsets = compositionOffsets;
        SampleSizes = sampleSizes;
        ChunkOffsets = chunkOffsets;
        SamplesPerChunk = samplesPerChunk;
        SyncSampleIndices = syncSampleIndices;
        LargeChunkOffsets = largeChunkOffsets;
    }

    /// <summary>The original 'trak' box; children the muxer does not rebuild are copied from it.</summary>
    public Mp4Box SourceTrak { get; }

    /// <summary>The hdlr handler type: "vide" for video, "soun" for audio.</summary>
    public string Handler { get; }

    public bool IsVideo => Handler == "vide";

    public bool IsAudio => Handler == "soun";

    /// <summary>Media ticks per second from mdhd; 0 when mdhd is missing.</summary>
    public uint Timescale { get; }

    /// <summary>Decode duration of each sample, in media ticks (expanded from stts).</summary>
    public uint[] SampleDurations { get; }

    /// <summary>Presentation minus decode time of each sample (expanded from ctts; zeros without it).</summary>
    private int[] CompositionOffsets { get; }

    /// <summary>Byte size of each sample (from stsz).</summary>
    public int[] SampleSizes { get; }

    /// <summary>File offset of each chunk (from stco or co64).</summary>
    public long[] ChunkOffsets { get; }

    /// <summary>Number of samples in each chunk (expanded from stsc).</summary>
    private int[] SamplesPerChunk { get; }

    /// <summary>Zero-based indexes of the sync (key) samples; empty when the track has no stss,
    /// which means every sample is a sync sample.</summary>
    public int[] SyncSampleIndices { get; }

    /// <summary>True when the source used co64; the rebuilt table keeps the same box type, so its
    /// size does not depend on the offset values.</summary>
    private bool LargeChunkOffsets { get; }

    public int SampleCount => SampleSizes.Length;

    public long MediaBytes => SampleSizes.Sum(size => (long)size);

    /// <summary>The track's own timeline: the sum of its sample durations.</summary>
    public double DurationSeconds =>
        Timescale == 0 ? 0 : SampleDurations.Sum(duration => (double)duration) / Timescale;

    /// <summary>Decode start of a sample, in seconds on the track's own timeline.</summary>
    public double SampleStartSeconds(int index)
    {
        if (Timescale == 0)
        {
            return 0;
        }
        long ticks = 0;
        for (int i = 0; i < index && i < SampleDurations.Length; i++)
        {
            ticks += SampleDurations[i];
        }
        return (double)ticks / Timescale;
    }

    /// <summary>
    /// The earliest presentation time of the given samples once they are written as a track of
    /// their own: decode times restart at 0 and each sample keeps its composition offset. Null when
    /// no sample is given.
    /// </summary>
    public long? MinPresentationTicks(IReadOnlyList<int> samples)
    {
        if (samples.Count == 0)
        {
            return null;
        }
        long decode = 0;
        long min = long.MaxValue;
        foreach (int index in samples)
        {
            min = Math.Min(min, decode + CompositionOffsets[index]);
            decode += SampleDurations[index];
        }
        return Math.Max(0, min);
    }

    /// <summary>The sample indexes of each chunk, in file order.</summary>
    public List<List<int>> ChunkSampleMap()
    {
        var chunks = new List<List<int>>(SamplesPerChunk.Length);
        int sample = 0;
        foreach (int count in SamplesPerChunk)
        {
            var chunk = new List<int>(Math.Max(0, count));
            for (int i = 0; i < count && sample < SampleCount; i++)
            {
                chunk.Add(sample++);
            }
            chunks.Add(chunk);
        }
        return chunks;
    }

    /// <summary>File offset and size of every sample; offset -1 for a sample no chunk places.</summary>
    public (long Offset, int Size)[] SampleFileOffsets()
    {
        var result = new (long Offset, int Size)[SampleCount];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (-1, SampleSizes[i]);
        }
        var chunks = ChunkSampleMap();
        for (int chunk = 0; chunk < chunks.Count && chunk < ChunkOffsets.Length; chunk++)
        {
            long offset = ChunkOffsets[chunk];
            foreach (int index in chunks[chunk])
            {
                result[index] = (offset, SampleSizes[index]);
                offset += SampleSizes[index];
            }
        }
        return result;
    }

    /// <summary>The tkhd box with its duration (in movie ticks) replaced.</summary>
    public Mp4Box WithMovieDuration(uint movieDuration)
    {
        var tkhd = Mp4Boxes.Find(Mp4Boxes.Children(SourceTrak), "tkhd")
            ?? throw new VideoStudioException("参考视频轨道缺少 tkhd。", "BadMp4");
        var data = (byte[])tkhd.Content.Clone();
        // Duration follows version/flags, creation and modification times, track ID and a
        // reserved word: 4 + 8 + 8 + 4 + 4 = 28 for version 1, 4 + 4 + 4 + 4 + 4 = 20 for version 0.
        if (data.Length > 0 && data[0] == 1)
        {
            if (data.Length >= 28 + 8)
            {
                Mp4Boxes.WriteU64(data, 28, movieDuration);
            }
        }
        else if (data.Length >= 20 + 4)
        {
            Mp4Boxes.WriteU32(data, 20, movieDuration);
        }
        return new Mp4Box("tkhd", data);
    }

    /// <summary>The mdhd box with its duration (in media ticks) replaced.</summary>
    public Mp4Box WithDuration(uint duration)
    {
        var mdia = Mp4Boxes.Find(Mp4Boxes.Children(SourceTrak), "mdia");
        var mdhd = mdia is null ? null : Mp4Boxes.Find(Mp4Boxes.Children(mdia), "mdhd");
        if (mdhd is null)
        {
            throw new VideoStudioException("参考视频轨道缺少 mdhd。", "BadMp4");
        }
        var data = (byte[])mdhd.Content.Clone();
        // Duration follows the timescale: byte 24 (64-bit) for version 1, byte 16 for version 0.
        if (data.Length > 0 && data[0] == 1)
        {
            if (data.Length >= 24 + 8)
            {
                Mp4Boxes.WriteU64(data, 24, duration);
            }
        }
        else if (data.Length >= 16 + 4)
        {
            Mp4Boxes.WriteU32(data, 16, duration);
        }
        return new Mp4Box("mdhd", data);
    }

    /// <summary>
    /// Rebuilds the stbl for the kept samples: one chunk per kept chunk at the planned offsets,
    /// with stts, ctts, stsz, stsc, stco/co64 and stss written for those samples only. Sample
    /// description and other non-per-sample boxes are copied; per-sample tables this class does not
    /// rewrite (sdtp, sbgp, subs, stps, stz2's siblings) are left out, because their entries would
    /// no longer line up with the kept samples.
    /// </summary>
    public Mp4Box RebuildStbl(List<int> samples, long[] chunkOffsets, List<List<int>> keptChunks)
    {
        var stbl = Mp4Boxes.Find(Mp4Boxes.Children(Mp4Boxes.Find(Mp4Boxes.Children(
            Mp4Boxes.Find(Mp4Boxes.Children(SourceTrak), "mdia")), "minf")), "stbl");
        // The kept samples in write order: chunk by chunk, as the planner laid them out.
        var ordered = keptChunks.SelectMany(chunk => chunk).ToList();
        var children = new List<Mp4Box>();
        bool wroteTables = false;
        foreach (var child in Mp4Boxes.Children(stbl))
        {
            switch (child.Type)
            {
                case "stts":
                case "ctts":
                case "stsc":
                case "stsz":
                case "stz2":
                case "stco":
                case "co64":
                case "stss":
                    if (!wroteTables)
                    {
                        children.AddRange(BuildTables(ordered, chunkOffsets, keptChunks));
                        wroteTables = true;
                    }
                    break;
                case "sdtp":
                case "sbgp":
                case "subs":
                case "stps":
                case "stsh":
                case "padb":
                    break;
                default:
                    children.Add(child);
                    break;
            }
        }
        if (!wroteTables)
        {
            children.AddRange(BuildTables(ordered, chunkOffsets, keptChunks));
        }
        return new Mp4Box("stbl", Mp4Boxes.Serialize(children));
    }

    private IEnumerable<Mp4Box> BuildTables(List<int> ordered, long[] chunkOffsets, List<List<int>> keptChunks)
    {
        // stts: run-length of decode durations.
        var stts = new List<(uint Count, uint Value)>();
        foreach (int index in ordered)
        {
            uint duration = SampleDurations[index];
            if (stts.Count > 0 && stts[^1].Value == duration)
            {
                stts[^1] = (stts[^1].Count + 1, duration);
            }
            else
            {
                stts.Add((1, duration));
            }
        }
        yield return RunTable("stts", 0, stts);

        // ctts only when some kept sample is shown out of decode order.
        if (ordered.Any(index => CompositionOffsets[index] != 0))
        {
            var ctts = new List<(uint Count, uint Value)>();
            foreach (int index in ordered)
            {
                uint offset = unchecked((uint)CompositionOffsets[index]);
                if (ctts.Count > 0 && ctts[^1].Value == offset)
                {
                    ctts[^1] = (ctts[^1].Count + 1, offset);
                }
                else
                {
                    ctts.Add((1, offset));
                }
            }
            byte version = (byte)(ordered.Any(index => CompositionOffsets[index] < 0) ? 1 : 0);
            yield return RunTable("ctts", version, ctts);
        }

        // stsc: first chunk (1-based), samples per chunk, sample description index 1.
        var stsc = new List<(uint First, uint Count)>();
        for (int chunk = 0; chunk < keptChunks.Count; chunk++)
        {
            uint count = (uint)keptChunks[chunk].Count;
            if (stsc.Count == 0 || stsc[^1].Count != count)
            {
                stsc.Add(((uint)chunk + 1, count));
            }
        }
        var stscData = new byte[8 + stsc.Count * 12];
        Mp4Boxes.WriteU32(stscData, 4, (uint)stsc.Count);
        for (int i = 0; i < stsc.Count; i++)
        {
            Mp4Boxes.WriteU32(stscData, 8 + i * 12, stsc[i].First);
            Mp4Boxes.WriteU32(stscData, 12 + i * 12, stsc[i].Count);
            Mp4Boxes.WriteU32(stscData, 16 + i * 12, 1);
        }
        yield return new Mp4Box("stsc", stscData);

        // stsz: sample size 0 (sizes vary), count, then one size per sample.
        var stszData = new byte[12 + ordered.Count * 4];
        Mp4Boxes.WriteU32(stszData, 8, (uint)ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            Mp4Boxes.WriteU32(stszData, 12 + i * 4, (uint)SampleSizes[ordered[i]]);
        }
        yield return new Mp4Box("stsz", stszData);

        // stco / co64: the planned chunk offsets.
        int width = LargeChunkOffsets ? 8 : 4;
        var chunkData = new byte[8 + chunkOffsets.Length * width];
        Mp4Boxes.WriteU32(chunkData, 4, (uint)chunkOffsets.Length);
        for (int i = 0; i < chunkOffsets.Length; i++)
        {
            if (LargeChunkOffsets)
            {
                Mp4Boxes.WriteU64(chunkData, 8 + i * 8, (ulong)chunkOffsets[i]);
            }
            else
            {
                if (chunkOffsets[i] > uint.MaxValue)
                {
                    throw new VideoStudioException("输出文件超过 4 GB，无法用 32 位块偏移表示。", "Mp4TooLarge");
                }
                Mp4Boxes.WriteU32(chunkData, 8 + i * 4, (uint)chunkOffsets[i]);
            }
        }
        yield return new Mp4Box(LargeChunkOffsets ? "co64" : "stco", chunkData);

        // stss: only when the source had one; the kept sync samples renumbered from 1.
        if (SyncSampleIndices.Length > 0)
        {
            var sync = SyncSampleIndices.ToHashSet();
            var kept = new List<uint>();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (sync.Contains(ordered[i]))
                {
                    kept.Add((uint)i + 1);
                }
            }
            var stssData = new byte[8 + kept.Count * 4];
            Mp4Boxes.WriteU32(stssData, 4, (uint)kept.Count);
            for (int i = 0; i < kept.Count; i++)
            {
                Mp4Boxes.WriteU32(stssData, 8 + i * 4, kept[i]);
            }
            yield return new Mp4Box("stss", stssData);
        }
    }

    private static Mp4Box RunTable(string type, byte version, List<(uint Count, uint Value)> runs)
    {
        var data = new byte[8 + runs.Count * 8];
        data[0] = version;
        Mp4Boxes.WriteU32(data, 4, (uint)runs.Count);
        for (int i = 0; i < runs.Count; i++)
        {
            Mp4Boxes.WriteU32(data, 8 + i * 8, runs[i].Count);
            Mp4Boxes.WriteU32(data, 12 + i * 8, runs[i].Value);
        }
        return new Mp4Box(type, data);
    }

    /// <summary>
    /// Reads a 'trak'. Returns null when the track lacks the boxes a sample layout needs (mdia,
    /// hdlr, minf, stbl, stts, stsz, stsc, stco/co64) or when its tables disagree on the sample
    /// count.
    /// </summary>
    public static Mp4Track? Parse(Mp4Box trak)
    {
        var mdia = Mp4Boxes.Find(Mp4Boxes.Children(trak), "mdia");
        if (mdia is null)
        {
            return null;
        }
        var media = Mp4Boxes.Children(mdia);
        var hdlr = Mp4Boxes.Find(media, "hdlr");
        var minf = Mp4Boxes.Find(media, "minf");
        var stbl = minf is null ? null : Mp4Boxes.Find(Mp4Boxes.Children(minf), "stbl");
        if (hdlr is null || hdlr.Content.Length < 12 || stbl is null)
        {
            return null;
        }
        string handler = System.Text.Encoding.ASCII.GetString(hdlr.Content, 8, 4);
        uint timescale = ReadTimescale(Mp4Boxes.Find(media, "mdhd"));

        var tables = Mp4Boxes.Children(stbl);
        var stsz = Mp4Boxes.Find(tables, "stsz");
        var stts = Mp4Boxes.Find(tables, "stts");
        var stsc = Mp4Boxes.Find(tables, "stsc");
        var stco = Mp4Boxes.Find(tables, "stco");
        var co64 = Mp4Boxes.Find(tables, "co64");
        if (stsz is null || stts is null || stsc is null || (stco is null && co64 is null))
        {
            return null;
        }

        // stsz: a non-zero sample size applies to every sample; otherwise one entry each.
        if (stsz.Content.Length < 12)
        {
            return null;
        }
        uint fixedSize = Mp4Boxes.ReadU32(stsz.Content, 4);
        uint sampleCount = Mp4Boxes.ReadU32(stsz.Content, 8);
        if (fixedSize == 0 && sampleCount > (uint)((stsz.Content.Length - 12) / 4))
        {
            return null;
        }
        var sizes = new int[sampleCount];
        for (int i = 0; i < sizes.Length; i++)
        {
            sizes[i] = (int)(fixedSize != 0 ? fixedSize : Mp4Boxes.ReadU32(stsz.Content, 12 + i * 4));
        }

        var durations = ExpandRuns(stts, sizes.Length);
        if (durations is null)
        {
            return null;
        }
        var ctts = Mp4Boxes.Find(tables, "ctts");
        var offsets = new int[sizes.Length];
        if (ctts is not null)
        {
            var expanded = ExpandRuns(ctts, sizes.Length);
            if (expanded is not null)
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    // Version 0 offsets are unsigned, version 1 signed; both fit a 32-bit int here.
                    offsets[i] = unchecked((int)expanded[i]);
                }
            }
        }

        long[] chunkOffsets;
        if (co64 is not null)
        {
            if (co64.Content.Length < 8)
            {
                return null;
            }
            uint count = Mp4Boxes.ReadU32(co64.Content, 4);
            if (count > (uint)((co64.Content.Length - 8) / 8))
            {
                return null;
            }
            chunkOffsets = new long[count];
            for (int i = 0; i < chunkOffsets.Length; i++)
            {
                chunkOffsets[i] = (long)BinaryPrimitives.ReadUInt64BigEndian(co64.Content.AsSpan(8 + i * 8, 8));
            }
        }
        else
        {
            if (stco!.Content.Length < 8)
            {
                return null;
            }
            uint count = Mp4Boxes.ReadU32(stco.Content, 4);
            if (count > (uint)((stco.Content.Length - 8) / 4))
            {
                return null;
            }
            chunkOffsets = new long[count];
            for (int i = 0; i < chunkOffsets.Length; i++)
            {
                chunkOffsets[i] = Mp4Boxes.ReadU32(stco.Content, 8 + i * 4);
            }
        }

        // stsc: runs of (first chunk, samples per chunk, description index), first chunk 1-based;
        // each run lasts until the next run's first chunk, the last one to the final chunk.
        if (stsc.Content.Length < 8)
        {
            return null;
        }
        uint stscCount = Mp4Boxes.ReadU32(stsc.Content, 4);
        if (stscCount > (uint)((stsc.Content.Length - 8) / 12))
        {
            return null;
        }
        var perChunk = new int[chunkOffsets.Length];
        for (int entry = 0; entry < stscCount; entry++)
        {
            long first = Mp4Boxes.ReadU32(stsc.Content, 8 + entry * 12);
            int samplesPer = (int)Mp4Boxes.ReadU32(stsc.Content, 12 + entry * 12);
            long next = entry + 1 < stscCount
                ? Mp4Boxes.ReadU32(stsc.Content, 8 + (entry + 1) * 12)
                : chunkOffsets.Length + 1L;
            for (long chunk = Math.Max(1, first); chunk < next && chunk <= chunkOffsets.Length; chunk++)
            {
                perChunk[chunk - 1] = samplesPer;
            }
        }

        var sync = Array.Empty<int>();
        var stss = Mp4Boxes.Find(tables, "stss");
        if (stss is not null && stss.Content.Length >= 8)
        {
            uint count = Mp4Boxes.ReadU32(stss.Content, 4);
            count = Math.Min(count, (uint)((stss.Content.Length - 8) / 4));
            // stss numbers samples from 1; the muxer works with zero-based indexes.
            sync = Enumerable.Range(0, (int)count)
                .Select(i => (int)Mp4Boxes.ReadU32(stss.Content, 8 + i * 4) - 1)
                .Where(index => index >= 0 && index < sizes.Length)
                .ToArray();
        }

        return new Mp4Track(trak, handler, timescale, durations, offsets, sizes, chunkOffsets, perChunk, sync,
            largeChunkOffsets: co64 is not null);
    }

    private static uint ReadTimescale(Mp4Box? mdhd)
    {
        if (mdhd is null || mdhd.Content.Length < 16)
        {
            return 0;
        }
        int offset = mdhd.Content[0] == 1 ? 20 : 12;
        return offset + 4 > mdhd.Content.Length ? 0 : Mp4Boxes.ReadU32(mdhd.Content, offset);
    }

    /// <summary>Expands a (count, value) run table (stts, ctts) to one value per sample; null when
    /// the runs do not cover exactly <paramref name="samples"/> samples.</summary>
    private static uint[]? ExpandRuns(Mp4Box box, int samples)
    {
        if (box.Content.Length < 8)
        {
            return null;
        }
        uint entries = Mp4Boxes.ReadU32(box.Content, 4);
        if (entries > (uint)((box.Content.Length - 8) / 8))
        {
            return null;
        }
        var values = new uint[samples];
        long at = 0;
        for (int entry = 0; entry < entries; entry++)
        {
            uint count = Mp4Boxes.ReadU32(box.Content, 8 + entry * 8);
            uint value = Mp4Boxes.ReadU32(box.Content, 12 + entry * 8);
            if (at + count > samples)
            {
                return null;
            }
            for (uint i = 0; i < count; i++)
            {
                values[at++] = value;
            }
        }
        return at == samples ? values : null;
    }
}
