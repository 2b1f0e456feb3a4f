/*
 * Records that describe an image-shot generation request and its results: ImagePoseSource carries
 * the provider, model and endpoint for generating poses, ImageShotResult records one shot's path,
 * error, task id and failure flags, and ImageShotOutcome gathers the shots with billing counts and
 * mode flags. The outcome derives success counts, whether it is still waiting on pending tasks,
 * and a user-facing Chinese summary chosen by a fixed order of checks.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Failover is a nested list of the same record type, so each alternative source can carry its own
/// failover list.
/// </summary>
public sealed record ImagePoseSource(
    string ProviderId,
    string ModelId,
    string BaseUrl,
    string? Template = null,
    string? UserText = null,
    IReadOnlyList<ImagePoseSource>? Failover = null)
{
    public string? PreviousReviewResult { get; init; }
    public string? PreviousReviewFeedback { get; init; }
}

public sealed record ImageShotResult(
    int Index,
    ImagePose Pose,
    string? Path,
    string? Error,
    string? TaskId = null)
{
    /// <summary>
    /// Success depends only on a non-blank Path; a shot with both a Path and an Error still counts
    /// as Ok.
    /// </summary>
    public bool Ok => !string.IsNullOrWhiteSpace(Path);
    public bool IsTerminalFailure { get; init; }
    public bool IsQueryFailure { get; init; }
    public bool IsAuthorizationUnconfirmed { get; init; }
}

public sealed record ImageShotOutcome(
    IReadOnlyList<ImageShotResult> Shots,
    IReadOnlyList<ImagePose> Poses,
    int AnalysisChargedCent,
    int ChargedCent,
    int ReusedCount = 0,
    bool RecoverOnly = false,
    bool ReplicatePose = false,
    bool ProductDisplay = false,
    bool KeptReferencePerson = false)
{
    public IReadOnlyList<string> SucceededPaths =>
        Shots.Where(s => s.Ok).Select(s => s.Path!).ToArray();

    public int SucceededCount => Shots.Count(s => s.Ok);
    /// <summary>
    /// True only when at least one shot is missing and every missing shot has a TaskId with neither
    /// failure flag set; an empty Shots list gives false.
    /// </summary>
    public bool WaitingForResults =>
        Shots.Any(s => !s.Ok) &&
        Shots.Where(s => !s.Ok).All(s => !s.IsTerminalFailure && !s.IsQueryFailure && !string.IsNullOrWhiteSpace(s.TaskId));

    /// <summary>
    /// For example, 5 succeeded with 2 reused gives 3 newly generated.
    /// </summary>
    public int NewlyGeneratedCount => SucceededCount - ReusedCount;

    public string Summary
    {
        get
        {
            // Groups failed shots by identical Error, so shots 2 and 4 with the same message
            // become one entry; a null Error shows a "not fetched yet, check later" message.
            string RecoveryErrors() =>
                string.Join("；", Shots.Where(s => !s.Ok)
                    .GroupBy(s => s.Error)
                    .Select(group => "第 " + string.Join("、", group.Select(s => s.Index)) + " 张：" + (group.Key ?? "暂时还没取到，请稍后再查询")));
            // Check order sets priority: an unconfirmed authorization wins over every recover-only
            // and normal message.
            if (Shots.Any(s => s.IsAuthorizationUnconfirmed))
            {
                return $"费用待确认：{Shots.Count(s => s.IsAuthorizationUnconfirmed)} 张仍在核对原预留，已取得 {SucceededCount} 张；不会重复申请费用或提交生成。（{RecoveryErrors()}）";
            }
            if (RecoverOnly && Shots.Any(s => s.IsQueryFailure))
            {
                return "暂时还没取到完整结果：" + RecoveryErrors();
            }
            if (RecoverOnly && Shots.Any(s => s.IsTerminalFailure))
            {
                return $"已取回 {SucceededCount} 张；" + RecoveryErrors();
            }
            // After the terminal-failure check above, this branch catches any remaining
            // recover-only outcome.
            if (RecoverOnly && Shots.All(s => !s.IsTerminalFailure))
            {
                var found = SucceededCount;
                var stillMissing = Shots.Count(s => !s.Ok);
                if (stillMissing == 0)
                {
                    return $"续查取回 {found} 张（上游已经生成好，本次没有重新提交）";
                }
                var reason = RecoveryErrors();
                return found > 0
                    ? $"续查取回 {found} 张，还有 {stillMissing} 张未取到（{reason}）"
                    : $"暂时没取到（{reason}）";
            }
            var done = SucceededCount;
            var note = ReusedCount > 0
                ? $"（其中 {ReusedCount} 张是上次已经生成好的，本次没有重复扣费；这次新出 {NewlyGeneratedCount} 张）"
                : string.Empty;
            if (done == Shots.Count)
            {
                if (ProductDisplay)
                {
                    return $"已生成 {done} 张（{(KeptReferencePerson ? "保留参考人物与景别，已换成目标商品" : "按展示参考出的商品展示图")}）{note}";
                }
                return ReplicatePose
                    ? $"已生成 {done} 张（照参考图复刻动作，姿势与镜头一致）{note}"
                    : $"已生成 {done} 张（每张动作不同）{note}";
            }
            // Unlike RecoveryErrors, failures are listed one per shot without grouping, and a null
            // Error prints as empty text.
            var failures = Shots.Where(s => !s.Ok).Select(s => $"第 {s.Index} 张：{s.Error}").ToArray();
            return done == 0
                ? "一张都没出成（" + string.Join("；", failures) + "）"
                : $"{Shots.Count} 张里成功 {done} 张，其余没再继续（{string.Join("；", failures)}）{note}";
        }
    }
}
