/*
 * Turns a reviewed workflow JSON document into the submission sent to the server. It refuses
 * unless the plan can be generated at schema version 2 and the audio mode is one of four known
 * values that agrees with the document's speech state. Any edit passed in must also already be
 * saved into the selected choice. FromReviewed runs these checks in order, then copies the
 * workflow ids, selected recommendation text, prompt, duration and quoted costs into a new
 * instance. Read and Text are lenient JSON accessors that let nested lookups on missing properties
 * continue instead of throwing.
 */
using AIVideoStudio.Core.Services;
using System.Text.Json;

namespace AIVideoStudio.Core.Models;

/// <summary>用户最终确认后提交到服务端的视频工作流。</summary>
public sealed class VideoWorkflowSubmission
{
    public string WorkflowId { get; set; } = "";
    public int Revision { get; set; }
    public string RecommendationId { get; set; } = "";
    public string RecommendationTitle { get; set; } = "";
    public string RecommendationSummary { get; set; } = "";
    public string RecommendationScene { get; set; } = "";
    public string RecommendationAction { get; set; } = "";
    public string RecommendationScript { get; set; } = "";
    public bool UserEditedRecommendation { get; set; }
    public string Mode { get; set; } = "";
    public string Prompt { get; set; } = "";
    public int Seconds { get; set; }
    public int ExpectedVideoCent { get; set; }
    public int? ExpectedAudioCent { get; set; }
    public string AudioMode { get; set; } = "none";
    /// <summary>本次提交输入的签名。</summary>
    public string InputSignature { get; set; } = "";
    public string SpeechText { get; set; } = "";
    public string VoiceId { get; set; } = "";
    /// <summary>提交是否已开始执行。</summary>
    public bool SubmissionStarted { get; set; }
    /// <summary>配音是否必须先经过测时。</summary>
    public bool RequiresMeasuredSpeech { get; set; }

    /// <summary>
    /// 从已审核的工作流生成提交：选中方案必须在当前候选列表内，
    /// 传入的编辑内容必须已保存到该方案。
    /// </summary>
    public static VideoWorkflowSubmission FromReviewed(JsonElement value, string audioMode, VideoWorkflowRecommendationEdit? edit = null)
    {
        // The version is read only when CanGenerate passes. GetInt32 throws if planSchemaVersion
        // is missing or not a number, because Read then returns a default element.
        if (!VideoWorkflowPresentation.CanGenerate(value) ||
            Read(value, "planSchemaVersion").GetInt32() != 2)
        {
            throw new InvalidOperationException("请先分析并选择当前版本通过检查的原创方案。");
        }

        if (audioMode is not ("none" or "narration" or "native" or "original"))
        {
            throw new ArgumentException("讲解方式无效。");
        }

        var original = VideoWorkflowSpeech.Original(value);
        // The "original" mode needs original audio in the document. When a replica voice exists,
        // the mode must be "original" if original audio is kept and "native" otherwise.
        if (audioMode == "original" && !original ||
            (VideoWorkflowSpeech.Replica(value) && audioMode != (original ? "original" : "native")))
            throw new InvalidOperationException("声音方式已变化，请重新确认使用原音频或自定义音色。");
        var required = VideoWorkflowSpeech.Required(value);
        // 自定义音色要配音时必须带测时要求；保留原音时不要求。
        if (VideoWorkflowSpeech.Replica(value) && !original && !required)
        {
            throw new InvalidOperationException("自定义音色缺少测时要求，请重新打开复刻讲解。");
        }

        // Measured speech forces native mode and a finished measurement, so a replica without
        // original audio must pass both this check and the one above.
        if (required &&
            (audioMode != "native" || !VideoWorkflowSpeech.Ready(value)))
        {
            throw new InvalidOperationException("请先试听并测时，配音不能超过参考视频时长。");
        }
        var selected = Text(value, "selectedRecommendationId");
        // Single throws unless exactly one choice has the selected id, so a selection outside the
        // current list is rejected.
        var option = VideoWorkflowPresentation.GetChoices(value).Single(x => x.Id == selected);
        // An edit counts as saved only if it targets the selected choice and has content.
        var saved = edit is not null && edit.RecommendationId == selected && edit.HasContent
            ? edit : null;
        // Any edit passed in must be saved and must match the choice's five text fields exactly; a
        // mismatch means it has not yet been written into the choice.
        if (edit is not null &&
            (saved is null ||
             option.Title != edit.Title ||
             option.Summary != edit.Summary ||
             option.Scene != edit.Scene ||
             option.Action != edit.Action ||
             option.Script != edit.Script))
        {
            throw new InvalidOperationException("请先保存选中方案的编辑内容，再引用到视频。");
        }

        var quote = Read(value, "quote");
        // Expected audio cost is 0 for original audio and null for no audio. Measured speech uses
        // the remaining audio quote, and other modes use the full audio quote. A missing quote
        // field makes GetInt32 throw. The user-edited flag is set by a saved edit or by
        // review.userEdited being true.
        var review = new VideoWorkflowSubmission
        {
            WorkflowId = Text(value, "workflowId"),
            Revision = Read(value, "revision").GetInt32(),
            RecommendationId = selected,
            RecommendationTitle = saved?.Title ?? option.Title,
            RecommendationSummary = saved?.Summary ?? option.Summary,
            RecommendationScene = saved?.Scene ?? option.Scene,
            RecommendationAction = saved?.Action ?? option.Action,
            RecommendationScript = saved?.Script ?? option.Script,
            UserEditedRecommendation = saved is not null || Read(Read(value, "review"), "userEdited").ValueKind == JsonValueKind.True,
            Mode = Text(value, "mode"),
            Prompt = Text(value, "prompt"),
            Seconds = Read(value, "durationSeconds").GetInt32(),
            ExpectedVideoCent = Read(quote, "videoCent").GetInt32(),
            ExpectedAudioCent = audioMode == "original" ? 0
                : audioMode == "none" ? null
                : required ? Read(quote, "remainingAudioCent").GetInt32()
                : Read(quote, "audioCent").GetInt32(),
            AudioMode = audioMode,
            RequiresMeasuredSpeech = required,
            SpeechText = Text(Read(value, "narration"), "text"),
            VoiceId = Text(Read(value, "narration"), "voiceId")
        };

        return review;
    }

    /// <summary>
    /// Returns the default JsonElement when the input is not an object or lacks the property, so
    /// chained reads such as Read(Read(v, "review"), "userEdited") do not throw.
    /// </summary>
    public static JsonElement Read(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item)
            ? item : default;
    /// <summary>
    /// JsonElement.ToString gives the raw value of a string, the JSON text of other values, and an
    /// empty string for a missing property.
    /// </summary>
    public static string Text(JsonElement value, string name) => Read(value, name).ToString();
}
