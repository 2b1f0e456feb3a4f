/*
 * Collects non-fatal image-check problems for whichever async flow created the log. The
 * constructor makes the instance the ambient Current and remembers the one it replaced; Dispose
 * puts that one back, so scopes must be disposed innermost first. Check runs a validation delegate
 * and turns exceptions that IsCheckFailure accepts into a Record call instead of letting them
 * propagate. Record picks a user-facing category, sends it to the optional log callback and
 * appends a JSON line to validation-records.jsonl. One lock serializes Record and Answer across
 * threads.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed class ImageValidationLog : IDisposable
{
    /// <summary>
    /// AsyncLocal flows with the execution context, so awaited continuations see the log set in
    /// their flow, while a value set inside a child task does not flow back to the caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<ImageValidationLog?> Active = new();
    private readonly object gate = new();
    private readonly string directory;
    private readonly Action<string>? log;
    private readonly ImageValidationLog? previous;

    public ImageValidationLog(string directory, Action<string>? log)
    {
        this.directory = directory;
        this.log = log;
        previous = Active.Value;
        Active.Value = this;
    }

    public static ImageValidationLog? Current => Active.Value;
    public int ChargedCent { get; set; }
    public List<string> Answers { get; } = [];

    /// <summary>
    /// The ImagePreparationTransportFailure data key overrides everything else: a JsonException
    /// carrying it returns false and escapes Check, while the same exception without it is
    /// recorded. Otherwise only the listed parse, argument and state exception types, or a
    /// VideoStudioException with one of these codes, count as check failures.
    /// </summary>
    public static bool IsCheckFailure(Exception ex)
        => !ex.Data.Contains("ImagePreparationTransportFailure")
            && (ex is System.Text.Json.JsonException or FormatException or KeyNotFoundException
                or ArgumentException or InvalidOperationException or IndexOutOfRangeException
                || (ex is VideoStudioException coded
                && coded.ErrorCode is "PhotoCreativeInvalid" or "ModelAnalysisInvalid"
                or "EmptyAnalysisContent" or "ImageSourceContractFailed"
                or "ModelAnalysisReviewFailed" or "ModelPhotoTemplateInvalid"
                or "ImageExecutionPromptInvalid" or "NewPoseAnalysisInvalid"
                or "ModelPhotoSpecMismatch" or "ModelPhotoRolesInvalid"
                or "NewPoseAnalysisFailed"
                or "ReplicationReferenceAnalysisInvalid"
                or "ProductPresentationAnalysisInvalid"
                or "ProductPhotoRolesInvalid" or "FirstFrameReviewRejected"
                or "ModelPhotoAccessorySourceInvalid"
                or "PhotoStyleConflict" or "AnalysisOutputTruncated"
                or "FirstFrameReviewInvalid" or "FirstFrameExecutionInvalid"));

    public void Answer(string text)
    {
        lock (gate) Answers.Add(text);
    }

    public void Record(string stage, string reason)
    {
        lock (gate)
        {
            // The three stage names win first; the reason text is tested for "source" (any case)
            // or the Chinese term only when the stage matches none of them.
            string category = stage == "director_lighting"
                ? "本张未提供独立光影描述，沿用整组灯光要求。"
                : stage == "director_field_binding"
                    ? "部分描述的素材引用无法绑定，已保留可用内容。"
                    : stage == "director_extraction"
                        ? "部分镜头描述无法读取，继续按可用内容和原素材准备。"
                        : reason.Contains("source", StringComparison.OrdinalIgnoreCase)
                            || reason.Contains("来源", StringComparison.Ordinal)
                        ? "部分素材引用存在提示，已记录并保留可用内容。"
                        : "部分方案字段存在提示，已记录并保留可用内容。";
            string message = "图片检查提示（仅记录，继续执行）：" + category
                + "不会因此追加分析或自动重做。";
            log?.Invoke(message);

            // IO and access errors are logged and swallowed so a failed write never stops the job;
            // other exception types still propagate.
            try
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "validation-records.jsonl"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        at = DateTimeOffset.Now, mode = "record_only", stage, reason, surfaced = message
                    }) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("图片检查记录写入失败：" + ex.Message);
            }
        }
    }

    public void Check(string stage, Action check)
    {
        try { check(); }
        catch (Exception ex) when (IsCheckFailure(ex)) { Record(stage, ex.Message); }
    }

    /// <summary>
    /// Restoring the previous log rather than null lets nested scopes unwind to their outer log.
    /// </summary>
    public void Dispose()
    {
        Active.Value = previous;
    }
}
