/*
 * Builds the text prompts for an image-generation request in which each uploaded image is named
 * @imageN by its upload position. The order is model (body) images, then scene photos, then an
 * optional identity image, then product images. Roles holds those counts, and every method derives
 * @image numbers from them. OrderImages must receive the same non-blank images that the counts
 * describe, or the numbers in the text point at the wrong files. Build and BuildForShot join an
 * optional numbering prologue, a master template (the cloud one if present, else Master), a
 * per-shot block, and optional scene and accessory blocks. The remaining helpers trim identity
 * traits and accessory JSON to fixed length limits.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ImagePromptMaster
{
    /// <summary>
    /// Key passed to AnalysisOptionSet.TryGetPrompt by FindCloudTemplate; the next two keys are
    /// looked up the same way by their own Find methods.
    /// </summary>
    public const string CloudPromptName = "image_system";
    public const string ReplicateCloudPromptName = "image_replicate_system";
    public const string SceneCloudPromptName = "image_scene_system";
    /// <summary>
    /// Limit on the whole rendered accessory block, including its fixed header and rule lines, not
    /// just the table text.
    /// </summary>
    public const int AccessoryBlockMaxLength = 1100;
    /// <summary>
    /// Per-field cap applied in NormalizeIdentityField; because CutAtSeparator backs up to a
    /// separator, a field can end shorter than this.
    /// </summary>
    public const int IdentityFieldMaxLength = 80;
    /// <summary>
    /// Cap on the complete IdentityBlock text, header and labels included; the longest field is
    /// shortened repeatedly until it fits.
    /// </summary>
    public const int IdentityBlockMaxLength = 260;

    public readonly record struct Roles(
        int BodyCount,
        int StyleCount,
        int IdentityCount,
        int ProductCount = 0,
        bool IdentityIsBodyImage = false,
        bool PreserveReferencePortrait = false)
    {
        /// <summary>
        /// Defaults to 0; IsValid switches to the stricter index and identity-source checks only at
        /// 2 or above.
        /// </summary>
        public int ContractVersion { get; init; }
        public PhotoCaptureMode CaptureMode { get; init; } = PhotoCaptureMode.SinglePerson;
        public ModelPhotoIdentitySource IdentitySource { get; init; } = ModelPhotoIdentitySource.Outfit;
        /// <summary>
        /// Under contract 2 or later, IsValid requires this to lie in 0..BodyCount-1.
        /// </summary>
        public int OutfitIdentityIndex { get; init; }
        /// <summary>
        /// Default -1 is the lowest value IsValid accepts; the upper bound is ProductCount-1.
        /// </summary>
        public int OutfitProductIndex { get; init; } = -1;
        public IReadOnlyList<int> AccessoryProductIndices { get; init; } = Array.Empty<int>();

        public int Total => BodyCount + StyleCount + IdentityCount + ProductCount;
        /// <summary>
        /// Product capture needs contract 2+ and no identity image. Other modes under contract 2+
        /// need exactly one identity image when IdentitySource is Specified, else none. Older
        /// contracts need none with PreserveReferencePortrait, else one. Example: Roles(1,1,1) is
        /// valid at ContractVersion 0, but with ContractVersion 2 and the default Outfit source it
        /// fails because IdentityCount must be 0.
        /// </summary>
        public bool IsValid =>
            BodyCount >= 1 && StyleCount >= 1 && ProductCount >= 0 &&
            Enum.IsDefined(CaptureMode) &&
            (CaptureMode == PhotoCaptureMode.Product
                ? ContractVersion >= 2 && IdentityCount == 0
                : ContractVersion >= 2
                    ? IdentityCount == (IdentitySource == ModelPhotoIdentitySource.Specified ? 1 : 0) && Enum.IsDefined(IdentitySource) &&
                      OutfitProductIndex is >= -1 && OutfitProductIndex < ProductCount &&
                      OutfitIdentityIndex is >= 0 && OutfitIdentityIndex < BodyCount
                    : PreserveReferencePortrait ? IdentityCount == 0 : IdentityCount == 1);
    }

    public const string Master = """
【人物迁移任务】

将 @image1 中的人物迁移到 @image2。

@image1 = SOURCE PERSON
提供：
- 完整人物
- 身体比例
- 完整穿搭
- 服装、鞋、配饰

@image2 = TARGET PHOTO
提供：
- 最终背景
- 场景
- 摄影机
- 构图
- 景别
- 人物位置
- Pose
- 手势
- 腿部动作
- 头部方向
- 视线
- 光线
- 色调

@image3 = IDENTITY REFERENCE
仅用于强化最终人物的：
- 脸
- 五官
- 脸型
- 发型
- 发色


执行：

把 @image1 的人物完整迁移进入 @image2。

最终人物：
IDENTITY = @image3
HAIR = @image3
BODY = @image1
OUTFIT = @image1

最终摄影：
POSE = @image2
BACKGROUND = @image2
CAMERA = @image2
COMPOSITION = @image2
LIGHTING = @image2


重要：

不要把 @image2 的人物迁移到 @image1。

迁移方向只能是：

@image1 PERSON
→
@image2 PHOTO

保留 @image1 人物的身体比例和完整穿搭，
但不要保留 @image1 的姿势、背景、机位和光线。

保留 @image2 的姿势、背景、构图、机位和光线，
但不要保留 @image2 原人物的身份、身体和服装。

让 @image1 的人物按照 @image2 原人物的 Pose 重新摆姿，
并重新接受 @image2 环境中的真实光线。

最终结果必须像：
@image1 的这个人真实来到 @image2 的拍摄现场，
穿着 @image1 原来的整套衣服，
摆出 @image2 原人物的姿势，
在 @image2 原来的机位和灯光下重新拍摄了一张照片。

禁止拼贴、禁止换脸贴图、禁止类似款、禁止复制 @image1 的 Pose。

FINAL =
@image1 PERSON + BODY + OUTFIT
+
@image2 POSE + SCENE + CAMERA + COMPOSITION + LIGHTING
+
@image3 FACE + HAIR
""";

    /// <summary>
    /// Shared by both branches of ShotBlock, so the outfit rule reads the same in replicate and
    /// pose-driven shots.
    /// </summary>
    private const string ClothingSourceRule =
        "**衣服只认 @image1**：成图的衣服 / 裤子 / 裙子 / 鞋 / 包全部来自 @image1 那一套，它是衣服的**唯一**来源；@image2 那张里人身上原本穿的那套衣服**在这里不用**，成图里不许出现它。";

    public const string ReplicateMaster =
        "【三组参考图】\r\n" +
        "@image1 = 商品：这一整套穿搭（衣服 / 裤子 / 鞋子 / 包 / 配饰）与身体比例。\r\n" +
        "@image2 = 底片：**这张就是要复刻的那一张照片** —— 场景、背景、地面、光线、机位、镜头方向、\r\n" +
        "          焦段、构图、姿势、头与视线、表情、戴着的配饰、手里拿的道具，全部照它。\r\n" +
        "@image3 = 身份：最终人物的脸、五官、脸型、发型、发色。\r\n" +
        "\r\n" +
        "【成图】\r\n" +
        "把 @image2 里那个人**换成 @image3 本人**、**身上的衣服**换成 @image1 那一整套，\r\n" +
        "**连身体比例一起换**（成图里的穿搭、身材比例、鞋子都以 @image1 为准），\r\n" +
        "其余一切照 @image2 原样：同一个位置、同一个姿势、同一套光、同一个机位与镜头、同一处背景、\r\n" +
        "同样的配饰与道具 —— 成图看起来就是\"同一场拍摄里换人换装重拍的那一张\"。\r\n" +
        "\r\n" +
        "【背景与衣服的归属】\r\n" +
        "成图的场景、背景、墙面、地面、光线、色调、机位与构图全部来自**本张动作口径里点名的那张底片**；\r\n" +
        "底片里那个人身上原本那套衣服在这里用不上，成图的人穿的是 @image1 那一整套（含身材比例与鞋子）。\r\n" +
        "\r\n" +
        "【姿态逐项照 @image2】\r\n" +
        "身体方向、肩线、重心、腰胯关系、手臂与手（拿着什么、放在哪里）、腿部关系、头部方向、视线、表情，\r\n" +
        "一项一项与它对齐。\r\n" +
        "\r\n" +
        "【腿与脚要特别对齐】\r\n" +
        "两只脚的位置、两只脚分开的宽度、脚尖朝哪一边、膝盖是直还是弯、重心压在哪只脚上 —— 照它。\r\n" +
        "底片是并脚站着的，成图就并脚站着；底片是一只脚在前的跨步，成图才跨步。\r\n" +
        "走路 / 抬脚这类动作只在底片本身就是那个动作时出现。\r\n" +
        "@image1 里那个人自己怎么站、手放在哪里，与成图无关 —— 它只提供衣服与形体比例。\r\n" +
        "\r\n" +
        "【范围】\r\n" +
        "@image1 是全身，成图就拍到腿与鞋子（@image2 是半身时，把画面往外放宽到能看见腿脚）；\r\n" +
        "@image1 是半身，就按它的范围取。\r\n" +
        "\r\n" +
        "【配饰与道具】\r\n" +
        "@image2 里戴着的（帽子 / 墨镜 / 耳饰 / 包）与手里拿着的（杯子 / 伞 / 花这类），\r\n" +
        "成图里照它带着，位置与拿法一致。";

    /// <summary>
    /// Clamps negative counts to zero and leaves ContractVersion at 0, so the legacy IsValid rules
    /// apply. Resolve(-1, 2, 1) yields Roles(0,2,1,0,false), which is invalid because BodyCount is
    /// below 1.
    /// </summary>
    public static Roles Resolve(int bodyCount, int styleCount, int identityCount, int productCount = 0, bool identityIsBodyImage = false) =>
        new(Math.Max(0, bodyCount), Math.Max(0, styleCount), Math.Max(0, identityCount), Math.Max(0, productCount), identityIsBodyImage);

    /// <summary>从套路库里找本张照片的渲染用提示词。
    /// <c>null</c> 表示没配 / 禁用 —— 这时走 <see cref="Master"/> 的离线兜底。</summary>
    public static string? FindCloudTemplate(AnalysisOptionSet? options) =>
        options?.TryGetPrompt(CloudPromptName);

    /// <summary>复刻模式的渲染底稿，单独一本。</summary>
    public static string? FindReplicateCloudTemplate(AnalysisOptionSet? options) =>
        options?.TryGetPrompt(ReplicateCloudPromptName);

    /// <summary>
    /// Same lookup as the two methods above; null options yield null.
    /// </summary>
    public static string? FindSceneCloudPrompt(AnalysisOptionSet? options) =>
        options?.TryGetPrompt(SceneCloudPromptName);

    /// <summary>身份图 = 脸部特写（面部特征分析后裁出来的头图）。
    /// 模型图片选了身份照就用选的那张, 否则用特征分析派生的头图。
    /// 上传顺序里它紧跟在底片之后 (见 <see cref="OrderImages"/>)。</summary>
    public static string? ResolveIdentityImage(string? pickedAppearance, string? derivedHeadCrop) =>
        string.IsNullOrWhiteSpace(pickedAppearance) ? derivedHeadCrop : pickedAppearance;

    /// <summary>单张/统一提示词 —— 绑定是显式的 @imageN，顺序固定：
    /// <br/>① 商品与身体比例（模特图，可多张） → @image1…
    /// <br/>② 底片（现场照）
    /// <br/>③ 身份图
    /// <br/>④ 产品平铺图
    /// 前言的编号行把这里的编号重新说一遍 —— 直接读提示词的人不用翻上传顺序才看得懂。</summary>
    public static string Build(Roles roles, string? cloudTemplate = null)
    {
        // Portrait mode skips both the template and the prologue; PreservePortraitPrompt throws
        // when roles fail IsValid.
        if (roles.PreserveReferencePortrait)
        {
            return PreservePortraitPrompt(roles);
        }
        var prologue = Prologue(roles);
        // A whitespace-only cloud template counts as absent and falls back to the built-in one.
        var master = string.IsNullOrWhiteSpace(cloudTemplate)
            ? MasterForRender(roles.ProductCount) : cloudTemplate.Trim();
        // Prologue is empty for the one-model, one-identity, no-product layout, so the master is
        // returned alone.
        return string.IsNullOrWhiteSpace(prologue) ? master : $"{prologue}\n\n{master}";
    }

    /// <summary>
    /// Loops because one non-overlapping Replace pass can leave a triple: "\n\n\n\n" becomes
    /// "\n\n\n" after the first pass and "\n\n" after the second.
    /// </summary>
    private static string CollapseBlankLines(string text)
    {
        while (text.Contains("\n\n\n", StringComparison.Ordinal))
        {
            text = text.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>逐张提示词：前言（绑定规则）+ 套路库里的渲染底稿 + 本张的动作口径。</summary>
    /// <param name="cloudTemplate">套路库里的提示词；<c>null</c> 时用离线兜底 <see cref="Master"/>。</param>
    public static string BuildForShot(
        Roles roles, ImagePose pose, int index, int total, string? cloudTemplate = null,
        string? accessoryBlock = null, ImageIdentityTraits? identity = null,
        int originalStyleCount = 0, string? sceneBlock = null)
    {
        // Checked before the portrait branch, so a null pose throws in both modes.
        ArgumentNullException.ThrowIfNull(pose);
        if (roles.PreserveReferencePortrait)
        {
            // In this branch index and total are written as given, without the clamping applied
            // below. In replicate mode @image{BodyCount+1} is the first scene image, which is the
            // reference portrait.
            var portraitPrompt = PreservePortraitPrompt(roles) + $"\n本张为第 {index}/{total} 张。" +
                (pose.Replicate
                    ? $"\n复刻 @image{roles.BodyCount + 1} 的动作、姿态、景别、构图、机位、视线和表情；服装仍只来自模特图和产品图。"
                    : "\n在保持人物身份和发型的前提下使用本张动作与表情：\n" + pose.ToPromptBlock());
            // Scene and accessory text are appended with single newlines here, unlike the
            // blank-line separators in the regular branch.
            if (!string.IsNullOrWhiteSpace(sceneBlock))
            {
                portraitPrompt += $"\n{sceneBlock.Trim()}";
            }
            return string.IsNullOrWhiteSpace(accessoryBlock) ? portraitPrompt : $"{portraitPrompt}\n{accessoryBlock.Trim()}";
        }
        // total 0 becomes 1, and index 5 with total 3 becomes 3, so the shot header always shows a
        // position within range.
        var totalN = Math.Max(1, total);
        var indexN = Math.Clamp(index, 1, totalN);
        // At least 1, so scene numbering and pairing have a base even when StyleCount is 0.
        var styleCount = Math.Max(1, roles.StyleCount);
        var styleFirst = roles.BodyCount + 1;
        // Uses the clamped styleCount, matching the identity number ShotBlock computes as
        // styleFirst + styleCount. Body 2 and Style 3 give styleFirst 3 and identityFirst 6.
        var identityFirst = roles.BodyCount + styleCount + 1;
        // IdentityBlock returns null when every field is empty or trimmed away, so identityBlock
        // may still be null with non-empty traits.
        var identityBlock = identity is { IsEmpty: false } traits ? IdentityBlock(traits, identityFirst) : null;
        var master = string.IsNullOrWhiteSpace(cloudTemplate)
            ? MasterForRender(roles.ProductCount) : cloudTemplate.Trim();
        var prologue = Prologue(roles, originalStyleCount);
        var head = string.IsNullOrWhiteSpace(prologue) ? string.Empty : prologue + "\n\n";
        // The final order is prologue, master, shot block, scene, then accessories, each separated
        // by a blank line.
        var prompt = head + master + "\n\n" + ShotBlock(indexN, totalN, pose, styleFirst, styleCount, identityBlock, originalStyleCount,
            roles.IdentityIsBodyImage, roles.IdentityCount);
        // 给了场景描述就写进提示词（与服装/配饰/身份同级）。
        if (!string.IsNullOrWhiteSpace(sceneBlock))
        {
            prompt += $"\n\n{sceneBlock.Trim()}";
        }
        return string.IsNullOrWhiteSpace(accessoryBlock) ? prompt : $"{prompt}\n\n{accessoryBlock.Trim()}";
    }
    private static string PreservePortraitPrompt(Roles roles)
    {
        // For contracts below 2 this means at least one model and one scene image and no identity
        // image.
        if (!roles.IsValid) throw new ArgumentException("保留人像需要模特图、参考模特图，且不能包含独立形象图。", nameof(roles));
        // The reference portrait is the first scene image, directly after the model images.
        var reference = roles.BodyCount + 1;
        var models = string.Join("、", Enumerable.Range(1, roles.BodyCount).Select(i => $"@image{i}"));
        // Products follow the scenes and the identity image, if one is present.
        var products = roles.ProductCount > 0
            ? $"产品图 {string.Join("、", Enumerable.Range(roles.BodyCount + roles.StyleCount + roles.IdentityCount + 1, roles.ProductCount).Select(i => $"@image{i}"))} 仅补充同一套服装商品的结构、颜色、纹理和细节。"
            : "未提供产品图，不虚构商品细节。";
        return $"编辑参考模特图 @image{reference} 中原本的人物，为这个人更换完整穿搭。输出仍是参考图中的这个人；不是把服装模特搬到参考背景里。人物身份优先于服装来源图的任何人物信息。\n" +
            $"模特图 {models} 仅提供服装设计、剪裁、颜色、材质和穿着细节，不参考这些图中的人脸、头发或人物身份。模特图中的主图、侧面图和局部人像均不提供身份。\n" +
            $"参考模特图 @image{reference} 是本张人物的唯一身份来源，同时提供拍摄风格、场景、光线与构图。保留其五官、脸型、肤色、发际线、发色、发型、可见年龄和身份特征，不换成模特图中的人，不重新设计妆造。参考图的人脸不可辨识时，不从其他素材借用身份。\n" +
            "以模特图中的整套服装替换参考人物所穿服装，不照抄参考图的衣服。必须保留全部可见穿搭单品及原有叠穿层次：若来源穿有外套和内搭，外套必须穿在最外层，不能只留下内搭；不得为了展示毛衣、项链、腰带或身材而移除外套。下装、袜类、鞋和包也保持来源设计。保持服装结构和单品一致，不增删商品。" + products +
            "\n生成自然、真实的照片：头颈与身体衔接协调，人体比例、遮挡、布料受力和光线一致；保持参考人物的自然发型轮廓和成束发丝，不机械粘贴头部，不添加杂乱炸毛，不磨皮成塑料质感。姿态和表情可以按本张要求变化，但不改变身份。只输出一张完整照片，无拼贴、边框、文字或水印。";
    }
    /// <summary>渲染底稿：有产品图就留原样（它点名了产品图），没有就把产品图那段剐掉 —— 否则
    /// 底稿里还点着「产品图」一节，而前言已经说本次没有，两段半打架。</summary>
    public static string MasterForRender(int productCount) => WithoutProductDetail(Master, productCount);

    /// <summary>
    /// With no products, removes the span from the start marker through the end marker inclusive.
    /// If either marker is missing, the template is returned unchanged.
    /// </summary>
    private static string WithoutProductDetail(string template, int productCount)
    {
        if (productCount > 0)
        {
            return template;
        }
        const string startMarker = "PRODUCT DETAIL（本次任务点名的那一组「平铺产品图」，有才给）";
        const string endMarker = "[/PRODUCT DETAIL]";
        var start = template.IndexOf(startMarker, StringComparison.Ordinal);
        if (start < 0)
        {
            return template;
        }
        // Searched from the start marker onward, so an end marker appearing earlier in the
        // template is ignored.
        var end = template.IndexOf(endMarker, start, StringComparison.Ordinal);
        if (end < 0)
        {
            return template;
        }
        var stop = end + endMarker.Length;
        // The surrounding text is trimmed at the seam and rejoined with one newline:
        // "A\n\n<section>\n\nB" becomes "A\nB".
        return (template[..start].TrimEnd() + "\n" + template[stop..].TrimStart()).Trim();
    }

    /// <summary>把本张底片的现场描述写进提示词：压成一行并合并多余空格；没有描述时返回 <c>null</c>。</summary>
    public static string? SceneBlock(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }
        // \r\n is converted before lone \r, so a Windows line break becomes one newline and then
        // one space, not two.
        var text = description.Trim().Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Replace("\n", " ", StringComparison.Ordinal);
        // Repeats until no double space is left: "a\r\n\r\nb" becomes "a  b" and then "a b". Tabs
        // are left in place.
        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ", StringComparison.Ordinal);
        }
        return "【本张底片的现场（照这段描述重建）】\n" + text.Trim();
    }

    /// <summary>配饰表短 → 整块保真；长 → 只保留前 N 个完整的 JSON 项。</summary>
    public static string? AccessoryBlock(string? tableText, Action<string>? log = null)
    {
        // A null table becomes empty, and the method still returns the rendered header and rules,
        // never null.
        var table = (tableText ?? string.Empty).Trim();
        // The length check is on the rendered block, so the header overhead counts against the
        // limit.
        if (RenderAccessoryBlock(table).Length <= AccessoryBlockMaxLength)
        {
            return RenderAccessoryBlock(table);
        }
        // Budget for the table alone is the limit minus the fixed block text, with a floor of 48
        // characters.
        var budget = Math.Max(48, AccessoryBlockMaxLength - RenderAccessoryBlock(string.Empty).Length);
        var shortened = KeepFirstAccessoryItems(table, budget, out var kept, out var total);
        log?.Invoke(
            $"模特照：配饰表过长（{table.Length} 字符），已截断到前 {kept} / {total} 件" +
            $"（{shortened.Length} 字符）—— 每份提示词有 3000 字符的上限。");
        return RenderAccessoryBlock(shortened);
    }

    private static string RenderAccessoryBlock(string table)
    {
        var bodyRef = Markers(1, 1);
        return $"""
            本次配饰表（来自参考图，最终人物照着戴）
            {table}
            规则：表里每一件都如实戴到最终人物身上（部位 / 左右 / 材质 / 颜色 / 大小照它）；
            与 {bodyRef} 有出入时以本表为准，衣服 / 裤子 / 鞋的设计照 {bodyRef}。
            """;
    }

    /// <summary>
    /// When the text holds a JSON object with an "items" array, items are kept in order while the
    /// rebuilt JSON fits the budget. The loop stops at the first item that overflows, even if a
    /// later, smaller one would fit. Otherwise the raw text is sliced to the budget, and both
    /// counts stay 0.
    /// </summary>
    private static string KeepFirstAccessoryItems(string table, int budget, out int keptCount, out int totalCount)
    {
        keptCount = 0;
        totalCount = 0;
        var json = ExtractJsonObject(table);
        if (json is not null)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    var summary = document.RootElement.TryGetProperty("summary", out var summaryElement) &&
                                  summaryElement.ValueKind == JsonValueKind.String
                        ? summaryElement.GetString() ?? string.Empty
                        : string.Empty;
                    // GetRawText keeps each item's original JSON text, so kept items are copied
                    // verbatim rather than re-serialized.
                    var all = items.EnumerateArray().Select(item => item.GetRawText()).ToList();
                    totalCount = all.Count;
                    var kept = new List<string>();
                    foreach (var item in all)
                    {
                        kept.Add(item);
                        if (BuildAccessoryJson(summary, kept).Length > budget)
                        {
                            kept.RemoveAt(kept.Count - 1);
                            break;
                        }
                    }
                    keptCount = kept.Count;
                    var result = BuildAccessoryJson(summary, kept);
                    // If the summary alone exceeds the budget, the JSON is sliced at the budget
                    // length and may end mid-value.
                    return result.Length <= budget ? result : result[..budget];
                }
            }
            catch (JsonException)
            {
            }
        }
        return table.Length > budget ? table[..budget] : table;
    }

    /// <summary>
    /// Rebuilt JSON has only "summary" and "items"; any other properties of the source object are
    /// dropped.
    /// </summary>
    private static string BuildAccessoryJson(string summary, IReadOnlyList<string> items) =>
        "{\"summary\":" + JsonSerializer.Serialize(summary, RelaxedJson) + ",\"items\":[" + string.Join(",", items) + "]}";

    /// <summary>身份照里这个人的发型 / 面部特征 / 妆容写成一段；超长时把最长的那项按分隔符截短，
    /// 截空了就整项去掉。一项都没有时返回 <c>null</c>。</summary>
    public static string IdentityBlock(ImageIdentityTraits traits, int identityIndex)
    {
        // Each field is normalized again here, so raw traits pass through the same prefix
        // stripping, forbidden-word check and length cap.
        var builder = new List<(string Label, string Text)>();
        Add("发型：", NormalizeIdentityField(traits.Hair));
        Add("面部特征：", NormalizeIdentityField(traits.Face));
        Add("妆容基调：", NormalizeIdentityField(traits.Makeup));
        if (builder.Count == 0)
        {
            // Returns null despite the non-nullable return type, so callers must test the result.
            return null!;
        }
        var header = $"人物（身份照 {Markers(identityIndex, 1)}，全批一致）：";
        var block = Render(header, builder);
        // Each pass picks the longest field (the first among ties) and targets its length minus
        // the overflow. With a block of 300 and a longest field of 90, the target is 50, and
        // CutAtSeparator may cut further. The loop ends because every pass either shortens that
        // field or removes it.
        while (block.Length > IdentityBlockMaxLength && builder.Count > 0)
        {
            var longest = 0;
            for (var i = 1; i < builder.Count; i++)
            {
                if (builder[i].Text.Length > builder[longest].Text.Length)
                {
                    longest = i;
                }
            }
            var target = builder[longest].Text.Length - (block.Length - IdentityBlockMaxLength);
            var cut = CutAtSeparator(builder[longest].Text, target);
            if (cut.Length == 0)
            {
                builder.RemoveAt(longest);
            }
            else
            {
                builder[longest] = (builder[longest].Label, cut);
            }
            block = Render(header, builder);
        }
        // If every field was removed, the result is null like the empty case above.
        return builder.Count == 0 ? null! : block;

        void Add(string label, string? text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                builder.Add((label, text));
            }
        }
    }

    private static string Render(string header, List<(string Label, string Text)> builder) =>
        header + "\n" + string.Join("\n", builder.Select(entry => entry.Label + entry.Text));

    private static readonly JsonSerializerOptions RelaxedJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static ImageIdentityTraits ReadIdentityTraits(string? raw)
    {
        // When the JSON is valid, fields that are missing or not strings become null rather than
        // triggering the non-JSON fallback.
        var json = ExtractJsonObject(raw);
        if (json is not null)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    static string? OneField(JsonDocument doc, string name) =>
                        doc.RootElement.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                            ? element.GetString() : null;
                    return new ImageIdentityTraits(
                        NormalizeIdentityField(OneField(document, "hair")),
                        NormalizeIdentityField(OneField(document, "face")),
                        NormalizeIdentityField(OneField(document, "makeup")));
                }
            }
            catch (JsonException)
            {
            }
        }
        // 不是 JSON：整段当发型一行用。
        return new ImageIdentityTraits(NormalizeIdentityField(raw), null, null);
    }

    /// <summary>把返回的特征文字整理成一行：取第一行非空文字、去掉前缀与收尾标点、挡掉禁词、超长按分隔符截短；
    /// 没有内容时返回 <c>null</c>。</summary>
    public static string? NormalizeIdentityField(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Takes the first line that is non-empty after stripping markdown marks, bullets and
        // quotes from both ends.
        var line = raw.Split('\n')
            .Select(l => l.Trim().Trim('`', '*', '#', '-', '·', '、', ' ', '\t', '\r', '"', '“', '”'))
            .FirstOrDefault(l => l.Length > 0);
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        // Only the first matching prefix is removed. Matching is ordinal, so each case variant is
        // listed separately.
        foreach (var prefix in new[] { "发型：", "发型:", "发 型：", "面部特征点：", "面部特征点:", "面部特征：", "面部特征:", "妆容基调：", "妆容基调:",
                                      "脸：", "脸:", "妆容：", "妆容:",
                                      "Hairstyle:", "hairstyle:", "HAIRSTYLE:", "Hair:", "hair:",
                                      "Face:", "face:", "Makeup:", "makeup:" })
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal))
            {
                line = line[prefix.Length..].Trim();
                break;
            }
        }
        line = line.TrimEnd('。', '.', '；', ';', '，', ',', '、', '：', ':').Trim();
        if (line.Length == 0)
        {
            return null;
        }
        // Any listed word appearing in the field drops the whole field rather than just the word.
        if (ForbiddenWords.Any(word => line.Contains(word, StringComparison.Ordinal)))
        {
            return null;
        }
        if (line.Length > IdentityFieldMaxLength)
        {
            line = CutAtSeparator(line, IdentityFieldMaxLength);
        }
        return line.Length == 0 ? null : line;
    }

    /// <summary>
    /// Cuts just before the last separator at or before position keep-1, falling back to a hard cut
    /// at keep when no separator is found or it sits at index 0. "黑色长发、齐刘海" with keep 6 finds 、 at
    /// 4 and returns "黑色长发".
    /// </summary>
    private static string CutAtSeparator(string text, int keep)
    {
        if (keep <= 0)
        {
            return string.Empty;
        }
        if (keep >= text.Length)
        {
            return text;
        }
        var cut = text.LastIndexOfAny(new[] { '、', '，', ',', '；', ';' }, keep - 1);
        if (cut <= 0)
        {
            cut = keep;
        }
        return text[..cut].Trim().TrimEnd('。', '.', '；', ';', '，', ',', '、', '：', ':').Trim();
    }

    /// <summary>
    /// Spans from the first '{' to the last '}', so JSON wrapped in prose or code fences still
    /// parses. Returns null when there is no such pair.
    /// </summary>
    private static string? ExtractJsonObject(string? text)
    {
        var trimmed = text?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return null;
        }
        var first = trimmed.IndexOf('{');
        var last = trimmed.LastIndexOf('}');
        return first >= 0 && last > first ? trimmed[first..(last + 1)] : null;
    }

    private static string Prologue(Roles roles, int originalStyleCount = 0)
    {
        // StyleCount is not checked here, so several scenes with one model and one identity image
        // still get no prologue; ShotBlock names each shot's scene.
        if (roles.BodyCount == 1 && roles.IdentityCount == 1 && roles.ProductCount == 0)
        {
            return string.Empty;
        }
        return NumberingLine(roles);
    }

    /// <summary>把这次请求的编号写进提示词本身。</summary>
    private static string NumberingLine(Roles roles)
    {
        // Markers prints （无） for a zero count, so a request without an identity image shows that
        // in place of a number.
        var modelRef = Markers(1, roles.BodyCount);
        var sceneRef = Markers(roles.BodyCount + 1, roles.StyleCount);
        var identityRef = Markers(roles.BodyCount + roles.StyleCount + 1, roles.IdentityCount);
        // Product numbers start after the scenes and the identity image, if any. With one model,
        // one scene and one identity image, the products start at @image4.
        var detail = roles.ProductCount > 0 ? $"；{Markers(roles.BodyCount + roles.StyleCount + roles.IdentityCount + 1, roles.ProductCount)} = SOURCE PERSON 身上那套服装的细节图（同一件衣服的面料 / 纹理 / 图案 / 缝线 / 纽扣 / 拉链）" : string.Empty;
        return $"【本次编号】编号按上传顺序：{modelRef} = SOURCE PERSON（要迁进去的人与他/她的整套穿搭）；{sceneRef} = TARGET PHOTO（本张的现场）；{identityRef} = IDENTITY（脸 / 五官 / 发型）{detail}。";
    }

    /// <summary>按编号读图的绑定表。顺序是有意义的：先钉死「谁是谁」，再谈每一项跟谁走 —— 提示词
    /// 是从前往后读的，后面那几行要引用的源头得是读者已经建立好的。</summary>
    private static string BindingLine(Roles roles, int originalStyleCount)
    {
        // Not gated by any count, so each role line is written even when its count is zero.
        var model = Markers(1, roles.BodyCount);
        var identity = Markers(roles.BodyCount + roles.StyleCount + 1, roles.IdentityCount);
        // 多张底片时逐张的配对关系由 ShotBlock 写清; 这里只做全局陈述。
        var scene = roles.StyleCount > 1 ? Markers(roles.BodyCount + 1, roles.StyleCount) : Markers(roles.BodyCount + 1, 1);
        // The suffix appears when the batch had more scene photos than were sent with this
        // request.
        var originalSuffix = originalStyleCount > roles.StyleCount
            ? $"（本批共 {originalStyleCount} 张现场照，本次只带了本张动作口径里点名的那一张）" : string.Empty;
        var detail = roles.ProductCount > 0 ? $"{Markers(roles.BodyCount + roles.StyleCount + roles.IdentityCount + 1, roles.ProductCount)} = 商品细节图（模特图身上那套服装的细节）\n" : string.Empty;
        return "【角色绑定 —— 按编号读，不要靠位置猜】\n" +
            $"{model} = SOURCE PERSON：人物 / 身体比例 / 整套穿搭（成图穿的就是它这一套）\n" +
            $"{scene} = TARGET PHOTO：本张底片{originalSuffix} —— 背景 / 场景 / 地面 / 机位 / 构图 / 姿势 / 光线 / 色调都取它\n" +
            $"{identity} = 身份：脸 / 五官 / 脸型 / 发型 / 发色\n" +
            $"{detail}" +
            "迁移方向只有一个，并且始终成立：SOURCE PERSON → TARGET PHOTO。";
    }

    private static string ShotBlock(
        int index, int total, ImagePose pose, int styleFirst, int styleCount,
        string? identityBlock = null, int originalStyleCount = 0, bool identityFromBodyImage = false, int identityCount = 1)
    {
        // 本张用第几张底片：按张序轮转。
        var pairedIndex = ImageShotPairing.ReferenceNumber(index, styleCount);
        // pairedIndex is a 1-based position among the scene images: styleFirst 3 with pairedIndex
        // 2 gives @image4.
        var sceneRef = $"@image{styleFirst + pairedIndex - 1}";
        // 只带了部分底片时，另写出这张在整批现场照里的原始序号。
        var subsetted = originalStyleCount > styleCount;
        // The original position is computed against the full batch count, so the text can name the
        // shot's place in the whole set of scene photos.
        var originalPairedIndex = subsetted ? ImageShotPairing.ReferenceNumber(index, Math.Max(1, originalStyleCount)) : pairedIndex;
        var scenePairing = subsetted
            ? $"本张的底片 = {sceneRef}（本批 {originalStyleCount} 张现场照里的第 {originalPairedIndex} 张，" + $"本次只带了这一张）：场景、背景、地面、光线、机位、构图照它。"
            : $"本张的底片 = {sceneRef}（本组第 {pairedIndex} 张）：" + "场景、背景、地面、光线、机位、构图照它。";
        if (!subsetted)
        {
            // Siblings are listed only when the full set of scene photos was sent; the current
            // shot is excluded from its own list.
            var siblings = ImageShotPairing.Siblings(index, total, styleCount).Where(sibling => sibling != index).ToArray();
            if (siblings.Length > 0)
            {
                scenePairing += $"\n与本张同底片的还有第 {string.Join("、", siblings)} 张：" +
                    "这几张照同一次拍摄来（同一个人、同一套衣服、同一处场景、同一套光）。";
            }
        }
        // 复刻模式: 动作 / 姿态、景别 / 构图、机位 / 角度、视线 / 目光、表情 / 情绪这五类逐项照底片，
        // 底片身上那套衣服不带进成图 —— 衣服只认 @image1。
        var replicate = pose.Replicate
            ? "\n" +
              "**复刻模式**：本张是 " + sceneRef + " 那一张的**复刻** —— 下面这**五类逐项照它原样**：动作 / 姿态、景别 / 构图、机位 / 角度、视线 / 目光、表情 / 情绪（同一个姿势、同一个身体朝向与重心、同一处手脚位置、同一个机位与透视；不要自己发挥、不要\"差不多\"、不要换成别的姿势）；手里拿着的东西、撑着的道具也一样照它带着。\n" +
              "但**人只认 @image3、衣服只认 @image1**：它身上那套衣服 / 裤子 / 裙子 / 鞋 / 包在这张里**一律不用**（衣服不在上面那五类里，五类只讲体态与镜头）。\n" +
              ClothingSourceRule + "\n" +
              "配饰与道具以 " + sceneRef + " 那一张为准：它戴的墨镜 / 帽子 / 耳饰、手里的杯子这类**挂在身上或拿在手里的配饰**，成图里全部都要在（位置与拿法照它）；但包与鞋以 @image1 那一套为准（它们属于穿搭，不属于配饰）。\n" +
              $"动作 / 姿态：照 {sceneRef} 那一张**原样**（同一个姿势、身体朝向、重心、腿与脚的位置、两只脚分开多少、脚尖朝哪边）\n" +
              $"景别 / 构图：照 {sceneRef} 那一张**原样**（人物在画面里的比例与留白一致）\n" +
              $"机位 / 角度：照 {sceneRef} 那一张**原样**（同一个机位高度、镜头方向与透视）\n" +
              $"视线 / 目光：照 {sceneRef} 那一张**原样**（看向同一个方向）\n" +
              $"表情 / 情绪：照 {sceneRef} 那一张**原样**（同一个表情与情绪）"
            : "\n" +
              ClothingSourceRule + "\n" +
              sceneRef + " 只提供最终场景：背景 / 地面 / 光线 / 机位 / 构图 / 配饰照它；人（动作 / 姿态 / 视线 / 表情）以本张下面这几行为准，不要照 " + sceneRef + " 里那个人摆姿，也不要把那个人身上的衣服搬过来。" +
              "\n" + pose.ToPromptBlock();
        // 未指定表情时，气质要有出处 —— 否则「冷峻 ⇒ 冷感」只剩孤零零一句，模型没锚就自由发挥。
        if (!pose.Replicate && string.IsNullOrWhiteSpace(pose.Expression))
        {
            var faceSource = identityFromBodyImage ? Markers(1, 1) + " 那张模特图" : sceneRef + " 里那个人";
            replicate += "\n表情 / 情绪：气质跟 " + faceSource + "走（冷峻保持冷感、温暖保持暖感），表情照本张这一行来做（幅度与本组其它张拉开）。";
        }
        if (!string.IsNullOrWhiteSpace(identityBlock))
        {
            replicate += "\n" + identityBlock.Trim();
        }
        // 身份图的定位在模板里写死成 @image3（「脸 / 五官 / 发型：IDENTITY = @image3」）。
        // 多张参考图时身份图被编到更后面，这句话就是假的 —— 写出来让模型知道真正的编号。
        // 没有身份图时这个编号是产品图或根本不存在，就不写。
        var identityRef = $"@image{styleFirst + styleCount}";
        if (identityCount > 0 && identityRef != "@image3")
        {
            replicate += "\n本次请求里的身份图（脸 / 五官 / 发型）是 " + identityRef + "（模板里的 @image3 就指它）。";
        }
        return $"【本张动作口径 · 第 {index} / {total} 张】\n" + scenePairing + replicate;
    }

    /// <summary>编号段 → "@image2 @image3"；count 不大于 0 时写「（无）」。</summary>
    public static string Markers(int first, int count)
    {
        // Markers(2, 3) gives "@image2 @image3 @image4".
        return count <= 0 ? "（无）" : string.Join(" ", Enumerable.Range(first, count).Select(n => $"@image{n}"));
    }

    /// <summary>把图片按照「先模特图、再底片、再身份图、最后产品图」的顺序整理成最终提交顺序，空路径跳过
    /// —— 上传顺序就是 @image1…@imageN 的编号。</summary>
    public static IReadOnlyList<string>
        OrderImages(
            IEnumerable<string> modelImages,
            IEnumerable<string> styleImages,
            string? identityImage,
            IEnumerable<string>? productImages = null
        )
    {
        // Blank paths are skipped, which shifts every later number: models ["a", ""] with one
        // scene make that scene @image2, so Roles must count only non-blank paths.
        var ordered = new List<string>();
        ordered.AddRange(modelImages.Where(p => !string.IsNullOrWhiteSpace(p)));
        ordered.AddRange(styleImages.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Added only when present, so with no identity image the products follow the scenes
        // directly, matching an IdentityCount of 0.
        if (!string.IsNullOrWhiteSpace(identityImage)) ordered.Add(identityImage);
        if (productImages is not null) ordered.AddRange(productImages.Where(p => !string.IsNullOrWhiteSpace(p)));
        return ordered;
    }

    /// <summary>特征文字的禁词表。数组为空 = 不拦截。</summary>
    public static readonly string[] ForbiddenWords =
    {
    };
}
