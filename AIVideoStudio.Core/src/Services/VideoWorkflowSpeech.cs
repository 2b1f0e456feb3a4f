using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Backend-owned v2 replica speech gate; no default arrival may masquerade as ready.</summary>
public static class VideoWorkflowSpeech
{
    /// <summary>The only supported replica route is remake multi-scene with the exact version-one literal 1.</summary>
    public static bool Replica(JsonElement value)
        => VideoWorkflowSubmission.Text(value, "mode") == "remake"
            && VideoWorkflowSubmission.Read(VideoWorkflowSubmission.Read(value, "constraints"), "talkingReplicaVersion")
                is { ValueKind: JsonValueKind.Number } version
            && version.TryGetInt32(out var number)
            && number == 1;

    /// <summary>Original audio applies only to a replica whose constraints name the original source.</summary>
    public static bool Original(JsonElement value)
        => Replica(value)
            && VideoWorkflowSubmission.Text(VideoWorkflowSubmission.Read(value, "constraints"), "audioSource") == "original";

    /// <summary>Speech timing belongs to replica narration and no other mode.</summary>
    public static bool Required(JsonElement value)
        => VideoWorkflowSubmission.Text(VideoWorkflowSubmission.Read(value, "constraints"), "talkingTimingPolicy") == "reference_limit_v1";

    /// <summary>Ready accepts the backend's own v1 or v2 object and optional current narration identity.</summary>
    public static bool Ready(JsonElement value, string? text = null, string? voiceId = null)
        => Required(value)
            && VideoWorkflowSubmission.Read(VideoWorkflowSubmission.Read(value, "speechTiming"), "ready").ValueKind ==
                JsonValueKind.True
            && (text is null || text == VideoWorkflowSubmission.Text(VideoWorkflowSubmission.Read(value, "narration"), "text"))
            && (voiceId is null || voiceId == VideoWorkflowSubmission.Text(VideoWorkflowSubmission.Read(value, "narration"), "voiceId"));
}
