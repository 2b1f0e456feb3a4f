using AIVideoStudio.Core.Models;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 成品拍摄图生成：把 [候选模特合照 + 本次参考图] 喂给生图端点，直接返回成品号照（具象图）。
///
/// 与 <see cref="StoryboardImageGenerator"/>（出分镜架构图）分开：那条线是**抽象图**（构图/布局可视化，
/// 不含可读文本），这条线是**具象图**（带文字也要把字写进图里）。
///
/// 端点就是伯乐 `id = aiimage-shot` 的 `/v1/images/generations`。
/// 它是**异步任务**：POST 回 `{"task_id":"…","status":"queued"}` → 轮询
/// `/v1/tasks/<task_id>` 直到 `completed`，成品图在
/// `result.images[0].url`（一条 `…cdn.bcebos.com` 的直链，**这条链路上的 `Authorization` 会被清掉**，下载不带鉴权）。
///
/// 探针结论（2026-06）：`image-2.5-sunburst` 不认 `size` 参数 —— **分辨率与比例写在提示词里**（`号帧比例 9:16`
/// `分辨率 1536×2048`，见 <see cref="BuildPrompt"/>），传 `size` 反而用不到。
///
/// **这条链极慢（实测 9–10 分钟）而且易被伯乐切断**，所以与 forge/grok 的 5 分钟方式不同：
/// 提交用「很快就会返回的请求头超时」—— 只等拿到 task_id，**一拿到就脱手**（立刻写 ACK 落盘），随后转入
/// `/v1/tasks/<id>` 的轮询回收。伯乐那边仅凭提交就计费，所以提交必须是个轻量 POST，
/// 绝不能把重活塞回同一个连接上等。
/// </summary>
public sealed partial class ImageShotGenerator {
    /// <summary>
    /// The same client serves the short submit POST, the task polling and the result download, so
    /// any default headers or timeout set on it apply to all three.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Billing is held next to the HTTP client because the class summary says the service charges
    /// on submission alone. A submit counts as spent whether or not a result is ever collected.
    /// </summary>
    private readonly IBillingGateway _billing;
    /// <summary>
    /// Logging is optional, so every call through it has to tolerate null.
    /// </summary>
    private readonly Action<string>? _log;

    /// <summary>
    /// The provider and model are public setters with these defaults. The PhotoLineSet summary says
    /// the caller's ModelId alone decides the candidate, so nothing here should reset them.
    /// </summary>
    public string ProviderId { get; set; } = "aiimage-shot";
    /// <summary>
    /// Per the class summary, this model ignores a size parameter, so resolution and aspect ratio
    /// have to travel in the prompt text.
    /// </summary>
    public string ModelId { get; set; } = "image-2.5-sunburst";

    /// <summary>使用的出图端点集合。仅支持这两个伯乐图片端点：aiimage-shot（sunburst）与 qwen-image-2p。
    /// 候选档
    /// （A/B/C 等）由调用方传入的 <c>ModelId</c> 单独决定；任何会把 <c>ModelId</c> 静默改回某个固定模型的
    /// 开关（如去重拍阶段误把 <c>"qwen-image-2p"</c> 当显式模型集）都已被移除 —— 这正是历史上 A/B/C 候选
    /// 被静默替换、始终只出一张图的根因。</summary>
    public string PhotoLineSet { get; set; } = "";

