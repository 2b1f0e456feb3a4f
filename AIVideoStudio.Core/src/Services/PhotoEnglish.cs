/*
 * Holds the English rule sentences that image prompts share, plus readers that recover shot
 * settings from authored sentences. Rule builders such as FramingLockRule,
 * HeadlessFramingLockRule, CropScaleLockRule and CropBodyNote map a PhotoFraming with a
 * LowerHalfCrop and HalfBodyCrop to fixed wording through CropText and HalfBodyBottom. In each of
 * them a lower-half crop takes over from the normal framing text. The readers lowercase their
 * input and test regular expressions in a fixed order, so the first matching pattern decides.
 * Validate and ContainsChinese scan for CJK characters and full-width punctuation, and Validate
 * throws with a short excerpt.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// The English wording of the photo prompts: the rule blocks that image prompts share (framing,
/// crop and camera locks, source roles, accessories, missing garments, identity) and the readers
/// that turn an authored camera or placement sentence back into a framing, lens, elevation or
/// crop. Every English prompt is checked with <see cref="Validate"/>, which rejects Chinese text.
/// The spec-dependent members are in PhotoEnglish.Spec.cs.
/// </summary>
public static partial class PhotoEnglish
{
    /// <summary>Lower-half crops of a lower-body target: the lower body down past the hem, the
    /// lower body through the shoes (when the look has footwear), or the footwear alone.</summary>
    public enum LowerHalfCrop
    {
        /// <summary>
        /// None means no lower-half crop: FramingLockRule and CropScaleLockRule use the normal
        /// framing, and LowerBodyFrameLock falls back to FramingLockRule.
        /// </summary>
        None,
        LowerBody,
        Footwear,
        /// <summary>
        /// LowerBodyToFeet extends the lower-body crop through both shoes, where LowerBody stops
        /// just past the hem.
        /// </summary>
        LowerBodyToFeet
    }

    /// <summary>Camera height read from an authored camera sentence.</summary>
    public enum ShotElevation
    {
        /// <summary>
        /// Returned for empty text or when no elevation phrase matches; the multi-sentence
        /// ElevationOf starts from it.
        /// </summary>
        Unknown,
        EyeLevel,
        High,
        Low
    }

    /// <summary>Where a half-body crop ends.</summary>
    public enum HalfBodyCrop
    {
        /// <summary>
        /// Default lets each lock method choose its own bottom edge: FramingLockRule keeps the
        /// framing's crop text, while HeadlessFramingLockRule and HalfBodyBottom use mid-thigh.
        /// </summary>
        Default,
        Waist,
        Hip,
        MidThigh,
        AboveKnee,
        /// <summary>
        /// HalfBodyCropFromPlacement never returns this value; HalfBodyBottom words it as the
        /// reference's own bottom edge.
        /// </summary>
        ReferenceMatched
    }

    /// <summary>Lens feel read from an authored camera sentence.</summary>
    public enum ShotLens
    {
        /// <summary>
        /// Unknown means neither a focal length nor a lens word was found, and CropScaleLockRule
        /// then adds no lens note.
        /// </summary>
        Unknown,
        Wide,
        Standard,
        Portrait,
        Telephoto
    }

    /// <summary>English prompts never carry Chinese text; the checks are always on.</summary>
    public const bool AllowChinese = false;

    /// <summary>
    /// Matches CJK Extension A, CJK Unified and Compatibility Ideographs, CJK symbols and
    /// punctuation including the ideographic space, and full-width ASCII forms. A full-width comma
    /// or bracket alone therefore fails an English prompt.
    /// </summary>
    private static readonly Regex Chinese = new(@"[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF\u3000-\u303F\uFF01-\uFF60]", RegexOptions.Compiled);

    /// <summary>
    /// Null or empty text never counts as Chinese.
    /// </summary>
    public static bool ContainsChinese(string? text) => !string.IsNullOrEmpty(text) && Chinese.IsMatch(text);

    /// <summary>Throws <see cref="FormatException"/> when an English prompt contains Chinese text.</summary>
    public static void Validate(string? text)
    {
        // AllowChinese is a false constant, so only null or empty text skips the check.
        if (AllowChinese || string.IsNullOrEmpty(text)) return;
        var match = Chinese.Match(text);
        if (!match.Success) return;
        // The message shows up to 20 characters on either side of the first match, clamped to the
        // text: a match at index 5 in a 100-character prompt shows text[0..25].
        var start = Math.Max(0, match.Index - 20);
        var end = Math.Min(text.Length, match.Index + 20);
        throw new FormatException("English prompt contains Chinese text: …" + text[start..end] + "…");
    }

    /// <summary>
    /// Several enum values share one label; any framing not listed, such as Auto, reads as auto.
    /// </summary>
    public static string FramingLabel(PhotoFraming framing, bool english) => english
        ? framing switch
        {
            PhotoFraming.FullBody => "full body",
            PhotoFraming.ThreeQuarter => "three-quarter body",
            PhotoFraming.HalfBody => "half body",
            PhotoFraming.UpperBody or PhotoFraming.Upper or PhotoFraming.Bust => "upper body",
            PhotoFraming.WaistUp or PhotoFraming.Mid => "waist up",
            PhotoFraming.CloseUp or PhotoFraming.UpperBodyCloseUp or PhotoFraming.MediumCloseUp => "close-up",
            PhotoFraming.HeadAndShoulders or PhotoFraming.HeadOnly => "head and shoulders",
            PhotoFraming.Pose => "pose-led framing",
            _ => "auto"
        }
        : framing switch
        {
            PhotoFraming.FullBody => "全身",
            PhotoFraming.ThreeQuarter => "四分之三身",
            PhotoFraming.HalfBody => "半身",
            PhotoFraming.UpperBody or PhotoFraming.Upper or PhotoFraming.Bust => "上半身",
            PhotoFraming.WaistUp or PhotoFraming.Mid => "腰部以上",
            PhotoFraming.CloseUp or PhotoFraming.UpperBodyCloseUp or PhotoFraming.MediumCloseUp => "特写",
            PhotoFraming.HeadAndShoulders or PhotoFraming.HeadOnly => "头肩",
            PhotoFraming.Pose => "按动作取景",
            _ => "自动"
        };

    /// <summary>The crop a framing stands for: top and bottom edge of the frame.</summary>
    private static string CropText(PhotoFraming framing) => framing switch
    {
        PhotoFraming.FullBody => "full body from above the crown to below the soles, both feet and shoes fully inside the frame with a small floor margin",
        PhotoFraming.ThreeQuarter => "three-quarter body from above the crown to just above the knee",
        PhotoFraming.HalfBody => "half body from above the crown to mid-thigh",
        PhotoFraming.UpperBody or PhotoFraming.Upper or PhotoFraming.Bust => "upper body from above the crown to the lower ribs",
        PhotoFraming.WaistUp or PhotoFraming.Mid => "waist-up from above the crown to the waist",
        PhotoFraming.CloseUp or PhotoFraming.UpperBodyCloseUp or PhotoFraming.MediumCloseUp => "close-up of the head, shoulders and upper chest",
        PhotoFraming.HeadAndShoulders or PhotoFraming.HeadOnly => "head and shoulders",
        PhotoFraming.Pose => "the crop that shows the whole action",
        _ => "the crop the photography reference uses"
    };

    /// <summary>
    /// Chinese twin of CropText. The two switches list the same cases, so both languages describe
    /// the same crop edges.
    /// </summary>
    private static string CropTextChinese(PhotoFraming framing) => framing switch
    {
        PhotoFraming.FullBody => "全身：头顶上方到脚底以下，双脚和鞋完整入画并留少量地面",
        PhotoFraming.ThreeQuarter => "四分之三身：头顶上方到膝盖以上",
        PhotoFraming.HalfBody => "半身：头顶上方到大腿中部",
        PhotoFraming.UpperBody or PhotoFraming.Upper or PhotoFraming.Bust => "上半身：头顶上方到下肋",
        PhotoFraming.WaistUp or PhotoFraming.Mid => "腰部以上：头顶上方到腰",
        PhotoFraming.CloseUp or PhotoFraming.UpperBodyCloseUp or PhotoFraming.MediumCloseUp => "特写：头、肩和上胸",
        PhotoFraming.HeadAndShoulders or PhotoFraming.HeadOnly => "头肩",
        PhotoFraming.Pose => "完整呈现动作的裁切",
        _ => "按摄影参考的裁切"
    };

    /// <summary>The assigned framing of one shot, above any framing the reference or the model wrote.</summary>
    public static string FramingAuthority(PhotoFraming framing, bool english) => english
        ? $"[Framing authority] This shot is {FramingLabel(framing, true)}: {CropText(framing)}. The assigned framing overrides the crop of the photography reference and any framing written elsewhere; never crop the top of the head in a framing that shows it."
        : $"【景别权限】本张为{FramingLabel(framing, false)}（{CropTextChinese(framing)}）。指定景别优先于摄影参考的裁切和其他景别描述；显示头部的景别不得裁掉头顶。";

    /// <summary>The assigned framing when a saved style directs the shoot: the style decides
    /// everything but the crop.</summary>
    public static string StyleFramingAuthority(PhotoFraming framing, bool english) => framing == PhotoFraming.Default
        ? english
            ? "[Style framing] Frame this shot the way the saved style's photographs are framed; keep the crop consistent with the chosen camera height and never crop the top of the head."
            : "【风格景别】按保存风格的照片取景；裁切与机位高度一致，不得裁掉头顶。"
        : english
            ? $"[Style framing] This shot is {FramingLabel(framing, true)}: {CropText(framing)}. The style decides light, mood, pose language and background; the assigned framing alone decides the crop."
            : $"【风格景别】本张为{FramingLabel(framing, false)}（{CropTextChinese(framing)}）。风格决定光线、氛围、动作语言和背景，裁切只按指定景别。";

    /// <summary>The framing field's fixed wording for an assigned framing.</summary>
    public static string StyleFramingCrop(PhotoFraming framing, bool english) =>
        english ? CropText(framing) : CropTextChinese(framing);

    /// <summary>The framing lock of a lower-half crop; "FRAMING LOCK — " leads the text.</summary>
    public static string LowerBodyFrameLock(PhotoFraming framing, LowerHalfCrop crop) => crop switch
    {
        LowerHalfCrop.Footwear =>
            " FRAMING LOCK — footwear crop from the knee or ankle down to the soles; both shoes fully inside the frame with upper, sole and heel visible; no head, face, torso, hips or hands.",
        LowerHalfCrop.LowerBodyToFeet =>
            " FRAMING LOCK — lower-body crop worn on the person: the top edge cuts across the upper chest below the shoulders, so no head, face, hair or neck is inside the frame; the frame runs down past the feet, with the garment's full length and hem and both shoes fully inside the frame; never crop at the knee or cut the legs at the ankle"
            + (framing == PhotoFraming.FullBody ? "; this replaces the full-body crop." : "."),
        LowerHalfCrop.LowerBody =>
            " FRAMING LOCK — lower-body crop worn on the person: the top edge cuts across the upper chest below the shoulders, so no head, face, hair or neck is inside the frame; the frame runs down past the garment's hem, so its full length stays inside the frame; never crop at the knee"
            + (framing == PhotoFraming.FullBody ? "; this replaces the full-body crop." : "."),
        _ => FramingLockRule(framing, LowerHalfCrop.None, HalfBodyCrop.Default)
    };

    /// <summary>The per-shot framing lock appended to a camera sentence.</summary>
    public static string FramingLockRule(PhotoFraming framing, LowerHalfCrop lowerHalfCrop, HalfBodyCrop halfBodyCrop)
    {
        // A lower-half crop replaces the whole framing lock. LowerBodyFrameLock sends None back
        // here, so the two methods do not recurse.
        if (lowerHalfCrop != LowerHalfCrop.None) return LowerBodyFrameLock(framing, lowerHalfCrop);
        // The half-body override applies only to HalfBody or Pose with a non-default crop;
        // HalfBody with Hip gives "half body from above the crown to the hip". Any other framing
        // keeps its CropText.
        var crop = framing is PhotoFraming.HalfBody or PhotoFraming.Pose && halfBodyCrop != HalfBodyCrop.Default
            ? "half body from above the crown to " + HalfBodyBottom(halfBodyCrop)
            : CropText(framing);
        // The leading space lets the lock be appended directly to a camera sentence.
        return $" FRAMING LOCK — {crop}; keep clear space above the head and never crop the top of the head. This crop overrides any other framing, lens or distance wording in this shot.";
    }

    /// <summary>The framing lock of a headless (product-on-body) shot.</summary>
    public static string HeadlessFramingLockRule(PhotoFraming framing, HalfBodyCrop halfBodyCrop)
    {
        // Headless crops always start below the chin, so only the bottom edge varies. A default
        // half-body crop becomes mid-thigh, and upper-body, close-up and any unlisted framing end
        // at the waist.
        var bottom = framing switch
        {
            PhotoFraming.FullBody => "through both shoes with a small floor margin",
            PhotoFraming.ThreeQuarter => "to just above the knee",
            PhotoFraming.HalfBody or PhotoFraming.Pose => "to " + HalfBodyBottom(halfBodyCrop == HalfBodyCrop.Default ? HalfBodyCrop.MidThigh : halfBodyCrop),
            _ => "to the waist"
        };
        // The lock forbids adding a head, so even a close-up framing comes out as a body crop to
        // the waist.
        return $" FRAMING LOCK — headless body crop: the top edge cuts below the chin across the neck or upper chest, so no head, face, hair, ears or chin appear; frame the body {bottom}. Do not add a head or widen to a portrait.";
    }

    /// <summary>
    /// Default and MidThigh both end at mid-thigh.
    /// </summary>
    private static string HalfBodyBottom(HalfBodyCrop crop) => crop switch
    {
        HalfBodyCrop.Waist => "the waist",
        HalfBodyCrop.Hip => "the hip",
        HalfBodyCrop.AboveKnee => "just above the knee",
        HalfBodyCrop.ReferenceMatched => "the same bottom edge the photography reference uses",
        _ => "mid-thigh"
    };

    /// <summary>Reads the bottom edge of a half-body crop from a placement sentence.</summary>
    public static HalfBodyCrop HalfBodyCropFromPlacement(string? placement)
    {
        // Lowercased once, so the patterns need no case flag; null or empty gives Default.
        var text = (placement ?? "").ToLowerInvariant();
        if (text.Length == 0) return HalfBodyCrop.Default;
        // Checks run in order and the first hit wins: "from the waist to mid-thigh" gives
        // MidThigh, not Waist, and any mention of a knee gives AboveKnee.
        if (Regex.IsMatch(text, @"mid[- ]?thigh|thigh")) return HalfBodyCrop.MidThigh;
        if (Regex.IsMatch(text, @"above the knee|knee")) return HalfBodyCrop.AboveKnee;
        // Hip and hips match only as whole words; waist has no closing boundary, so "waistband"
        // also counts.
        if (Regex.IsMatch(text, @"\bhips?\b")) return HalfBodyCrop.Hip;
        if (Regex.IsMatch(text, @"\bwaist")) return HalfBodyCrop.Waist;
        return HalfBodyCrop.Default;
    }

    /// <summary>Reads the framing a placement sentence describes; null when it names none.</summary>
    public static PhotoFraming? FramingFromPlacement(string? placement)
    {
        // Null or empty placement returns null, meaning no framing was named.
        var text = (placement ?? "").ToLowerInvariant();
        if (text.Length == 0) return null;
        // Wider framings are tested first, so a sentence naming several crops takes the first
        // pattern that matches: knee wording gives ThreeQuarter before thigh wording can give
        // HalfBody.
        if (Regex.IsMatch(text, @"full[- ]?(body|length)|head to (toe|feet|shoes)|whole body")) return PhotoFraming.FullBody;
        if (Regex.IsMatch(text, @"three[- ]?quarter|to (just )?above the knee|knee")) return PhotoFraming.ThreeQuarter;
        if (Regex.IsMatch(text, @"half[- ]?body|mid[- ]?thigh|thigh")) return PhotoFraming.HalfBody;
        // Waist-up and chest wording map to UpperBody, not WaistUp. "head and shoulders to the
        // chest" also lands here, because chest is tested before close-up.
        if (Regex.IsMatch(text, @"waist[- ]?up|upper[- ]?body|chest")) return PhotoFraming.UpperBody;
        if (Regex.IsMatch(text, @"close[- ]?up|head and shoulders|portrait crop")) return PhotoFraming.CloseUp;
        return null;
    }

    /// <summary>Reads a "NN%" share of the frame the subject fills; null when the text gives none.</summary>
    public static double? SubjectSharePercent(string? text)
    {
        // Reads only the first percentage, optionally a range joined by a hyphen or en dash. A
        // range gives its midpoint, so "60–70%" yields 65.
        var match = Regex.Match(text ?? "", @"(\d{1,3}(?:\.\d+)?)\s*(?:[–-]\s*(\d{1,3}(?:\.\d+)?))?\s*%");
        if (!match.Success) return null;
        var low = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var high = match.Groups[2].Success ? double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : low;
        var value = (low + high) / 2;
        // Zero or anything above 100 is discarded, so "0%" and "150%" both give null.
        return value is > 0 and <= 100 ? value : null;
    }

    public static ShotLens LensOf(string? camera)
    {
        var text = (camera ?? "").ToLowerInvariant();
        // An explicit focal length wins over lens words. Under 35 mm is wide, 35–69 standard,
        // 70–105 portrait and above 105 telephoto, so "85mm" gives Portrait.
        var mm = Regex.Match(text, @"(\d{2,3})\s*mm");
        if (mm.Success && int.TryParse(mm.Groups[1].Value, out var focal))
            return focal < 35 ? ShotLens.Wide : focal < 70 ? ShotLens.Standard : focal <= 105 ? ShotLens.Portrait : ShotLens.Telephoto;
        // Without a focal length, lens words are tried in the order wide, telephoto, portrait,
        // standard.
        if (Regex.IsMatch(text, @"wide[- ]?angle|\bwide lens|fisheye")) return ShotLens.Wide;
        if (Regex.IsMatch(text, @"telephoto|\btele\b|long lens|compressed")) return ShotLens.Telephoto;
        if (Regex.IsMatch(text, @"portrait lens|short tele")) return ShotLens.Portrait;
        if (Regex.IsMatch(text, @"standard lens|normal lens")) return ShotLens.Standard;
        return ShotLens.Unknown;
    }

    public static ShotElevation ElevationOf(string? camera)
    {
        var text = (camera ?? "").ToLowerInvariant();
        if (text.Length == 0) return ShotElevation.Unknown;
        // High phrases are tested before low ones, so a sentence with both "from above" and
        // "looking up" reads as High.
        if (Regex.IsMatch(text, @"high[- ]angle|overhead|from above|bird'?s[- ]eye|looking down|tilts? down|raised (clearly )?above")) return ShotElevation.High;
        // Knee, hip and waist camera heights count as low; chest and shoulder height count as eye
        // level on the next line.
        if (Regex.IsMatch(text, @"low[- ]angle|from below|worm'?s[- ]eye|looking up|tilts? up|lowered|knee height|hip height|waist height")) return ShotElevation.Low;
        if (Regex.IsMatch(text, @"eye[- ]level|level camera|chest height|shoulder height")) return ShotElevation.EyeLevel;
        return ShotElevation.Unknown;
    }

    /// <summary>The first definite elevation among several camera sentences.</summary>
    public static ShotElevation ElevationOf(IEnumerable<string> cameras)
    {
        // High or Low in any sentence returns at once, while EyeLevel is only remembered as a
        // fallback. ["eye level", "low angle"] gives Low; ["eye level", "no cue"] gives EyeLevel.
        var result = ShotElevation.Unknown;
        foreach (var camera in cameras)
        {
            var elevation = ElevationOf(camera);
            if (elevation is ShotElevation.High or ShotElevation.Low) return elevation;
            if (elevation == ShotElevation.EyeLevel) result = elevation;
        }
        return result;
    }

    /// <summary>
    /// Matches a framing phrase, with an optional shot, frame, crop or framing suffix, in any case.
    /// ReferenceCropCamera deletes these phrases and NormalizeHalfBodyCamera turns them into
    /// half-body.
    /// </summary>
    private static readonly Regex FramingWords = new(
        @"\b(full[- ]?(body|length)|three[- ]?quarter( body)?|half[- ]?body|upper[- ]?body|waist[- ]?up|close[- ]?up|head[- ]and[- ]shoulders)( shot| frame| crop| framing)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A camera sentence for a shot whose crop copies the hero reference: framing words
    /// are dropped so the crop comes only from the reference.</summary>
    public static string ReferenceCropCamera(string camera)
    {
        // Deleting phrases leaves gaps and stray separators: "full-body shot, eye level, 50mm"
        // becomes ", eye level, 50mm" and then "eye level, 50mm" after the ends are trimmed. If
        // nothing is left, a reference-position phrase takes its place.
        var stripped = Regex.Replace(FramingWords.Replace(camera ?? "", ""), @"\s{2,}", " ").Trim(' ', ',', ';');
        return (stripped.Length == 0 ? "camera position as in the photography reference" : stripped)
            + "; crop exactly as the photography reference frames the body, matching its top and bottom edges and subject scale";
    }

    /// <summary>A camera sentence for a reference half-body shot: any other framing word becomes half body.</summary>
    public static string NormalizeHalfBodyCamera(string camera) =>
        FramingWords.Replace(camera ?? "", "half-body");

    /// <summary>Crop geometry for one shot: subject scale, headroom and bottom edge, written so
    /// the crop stays the same whatever lens or camera height the shot uses.</summary>
    public static string CropScaleLockRule(
        PhotoFraming framing,
        ShotElevation elevation,
        double? headCount,
        double? subjectSharePercent,
        LowerHalfCrop lowerHalfCrop,
        HalfBodyCrop halfBodyCrop,
        ShotLens lens,
        double headSharePercent,
        double headroomPercent,
        double measuredSubjectHeightPercent)
    {
        // Lower-half crops get no scale lock; their own frame lock fixes the edges.
        if (lowerHalfCrop != LowerHalfCrop.None) return "";
        var parts = new List<string>();
        // A positive measured subject height overrides the share parsed from text.
        var share = measuredSubjectHeightPercent > 0 ? measuredSubjectHeightPercent : subjectSharePercent;
        // Close-up, head-and-shoulders, Auto and any other unlisted framing have no bottom-edge
        // wording.
        var bottom = framing switch
        {
            PhotoFraming.FullBody => "both shoes fully inside the frame",
            PhotoFraming.ThreeQuarter => "bottom edge just above the knee",
            PhotoFraming.HalfBody or PhotoFraming.Pose => "bottom edge at " + HalfBodyBottom(halfBodyCrop),
            PhotoFraming.UpperBody or PhotoFraming.WaistUp or PhotoFraming.Upper or PhotoFraming.Mid or PhotoFraming.Bust => "bottom edge at the waist",
            _ => ""
        };
        // With no bottom edge, no share and no head share, there is nothing to lock; headroom or
        // head count alone do not produce a lock.
        if (bottom.Length == 0 && share is null && headSharePercent <= 0) return "";
        // The share prints as a whole number, so 64.7 gives 65%.
        if (share is { } value)
            parts.Add($"the subject fills about {value.ToString("0", CultureInfo.InvariantCulture)}% of the frame height");
        if (bottom.Length > 0) parts.Add(bottom);
        // Head share and headroom keep one decimal, so 12.34 gives 12.3.
        if (headSharePercent > 0)
            parts.Add($"the head is about {headSharePercent.ToString("0.#", CultureInfo.InvariantCulture)}% of the frame height");
        if (headroomPercent > 0)
            parts.Add($"about {headroomPercent.ToString("0.#", CultureInfo.InvariantCulture)}% empty space above the head");
        // Head count is written only for full body, the one crop that shows the whole height.
        if (headCount is { } heads && framing == PhotoFraming.FullBody)
            parts.Add($"the body is about {heads.ToString("0.#", CultureInfo.InvariantCulture)} heads tall");
        // Elevation outranks lens, so a high camera with a wide lens gets only the high-camera
        // note; a standard or portrait lens at eye level gets no note.
        var perspective = (elevation, lens) switch
        {
            (ShotElevation.High, _) => "; the high camera may shorten the legs slightly but must not change the crop",
            (ShotElevation.Low, _) => "; the low camera may lengthen the legs slightly but must not change the crop",
            (_, ShotLens.Wide) => "; the wide lens must not stretch the limbs or enlarge the head",
            (_, ShotLens.Telephoto) => "; the long lens keeps the body proportions flat and natural",
            _ => ""
        };
        // Example: FullBody, share 80, no head share or headroom, eye level and telephoto give "
        // CROP SCALE LOCK — the subject fills about 80% of the frame height; both shoes fully
        // inside the frame; the long lens keeps the body proportions flat and natural. Keep this
        // scale; do not zoom in or pull back."
        return " CROP SCALE LOCK — " + string.Join("; ", parts) + perspective + ". Keep this scale; do not zoom in or pull back.";
    }

    /// <summary>How much of the body the crop shows, for the body-proportion lock.</summary>
    public static string CropBodyNote(PhotoFraming framing, LowerHalfCrop lowerHalfCrop, HalfBodyCrop halfBodyCrop)
    {
        // Lower-half crops and framings without a case here, such as close-up, give an empty note.
        if (lowerHalfCrop != LowerHalfCrop.None) return "";
        return framing switch
        {
            PhotoFraming.FullBody => " BODY IN CROP — the whole body is visible; keep the measured head-to-body ratio, leg length and shoulder, waist and hip widths.",
            PhotoFraming.ThreeQuarter => " BODY IN CROP — the body is visible to above the knee; keep the measured shoulder, waist and hip widths and the thigh length the crop shows; do not shorten the torso to fit the crop.",
            PhotoFraming.HalfBody or PhotoFraming.Pose => $" BODY IN CROP — the body is visible to {HalfBodyBottom(halfBodyCrop)}; keep the measured shoulder and waist widths; the legs outside the crop are not redrawn.",
            PhotoFraming.UpperBody or PhotoFraming.WaistUp or PhotoFraming.Upper or PhotoFraming.Mid or PhotoFraming.Bust => " BODY IN CROP — only the upper body is visible; keep the measured shoulder width and head size; no full-body proportion applies.",
            _ => ""
        };
    }

    /// <summary>Keeps the reference's background surfaces when no background plate replaces them.</summary>
    public static string BackgroundSurfaceLockRule(string cue)
    {
        // A cue mentioning a floor-like surface, in any case, adds the floor material and its
        // junction with the wall; a null cue counts as empty.
        var floor = Regex.IsMatch(cue ?? "", @"\bfloor|ground|pavement|street|grass|sand|carpet|rug", RegexOptions.IgnoreCase);
        return " BACKGROUND SURFACE LOCK — keep the same wall, floor and background surfaces the photography reference shows"
            + (floor ? ", including the floor material and its junction with the wall" : "")
            + "; never replace them with a new backdrop, paper roll, seamless sweep, stand or cloth.";
    }

    /// <summary>The body orientation of an action reference governs the shot.</summary>
    public static string BodyOrientationAuthority(string actionReference) =>
        $"[Body orientation authority] The body orientation, torso turn and head direction come from the action reference {actionReference}; the camera angle may not turn the body back to face the lens.";

    /// <summary>
    /// A blank orientation adds nothing; otherwise its trimmed text is bracketed after the
    /// reference tag.
    /// </summary>
    public static string BodyOrientationAuthorityChinese(string actionReference, string? orientation) =>
        $"【身体朝向权限】身体朝向、躯干转向和头部方向以动作参考{actionReference}为准" +
        (string.IsNullOrWhiteSpace(orientation) ? "" : "（" + orientation!.Trim() + "）") +
        "；机位变化不得把身体改回正对镜头。";

    /// <summary>
    /// The spec-based ExecutionSources appends this rule for shots with a fixed action, after its
    /// orientation authority.
    /// </summary>
    public static string ActionReferenceRule(string actionReference) =>
        $"[Action reference] {actionReference} gives only the body action: weight, stance, limb positions, hand placement and head direction. Take no face, identity, hair, clothing, accessories, background or light from it.";

    public static string ActionReferenceRuleChinese(string actionReference) =>
        $"【动作参考】{actionReference}只提供身体动作：重心、站姿、四肢位置、手部位置和头部方向；不借用其中的人脸、身份、发型、衣物、配件、背景或光线。";

    /// <summary>What the person wears below when no lower garment was supplied.</summary>
    public static string MissingLowerRule(string photography) =>
        $"[Missing lower garment] Every supplied trousers, skirt, dress, jumpsuit and wearing layer is kept as supplied; an unclear or cropped garment still counts as supplied. Only when no lower garment was supplied and the crop shows the lower body, keep the lower garment already worn in {photography}; do not design a new one or borrow it from another image.";

    /// <summary>
    /// Outfit, Legacy and any other source fall to the last case, which keeps the garment source's
    /// shoes.
    /// </summary>
    public static string MissingFootwearRule(ModelPhotoAccessorySource source) => source switch
    {
        ModelPhotoAccessorySource.Restyle =>
            "[Missing footwear] When no shoes were supplied and the feet are visible, choose one pair of shoes that fits the planned styling; the same pair in every shot.",
        ModelPhotoAccessorySource.Photography =>
            "[Missing footwear] When no shoes were supplied and the feet are visible, keep the shoes the photography reference shows.",
        _ =>
            "[Missing footwear] When no shoes were supplied and the feet are visible, keep the shoes visible in the garment source; if it shows none, use plain shoes that do not draw attention."
    };

    /// <summary>The accessory rule of a fixed accessory source.</summary>
    public static string AccessoryRule(ModelPhotoAccessorySource source) => source switch
    {
        ModelPhotoAccessorySource.Legacy or ModelPhotoAccessorySource.Outfit =>
            "Accessories come from the garment source: keep every shoe, bag, hat, eyewear and jewelry piece already visible there, and add none it does not show.",
        ModelPhotoAccessorySource.Photography =>
            "Accessories come only from this shot's photography reference; do not mix in accessories from the garment or identity images.",
        ModelPhotoAccessorySource.Restyle =>
            "Design one set of shoes, bag, hat, eyewear and jewelry that fits the photography style; keep every supplied garment and layer exactly as supplied.",
        _ => throw new FormatException("Invalid accessory source")
    };

    /// <summary>
    /// Whole-word, case-insensitive clothing, accessory, pose, background and light terms; a clause
    /// containing any of them is treated as non-identity.
    /// </summary>
    private static readonly Regex NonIdentityClause = new(
        @"\b(wear(s|ing)?|dressed|outfit|garment|cloth(es|ing)|shirt|t-shirt|top|blouse|sweater|jacket|coat|dress|skirt|trousers|pants|jeans|shorts|shoes?|boots?|sneakers|heels|bag|handbag|necklace|earrings?|bracelet|ring|watch|hat|cap|glasses|sunglasses|eyewear|scarf|belt|pose|posing|standing|sitting|background|backdrop|studio|lighting|light)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keeps only the identity part of an identity lock: clauses that describe clothing,
    /// accessories, pose, background or light are dropped, because those come from their own
    /// sources and would otherwise conflict with them. A lock with nothing else left stays as is.
    /// </summary>
    public static string SanitizeIdentityLock(string lockText)
    {
        // Null, empty or blank text is returned unchanged.
        if (string.IsNullOrWhiteSpace(lockText)) return lockText;
        // Splits after a period or semicolon followed by whitespace, keeping the mark. It also
        // splits at a comma followed by whitespace and a lowercase letter, dropping the comma. A
        // comma before a capital does not split.
        var clauses = Regex.Split(lockText.Trim(), @"(?<=[.;])\s+|,\s+(?=[a-z])");
        var kept = clauses.Where(clause => !NonIdentityClause.IsMatch(clause)).ToArray();
        // When every clause matched or none did, the original text is kept, so the lock is never
        // emptied and is not rewritten for nothing.
        if (kept.Length == 0 || kept.Length == clauses.Length) return lockText;
        // Example: "Oval face; straight black hair. She wears a denim jacket." drops the last
        // clause and returns "Oval face; straight black hair."
        var text = string.Join(" ", kept.Select(clause => clause.Trim().TrimEnd(',')));
        // A period is added unless the last kept clause already ends in a period or semicolon.
        return text.EndsWith('.') || text.EndsWith(';') ? text : text + ".";
    }

    /// <summary>The final identity lock: face and hair from the head crop, the person from the identity source.</summary>
    public static string FinalIdentityLock(string head, string identity) =>
        $"[FINAL IDENTITY LOCK]\nThe face, facial proportions, head shape, hairline, hair color and skin tone come only from {head}"
        + (head == identity ? "" : $", the close crop of the person in {identity}")
        + ". Keep the same recognizable person; do not beautify, age, slim or blend the face with any other person in the supplied images.";

    /// <summary>
    /// The fixed source roles of one edited shot (director single pass): the photography scene,
    /// the selected identity and the garment sources.
    /// </summary>
    public static string ExecutionSources(string scene, string identity, IReadOnlyList<string> garmentSources,
        bool identityAbsent, bool forImageEditing, bool conflictFix)
    {
        // An empty source list falls back to a generic phrase.
        var garments = garmentSources.Count == 0 ? "the supplied garment sources" : string.Join(", ", garmentSources);
        // An absent identity takes precedence. When the identity is also the scene, the sentence
        // says so instead of forbidding other faces.
        var person = identityAbsent
            ? "The garment source shows no person; use the batch's shared persona for the face and hair, not the person in the photography image."
            : scene == identity
                ? $"The face, head shape, hair and identity come from {identity}, which is also the photography source."
                : $"The face, head shape, hair and identity come only from {identity}; do not use any other person's face.";
        // forImageEditing chooses edit wording when true and produce wording otherwise; the rest
        // of the block is identical.
        var edit = forImageEditing
            ? $"Edit {scene} into one continuous photograph"
            : $"Produce one continuous photograph based on {scene}";
        // conflictFix appends a tie-breaker that puts the source images above written
        // descriptions.
        return $"[Single photograph and its sources]\n{edit}. The location, background and light come only from {scene}; keep its real colors, brightness, texture and light. {person} All clothing comes only from {garments}: take the garments and authorized accessories only, never their people, backgrounds, poster layout or captions."
            + (conflictFix ? " When a description conflicts with a source image, follow the source image." : "");
    }
}
