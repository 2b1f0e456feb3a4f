/*
 * Supplies the pose plan for an image-pose run: it builds the planning prompt text, parses a
 * model's reply into ImagePose entries, drops near-duplicate poses and tops the list up from a
 * built-in fallback set to the requested count. Resolve is the main path. It calls Parse, which
 * tries JSON first and then numbered or bulleted lines, and merges those results with Fallback
 * using SamePose as the duplicate test. BuildUserText, ReplicatePoses and Resolve all clamp the
 * count to 1..30, so a prompt and its resolved plan agree on length. Summary and ShotLabel format
 * progress text, and Summary tells model poses from fallback ones by the Source field.
 */
using System.Globalization;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Image Poses（图像姿势）第一阶段的动作方案来源：
/// 生成规划提示词、解析模型给出的动作方案、删除明显重复的动作，并用内置兜底补足到所需条数。
/// </summary>
public static class ImagePosePlan
{
    /// <summary>
    /// 云端「生成动作方案」模板的键名，由 <see cref="FindCloudTemplate"/> 从运行时选项集取出。
    /// </summary>
    public const string CloudPromptName = "image_poses_system";

    /// <summary>
    /// 本地分析模型的动作方案提示：<b>先把动作设计清楚，再谈输出格式</b>。
    /// </summary>
    public const string DefaultTemplate = """
        你是商业人像摄影的**动作指导**。用户会给你一组「摄影风格参考图」
        （同一位模特的若干张照片，用来说明这次要拍成什么风格），
        以及一个数字 N。

        你的任务：**只从这些参考图里读出"这些照片是怎么拍、模特怎么摆"的语言**，
        然后给出 **N 条互不相同**的动作方案，供后面逐张生成使用。

        怎么读参考图（只读这些，不要读脸/不要读衣服）：
        · 景别与构图：全身 / 3-4 身 / 半身 / 近景；人在画面里的比例与留白；头顶留白多少；
        · 机位与角度：相机高度（平视 / 略低 / 略高）、正面 / 侧面 / 3-4 侧、镜头透视感；
        · 身体语言：站姿 / 坐姿 / 行走 / 倚靠 / 动态；重心落在哪条腿、肩线、胯部关系；
        · 手臂与手：手放在哪、有没有拿包、有没有整理衣服或头发；
        · 头部与视线：看镜头 / 看侧面 / 低头 / 回头；下巴高度；
        · **表情与情绪**：这组参考图的整体表情气质（冷峻 / 松弛 / 阳光 / 高级感…）、
          嘴角与眼部的松紧、有没有笑意、笑的幅度；**后面每一张都要落在这个基调里**，
          但幅度要一张一张拉开（见下面的第 6 条）；
        · 光影与质感：主光方向与软硬、背景与人物曝光关系（**只描述，不要在方案里改它**）。

        输出要求（必须严格遵守）：
        1. 只输出一个 JSON 对象，不要解释、不要 Markdown 代码块、不要多余文字；
        2. 结构固定为：
           {"poses":[
             {"pose":"…","framing":"…","camera":"…","gaze":"…","expression":"…"},
             …共 N 条…
           ]}
        3. `poses` 数组长度**必须正好是 N**；
        4. **N 条之间必须真的不同**：至少要在「身体朝向 / 站坐走 / 手臂与手 / 头部与视线 /
           机位角度 / 表情强度」这六项里有两项以上不一样。不要用"换个形容词"来假装不同；
        5. 每条都要**具体到能照着摆**（例如"重心在左腿、右腿虚点地、右手插进外套口袋、下巴略收、
           视线看向镜头左侧 30 度"），不要写"自然大方""优雅"这类空话；
        6. **`expression`（表情 / 情绪）要逐张拉开幅度，但基调不跳**：
           基调取自这组参考图的**整体气质**（冷峻 / 松弛 / 阳光 / 高级感…），
           N 条要覆盖这个基调下的**不同强度**：从"平静、完全没有笑意"到"这个基调里最放得开的笑"，
           中间均匀分布（嘴角浅浅一挑、眼里带笑、笑开…）。
           冷峻的基调也有它自己的笑（嘴角一挑的冷笑、眼里带笑但仍冷、露齿而眼神仍冷）——
           不要因为"基调冷"就把 N 条全写成面无表情。
           ⚠ **不要把参考图里某一张的具体表情当成每一张的表情**（例如某一张在 wink 眨眼、
           张嘴大笑）：参考图只提供气质底色，N 条的表情按上面的强度阶梯**重新设计**。
           每条都要写清**眉毛 / 眼睛（睁度、眼角、眼神）/ 嘴角（平直或上扬的幅度、是否露齿）/
           面颊与下巴**，最后给一个情绪词 ——
           例如"眉尾舒展、眼睛半眯、嘴角小幅上扬不露齿、下巴微收：松弛的浅笑"；
        7. **不要在 `expression` 里写脸型 / 五官 / 发型**（那些由别的参考图决定），只写情绪与表情状态；
        8. 不要出现服装、品牌、脸、发型、妆容、背景地点、文字水印的内容 —— 那些由别的参考图决定；
        9. 这些动作要**都能在同一个拍摄场景里完成**（同一套灯光、同一个背景），
           只是姿态与机位在变 —— 让人一眼看出这是同一次拍摄的多张。
        """;

