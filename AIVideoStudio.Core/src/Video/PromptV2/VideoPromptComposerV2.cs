/*
 * Turns a job and its video contract into a V2 edit prompt. BuildPlan derives the edit plan, and
 * Compose logs held and skipped items, renders the prompt, enforces the length budget, optionally
 * dumps the prompt and plan to disk, and only then validates it. Describe produces a plain-text
 * summary of a plan for those dumps.
 */
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video.PromptV2;

public static class VideoPromptComposerV2
{
    public const int MaxPromptChars = 20000;
    public const int TargetPromptChars = 18000;

    public static EditPlan BuildPlan(JobRecord job, VideoContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);

        // A contract duration of zero or less falls back to the job's execution seconds.
        var videoDuration = contract.DurationSeconds > 0
            ? contract.DurationSeconds
            : job.VideoExecutionSeconds;
        var plan = EditPlanBuilder.Build(contract, videoDuration);
        return plan;
    }

    public static PromptRenderResult Compose(
        JobRecord job,
        VideoContract contract,
        int budget,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(contract);

        var plan = BuildPlan(job, contract);

        LogHeldPlan(job, plan, log);

        var rendered = PromptRendererV2.Render(plan, contract);
        // A positive budget is capped at MaxPromptChars, so 25000 becomes 20000 and 12000 stays
        // 12000; a budget of zero or less uses TargetPromptChars, which is 18000.
        var limit = budget > 0 ? Math.Min(budget, MaxPromptChars) : TargetPromptChars;
        if (rendered.Prompt.Length > limit)
        {
            throw new VideoStudioException(
                $"V2 提示词 {rendered.Prompt.Length} 字符，超过本次预算 {limit}，回退 V1。",
                "VideoPromptV2TooLong");
        }

        // When the variable names a path, the prompt goes to that path and the plan description to
        // the same path plus .plan.txt. This happens after the length check but before validation,
        // so an over-budget prompt is not written while one that fails validation is.
        var dump = Environment.GetEnvironmentVariable("AIVIDEO_PROMPT_V2_DUMP");
        if (!string.IsNullOrEmpty(dump))
        {
            File.WriteAllText(dump, rendered.Prompt);
            File.WriteAllText(dump + ".plan.txt", Describe(plan));
        }

        PromptValidatorV2.Validate(rendered, plan, contract);
        return rendered;
    }

    /// <summary>
    /// Writes one line only when a log is supplied and there is a skipped item or a held reference
    /// beat. Times use the invariant "0.#" format, so 4.0 prints as 4 and 12.5 as 12.5.
    /// </summary>
    private static void LogHeldPlan(JobRecord job, EditPlan plan, Action<string>? log)
    {
        if (log is null)
        {
            return;
        }
        var skippedMain = plan.Items
            .Where(item => item.Mode == EditMode.Skip)
            .Select(item => item.Label)
            .ToArray();
        var heldItems = plan.HeldBeats
            .Where(beat => beat.Kind == HeldItemKind.HeldReferenceItem)
            .Select(beat => $"{beat.ItemId} {beat.Window.StartSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}-{beat.Window.EndSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}s")
            .ToArray();
        if (skippedMain.Length == 0 && heldItems.Length == 0)
        {
            return;
        }
        var parts = new List<string>();
        if (skippedMain.Length > 0)
        {
            parts.Add("主框跳过 " + string.Join("、", skippedMain));
        }
        if (heldItems.Length > 0)
        {
            parts.Add("held 保持参考 " + string.Join("、", heldItems));
        }
        log($"任务 {job.Id}：V2 主框规则（第 0 帧没穿就跳过，穿着就从第一帧替换）— {string.Join("；", parts)}");
    }

    /// <summary>
    /// Emits a header with counts, then one line per item, one per held beat, and one per
    /// diagnostic prefixed with "!"; TrimEnd drops the final newline.
    /// </summary>
    public static string Describe(EditPlan plan)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"V2 plan: {plan.Items.Count} items, {plan.Events.Count} events, {plan.Views.Count} view bindings");
        foreach (var item in plan.Items)
        {
            builder.AppendLine($"- {item.Id} {item.Label} @ {item.RawPosition} mode={item.Mode} mainSlot={item.IsMainSlot} opening={item.IsOpening} states={string.Join(",", item.States.Select(state => $"{state.Kind}:{state.StartSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}-{state.EndSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}"))} views={string.Join(",", item.Views.Select(view => view.Kind + "@" + view.ImageIndex.ToString()))}");
        }

        foreach (var hold in plan.HeldBeats)
        {
            builder.AppendLine($"- held {hold.ItemId} {hold.Window.StartSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}-{hold.Window.EndSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}s {hold.Kind} ({hold.Evidence})");
        }

        foreach (var diagnostic in plan.Diagnostics)
        {
            builder.AppendLine("! " + diagnostic);
        }

        return builder.ToString().TrimEnd();
    }
}
