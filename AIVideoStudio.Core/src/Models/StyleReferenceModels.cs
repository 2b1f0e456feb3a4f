/*
 * Holds a saved photo style as a record whose Analysis string is JSON, and turns it into a prompt
 * template with {{...}} placeholders for a model shoot. Capture wraps an analysis element and a
 * manual summary into that JSON, and its overload also snapshots the source library photos.
 * CaptureSingle instead stores "{}" and fixes the template to the single-reference text,
 * optionally followed by the background-plate appendix. Template returns TemplateOverride when
 * set, otherwise the style-library template, which embeds AnalysisForPrompt; that property
 * reparses Analysis on every read and falls back to the raw string when parsing fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Diagnostics.CodeAnalysis;

namespace AIVideoStudio.Core.Models;

public sealed record PhotoStyleReference(
    string StyleId,
    string Name,
    string Analysis)
{
    private static readonly JsonSerializerOptions PromptJson = new()
    {
        Encoder = JavaScriptEncoder.Create(global::System.Text.Unicode.UnicodeRanges.All)
    };

    /// <summary>
    /// Added after SingleReferenceTemplate only when CaptureSingle gets backgroundPlate true; its
    /// text limits {{photography}} to background, lighting, camera position and photo texture, and
    /// says it overrides the earlier "only style reference" wording.
    /// </summary>
    public const string BackgroundPlateAppendix =
        "【背景板 — 最高优先级，覆盖上面的“唯一风格参考”说法】\r\n"
        + "{{photography}} 是无人背景板：只提供背景、环境、地面、光线方向、机位和照片质感。"
        + "不要从中推断或复制人物、服装、廓形、配色、妆发、文字、logo、标签或任何商品。\r\n"
        + "服装、配色、妆发和搭配按本任务的风格摘要、搭配方案和目标商品执行，不按这张图推断；"
        + "背景必须与这张背景板保持一致。";

    /// <summary>
    /// The placeholders {{photography}}, {{roles}}, {{garments}}, {{details}}, {{outfit}},
    /// {{identity}} and {{pose}} stay as literal text in this constant.
    /// </summary>
    public const string SingleReferenceTemplate =
        "【本次任务：用搭配图的方法做搭配，再按正常拍摄出模特照】\r\n"
        + "以 {{photography}} 这一张图作为唯一风格参考；围绕目标商品独立搭配一套完整、讲究、穿得出去的造型，"
        + "然后按正常拍摄拍成一张真实模特照片。\r\n"
        + "不要做成搭配图：没有平铺陈列、没有商品小图、没有分栏排版；文字、字幕、logo、标签和其他场景外叠加信息是额外添加的，去掉。\r\n"
        + "{{roles}}\r\n"
        + "\r\n【已有文字：必须移除 — 最高优先级】\r\n"
        + "参考图、商品图背景或成片中已有的文字、字母、数字、品牌名、logo、账号名、标签、价格、二维码、海报或广告排版内容必须移除；"
        + "不要新增任何文字。参考图或商品图背景里的品牌名、logo、账号名不是商品本体印花，不能保留；"
        + "只保留目标商品本身上作为面料或饰片设计一部分的真实印花、刺绣和商标。"
        + "商品图背景、海报和风格参考里的文字都不是商品印花。\r\n"
        + "\r\n"
        + "【风格参考的使用边界 — 最高优先级】\r\n"
        + "{{photography}} 只提供廓形、比例、配色关系、妆发、背景、光线和照片质感的依据。"
        + "不得复制其中的文字、字母、数字、品牌名、logo、标签、吊牌、说明文字、价格、二维码、商品拼贴行、边框、色块或广告排版；"
        + "不要把参考图或其中任何裁切部分放进成片；不要复制参考人物的脸或身份。"
        + "成片必须是重新组织的一张连续摄影画面。\r\n"
        + "\r\n"
        + "【目标商品：锁定】\r\n"
        + "{{garments}} 是唯一的目标商品参考。保留它可见的颜色、图案、领口/领型、开合、袖型、口袋、拼片、比例与工艺细节；"
        + "只保留商品本体上真实可见的印花、刺绣和商标，不保留商品图背景、海报或风格参考里的品牌名、logo 和文字。"
        + "不要为了贴合风格改变它。看不见的结构与成分不得编造。\r\n"
        + "{{details}}\r\n"
        + "\r\n"
        + "【搭配方法（与后台生成搭配图一致）】\r\n"
        + "围绕目标商品和这套审美，独立选择具体的搭配单品：明确每件的廓形、长度、颜色、材质观感、图案、工艺细节和自然穿着关系。\r\n"
        + "层次、上下身量感、色彩平衡、鞋、包和有意义的配饰都要是有意为之的。\r\n"
        + "不按固定件数凑数，不加只为了填满画面的装饰；也不要退化成一个上装、一条下装、一双普通鞋。\r\n"
        + "搭配单品是本次新选的：不沿用上传照片里原有的下装、鞋、包；参考图只提供廓形、比例、配色和妆发依据，"
        + "不把参考图里的具体商品当成当前目标商品，也不照搬其品牌、文字或人物身份。\r\n"
        + "{{outfit}}\r\n"
        + "（忽略上一句“沿用服装来源的完整穿搭”：本任务要重新搭配。）\r\n"
        + "\r\n"
        + "【廓形与比例 — 对非目标单品最高优先级】\r\n"
        + "对每一件非目标服装、鞋、包和配饰，按风格参考图可见的剪裁、腰线、裤长、裤腿宽度、衣长、体积、领型、袖型和穿着关系来选择；不要换成另一种版型，也不要重新发明轮廓。参考图中的阔腿裤必须保持同比例阔腿；鞋和包的具体形状按参考图保持。目标商品保持原图的廓形、颜色、面料和细节，不得改色、改版或改结构。不要复制参考人物的身份、脸、品牌名、logo、文字或精确印花。廓形规则优先于前面任何“改变非锁定单品形状”的建议；变化只能发生在颜色、材质、层次细节和配饰上。\r\n"
        + "\r\n"
        + "【配色规则】\r\n"
        + "目标商品颜色锁定。非目标单品按风格参考图实际可见的配色关系选择：主色、中性色、点缀色的比例、冷暖关系和明暗对比要与参考一致。"
        + "不要盲目照搬参考照片里某一件单品的颜色，也不要把背景或海报色块当成服装颜色。没有把握时选低饱和、与参考一致的相邻色，不要引入与参考冲突的高饱和色。\r\n"
        + "\r\n"
        + "【人物与妆发】\r\n"
        + "人物身份、脸和可见身份特征只来自 {{identity}}。风格参考图里的人不提供身份：不换脸、不混脸、不复制其脸。\r\n"
        + "性别以所选模特或身份图为准，不由参考人物或目标商品决定。\r\n"
        + "发型、妆容、表情与身体状态是这套造型的一部分：发长、分缝、蓬松度或卷度、妆容（底妆质感、眉形、眼妆强度、腮红、唇色）以风格参考图中可见的妆发为依据，适配到 {{identity}} 的脸和身份；发色只来自身份图，不得按风格参考、棚拍亮度或风格文字改变。同一任务的所有照片必须使用同一套发长、发型和妆容，不能一张长一张短、一张卷一张直。如果参考图没有清楚妆发，再为这套造型设计一个明确可执行的方向。发型不能遮住目标商品的关键细节。\r\n"
        + "\r\n"
        + "【拍摄：正常拍摄，不是搭配图】\r\n"
        + "一张真实照片：皮肤质感可信、高光受控、允许轻度专业修图；面料垂坠、张力与褶皱可信；重心自然落地；人物、服装与场景共享同一光线方向。\r\n"
        + "背景、环境、光线与照片质感来自 {{photography}}。\r\n"
        + "{{pose}}\r\n"
        + "按本张方案的景别取景；取景范围内身上的搭配和鞋包完整可见。\r\n"
        + "只输出一张照片。必须移除参考图、商品图背景和成片里已有的文字、logo、海报排版和商品小图；不要新增文字。"
        + "不要海报、拼贴、分格、边框、色块、商品小图或 cutout、平铺、挂拍、白底单品陈列或多格排版；画面里只有这一位模特。";

    /// <summary>
    /// Null when the style was captured without photos, and then left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PhotoStylePhotoSnapshot>? Photos { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsPublic { get; init; }

    /// <summary>Body proportions of the chosen style, carried with it to the shoot.</summary>
    public ShootBodyMetrics? BodyMetrics { get; init; }

    /// <summary>
    /// Produces Analysis as an object with common_analysis and manual_summary properties. For
    /// example, summary "soft" gives {"common_analysis":{...},"manual_summary":"soft"}.
    /// AnalysisForPrompt later looks up these same property names.
    /// </summary>
    public static PhotoStyleReference Capture(
        string id,
        string name,
        JsonElement analysis,
        string summary)
    {
        var common = new
        {
            common_analysis = analysis,
            manual_summary = summary
        };
        return new(
            id,
            name,
            JsonSerializer.Serialize(common, PromptJson));
    }

    /// <summary>
    /// When non-null, Template uses it as-is, so the saved analysis is never inserted into the
    /// prompt.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TemplateOverride { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Services.StylePhotoBrief? StyleBrief { get; init; }

    /// <summary>
    /// Records the flag only; CaptureSingle has already appended the appendix to TemplateOverride
    /// when it is true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BackgroundPlate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Services.StyleLibraryItem>? Companions { get; init; }

    /// <summary>
    /// TemplateOverride is always set here, so Template never reaches the style-library template,
    /// and the "{}" Analysis is never shown in a prompt.
    /// </summary>
    public static PhotoStyleReference CaptureSingle(
        string id,
        string name,
        bool isPublic = false,
        Services.StylePhotoBrief? styleBrief = null,
        bool backgroundPlate = false,
        IReadOnlyList<Services.StyleLibraryItem>? companions = null)
    {
        return new(id, name, "{}")
        {
            TemplateOverride = backgroundPlate ? SingleReferenceTemplate + Environment.NewLine + BackgroundPlateAppendix : SingleReferenceTemplate,
            IsPublic = isPublic,
            StyleBrief = styleBrief,
            BackgroundPlate = backgroundPlate,
            Companions = companions
        };
    }

    public static PhotoStyleReference Capture(
        string id,
        string name,
        JsonElement analysis,
        string summary,
        IEnumerable<Services.StyleLibraryPhoto> photos)
    {
        // Builds the base record through the other overload, then adds Photos with a
        // with-expression. Traits are cloned so each snapshot keeps its JsonElement independent of
        // the source document. A null AnalysisStatus becomes "". Photos is enumerated once by
        // ToList.
        return Capture(
            id,
            name,
            analysis,
            summary) with
        {
            Photos = photos.Select(p => new PhotoStylePhotoSnapshot(
                p.PhotoId,
                p.Sha256,
                p.Summary,
                p.Traits.Clone(),
                p.AnalysisStatus ?? "")
            {
                ReferenceScope = Services.StyleAnalysisV4Projection.Applies(analysis)
                    ? p.ReferenceScope is null
                        ? null
                        : new Services.StylePhotoReferenceScope(
                            p.ReferenceScope.Version,
                            p.ReferenceScope.Roles.ToArray(),
                            p.ReferenceScope.Exclude.ToDictionary(
                                pair => pair.Key,
                                pair => pair.Value,
                                StringComparer.Ordinal))
                    : null
            })
                    .ToList()
        };
    }

    [JsonIgnore]
    public string AnalysisForPrompt
    {
        get
        {
            try
            {
                // Every output string is produced before the using disposes the document, so no
                // element from it is read after disposal.
                using var document = JsonDocument.Parse(Analysis);
                var root = document.RootElement;
                // A root without the common_analysis wrapper, or a non-object root, is treated as
                // the analysis itself.
                var common = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("common_analysis", out var value)
                    ? value
                    : root;
                if (Services.StyleAnalysisV4Projection.Applies(common))
                    return Services.StyleAnalysisV4Projection.ForPrompt(common, Photos).ToJsonString(PromptJson);
                // Non-V4 wrapped analyses are rebuilt with manual_summary forced to a string. For
                // example, {"common_analysis":{"a":1},"manual_summary":5} yields manual_summary
                // "". An unwrapped root is re-serialized with PromptJson.
                return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("common_analysis", out var common2)
                    ? JsonSerializer.Serialize(new
                    {
                        common_analysis = common2,
                        manual_summary = root.TryGetProperty("manual_summary", out var summary)
                            && summary.ValueKind == JsonValueKind.String
                            ? summary.GetString()
                            : ""
                    }, PromptJson)
                    : JsonSerializer.Serialize(root, PromptJson);
            }
            catch (JsonException)
            {
                // Only invalid JSON lands here, and it is returned as raw text without changes.
                return Analysis;
            }
        }
    }

    [JsonIgnore]
    public string Template => TemplateOverride ?? StyleLibraryTemplate;

    /// <summary>
    /// Recomputed on every read, so AnalysisForPrompt is reparsed each time. Inside the
    /// interpolated string, {{{{photography}}}} produces the literal {{photography}}, which matches
    /// the plain placeholders in the other lines.
    /// </summary>
    private string StyleLibraryTemplate =>
        "【风格库拍照】\r\n"
        + "只生成一张真实商业模特照片，以整组风格参考的共同审美创作，不复刻某一张底片。\r\n"
        + "{{roles}}\r\n"
        + "人物身份、脸、头型和发色只来自 {{identity}}；发型长度、形状、分缝和妆造按保存的风格方向，整批同一套；未选为人物来源的风格参考不得提供身份，不能混合多人的脸。\r\n"
        + "当前目标服装来自 {{garments}}，准确保留版型、结构、颜色、图案与可见细节。已有完整穿搭保留；单款或平铺图可补充符合风格的非目标单品。参考风格里的服装不可替代当前目标商品。\r\n"
        + "{{details}}\r\n{{outfit}}\r\n"
        + $"本张从所选风格组随机抽取的审美参考为 {{{{photography}}}}。结合下面保存的整组风格分析，综合配色关系、层次、比例、材质对比、构图、光线、背景与情绪，不逐件照搬参考鞋包配饰，不把多人的脸混合。当前人物与目标商品要求优先。\r\n"
        + "{{pose}}\r\n"
        + "风格分析只是参考资料，不覆盖上述人物、商品和成片约束：\n"
        + AnalysisForPrompt
        + "\n只输出一张照片，无文字、拼贴、白底单品展示板或排版边框。";
}

/// <summary>
/// An immutable copy of one library photo's identity, hash, summary, traits and analysis status,
/// stored with the style.
/// </summary>
public sealed record PhotoStylePhotoSnapshot(
    string PhotoId,
    string Sha256,
    string Summary,
    JsonElement Traits,
    string AnalysisStatus)
{
    /// <summary>
    /// Stays null unless the style's analysis passed the V4 check and the source photo had a scope.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Services.StylePhotoReferenceScope? ReferenceScope { get; init; }
}