    /// <summary>
    /// 从运行时选项集里取 <c>image_poses_system</c> 模板；取不到时返回 null。
    /// </summary>
    public static string? FindCloudTemplate(AnalysisOptionSet? options)
        => options?.TryGetPrompt(CloudPromptName);

    /// <summary>
    /// 生成本轮「用户提示词」的正文——system 指令由调用方/云端模板另外提供。
    /// </summary>
    public static string BuildUserText(int count)
    {
        // Out-of-range counts are pinned rather than rejected: 0 or a negative count asks for 1
        // pose, and 45 asks for 30.
        var n = Math.Clamp(count, 1, 30);
        return $"这次要拍 {n} 张，请给出 {n} 条互不相同的动作方案。" +
               $"严格按约定输出 JSON（poses 数组长度正好 {n}）。" +
               "每条除了 pose / framing / camera / gaze 之外，还要多给一个 `expression` 字段" +
               "（表情 / 情绪）：**表情的基调必须从参考图里人物的表情气质来**" +
               "（参考图冷峻/酷的保持冷感、参考图温暖微笑的保持暖感），但不同张之间要在" +
               "**同一基调内把幅度拉开**（平静无笑意 → 嘴角浅浅一挑 → 眼里带笑 → 笑开），" +
               "冷峻的基调也有它自己的笑（冷笑 / 眼里带笑但仍冷 / 露齿而眼神仍冷）；" +
               "**参考图里某一张的具体表情（例如 wink 眨眼、张嘴大笑）只作气质参考，" +
               "每一张的表情请按上面的强度阶梯重新设计**；每条写清眉毛 / 眼睛 / " +
               "嘴角 / 面颊与下巴，最后给一个情绪词。";
    }

    /// <summary>
    /// 单组参考图下的动作方案：生成 <paramref name="count"/> 个（最多 30 个）沿用参考图原本姿态的槽位。
    /// </summary>
    public static IReadOnlyList<ImagePose> ReplicatePoses(int count)
    {
        // An empty pose and Replicate = true mark each slot as keeping the reference
        // image's own pose rather than following a planned one.
        var n = Math.Clamp(count, 1, 30);
        // Each slot is a separate record, so a count of 5 yields five identical replicate slots
        // with Source "replicate".
        return Enumerable.Range(0, n)
            .Select(_ => new ImagePose(
                "", "", "", "", "",
                Source: "replicate",
                Replicate: true, ReplicationDescription: ""))
            .ToArray();
    }