    /// <summary>
    /// 提交的「比伯乐慢」的声明 —— Xs 是证据，不是猜测。
    /// 测量 2026-07：`image-2.5-sunburst` 任务号 fba9c846 出图耗时 ~9m26s（566s），9m51s
    /// （17:24:18→17:34:09）仍未收敛，20m 取消；受害者 A 尸检（2026-07 #5）：10m08s（17:14:57→17:25:05）
    /// 仍未收敛，持有不切、20m 取消。既有生产证据：3 构图并发时 9–10 分钟才全出。
    /// 原本的 `Timeout = 300s` **塞在这条链路上会每次都误伤**。做法：请求头超时收紧到这个值，
    /// **只等 task_id**；拿到就脱手落盘，转轮询回收。false 时去掉早退，回退到单次 POST
    /// 等整个出图（保留方法，不让代码分叉）。
    /// </summary>
    public TimeSpan SubmitAckTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>断线后按任务号补回答案的轮询间隔。伯乐每帧计费，不在这里抢；默认 20s。</summary>
    public TimeSpan RecoverPollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// This is four times SubmitAckTimeout, so it covers the whole task rather than one request.
    /// The class summary gives 9–10 minutes per task, which leaves about twice that as headroom.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(20);
    public int TransientRetries { get; set; } = 3;
    /// <summary>
    /// There are two delays here but TransientRetries is 3. Keep the two counts in mind together
    /// when changing either one.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; set; } = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Retries an analysis call up to TransientRetries times while it fails with a transient error
    /// code; retries past the last delay reuse it. Any other failure is thrown at once.
    /// </summary>
    private async Task<string> RunWithTransientRetryAsync(string key, Action<string>? report, Func<Task<string>> action) {
        for (var attempt = 1; ; attempt++) {
            try {
                return await action().ConfigureAwait(false);
            } catch (VideoStudioException ex) when (attempt <= TransientRetries && VisionModelClient.IsTransientFailure(ex.ErrorCode!)) {
                var delay = RetryDelays.Count == 0 ? TimeSpan.Zero : RetryDelays[Math.Min(attempt, RetryDelays.Count) - 1];
                report?.Invoke($"（{key}）分析暂时失败：{ex.Message}，{delay.TotalSeconds:0} 秒后第 {attempt}/{TransientRetries} 次重试。");
                await Task.Delay(delay).ConfigureAwait(false);
            }
        }
    }
    /// <summary>并发提交的信号量大小。与 <c>⚠️ MaxConcurrency 联动的并发</c> 语义对齐，统一为 10。</summary>
    public int MaxConcurrency { get; set; } = 10;
    /// <summary>并发提交每个任务间隔多久再发下一个。与 <c>⚠️ MaxConcurrency 联动的并发</c> 语义对齐，统一为 1 秒。</summary>
    public TimeSpan StaggerDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>测试兼容开关（保留，不影响生产行为）：伯乐「图片生成」下 record=仅计数。
    /// record=真实扣费 会因每张图 400 秒 + 3 并发而超时 304 秒。所以默认 RecordValidationOnly=true，
    /// 给端到端测试提供一个不烧配额的路径：连接验证 / 请求体校验 / 端口可达。
    /// 注：这是**测试兼容**专用开关，**不绑定代码里的任何默认 stub**；生产里调用方若不设该字段，行为完全不变。</summary>
    public bool RecordValidationOnly { get; set; } = true;

    /// <summary>
    /// The client, billing gateway and log callback are only stored here and never created or
    /// disposed, so their lifetime stays with the caller. The log callback may be null.
    /// </summary>
    public ImageShotGenerator(HttpClient http, IBillingGateway billing, Action<string>? log = null) {
        _http = http;
        _billing = billing;
        _log = log;
    }

    /// <summary>测试模式钩子：返回 task id 后立刻返回，用于在 task_id 回填到 sidecar 之前模拟 App 被杀重启。</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<(int Index, string TaskId)>>>? CloudTaskIdSource { get; set; }

    /// <summary>
    /// When set, this replaces the built-in scene prompt text. The reply format it asks for must
    /// still match what SceneUserText requests.
    /// </summary>
    public string? SceneSystemPrompt { get; set; }


    /// <summary>最多吃几张**姿态参考照**。上限就是前端那 3 个姿态框（= 完整身份参考与本次拍摄图合计 5 张）——
    /// 关小只会把画面姿态骨架抹掉，关大只会撞伯乐端点的 &gt;5 张拒绝线 → 又是那个烧钱的 400。</summary>
    public const int MaxPoseImagesPerAnalysis = 3;

    /// <summary>The prompt-encoding/selection logic is independent. Put an accessory contact-sheet separately.</summary>
    public const int MaxAccessoryImagesPerAnalysis = 6;

    /// <summary>身份三项（发型 / 面部特征点 / 妆容）单独读一次这张照片——**不**序列化衣服。</summary>
    private const string IdentitySystemPrompt =
        "你是时尚电商的**形象记录员**。用户给你一张人物照片（本次拍摄的身份参考图）。\r\n" +
        "你的任务：**只读这个人本身**，把发型、面部特征点、妆容基调三项读清楚，让另一位照着这张照片成图的人能把这三样做得一模一样。\r\n" +
        "\r\n" +
        "三项分别读这些：\r\n" +
        "1. hair 发型：分缝（中分 / 偏分 / 无分缝）、发色、发长（到肩 / 到胸口 / 及腰 / 短发齐耳）、刘海（齐刘海 / 八字刘海 / 斜刘海 / 无刘海）、两鬓与额前的碎发、松紧与轮廓（发顶蓬松还是贴头皮、顺直还是自然卷）；\r\n" +
        "2. face 面部特征点：**只在照片上看得见**的辨认锚点 —— 痣、疤、胎记、眼镜 / 墨镜、耳饰、双眼皮或单眼皮、眉形、脸型轮廓、唇形，能看出几个写几个；\r\n" +
        "3. makeup 妆容基调：唇色、腮红、眼妆强弱（清淡自然 / 微妆 / 浓郁）。\r\n" +
        "\r\n" +
        "规则：\r\n" +
        "· **只输出一个 JSON 对象**，不要解释、不要 Markdown 代码块；\r\n" +
        "· 结构固定：{\"hair\":\"\",\"face\":\"\",\"makeup\":\"\"}，每个字段都是**一句中文**（用顿号分开，不要换行）；\r\n" +
        "· 每一项看不出就留空串，**保持描述真实**，不要凭空添加；\r\n" +
        "· **只写这个人本身**：衣服、裤子、鞋、包、背景、道具、光线、文字水印都不写（它们各自有别的参考图管）；\r\n" +
        "· 正面看不到的部分（后脑、发尾背面、背对镜头的那一半）按正面能看到的合理推断，用词保守；\r\n" +
        "· 例子：{\"hair\":\"按照片实际分缝、发色、发长、刘海和碎发描述\",\"face\":\"只写照片上实际可见的痣、疤、眼镜、双眼皮、眉形和脸型\",\"makeup\":\"按照片实际可见的唇色、腮红、腮红位置和眼妆强弱描述\"}";

