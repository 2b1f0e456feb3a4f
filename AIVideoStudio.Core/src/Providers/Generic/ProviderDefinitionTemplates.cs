/*
 * Supplies starter provider definitions and the option lists offered when editing a definition.
 * Each Create method returns a new ProviderDefinition with a fresh "custom-" ID, placeholder host
 * addresses, and {{...}} placeholders of the kind TemplateRenderer fills. The three variants
 * differ in how assets are provisioned and in whether a poll stage is declared. KnownPlaceholders
 * describes the names that templates can reference. The remaining lists pair enum values or auth
 * kind strings with display labels.
 */
namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// 创建接入定义时给用户展示的候选模板，以及表格字段可选值。
/// 这些模板只预填常见字段，用户可直接改表格或改导出后的定义块着重导入。
/// </summary>
public static class ProviderDefinitionTemplates
{
    /// <summary>从空白开始的干净模板（鉴权 + 异步提交 + 轮询 + 结果路径），供用户照着改。</summary>
    public static ProviderDefinition CreateBlankTemplate()
    {
        // Asynchronous shape: image and video are both uploaded as multipart to the same URL under
        // the field "file". The submit body is a flat dictionary of placeholders and literals, and
        // the task is then polled. The poll URL is relative while the submit URL is absolute, and
        // BaseUrl is set as well. StatusPath points at data.status, with separate lists of success
        // and failure strings. Several alternative paths are given for the upload URL, task ID and
        // video URL. Each call generates a new ID, so two blank templates never share one.
        return new ProviderDefinition
        {
            Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
            DisplayName = "我的远程模型",
            Description = "按你的接口文档修改下面的地址与字段名。",
            Auth = new AuthDefinition { Kind = "bearer" },
            Assets = new AssetDefinition
            {
                Image = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.MultipartUpload,
                    Url = "https://your-host/api/upload",
                    FileField = "file",
                    Response = new UploadResponseDefinition
                    {
                        Paths = { "data.url", "url" },
                    },
                },
                Video = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.MultipartUpload,
                    Url = "https://your-host/api/upload",
                    FileField = "file",
                    Response = new UploadResponseDefinition
                    {
                        Paths = { "data.url", "url" },
                    },
                },
            },
            Submit = new SubmitDefinition
            {
                BaseUrl = "https://your-host",
                Url = "https://your-host/api/v1/video/replace",
                Method = "POST",
                Body = new Dictionary<string, object?>
                {
                    ["model"] = "your-model-name",
                    ["image_url"] = "{{imageUrl}}",
                    ["video_url"] = "{{videoUrl}}",
                    ["prompt"] = "{{prompt}}",
                },
            },
            Poll = new PollDefinition
            {
                Url = "/api/v1/tasks/{{taskId}}",
                StatusPath = "data.status",
                TaskIdPaths = { "data.task_id", "task_id" },
                SuccessValues = { "succeeded", "success", "completed" },
                FailureValues = { "failed", "error" },
            },
            Result = new ResultDefinition
            {
                Kind = ResultKind.VideoUrl,
                Paths = { "data.video_url", "data.result.url", "output.video_url" },
            },
            SupportsPrompt = true,
            PromptNote = "该接口声明支持提示词，内容会通过 {{prompt}} 发送。",
        };
    }

    /// <summary>同步接口示例：提交即出成片 URL，没有轮询阶段。</summary>
    public static ProviderDefinition CreateSyncTemplate()
    {
        // Uses the same upload setup as the blank template, but the upload response paths are
        // listed in the opposite order. Poll is null, which is how this definition declares that
        // it has no polling stage. The result paths include the bare "result" and "output" as well
        // as nested ones.
        return new ProviderDefinition
        {
            Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
            DisplayName = "同步接口模型",
            Description = "提交一次请求就拿到成片地址的接口（无轮询）。",
            Auth = new AuthDefinition { Kind = "bearer" },
            Assets = new AssetDefinition
            {
                Image = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.MultipartUpload,
                    Url = "https://your-host/api/upload",
                    FileField = "file",
                    Response = new UploadResponseDefinition
                    {
                        Paths = { "url", "data.url" },
                    },
                },
                Video = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.MultipartUpload,
                    Url = "https://your-host/api/upload",
                    FileField = "file",
                    Response = new UploadResponseDefinition
                    {
                        Paths = { "url", "data.url" },
                    },
                },
            },
            Submit = new SubmitDefinition
            {
                BaseUrl = "https://your-host",
                Url = "https://your-host/api/v1/replace",
                Method = "POST",
                Body = new Dictionary<string, object?>
                {
                    ["model_image"] = "{{imageUrl}}",
                    ["reference_video"] = "{{videoUrl}}",
                    ["prompt"] = "{{prompt}}",
                },
            },
            Poll = null,
            Result = new ResultDefinition
            {
                Kind = ResultKind.VideoUrl,
                Paths = { "video_url", "data.video_url", "result", "output" },
            },
            SupportsPrompt = true,
            PromptNote = "该接口声明支持提示词，内容会通过 {{prompt}} 发送。",
        };
    }

    /// <summary>凭证直传示例：先取上传策略再 OSS 表单上传，最后用 oss:// 地址提交任务。</summary>
    public static ProviderDefinition CreatePolicyUploadTemplate()
    {
        // Both assets are built by PolicyAsset with the same policy path and model. The body nests
        // an "input" dictionary; RenderValue recurses into Dictionary<string, object?>, so the
        // placeholders inside it are replaced too. The submit request also sends an X-Async
        // header, and the result reads a duration path alongside the video URL. SupportsPrompt is
        // false and the body has no {{prompt}}.
        return new ProviderDefinition
        {
            Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
            DisplayName = "凭证直传型接口",
            Description = "先调凭证接口拿到上传凭据，再直传对象存储，最后提交任务。",
            Auth = new AuthDefinition { Kind = "bearer" },
            Assets = new AssetDefinition
            {
                Image = PolicyAsset("/api/v1/uploads", "your-model-name"),
                Video = PolicyAsset("/api/v1/uploads", "your-model-name"),
            },
            Submit = new SubmitDefinition
            {
                BaseUrl = "https://your-host",
                Url = "https://your-host/api/v1/services/aigc/image2video/video-synthesis",
                Method = "POST",
                Headers = new Dictionary<string, string> { ["X-Async"] = "enable" },
                Body = new Dictionary<string, object?>
                {
                    ["model"] = "your-model-name",
                    ["input"] = new Dictionary<string, object?>
                    {
                        ["image_url"] = "{{imageUrl}}",
                        ["video_url"] = "{{videoUrl}}",
                    },
                },
            },
            Poll = new PollDefinition
            {
                Url = "/api/v1/tasks/{{taskId}}",
                StatusPath = "output.task_status",
                TaskIdPaths = { "output.task_id" },
                SuccessValues = { "succeeded" },
                FailureValues = { "failed", "canceled" },
            },
            Result = new ResultDefinition
            {
                Kind = ResultKind.VideoUrl,
                Paths = { "output.results.video_url" },
                DurationPaths = { "usage.video_duration" },
            },
            SupportsPrompt = false,
            PromptNote = "该接口声明为不接收提示词，输入内容只作为本地备注保存。",
        };
    }

    /// <summary>
    /// Describes a two-step upload. PolicyQuery supplies action and model parameters for the
    /// request at PolicyPath, and PolicyFields maps each named credential to a path in that
    /// response. ResultUrlTemplate turns the final object key into a URL through the {{key}}
    /// placeholder. ResolveHeaders holds one header whose value is "enable".
    /// </summary>
    private static AssetDefinitionItem PolicyAsset(string policyPath, string model) => new()
    {
        Provision = AssetProvisionKind.PolicyUpload,
        PolicyPath = policyPath,
        PolicyQuery = new Dictionary<string, string>
        {
            ["action"] = "getPolicy",
            ["model"] = model,
        },
        FileField = "file",
        ResultUrlTemplate = "oss://{{key}}",
        PolicyFields = new Dictionary<string, string>
        {
            ["policy"] = "data.policy",
            ["signature"] = "data.signature",
            ["accessKeyId"] = "data.oss_access_key_id",
            ["uploadDir"] = "data.upload_dir",
            ["uploadHost"] = "data.upload_host",
            ["objectAcl"] = "data.x_oss_object_acl",
            ["forbidOverwrite"] = "data.x_oss_forbid_overwrite",
        },
        ResolveHeaders = new Dictionary<string, string> { ["X-DashScope-OssResourceResolve"] = "enable" },
    };

    /// <summary>模板中可用的占位符说明，UI 表格与校验使用同一份来源。</summary>
    public static IReadOnlyList<(string Name, string Description)> KnownPlaceholders { get; } =
    [
        ("apiKey", "该接入配置里填写的 API Key"),
        ("imageUrl", "模特图的远端地址（上传完成后填入）"),
        ("image", "同 imageUrl"),
        ("imageId", "模特图的远端文件 ID（若上传响应里有）"),
        ("imageUrls", "全部模特图的远端地址，一个 JSON 数组（多款合集模式用；单图时就是只有一个元素的数组）"),
        ("imageCount", "本次送去的模特图张数"),
        ("imagePaths", "模特图的本地绝对路径列表"),
        ("imageUrl1", "第 1 张模特图的远端地址（按位置取值时用，imageUrl2、imageUrl3… 依此类推）"),
        ("appearanceUrl", "可选的**模特形象图**远端地址（只定长相/发型，不提供服装）；没传就是空串。它排在 {{imageUrls}} 的第一位）"),
        ("appearanceImageUrl", "同 appearanceUrl"),
        ("videoUrl", "参考视频的远端地址（上传完成后填入）"),
        ("video", "同 videoUrl"),
        ("videoId", "参考视频的远端文件 ID（若上传响应里有）"),
        ("videoUrls", "全部参考视频的远端地址，一个 JSON 数组（素材超长被**切成多段**时用；单段时就是只有一个元素的数组）"),
        ("videoCount", "本次送去的参考视频段数"),
        ("videoUrl1", "第 1 段参考视频的远端地址（按位置取值时用，videoUrl2、videoUrl3… 依此类推）"),
        ("video1", "同 videoUrl1"),
        ("prompt", "用户填写的提示词（仅当声明「支持提示词」时非空）"),
        ("mode", "当前服务模式字面量，即 wan-std / wan-pro，可在请求体里做映射"),
        ("watermark", "true / false"),
        ("checkImage", "true / false"),
        ("taskId", "轮询阶段的远端任务 ID"),
        ("fileId", "结果换取阶段的文件 ID"),
        ("key", "凭证上传阶段最终拼出的对象键"),
        ("timestamp", "当前 Unix 秒"),
        ("timestampMs", "当前 Unix 毫秒"),
        ("fileName", "上传时的本地文件名"),
        ("fileSize", "上传时的文件字节数"),
        ("imagePath", "模特图的本地绝对路径"),
        ("videoPath", "参考视频的本地绝对路径"),
    ];

    /// <summary>
    /// Pairs each offered provisioning mode with a label. The templates above use only
    /// MultipartUpload and PolicyUpload.
    /// </summary>
    public static IReadOnlyList<(AssetProvisionKind Kind, string Label)> AssetProvisionChoices { get; } =
    [
        (AssetProvisionKind.Manual, "不处理（直接用本地路径 / 由上层提供 URL）"),
        (AssetProvisionKind.MultipartUpload, "multipart 上传，从响应里取 URL"),
        (AssetProvisionKind.PolicyUpload, "先取凭证再直传对象存储"),
        (AssetProvisionKind.BodyUpload, "直接把文件作为请求体上传"),
    ];

    /// <summary>
    /// Four result kinds with their labels; all three templates use VideoUrl.
    /// </summary>
    public static IReadOnlyList<(ResultKind Kind, string Label)> ResultKindChoices { get; } =
    [
        (ResultKind.VideoUrl, "响应里有成片 URL"),
        (ResultKind.FileId, "响应里只有文件 ID，需再换一次下载地址"),
        (ResultKind.Base64, "响应里是 base64 编码的视频内容"),
        (ResultKind.Response, "整个响应体就是视频二进制"),
    ];

    /// <summary>
    /// Auth kinds are plain strings rather than enum values, and these keys are the strings stored
    /// in AuthDefinition.Kind. Every template uses "bearer".
    /// </summary>
    public static IReadOnlyList<(string Kind, string Label)> AuthKindChoices { get; } =
    [
        ("bearer", "Bearer（Authorization: Bearer <Key>）"),
        ("header", "自定义请求头（如 X-Api-Key）"),
        ("query", "查询参数（如 ?api_key=<Key>）"),
        ("basic", "Basic 认证（用户名 + Key 作为密码）"),
        ("none", "不需要鉴权"),
    ];
}