    /// <summary>综合分析输出与内置兜底，生成恰好 <paramref name="count"/> 条方案。</summary>
    public static IReadOnlyList<ImagePose> Resolve(string? analysisText, int count)
    {
        // This is the same clamp as BuildUserText, so a prompt that asked for n poses resolves to
        // exactly n.
        var n = Math.Clamp(count, 1, 30);
        var shots = Parse(analysisText);

        // Parsed poses are taken in the order the model gave them. Each one is skipped if SamePose
        // matches any pose already kept, so model duplicates are dropped before any fallback is
        // used.
        var result = new List<ImagePose>(n);
        foreach (var shot in shots)
        {
            if (result.Count >= n) break;
            if (!result.Any(s => SamePose(s.Pose, shot.Pose))) result.Add(shot);
        }
        // Fallback entries only fill the remaining slots, and they get the same duplicate test
        // against everything kept so far. A model pose that matches a fallback pose therefore
        // appears only once.
        foreach (var shot in Fallback)
        {
            if (result.Count >= n) break;
            if (!result.Any(s => SamePose(s.Pose, shot.Pose))) result.Add(shot);
        }
        // 极端兜底：所需条数超过内置兜底条数——与前面重复但带序号。
        for (var i = 0; result.Count < n; i++)
        {
            // This is reached only when parsed plus non-duplicate fallback poses still fall short
            // of n. For example, with n = 30 and nothing parsed, 20 fallback poses are added
            // above, then this loop adds Fallback[0..9] with suffixes 1 through 10. The copies
            // keep Source "fallback" and skip the SamePose check.
            var s = Fallback[i % Fallback.Count];
            result.Add(s with { Pose = $"{s.Pose}（第 {i + 1} 个变体）" });
        }
        return result;
    }

    /// <summary>
    /// 解析分析文本：优先 JSON，其次编号行——整体仍然解析不了就返回空集合，
    /// 由调用方回退到内置方案（不把一次格式偏差变成整个任务失败）。
    /// </summary>
    public static IReadOnlyList<ImagePose> Parse(string? analysisText)
    {
        // Null, empty or whitespace-only text returns an empty list, which leaves Resolve to build
        // the whole plan from Fallback.
        var text = analysisText?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return [];

        // JSON wins only if it yields at least one pose. A JSON reply whose entries all lack a
        // usable pose falls through to line parsing.
        var jsonShots = TryParseJson(text);
        if (jsonShots.Count > 0) return jsonShots;

        return TryParseLines(text);
    }

    private static List<ImagePose> TryParseJson(string text)
    {
        var list = new List<ImagePose>();
        // The span runs from the first '{' to the last '}', so prose or code fences around the
        // object are ignored. With no such pair, the result is an empty list.
        var start = text.IndexOf('{', StringComparison.Ordinal);
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return list;

        try
        {
            // A malformed span throws JsonException here, and the catch below returns the
            // still-empty list, which lets Parse try the line format.
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            // The object must hold a "poses" property whose value is an array; anything else
            // yields no poses.
            if (!doc.RootElement.TryGetProperty("poses", out var poses) ||
                poses.ValueKind != JsonValueKind.Array) return list;

            foreach (var element in poses.EnumerateArray())
            {
                // Each field accepts several key names, English or Chinese, and the first
                // string-valued match wins. Entries without a pose are skipped, and missing
                // framing, camera, gaze or expression values become empty strings.
                var pose = ReadString(element, "pose", "动作", "action");
                if (string.IsNullOrWhiteSpace(pose)) continue;
                list.Add(new ImagePose(
                    pose.Trim(),
                    ReadString(element, "framing", "景别", "构图") ?? "",
                    ReadString(element, "camera", "机位", "角度") ?? "",
                    ReadString(element, "gaze", "视线", "目光") ?? "",
                    ReadString(element, "expression", "表情", "情绪", "emotion", "mood") ?? "",
                    Source: "analysis"));
            }
        }
        catch (JsonException)
        { /* 落到编号行解析 */ }

        return list;
    }

