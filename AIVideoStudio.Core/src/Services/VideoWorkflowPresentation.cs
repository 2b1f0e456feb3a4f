using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>Immutable value from a current reviewed <c>video_workflow</c> projection.</summary>
public sealed record VideoWorkflowChoice(string Id, string Title, string Summary, string Scene, string Action, string Script);

/// <summary>Presentation-only projection of the backend video_workflow state machine.</summary>
public static class VideoWorkflowPresentation
{
    /// <summary>Returns the read-only object member or an undefined value.</summary>
    private static JsonElement Field(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var child)
            ? child
            : default;

    /// <summary>Reads one string projection member without allowing a type mismatch to crash the UI.</summary>
    private static string Text(JsonElement value, string name) => Field(value, name).ToString();

    /// <summary>Recognizes the safe-failed analysis projection.</summary>
    public static bool IsAnalysisFailure(JsonElement value)
        => Text(value, "state") == "analysis_failed"
            && Text(Field(value, "review"), "status") == "failed";

    /// <summary>A user may only retry after known billing finalization and before video submission.</summary>
    public static bool CanRetryAnalysis(JsonElement value)
        => IsAnalysisFailure(value)
            && Text(Field(value, "video"), "state") == "not_started"
            && Text(Field(value, "review"), "billingState") is "void" or "not_reserved";

    /// <summary>Returns auto-correction outcome only when exactly one attempt was recorded.</summary>
    private static string CorrectionStatus(JsonElement review)
    {
        var correction = Field(review, "autoCorrection");
        // Checking the kind first matters because TryGetInt32 throws on a non-number element; a
        // string "1" or a fractional 1.5 yields no status.
        return Field(correction, "attempts").ValueKind == JsonValueKind.Number
            && Field(correction, "attempts").TryGetInt32(out var attempts)
            && attempts == 1
                ? Text(correction, "status")
                : "";
    }

    /// <summary>Polite success banner for an approved and consumed repair sequence.</summary>
    public static string AnalysisCorrectionText(JsonElement value)
    {
        var review = Field(value, "review");
        if (Text(review, "status") != "approved" || CorrectionStatus(review) != "succeeded") return "";
        // The single-charge wording is shown only for a settled review; any other billing state
        // asks for a refresh.
        return $"模型方案已自动纠正1次，解析通过。{(Text(review, "billingState") == "settled" ? "解析费用仅结算一次。" : "解析费用结算待核对，请先刷新进度。")}";
    }

    /// <summary>User-facing failure message that names the state, billing result, and safe next step.</summary>
    public static string AnalysisFailureText(JsonElement value)
    {
        if (!IsAnalysisFailure(value)) return "";
        var review = Field(value, "review");
        var reason = Text(review, "failureReason");
        var constraints = Field(Field(value, "constraints"), "talkingReplicaVersion");
        // Only the integer 1 counts; a missing member, a string, or 2 leaves the plan prefix in
        // place.
        var unversioned = constraints.ValueKind == JsonValueKind.Number
            && constraints.TryGetInt32(out var replicaVersion)
            && replicaVersion == 1;
        // The pattern is anchored at both ends, so only a reason that is exactly one
        // missing-reference sentence is rewritten; anything else falls through unchanged or to the
        // other branches.
        var missing = Regex.Match(
            reason,
            "^(?<plan>第\\d+套方案)[：:]?缺少(?<materials>[^。\\r\\n]+)的引用。?$");
        if (missing.Success)
        {
            var materials = missing.Groups["materials"].Value;
            // With talkingReplicaVersion exactly 1 the plan label is dropped, so
            // "第2套方案：缺少参考视频的引用。" becomes a message with no plan prefix.
            var prefix = unversioned ? "" : $"{missing.Groups["plan"].Value}：";
            var assetReceived = materials.Contains("参考视频", StringComparison.Ordinal)
                ? "素材已收到"
                : "图片已收到";
            reason = $"{prefix}模型方案漏用了已上传的{materials}。\n{assetReceived}，但模型没有把它写入视频执行指令。";
        }
        else if (reason.EndsWith("的拍摄时间轴不完整或与视频时长不符。", StringComparison.Ordinal))
        {
            reason = "模型返回的方案时间安排不完整，或与所选视频时长不一致。";
        }
        else if (reason.Length == 0)
        {
            reason = "模型返回的方案内容或素材引用不完整。";
        }

        // Any unknown or absent billing state falls to the "pending check" text rather than
        // claiming no charge.
        var billingText = Text(review, "billingState") switch
        {
            "void" => "本次预授权已作废，未扣费。",
            "not_reserved" => "本次未建立预授权，未扣费。",
            "settled" => "本次分析费用已结算，请先核对记录。",
            _ => "本次预授权状态待核对，请先刷新进度。"
        };
        var video = Field(value, "video");
        // An absent video state is treated as unknown, not as not started, so the user is told to
        // refresh instead of being offered a retry.
        var videoText = Text(video, "state") == "not_started"
            ? "尚未开始生成视频。"
            : Text(video, "state").Length == 0
                ? "视频提交状态待核对，请先刷新任务进度。"
                : "已存在视频任务，请先刷新该任务进度。";
        var correction = CorrectionStatus(review);
        var failureLead = correction switch
        {
            "failed" => "自动纠正1次后，方案仍未通过检查。",
            "request_failed" => "自动纠正请求未完成，解析已停止。",
            _ => "解析未通过，模型返回的方案需要调整。"
        };
        // The retry hint appears only when CanRetryAnalysis holds, so a settled charge or an
        // existing video task never invites a paid re-run.
        return $"{failureLead}\n{reason}\n{videoText}{billingText}{(CanRetryAnalysis(value) ? "\n请先核对素材用途，再点击解析按钮手动重新分析。再次解析按按钮标价计费，不会自动重试。" : "")}";
    }

