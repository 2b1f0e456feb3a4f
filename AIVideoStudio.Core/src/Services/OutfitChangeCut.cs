/*
 * Splits a reference video at a verified outfit-change cut. TrySplitAsync reads the duration and
 * computes a search window around the put-on beat. It gets cut candidates from
 * ReferenceCutDetector and hands the first few to ChooseAsync, which verifies them one by one with
 * a model probe and keeps the first that passes. That cut is rendered into two cached clips.
 * OutfitChangeSplit carries the result to and from JSON. OutfitChangeReference reads it back and
 * decides whether both clips fit the route's count and total-duration limits for a round.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

// 参考视频在换装切镜处拆成的两段：切点之前一段、切点之后一段。
public sealed record OutfitChangeSplit(double CutSeconds, string BeforePath, string AfterPath,
    double BeforeSeconds, double AfterSeconds)
{
    public JsonObject ToJson() => new()
    {
        ["cut_seconds"] = Math.Round(CutSeconds, 3),
        ["parts"] = new JsonArray(BeforePath, AfterPath),
        ["before_seconds"] = Math.Round(BeforeSeconds, 3),
        ["after_seconds"] = Math.Round(AfterSeconds, 3),
    };

    public static OutfitChangeSplit? FromJson(JsonNode? node)
    {
        // A record needs exactly two non-blank part paths; missing numeric fields default to 0
        // rather than rejecting it.
        if (node is not JsonObject || node["parts"] is not JsonArray parts || parts.Count != 2) return null;
        // A non-string element makes GetValue throw instead of returning null; PartsFromAnalysis
        // catches such exceptions and returns an empty list.
        var before = parts[0]?.GetValue<string>();
        var after = parts[1]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(before) || string.IsNullOrWhiteSpace(after)) return null;
        return new OutfitChangeSplit(
            node["cut_seconds"]?.GetValue<double>() ?? 0,
            before, after,
            node["before_seconds"]?.GetValue<double>() ?? 0,
            node["after_seconds"]?.GetValue<double>() ?? 0);
    }
}

// 在穿上那一拍附近找切镜，逐处核验是不是换装的那一刀，通过就把参考片切成两段。
public static class OutfitChangeCut
{
    // 切点前至少留这么久的戏：再短也是"这一套刚点开"，看不出是这套。
    public const double MinBeforeSeconds = 1;

    // 切点后至少留这么久的戏：模型要把穿上去的过程看完。
    public const double MinAfterSeconds = 2;

    // 逐段核验最多看这么多处切镜。
    public const int MaxCandidates = 3;

    /// <summary>
    /// The feature is on unless the variable is exactly "0", so an unset variable means enabled.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("AIVIDEO_OUTFIT_CUT_SPLIT") != "0";

    // 穿上那一拍点开瞬间：帧 N 对应第 (N-1)×stepSeconds 秒。
    public static double BeatSeconds(LookPutOnPlan plan, double stepSeconds) =>
        (plan.PutOnBeat().Frame - 1) * stepSeconds;

    // 候选窗口（秒）：约前 2 拍到穿上那一拍后一拍，上限离开结尾留一点。
    public static (double From, double To, double Beat) Window(LookPutOnPlan plan,
        double stepSeconds, double durationSeconds)
    {
        // Example with step 0.5, put-on frame 5 and a 10 s duration: beat = 2, from = 1, to =
        // min(max(1.1, 9.9), 2.5) = 2.5.
        var beat = BeatSeconds(plan, stepSeconds);
        var from = Math.Max(0, beat - 2 * stepSeconds);
        var to = Math.Min(Math.Max(from + 0.1, durationSeconds - 0.1), beat + stepSeconds);
        return (from, to, beat);
    }

    // 按顺序逐处核验，第一处通过的就切；离开头或结尾太近、没有判断或没通过的都跳过。
    public static async Task<double?> ChooseAsync(IReadOnlyList<double> candidates, double durationSeconds,
        Func<double, Task<ReferenceCutVerdict?>> verify, Action<string>? log)
    {
        foreach (var candidate in candidates)
        {
            // A candidate is skipped without calling verify if it is under 1 s or leaves less than
            // 2 s after it; for a 10 s video, only cuts from 1 to 8 s are checked.
            if (candidate < MinBeforeSeconds || durationSeconds - candidate < MinAfterSeconds)
            {
                log?.Invoke($"切镜检测：{candidate:F2} 秒处的切点离开头或结尾太近，不看这一处。");
                continue;
            }
            // Verification is sequential, so later candidates cost a model call only when every
            // earlier one is skipped, undecided or rejected.
            var verdict = await verify(candidate).ConfigureAwait(false);
            if (verdict == null)
            {
                log?.Invoke($"切点核验：{candidate:F2} 秒处没有可用的判断，再看下一处。");
                continue;
            }
            if (!verdict.Passed)
            {
                log?.Invoke($"切点核验：{candidate:F2} 秒处不是换装的那一刀（{verdict.Summary}），再看下一处。");
                continue;
            }
            log?.Invoke($"切点核验：{candidate:F2} 秒处通过（{verdict.Summary}）。");
            return candidate;
        }
        return null;
    }

    // 切好的片段放在程序目录下的 cache 里，按视频指纹和切点分目录。
    public static string CacheDirectory(string videoPath, double cutSeconds) =>
        Path.Combine(AppPaths.RootDirectory, "cache", "outfit-change", FileFingerprint.Sha256(videoPath)[..16],
            cutSeconds.ToString("0.###", CultureInfo.InvariantCulture));

    // 结果：留下切在 cutSeconds 秒的两段切镜，让换装可以拆开分别填参考片那一栏。
    public static async Task<OutfitChangeSplit?> TrySplitAsync(IVideoFrameSource frames,
        string videoPath, LookPutOnPlan plan, double stepSeconds,
        HttpClient http, IBillingGateway billing, AnalysisOption flash,
        string? jobId, Action<string> log, CancellationToken cancellationToken)
    {
        if (frames == null || string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            log?.Invoke("切镜检测：拿不到参考片，按单条发。");
            return null;
        }
        // 只在 Windows 上重编参考片；其他平台直接退回单条。
        if (!OperatingSystem.IsWindows())
        {
            log?.Invoke("切镜检测：这个平台没有重编参考片的编码器，按单条发。");
            return null;
        }
        try
        {
            var duration = frames.GetDurationSeconds(videoPath);
            if (duration <= 0) { log?.Invoke("切镜检测：读不出参考片时长，按单条发。"); return null; }
            var (from, to, beat) = Window(plan, stepSeconds, duration);
            // Each call gets its own scratch directory, removed in the finally block whether or
            // not a split results; IO and access errors during removal are swallowed so they
            // cannot replace the outcome.
            var directory = Path.Combine(Path.GetTempPath(), "reference-cut-" + Guid.NewGuid().ToString("N"));
            try
            {
                var candidates = await ReferenceCutDetector.FindAllAsync(
                    frames, videoPath, from, to, beat, directory, cancellationToken).ConfigureAwait(false);
                if (candidates.Count == 0)
                {
                    log?.Invoke($"切镜检测：{from:F1}–{to:F1} 秒里没有切镜，参考片按单条发。");
                    return null;
                }
                // Multiple put-on garments are joined with " / " into one string for the probe.
                var garment = string.Join(" / ", plan.PutOnGarment);
                // 只核验最近的几处，每处要花一次模型调用。
                var checkedCandidates = Math.Min(candidates.Count, MaxCandidates);
                // Only the first MaxCandidates candidates in the detector's order are verified;
                // checkedCandidates feeds only the log message.
                var cut = await ChooseAsync(candidates.Take(MaxCandidates).ToArray(), duration,
                    candidate => ReferenceCutProbe.VerifyAsync(frames, videoPath, candidate,
                        plan.Position, garment, http, billing, flash, jobId, log, directory, cancellationToken),
                    log).ConfigureAwait(false);
                if (cut == null)
                {
                    log?.Invoke($"切镜检测：{from:F1}–{to:F1} 秒里的 {candidates.Count} 处切镜（看了离穿上那一拍最近的 {checkedCandidates} 处）都不是换装的那一刀，参考片按单条发。");
                    return null;
                }
                // Clips are cached per video content and cut time, using the first 16 hex
                // characters of the file's SHA-256 and the cut formatted with up to three decimals
                // in invariant culture (3.25 becomes "3.25").
                var cache = CacheDirectory(videoPath, cut.Value);
                var segments = await ReferenceSegmentCutter.CutAsync(
                    videoPath, cut.Value, Path.Combine(cache, "part-a.mp4"), Path.Combine(cache, "part-b.mp4"),
                    cancellationToken).ConfigureAwait(false);
                log?.Invoke($"切镜检测：参考片在 {cut:F2} 秒处切到两条（{segments.BeforeSeconds:F2} 秒 + {segments.AfterSeconds:F2} 秒），同一个请求里发。");
                // The cut time and durations come from the cutter's result, not from the chosen
                // candidate value.
                return new OutfitChangeSplit(segments.CutSeconds,
                    segments.BeforePath, segments.AfterPath,
                    segments.BeforeSeconds, segments.AfterSeconds);
            }
            finally
            {
                try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // 拆不开、切不了都不是该停单的理由：参考片还在，原样发就行。
            log?.Invoke("切镜检测：切不了，参考片按单条发：" + exception.Message);
            // Cancellation of the caller's token is rethrown by the preceding filter; every other
            // failure, including other cancellations, ends as null so the job goes on with the
            // unsplit reference video.
            return null;
        }
    }
}

// 一轮里发哪些参考视频：两段都齐、线路盛得下才发两段，否则说明原因。
public static class OutfitChangeReference
{
    // 发哪些参考视频。paths 为空表示这一轮不发参考视频；reason 说明为什么。
    public sealed record Decision(IReadOnlyList<string>? Paths, string Reason);

    // 决策表。两条路径都是必填，顺序固定为切点前在前、切点后在后。
    public static Decision Decide(IReadOnlyList<string>? parts, bool[]? exists, double[]? seconds,
        int referenceMaxCount, double referenceMaxTotalSeconds)
    {
        // Checks run in a fixed order and the first failure's reason is returned with null paths,
        // meaning no reference video this round.
        if (parts == null || parts.Count != 2 || parts.Any(string.IsNullOrWhiteSpace))
            return new(null, "没有两段参考视频");
        if (exists == null || seconds == null || exists.Length != 2 || seconds.Length != 2)
            return new(null, "两段参考视频的文件状态或时长没有读到");
        if (!exists.All(flag => flag)) return new(null, "有一段参考视频文件不在了");
        // 读不出时长等于不知道这段盛不盛得下——宁可退回原素材也不赌一把。
        if (seconds.Any(value => value <= 0)) return new(null, "有一段参考视频读不出时长");
        // 线路收的参考视频条数不够两条。
        if (referenceMaxCount > 0 && referenceMaxCount < 2)
            return new(null, $"这条线路最多只收 {referenceMaxCount} 条参考视频");
        // 总时长一起守着：逐条不超限也可能合计超限（8+8>12），那样渠道照样不吞。
        var total = seconds.Sum();
        // Limits of 0 or below mean unlimited for both count and total. Example with a 12 s limit:
        // 7.5 + 5.0 = 12.5 is refused, while the 1e-6 tolerance lets a sum rounding just above 12
        // pass.
        if (referenceMaxTotalSeconds > 0 && total > referenceMaxTotalSeconds + 1e-6)
            return new(null, $"两段合计 {total:F2} 秒超过这条线路的参考视频总时长上限 {referenceMaxTotalSeconds:F0} 秒");
        // On success the caller's own list is returned, keeping the before-then-after order.
        return new(parts, "ok");
    }

    // 从任务带着的分析记录里读两段视频。读不到返回空，调用方自己决定退回哪一段。
    public static List<string> PartsFromAnalysis(string? analysisJson)
    {
        try
        {
            // Reads the outfit_change property of the analysis JSON; blank input passes null to
            // FromJson, which returns null.
            var split = OutfitChangeSplit.FromJson(string.IsNullOrWhiteSpace(analysisJson) ? null
                : JsonNode.Parse(analysisJson)?["outfit_change"]);
            // Missing or malformed data gives an empty list rather than null, so callers only need
            // to check Count.
            return split == null ? [] : [split.BeforePath, split.AfterPath];
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or FormatException or OverflowException) { return []; }
    }
}