    private static List<ImagePose> TryParseLines(string text)
    {
        var list = new List<ImagePose>();
        // Splitting on '\n' alone still handles CRLF text, because Trim below removes the trailing
        // '\r'.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            var stripped = false;
            var content = line;

            // "1) ..." / "1. ..." / "1、..." / "1：..." —— 先数完数字再判断，避免单字符模式在多位数直接失败。
            var digits = 0;
            while (digits < line.Length && char.IsDigit(line[digits])) digits++;
            // All leading digits are counted first, so multi-digit numbers work. For "12) 侧身站姿",
            // digits is 2, line[2] is ')', and the content becomes "侧身站姿". The digits <
            // line.Length guard stops a digits-only line from indexing past its end.
            if (digits > 0 && digits < line.Length &&
                line[digits] is ')' or '.' or ':' or '、' or '：')
            {
                content = line[(digits + 1)..].Trim();
                stripped = true;
            }
            else if (line[0] is '*' or '-' or '•')
            {
                content = line[1..].Trim();
                stripped = true;
            }

            // Only lines with a numbering or bullet marker count, and content under 4 characters
            // is dropped, so plain prose lines and headings are ignored. Line-parsed poses carry
            // only the pose text.
            if (!stripped || content.Length < 4) continue;
            list.Add(new ImagePose(content, "", "", "", "", Source: "analysis"));
        }
        return list;
    }

    private static string? ReadString(JsonElement element, params string[] names)
    {
        // Non-object array elements return null, so their entry fails the pose check and is
        // skipped.
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
        {
            // Numbers, objects or nulls under a matching key are passed over, and the next alias
            // is tried.
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Two poses are the same if they are equal ignoring case and surrounding whitespace, or if
    /// both are longer than 12 characters and one contains the other. Short phrases therefore only
    /// match exactly, while a long pose that repeats another with extra detail is treated as a
    /// duplicate. Length is measured before trimming.
    /// </summary>
    private static bool SamePose(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)
           || (a is { Length: > 12 } && b is { Length: > 12 } &&
               (a.Contains(b, StringComparison.OrdinalIgnoreCase) ||
                b.Contains(a, StringComparison.OrdinalIgnoreCase)));

    /// <summary>一句话摘要，区分本次是模型结果还是兜底。</summary>
    public static string Summary(IReadOnlyList<ImagePose> shots)
    {
        // Anything not marked "fallback" counts as coming from the analysis. That includes
        // "replicate" slots, while the numbered variants from Resolve still count as fallback.
        var fromAnalysis = shots.Count(s => !string.Equals(s.Source, "fallback", StringComparison.Ordinal));
        return $"动作方案 {shots.Count} 条（分析给出 {fromAnalysis} 条、内置兜底 {shots.Count - fromAnalysis} 条）：" +
               string.Join("；", shots.Select((s, i) => $"#{i + 1} {Short(s.Pose)}"));
    }

    private static string Short(string text)
    {
        var t = text.Replace('\n', ' ').Trim();
        // A 30-character pose shows as its first 24 UTF-16 characters plus "…". Text of 24
        // characters or fewer is shown whole after newlines are turned into spaces.
        return t.Length <= 24 ? t : t[..24] + "…";
    }

    /// <summary>「第 N / 总数 张」的标签。</summary>
    public static string ShotLabel(int index, int total)
        => string.Create(CultureInfo.InvariantCulture, $"第 {index} / {total} 张");

    /// <summary>
    /// 内置兜底动作方案。
    /// </summary>
    private static readonly ImagePose[] FallbackRaw =
    [
        new("自然站姿，重心均匀落在双腿，双臂自然垂在身体两侧，肩膀放松下沉", "全身（头顶到鞋，头顶留白约半个头）", "平视、正面", "直视镜头，下巴与地面平行", "温和的浅笑，笑意到眼底，眼神放松"),
        new("站姿，重心移到左腿、右腿虚点地，右手轻搭在胯部，左臂自然下垂", "全身，人物居中略偏左", "平视略低、正面偏右 15°", "视线看向镜头，下巴略收", "嘴角放松的浅笑，情绪平静自信"),
        new("侧身 3/4 站姿，肩膀转向镜头 45°，前脚略微向前，双手在身前自然交叠", "3/4 身（胯部以上到头顶）", "平视、3/4 侧", "视线越过肩膀看向镜头", "略带冷感的从容，嘴角只有极浅的弧度"),
        new("背对镜头站姿，身体略向右侧转，头从右肩方向回眸", "全身，人物居中", "平视、背面偏右", "回头看向镜头", "回眸的轻松浅笑，眼里有一点俏皮"),
        new("行走中，左腿迈出、右腿在后脚跟离地，双臂自然摆动，身体有向前的动势", "全身，人物略偏画面右侧、行进方向留白", "平视、侧面 3/4", "看向前方偏下，不看镜头", "不看镜头时的自然神情，嘴唇微松、不刻意微笑"),
        new("单手插兜站姿，另一只手自然下垂，一侧胯部略顶出，肩膀一高一低", "全身，人物居中", "平视略低、正面", "直视镜头，下巴略抬", "自信从容，眼神里有一点疏离感"),
        new("坐在椅子边缘，一条腿叠在另一条腿上，上身略微前倾，手肘搭在膝盖上", "3/4 身", "平视略高、正面偏左", "看向镜头", "安静平和，眼神柔和、笑意很浅"),
        new("坐姿，身体侧向镜头，一只手撑在身后、另一只手放在腿上，背线放松", "全身，坐姿完整入画", "平视、侧面", "视线看向画面外侧，不看镜头", "沉思感，目光放空、嘴角平直"),
        new("倚靠站姿，一侧肩膀轻靠墙面或立柱，双腿在脚踝处交叉", "全身", "平视、正面偏侧 30°", "直视镜头", "从容慵懒，笑意若有若无"),
        new("双手抬起整理头发，手肘自然张开，头略微偏向一侧", "半身（大腿中部）", "平视、正面", "视线看向斜下方", "专注自然，抿唇、眼神落在手上"),
        new("双臂在胸前轻轻交叠，肩膀打开，上身挺直", "半身", "平视略低、正面", "直视镜头", "干净利落的高级感，闭唇、眼神稳定"),
        new("侧脸站姿，身体完全侧向镜头，一只手抬起轻触下巴，另一只手托着手肘", "近景（胸口以上）", "平视、正侧面", "视线平视前方，不看镜头", "冷静克制的侧脸神情，面无表情但不紧绷"),
        new("低头微侧，双手在身前整理袖口或衣摆，肩颈线条舒展", "半身", "略高机位（俯 10°）、正面偏左", "视线看向手部", "安静专注，眼神向下、嘴唇放松"),
        new("向前跨一步的动态，身体重心压低，外套或裙摆带起轻微动势", "全身，动势方向留白更多", "平视、3/4 侧", "看向前方", "行走中的自然神情，眼神朝前、嘴唇微松"),
        new("转身动作进行中，上身已经转向镜头、下身还在原方向，头部随身体转动", "全身", "平视略低、正面", "视线扫过镜头", "转身瞬间的流动感，眼神掠过镜头、笑意一闪"),
        new("双手拿着包或配饰放在身前，手肘自然弯曲，双腿并拢站立", "全身", "平视、正面", "直视镜头", "明亮的微笑，眼睛弯起、笑意明显"),
        new("低角度仰拍站姿，双腿一前一后，上身略微后仰，双手插兜", "全身（以小腿到头部为主）", "低机位仰拍", "视线向下看向镜头", "仰拍下的坚定，眼神直接、嘴角平直"),
        new("高角度俯拍站姿，头部略微上抬看向镜头，双臂自然张开一点", "全身", "高机位俯拍", "抬头看向镜头", "轻盈放松，微微抬头、笑意很浅"),
        new("蹲姿或半跪姿，一条腿跪地、另一条腿屈膝支撑，一只手搭在膝盖上", "全身", "平视略低、3/4 侧", "看向镜头", "松弛沉静，眼神温和"),
        new("坐在地上，双腿自然弯向一侧，一只手撑地、另一只手搭在膝上，上身挺直", "全身", "平视、侧面 3/4", "视线看向镜头", "平静放松，浅笑、肩膀自然下沉"),
    ];

    /// <summary>
    /// 给内置兜底项打上 <c>Source = "fallback"</c>：摘要必须能认出哪些是兜底
    /// （<see cref="Summary"/> 按 Source 统计），否则一个解析失败的结果会被当成「分析给出」的。
    /// </summary>
    public static IReadOnlyList<ImagePose> Fallback { get; } =
        FallbackRaw.Select(pose => pose with { Source = "fallback" }).ToArray();
}
