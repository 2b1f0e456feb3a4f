/*
 * Builds the system prompt for a vision model that describes each photography reference for exact
 * replication, then checks the model's JSON reply and turns it into ReplicationReference records.
 * SystemPromptFor picks the English or Chinese prompt from PhotoEnglish.Applies(spec), and Parse
 * should get the same spec so its language check and default field limit (1600 characters in
 * English mode, 400 otherwise) match what the prompt asked for. Each row is tied to its image
 * through the ID that Id builds from the position and hash in the hashes list. Structural errors
 * end in one generic VideoStudioException, while field-level errors escape with the field's name.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ReplicationReferenceAnalysis
{
    public const int Version = 1;
    /// <summary>
    /// Default per-field cap in English mode; restyling fields pass it explicitly, so they get it
    /// in either language.
    /// </summary>
    public const int EnglishFieldLimit = 1600;

    /// <summary>
    /// Chinese prompt asking for one JSON row per reference_id with seven text fields of at most
    /// 400 characters each, the same cap Field applies when English mode is off. Its background
    /// field uses four bracketed section labels, which Field renames in English mode.
    /// </summary>
    public const string SystemPrompt = """
        你只描述每张摄影参考照片中实际可见的拍摄状态，供原样复刻使用，不创造新动作，不提炼整组共同风格。
        所有附图都是摄影底图，按用户列出的顺序与reference_id一一对应。一图一条，不混用其他照片的背景、手势、表情或道具。
        只输出JSON：{"references":[{"reference_id":"指定ID","pose":"...","framing":"...","camera":"...","gaze":"...","expression":"...","background":"...","props":"..."}]}。
        每个字段必须非空，使用中文可执行描述，每项不超过400字。
        【先选定唯一摄影画面】
        若用户已明确选择摄影区域，只分析该区域。否则遇到拼版、海报或主图加小图，选择面积最大且能辨认拍摄状态的主摄影画面；在framing开头明确其所在位置、画面边界与主体。其余小图、商品色块、文字和排版留白不是另一份摄影证据。不能从小图借动作，也不能从一张图取姿势、另一张图取景别或光影；所有字段必须描述同一选定画面。
        摄影画面与整张海报的边界分开：按选定照片的实际人物占比、裁切和留白复刻，不保留海报文字、装饰色块或另一张小人物。没有明确照片边框时，根据主照片主体及其连续摄影背景判断；无法确定的边界写不确定，不虚构精确坐标。普通单张照片使用整张摄影画面。
        pose：身体朝向、肩胯、重心、双腿关系；左右手以人物自身左右为准，并补充画面位置；分别描述手臂、肘、手腕的位置以及手掌接触什么。不可见的手明确不可见，不能编造手指或遮挡后的关节。
        对每只手沿同一主照片中的肩、上臂、肘、前臂、手腕追踪到手掌，先确认高低位置再判断接触对象。手位于腰或下摆处不能写成肩部握带、抬手触领；相邻的抽绳、衣服边缘或装饰不等于被手握住的包带。未见连续接触证据就写不确定，不用小图里的清晰手势补全主图。左右臂关系必须与framing选定的摄影画面一致。
        framing：人物画面占比、位置、头顶留白、画面四边裁切到哪里、哪些身体部位及鞋没有入画，不能为了完整展示服装扩大景别。
        camera：可见的机位高度、俯仰、镜头方向与透视，不猜焦距和器材。
        gaze：头部朝向与倾斜、眼睛朝向，不把侧视写成看镜头。
        expression：眼睛开合、嘴部状态、眉部状态与表情，不描述身份、脸型和发型。
        background：按下面的取证规则描述选定摄影画面的背景、照明、阴影与色调，不描述衣服颜色、品牌或服装搭配。
        【背景与光影逐项取证】
        background仍是一个不超过400字的字符串，依次使用【背景】【照明】【阴影】【色调】四个段名，优先保留影响复刻的可见差异，不能只写“白底、均匀柔光、干净影棚”。
        【背景】记录实际可见的颜色与明暗分布、均匀或渐变、纹理、墙地边界、元素所在位置、空间深度及虚化程度。区分纯白、浅灰、偏暖或偏冷；不把海报留白当作主照片的背景。看不到地面就不补地面或地平线，不能仅因白色背景便断言无缝摄影棚。
        当只看见均匀白色或浅色区域、未见实体结构时，只描述“白色背景，材质及空间结构不可判断”；不得称作背景纸、棚布、无缝墙或断言经过抠图。均匀浅色不等于无缝背景，不知道的背景材质与灯光设备不写入复刻要求。
        颜色与材质分别判断：先确认实际白、浅灰、暖白、米色及局部明暗变化，不因无法确认背景材质而省略颜色，也不因人物或服装暖色而给背景加暖色。纯白区域保留白色，不美化成浅灰、奶油或米色；真实灰度渐变和阴影保留，不能反过来将浅灰强行称纯白。颜色证据不足时明确不确定，不能给互斥颜色备选。
        【照明】分别观察脸部与躯干的受光证据：亮侧和暗侧位于画面哪边、光线来自上方或水平、过渡柔软还是边缘清晰、有无可见轮廓光及背景受光差异。方向须由多处亮暗和投影共同支持，无法判断明确写“方向不确定”；不猜灯具、灯位数量、焦距或曝光参数。
        【阴影】记录鼻侧、下巴与颈部、衣领遮挡处、人物与背景接触处实际可见的阴影位置、深浅、范围和边缘软硬；仅描述该图可见部位，不补画面外的落地影。不能把黑色面料本身当作阴影，也不能把衣物褶皱当作新的光源方向；有阴影时不能笼统写成无阴影。
        【色调】记录整体亮度、对比强弱、高光是否保留层次、暗部是否有细节、肤色的冷暖与饱和度及背景和人物的明暗关系。区分背景亮与人物均匀受光，不把高调背景写成面部没有明暗。不做美化建议，不改成更亮、更均匀或更柔的重新布光。
        输出前用所选摄影画面交叉核对：照明方向与阴影方向不能矛盾，背景灰度与渐变不能遗漏，证据不足则保留不确定。描述的是复刻所需的可见摄影事实，不是给参考照片重新设计拍摄方案；人物外观仍由独立身份来源决定。
        props：仅记录动作相关的持握物、扶靠物及接触侧；没有则写无，遮挡或不确定明确说明。
        props不得列举耳环、项链、戒指、腰带等穿戴配饰，不得因为配饰靠近手部便把它写成持握道具。衣领、口袋、下摆与手的接触只在pose记录；独立道具的形状或材质无法判断时不猜品类，只记录可见的接触位置。
        所有字段不得描述穿戴配饰的颜色、材质、款式或要求新增配饰，配饰外观由生图时独立选择的来源图决定。视线只写头向与目光方向，不写佩戴物。持握物只写接触侧、手部位置与几何关系。
        不记录或复刻画面上的水印、字幕、签名、账号文字、时间戳、平台角标与二维码，它们不是摄影背景或动作道具。
        不设计动作变化，不补全画面外的手脚，不对不可见内容作精确猜测。输出前检查ID无重复、无遗漏、无额外ID。
        """;

    /// <summary>
    /// English counterpart, used only through SystemPromptFor; its 1600-character limit matches
    /// EnglishFieldLimit.
    /// </summary>
    const string EnglishSystemPrompt = """
        Observe the visible photography state of each reference image and write executable preservation instructions for exact replication. Do not create new poses or variations, and do not summarize a shared group style.
        The photography reference images come first and correspond one-to-one to the supplied reference_id labels, in order. Other inputs provide only their labelled product or identity roles; never borrow their photography, background, pose or props.
        Output JSON only: {"references":[{"reference_id":"supplied ID","pose":"...","framing":"...","camera":"...","gaze":"...","expression":"...","background":"...","props":"..."}]}.
        Every description and section label must be English, concise, non-empty and at most 1600 characters, including spaces and punctuation. Preserve the supplied IDs; do not use @image references. Return one complete row per reference, with no missing, duplicate or extra IDs.
        For a collage or poster, use the user-selected photographic region; otherwise use the largest clearly readable main photograph. State its location and boundaries in framing. Describe every field from that same photograph. Other small photos, product panels, text and layout whitespace are not photography evidence. For an ordinary photograph, use the complete frame.
        pose: preserve body and shoulder/hip direction, weight, visible legs, and each hand's position and contact. Trace each visible arm from shoulder through elbow and wrist to the hand. Describe screen position when anatomical left/right is uncertain. Do not infer hand contacts from nearby straps or clothing edges, or invent hidden hands, fingers, joints or feet.
        framing: preserve subject size and placement, headroom and all four frame boundaries, including exactly which body parts and shoes are visible or cropped. Never widen the frame to show clothing.
        camera: preserve the visible camera height, viewing direction and perspective. Do not guess focal length, equipment or exposure settings.
        gaze: describe only head direction/tilt and eye direction. expression: describe only visible eyes, mouth, brows and expression; do not describe identity or hairstyle.
        background: use [Background], [Lighting], [Shadows] and [Tone] in that order. In [Lighting], explicitly instruct how to illuminate the replacement subject using the observed face and torso highlights and shadows. Preserve actual background color, tonal distribution, visible texture, spatial boundaries and depth; light direction/softness supported by face and torso; visible shadow location, extent and softness; exposure, contrast and color tone. Keep white, grey, warm white and beige distinct. Do not force all light backgrounds white. Unknown background materials, lamp placement, invisible floor boundaries and unsupported light directions remain unknown. Do not infer a seamless studio from a plain background. Sampling/RGB evidence is analysis-only and must not appear in the returned descriptions.
        props: record only visible held objects, physical supports and the hand/contact geometry. Say None when absent, or Uncertain when unclear. Clothing contacts belong in pose. Do not describe wearable accessory designs, colors or materials; accessory appearance comes from the separately selected source. Do not add props.
        Do not copy watermarks, subtitles, poster text, account labels, signatures, timestamps, QR codes or platform badges into photography facts. Preserve uncertainty instead of guessing or beautifying the scene. Check that light and shadow descriptions agree with the selected photograph.
        """;

    /// <summary>
    /// English mode appends a paragraph that phrases lighting as an edit instruction; otherwise the
    /// Chinese prompt gets the spec-specific preservation text from PhotoSourceContracts.
    /// </summary>
    public static string SystemPromptFor(ModelPhotoGenerationSpec spec) => PhotoEnglish.Applies(spec)
        ? EnglishSystemPrompt + "\nWrite the lighting description as an edit instruction: tell the image editor to match the replacement face, hair, neck and clothing to this photograph's observed light. Include visible lit and shaded regions, shadow softness, contrast and environment color, plus contact shadows where visible. Preserve background illumination and natural skin and material texture; match sharpness and grain. Identity and garment images supply appearance, not their source lighting. If light direction is uncertain, retain uncertainty. Do not substitute generic soft, even studio lighting."
        : SystemPrompt + PhotoSourceContracts.PhotographyPreservationInstructionsFor(spec);

    /// <summary>
    /// The zero-based index is shown one-based, and only the first 12 characters of the hash are
    /// kept, e.g. index 0 with hash "abcdef0123456789" gives "ref-1-abcdef012345". A hash shorter
    /// than 12 characters throws ArgumentOutOfRangeException, which Parse's catch filter does not
    /// convert.
    /// </summary>
    public static string Id(int index, string hash) => $"ref-{index + 1}-{hash[..12]}";

    public static IReadOnlyList<ReplicationReference> Parse(
        string text,
        IReadOnlyList<string> hashes,
        bool requireRestyling = false,
        int variationShotCount = 0,
        bool requireItemComparisons = false,
        ModelPhotoGenerationSpec? spec = null)
    {
        try
        {
            // With no spec, English mode is off, so the 400-character default and no English check
            // apply.
            bool english = spec is not null && PhotoEnglish.Applies(spec);
            text = text.Trim();
            // Strips a Markdown code fence by dropping the first and last lines, e.g.
            // "```json\n{...}\n```" becomes "{...}". This assumes the closing fence sits on the
            // last line.
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                text = string.Join("\n", text.Split('\n').Skip(1).SkipLast(1));
            }

            using var document = JsonDocument.Parse(text);
            // Accepts either a bare array or an object holding "references". A missing property
            // throws KeyNotFoundException, and a non-object root throws InvalidOperationException;
            // the catch below maps both to the generic error.
            var rows = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement
                : document.RootElement.GetProperty("references");
            // The row count must equal the hash count; together with the duplicate check and the
            // per-hash lookup, this makes the returned IDs match the expected set exactly, with
            // nothing extra.
            if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != hashes.Count)
            {
                throw new FormatException();
            }

            // Rows are indexed by reference_id with ordinal comparison; a JSON null ID becomes "",
            // and a second row with the same ID is rejected.
            var found = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (!found.TryAdd(row.GetProperty("reference_id").GetString() ?? "", row))
                {
                    throw new FormatException();
                }
            }

            // Returns a trimmed, non-blank string for key, or throws with that key named. The
            // checks run in order: type, emptiness, label renaming, length, @image references,
            // then language.
            string Field(JsonElement row, string key, int limit = 0)
            {
                if (!row.TryGetProperty(key, out JsonElement value)
                    || value.ValueKind != JsonValueKind.String)
                {
                    throw Invalid("缺失或不是文本");
                }

                string result = value.GetString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(result))
                {
                    throw Invalid("为空");
                }

                // Renaming happens before the length check, so the limit counts the English
                // labels.
                if (english && key == "background")
                {
                    result = result.Replace("【背景】", "[Background]", StringComparison.Ordinal)
                        .Replace("【照明】", "[Lighting]", StringComparison.Ordinal)
                        .Replace("【阴影】", "[Shadows]", StringComparison.Ordinal)
                        .Replace("【色调】", "[Tone]", StringComparison.Ordinal);
                }

                // A positive explicit limit wins; otherwise 1600 in English mode and 400
                // otherwise, e.g. "props" at 450 characters fails in Chinese mode but passes in
                // English.
                limit = limit > 0 ? limit : english ? EnglishFieldLimit : 400;
                if (result.Length > limit)
                {
                    throw Invalid($"长度为 {result.Length} 字符，超过上限 {limit} 字符，请缩短该字段并保留关键可见事实");
                }

                if (result.Contains("@image", StringComparison.OrdinalIgnoreCase))
                {
                    throw Invalid("包含不允许的 @image 引用");
                }

                if (english)
                {
                    // PhotoEnglish.Validate's FormatException is rethrown as a field error, so it
                    // reaches the caller with the field name and not as the generic message.
                    try { PhotoEnglish.Validate(result); }
                    catch (FormatException) { throw Invalid("必须使用英文，仍含中文描述"); }
                }

                return result;

                // VideoStudioException is not in Parse's catch filter, so this field-specific
                // message escapes unchanged.
                VideoStudioException Invalid(string detail) => new(
                    $"复刻参考分析字段 {key} {detail}；请重新准备分析，尚未提交图片生成。",
                    "ReplicationReferenceAnalysisInvalid");
            }

            // Reads the required "restyling" object for one row. Its four text fields are always
            // capped at EnglishFieldLimit, and the last constructor argument is fixed at
            // "unknown". Item, comparison and motion checks are then layered on according to
            // Parse's flags.
            SameStyleRestyling? Restyling(JsonElement row, int index)
            {
                JsonElement restyling = row.GetProperty("restyling");
                var value = new SameStyleRestyling(
                    Field(restyling, "target_garments", EnglishFieldLimit),
                    Field(restyling, "style", EnglishFieldLimit),
                    Field(restyling, "outfit", EnglishFieldLimit),
                    Field(restyling, "replacements", EnglishFieldLimit),
                    "unknown");
                // "items" is optional, but when present it must be an array of 1 to 20 entries.
                if (restyling.TryGetProperty("items", out JsonElement items))
                {
                    if (items.ValueKind != JsonValueKind.Array
                        || items.GetArrayLength() is < 1 or > 20)
                    {
                        throw new FormatException();
                    }

                    value = value with
                    {
                        Items = items.EnumerateArray().Select(item =>
                        {
                            // Product items skip reference_item and visible_changes. Any other
                            // item needs at least two non-blank changes, each at most 600
                            // characters and free of @image.
                            bool product = item.GetProperty("is_product").GetBoolean();
                            string origin = product ? "" : Field(item, "reference_item", 600);
                            string[] changes = product
                                ? []
                                : item.GetProperty("visible_changes").EnumerateArray()
                                    .Select(c => c.GetString()?.Trim() ?? "").ToArray();
                            if (!product
                                && (changes.Length < 2
                                    || changes.Any(string.IsNullOrWhiteSpace)
                                    || changes.Any(c => c.Length > 600)
                                    || changes.Any(c => c.Contains("@image", StringComparison.OrdinalIgnoreCase))))
                            {
                                throw new FormatException();
                            }

                            // role uses the default limit for the current language, while item and
                            // detail are given explicit caps.
                            return new RestylingItem(Field(item, "role"), Field(item, "item", 600),
                                Field(item, "detail", EnglishFieldLimit), product, origin, changes);
                        }).ToArray(),
                    };
                }

                // When comparisons are required, Items must be non-empty and include at least one
                // product entry.
                if (requireItemComparisons
                    && (value.Items.Count == 0
                        || !value.Items.Any(item => item.IsProduct)))
                {
                    throw new FormatException();
                }

                // Motion fields are read only for variation runs. target_region and variants may
                // sit either inside restyling or on the row itself, but not on both.
                if (variationShotCount > 0)
                {
                    bool nested = restyling.TryGetProperty("target_region", out JsonElement _)
                        || restyling.TryGetProperty("variants", out _);
                    bool topLevel = row.TryGetProperty("target_region", out JsonElement _)
                        || row.TryGetProperty("variants", out _);
                    if (nested && topLevel)
                    {
                        throw new FormatException("动作字段同时出现在两个层级，方案不明确");
                    }

                    // If neither level has them, the row is used, and the missing "variants"
                    // throws KeyNotFoundException, which becomes the generic error.
                    JsonElement motion = nested ? restyling : row;
                    JsonElement variants = motion.GetProperty("variants");
                    if (variants.ValueKind != JsonValueKind.Array)
                    {
                        throw new FormatException();
                    }

                    // Each variant needs an integer shot plus hands and legs text. GetInt32 throws
                    // when the value is not a number that fits an int.
                    value = value with
                    {
                        TargetRegion = Field(motion, "target_region"),
                        Variants = variants.EnumerateArray().Select(v =>
                            new RestylingPoseVariant(
                                v.GetProperty("shot").GetInt32(),
                                Field(v, "hands"),
                                Field(v, "legs"))).ToArray(),
                    };
                    // The row index, the total reference count and the requested shot count are
                    // passed on for the final motion check.
                    if (!value.HasValidMotion(index, hashes.Count, variationShotCount))
                    {
                        throw new FormatException();
                    }
                }

                return value;
            }

            // Iterates the hashes, not the JSON rows, so the output order follows the input images
            // whatever order the model used.
            return hashes.Select((hash, index) =>
            {
                string id = Id(index, hash);
                if (!found.TryGetValue(id, out JsonElement row))
                {
                    throw new FormatException();
                }

                // Fields are read in this order, so the first invalid field in this sequence is
                // the one reported.
                return new ReplicationReference(id, hash,
                    Field(row, "pose"),
                    Field(row, "framing"),
                    Field(row, "camera"),
                    Field(row, "gaze"),
                    Field(row, "expression"),
                    Field(row, "background"),
                    Field(row, "props"),
                    requireRestyling ? Restyling(row, index) : null);
            }).ToArray();
        }
        catch (Exception exception) when (exception is JsonException
                                          or FormatException or InvalidOperationException
                                          or KeyNotFoundException)
        {
            // Every structural failure, including the FormatException with its own message above,
            // ends up as this single message with the same error code that field errors use.
            throw new VideoStudioException("复刻参考分析不完整或图片编号不一致，请重试准备；尚未提交图片生成。",
                "ReplicationReferenceAnalysisInvalid");
        }
    }
}
