/*
 * Builds the built-in provider presets as new ProviderDefinition objects, each describing how a
 * video job travels. Assets are uploaded to an image host to get public URLs, and a templated JSON
 * body is posted. The task id is read from the response, status is polled on an interval, and the
 * video URL or download route is read from the finished task. Create808Relay and CreateZhimengWan
 * build complete definitions from scratch. CreateZhimengWanFlat calls CreateZhimengWan and then
 * overwrites its identity, models, resolution map and body. CreateDefaults decides which presets
 * are seeded, and it includes only the relay one.
 */
using AIVideoStudio.Core.Providers.Generic;

namespace AIVideoStudio.Core.Providers.Presets;

/// <summary>
/// Static factory holder; every Create method allocates a new object graph, so callers can mutate a
/// returned definition without affecting definitions built later.
/// </summary>
public static class DefaultProviderConfiguration
{
    /// <summary>
    /// Upload endpoint shared by the image and video items of both full presets, so changing it
    /// moves every upload route at once.
    /// </summary>
    private const string ImghostUploadUrl = "https://imghost.example:18444/upload";
    /// <summary>
    /// Put under the X-Upload-Token field of the relay preset's image and video upload items, in
    /// the same {{name}} form as the body templates; the nested-metadata preset leaves its upload
    /// Fields empty and does not use it.
    /// </summary>
    private const string ImghostUploadTokenPlaceholder = "{{assetUploadToken}}";

    /// <summary>
    /// Assigned to ApiKey by Create808Relay; being a const, its value is compiled into every place
    /// that reads it.
    /// </summary>
    public const string DefaultApiKey = "";
    /// <summary>
    /// Assigned to ApiKey by CreateZhimengWan, and through it by CreateZhimengWanFlat, which does
    /// not reassign ApiKey.
    /// </summary>
    public const string ZhimengApiKey = "";

