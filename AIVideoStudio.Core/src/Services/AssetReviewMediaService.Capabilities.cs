/*
 * Defines the JSON shape of a digital-human request (body, makeup, hair, notes and an optional
 * source model id) and a record describing the service's availability, image limit and prices in
 * cents. DigitalHumanSpec.Validate checks every field in a fixed order and throws
 * InvalidOperationException with a Chinese message at the first failure, so a caller only ever
 * sees one problem at a time.
 */
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// With every property left at its initializer, an instance passes Validate: the default enum-like
/// strings are in their allowed sets, the offsets are 0, HeadScale is 100 and the centimetre
/// measurements are null.
/// </summary>
public sealed record DigitalHumanSpec
{
    [JsonPropertyName("gender")] public string Gender { get; init; } = "FEMALE";
    [JsonPropertyName("height_cm")] public int HeightCm { get; init; } = 172;
    [JsonPropertyName("body_preset")] public string BodyPreset { get; init; } = "natural";
    [JsonPropertyName("shoulder")] public int Shoulder { get; init; }
    [JsonPropertyName("bust")] public int Bust { get; init; }
    [JsonPropertyName("waist")] public int Waist { get; init; }
    [JsonPropertyName("hip")] public int Hip { get; init; }
    [JsonPropertyName("leg")] public int Leg { get; init; }
    [JsonPropertyName("head_scale")] public int HeadScale { get; init; } = 100;
    /// <summary>
    /// These centimetre values are optional; null skips their range check, while a set value must
    /// fall within its bounds in Validate.
    /// </summary>
    [JsonPropertyName("shoulder_cm")] public double? ShoulderCm { get; init; }
    [JsonPropertyName("bust_cm")] public double? BustCm { get; init; }
    [JsonPropertyName("waist_cm")] public double? WaistCm { get; init; }
    [JsonPropertyName("hip_cm")] public double? HipCm { get; init; }
    [JsonPropertyName("inseam_cm")] public double? InseamCm { get; init; }
    [JsonPropertyName("head_cm")] public double? HeadCm { get; init; }
    [JsonPropertyName("makeup_preset")] public string MakeupPreset { get; init; } = "natural";
    [JsonPropertyName("makeup_intensity")] public int MakeupIntensity { get; init; } = 40;
    [JsonPropertyName("hairstyle")] public string Hairstyle { get; init; } = "preserve";
    [JsonPropertyName("hair_color")] public string HairColor { get; init; } = "preserve";
    [JsonPropertyName("notes")] public string Notes { get; init; } = "";
    [JsonPropertyName("source_model_id")] public string? SourceModelId { get; init; }

    public void Validate()
    {
        if (Gender is not ("MALE" or "FEMALE")) throw new InvalidOperationException("请选择数字人性别。");
        if (HeightCm is < 140 or > 210) throw new InvalidOperationException("身高须在140至210厘米之间。");
        if (BodyPreset is not ("natural" or "slender" or "athletic" or "fuller" or "pear" or "custom")) throw new InvalidOperationException("请选择有效身形。");
        // Each of the five offsets must lie in -10..10; any single one outside, such as Waist =
        // 11, produces the same shared message.
        if (Shoulder is < -10 or > 10 || Bust is < -10 or > 10 || Waist is < -10 or > 10 || Hip is < -10 or > 10 || Leg is < -10 or > 10) throw new InvalidOperationException("身形微调须在-10至10之间。");
        if (HeadScale is < 90 or > 110) throw new InvalidOperationException("头身比例须在90至110之间。");
        ValidateMeasurement(ShoulderCm, 25, 65, "肩宽"); ValidateMeasurement(BustCm, 55, 160, "胸围");
        ValidateMeasurement(WaistCm, 40, 160, "腰围"); ValidateMeasurement(HipCm, 55, 170, "臀围");
        ValidateMeasurement(InseamCm, 50, 120, "内缝腿长"); ValidateMeasurement(HeadCm, 14, 32, "头高");
        if (MakeupPreset is not ("preserve" or "natural" or "office" or "retro" or "editorial")) throw new InvalidOperationException("请选择有效妆容。");
        if (MakeupIntensity is < 0 or > 100) throw new InvalidOperationException("妆容浓度须在0至100之间。");
        if (Hairstyle is not ("preserve" or "long" or "short" or "bun" or "ponytail" or "wavy")) throw new InvalidOperationException("请选择有效发型。");
        if (HairColor is not ("preserve" or "black" or "brown" or "copper")) throw new InvalidOperationException("请选择有效发色。");
        // An explicit null can override the empty default, so this runs before the Any and
        // GetByteCount calls that dereference Notes. Length counts UTF-16 code units, so a
        // character outside the BMP uses two of the 1000.
        if (Notes is null || Notes.Length > 1000) throw new InvalidOperationException("补充描述不能超过1000字。");
        // Tab, newline and carriage return are the only control characters kept.
        if (Notes.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw new InvalidOperationException("补充描述包含无效控制字符。");
        // The second constructor argument makes the encoder throw on unpaired surrogates; the byte
        // count itself is discarded.
        try { _ = new System.Text.UTF8Encoding(false, true).GetByteCount(Notes); } catch (System.Text.EncoderFallbackException) { throw new InvalidOperationException("补充描述包含无效字符。"); }
        // Null is accepted; otherwise any format Guid.TryParse accepts passes.
        if (SourceModelId is not null && !Guid.TryParse(SourceModelId, out _)) throw new InvalidOperationException("来源模特编号无效。");
    }
    /// <summary>
    /// NaN compares false against both bounds, so it needs its own test; infinities fail the range.
    /// Shoulder 24.9 yields "肩宽须在25至65厘米之间。".
    /// </summary>
    private static void ValidateMeasurement(double? value, double min, double max, string label) { if (value.HasValue && (double.IsNaN(value.Value) || value.Value < min || value.Value > max)) throw new InvalidOperationException($"{label}须在{min}至{max}厘米之间。"); }
}
/// <summary>
/// Prices are integers in cents; when omitted from a constructor call, head, body and retry prices
/// default to 0 and SupportsWithoutReference to true.
/// </summary>
public sealed record DigitalHumanCapabilities(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("price_cent")] int PriceCent,
    [property: JsonPropertyName("max_images")] int MaxImages,
    [property: JsonPropertyName("supports_without_reference")] bool SupportsWithoutReference = true,
    [property: JsonPropertyName("head_price_cent")] int HeadPriceCent = 0,
    [property: JsonPropertyName("body_price_cent")] int BodyPriceCent = 0,
    [property: JsonPropertyName("body_retry_price_cent")] int BodyRetryPriceCent = 0);
