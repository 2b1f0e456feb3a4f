/*
 * Builds the text prompt and the ordered image list for one model-photo generation request. A
 * template, either an override looked up by name and validated or the built-in default, holds
 * seven {{placeholder}} variables. Render gives each role's URL an @imageN reference, merging
 * identical URLs into one entry, fills the placeholders, and then rewrites, prefixes and suffixes
 * the text depending on accessory source, replication, identity crop, action reference and random
 * identity. Product capture mode is handed to ProductPhotoPromptRenderer instead. The result holds
 * the final prompt after ImageOutputPolicy.Apply, plus the images in @image order with their
 * source indices and role lines.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ModelPhotoPromptRenderer
{
    /// <summary>
    /// Option prompt names that ResolveTemplate looks up; which one is used depends on whether the
    /// pose replicates the reference.
    /// </summary>
    public const string NewPoseTemplateName = "model_photo_create_v2";

    public const string ReplicateTemplateName = "model_photo_replicate_v2";

    /// <summary>
    /// Built-in template containing all seven placeholders ValidateTemplate requires; only its
    /// closing sentence differs between replicate and new-pose mode.
    /// </summary>
    public static string DefaultTemplate(bool replicate)
    {
        return """
        【模特照生成契约 v2】
        编辑摄影参考 {{photography}}，输出一张真实的商业模特照片。
        {{roles}}

        【人物】
        最终人物身份、人脸、发型、发色与可见身份特征仅来自 {{identity}}。
        服装来源中的其他人物不提供身份。身份图能体现体型时保持其合理比例；只提供头像时自然补全画面内可见的身体，不照搬服装来源的体型、轮廓或姿势。

        【服装搭配】
        服装版型、结构、材质、颜色与完整穿着层次来自 {{garments}}。外套必须保留在最外层，不得只剩内搭；画面可见范围内的下装、鞋、包和穿搭不得无故遗漏或换成类似款。完整替换穿搭不等于把全部单品展示在画面里。
        {{details}}
        {{outfit}}

        【摄影与动作】
        背景、环境、光线与照片质感来自 {{photography}}。不借用服装素材的背景或原人物动作。
        {{pose}}
        杯子、扶手等动作场景道具按本张摄影参考保留。若参考持包而穿搭提供了包，只替换包的外观，保持参考中的握持侧、手臂关系；来源没有替换包时可保留参考包作为动作道具。不要为了展示单品改变复刻的左右手或腿部重心。

        【成片】
        人体、头颈、手脚、服装遮挡与光线自然协调。不是搬入服装素材里整个人的轮廓，也不是剪贴换脸。
        只输出一张照片。无文字、白底搭配板、展示格、拼贴边框。
        """ + (replicate ? "\n本任务只复刻本张摄影参考，不另设计动作。" : "\n本任务按本张动作方案拍摄，不要求复刻参考原姿势。");
    }

    /// <summary>
    /// A missing or whitespace-only override falls back to the default without validation.
    /// Otherwise the override is validated, inside ImageValidationLog.Current.Check under the
    /// "template" key when a log is active, or directly so an invalid template throws, and is
    /// returned unchanged.
    /// </summary>
    public static string ResolveTemplate(AnalysisOptionSet? options, bool replicate)
    {
        var template = options?.TryGetPrompt(replicate ? ReplicateTemplateName : NewPoseTemplateName);
        if (string.IsNullOrWhiteSpace(template))
        {
            return DefaultTemplate(replicate);
        }

        var log = ImageValidationLog.Current;
        if (log != null)
        {
            log.Check("template", () => ValidateTemplate(template));
        }
        else
        {
            ValidateTemplate(template);
        }
        return template;
    }

    public static void ValidateTemplate(string template)
    {
        foreach (var required in new[] { "roles", "photography", "identity", "garments", "details", "outfit", "pose" })
        {
            if (!template.Contains("{{" + required + "}}", StringComparison.Ordinal))
            {
                throw new VideoStudioException("模特照模板版本不兼容，请联系管理员更新。", "ModelPhotoTemplateInvalid");
            }
        }

        if (Regex.IsMatch(template, @"@image[0-9]+", RegexOptions.IgnoreCase))
        {
            throw new VideoStudioException("模特照模板包含固定图片编号，请联系管理员更新。", "ModelPhotoTemplateInvalid");
        }

        // The non-greedy group captures each placeholder name separately, so "{{a}} {{b}}" yields
        // "a" and "b" rather than one span.
        foreach (Match match in Regex.Matches(template, @"\{\{(.*?)\}\}"))
        {
            if (!new[] { "roles", "photography", "identity", "garments", "details", "outfit", "pose" }.Contains(match.Groups[1].Value))
            {
                throw new VideoStudioException("模特照模板存在未识别变量，请联系管理员。", "ModelPhotoTemplateInvalid");
            }
        }
    }

    public sealed record Rendered(string Prompt, IReadOnlyList<string> Images, IReadOnlyList<int> SourceIndices, IReadOnlyList<string> Roles);

    /// <summary>
    /// The urls layout implied by the indexing below is body images first, then StyleCount
    /// photography references, then IdentityCount identity images, then ProductCount product
    /// images, so urls.Count must equal roles.Total.
    /// </summary>
    public static Rendered Render(
        ImagePromptMaster.Roles roles,
        IReadOnlyList<string> urls,
        ImagePose pose,
        string? template = null,
        ModelPhotoAccessorySource accessorySource = ModelPhotoAccessorySource.Legacy,
        string? identityCropUrl = null,
        bool allowGarmentOnlyIdentity = false,
        bool? outfitHasPerson = null,
        bool identityPresenceReviewed = false,
        string? actionReferenceUrl = null,
        int actionSourceIndex = -1,
        string? actionOrientation = null,
        bool styleGrooming = false,
        string? randomIdentityProfile = null)
    {
        // Product mode returns before the role checks, so those checks apply only to model photos.
        if (roles.CaptureMode == PhotoCaptureMode.Product)
        {
            return ProductPhotoPromptRenderer.Render(roles, urls, template);
        }
        if (!roles.IsValid || roles.StyleCount < 1 || urls.Count != roles.Total)
        {
            throw new VideoStudioException("模特照素材角色与实际图片不一致，请重新选择。", "ModelPhotoRolesInvalid");
        }

        var randomIdentity = !string.IsNullOrWhiteSpace(randomIdentityProfile);

        // Restyle requires a replicating pose with a valid Restyling analysis, because both are
        // read unconditionally later for the outfit, pose and final constraint text.
        var replicateStyle = accessorySource == ModelPhotoAccessorySource.Restyle;
        if (replicateStyle && (!pose.Replicate || pose.Restyling is not { IsValid: true } restyling))
        {
            throw new VideoStudioException("同风格搭配分析不完整，请先重新准备。", "ReplicationReferenceAnalysisInvalid");
        }

        // Parallel lists indexed by @image position minus one: URL, first source index seen, and
        // distinct labels.
        var images = new List<string>();
        var originalIndices = new List<int>();
        var labels = new List<List<string>>();

        string Add(int index, string label)
        {
            var url = urls[index];
            return Add2(url, index, label);
        }

        // Looks URLs up with ordinal comparison, so a URL used in two roles gets one @image number
        // with both labels. Example: with the outfit as identity source and OutfitIdentityIndex 0,
        // urls[0] is already @image1 as a body image, so the identity Add returns @image1 and
        // appends its label.
        string Add2(string url, int index, string label)
        {
            var existing = images.FindIndex(u => string.Equals(u, url, StringComparison.Ordinal));
            if (existing < 0)
            {
                existing = images.Count;
                images.Add(url);
                originalIndices.Add(index);
                labels.Add(new());
            }
            if (!labels[existing].Contains(label))
            {
                labels[existing].Add(label);
            }
            return "@image" + (existing + 1);
        }

        // Adding the photography reference first makes it @image1 in replicate mode; the style Add
        // below then reuses that number. Example: BodyCount 1, StyleCount 1 gives urls[1] as
        // @image1 and urls[0] as @image2.
        if (pose.Replicate)
        {
            Add(roles.BodyCount, "本张摄影参考");
        }
        var body = Enumerable.Range(0, roles.BodyCount).Select(i => Add(i, "")).ToArray();
        var style = string.Join("、", Enumerable.Range(0, roles.StyleCount).Select(i => Add(roles.BodyCount + i, roles.StyleCount > 1 ? "整组风格参考" : "本张摄影参考")));
        // Garment-only mode needs a reviewed identity check, explicit permission, the outfit as
        // identity source and outfitHasPerson exactly false; null does not qualify.
        var garmentOnlyOutfitSource = !randomIdentity && identityPresenceReviewed && allowGarmentOnlyIdentity && roles.IdentitySource == ModelPhotoIdentitySource.Outfit && outfitHasPerson == false;
        // Since garmentOnlyOutfitSource already requires outfitHasPerson false, the last clause
        // just turns off the crop in garment-only mode. A crop is also never used for random
        // identity or photography-sourced identity.
        var photoFaceCrop = !randomIdentity && !string.IsNullOrWhiteSpace(identityCropUrl) && roles.IdentitySource != ModelPhotoIdentitySource.Photography && !(garmentOnlyOutfitSource && outfitHasPerson != true);
        // Random identity adds no image; any other source value throws.
        var identity = randomIdentity ? "RANDOM IDENTITY profile（无身份参考图）" : roles.IdentitySource switch
        {
            ModelPhotoIdentitySource.Outfit => Add(roles.OutfitIdentityIndex, photoFaceCrop ? "人物原图" : garmentOnlyOutfitSource ? "服装来源（不强制提供人物身份）" : "选定人物身份"),
            ModelPhotoIdentitySource.Photography => Add(roles.BodyCount, "选定人物身份"),
            ModelPhotoIdentitySource.Specified => Add(roles.BodyCount + roles.StyleCount, photoFaceCrop ? "人物原图" : "选定人物身份"),
            _ => throw new ArgumentOutOfRangeException(nameof(roles))
        };
        // First product position in urls, after body, style and identity images.
        var productIndexStart = roles.BodyCount + roles.StyleCount + roles.IdentityCount;
        var product = new List<string>();
        var accessory = new List<string>();
        string? outfitBase = null;
        // Each product goes into exactly one bucket: the index equal to OutfitProductIndex becomes
        // the outfit board, indices in AccessoryProductIndices become accessories, and the rest
        // are detail images.
        for (var i = 0; i < roles.ProductCount; i++)
        {
            if (i == roles.OutfitProductIndex)
            {
                outfitBase = Add(productIndexStart + i, "完整搭配白底板");
            }
            else if (roles.AccessoryProductIndices.Contains(i))
            {
                accessory.Add(Add(productIndexStart + i, "用户指定搭配品"));
            }
            else
            {
                product.Add(Add(productIndexStart + i, "对应服装产品细节"));
            }
        }

        // The crop is not an element of urls, so it is recorded with source index urls.Count, one
        // past the last valid index. Because Add2 appends it last, it takes the next @image
        // number.
        var identityRule = randomIdentity
            ? randomIdentityProfile!.Trim()
            : photoFaceCrop
            ? Add2(identityCropUrl!, urls.Count, "选定人物身份（原图裁剪）")
            : identity;
        // An action reference needs both a non-blank URL and a non-negative source index;
        // otherwise it is left out entirely.
        var actionImage = string.IsNullOrWhiteSpace(actionReferenceUrl) || actionSourceIndex < 0
            ? null
            : Add2(actionReferenceUrl, actionSourceIndex, "动作白模参考（只提供动作）");
        var explicitAccessoryRule = accessory.Count == 0 ? "" : $"\n用户指定搭配品 {string.Join("、", accessory)} 必须在构图可见范围内实际穿戴或拿在手上，保留各单品的颜色、材质、形状和标识；同类别原有配饰由选定单品替换，不叠加重复。不替换主服装，不复制单品图背景、展示格或人物身份。选定搭配品优先于摄影参考及自动重新搭配的同类别单品。";

        // Built after the last Add call, so every image, including crop and action reference, has
        // a role line.
        var roleInstructions = labels
            .Select((label, i) => $"@image{i + 1}：{string.Join("、", label)}")
            .ToList();
        var identityPromptRule = identityRule;
        if (randomIdentity)
        {
            identityPromptRule += "。\n本次没有身份参考图：脸型、五官、年龄、肤色、发型和发色只来自这份 RANDOM IDENTITY 档案；不能借用服装来源、摄影参考或任何其他图里的人物身份，不能混合两个人。";
        }
        else if (roles.IdentitySource == ModelPhotoIdentitySource.Specified)
        {
            identityPromptRule += styleGrooming
                ? "。\n头像仅用于脸部、发色和身份特征；发型长度、形状、分缝和妆造按本任务保存的风格方向。不得复制头像中的头部大小、镜头距离、身体比例、构图或姿势。头身比例、人物画面占比和身体补全只由摄影参考决定"
                : "。\n头像仅用于脸部、发型、发色和身份特征；不得复制头像中的头部大小、镜头距离、身体比例、构图或姿势。头身比例、人物画面占比和身体补全只由摄影参考决定";
        }
        // The with-expression copies the pose and overrides only Gaze, so the original pose stays
        // unchanged for the replicate and restyle branches.
        var actionPose = pose with { Gaze = actionImage == null
            ? pose.Gaze
            : "跟随白模头部朝向；白模为侧面或背面时，不得把身体或头转回镜头。" };
        var poseBlock = actionPose.ToPromptBlock();
        if (actionImage != null)
        {
            // Keeps everything from the first newline onward and replaces only the first line of
            // the pose block with the action-copy direction. A single-line block is replaced
            // completely.
            var cueEnd = poseBlock.IndexOf('\n');
            var direction = new[]
            {
                "动作 / 姿态：复刻 ",
                actionImage,
                " 的肢体动作（躯干与肩线朝向、手臂和手的位置、腿部支撑、重心与双脚间距）；允许为适配服装和现场微调手、头向、表情、景别与衣褶。只取动作，不取白模的背景、光线、机位、身份、脸、头型、身体材质、服装、鞋或配饰；背景与光线只来自 ",
                style,
                "，身份只来自 ",
                identityRule,
                "，服装只来自服装来源。若动作露出双脚但所选来源没有可靠鞋履证据，改为脚踝以上取景，不新增鞋。",
                cueEnd < 0 ? "" : poseBlock[cueEnd..],
            };
            poseBlock = string.Concat(direction);
        }
        // Body references go through Distinct because duplicate URLs yield repeated @image
        // numbers. Details and outfit fall back to fixed sentences when no product or outfit board
        // exists.
        var replacements = new Dictionary<string, string>
        {
            ["roles"] = string.Join("\n", roleInstructions),
            ["identity"] = identityPromptRule,
            ["photography"] = style,
            ["garments"] = string.Join("、", body.Distinct()),
            ["details"] = (product.Count == 0 ? "未提供产品细节图，不虚构看不到的商品结构。" : $"产品细节 {string.Join("、", product.Distinct())} 只补充对应服装的面料、版型、纹理、缝线与结构，不代表另一套衣服。") + explicitAccessoryRule,
            ["outfit"] = outfitBase is null
                ? "未导入整套搭配，沿用服装来源的完整穿搭，不把多张摄影参考的配饰混合。"
                : $"{outfitBase} 是本次独立的整套搭配白底板，不是摄影参考或普通细节图。使用其中命名的补充穿搭、鞋、包和配饰；主衣物以服装参考为准。单品穿戴在身上，不把展示格画进成片。",
            ["pose"] = !pose.Replicate
                ? "使用本张新动作方案（替代参考图原动作）：\n" + poseBlock
                : $"""
【严格复刻：五项逐条照原样】
本张是 {style} 那一张的原样复刻，只替换人物身份和整套穿搭，不重新设计动作。下面五项必须逐项与它一致，不要自己发挥，不要用近似动作代替。
动作 / 姿态：照 {style} 那一张原样（同一个身体朝向、肩线、肩胯关系、腰部侧倾和重心；左右肩、肘、腕、手掌及手指的位置、弯曲与接触对象一致；膝盖弯曲、腿脚位置、双脚间距及脚尖方向一致）。不左右镜像，不把垂手、抬手、扶腰或触衣领改成插兜，不改变手的握持侧与接触位置。
景别 / 构图：照 {style} 那一张原样。构图、景别和裁切边界唯一来自摄影参考 {style}，优先于完整穿搭展示。严格保持参考中人物的画面占比、位置、留白，以及头部、躯干、四肢在画面边缘的裁切位置。参考展示到哪里，结果就展示到哪里，不扩大取景、不补出画面外的身体或单品。服装来源 {string.Join("、", body.Distinct())}{(outfitBase is null ? "" : " 和搭配白底板 " + outfitBase)} 只提供服装外观与搭配，不提供景别、构图或身体展示范围。鞋、包等单品只在参考构图允许的可见范围内显示，画面外的单品无需展示。
机位 / 角度：照 {style} 那一张原样（机位高度、镜头方向、俯仰角度与透视一致）。
视线 / 目光：照 {style} 那一张原样（头部朝向、倾斜角度及目光方向一致，不转成看镜头或反方向）。
表情 / 情绪：照 {style} 那一张原样（眼睛开合、嘴部状态及表情一致，人物身份仍只来自 {identityRule}）。
动作与机位唯一来源为 {style}，服装来源与搭配白底板只提供穿搭，不提供站姿、手势或人物剪影。
包按参考动作自然穿戴；参考未持包时不得为了展示包而新增抓肩带、提包或抱包的动作。服装厚度与遮挡需要自然适配，但不得移动手脚、改变关节位置或重心来适配服装。
"""
        };
        // Photography accessory source overrides the outfit text so that garments come from the
        // outfit source and all accessories come from the reference.
        if (accessorySource == ModelPhotoAccessorySource.Photography)
        {
            replacements["outfit"] = outfitBase is null
                ? "服装来源仅提供主衣物（外套、内搭、上衣和下装）及衣物层次。所有穿戴配饰的种类、数量、款式和是否出现只看本张摄影参考；服装来源中展示的配饰不带入。"
                : $"{outfitBase} 是补充主衣物的搭配白底板，仅补充衣物搭配，不提供鞋、包或其他穿戴配饰；全部配饰只取本张摄影参考。单品穿戴在身上，不把展示格画进成片。";
        }
        // Restyle overrides both outfit and pose, building the pose text from the restyling
        // analysis's MotionRule.
        if (replicateStyle)
        {
            replacements["outfit"] = "所有外套、内搭、上衣、裤子和裙子完整沿用服装来源及独立搭配板，保持类别、颜色、领口开合与层次。只对鞋包帽眼镜首饰等配件按本张同风格方案换款，不用摄影参考的衣服替换来源衣物。";
            replacements["pose"] = $"以 {style} 的原姿势为基础；景别、人物画面占比、四边裁切、机位、光线、背景、头部、视线与表情严格保持本张参考。不左右镜像，不借用商品来源人物的动作。身体展示范围与裁切唯一来自摄影参考，商品完整性不允许扩大构图。\n"
                + pose.Restyling.MotionRule(pose.RestylingMotion);
        }
        // Restyle always uses SameStyleRestyling.Template and ignores the template argument. A
        // null template falls back to the default for pose.Replicate, not to ResolveTemplate.
        var selectedTemplate = replicateStyle ? SameStyleRestyling.Template : template ?? DefaultTemplate(pose.Replicate);
        // A literal ordinal Replace, so it does nothing if the template lacks that exact sentence.
        if (accessorySource is ModelPhotoAccessorySource.Photography or ModelPhotoAccessorySource.Restyle)
        {
            selectedTemplate = selectedTemplate.Replace(
                "若参考持包而穿搭提供了包，只替换包的外观，保持参考中的握持侧、手臂关系；来源没有替换包时可保留参考包作为动作道具。",
                "穿戴配饰的外观与是否出现只由本任务所选配饰来源决定；参考只提供握持侧、手臂与接触几何关系，动作不能成为从另一来源新增配饰的理由。",
                StringComparison.Ordinal);
        }
        // Validation happens before substitution, so built-in and restyle templates must also
        // carry all seven placeholders.
        ValidateTemplate(selectedTemplate);
        // Garment-only mode rewrites the person section so the model does not have to pull a fixed
        // identity from flat garments. Some personRule texts contain {{identity}}, which is filled
        // by the substitution loop below.
        if (garmentOnlyOutfitSource && !photoFaceCrop)
        {
            var personRule = outfitHasPerson == false
                ? "服装来源未提供可用人脸，不从平铺衣物或商品展示中提取、虚构固定人物身份。生成与服装和摄影场景自然协调的模特，不额外要求人物照，不把服装展示布局当作人物体型或姿势。"
                : styleGrooming
                ? "服装来源 {{identity}} 中有清晰可用人物时沿用人脸、发色和身份特征；发型和妆造按本任务保存的风格方向；若仅有平铺衣物、商品图或无法辨认人物，则不强制从衣物中提取固定身份，生成与服装和摄影场景自然协调的模特。"
                : "服装来源 {{identity}} 中有清晰可用人物时沿用其人脸、发型和发色；若仅有平铺衣物、商品图或无法辨认人物，则不强制从衣物中提取固定身份，生成与服装和摄影场景自然协调的模特。";
            // Singleline lets the lazy match span lines from the person header up to, but not
            // including, the garment header.
            var identifiedPersonRule = new Regex(@"【人物】.*?(?=【服装搭配】)", RegexOptions.Singleline);
            const string persistentStylePersonRule = "人物身份、脸、头型和发色只来自 {{identity}}；发型长度、形状、分缝和妆造按保存的风格方向，整批同一套；未选为人物来源的风格参考不得提供身份，不能混合多人的脸。";
            var stylePersonRule = selectedTemplate.Contains(persistentStylePersonRule, StringComparison.Ordinal)
                ? persistentStylePersonRule
                : "人物身份、脸与发型只来自 {{identity}}；风格参考中的人物不得提供身份。";
            // Prefers replacing a known style-template person sentence. Otherwise it replaces the
            // first person section, falling back to the default template when none exists, which
            // discards the custom template and the replacement made above.
            if (selectedTemplate.Contains(stylePersonRule, StringComparison.Ordinal))
            {
                selectedTemplate = selectedTemplate.Replace(stylePersonRule, $"{personRule} 风格参考中的人物不提供固定身份。", StringComparison.Ordinal);
            }
            else
            {
                if (!identifiedPersonRule.IsMatch(selectedTemplate))
                {
                    selectedTemplate = DefaultTemplate(pose.Replicate);
                }
                selectedTemplate = identifiedPersonRule.Replace(
                    selectedTemplate,
                    _ => $"【人物】\n{personRule}\n\n",
                    1);
            }
            // Once identity is handled by the person rule, the replicate pose text no longer names
            // identityRule as the identity source.
            replacements["pose"] = replacements["pose"].Replace($"人物身份仍只来自 {identityRule}", "人物身份按本任务人物规则处理", StringComparison.Ordinal);
        }
        if (accessorySource is ModelPhotoAccessorySource.Photography or ModelPhotoAccessorySource.Restyle)
        {
            // Repeated here because the default-template fallback above can bring back the
            // original bag sentence; for other templates the earlier replacement has already
            // removed it.
            selectedTemplate = selectedTemplate.Replace(
                "若参考持包而穿搭提供了包，只替换包的外观，保持参考中的握持侧、手臂关系；来源没有替换包时可保留参考包作为动作道具。",
                "穿戴配饰只取本任务选定来源，参考动作只提供接触侧和关节位置，不允许从另一来源补充配饰。",
                StringComparison.Ordinal);
            if (accessorySource == ModelPhotoAccessorySource.Photography)
            {
                selectedTemplate = selectedTemplate.Replace(
                    "画面可见范围内的下装、鞋、包和穿搭不得无故遗漏或换成类似款。",
                    "画面可见范围内的主衣物与衣物层次不得无故遗漏或换成类似款。服装来源仅提供主衣物，不提供鞋、包或其他穿戴配饰。",
                    StringComparison.Ordinal);
            }
            replacements["pose"] = replacements["pose"].Replace("只替换人物身份和整套穿搭", "只替换所选人物身份、主衣物及本任务所选来源的配饰", StringComparison.Ordinal);
        }
        if (replicateStyle)
        {
            replacements["pose"] = replacements["pose"].Replace("只替换人物身份和整套穿搭", "只替换所选身份、来源完整衣物及分析方案中的同风格配件", StringComparison.Ordinal);
        }
        // All placeholders are replaced in one pass. A value that itself contains braces, or a
        // placeholder that escaped validation, is caught by the check that follows.
        foreach (var replacement in replacements)
        {
            selectedTemplate = selectedTemplate.Replace("{{" + replacement.Key + "}}", replacement.Value, StringComparison.Ordinal);
        }
        if (selectedTemplate.Contains("{{", StringComparison.Ordinal))
        {
            throw new VideoStudioException("模特照模板存在未识别变量，请联系管理员。", "ModelPhotoTemplateInvalid");
        }
        // Wraps the prompt with a base-image instruction before it and the stored replication
        // description after it, tied to the style reference.
        if (pose.Replicate && !string.IsNullOrWhiteSpace(pose.ReplicationDescription))
        {
            selectedTemplate = (replicateStyle
                    ? $"以摄影参考 {style} 为唯一编辑底图，背景、机位与裁切不变，动作只按本张轻微动作方案在允许区域变化。\n"
                    : $"以摄影参考 {style} 为唯一编辑底图，保留其动作、背景、机位和裁切。仅替换穿搭及明确选择的身份。复刻构图优先于完整单品展示。\n")
                + selectedTemplate
                + (replicateStyle ? "\n【本张参考的原动作基准；只允许本张方案明确列出的轻微变化】\n" : "\n【本张摄影底图的实际复刻描述】\n")
                + pose.ReplicationDescription
                + $"\n以上描述仅对应本张摄影参考 {style}。服装拼版仅提供服装外观，不提供人物站姿、手势、背景或景别。配饰不得引起新动作，画面外的脚鞋不得补入。";
        }
        // The responsibility block goes in front of everything built so far, and
        // ModelPhotoAccessoryPolicy's rule is appended at the end.
        if (accessorySource is ModelPhotoAccessorySource.Photography or ModelPhotoAccessorySource.Restyle)
        {
            var accessoryRule = ModelPhotoAccessoryPolicy.Render(accessorySource, style, string.Join("、", body.Distinct()));
            selectedTemplate = "【本任务素材职责：先按来源分工再复刻】\n"
                + $"{identityRule} 只提供人物身份与发型；{string.Join("、", body.Distinct())} 提供主衣物；{style} 提供动作、背景、机位和裁切。\n"
                + (accessorySource == ModelPhotoAccessorySource.Photography
                    ? $"全部穿戴配饰仅按 {style}：有则保留，没有则不出现。不要携带服装来源或人物头像的配饰。\n"
                    : $"逐件带入 {string.Join("、", body.Distinct())} 中实际可见的全部穿戴配饰，不仅限于摄影参考中已有的类别。摄影参考和人物头像没有某件配饰也不得省略来源中的那一件；在保持头部和手脚位置不变的前提下自然穿戴。只排除来源没有的配饰。\n")
                + selectedTemplate
                + accessoryRule;
        }
        if (replicateStyle)
        {
            selectedTemplate += "\n【本张参考的同风格搭配分析】\n" + ImageOutputPolicy.ReferenceDescription(pose.Restyling.ToPromptBlock()) + "\n" + """
【同风格重新搭配：最终约束】
服装来源的全部衣物及完整穿着层次原样保留，包括外套、内搭、上衣、裤子和裙子；不换款换色、不增删、不用裤子替换裙子、不改变内搭领口和门襟开合。只能重新搭配鞋包帽眼镜首饰等配件。
搭配以实际上传商品特征为依据，落实到轮廓、材质、色彩关系、视觉量感与穿戴比例；只有可见配件执行分析中明确的新款与新旧差异，鞋子也必须实际换款。参考鞋头、鞋底或颜色不是必须原样保持的商品事实。禁止套用固定鞋款、上衣或通用配色；商品与实际人物均不能为换款被改变。
人物身份仍按独立人物规则。背景、光线、机位与裁切按本张摄影参考保持，动作仅按本张轻微动作方案在允许区域变化；未允许变化的部位保持参考原样。不补全画面外的身体、鞋或配饰。
""";
        }
        // Explains that the crop reference is part of the chosen identity image and supplies only
        // face and identity traits, with the hair rule depending on styleGrooming.
        if (photoFaceCrop)
        {
            selectedTemplate += styleGrooming
                ? $"\n【额外人物裁图】\n{identityRule} 是所选人物来源 {identity} 的原图局部，只提供人脸、发色与可见身份特征；发型长度、形状、分缝和妆造按本任务保存的风格方向，不提供服装、配饰、身体动作或构图。摄影参考人物的身份不得覆盖它；头部方向、视线和表情仍按本张摄影参考 {style} 与本张动作规则。配饰继续按本任务独立的配饰来源规则，不从头像新增配饰。"
                : $"\n【额外人物裁图】\n{identityRule} 是所选人物来源 {identity} 的原图局部，只提供人脸、发型、发色与可见身份特征，不提供服装、配饰、身体动作或构图。摄影参考人物的身份不得覆盖它；头部方向、视线和表情仍按本张摄影参考 {style} 与本张动作规则。配饰继续按本任务独立的配饰来源规则，不从头像新增配饰。";
        }
        // Later prefixes land earlier in the text, so the final order is random-identity header,
        // action orientation, then the blocks added above.
        if (actionImage != null)
        {
            selectedTemplate = $"{(string.IsNullOrWhiteSpace(actionOrientation) ? "" : actionOrientation + "\n")}{PhotoEnglish.BodyOrientationAuthorityChinese(actionImage, null)}\n{selectedTemplate}";
        }
        if (randomIdentity)
        {
            selectedTemplate = $"RANDOM IDENTITY — {randomIdentityProfile!.Trim()}\n"
                + "NEW PERSON — 这是按档案新生成的人物，不是对任何上传照片的换脸编辑。最终的脸、头、头发、肤色、年龄和身份只来自上面的 RANDOM IDENTITY 档案；上传的目标图或参考图里即使有人，那个人也不是本次人物。头部被灰色/空白/矩形遮挡时，那是隐私遮罩或编辑残留，不是脸、头套、帽子或发型：擦掉它，按档案在同一位置重画完整的头和头发。\n"
                + "FACE REPLACEMENT — 按 RANDOM IDENTITY 档案重建脸；不要保留、复制或混合任何参考图里的人物脸。\n"
                + "HAIR REPLACEMENT — 发型、发色和发长只来自 RANDOM IDENTITY 档案；不要继承任何参考图里人物的头发。\n"
                + selectedTemplate;
        }

        // Appended for every model-mode result, after all branch-specific text, so it always comes
        // last before output policy.
        selectedTemplate += "\n【主衣物最外层】服装来源是主衣物在其身体区域的最外层权威：摄影参考里覆盖同一区域的外套、夹克、羽绒服、马甲必须完全移除，不能穿在主衣物外面；同一区域只保留主衣物，除非本任务明确选择了该区域的搭配件。";
        // ImageOutputPolicy.Apply produces the final prompt text; the image lists and role lines
        // are returned as gathered above.
        var prompt = ImageOutputPolicy.Apply(selectedTemplate);
        return new(
            prompt,
            images,
            originalIndices,
            roleInstructions);
    }
}
