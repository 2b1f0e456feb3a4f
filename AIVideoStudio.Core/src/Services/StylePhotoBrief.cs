/*
 * Holds one saved style analysis and renders it as text for two consumers: a photo-prompt block
 * (Prompt) and a plainer outfit-planner block (PlannerText). From copies a
 * StyleLightweightAnalysis into the record, and TraitsFromAnalysis pulls trait tags straight from
 * raw analysis JSON. HasContent gates both renderers, which return an empty string for an empty
 * brief. Both renderers share SummarizeCamera and pass hair text through
 * StyleHairText.WithoutHairColor. SilhouetteChecklist builds a separate must-include list from
 * ClosedSilhouetteLines, which drops lines that IsAlternativeSilhouette marks as partial or
 * alternative.
 */
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The one style recipe that drives both the outfit board and the photos.
/// It carries the same fields as a saved style analysis; the planner reads
/// <see cref="PlannerText"/>, the photo prompts read <see cref="Prompt"/>.
/// </summary>
public sealed record StylePhotoBrief(
    [property: System.Text.Json.Serialization.JsonPropertyName("summary")]
    string Summary = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("traits")]
    IReadOnlyList<string>? Traits = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("style_keywords")]
    IReadOnlyList<string>? StyleKeywords = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("photography")]
    string Photography = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("hair_makeup_and_mood")]
    string HairMakeupAndMood = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("color_relationships")]
    IReadOnlyList<string>? ColorRelationships = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("silhouette_and_wearing")]
    IReadOnlyList<string>? SilhouetteAndWearing = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("key_elements")]
    IReadOnlyList<string>? KeyElements = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("energy_level")]
    string EnergyLevel = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("pose_and_expression")]
    IReadOnlyList<string>? PoseAndExpression = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("camera_signature")]
    StyleCameraSignature? CameraSignature = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("reference_person_gender")]
    string ReferencePersonGender = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("selfie_photo_count")]
    int SelfiePhotoCount = 0,
    [property: System.Text.Json.Serialization.JsonPropertyName("reference_photo_count")]
    int ReferencePhotoCount = 0)
{
    // True if any text field has non-whitespace text, any list has at least one entry, or the
    // camera signature reports content. ReferencePersonGender and the two photo counts are not
    // checked. A brief with only a gender and counts set therefore counts as empty, and both
    // renderers return "".
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasContent => !string.IsNullOrWhiteSpace(Summary) ||
                              !string.IsNullOrWhiteSpace(Photography) ||
                              !string.IsNullOrWhiteSpace(HairMakeupAndMood) ||
                              !string.IsNullOrWhiteSpace(EnergyLevel) ||
                              (Traits?.Count ?? 0) > 0 ||
                              (StyleKeywords?.Count ?? 0) > 0 ||
                              (ColorRelationships?.Count ?? 0) > 0 ||
                              (SilhouetteAndWearing?.Count ?? 0) > 0 ||
                              (KeyElements?.Count ?? 0) > 0 ||
                              (PoseAndExpression?.Count ?? 0) > 0 ||
                              (CameraSignature?.HasContent ?? false);

    // Passes twelve positional values, so SelfiePhotoCount and ReferencePhotoCount keep their
    // default of 0. Only EnergyLevel and ReferencePersonGender are null-coalesced to "". Lists may
    // stay null, which every reader below allows for with null-checked patterns.
    public static StylePhotoBrief From(StyleLightweightAnalysis analysis) => new(
        analysis.Summary,
        analysis.Traits,
        analysis.StyleKeywords,
        analysis.Photography,
        analysis.HairMakeupAndMood,
        analysis.ColorRelationships,
        analysis.SilhouetteAndWearing,
        analysis.KeyElements,
        analysis.EnergyLevel ?? "",
        analysis.PoseAndExpression,
        analysis.CameraSignature,
        analysis.ReferencePersonGender ?? "");

    /// <summary>
    /// Up to six distinct, trimmed trait tags from a raw style-analysis JSON.
    /// Lets a new item that has not been analyzed yet still match the traits
    /// of the specific draft it was picked with.
    /// </summary>
    public static IReadOnlyList<string> TraitsFromAnalysis(JsonElement analysis)
    {
        // Anything other than an object whose "traits" is a JSON array yields an empty list. This
        // covers an array root, a missing key, or "traits" given as a single string.
        if (analysis.ValueKind != JsonValueKind.Object ||
            !analysis.TryGetProperty("traits", out var traits) ||
            traits.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        // Non-string items are skipped, each value is trimmed, blanks are dropped, and
        // case-insensitive duplicates collapse before the cap of six applies. For example, [" Boho
        // ", "boho", 3, "", "Minimal"] gives ["Boho", "Minimal"].
        return traits.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => (item.GetString() ?? "").Trim())
            .Where(text => text.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// Every style-analysis field that governs appearance or pose, as a photo
    /// prompt block. Empty fields are omitted.
    /// </summary>
    public string Prompt(bool english)
    {
        // Returning "" here means no header or fixed instructions are emitted for an empty brief.
        if (!HasContent) return string.Empty;

        var builder = new StringBuilder();
        // When there is content, the header and the fixed whole-task instruction always come
        // first, in the chosen language.
        builder.AppendLine(english
            ? "[STYLE BRIEF — same outfit logic as the board]"
            : "【风格摘要 — 与搭配图同一套搭配逻辑】");
        builder.AppendLine(english
            ? "Apply this saved style analysis to the complete outfit and grooming around the locked target product. All photos in this task share the same complete outfit, hairstyle, makeup and photography setting; only pose, expression, camera angle and the selected framing vary. Follow the saved style's photography and the chosen framing; keep the target product visible in the chosen frame. The final output is one continuous model photograph: no poster layout, board typography, captions, flat-lay, product cutout rows or collage."
            : "把这份已保存的风格分析应用到围绕锁定目标商品的整套搭配和妆发；本任务所有照片共享同一套完整搭配、发型、妆容和摄影设定，只变化姿势、表情、机位角度和所选景别。景别跟随保存的风格摄影和用户选择，目标商品在所选景别里保持可见。最终只输出一张连续模特照片：不要海报排版、搭配图标题、说明文字、平铺、商品小图/cutout 或拼贴。");

        // The section order is: summary, keywords, photography, camera, energy, pose, hair/makeup,
        // identity scope, colors, silhouette, key elements, then traits. Text fields are trimmed;
        // list entries are joined as they are, without trimming.
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            builder.AppendLine((english ? "Style summary: " : "风格概述：") + Summary.Trim());
        }
        if (StyleKeywords is { Count: > 0 })
        {
            // Keywords join with ", " in English, while the other lists here join with "; ". Both
            // use the full-width "；" in Chinese.
            builder.AppendLine((english ? "Style keywords: " : "风格关键词：")
                               + string.Join(english ? ", " : "；", StyleKeywords));
        }
        if (!string.IsNullOrWhiteSpace(Photography))
        {
            builder.AppendLine((english ? "Photography (shared by all shots): " : "摄影设定（所有照片共用）：")
                               + Photography.Trim());
        }
        // The property pattern is null-safe, so SummarizeCamera's null-conditional reads are
        // reached only when a signature object exists.
        if (CameraSignature is { HasContent: true })
        {
            builder.AppendLine((english ? "Observed camera signature: " : "观察到的拍摄指纹：")
                               + SummarizeCamera(english));
        }
        if (!string.IsNullOrWhiteSpace(EnergyLevel))
        {
            // Unlike PlannerText, this adds a directive telling the generator to hold the stated
            // energy level.
            builder.AppendLine(english
                ? "Style energy: " + EnergyLevel.Trim() + " — keep the body energy and expressions at this level; do not flatten the style into a neutral, detached mood."
                : "风格能量：" + EnergyLevel.Trim() + "——姿态幅度和表情要停在这个能量档，不得把风格拍成中性疏离的样子。");
        }
        if (PoseAndExpression is { Count: > 0 })
        {
            builder.AppendLine((english ? "Typical pose and expression: " : "典型姿态与表情：")
                               + string.Join(english ? "; " : "；", PoseAndExpression));
        }
        if (!string.IsNullOrWhiteSpace(HairMakeupAndMood))
        {
            // The mandatory-restyle instruction is emitted only when a hair/makeup direction
            // exists. With no direction, only the identity-scope line below mentions hair.
            builder.AppendLine(english
                ? "Hair and makeup — APPLY to the model, do not merely describe; this hairstyle/makeup change is mandatory: restyle hair length, texture, parting, and makeup (base, brows, eyes, blush, lips) to match this saved style direction. Keep the identity image's original hair color; do not recolor the hair to a color from the style reference. Keep the selected person's face, facial structure, eyes, nose, mouth, apparent age, skin tone and ethnicity; only the hair shape, length, texture, parting and makeup change. Do not copy, blend or borrow the reference person's face, head, age, skin tone or ethnicity. Use the same hairstyle and makeup in every shot."
                : "发型与妆容——要实际执行，不只是描述，而且必须跟随风格：按保存的风格方向重做发长、质感、分缝和妆容（底妆、眉形、眼妆、腮红、唇色）。保留身份图的原始发色，不得把头发改成风格参考里的发色。保留选定人物的脸、脸型结构、眼睛、鼻子、嘴、视觉年龄、肤色和族裔；只换发型形状、长度、质感、分缝和妆容。不得复制、混合或借用参考人物的脸、头、年龄、肤色或族裔；每张照片使用同一套妆发。");
            // The saved direction goes through StyleHairText.WithoutHairColor rather than a plain
            // trim, matching the instruction above to keep the identity image's hair color.
            builder.AppendLine((english ? "Saved hair/makeup direction: " : "保存的妆发方向：")
                               + StyleHairText.WithoutHairColor(HairMakeupAndMood));
        }
        // Emitted for every non-empty brief, whatever fields are present.
        builder.AppendLine(english
            ? "Identity scope: the identity image supplies the face and identity features only; its own hairstyle and makeup are replaced by this saved style direction."
            : "身份范围：身份图只提供脸和身份特征；它原本的发型和妆容由这份保存的风格方向替换。");
        if (ColorRelationships is { Count: > 0 })
        {
            builder.AppendLine((english ? "Color relationships: " : "配色关系：")
                               + string.Join(english ? "; " : "；", ColorRelationships));
        }
        if (SilhouetteAndWearing is { Count: > 0 })
        {
            builder.AppendLine((english ? "Silhouette and wearing: " : "廓形与穿着关系：")
                               + string.Join(english ? "; " : "；", SilhouetteAndWearing));
        }
        if (KeyElements is { Count: > 0 })
        {
            builder.AppendLine((english ? "Key elements: " : "关键元素：")
                               + string.Join(english ? "; " : "；", KeyElements));
        }
        // Traits come last, labelled as supporting evidence rather than a primary field.
        if (Traits is { Count: > 0 })
        {
            builder.AppendLine((english ? "Additional style evidence: " : "补充风格依据：")
                               + string.Join(english ? "; " : "；", Traits));
        }
        // TrimEnd removes the newline left by the final AppendLine, so callers can join blocks
        // without a blank line between them.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The same evidence as a plain, divider-free block for the outfit planner,
    /// one line per field. This text only supplies the recipe.
    /// </summary>
    public string PlannerText(bool english)
    {
        // Uses the same gate as Prompt but has no header, no fixed instructions, and no
        // identity-scope line. Traits are never included, and the outfit-construction fields come
        // before photography and the person-related fields.
        if (!HasContent) return string.Empty;

        var builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            builder.AppendLine((english ? "Style summary: " : "风格概述：") + Summary.Trim());
        }
        if (StyleKeywords is { Count: > 0 })
        {
            builder.AppendLine((english ? "Style keywords: " : "风格关键词：")
                               + string.Join(english ? ", " : "；", StyleKeywords));
        }
        if (SilhouetteAndWearing is { Count: > 0 })
        {
            builder.AppendLine((english ? "Silhouette and wearing: " : "廓形与穿着关系：")
                               + string.Join(english ? "; " : "；", SilhouetteAndWearing));
        }
        if (ColorRelationships is { Count: > 0 })
        {
            builder.AppendLine((english ? "Color relationships: " : "配色关系：")
                               + string.Join(english ? "; " : "；", ColorRelationships));
        }
        if (KeyElements is { Count: > 0 })
        {
            builder.AppendLine((english ? "Key elements: " : "关键元素：")
                               + string.Join(english ? "; " : "；", KeyElements));
        }
        if (!string.IsNullOrWhiteSpace(Photography))
        {
            builder.AppendLine((english ? "Photography: " : "摄影：") + Photography.Trim());
        }
        if (CameraSignature is { HasContent: true })
        {
            builder.AppendLine((english ? "Camera signature: " : "拍摄指纹：")
                               + SummarizeCamera(english));
        }
        if (!string.IsNullOrWhiteSpace(EnergyLevel))
        {
            // The energy level appears bare here, without the directive sentence that Prompt adds.
            builder.AppendLine((english ? "Style energy: " : "风格能量：") + EnergyLevel.Trim());
        }
        if (PoseAndExpression is { Count: > 0 })
        {
            builder.AppendLine((english ? "Typical pose and expression: " : "典型姿态与表情：")
                               + string.Join(english ? "; " : "；", PoseAndExpression));
        }
        if (!string.IsNullOrWhiteSpace(HairMakeupAndMood))
        {
            // Uses the same hair-color filter as Prompt, so the planner and photo prompts see
            // identical hair text.
            builder.AppendLine((english ? "Hair and makeup: " : "妆发：")
                               + StyleHairText.WithoutHairColor(HairMakeupAndMood));
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The closed list of definitive silhouette/worn-layers lines: the non-empty,
    /// trimmed silhouette lines minus those the analysis itself labels as partial
    /// or alternative ("上短下长", "腰线处理", "部分…少数…有些…有的…例外…偶尔", and
    /// "既有…也有…" enumerations).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> ClosedSilhouetteLines
    {
        get
        {
            // A null list is treated as empty. Blank lines and lines flagged by
            // IsAlternativeSilhouette are removed, and survivors are trimmed. For example,
            // ["宽松上衣", "部分外套敞开", "  "] gives ["宽松上衣"]. A new array is built on each read.
            return (SilhouetteAndWearing ?? Array.Empty<string>())
                .Where(line => !string.IsNullOrWhiteSpace(line) && !IsAlternativeSilhouette(line))
                .Select(line => line.Trim())
                .ToArray();
        }
    }

    /// <summary>
    /// The "must realize in this look" checklist naming every definitive silhouette
    /// line. Empty when there is nothing closed to carry.
    /// </summary>
    public string SilhouetteChecklist(bool english, bool upperTarget = false)
    {
        // The list is read once into a local because the property rebuilds it on every access.
        // With no closed lines, no header is returned either.
        var lines = ClosedSilhouetteLines;
        if (lines.Count == 0) return string.Empty;

        var builder = new StringBuilder();
        // upperTarget picks a variant for when the target is the only upper garment: extra upper
        // layers must be expressed through the target's fit or through lower-body or accessory
        // pieces. The default variant tells the plan to restore omitted layers and to wear
        // covering layers open instead of deleting them. The English headers contain an embedded
        // newline; the Chinese headers are a single line.
        builder.AppendLine(english
            ? (upperTarget
                ? "[MUST-INCLUDE SILHOUETTE — closed checklist; target is the only upper garment]\nThe shared look must realize every line below for lower-body volume, length, shoulder/waist/hip balance, leg line and wearing relationships. A line that requires an extra upper-body layer or outerwear is translated into the target's own fit/volume or into a lower-body/accessory piece; never add it as a second upper garment. Required lines:"
                : "[MUST-INCLUDE SILHOUETTE — closed checklist, overrides a minimal shared plan]\nThe shared look must realize every line below. If the plan omitted a layer, volume, length, shoulder/waist/hip line, leg line or wearing relationship, add it from the style evidence. If an essential layer would cover the target product, wear it open, partially open, pushed back, over one shoulder or carry it; do not delete it or replace it with a plain inner layer or another category. Required lines:")
            : (upperTarget
                ? "【必须出现的廓形 — 封闭清单；目标就是唯一上装】共用造型必须落实下面每一行的下装体积、衣长、肩/腰/胯线、腿部线条和穿着关系。某一行要求额外的上装或外套时，把它的体积/比例转成目标本身的版型或下装/配饰，不能再加第二件上装。必须出现："
                : "【必须出现的廓形 — 封闭清单，覆盖简化过的搭配方案】共用造型必须落实下面每一行。方案里漏掉的层次、体积、衣长、肩/腰/胯线、腿部线条或穿着关系，按风格证据补回来；如果某个定义性层次会盖住目标商品，就把它敞开、半敞开、向后拨、搭在一侧肩上或手持，不能删掉，也不能用普通内搭或另一个品类替代。必须出现："));
        foreach (var line in lines)
        {
            // Each closed line becomes a "- " bullet under the header, in the original list order.
            builder.AppendLine("- " + line);
        }
        return builder.ToString().TrimEnd();
    }
    
    // Covers seven signature fields in a fixed order, skips blank ones, and joins the rest with ",
    // " in English or "，" in Chinese. For example, Medium "film" and Flash "on" give "medium=film,
    // flash=on".
    private string SummarizeCamera(bool english)
    {
        var parts = new List<string>();
        Add(english ? "medium" : "介质", CameraSignature?.Medium);
        Add(english ? "camera height" : "机位高度", CameraSignature?.CameraHeight);
        Add(english ? "shooting distance" : "拍摄距离", CameraSignature?.ShootingDistance);
        Add(english ? "depth of field" : "景深", CameraSignature?.DepthOfField);
        Add(english ? "highlight handling" : "高光处理", CameraSignature?.HighlightHandling);
        Add(english ? "handheld" : "手持", CameraSignature?.Handheld);
        Add(english ? "flash" : "闪光", CameraSignature?.Flash);
        return string.Join(english ? ", " : "，", parts);

        // This local function captures both parts and english, so labels and separators follow the
        // caller's language choice.
        void Add(string label, string? value)
        {
            // Null or whitespace-only values are left out entirely rather than shown with an empty
            // value.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // English uses "label=value"; Chinese uses the full-width colon, as in "景深：浅".
                parts.Add((english ? label + "=" : label + "：") + value.Trim());
            }
        }
    }

    // Lines marked as partial or alternative (部分…少数…有些…有的…例外…偶尔, 既有…也有…)
    // are not definitive and stay out of the closed list.
    private static bool IsAlternativeSilhouette(string line) =>
        line.StartsWith("上短下长", StringComparison.Ordinal) ||
        line.StartsWith("腰线处理", StringComparison.Ordinal) ||
        line.Contains("部分", StringComparison.Ordinal) ||
        line.Contains("少数", StringComparison.Ordinal) ||
        line.Contains("有些", StringComparison.Ordinal) ||
        line.Contains("有的", StringComparison.Ordinal) ||
        line.Contains("例外", StringComparison.Ordinal) ||
        line.Contains("偶尔", StringComparison.Ordinal) ||
        (line.Contains("既有", StringComparison.Ordinal) &&
         line.Contains("也有", StringComparison.Ordinal));
}
