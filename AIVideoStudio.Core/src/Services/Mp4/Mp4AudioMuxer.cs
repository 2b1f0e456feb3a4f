/*
 * Rewrites MP4 files without re-encoding by rebuilding the moov box around a newly laid-out mdat.
 * Mux pairs the first video track of one file with the first audio track of another, while
 * NormalizeTimeline, TrimTo and SplitInto rewrite every track of one file through WriteSelection.
 * Every writer runs the same steps: ReadFile parses the source, PlanTrack lays out each track's
 * selected samples, and BuildMoov or BuildMoovForTracks rebuilds the track tables. The moov is
 * assembled twice because its size decides where mdat begins. CopySamples then copies the kept
 * bytes in planned order, the mdat header is patched with its final size, and VerifyOffsets
 * rereads the file; any mismatch between plan and bytes is raised as a VideoStudioException.
 */
using System.Buffers.Binary;
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.Mp4;

/// <summary>
/// 把一段视频的音轨叠到另一段视频上，不重编码：只重建每条轨道的采样表，视频和音频
/// 的采样数据从原文件里按块偏移搬运，最后用新的 moov 把它们重新指一遍。
/// </summary>
public static class Mp4AudioMuxer
{
    /// <summary>
    /// 用 <paramref name="audioSourcePath"/> 的第一条音轨替换 <paramref name="baseVideoPath"/>
    /// 里的音轨，写到 <paramref name="outputPath"/>。
    /// </summary>
    /// <remarks>
    /// 时长按视频轨道固定，音频只保留视频时长以内的采样。音频比视频长时，返回的
    /// <see cref="AudioMuxResult.AudioLongerThanVideo"/> 标明这种情况，调用方据此
    /// 知道音频被截短了。
    /// </remarks>
    public static AudioMuxResult Mux(string baseVideoPath, string audioSourcePath, string outputPath)
    {
        // Both sources are read whole into memory. baseData and audioData are the arrays that
        // CopySamples later slices by each sample's file offset, so each track must be copied from
        // the array of the file it was parsed from.
        var baseFile = ReadFile(baseVideoPath, out var baseData)
            ?? throw new VideoStudioException(
                $"无法解析成片（不是有效的 MP4）：{Path.GetFileName(baseVideoPath)}",
                "BadMp4");
        var audioFile = ReadFile(audioSourcePath, out var audioData)
            ?? throw new VideoStudioException(
                $"无法解析音轨来源（不是有效的 MP4）：{Path.GetFileName(audioSourcePath)}",
                "BadMp4");

        // Only the first video track of the base and the first audio track of the other file
        // survive. BuildMoov drops every other trak, including any audio the base already had.
        var videoTrack = baseFile.Tracks.FirstOrDefault(t => t.IsVideo)
            ?? throw new VideoStudioException("成片里没有视频轨，无法叠加音轨。", "NoVideoTrack");
        var audioTrack = audioFile.Tracks.FirstOrDefault(t => t.IsAudio)
            ?? throw new VideoStudioException(
                $"参考视频里没有音轨：{Path.GetFileName(audioSourcePath)}",
                "NoAudioTrack");

        double videoSeconds = videoTrack.DurationSeconds;
        double audioSeconds = audioTrack.DurationSeconds;
        // A 0.05 s margin keeps rounding noise from being reported as truncation. With a 10.00 s
        // video, 10.04 s of audio gives false and 10.06 s gives true.
        bool audioLonger = audioSeconds > videoSeconds + 0.05;

        // ---- 规划偏移 ----
        // MP4 的块偏移在 moov 里，而 moov 的大小取决于这些偏移。先按起点 0 试算一遍
        // 得到 moov 的大小，再按真实的 mdat 起点规划第二遍。块偏移表的条目数不随偏移值
        // 变化，所以两遍的大小应当一致，下面会校验。
        uint movieTimescale = baseFile.MovieTimescale;
        // The movie duration is the video length in mvhd units: 10.0 s at timescale 1000 gives
        // 10000. A zero timescale gives zero.
        uint movieDuration = movieTimescale == 0
            ? 0
            : (uint)Math.Round(videoSeconds * movieTimescale);

        // First pass: video is planned from offset 0 and audio right after the video bytes,
        // matching the order in which they are copied later. Only the resulting moov size is used
        // from this pass.
        var videoPlan = PlanTrack(videoTrack, fromSeconds: null, toSeconds: null, startOffset: 0);
        // Audio keeps only the samples that end within videoSeconds, so its chunk tables shrink as
        // well.
        var audioPlan = PlanTrack(audioTrack, fromSeconds: null, toSeconds: videoSeconds, startOffset: videoPlan.TotalBytes);

        var built = BuildMoov(baseFile.Moov, videoTrack, audioTrack, movieDuration, movieTimescale, videoPlan, audioPlan);

        // The mdat payload begins after ftyp, the first-pass moov and the 8-byte mdat header.
        // Every chunk offset planned in the second pass is absolute from the start of the output
        // file.
        long mdatStart = baseFile.Ftyp.SerializedSize + built.Moov.SerializedSize + 8; // 8 = mdat 盒子头
        // The second pass repeats the same selection with real offsets: video fills the start of
        // mdat and audio follows it directly.
        var videoPlan2 = PlanTrack(videoTrack, null, null, mdatStart);
        var audioPlan2 = PlanTrack(audioTrack, null, videoSeconds, mdatStart + videoPlan2.TotalBytes);

        // Setting the AIVIDEO_MUX_DEBUG environment variable to exactly "1" prints planning
        // figures to the console without changing the output.
        if (Environment.GetEnvironmentVariable("AIVIDEO_MUX_DEBUG") == "1")
        {
            Console.WriteLine($"[mux] videoSeconds={videoSeconds:F3} audioSeconds={audioSeconds:F3} " +
                              $"truncated={audioLonger}");
            Console.WriteLine($"[mux] video 采样 {videoTrack.SampleCount} 全量字节 {videoTrack.MediaBytes}");
            Console.WriteLine($"[mux] audio 采样 {audioTrack.SampleCount} 全量字节 {audioTrack.MediaBytes} " +
                              $"保留 {audioPlan2.Samples.Count}");
        }
        var built2 = BuildMoov(baseFile.Moov, videoTrack, audioTrack, movieDuration, movieTimescale, videoPlan2, audioPlan2);
        if (built2.Moov.SerializedSize != built.Moov.SerializedSize)
        {
            // 两遍组装的大小必须完全一致，否则前面算出来的偏移全错，写出来的文件会
            // 指向垃圾数据。出现这种情况宁可报错，也不能写一个能打开却画面错位的文件。
            throw new VideoStudioException(
                "内部错误：moov 前后两次组装大小不一致，块偏移会错位。",
                "MuxSizeMismatch");
        }

        // A bare file name has no directory part, so no directory is created for it.
        string? outputDirectory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // File.Create truncates an existing file. The layout written is ftyp, moov, mdat, which is
        // the order mdatStart assumed.
        using (var output = File.Create(outputPath))
        {
            baseFile.Ftyp.Write(output);
            built2.Moov.Write(output);

            // mdatHeader is the real header position, which the debug output compares with the
            // planned mdatStart.
            long mdatHeader = output.Position;
            Span<byte> header = stackalloc byte[8];
            header.Clear();
            output.Write(header); // 占位，写完采样后把真实大小补回来

            // Video is copied before audio to match the planning order. Each call throws if the
            // bytes it writes differ from its plan.
            long actualVideoBytes = CopySamples(baseData, videoTrack, videoPlan2, output);
            long actualAudioBytes = CopySamples(audioData, audioTrack, audioPlan2, output);

            long mdatEnd = output.Position;
            // The box size spans the 8-byte header plus all copied samples. It is written back
            // over the zero placeholder once the payload length is known.
            uint mdatBoxSize = (uint)(mdatEnd - mdatHeader);
            output.Position = mdatHeader;
            BinaryPrimitives.WriteUInt32BigEndian(header, mdatBoxSize);
            header[4] = (byte)'m';
            header[5] = (byte)'d';
            header[6] = (byte)'a';
            header[7] = (byte)'t';
            output.Write(header);

            if (Environment.GetEnvironmentVariable("AIVIDEO_MUX_DEBUG") == "1")
            {
                Console.WriteLine($"[mux] ftyp={baseFile.Ftyp.SerializedSize} " +
                                  $"moov={built2.Moov.SerializedSize} 预期mdatStart={mdatStart} " +
                                  $"实际mdatStart={mdatHeader}");
                Console.WriteLine($"[mux] video 规划={videoPlan2.TotalBytes} 写入={actualVideoBytes}");
                Console.WriteLine($"[mux] audio 规划={audioPlan2.TotalBytes} 写入={actualAudioBytes} " +
                                  $"(源音轨 {audioTrack.MediaBytes} 字节，保留 {audioPlan2.Samples.Count} 采样)");
                Console.WriteLine($"[mux] mdatEnd={mdatEnd} 数据={mdatEnd - mdatHeader - 8}");
            }
        }

        // 写完立刻回读校验：块偏移如果有一个算错了，文件照样能生成，却一定放不出
        // 画面。能读回来并且偏移落在正确的数据块里，才算数。
        VerifyOffsets(outputPath);

        // The last argument tells the caller whether the base file had an audio track of its own,
        // which has now been replaced.
        return new AudioMuxResult(outputPath, videoSeconds, audioSeconds, audioLonger,
            baseFile.Tracks.Any(t => t.IsAudio));
    }

