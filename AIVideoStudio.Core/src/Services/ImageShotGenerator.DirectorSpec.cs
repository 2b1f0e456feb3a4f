/*
 * Sends reference photos to a vision model and turns its JSON answer into replication references,
 * and turns a director's raw answer into a generation spec. The analysis method changes the base
 * system prompt to fit restyle and motion-variant modes, adds mode-specific instruction blocks,
 * saves the raw answer beside the analysis files, and parses it. Its ExecutionCheck runs the same
 * parse as the final step, so an answer the check accepts is the one parsed at the end. Director
 * compilation tries a locally repaired compile first. It throws on an identity conflict and
 * otherwise falls back to a built plan. CheckDirectorResponse runs the same compile as a pass/fail
 * check.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class ImageShotGenerator
{
    /// <summary>
    /// Returns the result of ReplicationReferenceAnalysis.Parse on the model's answer; any
    /// exception from that final parse reaches the caller.
    /// </summary>
    private async Task<IReadOnlyList<ReplicationReference>> AnalyzeReplicationReferencesAsync(
        ImagePoseSource candidate,
        string key,
        bool restyle,
        bool motionVariants,
        int variantCount,
        ModelPhotoGenerationSpec spec,
        string[] paths,
        string analysisDirectory,
        string user,
        string[] analysisPaths,
        IReadOnlyList<string> hashes,
        CancellationToken ct)
    {
        // The output budget grows with the number of paths and variants, then is clamped between
        // 16000 and 32000. For 3 paths with restyle and 4 variants, 3*4500 + 4*600 = 15900, which
        // is raised to 16000. For 8 restyle paths, 36000 is capped at 32000.
        var client = new VisionModelClient(_http, _log)
        {
            MaxOutputTokens = Math.Min(
                32000,
                Math.Max(16000, paths.Length * (restyle ? 4500 : 2500) + (motionVariants ? variantCount * 600 : 0))),
            ExecutionCheck = answer =>
            {
                // Returning null accepts the answer, and a string carries the parse or validation
                // message back to the client.
                try
                {
                    // Uses the same arguments as the final Parse call, so the check and the result
                    // agree on the variant count and restyle flags.
                    foreach (var candidateReference in ReplicationReferenceAnalysis.Parse(
                        answer, hashes, restyle, motionVariants ? variantCount : 0, restyle, spec))
                    {
                        // Each parsed reference's background must also pass the
                        // photography-description rules for this spec.
                        PhotoSourceContracts.ValidatePhotographyDescription(candidateReference.Background, spec);
                    }
                    return null;
                }
                catch (Exception ex) when (ex is VideoStudioException or FormatException)
                {
                    return ex.Message;
                }
            },
            ReviewOutput = false
        };
        // Extra request fields are sent alongside the standard options. Temperature is fixed at
        // 0.1 here.
        var extra = new Dictionary<string, object?> { ["temperature"] = 0.1 };
        // The model-id prefix test ignores case, but the provider id must equal "ark" exactly.
        if (candidate.ModelId.StartsWith("qwen", StringComparison.OrdinalIgnoreCase)
            || candidate.ProviderId == "ark")
        {
            extra["thinking"] = new { type = "disabled" };
        }

        // All replacements below use ordinal matching. If the base prompt lacks a phrase, Replace
        // leaves the text unchanged without any error.
        var systemPrompt = ReplicationReferenceAnalysis.SystemPromptFor(spec);
        // In both modes, the phrase saying every attachment is a photography base is narrowed to
        // the leading attachments. Restyle marks the trailing attachments as products used only
        // for identification. Otherwise they are client material that supplies only the marked
        // products and characters.
        if (restyle)
        {
            systemPrompt = systemPrompt.Replace(
                "所有附图都是摄影底图",
                "前面的摄影参考附图是摄影底图；后面的上传商品仅用于商品识别",
                StringComparison.Ordinal);
        }
        else
        {
            systemPrompt = systemPrompt.Replace(
                "所有附图都是摄影底图",
                "前面的摄影参考附图是摄影底图；后面的客户素材仅提供其标记的商品与人物角色，不作为摄影底图",
                StringComparison.Ordinal);
        }
        // Rewrites the Chinese and English "no new poses" clauses so the base pose fields stay
        // exact and small motion changes go only into variants.
        if (motionVariants)
        {
            systemPrompt = systemPrompt
                .Replace(
                    "不创造新动作",
                    "原动作字段不创造新动作，轻微变化仅写在variants中",
                    StringComparison.Ordinal)
                .Replace(
                    "不设计动作变化",
                    "原动作字段不设计动作变化；仅在variants中按商品保护区域设计轻微动作变化",
                    StringComparison.Ordinal)
                .Replace(
                    "Do not create new poses or variations.",
                    "Keep all base pose fields exact; small motion changes belong only in variants and must preserve the protected product region and original contacts.",
                    StringComparison.Ordinal);
        }
        // The system prompt is followed by an optional restyle block that requires a restyling
        // object per reference, and an optional motion block that fixes the JSON layout with
        // target_region and per-shot variants. The images sent are analysisPaths, not paths.
        // JsonObject asks for a JSON object answer.
        var answer = await client.WritePromptAsync(
            new VisionModelOptions(candidate.BaseUrl, candidate.ModelId, key, extra) { JsonObject = true },
            systemPrompt + (restyle
                ? "\n本任务另需同风格重新搭配。前面附图是摄影参考，与reference_id一一对应；" +
                  "后面明确标为商品的附图只提供需要锁定的商品，不是摄影参考，不能生成额外reference_id。\r\n" +
                  "保留前述动作、构图等字段的几何描述规则；另外每条references必须增加restyling对象：\r\n" +
                  "{\"target_garments\":\"实际上传商品的类别、版型、结构、颜色、洗水与材质，区分同款多角度和不同商品\", " +
                  "\"style\":\"上传商品特征对应的搭配依据\", \"outfit\":\"服装来源完整衣物及原穿着层次\", " +
                  "\"replacements\":\"仅鞋包帽眼镜首饰等配件的同风格换款方案\"}。\r\n" +
                  "四个字段必须非空、中文可执行描述，每个不超过1600字。" +
                  "此对象分析完整衣物及配件的外观，但换款权限只限配件，前述几何字段仍不包含穿搭外观。\r\n" +
                  "不只写复古、街头等笼统标签。分析可见单品类别、轮廓、松紧与长度比例、层次、材质质感、色彩与明暗关系、视觉量感。" +
                  "鞋子入画时必须分析鞋型、鞋头、鞋底厚度、材质与裤脚衔接；未入画则明确未入画，不设计或补出鞋子。\r\n" +
                  "上传商品是不可改变的主体：只把它替换到参考对应位置，保留商品版型、颜色、纹理、洗水、缝线、口袋和标识。" +
                  "不能为贴近参考而改造商品。\r\n" +
                  "【商品与参考服装逐项对比】\r\n" +
                  "先独立读取后面明确标为上传商品的附图，确认正面、背面、细节属于同款还是不同商品。" +
                  "target_garments中的商品事实仅来自这些商品图，摄影参考里原来穿的对应衣物不能提供商品结构。\r\n" +
                  "按实际可见证据逐项描述：版型与长度、腰头或领口、门襟与扣件、口袋数量形状位置、拼接分片、缝线走向和连接位置、" +
                  "面料纹理、颜色与洗水分布、印花标识。区分结构缝线与随姿势产生的褶皱。不确定或被遮挡的部分明确说明，不能用参考衣物补全。\r\n" +
                  "【裤装腰头与抽绳】\r\n" +
                  "商品是裤子、短裤或半裙时，放大看清每一张商品图的腰头，包括把腰头撑开、翻出或从里面拍的图。" +
                  "写明腰头是哪一种：宽平条、整条松紧褶皱条、带皮带襻和纽扣或拉链的结构腰头；" +
                  "褶皱只在上一道还是整条都有。有抽绳时写明抽绳从哪里出来：" +
                  "「从腰头外面出来」指绳穿过腰头外侧的气眼或孔，或在腰头下方的中缝钻出、绳头垂在前面；" +
                  "「从腰头里面出来」指绳在腰头内侧，只有把腰头撑开或从里面才看得到，腰头外侧看不到绳。" +
                  "没有抽绳就明确写没有。不能只写「松紧腰」或「抽绳」，也不能凭想象补一条绳。" +
                  "抽绳按腰头合上的那张图（正常穿着或平铺）判断：绳头明显垂在前面就是「从腰头外面出来」，" +
                  "即使另一张图把腰头撑开、展示绳从里面出来；只有合上的图在外侧完全看不到绳，才算「从腰头里面出来」。" +
                  "腰头种类按最清楚的那张图判断：宽平条只在上一道有细褶不算整条褶皱的松紧带；窄的松紧带整条都是褶皱才是。\r\n" +
                  "【可见结构线完整核验】\r\n" +
                  "在概括商品类别之前，沿商品正面、背面每条清晰可见的结构线逐段追踪其起点、终点、走向、连接关系：它连接腰头、口袋边缘、门襟、分片、侧边还是下摆，" +
                  "是否跨过中部并继续延伸，左右是否对应。分别记录外轮廓边缘与位于衣片内部的结构线；不能把衣片内部的纵向拼接线统一简化为侧缝，也不能把连续结构线只描述成口袋装饰。\r\n" +
                  "同时核对口袋开口与袋体的位置、深度、弧度及其与结构线的连接。正背面互相校验，但背面结构不能代替正面结构。" +
                  "把已确认的关键结构线及口袋关系明确写进target_garments，说明穿到人体后仍需保留其走向和连接，仅允许随姿势产生自然透视与弯曲。\r\n" +
                  "输出前重新检查商品图：类别名称不能替代细节证据，“常规”“传统五袋”“仅有普通侧缝”等概括必须有图像依据；" +
                  "如果存在特殊口袋、分片或贯穿衣片的结构线，不得用常规款描述覆盖。未看清的线注明不确定，不把褶皱或洗水边界当作缝线，也不预设任何商品必有某种结构。\r\n" +
                  "target_garments仍是一个字符串，但必须依次写四段并保留段名：" +
                  "【商品正面证据】、【商品背面证据】、【参考原款差异】、【穿着后必须保留】。" +
                  "前两段只读取明确标记的商品图；第三段单独读取摄影参考并比较，不能倒灌到前两段；第四段汇总前两段中实际可见的结构。" +
                  "没有提供对应视角时写“未提供，不能判断”。不得省略差异段或把整段替换成一般商品简介。\r\n" +
                  "然后对照本张摄影参考中将被替换的原衣物，把实际可见的关键差异写进target_garments：" +
                  "分别说明上传商品必须保留的结构，以及参考原款不可带入的结构。不能只写“有拼接”“侧边缝线”“同类牛仔裤”等笼统描述，也不能把两款结构混合。\r\n" +
                  "这些差异随本次素材变化；未见到的差异不猜测，不固定某种缝线、口袋或鞋款。" +
                  "replacements应以这份商品识别为前提，只为可见鞋包帽眼镜首饰等配件设计同风格换款；" +
                  "所有服装来源的外套、内搭、上衣、裤子和裙子保持原款、颜色、类别及穿着层次，不能把上传商品当成参考原款而略过替换。\r\n" +
                  "人体关节几何与衣物形态分开：参考仅决定站姿、关节、重心、脚的位置与接触关系，商品图决定衣物结构、版型、长度和材质。" +
                  "褶皱、垂坠、遮挡及裤脚与鞋面的衔接按真实商品在该姿势下自然重建，不能锁定参考原衣物的轮廓、堆叠或拼接。保持景别和身体姿势不等于保留参考原衣物。\r\n" +
                  "只有鞋包帽眼镜首饰等配件换为同类型不同款式，不能改变任何衣物，围绕上传商品推导协调的轮廓、材质方向、色彩关系与视觉量感；不能照搬原款，参考中的原单品用于比较新旧差异，不能替代商品搭配依据。\r\n" +
                  "【搭配决策的商品优先规则】\r\n" +
                  "上传商品的版型、颜色、洗水、结构和质感决定搭配方向；参考图提供摄影条件、实际人物条件和原款比较。不能把参考原服装的风格标签直接当作商品的风格。" +
                  "style必须写出至少两个商品可见特征如何支持本次搭配，不能只列复古、街头等标签。\r\n" +
                  "搭配服务于上传商品，结合实际人物和画面比例推导配件；不能新增或改变上衣、内搭、裤子、裙子等衣物，不套固定鞋子、配色、性别或通用预设。" +
                  "不得从产品图单独推断人物性别；人物由选定身份来源决定，不用搭配换款改变人物。\r\n" +
                  "restyling增加items数组，每项含role/item/detail/is_product/reference_item/visible_changes。role是实际单品类别，item是唯一确定的新款，detail是具体细节。" +
                  "所有来源衣物都视为不可改变的商品锁定is_product=true；仅鞋包帽眼镜首饰等配件is_product=false，reference_item描述参考原款，visible_changes至少两条真实可见变化，其中至少一条涉及款式、轮廓或结构；不能只换隐藏品牌、不可见细节或猜测材质。鞋子入画时也必须写独立换款方案与变化，不得保留原鞋或仅说“换同类鞋”。不要求原鞋头、鞋底厚度、配色逐项不变，但新鞋需契合商品与整体搭配。未入画的单品不新增。\r\n" +
                  "items与outfit/replacements保持一致，全部shot沿用这一套搭配。" +
                  "输出前逐件核对新旧差异，不确定的商品细节说明不确定，不能凭空补全。\r\n" +
                  "身份选择独立于搭配；几何字段记录原动作，背景、机位、光线与裁切保持该参考原样。" +
                  "没有入画的身体、配饰和单品不新增，不增加道具，不复刻水印文字。"
                : "")
            + (motionVariants
                ? "\n字段层级必须严格如下：{\"references\":[{\"reference_id\":\"指定ID\",\"pose\":\"原动作\",\"framing\":\"构图\",\"camera\":\"机位\",\"gaze\":\"视线\",\"expression\":\"表情\",\"background\":\"背景\",\"props\":\"道具\",\"restyling\":{\"target_garments\":\"商品\",\"style\":\"风格依据\",\"outfit\":\"可见搭配\",\"replacements\":\"确定的一套换款方案\",\"target_region\":\"lower_body\",\"variants\":[{\"shot\":1,\"hands\":\"保持参考原样\",\"legs\":\"保持参考原样\"}]}}]}。target_region与variants都放在restyling对象里面，不放在references记录外层。variants按实际shot分配填全，不照抄示例数量。\r\n" +
                  "多张轻微裂变仅写在restyling.variants中，不修改前述原动作字段。增加target_region字段，按上传商品实际类别填写：裤装/裙装为lower_body，上衣/外套为upper_body，整套或连体为full_body，无法确定为unknown；多个商品跨上下装则full_body，不依赖参考原裤子的类别判断。\r\n" +
                  "用户会提供每个reference_id对应的shot编号列表。生成多张时restyling.variants必须逐一覆盖属于本参考的shot，不能遗漏、重复或混用其他参考；单张输出variants为空数组。\r\n" +
                  "每条格式：{\"shot\":指定整数,\"hands\":\"可见双手的完整状态（以人物自身左右标注）或保持参考原样\",\"legs\":\"可见双腿的完整状态或保持参考原样\"}。每个描述非空，不超过400字。\r\n" +
                  "第1张保留参考原动作，hands与legs均填“保持参考原样”。其余张在同一风格与搭配下设计可辨别但轻微的不同动作，不是大幅换姿势。\r\n" +
                  "lower_body：legs必须逐字填“保持参考原样”；锁定人体腿部、脚尖、膝部、双脚间距与重心，只轻微变化入画的手部，不遮挡裤腰、口袋等商品卖点。腿部动作保持不变不代表锁定参考原裤子的版型、缝线、褶皱或裤脚堆叠；衣物形态按上传商品自然重建。\r\n" +
                  "upper_body：允许入画的手部小幅位置变化、腿部轻微膝部放松或脚尖角度微调；不转身、不迈大步、不坐蹲、不交叉腿、不改变主体轮廓，不遮挡上衣细节或改变衣物开合层次。\r\n" +
                  "full_body/unknown：hands和legs均填“保持参考原样”。不可见或动作空间不足的手脚同样保持参考原样，不能为了变化补出画面外的手脚。\r\n" +
                  "搭配换款方案对同参考的全部shot保持一致，只做允许的动作轻微裂变；构图、裁切、机位、背景、光线、身份、头部、表情不变，搭配风格按上传商品分析方案执行。\r\n"
                  + "输出完整性检查：每条reference的restyling内必须同时包含target_garments、style、outfit、replacements、target_region、variants。variants条数和shot编号必须与用户分配完全一致；不能因为摄影分析更详细而省略动作方案。所有原动作与轻微变化都必须来自同一选定摄影画面，不能把拼版小图作为动作变化来源。"
                : ""),
            user,
            analysisPaths,
            ct).ConfigureAwait(false);
        // Keeps letters, digits and hyphens and turns every other character into an underscore.
        // For example, provider "ark" and model "qwen2.5/vl:7b" give "ark-qwen2_5_vl_7b".
        var safeName = new string(($"{candidate.ProviderId}-{candidate.ModelId}").Select(c =>
            char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        // A failed save caused by I/O or permissions is only logged, and parsing goes on. Other
        // exceptions, such as cancellation, still propagate.
        try { await File.WriteAllTextAsync(Path.Combine(analysisDirectory, $"response-{safeName}.txt"), answer, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke($"复刻参考分析返回内容未能保存（{safeName}），继续校验分析结果。");
        }
        return ReplicationReferenceAnalysis.Parse(
            answer,
            hashes,
            restyle,
            motionVariants ? variantCount : 0,
            restyle,
            spec);
    }

    /// <summary>
    /// Has three outcomes: a compiled or repaired spec, a thrown validation error on identity
    /// conflict, or a fallback plan built from the same raw answer.
    /// </summary>
    private ModelPhotoGenerationSpec CompileDirectorSpec(string raw, ModelPhotoGenerationSpec spec, ImageShotPlan plan)
    {
        // A non-null result means compilation succeeded. The repaired flag reports whether local
        // fixes were needed to get there.
        var compiled = DirectorResponseRepair.CompileWithRepair(raw, spec, plan.Roles, out var repaired, out var error);
        if (compiled != null)
        {
            if (repaired)
            {
                _log?.Invoke("导演返回缺少部分格式字段，已本地修复后继续生成。");
            }
            return compiled;
        }
        // An identity conflict is never replaced by the fallback plan. It is recorded if a
        // validation log is current and then thrown, with a default message when the compiler gave
        // no error text.
        if (DirectorFallbackPlan.HasIdentityConflict(spec, plan.Roles, raw))
        {
            ImageValidationLog.Current?.Record(
                "director_identity_conflict",
                error ?? "Director identity conflict; preserve the configured identity and use record-only execution.");
            throw PhotoCreativeValidator.Invalid(
                error ?? "Director identity conflict; preserve the configured identity and use record-only execution.");
        }
        // When no validation log is current, one is created for the plan's output directory and
        // disposed when the block ends. When one already exists, the using holds null, so the
        // caller's log is left open.
        using (ImageValidationLog.Current == null ? new ImageValidationLog(plan.OutputDirectory, _log) : null)
        {
            _log?.Invoke("导演方案未通过校验，已使用安全兜底方案继续生成。原因：" + (error ?? "未知"));
            ImageValidationLog.Current?.Record("director_fallback", "导演方案未通过校验，已使用安全兜底方案继续生成。");
            // The stage callback is optional and is skipped when it is not set.
            plan.OnStageChanged?.Invoke("导演方案格式异常，已改用安全方案继续生成。");
            return DirectorFallbackPlan.Build(spec, plan.Roles, raw);
        }
    }

    /// <summary>
    /// Repeats the compile from CompileDirectorSpec and discards the spec. It returns null when the
    /// compile, including any repair, succeeds, and otherwise returns the compiler's error text.
    /// </summary>
    private static string? CheckDirectorResponse(string value, ModelPhotoGenerationSpec spec, ImageShotPlan plan)
    {
        if (DirectorResponseRepair.CompileWithRepair(value, spec, plan.Roles, out _, out var error) != null)
        {
            return null;
        }
        return error;
    }

    /// <summary>
    /// Compresses the asset into a "source-{index}" path inside the given directory. It passes 1280
    /// when Role is exactly "photography" and 4096 for every other role. The label comes from the
    /// same index and roles.
    /// </summary>
    private AnalysisMedia PrepareDirectorMedia(
        ModelPhotoAsset asset,
        int index,
        string directory,
        ModelPhotoGenerationSpec spec,
        ImageShotPlan plan)
    {
        return AnalysisMedia.Image(
            ImageCompressor.PrepareForAnalysis(
                asset.Path,
                Path.Combine(directory, $"source-{index}"),
                _log,
                asset.Role == "photography" ? 1280 : 4096),
            DirectorModeSinglePass.MediaLabel(spec, plan.Roles, index));
    }
}
