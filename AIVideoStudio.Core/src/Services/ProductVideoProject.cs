/*
 * Data model for a product video project as exchanged in JSON: prices, project settings, and three
 * pipeline steps (scripts, storyboard, video). All three steps share ProductVideoStep, whose
 * nullable members stay null when the JSON omits them. JsonPropertyName attributes fix the wire
 * names, which mix camelCase and snake_case. DisplayTitle is computed from the scripts step and
 * the title, and is never serialized.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Prices in cents; video is charged per second, so the cost scales with the duration.
/// </summary>
public sealed class ProductVideoPrices
{
    [JsonPropertyName("scriptCent")] public int ScriptCent { get; set; }
    [JsonPropertyName("imageCent")] public int ImageCent { get; set; }
    [JsonPropertyName("videoPerSecondCent")] public int VideoPerSecondCent { get; set; }
}

public sealed class ProductVideoProjectView
{
    /// <summary>
    /// Prefers the product name from the scripts step, then Title, then the fixed fallback "原创短片",
    /// skipping any candidate that looks like a file name. Example: product name "IMG_0001.jpg"
    /// with an empty Title gives the fallback.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            var product = Scripts?.Product?.Name;
            if (!string.IsNullOrWhiteSpace(product))
            {
                var candidate = product.Trim();
                if (!LooksLikeFileName(candidate)) return candidate;
            }
            var title = Title?.Trim();
            return string.IsNullOrWhiteSpace(title) || LooksLikeFileName(title) ? "原创短片" : title;
        }
    }

    /// <summary>
    /// True for the listed image extensions in any letter case, or for text longer than 48
    /// characters with no ASCII space. A 49-character title with no space therefore counts as a
    /// file name.
    /// </summary>
    static bool LooksLikeFileName(string value)
    {
        foreach (var extension in new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" })
        {
            if (value.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return value.Length > 48 && !value.Contains(' ');
    }

    [JsonPropertyName("projectId")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    /// <summary>
    /// These defaults apply when the property is absent from the JSON.
    /// </summary>
    [JsonPropertyName("identityMode")] public string IdentityMode { get; set; } = "auto";
    [JsonPropertyName("scriptStyle")] public string ScriptStyle { get; set; } = "creator";
    [JsonPropertyName("videoMode")] public string VideoMode { get; set; } = "real";
    [JsonPropertyName("firstFrameFace")] public string FirstFrameFace { get; set; } = "look";
    [JsonPropertyName("durationSeconds")] public int DurationSeconds { get; set; }
    [JsonPropertyName("useFirstFrame")] public bool UseFirstFrame { get; set; }
    [JsonPropertyName("prices")] public ProductVideoPrices Prices { get; set; } = new();
    [JsonPropertyName("createdAt")] public long CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    [JsonPropertyName("selectedScript")] public ProductVideoScript? SelectedScript { get; set; }
    [JsonPropertyName("scriptRevision")] public int ScriptRevision { get; set; }
    [JsonPropertyName("scriptStale")] public bool ScriptStale { get; set; }
    [JsonPropertyName("scripts")] public ProductVideoStep? Scripts { get; set; }
    [JsonPropertyName("storyboard")] public ProductVideoStep? Storyboard { get; set; }
    [JsonPropertyName("video")] public ProductVideoStep? Video { get; set; }
}

/// <summary>
/// The scripts, storyboard and video steps each fill only the members their kind uses.
/// </summary>
public sealed class ProductVideoStep
{
    [JsonPropertyName("stepId")] public string StepId { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    [JsonPropertyName("scripts")] public List<ProductVideoScript>? Scripts { get; set; }
    [JsonPropertyName("product")] public ProductVideoProductInfo? Product { get; set; }
    [JsonPropertyName("scriptHash")] public string? ScriptHash { get; set; }
    [JsonPropertyName("identityUrl")] public string? IdentityUrl { get; set; }
    [JsonPropertyName("planVersion")] public int PlanVersion { get; set; }
    [JsonPropertyName("currentPlanVersion")] public int CurrentPlanVersion { get; set; }
    [JsonPropertyName("identityNeeded")] public bool IdentityNeeded { get; set; }
    [JsonPropertyName("identityProvided")] public bool IdentityProvided { get; set; }
    [JsonPropertyName("planned")] public List<ProductVideoPlanItem>? Planned { get; set; }
    /// <summary>
    /// Nullable so an absent count or cost can be told apart from zero.
    /// </summary>
    [JsonPropertyName("plannedCount")] public int? PlannedCount { get; set; }
    [JsonPropertyName("costCent")] public int? CostCent { get; set; }
    [JsonPropertyName("images")] public List<ProductVideoImage>? Images { get; set; }
    [JsonPropertyName("failed")] public List<ProductVideoFrameFailure>? Failed { get; set; }
    [JsonPropertyName("durationSeconds")] public int? DurationSeconds { get; set; }
    [JsonPropertyName("videoUrl")] public string? VideoUrl { get; set; }
    [JsonPropertyName("taskId")] public string? TaskId { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed class ProductVideoProductInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("audience")] public string Audience { get; set; } = "";
    /// <summary>
    /// The lists stay null when absent, not empty.
    /// </summary>
    [JsonPropertyName("selling_points")] public List<string>? SellingPoints { get; set; }
    [JsonPropertyName("materials")] public List<string>? Materials { get; set; }
    [JsonPropertyName("scenes")] public List<string>? Scenes { get; set; }
}

public sealed class ProductVideoScript
{
    [JsonPropertyName("script_id")] public string ScriptId { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("angle")] public string Angle { get; set; } = "";
    [JsonPropertyName("video_summary_cn")] public string VideoSummaryCn { get; set; } = "";
    [JsonPropertyName("scene_cn")] public string SceneCn { get; set; } = "";
    /// <summary>
    /// Empty when the property is absent; an explicit JSON null sets it to null.
    /// </summary>
    [JsonPropertyName("shots")] public List<ProductVideoShot> Shots { get; set; } = new();
}

public sealed class ProductVideoShot
{
    [JsonPropertyName("index")] public int Index { get; set; }
    [JsonPropertyName("seconds")] public int Seconds { get; set; }
    [JsonPropertyName("visual_cn")] public string VisualCn { get; set; } = "";
    [JsonPropertyName("action_cn")] public string ActionCn { get; set; } = "";
    [JsonPropertyName("camera_cn")] public string CameraCn { get; set; } = "";
    [JsonPropertyName("product_focus_cn")] public string ProductFocusCn { get; set; } = "";
    [JsonPropertyName("dialogue_cn")] public string DialogueCn { get; set; } = "";
    /// <summary>
    /// Default speaker label used when the JSON gives none.
    /// </summary>
    [JsonPropertyName("speaker_cn")] public string SpeakerCn { get; set; } = "出镜人物";
}

public sealed class ProductVideoPlanItem
{
    /// <summary>
    /// Plan entries carry only a Chinese caption.
    /// </summary>
    [JsonPropertyName("captionCn")] public string CaptionCn { get; set; } = "";
}