    /// <summary>
    /// 按时间区间规划一条轨道保留哪些采样。
    /// </summary>
    private static TrackPlan PlanTrack(
        Mp4Track track,
        double? fromSeconds,
        double? toSeconds,
        long startOffset)
    {
        // Time-based selection comes first, then the byte layout of those samples starting at
        // startOffset.
        var samples = SelectSamples(track, fromSeconds, toSeconds);
        return PlanTrack(track, samples, startOffset);
    }

    private static TrackPlan PlanTrack(
        Mp4Track track,
        List<int> samples,
        long startOffset,
        long? editMediaTime = null)
    {
        // The set only answers membership, while CopySamples writes in plan.Samples order. The
        // offsets below therefore match the written bytes only when that list visits samples in
        // the same order as the chunks do; SelectSamples and SampleRange return ascending lists. A
        // duplicated index is counted once here but copied twice, and CopySamples then rejects it
        // through its byte check.
        var keepSet = samples.ToHashSet();

        // 按原来的块分组：每个还有保留采样的块成为新文件里的一个块，块偏移按写入
        // 顺序从 startOffset 起连续累加。
        var chunks = track.ChunkSampleMap();
        var sampleSizes = track.SampleSizes;

        var keptChunks = new List<List<int>>();
        var newChunkOffsets = new List<long>();

        long cursor = startOffset;
        // Example: source chunks [0,1,2] and [3,4], with sample sizes 100, 200, 300, 400 and 500,
        // keeping {0,1,3} from startOffset 1000, give new chunk [0,1] at 1000 and new chunk [3] at
        // 1300, with TotalBytes 700.
        foreach (var chunk in chunks)
        {
            // Samples keep their original order inside a chunk. A chunk whose samples are all
            // dropped disappears from the new chunk table.
            var keep = chunk.Where(keepSet.Contains).ToList();
            if (keep.Count == 0)
            {
                continue;
            }
            keptChunks.Add(keep);
            newChunkOffsets.Add(cursor);

            foreach (var index in keep)
            {
                cursor += sampleSizes[index];
            }
        }

        // TotalBytes is the payload this track adds to mdat. Callers add it to find where the next
        // track starts.
        return new TrackPlan(track, samples, newChunkOffsets.ToArray(), keptChunks, cursor - startOffset, startOffset, editMediaTime);
    }