    /// <summary>
    /// Builds the relay preset: assets go through BodyUpload to the image host with
    /// RequiresPublicUrl set, the body is flat with plural {{imageUrls}} / {{videoUrls}} templates,
    /// and status and result are read from top-level keys with data.* fallbacks.
    /// </summary>
    public static ProviderDefinition Create808Relay()
    {
        // Polling reads status from status, progress from progress, and the task id from id,
        // task_id or data.id in that order. At IntervalSeconds 20 and MaxWaitSeconds 3600, that
        // allows 3600 / 20 = 180 waits. Both spellings canceled and cancelled count as failure.
        // ModeResolutions sends 720p for both wan-std and wan-pro. The output range is 2–15
        // seconds with a default of 5. It is kept apart from InputLimits, which bound the
        // reference video at 1–15 seconds and 200 MB and images at 10 MB.
        return new ProviderDefinition
        {
            Id = "808relay",
            DisplayName = "808relay 视频",
            Description = "va.808relay.com · POST /v1/videos",
            Enabled = true,
            ApiKey = DefaultApiKey,
            Notes = "「参考引导」型接口：video_urls 引导生成，不逐帧保留参考视频的场景与动作。\n" +
                    "字段名按中转站控制台的请求模板：model / prompt / duration / resolution / aspect_ratio / image_urls / video_urls。\n" +
                    "服务模式映射：标准模式 → 480p，专业模式 → 720p，生成时长 5 秒。\n" +
                    "本站不静默降级：不支持的档位或时长会直接报错。\n" +
                    "素材先上传到本机图床换成公网 URL 再提交（该网关后端读不到内联 Data URL）；图床没开时会直接报错，不再退回内联（RequiresPublicUrl）。",
            Models = new List<ModelDefinition>
            {
                new()
                {
                    // SelectedModel below names this Id, so it must stay in the list; the
                    // per-model Notes are the only place this definition records each model's
                    // resolution and reference-length rules.
                    Id = "wan-3.0",
                    Display = "wan-3.0（默认 · 720p）",
                    Notes = "默认 720p；要 1080p 请选 wan-3.0-1080p；本模型不支持 480p。\n" +
                            "参考视频 1-15 秒、≤100MB；参考音频必须同时带参考图或参考视频",
                },
                new()
                {
                    Id = "wan-3.0-1080p",
                    Display = "wan-3.0-1080p",
                    Notes = "1080p 专用入口（模型名已带档位）。\n" +
                            "⚠ 报 get_channel_failed 说明令牌分组不支持，换回 wan-3.0。参考视频 1-15 秒、≤100MB",
                },
                new()
                {
                    Id = "high-seedance-2.0-mini-480p",
                    Display = "high-seedance-2.0-mini-480p",
                    Notes = "本网关上的 Seedance mini 档，模型名里已带 480p。\n" +
                            "文档限制：仅 5 或 10 秒；参考视频 2-15 秒、≤50MB",
                },
                new()
                {
                    Id = "high-seedance-2.0-mini-720p",
                    Display = "high-seedance-2.0-mini-720p",
                    Notes = "Seedance mini 的 720p 入口。\n" +
                            "文档限制：仅 5 或 10 秒；参考视频 2-15 秒、≤50MB",
                },
                new()
                {
                    Id = "high-seedance-2.0",
                    Display = "high-seedance-2.0",
                    Notes = "档位由模型名后缀决定（-480p/-720p/-4k/-hd）。\n" +
                            "文档限制：生成 4-15 秒；参考视频 2-15 秒、≤50MB",
                },
                new()
                {
                    Id = "high-seedance-2.0-fast-480p",
                    Display = "high-seedance-2.0-fast-480p",
                    Notes = "Seedance fast 的 480p 入口。\n" +
                            "文档限制：仅 5 或 10 秒；参考视频 2-15 秒、≤50MB",
                },
                new()
                {
                    Id = "kling-video-v3",
                    Display = "kling-video-v3",
                    Notes = "可灵。⚠ 该网关把它标为 openai-video 端点类型，未必走 /v1/videos 这套接口。\n" +
                            "选它之前先确认文档；本站文档里没有可灵。",
                },
                new()
                {
                    Id = "kling-video-v3-omni",
                    Display = "kling-video-v3-omni",
                    Notes = "可灵 Omni。⚠ 同 kling-video-v3，端点类型可能是 openai-video 而非 /v1/videos。",
                },
                new()
                {
                    Id = "sd2-5-720p",
                    Display = "sd2-5-720p（Seedance 2.5）",
                    Notes = "Seedance 2.5 的 720p 入口，模型名里已带档位。\n" +
                            "⚠ 它同时声明了 openai 与 openai-video 两种端点类型；本站按 /v1/videos 提交，请求体形状与 wan 相同（尚未实测，若报错请把服务端原文发我）。\n" +
                            "档位固定 720p（换档要换模型名）；能否使用仍取决于令牌分组。",
                },
                new()
                {
                    Id = "sd2-5-1080p",
                    Display = "sd2-5-1080p（Seedance 2.5 · 1080P）",
                    Notes = "Seedance 2.5 的 1080P 入口，参考重拍专用；模型名里已带档位。\n" +
                            "云端会把它路由到支持 1080P + 视频参考的线路（808 官转稳定 1080p 等）。",
                },
                new()
                {
                    Id = "magi-2",
                    Display = "MAGI-2（1080P · 视频生成）",
                    Notes = "MAGI-2 1080P 视频生成入口；支持参考图片/视频/音频。\n" +
                            "按参考视频时长生成：4–12 秒走 JW 线路，13–15 秒走 MF 线路；按秒计费。",
                },
            },
            SelectedModel = "wan-3.0",
            Auth = new AuthDefinition { Kind = "bearer", Placeholder = "apiKey" },
            Assets = new AssetDefinition
            {
                MaxImages = 10,
                MaxVideos = 5,
                Image = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.BodyUpload,
                    Url = ImghostUploadUrl,
                    Method = "POST",
                    FileField = "image/jpeg",
                    RequiresPublicUrl = true,
                    Response = new UploadResponseDefinition { Paths = new() { "url" } },
                    Fields = new Dictionary<string, string> { ["X-Upload-Token"] = ImghostUploadTokenPlaceholder },
                    PolicyQuery = new(),
                    PolicyFields = new(),
                    ResolveHeaders = new(),
                },
                Video = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.BodyUpload,
                    Url = ImghostUploadUrl,
                    Method = "POST",
                    FileField = "video/mp4",
                    RequiresPublicUrl = true,
                    Response = new UploadResponseDefinition { Paths = new() { "url" } },
                    Fields = new Dictionary<string, string> { ["X-Upload-Token"] = ImghostUploadTokenPlaceholder },
                    PolicyQuery = new(),
                    PolicyFields = new(),
                    ResolveHeaders = new(),
                },
            },
            Submit = new SubmitDefinition
            {
                BaseUrl = "https://va.808relay.com",
                Url = "https://va.808relay.com/v1/videos",
                Method = "POST",
                ModeResolutions = new()
                {
                    ["wan-std"] = "720p",
                    ["wan-pro"] = "720p",
                },
                Body = new Dictionary<string, object?>
                {
                    ["model"] = "{{model}}",
                    ["prompt"] = "{{prompt}}",
                    ["duration"] = "{{videoSeconds}}",
                    ["resolution"] = "{{resolution}}",
                    ["aspect_ratio"] = "{{aspectRatio}}",
                    ["image_urls"] = "{{imageUrls}}",
                    ["video_urls"] = "{{videoUrls}}",
                },
                Form = new(),
                Headers = new(),
                Query = new(),
            },
            Poll = new PollDefinition
            {
                Url = "/v1/videos/{{taskId}}",
                Method = "GET",
                StatusPath = "status",
                ProgressPath = "progress",
                Headers = new(),
                TaskIdPaths = new() { "id", "task_id", "data.id" },
                SuccessValues = new() { "completed", "succeeded", "success", "done" },
                FailureValues = new() { "failed", "error", "canceled", "cancelled" },
                PendingValues = new() { "queued", "in_progress", "pending", "running", "processing" },
                IntervalSeconds = 20,
                MaxWaitSeconds = 3600,
                UseApiKey = true,
            },
            Result = new ResultDefinition
            {
                Kind = ResultKind.VideoUrl,
                Paths = new() { "url", "video_url", "data.url" },
                DurationPaths = new() { "duration", "data.duration" },
                FileIdPath = new(),
                ExchangeHeaders = new(),
                ExchangeResultPaths = new(),
                Download = new DownloadDefinition
                {
                    Url = "/v1/videos/{{taskId}}/content",
                    Method = "GET",
                    Headers = new(),
                    UseApiKey = true,
                    SameOriginRedirectOnly = true,
                },
            },
            SupportsPrompt = true,
            PromptPlaceholder = "prompt",
            PromptNote = "该接口需要 prompt 描述画面。写法可以带 @Image1 / @Video1 引用对应素材。",
            AspectRatioMode = AspectRatioMode.InheritFromReference,
            DefaultAspectRatio = "16:9",
            AllowedAspectRatios = new() { "16:9", "9:16", "4:3", "3:4", "1:1", "21:9" },
            DurationMode = DurationMode.InheritFromReference,
            DefaultVideoSeconds = 5,
            MinVideoSeconds = 2,
            MaxVideoSeconds = 15,
            Behavior = new BehaviorDefinition
            {
                ApplyResolveHeaders = true,
                PollImmediately = true,
                LogPaths = new(),
                ErrorCodePaths = new() { "code", "error.code" },
                ErrorMessagePaths = new() { "message", "error.message" },
            },
            InputLimits = new InputLimits
            {
                VideoMinSeconds = 1,
                VideoMaxSeconds = 15,
                VideoMaxSizeMb = 200,
                ImageMaxSizeMb = 10,
                VideoExtensions = new() { ".mp4", ".mov" },
                ImageExtensions = new() { ".jpg", ".jpeg", ".png", ".webp" },
                AssumesInlineMedia = false,
            },
        };
    }

    /// <summary>
    /// Builds the nested-metadata preset. It uses the same upload host and RequiresPublicUrl, but
    /// sets no upload token field and no MaxImages or MaxVideos. The body wraps the reference URLs
    /// in metadata.input.media, while resolution, ratio and duration sit in metadata.parameters.
    /// </summary>
    public static ProviderDefinition CreateZhimengWan()
    {
        // Resolution strings are uppercase here (720P for both modes); the flat variant replaces
        // them with lowercase. Polling runs every 15 seconds within 3600, so 3600 / 15 = 240
        // waits. The value unknown counts as pending, and only completed counts as success. Result
        // Paths try metadata.url first, then the relay preset's top-level fallbacks. Reference
        // video input may run up to 30 seconds, while the output stays within 2–15.
        return new ProviderDefinition
        {
            Id = "zhimeng",
            DisplayName = "知梦视频 · Wan 3.0",
            Description = "180.178.51.134:19538 · POST /v1/videos",
            Enabled = true,
            ApiKey = ZhimengApiKey,
            Notes = "Wan 3.0 协议：素材以公网 URL 放进 metadata.input.media[]，平台转交上游读取，\n" +
                    "只校验 URL 形式与数量，不下载、不重传素材（所以内联 Base64 会被拒）。\n" +
                    "分辨率用大写档位（480P / 720P / 1080P），画面比例字段是 ratio。\n" +
                    "成片由平台转存后给出地址，转存有 1 小时保留期，完成后要尽快保存。\n" +
                    "⚠ 参考图/视频/音频的多素材组合上游兼容性尚未逐项验证，首次接入建议用常见格式的小文件试。",
            Models = new List<ModelDefinition>
            {
                new()
                {
                    // The only model, and SelectedModel names it; its own AspectRatios list is
                    // empty, while AllowedAspectRatios on the definition lists five ratios,
                    // without the relay preset's 21:9.
                    Id = "wan3.0-video",
                    Display = "wan3.0-video",
                    Notes = "本平台对外模型名就是 wan3.0-video。\n" +
                            "参数写进 metadata：prompt / media[] 在 metadata.input，resolution / ratio / duration 在 metadata.parameters。\n" +
                            "顶层 prompt 与 duration 必须同时存在，否则通用校验会先报 prompt is required。\n" +
                            "⚠ 能否使用取决于你的令牌分组是否开通了这个模型（报 403 就换分组或找平台开通）。",
                    AspectRatios = new(),
                },
            },
            SelectedModel = "wan3.0-video",
            Auth = new AuthDefinition { Kind = "bearer", Placeholder = "apiKey" },
            Assets = new AssetDefinition
            {
                Image = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.BodyUpload,
                    Url = ImghostUploadUrl,
                    Method = "POST",
                    FileField = "image/jpeg",
                    RequiresPublicUrl = true,
                    Response = new UploadResponseDefinition { Paths = new() { "url" } },
                    Fields = new(),
                    PolicyQuery = new(),
                    PolicyFields = new(),
                    ResolveHeaders = new(),
                },
                Video = new AssetDefinitionItem
                {
                    Provision = AssetProvisionKind.BodyUpload,
                    Url = ImghostUploadUrl,
                    Method = "POST",
                    FileField = "video/mp4",
                    RequiresPublicUrl = true,
                    Response = new UploadResponseDefinition { Paths = new() { "url" } },
                    Fields = new(),
                    PolicyQuery = new(),
                    PolicyFields = new(),
                    ResolveHeaders = new(),
                },
            },
            Submit = new SubmitDefinition
            {
                BaseUrl = "http://180.178.51.134:19538",
                Url = "http://180.178.51.134:19538/v1/videos",
                Method = "POST",
                ModeResolutions = new()
                {
                    ["wan-std"] = "720P",
                    ["wan-pro"] = "720P",
                },
                Body = new Dictionary<string, object?>
                {
                    ["model"] = "{{model}}",
                    ["prompt"] = "{{prompt}}",
                    ["duration"] = "{{videoSeconds}}",
                    ["metadata"] = new Dictionary<string, object?>
                    {
                        ["input"] = new Dictionary<string, object?>
                        {
                            ["prompt"] = "{{prompt}}",
                            ["media"] = new List<object?>
                            {
                                new Dictionary<string, object?>
                                {
                                    // media holds one reference_image and one reference_video
                                    // entry, each filled from a singular template, unlike the
                                    // relay body's plural ones. prompt and duration appear both at
                                    // top level and inside metadata, from the same templates; the
                                    // model Notes say dropping the top-level pair gives a
                                    // prompt-is-required error. audio, prompt_extend and watermark
                                    // are fixed literals, not templates.
                                    ["type"] = "reference_image",
                                    ["url"] = "{{imageUrl}}",
                                },
                                new Dictionary<string, object?>
                                {
                                    ["type"] = "reference_video",
                                    ["url"] = "{{videoUrl}}",
                                },
                            },
                        },
                        ["parameters"] = new Dictionary<string, object?>
                        {
                            ["resolution"] = "{{resolution}}",
                            ["ratio"] = "{{aspectRatio}}",
                            ["duration"] = "{{videoSeconds}}",
                            ["audio"] = false,
                            ["prompt_extend"] = true,
                            ["watermark"] = false,
                        },
                    },
                },
                Form = new(),
                Headers = new(),
                Query = new(),
            },
            Poll = new PollDefinition
            {
                Url = "/v1/videos/{{taskId}}",
                Method = "GET",
                StatusPath = "status",
                Headers = new(),
                TaskIdPaths = new() { "id", "task_id" },
                SuccessValues = new() { "completed" },
                FailureValues = new() { "failed", "canceled" },
                PendingValues = new() { "queued", "in_progress", "unknown" },
                IntervalSeconds = 15,
                MaxWaitSeconds = 3600,
                UseApiKey = true,
            },
            Result = new ResultDefinition
            {
                Kind = ResultKind.VideoUrl,
                Paths = new() { "metadata.url", "url", "video_url", "data.url" },
                DurationPaths = new() { "metadata.duration", "duration" },
                FileIdPath = new(),
                ExchangeHeaders = new(),
                ExchangeResultPaths = new(),
                Download = new DownloadDefinition
                {
                    Url = "/v1/videos/{{taskId}}/content",
                    Method = "GET",
                    Headers = new(),
                    UseApiKey = true,
                    SameOriginRedirectOnly = true,
                },
            },
            SupportsPrompt = true,
            PromptPlaceholder = "prompt",
            PromptNote = "该接口需要 prompt 描述画面；素材以公网 URL 通过 metadata.input.media 传入。",
            AspectRatioMode = AspectRatioMode.InheritFromReference,
            DefaultAspectRatio = "16:9",
            AllowedAspectRatios = new() { "16:9", "9:16", "4:3", "3:4", "1:1" },
            DurationMode = DurationMode.InheritFromReference,
            DefaultVideoSeconds = 5,
            MinVideoSeconds = 2,
            MaxVideoSeconds = 15,
            Behavior = new BehaviorDefinition
            {
                ApplyResolveHeaders = true,
                PollImmediately = true,
                LogPaths = new(),
                ErrorCodePaths = new() { "code", "error.code" },
                ErrorMessagePaths = new() { "message", "error.message" },
            },
            InputLimits = new InputLimits
            {
                VideoMinSeconds = 1,
                VideoMaxSeconds = 30,
                VideoMaxSizeMb = 200,
                ImageMaxSizeMb = 10,
                VideoExtensions = new() { ".mp4", ".mov" },
                ImageExtensions = new() { ".jpg", ".jpeg", ".png", ".webp" },
                AssumesInlineMedia = false,
            },
        };
    }

    /// <summary>
    /// Variant for comparing body shapes. It starts from a full CreateZhimengWan result and
    /// overwrites only identity, notes, models, SelectedModel, the mode-to-resolution map, the body
    /// and PromptNote. Auth, uploads, polling, result paths and limits therefore stay those of the
    /// nested preset.
    /// </summary>
    public static ProviderDefinition CreateZhimengWanFlat()
    {
        // Mutating p stays local to this call because CreateZhimengWan allocates a new definition,
        // including a new Submit, each time.
        var p = CreateZhimengWan();
        // A distinct Id keeps this definition apart from the nested preset it copies, since the
        // two otherwise share everything not reassigned below.
        p.Id = "zhimeng-flat";
        p.DisplayName = "知梦视频 · 扁平形状（实验）";
        p.Description = "180.178.51.134:19538 · POST /v1/videos（image_urls / video_urls）";
        p.Notes =
            "实验接入：请求体按用户给的模板改成扁平形状，用来和「知梦视频 · Wan 3.0」\n" +
            "（嵌套 metadata 形状）做 A/B。两者只有请求体不同，其余完全一致。\n" +
            "模板只给了请求、没给响应，所以轮询与成片地址仍沿用知梦文档那套（metadata.url）。\n" +
            "素材走本机图床换成公网 URL，不接受 base64 内联（上传失败会直接报错）。\n" +
            "⚠ 这版没法表达 audio / prompt_extend / watermark（模板里没有这些字段）。\n" +
            "跑不通就把提交响应原文发我 —— 形状和模型名还没定论，别急着删。";
        // Replaces the model list rather than appending to it. The first entry keeps the nested
        // preset's model name, so only the body shape changes. The second uses the relay-family
        // name. Its Notes price of 150 per second gives 5 × 150 = 750 for a five-second clip.
        p.Models = new()
        {
            new()
            {
                Id = "wan3.0-video",
                Display = "wan3.0-video",
                Notes = "知梦 /v1/models 里确实列出的模型名。\n" +
                        "用扁平形状 + 这个模型名，等于只换形状、不换模型名 —— 跑不通就说明形状不对，跑通了说明原嵌套形状本来就多余。",
                AspectRatios = new(),
            },
            new()
            {
                Id = "wan-3.0",
                Display = "wan-3.0（模板里的模型名）",
                Notes = "用户给的模板里写的模型名。\n" +
                        "⚠ 知梦自己的 /v1/models 只返回 wan3.0-video 与 minimax-h3，没有 wan-3.0；\n" +
                        "   而 wan-3.0 是 808relay 那一族的模型名。所以这个组合有可能被 model_not_found 拒。\n" +
                        "按 150 分/秒 计价（zhimeng/* 兜底价），成功一次 5 秒 = 750 分。",
                AspectRatios = new(),
            },
        };
        // Reassigned because Models was replaced; it has to name an Id in the new list, here the
        // first entry.
        p.SelectedModel = "wan3.0-video";
        // Switches both modes from the nested preset's uppercase 720P to lowercase 720p for the
        // flat body's resolution key.
        p.Submit.ModeResolutions = new() { ["wan-std"] = "720p", ["wan-pro"] = "720p" };
        // In the flat shape, resolution and aspect_ratio move to the top level. image_urls and
        // video_urls become one-element lists holding the singular templates, whereas the relay
        // body puts plural template strings directly under those keys. Nothing here carries audio,
        // prompt_extend or watermark, so the nested preset's fixed values for them are not sent.
        p.Submit.Body = new Dictionary<string, object?>
        {
            ["model"] = "{{model}}",
            ["prompt"] = "{{prompt}}",
            ["duration"] = "{{videoSeconds}}",
            ["resolution"] = "{{resolution}}",
            ["aspect_ratio"] = "{{aspectRatio}}",
            ["image_urls"] = new List<object?> { "{{imageUrl}}" },
            ["video_urls"] = new List<object?> { "{{videoUrl}}" },
        };
        // Rewritten because the inherited PromptNote points to metadata.input.media, which this
        // body no longer has.
        p.PromptNote = "该接口需要 prompt 描述画面；素材以公网 URL 放在顶层的 image_urls / video_urls 里。";
        return p;
    }

    /// <summary>
    /// Returns the seed list of presets; only Create808Relay is included, so CreateZhimengWan and
    /// CreateZhimengWanFlat are not part of it.
    /// </summary>
    public static List<ProviderDefinition> CreateDefaults()
    {
        // A new list and a new definition on each call, so changing the returned objects does not
        // affect later calls.
        return new List<ProviderDefinition>
        {
            Create808Relay(),
        };
    }
}
