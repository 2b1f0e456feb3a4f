using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// The on-disk description of one remote model. Everything the app needs to *use* the service — how to authenticate,
/// how the body is shaped, how progress is reported, where the finished file is — lives here as data rather than in
/// a compiled adapter.
/// </summary>
public sealed class ProviderDefinition
{
    /// <summary>
    /// The default id is "custom-" plus the first 8 hex digits of a new GUID, so each new
    /// definition is distinct until it is renamed.
    /// </summary>
    public string Id { get; set; } = "custom-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Name shown in the model menu.</summary>
    public string DisplayName { get; set; } = "我的远程模型";

    public string? Description { get; set; }

    /// <summary>Freeform notes about the models this endpoint covers.</summary>
    public string? Notes { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The model variants this endpoint serves. They share this one definition because the wire protocol is identical.
    /// </summary>
    public List<ModelDefinition> Models { get; set; } = new();

    /// <summary>The chosen model's identifier, resolved against <see cref="Models"/>.</summary>
    public string? SelectedModel { get; set; }

    /// <summary>
    /// The entry of <see cref="Models"/> matching <see cref="SelectedModel"/>, or null when none is chosen.
    /// </summary>
    public ModelDefinition? ResolveSelectedModel()
        => string.IsNullOrWhiteSpace(SelectedModel)
            ? null
            : Models.FirstOrDefault(m => string.Equals(m.Id, SelectedModel, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the endpoint accepts a user-typed prompt.</summary>
    public bool SupportsPrompt { get; set; }

    /// <summary>Credential stored for this entry.</summary>
    public string? ApiKey { get; set; }

    // -------------------------------------------------------------------------
    //  Authentication
    // -------------------------------------------------------------------------
    public AuthDefinition Auth { get; set; } = new();

    // -------------------------------------------------------------------------
    //  Assets (image / video references)
    // -------------------------------------------------------------------------
    public AssetDefinition Assets { get; set; } = new();

    // -------------------------------------------------------------------------
    //  Constraints the UI uses when collecting task options
    // -------------------------------------------------------------------------
    public DurationMode DurationMode { get; set; }
    public AspectRatioMode AspectRatioMode { get; set; }

    public int DefaultVideoSeconds { get; set; } = 5;

    public int MinVideoSeconds { get; set; } = 1;
    public int MaxVideoSeconds { get; set; } = 30;

    /// <summary>
    /// Aspect ratios the service accepts. Empty means <see cref="AspectRatios.DefaultAllowed"/> applies.
    /// </summary>
    public List<string> AllowedAspectRatios { get; set; } = new();
    public string DefaultAspectRatio { get; set; } = "16:9";

    // -------------------------------------------------------------------------
    //  Submit (first request)
    // -------------------------------------------------------------------------
    public SubmitDefinition Submit { get; set; } = new();

    // -------------------------------------------------------------------------
    //  Poll (optional follow-up request)
    // -------------------------------------------------------------------------
    public PollDefinition? Poll { get; set; }

    // -------------------------------------------------------------------------
    //  Result retrieval
    // -------------------------------------------------------------------------
    public ResultDefinition Result { get; set; } = new();

    /// <summary>Where the generic editor's prompt goes in the request.</summary>
    public string PromptPlaceholder { get; set; } = "prompt";

    /// <summary>
    /// Text shown in the editor's prompt area when the endpoint doesn't use a prompt.
    /// </summary>
    public string PromptNote { get; set; } = "该接口定义声明为不接收提示词，输入内容只作为本地备注保存。";

    // -------------------------------------------------------------------------
    //  Behaviour flags
    // -------------------------------------------------------------------------
    public BehaviorDefinition Behavior { get; set; } = new();

    public InputLimits InputLimits { get; set; } = new();

    /// <summary>
    /// Built-in placeholders that are filled in per task. Unknown names used in a request body are reported by
    /// <see cref="Validate"/>, because a silent empty string is the most common way these definitions break.
    /// </summary>
    public static IReadOnlySet<string> KnownPlaceholderNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "apiKey", "api_key", "model",
        "imageUrl", "image", "imageId", "imagePath", "imageUrls", "imageCount", "imagePaths",
        "appearanceUrl", "appearanceImageUrl", "appearanceImage", "appearanceImageId",
        "videoUrl", "video", "videoId", "videoPath", "videoUrls", "videoCount", "videoPaths",
        "prompt", "mode", "modeStd", "modePro", "resolution",
        "videoSeconds", "seconds", "aspectRatio", "watermark", "checkImage",
        "taskId", "task_id", "id", "fileId", "file_id", "key", "timestamp", "timestampMs",
        "fileName", "fileSize", "outputPath",
    };

    /// <summary>
    /// Problems that would make the generated HTTP exchange wrong, collected before the operator ever runs a task.
    /// Empty means the definition is coherent.
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(DisplayName)) problems.Add("展示名不能为空。");
        if (string.IsNullOrWhiteSpace(Submit.Url)) problems.Add("提交地址（submit.url）不能为空。");

        // This checks only the prefix, so any value starting with "http", case-insensitive,
        // passes.
        if (!string.IsNullOrWhiteSpace(Submit.BaseUrl) && !Submit.BaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            problems.Add("基地址（submit.baseUrl）需要是 http:// 或 https:// 开头的完整地址。");

        // JSON and form bodies are exclusive, but a null Body with an empty Form is not reported.
        if (Submit.Form.Count > 0 && Submit.Body != null)
            problems.Add("提交方式不能同时配置 JSON 请求体（submit.body）和表单字段（submit.form）。");

        // Every placeholder the request body actually contains must be one the builder knows how to fill.
        if (Submit.Body != null)
        {
            // Case-insensitive, so "{{Prompt}}" and "{{prompt}}" are reported once at most.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectPlaceholders(Submit.Body, found);
            foreach (var name in found)
            {
                if (!IsKnownPlaceholder(name))
                    problems.Add($"请求体里的占位符 {{{{{name}}}}} 没有对应的取值来源，会被替换成空字符串。请改用「可用占位符」里列出的名字。");
            }
        }

        // Poll is optional; these checks run only when a poll block exists.
        if (Poll != null)
        {
            if (string.IsNullOrWhiteSpace(Poll.Url)) problems.Add("启用了轮询，但轮询地址（poll.url）为空。");
            if (string.IsNullOrWhiteSpace(Poll.StatusPath)) problems.Add("启用了轮询，但状态字段路径（poll.statusPath）为空。");
            if (Poll.SuccessValues.Count == 0) problems.Add("启用了轮询，但没有配置成功状态取值（poll.successValues）。");
        }

        // `is` with `or` binds tighter than `&&`, so the path check applies to any of these three
        // kinds.
        if (Result.Kind is ResultKind.DirectUrl or ResultKind.InlineBase64 or ResultKind.CreateVisionRedirect
            && Result.Paths.Count == 0 && Result.FileIdPath.Count == 0)
            problems.Add("结果提取方式需要在 result.paths（或 result.fileIdPath）里至少给一个路径。");

        if (Result.Download is { } d && string.IsNullOrWhiteSpace(d.Url))
            problems.Add("配置了下载端点（result.download），但下载地址为空。");

        if (InputLimits.VideoMinSeconds > 0 && InputLimits.VideoMaxSeconds > 0
            && InputLimits.VideoMinSeconds > InputLimits.VideoMaxSeconds)
            problems.Add("素材限制里参考视频的时长下限大于上限。");

        // An empty AllowedAspectRatios falls back to DefaultAllowed here as well, so it is the
        // defaults that get checked.
        var ratios = AllowedAspectRatios.Count > 0 ? AllowedAspectRatios : AspectRatios.DefaultAllowed;
        // Only Fixed mode requires the default ratio to be listed; other modes do not check it.
        if (AspectRatioMode == AspectRatioMode.Fixed)
        {
            if (AspectRatios.Parse(DefaultAspectRatio) == null)
                problems.Add($"默认画面比例「{DefaultAspectRatio}」不是合法的 宽:高 写法。");
            else if (!ratios.Any(r => string.Equals(r, DefaultAspectRatio, StringComparison.OrdinalIgnoreCase)))
                problems.Add($"默认画面比例「{DefaultAspectRatio}」不在允许列表里（{string.Join("、", ratios)}），运行时会吸附到别的比例。");
        }
        foreach (var ratio in ratios.Where(r => AspectRatios.Parse(r) == null))
            problems.Add($"画面比例「{ratio}」不是合法的 宽:高 写法。");

        // Other provision kinds need no fields here.
        foreach (var (what, item) in new[] { ("image", Assets.Image), ("video", Assets.Video) })
        {
            switch (item.Provision)
            {
                case AssetProvisionKind.MultipartUpload:
                case AssetProvisionKind.BodyUpload:
                    if (string.IsNullOrWhiteSpace(item.Url))
                        problems.Add($"素材 {what} 选择上传，但上传地址（assets.{what}.url）为空。");
                    if (string.IsNullOrWhiteSpace(item.FileField))
                        problems.Add($"素材 {what} 选择上传，但缺少文件字段名（assets.{what}.fileField）。");
                    break;
                case AssetProvisionKind.PolicyUpload:
                    if (string.IsNullOrWhiteSpace(item.PolicyPath))
                        problems.Add($"素材 {what} 选择凭证上传，但缺少凭证接口路径（assets.{what}.policyPath）。");
                    break;
            }
        }

        // This is reported as a problem, so a definition that uses neither upload never validates
        // empty.
        if (Assets.Image.Provision == AssetProvisionKind.None && Assets.Video.Provision == AssetProvisionKind.None)
            problems.Add("图片和视频都设为「不处理」：接口将收到本地文件路径而不是公网 URL。若接口只接受公网 URL，请改用上传方式。");

        return problems;
    }

    /// <summary>
    /// Handles deserialized bodies as plain dictionaries and lists or as JsonElement. Numbers,
    /// booleans and null carry no placeholders.
    /// </summary>
    private static void CollectPlaceholders(object? value, HashSet<string> found)
    {
        switch (value)
        {
            case string text:
                // Names may hold letters, digits, '_', '.' and '-', with optional spaces inside
                // the braces.
                foreach (Match m in Regex.Matches(text, @"\{\{\s*([A-Za-z0-9_\.\-]+)\s*\}\}"))
                {
                    found.Add(m.Groups[1].Value);
                }
                break;
            // IDictionary has to come before IEnumerable, because a dictionary is also enumerable.
            case System.Collections.IDictionary dict:
                foreach (DictionaryEntry e in dict) CollectPlaceholders(e.Value, found);
                break;
            // A string is IEnumerable too, but the earlier string case takes it first.
            case System.Collections.IEnumerable enumerable:
                foreach (var item in enumerable) CollectPlaceholders(item, found);
                break;
            case JsonElement json:
                switch (json.ValueKind)
                {
                    case JsonValueKind.String:
                        CollectPlaceholders(json.GetString(), found);
                        break;
                    case JsonValueKind.Object:
                        foreach (var p in json.EnumerateObject()) CollectPlaceholders(p.Value, found);
                        break;
                    case JsonValueKind.Array:
                        foreach (var item in json.EnumerateArray()) CollectPlaceholders(item, found);
                        break;
                }
                break;
        }
    }

    // "image0", "imageUrl1", … are as legitimate as the plain names — they exist precisely so a request
    // can address each reference individually.
    private static bool IsKnownPlaceholder(string name) =>
        KnownPlaceholderNames.Contains(name) ||
        Regex.IsMatch(name, @"^(image|imageUrl|video|videoUrl)\d+$", RegexOptions.IgnoreCase);
}