    /// <summary>把规划里选中的采样按新的块顺序写到输出流，返回实际写入的字节数。</summary>
    private static long CopySamples(byte[] source, Mp4Track track, TrackPlan plan, Stream output)
    {
        // An empty plan writes nothing, which matches its TotalBytes of zero.
        if (plan.Samples.Count == 0)
        {
            return 0;
        }

        // Each entry is a sample's byte position and length inside the source file, indexed by
        // sample number.
        var offsets = track.SampleFileOffsets();
        long written = 0;
        int skipped = 0;

        foreach (int index in plan.Samples)
        {
            var (offset, size) = offsets[index];
            // A sample whose recorded position falls outside the source bytes is counted rather
            // than copied, and any such count ends in the exception below.
            if (offset < 0 || size <= 0 || offset + size > source.Length)
            {
                skipped++;
                continue;
            }
            output.Write(source, (int)offset, size);
            written += size;
        }

        // 写出的字节数必须和规划完全一致，这个数被直接填进块偏移。差一个字节之后
        // 后面每条轨道的偏移都会错位。这种潜在损坏必须失败关闭，不能写出损坏文件。
        if (skipped > 0 || written != plan.TotalBytes)
        {
            throw new VideoStudioException(
                $"内部错误：{track.Handler} 轨道规划了 {plan.TotalBytes} 字节，" +
                $"实际写入 {written} 字节，跳过 {skipped} 个采样。" +
                "规划与实际不一致时块偏移必然错位。",
                "MuxPlanMismatch");
        }
        return written;
    }

    /// <summary>
    /// 写完后回读输出文件，确认每条轨道的块偏移都落在 mdat 数据范围之内。判据是
    /// "偏移能落进数据块"，不是"文件大小合理"——大小看起来正常的文件一样可以是
    /// 打不开的。
    /// </summary>
    private static void VerifyOffsets(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // top is used only to locate moov. The mdat range comes from the raw scan below.
        var top = Mp4Boxes.Parse(data, 0, data.Length);

        // 找到自己写的这个 mdat 的真实数据范围。不能用"moov 之后的第一个盒子"——
        // 那只在 moov 紧跟在 ftyp、mdat 最前面的布局下才成立，碰到别的合法布局会
        // 把正常文件误判成坏文件。
        long dataStart = -1, dataEnd = -1;
        // The scan walks top-level boxes by their 32-bit size fields. A size under 8, which
        // includes the 0 (to end of file) and 1 (64-bit size) forms, ends the walk. If several
        // mdat boxes appear, the last one wins.
        int scan = 0;
        while (scan + 8 <= data.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(scan, 4));
            string type = Encoding.ASCII.GetString(data, scan + 4, 4);
            if (size < 8)
            {
                break;
            }
            // dataStart skips the 8-byte header, so an offset pointing at the header itself is
            // rejected. When no mdat is found, both ends stay -1 and every chunk fails the check.
            if (type == "mdat")
            {
                dataStart = scan + 8;
                dataEnd = scan + size;
            }
            scan += (int)size;
        }

        var movBox = Mp4Boxes.Find(top, "moov");
        if (movBox is null)
        {
            throw new VideoStudioException("内部错误：写出的文件没有 moov。", "MuxVerifyFailed");
        }