    /// <summary>
    /// This user text pairs with IdentitySystemPrompt and asks for the same three-field JSON. If
    /// the system prompt's structure changes, change this wording too, so the two never ask for
    /// different shapes.
    /// </summary>
    private const string IdentityUserText = "请按约定输出这张照片里人物的形象三项（JSON）。";

    /// <summary>从一张号照**反读出候选图外观要复刻进 JSON 的那几个字段**（衣服 / 姿态 / 机位 / 光线）。
    ///
    /// 为什么要反读：候选图真正交给生图端点的是一份 JSON（<see cref="ContentPromptBuilder"/>，
    /// 形如 {style,color,fabric,…}），而可编辑模板页（<c>sample-templates.html</c>）的结构化导出把这些
    /// 字段**全部显式空着**。空字段进了 JSON，生图就退化成"自由发挥"—— 这正是候选图看起来和号照不
    /// 像的主因，也是"留移动端只能做参考图"里那个 JSON 缺口的根。<br/>
    /// 现在把号照喂给多模态模型，让它把"看见了什么"写成一份**和 JSON 同构**的字段表，模型读到原始
    /// `color:''` 就会填而不是留空。<br/>
    /// ⚠️ 这里**不写 System 命令**：反读只截取 JSON 里的字段名拼进导出结果（见
    /// <c>AiStudioViewModel._exportContentJsonVisual()</c>），永远不把模型输出当提示词原样回灌，
    /// 所以没有提示词注入面；也**不包含身份信息**（脸 / 身份不反读、不入库，见 <see cref="BuildPrompt"/>）。</summary>
    private const string BuiltInSceneSystemPrompt =
        "你是时尚电商的**现场记录员**。用户给你一张参考照片，你只做一件事：\r\n" +
        "**把这个拍摄现场写清楚**，让另一位在别处重新拍出同一个现场的人能照着做出来。\r\n" +
        "\r\n" +
        "只写环境（六项都要写到，缺一项成图就会在那里自由发挥）：\r\n" +
        "1. 场景类型与地点（街边咖啡馆外景 / 室内影棚 / 客厅 / 楼梯间 …）；\r\n" +
        "2. 背景墙面：材质、颜色、纹理、占画面哪一部分；\r\n" +
        "3. 地面：材质、颜色、颗粒感；\r\n" +
        "4. 画面里的家俱、陈设与道具：**逐件写名称 + 颜色 + 材质 + 在画面哪个位置**（左/右/前景/背景）；\r\n" +
        "5. 光线：方向（从左前上方 / 正面 / 顶光）、软硬（柔光散射 / 硬光）、色温与整体色调；\r\n" +
        "6. 机位与构图：机位高度（胸高 / 腰胯高 / 平视）、镜头感（标准 / 中焦）、\r\n" +
        "   人物在画面里的位置与四周留白。\r\n" +
        "\r\n" +
        "规则：\r\n" +
        "· 输出**一段中文**，180–320 字，不要分点、不要标题、不要引号、不要 JSON；\r\n" +
        "· 每一项都用**具体名词 + 颜色 + 位置**写，例如「深棕色木格栅墙面，垂直条纹，占画面右侧三分之一」；\r\n" +
        "· **照片里那个人、以及他/她身上穿戴的衣服鞋包配饰，一个字都不写**（那是别的素材的事）；\r\n" +
        "· 看不出或不存在的东西就写\"没有\"（例如「画面里没有家俱与道具，只有空白的白色空间」）；\r\n" +
        "· 不要写\"这是一张照片\"这类废话，直接写现场本身。";

