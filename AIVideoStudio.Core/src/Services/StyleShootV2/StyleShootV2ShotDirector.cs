/*
 * Builds the ordered shot list for a style shoot of 1 to 10 images. Direct pools every catalog
 * plan by action family, walks the families starting with the preferred ones, picks one plan per
 * slot and avoids back-to-back repeats. It then applies overrides in a fixed order: the expression
 * arc, then camera and gaze from the angle mix, then framing and aspect text, then gaze coverage,
 * and finally renumbering. Later steps overwrite fields set by earlier ones, so reordering them
 * changes which value wins.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2ShotDirector
{
    public static IReadOnlyList<StyleShootV2Shot> Direct(StyleShootV2ShotDirectionOptions options)
    {
        // Counts outside 1..10 throw before any work is done, so every later loop runs at least
        // once.
        if (options.Count is < 1 or > 10)
            throw new InvalidOperationException("生成张数只支持 1-10 张。");
        // The energy is normalized once because both the preferred family order and the expression
        // arc take it as input.
        var energy = StyleShootV2ActionVocabulary.NormalizeEnergy(options.Energy);
        var preferred = StyleShootV2ActionVocabulary.PreferredFamilies(options.PoseAndExpression, energy);
        // Three plan sets are flattened into one catalog, so a family can gather plans from
        // several sets.
        var catalog = StyleShootV2ShotPlans.Editorial6
            .Concat(StyleShootV2ShotPlans.Variants4)
            .Concat(StyleShootV2ShotPlans.Additional10)
            .ToArray();
        // Families are keyed case-insensitively, so "Turn" and "turn" land in the same group.
        // GroupBy keeps the order in which each family first appears in the catalog.
        var plansByFamily = catalog
            .GroupBy(shot => shot.ActionFamily, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        // Preferred families the catalog lacks are dropped here, so the lookup into plansByFamily
        // inside the loop always finds its key.
        var families = preferred.Where(plansByFamily.ContainsKey).ToList();
        // Preferred spirit selects the opening order; the rest of the family catalog fills the archetype pool.
        foreach (var fallbackFamily in plansByFamily.Keys.Where(family => !families.Contains(family, StringComparer.OrdinalIgnoreCase)))
            families.Add(fallbackFamily);
        // The list is sized for the requested count because exactly one shot is added per
        // iteration.
        var selected = new List<StyleShootV2Shot>(options.Count);
        // Counts how often each family has been drawn so far, which makes repeated visits to a
        // family step through its plans in turn.
        var uses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The seed shifts the starting family only when the pose text names no explicit action;
        // with an explicit action the first preferred family leads. Masking with int.MaxValue
        // clears the sign bit so the modulo is never negative. Example: Seed -5 masks to
        // 2147483643, and 2147483643 % 4 = 3, so with 4 families the first shot uses families[3].
        var offset = !StyleShootV2ActionVocabulary.HasExplicitAction(options.PoseAndExpression) && families.Count > 0
            ? (options.Seed & int.MaxValue) % families.Count
            : 0;
        for (var index = 0; index < options.Count; index++)
        {
            // Families cycle round-robin from the offset. Example: 3 families, offset 1, 5 shots
            // gives the sequence 1,2,0,1,2.
            var family = families[(index + offset) % families.Count];
            // Plans that show the target role best come first. Ties are broken by a seed-mixed
            // hash of the plan number, masked to stay non-negative even when the multiplication
            // wraps.
            var sourcePlan = plansByFamily[family]
                .OrderByDescending(shot => StyleShootV2ActionVocabulary.VisibilityScore(shot, options.TargetRole))
                .ThenBy(shot => (shot.Number * 31 + options.Seed) & int.MaxValue)
                .ToList();
            // The nth visit to a family takes its nth plan, wrapping around. Example: a family
            // with 2 plans visited three times yields plan 0, then plan 1, then plan 0 again.
            var used = uses.TryGetValue(family, out var count) ? count : 0;
            uses[family] = used + 1;
            StyleShootV2Shot candidate = sourcePlan[used % sourcePlan.Count];
            // The first shot has no predecessor, so the repeat check is skipped.
            if (selected.Count > 0)
            {
                var previous = selected[^1];
                // Every plan in sourcePlan shares one family, so this fallback only finds a
                // different expression. Example: if only one family exists and the previous shot
                // used expression X, the first plan with a different expression replaces the
                // candidate; if all plans share X, the candidate is kept.
                if (SamePerformance(previous, candidate))
                    candidate = sourcePlan.FirstOrDefault(value => !SamePerformance(selected[^1], value)) ?? candidate;
            }
            selected.Add(candidate);
        }
        // Arc entries override the plan expressions slot by slot. A shorter arc, or a blank entry,
        // leaves the plan's own expression in place.
        var expressionArc = ExpressionArcPolicy.ArcFor(options.Count, energy, options.PoseAndExpression);
        for (var index = 0; index < selected.Count; index++)
        {
            // ElementAtOrDefault returns null past the end of the arc, so the indexer on the next
            // line runs only for slots that exist.
            if (!string.IsNullOrWhiteSpace(expressionArc.ElementAtOrDefault(index)))
                selected[index] = selected[index] with { Expression = EnglishExpression(expressionArc[index], index) };
        }
        // 角度（机位高低、朝向、回身）是写死的覆盖。
        var mix = options.AngleMix;
        // With an angle mix, camera and gaze are rebuilt for every shot. This replaces what the
        // catalog plans carried, and it expects Plan to return at least one heading per shot.
        if (mix is not null)
        {
            var headings = mix.Plan(selected.Count);
            for (var index = 0; index < selected.Count; index++)
            {
                var (horizontal, face) = headings[index];
                selected[index] = selected[index] with
                {
                    Camera = ComposeCamera(horizontal, options.ShotHeight, index, selected.Count),
                    Gaze = GazeForFace(face),
                };
            }
            // The look-back check runs after all headings are written, so it sees the final gazes.
            EnsureLookBack(selected, mix, options.ShotHeight);
        }
        // A framing plan cycles over the shots. Example: a plan of [FullBody, CloseUp] for 5 shots
        // gives FullBody, CloseUp, FullBody, CloseUp, FullBody.
        var framingPlan = options.FramingPlan;
        if (framingPlan is not null && framingPlan.Count > 0)
        {
            for (var index = 0; index < selected.Count; index++)
            {
                var framing = framingPlan[index % framingPlan.Count];
                selected[index] = ApplyFraming(selected[index], framing, options.AspectRatio);
            }
        }
        else if (!string.IsNullOrWhiteSpace(options.AspectRatio) && !string.Equals(options.AspectRatio.Trim(), "3:4", StringComparison.OrdinalIgnoreCase))
        {
            var aspect = AspectClause(options.AspectRatio);
            selected = selected.Select(shot => shot with
            {
                Frame = shot.Frame.Replace("3:4 vertical", aspect, StringComparison.OrdinalIgnoreCase),
                Framing = shot.Framing.Replace("3:4 vertical", aspect, StringComparison.OrdinalIgnoreCase),
            }).ToList();
        }
        // 选定角度不做硬性保证：用户指定机位高度 + 机位方位后不再插入方位策略补齐。
        if (mix is null)
            EnsureCoverage(selected);
        // Numbers are reassigned 1..n in final order. Catalog numbers were only used as a sort
        // tie-breaker and may repeat or skip.
        for (var index = 0; index < selected.Count; index++)
            selected[index] = selected[index] with { Number = index + 1 };
        return selected;
    }

    /// <summary>
    /// Two shots count as the same performance only when both the action family and the expression
    /// match, ignoring case.
    /// </summary>
    private static bool SamePerformance(StyleShootV2Shot left, StyleShootV2Shot right)
        => string.Equals(left.ActionFamily, right.ActionFamily, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Expression, right.Expression, StringComparison.OrdinalIgnoreCase);

    private static StyleShootV2Shot Rotate(StyleShootV2Shot shot, int index)
    {
        var nextExpression = AlternateExpressions[index % AlternateExpressions.Length];
        if (string.Equals(nextExpression, shot.Expression, StringComparison.OrdinalIgnoreCase))
            nextExpression = AlternateExpressions[(index + 1) % AlternateExpressions.Length];
        var nextGaze = shot.Gaze.Contains("lens", StringComparison.OrdinalIgnoreCase)
            ? "past the lens, slightly off-camera"
            : "lens";
        return shot with { Expression = nextExpression, Gaze = nextGaze };
    }

    private static readonly string[] AlternateExpressions =
    [
        "soft smile: lips gently curved, eyes warm",
        "confident: chin level, eyes steady",
        "thoughtful: lips relaxed, brows soft",
        "calm: lips closed, eyes soft",
        "focused: brows slightly drawn, lips lightly parted",
    ];

    /// <summary>角度变化默认要有一张回身（看肩后）。整组都没回身时，把第一张转身动作
    /// （没有则最后一张）改成回身；少于 4 张不检查。</summary>
    private static void EnsureLookBack(List<StyleShootV2Shot> shots, PhotoAngleMix mix, string shotHeight)
    {
        // Skipped when the mix asks for no look-back or when there are fewer than 4 shots.
        if (mix.LookBack <= 0 || shots.Count < 4)
            return;
        if (shots.Any(shot => shot.Gaze.Contains("over the shoulder", StringComparison.OrdinalIgnoreCase)))
            return;
        // The first "turn" shot is preferred because a turning body suits a look back; otherwise
        // the last shot is changed.
        var turn = shots.FindIndex(shot => string.Equals(shot.ActionFamily, "turn", StringComparison.OrdinalIgnoreCase));
        if (turn < 0)
            turn = shots.Count - 1;
        // The camera is recomposed with the chosen index, so under "varied" height a look-back at
        // index 0 still gets the low angle.
        shots[turn] = shots[turn] with
        {
            Camera = ComposeCamera("three-quarter from behind", shotHeight, turn, shots.Count),
            Gaze = "over the shoulder",
        };
    }

    /// <summary>机位 = 水平朝向 + 高度。高/低机位是写死的覆盖：
    /// low=全组低机位；high=全组高机位；eye=全组平视；varied=首张低机位，
    /// 6 张及以上时末张高机位，其余 eye level。已有相同高度描写则不再叠加。</summary>
    private static string ComposeCamera(string horizontal, string height, int index, int count)
    {
        // A null height is treated as "varied", and so is any unrecognized value. Under varied
        // with 6 shots, index 0 is low, index 5 is high and 1–4 are eye level; with 5 shots only
        // index 0 differs, being low.
        var tail = (height ?? "varied").Trim().ToLowerInvariant() switch
        {
            "low" => "low angle: camera below the waist, tilting up so the lower body sits nearer the lens",
            "high" => "high angle: camera above the head, tilting down so the head and shoulders sit nearer the lens",
            "eye" => "eye level",
            _ => index == 0
                ? "low angle: camera below the waist, tilting up so the lower body sits nearer the lens"
                : (count >= 6 && index == count - 1
                    ? "high angle: camera above the head, tilting down so the head and shoulders sit nearer the lens"
                    : "eye level"),
        };
        if (string.IsNullOrWhiteSpace(tail))
            return horizontal;
        // An eye-level phrase already in the heading is swapped for the height text rather than
        // appended, so the camera never states two heights at once.
        var eyeLevel = horizontal.Contains("eye-level", StringComparison.OrdinalIgnoreCase)
            || horizontal.Contains("eye level", StringComparison.OrdinalIgnoreCase);
        if (eyeLevel)
        {
            if (tail.Equals("eye level", StringComparison.OrdinalIgnoreCase))
                return horizontal;
            // The pattern matches both "eye-level" and "eye level". Example: "front, eye-level"
            // with a low tail becomes "front, low angle: camera below the waist, ...".
            return Regex.Replace(horizontal, @"eye[- ]level", tail, RegexOptions.IgnoreCase);
        }
        // 已经描述了机位高度，不再叠加第二个高度。
        if (tail.StartsWith("low angle", StringComparison.OrdinalIgnoreCase) && horizontal.Contains("low angle", StringComparison.OrdinalIgnoreCase))
            return horizontal;
        if (tail.StartsWith("high angle", StringComparison.OrdinalIgnoreCase) && horizontal.Contains("high angle", StringComparison.OrdinalIgnoreCase))
            return horizontal;
        // Otherwise the height is appended after a semicolon, e.g. "three-quarter left; eye
        // level".
        return $"{horizontal}; {tail}";
    }

    /// <summary>脸角→视线：回头看保持看肩后，侧脸看前方，40 度脸看镜头旁，其余看镜头。</summary>
    private static string GazeForFace(string face)
    {
        // The checks run in order, so a face text containing both "over the shoulder" and
        // "profile" maps to the over-the-shoulder gaze.
        if (face.Contains("over the shoulder", StringComparison.OrdinalIgnoreCase))
            return "over the shoulder";
        if (face.Contains("profile", StringComparison.OrdinalIgnoreCase))
            return "ahead, not the lens";
        if (face.Contains("40 degrees", StringComparison.OrdinalIgnoreCase))
            return "past the lens, 40 degrees off-camera";
        return "lens";
    }

    private static StyleShootV2Shot ApplyFraming(StyleShootV2Shot shot, PhotoFraming framing, string? aspectRatio = null)
    {
        // The aspect clause is built once and embedded in each framing text, which is why the
        // caller skips the literal 3:4 swap when a framing plan exists.
        var aspect = AspectClause(aspectRatio);
        // Each fixed framing replaces both text fields and sets the head share of frame height,
        // e.g. 9% for full body and 45% for a close-up. Auto and any other value leave the shot
        // untouched.
        var withFraming = framing switch
        {
            PhotoFraming.FullBody => shot with
            {
                Frame = "full body, head to feet, shoes included",
                Framing = $"full body, head to feet, shoes included, {aspect}; head about 9% of frame height",
                HeadPercent = 9,
            },
            // 三分之二身：从头顶裁到膝盖上方，小腿、鞋和地面都不进入画面。
            PhotoFraming.ThreeQuarter => shot with
            {
                Frame = "seven-tenths body crop from the top of the head to just above the knees; the frame ends just above the kneecaps; knees, lower legs, feet, shoes and floor are not visible",
                Framing = $"seven-tenths body crop from the top of the head to just above the knees; the frame ends just above the kneecaps; knees, lower legs, feet, shoes and floor are not visible; {aspect}; head about 13% of frame height",
                HeadPercent = 13,
            },
            PhotoFraming.HalfBody => shot with
            {
                Frame = "half-body crop from the top of the head to mid-thigh; no knees, calves or feet",
                Framing = $"half-body crop from the top of the head to mid-thigh; {aspect}; head about 20% of frame height",
                HeadPercent = 20,
            },
            PhotoFraming.UpperBody => shot with
            {
                Frame = "upper-body crop from the top of the head to the waist",
                Framing = $"upper-body crop from the top of the head to the waist; {aspect}; head about 30% of frame height",
                HeadPercent = 30,
            },
            PhotoFraming.CloseUp => shot with
            {
                Frame = "close-up from the top of the head to the collarbone",
                Framing = $"close-up from the top of the head to the collarbone; {aspect}; head about 45% of frame height",
                HeadPercent = 45,
            },
            _ => shot,
        };
        // The camera is tightened against the effective framing, so an Auto slot still follows the
        // crop its own text describes.
        return withFraming with { Camera = TightenCameraForCrop(withFraming.Camera, EffectiveFraming(withFraming, framing)) };
    }

    private static PhotoFraming EffectiveFraming(StyleShootV2Shot shot, PhotoFraming planned)
    {
        // An explicit framing always wins; only Auto is inferred from the shot's text.
        if (planned != PhotoFraming.Auto) return planned;
        var text = shot.Frame + " " + shot.Framing;
        // The order matters: text mentioning both "full body" and "close-up" resolves to FullBody
        // because that check runs first.
        if (text.Contains("full body", StringComparison.OrdinalIgnoreCase)
            || text.Contains("head to feet", StringComparison.OrdinalIgnoreCase)) return PhotoFraming.FullBody;
        if (text.Contains("three-quarter", StringComparison.OrdinalIgnoreCase)
            || text.Contains("seven-tenths", StringComparison.OrdinalIgnoreCase)
            || text.Contains("above the knee", StringComparison.OrdinalIgnoreCase)) return PhotoFraming.ThreeQuarter;
        if (text.Contains("half-body", StringComparison.OrdinalIgnoreCase)) return PhotoFraming.HalfBody;
        if (text.Contains("upper-body", StringComparison.OrdinalIgnoreCase)) return PhotoFraming.UpperBody;
        if (text.Contains("close-up", StringComparison.OrdinalIgnoreCase)) return PhotoFraming.CloseUp;
        return PhotoFraming.Auto;
    }

    /// <summary>附带景别裁脚/膝时把机位上移一档。</summary>
    private static string TightenCameraForCrop(string camera, PhotoFraming framing)
    {
        // Cropping above the knees lowers the camera only to hip height. The full low-angle
        // sentence is replaced first, because replacing its fragments first would break that
        // longer match.
        if (framing == PhotoFraming.ThreeQuarter)
        {
            return camera
                .Replace("low angle: camera below the waist, tilting up so the lower body sits nearer the lens",
                    "slightly low angle: camera at hip height, tilting up a little so the torso sits nearer the lens",
                    StringComparison.OrdinalIgnoreCase)
                .Replace("camera clearly below the waist", "camera at hip height", StringComparison.OrdinalIgnoreCase)
                .Replace("camera below the waist", "camera at hip height", StringComparison.OrdinalIgnoreCase)
                .Replace("tilting up so the lower body sits nearer the lens", "tilting up a little so the torso sits nearer the lens", StringComparison.OrdinalIgnoreCase);
        }
        // Tighter crops raise a low camera to chest height. Full body and unresolved Auto keep the
        // camera unchanged.
        if (framing is not (PhotoFraming.HalfBody or PhotoFraming.UpperBody or PhotoFraming.CloseUp)) return camera;
        return camera
            .Replace("low angle: camera below the waist, tilting up so the lower body sits nearer the lens",
                "slightly low angle: camera at chest height, keeping the upper body and garment detail nearest the lens",
                StringComparison.OrdinalIgnoreCase)
            .Replace("low angle: camera clearly below the waist", "slightly low angle: camera at chest height", StringComparison.OrdinalIgnoreCase)
            .Replace("camera clearly below the waist", "camera at chest height", StringComparison.OrdinalIgnoreCase)
            .Replace("camera below the waist", "camera at chest height", StringComparison.OrdinalIgnoreCase)
            .Replace("tilting up so the lower body sits nearer the lens", "keeping the upper body and garment detail nearest the lens", StringComparison.OrdinalIgnoreCase);
    }


    private static string AspectClause(string? aspectRatio)
    {
        // Input is trimmed and a null or empty value falls back to 3:4. Any unlisted ratio is
        // labeled vertical, e.g. "9:16" becomes "9:16 vertical".
        var aspect = (aspectRatio ?? "").Trim();
        return aspect switch
        {
            "" or "3:4" => "3:4 vertical",
            "1:1" => "1:1 square",
            "16:9" => "16:9 horizontal",
            "4:3" => "4:3 horizontal",
            _ => aspect + " vertical",
        };
    }

    /// <summary>
    /// Text without any character in the CJK range U+4E00–U+9FFF is returned as is, so English arc
    /// entries pass through unchanged.
    /// </summary>
    private static string EnglishExpression(string expression, int index)
    {
        // 表情池可能带中文，生图指令需要稳定使用英文。
        if (!expression.Any(character => character is >= '\u4E00' and <= '\u9FFF'))
            return expression;
        // Both ASCII spaces and full-width spaces are removed so keyword matches are not split by
        // spacing.
        var normalized = expression.Replace(" ", "").Replace("\u3000", "");
        // The first rule needs three keywords together; the later rules are checked in order and
        // the first match wins.
        if (normalized.Contains("直视", StringComparison.Ordinal))
        {
            if (normalized.Contains("无", StringComparison.Ordinal) || normalized.Contains("没有", StringComparison.Ordinal))
            {
                if (normalized.Contains("笑", StringComparison.Ordinal))
                    return "relaxed face, no visible smile";
            }
        }
        if (normalized.Contains("淡然", StringComparison.Ordinal) || normalized.Contains("平视", StringComparison.Ordinal))
            return "calm expression, soft eyes";
        if (normalized.Contains("思考", StringComparison.Ordinal))
            return "naturally relaxed, slightly thoughtful";
        if (normalized.Contains("坚定", StringComparison.Ordinal) || normalized.Contains("静态张力", StringComparison.Ordinal))
            return "still face, level brows, quiet intensity";
        if (normalized.Contains("微张", StringComparison.Ordinal) || normalized.Contains("抓拍", StringComparison.Ordinal))
            return "relaxed brows, lips slightly parted, candid";
        if (normalized.Contains("自信", StringComparison.Ordinal) || normalized.Contains("冷漠", StringComparison.Ordinal))
            return "level brows, lips relaxed or slightly pressed, confident and cool";
        // Chinese text matching no keyword gets a fallback chosen by slot index, so neighbouring
        // unmatched slots get successive fallback entries.
        return ExpressionArcPolicy.FallbackExpressions[index % ExpressionArcPolicy.FallbackExpressions.Length];
    }

    /// <summary>gaze 是否看向镜头。</summary>
    public static bool IsLensGaze(string? gaze)
    {
        // Null counts as not looking at the lens. "lens" must appear with no negating phrase:
        // "lens" is true, while "past the lens, slightly off-camera" and "ahead, not the lens" are
        // false.
        var text = (gaze ?? "").ToLowerInvariant();
        return text.Contains("lens", StringComparison.Ordinal)
            && !text.Contains("past", StringComparison.Ordinal)
            && !text.Contains("not the lens", StringComparison.Ordinal)
            && !text.Contains("off-camera", StringComparison.Ordinal)
            && !text.Contains("ahead", StringComparison.Ordinal);
    }

    /// <summary>无角度覆盖时：4 张及以上的整组不能全部看镜头，也不能全部不看镜头。</summary>
    private static void EnsureCoverage(List<StyleShootV2Shot> shots)
    {
        // Groups of fewer than 4 shots are left as they are.
        if (shots.Count < 4)
            return;
        // Both flags are computed before either change. At most one of the two fixes below
        // applies, because a non-empty group cannot lack both lens and off-lens gazes. Only the
        // last shot is changed.
        var anyLens = shots.Any(shot => IsLensGaze(shot.Gaze));
        var anyOff = shots.Any(shot => !IsLensGaze(shot.Gaze));
        if (!anyLens)
            shots[^1] = shots[^1] with { Gaze = "lens" };
        if (!anyOff)
            shots[^1] = shots[^1] with { Gaze = "past the lens, slightly off-camera" };
    }
}