        foreach (var trakBox in Mp4Boxes.Children(movBox).Where(b => b.Type == "trak"))
        {
            // Tracks the parser cannot read are not checked.
            var track = Mp4Track.Parse(trakBox);
            if (track is null)
            {
                continue;
            }
            var chunks = track.ChunkSampleMap();
            // Only chunks present in both the chunk map and the offset table are compared.
            for (int i = 0; i < chunks.Count && i < track.ChunkOffsets.Length; i++)
            {
                long offset = track.ChunkOffsets[i];
                // A chunk's extent is the sum of its sample sizes. The whole span, not just its
                // start, must lie inside mdat.
                long chunkBytes = chunks[i].Sum(index => (long)track.SampleSizes[index]);
                if (offset < dataStart || offset + chunkBytes > dataEnd)
                {
                    throw new VideoStudioException(
                        $"内部错误：{track.Handler} 轨道第 {i} 个块落在 mdat 之外" +
                        $"（{offset}..{offset + chunkBytes}，mdat 为 {dataStart}..{dataEnd}）。" +
                        "叠出来的文件会播放失败，已放弃。",
                        "MuxOffsetsOutOfRange");
                }
            }
        }
    }

    // ---- 组装新的 moov ----

    private static BuiltMoov BuildMoov(
        Mp4Box baseMoov,
        Mp4Track videoTrack,
        Mp4Track audioTrack,
        uint movieDuration,
        uint movieTimescale,
        TrackPlan videoPlan,
        TrackPlan audioPlan)
    {
        // Each trak is rebuilt from its own source trak, so the audio trak is built from the audio
        // file's boxes rather than the base file's.
        var videoTrak = BuildTrak(videoTrack, videoPlan, movieDuration, movieTimescale);
        var audioTrak = BuildTrak(audioTrack, audioPlan, movieDuration, movieTimescale);

        var children = new List<Mp4Box>();
        // Non-track boxes of the base moov keep their original order. The new traks are appended
        // after them, video first.
        foreach (var child in Mp4Boxes.Children(baseMoov))
        {
            // 保留成片自己的 moov 结构，只换掉轨道和顶层时长。
            if (child.Type == "trak")
            {
                continue;
            }
            children.Add(child.Type == "mvhd" ? WithMovieDuration(child, movieDuration) : child);
        }

        children.Add(videoTrak.Trak);
        children.Add(audioTrak.Trak);

        return new BuiltMoov(new Mp4Box("moov", Mp4Boxes.Serialize(children)));
    }

    private static BuiltTrak BuildTrak(Mp4Track track, TrackPlan plan, uint movieDuration, uint movieTimescale = 0)
    {
        // 采样时长求和，这是这条轨道实际要呈现的总时长，tkhd/mdhd 以它为准。
        long durationTicks = plan.Samples.Sum(i => (long)track.SampleDurations[i]);
        // presentedSeconds feeds the edit list and is 0 when the media timescale is zero. Example:
        // 468 samples of 1024 ticks at timescale 48000 give 479232 ticks, which is 9.984 s.
        double presentedSeconds = track.Timescale == 0 ? 0 : (double)durationTicks / track.Timescale;

        var children = new List<Mp4Box>();
        foreach (var child in Mp4Boxes.Children(track.SourceTrak))
        {
            switch (child.Type)
            {
                case "tkhd":
                    // tkhd receives the movie duration for every track, not this track's own
                    // sample sum; only mdhd uses durationTicks.
                    children.Add(track.WithMovieDuration(movieDuration));
                    break;
                case "mdia":
                    children.Add(RebuildMdia(child, track, plan, durationTicks));
                    break;
                // When movieTimescale is 0, including this parameter's default, edts falls to the
                // default case and is copied unchanged.
                case "edts" when movieTimescale > 0:
                    // 编辑列表里的时长是用影片的时间刻度表示的。删采样之后它必须跟着
                    // 变短，不然播放器会按旧的编辑时间去读新的数据。
                    children.Add(WithEditListDuration(child, presentedSeconds, movieTimescale, plan.EditMediaTime));
                    break;
                default:
                    children.Add(child);
                    break;
            }
        }
        return new BuiltTrak(new Mp4Box("trak", Mp4Boxes.Serialize(children)));
    }

    /// <summary>
    /// 把编辑列表改短成指定时长，只保留唯一一段有效编辑。多段编辑时间轴无法按连续
    /// 采样安全裁剪，直接报错。
    /// </summary>
    private static Mp4Box WithEditListDuration(Mp4Box edts, double presentedSeconds, uint movieTimescale, long? mediaTime = null)
    {
        var children = new List<Mp4Box>();
        foreach (var child in Mp4Boxes.Children(edts))
        {
            // Non-elst children, and elst payloads shorter than 12 bytes, are copied as they are.
            if (child.Type != "elst" || child.Content.Length < 12)
            {
                children.Add(child);
                continue;
            }
            var data = child.Content;
            byte version = data[0];
            // The elst payload is 4 bytes of version and flags, a 4-byte entry count, then entries
            // of duration, media time and rate: 20 bytes each in version 1 and 12 bytes each in
            // version 0.
            int entryBytes = version == 1 ? 8 + 8 + 4 : 4 + 4 + 4;
            uint count = Mp4Boxes.ReadU32(data, 4);
            // The count must fit the payload. A version 0 payload of 32 bytes holds at most (32 -
            // 8) / 12 = 2 entries, so a count of 3 is rejected.
            if (version > 1 || count == 0 || count > (uint)((data.Length - 8) / entryBytes))
            {
                throw new VideoStudioException("参考视频编辑列表不完整，无法安全裁剪。", "BadMp4EditList");
            }
            int media = -1;
            for (int entry = 0; entry < count; entry++)
            {
                int offset = 8 + entry * entryBytes;
                long segmentTime = version == 1
                    ? BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset + 8, 8))
                    : (int)Mp4Boxes.ReadU32(data, offset + 4);
                // A negative media time marks an empty edit. It is dropped from the output instead
                // of being counted as a segment.
                if (segmentTime < 0)
                {
                    continue;
                }
                // A second non-empty edit means the timeline is not one continuous run of samples,
                // so the call fails.
                if (media >= 0)
                {
                    throw new VideoStudioException("参考视频含多段编辑时间轴，无法按连续采样安全裁剪。", "UnsupportedMp4EditList");
                }
                media = offset;
            }
            if (media < 0)
            {
                throw new VideoStudioException("参考视频编辑列表没有有效画面。", "BadMp4EditList");
            }
            // The rebuilt list has exactly one entry: the source version and flags, a count of 1,
            // and a copy of the single non-empty entry including its rate.
            var out_ = new byte[8 + entryBytes];
            Array.Copy(data, 0, out_, 0, 4);
            Mp4Boxes.WriteU32(out_, 4, 1);
            Array.Copy(data, media, out_, 8, entryBytes);
            // 编辑时长 = 这条轨道的呈现时长 × 影片时间刻度。
            uint shownDuration = (uint)Math.Round(
                Math.Max(0, presentedSeconds) * movieTimescale);
            // With 9.984 s presented and a movie timescale of 1000, the edit duration becomes
            // 9984. Version 1 stores it in 8 bytes, version 0 in 4.
            if (version == 1)
            {
                if (out_.Length >= 16)
                {
                    Mp4Boxes.WriteU64(out_, 8, shownDuration);
                }
                // 给出 media time 时改写编辑段的起点，让切出来的片段从自己的第一个
                // 呈现时刻开始播放。
                if (mediaTime is { } mt && out_.Length >= 24)
                {
                    // The signed media time is written big-endian into bytes 16 to 23, right after
                    // the 8-byte duration. A null mediaTime keeps the source value copied above.
                    for (int i = 0; i < 8; i++)
                    {
                        out_[16 + i] = (byte)(mt >>> (8 * (7 - i)));
                    }
                }
            }
            else if (out_.Length >= 12)
            {
                Mp4Boxes.WriteU32(out_, 8, shownDuration);
                if (mediaTime is { } mt && out_.Length >= 20)
                {
                    // Version 0 keeps the media time as 32 bits in bytes 12 to 15.
                    Mp4Boxes.WriteU32(out_, 12, (uint)mt);
                }
            }
            children.Add(new Mp4Box("elst", out_));
        }
        return new Mp4Box("edts", Mp4Boxes.Serialize(children));
    }

    private static Mp4Box RebuildMdia(Mp4Box mdia, Mp4Track track, TrackPlan plan, long durationTicks)
    {
        var children = new List<Mp4Box>();
        foreach (var child in Mp4Boxes.Children(mdia))
        {
            switch (child.Type)
            {
                case "mdhd":
                    // The mdhd duration is in the track's own timescale: the sum of the kept
                    // sample durations.
                    children.Add(track.WithDuration((uint)Math.Max(0, durationTicks)));
                    break;
                case "minf":
                    children.Add(RebuildMinf(child, track, plan));
                    break;
                default:
                    children.Add(child);
                    break;
            }
        }
        return new Mp4Box("mdia", Mp4Boxes.Serialize(children));
    }

    private static Mp4Box RebuildMinf(Mp4Box minf, Mp4Track track, TrackPlan plan)
    {
        var children = new List<Mp4Box>();
        foreach (var child in Mp4Boxes.Children(minf))
        {
            // Only stbl changes under minf. RebuildStbl receives the kept samples, their new chunk
            // offsets and the sample lists per chunk; these come from the same plan CopySamples
            // writes from.
            children.Add(child.Type == "stbl"
                ? track.RebuildStbl(plan.Samples, plan.ChunkOffsets, plan.KeptChunks)
                : child);
        }
        return new Mp4Box("minf", Mp4Boxes.Serialize(children));
    }

    private static Mp4Box WithMovieDuration(Mp4Box mvhd, uint duration)
    {
        // The content is cloned, so rebuilding the same base moov on both passes never changes the
        // parsed mvhd itself.
        var data = (byte[])mvhd.Content.Clone();
        byte version = data[0];
        // The duration follows version and flags, the creation and modification times, and the
        // 4-byte timescale. That puts it at offset 24 in version 1 (64-bit times) and 16 in
        // version 0. A payload too short for it is left as it was.
        int offset = version == 1 ? 4 + 8 + 8 + 4 : 4 + 4 + 4 + 4;
        if (version == 1)
        {
            if (data.Length >= offset + 8)
            {
                Mp4Boxes.WriteU64(data, offset, duration);
            }
        }
        else if (data.Length >= offset + 4)
        {
            Mp4Boxes.WriteU32(data, offset, duration);
        }
        return new Mp4Box("mvhd", data);
    }

    /// <summary>
    /// 决定这条轨道保留哪些采样。恒以这条轨道自己的采样时长累加出的时间轴为准。
    /// </summary>
    private static List<int> SelectSamples(
        Mp4Track track,
        double? fromSeconds,
        double? toSeconds)
    {
        int count = track.SampleCount;
        var all = Enumerable.Range(0, count).ToList();

        // With a zero media timescale no time can be computed, so every sample is kept.
        if (track.Timescale == 0)
        {
            return all;
        }

        var selected = SelectSampleIndexes(track.SampleDurations, track.Timescale, fromSeconds, toSeconds);
        // A range with no start, or starting at 0, that keeps nothing still keeps sample 0 alone.
        // For example, a first sample of 0.04 s against toSeconds 0.02 yields [0].
        if (selected.Count == 0 && toSeconds.HasValue && fromSeconds is not (> 0))
        {
            // 入点起始的预览仍然保底亮1帧
            return [0];
        }
        // 区间从中间开始时不补第一个采样。
        return selected;
    }

    /// <summary>把任意采样时长序列按区间规划保留下标（抽出以便单元测试）。</summary>
    internal static List<int> SelectSampleIndexes(IReadOnlyList<uint> sampleDurations, uint timescale, double? fromSeconds, double? toSeconds)
    {
        var selected = new List<int>();
        // A zero timescale or an empty duration list gives an empty selection.
        if (timescale == 0 || sampleDurations.Count == 0)
        {
            return selected;
        }
        double from = fromSeconds ?? 0;
        double at = 0;
        // Sample positions come only from summing the decode durations from 0.
        for (var i = 0; i < sampleDurations.Count; i++)
        {
            double length = (double)sampleDurations[i] / timescale;
            double start = at;
            double end = at + length;
            at = end;
            // The walk stops at the first sample that would end after toSeconds, so a sample
            // crossing toSeconds is left out. Example: 1024-tick samples at 48000 with toSeconds
            // 10 keep indices 0 to 467, ending at 9.984 s, because index 468 would end at 10.005
            // s.
            if (toSeconds is { } to && end > to + 1e-9)
            {
                break;
            }
            const double tol = 1e-9;
            // A sample that starts before fromSeconds is skipped even if it ends after it, so a
            // sample straddling fromSeconds is left out too.
            if (start >= from - tol)
            {
                selected.Add(i);
            }
        }
        return selected;
    }

    private static void CopySamples(byte[] source, Mp4Track track, List<int> samples, Stream output)
    {
        if (samples.Count == 0)
        {
            return;
        }

        var offsets = track.SampleFileOffsets();
        foreach (var index in samples)
        {
            var (offset, size) = offsets[index];
            if (offset < 0 || size <= 0 || offset + size > source.Length)
            {
                continue;
            }
            output.Write(source, (int)offset, size);
        }
    }

    // ---- 解析 ----

    private static ParsedFile? ReadFile(string path, out byte[] data)
    {
        // Returns null, which callers turn into a BadMp4 error, when the top-level boxes cannot be
        // read or there is no moov.
        var top = Mp4Boxes.ReadTopLevel(path, out data);
        if (top is null)
        {
            return null;
        }
        var moov = Mp4Boxes.Find(top, "moov");
        if (moov is null)
        {
            return null;
        }

        var movieChildren = Mp4Boxes.Children(moov);
        var mvhd = Mp4Boxes.Find(movieChildren, "mvhd");
        // Without an mvhd, the movie timescale is taken as 1000.
        uint movieTimescale = mvhd is null ? 1000 : ReadMovieTimescale(mvhd);

        var tracks = new List<Mp4Track>();
        // Tracks that Mp4Track.Parse rejects are left out of Tracks. The rebuild removes every
        // trak and adds back only planned tracks, so these tracks appear in no output.
        foreach (var child in movieChildren.Where(b => b.Type == "trak"))
        {
            var track = Mp4Track.Parse(child);
            if (track is not null)
            {
                tracks.Add(track);
            }
        }

        // When the source has no ftyp, an ftyp with empty content is written in its place.
        return new ParsedFile
        {
            Ftyp = Mp4Boxes.Find(top, "ftyp") ?? new Mp4Box("ftyp", []),
            Moov = moov,
            Tracks = tracks,
            MovieTimescale = movieTimescale,
        };
    }

    private static uint ReadMovieTimescale(Mp4Box mvhd)
    {
        // A payload too short to hold the timescale falls back to 1000.
        if (mvhd.Content.Length < 4)
        {
            return 1000;
        }
        // The timescale follows version and flags and the two time fields: byte 20 in version 1,
        // byte 12 in version 0. A stored zero is returned as is.
        int offset = mvhd.Content[0] == 1 ? 4 + 8 + 8 : 4 + 4 + 4;
        if (mvhd.Content.Length < offset + 4)
        {
            return 1000;
        }
        return Mp4Boxes.ReadU32(mvhd.Content, offset);
    }

    public static TrimResult NormalizeTimeline(string sourcePath, string outputPath)
    {
        // Keeps every sample of every track and only rebuilds the tables and mdat. The result
        // reports the longest source track duration and the longest kept output duration, with
        // Trimmed false.
        var file = ReadFile(sourcePath, out var data) ?? throw new VideoStudioException(
            "无法解析参考视频，不能修复时间轴。", "BadMp4");
        if (file.Tracks.Count == 0)
        {
            throw new VideoStudioException("参考视频没有轨道。", "NoTrack");
        }
        double resultSeconds = WriteSelection(
            data,
            file,
            outputPath,
            track => Enumerable.Range(0, track.SampleCount).ToList()).OutputSeconds;
        return new TrimResult(outputPath, file.Tracks.Max(t => t.DurationSeconds), resultSeconds, false);
    }

    public static TrimResult TrimTo(string sourcePath, string outputPath, double maxSeconds)
    {
        var file = ReadFile(sourcePath, out var data)
            ?? throw new VideoStudioException(
                $"无法解析参考视频（不是有效的 MP4）：{Path.GetFileName(sourcePath)}", "BadMp4");
        if (file.Tracks.Count == 0)
        {
            throw new VideoStudioException("参考视频里没有任何轨道，无法裁剪。", "NoTrack");
        }

        double original = file.Tracks.Max(t => t.DurationSeconds);
        string? outDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outDir))
        {
            Directory.CreateDirectory(outDir);
        }

        // A non-positive limit, or a source no longer than the limit within 1e-6 s, is copied byte
        // for byte, overwriting outputPath.
        if (maxSeconds <= 0 || original <= maxSeconds + 1e-6)
        {
            File.Copy(sourcePath, outputPath, overwrite: true);
            return new TrimResult(outputPath, original, original, Trimmed: false);
        }

        // 复用重建 moov、改写 mdat 大小和回读校验的逻辑，只换采样的选择条件。
        double outputSeconds = WriteSelection(
            data,
            file,
            outputPath,
            track => SelectSamples(track, null, maxSeconds)).OutputSeconds;
        // outputSeconds is the longest kept track duration. It can fall below maxSeconds because
        // samples crossing the limit are dropped.
        return new TrimResult(outputPath, original, outputSeconds, Trimmed: true);
    }

    /// <summary>
    /// 把一段素材按单段时长上限切成多段，每段只基于它自己的采样重建一份独立的 moov。
    /// </summary>
    /// <remarks>
    /// 切点只选在视频关键帧上；没有关键帧表时每一帧都可作切点。段数超过
    /// <paramref name="maxSegments"/>、关键帧放不下切点或某段实际时长超过上限时，
    /// 返回不含分段的结果并给出原因。素材本身不超过上限时原样返回一段。
    /// </remarks>
    public static SplitResult SplitInto(string sourcePath, string outputDirectory, string baseName,
        double segmentSeconds, int maxSegments)
    {
        var file = ReadFile(sourcePath, out var data)
            ?? throw new VideoStudioException(
                $"无法解析参考视频（不是有效的 MP4）：{Path.GetFileName(sourcePath)}", "BadMp4");
        if (file.Tracks.Count == 0)
        {
            throw new VideoStudioException("参考视频里没有任何轨道，无法切段。", "NoTrack");
        }
        if (segmentSeconds <= 0)
        {
            throw new VideoStudioException("内部错误：切段时长上限没给。", "BadSplitSeconds");
        }

        double originalSeconds = file.Tracks.Max(t => t.DurationSeconds);
        // A source within the limit is returned at its original path, not copied, with Split
        // false.
        if (originalSeconds <= segmentSeconds + 1e-6)
        {
            return new SplitResult([new SplitSegment(sourcePath, 0, originalSeconds)],
                originalSeconds, Split: false, segmentSeconds);
        }

        // The 1e-6 keeps an exact multiple from adding a segment: 65 s at 30 s per segment gives
        // ceil(2.167) = 3, while 60 s gives 2.
        int segmentCount = (int)Math.Ceiling(originalSeconds / segmentSeconds - 1e-6);
        segmentCount = Math.Max(1, segmentCount);
        // Cut points come from the first video track, or from the first track of any kind when
        // there is no video.
        var videoTrack = file.Tracks.FirstOrDefault(t => t.IsVideo) ?? file.Tracks[0];

        // A maxSegments of 0 or less means no cap.
        if (maxSegments > 0 && segmentCount > maxSegments)
        {
            return NotViable(originalSeconds, segmentSeconds,
                $"素材 {originalSeconds:F1} 秒，按每段 {segmentSeconds:F0} 秒要切 {segmentCount} 段，" +
                $"但这条线路最多只收 {maxSegments} 条参考视频。");
        }

        // 每一段只能从一个独立解码的视频入点开始。
        bool everyVideoSampleIsRandomAccess = videoTrack.SyncSampleIndices.Length == 0;
        // With no sync sample table, every video sample counts as a key frame. Index 0 is excluded
        // because the first segment starts there anyway.
        int[] keyFrames = everyVideoSampleIsRandomAccess
            ? Enumerable.Range(1, Math.Max(0, videoTrack.SampleCount - 1)).ToArray()
            : videoTrack.SyncSampleIndices.Where(index => index > 0 && index < videoTrack.SampleCount).ToArray();
        // keyFrameSeconds runs parallel to keyFrames, holding one start time per candidate index.
        double[] keyFrameSeconds = keyFrames.Select(videoTrack.SampleStartSeconds).ToArray();
        var boundaries = ChooseBoundaries(keyFrameSeconds, originalSeconds, segmentSeconds,
            segmentCount, anyTimeOk: everyVideoSampleIsRandomAccess);
        // A not-viable result has no segments, Split false, and the reason text.
        SplitResult NotViable(double seconds, double limit, string reason) =>
            new([], seconds, false, limit, reason);
        if (boundaries is null)
        {
            return NotViable(originalSeconds, segmentSeconds,
                "这段素材的关键帧位置放不下切点：切出来要么某一段超过单条上限，或者某一段无法独立解码。");
        }

        // 切点换算成视频采样下标：每段从一个关键帧开始，最后一段到视频结尾。
        var cutIndexes = new List<int> { 0 };
        // Interior boundaries map to the key frame whose start is nearest. When anyTimeOk is
        // false, the boundaries are key frame times themselves, so the match is exact.
        for (int boundary = 1; boundary + 1 < boundaries.Count; boundary++)
        {
            cutIndexes.Add(CutIndexAt(keyFrames, keyFrameSeconds, boundaries[boundary]));
        }
        // The last cut is SampleCount, so the final segment runs to the end of the video.
        cutIndexes.Add(videoTrack.SampleCount);

        Directory.CreateDirectory(outputDirectory);
        var segments = new List<SplitSegment>(segmentCount);
        for (var i = 0; i + 1 < boundaries.Count; i++)
        {
            var from = boundaries[i];
            var to = boundaries[i + 1];
            int relationStart = cutIndexes[i];
            int relationEnd = cutIndexes[i + 1];
            // Each segment's video samples are the half-open range between consecutive cut
            // indexes, so adjacent segments never share a video sample.
            var videoSamples = SampleRange(videoTrack, relationStart, relationEnd);
            // Files are named baseName-part1.mp4, baseName-part2.mp4 and so on; File.Create
            // overwrites any existing ones.
            var segmentPath = Path.Combine(outputDirectory, $"{baseName}-part{i + 1}.mp4");
            // Video uses the key-frame range and the media time MinPresentationTicks reports for
            // it. Other tracks take samples inside [from, to], keep the source media time in the
            // first segment, and use media time 0 in later ones. The closures return the same
            // lists on both planning passes of WriteSelection.
            var result = WriteSelection(data, file, segmentPath,
                // 视频按关键帧切出的整组采样选，其他轨道按切分时间区间选。
                track => track.IsVideo
                    ? videoSamples
                    : SelectSamples(track, from, to),
                track => track.IsVideo
                    ? videoTrack.MinPresentationTicks(videoSamples)
                    : i == 0 ? default(long?) : 0);
            double actual = result.OutputSeconds;
            // Each written segment's length is rechecked against the limit. One segment over it
            // makes the whole split not viable.
            if (actual > segmentSeconds + 1e-6)
            {
                return NotViable(originalSeconds, segmentSeconds,
                    $"第 {i + 1} 段实际 {actual:F2} 秒，超过单条上限 {segmentSeconds:F0} 秒。");
            }
            // Each segment records its planned start time and its actual written length.
            segments.Add(new SplitSegment(segmentPath, from, actual));
        }

        return new SplitResult(segments, originalSeconds, true, segmentSeconds);
    }

    /// <summary>
    /// 规划每段的边界时间：从 0 开始、到素材结尾结束，相邻两个边界之差不超过单段上限。
    /// </summary>
    /// <param name="cutTimes">允许作切点的关键帧时间（按时间升序）。</param>
    /// <param name="sourceSeconds">素材完整时长。</param>
    /// <param name="limit">单段最大秒数。</param>
    /// <param name="needed">要切成几段。</param>
    /// <param name="anyTimeOk">为 true 时任意时刻都可作切点，切点取均分位置且不超过上限。</param>
    /// <returns>各段边界时间；放不下切点时返回 null。</returns>
    internal static IReadOnlyList<double>? ChooseBoundaries(
        IReadOnlyList<double> cutTimes, double sourceSeconds, double limit, int needed, bool anyTimeOk)
    {
        // Invalid inputs return null, as does any plan that cannot keep every gap within the
        // limit.
        if (needed < 1 || limit <= 0 || sourceSeconds <= 0)
        {
            return null;
        }

        // On success the list holds needed + 1 values: 0, then needed - 1 interior cuts, then
        // sourceSeconds.
        var boundaries = new List<double> { 0 };
        for (int boundary = 1; boundary < needed; boundary++)
        {
            double previous = boundaries[boundary - 1];
            // wanted is the even split point; latest is the furthest cut that keeps this segment
            // within the limit; earliest is the nearest cut that still lets the remaining segments
            // cover the rest at full length.
            double wanted = boundary * sourceSeconds / needed;
            double latest = previous + limit;
            double earliest = sourceSeconds - (needed - boundary) * limit;
            double chosen;
            if (anyTimeOk)
            {
                // An any-time cut takes the even split point unless that exceeds the limit. A cut
                // that does not move forward gives null.
                chosen = Math.Min(wanted, latest);
                if (chosen <= previous + 1e-6)
                {
                    return null;
                }
            }
            else
            {
                // 只在 (前一段, 不超过上限] 内选硬切候选。
                var candidates = cutTimes.Where(t => t > previous + 1e-6 && t <= latest + 1e-6).ToList();
                if (candidates.Count == 0)
                {
                    return null;
                }
                // 优先：剩下的素材还能切得完
                var feasible = candidates.Where(t => t >= earliest - 1e-6).ToList();
                // If no candidate leaves the rest coverable, all candidates stay in play and the
                // final gap check decides.
                if (feasible.Count == 0)
                {
                    feasible = candidates;
                }
                // 其次：取不晚于均分位置的最大候选，没有就取最早的候选。
                var withinWanted = feasible.Where(t => t <= wanted + 1e-6).ToList();
                // Worked case: 65 s, limit 30, three segments, key frames every 2 s. Cut 1 has
                // candidates 2..30 and feasible 6..30; the largest not past 21.67 is 20. Cut 2 has
                // candidates 22..50 and feasible 36..50; the largest not past 43.33 is 42. The
                // gaps 20, 22 and 23 all fit.
                chosen = withinWanted.Count > 0 ? withinWanted.Max() : feasible.Min();
            }
            boundaries.Add(chosen);
        }
        boundaries.Add(sourceSeconds);

        // Every gap, including the last one up to sourceSeconds, is checked against the limit with
        // the same 1e-6 tolerance.
        for (int j = 1; j < boundaries.Count; j++)
        {
            if (boundaries[j] - boundaries[j - 1] > limit + 1e-6)
            {
                return null;
            }
        }
        return boundaries;
    }

    /// <summary>取时间最接近切点的那个关键帧的采样下标；没有关键帧时返回 0。</summary>
    private static int CutIndexAt(int[] indexes, double[] times, double moment)
    {
        var best = 0;
        var bestDelta = double.MaxValue;
        for (var i = 0; i < times.Length; i++)
        {
            var delta = Math.Abs(times[i] - moment);
            // Strict less-than keeps the earlier key frame when two are equally near.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = i;
            }
        }
        // indexes and times are parallel arrays. When there are none, sample 0 is returned.
        return indexes.Length == 0 ? 0 : indexes[best];
    }

    /// <summary>返回 [from, to) 范围内的采样下标，两端夹到有效范围内。</summary>
    private static List<int> SampleRange(Mp4Track track, int from, int to)
    {
        int start = Math.Clamp(from, 0, track.SampleCount);
        // end is clamped to at least start, so reversed or out-of-range bounds give an empty or
        // shortened list, never a negative count.
        int end = Math.Clamp(to, start, track.SampleCount);
        var result = new List<int>(end - start);
        for (int index = start; index < end; index++)
        {
            result.Add(index);
        }
        return result;
    }

    /// <summary>按每条轨道选出的采样重建文件，返回输出时长（秒）和 moov 的字节数。</summary>
    private static (double OutputSeconds, long MoovBytes) WriteSelection(
        byte[] data,
        ParsedFile fileToWrite,
        string outputPath,
        Func<Mp4Track, List<int>> select,
        Func<Mp4Track, long?>? editMediaTime = null)
    {
        uint movieTimescale = fileToWrite.MovieTimescale;
        // The first pass plans every track from offset 0, and only the size of the moov built from
        // it matters. select and editMediaTime are called again on the second pass and must give
        // the same answers, or the offsets no longer match the sizes checked.
        var plans = fileToWrite.Tracks.Select(track => PlanTrack(track, select(track), 0, editMediaTime?.Invoke(track))).ToList();
        // 输出时长取各轨道保留采样时长之和的最大值。
        double finalSeconds = plans.Max(plan =>
            (double)plan.Samples.Sum(i => (long)plan.Track.SampleDurations[i]) / Math.Max(1u, plan.Track.Timescale));
        // finalSeconds is the longest kept track duration, with a zero media timescale treated as
        // 1. It is converted to mvhd units here, and a zero movie timescale gives duration 0.
        uint movieDuration = movieTimescale == 0 ? 0 : (uint)Math.Round(finalSeconds * movieTimescale);
        var built = BuildMoovForTracks(fileToWrite.Moov, plans, movieDuration);
        // Tracks sit back to back in mdat in ParsedFile.Tracks order, the same order the copy loop
        // below writes them.
        long mdatStart = fileToWrite.Ftyp.SerializedSize + built.Moov.SerializedSize + 8;
        plans = [];
        foreach (var track in fileToWrite.Tracks)
        {
            var plan = PlanTrack(track, select(track), mdatStart, editMediaTime?.Invoke(track));
            plans.Add(plan);
            mdatStart += plan.TotalBytes;
        }
        var built2 = BuildMoovForTracks(fileToWrite.Moov, plans, movieDuration);
        if (built2.Moov.SerializedSize != built.Moov.SerializedSize)
        {
            throw new VideoStudioException(
                "内部错误：重建时 moov 前后两次组装大小不一致，块偏移会错位。",
                "TrimSizeMismatch");
        }
        using (var output = File.Create(outputPath))
        {
            fileToWrite.Ftyp.Write(output);
            built2.Moov.Write(output);
            long mdatHeader = output.Position;
            Span<byte> header = stackalloc byte[8];
            header.Clear();
            output.Write(header);
            // Each CopySamples call throws if its bytes differ from its plan.
            foreach (var plan in plans)
            {
                CopySamples(data, plan.Track, plan, output);
            }
            // The size covers the 8-byte header and every track's payload, and is written over the
            // zero placeholder.
            uint mdatBoxSize = (uint)(output.Position - mdatHeader);
            output.Position = mdatHeader;
            BinaryPrimitives.WriteUInt32BigEndian(header, mdatBoxSize);
            header[4] = (byte)'m';
            header[5] = (byte)'d';
            header[6] = (byte)'a';
            header[7] = (byte)'t';
            output.Write(header);
        }
        VerifyOffsets(outputPath);
        return (finalSeconds, built2.Moov.SerializedSize);
    }

    /// <summary>按给定的轨道规划组装 moov：保留原 moov 里的其他盒子，换掉全部轨道
    /// 和顶层时长。NormalizeTimeline / TrimTo / SplitInto 都走这条路径。</summary>
    private static BuiltMoov BuildMoovForTracks(
        Mp4Box baseMoov,
        IReadOnlyList<TrackPlan> plans,
        uint movieDuration)
    {
        // The timescale is read from the base mvhd, with ReadMovieTimescale giving 1000 when mvhd
        // is missing. It decides whether each edts is rewritten.
        uint movieTimescale = ReadMovieTimescale(
            Mp4Boxes.Find(Mp4Boxes.Children(baseMoov), "mvhd") ?? new Mp4Box("mvhd", []));
        var children = new List<Mp4Box>();
        foreach (var child in Mp4Boxes.Children(baseMoov))
        {
            if (child.Type == "trak")
            {
                continue;
            }
            children.Add(child.Type == "mvhd" ? WithMovieDuration(child, movieDuration) : child);
        }
        // Traks are appended in plan order after the kept non-track boxes. Each tkhd takes the
        // shared movie duration.
        foreach (var plan in plans)
        {
            children.Add(BuildTrak(plan.Track, plan, movieDuration, movieTimescale).Trak);
        }
        return new BuiltMoov(new Mp4Box("moov", Mp4Boxes.Serialize(children)));
    }

    /// <summary>
    /// ChunkOffsets and KeptChunks are parallel, one entry per new chunk. Their offsets are
    /// absolute in the output only when StartOffset is the real position in mdat. A null
    /// EditMediaTime keeps the source edit media time.
    /// </summary>
    private sealed record TrackPlan(
        Mp4Track Track,
        List<int> Samples,
        long[] ChunkOffsets,
        List<List<int>> KeptChunks,
        long TotalBytes,
        long StartOffset,
        long? EditMediaTime = null);

    private sealed record BuiltMoov(Mp4Box Moov);

    private sealed record BuiltTrak(Mp4Box Trak);

    /// <summary>
    /// The parsed view of a source: its ftyp and moov boxes, the tracks that parsed, and the mvhd
    /// timescale (1000 when mvhd is missing).
    /// </summary>
    private sealed class ParsedFile
    {
        public required Mp4Box Ftyp { get; init; }
        public required Mp4Box Moov { get; init; }
        public required List<Mp4Track> Tracks { get; init; }
        public required uint MovieTimescale { get; init; }
    }
}