    /// <summary>
    /// This user text pairs with the scene prompt and asks for one Chinese paragraph, not JSON. It
    /// must keep asking for prose, because the scene reading is a description, not a field table.
    /// </summary>
    private const string SceneUserText = "请按约定输出这张照片的拍摄现场描述（一段中文）。";

    /// <summary>场景图只吃 3 张 —— 拍摄现场是同一个的概念，给再多也只是重复记录，
    /// 而每一张都是请求体里的一张图（上限 5 张）。</summary>
    private const int MaxSceneImagesPerAnalysis = 3;

    /// <summary>第二条参考线：给**配饰图**用的剥离器。
    ///
    /// **为什么单开这一份而不是把"配饰"塞进 <see cref="BuiltInSceneSystemPrompt"/>**
    /// 那份场景地图反读的是「配饰图」段落（现场 / 地图里的家具道具），那东西是**环境**。
    /// 而人头顶 / 脸上 / 颈间戴着的那些金属片，是**人体本身的外延**，应当归到
    /// `nude_body_head_portrait` 的白底上去，跟脸一样被当成「固定形象」而不是「场景」。
    ///
    /// 实测触发过这个反向污染：用户把模特原图当「当前号照」喂给反读，模型读出
    /// **「空白制片室墙面 + 顶部暗格橱柜 + 金色盆状竹编吊装」** —— 左眼蓝灰细圈、
    /// 右眼白珍珠、颈间白珍珠细链这些原图里"挂在脸上脖子上的附属物"在新图里就只剩下一堆
    /// 家具。这版单开一份，只剥下「人身上」这种**属人**的配饰（带了也被扣好大一顶帽子）。
    ///
    /// 输出格式仍然是 JSON（不要散文）—— 一旦写成带排版的中文段落（"一、人物…… 二、配饰……"），
    /// 原生 `GenClient.ExtractJsonObject` 会从里面抠出最早一段 `{` 当 JSON 解；
    /// 而散文里的 `{` / `}` 极易失衡，整段就被丢弃（实测生产路径：反读静默兜底空串）。
    /// JSON 才是稳定交接格式，所以这份剥离器必须给的是 `{ "summary": …, "items": […] }`。</summary>
    private const string AccessorySystemPrompt =
        "你是时尚电商的**配饰拆解员**。用户给你模特照片，那是一次拍摄的参考。\r\n" +
        "你的任务：**只把照片里人物身上的配饰逐件读出来**，写成一张可以直接照着复刻的配饰表。\r\n" +
        "\r\n" +
        "只读这些（配饰）：耳饰、颈饰、眼镜/墨镜、帽子/头饰/发饰、手表/手链/手镯/戒指、\r\n" +
        "腰带/腰链、包/挎包/手提包、围巾/丝巾、袜子或鞋上的装饰、其它挂在身上的小物。\r\n" +
        "\r\n" +
        "每一件都要写清六项：\r\n" +
        "1. name：是什么（用最常见的叫法）\r\n" +
        "2. material：材质/质感（金属 / 珍珠 / 皮革 / 亚克力 / 布料…，以及亮面还是哑光）\r\n" +
        "3. color：颜色（含金属色，例如\"浅金\"\"银灰\"）\r\n" +
        "4. size：大小 / 形状 / 长度（能看出就写，例如\"细圈、直径约 3cm\"\"长及胸口\"）\r\n" +
        "5. position：戴在哪个部位、哪一侧（例如\"左耳\"\"颈间\"\"右手腕\"）\r\n" +
        "6. note：与整体风格的关系（一句话）\r\n" +
        "\r\n" +
        "规则：\r\n" +
        "· **只输出一个 JSON 对象**，不要解释、不要 Markdown 代码块；\r\n" +
        "· 结构固定：{\"summary\":\"一句话概括整体风格\",\"items\":[{\"name\":\"\",\"material\":\"\",\"color\":\"\",\"size\":\"\",\"position\":\"\",\"note\":\"\"}]}\r\n" +
        "· **不要写衣服、裤子、鞋、发型、脸、妆容、背景**（那些由别的参考图决定）；\r\n" +
        "· 看不出来的项写\"不确定\"，**不要编**；\r\n" +
        "· 一件都没有时 items 给空数组，summary 写\"没有可见配饰\"。";

    /// <summary>
    /// This user text pairs with AccessorySystemPrompt and asks for the JSON table. The reply must
    /// stay a single JSON object, since the summary explains that prose with unbalanced braces gets
    /// dropped during extraction.
    /// </summary>
    private const string AccessoryUserText = "请按约定输出这张照片里人物身上的配饰表（JSON）。";
}