    /// <summary>Only a reviewed current-revision plan may expose recommendations.</summary>
    private static bool CurrentReview(JsonElement value)
    {
        var review = Field(value, "review");
        // Both revisions are compared as raw text, so an approval for an older revision, or a
        // missing revision on only one side, hides all choices.
        return Text(review, "status") == "approved"
            && Text(review, "revision") == Text(value, "revision");
    }

    /// <summary>Only a reviewed, current, prepaid plan may enter the Step 3 action area.</summary>
    public static bool CanSelect(JsonElement value)
        => CurrentReview(value)
            && Text(value, "state") != "cancelled"
            && Text(Field(value, "review"), "billingState") == "settled"
            && Text(Field(value, "video"), "state") == "not_started";

    /// <summary>Selection is a confirmation gate only when the backend explicitly requires it.</summary>
    public static bool CanGenerate(JsonElement value)
    {
        if (!CanSelect(value)) return false;
        var constraints = Field(value, "constraints");
        // Only the JSON literal true enforces selection; "true" as a string or a missing flag lets
        // generation proceed without a pick.
        return Field(constraints, "requireSelection").ValueKind != JsonValueKind.True
            || GetChoices(value).Any(choice => choice.Id == Text(value, "selectedRecommendationId"));
    }

    /// <summary>Complete choices from v2 or its exact legacy v1 compatibility projection.</summary>
    public static IReadOnlyList<VideoWorkflowChoice> GetChoices(JsonElement value)
    {
        if (!CurrentReview(value)) return Array.Empty<VideoWorkflowChoice>();
        var recommendations = Field(value, "recommendations");
        // An empty recommendations array falls back to the single top-level script so older
        // projections still show one choice.
        if (recommendations.ValueKind == JsonValueKind.Array && recommendations.GetArrayLength() > 0)
        {
            return recommendations.EnumerateArray()
                .Where(item => Text(item, "id").Length > 0 && Text(item, "script").Length > 0)
                .Select(item => new VideoWorkflowChoice(
                    Text(item, "id"), Text(item, "title"), Text(item, "summary"),
                    Text(item, "scene"), Text(item, "action"), Text(item, "script")))
                .ToArray();
        }
        var script = Text(value, "script");
        return script.Length == 0
            ? Array.Empty<VideoWorkflowChoice>()
            : [new VideoWorkflowChoice(
                "legacy", "已有模型方案", "沿用已通过复核的拍摄方案",
                Text(value, "targetScene"), Text(value, "targetAction"), script)];
    }

    /// <summary>Mirrors the backend mode-aware material checker before a request is sent.</summary>
    public static string? MissingMaterial(string mode, IEnumerable<string> roles)
    {
        var set = roles.ToHashSet(StringComparer.Ordinal);
        // Every mode except extend needs at least one outfit or product image; the checks run in
        // order and only the first missing item is reported.
        if (mode != "extend" && !set.Overlaps(["outfit", "product"]))
            return "请提供当前服装或商品图片。";
        if ((mode is "replicate" or "remake" or "action" or "background") && !set.Contains("reference_video"))
            return "这个玩法需要一条参考视频，模型会从中分析动作与镜头。";
        // Extend needs both the prefix video and its end frame; the prefix is reported first.
        if (mode == "extend" && !set.Contains("prefix_video"))
            return "请上传或选择要续写的视频。";
        if (mode == "extend" && !set.Contains("end_frame"))
            return "前段末帧尚未准备好，请重新选择视频以取得真实结尾画面。";
        return null;
    }
}
